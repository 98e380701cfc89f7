using System;

namespace Wasabi
{
    /// <summary>
    /// The functions an output (o1..o4) or input (i1..i4) of the device can take, in the order of
    /// the items of the guiOptionsOutput1-4 and guiOptionsInput1-4 ComboBoxes. The first entry
    /// means unused.
    /// </summary>
    public static class IoFunction
    {
        private static readonly string[] s_pFunctions = { "", "tamper", "vin_fail", "battery_low", "battery_forced" };

        /// <summary>
        /// An unknown or missing function gives 0, the first entry.
        /// </summary>
        public static int OutStringToIndex(string sFunction)
        {
            return Math.Max(0, Array.IndexOf(s_pFunctions, sFunction));
        }

        public static int InStringToIndex(string sFunction)
        {
            return Math.Max(0, Array.IndexOf(s_pFunctions, sFunction));
        }

        public static string OutIndexToString(int iIndex)
        {
            return s_pFunctions[iIndex];
        }

        public static string InIndexToString(int iIndex)
        {
            return s_pFunctions[iIndex];
        }
    }
}
