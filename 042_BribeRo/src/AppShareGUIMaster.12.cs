using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using vim;
using vim.AppOp;

namespace BribeRo
{
    public partial class AppShareGUIMaster : DorviLin.AppMasterClient, vim.Rpc.IDirectImportSupporter, vim.ViewerRpc.IAsyncImportSupporter
    {
#if false // the compiler's closure class of updateProject (AppShareGUIMaster.11.cs builds those lambdas: the project update and head-scene callbacks) and of a clash import the tree does not hold; nothing creates it
        private sealed partial class UpdateProjectState
        {
            internal void OnProjectUpdated()
            {           
                aae.aac.zy.projectReference.LocalStoragePath = prjRef.LocalStoragePath;
                if (!resInfoSync.IsOkOrNoChanges)
                {
                    if (resInfoSync.res == Result.ProjectDeleted)
                    {
                        // A deleted project gets a user-facing message in place of the original
                        // info before it is reported.
                        resInfoSync.user_info = PellaTia.Resources.SchedulerErrorProjectIsDeleted;
                    }
                    Log.Write($"BribeRo: UpdateProject error {resInfoSync}");
                    // The RPC result is Ok even on failure. The error travels in resInfoSync, so
                    // callers must check the ResultInfo and not the RPC status.
                    aae.aac.zy.answer.Invoke(DorviLin.RPC.Result.Ok, resInfoSync, aae.aac.lockProgress, null);
                    return;
                }
                // The version check uses string ordering, not numeric ordering. Versions at or
                // above ClassVersion take the revision path, and all others are reported as
                // unsupported.
                if (string.Compare(aae.project.Params.version, ralveto.ProjectParams.ClassVersion) >= 0)
                {
                    aae.project.SelectRevisonByNumber(-1, true);
                    // When no scene exists there is nothing to download, so the flow goes straight
                    // on with the project as it is.
                    if (!aae.project.IsExistScene())
                    {
                        aae.aac.zy.zq(aae.aac.lockProgress, aae.project);
                        return;
                    }
                    // The cancel listener follows the lock progress while the download runs, and
                    // is detached again in OnHeadSceneReceived.
                    cancelListener.SetParent(aae.aac.lockProgress);
                    // The delegate is cached in aaf the first time, so every later request passes
                    // the same delegate instance instead of creating a new one.
                    RevisionControl.RequestHeadScene(aae.project, aaf ?? (aaf = OnHeadSceneReceived), cancelListener);
                    return;
                }
                ResultInfo resInfo = new(Result.UnsupportedProjectVersion, "Not supported project version: " + aae.project.Params.version);
                Log.Write($"BribeRo: UpdateProject error {resInfo}");
                aae.aac.zy.answer.Invoke(DorviLin.RPC.Result.Ok, resInfo, aae.aac.lockProgress, null);
            }
            internal void OnHeadSceneReceived(ResultInfo resInfoDownload)
            {
                // The listener is detached first, so a later cancel of the progress no longer
                // reaches a finished download.
                cancelListener.SetParent(null);
                if (resInfoDownload.IsOk)
                {
                    aae.aac.zy.zq(aae.aac.lockProgress, aae.project);
                    return;
                }
                Log.Write($"BribeRo: RequestHeadScene error {resInfoDownload}");
                aae.aac.zy.answer.Invoke(DorviLin.RPC.Result.Ok, resInfoDownload, aae.aac.lockProgress, null);
            }
        }
        private sealed class UserConfirmState
        {
            public TaskCompletionSource<App.ResultExt> tcs;
            internal void OnUserAnswer(bool res)
            {
                // A false answer completes the task as a user cancel. TrySetResult ignores any
                // answer after the first.
                tcs.TrySetResult(!res ? new(ResultInfo.UserCancel) : new App.ResultExt());
            }
        }
        private sealed class ClashImportState
        {
            public CancellationTokenSource cancelLinked;
            public LinkedList<SMarkerOperation> saved_log;
            public ralveto.Project project;
            public DorviLin.AppViewerMirrorClient viewer;
            public SyncClashesOptions syncClashesOptions;
            public SyncClashesPresets syncClashesPresets;
            internal void CancelImport()
            {
                cancelLinked.Cancel();
            }
            internal ResultInfo SaveClashesToMarkers()
            {
                // An empty log returns Ok without opening the markers project or recording a
                // statistic.
                if (saved_log.Count > 0)
                {
                    Dictionary<string, string> dict = new Dictionary<string, string>
                    {
                        { "count", $"{saved_log.Count}" }
                    };
                    Statistic.Add(StatActionType.AddedClash, 0, dict);

                    ResultInfo resInfo = Marker.api.OpenProject(new MarkerAPI.OpenProjectArgs { project = project });
                    if (!resInfo.IsOk)
                    {
                        ResultInfo errRes = new(resInfo.res, "Can't open markers project");
                        DorviLin.SLog.Write(errRes.ToString());
                        return errRes;
                    }
                    // Operations are added only while the markers project is open, between
                    // OpenProject and CloseProject.
                    Marker.api.addImportClashOps(saved_log);
                    Marker.api.CloseProject();
                    return ResultInfo.Ok;
                }
                else
                    return ResultInfo.Ok;
            }
            internal async Task<(DorviLin.RPC.Result, ResultInfo)> SendClashesToViewerAsync(
                vim.AppOp.Context ctx,
                DorviLin.IViewerClashes viewerRpcClient
            )
            {
                // The count is read once, and the batching below walks the linked list by node up
                // to that count.
                var nn = saved_log.Count;
                int i = 0;
                var n = saved_log.First;
                {
                    if (nn > 0)
                    {
                        Dictionary<string, string> dict = new Dictionary<string, string>
                        {
                            { "count", $"{nn}" }
                        };
                        Statistic.Add(StatActionType.AddedClash, 0, dict);

                    }
                }
                while (i < nn)
                {
                    SMarkerOperations ops = new()
                    {
                        operations = []
                    };
                    // Operations go to the viewer in batches of at most 32. With 70 queued
                    // operations this makes three calls of 32, 32 and 6.
                    for (int j = 0; j < 32 && i < nn; ++j)
                    {
                        ops.operations.Add(n.Value);
                        ++i;
                        n = n.Next;
                    }
                    var res = await viewerRpcClient.ImportClashesAsync(viewer, viewer, ctx, ops);
                    // The loop stops at the first batch that fails at the RPC or result level.
                    // Batches sent before it are not rolled back, so the viewer may already hold
                    // part of the import.
                    if (res.Item1 != DorviLin.RPC.Result.Ok || !res.Item2.IsOk)
                        return res;
                }
                return (DorviLin.RPC.Result.Ok, ResultInfo.Ok);
            }
            internal SceneDescContent GetChangedSceneDesc()
            {
                ralveto.Project.SceneDesc scene = project.Prj4_GetSceneDesc();
                if (scene != null)
                {
                    SyncClashesOptions default_sync = new SyncClashesOptions();
                    default_sync.SetDefault(true);
                    // Options equal to the defaults are turned into null, so defaults are stored
                    // as null. The comparisons below then check the scene's stored values against
                    // null.
                    if (SyncClashesOptions.IsEquals(syncClashesOptions, default_sync, true))
                        syncClashesOptions = null;
                    // The scene data is rewritten and returned only when the current or previous
                    // options differ, or the presets changed. A null return means there is nothing
                    // to save.
                    if (
                        !SyncClashesOptions.IsEquals(
                            scene.Data.prev_sync_clashes_options,
                            syncClashesOptions,
                            true
                        )
                        || !SyncClashesOptions.IsEquals(
                            scene.Data.sync_clashes_options,
                            syncClashesOptions,
                            true
                        )
                        || syncClashesPresets.Changed
                    )
                    {
                        // The current and previous options are both set to the same value, so the
                        // next call with unchanged settings returns null.
                        scene.Data.sync_clashes_options = syncClashesOptions;
                        scene.Data.prev_sync_clashes_options = syncClashesOptions;
                        scene.Data.sync_clashes_presets = syncClashesPresets;
                        return scene.Data;
                    }
                    return null;
                }
                else
                {
                    // With no scene yet, a descriptor is built only for non-default options or
                    // changed presets. Otherwise null is returned and no scene description is
                    // created.
                    SyncClashesOptions default_sync = new SyncClashesOptions();
                    default_sync.SetDefault(true);
                    if (
                        !SyncClashesOptions.IsEquals(syncClashesOptions, default_sync, true)
                        || syncClashesPresets.Changed
                    )
                    {
                        return new SceneDescContent
                        {
                            apply_project_location = true,
                            sync_clashes_options = syncClashesOptions,
                            prev_sync_clashes_options = syncClashesOptions,
                            sync_clashes_presets = syncClashesPresets
                        };
                    }
                    return null;
                }
            }
        }
#endif

