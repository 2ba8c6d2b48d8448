// Written for 042 (declared nowhere in the tree), from their callers: the multiple-file import's state machine
// (MultipleImportHandler.Exec: each file is opened by its importer through the hub, exported into its scene and
// moved to the viewer), the night import's CAD/editor launches (ImportTask), the clash sync step of
// ExportMarkersOrClashes, the stop of an export whose CAD went away, and the screenshot a CAD load timeout leaves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using DorviLin;
using ralveto;
using vim;
using vim.AppOp;
using PellaTia;
using BribeRo.Positioning;
using BribeRo.Tabs;
using RpcResult = DorviLin.RPC.Result;

namespace BribeRo
{
    /// <summary>Saves a picture of the primary screen into the log folder (a CAD that hung while loading).</summary>
    internal static class ScreenshotUtil
    {
        public static void MakeScreenshot()
        {
            try
            {
                var bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                var dir = string.IsNullOrEmpty(ralveto.Utils.LogHelper.LogFilePath) ? Path.GetTempPath() : Path.GetDirectoryName(Path.GetFullPath(ralveto.Utils.LogHelper.LogFilePath));
                var path = Path.Combine(dir, $"screenshot_{DateTime.Now:yyyyMMdd_HHmmss}.png");
                using (var bitmap = new System.Drawing.Bitmap(bounds.Width, bounds.Height))
                {
                    using (var g = System.Drawing.Graphics.FromImage(bitmap))
                        g.CopyFromScreen(bounds.Location, System.Drawing.Point.Empty, bounds.Size);
                    bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
                Log.Write("Screenshot: " + path);
            }
            catch (Exception e)
            {
                Log.Write("Screenshot failed: " + e.Message);
            }
        }
    }

    public partial class AppShareGUIMaster
    {
        internal struct ResultDoExportClashes
        {
            public App.ResultExt resExt;
            public int viewer_peerid;
        }

        /// <summary>
        /// Syncs the CAD's clashes into the project in the clashes window (with the options stored in the scene
        /// description), then opens the project in the viewer. Closing the window without syncing is a user cancel.
        /// </summary>
        internal async Task<ResultDoExportClashes> doExportClashesAsync(CancellationToken cancellationToken, AppCadMirrorClient appCad, Project project)
        {
            var defaults = new vim.SyncClashesOptions();
            defaults.SetDefault(true);
            var scene = project.Prj4_GetSceneDesc();
            var tcs = new TaskCompletionSource<bool>();
            cancellationToken.Register(() => tcs.TrySetResult(false));

            App.THIS.markersWindow?.close();
            App.THIS.clashesWindow = new ClashesWindow();
            App.THIS.clashesWindow.Init(appCad, project, scene?.Data.sync_clashes_options ?? defaults, scene?.Data.prev_sync_clashes_options ?? defaults,
                scene?.Data.sync_clashes_presets ?? new SyncClashesPresets(), ok => tcs.TrySetResult(ok));
            App.THIS.clashesWindow.Show();
            if (!await tcs.Task)
                return new ResultDoExportClashes { resExt = App.ResultExt.UserCancel };

            var viewer = await launchViewerAsync(cancellationToken, project.GetProjectReference());
            return new ResultDoExportClashes { resExt = viewer.resExt, viewer_peerid = viewer.client?.PeerID ?? -1 };
        }

        internal abstract partial class ExportBase
        {
            /// <summary>
            /// Stops this export once its CAD is gone: the running step sees the cancel and the flow ends. userStop
            /// tells that the user had stopped it already.
            /// </summary>
            private Task<App.ResultExt> stoppingBackgroundTask()
            {
                if (cancelSource.IsCancellationRequested)
                    return Task.FromResult(App.ResultExt.UserCancel);
                if (appCad?.isConnected != false)
                    return Task.FromResult(new App.ResultExt(RpcResult.Ok));
                cancelSource.Cancel();
                return Task.FromResult(new App.ResultExt(new ResultInfo(amazon.lib.Result.Cancelled, "CAD disconnected")));
            }
        }

