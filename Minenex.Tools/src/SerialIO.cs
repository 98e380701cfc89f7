using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using System.IO;
using Minenex.Tools.Extensions;

namespace Minenex.Tools
{
    /// <summary>
    /// SerialIO is a wrapper for a .NET SerialPort with expanded functionality.
    /// </summary>
    /// <remarks>
    /// <para>Type example (?) for byte stuffing (POSIX):
    /// <code>
    /// SerialIO pSerialIO = new SerialIO("COM1", 19200);
    /// pSerialIO.SetFrame(0x5b, 0x5d);
    /// pSerialIO.AddByteStuffing(0x5b, new byte[] { 0x5d, 0xbb });
    /// pSerialIO.AddByteStuffing(0x5d, new byte[] { 0x5d, 0xbd });
    /// pSerialIO.ResetInBuffer();
    /// byte[] pResponse = pSerialIO.WriteSync(new byte[] { 0x38, 0x31, 0x5b, 0x58 }, 0, 200, 30, -1);
    /// pSerialIO.ClosePort();
    /// </code>
    /// </para>
    /// <para>Type example (?) for byte stuffing (alternative protocol):
    /// <code>
    /// SerialIO pSerialIO = new SerialIO("COM1", 19200);
    /// pSerialIO.SetFrame(0x23, 0x0d);
    /// pSerialIO.AddByteStuffing(0x24, new byte[] { 0x5e, 0x5e });
    /// pSerialIO.AddByteStuffing(0x5e, new byte[] { 0x5e, 0x5c });
    /// pSerialIO.ResetInBuffer();
    /// byte[] pResponse = pSerialIO.WriteSync(new byte[] { 0x31, 0x31, 0x24, 0x32, 0x53 }, 0, 200, 30, -1);
    /// pSerialIO.ClosePort();
    /// </code>
    /// </para>
    /// </remarks>
    public class SerialIO : IDisposable
    {
        private const int DEFAULT_SERIAL_READ_TIMEOUT = 200;
        private const int DEFAULT_SERIAL_WRITE_TIMEOUT = 500;
        private const int MEMORY_STREAM_BUFFER_SIZE = 512;
        private const int SERIAL_READ_BUFFER_SIZE = 128;

        private string m_sPortName;
        private int m_iBaudRate;
        private SerialPort m_pSerialPort;
        private MemoryStream m_pBytesToSend;
        private MemoryStream m_pBytesToEncode;
        private MemoryStream m_pEncodedBytes;
        private MemoryStream m_pDecodedBytes;
        private byte[] m_pBuffer;
        private int m_iBufferPos;
        private int m_iBufferLength;

        private bool m_bUseFrame;
        private byte m_iStartByte;
        private byte m_iStopByte;
        private Dictionary<byte, byte[]> m_pByteStuffing;

        private bool m_bDisposed = false;

        /// <summary>
        /// Initializes a new instance of the SerialIO class
        /// </summary>
        public SerialIO()
        {
            m_pBytesToSend = new MemoryStream(MEMORY_STREAM_BUFFER_SIZE);
            m_pBytesToEncode = new MemoryStream(MEMORY_STREAM_BUFFER_SIZE);
            m_pEncodedBytes = new MemoryStream(MEMORY_STREAM_BUFFER_SIZE);
            m_pDecodedBytes = new MemoryStream(MEMORY_STREAM_BUFFER_SIZE);
            m_pBuffer = new byte[SERIAL_READ_BUFFER_SIZE];
            m_iBufferPos = 0;
            m_iBufferLength = 0;

            m_bUseFrame = false;
            m_iStartByte = 0xff;
            m_iStopByte = 0xff;
            m_pByteStuffing = new Dictionary<byte, byte[]>();
        }

        /// <summary>
        /// Initializes a new instance of the SerialIO class with the port name and baud rate
        /// </summary>
        /// <param name="sPortName">Port number, i.e. COM1</param>
        /// <param name="iBaudRate">Baud rate, i.e. 19200</param>
        public SerialIO(string sPortName, int iBaudRate) : this()
        {
            SetPortName(sPortName);
            SetBaudRate(iBaudRate);
        }

