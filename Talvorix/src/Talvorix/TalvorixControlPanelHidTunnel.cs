using System;
using System.Collections.Generic;
using System.Linq;
using Minenex.Tools.Extensions;
using UsbHid;

namespace Talvorix
{
	using CRC8_IMPL = Minenex.Tools.Algorithms.CRC8.DallasMaxim;

	/// <summary>Implementation of Talvorix's Control Panel USB communication based on HID tunnels with flow control and error control.</summary>
	public sealed class TalvorixControlPanelHidTunnel : TalvorixControlPanelBase
	{
		#region Constants

		/// <summary>Timeout before poll-waiting for reads (while sync transfer is waiting).
		/// Wait at least that amount of time per iteration, but not much longer, otherwise bad reading performance.</summary>
		private const int USB_READ_TIMEOUT_MS = 10;

		/// <summary>
		/// Every tunnel report is a full HID report of this size, byte 0 is the CRC8 over the used
		/// bytes after it.
		/// </summary>
		private const int HID_REPORT_SIZE = 64;
		private const long RESEND_TIMEOUT_MS = 100;
		/// <summary>
		/// 64 bytes minus the CRC byte, the counters/flags byte and the channel/size byte leaves 61
		/// data bytes per block.
		/// </summary>
		private const int MAX_BLOCK_SIZE = 61; // fixed, 1 byte channel + flags, 1 byte size, 1 byte CRC8
		private const int MAX_CHANNELS = 4;
		private const int SEND_ATTEMPTS_BEFORE_RESET = 100; // can be used to auto-reset if something went wrong (device disconnected?)

		#endregion

		#region Implementation

		#region Channel tunnel

		/// <summary>
		/// The values are sent as the top two bits of the channel byte, so at most four channels
		/// fit.
		/// </summary>
		private enum THidTunnelChannel : int
		{
			Synchronous = 0,
			RealTimeLog = 1,
			LuaConsole = 2,
			BulkTransfers = 3,
		}

		public enum THidTunnelResult : int
		{
			Success = 0,
			ErrorTooLarge = 1, // data size too large for queue
			ErrorQueueFull = 2, // no space left for appending new blocks
			ErrorNoMemory = 3, // couldn't allocate memory for new queue object
			ErrorSequence = 4, // invalid sequence number received
			ErrorCounterChangeInAck = 5, // invalid counter in ack block
			ErrorResetReceived = 6, // a reset message was received from the other side
		}

		[Flags]
		public enum THidTunnelFlag : byte
		{
			None = 0, // no flags set
			/// <summary>
			/// Every serialized report sets this bit, and received reports without it are dropped
			/// before any channel sees them.
			/// </summary>
			InternalFixed = (1 << 0), // block contains ACK (block size zero), fixed to '1' in actual tunnel data
			Reset = (1 << 1), // reset link channel
			/// <summary>
			/// Receivers collect blocks until a block carrying this flag, then hand over the whole
			/// packet.
			/// </summary>
			EndOfPacket = (1 << 2), // signals end of packet (only used with "all block" flags)
		}

		public class HidTunnelBlock
		{
			public THidTunnelFlag Flags;
			public byte Size;
			public byte[] Data = new byte[HID_REPORT_SIZE];


			public override string ToString()
			{
				return string.Format("HidTunnelBlock {{ Flags: {0}, size: {1}, data: {2} }}", Flags, Size, Data.ToHexString(" ", true));
			}
		}

		public class InternalBlock
		{
			public HidTunnelBlock Data;
			public byte Channel;
			public byte OwnCounter;
			public byte OtherCounter;


			public InternalBlock()
			{
				Data = new HidTunnelBlock();
			}
		}

		/// <summary>Actual implementation of protocol</summary>
		public class HidTunnelChannel
		{
			private byte m_iChannel;

