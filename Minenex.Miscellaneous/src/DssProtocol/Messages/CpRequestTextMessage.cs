/*
 * Asks for text resources, each identified by a resource type and an ID and collected in a
 * dictionary keyed by ID. Callers add entries with AddRequestedResource before sending.
 * Serialization writes a count byte, then a type byte and an Int32 ID for each entry.
 * Deserialization reads that many entries back into a new dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Minenex.Tools.DataStructures;

namespace Minenex.Miscellaneous.DssProtocol.Messages {
	public class CpRequestTextMessage : DssMessage {
		internal CpRequestTextMessage( TDssAddress? eAddress = null ) : base( TDssMessageType.CpRequestText, eAddress ) { }

		public Dictionary<int, TCpResources> Requests { get; private set; }


		/// <summary>
		/// Creates the dictionary on first use. Because it is keyed by ID, adding the same ID again
		/// replaces its type, so the later call wins.
		/// </summary>
		public void AddRequestedResource( TCpResources eResourceType, int iResourceId ) {
			if ( Requests == null )
				Requests = new Dictionary<int, TCpResources>();

			Requests[ iResourceId ] = eResourceType;
		}


		protected override void MessageDataToString( Dictionary<string, object> pProperties ) {
			string sValue = "<none>";
			if ( Requests != null ) {
				var pList = new List<string>();

				foreach ( KeyValuePair<int, TCpResources> pItem in Requests )
					pList.Add( string.Format( "[ Type: {0}, Id: {1} ]", pItem.Value, pItem.Key ) );

				sValue = string.Join( ", ", pList.ToArray() );
			}

			pProperties[ "Requests" ] = sValue;
		}

		protected override void SerializeMessageData( BinaryDataWriter pWriter ) {
			// Requests stays null until the first AddRequestedResource call, so this check fails
			// when nothing was added.
			if ( Requests == null )
				throw new DssMessageMissingRequiredFields( this, "At least one request has to be added.", null );

			/* Byte: Number of resources */
			pWriter.WriteByte( Requests.Count );

			/* Resource Blocks */
			foreach ( KeyValuePair<int, TCpResources> pResource in Requests ) {
				/* Byte: Resource Type */
				pWriter.WriteByte( ( byte ) pResource.Value );
				/* Int32: Resource ID */
				pWriter.WriteInt32( pResource.Key );
			}
		}

		protected override void DeserializeMessageData( BinaryDataReader pReader ) {
			Requests = new Dictionary<int, TCpResources>();
			byte iRequestedResources = pReader.ReadByte();
			for ( int i = 0; i < iRequestedResources; ++i ) {
				TCpResources eResourceType = pReader.ReadByteEnum<TCpResources>();
				int iResourceId = pReader.ReadInt32();

				// Duplicate IDs on the wire collapse into one entry that holds the last type read.
				Requests[ iResourceId ] = eResourceType;
			}
		}
	}
}
