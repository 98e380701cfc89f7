/*
 * Tells the control panel which mode to enter. Every payload starts with a mode byte and an Int32
 * timeout, and the rest depends on the mode, whose fields are carried by the matching
 * ControlPanelMode subclass. Serialization requires Mode and casts it to the subclass that fits
 * Mode.Mode, so the object's type and its mode value must agree. Deserialization reads the mode
 * and timeout, builds the matching subclass, and throws for any mode it does not know.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Minenex.Tools.DataStructures;

namespace Minenex.Miscellaneous.DssProtocol.Messages {
	public class CpSetModeMessage : DssMessage {
		internal CpSetModeMessage( TDssAddress? eAddress = null ) : base( TDssMessageType.CpSetMode, eAddress ) { }

		public ControlPanelMode Mode { get; set; }

		protected override void MessageDataToString( Dictionary<string, object> pProperties ) {
			if ( Mode != null ) {
				// Stays null for modes without a case here, such as WalkTest.
				string parameter = null;
				switch ( Mode.Mode ) {
					case TCpModeSet.CardReader:
						var card = Mode as ControlPanelCardReaderMode;
						parameter = string.Format( " Message: {0}", card.Message );
						break;
					case TCpModeSet.ControlPanelEnterCard:
						var pin = Mode as ControlPanelEnterCardMode;
						parameter = string.Format( " Message: {0}, Pin length: {1}", pin.Message, pin.PinLength );
						break;
					case TCpModeSet.ControlPanelSession:
						var pSessionMode = Mode as ControlPanelSessionMode;

						var pAlarmZones = new List<string>( );
						foreach ( var pZone in pSessionMode.AlarmZones ) {
							pAlarmZones.Add( string.Format( "[Id: {0}, Permissions: {1}]", pZone.ID, pZone.Permissions ) );
						}

						parameter = string.Format( "Language: {0}, Enabled functions: {1}, alarm zones: {2}", pSessionMode.Language, pSessionMode.EnabledFunctions, string.Join( ", ", pAlarmZones.ToArray( ) ) );
						break;
					case TCpModeSet.ControlPanelLogOut:
						var out_reason = Mode as ControlPanelLoggedOutMode;
						parameter = "Reason: " + out_reason.Reason;
						break;
					case TCpModeSet.ControlPanelNotification:
						var notification = Mode as ControlPanelNotificationMode;
						parameter = "Message: " + notification.Message;
						break;
				}

				pProperties[ "Mode" ] = Mode.Mode;
				pProperties[ "Timeout" ] = Mode.Timeout;
				pProperties[ "Parameters" ] = parameter;
			} else {
				pProperties[ "Mode" ] = "<unset>";
			}
		}

		protected override void SerializeMessageData( BinaryDataWriter pWriter ) {
			if ( Mode == null )
				throw new DssMessageMissingRequiredFields( this, "Mode has to be set before serialization", null );

			/* Byte: Mode */
			pWriter.WriteByte( ( byte ) Mode.Mode );

			/* Int32: Timeout */
			pWriter.WriteInt32( Mode.Timeout );

			// WalkTest, and any mode without a case, sends only the mode byte and the timeout.
			switch ( Mode.Mode ) {
				case TCpModeSet.CardReader:
					var card = Mode as ControlPanelCardReaderMode;

					/* Byte: Message */
					pWriter.WriteByte( ( byte ) card.Message );
					break;
				case TCpModeSet.ControlPanelEnterCard:
					var enter = Mode as ControlPanelEnterCardMode;

					/* Byte: Message */
					pWriter.WriteByte( ( byte ) enter.Message );
					/* Byte: Pin length */
					pWriter.WriteByte( enter.PinLength );
					break;
				case TCpModeSet.ControlPanelSession:
					var session = Mode as ControlPanelSessionMode;

					// Only the first two characters of the language name are sent. The reader
					// parses those two characters back with Enum.Parse.
					var strLang = session.Language.ToString();
					/* char: Language */
					pWriter.WriteChar( strLang[ 0 ] );
					pWriter.WriteChar( strLang[ 1 ] );
					/* Int32: enabled functions  */
					pWriter.WriteInt32( ( int ) session.EnabledFunctions );

					/* Int32 + byte blocks: alarm zone info  */
					foreach ( var alarmZone in session.AlarmZones ) {
						// Each zone is a 5-byte block, an Int32 ID and then a permissions byte.
						// The blocks repeat to the end of the payload without a count.
						pWriter.WriteInt32( alarmZone.ID );
						pWriter.WriteByte( alarmZone.Permissions );
					}
					break;
				case TCpModeSet.ControlPanelLogOut:
					var log_out = Mode as ControlPanelLoggedOutMode;
					pWriter.WriteByte( ( byte ) log_out.Reason );
					break;
				case TCpModeSet.ControlPanelNotification:
					var notification = Mode as ControlPanelNotificationMode;

					// Characters are written one by one with no length or terminator, so the
					// message must be the last field of the payload.
					var strMessage = notification.Message;
					foreach ( var chr in strMessage )
						pWriter.WriteChar( chr );
					break;
			}
		}

		protected override void DeserializeMessageData( BinaryDataReader pReader ) {
			TCpModeSet eMode = pReader.ReadByteEnum<TCpModeSet>();
			int iTimeout = pReader.ReadInt32();

			// The timeout read before the switch is passed into every mode constructor.
			switch ( eMode ) {
				case TCpModeSet.CardReader:
					/* Create card reader mode */
					ControlPanelCardReaderMode.TCpMessage eCardMsg = pReader.ReadByteEnum<ControlPanelCardReaderMode.TCpMessage>();
					Mode = new ControlPanelCardReaderMode( eCardMsg, iTimeout );
					break;

				case TCpModeSet.ControlPanelEnterCard:
					/* Create Enter Card mode */
					ControlPanelEnterCardMode.TCpMessage ePinMsg = pReader.ReadByteEnum<ControlPanelEnterCardMode.TCpMessage>();
					byte pinLength = pReader.ReadByte();
					Mode = new ControlPanelEnterCardMode( ePinMsg, iTimeout, pinLength );
					break;

				case TCpModeSet.ControlPanelSession:
					// Enum.Parse throws when the two characters match no TCpLanguage name.
					TCpLanguage eLanguage = ( TCpLanguage ) Enum.Parse( typeof( TCpLanguage ), new string( new char[ ] { pReader.ReadChar(), pReader.ReadChar() } ) );
					TCpSessionEnabledFunctions eFunc = pReader.ReadIntEnum<TCpSessionEnabledFunctions>( );

					List<ControlPanelSessionMode.ControlPanelAlarmZoneDescription> zones = new List<ControlPanelSessionMode.ControlPanelAlarmZoneDescription>( );
					// Zones are read while at least 5 bytes remain. Example: with 12 bytes left,
					// two zones are read and 2 bytes stay unread.
					while ( pReader.UnreadBytes() >= 5 ) {
						ControlPanelSessionMode.ControlPanelAlarmZoneDescription desc = new ControlPanelSessionMode.ControlPanelAlarmZoneDescription( );
						desc.ID = pReader.ReadInt32();
						desc.Permissions = pReader.ReadByte();
						zones.Add( desc );
					}

					Mode = new ControlPanelSessionMode( iTimeout, eLanguage, eFunc, zones );
					break;

				case TCpModeSet.ControlPanelLogOut:
					ControlPanelLoggedOutMode.TCpReason eReason = pReader.ReadByteEnum<ControlPanelLoggedOutMode.TCpReason>();
					Mode = new ControlPanelLoggedOutMode( eReason, iTimeout );
					break;
				case TCpModeSet.ControlPanelNotification:
					Mode = new ControlPanelNotificationMode( pReader.ReadString( -1 ), iTimeout );
					break;
				case TCpModeSet.WalkTest:
					// WalkTest carries no payload after the timeout.
					Mode = new ControlPanelWalkTestMode( iTimeout );
					break;
				default:
					// Any other mode value stops deserialization with DssMessageInvalidValue.
					throw new DssMessageInvalidValue( this, string.Format( " Unrecognized mode: {0}", eMode ), null );
			}
		}
	}
}
