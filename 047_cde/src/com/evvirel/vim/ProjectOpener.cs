/*
 * Runs two long project operations in a Unity viewer: exporting the loaded project to IFC, and
 * downloading a project's full cache. Both split one progress reporter into weighted child
 * reporters, return a ResultInfo, and show error dialogs for failures. The export first fetches
 * remote content when the project is not local. It then builds its arguments from the current
 * user, the team entry and the hidden or unloaded tree states. The cache loader may lock the
 * project with the shared viewer and syncs it in a loop, retrying after the user picks a new
 * storage path when space runs out. It then requests the selected links and downloads the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;

    /// <summary>
    /// Handles interactive project opening with UI state management and user feedback.
    /// </summary>
    public sealed partial class ProjectOpener : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Exports the loaded project to the IFC file at path. If the download fails, its result is
        /// returned unchanged. If the token is cancelled before the export call, UserCancel is
        /// returned; otherwise the export result is returned.
        /// </summary>
        async System.Threading.Tasks.Task<amazon.lib.ResultInfo>
            ExportToIFC(vim.AppOp.Context ctx, vim.AppOp.IInteractableProgressReporter pr, string path, vim.ArgsExportIFC.IFCType ifc_type, bool isFederated)
        {
            var title = string.Format(aux.UserText.Exporting, LoadedProject.Instance.Title);
            pr.Report(new vim.AppOp.ProgressReporterCmd().OperationName(title).Information(""));
            UnityEngine.Debug.Log($"Export to IFC was started {LoadedProject.Instance.Title}/{LoadedProject.Instance.Params.bucketName}");

            // A local project gives the whole reporter to the export (weight 1). A remote one
            // spends 0.25 on downloading and the remaining 0.75 on exporting.
            float downloadWeight = 0f, remainingWeight = 1f;

            if (!LoadedProject.Instance.IsLocal)
            {
                downloadWeight = 0.25f;
                remainingWeight = 1f - downloadWeight;
                // If fetching the scene content fails, the export never starts. The error dialog
                // appears only when the failure is not a user cancel.
                var res = await RequestSceneAsync(ctx, pr?.CreateChild(downloadWeight), LoadedProject.Instance);
                if (!res.IsOk)
                {
                    UnityEngine.Debug.Log($"Download project files. Error: {res.ToString()}");
                    if (!res.IsUserCancel)
                        await Error(pr, aux.UserText.cantDownloadProjectContent);
                    return res;
                }
            }

            // The current user is matched to a team member through EmailsAreEqual. With no match,
            // company and department stay null while the names still come from the current user.
            vim.Marker.api.GetTeam(out var team);
            var user = team.FirstOrDefault(u => services.AccountController.EmailsAreEqual(u.EMail, vim.UserInfo.CurrentUserEMail));

            var args = new vim.ArgsExportIFC
            {
                project_path = LoadedProject.Instance.ProjectPath,
                ifc_path = path,
                ifc_type = (int)ifc_type,
                is_federated = isFederated,
                user_info = new vim.ArgsExportIFC.UserInfo()
                {
                    firstname = vim.UserInfo.CurrentUser.FirstName,
                    lastname = vim.UserInfo.CurrentUser.LastName,
                    company = user?.Company,
                    department = user?.Department
                },
                revision_uuid = LoadedProject.Instance.currentProjectRev.uuid,
            };

            // Hidden and unloaded states are collected only when a scene builder with a tree model
            // exists. Each key/value pair is converted to a proto entry; otherwise hiddenObjects
            // is left unset.
            if (SceneBuilder.Instance?.TreeModel != null)
            {
                args.hiddenObjects = new List<vim.ArrayStates>();
                foreach (var it in SceneBuilder.Instance.TreeModel.GetAllHiddenAndUnloadedStates())
                {
                    var fState = ralveto.Project.Props5.ArrayStates.ConvertToProto(it.Value, it.Key);
                    args.hiddenObjects.Add(fState);
                }
            }

            // Cancellation is checked after the arguments are built and before the export call.
            if (ctx.CancellationToken.IsCancellationRequested)
                return amazon.lib.ResultInfo.UserCancel;

            var exportRes = await amazon.lib.RevisionControl.ExportToIFCAsync(ctx, pr.CreateChild(remainingWeight), LoadedProject.Instance, args);
            if (!exportRes.IsOk)
            {
                UnityEngine.Debug.Log($"Download project files. Error: {exportRes.ToString()}");
                // The registry flag, false by default, only picks which message is shown for the
                // federated-models-only result.
                bool identifyByField = ralveto.Utils.GetRegistryFlag(
                    "ExportToIFC",
                    "FederatedExport",
                    false);

                // Every failed export reaches one of these dialogs; all results except the
                // federated-only case share the default message.
                switch (exportRes.res)
                {
                    case amazon.lib.Result.IFC_EXPORT_FED_MODELS_ONLY:
                        if (identifyByField)
                            await Error(pr, aux.UserText.GetLocalizedString("ExpertToIFC.DisableFederatedExport"));
                        else
                            await Error(pr, aux.UserText.GetLocalizedString("ExpertToIFC.DefaultError"));
                        break;
                    default:
                        await Error(pr, aux.UserText.GetLocalizedString("ExpertToIFC.DefaultError"));
                        break;
                }
            }

            return exportRes;
        }

        /// <summary>
        /// Holds the state for one full-cache download: the title shown in progress, the project
        /// reference and the opener whose methods sync and download. The reference's storage path
        /// may be replaced during the run.
        /// </summary>
        private sealed class LoadFullCacheOperation
        {
            public string projectTitle;
            public ralveto.ProjectReference reference;
            public ProjectOpener opener;

            internal async System.Threading.Tasks.Task<amazon.lib.ResultInfo>
                RunAsync(vim.AppOp.Context ctx, vim.AppOp.IInteractableProgressReporter pr)
            {
                // The stopwatch is disposed when the method exits, logging under this name.
                using var stopwatch = ralveto.Utils.LogStopwatch.New("project.LoadFullCache");

                (pr.ProgressMiddle as ProjectOpener.ProgressMiddle).ProjectTitle = projectTitle;
                pr.Report(new vim.AppOp.ProgressReporterCmd().OperationName(aux.UserText.DownloadingForField).Information("").SetProgress(0));

                ralveto.Project project = null;
                // Starts true so the finally block also runs its GC/unlock path when there is no
                // shared viewer instance. Otherwise it holds the lock call's result.
                var projectLoadedByHeaderViewer = true;

                // A value of -1 means no known local revision and is passed to Sync. When the lock
                // is not taken, the file is opened directly to read its revision number and then
                // disposed; a cleared project keeps -1.
                int loadedProjectRev = -1;
                if (DorviLin.ViewerMasterShared.Instance != null
                    && false == (projectLoadedByHeaderViewer = await DorviLin.ViewerMasterShared.Instance.LoadedProjectLockAsync(ctx, reference)))
                {
                    if (ralveto.Project.TryOpen(reference.FilePath, reference.BucketName, true, false) is ralveto.Project loadedProject)
                    {
                        if (!loadedProject.IsCleared)
                            loadedProjectRev = loadedProject.currentProjectRev.number;
                        loadedProject.Dispose();
                    }
                }

                try
                {
                    // The loop repeats only after the user supplies a new storage path for a
                    // NOT_ENOUGH_SPACE result. Every other outcome breaks out or returns.
                    while (true)
                    {
                        pr.Report(new vim.AppOp.ProgressReporterCmd().SetProgress(0));
                        // Each sync attempt uses half of the reporter. The other half goes to the
                        // cache download further on.
                        var res_project = await opener.Sync(ctx, pr.CreateChild(0.5f), null, reference, loadedProjectRev, false);
                        UnityEngine.Debug.Log($"Sync project result: {res_project.result}");
                        if (res_project.result.IsUserCancel)
                            return res_project.result;
                        project = res_project.project;

                        if (!res_project.result.IsOk)
                        {
                            if (res_project.result.res == amazon.lib.Result.NOT_ENOUGH_SPACE)
                            {
                                // Braces are doubled, the string.Format escape, so literal braces
                                // in the info text survive being used inside a format string.
                                var message = res_project.result.info.Replace("{", "{{").Replace("}", "}}");
                                var errorMessage = aux.NetworkHelper.ToMessage(res_project.result.res, projectTitle, reference.LocalStoragePath, message);
                                // On iPhone with the link connected, the path is chosen over the
                                // link. On iPhone without it, and on Android and macOS, only an
                                // error is shown. Other platforms offer a confirmation whose
                                // silent-mode answer is the second option, cancel.
                                if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.IPhonePlayer)
                                {
                                    if (Ipad2WindowsLink.IsConnected)
                                    {
                                        pr.Report(new vim.AppOp.ProgressReporterCmd()
                                            .CustomOperation(vim.AppOp.ProgressCustomOperation.None)
                                            .Information(aux.UserText.GetLocalizedString("Can't connect to the project. Please refer to PC app for instructions")));
                                        var localStorage = await opener.IpadSelectLocalStoragePathAsync(ctx, projectTitle, reference.LocalStoragePath);
                                        if (localStorage != null)
                                        {
                                            // The new path is stored in both the reference and the
                                            // last descriptor, and then the sync is retried.
                                            reference.LocalStoragePath = localStorage;
                                            ProjectOpener.lastDescriptor.reference = reference;
                                            ProjectOpener.updateLastReference();
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        await Error(pr, errorMessage);
                                    }
                                }
                                else if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.Android
                                    || UnityEngine.Application.platform == UnityEngine.RuntimePlatform.OSXPlayer)
                                {
                                    await Error(pr, errorMessage);
                                }
                                else
                                {
                                    // Only the first option leads to a path choice. Cancel, silent
                                    // mode or an empty selection falls through to the failure
                                    // return below.
                                    var confirmationResult = await Confirmation(
                                        pr,
                                        errorMessage,
                                        aux.UserText.specifyDifferentPath,
                                        aux.UserText.Cancel,
                                        new @async.SilentModeParameters { Decision = @async.UserDecisionEnum.SecondOption });
                                    if (confirmationResult == @async.UserDecisionEnum.FirstOption)
                                    {
                                        var localStorage = await opener.SelectLocalStoragePathAsync(ctx, pr);
                                        if (localStorage != null)
                                        {
                                            reference.LocalStoragePath = localStorage;
                                            ProjectOpener.lastDescriptor.reference = reference;
                                            ProjectOpener.updateLastReference();
                                            continue;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                await opener.showOperationResult(pr, res_project.result, projectTitle, reference);
                            }

                            // Also reached when no new path was chosen. Any partly synced project
                            // is disposed before the failure is returned.
                            if (!res_project.result.IsOk)
                            {
                                project?.Dispose();
                                project = null;
                                return res_project.result;
                            }
                        }

                        break;
                    }
                }
                finally
                {
                    // This runs for the returns inside the loop too. The cache GC runs only when a
                    // project exists and the shared viewer enables GC for this reference.
                    if (projectLoadedByHeaderViewer)
                    {
                        if (project != null && DorviLin.ViewerMasterShared.Instance?.IsEnableGC(reference) == true)
                            project?.CacheGC();
                        DorviLin.ViewerMasterShared.Instance?.LoadedProjectUnLock();
                    }
                }

                // Here project is the successfully synced one. The cache is downloaded only if the
                // link-selection request for its uuid succeeds, and the preset from that request
                // is passed on.
                project.DocumentActionsSleep();
                var (result, preset) = await aux.ProjectHelperShared.RequestSelectedLoadLinksAsync(ctx, project.Params.uuid);
                if (result.IsOk)
                {
                    var res_cache = await opener.DownloadFullCache(ctx, pr.CreateChild(0.5f), project, preset);
                    result = res_cache;
                }
                if (!result.IsOk)
                {
                    UnityEngine.Debug.Log($"Download project files. Error: {result}");
                    // A user cancel is returned silently; other failures also show the download
                    // error.
                    if (!result.IsUserCancel)
                        await Error(pr, aux.UserText.cantDownloadProjectContent);
                }
                else
                {
                    // The timestamp is recorded only when the whole sequence succeeded.
                    project.LastDateLoadFullCache = DateTime.Now;
                }

                // The project is disposed on both the success and failure paths before the result
                // is returned.
                project.Dispose();

                return result;
            }
        }
    }
