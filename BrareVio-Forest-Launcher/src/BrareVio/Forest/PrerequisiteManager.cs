/*
 * Makes sure each required runtime is installed before the launcher continues. PrerequisiteManager
 * walks its package list in order and asks an IRequirementPlatform whether each package is
 * present. If one is missing, it reuses a cached installer or downloads a fresh copy, verifies the
 * digest and the Microsoft signature, runs the installer and maps its exit code.
 * WindowsRequirementPlatform does this through the registry, HTTPS requests with checked
 * redirects, an elevated process and MicrosoftSignature. RequirementFixture replaces it in tests
 * and records each call. A session-wide named mutex keeps two launchers from checking at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace BrareVio.Forest {
    /// <summary>
    /// Id keys the Installed lookup and the setup log name. The first sixteen characters of Digest
    /// prefix the cached file name, so a digest shorter than that would throw in Ensure.
    /// </summary>
    sealed class RequirementPackage {
        public string Id;
        public string Name;
        public string Url;
        public string Algorithm;
        public string Digest;
        public string FileName;
        public RequirementPackage(string id,string name,string url,string algorithm,string digest,string file){Id=id;Name=name;Url=url;Algorithm=algorithm;Digest=digest;FileName=file;}
    }
    /// <summary>
    /// Because this derives from IOException, a handler that catches IOException also catches a
    /// required restart.
    /// </summary>
    sealed class RestartRequiredException:IOException { public RestartRequiredException(string text):base(text){} }
    sealed class PrerequisiteManager {
        /// <summary>
        /// Array order is install order. Algorithm selects the hash used by Digest.
        /// </summary>
        public static readonly RequirementPackage[] Catalog={
            new RequirementPackage("desktop6",".NET 6 Desktop Runtime x64","https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/6.0.36/windowsdesktop-runtime-6.0.36-win-x64.exe","SHA512","86fa63997e7e0dc6f3bf609e00880388dcf8d985c8f6417d07ebbbb1ecc957bf90214c8ff93f559a0e762b5626ba8c56c581f4d506aa4de7555f9792c2da254d","windowsdesktop-runtime-6.0.36-win-x64.exe"),
            new RequirementPackage("vcredist","Visual C++ x64 Runtime","https://download.visualstudio.microsoft.com/download/pr/990c720a-46ce-4dc7-87b9-c2eb615d34b9/CC0FF0EB1DC3F5188AE6300FAEF32BF5BEEBA4BDD6E8E445A9184072096B713B/VC_redist.x64.exe","SHA256","cc0ff0eb1dc3f5188ae6300faef32bf5beeba4bdd6e8e445a9184072096b713b","vc_redist.x64.exe")};
        readonly string cache; readonly IRequirementPlatform platform; readonly RequirementPackage[] packages;
        public PrerequisiteManager(string cache,IRequirementPlatform platform):this(cache,platform,Catalog){}
        /// <summary>
        /// The cache path is made absolute so the ancestor walk in GuardCache and the log paths in
        /// messages are absolute.
        /// </summary>
        internal PrerequisiteManager(string cache,IRequirementPlatform platform,RequirementPackage[] packages){this.cache=Path.GetFullPath(cache);this.platform=platform;this.packages=packages;}
        /// <summary>
        /// Any algorithm other than "SHA512" falls back to SHA-256. Hash bytes AB 01 become "AB-01"
        /// from BitConverter and then "ab01".
        /// </summary>
        internal static string Digest(string path,string algorithm){using(HashAlgorithm h=algorithm=="SHA512"?(HashAlgorithm)SHA512.Create():SHA256.Create())using(FileStream f=File.OpenRead(path))return BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
        /// <summary>
        /// The comparison ignores case, so a catalog digest in uppercase hex still matches Digest's
        /// lowercase output.
        /// </summary>
        internal static void CheckFile(string path,RequirementPackage p){if(!string.Equals(Digest(path,p.Algorithm),p.Digest,StringComparison.OrdinalIgnoreCase))throw new IOException("Installer checksum mismatch: "+p.Name+". The file will not run.");}
        /// <summary>
        /// Creates the cache, then checks it and every ancestor up to the drive root, and rejects
        /// any directory that is a reparse point such as a junction or symbolic link.
        /// </summary>
        void GuardCache(){Directory.CreateDirectory(cache);for(var d=new DirectoryInfo(cache);d!=null;d=d.Parent)if((d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Installer cache must not use linked folders.");}
        /// <summary>
        /// The mutex name uses the Local prefix, so it is scoped to the login session. WaitOne(0)
        /// does not wait, and an abandoned mutex counts as owned. A cached file that fails the
        /// digest or signature check is deleted and downloaded again; any other exception type
        /// propagates. A download goes to a GUID-named partial file that is deleted in finally
        /// unless it was moved. The final file is checked again just before installing. Exit 0
        /// succeeds. Exit 1638 succeeds only if the package is then registered; otherwise the
        /// message reads "returned 1638 (0x00000666)". Exit 0 without registration fails with "not
        /// detected".
        /// </summary>
        public void Ensure(Action<string> log){using(Mutex gate=new Mutex(false,@"Local\BrareVio.Forest.Prerequisites")){bool owned=false;try{try{owned=gate.WaitOne(0);}catch(AbandonedMutexException){owned=true;}if(!owned)throw new IOException("Another launcher is checking requirements. Please wait for it to finish.");foreach(var p in packages){if(platform.Installed(p.Id)){log(p.Name+": already installed.");continue;}GuardCache();string final=Path.Combine(cache,p.Digest.Substring(0,16)+"-"+p.FileName);if(File.Exists(final)){if((File.GetAttributes(final)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked installer file rejected.");try{CheckFile(final,p);platform.VerifyPublisher(final);log(p.Name+": using verified saved installer.");}catch(Exception ex){if(!(ex is IOException)&&!(ex is CryptographicException))throw;File.Delete(final);log(p.Name+": invalid cached installer removed; downloading again.");}}if(!File.Exists(final)){string partial=final+".partial-"+Guid.NewGuid().ToString("N");try{log("Downloading "+p.Name+" from Microsoft...");platform.Download(p,partial,log);CheckFile(partial,p);platform.VerifyPublisher(partial);File.Move(partial,final);}finally{if(File.Exists(partial))File.Delete(partial);}}CheckFile(final,p);platform.VerifyPublisher(final);log("Installing "+p.Name+". Accept the Microsoft Windows permission prompt if shown.");int code=platform.Install(final,"/install /passive /norestart /log \""+Path.Combine(cache,p.Id+"-setup.log")+"\"");if(code==1602||code==unchecked((int)0x80070642))throw new OperationCanceledException(p.Name+" installation was cancelled.");if(code==3010||code==1641)throw new RestartRequiredException(p.Name+" was installed. Windows reports that a restart is required. Save your work, restart Windows yourself, then open the launcher again.");bool registered=platform.Installed(p.Id);if(!(code==0||((code==1638||code==unchecked((int)0x80070666))&&registered)))throw new IOException(p.Name+" installer returned "+code+" (0x"+code.ToString("X8")+"). "+(code==1618?"Another Windows installation is running. Wait for it to finish, then retry. ":"")+"Log: "+Path.Combine(cache,p.Id+"-setup.log"));if(!registered)throw new IOException(p.Name+" was not detected after installation. Check the setup log, then try again. Log: "+Path.Combine(cache,p.Id+"-setup.log"));log(p.Name+": installation verified.");}log("All required components are ready.");}finally{if(owned)gate.ReleaseMutex();}}}
    }
    sealed class WindowsRequirementPlatform:IRequirementPlatform {
        /// <summary>
        /// Registry access comes in through a delegate so tests can supply version lists. Both
        /// registry views are searched. A two-part name such as "6.0" parses with Build -1 and is
        /// ignored, while "6.0.36" matches.
        /// </summary>
        internal static bool Desktop6Installed(Func<Microsoft.Win32.RegistryView,string,string[]> versions){foreach(var view in new[]{Microsoft.Win32.RegistryView.Registry32,Microsoft.Win32.RegistryView.Registry64})foreach(string v in versions(view,@"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App")){Version parsed;if(Version.TryParse(v,out parsed)&&parsed.Major==6&&parsed.Minor==0&&parsed.Build>=0)return true;}return false;}
        /// <summary>
        /// Returns the value names whose value is the integer 1. A DWORD reads back as a boxed int,
        /// so object.Equals matches it. A missing key gives an empty array.
        /// </summary>
        internal static string[] RegisteredVersions(Microsoft.Win32.RegistryView view,string path){using(var hk=Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,view))using(var k=hk.OpenSubKey(path))return k==null?new string[0]:k.GetValueNames().Where(name=>object.Equals(k.GetValue(name),1)).ToArray();}
        public bool Installed(string id){
            if(id=="desktop6")return Desktop6Installed(RegisteredVersions);
            // Both the native and WOW6432Node keys are read through the 64-bit view. With
            // Installed set to 1, a Version string of "v14.38.0" loses its "v" and parses to at
            // least 14.29, which passes. If the Version string does not parse or is too low, the
            // Major and Minor DWORDs are checked instead.
            using(var hk=Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,Microsoft.Win32.RegistryView.Registry64)){if(id=="vcredist"){foreach(string p in new[]{@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64",@"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"})using(var rt=hk.OpenSubKey(p)){if(rt!=null&&Convert.ToInt32(rt.GetValue("Installed",0))==1){string v=Convert.ToString(rt.GetValue("Version","")).TrimStart('v','V');Version parsed;if((Version.TryParse(v,out parsed)&&parsed>=new Version(14,29))||(Convert.ToInt32(rt.GetValue("Major",0))==14&&Convert.ToInt32(rt.GetValue("Minor",0))>=29))return true;}}return false;}}
            throw new IOException("Unknown prerequisite: "+id);
        }
        /// <summary>
        /// Accepts only absolute https URIs with no user info, one of the two listed hosts
        /// (compared in lowercase) and port 443.
        /// </summary>
        internal static bool Allowed(System.Uri uri){return uri.IsAbsoluteUri&&uri.Scheme=="https"&&string.IsNullOrEmpty(uri.UserInfo)&&new[]{"builds.dotnet.microsoft.com","download.visualstudio.microsoft.com"}.Contains(uri.DnsSafeHost.ToLowerInvariant())&&(uri.IsDefaultPort||uri.Port==443);}
        public void Download(RequirementPackage p,string destination,Action<string> log){
            // Redirects are followed by hand so every hop is checked by Allowed again. One
            // stopwatch limits the whole download, redirects included.
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;Uri current=new Uri(p.Url);Stopwatch clock=Stopwatch.StartNew();
            // hop 0 is the catalog URL, so up to five redirects are followed; a sixth redirect
            // response throws.
            for(int hop=0;hop<=5;hop++){
                if(!Allowed(current))throw new IOException("Non-Microsoft or insecure installer URL rejected.");
                HttpWebRequest request=(HttpWebRequest)WebRequest.Create(current);request.AllowAutoRedirect=false;request.Timeout=30000;request.ReadWriteTimeout=30000;request.UserAgent="BrareVio-Forest-Launcher/1.3";
                using(HttpWebResponse response=(HttpWebResponse)request.GetResponse())
                {
                    // The Location header is resolved against the current URI, so a relative
                    // redirect still works.
                    if((int)response.StatusCode>=300&&(int)response.StatusCode<400){if(hop==5)throw new IOException("Too many installer download redirects.");current=new Uri(current,response.Headers["Location"]);continue;}
                    // An unknown length reports -1 and passes this check; the byte count in the
                    // read loop still enforces the 150 MiB cap.
                    if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>150L*1024*1024)throw new IOException("Invalid or oversized installer download.");
                    // FileMode.CreateNew throws if the destination already exists, which is why
                    // Ensure passes a fresh GUID-named path.
                    using(Stream input=response.GetResponseStream())using(FileStream output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                    {
                        byte[] buffer=new byte[65536];long total=0,reported=0;int read;
                        while((read=input.Read(buffer,0,buffer.Length))>0){total+=read;if(total>150L*1024*1024||clock.Elapsed.TotalMinutes>15)throw new IOException("Installer download exceeded its size/time limit.");output.Write(buffer,0,read);
                            // Progress is logged about once every 4 MiB, for example "downloaded 4
                            // MB / 55 MB"; the total is left out when the length is unknown.
                            if(total-reported>=4L*1024*1024){log(p.Name+": downloaded "+(total/1048576)+" MB"+(response.ContentLength>0L?" / "+(response.ContentLength/1048576)+" MB":""));reported=total;}}
                        // An empty body always fails. A short body fails only when the server sent
                        // a length.
                        if(total==0||(response.ContentLength>=0&&total!=response.ContentLength))throw new IOException("Incomplete installer download. Retry when the connection is available.");
                    }
                    return;
                }
            }
            throw new IOException("Installer download did not complete.");
        }
        public void VerifyPublisher(string path){MicrosoftSignature.Verify(path);}
        /// <summary>
        /// With UseShellExecute and the runas verb, Windows shows an elevation prompt. Native error
        /// 1223 from a declined prompt becomes OperationCanceledException, and other launch errors
        /// rethrow. The call blocks until the installer exits.
        /// </summary>
        public int Install(string path,string arguments){
            try{using(var process=Process.Start(new ProcessStartInfo(path,arguments){UseShellExecute=true,Verb="runas",WorkingDirectory=Path.GetDirectoryName(path)}))
                {process.WaitForExit();return process.ExitCode;}
            }catch(System.ComponentModel.Win32Exception error){if(error.NativeErrorCode==1223)throw new OperationCanceledException("Windows permission request cancelled. Requirements were not installed.",error);throw;}
        }
    }
    /// <summary>
    /// A file passes only if WinVerifyTrust returns 0 and the signer certificate's subject has an
    /// organization component that is exactly "O=Microsoft Corporation".
    /// </summary>
    static class MicrosoftSignature {
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct FileInfo {public uint size;public nint path;public nint handle;public nint subject;}
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct TrustData {public uint size;public nint callback;public nint sip;public uint ui;public uint revocation;public uint choice;public nint file;public uint action;public nint state;public nint url;public uint flags;public uint context;public nint settings;}
        [DllImport("wintrust.dll",ExactSpelling=true)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)]extern static uint WinVerifyTrust(nint window,ref Guid action,ref TrustData data);
        public static void Verify(string path){
            // The path string and the FileInfo copy live in CoTaskMem because TrustData refers to
            // them by pointer; both are freed in finally.
            nint pathPointer=Marshal.StringToCoTaskMemUni(Path.GetFullPath(path));nint infoPointer=IntPtr.Zero;
            try{var info=new FileInfo{size=(uint)Marshal.SizeOf(typeof(FileInfo)),path=pathPointer};infoPointer=Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(FileInfo)));Marshal.StructureToPtr(info,infoPointer,false);
                var data=new TrustData{size=(uint)Marshal.SizeOf(typeof(TrustData)),ui=2,choice=1,file=infoPointer};Guid action=new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                uint result=WinVerifyTrust(new IntPtr(-1),ref action,ref data);if(result!=0)throw new System.Security.Cryptography.CryptographicException("Windows could not verify the installer signature (0x"+result.ToString("X8")+"). The file will not run.");
                // The subject is decoded with one relative distinguished name per line, split on
                // line breaks, and each part is trimmed before the ordinal comparison.
                using(var cert=new X509Certificate2(X509Certificate.CreateFromSignedFile(path))){string[] parts=cert.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines).Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries);
                    if(!parts.Any(x=>string.Equals(x.Trim(),"O=Microsoft Corporation",StringComparison.Ordinal)))throw new System.Security.Cryptography.CryptographicException("Installer is not signed by Microsoft Corporation. The file will not run.");}
            }finally{if(infoPointer!=IntPtr.Zero)Marshal.FreeCoTaskMem(infoPointer);Marshal.FreeCoTaskMem(pathPointer);}
        }
    }
}
/// <summary>
/// Test platform that records calls. A fresh install of one package that passes the digest checks
/// records "download:id", "signature", "signature", then "install:" plus the file name.
/// </summary>
sealed class RequirementFixture:BrareVio.Forest.IRequirementPlatform {
    public HashSet<string> Ready=new HashSet<string>();public List<string> Calls=new List<string>();
    /// <summary>
    /// BadBytes writes "CORRUPT" so the digest check fails. NetworkFail throws after writing, which
    /// leaves a partial file for Ensure to delete. NoRegister stops Install from marking the
    /// package ready. Exit is returned as the installer's exit code.
    /// </summary>
    public bool Cancel,BadSigner,BadBytes,NetworkFail,NoRegister;public int Exit;
    public bool Installed(string id){return Ready.Contains(id);} 
    public void Download(BrareVio.Forest.RequirementPackage p,string target,System.Action<string> log){Calls.Add("download:"+p.Id);File.WriteAllText(target,BadBytes?"CORRUPT":"FIXTURE "+p.Id);if(NetworkFail)throw new IOException("fixture network interruption");}
    public void VerifyPublisher(string path){Calls.Add("signature");if(BadSigner)throw new System.Security.Cryptography.CryptographicException("fixture wrong signer");}
    /// <summary>
    /// Fails unless the /norestart and /passive flags are present. It marks desktop6 ready when the
    /// path contains "desktop" and vcredist otherwise.
    /// </summary>
    public int Install(string path,string arguments){Calls.Add("install:"+Path.GetFileName(path));if(!arguments.Contains("/norestart")||!arguments.Contains("/passive"))throw new Exception("Unexpected installer flags");if(Cancel)throw new OperationCanceledException("Fixture UAC cancelled");if(!NoRegister)Ready.Add(path.Contains("desktop")?"desktop6":"vcredist");return Exit;}
}
