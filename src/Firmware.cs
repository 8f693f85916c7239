/*
 * Fetches the directory listing at the configured firmware URL, picks the highest-versioned
 * Dalnelix_vX.Y.Z.bin link in it, and downloads that file from the same base URL. Callers run
 * GetNewestVersion first and pass its filename to DownloadFile. DownloadFile appends the name
 * directly to FirmwareURL, so that URL needs a trailing slash. Network failures come back as
 * ErrCode values instead of exceptions, and both methods log through the shared static Trace.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace DorreTor
{
    /// <summary>
    /// Finds the newest firmware in the firmware server's directory listing and downloads it.
    /// </summary>
    public static class Firmware
    {
        public enum ErrCode
        {
            SUCCESS = 0,
            SERVER_NOT_RESPONDING,
            NO_FIRMWARE_FOUND,
            DOWNLOAD_FAILED,
        }

        // A listing links each file by name, e.g. href="Dalnelix_v1.2.39.bin".
        private static readonly Regex firmwareLink = new Regex("href=\"(Dalnelix_v\\d+\\.\\d+\\.\\d+\\.bin)\"");

        /// <summary>
        /// Public and replaceable; the static constructor gives it a [Firmware] prefix on every
        /// message.
        /// </summary>
        public static Trace Trace;
        static Firmware()
        {
            Trace = new Trace();
            Trace.Format = (s) => "[Firmware] " + s;
        }

        /// <summary>
        /// Newest by major, minor and revision compared as numbers, so v1.10.2 is newer than
        /// v1.2.39.
        /// </summary>
        public static ErrCode GetNewestVersion(out string filename)
        {
            Trace.Info("GET NEWEST VERSION");
            filename = null;
            string listing;
            try
            {
                using (var client = new WebClient())
                {
                    // A null URL from a missing config key also throws here, so it ends up as
                    // SERVER_NOT_RESPONDING.
                    listing = client.DownloadString(Settings.FirmwareURL);
                }
            }
            catch (Exception e)
            {
                Trace.Error(e.Message);
                return ErrCode.SERVER_NOT_RESPONDING;
            }

            // Ties on major fall back to minor, then to revision. For example, v1.10.10 beats
            // v1.10.2 only at the revision step. FirstOrDefault gives null when no link matched,
            // and the check below turns that into NO_FIRMWARE_FOUND.
            filename = firmwareLink.Matches(listing).Cast<Match>()
                .Select(m => m.Groups[1].Value)
                .OrderByDescending(Version.GetMajor)
                .ThenByDescending(Version.GetMinor)
                .ThenByDescending(Version.GetRevision)
                .FirstOrDefault();
            if (filename == null)
            {
                Trace.Error("No firmware file found");
                return ErrCode.NO_FIRMWARE_FOUND;
            }
            Trace.Info("Newest firmware: " + filename);
            return ErrCode.SUCCESS;
        }

        public static ErrCode DownloadFile(string filename, out byte[] file)
        {
            Trace.Info("DOWNLOAD FILE " + filename);
            file = null;
            try
            {
                using (var client = new WebClient())
                {
                    // The name is appended unencoded. An error status from the server, such as a
                    // missing file, makes WebClient throw, so the result is DOWNLOAD_FAILED with
                    // file left null.
                    file = client.DownloadData(Settings.FirmwareURL + filename);
                }
            }
            catch (Exception e)
            {
                Trace.Error(e.Message);
                return ErrCode.DOWNLOAD_FAILED;
            }
            Trace.Info("Downloaded " + file.Length.ToString() + " Bytes");
            return ErrCode.SUCCESS;
        }
    }
}
