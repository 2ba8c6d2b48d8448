using amazon.lib;
using DorviLin;
using static DorviLin.RPC;
using BribeRo.Tabs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Point = System.Drawing.Point;
using vim;
using vim.Rpc;
using vim.ViewerRpc;
using ralveto;

namespace BribeRo
{
    public partial class AppShareGUIMaster : DorviLin.AppMasterClient, vim.Rpc.IDirectImportSupporter, vim.ViewerRpc.IAsyncImportSupporter
    {
        internal partial class ExportRegularOrNight: PublishPrototype
        {
            private Task<ResultCheckExportOnlySelected> checkExportOnlySelectedAsync(CancellationToken cancellationToken, ExportParams exportParams)
            {
                var tcs = new TaskCompletionSource<ResultCheckExportOnlySelected>();
                
                // If cancellation fires first, the task completes as UserCancel. TrySetResult
                // makes any later answer from the dialog callback a no-op, so whichever side
                // finishes first wins.
                cancellationToken.Register(() =>
                {
                    tcs.TrySetResult(new ResultCheckExportOnlySelected { resExt = App.ResultExt.UserCancel });
                });
                
                checkExportOnlySelected(exportParams, (next, only_selected) =>
                {
                    tcs.TrySetResult(new ResultCheckExportOnlySelected { next = next, only_selected = only_selected });
                });

                return tcs.Task;
            }



            private void checkBeforeExport(ExportParams exportParams, Action<CheckRes, bool> answer)
            {
                // checkFarScene runs first. Any result other than Continue ends the chain before
                // the point-cloud, disk and unsaved-change checks.
                ExportBase.checkFarScene(exportParams, project, cadScene, false, this, (continueExport, saveParams) =>
                {
                    if (continueExport != CheckRes.Continue)
                    {
                        answer(continueExport, saveParams);
                        return;
                    }

                    if (!AppShareGUIMaster.checkPointCloudSupport(appCad, exportParams))
                    {
                        string message_1 = PellaTia.Resources.Warning_PointCloudRecapMissing;
                        string message_2 = PellaTia.Resources.ExportWithoutPointCloud;

                        App.THIS.markersWindow.show_retrycancel(message_1, (res) =>
                        {
                            if (res == MarkersWindow.OutOfMemoryRes.Cancel)
                            {
                                answer(CheckRes.Cancel, false);
                                return;
                            }
                            // Point clouds are switched off for this export. saveParams is passed
                            // on as true so the caller knows exportParams was altered.
                            exportParams.point_cloud = false;
                            checkExportDiskSizeAndUnsavedChanges(exportParams, true, answer);
                        }, message_2);

                        return;
                    }
                    checkExportDiskSizeAndUnsavedChanges(exportParams, false, answer);
                });
            }

            private Task<ResultCheckBeforeExport> checkBeforeExportAsync(CancellationToken cancellationToken, ExportParams exportParams)
            {
                var tcs = new TaskCompletionSource<ResultCheckBeforeExport>();

                // Same race as above: either cancellation or the check chain completes the task
                // first, and the other result is dropped.
                cancellationToken.Register(() =>
                {
                    tcs.TrySetResult(new ResultCheckBeforeExport { resExt = App.ResultExt.UserCancel });
                });

                checkBeforeExport(exportParams, (saveChanges, saveParams) =>
                {
                    tcs.TrySetResult(new ResultCheckBeforeExport { saveChanges = saveChanges, saveParams = saveParams });
                });

                return tcs.Task;
            }