			// Sending and receiving counters are independent, but not completely. A counter is only increased when the HID tunnel
			// actually transmits/receives data for the given channel, so if 1 channel is idle then the other counters are all
			// incremented without counting the idle channel as well.
			//
			// In addition, HID tunnel blocks may contain pending other/own counters, which show if the other party has ACK'd the
			// blocks sent over the channel yet.
			//
			// There are up to 4 HID channels, which all have their own counters.
			//
			private byte m_iOwnCounter; // major counter, increased when sending a data block, contained in every HID tunnel report
			private byte m_iOtherCounter; // major counter, increased when receiving a data block, contained in every HID tunnel report
			private int m_iNumBlocksReceived; // number of actual HID tunnel blocks received on this channel
			private int m_iNumBlocksSent; // number of actual HID tunnel blocks sent on this channel
			private Queue<HidTunnelBlock> m_pPending; // not-yet-sent data
			private HidTunnelBlock m_pLastSent;
			private bool m_bIsDirty; // flag passed back upstream which indicates that report is pending and should be stored
			private long m_iLastSentAt = long.MinValue;
			private bool m_bShouldAck;

			public event System.Action<HidTunnelChannel, HidTunnelBlock> DataReceived = delegate { };
			public event System.Action<HidTunnelChannel> AckReceived = delegate { };
			public event System.Action<HidTunnelChannel, THidTunnelResult> ErrorCallback = delegate { };


			internal HidTunnelChannel(byte iChannel)
			{
				m_iChannel = iChannel;
				m_pPending = new Queue<HidTunnelBlock>();
				Reset();
			}

			/// <summary>Channel number used in HID tunnel</summary>
			public byte Channel { get { return m_iChannel; } }

			private enum TChannelCounterType { Own, Other }

			/// <summary>
			/// Counters run 1, 2, 3, 1, ... and never return to 0 once data has moved, since 0 only
			/// marks a freshly reset channel. For example 3 is followed by 1.
			/// </summary>
			private byte GetNextCounterValue(TChannelCounterType eCounterType)
			{
				byte iMajorCount = m_iOwnCounter;
				if (eCounterType != TChannelCounterType.Own)
				{
					iMajorCount = m_iOtherCounter;
				}

				if (iMajorCount == 3)
				{
					return 1;
				}
				return (byte)(iMajorCount + 1);
			}

			/// <summary>
			/// After a wrap, the counter before 1 is 3. Before the first wrap (three blocks or
			/// fewer) it is the reset value 0, which is why the block counts are kept.
			/// </summary>
			private byte GetPreviousCounterValue(TChannelCounterType eCounterType)
			{
				byte iCounter = m_iOwnCounter;
				if (eCounterType != TChannelCounterType.Own)
				{
					iCounter = m_iOtherCounter;
				}

				if (iCounter == 1)
				{
					if (eCounterType == TChannelCounterType.Own)
					{
						return (byte)((m_iNumBlocksSent > 3) ? 3 : 0);
					}
					else
					{
						return (byte)((m_iNumBlocksReceived > 3) ? 3 : 0);
					}
				}
				else if (iCounter == 0)
				{
					Minenex.Tools.DebugLog.Error("HID tunnel counter is zero, should be greater than zero");
					return 0;
				}
				return (byte)(iCounter - 1);
			}

