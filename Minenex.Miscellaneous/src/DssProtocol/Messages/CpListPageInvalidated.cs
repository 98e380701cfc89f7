/*
 * Tells the receiver that a page of a listed resource is no longer valid, with a flag saying
 * whether the pages after it are invalid too. The payload is a resource type byte, an unsigned
 * 16-bit page index and a bool, read back in the same order.
 */
using System.Collections.Generic;
using Minenex.Miscellaneous.DssProtocol.Messages;
using Minenex.Tools.DataStructures;

namespace Minenex.Miscellaneous.DssProtocol.Messages {
	public class CpListPageInvalidated : DssMessage {
		internal CpListPageInvalidated( TDssAddress? eAddress = null ) : base( TDssMessageType.CpListPageInvalidated, eAddress ) { }

		public TCpListResourceTypes ResourceType { get; set; }
		public int PageIndex { get; set; }
		public bool InvalidateFollowing { get; set; }

		protected override void MessageDataToString( Dictionary<string, object> pProperties ) {
			pProperties[ "Resource" ] = ResourceType;
			pProperties[ "Page index" ] = PageIndex;
			pProperties[ "Invalidate" ] = InvalidateFollowing;
		}

		protected override void SerializeMessageData( BinaryDataWriter pWriter ) {
			pWriter.WriteByte( ( byte ) ResourceType );
			pWriter.WriteUnsignedInt16( PageIndex );
			pWriter.WriteBool( InvalidateFollowing );
		}

		protected override void DeserializeMessageData( BinaryDataReader pReader ) {
			ResourceType = pReader.ReadByteEnum<TCpListResourceTypes>();
			PageIndex = pReader.ReadUnsignedInt16();
			InvalidateFollowing = pReader.ReadBool();
		}
	}
}
