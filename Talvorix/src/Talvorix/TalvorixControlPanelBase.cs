/*
 * Runs file-system commands on a device over USB HID and loads firmware extension archives from
 * disk. Each command goes out as a UTF-8 text line, optionally followed by raw bytes, through
 * SendSync, which serializes calls into the abstract TransferSync that a subclass implements.
 * Reads and writes are checked by comparing a locally computed CRC-32 with the device's reply to
 * "fs checksum" and are repeated on mismatch. The batch methods report progress and status through
 * the inherited Raise* methods and stop early when the inherited abort flag is set.
 * LoadFirmwareExtList unpacks a zip into a temporary folder and returns the directory list and
 * file map that CreateDirectories and WriteFiles take.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ionic.Crc;
using Ionic.Zip;
using Minenex.Tools;
using Minenex.Tools.Extensions;
using UsbHid;

namespace Talvorix
{
    public abstract class TalvorixControlPanelBase : PriviLia
    {
        #region Constants
        #region Private
        /// <summary>
        /// Timeout passed with every file-system command: 10 * 60 * 1000 = 600000 ms, that is ten
        /// minutes, so that large transfers can finish before the reply is due.
        /// </summary>
        private const int DEFAULT_FILESYSTEM_COMMAND_DELAY_MS = 10 * 60 * 1000;
#endregion
#endregion

        #region Members
        #region Private
        /// <summary>
        /// Stores the requested real-time log state; RealTimeLogActive only sets it while the
        /// inherited enabled flag is true.
        /// </summary>
        private bool m_bReadRealTimeLog;
#endregion
#endregion

        #region Events
        #region Public
        /// <summary>
        /// Carries the sending panel and the raw log bytes; raised through RaiseLogDataRecv.
        /// </summary>
        public event Action<TalvorixControlPanelBase, byte[]> LogDataRecv;
#endregion
#endregion

        #region Abstract Methods
        #region Protected
        /// <summary>
        /// Implemented by subclasses to send one request and return the device's reply within the
        /// given timeout. The callers here read a null or empty reply as no answer, and a first
        /// byte of zero as a refusal.
        /// </summary>
        protected abstract byte[] TransferSync(byte[] pData, int iTimeoutMs);
#endregion
#endregion

        #region Constructors
        #region Public
        /// <summary>
        /// The device is passed straight to the base class, which owns the connection.
        /// </summary>
        public TalvorixControlPanelBase(UsbHidBaseDevice pDevice)
            : base(pDevice)
        {
        }
#endregion
#endregion

        #region Destructors
        #region Private
        public override void Dispose()
        {
            base.Dispose();
            // Clears the log flag after the base has released the device, so RealTimeLogActive
            // reads false from then on.
            m_bReadRealTimeLog = false;
        }
#endregion
#endregion

        #region Methods
        #region Public
        #region Filesystem Shortcuts
        /// <summary>
        /// Creates the directories in list order, one command each; LoadFilesRecursively lists
        /// every parent before its children, so this order lets each mkdir find its parent in
        /// place.
        /// </summary>
        public TPriviLiaResult CreateDirectories(List<string> pDirectories)
        {
            RaiseWriteStatus(Properties.Resources.strCreatingDirectories);
            RaiseWriteProgress(0, pDirectories.Count, 0);

            // Clears any earlier abort request so it does not stop this batch; the flag is then
            // checked before each directory.
            m_bAbortCurrentProgress = false;

            int iCount = 0;
            foreach (string sDir in pDirectories)
            {
                if (m_bAbortCurrentProgress)
                {
                    RaiseWriteStatus(Properties.Resources.strAborted);
                    return TPriviLiaResult.Aborted;
                }
                TPriviLiaResult pResult = CreateDirectory(sDir);
                // The first failure ends the batch and returns that result, such as Timeout or
                // Failure; directories made before it stay on the device.
                if (pResult != TPriviLiaResult.Success)
                    return pResult;

                ++iCount;
                RaiseWriteProgress(0, pDirectories.Count, iCount);
                DebugLog.Info(FMT, string.Format("Directory {0} of {1} created", iCount, pDirectories.Count));
            }

            RaiseWriteStatus(Properties.Resources.strDone);
            return TPriviLiaResult.Success;
        }
        /// <summary>
        /// Sends "fs mkdir &lt;path&gt;" and maps the reply: null or empty gives Timeout, a first
        /// byte of zero gives Failure, and anything else gives Success.
        /// </summary>
        public TPriviLiaResult CreateDirectory(string sDirectoryPath)
        {
            RaiseWriteStatus(string.Format(Properties.Resources.strCreatingDirectoryX, sDirectoryPath));
            // The -1 argument is passed in place of a count, since a single mkdir has no steps to
            // count.
            RaiseWriteProgress(-1);

            byte[] pResponse = SendSync(string.Format("fs mkdir {0}", sDirectoryPath), DEFAULT_FILESYSTEM_COMMAND_DELAY_MS);
            if (pResponse == null || pResponse.Length == 0)
                return TPriviLiaResult.Timeout;
            if (pResponse[0] == 0)
                return TPriviLiaResult.Failure;

            RaiseWriteStatus(string.Format(Properties.Resources.strCreatedDirectoryX, sDirectoryPath));
            return TPriviLiaResult.Success;
        }
        /// <summary>
        /// Reads a file with "fs read", then asks for "fs checksum" and compares it to the CRC-32
        /// of the received bytes. Only a checksum mismatch causes another try, up to iAttempts in
        /// all. A read failure or an abort returns null at once, and so does running out of
        /// attempts. With iAttempts of zero or less the loop never runs and the invalid-checksum
        /// failure is returned.
        /// </summary>
        public byte[] ReadFile(string sFileName, bool bReportProgress, int iAttempts = 5)
        {
            if (string.IsNullOrEmpty(sFileName))
                throw new Exception(Properties.Resources.strFileNameCannotBeEmpty);

            m_bAbortCurrentProgress = false;

            int iAttempt = 0;
            while (iAttempt < iAttempts)
            {
                if (m_bAbortCurrentProgress)
                    return null;

                // Progress runs over two steps: 0 before the read, 1 before the checksum, 2 on
                // success.
                if (bReportProgress)
                    RaiseReadProgress(0, 2, 0);
                if (bReportProgress)
                    RaiseReadStatus(string.Format(Properties.Resources.strReadingFileX, Path.GetFileName(sFileName)));

                byte[] pData = SendSync(string.Format("fs read {0}", sFileName), DEFAULT_FILESYSTEM_COMMAND_DELAY_MS);
                // A reply of exactly one zero byte is treated as the device's refusal, not as file
                // content.
                if (pData == null || pData.Length == 0 || (pData.Length == 1 && pData[0] == 0))
                    return ReadFileFailed(Properties.Resources.strCouldNotReadFile);
                byte[] pFile = pData;
                DebugLog.Info(FMT, string.Format("File read: \"{0}\"", sFileName));

                if (bReportProgress)
                    RaiseReadProgress(0, 2, 1);
                if (bReportProgress)
                    RaiseReadStatus(string.Format(Properties.Resources.strEvaluatingChecksumOfX, sFileName));

                pData = SendSync(string.Format("fs checksum {0}", sFileName), DEFAULT_FILESYSTEM_COMMAND_DELAY_MS);

                byte[] pCrc32 = CalculateCrc32(pFile);
                bool bEqual = true;
                // The reply must have the same length as the local CRC, four bytes, and match byte
                // for byte; a null reply counts as a mismatch.
                if ((pData == null) || (pData.Length != pCrc32.Length))
                    bEqual = false;
                else
                {
                    for (int i = 0; i < pCrc32.Length; ++i)
                    {
                        if (pData[i] != pCrc32[i])
                            bEqual = false;
                    }
                }
                
                if (!bEqual)
                {
                    DebugLog.Error("File checksum failed of \"{0}\". Calculated: {1}. Reported: {2}. Attempting to read file again ({3} of {4})", sFileName, pCrc32 == null ? "<null>" : pCrc32.ToHexString(" ", true, false), pData == null ? "<null>" : pData.ToHexString(" ", true, false), iAttempt + 1, iAttempts);
                    ++iAttempt;
                }
                else
                {
                    DebugLog.Info(FMT, string.Format("File checksum evaluated: \"{0}\"", sFileName));

                    if (bReportProgress)
                        RaiseReadProgress(0, 2, 2);
                    return pFile;
                }
            }
            return ReadFileFailed(Properties.Resources.strInvalidChecksum);
        }
        /// <summary>
        /// Progress is measured in bytes across all files. For example, files of 100 and 300 bytes
        /// give a total of 400, and progress goes 0, 100, 400. Each file is written without its own
        /// progress events so they do not fight with this bar.
        /// </summary>
        public TPriviLiaResult WriteFiles(Dictionary<string, byte[]> pFiles)
        {
            int iTotalSize = 0;
            foreach (byte[] pFile in pFiles.Values)
                iTotalSize += pFile.Length;

            RaiseWriteStatus(Properties.Resources.strWritingFiles);
            RaiseWriteProgress(0, iTotalSize, 0);

            m_bAbortCurrentProgress = false;

            int iFileCount = 0;
            int iSizeTransfered = 0;
            foreach (string sFileName in pFiles.Keys)
            {
                if (m_bAbortCurrentProgress)
                {
                    RaiseWriteStatus(Properties.Resources.strAborted);
                    return TPriviLiaResult.Aborted;
                }
                TPriviLiaResult pResult = WriteFile(sFileName, pFiles[sFileName], false);
                // Stops at the first file that fails and returns its result; files already written
                // stay on the device.
                if (pResult != TPriviLiaResult.Success)
                    return pResult;

                ++iFileCount;
                iSizeTransfered += pFiles[sFileName].Length;
                RaiseWriteProgress(0, iTotalSize, iSizeTransfered);
                DebugLog.Info(FMT, string.Format("File {0} of {1} written", iFileCount, pFiles.Count));
            }

            RaiseWriteStatus(Properties.Resources.strDone);
            return TPriviLiaResult.Success;
        }
        /// <summary>
        /// Shortcut that writes one file with its own four-step progress and the default of five
        /// attempts.
        /// </summary>
        public TPriviLiaResult WriteFile(string sFileName, byte[] pData)
        {
            return WriteFile(sFileName, pData, true);
        }
        /// <summary>
        /// Writes a file as a fixed sequence: "fs write &lt;name&gt;" opens it, "fs data " followed
        /// by the raw bytes sends the content, "fs eof" closes it, and "fs checksum &lt;name&gt;"
        /// returns the device's CRC. Any step whose reply is null, empty or starts with zero ends
        /// the call with Failure and no retry. Only a CRC mismatch repeats the whole sequence, up
        /// to iAttempts times.
        /// </summary>
        public TPriviLiaResult WriteFile(string sFileName, byte[] pData, bool bReportProgress, int iAttempts = 5)
        {
            if (string.IsNullOrEmpty(sFileName))
                throw new Exception(Properties.Resources.strFileNameCannotBeEmpty);

            m_bAbortCurrentProgress = false;

            int iAttempt = 0;
            while (iAttempt < iAttempts)
            {
                if (m_bAbortCurrentProgress)
                    return TPriviLiaResult.Aborted;

                if (bReportProgress)
                    RaiseWriteProgress(0, 4, 0);
                if (bReportProgress)
                    RaiseWriteStatus(string.Format(Properties.Resources.strOpeningFileX, Path.GetFileName(sFileName)));

                byte[] pResponse = SendSync(string.Format("fs write {0}", sFileName), DEFAULT_FILESYSTEM_COMMAND_DELAY_MS);
                if (pResponse == null || pResponse.Length == 0 || pResponse[0] == 0)
                    return WriteFileFailed(Properties.Resources.strCouldNotOpenFile);
                DebugLog.Info(FMT, string.Format("File opened: \"{0}\"", sFileName));

                if (bReportProgress)
                    RaiseWriteProgress(0, 4, 1);
                if (bReportProgress)
                    RaiseWriteStatus(string.Format(Properties.Resources.strTransferingFileX, sFileName));

                // The command prefix and the payload go in one transfer, so the content is sent as
                // raw bytes after the text and is not re-encoded.
                List<byte> lInput = new List<byte>(Encoding.UTF8.GetBytes("fs data "));
                lInput.AddRange(pData);
                pResponse = SendSync(lInput.ToArray(), DEFAULT_FILESYSTEM_COMMAND_DELAY_MS);
                if (pResponse == null || pResponse.Length == 0 || pResponse[0] == 0)
                    return WriteFileFailed(Properties.Resources.strCouldNotWriteFileData);
                DebugLog.Info(FMT, string.Format("File transfered: \"{0}\"", sFileName));

                if (bReportProgress)
                    RaiseWriteProgress(0, 4, 2);
                if (bReportProgress)
                    RaiseWriteStatus(string.Format(Properties.Resources.strWritingFileX, sFileName));

                pResponse = SendSync("fs eof", DEFAULT_FILESYSTEM_COMMAND_DELAY_MS);
                if (pResponse == null || pResponse.Length == 0 || pResponse[0] == 0)
                    return WriteFileFailed(Properties.Resources.strCouldNotCloseFile);
                DebugLog.Info(FMT, string.Format("File written: \"{0}\"", sFileName));

                // Progress 3 of 4 means the file is closed on the device and only the checksum
                // check is left; 4 of 4 is reported on a match.
                if (bReportProgress)
                    RaiseWriteProgress(0, 4, 3);
                if (bReportProgress)
                    RaiseWriteStatus(string.Format(Properties.Resources.strEvaluatingChecksumOfX, sFileName));

                pResponse = SendSync(string.Format("fs checksum {0}", sFileName), DEFAULT_FILESYSTEM_COMMAND_DELAY_MS);

                byte[] pCrc32 = CalculateCrc32(pData);
                bool bEqual = true;
                if ((pResponse == null) || (pResponse.Length != pCrc32.Length))
                    bEqual = false;
                else
                {
                    for (int i = 0; i < pCrc32.Length; ++i)
                    {
                        if (pResponse[i] != pCrc32[i])
                            bEqual = false;
                    }
                }

                if (!bEqual)
                {
                    DebugLog.Error("File checksum failed of \"{0}\". Calculated: {1}. Reported: {2}. Attempting to read file again ({3} of {4})", sFileName, pCrc32 == null ? "<null>" : pCrc32.ToHexString(" ", true, false), pResponse == null ? "<null>" : pResponse.ToHexString(" ", true, false), iAttempt+1, iAttempts);
                    ++iAttempt;
                }
                else
                {
                    DebugLog.Info(FMT, string.Format("File checksum evaluated: \"{0}\"", sFileName));

                    if (bReportProgress)
                        RaiseWriteProgress(0, 4, 4);
                    return TPriviLiaResult.Success;
                }
            }
            return WriteFileFailed(Properties.Resources.strInvalidChecksum);
        }
        #endregion
        #endregion

        #region Private
        #region Utilities
        /// <summary>
        /// Encodes the command text as UTF-8 before sending, the same encoding the "fs data "
        /// prefix uses.
        /// </summary>
        private byte[] SendSync(string sText, int iTimeoutMs)
        {
            return SendSync(Encoding.UTF8.GetBytes(sText), iTimeoutMs);
        }
        private byte[] SendSync(byte[] pData, int iTimeoutMs)
        {
            // Locking the instance lets only one request and reply exchange run at a time, so
            // replies from threads sharing the panel cannot get mixed.
            lock (this)
            {
                return TransferSync(pData, iTimeoutMs);
            }
        }
        /// <summary>
        /// Sets the failed status, logs the error, and returns Failure, so the write steps can end
        /// with a single return.
        /// </summary>
        private TPriviLiaResult WriteFileFailed(string sMessage)
        {
            RaiseWriteStatus(string.Format("{0}: {1}", Properties.Resources.strFailed, sMessage));
            DebugLog.Error(FMT, string.Format("File write failed: {0}", sMessage));
            return TPriviLiaResult.Failure;
        }
        /// <summary>
        /// Returns null so ReadFile's callers get the same failure value whatever step went wrong.
        /// </summary>
        private byte[] ReadFileFailed(string sMessage)
        {
            RaiseReadStatus(string.Format("{0}: {1}", Properties.Resources.strFailed, sMessage));
            DebugLog.Error(FMT, string.Format("File read failed: {0}", sMessage));
            return null;
        }
        /// <summary>
        /// Computes the CRC-32 of the whole buffer and turns the int into four bytes in the
        /// machine's byte order. The device's checksum reply is compared with these bytes as they
        /// are.
        /// </summary>
        private byte[] CalculateCrc32(byte[] pData)
        {
            MemoryStream pStream = new MemoryStream(pData);

            CRC32 pCrc = new CRC32();
            return BitConverter.GetBytes(pCrc.GetCrc32(pStream));
        }
#endregion
#endregion
#endregion

        #region Properties
        #region Public
        #region Settings
        /// <summary>
        /// Reads true only while both the inherited enabled flag and the stored request are set.
        /// </summary>
        public bool RealTimeLogActive
        {
            get
            {
                return m_bEnabled && m_bReadRealTimeLog;
            }
            set
            {
                // A request to turn the log on when it is already on changes nothing. Every other
                // assignment stores value ANDed with the enabled flag, so turning it on while
                // disabled leaves it off, and turning it off always clears it.
                if (value && m_bReadRealTimeLog == value)
                    return;

                m_bReadRealTimeLog = m_bEnabled && value;
            }
        }
#endregion
#endregion
#endregion
        #region OnPacketReceived
        #region Protected
        /// <summary>
        /// Meant for subclasses that receive log packets; nothing is sent if no handler is
        /// attached.
        /// </summary>
        protected void RaiseLogDataRecv(byte[] pData)
        {
            if (LogDataRecv != null)
                LogDataRecv(this, pData);
        }
        #endregion
        #endregion

        #region Static
        #region Public
        #region Utilities
        /// <summary>
        /// Unpacks a firmware zip into a new temporary folder and loads its "ext" subfolder into a
        /// relative directory list and a path-to-bytes map. Any exception, from a bad archive to a
        /// missing "ext" folder, is caught: both outputs become null, sMessage gets the exception
        /// text, and the result is false. The finally block deletes the temporary folder whether
        /// the load worked or not.
        /// </summary>
        public static bool LoadFirmwareExtList(string sPath, out List<string> pDirectories, out Dictionary<string, byte[]> pFiles, out string sMessage)
        {
            sMessage = string.Empty;

            string sDir = null;
            try
            {
                using (ZipFile pZip = ZipFile.Read(sPath))
                {
                    sDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                    if (Directory.Exists(sDir))
                        Directory.Delete(sDir, true);
                    Directory.CreateDirectory(sDir);

                    // The trailing separator on the base path makes the prefix test work per
                    // folder, so a sibling folder whose name merely starts the same way does not
                    // match.
                    string sBase = Path.GetFullPath(sDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    // Every entry is checked before anything is extracted. An entry like
                    // "../x.bin" resolves outside the base, fails the prefix test, and throws,
                    // which leads to the false return.
                    foreach (ZipEntry pEntry in pZip)
                    {
                        string sTarget = Path.GetFullPath(Path.Combine(sBase, pEntry.FileName));
                        if (!sTarget.StartsWith(sBase, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException(string.Format("Invalid entry path in archive: {0}", pEntry.FileName));
                    }

                    pZip.ExtractAll(sDir);

                    LoadFilesRecursively(Path.Combine(sDir, "ext"), "", out pDirectories, out pFiles);

                    return true;
                }
            }
            catch (Exception pEx)
            {
                pFiles = null;
                pDirectories = null;

                sMessage = pEx.Message;
                return false;
            }
            finally
            {
                if (sDir != null && Directory.Exists(sDir))
                    Directory.Delete(sDir, true);
            }
        }
        #endregion
        #endregion

        #region Private
        #region Utilities
        /// <summary>
        /// Walks the tree depth-first and builds keys relative to the root, starting from an empty
        /// location. For ext/a/b/c.bin the directory list gets "a" and then "a/b", and the map gets
        /// "a/b/c.bin", all joined with the platform's separator. Files of subfolders go into the
        /// map before the files of the current folder.
        /// </summary>
        private static void LoadFilesRecursively(string sDirectoryPath, string sCurrentLocation, out List<string> pDirectories, out Dictionary<string, byte[]> pFiles)
        {
            pDirectories = new List<string>();
            pFiles = new Dictionary<string, byte[]>();

            foreach (string sDir in Directory.GetDirectories(sDirectoryPath))
            {
                // Only the last name segment is taken.
                var sPathName = Path.GetFileName(sDir);

                pDirectories.Add(Path.Combine(sCurrentLocation, sPathName));

                List<string> pSubDirs;
                Dictionary<string, byte[]> pSubFiles;

                LoadFilesRecursively(Path.Combine(sDirectoryPath, sPathName), Path.Combine(sCurrentLocation, sPathName), out pSubDirs, out pSubFiles);

                pDirectories.AddRange(pSubDirs);
                
                // The keys from separate subfolders are distinct relative paths, so copying them
                // in never replaces an entry.
                foreach (var p in pSubFiles)
                    pFiles[p.Key] = p.Value;
            }

            foreach (string sFile in Directory.GetFiles(sDirectoryPath))
            {
                var sFilePath = Path.Combine(sCurrentLocation, Path.GetFileName(sFile));

                pFiles[sFilePath] = File.ReadAllBytes(sFile);
            }
        }
#endregion
#endregion
#endregion
    }
}
