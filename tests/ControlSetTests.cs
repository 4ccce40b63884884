/*
 * Checks that a ControlSet survives a save and load, how a hand-written controls file is read
 * back, and which names KeyName gives for key codes. xUnit makes a new instance for each test, so
 * each one takes its own Store from Sandbox.Fresh.
 */
using System.IO;
using Xunit;

namespace Foxhound.Tests
{
    public class ControlSetTests
    {
        readonly Store store = Sandbox.Fresh();

        [Fact]
        public void ControlsAreSavedAndLoadedBack()
        {
            ControlSet set = new ControlSet();
            set.Keys[4] = 'G';
            set.Keys[5] = 2;
            set.InvertY = true;
            set.Sensitivity = 1.234;
            set.Save();
            ControlSet back = ControlSet.Load();
            Assert.Equal(set.Keys, back.Keys);
            Assert.True(back.InvertY);
            // Sensitivity comes back rounded to two places, so 1.234 is expected as 1.23.
            Assert.Equal(1.23, back.Sensitivity);

            // Only the low byte of a code counts; a missing second code is none.
            File.WriteAllText(ControlSet.FilePath, "a 1A2\nnothing 41 42\nmouse 0\n");
            back = ControlSet.Load();
            // 1A2 is read as hex and only its low byte 0xA2 is kept in Keys[4]. Keys[5] is given
            // no second code, so it becomes 0.
            Assert.Equal(new[] { 0xA2, 0 }, new[] { back.Keys[4], back.Keys[5] });
            Assert.False(back.Mouse);
        }

        [Fact]
        public void KeysAreNamed()
        {
            Assert.Equal("Mouse right", ControlSet.KeyName(2));
            Assert.Equal("G", ControlSet.KeyName('G'));
            Assert.Equal("Num 3", ControlSet.KeyName(99));
            Assert.Equal("F2", ControlSet.KeyName(113));
            Assert.Equal("Oemcomma", ControlSet.KeyName(188));
        }
    }
}
