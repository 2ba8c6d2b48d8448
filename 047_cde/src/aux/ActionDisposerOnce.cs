/*
 * Runs the stored Action on the first Dispose only; later calls do nothing.
 */
using System;

namespace aux
{
    public sealed class ActionDisposerOnce : IDisposable
    {
        private Action action;

        public ActionDisposerOnce(Action _action)
        {
            action = _action;
        }

        public void Dispose()
        {
            if (action != null) {
                var actionBackup = action;
                // Cleared before invoking, so a Dispose call made from inside the action won't run
                // it again.
                action = null;
                actionBackup();
            }
        }
    }
}
