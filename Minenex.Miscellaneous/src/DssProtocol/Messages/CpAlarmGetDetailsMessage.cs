/*
 * Requests the details of one alarm. Its payload is only the 32-bit alarm id, written and read in
 * the same form.
 */
using System.Collections.Generic;

using Minenex.Tools.DataStructures;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class CpAlarmGetDetailsMessage : DssMessage
    {
        public int AlarmId { get; set; }

        internal CpAlarmGetDetailsMessage(TDssAddress? eAddress = null) : base(TDssMessageType.CpAlarmGetDetails, eAddress)
        {
        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            pProperties["Alarm ID"] = AlarmId;
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            // Four bytes, matching the single ReadInt32 on the receiving side.
            pWriter.WriteInt32(AlarmId);
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            AlarmId = pReader.ReadInt32();
        }
    }
}
