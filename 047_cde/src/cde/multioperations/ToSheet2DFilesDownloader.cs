/*
 * Downloads the latest version of each selected file, one at a time, for the 2D-sheet import.
 * Construction asks every item to LoadIn this object, which routes it to a typed Load overload
 * that queues a loader with a ToSheet2DFileData; StartDownloading then dequeues and runs the
 * loaders in order, each success filling Path and starting the next. A failure stops the chain and
 * publishes an Interruption whose decision callbacks skip, skip a whole kind, retry or log in.
 * ToSheet2DProcess polls Progress and Interruption to drive the dialog.
 */
using System;
using System.Collections.Generic;
using aux;
using loader;
using @async;
using static amazon.lib.CDE.SharePoint;

namespace cde.multioperations
{
    public class ToSheet2DFilesDownloader : IMultiOperationFileLoader
    {
        /// <summary>
        /// What the dialog shows for a stopped download: the message, the result kind used to match
        /// Skip All, and the decision buttons.
        /// </summary>
        public class InterruptionData
        {
            public string Message { get; }
            public CdeResult Result { get; }
            public InterruptionViewParams Params { get; }
            public InterruptionData(string message, CdeResult result, InterruptionViewParams @params = default)
            {
                Message = message;
                Result = result;
                Params = @params;
            }
        }

        /// <summary>
        /// Pairs a queued loader with the file record its success will fill.
        /// </summary>
        private class Loadable
        {
            public ILoader<ICdeFileWithVersionResult> Loader { get; }
            public ToSheet2DFileData FileData { get; }
            public Loadable(ILoader<ICdeFileWithVersionResult> loader, ToSheet2DFileData fileData)
            {
                Loader = loader;
                FileData = fileData;
            }
        }

        /// <summary>
        /// Loaded files divided by the count still expected; skipping lowers that count. For
        /// example, 4 are queued and 1 is skipped, so itemCountToLoad is 3 and 3 loaded files give
        /// 1. When the queue runs dry the count becomes 0, which also reads as 1.
        /// </summary>
        public float Progress =>
            itemCountToLoad == 0 ? 1 : ((float) LoadedFiles.Count / itemCountToLoad);

        public InterruptionData Interruption { get; private set; }

        public List<ToSheet2DFileData> LoadedFiles { get; }
        /// <summary>
        /// Result kinds the user chose Skip All for; later interruptions of these kinds are skipped
        /// without showing their choices.
        /// </summary>
        private HashSet<CdeResult> autoSkipInterruptionTypes;

        private EmbeddedDocumentFileLoader<ICdeFileWithVersionResult> currentLoader;
        private Queue<Loadable> pendingLoadables;
        private int itemCountToLoad;

        public ToSheet2DFilesDownloader(HashSet<BaseMultiOperationItem> selectedItems)
        {
            LoadedFiles = new List<ToSheet2DFileData>();
            autoSkipInterruptionTypes = new HashSet<CdeResult>();
            pendingLoadables = new Queue<Loadable>();
            foreach (BaseMultiOperationItem item in selectedItems)
            {
                item.LoadIn(this);
            }
            // Counts what LoadIn actually queued, not the selection size: items whose LoadIn does
            // nothing, such as the Forge and Procore folder items, add no entries.
            itemCountToLoad = pendingLoadables.Count;
        }
        public void StartDownloading()
        {
            LoadNextPath();
        }
        /// <summary>
        /// Clearing currentLoader also makes ExecuteIfCurrentLoader drop any callback that still
        /// arrives from the running loader.
        /// </summary>
        public void Dispose()
        {
            currentLoader = null;
            Interruption = null;
            LoadedFiles.Clear();
            autoSkipInterruptionTypes.Clear();
            pendingLoadables.Clear();
            itemCountToLoad = 0;
        }

        private void LoadNextPath()
        {
            // Reaching an empty queue is how the chain ends; forcing the count to 0 makes Progress
            // report 1.
            if (pendingLoadables.Count == 0)
            {
                itemCountToLoad = 0;
                return;
            }
            Loadable loadable = pendingLoadables.Dequeue();
            var loader = new EmbeddedDocumentFileLoader<ICdeFileWithVersionResult>(loadable.Loader);
            // Every handler is gated on this loader still being current, so callbacks from a
            // replaced or disposed loader do nothing.
            loader.OnSuccess += fileRes => ExecuteIfCurrentLoader(loader, () => Loader_OnSuccess(loadable.FileData, fileRes.path));
            loader.OnUnknownError += reason => ExecuteIfCurrentLoader(loader, () => Loader_OnUnknownError(loadable.FileData, reason));
            loader.OnBodyNull += () => ExecuteIfCurrentLoader(loader, () => Loader_OnBodyNull(loadable.FileData));
            loader.OnNoAccess += (fileResP, retry) => ExecuteIfCurrentLoader(loader, () => Loader_OnNoAccess(loadable.FileData, retry));
            loader.OnNoLogin += (fileResP, retry) => ExecuteIfCurrentLoader(loader, () => Loader_OnNoLogin(loadable.FileData, retry));
            loader.OnOffline += (fileResP, retry) => ExecuteIfCurrentLoader(loader, () => Loader_OnOffline(loadable.FileData, retry));
            loader.OnServerError += (fileResP, retry) => ExecuteIfCurrentLoader(loader, () => Loader_OnServerError(loadable.FileData, retry));
            // Set before Load, so a callback raised while Load is still running already passes the
            // gate.
            currentLoader = loader;
            loader.Load();
        }