        /// <summary>
        /// Disposes of SerialIO resources
        /// </summary>
        public void Dispose()
        {
            if (!m_bDisposed)
            {
                m_bDisposed = true;

                // Errors are swallowed so Dispose never throws; a second call does nothing.
                try { DisposeSerialPort(); }
                catch { }
            }
        }

        /// <summary>
        /// Disposes SerialPort resource
        /// </summary>
        private void DisposeSerialPort()
        {
            if (m_pSerialPort == null) return;

            try
            {
                if (m_pSerialPort.IsOpen)
                {
                    m_pSerialPort.DiscardInBuffer();
                    m_pSerialPort.DiscardOutBuffer();
                }
            }
            catch (ThreadAbortException) { throw; }
            catch (Exception xEx) { DebugLog.Error(FMT, "Failed to discard serial port buffers: {0}", xEx.Message); }

            try
            {
                if (m_pSerialPort.IsOpen) m_pSerialPort.Close();
            }
            catch (ThreadAbortException) { throw; }
            catch (Exception xEx) { DebugLog.Error(FMT, "Failed to close serial port: {0}", xEx.Message); }

            try
            {
                // Disposal errors are ignored; the field is cleared in all cases so the object
                // counts as closed.
                try { m_pSerialPort.Dispose(); }
                catch (ThreadAbortException) { throw; }
                catch (Exception) { }
            }
            finally
            {
                m_pSerialPort = null;
            }
        }

        /// <summary>
        /// Gets whether the serial port is open
        /// </summary>
        public bool IsPortOpen
        {
            get
            {
                return m_pSerialPort != null && m_pSerialPort.IsOpen;
            }
        }

        /// <summary>
        /// Gets the port name
        /// </summary>
        public string PortName
        {
            get
            {
                return m_sPortName;
            }
        }

        /// <summary>
        /// Gets the baud rate
        /// </summary>
        public int BaudRate
        {
            get
            {
                return m_iBaudRate;
            }
        }

        /// <summary>
        /// Opens the com port using the current port name and baud rate
        /// </summary>
        /// <remarks>The com port should only be opened once, a call to this method twice or once after the com port has been opened previously, will cause an invalid operation exception</remarks>
        public void OpenPort()
        {
            // A non-null port means it was never closed through ClosePort or DisposeSerialPort,
            // even if it is no longer open.
            if (m_pSerialPort != null) throw new InvalidOperationException("Cannot open serial port: port already open (or not closed properly)");
            if (string.IsNullOrEmpty(m_sPortName)) throw new InvalidOperationException("Cannot open serial port: no port name has been defined");
            if (m_iBaudRate <= 0) throw new InvalidOperationException("Cannot open serial port: no baud rate has been defined");

            m_pSerialPort = new SerialPort(m_sPortName, m_iBaudRate);

            try { m_pSerialPort.Open(); }
            catch (ThreadAbortException) { throw; }
            catch (Exception xEx)
            {
                // Clears the field so a later OpenPort is not refused by the null check above.
                DisposeSerialPort();
                throw new InvalidOperationException(string.Format("Failed to open serial port: \"{0}\" (baud rate: {1})", m_sPortName, m_iBaudRate), xEx);
            }

            // Line settings are applied after Open; SerialPort accepts property changes on an open
            // port.
            m_pSerialPort.ReadTimeout = DEFAULT_SERIAL_READ_TIMEOUT;
            m_pSerialPort.WriteTimeout = DEFAULT_SERIAL_WRITE_TIMEOUT;
            m_pSerialPort.DataBits = 8;
            m_pSerialPort.Handshake = Handshake.None;
            m_pSerialPort.StopBits = StopBits.One;
            m_pSerialPort.Parity = Parity.None;
        }

