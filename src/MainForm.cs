/*
 * Drives the launcher window: the user picks the game's executable, victory.exe is asked on a
 * thread-pool thread whether a title profile is loaded, and the form shows that state together
 * with a summary of the chosen settings. On Play, a profile check runs first; then a chain of
 * confirmation dialogs, then a background thread that fetches the Direct3D 12 runtime if needed,
 * translates shaders when the recorded state has changed, and precompiles pipelines. After that,
 * the game is started as another victory.exe process on the UI thread. While the game runs, the
 * form is hidden, a 40 ms timer watches for the game's window and its exit, and key lines in the
 * game's output open the in-game menu. The fields game, loading, tool, checking and cancelled are
 * shared between these stages and gate re-entry. On startup the order is CheckProfile, then
 * Settle, then Ready.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Foxhound
{
    /// <summary>
    /// One instance lives for the whole session: it hides while a game runs and comes back through
    /// BackToLauncher, and it closes for real only when quitting is set or no game is running.
    /// </summary>
    internal class MainForm : ScaledForm
    {
        /// <summary>
        /// FirstStart compares this with the stored settings_version to detect an update, and
        /// Settle writes it back once the recommended settings have been applied or offered.
        /// </summary>
        const string SettingsVersion = "2"; // what the recommended settings are: a new Foxhound with better ones asks once
        /// <summary>
        /// Shown by FirstStart when no game executable is stored or the stored one is gone, just
        /// before PickGame opens.
        /// </summary>
        const string Welcome = "Welcome to Foxhound.\n\nThree steps:\n"
            + "1. Choose the folder of your copy of the game (next).\n"
            + "2. Add the title profile: put profile.toml and bcpack-tables.bin beside "
            + "Foxhound.exe, or press \"Load title profile...\".\n"
            + "3. Press Play. The settings are chosen for this PC; the preset and "
            + "\"All settings\" change them.";
        /// <summary>
        /// Shown by the "What is this?" button, and by OpenHelp when neither MANUAL.txt nor
        /// README.txt can be opened.
        /// </summary>
        const string ProfileHelpText =
            "The title profile is two files supplied separately from Foxhound: "
            + "profile.toml and bcpack-tables.bin. They tell Foxhound what it needs to "
            + "know about the game: where its output size, upscaler and frame rate are set, "
            + "which of its shaders need fixes, and the table that unpacks its BCPack "
            + "textures.\n\n"
            + "To use them, do one of these:\n"
            + "- Put both files beside Foxhound.exe (or in a folder inside it, or beside "
            + "the game's .exe), then press Play or restart Foxhound.\n"
            + "- Or press \"Load title profile...\" and choose profile.toml (keep "
            + "bcpack-tables.bin beside it). They are checked against your game and copied "
            + "to Foxhound's own folder.\n\n"
            + "Without them the game still starts, but: no 1440p or ultrawide output (the "
            + "Series X profile runs at the game's own 4K output), no DLSS, FSR or frame "
            + "generation, no 40 or 60 fps, textures packed with BCPack show flat grey, lit "
            + "rooms and places flood with white glare (the light estimate needs the "
            + "profile), and some known shader faults are not fixed.";

        /// <summary>
        /// Key-value settings read with a default through Get; most handlers call Save right after
        /// they Set.
        /// </summary>
        readonly Store store;
        /// <summary>
        /// Detected once in the constructor and passed to Settings and Presets wherever options or
        /// recommended values depend on the graphics card.
        /// </summary>
        readonly Card card;
        /// <summary>
        /// Folder of Foxhound.exe: victory.exe is found here, tools run here, and the streamline
        /// and fidelityfx folders are looked for here.
        /// </summary>
        readonly string here;
        readonly TextBox gameBox;
        readonly Label gameNote, profileState, profileNote, summary, summaryWarn, status;
        /// <summary>
        /// The three numbered section headings; RefreshView colours the one for the step still to
        /// be done.
        /// </summary>
        readonly Label[] steps;
        readonly Button loadProfile, play;
        readonly ComboBox presetBox, displayBox;
        /// <summary>
        /// Runs only while a game process exists; Start starts it and BackToLauncher stops it.
        /// </summary>
        readonly System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer();

        /// <summary>
        /// Changes the profile button into "Install found profile"; cleared after a successful
        /// install or when the user declines it.
        /// </summary>
        string foundProfile; // a profile.toml sitting where Downloads or the desktop has it
        bool playWhenReady;  // --play or --prepare: play once the profile is checked
        bool filling;        // RefreshView is filling the combo boxes: not a choice

        /// <summary>
        /// Computed from the stored keys before Normalize fills in defaults, so it reflects choices
        /// saved by an earlier session only.
        /// </summary>
        readonly bool hadChoices;
        /// <summary>
        /// Set when the user changes the preset, the display or anything in All settings during
        /// this session; Settle uses it with hadChoices to choose between applying the recommended
        /// settings silently and asking.
        /// </summary>
        bool userChose;
        /// <summary>
        /// --prepare sets both flags: prepareOnly ends the app after the pipelines are warmed
        /// instead of starting the game, and it also skips the warning dialogs in PlayChecked.
        /// </summary>
        readonly bool playAtOnce, prepareOnly;
        LoadingForm loading;
        MenuForm menu;
        /// <summary>
        /// The running "victory.exe run" process. Non-null means a game is running; Play, Busy and
        /// the closing handler test it, and BackToLauncher disposes and clears it.
        /// </summary>
        Process game;
        /// <summary>
        /// The victory.exe helper that RunTool is running right now, kept so that LoadingForm's
        /// Skip and Cancel can kill it from the UI thread.
        /// </summary>
        Process tool;
        /// <summary>
        /// Written on the UI thread by Cancel and read by the prepare thread between its steps,
        /// hence volatile.
        /// </summary>
        volatile bool cancelled;
        /// <summary>
        /// The game's per-run log. The output handlers write to it from reader threads under a lock
        /// on the writer, and BackToLauncher takes the same lock to dispose it.
        /// </summary>
        StreamWriter log;
        string logPath = "";
        IntPtr window;     // the game's window, once it is up
        /// <summary>
        /// Set by the menu's Quit: Watch then exits the application when the game ends, and the
        /// closing handler no longer cancels the close.
        /// </summary>
        bool quitting;
        /// <summary>
        /// While true, Play and Install refuse to start, the Play button is disabled, and the
        /// profile row shows "Checking...".
        /// </summary>
        bool checking;     // a "victory.exe title-profile" run is underway

        /// <summary>The victory.exe (or its diagnostic build) beside the launcher.</summary>
        internal string Victory
        {
            // Chosen on every read, so switching the diagnostic setting takes effect at the next
            // check or start without a restart.
            get { return Path.Combine(here, Settings.Diag(store) ? "victory-diag.exe" : "victory.exe"); }
        }
        /// <summary>The folder Foxhound.exe is in.</summary>
        internal string Here { get { return here; } }
        /// <summary>A game is running or being readied.</summary>
        internal bool Busy { get { return game != null || loading != null; } }

        /// <summary>
        /// Does the work in this order: loads settings and detects the card, applies the
        /// command-line switches, looks for the SDK folders, normalizes and saves the settings, and
        /// then builds a fixed-coordinate layout. FirstStart waits until the form is shown.
        /// </summary>
        public MainForm(string[] args)
        {
            store = Store.Load();
            card = Card.Detect();
            here = Path.GetDirectoryName(Application.ExecutablePath);
            // No saved choices yet: a first run
            hadChoices = store.Has("resolution") || store.Has("dlss") || store.Has("fps")
                || store.Has("framegen") || store.Has("vram");
            // null means no --streamline was given; "" means it was given without a folder.
            // Directory.Exists("") is false, so that case is treated as invalid below.
            string streamline = null; bool invalidStreamline = false;
            for (int i = 0; i < args.Length; i++)
            {
                // --prepare implies --play, because preparing runs through the same Play path.
                if (args[i] == "--play") playAtOnce = true;
                else if (args[i] == "--prepare") { playAtOnce = true; prepareOnly = true; }
                else if (args[i] == "--game" && i + 1 < args.Length)
                {
                    // Accepts either the executable itself or a folder, which FindExecutable
                    // searches. If neither yields a file, the switch is ignored and the stored
                    // game is kept.
                    string g = args[++i];
                    string exe = File.Exists(g) ? g : Directory.Exists(g) ? Settings.FindExecutable(g) : null;
                    if (exe != null) { store.Set("game_exe", Path.GetFullPath(exe)); store.Save(); }
                }
                else if (args[i] == "--streamline" || args[i] == "--streamline-dir")
                    streamline = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
                        ? args[++i] : "";
            }
            // A null result from InterposerFolder, searched to depth 3, means the folder does not
            // hold the interposer.
            if (streamline != null)
            {
                // victory.exe refuses a wrong location: says so now, rather than when the game starts
                string got = Directory.Exists(streamline)
                    ? Settings.InterposerFolder(Path.GetFullPath(streamline), 3) : null;
                invalidStreamline = got == null;
                if (!invalidStreamline)
                {
                    // Only a folder that passed the check is stored, and the stored value is the
                    // inner folder InterposerFolder returned, not the path given on the command
                    // line.
                    store.Set("streamline_dir", got);
                    // DLSS was off only for want of a folder: it is turned on
                    if (store.Get("dlss", "off") == "off" && store.Get("dlss_off_no_folder", "") == "1")
                        store.Set("dlss", "balanced");
                    // Cleared so that turning DLSS off by hand later is not mistaken for a missing
                    // folder and switched back on.
                    store.Set("dlss_off_no_folder", "");
                    store.Save();
                }
            }

            // the SDK is shipped with the download: found beside Foxhound.exe like victory.exe is
            if (!invalidStreamline && !store.Has("dlss") && Settings.StreamlineDir(store).Length == 0)
                FindStreamline();
            // Searched on every start while no FidelityFX folder is stored; FindFidelityFx saves
            // the folder as soon as it finds one.
            if (Settings.FidelityFxDir(store).Length == 0) FindFidelityFx();

            // Runs after the switches and folder lookups have written their values, so the
            // normalized settings take them into account.
            Settings.Normalize(store, card);
            store.Save();

            Text = "Foxhound";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Back; AutoScaleMode = AutoScaleMode.None;

            Label intro = Theme.Label("Foxhound", Theme.Head, Theme.Text);
            intro.Location = new Point(28, 16);
            Label version = Theme.Label("version " + Application.ProductVersion, Theme.Small, Theme.Dim);
            version.AutoSize = false; version.TextAlign = ContentAlignment.TopRight;
            version.Location = new Point(448, 28); version.Size = new Size(220, 18);
            Label sub = Theme.Label("Runs Xbox Series games from a copy you own. "
                + "No game files are included.", Theme.Small, Theme.Dim);
            sub.Location = new Point(30, 54);
            Controls.AddRange(new Control[] { intro, version, sub });

            // y grows down the form section by section, and the final ClientSize is derived from
            // it, so inserting a control means shifting everything below it.
            steps = new Label[3];
            int y = 88;
            steps[0] = Theme.Section(this, "1   Game folder", 28, y, 640); y += 36;
            gameBox = new TextBox();
            gameBox.ReadOnly = true; gameBox.BackColor = Theme.Panel; gameBox.ForeColor = Theme.Text;
            gameBox.BorderStyle = BorderStyle.FixedSingle; gameBox.Font = Theme.Body; gameBox.TabStop = false;
            gameBox.Location = new Point(28, y + 1); gameBox.Width = 540;
            Button gameButton = Theme.Button("Change...");
            gameButton.Location = new Point(580, y - 1); gameButton.Size = new Size(88, 28);
            gameButton.Click += delegate { PickGame(); };
            y += 32;
            gameNote = Theme.Label("", Theme.Small, Theme.Dim);
            gameNote.AutoSize = false; gameNote.Location = new Point(28, y); gameNote.Size = new Size(640, 18);
            y += 30;
            Controls.AddRange(new Control[] { gameBox, gameButton, gameNote });

            steps[1] = Theme.Section(this, "2   Title profile", 28, y, 640); y += 36;
            profileState = Theme.Label("", Theme.Strong, Theme.Dim);
            profileState.AutoSize = false; profileState.Location = new Point(28, y + 3);
            profileState.Size = new Size(340, 24); profileState.AutoEllipsis = true;
            Button help = Theme.Button("What is this?");
            help.Location = new Point(378, y - 1); help.Size = new Size(118, 28);
            help.Click += delegate { MessageBox.Show(this, ProfileHelpText, "The title profile",
                MessageBoxButtons.OK, MessageBoxIcon.Information); };
            loadProfile = Theme.Button("Load title profile...");
            loadProfile.Location = new Point(504, y - 1); loadProfile.Size = new Size(164, 28);
            // One button with two roles: it installs a profile found in Downloads or on the
            // desktop if there is one, and otherwise opens the file dialog.
            loadProfile.Click += delegate { if (foundProfile != null) Install(foundProfile); else LoadProfile(); };
            y += 32;
            profileNote = Theme.Label("", Theme.Small, Theme.Dim);
            profileNote.AutoSize = false; profileNote.Location = new Point(28, y); profileNote.Size = new Size(640, 50);
            profileNote.AutoEllipsis = true; y += 58;
            Controls.AddRange(new Control[] { profileState, help, loadProfile, profileNote });

            steps[2] = Theme.Section(this, "3   Settings", 28, y, 640); y += 36;
            Label presetLabel = Theme.Label("Preset", Theme.Body, Theme.Text);
            presetLabel.Location = new Point(28, y + 5);
            // The extra "Custom" entry sits at index Presets.Keys.Length. RefreshView selects it
            // when the current settings match no preset, and choosing it opens All settings.
            presetBox = Combo(138, y, 310);
            presetBox.Items.AddRange(Presets.Names); presetBox.Items.Add("Custom (see All settings)");
            presetBox.SelectedIndexChanged += delegate { PickPreset(); };
            Button advanced = Theme.Button("All settings...");
            advanced.Location = new Point(508, y - 2); advanced.Size = new Size(160, 30);
            advanced.Click += delegate { OpenSettings(); };
            y += 34;
            Label displayLabel = Theme.Label("Display", Theme.Body, Theme.Text);
            displayLabel.Location = new Point(28, y + 5);
            displayBox = Combo(138, y, 310);
            // The display option is looked up once; Tag keeps it for RefreshView, which maps the
            // stored value back to an index.
            Opt display = Array.Find(Settings.Options(card), delegate(Opt x) { return x.Key == "display"; });
            displayBox.Items.AddRange(display.Names); displayBox.Tag = display;
            displayBox.SelectedIndexChanged += delegate
            {
                // Returns while RefreshView is assigning the index, so a programmatic selection
                // never writes to the store or sets userChose.
                if (filling || displayBox.SelectedIndex < 0) return;
                userChose = true;
                store.Set("display", display.Values[displayBox.SelectedIndex]); store.Save(); RefreshView();
            };
            y += 38;
            summary = Theme.Label("", Theme.Small, Theme.Dim);
            summary.AutoSize = false; summary.Location = new Point(28, y); summary.Size = new Size(640, 20); y += 20;
            summaryWarn = Theme.Label("", Theme.Small, Theme.Accent);
            summaryWarn.AutoSize = false;
            summaryWarn.Location = new Point(28, y); summaryWarn.Size = new Size(640, 34);
            summaryWarn.AutoEllipsis = true; y += 40;
            Controls.AddRange(new Control[] { presetLabel, presetBox, advanced, displayLabel, displayBox, summary, summaryWarn });

            play = Theme.Button("Play", true);
            play.Font = Theme.PlayFont; play.Location = new Point(28, y); play.Size = new Size(230, 46);
            play.Click += delegate { Play(); };
            Button controls = Theme.Button("Controls...");
            controls.Location = new Point(274, y + 6); controls.Width = 120;
            controls.Click += delegate { using (ControlsForm f = new ControlsForm(false)) f.ShowDialog(this); };
            Button logs = Theme.Button("Logs"); logs.Location = new Point(404, y + 6); logs.Width = 80;
            logs.Click += delegate
            {
                Directory.CreateDirectory(Store.LogDir);
                Process.Start("explorer.exe", "\"" + Store.LogDir + "\"");
            };
            Button helpButton = Theme.Button("Help"); helpButton.Location = new Point(494, y + 6); helpButton.Width = 80;
            helpButton.Click += delegate { OpenHelp(); };
            y += 56;
            status = Theme.Label("", Theme.Small, Theme.Accent);
            status.AutoSize = false; status.Location = new Point(28, y); status.Size = new Size(640, 36); y += 40;
            Controls.AddRange(new Control[] { play, controls, logs, helpButton, status });
            ClientSize = new Size(696, y + 6);
            // Enter on the form presses Play.
            AcceptButton = play;

            // Watch polls at this rate, first for the game's main window and then for its exit.
            watch.Interval = 40; watch.Tick += delegate { Watch(); };
            // FirstStart runs only after the form is visible, so its message boxes and folder
            // dialog have an owner on screen. With --play or --prepare, a bad --streamline goes to
            // stderr with exit code 1 and the window closes.
            Shown += delegate
            {
                if (!invalidStreamline) { FirstStart(); return; }
                status.Text = "--streamline needs the unpacked SDK folder or the folder containing sl.interposer.dll.";
                if (playAtOnce) { Console.Error.WriteLine(status.Text); Environment.ExitCode = 1; Close(); }
            };
            // Closing while a game runs only hides the launcher, which must keep watching the
            // game; the menu's Quit sets quitting so the close goes through.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                store.Save();
                if (game != null && !quitting) { e.Cancel = true; Hide(); }
            };

            RefreshView();
        }

        /// <summary>
        /// A drop-down list, so only listed entries can be chosen; both combo boxes are built here
        /// with the same theme.
        /// </summary>
        static ComboBox Combo(int x, int y, int width)
        {
            return new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
                BackColor = Theme.Panel, ForeColor = Theme.Text, Font = Theme.Body,
                Location = new Point(x, y), Width = width
            };
        }

        // ----- view -----

        void RefreshView()
        {
            // Held for the whole refresh, so the SelectedIndex assignments below do not reach
            // PickPreset or the display handler as user choices.
            filling = true;

            string chosen = store.Get("game_exe", "");
            // A stored path whose file has since been deleted counts as not chosen.
            bool found = chosen.Length > 0 && File.Exists(chosen);
            gameBox.Text = found ? Path.GetDirectoryName(chosen) : "(not chosen)";
            gameNote.Text = found ? "✓ Runs " + Path.GetFileName(chosen) + "."
                : "Choose the folder of your copy of the game (the folder with its .exe).";
            gameNote.ForeColor = found ? Theme.Good : Theme.Accent;

            ShowProfileRow();

            string preset = Presets.Current(store, card);
            int index = Array.IndexOf(Presets.Keys, preset);
            // A preset key not found in Presets.Keys gives -1, which maps to the trailing Custom
            // entry.
            presetBox.SelectedIndex = index < 0 ? Presets.Keys.Length : index;

            Opt display = (Opt)displayBox.Tag;
            // An unknown stored display value gives -1 from IndexOf, and Math.Max turns that into
            // the first entry.
            displayBox.SelectedIndex = Math.Max(0, Array.IndexOf(display.Values, store.Get("display", display.Otherwise)));

            summary.Text = Summary();
            // Warnings about choices that do not apply are shown only once a game exists and the
            // profile state has been checked.
            summaryWarn.Text = found && Settings.Profile.State != "unknown" ? Grouped(Settings.NotApplied(store, card)) : "";

            // Step 0 while no game is found, 1 while the profile is not loaded, 2 otherwise. For
            // example, with a game chosen and no profile, the "2 Title profile" heading is
            // highlighted.
            int current = !found ? 0 : !Settings.Profile.Loaded ? 1 : 2;
            for (int i = 0; i < steps.Length; i++) steps[i].ForeColor = i == current ? Theme.Accent : Theme.Text;
            // The only control disabled here; Play itself also returns while checking is set.
            play.Enabled = !checking;
            filling = false;
        }

        /// <summary>
        /// Fills the profile status label and note from Settings.Profile. When a profile is loaded,
        /// each problem adds a sentence to the note, and the source folder is always added last.
        /// </summary>
        void ShowProfileRow()
        {
            ProfileStatus profile = Settings.Profile;
            loadProfile.Text = foundProfile != null ? "Install found profile"
                : profile.Loaded ? "Load another..." : "Load title profile...";
            // While a check runs, only the state label changes; the note keeps its previous text
            // until the result arrives.
            if (checking) { profileState.Text = "Checking..."; profileState.ForeColor = Theme.Dim; return; }
            if (profile.Loaded)
            {
                profileState.Text = "✓ Loaded" + (profile.ExeDiffers ? ", for another copy of the game's .exe" : "");
                profileState.ForeColor = profile.ExeDiffers ? Theme.Accent : Theme.Good;
                List<string> notes = new List<string>();
                if (profile.ExeDiffers) notes.Add("Made for another copy of the game's .exe: "
                    + "its 1440p, DLSS/FSR and frame-rate patches are off; its shader fixes are used.");
                // The format is "missing:" followed by comma-separated names, and Substring(8)
                // drops that prefix. For example, "missing:pipelines,other" yields a pipelines
                // note and then "Its table file other is missing".
                if (profile.Tables.StartsWith("missing:"))
                {
                    List<string> gone = new List<string>(profile.Tables.Substring(8).Split(','));
                    if (gone.Remove("pipelines"))
                        notes.Add("No pipeline list (pipelines.bin missing or damaged): the first start "
                            + "prepares fewer pipelines ahead, so it stutters more at first. Unpack the "
                            + "profile's archive again and press \"Load title profile...\".");
                    if (gone.Count > 0)
                        notes.Add("Its table file " + string.Join(",", gone) + " is missing: put it beside the profile.");
                }
                if (profile.Bcpack == "missing")
                    notes.Add("No bcpack-tables.bin: BCPack textures show flat grey. Put it beside the profile.");
                // The older-profile note applies to 1440p only, and only when the profile sets the
                // output size without the canvas.
                if (profile.Output && !profile.Canvas && store.Get("resolution", "1440") == "1440")
                    notes.Add("An older profile: at 1440p it draws the HUD and menus larger than the "
                        + "console does. The profile handed out with this version keeps their size.");
                // One other copy reads "1 other copy was"; any other count reads, for example, "2
                // other copies were".
                if (profile.Others.Length > 0)
                    notes.Add(profile.Others.Length + " other cop" + (profile.Others.Length == 1 ? "y was" : "ies were")
                        + " found and not used: " + string.Join("; ", profile.Others) + ".");
                // Taken before the folder note is added, so a profile with no problems keeps the
                // dim colour.
                bool faulty = notes.Count > 0;
                notes.Add("From " + profile.Folder + ".");
                profileNote.Text = string.Join(" ", notes.ToArray());
                profileNote.ForeColor = faulty ? Theme.Accent : Theme.Dim;
            }
            else
            {
                profileNote.ForeColor = Theme.Dim;
                // The refused and error states are shown even when no game is chosen; otherwise a
                // missing game or an unchecked state reads "Not checked yet" before "Not loaded".
                if (profile.State == "refused")
                {
                    profileState.Text = "✗ Not used: " + profile.Why;
                    profileState.ForeColor = Theme.Accent;
                    profileNote.Text = "File: " + profile.File + ". Load a working copy of profile.toml.";
                }
                else if (profile.State == "error")
                {
                    profileState.Text = "? Could not be checked";
                    profileState.ForeColor = Theme.Accent;
                    profileNote.Text = profile.Why;
                }
                else if (profile.State == "unknown" || store.Get("game_exe", "").Length == 0)
                {
                    profileState.Text = "Not checked yet";
                    profileState.ForeColor = Theme.Dim;
                    profileNote.Text = "Choose the game folder first.";
                }
                else
                {
                    profileState.Text = "✗ Not loaded";
                    profileState.ForeColor = Theme.Accent;
                    profileNote.Text = foundProfile != null
                        ? "Found " + foundProfile + ": press \"Install found profile\"."
                        : "Without it: no 1440p, DLSS, FSR, frame generation or 40/60 fps; "
                          + "BCPack textures show flat grey; lit places flood with white glare. Put "
                          + "profile.toml and bcpack-tables.bin beside Foxhound.exe, or press Load."
                          + (profile.Bcpack == "ok"
                              ? " (A BCPack table file was found: textures are unpacked.)" : "");
                }
            }
        }

        // "foo: why" tells what the switch was set to and why it lapsed, twice over; group by why
        static string Grouped(List<string> lost)
        {
            if (lost.Count == 0) return "";
            List<string> order = new List<string>();
            Dictionary<string, List<string>> groups = new Dictionary<string, List<string>>();
            foreach (string line in lost)
            {
                int sep = line.IndexOf(": ", StringComparison.Ordinal);
                // An entry with no ": " (or one starting with it) falls into the group with an
                // empty reason and is listed without a colon.
                string name = sep > 0 ? line.Substring(0, sep) : line;
                string why = sep > 0 ? Settings.Short(line.Substring(sep + 2)) : "";
                if (!groups.ContainsKey(why)) { groups[why] = new List<string>(); order.Add(why); }
                groups[why].Add(name);
            }
            List<string> pieces = new List<string>();
            foreach (string why in order)
            {
                List<string> names = groups[why];
                // Three names read "x, y and z"; two read "x and y".
                string list = names.Count == 1 ? names[0]
                    : string.Join(", ", names.GetRange(0, names.Count - 1).ToArray()) + " and " + names[names.Count - 1];
                pieces.Add(why.Length > 0 ? list + ": " + why : list);
            }
            return "Not applied now: " + string.Join("; ", pieces.ToArray()) + ".";
        }

        /// <summary>
        /// Builds the one-line settings summary under the combo boxes: output, upscaler, frame
        /// generation and frame rate, joined by middle dots.
        /// </summary>
        string Summary()
        {
            Opt[] options = Settings.Options(card);
            // Maps an option key to the short display name of its stored value, using the option's
            // Otherwise value when nothing is stored.
            Func<string, string> word = delegate(string key)
            {
                Opt o = Array.Find(options, delegate(Opt x) { return x.Key == key; });
                return Settings.Short(o.NameOf(store.Get(key, o.Otherwise)));
            };
            ProfileStatus profile = Settings.Profile;
            string output = store.Get("resolution", "1440");
            // Output 1080 reads as the Series S profile. 1440 or 3440 without a profile that sets
            // the output falls back to the game's own 4K output, and any other value reads as 4K.
            string saysOutput = output == "1080" ? "Series S profile (1080p class)"
                : (output == "1440" || output == "3440")
                  && !profile.Output ? "Series X profile at the game's own 4K output"
                : output == "1440" ? "Series X profile, 1440p"
                : output == "3440" ? "Series X profile, 3440x1440" : "Series X profile, 4K";
            string saysUpscaler = Settings.DlssOn(store, card) ? "DLSS " + word.Invoke("dlss")
                : Settings.FsrOn(store, card) ? "FSR " + word.Invoke("fsr_mode") : "no upscaler";
            string framegen = store.Get("framegen", "0");
            // Frame generation reads as off when it is "0" or when ValueWhy gives a reason the
            // chosen value cannot be used.
            string saysFramegen = framegen == "0" || Settings.ValueWhy(store, card, "framegen", framegen) != null
                ? "no frame generation" : framegen == "lossless"
                    ? "set up for Lossless Scaling" : "frame generation " + word.Invoke("framegen");
            // Without a profile that patches the frame rate, the summary says 30 fps whatever fps
            // is stored.
            string saysRate = profile.FrameRate ? word.Invoke("fps") : "30 fps";
            return saysOutput + "  ·  " + saysUpscaler + "  ·  " + saysFramegen + "  ·  " + saysRate;
        }

        void PickPreset()
        {
            // Returns for programmatic selections during RefreshView and for a cleared selection.
            if (filling || presetBox.SelectedIndex < 0) return;
            // The Custom entry applies nothing; it opens All settings, and the RefreshView that
            // follows selects whatever the settings now match.
            if (presetBox.SelectedIndex >= Presets.Keys.Length) { OpenSettings(); return; }
            userChose = true;
            string key = Presets.Keys[presetBox.SelectedIndex];
            // Apply returns the names of the settings it changed; they are listed in the status
            // text after the preset's description.
            List<string> changed = Presets.Apply(key, store, card);
            status.Text = Presets.Names[presetBox.SelectedIndex] + ": " + Presets.Texts[presetBox.SelectedIndex]
                + (changed.Count > 0 ? " Changed: " + string.Join(", ", changed.ToArray()) + "." : "");
            RefreshView();
        }

        void OpenSettings()
        {
            // Remembered before the dialog opens, so the profile is checked again only when this
            // value actually changed.
            string arguments = store.Get("extra", "");
            using (SettingsForm form = new SettingsForm(this, store, card))
            {
                // Changed refreshes the main view live while the dialog stays open.
                form.Changed += delegate { userChose = true; RefreshView(); };
                form.ShowDialog(this);
            }
            RefreshView();
            if (store.Get("extra", "") != arguments) CheckProfile(null); // changed: the profile is checked again
        }

        /// <summary>
        /// Opens the first of MANUAL.txt or README.txt that exists and that the shell can open; if
        /// opening one throws, the next is tried, and the profile help box is the fallback.
        /// </summary>
        void OpenHelp()
        {
            foreach (string name in new string[] { "MANUAL.txt", "README.txt" })
            {
                string path = Path.Combine(here, name);
                if (File.Exists(path))
                {
                    try { Process.Start(path); }
                    catch (Exception) { continue; }
                    return;
                }
            }
            MessageBox.Show(this, ProfileHelpText, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ----- title profile -----

        // asks victory.exe about the title profile, off the UI thread
        void CheckProfile(Action then)
        {
            string exe = store.Get("game_exe", "");
            if (exe.Length == 0 || !File.Exists(exe) || !File.Exists(Victory))
            {
                Settings.Profile = new ProfileStatus();
                RefreshView();
                if (then != null) then();
                return;
            }
            checking = true;
            RefreshView();
            string tool = Victory, declined = store.Get("profile_declined", "");
            Dictionary<string, string> env = Settings.ProfileEnvironment(store, here);
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The single answer string, whether a PROFILE line, an error line or an exception
                // message, is parsed into a ProfileStatus.
                ProfileStatus status = ProfileStatus.Parse(AskVictory(
                    tool, "title-profile status \"" + exe + "\"", env));
                // a copy in Downloads or on the desktop is looked for only when none is loaded
                string found = status.Loaded ? null : FindProfileElsewhere(declined);
                Ui(delegate
                {
                    checking = false;
                    Settings.Profile = status;
                    foundProfile = found;
                    RefreshView();
                    if (then != null) then();
                });
            });
        }

        /// <summary>A profile.toml sitting in Downloads or on the desktop, the newest one.</summary>
        static string FindProfileElsewhere(string declined)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string best = null; DateTime bestOf = DateTime.MinValue;
            foreach (string root in new string[] { Path.Combine(home, "Downloads"),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) })
            {
                List<string> folders = new List<string>();
                try
                {
                    if (!Directory.Exists(root)) continue;
                    folders.Add(root);
                    folders.AddRange(Directory.GetDirectories(root));
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                foreach (string folder in folders)
                {
                    try
                    {
                        foreach (string file in Directory.GetFiles(folder, "profile*.toml"))
                        {
                            DateTime of = File.GetLastWriteTimeUtc(file);
                            // Strictly newer only, so on equal write times the file found first is
                            // kept.
                            if (of > bestOf && !string.Equals(file, declined, StringComparison.OrdinalIgnoreCase))
                                { bestOf = of; best = file; }
                        }
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            return best;
        }

        /// <summary>
        /// Asks about foundProfile: Yes installs it, No stores its path as declined, so
        /// FindProfileElsewhere passes it over from then on.
        /// </summary>
        void OfferFoundProfile()
        {
            string found = foundProfile;
            if (found == null) return;
            if (MessageBox.Show(this, "A title profile was found:\n" + found
                    + "\n\nInstall it for this game? It is checked against the game, then copied with "
                    + "its table file (bcpack-tables.bin beside it) to Foxhound's own folder.",
                    "Foxhound", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Install(found);
            else
            {
                // answered "no": ask about this copy once, not at every start (a new or
                // changed copy asks again)
                store.Set("profile_declined", found); store.Save();
                foundProfile = null; RefreshView();
            }
        }

        /// <summary>
        /// Needs a chosen game, since the install is checked against it. The dialog opens in
        /// Downloads when that folder exists, and cancelling leaves everything unchanged.
        /// </summary>
        void LoadProfile()
        {
            string exe = store.Get("game_exe", "");
            if (exe.Length == 0 || !File.Exists(exe)) { status.Text = "Choose the game folder first."; return; }
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Title profile: profile.toml (keep bcpack-tables.bin beside it)";
                dialog.Filter = "Title profile (profile*.toml)|profile*.toml|All TOML files (*.toml)|*.toml|Its table file (*.bin)|*.bin";
                string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (Directory.Exists(downloads)) dialog.InitialDirectory = downloads;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Install(dialog.FileName);
            }
        }

        // Proves the file is this game's profile, copies it and its table file (victory.exe does
        // both), then uses what victory.exe reports.
        void Install(string file)
        {
            string exe = store.Get("game_exe", "");
            if (exe.Length == 0 || !File.Exists(exe)) { status.Text = "Choose the game folder first."; return; }
            // Returns silently while a check or install is underway, because victory.exe is asked
            // one job at a time.
            if (checking) return;
            // Captured before the install, so the recommended settings are offered only when the
            // profile goes from not loaded to loaded.
            bool was = Settings.Profile.Loaded;
            string tool = Victory;
            Dictionary<string, string> env = Settings.ProfileEnvironment(store, here);
            checking = true;
            status.Text = "Installing the title profile...";
            RefreshView();
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Runs on a pool thread like CheckProfile; victory.exe both checks and copies the
                // file.
                ProfileStatus status = ProfileStatus.Parse(AskVictory(
                    tool, "title-profile install \"" + file + "\" \"" + exe + "\"", env));
                Ui(delegate
                {
                    checking = false;
                    if (status.Loaded)
                    {
                        foundProfile = null;
                        this.status.Text = "Title profile installed.";
                    }
                    else
                    {
                        this.status.Text = "The title profile was not installed: "
                            + (status.Why.Length > 0 ? status.Why : "it is not found where it was copied") + ".";
                    }
                    // a machine that had no profile yet: the recommended settings are offered,
                    // the dialog asks, does not apply
                    CheckProfile(delegate { if (!was && Settings.Profile.Loaded) AfterProfileLoaded(); });
                });
            });
        }

        /// <summary>
        /// Marks the settings as recommended for a loaded profile before asking, so Settle does not
        /// ask again for the same arrival; the dialog's answer only changes the status text.
        /// </summary>
        void AfterProfileLoaded()
        {
            store.Set("recommended_for", "profile");
            store.Save();
            if (Recommended.Ask(this, store, card, true,
                "The title profile is loaded: 1440p, DLSS and the other choices that need it can be used now."))
                status.Text = "Title profile loaded; the recommended settings are set.";
            else
                status.Text = "Title profile loaded.";
            RefreshView();
        }

        // ----- asking victory.exe -----

        static string AskVictory(string victory, string arguments, Dictionary<string, string> env)
        {
            try
            {
                using (Process p = new Process())
                {
                    p.StartInfo = Info(victory, arguments, Path.GetDirectoryName(victory), env);
                    // The two read handlers run on separate threads, so the first-match checks and
                    // the final read share this lock.
                    object gate = new object();
                    string tagged = null, error = null;
                    // the tagged line and the errors are read here; everything is read too, or
                    // the pipe fills and the command blocks on its own output
                    p.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
                    { if (e.Data != null) lock (gate) { if (tagged == null && e.Data.StartsWith("PROFILE ", StringComparison.Ordinal)) tagged = e.Data.Trim(); } };
                    p.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                    { if (e.Data != null) lock (gate) { if (error == null && e.Data.TrimStart().StartsWith("Error", StringComparison.OrdinalIgnoreCase)) error = e.Data.Trim(); } };
                    p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                    // On timeout the process is killed, and the caller gets a plain sentence to
                    // show as the reason.
                    if (!p.WaitForExit(60000)) { EndProcess(p); return "victory.exe did not answer within a minute"; }
                    // After the timed wait has succeeded, the untimed overload also waits for the
                    // asynchronous readers to reach end of stream, so no late line is missed.
                    p.WaitForExit();
                    lock (gate) { return tagged ?? error ?? "victory.exe gave no answer (exit code " + p.ExitCode + ")"; }
                }
            }
            catch (Exception e) { return e.Message; }
        }

        // ----- first run and every run -----

        void FirstStart()
        {
            if (!File.Exists(Victory))
            {
                status.Text = "victory.exe is not beside this launcher. Keep the files of the release together.";
                return;
            }
            // a settings version older than this Foxhound's is an update, not a first run
            bool upgraded = store.Has("recommended_asked") && store.Get("settings_version", "") != SettingsVersion;
            // The default "balanced" keeps a missing dlss key from counting as off. The flag lets
            // a later --streamline or SDK folder turn DLSS back on.
            if (upgraded && store.Get("dlss", "balanced") == "off"
                && Settings.StreamlineDir(store).Length == 0)
                store.Set("dlss_off_no_folder", "1");
            // Copied so that Ready starts the game once, after the profile check, and not before.
            playWhenReady = playAtOnce;

            string game = store.Get("game_exe", "");
            if (game.Length == 0 || !File.Exists(game))
            {
                MessageBox.Show(this, Welcome, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                PickGame();
                // PickGame runs its own check, Settle and Ready chain once a game is chosen.
                return;
            }
            if (store.Get("shortcut_made", "0") != "1")
            {
                if (MakeShortcut(here)) status.Text = "A shortcut to this launcher was put on the desktop.";
                // Set even when MakeShortcut fails, so the shortcut is attempted only once.
                store.Set("shortcut_made", "1");
            }
            store.Save();

            CheckProfile(delegate { Settle(upgraded); Ready(); });
        }

        // The recommended settings: the first time, a new Foxhound that has better ones, and
        // once more when the title profile arrives afterwards (1440p, DLSS and the frame-rate
        // choice only work with it). The choices under them are the user's.
        void Settle(bool upgraded)
        {
            if (!File.Exists(store.Get("game_exe", "")))
            {
                RefreshView();
                return;
            }
            string reason = null;
            // On the first run, settings are applied silently only when none were saved earlier
            // and none were chosen this session; otherwise the user is asked.
            if (store.Get("recommended_asked", "0") != "1")
            {
                if (!hadChoices && !userChose)
                {
                    Presets.Apply("recommended", store, card);
                    status.Text = "Settings were chosen for this PC (Recommended). The preset and "
                        + "\"All settings\" change them.";
                }
                else
                    reason = "These are the recommended settings for this PC; your settings stay unless you agree.";
            }
            else if (upgraded)
                reason = "Foxhound was updated. These are the recommended settings for this PC now; "
                    + "your settings stay unless you agree.";
            else if (store.Get("recommended_for", "") == "no-profile" && Settings.Profile.Loaded)
                reason = "The title profile is loaded now: 1440p, DLSS and the other choices that need it can be used.";
            if (reason != null)
            {
                if (playAtOnce) { RefreshView(); return; }   // an automated run keeps its settings: the dialog would wait on screen
                if (Recommended.Ask(this, store, card, true, reason))
                    status.Text = "The recommended settings are set.";
            }
            // Written on every path through Settle except the two early returns, so each reason
            // leads to at most one dialog.
            store.Set("recommended_asked", "1");
            // "no-profile" is what later lets the profile's arrival trigger one more offer.
            store.Set("recommended_for", Settings.Profile.Loaded ? "profile" : "no-profile");
            store.Set("settings_version", SettingsVersion);
            store.Save();
            RefreshView();
        }

        // after the profile check: offer a found profile, then play if asked to
        void Ready()
        {
            if (!playAtOnce && foundProfile != null) OfferFoundProfile();
            if (playWhenReady && File.Exists(store.Get("game_exe", "")))
            {
                // Cleared before Play, so later Ready calls, such as after PickGame, do not start
                // the game a second time.
                playWhenReady = false;
                Play();
            }
        }

        // ----- the general switches -----

        void PickGame()
        {
            string current = store.Get("game_exe", "");
            while (true)
            {
                string start = current.Length > 0 ? Path.GetDirectoryName(current) : "";
                string chosen = FolderForm.Ask(this, "The folder of your copy of the game "
                    + "(the folder with its .exe).", start, false);
                // A null result means the folder dialog was cancelled; the stored game is kept.
                if (chosen == null) { RefreshView(); return; }
                string exe = File.Exists(chosen) ? Path.GetFullPath(chosen)
                    : Directory.Exists(chosen) ? Settings.FindExecutable(chosen) : null;
                if (exe != null)
                {
                    store.Set("game_exe", exe);
                    if (store.Get("shortcut_made", "0") != "1")
                    {
                        if (MakeShortcut(here)) status.Text = "A shortcut to this launcher was put on the desktop.";
                        store.Set("shortcut_made", "1");
                    }
                    store.Save();
                    CheckProfile(delegate { Settle(false); Ready(); });
                    return;
                }
                if (MessageBox.Show(this, "No executable was found in\n" + chosen + "\n(nor one folder below). Choose another folder?",
                        Text, MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation) != DialogResult.Retry)
                { RefreshView(); return; }
            }
        }

        // VICTORY_STREAMLINE_DIR beats the folder that comes with the download
        void FindStreamline()
        {
            // The first folder in which InterposerFolder finds something at depth 3 wins. Nothing
            // is saved here, because the constructor saves after Normalize.
            foreach (string folder in new string[] { Environment.GetEnvironmentVariable("VICTORY_STREAMLINE_DIR") ?? "",
                    Path.Combine(here, "streamline") })
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                string inner = Settings.InterposerFolder(folder, 3);
                if (inner != null) { store.Set("streamline_dir", inner); return; }
            }
            // With no folder and no dlss choice, DLSS is turned off and flagged, so finding a
            // folder later switches it on again.
            if (!store.Has("dlss"))
            {
                store.Set("dlss", "off");
                store.Set("dlss_off_no_folder", "1");
            }
        }

        /// <summary>
        /// Same search order as FindStreamline, but a folder is accepted only when FfxProblem
        /// reports nothing, and it is saved at once.
        /// </summary>
        void FindFidelityFx()
        {
            foreach (string folder in new string[] { Environment.GetEnvironmentVariable("VICTORY_FIDELITYFX_DIR") ?? "",
                    Path.Combine(here, "fidelityfx") })
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                string inner = Settings.FfxFolder(folder, 4);
                if (inner != null && Settings.FfxProblem(inner) == null)
                {
                    store.Set("fidelityfx_dir", inner);
                    store.Save();
                    break;
                }
            }
        }

        /// <summary>
        /// Writes Foxhound.lnk on the desktop through the shell link COM object, pointing at this
        /// executable with its folder as the working directory; any failure returns false.
        /// </summary>
        internal static bool MakeShortcut(string here)
        {
            try
            {
                string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Foxhound.lnk");
                IShellLinkW shortcut = (IShellLinkW)new ShellLinkObject();
                shortcut.SetPath(Application.ExecutablePath);
                shortcut.SetWorkingDirectory(here);
                shortcut.SetDescription("Foxhound launcher");
                ((IPersistFile)shortcut).Save(link, false);
                return true;
            }
            catch (Exception) { return false; }
        }

        // ----- the game -----

        void Play()
        {
            if (game != null || loading != null || checking) return;
            store.Save();
            if (!File.Exists(Victory)) { status.Text = "victory.exe is not beside this launcher."; return; }
            string chosen = store.Get("game_exe", "");
            if (chosen.Length == 0 || !File.Exists(chosen)) { PickGame(); return; }
            // Set before the asynchronous check, so the click has visible feedback at once.
            status.Text = "Checking the title profile...";   // the click answers now; the disk is read after
            CheckProfile(delegate { PlayChecked(chosen); });
        }

        /// <summary>
        /// Runs after the profile check. The guard is repeated because the check was asynchronous.
        /// A chain of dialogs follows, any of which can stop here with the launcher still shown;
        /// only after all of them does the loading window replace the launcher and the prepare
        /// thread start.
        /// </summary>
        void PlayChecked(string exe)
        {
            if (game != null || loading != null) return;
            status.Text = "";
            List<string> lost = Settings.NotApplied(store, card);
            if (lost.Count > 0 && !prepareOnly)
            {
                ProfileStatus profile = Settings.Profile;
                // Example key: "<state> other-exe|a: why|b: why". Any change in the profile state,
                // the executable match or the list of lapsed choices produces a new key, so the
                // dialog comes back.
                string key = profile.State + (profile.ExeDiffers ? " other-exe" : "") + "|" + string.Join("|", lost.ToArray());
                if (store.Get("not_applied_ok", "") != key)
                {
                    bool load = !profile.Loaded || profile.ExeDiffers;   // the button only installs a matching copy
                    string text = "These choices do not apply now:\n\n- " + string.Join("\n- ", lost.ToArray()) + "\n\n"
                        + (!profile.Loaded
                            ? "Without the title profile, textures packed with BCPack also show "
                              + "flat grey, lit rooms and places flood with white glare (the light "
                              + "estimate needs the profile), and some known shader faults are not "
                              + "fixed.\n\n"
                            : profile.ExeDiffers
                                ? "The title profile was made for another copy of the game's .exe "
                                  + "(changed, or another version): its patches are off.\n\n"
                                : "") + "Your choices are kept and apply once their need is met.";
                    string[] answers = load
                        ? new string[] { "Load title profile...", "Play without them", "Cancel" }
                        : new string[] { "Play without them", "Cancel" };
                    bool again;
                    int picked = ChoiceForm.Ask(this, Text, text, answers,
                        "Don't ask again while this stays the same", out again);
                    // Closing the dialog without a choice gives a negative index, which counts as
                    // Cancel.
                    string answer = picked < 0 ? "Cancel" : answers[picked];
                    if (answer == "Cancel") return;
                    // Loading a profile ends this Play; the user presses Play again once it is
                    // installed.
                    if (answer == "Load title profile...") { LoadProfile(); return; }
                    // The answer is remembered only when the user plays without the choices.
                    if (again) { store.Set("not_applied_ok", key); store.Save(); }
                }
            }
            string cpu = CpuCheck.Warning();
            if (cpu != null && !prepareOnly
                && store.Get("cpu_ok", "") != "1")
            {
                if (MessageBox.Show(this, cpu, Text, MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
                store.Set("cpu_ok", "1");   // answered yes: not asked again
                store.Save();
            }
            // Unlike the CPU warning, the memory warning has no stored answer and is asked at
            // every start.
            string memory = MemoryCheck.Warning();
            if (memory != null && !prepareOnly && MessageBox.Show(this, memory, Text, MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            // Windows 10's own Direct3D 12 runtime refuses the root signatures the game's translated
            // shaders need. The fix is the runtime Microsoft ships for exactly this (the D3D12
            // Agility SDK's D3D12Core.dll). Foxhound downloads it once, asked: Microsoft's files,
            // signature-checked, kept beside victory.exe, never into the game's folder.
            string away = D3d12Check.Away(here);
            if (away != null)
            {
                MessageBox.Show(this, away, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                status.Text = "victory.exe is not beside Foxhound.exe.";
                return;
            }
            // Decided here on the UI thread, where the user is asked; the download itself happens
            // on the prepare thread.
            bool fetchD3d12 = D3d12Check.Missing(here, store);
            if (fetchD3d12 && MessageBox.Show(this, D3d12Check.Question,
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                status.Text = "On Windows 10 the game needs Microsoft's Direct3D 12 runtime beside victory.exe.";
                return;
            }
            Dictionary<string, string> env = Settings.GameEnvironment(store, card, here);
            // Added for the game only; Start leaves it out of the switches it logs.
            env["VICTORY_GAME_DIR"] = Path.GetDirectoryName(exe);
            string console = Settings.SeriesS(store) ? "series-s" : "series-x";

            cancelled = false;
            loading = new LoadingForm();
            // Skip kills only the current tool, which during warm lets Prepare go on to start the
            // game. Cancel also sets cancelled, which Prepare checks after each step.
            loading.Skipped += delegate { EndProcess(tool); };
            loading.Cancelled += delegate { cancelled = true; EndProcess(tool); EndProcess(game); };
            loading.Show();
            Hide();
            string victory = Victory;
            // A snapshot, so a later profile check cannot change what this start records or
            // reports.
            ProfileStatus checkedProfile = Settings.Profile;
            // A background thread, so it does not keep the process alive once the application
            // exits.
            new Thread(delegate() { Prepare(victory, exe, console, env, fetchD3d12, checkedProfile); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Posts a to the UI thread without waiting. With no window handle, the call is dropped; if
        /// the handle is destroyed during the call, the exception is swallowed.
        /// </summary>
        void Ui(Action a)
        {
            try { if (IsHandleCreated) BeginInvoke(a); }
            catch (InvalidOperationException) { } // closed while we were working
        }

        /// <summary>
        /// Forwards progress to the loading window when one is still open; Prepare calls it from
        /// its thread.
        /// </summary>
        void Stage(string stage, string detail, int done, int total)
        {
            Ui(delegate { if (loading != null) loading.ShowStage(stage, detail, done, total); });
        }

        /// <summary>
        /// In a --prepare run, the failure becomes the process exit code and the app exits;
        /// otherwise the launcher returns with the message.
        /// </summary>
        void PrepareFailed(string message, int code)
        {
            Ui(delegate
            {
                if (prepareOnly) { Environment.ExitCode = code; Application.Exit(); return; }
                BackToLauncher(message);
            });
        }

        // what the prepared shaders were made with, as far as the title profile goes
        static string ProfileStamp(ProfileStatus profile)
        {
            // no profile found: prepared.txt must not promise one was there when the game began
            if (!profile.Loaded || !File.Exists(profile.File)) return "no-profile";
            try
            {
                using (SHA256 sha = SHA256.Create())
                    return "profile " + BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(profile.File))).Replace("-", "");
            }
            catch (Exception) { return "profile " + profile.File + " " + File.GetLastWriteTimeUtc(profile.File).Ticks; }
        }

        /// <summary>
        /// Runs on its own thread: optional runtime fetch, shader translation when the state
        /// changed, pipeline warm, then either exit (--prepare) or Start on the UI thread. Any
        /// exception ends in PrepareFailed.
        /// </summary>
        void Prepare(string victory, string exe, string console, Dictionary<string, string> env,
            bool fetchD3d12, ProfileStatus profile)
        {
            try
            {
                Directory.CreateDirectory(Store.LogDir);
                if (fetchD3d12)
                {
                    Stage("Fetching Microsoft's Direct3D 12 runtime", "Windows 10 needs it: about 20 MB from nuget.org, once.", -1, 0);
                    int fetched = RunTool("get-d3d12", env, Path.Combine(Store.LogDir, "get-d3d12.log"), delegate { });
                    if (cancelled) { PrepareFailed("Cancelled.", 1); return; }
                    // Failure is a nonzero exit or a runtime still missing afterwards. An exit
                    // code of 0 with the file missing is reported as 1, so a --prepare run still
                    // exits nonzero.
                    if (fetched != 0 || D3d12Check.Missing(here, null))
                    { PrepareFailed("Microsoft's Direct3D 12 runtime could not be fetched (see get-d3d12.log under Logs).", fetched == 0 ? 1 : fetched); return; }
                }

                // A case-insensitive copy. The wave setting and VICTORY_TITLE_EXE reach only the
                // shaders and warm runs, because Start gets the original env.
                Dictionary<string, string> work = new Dictionary<string, string>(env, StringComparer.OrdinalIgnoreCase);
                if (!card.Amd) work["VICTORY_HOST_WAVE"] = "32";
                work["VICTORY_TITLE_EXE"] = exe;

                FileInfo build = new FileInfo(victory);
                List<string> switches = new List<string>();
                foreach (KeyValuePair<string, string> pair in work)
                    if (Array.IndexOf(Settings.NotOfShaders, pair.Key.ToUpperInvariant()) < 0) switches.Add(pair.Key + "=" + pair.Value);
                // Sorted so that the dictionary's order cannot change the state string from one
                // start to the next.
                switches.Sort(StringComparer.Ordinal);
                // Example state: "5242880 <ticks> D:\Game no-profile A=1 B=2". A different
                // victory.exe build, game folder, profile or relevant switch changes it.
                string state = build.Length + " " + build.LastWriteTimeUtc.Ticks + " " + Path.GetDirectoryName(exe) + " "
                    + ProfileStamp(profile) + " " + string.Join(" ", switches.ToArray());
                string marker = Path.Combine(Store.Dir, "prepared.txt");
                string seen = File.Exists(marker) ? File.ReadAllText(marker) : "";
                string prepareLog = Path.Combine(Store.LogDir, "prepare.log");
                // Emptied at every start; the shaders and warm runs both append to it.
                File.WriteAllText(prepareLog, "");
                DateTime began = DateTime.Now;

                if (seen != state)
                {
                    // the shaders are translated again whenever the recorded state differs
                    int total = 0; int.TryParse(store.Get("shader_total", "0"), out total);
                    // When no count has been recorded yet, this fixed figure is the progress total
                    // instead.
                    if (total == 0) total = 25758;
                    int last = 0;
                    Stage("Translating the game's shaders", "Once per version of Foxhound, title profile and set of switches: a few minutes.", -1, 0);
                    int code = RunTool("shaders \"" + Path.GetDirectoryName(exe) + "\"", work, prepareLog, delegate(string line)
                    {
                        // Only "N shaders in the cache" progress lines count; last keeps the
                        // latest N, which becomes the next start's total.
                        Match m = Regex.Match(line, "^(\\d+) shaders in the cache");
                        if (!m.Success) return;
                        last = int.Parse(m.Groups[1].Value);
                        Stage("Translating the game's shaders", string.Format("{0:N0} shaders done, {1:0} s. Once per version of Foxhound, title profile and set of switches.", last, (DateTime.Now - began).TotalSeconds), last, total);
                    });
                    if (cancelled) { PrepareFailed("Cancelled.", 1); return; }
                    if (code != 0) { PrepareFailed("The shaders could not be translated (see prepare.log under Logs). Is the game folder right?", code); return; }
                    // Written only after a successful translation, so a failed or cancelled run
                    // translates again next time.
                    File.WriteAllText(marker, state);
                    if (last > 0)
                    {
                        int size = last;
                        // The store is written through Ui, on the UI thread, as elsewhere.
                        Ui(delegate { store.Set("shader_total", size.ToString()); store.Save(); });
                    }
                }

                // the pipelines are compiled ahead; "Skip" starts the game before they are done
                began = DateTime.Now;
                Stage("Compiling pipelines", "Seconds when they were compiled before; the first time, and after an update of Foxhound or of the graphics driver, much longer.", -1, 0);
                int known = -1;
                // Skip is offered only while the pipelines are compiled, since only then can the
                // game start without waiting.
                Ui(delegate { if (loading != null) loading.CanSkip(true); });
                int warmed = RunTool("warm", work, prepareLog, delegate(string line)
                {
                    // known stays -1 when the tool never prints this line; only an explicit 0
                    // chooses the first-run text below.
                    Match k = Regex.Match(line, "^(\\d+) pipelines known");
                    if (k.Success) known = int.Parse(k.Groups[1].Value);
                    Match m = Regex.Match(line, "^(\\d+) of (\\d+), ");
                    if (!m.Success) return;
                    int pipelines = int.Parse(m.Groups[1].Value);
                    int total = int.Parse(m.Groups[2].Value);
                    double elapsed = (DateTime.Now - began).TotalSeconds;
                    // Linear estimate from the rate so far. Example: 100 of 1000 after 20 s gives
                    // 20 × 900 / 100 = 180 s, which reads "about 3 minutes left".
                    double left = pipelines > 0 ? elapsed * (total - pipelines) / pipelines : 0;
                    string when = left >= 90 ? string.Format("about {0:0} minutes left", left / 60)
                        : string.Format("about {0:0} s left", left);
                    // a long wait says why, and that it can be skipped
                    string how = left >= 600 ? " The graphics driver is compiling them anew (the first time, "
                        + "or after an update), those the game draws first first. \"Skip\" starts the game now: "
                        + "the rest are compiled while you play, and until then some things it draws are missing "
                        + "and the frame rate is lower." : "";
                    Stage("Compiling pipelines", string.Format("{0:N0} of {1:N0}, {2}.", pipelines, total, when) + how, pipelines, total);
                });
                Ui(delegate { if (loading != null) loading.CanSkip(false); });
                if (cancelled) { PrepareFailed("Cancelled.", 1); return; }

                // In a --prepare run, a failed warm sets the exit code; a successful one closes
                // the loading window and exits the application.
                if (prepareOnly)
                {
                    if (warmed != 0) { PrepareFailed("Pipeline preparation did not finish (see prepare.log under Logs).", warmed); return; }
                    Ui(delegate
                    {
                        if (loading != null) { loading.Close(); loading = null; }
                        Application.Exit();
                    });
                    return;
                }
                Stage("Starting the game", known == 0 ? "First run on this PC: each scene compiles its pipelines the first time it is shown. Until they are made, some objects and effects are missing and the frame rate is low (the frame-rate counter says how many are being made). This is remembered: the next start compiles them here, ahead. (A title profile that lists the game's pipelines has them compiled ahead of the first start.) F1 while playing: settings." : "The window appears in about half a minute. F1 while playing: settings, restart, quit.", -1, 0);
                // Back on the UI thread with the original env; the game's own output then goes to
                // its log.
                Ui(delegate { Start(victory, exe, console, env, profile); });
            }
            catch (Exception e) { PrepareFailed("Could not prepare: " + e.Message, 1); }
        }

        /// <summary>
        /// Hidden window and UTF-8 redirected output. Every VICTORY_ variable inherited from the
        /// launcher's environment is removed first, so the child sees only those in env; for
        /// example, an inherited VICTORY_X=1 is dropped unless env sets it.
        /// </summary>
        static ProcessStartInfo Info(string exe, string arguments, string folder, Dictionary<string, string> env)
        {
            ProcessStartInfo info = new ProcessStartInfo(exe, arguments);
            info.UseShellExecute = false; info.CreateNoWindow = true;
            info.RedirectStandardOutput = true; info.RedirectStandardError = true;
            info.StandardOutputEncoding = Encoding.UTF8; info.StandardErrorEncoding = Encoding.UTF8;
            info.WorkingDirectory = folder;
            // Names are collected first because the variable collection cannot be changed while it
            // is enumerated.
            List<string> inherited = new List<string>();
            foreach (System.Collections.DictionaryEntry pair in info.EnvironmentVariables)
                if (pair.Key.ToString().StartsWith("VICTORY_", StringComparison.OrdinalIgnoreCase))
                    inherited.Add(pair.Key.ToString());
            foreach (string name in inherited) info.EnvironmentVariables.Remove(name);
            foreach (KeyValuePair<string, string> pair in env) info.EnvironmentVariables[pair.Key] = pair.Value;
            return info;
        }

        /// <summary>
        /// Runs victory.exe in the launcher's folder until it exits. Both output streams are
        /// appended to logFile and each line is passed to the callback on the reader threads. tool
        /// is set while it runs so that Skip and Cancel can kill it, and the exit code is returned.
        /// </summary>
        internal int RunTool(string arguments, Dictionary<string, string> env, string logFile, Action<string> line)
        {
            using (StreamWriter all = new StreamWriter(logFile, true, new UTF8Encoding(false)))
            using (Process tool = new Process())
            {
                all.AutoFlush = true;
                tool.StartInfo = Info(Victory, arguments, here, env);
                object gate = new object();
                // both streams go to the log and to the caller
                DataReceivedEventHandler read = delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data == null) return;
                    lock (gate) all.WriteLine(e.Data);
                    line(e.Data);
                };
                tool.OutputDataReceived += read;
                tool.ErrorDataReceived += read;
                // A header naming the command, so a log shared by several runs shows which output
                // came from which run.
                lock (gate) all.WriteLine("> victory.exe " + arguments);
                tool.Start(); this.tool = tool;
                tool.BeginOutputReadLine(); tool.BeginErrorReadLine();
                // The untimed wait also lets the redirected readers finish, so every line is
                // logged before the file is closed.
                tool.WaitForExit();
                this.tool = null;
                int code = tool.ExitCode;
                if (code != 0) all.WriteLine("victory.exe exited with code " + code);
                return code;
            }
        }

        /// <summary>
        /// Kills a process that is still running and waits up to 5 s for it to go. A null or exited
        /// process is left alone, and any exception is ignored.
        /// </summary>
        static void EndProcess(Process p)
        {
            if (p == null) return;
            try
            {
                if (p.HasExited) return;
                p.Kill();
                p.WaitForExit(5000);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs on the UI thread after preparation. It trims old logs, opens a fresh log with a
        /// header describing the run, starts "victory.exe run" with its output echoed into that
        /// log, and starts the timer that waits for the window.
        /// </summary>
        void Start(string victory, string exe, string console, Dictionary<string, string> env, ProfileStatus profile)
        {
            if (cancelled) { BackToLauncher("Cancelled."); return; }
            try
            {
                string[] old = Directory.GetFiles(Store.LogDir, "foxhound-*.log");
                Array.Sort(old, StringComparer.Ordinal);
                // Names carry a sortable timestamp, so ordinal order is oldest first. With 10 old
                // logs, the first 3 are deleted and 7 remain beside the new one.
                for (int i = 0; i < old.Length - 7; i++) { try { File.Delete(old[i]); } catch (IOException) { } }
                // Removes a capture trigger left by an earlier run, which GameKey writes on F2.
                try { File.Delete(Path.Combine(Settings.CaptureDir, "go")); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
                logPath = Path.Combine(Store.LogDir, "foxhound-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                log = new StreamWriter(logPath, false, new UTF8Encoding(false));
                log.AutoFlush = true;
                List<string> switches = new List<string>();
                foreach (KeyValuePair<string, string> pair in env)
                    if (pair.Key != "VICTORY_GAME_DIR") switches.Add(pair.Key + "=" + pair.Value);
                switches.Sort(StringComparer.Ordinal);
                List<string> lost = Settings.NotApplied(store, card); // a switch the game drops is asked about above, not hidden
                log.WriteLine("# launcher " + Application.ProductVersion + "; card: " + card.Name + string.Format(" {0:0.#} GB", card.Gb) + "; console="
                    + console + "; display=" + store.Get("display", "fullscreen") + "; profile=" + profile.Summary()
                    + "; chosen: " + Settings.Chosen(store, card) + "; not passed: "
                    + (lost.Count == 0 ? "none" : string.Join(" / ", lost.ToArray())) + "; switches: " + string.Join(" ", switches.ToArray()));

                Process process = new Process();
                process.StartInfo = Info(victory, "run \"" + exe + "\" --console " + console + " --execute", here, env);
                StreamWriter w = log;
                // Copies every output line into the log under the writer's lock. A line starting
                // with "victory-key " forwards the key name to GameKey on the UI thread. A line
                // that arrives after BackToLauncher disposed the log is dropped.
                DataReceivedEventHandler echo = delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data == null) return;
                    if (e.Data.StartsWith("victory-key ", StringComparison.Ordinal))
                    {
                        string key = e.Data.Substring("victory-key ".Length).Trim();
                        Ui(delegate { GameKey(key); });
                    }
                    lock (w) { try { w.WriteLine(e.Data); } catch (ObjectDisposedException) { } }
                };
                process.OutputDataReceived += echo; process.ErrorDataReceived += echo;
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
                // Set only after Start succeeded; SetPriority needs it, and Watch treats it as the
                // running game.
                game = process;
                SetPriority();
                // Cleared so that Watch looks for the new game's window and closes the loading
                // window once it appears.
                window = IntPtr.Zero;
                watch.Start();
            }
            catch (Exception e) { BackToLauncher("The game could not be started: " + e.Message); }
        }

        /// <summary>
        /// Undoes a start in any state: the timer stops, the loading window and menu close, the
        /// game process object is disposed without being killed, and the log is closed under the
        /// same lock the echo handler uses. Then the launcher is shown with text as its status.
        /// </summary>
        void BackToLauncher(string text)
        {
            watch.Stop();
            if (loading != null) { loading.Close(); loading = null; }
            if (menu != null) { menu.Close(); menu = null; }
            if (game != null) { try { game.Dispose(); } catch (Exception) { } game = null; }
            if (log != null) { lock (log) log.Dispose(); log = null; }
            window = IntPtr.Zero;
            status.Text = text;
            RefreshView();
            Show();
            Activate();
        }

        /// <summary>
        /// Waits for the game to exit fully, then returns the last log line that starts with
        /// "Error: ", without that prefix and wrapped in blank lines. No such line, or any failure,
        /// gives "".
        /// </summary>
        string LastError()
        {
            try
            {
                if (game != null) game.WaitForExit();
                string error = "";
                // shared: the game may still be writing to the log until it is gone
                using (FileStream stream = new FileStream(logPath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        if (line.StartsWith("Error: ", StringComparison.Ordinal)) error = line.Substring(7);
                }
                return error.Length > 0 ? "\n\n" + error + "\n\n" : "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Timer tick. Once the game has exited, it either quits the application (after Quit) or
        /// returns to the launcher with a message that depends on whether a window was ever seen.
        /// Until then, it polls for the main window.
        /// </summary>
        void Watch()
        {
            if (game == null) return;
            if (game.HasExited)
            {
                int code = 0;
                // The exit code can be unavailable for a process object that is no longer
                // readable; 0 is reported then.
                try { code = game.ExitCode; } catch (InvalidOperationException) { }
                if (quitting) Application.Exit();
                else BackToLauncher(window == IntPtr.Zero
                    ? "The game ended before its window appeared (code " + code + ")." + LastError()
                        + " The rest is at the end of the newest log (Logs)."
                    : "The game ended (code " + code + "). Log: " + Path.GetFileName(logPath));
                return;
            }
            if (window == IntPtr.Zero)
            {
                // Refresh discards the cached process information, so MainWindowHandle can change
                // from zero once the window exists.
                game.Refresh();
                IntPtr handle = game.MainWindowHandle;
                if (handle == IntPtr.Zero) return;
                window = handle;
                // The loading window stays open until the game's window appears, not just until
                // the process starts.
                if (loading != null) { loading.Close(); loading = null; }
            }
        }

        /// <summary>
        /// Keys reported by the game's output: F1 toggles the menu, and F2 requests a capture, in
        /// diagnostic runs only; keys arriving after the game ended are ignored.
        /// </summary>
        void GameKey(string key)
        {
            if (game == null) return;
            if (key == "F1")
            {
                if (menu != null && menu.Visible) CloseMenu();
                else OpenMenu();
            }
            else if (key == "F2" && Settings.Diag(store))
            {
                // diagnostic runs only: a capture is asked for and noted with the log's name
                try
                {
                    Directory.CreateDirectory(Settings.CaptureDir);
                    // The "go" file is the capture request; Start deletes any stale one before
                    // each run.
                    File.WriteAllText(Path.Combine(Settings.CaptureDir, "go"), "go");
                    File.AppendAllText(Path.Combine(Settings.CaptureDir, "notes.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " F2, log " + Path.GetFileName(logPath) + "\r\n");
                }
                catch (IOException) { }
            }
        }

        /// <summary>
        /// Maps the priority setting to a class: "high" and "above" as named, anything else Normal.
        /// Failures, such as an exited process, are ignored.
        /// </summary>
        void SetPriority()
        {
            if (game == null) return;
            try
            {
                string priority = store.Get("priority", "normal");
                game.PriorityClass = priority == "high" ? ProcessPriorityClass.High
                    : priority == "above" ? ProcessPriorityClass.AboveNormal : ProcessPriorityClass.Normal;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The menu is built on first use and kept. Its handlers are attached only then, so they
        /// are never attached twice; each opening refills it from the current settings before it is
        /// placed and shown.
        /// </summary>
        void OpenMenu()
        {
            if (menu == null)
            {
                menu = new MenuForm(store, card);
                menu.Back += CloseMenu;
                // Only a priority change needs the launcher's help; it is applied to the running
                // game at once.
                menu.Changed += delegate(Opt option) { if (option.Key == "priority") SetPriority(); };
                menu.Restart += delegate { RestartGame(); };
                menu.Quit += delegate { quitting = true; EndGame(); };
            }
            menu.Refill();
            PlaceMenu();
            menu.Show();
            menu.Activate();
        }

        /// <summary>
        /// Centres the menu on the screen showing the game, or the primary screen before the window
        /// is known, keeping its top on screen. Example: a 600×400 menu on a 1920×1080 screen lands
        /// at (660, 340).
        /// </summary>
        void PlaceMenu()
        {
            Rectangle bounds = window != IntPtr.Zero
                ? Screen.FromHandle(window).Bounds : Screen.PrimaryScreen.Bounds;
            menu.Location = new Point(bounds.Left + (bounds.Width - menu.Width) / 2,
                bounds.Top + Math.Max(0, (bounds.Height - menu.Height) / 2));
        }

        /// <summary>
        /// Hides rather than closes, so the menu can be reopened, then gives focus back to the
        /// game's window.
        /// </summary>
        void CloseMenu()
        {
            if (menu != null) menu.Hide();
            if (window != IntPtr.Zero) Native.SetForegroundWindow(window);
        }

        /// <summary>
        /// Asks the game to close its window, kills it after 2.5 s, then waits up to 5 s more. game
        /// itself is left set; Watch or BackToLauncher clears it.
        /// </summary>
        void EndGame()
        {
            if (menu != null) menu.Hide();
            Process p = game;
            if (p == null) return;
            try
            {
                if (!p.HasExited)
                {
                    p.CloseMainWindow();
                    if (!p.WaitForExit(2500)) EndProcess(p);
                    p.WaitForExit(5000);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// BackToLauncher releases the old process right away, so Play's guard passes and a full
        /// start, with its profile check and dialogs, runs again.
        /// </summary>
        void RestartGame()
        {
            EndGame();
            BackToLauncher("");
            Play();
        }
    }
}
