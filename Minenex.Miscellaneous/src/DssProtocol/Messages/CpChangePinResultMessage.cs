/*
 * Reports the outcome of a PIN change as a single result byte, written from the Result enum and
 * read back into it.
 */
using System.Collections.Generic;

using Minenex.Tools.DataStructures;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class CpChangePinResultMessage : DssMessage 
    {
        public TCpChangePinResult Result { get; set; }

        internal CpChangePinResultMessage(TDssAddress? eAddress = null) : base(TDssMessageType.CpChangePinReply, eAddress) 
        {
        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties ) 
        {
            pProperties["Result"] = Result;
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter) 
        {
            // The enum is written as one byte, and DeserializeMessageData restores it with
            // ReadByteEnum.
            pWriter.WriteByte(Result);
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader) 
        {
            Result = pReader.ReadByteEnum<TCpChangePinResult>();
        }
    }
}
