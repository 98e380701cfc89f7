/*
 * Reports section states together with a ready-to-arm flag. The payload is a bool, a block-length
 * byte of 5, then for each section an Int32 ID and a flag byte using 1 for Alarm, 2 for Tamper and
 * 4 for Fault. Serialization requires SectionStates. Deserialization reads as many whole blocks as
 * remain and always sets a new array.
 */
using Minenex.Tools.DataStructures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Minenex.Miscellaneous.DssProtocol.Messages {
	public class CpSectionStatusMessage : DssMessage {
		internal CpSectionStatusMessage( TDssAddress? eAddress = null ) : base( TDssMessageType.CpSectionStatus, eAddress ) { }

		public bool ArmReady { get; set; }
		public ControlPanelSectionState[ ] SectionStates { get; set; }

		protected override void MessageDataToString( Dictionary<string, object> pProperties ) {
			var pSections = new List<string>();

			if ( SectionStates != null ) {
				foreach ( ControlPanelSectionState pStatus in SectionStates ) {
					StringBuilder sFlags = new StringBuilder();
					if ( pStatus.Alarm ) sFlags.Append( "Alarm " );
					if ( pStatus.Tamper ) sFlags.Append( "Tamper " );
					if ( pStatus.Fault ) sFlags.Append( "Fault " );

					// Only set flags are listed, and each entry ends with a space. Example: "[ Id:
					// 3, Alarm Fault  ] ".
					pSections.Add( string.Format( "[ Id: {0}, {1} ] ", pStatus.Id, sFlags.ToString() ) );
				}
			}

			pProperties[ "Ready-to-arm" ] = ArmReady;
			pProperties[ "Sections" ] = pSections.ToArray();
		}

		protected override void SerializeMessageData( BinaryDataWriter pWriter ) {
			if ( SectionStates == null )
				throw new DssMessageMissingRequiredFields( this, "Requires Section states to be serialized.", null );

			pWriter.WriteBool( ArmReady );

			/* Byte: block length */
			pWriter.WriteByte( 5 );

			foreach ( ControlPanelSectionState pState in SectionStates ) {
				/* Int32: Section ID */
				pWriter.WriteInt32( pState.Id );

				/* byte: flags */
				byte iFlags = 0;
				// Example: a section in alarm and in fault gives 1 | 4 = 5.
				if ( pState.Alarm ) iFlags |= 1;
				if ( pState.Tamper ) iFlags |= 2;
				if ( pState.Fault ) iFlags |= 4;
				pWriter.WriteByte( iFlags );
			}
		}

		protected override void DeserializeMessageData( BinaryDataReader pReader ) {
			ArmReady = pReader.ReadBool();

			byte iBlockLength = pReader.ReadByte();
			// A block shorter than the 5-byte ID and flag entry is rejected. For a longer block,
			// the extra bytes of each entry are skipped below.
			if ( iBlockLength < 5 )
				throw new DssMessageInvalidValue( this, string.Format( "Invalid block length {0}", iBlockLength ), null );

			var pSections = new List<ControlPanelSectionState>();
			while ( pReader.UnreadBytes() >= iBlockLength ) {
				var pState = new ControlPanelSectionState();

				pState.Id = pReader.ReadInt32();

				byte iFlags = pReader.ReadByte();
				// Only set bits assign true. Other bits, such as 8, are ignored.
				if ( ( iFlags & 1 ) > 0 ) pState.Alarm = true;
				if ( ( iFlags & 2 ) > 0 ) pState.Tamper = true;
				if ( ( iFlags & 4 ) > 0 ) pState.Fault = true;

				pReader.Skip( iBlockLength - 5 );

				pSections.Add( pState );
			}

			SectionStates = pSections.ToArray();
		}
	}
}
