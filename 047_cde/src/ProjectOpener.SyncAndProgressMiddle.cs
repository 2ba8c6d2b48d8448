/*
 * Synchronizes the loaded project with its server copy, fetches the content needed to keep
 * working, and supplies a progress middle that rewrites progress reports and asks the user whether
 * to skip, retry or cancel failed content. SyncLoadedImpl runs its steps in order: lock check,
 * local rights check with optional rollback when committing, clash test release when closing,
 * Sync, then a full content download or sheet metadata plus head scene, then scene reopening.
 * Between putting document actions to sleep and returning, each exit wakes them with the rollback
 * flag unless the project is closing. ProgressMiddle turns custom operation codes into localized
 * text with animated dots or transfer sizes. Its ReporterImpl shares the SkipAllErrors flag and
 * the last report state with the skip prompts.
 */
using amazon.lib;
using aux;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using ClashDetection;
using ralveto.db;
using vim;
using Evvirel.Clashes;
using System.Text.Json;
using vim.AppOp;
using static vim.MarkerAPI;
using amazon.lib.CDE;
using DorviLin;
using com.evvirel.shared.Runtime;
using SilentModeParameters = async.SilentModeParameters;
using UserDecisionEnum = async.UserDecisionEnum;
using IconTypeEnum = async.IconTypeEnum;
using InterruptionViewParams = async.InterruptionViewParams;

public sealed partial class ProjectOpener : MonoBehaviour
{
    /// <summary>
    /// Serializes public fields as well as properties and writes indented output.
    /// </summary>
    static readonly JsonSerializerOptions jsonSerializationOptions = new JsonSerializerOptions
    {
        IncludeFields = true,
        WriteIndented = true
    };

    /// <summary>
    /// Returns UserCancel when the host database is locked, the user declines the rights prompt, or
    /// cancellation is seen; other failures return the failing ResultInfo after the user has been
    /// shown it. With closing set, document actions are never put to sleep or woken, and the scene
    /// is not reopened.
    /// </summary>
    public async Task<amazon.lib.ResultInfo> SyncLoadedImpl(vim.AppOp.Context ctx, vim.AppOp.IInteractableProgressReporter pr, bool commit, bool closing)
    {
        // Runs before any project state is touched, so a locked project returns with nothing
        // cached, rolled back or slept.
        if (ViewerMasterShared.Instance.IsLockHostDB)
        {
            await Warning(pr, UserText.ErrorProjectIsLocked);
            return ResultInfo.UserCancel;
        }
        if (closing)
        {
            // Caching happens before the rights check, so it has run even if the sync is later
            // cancelled.
            LoadedProject.Instance.Prj4_DocumentCacheBeforeCloseProject();
        }

        //Local rights check
        bool rollback = false;
        if (commit)
        {
            // Gives both an error result and whether the local changes are within the user's
            // rights; an error stops the sync before anything is rolled back.
            var (resCheck, rightOk) = RevisionControl.RightChangesCheck(LoadedProject.Instance);
            if (!resCheck.IsOk)
            {
                await showOperationResult(pr, resCheck, LoadedProject.Instance.Title, LoadedProject.Instance.GetProjectReference());
                return resCheck;
            }

            if (!rightOk)
            {
                // Silent mode answers Cancel, so without a user the sync stops instead of rolling
                // back changes.
                if (await Confirmation(pr, UserText.SyncRightChanges, UserText.SyncAnyway, UserText.Cancel,
                    new SilentModeParameters { Decision = UserDecisionEnum.Cancel }) == UserDecisionEnum.Yes)
                {
                    // The disallowed changes are rolled back before syncing; if the rollback
                    // fails, its result is shown and returned.
                    var resRollback = await RevisionControl.RightChangesRollbackAsync(ctx, LoadedProject.Instance);
                    if (!resRollback.IsOk)
                    {
                        await showOperationResult(pr, resRollback, LoadedProject.Instance.Title, LoadedProject.Instance.GetProjectReference());
                        return resRollback;
                    }
                }
                else
                {
                    return ResultInfo.UserCancel;
                }
            }
            // True only when a rollback was performed; it is passed to every later
            // DocumentActionsWakeup call.
            rollback = !rightOk;
        }

        //clashes unloading
        if (closing)
        {
            // A null or empty list skips the whole release step.
            var tests_to_unload = SingletonShared<ClashDetection.IClashTestsManager>.Instance.GetAllTestsToRelinquish();
            if ((tests_to_unload?.Count ?? 0) > 0)
            {
                // An open test is closed first, after switching the clash window to test mode, so
                // the test being released is not in use.
                if (Evvirel.Clashes.ClashesAPI.Instance?.CurrentTest != null)
                {
                    SingletonShared<ClashDetection.IClashTestsManager>.Instance.CallCDWindowToEnterClashTestMode();
                    Evvirel.Clashes.ClashesAPI.Instance.CloseTest();
                }
                UnityEngine.Debug.Log($"tests to relinquish: {tests_to_unload.Count}");
                pr.Report(default(ProgressReporterCmd).Information(UserText.ClashDetection_RelinquishTests));
                // Shared progress holder that RelinquishClashTests can update while it runs.
                var progress = new RefNullable<float>(0f);
                Statistics.AddStat(StatActionType.ClashTestsToRelinquish_OnQuit, "OnQuit", "true");
                await SingletonShared<ClashDetection.IClashTestsManager>.Instance.RelinquishClashTests(tests_to_unload, progress, ctx.CancellationToken);
                // Cancellation is checked only after the release finishes, so a cancelled token
                // still lets the call return first.
                if (ctx.CancellationToken.IsCancellationRequested)
                    return ResultInfo.UserCancel;
            }
        }

        // Share of the progress bar given to Sync; the rest goes to downloading. On iOS with a
        // local project that has an update, Sync gets 0.5 and the full download 0.5; otherwise
        // Sync gets 0.9 and the remaining 0.1 is split into 0.05 for sheets and 0.05 for the
        // scene.
        float progressSync = 0f;
        bool loadIpadFullCache = false;
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            var prfLocal = LoadedProject.Instance.GetProjectReference().IsLocalStorage;
            if (prfLocal && LoadedProject.GetIsProjectUpdateAvaliable())
            {
                progressSync = 0.5f;
                loadIpadFullCache = true;
            }
            else
            {
                progressSync = 0.9f;
            }
        }
        else
        {
            progressSync = 0.90f;
        }

