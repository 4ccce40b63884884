/*
 * Lets the user view and edit a ControlSet: two binding cells per action in two columns of twelve,
 * plus the mouse-look settings. Clicking a cell makes it the listening cell. The next key then
 * arrives through ProcessCmdKey, or the next mouse button through a cell's MouseDown, and both go
 * to Bind. Bind stores the code, saves the set and reports other actions that use the same code.
 * Each mouse setting writes the set and saves from its own change handler. Fill copies the set
 * into the controls while the filling flag is raised, so those assignments write nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Foxhound
{
    // View, action by action, which key or mouse button drives what. Clicking a key and then
    // pressing a key sets it; pressing a mouse button while a cell is waiting sets that. The
    // mouse settings sit at the bottom.
    internal class ControlsForm : ScaledForm
    {
        private readonly ControlSet set = ControlSet.Load();
        private readonly Label hint;
        /// <summary>
        /// Index 2*row+side in this array matches the same index in set.Keys, so cell i belongs to
        /// action Labels[i/2].
        /// </summary>
        private readonly Button[] cells = new Button[48];
        private readonly CheckBox mouse;
        private readonly CheckBox invert;
        private readonly NumericUpDown sensitivity;
        private readonly NumericUpDown curve;
        private readonly NumericUpDown fullAt;
        /// <summary>
        /// The cell waiting for a key or mouse button, or null when none is waiting.
        /// </summary>
        private Button listening;
        /// <summary>
        /// Set after a left-button press has made a binding, so that the Click following the same
        /// press is swallowed once.
        /// </summary>
        private bool justBound;
        private bool filling;

        public ControlsForm (bool overGame)
        {
            Text = "Foxhound controls";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            TopMost = overGame; KeyPreview = true;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Back; ForeColor = Theme.Text; Font = Theme.Body;
            AutoScaleMode = AutoScaleMode.None;

            Label head = Theme.Label ("Controls: keyboard and mouse", Theme.Head, Theme.Text);
            head.Location = new Point (24, 16);
            hint = Theme.Label ("Click a key, then press a key or a mouse button for it. Delete clears it. A gamepad works beside these.",
                                Theme.Small, Theme.Dim);
            hint.Location = new Point (26, 54);
            Controls.AddRange (new Control[] { head, hint });

            // Twelve rows down, two columns across; each action gets two keys.
            for (int row = 0; row < ControlSet.Labels.Length; row++)
            {
                // Rows 0 to 11 fill the left column and rows from 12 on fill the right one. For
                // example, row 13 gives column 1 and down 1, so x is 464 and y is 116.
                int column = row / 12, down = row % 12;
                int x = 24 + column * 440, y = 84 + down * 32;
                Label name = Theme.Label (ControlSet.Labels[row], Theme.Body, Theme.Text);
                name.Location = new Point (x, y + 6);
                Controls.Add (name);
                for (int side = 0; side < 2; side++)
                {
                    Button cell = Theme.Button ("", false);
                    cell.Height = 28; cell.Width = 118;
                    cell.Location = new Point (x + 170 + side * 126, y);
                    // The tag carries the key index, which Clicked and Bind read back.
                    cell.Tag = 2 * row + side;
                    cell.Click += delegate (object sender, EventArgs e) { Clicked ((Button) sender); };
                    cell.MouseDown += delegate (object sender, MouseEventArgs e) { Pressed ((Button) sender, e); };
                    cells[2 * row + side] = cell;
                    Controls.Add (cell);
                }
            }

            // 84 + 12*32 + 14 = 482, just below the twelfth row of cells.
            int base_y = 84 + 12 * 32 + 14;
            mouse = new CheckBox ();
            mouse.Text = "The mouse turns the camera (the cursor is hidden over the game)";
            mouse.AutoSize = true; mouse.ForeColor = Theme.Text;
            mouse.Location = new Point (26, base_y);
            mouse.CheckedChanged += delegate { if (filling) return; set.Mouse = mouse.Checked; set.Save (); };
            Label sens_label = Theme.Label ("Sensitivity", Theme.Body, Theme.Text);
            sens_label.Location = new Point (26, base_y + 34);
            sensitivity = new NumericUpDown ();
            sensitivity.DecimalPlaces = 1; sensitivity.Increment = new decimal (0.1);
            sensitivity.Minimum = new decimal (0.1); sensitivity.Maximum = 5m;
            sensitivity.Width = 70; sensitivity.Location = new Point (110, base_y + 31);
            sensitivity.ValueChanged += delegate { if (filling) return; set.Sensitivity = (double) sensitivity.Value; set.Save (); };
            invert = new CheckBox ();
            invert.Text = "Invert vertical";
            invert.AutoSize = true; invert.ForeColor = Theme.Text;
            invert.Location = new Point (210, base_y + 33);
            invert.CheckedChanged += delegate { if (filling) return; set.InvertY = invert.Checked; set.Save (); };

            Label curve_label = Theme.Label ("Response curve", Theme.Body, Theme.Text);
            curve_label.Location = new Point (26, base_y + 70);
            curve = new NumericUpDown ();
            curve.DecimalPlaces = 1; curve.Increment = new decimal (0.1);
            curve.Minimum = new decimal (0.3); curve.Maximum = 3m;
            curve.Width = 70; curve.Location = new Point (150, base_y + 67);
            curve.ValueChanged += delegate { if (filling) return; set.Curve = (double) curve.Value; set.Save (); };
            Label full_label = Theme.Label ("Full speed at (counts/s)", Theme.Body, Theme.Text);
            full_label.Location = new Point (250, base_y + 70);
            fullAt = new NumericUpDown ();
            fullAt.DecimalPlaces = 0; fullAt.Increment = new decimal (100);
            fullAt.Minimum = new decimal (200); fullAt.Maximum = new decimal (20000);
            fullAt.Width = 80; fullAt.Location = new Point (430, base_y + 67);
            fullAt.ValueChanged += delegate { if (filling) return; set.FullAt = (double) fullAt.Value; set.Save (); };
            Controls.AddRange (new Control[] { curve_label, curve, full_label, fullAt });

            Button reset = Theme.Button ("Defaults", false);
            reset.Width = 120; reset.Location = new Point (650, base_y + 26);
            // Fill runs after Save. Its own assignments are muted by filling, so the reset writes
            // the file only once.
            reset.Click += delegate { set.Reset (); set.Save (); Fill (); };
            Button done = Theme.Button ("Done", true);
            done.Width = 120; done.Location = new Point (784, base_y + 26);
            done.Click += delegate { Close (); };
            Controls.AddRange (new Control[] { mouse, sens_label, sensitivity, invert, reset, done });
            ClientSize = new Size (928, base_y + 26 + 34 + 20 + 36);
            Fill ();
        }

        private void Fill ()
        {
            // Fill() raises the change events for every control it sets, which would write
            // the settings file once per key. While filling, nothing is written.
            filling = true;
            for (int i = 0; i < cells.Length; i++) cells[i].Text = ControlSet.KeyName (set.Keys[i]);
            mouse.Checked = set.Mouse;
            // NumericUpDown.Value throws if it is set outside Minimum..Maximum, so stored values
            // are clamped. A stored sensitivity of 8 shows as 5, but the set keeps 8 because
            // filling blocks the write-back until the user changes the control.
            sensitivity.Value = Math.Max (sensitivity.Minimum, Math.Min (sensitivity.Maximum, (decimal) set.Sensitivity));
            invert.Checked = set.InvertY;
            curve.Value = Math.Max (curve.Minimum, Math.Min (curve.Maximum, (decimal) set.Curve));
            fullAt.Value = Math.Max (fullAt.Minimum, Math.Min (fullAt.Maximum, (decimal) set.FullAt));
            filling = false;
        }

        private void Clicked (Button b)
        {
            // A left press that binds the mouse button also produces a click; that click
            // is the same press and is ignored.
            if (justBound) { justBound = false; return; }
            // When another cell was already waiting, its text is restored from the set, so only
            // one cell shows the prompt.
            if (listening != null) listening.Text = ControlSet.KeyName (set.Keys[(int) listening.Tag]);
            listening = b;
            b.Text = "press a key...";
        }

        private void Pressed (Button b, MouseEventArgs e)
        {
            // The cell that received the press does not matter; the button is bound to whichever
            // cell is listening.
            if (listening == null) return;
            // Mouse buttons map to the Windows virtual-key codes for left 1, right 2, middle 4, X1
            // 5 and X2 6. Any other button gives 0 and is ignored.
            int vk = e.Button == MouseButtons.Left        ? 1 :
                     e.Button == MouseButtons.Right       ? 2 :
                     e.Button == MouseButtons.Middle      ? 4 :
                     e.Button == MouseButtons.XButton1    ? 5 :
                     e.Button == MouseButtons.XButton2    ? 6 : 0;
            if (vk == 0) return;
            // Only a left press is followed by a Button Click, so only that case needs the flag.
            justBound = e.Button == MouseButtons.Left;
            Bind (vk);
        }

        private void Bind (int vk)
        {
            // This assumes listening is not null, which both callers check first.
            int index = (int) listening.Tag;
            set.Keys[index] = vk;
            set.Save ();
            listening.Text = ControlSet.KeyName (vk);
            listening = null;
            string clashes = "";
            // A cleared binding (0) never clashes, and i/2 turns a key index into its action row.
            // For example, binding at index 8 a code that index 3 already holds makes the hint
            // list Labels[1].
            for (int i = 0; i < set.Keys.Length; i++) if (vk != 0 && i != index && set.Keys[i] == vk)
                clashes += (clashes.Length > 0 ? ", " : "") + ControlSet.Labels[i / 2];
            hint.Text = clashes.Length > 0 ? ControlSet.KeyName (vk) + " is also: " + clashes + "." : "Saved.";
        }

        protected override bool ProcessCmdKey (ref Message msg, Keys keyData)
        {
            if (listening != null)
            {
                // The mask drops Shift, Ctrl and Alt, so Shift+A binds as A.
                Keys key = keyData & Keys.KeyCode;
                // F1 and F2 are refused, and the cell keeps listening.
                if (key == Keys.F1 || key == Keys.F2) { hint.Text = "F1 and F2 belong to the launcher (settings, frame capture)."; return true; }
                // Delete stores 0 to clear the binding; any other key stores the low byte of its
                // key code. Returning true keeps keys such as Enter, Tab and the arrows from
                // pressing buttons or moving focus while a cell is listening.
                Bind (key == Keys.Delete ? 0 : (int) key & 0xFF);
                return true;
            }
            return base.ProcessCmdKey (ref msg, keyData);
        }
    }
}
