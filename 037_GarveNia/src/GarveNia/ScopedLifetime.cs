/*
 * Calls a callback with one value when constructed and with a second value when disposed, so a
 * using block brackets a temporary state.
 */
using System;

namespace GarveNia
{
    public class ScopedLifetime<T> : IDisposable where T : struct
    {
        private readonly T _disposingVal;
        private readonly Action<T> _action;

        public ScopedLifetime(Action<T> action, T initVal, T disposingVal)
        {
            _disposingVal = disposingVal;
            _action = action;
            action.Invoke(initVal);
        }

        public void Dispose()
        {
            // Runs on every Dispose call, so disposing twice invokes the action twice.
            _action.Invoke(_disposingVal);
        }
    }
}
