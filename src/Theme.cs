/*
 * Holds the program's shared look, a dark palette and a set of fonts, and makes labels, section
 * headings and buttons in it. The fonts are made once, when the type is first used, through
 * Scaling.Font, so they already carry the display scaling, while positions and sizes stay at the
 * 96 dpi base for ScaledForm to scale. FolderForm builds a small dialog from these pieces in which
 * a path is typed, pasted or browsed to, and its Ask returns the trimmed path or null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Foxhound
{
    internal static class Theme
    {
        // Dark and warm: cinema at night.
        public static readonly Color Back = Color.FromArgb(24, 26, 31);
        public static readonly Color Panel = Color.FromArgb(34, 37, 44);
        public static readonly Color Text = Color.FromArgb(232, 234, 238);
        public static readonly Color Dim = Color.FromArgb(160, 166, 178);
        public static readonly Color Accent = Color.FromArgb(232, 142, 48);
        public static readonly Color Good = Color.FromArgb(120, 200, 130);
        public static readonly Color Line = Color.FromArgb(58, 62, 72);

        /// <summary>
        /// Each font is created once for the life of the program and shared by every control that
        /// uses it.
        /// </summary>
        public static readonly Font Body = Scaling.Font("Segoe UI", 9.5f);
        public static readonly Font Small = Scaling.Font("Segoe UI", 8.5f);
        public static readonly Font Strong = Scaling.Font("Segoe UI Semibold", 10f);
        public static readonly Font SectionFont = Scaling.Font("Segoe UI Semibold", 11f);
        public static readonly Font Head = Scaling.Font("Segoe UI Semibold", 17f);
        public static readonly Font PlayFont = Scaling.Font("Segoe UI Semibold", 14f);

        /// <summary>
        /// Adds a heading label and a one-pixel rule 26 pixels below it to the parent, w pixels
        /// wide; only the label is returned.
        /// </summary>
        public static Label Section(Control parent, string text, int x, int y, int w)
        {
            Label l = Label(text, SectionFont, Theme.Text);
            l.Location = new Point(x, y);
            Panel line = new Panel();
            line.BackColor = Line;
            line.Location = new Point(x, y + 26);
            line.Size = new Size(w, 1);
            parent.Controls.Add(l);
            parent.Controls.Add(line);
            return l;
        }

        /// <summary>
        /// The accent button is filled with the accent color, black text and a new larger font on
        /// each call; the plain one uses the panel color and the shared Body font. Height 34 is at
        /// the 96 dpi base.
        /// </summary>
        public static Button Button(string text, bool accent = false)
        {
            return new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = accent ? Theme.Accent : Color.FromArgb(70, 75, 88) },
                BackColor = accent ? Theme.Accent : Theme.Panel,
                ForeColor = accent ? Color.Black : Theme.Text,
                Font = accent ? Scaling.Font("Segoe UI Semibold", 10.5f) : Body,
                Height = 34
            };
        }

        public static Label Label(string text, Font font, Color color)
        {
            // AutoSize makes the label take the size of its text; callers that need wrapping turn
            // it off and set a size.
            return new Label { Text = text, Font = font, ForeColor = color, BackColor = Color.Transparent, AutoSize = true };
        }
    }

    // A folder picker in the program's own style: the path can be typed or pasted, or chosen
    // with Browse.
    internal class FolderForm : ScaledForm
    {
        private readonly TextBox box = new TextBox();

        private FolderForm(string description, string start, bool newFolder)
        {
            Text = "Foxhound";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Back;
            // The layout is written at the 96 dpi base and fitted to the monitor when shown.
            AutoScaleMode = AutoScaleMode.None;
            // Written at the 96 dpi base; Scaling.Fit scales it when the form loads.
            ClientSize = new Size(640, 210);
            Label prompt = Theme.Label(description, Theme.Body, Theme.Text);
            // A fixed 600 by 84 box lets a long description wrap instead of widening the dialog.
            prompt.AutoSize = false;
            prompt.Location = new Point(20, 14);
            prompt.Size = new Size(600, 84);
            Label hint = Theme.Label("Type or paste the folder's path, or choose it with Browse.", Theme.Small, Theme.Dim);
            hint.Location = new Point(20, 102);
            box.Font = Theme.Body;
            box.Location = new Point(20, 124);
            box.Width = 490;
            box.BackColor = Theme.Panel;
            box.ForeColor = Theme.Text;
            box.BorderStyle = BorderStyle.FixedSingle;
            box.Text = start ?? "";
            Button browse = Theme.Button("Browse...", false);
            browse.Location = new Point(520, 120);
            browse.Width = 100;
            browse.Click += delegate
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog())
                {
                    d.Description = description;
                    d.ShowNewFolderButton = newFolder;
                    // Browse opens at the typed path only if that folder exists; otherwise the
                    // picker starts where it chooses.
                    if (System.IO.Directory.Exists(Chosen))
                        d.SelectedPath = Chosen;
                    if (d.ShowDialog(this) == DialogResult.OK)
                        box.Text = d.SelectedPath;
                }
            };
            Button ok = Theme.Button("OK", true);
            ok.Location = new Point(410, 162);
            ok.Width = 100;
            // Clicking OK or Cancel closes the dialog with that result; AcceptButton and
            // CancelButton add Enter and Esc.
            ok.DialogResult = DialogResult.OK;
            Button cancel = Theme.Button("Cancel", false);
            cancel.Location = new Point(520, 162);
            cancel.Width = 100;
            cancel.DialogResult = DialogResult.Cancel;
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { prompt, hint, box, browse, ok, cancel });
        }

        private string Chosen
        {
            // Spaces, then surrounding quotes, then spaces again are trimmed, so a pasted value of
            // ' "D:\Tools\sdk" ' becomes D:\Tools\sdk.
            get { return box.Text.Trim().Trim('"').Trim(); }
        }

        /// <summary>
        /// Returns null on Cancel and also when OK was pressed with an empty or blank path.
        /// </summary>
        public static string Ask(IWin32Window owner, string description, string start, bool newFolder)
        {
            using (FolderForm f = new FolderForm(description, start, newFolder))
                return f.ShowDialog(owner) == DialogResult.OK && f.Chosen.Length > 0 ? f.Chosen : null;
        }
    }
}
