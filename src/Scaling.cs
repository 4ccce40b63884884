using System;
using System.Drawing;
using System.Windows.Forms;

namespace Foxhound
{
    // The interface grows with the display scaling Windows is using (150% makes every window
    // 50% larger). The forms are drawn from the sizes below, multiplied by Dpi, and a dialog
    // too tall for the screen gets a scroll bar instead of its buttons going off the bottom.
    internal static class Scaling
    {
        /// <summary>
        /// It must stay above Dpi: static fields initialize in text order, and Dpi reads screen.
        /// </summary>
        private static readonly float screen = ScreenDpi();
        // The display scaling the interface is drawn for: what Windows reports, unless the
        // FOXHOUND_TEST_DPI environment variable names another one (72 to 480, for drawing the
        // interface at a scaling this desk does not have; a wrong value is ignored).
        public static readonly float Dpi = TestDpi() > 0 ? TestDpi() : screen;

        private static float ScreenDpi()
        {
            try
            {
                // A zero handle gives a device context for the whole screen.
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    return g.DpiX > 0 ? g.DpiX : 96f;
            }
            catch (Exception)
            {
                return 96f;
            }
        }

        // The test scaling from FOXHOUND_TEST_DPI, zero when the variable is absent or wrong.
        private static float TestDpi()
        {
            string value = Environment.GetEnvironmentVariable("FOXHOUND_TEST_DPI");
            float dpi;
            // The invariant culture makes "120.5" parse the same under every locale. Values
            // outside 72 to 480, or unparsable ones, give 0, which means no test DPI.
            return value != null && float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dpi) && dpi >= 72 && dpi <= 480
                ? dpi : 0f;
        }

        // A font of `points` at the scaling the interface is drawn for.
        public static Font Font(string name, float points)
        {
            // Windows Forms already turns points into pixels at the real screen DPI, so only the
            // ratio is applied. At a real 96 dpi with a test DPI of 144, 9.5 pt becomes 14.25 pt;
            // without a test DPI the ratio is 1.
            return new Font(name, points * Dpi / screen);
        }

        // Called before a dialog's first layout: scales the layout written at 96 dpi, so the
        // sizes and the word wrapping are decided at the scaling above, and keeps the dialog on
        // the screen, scrolling what does not fit on it.
        public static void Fit(Form f)
        {
            const Single Ref = 96; // Windows.Forms.AutoScaleMode.Dpi runs from 96: Windows's own reference
            float factor = Dpi / Ref;
            Point point = f.Location;
            Size size = f.ClientSize;
            // Changes under 1% are not worth rescaling for.
            if (Math.Abs(factor - 1) >= 0.01f)
            {
                f.Scale(new SizeF(factor, factor));
                // Puts the form back where it was before Scale.
                f.Location = point;
            }
            // Taken from the client size captured before Scale: 640 x 210 at 144 dpi wants 960 x
            // 315.
            Size wanted = new Size((int)Math.Round(size.Width * factor), (int)Math.Round(size.Height * factor));
            Rectangle area = Screen.FromPoint(point).WorkingArea;
            // The border and title bar are measured after scaling, at their real size.
            int frameWidth = f.Width - f.ClientSize.Width;
            int frameHeight = f.Height - f.ClientSize.Height;
            // Only what the screen cannot show at all is given a scroll bar.
            bool vertical = wanted.Height + frameHeight > area.Height;
            bool horizontal = wanted.Width + frameWidth > area.Width;
            if (vertical || horizontal)
            {
                // Each bar takes room from the client area, so it is added to keep the other bar
                // from appearing as well.
                int dx = vertical ? SystemInformation.VerticalScrollBarWidth : 0;
                int dy = horizontal ? SystemInformation.HorizontalScrollBarHeight : 0;
                f.Size = new Size(
                    Math.Min(wanted.Width + frameWidth + dx, area.Width),
                    Math.Min(wanted.Height + frameHeight + dy, area.Height));
                f.AutoScroll = true;
                // The scrollable area is the full scaled client size, so every control can still
                // be reached.
                f.AutoScrollMinSize = wanted;
                // Moves the shrunk form inside the working area, left and top edges winning when
                // it is still too big.
                f.Location = new Point(
                    Math.Max(area.Left, Math.Min(f.Left, area.Right - f.Width)),
                    Math.Max(area.Top, Math.Min(f.Top, area.Bottom - f.Height)));
            }
        }
    }

    // The class the dialogs are built with: laid out like before (a 96 dpi base) and then
    // scaled for the monitor when shown.
    internal class ScaledForm : Form
    {
        private bool fitted;

        protected override void OnLoad(EventArgs e)
        {
            // OnLoad can run again for a form shown twice; scaling a second time would grow it
            // again.
            if (!fitted)
            {
                fitted = true;
                // Runs before base.OnLoad, so Load handlers already see the fitted size.
                Scaling.Fit(this);
            }
            base.OnLoad(e);
        }
    }
}