        /// <summary>
        /// Closes the com port
        /// </summary>
        public void ClosePort()
        {
            if (!IsPortOpen) return;

            // Unread data is logged before the port and its buffers are thrown away.
            ResetInBuffer();
            DisposeSerialPort();
        }

        /// <summary>
        /// Sets the com port name to use on the next open port call
        /// </summary>
        /// <param name="sPortName">The new port name, i.e. COM1</param>
        /// <remarks>If the com port is already open, closing and opening with the new port will be performed</remarks>
        public void SetPortName(string sPortName)
        {
            // A blank or whitespace name is stored as null, so OpenPort refuses it.
            if (sPortName != null && sPortName.Trim().Length == 0) sPortName = null;

            if (sPortName != m_sPortName)
            {
                DebugLog.Info(FMT, "Change serial port from \"{0}\" to \"{1}\"", m_sPortName, sPortName);

                // if not open, just store the port name for next open port call
                if (!IsPortOpen)
                {
                    m_sPortName = sPortName;
                    return;
                }

                // if open, close, set port name, open
                ClosePort();
                m_sPortName = sPortName;
                // If reopening fails the new name is kept and the port stays closed.
                OpenPort();
            }
        }

        /// <summary>
        /// Sets the com port baud rate to use on the next open port call
        /// </summary>
        /// <param name="iBaudRate">The new baud rate, i.e. 19200</param>
        /// <remarks>If the com port is already open, closing and opening with the new baud rate will be performed</remarks>
        public void SetBaudRate(int iBaudRate)
        {
            if (iBaudRate == m_iBaudRate) return;

            DebugLog.Info(FMT, "Change serial baud rate from {0} to {1}", m_iBaudRate, iBaudRate);

            // if not open, just store the baud rate for next open port call
            if (!IsPortOpen)
            {
                m_iBaudRate = iBaudRate;
                return;
            }

            // if open, close, set baud rate, open
            ClosePort();
            m_iBaudRate = iBaudRate;
            // If reopening fails the new rate is kept and the port stays closed.
            OpenPort();
        }

        /// <summary>
        /// Sets the com port frame (used when sending and reading)
        /// </summary>
        /// <param name="iStart">The start byte, i.e. 0x2a</param>
        /// <param name="iStop">The stop byte, i.e. 0x0d</param>
        public void SetFrame(byte iStart, byte iStop)
        {
            m_bUseFrame = true;
            m_iStartByte = iStart;
            m_iStopByte = iStop;
        }

        /// <summary>
        /// Adds byte stuffing settings for send and read operations
        /// </summary>
        /// <param name="iNeedle">The byte to look for when sending or reading, i.e. 0x7b</param>
        /// <param name="pReplace">The replacement bytes, i.e. [0x7c, 0x9c]</param>
        /// <remarks>Currently if we are in frame mode, the start and stop byte will not be byte stuffed</remarks>
        public void AddByteStuffing(byte iNeedle, byte[] pReplace)
        {
            // Each needle maps to exactly one escape sequence; adding the same needle twice is an
            // error.
            if (m_pByteStuffing.ContainsKey(iNeedle)) throw new ArgumentException(string.Format("Byte stuffing key ({0}) already added", iNeedle.ToString("x2")));
            // Decoding and frame reading assume exactly two bytes per escape; a null array throws
            // NullReferenceException here.
            if (pReplace.Length != 2) throw new ArgumentException(string.Format("Byte stuffing with other than 2 bytes not supported, {0} given", pReplace.Length));

            // The first escape byte should itself be a needle; otherwise a literal byte of that
            // value would be taken as the start of an escape when decoding.
            m_pByteStuffing[iNeedle] = pReplace;
        }