            private void checkExportDiskSizeAndUnsavedChanges(ExportParams exportParams, bool saveParams, Action<CheckRes, bool> answer)
            {
                long diskSpaceSize = GetDiskSpaceForCad(moveImportToViewerArgs.import_local, project, moveImportToViewerArgs.imported_cad_id);
                var resCheckDisk = SystemHealthChecker.CheckDiskSize(project.Name, exportParams, diskSpaceSize);
                if (resCheckDisk != null)
                {
                    App.THIS.markersWindow.show_disk_space(resCheckDisk, (bool continue_export) =>
                    {
                        if (!continue_export)
                        {
                            answer(CheckRes.Cancel, saveParams);
                            return;
                        }

                        // After the user chooses to continue from the disk-space dialog, the whole
                        // check runs again. This repeats until enough space is reported or the
                        // user cancels, so freeing space between attempts is picked up.
                        checkExportDiskSizeAndUnsavedChanges(exportParams, saveParams, answer);
                    });
                    return;
                }

                // The unsaved-linked-changes query runs only when both sheets and sheets from
                // linked documents are exported. In every other case the check ends here with
                // Continue.
                if (!exportParams.sheets || !exportParams.sheets_from_linked_docs)
                {
                    answer(CheckRes.Continue, saveParams);
                    return;
                }

#if UNSAVED_CHANGES_LAYER // no plug-in in this tree answers rpcRequestIsUnsavedChanges; its reply, the score and LogicChecker are not here: the export goes on
                appCad.rpc.request("rpcRequestIsUnsavedChanges", null, (result, unsaved_data) =>
                {
                    RPCRequestIsUnsavedChangesReply unsavedReply = unsaved_data;
                    bool resUnsavedChanges = unsavedReply.has_assoc_changes;

                    // A failed RPC is treated like "no unsaved changes", so export goes on rather
                    // than blocking.
                    if (!resUnsavedChanges || !result.IsOk)
                    {
                        answer(CheckRes.Continue, saveParams);
                        return;
                    }
                    int score = exportParams.CalculateScore(project);
                    ralveto.SystemHealthChecker.AssociativityWarningMessage message = SystemHealthChecker.CheckBeforeSaveChangesForScoreAndShowMarkerWindow(App.THIS.markersWindow, score);
                    // When the score-based check produced a warning, the answer is Warning or
                    // Continue without asking the user. ConfirmSave is never reached on this path.
                    if (message.text != null)
                    {
                        bool doWarning = LogicChecker.checkCombination_canSaveChanges(exportParams, true);
                        CheckRes cres = doWarning ? CheckRes.Warning : CheckRes.Continue;
                        answer(cres, saveParams);
                        return;
                    }

                    string warning_message;
                    string additional_message;
                    if (!LogicChecker.checkCombination_canSaveChanges(exportParams, false, out warning_message, out additional_message))
                    {
                        App.THIS.markersWindow.show_retrycancel(warning_message, (res) =>
                        {
                            if (res == MarkersWindow.OutOfMemoryRes.Cancel)
                            {
                                answer(CheckRes.Cancel, saveParams);
                                return;
                            }

                            answer(CheckRes.Continue, saveParams);
                        }, additional_message);

                        return;
                    }

                    // ConfirmSave is returned only when linked changes exist, no score warning
                    // applies, and the setting combination allows saving.
                    answer(CheckRes.ConfirmSave, saveParams);
                });
#else
                answer(CheckRes.Continue, saveParams);
#endif
            }




