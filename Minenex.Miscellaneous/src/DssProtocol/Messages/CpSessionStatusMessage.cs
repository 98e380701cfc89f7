/*
 * Sends the status of the current control panel session in this order: the summed alarm status as
 * an Int32, the time of the next event as an Int32 Unix timestamp, the next event's type as a
 * byte, and the new and acknowledged alarm counts as unsigned 16-bit values. Deserialization
 * creates a new ControlPanelSessionStatus and reads the fields in that order.
 */
using Minenex.Tools.DataStructures;
using System.Collections.Generic;
using Minenex.Tools.Extensions;

namespace Minenex.Miscellaneous.DssProtocol.Messages {
	public class CpSessionStatusMessage : DssMessage {
		internal CpSessionStatusMessage( TDssAddress? eAddress = null ) : base( TDssMessageType.CpSessionStatus, eAddress ) { }

		public ControlPanelSessionStatus Status { get; set; }

		protected override void MessageDataToString( Dictionary<string, object> pProperties ) {
			if ( Status != null ) {
				pProperties[ "Status" ] = Status.SessionStatus;
				pProperties[ "Next event at" ] = Status.NextEventAt;
				pProperties[ "Next event type" ] = Status.NextEventType;
				pProperties[ "New alarms" ] = Status.NewAlarmCount;
				pProperties[ "Acked alarms" ] = Status.AcknowledgedAlarmCount;
			} else {
				pProperties[ "Status" ] = null;
			}
		}

		protected override void SerializeMessageData( BinaryDataWriter pWriter ) {
			// Status must be set before serializing, because its fields are read directly here.
			pWriter.WriteInt32( ( int ) Status.SessionStatus );
			pWriter.WriteInt32( Status.NextEventAt.ToUnixTimestamp() );
			pWriter.WriteByte( ( byte ) Status.NextEventType );
			pWriter.WriteUnsignedInt16( Status.NewAlarmCount );
			pWriter.WriteUnsignedInt16( Status.AcknowledgedAlarmCount );
		}

		protected override void DeserializeMessageData( BinaryDataReader pReader ) {
			Status = new ControlPanelSessionStatus();
			Status.SessionStatus = pReader.ReadIntEnum<TCpAlarmSumStatus>();
			Status.NextEventAt = pReader.ReadInt32().FromUnixTimestamp();
			Status.NextEventType = pReader.ReadByteEnum<TCpAlarmZoneTimeoutType>();
			Status.NewAlarmCount = pReader.ReadUnsignedInt16();
			Status.AcknowledgedAlarmCount = pReader.ReadUnsignedInt16();
		}
	}
}
