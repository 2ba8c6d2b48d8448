/*
 * Turns one file-load result into a single typed event, so a UI can react to each outcome. Load
 * fires OnLoading and starts the inner loader. The CdeResult from the returned data picks exactly
 * one event, or none for an unlisted code. Offline, no-access, no-login and server-error events
 * carry Retry, which a subscriber can call to run the whole cycle again.
 */
using System;

namespace loader
{    
    /// <summary>
    /// Class for loading documents (file paths) to a Document-supported element
    /// </summary>
    public class EmbeddedDocumentFileLoader<ASYNC_DATA> : ILoaderProcess
        where ASYNC_DATA : IHasDataOrCdeResult<FileLoadResult?>
    {
        public event System.Action OnLoading;
        public event System.Action<FileLoadResult> OnSuccess;
        public event System.Action<FileLoadResult?, System.Action> OnOffline;
        public event System.Action<FileLoadResult?, System.Action> OnNoLogin;
        public event System.Action<FileLoadResult?, System.Action> OnServerError;
        public event System.Action<FileLoadResult?, System.Action> OnNoAccess;
        public event System.Action OnBodyNull;
        public event System.Action<string> OnUnknownError;

        private ILoader<ASYNC_DATA> loader;

        public EmbeddedDocumentFileLoader(ILoader<ASYNC_DATA> loader)
        {
            this.loader = loader;
        }

        public void Load()
        {
            Retry();
        }

        /// <summary>
        /// Each retry raises OnLoading again before re-requesting, so a subscriber can show a busy
        /// state on every attempt.
        /// </summary>
        private void Retry()
        {
            FireOnLoading();
            loader.Load(OnCloudResult);
        }

        private void OnCloudResult(ASYNC_DATA info)
        {
            this.ProcessCallbackInfo(info);
        }

        private void ProcessCallbackInfo(IHasDataOrCdeResult<FileLoadResult?> data)
        {
            var result = data.GetResult(out FileLoadResult? info);
            switch (result)
            {
                case CdeResult.SUCCESS:
                    {
                        // A SUCCESS code without a file is reported as an unknown error with the
                        // fixed text "Invalid data".
                        if (info.HasValue)
                        {
                            OnSuccess?.Invoke(info.Value);
                        }
                        else
                        {
                            OnUnknownError?.Invoke("Invalid data");
                        }
                        
                        return;
                    }
                case CdeResult.OFFLINE:
                    {
                        OnOffline?.Invoke(info, Retry);
                        return;
                    }
                case CdeResult.SHEET_BODY_NULL:
                    {
                        OnBodyNull?.Invoke();
                        return;
                    }
                case CdeResult.NO_ACCESS:
                    {
                        OnNoAccess?.Invoke(info, Retry);
                        return;
                    }
                case CdeResult.NO_LOGIN:
                    {
                        OnNoLogin?.Invoke(info, Retry);
                        return;
                    }
                case CdeResult.SERVER_ERROR:
                    {
                        OnServerError?.Invoke(info, Retry);
                        return;
                    }
                case CdeResult.UNKNOWN_ERROR:
                    {
                        // The unknown-error text comes from the data's extra reason, which may be
                        // null.
                        OnUnknownError?.Invoke(data.GetExtraErrorText());
                        return;
                    }
            }
        }

        private void FireOnLoading()
        {
            OnLoading?.Invoke();
        }
    }
}
