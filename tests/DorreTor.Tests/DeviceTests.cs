/*
 * Runs the device code against a Python script started per test in its own temporary folder. The
 * tests then read back the files the script writes there (state, flash.bin, drive) to see what
 * happened on the device side. The tests follow the update path: find the drive, write the erase
 * file, connect, send firmware, then check the flash, the locks, GPNVM and the resets. Others
 * cover drive filtering, refused connections, single bootloader calls, and how Open and Close
 * judge a reply over a socat pseudo-terminal pair.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DorreTor.Tests
{
    /// <summary>
    /// The device stand-in, stubs/Dalnelix/dalnelix.py, run as a process in a folder of its own.
    /// </summary>
    internal sealed class Unit : IDisposable
    {
        /// <summary>
        /// Climbs five folders from the test binary's directory, so moving the build output breaks
        /// this path.
        /// </summary>
        private static readonly string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/Dalnelix/dalnelix.py"));

        private readonly Process process;

        public Unit(string options = "")
        {
            Folder = NewFolder();
            // The script gets its folder through --dir plus any extra options such as --boot. Its
            // output isn't redirected.
            process = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" --dir \"" + Folder + "\" " + options) { UseShellExecute = false });
            // Waits for a Mode key in the state file, so tests never start against a script that
            // hasn't begun.
            WaitFor(() => State.ContainsKey("Mode"));
        }

        public string Folder { get; }

        public string Drive => Path.Combine(Folder, "drive");

        public byte[] Flash => File.ReadAllBytes(Path.Combine(Folder, "flash.bin"));

        public Dictionary<string, string> State
        {
            get
            {
                string file = Path.Combine(Folder, "state");
                // Lines are split on '=' and any without exactly one '=' are dropped. A repeated
                // key makes ToDictionary throw, and a missing file gives an empty dictionary.
                return File.Exists(file) ? File.ReadAllLines(file).Select(l => l.Split('=')).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]) : new Dictionary<string, string>();
            }
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart, then asserts once more, so a condition that never
        /// holds fails after about ten seconds instead of hanging. Conditions such as
        /// FlashLoader.Connect are simply retried until they succeed.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        public void Dispose()
        {
            // Sends SIGTERM, which the script can handle, rather than the SIGKILL of Process.Kill,
            // then waits for the script itself to exit.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit();
        }
    }

    public class DeviceTests
    {
        [Fact]
        public void FlashesTheFirmwareIntoTheUnitFoundAsADrive()
        {
            using (var unit = new Unit())
            {
                string[] devices = Dalnelix.GetAvailableDevices();
                // Exactly one device is expected, so a leftover disk record from another test
                // would fail this test.
                Assert.Equal(new[] { unit.Drive }, devices);
                Assert.True(new Dalnelix(devices[0] + @"\").CreateEraseFile());
                // Connect can fail until the unit has acted on the erase file, so it is retried.
                Unit.WaitFor(() => FlashLoader.Connect() == FlashLoader.ErrCode.SUCCESS);

                // A fixed seed gives the same 200000-byte image on every run.
                byte[] firmware = new byte[200000];
                new Random(2).NextBytes(firmware);
                Assert.Equal(FlashLoader.ErrCode.SUCCESS, FlashLoader.SendFile(firmware));

                // flash.bin is read only after Mode returns to drive.
                Unit.WaitFor(() => unit.State["Mode"] == "drive");
                byte[] flash = unit.Flash;
                Assert.Equal(firmware, flash.Take(firmware.Length));
                // Everything after the image must read 0xFF, the same value that FullErase leaves
                // in the other test.
                Assert.True(flash.Skip(firmware.Length).All(b => b == 0xFF));
                // Range(0, 32) joins to "0,1,...,31", so the state must list exactly those 32
                // locked regions.
                Assert.Equal(string.Join(",", Enumerable.Range(0, 32)), unit.State["Locked"]);
                Assert.Equal("2", unit.State["GPNVM"]);
                Assert.Equal("1", unit.State["Resets"]);
            }
        }

        [Fact]
        public void GetAvailableDevicesLeavesOutOtherDrives()
        {
            // Each file describes one logical disk as key=value lines. Only E: passes: C: is
            // DriveType 3 (fixed) and F: has another volume name.
            string folder = Path.Combine(Path.GetTempPath(), "wmi", "Win32_LogicalDisk");
            Directory.CreateDirectory(folder);
            var disks = new Dictionary<string, string>
            {
                { "test_unit", "DeviceID=E:\nDriveType=2\nVolumeName=DALNELIX" },
                { "test_fixed", "DeviceID=C:\nDriveType=3\nVolumeName=DALNELIX" },
                { "test_stick", "DeviceID=F:\nDriveType=2\nVolumeName=STICK" },
            };
            try
            {
                foreach (var disk in disks)
                {
                    File.WriteAllText(Path.Combine(folder, disk.Key), disk.Value);
                }
                Assert.Equal(new[] { "E:" }, Dalnelix.GetAvailableDevices());
            }
            finally
            {
                // Deleted even when an assertion fails, so later tests don't see these disks.
                foreach (var disk in disks)
                {
                    File.Delete(Path.Combine(folder, disk.Key));
                }
            }
        }

        [Fact]
        public void ConnectFailsWithoutAUnitOrWithAnotherChipAndSendFileWithoutAFile()
        {
            // With no unit process running, Connect returns a failure.
            Assert.Equal(FlashLoader.ErrCode.CONNECTION_FAILED, FlashLoader.Connect());
            // A bootloader reporting this chip ID is also refused.
            using (new Unit("--boot --chip-id A1220E00"))
            {
                Assert.Equal(FlashLoader.ErrCode.CONNECTION_FAILED, FlashLoader.Connect());
            }
            Assert.Equal(FlashLoader.ErrCode.FILE_ACCESS_FAILED, FlashLoader.SendFile(null));
        }

        [Fact]
        public void DeviceCallsWorkOnTheBootLoader()
        {
            using (var unit = new Unit("--boot"))
            {
                Assert.Equal(FlashLoader.ErrCode.SUCCESS, FlashLoader.Connect());
                Assert.Equal(Result.DEVICE_SUCCESS, Device.EnableFlashAccess());

                uint[] uniqueId = new uint[4];
                Assert.Equal(Result.DEVICE_SUCCESS, Device.ReadUniqueID(uniqueId));
                // Each uint's bytes come out in machine order as two hex digits. On little-endian
                // hardware, 0x12345678 gives "78563412", which must match the UniqueID entry.
                Assert.Equal(unit.State["UniqueID"], string.Concat(uniqueId.SelectMany(BitConverter.GetBytes).Select(b => b.ToString("X2"))));

                Assert.Equal(Result.DEVICE_SUCCESS, Device.EnableSecurityBit());
                // EnableSecurityBit alone leaves GPNVM at 1, while the full update flow ends at 2.
                Assert.Equal("1", unit.State["GPNVM"]);

                Assert.Equal(Result.DEVICE_SUCCESS, Device.Write(new byte[] { 1, 2, 3, 4, 5 }));
                Assert.Equal(Result.DEVICE_SUCCESS, Device.FullErase());
                byte[] memory = new byte[5];
                Assert.Equal(Result.DEVICE_SUCCESS, Device.Read(memory));
                // The five bytes written before FullErase must read back as 0xFF.
                Assert.True(memory.All(b => b == 0xFF));

                byte[] data = new byte[0x8000], readBack = new byte[0x8000];
                new Random(3).NextBytes(data);
                // A 32 KiB random block goes straight through AT91Boot to test that raw writes and
                // reads round-trip.
                Assert.Equal(AT91Boot.ErrCode.AT91C_BOOT_OK, AT91Boot.WriteData(0x20420000, data));
                Assert.Equal(AT91Boot.ErrCode.AT91C_BOOT_OK, AT91Boot.ReadData(0x20420000, readBack));
                Assert.Equal(data, readBack);

                Assert.Equal(FlashLoader.ErrCode.SUCCESS, FlashLoader.DeviceReset());
                // The reset count may update after the call returns, hence WaitFor.
                Unit.WaitFor(() => unit.State["Resets"] == "1");

                Assert.Equal(Result.DEVICE_SUCCESS, Device.Disconnect());
                // A second Disconnect on a closed link must fail.
                Assert.Equal(Result.DEVICE_FAIL, Device.Disconnect());
            }
        }

        [Fact]
        public void OpenAndCloseTakeAReplyWithAnyWrongByteAsNoResponse()
        {
            string folder = Unit.NewFolder();
            string port = Path.Combine(folder, "port"), device = Path.Combine(folder, "device");
            // socat joins two pseudo-terminals: AT91Boot opens port, and the task below answers on
            // device.
            var socat = Process.Start(new ProcessStartInfo("socat", "PTY,link=" + port + " PTY,link=" + device) { UseShellExecute = false });
            try
            {
                Unit.WaitFor(() => File.Exists(port) && File.Exists(device));
                // raw -echo makes the terminal pass bytes unchanged and not echo them back.
                Process.Start("stty", "-F " + device + " raw -echo").WaitForExit();
                using (var input = new FileStream(device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var output = new FileStream(device, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    Task answers = Task.Run(() =>
                    {
                        // One reply per two-byte command, in order: the first Open, the second
                        // Open, then Close. Only "\n\r" counts as a response, so a wrong second
                        // byte or an extra third byte both mean not responding.
                        foreach (string reply in new[] { "\n\0", "\n\r", "\n\r?" })
                        {
                            byte[] command = new byte[2];
                            // The loop body is empty; the increment reads until both command bytes
                            // have arrived, since Read may return fewer.
                            for (int n = 0; n < 2; n += input.Read(command, n, 2 - n)) ;
                            output.Write(reply.Select(c => (byte)c).ToArray(), 0, reply.Length);
                            output.Flush();
                        }
                    });

                    Assert.Equal(AT91Boot.ErrCode.AT91C_BOOT_TARGET_NOT_RESPONDING, AT91Boot.Open(port));
                    Assert.Equal(AT91Boot.ErrCode.AT91C_BOOT_OK, AT91Boot.Open(port));
                    Assert.Equal(AT91Boot.ErrCode.AT91C_BOOT_TARGET_NOT_RESPONDING, AT91Boot.Close());
                    // Rethrows any failure from the answering task and confirms that all three
                    // replies were sent.
                    answers.Wait();
                }
            }
            finally
            {
                socat.Kill();
            }
        }
    }
}
