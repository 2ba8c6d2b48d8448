using amazon.lib;
using DorviLin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using vim;
using vim.Rpc;

namespace BribeRo
{
    public partial class AppShareGUIMaster 
    {
        internal partial class ExportRegularOrNight : PublishPrototype
        {
            private State state;

            internal ralveto.ProjectReference projectReference;
            private ralveto.db.ProjectLink dbProjectLinkRec;
            private ralveto.ProgressAsyncInterface lockDBProgress;
            internal ralveto.Project project;
            private ralveto.Project.Cad cadScene;
            private vim.MoveImportToViewerArgs moveImportToViewerArgs;
            
            private bool export_only_selected;

            private PositioningType? _selectedPositioningType;
            private string _selectedPositioningName;

            private readonly vim.HostApp.Id _hostAppId = HostApp.Id.Revit;
            
            private ResultExportProcess ExportResult;
            
            private CadMergeData _cadMergeData;
            private CadMergeData _ModelHierarchyData;
            private PersistentExportOptions _persistentOptions;

            internal ExportRegularOrNight(AppShareGUIMaster THIS, AppCadMirrorClient appCad) : base(THIS, appCad)
            {
                _hostAppId = Converters.HostAppId(appCad.config.type);
            }

            /// <summary>
            /// Unlike the markers export, this version checks IsDisposed, so calling it twice does
            /// not dispose or delete the branch again.
            /// </summary>
            public override void freeResources(bool keepBranch)
            {
                dbProjectLinkRec = null;
                if (project?.IsDisposed == false)
                {
                    if (!keepBranch)
                        this.THIS.doDeleteBranch(project);
                    project.Dispose();
                }
                cadScene = null;
                if (lockDBProgress != null)
                {
                    lockDBProgress.CancelRequest();
                    lockDBProgress = null;
                }

                // Merge data, persistent options and import args are cleared so a new project
                // selection rebuilds them.
                _cadMergeData = null;
                _persistentOptions = null;
                moveImportToViewerArgs = null;
            }

            /// <summary>
            /// Runs only in debug builds; it stops after the first CAD that has a hierarchy.
            /// </summary>
            [Conditional("DEBUG")]
            private void DbgLaunchEditor5()
            {
                project.Prj4_selectViewerRevision();
                List<ralveto.Project.Cad> cads = project.Prj4_GetCads();
                if (cads == null || cads.Count == 0)
                    return;
                foreach (var cad in cads)
                {
                    if (cad.link != null && cad.link.HasHierarchy)
                    {
                        Process process = null;
                        cad.link.traverseNodes(
                            node =>
                            {
                                string ext_uuid = node.ExternalUuid;
                                var part = project.Prj5_GetCadPart(ext_uuid);
                                if (part == null || process != null)
                                    return false;
                                var fullPath = part.scene_definition.FullLocalPathByIndex(0, null);
                                return false;
                            }
                        );
                        return;
                    }
                }
            }

