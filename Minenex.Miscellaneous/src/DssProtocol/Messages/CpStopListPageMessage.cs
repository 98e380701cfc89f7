/*
 * Asks the receiver to stop sending list pages for one resource type, and that type as a single
 * byte is the whole payload. ResourceType is a public field, not a property, and defaults to the
 * enum's zero value.
 */
using System;
using System.Collections.Generic;
using Minenex.Tools.DataStructures;

namespace Minenex.Miscellaneous.DssProtocol.Messages {
	public class CpStopListPageMessage : DssMessage {
		public TCpListResourceTypes ResourceType;

		internal CpStopListPageMessage( TDssAddress? eAddress = null ) : base( TDssMessageType.CpStopListPage, eAddress ) { }

		protected override void MessageDataToString( Dictionary<string, object> pProperties ) {
			pProperties[ "Resource" ] = ResourceType;
		}

		protected override void SerializeMessageData( BinaryDataWriter pWriter ) {
			/* Byte: Resource type */
			pWriter.WriteByte( ( byte ) ResourceType );
		}

		protected override void DeserializeMessageData( BinaryDataReader pReader ) {
			ResourceType = pReader.ReadByteEnum<TCpListResourceTypes>( );
		}
	}
}
