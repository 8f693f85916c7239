/*
 * Runs Firmware against Python's http.server on loopback port 8001, serving a temporary folder
 * whose directory listing supplies the links. One test checks that numeric ordering picks the
 * right file and that its bytes download intact. Another maps no server, no matching name and a
 * missing file to their ErrCodes. VersionTests checks the number parsing on its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace DorreTor.Tests
{
    public class FirmwareTests
    {
        /// <summary>
        /// The firmware server of stubs/run over a folder the test fills, at the URL of the
        /// tests' App.config.
        /// </summary>
        private sealed class FirmwareServer : IDisposable
        {
            private readonly Process process;

            public FirmwareServer(string folder)
            {
                process = Process.Start(new ProcessStartInfo("python3", "-m http.server 8001 --bind 127.0.0.1 --directory \"" + folder + "\"") { UseShellExecute = false });
                // Polls a TCP connect up to 100 times, 100 ms apart. If the port never opens, the
                // constructor still returns and the test fails later with SERVER_NOT_RESPONDING.
                for (int i = 0; i < 100; i++)
                {
                    try { new TcpClient("127.0.0.1", 8001).Close(); return; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
            }

            public void Dispose()
            {
                process.Kill();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Each file gets three filler bytes; only the names matter to the listing.
        /// </summary>
        private static string Folder(params string[] files)
        {
            string folder = Unit.NewFolder();
            foreach (string file in files)
            {
                File.WriteAllBytes(Path.Combine(folder, file), new byte[] { 1, 2, 3 });
            }
            return folder;
        }

        [Fact]
        public void DownloadsTheNewestFirmwareByVersionNumbers()
        {
            // Text order would rank 1.9 above 1.10 and 1.10.2 above 1.10.10, so only comparing
            // numbers down to the revision picks the v1.10.10 file.
            string folder = Folder("Dalnelix_v0.99.99.bin", "Dalnelix_v1.9.99.bin", "Dalnelix_v1.10.2.bin");
            byte[] newest = new byte[200000];
            new Random(1).NextBytes(newest);
            File.WriteAllBytes(Path.Combine(folder, "Dalnelix_v1.10.10.bin"), newest);

            using (new FirmwareServer(folder))
            {
                Assert.Equal(Firmware.ErrCode.SUCCESS, Firmware.GetNewestVersion(out string filename));
                Assert.Equal("Dalnelix_v1.10.10.bin", filename);
                Assert.Equal(Firmware.ErrCode.SUCCESS, Firmware.DownloadFile(filename, out byte[] file));
                Assert.Equal(newest, file);
            }
        }

        [Fact]
        public void EachFailureGivesItsErrCode()
        {
            // Runs before any server starts, so nothing is listening on the port.
            Assert.Equal(Firmware.ErrCode.SERVER_NOT_RESPONDING, Firmware.GetNewestVersion(out _));

            // Neither name matches the Dalnelix_vX.Y.Z.bin pattern, so filename stays null.
            using (new FirmwareServer(Folder("readme.txt", "Dalnelix.bin")))
            {
                Assert.Equal(Firmware.ErrCode.NO_FIRMWARE_FOUND, Firmware.GetNewestVersion(out string filename));
                Assert.Null(filename);
                // http.server answers 404 for an absent file, which WebClient raises as an
                // exception.
                Assert.Equal(Firmware.ErrCode.DOWNLOAD_FAILED, Firmware.DownloadFile("Dalnelix_v9.9.9.bin", out byte[] file));
                Assert.Null(file);
            }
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
