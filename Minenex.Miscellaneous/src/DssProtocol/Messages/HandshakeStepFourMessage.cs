/*
 * The whole HandshakeSlaveFour payload is a fixed 16-byte response. Serializing rejects a null or
 * wrongly sized response, and deserializing reads exactly 16 bytes back into Response.
 */
using System.Collections.Generic;
using Minenex.Tools.DataStructures;


namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class HandshakeStepFourMessage : DssMessage
    {
        public byte[] Response { get; set; }

        internal HandshakeStepFourMessage(TDssAddress? eAddress = null)
            : base(TDssMessageType.HandshakeSlaveFour, eAddress)
        {

        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            pProperties.Add("Response", Response);
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            // Any length other than 16 would break the fixed layout the reader expects, so it
            // throws before writing anything.
            if (Response == null || Response.Length != 16)
                throw new DssMessageMissingRequiredFields(this, "Response has to be 16 bytes long.");

            pWriter.WriteBytes(Response);
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            Response = pReader.ReadByteArray(16);
        }
    }
}