			/// <summary>
			/// Report layout: [0] CRC8, [1] own counter in bits 6-7, other counter in bits 4-5,
			/// flags in bits 0-3, [2] channel in bits 6-7, size in bits 0-5, [3..] data. A null
			/// block gives a data-less ACK report.
			/// </summary>
			private bool Serialize(HidTunnelBlock pBlock, out byte[] pBuffer)
			{
				THidTunnelFlag eFlags = THidTunnelFlag.InternalFixed;
				if (pBlock != null)
				{
					eFlags |= pBlock.Flags;
				}

				pBuffer = new byte[HID_REPORT_SIZE];
				pBuffer[1] = (byte)((m_iOwnCounter << 6) | (m_iOtherCounter << 4) | (byte)eFlags);
				pBuffer[2] = (byte)((m_iChannel << 6) | (pBlock == null ? 0 : pBlock.Size));

				if (pBlock != null)
				{
					Array.Copy(pBlock.Data, 0, pBuffer, 3, pBlock.Size);
				}

				int iUsedCount = 3 + (pBlock == null ? 0 : pBlock.Size);
				// The CRC covers bytes 1 to 2+Size only, not the zero padding. With 10 data bytes
				// it spans 12 bytes starting at offset 1.
				pBuffer[0] = CRC8_IMPL.Checksum(pBuffer, 1, iUsedCount - 1);

				// Stamps every send, ACKs included, so the resend timeout always counts from the
				// most recent report.
				m_iLastSentAt = Minenex.Tools.Timing.Start();

				return true;
			}

			/// <summary>Reset channel counters and clear all pending data</summary>
			public void Reset()
			{
				lock (m_pPending)
				{
					// Counters go back to 0, and the next report announces the reset to the other
					// side (HandleData logs own counter 0 as a reset block).
					m_iOwnCounter = 0;
					m_iOtherCounter = 0;

					m_pLastSent = null;
					m_iLastSentAt = long.MinValue;

					if (m_pPending.Count() > 0)
					{
						Minenex.Tools.DebugLog.Error("Discarding pending {0} blocks when resetting channel", m_pPending.Count());
					}

					m_pPending.Clear();
					m_iNumBlocksReceived = 0;
					m_iNumBlocksSent = 0;

					// Forces an ACK report out so the remote side sees the zeroed counters.
					m_bIsDirty = true;
					m_bShouldAck = true;
				}
			}

			/// <summary>Enqueue data for transmission, split it into fixed size blocks and set flags</summary>
			public THidTunnelResult Enqueue(byte[] pData, THidTunnelFlag eFlags = THidTunnelFlag.None, TChannelFlagMode eFlagMode = TChannelFlagMode.LastBlock)
			{
				// An empty payload would yield no block at all, so pLastBlock below would stay
				// null. It is rejected here, with the same code as an oversized payload.
				if (pData.Length <= 0)
				{
					// unable to transmit nothing
					return THidTunnelResult.ErrorTooLarge;
				}

				lock (m_pPending)
				{
					HidTunnelBlock pLastBlock = null;
					for (int iOffset = 0; iOffset < pData.Length; )
					{
						// Splits the payload into blocks of up to 61 bytes. A 130-byte payload
						// becomes blocks of 61, 61 and 8 bytes.
						int iLength = Math.Min(pData.Length - iOffset, MAX_BLOCK_SIZE);
						var pBlock = pLastBlock = new HidTunnelBlock();
						pBlock.Size = (byte)iLength;
						Array.Copy(pData, iOffset, pBlock.Data, 0, iLength);
						pBlock.Flags = (eFlagMode == TChannelFlagMode.AllBlocks ? eFlags : THidTunnelFlag.None);
						m_pPending.Enqueue(pBlock);
						iOffset += pBlock.Size;
					}

					// last packet
					if (eFlagMode == TChannelFlagMode.None)
					{
						// With flag mode None, EndOfPacket is never set, so the receiver keeps
						// appending and never completes a packet.
						pLastBlock.Flags = THidTunnelFlag.None;
					}
					else
					{
						pLastBlock.Flags = eFlags | THidTunnelFlag.EndOfPacket;
					}

					m_bIsDirty = true;
				}

				return THidTunnelResult.Success;
			}

			/// <summary>Retrieve packet count</summary>
			public int PendingCount()
			{
				// Read without the lock, so the value may be stale by the time the caller uses it.
				return m_pPending.Count;
			}