        /// <summary>
        /// Apart from auto-skips, success is the only path that advances on its own; the error
        /// handlers leave the chain stopped until a decision callback resumes it.
        /// </summary>
        private void Loader_OnSuccess(ToSheet2DFileData fileData, NN<string> path)
        {
            fileData.Path = path.nn;
            LoadedFiles.Add(fileData);
            LoadNextPath();
        }
        /// <summary>
        /// No decision callbacks are set here and auto-skip is not checked, so the chain stays
        /// stopped on this interruption.
        /// </summary>
        private void Loader_OnUnknownError(ToSheet2DFileData fileData, string reason)
        {
            Interruption = new InterruptionData(
                message: Helper.DownloadFileError_Unexpected(fileData.Name, reason),
                result: CdeResult.UNKNOWN_ERROR);
        }
        /// <summary>
        /// Each retryable error sets Interruption first and then checks the auto-skip set, so a
        /// kind already chosen for Skip All moves straight to the next file.
        /// </summary>
        private void Loader_OnServerError(ToSheet2DFileData fileData, Action retry)
        {
            SetRetryableInterruption(Helper.DownloadFileError_Server(fileData.Name), CdeResult.SERVER_ERROR, retry);
            TryAutoSkipCurrentInterruption();
        }
        private void Loader_OnOffline(ToSheet2DFileData fileData, Action retry)
        {
            SetRetryableInterruption(Helper.DownloadFileError_Offline(fileData.Name), CdeResult.OFFLINE, retry);
            TryAutoSkipCurrentInterruption();
        }
        private void Loader_OnNoAccess(ToSheet2DFileData fileData, Action retry)
        {
            SetRetryableInterruption(Helper.DownloadFileError_NoAccess(fileData.Name), CdeResult.NO_ACCESS, retry);
            TryAutoSkipCurrentInterruption();
        }
        private void Loader_OnNoLogin(ToSheet2DFileData fileData, Action retry)
        {
            // The login target is read from the file's link; with no link there is nothing to log
            // in to, and the case falls back to the unknown-error interruption.
            var cdeName = fileData.CdeLink?.cdeObj;
            if (cdeName != null)
            {
                // The retry runs only after a successful login; a failed or cancelled login sets
                // the login Interruption again so the user can choose once more.
                void onLoginAttemptDone(bool isLoggedIn)
                {
                    if (isLoggedIn)
                        retry();
                    else
                        Loader_OnNoLogin(fileData, retry);
                }
                string message = Helper.DownloadFileError_NoLogin(cdeName.Value, fileData.Name);
                // The login action goes through RetryCurrentInterruption, which clears the
                // interruption before the login starts.
                SetReloginInterruption(message, () => cdeName.Value.nn.Login(onLoginAttemptDone, true));
                TryAutoSkipCurrentInterruption();
            }
            else
            {
                UnityEngine.Debug.LogError("Exception: Cannot log in - unknown cde type");
                Loader_OnUnknownError(fileData, "Not logged in");
            }
        }
        private void Loader_OnBodyNull(ToSheet2DFileData fileData)
        {
            // An empty body cannot be retried, so only Skip and Skip All are offered.
            Interruption = new InterruptionData(
                message: Helper.SheetError_BodyNull(fileData.Name),
                result: CdeResult.SHEET_BODY_NULL,
                @params: new InterruptionViewParams
                {
                    DecisionTitle1 = UserText.Skip,
                    DecisionReaction1 = SkipCurrentInterruption,
                    DecisionTitle2 = UserText.SkipAll,
                    DecisionReaction2 = SkipAllInterruptionsOfCurrentType
                });
            TryAutoSkipCurrentInterruption();
        }

        #region IMultiOperationFileLoader
        /// <summary>
        /// Each overload builds a link for the file, pairs it with the display name and queues a
        /// latest-version loader; nothing downloads until StartDownloading.
        /// </summary>
        void IMultiOperationFileLoader.Load(amazon.lib.CDE.Asite.Item item)
        {
            var cdeLink = AsiteHelper.CreateCdeLink(item);
            var fileData = new ToSheet2DFileData(item.name, cdeLink);
            var loadable = new Loadable(
                loader: new CdeHelper.LastVersionFileLoader(cdeLink.Value),
                fileData: fileData);
            pendingLoadables.Enqueue(loadable);
        }

