/*
 * Checks that WriteLine lands in a log_date_time.txt file beside the program's assembly. The
 * GUID-tagged line must appear in exactly one of today's files.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DorreTor.Tests
{
    public class LogWriterTests
    {
        [Fact]
        public void WritesIntoADatedFileBesideTheProgram()
        {
            string line = "log line " + Guid.NewGuid();
            LogWriter.WriteLine(line);

            string dir = Path.GetDirectoryName(typeof(LogWriter).Assembly.Location);
            string file = Directory.GetFiles(dir, "log_" + DateTime.Now.ToString("yyyy-MM-dd") + "_*.txt")
                .Single(f => File.ReadAllText(f).Contains(line));
            Assert.Matches(@"log_\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}\.txt$", file);
        }
    }
}
