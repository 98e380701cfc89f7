/*
 * Runs the host side of the HID pipe against a simulated device and checks the 64-byte reports the
 * host writes. Byte 0 holds a CRC-8 over the header, the size byte and the payload. The header
 * holds the own counter in bits 6-7, the other side's counter in bits 4-5 and the flags below. The
 * size byte holds the channel in bits 6-7 and the payload length. Data blocks count 1, 2, 3, 1,
 * with 0 used by the reset that opens each link. Every test stops the pipe in finally, so its
 * thread ends even when an assertion fails.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using UsbHid;
using Wasabi;
using Xunit;
using F = Wasabi.HidPipe.THidPipeFlag;

namespace Proofs.Tests.Wasabi
{
    public class HidPipeTests
    {
        /// <summary>
        /// Empty payload for resets and acks.
        /// </summary>
        private static readonly byte[] NONE = new byte[0];

        [Fact]
        public void HostData_GoesOutAfterAReset_In61ByteBlocks_WithCountersCrcAndResendUntilAcked()
        {
            var dev = new HidPipeDevice();
            var pipe = new HidPipe(dev.Device);
            pipe.Start();
            try
            {
                // 200 bytes need four blocks, because a 64-byte report leaves 61 bytes after the
                // CRC, header and size bytes: 61 + 61 + 61 + 17 = 200.
                var data = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
                Assert.Equal(HidPipe.THidPipeResult.Success, pipe.GetChannel(0).Enqueue(data));

                var report = dev.Next();
                // Header 0x01 with both counters zero is the host's reset, sent before any data.
                HidPipeDevice.AssertReport(report, 0x01, 0, NONE);     // reset 0,0

                // 61 + 61 + 61 + 17 bytes; the own counter runs 1, 2, 3, 1; the last block ends the packet
                int[] sizes = { 61, 61, 61, 17 }, owns = { 1, 2, 3, 1 };
                for (int k = 0, offset = 0; k < 4; offset += sizes[k], k++)
                {
                    // Passing the previous report skips its resends, so the next data block is
                    // read.
                    report = dev.Next(report);
                    var flags = k == 3 ? F.InternalFixed | F.EndOfPacket : F.InternalFixed;
                    HidPipeDevice.AssertReport(report, (owns[k] << 6) | (int)flags, 0, data.Skip(offset).Take(sizes[k]).ToArray());

                    if (k == 0)
                    {
                        // Not acked: the same report again after the resend timeout
                        var pWatch = Stopwatch.StartNew();
                        // Without a previous report, Next returns the resend itself, which must
                        // match the first copy byte for byte.
                        Assert.Equal(report, dev.Next());
                        Assert.True(pWatch.ElapsedMilliseconds >= 50, $"resent after {pWatch.ElapsedMilliseconds} ms");
                    }
                    // The ack carries own counter 0 and, in the other counter, the number of the
                    // block it acknowledges.
                    dev.Send(HidPipeDevice.Report(0, owns[k], F.InternalFixed, 0, NONE));
                }

                // A block on the bulk channel is resent on that channel
                pipe.GetChannel(3).Enqueue(new byte[] { 7 });
                report = dev.Next(report);
                // Blocks 1, 2, 3, 1 are acked, so this block is number 2.
                HidPipeDevice.AssertReport(report, (2 << 6) | (int)(F.InternalFixed | F.EndOfPacket), 3, new byte[] { 7 });
                Assert.Equal(report, dev.Next());
            }
            finally
            {
                pipe.Stop();
            }
        }

        [Fact]
        public void SendAttempts_CountPerBlock_SoTwentyOnceResentBlocksCauseNoReset()
        {
            var dev = new HidPipeDevice();
            var pipe = new HidPipe(dev.Device);
            // All 21 packets are queued before Start, so the blocks follow one another with no
            // pause between them.
            for (int i = 0; i < 21; i++)
                pipe.GetChannel(0).Enqueue(new[] { (byte)i });
            pipe.Start();
            try
            {
                var report = dev.Next();
                HidPipeDevice.AssertReport(report, 0x01, 0, NONE);
                // own % 3 + 1 cycles the expected counter 1, 2, 3, 1, ...
                for (int i = 0, own = 1; i < 21; i++, own = own % 3 + 1)
                {
                    report = dev.Next(report);
                    HidPipeDevice.AssertReport(report, (own << 6) | (int)(F.InternalFixed | F.EndOfPacket), 0, new[] { (byte)i });
                    // Each block is resent once before its ack. After 21 blocks the pipe must
                    // still send data rather than a reset, so send attempts must not add up across
                    // blocks.
                    Assert.Equal(report, dev.Next());       // resent once, then acked
                    dev.Send(HidPipeDevice.Report(0, own, F.InternalFixed, 0, NONE));
                }
            }
            finally
            {
                pipe.Stop();
            }
        }

        [Fact]
        public void DeviceData_IsAckedAndDeliveredWholeOnItsChannel_BadCrcDropped_RepeatNotDeliveredTwice()
        {
            var dev = new HidPipeDevice();
            var pipe = new HidPipe(dev.Device);
            var got = new BlockingCollection<(int, List<byte>)>();
            // Handlers are hooked on channels 1 and 3 only, the channels the device sends on
            // below.
            pipe.GetChannel(1).CompleteDataReceived += (c, d) => got.Add((c.Channel, d));
            pipe.GetChannel(3).CompleteDataReceived += (c, d) => got.Add((c.Channel, d));
            pipe.Start();
            try
            {
                var payload = Enumerable.Range(0, 70).Select(i => (byte)(i + 100)).ToArray();
                var first = payload.Take(61).ToArray();
                var rest = payload.Skip(61).ToArray();

                HidPipeDevice.AssertReport(dev.Next(), 0x01, 0, NONE);     // host reset
                dev.Send(HidPipeDevice.Report(0, 0, F.InternalFixed, 0, NONE));     // device reset
                // First block of a 70-byte packet on channel 3, without EndOfPacket.
                dev.Send(HidPipeDevice.Report(1, 0, F.InternalFixed, 3, first));
                var ack = dev.Next();
                // Ack with other counter 1 and own counter 0.
                HidPipeDevice.AssertReport(ack, (1 << 4) | 1, 0, NONE);
                // Nothing is delivered until the packet's last block arrives.
                Assert.Empty(got);

                var bad = HidPipeDevice.Report(2, 0, F.InternalFixed | F.EndOfPacket, 3, rest);
                // The payload is corrupted after the CRC was computed, so the host must drop this
                // block without acking it.
                bad[3] ^= 0xFF;
                dev.Send(bad);
                var last = HidPipeDevice.Report(2, 0, F.InternalFixed | F.EndOfPacket, 3, rest);
                dev.Send(last);
                // Skipping resends of the previous ack leaves the ack for block 2, which came from
                // the intact copy.
                ack = dev.Next(ack);
                HidPipeDevice.AssertReport(ack, (2 << 4) | 1, 0, NONE);
                Assert.True(got.TryTake(out var packet, 3000));
                Assert.Equal(3, packet.Item1);
                // Both blocks arrive joined in order, 61 + 9 = 70 bytes.
                Assert.Equal(payload, packet.Item2);

                // The ack was lost: the device repeats the block, which is acked again but not delivered again
                dev.Send(last);
                // The repeated block gets an identical ack, so Next is called without a previous
                // report.
                ack = dev.Next();
                HidPipeDevice.AssertReport(ack, (2 << 4) | 1, 0, NONE);

                // The device restarts: its reset and its first block come in one burst, and both are handled
                dev.Send(HidPipeDevice.Report(0, 0, F.InternalFixed, 0, NONE), HidPipeDevice.Report(1, 0, F.InternalFixed | F.EndOfPacket, 1, Encoding.ASCII.GetBytes("dbg")));
                // The device reset restarts its counter, so its new block 1 is acked with other
                // counter 1.
                HidPipeDevice.AssertReport(dev.Next(ack), (1 << 4) | 1, 0, NONE);
                Assert.True(got.TryTake(out packet, 3000));
                Assert.Equal((1, "dbg"), (packet.Item1, Encoding.ASCII.GetString(packet.Item2.ToArray())));
                // The repeated block from before was never delivered a second time.
                Assert.Empty(got);
            }
            finally
            {
                pipe.Stop();
            }
        }

        [Fact]
        public void SequenceError_ResetsThePipe_SoTheNextDataFollowsANewReset()
        {
            var dev = new HidPipeDevice();
            var pipe = new HidPipe(dev.Device);
            var errors = new BlockingCollection<HidPipe.THidPipeResult>();
            pipe.ErrorCallback += (c, e) => errors.Add(e);
            pipe.Start();
            try
            {
                pipe.GetChannel(0).Enqueue(Encoding.ASCII.GetBytes("hi"));
                var report = dev.Next();
                HidPipeDevice.AssertReport(report, 0x01, 0, NONE);
                report = dev.Next(report);
                // Own counter 1, flags 0x05, channel 0, two payload bytes.
                HidPipeDevice.AssertReport(report, 0x40 | 0x05, 0, Encoding.ASCII.GetBytes("hi"));
                dev.Send(HidPipeDevice.Report(0, 1, F.InternalFixed, 0, NONE));

                // The device skips its block 1
                dev.Send(HidPipeDevice.Report(2, 1, F.InternalFixed | F.EndOfPacket, 0, Encoding.ASCII.GetBytes("x")));
                Assert.True(errors.TryTake(out var error, 3000));
                Assert.Equal(HidPipe.THidPipeResult.ErrorSequence, error);

                // The reset goes out at once, with no data queued
                var reset = dev.Next(report);
                HidPipeDevice.AssertReport(reset, 0x01, 0, NONE);
                pipe.GetChannel(0).Enqueue(Encoding.ASCII.GetBytes("yo"));
                // After the new reset the host's block counter starts again at 1.
                HidPipeDevice.AssertReport(dev.Next(reset), 0x40 | 0x05, 0, Encoding.ASCII.GetBytes("yo"));
            }
            finally
            {
                pipe.Stop();
            }
        }

        [Fact]
        public void FailedSend_EndsThePipeThread_AndReportsTheLinkLost()
        {
            // The simulator has no send handler attached here.
            var pipe = new HidPipe(new UsbHidSimulator(0x249E, 0x105, 0x104));     // no device side: every send fails
            var lost = new ManualResetEventSlim();
            // The event's second argument false marks the link as lost.
            pipe.Synchronized += (d, synchronized) => { if (!synchronized) lost.Set(); };
            pipe.GetChannel(0).Enqueue(new byte[] { 1 });
            pipe.Start();
            Assert.True(lost.Wait(3000));
            pipe.Stop();
        }
    }
}
