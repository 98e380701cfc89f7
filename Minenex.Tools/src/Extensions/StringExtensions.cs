#if NET4 || NET45

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;



namespace Minenex.Tools.Extensions
{
    
    /// <summary>
    ///     Static class of useful string extension methods.
    /// </summary>
    public static class StringExtensions
    {

        #region Parsing


        /// <summary>
        ///     Splits a string into substrings based on the supplied delimiters.
        /// </summary>
        /// <param name="sString">Text to split.</param>
        /// <param name="pDelimiters">Parameter array of delimiters.</param>
        /// <returns>Array of strings.</returns>
        public static string[] Split(this string sString, params string[] pDelimiters)
        {
            if (sString == null) return null;
            if (sString == string.Empty) return new string[] { };
            return sString.Split(pDelimiters, StringSplitOptions.None);
        }



        /// <summary>
        ///     Escapes a specified string for double quotes
        /// </summary>
        /// <param name="sData">String to escape</param>
        /// <returns>Escaped text</returns>
        public static string DoubleEscape(this string sData)
        {
            if (sData == null) return null;
            if (sData == string.Empty) return sData;

            return sData.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }



        /// <summary>
        ///     Converts all newlines in the string to Microsoft (\r\n) newlines.
        /// </summary>
        /// <param name="sData">String</param>
        /// <returns>Converted string.</returns>
        public static string ToWindowsNewlines(this string sData)
        {
            if (sData == null) return null;
            if (sData == string.Empty) return sData;

            sData = sData.Replace("\r\n", "\n");
            sData = sData.Replace("\n\r", "\n");
            sData = sData.Replace("\r", "\n");
            sData = sData.Replace("\n", "\r\n");

            return sData;
        }

        /// <summary>
        ///     Converts all newlines in the string to Unix (\n) newlines.
        /// </summary>
        /// <param name="sData">String</param>
        /// <returns>Converted string.</returns>
        public static string ToUnixNewlines(this string sData)
        {
            if (sData == null) return null;
            if (sData == string.Empty) return sData;
            
            sData = sData.Replace("\r\n", "\n");
            sData = sData.Replace("\n\r", "\n");
            sData = sData.Replace("\r", "\n");

            return sData;
        }



        /// <summary>
        ///     Converts all path separators in the string to Windows (\) path separators.
        /// </summary>
        /// <param name="sPath">Path</param>
        /// <returns>Converted text.</returns>
        public static string ToWindowsPath(this string sPath, bool bRemoveTrailingSlashes = false)
        {
            if (sPath == null) return null;
            if (sPath == string.Empty) return sPath;

            sPath = sPath.Replace('/', '\\');

            if (bRemoveTrailingSlashes)
                while (sPath.EndsWith("\\")) sPath = sPath.Remove(sPath.Length - 1);

            return sPath;
        }

        /// <summary>
        ///     Converts all path separators in the string to Unix (/) path separators.
        /// </summary>
        /// <param name="sPath">Path</param>
        /// <returns>Converted text.</returns>
        public static string ToUnixPath(this string sPath, bool bRemoveTrailingSlashes = false)
        {
            if (sPath == null) return null;
            if (sPath == string.Empty) return sPath;

            sPath = sPath.Replace('\\', '/');

            if (bRemoveTrailingSlashes)
                while (sPath.EndsWith("/")) sPath = sPath.Remove(sPath.Length - 1);

            return sPath;
        }