        if (!closing)
        {
            // Document actions stay asleep for the rest of the sync; each later exit path wakes
            // them again when not closing.
            LoadedProject.Instance.DocumentActionsSleep();
        }

        // Snapshot taken before Sync; a different value afterwards means the viewer scene changed
        // during the sync.
        int viewerSceneChangedCounter = LoadedProject.Instance.ViewerSceneChangedCounter;

        // The version argument is -1, and the branch flag is set only when committing with changed
        // viewer branches; the third tuple element is discarded.
        var (resInfo, resProject, _) =
            await Sync(ctx, pr?.CreateChild(progressSync), LoadedProject.Instance, LoadedProject.Instance.GetProjectReference(),
                -1, commit && LoadedProject.Instance.is_viewer_branch_changed(), true);


        if (viewerSceneChangedCounter != LoadedProject.Instance.ViewerSceneChangedCounter)
        {
            // The stale scene is closed here; when the project stays open, a scene is opened again
            // further down if one exists.
            SceneLoader.Instance.CloseLoadedScene();
            if (!closing)
            {
                SceneLoader.Instance.FireOnSceneOpenChanged();
            }
        }
        if (!closing)
        {
            // Branch changes are refreshed even when Sync failed, before its result is checked.
            LoadedProject.Instance.UpdateViewerBranchChanges();
        }

        if (!resInfo.IsOk)
        {

            // The error is shown before document actions wake, and the failing result is returned
            // as is.
            await showOperationResult(pr, resInfo, LoadedProject.Instance.Title, LoadedProject.Instance.GetProjectReference());
            if (!closing)
            {
                LoadedProject.Instance.DocumentActionsWakeup(rollback);
            }
            return resInfo;
        }

