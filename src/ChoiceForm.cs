/*
 * Builds and shows a modal question with a wrapped text, a row of buttons laid out from the right
 * and an optional check box, then reports which button closed it. Ask creates the form, shows it
 * against the owner and reads the picked index and the box state before the form is disposed. Each
 * button's click handler writes its own index into picked and closes the form.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Foxhound
{
    // A small question: a text, buttons in a row ending at the right, the first of them the
    // default, and an optional tick box.
    internal class ChoiceForm : ScaledForm
    {
        private readonly CheckBox box;
        /// <summary>
        /// Stays -1 unless a button's Click runs, so closing the dialog any other way returns -1.
        /// </summary>
        private int picked = -1;

        private ChoiceForm (string title, string text, string[] buttons, string check)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Back; AutoScaleMode = AutoScaleMode.None;
            float s = Scaling.Dpi / 96f;

            Label body = Theme.Label (text, Theme.Body, Theme.Text);
            body.AutoSize = false;
            Size measured = TextRenderer.MeasureText (text, Theme.Body, new Size ((int) (560 * s), 0),
                                                      TextFormatFlags.WordBreak);
            // The text is measured in device pixels at a width of 560*s and then divided by s to
            // get back to 96-DPI layout units, with 10 added as slack. For example, at 144 DPI s
            // is 1.5, so a measured height of 90 gives 60 + 10 = 70.
            int text_height = (int) System.Math.Ceiling (measured.Height / s) + 10;
            body.Location = new Point (22, 18); body.Size = new Size (560, text_height);
            Controls.Add (body);

            int y = 18 + text_height + 8;
            if (check != null)
            {
                box = new CheckBox ();
                box.Text = check;
                box.AutoSize = true; box.Font = Theme.Small; box.ForeColor = Theme.Dim;
                box.Location = new Point (22, y);
                Controls.Add (box);
                y += 30;
            }

            int right = 582, index;
            // Buttons are laid out from the last one leftwards. The last button ends at x 582, and
            // each earlier button sits 10 to the left of the one after it, so button 0 ends up
            // leftmost.
            for (index = buttons.Length - 1; index >= 0; index--)
            {
                Button b = Theme.Button (buttons[index], index == 0);
                // The width is the text width in layout units plus 30 of padding, and never less
                // than 110.
                int width = System.Math.Max (110, (int) System.Math.Ceiling
                            (TextRenderer.MeasureText (buttons[index], b.Font).Width / s) + 30);
                right -= width;
                b.Location = new Point (right, y); b.Width = width;
                right -= 10;
                // Each handler needs its own copy of the index. A for-loop variable is shared by
                // every closure, so without this copy each handler would see its final value, -1.
                int value = index;
                b.Click += delegate { picked = value; Close (); };
                Controls.Add (b);
                if (index == 0) AcceptButton = b;
            }
            // Below the last row, 34 is left for the buttons and 18 for the bottom margin.
            ClientSize = new Size (604, y + 34 + 18);
        }

        // Returns the index of the button pressed (0 is the leftmost), or -1 when the
        // dialog is closed without answering. ticked gets the box when one is shown.
        public static int Ask (IWin32Window owner, string title, string text, string[] buttons, string check, out bool ticked)
        {
            using (ChoiceForm form = new ChoiceForm (title, text, buttons, check))
            {
                form.ShowDialog (owner);
                // This is read after ShowDialog returns but before the using block disposes the
                // form.
                ticked = form.box != null && form.box.Checked;
                return form.picked;
            }
        }
    }
}
