/*
 * Runs the stored Action<T> on every Dispose, passing default(T); a null action does nothing.
 */
using System;

namespace aux
{
    public sealed class ActionDisposer<T> : IDisposable
    {
        private readonly Action<T> action;

        public ActionDisposer(Action<T> _action)
        {
            action = _action;
        }

        public void Dispose()
        {
            action?.Invoke(default);
        }
    }
}
