/*
 * Replies to an alarm zone request with a single success byte.
 */
using System.Collections.Generic;

using Minenex.Tools.DataStructures;

using Minenex.Miscellaneous.DssProtocol;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class CpAlarmZoneReplyMessage : DssMessage
    {
        public bool Succeeded { get; set; }

        internal CpAlarmZoneReplyMessage(TDssAddress? eAddress = null) : base(TDssMessageType.CpAlarmZoneReply, eAddress)
        {
        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            pProperties["Success"] = Succeeded;
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            pWriter.WriteBool(Succeeded);
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            // Only a byte equal to 1 counts as success. A 0, a 2 or any other value reads as
            // false, even though WriteBool produced the byte on the sending side.
            Succeeded = pReader.ReadByte() == 1;
        }
    }
}