        public async Task<vim.Rpc.Response> MultiImportAsync(vim.ViewerRpc.MultiImportRequest request)
        {
            MultipleImportHandler handler = new MultipleImportHandler(this, request.Paths, new ralveto.ProjectReference(request.Project.bucketName, request.Project.filePath, null));
            vim.Rpc.Response response;
            try
            {
                response = await handler.Exec();
            }
            catch (Exception ex)
            {
                Log.WriteException("MultiImport", ex);
                response = new vim.Rpc.Response
                {
                    Status = vim.Rpc.ResultStatus.Error,
                    Message = "Exception encountered during import of multiple files"
                };
            }
            if (response.Status == vim.Rpc.ResultStatus.Error)
            {
                string filePath = handler.CurrentFilePath;
                // When a current file is known, the message names it, and the error window is told
                // it is file-specific.
                string message = string.IsNullOrEmpty(filePath) ? ("MultiImport ended with failure: " + response.Message) : ("Failed to process " + filePath + ": " + response.Message);
                Log.Warning(message);
                // Execution moves to the UI thread before touching markersWindow.
                await AsyncUtil.SynchronizationContextUI;
                App.THIS.markersWindow?.show_error(message, !string.IsNullOrEmpty(filePath));
            }
            else
            {
                Log.Write("MultiImport ended without failures");
            }
            // Resources are kept when a relogin is needed or when the global config asks to keep
            // the branch on failure. Otherwise they are released.
            bool keep = response.Status == vim.Rpc.ResultStatus.Relogin || ralveto.Utils.GlobalConfig.IsKeepBranchOnFail();
            handler.freeResources(keep);
            // The window closes only when it exists and is not showing an error, so an error stays
            // visible to the user.
            if (App.THIS.markersWindow?.error_show == false)
            {
                await AsyncUtil.SynchronizationContextUI;
                App.THIS.markersWindow.close();
                App.THIS.markersWindow = null;
            }
            // A fresh response is returned that carries only the status and the message.
            return new vim.Rpc.Response
            {
                Status = response.Status,
                Message = response.Message
            };
        }

