/*
 * Message body of two bytes, the blob type followed by the target address. SerializeMessageData
 * writes them in that order and DeserializeMessageData reads them back in the same order, so a
 * change to one side must be mirrored on the other.
 */
using System.Collections.Generic;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Algorithms;
using Minenex.Tools.Extensions;
namespace Minenex.Miscellaneous.DssProtocol.Messages
{
	/// <summary>
	/// Applies binary blob that was transfered earlier (using StartBinaryBlobTransferMessage and ContinueBinaryBlobTransferMessage)
	/// </summary>
	public class ApplyBinaryBlobMessage : DssMessage
	{
		private const int SLAVE_RND_LENGTH = 8;
		private const int HASH_LENGTH = 16;

		internal ApplyBinaryBlobMessage(TDssAddress? eAddress = null) : base(TDssMessageType.ApplyBinaryBlob, eAddress)
		{
		}

		protected override void MessageDataToString(Dictionary<string, object> pProperties)
		{
			pProperties["BinaryType"] = BinaryType;
			pProperties["TargetAddress"] = TargetAddress;
		}

		protected override void DeserializeMessageData(BinaryDataReader pReader)
		{
			BinaryType = pReader.ReadByteEnum<TDssBinaryBlobType>();
			// TargetAddress is an int but travels as one byte, so after a round trip it comes back
			// in the range 0 to 255.
			TargetAddress = pReader.ReadByte();
		}

		protected override void SerializeMessageData(BinaryDataWriter pWriter)
		{
			pWriter.WriteByte(BinaryType);
			pWriter.WriteByte(TargetAddress);
		}

		public TDssBinaryBlobType BinaryType{get;set;}

		public int TargetAddress{get;set;}
	}
}
