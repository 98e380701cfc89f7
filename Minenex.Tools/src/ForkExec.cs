using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Minenex.Tools.Extensions;

namespace Minenex.Tools
{
	/// <summary>
	/// Provides simple methods for spawning and controlling child processes. A child process
	/// can be forked asynchronously or synchronously; the parent process can wait for the
	/// child process to end, track its progress via events, pipe output messages and force
	/// the process to finish after a configurable timeout limit.
	/// </summary>
	public static class ForkExec
	{
		/// <summary>
		/// Occurs before the process is started.
		/// </summary>
		public static event Action PreProcessStart;
		
		/// <summary>
		/// Occurs after the process was started, even when it didnt start.
		/// </summary>
		public static event Action PostProcessStart;

		/// <summary>
		/// Gets or sets a value indicating whether the process is disabled.
		/// </summary>
		/// <value><c>true</c> if disabled; otherwise, <c>false</c>.</value>
		public static bool Disabled { get; set; }

		//  ===========================================================================

		/// <summary>
		/// Starts a process with the specified parameters and waits for it to
		/// complete. If the process fails to start, the exit code will be -1025.
		/// </summary>
		/// <returns>The exit code from the process.</returns>
		/// <param name="sFileName">Process filename.</param>
		/// <param name="pArguments">Process command line arguments.</param>
		public static Int32 Wait(String sFileName, params Object[] pArguments)
		{
			// Strings are quoted with inner quotes escaped; other values are appended via ToString
			// unquoted, so a null element throws here.
			String sArguments = EscapeCommandLineArguments(pArguments);
			return Wait(sFileName, sArguments);
		}

		/// <summary>
		/// Starts a process with the specified parameters and waits for it to
		/// complete. If the process fails to start, the exit code will be -1025.
		/// </summary>
		/// <returns>The exit code from the process.</returns>
		/// <param name="sFileName">Process filename.</param>
		/// <param name="sArguments">Process command line arguments.</param>
		public static Int32 Wait(String sFileName, String sArguments)
		{
			// The existence check runs before the Disabled check, so a missing executable throws
			// even when spawning is disabled.
			if(!File.Exists(sFileName))
				throw new FileNotFoundException(String.Format("Executable not found: {0}", sFileName));

			// Disabled, ForkFailed and WaitFailed (exit code unreadable) are reserved values that
			// callers can tell apart from real exit codes.
			if(Disabled)
				return ForkExecExitCode.Disabled;

			// Fork returns null both when disabled and when Start fails; Disabled was already
			// handled above, so null here means a start failure.
			Process pProcess = Fork(sFileName, sArguments);
			if(pProcess == null)
				return ForkExecExitCode.ForkFailed;
			Int32 iExitCode = -1;
			try
			{
				// Waits without a timeout; a hung child blocks this thread indefinitely.
				pProcess.WaitForExit();
				iExitCode = pProcess.ExitCode;
			}
			catch(ThreadAbortException)
			{
				// ThreadAbortException is rethrown explicitly so the catch-all below never turns
				// an abort into a -1026 result.
				throw;
			}
			catch
			{
				iExitCode = ForkExecExitCode.WaitFailed;
			}
			finally
			{
				// The process is disposed on every path, so the caller never receives it and
				// cannot read output.
				DisposeProcess(pProcess);
				pProcess = null;
			}
			return iExitCode;
		}

		/// <summary>
		/// Starts a new process and returns immediately. The Process object can
		/// be used for further communication. NOTE: This method doesn't wait until
		/// the process has exited, which makes the output and exit code unavailable.
		/// </summary>
		/// <returns>The process.</returns>
		/// <param name="sFileName">Process filename.</param>
		/// <param name="pArguments">Process command line arguments.</param>
		public static Process Fork(String sFileName, params Object[] pArguments)
		{
			String sArguments = EscapeCommandLineArguments(pArguments);
			return Fork(sFileName, sArguments);
		}

