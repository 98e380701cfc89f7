using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Minenex.Tools.Algorithms;
using UsbHid;
using Wasabi;
using Xunit;

namespace Proofs.Tests.Wasabi
{
    /// <summary>
    /// The device side of a HidPipe link over a UsbHidSimulator: it records the reports the host
    /// sends and hands the host one queued burst of reports per read pass (the first on the pass's
    /// waiting read, the rest on the reads that follow it).
    /// </summary>
    sealed class HidPipeDevice
    {
        public readonly UsbHidSimulator Device = new UsbHidSimulator(0x249E, 0x105, 0x104);    // a Gari running its application (HID pipe usage)
        private readonly BlockingCollection<byte[][]> m_pToHost = new BlockingCollection<byte[][]>();
        private readonly Queue<byte[]> m_pBurst = new Queue<byte[]>();      // read on the host's pipe thread only
        private readonly BlockingCollection<byte[]> m_pFromHost = new BlockingCollection<byte[]>();

        public HidPipeDevice()
        {
            Device.OnSend += (byte[] data, int timeoutMs) => { m_pFromHost.Add((byte[])data.Clone()); return TUsbResult.Success; };
            Device.OnRecv += (out byte[] data, int timeoutMs) =>
            {
                if (timeoutMs > 0 && m_pToHost.TryTake(out var burst, timeoutMs))
                    foreach (var report in burst) m_pBurst.Enqueue(report);
                return m_pBurst.TryDequeue(out data) ? TUsbResult.Success : TUsbResult.Empty;
            };
        }

        public void Send(params byte[][] reports) => m_pToHost.Add(reports);

        /// <summary>
        /// The host's next report, skipping repeats (resends) of <paramref name="previous"/>.
        /// </summary>
        public byte[] Next(byte[] previous = null)
        {
            byte[] report;
            do Assert.True(m_pFromHost.TryTake(out report, 3000), "no report from the host");
            while (previous != null && report.SequenceEqual(previous));
            return report;
        }

        public static byte[] Report(int own, int other, HidPipe.THidPipeFlag flags, int channel, byte[] payload)
        {
            var report = new byte[64];
            report[1] = (byte)((own << 6) | (other << 4) | (int)flags);
            report[2] = (byte)((channel << 6) | payload.Length);
            payload.CopyTo(report, 3);
            report[0] = CRC8.DallasMaxim.Checksum(report, 1, 2 + payload.Length);
            return report;
        }

        /// <summary>
        /// Checks a host report's header, size byte, payload and CRC byte.
        /// </summary>
        public static void AssertReport(byte[] report, int header, int channel, byte[] payload)
        {
            Assert.Equal((byte)header, report[1]);
            Assert.Equal((byte)((channel << 6) | payload.Length), report[2]);
            Assert.Equal(payload, report.Skip(3).Take(payload.Length).ToArray());
            Assert.Equal(CRC8.DallasMaxim.Checksum(report, 1, 2 + payload.Length), report[0]);
        }
    }
}
