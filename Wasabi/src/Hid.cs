/*
 * Carries byte messages over a USB HID device as 64-byte reports, using a stop-and-wait protocol
 * that keeps at most one data block awaiting acknowledgement. Callers queue data on a
 * HidPipeChannel, which splits it into blocks of up to 61 bytes. The background thread started by
 * Start first drains incoming reports through HandleData and ProcessBlock, then asks
 * PopulateReport for at most one outgoing report per pass. Each report carries a CRC, two 2-bit
 * sequence counters (ours and the last one accepted from the peer), flags, a channel number and
 * the payload, so any report also serves as an acknowledgement. Counters 0,0 signal a reset, which
 * this side sends after a sequence error or after too many resends. Received blocks accumulate per
 * channel until one flagged EndOfPacket completes the message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Minenex.Tools;
using Minenex.Tools.Extensions;
using UsbHid;

namespace Wasabi
{
    /// <summary>
    /// Holds the protocol state shared by all channels: the counters, the in-flight block, and the
    /// ack and reset flags. ThreadFunc drives it by calling HandleData and then PopulateReport on
    /// each pass.
    /// </summary>
    public sealed class HidPipe
    {
        /// <summary>
        /// Selects which 2-bit counter GetNextCounterValue and GetPreviousCounterValue read: ours
        /// (Own) or the last value accepted from the peer (Other).
        /// </summary>
        private enum TCounterType
        {
            Own,
            Other
        }

        /// <summary>
        /// One queued or received block. Size counts the valid bytes at the start of Data, and
        /// blocks built by Enqueue or accepted by HandleData keep it at 61 or less, even though
        /// Data is a full 64-byte array.
        /// </summary>
        public class HidPipeBlock
        {
            public THidPipeFlag Flags = 0;

            public byte   Size = 0;
            public byte[] Data = new byte[HID_REPORT_SIZE];

            public override string ToString()
            {
                return $"HidPipeBlock {{ Flags: {Flags}, size: {Size}, data: {Data.ToHexString()} }}";
            }
        }

        /// <summary>
        /// Decoded form of one incoming report, filled by HandleData from header bytes 1 and 2 and
        /// the payload before it is handed to ProcessBlock.
        /// </summary>
        public class InternalBlock
        {
            public HidPipeBlock Data;

            public byte OwnCounter;
            public byte OtherCounter;
            public byte Channel;

            public InternalBlock()
            {
                Data = new HidPipeBlock();
            }
        }

        [SuppressMessage("ReSharper", "InconsistentNaming")]
        private enum THidPipeChannel
        {
            Synchronous = 0,
            DebugLog = 1,
            BulkTransfers = 3,
        }

        /// <summary>
        /// Flags sit in the low four bits of report byte 1, which fits the values 1, 2, 4 and 8.
        /// Serialize sets InternalFixed on every report it builds, and HandleData drops any report
        /// without it.
        /// </summary>
        [Flags]
        public enum THidPipeFlag : byte
        {
            None                 = 0,
            InternalFixed        = 1,
            Reset                = 2, // Reset sequence
            EndOfPacket          = 4,
            Ping                 = 8,
        }

        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public enum THidPipeResult
        {
            Success = 0,
            ErrorTooLarge,
            ErrorQueueFull,
            ErrorNoMemory,
            ErrorSequence,
            ErrorCounterChangeInAck,
            ErrorResetReceived,
        }
        #region Global status

        /// <summary>
        /// Filled once in the constructor with one entry per THidPipeChannel value.
        /// </summary>
        private Dictionary<THidPipeChannel, HidPipeChannel> m_pChannels = new Dictionary<THidPipeChannel, HidPipeChannel>();

        private Thread     m_pInteractionThread;
        private bool       m_bThreadRunning;
        private UsbHidBaseDevice m_pUsbHidDevice;

        #endregion

        #region General protocol status

        /// <summary>
        /// Stop-and-wait state. m_iOwnCounter is the counter of our latest data block,
        /// m_iOtherCounter is the last counter accepted from the peer, m_pLastSent is the block
        /// still awaiting an ack (null when there is none), and m_bShouldAck marks that an ack for
        /// m_iOtherCounter is owed.
        /// </summary>
        private bool m_bShouldAck        = false;
        private byte m_iOwnCounter       = 0;
        private byte m_iOtherCounter     = 0;
        private int  m_iSendAttemps      = 0;
        private HidPipeBlock   m_pLastSent       = null;
        private HidPipeChannel m_pLastSentChannel = null;
        
        /// <summary>
        /// Serialize stamps this for every report it builds, including ack-only and reset reports,
        /// so the 100 ms resend timeout counts from the latest report of any kind.
        /// </summary>
        private long m_iLastSentAt = long.MinValue;
        private long m_iLastRecvAt = long.MinValue;

        private const int  TRANSFERS_SINCE_RESET_EQUALS_SYNCHRONIZED = 1;
        private int  m_iTransfersSinceReset = 0;

        #endregion

        private const int  USB_READ_TIMEOUT_MS = 10;
        private const long RESEND_TIMEOUT_MS   = 100;

        /// <summary>
        /// 64 bytes are 3 header bytes (CRC, counters with flags, channel with size) plus
        /// MAX_BLOCK_SIZE, which is 61 payload bytes. The 6-bit size field could express up to 63.
        /// </summary>
        private const int  HID_REPORT_SIZE = 64;
        public  const int  MAX_BLOCK_SIZE  = 61;
        private const long SYNC_TIMEOUT_MS = 50;

        private const int  MAX_CHANNELS = 4; // 0, 1, 2 and 3

        private List<byte> m_pLogDataRecv = new List<byte>();

        /// <summary>
        /// After 20 resends of one block without an ack, PopulateReport gives up and schedules a
        /// reset. At more than 100 ms per resend, this takes at least about two seconds.
        /// </summary>
        private const int  SEND_ATTEMPTS_BEFORE_RESET = 20;
        private const int SEND_CHALLENGE_INTERVAL_MS = 5000;

        private int m_iNumBlocksReceived = 0;
        private int m_iNumBlocksSent     = 0;

        /// <summary>
        /// Raised with the channel of the offending block when ProcessBlock finds a counter
        /// mismatch that forces a reset.
        /// </summary>
        public event Action<HidPipeChannel, THidPipeResult> ErrorCallback = delegate {};
        public event Action<HidPipeChannel> AckReceived = delegate {};

        private bool m_bSynchronizedCalled = false;
        /// <summary>
        /// Raised by Start with true, and by ThreadFunc with false when the thread ends on an
        /// exception.
        /// </summary>
        public event Action<UsbHidBaseDevice, bool> Synchronized = delegate {};
        private bool m_bSynchronized = false;

        /// <summary>
        /// Set by Reset(true). PopulateReport then sends a 0,0 reset report ahead of anything else
        /// and clears the flag.
        /// </summary>
        private bool m_bResetScheduled = false;

        private bool m_bResetLastWasTimeout = false;

        /// <summary>
        /// Returns to counter state 0,0 and forgets the in-flight block, but queued channel data is
        /// kept. With schedule_reset true, the next report PopulateReport builds is a reset that
        /// tells the peer to do the same. ProcessBlock passes false when the peer started the
        /// reset, so no reset is sent back in reply.
        /// </summary>
        public void Reset(bool schedule_reset = true)
        {
            m_iTransfersSinceReset = 0;

            m_iOwnCounter = 0;
            m_iOtherCounter = 0;
            m_iSendAttemps  = 0;

            m_bShouldAck = false;

            m_iNumBlocksReceived = 0;
            m_iNumBlocksSent     = 0;

            m_pLastSent     = null;

            m_iLastSentAt = Minenex.Tools.Timing.Start();
            m_bResetScheduled = schedule_reset;
        }

        /// <summary>
        /// Creates channels 0, 1 and 3. The Reset() call at the end schedules a reset, so the first
        /// report the thread sends is a reset.
        /// </summary>
        public HidPipe(UsbHidBaseDevice pDevice)
        {
            m_pUsbHidDevice = pDevice;

            foreach(THidPipeChannel eChannel in Enum.GetValues(typeof(THidPipeChannel)))
            {
                m_pChannels[eChannel] = new HidPipeChannel((byte)eChannel);
                m_pChannels[eChannel].DataReceived += Channel_DataRecv;
                m_pChannels[eChannel].ErrorCallback += Channel_Error;
            }

            m_bSynchronized = false;
            Reset();
        }

        public void Start()
        {
            // From here on, we can TrySend() on another thread and the thread will read for us

            m_bThreadRunning = true;
            // As a background thread, it does not keep the process alive if Stop is never called.
            m_pInteractionThread = new Thread(ThreadFunc);
            m_pInteractionThread.IsBackground = true;
            m_pInteractionThread.Priority = ThreadPriority.BelowNormal;
            m_pInteractionThread.Name = "Control panel (v2) USB interaction thread";
            m_pInteractionThread.Start();

            // The link is reported as synchronized as soon as the thread starts, before any reset
            // exchange with the device has completed.
            m_bSynchronized = true;
            Synchronized?.Invoke(m_pUsbHidDevice, m_bSynchronized);
        }

        /// <summary>
        /// Join returns once the loop sees m_bThreadRunning false, which can take a read timeout
        /// plus a blocking Send of up to 500 ms. Stop expects Start to have run first. The channel
        /// queues are then cleared, so blocks not yet sent are discarded.
        /// </summary>
        public void Stop()
        {
            m_bThreadRunning = false;
            m_pInteractionThread.Join();
            foreach (THidPipeChannel eChannel in Enum.GetValues(typeof(THidPipeChannel)))
            {
                if(m_pChannels[eChannel] != null) m_pChannels[eChannel].Reset();
            }
        }
        
        /// <summary>
        /// Builds one 64-byte report from the current counters and always returns true. A null
        /// channel gives channel 0, and a null block gives an empty report that acts as an ack, or
        /// as a reset when the counters are 0,0. Example: own 2, other 1, channel 3 and a 10-byte
        /// block flagged EndOfPacket give byte 1 = 0x80|0x10|0x05 = 0x95 and byte 2 = 0xC0|0x0A =
        /// 0xCA.
        /// </summary>
        private bool Serialize(HidPipeChannel pChannel, HidPipeBlock pBlock, out byte[] pBuffer)
        {
            // Combine info from channel and block
            var eFlags = THidPipeFlag.InternalFixed;
            if(pBlock != null) eFlags |= pBlock.Flags;
            
            var iChannel = (byte)0;
            if(pChannel != null) iChannel = pChannel.Channel;

            // Serialize
            pBuffer = new byte[HID_REPORT_SIZE];

            pBuffer[1] = (byte)((m_iOwnCounter << 6) | (m_iOtherCounter << 4) | (byte)eFlags);
            pBuffer[2] = (byte)((iChannel << 6) | ((pBlock != null) ? pBlock.Size : 0));
            if (pBlock != null && pBlock.Data != null)
            {
                Array.Copy(pBlock.Data, 0, pBuffer, 3, pBlock.Size);
            }
            var iBytesToCrc = 3 + ((pBlock != null) ? pBlock.Size : 0);
            // The CRC goes in byte 0 and is computed with offset 1 and length 2 + size, covering
            // the header bytes and the payload. HandleData recomputes it with the same arguments.
            pBuffer[0] = Minenex.Tools.Algorithms.CRC8.DallasMaxim.Checksum(pBuffer, 1, iBytesToCrc - 1);

            m_iLastSentAt = Minenex.Tools.Timing.Start();
            return true;
        }

        /// <summary>
        /// Applies one accepted report in two steps. First the peer's own counter (their data) is
        /// checked against m_iOtherCounter, then their other counter (their ack of our data) is
        /// checked against m_iOwnCounter. Any mismatch that is not a duplicate or a lost ack leads
        /// to a reset.
        /// </summary>
        public void ProcessBlock(HidPipeChannel pChannel, InternalBlock pBlock)
        {
            m_iLastRecvAt = Minenex.Tools.Timing.Start();

            // Both counters at 0 mean a reset from the peer. This side resets without scheduling
            // its own reset, so both sides end at 0,0 with no further reset report.
            if (pBlock.OwnCounter == 0 && pBlock.OtherCounter == 0)
            {
                Reset(false);
                Console.WriteLine("<--------- Received RESET 0,0");
            }
            else
            {
                // Analyze own -> their (data)
                if (pBlock.Data.Size > 0)
                {
                    // Maybe an ACK?
                    if (pBlock.OwnCounter == m_iOtherCounter)
                    {
                        // Ack for data we already have received
                        m_bShouldAck = true;
                    }
                    // Proper sequence?
                    else if (pBlock.OwnCounter == GetNextCounterValue(TCounterType.Other))
                    {
                        // Proper sequence -> send ACK and deliver
                        m_iNumBlocksReceived++;

                        // Example: with m_iOtherCounter at 3, a block with own counter 1 is the
                        // next one (3 wraps to 1), so it is delivered and acked. A repeat of
                        // counter 3 means our ack was lost, so it is acked again but not delivered
                        // twice.
                        m_bShouldAck = true;       // We need to ack this block
                        m_iOtherCounter = pBlock.OwnCounter; // And update their counter to the one received
                        pChannel.AddReceivedData(pBlock.Data);
                    }
                    else
                    {
                        // Error, no sequential
                        ErrorCallback?.Invoke(pChannel, THidPipeResult.ErrorSequence);
                        Console.WriteLine($"--------- {pChannel.Channel} RESET: Sequence error: Data. Block Own {pBlock.OwnCounter}, my Other {m_iOtherCounter}");
                        // Reset() schedules a reset report. Returning here skips the ack check
                        // below, because the counters have just been zeroed.
                        Reset();
                        return;
                    }
                }
                else
                {
                    // No data, the counter must be equal to ours or error
                    if (pBlock.OwnCounter == m_iOtherCounter)
                    {
                        // Ok, no data
                    }
                    else
                    {
                        // An empty report carries no new data, so its own counter must repeat the
                        // last one accepted. Any other value means the two sides disagree on the
                        // sequence.
                        ErrorCallback?.Invoke(pChannel, THidPipeResult.ErrorCounterChangeInAck);
                        Console.WriteLine($"--------- {pChannel.Channel} RESET: Ack counter change: Block Own {pBlock.OwnCounter}, my Other {m_iOtherCounter}");
                        Reset();
                        return;
                    }
                }

                // Analyze other -> their
                if (pBlock.OtherCounter == m_iOwnCounter)
                {
                    // Ack for block we already have received by them
                    if (m_pLastSent != null)
                    {
                        // Their ack matches our latest counter, so the in-flight block is done.
                        // Clearing m_pLastSent lets PopulateReport dequeue the next block. When no
                        // block is in flight, no event is raised.
                        AckReceived?.Invoke(pChannel);
                        m_pLastSent = null;
                    }
                }
                else if (pBlock.OtherCounter == GetPreviousCounterValue(TCounterType.Own))
                {
                    // Detected out-of-sync ack, resend block
                    Console.WriteLine($"Re-sending last_sent because Block O {pBlock.OwnCounter} T {pBlock.OtherCounter}: Their == previous own {GetPreviousCounterValue(TCounterType.Own)} (Own {m_iOwnCounter} Their {m_iOtherCounter}: ({m_pLastSent})");
                    // This moves the last-send stamp as far back as a long allows, so the resend
                    // condition in IsReportPending and PopulateReport is met without waiting for
                    // RESEND_TIMEOUT_MS.
                    m_iLastSentAt = Int64.MinValue;
                }
                else
                {
                    ErrorCallback?.Invoke(pChannel, THidPipeResult.ErrorSequence);
                    Console.WriteLine($"--------- RESET: Sequence error (second). Block Other {pBlock.OtherCounter}, my Own {m_iOwnCounter}");
                    // An ack that is neither our current nor our previous counter cannot belong to
                    // the single block in flight, so the state is reset.
                    Reset();
                }
            }
        }

        /// <summary>
        /// True when a reset is scheduled, when an ack is owed, or when unacknowledged data has
        /// waited longer than RESEND_TIMEOUT_MS (100 ms).
        /// </summary>
        public bool IsReportPending()
        {
            if (m_bResetScheduled || m_bShouldAck) return true;
            else if (m_pLastSent != null && Minenex.Tools.Timing.ElapsedMilliseconds(m_iLastSentAt) > RESEND_TIMEOUT_MS)
            {
                // Resend because our data and/or ack might have been lost
                return true;
            }
            return false;
        }
        /// <summary>
        /// Picks at most one report, in fixed priority: a scheduled reset, a resend of the
        /// unacknowledged block, an ack-only report, then a new block from pChannel. It returns
        /// false with pData null when none of these applies. New data is taken only while nothing
        /// is in flight, which keeps one block outstanding at a time.
        /// </summary>
        public bool PopulateReport(HidPipeChannel pChannel, out byte[] pData)
        {
            if (m_bResetScheduled)
            {
                m_bResetScheduled = false;
                Reset(false);
                // Because Reset(false) has just zeroed the counters, Serialize with no channel and
                // no block yields an empty channel-0 report with counters 0,0. The peer's
                // ProcessBlock treats this as a reset.
                bool bOk = Serialize(null, null, out pData);
                m_pLastSent = null;
                Console.WriteLine("HidPipe device reset");
                Console.WriteLine("---------> Sending RESET 0,0");
                return bOk;
            }
            else if (m_pLastSent != null && Minenex.Tools.Timing.ElapsedMilliseconds(m_iLastSentAt) > RESEND_TIMEOUT_MS)
            {
                // Resend because our data and/or ack might have been lost
                if(++m_iSendAttemps >= SEND_ATTEMPTS_BEFORE_RESET)
                {
                    // Reset() here schedules a reset, so the next pass sends the 0,0 report. This
                    // call itself returns nothing.
                    Minenex.Tools.DebugLog.Error("Giving up sending USB data after {0} attempts", m_iSendAttemps);
                    Reset();
                    pData = null;
                    return false;
                }
                else
                {
                    m_bShouldAck = false; // An ack for m_iOtherCounter will be sent together with the resend
                    return Serialize(m_pLastSentChannel, m_pLastSent, out pData);
                }
            }
            else if (m_bShouldAck)
            {
                // -> Ack message
                m_bShouldAck = false;
                // An ack-only report carries the current m_iOtherCounter. When pChannel is null,
                // it goes out on channel 0.
                return Serialize(pChannel, null, out pData);
            }
            // 3. There is data that needs sending
            else if (m_pLastSent == null && pChannel != null && pChannel.PendingCount() > 0)
            {
                // The counter advances before Serialize reads it. For example, 3 becomes 1, and 0
                // (just after a reset) becomes 1.
                m_iOwnCounter = GetNextCounterValue(TCounterType.Own);
                m_pLastSent = pChannel.Dequeue();
                m_pLastSentChannel = pChannel;
                m_bShouldAck = false;
                m_iSendAttemps = 0;

                m_iNumBlocksSent++;
                return Serialize(pChannel, m_pLastSent, out pData);
            }
            else
            {
                pData = null;
                return false;
            }
        }
        
        /// <summary>
        /// Inverse of GetNextCounterValue over the cycle 1, 2, 3, 1. For 1 it returns 3 only after
        /// more than three blocks, because the first block after a reset has counter 1 and its
        /// predecessor is the reset value 0. Example: blocks sent with counters 1, 2, 3, 1 leave
        /// m_iNumBlocksSent at 4, so the value before 1 is 3; after only one block it is 0.
        /// </summary>
        private byte GetPreviousCounterValue(TCounterType eCounterType)
        {
            var iCounterValue = eCounterType == TCounterType.Own ? m_iOwnCounter : m_iOtherCounter;

            if(iCounterValue == 1)
            {
                // Check if that really is possible - i.e. if we have sent or received 3 so far
                if(eCounterType == TCounterType.Own)
                {
                    return m_iNumBlocksSent > 3 ? (byte)3 : (byte)0;
                }
                else
                {
                    return m_iNumBlocksReceived > 3 ? (byte)3 : (byte)0;
                }
            }
            else if(iCounterValue == 0)
            {
                return 0;
            }
            else return (byte)(iCounterValue - 1);
        }

        /// <summary>
        /// Cycles 1, 2, 3, 1 and never returns 0, which stays the reset state. From 0 it gives 1.
        /// </summary>
        private byte GetNextCounterValue(TCounterType eCounterType)
        {
            var iCounterValue = eCounterType == TCounterType.Own ? m_iOwnCounter : m_iOtherCounter;
            if(iCounterValue == 3)
            {
                // Wraparound
                return 1;
            }
            else return (byte)(iCounterValue + 1);
        }

        /// <summary>
        /// Decodes one raw report and passes it to ProcessBlock only if all checks hold: it is at
        /// least 3 bytes long, its size field fits both MAX_BLOCK_SIZE and the buffer, its CRC
        /// matches byte 0, and it carries InternalFixed. A report that fails any check is logged
        /// and dropped without touching the protocol state, so no ack is sent for it.
        /// </summary>
        private void HandleData(byte[] pData)
        {
            // Deserialize
            if (pData.Length < 3)
            {
                // Error
                DebugLog.HidPipe("HidPipe::HandleData: ERROR: Report too small", ConsoleColor.Red);
                return;
            }
            InternalBlock pBlock = new InternalBlock();
            pBlock.OwnCounter = (byte)((pData[1] & 0b1100_0000) >> 6);
            pBlock.OtherCounter = (byte)((pData[1] & 0b0011_0000) >> 4);
            pBlock.Data.Flags = (THidPipeFlag)(pData[1] & 0b0000_1111);

            pBlock.Channel = (byte)((pData[2] & 0b1100_0000) >> 6);
            pBlock.Data.Size = (byte)(pData[2] & 0b0011_1111);
            // The size field has 6 bits, so values 62 and 63 can arrive and are rejected here.
            if (pBlock.Data.Size > MAX_BLOCK_SIZE || pBlock.Data.Size > (pData.Length - 3))
            {
                // Error
                DebugLog.HidPipe("HidPipe::HandleData: ERROR: Data too long", ConsoleColor.Red);
                return;
            }
            // The payload is copied before the CRC check, but a failed check discards the whole
            // block.
            Array.Copy(pData, 3, pBlock.Data.Data, 0, pBlock.Data.Size);
            var iComputedCrc = Minenex.Tools.Algorithms.CRC8.DallasMaxim.Checksum(pData, 1, (pBlock.Data.Size + 2));
            if(iComputedCrc != pData[0])
            {
                DebugLog.HidPipe("HidPipe::HandleData: ERROR: Invalid CRC", ConsoleColor.Red);
                return;
            }
            if (!pBlock.Data.Flags.HasFlag(THidPipeFlag.InternalFixed))
            {
                DebugLog.HidPipe($"HidPipe::HandleData: ERROR: No internal fixed flag. Flags: {pBlock.Data.Flags}", ConsoleColor.Red);
                return;
            }
            if (pBlock.OwnCounter == 0)
            {
                DebugLog.HidPipe($"---> RECEIVED RESET 0,0", ConsoleColor.Yellow);
            }
            else
            {
                DebugLog.HidPipe($"---> {HexExtensions.ToHexString(pData.Take(3)).ToLower()} (Own {pBlock.OwnCounter}, Their {pBlock.OtherCounter}, ch {pBlock.Channel}, size {pBlock.Data.Size}, flags {pBlock.Data.Flags})");
            }
            
            // Channel 2 has no HidPipeChannel, so reports on it are ignored entirely, including
            // their counters.
            HidPipeChannel pChannel = GetChannel(pBlock.Channel);
            if (pChannel != null) ProcessBlock(pChannel, pBlock);
        }

        /// <summary>
        /// Handlers for the channel events subscribed in the constructor. They only write a line to
        /// the console.
        /// </summary>
        private void Channel_Error(HidPipeChannel pChannel, THidPipeResult eError)
        {
            Console.WriteLine($"Error for channel {pChannel}");
        }

        private void Channel_DataRecv(HidPipeChannel pChannel, HidPipeBlock pBlock)
        {
            Console.WriteLine($"DataReceive for channel {pChannel}");
        }

        /// <summary>
        /// Sends one report with a 500 ms timeout. A null report returns false without sending. Any
        /// non-success status becomes an exception that propagates out of ThreadFunc and ends the
        /// thread, so once data is given, true is the only normal return.
        /// </summary>
        private bool TrySendData(byte[] data)
        {
            var eResult = TUsbResult.NotConnected;
            if (data != null)
            {
                try
                {
                    // Send() is blocking, and it can take a while. We have to accept it
                    eResult = m_pUsbHidDevice.Send(data, 500);
                    
                    if(eResult != TUsbResult.Success) throw new Exception($"Status: {eResult}. Report: {data.ToHexString()}");
                }
                catch (Exception)
                {
                    throw;
                }
            }
            return eResult == TUsbResult.Success;
        }
        /// <summary>
        /// Each pass first drains incoming reports, then sends at most one report. Protocol reports
        /// (reset, resend, ack) go ahead of new data, and channels are scanned in order 0, 1, 3, so
        /// lower channels are served first. Read errors are logged and the loop continues, while an
        /// exception from sending ends it.
        /// </summary>
        private void ThreadFunc()
        {
            TUsbResult eResult;
            // Reused for every read. HandleData copies each block's payload out before the next
            // read overwrites this buffer.
            byte[] aData = new byte[HID_REPORT_SIZE];

            try
            {
                while (m_pUsbHidDevice != null && m_bThreadRunning)
                {
                    byte[] pRecvData = null;
                    // Read in a blocking way until all data has been received
                    try
                    {
                        // The loop drains every queued report and handles each one as it is read.
                        // The first read waits USB_READ_TIMEOUT_MS and later reads do not wait.
                        do
                        {
                            eResult = m_pUsbHidDevice.Recv(ref aData, pRecvData is null ? USB_READ_TIMEOUT_MS : 0);
                            if (eResult == TUsbResult.Success)
                            {
                                pRecvData = aData;
                                HandleData(pRecvData);
                            }
                        } while (eResult == TUsbResult.Success);
                    }
                    catch (Exception ex)
                    {
                        DebugLog.Warning($"Failed to read HID tunnel report: {ex.Message}");
                    }

                    // Prepare next send
                    byte[] pSendData = null;
                    bool bSuccess = false;

                    if (m_pLastSent != null && Minenex.Tools.Timing.ElapsedMilliseconds(m_iLastSentAt) > RESEND_TIMEOUT_MS)
                    {
                        bSuccess = TrySendData(pSendData);
                    }
                    // IsReportPending tests the same conditions PopulateReport serves first.
                    // PopulateReport therefore returns a reset, resend or ack report here, or
                    // nothing on the pass where the resend limit was just reached.
                    if (!bSuccess && IsReportPending())
                    {
                        // Populate with internal handlers
                        if(PopulateReport(null, out pSendData) && pSendData == null)
                        {
                            // pSendData = FALSE and NULL means there is nothing to send yet (still waiting for timeout or whatever)
                        }
                        if (pSendData != null)
                        {
                            bSuccess = TrySendData(pSendData);
                        }
                    }

                    // If not, iterate through channels to find pending data
                    if (!bSuccess)
                    {

                        // A channel with queued data can still get a protocol report from
                        // PopulateReport, or nothing, for example while a block is in flight. In
                        // that case the scan moves on to the next channel.
                        for (int iChannel = 0; iChannel < MAX_CHANNELS; iChannel++)
                        {
                            var pChannel = GetChannel(iChannel);
                            if (pChannel == null) continue;

                            if (pChannel.IsReportPending())
                            {
                                if(PopulateReport(pChannel, out pSendData) && pSendData == null)
                                {
                                    // pSendData = FALSE and NULL means there is nothing to send yet (still waiting for timeout or whatever)
                                    // If a channel is dirty (i.e. wants to write data), we will continue iterating through remaining channels to see if there is a channel
                                    // that doesn't want to send any data
                                }
                                
                                if (pSendData != null)
                                {
                                    bSuccess = TrySendData(pSendData);
                                    // Stopping at the first report sent keeps sends to one per
                                    // pass, and the read phase runs again before the next send.
                                    if (bSuccess) break;
                                }
                            }
                        }
                    }
                    // Apart from this yield, the loop is paced only by the 10 ms wait of the first
                    // read in each pass.
                    Thread.Yield();
                }
            }
            catch (Exception ex)
            {
                Minenex.Tools.DebugLog.Error("Error in HidPipe thread: {0}", ex);
                // Listeners are told the link is no longer synchronized, and the thread ends.
                Synchronized?.Invoke(m_pUsbHidDevice, false);
            }
        }

        /// <summary>
        /// Casts any int. Values with no channel, such as 2 or numbers outside 0 to 3, return null
        /// instead of throwing.
        /// </summary>
        public HidPipeChannel GetChannel(int iChannel)
        {
            return GetChannel((THidPipeChannel)iChannel);
        }

        private HidPipeChannel GetChannel(THidPipeChannel eChannel)
        {
            HidPipeChannel pChannel = null;
            m_pChannels.TryGetValue(eChannel, out pChannel);
            return pChannel;
        }
    }

    /// <summary>
    /// Send queue and receive buffer for one channel. Enqueue fills m_pPending under its lock,
    /// while the interaction thread dequeues one block at a time through PopulateReport and passes
    /// accepted blocks to AddReceivedData.
    /// </summary>
    public class HidPipeChannel
    {
        byte m_iChannel;
        Queue<HidPipe.HidPipeBlock> m_pPending;
        bool m_bIsDirty;
        List<byte> m_pReceivedData = new List<byte>();

        private enum TChannelCounterType
        {
            Own = 0,
            Other = 1,
        }

        public enum TChannelFlagMode
        {
            /// <summary>
            /// No flags at all. User just don't care!
            /// </summary>
            None = 0,
            /// <summary>
            /// All blocks. All blocks will get the flags passed
            /// </summary>
            AllBlocks,
            /// <summary>
            /// Last block. Last block will get the flags passed, all the rest nothing
            /// </summary>
            LastBlock
        }

        internal HidPipeChannel(byte iChannel)
        {
            m_iChannel = iChannel;
            m_pPending = new Queue<HidPipe.HidPipeBlock>();
            Reset();
        }

        public byte Channel => m_iChannel;

        /// <summary>
        /// Clears only the send queue. Partly received data in m_pReceivedData is kept.
        /// </summary>
        public void Reset()
        {
            lock (m_pPending)
            {
                if(m_pPending.Count() > 0)
                {
                    Minenex.Tools.DebugLog.Error($"Discarding pending {m_pPending.Count()} blocks when resetting channel");
                }
                m_pPending.Clear();
            }
        }
        
        /// <summary>
        /// Splits pData into blocks of at most 61 bytes; for example, 130 bytes become blocks of
        /// 61, 61 and 8. With AllBlocks every block gets eFlags, and with AllBlocks or LastBlock
        /// the final block gets eFlags plus EndOfPacket, which AddReceivedData waits for to
        /// complete a message. With None, no block carries flags. An empty array queues nothing and
        /// returns ErrorTooLarge.
        /// </summary>
        public HidPipe.THidPipeResult Enqueue(byte[] pData, HidPipe.THidPipeFlag eFlags = HidPipe.THidPipeFlag.None, TChannelFlagMode eFlagMode = TChannelFlagMode.LastBlock)
        {
            if (pData.Length == 0)
            {
                return HidPipe.THidPipeResult.ErrorTooLarge;
            }
            // Holding the lock for the whole loop keeps the blocks of one message adjacent in the
            // queue, even when another thread enqueues at the same time.
            lock (m_pPending)
            {
                HidPipe.HidPipeBlock pBlock = null;
                for (int i = 0; i < pData.Length;)
                {
                    pBlock = new HidPipe.HidPipeBlock();
                    pBlock.Size = (byte)Math.Min(pData.Length - i, HidPipe.MAX_BLOCK_SIZE);
                    Array.Copy(pData, i, pBlock.Data, 0, pBlock.Size);
                    pBlock.Flags = (eFlagMode == TChannelFlagMode.AllBlocks) ? eFlags : HidPipe.THidPipeFlag.None;
                    m_pPending.Enqueue(pBlock);
                    i += pBlock.Size;
                }
                if (eFlagMode == TChannelFlagMode.None)
                    pBlock.Flags = HidPipe.THidPipeFlag.None;
                else
                    pBlock.Flags = eFlags | HidPipe.THidPipeFlag.EndOfPacket;
            }

            return HidPipe.THidPipeResult.Success;
        }

        /// <summary>
        /// This is read under the lock, because Enqueue may run on another thread.
        /// </summary>
        public int PendingCount()
        {
            lock (m_pPending) return m_pPending.Count;
        }

        public HidPipe.HidPipeBlock Dequeue()
        {
            // Queue.Dequeue throws on an empty queue. PopulateReport checks PendingCount before
            // calling this.
            lock (m_pPending) return m_pPending.Dequeue();
        }

        public bool IsReportPending()
        {
            if (PendingCount() > 0)
            {
                return true;
            }

            return false;
        }

        public override string ToString()
        {
            return ($"HidPipeChannel {m_iChannel} {{ pending count: {PendingCount()} }}");
        }

        public event Action<HidPipeChannel, HidPipe.HidPipeBlock> DataReceived = delegate { };

        public event Action<HidPipeChannel, List<byte>> CompleteDataReceived = delegate { };

        public event Action<HidPipeChannel> AckReceived = delegate { };

        public event Action<HidPipeChannel, HidPipe.THidPipeResult> ErrorCallback = delegate { };

        /// <summary>
        /// Appends the block's first Size bytes to the channel buffer. When the block is flagged
        /// EndOfPacket, it hands a copy of everything gathered so far to CompleteDataReceived and
        /// empties the buffer, so blocks without the flag are held until a later block completes
        /// the message.
        /// </summary>
        public void AddReceivedData(HidPipe.HidPipeBlock pBlock)
        {
            var pBlockData = pBlock.Data.Slice(0, pBlock.Size);
            lock (m_pReceivedData)
            {
                m_pReceivedData.AddRange(pBlockData);
            }

            if (pBlock.Flags.HasFlag(HidPipe.THidPipeFlag.EndOfPacket))
            {
                if (m_pReceivedData != null)
                {
                    // A copy is passed so listeners keep their list after the buffer is cleared
                    // for the next message.
                    List<byte> pData = new List<byte>(m_pReceivedData);
                    m_pReceivedData.Clear();
                    CompleteDataReceived?.Invoke(this, pData);
                }
            }
        }
    }
}
