/*
 * Computes 8-bit CRCs from lookup tables. Helper.Generate builds a 256-entry table for a
 * polynomial, running the bits most significant first. For a reflected variant it also
 * bit-reverses each index before that and each result after it. Helper.Checksum then folds each
 * data byte through the table. CCITT and DallasMaxim each build their table once, in their static
 * constructor, and start from 0x00.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Minenex.Tools.Algorithms
{
    public static class CRC8
    {
        private enum Polynomial : int
        {
            CRC8 = 0xD5,
            CRC8_CCITT = 0x07,
            CRC8_DALLAS_MAXIM = 0x31,
            CRC8_SAE_J1850 = 0x1D,
            CRC_8_WCDMA = 0x9B,
        }

        private static class Helper
        {
            public static byte Checksum(byte[] pTable, bool bRefl, byte iInitial, IEnumerable<byte> pData)
            {
                if (pData == null) throw new ArgumentNullException("pData");
                // Reflecting the start value only matters when it is nonzero; both callers pass
                // 0x00. Null data throws, and empty data returns the start value.
                byte iCrc = bRefl ? (byte)refl8(iInitial) : iInitial;
                foreach (byte iByte in pData)
                    iCrc = pTable[iCrc ^ iByte];
                return iCrc;
            }

            /// <summary>
            /// Reverses the low eight bits of v, e.g. 0x31 becomes 0x8C. Bits above bit 7 are left
            /// as they were.
            /// </summary>
            private static int refl8(int v)
            {
                int i, j;
                int temp = v;
                for (i = 0; i < 8; i++)
                {
                    j = 1 << (7 - i);
                    if ((temp & 1) > 0) v |= j; else v &= ~j;
                    temp >>= 1;
                }
                return v;
            }

            public static byte[] Generate(Polynomial ePolynomial, bool bRefl)
            {
                byte[] acc = new byte[256];
                for (int i = 0; i < 256; i++)
                {
                    int k = bRefl ? refl8(i) : i;
                    for (int j = 0; j < 8; j++)
                    {
                        if ((k & 0x80) != 0)
                        {
                            // k may grow past eight bits here, but the test only reads bit 7 and
                            // the byte casts below keep only the low byte. Example for index 0x01,
                            // not reflected: seven plain shifts reach 0x80, and the eighth step
                            // gives 0x100 ^ 0x07 = 0x107, which is stored as 0x07.
                            k = ((k << 1)) ^ (int)ePolynomial;
                        }
                        else
                        {
                            k <<= 1;
                        }
                    }
                    acc[i] = bRefl ? (byte)refl8(k) : (byte)k;
                }
                return acc;
            }
        }

        public static class CCITT
        {
            static byte[] m_pTable;

            static CCITT()
            {
                m_pTable = Helper.Generate(Polynomial.CRC8_CCITT, false);            
            }

            public static byte Checksum(IEnumerable<byte> pData, int iOffset, int iCount)
            {
                return Checksum(pData.Skip(iOffset).Take(iCount));
            }

            public static byte Checksum(IEnumerable<byte> pData)
            {
                return Helper.Checksum(m_pTable, false, 0x00, pData);
            }
        }

        public static class DallasMaxim
        {
            static byte[] m_pTable;

            static DallasMaxim()
            {
                m_pTable = Helper.Generate(Polynomial.CRC8_DALLAS_MAXIM, true);
            }

            public static byte Checksum(IEnumerable<byte> pData, int iOffset, int iCount)
            {
                // Skip and Take do no index checks. A count that runs past the end simply stops at
                // the end.
                return Checksum(pData.Skip(iOffset).Take(iCount));
            }

            public static byte Checksum(IEnumerable<byte> pData)
            {
                // bRefl is false here because the table was already built reflected, and
                // reflecting the 0x00 start value would leave it 0x00 anyway.
                return Helper.Checksum(m_pTable, false, 0x00, pData);
            }
        }
    }
}
