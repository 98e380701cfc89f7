using System;
using System.Text;

namespace Minenex.Tools.DataStructures
{
    /// <summary>
    /// Reads fields from a byte array in order: little-endian unless the name says BigEndian, one
    /// byte per char (Latin-1, as BinaryDataWriter writes them). Reading past the end throws.
    /// </summary>
    public class BinaryDataReader
    {
        private byte[] m_pData;
        private int m_iPosition;

        public BinaryDataReader(byte[] pData) : this(pData, 0)
        {
        }

        public BinaryDataReader(byte[] pData, int iOffset)
        {
            if (pData == null)
                throw new ArgumentNullException("pData");
            if (iOffset < 0 || iOffset > pData.Length)
                throw new ArgumentOutOfRangeException("iOffset");
            m_pData = pData;
            m_iPosition = iOffset;
        }

        public int UnreadBytes()
        {
            return m_pData.Length - m_iPosition;
        }

        public void Skip(int iCount)
        {
            Take(iCount);
        }

        public byte ReadByte()
        {
            return m_pData[Take(1)];
        }

        public bool ReadBool()
        {
            return ReadByte() != 0;
        }

        public char ReadChar()
        {
            return Encoding.Latin1.GetChars(m_pData, Take(1), 1)[0];
        }

        public int ReadInt32()
        {
            return BitConverter.ToInt32(ReadOrdered(4, false), 0);
        }

        public ushort ReadUnsignedInt16()
        {
            return BitConverter.ToUInt16(ReadOrdered(2, false), 0);
        }

        public ushort ReadBigEndianUnsignedInt16()
        {
            return BitConverter.ToUInt16(ReadOrdered(2, true), 0);
        }

        /// <summary>
        /// -1 reads the rest.
        /// </summary>
        public byte[] ReadByteArray(int iCount = -1)
        {
            if (iCount == -1)
                iCount = UnreadBytes();
            byte[] pResult = new byte[iCount];
            Array.Copy(m_pData, Take(iCount), pResult, 0, iCount);
            return pResult;
        }

        /// <summary>
        /// Reads up to a 0x00 (which is consumed but not returned) or to the end.
        /// </summary>
        public string ReadString()
        {
            int iEnd = Array.IndexOf(m_pData, (byte)0, m_iPosition);
            if (iEnd < 0)
                return ReadString(-1);
            string sResult = ReadString(iEnd - m_iPosition);
            Skip(1);
            return sResult;
        }

        /// <summary>
        /// Reads iCount bytes as chars; -1 reads the rest.
        /// </summary>
        public string ReadString(int iCount)
        {
            return Encoding.Latin1.GetString(ReadByteArray(iCount));
        }

        /// <summary>
        /// One byte, not checked against the enum's values (flag combinations arrive).
        /// </summary>
        public T ReadByteEnum<T>() where T : struct, Enum
        {
            return (T)Enum.ToObject(typeof(T), ReadByte());
        }

        public T ReadIntEnum<T>() where T : struct, Enum
        {
            return (T)Enum.ToObject(typeof(T), ReadInt32());
        }

        private byte[] ReadOrdered(int iCount, bool bBigEndian)
        {
            byte[] pBytes = ReadByteArray(iCount);
            if (bBigEndian == BitConverter.IsLittleEndian)
                Array.Reverse(pBytes);
            return pBytes;
        }

        private int Take(int iCount)
        {
            if (iCount < 0 || iCount > UnreadBytes())
                throw new ArgumentOutOfRangeException("iCount", string.Format("Can't read {0} bytes, {1} left", iCount, UnreadBytes()));
            int iStart = m_iPosition;
            m_iPosition += iCount;
            return iStart;
        }
    }
}