        /// <summary>
        /// Resets the input buffer, emptying serial port buffer
        /// </summary>
        public void ResetInBuffer()
        {
            if (m_pSerialPort == null) return;

            // read, log and discard unread data
            try
            {
                // Bytes still queued in the driver are read out only so they can be logged before
                // being discarded.
                if (m_pSerialPort.BytesToRead > 0)
                {
                    byte[] pUnreadData = new byte[m_pSerialPort.BytesToRead];
                    m_pSerialPort.Read(pUnreadData, 0, pUnreadData.Length);
                    DebugLog.Error(FMT, "Discarding unread serial bytes: {0}", pUnreadData.ToHexString(" ", true, false));
                }
                m_pSerialPort.DiscardInBuffer();
            }
            catch (ThreadAbortException) { throw; }
            catch (Exception) { }

            // log and discard extra read bytes values
            if (m_iBufferPos < m_iBufferLength)
                DebugLog.Error(FMT, "Discarding previously read serial data: {0}", m_pBuffer.Slice(m_iBufferPos, m_iBufferLength - m_iBufferPos).ToHexString(" ", true, false));
            // Bytes left in the local read buffer are dropped too, so the next read starts fresh
            // from the port.
            m_iBufferPos = 0;
            m_iBufferLength = 0;
        }

        /// <summary>
        /// Write bytes and sync read reply bytes using the com port
        /// </summary>
        /// <param name="pData">The bytes to write, i.e. [0x01, 0x7d, 0x02]</param>
        /// <param name="iWriteTimeoutMs">The write timeout, i.e. 1000ms</param>
        /// <param name="iReadTimeoutMs">The read time out, i.e. 10000ms</param>
        /// <param name="iWaitBeforeReadMs">The time to wait before listening for read, i.e. 100ms, set to 0 to disable</param>
        /// <param name="iTimeToReadFromFirstByteMs">Milliseconds after first byte is read in order to garantee that reply is fully read - or -1 to use com port default behavior</param>
        /// <returns>The read bytes</returns>
        public byte[] WriteSync(IEnumerable<byte> pData, int iWriteTimeoutMs, int iReadTimeoutMs, int iWaitBeforeReadMs, int iTimeToReadFromFirstByteMs)
        {
            if (m_pSerialPort == null) throw new InvalidOperationException("Failed to write to serial port: port is not open");
            return WriteSyncInternal(pData, iWriteTimeoutMs, iReadTimeoutMs, iWaitBeforeReadMs, iTimeToReadFromFirstByteMs);
        }

        /// <summary>
        /// Write bytes and sync read reply bytes using the com port
        /// </summary>
        /// <param name="pData">The bytes to write, i.e. [0x01, 0x7d, 0x02]</param>
        /// <param name="iWriteTimeoutMs">The write timeout, i.e. 1000ms</param>
        /// <param name="iReadTimeoutMs">The read time out, i.e. 10000ms</param>
        /// <param name="iWaitBeforeReadMs">The time to wait before listening for read, i.e. 100ms, set to 0 to disable</param>
        /// <param name="iTimeToReadFromFirstByteMs">Milliseconds after first byte is read in order to garantee that reply is fully read - or -1 to use com port default behavior</param>
        /// <returns>The read bytes</returns>
        private byte[] WriteSyncInternal(IEnumerable<byte> pData, int iWriteTimeoutMs, int iReadTimeoutMs, int iWaitBeforeReadMs, int iTimeToReadFromFirstByteMs)
        {
            // Stale input is flushed first so that a late reply to an earlier command is not taken
            // as this reply.
            ResetInBuffer();
            int iTimeToSend = Write(pData, iWriteTimeoutMs);

            if (iWaitBeforeReadMs > 0)
            {
                Thread.Sleep(iWaitBeforeReadMs);
                // Time spent sleeping counts against transmit time, so the read timeout is
                // extended only by any transmit time still left.
                iTimeToSend -= iWaitBeforeReadMs;
            }
            if (iTimeToSend < 0) iTimeToSend = 0;

            // For example, 8 ms transmit and a 30 ms wait gives -22, clamped to 0, so the read
            // waits just iReadTimeoutMs.
            return Read(iTimeToSend + iReadTimeoutMs, iTimeToReadFromFirstByteMs);
        }