			/// <summary>Incoming data for this channel</summary>
			public void ProcessBlock(InternalBlock pBlock)
			{
				lock (m_pPending)
				{
					if (pBlock.Data.Size > 0)
					{
						// The remote side's own counter equals the last one accepted here, so this
						// is a repeat of a block already delivered. It is re-ACKed and not
						// delivered twice.
						if (pBlock.OwnCounter == m_iOtherCounter)
						{
							// duplicate, may occur with this tunnel:
							// - remote side sends block with "other counter" X
							// - remote side receives ACK for that message
							// - remote side has nothing to transmit, and sends an ACK
							// - ACK is still pending on local side, and times out, so local side sends block with old counter
							// - remote side receives block with old counter and ACKs for some reason
							//  - nothing's wrong, so ACK the message again
							m_bIsDirty = true;
							m_bShouldAck = true;
						}
						else if (pBlock.OwnCounter == GetNextCounterValue(TChannelCounterType.Other))
						{
							// new data
							m_iNumBlocksReceived++;
							m_bShouldAck = true;
							m_bIsDirty = true;

							// Updated before DataReceived fires, so the handler runs with the
							// block already counted as accepted.
							m_iOtherCounter = pBlock.OwnCounter;

							if (DataReceived != null)
							{
								DataReceived(this, pBlock.Data);
							}
						}
						else
						{
							// error
							if (ErrorCallback != null)
							{
								ErrorCallback(this, THidTunnelResult.ErrorSequence);
							}

							// reset link
							Reset();
							return;
						}
					}
					else // no data
					{
						// A data-less block must not advance the remote side's counter. Any change
						// here means the two sides no longer agree, so the link is reset.
						if (pBlock.OwnCounter != m_iOtherCounter)
						{
							// shouldn't happen
							if (ErrorCallback != null)
							{
								ErrorCallback(this, THidTunnelResult.ErrorCounterChangeInAck);
							}

							// reset link
							Reset();
							return;
						}
					}

					// ack?
					if (pBlock.OtherCounter == m_iOwnCounter) // 2b. other counter is equal to own counter
					{
						// stop sending data, which we already know the other end received
						if (m_pLastSent != null)
						{
							if (AckReceived != null)
							{
								AckReceived(this);
							}

							// sent block is confirmed by remote
							m_pLastSent = null;

							if (m_pPending.Count() > 0)
							{
								m_bIsDirty = true;
							}
						}
					}
					else if (pBlock.OtherCounter == GetPreviousCounterValue(TChannelCounterType.Own)) // 2a. other counter is previous counter
					{
						// other side not yet received new data, keep on sending
						m_iLastSentAt = long.MinValue; // retransmit
					}
					else
					{
						// error
						if (ErrorCallback != null)
						{
							ErrorCallback(this, THidTunnelResult.ErrorSequence);
						}

						// reset link
						Reset();
						return;
					}
				}
			}

			/// <summary>Generate next report to be sent, if available</summary>
			public bool PopulateReport(out byte[] pData)
			{
				lock (m_pPending)
				{
					// Cleared first, because each call sends at most one report. Any remaining
					// work is flagged again by later events or caught by the timeout check.
					m_bIsDirty = false;

					// either resend data which wasn't ACK'd yet
					if (m_pLastSent != null && Minenex.Tools.Timing.ElapsedMilliseconds(m_iLastSentAt) > RESEND_TIMEOUT_MS)
					{
						m_bShouldAck = false;
						return Serialize(m_pLastSent, out pData);
					}

					// or send new data
					if (m_pPending.Count > 0 && m_pLastSent == null)
					{
						m_iOwnCounter = GetNextCounterValue(TChannelCounterType.Own);
						m_pLastSent = m_pPending.Dequeue();
						// Every data report also carries the current other counter, so it doubles
						// as an ACK and no separate ACK is needed.
						m_bShouldAck = false;
						m_iNumBlocksSent++;
						return Serialize(m_pLastSent, out pData);
					}

					// or ACK
					if (m_bShouldAck)
					{
						m_bShouldAck = false;
						return Serialize(null, out pData);
					}
				}

				// nothing to be sent
				pData = null;
				return false;
			}

