using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

namespace DorreTor
{
    /// <summary>
    /// A Dalnelix unit running its firmware shows up as a removable drive named DALNELIX. An empty
    /// ERASE file at the drive's root makes it erase itself and restart in the SAM-BA boot loader.
    /// </summary>
    public class Dalnelix
    {
        private const string VOLUME_NAME = "DALNELIX";
        private const string REMOVABLE_DISK = "2";

        private readonly string driveName;

        // Trace Define
        public static Trace Trace;
        static Dalnelix()
        {
            Trace = new Trace();
            Trace.Format = (s) => "[Dalnelix] " + s;
        }

        /// <summary>
        /// driveName is the drive's root, e.g. "E:\".
        /// </summary>
        public Dalnelix(string driveName)
        {
            this.driveName = driveName;
        }

        public static string[] GetAvailableDevices()
        {
            List<string> names = new List<string>();

            try
            {
                // Any WMI failure leaves the list empty rather than throwing.
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk"))
                {
                    foreach (ManagementBaseObject disk in searcher.Get().Cast<ManagementBaseObject>())
                    {
                        Trace.Debug(string.Format("{0} {1} ({2})", disk["DeviceID"], disk["VolumeName"], disk["DriveType"]));
                        if (disk["DriveType"].ToString() == REMOVABLE_DISK && (disk["VolumeName"] as string) == VOLUME_NAME)
                        {
                            // DeviceID is the drive letter, e.g. "E:".
                            names.Add(disk["DeviceID"].ToString());
                        }
                    }
                }
            }
            catch { }
            return names.ToArray();
        }

        public bool CreateEraseFile()
        {
            Trace.Info("CREATE ERASE FILE");
            try
            {
                File.Create(driveName + "ERASE").Dispose();
                Trace.Info("Erase file created");
                return true;
            }
            catch (Exception e)
            {
                Trace.Error(e.Message);
                Trace.Info("Erase file not created");
                return false;
            }
        }
    }
}