        /// <summary>
        /// Write bytes to the serial port
        /// </summary>
        /// <param name="pData">The bytes to write, i.e. [0x01, 0x7d, 0x02]</param>
        /// <param name="iTimeoutMs">The write timeout, i.e. 1000ms</param>
        /// <returns>The time it will take all bytes to be send (baud rate dependent)</returns>
        private int Write(IEnumerable<byte> pData, int iTimeoutMs)
        {
            if (m_pSerialPort == null) throw new InvalidOperationException("Failed to write to serial port: port is not open");

            // The port's timeout is changed only for this write and restored afterwards so later
            // writes keep the default.
            int iTimeout = m_pSerialPort.WriteTimeout;
            m_pSerialPort.WriteTimeout = iTimeoutMs;
            try { return WriteInternal(pData); }
            catch (ThreadAbortException) { throw; }
            catch (Exception) { throw; }
            finally { if (m_pSerialPort != null) m_pSerialPort.WriteTimeout = iTimeout; }
        }

        /// <summary>
        /// Write bytes to the serial port
        /// </summary>
        /// <param name="pData">The bytes to write, i.e. [0x01, 0x7d, 0x02]</param>
        public void Write(IEnumerable<byte> pData)
        {
            if (m_pSerialPort == null) throw new InvalidOperationException("Failed to write to serial port: port is not open");
            int iTimeToSend = WriteInternal(pData);
            // Blocks for roughly the transmit time so the bytes are on the wire before returning.
            Thread.Sleep(iTimeToSend);
        }

        /// <summary>
        /// Write bytes to the serial port
        /// </summary>
        /// <param name="pData">The bytes to write, i.e. [0x01, 0x7d, 0x02]</param>
        /// <returns>The time it will take all bytes to be send (baud rate dependent)</returns>
        private int WriteInternal(IEnumerable<byte> pData)
        {
            // Non-empty only if an earlier write was interrupted before its finally block ran.
            if(m_pBytesToSend.Length > 0) DebugLog.Error(FMT, "Discarding outgoing serial data: {0}", m_pBytesToSend.ToArray().ToHexString(" ", true, false));
            m_pBytesToSend.SetLength(0);

            // The frame bytes are added outside encoding, so they are never stuffed even when they
            // are needles.
            if (m_bUseFrame) m_pBytesToSend.WriteByte(m_iStartByte);

            if (m_pByteStuffing.Count > 0)
            {
                m_pBytesToEncode.SetLength(0);
                // The sequence is enumerated twice; it must yield the same bytes each time.
                m_pBytesToEncode.Write(pData.ToArray(), 0, pData.Count());
                ByteStuffingEncode(m_pByteStuffing, m_pBytesToEncode, m_pEncodedBytes);
                m_pBytesToSend.Write(m_pEncodedBytes.ToArray(), 0, (int)m_pEncodedBytes.Length);
            }
            else
            {
                m_pBytesToSend.Write(pData.ToArray(), 0, pData.Count());
            }

            if (m_bUseFrame) m_pBytesToSend.WriteByte(m_iStopByte);

            try
            {
                m_pSerialPort.Write(m_pBytesToSend.ToArray(), 0, (int)m_pBytesToSend.Length);
                // Returns the wire time in ms assuming 8 bits per byte, e.g. 20 bytes at 19200
                // baud gives 20*8000/19200 = 8 ms; start and stop bits are not counted.
                return ((int)m_pBytesToSend.Length * 8000 / m_pSerialPort.BaudRate);
            }
            catch (IOException xEx)
            {
                DebugLog.Warning(FMT, "Force serial port close due to IO error: {0}", xEx.Message);
                // An IO error leaves the port unusable, so it is closed and disposed; the caller
                // must call OpenPort again.
                ClosePort();
                throw;
            }
            catch (TimeoutException xEx)
            {
                throw new TimeoutException(string.Format("Serial write timeout (limit: {0}ms)", m_pSerialPort.WriteTimeout), xEx);
            }
            finally
            {
                // Cleared on every path so the next write does not log these bytes as discarded.
                m_pBytesToSend.SetLength(0);
            }
        }

