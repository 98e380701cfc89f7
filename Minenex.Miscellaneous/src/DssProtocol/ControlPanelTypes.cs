/*
 * Describes control panel lists as a container with a fixed resource type, paging numbers and
 * items that turn themselves into bytes. Section items round-trip as a fixed 5-byte record:
 * GetData writes the section id followed by one status byte, and FromData reads them back in the
 * same order. Both CpListTypeData types are data holders with no behaviour.
 */
using System;
using System.Collections.Generic;

using System.IO.Compression;

using Minenex.Tools;
using Minenex.Tools.Extensions;
using Minenex.Tools.DataStructures;

namespace Minenex.Miscellaneous.DssProtocol
{
	/// <summary>
	/// List container for Control Panel.
	/// </summary>
	public class ControlPanelListContainer
	{
		public ControlPanelListContainer(TCpListResourceTypes eType)
		{
			m_eType = eType;
		}

		/// <summary>
		/// Set only by the constructor and exposed read-only through Type.
		/// </summary>
		TCpListResourceTypes m_eType;

		public List<ControlPanelListItem> Items = new List<ControlPanelListItem>();

		/// <summary>
		/// List type.
		/// </summary>
		public TCpListResourceTypes Type
		{
			get
			{
				return m_eType;
			}
		}

		/// <summary>
		/// PageIndex, ItemSize and TotalItemCount are set independently of Items, and nothing here
		/// keeps them consistent with Items.Count.
		/// </summary>
		public int PageIndex { get; set; }

		public int ItemSize { get; set; }

		public int TotalItemCount { get; set; }
	}

	/// <summary>
	/// Base class for Control Panel list items.
	/// </summary>
  public abstract class ControlPanelListItem
	{
		public abstract IEnumerable<byte> GetData();
	}

	/// <summary>
	/// List item marker for section list; used when saving section configuration.
	/// </summary>
	public class ControlPanelSectionItem : ControlPanelListItem
	{
		public Int32 SectionId;
		public TCpSectionStatus Status;

		/// <summary>
		/// Matches the 4-byte id plus 1 status byte that GetData writes.
		/// </summary>
		public static byte ItemSize	{ get { return 5; } }

		public ControlPanelSectionItem(Int32 iSectionId, TCpSectionStatus eStatus)
		{
			this.SectionId = iSectionId;
			this.Status = eStatus;
		}

		public override IEnumerable<byte> GetData()
		{
			var bResult = new byte[5];

			// BitConverter uses the machine's byte order, so on a little-endian host id 258
			// becomes 02 01 00 00.
			Array.Copy(BitConverter.GetBytes(SectionId), bResult, 4);

			// The cast keeps only the low byte of the status value.
			bResult[4] = (byte)Status;

			return bResult;
		}

		public static ControlPanelSectionItem FromData(BinaryDataReader pReader)
		{
			// Reads the id and then the status byte, the same order GetData writes them.
			Int32 iSectionId = pReader.ReadInt32();
			var eStatus = pReader.ReadByteEnum<TCpSectionStatus>();
			return new ControlPanelSectionItem(iSectionId, eStatus);
		}

		public override string ToString()
		{
			return string.Format("{0}: {1}", SectionId, Status);
		}
	}

	public abstract class CpListTypeData
	{

	}

	public class CpListSectionTypeData : CpListTypeData
	{
		public List<Int32> AlarmZones;
	}



}
