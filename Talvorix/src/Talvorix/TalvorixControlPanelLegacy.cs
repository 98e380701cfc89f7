using System;
using System.Collections.Generic;
using System.Linq;
using Minenex.Tools.Extensions;
using System.Threading;
using UsbHid;

namespace Talvorix
{
	/// <summary>Implementation of Talvorix's Control Panel USB communication with simple HID tunnel.</summary>
	public sealed class TalvorixControlPanelLegacy : TalvorixControlPanelBase
	{
		#region Constants

		// While polling, the USB write timeout is essentially the sleeping time of the thread.
		// The write timeout should be small enough so that the thread can be responsive.
		private const int USB_POLL_TIMEOUT_MS = 100;

		#endregion

		#region Implementation

		/// <summary>(Usb) interaction thread</summary>
		private System.Threading.Thread m_pInteractionThread;
		private volatile byte[] m_pSynchronousTransferSend;
		private volatile byte[] m_pSynchronousTransferRecv;
		private System.IO.MemoryStream m_pSyncDataBuffer = new System.IO.MemoryStream(1024 * 1024);
		private System.IO.MemoryStream m_pLogDataBuffer = new System.IO.MemoryStream(1024 * 1024);
		private object m_pSynchronousTransferLock = new object();


		/// <summary>Create instance and thread, set current reporting mode.</summary>
		public TalvorixControlPanelLegacy(UsbHidBaseDevice pDevice)
			: base(pDevice)
		{
		}

		#endregion

		#region Interactor logic + thread

		/// <summary>Retrieve data to send over USB, splitted in to HID reports</summary>
		private static byte[][] GetHidReports(byte[] pData)
		{
			var pHidReports = new List<byte[]>();

			int iOffset = 0;
			// Each report carries at most 63 data bytes after its header byte. 130 bytes become
			// reports of 63, 63 and 4.
			int iLength = Minenex.Tools.Extensions.MathExtensions.Clamp(pData.Length, 0, 63);
			do
			{
				var pBuffer = new byte[64];
				// Header byte: bits 0-5 length, bit 6 control panel data, bit 7 more reports
				// follow.
				pBuffer[0] = (byte)iLength; // report length
				pBuffer[0] |= 1 << 6; // control panel data

				if (pData.Length > iOffset + iLength) // something left to write
				{
					pBuffer[0] |= 1 << 7;
				}

				Array.Copy(pData, iOffset, pBuffer, 1, iLength);
				pHidReports.Add(pBuffer);

				iOffset += iLength;
				iLength = Minenex.Tools.Extensions.MathExtensions.Clamp(pData.Length - iOffset, 0, 63);

			} while (iLength > 0);

			return pHidReports.ToArray();
		}

		/// <summary>Enabled/disable interaction thread, which in turn enables or disables data collection</summary>
		protected override void EnabledChanged(bool bEnabled)
		{
			base.EnabledChanged(bEnabled);

			if (bEnabled)
			{
				m_pInteractionThread = new System.Threading.Thread(ReadUsbThread);
				m_pInteractionThread.Name = "Control panel (legacy) USB interaction thread";
				m_pInteractionThread.Start();
			}
			else
			{
				if (m_pInteractionThread != null)
					m_pInteractionThread = null;
			}
		}

