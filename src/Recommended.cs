/*
 * Works out recommended settings from what it can read about this PC: the primary display mode
 * through the Windows display API, the card's memory and RTX series, system memory, processor
 * threads and the title profile's state. For turns these into an ordered list of key-value picks,
 * a readable summary and notes, reading the store but not setting it. Ask shows each pick against
 * the stored value and, on Yes, writes the picks into the store and saves it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace Foxhound
{
    // Recommended settings for this PC: the graphics card, the memory, the processor and the
    // monitor. Each change says what it does and what it asks for.
    internal static class Recommended
    {
        // Card memory below which the Series S profile (1080p inside) is recommended.
        public const double SeriesXGb = 11.5;

        private static readonly bool SmallUltra = false;

        [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettingsW(string device, int mode, ref DevMode dm);

        // The display this PC is connected to: its size and refresh rate, zeros when Windows
        // gives nothing back.
        public static void Monitor(out int width, out int height, out int hz)
        {
            // Zeros come first so every out value is set even when the call fails or throws;
            // callers read a zero as "not found".
            width = height = hz = 0;
            // Any exception from the interop call is swallowed, which leaves the zeros.
            try
            {
                DevMode dm = new DevMode();
                // The API reads this size field to know which layout of the structure it was
                // handed, so it has to be filled in before the call.
                dm.Size = (short)Marshal.SizeOf(typeof(DevMode));
                // A null device name asks for the display of the calling thread; ~0 is -1,
                // ENUM_CURRENT_SETTINGS, the mode in use now rather than an entry from the list of
                // supported modes.
                if (EnumDisplaySettingsW(null, ~0, ref dm))
                {
                    width = dm.PelsWidth;
                    height = dm.PelsHeight;
                    hz = dm.DisplayFrequency;
                }
            }
            catch (Exception)
            {
            }
        }

        // The RTX series of the card (50 for "NVIDIA GeForce RTX 5070"), zero for anything else.
        public static int RtxSeries(Card card)
        {
            // Non-NVIDIA cards get 0 without their name being looked at.
            if (!card.Nvidia)
                return 0;
            // Two digits are captured and two more must follow: "RTX 4060 Ti" gives 40, "RTX3080"
            // gives 30 (the space is optional), and a name without four digits after RTX gives 0.
            Match m = Regex.Match(card.Name, @"RTX\s*(\d\d)\d\d");
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        // The options as key-value pairs, calibrated on a 12 GB-testbed machine and generalized
        // to cards with more or less memory below. What was found about the PC goes into
        // `found`, what was decided and what a value still asks for goes into `notes`.
        public static List<KeyValuePair<string, string>> For(Store store, Card card, out string found, List<string> notes)
        {
            int width, height, hz;
            Monitor(out width, out height, out hz);
            double ramGb = MemoryCheck.RamGb();
            int procs = Environment.ProcessorCount;
            ProfileStatus profile = Settings.Profile;
            // Each part says "not found" when its reading came back zero; the refresh rate is
            // shown only above 1, and RAM is rounded up, so 15.9 GB reads as "16 GB".
            found = string.Format(
                "Graphics card: {0}\n" +
                "Monitor: {1}\n" +
                "RAM: {2}\n" +
                "Processor: {3} threads\n" +
                "Title profile: {4}",
                card.Gb > 0 ? card.Name + ", " + card.Gb.ToString("0.#") + " GB" : "not found",
                width > 0 ? width + " x " + height + (hz > 1 ? ", " + hz + " Hz" : "") : "not found",
                ramGb > 0 ? Math.Ceiling(ramGb).ToString("0") + " GB" : "not found",
                procs,
                profile.Loaded ? (profile.ExeDiffers ? "loaded, for another copy of the .exe" : "loaded") : "not loaded");
            List<KeyValuePair<string, string>> picks = new List<KeyValuePair<string, string>>();

            // The stored resolution, 1440 when none is saved, survives only when no card was
            // found; every other branch below replaces it.
            string resolution = store.Get("resolution", "1440");
            // Resolution: what the card holds, and then what the monitor asks for.
            if (card.Gb <= 0)
                notes.Add("No graphics card was found: the resolution is left as it is.");
            else if (card.Gb < SeriesXGb)
            {
                // The first matching branch wins and memory is checked before the monitor, so an 8
                // GB card on a 4K monitor still gets 1080.
                resolution = "1080";
                notes.Add(string.Format("{0:0} GB of card memory: the Series S profile (1080p inside), the lightest on memory (the Series X profile takes about 11.6 GB). Close other programs that use the graphics card.", card.Gb));
            }
            else if (ramGb > 0 && ramGb < 20)
            {
                // Reached only with 11.5 GB or more of card memory: a 12 GB card in a PC with 16
                // GB of RAM gets 1080 here.
                resolution = "1080";
                notes.Add(string.Format("{0:0} GB of RAM: the Series S profile (1080p inside), the lighter of the two on the PC's memory. It still holds 22 to 25 GB (the Series X profile about 28 GB), so expect paging and stutter; close other programs and keep the page file on a fast drive. (A rule: no 16 GB PC was measured with both.)", Math.Ceiling(ramGb)));
            }
            else if (card.Gb >= 15.5 && height >= 2160)
            {
                // A card reported as 15.9 GB still passes the 15.5 test; the monitor height must
                // be at least 2160.
                resolution = "4k";
                notes.Add("4K monitor and 16 GB or more of card memory: 4K output. Not tested on the development PC, which has a 1440p monitor.");
            }
            else if (profile.Output)
            {
                // With the profile's output the picture is 1440 whatever the monitor; a note is
                // added only when it will be scaled down or up.
                resolution = "1440";
                if (height > 0 && height < 1440)
                    notes.Add(string.Format("The monitor is {0} x {1}: the 1440p picture is scaled to it.", width, height));
                else if (height >= 2160)
                    notes.Add("4K monitor, but under 16 GB of card memory: 1440p, scaled to the monitor.");
            }
            else
            {
                // Reached when the card has enough memory but no earlier case applied and the
                // profile gives no output.
                resolution = "4k";
                notes.Add("Without the title profile the Series X profile runs at the game's own 4K output, with no upscaling, which is heavier than 1440p. Load the title profile for the tested 1440p output and DLSS, then press this again.");
            }
            picks.Add(new KeyValuePair<string, string>("resolution", resolution));

            // The upscaler mode: by the card's memory and the chosen output.
            bool small = card.Gb > 0 && card.Gb < 7;
            // Under 11.5 GB the mode is performance; from 19.5 GB it is quality, or balanced at
            // 4K; in between balanced, or performance at 4K. A 16 GB card at 4K gets performance,
            // a 24 GB card at 1440 quality; with no card found (0 GB) only the resolution decides.
            string mode = small && SmallUltra ? "ultraperformance" : (card.Gb > 0 && card.Gb < SeriesXGb ? "performance" : (card.Gb >= 19.5 ? (resolution == "4k" ? "balanced" : "quality") : (resolution == "4k" ? "performance" : "balanced")));
            // Frame generation is left off; on RTX 40 and later cards the notes say when to turn
            // it on.
            int rtxSeries = RtxSeries(card);
            // A null reason is taken as the upscaler being available, as the branches below use
            // it.
            string whyNoDlss = Settings.DlssWhy(store, card);
            string whyNoFsr = Settings.FsrWhy(store);
            // DLSS where it is available; otherwise FSR on cards without RTX, where it is available.
            if (whyNoDlss == null)
            {
                // DLSS is paired with FSR off, so only one upscaler is ever picked.
                picks.Add(new KeyValuePair<string, string>("dlss", mode));
                picks.Add(new KeyValuePair<string, string>("fsr", "off"));
                // On RTX 40 and later with under 11.5 GB the stricter note is chosen instead of
                // the general one.
                if (rtxSeries >= 40 && card.Gb > 0 && card.Gb < SeriesXGb)
                    notes.Add("Frame generation stays off: it is meant for a game that already renders a steady 30 fps, which cards with under 12 GB of memory were not shown to hold. Leave it off unless the frame-rate counter shows 30 in busy scenes.");
                else if (rtxSeries >= 40)
                    notes.Add("Frame generation is left off. Turn it on only if the game already renders a steady 30 fps without it (the frame-rate counter shows the rendered rate); it then shows 60 (tested on a 12 GB card: 30 rendered, 60 shown) and needs some card memory of its own.");
            }
            else
            {
                // FSR is offered only to cards without an RTX series, so an RTX card without DLSS
                // gets FSR off and a note on what is missing, not an FSR fallback.
                if (whyNoFsr == null && (!card.Nvidia || rtxSeries == 0))
                {
                    picks.Add(new KeyValuePair<string, string>("fsr", "auto"));
                    // fsr_mode is added only here and dlss only in the branch above; Presets
                    // rewrites whichever of the two is present.
                    picks.Add(new KeyValuePair<string, string>("fsr_mode", mode));
                    notes.Add("No DLSS on this card: FSR upscaling (FSR 4 where AMD's driver offers it, else 3.1). Not measured on the development PC.");
                }
                else
                {
                    picks.Add(new KeyValuePair<string, string>("fsr", "off"));
                    // Checked in order, the profile before the Streamline folder; an NVIDIA card
                    // without an RTX series of 20 or more gets no note here.
                    if (card.Nvidia && rtxSeries >= 20 && !profile.Upscaler)
                        notes.Add("DLSS needs the title profile: load it, then press this again.");
                    else if (card.Nvidia && rtxSeries >= 20 && Settings.StreamlineDir(store).Length == 0)
                        notes.Add("DLSS is not set up: choose the Streamline SDK folder (All settings, Folders), then press this again.");
                    else if (!card.Nvidia && card.Gb > 0)
                        notes.Add("No DLSS on this card. FSR upscaling needs the title profile and AMD's FidelityFX upscaler DLL (All settings, Folders); with both, press this again.");
                }
            }
            // The remaining engine settings.
            picks.Add(new KeyValuePair<string, string>("framegen", "0"));
            picks.Add(new KeyValuePair<string, string>("fps", "title"));
            // The 60 fps note needs both 30 GB of RAM and 12 threads; otherwise the note names
            // what is lacking.
            if (ramGb >= 30 && procs >= 12)
                notes.Add("Frame rate 30, steady. 60 can be chosen by hand (it needs the title profile): more frames in light scenes (about 39 fps tested), busy scenes stay near 20-30, so the rate swings.");
            else
                notes.Add("Frame rate 30, steady (60 also needs 30 GB of RAM and 12 processor threads or more).");
            // These five picks do not depend on the hardware; Presets may later turn water into
            // nopatches.
            picks.Add(new KeyValuePair<string, string>("vram", "auto"));
            picks.Add(new KeyValuePair<string, string>("textures", "auto"));
            picks.Add(new KeyValuePair<string, string>("ambient", "0.8"));
            picks.Add(new KeyValuePair<string, string>("water", "light"));
            picks.Add(new KeyValuePair<string, string>("rt", "off"));
            if (!profile.Loaded)
                notes.Add("No title profile: textures packed with BCPack show flat grey, lit rooms and places flood with white glare (the light estimate needs the profile) and some known shader faults are not fixed. Load it for the tested picture.");
            // Adds to the earlier 1080 note when RAM is under 20 GB, so a 16 GB PC gets both.
            if (ramGb > 0 && ramGb < 30)
                notes.Add(string.Format("{0:0} GB of RAM: the tested PC has 32 GB, and the game uses about 48 GB of memory in all. The page file must cover the rest (Play warns when it cannot).", ramGb));
            if (procs < 12)
                notes.Add(string.Format("{0} processor threads (tested: 16): the processor is the limit in busy scenes, expect under 30 fps there.", procs));
            // The order of the picks is the order Ask lists them in.
            return picks;
        }

        // Asks, lists what would change and what would be left as it is, and applies on Yes.
        public static bool Ask(IWin32Window owner, Store store, Card card, bool quiet, string lead)
        {
            string found;
            List<string> notes = new List<string>();
            List<KeyValuePair<string, string>> picks = For(store, card, out found, notes);
            // The options give each pick its label and the readable names of its values.
            Opt[] options = Settings.Options(card);

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (!String.IsNullOrEmpty(lead))
                sb.Append(lead).Append("\n\n");
            // What was found on this PC goes above what was chosen.
            sb.Append("Found on this PC\n").Append(found).Append("\n\nRecommended\n");
            // Counts only listed picks whose stored value differs; it decides between the
            // information box and the Yes/No question.
            int changed = 0;
            foreach (KeyValuePair<string, string> pick in picks)
            {
                Opt o = Array.Find(options, delegate(Opt x) { return x.Key == pick.Key; });
                // A pick with no matching option is neither listed nor counted, yet it is still
                // written on Yes.
                if (o == null)
                    continue;
                // A wanted value not among the option's values skips the pick; a stored value not
                // among them gives -1, shown as "?" and counted as a change.
                int wanted = Array.IndexOf(o.Values, pick.Value);
                int now = Array.IndexOf(o.Values, store.Get(o.Key, o.Otherwise));
                if (wanted < 0)
                    continue;
                sb.Append(o.Label).Append(": ").Append(o.Names[wanted]);
                if (now != wanted)
                {
                    changed++;
                    sb.Append("   (now: ").Append(now < 0 ? "?" : o.Names[now]).Append(")");
                }
                sb.Append("\n");
            }
            if (notes.Count > 0)
            {
                sb.Append("\nNotes\n");
                foreach (string n in notes)
                    sb.Append("- ").Append(n).Append("\n");
            }
            sb.Append("\nMeasured on one PC (a 12 GB RTX card, 1440p). For other hardware these are rules, not test results.");

            if (changed == 0)
            {
                // quiet hides only this "already set" box; the Yes/No question below is shown
                // either way.
                if (!quiet)
                    MessageBox.Show(owner, sb.ToString() + "\n\nThe settings are these already.", "Recommended settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            if (MessageBox.Show(owner, sb.ToString() + "\n\nSet " + (changed == 1 ? "this 1 setting" : "these " + changed + " settings") + "?", "Recommended settings", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return false;
            // Every pick is written, including those left out of the list, and the store is saved
            // once after them all.
            foreach (KeyValuePair<string, string> pick in picks)
                store.Set(pick.Key, pick.Value);
            store.Save();
            return true;
        }

        /// <summary>
        /// The sequential Unicode layout has to follow the wide DEVMODE structure field by field:
        /// only Size, PelsWidth, PelsHeight and DisplayFrequency are read, but their offsets depend
        /// on every field before them, and the native union is laid out with its display members.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DevMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            public short SpecVersion;
            public short DriverVersion;
            public short Size;
            public short DriverExtra;
            public int Fields;
            public int PositionX;
            public int PositionY;
            public int DisplayOrientation;
            public int DisplayFixedOutput;
            public short Color;
            public short Duplex;
            public short YResolution;
            public short TTOption;
            public short Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
            public short LogPixels;
            public int BitsPerPel;
            public int PelsWidth;
            public int PelsHeight;
            public int DisplayFlags;
            public int DisplayFrequency;
            public int ICMMethod;
            public int ICMIntent;
            public int MediaType;
            public int DitherType;
            public int Reserved1;
            public int Reserved2;
            public int PanningWidth;
            public int PanningHeight;
        }
    }
}