        public async Task<vim.Rpc.Response> MultiSchedulingAsync(vim.ViewerRpc.MultiSchedulingRequest request)
        {
            ralveto.ProjectReference prjRef = new ralveto.ProjectReference(request.Project.bucketName, request.Project.filePath, null);
            MultipleScheduleHandler handler = new MultipleScheduleHandler(this, request.PathsToExternalUuid, prjRef);
            vim.Rpc.Response response;
            try
            {
                response = await handler.Exec();
            }
            catch (Exception ex)
            {
                Log.Warning($"Exception: {ex}");
                response = new vim.Rpc.Response
                {
                    Status = vim.Rpc.ResultStatus.Error,
                    Message = "Exception encountered during import of multiple files"
                };
            }
            finally
            {
                // ForceStop runs on success and on exception alike, and always before
                // freeResources below.
                handler.ForceStop();
            }
            if (response.Status == vim.Rpc.ResultStatus.Error)
            {
                string message = "MultiScheduling ended with failure: " + response.Message;
                Log.Warning(message);
                await AsyncUtil.SynchronizationContextUI;
                // Scheduling errors are never tied to a single file, so false is passed here.
                App.THIS.markersWindow?.show_error(message, false);
            }
            else
            {
                Log.Write("MultiScheduling ended without failures");
            }
            bool keep = response.Status == vim.Rpc.ResultStatus.Relogin || ralveto.Utils.GlobalConfig.IsKeepBranchOnFail();
            handler.freeResources(keep);
            if (App.THIS.markersWindow?.error_show == false)
            {
                await AsyncUtil.SynchronizationContextUI;
                App.THIS.markersWindow.close();
                App.THIS.markersWindow = null;
            }
            return new vim.Rpc.Response
            {
                Status = response.Status,
                Message = response.Message
            };
        }

