/*
 * Holds the application's startup-relative paths and version string, and can hand an update off to
 * an external updater program. InstallUpdateRestart packs its settings into one "|key|value"
 * argument string and starts the updater with elevation.
 */
namespace DorreTor
{
    using System.Diagnostics;

    using System.Windows.Forms;



    internal static class App
    {
        private static string processToEnd = "Quabero";
        /// <summary>
        /// Built from the startup folder plus processToEnd, so it ends in "\Quabero.exe".
        /// </summary>
        private static string postProcess = Application.StartupPath + "\\" + processToEnd + ".exe";
        public static string updater = Application.StartupPath + "\\" + "update.exe"; //Firmware upgrade is .exe



        private const string VERSION = "2.9.1";




        #region Methods


        /// <summary>
        /// The parameters share names with the static fields and hide them inside this method, so
        /// only the values passed in are used.
        /// </summary>
        private static void InstallUpdateRestart(string downloadsURL, string filename, string destinationFolder, string processToEnd, string postProcess, string startupCommand, string updater)
        {
            // Values are appended as they are, with no quoting or escaping, each after its "|key|"
            // marker.
            string args = "";
            args += "|downloadFile|" + filename;
            args += "|URL|" + downloadsURL;
            args += "|destinationFolder|" + destinationFolder;
            args += "|processToEnd|" + processToEnd;
            args += "|postProcess|" + postProcess;
            
            args += "|command| / " + startupCommand; 

            ProcessStartInfo psi = new ProcessStartInfo();

            psi.FileName = updater;

            psi.Arguments = args;
            // The "runas" verb asks Windows to start the updater elevated; Process.Start returns
            // without waiting for the updater to finish.
            psi.Verb = "runas";

            Process.Start(psi);
        }

        public static string GetVersion()
        {
            return VERSION;
        }

        #endregion
    }
}
