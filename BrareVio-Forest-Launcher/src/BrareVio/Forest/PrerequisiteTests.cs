/*
 * Self-tests for the prerequisite pipeline, with three entry points that each write a JSON report
 * into the application base directory. Run drives PrerequisiteManager and Desktop6Installed
 * against a RequirementFixture and stubbed registry lookups, recording every named check as passed
 * or failed rather than stopping at the first error. Audit checks the real catalog files in a
 * given folder. Ui runs the Launcher form on a real message loop twice, once with cancelled setup
 * and once without, and inspects the game folder once the form is no longer busy. Run and Ui work
 * in a fresh temporary folder that they delete afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
namespace BrareVio.Forest
{
    internal static partial class PrerequisiteTests
    {
        /// <summary>
        /// Builds two fixture packages, desktop6 and then vcredist. Later checks rely on that
        /// order: desktop6 is handled first.
        /// </summary>
        static RequirementPackage[] Packages()
        {
            string[] ids = { "desktop6", "vcredist" };
            // Each expected digest is ModEngine.Hash of the UTF-8 text "FIXTURE " plus the id, for
            // example "FIXTURE desktop6". The id also serves as the display name and as the file
            // name stem, so the files are desktop6.exe and vcredist.exe.
            return ids.Select(id => new RequirementPackage(id, id, "https://builds.dotnet.microsoft.com/fixture", "SHA256", ModEngine.Hash(Encoding.UTF8.GetBytes("FIXTURE " + id)), id + ".exe")).ToArray(); }
        static void Assert(bool b, string text) { if (!b) throw new Exception(text); }
        /// <summary>
        /// A new GUID in the folder name keeps repeated or parallel runs from sharing or deleting
        /// each other's folders.
        /// </summary>
        static string Root() { string root = Path.Combine(Path.GetTempPath(), "BrareVio-Requirements-QA-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root); return root; }
        /// <summary>
        /// Overwrites any earlier report with the same name.
        /// </summary>
        static void Report(string name, object value) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), new JavaScriptSerializer().Serialize(value)); }
        /// <summary>
        /// Returns 0 only when every check passed. The temporary root is deleted before the report
        /// is written, even if a check escapes the per-check catch.
        /// </summary>
        public static int Run()
        {
            List<string> passed = new List<string>(), failed = new List<string>();
            // Catches the failure of one check, so the remaining checks still run and the message
            // lands in the report.
            Action<string, Action> check = delegate (string name, Action action)
            {
                try { action(); passed.Add(name); } catch (Exception ex) { failed.Add(name + ": " + ex.Message); }
            };
            string root = Root();
            try
            {
                // Each call gives a new subfolder, root/0, then root/1 and so on, so no check sees
                // another check's cached installers.
                int n = 0; Func<string> cache = () => Path.Combine(root, (n++).ToString());
                check("x64 desktop6 in Registry32 is detected (reported MSI regression)", delegate ()
                {
                    Assert(WindowsRequirementPlatform.Desktop6Installed(delegate (RegistryView view, string p)
                    { return view == RegistryView.Registry32 && p == @"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App" ? new[] { "6.0.36" } : new string[0]; }), "32-bit registration missed");
                });
                check("x64 desktop6 in Registry64 remains detected", delegate () { Assert(WindowsRequirementPlatform.Desktop6Installed(delegate (RegistryView view, string p) { return view == RegistryView.Registry64 && p == @"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App" ? new[] { "6.0.36" } : new string[0]; }), "64-bit registration missed"); });
                // The stub records every lookup and returns nothing, so both registry views must
                // be queried before the runtime is declared absent.
                check("both registry views are checked when runtime is missing", delegate ()
                {
                    List<RegistryView> seen = new List<RegistryView>();
                    bool present = WindowsRequirementPlatform.Desktop6Installed(delegate (RegistryView view, string p)
                    {
                        seen.Add(view);
                        Assert(p == @"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App", "wrong runtime or architecture");
                        return new string[0];
                    });
                    // SequenceEqual demands exactly two lookups, Registry32 first and then
                    // Registry64.
                    Assert(!present, "absent accepted"); Assert(seen.SequenceEqual(new[] { RegistryView.Registry32, RegistryView.Registry64 }), "view not checked");
                });
                // The stub ignores view and path and returns the same near-miss versions
                // everywhere, so every one of them has to be refused.
                check("other versions and malformed registry names do not satisfy desktop6", delegate () { Assert(!WindowsRequirementPlatform.Desktop6Installed(delegate { return new[] { "8.0.1", "10.0.0", "6.invalid", "6.0", "6.1.0", "6.0.36-preview", "60.0.36" }; }), "wrong version accepted"); });
                check("x86 desktop and x64 base-runtime registrations do not satisfy desktop6", delegate ()
                {
                    // The Replace calls produce the x86 path and the base-runtime path. Only those
                    // two paths report 6.0.36, and neither may count.
                    Assert(!WindowsRequirementPlatform.Desktop6Installed(delegate (RegistryView view, string p)
                    { return p == @"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App".Replace("x64", "x86") || p == @"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App".Replace("Microsoft.WindowsDesktop.App", "Microsoft.NETCore.App") ? new[] { "6.0.36" } : new string[0]; }), "wrong runtime accepted");
                });
                // With both ids already in Ready, the fixture must record no call of any kind.
                check("already installed causes no download signature or elevation", delegate () { RequirementFixture f = new RequirementFixture(); f.Ready.UnionWith(new[] { "desktop6", "vcredist" }); new PrerequisiteManager(cache(), f, Packages()).Ensure(delegate { }); Assert(f.Calls.Count == 0, "unnecessary setup"); });
                check("only missing desktop is installed", delegate () { RequirementFixture f = new RequirementFixture(); f.Ready.Add("vcredist"); new PrerequisiteManager(cache(), f, Packages()).Ensure(delegate { }); Assert(f.Calls.Count(x => x.StartsWith("download:")) == 1 && f.Ready.Contains("desktop6"), "wrong components"); });
                // The first "signature" entry must come before the first "install:" entry, so the
                // publisher check precedes execution.
                check("missing requirements downloaded verified and installed then redetected", delegate () { RequirementFixture f = new RequirementFixture(); new PrerequisiteManager(cache(), f, Packages()).Ensure(delegate { }); Assert(f.Calls.Count(x => x.StartsWith("install:")) == 2 && f.Ready.Count == 2, "missing setup"); Assert(f.Calls.FindIndex(x => x == "signature") < f.Calls.FindIndex(x => x.StartsWith("install:")), "signature too late"); });
                // The same manager runs twice, and the second Ensure must add nothing to the call
                // log.
                check("second run with installed components performs no new setup", delegate () { RequirementFixture f = new RequirementFixture(); PrerequisiteManager m = new PrerequisiteManager(cache(), f, Packages()); m.Ensure(delegate { }); int count = f.Calls.Count; m.Ensure(delegate { }); Assert(f.Calls.Count == count, "duplicate work"); });
                // Cancellation hits at the first install, desktop6, after its file was verified,
                // so one .exe remains. The retry must reuse it, keeping the desktop6 download
                // count at one.
                check("cancelled UAC stops flow but retains verified cache for retry", delegate () { string dir = cache(); RequirementFixture f = new RequirementFixture { Cancel = true }; var m = new PrerequisiteManager(dir, f, Packages()); Reject<OperationCanceledException>(delegate { m.Ensure(delegate { }); }); Assert(Directory.GetFiles(dir, "*.exe").Length == 1, "cache lost"); f.Cancel = false; m.Ensure(delegate { }); Assert(f.Calls.Count(x => x == "download:desktop6") == 1 && f.Ready.Count == 2, "cache not reused"); });
                // A digest mismatch must surface as IOException before any signature or install
                // call, leaving the cache folder empty.
                check("corrupt download cannot reach publisher check or installer", delegate () { string dir = cache(); RequirementFixture f = new RequirementFixture { BadBytes = true }; Reject<IOException>(delegate { new PrerequisiteManager(dir, f, Packages()).Ensure(delegate { }); }); Assert(!f.Calls.Any(x => x == "signature" || x.StartsWith("install:")) && Directory.GetFiles(dir).Length == 0, "unsafe continuation"); });
                check("wrong publisher never executes installer", delegate () { string dir = cache(); RequirementFixture f = new RequirementFixture { BadSigner = true }; Reject<CryptographicException>(delegate { new PrerequisiteManager(dir, f, Packages()).Ensure(delegate { }); }); Assert(!f.Calls.Any(x => x.StartsWith("install:")) && Directory.GetFiles(dir).Length == 0, "unsafe signer"); });
                check("interrupted download removes partial file and does not install", delegate () { string dir = cache(); RequirementFixture f = new RequirementFixture { NetworkFail = true }; Reject<IOException>(delegate { new PrerequisiteManager(dir, f, Packages()).Ensure(delegate { }); }); Assert(!f.Calls.Any(x => x.StartsWith("install:")) && Directory.GetFiles(dir).Length == 0, "partial reused"); });
                // Overwriting the cached installer breaks its digest, so the retry has to download
                // desktop6 a second time.
                check("tampered cached installer is rejected and reacquired", delegate () { string dir = cache(); RequirementFixture f = new RequirementFixture { Cancel = true }; var m = new PrerequisiteManager(dir, f, Packages()); Reject<OperationCanceledException>(delegate { m.Ensure(delegate { }); }); File.WriteAllText(Directory.GetFiles(dir, "*.exe").Single(), "TAMPERED"); f.Cancel = false; m.Ensure(delegate { }); Assert(f.Calls.Count(x => x == "download:desktop6") == 2, "tampered cache trusted"); });
                // Exit code 3010 must raise RestartRequiredException after the first install, so
                // vcredist is never started.
                check("reboot-required result stops before next component", delegate () { RequirementFixture f = new RequirementFixture { Exit = 3010 }; Reject<RestartRequiredException>(delegate { new PrerequisiteManager(cache(), f, Packages()).Ensure(delegate { }); }); Assert(f.Calls.Count(x => x.StartsWith("install:")) == 1, "continued after reboot request"); });
                // Only the exception type is checked here: exit 1603 with no registration must not
                // pass quietly.
                check("installer failure is not success", delegate () { RequirementFixture f = new RequirementFixture { Exit = 1603, NoRegister = true }; Reject<IOException>(delegate { new PrerequisiteManager(cache(), f, Packages()).Ensure(delegate { }); }); });
                // A zero-failure exit is not enough; if the component is still undetected
                // afterwards, Ensure must throw.
                check("success exit without installed component fails postcheck", delegate () { RequirementFixture f = new RequirementFixture { NoRegister = true }; Reject<IOException>(delegate { new PrerequisiteManager(cache(), f, Packages()).Ensure(delegate { }); }); });
                // Exit 1638 passes only when redetection finds both components. The same exit with
                // NoRegister must throw.
                check("newer-runtime result accepted only with positive redetection", delegate () { RequirementFixture f = new RequirementFixture { Exit = 1638 }; new PrerequisiteManager(cache(), f, Packages()).Ensure(delegate { }); Assert(f.Ready.Count == 2, "newer not accepted"); f = new RequirementFixture { Exit = 1638, NoRegister = true }; Reject<IOException>(delegate { new PrerequisiteManager(cache(), f, Packages()).Ensure(delegate { }); }); });
                // The first catalog URL must be allowed. Four variants must be refused: plain
                // HTTP, the host used as a prefix of a longer host, embedded user info, and a
                // non-default port.
                check("download URL policy rejects HTTP userinfo and lookalike hosts", delegate () { Assert(WindowsRequirementPlatform.Allowed(new Uri(PrerequisiteManager.Catalog[0].Url)), "official refused"); foreach (string bad in new[] { "http://builds.dotnet.microsoft.com/test", "https://builds.dotnet.microsoft.com.evil.test/test", "https://name@builds.dotnet.microsoft.com/test", "https://download.visualstudio.microsoft.com:8443/test" }) Assert(!WindowsRequirementPlatform.Allowed(new Uri(bad)), "URL accepted " + bad); });
            }
            finally { Directory.Delete(root, true); }
            // Runs after the finally block, so the report is written only once the temporary root
            // has been removed.
            Report("REQUIREMENTS-TEST.json", new { passed = passed.ToArray(), failed = failed.ToArray(), note = "Native Windows pipeline with deterministic fixture downloads/install results. No Microsoft installer executed and no real machine prerequisites changed." });
            return failed.Count == 0 ? 0 : 1;
        }

    /// <summary>
    /// Checks the real catalog files found in directory under each package's FileName. If CheckFile
    /// or VerifyPublisher throws on a genuine file, the exception leaves Audit before any report is
    /// written. officialSignature and localSha are written as true because a row is reached only
    /// after both calls returned. Returns 0 whenever it finishes.
    /// </summary>
    public static int Audit(string directory)
    {
        WindowsRequirementPlatform win = new WindowsRequirementPlatform();
        List<object> rows = new List<object>();
        foreach (RequirementPackage p in PrerequisiteManager.Catalog)
        {
            string file = Path.Combine(directory, p.FileName);
            PrerequisiteManager.CheckFile(file, p);
            win.VerifyPublisher(file);
            string bad = file + ".partial-fixture";
            // The copy is named differently from the pinned file, so a publisher check on it
            // exercises the path that must reject a file without its own valid signature; the
            // result row then records whether that check rejected it.
            bool rejected = false;
            // rejected becomes true only for CryptographicException, and the copy is deleted
            // whatever the outcome.
            try { File.Copy(file, bad, false); win.VerifyPublisher(bad); } catch (CryptographicException) { rejected = true; } finally { if (File.Exists(bad)) File.Delete(bad); }
            rows.Add(new { p.Id, detected = win.Installed(p.Id), officialSignature = true, localSha = true, rejectsUnsignedFile = rejected });
        }
        Report("REQUIREMENTS-AUDIT.json", new { rows = rows.ToArray(), note = "Real pinned Microsoft files, native WinVerifyTrust and registry reads. No installer execution or elevation." });
        return 0;
    }

    /// <summary>
    /// Pass one (cancel true) requires an untouched game folder. Pass two requires the requirements
    /// and the embedded mod to be installed. Any failure is rethrown to the caller, and no report
    /// is written in that case.
    /// </summary>
    public static int Ui(Func<string, byte[]> resources)
    {
        string root = Root(); List<string> checks = new List<string>();
        string folderMarker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrareVio", "ForestLauncher", "game-folder.txt");
        // Saves the user's real marker bytes so the launcher's writes can be undone. Null means no
        // marker existed, and restoring then deletes any marker the test created.
        byte[] priorMarker = File.Exists(folderMarker) ? File.ReadAllBytes(folderMarker) : null;
        Action restoreMarker = delegate { if (priorMarker != null) File.WriteAllBytes(folderMarker, priorMarker); else if (File.Exists(folderMarker)) File.Delete(folderMarker); };
        try
        {
            foreach (bool cancel in new[] { true, false })
            {
                string game = Path.Combine(root, cancel ? "Cancel" : "Success");
                Directory.CreateDirectory(game);
                File.WriteAllText(Path.Combine(game, "SonsOfTheForest.exe"), "FIXTURE ORIGINAL GAME");
                File.WriteAllText(Path.Combine(game, "player-save.fixture"), "KEEP INVENTORY");
                RequirementFixture backend = new RequirementFixture { Cancel = cancel };
                // The two passes use separate caches, so the success pass cannot reuse files left
                // by the cancelled one.
                PrerequisiteManager manager = new PrerequisiteManager(Path.Combine(root, cancel ? "CacheCancel" : "CacheSuccess"), backend, Packages());
                Exception failure = null;
                bool started = false;
                DateTime end = DateTime.UtcNow.AddSeconds(60);
                // The factory hands the form this pre-built manager, so the form runs against the
                // fixture backend.
                using (Launcher form = new Launcher(delegate { return manager; }))
                using (Timer timer = new Timer { Interval = 50 })
                {
                    form.Shown += delegate
                    {
                        // BeginInvoke defers the clicks until the Shown handler has returned, so
                        // they run as ordinary queued work on the started message loop.
                        form.BeginInvoke(new Action(delegate
                        {
                            // Single throws unless exactly one single-line TextBox and one button
                            // with each label exist. Right after the click the form must be busy
                            // and the requirements button disabled. The timer starts only once all
                            // of this holds.
                            try { All(form).OfType<TextBox>().Single(delegate (TextBox x) { return !x.Multiline; }).Text = game; All(form).OfType<Button>().Single(delegate (Button x) { return x.Text == "Install / update pack"; }).PerformClick(); Assert(form.IsBusy, "UI did not start"); Assert(!All(form).OfType<Button>().Single(delegate (Button x) { return x.Text == "Install requirements"; }).Enabled, "parallel setup enabled"); started = true; timer.Start(); }
                            catch (Exception ex) { failure = ex; form.Close(); }
                        }));
                    };
                    timer.Tick += delegate
                    {
                        // Ticks that arrive before the click has succeeded are ignored.
                        if (!started) return;
                        // A hung pipeline never leaves IsBusy, and closing the form could hang as
                        // well, so after 60 seconds the process puts the user's marker back, writes
                        // a timeout report and exits with code 1, which skips the finally block.
                        if (form.IsBusy) { if (DateTime.UtcNow > end) { restoreMarker(); Report("REQUIREMENTS-UI-TIMEOUT.json", new { error = "UI pipeline timeout" }); Environment.Exit(1); } return; }
                        // Stopping first keeps a later tick from checking again or closing the
                        // form a second time.
                        timer.Stop();
                        try
                        {
                            // The save fixture must be byte-for-byte unchanged in both passes.
                            Assert(File.ReadAllText(Path.Combine(game, "player-save.fixture")) == "KEEP INVENTORY", "save changed");
                            if (cancel) { Assert(!File.Exists(Path.Combine(game, "version.dll")), "mod writes after cancelled setup"); checks.Add("UAC cancellation through actual Install / update pack UI leaves game unchanged"); }
                            else { Assert(File.Exists(Path.Combine(game, "Mods", "LivingSoldiers.dll")) && backend.Ready.Count == 2, "requirements/mod install absent"); new ModEngine(game).Verify(); checks.Add("actual Install / update pack UI completes fixture prerequisites before embedded mod installation"); }
                        }
                        catch (Exception ex) { failure = ex; }
                        // Closing always follows the checks, including failed ones, so
                        // Application.Run returns and the outcome is handled after the loop.
                        form.BeginInvoke(new Action(delegate { form.Close(); }));
                    };
                    // Blocks until the form closes, either from the tick handler or from a failure
                    // in the Shown handler.
                    Application.Run(form);
                }
                // Rethrowing here stops the loop, so the success pass is skipped when the cancel
                // pass fails.
                if (failure != null) throw failure;
            }
        }
        finally { restoreMarker(); Directory.Delete(root, true); }
        // Reached only when both passes completed without a failure.
        Report("REQUIREMENTS-UI-TEST.json", new { checks = checks.ToArray(), note = "Actual WinForms message-loop/button/task pipeline, real embedded mod install; prerequisites use deterministic fixture, no game launch." });
        return 0;
    }
    /// <summary>
    /// Yields every descendant control depth-first, parent before children, but not the starting
    /// control itself.
    /// </summary>
    static IEnumerable<Control> All(Control control) { foreach (Control child in control.Controls) { yield return child; foreach (Control deep in All(child)) yield return deep; } }
    }
}
