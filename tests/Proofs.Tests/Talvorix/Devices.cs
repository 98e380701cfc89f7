using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Ionic.Crc;
using Talvorix;
using UsbHid;

namespace Proofs.Tests.Talvorix
{
    /// <summary>Device side of the control panel: a small file system answering the "fs" text commands</summary>
    public abstract class FsDevice : TalvorixSimulator
    {
        public readonly HashSet<string> Dirs = new HashSet<string>();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>Files whose checksum the device reports wrongly</summary>
        public readonly HashSet<string> BadChecksum = new HashSet<string>();
        private string m_sOpen;
        private List<byte> m_pOpenData;

        protected FsDevice(UsbHidSimulator pSimulator) : base(pSimulator) { }

        public static byte[] Crc32(byte[] pData)
        {
            return BitConverter.GetBytes(new CRC32().GetCrc32(new MemoryStream(pData)));
        }

        /// <summary>Answers one command; a single 0 byte is a failure, 1 a success</summary>
        protected byte[] Handle(byte[] pCommand)
        {
            var sCommand = Encoding.UTF8.GetString(pCommand);
            var sArg = sCommand.Length > 9 ? sCommand.Substring(sCommand.IndexOf(' ', 3) + 1) : "";
            byte[] pFile;
            if (sCommand.StartsWith("fs data "))
                m_pOpenData.AddRange(pCommand.Skip(8));
            else if (sCommand.StartsWith("fs mkdir "))
            {
                if (sArg.StartsWith("bad"))
                    return new byte[] { 0 };
                Dirs.Add(sArg);
            }
            else if (sCommand.StartsWith("fs write "))
            {
                m_sOpen = sArg;
                m_pOpenData = new List<byte>();
            }
            else if (sCommand == "fs eof")
                Files[m_sOpen] = m_pOpenData.ToArray();
            else if (sCommand.StartsWith("fs checksum "))
                return !Files.TryGetValue(sArg, out pFile) ? new byte[] { 0 } : BadChecksum.Contains(sArg) ? new byte[4] : Crc32(pFile);
            else if (sCommand.StartsWith("fs read "))
                return Files.TryGetValue(sArg, out pFile) ? pFile : new byte[] { 0 };
            else
                return new byte[] { 0 };
            return new byte[] { 1 };
        }

        public abstract void Log(byte[] pData);

        protected static TUsbResult Idle(out byte[] pData, int iTimeoutMs)
        {
            Thread.Sleep(Math.Min(iTimeoutMs, 1));
            pData = null;
            return TUsbResult.Empty;
        }
    }

    /// <summary>Device side of the HID tunnel (usage 0x103): CRC-8 byte, counters, channels, 61-byte blocks</summary>
    public sealed class TunnelDevice : FsDevice
    {
        private class Channel
        {
            public byte Own, Other;
            public bool ShouldAck;
            public byte[] LastSent;
            public Queue<byte[]> Pending = new Queue<byte[]>();
            public List<byte> Received = new List<byte>();
        }

        private readonly Channel[] m_pChannels = { new Channel(), new Channel(), new Channel(), new Channel() };

        public TunnelDevice(UsbHidSimulator pSimulator) : base(pSimulator) { }

        private void Enqueue(int iChannel, byte[] pData)
        {
            for (int i = 0; i < pData.Length; i += 61)
            {
                var pBlock = new byte[64];
                int iSize = Math.Min(61, pData.Length - i);
                pBlock[1] = (byte)(1 | (i + iSize == pData.Length ? 4 : 0)); // InternalFixed, EndOfPacket
                pBlock[2] = (byte)((iChannel << 6) | iSize);
                Array.Copy(pData, i, pBlock, 3, iSize);
                m_pChannels[iChannel].Pending.Enqueue(pBlock);
            }
        }

        public override void Log(byte[] pData)
        {
            lock (this) Enqueue(1, pData);
        }

        /// <summary>Every log block was sent and acknowledged, so the host has handled it</summary>
        public bool LogDelivered
        {
            get { lock (this) return m_pChannels[1].Pending.Count == 0 && m_pChannels[1].LastSent == null; }
        }

        protected override TUsbResult DataRecv(byte[] pData, int iTimeoutMs)
        {
            lock (this)
            {
                var pChannel = m_pChannels[pData[2] >> 6];
                byte iOwn = (byte)(pData[1] >> 6), iOther = (byte)((pData[1] >> 4) & 3);
                int iSize = pData[2] & 0x3F;
                if (iSize > 0)
                {
                    pChannel.ShouldAck = true;
                    if (iOwn != pChannel.Other)
                    {
                        pChannel.Other = iOwn;
                        pChannel.Received.AddRange(pData.Skip(3).Take(iSize));
                        if ((pData[1] & 4) != 0)
                        {
                            Enqueue(0, Handle(pChannel.Received.ToArray()));
                            pChannel.Received.Clear();
                        }
                    }
                }
                if (iOther == pChannel.Own)
                    pChannel.LastSent = null;
                return TUsbResult.Success;
            }
        }