		// This is a blindly simple implementation for connecting to Talvorix control panel via USB and sending data back and forth.
		// The control panel transmits multiple HID reports for larger packets.
		// 
		// This implementation can transfer synchronous data (STK or similar) as well as asynchronous data which is used for low
		// bandwidth real-time debug data.
		// 
		private void ReadUsbThread()
		{
			// An empty payload still yields one zero-length report, which is sent whenever there
			// is nothing queued so the device can reply.
			var pNullReportData = GetHidReports(new byte[] { })[0];
			var pDataToSend = new Queue<byte[]>();

			while (m_bEnabled && UsbHidDevice != null)
			{
				if (m_pSynchronousTransferSend != null)
				{
					if (pDataToSend.Count > 0)
					{
						Minenex.Tools.DebugLog.Error("Previous synchronous message not sent, discarding {0} HID reports", pDataToSend.Count);
						pDataToSend.Clear();
					}

					foreach (var p in GetHidReports(m_pSynchronousTransferSend))
						pDataToSend.Enqueue(p);

					m_pSynchronousTransferSend = null;
				}

				byte[] pDataIn;
				var pDataOut = pDataToSend.Count > 0 ? pDataToSend.Dequeue() : pNullReportData;
				// Every read is paired with a write, because data only arrives in response to an
				// outgoing report.
				var eStatus = UsbHidDevice.Write(pDataOut, out pDataIn, USB_POLL_TIMEOUT_MS);

				if (eStatus != TUsbResult.Success) // device disconnected, ...
				{
					continue;
				}

				if (pDataIn == null || pDataIn.Length == 0)
				{
					continue;
				}

				bool bSync = (pDataIn[0] & (1 << 6)) > 0;
				bool bReadMore = (pDataIn[0] & (1 << 7)) > 0;
				// Bit 6 marks synchronous data and bit 7 means more reports of the same packet
				// follow.
				int iSize = pDataIn[0] & 0x3F; // 0011 1111

				if (iSize == 0)
				{
					continue;
				}

				if (bSync)
				{
					m_pSyncDataBuffer.Write(pDataIn, 1, iSize);

					if (!bReadMore)
					{
						if (m_pSynchronousTransferRecv != null)
							Minenex.Tools.DebugLog.Error("Previously received synchornous data not handled, discarding: {0}", m_pSynchronousTransferRecv.ToHexString(" ", true));

						// A completed reply overwrites any earlier one that TransferSync has not
						// picked up yet.
						m_pSynchronousTransferRecv = m_pSyncDataBuffer.ToArray();

						m_pSyncDataBuffer.SetLength(0);
						m_pSyncDataBuffer.Position = 0;
					}
				}
				else // data
				{
					// While the real-time log is inactive, log reports are dropped without being
					// buffered.
					if (!RealTimeLogActive)
						continue;

					m_pLogDataBuffer.Write(pDataIn, 1, iSize);

					if (!bReadMore)
					{
						RaiseLogDataRecv(m_pLogDataBuffer.ToArray());
						m_pLogDataBuffer.SetLength(0);
						m_pLogDataBuffer.Position = 0;
					}
				}

				Thread.Sleep(0);
			}
		}

		/// <summary>Transfer data with synchronous write and read</summary>
		protected override byte[] TransferSync(byte[] pData, int iTimeoutMs)
		{
			byte[] pReceived = null;

			// this method must be thread safe, because some tests create multiple tasks,
			// which place sync data on the bus simultaneously
			lock (m_pSynchronousTransferLock)
			{
				if (m_pSynchronousTransferSend != null)
					Minenex.Tools.DebugLog.Error("Previously synchronous data to send not handled, discarding: {0}", m_pSynchronousTransferSend.ToHexString(" ", true));

				// Clears any stale reply before publishing the request, so the wait loop only sees
				// a reply to this request.
				m_pSynchronousTransferRecv = null;
				m_pSynchronousTransferSend = pData;
				m_bAbortCurrentProgress = false;

				long iTimeout = Minenex.Tools.Timing.Start(iTimeoutMs);
				while (m_pSynchronousTransferRecv == null && !Minenex.Tools.Timing.TimeHasPassed(iTimeout) && !m_bAbortCurrentProgress)
				{
					Thread.Sleep(1);
				}

				pReceived = m_pSynchronousTransferRecv;
				m_pSynchronousTransferRecv = null;
			}

			// Null when the timeout passed or the transfer was aborted before a reply came in.
			return pReceived;
		}
		#endregion
	}
}
