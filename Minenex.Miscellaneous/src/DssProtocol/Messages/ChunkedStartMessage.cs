/*
 * Opening message of a chunked transfer: it carries the total length and CRC16 checksum of the
 * full data plus the first bytes, at most 60. AddChunk appends the Data of each following
 * ChunkedDataMessage into a private buffer seeded from this message's own Data. When the buffer
 * reaches TotalDataLength the checksum is verified, this message's Address byte is prepended and
 * DssMessageFactory parses the result as a new message.
 */
using System;
using Minenex.Tools.Algorithms;
using System.Collections.Generic;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Extensions;
using System.Linq;
namespace Minenex.Miscellaneous.DssProtocol.Messages
{
	/// <summary>
	/// Initial chunked message. Expects on of ChunkedDataMessage as the next one
	/// </summary>
	public class ChunkedStartMessage : ChunkedDataMessage
	{
		private const int MINIMUM_ALLOWED_SIZE = 65;
		
		public override int MaximumDataBytesAllowed
		{
			get{return 60;}
		}

		/// <summary>
		/// Separate from the base class buffer; it stays null until the first AddChunk call.
		/// </summary>
		private List<byte> m_pData;

		internal ChunkedStartMessage(TDssAddress? eAddress = null) : base(TDssMessageType.ChunkedStart, eAddress)
		{
		}

		/// <summary>
		/// Returns null while data is still missing. Example: with TotalDataLength 100, 60 bytes
		/// here and a 40-byte chunk give 100 bytes and the parsed message, while a chunk that
		/// pushes the count past 100 throws.
		/// </summary>
		public DssMessage AddChunk(ChunkedDataMessage pMessage)
		{
			if(m_pData == null)
				m_pData = new List<byte>(Data);

			m_pData.AddRange(pMessage.Data);

			if(m_pData.Count > TotalDataLength)
				throw new InvalidDssChunkedMessageException(this, string.Format("Too much data in chunked messages (expected: {0}): {1}", TotalDataLength, m_pData.ToHexString(" ",true, false)));

			if(m_pData.Count == TotalDataLength)
				return EvaluateChunkData(m_pData.ToArray(), checked((ushort)TotalDataChecksum));

			return null;
		}

		private DssMessage EvaluateChunkData(byte[] pData, ushort iExpectedChecksum)
		{
			ushort iChecksum = CRC16.CCITT.Checksum(pData);

			if(iChecksum != iExpectedChecksum)
				throw new InvalidDssChunkedMessageException(this, string.Format("Invalid checksum of chunked message. Expected: {0}. Actual: {1}", iExpectedChecksum.ToHexString(true), iChecksum.ToHexString(true)));

			byte[] pBuffer = new byte[pData.Length + 1];

			// The rebuilt buffer starts with this message's Address, so the assembled bytes are
			// parsed as if they had arrived with that address.
			pBuffer[0] = (byte)Address;

			Array.Copy(pData, 0, pBuffer, 1, pData.Length);

			DssMessage pReturn = DssMessageFactory.Deserialize(pBuffer);

			pReturn.CRC = CRC8.DallasMaxim.Checksum(pBuffer.ToArray());

			return pReturn;
		}

		protected override void MessageDataToString(Dictionary<string, object> pProperties)
		{
			pProperties["Total length"] = TotalDataLength;
			pProperties["Total checksum"] = TotalDataChecksum;
			
			base.MessageDataToString(pProperties);
		}

		protected override void SerializeMessageData(BinaryDataWriter pWriter)
		{
			// Example: a TotalDataLength of 64 is rejected and 65 is accepted; the check runs
			// before anything is written.
			if(TotalDataLength < MINIMUM_ALLOWED_SIZE)
				throw new DssSerializationException(this, string.Format("Minimum allowed chunked data size is {0}, current data lenght is {1}",MINIMUM_ALLOWED_SIZE, TotalDataLength));

			pWriter.WriteBigEndianUnsignedInt16(TotalDataLength);
			pWriter.WriteBigEndianUnsignedInt16(TotalDataChecksum);

			base.SerializeMessageData(pWriter);
		}

		protected override void DeserializeMessageData(BinaryDataReader pReader)
		{
			TotalDataLength = pReader.ReadBigEndianUnsignedInt16();
			TotalDataChecksum = pReader.ReadBigEndianUnsignedInt16();

			base.DeserializeMessageData(pReader);
		}

		public int TotalDataLength{get;set;}

		public int TotalDataChecksum{get;set;}
	}
}
