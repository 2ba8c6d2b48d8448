/*
 * Runs a scheduled night import of a CAD scene and defines the publish flow that pushes a scene to
 * the viewer. ImportTask.Begin starts a chain in which each step finishes on the main thread
 * through MainThreadActions and then calls the next step: the project is updated, the CAD is
 * launched and polled until it has loaded, the export RPC runs, and commit and cache clearing
 * follow. Every step checks IsEnded first, so a result that arrives after doEnd is dropped. doEnd
 * is the single exit point: it logs, releases the project and DB lock, sends statistics, writes an
 * import record and calls the onTaskEnd callback. Publish.Exec drives a state loop that restores
 * the login and then shows the publish tasks.
 */
using amazon.lib;
using PellaTia;
using DorviLin;
using static DorviLin.RPC;
using BribeRo.ViewModels;
using Scheduler.Library.Cache;
using Scheduler.Library.RpcServices;
using Scheduler.Library.Wrappers;
using SharedGui;
using SharedGui.CustomControls;
using SharedGui.Scheduler.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ralveto;
using ralveto.db;
using vim;
using vim.Rpc;
using vim.ViewerRpc;
using vimexp;
using Result = DorviLin.RPC.Result;
using Project = ralveto.Project;

namespace BribeRo
{
    public partial class AppShareGUIMaster : AppMasterClient, IDirectImportSupporter, IAsyncImportSupporter
    {
        #region 3D Tab

        #region progress window

        #endregion

        #region schedule tasks

        public partial class ImportTask
        {
            #region states

            /// <summary>
            /// Stages of the night import; CurrentState holds the current one, and doEnd writes it
            /// into the log only when the task failed.
            /// </summary>
            public enum State
            {
                Init,
                Update,
                LaunchCad,
                LoadingCad,
                Export,
                LaunchEditor,
                Import,
                MoveToViewer,
                Commit,
                ClearCache,
            }

            #endregion

            #region new night export

            //<new night export>
            private float progress_interval = 0.33f;
            /// <summary>
            /// Minutes to wait for the CAD to open the scene; the default is 60, Begin can override
            /// it from the registry, and tryLoadingCad compares elapsed time against it.
            /// </summary>
            private int timeoutLoaingCad = 60;
            //</new night export>

