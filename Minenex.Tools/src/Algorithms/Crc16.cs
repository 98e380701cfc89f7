/*
 * Computes a 16-bit CRC bit by bit, most significant bit first, and returns it either as a number
 * or as two bytes. For example, the ASCII bytes "123456789" give 0x29B1.
 */
using System;

namespace Minenex.Tools.Algorithms
{
    public static class CRC16
    {
        public static class CCITT
        {
            /// <summary>
            /// CRC-16 with polynomial 0x1021, initial value 0xFFFF, no reflection and no
            /// final XOR.
            /// </summary>
            public static ushort Checksum(params byte[] pBuffer)
            {
                ushort iCrc = 0xFFFF;
                for (int i = 0; i < pBuffer.Length; i++)
                {
                    // The byte goes into the high half, because each of the eight steps below
                    // tests and shifts out bit 15.
                    iCrc ^= (ushort)(pBuffer[i] << 8);
                    for (int j = 0; j < 8; j++)
                    {
                        // The ushort cast drops the bit shifted out past bit 15. An empty buffer
                        // returns 0xFFFF unchanged.
                        if ((iCrc & 0x8000) > 0) iCrc = (ushort)((iCrc << 1) ^ 0x1021);
                        else iCrc <<= 1;
                    }
                }
                return iCrc;
            }

            public static byte[] ChecksumBytes(params byte[] pBuffer)
            {
                // BitConverter uses machine byte order, so on little-endian hosts 0x29B1 becomes {
                // 0xB1, 0x29 }.
                return BitConverter.GetBytes(Checksum(pBuffer));
            }
        }
    }
}