			/// <summary>Check whether or not a report for this channel is pending</summary>
			public bool IsReportPending()
			{
				// Reads flags without the lock. A stale result only delays the report until the
				// next loop pass.
				if (m_bIsDirty)
				{
					return true;
				}

				// check resend timeout
				if (m_pLastSent != null && Minenex.Tools.Timing.ElapsedMilliseconds(m_iLastSentAt) > RESEND_TIMEOUT_MS)
				{
					return true;
				}

				return false;
			}

			/// <summary>Describes formatting and transmission options, should all blocks be flagged or only the last one?</summary>
			public enum TChannelFlagMode
			{
				None = 0,
				AllBlocks = 1,
				LastBlock = 2,
			}

			/// <summary>Readable description of tunnel</summary>
			public override string ToString()
			{
				return string.Format("HidTunnelChannel {0} {{ own counter: {1}, other counter: {2} }}", m_iChannel, m_iOwnCounter, m_iOtherCounter);
			}
		}

		#endregion

		#region Interactor thread + logic

		/// <summary>(Usb) interaction thread</summary>
		private System.Threading.Thread m_pInteractionThread;
		/// <summary>
		/// Holds one channel per enum value, filled in the constructor. GetChannel throws for
		/// anything else.
		/// </summary>
		private Dictionary<THidTunnelChannel, HidTunnelChannel> m_pChannels = new Dictionary<THidTunnelChannel, HidTunnelChannel>();
		private Minenex.Tools.DataStructures.Waiter m_pSyncDataWait = new Minenex.Tools.DataStructures.Waiter() { HandleDoneBeforeWait = true }; // a reply ending before Wait() still releases it
		private List<byte> m_pSyncDataRecv = new List<byte>();
		private List<byte> m_pLogDataRecv = new List<byte>();


		/// <summary>Create class, setup USB device.</summary>
		public TalvorixControlPanelHidTunnel(UsbHidBaseDevice pDevice)
			: base(pDevice)
		{
			foreach (THidTunnelChannel eChannel in Enum.GetValues(typeof(THidTunnelChannel)))
			{
				m_pChannels[eChannel] = new HidTunnelChannel((byte)eChannel);
				m_pChannels[eChannel].DataReceived += Channel_DataRecv;
				m_pChannels[eChannel].ErrorCallback += Channel_Error;
			}
		}

		#endregion

		/// <summary>Enabled/disable interaction thread, which in turn enables or disables data collection</summary>
		protected override void EnabledChanged(bool bEnabled)
		{
			base.EnabledChanged(bEnabled);

			if (bEnabled)
			{
				m_pInteractionThread = new System.Threading.Thread(ThreadFunc);
				m_pInteractionThread.IsBackground = true;
				m_pInteractionThread.Priority = System.Threading.ThreadPriority.BelowNormal; // allow other threads to execute instead whenever possible
				m_pInteractionThread.Name = "Control panel (v2) USB interaction thread";
				m_pInteractionThread.Start();
			}
			else
			{
				// Only the reference is dropped. The thread itself ends once m_bEnabled turns
				// false.
				if (m_pInteractionThread != null)
					m_pInteractionThread = null;
			}
		}

