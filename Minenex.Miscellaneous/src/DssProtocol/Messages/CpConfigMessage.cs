/*
 * Converts a control panel configuration to and from a payload of a flag byte, two language
 * characters, four single-byte values and an Int32 settings word. Serialization requires
 * ConfigData. Deserialization always creates a fresh ControlPanelConfig and fills it in the same
 * field order, so both methods must change together.
 */
using System;
using System.Collections.Generic;
using Minenex.Miscellaneous.DssProtocol.Messages;
using Minenex.Tools.DataStructures;

namespace Minenex.Miscellaneous.DssProtocol.Messages {
	/// <summary>
	/// Exception type bound to a source DssMessage. Its constructor passes the message, the text
	/// and the inner exception unchanged to DssMessageException.
	/// </summary>
	[Serializable]
	public class CpConfigMessageInvalidLanguageException : DssMessageException {
		public CpConfigMessageInvalidLanguageException( DssMessage pSource, string sMessage = "", Exception pInnerException = null ) : base( pSource, sMessage, pInnerException ) {
		}
	}

	public class CpConfigMessage : DssMessage {
		internal CpConfigMessage( TDssAddress? eAddress = null ) : base( TDssMessageType.CpConfig, eAddress ) { }

		public ControlPanelConfig ConfigData { get; set; }

		protected override void MessageDataToString( Dictionary<string, object> pProperties ) {
			if ( ConfigData != null ) {
				pProperties[ "Modes" ] = ConfigData.Modes;
				pProperties[ "Language" ] = string.Format( "{0}{1}", ConfigData.Language.ToString(), ConfigData.LaymansTerms ? " (layman's terms)" : "" );
				pProperties[ "Backlight max" ] = ConfigData.BacklightMaxLevel;
				pProperties[ "Backlight dim" ] = ConfigData.BacklightDimLevel;
				pProperties[ "Screensaver" ] = ConfigData.ScreenSaver;
				pProperties[ "Volume" ] = ConfigData.VolumeLevel;
				pProperties[ "Settings" ] = ConfigData.GlobalSettingsFlags;
			} else {
				pProperties[ "Configuration" ] = null;
			}
		}

		protected override void SerializeMessageData( BinaryDataWriter pWriter ) {
			if ( ConfigData == null )
				throw new DssMessageMissingRequiredFields( this, "Config data needs to be set.", null );

			// Only the low two bits hold Modes, and bit 0x80 holds LaymansTerms; any higher Modes
			// bits are dropped. Example: Modes 2 with layman's terms set gives 0x82.
			byte iFlags = 0;
			iFlags |= ( byte ) ( ( ( byte ) ConfigData.Modes ) & 0x03 );
			if ( ConfigData.LaymansTerms )
				iFlags |= 0x80;
			pWriter.WriteByte( iFlags );

			// Only the first two characters of the language enum name are sent. Each TCpLanguage
			// name therefore needs at least two characters, and those two characters must be
			// enough for the reader's Enum.Parse to find it.
			string sLanguage = ConfigData.Language.ToString();
			pWriter.WriteChar( sLanguage[ 0 ] );
			pWriter.WriteChar( sLanguage[ 1 ] );
			pWriter.WriteByte( ConfigData.BacklightMaxLevel );
			pWriter.WriteByte( ConfigData.BacklightDimLevel );
			pWriter.WriteByte( ( byte ) ConfigData.ScreenSaver );
			pWriter.WriteByte( ConfigData.VolumeLevel );
			pWriter.WriteInt32( ( int ) ConfigData.GlobalSettingsFlags );
		}

		protected override void DeserializeMessageData( BinaryDataReader pReader ) {
			ConfigData = new ControlPanelConfig();

			byte iFlags = pReader.ReadByte();
			// The masks mirror the writer, so bits 0x04 to 0x40 are ignored.
			ConfigData.Modes = ( TCpModeReported ) ( iFlags & 0x03 );
			ConfigData.LaymansTerms = ( iFlags & 0x80 ) > 0;

			char[ ] aLanguage = new char[ ] { pReader.ReadChar(), pReader.ReadChar() };
			// Enum.Parse throws if the two characters name no TCpLanguage member, so an unknown
			// language code stops deserialization.
			ConfigData.Language = ( TCpLanguage ) Enum.Parse( typeof( TCpLanguage ), new string( aLanguage ) );

			ConfigData.BacklightMaxLevel = pReader.ReadByte();
			ConfigData.BacklightDimLevel = pReader.ReadByte();
			ConfigData.ScreenSaver = ( TCpScreenSaver ) pReader.ReadByte();
			ConfigData.VolumeLevel = pReader.ReadByte();
			ConfigData.GlobalSettingsFlags = pReader.ReadIntEnum<TCpGlobalSettingsFlags>();
		}
	}
}
