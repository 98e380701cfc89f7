/*
 * Tests whether a value has exactly one bit set, finds that bit's index, and packs or unpacks
 * binary-coded decimal, where each byte holds two decimal digits in its high and low four bits.
 * GetIndexOfBit calls HasOneBitSet first, so only single-bit values are searched. The Enum
 * overloads go through ToInt64 to the long versions, and the BCD encoders for int and for byte
 * arrays build each byte through the two-digit BCDEncode.
 */
using System;

namespace Minenex.Tools.Extensions
{
    public static class BitwiseExtensions
    {
        /// <summary>
        /// Clearing the lowest set bit with iValue &amp; (iValue - 1) leaves zero only when one bit
        /// was set: 8 &amp; 7 is 0, while 12 &amp; 11 is 8. Zero is excluded first, since 0 &amp;
        /// -1 is also 0.
        /// </summary>
        public static bool HasOneBitSet(this char iValue)
        {
            // No bits set
            if (iValue == 0)
                return false;

            // One bit set
            return (iValue & (iValue - 1)) == 0;
        }

        public static bool HasOneBitSet(this byte iValue)
        {
            // No bits set
            if (iValue == 0)
                return false;

            // One bit set
            return (iValue & (iValue - 1)) == 0;
        }

        public static bool HasOneBitSet(this int iValue)
        {
            // No bits set
            if (iValue == 0)
                return false;

            // One bit set
            return (iValue & (iValue - 1)) == 0;
        }

        public static bool HasOneBitSet(this long iValue)
        {
            // No bits set
            if (iValue == 0)
                return false;

            // One bit set
            return (iValue & (iValue - 1)) == 0;
        }

        public static bool HasOneBitSet(this Enum eValue)
        {
            return HasOneBitSet(eValue.ToInt64());
        }

        /// <summary>
        /// Scans from bit 0 upward and returns the first set bit, so 0x0010 gives 4; a value with
        /// no bits or several bits throws ArgumentException before the scan.
        /// </summary>
        public static int GetIndexOfBit(this char iValue)
        {
            if (!HasOneBitSet(iValue))
                throw new ArgumentException(@"Value must only have one bit set");

            for (var i = 0; i < 16; i++)
                if ((iValue & (1 << i)) > 0)
                    return i;

            return -1;
        }

        public static int GetIndexOfBit(this byte iValue)
        {
            if (!HasOneBitSet(iValue))
                throw new ArgumentException(@"Value must only have one bit set");

            for (var i = 0; i < 8; i++)
                if ((iValue & (1 << i)) > 0)
                    return i;

            return -1;
        }

        public static int GetIndexOfBit(this int iValue)
        {
            if (!HasOneBitSet(iValue))
                throw new ArgumentException(@"Value must only have one bit set");

            // The test is != 0, as 1 << 31 is negative, so the sign bit gives index 31.
            for (var i = 0; i < 32; i++)
                if ((iValue & (1 << i)) != 0)
                    return i;

            return -1;
        }

        public static int GetIndexOfBit(this long iValue)
        {
            if (!HasOneBitSet(iValue))
                throw new ArgumentException(@"Value must only have one bit set");

            for (var i = 0; i < 64; i++)
                if ((iValue & (1L << i)) != 0)
                    return i;

            return -1;
        }

        public static int GetIndexOfBit(this Enum eValue)
        {
            return GetIndexOfBit(eValue.ToInt64());
        }

        /// <summary>
        /// Packs pairs of bytes into one byte each, the first of each pair as the high digit: {1,
        /// 2, 3, 4} gives {0x12, 0x34}. An odd count throws, so the result is always exactly half
        /// the length.
        /// </summary>
        public static byte[] BCDEncode(this byte[] pData)
        {
            // Check if data is null, return null if so
            if (pData == null)
                return null;

            // Check that the array has an even amount of items
            if ((pData.Length % 2) == 1)
                throw new InvalidOperationException("Cannot BCD encode byte array with odd item count");

            // Create new byte[] with an item half the length of provided array (2 bytes per item)
            var pBCDData = new byte[(int)Math.Ceiling((pData.Length / (float)2))];

            // Populate BCD-encoded byte array
            for (var i = 0; i < pBCDData.Length; i++)
                pBCDData[i] = BCDEncode(pData[i * 2], pData[(i * 2) + 1]);

            return pBCDData;
        }

        /// <summary>
        /// Null or empty text gives null; anything else goes to FromHexString.
        /// </summary>
        public static byte[] BCDEncode(this string sData)
        {
            return string.IsNullOrEmpty(sData) ? null : sData.FromHexString();
        }

        public static string BCDDecode(this byte[] pData)
        {
            if (pData == null) return null;
            return pData.Length == 0 ? string.Empty : pData.ToHexString("", false, false);
        }

        /// <summary>
        /// Splits 0 to 99 into tens and units, so 42 becomes 0x42; values outside that range throw.
        /// </summary>
        public static byte BCDEncode(this int iValue)
        {
            if (iValue < 0) throw new ArgumentOutOfRangeException("Value must be positive");
            if (iValue > 99) throw new ArgumentOutOfRangeException("Value must be less than 100");

            // Get MSB and LSB
            byte iMSB = checked((byte)(iValue / 10));
            byte iLSB = checked((byte)(iValue % 10));

            // Generate BCD-encoded byte
            return BCDEncode(iMSB, iLSB);
        }

        /// <summary>
        /// The low digit is masked to four bits, while a high digit above 15 makes the checked cast
        /// throw OverflowException; (1, 2) gives 0x12, which is 18.
        /// </summary>
        public static byte BCDEncode(this byte iMSB, byte iLSB)
        {
            return checked((byte)((iMSB << 4) | (iLSB & 0xF)));
        }

        /// <summary>
        /// Reverses the encoding, 0x42 giving 4 * 10 + 2 = 42; a four-bit half above 9, as in 0x4A,
        /// throws.
        /// </summary>
        public static int BCDDecode(this byte iValue)
        {
            var iMSB = checked((byte)(iValue >> 4));
            if (iMSB > 9) throw new ArgumentOutOfRangeException("MSB must be between 0-9");
            var iLSB = checked((byte)(iValue & 0xF));
            if (iLSB > 9) throw new ArgumentOutOfRangeException("LSB must be between 0-9");

            // Calculate BCD values
            return (iMSB * 10) + (iLSB);
        }
    }
}
