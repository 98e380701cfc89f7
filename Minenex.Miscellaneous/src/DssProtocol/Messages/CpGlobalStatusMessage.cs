/*
 * Sends the control panel's global status in this order: the current time as an Int32 Unix
 * timestamp, the summed alarm status as an Int32, and the new and acknowledged alarm counts as
 * unsigned 16-bit values. Serialization requires Status. Deserialization builds a new
 * ControlPanelGlobalStatus and reads the fields in the same order.
 */
using Minenex.Tools.DataStructures;
using System.Collections.Generic;
using Minenex.Tools.Extensions;

namespace Minenex.Miscellaneous.DssProtocol.Messages {
	public class CpGlobalStatusMessage : DssMessage {
		internal CpGlobalStatusMessage( TDssAddress? eAddress = null ) : base( TDssMessageType.CpGlobalStatus, eAddress ) { }

		public ControlPanelGlobalStatus Status { get; set; }


		protected override void MessageDataToString( Dictionary<string, object> pProperties ) {
			if ( Status != null ) {
				pProperties[ "Status" ] = Status.GlobalStatus;
				pProperties[ "Time" ] = Status.CurrentTime;
				pProperties[ "New alarms" ] = Status.NewAlarmCount;
				pProperties[ "Acked alarms" ] = Status.AcknowledgedAlarmCount;
			} else {
				pProperties[ "Status" ] = null;
			}
		}

		protected override void SerializeMessageData( BinaryDataWriter pWriter ) {
			if ( Status == null )
				throw new DssMessageMissingRequiredFields( this, "Status not set.", null );

			// The time is written before the status, although ToString lists the status first. The
			// reader follows this wire order, not the display order.
			pWriter.WriteInt32( Status.CurrentTime.ToUnixTimestamp() );
			pWriter.WriteInt32( ( int ) Status.GlobalStatus );
			pWriter.WriteUnsignedInt16( Status.NewAlarmCount );
			pWriter.WriteUnsignedInt16( Status.AcknowledgedAlarmCount );
		}

		protected override void DeserializeMessageData( BinaryDataReader pReader ) {
			Status = new ControlPanelGlobalStatus();
			Status.CurrentTime = pReader.ReadInt32().FromUnixTimestamp();
			Status.GlobalStatus = pReader.ReadIntEnum<TCpAlarmSumStatus>();
			Status.NewAlarmCount = pReader.ReadUnsignedInt16();
			Status.AcknowledgedAlarmCount = pReader.ReadUnsignedInt16();
		}
	}
}