            /// <summary>
            /// Checks versions, brings the CAD scene up to date, then sends rpcExport; answer is
            /// called once with the result, and on success the export params are not passed.
            /// </summary>
            private void requestExport(DorviLin.RPC.ProgressAsync progress, bool only_selected,  bool isSaveChanges, Action<App.ResultExt, ExportParams> answer)
            {
                ExportParams exportParams = moveImportToViewerArgs.import_local.export_params;
                int pointCloudType = -1;
                if (appCad.config.type == AppType.ImportOBJ)
                {
                    string ext = Path.GetExtension(moveImportToViewerArgs.import_local.cad_file_path);
                    // The extension from GetExtension carries its leading dot, so this compare
                    // with "obj" never matches and the point cloud type is always looked up.
                    if (!string.Equals(ext, "obj", StringComparison.OrdinalIgnoreCase))
                        pointCloudType = ralveto.Utils.PointCloud.GetType(ext);
                }

                ExportStatisticsReporter exportStatistics = new ExportStatisticsReporter(appCad.config.custom_id, appCad.config.type, exportParams, pointCloudType, false);

                void reply(RPC.Result rpcRes, ResultInfo resInfo)
                {
                    answer(new App.ResultExt() { rpcRes = rpcRes, resInfo = resInfo }, exportParams);
                }

                // Проверка прав и актуальности версий
                ResultInfo r = CheckVersion4Project(project);
                if (!r.IsOk)
                {
                    Log.Write("Export error: {0}", r);
                    // A zero RPC result together with a failed ResultInfo reports the version
                    // error to the caller.
                    reply(0, r);
                    return;
                }

                cadScene.UpdateCadPath(moveImportToViewerArgs.import_local.cad_file_path);
                cadScene.UpdateModelNameAndHostAppId(moveImportToViewerArgs.import_local.model_name, moveImportToViewerArgs.import_local.cad_host_app_id);
                vimexp.DefaultExportParams.Fix((HostApp.Id)moveImportToViewerArgs.import_local.cad_host_app_id, exportParams);
                // A forced export that ignores skipped links drops the stored per-model data, so
                // links are not filtered by earlier settings.
                if (exportParams.force_export_ignore_skip_link)
                {
                    if (_cadMergeData != null)
                        _cadMergeData.modelPersistentData = null;
                }

                var args = new ExportArgs()
                {
                    project_folder_name = project.GetProjectReference().FolderName,
                    project_revision_id = project.currentProjectRev.id,
                    document_cad_id = cadScene.id,
                    export_params = exportParams,
                    bucket_name = project.GetProjectReference().BucketName,
                    only_selected = only_selected,
                    save_changes = isSaveChanges,
                    scene_merge_params = _cadMergeData,
                };
                Log.Write("RequestExport.Stage: doExport");
                logExportArgs(project, args, moveImportToViewerArgs.import_local.cad_file_path);
                appCad.rpc.task("rpcExport", ExportArgs.SerializeToBytes(args), (res, data) =>
                {
                    answer(new App.ResultExt() { rpcRes = res }, null);
                }, progress);
            }

