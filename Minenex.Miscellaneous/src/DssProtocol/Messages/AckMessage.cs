/*
 * Acknowledgement message whose only body content is the one-byte PreviousCRC, written and read at
 * the same single position and shown in the property dump as hex; the DssMessage base supplies
 * everything around this body.
 */
using System.Collections.Generic;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Algorithms;
using Minenex.Tools.Extensions;
namespace Minenex.Miscellaneous.DssProtocol.Messages
{
	public sealed class AckMessage : DssMessage
	{
		internal AckMessage(TDssAddress? eAddress = null) : base(TDssMessageType.Ack, eAddress)
		{
		}

		protected override void MessageDataToString(Dictionary<string, object> pProperties)
		{
			pProperties["Previous CRC"] = PreviousCRC.ToHexString(true);
		}

		protected override void SerializeMessageData(BinaryDataWriter pWriter)
		{
			pWriter.WriteByte(PreviousCRC);
		}

		protected override void DeserializeMessageData(BinaryDataReader pReader)
		{
			PreviousCRC = pReader.ReadByte();
		}

		public byte PreviousCRC{get;set;}
	}
}