            private void merge_scenes(Action<bool> merge_answer, CancellationToken ct)
            {
                Log.Write("RequestExport.Stage: requestGetMergeData");
                // The window is re-enabled only just before the merge dialog. On every other path
                // of the callback it stays disabled.
                App.THIS.markersWindow.IsEnabled = false; // needed to prevent mergetab to be autocanceled
                HostApp.Id cadHostAppId = (HostApp.Id)moveImportToViewerArgs.import_local.cad_host_app_id;
                GetMergeData(appCad, (cadMergeData) =>
                {
                    // Merge is abandoned if cancellation was requested or the markers window is
                    // gone while merge data was being fetched.
                    if (ct.IsCancellationRequested || App.THIS.markersWindow == null)
                    {
                        merge_answer(false);
                    }
                    else
                    {
                        // Without a root tree node there is nothing to match. The merge data
                        // prepared when the scene was selected becomes the hierarchy data, and
                        // _cadMergeData is cleared, while the export still continues.
                        if (cadScene.link?.root == null)
                        {
                            Log.Write("Merge scenes: No root VimedTreeNode");
                            _ModelHierarchyData = _cadMergeData;
                            _cadMergeData = null;
                            merge_answer(true);
                            return;
                        }

                        if (cadMergeData == null)
                        {
                            _cadMergeData = null;
                            merge_answer(true);
                        }
                        else
                        {
                            var sceneMerger = ScenesMerger.FindMatches(cadScene, cadMergeData, cadHostAppId);

                            // The merge dialog is shown only when some CAD models have no matching
                            // link. Fully matched scenes copy the models straight through.
                            if (sceneMerger != null && sceneMerger.HasUnmatchedLinks)
                            {
                                Log.Write("Merge scenes: Some cad models are unmatched to evvirel links, showing dialog...");

                                var mergeTabShowArgs = new MergeTab.ShowArgs {
                                    evvirelLinks = sceneMerger.EvvirelLinks,
                                    cadToEvvirelMap = sceneMerger.Cad2EvvirelMap
                                };

                                App.THIS.markersWindow.IsEnabled = true;
                                App.THIS.markersWindow.show_merge(mergeTabShowArgs, (resMergeAccept) =>
                                {
                                    if (!resMergeAccept)
                                    {
                                        merge_answer(false);
                                    }
                                    else
                                    {
                                        // Matches are applied only after the user accepts the
                                        // dialog; a rejection cancels the export.
                                        sceneMerger.Merge();
                                        _cadMergeData.models = cadMergeData.models;
                                        merge_answer(true);
                                    }
                                });
                            }
                            else
                            {
                                _cadMergeData.models = cadMergeData.models;
                                merge_answer(true);
                            }
                        }
                    }
                });
            }


            private Task<CadMergeData> ExportMergeDataAsync(CancellationToken cancellationToken)
            {
                var tcs = new TaskCompletionSource<CadMergeData>();
                
                // Cancellation completes the task with an empty CadMergeData rather than a cancel
                // result, so callers must be ready for an empty merge payload.
                cancellationToken.Register(() =>
                {
                    tcs.TrySetResult(new CadMergeData());
                });
                
                GetMergeData(appCad, mergeData =>
                {
                    tcs.TrySetResult(mergeData);
                });
                return tcs.Task;
            }


            private Task<ResultMergeScenes> MergeScenesAsync(CancellationToken cancellationToken)
            {
                var tcs = new TaskCompletionSource<ResultMergeScenes>();

                // Cancellation completes the task as UserCancel; a later merge_answer is ignored
                // by TrySetResult.
                cancellationToken.Register(() =>
                {
                    tcs.TrySetResult(new ResultMergeScenes { resExt = App.ResultExt.UserCancel });
                });
                
                merge_scenes((result) =>
                {
                    tcs.TrySetResult(new ResultMergeScenes { resExt = result ? new App.ResultExt() : App.ResultExt.UserCancel });
                }, cancellationToken);

                return tcs.Task;
            }


