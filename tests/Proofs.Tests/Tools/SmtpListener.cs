/*
 * Runs a scripted SMTP server on a background task. The constructor starts listening on a
 * system-chosen loopback port and starts serving; the test sends mail to Port, and Received waits
 * for the task to end before returning every logged line joined by newlines. Connections are
 * handled one after another: a greeting, then one reply per command, with a data mode that only
 * logs lines until a lone dot. The serving task and Received share the line list, so every access
 * takes its lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Proofs.Tests.Tools
{
	/// <summary>
	/// A small SMTP listener on 127.0.0.1 for the mail test: it serves a given number of
	/// connections, answers every command with success (AUTH LOGIN included) and keeps each line
	/// the client sent.
	/// </summary>
	public sealed class SmtpListener : IDisposable
	{
		/// <summary>
		/// Port 0 lets the system pick a free port, which Port reads back after Start.
		/// </summary>
		private readonly TcpListener m_pListener = new TcpListener(IPAddress.Loopback, 0);
		private readonly List<String> m_pLines = new List<String>();
		/// <summary>
		/// Ends once the requested connections are served or an accept times out; Received waits on
		/// it.
		/// </summary>
		private readonly Task m_pTask;

		public SmtpListener(Int32 iConnections)
		{
			m_pListener.Start();
			m_pTask = Task.Run(() => Serve(iConnections));
		}

		public Int32 Port { get { return ((IPEndPoint)m_pListener.LocalEndpoint).Port; } }

		/// <summary>Waits until all connections are served, then gives what arrived.</summary>
		public String Received()
		{
			// Throws if the task has not ended within 15 s, rather than returning a partial log.
			if(!m_pTask.Wait(15000)) throw new TimeoutException("SMTP listener still waiting");
			lock(m_pLines) return String.Join("\n", m_pLines);
		}

		private void Serve(Int32 iConnections)
		{
			for(Int32 i = 0; i < iConnections; i++)
			{
				Task<TcpClient> pAccept = m_pListener.AcceptTcpClientAsync();
				// If no connection arrives within 10 s, serving ends and the remaining connections
				// are skipped.
				if(!pAccept.Wait(10000)) return;
				using TcpClient pClient = pAccept.Result;
				// A stalled client makes ReadLine fail after 10 s instead of hanging the task.
				pClient.ReceiveTimeout = 10000;
				using NetworkStream pStream = pClient.GetStream();
				using StreamReader pReader = new StreamReader(pStream, Encoding.ASCII);
				using StreamWriter pWriter = new StreamWriter(pStream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
				// Replies end in CRLF and AutoFlush sends each one at once; the greeting goes
				// first because the client waits for it.
				pWriter.WriteLine("220 localhost ready");
				Boolean bData = false;
				String sLine;
				while((sLine = pReader.ReadLine()) != null)
				{
					lock(m_pLines) m_pLines.Add(sLine);
					// Inside DATA every line is only logged; the lone dot ends the message and
					// gets the queued reply.
					if(bData) { if(sLine == ".") { bData = false; pWriter.WriteLine("250 queued"); } continue; }
					String sCommand = sLine.ToUpperInvariant();
					// The multi-line EHLO reply advertises AUTH LOGIN so that the client
					// authenticates.
					if(sCommand.StartsWith("EHLO")) pWriter.WriteLine("250-localhost\r\n250 AUTH LOGIN");
					else if(sCommand.StartsWith("AUTH LOGIN"))
					{
						// A bare AUTH LOGIN gets one extra 334 challenge, and the answer is
						// logged. When the client puts its first value on the command line, only
						// the second 334 exchange follows. The answers are read here directly,
						// outside the main loop.
						if(sCommand == "AUTH LOGIN") { pWriter.WriteLine("334 VXNlcm5hbWU6"); lock(m_pLines) m_pLines.Add(pReader.ReadLine()); }
						pWriter.WriteLine("334 UGFzc3dvcmQ6");
						lock(m_pLines) m_pLines.Add(pReader.ReadLine());
						pWriter.WriteLine("235 accepted");
					}
					else if(sCommand.StartsWith("DATA")) { bData = true; pWriter.WriteLine("354 go on"); }
					else if(sCommand.StartsWith("QUIT")) { pWriter.WriteLine("221 bye"); break; }
					else pWriter.WriteLine("250 OK");
				}
			}
		}

		public void Dispose()
		{
			// Only the listener is stopped; the serving task is not awaited here.
			m_pListener.Stop();
		}
	}
}
