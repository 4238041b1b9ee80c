/*
 * Keeps the launcher executable current by fetching a small signed release description, checking
 * its RSA signature and fields, then downloading the named executable with size, SHA-256 and
 * assembly-version checks. CheckAndPrepare runs in the old launcher: after download,
 * PrepareReplacement copies the running executable as a helper, writes a request file and starts
 * the helper. Apply runs in that helper: it re-verifies everything, waits for the parent process
 * to exit, swaps the target while keeping a backup, and restores the backup if the new launcher
 * fails to start. BootstrapLocal separately installs or starts a copy at a fixed per-user
 * location, tracked by app-state.json.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace BrareVio.Forest
{
    internal static class SelfUpdater
    {
        internal const string Feed = "https://brarevio.uk/sons-of-the-forest/downloads/launcher-latest.json";
        /// <summary>
        /// Shared by every envelope, state and request read or write; its 32768-character limit
        /// sits above the 16384 cap that VerifyEnvelope enforces.
        /// </summary>
        private static JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 };

        /// <summary>
        /// Version of the running assembly; update paths refuse any release whose version is equal
        /// to or below it.
        /// </summary>
        internal static Version Current { get { return Assembly.GetExecutingAssembly().GetName().Version; } }
        internal static string FailedReleasePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrareVio", "ForestLauncher", "Updates", "failed-release.json"); }
        }

        /// <summary>
        /// True only when the record written by Apply's recovery matches both version and hash; a
        /// missing or unreadable record yields false, so the update proceeds.
        /// </summary>
        internal static bool PreviouslyFailed(LauncherRelease release)
        {
            try
            {
                LauncherRelease failed = Json.Deserialize<LauncherRelease>(File.ReadAllText(FailedReleasePath));
                return failed != null && failed.sha256 == release.sha256 && failed.version == release.version;
            }
            catch { return false; }
        }
        internal static string ManagedPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BrareVio", "ForestLauncher", "App", "BrareVio-Forest-Launcher.exe");
            }
        }

        /// <summary>
        /// Acts only when target is the managed install; writing to a unique temp file and then
        /// replacing or moving it means app-state.json is never left half-written.
        /// </summary>
        private static void RecordManaged(string target)
        {
            if (!string.Equals(Path.GetFullPath(target), ManagedPath, StringComparison.OrdinalIgnoreCase)) return;
            string state = Path.Combine(Path.GetDirectoryName(target), "app-state.json");
            string temp = state + "." + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, Json.Serialize(new LocalLauncherState {
                sha256 = ModEngine.FileHash(target),
                version = AssemblyName.GetAssemblyName(target).Version.ToString()
            }));
            if (File.Exists(state)) File.Replace(temp, state, null); else File.Move(temp, state);
        }

        /// <summary>
        /// Returns false when already running from ManagedPath, so the caller carries on; returns
        /// true once a launcher has been started from the managed location instead.
        /// </summary>
        internal static bool BootstrapLocal()
        {
            string source = Assembly.GetExecutingAssembly().Location;
            string managed = ManagedPath;
            ModEngine.SafePath(Path.GetDirectoryName(managed), Path.GetFileName(managed));
            if (string.Equals(Path.GetFullPath(source), managed, StringComparison.OrdinalIgnoreCase))
                return false;
            Directory.CreateDirectory(Path.GetDirectoryName(managed));
            // An installed copy is trusted either through app-state.json matching its hash and
            // version, or through a stored signed envelope that verifies against the file.
            bool installedTrusted = false;
            if (File.Exists(managed))
            {
                string installedHash = ModEngine.FileHash(managed);
                string stateFile = Path.Combine(Path.GetDirectoryName(managed), "app-state.json");
                try
                {
                    if (File.Exists(stateFile))
                    {
                        LocalLauncherState state = Json.Deserialize<LocalLauncherState>(File.ReadAllText(stateFile));
                        installedTrusted = state != null && state.sha256 == installedHash
                            && AssemblyName.GetAssemblyName(managed).Version.ToString() == state.version;
                    }
                }
                catch { }
                if (!installedTrusted)
                {
                    try
                    {
                        string recordFile = Path.Combine(Path.GetDirectoryName(managed), "installed-release.json");
                        LauncherRelease record = VerifyEnvelope(File.ReadAllText(recordFile));
                        VerifyDownload(managed, record);
                        installedTrusted = true;
                        // Rewrites app-state.json so the next start trusts the file through the
                        // cheaper state check.
                        RecordManaged(managed);
                    }
                    catch { }
                }
                if (installedTrusted && AssemblyName.GetAssemblyName(managed).Version >= Current)
                {
                    Process existing = Process.Start(new ProcessStartInfo(managed) { UseShellExecute=false, WorkingDirectory=Path.GetDirectoryName(managed) });
                    if (existing == null) throw new IOException("Installed launcher could not start");
                    existing.Dispose();
                    return true;
                }
            }
            // Copied under a unique name and hash-checked first; File.Replace then keeps the
            // displaced file as a .previous-GUID backup.
            string temp = managed + ".install-" + Guid.NewGuid().ToString("N");
            File.Copy(source, temp, false);
            if (ModEngine.FileHash(temp) != ModEngine.FileHash(source))
                throw new IOException("Local launcher copy mismatch");
            if (File.Exists(managed))
                File.Replace(temp, managed, managed + ".previous-" + Guid.NewGuid().ToString("N"));
            else File.Move(temp, managed);
            RecordManaged(managed);
            Process p = Process.Start(new ProcessStartInfo(managed) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(managed) });
            if (p == null) throw new IOException("Local launcher could not start");
            p.Dispose();
            return true;
        }

        /// <summary>
        /// The signature covers the raw payload bytes, so fields are read only after it passes; any
        /// failure throws IOException or a parse exception.
        /// </summary>
        internal static LauncherRelease VerifyEnvelope(string envelope)
        {
            if (envelope == null || envelope.Length > 16384) throw new IOException("Invalid launcher update response");
            SignedUpdate signed = Json.Deserialize<SignedUpdate>(envelope);
            if (signed == null) throw new IOException("Missing signed update");
            byte[] payload = Convert.FromBase64String(signed.payload);
            byte[] signature = Convert.FromBase64String(signed.signature);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24)))
            {
                // Keeps the imported public key in memory only, with no key container saved.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(UpdateTrust.PublicKeyXml);
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new IOException("Launcher update signature is invalid");
            }
            LauncherRelease release = Json.Deserialize<LauncherRelease>(Encoding.UTF8.GetString(payload));
            Version v;
            if (release == null || release.schema != 1 || !Version.TryParse(release.version, out v) || v.Revision < 0
                || release.bytes < 1024 || release.bytes > 650L * 1024 * 1024
                || !Regex.IsMatch(release.sha256 ?? "", "^[a-f0-9]{64}$"))
                throw new IOException("Invalid signed launcher release");
            Uri url;
            // The download must be HTTPS on the fixed host and default port, with no query or
            // fragment, and a path matching the versioned executable name.
            if (!Uri.TryCreate(release.url, UriKind.Absolute, out url) || url.Scheme != "https" || url.Host != "brarevio.uk"
                || !url.IsDefaultPort || url.Query != "" || url.Fragment != ""
                || !Regex.IsMatch(url.AbsolutePath, "^/sons-of-the-forest/downloads/brarevio-forest-launcher-[0-9.]+[.]exe$"))
                throw new IOException("Unexpected launcher update address");
            return release;
        }

        /// <summary>
        /// Redirects are not followed, so any status other than 200 closes the response and throws.
        /// </summary>
        private static HttpWebResponse Open(string url, int timeout)
        {
            // Sets the process-wide protocol to TLS 1.2 for every later request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "Mozilla/5.0 BrareVio-Forest-Launcher/1.5";
            request.AllowAutoRedirect = false;
            request.Timeout = timeout;
            // timeout bounds getting the response; each body read or write gets its own 30
            // seconds.
            request.ReadWriteTimeout = 30000;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            if (response.StatusCode != HttpStatusCode.OK) { response.Close(); throw new IOException("Update server did not return a file"); }
            return response;
        }

        /// <summary>
        /// Returns true only after the helper process has started; false means up to date or
        /// blocked by a recorded failure.
        /// </summary>
        internal static bool CheckAndPrepare(Action<string> log)
        {
            string envelope;
            using (HttpWebResponse response = Open(Feed, 6000))
            using (Stream input = response.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] b = new byte[4096];
                int n;
                while ((n = input.Read(b, 0, b.Length)) > 0)
                {
                    // Checked before writing, so at most 16384 bytes are buffered however long the
                    // server keeps sending.
                    if (ms.Length + n > 16384) throw new IOException("Update response too large");
                    ms.Write(b, 0, n);
                }
                envelope = Encoding.UTF8.GetString(ms.ToArray());
            }
            LauncherRelease release = VerifyEnvelope(envelope);
            if (new Version(release.version) <= Current) { log("Launcher " + Current.ToString(3) + " is up to date."); return false; }
            if (PreviouslyFailed(release)) { log("The previous update failed to start. Your restored launcher is available; waiting for a corrected release."); return false; }
            // The raw envelope text is passed on so each later step, including the helper,
            // re-verifies the signature rather than trusting parsed fields.
            string download = DownloadRelease(release, log);
            PrepareReplacement(envelope, download, log);
            return true;
        }

        internal static string DownloadRelease(LauncherRelease release, Action<string> log)
        {
            log("Downloading launcher " + new Version(release.version).ToString(3) + "...");
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrareVio", "ForestLauncher", "Updates", Guid.NewGuid().ToString("N"));
            // A fresh GUID folder plus FileMode.CreateNew means each download starts from an empty
            // file.
            Directory.CreateDirectory(dir);
            string output = Path.Combine(dir, "release.exe");
            using (HttpWebResponse response = Open(release.url, 30000))
            using (Stream input = response.GetResponseStream())
            using (FileStream fs = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[131072];
                long total = 0; int n; int last = -1;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += n;
                    // Stops as soon as the stream exceeds the signed size.
                    if (total > release.bytes) throw new IOException("Launcher download size mismatch");
                    fs.Write(buffer, 0, n);
                    // Progress in tenths: with 2000000 bytes expected and 1050000 received,
                    // 105000000 / 2000000 = 52, then 5, logged once as "50%".
                    int ten = (int)((total * 100) / release.bytes) / 10;
                    if (ten != last) { last = ten; log("Launcher update: " + (ten * 10) + "%"); }
                }
                // Forces the data to disk before the file is hashed.
                fs.Flush(true);
                // A stream that ends early is rejected here.
                if (total != release.bytes) throw new IOException("Incomplete launcher download");
            }
            VerifyDownload(output, release);
            return output;
        }

        /// <summary>
        /// Checks existence, exact length, SHA-256 and an exact four-part assembly version; any
        /// mismatch throws.
        /// </summary>
        internal static void VerifyDownload(string path, LauncherRelease release)
        {
            if (!File.Exists(path) || new FileInfo(path).Length != release.bytes ||
                ModEngine.FileHash(path) != release.sha256)
                throw new IOException("Downloaded launcher checksum mismatch");
            if (AssemblyName.GetAssemblyName(path).Version != new Version(release.version))
                throw new IOException("Downloaded launcher version mismatch");
        }

        /// <summary>
        /// A running executable cannot be overwritten on Windows, so a hash-checked copy of it in
        /// the download folder acts as the helper that performs the swap.
        /// </summary>
        internal static void PrepareReplacement(string envelope, string download, Action<string> log)
        {
            LauncherRelease release = VerifyEnvelope(envelope);
            if (new Version(release.version) <= Current) throw new IOException("Launcher downgrade refused");
            VerifyDownload(download, release);
            string target = Assembly.GetExecutingAssembly().Location;
            ModEngine.SafePath(Path.GetDirectoryName(target), Path.GetFileName(target));
            string folder = Path.GetDirectoryName(download);
            string helper = Path.Combine(folder, "apply-update.exe");
            string request = Path.Combine(folder, "request.json");
            File.Copy(target, helper, false);
            if (ModEngine.FileHash(helper) != ModEngine.FileHash(target)) throw new IOException("Updater helper copy mismatch");
            Process current = Process.GetCurrentProcess();
            // Process ids can be reused, so the parent's start time travels with its id; oldHash
            // lets the helper confirm both itself and the target.
            ReplacementRequest value = new ReplacementRequest {
                envelope=envelope, download=Path.GetFullPath(download), target=Path.GetFullPath(target),
                oldHash=ModEngine.FileHash(target), parentPid=current.Id,
                parentStartTicks=current.StartTime.ToUniversalTime().Ticks
            };
            File.WriteAllText(request, Json.Serialize(value));
            log("Verified update downloaded. Restarting the launcher; game files will update through this window.");
            // The request path is quoted because the per-user folder may contain spaces.
            Process p = Process.Start(new ProcessStartInfo(helper, "--apply-launcher-update \"" + request + "\"") { UseShellExecute=false, WorkingDirectory=folder });
            if (p == null) throw new IOException("Update helper could not start");
            p.Dispose();
        }

        /// <summary>
        /// Returns 0 on success; every failure throws, after rolling back when a swap had already
        /// happened.
        /// </summary>
        internal static int Apply(string requestPath)
        {
            ReplacementRequest request = Json.Deserialize<ReplacementRequest>(File.ReadAllText(requestPath));
            if (request == null) throw new IOException("Invalid replacement request");
            LauncherRelease release = VerifyEnvelope(request.envelope);
            if (new Version(release.version) <= Current) throw new IOException("Launcher downgrade refused");
            string currentPath = Assembly.GetExecutingAssembly().Location;
            // The helper is a copy of the old target, so its own hash must equal oldHash.
            if (ModEngine.FileHash(currentPath) != request.oldHash) throw new IOException("Updater identity mismatch");
            // SafePath must hand back exactly the requested target, compared without case.
            string expectedTarget = ModEngine.SafePath(Path.GetDirectoryName(request.target), Path.GetFileName(request.target));
            if (!string.Equals(expectedTarget, request.target, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Invalid launcher destination");
            VerifyDownload(request.download, release);
            Process parent = null;
            // A parent that has already exited gives ArgumentException and no wait is needed.
            try { parent = Process.GetProcessById(request.parentPid); } catch (ArgumentException) { }
            if (parent != null)
            {
                using (parent)
                {
                    // Guards against a reused process id or a different executable.
                    if (parent.StartTime.ToUniversalTime().Ticks != request.parentStartTicks ||
                        !string.Equals(parent.MainModule.FileName, request.target, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Original launcher process identity changed");
                    // Gives the old launcher 90 seconds to exit before giving up with nothing
                    // changed.
                    if (!parent.WaitForExit(90000)) throw new IOException("Original launcher did not exit; no files replaced");
                }
            }
            // The target must still be the exact file the request was made for.
            if (ModEngine.FileHash(request.target) != request.oldHash) throw new IOException("Launcher changed before replacement; original kept");
            // One suffix links the new, backup and failed file names of this attempt.
            string suffix = Guid.NewGuid().ToString("N");
            string newExe = request.target + ".update-" + suffix;
            string backup = request.target + ".previous-" + suffix;
            File.Copy(request.download, newExe, false);
            VerifyDownload(newExe, release);
            // Storing the envelope beside the managed install lets BootstrapLocal re-verify the
            // file later even without app-state.json.
            if (string.Equals(request.target, ManagedPath, StringComparison.OrdinalIgnoreCase))
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(request.target), "installed-release.json"), request.envelope);
            // Moves the old file to the backup name and the verified copy into place.
            File.Replace(newExe, request.target, backup);
            try
            {
                VerifyDownload(request.target, release);
                RecordManaged(request.target);
                Process started = Process.Start(new ProcessStartInfo(request.target, "--after-launcher-update") { UseShellExecute=false, WorkingDirectory=Path.GetDirectoryName(request.target) });
                if (started == null) throw new IOException("Updated launcher could not start");
                using (started)
                {
                    // A launcher still running after 1.5 seconds, or exiting with code 0, counts
                    // as started; exiting non-zero within that window triggers rollback.
                    if (started.WaitForExit(1500) && started.ExitCode != 0) throw new IOException("Updated launcher reported a startup error");
                }
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(requestPath), "result.json"), "{\"updated\":true,\"version\":\"" + release.version + "\"}");
                return 0;
            }
            catch (Exception ex)
            {
                // Rolls back only when the target is still the new release and the backup still
                // the old file; otherwise both are left untouched.
                if (ModEngine.FileHash(request.target) != release.sha256 || ModEngine.FileHash(backup) != request.oldHash)
                    throw new IOException("Launcher recovery identity changed; backup preserved");
                // The rejected new file is kept as a .failed-suffix copy.
                File.Replace(backup, request.target, request.target + ".failed-" + suffix);
                if (ModEngine.FileHash(request.target) != request.oldHash) throw new IOException("Launcher recovery failed");
                RecordManaged(request.target);
                // Lets PreviouslyFailed skip this exact version and hash on later checks; errors
                // writing it are ignored so the restore message still reaches the caller.
                try { Directory.CreateDirectory(Path.GetDirectoryName(FailedReleasePath)); File.WriteAllText(FailedReleasePath, Json.Serialize(release)); } catch { }
                throw new IOException("Launcher update failed. The previous version was restored; open the launcher again.", ex);
            }
        }
    }
    /// <summary>
    /// Declares package operations without implementing them here; Install returns an int from a
    /// path and argument string.
    /// </summary>
    internal interface IRequirementPlatform
    {
        bool Installed(string id);
        void Download(RequirementPackage package, string destination, Action<string> log);
        void VerifyPublisher(string path);
        int Install(string path, string arguments);
    }
}
