using System;
using System.Collections.Generic;
using System.IO;

namespace Minenex.Tools.SerialData
{
	/// <summary>
	/// Frames start with STX, then bytes up to LengthOffset, then a little or big endian length per
	/// BitConverter, then that many payload bytes.
	/// </summary>
	public class SerialDataStartLength : SerialDataBase
	{
		public byte[] STX { get; set; }

		/// <summary>
		/// Counted from the first STX byte, so it must be at least STX.Length for the skip branch
		/// to be meaningful.
		/// </summary>
		public int LengthOffset { get; set; } // offset from start of stx to beginning of length value

		public int LengthBytes { get; set; } // amount of bytes which make up the length

		private int m_iOffsetSTX = 0;

		private int m_iDataLength = -1; // frame length drawn from length value

		private MemoryStream m_pStream = new MemoryStream();

		private List<byte> m_pLengthBytes = new List<byte>();

		protected override bool ParseByte(byte iByte, out /*valid*/ byte[] pFrame, out /*discarded*/ byte[] pDiscarded)
		{
			pFrame = null;
			pDiscarded = null;

			if (m_iOffsetSTX < STX.Length)
			{
				if (iByte == STX[m_iOffsetSTX])
				{
					m_iOffsetSTX++;
					m_pStream.WriteByte(iByte);

					return true; // handled
				}
				else
				{
					// A broken STX match drops the partial start; the mismatching byte itself is
					// rechecked as a new STX start.
					if (m_pStream.Length > 0L)
					{
						pDiscarded = m_pStream.ToArray();
						m_pStream.SetLength(0L);
					}
					m_pStream.SetLength(0L);
					m_iOffsetSTX = 0;
					m_pLengthBytes.Clear();
					m_iDataLength = -1;
					if (iByte == STX[0])
					{
						m_iOffsetSTX++;
						m_pStream.WriteByte(iByte);
						return true; // handled as a new STX start
					}
					return false; // not handled
				}
			}
			else if (m_pStream.Length < LengthOffset)
			{
				m_pStream.WriteByte(iByte);
				return true; // handled, but only skip those bytes
			}
			else if (m_pLengthBytes.Count < LengthBytes)
			{
				m_pLengthBytes.Add(iByte);
				m_pStream.WriteByte(iByte);

				if (m_pLengthBytes.Count == LengthBytes)
				{
					/* We got all the bytes hold the length value, decode */
					switch (LengthBytes)
					{
						case 1:
							// For example LengthOffset 2, LengthBytes 1 and length byte 5 give a
							// frame of 2 + 1 + 5 = 8 bytes in total.
							m_iDataLength = m_pLengthBytes[0];
							break;
						case 2:
							// Only 1, 2 or 4 length bytes are decoded; 2 bytes are signed, so
							// values above 32767 turn negative and are discarded.
							m_iDataLength = BitConverter.ToInt16(m_pLengthBytes.ToArray(), 0);
							break;
						case 4:
							m_iDataLength = BitConverter.ToInt32(m_pLengthBytes.ToArray(), 0);
							break;
						default:
							throw new InvalidOperationException(string.Format("Cannot convert {0} bytes to length value", LengthBytes));
					}

					if (m_iDataLength <= 0)
					{
						/* A negative length cannot describe a frame, drop what has been collected; a zero length ends the frame here */
						if (m_iDataLength < 0) pDiscarded = m_pStream.ToArray();
						else pFrame = m_pStream.ToArray();
						m_pStream.SetLength(0L);
						m_iOffsetSTX = 0;
						m_pLengthBytes.Clear();
						m_iDataLength = -1;
					}
				}

				return true; // handled
			}
			else
			{
				m_pStream.WriteByte(iByte);
				// A long cast keeps the sum from overflowing for large 4 byte lengths.
				if (m_pStream.Length >= ((long)LengthOffset + LengthBytes + m_iDataLength))
				{
					/* Last byte of packet, return packet */
					pFrame = m_pStream.ToArray();

					m_pStream.SetLength(0L);
					m_iOffsetSTX = 0;
					m_pLengthBytes.Clear();
					m_iDataLength = -1;
				}

				return true; // handled byte as part of this packet
			}
		}

		public SerialDataStartLength()
		{
		}
	} // end class SerialDataStartLength
}
