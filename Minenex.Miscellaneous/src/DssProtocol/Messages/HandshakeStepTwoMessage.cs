/*
 * The HandshakeSlaveTwo payload is a one-byte key followed by an 8-byte challenge. It has the same
 * layout as the step-one message, with the key in place of the method.
 */
using System.Collections.Generic;
using Minenex.Tools.DataStructures;


namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class HandshakeStepTwoMessage : DssMessage
    {
        /// <summary>
        /// Stored as an int but read back from a single byte, so a deserialized key is always in 0
        /// to 255.
        /// </summary>
        public int Key { get; set; }
        public byte[] Challenge { get; set; }

        public HandshakeStepTwoMessage(TDssAddress? eAddress = null) 
            : base(TDssMessageType.HandshakeSlaveTwo, eAddress)
        {

        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            pProperties.Add("Key", Key);
            pProperties.Add("Challenge", Challenge);

        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            // The challenge length is checked before the key is written, so a failed check writes
            // nothing.
            if (Challenge == null || Challenge.Length != 8)
                throw new DssMessageMissingRequiredFields(this, "Challenge has to be 8 bytes long.");

            pWriter.WriteByte(Key);
            pWriter.WriteBytes(Challenge);
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            Key = pReader.ReadByte();
            Challenge = pReader.ReadByteArray(8);
        }
    }
}
