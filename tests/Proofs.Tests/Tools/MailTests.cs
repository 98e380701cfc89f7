/*
 * Sends three messages through the static Mail class to an SmtpListener on loopback, then checks
 * what the listener recorded and how often Mail's static success, failure and completion events
 * fired. Send, TrySend and SendAsync each use one of the listener's three connections. Received
 * blocks until all three are served, so the content checks see every send. A fourth TrySend, to a
 * port that was just released, must fail and fire each failure event once. The handlers are
 * removed in finally because the events are static.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Minenex.Tools;
using Xunit;

namespace Proofs.Tests.Tools
{
	public class MailTests
	{
		/// <summary>
		/// Encodes text the way the assertions expect bodies and credentials on the wire: UTF-8
		/// bytes in base64.
		/// </summary>
		private static String Base64(String s) { return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s)); }

		[Fact]
		public void SendTrySendAndSendAsync_ReachTheListener_AndAFailedTrySendReportsOnce()
		{
			Int32 iSucceeded = 0, iFailed = 0, iCompletedOk = 0, iCompletedFailed = 0;
			Action pSucceeded = () => iSucceeded++;
			Action<Exception> pFailed = e => iFailed++;
			// Completion reports its outcome through the flag, so one handler counts both
			// successes and failures.
			Action<Boolean, Exception> pCompleted = (b, e) => { if(b) iCompletedOk++; else iCompletedFailed++; };
			Mail.TransmitSucceeded += pSucceeded;
			Mail.TransmitFailed += pFailed;
			Mail.TransmitCompleted += pCompleted;
			try
			{
				// Three connections, one for each send below.
				using(SmtpListener pSmtp = new SmtpListener(3))
				{
					MailHost pHost = new MailHost("127.0.0.1", pSmtp.Port, new MailAuth("alice", "secret"));
					// The sender has a display name and the two recipients are separated by a
					// semicolon; each recipient gets its own RCPT TO.
					Mail.Send(pHost, new MailData("Alice <alice@example.com>", "bob@example.com; carol@example.com", "First", "Body one"));
					Assert.True(Mail.TrySend(pHost, new MailData("alice@example.com", "bob@example.com", "Second", "Body two")));
					// Here host and port come in one string and no credentials are given; the task
					// must finish within 15 s.
					Assert.True(Mail.SendAsync(new MailHost(String.Format("127.0.0.1:{0}", pSmtp.Port), (MailAuth)null), new MailData("alice@example.com", "dave@example.com", "Third", "Body three")).Wait(15000));

					String sReceived = pSmtp.Received();
					Assert.Contains("MAIL FROM:<alice@example.com>", sReceived);
					Assert.Contains("RCPT TO:<carol@example.com>", sReceived);
					Assert.Contains("RCPT TO:<dave@example.com>", sReceived);
					Assert.Contains("From: \"Alice\" <alice@example.com>", sReceived);
					Assert.Contains("Subject: Third", sReceived);
					// Bodies are sent UTF-8 in base64; MailAuth's name and password come through AUTH LOGIN
					Assert.Contains(Base64("Body one"), sReceived);
					Assert.Contains("AUTH login " + Base64("alice") + "\n" + Base64("secret"), sReceived);
				}
				// By this point every send has finished, and each fired both success and
				// completion.
				Assert.Equal(3, iSucceeded);
				Assert.Equal(3, iCompletedOk);

				// Nobody listens on a port just freed: TrySend fails, each failure event fires once
				TcpListener pClosed = new TcpListener(IPAddress.Loopback, 0);
				pClosed.Start();
				// The port is read while the listener runs and then released, so nothing answers
				// on it afterwards.
				Int32 iClosedPort = ((IPEndPoint)pClosed.LocalEndpoint).Port;
				pClosed.Stop();
				Assert.False(Mail.TrySend(new MailHost("127.0.0.1", iClosedPort), new MailData("alice@example.com", "bob@example.com", "Lost", "Nobody")));
				Assert.Equal(1, iFailed);
				Assert.Equal(1, iCompletedFailed);
			}
			finally
			{
				Mail.TransmitSucceeded -= pSucceeded;
				Mail.TransmitFailed -= pFailed;
				Mail.TransmitCompleted -= pCompleted;
			}
		}
	}
}
