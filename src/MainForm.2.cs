/*
 * Runs a launcher window that collects paths and settings into a store and, on Play, hands the
 * work to a background thread. That thread runs victory.exe as a tool several times before
 * starting it as the game. The constructor reads the command-line switches and builds the
 * controls. FirstStart runs once the window is shown and may call Play at once. Prepare stays off
 * the UI thread and reaches the form only through Ui. Once the game runs, a 40 ms timer watches
 * for its window and its exit, key lines in its output drive the menu, and BackToLauncher ends the
 * run's state and shows the form again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Foxhound {
    // The launcher window. It translates the title's shaders when their ingredients change,
    // compiles the pipelines earlier runs asked for, and then starts the title.
    internal class MainForm : ScaledForm {
        private readonly Store store;
        private readonly Card card;
        private readonly string here;
        /// <summary>
        /// The three path boxes are read-only; only the pick methods change what they show, and
        /// they do it through ShowPaths.
        /// </summary>
        private readonly TextBox gameBox, streamlineBox, cacheBox, extraBox;
        private readonly Label status;
        private readonly OptionsPanel panel;
        /// <summary>
        /// A WinForms timer, so Watch runs on the UI thread. Start starts it after the game is
        /// launched, and BackToLauncher stops it.
        /// </summary>
        private readonly Timer watch = new Timer();
        /// <summary>
        /// Set by --play, and also by --prepare, which sets prepareOnly too; prepareOnly makes
        /// Prepare quit the application after the pipeline step instead of starting the game.
        /// </summary>
        private readonly bool playAtOnce;
        private readonly bool prepareOnly;

        /// <summary>
        /// Non-null while a start is being prepared; together with game it keeps Play from starting
        /// a second run.
        /// </summary>
        private LoadingForm loading;
        private MenuForm menu;
        /// <summary>
        /// The running title, set by Start and cleared by BackToLauncher; while it is set and not
        /// quitting, closing the form only hides it.
        /// </summary>
        private Process game;
        /// <summary>
        /// The tool run RunTool is waiting on, published so the loading form's Skip and Cancel can
        /// end it from the UI thread.
        /// </summary>
        private Process tool;
        /// <summary>
        /// Written by the Cancelled handler on the UI thread and read by Prepare on the background
        /// thread, hence volatile.
        /// </summary>
        private volatile bool cancelled;
        /// <summary>
        /// The game's output log; the writer itself is the lock for the output handlers' writes and
        /// for its disposal.
        /// </summary>
        private StreamWriter log;
        private string logPath = "";
        /// <summary>
        /// Stays zero until Watch sees the game's main window; zero or not decides the message when
        /// the game ends and which screen the menu is centred on.
        /// </summary>
        private IntPtr window = IntPtr.Zero;
        /// <summary>
        /// Set only by the menu's Quit; it lets FormClosing go ahead and makes Watch exit the
        /// application when the game ends.
        /// </summary>
        private bool quitting;

        // The diagnostics build (victory-diag.exe) when that is chosen, else victory.exe.
        private String Victory {
            // Settings.Diag is read on every use, so a change of that choice applies to the next
            // tool run or start without restarting the launcher.
            get { return Path.Combine(here, Settings.Diag(store) ? "victory-diag.exe" : "victory.exe"); }
        }

        public MainForm(String[] args) {
            store = Store.Load();
            card = Card.Detect();
            here = Path.GetDirectoryName(Application.ExecutablePath);
            // A --game with no value after it is ignored. A path that is neither a file nor a
            // folder, or a folder without the executable, leaves game_exe as it was.
            for (Int32 a = 0; a < args.Length; a++) {
                if (args[a] == "--play") playAtOnce = true;
                else if (args[a] == "--prepare") { playAtOnce = true; prepareOnly = true; }
                else if (args[a] == "--game" && a + 1 < args.Length) {
                    // The pre-increment consumes the value, so the loop does not read it again as
                    // a switch.
                    String given = args[++a];
                    String exe = File.Exists(given) ? given
                               : Directory.Exists(given) ? Settings.FindExecutable(given) : null;
                    // GetFullPath resolves a relative argument against the current directory
                    // before it is saved.
                    if (exe != null) { store.Set("game_exe", Path.GetFullPath(exe)); store.Save(); }
                }
            }
            Text = "Foxhound";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Back;
            AutoScaleMode = AutoScaleMode.None;
            Label head = Theme.Label("Foxhound", Theme.Head, Theme.Text);
            head.Location = new Point(28, 18);
            Label sub = Theme.Label("Runs your own copy of the title. No game files are included.", Theme.Small, Theme.Dim);
            sub.Location = new Point(30, 56);
            Int32 y = 88;
            // PathRow adds its own label, box and button to Controls. Rows are 34 px apart, with
            // 42 px after the last one to leave room above the options panel.
            gameBox = PathRow("Game folder", 28, y, 600, PickGame); y += 34;
            streamlineBox = PathRow("Streamline folder", 28, y, 600, PickStreamline); y += 34;
            cacheBox = PathRow("Cache folder", 28, y, 600, PickCache); y += 42;
            // A card with less than 11 GB of memory starts at native 1080p; only at the first start.
            if (!store.Has("resolution") && card.Gb > 0 && card.Gb < 11) store.Set("resolution", "1080");
            // Without Streamline found, DLSS starts off.
            if (!store.Has("dlss") && Settings.StreamlineDir(store).Length == 0) FindStreamline();
            panel = new OptionsPanel(store, card, false, 600);
            panel.Location = new Point(28, y);
            y += panel.Height + 4;
            Label extraLabel = Theme.Label("Further switches", Theme.Body, Theme.Text);
            extraLabel.Location = new Point(28, y + 4);
            extraBox = new TextBox();
            extraBox.Multiline = true;
            extraBox.ScrollBars = ScrollBars.Vertical;
            extraBox.BackColor = Theme.Panel;
            extraBox.ForeColor = Theme.Text;
            extraBox.BorderStyle = BorderStyle.FixedSingle;
            extraBox.Font = Scaling.Font("Consolas", 9f);
            extraBox.Location = new Point(158, y);
            extraBox.Size = new Size(470, 50);
            // The store keeps line breaks as \n and the multiline box needs \r\n. Leave and
            // FormClosing strip the \r again, so "A=1\nB=2" round-trips as two lines.
            extraBox.Text = store.Get("extra", "").Replace("\n", "\r\n");
            extraBox.Enter += delegate { panel.Hint.Text = "One NAME=value a line, for example AMBIENT=0.6 (VICTORY_ is put in front). The switches are described in the README and in the code where each is read. They override the lists above."; };
            extraBox.Leave += delegate { store.Set("extra", extraBox.Text.Replace("\r", "")); store.Save(); };
            y += 60;
            status = new Label();
            status.Font = Theme.Small;
            status.ForeColor = Theme.Accent;
            status.Location = new Point(28, y);
            status.Size = new Size(600, 34);
            y += 38;
            Button play = Theme.Button("Play", true);
            play.Location = new Point(28, y);
            play.Size = new Size(200, 40);
            Button keys = Theme.Button("Controls", false);
            keys.Location = new Point(240, y + 3);
            keys.Width = 104;
            // The controls dialog is modal and disposed when it closes.
            keys.Click += delegate { using (ControlsForm f = new ControlsForm(false)) { f.ShowDialog(this); } };
            play.Click += delegate { Play(); };
            Button shortcut = Theme.Button("Desktop shortcut", false);
            shortcut.Location = new Point(352, y + 3);
            shortcut.Width = 128;
            shortcut.Click += delegate { status.Text = MakeShortcut() ? "A shortcut to this launcher is on the desktop." : "The shortcut could not be made."; };
            Button logs = Theme.Button("Logs", false);
            logs.Location = new Point(488, y + 3);
            logs.Width = 64;
            // The log folder is created first, so Explorer opens a folder that exists even before
            // any run.
            logs.Click += delegate { Directory.CreateDirectory(Store.LogDir); Process.Start("explorer.exe", "\"" + Store.LogDir + "\""); };
            Button close = Theme.Button("Close", false);
            close.Location = new Point(560, y + 3);
            close.Width = 68;
            close.Click += delegate { Close(); };
            Button recommend = Theme.Button("Recommended settings", false);
            recommend.Location = new Point(452, 22);
            recommend.Size = new Size(176, 30);
            recommend.Enter += delegate { panel.Hint.Text = "Checks this PC (graphics card and its memory, monitor resolution and refresh rate, RAM, processor threads, Windows' GPU scheduling) and proposes the settings for the highest frame rate that keeps the picture. Nothing changes before you agree."; };
            // The false argument here differs from the true FirstStart passes. The panel is
            // refilled from the store only when the proposal is accepted.
            recommend.Click += delegate { if (Recommended.Ask(this, store, card, false)) { panel.Fill(); status.Text = "The recommended settings are set."; } };
            Controls.AddRange(new Control[] { head, sub, recommend, panel, extraLabel, extraBox, status, play, keys, shortcut, logs, close });
            // The client height follows the running y, so the buttons' row ends 62 px above the
            // bottom edge.
            ClientSize = new Size(656, y + 62);
            AcceptButton = play;
            watch.Interval = 40;
            watch.Tick += delegate { Watch(); };
            // FirstStart waits for Shown, so the dialogs it opens have a visible owner.
            Shown += delegate { FirstStart(); };
            // The extra text is saved even if Leave never fired. While a game runs and Quit was
            // not chosen, the close is cancelled and the form hidden, so the launcher keeps
            // watching the game and relaying its keys.
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                store.Set("extra", extraBox.Text.Replace("\r", ""));
                store.Save();
                if (game != null && !quitting) { e.Cancel = true; Hide(); }
            };
            // The boxes and the panel show the stored values; both run again whenever those values
            // change.
            ShowPaths();
            panel.Fill();
        }

        /// <summary>
        /// The box fills the row between the label column and the button: with w = 600 it is 600 -
        /// 130 - 96 = 374 px wide, and the 88 px button ends flush at x + w.
        /// </summary>
        private TextBox PathRow(String label, Int32 x, Int32 y, Int32 w, Action pick) {
            Label l = Theme.Label(label, Theme.Body, Theme.Text);
            l.Location = new Point(x, y + 5);
            TextBox box = new TextBox();
            box.ReadOnly = true;
            box.BackColor = Theme.Panel;
            box.ForeColor = Theme.Text;
            box.BorderStyle = BorderStyle.FixedSingle;
            box.Font = Theme.Body;
            box.Location = new Point(x + 130, y + 1);
            box.Width = w - 130 - 96;
            Button b = Theme.Button("Change...", false);
            b.Location = new Point(x + w - 88, y - 1);
            b.Size = new Size(88, 28);
            b.Click += delegate { pick(); };
            Controls.AddRange(new Control[] { l, box, b });
            return box;
        }

        /// <summary>
        /// The game row shows the folder of the stored executable, not the executable. Empty
        /// Streamline and cache settings show placeholder texts instead of blanks.
        /// </summary>
        private void ShowPaths() {
            String exe = store.Get("game_exe", "");
            gameBox.Text = exe.Length > 0 ? Path.GetDirectoryName(exe) : "(not set)";
            String sl = Settings.StreamlineDir(store);
            streamlineBox.Text = sl.Length > 0 ? sl : "(not set: no DLSS)";
            String cache = Settings.CacheDir(store);
            cacheBox.Text = cache.Length > 0 ? cache : "(default: " + Settings.DefaultCacheDir + ")";
        }

        /// <summary>
        /// The steps run in order and each depends on the one before. A missing victory.exe stops
        /// everything. A missing or vanished game executable is asked for, then the shortcut and
        /// the recommendation are each offered once. A start requested on the command line comes
        /// last.
        /// </summary>
        private void FirstStart() {
            if (!File.Exists(Victory)) {
                status.Text = "victory.exe is not beside this launcher. Keep the files of the release together.";
                return;
            }
            String exe = store.Get("game_exe", "");
            if (exe.Length == 0 || !File.Exists(exe)) {
                MessageBox.Show(this, "Welcome.\n\nChoose the folder that holds your own copy of the title (the folder with its .exe). It is asked once.",
                                "Foxhound", MessageBoxButtons.OK, MessageBoxIcon.Information);
                PickGame();
            }
            // The flag is set even when MakeShortcut fails, so the shortcut is attempted only on
            // one first start.
            if (store.Get("shortcut_made", "0") != "1" && File.Exists(store.Get("game_exe", ""))) {
                if (MakeShortcut()) status.Text = "A shortcut to this launcher was put on the desktop.";
                store.Set("shortcut_made", "1");
                store.Save();
            }
            if (!playAtOnce && store.Get("recommended_asked", "0") != "1" && File.Exists(store.Get("game_exe", ""))) {
                // The flag is saved before the question, so a declined or closed dialog is not
                // shown again. With --play or --prepare the question is deferred, not marked as
                // asked.
                store.Set("recommended_asked", "1");
                store.Save();
                if (Recommended.Ask(this, store, card, true)) {
                    panel.Fill();
                    status.Text = "The recommended settings are set.";
                }
            }
            // The executable is checked again because the user may have cancelled PickGame above.
            if (playAtOnce && File.Exists(store.Get("game_exe", ""))) Play();
        }

        /// <summary>
        /// Each pass opens a fresh dialog at the current executable's folder. The loop ends on a
        /// found executable, on a cancelled dialog, or on anything but Retry in the warning.
        /// </summary>
        private void PickGame() {
            while (true) {
                using (FolderBrowserDialog f = new FolderBrowserDialog()) {
                    f.Description = "The folder that holds your own copy of the title (the folder with its .exe).";
                    f.ShowNewFolderButton = false;
                    String exe = store.Get("game_exe", "");
                    if (exe.Length > 0) f.SelectedPath = Path.GetDirectoryName(exe);
                    if (f.ShowDialog(this) != DialogResult.OK) break;
                    // Null means FindExecutable found nothing in the folder or, as the warning
                    // says, one level below it.
                    String found = Settings.FindExecutable(f.SelectedPath);
                    if (found != null) {
                        store.Set("game_exe", found);
                        store.Save();
                        ShowPaths();
                        status.Text = "";
                        break;
                    }
                    if (MessageBox.Show(this, "The title's executable was not found in\n" + f.SelectedPath + "\n(nor one folder below). Choose another folder?",
                                        "Foxhound", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry) break;
                }
            }
        }

        // Looks for sl.interposer.dll in the folder and up to `depth` levels below it,
        // skipping the development, arm64 and x86 builds.
        private static String InterposerFolder(String folder, Int32 depth) {
            // Depth-first: the folder itself is checked before its children, and the first match
            // in GetDirectories order wins. From an SDK root, depth 3 reaches bin\x64 at depth 2.
            // An access or IO error makes only the folder where it happens return null, so its
            // siblings are still searched.
            try {
                if (File.Exists(Path.Combine(folder, "sl.interposer.dll"))) return folder;
                if (depth == 0) return null;
                foreach (String sub in Directory.GetDirectories(folder)) {
                    String name = Path.GetFileName(sub).ToLowerInvariant();
                    // The name is lower-cased first, so "Development" or "X86" is skipped as well.
                    if (name == "development" || name == "arm64" || name == "x86") continue;
                    String found = InterposerFolder(sub, depth - 1);
                    if (found != null) return found;
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) { }
            return null;
        }

        // Looks for Streamline where VICTORY_STREAMLINE_DIR points and in the streamline folder
        // beside the launcher; when none is found, DLSS is off.
        private void FindStreamline() {
            // The environment variable is tried before the folder beside the launcher, and the
            // first candidate holding an interposer wins; an unset variable is null and skipped.
            foreach (String candidate in new[] { Environment.GetEnvironmentVariable("VICTORY_STREAMLINE_DIR"),
                                                 Path.Combine(here, "streamline") }) {
                if (String.IsNullOrEmpty(candidate) || !Directory.Exists(candidate)) continue;
                String folder = InterposerFolder(candidate, 3);
                if (folder != null) {
                    store.Set("streamline_dir", folder);
                    return;
                }
            }
            // An existing DLSS choice is never overwritten here; only a missing one becomes off.
            if (!store.Has("dlss")) store.Set("dlss", "off");
        }

        // Where the game's caches go. Choosing the default folder clears the setting.
        private void PickCache() {
            using (FolderBrowserDialog f = new FolderBrowserDialog()) {
                f.Description = "A folder for Foxhound's caches (translated shaders, pipelines: several GB). They are made again there on the next start (once). The old folder (" +
                    Settings.DefaultCacheDir + " unless changed before) can then be deleted by hand. Choose the default folder to go back.";
                f.ShowNewFolderButton = true;
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // GetFullPath normalises the path before it is compared and stored.
                String chosen = Path.GetFullPath(f.SelectedPath);
                String plain = chosen.TrimEnd(Path.DirectorySeparatorChar);
                Boolean backToDefault = String.Equals(plain, Settings.DefaultCacheDir.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
                store.Set("cache_dir", backToDefault ? "" : chosen);
                store.Save();
                ShowPaths();
            }
        }

        // NVIDIA Streamline's interposer (sl.interposer.dll), from NVIDIA's SDK, is what DLSS needs.
        // Choosing it turns DLSS on when it was off.
        private void PickStreamline() {
            // The search goes three levels below the chosen folder. DLSS changes to balanced only
            // when it was off or unset, since Get returns "off" for a missing key, and the panel
            // is refilled to show that.
            using (FolderBrowserDialog f = new FolderBrowserDialog()) {
                f.Description = "The folder of NVIDIA's Streamline SDK (the one you downloaded from NVIDIA and unpacked; its bin\\x64 holds sl.interposer.dll).";
                f.ShowNewFolderButton = false;
                if (f.ShowDialog(this) != DialogResult.OK) return;
                String found = InterposerFolder(f.SelectedPath, 3);
                if (found == null) {
                    MessageBox.Show(this, "No sl.interposer.dll in that folder or below it.", "Foxhound", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                store.Set("streamline_dir", found);
                if (store.Get("dlss", "off") == "off") store.Set("dlss", "balanced");
                store.Save();
                ShowPaths();
                panel.Fill();
            }
        }

        /// <summary>
        /// Builds a .lnk on the desktop through the shell link COM object and writes it with
        /// IPersistFile.Save. Any exception yields false, which the callers turn into status text.
        /// </summary>
        private Boolean MakeShortcut() {
            try {
                String link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Foxhound.lnk");
                IShellLinkW shell = (IShellLinkW)new ShellLinkObject();
                shell.SetPath(Application.ExecutablePath);
                shell.SetWorkingDirectory(here);
                shell.SetDescription("Foxhound launcher");
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)shell).Save(link, false);
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Re-entry is refused while a start is prepared or a game runs. The extra text is saved
        /// first because Leave may not have fired, for instance when Enter triggers the accept
        /// button while the box has focus.
        /// </summary>
        private void Play() {
            if (game != null || loading != null) return;
            store.Set("extra", extraBox.Text.Replace("\r", ""));
            store.Save();
            if (!File.Exists(Victory)) { status.Text = "victory.exe is not beside this launcher."; return; }
            String exe = store.Get("game_exe", "");
            if (exe.Length == 0 || !File.Exists(exe)) {
                PickGame();
                exe = store.Get("game_exe", "");
                if (exe.Length == 0 || !File.Exists(exe)) return;
            }
            // A memory warning is shown first; the start goes on only when it is accepted.
            String warning = MemoryCheck.Warning();
            // The default button is No, so pressing Enter does not accept the warning.
            if (warning != null && MessageBox.Show(this, warning, "Foxhound",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // On Windows 10 the game needs Microsoft's Direct3D 12 runtime (the Agility SDK's D3D12Core.dll)
            // beside victory.exe; it is fetched only after consent.
            Boolean fetchD3d12 = D3d12Check.Missing(here);
            if (fetchD3d12 && MessageBox.Show(this, "This is Windows 10. Its own Direct3D 12 refuses the root signatures the game's translated shaders need, and the game would stop at the start.\n\n" +
                    "Microsoft's newer runtime (the D3D12 Agility SDK, D3D12Core.dll) takes them. Download it now from nuget.org (about 20 MB, once)?\n\n" +
                    "It goes into the D3D12 folder beside victory.exe and is kept only when Microsoft signed it. It is Microsoft's, under Microsoft's licence (saved beside it).",
                    "Foxhound", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                status.Text = "On Windows 10 the game needs Microsoft's Direct3D 12 runtime beside victory.exe.";
                return;
            }
            // Only env, with the game folder added, reaches the game in Start. Prepare derives its
            // own copy for the tool runs.
            Dictionary<String, String> env = Settings.Environment_(store, card);
            env["VICTORY_GAME_DIR"] = Path.GetDirectoryName(exe);
            String console = Settings.SeriesS(store) ? "series-s" : "series-x";
            // Reset before the loading form exists, so a cancel from an earlier run cannot stop
            // this one.
            cancelled = false;
            loading = new LoadingForm();
            // Skip ends only the current tool run and Prepare carries on to the start; Cancel also
            // flags the run and ends the game if it is already running.
            loading.Skipped += delegate { EndProcess(tool); };
            loading.Cancelled += delegate { cancelled = true; EndProcess(tool); EndProcess(game); };
            loading.Show();
            Hide();
            // A background thread does not keep the process alive when the application exits; exe,
            // console, env and fetchD3d12 are captured for it.
            new System.Threading.Thread(() => Prepare(exe, console, env, fetchD3d12)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Posts the delegate to the UI thread without waiting. Calls made before the handle
        /// exists, or rejected while it is torn down, are dropped.
        /// </summary>
        private void Ui(Action a) {
            try { if (IsHandleCreated) BeginInvoke(a); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Callers pass -1 and 0 when there is no count to show yet.
        /// </summary>
        private void Stage(String stage, String detail, Int32 done, Int32 total) {
            Ui(delegate { if (loading != null) loading.Show_(stage, detail, done, total); });
        }

        // Translates the shaders when their ingredients changed (remembered in prepared.txt),
        // then compiles the pipelines earlier runs asked for, then starts the title.
        private void Prepare(String exe, String console, Dictionary<String, String> env, Boolean fetchD3d12) {
            try {
                Directory.CreateDirectory(Store.LogDir);
                if (fetchD3d12) {
                    Stage("Fetching Microsoft's Direct3D 12 runtime", "Windows 10 needs it: about 20 MB from nuget.org, once.", -1, 0);
                    // No handler reads this run's lines; success needs both exit code 0 and
                    // D3d12Check no longer reporting the runtime missing.
                    Int32 fetched = RunTool("get-d3d12", env, Path.Combine(Store.LogDir, "get-d3d12.log"), delegate { });
                    if (cancelled) { Ui(delegate { BackToLauncher("Cancelled."); }); return; }
                    if (fetched != 0 || D3d12Check.Missing(here)) {
                        Ui(delegate { BackToLauncher("Microsoft's Direct3D 12 runtime could not be fetched (see get-d3d12.log under Logs)."); });
                        return;
                    }
                }
                // The switches the shaders depend on make up the signature.
                Dictionary<String, String> read = new Dictionary<String, String>(env, StringComparer.OrdinalIgnoreCase);
                if (!card.Amd) read["VICTORY_HOST_WAVE"] = "32";
                FileInfo info = new FileInfo(Victory);
                List<String> recorded = new List<String>();
                // Keys listed in Settings.NotOfShaders are left out, compared upper-case, so
                // changing them does not force a new translation.
                foreach (KeyValuePair<String, String> p in read)
                    if (Array.IndexOf(Settings.NotOfShaders, p.Key.ToUpperInvariant()) < 0)
                        recorded.Add(p.Key + "=" + p.Value);
                // Sorting makes the signature independent of dictionary order.
                recorded.Sort(StringComparer.Ordinal);
                // The signature is victory.exe's size and write time, the game folder and the
                // sorted switches. A new build, another folder or a changed switch makes it differ
                // from prepared.txt and forces translation.
                String signature = info.Length + " " + info.LastWriteTimeUtc.Ticks + " "
                                 + Path.GetDirectoryName(exe) + " " + String.Join(" ", recorded.ToArray());
                String marker = Path.Combine(Store.Dir, "prepared.txt");
                String have = File.Exists(marker) ? File.ReadAllText(marker) : "";
                String prepareLog = Path.Combine(Store.LogDir, "prepare.log");
                // prepare.log is emptied once per Prepare; both tool runs then append to it.
                File.WriteAllText(prepareLog, "");
                DateTime began = DateTime.Now;

                if (have != signature) {
                    Int32 total = 0;
                    // The count saved by the last successful translation is the progress
                    // denominator; when it is missing, zero or unparsable, a fixed count is used
                    // instead.
                    Int32.TryParse(store.Get("shader_total", "0"), out total);
                    if (total == 0) total = 25758;
                    Int32 last = 0;
                    Stage("Translating the title's shaders", "Once per version of Foxhound and set of switches: a few minutes.", -1, 0);
                    // The game folder is quoted so a path with spaces stays one argument.
                    Int32 translated = RunTool("shaders \"" + Path.GetDirectoryName(exe) + "\"", read, prepareLog, delegate(String line) {
                        // A line like "1200 shaders in the cache" sets last to 1200 and shows 1200
                        // of total; other lines only reach the log.
                        Match p = Regex.Match(line, @"^(\d+) shaders in the cache");
                        if (!p.Success) return;
                        last = Int32.Parse(p.Groups[1].Value);
                        Stage("Translating the title's shaders",
                              String.Format("{0:N0} shaders done, {1:0} s. Once per version of Foxhound and set of switches.", last, (DateTime.Now - began).TotalSeconds),
                              last, total);
                    });
                    if (cancelled) { Ui(delegate { BackToLauncher("Cancelled."); }); return; }
                    if (translated != 0) {
                        Ui(delegate { BackToLauncher("The shaders could not be translated (see prepare.log under Logs). Is the game folder right?"); });
                        return;
                    }
                    // The marker is written only after a successful run, so a failed or cancelled
                    // translation is repeated next time.
                    File.WriteAllText(marker, signature);
                    if (last > 0) {
                        // The current count is copied into a local before being posted, and the
                        // store is changed only on the UI thread.
                        Int32 done = last;
                        Ui(delegate { store.Set("shader_total", done.ToString()); store.Save(); });
                    }
                }

                began = DateTime.Now;
                Stage("Compiling pipelines", "Those earlier runs asked for. Seconds; much longer after an update of Foxhound or of the graphics driver.", -1, 0);
                // -1 means no "pipelines known" line was seen; exactly 0 selects the first-run
                // text below.
                Int32 known = -1;
                // Skip is offered only while the pipeline step runs.
                Ui(delegate { if (loading != null) loading.CanSkip(true); });
                // The step's exit code is ignored, so a skipped or failed run still goes on to the
                // start.
                RunTool("warm", read, prepareLog, delegate(String line) {
                    Match k = Regex.Match(line, @"^(\d+) pipelines known");
                    if (k.Success) known = Int32.Parse(k.Groups[1].Value);
                    Match p = Regex.Match(line, @"^(\d+) of (\d+), ");
                    if (!p.Success) return;
                    Int32 done = Int32.Parse(p.Groups[1].Value), total = Int32.Parse(p.Groups[2].Value);
                    Double s = (DateTime.Now - began).TotalSeconds;
                    // Linear estimate from the rate so far. With 200 of 1000 done after 30 s, left
                    // = 30 × 800 / 200 = 120 s. That is at least 90, so it reads "about 2 minutes
                    // left". From 600 s upward the caveat is added.
                    Double left = done > 0 ? s * (total - done) / done : 0;
                    String text = left >= 90 ? String.Format("about {0:0} minutes left", left / 60) : String.Format("about {0:0} s left", left);
                    String caveat = left >= 600
                        ? " The graphics driver is compiling them anew (after an update, or the first time from this folder). Skip starts the game now; they are then compiled as scenes need them, with a slow picture at first."
                        : "";
                    Stage("Compiling pipelines", String.Format("{0:N0} of {1:N0}, {2}.", done, total, text) + caveat, done, total);
                });
                Ui(delegate { if (loading != null) loading.CanSkip(false); });
                if (cancelled) { Ui(delegate { BackToLauncher("Cancelled."); }); return; }
                // With --prepare the loading form is closed and the application exits on the UI
                // thread instead of starting the game.
                if (prepareOnly) { Ui(delegate { if (loading != null) { loading.Close(); loading = null; } Application.Exit(); }); return; }

                Stage("Starting the title", known == 0
                    ? "First run on this PC: every scene compiles its pipelines the first time it is shown. The first scene keeps the loading picture while they are made (up to two minutes); later ones can be slow and miss objects for about a minute. This is remembered; the next start compiles them here, ahead. F1 while playing: settings."
                    : "The window appears in about half a minute. F1 while playing: settings, restart, quit.", -1, 0);
                // Start runs on the UI thread because it creates the log, starts the timer and
                // sets the fields Watch reads.
                Ui(delegate { Start(exe, console, env); });
            } catch (Exception e) {
                // Any exception on this thread returns to the launcher with its message instead of
                // ending the process.
                Ui(delegate { BackToLauncher("Could not prepare: " + e.Message); });
            }
        }

        /// <summary>
        /// Builds the start info shared by tool runs and the game: no shell, no console window,
        /// both streams redirected as UTF-8, working folder as given.
        /// </summary>
        private static ProcessStartInfo Info(String exe, String arguments, String folder, Dictionary<String, String> env) {
            ProcessStartInfo info = new ProcessStartInfo(exe, arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            info.StandardErrorEncoding = Encoding.UTF8;
            info.WorkingDirectory = folder;
            // VICTORY_ switches inherited from the launcher's own environment are dropped;
            // the child gets only those in `env`.
            List<String> parentSwitches = new List<String>();
            // Names are collected first and removed afterwards because the collection cannot
            // change while it is enumerated. A VICTORY_AMBIENT set only in the launcher's
            // environment never reaches the child.
            foreach (DictionaryEntry e in info.EnvironmentVariables)
                if (e.Key.ToString().StartsWith("VICTORY_", StringComparison.OrdinalIgnoreCase))
                    parentSwitches.Add(e.Key.ToString());
            foreach (String name in parentSwitches) info.EnvironmentVariables.Remove(name);
            // Entries in env are set last, so they override anything the child would otherwise
            // inherit.
            foreach (KeyValuePair<String, String> entry in env) info.EnvironmentVariables[entry.Key] = entry.Value;
            return info;
        }

        // Runs victory.exe to its end, sending its output to a log and to `line`.
        private Int32 RunTool(String arguments, Dictionary<String, String> env, String logFile, Action<String> line) {
            // Output and error lines arrive on separate threads, so writes to the log take this
            // lock. The line callback runs outside it and may be called from either thread.
            Object gate = new Object();
            // The log is opened for appending, so successive tool runs share one file.
            using (StreamWriter w = new StreamWriter(logFile, true, new UTF8Encoding(false))) {
                w.AutoFlush = true;
                using (Process p = new Process()) {
                    p.StartInfo = Info(Victory, arguments, here, env);
                    DataReceivedEventHandler h = delegate(Object sender, DataReceivedEventArgs e) {
                        if (e.Data == null) return;
                        lock (gate) w.WriteLine(e.Data);
                        line(e.Data);
                    };
                    p.OutputDataReceived += h;
                    p.ErrorDataReceived += h;
                    // A header line marks where each run's output begins in the shared log.
                    lock (gate) w.WriteLine("> victory.exe " + arguments);
                    p.Start();
                    // Published only after Start succeeds and cleared after the exit, so Skip and
                    // Cancel act on a live run.
                    tool = p;
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    p.WaitForExit();
                    tool = null;
                    return p.ExitCode;
                }
            }
        }

        /// <summary>
        /// Does nothing for null or an exited process. Otherwise it kills and waits up to five
        /// seconds, and swallows errors such as a process ending between the check and the kill.
        /// </summary>
        private static void EndProcess(Process p) {
            if (p == null) return;
            try {
                if (p.HasExited) return;
                p.Kill();
                p.WaitForExit(5000);
            } catch (Exception) { }
        }

        private void Start(String exe, String console, Dictionary<String, String> env) {
            if (cancelled) { BackToLauncher("Cancelled."); return; }
            try {
                // Older logs go; the newest seven stay.
                String[] olds = Directory.GetFiles(Store.LogDir, "foxhound-*.log");
                Array.Sort(olds, StringComparer.Ordinal);
                for (Int32 i = 0; i < olds.Length - 7; i++) {
                    try { File.Delete(olds[i]); } catch (IOException) { }
                }
                // A capture trigger left over from an earlier run goes too.
                try { File.Delete(Path.Combine(Settings.CaptureDir, "go")); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                logPath = Path.Combine(Store.LogDir, "foxhound-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                log = new StreamWriter(logPath, false, new UTF8Encoding(false));
                log.AutoFlush = true;
                List<String> recorded = new List<String>();
                // The game folder is left out of the header line; the remaining switches are
                // listed sorted.
                foreach (KeyValuePair<String, String> entry in env)
                    if (entry.Key != "VICTORY_GAME_DIR")
                        recorded.Add(entry.Key + "=" + entry.Value);
                recorded.Sort(StringComparer.Ordinal);
                log.WriteLine("# launcher " + Application.ProductVersion + "; card: " + card.Name + String.Format(" {0:0.#} GB", card.Gb) +
                              "; console=" + console + "; display=" + store.Get("display", "fullscreen") + "; switches: " + String.Join(" ", recorded.ToArray()));
                Process p = new Process();
                // The title runs as: run "<exe>" --console series-x (or series-s) --execute, from
                // the launcher's folder.
                p.StartInfo = Info(Victory, "run \"" + exe + "\" --console " + console + " --execute", here, env);
                // A local copy, because BackToLauncher can null the field while output handlers
                // still run; the lock and the ObjectDisposedException catch cover writes after
                // disposal.
                StreamWriter w = log;
                DataReceivedEventHandler h = delegate(Object sender, DataReceivedEventArgs e) {
                    if (e.Data == null) return;
                    // The game reports its keys F1 (settings) and F2 (a capture) as victory-key lines.
                    if (e.Data.StartsWith("victory-key ", StringComparison.Ordinal)) {
                        // Twelve characters is the length of "victory-key ", so only the key name
                        // such as "F1" remains.
                        String key = e.Data.Substring(12).Trim();
                        Ui(delegate { GameKey(key); });
                    }
                    lock (w) { try { w.WriteLine(e.Data); } catch (ObjectDisposedException) { } }
                };
                p.OutputDataReceived += h;
                p.ErrorDataReceived += h;
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Published only after a successful start; priority, window search and the timer
                // all depend on it.
                game = p;
                SetPriority();
                window = IntPtr.Zero;
                watch.Start();
            } catch (Exception e) {
                // A failed start goes back to the launcher with the reason.
                BackToLauncher("The title could not be started: " + e.Message);
            }
        }

        // Shows the launcher again; `text` tells why, if anything.
        private void BackToLauncher(String text) {
            // Runs on the UI thread and can be reached from any outcome: cancel, failure, a game
            // that ended, or a restart.
            watch.Stop();
            if (loading != null) { loading.Close(); loading = null; }
            if (menu != null) { menu.Close(); menu = null; }
            // The Process object is disposed; the game itself is not ended here.
            if (game != null) { try { game.Dispose(); } catch (Exception) { } game = null; }
            // The log is disposed under its own lock, so no handler is midway through a write.
            if (log != null) { lock (log) { log.Dispose(); } log = null; }
            window = IntPtr.Zero;
            status.Text = text;
            // The menu may have changed settings in the store while the game ran, so the panel is
            // refilled from it.
            panel.Fill();
            Show();
            Activate();
        }

        /// <summary>
        /// Waits for the game to finish, then reads its log with sharing that tolerates the writer.
        /// The last line starting "Error: " wins, so "Error: x" gives "\n\nx\n\n". No such line, or
        /// any failure such as no log yet, gives "".
        /// </summary>
        private String LastError() {
            try {
                if (game != null) game.WaitForExit();
                String error = "";
                using (FileStream fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader r2 = new StreamReader(fs)) {
                    String line;
                    while ((line = r2.ReadLine()) != null)
                        if (line.StartsWith("Error: ", StringComparison.Ordinal)) error = line.Substring(7);
                }
                return error.Length > 0 ? "\n\n" + error + "\n\n" : "";
            } catch (Exception) {
                return "";
            }
        }

        /// <summary>
        /// Called every 40 ms while a game is tracked. An exit is handled before anything else, and
        /// the window search only runs while the window is unknown.
        /// </summary>
        private void Watch() {
            if (game == null) return;
            if (game.HasExited) {
                Int32 code = 0;
                // ExitCode can throw here, and the message then shows 0.
                try { code = game.ExitCode; } catch (InvalidOperationException) { }
                // After Quit the launcher closes together with the game.
                if (quitting) { Application.Exit(); return; }
                BackToLauncher(window == IntPtr.Zero
                    ? "The title ended before its window appeared (code " + code + ")." + LastError() + " The rest is at the end of the newest log (Logs)."
                    : "The title ended (code " + code + "). Log: " + Path.GetFileName(logPath));
                return;
            }
            if (window == IntPtr.Zero) {
                // Refresh drops cached process data, so MainWindowHandle is read again on each
                // tick until the window exists.
                game.Refresh();
                IntPtr h = game.MainWindowHandle;
                if (h == IntPtr.Zero) return;
                window = h;
                // The loading form stays up until the game's window appears.
                if (loading != null) { loading.Close(); loading = null; }
            }
        }

        // A key relayed from the game: F1 opens or closes the settings menu,
        // F2 (diagnostics build only) asks for a capture.
        private void GameKey(String key) {
            // Keys that arrive after the game was released are ignored, and so is any key other
            // than F1 and F2.
            if (game == null) return;
            if (key == "F1") { if (menu != null && menu.Visible) CloseMenu(); else OpenMenu(); return; }
            if (key != "F2" || !Settings.Diag(store)) return;
            // The capture is triggered by a file the game looks for; a note records the press.
            try {
                Directory.CreateDirectory(Settings.CaptureDir);
                File.WriteAllText(Path.Combine(Settings.CaptureDir, "go"), "go");
                // The note holds the press time and the current log's file name, one line per
                // press.
                File.AppendAllText(Path.Combine(Settings.CaptureDir, "notes.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " F2, log " + Path.GetFileName(logPath) + "\r\n");
            } catch (IOException) { }
        }

        /// <summary>
        /// "high" and "above" map to those classes and any other stored value to Normal; failures
        /// to change it are ignored.
        /// </summary>
        private void SetPriority() {
            if (game == null) return;
            try {
                String p = store.Get("priority", "normal");
                game.PriorityClass = p == "high" ? ProcessPriorityClass.High
                    : p == "above" ? ProcessPriorityClass.AboveNormal : ProcessPriorityClass.Normal;
            } catch (Exception) { }
        }

        /// <summary>
        /// The menu is built once and reused, so its handlers are attached only once. Refill runs
        /// before each showing, so it reflects the current store.
        /// </summary>
        private void OpenMenu() {
            if (menu == null) {
                menu = new MenuForm(store, card);
                menu.Back += CloseMenu;
                menu.Changed += delegate(Opt o) {
                    // Only a priority change is applied to the running game from here.
                    if (o.Key == "priority") SetPriority();
                };
                menu.Restart += RestartGame;
                // quitting is set before the game ends, so Watch exits the application and
                // FormClosing no longer cancels.
                menu.Quit += delegate { quitting = true; EndGame(); };
            }
            menu.Refill();
            PlaceMenu();
            menu.Show();
            menu.Activate();
        }

        private void PlaceMenu() {
            // Centres on the screen of the game's window, or on the primary screen before that
            // window is known. A 600×400 menu on a 1920×1080 screen lands at (660, 340).
            Rectangle area = window != IntPtr.Zero ? Screen.FromHandle(window).Bounds : Screen.PrimaryScreen.Bounds;
            menu.Location = new Point(area.Left + (area.Width - menu.Width) / 2,
                                      area.Top + (area.Height - menu.Height) / 2);
        }

        private void CloseMenu() {
            // The menu is only hidden so it can be shown again; focus goes back to the game if its
            // window is known.
            if (menu != null) menu.Hide();
            if (window != IntPtr.Zero) Native.SetForegroundWindow(window);
        }

        private void EndGame() {
            if (menu != null) menu.Hide();
            // A local copy, since the field may change on the UI thread while this waits.
            Process p = game;
            if (p == null) return;
            try {
                if (!p.HasExited) {
                    // The window is asked to close first; after two and a half seconds
                    // the process is ended.
                    p.CloseMainWindow();
                    if (!p.WaitForExit(2500)) EndProcess(p);
                    // A further wait of up to five seconds after the kill; errors from a process
                    // already gone are swallowed.
                    p.WaitForExit(5000);
                }
            } catch (Exception) { }
        }

        // Ends the running copy and starts again with the new settings; the preparation of the
        // shaders and pipelines is kept, so it is quick.
        private void RestartGame() {
            // EndGame waits for the exit before BackToLauncher clears game and loading, so Play
            // passes its guard. The timer stops before it can report the exit, and with unchanged
            // switches Prepare skips translation.
            EndGame();
            BackToLauncher("");
            Play();
        }
    }
}
