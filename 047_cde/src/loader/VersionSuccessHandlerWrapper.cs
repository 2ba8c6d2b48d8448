/*
 * Decorates a success handler with version reporting. HandleLoadedVersion stores a version and
 * label. FireReady first passes that stored pair to the version listeners and then forwards the
 * load result to the wrapped handler, so version listeners run before the inner ready handlers.
 * Ordinary success handlers are registered on the wrapped handler, not here.
 * CdeSheetSuccessHandler repeats the pattern for sheet handlers and also forwards the focus
 * command and margins.
 */
using System;
using UnityEngine;

namespace loader
{
    public class VersionSuccessHandlerWrapper<T>: IFileSuccessHandler, IVersionTarget where T: IFileSuccessHandler
    {
        private Action<string, string> OnVersionReady;
        protected T simpleHandler;

        private string version;
        private string versionLabel;

        public VersionSuccessHandlerWrapper(T simpleHandler)
        {
            this.simpleHandler = simpleHandler;
        }

        public void HandleLoadedVersion(string version, string versionLabel)
        {
            this.version = version;
            this.versionLabel = versionLabel;
        }

        public void AddVersionSuccessHandler(Action<string, string> onReady)
        {
            OnVersionReady += onReady;
        }

        void IFileSuccessHandler.AddSuccessHandler(Action<FileLoadResult> onReady)
        {
            simpleHandler.AddSuccessHandler(onReady);
        }

        void IFileSuccessHandler.FireReady(FileLoadResult fileRes)
        {
            // If HandleLoadedVersion was never called, listeners receive null for both values.
            OnVersionReady?.Invoke(version, versionLabel);
            simpleHandler.FireReady(fileRes);
        }
    }

    public class CdeSheetSuccessHandler : ISheetVersionSuccessHandler
    {
        private Action<string, string> OnVersionReady;
        private ISheetSuccessHandler simpleHandler;

        private string versionId;
        private string versionLabel;

        public CdeSheetSuccessHandler(ISheetSuccessHandler simpleHandler)
        {
            this.simpleHandler = simpleHandler;
        }

        public void AddVersionSuccessHandler(Action<string, string> onReady)
        {
            OnVersionReady += onReady;
        }

        AnySheetPresenter.FocusCommand ISheetSuccessHandler.FocusCommand => simpleHandler.FocusCommand;

        RectOffset ISheetSuccessHandler.GetMargins()
        {
            return simpleHandler.GetMargins();
        }

        /// <summary>
        /// This is implemented explicitly, so it is reachable only through an IVersionTarget
        /// reference, which ISheetVersionSuccessHandler must therefore extend.
        /// </summary>
        void IVersionTarget.HandleLoadedVersion(string version, string versionLabel)
        {
            this.versionId = version;
            this.versionLabel = versionLabel;
        }

        void ISheetSuccessHandler.AddSuccessHandler(Action<SheetFileLoadResult> onReady)
        {
            simpleHandler.AddSuccessHandler(onReady);
        }

        void ISheetSuccessHandler.FireReady(SheetFileLoadResult data)
        {
            // Same order as the generic wrapper: the stored version id and label go out before the
            // inner handler fires.
            OnVersionReady?.Invoke(versionId, versionLabel);
            simpleHandler.FireReady(data);
        }
    }
}