		/// <summary>Handle incoming data, which should be control panel typed data of some sort</summary>
		private void HandleData(byte[] pData)
		{
			// The smallest valid report is the 3 header bytes with no data.
			if (pData.Length < 3) // CRC + counters + header
			{
				return;
			}

			var pBlock = new InternalBlock();
			pBlock.OwnCounter = (byte)((pData[1] & 0xC0) >> 6);
			pBlock.OtherCounter = (byte)((pData[1] & 0x30) >> 4);
			pBlock.Data.Flags = (THidTunnelFlag)(byte)(pData[1] & 0x0F);
			pBlock.Channel = (byte)((pData[2] & 0xC0) >> 6);
			pBlock.Data.Size = (byte)(pData[2] & 0x3F);

			// Size comes from 6 bits (up to 63), so values above 61, or beyond the received
			// length, are discarded rather than copied.
			if (pBlock.Data.Size > MAX_BLOCK_SIZE || pBlock.Data.Size > pData.Length - 3)
			{
				return;
			}

			Array.Copy(pData, 3, pBlock.Data.Data, 0, pBlock.Data.Size);

			// Covers bytes 1 to Size+2, the same range Serialize checksums on the sending side.
			byte iCRC = CRC8_IMPL.Checksum(pData, 1, pBlock.Data.Size + 2);
			if (iCRC != pData[0])
			{
				Minenex.Tools.DebugLog.Debug("Ignoring: Invalid CRC: {0} (calculated {1})", pData[0].ToHexString(true), iCRC.ToHexString(true));
				return;
			}

			if (!pBlock.Data.Flags.HasFlag(THidTunnelFlag.InternalFixed))
			{
				Minenex.Tools.DebugLog.Debug("Ignoring: Missing fixed flag: {0}", pData.ToHexString(" ", true));
				return;
			}

			if (pBlock.OwnCounter == 0)
			{
				Minenex.Tools.DebugLog.Debug("Reset block: {0}", pData.ToHexString(" ", true));
			}

			// handle individual channels
			var pChannel = GetChannel(pBlock.Channel);
			pChannel.ProcessBlock(pBlock);
		}

		/// <summary>Error notification</summary>
		private void Channel_Error(HidTunnelChannel pChannel, THidTunnelResult eError)
		{
			Minenex.Tools.DebugLog.Error("{0} reported error: {1}", pChannel, eError);
		}

		/// <summary>Incoming data notification</summary>
		private void Channel_DataRecv(HidTunnelChannel pChannel, HidTunnelBlock pBlock)
		{
			switch ((THidTunnelChannel)pChannel.Channel)
			{
				// Data on the Lua console and bulk transfer channels is accepted and ACKed, but
				// not handed to anything.
				case THidTunnelChannel.Synchronous: Channel_SyncDataRecv(pChannel, pBlock); break;
				case THidTunnelChannel.RealTimeLog: Channel_LogDataRecv(pChannel, pBlock); break;
			}
		}

		/// <summary>Handle incoming sync data</summary>
		private void Channel_SyncDataRecv(HidTunnelChannel pChannel, HidTunnelBlock pBlock)
		{
			var pData = pBlock.Data.Slice(0, pBlock.Size);

			lock (m_pSyncDataRecv)
			{
				m_pSyncDataRecv.AddRange(pData);
			}

			if (pBlock.Flags.HasFlag(THidTunnelFlag.EndOfPacket))
			{
				// The buffer is not cleared here. TransferSync reads it after the wait returns,
				// and clears it at the start of the next transfer.
				m_pSyncDataWait.Done();
			}
		}

		/// <summary>Handle incoming log data</summary>
		private void Channel_LogDataRecv(HidTunnelChannel pChannel, HidTunnelBlock pBlock)
		{
			// While the real-time log is inactive, log blocks are dropped without being buffered.
			if (!RealTimeLogActive)
				return;

			var pData = pBlock.Data.Slice(0, pBlock.Size);

			lock (m_pLogDataRecv)
			{
				m_pLogDataRecv.AddRange(pData);
			}

			if (pBlock.Flags.HasFlag(THidTunnelFlag.EndOfPacket))
			{
				byte[] pPacketData = null;

				lock (m_pLogDataRecv)
				{
					pPacketData = m_pLogDataRecv.ToArray();

					m_pLogDataRecv.Clear();
				}

				if (pPacketData != null && pPacketData.Length > 0)
					RaiseLogDataRecv(pPacketData);
			}
		}

