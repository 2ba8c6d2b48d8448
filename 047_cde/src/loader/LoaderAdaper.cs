/*
 * Exposes any ILoader as an ILoaderProcess: Load starts the inner load, and each result is raised
 * as OnResult.
 */
using System;

namespace loader
{
    /// <summary>
    /// Converts more complex loaders to LoaderProcess instances
    /// </summary>
    public class LoaderAdaper<DATA> : ILoaderProcess
    {
        public event System.Action<DATA> OnResult;

        private ILoader<DATA> loader;

        public LoaderAdaper(ILoader<DATA> loader)
        {
            this.loader = loader;
        }

        /// <summary>
        /// Subscribe to OnResult before calling Load; a loader that answers synchronously raises
        /// the event inside this call.
        /// </summary>
        public void Load()
        {
            this.loader.Load(HandleResult);
        }
        private void HandleResult(DATA data)
        {
            this.OnResult?.Invoke(data);
        }
    }
}
