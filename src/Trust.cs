using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Foxhound
{
    /// <summary>
    /// Asks Windows whether a file carries a good Authenticode signature, and
    /// whether the certificate that signed it names the expected signer.
    /// </summary>
    internal static class Trust
    {
        static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref Data data);

        /// <summary>
        /// Results last for the life of the process, keyed by path and last write time, so a file
        /// rewritten on disk is checked again. Paths differing only in case share one entry.
        /// </summary>
        static readonly Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>True when the file has a good signature whose certificate's common name
        /// is <paramref name="signer"/>.</summary>
        public static bool SignedBy(string path, string signer)
        {
            string key;
            // A file whose time cannot be read counts as unsigned, and that answer is not
            // remembered.
            try { key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            bool remembered;
            if (seen.TryGetValue(key, out remembered)) return remembered;

            FileInfo info = new FileInfo { Size = (uint)Marshal.SizeOf(typeof(FileInfo)), Path = path };
            // The struct holds a string, so it is copied into unmanaged memory by hand.
            // WinVerifyTrust takes a pointer to that copy.
            IntPtr infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfo)));
            bool trusted;
            try
            {
                Marshal.StructureToPtr(info, infoPtr, false);
                Data data = new Data
                {
                    Size = (uint)Marshal.SizeOf(typeof(Data)),
                    Ui = 2,                  // WTD_UI_NONE: never pops up a window
                    Revocation = 0,          // WTD_REVOKE_NONE: no network, answer fast
                    Choice = 1,              // WTD_CHOICE_FILE
                    File = infoPtr,
                    StateAction = 1,         // WTD_STATEACTION_VERIFY
                    ProvFlags = 0x00001010u  // REVOCATION_CHECK_NONE | SAFER_FLAG
                };
                // Only zero counts as a good signature. Every error code counts as not trusted.
                trusted = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data) == 0;
                // The verify call leaves state in data.State. The close call releases it, so it
                // must be given the same data.
                data.StateAction = 2; // WTD_STATEACTION_CLOSE
                WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
                // Frees the unmanaged copy of the path string before the block holding it is
                // freed.
                Marshal.DestroyStructure(infoPtr, typeof(FileInfo));
            }
            finally
            {
                Marshal.FreeHGlobal(infoPtr);
            }

            // The signer is looked at only once the signature holds. It must be the certificate's
            // common name, alone or before a comma and the legal form, case ignored, so "Advanced
            // Micro Devices" matches "Advanced Micro Devices, Inc." but not a subject that holds
            // the text anywhere else.
            if (trusted)
            {
                try
                {
                    string name = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)).GetNameInfo(X509NameType.SimpleName, false);
                    trusted = name.Equals(signer, StringComparison.OrdinalIgnoreCase) || name.StartsWith(signer + ",", StringComparison.OrdinalIgnoreCase);
                }
                catch (System.Security.Cryptography.CryptographicException) { trusted = false; }
            }
            seen[key] = trusted;
            return trusted;
        }

        /// <summary>
        /// Field order and sizes must match the Windows structure exactly. Size is filled from
        /// Marshal.SizeOf so Windows can tell which layout it got.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct FileInfo
        {
            public uint Size;
            public string Path;
            public IntPtr Handle;
            public IntPtr Subject;
        }

        /// <summary>
        /// Field order and sizes must match the Windows structure exactly. Any field added or moved
        /// shifts every field after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Data
        {
            public uint Size;
            public IntPtr Policy;
            public IntPtr Sip;
            public uint Ui;
            public uint Revocation;
            public uint Choice;
            public IntPtr File;
            public uint StateAction;
            public IntPtr State;
            public IntPtr Url;
            public uint ProvFlags;
            public uint UiContext;
            public IntPtr Settings;
        }
    }
}
