/*
 * Converts integers and byte sequences to upper-case hexadecimal text and parses such text back
 * into bytes. The writers pad to the type's full width with "X2", "X4" or "X8" and can prefix
 * "0x". FromHexString strips spaces and "0x", then reads two digits per byte. IsHexString applies
 * similar stripping before it tests the characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Minenex.Tools.Extensions
{
    public static class HexExtensions
    {
        public static Boolean IsHexString(this String sText)
        {
            if (String.IsNullOrEmpty(sText))
                return false;

            // Lower-casing comes before the "0x" removal, so "0X" prefixes are stripped too, and a
            // string made only of prefixes and spaces ends up empty and passes. The digit count is
            // not checked for parity.
            String sValue = sText.Replace(" ", "").ToLower().Replace("0x", "");

            for (Int32 iIndex = 0; iIndex < sValue.Length; iIndex++)
            {
                Char cChar = sValue[iIndex];
                if ((cChar >= '0' && cChar <= '9') == false && (cChar >= 'a' && cChar <= 'f') == false) { return false; }
            }

            return true;
        }

        public static String ToHexString(this Byte iValue, Boolean bHexPrefix = true)
        {
            if (!bHexPrefix)
                return iValue.ToString("X2");

            return String.Format("0x{0}", iValue.ToString("X2"));
        }
        /// <summary>
        /// The cast keeps only the low 8 bits of the char, so U+0141 prints as "0x41".
        /// </summary>
        public static String ToHexString(this Char iValue, Boolean bHexPrefix = true)
        {
            if (!bHexPrefix)
                return ((Byte)iValue).ToString("X2");

            return String.Format("0x{0}", ((Byte)iValue).ToString("X2"));
        }
        public static String ToHexString(this UInt16 iValue, Boolean bHexPrefix = true)
        {
            if (!bHexPrefix)
                return iValue.ToString("X4");

            return String.Format("0x{0}", iValue.ToString("X4"));
        }
        /// <summary>
        /// Negative values print in two's complement at full width: -1 gives "FFFF", and -1 as
        /// Int32 gives "FFFFFFFF".
        /// </summary>
        public static String ToHexString(this Int16 iValue, Boolean bHexPrefix = true)
        {
            if (!bHexPrefix)
                return iValue.ToString("X4");

            return String.Format("0x{0}", iValue.ToString("X4"));
        }
        public static String ToHexString(this UInt32 iValue, Boolean bHexPrefix = true)
        {
            if (!bHexPrefix)
                return iValue.ToString("X8");

            return String.Format("0x{0}", iValue.ToString("X8"));
        }
        public static String ToHexString(this Int32 iValue, Boolean bHexPrefix = true)
        {
            if (!bHexPrefix)
                return iValue.ToString("X8");

            return String.Format("0x{0}", iValue.ToString("X8"));
        }

        public static String ToHexString(this IEnumerable<Byte> pData, String sByteSeparator = " ", Boolean bHexPrefix = true, Boolean bCharConvert = false)
        {
            if (pData == null)
                return null;

            StringBuilder sbResult = new StringBuilder();

            Byte[] arData = pData.ToArray();
            for (Int32 iIndex = 0; iIndex < arData.Length; iIndex++)
            {
                // With bCharConvert, printable ASCII from 32 to 126 is shown quoted, so {0x41,
                // 0x00} gives "'A' 0x00".
                if (bCharConvert && arData[iIndex] >= 32 && arData[iIndex] <= 126)
                    sbResult.Append(String.Format("'{0}'", (Char)arData[iIndex]));
                else
                {
                    if (bHexPrefix)
                        sbResult.Append("0x");
                    sbResult.Append(String.Format("{0}", arData[iIndex].ToString("X2")));
                }

                // The separator goes between bytes only, never after the last.
                if (sByteSeparator.Length > 0 && iIndex + 1 != arData.Length)
                    sbResult.Append(sByteSeparator);
            }
            return sbResult.ToString();
        }
        public static Byte[] FromHexString(this String sHex)
        {
            if (sHex == null)
                return new Byte[] { };

            sHex = sHex.Replace(" ", "");
            sHex = sHex.Replace("0x", "");
            if (sHex.Length == 0) return new Byte[] { };

            // An odd digit count gets a trailing zero, so "ABC" parses as {0xAB, 0xC0}.
            if ((sHex.Length % 2) != 0)
            {
                sHex += "0";
            }

            Int32 iDataLen = sHex.Length;
            Byte[] arResult = new Byte[iDataLen / 2];

            for (Int32 iIndex = 0; iIndex < iDataLen; iIndex += 2)
                arResult[iIndex / 2] = Convert.ToByte(sHex.Substring(iIndex, 2), 16);
            return arResult;
        }
    }
}