        public partial class ImportTask
        {
            /// <summary>The hub starts the CAD of the scene (its Location in the registry) with the model; then the load is awaited.</summary>
            private void doLaunchCad()
            {
                SLog.Write("TaskImport: LaunchCad: {0}", DateTime.Now);
                CurrentState = State.LaunchCad;
                timeStartSubTask = DateTime.Now;
                stat_cad_id = cadScene.import_local.cad_id;
                string cadPath = ralveto.Utils.RegGetCadLocation(cadScene.import_local.cad_id);
                if (string.IsNullOrEmpty(cadPath))
                {
                    doEnd(RpcResult.Ok, new ResultInfo(amazon.lib.Result.NotFound, "Could not find cad in registry"));
                    return;
                }
                THIS.rpc.request(THIS.appShare, "rpcRequestLaunchCad", MsgArg.SerializeToBytes(CreateLaunchCadArgs(cadPath)), (res, data) =>
                    MainThreadActions.Add(() =>
                    {
                        if (IsEnded)
                            return;
                        appCad = res == RpcResult.Ok && data != null ? ServiceClient.Singleton.GetApp(MsgArgInt.Deserialize(data).val) as AppCadMirrorClient : null;
                        if (appCad == null)
                        {
                            doEnd(res, new ResultInfo(amazon.lib.Result.Failed, "Can't launch cad " + cadPath));
                            return;
                        }
                        CurrentState = State.LoadingCad;
                        doLoadingCad();
                    }));
            }

            /// <summary>The hub starts the scene processor (low_mem: in its low-memory mode), which imports the export.</summary>
            private void doLaunchEditor(ExportArgs exportArgs, bool low_mem)
            {
                SLog.Write("TaskImport: LaunchEditor: {0} low_mem: {1}", DateTime.Now, low_mem);
                CurrentState = State.LaunchEditor;
                timeStartSubTask = DateTime.Now;
                THIS.rpc.request(THIS.appShare, "rpcRequestLaunchEditor", MsgArg.SerializeToBytes(MsgArg.FromSingleString(low_mem ? "low_mem" : "")), (res, data) =>
                    MainThreadActions.Add(() =>
                    {
                        if (IsEnded)
                            return;
                        var appEditor = res == RpcResult.Ok && data != null ? ServiceClient.Singleton.GetApp(MsgArgInt.Deserialize(data).val) : null;
                        if (appEditor == null)
                        {
                            doEnd(res, new ResultInfo(amazon.lib.Result.Failed, "Can't launch editor"));
                            return;
                        }
                        doImport(appEditor, exportArgs, low_mem);
                    }));
            }

            private void closeCad()
            {
                if (appCad?.IsConnected ?? false)
                    appCad.rpc.action("rpcActionExit", null, appCad, false);
                appCad = null;
            }
        }

        internal partial class MultipleImportHandler
        {
            static vim.Rpc.Response Fail(App.ResultExt r) => r.resInfo.IsUserCancel
                ? new vim.Rpc.Response { Status = vim.Rpc.ResultStatus.UserCancel }
                : new vim.Rpc.Response { Status = vim.Rpc.ResultStatus.Error, Message = r.resCustom ?? r.resInfo.info ?? r.rpcRes.ToString() };

            static vim.Rpc.Response Cancel => new vim.Rpc.Response { Status = vim.Rpc.ResultStatus.UserCancel };

