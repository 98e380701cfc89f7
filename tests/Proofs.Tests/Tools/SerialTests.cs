/*
 * Tests the serial layer in two ways: SerialIO end to end over a linked pseudo-terminal pair
 * created by socat, and the byte-stuffing decoder and two frame parsers on in-memory bytes.
 * NewPort sets up both port ends with the same frame bytes and escape table, so whatever one end
 * stuffs the other can unstuff. The Frames helper feeds a parser once and drains it, collecting
 * frames and discarded bytes. The socat test needs socat on the path and Unix ptys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Minenex.Tools;
using Minenex.Tools.SerialData;
using Xunit;

namespace Proofs.Tests.Tools
{
	public class SerialTests
	{
		// DLE style stuffing: the stop byte 0x03 is itself stuffed, so the reader takes its two-byte window path
		private static SerialIO NewPort(string sPortName)
		{
			SerialIO pSerialIO = new SerialIO(sPortName, 19200);
			// The frame bytes 0x02 and 0x03, and the escape byte 0x10 itself, are each replaced by
			// 0x10 plus a second byte, so none of them appears raw inside a frame.
			pSerialIO.SetFrame(0x02, 0x03);
			pSerialIO.AddByteStuffing(0x02, new byte[] { 0x10, 0x82 });
			pSerialIO.AddByteStuffing(0x03, new byte[] { 0x10, 0x83 });
			pSerialIO.AddByteStuffing(0x10, new byte[] { 0x10, 0x90 });
			return pSerialIO;
		}

		[Fact]
		public void SerialIO_FramesAndStuffsOverPseudoTerminalPair()
		{
			string sDir = Directory.CreateTempSubdirectory("serial").FullName;
			string sA = Path.Combine(sDir, "a"), sB = Path.Combine(sDir, "b");
			// socat links two raw pty ends to paths a and b, so writes on one end arrive on the
			// other.
			var pSocat = Process.Start(new ProcessStartInfo("socat", $"-d -d pty,raw,echo=0,link={sA} pty,raw,echo=0,link={sB}") { RedirectStandardError = true });
			try
			{
				// The links appear asynchronously, so the test waits up to 100 × 50 ms for both.
				for (int i = 0; i < 100 && !(File.Exists(sA) && File.Exists(sB)); i++)
					Thread.Sleep(50);
				using SerialIO pHost = NewPort(sA), pDevice = NewPort(sB);
				pHost.OpenPort();
				pDevice.OpenPort();
				Assert.True(pHost.IsPortOpen);

				byte[] pRequest = null;
				// The device side runs on its own thread because it must read the request while
				// the host's WriteSync waits for the reply.
				var pDeviceThread = new Thread(() =>
				{
					pRequest = pDevice.Read(3000);
					pDevice.Write(new byte[] { 0x41, 0x03, 0x10, 0x42 });
				});
				pDeviceThread.Start();

				// The request holds 0x02 and 0x10, so stuffing is exercised on the way out; the
				// reply holds 0x03 and 0x10, which exercises it on the way back.
				byte[] pReply = pHost.WriteSync(new byte[] { 0x31, 0x02, 0x32, 0x10 }, 500, 3000, 10, -1);
				Assert.True(pDeviceThread.Join(5000));
				Assert.Equal(new byte[] { 0x31, 0x02, 0x32, 0x10 }, pRequest);
				Assert.Equal(new byte[] { 0x41, 0x03, 0x10, 0x42 }, pReply);

				// Nothing sent: the read times out
				Assert.Throws<TimeoutException>(() => pHost.Read(100));
				pHost.ClosePort();
				Assert.False(pHost.IsPortOpen);
			}
			finally
			{
				// socat is killed even when an assertion fails, so the pty pair ends before the
				// temporary directory is deleted.
				pSocat.Kill();
				pSocat.WaitForExit(5000);
				Directory.Delete(sDir, true);
			}
		}

		[Fact]
		public void ByteStuffingDecode_EscapeAtEndThrowsStuffingException()
		{
			var pLookUp = new Dictionary<byte, byte[]> { { 0x10, new byte[] { 0x10, 0x90 } } };
			var pDecoded = new MemoryStream();
			// The pair 0x10 0x90 unstuffs to 0x10.
			SerialIO.ByteStuffingDecode(pLookUp, new byte[] { 0x31, 0x10, 0x90 }, pDecoded);
			Assert.Equal(new byte[] { 0x31, 0x10 }, pDecoded.ToArray());
			// An escape followed by a byte with no table entry throws, and so does an escape as
			// the last byte.
			Assert.Throws<SerialByteStuffingException>(() => SerialIO.ByteStuffingDecode(pLookUp, new byte[] { 0x31, 0x10, 0x32 }, pDecoded));
			Assert.Throws<SerialByteStuffingException>(() => SerialIO.ByteStuffingDecode(pLookUp, new byte[] { 0x31, 0x10 }, pDecoded));
		}

		/// <summary>
		/// Feeds all the data at once, then calls GetNextFrame until it returns false; discards are
		/// collected on every call, including the last one.
		/// </summary>
		private static List<byte[]> Frames(ISerialDataFrame pParser, byte[] pData, List<byte> pDiscarded)
		{
			pParser.Feed(pData);
			var pFrames = new List<byte[]>();
			byte[] pFrame, pDiscard;
			bool bFrame;
			do
			{
				bFrame = pParser.GetNextFrame(out pFrame, out pDiscard);
				if (bFrame) pFrames.Add(pFrame);
				if (pDiscard != null) pDiscarded.AddRange(pDiscard);
			} while (bFrame);
			return pFrames;
		}

		[Fact]
		public void SerialDataStartStop_ExtractsFramesAndComparesEveryEtxByte()
		{
			var pParser = new SerialDataStartStop { STX = new byte[] { 0x02 }, ETX = new byte[] { 0x0D, 0x0A } };
			var pDiscarded = new List<byte>();
			// 0xFF comes before any STX and is discarded. In the second frame, 0x0D is followed by
			// 0x55 rather than 0x0A, so no ETX matches and those bytes are discarded when the next
			// 0x02 starts a frame.
			var pFrames = Frames(pParser, new byte[] { 0xFF, 0x02, 0x31, 0x32, 0x0D, 0x0A, 0x02, 0x31, 0x0D, 0x55, 0x02, 0x33, 0x0D, 0x0A }, pDiscarded);
			Assert.Equal(new[] { new byte[] { 0x02, 0x31, 0x32, 0x0D, 0x0A }, new byte[] { 0x02, 0x33, 0x0D, 0x0A } }, pFrames);
			Assert.Equal(new byte[] { 0xFF, 0x02, 0x31, 0x0D, 0x55 }, pDiscarded);

			// A stray copy of the first byte of a two byte STX does not hide the frame behind it
			pParser = new SerialDataStartStop { STX = new byte[] { 0xAA, 0x55 }, ETX = new byte[] { 0x0D } };
			Assert.Equal(new[] { new byte[] { 0xAA, 0x55, 0x31, 0x0D } }, Frames(pParser, new byte[] { 0xAA, 0xAA, 0x55, 0x31, 0x0D }, pDiscarded));
		}

		[Fact]
		public void SerialDataStartLength_ExtractsFramesIncludingEmptyOnes()
		{
			// The length sits at offset 2 and counts the bytes after it: 0x02 gives the 3 header
			// bytes plus two more, 0x00 gives a header-only frame, and 0x01 gives one byte more.
			var pParser = new SerialDataStartLength { STX = new byte[] { 0xAA }, LengthOffset = 2, LengthBytes = 1 };
			var pDiscarded = new List<byte>();
			var pFrames = Frames(pParser, new byte[] { 0x00, 0xAA, 0x7F, 0x02, 0x11, 0x22, 0xAA, 0x7F, 0x00, 0xAA, 0x7F, 0x01, 0x33 }, pDiscarded);
			Assert.Equal(new[] { new byte[] { 0xAA, 0x7F, 0x02, 0x11, 0x22 }, new byte[] { 0xAA, 0x7F, 0x00 }, new byte[] { 0xAA, 0x7F, 0x01, 0x33 } }, pFrames);
			Assert.Equal(new byte[] { 0x00 }, pDiscarded);

			// A two byte length is read with BitConverter (little endian here); a stray copy of the first STX byte is dropped alone
			pParser = new SerialDataStartLength { STX = new byte[] { 0xAA, 0x55 }, LengthOffset = 2, LengthBytes = 2 };
			// The leading lone 0xAA is dropped; the length bytes 01 00 give 1, so the frame is 5
			// bytes long. Discards accumulate after the earlier 0x00.
			pFrames = Frames(pParser, new byte[] { 0xAA, 0xAA, 0x55, 0x01, 0x00, 0x44 }, pDiscarded);
			Assert.Equal(new[] { new byte[] { 0xAA, 0x55, 0x01, 0x00, 0x44 } }, pFrames);
			Assert.Equal(new byte[] { 0x00, 0xAA }, pDiscarded);
		}
	}
}
