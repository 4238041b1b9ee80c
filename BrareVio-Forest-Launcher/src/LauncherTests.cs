/*
 * Runs a self-test of ModEngine in a throwaway game folder under the temp directory, seeded with
 * an executable file and a save file whose contents are checked at the end. Each named step goes
 * through the Step wrapper, which records a pass or the failure message and moves on, so one
 * failure does not stop the rest. All steps share one engine and one folder and run in order, so
 * later steps rely on what earlier ones leave behind: the install, the imported Fixture mod, and
 * the uninstall before the reinstall. The folder is deleted afterwards, and a JSON report goes to
 * the console and to SELF-TEST.json.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrareVio.Forest;

internal class LauncherTests {
    /// <summary>
    /// Builds an in-memory zip from alternating entry-name and content arguments, so
    /// ("a.dll","x","a/manifest.json","{}") yields two entries; an odd count makes the last
    /// pairs[i+1] index out of range.
    /// </summary>
    static byte[] Zip(params string[] pairs){
        using (MemoryStream ms = new MemoryStream()) {
            // leaveOpen is true so the MemoryStream survives the archive's disposal; the archive
            // writes its central directory only when disposed, which is why ToArray comes after
            // this block.
            using (ZipArchive a = new ZipArchive(ms, ZipArchiveMode.Create, true)) {
                for (int i=0;i<pairs.Length;i+=2) {
                    ZipArchiveEntry e=a.CreateEntry(pairs[i]);
                    using (StreamWriter w=new StreamWriter(e.Open())) { w.Write(pairs[i+1]); }
                }
            }
            return ms.ToArray();
        }
    }
    /// <summary>
    /// Passes only when the action throws IOException; any other exception type escapes and fails
    /// the step, and returning normally fails it too.
    /// </summary>
    static void Reject(Action a){
        try {a(); } catch(IOException) { return; }
        throw new Exception("Expected rejection");
    }
    static void Assert(bool b,string m){ if (!b) throw new Exception(m); }
    public static int Run(Func<string,byte[]> resource) {
        string root=Path.Combine(Path.GetTempPath(),"BrareVio-Forest-Test-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        List<string> passed=new List<string>(),failures=new List<string>();
        // Catches every exception so each step is reported on its own, recording the step name
        // together with the exception message.
        Action<string,Action> Step=delegate(string n,Action a){ try{a(); passed.Add(n);} catch(Exception ex){failures.Add(n+": "+ex.Message);} };
        try {
            string game=Path.Combine(root,"Game"); Directory.CreateDirectory(game);
            File.WriteAllText(Path.Combine(game,"SonsOfTheForest.exe"),"UNTOUCHED ORIGINAL GAME");
            File.WriteAllText(Path.Combine(game,"player-save.fixture"),"PLAYER INVENTORY");
            // One engine instance serves every step, so its in-memory state carries across them
            // along with the files on disk.
            ModEngine e=new ModEngine(game);
            Step("archive hash pinned",delegate(){ Assert(ModEngine.Hash(resource("Redloader.zip"))=="dbadd599d24270592eeddd191aed70eba7cca12ece29730431386825b8db968e","hash"); });
            Step("path traversal rejected",delegate(){ Reject(delegate(){ModEngine.SafePath(game,"../outside");}); });
            Step("alternate data stream rejected",delegate(){ Reject(delegate(){ModEngine.SafePath(game,"Mods/test.dll:evil");}); });
            Step("absolute path rejected",delegate(){ Reject(delegate(){ModEngine.SafePath(game,"C:\\Windows\\evil");}); });
            Step("reserved device rejected",delegate(){ Reject(delegate(){ModEngine.SafePath(game,"Mods/CON.dll");}); });
            // Both inputs here are arbitrary bytes that cannot pass the checks, and the step also
            // requires that no version.dll was written before the rejection.
            Step("checksum failure writes nothing",delegate(){ Reject(delegate(){e.Install(new byte[]{1},new byte[]{2},"{}");}); Assert(!File.Exists(Path.Combine(game,"version.dll")),"write"); });
            // A version.dll that the engine did not write must make Install fail and stay
            // byte-for-byte in place; it is deleted afterwards so the next step installs into a
            // clean folder.
            Step("foreign loader preserved",delegate(){ File.WriteAllText(Path.Combine(game,"version.dll"),"FOREIGN"); Reject(delegate(){e.Install(resource("Redloader.zip"),resource("TordaTec.dll"),Encoding.UTF8.GetString(resource("ClientManifest.json")));}); Assert(File.ReadAllText(Path.Combine(game,"version.dll"))=="FOREIGN","overwritten"); File.Delete(Path.Combine(game,"version.dll")); });
            Step("real pinned loader installs and verifies",delegate(){ e.Install(resource("Redloader.zip"),resource("TordaTec.dll"),Encoding.UTF8.GetString(resource("ClientManifest.json"))); e.Verify(); Assert(e.Mods().Contains("TordaTec"),"client mod absent"); });
            // Disabling must rename version.dll to the .brarevio-disabled name without changing
            // its hash; re-enabling is followed by Verify, so the restored file must pass the
            // engine's own checks.
            Step("disable and reenable preserve bytes",delegate(){ string hash=ModEngine.FileHash(Path.Combine(game,"version.dll")); e.SetEnabled(false); Assert(!File.Exists(Path.Combine(game,"version.dll")),"still active"); Assert(ModEngine.FileHash(Path.Combine(game,"version.dll.brarevio-disabled"))==hash,"changed"); e.SetEnabled(true); e.Verify(); });
            // The archive holds only a single entry whose path climbs out of the target, and
            // Import must throw before writing anything.
            Step("import traversal rejected before write",delegate(){ Reject(delegate(){e.Import(Zip("../evil.txt","bad"));}); });
            Step("server-only mod rejected",delegate(){ Reject(delegate(){e.Import(Zip("OnlyServer.dll","dll","OnlyServer/manifest.json","{\"id\":\"OnlyServer\",\"platform\":\"Server\"}"));}); });
            Step("package id mismatch rejected",delegate(){ Reject(delegate(){e.Import(Zip("Other.dll","dll","Foo/manifest.json","{\"id\":\"Foo\",\"platform\":\"Client\"}"));}); });
            Step("valid client mod imports",delegate(){ e.Import(Zip("Fixture.dll","dll","Fixture/manifest.json","{\"id\":\"Fixture\",\"platform\":\"Client\"}")); e.Verify(); Assert(e.Mods().Contains("Fixture"),"not in list"); });
            Step("mod details describe actual managed DLL",delegate(){ string d=e.DescribeMod("TordaTec"); Assert(d.Contains("DLL VERIFIED") && d.Contains("frame rate"),"missing status or description"); });
            Step("mod details show imported manifest version",delegate(){ e.Import(Zip("Versioned.dll","dll","Versioned/manifest.json","{\"id\":\"Versioned\",\"version\":\"9.8.7\"}")); Assert(e.DescribeMod("Versioned").Contains("version 9.8.7"),"version absent"); });
            // The DLL bytes are put back in finally, so the later steps that need Fixture intact
            // still see the imported file.
            Step("mod details report changed DLL",delegate(){ string file=Path.Combine(game,"Mods","Fixture.dll"); byte[] original=File.ReadAllBytes(file); try { File.WriteAllText(file,"changed"); Assert(e.DescribeMod("Fixture").Contains("DLL CHANGED"),"changed file reported verified"); } finally { File.WriteAllBytes(file,original); } });
            Step("mod details report missing DLL",delegate(){ string file=Path.Combine(game,"Mods","Fixture.dll"); byte[] original=File.ReadAllBytes(file); try { File.Delete(file); Assert(e.DescribeMod("Fixture").Contains("DLL MISSING"),"missing file reported installed"); } finally { File.WriteAllBytes(file,original); } });
            // Re-enabling happens in finally so the loader stays active for the steps that follow.
            Step("mod details show disabled loader",delegate(){ e.SetEnabled(false); try { Assert(e.DescribeMod("Fixture").Contains("loader disabled"),"disabled state hidden"); } finally { e.SetEnabled(true); } });
            Step("mod details reject path traversal",delegate(){ Reject(delegate(){e.DescribeMod("../Fixture");}); });
            // Fixture was imported earlier; a second archive with the same id and new DLL content
            // must be rejected instead of replacing it.
            Step("duplicate mod cannot overwrite",delegate(){ Reject(delegate(){e.Import(Zip("Fixture.dll","new","Fixture/manifest.json","{\"id\":\"Fixture\",\"platform\":\"Client\"}"));}); });
            // A tracked file whose content has changed must make Uninstall throw before it removes
            // anything, shown by version.dll still existing; the original bytes are then written
            // back so the next step can uninstall.
            Step("changed owned file blocks destructive restore",delegate(){ string f=Path.Combine(game,"Mods","Fixture.dll"); byte[] original=File.ReadAllBytes(f); File.WriteAllText(f,"CHANGED"); Reject(delegate(){e.Uninstall();}); Assert(File.Exists(Path.Combine(game,"version.dll")),"partial uninstall"); File.WriteAllBytes(f,original); });
            // Foreign.dll is placed in Mods without being imported, so the engine does not track
            // it; uninstall must leave it, the save file and the executable untouched while
            // clearing the loader.
            Step("uninstall retains saves foreign files and backup",delegate(){ File.WriteAllText(Path.Combine(game,"Mods","Foreign.dll"),"KEEP"); e.Uninstall(); Assert(!e.Installed && !File.Exists(Path.Combine(game,"version.dll")),"still installed"); Assert(File.ReadAllText(Path.Combine(game,"Mods","Foreign.dll"))=="KEEP","foreign mod lost"); Assert(File.ReadAllText(Path.Combine(game,"player-save.fixture"))=="PLAYER INVENTORY","save lost"); Assert(File.ReadAllText(Path.Combine(game,"SonsOfTheForest.exe"))=="UNTOUCHED ORIGINAL GAME","game modified"); });
            Step("reinstall after vanilla restore works",delegate(){ e.Install(resource("Redloader.zip"),resource("TordaTec.dll"),Encoding.UTF8.GetString(resource("ClientManifest.json"))); e.Verify(); });
            Step("official wrapped LivingSoldiers pack imports",delegate(){ e.Import(resource("LivingSoldiers.zip")); e.Verify(); Assert(e.Mods().Contains("LivingSoldiers"),"LivingSoldiers not tracked"); Assert(File.Exists(Path.Combine(game,"Mods","LivingSoldiers","character")),"character asset missing"); });
            // The manifest id differs from the folder name and has no platform field; the mod must
            // still be listed under the DLL and folder name AssemblyName.
            Step("upstream differing manifest id and default Client accepted",delegate(){ e.Import(Zip("Mods/AssemblyName.dll","dll","Mods/AssemblyName/manifest.json","{\"id\":\"OtherID\"}")); e.Verify(); Assert(e.Mods().Contains("AssemblyName"),"official folder rule not respected"); });
            // A loose root entry next to the mod's DLL must land directly in Mods rather than
            // under the mod's own folder.
            Step("root asset stays in original Mods location",delegate(){ e.Import(Zip("Ship.dll","dll","Ship/manifest.json","{\"id\":\"Ship\"}","ship_model","ASSET")); Assert(File.ReadAllText(Path.Combine(game,"Mods","ship_model"))=="ASSET","asset relocated"); });
            Step("wrapped package cannot write world save",delegate(){ Reject(delegate(){e.Import(Zip("Mods/Bad.dll","dll","Mods/Bad/manifest.json","{\"id\":\"Bad\"}","SaveData.zip","EVIL"));}); });
            Step("scripts in mod archive rejected",delegate(){ Reject(delegate(){e.Import(Zip("Script.dll","dll","Script/manifest.json","{\"id\":\"Script\"}","Script/run.ps1","EVIL"));}); });
            // Once a dedicated-server executable sits in the game folder, even disabling the
            // loader must fail with IOException.
            Step("dedicated server folder rejected",delegate(){ File.WriteAllText(Path.Combine(game,"SonsOfTheForestDS.exe"),"SERVER"); Reject(delegate(){e.SetEnabled(false);}); });
        } finally { try{Directory.Delete(root,true);}catch{} }
        // Combines the UTC time in round-trip format, the names of passed and failed steps, and
        // the CLR version into one JSON object.
        string report=new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new {at=DateTime.UtcNow.ToString("o"),passed=passed.ToArray(),failures=failures.ToArray(),runtime=Environment.Version.ToString(),note="Actual Windows filesystem install/verify/disable/import/restore. Does not launch game or qualify RedLoader in-game."});
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"SELF-TEST.json"),report); Console.WriteLine(report);
        // Serves as the process exit code: 0 when every step passed, 1 when any step failed.
        return failures.Count==0?0:1;
    }
}