        /// <summary>
        /// Read bytes from the serial port
        /// </summary>
        /// <param name="iTimeoutMs">The timeous in milliseconds, i.e. the maximum time to wait for first byte to be read</param>
        /// <param name="iTimeToReadFromFirstByteMs">Milliseconds after first byte is read in order to garantee that reply is fully read - or -1 to use com port default behavior</param>
        /// <returns>The read bytes</returns>
        public byte[] Read(int iTimeoutMs, int iTimeToReadFromFirstByteMs = -1)
        {
            if (m_pSerialPort == null) throw new InvalidOperationException("Failed to read from serial port: port is not open");
            // Same save and restore pattern as Write; the timeout applies to each underlying port
            // read.
            int iTimeout = m_pSerialPort.ReadTimeout;
            m_pSerialPort.ReadTimeout = iTimeoutMs;
            try { return ReadInternal(iTimeToReadFromFirstByteMs).ToArray(); }
            catch (ThreadAbortException) { throw; }
            catch (Exception) { throw; }
            finally { if (m_pSerialPort != null) m_pSerialPort.ReadTimeout = iTimeout; }
        }

        /// <summary>
        /// Read bytes from the serial port
        /// </summary>
        /// <returns>The read bytes</returns>
        public byte[] Read()
        {
            if (m_pSerialPort == null) throw new InvalidOperationException("Failed to read from serial port: port is not open");
            return ReadInternal(-1).ToArray();
        }

        /// <summary>
        /// Read bytes from the serial port
        /// </summary>
        /// <param name="iTimeToReadFromFirstByteMs">Milliseconds after first byte is read in order to garantee that reply is fully read - or -1 to use com port default behavior</param>
        /// <returns>The read bytes</returns>
        private IEnumerable<byte> ReadInternal(int iTimeToReadFromFirstByteMs)
        {
            List<byte> pBytesRead = new List<byte>();

            try
            {
                IEnumerable<byte> pReadBytes = GetNextMessageBytes();
                // An empty first read counts as a timeout, so callers never receive an empty
                // reply.
                if (pReadBytes == null || pReadBytes.IsEmpty()) throw new TimeoutException("Serial port timeout");

                pBytesRead.AddRange(pReadBytes);
            }
            catch (ThreadAbortException) { throw; }
            catch (Exception) { throw; }

            if (iTimeToReadFromFirstByteMs > 0)
            {
                int iTimeout = m_pSerialPort.ReadTimeout;
                // Each read waits at most 10 ms (or less if the window is shorter), so the loop
                // can check the deadline often.
                m_pSerialPort.ReadTimeout = Math.Min(iTimeToReadFromFirstByteMs, 10);

                // give the com port some time to read everything it could get
                long iTime = Timing.Start(iTimeToReadFromFirstByteMs);
                while (!Timing.TimeHasPassed(iTime))
                {
                    try
                    {
                        IEnumerable<byte> pReadBytes = GetNextMessageBytes();
                        if (pReadBytes == null || pReadBytes.IsEmpty())
                        {
                            // An empty read only means no data yet; keep polling until the window
                            // passes.
                            continue;
                        }
                        pBytesRead.AddRange(pReadBytes);
                    }
                    catch (ThreadAbortException) { throw; }
                    catch (IOException) { throw; }
                    catch (Exception) { continue; }
                }
                // Restored only on normal exit; a ThreadAbortException leaves the short timeout in
                // place.
                if (m_pSerialPort != null) m_pSerialPort.ReadTimeout = iTimeout;
            }

            if (m_pByteStuffing.Count > 0)
            {
                // With stuffing active, zero or one byte is returned undecoded, since no two-byte
                // escape can fit.
                if (pBytesRead.Count() <= 1) return pBytesRead;

                ByteStuffingDecode(m_pByteStuffing, pBytesRead.ToArray(), m_pDecodedBytes);
                // The decoded stream is shared state, so the array copy must be taken before the
                // next read reuses it.
                return m_pDecodedBytes.ToArray();
            }
            else
            {
                return pBytesRead;
            }
        }

