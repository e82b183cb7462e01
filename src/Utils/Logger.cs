using System.Text;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using SharpRaven;
using SharpRaven.Data;

namespace BelsaRen.Utils
{
    public static class Logger
    {
        /// <summary>
        /// Sends every level to the log file, which stays readable while the program runs, and
        /// Error and above to Sentry as well.
        /// </summary>
        public static void ConfigureFileAppender(string logFile, string sentryDsn)
        {
            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline%exception");
            layout.ActivateOptions();

            // MinimalLock opens the file only while a line is written, so PackLogs and
            // UploadInstallErrorLog can read it in between.
            var fileAppender = new FileAppender
            {
                File = logFile,
                AppendToFile = true,
                Encoding = Encoding.UTF8,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = layout
            };
            fileAppender.ActivateOptions();

            var sentryAppender = new SentryAppender(sentryDsn) { Threshold = Level.Error, Layout = layout };
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Logger).Assembly), fileAppender, sentryAppender);
        }

        private sealed class SentryAppender : AppenderSkeleton
        {
            private readonly RavenClient _ravenClient;

            public SentryAppender(string dsn)
            {
                _ravenClient = new RavenClient(dsn);
            }

            protected override void Append(LoggingEvent loggingEvent)
            {
                _ravenClient.Capture(loggingEvent.ExceptionObject != null
                    ? new SentryEvent(loggingEvent.ExceptionObject)
                    : new SentryEvent(RenderLoggingEvent(loggingEvent)));
            }
        }
    }
}
