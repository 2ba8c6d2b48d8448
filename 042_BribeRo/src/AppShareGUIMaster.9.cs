/*
 * Configures the nightly schedule for several imported files, and drives the steps of a scheduled
 * import run. MultipleScheduleHandler.Exec is a state machine: it checks the database lock,
 * updates the project and picks or creates a viewer revision, and matches each file path to a CAD
 * in that revision. It then merges the CADs' schedule settings into one initial value for the
 * settings dialog and writes the chosen settings back to every matched CAD. The ImportTask part
 * holds the state of one scheduled import. It chains callback steps from editor import through
 * moving to the viewer, direct import, commit and cache cleanup, and each callback is posted to
 * MainThreadActions. Each step sets CurrentState, and the callbacks stop early once IsEnded is
 * set.
 */
using amazon.lib;
using DorviLin;
using ralveto;
using ralveto.db;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using vim;
using vim.Rpc;
using vimexp;
using PellaTia;
using static vim.AppOp.AsyncUtil;
using LogHelper = ralveto.Utils.LogHelper;
using Utils = ralveto.Utils;
using Result = amazon.lib.Result;
using RpcResult = DorviLin.RPC.Result;

namespace BribeRo
{
    public partial class AppShareGUIMaster : DorviLin.AppMasterClient, IDirectImportSupporter, vim.ViewerRpc.IAsyncImportSupporter
    {
        private partial class MultipleScheduleHandler : ImportPublishPrototype
        {
            /// <summary>
            /// Stages of Exec in the order a successful run visits them; each case sets the next
            /// stage, and any failure returns from Exec instead of advancing.
            /// </summary>
            private enum State
            {
                CheckLock,
                UpdateProject,
                RetrieveImportLocalRecords,
                ShowSchedulerSettings,
                SaveSchedulerSettings,
                End
            }

