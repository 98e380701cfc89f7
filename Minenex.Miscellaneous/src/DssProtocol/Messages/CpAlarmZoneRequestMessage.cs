/*
 * Carries a request to act on alarm zones: a request type byte, a force flag and a counted list of
 * 32-bit zone ids. Serialization writes these fields in the same order that deserialization reads
 * them, so the two methods must change together.
 */
using System.Collections.Generic;

using Minenex.Tools.DataStructures;
using Minenex.Tools;
using Minenex.Tools.Extensions;

using Minenex.Miscellaneous.DssProtocol;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    /// <summary>
    /// Request to change the state of one or more alarm zones, with an optional force flag.
    /// </summary>
    public class CpAlarmZoneRequestMessage : DssMessage
    {
        public bool IsForce { get; set; }
        
        public TControlPanelAlarmZoneRequestType RequestType { get; set; }
        public int[] AlarmZoneIds { get; set; }

        internal CpAlarmZoneRequestMessage(TDssAddress? eAddress = null) : base(TDssMessageType.CpAlarmZoneRequest, eAddress)
        {
        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            if (AlarmZoneIds != null)
            {
                pProperties["Alarm zones"] = AlarmZoneIds.ToCSV(null);   
            }
            else
                pProperties["Alarm zones"] = "<none>";

            pProperties["Forced"] = IsForce;
            pProperties["Request"] = RequestType;
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            // A null id array throws, but an empty array is allowed and goes out as a zero count.
            if (AlarmZoneIds == null)
                throw new DssMessageMissingRequiredFields(this, "Alarm zone ids required");
            pWriter.WriteByte(RequestType);
            pWriter.WriteBool(IsForce);
            // The zone count is one byte, so at most 255 ids; the reader reads exactly that many.
            pWriter.WriteByte(AlarmZoneIds.Length);

            // Each id takes four bytes, so three ids add 12 bytes after the three header bytes.
            for (int i = 0; i < AlarmZoneIds.Length; i++)
                pWriter.WriteInt32(AlarmZoneIds[i]);
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            RequestType = pReader.ReadByteEnum<TControlPanelAlarmZoneRequestType>();
            IsForce = pReader.ReadBool();

            byte iZoneCount = pReader.ReadByte();
            // The array is sized from the count byte, so a zero count gives an empty array, not
            // null, and that array serializes again without throwing.
            AlarmZoneIds = new int[iZoneCount];

            for (var i = 0; i < iZoneCount; i++)
            {
                AlarmZoneIds[i] = pReader.ReadInt32();
            }
        }
    }
}