        // Full cache path: the selected link preset is requested first, then all project content
        // is downloaded with the remaining progress share.
        if (loadIpadFullCache)
        {
            LinkPreset link_preset = null;
            (resInfo, link_preset) = await ProjectHelperShared.RequestSelectedLoadLinksAsync(ctx, LoadedProject.Instance.Params.uuid);
            if (resInfo.IsOk)
            {
                resInfo = await DownloadProjectContent(ctx, pr?.CreateChild(1f - progressSync), resProject, link_preset);
            }

            if (!resInfo.IsOk)
            {
                Debug.Log($"Download project files. Error: {(resInfo.ToString())}");
                // A user cancel returns without an error dialog; any other failure shows the
                // generic content download error.
                if (!resInfo.IsUserCancel)
                {
                    await Error(pr, UserText.cantDownloadProjectContent, UserText.OK);
                }
                if (!closing)
                {
                    LoadedProject.Instance.DocumentActionsWakeup(rollback);
                }
                return resInfo;
            }
        }
        else
        {
            //Sheets loaded lazy
            resInfo = await RevisionControl.RequestSheetsMetaAsync(ctx, pr?.CreateChild((1f - progressSync)*0.5f), LoadedProject.Instance, LoadedProject.Instance.GetListSheets(true));
            // On cancel this returns after waking document actions. Other sheet errors do not
            // stop the sync; the scene is still requested.
            if (resInfo.res == Result.Cancel)
            {
                // Returned as is, so the caller sees the cancel result from the sheet request.
                if (!closing)
                {
                    LoadedProject.Instance.DocumentActionsWakeup(rollback);
                }
                return resInfo;
            }
            else
            {
                //Delay before Loading 3D model
                if (PlatformHelperShared.AreExtraDelaysAllowed)
                {
                    // Optional three second pause before the 3D model request; the cancellation
                    // token can end it early.
                    try
                    {
                        await Task.Delay(3000, ctx.CancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                        // Cancelling during the pause wakes document actions and reports
                        // UserCancel.
                        if (!closing)
                        {
                            LoadedProject.Instance.DocumentActionsWakeup(rollback);
                        }
                        return ResultInfo.UserCancel;
                    }
                }

                //Scene part
                resInfo = await RevisionControl.RequestHeadSceneAsync(ctx, pr?.CreateChild((1f - progressSync) * 0.5f), LoadedProject.Instance);

                //Result
                if (!resInfo.IsOk)
                {
                    // Head scene failure ends the sync the same way as a failed full download: the
                    // log entry, an error dialog unless the user cancelled, and waking document
                    // actions.
                    Debug.Log($"Download project files. Error: {(resInfo.ToString())}");
                    if (!resInfo.IsUserCancel)
                    {
                        await Error(pr, UserText.cantDownloadProjectContent, UserText.OK);
                    }
                    if (!closing)
                    {
                        LoadedProject.Instance.DocumentActionsWakeup(rollback);
                    }
                    return resInfo;
                }
            }
        }

        //Open Scene
        if (!closing)
        {
            // A scene is opened only when no scene builder exists and the project has a scene; the
            // scene change event fires whether or not opening succeeded.
            if (SceneBuilder.Instance == null && LoadedProject.Instance.IsExistScene())
            {
                resInfo = Singleton<ProjectOpener>.Instance.openScene(LoadedProject.Instance);
                SceneLoader.Instance.FireOnSceneOpenChanged();

                if (!resInfo.IsOk)
                {
                    Debug.Log($"Open 3D Scene. Error: {resInfo.ToString()}");
                    await Error(pr, string.Format(UserText.ProjectError, resInfo.info), UserText.OK);
                    // Already inside the not-closing branch, so waking needs no closing check
                    // here.
                    LoadedProject.Instance.DocumentActionsWakeup(rollback);
                    return resInfo;
                }
            }
        }

        //UserPropsUpdate
        if (LoadedProject.Instance.UserProps.IsOpen)
        {
            // An open user properties panel is refreshed even when closing.
            LoadedProject.Instance.UserProps.Update();
        }

        if (!closing)
        {
            //Save user properties           
            LoadedProject.UpdateUserProperties();

            // Run again after the downloads so branch state reflects the fetched content.
            LoadedProject.Instance.UpdateViewerBranchChanges();

            // Woken before the properties change request so handlers of that request run with
            // document actions active.
            LoadedProject.Instance.DocumentActionsWakeup(rollback);

            LoadedProject.OnProjectPropertiesWereChangedRequest();
        }
        // Reached only after every step succeeded or, for sheets, returned a non-cancel result.
        return ResultInfo.Ok;
    }

