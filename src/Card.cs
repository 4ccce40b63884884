using System;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Foxhound
{
    /// <summary>
    /// The graphics card the game will render on, and its memory.
    ///
    /// The card is found through DXGI: the one named by VICTORY_ADAPTER, else the
    /// one with the most dedicated memory. The size comes from the driver's own
    /// record (HardwareInformation.qwMemorySize in the registry) when it has one,
    /// because DXGI's DedicatedVideoMemory can fall short for cards with more
    /// than 4 GB.
    /// </summary>
    internal class Card
    {
        /// <summary>
        /// Empty until a card is found. The vendor checks below go by this name alone.
        /// </summary>
        public string Name = "";
        /// <summary>Dedicated memory, in GiB. 0 when it could not be read.</summary>
        public double Gb;

        public bool Nvidia { get { return Name.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0; } }
        /// <summary>
        /// Matches names such as "RTX 5090" or "RTX5070": RTX, optional spaces, 50 and two digits,
        /// and only with NVIDIA in the name.
        /// </summary>
        public bool Rtx50 { get { return Nvidia && Regex.IsMatch(Name, "RTX\\s*50\\d\\d"); } }
        /// <summary>
        /// A plain substring with case ignored, so any name containing "amd" counts.
        /// </summary>
        public bool Amd { get { return Name.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 || Name.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0; } }

        /// <summary>
        /// VICTORY_ADAPTER is read from the environment, then from the launcher's
        /// own extra settings, which win when both set it.
        /// </summary>
        public static Card Detect()
        {
            string want = Environment.GetEnvironmentVariable("VICTORY_ADAPTER") ?? "";
            // The stored "extra" value holds KEY=value lines. Lines starting with '#' or without a
            // key are skipped, ADAPTER is accepted as well, and the last matching line wins.
            string text = Store.Load().Get("extra", "");
            foreach (string line in text.Split('\n'))
            {
                string t = line.Trim();
                int eq = t.IndexOf('=');
                if (eq <= 0 || t.StartsWith("#")) continue;
                string k = t.Substring(0, eq).Trim().ToUpperInvariant();
                if (k == "VICTORY_ADAPTER" || k == "ADAPTER") want = t.Substring(eq + 1).Trim();
            }
            want = want.Trim();

            // Asks DXGI for the card itself, and the driver's own record fills in
            // the size when it has one.
            Card c = new Card();
            try
            {
                Guid id = typeof(IDxgiFactory1).GUID;
                IDxgiFactory1 factory;
                if (Native.CreateDXGIFactory1(ref id, out factory) == 0 && factory != null)
                {
                    long biggest = -1;
                    // At most 64 adapters are asked for. A non-zero answer past the last one ends
                    // the loop.
                    for (uint i = 0; i < 64; i++)
                    {
                        IDxgiAdapter1 adapter;
                        if (factory.EnumAdapters1(i, out adapter) != 0 || adapter == null) break;
                        DxgiAdapterDesc1 d;
                        int ok = adapter.GetDesc1(out d);
                        // Released at once, since only the copied description is used afterwards.
                        Marshal.ReleaseComObject(adapter);
                        if (ok != 0 || (d.Flags & 0x2) != 0) continue; // not the software one
                        long memory = (long)d.DedicatedVideoMemory.ToUInt64();
                        string name = (d.Description ?? "").Trim();
                        // The first card whose name contains the wanted text, case ignored, wins
                        // outright, even with less memory than one already seen.
                        if (want.Length > 0 && name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            c.Name = name;
                            c.Gb = memory / (1024.0 * 1024 * 1024);
                            break;
                        }
                        // Otherwise the most dedicated memory wins, and a tie keeps the earlier
                        // adapter.
                        if (memory > biggest) { biggest = memory; c.Name = name; c.Gb = memory / (1024.0 * 1024 * 1024); }
                    }
                    Marshal.ReleaseComObject(factory);
                }
            }
            catch (Exception) { }
            // When DXGI found nothing, the card with the largest driver record is taken, under its
            // driver name.
            if (c.Name.Length == 0) return FromRegistry(null);
            Card record = FromRegistry(c.Name);
            // The record must match the DXGI name exactly (case and edge spaces ignored). It
            // replaces the DXGI size only when positive.
            if (record.Gb > 0) c.Gb = record.Gb;
            return c;
        }

        /// <summary>A display-class registry record's size (HardwareInformation.qwMemorySize), by card name.</summary>
        static Card FromRegistry(string only)
        {
            Card c = new Card();
            try
            {
                // Each subkey of the display adapter class is one driver instance. A subkey that
                // cannot be read or converted is skipped.
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (root == null) return c;
                    foreach (string sub in root.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey k = root.OpenSubKey(sub))
                            {
                                if (k == null) continue;
                                object size = k.GetValue("HardwareInformation.qwMemorySize");
                                object name = k.GetValue("DriverDesc");
                                if (size == null || name == null) continue;
                                if (only != null && !String.Equals(name.ToString().Trim(), only, StringComparison.OrdinalIgnoreCase)) continue;
                                double gb = Convert.ToInt64(size) / (1024.0 * 1024 * 1024);
                                // With several records for the same name, the largest size is
                                // kept.
                                if (gb > c.Gb) { c.Gb = gb; c.Name = name.ToString(); }
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
            return c;
        }
    }
}