        /// <summary>
        ///     Converts the string to a filename that is safe for use on a Unix filesystem.
        /// </summary>
        /// <param name="sFilename">Filename or partial path</param>
        /// <param name="bAllowSlashes">Allow slashes in the final path</param>
        /// <returns></returns>
        public static string ToUnixSafeFilename(this string sFilename, bool bAllowSlashes = false)
        {
            if (sFilename == null) return null;
            if (sFilename == string.Empty) return sFilename;

            string sExpr = bAllowSlashes ? "[^a-zA-Z0-9_\\-\\./]" : "[^a-zA-Z0-9_\\-\\.]";

            sFilename = Regex.Replace(sFilename, sExpr, "_");

            var sFile = Path.GetFileName(sFilename);
            var sDir = Path.GetDirectoryName(sFilename);

            if (string.IsNullOrEmpty(sDir)) return sFilename;

            sDir = sDir.ToUnixPath();

            return string.Format("{0}/{1}", sDir, sFile);
        }



        /// <summary>
        ///     Converts the string to a value of the specified type.
        /// </summary>
        /// <typeparam name="T">Type of value to convert string to.</typeparam>
        /// <param name="sValue">String to convert</param>
        /// <param name="pDefault">Value to return if conversion fails</param>
        /// <returns>Converted value of requested type.</returns>
        public static T ToType<T>(this string sValue, T pDefault = default(T))
        {
            if (sValue == null) return pDefault;

            try
            {
                var lType = typeof(T);

                if (lType == typeof(bool))
                {
                    if (sValue == "0") sValue = "false"; else
                    if (sValue == "1") sValue = "true";

                    return (T)(object)(bool.Parse(sValue.ToLower()));
                }
                else

                if (lType == typeof(byte))
                {
                    if (sValue.ToLower().StartsWith("0x"))
                    {
                        byte lValue;
                        if (byte.TryParse(sValue.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out lValue)) return (T)(object)lValue;
                    }
                    else
                    {
                        byte lValue;
                        if (byte.TryParse(sValue, out lValue)) return (T)(object)lValue;
                    }
                }
                else

                if (lType == typeof(float))
                {
                    float lValue;
                    if (float.TryParse(sValue, NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out lValue)) return (T)(object)lValue;
                }
                else

                if (lType == typeof(double))
                {
                    double lValue;
                    if (double.TryParse(sValue, NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out lValue)) return (T)(object)lValue;
                }
                else

                if (lType.IsEnum)
                {
                    try
                    {
                        return (T)Enum.Parse(typeof(T), sValue, true);
                    }
                    catch { }
                }
                else

                if (lType.IsArray)
                {
                    if (lType == typeof(byte[]))
                    {
                        if (sValue.IsHexString()) return (T)(object)(sValue.FromHexString());
                        return (T)(object)(Encoding.ASCII.GetBytes(sValue));
                    }
                }
                else

                if (lType == typeof(IPAddress))
                {
                    IPAddress lValue;
                    if (IPAddress.TryParse(sValue, out lValue)) return (T)(object)lValue;
                }
                else

                if (lType == typeof(Version))
                {
                    Version lValue;
                    if (Version.TryParse(sValue, out lValue)) return (T)(object)lValue;
                }
                else

                if (lType == typeof(SoftwareVersion))
                {
                    SoftwareVersion lValue;
                    if (SoftwareVersion.TryParse(sValue, out lValue)) return (T)(object)lValue;
                }
                else

                return ((T)(Convert.ChangeType(sValue, lType)));
            }
            catch { }

            return pDefault;
        }


        /// <summary>
        ///     Tries to parse the string as a valid value of the requested enumerated type.
        /// </summary>
        /// <typeparam name="E">Enumerated type to match</typeparam>
        /// <param name="enumVal">Value to parse</param>
        /// <param name="resOut">Output value</param>
        /// <returns><c>true</c> if successful, <c>false</c> otherwise.</returns>
        public static bool EnumTryParse<E>(string enumVal, out E resOut)
            where E : struct
        {
            string enumValFxd = enumVal.Replace(' ', '_');

            if (Enum.IsDefined(typeof(E), enumValFxd))
            {
                resOut = (E)Enum.Parse(typeof(E), enumValFxd, true);

                return true;
            }

            foreach (var sEnum in Enum.GetNames(typeof(E)).Where(
                value => value.Equals(enumValFxd, StringComparison.OrdinalIgnoreCase)))
            {
                resOut = (E)Enum.Parse(typeof(E), sEnum);

                return true;
            }

            resOut = default(E);

            return false;
        }



