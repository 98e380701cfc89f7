/*
 * Carries the state of a set of alarm zones keyed by zone id. The payload starts with a
 * record-size byte, then holds one fixed-size record per zone: a 32-bit id, a state byte, a 32-bit
 * Unix timestamp for the timeout, a timeout-type byte and a status-flags byte. AddAlarmZonesInfo
 * creates the dictionary on first use and overwrites any entry with the same id. Deserialization
 * replaces the whole dictionary and likewise keeps only the last record for a repeated id.
 */
using System.Collections.Generic;
using System.Linq;

using Minenex.Tools.DataStructures;
using Minenex.Tools;
using Minenex.Tools.Extensions;

using Minenex.Miscellaneous.DssProtocol;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class CpAlarmZoneStatusMessage : DssMessage
    {
        public Dictionary<int, CpAlarmZoneInfo> AlarmZonesInfo { get; set; } 



        public void AddAlarmZonesInfo(int iId, CpAlarmZoneInfo pInfo)
        {
            if (AlarmZonesInfo == null)
                AlarmZonesInfo = new Dictionary<int, CpAlarmZoneInfo>();

            AlarmZonesInfo[iId] = pInfo;
        }

        
        internal CpAlarmZoneStatusMessage(TDssAddress? eAddress = null) : base(TDssMessageType.CpAlarmZoneStatus, eAddress)
        {
        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            if (AlarmZonesInfo != null)
            {
                List<string> pParts = new List<string>();
                foreach (var iKey in AlarmZonesInfo.Keys)
                {
                    var pInfo = AlarmZonesInfo[iKey];
                    pParts.Add(string.Format("[ Id: {0}, State: {1}, Timeout at: {2}, Timeout type: {3}, Status: {4} ]", iKey,
                        pInfo.State, pInfo.TimeoutTimestamp, pInfo.TimeoutType, pInfo.StatusFlags));
                }

                pProperties["Alarm zones"] = string.Join(", ", pParts.ToArray());
            }
            else
                pProperties["Alarm zones"] = "<none>";
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            if (AlarmZonesInfo == null)
                throw new DssMessageMissingRequiredFields(this, "cannot serialize alarm zone status message without alarm zones info.");

            // The record size: 4 (id) + 1 (state) + 4 (timestamp) + 1 (timeout type) + 1 (flags) =
            // 11 bytes.
            pWriter.WriteByte(11);

            // Records follow the dictionary's enumeration order. The reader keys them by id, so
            // the order carries no meaning.
            foreach (int i in AlarmZonesInfo.Keys)
            {
                CpAlarmZoneInfo pInfo = AlarmZonesInfo[i];
                pWriter.WriteInt32(i);
                pWriter.WriteByte(pInfo.State);
                // The timeout travels as a 32-bit Unix timestamp. DeserializeMessageData turns it
                // back with FromUnixTimestamp.
                pWriter.WriteInt32(pInfo.TimeoutTimestamp.ToUnixTimestamp());
                pWriter.WriteByte(pInfo.TimeoutType);
                pWriter.WriteByte(pInfo.StatusFlags);
            }
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            AlarmZonesInfo = new Dictionary<int, CpAlarmZoneInfo>();
            // The sender's record size, used both as the loop condition and to work out how many
            // trailing bytes to skip.
            int iChunkSize = pReader.ReadByte();

            // Records are read while a whole record remains; a shorter tail is left unread. The
            // bytes of a record larger than 11 bytes beyond the known fields are skipped.
            while (pReader.UnreadBytes() >= iChunkSize)
            {
                CpAlarmZoneInfo pInfo = new CpAlarmZoneInfo();

                int iId = pReader.ReadInt32();
                pInfo.State = pReader.ReadByteEnum<TCpAlarmZoneState>();
                pInfo.TimeoutTimestamp = pReader.ReadInt32().FromUnixTimestamp();
                pInfo.TimeoutType = pReader.ReadByteEnum<TCpAlarmZoneTimeoutType>();
                pInfo.StatusFlags = pReader.ReadByteEnum<TCpAlarmZoneStatusFlag>();
                // For example, a record size of 13 skips 13 - 11 = 2 bytes after the flags, so the
                // next record starts in the right place.
                if (iChunkSize > 11)
                    pReader.Skip(iChunkSize - 11);

                AlarmZonesInfo[iId] = pInfo;
            }
        }
    }
}
