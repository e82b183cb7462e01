using System.Globalization;

namespace BelsaRen.Common
{
    /// <summary>
    /// The installer's texts in Chinese and in English, chosen by the current UI culture on each read.
    /// </summary>
    public static class Localization
    {
        public static bool IsChinese => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";

        /// <summary>
        /// The client's name, which is also the name of its exe.
        /// </summary>
        public static string OfferGooseName => "OfferGoose";

        public static string DialogTitleText => Text(OfferGooseName + " 安装程序", OfferGooseName + " Installer");

        public static string PreparingToDownload => Text("正在准备下载…", "Preparing to download...");

        /// <summary>
        /// {0}: the reason.
        /// </summary>
        public static string DownloadFailed => Text("下载失败：{0}", "Download failed: {0}");

        public static string NetWorkDisconnected => Text("网络连接已断开，请检查网络后重试。", "The network is disconnected. Check the connection and retry.");

        public static string RetryButtonText => Text("重试", "Retry");

        public static string VerifyingDownloadedFileText => Text("正在校验下载的文件…", "Verifying the downloaded file...");

        /// <summary>
        /// {0}: the percentage; {1}: the speed as a size per second.
        /// </summary>
        public static string ProgressDownloadingText => Text("正在下载 {0}%（{1}/s）", "Downloading {0}% ({1}/s)");

        public static string UnableVerifySignature => Text("无法校验安装包的数字签名。", "Unable to verify the digital signature of the package.");

        public static string InstallingText => Text("正在安装…", "Installing...");

        public static string SignatureNotValid => Text("安装包的数字签名无效。", "The digital signature of the package is not valid.");

        public static string InstallSuccess => Text("安装成功", "Installed successfully");

        public static string LaunchButtonText => Text("启动", "Launch");

        /// <summary>
        /// {0}: an exit code, or ContactService.
        /// </summary>
        public static string InstallFailed => Text("安装失败：{0}", "Installation failed: {0}");

        public static string ContactService => Text("请联系客服。", "Please contact customer service.");

        public static string PackLogsDialogTitle => Text("保存日志", "Save logs");

        /// <summary>
        /// {0}: the time stamp.
        /// </summary>
        public static string PackLogsFileName => Text("安装日志_{0}.zip", "InstallerLogs_{0}.zip");

        public static string PackLogsButtonText => Text("打包日志", "Pack logs");

        public static string UninstallClientTipContent => Text("安装尚未完成，确定要退出吗？", "The installation is not finished. Do you want to quit?");

        public static string UninstallClientTipTitle => Text("退出安装", "Quit installation");

        private static string Text(string chinese, string english)
        {
            return IsChinese ? chinese : english;
        }
    }
}
