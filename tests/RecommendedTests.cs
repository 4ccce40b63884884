/*
 * Checks the settings Recommended.For picks for a given card, and what Presets.Apply and
 * Presets.Current do with a store. SetUpDlss first gives them a profile with every group and a
 * Streamline folder, so DLSS choices are open.
 */
using System.Collections.Generic;
using Xunit;

namespace Foxhound.Tests
{
    public class RecommendedTests
    {
        readonly Store store = Sandbox.Fresh();
        readonly Card rtx = new Card { Name = "NVIDIA GeForce RTX 4070", Gb = 12 };

        static Dictionary<string, string> For(Store store, Card card, out string found, List<string> notes)
        {
            Dictionary<string, string> picks = new Dictionary<string, string>();
            // Later pairs with the same key overwrite earlier ones, so the dictionary holds the
            // last pick for each setting.
            foreach (KeyValuePair<string, string> pick in Recommended.For(store, card, out found, notes)) picks[pick.Key] = pick.Value;
            return picks;
        }

        void SetUpDlss()
        {
            Settings.Profile = ProfileStatus.Parse(Sandbox.AllGroups);
            store.Set("streamline_dir", Sandbox.Streamline());
        }

        [Fact]
        public void RecommendedFollowsTheCard()
        {
            string found;
            List<string> notes = new List<string>();
            SetUpDlss();
            Dictionary<string, string> picks = For(store, rtx, out found, notes);
            // A PC with under 20 GB of RAM is given the Series S profile whatever its card.
            Assert.Equal(MemoryCheck.RamGb() < 20 ? "1080" : "1440", picks["resolution"]);
            Assert.Equal("balanced", picks["dlss"]);
            Assert.Equal("off", picks["fsr"]);
            Assert.Contains("Graphics card: NVIDIA GeForce RTX 4070, 12 GB", found);

            Card small = new Card { Name = "NVIDIA GeForce RTX 3060 Ti", Gb = 8 };
            picks = For(store, small, out found, notes);
            // The 8 GB card is expected to get 1080 and DLSS performance.
            Assert.Equal("1080", picks["resolution"]);
            Assert.Equal("performance", picks["dlss"]);

            store.Set("resolution", "3440");
            // notes gathers entries across calls, so it is emptied before the call whose notes are
            // checked.
            notes.Clear();
            // new Card() stands for no card found, so the stored 3440 is kept rather than
            // replaced.
            picks = For(store, new Card(), out found, notes);
            Assert.Equal("3440", picks["resolution"]);
            Assert.Contains("Graphics card: not found", found);
            Assert.Contains("No graphics card was found: the resolution is left as it is.", notes);
        }

        [Fact]
        public void AppliedPresetIsTheCurrentOne()
        {
            SetUpDlss();
            List<string> changed = Presets.Apply("quality", store, rtx);
            Assert.Contains("DLSS: Quality (scene at 67%)", changed);
            Assert.Equal("quality", Presets.Current(store, rtx));
            // Store.Load reads the saved settings back, which shows that Apply also saves what it
            // changes.
            Assert.Equal("quality", Store.Load().Get("dlss", ""));
            Presets.Apply("performance", store, rtx);
            Assert.Equal("nopatches", store.Get("water", ""));
            Assert.Equal("performance", Presets.Current(store, rtx));
            store.Set("ambient", "1.3");
            // Moving one setting away from the preset's value makes Current report custom.
            Assert.Equal("custom", Presets.Current(store, rtx));
        }
    }
}