            /// <summary>
            /// Returns Completed only after the loop reaches End; every failing stage returns at
            /// once with FatalError, UserCancel or the dialog's own status.
            /// </summary>
            internal async override Task<Response> Exec()
            {
                // Awaits SynchronizationContextUI before any GUI work, such as the lock window and
                // the settings dialog shown in later stages.
                await SynchronizationContextUI;

                // If service GUI initialization fails, Exec stops before any stage runs and
                // reports resInfo.info as the message.
                App.ResultExt resultExt = InitializeServiceGUI(ExportType.MultiScheduler, Resources.NightExport);
                if (!resultExt.IsOk)
                {
                    return new Response() { Status = ResultStatus.FatalError, Message = resultExt.resInfo.info };
                }

                // Every call to Exec restarts the machine at CheckLock.
                CurrentState = State.CheckLock;

                while (CurrentState != State.End)
                {
                    // The stage is logged before it runs, so after an early return the log shows
                    // the last stage reached.
                    SLog.Write($"ExecMultiImport.Stage: {CurrentState}");

                    switch(CurrentState)
                    {
                        case State.CheckLock:
                            // If the project's DB host is locked, the user is asked through the
                            // lock window; an unlocked project goes straight to UpdateProject.
                            if (THIS.appShare.IsLockHost("LockHostDB", THIS.projectFolder(ProjectReference)))
                            {
                                MarkersWindow.ResultShowLock result = await App.THIS.markersWindow.show_lockAsync(CancelSource.Token, ProjectReference, "LockHostDB");

                                if (!result.resExt.IsOk)
                                {
                                    // A failed lock dialog is split into a user cancel and any
                                    // other error, which becomes FatalError.
                                    return result.resExt.resInfo.IsUserCancel
                                        ? new Response { Status = ResultStatus.UserCancel }
                                        : new Response { Status = ResultStatus.FatalError, Message = result.resExt.resInfo.info };
                                }

                                // The dialog can succeed without next being set; that is also
                                // treated as a user cancel.
                                if (result.next)
                                {
                                    CurrentState = State.UpdateProject;
                                }
                                else
                                {
                                    return new Response { Status = ResultStatus.UserCancel };
                                }
                            }
                            else
                            {
                                CurrentState = State.UpdateProject;
                            }
                            break;

                        case State.UpdateProject:
                            // A failed update or a null project aborts, because later stages read
                            // Project.
                            ResultTryUpdate resultTryUpdateBefore = await THIS.tryUpdateAsync(CancelSource.Token, ProjectReference, false, false);

                            if (!resultTryUpdateBefore.resExt.IsOk || null == resultTryUpdateBefore.project)
                            {
                                return new Response
                                {
                                    Status = ResultStatus.FatalError,
                                    Message = "Cannot update project before import"
                                };
                            }

                            {
                                // The lock progress and the updated project are kept in handler
                                // fields that the later states use.
                                LockDBProgress = resultTryUpdateBefore.progress;
                                Project = resultTryUpdateBefore.project;

                                SLog.Write("  projectPath: '" + resultTryUpdateBefore.project.Prj4_FolderPath() + "'");

                                int rev_before_import_number = Project.Prj4_QueryLastRevision(ProjectBranchType.Viewer);

                                // Select latest viewer revision
                                // When pe_max_revision_in_viewer < pe_max_revision, Prj4_QueryLastRevision(ProjectBranchType.Viewer) == 0  
                                if (rev_before_import_number != 0)
                                {
                                    Project.Prj4_SelectRevisonById(rev_before_import_number, true);
                                }
                                else
                                {
                                    // Create viewer revision
                                    Project.Prj4_CreateViewerRevision();
                                }
                            }

                            // Opens the project's user properties after the viewer revision is
                            // selected or created.
                            Project.UserProps.Open(Project, null, true);

                            CurrentState = State.RetrieveImportLocalRecords;
                            break;

                        case State.RetrieveImportLocalRecords:
                            // Takes the viewer-branch revision whose number is the current project
                            // revision, that is, the one selected or created in UpdateProject.
                            var revision = Project.GetRevision(ProjectBranchType.Viewer, Project.currentProjectRev.number);
                            // Get all CADs in the viewer revision to map them back to their respective import files
                            var cads = Project.Prj5_GetCadsExcludeHierarchy(revision).Where(c => Project.IsEnableEdit(c) || Project.IsEnableCreate2d(c)).ToList();
                            // Only the keys of PathsToExternalUuids are matched here; the values
                            // are not read in this stage.
                            var missing_paths = PathsToExternalUuids.Keys;

                            Log.Write($"Going to process: \n{string.Join("\n", missing_paths)}");

                            // Find corresponding CADs
                            foreach (string path in missing_paths)
                            {
                                // Empty paths are skipped but still counted in
                                // PathsToExternalUuids, so any empty key makes the count check
                                // below fail. For example, with three keys of which one is empty,
                                // Mapping gets 2 entries and Exec returns FatalError.
                                if (!string.IsNullOrEmpty(path))
                                {
                                    // Takes the first editable or 2D-creatable CAD whose local
                                    // import matches the path; any further matches are ignored.
                                    ralveto.Project.Cad? ch = cads.Find((cad) => cad.IsLocalImported(path));
                                    if (ch is not null)
                                    {
                                        Mapping.Add(path, ch);
                                    }
                                    else
                                    {
                                        Log.Write($"Could not find cad imported from {path}");
                                    }
                                }
                            }

                            // Every path must map to a CAD; otherwise all candidate CADs are
                            // logged with their source file paths before the run fails.
                            if (PathsToExternalUuids.Count != Mapping.Count)
                            {
                                var msg_cads = cads.Select(cad =>
                                {
                                    if (cad is null)
                                        return "<null cad>";
                                    // Loads only the import part of the scene hierarchy, so that
                                    // the root's DisplayName is available for the log line.
                                    cad.LoadSceneHierarchyImportOnly();
                                    return $"{cad.link?.root?.DisplayName} exported from {cad.import_local?.cad_file_path ?? "<null>"}";
                                });
                                Log.Write($"All cads: \n{string.Join("\n", msg_cads)}");

                                return new Response { Status = ResultStatus.FatalError, Message = "Some of files could not be mapped to cads" };
                            }
                            // The host application is taken from the first mapping entry only;
                            // HostAppId and AppType are then used by the next state.
                            HostAppId = (HostApp.Id)Mapping.First().Value.import_local.cad_host_app_id;
                            AppType = DorviLin.Converters.ConvertToAppType(HostAppId);

                            CurrentState = State.ShowSchedulerSettings;
                            break;

                        case State.ShowSchedulerSettings:
                            ImportLocalLocation initial = new() { model_name = "Multi import" };

                            // All mapped paths are joined into one string with the platform path
                            // separator, for example "a.rvt;b.rvt" on Windows, where the separator
                            // is a semicolon.
                            initial.cad_file_path = string.Join($"{System.IO.Path.PathSeparator}", Mapping.Select(pair => pair.Key));

                            initial.cad_host_app_id = (int)HostAppId;
                            initial.cad_id = AppType.ToString();

                            var firstProjElem = Mapping.First();
                            var firstProj = firstProjElem.Value;
                            // The common values start from the first CAD and are narrowed by the
                            // loop below.
                            int commonWeek = firstProj.import_local.days_of_week;
                            long commonTime = firstProj.import_local.time_of_day;
                            ExportParams? commonParams = firstProj.import_local.export_params;

                            var commonCommit = true;

                            foreach (var kvp in Mapping)
                            {
                                var proj = kvp.Value;

                                var imported_file = proj.import_local;

                                // A value that differs from the running common value resets it to
                                // 0, and once it is 0 it stays 0. For example, days 5, 5, 3 give
                                // 0. A first value of 0 also stays 0.
                                if (commonWeek != 0 && imported_file.days_of_week != commonWeek)
                                {
                                    commonWeek = 0;
                                }
                                if (commonTime != 0 && imported_file.time_of_day != commonTime)
                                {
                                    commonTime = 0;
                                }
                                // Commit stays true only if every mapped CAD has commit set.
                                if (commonCommit && imported_file.commit == false)
                                {
                                    commonCommit = false;
                                }
                                // When a CAD has no export params, or params that differ from the
                                // running common ones, the common params are replaced by defaults
                                // built for that CAD's external uuid. Later CADs are then compared
                                // with those defaults. If the first CAD had null params, this
                                // check is skipped for all CADs.
                                if (commonParams is not null && (imported_file.export_params is null || !imported_file.export_params.SameAsForMultiimport(commonParams)))
                                {
                                    commonParams = DefaultExportParams.Create((HostApp.Id)HostAppId, Project, kvp.Value.external_uuid, false);
                                }
                            }

                            initial.days_of_week = commonWeek;
                            initial.time_of_day = commonTime;
                            initial.commit = commonCommit;

                            // commonParams is null here only when the first CAD had none; defaults
                            // are then built from the first CAD's external uuid.
                            commonParams ??=
                                DefaultExportParams.Create(HostAppId, Project,
                                    firstProj is not null ? firstProj.external_uuid : null, false);

                            // initExportParams may change commonParams by reference, and it yields
                            // the mode passed to the settings dialog.
                            initExportParams(ref commonParams, out var mode);
                            initial.export_params = commonParams;

                            // Any status other than Completed, such as a cancel, is returned
                            // unchanged and nothing is saved.
                            var settingsResult = await ShowSchedulerSettingsAsync(initial, mode);
                            if (settingsResult.Status != ResultStatus.Completed)
                            {
                                return new Response() { Status = settingsResult.Status };
                            }
                            // The settings chosen in the dialog are stored for
                            // SaveSchedulerSettings.
                            UpdatedSettings = settingsResult.Settings;

                            CurrentState = State.SaveSchedulerSettings;
                            break;

                        case State.SaveSchedulerSettings:

                            // For each CAD, a new import branch is created and its import record
                            // is saved. The first failure stops the loop, and CADs already saved
                            // keep their new settings.
                            foreach (var elem in Mapping)
                            {
                                var proj = elem.Value;
                                // The viewer revision is selected again before each branch is
                                // created, so every TryCreateNewImportBranch call starts from it.
                                Project.Prj4_selectViewerRevision();
                                ResultInfo resultInfo = TryCreateNewImportBranch(Project, out MoveImportToViewerArgs args);
                                if (!resultInfo.IsOk)
                                {
                                    return new Response() { Status = ResultStatus.FatalError, Message = resultInfo.info };
                                }

                                // The args point at the CAD's own import record, and the shared
                                // schedule fields are written into that record in place.
                                args.imported_cad_id = proj.id;
                                args.import_local = proj.import_local;

                                args.import_local.days_of_week = UpdatedSettings.days_of_week;
                                args.import_local.time_of_day = UpdatedSettings.time_of_day;
                                args.import_local.commit = UpdatedSettings.commit;
                                // Only the scheduled part of the chosen export params is applied
                                // onto each CAD's own params; the shared object is not assigned.
                                args.import_local.export_params.SetScheduledParams(UpdatedSettings.export_params);

                                var stat = saveSchedulerSettings(Project, args);
                                if (!stat.IsOk)
                                {
                                    return new Response() { Status = ResultStatus.FatalError, Message = stat.info };
                                }

                            }

                            // After all CADs are saved, the scheduler is asked over RPC to
                            // activate; if appShare is null this is skipped, and the call's
                            // outcome is not checked.
                            THIS.appShare?.rpc.action("rpcActionActivateImportSheduler", null, THIS.appShare, false);
                            CurrentState = State.End;
                            break;

                        // Reached only for a state value with no case above; it ends Exec with
                        // FatalError.
                        default:
                            return new Response()
                            {
                                Status = ResultStatus.FatalError,
                                Message = $"Unknown state: {CurrentState}"
                            };
                    }
                }

                return new Response() { Status = ResultStatus.Completed };
            }
        }

