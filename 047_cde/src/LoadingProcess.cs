/*
 * Downloads a document, built from a marker attachment, a CDE link or a CDE file, and opens it
 * once the file is ready. Each constructor builds fileLoader through CdeHelper.GetFileLoader,
 * passing this object as the loading UI. Load starts it, or ends at once if no loader could be
 * built. Success goes through Finish and cancellation through Terminate; both clear the loader and
 * raise OnFinished. Loader failures reach the ILoadingUI methods, which show error dialogs. Some
 * of those dialogs offer a cached copy of the file.
 */
using aux;
using loader;
using UnityEngine;
using System;

public sealed class LoadingProcess : ILoaderProcess, ILoadingUI
{
    public event Action OnChanged;

    private ILoaderProcess fileLoader;

    private void FireOnChanged() => OnChanged?.Invoke();

    public event Action OnFinished;

    public string DocumentName
    {
        get => _documentName;
        // OnChanged fires only when the name really differs.
        private set
        {
            if (_documentName == value) return;
            _documentName = value;
            FireOnChanged();
        }
    }
    private string _documentName = string.Empty;

    public LoadingProcess(MarkerAttach attach) // from marker in the list
    {
        var comment = attach.comment;
        DocumentName = comment != null ? comment.Filename : string.Empty;

        void OnWillOpenFile(FileLoadResult result)
            => Finish(result.path.nn, comment?.Filename, comment?.MimeType);

        var loader = new AttachmentFileLoader(attach);

        // The getter lambda reads the field each time it is called, so once Finish or Terminate
        // sets it to null, the helper sees null too.
        fileLoader = CdeHelper.GetFileLoader(OnWillOpenFile, loader, null, this, () => fileLoader);
    }

    /// <summary>
    /// If no link can be built, fileLoader stays null and Load will terminate at once.
    /// </summary>
    public LoadingProcess(vim.Marker.CDELink rawData) // from bcf export
    {
        var cdeLink = CdeHelper.CreateCdeLink(rawData);
        if (cdeLink != null)
        {
            DocumentName = rawData.Name;

            this.SendStat(DocumentName);

            var cde = cdeLink.Value.cdeObj.nn;
            var loader_ = new LoaderAdapter2Simple(new CdeHelper.LastVersionFileLoader(cdeLink.Value), null);

            void OnWillOpenFile(FileLoadResult result) => Finish(result.path.nn, rawData.Name, null);

            fileLoader = CdeHelper.GetFileLoader(OnWillOpenFile, loader_, cde, this, () => fileLoader);
        }
        else
            UnityEngine.Debug.LogWarningFormat("cdeLink is null for:\n{0}", rawData);
    }

    /// <summary>
    /// A null file leaves fileLoader null, so Load terminates at once.
    /// </summary>
    public LoadingProcess(ICdeFile cdeFile) // from documents configuration
    {
        if (cdeFile != null)
        {
            DocumentName = cdeFile.Name;

            SendStat(DocumentName);

            var cde = cdeFile.GetCdeLink().cdeObj.nn;
            var loader_ = new LoaderAdapter2Simple(cdeFile.GetNewLoader(), null);
            void OnWillOpenFile(FileLoadResult result) => Finish(result.path.nn, cdeFile.Name, null);

            fileLoader = CdeHelper.GetFileLoader(OnWillOpenFile, loader_, cde, this, () => fileLoader);
        }
        else
            UnityEngine.Debug.LogWarning("cdeFile is null");
    }

    /// <summary>
    /// With no loader, Terminate still raises OnFinished, so listeners always get an end signal.
    /// </summary>
    public void Load()
    {
        if (fileLoader != null)
            fileLoader.Load();
        else
            Terminate();
    }

    void SendStat(string documentName)
    {
        Statistics.AddStat(vim.StatActionType.OpenFromMessenger, "ext", MarkersHelperShared.GetNotNullExtension(documentName));
    }

    /// <summary>
    /// Opens the downloaded file under the given name and MIME type, then drops the loader before
    /// notifying listeners.
    /// </summary>
    void Finish(string path, string filename, string mimeType)
    {
        aux.DocumentHelperShared.TryOpenFileViaCDETmp(path, filename, mimeType);
        fileLoader = null;
        OnFinished?.Invoke();
    }

    public void Terminate()
    {
        fileLoader = null;
        OnFinished?.Invoke();
    }

    #region ILoadingUI
    void ILoadingUI.ShowLoadingState()
    {
        FireOnChanged();
    }

    /// <summary>
    /// This and the unexpected-error case offer only Cancel, which terminates.
    /// </summary>
    void ILoadingUI.HandleBodyNull()
    {
        ShowError(Helper.SheetError_BodyNull(DocumentName));
    }

    void ILoadingUI.HandleUnexpectedError(string extraReason)
    {
        ShowError(Helper.DownloadFileError_Unexpected(null, extraReason));
    }

