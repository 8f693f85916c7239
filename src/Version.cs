using System.Text.RegularExpressions;

namespace DorreTor
{
    /// <summary>
    /// Reads the version numbers from a firmware file name, e.g. Dalnelix_v1.2.39.bin gives 1, 2
    /// and 39.
    /// </summary>
    public static class Version
    {
        private static readonly Regex pattern = new Regex(@"v(\d+)\.(\d+)\.(\d+)");

        public static int GetMajor(string fileName) { return Part(fileName, 1); }

        public static int GetMinor(string fileName) { return Part(fileName, 2); }

        public static int GetRevision(string fileName) { return Part(fileName, 3); }

        private static int Part(string fileName, int group)
        {
            return int.Parse(pattern.Match(fileName).Groups[group].Value);
        }
    }
}
