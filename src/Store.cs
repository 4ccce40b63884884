using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Foxhound
{
    /// <summary>
    /// The launcher's own memory, keyed by name and stored as plain text.
    /// </summary>
    internal class Store
    {
        /// <summary>
        /// When FOXHOUND_TEST_DIR is set and not empty, settings and logs move there. It is read
        /// once, when the type loads, so setting it later changes nothing.
        /// </summary>
        public static readonly string Dir = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FOXHOUND_TEST_DIR"))
            ? Environment.GetEnvironmentVariable("FOXHOUND_TEST_DIR")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "foxhound");
        public static readonly string LogDir = Path.Combine(Dir, "logs");
        static string FilePath { get { return Path.Combine(Dir, "launcher.ini"); } }

        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        /// <summary>
        /// Reads the stored settings.
        /// </summary>
        public static Store Load()
        {
            Store s = new Store();
            try
            {
                // A missing or unreadable file gives an empty store, not an error. Lines without
                // '=', or starting with it, are skipped, and a later duplicate key wins.
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int eq = line.IndexOf('=');
                    // Only the value is unescaped. The key runs up to the first '=', so a key must
                    // not contain one.
                    if (eq > 0) s.values[line.Substring(0, eq)] = Unescape(line.Substring(eq + 1));
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return s;
        }

        /// <summary>
        /// Suffix of the companion key remembering an older value. For example, "resolution.v2"
        /// holds "3440;1440".
        /// </summary>
        const string Newer = ".v2";

        // An older launcher's ids, mapped to the value used now.
        static readonly Dictionary<string, Dictionary<string, string>> Older = new Dictionary<string, Dictionary<string, string>> {
            { "resolution", new Dictionary<string, string> { { "3440", "1440" } } },
            { "dlss", new Dictionary<string, string> { { "ultraperformance", "performance" } } },
            { "framegen", new Dictionary<string, string> { { "5", "4" }, { "6", "4" } } },
            { "fps", new Dictionary<string, string> { { "none", "60" } } }
        };

        /// <summary>
        /// Reverses Save's escaping: "\n" becomes a newline, "\\" a backslash, and any other
        /// escaped character stands for itself. A trailing lone backslash is kept.
        /// </summary>
        static string Unescape(string v)
        {
            StringBuilder s = new StringBuilder(v.Length);
            for (int i = 0; i < v.Length; i++)
                if (v[i] == '\\' && i + 1 < v.Length) { i++; s.Append(v[i] == 'n' ? '\n' : v[i]); }
                else s.Append(v[i]);
            return s.ToString();
        }

        /// <summary>
        /// The stored value. When <see cref="Set"/> mapped an older value to a newer
        /// one and the newer one is still stored, the older value is given back.
        /// </summary>
        public string Get(string key, string otherwise)
        {
            string held;
            if (values.TryGetValue(key + Newer, out held))
            {
                // Example: with "resolution" = "1440" and "resolution.v2" = "3440;1440", Get gives
                // "3440". Once "resolution" holds anything else, the stored value is given
                // instead.
                int sep = held.LastIndexOf(';');
                string current;
                if (sep > 0 && values.TryGetValue(key, out current) && current == held.Substring(sep + 1))
                    return held.Substring(0, sep);
            }
            return values.TryGetValue(key, out held) ? held : otherwise;
        }
        public bool Has(string key) { return values.ContainsKey(key); }
        public void Set(string key, string value)
        {
            // Null is stored as the empty string.
            value = value ?? "";
            Dictionary<string, string> change;
            string newer;
            if (Older.TryGetValue(key, out change) && change.TryGetValue(value, out newer))
            {
                // An older launcher's value: the newer one is stored, and the older
                // one is remembered beside it together with what it was mapped to.
                values[key] = newer;
                values[key + Newer] = value + ";" + newer;
                return;
            }
            values[key] = value;
            // A current value replaces any remembered older one.
            values.Remove(key + Newer);
        }

        /// <summary>
        /// Writes all values to the settings file, sorted by key.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> kv in values)
                {
                    // Keys sort together, so related options sit next to each other;
                    // the value carries no line ending, but keep it safe regardless.
                    lines.Add(kv.Key + "=" + kv.Value.Replace("\r", "").Replace("\\", @"\\").Replace("\n", @"\n"));
                }
                // Ordinal sort keeps the file's order the same whatever the machine's culture.
                lines.Sort(StringComparer.Ordinal);
                // Written without a byte order mark. Write failures are dropped, and the previous
                // file may remain.
                File.WriteAllLines(FilePath, lines.ToArray(), new UTF8Encoding(false));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
