/*
 * Answers an alarm request with the alarm id and whether the request succeeded. The payload is a
 * 32-bit id followed by a boolean, written and read in that order.
 */
using System.Collections.Generic;

using Minenex.Tools.DataStructures;

using Minenex.Miscellaneous.DssProtocol;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class CpAlarmReplyMessage : DssMessage
    {
        internal CpAlarmReplyMessage(TDssAddress? eAddress = null) : base(TDssMessageType.CpAlarmReply, eAddress)
        {
        }

        public int AlarmId { get; set; }

        public bool Success { get; set; }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            pProperties["Alarm ID"] = AlarmId;
            pProperties["Success"] = Success;
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            // The id comes first, so the receiver can tell which alarm the success flag refers to.
            pWriter.WriteInt32(AlarmId);
            pWriter.WriteBool(Success);
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            AlarmId = pReader.ReadInt32();
            Success = pReader.ReadBool();
        }
    }
}
