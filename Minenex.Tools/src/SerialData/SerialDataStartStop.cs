using System.IO;

namespace Minenex.Tools.SerialData
{
	/// <summary>
	/// Frames run from STX through ETX inclusive; the payload must not contain the first ETX byte.
	/// </summary>
	public class SerialDataStartStop : SerialDataBase
	{
		public byte[] STX { get; set; }

		public byte[] ETX { get; set; }

		private int m_iOffsetSTX = 0;

		private int m_iOffsetETX = 0;

		private MemoryStream m_pStream = new MemoryStream();

		protected override bool ParseByte(byte iByte, out /*valid*/ byte[] pFrame, out /*discarded*/ byte[] pDiscarded)
		{
			pFrame = null;
			pDiscarded = null;

			// A byte equal to STX[0] right after a complete STX is rejected instead of being taken
			// as payload.
			if (iByte == STX[0] && m_pStream.Length == STX.Length)
			{
				return false; // immediatly, with unambiguous stx, discard
			}
			else if (m_iOffsetSTX < STX.Length)
			{
				if (iByte == STX[m_iOffsetSTX])
				{
					m_iOffsetSTX++;
					m_pStream.WriteByte(iByte);

					return true; // handled
				}
				else
				{
					if (m_pStream.Length > 0L)
					{
						pDiscarded = m_pStream.ToArray();
						m_pStream.SetLength(0L);
					}
					m_iOffsetSTX = 0;
					m_iOffsetETX = 0;
					if (iByte == STX[0])
					{
						m_iOffsetSTX++;
						m_pStream.WriteByte(iByte);
						return true; // handled as a new STX start
					}
					return false; // not handled
				}
			}
			else if ((m_iOffsetETX > 0) || (iByte == ETX[m_iOffsetETX]))
			{
				// Once the first ETX byte matched, each following byte must match the next ETX
				// byte, or the partial frame is dropped.
				if (iByte == ETX[m_iOffsetETX])
				{
					m_iOffsetETX++;
					m_pStream.WriteByte(iByte);

					if (m_iOffsetETX >= ETX.Length)
					{
						/* Last byte of packet, return packet */
						pFrame = m_pStream.ToArray();

						m_pStream.SetLength(0L);
						m_iOffsetSTX = 0;
						m_iOffsetETX = 0;
					}
					return true; // handled
				}
				else
				{
					if (m_pStream.Length > 0L)
					{
						pDiscarded = m_pStream.ToArray();
						m_pStream.SetLength(0L);
					}
					m_iOffsetSTX = 0;
					m_iOffsetETX = 0;
					return false; // not handled
				}
			}
			else
			{
				m_pStream.WriteByte(iByte);
				return true; // handled byte as part of this packet
			}
		}

		public SerialDataStartStop()
		{
		}
	} // end class SerialDataStartStop
}