    public partial class ProgressMiddle : TaskProgressMiddle
    {
        /// <summary>
        /// Substituted into operationName through string.Format whenever the total changes, so
        /// operation names may hold a {0} placeholder.
        /// </summary>
        public string ProjectTitle { get; set; } = string.Empty;
        /// <summary>
        /// Set when the user chooses Skip All; afterwards failures of content not required to open
        /// the project or load 3D are skipped without a prompt.
        /// </summary>
        public bool SkipAllErrors;
        /// <summary>
        /// Reused for formatting transfer sizes in Information.
        /// </summary>
        private readonly StringBuilder tempStringBuffer = new StringBuilder();

        /// <summary>
        /// MinValue makes the first dots request advance the animation at once.
        /// </summary>
        private DateTime lastUpdateDots = DateTime.MinValue;
        private TimeSpan animationInterval = new TimeSpan(0, 0, 1);
        /// <summary>
        /// Cycles 0, 1, 2, giving one to three dots.
        /// </summary>
        private int dotsCounter;
        private const int dotsTotal = 3;

        public ProgressMiddle(IInteractablePresenter presenter, bool useSwitchContext = true)
            : base(presenter, useSwitchContext)
        {
        }

        // The last report shown, read by the reporter's skip prompts (the operation the failure came from).
        ProgressMiddleBase.State CurrentReportState;

        /// <summary>
        /// The simplified report is stored before it reaches the UI, so skip prompts read the same
        /// operation name the user sees.
        /// </summary>
        protected override void GuiProgressReport(IProgressPresenter progressGui, ProgressMiddleBase.State report)
        {
            report = SimplifyReport(report);
            CurrentReportState = report;

            PassSimplifiedReportToUI(progressGui, report);
        }

        /// <summary>
        /// Overridable point where the simplified report reaches the presenter; by default the base
        /// display is used.
        /// </summary>
        protected virtual void PassSimplifiedReportToUI(IProgressPresenter progressGui, ProgressMiddleBase.State simplifiedReport)
        {
            base.GuiProgressReport(progressGui, simplifiedReport);
        }

        /// <summary>
        /// Replaces a custom operation with ready text. It converts when the operation name,
        /// complete count or custom operation changed, and always for GetSheets,
        /// ProjectPrepareCommit, ProjectPrepare, DownloadIssues and UploadIssues, so their dots can
        /// advance on every report. The Information flag is added and customOperation cleared so
        /// the base shows plain text. Example: a DownloadIssues report with only Complete changed
        /// gets the markers downloading text with dots.
        /// </summary>
        ProgressMiddleBase.State SimplifyReport(ProgressMiddleBase.State report)
        {
            if (report.changed.HasFlag(ProgressMiddleBase.State.ChangedEnum.Total))
            {
                report.operationName = string.Format(report.operationName, ProjectTitle);
            }

            if (report.customOperation != ProgressCustomOperation.None)
            {
                if ((report.changed & (ProgressMiddleBase.State.ChangedEnum.OperationName | ProgressMiddleBase.State.ChangedEnum.Complete | ProgressMiddleBase.State.ChangedEnum.CustomOperation)) != 0
                    || report.customOperation == ProgressCustomOperation.GetSheets
                    || report.customOperation == ProgressCustomOperation.ProjectPrepareCommit
                    || report.customOperation == ProgressCustomOperation.ProjectPrepare
                    || report.customOperation == ProgressCustomOperation.DownloadIssues
                    || report.customOperation == ProgressCustomOperation.UploadIssues)
                {
                    // Other operations, such as ProjectUpdate with no relevant change, keep their
                    // custom operation and are passed on unchanged.
                    report.information = Information(report.customOperation, report.complete, report.total);
                    report.changed |= ProgressMiddleBase.State.ChangedEnum.Information;
                    report.customOperation = ProgressCustomOperation.None;
                }
            }

            return report;
        }