        /// <summary>
        ///     Parses a list of arguments out of a comma-delimited string. 
        ///     Arguments can of nested using braces, brackets, and parantheses.
        /// </summary>
        /// <param name="sText">String to parse for arguments.</param>
        /// <returns>Array of arguments.</returns>
        public static string[] ParseArguments(this string sValue, char iSeparator = ',')
        {
            if (sValue == null) return null;

            LinkedList<string> lArgs = new LinkedList<string>();

            int iNestCount = 0;
            bool bInQuotes = false;

            StringBuilder lBuilder = new StringBuilder();

            foreach (char iChar in sValue)
            {
                switch (iChar)
                {
                    case '(':
                    case '[':
                    case '{':
                        iNestCount++;
                        break;
                    case ')':
                    case ']':
                    case '}':
                        iNestCount--;

                        if (iNestCount < 0) throw new InvalidOperationException(string.Format("Invalid brace detected in arguments list: \"{0}\"", sValue));

                        break;

                    case '"':
                        bInQuotes = !bInQuotes;
                        break;

                    default:
                        if (iChar == iSeparator && iNestCount == 0 && !bInQuotes)
                        {
                            lArgs.AddLast(lBuilder.ToString().Trim());

                            lBuilder.Clear();

                            continue;
                        }
                        break;
                }

                lBuilder.Append(iChar);
            }

            if (lBuilder.Length > 0)
            {
                lArgs.AddLast(lBuilder.ToString().Trim());

                lBuilder.Clear();
            }

            return lArgs.ToArray();
        }



        /// <summary>
        ///     Determines if the string is a numeric value.
        /// </summary>
        /// <param name="sText">Text</param>
        /// <returns><c>true</c> if the string is numeric, <c>false</c> otherwise.</returns>
        public static bool IsNumeric(this string sText, bool bAllowDecimal = true)
        {
            if (string.IsNullOrEmpty(sText)) return false;

            string sExpr = bAllowDecimal ? "^[0-9]+([\\.,][0-9]+)?$" :  "^[0-9]+$";

            return Regex.IsMatch(sText, sExpr);
        }

#endregion


        #region Transformation



