/*
 * Declares a versioned loadable with two result handlers, and an adapter that turns a versioned
 * file loader into a plain one. The adapter first passes version details to an optional target.
 */
using System;

namespace loader
{
    public interface ICdeLoadableWithVersion<T>
        where T: ICdeFileWithVersionResult
    {
        void Load(Action<T> loadHandler1, Action<T> loadHandler2);
    }

    /// <summary>
    /// Adapts an advanced loadable object to a simple one
    /// </summary>
    public class LoaderAdapter2Simple : ILoader<ICdeFileResult>
    {
        private ILoader<ICdeFileWithVersionResult> advancedLoadable;
        private IVersionTarget versionTarget;

        public LoaderAdapter2Simple(ILoader<ICdeFileWithVersionResult> advancedLoadable, IVersionTarget versionTarget = null)
        {
            this.advancedLoadable = advancedLoadable;
            this.versionTarget = versionTarget;
        }

        /// <summary>
        /// For each result, the version target (if set) receives the version and label first, then
        /// the handler gets the same object as a plain ICdeFileResult.
        /// </summary>
        void ILoader<ICdeFileResult>.Load(Action<ICdeFileResult> loadHandler)
        {
            advancedLoadable.Load((ICdeFileWithVersionResult advancedData) =>
            {
                versionTarget?.HandleLoadedVersion(advancedData.version, advancedData.versionLabel);
                loadHandler?.Invoke(advancedData);
            });
        }
    }  
}
