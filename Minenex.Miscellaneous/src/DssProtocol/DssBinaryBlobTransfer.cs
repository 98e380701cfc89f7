using System;
using System.Collections.Generic;
using System.Linq;
using Minenex.Tools;
using Minenex.Tools.Extensions;

using MSG = Minenex.Miscellaneous.DssProtocol.Messages;

namespace Minenex.Miscellaneous.DssProtocol
{

	/// <summary>
	/// Class containing methods needed to initiate and transfer and authenticate binary blobs.
	/// </summary>
	public static class DssBinaryBlobTransfer
	{

		/// <summary>
		/// Creates list of messages to be sent in order to transfer binary blob data.
		/// </summary>
		/// <param name="eAddress">DSS address of the device</param>
		/// <param name="pContent">Binary blob data</param>
		/// <returns>List of messages to be transferred</returns>
		public static IEnumerable<DssMessage> GetMessages(TDssAddress eAddress, DssBinaryBlobDataBase pContent)
		{
			// Throws NullReferenceException if the content is null.
			return GetMessages(
				eAddress,
				pContent.Type,
				pContent.Target,
				pContent.GetData()
			);
		}

		/// <summary>
		/// Creates list of messages to be sent in order to transfer binary blob data.
		/// </summary>
		/// <param name="eAddress">DSS address of the device</param>
		/// <param name="eType">Type of the binary blob</param>
		/// <param name="iTarget">Target of the binary blob; address of the card reader or 0 for DSS device itself</param>
		/// <param name="pData">Binary blob data</param>
		/// <returns>List of messages to be transferred</returns>
		/// <exception cref="System.ArgumentNullException">Thrown if data is null</exception>
		/// <exception cref="System.OverflowException">Thrown if iTarget is less than zero or greater than 255</exception>
		/// <exception cref="System.OverflowException">Thrown if pData is longer than 65535</exception>
		public static IEnumerable<DssMessage> GetMessages(TDssAddress eAddress, TDssBinaryBlobType eType, int iTarget, IEnumerable<byte> pData)
		{
			if (pData == null)
				throw new ArgumentNullException("pData");

			var pMessages = new List<DssMessage>();

			// Initiation message; this also contains first 50 bytes of the binary blob
			var pStart = new MSG.StartBinaryBlobTransferMessage(eAddress);

			pStart.BinaryType = eType;
			// Checked conversion: a target above 255 throws OverflowException.
			pStart.TargetAddress = checked((byte)iTarget);

			// Blobs above 65535 bytes throw. pData may be enumerated more than once; a lazy
			// sequence must give the same result each time.
			pStart.TotalSize = checked((ushort)pData.Count());
			pStart.Data = pData.Take(MSG.StartBinaryBlobTransferMessage.MaxDataLength).ToArray();

			// Offsets count from the blob start; with 120 bytes the messages carry 0–49, 50–99 and
			// 100–119, at offsets 0, 50 and 100.
			var iTransferOffset = pStart.Data.Length;

			// The rest is copied into an array once, so the loop below does not re-run the
			// original sequence.
			pData = pData.Skip(MSG.StartBinaryBlobTransferMessage.MaxDataLength)
				.ToArray();

			// The start message is always sent, even for empty data, which yields a single message
			// with a TotalSize of 0.
			pMessages.Add(pStart);

			// Body of the transfer
			while (pData.Any())
			{
				var pBody = new MSG.ContinueBinaryBlobTransferMessage(eAddress);

				pBody.Offset = iTransferOffset;
				pBody.Data = pData.Take(MSG.ContinueBinaryBlobTransferMessage.MaxDataLength).ToArray();

				iTransferOffset += pBody.Data.Length;

				// The Skip calls stack on top of one another, so each pass walks the chain again.
				pData = pData.Skip(MSG.ContinueBinaryBlobTransferMessage.MaxDataLength);

				pMessages.Add(pBody);
			}

			return pMessages;

		}

		/// <summary>
		/// Calculates binary blob hash code for authentication.
		/// </summary>
		/// <param name="pMasterRnd">Random created by master; must be exactly 8 bytes long</param>
		/// <param name="pSlaveRnd">Random received from slave; must be exactly 8 bytes long</param>
		/// <param name="pData">Data to be covered</param>
		/// <returns>16-byte hash</returns>
		/// <exception cref="ArgumentNullException">Thrown if master random is null, slave random is null or data is null</exception>
		/// <exception cref="ArgumentException">Thrown if master random not exactly 8 bytes, slave random not exactly 8 bytes or data empty</exception>
		public static byte[] CalculateHashCode(byte[] pMasterRnd, byte[] pSlaveRnd, byte[] pData)
		{
			if (pMasterRnd == null)
				throw new ArgumentNullException("pMasterRnd");
			else if (pMasterRnd.Length != 8)
				throw new ArgumentException("Master random must be exactly 8 bytes.", "pMasterRnd");

			if (pSlaveRnd == null)
				throw new ArgumentNullException("pSlaveRnd");
			else if (pSlaveRnd.Length != 8)
				throw new ArgumentException("Slave random must be exactly 8 bytes.", "pSlaveRnd");

			if (pData == null)
				throw new ArgumentNullException("pData");
			else if (pData.Length == 0)
				throw new ArgumentException("Data length cannot be zero.", "pData");

			// Append 0x80
			pData = pData.Append((byte)0x80);
			
			// Append zeroes if needed
			if (pData.Length % 16 != 0)
				pData = pData.Append(new byte[16 - (pData.Length % 16)]);

			// The initial vector is the master random followed by the slave random, so both sides
			// must use the same order.
			byte[] bInitialVector = new byte[16];

			for (int i = 0; i < 8; ++i)
			{
				bInitialVector[i] = pMasterRnd[i];
				bInitialVector[i + 8] = pSlaveRnd[i];
			}

			// A CBC-MAC-style chain: each 16-byte block is encrypted with the previous result as
			// input, and only the last 16 bytes are returned. For 20 bytes of data the padding
			// brings it to 32 bytes, which gives 2 rounds.
			for (int i = 0; i < pData.Length; i += 16)
				bInitialVector = Encryption.AES.Encrypt(pData.Slice(i, 16), bInitialVector).Take(16).ToArray();

			return bInitialVector;

		}

	}
}
