/*
 * Acknowledges an init with two single-byte fields, the scrambling index and then the previous
 * CRC. The string form shows both as hex.
 */
using System.Collections.Generic;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Extensions;


namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class InitAckMessage : DssMessage
    {
        internal InitAckMessage(TDssAddress? eAddress = null) : base(TDssMessageType.InitAck, eAddress)
        {

        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            pProperties["Previous CRC"]       = PreviousCRC.ToHexString(true);
            pProperties["Scrambling index"]   = ScramblingIndex.ToHexString(true);
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            // Wire order is scrambling index first, the reverse of the property declarations.
            // Deserialization reads the bytes in this same order.
            pWriter.WriteByte(ScramblingIndex);
            pWriter.WriteByte(PreviousCRC);
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            ScramblingIndex = pReader.ReadByte();
            PreviousCRC     = pReader.ReadByte();
        }

        public byte PreviousCRC        { get; set; }
        public byte ScramblingIndex    { get; set; }
    }

}
