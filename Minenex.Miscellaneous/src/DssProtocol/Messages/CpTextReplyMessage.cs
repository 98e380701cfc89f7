/*
 * Answers a text request with one resource: a type byte, an Int32 ID and the text. Serialization
 * requires ResourceValue and writes at most 50 of its characters. Deserialization reads the type
 * and the ID, then the string with ReadString( -1 ).
 */
using System.Collections.Generic;
using Minenex.Tools.DataStructures;
using Minenex.Tools;

namespace Minenex.Miscellaneous.DssProtocol.Messages {
	public class CpTextReplyMessage : DssMessage {
		internal CpTextReplyMessage( TDssAddress? eAddress = null ) : base( TDssMessageType.CpRequestTextReply, eAddress ) { }

		public TCpResources ResourceType { get; set; }
		public int ResourceId { get; set; }
		public string ResourceValue { get; set; }

		protected override void MessageDataToString( Dictionary<string, object> pProperties ) {
			pProperties[ "Resource" ] = ResourceType;
			pProperties[ "ID" ] = ResourceId;
			pProperties[ "Value" ] = ResourceValue;
		}

		protected override void SerializeMessageData( BinaryDataWriter pWriter ) {
			if ( ResourceValue == null )
				throw new DssMessageMissingRequiredFields( this, "Serialization requires ResourceValue.", null );

			/* Byte: resource type */
			pWriter.WriteByte( ( byte ) ResourceType );

			/* Int32: resource ID */
			pWriter.WriteInt32( ResourceId );

			/* String: resource value (max 50 chars) */
			string sValue = ResourceValue;
			// Only the local copy is shortened, so ResourceValue keeps its full text. Example: a
			// 60-character value sends its first 50 characters and logs a warning that shows both
			// strings.
			if ( sValue.Length > 50 ) {
				sValue = sValue.Substring( 0, 50 );
				DebugLog.Warning( "String sent to control panel shortened, old: \"{0}\", new: \"{1}\"", ResourceValue, sValue );
			}
			pWriter.WriteString( sValue, false );
		}

		protected override void DeserializeMessageData( BinaryDataReader pReader ) {
			ResourceType = pReader.ReadByteEnum<TCpResources>();
			ResourceId = pReader.ReadInt32();
			ResourceValue = pReader.ReadString( -1 );
		}
	}
}
