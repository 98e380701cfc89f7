/*
 * Signals that a page of the alarm list is no longer valid, optionally along with every page after
 * it. The payload is a 16-bit page index followed by a boolean flag, read back in the same order.
 */
using System.Collections.Generic;

using Minenex.Tools.DataStructures;

using Minenex.Miscellaneous.DssProtocol;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class CpAlarmPageInvalidatedMessage : DssMessage
    {
        public CpAlarmPageInvalidatedMessage(TDssAddress? eAddress = null)
			:base(TDssMessageType.CpAlarmPageInvalidated, eAddress)
        {
        }

        /// <summary>
        /// Flag to include following pages after this too.
        /// </summary>
        public bool InvalidateFollowing { get; set; }

        public int PageIndex { get; set; }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            pProperties["Page index"] = PageIndex;
            pProperties["Invalidate"] = InvalidateFollowing;
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            // The page index travels as an unsigned 16-bit value, so it must stay within 0 to
            // 65535 to survive a round trip.
            pWriter.WriteUnsignedInt16(PageIndex);
            pWriter.WriteBool(InvalidateFollowing);
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            PageIndex = pReader.ReadUnsignedInt16();
            InvalidateFollowing = pReader.ReadBool();
        }
    }
}
