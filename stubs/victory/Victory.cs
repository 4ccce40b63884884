// Stand-in for victory.exe, the program that sits beside the launcher and runs the game.
// It answers the launcher's commands in victory.exe's words and does the plain part of the
// work for real: it checks and installs the title profile (in its own plain form, below),
// records the game's files as translated shaders and the pipelines each run meets, compiles
// (records) them on warm, counts and clears the cache, and shows a window in the game's place.
// Nothing is translated, downloaded or drawn.
//
// Its title profile, profile.toml:
//   exe_sha256 = "<SHA-256 of the game's .exe, hex>"
//   groups = ["native_output", "scene_scale", "upscaler_path", "frame_rate", "interface_canvas"]
//   tables = ["pipelines"]        (each needs <name>.bin beside it)
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace Victory
{
    /// <summary>
    /// Answers the launcher's command lines. Main picks a handler by the first argument and its
    /// subcommand. Each handler's return value becomes the exit code, and an unknown command or any
    /// exception prints "Error: " and a reason to standard error and gives 1. Title-profile status
    /// and install both end by printing the one PROFILE line that Answer builds from the first
    /// profile.toml Found turns up; any later finds are listed as others. Shaders, Warm, Caches and
    /// Run share the cache folder from CacheDir, with records kept under Version. Each run appends
    /// 24 new pipeline names to pipelines.txt, and only a later warm records them under
    /// pipelines/Version, skipping any that are already there. Run shows a window that prints F1
    /// and F2 presses as victory-key lines. While VICTORY_RECORD is set, it checks every 200 ms for
    /// a go file there, writes a capture file and deletes go.
    /// </summary>
    internal static class Program
    {
        // The version whose translated shaders and compiled pipelines are this build's own.
        const string Version = "stand-in-1";

        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                string command = args.Length > 0 ? args[0] : "";
                if (command == "title-profile" && args.Length >= 3 && args[1] == "status") return Status(args[2]);
                if (command == "title-profile" && args.Length >= 4 && args[1] == "install") return Install(args[2], args[3]);
                if (command == "shaders" && args.Length >= 2) return Shaders(args[1]);
                if (command == "warm") return Warm();
                if (command == "run" && args.Length >= 2) return Run(args);
                if (command == "get-d3d12") return GetD3d12();
                if (command == "caches") return Caches(args);
                return Fail("unknown command: " + string.Join(" ", args));
            }
            catch (Exception e) { return Fail(e.Message); }
        }

        static int Fail(string why)
        {
            Console.Error.WriteLine("Error: " + why);
            return 1;
        }

        static string Env(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        static string CacheDir()
        {
            return Env("VICTORY_CACHE_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "victory", "cache");
        }

        static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        // ----- the title profile -----

        class Profile
        {
            public string File, Sha, Why;
            public List<string> Groups = new List<string>(), Tables = new List<string>();
        }

        static Profile Read(string file)
        {
            Profile p = new Profile { File = file };
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq <= 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                if (key == "exe_sha256") p.Sha = value.Trim('"').ToLowerInvariant();
                else if (key == "groups") p.Groups = Items(value);
                else if (key == "tables") p.Tables = Items(value);
            }
            if (string.IsNullOrEmpty(p.Sha)) p.Why = "no exe_sha256, so it is no title profile";
            return p;
        }

        // ["a", "b"] as a list.
        static List<string> Items(string value)
        {
            List<string> items = new List<string>();
            foreach (string item in value.Trim('[', ']').Split(','))
                if (item.Trim().Trim('"').Length > 0) items.Add(item.Trim().Trim('"'));
            return items;
        }

        static bool Bcpack(string folder)
        {
            string named = Env("VICTORY_BCPACK_TABLES");
            return (named != null && File.Exists(named)) || (folder != null && File.Exists(Path.Combine(folder, "bcpack-tables.bin")));
        }

        // Every profile.toml found, in the order it is looked for: VICTORY_TITLE_PROFILE (a file),
        // VICTORY_TITLE_PROFILE_DIR, beside the launcher and in a folder inside it, beside the game.
        static List<string> Found(string exe, List<string> searched)
        {
            List<string> found = new List<string>();
            string named = Env("VICTORY_TITLE_PROFILE");
            if (named != null && File.Exists(named)) found.Add(Path.GetFullPath(named));
            List<string> folders = new List<string>();
            if (Env("VICTORY_TITLE_PROFILE_DIR") != null) folders.Add(Env("VICTORY_TITLE_PROFILE_DIR"));
            string launcher = Env("VICTORY_LAUNCHER_DIR");
            if (launcher != null && Directory.Exists(launcher))
            {
                folders.Add(launcher);
                string[] inside = Directory.GetDirectories(launcher);
                Array.Sort(inside, StringComparer.Ordinal);
                folders.AddRange(inside);
            }
            folders.Add(Path.GetDirectoryName(Path.GetFullPath(exe)));
            foreach (string folder in folders)
            {
                searched.Add(folder);
                string file = Path.GetFullPath(Path.Combine(folder, "profile.toml"));
                if (File.Exists(file) && !found.Contains(file)) found.Add(file);
            }
            return found;
        }

        // The PROFILE line for the game's .exe.
        static string Answer(string exe)
        {
            List<string> searched = new List<string>();
            List<string> found = Found(exe, searched);
            if (found.Count == 0)
                return "PROFILE not-loaded | bcpack=" + (Bcpack(null) ? "ok" : "missing") + " | searched=" + string.Join(";", searched);
            Profile p = Read(found[0]);
            if (p.Why != null) return "PROFILE refused " + p.Why + " | " + p.File;
            string folder = Path.GetDirectoryName(p.File);
            List<string> missing = p.Tables.FindAll(t => !File.Exists(Path.Combine(folder, t + ".bin")));
            bool same = p.Sha == Sha256(File.ReadAllBytes(exe)) || Env("VICTORY_PROFILE_ANY_EXE") == "1";
            return "PROFILE loaded " + folder + " | groups=" + string.Join(",", p.Groups)
                + " | tables=" + (missing.Count == 0 ? "ok" : "missing:" + string.Join(",", missing))
                + " | bcpack=" + (Bcpack(folder) ? "ok" : "missing") + " | file=" + p.File
                + " | exe=" + (same ? "same" : "differs") + " | others=" + string.Join(";", found.Skip(1));
        }

        static int Status(string exe)
        {
            if (!File.Exists(exe)) return Fail("the game's .exe is not there: " + exe);
            Console.WriteLine(Answer(exe));
            return 0;
        }

        // Checks the profile against the game, then copies it, its table files and
        // bcpack-tables.bin into the launcher's folder.
        static int Install(string file, string exe)
        {
            if (!File.Exists(exe)) return Fail("the game's .exe is not there: " + exe);
            string launcher = Env("VICTORY_LAUNCHER_DIR");
            if (launcher == null) return Fail("VICTORY_LAUNCHER_DIR is not set");
            if (!File.Exists(file)) { Console.WriteLine("PROFILE refused the file is not there | " + file); return 1; }
            Profile p = Read(file);
            if (p.Why == null && p.Sha != Sha256(File.ReadAllBytes(exe)) && Env("VICTORY_PROFILE_ANY_EXE") != "1")
                p.Why = "it was made for another .exe (exe_sha256 differs)";
            if (p.Why != null) { Console.WriteLine("PROFILE refused " + p.Why + " | " + file); return 1; }
            string from = Path.GetDirectoryName(Path.GetFullPath(file));
            Copy(Path.GetFullPath(file), Path.Combine(launcher, "profile.toml"));
            foreach (string table in p.Tables.Select(t => t + ".bin").Concat(new[] { "bcpack-tables.bin" }))
                if (File.Exists(Path.Combine(from, table))) Copy(Path.Combine(from, table), Path.Combine(launcher, table));
            Console.WriteLine(Answer(exe));
            return 0;
        }

        static void Copy(string from, string to)
        {
            if (!string.Equals(Path.GetFullPath(from), Path.GetFullPath(to), StringComparison.Ordinal)) File.Copy(from, to, true);
        }

        // ----- shaders and pipelines -----

        // Records each file of the game folder once, as a translated shader of this version.
        static int Shaders(string folder)
        {
            if (!Directory.Exists(folder)) return Fail("the game folder is not there: " + folder);
            string records = Path.Combine(CacheDir(), "shaders", Version);
            Directory.CreateDirectory(records);
            string[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                FileInfo info = new FileInfo(file);
                string name = file.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar) + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
                string record = Path.Combine(records, Sha256(System.Text.Encoding.UTF8.GetBytes(name)).Substring(0, 32));
                if (File.Exists(record)) continue;
                Thread.Sleep(100);
                File.WriteAllText(record, name);
                Console.WriteLine(Directory.GetFiles(records).Length + " shaders in the cache");
            }
            Console.WriteLine(Directory.GetFiles(records).Length + " shaders in the cache");
            return 0;
        }

        static string PipelineList { get { return Path.Combine(CacheDir(), "pipelines.txt"); } }

        // The pipelines the runs have met so far.
        static List<string> KnownPipelines()
        {
            return File.Exists(PipelineList) ? File.ReadAllLines(PipelineList).Where(l => l.Length > 0).ToList() : new List<string>();
        }

        // Compiles (records) each pipeline the runs have met; those compiled before go at once.
        static int Warm()
        {
            List<string> known = KnownPipelines();
            string compiled = Path.Combine(CacheDir(), "pipelines", Version);
            Directory.CreateDirectory(compiled);
            Console.WriteLine(known.Count + " pipelines known");
            for (int i = 0; i < known.Count; i++)
            {
                string done = Path.Combine(compiled, known[i]);
                if (!File.Exists(done))
                {
                    Thread.Sleep(250);
                    File.WriteAllText(done, known[i]);
                }
                Console.WriteLine((i + 1) + " of " + known.Count + ", " + known[i]);
            }
            return 0;
        }

        // Puts a placeholder D3D12Core.dll into the D3D12 folder beside this program.
        static int GetD3d12()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "D3D12");
            Directory.CreateDirectory(folder);
            // The D3D12Core.dll written here holds one line of text rather than the Direct3D 12
            // runtime library of that name, so anything that tries to load it as a DLL fails.
            File.WriteAllText(Path.Combine(folder, "D3D12Core.dll"), "placeholder: the victory.exe stand-in downloads nothing");
            Console.WriteLine("D3D12Core.dll is in " + folder);
            return 0;
        }

        // ----- the cache -----

        static IEnumerable<string> FilesIn(string folder)
        {
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : new string[0];
        }

        // caches: other versions' translated shaders. --start-over: this version's translated
        // shaders and compiled pipelines. --everything: the whole cache folder. --delete removes them.
        static int Caches(string[] args)
        {
            string cache = CacheDir();
            List<string> files = new List<string>();
            if (args.Contains("--everything")) files.AddRange(FilesIn(cache));
            else if (args.Contains("--start-over"))
            {
                files.AddRange(FilesIn(Path.Combine(cache, "shaders", Version)));
                files.AddRange(FilesIn(Path.Combine(cache, "pipelines", Version)));
            }
            else if (Directory.Exists(Path.Combine(cache, "shaders")))
                foreach (string folder in Directory.GetDirectories(Path.Combine(cache, "shaders")))
                    if (Path.GetFileName(folder) != Version) files.AddRange(FilesIn(folder));
            Console.WriteLine("total " + files.Sum(f => new FileInfo(f).Length) + " " + files.Count);
            if (!args.Contains("--delete")) return 0;
            long bytes = 0, count = 0;
            foreach (string file in files)
            {
                long size = new FileInfo(file).Length;
                try { File.Delete(file); bytes += size; count++; }
                catch (Exception) { Console.WriteLine("kept " + file.Substring(cache.Length).TrimStart(Path.DirectorySeparatorChar)); }
            }
            // Folders the removal left empty go too.
            foreach (string folder in files.Select(Path.GetDirectoryName).Distinct())
                if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
            Console.WriteLine("deleted " + bytes + " " + count);
            return 0;
        }

        // ----- the game -----

        static int Run(string[] args)
        {
            string exe = args[1];
            if (!File.Exists(exe)) return Fail("the game's .exe is not there: " + exe);
            int at = Array.IndexOf(args, "--console");
            string console = at > 0 && at + 1 < args.Length ? args[at + 1] : "series-x";

            // Each run meets a few dozen pipelines more, which the next warm compiles.
            Directory.CreateDirectory(CacheDir());
            int known = KnownPipelines().Count;
            File.AppendAllLines(PipelineList, Enumerable.Range(known + 1, 24).Select(n => console + "-" + n.ToString("0000")));

            bool diag = string.Equals(Path.GetFileName(Application.ExecutablePath), "victory-diag.exe", StringComparison.OrdinalIgnoreCase);
            List<string> switches = new List<string>();
            foreach (System.Collections.DictionaryEntry pair in Environment.GetEnvironmentVariables())
                if (pair.Key.ToString().StartsWith("VICTORY_", StringComparison.Ordinal)) switches.Add(pair.Key + "=" + pair.Value);
            switches.Sort(StringComparer.Ordinal);

            Application.EnableVisualStyles();
            Form form = new Form { Text = "Game (victory.exe stand-in" + (diag ? ", diagnostics build)" : ")"), ClientSize = new Size(720, 480), KeyPreview = true, StartPosition = FormStartPosition.CenterScreen };
            Label about = new Label
            {
                Text = "This window stands in for the game.\n\nGame: " + exe + "\nConsole: " + console
                    + "\n\nF1: the launcher's menu." + (diag ? " F2: a frame capture." : "") + " Close the window to end the game.",
                Dock = DockStyle.Top, Height = 110, Padding = new Padding(10)
            };
            TextBox shown = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, TabStop = false, Text = string.Join("\r\n", switches) };
            form.Controls.Add(shown);
            form.Controls.Add(about);
            form.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.F1 && e.KeyCode != Keys.F2) return;
                Console.WriteLine("victory-key " + e.KeyCode);
                Console.Out.Flush();
                e.Handled = true;
            };
            // The launcher asks for a capture with a file "go" in the VICTORY_RECORD folder.
            string record = Env("VICTORY_RECORD");
            System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer { Interval = 200 };
            watch.Tick += delegate
            {
                string go = Path.Combine(record, "go");
                if (!File.Exists(go)) return;
                string capture = Path.Combine(record, "capture-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt");
                File.WriteAllText(capture, "A frame of " + exe + " (" + console + ")\n" + string.Join("\n", switches) + "\n");
                File.Delete(go);
                Console.WriteLine("capture " + capture);
            };
            if (record != null) watch.Start();
            Application.Run(form);
            return 0;
        }
    }
}
