/*
 * Tests a console program base class by subclassing it with a recorder that logs each lifecycle
 * hook into a list, running it with argument arrays, and checking the exit code and the order of
 * the hooks. A second run throws from the main loop to check the exit code and error output on
 * failure. Console.Error and Console.Out are swapped for string writers around the calls that
 * write to them, and the real writers are put back in finally blocks so later tests still see
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Minenex.Miscellaneous;
using Minenex.Tools;
using Xunit;

namespace Proofs.Tests.Miscellaneous
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel with each other, so the console
    /// redirection here cannot mix with other tests that use the same shared writers.
    /// </summary>
    [Collection("DebugLog and console")]
    public class ConsoleTests
    {
        private class Program : ConsoleAsync
        {
            /// <summary>
            /// Each hook appends one entry, so the list shows both which hooks ran and in what
            /// order.
            /// </summary>
            public readonly List<string> Calls = new List<string>();

            protected override ProgramArgs.ArgsDescription GetArgDescriptions()
            {
                var pDescription = new ProgramArgs.ArgsDescription();
                pDescription.Options["code"] = "Exit code";
                pDescription.Options["fail"] = "Throw from the main loop";
                return pDescription;
            }

            /// <summary>
            /// Joining the positional arguments makes the entry show how the base class split the
            /// argument array; with none it is just "init ".
            /// </summary>
            protected override void Initialize() { Calls.Add("init " + string.Join(",", Args.Positional)); }

            protected override void Cleanup() { Calls.Add("cleanup"); }

            protected override Task<int> MainLoop()
            {
                Calls.Add("main");
                if (Args.Options.ContainsKey("fail"))
                    throw new InvalidOperationException("failed");
                // The "code" option's text becomes the exit code, for example "--code=7" gives 7.
                return Task.FromResult(int.Parse(Args.Options["code"]));
            }
        }

        [Fact]
        public void ConsolePrograms_RunWithArgumentsAndExitCode()
        {
            var pProgram = new Program();
            // The option sits between the two positionals, so the expected entry "init
            // in.txt,out.txt" shows options are taken out wherever they appear.
            Assert.Equal(7, pProgram.Run(new[] { "in.txt", "--code=7", "out.txt" }));
            Assert.Equal(new[] { "init in.txt,out.txt", "main", "cleanup" }, pProgram.Calls);

            // An exception from the main loop ends the run with -1, after the cleanup.
            TextWriter pError = Console.Error;
            // The error stream is captured so the exception text can be checked and is not
            // printed.
            var pCaught = new StringWriter();
            Console.SetError(pCaught);
            try
            {
                pProgram = new Program();
                Assert.Equal(-1, pProgram.Run(new[] { "--fail" }));
                // Cleanup still runs after the main loop throws.
                Assert.Equal(new[] { "init ", "main", "cleanup" }, pProgram.Calls);
                Assert.Contains("failed", pCaught.ToString());
            }
            finally
            {
                Console.SetError(pError);
            }

            // The countdown prints its message; with no seconds it does not wait.
            TextWriter pOut = Console.Out;
            // Output is captured because the countdown writes its message to standard output.
            var pWritten = new StringWriter();
            Console.SetOut(pWritten);
            try
            {
                ConsoleTools.ConsoleCountdown(0, "Bye");
            }
            finally
            {
                Console.SetOut(pOut);
            }
            Assert.EndsWith("Bye", pWritten.ToString());
        }
    }
}
