using System;
using System.IO;
using Microsoft.Win32;

namespace Foxhound
{
    /// <summary>
    /// Notices a Windows 10 PC without the D3D12 Agility SDK runtime
    /// (D3D12Core.dll in the D3D12 folder beside the game), so the launcher can
    /// offer it before the game starts. Under Wine the check never applies.
    /// </summary>
    internal static class D3d12Check
    {
        public const string Question = "This is Windows 10. Its own Direct3D 12 refuses the root signatures the game's translated shaders need, and the game would stop at the start.\n\n"
            + "Microsoft's newer runtime (the D3D12 Agility SDK, D3D12Core.dll) takes them. Download it now from nuget.org (about 20 MB, once)?\n\n"
            + "It goes into the D3D12 folder beside victory.exe and is kept only when Microsoft signed it. It is Microsoft's, under Microsoft's licence (saved beside it).";

        /// <summary>True when the launcher is to offer the Agility SDK before the game starts.</summary>
        public static bool Missing(string here, Store store)
        {
            // The launcher's own extra setting wins over the environment. Only "0" (spaces
            // ignored) turns the check off; any other value leaves it on.
            string off = store == null ? null : Settings.Extra(store, "VICTORY_D3D12_CHECK");
            if (off == null) off = Environment.GetEnvironmentVariable("VICTORY_D3D12_CHECK");
            if (off != null && off.Trim() == "0") return false;
            // All three must hold: a build below 22000, not Wine, and no D3D12Core.dll in
            // here\D3D12.
            return Windows10() && !Wine() && !File.Exists(Path.Combine(Path.Combine(here, "D3D12"), "D3D12Core.dll"));
        }

        /// <summary>Null when victory.exe is beside the launcher; otherwise the words to show.</summary>
        public static string Away(string here)
        {
            if (File.Exists(Path.Combine(here, "victory.exe"))) return null;
            return "victory.exe is not beside Foxhound.exe (" + here + ").\n\nUnpack the whole release zip into one folder first, then start Foxhound.exe from there (not from inside the zip).";
        }

        static bool Windows10()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    int build;
                    // Any build below 22000 counts. A missing or unparsable build number counts as
                    // not Windows 10, so nothing is offered.
                    return k != null && Int32.TryParse(Convert.ToString(k.GetValue("CurrentBuildNumber", "")), out build) && build < 22000;
                }
            }
            catch (Exception) { return false; }
        }

        static bool Wine()
        {
            try
            {
                // Wine's ntdll exports wine_get_version. The HKCU\Software\Wine key is a second
                // sign.
                IntPtr ntdll = GetModuleHandleW("ntdll.dll");
                if (ntdll != IntPtr.Zero && GetProcAddress(ntdll, "wine_get_version") != IntPtr.Zero)
                    return true;
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Wine")) { return k != null; }
            }
            catch (Exception) { return false; }
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr GetModuleHandleW(string name);
        /// <summary>
        /// GetProcAddress takes only an ANSI name, hence Ansi here while GetModuleHandleW is
        /// Unicode.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
    }
}
