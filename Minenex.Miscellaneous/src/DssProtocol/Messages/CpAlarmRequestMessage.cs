/*
 * Asks for a change of status for one alarm. The payload is the 32-bit alarm id followed by the
 * requested status as a single byte, read back into the same two members.
 */
using System.Collections.Generic;

using Minenex.Tools.DataStructures;

using Minenex.Miscellaneous.DssProtocol;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class CpAlarmRequestMessage : DssMessage
    {
        public int AlarmId { get; set; }
        
        public TCpAlarmRequestStatus RequestedStatus;

        internal CpAlarmRequestMessage(TDssAddress? eAddress = null) : base(TDssMessageType.CpAlarmRequest, eAddress)
        {
        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            pProperties["Alarm ID"] = AlarmId;
            pProperties["Requested status"] = RequestedStatus;
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            pWriter.WriteInt32(AlarmId);
            // The status enum travels as one byte, so only values that fit in a byte come back
            // unchanged through ReadByteEnum.
            pWriter.WriteByte(RequestedStatus);
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            AlarmId = pReader.ReadInt32();
            RequestedStatus = pReader.ReadByteEnum<TCpAlarmRequestStatus>();
        }
    }
}