    void ILoadingUI.HandleNoLogin(NN<ICde> cde, System.Action login, FileLoadResult? loadResP, System.Action<FileLoadResult> successHandler)
    {
        var errorMsg = Helper.DownloadFileError_NoLogin(cde, DocumentName);
        ShowError(errorMsg, login, UserText.LogInTitle, loadResP, successHandler);
    }

    void ILoadingUI.HandleNoAccess(System.Action retryHandler, FileLoadResult? loadResP, System.Action<FileLoadResult> successHandler)
    {
        var errorMsg = Helper.DownloadFileError_NoAccess(DocumentName);
        ShowError(errorMsg, retryHandler, UserText.Retry, loadResP, successHandler);
    }

    void ILoadingUI.HandleOffline(System.Action retryHandler, FileLoadResult? loadResP, System.Action<FileLoadResult> successHandler)
    {
        var errorMsg = Helper.DownloadFileError_Offline(DocumentName);
        ShowError(errorMsg, retryHandler, UserText.Retry, loadResP, successHandler);
    }

    void ILoadingUI.HandleServerError(System.Action retryHandler, FileLoadResult? loadResP, System.Action<FileLoadResult> successHandler)
    {
        var errorMsg = Helper.DownloadFileError_Server(DocumentName, null);
        ShowError(errorMsg, retryHandler, UserText.Retry, loadResP, successHandler);
    }

    /// <summary>
    /// With a cached result, the dialog also offers to open the cached file. Without one, the
    /// dialog shows the given action plus Cancel.
    /// </summary>
    void ShowError(string reason, Action action, string actionBtnText, FileLoadResult? loadResP, Action<FileLoadResult> successHandler)
    {
        if (loadResP.HasValue)
        {
            ShowError(reason, action, actionBtnText, loadResP.Value, successHandler);
        }
        else
        {
            ShowError(reason, action, actionBtnText, Terminate, UserText.Cancel);
        }
    }

    /// <summary>
    /// Return triggers the first decision and Escape the second.
    /// </summary>
    void ShowError(string message, Action action, string actionTitle, Action action2, string actionTitle2)
    {
        var viewParams = new @async.InterruptionViewParams
        {
            iconType = @async.IconTypeEnum.Error,
            DecisionTitle1 = actionTitle,
            DecisionReaction1 = action,
            DecisionHotkey1 = KeyCode.Return,
            DecisionTitle2 = actionTitle2,
            DecisionReaction2 = action2,
            DecisionHotkey2 = KeyCode.Escape,
        };
        aux.Trace.Instance.Message(message, viewParams);
    }

    void ShowError(string message, Action action, string actionTitle)
    {
        var viewParams = new @async.InterruptionViewParams
        {
            iconType = @async.IconTypeEnum.Error,
            DecisionTitle1 = actionTitle,
            DecisionReaction1 = action,
            DecisionHotkey1 = KeyCode.Return,
        };
        aux.Trace.Instance.Message(message, viewParams);
    }

    void ShowError(string message)
    {
        ShowError(message, Terminate, UserText.Cancel);
    }

    /// <summary>
    /// In case if user saw cache once after error
    /// </summary>
    void ShowError(string errorReason, Action action2, string action2BtnText, FileLoadResult result, Action<FileLoadResult> successHandler)
    {
        var viewParams = new @async.InterruptionViewParams
        {
            iconType = @async.IconTypeEnum.Error,
            DecisionTitle1 = UserText.OpenFileCache,
            DecisionReaction1 = () => successHandler(result),
            DecisionTitle2 = action2BtnText,
            DecisionReaction2 = action2,
            DecisionTitle3 = UserText.Cancel,
            DecisionReaction3 = Terminate,
            DecisionHotkey3 = KeyCode.Escape,
        };
        var message = GetCacheMsg(result.syncDate, errorReason);
        aux.Trace.Instance.Message(message, viewParams);
    }

    /// <summary>
    /// A non-empty reason becomes " reason." before the question. For example, reason "No access"
    /// with a sync date gives " No access. Do you want to open the cached version ... last synced
    /// on &lt;date&gt;?". The cache part starts with a space only when a sync date is present.
    /// </summary>
    string GetCacheMsg(DateTime? syncDate, string errorReason)
    {
        var reasonStr = string.IsNullOrEmpty(errorReason) ? string.Empty : $" {errorReason}.";
        string cacheStr;
        if (syncDate.HasValue)
            cacheStr = " " + string.Format(UserText.GetLocalizedString("Do you want to open the cached version of the document that was last synced on {0}?"), syncDate.Value.FormatDate());
        else
            cacheStr = UserText.GetLocalizedString("Do you want to open the cached version of the document?");
        return reasonStr + cacheStr;
    }
    #endregion ILoadingUI
}