            /// <summary>
            /// Imports the files one after another: lock and update the project (a direct import gets it from its
            /// caller), map the files to scenes, then for each file: its importer opens it, its scene is made or
            /// reused, positioning, merge, options and checks, the export, and the move into the viewer revision.
            /// </summary>
            internal async Task<vim.Rpc.Response> Exec()
            {
                await vim.AppOp.AsyncUtil.SynchronizationContextUI;
                if (!DirectImport)
                {
                    var init = InitializeServiceGUI(ExportType.MultiImport, Resources.ImportToEvvirel);
                    if (!init.IsOk)
                        return Fail(init);
                }
                int left = 0;
                bool ok = false;
                CurrentState = DirectImport ? State.SelectScene : State.CheckLock;
                try
                {
                    while (CurrentState != State.End)
                    {
                        Log.Write($"ExecMultiImport.Stage: {CurrentState}");
                        switch (CurrentState)
                        {
                            case State.CheckLock:
                                if (THIS.appShare.IsLockHost("LockHostDB", THIS.projectFolder(ProjectReference)))
                                {
                                    var lockRes = await App.THIS.markersWindow.show_lockAsync(CancelSource.Token, ProjectReference, "LockHostDB");
                                    if (!lockRes.resExt.IsOk)
                                        return Fail(lockRes.resExt);
                                    if (!lockRes.next)
                                        return Cancel;
                                }
                                CurrentState = State.UpdateProject;
                                break;

                            case State.UpdateProject:
                                var upd = await THIS.tryUpdateAsync(CancelSource.Token, ProjectReference, false, false);
                                LockDBProgress = upd.progress;
                                if (upd.project == null)
                                    return upd.resExt.IsOk ? Cancel : Fail(upd.resExt);
                                Project = upd.project;
                                int lastViewerRevision = Project.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.Viewer);
                                if (lastViewerRevision != 0)
                                    Project.Prj4_SelectRevisonById(lastViewerRevision, true);
                                else
                                    Project.Prj4_CreateViewerRevision();
                                Project.UserProps.Open(Project, null, true);
                                CurrentState = State.SelectScene;
                                break;

                            case State.SelectScene:
                                var scenes = await SelectSceneAsync(CancelSource.Token, FilesToImport);
                                if (scenes.Status != vim.Rpc.ResultStatus.Ok)
                                    return Cancel;
                                FilesIterator = scenes.MappedCads.GetEnumerator();
                                left = scenes.MappedCads.Count;
                                CurrentState = State.ProcessNewFile;
                                break;

                            case State.ProcessNewFile:
                                if (!FilesIterator.MoveNext())
                                {
                                    CurrentState = State.End;
                                    break;
                                }
                                left--;
                                var opened = await OpenInImporterAsync(FilesIterator.Current);
                                if (!opened.IsOk)
                                    return Fail(opened);
                                var item = FilesIterator.Current;
                                var appType = ImportApp.config.type;
                                Project.Prj4_selectViewerRevision();
                                var branch = TryCreateNewImportBranch(Project, out MoveImportToViewerArgs);
                                if (!branch.IsOk)
                                    return Fail(new App.ResultExt(branch));
                                if (item.MappedCad?.Cad == null)
                                {
                                    var created = TryCreateCadScene(appType, appType.ToString(), item.FilePath, Path.GetFileName(item.FilePath), out CadScene);
                                    if (!created.IsOk)
                                        return Fail(new App.ResultExt(created));
                                }
                                else
                                {
                                    CadScene = item.MappedCad.Cad;
                                    MoveImportToViewerArgs.imported_cad_id = CadScene.id;
                                    MoveImportToViewerArgs.import_local = CadScene.import_local
                                        ?? CadScene.importLocalCreate((int)item.AppId, appType.ToString(), item.FilePath, Path.GetFileName(item.FilePath));
                                    MoveImportToViewerArgs.import_local.cad_file_path = item.FilePath;
                                }
                                CurrentState = State.SelectExportModelPositioning;
                                break;

                            case State.SelectExportModelPositioning:
                                var hostAppId = DorviLin.Converters.HostAppId(ImportApp.config.type);
                                if (!SelectedPositioningType.HasValue && HostApp.IsPluginSupportPositioning(hostAppId) && IsEnabledPositioning(Project))
                                {
                                    var items = await PositioningHelper.GetPositioningComboBoxItemsAsync(hostAppId, ImportApp);
                                    if (items != null && items.Count > 1)
                                    {
                                        var pos = await App.THIS.markersWindow.ShowExportPositioningTabAsync(CancelSource.Token, new ExportPositioningTab.ShowArgs(items, true));
                                        if (!pos.ResultExt.IsOk)
                                            return Fail(pos.ResultExt);
                                        SelectedPositioningType = pos.PositioningType;
                                        SelectedPositioningName = pos.PositioningName;
                                    }
                                }
                                CurrentState = State.MergeScenes;
                                break;

                            case State.MergeScenes:
                                if ((await MergeScenesAsync(CancelSource.Token)).Status != vim.Rpc.ResultStatus.Ok)
                                    return Cancel;
                                CurrentState = State.ExportOptions;
                                break;

                            case State.ExportOptions:
                                if ((await ExportOptionsAsync(CancelSource.Token)).Status != vim.Rpc.ResultStatus.Ok)
                                    return Cancel;
                                CurrentState = State.CheckSkip;
                                break;

                            case State.CheckSkip:
                                var check = await checkBeforeExportAsync(CancelSource.Token, MoveImportToViewerArgs.import_local.export_params);
                                if (check.saveChanges == CheckRes.Cancel || CancelSource.IsCancellationRequested)
                                    return Cancel;
                                CurrentState = State.Export;
                                break;

                            case State.Export:
                                var progress = new DorviLin.RPC.ProgressAsync(null, true);
                                App.THIS.markersWindow?.show_progress(progress, true);
                                var exported = await ExportAsync(CancelSource.Token, progress);
                                if (!exported.resExt.IsOk)
                                    return Fail(exported.resExt);
                                CurrentState = State.PostProcess;
                                break;

                            case State.PostProcess:
                                CadScene.ImportLocalUpdate(MoveImportToViewerArgs.import_local, true);
                                // The viewer reloads the scene only after the last file.
                                MoveImportToViewerArgs.DoNotReloadScene = left > 0;
                                var moved = await THIS.moveImportToViewerAsync(CancelSource.Token, Project, MoveImportToViewerArgs);
                                if (!moved.resExt.IsOk)
                                    return Fail(moved.resExt);
                                ImportApp.rpc.action("rpcActionExit", null, ImportApp, false);
                                ImportApp = null;
                                CurrentState = State.ProcessNewFile;
                                break;

                            default:
                                return new vim.Rpc.Response { Status = vim.Rpc.ResultStatus.Error, Message = $"Unknown state: {CurrentState}" };
                        }
                    }
                    ok = true;
                    return new vim.Rpc.Response { Status = vim.Rpc.ResultStatus.Ok };
                }
                finally
                {
                    if (DirectImport)
                    {
                        if (ImportApp?.IsConnected ?? false)
                            ImportApp.rpc.action("rpcActionExit", null, ImportApp, false);
                        ImportApp = null;
                    }
                    else
                        freeResources(ok);
                }
            }

