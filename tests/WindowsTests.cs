/*
 * Each test fills the sandbox registry under LocalMachine or marks files in a sandbox folder, then
 * checks what the launcher concludes from them. The page-file estimate is fed RAM, current page
 * file size and a per-drive function returning free and total space.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Foxhound.Tests
{
    // What the launcher reads of Windows: the registry (Mono's, in the sandbox) and the drives.
    public class WindowsTests
    {
        readonly Store store = Sandbox.Fresh();

        /// <summary>
        /// Creates the key path if needed, so tests can write into keys that do not yet exist.
        /// </summary>
        static void Write(string key, string name, object value, RegistryValueKind kind)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key)) k.SetValue(name, value, kind);
        }

        [Fact]
        public void ManagedPageFileIsEstimated()
        {
            string[] managed = { "?:\\pagefile.sys" };
            // 16 GB of RAM, 2 GB of page file now, 20 GB free of 512: 16 + min(22, 48) = 38.
            string warning = MemoryCheck.ManagedWarning(managed, 16, 2, drive => new[] { 20.0, 512.0 });
            Assert.Contains("at most about 38 GB", warning);
            // The warning names drive C: even though the managed entry's drive is given as "?:".
            Assert.Contains("free at least 14 GB on C:", warning);
            // 8 GB of RAM: the page file's cap (24 GB), not the free space, falls short.
            Assert.Contains("a maximum of at least 45056 MB", MemoryCheck.ManagedWarning(managed, 8, 2, drive => new[] { 500.0, 1000.0 }));
            Assert.Null(MemoryCheck.ManagedWarning(managed, 32, 4, drive => new[] { 100.0, 1000.0 }));
            // An entry naming a drive and two sizes is not treated as managed, so no warning is
            // produced.
            Assert.Null(MemoryCheck.ManagedWarning(new[] { "C:\\pagefile.sys 4096 16384" }, 16, 2, drive => new[] { 20.0, 512.0 }));
            // When the drive space function returns null, no estimate is made and no warning is
            // given.
            Assert.Null(MemoryCheck.ManagedWarning(managed, 16, 2, drive => null));
        }

        [Fact]
        public void CardIsTheLargestDriverRecord()
        {
            // The key is the Windows display adapter device class, one numbered subkey per driver
            // record.
            const string display = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\";
            Write(display + "0000", "DriverDesc", "NVIDIA GeForce RTX 3070", RegistryValueKind.String);
            Write(display + "0000", "HardwareInformation.qwMemorySize", 8L << 30, RegistryValueKind.QWord);
            Write(display + "0001", "DriverDesc", "NVIDIA GeForce RTX 4070", RegistryValueKind.String);
            Write(display + "0001", "HardwareInformation.qwMemorySize", 12L << 30, RegistryValueKind.QWord);
            Write(display + "0002", "DriverDesc", "Microsoft Basic Display Adapter", RegistryValueKind.String);
            // Record 0001 wins with 12L << 30 bytes, reported as 12 GB; record 0002 has no memory
            // size at all.
            Card card = Card.Detect();
            Assert.Equal("NVIDIA GeForce RTX 4070", card.Name);
            Assert.Equal(12, card.Gb);
        }

        [Fact]
        public void Direct3d12IsOfferedOnWindows10()
        {
            const string version = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            string here = Sandbox.Folder("launcher");
            // Build 19045 is a Windows 10 build, where the check applies.
            Write(version, "CurrentBuildNumber", "19045", RegistryValueKind.String);
            Assert.True(D3d12Check.Missing(here, store));
            // The setting is found inside the "extra" text even with spaces around the equals
            // sign.
            store.Set("extra", "D3D12_CHECK = 0");
            Assert.False(D3d12Check.Missing(here, store));
            store.Set("extra", "");
            // A D3D12Core.dll inside a D3D12 subfolder of the launcher folder satisfies the check.
            Sandbox.Touch(here, "D3D12", "D3D12Core.dll");
            Assert.False(D3d12Check.Missing(here, store));
            // On a Windows 11 build, a new folder without the DLL is not reported as missing.
            Write(version, "CurrentBuildNumber", "22631", RegistryValueKind.String);
            Assert.False(D3d12Check.Missing(Sandbox.Folder("launcher"), store));

            // Away returns a message until victory.exe sits in the same folder, then returns null.
            Assert.Contains("victory.exe is not beside Foxhound.exe", D3d12Check.Away(here));
            Sandbox.Touch(here, "victory.exe");
            Assert.Null(D3d12Check.Away(here));
        }
    }
}
