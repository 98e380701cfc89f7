/*
 * Holds the outcome of one run of an external application: what was run, when it started and
 * exited, how long it took, its exit code and the captured output. ToString gives a one-line
 * summary.
 */
using System;
using Minenex.Tools.Extensions;

namespace Minenex.Tools
{
    public class ForkExecResult
    {
        public string Application;
        public string[] Arguments;

        public DateTime StartTime;
        public DateTime ExitTime;
        public Int64 TotalDuration;

        public Int32 ExitCode;
        public String StdOut;
        public String StdErr;
        public String Output;

        /// <summary>
        /// Depends only on ExitCode matching ForkExecExitCode.Success; the output fields play no
        /// part.
        /// </summary>
        public Boolean Success { get { return ExitCode == ForkExecExitCode.Success; } }

        public override string ToString()
        {
            // Both timestamps are shown in local time. A null Arguments makes String.Join throw
            // ArgumentNullException.
            return String.Format("{0} {1}: exited with code {2}, started: {3}, ended: {4}, duration: {5}ms",
                Application, String.Join(", ", Arguments), ExitCode,
                StartTime.ToLocalTime().ToISO8601(' ', true), ExitTime.ToLocalTime().ToISO8601(' ', true), TotalDuration);
        }
    }
}
