/*
 * The HandshakeMasterOne payload is a handshake method byte followed by an 8-byte challenge,
 * written and read in that fixed order.
 */
using System.Collections.Generic;
using Minenex.Tools.DataStructures;


namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class HandshakeStepOneMessage : DssMessage
    {
        public TDssHandshakeMethod Method{ get; set; }
        public byte[] Challenge { get; set; }

        internal HandshakeStepOneMessage(TDssAddress? eAddress = null) 
            : base(TDssMessageType.HandshakeMasterOne, eAddress)
        {

        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            pProperties.Add("Method", Method);
            pProperties.Add("Challenge", Challenge);
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            // The length check runs before anything is written, so a failed check writes no bytes
            // for this message.
            if (Challenge == null || Challenge.Length != 8)
                throw new DssMessageMissingRequiredFields(this, "Challenge has to be 8 bytes long.");

            pWriter.WriteByte(Method);
            pWriter.WriteBytes(Challenge);
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            Method    = pReader.ReadByteEnum<TDssHandshakeMethod>();
            // Exactly 8 bytes are read, matching the length enforced on the writing side.
            Challenge = pReader.ReadByteArray(8);

        }
    }
}