        /// <summary>
        /// Maps a step to localized text. Prepare, sheet and issue steps return text with animated
        /// dots; ProjectUpdate, ProjectPrepareService and ProjectCommit with a positive total fall
        /// through to formatting transferred and total sizes; unknown steps give an empty string.
        /// </summary>
        string Information(ProgressCustomOperation step, long transfered, long total)
        {
            var mes = UserText.progressBarProjectLoading;
            if (step == ProgressCustomOperation.ProjectUpdate && total == 0)  //project opened with branches where none of them was loaded locally yet
            {
                step = ProgressCustomOperation.ProjectPrepare;
            }

            switch (step)
            {
                //Project
                case ProgressCustomOperation.ProjectPrepare:
                    mes = UserText.progressBarPrepare;
                    return string.Format(mes, Dots);
                case ProgressCustomOperation.ProjectUpdate:
                    mes = UserText.progressBarProjectUpdate;
                    break;
                case ProgressCustomOperation.ProjectPrepareCommit:
                    mes = UserText.progressBarProjectPrepareCommit;
                    return string.Format(mes, Dots);
                case ProgressCustomOperation.ProjectCommit:
                    // A commit with no known total cannot show sizes, so it shows the uploading
                    // text with dots.
                    if (total > 0)
                    {
                        mes = UserText.progressBarProjectCommit;
                    }
                    else
                    {
                        mes = UserText.GetLocalizedString("Progress.UploadingDataWithEllipsis");
                        return string.Format(mes, Dots);
                    }
                    break;
                case ProgressCustomOperation.ProjectPrepareService:
                    mes = UserText.progressBarProjectUpdate;
                    break;

                case ProgressCustomOperation.GetSheets:
                    mes = UserText.progressBarProjectLoading;
                    return string.Format(mes, Dots);

                case ProgressCustomOperation.DownloadIssues:
                    mes = UserText.progressBarMarkersDownloading;
                    return string.Format(mes, Dots);

                case ProgressCustomOperation.UploadIssues:
                    mes = UserText.progressBarUploadingIssues;
                    return string.Format(mes, Dots);

                default:
                    return string.Empty;
            }
            // The shared buffer is reset before each call so each size is formatted from an empty
            // buffer.
            tempStringBuffer.Length = 0;
            var transStr = Log.appendSizeString(tempStringBuffer, transfered);
            tempStringBuffer.Length = 0;
            var totalStr = Log.appendSizeString(tempStringBuffer, total);
            return string.Format(mes, transStr, totalStr);
        }

        /// <summary>
        /// Each read may advance the animation; it returns dotsCounter + 1 dots, so a counter of 2
        /// yields "...".
        /// </summary>
        string Dots
        {
            get
            {
                UpdateDots();
                return string.Empty.PadLeft(dotsCounter + 1, '.');
            }
        }

        void UpdateDots()
        {
            var now = DateTime.Now;
            // Advances at most once per interval, so frequent reports within one second show the
            // same number of dots.
            if (now - lastUpdateDots > animationInterval)
            {
                lastUpdateDots = now;

                // Wraps after dotsTotal: 0 to 1, 1 to 2, 2 to 0.
                dotsCounter = (dotsCounter + 1) % dotsTotal;
            }
        }

        /// <summary>
        /// Every reporter the base creates is a ReporterImpl, so progress reporters passed down
        /// also answer skip requests.
        /// </summary>
        protected override IProgressReporter createReporter(float scale)
        {
            return new ReporterImpl(this, scale);
        }