            private Task<ResultExportProcess> ExportAsync(CancellationToken cancellationToken, DorviLin.RPC.ProgressAsync progress, bool only_selected, bool isSaveChanges)
            {
                var tcs = new TaskCompletionSource<ResultExportProcess>();
                // Cancelling completes the task with UserCancel; TrySetResult lets whichever comes
                // first, the cancel or the RPC answer, win without an exception.
                cancellationToken.Register(() => tcs.TrySetResult(new ResultExportProcess() { resExt = App.ResultExt.UserCancel }));
                requestExport(progress, only_selected, isSaveChanges, (resExt, exportParams) => tcs.TrySetResult(new ResultExportProcess() { resExt = resExt, exportParams = exportParams }));
                return tcs.Task;
            }
            /// <summary>
            /// Builds default export params on first use, applies the chosen positioning, the
            /// access rights and the CAD transform, then persistent options.
            /// </summary>
            private void InitExportParams(in exportAccessRights access)
            {
                ExportParams ep;
                using (new ralveto.Utils.LogStopwatch("initExportParams", null, true))
                {
                    ep = moveImportToViewerArgs.import_local.export_params;
                    if (ep == null)
                    {
                        ep = vimexp.DefaultExportParams.Create(_hostAppId, project, cadScene.external_uuid);
                        if (_selectedPositioningType.HasValue)
                        {
                            Log.Write($"Try set positioning to '{_selectedPositioningType.Value.ToString()}'");
                            ep.positioning_type = _selectedPositioningType.Value;
                            ep.positioning_name = _selectedPositioningName;
                        }
                        moveImportToViewerArgs.import_local.export_params = ep;
                    }

                    UpdateExportParamsFromAccess(ep, access);

                    ralveto.Project.Cad.TransformData transformData = default;
                    if (cadScene.TryGetTransformData(out transformData))
                        transformData.ToExportParams(ep);

                    // Options held by this export win over those already on the params; the
                    // project's stored options are used only when the params have none.
                    if (_persistentOptions != null)
                        ep.persistent_options = _persistentOptions;
                    else ep.persistent_options ??= this.project.Prj5_GetPersistentExportOptions(cadScene.external_uuid);

                    ep.persistent_options.Apply(project);
                }
            }

#pragma warning restore S3776
#if false // written for another host's file description (MsgArgCadFileDesc, JBException codes, clash-code licences); the export options are asked in share2.cs
            /// <summary>
            /// Asks the CAD host for its file description and deals with its read result;
            /// initParams false skips reapplying params on the recursive retries.
            /// </summary>
            private async Task<ResultExportOptions> ExportOptionsAsync(CancellationToken cancellationToken, bool initParams = true)
            {
                ExportParams exportParams;
                using (new ralveto.Utils.LogStopwatch("initExportParams", null, true))
                {
                    exportParams = moveImportToViewerArgs.import_local.export_params;
                    if(exportParams == null)
                    {
                        exportParams = vimexp.DefaultExportParams.Create(_hostAppId, project, cadScene.external_uuid);                        
                        if (_selectedPositioningType.HasValue)
                        {
                            Log.Write($"Try set positioning to '{_selectedPositioningType.Value.ToString()}'");
                            exportParams.positioning_type = _selectedPositioningType.Value;
                            exportParams.positioning_name = _selectedPositioningName;
                        }                        
                        moveImportToViewerArgs.import_local.export_params = exportParams;
                    }

                    if (initParams)
                        await reapply_params();
                }

                amazon.lib.Log.Write("RequestExport.Stage: requestExportOptions");
                App.THIS.markersWindow.IsEnabled = false;
                App.THIS.markersWindow.show_wait(() => { }, MarkersWindow.WaitMessageId.GetViewes);
                var res = await appCad.rpc.request_value("rpcRequestGetFileDesc", null);
                var rpcResult = res.rpcResult;
                var strResult = res.strResult;
                var cadFileDescr = new MsgArgCadFileDesc(res.valResult);


                string cadPath = moveImportToViewerArgs.import_local.cad_file_path;
                if (cadPath == null)
                {
                    amazon.lib.Log.Write("requestExportOptions, cadPath == null");
                    return new ResultExportOptions(0, AppSynchro.ResultCD.Create("InternalError", (int)JBException.EC.WRONG_PARAMS));
                }
                AppType appType = DorviLin.App.appTypeByCadFile(cadPath);
                ModelInfo modelInfo = (appCad.config.type == AppType.Model) ? ((MsgArgModelFileDesc)cadFileDescr).modelInfo : null;

                _cadMergeData = modelInfo?.cadMergeData;

                // Every branch returns or breaks to a return, so the loop body runs only once.
                while (true)
                {
                    Log.Write("Stage: READ_SELECTED         (int)cadFileDescr.readSelectedRes {0}", (int)cadFileDescr.readSelectedRes);

                    amazon.lib.pro.w32.ResultInfo<OfficeOpenXml.ExcelPackage> excel;
                    switch (cadFileDescr.readSelectedRes)
                    {
                        case JBException.EC.ERROR_SECTION_ONLY_VIEW:
                            doSectionOnlyMsg();
                            // After the section-only message, the options are asked for again
                            // without reapplying params.
                            return await ExportOptionsAsync(cancellationToken, false);

                        case JBException.EC.ERROR_IS_REVIT_SPECIFIC:
                        case JBException.EC.ERROR_IS_REVIT_INDENT_SPECIFIC:
                            doSuggestReExportNoRevit();
                            return await ExportOptionsAsync(cancellationToken, false);

                        case JBException.EC.WARNING_SKIP_MODEL_LINKS:
                            // Skipped links are kept as persistent data on the scene, and the
                            // export then goes on.
                            cadScene.attached_persistent_data = exportParams.SkipLinksPersistentData;
                            break;

                        case JBException.EC.ERROR_CLASH_CODES:
                            excel = await doSuggestReExportClashCodes();
                            if (!excel.IsOk)
                                return new ResultExportOptions(rpcResult, excel.GetOperResult);

                            // An empty license name is replaced by "owner" before the dialog and
                            // the sheet lookup.
                            if (string.IsNullOrWhiteSpace(click.license.name))
                                click.license.name = "owner";
                            using (var dlg = new SelectClashCodeLicenseForm())
                                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                                    return new ResultExportOptions(rpcResult);

                            var select_result = DorviLin.ReadXlsx.clashCodesFile_FindId(excel.result, click.license.name);
                            if (!select_result.IsOk)
                            {
                                err(select_result.GetOperResult);
                                return new ResultExportOptions(rpcResult);
                            }

                            exportParams.clash_code_license_file_id = DorviLin.ReadXlsx.clashCodesFile_CurrentK;
                            exportParams.clash_code_license_value = click.license.name;
                            doSuggestReExportClashCodes_traceOk(click.license.name);
                            amazon.lib.Log.Write("{0}.Stage: SKIP_CLASH_CODES", appType);
                            break;

                        case JBException.EC.OK:
                        case JBException.EC.FILE_NAME_MISMATCH:
                        case JBException.EC.YES:
                        case JBException.EC.ENGAGEMENT_STATS_ALLREADY_SENT:
                            break;

                        case JBException.EC.NO:
                        default:
                            return new ResultExportOptions(rpcResult, strResult);
                    }

                    Log.Write("rm_cmd.Stage: answer(GetViews)");
                    App.THIS.markersWindow.IsEnabled = true;
                    // Only this path enables the markers window again; the early error returns
                    // leave it disabled.
                    return new ResultExportOptions(MsgArgCloseTask.ResultClose.OK, exportParams, cadFileDescr, modelInfo);
                }
            }
#endif