            private void requestSelectScene(DorviLin.AppType cad_app_type, string cad_id, string cad_file_path, string cad_model_name, SelectCadCallback answer)
            {
                ralveto.db.ProjectRev rev = project.GetRevision(ralveto.db.ProjectBranchType.Viewer, project.currentProjectRev.number);
                List<Project.Cad> candidate_cads = project.Prj5_GetCadsExcludeHierarchy(rev);
                // The first editable scene that was already imported from the same file and model
                // is chosen without showing a dialog. Its import location is overwritten with the
                // current CAD id, path and host app.
                if (candidate_cads.Count > 0)
                {
                    int edit_cads_num = 0;
                    foreach (Project.Cad p_cad in candidate_cads)
                    {
                        // Scenes the user may neither edit nor create 2D for are skipped, both for
                        // auto-matching and for the count that decides whether the dialog is
                        // offered.
                        if (project.IsEnableEdit(p_cad) || project.IsEnableCreate2d(p_cad))
                        {
                            edit_cads_num++;
                            if (p_cad.IsLocalImported(cad_file_path, cad_model_name))
                            {
                                moveImportToViewerArgs.imported_cad_id = p_cad.id;
                                moveImportToViewerArgs.import_local = p_cad.import_local;
                                moveImportToViewerArgs.import_local.cad_host_app_id = (int)Converters.HostAppId(cad_app_type);
                                moveImportToViewerArgs.import_local.cad_id = cad_id;
                                moveImportToViewerArgs.import_local.cad_file_path = cad_file_path;
                                moveImportToViewerArgs.import_local.model_name = cad_model_name;
                                answer(ResultInfo.Ok, p_cad, false, false);
                                return;
                            }
                        }
                    }

                    // The scene dialog is offered if there is at least one editable scene or the
                    // user may create a new 3D or 2D scene. Otherwise execution falls through to
                    // the rights check below.
                    if (edit_cads_num > 0 || project.IsEnableCreate3d() || project.IsEnableCreate2d((Project.Cad)null))
                    {
                        SceneTab.ShowArgs sceneTabShowArgs = new SceneTab.ShowArgs {
                            Project = project,
                            CandidateCads = candidate_cads,
                            CadAppType = cad_app_type,
                            CadModelName = cad_model_name
                        };

                        App.THIS.markersWindow.ShowSceneTab(sceneTabShowArgs,
                            (bool next_step, Project.Cad cad, bool relink) =>
                        {
                            // Relink takes priority over the other answers and returns no scene.
                            if (relink)
                            {
                                answer(ResultInfo.Ok, null, true, false);
                                return;
                            }

                            if (next_step)
                            {
                                // A null scene from the dialog means the user asked for a new one.
                                bool newCad = cad == null;

                                amazon.lib.Statistic.Add(newCad ? StatActionType.CadSceneNew : StatActionType.CadSceneOld);


                                ResultInfo res;
                                if (newCad)
                                {
                                    res = TryCreateCadScene(cad_app_type, cad_id, cad_file_path, cad_model_name, out cad);
                                }
                                else
                                {
                                    res = ResultInfo.Ok;
                                    moveImportToViewerArgs.imported_cad_id = cad.id;
                                    // An existing import location is kept as is; one is built only
                                    // when none was set earlier.
                                    if (moveImportToViewerArgs.import_local == null)
                                    {
                                        moveImportToViewerArgs.import_local = new ImportLocalLocation()
                                        {
                                            cad_host_app_id = (int)Converters.HostAppId(cad_app_type),
                                            cad_id = cad_id,
                                            cad_file_path = cad_file_path,
                                            model_name = cad_model_name,
                                            commit = true
                                        };
                                    }
                                }

                                answer(res, cad, false, newCad);
                            }
                            else
                            {
                                // Declining in the dialog answers Ok with no scene, so callers
                                // must treat a null cad as "stop" rather than as an error.
                                answer(ResultInfo.Ok, null, false, false);
                            }
                        });

                        return;
                    }
                }

                // This is reached when there are no candidate scenes, or none usable and no create
                // rights. Without any create right the user can only renew access.
                if (!project.IsEnableCreate3d() && !project.IsEnableCreate2d((Project.Cad)null))
                {
                    string message = string.Format(PellaTia.Resources.Info_ExportNotEnoughRightsAnything, project.Title);
                    App.THIS.markersWindow.show_renew(message, (renew) =>
                    {
                        answer(ResultInfo.Ok, null, renew, false);
                    });
                }
                else
                {
                    // A scene is created directly, without a dialog, because nothing existing can
                    // be picked.
                    amazon.lib.Statistic.Add(StatActionType.CadSceneNew);

                    ResultInfo resCreate = TryCreateCadScene(cad_app_type, cad_id, cad_file_path, cad_model_name, out var cad);

                    if (resCreate.IsOk)
                    {
                        answer(ResultInfo.Ok, cad, false, true);
                    }
                    else
                    {
                        answer(resCreate, null, false, false);
                    }
                }
            }