        #region Nested classes
        protected partial class ReporterImpl : InteractableReporterImpl,
            amazon.lib.RevisionControl.ISkipContentProgressReporter,
            amazon.lib.Procore.ISkipContentProgressReporter,
            amazon.lib.Box.ISkipContentProgressReporter,
            amazon.lib.Forge.ISkipContentProgressReporter,
            vim.MarkerAPI.ISkipContentProgressReporter,
            amazon.lib.CDE.SharePoint.ISkipContentProgressReporter,
            amazon.lib.CDE.Asite.ISkipContentProgressReporter,
            SheetsHelper.ISkipSheetSheetCDELoadProgressReporter,
            SheetsHelper.ISkipSheetSheetCDEConvertProgressReporter
        {
            /// <summary>
            /// Caches the forced relogin outcome per CDE, so within one reporter each CDE is forced
            /// to log in again at most once.
            /// </summary>
            readonly Dictionary<ICde, bool> reloginSucceed = new Dictionary<ICde, bool>();

            // Between the sheet's name and the operation in a skip prompt.
            const string NameSeparator = ": ";

            public ReporterImpl(TaskProgressMiddle THIS, float scale)
                : base(THIS, scale)
            {
            }

            /// <summary>
            /// A blank message skips without a prompt. Required content hides Skip All and Skip,
            /// leaving only Retry with the Return key as its hotkey.
            /// </summary>
            Task<SkipEnum> requestUserDecision(string message, bool required, SilentModeParameters silentParameters)
            {
                if (string.IsNullOrWhiteSpace(message))
                {
                    return Task.FromResult(SkipEnum.Skip);
                }

                var viewParams = new InterruptionViewParams
                {
                    iconType = IconTypeEnum.warning,
                    DecisionTitle1 = required ? null : UserText.SkipAll,
                    DecisionTitle2 = required ? null : UserText.Skip,
                    DecisionTitle3 = UserText.Retry,
                    DecisionHotkey3 = KeyCode.Return
                };

                return requestUserDecision(message, viewParams, silentParameters);
            }

            /// <summary>
            /// Maps the dialog result: Yes (Skip All) sets the shared SkipAllErrors flag and skips,
            /// No skips, Hotkey1 retries, any other answer skips, and an exception from the prompt
            /// becomes Cancel.
            /// </summary>
            async Task<SkipEnum> requestUserDecision(string message, InterruptionViewParams viewParams, SilentModeParameters silentParameters)
            {
                try
                {
                    switch (await RequestUserDecision(message, viewParams, silentParameters))
                    {
                        case UserDecisionEnum.Yes:
                            (this.ProgressMiddle as ProgressMiddle).SkipAllErrors = true;
                            return SkipEnum.Skip;
                        case UserDecisionEnum.No:
                            return SkipEnum.Skip;
                        case UserDecisionEnum.Hotkey1:
                            return SkipEnum.Retry;
                    }
                    return SkipEnum.Skip;
                }
                catch
                {
                    return SkipEnum.Cancel;
                }
            }

            /// <summary>
            /// Required content ignores SkipAllErrors and defaults to Retry in silent mode.
            /// CDE-linked sheets go to the sheet relogin path; all other content gets a prompt
            /// built on the UI context.
            /// </summary>
            public Task<SkipEnum> RequestSkipContentAsync(ralveto.Project prj, ralveto.Project.IContent content, vim.ItemLocation itemLocation,
                amazon.lib.ResultInfo resInfo)
            {
                bool required = content.RequiredForOpenProject || content.RequiredForLoad3D;

                if (!required && (this.ProgressMiddle as ProgressMiddle).SkipAllErrors)
                {
                    return Task.FromResult(SkipEnum.Skip);
                }

                if (content is ralveto.Project.SheetContent sheetContent)
                {
                    var sheet = prj.GetSheetByContent(sheetContent);
                    if (sheet.Body.IsCDELink(ralveto.Project.ContentSubtype.Sheet))
                    {
                        return RequestSkipSheetCDELoadAsync(prj, sheet, resInfo);
                    }
                }

                return Async();

                async Task<SkipEnum> Async()
                {
                    // Switches to the UI synchronization context before building the message and
                    // showing the prompt.
                    await AsyncUtil.SynchronizationContextUI;

                    var mes = CommonSkipContext.SkipRequestMessage(prj, content, itemLocation, resInfo);
                    return await requestUserDecision(mes, required, new SilentModeParameters { Decision = required ? UserDecisionEnum.Retry : UserDecisionEnum.Skip });
                }
            }

            /// <summary>
            /// Procore content failures are skipped without a prompt.
            /// </summary>
            public Task<SkipEnum> RequestSkipContentAsync(ralveto.Project prj, long? folder_id, long? file_id,
                amazon.lib.Procore.File file, amazon.lib.Procore.FileVersion file_version, amazon.lib.ResultInfo resInfo)
            {
                return Task.FromResult(SkipEnum.Skip);
            }

            /// <summary>
            /// Box content failures are skipped without a prompt.
            /// </summary>
            public Task<SkipEnum> RequestSkipContentAsync(ralveto.Project prj, amazon.lib.Box.ItemShort item_short, amazon.lib.Box.FileVersionShort file_version, amazon.lib.ResultInfo resInfo)
            {
                return Task.FromResult(SkipEnum.Skip);
            }

            /// <summary>
            /// Forge content failures are skipped without a prompt.
            /// </summary>
            public Task<SkipEnum> RequestSkipContentAsync(ralveto.Project prj, string folder_id, string file_id,
                amazon.lib.Forge.ItemInfo file, amazon.lib.Forge.VersionInfo file_version, amazon.lib.ResultInfo resInfo)
            {
                return Task.FromResult(SkipEnum.Skip);
            }

            /// <summary>
            /// SharePoint content failures are skipped without a prompt.
            /// </summary>
            public Task<SkipEnum> RequestSkipContentAsync(ralveto.Project prj, amazon.lib.CDE.SharePoint.Item item, amazon.lib.CDE.SharePoint.FileVersionShort file_version, amazon.lib.ResultInfo resInfo)
            {
                return Task.FromResult(SkipEnum.Skip);
            }

            /// <summary>
            /// Asite content failures are skipped without a prompt.
            /// </summary>
            public Task<SkipEnum> RequestSkipContentAsync(ralveto.Project prj, amazon.lib.CDE.Asite.Item item, amazon.lib.CDE.Asite.FileVersionShort fileVersion, amazon.lib.ResultInfo resInfo)
            {
                return Task.FromResult(SkipEnum.Skip);
            }

            /// <summary>
            /// Marker API failures are skipped without a prompt, both this overload and the export
            /// operation overload.
            /// </summary>
            public Task<SkipEnum> RequestSkipContentAsync(MarkerAPI api, amazon.lib.ResultInfo resInfo)
            {
                return Task.FromResult(SkipEnum.Skip);
            }

            public Task<SkipEnum> RequestSkipContentAsync(MarkerAPI api, TaskExportFile.Operation operation, amazon.lib.ResultInfo resInfo)
            {
                return Task.FromResult(SkipEnum.Skip);
            }

            /// <summary>
            /// Sheets without a CDE are skipped. The first failure per CDE forces a relogin and
            /// caches the result; a later failure retries if that relogin succeeded and skips if it
            /// failed. When the relogin fails, Cancel in the dialog cancels, while Retry still ends
            /// in Skip because the cached value is false.
            /// </summary>
            public Task<SkipEnum> RequestSkipSheetCDELoadAsync(ralveto.Project prj, ralveto.Project.Sheet sheet,
                amazon.lib.ResultInfo resInfo)
            {
                return Async();

                async Task<SkipEnum> Async()
                {
                    var cde = sheet.GetCdeType();
                    if (cde == null)
                    {
                        return SkipEnum.Skip;
                    }

                    if (!await EFSSHelper.UpdateUserInfo(cde))
                    {
                        // A failed user info update cancels the load after an error that names the
                        // sheet.
                        await Error(this, string.Format(UserText.cantConfigSheetCDE, ralveto.DocumentExtensions.Name(sheet)), $"{amazon.lib.ResultInfo.UserCancel}");
                        return SkipEnum.Cancel;
                    }

                    if (!reloginSucceed.TryGetValue(cde, out var v))
                    {
                        var logined = await cdeLogin(prj, cde, forceReLogin: true);
                        reloginSucceed[cde] = v = logined;

                        if (!logined)
                        {
                            var mes = cde.ToString();
                            // The dialog shows only Cancel and Retry; silent mode uses default
                            // parameters.
                            if (await requestUserDecision(mes, new InterruptionViewParams
                            {
                                iconType = IconTypeEnum.system,
                                DecisionTitle1 = null,
                                DecisionTitle2 = UserText.Cancel,
                                DecisionTitle3 = UserText.Retry,
                                DecisionHotkey3 = KeyCode.Return
                            }, default) != SkipEnum.Retry)
                            {
                                return SkipEnum.Cancel;
                            }
                        }
                    }
                    if (v)
                    {
                        return SkipEnum.Retry;
                    }

                    return SkipEnum.Skip;
                }
            }

            /// <summary>
            /// Wraps the callback-based CDE login in a task that completes when Login invokes its
            /// callback with the login result.
            /// </summary>
            Task<bool> cdeLogin(ralveto.Project prj, ICde cde, bool forceReLogin)
            {
                var tcs = new TaskCompletionSource<bool>();
                cde.Login(prj, (login) => tcs.SetResult(login), forceReLogin);
                return tcs.Task;
            }

            /// <summary>
            /// Builds the prompt from the sheet name and the operation name of the last shown
            /// report. The sheet is treated as not required, so Skip All and Skip are offered, and
            /// silent mode skips.
            /// </summary>
            public async Task<SkipEnum> RequestSkipSheetCDEConvertAsync(ralveto.Project.Sheet sheet, amazon.lib.ResultInfo resInfo)
            {
                await AsyncUtil.SynchronizationContextUI;

                var mes = $"{CommonSkipContext.NameString(sheet)}{NameSeparator}{(this.ProgressMiddle as ProgressMiddle).CurrentReportState.operationName}";
                return await requestUserDecision(mes, false, new SilentModeParameters { Decision = UserDecisionEnum.Skip });
            }
        }
        #endregion
    }
}
