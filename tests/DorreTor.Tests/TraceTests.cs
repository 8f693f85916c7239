/*
 * Checks Trace level filtering, indentation and formatting by swapping the static WriteLine sink.
 * The assembly attribute runs all tests one at a time, since they share static state and port
 * 8001.
 */
using System.Collections.Generic;
using DorreTor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorreTor.Tests
{
    public class TraceTests
    {
        [Fact]
        public void WritesOnlyWithinLevelIndentedAndFormatted()
        {
            var lines = new List<string>();
            Trace.WriteLine = lines.Add;
            // At warning, only Fatal, Error and Warning write. IndentLevel 2 becomes eight spaces,
            // four per level, placed before the Format output.
            var trace = new Trace(TraceLevel.warning) { IndentLevel = 2, Format = s => "[T] " + s };

            trace.Fatal("fatal");
            trace.Error("error");
            trace.Warning("warning");
            trace.Info("info");
            trace.Debug("debug");
            // Level off silences even Fatal.
            trace.Level = TraceLevel.off;
            trace.Fatal("off");

            Assert.Equal(new[] { "        [T] fatal", "        [T] error", "        [T] warning" }, lines);
        }
    }
}
