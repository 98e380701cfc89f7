/*
 * Carries the mode the control panel asks for as one mode byte. For WalkTest, Int32 alarm zone IDs
 * follow and fill the rest of the payload. Deserialization builds a WalkModeRequest for WalkTest
 * and a plain ControlPanelRequestedMode for any other mode.
 */
using System.Collections.Generic;
using Minenex.Tools.DataStructures;
using System;

namespace Minenex.Miscellaneous.DssProtocol.Messages {
	public class CpRequestModeMessage : DssMessage {
		internal CpRequestModeMessage( TDssAddress? eAddress = null ) : base( TDssMessageType.CpRequestModeEvent, eAddress ) { }

		public ControlPanelRequestedMode RequestedMode { get; set; }

		protected override void MessageDataToString( Dictionary<string, object> pProperties ) {
			pProperties[ "Requested mode" ] = RequestedMode;
		}

		protected override void SerializeMessageData( BinaryDataWriter pWriter ) {
			if ( RequestedMode == null )
				throw new DssMessageMissingRequiredFields( this, "Requires requested mode to be set.", null );

			/* Byte: requested mode */
			pWriter.WriteByte( ( byte ) RequestedMode.Mode );

			if ( RequestedMode.Mode == TCpRequestMode.WalkTest ) {
				// For WalkTest, RequestedMode is expected to be a WalkModeRequest that carries the
				// zone list.
				var pWalkTest = RequestedMode as WalkModeRequest;

				/* Int32 blocks: Alarm zone IDs */
				foreach ( int iAlarmZoneId in pWalkTest.AlarmZones )
					pWriter.WriteInt32( iAlarmZoneId );
			}
		}

		protected override void DeserializeMessageData( BinaryDataReader pReader ) {
			TCpRequestMode eMode = pReader.ReadByteEnum<TCpRequestMode>();

			/* Parse walk mode */
			if ( eMode == TCpRequestMode.WalkTest ) {
				// The zone count is the remaining bytes divided by four. Example: with 9 bytes
				// left, 2 zones are read and the last byte stays unread.
				int iAlarmZones = pReader.UnreadBytes() / 4;
				int[ ] aAlarmZones = new int[ iAlarmZones ];
				for ( int i = 0; i < iAlarmZones; ++i ) {
					aAlarmZones[ i ] = pReader.ReadInt32();
				}

				RequestedMode = new WalkModeRequest( aAlarmZones );
			} else {
				RequestedMode = new ControlPanelRequestedMode( eMode );
			}
		}
	}
}
