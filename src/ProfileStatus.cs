/*
 * Turns the PROFILE line that victory.exe reports into fields, then answers from them whether each
 * feature's group applies and builds the text shown for it. Parse is the only place the fields are
 * filled from a line: it sets State and, depending on it, Folder, Why and File, then reads the
 * "key=value" parts. Has and the feature properties read State, ExeDiffers and Groups. WhyNot and
 * Summary put the same fields into words. A line that does not start with "PROFILE ", or that
 * names any state other than loaded, refused or not-loaded, becomes State "error" with the whole
 * line as Why.
 */
using System;
using System.IO;

namespace Foxhound
{
    // The title profile's status, as victory.exe reports it on its PROFILE line.
    internal class ProfileStatus
    {
        public const string Needed = "Needs the title profile";
        public string State = "unknown", Folder = "", File = "", Why = "";
        public string Tables = "", Roles = "", Bcpack = "";
        public string[] Groups = new string[0], Searched = new string[0], Others = new string[0];
        public bool ExeDiffers;
        public string Line = "";

        public bool Loaded { get { return State == "loaded"; } }

        /// <summary>Loaded, and applied to the copy of the game actually running.</summary>
        public bool Has(string group) { return Loaded && !ExeDiffers && Array.IndexOf(Groups, group) >= 0; }
        /// <summary>
        /// Output and Upscaler each need the scene_scale group as well as their own, so a profile
        /// missing scene_scale turns both off.
        /// </summary>
        public bool Output { get { return Has("native_output") && Has("scene_scale"); } }
        public bool Upscaler { get { return Has("upscaler_path") && Has("scene_scale"); } }
        public bool FrameRate { get { return Has("frame_rate"); } }
        public bool Canvas { get { return Has("interface_canvas"); } }

        public static ProfileStatus Parse(string answer)
        {
            ProfileStatus p = new ProfileStatus();
            p.Line = (answer ?? "").Trim();
            if (!p.Line.StartsWith("PROFILE ", StringComparison.Ordinal))
            {
                p.State = "error";
                p.Why = p.Line.Length > 0 ? p.Line : "victory.exe gave no answer";
                return p;
            }
            // Fields are split on " | "; the first holds the state and, after its first space, a
            // folder or a reason. Example: "PROFILE refused bad hash | x.bin | groups=a" gives
            // State "refused", Why "bad hash", File "x.bin", Groups ["a"].
            string[] f = p.Line.Substring(8).Split(new[] { " | " }, StringSplitOptions.None);
            string head = f[0].Trim();
            int sp = head.IndexOf(' ');
            p.State = sp < 0 ? head : head.Substring(0, sp);
            string rest = sp < 0 ? "" : head.Substring(sp + 1).Trim();
            // For refused, f[1] is the bare file name rather than a "key=value" part, so the loop
            // starts one field later.
            int from = 1;
            if (p.State == "loaded")
            {
                p.Folder = rest;
            }
            else if (p.State == "refused")
            {
                p.Why = rest;
                if (f.Length > 1) p.File = f[1].Trim();
                from = 2;
            }
            else if (p.State != "not-loaded")
            {
                p.State = "error";
                p.Why = p.Line;
                return p;
            }
            for (int i = from; i < f.Length; i++)
            {
                string part = f[i].Trim();
                int e = part.IndexOf('=');
                // Parts with no '=' or a leading '=' are skipped and unknown keys are ignored;
                // when a key repeats, its last value is the one kept.
                if (e <= 0) continue;
                string k = part.Substring(0, e), v = part.Substring(e + 1);
                if (k == "groups") p.Groups = v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                else if (k == "tables") p.Tables = v;
                else if (k == "roles") p.Roles = v;
                else if (k == "bcpack") p.Bcpack = v;
                else if (k == "file") p.File = v;
                else if (k == "exe") p.ExeDiffers = v == "differs";
                else if (k == "searched") p.Searched = v.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                else if (k == "others") p.Others = v.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }
            return p;
        }

        /// <summary>Why a group is not applied, told so it can be fixed rather than guessed at.</summary>
        public string WhyNot(string part)
        {
            if (!Loaded) return Needed;
            // The exe check comes first because Has reports every group as absent whenever
            // ExeDiffers is set.
            return ExeDiffers
                ? "The title profile is for another copy of the game's .exe"
                : "The title profile has no " + part + " part";
        }

        public string Summary()
        {
            if (Loaded) return "loaded " + Folder + " (groups " + (Groups.Length > 0 ? String.Join(",", Groups) : "none") + "; tables " + Tables + "; roles " + Roles + "; bcpack " + Bcpack + (ExeDiffers ? "; for another copy of the exe" : "") + ")";
            if (State == "not-loaded") return "not loaded (bcpack " + Bcpack + "; searched " + String.Join(";", Searched) + ")";
            if (State == "refused") return "refused: " + Why + " (" + File + ")";
            return State + (Why.Length > 0 ? ": " + Why : "");
        }
    }
}
