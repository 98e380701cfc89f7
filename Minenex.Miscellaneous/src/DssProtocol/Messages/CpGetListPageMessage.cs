using System;
using System.Collections.Generic;

using Minenex.Tools.DataStructures;

namespace Minenex.Miscellaneous.DssProtocol.Messages
{
    /// <summary>
    /// Request for one page of a list resource; a Sections request also carries the alarm zones
    /// whose section status is wanted.
    /// </summary>
    public class CpGetListPageMessage : DssMessage 
    {
        internal CpGetListPageMessage(TDssAddress? eAddress = null) : base(TDssMessageType.CpGetListPage, eAddress)
        {
        }

        /// <summary>
        /// Resource to request from DSS. ie. Sections, Video tiles.
        /// </summary>
        public TCpListResourceTypes ResourceType {get; set;}

        /// <summary>
        /// Items per page on the client side.
        /// </summary>
        public int ItemsPerPage { get; set; }

        /// <summary>
        /// A 0-based index of a page to retrieve.
        /// </summary>
        /// <remarks>Note that all sub-lists (such as Events or Actions of a Transaction) are retrieved using the same paging so 
        /// the full details list may end up containing more items than the full list page.</remarks>
        public int PageIndex { get; set; }

        /// <summary>
        /// Used when ResourceType is Sections. Filters requested sections 
        /// to the ones in the array defined by the alarm zons for which the
        /// client wants to display sections' status.
        /// </summary>
        public CpListTypeData ListTypeData { get; set; }

        protected override void MessageDataToString(Dictionary<string, object> pProperties)
        {
            pProperties["Resource"] = ResourceType;
            pProperties["Items/page"] = ItemsPerPage;
            pProperties["Page index"] = PageIndex;
        }

        protected override void SerializeMessageData(BinaryDataWriter pWriter)
        {
            // Wire layout is resource byte, items-per-page byte, 16-bit page index, then for
            // Sections a zone count byte followed by one 32-bit id per zone.
            pWriter.WriteByte(ResourceType);
            pWriter.WriteByte(ItemsPerPage);
            pWriter.WriteUnsignedInt16(PageIndex);

            // Only for sections
            //
            if(ResourceType != TCpListResourceTypes.Sections)
                return;

            // Sections requests must carry CpListSectionTypeData, because the zone list is written
            // only for that resource type.
            if (ListTypeData == null || !(ListTypeData is CpListSectionTypeData))
                throw new DssMessageMissingRequiredFields(this, "To request sections list type data has to be set and be SectionTypeData.");

            CpListSectionTypeData pSectionTypeData = ListTypeData as CpListSectionTypeData;
            // The count is written as a single byte, so a Sections request carries at most 255
            // zone ids.
            pWriter.WriteByte(pSectionTypeData.AlarmZones.Count);
            foreach (int iAlarmZoneId in pSectionTypeData.AlarmZones)
            {
                pWriter.WriteInt32(iAlarmZoneId);
            }
        }

        protected override void DeserializeMessageData(BinaryDataReader pReader)
        {
            ResourceType = pReader.ReadByteEnum<TCpListResourceTypes>();
            ItemsPerPage = pReader.ReadByte();
            PageIndex = pReader.ReadUnsignedInt16();

            if (ResourceType != TCpListResourceTypes.Sections)
                return;

            CpListSectionTypeData pSectionListTypeData = new CpListSectionTypeData();

            // The count byte only sizes the list; zones are read until the payload ends, so any
            // bytes after the count are taken as 32-bit ids.
            int iCount = pReader.ReadByte();
            List<int> pAlarmZones = new List<int>(iCount);
            while (pReader.UnreadBytes() > 0)
            {
                pAlarmZones.Add(pReader.ReadInt32());
            }

            pSectionListTypeData.AlarmZones = pAlarmZones;
            ListTypeData = pSectionListTypeData;
        }
    }
}
