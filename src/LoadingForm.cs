/*
 * Shows a progress dialog while the game gets ready, with Cancel and an optional Skip that each
 * ask for confirmation before raising Cancelled or Skipped. The caller drives it through ShowStage
 * for text and progress and through CanSkip for whether skipping is offered. The form itself only
 * reports these choices to the caller.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Foxhound
{

// Shown while getting ready. "Skip: start now" appears only when skipping is
// allowed: it starts the game at once, what is already compiled is kept, and
// the rest compiles while playing.
internal class LoadingForm : ScaledForm
{
    private readonly Label stage;
    private readonly Label detail;
    private readonly ProgressBar bar;
    private readonly Button skip;
    public event Action Cancelled;
    public event Action Skipped;

    public LoadingForm()
    {
        Text = "Foxhound";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        // Without a control box the title bar shows no close button, so the Cancel button carries
        // that choice.
        ControlBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Back;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(560, 236);
        Label head = Theme.Label("Getting ready", Theme.Head, Theme.Text);
        head.Location = new Point(24, 18);
        stage = Theme.Label("", Theme.Body, Theme.Text);
        stage.Location = new Point(26, 66);
        bar = new ProgressBar();
        bar.Location = new Point(26, 94); bar.Size = new Size(508, 14);
        // Stays a marquee until ShowStage gets a usable count.
        bar.Style = ProgressBarStyle.Marquee; bar.MarqueeAnimationSpeed = 25;
        detail = new Label();
        detail.Font = Theme.Small; detail.ForeColor = Theme.Dim;
        detail.Location = new Point(26, 114); detail.Size = new Size(508, 66);
        Button cancel = Theme.Button("Cancel", false);
        cancel.Location = new Point(444, 186); cancel.Width = 90;
        cancel.Click += delegate
        {
            // Both prompts default to No, so pressing Enter does not stop or skip by accident, and
            // Cancelled is raised only on Yes.
            if (MessageBox.Show(this, "Stop getting ready and go back to the launcher?\n\nWhat is done so far is kept; the rest is done at the next start.",
                "Foxhound", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            if (Cancelled != null) Cancelled();
        };
        skip = Theme.Button("Skip: start now", false);
        skip.Location = new Point(276, 186); skip.Width = 158; skip.Visible = false;
        skip.Click += delegate
        {
            if (MessageBox.Show(this, "Start the game now?\n\nThe pipelines not compiled yet are compiled while you play. Until each is ready, what it draws is left out " +
                "(objects and effects can be missing) and the frame rate is low. What is compiled is kept for the next start.",
                "Foxhound", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // Disabled before raising Skipped so a second click cannot raise it again.
            skip.Enabled = false;
            if (Skipped != null) Skipped();
        };
        Controls.AddRange(new Control[]{ head, stage, bar, detail, skip, cancel });
    }

    /// <summary>
    /// Visibility and enabled state are set together, so calling CanSkip(true) after a skip makes
    /// the button clickable again.
    /// </summary>
    public void CanSkip(bool can) { skip.Visible = can; skip.Enabled = can; }

    /// <summary>
    /// The bar becomes determinate only when total is positive and done is not negative, and
    /// otherwise returns to a marquee. Maximum is set before Value and done is clamped to total,
    /// since Value may not exceed Maximum: done 30 of total 20 shows a full bar.
    /// </summary>
    public void ShowStage(string stageText, string detailText, int done, int total)
    {
        stage.Text = stageText;
        detail.Text = detailText;
        if (total > 0 && done >= 0)
        {
            bar.Style = ProgressBarStyle.Continuous;
            bar.Maximum = total;
            bar.Value = Math.Min(done, total);
        }
        else
        {
            bar.Style = ProgressBarStyle.Marquee;
        }
    }
}
}
