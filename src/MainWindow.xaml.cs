/*
 * Runs the installer window through three stages: download, signature check and silent install of
 * a client package. On load it picks a new temp .exe path and starts a parallel download. The
 * completion event either offers a retry or hands the file to a background worker, which checks
 * the embedded signature with WinTrust and also checks the signer name. A passing check runs the
 * installer on a thread-pool thread and waits for it, reports success or failure through
 * FinderUtils events and, on success, launches the installed client. The _isDownloading and
 * _isInstalling flags let OnClosing ask for confirmation and cancel the running stage. btnAction's
 * Tag selects what the next click does.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using log4net;
using BelsaRen.Common;
using BelsaRen.Utils;

using SharpRaven;
using SharpRaven.Data;
using Application = System.Windows.Application;
using File = System.IO.File;
using Forms = System.Windows.Forms;
using Image = System.Windows.Controls.Image;
using Localization = BelsaRen.Common.Localization;
using Path = System.IO.Path;
using ProgressBar = System.Windows.Controls.ProgressBar;

namespace BelsaRen
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Replaced on each try by DownloadDesktopClient and disposed at the start of Install.
        /// </summary>
        private Downloader.DownloadService _downloader;
        private static readonly ILog Log = LogManager.GetLogger(typeof(MainWindow));
        /// <summary>
        /// Fixed for the window's lifetime, so each retry downloads to the same path; the file is
        /// deleted when the window closes.
        /// </summary>
        private string _targetFile;
        private BackgroundWorker _bgSigVerifier;
        private string _downloadUrl;
        /// <summary>
        /// _isDownloading and _isInstalling mark the running stage for OnClosing; the download
        /// completion handler and the finally block in Install clear them.
        /// </summary>
        private bool _isDownloading;
        private bool _isInstalling;
        /// <summary>
        /// Set only when the user confirms closing during a stage, so Install logs the failure that
        /// follows as a cancel and not as an error.
        /// </summary>
        private bool _isUserCanceled;
        /// <summary>
        /// Time of the current try's first progress event; the default value means no event has
        /// arrived yet.
        /// </summary>
        private DateTime _startedAt;
        private Process _installProcess;
        private DateTime _downloadStartTime;
        /// <summary>
        /// Both durations go into the FinderUtils events and stay zero until their stage ends or is
        /// cancelled.
        /// </summary>
        private TimeSpan _downloadTimespan = TimeSpan.Zero;
        private DateTime _installStartTime;
        private TimeSpan _installTimespan = TimeSpan.Zero;

        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribed first so setup and the download start only once, even if Loaded is
            // raised again.
            Loaded -= MainWindow_Loaded;

            // Set caption hit-test defaults.
            WindowsEx.SetCaption(this, titleGrid);
            FinderUtils.SendInstallInitEventAsync();

            Title = Localization.DialogTitleText;
            txtMessage.Text = Localization.PreparingToDownload;
            onlineBackgroundImage.Source = Config.OnlineBackground;

            // GetTempFileName makes an empty temp file, deleted at once so none is left behind.
            // The download goes to that name plus a suffix, so the .exe path is new each run.
            var tempFileName = Path.GetTempFileName();
            File.Delete(tempFileName);
            _targetFile = tempFileName + "_NsInstaller.exe";

            // OnVerifySignature runs off the UI thread; DownloadInstallFileCompleted starts it and
            // passes the file path as the argument.
            _bgSigVerifier = new BackgroundWorker
            {
                WorkerReportsProgress = false,
                WorkerSupportsCancellation = false
            };
            _bgSigVerifier.DoWork += OnVerifySignature;
            _bgSigVerifier.RunWorkerCompleted += OnVerifySignatureCompleted;
            
            Log.Info($"Current version is {Assembly.GetExecutingAssembly().GetName().Version}");
            Log.Info($"Environment OSVersion is {Environment.OSVersion.Version}");
            Log.Info("Online installer started");
         
            _downloadUrl = Config.OfferGooseDownloadLink;

            StartDownload();
        }

        private void StartDownload(bool useHttps=true)
        {
            // Each try, the first and every retry, gets its own download time and average speed.
            _startedAt = default(DateTime);
            _downloadStartTime = DateTime.Now;
            // Hides the action button so a running download can't be started again, and restores
            // the accent brush after DisplayErrorStatus has applied the error brush.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                btnAction.Visibility = Visibility.Hidden;
                progressBar.IsIndeterminate = false;
                progressBar.Value = progressBar.Minimum;
                progressBar.Foreground = Application.Current.Resources["Brushes.ThemeAccent"] as Brush;
            }));

            // With useHttps false, each occurrence of "https" in the link is replaced by "http".
            var urlUserStr = useHttps ? _downloadUrl : _downloadUrl.Replace("https", "http");
            Log.Info("Download OfferGoose-suite url is : " + urlUserStr);
            DownloadDesktopClient(new Uri(urlUserStr), _targetFile);
        }

        private void DownloadDesktopClient(Uri url, string targetFilePath)
        {
            _isDownloading = true;

            // Six parallel chunks of at least 4096 bytes, a 3000 ms timeout, up to five retries
            // after a failure, and the file's space reserved before the download begins.
            var downloadOpt = new Downloader.DownloadConfiguration {
                BufferBlockSize = 10240,
                ChunkCount = 6,
                MaxTryAgainOnFailover = 5,
                ParallelDownload = true,
                ParallelCount = 6,
                Timeout = 3000,
                RangeDownload = false,
                MinimumSizeOfChunking = 4096,
                ReserveStorageSpaceBeforeStartingDownload = true
            };

            _downloader = new Downloader.DownloadService(downloadOpt);
            _downloader.DownloadProgressChanged += Downloader_DownloadProgressChanged;
            _downloader.DownloadFileCompleted += DownloadInstallFileCompleted;
            // The returned task is not awaited; success, error and cancel all arrive through
            // DownloadInstallFileCompleted.
            _downloader.DownloadFileTaskAsync(url.AbsoluteUri,targetFilePath);

            Log.Info("Download OfferGoose-suite started");
        }

        private void CancelDownload()
        {
            // Does nothing if no download has been created yet; otherwise the cancel shows up as
            // e.Cancelled in the completion handler.
            _downloader?.CancelAsync();
        }

        void DownloadInstallFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            _isDownloading = false;
            // Recorded for every outcome, so later success, fail and cancel events carry the last
            // try's download time.
            _downloadTimespan = DateTime.Now - _downloadStartTime;

            // A cancel comes only from OnClosing, which has already sent the cancel event, so
            // nothing more is shown here.
            if (e.Cancelled)
            {
                Log.Info("User canceled the download.");
                return;
            }

            if (e.Error != null)
            {
                Log.Warn("Downloading installer package failed", e.Error);

                Dispatcher.BeginInvoke(new Action(() =>
                    DisplayErrorStatus(string.Format(Localization.DownloadFailed, Localization.NetWorkDisconnected))));
               
                btnAction.Visibility = Visibility.Visible;
                btnAction.Content = Localization.RetryButtonText;
                btnAction.Tag = ActionType.RetryDownload;
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    DisplayNormalStatus(Localization.VerifyingDownloadedFileText)));

                // IsBusy keeps a second completion from starting the worker while a check is still
                // running.
                if (!_bgSigVerifier.IsBusy)
                {
                    _bgSigVerifier.RunWorkerAsync(_targetFile);
                }
            }
        }

        private void Downloader_DownloadProgressChanged(object sender, Downloader.DownloadProgressChangedEventArgs e)
        {
            double bytesPerSecondSpeed = 0;
            // The first event only records the start time and shows a speed of 0; later events
            // divide the bytes received by the time elapsed since then.
            if (_startedAt == default(DateTime))
            {
                _startedAt = DateTime.Now;
            }
            else
            {
                var totalSeconds = (DateTime.Now - _startedAt).TotalSeconds;
                if (totalSeconds > 0)
                {
                    // Average speed since the first event of this try, not the current rate. For
                    // example, 6 MB after 3 s shows 2 MB/s.
                    bytesPerSecondSpeed = e.ReceivedBytesSize / totalSeconds;
                }
            }
            var downloadSpeed = bytesPerSecondSpeed.ToShortFormatSize();
            Dispatcher.BeginInvoke(new Action(() => {
                // Rounded to two decimals for both the bar and the text, so 42.3456 becomes 42.35.
                var progressPercentage = Math.Round(e.ProgressPercentage, 2);
                progressBar.Value = progressPercentage;
                DisplayNormalStatus(string.Format(Localization.ProgressDownloadingText, progressPercentage, downloadSpeed));
            }));
        }

        /// <summary>
        /// A thrown error and a false result both stop the flow with an error message and a fail
        /// event whose install time is 0; only the false result also offers a retry. On success,
        /// Install runs on the thread pool because it blocks until the installer exits.
        /// </summary>
        private void OnVerifySignatureCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                DisplayErrorStatus(Localization.UnableVerifySignature);
                Log.Warn("Unable to verify signature", e.Error);
                FinderUtils.SendInstallFailEventAsync(_downloadTimespan.TotalSeconds,0,"Unable to verify signature.");
                return;
            }

            // Result is the bool that OnVerifySignature set.
            if ((bool)e.Result)
            {
                Log.Info("Signature check passed.");
                DisplayNormalStatus(Localization.InstallingText);
                ThreadPool.QueueUserWorkItem(_ => Install(_targetFile));
            }
            else
            {
                DisplayErrorStatus(Localization.SignatureNotValid);
                Log.Warn("The downloaded file does not have a valid signature.");
                FinderUtils.SendInstallFailEventAsync(_downloadTimespan.TotalSeconds, 0, "The downloaded file does not have a valid signature.");
                Dispatcher.BeginInvoke(new Forms.MethodInvoker(() =>
                {
                    btnAction.Visibility = Visibility.Visible;
                    btnAction.Content = Localization.RetryButtonText;
                    btnAction.Tag = ActionType.RetryDownload;
                }));
            }
        }

        /// <summary>
        /// Both checks must pass: the embedded signature must verify and the signer's CN must be
        /// listed in Config.DigitalSignatureSigners. Any exception here sets e.Error, which the
        /// completion handler reports as unable to verify.
        /// </summary>
        private void OnVerifySignature(object sender, DoWorkEventArgs e)
        {
            CertUtils.CheckAndInstallCodeSigningCA();

            var filePath = (string)e.Argument;
            var winTrustResult = WinTrust.VerifyEmbeddedSignature(filePath);
            Log.Info("WinVerifyTrust = " + winTrustResult);

            var cert = new X509Certificate2(filePath);
            var commonNameMatches = VerifyCertCommonName(cert.Subject);
            Log.Info("commonNameMatches = " + commonNameMatches);

            e.Result = winTrustResult && commonNameMatches;
        }

        /// <summary>
        /// Only the first CN= part of the subject counts, compared exactly and case-sensitively;
        /// "CN=Signer A, O=Org" gives "Signer A". Returns false when the subject has no CN part.
        /// </summary>
        private bool VerifyCertCommonName(string subject)
        {
            Log.Info("Cert.Subject = " + subject);

            var items = subject.Split(',');
            foreach (var item in items)
            {
                if (item.Trim().StartsWith("CN="))
                {
                    var commonName = item.Trim().Substring(3).Trim();
                    return Config.DigitalSignatureSigners.Any(p => commonName.Equals(p));
                }
            }

            return false;
        }

        /// <summary>
        /// Blocks a pool thread until the installer exits. Exit code 0 stores the channel, reports
        /// success and, on the UI thread, fills the bar and launches the client. Any other exit
        /// code shows a dialog and then throws into the catch. _isUserCanceled tells a user cancel
        /// apart from a real failure.
        /// </summary>
        private void Install(string targetPath)
        {
            // The downloader is no longer used once the file has passed verification.
            _downloader?.Dispose();
            Log.Info($"Installing: {targetPath}");

            Dispatcher.BeginInvoke(new Action(() => progressBar.IsIndeterminate = true));

            try
            {
                _installStartTime = DateTime.Now;
                _isInstalling = true;
                FinderUtils.SendInstallStartEventAsync();

                var psi = new ProcessStartInfo
                {
                    // A found bug in Inno Installer, need to add /NCRC to skip CRC checking, since we do a stronger check in advance.
                    Arguments = "/S /NCRC",
                    CreateNoWindow = true,
                    FileName = targetPath,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    ErrorDialog = false,
                    UseShellExecute = false
                };

                Log.Info("Process start Info arguments " + psi.Arguments);
                _installProcess = Process.Start(psi);
                // If Start returns null, nothing is reported and the finally block still clears
                // _isInstalling.
                if (_installProcess == null)
                {
                    return;
                }

                // When OnClosing kills the process, this wait ends, and any exception that follows
                // is logged as a cancel because _isUserCanceled is already set.
                _installProcess.WaitForExit();

                var exitCode = _installProcess.ExitCode;
                Log.Info($"Install process exit with code: {exitCode}");
                _installProcess.Dispose();

                if (exitCode == 0)
                {
                    RegistryUtils.SetInstallChannel(Config.Channel);
                    _installTimespan = DateTime.Now - _installStartTime;
                    FinderUtils.SendInstallSuccessEventAsync(_downloadTimespan.TotalSeconds, _installTimespan.TotalSeconds);
                    Dispatcher.BeginInvoke(new Forms.MethodInvoker(() =>
                    {
                        progressBar.IsIndeterminate = false;
                        progressBar.Value = progressBar.Maximum;
                        DisplayNormalStatus(Localization.InstallSuccess);
                        btnAction.Content = Localization.LaunchButtonText;
                        btnAction.Tag = ActionType.Launch;
                        btnAction.Visibility = Visibility.Visible;

                        // Runs inside the queued UI action: the client starts at once, and the
                        // window closes if the client's executable was found.
                        LaunchDesktopClient();
                    }));
                    Log.Info("Install success.");
                    return;
                }
                MessageBoxEx.Alert(this,
                    string.Format(Localization.InstallFailed, exitCode),
                    Localization.DialogTitleText,
                    MessageBoxImage.Error,
                    true);

                // The throw routes a non-zero exit code into the catch, which sends the fail event
                // and uploads the error log.
                throw new Exception(
                    $"Install process terminated with non-success exit code: {exitCode}");
            }
            catch (Exception ex)
            {
                if (!_isUserCanceled)
                {
                    Log.Fatal("Unable to install", ex);
                    _installTimespan = DateTime.Now - _installStartTime;
                    FinderUtils.SendInstallFailEventAsync(_downloadTimespan.TotalSeconds, _installTimespan.TotalSeconds, ex.Message);

                    Dispatcher.BeginInvoke(new Forms.MethodInvoker(() =>
                    {
                        DisplayErrorStatus(string.Format(Localization.InstallFailed,
                            Localization.ContactService));
                    }));

                    // Reached only for real failures; a user cancel skips the upload.
                    UploadInstallErrorLog(Config.InstallErrorLogFile);
                }
                else
                {
                    Log.Warn("User has canceled install", ex);
                }
            }
            finally
            {
                _isInstalling = false;
            }
        }

        private void TryCancelInstall()
        {
            try
            {
                // Kill or Dispose can throw, for example if the installer has already exited; such
                // errors are only logged.
                _installProcess?.Kill();
                _installProcess?.Dispose();
            }
            catch (Exception e)
            {
                Log.Error("TryCancelInstall failed.", e);
            }
        }

        private void UploadInstallErrorLog(string filepath)
        {
            var fileInfo = new FileInfo(filepath);
            // The whole log text is sent as one Sentry message, and only when the file exists and
            // is no larger than Config.LogFileUploadSizeLimit bytes.
            if (fileInfo.Exists && fileInfo.Length <= Config.LogFileUploadSizeLimit)
            {
                var ravenClient = new RavenClient("https://SENTRY_PUBLIC_KEY@sentry.example/5");
                var content = File.ReadAllText(filepath, Encoding.UTF8);
                ravenClient.Capture(new SentryEvent(content));
            }
        }

        private static void PackLogs()
        {
            try
            {
                // If the log folder is missing, the method returns before any dialog opens.
                if (!Directory.Exists(Config.LogsDir))
                {
                    return;
                }

                // The suggested name puts the current time in yyyyMMdd_HHmmss form into the
                // localized file name pattern.
                var saveFileDialog = new Forms.SaveFileDialog
                {
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    RestoreDirectory = true,
                    Filter = @"zip files (*.zip)|*.*",
                    FilterIndex = 1,
                    Title = Localization.PackLogsDialogTitle,
                    FileName = string.Format(Localization.PackLogsFileName,
                        DateTime.Now.ToString("yyyyMMdd_HHmmss"))
                };
                // If the dialog is cancelled, nothing is zipped.
                if (saveFileDialog.ShowDialog() == Forms.DialogResult.OK)
                {
                    var zipFilePath = saveFileDialog.FileName;
                    SevenZipUtils.Zip(Config.LogsDir, zipFilePath, true);
                    OpenPathInExplorer(zipFilePath);
                }
            }
            catch (Exception e)
            {
                Log.Error("An unexpected exception occurred when packing log files.", e);
            }
        }
        
        public static void OpenPathInExplorer(string targetPath)
        {
            // Explorer's /select switch opens the containing folder with the file highlighted; the
            // quotes keep paths with spaces in one piece.
            string arg = "/select, \"" + targetPath + "\"";
            var psi = new ProcessStartInfo
            {
                Arguments = arg,
                FileName = "explorer.exe",
                UseShellExecute = false,
                ErrorDialog = true,
                WindowStyle = ProcessWindowStyle.Normal
            };
            Process.Start(psi);
        }

        private void LaunchDesktopClient()
        {
            try
            {
                // The executable is looked for in a fixed folder under the per-user Programs
                // directory, named from a Localization value plus ".exe".
                var localAppDataOfferGooseDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs",
                    "offergoose");
                var offerGooseExecutableFilename = Localization.OfferGooseName + ".exe";
                var offerGooseExecutableFilePath = Path.Combine(localAppDataOfferGooseDir, offerGooseExecutableFilename);

                // If the executable isn't there, nothing starts and the window stays open.
                if (File.Exists(offerGooseExecutableFilePath))
                {
                    var process = Process.Start(offerGooseExecutableFilePath);
                    // Waits up to three seconds for the started client before closing this window.
                    process.WaitForExit(3000);
                    Close();
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to launch OfferGooseClient", e);
            }
        }

        private void DisplayErrorStatus(string errorMsg)
        {
            // Invoke works from any thread and waits until the UI has applied the change. The
            // pack-logs button is offered only when the log folder exists.
            Dispatcher.Invoke(new Action(() =>
            {
                txtMessage.Foreground = Application.Current.Resources["Brushes.Error"] as Brush;
                txtMessage.HorizontalAlignment = HorizontalAlignment.Left;
                txtMessage.Text = errorMsg;
                progressBar.IsIndeterminate = false;
                progressBar.Value = progressBar.Maximum;
                progressBar.Foreground = Application.Current.Resources["Brushes.Error"] as Brush;

                if (Directory.Exists(Config.LogsDir))
                {
                    btnAction.Visibility = Visibility.Visible;
                    btnAction.Content = Localization.PackLogsButtonText;
                    btnAction.Tag = ActionType.PackLogs;
                }
            }));
        }

        private void DisplayNormalStatus(string message)
        {
            // Resets the colour and alignment that DisplayErrorStatus may have changed, but leaves
            // the progress bar as it is.
            Dispatcher.Invoke(new Action(() =>
            {
                txtMessage.Foreground = Application.Current.Resources["Brushes.ThemeForeground"] as Brush;
                txtMessage.HorizontalAlignment = HorizontalAlignment.Center;
                txtMessage.Text = message;
            }));
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Confirmation is asked only while a stage is running; any answer other than Yes keeps
            // the window open.
            if (_isDownloading || _isInstalling)
            {

                if (MessageBoxEx.Confirm(this, Localization.UninstallClientTipContent, Localization.UninstallClientTipTitle,
                        MessageBoxImage.Exclamation, true) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }

                // Set before cancelling, so Install already sees it when the killed installer
                // makes it throw.
                _isUserCanceled = true;
                // While downloading, the download is timed, cancelled and reported; otherwise the
                // installer process is killed.
                if (_isDownloading)
                {
                    _downloadTimespan = DateTime.Now - _downloadStartTime;
                    CancelDownload();
                    FinderUtils.SendInstallCancelEventAsync(_downloadTimespan.TotalSeconds,_installTimespan.TotalSeconds);
                }
                else if (_isInstalling) {
                    _installTimespan = DateTime.Now - _installStartTime;
                    TryCancelInstall();
                    FinderUtils.SendInstallCancelEventAsync(_downloadTimespan.TotalSeconds, _installTimespan.TotalSeconds);
                }
            }
            try
            {
                // Once closing goes ahead, the downloaded file is removed; a failed delete is
                // ignored.
                if (File.Exists(_targetFile))
                {
                    File.Delete(_targetFile);
                }
            }
            catch
            {
                //忽略掉删除失败
            }

        }

        private void action_btn_Click(object sender, EventArgs e)
        {
            var btn = sender as Button;
            // The Tag is set wherever the button is shown and selects the action; a null Tag or
            // any other value does nothing.
            switch (btn.Tag)
            {
                case ActionType.Launch:
                    LaunchDesktopClient();
                    break;

                case ActionType.RetryDownload:
                    StartDownload();
                    break;

                case ActionType.PackLogs:
                    PackLogs();
                    break;
            }
        }
    }
}
