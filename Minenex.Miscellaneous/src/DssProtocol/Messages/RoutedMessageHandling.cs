using System;
using System.Collections.Generic;
using System.Linq;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Extensions;
using Minenex.Tools;
using Minenex.Tools.Algorithms;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
	//
	// See description in DSS.pdf
	//

	public abstract class RoutedMessageBase : DssMessage
	{
		/// <summary>
		/// Nullable so serialization can refuse a message whose channel was never assigned; the
		/// Channel getter throws while it is unset.
		/// </summary>
		private int? m_iChannel;
		/// <summary>
		/// When set, this address overrides the first byte of the contained message's serialized
		/// form, and it is the only payload when no message is contained.
		/// </summary>
		private TDssAddress? m_eContainedMessageAddress = null;

		protected RoutedMessageBase(TDssMessageType eType, TDssAddress? eAddress = null) : base(eType, eAddress)
		{

		}

		protected override void MessageDataToString(Dictionary<string, object> pProperties)
		{
			pProperties["Channel"] = m_iChannel;
			pProperties["Sub address"] = m_eContainedMessageAddress;

			string sLoad = "<unset>";
			if (this.ContainedMessage != null)
				sLoad = this.ContainedMessage.ToString();

			pProperties["Load"] = sLoad;
		}

		/// <summary>
		/// Layout: one channel byte, then the contained message bytes whose first byte is the sub
		/// address run through DssAddress.DecodeByte.
		/// </summary>
		protected override void SerializeMessageData(BinaryDataWriter pWriter)
		{
			if (!m_iChannel.HasValue)
				throw new DssMessageMissingRequiredFields(this, "Channel needs to be set.");

			pWriter.WriteByte(Channel);

			if (ContainedMessage == null && !m_eContainedMessageAddress.HasValue)
				throw new DssMessageMissingRequiredFields(this, "Contained message or ContainedMessageAddress needs to be set.");

			byte[] pSerialized;
			if (ContainedMessage != null)
			{
				// <hack>
				// Sigh at 35240050 for the poll message. Since this message requires an outer target address, but does itself serialize to a polling
				// message with target address, we have to handle this exception
				if (ContainedMessage.Type == TDssMessageType.Poll)
				{
					// A routed poll is written as just the target address and 0xa5, so the poll
					// does not add its own addressing inside the routed frame.
					pSerialized = new byte[] { (byte)ContainedMessage.Address, (byte)TDssMessageType.Poll };
				}
				else
				{
					// Bytes received from the wire are reused as they are, so a relayed message
					// keeps its original encoding.
					pSerialized = (ContainedMessage.DeserializedFrom ?? ContainedMessage.Serialize(m_eContainedMessageAddress)).ToArray();
				}
				// </hack>
			}
			else
			{
				// With only an address set, the load is a single byte that the next statement
				// fills with the decoded address.
				pSerialized = new byte[1];
			}

			// An explicit sub address wins over the address already in the serialized bytes.
			pSerialized[0] = DssAddress.DecodeByte((byte?)m_eContainedMessageAddress ?? pSerialized[0]);

			pWriter.WriteBytes(pSerialized);
		}

		protected override void DeserializeMessageData(BinaryDataReader pReader)
		{
			Channel = pReader.ReadByte();

			// Two or more remaining bytes are taken as a full contained message; a single byte is
			// only a sub address.
			if (pReader.UnreadBytes() > 1) // We assert here that the shortest (legal?) command is the 0xa5 pull(ish) command that has a length of 2
			{
				byte[] pSerialized = pReader.ReadByteArray();

				// <hack>
				// We should just have to decode the serialized data, but DSS sends the target address encoded while subsequent addresses are encoded, so we have to 
				// check which if any of the serialized data we need to decode.
				// See 35230351 for more details

				byte iCRC = CRC8.DallasMaxim.Checksum(pSerialized.ToArray());

				pSerialized[0] = DssAddress.EncodeByte(pSerialized[0]);

				this.ContainedMessage = DssMessageFactory.Deserialize(pSerialized);
				this.ContainedMessage.CRC = iCRC;
			}
			else
			{
				// The contained message is cleared here, so ContainedMessageAddress comes only
				// from this byte.
				m_eContainedMessageAddress = DssAddress.Encode(pReader.ReadByte());
				this.ContainedMessage = null;
			}
		}

		// ---

		public int Channel
		{
			// Throws InvalidOperationException if read before a channel has been set or
			// deserialized.
			get { return m_iChannel.Value; }
			set { m_iChannel = value; }
		}

		/// <summary>
		/// Returns the <see cref="DssMessage"/> that is contained in nested RoutedMessages. This also finds contained RoutedMessages. For example,
		/// if this message contains <see cref="RoutedMessageMessage"/> that contains another <see cref="DssMessage"/>, that one will be returned.
		/// If this messages contains another type of message, that one will be returned.
		/// </summary>
		public DssMessage GetInnerMostMessage()
		{
			var pContained = ContainedMessage;

			if (pContained == null)
				return this;

			RoutedMessageBase pContainedRouted = pContained as RoutedMessageBase;
			if (pContainedRouted != null)
				return pContainedRouted.GetInnerMostMessage();

			return pContained;
		}

		public T GetContainedMessage<T>()
			where T : DssMessage
		{
			T pMessage = ContainedMessage as T;

			if (pMessage == null)
				throw new DssMessageInvalidValue(this, string.Format("Contained message was not of expected type '{0}' actual: {1}", typeof(T), ContainedMessage));

			return pMessage;
		}

		public DssMessage ContainedMessage
		{
			get;
			set;
		}

		// Shortcut to access the contained message's address instead of polling the contained message
		public TDssAddress ContainedMessageAddress
		{
			// With neither an address nor a contained message, this getter throws a
			// NullReferenceException.
			get { return m_eContainedMessageAddress ?? ContainedMessage.Address; }
			set { m_eContainedMessageAddress = value; }
		}
	}

	// ---

	public class RoutedMessageMessage : RoutedMessageBase
	{
		internal RoutedMessageMessage(TDssAddress? eAddress = null) : base(TDssMessageType.RoutedMessage, eAddress)
		{

		}
	}

	// ---

	public class RoutedReplyMessage : RoutedMessageBase
	{
		internal RoutedReplyMessage(TDssAddress? eAddress = null) : base(TDssMessageType.RoutedReply, eAddress)
		{

		}
	}

	// ---

	public class RoutedRequestPresentDevices : DssMessage
	{
		internal RoutedRequestPresentDevices(TDssAddress? eAddress = null) : base(TDssMessageType.RoutedRequestPresentDevices, eAddress)
		{

		}

		protected override void MessageDataToString(Dictionary<string, object> pProperties)
		{
			pProperties["Channel"] = this.Channel;
		}

		protected override void SerializeMessageData(BinaryDataWriter pWriter)
		{
			pWriter.WriteByte(Channel);
		}

		protected override void DeserializeMessageData(BinaryDataReader pReader)
		{
			Channel = pReader.ReadByte();
		}

		public int Channel
		{
			get;
			set;
		}
	}
}
