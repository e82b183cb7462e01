// Stand-in for the SharpRaven package, which no registry here serves. It keeps only the members
// that the installer calls and hands each event on to the served Sentry package.
using System;
using Sentry;

namespace SharpRaven
{
    /// <summary>
    /// Sends events to the Sentry project that the DSN names.
    /// </summary>
    public class RavenClient
    {
        /// <summary>
        /// How long Capture waits for the event to go out; the crash handler exits right after it.
        /// </summary>
        private static readonly TimeSpan FlushTimeout = TimeSpan.FromSeconds(5);
        private readonly SentryClient _client;

        public RavenClient(string dsn)
        {
            _client = new SentryClient(new SentryOptions { Dsn = dsn });
        }

        /// <summary>
        /// Sends the event, waits briefly for it to go out and returns its id.
        /// </summary>
        public string Capture(Data.SentryEvent @event)
        {
            var id = _client.CaptureEvent(@event.ToSentryEvent());
            _client.FlushAsync(FlushTimeout).Wait();
            return id.ToString();
        }
    }
}

namespace SharpRaven.Data
{
    /// <summary>
    /// One event, made from an exception or from a message.
    /// </summary>
    public class SentryEvent
    {
        private readonly Exception _exception;
        private readonly string _message;

        public SentryEvent(Exception exception)
        {
            _exception = exception;
        }

        public SentryEvent(string message)
        {
            _message = message;
        }

        internal Sentry.SentryEvent ToSentryEvent()
        {
            return _exception != null
                ? new Sentry.SentryEvent(_exception)
                : new Sentry.SentryEvent { Message = _message };
        }
    }
}
