/*
 * Asks to set user clearances. It sends a block-size byte of 5, then an Int32 user ID and an
 * allow-login bool for each entry. Deserialization rejects block sizes below 5, reads entries
 * while a whole block remains, skips any extra bytes in each block and stores the result as a
 * list.
 */
using System.Linq;
using System.Collections.Generic;
using Minenex.Tools.DataStructures;

namespace Minenex.Miscellaneous.DssProtocol.Messages {
	public class CpSetClearanceRequestMessage : DssMessage {
		/// <summary>
		/// Size of one entry on the wire: a 4-byte ID plus a 1-byte flag.
		/// </summary>
		private const byte BYTES_PER_OPERATOR = 5;

		internal CpSetClearanceRequestMessage( TDssAddress? eAddress = null ) : base( TDssMessageType.CpSetClearanceRequest, eAddress ) { }


		public IEnumerable<CpUserClearance> Clearances { get; set; }


		protected override void MessageDataToString( Dictionary<string, object> pProperties ) {
			string sValue = "<unset>";
			if ( Clearances != null )
				sValue = string.Join( ", ", Clearances.Select( x => x.ToString( ) ) );

			pProperties[ "Clearances" ] = sValue;
		}

		protected override void SerializeMessageData( BinaryDataWriter pWriter ) {
			if ( Clearances == null )
				throw new DssMessageMissingRequiredFields( this, "Clearances has to be set prior to serialization.", null );

			/* Byte: Block size */
			pWriter.WriteByte( BYTES_PER_OPERATOR );

			foreach ( CpUserClearance pEntry in Clearances ) {
				/* Int32 block */
				pWriter.WriteInt32( pEntry.Id );

				/* Byte flags */
				pWriter.WriteBool( pEntry.AllowLogin );
			}
		}

		protected override void DeserializeMessageData( BinaryDataReader pReader ) {
			byte iBlockSize = pReader.ReadByte();
			if ( iBlockSize < BYTES_PER_OPERATOR )
				throw new DssMessageInvalidValue( this, string.Format( "Invalid block size {0}", iBlockSize ), null );

			var pClearances = new List<CpUserClearance>();
			// Example: with block size 6 and 13 bytes left, two entries are read, each skipping 1
			// byte, and 1 trailing byte stays unread.
			while ( pReader.UnreadBytes() >= iBlockSize ) {
				var pEntry = new CpUserClearance();

				/* Int32 */
				pEntry.Id = pReader.ReadInt32();

				/* Byte: flags */
				pEntry.AllowLogin = pReader.ReadBool();


				pClearances.Add( pEntry );

				pReader.Skip( iBlockSize - BYTES_PER_OPERATOR );
			}

			Clearances = pClearances;
		}
	}
}
