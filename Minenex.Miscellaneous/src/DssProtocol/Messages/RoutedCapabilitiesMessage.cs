/*
 * The payload is a single byte, the channel count. It is written from ChannelCount, read back into
 * it, and shown in the string form under the key Channel.
 */
using System.Collections.Generic;
using Minenex.Tools.DataStructures;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class RoutedCapabilitiesMessage : DssMessage
    {
        /// <summary>
        /// An int here, but read from one byte, so a received count is in 0 to 255.
        /// </summary>
        public int ChannelCount { get; set; }

        internal RoutedCapabilitiesMessage(TDssAddress? eAddress = null)
            : base(TDssMessageType.RoutedCapabilities, eAddress)
        {

        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            pProperties["Channel"] = ChannelCount;
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            pWriter.WriteByte(ChannelCount);
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            ChannelCount = pReader.ReadByte();
        }
    }
}