        private async void ExcelExportAppendData(byte[] data, Action<byte[]> answer)
        {
            // All three export handlers switch to the UI thread before reading or writing
            // Exporter, so start, append and finalize run on one thread.
            await AsyncUtil.SynchronizationContextUI;
            Evvirel.Clashes.AppendDataToExportArgs args = Evvirel.Clashes.AppendDataToExportArgs.Deserialize(data);
            // Appending before a start answers with an error response and leaves Exporter unset.
            if (Exporter == null)
            {
                Evvirel.Clashes.ExportProtocolResponse failResponse = new Evvirel.Clashes.ExportProtocolResponse()
                {
                    Status = Evvirel.Clashes.ExportProtocolStatus.Error,
                    ErrorMessage = "Clashes export to Excel has not been started yet"
                };
                answer.Invoke(Evvirel.Clashes.ExportProtocolResponse.SerializeToBytes(failResponse));
                return;
            }
            var response = Evvirel.Clashes.ExportProtocolResponse.SerializeToBytes(Exporter.AppendData(args));
            answer.Invoke(response);
        }

        private async void ExcelExportFinalize(Action<byte[]> answer)
        {
            await AsyncUtil.SynchronizationContextUI;
            if (Exporter == null)
            {
                // Finalizing without a started export answers AlreadyDone, so a repeated finalize
                // is reported as already finished.
                var response = amazon.lib.SimpleResponse.SerializeToBytes(new amazon.lib.SimpleResponse()
                {
                    Result = Result.AlreadyDone,
                    ErrorMessage = "Clashes export to Excel has not been started yet"
                });
                answer.Invoke(response);
                return;
            }
            var res = Exporter.FinalizeExport(default(amazon.lib.Void));
            // Clearing Exporter after finalizing allows a new export to be started.
            Exporter = null;
            var response2 = amazon.lib.SimpleResponse.SerializeToBytes(res);
            answer.Invoke(response2);
        }

        private async void ExcelExportStart(byte[] data, Action<byte[]> answer)
        {
            await AsyncUtil.SynchronizationContextUI;
            Evvirel.Clashes.StartArgs args = Evvirel.Clashes.StartArgs.Deserialize(data);
            // Only one export can run at a time. A second start is refused and the running export
            // is left as it is.
            if (Exporter != null)
            {
                Evvirel.Clashes.ExportProtocolResponse failResponse = new Evvirel.Clashes.ExportProtocolResponse()
                {
                    Status = Evvirel.Clashes.ExportProtocolStatus.Error,
                    ErrorMessage = "Clashes export to Excel has been already started"
                };
                answer.Invoke(Evvirel.Clashes.ExportProtocolResponse.SerializeToBytes(failResponse));
                return;
            }
            Exporter = new ExcelExporter();
            var response = Evvirel.Clashes.ExportProtocolResponse.SerializeToBytes(Exporter.StartToExcel(args));
            answer.Invoke(response);
        }
    }
}