		/// <summary>Run (Usb) interactions</summary>
		private void ThreadFunc()
		{
			byte[] pRead = null;

			while (m_bEnabled && UsbHidDevice != null)
			{
				TUsbResult eStatus;

				// require write to succeed before attempting to read
				for (int iChannel = 0; iChannel < MAX_CHANNELS; iChannel++)
				{
					var pChannel = GetChannel(iChannel);

					byte[] pData = null;
					if (pChannel.IsReportPending())
					{
						if (pChannel.PopulateReport(out pData) && pData == null)
						{
							Minenex.Tools.DebugLog.Error("HID tunnel report is null even though PopulateReport() returned true!");
						}
					}

					if (pData != null)
					{
						try
						{
							eStatus = UsbHidDevice.Send(pData, 500);
							if (eStatus != TUsbResult.Success)
								throw new Exception(string.Format("Status: {0}. Report: {1}", eStatus, pData.ToHexString(" ", true)));
						}
						catch (Exception e)
						{
							Minenex.Tools.DebugLog.Error("Failed to write HID tunnel report: {0}", e.Message);
							continue;
						}

						break;
					}
				}

				byte[] pReadIncoming = null;

				try
				{
					// Drains and processes every queued input report. The first Recv waits 10 ms, and
					// later ones do not block.
					do
					{
						int iWaitMs = pReadIncoming == null ? USB_READ_TIMEOUT_MS : 0;
						eStatus = UsbHidDevice.Recv(ref pRead, iWaitMs);

						// 'empty' just means there's no data to read
						if (eStatus == TUsbResult.Success)
						{
							pReadIncoming = pRead;
							HandleData(pReadIncoming);
						}
						else if (eStatus != TUsbResult.Empty)
						{
							Minenex.Tools.DebugLog.Error("Failed to read HID tunnel report {0}", eStatus);
						}
					} while (eStatus == TUsbResult.Success);
				}
				catch (Exception e)
				{
					Minenex.Tools.DebugLog.Error("Failed to read HID tunnel report: {0}", e.Message);
				}

				System.Threading.Thread.Yield();
			}
		}

		/// <summary>Retrieve specific HID tunnel channel</summary>
		private HidTunnelChannel GetChannel(int iChannel)
		{
			return GetChannel((THidTunnelChannel)iChannel);
		}

		/// <summary>Retrieve specific HID tunnel channel</summary>
		private HidTunnelChannel GetChannel(THidTunnelChannel eChannel)
		{
			HidTunnelChannel pTunnelChannel;
			if (!m_pChannels.TryGetValue(eChannel, out pTunnelChannel))
			{
				throw new InvalidOperationException(string.Format("Failed to locate Control Panel HID tunnel channel: {0}", eChannel));
			}

			return pTunnelChannel;
		}

		/// <summary>Transfer data with synchronous write and read</summary>
		protected override byte[] TransferSync(byte[] pData, int iTimeoutMs)
		{
			// Clearing and resetting must happen before enqueueing, or a fast reply could be wiped
			// or its signal lost.
			m_pSyncDataRecv.Clear();
			m_pSyncDataWait.Reset();

			var pChannel = GetChannel(THidTunnelChannel.Synchronous);
			var eResult = pChannel.Enqueue(pData, THidTunnelFlag.None, HidTunnelChannel.TChannelFlagMode.LastBlock);
			if (eResult != THidTunnelResult.Success)
			{
				Minenex.Tools.DebugLog.Error("Failed to enqueue USB data: {0}", eResult);
				return null;
			}

			bool bSuccess = m_pSyncDataWait.Wait(iTimeoutMs);

			if (!bSuccess)
			{
				// reset channel
				pChannel.Reset();

				Minenex.Tools.DebugLog.Error("Failed to transmit USB data: timeout after {0}ms", iTimeoutMs);
				return null;
			}

			return m_pSyncDataRecv.ToArray();
		}

		#endregion
	}
}
