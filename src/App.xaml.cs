/*
 * Starts the installer application and keeps only one copy running. On startup it first hooks a
 * last-chance handler for unhandled exceptions, then tries to own a system-wide named mutex and
 * shuts down at once if another process already holds it. A first instance goes on to set up file
 * logging, read the -demo switch and the install channel, create the user id, merge a theme
 * dictionary chosen by language and dark mode, and start loading a background image from the
 * network. The theme, channel and background steps catch their own failures and only log a
 * warning, so the window still opens with defaults. The mutex stays in a static field until exit,
 * when it is closed.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using log4net;
using BelsaRen.Common;
using BelsaRen.Utils;
using SharpRaven;
using SharpRaven.Data;

using File = System.IO.File;
using Localization = BelsaRen.Common.Localization;

namespace BelsaRen
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The logger is requested for the WPF Application type, not App, so its entries carry the
        /// base class name.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(Application));
        /// <summary>
        /// Mutex name source: the GUID of this program's App type, made from its name and
        /// assembly, so only another copy of this installer gets the same mutex name.
        /// </summary>
        private static readonly string AppGuid = typeof(App).GUID.ToString();
        /// <summary>
        /// Set by IsDuplicateInstance and kept for the whole process so the name stays owned;
        /// closed in OnExit.
        /// </summary>
        private static Mutex _mutex;

        /// <summary>
        /// base.OnStartup is called last, after config, theme and background have been set.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Hooked before anything else so a crash in any later startup step is still logged and
            // reported.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            // A second copy shuts down before it touches the log folder or any config.
            if (IsDuplicateInstance())
            {
                Shutdown();
                return;
            }

            SetupLogger();
            // Only the first argument is checked, ignoring case: "-DEMO" turns demo mode on, but
            // the same switch in second place does not.
            if (e.Args.Length >= 1 && e.Args[0].ToLower()=="-demo")
            {
                Config.IsRunInDemo = true;
            }
            UpdateInstallChannel();
            FinderUtils.InitUserUniqueId();
            SwitchTheme();

            // Any exception here is logged, and Config.OnlineBackground then keeps its earlier
            // value.
            LoadOnlineBackground();
            base.OnStartup(e);
        }

        private void SwitchTheme()
        {
            try
            {
                // The two choices build the dictionary name; for example, dark mode with a
                // non-Chinese UI gives Theme_Dark_en.xaml from the named assembly's resources.
                var language = Localization.IsChinese ? "zh" : "en";
                var themeStyle = OSInfoUtils.IsDarkMode() ? "Dark" : "Light";
                var skin = new ResourceDictionary()
                {
                    Source = new Uri($"pack://application:,,,/OfferGooseWindowsInstaller;component/Themes/Theme_{themeStyle}_{language}.xaml")
                };
                // Merged into the application resources so the keys it defines can be looked up
                // from any window.
                Resources.MergedDictionaries.Add(skin);
            }
            catch(Exception e)
            {
                Log.Warn("Failed to switch theme",e);
            }
        }

        private void LoadOnlineBackground()
        {
            try
            {
                // Suffixes are added in a fixed order, dark first and language second: dark mode
                // in English appends "_dark_en", while light mode in Chinese appends nothing.
                var fileName = "OfferGoose_install";
                if (OSInfoUtils.IsDarkMode())
                {
                    fileName += "_dark";
                }
                if (!Localization.IsChinese)
                {
                    fileName += "_en";
                }

                var url = "https://www.installer-assets.example/home/" + fileName + ".png";
                var backgroundImage = new System.Windows.Media.Imaging.BitmapImage();
                backgroundImage.BeginInit();
                // OnLoad makes the image keep all of its data in memory once loaded.
                backgroundImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                backgroundImage.UriSource = new Uri(url);
                backgroundImage.EndInit();

                Config.OnlineBackground = backgroundImage;
            }
            catch (Exception e)
            {
                Log.Warn("Failed to load online background image.", e);
            }
        }

        private void UpdateInstallChannel()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // The channel is the text after the first hyphen of the product attribute,
                // trimmed; a product of "Setup - web" gives "web". With no attribute or no hyphen,
                // Config.Channel keeps its value.
                var assemblyProduct = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;

                if (assemblyProduct != null && assemblyProduct.Contains("-"))
                {
                    var startIdx = assemblyProduct.IndexOf("-");
                    var channel = assemblyProduct.Substring(startIdx + 1).Trim();

                    Config.Channel = channel;
                    Log.Info($"Install channel has been set to {channel}");
                }
            }
            catch (Exception e)
            {
                Log.Warn("Failed to retrieve install channel from assembly attributes", e);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // _mutex is null if creating it threw in IsDuplicateInstance.
            _mutex?.Close();
            base.OnExit(e);
        }

        /// <summary>
        /// Returns true when the named mutex already existed, because created is then false.
        /// UnauthorizedAccessException also counts as a duplicate, while any other exception lets
        /// this copy run.
        /// </summary>
        private static bool IsDuplicateInstance()
        {
            bool created;

            try
            {
                // Global 名字空间, 提升到系统级进程全局性
                _mutex = new Mutex(true, @"Global\" + AppGuid, out created);
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
            catch (Exception)
            {
                return false;
            }

            return !created;
        }

        private static void SetupLogger()
        {
            // The log folder must exist before the file appender opens its file inside it.
            Directory.CreateDirectory(Config.LogsDir);
            Logger.ConfigureFileAppender(Config.InstallerLogFile, "https://SENTRY_PUBLIC_KEY@sentry.example/5");
        }

        /// <summary>
        /// Logs the exception, sends it through SharpRaven to Sentry, and ends the process with
        /// exit code -1 from the finally block, even if the cast, logging or reporting throws.
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                Log.Error((Exception)e.ExceptionObject);
                var ravenClient = new RavenClient("https://SENTRY_PUBLIC_KEY@sentry.example/5");
                ravenClient.Capture(new SentryEvent((Exception)e.ExceptionObject));
            }
            finally
            {
                Environment.Exit(-1);
            }
        }
    }
}
