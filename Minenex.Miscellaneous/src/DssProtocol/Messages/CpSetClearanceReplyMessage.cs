/*
 * Replies to a set-clearance request with one bool that tells whether it succeeded. That bool is
 * the whole payload in both directions.
 */
using System.Collections.Generic;
using Minenex.Tools.DataStructures;
using Minenex.Miscellaneous.DssProtocol.Messages;

namespace Minenex.Miscellaneous.DssProtocol.Messages {
	public class CpSetClearanceReplyMessage : DssMessage {
		internal CpSetClearanceReplyMessage( TDssAddress? eAddress = null ) : base( TDssMessageType.CpSetClearanceReply, eAddress ) { }

		public bool Success { get; set; }

		protected override void MessageDataToString( Dictionary<string, object> pProperties ) {
			pProperties[ "Success" ] = Success;
		}

		protected override void SerializeMessageData( BinaryDataWriter pWriter ) {
			/* Bool: Success */
			pWriter.WriteBool( Success );
		}

		protected override void DeserializeMessageData( BinaryDataReader pReader ) {
			/* Bool: Success */
			Success = pReader.ReadBool();
		}
	}
}
