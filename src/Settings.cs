/*
 * Holds process-wide, read-only settings that are filled once, the first time any member of
 * Settings is used. They cover the trace level, the icon, the background and button images for
 * each screen state, the label and button colours, the reset button's visibility, and two URLs
 * read from App.config. The images come from embedded resources. A missing App.config key reads as
 * null rather than raising an error at startup, so the failure only shows when a URL is used.
 */
using System.Configuration;
using System.Drawing;

namespace DorreTor
{
    /// <summary>
    /// This variant's look, and from App.config the firmware server's URL and the web server that
    /// the connection check opens.
    /// </summary>
    public static class Settings
    {
        public static readonly TraceLevel TraceLevel = TraceLevel.debug;

        public static readonly Icon Icon = Properties.Resources.Nano_Bootloader_PLUS_Icon;

        public static readonly string VariantString = "Development ";
        public static readonly string VersionString = "v" + App.GetVersion();

        public static readonly Image BackgroundWarning = Properties.Resources.Nano_Bootloader_PLUS_Warning;
        public static readonly Image BackgroundStart = Properties.Resources.Nano_Bootloader_PLUS_Start;
        public static readonly Image BackgroundConnected = Properties.Resources.Nano_Bootloader_PLUS_Connected;
        public static readonly Image BackgroundHold = Properties.Resources.Nano_Bootloader_PLUS_Hold;
        public static readonly Image BackgroundRelease = Properties.Resources.Nano_Bootloader_PLUS_Release;
        public static readonly Image BackgroundUpdated = Properties.Resources.Nano_Bootloader_PLUS_Updated;

        public static readonly Image ButtonWarning = Properties.Resources.Nano_Bootloader_PLUS_OK;
        public static readonly Image ButtonWarningHover = Properties.Resources.Nano_Bootloader_PLUS_OK_Hover;
        public static readonly Image ButtonWarningClick = Properties.Resources.Nano_Bootloader_PLUS_OK_Click;

        public static readonly Color LabelColorDark = Color.FromArgb(64, 64, 64);
        public static readonly Color LabelColorLight = Color.WhiteSmoke;
        public static readonly Color ButtonColorRed = Color.Firebrick;

        public static readonly bool ResetButtonVisible = true;

        /// <summary>
        /// Firmware appends file names straight onto this value, so the configured URL must end
        /// with a slash.
        /// </summary>
        public static readonly string FirmwareURL = ConfigurationManager.AppSettings["FirmwareURL"];
        public static readonly string InternetCheckURL = ConfigurationManager.AppSettings["InternetCheckURL"];
    }
}
