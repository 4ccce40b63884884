/*
 * Runs the built launcher under mono as a separate process against sandbox folders, then checks
 * what its prepare and play modes leave behind: the prepare log, the prepared marker, the desktop
 * shortcut, and the exit code with its message. The constructor lays out a launcher folder holding
 * Foxhound.exe and victory.exe, a two-file game folder and a launcher.ini.
 */
using System;
using System.IO;
using Xunit;

namespace Foxhound.Tests
{
    // The launcher as a user runs it: Foxhound.exe under Mono with the victory.exe stand-in beside it.
    public class PrepareTests
    {
        readonly string launcher = Sandbox.Folder("launcher"), store = Sandbox.Folder("store"), game = Sandbox.Folder("game");
        readonly string desktop = Sandbox.Folder("desktop");

        public PrepareTests()
        {
            File.Copy(Sandbox.Launcher, Path.Combine(launcher, "Foxhound.exe"));
            File.Copy(Path.Combine(Path.GetDirectoryName(Sandbox.Launcher), "victory.exe"), Path.Combine(launcher, "victory.exe"));
            File.WriteAllText(Path.Combine(game, "game.exe"), "MZ");
            Sandbox.Touch(game, "data", "level1.pak");
            string cache = Sandbox.Folder("cache");
            // cache_dir sends victory.exe's records to a sandbox folder, so the first prepare's
            // count of two shaders rests on that folder holding none for this game yet.
            File.WriteAllText(Path.Combine(store, "launcher.ini"), "cache_dir=" + cache + "\n");
        }

        int Foxhound(string arguments, out string output)
        {
            string registry = Sandbox.Folder("registry");
            // Each run points the launcher at the sandbox: store as its data folder, Mono's
            // registry inside the sandbox, and the desktop folder the shortcut goes to.
            return Sandbox.Run("mono", "\"" + Path.Combine(launcher, "Foxhound.exe") + "\" " + arguments, out output, info =>
            {
                info.EnvironmentVariables["FOXHOUND_TEST_DIR"] = store;
                info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
                info.EnvironmentVariables["XDG_DESKTOP_DIR"] = desktop;
            });
        }

        [Fact]
        public void PrepareTranslatesOnceAndWarms()
        {
            string output, log = Path.Combine(store, "logs", "prepare.log");
            Assert.Equal(0, Foxhound("--prepare --game \"" + game + "\"", out output));
            Assert.True(File.Exists(Path.Combine(store, "prepared.txt")), output);
            string first = File.ReadAllText(log);
            // victory.exe shaders writes one record per file of the game folder, and that folder
            // holds game.exe and data/level1.pak, hence 2. Warm reports 0 known pipelines because
            // no game run has added any yet.
            Assert.Contains("2 shaders in the cache", first);
            Assert.Contains("0 pipelines known", first);

            Assert.Equal(0, Foxhound("--prepare --game \"" + game + "\"", out output));
            string second = File.ReadAllText(log);
            // The log holds only the second run: the shaders step is not repeated once the game is
            // prepared, but warm runs again.
            Assert.DoesNotContain("> victory.exe shaders", second);
            Assert.Contains("> victory.exe warm", second);
        }

        [Fact]
        public void FirstStartPutsAShortcutOnTheDesktop()
        {
            string output;
            Assert.Equal(0, Foxhound("--prepare --game \"" + game + "\"", out output));
            string link = File.ReadAllText(Path.Combine(desktop, "Foxhound.lnk"));
            Assert.Contains("target=" + Path.Combine(launcher, "Foxhound.exe") + "\n", link);
            Assert.Contains("folder=" + launcher + "\n", link);

            // With no desktop folder, the shortcut is not made and nothing is thrown.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(desktop, "missing"));
            // MakeShortcut runs inside the test process, so the variable above is set on this
            // process rather than passed to a child as in the launcher runs.
            Assert.False(MainForm.MakeShortcut(launcher));
        }

        [Fact]
        public void WrongStreamlineFolderEndsWithItsMessage()
        {
            string output;
            Assert.Equal(1, Foxhound("--play --streamline \"" + Sandbox.Folder("no-sdk") + "\"", out output));
            Assert.Contains("--streamline needs the unpacked SDK folder or the folder containing sl.interposer.dll.", output);
        }
    }
}
