/*
 * Reference-counts the use of one IDisposable. Each Use returns a handle that raises a counter,
 * and disposing that handle lowers it. When the counter reaches zero, the wrapped object is
 * disposed once. A finalizer disposes it if that point is never reached.
 */
using System;
using UnityEngine;

namespace aux
{
    public class DisposableUsage
    {
        private IDisposable disposable;
        private int usageCount;
        private bool isDisposed;

        public DisposableUsage(IDisposable disposable)
        {
            this.disposable = disposable ?? throw new ArgumentNullException(nameof(disposable));
            isDisposed = false;
        }

        /// <summary>
        /// The handle is a struct returned as IDisposable, so the caller holds one boxed copy.
        /// Disposing that copy twice lowers the counter only once, because parent is cleared after
        /// the first call.
        /// </summary>
        public IDisposable Use()
        {
            return new UseHandle(this);
        }

        private void UseByHandle()
        {
            if (!isDisposed)
            {
                ++usageCount;
                return;
            }

            Debug.LogError("Use called for already disposed object");
        }

        private void UnuseByHandle()
        {
            if (!isDisposed)
            {
                --usageCount;
                // Example: two Use calls raise the count to 2; disposing both handles brings it to
                // 0 and disposes the wrapped object. Later Use calls only log an error.
                if (usageCount <= 0)
                {
                    Dispose();
                }
            }
            else
            {
                Debug.LogError("Unuse called for already disposed object");
            }
        }

        private void Dispose()
        {
            if (!isDisposed)
            {
                disposable.Dispose();
                isDisposed = true;
                // After disposal there is nothing left for the finalizer to do, so it is
                // suppressed.
                GC.SuppressFinalize(this);
            }
        }

        ~DisposableUsage()
        {
            Dispose();
        }

        private struct UseHandle : IDisposable
        {
            private DisposableUsage parent;

            public UseHandle(DisposableUsage parent)
            {
                this.parent = parent;
                parent.UseByHandle();
            }

            public void Dispose()
            {
                if (parent != null)
                {
                    parent.UnuseByHandle();
                    parent = null;
                }
            }
        }
    }
}