        /// <summary>
        ///     Formats or wraps the string into a block of text.
        /// </summary>
        /// <param name="sText">String to wrap.</param>
        /// <param name="iWidth">Columnar width.</param>
        /// <param name="sNewLine">Newline delimiter.</param>
        /// <param name="sPrefixFirst">Prefix for first line</param>
        /// <param name="sPrefixRest">Prefix for subsequent lines.</param>
        /// <param name="sSuffix">Suffix for all lines</param>
        /// <returns>Wrapped string.</returns>
        public static string WordWrap(this string sText, int iWidth, string sNewLine = null, string sPrefixFirst = null, string sPrefixRest = null, string sSuffix = null)
        {
            if (sText == null) return null;
            if (sText == string.Empty) return sText;

            int iLen = sText.Length;

            if (iLen < iWidth)
            {
                if (!string.IsNullOrEmpty(sPrefixFirst)) sText = string.Format("{0}{1}", sPrefixFirst, sText);

                if (!string.IsNullOrEmpty(sSuffix)) sText = string.Format("{0}{1}", sText.PadRight(iWidth - sSuffix.Length), sSuffix);

                return sText;
            }

            LinkedList<string> pLines = new LinkedList<string>();

            for (int i = 0; i < iLen; i++)
            {
                while (i < iLen && IsWhiteSpace(sText[i])) i++;

                if (i >= iLen) break;

                int iColumns = iWidth;

                if (!string.IsNullOrEmpty(sPrefixFirst) && pLines.Count == 0) iColumns -= sPrefixFirst.Length;
                if (!string.IsNullOrEmpty(sPrefixRest) && pLines.Count > 0) iColumns -= sPrefixRest.Length;
                if (!string.IsNullOrEmpty(sSuffix)) iColumns -= sSuffix.Length;

                int iMaxSize = Math.Min(iLen - i, iColumns);
                int j = 0;
                int k = -1;

                while (j < iMaxSize + 1)
                {
                    if (i + j == iLen)
                    {
                        k = j;

                        break;
                    }

                    if (IsWhiteSpace(sText[i + j]))
                    {
                        k = j;
                    }

                    j++;
                }

                string sLine;

                if (k > 0) sLine = sText.Substring(i, k); else

                    sLine = sText.Substring(i, iMaxSize);

                sLine = sLine.Trim();

                i += sLine.Length - 1;

                if (!string.IsNullOrEmpty(sPrefixFirst) && pLines.Count == 0) sLine = string.Format("{0}{1}", sPrefixFirst, sLine);
                if (!string.IsNullOrEmpty(sPrefixRest) && pLines.Count > 0) sLine = string.Format("{0}{1}", sPrefixRest, sLine);

                if (!string.IsNullOrEmpty(sSuffix)) sLine = string.Format("{0}{1}", sLine.PadRight(iWidth - sSuffix.Length), sSuffix);

                pLines.AddLast(sLine);
            }

            if (string.IsNullOrEmpty(sNewLine)) sNewLine = Environment.NewLine;

            return string.Join(sNewLine, pLines.ToArray());
        }



        /// <summary>
        ///     Determine if the supplied character is a whitespace character (space, tab, carriage return, linefeed).
        /// </summary>
        /// <param name="iChar">Character</param>
        /// <returns><c>true</c> if whitespace, <c>false</c> otherwise</returns>
        public static bool IsWhiteSpace(this char iChar)
        {
            switch (iChar)
            {
                case ' ':
                case '\t':
                case '\r':
                case '\n':
                    return true;
                default:
                    return false;
            }
        }


        /// <summary>
        ///     Encodes Base64 encoded data.
        /// </summary>
        /// <param name="pData">Data to encode.</param>
        /// <returns>Base64 encoded string.</returns>
        public static string Base64Encode(this byte[] pData)
        {
            if (pData == null) return null;
            if (pData.Length == 0) return null;
            return Convert.ToBase64String(pData);
        }

        /// <summary>
        ///     Decodes Base64 encoded text.
        /// </summary>
        /// <param name="sValue">Text to decode</param>
        /// <returns>Byte array.</returns>
        public static byte[] Base64Decode(this string sText)
        {
            if (string.IsNullOrEmpty(sText)) return null;
            return Convert.FromBase64String(sText);
        }

        #endregion



        #region From StringLogical.cs


