/*
 * Manages a set of mod files inside a game folder and keeps a JSON record of every file it wrote,
 * with its SHA-256 hash, in state.json under .BrareVioMods. Every path that comes from an archive
 * or from the record passes through SafePath before use. Public operations start with Guard and
 * usually Verify, so nothing recorded is overwritten after it changed on disk. Install writes the
 * pinned loader with the client DLL and manifest, Import and InstallPinnedMods add mod ZIPs
 * through ClientFiles and Apply, and UpdatePinnedMods swaps a bundle under a lock with a recovery
 * record that RecoverPack replays after a crash. SetEnabled renames the loader DLL, and Uninstall
 * moves all owned files into a timestamped folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace BrareVio.Forest {
    public class ModEngine {
        /// <summary>
        /// Expected lowercase hex SHA-256 of the loader ZIP bytes. Install compares Hash(loader)
        /// with it by plain string equality, so it must stay in the 64-character lowercase form
        /// that Hash produces.
        /// </summary>
        public const string LoaderHash="dbadd599d24270592eeddd191aed70eba7cca12ece29730431386825b8db968e";
        private readonly JavaScriptSerializer Json=new JavaScriptSerializer();
        public readonly string Root;
        private readonly string Data;
        /// <summary>
        /// Optional callback that UpdatePinnedMods invokes after each applied change, passing the
        /// change index, and with -1 once the new record is in place. An exception thrown from it
        /// lands in the same catch as a failed write, so it triggers recovery.
        /// </summary>
        internal Action<int> UpdateCheckpoint;
        /// <summary>
        /// Root is made absolute with no trailing backslash, which SafePath's prefix check relies
        /// on; e.g. C:\Game\ becomes C:\Game and Data becomes C:\Game\.BrareVioMods.
        /// </summary>
        public ModEngine(string root){Root=Path.GetFullPath(root).TrimEnd('\\');Data=Path.Combine(Root,".BrareVioMods");}
        public static string Hash(byte[] b){
            // Renders the digest as lowercase hex with the dashes removed, always 64 characters,
            // which is the format stored in every record and compared with ordinary string
            // equality.
            using(SHA256 sha=SHA256.Create()){return BitConverter.ToString(sha.ComputeHash(b)).Replace("-","").ToLowerInvariant();}
        }
        public static string FileHash(string p){return Hash(File.ReadAllBytes(p));}
        /// <summary>
        /// Resolves a package-relative path under root or throws. Both separators are accepted.
        /// Empty, rooted and drive-qualified paths are rejected before combining, as are segments
        /// that are '.', '..', end in a dot or space, or hold invalid characters. The full path
        /// must then lie inside root, and no existing element on the way up may be a reparse point.
        /// Many callers ignore the return value and call it only for these checks.
        /// </summary>
        public static string SafePath(string root,string rel){
            rel=rel.Replace('/','\\');
            if(string.IsNullOrEmpty(rel)||rel.StartsWith("\\")||rel.Contains(":")||rel.Split('\\').Any(x=>x==".."||x=="."||x.EndsWith(".")||x.EndsWith(" ")||x.IndexOfAny(Path.GetInvalidFileNameChars())>=0))throw new IOException("Unsafe package path: "+rel);
            // Reserved device names are compared on the part before the first dot, so 'nul.txt'
            // and 'Com1.dll' are refused as well as 'NUL'.
            foreach(var seg in rel.Split('\\'))if(new[]{"CON","PRN","AUX","NUL","COM1","COM2","COM3","COM4","LPT1","LPT2","LPT3"}.Contains(seg.Split('.')[0].ToUpperInvariant()))throw new IOException("Reserved package path");
            string full=Path.GetFullPath(Path.Combine(root,rel));
            // Adding the separator stops a sibling such as C:\GameX from passing as inside
            // C:\Game. The comparison ignores case, as Windows paths do.
            if(!full.StartsWith(Path.GetFullPath(root).TrimEnd('\\')+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Package leaves game folder");
            // Walks from the target through every ancestor up to the drive root, not only those
            // inside root. Elements that do not exist yet are skipped, so paths for files about to
            // be created still pass.
            for(var cur=full;cur!=null;cur=Path.GetDirectoryName(cur))if((File.Exists(cur)||Directory.Exists(cur))&&(File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked folders are not supported: "+cur);
            return full;
        }
        /// <summary>
        /// Preconditions that the mutating operations check first: a local, non-UNC folder; the
        /// client executable present and the server executable absent; a record path that passes
        /// SafePath, which catches a linked game or data folder; and no running game process.
        /// </summary>
        public void Guard(){
            if(Root.StartsWith("\\\\"))throw new IOException("Copy the game to a local drive. Network game folders are not supported.");
            if(!File.Exists(Path.Combine(Root,"SonsOfTheForest.exe")))throw new IOException("Select the CLIENT game folder containing SonsOfTheForest.exe.");
            if(File.Exists(Path.Combine(Root,"SonsOfTheForestDS.exe")))throw new IOException("This launcher manages clients. Dedicated server installation is separate.");
            SafePath(Root,".BrareVioMods\\state.json");
            if(Process.GetProcessesByName("SonsOfTheForest").Length>0)throw new IOException("Close Sons of the Forest before changing mods.");
        }
        public bool Installed{get{return File.Exists(Path.Combine(Data,"state.json"));}}
        /// <summary>
        /// Loads and validates the record, and throws on any deviation rather than returning a
        /// partial state. The record must be version 1 with a file list. Each owned path must be
        /// safe, unique ignoring case and Allowed, and must carry a 64-character hash.
        /// </summary>
        public State ReadState(){ 
            if(!Installed)throw new IOException("BrareVio mod pack is not installed.");
            var s=Json.Deserialize<State>(File.ReadAllText(SafePath(Root,".BrareVioMods\\state.json")));
            if(s==null||s.Version!=1||s.Files==null)throw new IOException("Invalid installation record");
            var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(var f in s.Files){ SafePath(Root,f.Path); if(!paths.Add(f.Path)||f.Hash==null||f.Hash.Length!=64||!Allowed(f.Path))throw new IOException("Invalid owned file record"); }
            return s;
        }
        /// <summary>
        /// Whitelist of places the launcher may own files: the two loader files at the root, and
        /// anything under _Redloader/ or Mods/. After backslashes are normalized, the prefixes
        /// compare case-sensitively, so 'mods/x.dll' is rejected.
        /// </summary>
        static bool Allowed(string p){
            p=p.Replace('\\','/');
            return p=="version.dll"||p=="doorstop_config.ini"||p.StartsWith("_Redloader/",StringComparison.Ordinal)||p.StartsWith("Mods/",StringComparison.Ordinal);
        }
        /// <summary>
        /// Writes the record to a .tmp file first. It then uses File.Replace, keeping the old
        /// record as .previous, or a plain move when no record exists yet, so a crash leaves a
        /// complete old or new record rather than a truncated one.
        /// </summary>
        void Save(State s){ Directory.CreateDirectory(Data); string p=SafePath(Root,".BrareVioMods\\state.json"); File.WriteAllText(p+".tmp",Json.Serialize(s)); if(File.Exists(p))File.Replace(p+".tmp",p,p+".previous");else File.Move(p+".tmp",p); }
        /// <summary>
        /// Reads a ZIP fully into memory, keyed by its forward-slash path and ignoring case.
        /// Directory entries are skipped. Every file entry must pass SafePath against Root, must
        /// not be a symbolic link and must have a unique path. With loader set, only Allowed paths
        /// are accepted.
        /// </summary>
        private Dictionary<string,byte[]> Unpack(byte[] b,bool loader){ var found=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);long total=0;
            // The upper 16 bits of ExternalAttributes hold the Unix mode, and 0xA000 in the
            // file-type bits marks a symlink. The size limits are 200 MiB per entry (200L<<20) and
            // 700 MiB in total (700L<<20), counted from the declared uncompressed lengths, plus at
            // most 6000 entries.
            using(var z=new ZipArchive(new MemoryStream(b),ZipArchiveMode.Read)){ if(z.Entries.Count>6000)throw new IOException("Too many archive entries"); foreach(var e in z.Entries)if(!e.FullName.EndsWith("/")){ var rel=e.FullName.Replace('\\','/'); SafePath(Root,rel); if((e.ExternalAttributes>>16&0xF000)==0xA000)throw new IOException("Archive contains a symbolic link"); if(e.Length>200L<<20||(total+=e.Length)>700L<<20)throw new IOException("Package is too large"); if(loader&&!Allowed(rel))throw new IOException("Unexpected loader file "+rel); if(found.ContainsKey(rel))throw new IOException("Duplicate package path"); using(Stream s=e.Open())using(var m=new MemoryStream()){s.CopyTo(m);found.Add(rel,m.ToArray());}}
            }
            return found;
        }
        /// <summary>
        /// First-time setup. If a record already exists, it only verifies and returns, ignoring the
        /// arguments. Otherwise the loader ZIP must match the pinned hash and no existing loader
        /// files may be present. The client DLL and manifest text are added under fixed Mods/
        /// paths, and Apply writes everything with a fresh State.
        /// </summary>
        public void Install(byte[] loader,byte[] client,string manifest){
            Guard();
            if(Installed){Verify();return;}
            if(Hash(loader)!=LoaderHash)throw new IOException("RedLoader checksum mismatch");
            if(File.Exists(SafePath(Root,"version.dll"))||File.Exists(SafePath(Root,"_Redloader/net6/RedLoader.dll")))throw new IOException("An existing loader was found. Restore/remove it with its original manager first; it will not be overwritten.");
            var files=Unpack(loader,true);
            // Dictionary.Add throws if the loader ZIP already contains either path, ignoring case,
            // so the pinned archive cannot supply these two files.
            files.Add("Mods/TordaTec.dll",client);files.Add("Mods/TordaTec/manifest.json",Encoding.UTF8.GetBytes(manifest));
            Apply(files,new State());
        }
        /// <summary>
        /// Creates every file in files, appends each to state, then saves the record. All paths are
        /// checked before any write: each must be Allowed, absent on disk and absent from the
        /// record. A transaction folder stores the planned path list and, on success, a completion
        /// marker. On failure, the files created so far are deleted in reverse order and only the
        /// entries this call appended (from index owned on) are removed, so the in-memory state
        /// matches the disk again.
        /// </summary>
        private void Apply(Dictionary<string,byte[]> files,State state){
            foreach(var f in files){ var p=SafePath(Root,f.Key); if(!(Allowed(f.Key)&&!File.Exists(p))||state.Files.Any(x=>string.Equals(x.Path,f.Key,StringComparison.OrdinalIgnoreCase)))throw new IOException("File conflict: "+f.Key);} 
            Directory.CreateDirectory(Data);string tx=Path.Combine(Data,"transaction-"+DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));Directory.CreateDirectory(tx);File.WriteAllText(Path.Combine(tx,"plan.json"),Json.Serialize(files.Keys.ToArray()));
            var created=new List<string>();int owned=state.Files.Count;
            // CreateNew fails if a file appeared since the pre-check. The path joins created
            // before the bytes are written, so a partly written file is still removed on rollback.
            try{foreach(var f in files){ string p=SafePath(Root,f.Key);Directory.CreateDirectory(Path.GetDirectoryName(p));using(var fs=new FileStream(p,FileMode.CreateNew,FileAccess.Write)){created.Add(f.Key);fs.Write(f.Value,0,f.Value.Length);} state.Files.Add(new OwnedFile{Path=f.Key,Hash=Hash(f.Value)});}
                // The record is saved only after every file has been written.
                Save(state);File.WriteAllText(Path.Combine(tx,"complete.txt"),DateTime.UtcNow.ToString("o"));
            }catch{foreach(var c in created.AsEnumerable().Reverse())File.Delete(SafePath(Root,c));state.Files.RemoveRange(owned,state.Files.Count-owned);throw;}
        }
        /// <summary>
        /// While the loader is disabled, its DLL sits under the .brarevio-disabled name. Every other
        /// file keeps its recorded path.
        /// </summary>
        string ActivePath(OwnedFile f,State s){return SafePath(Root,f.Path=="version.dll"&&!s.Enabled?"version.dll.brarevio-disabled":f.Path);}
        /// <summary>
        /// Throws on the first owned file that is missing or whose hash differs. When the loader is
        /// off, the loader DLL is checked under its disabled name. Operations call this first so
        /// they never overwrite a file that was changed outside the launcher.
        /// </summary>
        public void Verify(){var s=ReadState();foreach(var f in s.Files){string p=ActivePath(f,s);if(!File.Exists(p)||FileHash(p)!=f.Hash)throw new IOException("Managed file changed or missing: "+f.Path+". It will not be overwritten.");}}
        /// <summary>
        /// Reads and validates the whole record on every access, and returns false when nothing is
        /// installed.
        /// </summary>
        public bool Enabled{get {return Installed&&ReadState().Enabled;} }
        /// <summary>
        /// Switches the loader by renaming version.dll to or from its disabled name; no other file
        /// moves. The rename comes before the record is saved, and if saving fails the rename is
        /// undone, so the file name and the Enabled flag stay in step. Asking for the current
        /// setting returns without changes.
        /// </summary>
        public void SetEnabled(bool enabled){Guard();Verify();var s=ReadState();if(s.Enabled==enabled)return;string src=SafePath(Root,enabled?"version.dll.brarevio-disabled":"version.dll"),dst=SafePath(Root,enabled?"version.dll":"version.dll.brarevio-disabled");if(File.Exists(dst))throw new IOException("Loader switch destination exists");File.Move(src,dst);try{s.Enabled=enabled;Save(s);}catch{File.Move(dst,src);throw;}}
        private Dictionary<string,byte[]> ClientFiles(byte[] archive,out string assemblyName){
            var all=Unpack(archive,false);
            var manifests=all.Keys.Where(x=>x.EndsWith("/manifest.json",StringComparison.OrdinalIgnoreCase)).ToArray();
            if(manifests.Length!=1)throw new IOException("Expected exactly one ModID/manifest.json and ModID.dll in the ZIP root.");
            // Whether the archive is prefixed is decided from the manifest path alone. In a
            // prefixed archive the main DLL is looked up as Mods/Name.dll.
            string manifestKey=manifests[0];bool prefixed=manifestKey.StartsWith("Mods/",StringComparison.OrdinalIgnoreCase);string folder=manifestKey.Substring(0,manifestKey.Length-"/manifest.json".Length);
            // The name handed back is the manifest's folder name, not the id inside the manifest.
            // Callers use it to detect duplicate mods in a pack.
            assemblyName=Path.GetFileName(folder);
            if(!Regex.IsMatch(assemblyName,"^[A-Za-z][A-Za-z0-9_-]{0,63}$"))throw new IOException("Invalid assembly name");
            var manifest=Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(all[manifestKey]));
            if(manifest==null||!manifest.ContainsKey("id")||string.IsNullOrWhiteSpace(Convert.ToString(manifest["id"])))throw new IOException("Mod manifest must declare id.");
            string platform=manifest.ContainsKey("platform")?Convert.ToString(manifest["platform"]):"Client";
            if(platform!="Client"&&platform!="Universal")throw new IOException("This package is not a client mod.");
            string mainDll=(prefixed?"Mods/":"")+assemblyName+".dll";
            if(!all.ContainsKey(mainDll))throw new IOException("Main DLL must match the manifest folder name.");
            var files=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);
            // In a prefixed archive, top-level README.txt, README.md and LICENSE (exact case) are
            // dropped, and any other file outside Mods/ throws. In an unprefixed archive the same
            // files would simply be placed under Mods/.
            foreach(var f in all){ if(prefixed&&(f.Key=="README.txt"||f.Key=="README.md"||f.Key=="LICENSE"))continue;
                string rel=prefixed?f.Key:"Mods/"+f.Key;if(!rel.StartsWith("Mods/",StringComparison.Ordinal))throw new IOException("Package contains files outside Mods.");
                string ext=Path.GetExtension(rel).ToLowerInvariant();if(new[]{".exe",".bat",".cmd",".ps1",".vbs",".scr"}.Contains(ext))throw new IOException("Unexpected executable/script in mod archive.");
                // Any other .dll, including one in a subfolder, is refused, so each archive
                // contributes exactly one DLL.
                if(ext==".dll"&&!string.Equals(f.Key,mainDll,StringComparison.OrdinalIgnoreCase))throw new IOException("Only one main DLL is supported per import.");
                if(files.ContainsKey(rel))throw new IOException("Duplicate normalized package file");
                files.Add(rel,f.Value);}
            return files;
        }
        /// <summary>
        /// Adds one mod to an existing installation. Apply refuses any path that already exists or
        /// is already recorded, so importing the same mod twice throws a conflict.
        /// </summary>
        public void Import(byte[] archive){Guard();Verify();string ignored;Apply(ClientFiles(archive,out ignored),ReadState());}
        /// <summary>
        /// Adds a set of bundled mod ZIPs to an existing installation and returns their names
        /// sorted. A file shared between archives must be byte-identical. A file already recorded
        /// must have the same hash as the pack's copy and is then skipped, so running the same pack
        /// twice writes nothing. Only unrecorded files go to Apply, which still refuses any that
        /// exist on disk without a record.
        /// </summary>
        public string[] InstallPinnedMods(IEnumerable<byte[]> archives){
            Guard();Verify();var state=ReadState();
            var payload=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);
            var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(var archive in archives){
                string id;var files=ClientFiles(archive,out id);
                if(!ids.Add(id))throw new IOException("Duplicate bundled mod: "+id);
                foreach(var item in files){
                    byte[] old;
                    if(payload.TryGetValue(item.Key,out old)){
                        // Byte arrays compare by reference, so contents are compared through their
                        // hashes.
                        if(Hash(old)!=Hash(item.Value))throw new IOException("Bundled mods conflict: "+item.Key);
                    }else payload.Add(item.Key,item.Value);
                }
            }
            // The bridge mod is refused while older standalone DLLs with these names sit directly
            // under Mods/.
            if(ids.Contains("BrareVioVehicleBridge")){
                foreach(var old in new[]{"ford","PlaneMod","HeliMod"})
                    if(File.Exists(SafePath(Root,"Mods/"+old+".dll")))throw new IOException("Close the game and remove the old "+old+" vehicle mod before installing the shared vehicle bridge.");
            }
            // A second pack may repair a partially interrupted install.  Apply
            // exact-match files which are not in our record and leave any other
            // owned or unmanaged file untouched/conflicting.
            var missing=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach(var file in payload){
                var existing=state.Files.FirstOrDefault(x=>string.Equals(x.Path,file.Key,StringComparison.OrdinalIgnoreCase));
                if(existing!=null){
                    if(existing.Hash!=Hash(file.Value))throw new IOException("Installed bundled file uses a different version: "+file.Key+". Restore vanilla to keep a backup, then install the new pack.");
                    continue;
                }
                missing.Add(file.Key,file.Value);
            }
            // The pack's paths join the record, so a later update pack that drops one of these
            // mods deletes its files.
            var before=state.BundledPaths??new List<string>();
            // The merged list is sorted ordinally, so the stored list does not depend on archive
            // order and the SequenceEqual checks here and in UpdatePinnedMods compare like with
            // like.
            state.BundledPaths=before.Union(payload.Keys,StringComparer.OrdinalIgnoreCase).OrderBy(x=>x,StringComparer.Ordinal).ToList();
            // When no file is missing, the record is rewritten only if the bundled list changed.
            // Otherwise Apply saves the list together with the new files.
            if(missing.Count>0)Apply(missing,state);else if(!before.SequenceEqual(state.BundledPaths))Save(state);
            return ids.OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).ToArray();
        }
        /// <summary>
        /// Moves every owned file, with the loader taken from its active name, into a new
        /// removed-&lt;UTC timestamp&gt; folder that keeps the relative layout. state.json moves
        /// last, and that move is what makes Installed false. If any move fails, the files already
        /// moved are put back in reverse order and the record stays where it was.
        /// </summary>
        public void Uninstall(){Guard();Verify();var s=ReadState();string tx=Path.Combine(Data,"removed-"+DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));Directory.CreateDirectory(tx);var moved=new List<KeyValuePair<string,string>>();
            try{foreach(var f in s.Files){string src=ActivePath(f,s),dst=Path.Combine(tx,f.Path.Replace('/','\\'));Directory.CreateDirectory(Path.GetDirectoryName(dst));File.Move(src,dst);moved.Add(new KeyValuePair<string,string>(src,dst));}File.Move(Path.Combine(Data,"state.json"),Path.Combine(tx,"state.json"));}catch{foreach(var m in moved.AsEnumerable().Reverse())File.Move(m.Value,m.Key);throw;}
        }
        /// <summary>
        /// Builds display text for one top-level mod DLL. The name must match the same identifier
        /// pattern as in ClientFiles before it is used in paths. The status compares the DLL on
        /// disk with its recorded hash. The version is read from the mod's manifest only when that
        /// file exists and is at most 64 KiB; otherwise it is 'unknown'. Listed names get fixed
        /// descriptions and any other name gets a generic one.
        /// </summary>
        public string DescribeMod(string name){
            if(!Regex.IsMatch(name??"","^[A-Za-z][A-Za-z0-9_-]{0,63}$"))throw new IOException("Invalid mod name");
            var state=ReadState();
            string relative="Mods/"+name+".dll";
            var entry=state.Files.FirstOrDefault(x=>string.Equals(x.Path,relative,StringComparison.OrdinalIgnoreCase));
            if(entry==null)return name+"\r\nNo launcher installation record.";
            string path=SafePath(Root,entry.Path);
            string status=!File.Exists(path)?"DLL MISSING":FileHash(path)==entry.Hash?"DLL VERIFIED":"DLL CHANGED";
            string version="unknown";
            string manifestPath=SafePath(Root,"Mods/"+name+"/manifest.json");
            if(File.Exists(manifestPath)&&new FileInfo(manifestPath).Length<=65536){
                var manifest=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(manifestPath));
                if(manifest!=null&&manifest.ContainsKey("version"))version=Convert.ToString(manifest["version"]);
            }
            string detail;switch(name){
                case "LivingSoldiers":detail="Revive the fallen soldiers around the island and recruit companions. The dedicated server controls their persistent state.";break;
                case "TordaTec":detail="Displays the game's measured frame rate and provides client diagnostics.";break;
                case "BrareVioVehicleBridge":detail="Provides shared server-controlled aircraft and carrier movement. Vehicle creation follows the server's permission settings.";break;
                case "BrareVioCompanionBridge":detail="Connects companion mechanics to the dedicated server and synchronizes supported Kelvin appearance changes.";break;
                case "EarlyLegacyMutants":detail="Runs the legacy mutant encounters and scheduled raids under server authority.";break;
                case "LifeInTheForest":detail="Adds Kelvin aging, stage-dependent statistics and supported clothing and appearance changes.";break;
                case "AllowBuildInCaves":detail="Allows the cave construction module set to use the supported surface building modules. Geometry options follow the pack configuration.";break;
                case "Improved3DPrinters":detail="Adds ammunition recipes to the 3D printer. Resin and crafting costs still apply.";break;
                case "ForestTalk":detail="Chat with Kelvin and Virginia, give Kelvin supported orders, and ask about the current screenshot. BrareVio provides a private local AI with image support; your private connection settings are required. Conversation summaries survive restarts.";break;
                case "RPGoftheForrest":detail="Adds player levels, recruitment, armies, tribes and progression. In multiplayer the server runs the world and each player's army.";break;
                case "BrareVioBlueprintUnlock":detail="Automatic unlock temporarily suspended after an empty Notes report. Version1.0.1 installs no book hooks and keeps original discovery rules. Restart the game fully after updating.";break;
                case "BrareVioRpgAdapter":detail="Connects RPG startup, save registration and authenticated multiplayer messages to the dedicated server.";break;
                default:detail="Imported RedLoader mod. See the author's mod guide for its features and controls.";break;
            }
            return name+"  /  version "+version+"\r\n"+status+"  /  "+(state.Enabled?"loader enabled":"loader disabled")+"\r\n\r\n"+detail+"\r\n\r\nGame loading details: _Redloader/Latest.log";
        }
        /// <summary>
        /// Lists the names of owned DLLs directly under Mods/. For example, Mods/Foo.dll gives Foo,
        /// while Mods/Foo/bar.dll fails the two-segment check. Returns an empty array when nothing
        /// is installed.
        /// </summary>
        public string[] Mods(){
            if(!Installed)return new string[0];
            return ReadState().Files.Where(x=>x.Path.StartsWith("Mods/")&&x.Path.EndsWith(".dll")&&x.Path.Split('/').Length==2).Select(x=>Path.GetFileNameWithoutExtension(x.Path)).ToArray();
        }
        /// <summary>
        /// Path of the recovery record. Its presence means an update may have been interrupted.
        /// </summary>
        private string PendingPack{get{return SafePath(Root,".BrareVioMods/pending-pack.json");}}
        /// <summary>
        /// Creates a file that must not already exist and flushes it through to disk before
        /// returning, so a rename that follows never exposes content that has not been written.
        /// </summary>
        private void WriteNew(string path,byte[] bytes){
            using(var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
        }
        /// <summary>
        /// Replaces state.json with the given bytes through a uniquely named temp file and
        /// File.Replace without a backup, so the record is swapped as a whole. File.Replace
        /// requires an existing state.json.
        /// </summary>
        private void RestoreState(byte[] bytes){
            string path=SafePath(Root,".BrareVioMods/state.json");
            string temp=path+".recover-"+Guid.NewGuid().ToString("N");
            WriteNew(temp,bytes);File.Replace(temp,path,null);
        }
        /// <summary>
        /// Completes or undoes an interrupted UpdatePinnedMods using the pending record. It first
        /// validates everything without touching any file. That means the record's shape and folder
        /// name and the state backup's hash. It also checks that state.json matches the old or the
        /// new hash, that each changed file matches its old or new hash, and that each needed
        /// backup is intact. Any mismatch throws and leaves all evidence in place.
        /// </summary>
        private void RecoverPack(){
            if(!File.Exists(PendingPack))return;
            var rec=Json.Deserialize<PackTransaction>(File.ReadAllText(PendingPack));
            if(rec==null||rec.Changes==null||!Regex.IsMatch(rec.Directory??"","^pack-update-[a-f0-9]{32}$"))throw new IOException("Invalid interrupted update record");
            string backup=SafePath(Root,".BrareVioMods/"+rec.Directory+"/state.before");
            if(!File.Exists(backup)||FileHash(backup)!=rec.OldStateHash)throw new IOException("Update recovery backup is damaged; files kept for recovery.");
            string statePath=SafePath(Root,".BrareVioMods/state.json");
            string currentState=FileHash(statePath);
            if(currentState!=rec.OldStateHash&&currentState!=rec.NewStateHash)throw new IOException("Installation record changed during update; automatic recovery stopped.");
            // allNew starts true only if state.json already holds the new record, and any file not
            // yet at its new hash clears it. For example, after a crash with all files written but
            // the record not yet swapped, the state still has the old hash, so a full rollback
            // runs.
            bool allNew=currentState==rec.NewStateHash;
            var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(var change in rec.Changes){
                // Paths must be unique and under Mods/, so the loader files are never part of an
                // update.
                if(change==null||!paths.Add(change.Path)||!change.Path.StartsWith("Mods/",StringComparison.Ordinal)||!Allowed(change.Path))throw new IOException("Invalid update recovery path");
                string target=SafePath(Root,change.Path);
                string current=File.Exists(target)?FileHash(target):null;
                if(Directory.Exists(target)||(current!=change.OldHash&&current!=change.NewHash))throw new IOException("A mod file changed after an interrupted update: "+change.Path);
                if(change.OldHash!=null){
                    if(change.Backup==null||!Regex.IsMatch(change.Backup,"^[0-9]+[.]before$"))throw new IOException("Invalid recovery backup name");
                    string copy=SafePath(Root,".BrareVioMods/"+rec.Directory+"/"+change.Backup);
                    if(!File.Exists(copy)||FileHash(copy)!=change.OldHash)throw new IOException("Mod recovery backup damaged: "+change.Path);
                }
                if(current!=change.NewHash)allNew=false;
            }
            // If the record and every file already show the new version, the update effectively
            // finished, and only the pending record is removed.
            if(allNew){File.Delete(PendingPack);return;}
            foreach(var change in rec.Changes.AsEnumerable().Reverse()){
                string target=SafePath(Root,change.Path);
                string current=File.Exists(target)?FileHash(target):null;
                // Files still at their old hash are left alone, and files the update added (no old
                // hash) are deleted. Replaced or deleted files are restored from their numbered
                // backup through a temp copy.
                if(current==change.OldHash)continue;
                if(change.OldHash==null){if(File.Exists(target))File.Delete(target);continue;}
                string copy=SafePath(Root,".BrareVioMods/"+rec.Directory+"/"+change.Backup);
                string temp=target+".recover-"+Guid.NewGuid().ToString("N");
                File.Copy(copy,temp,false);
                if(File.Exists(target))File.Replace(temp,target,null);else File.Move(temp,target);
            }
            // The record is restored last, once every file matches it again.
            RestoreState(File.ReadAllBytes(backup));
            File.Delete(PendingPack);
        }
        /// <summary>
        /// Replaces the bundled mod set with the given archives and returns the mod names sorted.
        /// Under an exclusive lock file it first recovers any interrupted update, verifies the
        /// installation and merges the archives as InstallPinnedMods does. It then plans changes:
        /// add or replace pack files whose hash differs from the record, and delete previously
        /// bundled paths the new pack lacks. If nothing changes it returns early; otherwise backups
        /// and a pending record are written before any mod file is touched.
        /// </summary>
        public string[] UpdatePinnedMods(IEnumerable<byte[]> archives){
            Guard();Directory.CreateDirectory(Data);
            // FileShare.None makes a second launcher fail to open the lock while an update is
            // running.
            using(var updateLock=new FileStream(SafePath(Root,".BrareVioMods/update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
                RecoverPack();Verify();var state=ReadState();
                var pack=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);
                var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach(var archive in archives){
                    string id;var files=ClientFiles(archive,out id);
                    if(!ids.Add(id))throw new IOException("Duplicate bundled mod: "+id);
                    foreach(var item in files){
                        byte[] old;
                        if(pack.TryGetValue(item.Key,out old)){
                            if(Hash(old)!=Hash(item.Value))throw new IOException("Conflicting bundled asset: "+item.Key);
                        }else pack.Add(item.Key,item.Value);
                    }
                }
                if(ids.Count==0)throw new IOException("Empty update pack");
                if(ids.Contains("BrareVioVehicleBridge")){
                    foreach(var old in new[]{"ford","PlaneMod","HeliMod"})
                        if(File.Exists(SafePath(Root,"Mods/"+old+".dll")))throw new IOException("Remove the old "+old+" mod before using this pack.");
                }
                var owned=state.Files.ToDictionary(x=>x.Path,x=>x,StringComparer.OrdinalIgnoreCase);
                var actions=new List<PackChange>();
                foreach(var d in pack){
                    string target=SafePath(Root,d.Key);OwnedFile o;owned.TryGetValue(d.Key,out o);
                    // A file the pack would add must not already exist without a record, and no
                    // pack path may be a folder.
                    if(Directory.Exists(target)||(o==null&&File.Exists(target)))throw new IOException("Unmanaged mod conflict: "+d.Key);
                    string h=Hash(d.Value);
                    // Unchanged files produce no action. A null OldHash marks a file that is new
                    // to the installation.
                    if(o==null||o.Hash!=h)actions.Add(new PackChange{Path=d.Key,OldHash=o==null?null:o.Hash,NewHash=h});
                }
                foreach(var old in state.BundledPaths??new List<string>())
                  if(!pack.ContainsKey(old)){
                    // A previously bundled path must still be owned and under Mods/. Otherwise the
                    // record is inconsistent and the call throws before changing anything.
                    OwnedFile o;if(!owned.TryGetValue(old,out o)||!old.StartsWith("Mods/",StringComparison.Ordinal))throw new IOException("Invalid previous pack record");
                    SafePath(Root,old);actions.Add(new PackChange{Path=old,OldHash=o.Hash,NewHash=null});
                  }
                var bundledPaths=pack.Keys.OrderBy(x=>x,StringComparer.Ordinal).ToList();
                // Returning here skips every write, including the record, when both the files and
                // the bundled list already match.
                if(actions.Count==0&&(state.BundledPaths??new List<string>()).SequenceEqual(bundledPaths))return ids.OrderBy(x=>x).ToArray();
                // Persist everything needed for deterministic recovery before
                // changing any managed file.  If the process halts in the middle
                // of these writes, the next launcher run will restore the prior
                // installation record and the prior mod files.
                var tx=new PackTransaction{Directory="pack-update-"+Guid.NewGuid().ToString("N"),Changes=actions};
                string stateBackup=SafePath(Root,".BrareVioMods/"+tx.Directory+"/state.before");
                Directory.CreateDirectory(Path.GetDirectoryName(stateBackup));
                byte[] oldState=File.ReadAllBytes(SafePath(Root,".BrareVioMods/state.json"));
                // state.before and OldStateHash let recovery check the record and then restore it
                // exactly as it was.
                WriteNew(stateBackup,oldState);tx.OldStateHash=Hash(oldState);
                for(int i=0;i<actions.Count;i++){
                    var change=actions[i];
                    if(change.OldHash!=null){
                        // Backups are named by action index; e.g. the third action gets 2.before,
                        // which matches the pattern RecoverPack accepts. Only files that exist
                        // before the update get a backup.
                        change.Backup=i+".before";
                        File.Copy(SafePath(Root,change.Path),SafePath(Root,".BrareVioMods/"+tx.Directory+"/"+change.Backup),false);
                    }
                }
                // The new record is built in memory now so its hash can go into the pending record
                // before any file changes.
                foreach(var change in actions){
                    state.Files.RemoveAll(x=>string.Equals(x.Path,change.Path,StringComparison.OrdinalIgnoreCase));
                    if(change.NewHash!=null)state.Files.Add(new OwnedFile{Path=change.Path,Hash=change.NewHash});
                }
                state.BundledPaths=bundledPaths;
                byte[] newState=Encoding.UTF8.GetBytes(Json.Serialize(state));
                tx.NewStateHash=Hash(newState);
                // The pending record is written under a unique name and then moved into place, so
                // PendingPack is either absent or complete.
                string pending=PendingPack+"."+Guid.NewGuid().ToString("N");
                WriteNew(pending,Encoding.UTF8.GetBytes(Json.Serialize(tx)));
                File.Move(pending,PendingPack);
                try{
                    for(int i=0;i<actions.Count;i++){
                        var change=actions[i];
                        string target=SafePath(Root,change.Path);
                        string current=File.Exists(target)?FileHash(target):null;
                        // Each file is checked again just before it changes, so an edit made after
                        // planning aborts into recovery.
                        if(current!=change.OldHash)throw new IOException("Mod changed while updating: "+change.Path);
                        if(change.NewHash==null){File.Delete(target);}
                        else{
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            // New content goes to a temp file first and is then moved or swapped
                            // in, so the target never holds a partial file.
                            string temp=target+".update-"+tx.Directory;
                            WriteNew(temp,pack[change.Path]);
                            if(change.OldHash==null)File.Move(temp,target);else File.Replace(temp,target,null);
                        }
                        if(UpdateCheckpoint!=null)UpdateCheckpoint(i);
                    }
                    // Do not overwrite a launcher record that was modified since
                    // this transaction began.  Ordinary application of a
                    // verified snapshot refreshes state.json in place.
                    if(FileHash(SafePath(Root,".BrareVioMods/state.json"))!=tx.OldStateHash)throw new IOException("Installation record changed during update; recovery evidence retained.");
                    RestoreState(newState);
                    // Checkpoint -1 fires after the record swap, but before Verify runs and before
                    // the pending record is removed.
                    if(UpdateCheckpoint!=null)UpdateCheckpoint(-1);
                    // If Verify throws, the pending record still exists, so the catch runs
                    // recovery against the new state.
                    Verify();
                    File.Delete(PendingPack);
                }catch(Exception apply){
                    try{ RecoverPack(); }
                    catch(Exception recover){ throw new IOException("Update stopped; recovery files preserved. "+recover.Message,apply); }
                    throw;
                }
                return ids.OrderBy(x=>x).ToArray();
            }
        }
    }
}
