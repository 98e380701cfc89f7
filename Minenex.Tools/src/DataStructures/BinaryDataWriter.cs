using System;
using System.Collections.Generic;
using System.Text;

namespace Minenex.Tools.DataStructures
{
    /// <summary>
    /// Builds a byte array field by field: little-endian unless the name says BigEndian, one byte
    /// per char (Latin-1, as BinaryDataReader reads them).
    /// </summary>
    public class BinaryDataWriter
    {
        private List<byte> m_pData = new List<byte>();

        public BinaryDataWriter()
        {
        }

        public byte[] GetBytes()
        {
            return m_pData.ToArray();
        }

        public void WriteByte(byte iValue)
        {
            m_pData.Add(iValue);
        }

        public void WriteByte(int iValue)
        {
            WriteByte(checked((byte)iValue));
        }

        public void WriteByte(Enum eValue)
        {
            WriteByte(Convert.ToByte(eValue));
        }

        public void WriteBytes(IEnumerable<byte> pBytes)
        {
            m_pData.AddRange(pBytes);
        }

        public void WriteBool(bool bValue)
        {
            WriteByte(bValue ? 1 : 0);
        }

        public void WriteChar(char cValue)
        {
            WriteBytes(Encoding.Latin1.GetBytes(new char[] { cValue }));
        }

        public void WriteInt32(int iValue)
        {
            WriteOrdered(BitConverter.GetBytes(iValue), false);
        }

        public void WriteUnsignedInt16(int iValue)
        {
            WriteUnsignedInt16(checked((ushort)iValue));
        }

        public void WriteUnsignedInt16(ushort iValue)
        {
            WriteOrdered(BitConverter.GetBytes(iValue), false);
        }

        public void WriteBigEndianUnsignedInt16(int iValue)
        {
            WriteOrdered(BitConverter.GetBytes(checked((ushort)iValue)), true);
        }

        /// <summary>
        /// With bNullTerminate a 0x00 follows the chars (read back with ReadString()); without it
        /// the string must be the last field (read back with ReadString(-1)).
        /// </summary>
        public void WriteString(string sValue, bool bNullTerminate = true)
        {
            WriteBytes(Encoding.Latin1.GetBytes(sValue));
            if (bNullTerminate)
                WriteByte(0);
        }

        private void WriteOrdered(byte[] pBytes, bool bBigEndian)
        {
            if (bBigEndian == BitConverter.IsLittleEndian)
                Array.Reverse(pBytes);
            WriteBytes(pBytes);
        }
    }
}
