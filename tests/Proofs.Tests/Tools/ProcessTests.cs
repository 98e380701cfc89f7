using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Minenex.Tools;
using Xunit;

namespace Proofs.Tests.Tools
{
	public class ProcessTests
	{
		[Fact]
		public void Timing_StartElapsedAndTimeHasPassed()
		{
			Int64 iStart = Timing.Start();
			Thread.Sleep(60);
			Assert.InRange(Timing.ElapsedMilliseconds(iStart), 60, 10000);
			Assert.True(Timing.TimeHasPassed(iStart));

			// A start 125 s in the past: 125 s and 2 min; one 100 s ahead has not passed yet
			Int64 iPast = Timing.Start(-125000);
			Assert.InRange(Timing.ElapsedSeconds(iPast), 125, 135);
			Assert.Equal(2, Timing.ElapsedMinutes(iPast));
			Int64 iFuture = Timing.Start(100000);
			Assert.False(Timing.TimeHasPassed(iFuture));
			Assert.True(Timing.ElapsedMilliseconds(iFuture) < 0);
			Assert.False(Timing.TimeHasPassed(Timing.MaxValue));
			Assert.Throws<ArgumentException>(() => Timing.ElapsedSeconds(Timing.NotStartedValue));

			// The ref form fires once the delay is reached and restarts the timer
			Int64 iTimer = Timing.MinValue;
			Assert.True(Timing.ElapsedMilliseconds(ref iTimer, 50));
			Assert.False(Timing.ElapsedMilliseconds(ref iTimer, 50));
			Thread.Sleep(60);
			Assert.True(Timing.ElapsedMilliseconds(ref iTimer, 50));
			Assert.False(Timing.ElapsedMilliseconds(ref iTimer, 50));
		}

		[Fact]
		public void ForkExec_RunWaitAndFork_GiveExitCodeOutputAndDuration()
		{
			ForkExecResult pResult = ForkExec.Run("/bin/sh", "-c", "echo out one; echo err one >&2; sleep 1; echo out two; exit 3");
			Assert.Equal(3, pResult.ExitCode);
			Assert.False(pResult.Success);
			Assert.Equal("out one" + Environment.NewLine + "out two", pResult.StdOut);
			Assert.Equal("err one", pResult.StdErr);
			Assert.Contains("err one", pResult.Output);
			Assert.Equal(new[] { "\"-c\"", "\"echo out one; echo err one >&2; sleep 1; echo out two; exit 3\"" }, pResult.Arguments);
			// The run lasts at least the child's one-second sleep
			Assert.InRange(pResult.TotalDuration, 1000, 10000);
			Assert.True((pResult.ExitTime - pResult.StartTime).TotalMilliseconds >= 1000);

			// A timeout kills the child long before its own end; the timeout runs from just before
			// the start, so the measured run may be a little shorter than it
			ForkExecResult pKilled = ForkExec.Run("/bin/sleep", new[] { "20" }, false, 300);
			Assert.False(pKilled.Success);
			Assert.InRange(pKilled.TotalDuration, 200, 10000);

			Assert.Equal(5, ForkExec.Wait("/bin/sh", "-c", "exit 5"));
			Process pProcess = ForkExec.Fork("/bin/sleep", "0");
			Assert.True(pProcess.WaitForExit(10000));
			Assert.Equal(0, pProcess.ExitCode);
			ForkExec.DisposeProcess(pProcess);
			Assert.Throws<FileNotFoundException>(() => ForkExec.Run("/no/such/program", ""));

			ForkExec.Disabled = true;
			try
			{
				Assert.Equal(ForkExecExitCode.Disabled, ForkExec.Wait("/bin/sh", "-c", "exit 0"));
				Assert.Null(ForkExec.Fork("/bin/sh", "-c", "exit 0"));
			}
			finally
			{
				ForkExec.Disabled = false;
			}
		}

		[Fact]
		public void PidFile_WriteAddsThisProcessOnce_CleanupRemovesItOrTheFile()
		{
			String sPid = Process.GetCurrentProcess().Id.ToString();
			String sFile = Path.Combine(Path.GetTempPath(), "tools-" + Guid.NewGuid().ToString("N") + ".pid");
			try
			{
				Assert.True(PidFile.Write(sFile));
				Assert.True(PidFile.Write(sFile));
				Assert.Equal(sPid, File.ReadAllText(sFile));
				Assert.True(PidFile.Cleanup(sFile));
				Assert.False(File.Exists(sFile));

				// Other processes' PIDs stay; words that are no PID are dropped
				File.WriteAllText(sFile, "12 x 34\nignored");
				Assert.True(PidFile.Write(sFile));
				Assert.Equal("12 34 " + sPid, File.ReadAllText(sFile));
				Assert.True(PidFile.Cleanup(sFile));
				Assert.Equal("12 34", File.ReadAllText(sFile));
				Assert.False(PidFile.Write(""));
			}
			finally
			{
				File.Delete(sFile);
			}
		}
	}
}