            /// <summary>The hub starts the file's importer (its Location in the registry) with the file; it is awaited until it has opened it.</summary>
            private async Task<App.ResultExt> OpenInImporterAsync(ImportFileMappingItem item)
            {
                var appType = DorviLin.Converters.ConvertToAppType(item.AppId);
                string location = ralveto.Utils.RegGetCadLocation(appType.ToString());
                if (string.IsNullOrEmpty(location))
                    return new App.ResultExt(new ResultInfo(amazon.lib.Result.NotFound, "Could not find cad in registry"));
                var launch = await THIS.rpc.requestAsync(THIS.appShare, "rpcRequestLaunchCad", MsgArg.SerializeToBytes(new MsgArg
                {
                    asStrings = new MsgStrings { list = new List<string> { location, "\"" + item.FilePath + "\"" } },
                    asBool = new MsgArgBool { val = true },
                }));
                ImportApp = launch.status == RpcResult.Ok && launch.data != null ? ServiceClient.Singleton.GetApp(MsgArgInt.Deserialize(launch.data).val) as AppCadMirrorClient : null;
                if (ImportApp == null)
                    return new App.ResultExt(new ResultInfo(amazon.lib.Result.Failed, "Can't launch " + location));
                while (string.IsNullOrEmpty(ImportApp.documentActive))
                {
                    if (CancelSource.IsCancellationRequested)
                        return App.ResultExt.UserCancel;
                    if (!ImportApp.IsConnected)
                        return new App.ResultExt(new ResultInfo(amazon.lib.Result.Failed, "Importer ended on open " + item.FilePath));
                    await Task.Delay(500);
                }
                return new App.ResultExt(RpcResult.Ok);
            }
        }
    }
}