            //<new night export>
            private void doExport()
            {
                // attach separate log for export
                nightExportLog = ralveto.Utils.LogHelper.AttachLog("night_export");
                // The indent pushed below is popped in doEnd, which also detaches nightExportLog.
                SLog.Write("TaskImport: Night export started: {0} {{", DateTime.Now);
                Log.PushIndent();

                // A new progress object is created for each export; the RPC callback checks it to
                // tell a user cancel apart from an exporter error.
                CurrentState = State.Export;
                exportProgress = new DorviLin.RPC.ProgressAsync(null, true);

                cadScene.UpdateModelNameAndHostAppId(cadScene.import_local.model_name, cadScene.import_local.cad_host_app_id);
                // Fixes the stored export params for the scene's host app before they are copied
                // into ExportArgs below.
                vimexp.DefaultExportParams.Fix((HostApp.Id)cadScene.import_local.cad_host_app_id, cadScene.import_local.export_params);

                // With force_export_ignore_skip_link set, the persistent model data gathered in
                // tryUpdate is discarded, so the exporter gets no record of unchanged models.
                if (cadScene.import_local.export_params.force_export_ignore_skip_link && _cadMergeData != null)
                    _cadMergeData.modelPersistentData = null;

                // Параметры экспорта
                if (cadScene.import_local.export_params.persistent_options != null)
                    cadScene.import_local.export_params.persistent_options.Apply(project);

                // The same ExportArgs object is sent to the CAD and later passed to doLaunchEditor
                // when the export succeeds.
                ExportArgs exportArgs = new ExportArgs
                {
                    project_folder_name = project.GetProjectReference().FolderName,
                    project_revision_id = project.currentProjectRev.id,
                    document_cad_id = cadScene.id,
                    export_params = cadScene.import_local.export_params,
                    is_night = true,
                    bucket_name = project.GetProjectReference().BucketName,
                    scene_merge_params = _cadMergeData,
                    branch_folder = project.CurrentBranchFolderPath(),
                };
                ralveto.Project.Cad.logImportLocalUpdate(project, cadScene.id, false, cadScene.import_local);

                // статистика по сценам
                stat_export_params = cadScene.import_local.export_params;
                // Revit exports are reported as AppType.Revit whatever type the CAD config holds.
                AppType appType = IsRevitExport() ? AppType.Revit : appCad.config.type;
                // Stays -1 unless the ImportOBJ branch below assigns a point-cloud type taken from
                // the file extension.
                var sceneType = -1;
                if (appType == AppType.ImportOBJ)
                {
                    var ext = System.IO.Path.GetExtension(cadScene.import_local.cad_file_path);
                    // Path.GetExtension returns the extension with its leading dot, and this value
                    // is compared as returned.
                    if (!string.Equals(ext, "obj", StringComparison.OrdinalIgnoreCase))
                        sceneType = ralveto.Utils.PointCloud.GetType(ext);
                }

                statisticsReporter = new ExportStatisticsReporter(stat_cad_id, appType, stat_export_params, sceneType, true);

                // Point-cloud export is switched off when checkPointCloudSupport rejects it for
                // this CAD; stat_export_params refers to the import_local params, so the change
                // reaches exportArgs too.
                if (!checkPointCloudSupport(appCad, stat_export_params))
                    stat_export_params.point_cloud = false;


                // When this bit is set in RevitLogFlags, a test exception is submitted and the
                // export then carries on.
                if ((ralveto.Utils.GlobalConfig.SettingsInstance.RevitLogFlags & 0x100) != 0)
                    ralveto.ExceptionSubmit.SendException(new ApplicationException("Test exception from Night export"), false);

                // The disk-space figure comes from moveImportToViewerArgs, which tryLoadingCad
                // fills before export is reached.
                long diskSpaceBytes = GetDiskSpaceForCad(moveImportToViewerArgs.import_local, project, moveImportToViewerArgs.imported_cad_id);
                ralveto.SystemHealthChecker.CheckDiskSize(project.Name, stat_export_params, diskSpaceBytes);

                // New: запуск диалога о начале экспорта
                startNightWindowProgress(exportProgress);

                //запуск плагина
                byte[] dataBytes;

                // Revit receives ExportHandlerArgs with the file identity wrapped around
                // exportArgs; every other CAD receives the serialized ExportArgs alone.
                if (IsRevitExport())
                {
                    ImportLocalLocation import_local_In_ManagerFlow = cadScene.import_local;
                    dataBytes = ExportHandlerArgs.SerializeToBytes(new ExportHandlerArgs()
                    {
                        cad_id = import_local_In_ManagerFlow.cad_id,
                        cad_host_app_id = import_local_In_ManagerFlow.cad_host_app_id,
                        cad_file_path = import_local_In_ManagerFlow.cad_file_path,
                        ModelName = import_local_In_ManagerFlow.model_name,
                        exportArgs = exportArgs,
                    });
                }
                else
                {
                    dataBytes = ExportArgs.SerializeToBytes(exportArgs);
                }

                Log.Write("Export.Stage: doExport");
                ExportBase.logExportArgs(project, exportArgs, cadScene.import_local.cad_file_path);

                // The callback may come from another thread, so all handling is queued on the main
                // thread.
                appCad.rpc.task("rpcExport", dataBytes, (Result res, byte[] data) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        // Once doEnd has run, the export result is ignored and the CAD is not
                        // closed again here.
                        if (!IsEnded)
                        {
                            export_time = DateTime.Now - timeStartSubTask;
                        }
                        else return;

                        // The CAD is closed before the result is looked at, so every outcome below
                        // leaves it closed.
                        closeCad();

                        if (res != Result.Ok)
                        {
                            // An RPC failure goes to doEnd as rpcRes; doEnd turns it into an Error
                            // result carrying the RPC code.
                            doEnd(res, ResultInfo.Ok);
                            return;
                        }
                        else if (data == null)
                        {
                            doEnd(Result.Ok, new ResultInfo(amazon.lib.Result.NoData, "exporter return data == null"));
                            return;
                        }
                        else
                        {
                            var resultArgs = ExportArgs.Deserialize(data);
                            // A nonzero res from the exporter is a failure; it counts as
                            // UserCancel only if cancel was requested on exportProgress, and
                            // otherwise its code is cast to the library Result.
                            if (resultArgs.res != 0)
                            {
                                if (exportProgress.isCancelRequest())
                                    doEnd(Result.Ok, new ResultInfo(amazon.lib.Result.UserCancel, resultArgs.error_message));
                                else
                                    doEnd(Result.Ok, new ResultInfo((amazon.lib.Result)resultArgs.res, resultArgs.error_message), resultArgs.user_message);
                                return;
                            }
                            else
                                doLaunchEditor(exportArgs, false);
                        }

                    });
                },
                         exportProgress
                );

            }

            /// <summary>
            /// Polls once per queued step until the CAD's active document matches the scene file,
            /// the timeout passes, or the CAD disconnects.
            /// </summary>
            private void tryLoadingCad(DateTime startLoading)
            {
                if (IsEnded)
                    return;

                // Loaded means the CAD's active document matches import_local's file path for this
                // host app.
                if (cadScene.import_local.CompareDocumentActiveWithFilePath(appCad.documentActive, Converters.HostAppId(appCad.config.type)))
                {
                    // A new import branch is created before export; doEnd deletes it if the task
                    // fails.
                    ResultInfo res = TryCreateNewImportBranch(project, out moveImportToViewerArgs);
                    if (!res.IsOk)
                    {
                        res = new ResultInfo(amazon.lib.Result.DBError, "Can't create Import branch");
                        doEnd(Result.Ok, res);
                    }
                    else
                    {
                        moveImportToViewerArgs.imported_cad_id = cadScene.id;

                        // When the project has linked-scene content, item 0 is requested first and
                        // merge and export start in its callback; the callback runs merge and
                        // export whatever the request result is.
                        Project.IContent linkedSceneDir = project.GetContent(ContentType.LinkedScenes);
                        if (linkedSceneDir == null)
                        {
                            doMergeScenesAndExport();
                        }
                        else
                        {
                            RevisionControl.Prj4_RequestContentByIndex(linkedSceneDir, 0, (ResultInfo resInfo, string _1) =>
                            {
                                doMergeScenesAndExport();
                            });
                        }
                    }
                }
                else if ((DateTime.Now - startLoading) > TimeSpan.FromMinutes(timeoutLoaingCad))
                {
                    ResultInfo res = new ResultInfo(amazon.lib.Result.Timeout, "Timeout Cad loading scene");
                    ScreenshotUtil.MakeScreenshot();
                    doEnd(Result.Ok, res);
                }
                else if (!appCad.IsConnected)
                {
                    ResultInfo res = new ResultInfo(amazon.lib.Result.Timeout, "Cad ended on open scene");
                    doEnd(Result.Ok, res);
                }
                else
                {
                    // Neither loaded, timed out nor disconnected, so the same startLoading is
                    // re-queued with delay 1 and the deadline stays fixed.
                    MainThreadActions.Add(1, delegate () { tryLoadingCad(startLoading); });
                }
            }

            private void doLoadingCad()
            {
                SLog.Write("TaskImport: LoadingCad: {0}", DateTime.Now);
                tryLoadingCad(DateTime.Now);
            }

            /// <summary>
            /// Builds the CAD launch message: the first string is cadPath, the second is the
            /// command-line text, and the bool is set to true.
            /// </summary>
            private MsgArg CreateLaunchCadArgs(string cadPath)
            {
                MsgArg requestFile = new MsgArg();
                requestFile.asStrings = new MsgStrings { list = new System.Collections.Generic.List<string> { cadPath } };
                requestFile.asBool = new MsgArgBool() { val = true };

                string args = cadScene.import_local.cad_file_path;
                // Both Revit host ids get a licensing switch from night_license, -HideGui and the
                // quoted scene path.
                if (cadScene.import_local.cad_host_app_id == (int)HostApp.Id.REVIT || cadScene.import_local.cad_host_app_id == (int)HostApp.Id.REVIT_MASSING_ADSK)
                {
                    string licenseString = cadScene.import_local.export_params.night_license.ToString();
                    requestFile.asStrings.list.Add($"-licensing {licenseString} -HideGui \"{args}\"");

                }
                else
                {
                    ObjectDescripData fileDesc = cadScene.import_local.export_params.file_descrip;
                    // For other hosts the ACAD_TYPE file description chooses the arguments; if
                    // file_descrip is null, _type is null.
                    string _type = fileDesc?.GetDesc("ACAD_TYPE");
                    var isPlant = ( _type == "/product PLNT3D");

                    // A plant type passes a quoted projectpath=... from PLAN3D_PROJECT_PATH plus
                    // the type; any other type passes the quoted scene path plus the type; without
                    // a type only the quoted path is passed, for example "C:\m\a.dwg".
                    if (_type != null)
                        requestFile.asStrings.list.Add((isPlant? "\"projectpath="+fileDesc?.GetDesc("PLAN3D_PROJECT_PATH")+"\" "+_type: "\"" + args + "\" " + _type ));
                    else
                        requestFile.asStrings.list.Add("\"" + args + "\"");

                }

                return requestFile;
            }


            private void tryUpdate()
            {
                SLog.Write("TaskImport: tryUpdate: {0}", DateTime.Now);
                // The project reference is rebuilt from the task definition, as no Project object
                // exists yet at this stage.
                ProjectReference projectReference = new ProjectReference(TaskDefinition.bucketName, ProjectReference.MakeFilePath(TaskDefinition.folderName));
                THIS.tryUpdate(projectReference, false, delegate (Result rpcRes, ResultInfo resInfo, ProgressAsyncInterface lockProgress, Project prj)
                {
                    // The update result is handled on the main thread and dropped if the task has
                    // already ended.
                    MainThreadActions.Add(() =>
                    {
                        if (IsEnded)
                            return;

                        update_time = DateTime.Now - timeStartSubTask;
                        // The lock progress is kept so doEnd can cancel it and release the DB
                        // lock.
                        lockDBProgress = lockProgress;
                        // A null project means the update failed, and its result and user info go
                        // straight to doEnd.
                        if (prj == null)
                        {
                            doEnd(rpcRes, resInfo, resInfo.user_info);
                            return;
                        }

                        project = prj;
                        // Selects the viewer revision before the scene list is read.
                        project.Prj4_selectViewerRevision();
                        project.UserProps.Open(project);
                        List<Project.Cad> cads = project.Prj5_GetCadsExcludeHierarchy();
                        // The task's scene is found by UUID among cads without hierarchy; if the
                        // UUID appears more than once, the last match is used.
                        cadScene = cads.LastOrDefault(cad => string.Equals(cad.UUID, TaskDefinition.cad_uuid));
                        if (cadScene == null)
                        {
                            string message = Resources.SchedulerErrorSceneRemoved;
                            doEnd(Result.Ok, new ResultInfo(amazon.lib.Result.NotFound, message), message);
                            return;
                        }
                        // Without import_local there are no saved import params, so the error
                        // message names the last element of the scene path.
                        if (cadScene.import_local == null)
                        {
                            string message = string.Format(Resources.SchedulerErrorMissingParams,
                                                            cadScene.path[cadScene.path.Count - 1]);
                            doEnd(Result.Ok, new ResultInfo(amazon.lib.Result.Failed, message), message);
                            return;
                        }

                        cadScene.LoadSceneHierarchyImportOnly(); 

                        // Fresh merge data holds the persistent data of models; doExport may clear
                        // it and passes it to the exporter as scene_merge_params.
                        _cadMergeData = new CadMergeData();

                        _cadMergeData.modelPersistentData = 
                            cadScene.GetModelsPersistentDataImportOnly(HostApp.IsPluginSupportSkipUnchangedModels(cadScene.GetHostAppId()))
                            .ModelsPersistentData;

                        // Next step of the chain.
                        doLaunchCad();

                    }
                    );
                },
                false
                );
            }

            /// <summary>
            /// Waits for network access after the machine wakes, checking once per queued step and
            /// counting sec down by 1; it calls tryUpdate once online or when the count reaches
            /// zero.
            /// </summary>
            private void waitConnectAfterWindowsWakeup(double sec)
            {
                if (IsEnded)
                    return;

                // Example: with sec = 300 and no connection, tryUpdate runs after 300 re-queued
                // checks anyway, and the update itself reports any network failure.
                if (amazon.lib.Web.IsConnected == true || sec <= 0)
                {
                    tryUpdate();
                    return;
                }

                MainThreadActions.Add(1, () => waitConnectAfterWindowsWakeup(sec - 1));
            }

            private void doUpdate()
            {
                SLog.Write("TaskImport: doUpdate: {0}", DateTime.Now);
                // Start time for update_time; the RPC callbacks in doExport and doCommitSync also
                // subtract timeStartSubTask.
                timeStartSubTask = DateTime.Now;

                CurrentState = State.Update;

                //- - на случай пробуждения Windows от спячки - - - 
                if (String.IsNullOrEmpty(TaskDefinition.bucketName))
                {
                    tryUpdate();
                    return;
                };
                // Otherwise the connection wait starts after a queued delay of 30 and allows up to
                // 300 checks.
                MainThreadActions.Add(30, () => waitConnectAfterWindowsWakeup(300));
            }

            /// <summary>
            /// Re-queues itself with delay 30 and calls SetThreadExecutionState(ES_SYSTEM_REQUIRED)
            /// each time, which resets the system idle timer so the machine stays awake; it stops
            /// once the task has ended.
            /// </summary>
            private void dontWindowsSleep()
            {
                MainThreadActions.Add(30, () =>
                {
                    if (!IsEnded)
                    {
                        SetThreadExecutionState(EXECUTION_STATE.ES_SYSTEM_REQUIRED);
                        dontWindowsSleep();
                    }
                });

            }

            /// <summary>
            /// Entry point: TaskDefinition must be set before doUpdate, because tryUpdate reads
            /// bucketName, folderName and cad_uuid from it.
            /// </summary>
            public void Begin(ImportTaskDefine taskDefine)
            {
                SLog.Write("TaskImport: Begin: {0}", DateTime.Now);
                amazon.lib.Statistic.Add(StatActionType.ActionNightImport, 0f);

                TaskDefinition = taskDefine;
                // A registry value can override the CAD loading timeout; an empty or non-integer
                // value keeps the current minutes.
                String timeoutLoadingCad = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, "Software\\Evvirel SA\\Beldelin\\CADs", "timeoutLoadingCad", true);
                if (!String.IsNullOrEmpty(timeoutLoadingCad) && Int32.TryParse(timeoutLoadingCad, out int timeoutMinutes))
                    timeoutLoaingCad = timeoutMinutes;
                SLog.Write("LaunchCad: {0}, timeout = {1}min", DateTime.Now, timeoutLoaingCad);

                doUpdate();

                dontWindowsSleep();
            }

            #endregion

            #region service functions

            /// <summary>
            /// The task is ended once ended has been cleared; the constructor sets it to the
            /// onTaskEnd callback.
            /// </summary>
            public bool IsEnded { get { return ended == null; } }

            /// <summary>
            /// Final step for success and failure alike: it releases every resource, records the
            /// statistics and the DB entry, and calls the end callback last.
            /// </summary>
            private void doEnd(Result rpcRes, ResultInfo resInfo, String user_info = null)
            {
                // ended is taken and cleared first, so IsEnded is already true while cleanup runs
                // and callbacks that arrive late are ignored.
                Action exitLoop = ended;
                ended = null;
                // завершение обработки
                stopNightWindowProgress();

                // failed flag
                var failed = rpcRes != Result.Ok || !resInfo.IsOk;

                // Builds the project title, scene path, state when failed and user info into one
                // text line, used in the log and in the DB record's user_info.
                StringBuilder systemInfo = new StringBuilder();
                if (project != null)
                {
                    systemInfo.Append("Project: ");
                    systemInfo.Append(project.Title);
                }

                if (cadScene?.import_local != null)
                {
                    systemInfo.Append(" Scene: ");
                    systemInfo.Append(cadScene.import_local.cad_file_path);
                }
                if (failed)
                {
                    systemInfo.Append(" State: ");
                    systemInfo.Append(CurrentState.ToString());
                }

                if (user_info != null)
                {
                    systemInfo.Append(" user_info: ");
                    systemInfo.Append(user_info);
                }

                var systemInfoString = systemInfo.ToString();
                SLog.Write($"TaskImport: {DateTime.Now} rpcRes: {rpcRes.ToString()}, resInfo: {resInfo.ToString()}, { systemInfoString}");

                Log.PopIndent();
                Log.Write("} Night export ended");
                ralveto.Utils.LogHelper.DetachLog(nightExportLog);
                nightExportLog = null;

                // завершение
                closeCad();
                // A failed task deletes its import branch before the project is disposed; a
                // successful one keeps it.
                if (project != null)
                {
                    if (failed)
                        THIS.doDeleteBranch(project);

                    project.Dispose();
                }


                THIS.DirectImportState = DirectImportState.Idle;

                if (lockDBProgress != null)
                    lockDBProgress.CancelRequest();

                // An RPC error with an Ok resInfo becomes Error with the RPC code, so the
                // statistics and DB record below show a failure.
                if (rpcRes != Result.Ok && resInfo.IsOk)
                    resInfo = new ResultInfo(amazon.lib.Result.Error, "RPC error: " + rpcRes.ToString());
                try
                {
                    statisticsReporter?.ReportFinish(rpcRes, resInfo);
                    
                    // Each time is sent as whole seconds; Convert.ToUInt64 rounds, so 12.6 s
                    // becomes "13".
                    var timeParams = new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "cad", String.IsNullOrEmpty(stat_cad_id) ? "Unknown" : stat_cad_id },
                        { "update_time", System.Convert.ToUInt64(update_time.TotalSeconds).ToString() },
                        { "export_time", System.Convert.ToUInt64(export_time.TotalSeconds).ToString() },
                        { "convert_time", System.Convert.ToUInt64(convert_time.TotalSeconds).ToString() },
                        { "commit_time", System.Convert.ToUInt64(commit_time.TotalSeconds).ToString() },
                    };
                    // The statistic value is the sum of the four unrounded times, for example 40.2
                    // + 300.5 + 0 + 15.3 = 356 s.
                    double totalSeconds = update_time.TotalSeconds + export_time.TotalSeconds + convert_time.TotalSeconds + commit_time.TotalSeconds;

                    if (resInfo.IsOk)
                    {
                        amazon.lib.Statistic.Add(StatActionType.ActionNightImportOk, (float)totalSeconds, timeParams);
                    }
                    else
                    {
                        timeParams.Add("result", resInfo.res.ToString());
                        timeParams.Add("result_info", resInfo.info);
                        timeParams.Add("user_info", user_info);
                        amazon.lib.Statistic.Add(StatActionType.ActionNightImportFailed, (float)totalSeconds, timeParams);
                    }
                }
                catch (Exception ex)
                {
                    SLog.Write("TaskImport: sendStats error: {0}", ex.ToString());
                }

                try
                {
                    using (WorkingFolderDB dbTask = new WorkingFolderDB())
                    {
                        // The record stores the task identity, the final result, the system info
                        // line and the four times as ticks.
                        Import importRecord = new Import()
                        {
                            type = ImportRecordType.started,
                            date = DateTime.Now,
                            bucketName = TaskDefinition.bucketName,
                            folderName = TaskDefinition.folderName,
                            cad_uuid = TaskDefinition.cad_uuid,
                            cad_file_path = TaskDefinition.cad_file_path,
                            model_name = TaskDefinition.modelName,
                            project_title = TaskDefinition.project_title,

                            result = (int)resInfo.res,
                            result_info = resInfo.info,
                            user_info = systemInfoString,

                            update_time = update_time.Ticks,
                            export_time = export_time.Ticks,
                            convert_time = convert_time.Ticks,
                            commit_time = commit_time.Ticks,

                        };
                        // The insert runs in a transaction that is retried up to 3 times; a
                        // remaining exception is logged, not thrown.
                        dbTask.try_transaction_commit_retry(
                                (dbc) =>
                                {
                                    dbc.Insert(importRecord);
                                    return ResultInfo.Ok;
                                },
                            3);
                    }
                }
                catch (Exception ex)
                {
                    SLog.Write($"TaskImport: updatefolder db error: {ex}");
                }


                // The end callback runs only after all cleanup and recording has finished.
                exitLoop();
            }

            #endregion
            #region cad handshake

            /// <summary>
            /// ended holds onTaskEnd until doEnd takes and calls it exactly once.
            /// </summary>
            public ImportTask(AppShareGUIMaster _THIS, Action onTaskEnd)
            {
                THIS = _THIS;
                ended = onTaskEnd;
            }


            #endregion

            /// <summary>
            /// Syncs the project at its viewer revision; the callback records commit_time, ends on
            /// error, and otherwise updates the viewer revision branch and goes on to clear the
            /// cache.
            /// </summary>
            private void doCommitSync()
            {
                project.Prj4_selectViewerRevision();

                RevisionControl.SyncV4(project, project.GetProjectReference(), -1, delegate (Project resProject, ResultInfo resultInfo, bool updated)
                {
                    MainThreadActions.Add(() =>
                    {
                        if (IsEnded)
                            return;

                        // просчет времени выполнения
                        commit_time = DateTime.Now - timeStartSubTask;
                        // commitProgress is cleared once the sync has answered.
                        commitProgress = null;

                        if (!resultInfo.IsOk)
                        {
                            doEnd(Result.Ok, resultInfo);
                            return;
                        }

                        project.UpdateViewerRevizionBranch();
                        doClearCache();

                    });
                }, commitProgress
                , true
                );
            }
        }
        #endregion

        #region Publish to Evvirel

        /// <summary>
        /// Base for publish flows: Exec runs a publish for a project reference, and ForceStop is
        /// declared for callers that must stop it.
        /// </summary>
        internal abstract class PublishPrototype : ExportBase
        {
            /// <summary>
            /// Wraps an extended result together with the viewer peer id.
            /// </summary>
            internal struct ResultExport
            {
                public App.ResultExt resExt;
                public int viewer_peer_id;
                public bool IsOk => resExt.IsOk;
                public ResultExport(App.ResultExt resExt)
                {
                    this.resExt = resExt;
                    // The constructor sets the peer id to -1; the default struct made with new
                    // ResultExport() leaves it at 0 and resExt at its default.
                    viewer_peer_id = -1;
                }
            }

            internal abstract Task<ResultExport> Exec(ExportType export, ProjectReference projectReference);

            internal abstract void ForceStop();

            protected PublishPrototype(AppShareGUIMaster THIS, AppCadMirrorClient appCad) : base(THIS, appCad)
            {
            }
        }

        internal partial class Publish : PublishPrototype
        {
            /// <summary>
            /// Current step of the Exec loop; the loop runs until it reaches State.End.
            /// </summary>
            private State state;

            internal ProjectReference projectReference;

            private ProjectLink dbProjectLinkRec;

            private ProgressAsyncInterface lockDBProgress;
            /// <summary>
            /// Assigned only in a constructor because the field is readonly; freeResources disposes
            /// it.
            /// </summary>
            internal readonly Project project;
            private Project.Cad cadScene;

            private MoveImportToViewerArgs moveImportToViewerArgs;

            private bool export_only_selected;
            private PositioningType? _selectedPositioningType;
            private string _selectedPositioningName;

            private readonly HostApp.Id _hostAppId;

            private ResultExportProcess ExportResult;

            private CadMergeData _cadMergeData;
            private CadMergeData _ModelHierarchyData;
            private PersistentExportOptions _persistentOptions;
            private PublishToEvvirelViewModel _publishToEvvirelVm;

            /// <summary>
            /// Free resources after publish success or external cancel.
            /// </summary>
            public override void freeResources(Boolean keepBranch)
            {
                dbProjectLinkRec = null;
                if (project?.IsDisposed == false)
                {
                    if (!keepBranch) THIS.doDeleteBranch(project);
                    project.Dispose();
                }

                cadScene = null;
                if (lockDBProgress != null)
                {
                    lockDBProgress.CancelRequest();
                    lockDBProgress = null;
                }

                _cadMergeData = null;
                _persistentOptions = null;
                moveImportToViewerArgs = null;
            }

            /// <summary>
            /// Steps through RestoreLogin and PublishSettings; each returns early with a result
            /// when login fails, the user cancels, or the login is temporary.
            /// </summary>
            internal override async Task<ResultExport> Exec(ExportType exportType, ProjectReference arg_projectReference)
            {
                var title = Resources.Scheduler_PublishToEvvirel_Title;
                var res = InitializeServiceGUI(exportType, title);
                // A GUI setup failure is returned before any state runs.
                if (!res.IsOk) return new ResultExport(res);

                state = State.RestoreLogin;

                var cacheClientRpc = new CacheClientRpcImplementation();
                var cacheClientWorker = new CacheClientWorker(cacheClientRpc);
                // The cache worker is started with the same cancel token the states use.
                await cacheClientWorker.StartAsync(cancelSource.Token);

                // Each time the markers window is activated, the time zone is refreshed, and
                // publishing is cancelled if the user is logged in while the new scheduler is
                // turned off.
                App.THIS.markersWindow.Activated += (sender, args) =>
                {
                    TimeZoneHelper.Instance.Actualize();

                    var useNewScheduler = ralveto.Utils.UseNewScheduler();

                    if (UserInfo.IsLogin && !useNewScheduler && !cancelSource.IsCancellationRequested)
                    {
                        Log.Write("Switched to old scheduler, exit");
                        cancelSource.Cancel();
                    }
                };

                while (state != State.End)
                {
                    Log.Write($"Exec{exportType}.Stage: {state}");
                    switch (state)
                    {
                        case State.RestoreLogin:
                            // The wait screen's cancel action cancels cancelSource, which the
                            // awaited calls below observe.
                            App.THIS.markersWindow.show_wait(() => cancelSource.Cancel(),
                                MarkersWindow.WaitMessageId.RestoreLogin);

                            var resLogin = await RestoreLogin(cancelSource.Token);
                            
                            if (!resLogin.resExt.IsOk)
                                return new ResultExport(resLogin.resExt);

                            if (UserInfo.IsLogin)
                            {
                                // While logged in, a later online event checks the login again; if
                                // re-login fails, the publish is cancelled.
                                THIS.appShare.eventOnOnline += async online =>
                                {
                                    var isReLoginSucceeded = await SharedGui.Scheduler.Helpers.ViewerHelper.EnsureUserLoggedInAsync(string.IsNullOrEmpty(online?.email));

                                    if (isReLoginSucceeded)
                                        return;

                                    if (!cancelSource.IsCancellationRequested)
                                        cancelSource.Cancel();
                                };
                                state = State.PublishSettings;
                            }
                            else
                            {
                                if (!UserInfo.IsLoginTemporaty)
                                {
                                    // When the user is not logged in and the login is not
                                    // temporary, a login is required; if it succeeds and the
                                    // connections check passes, state stays RestoreLogin and the
                                    // loop runs the login step again.
                                    var isMustBeLogin = await SharedGui.Scheduler.Helpers.ViewerHelper.EnsureUserLoggedInAsync(false);
                                    if (isMustBeLogin)
                                    {
                                        var result = cacheClientWorker.CheckConnections();
                                        if (!result.IsOk)
                                        {
                                            Log.Write(result.info);
                                            ModalDialog.ShowError(title, result.info);
                                            state = State.End;
                                        }
                                    }
                                    else
                                    {
                                        Log.Write("User is not authorized");
                                        state = State.End;
                                    }
                                }
                                else
                                {
                                    // With a temporary login the viewer is launched on an empty
                                    // project reference and the publish ends as UserCancel.
                                    await THIS.launchViewerAsync(cancelSource.Token, new ProjectReference(String.Empty), null);
                                    return new ResultExport(App.ResultExt.UserCancel);
                                }
                            }

                            break;

                        case State.PublishSettings:
                            // Point-cloud mode holds only for ImportOBJ CADs whose active document
                            // has a point-cloud extension.
                            var isPointCloud = appCad.config.type == AppType.ImportOBJ && 
                                               ralveto.Utils.PointCloud.IsPointCloudExt(System.IO.Path.GetExtension(appCad.documentActive));

                            await ShowPublishTasks(cacheClientWorker, isPointCloud, cancelSource.Token);

                            // A cancel raised during the publish tasks dialog returns UserCancel;
                            // otherwise the loop ends.
                            if (cancelSource.Token.IsCancellationRequested)
                            {
                                state = State.End;
                                return new ResultExport(App.ResultExt.UserCancel);
                            }

                            state = State.End;
                            break;

                        default:
                            Log.Write($"Exec{exportType}: unsupported state: {state}");
                            break;
                    }
                }

                // Reached when the loop ends without an early return, for example after the
                // publish tasks or a failed connection check.
                return new ResultExport();
            }
        }
        #endregion

        #endregion
    }
}
