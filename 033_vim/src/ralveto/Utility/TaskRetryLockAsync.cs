/*
 * Lets concurrent callers share one run of an async operation. While a started task is still
 * running, later calls await that same task instead of starting their own. Once it completes in
 * any state, the next call starts a fresh run. The semaphore guards only the check and the start,
 * not the await.
 */
using System;
using System.Threading.Tasks;

namespace ralveto.Utility
{
    public class TaskRetryLockAsync : IDisposable
    {
        public async Task Execute(Func<Task> operation)
        {
            await _retryLocker.WaitAsync().ConfigureAwait(false);
            Task operationTask;
            try
            {
                // operation() is invoked while the semaphore is held, so its synchronous part
                // delays other callers.
                if (_operationTask == null || _operationTask.IsCompleted)
                    _operationTask = operation();
                operationTask = _operationTask;
            }
            finally
            {
                _retryLocker.Release();
            }

            await operationTask.ConfigureAwait(false);
        }

        public async Task<T> Execute<T>(Func<Task<T>> operation)
        {
            await _retryLocker.WaitAsync().ConfigureAwait(false);
            Task<T> operationTask;
            try
            {
                if (_operationTask == null || _operationTask.IsCompleted)
                    _operationTask = operation();
                // The shared task must be a Task<T>. If the running task came from the non-generic
                // overload or another result type, this cast throws InvalidCastException.
                operationTask = (Task<T>) _operationTask;
            }
            finally
            {
                _retryLocker.Release();
            }

            return await operationTask.ConfigureAwait(false);
        }

        public void Dispose()
        {
            _operationTask = null;
            _retryLocker.Dispose();
        }

        private Task _operationTask = null;
        private readonly System.Threading.SemaphoreSlim _retryLocker = new System.Threading.SemaphoreSlim(1);
    }
}