        public partial class ImportTask
        {
            private readonly AppShareGUIMaster THIS;
            private Action? ended;
            public ImportTaskDefine TaskDefinition;
            /// <summary>
            /// Set when a sub-step starts; the convert and commit durations are measured from it.
            /// </summary>
            private DateTime timeStartSubTask;
            private TimeSpan update_time;
            private TimeSpan export_time;
            private TimeSpan convert_time;
            private TimeSpan commit_time;
            private ProgressAsyncInterface? lockDBProgress = null;
            private ralveto.Project? project;
            private ralveto.Project.Cad? cadScene;
            private MoveImportToViewerArgs? moveImportToViewerArgs;
            private AppCadMirrorClient? appCad;
            private ProgressAsyncBase? exportProgress;
            private ProgressAsyncBase? commitProgress;
            private ExportParams? stat_export_params;
            private ExportStatisticsReporter? statisticsReporter;
            private string stat_cad_id;
            private LogHelper.LogStreamInfo? nightExportLog;
            /// <summary>
            /// Updated as each step begins, starting from Init.
            /// </summary>
            private State CurrentState = State.Init;
            private CadMergeData? _cadMergeData;
            /// <summary>
            /// Name of the registry value that holds the date of the last log cleanup.
            /// </summary>
            private const string lastLogCleanupDateKey = "lastLogCleanupDate_h1899641791";

