/*
 * Each test starts from a fresh sandboxed store, writes a value, saves it and reads it back
 * through Store.Load. This checks that what was saved survives unchanged, and how an older id is
 * kept beside its replacement.
 */
using System.IO;
using Xunit;

namespace Foxhound.Tests
{
    public class StoreTests
    {
        readonly Store store = Sandbox.Fresh();

        [Fact]
        public void SavedChoicesComeBackWhole()
        {
            store.Set("extra", "AMBIENT=0.6\nDIR=C:\\games\\x\\");
            store.Save();
            // A value with a newline and a trailing backslash comes back unchanged.
            Assert.Equal("AMBIENT=0.6\nDIR=C:\\games\\x\\", Store.Load().Get("extra", ""));
        }

        [Fact]
        public void OlderIdIsStoredAsTheNewOneAndGivenBackAsItWas()
        {
            store.Set("framegen", "6");
            store.Save();
            string[] lines = File.ReadAllLines(Path.Combine(Store.Dir, "launcher.ini"));
            // Saving "6" writes a framegen.v2 line holding "6;4" and a plain framegen line holding
            // 4, yet Get returns "6".
            Assert.Equal(new[] { "framegen.v2=6;4", "framegen=4" }, lines);
            Store back = Store.Load();
            Assert.Equal("6", back.Get("framegen", "0"));
            // A current value replaces the remembered older one.
            back.Set("framegen", "1");
            Assert.Equal("1", back.Get("framegen", "0"));
            Assert.False(back.Has("framegen.v2"));
        }
    }
}
