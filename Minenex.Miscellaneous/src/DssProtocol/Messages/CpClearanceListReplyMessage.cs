/*
 * Carries a list of user clearances, each a user ID and an allow-login flag, and converts it to
 * and from a payload of one block-length byte followed by fixed-size entry blocks. Serialization
 * needs ClearanceList to be set. Deserialization always replaces it with a new array built from as
 * many whole blocks as remain.
 */
using System.Collections.Generic;
using Minenex.Tools.DataStructures;

namespace Minenex.Miscellaneous.DssProtocol.Messages {
	public class CpClearanceListReplyMessage : DssMessage {
		internal CpClearanceListReplyMessage( TDssAddress? eAddress = null ) : base( TDssMessageType.CpClearanceListReply, eAddress ) { }

		public CpUserClearance[] ClearanceList { get; set; }

		protected override void MessageDataToString( Dictionary<string, object> pProperties ) {
			string sValue = "<none>";
			if ( ClearanceList != null ) {
				var pList = new List<string>();
				foreach ( CpUserClearance pUser in ClearanceList )
					pList.Add( string.Format( "[ Id: {0}, Allow login: {1} ]", pUser.Id, pUser.AllowLogin ) );

				sValue = string.Join( ", ", pList.ToArray() );
			}
			pProperties[ "Clearance" ] = sValue;
		}

		/// <summary>
		/// Each entry is 5 bytes, a 4-byte ID and then a 1-byte flag, which is why the leading
		/// block length written is 5.
		/// </summary>
		protected override void SerializeMessageData( BinaryDataWriter pWriter ) {
			if ( ClearanceList == null )
				throw new DssMessageMissingRequiredFields( this, "Clearance list has to be set before serializing", null );

			/* Byte: block length */
			pWriter.WriteByte( 5 );

			foreach ( CpUserClearance pUser in ClearanceList ) {
				/* Int32: User ID */
				pWriter.WriteInt32( pUser.Id );

				/* Bool: Allow login */
				pWriter.WriteBool( pUser.AllowLogin );
			}
		}

		protected override void DeserializeMessageData( BinaryDataReader pReader ) {
			var pClearanceList = new List<CpUserClearance>();

			byte iBlockLength = pReader.ReadByte();
			// A length below 5 could not hold an ID and a flag. Larger lengths are accepted, and
			// the extra bytes in each entry are skipped.
			if ( iBlockLength < 5 )
				throw new DssMessageInvalidValue( this, string.Format( "Invalid block length {0}", iBlockLength ), null );

			// Example: with block length 7 and 16 bytes left, two entries are read, each skipping
			// 2 bytes, and the last 2 bytes stay unread.
			while ( pReader.UnreadBytes() >= iBlockLength ) {
				var pClearance = new CpUserClearance {
					Id = pReader.ReadInt32(),
					AllowLogin = pReader.ReadBool()
				};
				pReader.Skip( iBlockLength - 5 );

				pClearanceList.Add( pClearance );
			}

			ClearanceList = pClearanceList.ToArray();
		}
	}
}
