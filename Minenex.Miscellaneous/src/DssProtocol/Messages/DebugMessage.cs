/*
 * Carries a debug level byte followed by an optional text. Serialization writes nothing after the
 * level when the text is null or empty, and the string form shows only the quoted text.
 */
using System.Collections.Generic;
using Minenex.Tools.DataStructures;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public sealed class DebugMessage : DssMessage
    {
        internal DebugMessage(TDssAddress? eAddress = null) : base(TDssMessageType.DebugMessage, eAddress)
        {

        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            pProperties["Message"] = string.Format("\"{0}\"", Message);
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            pWriter.WriteByte(DebugLevel);

            if (!string.IsNullOrEmpty(Message))
                pWriter.WriteString(Message);
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            DebugLevel = pReader.ReadByteEnum<TDssDebugMessageLevel>();
            // The string is read right after the level byte, in the same order the writer uses.
            Message    = pReader.ReadString();
        }

        public string               Message    { get; set; }
        public TDssDebugMessageLevel DebugLevel { get; set; }
    }
}
