/*
 * Drives the static Settings helpers against a fresh Store and a 12 GB card. The tests cover
 * finding the game's .exe and the Streamline and FidelityFX folders, the reasons a row or value
 * does not apply, how Normalize pulls back values a card cannot take, and which VICTORY_ variables
 * GameEnvironment builds. Settings.Profile is set from parsed PROFILE lines wherever a test needs
 * the title profile's groups. The FSR tests sign a copy of the launcher with a throwaway
 * certificate, using openssl and osslsigncode, so both tools must be runnable.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Foxhound.Tests
{
    public class SettingsTests
    {
        readonly Store store = Sandbox.Fresh();
        readonly Card rtx = new Card { Name = "NVIDIA GeForce RTX 4070", Gb = 12 };

        [Fact]
        public void GameFolderFindsItsExecutable()
        {
            string only = Sandbox.Folder("only");
            string play = Sandbox.Touch(only, "play.exe");
            Assert.Equal(play, Settings.FindExecutable(only));

            string several = Sandbox.Folder("several");
            Sandbox.Touch(several, "setup.exe");
            string game = Sandbox.Touch(several, "GameMain.exe");
            // With two .exe files at the top, the test expects GameMain.exe to be picked over
            // setup.exe.
            Assert.Equal(game, Settings.FindExecutable(several));

            string above = Sandbox.Folder("above");
            Sandbox.Touch(above, "readme.txt");
            string below = Sandbox.Touch(above, "content", "game.exe");
            // With no .exe at the top, the one in a subfolder is found.
            Assert.Equal(below, Settings.FindExecutable(above));

            string none = Sandbox.Folder("none");
            Sandbox.Touch(none, "game.exe");
            Sandbox.Touch(none, "gamelaunch.exe");
            Sandbox.Touch(none, "tools", "a.exe");
            Sandbox.Touch(none, "tools", "b.exe");
            // Two top-level candidates plus two more in tools leave no single choice, so the
            // result is null.
            Assert.Null(Settings.FindExecutable(none));
        }

        [Fact]
        public void RowsAndValuesSayWhyTheyDoNotApply()
        {
            Card amd = new Card { Name = "AMD Radeon RX 7800 XT", Gb = 16 };
            Assert.Equal("Needs an NVIDIA RTX card", Settings.RowWhy(store, amd, "dlss"));
            // Without a Streamline folder or a title profile, the DLSS row gives
            // ProfileStatus.Needed for the 12 GB card, while the Radeon card is refused for the
            // card itself.
            Assert.Equal(ProfileStatus.Needed, Settings.RowWhy(store, rtx, "dlss"));
            Assert.Equal("Needs the title profile", Settings.RowWhy(store, rtx, "water"));
            Assert.Equal("Used when DLSS or FSR frame generation is on", Settings.RowWhy(store, rtx, "fg_min"));
            // Without the profile, 1080 is open, but 1440 and a 60 fps cap both need it.
            Assert.Null(Settings.ValueWhy(store, rtx, "resolution", "1080"));
            Assert.Equal(ProfileStatus.Needed, Settings.ValueWhy(store, rtx, "resolution", "1440"));
            Assert.Equal(ProfileStatus.Needed, Settings.ValueWhy(store, rtx, "fps", "60"));

            Settings.Profile = ProfileStatus.Parse(Sandbox.AllGroups);
            store.Set("streamline_dir", Sandbox.Streamline());
            store.Set("rt", "software");
            // Software ray tracing takes the ambient row out of use.
            Assert.Equal("Not used while ray tracing is on", Settings.RowWhy(store, rtx, "ambient"));
            Assert.Null(Settings.RowWhy(store, rtx, "dlss"));
            store.Set("dlss", "off");
            // With DLSS off, DLSS frame generation is refused for that reason, and the FSR kind is
            // refused for the missing FidelityFX files.
            Assert.Equal("Needs DLSS on", Settings.ValueWhy(store, rtx, "framegen", "1"));
            Assert.Equal("Needs AMD's FidelityFX frame generation DLLs (Folders)", Settings.ValueWhy(store, rtx, "framegen", "fsr"));
            Assert.Null(Settings.ValueWhy(store, rtx, "fps", "60"));
        }

        [Fact]
        public void NormalizeSetsBackWhatThisCardCannotTake()
        {
            store.Set("framegen", "3");
            store.Set("vram", "12");
            store.Set("fps", "60");
            Card rtx5090 = new Card { Name = "NVIDIA GeForce RTX 5090", Gb = 32 };
            // The 32 GB card keeps frame generation 3 and a 12 GB VRAM setting. The 12 GB card
            // gets framegen 0 and vram auto, while fps stays at 60.
            Settings.Normalize(store, rtx5090);
            Assert.Equal("3", store.Get("framegen", ""));
            Assert.Equal("12", store.Get("vram", ""));
            Settings.Normalize(store, rtx);
            Assert.Equal("0", store.Get("framegen", ""));
            Assert.Equal("auto", store.Get("vram", ""));
            Assert.Equal("60", store.Get("fps", ""));
        }

        [Fact]
        public void StreamlineFolderIsFoundBelowTheChosenOne()
        {
            string sdk = Sandbox.Folder("streamline");
            Sandbox.Touch(sdk, "development", "sl.interposer.dll");
            Sandbox.Touch(sdk, "arm64", "sl.interposer.dll");
            Sandbox.Touch(sdk, "x86", "sl.interposer.dll");
            string dll = Sandbox.Touch(sdk, "bin", "x64", "sl", "sl.interposer.dll");
            // The interposer sits three folders below sdk, at bin/x64/sl, so a depth of 3 reaches
            // it and a depth of 2 does not. The copies under development, arm64 and x86 are
            // expected to be passed over.
            Assert.Equal(Path.GetDirectoryName(dll), Settings.InterposerFolder(sdk, 3));
            Assert.Null(Settings.InterposerFolder(sdk, 2));
        }

        [Fact]
        public void FidelityFxFolderNeedsAmdsSignature()
        {
            string sdk = Sandbox.Folder("fidelityfx");
            string dll = Path.Combine(sdk, "sdk", "bin", "amd_fidelityfx_upscaler_dx12.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(dll));
            // The launcher's own file is copied in under the upscaler's name, and the test expects
            // it not to pass the signature check.
            File.Copy(Sandbox.Launcher, dll);
            // The folder holding the .dll is two levels below sdk, inside a depth of 4.
            string found = Settings.FfxFolder(sdk, 4);
            Assert.Equal(Path.GetDirectoryName(dll), found);
            Assert.Equal("amd_fidelityfx_upscaler_dx12.dll carries no valid AMD signature", Settings.FfxProblem(found));
            Assert.Equal("amd_fidelityfx_upscaler_dx12.dll is not in that folder", Settings.FfxProblem(sdk));
            Assert.Equal("no FidelityFX folder is set", Settings.FfxProblem(""));
            store.Set("fidelityfx_dir", found);
            // A set folder whose .dll fails the check is read back as empty.
            Assert.Equal("", Settings.FidelityFxDir(store));
        }

        [Fact]
        public void CacheFolderAndFurtherSwitchesReachTheGame()
        {
            store.Set("cache_dir", Path.Combine(Sandbox.Root, "not-there"));
            // A cache_dir that does not exist is read back as empty.
            Assert.Equal("", Settings.CacheDir(store));
            string cache = Sandbox.Folder("cache");
            store.Set("cache_dir", cache);
            Assert.Equal(cache, Settings.CacheDir(store));

            store.Set("extra", "# a note\nambient = 0.5\r\nVICTORY_LOG=warn\n=no name\nno value");
            // Comment lines, and lines lacking a name or a value, are dropped. A bare name gets
            // the VICTORY_ prefix and is upper-cased, and a name already carrying the prefix is
            // kept as it is.
            List<KeyValuePair<string, string>> lines = Settings.ExtraLines(store);
            Assert.Equal(new[] { new KeyValuePair<string, string>("VICTORY_AMBIENT", "0.5"), new KeyValuePair<string, string>("VICTORY_LOG", "warn") }, lines);
            Dictionary<string, string> env = Settings.GameEnvironment(store, rtx, "/launcher");
            Assert.Equal("0.5", env["VICTORY_AMBIENT"]);
            Assert.Equal("warn", env["VICTORY_LOG"]);
            Assert.Equal(cache, env["VICTORY_CACHE_DIR"]);
        }

        [Fact]
        public void PlayEnvironmentFollowsTheChoices()
        {
            Settings.Profile = ProfileStatus.Parse(Sandbox.AllGroups);
            string streamline = Sandbox.Streamline();
            store.Set("streamline_dir", streamline);
            store.Set("dlss", "quality");
            store.Set("fps", "60");
            store.Set("profile", "2");
            Dictionary<string, string> env = Settings.GameEnvironment(store, rtx, "/launcher");
            Assert.Equal("1", env["VICTORY_DLSS"]);
            Assert.Equal("quality", env["VICTORY_DLSS_MODE"]);
            Assert.Equal(streamline, env["VICTORY_STREAMLINE_DIR"]);
            Assert.Equal("1", env["VICTORY_NATIVE_1440P"]);
            // A 60 fps cap becomes a frame interval of 1000 / 60 = 16.667 ms, given to three
            // decimals.
            Assert.Equal("16.667", env["VICTORY_FRAME_INTERVAL_MS"]);
            Assert.Equal("Player 2", env["VICTORY_GAMERTAG"]);
            // Profile 2 gets its own gamertag and its own data folder.
            Assert.EndsWith("data-profile2", env["VICTORY_DATA_DIR"]);

            store.Set("dlss", "off");
            store.Set("framegen", "lossless");
            env = Settings.GameEnvironment(store, rtx, "/launcher");
            Assert.False(env.ContainsKey("VICTORY_DLSS"));
            Assert.Equal("windowed", env["VICTORY_DISPLAY"]);
            Assert.Equal("0", env["VICTORY_HELPER_PRIORITY"]);
            // With DLSS off and lossless frame generation, the test expects a windowed display,
            // helper priority 0 and a 9728 MB VRAM budget on the 12 GB card.
            Assert.Equal("9728", env["VICTORY_VRAM_BUDGET_MB"]);

            // Without the profile's frame-rate part the game keeps its own 30.
            Settings.Profile = ProfileStatus.Parse("PROFILE loaded /profiles | groups=native_output,scene_scale | exe=same");
            Assert.False(Settings.GameEnvironment(store, rtx, "/launcher").ContainsKey("VICTORY_FRAME_INTERVAL_MS"));
        }

        // A new folder holding amd_fidelityfx_upscaler_dx12.dll, signed with a new certificate of this subject.
        static string SignedUpscaler(string subject)
        {
            string sdk = Sandbox.Folder("fidelityfx-signed");
            string key = Path.Combine(sdk, "key.pem"), cert = Path.Combine(sdk, "cert.pem"), output;
            // Makes a self-signed RSA certificate with the given subject, valid for two days, and
            // writes its key unencrypted.
            Assert.Equal(0, Sandbox.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -keyout \"" + key + "\" -out \"" + cert
                + "\" -subj \"" + subject + "\"", out output));
            // The launcher's file, signed with that certificate, is written as the upscaler .dll.
            Assert.Equal(0, Sandbox.Run("osslsigncode", "sign -certs \"" + cert + "\" -key \"" + key + "\" -in \"" + Sandbox.Launcher
                + "\" -out \"" + Path.Combine(sdk, "amd_fidelityfx_upscaler_dx12.dll") + "\"", out output));
            return sdk;
        }

        [Fact]
        public void FsrRunsWithAmdsSignedUpscaler()
        {
            string sdk = SignedUpscaler("/O=Advanced Micro Devices, Inc./CN=Advanced Micro Devices, Inc.");
            Card amd = new Card { Name = "AMD Radeon RX 7800 XT", Gb = 16 };
            Settings.Profile = ProfileStatus.Parse(Sandbox.AllGroups);
            store.Set("fidelityfx_dir", sdk);
            store.Set("fsr", "3");
            store.Set("fsr_mode", "balanced");
            Dictionary<string, string> env = Settings.GameEnvironment(store, amd, "/launcher");
            // With a certificate whose organisation and common name are the upscaler publisher's,
            // FSR upscaling is turned on, and the chosen fsr_mode travels in VICTORY_DLSS_MODE.
            Assert.Equal("1", env["VICTORY_FSR_UPSCALE"]);
            Assert.Equal("3", env["VICTORY_FSR_VERSION"]);
            Assert.Equal("balanced", env["VICTORY_DLSS_MODE"]);
            Assert.Equal(sdk, env["VICTORY_FIDELITYFX_DIR"]);

            // Another publisher's certificate that only mentions AMD elsewhere in its subject.
            Assert.Equal("amd_fidelityfx_upscaler_dx12.dll carries no valid AMD signature",
                Settings.FfxProblem(SignedUpscaler("/O=Other Devices Ltd/OU=Reseller of Advanced Micro Devices/CN=Other Devices Ltd")));
        }
    }
}
