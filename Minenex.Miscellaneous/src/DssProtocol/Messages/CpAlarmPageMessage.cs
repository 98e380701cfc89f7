/*
 * Carries one page of alarm instance summaries: a 16-bit page index, a record-size byte, then one
 * record per instance until the payload ends. Each record holds the id, priority, status and type,
 * followed by a date string. Serialization throws when Statuses is unset. Deserialization builds a
 * new array from whatever records the payload holds, since no record count is sent.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

using Minenex.Tools.DataStructures;

using Minenex.Miscellaneous.DssProtocol;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class CpAlarmPageMessage : DssMessage
    {

        /// <summary>
        /// Size of the fixed fields that precede the date string: a 32-bit id plus three single
        /// bytes, 4 + 1 + 1 + 1 = 7.
        /// </summary>
        private static int DATA_BEFORE_STRING = 7;

        /// <summary>
        /// Alarm instances status.
        /// </summary>
        public CpAlarmInstance[] Statuses { get; set; }

        public int PageIndex { get; set; }

        internal CpAlarmPageMessage(TDssAddress? eAddress = null) : base(TDssMessageType.CpAlarmPage, eAddress)
        {
        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            string sList = "<unset>";
            if (Statuses != null)
            {
                List<string> pParts = new List<string>();
                foreach (var pStatus in Statuses)
                {
                    pParts.Add(string.Format("[ Id: {0}, Priority: {1} Status: {2}, Alarm type: {3}, Date: \"{4}\" ]", pStatus.Id,
                        pStatus.Priority, pStatus.Status, pStatus.AlarmType, pStatus.Date));
                }
                sList = string.Join(", ", pParts.ToArray());
            }

            pProperties["Instances"] = sList;
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            if (Statuses == null)
                throw new DssMessageMissingRequiredFields(this, "Statuses needs to be set before serialization");

            pWriter.WriteUnsignedInt16(PageIndex);
            // The record-size byte written here is always 7, so a reader of this output skips
            // nothing before each date.
            pWriter.WriteByte(DATA_BEFORE_STRING);

            foreach (var pStatus in Statuses)
            {
                pWriter.WriteInt32(pStatus.Id);
                pWriter.WriteByte(pStatus.Priority);
                pWriter.WriteByte(pStatus.Status);
                pWriter.WriteByte(pStatus.AlarmType);
                pWriter.WriteString(pStatus.Date, true);
            }
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            PageIndex = pReader.ReadUnsignedInt16();
            // The sender's size for the fixed part of each record. Any amount above 7 is extra
            // bytes that the loop below skips.
            int iStatusSize = pReader.ReadByte();

            List<CpAlarmInstance> pStatuses = new List<CpAlarmInstance>();
            // No record count is sent, so records are read until the payload is used up.
            while (pReader.UnreadBytes() > 0)
            {
                CpAlarmInstance pStatus = new CpAlarmInstance();

                pStatus.Id = pReader.ReadInt32();
                pStatus.Priority = pReader.ReadByte();
                pStatus.Status = pReader.ReadByteEnum<TCpAlarmInstanceStatus>();
                pStatus.AlarmType = pReader.ReadByteEnum<TCpAlarmInstanceType>();

                // Skip unused bytes
                pReader.Skip(iStatusSize - DATA_BEFORE_STRING);
                // For example, with a record size of 9, two bytes were skipped after the type
                // byte, so the date string is read from where the sender placed it.
                pStatus.Date = pReader.ReadString();

                pStatuses.Add(pStatus);
            }

            Statuses = pStatuses.ToArray();
        }
    }
}