        /// <summary>
        ///     Compare naturally strings that contain numbers. That is,
        ///     numbers will be compared by their numeric values rather then
        ///     by just character comparison. Case-insensitve.
        /// </summary>
        /// <param name="strA">String A</param>
        /// <param name="strB">String B</param>
        /// <returns>int</returns>
        public static int CompareNatural(this string strA, string strB)
        {
            return CompareNatural(strA, strB, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
        }

        /// <summary>
        ///     Compare naturally strings that contain numbers. That is,
        ///     numbers will be compared by their numeric values rather then
        ///     by just character comparison.
        /// </summary>
        /// <param name="strA">String A</param>
        /// <param name="strB">String B</param>
        /// <param name="culture">Culture to use</param>
        /// <param name="options">Additional options</param>
        /// <returns>int</returns>
        public static int CompareNatural(this string strA, string strB, CultureInfo culture, CompareOptions options)
        {
            if (strA == null || strB == null)
            {
                if (strA == null && strB == null) return 0;

                return strA != null ? -1 : 1;
            }

            CompareInfo lCompare = culture.CompareInfo;

            int iPosA = 0;
            int iPosB = 0;
            int iSoftResult = 0;
            int iSoftPriority = 0;

            while (iPosA < strA.Length && iPosB < strB.Length)
            {
                bool bDigitA = char.IsDigit(strA[iPosA]);
                bool bDigitB = char.IsDigit(strB[iPosB]);

                if (bDigitA != bDigitB) return lCompare.Compare(strA, iPosA, strB, iPosB, options);

                if (!bDigitA && !bDigitB)
                {
                    int iEndA = iPosA + 1;
                    int iEndB = iPosB + 1;

                    while (iEndA < strA.Length && !char.IsDigit(strA[iEndA])) iEndA++;
                    while (iEndB < strB.Length && !char.IsDigit(strB[iEndB])) iEndB++;

                    int iResult = lCompare.Compare(strA, iPosA, iEndA - iPosA, strB, iPosB, iEndB - iPosB, options);

                    if (iResult != 0)
                    {
                        string sPartA = strA.Substring(iPosA, iEndA - iPosA);
                        string sPartB = strB.Substring(iPosB, iEndB - iPosB);

                        if (lCompare.Compare(sPartA + "1", sPartB + "2", options) == lCompare.Compare(sPartA + "2", sPartB + "1", options))
                            return lCompare.Compare(strA, iPosA, strB, iPosB, options);

                        if (iSoftPriority < 1)
                        {
                            iSoftResult = iResult;
                            iSoftPriority = 1;
                        }
                    }

                    iPosA = iEndA;
                    iPosB = iEndB;
                }
                else
                {
                    char iZeroA = (char)(strA[iPosA] - (int)char.GetNumericValue(strA[iPosA]));
                    char iZeroB = (char)(strB[iPosB] - (int)char.GetNumericValue(strB[iPosB]));

                    int iEndA = iPosA;
                    int iEndB = iPosB;

                    while (iEndA < strA.Length && strA[iEndA] == iZeroA) iEndA++;
                    while (iEndB < strB.Length && strB[iEndB] == iZeroB) iEndB++;

                    int iDigitResult = 0;

                    do
                    {
                        bDigitA = iEndA < strA.Length && char.IsDigit(strA[iEndA]);
                        bDigitB = iEndB < strB.Length && char.IsDigit(strB[iEndB]);

                        int iValueA = bDigitA ? (int)char.GetNumericValue(strA[iEndA]) : 0;
                        int iValueB = bDigitB ? (int)char.GetNumericValue(strB[iEndB]) : 0;

                        if (bDigitA && (char)(strA[iEndA] - iValueA) != iZeroA) bDigitA = false;
                        if (bDigitB && (char)(strB[iEndB] - iValueB) != iZeroB) bDigitB = false;

                        if (bDigitA && bDigitB)
                        {
                            if (iValueA != iValueB && iDigitResult == 0) iDigitResult = iValueA < iValueB ? -1 : 1;

                            iEndA++;
                            iEndB++;
                        }
                    }
                    while (bDigitA && bDigitB);

                    if (bDigitA != bDigitB) return bDigitA ? 1 : -1;

                    if (iDigitResult != 0) return iDigitResult;

                    int iLenA = iEndA - iPosA;
                    int iLenB = iEndB - iPosB;

                    if (iLenA != iLenB) return iLenA > iLenB ? -1 : 1;

                    if (iZeroA != iZeroB && iSoftPriority < 2)
                    {
                        iSoftResult = lCompare.Compare(strA, iPosA, 1, strB, iPosB, 1, options);
                        iSoftPriority = 2;
                    }

                    iPosA = iEndA;
                    iPosB = iEndB;
                }
            }

            if (iPosA < strA.Length || iPosB < strB.Length) return iPosA < strA.Length ? 1 : -1;

            return iSoftResult;
        }



        #endregion
    }
}
#endif