		/// <summary>
		/// Starts a new process and returns immediately. The Process object can
		/// be used for further communication. NOTE: This method doesn't wait until
		/// the process has exited, which makes the output and exit code unavailable.
		/// </summary>
		/// <returns>The process.</returns>
		/// <param name="sFileName">Process filename.</param>
		/// <param name="sArguments">Process command line arguments.</param>
		public static Process Fork(String sFileName, String sArguments)
		{
			// The same existence check as in Wait; relative names are resolved against the current
			// directory, not PATH.
			if(!File.Exists(sFileName))
				throw new FileNotFoundException(String.Format("Executable not found: {0}", sFileName));

			if(Disabled)
				return null;
		    
			// UseShellExecute is false, so FileName must be an executable, not a document or URL.
			Process pProcess = new Process();
			pProcess.StartInfo.FileName = sFileName;
		    pProcess.StartInfo.Arguments = sArguments;
            pProcess.StartInfo.UseShellExecute = false;

			// Pre start
			if(PreProcessStart != null)
				PreProcessStart();

			// Start process
			try
			{
				// Pre and post start events bracket Start; the post event fires from finally, even
				// when Start failed and null is returned.
				pProcess.Start();
			}
			catch(ThreadAbortException)
			{
				throw;
			}
			catch(Exception ex)
			{
				// Failed to even start process
				DisposeProcess(pProcess);
				// On failure the exception is logged and swallowed; the only signal to the caller
				// is the null return.
				pProcess = null;
				String sCommand = sFileName;
				if(!String.IsNullOrEmpty(sArguments))
					sCommand = String.Format("{0} {1}", sCommand, sArguments);
				DebugLog.Error(FMT, "Failed to start process \"{0}\": {1}", sCommand, ex.Message);
			}
			finally
			{
				// Post start
				if(PostProcessStart != null)
					PostProcessStart();
			}
			// The caller owns the returned process and must pass it to DisposeProcess.
			return pProcess;
		}

		//  ===========================================================================

		/// <summary>
		/// Run the process, wait for exit and then return the exit code and,
		/// optionally, the application's output and errors.
		/// </summary>
		/// <returns>The final exit code.</returns>
		/// <param name="sFileName">Path to the target application.</param>
		/// <param name="sArguments">Command line arguments to pass to the
		/// application, spearated by spaces (separate arguments with spaces in
		/// them using double quote characters).</param>
		public static ForkExecResult Run(String sFileName, String sArguments)
		{
			// -1 disables the supervisor thread because only positive timeouts start it.
			return Run(sFileName, sArguments, false, -1, null);
		}

		/// <summary>
		/// Run the process, wait for exit and then return the exit code and,
		/// optionally, the application's output and errors.
		/// </summary>
		/// <returns>The final exit code.</returns>
		/// <param name="sFileName">Path to the target application.</param>
		/// <param name="pArguments">Command line arguments to pass to the
		/// application.</param>
		public static ForkExecResult Run(String sFileName, params String[] pArguments)
		{
			return Run(sFileName, pArguments, false, -1);
		}

		/// <summary>
		/// Run the process, wait for exit and then return the exit code and,
		/// optionally, the application's output and errors.
		/// </summary>
		/// <returns>The final exit code.</returns>
		/// <param name="sFileName">Path to the target application.</param>
		/// <param name="pArguments">Command line arguments to pass to the
		/// application.</param>
		/// <param name="bPipeOutput">Write process' output to stdout?</param>
		/// <param name="pEnvironment">Environment variables to set for the process.</param>
		public static ForkExecResult Run(String sFileName, String[] pArguments, Boolean bPipeOutput, IDictionary<String,String> pEnvironment = null)
		{
			return Run(sFileName, pArguments, bPipeOutput, -1, pEnvironment);
		}

		/// <summary>
		/// Run the process, wait for exit and then return the exit code and,
		/// optionally, the application's output and errors.
		/// </summary>
		/// <returns>The final exit code.</returns>
		/// <param name="sFileName">Path to the target application.</param>
		/// <param name="sArguments">Command line arguments to pass to the
		/// application, spearated by spaces (separate arguments with spaces in
		/// them using double quote characters).</param>
		/// <param name="bPipeOutput">Write process' output to stdout?</param>
		/// <param name="pEnvironment">Environment variables to set for the process.</param>
		public static ForkExecResult Run(String sFileName, String sArguments, Boolean bPipeOutput, IDictionary<String,String> pEnvironment = null)
		{
			return Run(sFileName, sArguments, bPipeOutput, -1, pEnvironment);
		}