            /// <summary>
            /// Calls answer with (true, false) unless a 3D export has a selection in the host, in
            /// which case the user picks in a selection dialog; RPC failures and parse errors also
            /// fall back to (true, false).
            /// </summary>
            private void checkExportOnlySelected(ExportParams exportParams, Action<bool, bool> answer)
            {
                if (!exportParams.model3d)
                    answer(true, false);
                else
                    appCad.rpc.request("rpcRequestIsSelected", null, (res, data) =>
                    {
                        // The callback is moved to the main thread before any UI is shown.
                        vim.MainThreadActions.Add(() =>
                        {
                            if (res == default(RPC.Result) && data != null)
                            {
                                try
                                {
                                    MsgArg msg = MsgArg.Deserialize(data);
                                    if (msg.asBool.val)
                                        App.THIS.markersWindow.show_selection(answer);
                                    else
                                        answer(true, false);
                                }
                                catch (Exception ex)
                                {
                                    amazon.lib.Log.WriteException("rpcRequestIsSelected callback", ex);
                                    answer(true, false);
                                }
                            }
                            else
                                answer(true, false);
                        });
                    });
            }
#pragma warning restore S3776
#if false // written for another host's file description (MsgArgCadFileDesc, JBException codes); the night options are asked in share2.cs
            /// <summary>
            /// Night export asks nothing of the user: the params are built up front, and only OK, a
            /// name mismatch or stats already sent count as success.
            /// </summary>
            private void requestNightExport(NightExportAnswerDelegate answer)
            {
                exportAccessRights access;
                GetExportAccessRights(_hostAppId, project, cadScene, out access);
                InitExportParams(in access);

                amazon.lib.Log.Write("RequestExport.Stage: requestNightExportOptions");
                App.THIS.markersWindow.IsEnabled = false;
                App.THIS.markersWindow.show_wait(() => { }, MarkersWindow.WaitMessageId.GetViewes, false);
                appCad.rpc.request("rpcRequestGetFileDesc", null,
                    (rpcResult, data) =>
                    {
                        if (rpcResult != default(RPC.Result) || data == null)
                        {
                            answer(false, false);
                            return;
                        }
                        var cadFileDescr = new MsgArgCadFileDesc(data);
                        string cadPath = moveImportToViewerArgs.import_local.cad_file_path;
                        AppType appType = DorviLin.App.appTypeByCadFile(cadPath);
                        ModelInfo modelInfo = (appCad.config.type == AppType.Model) ? ((MsgArgModelFileDesc)cadFileDescr).modelInfo : null;

                        ExportParams exportParams = moveImportToViewerArgs.import_local.export_params;
                        _cadMergeData = modelInfo?.cadMergeData;

                        switch (cadFileDescr.readSelectedRes)
                        {
                            case JBException.EC.OK:
                            case JBException.EC.FILE_NAME_MISMATCH:
                            case JBException.EC.ENGAGEMENT_STATS_ALLREADY_SENT:
                                answer(true, false);
                                break;

                            default:
                                answer(false, false);
                                break;
                        }
                    }
                );
            }
#endif
            private Task<ResultNightExport> NightExportAsync(CancellationToken cancellationToken)
            {
                var tcs = new TaskCompletionSource<ResultNightExport>();
                // Same pattern as ExportAsync: a cancel and the host's answer race, and the first
                // result wins.
                cancellationToken.Register(() => tcs.TrySetResult(new ResultNightExport() { resExt = App.ResultExt.UserCancel }));

                requestNightExport((close, relink) => tcs.TrySetResult(new ResultNightExport() { ok = close, relink = relink }));
                return tcs.Task;
            }
        }
    }
}
