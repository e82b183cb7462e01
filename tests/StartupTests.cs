/*
 * Tests localized message formats, dark-mode detection, the persisted user id and log4net file
 * output. These tests change process-wide state: the thread UI culture, values under the current
 * user's registry, and logger configuration. The assembly-level attribute below runs all tests one
 * at a time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using BelsaRen.Common;
using BelsaRen.Utils;
using log4net;
using Microsoft.Win32;
using Xunit;

// Config, the registry and log4net are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelsaRen.Tests
{
    public class StartupTests
    {
        [Theory]
        [InlineData("zh-CN", "下载失败")]
        [InlineData("en-US", "Download failed")]
        public void LocalizationFormatsWithTheCallersArguments(string culture, string downloadFailedStart)
        {
            // The culture is saved and restored in finally, so later tests on this thread keep
            // their own culture.
            var previous = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            try
            {
                Assert.StartsWith(downloadFailedStart, string.Format(Localization.DownloadFailed, Localization.NetWorkDisconnected));
                // The progress text is checked by substring, so it must carry 42.37 and the
                // formatted speed 1.5 KB/s (1536 bytes) in every culture.
                var progress = string.Format(Localization.ProgressDownloadingText, 42.37, 1536d.ToShortFormatSize());
                Assert.Contains("42.37", progress);
                Assert.Contains("1.5 KB/s", progress);
                Assert.Contains("-3", string.Format(Localization.InstallFailed, -3));
                Assert.EndsWith("20260101_120000.zip", string.Format(Localization.PackLogsFileName, "20260101_120000"));
                // A format string with no arguments comes back unchanged only if it has no format
                // items and no escaped braces; a placeholder would throw.
                Assert.Equal(Localization.UnableVerifySignature, string.Format(Localization.UnableVerifySignature));
                Assert.Equal(Localization.SignatureNotValid, string.Format(Localization.SignatureNotValid));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = previous;
            }
        }

        [Fact]
        public void IsDarkModeFollowsAppsUseLightTheme()
        {
            // The test writes to the real personalization key under the current user.
            using (var key = Registry.CurrentUser.CreateSubKey(OSInfoUtils.PersonalizeKeyPath))
            {
                // A value of 0 means dark, 1 means light, and a missing value counts as not dark.
                // Deleting the value is also the last step.
                key.SetValue("AppsUseLightTheme", 0, RegistryValueKind.DWord);
                Assert.True(OSInfoUtils.IsDarkMode());
                key.SetValue("AppsUseLightTheme", 1, RegistryValueKind.DWord);
                Assert.False(OSInfoUtils.IsDarkMode());
                key.DeleteValue("AppsUseLightTheme");
                Assert.False(OSInfoUtils.IsDarkMode());
            }
        }

        [Fact]
        public void InitUserUniqueIdKeepsOneIdAcrossCalls()
        {
            FinderUtils.InitUserUniqueId();
            var first = FinderUtils.UserUniqueId;
            // The second call must keep the first id rather than make a new one. The registry
            // check shows the id is stored under UserUniqueId.
            FinderUtils.InitUserUniqueId();

            Assert.True(Guid.TryParse(first, out _));
            Assert.Equal(first, FinderUtils.UserUniqueId);
            Assert.Equal(first, RegistryUtils.GetValue("UserUniqueId"));
        }

        [Fact]
        public void LoggedLineLandsInTheLogFile()
        {
            // A GUID file name keeps this run's log separate from any other file in the temp
            // folder.
            var logFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            Logger.ConfigureFileAppender(logFile, "https://SENTRY_PUBLIC_KEY@sentry.example/5");

            LogManager.GetLogger(typeof(StartupTests)).Info("line for the log file");

            // Reading the whole file checks that logging through the configured appender writes
            // the line to disk.
            Assert.Contains("line for the log file", File.ReadAllText(logFile));
        }
    }
}
