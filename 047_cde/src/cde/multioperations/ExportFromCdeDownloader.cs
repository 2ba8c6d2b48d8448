/*
 * Downloads the latest version of each selected CDE file one at a time and collects the local
 * paths for export, pausing on failures until the user picks what to do. The constructor has every
 * selected item queue a Loadable through the Load overloads. StartDownloading then pulls them off
 * the queue through LoadNextPath, where each success and each skip chains into the next download.
 * Failures set Interruption, which a polling caller shows with its decision buttons; the chosen
 * reaction skips, skips all of that result type, retries or logs in. Progress reaches 1 once the
 * queue is empty, and ExportFinishedFilesToCopy then holds name and path pairs in download order.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using loader;
using UnityEngine;

namespace cde.multioperations
{
    public class ExportFromCdeDownloader : IMultiOperationFileLoader
    {
        /// <summary>
        /// Fraction of queued files that are finished, where a skipped file counts as finished; for
        /// example 3 queued with 2 loaded or skipped gives 0.667. LoadNextPath zeroes
        /// itemCountToLoad when the queue runs dry, which forces 1 here and is the signal callers
        /// poll for. An empty selection reads as 1 from the start.
        /// </summary>
        public float Progress
        {
            get
            {
                if (itemCountToLoad <= 0)
                {
                    return 1;
                }
                
                return (float) loadedOrSkippedFilesCount / itemCountToLoad;
            }
        }

        /// <summary>
        /// Set while the current file is stalled waiting for a user decision; the queue does not
        /// advance until a skip reaction or a successful retry moves it on.
        /// </summary>
        internal InterruptionData Interruption { get; private set; }

        internal List<ExportFromCdeData> LoadedFiles { get; }

        /// <summary>
        /// Display name and local path of each downloaded file, in completion order; the export
        /// process copies from these pairs.
        /// </summary>
        public List<KeyValuePair<string, string>> ExportFinishedFilesToCopy { get; } =
            new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Only callbacks from this loader are acted on, so late events from a loader that was
        /// skipped past are ignored.
        /// </summary>
        private EmbeddedDocumentFileLoader<ICdeFileWithVersionResult> currentLoader;
        /// <summary>
        /// Result kinds the user chose Skip all for; later interruptions of these kinds are skipped
        /// without asking.
        /// </summary>
        private HashSet<CdeResult> autoSkipInterruptionTypes = new HashSet<CdeResult>();
        private int loadedOrSkippedFilesCount;
        private int itemCountToLoad;
        /// <summary>
        /// Connectivity is captured once at construction, and it decides which offline handler
        /// every loader of this run gets.
        /// </summary>
        private bool onlineMode;
        private Queue<Loadable> pendingLoadables = new Queue<Loadable>();

        public ExportFromCdeDownloader(HashSet<BaseMultiOperationItem> selectedItems)
        {
            autoSkipInterruptionTypes.Clear();
            ExportFinishedFilesToCopy.Clear();
            LoadedFiles = new List<ExportFromCdeData>();
            onlineMode = ConnectionStatusMonitor.sAreAllServicesAvailable;
            foreach (var baseMultiOperationItem in selectedItems)
            {
                // Each item calls back into one of the Load overloads below, which queue its
                // Loadable; the count is read only after all items have done so.
                baseMultiOperationItem.LoadIn(this);
            }

            itemCountToLoad = pendingLoadables.Count;
        }

        public void StartDownloading()
        {
            LoadNextPath();
        }

        /// <summary>
        /// Pairs a provider-specific last-version loader with the export record that receives the
        /// downloaded path.
        /// </summary>
        private class Loadable
        {
            public ILoader<ICdeFileWithVersionResult> Loader { get; private set; }
            public ExportFromCdeData FileData { get; private set; }

            public Loadable(ILoader<ICdeFileWithVersionResult> loader, ExportFromCdeData exportFromCdeData)
            {
                Loader = loader;
                FileData = exportFromCdeData;
            }
        }

        /// <summary>
        /// Export record for one file: Path stays null until a download or an offline cached copy
        /// supplies it.
        /// </summary>
        internal class ExportFromCdeData
        {
            public CdeFileLink? CdeLink { get; }
            public string Name { get; }
            public string Path { get; set; }

            public ExportFromCdeData(string name, CdeFileLink? cdeLink)
            {
                Name = name;
                CdeLink = cdeLink;
                Path = null;
            }
        }

        /// <summary>
        /// Starts the next queued download, or marks the run finished when the queue is empty. Each
        /// handler is wrapped in ExecuteIfCurrentLoader and closes over this loadable, so a retry
        /// that fires events again on the same loader still updates the right record.
        /// </summary>
        private void LoadNextPath()
        {
            if (pendingLoadables.Count == 0)
            {
                itemCountToLoad = 0;
                return;
            }

            var loadable = pendingLoadables.Dequeue();
            var loader = new EmbeddedDocumentFileLoader<ICdeFileWithVersionResult>(loadable.Loader);

            loader.OnSuccess += fileRes => ExecuteIfCurrentLoader(loader,
                () => Loader_OnSuccess(loadable, loadable.FileData, fileRes.path));
            loader.OnUnknownError += errorText => ExecuteIfCurrentLoader(loader,
                () => Loader_OnUnknownError(loadable.FileData, errorText));
            loader.OnBodyNull += () => ExecuteIfCurrentLoader(loader,
                () => Loader_OnBodyNull(loadable.FileData));
            
            loader.OnNoAccess += (fileResP, retry) => ExecuteIfCurrentLoader(loader,
                () => Loader_OnNoAccess(loadable.FileData, retry));
            loader.OnNoLogin += (fileResP, retry) => ExecuteIfCurrentLoader(loader,
                () => Loader_OnNoLogin(loadable.FileData, retry));
            loader.OnServerError += (fileResP, retry) => ExecuteIfCurrentLoader(loader,
                () => Loader_OnServerError(loadable.FileData, retry));
            // When the run began offline, an offline event may still carry a locally available
            // file, which Loader_OnOffline_OfflineMode accepts as a success; in online mode an
            // offline event is always an interruption.
            if (onlineMode)
            {
                loader.OnOffline += (fileResP, retry) => ExecuteIfCurrentLoader(loader,
                    () => Loader_OnOffline_OnlineMode(loadable.FileData, retry));
            }
            else
            {
                loader.OnOffline += (fileResP, retry) => ExecuteIfCurrentLoader(loader,
                    () => Loader_OnOffline_OfflineMode(loadable.FileData, retry, fileResP));
            }

            // Must be set before Load, because ExecuteIfCurrentLoader would drop any event the
            // loader raised before this assignment.
            currentLoader = loader;
            loader.Load();
        }

        /// <summary>
        /// Stores the path, counts the file as finished and chains straight into the next download.
        /// </summary>
        private void Loader_OnSuccess(Loadable loadable, ExportFromCdeData fileData, NN<string> path)
        {
            fileData.Path = path.nn;
            LoadedFiles.Add(fileData);
            loadedOrSkippedFilesCount++;
            ExportFinishedFilesToCopy.Add(new KeyValuePair<string, string>(fileData.Name, fileData.Path));
            LoadNextPath();
        }

        /// <summary>
        /// Built with default view params and not passed through TryAutoSkipCurrentInterruption.
        /// </summary>
        private void Loader_OnUnknownError(ExportFromCdeData fileData, string errorText)
        {
            Interruption = new InterruptionData(errorText, fileData.Name, CdeResult.UNKNOWN_ERROR);
        }

        private void Loader_OnServerError(ExportFromCdeData fileData, System.Action retry)
        {
            SetRetryableInterruption(Helper.DownloadFileError_Server(fileData.Name), fileData.Name,
                CdeResult.SERVER_ERROR, retry);
            // Runs after the interruption is set because it reads Interruption.Result; if
            // SERVER_ERROR was marked Skip all, the file is counted and the queue moves on at
            // once.
            TryAutoSkipCurrentInterruption();
        }

        private void Loader_OnOffline_OnlineMode(ExportFromCdeData fileData, System.Action retry)
        {
            SetRetryableInterruption(UserText.NoInternetConnection, fileData.Name, CdeResult.OFFLINE, retry);
            TryAutoSkipCurrentInterruption();
        }

        /// <summary>
        /// A cached result with a non-empty path is handled the same way as Loader_OnSuccess;
        /// otherwise the file is reported as offline, with Retry offered.
        /// </summary>
        private void Loader_OnOffline_OfflineMode(ExportFromCdeData fileData, System.Action retry,
            FileLoadResult? fileLoadResult)
        {
            if (fileLoadResult.HasValue && !string.IsNullOrEmpty(fileLoadResult.Value.path.nn))
            {
                fileData.Path = fileLoadResult.Value.path.nn;
                LoadedFiles.Add(fileData);
                loadedOrSkippedFilesCount++;
                ExportFinishedFilesToCopy.Add(new KeyValuePair<string, string>(fileData.Name, fileData.Path));
                LoadNextPath();
            }
            else
            {
                SetRetryableInterruption(UserText.NoInternetConnection, fileData.Name, CdeResult.OFFLINE, retry);
                TryAutoSkipCurrentInterruption();
            }
        }

        private void Loader_OnNoAccess(ExportFromCdeData fileData, System.Action retry)
        {
            SetRetryableInterruption(UserText.CDEFileNotFound, fileData.Name, CdeResult.NO_ACCESS, retry);
            TryAutoSkipCurrentInterruption();
        }

        /// <summary>
        /// A login needs the CDE object from the file's link. The retry runs only when the login
        /// callback reports success. Without a CDE object the case falls back to the unknown-error
        /// interruption.
        /// </summary>
        private void Loader_OnNoLogin(ExportFromCdeData fileData, System.Action retry)
        {
            var cdeType = fileData.CdeLink?.cdeObj;
            if (cdeType != null)
            {
                System.Action<bool> onLoginAttemptDone = (isLoggedIn) => { if (isLoggedIn) retry(); };
                string text = CdeHelper.GetNotLoggedInText(cdeType.Value);
                SetReloginInterruption(text, fileData.Name, () => { cdeType.Value.nn.Login(onLoginAttemptDone, true); });
                TryAutoSkipCurrentInterruption();
            }
            else
            {
                Debug.LogError("Cannot log in - unknown cde type");
                Loader_OnUnknownError(fileData, "Not logged in");
            }
        }

        /// <summary>
        /// A file that arrives without a body offers only Skip and Skip all; no retry is offered
        /// here.
        /// </summary>
        private void Loader_OnBodyNull(ExportFromCdeData fileData)
        {
            Interruption = new InterruptionData(Helper.SheetError_BodyNull(fileData.Name), fileData.Name,
                CdeResult.SHEET_BODY_NULL, new async.InterruptionViewParams
                {
                    DecisionTitle1 = UserText.Skip,
                    DecisionReaction1 = SkipCurrentInterruption,
                    DecisionTitle2 = UserText.SkipAll,
                    DecisionReaction2 = SkipAllInterruptionsOfCurrentType
                });
            TryAutoSkipCurrentInterruption();
        }

        /// <summary>
        /// Drops events from any loader other than currentLoader; a null action only logs a
        /// warning.
        /// </summary>
        private void ExecuteIfCurrentLoader(ILoaderProcess loader, System.Action act)
        {
            if (currentLoader == loader)
            {
                if (act != null)
                {
                    act();
                }
                else
                {
                    Debug.LogWarning("Exception: [ExecuteIfCurrentLoader] null act");
                }
            }
        }
        
        #region Load FileItems

        /// <summary>
        /// Each Load overload turns one provider item into a CdeFileLink and queues a loader for
        /// its latest version; nothing downloads until StartDownloading.
        /// </summary>
        void IMultiOperationFileLoader.Load(amazon.lib.Box.ItemShort fileItem)
        {
            CdeFileLink? cdeLink = BoxHelper.CreateCdeLink(fileItem.id);
            var fileData = new ExportFromCdeData(fileItem.name, cdeLink);
            var loadable = new Loadable(new CdeHelper.LastVersionFileLoader(cdeLink.Value), fileData);
            pendingLoadables.Enqueue(loadable);
        }

        void IMultiOperationFileLoader.Load(amazon.lib.CDE.Asite.Item fileItem)
        {
            CdeFileLink? cdeLink = AsiteHelper.CreateCdeLink(fileItem.id);
            var fileData = new ExportFromCdeData(fileItem.name, cdeLink);
            var loadable = new Loadable(new CdeHelper.LastVersionFileLoader(cdeLink.Value), fileData);
            pendingLoadables.Enqueue(loadable);
        }
        
        void IMultiOperationFileLoader.Load(amazon.lib.Procore.File file)
        {
            CdeFileLink? cdeLink = ProcoreHelper.CreateCdeLink(file.id.Value);
            var fileData = new ExportFromCdeData(file.name, cdeLink);
            var loadable = new Loadable(new CdeHelper.LastVersionFileLoader(cdeLink.Value), fileData);
            pendingLoadables.Enqueue(loadable);
        }
        
        void IMultiOperationFileLoader.Load(amazon.lib.Forge.ItemInfo file)
        {
            CdeFileLink? cdeLink = ForgeHelper.CreateCdeLink(file);
            var fileData = new ExportFromCdeData(ForgeHelper.GetName(file), cdeLink);
            var loadable = new Loadable(new CdeHelper.LastVersionFileLoader(cdeLink.Value), fileData);
            pendingLoadables.Enqueue(loadable);
        }
        
        void IMultiOperationFileLoader.Load(amazon.lib.CDE.SharePoint.SPFile file)
        {
            CdeFileLink? cdeLink = SharepointHelper.CreateCdeLink(file);
            var fileData = new ExportFromCdeData(file.Name, cdeLink);
            var loadable = new Loadable(new CdeHelper.LastVersionFileLoader(cdeLink.Value), fileData);
            pendingLoadables.Enqueue(loadable);
        }
        #endregion

        #region Interruption handling
        
        /// <summary>
        /// Offers three decisions: skip this file; skip it along with every later interruption that
        /// has the same result; or clear the interruption and run the loader again through retry.
        /// </summary>
        private void SetRetryableInterruption(string text, string filename, CdeResult result, System.Action retry)
        {
            Interruption = new InterruptionData(text, filename, result,
                new async.InterruptionViewParams
                {
                    DecisionTitle1 = UserText.Skip,
                    DecisionReaction1 = SkipCurrentInterruption,
                    DecisionTitle2 = UserText.SkipAll,
                    DecisionReaction2 = SkipAllInterruptionsOfCurrentType,
                    DecisionTitle3 = UserText.Retry,
                    DecisionReaction3 = () => { RetryCurrentInterruption(retry); }
                });
        }
        
        /// <summary>
        /// Used for NO_LOGIN: offers Skip all and a login action bound to the Return key, with no
        /// single-file Skip.
        /// </summary>
        private void SetReloginInterruption(string text, string filename, System.Action login)
        {
            Interruption = new InterruptionData(text, filename, CdeResult.NO_LOGIN,
                new async.InterruptionViewParams
                {
                    DecisionTitle1 = UserText.SkipAll,
                    DecisionReaction1 = SkipAllInterruptionsOfCurrentType,
                    DecisionTitle2 = UserText.LogInTitle,
                    DecisionReaction2 = login,
                    DecisionHotkey2 = KeyCode.Return
                });
        }

        /// <summary>
        /// Counts the stalled file as finished so that Progress can still reach 1, then continues
        /// with the queue.
        /// </summary>
        private void SkipCurrentInterruption()
        {
            loadedOrSkippedFilesCount++;
            Interruption = null;
            LoadNextPath();
        }

        /// <summary>
        /// Must record the result before SkipCurrentInterruption clears Interruption.
        /// </summary>
        private void SkipAllInterruptionsOfCurrentType()
        {
            autoSkipInterruptionTypes.Add(Interruption.Result);
            SkipCurrentInterruption();
        }

        /// <summary>
        /// Clears the interruption before retrying; the loader stays current, so its next events
        /// are still handled.
        /// </summary>
        private void RetryCurrentInterruption(System.Action retry)
        {
            Interruption = null;
            retry();
        }

        /// <summary>
        /// Callers set Interruption first, because this reads its Result.
        /// </summary>
        private void TryAutoSkipCurrentInterruption()
        {
            if (autoSkipInterruptionTypes.Contains(Interruption.Result))
            {
                SkipCurrentInterruption();
            }
        }

        /// <summary>
        /// Snapshot of one failure for the UI: the reason and file name surface only through
        /// GenerateWarningText, while Params carries the decision buttons.
        /// </summary>
        internal class InterruptionData
        {
            private string FileName { get; }
            private string Reason { get; }
            public CdeResult Result { get; }
            public async.InterruptionViewParams Params { get; }

            public string GenerateWarningText()
            {
                return string.Format(UserText.FailedToDownload_File_Reason, FileName, Reason);
            }

            public InterruptionData(string reason, string fileName, CdeResult result,
                async.InterruptionViewParams @params = default)
            {
                Reason = reason;
                FileName = fileName;
                Result = result;
                Params = @params;
            }
        }

        #endregion
    }
}
