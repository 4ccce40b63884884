using System;
using System.Collections.Generic;

namespace Foxhound
{
    // One-click presets: groups of the recommended settings for this hardware, with the
    // upscaler's mode set by the preset.
    internal static class Presets
    {
        /// <summary>
        /// Keys, Names and Texts are parallel by index. Current tries the keys in this order, so
        /// "recommended" wins when several presets match.
        /// </summary>
        public static readonly string[] Keys = { "recommended", "performance", "balanced", "quality" };
        public static readonly string[] Names = { "Recommended for this PC", "Best performance", "Balanced", "Best quality" };
        public static readonly string[] Texts =
        {
            "The settings for this PC's card, memory and monitor (measured on a 12 GB RTX card; rules for others).",
            "As Recommended, with the smallest tested scene for DLSS or FSR and the water's light left out where the title profile allows.",
            "As Recommended, with DLSS or FSR at Balanced.",
            "As Recommended, with DLSS or FSR at Quality (Balanced on cards under 10 GB)."
        };

        // The chosen pairs of a preset: the recommended ones, with the upscaler's mode set by
        // the preset and, for Best performance, the water's light left out where the title
        // profile is loaded.
        public static List<KeyValuePair<string, string>> Picks(string preset, Store s, Card card)
        {
            string found;
            // The notes are thrown away; presets only need the pairs.
            List<KeyValuePair<string, string>> picks = Recommended.For(s, card, out found, new List<string>());
            if (preset == "recommended")
                return picks;
            // 10 GB here is its own limit, separate from the 11.5 GB and 7 GB ones in Recommended.
            // A 12 GB card with the quality preset gets quality, an 8 GB card gets balanced.
            bool small = card.Gb > 0 && card.Gb < 10;
            string mode = preset == "performance" ? "performance" : (preset == "balanced" || small ? "balanced" : "quality");
            for (int i = 0; i < picks.Count; i++)
            {
                string key = picks[i].Key, value = picks[i].Value;
                // DLSS left "off" or at "dlaa" is kept. fsr_mode is present only when FSR was
                // chosen and is always overwritten.
                if ((key == "dlss" && value != "off" && value != "dlaa") || key == "fsr_mode")
                    picks[i] = new KeyValuePair<string, string>(key, mode);
                else if (key == "water" && preset == "performance" && Settings.Profile.Loaded)
                    picks[i] = new KeyValuePair<string, string>(key, "nopatches");
            }
            return picks;
        }

        // The stored setting for a key, the option's default when nothing is saved.
        private static string Now(Store s, Opt[] options, string key)
        {
            Opt o = Array.Find(options, delegate(Opt x) { return x.Key == key; });
            // With no option for the key, the store is asked with a null default.
            return s.Get(key, o == null ? null : o.Otherwise);
        }

        // The preset whose picks all match the current settings, or "custom".
        public static string Current(Store s, Card card)
        {
            Opt[] options = Settings.Options(card);
            foreach (string key in Keys)
            {
                bool all = true;
                // Each preset calls Recommended.For again, reading the monitor and RAM anew each
                // time.
                foreach (KeyValuePair<string, string> pick in Picks(key, s, card))
                    if (Now(s, options, pick.Key) != pick.Value)
                    {
                        all = false;
                        break;
                    }
                if (all)
                    return key;
            }
            return "custom";
        }

        // Sets the preset's picks (a setting not yet saved is set even to its default); returns
        // what moved.
        public static List<string> Apply(string preset, Store s, Card card)
        {
            Opt[] options = Settings.Options(card);
            List<string> changed = new List<string>();
            foreach (KeyValuePair<string, string> pick in Picks(preset, s, card))
            {
                // A key not yet saved is written even when the value equals its default, so the
                // value is fixed in the store.
                if (Now(s, options, pick.Key) != pick.Value || !s.Has(pick.Key))
                {
                    Opt o = Array.Find(options, delegate(Opt x) { return x.Key == pick.Key; });
                    // Only real differences are reported; a default written for the first time is
                    // not listed.
                    if (o != null && Now(s, options, pick.Key) != pick.Value)
                        changed.Add(o.Label + ": " + o.NameOf(pick.Value));
                    s.Set(pick.Key, pick.Value);
                }
            }
            // Saves even when nothing moved.
            s.Save();
            return changed;
        }
    }
}
