using System;
using System.IO;
using System.Windows.Media;

namespace BelsaRen.Common
{
    /// <summary>
    /// Settings of the installer, and the values that App sets at startup for the window.
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// Typed as object, not ImageSource: the type of a static field loads with the class.
        /// </summary>
        private static object _onlineBackground;

        /// <summary>
        /// Set by the "-demo" argument: analytics events are logged and not sent.
        /// </summary>
        public static bool IsRunInDemo { get; set; }

        /// <summary>
        /// The install channel; App replaces it with the part of the product name after a "-".
        /// </summary>
        public static string Channel { get; set; } = "official";

        public static ImageSource OnlineBackground
        {
            get { return _onlineBackground as ImageSource; }
            set { _onlineBackground = value; }
        }

        public static string LogsDir { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OnlineInstaller", "Logs");

        public static string InstallerLogFile { get; } = Path.Combine(LogsDir, "installer.log");

        /// <summary>
        /// The installer's own log: install errors are logged there, and it is what gets uploaded.
        /// </summary>
        public static string InstallErrorLogFile => InstallerLogFile;

        public static string OfferGooseDownloadLink { get; set; } = "https://www.installer-assets.example/download/full_setup.exe";

        /// <summary>
        /// Where analytics events are posted.
        /// </summary>
        public static string FinderEventsUrl { get; set; } = "https://events.installer-assets.example/v1/events";

        /// <summary>
        /// Common names allowed to sign the downloaded package. Placeholder: the real signer's name
        /// goes here. None may hold a comma, since the subject is split on commas.
        /// </summary>
        public static string[] DigitalSignatureSigners { get; } = { "BelsaRen Placeholder Code Signing" };

        /// <summary>
        /// In bytes; a larger log is not uploaded.
        /// </summary>
        public static long LogFileUploadSizeLimit { get; } = 512 * 1024;
    }
}
