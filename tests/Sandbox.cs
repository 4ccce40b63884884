using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The launcher keeps its state in statics (Settings.Profile, the store's folder), so the tests
// run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Foxhound.Tests
{
    // Folders of the tests' own: the launcher's store (FOXHOUND_TEST_DIR, read once when Store
    // loads) and Mono's registry (MONO_REGISTRY_PATH, read at its first use), both set before
    // either is touched. Each test class calls Fresh in its constructor.
    internal static class Sandbox
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "foxhound-tests-" + Guid.NewGuid().ToString("N"));

        static Sandbox()
        {
            Environment.SetEnvironmentVariable("FOXHOUND_TEST_DIR", Path.Combine(Root, "store"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        // An empty store, with no title profile checked yet.
        public static Store Fresh()
        {
            if (Directory.Exists(Store.Dir)) Directory.Delete(Store.Dir, true);
            Settings.Profile = new ProfileStatus();
            return Store.Load();
        }

        // A new empty folder.
        public static string Folder(string name)
        {
            string folder = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // A file with the given path parts under folder, its folders made.
        public static string Touch(string folder, params string[] parts)
        {
            string file = Path.Combine(folder, Path.Combine(parts));
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "");
            return file;
        }

        // A folder holding sl.interposer.dll, as Streamline's does.
        public static string Streamline()
        {
            return Path.GetDirectoryName(Touch(Folder("sl"), "sl.interposer.dll"));
        }

        // The launcher's own build beside the tests (not the test run's shadow copy), an unsigned PE file.
        public static string Launcher { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Foxhound.exe"); } }

        public static readonly string AllGroups = "PROFILE loaded /profiles | groups=native_output,scene_scale,upscaler_path,frame_rate,interface_canvas | tables=ok | bcpack=ok | file=/profiles/profile.toml | exe=same";

        // Runs a program to its end: its exit code, with what it wrote.
        public static int Run(string program, string arguments, out string output, Action<ProcessStartInfo> setUp = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            if (setUp != null) setUp(info);
            using (Process p = Process.Start(info))
            {
                var error = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000), program + " " + arguments + " did not end");
                output += error.Result;
                return p.ExitCode;
            }
        }
    }
}
