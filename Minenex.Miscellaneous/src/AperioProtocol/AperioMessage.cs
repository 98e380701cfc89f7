/*
 * Builds and parses framed Aperio messages. AperioMessage turns destination, source, command and
 * data into a byte frame. MessageDecoder is fed received bytes one at a time and returns a message
 * once a complete frame has ended. A frame body is destination, source, a length byte, the command
 * and the data, followed by an XOR check byte; body and check byte are escaped, then wrapped in
 * STX and ETX.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Minenex.Tools.Extensions;
using Minenex.Tools;

namespace Minenex.Miscellaneous.AperioProtocol
{
	public class AperioMessage
	{
		private TAperioAddress m_pDestination;
		private TAperioAddress m_pSource;
		private TAperioMessageType m_pCommand;
		private byte[] m_pData;

		public AperioMessage(TAperioAddress pDestination, TAperioAddress pSource, TAperioMessageType pCommand, params byte[] pData)
		{
			m_pDestination = pDestination;
			m_pSource = pSource;
			m_pCommand = pCommand;

			m_pData = pData;
		}

		public TAperioMessageType Command
		{
			get { return m_pCommand; }
		}

		public TAperioAddress Source
		{
			get { return m_pSource; }
		}

		public TAperioAddress Destination
		{
			get { return m_pDestination; }
		}

		public byte[] Data
		{
			get { return m_pData; }
		}

		/// <summary>
		/// The length byte counts the command plus the data, so two data bytes give length 3; a
		/// Poll sends length 0 with no command or data, so m_pData may be null for it.
		/// </summary>
		public byte[] Encode()
		{
			List<byte> encoded = new List<byte>();

			encoded.Add((byte)Destination);
			encoded.Add((byte)Source);

			if (Command == TAperioMessageType.Poll)
			{
				encoded.Add(0);
			}
			else
			{
				encoded.Add((byte)(m_pData.Length + 1));
				encoded.Add((byte)Command);

				encoded.AddRange(m_pData);
			}
			
			// The check byte is taken over the unescaped body. Escaping runs afterwards so the
			// check byte is escaped too, and STX and ETX are added last so they stay unescaped.
			AddBcc(encoded);
			Escape(encoded);

			encoded.Insert(0, AperioMessageConstants.STX); // Add start byte
			encoded.Add(AperioMessageConstants.ETX);

			return encoded.ToArray();
		}

		/// <summary>
		/// Each STX, ETX or ESCAPE byte gets ESCAPE inserted before it and MASK added to it.
		/// </summary>
		private void Escape(List<byte> encoded)
		{
			for (int i = 0; i < encoded.Count; i++)
			{
				byte currentByte = encoded[i];

				if (currentByte == AperioMessageConstants.STX || currentByte == AperioMessageConstants.ETX || currentByte == AperioMessageConstants.ESCAPE)
				{
					encoded.Insert(i, AperioMessageConstants.ESCAPE);
					encoded[i + 1] += AperioMessageConstants.MASK;
				}
			}
		}

		/// <summary>
		/// XOR of every byte so far: destination 0x01, source 0x02 and Poll length 0x00 give
		/// 0x01^0x02^0x00 = 0x03.
		/// </summary>
		private void AddBcc(List<byte> encoded)
		{
			byte bcc = 0;

			foreach (var b in encoded)
				bcc ^= b;

			encoded.Add(bcc);
		}
	}

	// ---

	public class MessageDecoder
	{
		private List<byte> m_pData = new List<byte>();
		/// <summary>
		/// Set by an ESCAPE byte, so the next byte is unmasked and not taken as STX or ETX.
		/// </summary>
		private bool m_bLastEscaped = false;
		private bool m_bMessageStarted = false;

		public MessageDecoder()
		{
			Reset();
		}

		public void Reset()
		{
			m_pData.Clear();
		}

		public AperioMessage AddByte(byte data)
		{
			// While no frame is open, the buffer is cleared before each byte, so stray bytes ahead
			// of STX never reach the next frame.
			if (!m_bMessageStarted)
			{
				m_bMessageStarted = false;
				Reset();
			}

			if (data == AperioMessageConstants.STX && !m_bLastEscaped)
			{
				// An unescaped STX with bytes already buffered means the previous frame got no
				// ETX; that partial data is dropped.
				if (m_pData.Count != 0)
				{
					DebugLog.Warning(string.Format("Startbyte but data is: {0}", m_pData.ToHexString(" ")));
					Reset();
					return null;
				}

				m_bMessageStarted = true;
			}
			else if (data == AperioMessageConstants.ETX && !m_bLastEscaped)
			{
				m_bMessageStarted = false;

				// A frame under 4 bytes returns null, and the next byte clears the buffer because
				// the frame is now closed.
				if (IsValidAperioMsg(m_pData))
				{
					int length = m_pData[2];

					// The BCC is the XOR over all bytes before it, as Encode computes it.
					byte bcc = m_pData.Take(m_pData.Count - 1).Aggregate((byte)0, (b, x) => (byte)(b ^ x));
					if (bcc != m_pData[m_pData.Count - 1])
					{
						DebugLog.Error("Invalid BCC of Aperio message. Computed BCC: {0}, received BCC: {1}", bcc, m_pData[m_pData.Count - 1]);
						return null;
					}

					if (length == 0) // Length of 0 = Poll message
					{
						// Poll's builder takes source first, so m_pData[1] is passed as source and
						// m_pData[0] as destination.
						return AperioMessageFactory.Common.Poll((TAperioAddress)m_pData[1], (TAperioAddress)m_pData[0]);
					}
					else if (m_pData.Count < 4 + length - 1)
					{
						DebugLog.Error("Invalid length of Aperio message. Defined length: {0}, actual length: {1}", length, m_pData.Count);
						return null;
					}

					byte[] dataByte = new byte[length - 1];
					// length counts the command byte, so length-1 data bytes follow it.
					m_pData.CopyTo(4, dataByte, 0, length - 1);

					return new AperioMessage((TAperioAddress)m_pData[0], (TAperioAddress)m_pData[1], (TAperioMessageType)m_pData[3], dataByte);
				}
			}
			else
			{
				if (data == AperioMessageConstants.ESCAPE)
				{
					m_bLastEscaped = true;
					return null;
				}
				else if (m_bLastEscaped)
				{
					m_pData.Add((byte)(data - AperioMessageConstants.MASK)); // Remove the added 0x80 to resolve the escaped byte
					m_bLastEscaped = false;
				}
				else
				{
					m_pData.Add(data);
				}
			}

			return null;
		}

		private bool IsValidAperioMsg(List<byte> pData)
		{
			return pData.Count >= 4;
		}
	}
}
