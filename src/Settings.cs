/*
 * Builds the launcher's option rows, works out which stored choices cannot take effect and why,
 * and turns the stored choices into the environment variables a game launch runs with.
 * Options(card) supplies the rows. RowWhy, ValueWhy and NotApplied test a Store against the
 * title-profile state in Profile, the card, and DLL folders found on disk. GameEnvironment writes
 * Base, then the launcher folder and inherited variables, then the choices, then the player's
 * extra lines, so a later write of a key replaces an earlier one. It reuses DlssOn, FsrOn,
 * FsrFgWhy and the profile flags, so the checks that produce the messages also gate the variables.
 * The AMD DLLs count only with a valid signature, and each result is cached in signed by path,
 * size and write time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Foxhound {
    // The option list, the reasons why chosen options will not be used, and
    // the environment a launch runs with.
    internal static class Settings {
        /// <summary>
        /// Builds the rows anew on each call, so the card-dependent parts (the VRAM limits, the
        /// longer frame-generation list for Rtx50 cards, the card label in Auto) follow the card
        /// passed in. NotApplied, Chosen and Normalize each call it for their own copy of the rows.
        /// </summary>
        public static Opt[] Options(Card card) {
            // Example: a card with Gb 7.5 shows "7.5 GB", and one with Gb 8.0 shows "8 GB" because
            // the format drops a zero decimal; Gb 0 or below shows "not found".
            var cardLabel = card.Gb > 0 ? $"{card.Name}, {card.Gb:0.#} GB" : "not found";
            // vram holds the stored values and vram_names the shown text at the same index; "auto"
            // is first in both so the default lines up with its label.
            var vram = new List<string> { "auto" };
            var vram_names = new List<string> { "Auto (what Windows gives; card: " + cardLabel + ")" };
            // Example: a card with Gb 8 gets auto and 6 only, because 8 is not under 8 - 0.25 =
            // 7.75; a card with unknown memory (Gb 0) gets all seven limits.
            foreach (var gb in new[] { 6, 8, 10, 12, 16, 20, 24 }) {
                if (VramOffered(card, gb)) {
                    vram.Add(gb.ToString()); vram_names.Add(gb + " GB");
                }
            }
            // Only a known card under 12 GB counts, so an unknown card (Gb 0) gets the frame-rate
            // wording in the software ray-tracing label rather than the memory warning.
            bool under12 = card.Gb > 0 && card.Gb < 12;
            // In every row, the fifth argument matches the fallback that the Get calls below pass
            // for the same key (for example "balanced" for dlss, "0" for framegen). Keep the two
            // in step, because Chosen and Normalize use the row's default while the other methods
            // use their own literal. Keys here are also the Store keys read by the Get calls
            // below.
            return new[] {
                new Opt("Picture", "resolution", "Resolution", false, "1440",
                    new[] { "1080", "1440", "3440", "4k" },
                    new[] { "1080p class: Series S profile (lightest)",
                            "1440p: Series X profile (tested)",
                            "3440x1440 ultrawide: Series X profile",
                            "4K: Series X profile (the game's own output)" },
                    "The console the game is told it runs on, and the size of its picture. Series S: " +
                    "the game's own low-resolution scene, the lightest on the card's memory; for cards " +
                    "under 12 GB. 1440p on the Series X profile is the tested choice. 1440p and 3440x1440 " +
                    "need the title profile: without it the Series X profile runs at the game's own 4K " +
                    "output, with no upscaling, which is heavier. At 1440p the HUD and menus keep their " +
                    "console size (also on a 1080p monitor, where the picture is scaled down) with the " +
                    "profile handed out with this version; an older profile draws them larger. 3440x1440 " +
                    "is for one 3440x1440 display, with DLSS on. 4K is the Series X profile's own output " +
                    "(its scene stays 1440p unless DLSS or FSR sets it)."),
                new Opt("Picture", "display", "Display", false, "fullscreen",
                    new[] { "fullscreen", "borderless", "windowed" },
                    new[] { "Fullscreen (black bars as needed)", "Borderless window", "Window with a title bar (shows fps)" },
                    "How the game's window is shown (the game sets it when it starts). Fullscreen keeps the picture's aspect ratio with black bars when the monitor differs (not with FSR frame generation: the picture is stretched to the monitor then), and scales a picture larger than the monitor down to it; the 3440x1440 ultrawide resolution keeps its wide output. Fullscreen draws at the monitor's own pixels on a scaled desktop. Exclusive fullscreen is not available."),
                new Opt("Picture", "dlss", "DLSS", false, "balanced",
                    new[] { "off", "dlaa", "quality", "balanced", "performance", "ultraperformance" },
                    new[] { "Off (the game's own upscaling)", "DLAA (scene at full size; known fault: white blocks low in the picture)",
                            "Quality (scene at 67%)", "Balanced (scene at 58%)",
                            "Performance (scene at 50%)", "Ultra Performance (scene at 33%)" },
                    "NVIDIA RTX cards: the scene is drawn smaller and DLSS makes the full picture from it. " +
                    "Needs the title profile and the folder of NVIDIA's Streamline SDK (Folders, below; " +
                    "NVIDIA's licence does not let it be shipped here). A smaller scene is less work for the " +
                    "card; where the processor is the limit it changes nothing."),
                new Opt("Picture", "fsr", "FSR upscaling", false, "off",
                    new[] { "off", "auto", "3" },
                    new[] { "Off", "FSR (FSR 4 where the driver offers it, else FSR 3.1)", "FSR 3.1" },
                    "AMD FSR makes the full picture from a smaller scene, on any card, when DLSS is off (the " +
                    "layer runs one or the other). FSR 4 runs only where AMD's driver offers it (Radeon RX " +
                    "9000 with a current driver); elsewhere FSR 3.1 runs and the log says which. Needs the " +
                    "title profile and AMD's amd_fidelityfx_upscaler_dx12.dll (from AMD's FidelityFX SDK, " +
                    "not shipped here) in the FidelityFX folder (Folders, below). \"FSR quality\" sets the " +
                    "scene's size."),
                new Opt("Picture", "fsr_mode", "FSR quality", false, "quality",
                    new[] { "quality", "balanced", "performance", "ultraperformance" },
                    new[] { "Quality (scene at 67%)", "Balanced (scene at 58%)",
                            "Performance (scene at 50%)", "Ultra Performance (scene at 33%)" },
                    "The size of the scene FSR upscaling starts from (0.8.3 always used Quality). Smaller is faster and softer."),
                new Opt("Picture", "framegen", "Frame generation", false, "0",
                    card.Rtx50 ? new[] { "0", "1", "3", "4", "5", "6", "fsr", "lossless" } : new[] { "0", "1", "fsr", "lossless" },
                    card.Rtx50
                        ? new[] { "Off", "DLSS 2x (needs DLSS)", "DLSS 3x (Multi Frame Generation, untested)",
                                  "DLSS 4x (Multi Frame Generation, untested)", "DLSS 5x (Multi Frame Generation, untested)",
                                  "DLSS 6x (Multi Frame Generation, untested)", "AMD FSR 3, 2x (needs DLSS or FSR upscaling)",
                                  "Lossless Scaling (start it yourself)" }
                        : new[] { "Off", "DLSS 2x (RTX 40 or later, needs DLSS)",
                                  "AMD FSR, 2x (needs DLSS or FSR upscaling)", "Lossless Scaling (start it yourself)" },
                    "Frames made between the game's own: smoother, not more responsive; best from a " +
                    "steady 30 fps. DLSS Frame Generation (RTX 40 or later) needs DLSS on, hardware-" +
                    "accelerated GPU scheduling in Windows, and full screen (in a window it shows no " +
                    "extra frames). 3x to 6x (RTX 50 only) are DLSS Multi Frame Generation, not tested " +
                    "here; the game asks for no more than the card and driver report. AMD FSR frame " +
                    "generation (FSR 4 where AMD's driver offers it, on Radeon RX 9000; FSR 3 elsewhere, " +
                    "and the log says which): any card; it is fed by DLSS (not DLAA) or FSR upscaling, so " +
                    "one of them must be on. Needs amd_fidelityfx_loader_dx12.dll and " +
                    "amd_fidelityfx_framegeneration_dx12.dll (AMD's FidelityFX SDK) in the FidelityFX " +
                    "folder. On the development PC: about 27 rendered and 54 shown a second, with " +
                    "artefacts where frames differ most (rain, hard edges, thin details); with DLSS " +
                    "Quality the whole PC froze after a few minutes of busy play, with Balanced not in " +
                    "14 minutes. Lossless Scaling: the game is set up for the Lossless Scaling app's " +
                    "frame generation, which you start yourself (LSFG, X2 or Adaptive, then Scale and " +
                    "click the game): a window, DLSS Frame Generation off, frames shown at the next " +
                    "refresh. It sees the finished picture, so the interface and small bright details can " +
                    "smear, and it shares the card with the game. DLSS and FSR frame generation need the " +
                    "title profile (DLSS and FSR upscaling do)."),
                new Opt("Picture", "fg_min", "Frame generation under 30 fps", false, "on",
                    new[] { "on", "30" },
                    new[] { "Keep it on", "Turn it off while the game runs under 30 fps" },
                    "By default frame generation runs whenever it is on. With the second choice it is held " +
                    "off while the game's own frames come under a steady 30 a second (a generated frame " +
                    "between two slow ones is shown late) and comes back when 30 holds again; the log says " +
                    "each switch."),
                new Opt("Light and water", "ambient", "Dark areas", false, "0.8",
                    new[] { "0.6", "0.8", "1.0", "1.3", "1.6" },
                    new[] { "Darker (0.6)", "As tested (0.8)", "Brighter (1.0)", "Bright (1.3)", "Brightest (1.6)" },
                    "While ray tracing is off, an estimate stands in for the light that reaches rooms and " +
                    "shadows indirectly. This is the share of that estimate that is used; a higher value " +
                    "lifts dark rooms and shadows. The estimate needs the title profile (it finds the " +
                    "game's light passes by it): without it the game's own light runs with nothing to stop " +
                    "its rays, lit rooms and places flood with white glare, and this row does nothing."),
                new Opt("Light and water", "water", "Water", false, "light",
                    new[] { "light", "nopatches" },
                    new[] { "With its light (dark patches can show)", "No dark patches (darker water, faster)" },
                    "The water's see-through light is made tile by tile by two of the game's programs whose " +
                    "translation for NVIDIA cards can leave some tiles black: dark patches around people and " +
                    "floating objects. Leaving them out removes every patch and about 15 ms of the card's " +
                    "work a frame in water scenes, and the water looks darker and bluer. Needs the title " +
                    "profile, which names the two programs."),
                new Opt("Light and water", "rt", "Ray tracing", false, "off",
                    HwRtShown ? new[] { "off", "software", "hardware" } : new[] { "off", "software" },
                    HwRtShown
                      ? new[] { "Off", "Software, experimental (" + (under12 ? "up to 4 GB more card memory" : "costs frame rate") + ")", "Hardware, experimental (cards with ray-tracing hardware)" }
                      : new[] { "Off", "Software, experimental (" + (under12 ? "up to 4 GB more card memory" : "costs frame rate") + ")" },
                    "Experimental, off by default. Off: an estimate lights rooms and shadows (\"Dark areas\"; it needs the title profile). " +
                    "Software: the game's own ray-traced light (rooms lit by what bounces in, light probes, shadows of its lights) runs as translated " +
                    "programs on any card, with no ray-tracing hardware used. It can cost a lot of frame rate (tens of milliseconds a frame on some " +
                    "cards). While it is on, \"Dark areas\" has no effect. It also places up to 4 GB more on the card for the game's memory as its " +
                    "shaders read it; on a card under 12 GB that can overflow into the PC's memory, which is slower. Changing this setting makes " +
                    "the shaders go through again once, so the next start takes longer. Known: moving objects can show wrong shadows or light for a moment." +
                        (HwRtShown ? " Hardware: the game's ray-tracing structures are built by the card's own ray-tracing hardware instead (a card with DXR tier 1.1 and shader model 6.5; " +
                                      "on another card it stays off and the log says why). Software and Hardware are one setting, so only one of them runs." : "")),
                new Opt("Performance", "fps", "Frame rate", false, "title",
                    new[] { "title", "40", "60", "none" },
                    new[] { "30 fps (the game's own)", "40 fps (experimental)", "60 fps (up to 60; uneven in busy scenes)", "No limit (experimental)" },
                    "The rate the game is told to run at (its own setting is 30; its frame time, its limiter " +
                    "and its simulation step follow, so the game is not faster, only smoother). 40, 60 and No " +
                    "limit need the title profile, whose frame-rate part tells the game the rate. The layer " +
                    "needs about 26 ms a frame in gameplay on the tested PC, so 40 is near what it reaches and " +
                    "60 is not reached yet. No limit: frames come as fast as they are made; useful only where " +
                    "that is faster than 60. Frame generation doubles what is shown. Experimental: with 60 fps " +
                    "and DLSS two runs stopped where the world first loads (\"Failed to allocate upload buffer\", issue #9)."),
                new Opt("Performance", "vram", "VRAM limit", false, "auto",
                    vram.ToArray(), vram_names.ToArray(),
                    "The most of the card's memory the layer plans with. Auto: the budget Windows reports. " +
                    "Only limits under this card's memory are listed: one at or above it changes nothing. A " +
                    "lower limit leaves memory to other programs. The tested setup uses 11.6 GB at 1440p; " +
                    "under 12 GB choose the Series S profile."),
                new Opt("Performance", "textures", "Texture loading", false, "auto",
                    new[] { "auto", "sharp", "ondemand" },
                    new[] { "Auto (all detail)", "All detail loaded (sharp)", "Detail on demand (experimental)" },
                    "All detail loaded: every texture level the game shows is put on the card. Detail on " +
                    "demand (experimental): large textures the card can split into tiles get their levels as " +
                    "they are needed; every other texture is loaded as with All detail. It saves memory only " +
                    "when the log line \"levels on demand\" counts textures made so; on a full card those " +
                    "textures stay blurry or missing (Series S test at 6 GB). Auto: all detail on every card."),
                new Opt("Performance", "pc_memory", "PC memory", false, "normal",
                    new[] { "normal", "save" },
                    new[] { "Normal", "Save PC memory (16 GB PCs, experimental)" },
                    "For PCs with 16 GB of RAM. The layer's views of the game's memory are made 1 MB apart " +
                    "instead of 4 MB, their unused ends trimmed, and read without a shared lock " +
                    "(VICTORY_WINDOW_KB=1024, WINDOW_TAILS=1, LOOSE_READ=1 and STREAM_BOUND=1). 0.8.3 turned the " +
                    "first two on for every PC with 16 GB or less, which was never measured as it shipped; here " +
                    "they are one choice, and still an experiment. On a 16 GB laptop the first two took the " +
                    "views from 3.4 to 2.6 GB."),
                new Opt("Performance", "priority", "Process priority", true, "normal",
                    new[] { "normal", "above", "high" },
                    new[] { "Normal", "Above normal", "High" },
                    "The priority Windows gives the game's process. Changes at once. Higher can steady frame " +
                    "times when other programs are busy."),
                new Opt("Game", "profile", "Player (saves)", false, "1",
                    new[] { "1", "2", "3", "4" },
                    new[] { "Player 1 (the saves so far)", "Player 2", "Player 3", "Player 4" },
                    "Separate players on one PC: each has its own saves and game settings (a data folder of its " +
                    "own under %LOCALAPPDATA%\\victory) and its own name in the game (Player, Player 2, ...). " +
                    "Player 1 is the folder every earlier version used."),
                new Opt("Game", "pads", "PlayStation pads", false, "direct",
                    new[] { "direct", "windows" },
                    new[] { "Read directly (USB and Bluetooth)", "Only through Windows (Steam Input, DS4Windows)" },
                    "A DualSense or DualShock 4 is read directly, by cable or Bluetooth, with no other program " +
                    "needed. Choose \"Only through Windows\" when Steam Input, DS4Windows or a similar program " +
                    "already turns the pad into an Xbox one (the pad would otherwise be read twice), or when " +
                    "its buttons come out wrong."),
                new Opt("On screen and diagnostics", "fps_counter", "Frame-rate counter", false, "off",
                    new[] { "off", "on" },
                    new[] { "Off", "On (a corner of the picture)" },
                    "A small frame-rate figure in a corner of the picture (the top left; the top right while " +
                    "the statistics box is shown). With frame generation a second line shows the frames shown. " +
                    "Under 1 fps it shows one decimal, and while pipelines are being made a line counts them. " +
                    "\"Statistics on screen\" shows it too."),
                new Opt("On screen and diagnostics", "stats", "Statistics on screen", false, "off",
                    new[] { "off", "on" },
                    new[] { "Off", "On (frame rate, memory; F3 hides and shows)" },
                    "A small box in the upper left corner of the picture: frames per second, the longest frame, " +
                    "draws, the card's and the PC's memory in use. For comparing settings and for screenshots " +
                    "in reports. F3 hides and shows the box while playing."),
                new Opt("On screen and diagnostics", "build", "Layer build", false, "release",
                    new[] { "release", "diag" },
                    new[] { "Release", "Diagnostics (slower; F2 saves the frame)" },
                    "Diagnostics: for finding faults. Needs victory-diag.exe beside the launcher (built from " +
                    "the source with the diagnostics feature; not in the release). While playing, F2 saves " +
                    "the frame being drawn, with everything needed to look at it later, under " +
                    "%LOCALAPPDATA%\\foxhound\\captures (several GB each)."),
                new Opt("On screen and diagnostics", "log", "Log", false, "full",
                    new[] { "full", "warn" },
                    new[] { "Full (for bug reports)", "Warnings only" },
                    "What a run writes to its log file (about 50 MB an hour when full; the last 8 logs are " +
                    "kept). The title profile's state is written either way."),
            };
        }

        // A limit is offered only a quarter GB or more under the card's memory;
        // with no card known every limit is offered.
        public static bool VramOffered(Card card, double gb) => card.Gb <= 0 || gb < card.Gb - 0.25;

        /// <summary>
        /// "1080" is the Series S profile in the resolution row. "1440" is the fallback passed to
        /// Get, the same as that row's default.
        /// </summary>
        public static bool SeriesS(Store s) => s.Get("resolution", "1440") == "1080";

        /// <summary>
        /// Looks beside the running launcher executable, not in the working directory. The file is
        /// checked on each call, so one added while the launcher runs is seen on the next call.
        /// </summary>
        public static bool DiagThere() =>
            File.Exists(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "victory-diag.exe"));

        // Diagnostics only when chosen and the diagnostics exe is beside the launcher.
        public static bool Diag(Store s) => s.Get("build", "release") == "diag" && DiagThere();

        // The Streamline folder (DLSS and frame generation) when it holds
        // sl.interposer.dll, else empty.
        public static string StreamlineDir(Store s) {
            // The stored folder is kept only if the interposer DLL lies directly in it. Subfolders
            // are not searched here; InterposerFolder does that search.
            string dir = s.Get("streamline_dir", "");
            return dir.Length > 0 && File.Exists(Path.Combine(dir, "sl.interposer.dll")) ? dir : "";
        }

        // The folder holding sl.interposer.dll: the chosen one, or one up to
        // depth levels below it (development, arm64 and x86 folders skipped).
        public static string InterposerFolder(string folder, int depth) {
            // Depth-first: the folder itself, then each subfolder in the order GetDirectories
            // lists them, so when two subfolders match, the first listed wins. A subfolder that
            // cannot be read throws inside its own call, returns null there, and the search goes
            // on with its siblings.
            try {
                if (File.Exists(Path.Combine(folder, "sl.interposer.dll"))) return folder;
                // depth counts the levels still to descend. Example: 0 tests only this folder, and
                // 2 also tests its children and grandchildren.
                if (depth == 0) return null;
                foreach (string sub in Directory.GetDirectories(folder)) {
                    string name = Path.GetFileName(sub).ToLowerInvariant();
                    // The name is lower-cased before the test, so any casing of these three names
                    // is passed over at every level. A DLL found only under them is not found.
                    if (name == "development" || name == "arm64" || name == "x86") continue;
                    string found = InterposerFolder(sub, depth - 1);
                    if (found != null) return found;
                }
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return null;
        }

        // Why the folder cannot be used for these DLLs, or null when each of
        // them is there and carries AMD's signature.
        public static string FfxProblem(string dir, string[] dlls) {
            // A null, empty or missing folder gives the folder message before any file is looked
            // at. The DLLs are then checked in the order of dlls, and the first missing or
            // unsigned one ends the check, so only that file is named.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return "no FidelityFX folder is set";
            foreach (string name in dlls) {
                string path = Path.Combine(dir, name);
                if (!File.Exists(path)) return name + " is not in that folder";
                if (!SignedByAmd(path)) return name + " carries no valid AMD signature";
            }
            return null;
        }

        // The signature check is remembered per path, size and write time.
        static bool SignedByAmd(string path) {
            // The key changes when the file is replaced by one of another size or write time, so a
            // swapped DLL is checked again. A file already checked with the same size and write
            // time reuses the stored result.
            var info = new FileInfo(path);
            string key = path + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
            // The lock covers only the lookup and the store. Trust.SignedBy runs outside it, so
            // checks of different files do not wait on each other.
            lock (signed) { bool known; if (signed.TryGetValue(key, out known)) return known; }
            // The result is stored whether it is true or false, so a failed check is also
            // remembered for that key until the file changes.
            bool ok = Trust.SignedBy(path, "Advanced Micro Devices");
            lock (signed) signed[key] = ok;
            return ok;
        }

        // Null when the folder serves the upscaler or frame generation.
        public static string FfxProblem(string dir) {
            // The upscaler's problem is returned only when both DLL sets fail; if either set is
            // complete and signed, the folder counts as usable. Example: a folder with only the
            // two frame-generation DLLs gives null here, while FsrWhy, which tests FfxUpscaler
            // alone, still reports the upscaler DLL as missing.
            var upscaler = FfxProblem(dir, FfxUpscaler);
            return upscaler != null && FfxProblem(dir, FfxFrameGen) != null ? upscaler : null;
        }

        // The folder holding either of AMD's DLLs, looked for up to depth
        // levels below the chosen one.
        public static string FfxFolder(string folder, int depth) {
            try {
                // A folder qualifies when it holds the upscaler DLL or FfxFrameGen[1], the working
                // frame-generation DLL, not the loader. No signature is checked here; FfxProblem
                // does that. Unlike InterposerFolder, no subfolder name is skipped.
                if (File.Exists(Path.Combine(folder, FfxUpscaler[0])) || File.Exists(Path.Combine(folder, FfxFrameGen[1]))) return folder;
                if (depth == 0) return null;
                foreach (string sub in Directory.GetDirectories(folder)) {
                    string found = FfxFolder(sub, depth - 1);
                    if (found != null) return found;
                }
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return null;
        }

        // The folder the game will use: only when its files are usable (see FfxProblem).
        public static string FidelityFxDir(Store s) {
            // An empty result means GameEnvironment writes no VICTORY_FIDELITYFX_DIR. Each call
            // runs the file checks again, with signatures served from the cache.
            string dir = s.Get("fidelityfx_dir", "");
            return FfxProblem(dir) == null ? dir : "";
        }

        // The cache folder when one is set and exists, else empty.
        public static string CacheDir(Store s) {
            // Only the folder's existence is checked. An empty result leaves VICTORY_CACHE_DIR
            // unset, and DefaultCacheDir is not filled in here.
            string dir = s.Get("cache_dir", "");
            return dir.Length > 0 && Directory.Exists(dir) ? dir : "";
        }

        /// <summary>
        /// GameEnvironment passes this folder as VICTORY_RECORD only while Diag holds.
        /// </summary>
        public static readonly string CaptureDir = Path.Combine(Store.Dir, "captures");
        // The player's extra settings, one NAME=VALUE per line; lines starting with # are
        // skipped. NAME gets the VICTORY_ prefix if the player did not write it.
        public static List<KeyValuePair<string, string>> ExtraLines(Store s) {
            // Example: the text "#log=full\nlog=warn\nvictory_fps_scale = 2\n=x" gives
            // VICTORY_LOG=warn and VICTORY_FPS_SCALE=2. Splitting on '\n' and trimming each line
            // also removes a trailing '\r'. Duplicates stay in their order, so where the pairs are
            // written into a dictionary, the later one wins.
            var lines = new List<KeyValuePair<string, string>>();
            foreach (var line in s.Get("extra", "").Split('\n')) {
                string text = line.Trim();
                int at = text.IndexOf('=');
                // at <= 0 drops lines with no '=' and lines that begin with '='. A line starting
                // with '#' is dropped even when it holds '='.
                if (at <= 0 || text.StartsWith("#")) continue;
                string name = text.Substring(0, at).Trim();
                if (!name.StartsWith("VICTORY_", StringComparison.OrdinalIgnoreCase)) name = "VICTORY_" + name;
                // Only the first '=' splits the line, so a value may itself contain '='. Names are
                // upper-cased; values keep their case.
                lines.Add(new KeyValuePair<string, string>(name.ToUpperInvariant(), text.Substring(at + 1).Trim()));
            }
            return lines;
        }

        /// <summary>
        /// Scans every line and keeps the last match, the same line that wins when the pairs are
        /// written over a dictionary. The comparison is ordinal and exact, so name must be given in
        /// the upper-case VICTORY_ form. The result is null when no line has that name.
        /// </summary>
        public static string Extra(Store s, string name) {
            string found = null;
            foreach (var line in ExtraLines(s)) if (line.Key == name) found = line.Value;
            return found;
        }

        // Why each optional setting will not be used, or null when it is.
        public static string DlssWhy(Store s, Card card) =>
            card.Gb > 0 && !card.Nvidia ? "Needs an NVIDIA RTX card"
            : !Profile.Upscaler ? Profile.WhyNot("upscaler")
            : StreamlineDir(s).Length == 0 ? "Needs the Streamline SDK folder (Folders)"
            : null;
        /// <summary>
        /// Unlike DlssWhy, the card does not matter here. The stored folder is tested against the
        /// upscaler DLL alone, not through FidelityFxDir, which would also accept a folder that
        /// only serves frame generation.
        /// </summary>
        public static string FsrWhy(Store s) =>
            !Profile.Upscaler ? Profile.WhyNot("upscaler")
            : FfxProblem(s.Get("fidelityfx_dir", ""), FfxUpscaler) != null ? "Needs AMD's FidelityFX upscaler DLL (Folders)"
            : null;
        /// <summary>
        /// The stored choice must not be off, and DlssWhy must find no reason. The fallback
        /// "balanced" counts as on.
        /// </summary>
        public static bool DlssOn(Store s, Card card) => s.Get("dlss", "balanced") != "off" && DlssWhy(s, card) == null;
        /// <summary>
        /// DLSS takes precedence: when both are chosen and usable, this is false, so
        /// GameEnvironment skips the FSR block and writes only the DLSS variables.
        /// </summary>
        public static bool FsrOn(Store s, Card card) => s.Get("fsr", "off") != "off" && FsrWhy(s) == null && !DlssOn(s, card);
        // AMD frame generation needs an upscaler feeding it: DLSS (except DLAA,
        // a full-size scene) or FSR upscaling.
        public static string FsrFgWhy(Store s, Card card) =>
            !Profile.Upscaler ? Profile.WhyNot("upscaler")
            : FfxProblem(s.Get("fidelityfx_dir", ""), FfxFrameGen) != null ? "Needs AMD's FidelityFX frame generation DLLs (Folders)"
            : !((DlssOn(s, card) && s.Get("dlss", "balanced") != "dlaa") || FsrOn(s, card)) ? "Needs DLSS (not DLAA) or FSR upscaling on"
            : null;
        /// <summary>
        /// These are the DLSS frame-generation values of the framegen row; "0", "fsr" and
        /// "lossless" are not among them. Of these values, a card without Rtx50 is offered only
        /// "1".
        /// </summary>
        static bool DlssFrames(string fg) => fg == "1" || fg == "3" || fg == "4" || fg == "5" || fg == "6";

        /// <summary>
        /// Gives the reason a whole row is inactive, apart from the per-value reasons in ValueWhy.
        /// Keys not listed give null.
        /// </summary>
        public static string RowWhy(Store s, Card card, string key) {
            switch (key) {
                case "dlss": return DlssWhy(s, card);
                case "fsr": return FsrWhy(s);
                case "fsr_mode":
                    // FsrWhy comes first, so a missing profile or DLL is reported before the row's
                    // own state; then FSR off, then DLSS taking over. Example: fsr=auto with DLSS
                    // chosen and usable gives the DLSS message. This matches GameEnvironment,
                    // where the FSR block is skipped and VICTORY_DLSS_MODE comes from the dlss
                    // row.
                    if (FsrWhy(s) != null) return FsrWhy(s);
                    return s.Get("fsr", "off") == "off" ? "Used when FSR upscaling is on"
                         : DlssOn(s, card) ? "DLSS is on and sets the scene's size" : null;
                case "fg_min":
                    // Only the off and lossless choices make this row inactive. A DLSS or FSR
                    // frame-generation choice that ValueWhy rejects still leaves the row marked as
                    // used.
                    return s.Get("framegen", "0") == "0" || s.Get("framegen", "0") == "lossless" ? "Used when DLSS or FSR frame generation is on" : null;
                // Without a loaded profile, the profile message is shown. With a profile, any
                // ray-tracing value other than off makes the row inactive.
                case "ambient": return Profile.Loaded ? (s.Get("rt", "off") != "off" ? "Not used while ray tracing is on" : null) : ProfileStatus.Needed;
                case "water": return Profile.Loaded ? null : ProfileStatus.Needed;
                case "build": return DiagThere() ? null : "Needs victory-diag.exe beside Foxhound.exe (not in the release)";
            }
            return null;
        }

        /// <summary>
        /// Tests one value of a row, so single choices in a list can be marked. Every value not
        /// tested below gives null; for example, resolution 1080 and 4k and fps title need nothing
        /// from the profile.
        /// </summary>
        public static string ValueWhy(Store s, Card card, string key, string value) {
            if (key == "resolution" && (value == "1440" || value == "3440")) return Profile.Output ? null : Profile.WhyNot("output");
            if (key == "fps" && value != "title") return Profile.FrameRate ? null : Profile.WhyNot("frame rate");
            // A DLSS frame-generation value first takes DlssWhy's reason. When DLSS is usable but
            // set to off, it gets its own message. DLAA counts as on here, unlike for FSR frame
            // generation in FsrFgWhy.
            if (key == "framegen" && DlssFrames(value)) { string why = DlssWhy(s, card); return why != null ? why : (s.Get("dlss", "balanced") == "off" ? "Needs DLSS on" : null); }
            if (key == "framegen" && value == "fsr") return FsrFgWhy(s, card);
            return null;
        }

        // One line per chosen setting that will not be used, with the reason.
        public static List<string> NotApplied(Store s, Card card) {
            // Each line is a label, a colon, and the reason with its first letter lowered by
            // Lower. A line is added only where the stored choice differs from what the checks let
            // run.
            var result = new List<string>();
            var options = Options(card);
            // Finds the row by key in this call's own array. Its NameOf gives the shown name,
            // which Short trims at the bracket.
            Func<string, Opt> byKey = key => Array.Find(options, o => o.Key == key);
            string resolution = s.Get("resolution", "1440");
            var why = ValueWhy(s, card, "resolution", resolution);
            // Example: 1440 without the output part of the profile gives "1440p output: " followed
            // by the lowered reason and "(the game's own 4K output instead)".
            if (why != null) result.Add((resolution == "1440" ? "1440p output" : "3440x1440 output") + ": " + Lower(why) + " (the game's own 4K output instead)");
            string dlss = s.Get("dlss", "balanced");
            why = DlssWhy(s, card);
            // The card test is the opposite of DlssWhy's first case, so a known card that is not
            // NVIDIA adds no line. For this line, the reason is always the profile's or the
            // Streamline folder's.
            if (dlss != "off" && why != null && (card.Gb <= 0 || card.Nvidia)) result.Add("DLSS " + Short(byKey("dlss").NameOf(dlss)) + ": " + Lower(why));
            why = FsrWhy(s);
            // With DLSS on, FSR is not used anyway, so no line is added even when the FSR DLL is
            // missing.
            if (s.Get("fsr", "off") != "off" && why != null && !DlssOn(s, card)) result.Add("FSR upscaling: " + Lower(why));
            string framegen = s.Get("framegen", "0");
            why = ValueWhy(s, card, "framegen", framegen);
            // ValueWhy gives null for "0" and "lossless", so those choices never add a line here.
            if (why != null) result.Add("Frame generation " + Short(byKey("framegen").NameOf(framegen)) + ": " + Lower(why));
            string fps = s.Get("fps", "title");
            why = ValueWhy(s, card, "fps", fps);
            // Example: fps=60 without the frame-rate part gives "60 fps: ", the reason, then "(30
            // fps instead)"; Short cuts "60 fps (up to 60; ...)" at its bracket.
            if (why != null) result.Add(Short(byKey("fps").NameOf(fps)) + ": " + Lower(why) + " (30 fps instead)");
            // RowWhy is called twice, once for the test and once for the text. The water row
            // depends only on Profile.Loaded.
            if (s.Get("water", "light") == "nopatches" && RowWhy(s, card, "water") != null) result.Add("Water without dark patches: " + Lower(RowWhy(s, card, "water")));
            // Only a value other than the tested 0.8 is reported here; the default adds no line
            // even without a profile.
            if (s.Get("ambient", "0.8") != "0.8" && !Profile.Loaded)
                result.Add("Dark areas " + s.Get("ambient", "0.8") + ": " + Lower(ProfileStatus.Needed));
            return result;
        }

        // A choice's name without the part in brackets.
        public static string Short(string name) {
            // from > 0 keeps whole a name that starts with " (". Names without a bracket come back
            // unchanged.
            int from = name.IndexOf(" (", StringComparison.Ordinal);
            return from > 0 ? name.Substring(0, from) : name;
        }

        /// <summary>
        /// Lowers only the first character, so a reason can follow a colon; later capitals such as
        /// NVIDIA are kept. An empty string comes back as it is.
        /// </summary>
        public static string Lower(string text) => text.Length == 0 ? text : char.ToLowerInvariant(text[0]) + text.Substring(1);

        // The player's choices as one line, key=value in option order.
        public static string Chosen(Store s, Card card) {
            // Example: with every key at its default, the line starts "resolution=1440
            // display=fullscreen dlss=balanced". The framegen and vram values are written as
            // stored, whether or not this card offers them.
            var words = new List<string>();
            foreach (var o in Options(card)) words.Add(o.Key + "=" + s.Get(o.Key, o.Otherwise));
            return string.Join(" ", words.ToArray());
        }

        // A stored value that is not among an option's values is set back to
        // the option's default.
        public static void Normalize(Store s, Card card) {
            // Only keys already in the store are touched; a missing key stays missing. Example:
            // framegen=3 on a card without Rtx50 is not among that card's values, so it is set
            // back to 0. vram=8 on an 8 GB card becomes auto, because VramOffered leaves 8 out.
            foreach (var o in Options(card)) if (s.Has(o.Key) && Array.IndexOf(o.Values, s.Get(o.Key, o.Otherwise)) < 0) s.Set(o.Key, o.Otherwise);
        }

        // The launcher's folder, the inherited title-profile variables and the
        // player's extra lines.
        public static Dictionary<string, string> ProfileEnvironment(Store s, string here) {
            // The first three steps of GameEnvironment, in the same order, without the chosen
            // settings.
            var e = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Extra lines are written last, so a player's line overrides the launcher folder or an
            // inherited variable, as in GameEnvironment.
            e["VICTORY_LAUNCHER_DIR"] = here;
            // An unset or empty variable is left out rather than written with an empty value.
            foreach (var name in Inherited) { string value = Environment.GetEnvironmentVariable(name); if (!string.IsNullOrEmpty(value)) e[name] = value; }
            foreach (var line in ExtraLines(s)) e[line.Key] = line.Value;
            return e;
        }

        // The settings, written for the game.
        public static Dictionary<string, string> GameEnvironment(Store s, Card card, string here) {
            // Order: Base, the launcher folder and inherited variables, the choices, log and
            // capture, then the extra lines. Several steps write the same key, and the last write
            // wins. For example, lossless overrides the display choice, and an extra line can
            // override anything.
            var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every launch starts from Base, split at the first '='. Later lines override some of
            // its values: VICTORY_AMBIENT, VICTORY_LEVELS_ON_DEMAND and
            // VICTORY_HELPER_PRIORITY for Lossless Scaling. Keys are compared ignoring case, so a
            // key written in another case replaces the same entry.
            foreach (var item in Base) { int k = item.IndexOf('='); env[item.Substring(0, k)] = item.Substring(k + 1); }
            var profile = Profile;
            env["VICTORY_LAUNCHER_DIR"] = here;
            foreach (var name in Inherited) { string value = Environment.GetEnvironmentVariable(name); if (!string.IsNullOrEmpty(value)) env[name] = value; }
                string resolution = s.Get("resolution", "1440");
                // At most one of these is set: the ultrawide variable for 3440, the native
                // variable for 1440. 1080 and 4k set neither. Without the output part, neither is
                // set, which is the 4K fallback that NotApplied reports.
                if (resolution == "3440" && profile.Output) env["VICTORY_NATIVE_ULTRAWIDE"] = "1";
                else if (resolution == "1440" && profile.Output) env["VICTORY_NATIVE_1440P"] = "1";
                // Written only for the 30 choice; with "on" the variable is absent.
                if (s.Get("fg_min", "on") == "30") env["VICTORY_FRAMEGEN_MIN_FPS"] = "30";
                // FidelityFxDir accepts a folder that serves either DLL set, so a folder good only
                // for frame generation is passed even while FSR upscaling is off.
                string fidelityfx = FidelityFxDir(s);
                if (fidelityfx.Length > 0) env["VICTORY_FIDELITYFX_DIR"] = fidelityfx;
                // FSR upscaling needs the title profile and AMD's DLL in the
                // FidelityFX folder; DLSS (when on) takes over where both are on.
                if (FsrOn(s, card)) {
                    // FSR's scene size goes through VICTORY_DLSS_MODE, taken from fsr_mode.
                    // Because FsrOn is false while DlssOn holds, the DLSS block below never writes
                    // over it. fsr=auto leaves VICTORY_FSR_VERSION unset; only "3" pins the
                    // version.
                    env["VICTORY_FSR_UPSCALE"] = "1";
                    if (s.Get("fsr", "off") == "3") env["VICTORY_FSR_VERSION"] = "3";
                    env["VICTORY_DLSS_MODE"] = s.Get("fsr_mode", "quality");
                }
                string framegen = s.Get("framegen", "0");
                // DLSS frame generation is written only inside this block, so a DLSS
                // frame-generation choice with DLSS off or unusable writes nothing, as ValueWhy
                // reports.
                if (DlssOn(s, card)) {
                    env["VICTORY_DLSS"] = "1";
                    env["VICTORY_DLSS_MODE"] = s.Get("dlss", "balanced");
                    env["VICTORY_STREAMLINE_DIR"] = StreamlineDir(s);
                    if (DlssFrames(framegen)) {
                        env["VICTORY_FRAMEGEN"] = "1";
                        // Example: framegen 4 on an Rtx50 card adds VICTORY_FRAMEGEN_FRAMES=4. The
                        // value 1 leaves the variable out.
                        if (framegen != "1" && card.Rtx50) env["VICTORY_FRAMEGEN_FRAMES"] = framegen;
                    }
                }
                double vram;
                // "auto" does not parse and sets nothing. A number is parsed with the invariant
                // culture, so a system locale with comma decimals does not change it. Example: 10
                // becomes 10 x 1024 = 10240 MB. A stored limit this card does not offer
                // (VramOffered false) is dropped.
                if (double.TryParse(s.Get("vram", "auto"), System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out vram) && VramOffered(card, vram))
                    env["VICTORY_VRAM_BUDGET_MB"] = ((int)(vram * 1024)).ToString();
                // Base already writes VICTORY_LEVELS_ON_DEMAND=0; only ondemand replaces it, so
                // auto and sharp keep 0.
                if (s.Get("textures", "auto") == "ondemand") env["VICTORY_LEVELS_ON_DEMAND"] = "1";
                // Replaces Base's 0.8 with the stored text. It is written whether or not the
                // profile is loaded.
                env["VICTORY_AMBIENT"] = s.Get("ambient", "0.8");
                string rt = s.Get("rt", "off");
                // While HwRtShown is false, the hardware value writes nothing.
                if (rt == "software") env["VICTORY_BVH_BUILDER"] = "1";
                else if (rt == "hardware" && HwRtShown) env["VICTORY_HW_RT"] = "1";
                env["VICTORY_DISPLAY"] = s.Get("display", "fullscreen");
                // Each of these flags is written only when its non-default choice is stored; the
                // default leaves the variable absent.
                if (s.Get("pads", "direct") == "windows") env["VICTORY_HID_PADS"] = "0";
                if (s.Get("stats", "off") == "on") env["VICTORY_PANEL"] = "1";
                if (s.Get("fps_counter", "off") == "on") env["VICTORY_FPS_OVERLAY"] = "1";
                if (s.Get("pc_memory", "normal") == "save") {
                    // Save writes the four variables named in the pc_memory help text together;
                    // Normal writes none of them.
                    env["VICTORY_WINDOW_KB"] = "1024"; env["VICTORY_WINDOW_TAILS"] = "1"; env["VICTORY_LOOSE_READ"] = "1";
                    env["VICTORY_STREAM_BOUND"] = "1";
                }
                // Uses the same condition on Loaded that RowWhy checks for the water row, so a
                // choice reported as not used writes nothing.
                if (s.Get("water", "light") == "nopatches" && profile.Loaded) env["VICTORY_WATER_LEAVE_OUT"] = "1";
                // Written only when FsrFgWhy finds no reason, which needs the DLLs and either FSR
                // upscaling on or DLSS on with a mode other than DLAA. The rectangle and bars
                // values are written only together with it.
                if (framegen == "fsr" && FsrFgWhy(s, card) == null) { env["VICTORY_FSR_FRAMEGEN"] = "1"; env["VICTORY_FG_RECT"] = "auto"; env["VICTORY_FG_BARS_CLEAR"] = "1"; }
                if (framegen == "lossless") {
                    // Replaces the display choice and Base's VICTORY_HELPER_PRIORITY=1. This
                    // choice writes no frame-generation variable of its own.
                    env["VICTORY_DISPLAY"] = "windowed"; env["VICTORY_TEARING"] = "0"; env["VICTORY_HELPER_PRIORITY"] = "0";
                    // Without a chosen limit, 2.5 GB of the card is left to Lossless Scaling.
                    if (!env.ContainsKey("VICTORY_VRAM_BUDGET_MB") && card.Gb > 4) env["VICTORY_VRAM_BUDGET_MB"] = ((int)((card.Gb - 2.5) * 1024)).ToString();
                }
                env["VICTORY_LAUNCHER_KEYS"] = "1";
                // When the file is missing, a new ControlSet is saved first, so the path handed to
                // the game names an existing file.
                if (!File.Exists(ControlSet.FilePath)) new ControlSet().Save();
                env["VICTORY_CONTROLS_FILE"] = ControlSet.FilePath;
                if (CacheDir(s).Length > 0) env["VICTORY_CACHE_DIR"] = CacheDir(s);
                // The frame-rate choice becomes the frame time the layer aims at.
                string fps = profile.FrameRate ? s.Get("fps", "title") : "title";
                // Without the frame-rate part of the profile, the choice is treated as title,
                // matching NotApplied's "30 fps instead". 40 gives 1000 / 40 = 25 ms, 60 gives
                // 16.667 ms, none gives 0, and title writes no interval.
                if (fps == "40") env["VICTORY_FRAME_INTERVAL_MS"] = "25";
                else if (fps == "60") env["VICTORY_FRAME_INTERVAL_MS"] = "16.667";
                else if (fps == "none") env["VICTORY_FRAME_INTERVAL_MS"] = "0";
                // Each player keeps their own saves and settings: their own data folder and
                // their own name in the game. Player 1 keeps the layer's own folder.
                string profileNumber = s.Get("profile", "1");
                // Values outside 2 to 4 set neither variable. Example: 3 gives the folder
                // data-profile3 under %LOCALAPPDATA%\victory and the name "Player 3".
                if (profileNumber == "2" || profileNumber == "3" || profileNumber == "4") {
                    env["VICTORY_DATA_DIR"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "victory", "data-profile" + profileNumber);
                    env["VICTORY_GAMERTAG"] = "Player " + profileNumber;
                }
            // Any value other than warn, the default full included, writes info.
            env["VICTORY_LOG"] = s.Get("log", "full") == "warn" ? "warn" : "info";
            // Diag needs both the choice and the diagnostics exe, so the diag choice without the
            // file writes no capture folder.
            if (Diag(s)) env["VICTORY_RECORD"] = CaptureDir;
            // The player's lines override everything above, Base and the choices included; keys
            // match ignoring case because of the dictionary's comparer.
            foreach (var line in ExtraLines(s)) env[line.Key] = line.Value;
            return env;
        }

        // Settings every launch starts from.
        static readonly string[] Base = {
            "VICTORY_THIN=1", "VICTORY_JOIN_PARTS=8", "VICTORY_RELAY=2", "VICTORY_RELAY_COPY=1",
            "VICTORY_WIDE_BACK=1", "VICTORY_CARD_REHASH_RUNS=1", "VICTORY_JOIN_COPIES=1", "VICTORY_CARD_STEPS=2",
            "VICTORY_CARD_AWAKE=1", "VICTORY_CARD_BUFFERS_MIN_KB=64", "VICTORY_INDIRECT_WINDOW=1", "VICTORY_INDIRECT_BATCH=2",
            "VICTORY_UPLOAD_AHEAD=1", "VICTORY_SHOW_AFTER=1", "VICTORY_MAP_THREADS=1", "VICTORY_WC_NO_BACK=1",
            "VICTORY_WC_NO_BACK_MIN_KB=1024", "VICTORY_SOFT_VIEWS=copies", "VICTORY_TEXTURE_POOL=1", "VICTORY_RIPE_BLOCKS=0",
            "VICTORY_TEXTURE_NO_WAIT=1", "VICTORY_TEXTURE_CATCHUP=0", "VICTORY_LEVELS_ON_DEMAND=0", "VICTORY_PRELUDE_UPLOADS=1",
            "VICTORY_SHOW_NEW_LATER=1", "VICTORY_POOL_SMALL=0", "VICTORY_TABLED_REREAD=1", "VICTORY_QUEUE_HOST_TEXTURES=0",
            "VICTORY_TEXSPK_PASS_MS=8",
            "VICTORY_PASSES_HOT=1", "VICTORY_SUBMIT_SPLIT=1", "VICTORY_ASK_FIRST=1", "VICTORY_OFF_LINE=1",
            "VICTORY_FAULT_UNLOCKED=1", "VICTORY_STORE_BESIDE=1", "VICTORY_GUARD_HOT=50", "VICTORY_HEAP_SYNC_FIRST=1",
            "VICTORY_SYNC_IN_PLACE=1", "VICTORY_SPANS_QUICK=1", "VICTORY_SYNC_FINE=1", "VICTORY_HEAP_SYNC_AT_SUBMIT=1",
            "VICTORY_HELPER_PRIORITY=1",
            "VICTORY_AMBIENT=0.8", "VICTORY_AMBIENT_AIR=1.5", "VICTORY_AMBIENT_SPECULAR=1",
            "VICTORY_EARLY_DEPTH=1",
            "VICTORY_PIPELINE_BOOK=1" };

        // Taken from the launcher's own environment when set.
        static readonly string[] Inherited = { "VICTORY_TITLE_PROFILE_DIR", "VICTORY_BCPACK_TABLES", "VICTORY_PROFILE_ANY_EXE", "VICTORY_TITLE_PROFILE" };

        // Settings that do not change the translated shaders.
        public static readonly string[] NotOfShaders = { "VICTORY_DLSS", "VICTORY_DLSS_MODE", "VICTORY_DLSS_PRESET", "VICTORY_FRAMEGEN",
            "VICTORY_STREAMLINE_DIR", "VICTORY_FIDELITYFX_DIR", "VICTORY_VRAM_BUDGET_MB",
            "VICTORY_FRAME_INTERVAL_MS", "VICTORY_RECORD", "VICTORY_LOG", "VICTORY_GAME_DIR",
            "VICTORY_LEVELS_ON_DEMAND", "VICTORY_RIPE_BLOCKS", "VICTORY_AMBIENT", "VICTORY_AMBIENT_AIR",
            "VICTORY_AMBIENT_SPECULAR", "VICTORY_AMBIENT_FLOOR", "VICTORY_AMBIENT_SPECULAR_LAYERS", "VICTORY_DISPLAY",
            "VICTORY_LAUNCHER_KEYS", "VICTORY_CONTROLS_FILE", "VICTORY_PLACED_ORDER", "VICTORY_MAX_STEP_MS",
            "VICTORY_FRAMEGEN_FRAMES", "VICTORY_DATA_DIR", "VICTORY_GAMERTAG", "VICTORY_TEARING",
            "VICTORY_FSR_FRAMEGEN", "VICTORY_LEAVE_OUT", "VICTORY_LEAVE_OUT_PROFILE", "VICTORY_MAP_ONCE",
            "VICTORY_HELPER_PRIORITY", "VICTORY_FG_RECT", "VICTORY_FG_BARS_CLEAR", "VICTORY_BCPACK_SAMPLES",
            "VICTORY_WATER_LEAVE_OUT", "VICTORY_TITLE_EXE", "VICTORY_BCPACK_TABLES",
            "VICTORY_COMMIT_GROWTH", "VICTORY_MESH_ONE_DIM", "VICTORY_HID_PADS", "VICTORY_FRAMEGEN_RESERVE_MB", "VICTORY_PANEL", "VICTORY_MEMORY_MAP", "VICTORY_DLSS_SHED",
            "VICTORY_SPARE_WARM_MB", "VICTORY_LOW_SPARE_MB", "VICTORY_TITLE_SPARE_MB", "VICTORY_NEUTRAL_PENDING",
            "VICTORY_FPS_SCALE", "VICTORY_INTERFACE_CANVAS", "VICTORY_AMBIENT_FILTER", "VICTORY_FSR_UPSCALE", "VICTORY_FSR_SHARPNESS",
            "VICTORY_FSR_VERSION", "VICTORY_FSR_FRAMEGEN_VERSION", "VICTORY_FRAMEGEN_MIN_FPS", "VICTORY_DSTORAGE_LOG",
            "VICTORY_DSTORAGE_LOG_MEM_KB", "VICTORY_DSTORAGE_TRACE", "VICTORY_DSTORAGE_WORKERS", "VICTORY_DSTORAGE_PRIORITY", "VICTORY_DSTORAGE_IO",
            "VICTORY_DSTORAGE_HALF", "VICTORY_DSTORAGE_RETRIES", "VICTORY_DSTORAGE_STAGING_MB", "VICTORY_CARD_ROOM_FOR_TARGETS_MADE_MB", "VICTORY_CARD_ROOM_FOR_TARGETS_AFTER_MB",
            "VICTORY_WINDOW_KB", "VICTORY_WINDOW_TAILS", "VICTORY_ASK_NEAR", "VICTORY_LIST_UPLOAD_FLOOR", "VICTORY_FILE_BUFFERED", "VICTORY_FIT_BARS",
            "VICTORY_FIT_AS", "VICTORY_QUERY_COUNT", "VICTORY_WARM_BAD_SKIP", "VICTORY_MARK_KEY", "VICTORY_STALE_TEXTURES",
            "VICTORY_FLIP_REQUEUE", "VICTORY_TEXTURE_LOOK_MS", "VICTORY_NEUTRAL_ALPHA", "VICTORY_QUERIES", "VICTORY_CARD_STEPS_ASIDE",
            "VICTORY_KEEP_SHOWN", "VICTORY_PRESSURE_RELATIVE", "VICTORY_QUEUE_SNAPSHOT",
            "VICTORY_TEXTURE_STAGE_MS", "VICTORY_PLACED_WAIT", "VICTORY_PLACED_READS", "VICTORY_FPS_OVERLAY",
            "VICTORY_GPU_RO_SKIP", "VICTORY_GPU_RO_GUARD", "VICTORY_CARD_WORDS_KEPT", "VICTORY_JOIN_COPIES", "VICTORY_CARD_STEPS", "VICTORY_LOOSE_READ",
            "VICTORY_STREAM_BOUND", "VICTORY_PAGE_REUSE", "VICTORY_PIPELINE_WAIT_MS", "VICTORY_PIPELINE_WAIT_ALL",
            "VICTORY_SCREEN_WAIT_MS", "VICTORY_COMPUTE_WAIT_MS", "VICTORY_PIPELINE_FRAME_CAP_MS", "VICTORY_PIPELINE_REWAIT",
            "VICTORY_FACE_SHAPES_WAIT_MS", "VICTORY_PIPELINE_JOURNAL", "VICTORY_BCPACK_NEUTRAL", "VICTORY_D3D12_CHECK", "VICTORY_LAUNCHER_DIR",
            "VICTORY_RT_WALKS", "VICTORY_AMBIENT_SHAPE", "VICTORY_STREAMLINE_NO_ROUTE", "VICTORY_DPI_AWARE", "VICTORY_DISPLAY_MODE" };

        // The title profile's state.
        public static ProfileStatus Profile = new ProfileStatus();

        // Whether hardware ray tracing is offered; it is not in this version.
        public static readonly bool HwRtShown = false;

        // The game's executable in the folder or one of its subfolders: the only
        // .exe there, or the only one whose name starts with "game".
        public static string FindExecutable(string folder) {
            // Looks in the folder, then in each direct subfolder in listing order, and returns the
            // first one OneExecutable settles on; deeper folders are not searched. An error while
            // listing the subfolders ends the search with null.
            try {
                string found = OneExecutable(folder);
                if (found != null) return found;
                foreach (string sub in Directory.GetDirectories(folder)) {
                    found = OneExecutable(sub);
                    if (found != null) return found;
                }
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return null;
        }

        static string OneExecutable(string folder) {
            string[] exes;
            // A folder that cannot be listed counts as having no match, so FindExecutable moves on
            // to the next subfolder.
            try { exes = Directory.GetFiles(folder, "*.exe"); } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
            // A single .exe is taken whatever its name.
            if (exes.Length == 1) return exes[0];
            string found = null;
            int hits = 0;
            foreach (string exe in exes)
                if (Path.GetFileName(exe).StartsWith("game", StringComparison.OrdinalIgnoreCase)) { found = exe; hits++; }
            // With several executables, exactly one name must start with "game" in any case. Two
            // such names, or none, give null. Example: game.exe with setup.exe is found, but
            // game.exe with gamelauncher.exe is not.
            return hits == 1 ? found : null;
        }

        // The cache folder used when none is named.
        public static readonly string DefaultCacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "victory", "cache");
        // AMD's FidelityFX DLLs: the upscaler, and frame generation's loader
        // with the DLL that does the work.
        public static readonly string[] FfxUpscaler = { "amd_fidelityfx_upscaler_dx12.dll" };
        /// <summary>
        /// Index 0 is the loader and index 1 the working DLL. FfxFolder looks only for index 1,
        /// while FfxProblem needs both.
        /// </summary>
        public static readonly string[] FfxFrameGen = { "amd_fidelityfx_loader_dx12.dll", "amd_fidelityfx_framegeneration_dx12.dll" };
        // Signature results per path, size and write time.
        static readonly Dictionary<string, bool> signed = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }
}