        /// <summary>
        /// Read all bytes in framing mode until we receive a suitable stop byte
        /// </summary>
        /// <returns>The read bytes</returns>
        private IEnumerable<byte> GetNextMessageBytes()
        {
            MemoryStream pBytesRead = new MemoryStream(MEMORY_STREAM_BUFFER_SIZE);

            if (!m_bUseFrame)
            {
                return ReadAllBytes();
            }

            // find start byte
            byte iInByte;
            // Bytes before the start byte are dropped silently; a read timeout here propagates and
            // ends the message.
            while ((iInByte = ReadNextByte()) != m_iStartByte)
            {
            }

            // read eventual start bytes... works for now, but may not be 100% alright
            while ((iInByte = ReadNextByte()) == m_iStartByte) { }

            // read until stop
            byte iStop = m_iStopByte;
            if (m_pByteStuffing.ContainsKey(iStop))
            {
                // could be in middle of byte stuffing, read 2 and loop as long as we don't read 2 stops or 2 start/end bytes of a stuffing
                LinkedList<byte> pBytesWindow = new LinkedList<byte>();
                pBytesWindow.AddLast(iInByte);
                pBytesWindow.AddLast(ReadNextByte());

                // The loop ends only when the second byte is the stop byte and the pair is not the
                // stuffing sequence for it; the stop byte itself is never stored.
                while (pBytesWindow.ElementAt(1) != iStop ||
                      (m_pByteStuffing[iStop][0] == pBytesWindow.First() &&
                       m_pByteStuffing[iStop][1] == pBytesWindow.ElementAt(1)))
                {
                    pBytesRead.WriteByte(pBytesWindow.First());
                    pBytesWindow.RemoveFirst();
                    pBytesWindow.AddLast(ReadNextByte());
                }

                // The last byte before the stop is still in the window and must be flushed here.
                pBytesRead.WriteByte(pBytesWindow.First());
            }
            else
            {
                // The first payload byte was already consumed while skipping start bytes.
                pBytesRead.WriteByte(iInByte);
                while ((iInByte = ReadNextByte()) != iStop)
                {
                    pBytesRead.WriteByte(iInByte);
                }
            }

            // get result
            return pBytesRead.ToArray();
        }

        /// <summary>
        /// Reads the next byte from buffer or serial port
        /// </summary>
        /// <returns>The next byte</returns>
        private byte ReadNextByte()
        {
            // if we've read all bytes in the buffer, we need to read more
            if (m_iBufferPos >= m_iBufferLength)
            {
                m_iBufferPos = 0;
                m_iBufferLength = 0;

                // read bytes
                try { m_iBufferLength = m_pSerialPort.Read(m_pBuffer, m_iBufferPos, SERIAL_READ_BUFFER_SIZE); }
                catch (IOException xEx)
                {
                    DebugLog.Warning(FMT, "Force serial port close due to IO error: {0}", xEx.Message);
                    ClosePort();
                    throw;
                }
                catch (TimeoutException xEx) { throw new TimeoutException(string.Format("Serial read timeout (limit: {0}ms)", m_pSerialPort.ReadTimeout), xEx); }
                // A return of -1 is treated as a timeout; the length is reset so the buffer stays
                // empty.
                if (m_iBufferLength == -1)
                {
                    m_iBufferLength = 0;
                    throw new TimeoutException("Mono compat timeout");
                }
            }

            return m_pBuffer[m_iBufferPos++];
        }

