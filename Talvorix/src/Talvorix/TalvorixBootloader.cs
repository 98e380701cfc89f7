using System;
using System.Collections.Generic;
using System.IO;
using Ionic.Crc;
using Minenex.Tools;
using UsbHid;

namespace Talvorix
{
    /// <summary>
    /// Writes a firmware image to a device running the Talvorix bootloader (usage 0x200).
    ///
    /// Wire format, page by page (PAGE_SIZE bytes, the last page padded with erased 0xFF):
    /// - a header report: [0] COMMAND_WRITE_PAGE, [1] the ETalvorixAddress, [2..5] the page
    ///   number counted from the start of the image, [6..9] the CRC-32 of the page bytes (both
    ///   little-endian), [10..41] the page's 32-byte signature;
    /// - PAGE_SIZE / 64 data reports holding the page bytes, all sent with Send except the last,
    ///   which is sent with Write;
    /// - the device answers the last data report with one report whose byte [0] is the page
    ///   status: 0 written, 1 checksum error, 2 flash write error, 3 signature mismatch, any
    ///   other value an unknown error.
    /// </summary>
    public class TalvorixBootloader : PriviLia
    {
        #region Constants
        public const int PAGE_SIZE = 1024;
        public const int SIGNATURE_SIZE = 32;
        public const int FLASH_SIZE = 512 * 1024;
        public const byte COMMAND_WRITE_PAGE = 0x01;
        private const int REPORT_SIZE = 64;
        #endregion

        #region Functions
        public TalvorixBootloader(UsbHidBaseDevice pDevice)
            : base(pDevice)
        {
        }

        /// <summary>
        /// Blocks until every page is written; stops at the first page the device refuses. A page
        /// without a signature throws KeyNotFoundException.
        /// </summary>
        public bool WriteData(ETalvorixAddress eAddress, byte[] pImage, Dictionary<uint, byte[]> pSignaturesByPage)
        {
            if (pImage.Length > FLASH_SIZE)
                return WriteFailed(Properties.Resources.strBinaryTooLargeForFlash);

            uint iPages = (uint)((pImage.Length + PAGE_SIZE - 1) / PAGE_SIZE);
            RaiseWriteProgress(0, (int)iPages, 0);

            for (uint iPage = 0; iPage < iPages; ++iPage)
            {
                RaiseWriteStatus(String.Format(Properties.Resources.strWritingSectorXofY, iPage + 1, iPages));

                var pPage = new byte[PAGE_SIZE];
                for (int i = 0; i < PAGE_SIZE; ++i)
                    pPage[i] = 0xFF;
                int iOffset = (int)iPage * PAGE_SIZE;
                Array.Copy(pImage, iOffset, pPage, 0, Math.Min(PAGE_SIZE, pImage.Length - iOffset));

                var pHeader = new byte[REPORT_SIZE];
                pHeader[0] = COMMAND_WRITE_PAGE;
                pHeader[1] = (byte)eAddress;
                Array.Copy(BitConverter.GetBytes(iPage), 0, pHeader, 2, 4);
                Array.Copy(BitConverter.GetBytes(new CRC32().GetCrc32(new MemoryStream(pPage))), 0, pHeader, 6, 4);
                Array.Copy(pSignaturesByPage[iPage], 0, pHeader, 10, SIGNATURE_SIZE);

                byte[] pReply = null;
                var eResult = UsbHidDevice.Send(pHeader, PRIVILIA_TIMEOUT_MS);
                for (int iReport = 0; eResult == TUsbResult.Success && iReport < PAGE_SIZE; iReport += REPORT_SIZE)
                {
                    var pReport = new byte[REPORT_SIZE];
                    Array.Copy(pPage, iReport, pReport, 0, REPORT_SIZE);
                    if (iReport + REPORT_SIZE < PAGE_SIZE)
                        eResult = UsbHidDevice.Send(pReport, PRIVILIA_TIMEOUT_MS);
                    else
                        eResult = UsbHidDevice.Write(pReport, out pReply, PRIVILIA_TIMEOUT_MS);
                }

                if (eResult != TUsbResult.Success || pReply == null || pReply.Length == 0)
                    return WriteFailed(Properties.Resources.strInvalidUsbReplyReceived);

                switch (pReply[0])
                {
                    case 0: break;
                    case 1: return WriteFailed(Properties.Resources.strDeviceReportedChecksumError);
                    case 2: return WriteFailed(Properties.Resources.strDeviceReportedFlashWriteError);
                    case 3: return WriteFailed(Properties.Resources.strDeviceReportedSignatureMismatchError);
                    default: return WriteFailed(Properties.Resources.strDeviceReportedUnknownError);
                }

                RaiseWriteProgress(0, (int)iPages, (int)iPage + 1);
                DebugLog.Info(FMT, String.Format("Page {0} of {1} written", iPage + 1, iPages));
            }

            RaiseWriteStatus(Properties.Resources.strDone);
            return true;
        }

        private bool WriteFailed(String sMessage)
        {
            RaiseWriteStatus(String.Format("{0}: {1}", Properties.Resources.strFailed, sMessage));
            DebugLog.Error(FMT, String.Format("Firmware write failed: {0}", sMessage));
            return false;
        }
        #endregion
    }
}
