/*
 * Builds the borderless, always-on-top settings overlay around an OptionsPanel that sits in a
 * scrolling view. It turns its buttons and keys into Back, Restart and Quit events for the owner
 * to act on. The panel's Changed event refreshes the count of settings waiting for a restart and
 * is passed on as this form's Changed. Restart and Quit first ask a Yes/No question that defaults
 * to No; Back fires without asking. Refill lets the owner reload the rows and the count.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Foxhound
{
    // The settings window, over the game (F1). Borderless and always on top; it holds the
    // rows themselves and leaves the rest to the launcher window. F1 or Esc goes back.
    internal class MenuForm : ScaledForm
    {
        private readonly OptionsPanel panel;
        private readonly Label waiting;

        public event Action Back;
        public event Action Restart;
        public event Action Quit;
        public event Action<Opt> Changed;

        public MenuForm (Store store, Card card)
        {
            Text = "Foxhound settings";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false; TopMost = true; KeyPreview = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Back; AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size (680, 520);
            // The one-pixel padding keeps child controls off the accent border drawn in Paint.
            Padding = new Padding (1);

            Label head = Theme.Label ("Settings", Theme.Head, Theme.Text);
            head.Location = new Point (28, 20);
            Label note = Theme.Label ("F1 or Esc: back to the game. The game keeps running behind this menu.", Theme.Small, Theme.Dim);
            note.Location = new Point (30, 58);
            Label hint = new Label ();
            hint.Font = Theme.Small; hint.ForeColor = Theme.Dim; hint.BackColor = Theme.Back;
            hint.Text = "Click a row's name to read what it does.";

            // The hint label is created before the panel so it can be passed in, but it is only
            // placed once the height of the scroll view is known.
            panel = new OptionsPanel (store, card, true, 624, hint);
            panel.Location = new Point (0, 0);
            panel.Changed += delegate (Opt o) { Count (); if (Changed != null) Changed (o); };

            // The rows sit in a scrolling view sized to the working area of the display.
            Rectangle screen = Screen.FromPoint (Cursor.Position).WorkingArea;
            // The working-area height is converted to 96-DPI layout units. From it, 88 is taken
            // for the space above the rows, 180 for everything below them (6 + 114 + 34 + 26) and
            // 24 as spare, with a floor of 240. For example, 1040 pixels at 96 DPI gives 748.
            int view_max = Math.Max (240, (int) (screen.Height / (Scaling.Dpi / 96f)) - 88 - 180 - 24);
            Panel rows = new Panel ();
            rows.AutoScroll = true; rows.BackColor = Theme.Back;
            rows.Location = new Point (28, 88);
            // The view is as tall as the panel plus 4, capped at view_max; a taller panel scrolls
            // inside it.
            rows.Size = new Size (644, Math.Min (panel.Height + 4, view_max));
            rows.Controls.Add (panel);
            int below = 88 + rows.Height + 6;
            hint.Location = new Point (30, below); hint.Size = new Size (624, 64);
            hint.AutoEllipsis = true;
            waiting = Theme.Label ("", Theme.Small, Theme.Accent);
            waiting.Location = new Point (30, below + 66);
            Label rest = Theme.Label ("Game folder, title profile, SDK folders and further switches: in the launcher window, after quitting.",
                                      Theme.Small, Theme.Dim);
            rest.Location = new Point (30, below + 86);
            int fy = below + 114;

            Button back = Theme.Button ("Back to the game", true);
            back.Location = new Point (28, fy); back.Width = 160;
            Button controls = Theme.Button ("Controls", false);
            controls.Location = new Point (198, fy); controls.Width = 130;
            // The dialog is opened with overGame true, so it is also TopMost and can appear above
            // this always-on-top form.
            controls.Click += delegate { using (ControlsForm f = new ControlsForm (true)) f.ShowDialog (this); };
            back.Click += delegate { if (Back != null) Back (); };
            Button restart = Theme.Button ("Restart the game", false);
            restart.Location = new Point (338, fy); restart.Width = 150;
            restart.Click += delegate { if (Ask ("Restart the game now?\n\nSettings marked \"after restart\" take effect. Progress since the last save is lost.") && Restart != null) Restart (); };
            Button quit = Theme.Button ("Quit the game", false);
            quit.Location = new Point (498, fy); quit.Width = 154;
            quit.Click += delegate { if (Ask ("Quit the game?\n\nProgress since the last save is lost.") && Quit != null) Quit (); };

            Controls.AddRange (new Control[] { head, note, rows, hint, waiting, rest, back, controls, restart, quit });
            ClientSize = new Size (692, fy + 34 + 26);
            // KeyPreview lets the form see these keys even when a child control has focus.
            KeyDown += delegate (object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.F1) if (Back != null) Back (); };
            // With no system border, this draws a one-pixel accent outline around the form.
            Paint += delegate (object sender, PaintEventArgs e) { using (Pen pen = new Pen (Theme.Accent)) e.Graphics.DrawRectangle (pen, 0, 0, Width - 1, Height - 1); };
            Count ();
        }

        private bool Ask (string text)
        {
            // Button2 makes No the default, so pressing Enter does not restart or quit the game.
            return MessageBox.Show (this, text, "Foxhound", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        private void Count ()
        {
            // One waiting setting gets the singular sentence; none clears the label.
            int n = panel.WaitingForRestart ();
            waiting.Text = n == 0 ? "" : (n == 1 ? "1 changed setting takes effect after a restart of the game." :
                                                   n + " changed settings take effect after a restart of the game.");
        }

        // Rereads the rows and the count of settings waiting for a restart.
        public void Refill ()
        {
            panel.Fill ();
            Count ();
        }
    }
}
