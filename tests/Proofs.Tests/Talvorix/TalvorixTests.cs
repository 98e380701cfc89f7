using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using HexFile;
using Ionic.Zip;
using Talvorix;
using UsbHid;
using Xunit;

namespace Proofs.Tests.Talvorix
{
    public class TalvorixTests
    {
        /// <summary>
        /// Both transports share the same simulator ids and differ only in the third value. The
        /// panel is enabled before it is returned, so every test starts with a usable panel.
        /// </summary>
        private static (TalvorixControlPanelBase, FsDevice) Open(bool bLegacy)
        {
            var pSimulator = new UsbHidSimulator(0x249E, 0x105, (ushort)(bLegacy ? 0x102 : 0x103));
            FsDevice pDevice = bLegacy ? new LegacyDevice(pSimulator) : new TunnelDevice(pSimulator);
            TalvorixControlPanelBase pPanel = bLegacy ? new TalvorixControlPanelLegacy(pSimulator) : new TalvorixControlPanelHidTunnel(pSimulator);
            pPanel.Enabled = true;
            return (pPanel, pDevice);
        }

        [Fact]
        public void DescribesDevices()
        {
            var pGari = new UsbHidSimulator(0x249E, 0x105, 0x104, 0x010203, "Gari");
            Assert.Equal("GalleFen West GARI Device (Hid Pipe)", PriviLia.ToHumanReadable(pGari));
            Assert.Equal("GARI Device (Gari)", PriviLia.DeviceToString(pGari));
            // Each byte of 0x010203 becomes one dotted field: 01, 02, 03 gives "v1.2.3".
            Assert.Equal("v1.2.3", PriviLia.FieldVersionToString(pGari));
            var pTtc2 = new UsbHidSimulator(0x249E, 0x101, 0x102, 0, "TTC2 Device");
            Assert.Equal("TTC2 Device", PriviLia.DeviceToString(pTtc2));
            var pOther = new UsbHidSimulator(0x1234, 0x999, 0x999);
            // Ids with no known name are shown as four-digit hex in place of the name.
            Assert.Equal("Unknown vendor Unknown device (0x0999) (Unknown usage (0x0999))", PriviLia.ToHumanReadable(pOther));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void FileSystemOverBothTransports(bool bLegacy)
        {
            var (pPanel, pDevice) = Open(bLegacy);
            try
            {
                var pStatus = new List<string>();
                int iProgress = 0;
                pPanel.WriteStatus += (p, s) => pStatus.Add(s);
                pPanel.ReadStatus += (p, s) => pStatus.Add(s);
                pPanel.WriteProgress += (p, iMin, iMax, iCurrent) => iProgress = iCurrent;
                int iRead = 0, iWritten = 0;
                // Counts are updated with Interlocked and read with Volatile.Read, so increments
                // made on whichever thread raises the events are seen here.
                pPanel.DataRead += (p, pData) => Interlocked.Increment(ref iRead);
                pPanel.DataWrite += (p, pData) => Interlocked.Increment(ref iWritten);

                Assert.Equal(TPriviLiaResult.Success, pPanel.CreateDirectories(new List<string> { "a", "a/b" }));
                Assert.True(Volatile.Read(ref iRead) > 0 && Volatile.Read(ref iWritten) > 0);
                Assert.Contains("Created directory: a/b", pStatus);
                var pBig = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
                Assert.Equal(TPriviLiaResult.Success, pPanel.WriteFiles(new Dictionary<string, byte[]> { { "a/b/big.bin", pBig }, { "small.txt", new byte[] { 1, 2, 3 } } }));
                // Progress counts bytes over the whole batch: 300 + 3 = 303.
                Assert.Equal(303, iProgress);
                Assert.Equal("Done", pStatus.Last());
                // Sorted because the device's directory order is not part of the contract.
                Assert.Equal(new[] { "a", "a/b" }, pDevice.Dirs.OrderBy(s => s));
                Assert.Equal(pBig, pDevice.Files["a/b/big.bin"]);
                Assert.Equal(pBig, pPanel.ReadFile("a/b/big.bin", true));

                // a refused command, a missing file, a checksum that never matches
                Assert.Equal(TPriviLiaResult.Failure, pPanel.CreateDirectory("bad"));
                Assert.Null(pPanel.ReadFile("missing", false));
                Assert.Equal("Failed: Could not read file", pStatus.Last());
                pDevice.BadChecksum.Add("small.txt");
                Assert.Null(pPanel.ReadFile("small.txt", false, 2));
                Assert.Equal(TPriviLiaResult.Failure, pPanel.WriteFile("small.txt", new byte[] { 4 }, true, 2));
                Assert.Equal("Failed: Invalid checksum", pStatus.Last());

                // a batch aborted part way leaves a later single read or write working
                bool bAbort = false;
                // Added after the first progress handler. It aborts from inside the progress event
                // only while bAbort is set.
                pPanel.WriteProgress += (p, iMin, iMax, iCurrent) => { if (bAbort) pPanel.AbortCurrentProgress(); };
                void AbortBatch()
                {
                    bAbort = true;
                    Assert.Equal(TPriviLiaResult.Aborted, pPanel.CreateDirectories(new List<string> { "c", "c/d" }));
                    // Reset at once, so the single calls that follow run unaborted.
                    bAbort = false;
                }
                AbortBatch();
                // The aborted batch must not leave the panel in a state that fails the next read.
                Assert.Equal(pBig, pPanel.ReadFile("a/b/big.bin", false));
                AbortBatch();
                // The same holds for a write after a second abort.
                Assert.Equal(TPriviLiaResult.Success, pPanel.WriteFile("c/e.txt", new byte[] { 5 }));
            }
            finally
            {
                pPanel.Dispose();
            }
        }

        [Fact]
        public void FirmwareExtensionPackage()
        {
            string sZip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            using (var pZip = new ZipFile())
            {
                // Only entries under "ext/" are loaded, with that prefix removed. "other.txt" is
                // ignored. "ext/a/b.bin" yields directory "a"; "c.bin" sits at the root and adds
                // none.
                pZip.AddEntry("ext/a/b.bin", new byte[] { 1, 2 });
                pZip.AddEntry("ext/c.bin", new byte[] { 3 });
                pZip.AddEntry("other.txt", new byte[] { 4 });
                pZip.Save(sZip);
            }
            List<string> pDirectories;
            Dictionary<string, byte[]> pFiles;
            string sMessage;
            try
            {
                Assert.True(TalvorixControlPanelBase.LoadFirmwareExtList(sZip, out pDirectories, out pFiles, out sMessage));
            }
            finally
            {
                // Deleted even if loading throws. The contents are already in memory once
                // LoadFirmwareExtList returns.
                File.Delete(sZip);
            }
            Assert.Equal(new[] { "a" }, pDirectories);
            Assert.Equal(new[] { "a/b.bin", "c.bin" }, pFiles.Keys.OrderBy(s => s));

            var (pPanel, pDevice) = Open(false);
            try
            {
                Assert.Equal(TPriviLiaResult.Success, pPanel.CreateDirectories(pDirectories));
                Assert.Equal(TPriviLiaResult.Success, pPanel.WriteFiles(pFiles));
                Assert.Equal(new byte[] { 1, 2 }, pDevice.Files["a/b.bin"]);
                Assert.Contains("a", pDevice.Dirs);
            }
            finally
            {
                pPanel.Dispose();
            }
        }

        [Theory, InlineData(false), InlineData(true)]
        public void RealTimeLog(bool bLegacy)
        {
            var (pPanel, pDevice) = Open(bLegacy);
            try
            {
                var pLogs = new List<byte[]>();
                var pReceived = new SemaphoreSlim(0);
                pPanel.LogDataRecv += (p, pData) => { pLogs.Add(pData); pReceived.Release(); };
                // Both transports drop log data while the log is inactive. The legacy reply to a command comes
                // after the log data; the tunnel's log channel is done when the device has its block acknowledged.
                void LogWhileInactive(byte[] pData)
                {
                    pDevice.Log(pData);
                    if (bLegacy)
                        Assert.Equal(TPriviLiaResult.Success, pPanel.CreateDirectory("x"));
                    else
                        Assert.True(SpinWait.SpinUntil(() => ((TunnelDevice)pDevice).LogDelivered, 5000));
                }
                // Sent before the log is switched on, so it must never reach LogDataRecv.
                LogWhileInactive(new byte[] { 9 });
                pPanel.RealTimeLogActive = true;
                Assert.True(pPanel.RealTimeLogActive);
                var pLog = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
                pDevice.Log(pLog);
                // The first delivered block releases the semaphore. If nothing arrives, the wait
                // gives up after 5 s.
                Assert.True(pReceived.Wait(5000));
                pPanel.RealTimeLogActive = false;
                LogWhileInactive(new byte[] { 8 });
                // Single() proves neither inactive byte (9 or 8) was delivered.
                Assert.Equal(pLog, pLogs.Single());
            }
            finally
            {
                pPanel.Dispose();
            }
            // Dispose leaves the real-time log switched off.
            Assert.False(pPanel.RealTimeLogActive);
        }

        [Fact]
        public void TunnelReplyEndingBeforeWaitIsKept()
        {
            // A reply's end can arrive between the command being queued and Wait(); it must still release the wait.
            var pPanel = new TalvorixControlPanelHidTunnel(new UsbHidSimulator(0x249E, 0x105, 0x103));
            // Read by its private name, so renaming the field breaks this test.
            var pWaiter = (Minenex.Tools.DataStructures.Waiter)typeof(TalvorixControlPanelHidTunnel)
                .GetField("m_pSyncDataWait", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pPanel);
            // Done before Wait: Wait(100) must return true at once rather than time out.
            pWaiter.Done();
            Assert.True(pWaiter.Wait(100));
        }

        [Fact]
        public void ImagesTo16BitAndBack()
        {
            var pBitmap = new Bitmap(2, 1);
            pBitmap.SetPixel(0, 0, Color.FromArgb(255, 0x10, 0x80, 0xFF));
            pBitmap.SetPixel(1, 0, Color.FromArgb(255, 0xF8, 0x00, 0x08));
            Assert.True(ImageConvert.ToRGBA(pBitmap, 16, out var pRGB, out var pAlpha));
            Assert.Equal(new byte[] { 0x02, 0xFE, 0x1F, 0x84 }, pRGB);
            // No alpha array when every pixel is opaque.
            Assert.Null(pAlpha);
            var pBack = (Bitmap)ImageConvert.FromRGBA(16, pRGB, null, 2, 1);
            // Red 0x10 and green 0x80 come back exactly; blue 0xFF comes back as 0xF8, its low
            // three bits lost.
            Assert.Equal(Color.FromArgb(255, 0x10, 0x80, 0xF8).ToArgb(), pBack.GetPixel(0, 0).ToArgb());

            pBitmap.SetPixel(1, 0, Color.FromArgb(0x40, 0xF8, 0x00, 0x08));
            Assert.True(ImageConvert.ToRGBA(pBitmap, 16, out pRGB, out pAlpha));
            // Once any pixel is translucent, alpha is one byte per pixel.
            Assert.Equal(new byte[] { 255, 0x40 }, pAlpha);
            pBack = (Bitmap)ImageConvert.FromRGBA(16, pRGB, pAlpha, 2, 1);
            Assert.Equal(Color.FromArgb(0x40, 0xF8, 0x00, 0x08).ToArgb(), pBack.GetPixel(1, 0).ToArgb());
            // A 3x1 image needs more data than the two pixels encoded here.
            Assert.Throws<Exception>(() => ImageConvert.FromRGBA(16, pRGB, null, 3, 1));
        }

        [Fact]
        public void IntelHex()
        {
            string sFile = Path.GetTempFileName();
            // The second record has leading and trailing spaces, which the parser must accept.
            File.WriteAllLines(sFile, new[] { ":10010000214601360121470136007EFE09D2190140", " :100110002146017E17C20001FF5F16002148011928 ", ":00000001FF" });
            var pRecords = HexParser.ParseHexFile(sFile);
            File.Delete(sFile);
            Assert.Equal(new[] { HexType.Data, HexType.Data, HexType.EOF }, pRecords.Select(r => r.Type));
            // Address comes from the record's address field, "0110".
            Assert.Equal(0x110u, pRecords[1].Address);
            // The checksum is the record's last byte, 0x40.
            Assert.Equal(0x40, pRecords[0].Checksum);
            var pData = HexParser.ParseData(pRecords);
            // Two data records of 0x10 bytes each give 32 bytes.
            Assert.Equal(32, pData.Length);
            Assert.Equal(new byte[] { 0x21, 0x46 }, pData.Take(2));
            // The end-of-file record's bytes sum to 0x01; its checksum is the two's complement,
            // 0x100 - 0x01 = 0xFF.
            Assert.Equal(0xFF, HexParser.CalculateChecksum(":00000001FF"));
            // Same record with checksum FE, which does not match.
            Assert.Throws<Exception>(() => HexParser.ParseHexData(new[] { ":00000001FE" }));
            // One hex digit short, so the record cannot be split into fields.
            Assert.Throws<Exception>(() => HexParser.ParseHexRecord(":0000001FF"));
        }

        [Fact]
        public void FirmwareWrite()
        {
            var pSimulator = new UsbHidSimulator(0x249E, 0x100, 0x200);
            var pDevice = new BootloaderDevice(pSimulator);
            var pLoader = new TalvorixBootloader(pSimulator);
            var pStatus = new List<string>();
            pLoader.WriteStatus += (p, s) => pStatus.Add(s);

            // 2500 bytes span three 1024-byte slices: 1024, 1024 and 452.
            var pImage = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7)).ToArray();
            var pSignatures = new Dictionary<uint, byte[]>();
            for (uint i = 0; i < 3; i++)
            {
                // Each slice is padded with 0xFF to PAGE_SIZE before hashing, so the signature
                // covers the padded page the device holds.
                var pPage = Enumerable.Repeat((byte)0xFF, TalvorixBootloader.PAGE_SIZE).ToArray();
                Array.Copy(pImage, i * 1024, pPage, 0, Math.Min(1024, 2500 - i * 1024));
                pSignatures[i] = SHA256.HashData(pPage);
            }
            Assert.True(pLoader.WriteData(ETalvorixAddress.TALVORIX_FLASH_CODE_ADDRESS, pImage, pSignatures));
            // The first two status lines are not checked.
            Assert.Equal(new[] { "Writing sector 3 of 3", "Done" }, pStatus.Skip(2));
            var pFlash = pDevice.Flash.OrderBy(p => p.Key).SelectMany(p => p.Value).ToArray();
            Assert.Equal(pImage, pFlash.Take(2500));
            // Flash past the image keeps the 0xFF padding.
            Assert.All(pFlash.Skip(2500), b => Assert.Equal(0xFF, b));

            // An all-zero hash for page 1 must make the device reject the write.
            pSignatures[1] = new byte[32];
            Assert.False(pLoader.WriteData(ETalvorixAddress.TALVORIX_FLASH_CODE_ADDRESS, pImage, pSignatures));
            Assert.Equal("Failed: Device reported signature mismatch error", pStatus.Last());
            Assert.False(pLoader.WriteData(ETalvorixAddress.TALVORIX_FLASH_CODE_ADDRESS, new byte[TalvorixBootloader.FLASH_SIZE + 1], pSignatures));
            Assert.Equal("Failed: Binary file too large for Flash", pStatus.Last());
        }
    }
}
