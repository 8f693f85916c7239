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
            var trace = new Trace(TraceLevel.warning) { IndentLevel = 2, Format = s => "[T] " + s };

            trace.Fatal("fatal");
            trace.Error("error");
            trace.Warning("warning");
            trace.Info("info");
            trace.Debug("debug");
            trace.Level = TraceLevel.off;
            trace.Fatal("off");

            Assert.Equal(new[] { "        [T] fatal", "        [T] error", "        [T] warning" }, lines);
        }
    }

    public class VersionTests
    {
        [Fact]
        public void VersionReadsTheNumbersOfTheFileName()
        {
            Assert.Equal(1, Version.GetMajor("Dalnelix_v1.10.39.bin"));
            Assert.Equal(10, Version.GetMinor("Dalnelix_v1.10.39.bin"));
            Assert.Equal(39, Version.GetRevision("Dalnelix_v1.10.39.bin"));
        }
    }
}
