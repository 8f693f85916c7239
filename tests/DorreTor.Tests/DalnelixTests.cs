/*
 * Checks that CreateEraseFile writes a zero-length ERASE file at the root given to Dalnelix, and
 * that it returns false instead of throwing when that root doesn't exist.
 */
using System.IO;
using Xunit;

namespace DorreTor.Tests
{
    public class DalnelixTests
    {
        [Fact]
        public void CreateEraseFileWritesAnEmptyEraseFileAtTheDrivesRoot()
        {
            string drive = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(drive);

            Assert.True(new Dalnelix(drive + @"\").CreateEraseFile());
            Assert.Equal(0, new FileInfo(Path.Combine(drive, "ERASE")).Length);

            Assert.False(new Dalnelix(Path.Combine(drive, "missing") + @"\").CreateEraseFile());
        }
    }
}
