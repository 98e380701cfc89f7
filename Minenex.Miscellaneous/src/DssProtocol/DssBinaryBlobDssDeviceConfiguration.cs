/*
 * Builds the DSS device configuration blob, whose target is always 0. SetOSDPv2Key encodes one
 * length-prefixed block per key slot, and GetData concatenates every stored block with a size and
 * slot prefix.
 */
using System.Collections.Generic;
using Minenex.Tools.Extensions;
using System;
using System.Linq;

namespace Minenex.Miscellaneous.DssProtocol
{

	/// <summary>
	/// Class containing DSS configuration blob.
	/// </summary>
	public class DssBinaryBlobDssDeviceConfiguration : DssBinaryBlobDataBase
	{

		public enum TDssConfigurationBlockTarget : byte
		{
			Undefined		= 0x00,
			OSDPv2Key1	= 0x01,
			OSDPv2Key2	= 0x02,
		}

		private enum TDssConfigurationBlockType
		{
			Undefined	= 0x00,
			SecureChannelConfiguration = 0x01,
		}

		private Dictionary<TDssConfigurationBlockTarget, byte[]> m_pConfigurationBlocks = new Dictionary<TDssConfigurationBlockTarget, byte[]>();

		/// <summary>
		/// Constructor.
		/// </summary>
		public DssBinaryBlobDssDeviceConfiguration()
			: base(TDssBinaryBlobType.DssDeviceConfiguration, 0)
		{
		}

		/// <summary>
		/// Set OSDPv2 key configuration.
		/// </summary>
		/// <param name="eTarget">Target key slot</param>
		/// <param name="pMasterKey">Master key</param>
		/// <param name="bInstallKeyMode">Use installation key mode</param>
		/// <param name="bKeyDiversification">Use key diversification</param>
		public void SetOSDPv2Key(TDssConfigurationBlockTarget eTarget, byte[] pMasterKey, bool bInstallKeyMode, bool bKeyDiversification)
		{
			// The key must be exactly 16 bytes, and anything else throws before any block is
			// built.
			if (pMasterKey == null)
				throw new ArgumentNullException("pMasterKey");
			else if (pMasterKey.Length != 16)
				throw new ArgumentException("Master key must be exactly 16 bytes.", "pMasterKey");

			// A linked list lets the length byte be prepended with AddFirst once the rest of the
			// block is known.
			var pData = new LinkedList<byte>();

			pData.AddLast((byte)TDssConfigurationBlockType.SecureChannelConfiguration);
			pData.AddLastRange(pMasterKey);
			// The diversification flag is written before the install-mode flag, which is the
			// reverse of the parameter order.
			pData.AddLast((byte)(bKeyDiversification ? 1 : 0));
			pData.AddLast((byte)(bInstallKeyMode ? 1 : 0));
			// The count is 1 type byte, 16 key bytes and 2 flags, which makes 19, so the finished
			// block is 20 bytes. The checked cast cannot overflow at this size.
			pData.AddFirst(checked((byte)pData.Count));

			// Calling this again for the same slot replaces that slot's earlier block.
			m_pConfigurationBlocks[eTarget] = pData.ToArray();
		}
	
		public int BlockCount
		{
			get
			{
				// This is the number of distinct slots set so far, at most one per slot value.
				return m_pConfigurationBlocks
					.Count();
			}
		}

		public override byte[] GetData()
		{

			var pData = new List<byte>();

			foreach (var pBlock in m_pConfigurationBlocks)
			{
				// Each entry starts with a 2-byte length in machine byte order that covers the
				// slot byte plus the block. A 20-byte key block gives length 21 and 23 bytes in
				// all.
				pData.AddRange(BitConverter.GetBytes(checked((short)(pBlock.Value.Length + 1))));
				pData.Add((byte)pBlock.Key);
				pData.AddRange(pBlock.Value);
			}

			return pData.ToArray();

		}

	}

}
