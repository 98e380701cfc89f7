/*
 * A negative acknowledgement whose whole payload is one reason byte, read back as a TDssNAckReason
 * and shown under Reason in the string form.
 */
using System.Collections.Generic;
using Minenex.Tools.DataStructures;


namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public sealed class NAckMessage : DssMessage 
    {
        internal NAckMessage(TDssAddress? eAddress = null) : base(TDssMessageType.NAck, eAddress)
        {

        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            pProperties["Reason"] = Reason;
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            pWriter.WriteByte(Reason);
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            Reason = pReader.ReadByteEnum<TDssNAckReason>(); 
        }

        public TDssNAckReason Reason { get; set; }
    }
}
