/*
 * Carries a raw data payload capped by MaximumDataBytesAllowed. The Data setter enforces the cap,
 * and both SerializeMessageData and DeserializeMessageData go through Data, so an oversized
 * payload throws InvalidDssChunkedMessageException whether it is set by code or read during
 * deserialization. Subclasses change the cap by overriding the property.
 */
using System;
using Minenex.Tools.Algorithms;
using System.Collections.Generic;
using Minenex.Tools.DataStructures;
using System.Linq;
namespace Minenex.Miscellaneous.DssProtocol.Messages
{
	[Serializable]
	public class InvalidDssChunkedMessageException : DssMessageException
	{
		public InvalidDssChunkedMessageException(DssMessage pSource, string sMessage) : base(pSource, sMessage, null)
		{
		}
	}

	/// <summary>
	/// Data message that if chunked.
	/// </summary>
	public class ChunkedDataMessage : DssMessage
	{
		/// <summary>
		/// Virtual so that the setter checks the limit of the actual subclass; a
		/// ChunkedStartMessage allows 60 bytes instead of 64.
		/// </summary>
		public virtual int MaximumDataBytesAllowed
		{
			get{return 64;}
		}

		private List<byte> m_pData = new List<byte>();

		internal ChunkedDataMessage(TDssAddress? eAddress = null) : base(TDssMessageType.ChunkedData, eAddress)
		{
		}

		protected ChunkedDataMessage(TDssMessageType eType, TDssAddress? eAddress = null) : base(eType, eAddress)
		{
		}

		protected override void MessageDataToString(Dictionary<string, object> pProperties)
		{
			pProperties["Length"] = m_pData.Count;
			pProperties["Data"] = m_pData.ToArray();
		}

		protected override void SerializeMessageData(BinaryDataWriter pWriter)
		{
			pWriter.WriteBytes(Data);
		}

		protected override void DeserializeMessageData(BinaryDataReader pReader)
		{
			Data = pReader.ReadByteArray(-1);
		}

		public byte[] Data
		{
			// Returns a new array on each call, so changing the returned array does not change the
			// message.
			get{return m_pData.ToArray();}

			set
			{
				m_pData.Clear();

				m_pData.AddRange(value);

				if(m_pData.Count > MaximumDataBytesAllowed)
					throw new InvalidDssChunkedMessageException(this, string.Format("Maxmimum data count allowed: {0}. Given bytes: {1}", MaximumDataBytesAllowed, m_pData.Count));
			}
		}
	}
}
