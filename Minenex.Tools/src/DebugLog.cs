/*
 * Central static logger that filters messages by level and sends each one to any mix of console, a
 * UDP trace listener, a subscriber event and a size-limited log file, as selected by the Output
 * flags. The public entry points (Info, Warning, Error, Debug, ErrorWithCallstack and the Write
 * overloads) build the text and may run a caller-supplied formatter. They drop messages whose
 * level is not in the current mask and pass the rest to ForceWrite, which calls each enabled sink
 * and discards its failures. File output is queued and written in batches on the queue's worker
 * thread, which appends to TargetFile and periodically trims the file to its last megabyte.
 * Console and trace writes share two lock objects so lines from different threads don't
 * interleave, and WaitForPendingData flushes queued console and file data before exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.Net.Sockets;

using Minenex.Tools.Extensions;
using Minenex.Tools.DataStructures;

namespace Minenex.Tools
{
    public static class DebugLog
    {
        /// <summary>
        /// Rotation threshold: 1024*1024 + 1024*256 = 1,310,720 bytes; FileRotate does nothing
        /// until the file reaches this size.
        /// </summary>
        private const int FILE_SIZE_MAXIMUM     = 1024 * 1024 + (1024 * 256);
        /// <summary>
        /// Bytes kept from the end of the file after a rotation (1,048,576), so each rotation trims
        /// at least 262,144 bytes and leaves room to grow before the next one.
        /// </summary>
        private const int FILE_SIZE_TRUNCATE_LIMIT = 1024 * 1024;
        /// <summary>
        /// Minimum spacing between rotation checks, passed to Timing.ElapsedMilliseconds together
        /// with m_iLastFileRotate so the size check doesn't run after every batch.
        /// </summary>
        private const int DELAY_BETWEEN_FILE_ROTATE_MS = 30 * 1000;
        
        /// <summary>
        /// Trace listener that sends each written string as UTF-8 datagrams to one fixed endpoint;
        /// the static constructor registers it, so every Trace.WriteLine from WriteToNetwork and
        /// Ping reaches it.
        /// </summary>
        private class UdpTraceListener : TraceListener
        {
		    private UdpClient m_pClient    = null;
            private IPEndPoint m_pEndPoint = null;

            public UdpTraceListener(string sHost, int iPort)
            {
                // IPAddress.Parse accepts only a literal IP address and throws on a host name.
                // Because this runs inside DebugLog's static constructor, such a failure makes the
                // whole DebugLog type fail to initialise.
                m_pEndPoint = new IPEndPoint(IPAddress.Parse(sHost), iPort);
                // Port 0 lets the operating system choose any free local port for sending.
                m_pClient = new UdpClient(0);
            }

            public override void Close()
            {
                m_pClient.Close();

                base.Close();
            }

            public override void Write(string message)
            {
                try
                {
                    Byte[] sendBytes = Encoding.UTF8.GetBytes(message);

                    // One Send call per write. Send errors are discarded so logging never throws
                    // into the caller, while ThreadAbortException is rethrown so thread aborts
                    // still take effect.
                    m_pClient.Send(sendBytes, sendBytes.Length, m_pEndPoint);
                }
                catch( ThreadAbortException ) { throw; }
                catch { /* Ignore exceptions */ }
            }

            public override void WriteLine(string message)
            {
                // The newline is appended before sending, so the line and its terminator go out in
                // the same datagram.
                Write(message + Environment.NewLine);
            }
        }
        
        /// <summary>
        /// Starts with an empty handler, so WriteToCallback and Ping can raise the event without a
        /// null check when nobody has subscribed.
        /// </summary>
        public static event Action<TDebugLevel, string> OnDebugLogEvent = (a, b) => {};

        /// <summary>
        /// Default sink set; any combination of flags works, since every sink is chosen with
        /// HasFlag.
        /// </summary>
        private static TDebugLogOutput m_eOutput                                        = TDebugLogOutput.Network;
        /// <summary>
        /// Mask compared with each message's level in Write and HidPipe; a message is kept only
        /// when its level shares a set bit with this mask.
        /// </summary>
        private static TDebugLevel m_eDebugLevel                                        = TDebugLevel.All;
        /// <summary>
        /// Serialises Trace.WriteLine calls from WriteToNetwork and Ping.
        /// </summary>
        private static object m_pThreadLockTrace                                        = new object();
        /// <summary>
        /// Serialises writes to NonBlockingConsole from different threads.
        /// </summary>
        private static object m_pThreadLockConsole                                      = new object();
        private static PCQueue<string> m_pPendingFileWrite                              = null;
        /// <summary>
        /// Starts at long.MinValue and is passed by reference to Timing.ElapsedMilliseconds to pace
        /// rotation checks on the file-writer thread.
        /// </summary>
        private static long m_iLastFileRotate                                           = long.MinValue;
        /// <summary>
        /// Per call-site hit counts and last-hit timestamps, used only by TraceLine and keyed by
        /// "file:line - member".
        /// </summary>
        private static Dictionary<string, int> m_pTraceCount                            = new Dictionary<string, int>();
        private static Dictionary<string, long> m_pTraceLast                            = new Dictionary<string, long>();

        /// <summary>
        /// Runs once before first use: it registers the UDP listener and creates the file queue,
        /// with FileWrite_OnEnqueuedData as the consumer of each batch.
        /// </summary>
        static DebugLog()
        {
            // Default broadcast-capable udp debug recipient; MINENEX_DEBUGLOG_HOST names another
            Trace.Listeners.Add(new UdpTraceListener(Environment.GetEnvironmentVariable("MINENEX_DEBUGLOG_HOST") ?? "224.42.42.1", 8090));

            // Initialize the file write queue
            m_pPendingFileWrite = new PCQueue<string>(ThreadPriority.Normal);
            // Queue settings for the file writer: at most 256 lines per batch and a 10,000 ms
            // batch interval.
            m_pPendingFileWrite.MaxBatchCount       = 256;
            m_pPendingFileWrite.BatchIntervalMs     = 10 * 1000;
            m_pPendingFileWrite.OnEnqueuedData      += FileWrite_OnEnqueuedData;
        }

        public static TDebugLogOutput Output
        {
            get { return m_eOutput; }
            set { m_eOutput = value; }
        }

        /// <summary>
        /// Read once per batch by the writer thread; while it is null or empty, batches are dropped
        /// without touching the disk.
        /// </summary>
        public static string TargetFile { get; set; }
        public static bool Verbose { get; set; }

        /// <summary>
        /// Only sinks currently enabled in Output are checked, so data still queued for a sink that
        /// was disabled later is not counted here.
        /// </summary>
        public static bool HasPendingData
        {
            get {
                if( Output.HasFlag(TDebugLogOutput.Console) )
                    if( NonBlockingConsole.HasPendingData ) return true;

                if( Output.HasFlag(TDebugLogOutput.File) )
                    if( m_pPendingFileWrite.Count > 0 ) return true;

                return false;
            }
        }

        // If bTerminate = true, the NonBlockingConsole-thread will also be joined
        // All logging will fail after bTerminate = true
        public static void WaitForPendingData(bool bTerminate = false)
        {
            // Each pass pushes out whatever is queued, sleeps 100 ms and checks again; the loop
            // ends only when no enabled sink reports pending data.
            while( HasPendingData )
            {
                // Report all pending data - This is required to 'flush'
                // when there isn't enough items enqueued to autoreport
                if( Output.HasFlag(TDebugLogOutput.Console) )
                    NonBlockingConsole.WritePendingData();

                if( Output.HasFlag(TDebugLogOutput.File) )
                    m_pPendingFileWrite.ReportPendingData();

                Thread.Sleep(100);
            }

            // The join comes after the flush loop, so the console thread is stopped only once its
            // queue is empty.
            if( bTerminate ) NonBlockingConsole.Join();
        }

        public static void Ping(string sName)
        {
            Ping(sName, Output);
        }

        /// <summary>
        /// Writes "name: PING" straight to the chosen sinks. It skips the level filter and the
        /// level prefix or timestamp that the regular sinks add, and the callback receives
        /// TDebugLevel.None.
        /// </summary>
        public static void Ping(string sName, TDebugLogOutput eOutputs)
        {
            if( string.IsNullOrEmpty(sName) ) throw new ArgumentNullException("sName");
            string sData = string.Format("{0}: PING", sName);

            if( eOutputs.HasFlag(TDebugLogOutput.Console) )
            {
                lock( m_pThreadLockConsole )
                {
                    NonBlockingConsole.WriteLine(sData);
                }
            }
            if( eOutputs.HasFlag(TDebugLogOutput.Network) )
            {
                lock( m_pThreadLockTrace )
                {
                    Trace.WriteLine(sData);
                }
            }
            if( eOutputs.HasFlag(TDebugLogOutput.Callback) )
            {
                OnDebugLogEvent(TDebugLevel.None, sData);
            }
            if( eOutputs.HasFlag(TDebugLogOutput.File) )
            {
                // The raw text is queued, so a ping line in the file has neither timestamp nor
                // level prefix, unlike lines from WriteToFile.
                m_pPendingFileWrite.Enqueue(sData, false);
            }
        }

        public static void SetLevel(TDebugLevel eNewLevel, bool bWriteToDebugLog = false)
        {
            // The notice goes through ForceWrite before the mask changes, so it appears even when
            // the old or new mask filters out Debug; nothing is written if the level is unchanged.
            if( bWriteToDebugLog && eNewLevel != m_eDebugLevel )
                ForceWrite(TDebugLevel.Debug, string.Format("Debug log level set to: {0}", eNewLevel));

            m_eDebugLevel = eNewLevel;
        }

        public static void Write(TDebugLevel eLevel, string sFormat, params object[] pArgs)
        {
            Write(null, eLevel, sFormat, pArgs);
        }

        public static void Write(Func<string, string> pFormatter, TDebugLevel eLevel, string sFormat, params object[] pArgs)
        {
            string sData;
            
            // With no arguments, the format string is used verbatim; a plain message containing
            // braces never reaches string.Format and can't throw.
            if( pArgs == null || pArgs.Length == 0 ) sData = sFormat;
            else
            {
                try
                {
                    sData = string.Format(sFormat, pArgs);
                }
                catch( FormatException )
                {
                    // A bad format string still produces an entry. For example, Write(Info, "{1}",
                    // "x") has only index 0, so string.Format throws and this records "Format
                    // exception in debug printout. Level: Info. Format: "{1}". Args: 1" at Error
                    // level.
                    sData = string.Format("Format exception in debug printout. Level: {0}. Format: {1}. Args: {2}",
                        eLevel,     sFormat == null ? "<null>" : string.Format("\"{0}\"", sFormat),     pArgs == null ? "<null>" : pArgs.Length.ToString());

                    eLevel = TDebugLevel.Error;
                }
            }

            Write(pFormatter, eLevel, sData);
        }

        public static void Write(Func<string, string> pFormatter, TDebugLevel eLevel, string sMessage)
        {
            // The formatter runs only on non-empty text. If it throws, the message is replaced by
            // a description naming the formatter's declaring type, the level and the original
            // text, and the level becomes Error.
            if( pFormatter != null && ! string.IsNullOrEmpty(sMessage) )
            {
                try
                {
                    sMessage = pFormatter(sMessage);
                }
                catch( ThreadAbortException ) { throw; }
                catch( Exception ex )
                {
                    sMessage = string.Format("Exception in format callback. Formatter: {0}.{1}. Level: {2}. Message: \"{3}\". Exception: {4}",
                        pFormatter.Method.DeclaringType.Namespace, pFormatter.Method.DeclaringType.Name, eLevel, sMessage, ex.Message);

                    eLevel = TDebugLevel.Error;
                }
            }

            Write(eLevel, sMessage);
        }

        public static void Write(TDebugLevel eLevel, string sMessage)
        {
            // A message passes only when its level and the current mask share a set bit; null or
            // empty text is dropped as well.
            if( (eLevel & m_eDebugLevel) == 0 ) return;
            if( string.IsNullOrEmpty(sMessage) ) return;
            
            ForceWrite(eLevel, sMessage);
        }

        /// <summary>
        /// Skips both the level filter and the empty-text check, so the message is written whatever
        /// the current level is.
        /// </summary>
        public static void ForceWrite(TDebugLevel eLevel, string sMessage)
        {
            ForceWrite(Output, eLevel, sMessage);
        }

        /// <summary>
        /// Each enabled sink runs in its own try block, in the order console, network, callback,
        /// file, so one failing sink doesn't stop the rest.
        /// </summary>
        private static void ForceWrite(TDebugLogOutput eOutput, TDebugLevel eLevel, string sMessage)
        {
            if( eOutput.HasFlag(TDebugLogOutput.Console) )
            {
                try { WriteToConsole(eLevel, sMessage); }
                catch( ThreadAbortException ) { throw; }
                catch { /* Ignore any exceptions (unlikely this should happen) */ }
            }

            if( eOutput.HasFlag(TDebugLogOutput.Network) )
            {
                try { WriteToNetwork(eLevel, sMessage); }
                catch( ThreadAbortException ) { throw; }
                catch { /* Ignore any exceptions (unlikely this should happen) */ }
            }

            if( eOutput.HasFlag(TDebugLogOutput.Callback) )
            {
                try { WriteToCallback(eLevel, sMessage); }
                catch( ThreadAbortException ) { throw; }
                catch { /* Ignore any exceptions (unlikely this should happen) */ }
            }

            if( eOutput.HasFlag(TDebugLogOutput.File) )
            {
                try { WriteToFile(eLevel, sMessage); }
                catch( ThreadAbortException ) { throw; }
                catch { /* Ignore any exceptions (unlikely this should happen) */ }
            }
        }

        /// <summary>
        /// Levels other than the five listed, such as All or combined flags, get no colour. Error
        /// goes to standard error and every other level to standard output.
        /// </summary>
        public static void WriteToConsole(TDebugLevel eLevel, string sData)
        {
            ConsoleColor? eColor    = null;

            switch( eLevel )
            {
                case TDebugLevel.None   : eColor = ConsoleColor.Blue; break;
                case TDebugLevel.Error  : eColor = ConsoleColor.Red; break;
                case TDebugLevel.Warning: eColor = ConsoleColor.Yellow; break;
                case TDebugLevel.Info   : eColor = ConsoleColor.White; break;
                case TDebugLevel.Debug  : eColor = ConsoleColor.Green; break;
            }

            lock( m_pThreadLockConsole )
            {
                // Write to the non-blocking console
                if( eLevel == TDebugLevel.Error ) NonBlockingConsole.WriteLine(TOutputStream.StdErr, sData, eColor);
                else                              NonBlockingConsole.WriteLine(TOutputStream.StdOut, sData, eColor);
            }
        }

        public static void WriteToNetwork(TDebugLevel eLevel, string sData)
        {
            // Network lines carry the numeric level prefix but no timestamp, e.g. an Error "disk
            // full" is sent as "1|disk full".
            string sMerged   = MergeLevelAndData(eLevel, sData, false);

            lock( m_pThreadLockTrace )
            {
                Trace.WriteLine(sMerged);
            }
        }

        public static void WriteToCallback(TDebugLevel eLevel, string sData)
        {
            // Handlers run synchronously on the logging thread; when this is reached through
            // ForceWrite, an exception from a handler is discarded there.
            OnDebugLogEvent(eLevel, sData);
        }

        public static void WriteToFile(TDebugLevel eLevel, string sData)
        {
            // File lines also get a timestamp. Enqueueing returns at once, and the disk write
            // happens later on the queue's worker thread.
            string sMerged   = MergeLevelAndData(eLevel, sData, true);
            if( string.IsNullOrEmpty(sMerged) ) return;

            // Add merged data to the queue of pending data-to-be-written
            m_pPendingFileWrite.Enqueue(sMerged, false);
        }

        // Remember/Note: This runs in a different thread than the one triggering this event
        private static void FileWrite_OnEnqueuedData(string[] pData)
        {
            if( pData == null || pData.Length == 0 ) return;
            // TargetFile is copied once, so every line of this batch goes to the same file even if
            // the property changes meanwhile.
            string sTargetFile = TargetFile;
            if( string.IsNullOrEmpty(sTargetFile) ) return;

            // Lines are joined with Environment.NewLine and the batch ends with one more, e.g.
            // ["a","b"] becomes "a", newline, "b", newline, so consecutive batches stay on
            // separate lines.
            string sData    = string.Format("{0}{1}", string.Join(Environment.NewLine, pData), Environment.NewLine);

            TryFileAppend(sTargetFile, sData);
            // Rotation is checked only after the append, and only when Timing.ElapsedMilliseconds
            // reports true for the 30,000 ms interval.
            if( Timing.ElapsedMilliseconds(ref m_iLastFileRotate, DELAY_BETWEEN_FILE_ROTATE_MS) ) TryFileRotate(sTargetFile);
        }

        private static void TryFileAppend(string sFilename, string sData)
        {
            try { FileAppend(sFilename, sData); }
            catch( ThreadAbortException ) { throw; }
            catch( Exception ex )
            {
                string sExTxt   = ex.ToString();

                // The failure is reported to every other enabled sink but not to File, because
                // queueing it there would send one more write to the file that just failed.
                ForceWrite(Output & ~TDebugLogOutput.File, TDebugLevel.Error, string.Format(
                    "Failed to write debuglog file \"{0}\": {1}", sFilename, sExTxt));
            }
        }

        private static void FileAppend(string sFilename, string sData)
        {
            // A missing file is created first through FileSystem.TouchFile. Each batch opens,
            // appends and closes the file, so no handle stays open between batches.
            if( ! File.Exists(sFilename) ) FileSystem.TouchFile(sFilename, false);
            using (StreamWriter pWriter = File.AppendText(sFilename))
            {
                if( pWriter == null ) throw new Exception(string.Format("Failed to open file for appending: \"{0}\"", sFilename));
                pWriter.Write(sData);
            }
        }

        private static void TryFileRotate(string sFilename)
        {
            bool bFailed    = false;

            // With the constants above, a file of 1,310,720 bytes or more is cut down to at most
            // its last 1,048,576 bytes, starting at a line boundary.
            try { FileRotate(sFilename, FILE_SIZE_MAXIMUM, FILE_SIZE_TRUNCATE_LIMIT, true); }
            catch( ThreadAbortException ) { throw; }
            catch( Exception ex )
            {
                string sExTxt   = ex.ToString();

                ForceWrite(Output & ~TDebugLogOutput.File, TDebugLevel.Error, string.Format(
                    "Failed to rotate debuglog file \"{0}\": {1}", sFilename, sExTxt));

                bFailed = true;
            }

            // After a failed rotation the file is deleted; the next append then recreates an empty
            // file through FileAppend instead of letting it keep growing.
            if( bFailed )
            {
                ForceWrite(Output & ~TDebugLogOutput.File, TDebugLevel.Warning, string.Format(
                    "Force deletion of debuglog file \"{0}\"", sFilename));

                try { File.Delete(sFilename);  }
                catch( ThreadAbortException ) { throw; }
                catch( Exception ex )
                {
                    ForceWrite(Output & ~TDebugLogOutput.File, TDebugLevel.Error, string.Format(
                        "Failed to delete debuglog file \"{0}\": {1}", sFilename, ex.Message));
                }
            }
        }
        
        /// <summary>
        /// Modifies the reference file in a way which ensures the final length does not exceed <code>iMaxFileSize</code>.<para />
        /// Note: The file will be locked for readwrite during the rotation process.<para />
        /// Note: If <code>bPreventLineCorruption</code> is set to <code>false</code>, the file might become <code>iTruncateSize</code>+1<para />
        /// </summary>
        /// <param name="sFilename">The reference file to modify</param>
        /// <param name="iMaxFileSize">The file size limit - a file rotate will be triggered once this exceeded</param>
        /// <param name="iTruncateSize">The number of characters to reserve based on the final end of the file</param>
        /// <param name="bPreventLineCorruption">Optional - finds the first ocurrance of \r or \n and truncates the data before this ocurrance</param>
        private static void FileRotate(string sFilename, int iMaxFileSize, int iTruncateSize, bool bPreventLineCorruption = false)
        {
            // (In)sanity check
            if( ! File.Exists(sFilename) ) return;

            // Read filesize
            FileInfo pFileInfo  = new FileInfo(sFilename);
            // Files below the threshold are left alone; the debug notice and the rewrite happen
            // only for oversized files.
            if( pFileInfo.Length < iMaxFileSize ) return;

            // Debug
            ForceWrite(Output & ~TDebugLogOutput.File, TDebugLevel.Debug, string.Format(
                "File rotate of \"{0}\". Limit size: {1}. Current size: {2}. Target size: {3}", sFilename, iMaxFileSize, pFileInfo.Length, iTruncateSize));
            
            // Open the file, lock the file and read to a temporary object
            using (FileStream pAppender = File.Open(sFilename, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                if( pAppender == null ) throw new Exception(string.Format("Failed to open file as read/write: \"{0}\"", sFilename));

                // Calculate position for cut
                long lOffset    = pAppender.Length - iTruncateSize;
                // With iMaxFileSize at least iTruncateSize, as with the constants here, the size
                // check above keeps this non-negative. Example: a 1,400,000-byte file gives
                // 1,400,000 - 1,048,576 = 351,424, and the last 1,048,576 bytes are read back.
                if( lOffset < 0 ) throw new Exception(string.Format("Calculated offset is less than zero: {0}", lOffset));

                // Seek to the truncation point
                pAppender.Seek(lOffset, SeekOrigin.Begin);

                // Read to the end
                using (StreamReader pReader = new StreamReader(pAppender, Encoding.Default, false, 1024, true))
                {
                    // Read remaining data
                    string sData    = pReader.ReadToEnd();
                    // If nothing was read, there is nothing to keep and the file stays as it is;
                    // the reader was opened with leaveOpen true so the same locked stream can be
                    // rewound and rewritten below.
                    if( string.IsNullOrEmpty(sData) ) return;

                    // Prevent any line from become corrupt?
                    if( bPreventLineCorruption )
                    {
                        int iLineBreak  = sData.IndexOfAny(new char[]{ '\r', '\n' });
                        // The cut usually lands mid-line, so the partial first line is dropped and
                        // the line break plus any leading whitespace is trimmed; if there is no
                        // line break at all, the text is kept whole.
                        if( iLineBreak >= 0 ) sData = sData.Substring(iLineBreak).TrimStart();
                    }

                    // Reset to start
                    pAppender.Position = 0;
                    // Setting the length before writing discards the old tail, and the writer then
                    // overwrites from position 0 while the FileShare.None lock is still held.
                    pAppender.SetLength(sData.Length);

                    // Write it again
                    using (StreamWriter pWriter = new StreamWriter(pAppender, Encoding.Default, 1024, true))
                    {
                        // The writer also leaves the stream open; disposing it flushes the text
                        // before the outer using closes the file and releases the lock.
                        pWriter.Write(sData);
                    }
                }
            }
        }

        private static string MergeLevelAndData(TDebugLevel eLevel, string sData, bool bAddTimestamp)
        {
            int iColorIndex     = GetColorIndex(eLevel);
            // Builds "index|text" with the text trimmed, and with bAddTimestamp prefixes
            // "timestamp:". For example, Warning with " low disk " gives "2|low disk", or
            // "<DateTime.Now.ToUnixTimestamp()>:2|low disk" for the file.
            string sMerged      = string.Format("{0}|{1}", iColorIndex, sData.Trim());

            if( bAddTimestamp ) sMerged = string.Format("{0}:{1}", DateTime.Now.ToUnixTimestamp(), sMerged);

            return sMerged;
        }

        private static int GetColorIndex(TDebugLevel eLevel)
        {
            // Numeric level code used as the line prefix: Error 1, Warning 2, Info 3, Debug 4, and
            // 0 for None, All or any other value.
            switch( eLevel )
            {
                case TDebugLevel.Error  : return 1;
                case TDebugLevel.Warning: return 2;
                case TDebugLevel.Info   : return 3;
                case TDebugLevel.Debug  : return 4;
            }
            return 0;
        }

        public static void Info(object pData)
        {
            // The object is turned into text with DumpToString and then goes through the same
            // level filter as a string message.
            Write(TDebugLevel.Info, pData.DumpToString());
        }

        public static void Info(string sMessage)
        {
            Write(TDebugLevel.Info, sMessage);
        }

        public static void Info(string sFormat, params object[] pArgs)
        {
            Write(TDebugLevel.Info, sFormat, pArgs);
        }

        public static void Info(Func<string, string> pFormatter, string sMessage)
        {
            Write(pFormatter, TDebugLevel.Info, sMessage);
        }

        public static void Info(Func<string, string>pFormatter, string sFormat, params object[] pArgs)
        {
            Write(pFormatter, TDebugLevel.Info, sFormat, pArgs);
        }

        public static void Warning(object pData)
        {
            Write(TDebugLevel.Warning, pData.DumpToString());
        }

        public static void Warning(string sMessage)
        {
            Write(TDebugLevel.Warning, sMessage);
        }

        public static void Warning(string sFormat, params object[] pArgs)
        {
            Write(TDebugLevel.Warning, sFormat, pArgs);
        }

        public static void Warning(Func<string, string> pFormatter, string sMessage)
        {
            Write(pFormatter, TDebugLevel.Warning, sMessage);
        }

        public static void Warning(Func<string, string> pFormatter, string sFormat, params object[] pArgs)
        {
            Write(pFormatter, TDebugLevel.Warning, sFormat, pArgs);
        }

        public static void Error(object pData)
        {
            Write(TDebugLevel.Error, pData.DumpToString());
        }

        public static void Error(string sMessage)
        {
            Write(TDebugLevel.Error, sMessage);
        }

        public static void Error(string sFormat, params object[] pArgs)
        {
            Write(TDebugLevel.Error, sFormat, pArgs);
        }

        public static void Error(Func<string, string> pFormatter, string sMessage)
        {
            Write(pFormatter, TDebugLevel.Error, sMessage);
        }

        public static void Error(Func<string, string> pFormatter, string sFormat, params object[] pArgs)
        {
            Write(pFormatter, TDebugLevel.Error, sFormat, pArgs);
        }
        
        public static void ErrorWithCallstack(object pData)
        {
            // The stack dump goes through the CallStack overload that takes a level. That overload
            // has no Conditional attribute, so the dump is written at Error level in release
            // builds too, unlike the parameterless CallStack.
            Write(TDebugLevel.Error, pData.DumpToString());

            CallStack(TDebugLevel.Error);
        }

        public static void ErrorWithCallstack(string sMessage)
        {
            Write(TDebugLevel.Error, sMessage);

            CallStack(TDebugLevel.Error);
        }

        public static void ErrorWithCallstack(string sFormat, params object[] pArgs)
        {
            Write(TDebugLevel.Error, sFormat, pArgs);

            CallStack(TDebugLevel.Error);
        }

        public static void ErrorWithCallstack(Func<string, string> pFormatter, string sMessage)
        {
            Write(pFormatter, TDebugLevel.Error, sMessage);

            CallStack(TDebugLevel.Error);
        }

        public static void ErrorWithCallstack(Func<string, string> pFormatter, string sFormat, params object[] pArgs)
        {
            Write(pFormatter, TDebugLevel.Error, sFormat, pArgs);

            CallStack(TDebugLevel.Error);
        }

        // These are stripped from release-mode builds
        [Conditional("DEBUG")]
        public static void Debug(object pData)
        {
            Write(TDebugLevel.Debug, pData.DumpToString());
        }

        // These are stripped from release-mode builds
        [Conditional("DEBUG")]
        public static void Debug(string sMessage)
        {
            Write(TDebugLevel.Debug, sMessage);
        }

        // These are stripped from release-mode builds
        [Conditional("DEBUG")]
        public static void Debug(string sFormat, params object[] pArgs)
        {
            Write(TDebugLevel.Debug, sFormat, pArgs);
        }

        // These are stripped from release-mode builds
        [Conditional("DEBUG")]
        public static void Debug(Func<string, string> pFormatter, string sMessage)
        {
            Write(pFormatter, TDebugLevel.Debug, sMessage);
        }

        // These are stripped from release-mode builds
        [Conditional("DEBUG")]
        public static void Debug(Func<string, string> pFormatter, string sFormat, params object[] pArgs)
        {
            Write(pFormatter, TDebugLevel.Debug, sFormat, pArgs);
        }

        // HID pipe traffic: written at Debug level, in the given colour on the console
        public static void HidPipe(string sMessage, ConsoleColor eColor = ConsoleColor.Green)
        {
            // Uses the same level and empty-text gates as Write, with Debug as the level; this
            // method is not Conditional, so it also runs in release builds.
            if( (TDebugLevel.Debug & m_eDebugLevel) == 0 ) return;
            if( string.IsNullOrEmpty(sMessage) ) return;

            if( Output.HasFlag(TDebugLogOutput.Console) )
            {
                lock( m_pThreadLockConsole ) NonBlockingConsole.WriteLine(TOutputStream.StdOut, sMessage, eColor);
            }
            // The other sinks get the message through ForceWrite with Console masked out, so the
            // console line isn't written a second time in the default Debug colour.
            ForceWrite(Output & ~TDebugLogOutput.Console, TDebugLevel.Debug, sMessage);
        }

        [Conditional("DEBUG")]
        public static void TraceLine(
            [System.Runtime.CompilerServices.CallerFilePath] string sCallerFilePath = "",
            [System.Runtime.CompilerServices.CallerLineNumber] int iCallerLineNumber = 0,
            [System.Runtime.CompilerServices.CallerMemberName] string sCallerMemberName = "")
        {
            // The compiler fills in caller file, line and member, so each call site gets its own
            // key, counter and timestamp.
            string sTemp    = string.Format("{0}:{1} - {2}", sCallerFilePath, iCallerLineNumber, sCallerMemberName);

            // Increment call count
            if( m_pTraceCount.ContainsKey(sTemp) ) m_pTraceCount[sTemp]++;
            else                                   m_pTraceCount[sTemp] = 1;
            int iCount  = m_pTraceCount[sTemp];

            // Mark timestamp
            long iLast  = 0;
            // Timing.NotStartedValue marks a first call with no previous timestamp. Only later calls
            // report the time since the previous hit.
            if( ! m_pTraceLast.TryGetValue(sTemp, out iLast) ) iLast = Timing.NotStartedValue;
            // First hit prints "path:42 - Run - Calls:1"; a second hit prints "path:42 - Run -
            // Calls: 2 - Last: Nms ago", where N is the milliseconds since the previous hit.
            m_pTraceLast[sTemp] = Timing.Start();

            // Merge
            if( iLast != Timing.NotStartedValue ) sTemp = string.Format("{0} - Calls: {1} - Last: {2}ms ago", sTemp, iCount, Timing.ElapsedMilliseconds(iLast));
            else                             sTemp = string.Format("{0} - Calls:{1}", sTemp, iCount);

            // Print
            Write(TDebugLevel.Debug, sTemp);
        }

        [Conditional("DEBUG")]
        public static void CallStack(int iDepth = 0, string sFormat = null, params object[] pArgs)
        {
            CallStack(TDebugLevel.Debug, iDepth, sFormat, pArgs);
        }

        public static void CallStack(TDebugLevel eLevel, int iDepth = 0, string sFormat = null, params object[] pArgs)
        {
            // The optional header is indented two spaces and goes through normal formatting and
            // filtering; the stack dump follows as a separate message at the same level.
            if( ! string.IsNullOrEmpty(sFormat) )
                Write(eLevel, "  " + sFormat, pArgs);

            Write(eLevel, GetCallStack(iDepth));
        }

        public static string GetCallStack(int iDepth = 0)
        {
            // prepare
            StringBuilder pBuilder      = new StringBuilder();
            // new StackTrace() captures the current thread's frames. Frame 0 is GetCallStack
            // itself, so iIndex is incremented before the first GetFrame and the dump starts at
            // frame 1.
            StackTrace pStackTrace      = new StackTrace();
            int iIndex                  = 0;
            
            pBuilder.AppendLine("---------- Dumping function call stack ----------");
            while(true)
            {
                iIndex++;
                StackFrame pStackFrame      = pStackTrace.GetFrame(iIndex);

                // File name and line number come from debug symbols and are null or 0 without
                // them. iDepth 3 prints frames 1 to 3; iDepth 0 prints every frame until GetFrame
                // returns null.
                if (pStackFrame != null) pBuilder.AppendLine(string.Format(
                    " [{0}] {1}.{2}({3}) called from {4}:{5}",
                    iIndex, pStackFrame.GetMethod().DeclaringType, pStackFrame.GetMethod().Name, ParameterString(pStackFrame.GetMethod().GetParameters()), pStackFrame.GetFileName(), pStackFrame.GetFileLineNumber()));
                else break;

                // Depth specified?
                if( iDepth > 0 && iIndex >= iDepth ) break;
            }

            pBuilder.AppendLine("-------------------------------------------------");
            return pBuilder.ToString();
        }

        private static string ParameterString(System.Reflection.ParameterInfo[] pParameters)
        {
            string sData;
            int iLength     = pParameters.Length;

            // Parameters are joined with ", " using ParameterInfo.ToString(); a method without
            // parameters gives an empty string, so the dump shows "Name()".
            if( iLength == 0 ) return "";

            sData = pParameters[0].ToString();
            for( int i = 1; i < iLength; i++ )
                sData += string.Format(", {0}", pParameters[i].ToString());

            return sData;
        }

        // NOTE: Localization
        public static string GetPresentationText(this TDebugLevel eDebugLevel)
        {
            // Extension method giving a display name for the six listed levels; any other value,
            // such as a combination of flags, yields "Not translated: " followed by the enum's own
            // text.
            switch( eDebugLevel )
            {
                case TDebugLevel.None           : return "None";
                case TDebugLevel.Error          : return "Error";
				case TDebugLevel.Warning        : return "Warning";
                case TDebugLevel.Info           : return "Info";
                case TDebugLevel.Debug          : return "Debug";
                case TDebugLevel.All            : return "All";
                default                         : break;
            }

            return NotTranslated(eDebugLevel);
        }

        private static string NotTranslated(Enum eEnum)
        {
            return string.Format("Not translated: {0}", eEnum);
        }
    }
}
