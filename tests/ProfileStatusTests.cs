/*
 * Feeds ProfileStatus.Parse the PROFILE lines that victory.exe's title-profile status prints, in
 * each state it can report, and checks the fields and reasons derived from them. It then checks
 * that a loaded profile lacking the native_output group makes Settings.NotApplied report the 1440p
 * output as not applied.
 */
using Xunit;

namespace Foxhound.Tests
{
    public class ProfileStatusTests
    {
        readonly Store store = Sandbox.Fresh();

        [Fact]
        public void VictorysProfileLineIsRead()
        {
            ProfileStatus loaded = ProfileStatus.Parse("PROFILE loaded C:\\p | groups=native_output,scene_scale | tables=missing:pipelines | bcpack=ok | file=C:\\p\\profile.toml | exe=same | others=D:\\a;E:\\b");
            Assert.True(loaded.Loaded);
            Assert.Equal("C:\\p", loaded.Folder);
            // Output is true because native_output is among the groups and exe is same. FrameRate
            // is false because frame_rate is not among them.
            Assert.True(loaded.Output);
            Assert.False(loaded.FrameRate);
            Assert.Equal("missing:pipelines", loaded.Tables);
            Assert.Equal(new[] { "D:\\a", "E:\\b" }, loaded.Others);

            ProfileStatus differs = ProfileStatus.Parse("PROFILE loaded C:\\p | groups=native_output,scene_scale | exe=differs");
            // The same groups with exe=differs turn Output off, and WhyNot names the mismatched
            // .exe as the reason.
            Assert.False(differs.Output);
            Assert.Equal("The title profile is for another copy of the game's .exe", differs.WhyNot("output"));

            ProfileStatus notLoaded = ProfileStatus.Parse("PROFILE not-loaded | bcpack=missing | searched=C:\\a;C:\\b");
            Assert.Equal("not-loaded", notLoaded.State);
            Assert.Equal(new[] { "C:\\a", "C:\\b" }, notLoaded.Searched);
            Assert.Equal(ProfileStatus.Needed, notLoaded.WhyNot("output"));

            ProfileStatus refused = ProfileStatus.Parse("PROFILE refused it was made for another .exe | D:\\x\\profile.toml");
            Assert.Equal("refused", refused.State);
            Assert.Equal("it was made for another .exe", refused.Why);
            Assert.Equal("D:\\x\\profile.toml", refused.File);

            // A line starting with Error:, as victory.exe writes when a command fails, gives state
            // error. An unknown state keeps the whole line as Why, and no output at all gives its
            // own reason.
            Assert.Equal("error", ProfileStatus.Parse("Error: the game's .exe is not there").State);
            Assert.Equal("PROFILE odd | groups=a", ProfileStatus.Parse("PROFILE odd | groups=a").Why);
            Assert.Equal("victory.exe gave no answer", ProfileStatus.Parse(null).Why);
        }

        [Fact]
        public void ProfileWithoutTheOutputPartLeavesTheOutputNotApplied()
        {
            Settings.Profile = ProfileStatus.Parse("PROFILE loaded /p | groups=frame_rate,upscaler_path | exe=same");
            Assert.Contains("1440p output: the title profile has no output part (the game's own 4K output instead)",
                Settings.NotApplied(store, new Card { Name = "NVIDIA GeForce RTX 4070", Gb = 12 }));
        }
    }
}
