/*
 * Loads the twelve module archives bundled as resources, checks them against a bundled manifest,
 * and then tests them against a throwaway game folder. Read stops with an IOException at the first
 * bad record or hash, so a caller gets either all twelve archives in manifest order or nothing.
 * Run builds a temporary folder and runs named checks in a fixed order. The checks share one
 * ModEngine and the archives loaded by the first check. It then deletes the folder and writes the
 * pass and fail lists to FULL-PACK-TEST.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace BrareVio.Forest {
    public class PackChange { public string Path,OldHash,NewHash,Backup;}
    public class PackTransaction {public string Directory,OldStateHash,NewStateHash;public List<PackChange> Changes=new List<PackChange>();}
}
/// <summary>
/// JavaScriptSerializer fills these fields from OnlinePack.json by name. A missing key leaves a
/// string or array null and schema 0, and Read's checks then reject the record.
/// </summary>
sealed class PackModule { public string name,resource,sha256; }
sealed class PackRecord { public int schema; public string version; public PackModule[] modules; }
static class PinnedPack {
    /// <summary>
    /// The resource loader is passed in so tests can substitute damaged archive bytes; the manifest
    /// bytes are decoded as UTF-8 before deserializing.
    /// </summary>
    internal static byte[][] Read(Func<string,byte[]> resource){var record=new JavaScriptSerializer().Deserialize<PackRecord>(System.Text.Encoding.UTF8.GetString(resource("OnlinePack.json")));
        // Both sets compare names case-insensitively, so modules named "Foo" and "foo" count as
        // duplicates and are rejected.
        if(record==null||record.schema!=1||record.version!="1.5.1"||record.modules==null||record.modules.Length!=12)throw new IOException("Invalid bundled online pack manifest");var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var packages=new List<byte[]>();
        // A resource must be exactly "Pack." + name + ".zip", so name RPG needs resource
        // Pack.RPG.zip. The regex accepts only lowercase hex, so an uppercase digest fails here
        // rather than at the hash comparison.
        foreach(var m in record.modules){if(m==null||string.IsNullOrWhiteSpace(m.name)||m.resource!="Pack."+m.name+".zip"||m.sha256==null||!System.Text.RegularExpressions.Regex.IsMatch(m.sha256,"^[a-f0-9]{64}$")||!names.Add(m.name)||!paths.Add(m.resource))throw new IOException("Invalid bundled module record");
        // The computed hash must equal the manifest text under ordinal string comparison. A throw
        // here discards the partly filled list.
        byte[] package=resource(m.resource);if(BrareVio.Forest.ModEngine.Hash(package)!=m.sha256)throw new IOException("Bundled module checksum mismatch: "+m.name);packages.Add(package);}
        return packages.ToArray();}
}
static class PinnedPackTests {
    /// <summary>
    /// The root gets a fresh GUID in its name so repeated runs never share a folder.
    /// </summary>
    internal static int Run(Func<string,byte[]> resource){string root=Path.Combine(Path.GetTempPath(),"BrareVio-FullPack-"+Guid.NewGuid().ToString("N"));var passed=new List<string>();var failed=new List<string>();Directory.CreateDirectory(root);
        // test records a pass only when body returns, and it stores the full exception text on
        // failure, so later checks still run. check turns a false condition into an exception that
        // lands in failed.
        Action<string,Action> test=(name,body)=>{try{body();passed.Add(name);}catch(Exception ex){failed.Add(name+": "+ex);}};Action<bool,string> check=(ok,msg)=>{if(!ok)throw new Exception(msg);};
        // packages is assigned by the first check. If that check fails it stays null, and the
        // later checks that use it run with null.
        try{File.WriteAllText(Path.Combine(root,"SonsOfTheForest.exe"),"INERT CLIENT FIXTURE");var engine=new BrareVio.Forest.ModEngine(root);byte[][] packages=null;
            test("all twelve embedded archive hashes verified",()=>{packages=PinnedPack.Read(resource);check(packages.Length==12,"archive count");});
            // Each resource whose name starts with "Pack." becomes a single zero byte, so Read
            // throws on the first module's hash. The check also requires that no Mods folder
            // exists yet.
            test("damaged embedded module rejected before loader writes",()=>{bool rejected=false;Func<string,byte[]> source=n=>n.StartsWith("Pack.")?new byte[1]:resource(n);
                try{PinnedPack.Read(source);}catch(IOException){rejected=true;}check(rejected&&!Directory.Exists(Path.Combine(root,"Mods")),"bad archive accepted or game modified");});
            test("actual loader and complete frozen module set installs",()=>{engine.Install(resource("Redloader.zip"),resource("TordaTec.dll"),System.Text.Encoding.UTF8.GetString(resource("ClientManifest.json")));
                // 30 is the exact number of managed files the frozen pack produces (3 loader files,
                // 2 for TordaTec, 25 from the other eleven modules); adding or removing a file changes it.
                string[] names=engine.UpdatePinnedMods(packages);check(names.Length==12&&engine.Mods().Count()==12,"module count");engine.Verify();check(engine.ReadState().Files.Count==30,"actual managed path count");});
            test("both genuine vehicle assets and RPG modules retain canonical paths",()=>{foreach(string p in new[]{"Mods/cvn80_model","Mods/PlaneMod/AssetBundle/planebundle","Mods/RPGoftheForrest.dll","Mods/BrareVioRpgAdapter.dll","Mods/ForestTalk.dll"})check(File.Exists(Path.Combine(root,p)),p);});
            test("every module provides version and verified DLL details",()=>{foreach(string name in engine.Mods()){string details=engine.DescribeMod(name);check(details.Contains("DLL VERIFIED")&&details.Contains("version "),name+" details");}});
            // Idempotence is judged byte for byte on state.json after a second UpdatePinnedMods
            // with the same archives.
            test("repeat full install is idempotent",()=>{byte[] first=File.ReadAllBytes(Path.Combine(root,".BrareVioMods/state.json"));engine.UpdatePinnedMods(packages);
                check(first.SequenceEqual(File.ReadAllBytes(Path.Combine(root,".BrareVioMods/state.json"))),"state changed");engine.Verify();});
            // The fixture files are written after install, inside UserData and at the root. They
            // must be unchanged after Uninstall while the managed DLL is gone.
            test("restore preserves user configuration conversation and save fixtures",()=>{Directory.CreateDirectory(Path.Combine(root,"UserData/ForestTalk"));File.WriteAllText(Path.Combine(root,"UserData/ForestTalk/private.fixture"),"PRESERVE PRIVATE SETTINGS");File.WriteAllText(Path.Combine(root,"save.fixture"),"PRESERVE SAVE");
                engine.Uninstall();check(!engine.Installed,"still installed");check(File.ReadAllText(Path.Combine(root,"UserData/ForestTalk/private.fixture"))=="PRESERVE PRIVATE SETTINGS"&&File.ReadAllText(Path.Combine(root,"save.fixture"))=="PRESERVE SAVE","userdata changed");check(!File.Exists(Path.Combine(root,"Mods/RPGoftheForrest.dll")),"managed DLL remains");});
            // Modules installed by InstallPinnedMods are recorded as the pack's, so a later pack
            // without the twelfth module deletes it.
            test("later pack removes a module it drops from installed pinned mods",()=>{engine.Install(resource("Redloader.zip"),resource("TordaTec.dll"),System.Text.Encoding.UTF8.GetString(resource("ClientManifest.json")));engine.InstallPinnedMods(packages);
                engine.UpdatePinnedMods(packages.Take(11));check(engine.Mods().Length==11&&!File.Exists(Path.Combine(root,"Mods/BrareVioBlueprintUnlock.dll")),"dropped module still installed");engine.Verify();});
        }finally{try{Directory.Delete(root,true);}catch(Exception ex){failed.Add("fixture cleanup: "+ex.Message);}}
        // The report goes next to the running executable, not into the deleted root. The result is
        // 0 only when failed is empty, and cleanup errors count as failures.
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"FULL-PACK-TEST.json"),new JavaScriptSerializer().Serialize(new{passed,failed,note="Actual Windows filesystem + frozen embedded package bytes; does not execute mods/game."}));return failed.Count==0?0:1;
    }
}
