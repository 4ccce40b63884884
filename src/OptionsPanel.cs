/*
 * Builds one drop-down row per option of a card, grouped under section headings, and keeps each
 * box in step with the settings store. Fill rebuilds every box from the store and the reasons
 * Settings gives. OnPick writes a pick, may ask follow-up questions that change other settings,
 * then saves, refills and raises Changed. A snapshot of stored values taken at construction lets
 * WaitingForRestart count changed options that need a restart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Foxhound
{

// One panel of choice rows over one card's options. Every choice is written
// to the settings store at once. Unavailable choices keep their row, disabled,
// with the reason as its only item; choices that do not apply now carry the
// reason after their name.
internal class OptionsPanel : Panel
{
	private const int LabelWidth = 196;
	private const int Row = 32;

	private readonly Store store;
	private readonly Card card;
	private readonly Opt[] options;
	private readonly Dictionary<string, ComboBox> boxes = new Dictionary<string, ComboBox>();
	/// <summary>
	/// Stored values as they were when the panel was built, which WaitingForRestart compares
	/// against.
	/// </summary>
	private readonly Dictionary<string, string> atStart = new Dictionary<string, string>();
	/// <summary>
	/// True while Fill sets selections, so OnPick ignores the SelectedIndexChanged events that Fill
	/// itself causes.
	/// </summary>
	private bool filling;
	public readonly Label Hint;
	public event Action<Opt> Changed;

	public OptionsPanel(Store store, Card card, bool menu, int width, Label hint)
	{
		this.store = store;
		this.card = card;
		options = Settings.Options(card);
		BackColor = Theme.Back;
		Width = width;
		// In menu mode, extra reserves a right-hand column for the "at once" or "after restart"
		// tag.
		int y = 0, extra = menu ? 96 : 0;
		string group = null;
		foreach (Opt o in options)
		{
			if (o.Group != group)
			{
				// A new group adds a 10 pixel gap after the previous group, with none before the
				// first, then 36 pixels for its heading.
				if (group != null) y += 10;
				group = o.Group;
				Theme.Section(this, o.Group, 0, y, width);
				y += 36;
			}
			Label lab = Theme.Label(o.Label, Theme.Body, Theme.Text);
			lab.Location = new Point(0, y + 5);
			Controls.Add(lab);
			ComboBox box = new ComboBox();
			box.DropDownStyle = ComboBoxStyle.DropDownList;
			box.FlatStyle = FlatStyle.Flat;
			box.BackColor = Theme.Panel; box.ForeColor = Theme.Text; box.Font = Theme.Body;
			// With width 600, a menu panel gets a box of 600 - 196 - 96 - 10 = 298 pixels, and any
			// other panel gets 404.
			box.Location = new Point(LabelWidth, y); box.Width = width - LabelWidth - extra - (menu ? 10 : 0);
			box.Tag = o;
			box.SelectedIndexChanged += OnPick;
			box.Enter += delegate(object sender, EventArgs e) { ShowHint((Opt) ((ComboBox) sender).Tag); };
			lab.Cursor = Cursors.Hand;
			lab.Click += delegate(object sender, EventArgs e) { ShowHint(o); };
			Controls.Add(box);
			boxes[o.Key] = box;
			if (menu)
			{
				Label when = Theme.Label(o.Live ? "at once" : "after restart", Theme.Small, o.Live ? Theme.Good : Theme.Accent);
				when.Location = new Point(width - extra, y + 6); Controls.Add(when);
			}
			y += Row;
		}
		// With a shared hint label the panel is only as tall as its rows. Otherwise it adds its
		// own hint label below them and 72 pixels of height for it.
		if (hint != null)
		{
			Hint = hint;
			Height = y;
		}
		else
		{
			Hint = new Label();
			Hint.Font = Theme.Small; Hint.ForeColor = Theme.Dim; Hint.BackColor = Theme.Back;
			Hint.Location = new Point(0, y + 4); Hint.Size = new Size(width, 64);
			Controls.Add(Hint);
			Height = y + 72;
		}
		Fill();
		// Taken after Fill, which writes nothing to the store because filling is set, so the
		// snapshot matches the stored values.
		foreach (Opt o in options) atStart[o.Key] = store.Get(o.Key, o.Otherwise);
	}

	public void Fill()
	{
		filling = true;
		foreach (Opt o in options)
		{
			ComboBox box = boxes[o.Key];
			string reason = Settings.RowWhy(store, card, o.Key);
			box.BeginUpdate();
			box.Items.Clear();
			int width = 0;
			// A row reason replaces all values with one disabled item that shows the reason.
			if (reason != null)
			{
				box.Items.Add(reason); box.SelectedIndex = 0; box.Enabled = false;
			}
			else
			{
				foreach (string v in o.Values)
				{
					string why = Settings.ValueWhy(store, card, o.Key, v);
					string text = o.NameOf(v) + (why == null ? "" : " (" + Settings.Lower(why) + ")");
					box.Items.Add(text);
					width = Math.Max(width, TextRenderer.MeasureText(text, box.Font).Width);
				}
				int at = Array.IndexOf(o.Values, store.Get(o.Key, o.Otherwise));
				// Selects the stored value. An unknown stored value falls back to Otherwise, and
				// to the first item if Otherwise is not among Values either.
				box.SelectedIndex = at < 0 ? Math.Max(0, Array.IndexOf(o.Values, o.Otherwise)) : at;
				box.Enabled = true;
			}
			// The drop-down is never narrower than the box, and it widens to fit the longest item
			// plus a scroll bar.
			box.DropDownWidth = Math.Max(box.Width, width + SystemInformation.VerticalScrollBarWidth + 8);
			box.EndUpdate();
		}
		filling = false;
	}

	/// <summary>
	/// Strings compare by value, so setting an option back to its starting value stops it counting.
	/// </summary>
	public int WaitingForRestart()
	{
		int waiting = 0;
		foreach (Opt o in options)
			if (!o.Live && atStart[o.Key] != store.Get(o.Key, o.Otherwise)) waiting++;
		return waiting;
	}

	private void ShowHint(Opt o)
	{
		string reason = Settings.RowWhy(store, card, o.Key);
		// A row reason wins. Only when there is none is the current value checked for a reason of
		// its own.
		string why = reason == null ? Settings.ValueWhy(store, card, o.Key, store.Get(o.Key, o.Otherwise)) : null;
		string note = reason != null ? reason + ". "
			: why != null ? "Your choice does not apply now: " + Settings.Lower(why) + ". " : "";
		Hint.Text = o.Label + ": " + note + o.Hint;
	}

	private void OnPick(object sender, EventArgs e)
	{
		if (filling) return;
		ComboBox box = (ComboBox) sender;
		Opt o = (Opt) box.Tag;
		// Ignores any index outside Values.
		if (box.SelectedIndex < 0 || box.SelectedIndex >= o.Values.Length) return;
		string v = o.Values[box.SelectedIndex];
		// software placement on a card with little video memory asks first:
		// what it places can overflow into system memory, far lower frame rates
		if (o.Key == "rt" && v == "software" && card.Gb > 0 && card.Gb < 12)
		{
			if (MessageBox.Show(box.FindForm(), string.Format(
				"Software ray tracing places up to 4 GB more on the card. This card has {0:0.#} GB: the game's memory can " +
				"overflow into the PC's memory, which is slower, and frame rates can fall far.\n\nTurn it on anyway?", card.Gb),
				"Foxhound", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
			{ Fill(); return; }
		}
		// Stored before the checks below so that they read the new value.
		store.Set(o.Key, v);
		// FSR 3 or Lossless Scaling frame generation next to DLSS Quality or
		// DLAA froze the development PC: DLSS Balanced is offered.
		{
		string framegen = store.Get("framegen", "0");
		string dlss = store.Get("dlss", "balanced");
		// Asked only when the framegen option itself changed and DLSS is on at Quality or DLAA.
		if (o.Key == "framegen" && (framegen == "fsr" || framegen == "lossless") && (dlss == "quality" || dlss == "dlaa") && Settings.DlssOn(store, card))
		{
			if (MessageBox.Show(box.FindForm(), "AMD FSR 3 or Lossless Scaling frame generation together with DLSS " + (dlss == "dlaa" ? "DLAA" : "Quality") +
				" froze the development PC; with DLSS Balanced it did not.\n\nSet DLSS to Balanced? (No keeps your choice.)",
				"Foxhound", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
				store.Set("dlss", "balanced");
		}
		// AMD frame generation cannot start without DLSS or FSR upscaling
		bool upscaling = (Settings.DlssOn(store, card) && store.Get("dlss", "balanced") != "dlaa") || Settings.FsrOn(store, card);
		// Asked after a change to framegen, fsr or dlss that leaves FSR frame generation without
		// upscaling, and only when Settings.FsrWhy gives no reason. Yes turns FSR upscaling on
		// and, if DLSS was at DLAA, turns DLSS off.
		if ((o.Key == "framegen" || o.Key == "fsr" || o.Key == "dlss") && store.Get("framegen", "0") == "fsr" && !upscaling && Settings.FsrWhy(store) == null)
		{
			if (MessageBox.Show(box.FindForm(), "AMD FSR frame generation needs DLSS or FSR upscaling: without one the game can stop on its own check, and frame generation stays off.\n\n" +
				"Turn FSR upscaling on" + (store.Get("dlss", "balanced") == "dlaa" ? " in place of DLSS DLAA (DLAA upscales nothing)" : "") + "? (No keeps your choice.)",
				"Foxhound", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
			{
				store.Set("fsr", "auto");
				if (store.Get("dlss", "balanced") == "dlaa") store.Set("dlss", "off");
			}
		}
		}
		store.Save();
		// Refilled after saving because one pick, or the follow-up answers, can change other rows'
		// reasons and values.
		Fill();
		ShowHint(o);
		if (Changed != null) Changed(o);
	}
}
}