            /// <summary>
            /// Posts to the WPF dispatcher without waiting, and does nothing if there is no night
            /// window. With commit enabled the bar has three segments of 0.33 each, otherwise two
            /// of 0.5. Import then starts at progress_interval and commit at twice that value.
            /// </summary>
            private void startNightWindowProgress(ProgressAsyncBase progressa)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
                {
                    var app = App.THIS.nightWindow;
                    if (app == null) return;
                    app.onStartProgress(this);
                    app.show_progress(progressa);
                    progress_interval = TaskDefinition.commit ? 0.33f : 0.5f;
                    app.set_progress(0f, progress_interval);
                });
            }

            /// <summary>
            /// The night window is checked before posting and again inside the posted action,
            /// because it may have closed by the time the action runs.
            /// </summary>
            private void stopNightWindowProgress()
            {
                if (App.THIS.nightWindow != null)
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
                    {
                        var app = App.THIS.nightWindow;
                        app?.show_progress(null);
                        app?.onStartProgress(this);
                    });
                }
            }

            /// <summary>
            /// Final cleanup step, reached whether or not a viewer is open. It clears the project
            /// cache and rotates logs only when no viewer app has this project open, and it always
            /// ends the task with Ok.
            /// </summary>
            private void doClearCache()
            {
                SLog.Write("TaskImport: ClearCache: {0}", DateTime.Now);
                CurrentState = State.ClearCache;

                var viewer = ServiceClient.Singleton.FindApp<AppViewerMirrorClient>(client =>
                {
                    if (client.projectRef != null)
                    {
                        // Rebuilds a ProjectReference from the client's bucket and path, passing
                        // null as the third argument, so it can be compared with this task's
                        // project.
                        var projRef = new ProjectReference(client.projectRef.bucketName, client.projectRef.filePath, null);
                        return projRef.Equals(project!.GetProjectReference());
                    }
                    return false;
                });

                if (viewer == null)
                {
                    project!.CacheGC();
                    // The log cleanup is passed a 10 MiB size (10 * 1024 * 1024 = 10485760 bytes)
                    // and a getter and setter that keep the last cleanup date under the current
                    // user's registry key.
                    LogHelper.Cleanup(10 * 1024 * 1024, () =>
                    {
                        // get
                        return Utils.RegGetString(Utils.HKEY_CURRENT_USER, "Software\\Daltalia\\Beldelin", lastLogCleanupDateKey);

                    },

                    (string s) =>
                    {
                        // set
                        Utils.RegSetString(Utils.HKEY_CURRENT_USER, "Software\\Daltalia\\Beldelin", lastLogCleanupDateKey, s);

                    }, false);
                }

                // Called whether or not the cleanup above ran.
                doEnd(RpcResult.Ok, ResultInfo.Ok, null);
            }

            /// <summary>
            /// Runs MultipleImportHandler for THIS.PathsToImport when that list has entries.
            /// FatalError and thrown exceptions become InternalError with the message, and
            /// UserCancel becomes UserCancel. Any other status, or no paths at all, gives Ok. The
            /// RPC result is Ok in every case.
            /// </summary>
            private async Task<App.ResultExt> directImport()
            {
                var pathsToImport = THIS.PathsToImport;
                if (pathsToImport?.Count > 0)
                {
                    var handler = new AppShareGUIMaster.MultipleImportHandler(THIS, pathsToImport, project!);
                    try  // Handle throw in Exec() to log it properly.
                    {
                        Response exec_result = await handler.Exec();
                        switch (exec_result.Status)
                        {
                            case ResultStatus.FatalError:
                                return new App.ResultExt(RpcResult.Ok, new ResultInfo(Result.InternalError, exec_result.Message), exec_result.Message);
                            case ResultStatus.UserCancel:
                                return App.ResultExt.UserCancel;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteError("DirectImport from scheduler", ex);
                        return new App.ResultExt(RpcResult.Ok, new ResultInfo(Result.InternalError, ex.Message), ex.Message);
                    }
                }
                return new App.ResultExt(RpcResult.Ok, ResultInfo.Ok, null);
            }

            /// <summary>
            /// Commit is skipped for local projects or when the task definition disables it. In
            /// that case the commit time is recorded, and the task either cleans up, when no viewer
            /// is open, or ends. Otherwise progress moves to the last segment, and an open viewer
            /// is asked to close before the sync.
            /// </summary>
            private void doCommit(AppViewerMirrorClient? viewer)
            {
                SLog.Write("TaskImport: Commit: {0}", DateTime.Now);
                CurrentState = State.Commit;

                if (project!.IsLocal || !TaskDefinition.commit)
                {
                    commit_time = DateTime.Now - timeStartSubTask;

                    if (viewer == null)
                    {
                        doClearCache();
                    }
                    else
                    {
                        doEnd(RpcResult.Ok, ResultInfo.Ok, null);
                    }
                    return;
                }

                commitProgress = new ProgressAsync(delegate { }, false);
                if (App.THIS.nightWindow != null)
                {
                    App.THIS.nightWindow.show_progress(commitProgress);
                    App.THIS.nightWindow.set_progress(progress_interval * 2f, progress_interval);
                }

                if (viewer != null)
                {
                    viewer.rpc.request("rpcRequestClose", null, (RpcResult res, byte[]? data) =>
                    {
                        SLog.Write("rpcRequestClose: Result: {0}", res);
                        // After the delay, the viewer is looked up again. Sync is skipped only if
                        // the viewer is still found and its close reply is not Ok; in every other
                        // case doCommitSync runs.
                        MainThreadActions.Add(5d, () =>   // make sure viewer has closed and changes needed to be saved are written in db
                        {
                            THIS.requestFindViewer(project!.GetProjectReference(), (_viewer) =>
                            {
                                MainThreadActions.Add(() =>
                                {

                                    var msg = data != null ? MsgArg.Deserialize(data) : null;
                                    Result rpcRequestCloseResult;
                                    // A missing message or a missing int in it falls back to 0
                                    // before the cast to Result.
                                    if (_viewer != null && (rpcRequestCloseResult = (Result)(msg?.asInt?.val ?? 0)) != Result.Ok)
                                    {
                                        Log.Warning($"Viewer is opened and rpcRequestClose returned {rpcRequestCloseResult}: \"{msg?.asString}\". Skip sync");
                                        commit_time = DateTime.Now - timeStartSubTask;
                                        commitProgress = null;
                                        doEnd(RpcResult.Ok, ResultInfo.Ok, null);
                                        return;
                                    }
                                    doCommitSync();
                                });
                            });
                        });
                    });
                    return;
                }
                doCommitSync();
            }

            /// <summary>
            /// Called after a successful editor import. It restarts the sub-step timer and moves
            /// the import into the viewer. If that move succeeds, the direct import of extra paths
            /// runs, and then the commit gets the viewer handed back by the move. The first failure
            /// ends the task with that step's result.
            /// </summary>
            private void doMoveToViewer()
            {
                SLog.Write("TaskImport: MoveToViewer: {0}", DateTime.Now);
                exportProgress = null;
                timeStartSubTask = DateTime.Now;
                CurrentState = State.MoveToViewer;
                THIS.moveImportToViewer(project!, moveImportToViewerArgs!, (res, viewer) =>
                {
                    MainThreadActions.Add(async () =>
                    {
                        // A task that has already ended ignores the late callback.
                        if (IsEnded)
                        {
                            return;
                        }
                        if (!res.IsOk)
                        {
                            doEnd(RpcResult.Ok, res, null);
                            return;
                        }
                        var resois = await directImport();
                        if (!resois.IsOk)
                        {
                            doEnd(RpcResult.Ok, resois.resInfo, resois.resCustom);
                            return;
                        }
                        doCommit(viewer);
                    });
                });
            }

            /// <summary>
            /// Sends the serialized export args to the editor's rpcImport task, with progress shown
            /// in the second segment. The reply is handled on the main thread, and the convert time
            /// is measured there. An RPC failure, or an OutOfMemory result, relaunches the editor
            /// with true as the retry argument, but only when low_mem is false. With low_mem
            /// already true, the same errors end the task.
            /// </summary>
            private void doImport(AppCommon appEditor, ExportArgs exportArgs, bool low_mem)
            {
                SLog.Write("TaskImport: Import: {0}", DateTime.Now);
                CurrentState = State.Import;
                if (App.THIS.nightWindow != null)
                {
                    App.THIS.nightWindow.set_progress(progress_interval, progress_interval);
                }
                appEditor!.rpc.task("rpcImport", ExportArgs.SerializeToBytes(exportArgs), (RpcResult res_import, byte[]? data_import) =>
                {
                    MainThreadActions.Add(() =>
                {
                    if (IsEnded)
                    {
                        return;
                    }
                    convert_time = DateTime.Now - timeStartSubTask;
                    if (res_import != RpcResult.Ok)
                    {
                        SLog.Write($"editor import rpc.error: {res_import}");
                        if (!low_mem)
                        {
                            if (App.THIS.nightWindow != null)
                            {
                                App.THIS.nightWindow.set_progress(0, 0.5f);
                            }
                            doLaunchEditor(exportArgs, true);
                            return;
                        }
                        doEnd(res_import, ResultInfo.Ok, null);
                        return;
                    }
                    var args = ExportArgs.Deserialize(data_import);
                    if (args.res != 0)
                    {
                        // Cancellation is checked before the error is classified, so a cancelled
                        // import reports UserCancel with the editor's error message.
                        if (exportProgress!.isCancelRequest())
                        {
                            doEnd(RpcResult.Ok, new ResultInfo(Result.UserCancel, args.error_message), null);
                            return;
                        }
                        SLog.Write("RequestExport.Stage: doImport error {0} {1} {2}", ((Result)args.res), args.error_message, args.user_message);
                        if (args.res == (int)Result.OutOfMemory && !low_mem)
                        {
                            if (App.THIS.nightWindow != null)
                            {
                                App.THIS.nightWindow.set_progress(0, 0.5f);
                            }
                            doLaunchEditor(exportArgs, true);
                            return;
                        }
                        doEnd(RpcResult.Ok, new ResultInfo((Result)args.res, args.error_message), args.user_message);
                        return;
                    }
                    // A zero result code means the import succeeded, and the data moves on to the
                    // viewer.
                    doMoveToViewer();
                });
                }, exportProgress, null);
            }

            /// <summary>
            /// Fills the merge data and then starts the export. For Revit the models are read from
            /// the scheduled CAD's scene root, or set to null when there is no root. For other
            /// hosts the data is fetched from appCad, and matches are found against the CAD scene.
            /// If either the root or the fetched data is missing, _cadMergeData is set to null and
            /// the export runs without it.
            /// </summary>
            private void doMergeScenesAndExport()
            {
                if (IsRevitExport())
                {
                    _cadMergeData!.models =
                                 cadScene!.link?.root is null
                                     ? null
                                     : ScenesMerger.GetDataForScheduledRevitMerge(cadScene.link.root);

                    doExport();
                    return;
                }

                AppShareGUIMaster.GetMergeData(appCad!, cadMergeData =>
                {
                    if (cadScene!.link?.root is not null && cadMergeData is not null)
                    {
                        ScenesMerger.FindMatches(cadScene, cadMergeData, (HostApp.Id)cadScene.import_local.cad_host_app_id);
                        _cadMergeData!.models = cadMergeData.models;
                    }
                    else
                    {
                        _cadMergeData = null;
                    }
                    doExport();
                });
            }

            /// <summary>
            /// Compares the scheduled CAD's recorded host app id with the Revit id.
            /// </summary>
            private bool IsRevitExport()
            {
                return cadScene!.import_local.cad_host_app_id == (int)HostApp.Id.Revit;
            }
        }
    }
}
