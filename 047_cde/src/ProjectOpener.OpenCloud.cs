/*
 * Opens a cloud-backed project from start to finish. It waits for the DorviLin service, asks the
 * user to accept view-only mode when needed, and chooses the revision to open. It then runs a
 * retry loop around the sync step until the sync succeeds or the method returns. Each known
 * failure result is mapped to a dialog whose answer may retry the loop, delete local caches,
 * detach the project to a local one, or change the local storage path. After a good sync it may
 * download the full cache, then refreshes project info, locks the revision, opens the scene and
 * markers, and registers the project as loaded.
 */
using amazon.lib;
using aux;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;
using ralveto;
using ralveto.db;
using static ralveto.Utils;
using vim;
using vim.AppOp;
using async;
using Debug = UnityEngine.Debug;
using Web = amazon.lib.Web;

public sealed partial class ProjectOpener : MonoBehaviour
{
    /// <summary>
    /// Returns ResultInfo.Ok only after LoadedProject.SetLoaded has run; `args.Reference` may be
    /// replaced or have its LocalStoragePath changed along the way, and those changes are also
    /// copied into lastDescriptor.
    /// </summary>
    internal async Task<ResultInfo> Open(Context ctx, IInteractableProgressReporter pr, ProjectOpenerArgs args)
    {
        // The stopwatch is scoped by `using` to the whole method, so it covers every return path,
        // including the early cancels.
        using var openStopwatch = LogStopwatch.New("project.OpenCloud", null, true, true);

        ((object)pr.ProgressMiddle as ProgressMiddle).ProjectTitle = args.Title;

        // Resets the progress bar to 0 and clears the information line before any waiting starts.
        pr.Report(default(ProgressReporterCmd).OperationName(aux.UserText.OpeningProject).Information(string.Empty).SetProgress(0));
        // If the service cannot be reached with a limit of 30, the user sees an error. The method
        // then reports UserCancel rather than a failure code.
        if (await DorviLin.ServiceClient.Singleton.WaitConnectAsync(ctx, 30) == false)
        {
            var message1 = UserText.DorviLinUnavailable;
            Debug.LogError(message1);
            await Error(pr, message1, UserText.OK);
            return ResultInfo.UserCancel;
        }


        // Computed once, before the loop; it drives both the view-only prompt and the revision
        // pinning below.
        var isExistOtherViewer = DorviLin.ViewerMasterShared.Instance.IsOtherViewerActive(args.Reference);

        // Only one message is chosen, in priority order archived, suspended, other viewer. For
        // example, an archived project that is also open elsewhere gets the archived text; an
        // empty string means no prompt.
        var viewConnectMessage = args.IsArchived ? string.Format(UserText.ArchivedProjectWillBeOpenedInViewonlyMode, args.Title) :
                                   args.IsSuspended ? string.Format(UserText.SuspendedProjectWillBeOpenedInViewonlyMode, args.Title) :
                                   isExistOtherViewer ? string.Format(UserText.ProjectIsAlreadyOpenInEvvirelAtTheMoment, args.Title) : string.Empty;

        if (string.IsNullOrEmpty(viewConnectMessage) == false)
        {
            // Only an Other answer cancels; silent mode answers Other, so a silent open of an
            // archived, suspended or shared project is cancelled.
            var decision = await Confirmation(pr, viewConnectMessage, UserText.OpenInViewonlyMode, string.Empty, silentParameters: new SilentModeParameters() { Decision = UserDecisionEnum.Other });
            if (decision == UserDecisionEnum.Other) // Cancel
            {
                return ResultInfo.UserCancel;
            }
        }

        // A revision of -1 means latest. When another viewer already has this project and latest
        // was asked for, the revision of the existing local copy is used instead, so both viewers
        // show the same revision.
        int revActiveOtherViewer = args.Revision;
        if (isExistOtherViewer && args.Revision == -1)
        {
            // The temporary project is only read for its revision and disposed at once; if it is
            // missing or cleared, the revision stays -1.
            var p = ralveto.Project.TryOpen(args.Reference.FilePath, args.Reference.BucketName, true, true);
            if (p != null)
            {
                if (!p.IsCleared)
                    revActiveOtherViewer = p.currentProjectRev.number;

                p.Dispose();
            }
        }

        // Yields until Web.IsConnected has a value, so the checks below run only once the
        // connection state is known.
        while (Web.IsConnected.HasValue == false)
        {
            await Task.Yield();
        }


        // The synchronization check runs only while no revision is pinned and the open is not a
        // silent update; its revision replaces the pinned one.
        if (revActiveOtherViewer == -1 && args.IsSilenceUpdate == false)
        {
            var (resAdv, advRev) = await SynchronizationChecker(ctx, pr.CreateInteractableChild(), args.Reference, args.Title);
            if (resAdv.IsUserCancel)
            {
                return resAdv;
            }
            revActiveOtherViewer = advRev;
        }

        // openLocal holds only on the IPhonePlayer platform for a latest-revision open of a
        // local-storage reference. In that case the full project cache is downloaded after the
        // sync.
        bool openLocal = UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer && args.Revision == -1 && args.Reference.IsLocalStorage;

        // Each pass either returns or hits a `continue` that retries the whole sequence, including
        // the existence check and the sync.
        while (true)
        {
            pr.Report(default(ProgressReporterCmd).SetProgress(0));
            var isCheckExistence = args.CheckExistence;
            if (isCheckExistence)
            {
                // A missing cloud item ends the open with FILE_NOT_FOUND and no dialog.
                if (await amazon.lib.RevisionControl.GetProjectItemBySchemaReferenceAsync(ProjectReferenceSchema.Cloud, args.Reference.BucketName) == null)
                {
                    return new ResultInfo(Result.FILE_NOT_FOUND);
                }
            }

            // The sync gets a quarter of the progress range and the pinned revision; `prj` may
            // come back non-null even when the result is a failure.
            var (resSync, prj, updated) = await Sync(ctx, pr.CreateChild(0.25f), null, args.Reference, revActiveOtherViewer, false, true);

            Debug.Log($"Sync project result: {resSync}");

            if (resSync.IsUserCancel)
            {
                return resSync;
            }

            if (resSync.IsOk == false)
            {
                // An outdated project is opened from its existing local file only when nothing was
                // synced, latest was asked for and a file path exists. Otherwise the error is
                // shown and the method falls through to the failure return below.
                if (resSync.res == Result.PROJECT_OUTDATED)
                {

                    if (prj == null && args.Revision == -1 && string.IsNullOrEmpty(args.Reference.FilePath) == false)
                    {
                        try
                        {
                            prj = amazon.lib.RevisionControl.OpenProject(args.Reference, false);
                            resSync = ResultInfo.Ok;
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                            var msg = NetworkHelper.ToMessage(Result.RUNTIME_ERROR, e.Message);
                            await Error(pr, msg, UserText.OK);
                        }
                    }
                    else
                    {
                        // Doubles braces as in composite format escaping, so server text like
                        // "{id}" becomes "{{id}}" and is shown literally instead of being taken as
                        // a format item.
                        var infoo = resSync.info.Replace("{", "{{").Replace("}", "}}");
                        var infoMessage = NetworkHelper.ToMessage(resSync.res, infoo);
                        await Error(pr, infoMessage, UserText.OK);
                    }
                }
                else if (resSync.res == Result.RUNTIME_ERROR || resSync.res == Result.PROJECT_HAS_ERRORS)
                {
                    var errStr = resSync.info.Replace("{", "{{").Replace("}", "}}");
                    var errMsg = NetworkHelper.ToMessage(resSync.res, errStr);
                    // Try Again restarts the loop; any other answer, including the silent default
                    // Cancel, falls through to the failure return.
                    var di = await Confirmation(pr, errMsg, UserText.TryAgain, UserText.Cancel, default(SilentModeParameters) with { Decision = UserDecisionEnum.Cancel });
                    if (di == UserDecisionEnum.OK)
                    {
                        continue;
                    }
                }
                else if (resSync.res == Result.FILE_NOT_FOUND && args.Revision == -1)
                {
                    var infoMessage = NetworkHelper.ToMessage(resSync.res);
                    // For a latest-revision open of a project no longer in the cloud, the OK
                    // choice turns it into a local project and the second choice deletes the local
                    // caches. The silent default Other leaves everything as it was.
                    switch (await Confirmation(pr, infoMessage, UserText.makeLocalAndOpen, UserText.deleteLocalCopy, default(SilentModeParameters) with { Decision = UserDecisionEnum.Other }))
                    {
                        case UserDecisionEnum.OK:
                            prj?.Dispose();
                            // The project is disposed before detaching; on success the reference
                            // is rebuilt from the file path alone and the open continues through
                            // OpenLocalProcess.
                            var detachResult = amazon.lib.RevisionControl.DetachFromCloud(args.Reference);
                            switch (detachResult)
                            {
                                case ResultInfo y when y.IsOk:
                                    pr.Report(default(ProgressReporterCmd).SetProgress(0));
                                    args.Reference = new ProjectReference(args.Reference.FilePath);
                                    lastDescriptor.reference = args.Reference;
                                    updateLastReference();
                                    return await OpenLocalProcess(ctx, pr, args.Title, args.Reference);
                                default:
                                    Debug.LogWarning($"Can't detach project from cloud: {args.Reference}, result: {detachResult}");
                                    return detachResult;
                            }
                        // Cancel is the delete-local-copy button here, so caches are removed
                        // before the sync failure is returned.
                        case UserDecisionEnum.Cancel:
                            amazon.lib.RevisionControl.DeleteCaches(args.Reference);
                            prj?.Dispose();
                            return resSync;
                        case UserDecisionEnum.Other:
                            prj?.Dispose();
                            return resSync;
                    }
                }
                else if (resSync.res == Result.PRIVILEGE_ERROR)
                {
                    var errorString = resSync.info.Replace("{", "{{").Replace("}", "}}");
                    var infoMessage = NetworkHelper.ToMessage(resSync.res, errorString);
                    // Whatever the answer, resSync is still a failure, so the loop exits through
                    // the common failure return after the optional cache deletion.
                    switch (await Confirmation(pr, infoMessage, UserText.deleteLocalCopy, UserText.Cancel, default(SilentModeParameters) with { Decision = UserDecisionEnum.Cancel }))
                    {
                        case UserDecisionEnum.OK:
                            amazon.lib.RevisionControl.DeleteCaches(args.Reference);
                            break;
                        default:
                            break;
                    }
                }
                else if (resSync.res == Result.NO_LOCAL_STORAGE)
                {
                    var infoStr = resSync.info.Replace("{", "{{").Replace("}", "}}");
                    // The message is given the title, the storage path the project expected and
                    // the escaped detail text.
                    var infoMessage = NetworkHelper.ToMessage(resSync.res, args.Title, args.Reference.LocalStoragePath, infoStr);
                    if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer)
                    {
                        // Without a link to the Windows app, the project can only be updated from
                        // the files already on the device.
                        if (false == Ipad2WindowsLink.IsConnected)
                        {
                            // Without a file path or with a pinned revision there is no local copy
                            // to update, so only the error is shown.
                            if (string.IsNullOrEmpty(args.Reference.FilePath) || args.Revision != -1)
                            {
                                await Error(pr, infoMessage, UserText.OK);
                            }
                            else
                            {
                                try
                                {
                                    // The flag is set only for this update call, and the finally
                                    // block clears it even when the update throws.
                                    Ipad2WindowsLink.SkipCheckLocalStorageFolder = true;

                                    pr.Report(default(ProgressReporterCmd).SetProgress(0));

                                    (resSync, prj, updated) = await amazon.lib.RevisionControl.UpdateAsync(ctx, pr, null, args.Reference, args.Revision, false);

                                    if (resSync.IsOk)
                                    {
                                        // The update already produced the project files, so the
                                        // full cache download later in this pass is skipped.
                                        openLocal = false;
                                        var rev = prj.ParamAsInt(ProjectParamType._COMMIT_SETTINGS_REVISION);
                                        var lastRev = prj.Prj4_QueryLastRevisionNumber(ProjectBranchType.Main);
                                        // The lower of the two revisions is compared with the
                                        // cloud revision; for example, with rev 12 and lastRev 10,
                                        // minRev is 10, and a cloud revision of 11 triggers the
                                        // outdated warning.
                                        int minRev = rev < lastRev ? rev : lastRev;

                                        var (infoResult, info) = await amazon.lib.RevisionControl.CloudProjectClient.GetProjectInfoAsync(ctx, args.Reference, false);

                                        // The project from the update is disposed before a
                                        // cancelled info request is returned.
                                        if (infoResult.IsUserCancel)
                                        {
                                            prj.Dispose();
                                            return infoResult;
                                        }

                                        if (info != null && minRev < info.revision.number)
                                        {
                                            // Only an Other answer cancels; silent mode answers
                                            // Other, so a silent open of an outdated local copy is
                                            // cancelled.
                                            var warningDecision = await Warning(pr, UserText.GetLocalizedString("The project on this iPad is outdated. It is recommended that you download the latest version of the project from the shared location through the PC app."), silentParameters: new SilentModeParameters() { Decision = UserDecisionEnum.Other });
                                            if (warningDecision == UserDecisionEnum.Other)
                                            {
                                                prj.Dispose();
                                                return ResultInfo.UserCancel;
                                            }
                                            resSync = ResultInfo.Ok;
                                        }
                                    }
                                    else
                                    {
                                        await Error(pr, infoMessage, UserText.OK);
                                    }
                                }
                                finally
                                {
                                    Ipad2WindowsLink.SkipCheckLocalStorageFolder = false;
                                }
                            }
                        }
                        else // Ipad connected to Windows
                        {
                            // With the Windows link active, a new storage path is requested. A
                            // null path leaves resSync failing, so the loop returns below.
                            pr.Report(default(ProgressReporterCmd).CustomOperation(ProgressCustomOperation.None).Information(UserText.GetLocalizedString("Can't connect to the project. Please refer to PC app for instructions")));

                            var newLocalStoragePath = await IpadSelectLocalStoragePathAsync(ctx, args.Title, args.Reference.LocalStoragePath);
                            if (newLocalStoragePath != null)
                            {
                                args.Reference.LocalStoragePath = newLocalStoragePath;
                                lastDescriptor.reference = args.Reference;
                                updateLastReference();

                                continue;//Если есть почетный путь - то попробуем еще раз
                            }
                        }
                    }
                    else if (
                                UnityEngine.Application.platform == UnityEngine.RuntimePlatform.Android ||
                                UnityEngine.Application.platform == UnityEngine.RuntimePlatform.OSXPlayer
                    )
                    {
                        // On these platforms the storage path cannot be changed here, so only the
                        // error is shown.
                        await Error(pr, infoMessage, UserText.OK);
                    }
                    else
                    {
                        // On the remaining platforms the user may pick a new storage path;
                        // choosing one retries the loop with the updated reference.
                        if (await Confirmation(pr, infoMessage, UserText.specifyDifferentPath, UserText.Cancel, default(SilentModeParameters) with { Decision = UserDecisionEnum.Cancel }) == UserDecisionEnum.OK)
                        {
                            var newLocalStoragePath = await SelectLocalStoragePathAsync(ctx, pr);
                            if (newLocalStoragePath != null)
                            {
                                args.Reference.LocalStoragePath = newLocalStoragePath;
                                lastDescriptor.reference = args.Reference;
                                updateLastReference();
                                continue;//Если есть почетный путь - то попробуем еще раз
                            }
                        }
                    }
                }
                else if (resSync.res == Result.SERVICE_NOT_RUNNING)
                {
                    var serviceInfo = resSync.info.Replace("{", "{{").Replace("}", "}}");
                    var infoMessage = NetworkHelper.ToMessage(resSync.res, serviceInfo);
                    // Handled like a privilege error: optional cache deletion, then the failure is
                    // returned.
                    switch (await Confirmation(pr, infoMessage, UserText.deleteLocalCopy, UserText.Cancel, default(SilentModeParameters) with { Decision = UserDecisionEnum.Cancel }))
                    {
                        case UserDecisionEnum.OK:
                            amazon.lib.RevisionControl.DeleteCaches(args.Reference);
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    // Any other result is shown through the generic operation-result dialog.
                    await showOperationResult(pr, resSync, args.Title, args.Reference);
                }
            }

            // Common exit for every failure that no branch above recovered or retried.
            if (!resSync.IsOk)
            {
                prj?.Dispose();
                return resSync;
            }

            Debug.Log($"Project id: '{prj.Params.bucketName}' has been synchronized to path: {prj.GetProjectReference().FilePath} Updated: {updated}");

            pr.Report(default(ProgressReporterCmd).CustomOperation(ProgressCustomOperation.ReadMetaBackup));

            // Load links are requested for the project uuid and the full cache download gets three
            // quarters of the progress range; together with the quarter used by the sync, this
            // fills the bar.
            if (openLocal)
            {
                (var res2, var info2) = await ProjectHelperShared.RequestSelectedLoadLinksAsync(ctx, prj.Params.uuid);
                resSync = res2;

                if (resSync.IsOk)
                {
                    resSync = await DownloadFullCache(ctx, pr.CreateChild(0.75f), prj, info2);
                }

                if (resSync.IsOk == false)
                {
                    Debug.Log($"Download project files. Error: {resSync}");

                    // A user cancel returns without an extra error dialog.
                    if (!resSync.IsUserCancel)
                    {
                        await Error(pr, UserText.cantDownloadProjectContent, UserText.OK);
                    }
                    prj.Dispose();
                    return resSync;
                }
                else
                {
                    Ipad2WindowsLink.ActionOnProjectLoaded(args.Title);
                    resSync = default;

                }
            }

            // Project info is refreshed only when the last known connection state is connected; an
            // outdated result is tolerated and the open goes on.
            if (Web.LastConnected)
            {
                resSync = await LoadedProject.refreshProjectInfoAsync(ctx, args.Reference);
                if (resSync.IsOk == false && resSync.res != Result.PROJECT_OUTDATED)
                {
                    await showOperationResult(pr, resSync, args.Title, args.Reference);
                    prj.Dispose();
                    return resSync;
                }
            }

            // Archived and suspended projects are locked as read-only, in line with the view-only
            // prompt above.
            await SelectRevisonAndLock(ctx, prj, args.Revision, args.IsArchived || args.IsSuspended);

            if (!prj.IsReadOnly)
            {
                // Cache GC runs only for a writable project and only when the viewer master exists
                // and enables it.
                if (DorviLin.ViewerMasterShared.Instance != null && DorviLin.ViewerMasterShared.Instance.IsEnableGC())
                {
                    using var sw = LogStopwatch.New("project.CacheGC()");
                    prj.CacheGC();
                }
            }

            if (!openLocal)
            {
                //Скачивание пакета учетных листов
                var sheetsMetaResult = await amazon.lib.RevisionControl.RequestSheetsMetaAsync(ctx, pr.CreateChild(0.25f), prj, prj.GetListSheets(true));
                if (sheetsMetaResult.res == Result.NOT_OPTIMIZED)
                {
                    LoadedProject.CloseIfErrOpenScene(prj);
                    return sheetsMetaResult;
                }
                await Task.Yield();
                await Task.Yield();
            }

            // Without openLocal the four steps sync, sheets, scene and markers each take 0.25 of
            // the range, adding up to 1; with openLocal the scene and markers get 0 because the
            // cache download already used 0.75.
            var downloadmarkers_result = resSync = await DownloadAndOpenScene(ctx, pr.CreateInteractableChild(openLocal ? 0f : 0.25f), prj, args.Title, openLocal);

            if (resSync.IsOk == false)
            {
                LoadedProject.CloseIfErrOpenScene(prj);
                return resSync;
            }

            // Markers are skipped for close-after-update opens; if marker sync fails, the marker
            // project and the scene are both closed before returning.
            if (!args.IsCloseAfterUpdate)
            {
                using (LogStopwatch.New("OpenAndSyncMarkers"))
                {
                    resSync = await OpenAndSyncMarkers(ctx, pr.CreateInteractableChild(openLocal ? 0f : 0.25f), prj, false);
                    if (resSync.IsOk == false)
                    {
                        vim.Marker.api.CloseProject();
                        LoadedProject.CloseIfErrOpenScene(prj);
                        return resSync;
                    }
                }
            }

            // The project is registered as loaded only after every step above has succeeded, and
            // the open statistic is posted after that.
            LoadedProject.SetLoaded(prj);

            amazon.lib.RevisionControl.PostStatisticProjectOpen(prj);

            return ResultInfo.Ok;
        }
    }
}
