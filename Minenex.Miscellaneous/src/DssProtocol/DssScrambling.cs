using System;
using System.Collections.Generic;
using Minenex.Tools;
using Minenex.Miscellaneous.Properties;

namespace Minenex.Miscellaneous.DssProtocol
{

	/// <summary>
	/// DSS client specific exception.
	/// </summary>
	[Serializable]
	public class DssProtocolException : Exception
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public DssProtocolException()
			:base()
		{ }
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="message">Exception message</param>
		public DssProtocolException(String message)
			: base(message)
		{ }
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="message">Exception message</param>
		/// <param name="inner">Inner exception</param>
		public DssProtocolException(String message, Exception inner)
			: base(message, inner)
		{ }
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="info">Serialization info</param>
		/// <param name="context">Streaming context</param>
		protected DssProtocolException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{ }
	}

	/// <summary>
	/// Exception regarding DSS message scrambling.
	/// </summary>
	[Serializable]
	public class DssScramblingException : DssProtocolException
	{
		/// <summary>
		/// Raised when a scrambling table index has no entry in the table map.
		/// </summary>
		public DssScramblingException(string sMessage)
			: base(sMessage)
		{ }
	}

	/// <summary>
	/// XOR scrambling of DSS messages with fixed lookup tables; scrambling and unscrambling are the
	/// same operation.
	/// </summary>
	public static class DssScrambling
	{
		/// <summary>
		/// Offset or index value meaning no scrambling.
		/// </summary>
		public const byte Disabled = 0;

		/// <summary>
		/// Scrambling tables indexed by table type ID.
		/// </summary>
		private static readonly Dictionary<int, byte[]> m_pScramblingTables;


		[CLSCompliant(false)]
		static DssScrambling()
		{
			// Filled once in the static constructor and never changed afterwards, so lookups need
			// no locking.
			m_pScramblingTables = new Dictionary<int, byte[]>();


			// The tables are loaded from embedded resources and decrypted here; a failure in any
			// one of them makes the whole type unusable for the rest of the process.
			var bDefaultScramblingTable = Encryption.DecryptData("DEFAULT_TABLE_PASSWORD", Resources.dss_scrambling_default, new byte[]{ 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
			var bGateScramblingTable = Encryption.DecryptData("GATE_TABLE_PASSWORD", Resources.dss_scrambling_3, new byte[]{ 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
			var bIO82ScramblingTable = Encryption.DecryptData("IO82_TABLE_PASSWORD", Resources.dss_scrambling_4, new byte[]{ 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });

			// Indices 0 to 2 share one array instance, so they always scramble alike.
			m_pScramblingTables[0x00] = bDefaultScramblingTable;
			m_pScramblingTables[0x01] = bDefaultScramblingTable;
			m_pScramblingTables[0x02] = bDefaultScramblingTable;
			m_pScramblingTables[0x03] = bGateScramblingTable;
			m_pScramblingTables[0x04] = bIO82ScramblingTable;

		}

		/// <summary>
		/// Gets scrambling table from the list of all tables.
		/// </summary>
		/// <param name="iIndex">Index of the table</param>
		/// <returns>Table as array of bytes</returns>
		/// <exception cref="DssScramblingException">Thrown if table doesn't exits</exception>
		private static byte[] GetScramblingTable(int iIndex)
		{
			byte[] bTable;

			// Any index outside 0 to 4 ends up here and throws.
			if (!m_pScramblingTables.TryGetValue(iIndex, out bTable))
				throw new DssScramblingException(String.Format("Unknown scrambling table: {0}", iIndex));

			return bTable;
		}

		/// <summary>
		/// Get table's length by index.
		/// </summary>
		/// <param name="iTableIndex">Index of the table</param>
		/// <returns>Table length</returns>
		/// <exception cref="DssScramblingException">Thrown if table doesn't exits</exception>
		[CLSCompliant(false)]
		public static int TableLength(int iTableIndex)
		{
			var pTable = GetScramblingTable(iTableIndex);
			return pTable.Length;
		}

		/// <summary>
		/// Calculate initial scrambling table offset.
		/// </summary>
		/// <param name="iTableIndex">Scrambling table index</param>
		/// <param name="iMasterIndex">Master index</param>
		/// <param name="iSlaveIndex">Slave index</param>
		/// <returns>Initial table offset</returns>
		/// <exception cref="DssScramblingException">Thrown if table doesn't exits</exception>
		[CLSCompliant(false)]
		public static int CalculateScramblingOffset(int iTableIndex, int iMasterIndex, int iSlaveIndex)
		{
			// A zero master or slave index means scrambling starts at offset 0 without reading the
			// table.
			if (iMasterIndex == 0 || iSlaveIndex == 0)
				return 0;

			byte[] bTable = GetScramblingTable(iTableIndex);

			// Two lookups: the master entry is XORed with the slave index, and that value indexes
			// the table again. The index must fall inside the table or an IndexOutOfRangeException
			// is thrown.
			return bTable[bTable[iMasterIndex] ^ iSlaveIndex];
		}

		/// <summary>
		/// Scrambles data using a certain scrambling table.
		/// </summary>
		/// <param name="iTableIndex">Scrambling table index</param>
		/// <param name="pData">Data to be scrambled</param>
		/// <param name="iOffset">Scrambling table offset (will be updated)</param>
		/// <returns>Scrambled data</returns>
		/// <exception cref="DssScramblingException">Thrown if table doesn't exits</exception>
		[CLSCompliant(false)]
		public static byte[] ScrambleData(int iTableIndex, byte[] pData, ref int iOffset)
		{
			// The empty input is returned as is, the offset is left unchanged and no table lookup
			// happens, so an unknown table index does not throw here.
			if (pData.Length == 0)
				return pData;

			byte[] bTable = GetScramblingTable(iTableIndex);

			byte[] bScrambled = new byte[pData.Length];

			for (int i = 0; i < pData.Length; ++i)
			{
				// The offset must already be below the table length, since it is used before the
				// wrap.
				bScrambled[i] = (byte)(pData[i] ^ bTable[iOffset]);
				// Wraps around, so messages of any length can be scrambled. The offset carries
				// over into the next call and keeps both sides in step; reset it only when the
				// peer does.
				iOffset = (iOffset + 1) % bTable.Length;
			}

			return bScrambled;
		}

		/// <summary>
		/// Determines whether a message type is scrambled.
		/// </summary>
		/// <param name="eType">Message type</param>
		/// <returns>True if messages of this type are scrambled</returns>
		public static bool MessageScrambled(TDssMessageType eType)
		{
			// These handshake, polling and bootloader messages are sent in the clear; every other
			// type, including ones added later, is scrambled by default.
			switch (eType)
			{
				case TDssMessageType.Ack:
				case TDssMessageType.InitAck:
				case TDssMessageType.NAck:
				case TDssMessageType.Poll:
				case TDssMessageType.GetUnitInfo:
				case TDssMessageType.Init:
				case TDssMessageType.HandshakeMasterOne:
				case TDssMessageType.HandshakeMasterThree:
				case TDssMessageType.BootloaderData:
				case TDssMessageType.UnitInfoReply:
				case TDssMessageType.HandshakeSlaveTwo:
				case TDssMessageType.HandshakeSlaveFour:
				case TDssMessageType.BootloaderDataReply:
					return false;
			}

			return true;
		}

	}

}
