using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrareVio.Forest
{
    /// <summary>
    /// The launcher window. Each button runs its job off the UI thread: IsBusy is true and every
    /// button is disabled from the click until the job ends, and a failure ends the job with its
    /// message in the log.
    /// </summary>
    sealed class Launcher : Form
    {
        static readonly string FolderFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrareVio", "ForestLauncher", "game-folder.txt");
        readonly Func<PrerequisiteManager> requirements;
        readonly TextBox folder = new TextBox();
        readonly TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        readonly TextBox details = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        readonly ListBox mods = new ListBox { IntegralHeight = false };
        readonly Button loaderSwitch;
        bool updating;

        public bool IsBusy { get; private set; }
        /// <summary>
        /// Replaces the Steam launch after Play with mods has installed and verified the pack.
        /// </summary>
        public Action LaunchOverride { get; set; }
        /// <summary>
        /// Set for a normal start only: the window's first job is then the launcher update check.
        /// </summary>
        internal bool CheckUpdates;

        public Launcher(Func<PrerequisiteManager> requirements)
        {
            this.requirements = requirements;
            Text = "BrareVio Forest Launcher " + SelfUpdater.Current.ToString(3);
            // The size is set first and the controls are placed in that client area: Mono does not
            // stretch an anchored TextBox for a resize made before the window has a handle.
            MinimumSize = new Size(780, 680);
            Size = new Size(940, 740);
            int w = ClientSize.Width, h = ClientSize.Height;
            Add(new Label { Text = "Game folder (the folder that holds SonsOfTheForest.exe):", AutoSize = true, Location = new Point(12, 12) }, AnchorStyles.Top | AnchorStyles.Left);
            folder.SetBounds(12, 32, w - 24, 23);
            Add(folder, AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
            AddButton("Install requirements", 12, 64, (root, write) => requirements().Ensure(write));
            AddButton("Install / update pack", 190, 64, InstallPack);
            AddButton("Play with mods", 368, 64, Play);
            AddButton("Import mod…", 12, 100, null).Click += delegate { ImportMod(); };
            loaderSwitch = AddButton("Disable mods", 190, 100, (root, write) => { ModEngine engine = new ModEngine(root); bool enable = !engine.Enabled; engine.SetEnabled(enable); write(enable ? "Mods enabled." : "Mods disabled; the game starts vanilla."); });
            AddButton("Restore vanilla", 368, 100, (root, write) => { new ModEngine(root).Uninstall(); write("Vanilla game restored. Removed files are kept under .BrareVioMods."); });
            AddButton("Import NPC settings…", 546, 100, null).Click += delegate { ImportNpcSettings(); };
            Add(new Label { Text = "Installed mods:", AutoSize = true, Location = new Point(12, 142) }, AnchorStyles.Top | AnchorStyles.Left);
            Add(new Label { Text = "Mod details:", AutoSize = true, Location = new Point(270, 142) }, AnchorStyles.Top | AnchorStyles.Left);
            mods.SetBounds(12, 162, 246, h - 362);
            Add(mods, AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left);
            details.SetBounds(270, 162, w - 282, h - 362);
            Add(details, AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            Add(new Label { Text = "Log:", AutoSize = true, Location = new Point(12, h - 190) }, AnchorStyles.Bottom | AnchorStyles.Left);
            log.SetBounds(12, h - 170, w - 24, 158);
            Add(log, AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            if (File.Exists(FolderFile)) folder.Text = File.ReadAllText(FolderFile).Trim();
            mods.SelectedIndexChanged += delegate { ShowDetails(); };
            Shown += delegate { if (CheckUpdates) Run((root, write) => { write("Checking for a launcher update..."); updating = SelfUpdater.CheckAndPrepare(write); }); };
        }

        void Add(Control control, AnchorStyles anchor) { control.Anchor = anchor; Controls.Add(control); }

        /// <summary>
        /// A null job leaves the click to the caller, for jobs that first ask for a file.
        /// </summary>
        Button AddButton(string text, int x, int y, Action<string, Action<string>> job)
        {
            Button button = new Button { Text = text, Bounds = new Rectangle(x, y, 170, 30) };
            if (job != null) button.Click += delegate { Run(job); };
            Add(button, AnchorStyles.Top | AnchorStyles.Left);
            return button;
        }

        /// <summary>
        /// Runs the job on a worker with the game folder as it stands at the click, remembers that
        /// folder, and reads the mod list afterwards for the UI thread to show.
        /// </summary>
        void Run(Action<string, Action<string>> job)
        {
            string root = folder.Text.Trim();
            IsBusy = true;
            foreach (Button b in Controls.OfType<Button>()) b.Enabled = false;
            Action<string> write = line => BeginInvoke(new Action(() => log.AppendText(line + Environment.NewLine)));
            Task.Run(() =>
            {
                try
                {
                    if (root.Length > 0) { Directory.CreateDirectory(Path.GetDirectoryName(FolderFile)); File.WriteAllText(FolderFile, root); }
                    job(root, write);
                }
                catch (Exception ex) { write(ex.Message); }
                string[] names = new string[0]; bool enabled = false;
                // A folder that holds no readable installation shows an empty list.
                try { ModEngine engine = new ModEngine(root); names = engine.Mods(); enabled = engine.Enabled; } catch { }
                BeginInvoke(new Action(() => Finish(names, enabled)));
            });
        }

        void Finish(string[] names, bool enabled)
        {
            if (updating) { Close(); return; }
            if (!names.SequenceEqual(mods.Items.Cast<string>())) { mods.Items.Clear(); mods.Items.AddRange(names); }
            loaderSwitch.Text = enabled ? "Disable mods" : "Enable mods";
            foreach (Button b in Controls.OfType<Button>()) b.Enabled = true;
            IsBusy = false;
            ShowDetails();
        }

        void ShowDetails()
        {
            if (mods.SelectedItem == null) { details.Text = ""; return; }
            try { details.Text = new ModEngine(folder.Text.Trim()).DescribeMod((string)mods.SelectedItem); }
            catch (Exception ex) { details.Text = ex.Message; }
        }

        void InstallPack(string root, Action<string> write)
        {
            requirements().Ensure(write);
            ModEngine engine = new ModEngine(root);
            if (!engine.Installed) engine.Install(Program.Resource("Redloader.zip"), Program.Resource("TordaTec.dll"), Encoding.UTF8.GetString(Program.Resource("ClientManifest.json")));
            string[] names = engine.UpdatePinnedMods(PinnedPack.Read(Program.Resource));
            write("Mod pack installed and verified: " + string.Join(", ", names));
        }

        void Play(string root, Action<string> write)
        {
            InstallPack(root, write);
            if (LaunchOverride != null) { LaunchOverride(); return; }
            write("Starting Sons of the Forest through Steam...");
            using (Process.Start(new ProcessStartInfo("steam://rungameid/1326470") { UseShellExecute = true })) { }
        }

        void ImportMod()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Title = "Import mod", Filter = "Mod archive (*.zip)|*.zip" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string file = dialog.FileName;
                Run((root, write) => { new ModEngine(root).Import(File.ReadAllBytes(file)); write("Imported " + Path.GetFileName(file) + "."); });
            }
        }

        void ImportNpcSettings()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Title = "Import NPC settings", Filter = "NPC settings (*.json)|*.json" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string file = dialog.FileName;
                Run((root, write) =>
                {
                    NpcPresetResult result = PrivateNpcPreset.Import(root, file);
                    write(!result.Changed ? "NPC settings already match; nothing changed." : "NPC settings imported. Backup of the previous settings: " + (result.BackupPath ?? "none, there were no previous settings."));
                });
            }
        }
    }
}
