/*
 * Carries one page of a control panel list. A header gives the resource type, page index, total
 * item count, count of items on this page and item size, and each item's raw bytes follow.
 * Serialization requires ContainedList and writes every item through GetData. Deserialization
 * accepts only the Sections resource type and reads section items until the payload is used up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Minenex.Tools.DataStructures;
using Minenex.Tools;

namespace Minenex.Miscellaneous.DssProtocol.Messages {
	public class CpListPageMessage : DssMessage {
		internal CpListPageMessage( TDssAddress? eAddress = null ) : base( TDssMessageType.CpListPage, eAddress ) { }

		public ControlPanelListContainer ContainedList { get; set; }

		protected override void MessageDataToString( Dictionary<string, object> pProperties ) {
			if ( ContainedList != null ) {
				pProperties[ "Type" ] = ContainedList.Type;
				pProperties[ "PageIndex" ] = ContainedList.PageIndex;
				pProperties[ "ItemSize" ] = ContainedList.ItemSize;
				pProperties[ "TotalItemCount" ] = ContainedList.TotalItemCount;

				// Select produces a lazily evaluated sequence of item strings, not a filled list.
				pProperties[ "Items" ] = ContainedList.Items.Select( x => x.ToString() );
			} else {
				pProperties[ "List" ] = null;
			}
		}

		protected override void SerializeMessageData( BinaryDataWriter pWriter ) {
			if ( ContainedList == null )
				throw new DssMessageMissingRequiredFields( this, "Contained list has to be set.", null );

			/* Byte: List Type and subscribe state */
			pWriter.WriteByte( ( byte ) ContainedList.Type );
			/* UInt16: Page Index */
			pWriter.WriteUnsignedInt16( ContainedList.PageIndex );
			/* UInt16: Total items */
			pWriter.WriteUnsignedInt16( ContainedList.TotalItemCount );
			/* Byte: Items in this page */
			pWriter.WriteByte( ContainedList.Items.Count );
			/* Byte: Item size */
			pWriter.WriteByte( ContainedList.ItemSize );

			foreach ( ControlPanelListItem pItem in ContainedList.Items ) {
				pWriter.WriteBytes( pItem.GetData() );
			}
		}

		protected override void DeserializeMessageData( BinaryDataReader pReader ) {
			TCpListResourceTypes eType = pReader.ReadByteEnum<TCpListResourceTypes>();

			// Any type other than Sections is rejected here, before the container is built, so the
			// read loop below only ever reaches the Sections case.
			switch ( eType ) {
				/* currently the only supported type */
				case TCpListResourceTypes.Sections:
					break;
				default:
					throw new DssMessageInvalidValue( this, string.Format( "Unknown resource type {0}", eType ), null );
			}


			ContainedList = new ControlPanelListContainer( eType );
			ContainedList.PageIndex = pReader.ReadUnsignedInt16();
			ContainedList.TotalItemCount = pReader.ReadUnsignedInt16();
			// The item count and item size from the header are read to move the reader past them.
			// The loop stops when no bytes remain, not at this count.
			int iContainedCount = pReader.ReadByte();
			int iItemSize = pReader.ReadByte();

			while ( pReader.UnreadBytes() > 0 ) {
				switch ( eType ) {
					case TCpListResourceTypes.Sections:
						// ItemSize is taken from ControlPanelSectionItem, not from the header
						// value.
						ContainedList.ItemSize = ControlPanelSectionItem.ItemSize;
						ContainedList.Items.Add( ControlPanelSectionItem.FromData( pReader ) );
						break;
					default:
						break;
				}
			}
		}
	}
}