        void IMultiOperationFileLoader.Load(amazon.lib.Box.ItemShort fileItem)
        {
            var cdeLink = BoxHelper.CreateCdeLink(fileItem.id);
            var fileData = new ToSheet2DFileData(fileItem.name, cdeLink);
            var loadable = new Loadable(
                loader: new CdeHelper.LastVersionFileLoader(cdeLink.Value),
                fileData: fileData);
            pendingLoadables.Enqueue(loadable);
        }

        void IMultiOperationFileLoader.Load(amazon.lib.Procore.File file)
        {
            var cdeLink = ProcoreHelper.CreateCdeLink(file.id);
            var fileData = new ToSheet2DFileData(file.name, cdeLink);
            var loadable = new Loadable(
                loader: new CdeHelper.LastVersionFileLoader(cdeLink.Value),
                fileData: fileData);
            pendingLoadables.Enqueue(loadable);
        }

        void IMultiOperationFileLoader.Load(amazon.lib.Forge.ItemInfo file)
        {
            var cdeLink = ForgeHelper.CreateCdeLink(file);
            // Named through ForgeHelper.GetName, the same call ForgeFileMultiOperationItem uses
            // for its Name.
            var fileData = new ToSheet2DFileData(ForgeHelper.GetName(file), cdeLink);
            var loadable = new Loadable(
                loader: new CdeHelper.LastVersionFileLoader(cdeLink.Value),
                fileData: fileData);
            pendingLoadables.Enqueue(loadable);
        }
        
        void IMultiOperationFileLoader.Load(SPFile file)
        {
            var cdeLink = SharepointHelper.CreateCdeLink(file);
            var fileData = new ToSheet2DFileData(file.Name, cdeLink);
            var loadable = new Loadable(
                loader: new CdeHelper.LastVersionFileLoader(cdeLink.Value),
                fileData: fileData);
            pendingLoadables.Enqueue(loadable);
        }
        #endregion

        #region Interruptions
        /// <summary>
        /// Retry is bound to the Return key, so pressing Return retries rather than skips.
        /// </summary>
        private void SetRetryableInterruption(string text, CdeResult result, Action retry)
        {
            Interruption = new InterruptionData(
                message: text, result: result,
                @params: new InterruptionViewParams
                {
                    DecisionTitle1 = UserText.Skip,
                    DecisionReaction1 = SkipCurrentInterruption,
                    DecisionTitle2 = UserText.SkipAll,
                    DecisionReaction2 = SkipAllInterruptionsOfCurrentType,
                    DecisionTitle3 = UserText.Retry,
                    DecisionReaction3 = () => RetryCurrentInterruption(retry),
                    DecisionHotkey3 = UnityEngine.KeyCode.Return
                });
        }

        /// <summary>
        /// There is no single Skip here: the choices are Skip All for NO_LOGIN or logging in, the
        /// latter bound to Return.
        /// </summary>
        private void SetReloginInterruption(string text, Action login)
        {
            Interruption = new InterruptionData(
                message: text, result: CdeResult.NO_LOGIN,
                @params: new InterruptionViewParams
                {
                    DecisionTitle1 = UserText.SkipAll,
                    DecisionReaction1 = SkipAllInterruptionsOfCurrentType,
                    DecisionTitle2 = UserText.LogInTitle,
                    DecisionReaction2 = () => RetryCurrentInterruption(login),
                    DecisionHotkey2 = UnityEngine.KeyCode.Return
                });
        }

        /// <summary>
        /// Removes the failed file from the expected count so Progress can still reach 1, then
        /// moves on to the next queued file.
        /// </summary>
        private void SkipCurrentInterruption()
        {
            itemCountToLoad--;
            Interruption = null;
            LoadNextPath();
        }

        /// <summary>
        /// Reads Interruption.Result, so it must run while the interruption is still set, before
        /// SkipCurrentInterruption clears it.
        /// </summary>
        private void SkipAllInterruptionsOfCurrentType()
        {
            autoSkipInterruptionTypes.Add(Interruption.Result);
            SkipCurrentInterruption();
        }

        /// <summary>
        /// Clearing first lets a failure raised by the retry set a fresh interruption that stays in
        /// place.
        /// </summary>
        private void RetryCurrentInterruption(Action retry)
        {
            Interruption = null;
            retry();
        }

        /// <summary>
        /// Must be called only after Interruption has been set, since it reads Interruption.Result.
        /// </summary>
        private void TryAutoSkipCurrentInterruption()
        {
            if (autoSkipInterruptionTypes.Contains(Interruption.Result))
                SkipCurrentInterruption();
        }
        #endregion

        /// <summary>
        /// Compares by reference with currentLoader; once LoadNextPath swaps loaders or Dispose
        /// clears the field, callbacks from older loaders are ignored.
        /// </summary>
        private void ExecuteIfCurrentLoader(ILoaderProcess loader, Action act)
        {
            if (currentLoader == loader)
            {
                if (act != null)
                    act();
                else
                    UnityEngine.Debug.LogWarning("Exception: [ExecuteIfCurrentLoader] null act");
            }
        }
    }
}
