/*
 * Main dispatches on its first argument, either to a self-test suite or update step that returns
 * its own exit code, or to the normal launcher window with update checks enabled. Resource
 * supplies embedded bytes to the tests that need them. The upgrade UI test drives the real
 * launcher twice in a temporary game folder, writes a pass/fail report next to the executable, and
 * returns 0 only when no scenario failed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using BrareVio.Forest;

static class LauncherUpgradeUiTests
{
 /// <summary>
 /// Depth-first walk over every descendant control, so lookups below find the path box and Play
 /// button however deeply they are nested.
 /// </summary>
 static System.Collections.Generic.IEnumerable<Control> All(Control parent){foreach(Control c in parent.Controls){yield return c;foreach(var x in All(c))yield return x;}}
 internal static int Run(Func<string,byte[]> resource)
 {
  var pass=new System.Collections.Generic.List<string>();var fail=new System.Collections.Generic.List<string>();
  // The first pass installs only the first 11 pinned packages, and the second also imports the
  // twelfth before the window opens.
  foreach(var alreadyImported in new[]{false,true})
  {
   string root=Path.Combine(Path.GetTempPath(),"BrareVio-Upgrade-UI-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);File.WriteAllText(Path.Combine(root,"SonsOfTheForest.exe"),"INERT CLIENT FIXTURE");
   // Take(11) plus packages[11] below assume the pinned pack holds at least twelve packages.
   var engine=new ModEngine(root);byte[][] packages=PinnedPack.Read(resource);engine.Install(resource("Redloader.zip"),resource("TordaTec.dll"),System.Text.Encoding.UTF8.GetString(resource("ClientManifest.json")));engine.InstallPinnedMods(packages.Take(11));
   if(alreadyImported)engine.Import(packages[11]);
   // Round-trips state.json through a dictionary so that only the BundledPaths key is dropped and
   // every other key is written back.
   var ser=new JavaScriptSerializer();string statePath=Path.Combine(root,".BrareVioMods","state.json");var raw=ser.Deserialize<System.Collections.Generic.Dictionary<string,object>>(File.ReadAllText(statePath));raw.Remove("BundledPaths");File.WriteAllText(statePath,ser.Serialize(raw));
   // This sentinel and the save fixture below are re-read after the click and must come back
   // byte-for-byte unchanged.
   Directory.CreateDirectory(Path.Combine(root,"UserData"));File.WriteAllText(Path.Combine(root,"UserData","ForestTalk.cfg"),"PRIVATE SETTINGS KEEP");
   File.WriteAllText(Path.Combine(root,"save.fixture"),"PLAYER SAVE KEEP");
   // Marking desktop6 and vcredist ready keeps the real Windows prerequisite checks out of the
   // test.
   var requirements=new RequirementFixture();requirements.Ready.Add("desktop6");requirements.Ready.Add("vcredist");
   Launcher form=new Launcher(()=>new PrerequisiteManager(Path.Combine(root,"qa-prerequisites"),requirements));int launch=0;Exception failure=null;
   // Stands in for the real launch: it fails unless all 12 mods and the blueprint DLL already
   // exist when launch is requested, and it counts the calls.
   form.LaunchOverride=()=>{engine.Verify();if(engine.Mods().Length!=12||!File.Exists(Path.Combine(root,"Mods","BrareVioBlueprintUnlock.dll"))) throw new Exception("Launch called before current pack installed");launch++;};
   System.Windows.Forms.Timer tick=new System.Windows.Forms.Timer{Interval=100};DateTime deadline=DateTime.UtcNow.AddSeconds(60);
   // Queued with BeginInvoke after Shown so the controls exist; Single throws unless exactly one
   // single-line text box and one Play button are found.
   form.Shown+=delegate{form.BeginInvoke(new Action(delegate{
    All(form).OfType<TextBox>().Single(x=>!x.Multiline).Text=root;
    All(form).OfType<Button>().Single(x=>x.Text=="Play with mods").PerformClick();tick.Start();}));};
   // Polls every 100 ms while the form is busy; after 60 seconds the process exits with code 91
   // and no report is written.
   tick.Tick+=delegate{if(form.IsBusy){if(DateTime.UtcNow>deadline)Environment.Exit(91);return;}tick.Stop();
    try{engine.Verify();if(launch!=1||engine.Mods().Length!=12||File.ReadAllText(Path.Combine(root,"UserData","ForestTalk.cfg"))!="PRIVATE SETTINGS KEEP"||File.ReadAllText(Path.Combine(root,"save.fixture"))!="PLAYER SAVE KEEP") throw new Exception("Button upgrade did not preserve private/player state");}
    catch(Exception ex){failure=ex;}
    // Closing the form ends Application.Run below, letting the loop record the result and delete
    // the temp folder.
    form.Close();};
   Application.Run(form);tick.Dispose();form.Dispose();
   if(failure==null)pass.Add(alreadyImported?"Actual Play button updates 1.4 with already imported blueprint and launches only complete12 modules":"Actual Play button upgrades 1.4 to12 modules including blueprint without import or file selection");else fail.Add(failure.ToString());
   Directory.Delete(root,true);
  }
  File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"UPGRADE-UI-QA.json"),new JavaScriptSerializer().Serialize(new{pass,fail,note="Actual native WinForms Play button/async pack upgrade; Steam launch replaced by owned callback; game not executed"}));return fail.Count==0?0:1;
 }

}

static class Program
{
 /// <summary>
 /// The one resource reader: embedded resource bytes by logical name, IOException when absent.
 /// </summary>
 internal static byte[] Resource(string name){using(Stream s=typeof(Program).Assembly.GetManifestResourceStream(name)){if(s==null)throw new IOException("Missing embedded resource: "+name);using(var m=new MemoryStream()){s.CopyTo(m);return m.ToArray();}}}
 /// <summary>
 /// Passed as a factory, so each Launcher builds its own manager rooted in the per-user local
 /// application data folder.
 /// </summary>
 internal static PrerequisiteManager Requirements(){return new PrerequisiteManager(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BrareVio","ForestLauncher","Prerequisites"),new WindowsRequirementPlatform());}
 /// <summary>
 /// The self-test flags return the test's own exit code and run neither the bootstrap nor the
 /// update check; a plain start first moves to the per-user copy.
 /// </summary>
 [STAThread]
 static int Main(string[] args)
 {
  Application.EnableVisualStyles();
  // With no arguments the empty string falls through to the default bootstrap path.
  switch(args.Length>0?args[0]:"")
  {
   case "--self-test":return LauncherTests.Run(Resource);
   case "--ui-test":return LauncherUiTests.Run(new Launcher(Requirements));
   case "--requirements-test":return PrerequisiteTests.Run();
   // Reads args[1], so this flag needs a second argument.
   case "--requirements-audit":return PrerequisiteTests.Audit(args[1]);
   case "--requirements-ui-test":return PrerequisiteTests.Ui(Resource);
   case "--full-pack-test":return PinnedPackTests.Run(Resource);
   case "--upgrade-ui-test":return LauncherUpgradeUiTests.Run(Resource);
   case "--npc-settings-test":return NpcPresetTests.Run();
   case "--self-update-test":return SelfUpdateTests.Run();
   case "--apply-launcher-update":return SelfUpdater.Apply(args[1]);
   // After an applied update the bootstrap is skipped and the launcher window opens directly.
   case "--after-launcher-update":break;
   // When BootstrapLocal returns true, this process exits with 0 without showing a window.
   default:if(SelfUpdater.BootstrapLocal())return 0;break;
  }
  Application.Run(new Launcher(Requirements){CheckUpdates=true});
  return 0;
 }
}
