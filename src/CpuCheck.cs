using System;
using System.Runtime.InteropServices;

namespace Foxhound
{
    /// <summary>
    /// Asks Windows whether the processor has AVX2, which the game needs.
    /// A machine where this check cannot answer is not then refused.
    /// </summary>
    internal static class CpuCheck
    {
        /// <summary>
        /// Feature number given to IsProcessorFeaturePresent. A Windows that does not know it
        /// answers false, which is why the warning still lets the player go on.
        /// </summary>
        const int Avx2 = 40;

        [DllImport("kernel32.dll")]
        static extern bool IsProcessorFeaturePresent(int feature);

        /// <summary>Null when all is well; otherwise the words for the person who runs it.</summary>
        public static string Warning()
        {
            try
            {
                // Only a true answer passes silently. False falls through to the warning.
                if (IsProcessorFeaturePresent(Avx2)) return null;
            }
            catch (Exception)
            {
                return null; // Never refuse a game on account of the asking.
            }
            return "Windows says this processor lacks AVX2, which the game needs (processors from about 2013 on have it). Without it the game stops at once.\n\n"
                 + "Start anyway? (An older Windows may say so of every processor: if the game starts, it is not asked again.)";
        }
    }
}
