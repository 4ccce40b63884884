using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Foxhound
{
    /// <summary>
    /// Asks Windows how much memory a program can get before the game is started,
    /// and warns when RAM plus page file falls short of what the game needs.
    /// </summary>
    internal static class MemoryCheck
    {
        /// <summary>
        /// GiB of RAM plus page file asked for. The messages say the test PC uses about 48, so this
        /// leaves room above that.
        /// </summary>
        const double Needed = 52;

        [DllImport("kernel32.dll")]
        static extern bool GlobalMemoryStatusEx([In, Out] Status s);

        [StructLayout(LayoutKind.Sequential)]
        class Status
        {
            /// <summary>
            /// Must be the structure's size, 64 bytes (two uints and seven ulongs), or the call
            /// fails.
            /// </summary>
            public uint Length = 64;
            public uint Load;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtended;
        }

        /// <summary>RAM visible to Windows, in GiB (0 when the call fails).</summary>
        public static double RamGb()
        {
            Status s = new Status();
            if (!GlobalMemoryStatusEx(s)) return 0;
            return s.TotalPhys / (1024.0 * 1024 * 1024);
        }

        /// <summary>
        /// The words to show when the machine has too little room for the game, or
        /// null when it has enough (or when the question cannot be asked).
        /// </summary>
        public static string Warning()
        {
            Status s = new Status();
            if (!GlobalMemoryStatusEx(s)) return null;
            const double gib = 1024.0 * 1024 * 1024;
            double ram = s.TotalPhys / gib;
            double pageFileGb = MostPageFileGb();
            // Negative means some page file's size is managed by Windows, or the registry could
            // not be read. Both go to the growth estimate.
            if (pageFileGb < 0) return ManagedWarning(s, ram);
            // Example: 32 GB RAM and a fixed page file of at most 16384 MB gives 32 + 16 = 48,
            // short of 52.
            if (ram + pageFileGb >= Needed) return null;

            string pagefile = pageFileGb == 0 ? "no page file" : string.Format("a page file of at most {0:0} GB", pageFileGb);
            // {3} is the page file maximum needed, in MB, rounded up to whole GiB. With 32 GB RAM:
            // ceil(52 − 32) × 1024 = 20480 MB.
            return string.Format(
                "Windows can give programs at most {0:0} GB of memory on this PC: {1:0} GB of RAM and {2}.\n\n" +
                "While the game runs, the test PC uses about 48 GB of it. When Windows runs out, the game stops, often with \"Failed to allocate\".\n\n" +
                "Fix: Start, type \"View advanced system settings\", then Performance: Settings, Advanced, Virtual memory: Change. " +
                "Tick \"Automatically manage paging file size for all drives\" (or set a maximum of at least {3:0} MB), then restart Windows.\n\n" +
                "Play anyway?",
                ram + pageFileGb, ram, pagefile, Math.Ceiling(Needed - ram) * 1024);
        }

        // A page file whose size Windows manages can grow, to at most 3x RAM (at
        // least 4 GB) and an eighth of its drive, as far as the drive's free space
        // allows; the current page file size comes from the commit limit.
        static string ManagedWarning(Status s, double ram)
        {
            // TotalPageFile is the commit limit, RAM plus page file, so subtracting RAM leaves the
            // page file's current size. It is clamped at 0.
            return ManagedWarning(PagingFiles(), ram, Math.Max(0, ((double)s.TotalPageFile - s.TotalPhys) / (1024.0 * 1024 * 1024)), DriveGb);
        }

        static double[] DriveGb(string drive)
        {
            try
            {
                DriveInfo d = new DriveInfo(drive);
                // Free space then total size, in GiB. Null when the drive cannot be read.
                return new[] { d.AvailableFreeSpace / (1024.0 * 1024 * 1024), d.TotalSize / (1024.0 * 1024 * 1024) };
            }
            catch (Exception) { return null; }
        }

        // The warning for page files whose size Windows manages, from the registry
        // entries, the RAM, the current page file size and each drive's free and
        // total space. Null when there is enough room, when any page file has a
        // fixed size, or when a drive cannot be read. Kept apart from the reads of
        // Windows so it can be tested on any machine.
        internal static string ManagedWarning(string[] files, double ram, double now, Func<string, double[]> readDrive)
        {
            if (files == null) return null;
            // The page files' own drives.
            List<string> drives = new List<string>();
            foreach (string f in files)
            {
                string[] w = f.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                long initial, max;
                if (w.Length == 0) continue;
                // Managed means a '?' path, fewer than three words, or initial and maximum both 0.
                // Unparsable sizes count as fixed, and one fixed page file ends the estimate.
                bool managed = w[0].StartsWith("?") || w.Length < 3
                    || (Int64.TryParse(w[1], out initial) && Int64.TryParse(w[2], out max) && initial == 0 && max == 0);
                if (!managed) return null;
                // A path that does not start with a drive such as "D:" cannot be placed, so no
                // estimate is made.
                if (!w[0].StartsWith("?") && (w[0].Length < 2 || w[0][1] != ':')) return null;
                string drive = !w[0].StartsWith("?") ? w[0].Substring(0, 2)
                    : (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:");
                // Drives are compared upper-cased, so "c:" and "C:" count once.
                if (!drives.Contains(drive.ToUpperInvariant())) drives.Add(drive.ToUpperInvariant());
            }
            if (drives.Count == 0) return null;

            double free = 0, growable = 0;
            foreach (string drive in drives)
            {
                double[] d = readDrive(drive);
                if (d == null) return null;
                free += d[0];
                // Each drive's page file may grow to 3 × RAM (at least 4 GB), but no further than
                // an eighth of the drive. Example: 16 GB RAM on a 512 GB drive gives min(48, 64) =
                // 48.
                growable += Math.Min(Math.Max(3 * ram, 4), d[1] / 8);
            }

            // Growth is also held back by free space. Example: 16 GB RAM, 2 GB page file now, 20
            // GB free, 48 growable gives 16 + min(22, 48) = 38, short of 52.
            double maximum = ram + Math.Min(now + free, growable);
            if (maximum >= Needed) return null;
            string where = string.Join(", ", drives.ToArray());
            // Freeing space helps only when free space, not the cap, holds growth back and the cap
            // alone would reach 52. In the example 22 < 48 and 64 ≥ 52, so the advice is to free
            // ceil(52 − 38) = 14 GB.
            bool fix = now + free < growable && ram + growable >= Needed;
            return string.Format(
                "Windows manages the page file's size, but it can grow only so far: Windows can give programs at most about {0:0} GB of memory on this PC ({1:0} GB of RAM, a page file of {2:0} GB now on {3}, {4}).\n\n" +
                "While the game runs, the test PC uses about 48 GB of it. When Windows runs out, the game stops, often with \"Failed to allocate\".\n\n" +
                "Fix: {5}, then restart Windows.\n\n" +
                "Play anyway?", maximum, ram, now, where,
                fix ? string.Format("{0:0} GB free there", free) : string.Format("Windows grows it to at most {0:0} GB there", growable),
                fix ? string.Format("free at least {0:0} GB on {1}, or put the page file on a drive with more free space (Start, type \"View advanced system settings\", then Performance: Settings, Advanced, Virtual memory: Change)", Math.Ceiling(Needed - maximum), where)
                    : string.Format("set a page file of a fixed size instead (Start, type \"View advanced system settings\", then Performance: Settings, Advanced, Virtual memory: Change; untick \"Automatically manage\", choose \"Custom size\" with a maximum of at least {0:0} MB)", Math.Ceiling(Needed - ram) * 1024));
        }

        // The page files Windows keeps (HKLM\...\Memory Management\PagingFiles),
        // each "path initial-MB max-MB" or, for a part Windows manages the size of,
        // one that starts with '?'; null when the registry cannot be read.
        static string[] PagingFiles()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management"))
                {
                    // A missing key, or a value that is not a string list, gives null.
                    return k == null ? null : k.GetValue("PagingFiles") as string[];
                }
            }
            catch (Exception) { return null; }
        }

        // The sum of the largest size each page file may grow to, in GiB.
        // Negative when the registry cannot be read or any page file's size is
        // managed by Windows ('?' or initial and maximum 0).
        static double MostPageFileGb()
        {
            string[] files = PagingFiles();
            if (files == null) return -1;
            double total = 0;
            foreach (string f in files)
            {
                string[] words = f.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Blank entries are skipped. A list of only blanks, or an empty list, sums to 0,
                // read as no page file.
                if (words.Length == 0) continue;
                if (words[0].StartsWith("?") || words.Length < 3) return -1;
                long initial, max;
                if (!Int64.TryParse(words[1], out initial) || !Int64.TryParse(words[2], out max)) return -1;
                if (initial == 0 && max == 0) return -1;
                // Sizes are in MB. For example, "C:\pagefile.sys 4096 16384" adds 16.
                total += max / 1024.0;
            }
            return total;
        }
    }
}