            private Task<ResultSelectScene> SelectSceneAsync(CancellationToken cancellationToken, DorviLin.AppType cad_app_type, string cad_id, string cad_file_path, string cad_model_name)
            {
                var tcs = new TaskCompletionSource<ResultSelectScene>();
                
                // Cancellation wins over a scene dialog still open. Any later answer is dropped,
                // and so is the persistent-data loading done inside it.
                cancellationToken.Register(() =>
                {
                    tcs.TrySetResult(new ResultSelectScene { resExt = App.ResultExt.UserCancel });
                });

                requestSelectScene(cad_app_type, cad_id, cad_file_path, cad_model_name, 
                    (ResultInfo result, Project.Cad cad, bool relink, bool newCad) =>
                {
                    if (cad != null)
                    {
                        Log.Write($"  cad '{cad.GetModelName()}' selected");
                    }

                    // Persistent model data is loaded only for scenes that already existed. New
                    // scenes get default options in createCadScene instead.
                    if (cad != null && !newCad)
                    {
                        cad.LoadSceneHierarchyImportOnly();

                        _cadMergeData = new CadMergeData();
                        
                        (List<ModelPersistentData> modelPersistentData, PersistentExportOptions persistentOptions) = 
                            cad.GetModelsPersistentDataImportOnly(HostApp.IsPluginSupportSkipUnchangedModels(_hostAppId));
                        
                        _cadMergeData.modelPersistentData = modelPersistentData;

                        _persistentOptions = persistentOptions;
                    }

                    tcs.TrySetResult(new ResultSelectScene
                    {
                        resExt = new App.ResultExt(result),
                        cad = cad,
                        relink = relink,
                        newCad = newCad
                    });
                });

                return tcs.Task;
            }


            

            private Project.Cad createCadScene(DorviLin.AppType cad_app_type, string cad_id, string cad_file_path, string model_name)
            {
                string cad_file_name = Path.GetFileName(cad_file_path);
                // Only file names are stored for the new scene; directories are stripped from both
                // the CAD path and the model name.
                var newCad = project.Prj4_AddCad(new List<string> { cad_file_name }, Path.GetFileName(model_name));
                // A null scene from Prj4_AddCad leaves moveImportToViewerArgs and
                // _persistentOptions untouched.
                if (newCad == null)
                {
                    return null;
                }

                var ImportLocalLocation = newCad.importLocalCreate((int)Converters.HostAppId(cad_app_type), cad_id, cad_file_path, model_name);
                moveImportToViewerArgs.imported_cad_id = newCad.id;
                moveImportToViewerArgs.import_local = ImportLocalLocation;
                _persistentOptions = PersistentExportOptions.CreateDefault(project);

                return newCad;
            }
            private ResultInfo TryCreateCadScene(DorviLin.AppType cad_app_type, string cad_id, string cad_file_path, string model_name, out Project.Cad cad)
            {
                cad = createCadScene(cad_app_type, cad_id, cad_file_path, model_name);
                // The null from createCadScene is turned into an InvalidDocument result, so
                // callers see an error instead of a missing scene.
                return cad == null ? new ResultInfo(amazon.lib.Result.DBError, "Can't create cad scene") : ResultInfo.Ok;
            }

            // Update the system idle timer every 30 seconds.
            private void dontWindowsSleep()
            {
                // The callback reschedules itself while the export has not reached State.End.
                // ES_SYSTEM_REQUIRED without ES_CONTINUOUS only resets the idle timer once, so it
                // has to be repeated.
                MainThreadActions.Add(30, () =>
                {
                    if (state != State.End)
                    {
                        SetThreadExecutionState(
                            EXECUTION_STATE.ES_SYSTEM_REQUIRED
                        );
                        dontWindowsSleep();
                    }
                });
            }
        }
    }
}
