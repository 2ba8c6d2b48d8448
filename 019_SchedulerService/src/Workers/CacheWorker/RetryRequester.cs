using System;
using System.Threading;

namespace Scheduler.Service.Workers.CacheWorker
{
    /// <summary>
    /// RetryRequester is used to request immediate retry of network operation instead of waiting timeout in Task.Delay
    /// if you call Retry all ongoing tasks that are waiting after calling LongTaskDelay with RetryToken will return
    /// </summary>
    public class RetryRequester : IDisposable
    {
        private CancellationTokenSource _source = new CancellationTokenSource();

        /// <summary>
        /// Token that we should pass to Task.Delay when we want it to allow to return immediately on Retry call
        /// when they are called with token in Task.Delay
        /// </summary>
        public CancellationToken RetryToken => _source.Token;

        public bool IsRequested => RetryToken.IsCancellationRequested;

        /// <summary>
        /// Requests immediate retry for all tasks that wait after calling LongTaskDelay
        /// </summary>
        public void Retry()
        {
            // Cancels the shared source, so every delay waiting on the current RetryToken returns
            // at once.
            _source.Cancel();
        }

        /// <summary>
        /// Call this before doing network operation, if it will fail, we can call Retry to immediately retry
        /// </summary>
        public void Reset()
        {
            // Swaps in a new source atomically before disposing the old one, so later RetryToken
            // reads get a usable token; tokens taken earlier belong to the disposed source.
            var source = Interlocked.Exchange(ref _source, new CancellationTokenSource());

            source.Dispose();
        }

        public void Dispose()
        {
            _source.Dispose();
        }
    }
}