        /// <summary>One report per poll: the host keeps only the last report of those read at once</summary>
        protected override TUsbResult DataSend(out byte[] pData, int iTimeoutMs)
        {
            lock (this)
            {
                for (int i = 0; iTimeoutMs > 0 && i < m_pChannels.Length; i++)
                {
                    var pChannel = m_pChannels[i];
                    byte[] pBlock = null;
                    if (pChannel.LastSent == null && pChannel.Pending.Count > 0)
                    {
                        pChannel.Own = (byte)(pChannel.Own == 3 ? 1 : pChannel.Own + 1);
                        pBlock = pChannel.LastSent = pChannel.Pending.Dequeue();
                    }
                    else if (pChannel.ShouldAck)
                        pBlock = new byte[64];
                    if (pBlock == null)
                        continue;
                    pChannel.ShouldAck = false;
                    pData = (byte[])pBlock.Clone();
                    pData[1] |= (byte)((pChannel.Own << 6) | (pChannel.Other << 4) | 1);
                    pData[2] |= (byte)(i << 6);
                    pData[0] = Minenex.Tools.Algorithms.CRC8.DallasMaxim.Checksum(pData, 1, (pData[2] & 0x3F) + 2);
                    return TUsbResult.Success;
                }
            }
            return Idle(out pData, iTimeoutMs);
        }
    }

    /// <summary>Device side of the legacy transport (usage 0x102): header byte with length, bit 6 control panel data, bit 7 more</summary>
    public sealed class LegacyDevice : FsDevice
    {
        private readonly Queue<byte[]> m_pReports = new Queue<byte[]>();
        private readonly List<byte> m_pReceived = new List<byte>();

        public LegacyDevice(UsbHidSimulator pSimulator) : base(pSimulator) { }

        private void Enqueue(byte[] pData, bool bSync)
        {
            for (int i = 0; i < pData.Length; i += 63)
            {
                var pReport = new byte[64];
                int iSize = Math.Min(63, pData.Length - i);
                pReport[0] = (byte)(iSize | (bSync ? 0x40 : 0) | (i + iSize < pData.Length ? 0x80 : 0));
                Array.Copy(pData, i, pReport, 1, iSize);
                m_pReports.Enqueue(pReport);
            }
        }

        public override void Log(byte[] pData)
        {
            lock (this) Enqueue(pData, false);
        }

        protected override TUsbResult DataRecv(byte[] pData, int iTimeoutMs)
        {
            lock (this)
            {
                int iSize = pData[0] & 0x3F;
                m_pReceived.AddRange(pData.Skip(1).Take(iSize));
                if (iSize > 0 && (pData[0] & 0x80) == 0)
                {
                    Enqueue(Handle(m_pReceived.ToArray()), true);
                    m_pReceived.Clear();
                }
                return TUsbResult.Success;
            }
        }

        protected override TUsbResult DataSend(out byte[] pData, int iTimeoutMs)
        {
            lock (this)
            {
                if (m_pReports.Count > 0)
                {
                    pData = m_pReports.Dequeue();
                    return TUsbResult.Success;
                }
            }
            return Idle(out pData, iTimeoutMs);
        }
    }

    /// <summary>Device side of the bootloader (usage 0x200): the page format described on TalvorixBootloader; a page's signature must be the SHA-256 of its bytes</summary>
    public sealed class BootloaderDevice : TalvorixSimulator
    {
        public readonly Dictionary<uint, byte[]> Flash = new Dictionary<uint, byte[]>();
        private byte[] m_pHeader;
        private readonly List<byte> m_pPage = new List<byte>();
        private byte[] m_pReply;

        public BootloaderDevice(UsbHidSimulator pSimulator) : base(pSimulator) { }

        protected override TUsbResult DataRecv(byte[] pData, int iTimeoutMs)
        {
            if (m_pHeader == null)
            {
                m_pHeader = pData;
                return TUsbResult.Success;
            }
            m_pPage.AddRange(pData);
            if (m_pPage.Count < TalvorixBootloader.PAGE_SIZE)
                return TUsbResult.Success;
            var pPage = m_pPage.ToArray();
            bool bCrc = BitConverter.ToUInt32(m_pHeader, 6) == BitConverter.ToUInt32(FsDevice.Crc32(pPage), 0);
            bool bSignature = SHA256.HashData(pPage).SequenceEqual(m_pHeader.Skip(10).Take(32));
            if (m_pHeader[0] == TalvorixBootloader.COMMAND_WRITE_PAGE && bCrc && bSignature)
                Flash[BitConverter.ToUInt32(m_pHeader, 2)] = pPage;
            m_pReply = new byte[64];
            m_pReply[0] = (byte)(!bCrc ? 1 : !bSignature ? 3 : 0);
            m_pHeader = null;
            m_pPage.Clear();
            return TUsbResult.Success;
        }

        protected override TUsbResult DataSend(out byte[] pData, int iTimeoutMs)
        {
            pData = m_pReply;
            m_pReply = null;
            return pData == null ? TUsbResult.Empty : TUsbResult.Success;
        }
    }
}
