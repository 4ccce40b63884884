using System;

namespace Foxhound
{
    /// <summary>
    /// One named line in launcher.ini. Values are the ids stored in the file;
    /// Names are what is shown for them.
    /// </summary>
    internal class Opt
    {
        public string Group, Key, Label;
        public bool Live;
        public string Otherwise;
        public string[] Values, Names;

        // Extra words to show beside the label; null when the label says it all.
        public string Hint;
        public Opt(string group, string key, string label, bool live, string otherwise, string[] values, string[] names, string hint)
        {
            Group = group;
            Key = key;
            Label = label;
            Live = live;
            Otherwise = otherwise;
            Values = values;
            Names = names;
            Hint = hint;
        }

        /// <summary>
        /// Values and Names are paired by index, so Names must be at least as long as Values. An id
        /// not in Values is shown as itself.
        /// </summary>
        public string NameOf(string value)
        {
            int i = Array.IndexOf(Values, value);
            return i < 0 ? value : Names[i];
        }
    }
}
