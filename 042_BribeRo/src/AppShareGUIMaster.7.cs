using System;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Windows;
using System.Text.Json;
using DorviLin;
using ralveto;
using ralveto.db;
using System.Security.Policy;
using vim;
using BribeRo;
using SharedGui.Scheduler.Helpers;
using SharedGui;
using amazon.lib;
using BribeRo.Positioning;
using BribeRo.Tabs;

namespace BribeRo
{
    public partial class AppShareGUIMaster : DorviLin.AppMasterClient, vim.Rpc.IDirectImportSupporter, vim.ViewerRpc.IAsyncImportSupporter
    {
        internal partial class ExportRegularOrNight : PublishPrototype
        {
            /// <summary>
            /// Runs the publish flow as a state machine: each pass of the loop handles the current
            /// state and either sets the next one or returns a result. A failed step returns its
            /// own result, and every user refusal or cancel returns UserCancel.
            /// </summary>
            internal override async Task<ResultExport> Exec(ExportType exportType, ralveto.ProjectReference arg_projectReference)
            {
                // Night exports always get the night title; otherwise the title depends on whether
                // the host is an import plugin.
                string dialogTitle = exportType == ExportType.Night ? PellaTia.Resources.NightExport : vim.HostApp.IsImportPlugin(_hostAppId) ? PellaTia.Resources.ImportToEvvirel : PellaTia.Resources.DialogTitle_PublishToEvvirel;
                var initRes = InitializeServiceGUI(exportType, dialogTitle);
                if (!initRes.IsOk) return new ResultExport(initRes);

                // The flow always starts by restoring the saved sign-in, whatever reference was
                // passed in.
                state = State.RestoreLogin;

                if (exportType == ExportType.Night)
                {
                    // Night exports only: each time the window is activated, the flow is cancelled
                    // if the user can't be signed in or the new scheduler is in use. The handler
                    // is added on every night run and never removed here.
                    App.THIS.markersWindow.Activated += async (sender, args) =>
                    {
                        if (!await SharedGui.Scheduler.Helpers.ViewerHelper.EnsureUserLoggedInAsync()) // error of logging in
                            if (!cancelSource.IsCancellationRequested)
                                cancelSource.Cancel();

                        if (ralveto.Utils.UseNewScheduler())
                        {
                            // The check keeps Cancel from being called again once the token is
                            // already cancelled.
                            if (!cancelSource.IsCancellationRequested)
                            {
                                Log.Write("Switched to new scheduler, exit");
                                cancelSource.Cancel();
                            }
                        }
                    };
                }

                // Set after the user first confirms options, so later visits to ExportOptions ask
                // ExportOptionsAsync not to initialize the options again.
                bool paramsInited = false;

                while (state != State.End)
                {
                    Log.Write($"Exec{exportType}.Stage: {this.state}");
                    switch (this.state)
                    {
                        case State.RestoreLogin:
                            // Shows a wait screen whose cancel action cancels the shared token
                            // that every later await in this flow uses.
                            App.THIS.markersWindow.show_wait(() => cancelSource.Cancel(), MarkersWindow.WaitMessageId.RestoreLogin, true);
                            var ares = await RestoreLogin(cancelSource.Token);
                            if (!ares.resExt.IsOk)
                                return new ResultExport(ares.resExt);

                            if (vim.UserInfo.IsLogin)
                                state = State.ReadProjectLink;
                            else
                            {
                                // A temporary sign-in doesn't go to the login dialog. It opens the
                                // viewer with an empty project reference and ends the flow as a
                                // user cancel.
                                if (vim.UserInfo.IsLoginTemporaty)
                                {
                                    await THIS.launchViewerAsync(cancelSource.Token, new ralveto.ProjectReference(string.Empty), null);
                                    return new ResultExport(App.ResultExt.UserCancel);
                                }
                                state = State.Login;
                            }
                            break;
                        case State.Login:
                            var args = await App.THIS.markersWindow.show_loginAsync(cancelSource.Token);
                            if (args.resExt.IsOk)
                                state = State.ReadProjectLink;
                            else
                            {
                                if (args.resExt.resInfo.res == amazon.lib.Result.UserCancel)
                                {
                                    // When the user cancels the login, the viewer is still opened
                                    // with an empty reference, and the result is UserCancel, not
                                    // the login error.
                                    await THIS.launchViewerAsync(cancelSource.Token, new ralveto.ProjectReference(string.Empty), null);
                                    return new ResultExport(App.ResultExt.UserCancel);
                                }
                                return new ResultExport(args.resExt);
                            }
                            break;

                        case State.ReadProjectLink:
                            App.THIS.markersWindow.updateSignControl();
                            // A reference passed by the caller takes priority over the stored
                            // project link, and the link record isn't read then.
                            if (arg_projectReference != null)
                            {
                                this.projectReference = arg_projectReference;
                                state = State.CheckRegion;
                            } else
                            {
                                var dbrec = getProjectLink();

                                // With no stored link for this model, the user has to choose a new
                                // or an existing project.
                                if (dbrec == null)
                                    state = State.SelectProjectNewOrExist;
                                else
                                {
                                    // The stored link gives the bucket and folder; the folder is
                                    // turned into a file path first.
                                    this.projectReference = new ralveto.ProjectReference(dbrec.bucketName, ralveto.ProjectReference.MakeFilePath(dbrec.folderName), null);
                                    this.dbProjectLinkRec = dbrec;

                                    state = State.CheckRegion;
                                }
                            }
                            break;
                        case State.SelectProjectNewOrExist:
                            // Frees earlier resources before a new choice, because many states
                            // lead back here (relink, region change, reauth renew).
                            this.freeResources(false);
                            var resNewOrExist = await App.THIS.markersWindow.show_new_or_existAsync(cancelSource.Token);
                            if (!resNewOrExist.resExt.IsOk)
                                return new ResultExport(resNewOrExist.resExt);

                            switch (resNewOrExist.answer)
                            {
                                case MarkersWindow.ResultNewOrExist.Answer.New:
                                    state = State.CreateProject;
                                    break;
                                case MarkersWindow.ResultNewOrExist.Answer.Exist:
                                    state = State.SelectProjectExist;
                                    break;
                                default:
                                    return new ResultExport(App.ResultExt.UserCancel);
                            }
                            break;
                        case State.CreateProject:
                            // Used as the title only when the model name can't be turned into a
                            // file name; any exception from that is ignored.
                            string projectTitle = "New Project";
                            try
                            {
                                projectTitle = System.IO.Path.GetFileNameWithoutExtension(this.appCad.ModelName);
                            }
                            catch { }
                            var resCP = await THIS.CreateProjectAsync(cancelSource.Token, projectTitle);
                            if (!resCP.resExt.IsOk)
                                return new ResultExport(resCP.resExt);

                            // Back goes to the new or existing choice. A null project without back
                            // means the dialog was cancelled.
                            if (resCP.back)
                                this.state = State.SelectProjectNewOrExist;
                            else
                            {
                                if (resCP.project == null)
                                {
                                    Log.Write("CreateNewProject cancel");
                                    return new ResultExport(App.ResultExt.UserCancel);
                                }
                                else
                                {
                                    Log.Write("  title: '" + resCP.project.Title + "'");
                                    this.project = resCP.project;

                                    // The new project is linked to the model before locking, so
                                    // dbProjectLinkRec is set for the scene step below.
                                    dbProjectLinkRec = THIS.updateCadLink(this.project.GetProjectReference().BucketName, this.project.GetProjectReference().FolderName, this.appCad, out _);

                                    // The progress from locking is kept so it can be cancelled
                                    // later (reauth, NightOk).
                                    var resLDB = await THIS.lockDBAsync(cancelSource.Token, project.GetProjectReference());
                                    if (!resLDB.resExt.IsOk)
                                        return new ResultExport(resLDB.resExt);
                                    lockDBProgress = resLDB.progress;

                                    project.Prj4_selectViewerRevision();

                                    // A new project skips UpdateProject and SelectScene, so the
                                    // import branch and the scene are made here.
                                    var resTCNIB = TryCreateNewImportBranch(project, out moveImportToViewerArgs);
                                    if (!resTCNIB.IsOk)
                                        return new ResultExport(new App.ResultExt(resTCNIB));

                                    var res_cad = TryCreateCadScene(this.appCad.config.type, dbProjectLinkRec.cad_id, dbProjectLinkRec.cad_file_path, this.appCad.ModelName, out this.cadScene);

                                    if (!res_cad.IsOk)
                                        return new ResultExport(new App.ResultExt(res_cad));

                                    amazon.lib.Statistic.Add(vim.StatActionType.exportToEvvirel);
                                    state = State.SelectExportModelPositioning;
                                }
                            }
                            break;
                        case State.SelectExportModelPositioning:
                            // If the host plugin or the project doesn't support positioning, go
                            // straight to the options step.
                            if (!(vim.HostApp.IsPluginSupportPositioning(_hostAppId) && AppShareGUIMaster.IsEnabledPositioning(project)))
                            {
                                var res=OpenOptions(exportType, ref state);
                                if (!res.IsOk)
                                    return res;

                                break;
                            }
                            var items = await PositioningHelper.GetPositioningComboBoxItemsAsync(_hostAppId, appCad);

                            // The positioning tab is shown only when there is a real choice, at
                            // least two items. A null or one-item list keeps the selected
                            // positioning unchanged.
                            if (items != null && items.Count > 1)
                            {
                                var res = await App.THIS.markersWindow.ShowExportPositioningTabAsync(cancelSource.Token, new BribeRo.Tabs.ExportPositioningTab.ShowArgs(items, vim.HostApp.IsImportPlugin(_hostAppId)));

                                if (!res.ResultExt.IsOk)
                                    return new ResultExport(res.ResultExt);

                                _selectedPositioningType = res.PositioningType;
                                _selectedPositioningName = res.PositioningName;
                            }
                            else
                                Log.Write("Found less than 2 positionings, skip SelectExportModelPositioning stage");

                            {
                                // OpenOptions picks the next state for exportType through the ref
                                // parameter.
                                var res=OpenOptions(exportType, ref state);
                                if (!res.IsOk)
                                    return res;
                            }

                            break;
                        case State.SelectProjectExist:
                            var resSelectProject = await THIS.SelectProjectAsync(cancelSource.Token);
                            if (!resSelectProject.resExt.IsOk)
                                return new ResultExport(resSelectProject.resExt);

                            switch (resSelectProject.answer)
                            {
                                case ResultSelectProject.Answer.Ok:
                                    this.projectReference = resSelectProject.projectItem.Reference;
                                    Log.Write("  title: '" + resSelectProject.projectItem.Title + "'");

                                    state = State.CheckRegion;
                                    break;
                                case ResultSelectProject.Answer.Back:
                                    state = State.SelectProjectNewOrExist;
                                    break;
                                default:
                                    return new ResultExport(App.ResultExt.UserCancel);
                            }
                            break;
                        case State.CheckRegion:
                            // The region check is skipped when either region is unknown. Otherwise
                            // the ids are compared with case-sensitive, culture-aware
                            // string.Compare.
                            string projectRegionId = projectRegion(this.projectReference);
                            if (!string.IsNullOrEmpty(projectRegionId)
                                && UserInfo.CurrentUser?.ServerRegion?.id != null
                                && string.Compare(projectRegionId, UserInfo.CurrentUser.ServerRegion.id) != 0)
                            {
                                var res = await App.THIS.markersWindow.show_regionAsync(cancelSource.Token, projectRegionId, UserInfo.CurrentUser.ServerRegion.id);
                                if (!res.resExt.IsOk)
                                    return new ResultExport(res.resExt);

                                // Renew starts the project choice again. Any other answer ends the
                                // flow.
                                if (res.renew)
                                {
                                    state = State.SelectProjectNewOrExist;
                                }
                                else
                                {
                                    return new ResultExport(App.ResultExt.UserCancel);
                                }
                                break;
                            }
                            state = State.CheckLock;
                            break;
                        case State.CheckLock:
                            // A project locked by another host can still be used if the user
                            // agrees in the lock dialog.
                            if (THIS.appShare.IsLockHost("LockHostDB", THIS.projectFolder(this.projectReference)))
                            {
                                var res=await App.THIS.markersWindow.show_lockAsync(cancelSource.Token, this.projectReference, "LockHostDB");
                                if (!res.resExt.IsOk)
                                    return new ResultExport(res.resExt);

                                if(res.next)
                                    this.state = State.UpdateProject;
                                else return new ResultExport(App.ResultExt.UserCancel);
                            }
                            else
                            {
                                this.state = State.UpdateProject;
                            }
                            break;
                        case State.UpdateProject: // try check link to project on the server
                            var resTryUpdate = await THIS.tryUpdateAsync(cancelSource.Token, this.projectReference, false, false);
                            // The progress is always stored, even when the update fails, so the
                            // reauth path can cancel it.
                            this.lockDBProgress = resTryUpdate.progress;
                            if (resTryUpdate.project != null)
                            {
                                this.project = resTryUpdate.project;
                                Log.Write("  projectPath: '" + resTryUpdate.project.Prj4_FolderPath() + "'");

                                // Opens the last import-branch revision. If there is none (id 0),
                                // a viewer revision is created.
                                int lastRevisionId = this.project.Prj4_QueryLastRevision(ProjectBranchType.Import);
                                if (lastRevisionId != 0)
                                    this.project.Prj4_SelectRevisonById(lastRevisionId);
                                else
                                    this.project.Prj4_CreateViewerRevision();

                                this.project.UserProps.Open(this.project, null, true);

                                dbProjectLinkRec = THIS.updateCadLink(this.projectReference.BucketName, this.projectReference.FolderName, this.appCad, out var link_options_updated);
                                state = State.SelectScene;
                            }
                            else
                            {
                                // No project but an OK result means the user cancelled the update.
                                if (resTryUpdate.resExt.IsOk)
                                {
                                    Log.Write("RequestExport.Stage: updateProject cancel");
                                    return new ResultExport(App.ResultExt.UserCancel);
                                }

                                var error = $"rpc: {resTryUpdate.resExt.rpcRes}, result: {resTryUpdate.resExt.resInfo}";
                                Log.Write("RequestExport.tryUpdate: error: {0}", error);

                                // Without the window no error dialog can be shown, so the flow
                                // ends quietly.
                                if (App.THIS.markersWindow == null)
                                    return (new ResultExport(App.ResultExt.UserCancel));

                                // Maps the update error to a message and to flags that decide the
                                // dialog below. A false return ends the flow.
                                if (!doUpdateProjectErrorRenew(projectReference, resTryUpdate.resExt, out var errormsg, out bool need_renew_all, out bool need_renew_all_single, out bool needToCheckAccess))
                                    return (new ResultExport(App.ResultExt.UserCancel));

                                if (needToCheckAccess)
                                //for common check for errors
                                {
                                    var resreauth = await App.THIS.markersWindow.show_reauthAsync(cancelSource.Token);
                                    if (!resreauth.resExt.IsOk)
                                        return (new ResultExport(resTryUpdate.resExt));
                                    switch (resreauth.next)
                                    {
                                        case MarkersWindow.ResultShowReauth.Code.Auth:
                                            var resAuth = await App.THIS.markersWindow.show_authAsync(cancelSource.Token);
                                            if (!resAuth.resExt.IsOk)
                                                return (new ResultExport(resTryUpdate.resExt));
                                            // After signing in again, the held lock progress is
                                            // cancelled before UpdateProject runs again, so it
                                            // isn't left running.
                                            if (resAuth.next)
                                            {
                                                if (lockDBProgress != null)
                                                {
                                                    lockDBProgress.CancelRequest();
                                                    lockDBProgress = null;
                                                }
                                                state = State.UpdateProject;
                                                continue;
                                            }
                                            return (new ResultExport(App.ResultExt.UserCancel));
                                        case MarkersWindow.ResultShowReauth.Code.ReNew:
                                            state = State.SelectProjectNewOrExist;
                                            continue;
                                        case MarkersWindow.ResultShowReauth.Code.Cancel:
                                            return (new ResultExport(App.ResultExt.UserCancel));
                                        // An unknown answer keeps the state UpdateProject, so the
                                        // update is tried again.
                                        default:
                                            continue;
                                    }
                                }

                                // The single-renew flag is checked first; only the general renew
                                // flag is checked when it is false.
                                if (need_renew_all_single)
                                {
                                    var resrenew = await App.THIS.markersWindow.show_renewAsync(cancelSource.Token, errormsg);
                                    if (!resrenew.resExt.IsOk)
                                        return (new ResultExport(resTryUpdate.resExt));
                                    if (resrenew.next)
                                        state = State.SelectProjectNewOrExist;
                                    else
                                        return new ResultExport(App.ResultExt.UserCancel);

                                    break;
                                }
                                else if (need_renew_all)
                                {
                                    var resrenew = await App.THIS.markersWindow.show_error_renewAsync(cancelSource.Token, errormsg);
                                    if (!resrenew.resExt.IsOk)
                                        return (new ResultExport(resTryUpdate.resExt));
                                    if (resrenew.next)
                                        state = State.SelectProjectNewOrExist;
                                    else
                                        return new ResultExport(App.ResultExt.UserCancel);
                                    break;
                                }
                                else
                                {
                                    // Errors that can't be renewed are shown, and the result is
                                    // UserCancel, not the error.
                                    App.THIS.markersWindow.show_error(errormsg);
                                    return (new ResultExport(App.ResultExt.UserCancel));
                                }
                            }
                            break;
                        case State.SelectScene:
                            // The import branch is made for projects opened through UpdateProject.
                            // CreateProject makes its own.
                            var resTCNIB1 = TryCreateNewImportBranch(project, out moveImportToViewerArgs);
                            if (!resTCNIB1.IsOk)
                                return new ResultExport(new App.ResultExt(resTCNIB1));
                            var resSS = await SelectSceneAsync(cancelSource.Token, this.appCad.config.type, dbProjectLinkRec.cad_id, dbProjectLinkRec.cad_file_path, this.appCad.ModelName);
                            if (!resSS.resExt.IsOk)
                                return new ResultExport(resSS.resExt);

                            // Relink goes back to the project choice. A new scene asks for
                            // positioning first, and an existing one is merged.
                            if (resSS.relink)
                            {
                                this.state = State.SelectProjectNewOrExist;
                            }
                            else if (resSS.cad != null)
                            {
                                this.cadScene = resSS.cad;
                                if (resSS.newCad)
                                    this.state = State.SelectExportModelPositioning;
                                else
                                    state = State.MergeScenes;
                            }
                            else
                            {
                                Log.Write("RequestExport.Stage: selectScene cancel");
                                return new ResultExport(App.ResultExt.UserCancel);
                            }
                            break;
                        case State.MergeScenes:
                            var resMS = await MergeScenesAsync(cancelSource.Token);
                            if (!resMS.resExt.IsOk)
                                return new ResultExport(resMS.resExt);

                            state = State.SelectRegularOrNight;
                            break;
                        case State.SelectRegularOrNight:
                            {
                                var res=OpenOptions(exportType, ref state);
                                if (!res.IsOk)
                                    return res;
                            }
                            break;
                        case State.ExportOptions:
                            // Cleared first so hierarchy data from an earlier pass isn't reused
                            // with hosts that can't select 3D models.
                            _ModelHierarchyData = null;
                            if (vim.HostApp.IsSupportSelect3dModels(Converters.HostAppId(this.appCad.config.type)))
                            {
                                _ModelHierarchyData = await ExportMergeDataAsync(this.cancelSource.Token);
                            }
                            var resEO = await ExportOptionsAsync(cancelSource.Token, !paramsInited);
                            if (!resEO.resExt.IsOk) return new ResultExport(resEO.resExt);

                            // Bit 256 of the log flags sends a test exception report. It doesn't
                            // change the flow.
                            if ((ralveto.Utils.GlobalConfig.SettingsInstance.RevitLogFlags & 256) != 0)
                                ralveto.ExceptionSubmit.SendException(new ApplicationException("Test exception from ServiceGUI"), false);

                            // next_step has three values: true goes on, false cancels, null means
                            // the dialog was closed.
                            if (resEO.renew)
                            {
                                this.state = ExportRegularOrNight.State.SelectProjectNewOrExist;
                            }
                            else if (resEO.next_step == true)
                            {
                                // The link is saved before the checks below, so chosen options
                                // stay even if the user cancels later.
                                THIS.updateCadLink(this.dbProjectLinkRec);

                                var resOnlySelected = await checkExportOnlySelectedAsync(this.cancelSource.Token, this.moveImportToViewerArgs.import_local.export_params);
                                if (!resOnlySelected.resExt.IsOk)
                                    return new ResultExport(resOnlySelected.resExt);

                                if (resOnlySelected.next)
                                {
                                    paramsInited = true;

                                    var res6 = await checkBeforeExportAsync(cancelSource.Token, moveImportToViewerArgs.import_local.export_params);
                                    if (!res6.resExt.IsOk)
                                        return new ResultExport(res6.resExt);

                                    switch (res6.saveChanges)
                                    {
                                        // None means the user went back from the unsaved-changes
                                        // check, so the options dialog is shown again.
                                        case CheckRes.None:
                                            state = State.ExportOptions;
                                            amazon.lib.Log.Write("Clicked back button...");
                                            break;
                                        case CheckRes.Continue:
                                            this.export_only_selected = resOnlySelected.only_selected;
                                            this.state = State.Export;
                                            break;
                                        default:
                                            Log.Write("RequestExport.Stage: export check unsaved changes cancel");
                                            return new ResultExport(App.ResultExt.UserCancel);
                                    }
                                }
                                else
                                {
                                    Log.Write("RequestExport.Stage: export only select cancel");
                                    return new ResultExport(App.ResultExt.UserCancel);
                                }
                            }
                            else if (resEO.next_step == false)
                            {
                                return new ResultExport(App.ResultExt.UserCancel);
                            }
                            else
                            {
                                // Cancel
                                cadScene.ImportLocalUpdate(moveImportToViewerArgs.import_local, true);
                                THIS.updateCadLink(this.dbProjectLinkRec);
                                return new ResultExport(App.ResultExt.UserCancel);
                            }
                            break;
                        case State.Export:
                            {
                                var progress = new DorviLin.RPC.ProgressAsync(null, isMainThreadUpdate: true); // works from that class by local knowledge for handling progressbar on UI thread
                                // Cancelling the flow also cancels the project's database critical
                                // section, so a long database step can stop.
#if DB_CRITSECT_LAYER // the project database's cancellable critical section is not in this tree
                                cancelSource.Token.Register(() => this.project.CritSectForDB.Cancel());
#endif
                                dontWindowsSleep();

                                if (App.THIS.markersWindow != null)
                                {
                                    App.THIS.markersWindow.show_progress(progress, vim.HostApp.IsImportPlugin(_hostAppId));
                                    // Shows the progress bar at its start before the settings
                                    // download.
                                    App.THIS.markersWindow.set_progress(0f, 0.5f);
                                }

                                // A true result means the settings download was cancelled.
                                var needToBreak = await TryDownloadESettingsV4(project, progress);
                                if (needToBreak)
                                {
                                    amazon.lib.Log.Write("RequestExport.Stage: request e_settings canceled");
                                    return new ResultExport(App.ResultExt.UserCancel);
                                }

                                // The local switchback link table is cleared before export. If it
                                // fails, nothing is exported.
                                amazon.lib.ResultInfo cleanLinkResult = project.ClearSwitchbackLinkLocalTable();
                                if (!cleanLinkResult.IsOk)
                                {
                                    return new ResultExport(new App.ResultExt(cleanLinkResult));
                                }

                                // Counts as false when the window is already gone.
                                bool isSaveChanges = App.THIS.markersWindow?.isSaveChanges??false;
                                ExportResult = await ExportAsync(cancelSource.Token, progress, this.export_only_selected, isSaveChanges);

                                if (!ExportResult.resExt.IsOk)
                                {
                                    return new ResultExport(ExportResult.resExt);
                                }

                                amazon.lib.Log.Write("RequestExport.Stage: exportOk");

                                // The local import state is written before moving the import to
                                // the viewer.
                                cadScene.ImportLocalUpdate(moveImportToViewerArgs.import_local, true);

                                // When extra paths will be imported next, the viewer doesn't
                                // reload the scene now; DirectImport imports them.
                                moveImportToViewerArgs.DoNotReloadScene = THIS.PathsToImport?.Count > 0;
                                var res7 = await THIS.moveImportToViewerAsync(cancelSource.Token, project, moveImportToViewerArgs);
                                if (!res7.resExt.IsOk)
                                    return new ResultExport(res7.resExt);

                                state = State.DirectImport;
                                break;
                            }
                        case State.DirectImport:
                            {
                                var pathsToImport = THIS.PathsToImport;
                                if (pathsToImport?.Count > 0)
                                {
                                    MultipleImportHandler importHandler = new MultipleImportHandler(THIS, pathsToImport, project);
                                    try
                                    {
                                        vim.Rpc.Response response = await importHandler.Exec();
                                        // Only Error and UserCancel stop the flow. Every other
                                        // status goes on to PostExport.
                                        switch (response.Status)
                                        {
                                            case vim.Rpc.ResultStatus.Error:
                                                {
                                                    return new ResultExport(new App.ResultExt(DorviLin.RPC.Result.Ok, new amazon.lib.ResultInfo(amazon.lib.Result.RemoteError, response.Message), response.Message));
                                                }
                                            case vim.Rpc.ResultStatus.UserCancel:
                                                {
                                                    return new ResultExport(App.ResultExt.UserCancel);
                                                }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.WriteError(nameof(State.DirectImport), ex);
                                        return new ResultExport(new App.ResultExt(DorviLin.RPC.Result.Ok, new amazon.lib.ResultInfo(amazon.lib.Result.RemoteError, ex.Message), ex.Message));
                                    }
                                    
                                }
                                state = State.PostExport;
                                break;
                            }
                        case State.PostExport:
                            // Tells the host to activate its import scheduler before the window is
                            // closed.
                            THIS.appShare?.rpc.action("rpcActionActivateImportSheduler", null, THIS.appShare);
                            App.THIS.markersWindow?.close();

                            // When the editor option is on, the viewer isn't opened and the flow
                            // ends as UserCancel after a successful export.
                            if (ExportResult.exportParams.show_editor)
                                return new ResultExport(App.ResultExt.UserCancel);
                            {
                                string argValue = null;
                                // 3D mode takes priority when 3D and sheets are both exported.
                                // With neither, no start mode is passed.
                                if (ExportResult.exportParams.model3d)
                                    argValue = "afterLoadingSceneMode=Mode3d";
                                else if (ExportResult.exportParams.sheets)
                                    argValue = "afterLoadingSceneMode=Mode2d";

                                var resLV = await THIS.launchViewerAsync(cancelSource.Token, project.GetProjectReference(), argValue);
                                if (resLV.client == null)
                                    return (new ResultExport(App.ResultExt.UserCancel)
                                    );

                                // Tells the new viewer which host peer to show markers for, using
                                // the host's PeerID.
                                resLV.client.rpc.action("rpcActivateMarkers", MsgArg.SerializeToBytes(new MsgArg() { asInt = new MsgArgInt() { val = appCad.PeerID } }), resLV.client);
                                return (new ResultExport() { viewer_peer_id = resLV.client.PeerID });
                            }
                        case State.NightSettings:
                            // As in ExportOptions, hierarchy data is only kept for hosts that can
                            // select 3D models.
                            _ModelHierarchyData = null;
                            if (vim.HostApp.IsSupportSelect3dModels(Converters.HostAppId(this.appCad.config.type)))
                            {
                                _ModelHierarchyData = await this.ExportMergeDataAsync(this.cancelSource.Token);
                            }
                            {
                                var resNE=await NightExportAsync(cancelSource.Token);
                                if (!resNE.resExt.IsOk)
                                    return new ResultExport(resNE.resExt);

                                if (resNE.relink)
                                    state = State.SelectProjectNewOrExist;
                                else
                                {
                                    // resNE.ok has three values: true saves, false cancels, null
                                    // (dialog closed) also saves.
                                    switch (resNE.ok)
                                    {
                                        case true:
                                            state = State.NightOk;
                                            break;
                                        case false:
                                            Log.Write("RequestExport.Stage: export night options cancel");
                                            return new ResultExport(App.ResultExt.UserCancel);
                                        default:
                                            Log.Write("RequestExport.Stage: export night options close");
                                            state = State.NightOk;
                                            break;
                                    }
                                }
                                break;
                            }
                        case State.NightOk:
                            {
                                // Night runs don't export now; they save the schedule for this
                                // project and its import arguments.
                                var res=saveSchedulerSettings(project, moveImportToViewerArgs);
                                if (!res.IsOk)
                                    return new ResultExport(new App.ResultExt(res));
                            }

                            // The lock progress is cancelled so the project isn't kept locked
                            // after the schedule is saved.
                            if (this.lockDBProgress != null)
                            {
                                this.lockDBProgress.CancelRequest();
                                this.lockDBProgress = null;
                            }

                            THIS.appShare?.rpc.action("rpcActionActivateImportSheduler", null, THIS.appShare);
                            // A viewer peer id of -1 marks a night setup where no viewer was
                            // opened.
                            return (new ResultExport()
                            {
                                viewer_peer_id = -1
                            }
                            );
                        default:
                            {
                                // The state doesn't change here, so an unhandled state loops and
                                // logs without end.
                                Log.Write($"Exec{exportType}: unsupported state: {this.state}");
                                break;
                            }
                    }
                }

                // Only reached if a state sets End; every state shown returns from inside the
                // loop.
                return default;
            }

        }
    }
}
