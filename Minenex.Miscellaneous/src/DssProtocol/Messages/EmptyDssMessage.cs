/*
 * Represents any message whose payload is empty. The caller supplies the message type, and the
 * three payload hooks do nothing, so no bytes are written or read and no properties are listed.
 */
using System.Collections.Generic;

using Minenex.Tools.DataStructures;

namespace Minenex.Miscellaneous.DssProtocol.Messages 
{
    public sealed class EmptyDssMessage : DssMessage 
    {
        internal EmptyDssMessage(TDssMessageType eType, TDssAddress? eAddress = null) : base(eType, eAddress) 
        {
        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
        }
    }
}