        private IEnumerable<byte> ReadAllBytes()
        {
            if (m_iBufferPos >= m_iBufferLength)
            {
                m_iBufferPos = 0;
                m_iBufferLength = 0;

                // read bytes
                try { m_iBufferLength = m_pSerialPort.Read(m_pBuffer, m_iBufferPos, SERIAL_READ_BUFFER_SIZE); }
                catch (IOException xEx)
                {
                    DebugLog.Warning(FMT, "Force serial port close due to IO error: {0}", xEx.Message);
                    ClosePort();
                    throw;
                }
                catch (TimeoutException xEx) { throw new TimeoutException(string.Format("Serial read timeout (limit: {0}ms)", m_pSerialPort.ReadTimeout), xEx); }
                if (m_iBufferLength == -1)
                {
                    m_iBufferLength = 0;
                    throw new TimeoutException("Mono compat timeout");
                }
            }
            // Returns whatever is buffered, up to 128 bytes; when not framing there are no message
            // boundaries.
            int iReadCount = (m_iBufferLength - m_iBufferPos).Clamp(0, SERIAL_READ_BUFFER_SIZE);
            // This is a deferred query over the shared buffer and must be enumerated before the
            // buffer is refilled.
            IEnumerable<byte> aRet = m_pBuffer.Skip(m_iBufferPos).Take(iReadCount);
            m_iBufferPos += iReadCount;
            return aRet;
        }


        /// <summary>
        /// Encodes to be encoded bytes based on lookup table
        /// </summary>
        /// <param name="pLookUp">Dictionary containing needle/replacement bytes for byte stuffing, i.e. needle 0x7d, replacement [0x7c, 0xac]</param>
        /// <param name="pToEncode">The memory stream containing the bytes to encode</param>
        /// <param name="pEncoded">The memory stream to to write encoded bytes to</param>
        public static void ByteStuffingEncode(Dictionary<byte, byte[]> pLookUp, MemoryStream pToEncode, MemoryStream pEncoded)
        {
            pEncoded.SetLength(0);
            // Every needle becomes its two escape bytes; bytes that are not needles pass through
            // unchanged.
            foreach (byte iByte in pToEncode.ToArray())
            {
                if (pLookUp.ContainsKey(iByte)) foreach (byte iReplaceByte in pLookUp[iByte]) pEncoded.WriteByte(iReplaceByte);
                else pEncoded.WriteByte(iByte);
            }
        }

        /// <summary>
        /// Decodes encoded bytes based on lookup table
        /// </summary>
        /// <param name="pLookUp">Dictionary containing needle/replacement bytes for byte stuffing, i.e. needle 0x7d, replacement [0x7c, 0xac]</param>
        /// <param name="pData">The encoded bytes</param>
        /// <param name="pDecoded">The memory stream to write decoded bytes to</param>
        public static void ByteStuffingDecode(Dictionary<byte, byte[]> pLookUp, byte[] pData, MemoryStream pDecoded)
        {
            pDecoded.SetLength(0);
            bool bPass = false;
            int iError = 0;
            for (int iPos = 0; iPos < pData.Length; iPos++)
            {
                bPass = false;
                foreach (var pPair in pLookUp)
                {
                    // The escape sequence's first byte marks an escape; a match on it alone is not
                    // enough.
                    if (pPair.Value[0] != pData[iPos]) continue;

                    // Records the byte after a possible escape so that an incomplete escape can be
                    // reported.
                    iError = iPos + 1;
                    // An escape-start byte as the final byte cannot be completed and raises the
                    // exception below.
                    if (iPos + 1 >= pData.Length) continue;
                    if (pPair.Value[1] != pData[iPos + 1]) continue;

                    pDecoded.WriteByte(pPair.Key);
                    // Skips the second escape byte; the loop increment moves past the first.
                    iPos += pPair.Value.Length - 1;
                    iError = 0;
                    bPass = true;
                    break;
                }

                // An escape-start byte not followed by a valid second byte for any entry makes the
                // whole reply invalid.
                if (iError > 0) throw new SerialByteStuffingException(string.Format("Unescaped byte detected character 0x{0} position {1} (data: {2})", pData[Math.Min(iError, pData.Length - 1)].ToHexString(true), iError, pData.ToHexString(" ", true, false)));
                if (!bPass) pDecoded.WriteByte(pData[iPos]);
            }
        }

        private string FMT(string sMessage)
        {
            return string.Format("SerialIO: {0}", sMessage);
        }
    }
}
