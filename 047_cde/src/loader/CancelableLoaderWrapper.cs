/*
 * Adds cancellation to any ILoader by routing its result through a replaceable handler field.
 * Cancel only drops the handler, so a later result is ignored.
 */
using System;

namespace loader
{
    public class CancelableLoaderWrapper<DATA> : ICancelableLoader<DATA>
    {
        private readonly ILoader<DATA> loader;
        private Action<DATA> loadHandler;

        public CancelableLoaderWrapper(ILoader<DATA> loader)
        {
            this.loader = loader;
        }

        /// <summary>
        /// Calling Load again overwrites the handler, so a result from an earlier load still
        /// pending is delivered to the newest handler.
        /// </summary>
        public void Load(Action<DATA> loadHandler)
        {
            this.loadHandler = loadHandler;
            this.loader.Load(this.HandleLoadDone);
        }

        private void HandleLoadDone(DATA data)
        {
            this.loadHandler?.Invoke(data);
        }

        /// <summary>
        /// Does not stop the inner load; it only makes HandleLoadDone a no-op when the result
        /// arrives.
        /// </summary>
        public void Cancel()
        {
            this.loadHandler = null;
        }
    }
}
