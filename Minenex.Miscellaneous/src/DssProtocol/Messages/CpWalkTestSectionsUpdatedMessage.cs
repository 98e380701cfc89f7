/*
 * Carries a list of walk-test sections. The payload is one header byte giving the size of each
 * entry, followed by the entries themselves, with no section count. Serialization writes Id,
 * instance count and first-trigger time for each section. Deserialization reads entries until less
 * than one entry's worth of bytes remains, and skips any bytes in an entry beyond the nine it
 * understands.
 */
using System.Collections.Generic;
using Minenex.Tools.DataStructures;
using Minenex.Tools.Extensions;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    public class CpWalkTestSectionsUpdatedMessage : DssMessage
    {
        /// <summary>
        /// Four bytes of Id, one byte of instance count and four bytes of Unix timestamp. This is
        /// both the entry size written and the smallest entry size a reader accepts.
        /// </summary>
        private const byte USED_BYTES_PER_SECTION = 9;

        internal CpWalkTestSectionsUpdatedMessage(TDssAddress? eAddress = null) 
            : base(TDssMessageType.CpWalkTestSectionsUpdated, eAddress)
        {

        }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            var sSections = "<none>";
            if (Sections != null)
            {
                var pStrings = new List<string>();
                foreach (var pSection in Sections)
                    pStrings.Add(string.Format("[ Id: {0}, Instance count: {1}, First triggered at: {2} ]", pSection.Id,
                        pSection.InstanceCount, pSection.FirstTriggeredAt));

                sSections = string.Join(", ", pStrings.ToArray());
            }
            pProperties["Sections"] = sSections;

        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            // No count is sent, so the reader relies on the remaining length. An empty array
            // produces only the header byte.
            if (Sections == null)
                throw new DssMessageMissingRequiredFields(this, "Sections has to be set to serialize messages.");

            pWriter.WriteByte(USED_BYTES_PER_SECTION);

                foreach (var pSection in Sections)
                {
                    pWriter.WriteInt32(pSection.Id);
                    pWriter.WriteByte(pSection.InstanceCount);
                    pWriter.WriteInt32(pSection.FirstTriggeredAt.ToUnixTimestamp());
                }

        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            var pSections = new List<CpWalkTestSection>();
            var iBytesPerEntry = pReader.ReadByte();
            // A header below 9 throws, because a smaller entry could not hold all three fields.
            if (iBytesPerEntry < USED_BYTES_PER_SECTION)
                throw new InvalidDssMessageLengthException(this, "Bytes per section must be at least " + USED_BYTES_PER_SECTION + ".");

            // Trailing bytes shorter than one entry stay unread. With a header of 12, each pass
            // reads 9 bytes and skips 3.
            while (pReader.UnreadBytes() >= iBytesPerEntry)
            {
                var iId = pReader.ReadInt32();
                var iInstanceCount = pReader.ReadByte();
                var pSection = new CpWalkTestSection(iId, iInstanceCount);
                pSection.FirstTriggeredAt = pReader.ReadInt32().FromUnixTimestamp();
                pReader.Skip(iBytesPerEntry - USED_BYTES_PER_SECTION);
                pSections.Add(pSection);
            }

            // Replaces Sections entirely, so sections set before deserializing are dropped.
            Sections = pSections.ToArray();

        }

        public CpWalkTestSection[] Sections { get; set; }
    }
}
