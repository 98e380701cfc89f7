/*
 * Serializes and parses the details of one control-panel alarm: the instance fields, the actions,
 * the event and message strings, and a list of alarm zones. Serialization requires both Details
 * and its AlarmInstance. It writes the id, actions, priority, status, type, date, event, message
 * and count, then a zone-count byte and one 32-bit id per zone. Deserialization reads the same
 * order into a new CpAlarmDetails and CpAlarmInstance, replacing any previous Details.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Minenex.Tools.DataStructures;
using Minenex.Tools.Extensions;

using Minenex.Miscellaneous.DssProtocol;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class CpAlarmDetailsMessage : DssMessage
    {
        public CpAlarmDetails Details { get; set; }

        internal CpAlarmDetailsMessage(TDssAddress? eAddress = null) : base(TDssMessageType.CpAlarmDetails, eAddress)
        {
        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            // The whole entry stays "<unset>" when Details is null. The instance part is marked
            // "<unset>" on its own when only AlarmInstance is missing.
            string sDetails = "<unset>";
            if (Details != null)
            {
                string sAlarm = "<unset>";
                if (Details.AlarmInstance != null)
                    sAlarm = string.Format(
                        "[ ID: {0}, Alarm type: {1}, Priority: {2}, Status: {3}, Count: {4}, Date: {5} ]",
                        Details.AlarmInstance.Id, Details.AlarmInstance.AlarmType, Details.AlarmInstance.Priority, 
                        Details.AlarmInstance.Status, Details.AlarmInstance.Count, Details.AlarmInstance.Date);

                sDetails = string.Format("Instance: {0}, Actions: {1}, Zones: {2}, Message: \"{3}\"", sAlarm,
                    Details.Actions, Details.AlarmZones.ToCSV(), Details.Message);
            }

            pProperties["Details"] = sDetails;
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            if (Details == null)
                throw new DssMessageMissingRequiredFields(this, "Details required to serialize.");

            CpAlarmInstance pAlarmInstance = Details.AlarmInstance;
            if(pAlarmInstance == null)
                throw new DssMessageMissingRequiredFields(this, "Instance required to serialize.");

            // The field order must match DeserializeMessageData exactly. No tags or lengths are
            // written for the fixed fields, so swapping any two of them shifts everything after.
            pWriter.WriteInt32(pAlarmInstance.Id);
            pWriter.WriteByte(Details.Actions);
            pWriter.WriteByte(pAlarmInstance.Priority);
            pWriter.WriteByte(pAlarmInstance.Status);
            pWriter.WriteByte(pAlarmInstance.AlarmType);
            pWriter.WriteString(pAlarmInstance.Date, true);
            pWriter.WriteString(Details.Event, true);
            pWriter.WriteString(Details.Message, true);
            pWriter.WriteUnsignedInt16(pAlarmInstance.Count);
            // AlarmZones is enumerated twice, once for Count() and once for the loop below. It
            // must yield the same items both times, or the count byte will not match the ids
            // written.
            pWriter.WriteByte(Details.AlarmZones.Count());

            foreach (int iZone in Details.AlarmZones)
                pWriter.WriteInt32(iZone);
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            Details = new CpAlarmDetails();
            CpAlarmInstance pInstance = new CpAlarmInstance();
            Details.AlarmInstance = pInstance;

            pInstance.Id = pReader.ReadInt32();
            Details.Actions = pReader.ReadByteEnum<TCpAlarmActions>();
            pInstance.Priority = pReader.ReadByte();
            pInstance.Status = pReader.ReadByteEnum<TCpAlarmInstanceStatus>();
            pInstance.AlarmType = pReader.ReadByteEnum<TCpAlarmInstanceType>();
            pInstance.Date = pReader.ReadString();
            Details.Event = pReader.ReadString();
            Details.Message = pReader.ReadString();
            pInstance.Count = pReader.ReadUnsignedInt16();

            // The count byte sizes the array. For example, a 2 followed by eight bytes gives two
            // 32-bit zone ids.
            int iCount = pReader.ReadByte();
            int[] pAlarmZones = new int[iCount];

            for(int i=0; i<iCount; i++)
                pAlarmZones[i] = pReader.ReadInt32();

            Details.AlarmZones = pAlarmZones;
        }
    }
}
