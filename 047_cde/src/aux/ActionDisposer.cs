/*
 * Runs the stored Action each time Dispose is called; a null action is skipped.
 */
using System;

namespace aux
{
    public sealed class ActionDisposer : IDisposable
    {
        private readonly Action action;

        public ActionDisposer(Action _action)
        {
            action = _action;
        }

        public void Dispose()
        {
            action?.Invoke();
        }
    }
}