		/// <summary>
		/// Run the specified file with the given parameters and wait for it to
		/// complete. Optionally pipe all output to stdout. If a timeout exceeds,
		/// send a kill signal to process and wait for it to exit.
		/// </summary>
		/// <returns>The process.</returns>
		/// <param name="sFileName">Filename.</param>
		/// <param name="pArguments">Parameters.</param>
		/// <param name="iTimeoutMs">Maximum time without activity before killing process. Set to '-1' to disable timeout.</param>
		/// <param name="bPipeOutput">If set to <c>true</c> b pipe output.</param>
		/// <param name="pEnvironment">Environment variables to set for the process.</param>
		public static ForkExecResult Run(String sFileName, String[] pArguments, Boolean bPipeOutput, Int32 iTimeoutMs, IDictionary<String,String> pEnvironment = null)
		{
			String sArguments = EscapeCommandLineArguments(pArguments);
			return Run(sFileName, sArguments, bPipeOutput, iTimeoutMs, pEnvironment);
		}

		/// <summary>
		/// Run the specified file with the given parameters and wait for it to
		/// complete. Optionally pipe all output to stdout. If a timeout exceeds,
		/// send a kill signal to process and wait for it to exit.
		/// </summary>
		/// <returns>The process.</returns>
		/// <param name="sFileName">Filename.</param>
		/// <param name="sArguments">Parameters.</param>
		/// <param name="iTimeoutMs">Maximum time without activity before killing process. Set to '-1' to disable timeout.</param>
		/// <param name="bPipeOutput">If set to <c>true</c> b pipe output.</param>
		/// <param name="pEnvironment">Environment variables to set for the process.</param>
		public static ForkExecResult Run(String sFileName, String sArguments, Boolean bPipeOutput, Int32 iTimeoutMs, IDictionary<String,String> pEnvironment = null)
		{
			if(!File.Exists(sFileName))
				throw new FileNotFoundException(String.Format("Executable not found: {0}", sFileName));

			ForkExecResult pResult = new ForkExecResult();
			pResult.Application = sFileName;
			// Parses the escaped string back into a list for reporting; a null sArguments throws
			// here, before the Disabled check.
			pResult.Arguments = sArguments.ParseArguments(' ');
			
			if(Disabled)
			{
				pResult.ExitCode = ForkExecExitCode.Disabled;
				pResult.StdErr = "ForkExec disabled";
				pResult.Output = pResult.StdErr;
				return pResult;
			}
			
			// Each run gets its own state so concurrent Run calls on different threads keep
			// separate output buffers.
			ForkExecState pState = new ForkExecState();
			pState.TimeoutMs = iTimeoutMs;
			pState.PipeOutput = bPipeOutput;
			Process pProcess = new Process();
			// The state must be registered before Start, otherwise early output events would find
			// no entry and be dropped.
			lock(m_pProcessStates)
			{
				m_pProcessStates.Add(pProcess, pState);
			}

			// start a separate thread to wait for timeout and kill the process
			if(iTimeoutMs > 0)
			{
				// The supervisor starts before the process does, so its sleep also covers start
				// time; the timeout is a total wall-clock limit, not an inactivity limit.
				Thread pThread = new Thread(ProcessSupervisorThread);
				pThread.Name = String.Format("Supervisor ({0}ms) of process: {1} {2}", iTimeoutMs, sFileName, sArguments);
				pThread.IsBackground = true;
				pThread.Start(pProcess);
			}

			// Both streams are redirected; they must then be read asynchronously below, or a child
			// filling a pipe buffer could block forever.
			pProcess.StartInfo = new ProcessStartInfo(sFileName, sArguments);
			pProcess.StartInfo.UseShellExecute = false;
			pProcess.StartInfo.CreateNoWindow = true;
			pProcess.StartInfo.RedirectStandardOutput = true;
			pProcess.StartInfo.RedirectStandardError = true;
			if(pEnvironment != null)
			{
				// Set user-defined environment variables
				foreach(KeyValuePair<String,String> kvPair in pEnvironment)
					pProcess.StartInfo.EnvironmentVariables[kvPair.Key] = kvPair.Value;
			}

			// Pre start
			if(PreProcessStart != null)
				PreProcessStart();

			// Start process
			pResult.StartTime = DateTime.UtcNow;
			// Timing starts just before Start so TotalDuration includes process launch.
			Int64 lTimingIdentity = Timing.Start();
			
			try
			{
				pProcess.Start();
			}
			catch(ThreadAbortException)
			{
				throw;
			}
			catch(Exception ex)
			{
				// Failed to even start process
				lock(m_pProcessStates)
				{
					// Unregistering first lets the supervisor find no entry and exit without
					// touching the disposed process.
					m_pProcessStates.Remove(pProcess);
				}
				DisposeProcess(pProcess);
				pProcess = null;
				String sCommand = sFileName;
				if(!String.IsNullOrEmpty(sArguments))
					sCommand = String.Format("{0} {1}", sCommand, sArguments);
				DebugLog.Error(FMT, "Failed to start process \"{0}\": {1}", sCommand, ex.Message);

				// Initialize result and return directly
				pResult.TotalDuration = Timing.ElapsedMilliseconds(lTimingIdentity);
				pResult.ExitTime = DateTime.UtcNow;
				pResult.ExitCode = ForkExecExitCode.ForkFailed;
				pResult.StdErr = ex.Message;
				pResult.Output = pResult.StdErr;
				// Start failure returns -1025 with the exception message as both StdErr and
				// Output.
				return pResult; // <-- DONE
			}
			finally
			{
				// Post start
				if(PostProcessStart != null)
					PostProcessStart();
			}

			// Register events
			pProcess.OutputDataReceived += OutputDataReceived;
			// Handlers are attached after Start but before BeginOutputReadLine, which is the order
			// the Process class requires to receive every line.
			pProcess.ErrorDataReceived += ErrorDataReceived;

			// Start async reading of redirected output and error.
			pProcess.BeginOutputReadLine();
			pProcess.BeginErrorReadLine();

			try
			{
				pProcess.WaitForExit();
				pResult.ExitCode = pProcess.ExitCode;
			}
			catch(InvalidOperationException ex)
			{
				DebugLog.Error(FMT, "Failed to retrieve process exit code: {0}", ex.Message);
				// WaitFailed marks a process that ran but whose exit code could not be read.
				pResult.ExitCode = ForkExecExitCode.WaitFailed;
			}

			// Setup result
			pResult.TotalDuration = Timing.ElapsedMilliseconds(lTimingIdentity);
			pResult.ExitTime = DateTime.UtcNow;

			// Wait a bit for data to pipe
			Thread.Sleep(200);
			// After the 200 ms grace for trailing output events, piped runs also wait until the
			// shared console queue is empty, which includes other threads' output.
			if(bPipeOutput)
			{
				while(NonBlockingConsole.HasPendingData)
					Thread.Yield();
			}

			// Reading is cancelled and handlers detached before disposal so no late event lands on
			// a discarded state.
			pProcess.CancelOutputRead();
			pProcess.CancelErrorRead();
			pProcess.OutputDataReceived -= OutputDataReceived;
			pProcess.ErrorDataReceived -= ErrorDataReceived;

			// Release process resources
			lock(m_pProcessStates)
			{
				// Removal and disposal share the lock the supervisor holds while calling Kill, so
				// Kill never runs on a disposed process.
				m_pProcessStates.Remove(pProcess);
				DisposeProcess(pProcess);
				pProcess = null;
			}

			// Setup result
			lock(pState)
			{
				// Lines are joined with the platform newline; the original line endings and empty
				// lines are lost because the handlers skip empty data.
				pResult.StdOut = String.Join(Environment.NewLine, pState.StdOut.ToArray());
				pResult.StdErr = String.Join(Environment.NewLine, pState.StdErr.ToArray());
				pResult.Output = String.Join(Environment.NewLine, pState.AllOutput.ToArray());

				// Discard state data
				pState.StdOut = null;
				pState.StdErr = null;
				pState.AllOutput = null;
				pState.PipeOutput = false;
			}

			// Return output from that errands
			return pResult;
		}

