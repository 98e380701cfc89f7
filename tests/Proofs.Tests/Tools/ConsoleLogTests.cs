/*
 * Tests DebugLog output to the console, a callback, UDP and a rotating file, then
 * NonBlockingConsole and Interaction prompts, then platform detection. DebugLog and the console
 * are process-wide state, so each test redirects them, waits for the background writers and
 * restores the defaults in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Minenex.Tools;
using Xunit;

namespace Proofs.Tests.Tools
{
	/// <summary>
	/// Tests that change DebugLog's outputs or the process's console streams; they run one at a time.
	/// </summary>
	[CollectionDefinition("DebugLog and console", DisableParallelization = true)]
	public class DebugLogConsoleCollection { }

	/// <summary>
	/// Joins the collection that turns off parallel runs, because DebugLog and the console streams
	/// are shared by all tests.
	/// </summary>
	[Collection("DebugLog and console")]
	public class ConsoleLogTests
	{
		/// <summary>Polls (at most 10 s) until the condition holds; the writer threads work in the background.</summary>
		private static void WaitFor(Func<Boolean> pCondition, String sWhat)
		{
			// Polls 200 times at 50 ms for up to 10 s, then asserts once more so a timeout fails
			// with sWhat.
			for(Int32 i = 0; i < 200 && !pCondition(); i++) Thread.Sleep(50);
			Assert.True(pCondition(), sWhat);
		}

		private static String Read(String sFile)
		{
			// The logger may still hold the file open, so the read allows others to write to and
			// delete it.
			using(FileStream pStream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			using(StreamReader pReader = new StreamReader(pStream)) return pReader.ReadToEnd();
		}

		[Fact]
		public void DebugLog_LevelsGoToConsoleFileCallbackAndNetwork_AndTheFileRotates()
		{
			// A log file already past the rotation size (1.25 MiB): the first write cuts it back to whole lines
			String sFile = Path.Combine(Path.GetTempPath(), "tools-" + Guid.NewGuid().ToString("N") + ".log");
			// The file is 80000 lines of 18 bytes each, 1,440,000 bytes in all, which is above the
			// 1.25 MiB (1,310,720 bytes) rotation size.
			File.WriteAllText(sFile, String.Concat(Enumerable.Range(0, 80000).Select(i => String.Format("old line {0:D8}\n", i))));

			List<String> pEvents = new List<String>();
			Action<TDebugLevel, String> pHandler = (e, s) => { lock(pEvents) pEvents.Add(e + " " + s); };
			StringWriter pOut = new StringWriter(), pErr = new StringWriter();
			TextWriter pOldOut = Console.Out, pOldErr = Console.Error;
			using UdpClient pUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8090));
			pUdp.Client.ReceiveTimeout = 5000;
			try
			{
				Console.SetOut(pOut);
				Console.SetError(pErr);
				DebugLog.OnDebugLogEvent += pHandler;
				DebugLog.TargetFile = sFile;
				DebugLog.Output = TDebugLogOutput.Console | TDebugLogOutput.Network | TDebugLogOutput.Callback | TDebugLogOutput.File;
				// With true, setting the level also logs a Debug event naming the new levels, so
				// Warning is filtered out afterwards.
				DebugLog.SetLevel(TDebugLevel.Error | TDebugLevel.Info, true);
				DebugLog.Info("info {0}", 1);
				DebugLog.Warning("filtered warning");
				DebugLog.Error("error {0}", 2);
				// A format with too few arguments is logged as an Error carrying the format and
				// the arguments, instead of throwing.
				DebugLog.Info("bad format {0} {1}", 1);
				// Lets the queued writes finish before the callback events are checked.
				DebugLog.WaitForPendingData();

				lock(pEvents)
				{
					Assert.Contains("Debug Debug log level set to: Error, Info", pEvents);
					Assert.Contains("Info info 1", pEvents);
					Assert.Contains("Error error 2", pEvents);
					Assert.Contains("Error Format exception in debug printout. Level: Info. Format: \"bad format {0} {1}\". Args: 1", pEvents);
					Assert.DoesNotContain(pEvents, s => s.Contains("filtered warning"));
				}

				// Network: level number and text, sent to MINENEX_DEBUGLOG_HOST (127.0.0.1 in the tests)
				List<String> pDatagrams = new List<String>();
				IPEndPoint pFrom = null;
				// Datagrams read "level|text"; the loop stops once the Error line (level 1)
				// arrives, or after 50 datagrams.
				while(pDatagrams.Count < 50 && !pDatagrams.Contains("1|error 2" + Environment.NewLine))
					pDatagrams.Add(Encoding.UTF8.GetString(pUdp.Receive(ref pFrom)));
				Assert.Contains("3|info 1" + Environment.NewLine, pDatagrams);

				WaitFor(() => pOut.ToString().Contains("info 1") && pErr.ToString().Contains("Format exception"), "console output");
				// Errors go to standard error only, so "error 2" must not appear on standard
				// output.
				Assert.DoesNotContain("error 2", pOut.ToString());
				Assert.DoesNotContain("filtered warning", pOut.ToString() + pErr.ToString());

				WaitFor(() => Read(sFile).Contains("|error 2"), "file output");
				String sLog = Read(sFile);
				// Each file line is a number, a colon, then the same "level|text" as the datagram.
				Assert.Matches("(?m)^[0-9]+:3\\|info 1$", sLog);
				Assert.Matches("(?m)^[0-9]+:1\\|error 2$", sLog);
				// Rotation cut the file to about 1 MiB at a line boundary: the oldest lines are
				// gone, and the newest old line is kept before the new entries.
				Assert.InRange(sLog.Length, 1000000, 1024 * 1024 + 4096);
				Assert.Matches("^old line [0-9]{8}\n", sLog);
				Assert.DoesNotContain("old line 00000000", sLog);
				Assert.Contains("old line 00079999\n", sLog);
			}
			finally
			{
				// Puts DebugLog back to network output and all levels, so later tests start from
				// the same state.
				DebugLog.Output = TDebugLogOutput.Network;
				DebugLog.SetLevel(TDebugLevel.All);
				DebugLog.TargetFile = null;
				DebugLog.OnDebugLogEvent -= pHandler;
				Console.SetOut(pOldOut);
				Console.SetError(pOldErr);
				File.Delete(sFile);
			}
		}

		[Fact]
		public void NonBlockingConsole_WritesInOrder_AndInteractionReadsStandardInput()
		{
			StringWriter pOut = new StringWriter(), pErr = new StringWriter();
			TextWriter pOldOut = Console.Out, pOldErr = Console.Error;
			TextReader pOldIn = Console.In;
			List<String> pPrompts = new List<String>();
			Func<String> pReadLine = () => Console.In.ReadLine();
			Action<String> pWrite = s => pPrompts.Add(s);
			try
			{
				Console.SetOut(pOut);
				Console.SetError(pErr);
				NonBlockingConsole.Write("first ");
				NonBlockingConsole.WriteLine("line");
				NonBlockingConsole.WriteLine(TOutputStream.StdErr, "to stderr", ConsoleColor.Red);
				NonBlockingConsole.WriteLine("second line");
				// Writes are queued for a background writer; this flushes them, and WaitFor covers
				// the time until they reach the streams.
				NonBlockingConsole.WritePendingData();
				WaitFor(() => pOut.ToString().Contains("second line") && pErr.ToString().Contains("to stderr"), "console output");
				// Standard output holds only its own lines in order; the line sent to standard
				// error does not appear in it.
				Assert.Equal("first line" + Environment.NewLine + "second line" + Environment.NewLine, pOut.ToString());
				Assert.Equal("to stderr" + Environment.NewLine, pErr.ToString());

				// The program answers prompts from standard input; an unclear reply asks again
				Console.SetIn(new StringReader("maybe\nJa\nnej\nProofs User\n"));
				Interaction.OnWaitForInput += pReadLine;
				Interaction.OnWrite += pWrite;
				Assert.True(Interaction.WaitForYesNo("Continue with {0}?", "step 2"));
				Assert.False(Interaction.WaitForYesNo("Again?"));
				Assert.Equal("Proofs User", Interaction.WaitForInput("Your name:"));
				// Yes/no prompts get " (y/n) " appended and input prompts get a trailing space.
				Assert.Equal(new[] { "Continue with step 2? (y/n) ", "Continue with step 2? (y/n) ", "Again? (y/n) ", "Your name: " }, pPrompts);
			}
			finally
			{
				Interaction.OnWaitForInput -= pReadLine;
				Interaction.OnWrite -= pWrite;
				Console.SetIn(pOldIn);
				Console.SetOut(pOldOut);
				Console.SetError(pOldErr);
			}
		}

		[Fact]
		public void Platform_IsLinuxHere_AndRequirePlatformLogsIt()
		{
			Assert.True(OperatingSystem.IsLinux(), "these expectations are Linux ones");
			Assert.Equal(OperatingSystemType.Linux, Platform.GetOperatingSystemType());
			Assert.Equal("Linux", Platform.GetOperatingSystemName());
			Assert.False(Platform.IsWindows);

			List<String> pEvents = new List<String>();
			Action<TDebugLevel, String> pHandler = (e, s) => { lock(pEvents) pEvents.Add(s); };
			DebugLog.OnDebugLogEvent += pHandler;
			DebugLog.Output = TDebugLogOutput.Callback;
			try
			{
				// Check with a name logs the expected name; TryCheck without one logs only the
				// current platform.
				RequirePlatform.Check("Linux");
				Assert.True(RequirePlatform.TryCheck());
				lock(pEvents)
				{
					Assert.Contains("[RequirePlatform] Current platform: Linux, expected platform name: \"Linux\".", pEvents);
					Assert.Contains("[RequirePlatform] Current platform: Linux.", pEvents);
				}
			}
			finally
			{
				DebugLog.Output = TDebugLogOutput.Network;
				DebugLog.OnDebugLogEvent -= pHandler;
			}
		}
	}
}
