/*
 * A settings window whose whole layout is built in the constructor. A scrolling panel holds an
 * OptionsPanel of rows, three folder rows and a free-text box of extra switches; below it sit a
 * hint line, a status line, a shortcut button and Done. Folder pickers check the chosen folder,
 * write it to the Store and save, then refresh the shown paths and the rows. Row, folder and
 * switch changes raise Changed. The Caches button runs the tool three times to measure each
 * clean-up level, asks which one to apply, runs that level again with --delete and reports what
 * was freed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Foxhound
{
    // Everything else: the folders, the caches, the extra switches, the shortcut.
    internal class SettingsForm : ScaledForm
    {
        /// <summary>
        /// Used for its Here folder, Busy flag, Victory path and RunTool, by the shortcut button
        /// and the cache clean-up.
        /// </summary>
        private readonly MainForm main;
        private readonly Store store;
        private readonly Card card;
        private readonly OptionsPanel panel;
        /// <summary>
        /// The three path boxes are read-only displays filled by ShowPaths; extraBox holds the
        /// multi-line switches text.
        /// </summary>
        private readonly TextBox streamlineBox, fidelityfxBox, cacheBox, extraBox;
        /// <summary>
        /// Shared with the OptionsPanel, which gets it in its constructor, and with the switches
        /// box, which rewrites it on focus.
        /// </summary>
        private readonly Label hint;
        /// <summary>
        /// Assigned after the scroll height is known, late in the constructor; the click delegates
        /// that write to it only run after the constructor finishes, so it is set by then.
        /// </summary>
        private readonly Label status;

        /// <summary>
        /// Raised with no arguments after a setting changes here; it is not raised when the window
        /// merely closes.
        /// </summary>
        public event Action Changed;

        public SettingsForm(MainForm main, Store store, Card card)
        {
            this.main = main;
            this.store = store;
            this.card = card;

            Text = "Foxhound: all settings";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Back;
            AutoScaleMode = AutoScaleMode.None;

            Panel inner = new Panel { AutoScroll = true, BackColor = Theme.Back, Location = new Point(0, 0) };
            hint = new Label { Font = Theme.Small, ForeColor = Theme.Dim, BackColor = Theme.Back,
                Text = "Click a row's name to read what it does." };
            // Width of the content column, which starts at x=24; right-aligned controls sit at 24
            // + contentW minus their width, for example the Recommended button at 24+640-196 =
            // 468.
            const int contentW = 640;

            // Running vertical cursor: each block adds its height plus a gap, and the final value
            // is the full content height used to size the scroll panel.
            int yy = 14;
            Label settingsTitle = Theme.Label("All settings", Theme.Head, Theme.Text);
            settingsTitle.Location = new Point(24, yy);
            Button recommended = Theme.Button("Recommended settings...", false);
            recommended.Location = new Point(24 + contentW - 196, yy + 6);
            recommended.Size = new Size(196, 30);
            inner.Controls.Add(settingsTitle);
            inner.Controls.Add(recommended);
            yy += 46;
            Label noteLabel = Theme.Label("Each row's name explains it when clicked. " + "A greyed row says why it does not apply now.", Theme.Small, Theme.Dim);
            noteLabel.Location = new Point(26, yy);
            inner.Controls.Add(noteLabel);
            yy += 30;

            // The hint label is passed in so clicks on row names can write their explanation into
            // the shared hint area.
            panel = new OptionsPanel(store, card, false, contentW, hint);
            panel.Location = new Point(24, yy);
            // The changed option is ignored: any row change simply raises Changed.
            panel.Changed += delegate(Opt o) { Fire(); };
            inner.Controls.Add(panel);
            // Read after construction, so the OptionsPanel must already have its height for the
            // folder rows to land below it.
            yy += panel.Height + 10;

            // Only when the dialog returns true are the rows refilled from the store and Changed
            // raised; otherwise nothing here changes.
            recommended.Click += delegate
            {
                if (Recommended.Ask(this, store, card, false, null))
                {
                    panel.Fill();
                    status.Text = "The recommended settings are set.";
                    Fire();
                }
            };

            Theme.Section(inner, "Folders", 24, yy, contentW);
            yy += 36;
            streamlineBox = PathRow(inner, "Streamline SDK", 24, yy, contentW,
                delegate
                {
                    string chosen = FolderForm.Ask(this, "The folder of NVIDIA's Streamline SDK (the one you "
                        + "downloaded from NVIDIA and unpacked; its bin\\x64 holds " + "sl.interposer.dll).", store.Get("streamline_dir", ""), false);
                    if (chosen == null) return;
                    // The folder's bin\x64, one of its subfolders', or itself: whichever holds it.
                    string found = Directory.Exists(chosen) ? Settings.InterposerFolder(chosen, 3) : null;
                    if (found == null)
                    {
                        MessageBox.Show(this, "No sl.interposer.dll in that folder or below it.", "Foxhound",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    store.Set("streamline_dir", found);
                    // DLSS that is off only because no folder was set (flag "1") comes back on at
                    // balanced; with the flag unset, off stays off. The flag is cleared either
                    // way, so it acts once.
                    if (store.Get("dlss", "off") == "off" && store.Get("dlss_off_no_folder", "") == "1")
                        store.Set("dlss", "balanced");
                    store.Set("dlss_off_no_folder", "");
                    store.Save();
                    // DlssWhy yields null when DLSS can be used, otherwise a reason that is
                    // lowercased into the status line.
                    string why = Settings.DlssWhy(store, card);
                    status.Text = why == null ? "Streamline SDK set: DLSS can be used."
                                             : "Streamline SDK set. DLSS: " + Settings.Lower(why) + ".";
                    AfterFolderChange();
                });
            yy += 34;
            fidelityfxBox = PathRow(inner, "FidelityFX SDK", 24, yy, contentW,
                delegate
                {
                    string chosen = FolderForm.Ask(this, "The folder of AMD's FidelityFX SDK (downloaded from "
                        + "AMD's GPUOpen and unpacked), or the folder holding its amd_fidelityfx_*_dx12.dll files.",
                        store.Get("fidelityfx_dir", ""), false);
                    if (chosen == null) return;
                    // Whichever folder holds a working set: the one named, or one below it.
                    string found = Directory.Exists(chosen) ? Settings.FfxFolder(chosen, 4) : null;
                    // faulted is the reason to refuse the folder, either that nothing was found or
                    // what FfxProblem reports about the found one; null accepts it.
                    string faulted = found == null ? "no amd_fidelityfx_upscaler_dx12.dll or " + "amd_fidelityfx_framegeneration_dx12.dll in that folder or below it"
                                                   : Settings.FfxProblem(found);
                    if (faulted != null)
                    {
                        MessageBox.Show(this, "That folder cannot serve FSR: " + faulted + ".", "Foxhound",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    store.Set("fidelityfx_dir", found);
                    store.Save();
                    // Each part is checked on its own, so the status says which of the two FSR
                    // features the accepted folder serves.
                    bool up = Settings.FfxProblem(found, Settings.FfxUpscaler) == null;
                    bool fg = Settings.FfxProblem(found, Settings.FfxFrameGen) == null;
                    status.Text = "FidelityFX SDK set. FSR upscaling: " + (up ? "its DLL is there" : "its DLL is missing")
                        + "; FSR frame generation: " + (fg ? "its DLLs are there" : "its DLLs are missing") + ".";
                    AfterFolderChange();
                });
            yy += 34;
            cacheBox = PathRow(inner, "Cache folder", 24, yy, contentW,
                delegate
                {
                    string chosen = FolderForm.Ask(this, "A folder for Foxhound's caches (translated shaders, "
                        + "pipelines: several GB). They are made again there on the next start (once). The old folder ("
                        + Settings.DefaultCacheDir + " unless changed before) can then be deleted by hand. Choose the "
                        + "default folder to go back.", store.Get("cache_dir", ""), true);
                    if (chosen == null) return;
                    // Check it can be used before storing it.
                    string full;
                    // GetFullPath throws on malformed paths and CreateDirectory on folders that
                    // cannot be made; either failure warns and stores nothing.
                    try { full = Path.GetFullPath(chosen); Directory.CreateDirectory(full); }
                    catch (Exception) { MessageBox.Show(this, "That folder cannot be used:\n" + chosen, "Foxhound", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    // Trailing separators are trimmed on both sides and case is ignored, so
                    // "D:\Cache\" and "d:\cache" match; the default folder is stored as an empty
                    // string, shown as "(default: ...)".
                    string trimmed = full.TrimEnd(Path.DirectorySeparatorChar);
                    bool usual = string.Equals(trimmed, Settings.DefaultCacheDir.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
                    store.Set("cache_dir", usual ? "" : full);
                    store.Save();
                    AfterFolderChange();
                });
            // Shortened to make room for the Caches button, placed 8 pixels left of the Change
            // button: x = 24+640-88-8-100 = 468.
            cacheBox.Width -= 112;
            Button cachesButton = Theme.Button("Caches...", false);
            cachesButton.Location = new Point(24 + contentW - 88 - 8 - 100, yy - 1);
            cachesButton.Size = new Size(100, 28);
            cachesButton.Click += delegate { CleanUpCaches(); };
            inner.Controls.Add(cachesButton);
            yy += 34;
            Label pathNote = Theme.Label("NVIDIA's Streamline SDK (for DLSS) and AMD's FidelityFX SDK (for FSR) "
                + "are downloaded by you; folders named streamline or fidelityfx beside Foxhound.exe are found "
                + "by themselves. The cache holds translated shaders and pipelines (several GB): another drive "
                + "when C: is short of room.", Theme.Small, Theme.Dim);
            pathNote.AutoSize = false;
            pathNote.Location = new Point(24, yy);
            pathNote.Size = new Size(640, 50);
            inner.Controls.Add(pathNote);
            yy += 58;
            Theme.Section(inner, "Further switches", 24, yy, contentW);
            yy += 36;
            extraBox = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true,
                BackColor = Theme.Panel, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle,
                Font = Scaling.Font("Consolas", 9), Location = new Point(24, yy), Size = new Size(640, 96) };
            // The store keeps switches with bare \n line ends; the box needs \r\n to show separate
            // lines, and SaveExtra strips the \r again.
            extraBox.Text = store.Get("extra", "").Replace("\n", "\r\n");
            extraBox.Enter += delegate { hint.Text = "Further switches: one NAME=value a line, for example "
                + "AMBIENT=0.6 (VICTORY_ is put in front). They override the rows above. The manual "
                + "lists every switch."; };
            // Leaving the box stores the text and raises Changed; the FormClosing handler stores
            // it again when the window closes.
            extraBox.Leave += delegate { SaveExtra(); Fire(); };
            inner.Controls.Add(extraBox);
            yy += 102;
            Label extraNote = Theme.Label("One NAME=value a line, for example AMBIENT=0.6 (VICTORY_ is put "
                + "in front). They override the rows above. TITLE_PROFILE_DIR and BCPACK_TABLES set "
                + "here reach the profile check too.", Theme.Small, Theme.Dim);
            extraNote.AutoSize = false;
            extraNote.Location = new Point(24, yy);
            extraNote.Size = new Size(640, 34);
            inner.Controls.Add(extraNote);
            yy += 42;

            // The panel runs by its own height; the window keeps what fits the bottom, short
            // screens in particular, so nothing above the buttons is left outside.
            Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
            float scale = Scaling.Dpi / 96f;
            // The working height is divided by the DPI scale to get unscaled pixels, then 70 and
            // the 128-pixel footer come off, never below 240. Example: a 1040-pixel area at 144
            // DPI gives 1040/1.5 = 693, minus 198 = 495. Taller content scrolls inside inner.
            int maxPanel = Math.Max(240, (int)(work.Height / scale) - 70 - 128);
            int panelH = Math.Min(yy, maxPanel);
            const int panelW = 708;
            inner.Size = new Size(panelW, panelH);

            // A one-pixel line between the scroll area and the footer.
            Panel bar = new Panel { BackColor = Theme.Line, Location = new Point(0, panelH), Size = new Size(panelW, 1) };
            hint.Location = new Point(24, panelH + 8);
            hint.Size = new Size(656, 64);
            hint.AutoEllipsis = true;
            status = Theme.Label("", Theme.Small, Theme.Accent);
            status.AutoSize = false;
            status.Location = new Point(24, panelH + 76);
            status.Size = new Size(290, 44);
            Button shortcut = Theme.Button("Desktop shortcut", false);
            shortcut.Location = new Point(344, panelH + 80); shortcut.Width = 150;
            shortcut.Click += delegate
            {
                status.Text = MainForm.MakeShortcut(main.Here) ? "A shortcut to this launcher is on the desktop."
                                                              : "The shortcut could not be made.";
            };
            Button done = Theme.Button("Done", true);
            done.Location = new Point(504, panelH + 80); done.Width = 180;
            done.Click += delegate { Close(); };
            // Escape triggers Done, which only closes the window.
            CancelButton = done;

            Controls.AddRange(new Control[] { inner, bar, hint, status, shortcut, done });
            // The footer adds 128 pixels: hint at +8 (64 tall), status at +76, buttons at +80.
            ClientSize = new Size(panelW, panelH + 128);
            FormClosing += delegate { SaveExtra(); };
            // Runs last, once all three path boxes exist.
            ShowPaths();
        }

        /// <summary>
        /// Changed is null when nothing has subscribed, so the check avoids a
        /// NullReferenceException.
        /// </summary>
        private void Fire() { if (Changed != null) Changed(); }

        private void SaveExtra()
        {
            // Only \r is removed, so the stored text keeps \n as its only line break.
            store.Set("extra", extraBox.Text.Replace("\r", ""));
            store.Save();
        }

        /// <summary>
        /// Lays out one folder row: label at x, a read-only box from x+140 that leaves 96 pixels
        /// (88 for the button, 8 gap), and a right-aligned Change button that runs pick. The box is
        /// returned so the caller can fill and resize it.
        /// </summary>
        private TextBox PathRow(Control parent, string label, int x, int y, int w, Action pick)
        {
            Label l = Theme.Label(label, Theme.Body, Theme.Text);
            l.Location = new Point(x, y + 5);
            TextBox box = new TextBox { ReadOnly = true, TabStop = false, BackColor = Theme.Panel,
                ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = Theme.Body,
                Location = new Point(x + 140, y + 1), Width = w - 140 - 96 };
            Button b = Theme.Button("Change...", false);
            b.Location = new Point(x + w - 88, y - 1);
            b.Size = new Size(88, 28);
            b.Click += delegate { pick(); };
            parent.Controls.AddRange(new Control[] { l, box, b });
            return box;
        }

        private void ShowPaths()
        {
            // An empty result is shown as placeholder text in place of a path.
            string sl = Settings.StreamlineDir(store);
            streamlineBox.Text = sl.Length > 0 ? sl : "(not set: no DLSS)";
            string ffx = Settings.FidelityFxDir(store);
            fidelityfxBox.Text = ffx.Length > 0 ? ffx : "(not set: no FSR)";
            string cache = Settings.CacheDir(store);
            cacheBox.Text = cache.Length > 0 ? cache : "(default: " + Settings.DefaultCacheDir + ")";
        }

        /// <summary>
        /// Paths are redrawn, rows refilled from the store, then Changed raised, so listeners see
        /// the rows already updated.
        /// </summary>
        private void AfterFolderChange() { ShowPaths(); panel.Fill(); Fire(); }

        /// <summary>
        /// Below 1 GiB shows whole MB in units of 1,048,576 bytes, otherwise GB to one decimal in
        /// units of 2^30: 524,288,000 bytes gives "500 MB", 3,221,225,472 gives "3.0 GB".
        /// </summary>
        private static string Gb(long bytes)
        {
            if (bytes < 1024 * 1024 * 1024L) return string.Format("{0:0} MB", bytes / 1.048576e6);
            return string.Format("{0:0.0} GB", bytes / 1.073741824e9);
        }

        // The picker behind the Caches button: finds out what the caches cover and offers
        // exactly that, Foxhound's own only.
        private void CleanUpCaches()
        {
            // The tool is not run while the game is running.
            if (main.Busy) { status.Text = "Close the game first."; return; }
            if (!File.Exists(main.Victory))
            {
                status.Text = "victory.exe is not beside this launcher. Keep the files of the release together.";
                return;
            }
            // The log folder is created before its path is handed to RunTool.
            Directory.CreateDirectory(Store.LogDir);
            string log = Path.Combine(Store.LogDir, "caches.log");
            // Saved first so the environment built from the store carries the current switches
            // text.
            SaveExtra();
            Dictionary<string, string> env = Settings.GameEnvironment(store, card, main.Here);
            // Counts first, removal later: the picker must say what a click removes.
            string[] sets = { "caches", "caches --start-over", "caches --start-over --everything" };
            long[] size = new long[3], count = new long[3];
            Cursor = Cursors.WaitCursor;
            try
            {
                for (int a = 0; a < sets.Length; a++)
                {
                    // A per-iteration copy, since the callback captures it; the for variable a is
                    // one variable across all iterations.
                    int i = a;
                    int code = main.RunTool(sets[a], env, log, delegate(string line)
                    {
                        string[] w = line.Split(' ');
                        // Only lines "total <bytes> <count>" count; others are ignored and a later
                        // total overwrites an earlier one. The lock guards arrays written from the
                        // output callback.
                        if (w.Length == 3 && w[0] == "total" && long.TryParse(w[1], out long bytes) && long.TryParse(w[2], out long n))
                        {
                            lock (size) { size[i] = bytes; count[i] = n; }
                        }
                    });
                    // Any non-zero exit stops before the picker; the finally block still restores
                    // the cursor on this early return.
                    if (code != 0) { status.Text = "The caches could not be looked at (see caches.log under Logs)."; return; }
                }
            }
            finally { Cursor = Cursors.Default; }

            // An empty setting means the default folder.
            string folder = Settings.CacheDir(store).Length > 0 ? Settings.CacheDir(store) : Settings.DefaultCacheDir;
            string prompt = "The cache folder " + folder + " holds what Getting ready makes: the game's shaders translated "
                + "for this PC and its pipelines compiled for your graphics card. Your saves and settings are kept whatever you pick.\n\n"
                + (count[0] > 0 ? "Clear old builds: the translated shaders of other Foxhound versions, " + Gb(size[0]) + ". This version does not use them; an older version "
                  + "started again translates its shaders again.\n\n" : "")
                + "Prepare again: this version's translated shaders and compiled pipelines, " + Gb(size[1]) + ". The next "
                + "Play translates and compiles them all again: a few minutes for the shaders, much longer for the pipelines (\"Skip\" starts the game sooner). For a picture "
                + "or frame rate that went wrong after an update, or caches you think are damaged.\n\n"
                + "Start fresh: all of these, the list of the game's pipelines and the patched copies of its program, " + Gb(size[2]) + ". "
                + "The next start is a first start.";
            List<string> names = new List<string>();
            // Clearing old builds is offered only when the first count found something; the other
            // two are always offered.
            if (count[0] > 0) names.Add("Clear old builds");
            names.Add("Prepare again");
            names.Add("Start fresh");
            names.Add("Cancel");
            int picked = ChoiceForm.Ask(this, "Foxhound: caches", prompt, names.ToArray(), null, out _);
            // A negative pick means Cancel; the label maps back to a level, so the list's varying
            // length cannot shift the index into sets.
            string chosen = picked < 0 ? "Cancel" : names[picked];
            int which = chosen == "Clear old builds" ? 0 : chosen == "Prepare again" ? 1 : chosen == "Start fresh" ? 2 : -1;
            if (which < 0)
                return;
            // freed[0] holds bytes removed, freed[1] the number of items.
            long[] freed = new long[2];
            List<string> kept = new List<string>();
            int removed;
            Cursor = Cursors.WaitCursor;
            try
            {
                removed = main.RunTool(sets[which] + " --delete", env, log, delegate(string line)
                {
                    string[] w = line.Split(' ');
                    // "deleted <bytes> <items>" fills freed; "kept <name>" adds only its second
                    // word to kept.
                    if (w.Length == 3 && w[0] == "deleted" && long.TryParse(w[1], out long gone) && long.TryParse(w[2], out long items))
                    {
                        lock (freed) { freed[0] = gone; freed[1] = items; }
                    }
                    else if (w.Length >= 2 && w[0] == "kept")
                    {
                        lock (kept) kept.Add(w[1]);
                    }
                });
            }
            finally { Cursor = Cursors.Default; }
            // Everything but the shaders goes together with the pipelines: a kept
            // catalogue would point at pipelines that are gone.
            if (which > 0)
            {
                try { File.Delete(Path.Combine(Store.Dir, "prepared.txt")); }
                catch (Exception) { }
            }
            if (removed != 0) { status.Text = "The caches could not be removed (see caches.log under Logs)."; return; }
            // Example: level 1 freeing 2.5 GiB with two kept items reads "Freed 2.5 GB. The next
            // Play prepares everything again. 2 item(s) were in use…".
            status.Text = "Freed " + Gb(freed[0]) + "." + (which > 0 ? " The next Play prepares everything again." : "")
                + (kept.Count > 0 ? " " + kept.Count + " item(s) were in use or read only and are kept (see caches.log)." : "");
        }
    }
}
