/*
 * Requests one page of the alarm list. It sends the view options and the page size as single bytes
 * and the page index as an unsigned 16-bit value, and reads them back in the same order.
 */
using System.Collections.Generic;
using Minenex.Tools.DataStructures;
using Minenex.Tools;

namespace Minenex.Miscellaneous.DssProtocol.Messages {
	public class CpGetAlarmPageMessage : DssMessage {
		internal CpGetAlarmPageMessage( TDssAddress? eAddress = null ) : base( TDssMessageType.CpAlarmGetPage, eAddress ) { }


		public TCpAlarmSubscriptionViewOptions ViewOptions { get; set; }

		/// <summary>
		/// How many items per page.
		/// </summary>
		public int PageSize { get; set; }

		/// <summary>
		/// Which page to show.
		/// </summary>
		public int PageIndex { get; set; }


		protected override void MessageDataToString( Dictionary<string, object> pProperties ) {
			pProperties[ "View options" ] = ViewOptions;
			pProperties[ "Page size" ] = PageSize;
			pProperties[ "Page index" ] = PageIndex;
		}

		protected override void SerializeMessageData( BinaryDataWriter pWriter ) {
			pWriter.WriteByte( ViewOptions );
			pWriter.WriteByte( PageSize );
			// PageIndex travels as an unsigned 16-bit value, so a value read back lies between 0
			// and 65535.
			pWriter.WriteUnsignedInt16( PageIndex );
		}

		protected override void DeserializeMessageData( BinaryDataReader pReader ) {
			ViewOptions = pReader.ReadByteEnum<TCpAlarmSubscriptionViewOptions>();
			PageSize = pReader.ReadByte();
			PageIndex = pReader.ReadUnsignedInt16();
		}
	}
}