		/// <summary>
		/// Concats the provided argument list suitably to forkexec process command line and escapes
		/// all double-quotes that appear inside any string.
		/// </summary>
		/// <returns>The command line arguments.</returns>
		/// <param name="pArguments">Argument list.</param>
		private static String EscapeCommandLineArguments(Object[] pArguments)
		{
			// Example: ("a b", 3) becomes "a b" quoted followed by 3, giving "\"a b\" 3".
			String sArguments = "";
			foreach(Object pValue in pArguments)
			{
				String sValue = pValue.ToString();
				if(pValue is String)
				     sArguments += " \"" + sValue.DoubleEscape() + "\"";
				else sArguments += " " + sValue;
			}
			return sArguments.Trim();
		}
		
		private static void OutputDataReceived(Object sender, DataReceivedEventArgs e)
		{
			String sData = e.Data;
			// Null marks end of stream; empty lines are dropped too, so blank output lines never
			// reach the result.
			if(String.IsNullOrEmpty(sData))
				return;
			ForkExecState pState;
			lock(m_pProcessStates)
			{
				// Lookup under the global lock, then append under the per-run lock, keeps the
				// global lock short while runs proceed in parallel.
				if(!m_pProcessStates.TryGetValue(sender as Process, out pState))
					return;
			}
		    Boolean bPipeOutput;
			lock(pState)
			{
				pState.StdOut.AddLast(sData);
				pState.AllOutput.AddLast(sData);
				bPipeOutput = pState.PipeOutput;
			}
			// Console writing happens outside the state lock so a full console queue exception
			// does not leave the lock held.
			if(bPipeOutput)
				NonBlockingConsole.WriteLine(TOutputStream.StdOut, sData);
		}
		
