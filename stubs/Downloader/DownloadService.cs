// Stand-in for the Downloader package, which no registry here serves. It keeps only the members
// that the installer calls and really downloads over HTTP and HTTPS with HttpClient, in one
// stream: ChunkCount, ParallelDownload, ParallelCount, RangeDownload and MinimumSizeOfChunking
// are kept so that callers can set them, and are not used.
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Downloader
{
    public class DownloadConfiguration
    {
        /// <summary>
        /// Bytes read and written at a time; progress is raised after each block.
        /// </summary>
        public int BufferBlockSize { get; set; } = 8192;
        public int ChunkCount { get; set; }
        /// <summary>
        /// Tries after the first failed one, before the download fails.
        /// </summary>
        public int MaxTryAgainOnFailover { get; set; }
        public bool ParallelDownload { get; set; }
        public int ParallelCount { get; set; }
        /// <summary>
        /// Milliseconds that the request may take until the response starts.
        /// </summary>
        public int Timeout { get; set; } = 30000;
        public bool RangeDownload { get; set; }
        public long MinimumSizeOfChunking { get; set; }
        /// <summary>
        /// Sets the file's length before the first block, when the server gives it.
        /// </summary>
        public bool ReserveStorageSpaceBeforeStartingDownload { get; set; }
    }

    public class DownloadProgressChangedEventArgs : EventArgs
    {
        public DownloadProgressChangedEventArgs(long receivedBytesSize, double progressPercentage)
        {
            ReceivedBytesSize = receivedBytesSize;
            ProgressPercentage = progressPercentage;
        }

        public long ReceivedBytesSize { get; }

        /// <summary>
        /// From 0 to 100; 0 while the total length is unknown.
        /// </summary>
        public double ProgressPercentage { get; }
    }

    /// <summary>
    /// Downloads one file. Both events are raised on the SynchronizationContext that was current
    /// when DownloadFileTaskAsync was called, or on a worker thread when there was none.
    /// </summary>
    public class DownloadService : IDisposable
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        private readonly DownloadConfiguration _options;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        public DownloadService(DownloadConfiguration options)
        {
            _options = options;
        }

        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChanged;

        /// <summary>
        /// Raised once: Cancelled after CancelAsync, Error after the last failed try, else success.
        /// </summary>
        public event EventHandler<AsyncCompletedEventArgs> DownloadFileCompleted;

        /// <summary>
        /// The returned task does not fault; the outcome comes through DownloadFileCompleted.
        /// </summary>
        public async Task DownloadFileTaskAsync(string url, string fileName)
        {
            var context = SynchronizationContext.Current;
            var token = _cancellation.Token;
            Exception error = null;
            for (var attempt = 0; attempt <= _options.MaxTryAgainOnFailover && !token.IsCancellationRequested; attempt++)
            {
                try
                {
                    await DownloadOnceAsync(url, fileName, context, token).ConfigureAwait(false);
                    error = null;
                    break;
                }
                catch (Exception e)
                {
                    error = e;
                }
            }

            var cancelled = token.IsCancellationRequested;
            Raise(context, DownloadFileCompleted, new AsyncCompletedEventArgs(cancelled ? null : error, cancelled, null));
        }

        public void CancelAsync()
        {
            _cancellation.Cancel();
        }

        public void Dispose()
        {
            _cancellation.Dispose();
        }

        private async Task DownloadOnceAsync(string url, string fileName, SynchronizationContext context, CancellationToken token)
        {
            HttpResponseMessage response;
            using (var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                requestTimeout.CancelAfter(_options.Timeout);
                response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, requestTimeout.Token).ConfigureAwait(false);
            }

            using (response)
            {
                response.EnsureSuccessStatusCode();
                var totalBytes = response.Content.Headers.ContentLength ?? 0;
                using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var target = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    if (_options.ReserveStorageSpaceBeforeStartingDownload && totalBytes > 0)
                    {
                        target.SetLength(totalBytes);
                    }

                    var buffer = new byte[_options.BufferBlockSize];
                    long receivedBytes = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                    {
                        await target.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                        receivedBytes += read;
                        var percentage = totalBytes > 0 ? Math.Min(100.0, receivedBytes * 100.0 / totalBytes) : 0;
                        Raise(context, DownloadProgressChanged, new DownloadProgressChangedEventArgs(receivedBytes, percentage));
                    }

                    // A reserved length longer than what arrived is cut back to the real size.
                    target.SetLength(receivedBytes);
                }
            }
        }

        private void Raise<T>(SynchronizationContext context, EventHandler<T> handler, T args)
        {
            if (handler == null)
            {
                return;
            }

            if (context == null)
            {
                handler(this, args);
            }
            else
            {
                context.Post(_ => handler(this, args), null);
            }
        }
    }
}
