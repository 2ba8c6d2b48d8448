/*
 * Runs an async factory on first request and caches its result for every later caller. A one-slot
 * semaphore makes first-time callers wait in turn. If the factory throws, nothing is cached and
 * the next call runs it again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ralveto.Utility
{
    public static class AsyncLazy
    {
        public static AsyncLazy<T> From<T>(Func<Task<T>> valueFactory) => new AsyncLazy<T>(valueFactory);
    }

    public sealed class AsyncLazy<T>
    {
        private readonly Func<Task<T>> _valueFactory;
        /// <summary>
        /// volatile and set only after _value is stored, so a caller that sees true on the fast
        /// path reads the value without taking the lock.
        /// </summary>
        private volatile bool _memorized;
        private readonly SemaphoreSlim _locker;
        private T _value;

        public AsyncLazy(Func<Task<T>> valueFactory)
        {
            _valueFactory = valueFactory ?? throw new ArgumentNullException(nameof(valueFactory));
            _locker = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Blocks the calling thread until the value is ready.
        /// </summary>
        public T Value => GetValueAsync().ConfigureAwait(false).GetAwaiter().GetResult();

        public async Task<T> GetValueAsync()
        {
            if (_memorized)
            {
                return _value;
            }

            await _locker.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked again after the wait, because another caller may have filled the value
                // while this one was queued.
                if (!_memorized)
                {
                    _value = await _valueFactory().ConfigureAwait(false);
                    _memorized = true;
                }

                return _value;
            }
            finally
            {
                _locker.Release();
            }
        }
    }
}
