/*
 * Checks the snapshot logger: pausing drops incoming rows, the row limit evicts the oldest row,
 * and Save writes semicolon-separated text with a header.
 */
using System.Collections.Generic;
using System.IO;
using Wasabi;
using Xunit;

namespace Proofs.Tests.Wasabi
{
    public class FileDataLoggerTests
    {
        /// <summary>
        /// Seven consecutive values, first through first + 6, one for each data column after the
        /// timestamp.
        /// </summary>
        private static List<int> Row(int first) => new List<int> { first, first + 1, first + 2, first + 3, first + 4, first + 5, first + 6 };

        [Fact]
        public void Logger_PausesClearsKeepsItsLimit_AndSavesTheCsv()
        {
            // The logger keeps at most two snapshots.
            var logger = new FileDataLogger(2);
            logger.AddSnapshot(Row(0));
            logger.Pause();
            Assert.Equal("Paused", logger.State);
            logger.AddSnapshot(Row(100));       // dropped while paused
            Assert.Equal(1, logger.Count);
            // A second Pause resumes logging and clears the state text.
            logger.Pause();
            Assert.Equal("", logger.State);

            logger.AddSnapshot(Row(10));
            logger.AddSnapshot(Row(20));        // over the limit: the oldest goes
            Assert.Equal(2, logger.Count);

            var file = Path.GetTempFileName();
            try
            {
                logger.Save(file);
                var lines = File.ReadAllLines(file);
                Assert.Equal(3, lines.Length);
                Assert.Equal("Datetime (ÅÅÅÅ-MM-DD tt:mm:ss,0);VSite;Asite;VBat;ABat;Vin;Temp;VBackupBattery", lines[0]);
                // The timestamp has one fractional-second digit after a comma, then the seven
                // values of Row(10).
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d,\d;10;11;12;13;14;15;16$", lines[1]);
                Assert.EndsWith(";20;21;22;23;24;25;26", lines[2]);
            }
            finally
            {
                File.Delete(file);
            }

            logger.Clear();
            Assert.Equal(0, logger.Count);
        }
    }
}