		private static void ErrorDataReceived(Object sender, DataReceivedEventArgs e)
		{
			String sData = e.Data;
			if(String.IsNullOrEmpty(sData))
				return;
			ForkExecState pState;
			lock(m_pProcessStates)
			{
				if(!m_pProcessStates.TryGetValue(sender as Process, out pState))
					return;
			}
			Boolean bPipeOutput;
			lock(pState)
			{
				pState.StdErr.AddLast(sData);
				pState.AllOutput.AddLast(sData);
				bPipeOutput = pState.PipeOutput;
			}
			if(bPipeOutput)
				NonBlockingConsole.WriteLine(TOutputStream.StdErr, sData);
		}
		
		/// <summary>
		/// Runs on a background thread, so it never keeps the application alive.
		/// </summary>
		private static void ProcessSupervisorThread(Object sender)
		{
			// Kill process after timeout limit is exceeded, or getting stuck
			Process pProcess = sender as Process;
			ForkExecState pState;
			lock(m_pProcessStates)
			{
				if(!m_pProcessStates.TryGetValue(pProcess, out pState))
					return;
			}
			Int32 iTimeoutMs;
			lock(pState)
			{
				iTimeoutMs = pState.TimeoutMs;
			}
			if(iTimeoutMs > 0)
			{
				// This sleeps the full timeout even if the process exits early; the thread lives
				// that long regardless.
				Thread.Sleep(iTimeoutMs);
				lock(m_pProcessStates)
				{
					// If Run already removed the entry, the process has been disposed and must not
					// be touched.
					if(!m_pProcessStates.ContainsKey(pProcess))
						return;
					if(pProcess.HasExited)
						return;
					DebugLog.Info("Process alive after timeout limit {0}ms, sending kill signal", iTimeoutMs);
					try
					{
						pProcess.Kill();
					}
					catch(ThreadAbortException)
					{
						throw;
					}
					catch(Exception ex)
					{
						DebugLog.Error("Failed to kill process: {0}", ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Disposes the process and sets the reference to null.
		/// </summary>
		/// <param name="pProcess">Target process instance.</param>
		public static void DisposeProcess(Process pProcess)
		{
			// Close and Dispose are both attempted; Dispose runs even when Close throws.
			if(pProcess == null)
				return;
			try
			{
				pProcess.Close();
			}
			catch(ThreadAbortException)
			{
				throw;
			}
			catch(Exception ex)
			{
				DebugLog.Error(FMT, "Failed to close process: {0}", ex.ToString());
			}
			finally
			{
				pProcess.Dispose();
				// This only clears the local copy; the caller's reference is unchanged.
				pProcess = null;
			}
		}
		
		private static String FMT(String sMessage)
		{
			return String.Format("ForkExec: {0}", sMessage);
		}
		
		//  ========================================================================
		
		private class ForkExecState
		{
			public Int32 TimeoutMs;
			public Boolean PipeOutput;
			/// <summary>
			/// All three lists are guarded by locking this state instance.
			/// </summary>
			public LinkedList<String> StdOut = new LinkedList<String>();
			public LinkedList<String> StdErr = new LinkedList<String>();
			public LinkedList<String> AllOutput = new LinkedList<String>();
		}
		
		//  ========================================================================
		
		/// <summary>
		/// Running processes.
		/// </summary>
		private static Dictionary<Process, ForkExecState> m_pProcessStates;
		
		static ForkExec()
		{
			m_pProcessStates = new Dictionary<Process, ForkExecState>();
		}
	}
}
