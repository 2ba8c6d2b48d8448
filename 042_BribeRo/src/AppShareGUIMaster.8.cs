using Microsoft.Win32.TaskScheduler;
using static BribeRo.Tabs.OptionsTabs;
using amazon.lib;
using static DorviLin.RPC;
using vim;
using BribeRo.Tabs;
using ralveto;
using PellaTia;
using Scheduler.Library.Cache;
using Scheduler.Library.RpcServices;
using BribeRo.Views;
using Scheduler.Library.Services;
using BribeRo.ViewModels;
using static BribeRo.MarkersWindow;
using System.IO;
using BribeRo;
using Scheduler.Library;
using vim.AppOp;
using System.Windows.Input;
using System.Windows;
using DorviLin;
using System.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace BribeRo;


public partial class AppShareGUIMaster : DorviLin.AppMasterClient, vim.Rpc.IDirectImportSupporter, vim.ViewerRpc.IAsyncImportSupporter
{
    internal class ImportPublish : ImportPublishPrototype
    {
        enum State
        {
            RestoreLogin      = 0,
            Login             = 1,
            PublishSettings   = 2,
            End               = 3
        }

        State                   state = State.RestoreLogin;
        /// <summary>
        /// ProjectReference for current cad file.
        /// </summary>
        internal ralveto.ProjectReference projectReference;
        ralveto.db.ProjectLink      dbProjectLinkRec;
        ralveto.ProgressAsyncInterface lockDBProgress;

        internal readonly ralveto.Project       project;
        ralveto.Project.Cad             cadScene;

        vim.MoveImportToViewerArgs moveImportToViewerArgs;

        bool export_only_selected = false;
        PositioningType? _selectedPositioningType = null;
        string? _selectedPositioningName = null;

        readonly vim.HostApp.Id     _hostAppId;

        struct ResultExportProcess
        {
            public App.ResultExt                resExt;
            public vim.ExportParams             exportParams;
        }

        ResultExportProcess ExportResult;

        vim.CadMergeData? _cadMergeData;
        vim.CadMergeData? _ModelHierarchyData;
        vim.PersistentExportOptions? _persistentOptions;

        public override void freeResources(bool keepBranch)
        {
            this.dbProjectLinkRec = null;
            // The branch is deleted and the project disposed only once, while it is not yet
            // disposed; a null project skips both.
            if (project?.IsDisposed == false)
            {
                if (!keepBranch)
                    this.THIS.doDeleteBranch(project);
                project.Dispose();
            }

            this.cadScene = null;
            // A pending database lock request is cancelled before the reference is dropped, so it
            // does not finish against freed state.
            if (this.lockDBProgress != null)
            {
                this.lockDBProgress.CancelRequest();
                this.lockDBProgress = null;
            }

            _cadMergeData = null;
            _persistentOptions = null;
            moveImportToViewerArgs = null;
        }

        private async Task ShowPublishTasks(CacheClientWorker cacheClientWorker,
                                            CancellationToken cancellationToken = default)
        {
            var checkConnectionsOperationResult = cacheClientWorker.CheckConnections();
            if (!checkConnectionsOperationResult.IsOk)
            {
                SharedGui.CustomControls.ModalDialog.ShowError(Resources.Scheduler_ErrorOnAppStartUp, checkConnectionsOperationResult.info);
                return;
            }

            // The current main window is saved only when it is not the markers window; otherwise a
            // second run would save the markers window and later restore it as the main window.
            if (System.Windows.Application.Current.MainWindow is not MarkersWindow)
            {
                App.THIS.MainAppWindow = System.Windows.Application.Current.MainWindow;
                System.Windows.Application.Current.MainWindow = App.THIS.markersWindow;
            }
            App.THIS.markersWindow.MinWidth = 600;
            App.THIS.markersWindow.MinHeight = 700;
            App.THIS.markersWindow.Width = 600;
            App.THIS.markersWindow.Height = 700;
            App.THIS.markersWindow.PreviewKeyDown += MarkersWindow_OnPreviewKeyDown;

            var viewModel = new ImportPublishToEvvirelViewModel(cacheClientWorker,
                                                                pathsToExternalUuids,
                                                                importProjectReference);

            // Tasks are reloaded on every activation, so returning to the window shows changes
            // made elsewhere. These handlers are detached when this method finishes, so they do not
            // pile up across calls.
            System.EventHandler onActivated = async (_, _) => await viewModel.LoadTasksAsync(cancellationToken);
            App.THIS.markersWindow.Activated += onActivated;
            // Closing is cancelled only when a task details view exists and the user declines to
            // discard its changes. With no details view open, the window closes without asking.
            System.ComponentModel.CancelEventHandler onClosing = (_, e) =>
            {
                if (viewModel.SchedulerTaskDetailsVm is null)
                    return;

                if (!viewModel.SchedulerTaskDetailsVm.RequestToDiscardChanges())
                    e.Cancel = true;
            };
            App.THIS.markersWindow.Closing += onClosing;

            var importPublishToEvvirel = App.THIS.markersWindow.ImportPublishToEvvirel;
            importPublishToEvvirel.DataContext = viewModel;

            await viewModel.LoadTasksAsync(cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                App.THIS.markersWindow.PreviewKeyDown -= MarkersWindow_OnPreviewKeyDown;
                App.THIS.markersWindow.Activated -= onActivated;
                App.THIS.markersWindow.Closing -= onClosing;
                return;
            }

            // The task completes only when the tab-closed callback runs, so this method stays
            // suspended for as long as the publish tab is open.
            var tcs = new TaskCompletionSource<(bool ok, bool keepBranch)>();
            App.THIS.markersWindow.showTab(importPublishToEvvirel, () =>
            {
                // The main window is switched back only if it is still the markers window, so the
                // window saved earlier is not restored over a window something else has set in the
                // meantime.
                if (System.Windows.Application.Current.MainWindow is MarkersWindow)
                    System.Windows.Application.Current.MainWindow = App.THIS.MainAppWindow;

                tcs.TrySetResult((ok: true, keepBranch: false));
            }, null);
            await tcs.Task;

            if (App.THIS.markersWindow is not null)
            {
                // The key handler is a static method, so detaching it removes exactly one earlier
                // subscription; the activation and closing handlers of this call are detached too.
                App.THIS.markersWindow.PreviewKeyDown -= MarkersWindow_OnPreviewKeyDown;
                App.THIS.markersWindow.Activated -= onActivated;
                App.THIS.markersWindow.Closing -= onClosing;
            }
        }

        /// <summary>
        /// Swallowing Tab stops keyboard focus from moving between controls while the publish
        /// window is shown.
        /// </summary>
        private static void MarkersWindow_OnPreviewKeyDown(object a, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
                e.Handled = true;
        }

        /// <summary>
        /// Background process stage logic.
        /// </summary>
        /// <returns></returns>
        internal override async Task<vim.Rpc.Response> Exec()
        {
            // The rest of the stage runs on the UI thread, because it touches WPF windows and the
            // application main window.
            await vim.AppOp.AsyncUtil.SynchronizationContextUI;

            var dialogTitle = Resources.Scheduler_PublishToEvvirel_Title;
            this.exportType = ExportType.MultiScheduler;

            var exportParams = InitializeServiceGUI(this.exportType, dialogTitle);
            if (!exportParams.IsOk)
            {
                return new vim.Rpc.Response
                {
                    Message = Resources.Scheduler_FailedToInitServiceGUI,
                    Status = vim.Rpc.ResultStatus.Error
                };
            }

            this.state = State.RestoreLogin;

            var rpcImplementation = new CacheClientRpcImplementation();
            var cacheClientWorker = new CacheClientWorker(rpcImplementation);
            var tokenSource = new CancellationTokenSource();
            await cacheClientWorker.StartAsync(tokenSource.Token);

            // Each state either moves to another state or returns. RestoreLogin leads to
            // PublishSettings, Login, or an early return; Login leads to PublishSettings or a
            // return; PublishSettings always ends. ForceStop can also set End and stop the loop.
            while (this.state != State.End)
            {
                Log.Write($"Exec{this.exportType}.Stage: {this.state}");
                switch (this.state)
                {
                    case State.RestoreLogin:
                        App.THIS.markersWindow.show_wait(
                            () => // onCancel
                            {
                                this.cancelSource.Cancel();
                            }, WaitMessageId.RestoreLogin, true
                        );
                        
                        var resExtRestoreLogin = await RestoreLogin(this.cancelSource.Token);
                        if (!resExtRestoreLogin.resExt.IsOk)
                        {
                            return new vim.Rpc.Response
                            {
                                Status = vim.Rpc.ResultStatus.Error,
                                Message = "Failed to restore login"
                            };
                        }
                        if (UserInfo.IsLogin)
                        {
                            this.state = State.PublishSettings;
                        }
                        else if (UserInfo.IsLoginTemporaty)
                        {
                            await THIS.launchViewerAsync(this.cancelSource.Token, new(string.Empty), null);
                            return new vim.Rpc.Response
                            {
                                Status = vim.Rpc.ResultStatus.ShowUp,
                                Message = "Continue login in Viewer"
                            };
                        }
                        else
                            this.state = State.Login;
                        break;

                    case State.Login:
                        switch ((await App.THIS.markersWindow.show_loginAsync(this.cancelSource.Token)).resExt)
                        {
                            case (true, _):
                                this.state = State.PublishSettings;
                                break;
                            // Offline login refused: the viewer is launched, as with a temporary
                            // login. Any other failure returns an error.
                            case (false, { res: App.Res.OfflineLoginNotAllowed }):
                                await THIS.launchViewerAsync(this.cancelSource.Token, new(string.Empty), null);
                                return new vim.Rpc.Response
                                {
                                    Status = vim.Rpc.ResultStatus.ShowUp,
                                    Message = "Continue login in Viewer"
                                };
                            default:
                                return new vim.Rpc.Response
                                {
                                    Status = vim.Rpc.ResultStatus.Error,
                                    Message = Resources.Scheduler_TaskRun_SomethingWentWrong,
                                };
                        }
                        break;

                    case State.PublishSettings:
                        await ShowPublishTasks(cacheClientWorker,
                                               this.cancelSource.Token);
                        // Cancellation is checked after the tab closes, so a cancel during the
                        // publish screen is reported as ShowUp rather than Ok.
                        if (this.cancelSource.Token.IsCancellationRequested)
                        {
                            this.state = State.End;
                            return new vim.Rpc.Response
                            {
                                Status = vim.Rpc.ResultStatus.ShowUp,
                                Message = new LocalizedString("User Cancel")
                            };
                        }
                        this.state = State.End;
                        break;

                    default:
                        Log.Write($"Exec{exportType}: unsupported state: {this.state}");
                        break;
                }
            }

            return new vim.Rpc.Response
            {
                Status = vim.Rpc.ResultStatus.Ok
            };
        }

        /// <summary>
        /// Force stop of background process.
        /// </summary>
        internal override void ForceStop()
        {
            this.state = State.End;
        }

        internal ImportPublish(AppShareGUIMaster THIS, Dictionary<string, string> pathsToExternalUuids, ProjectReference projectReference)
            : base(THIS, pathsToExternalUuids, projectReference)
        {
            Evvirel.Languages.InitLocale(true);
            // The host app is taken from the first file path only; an empty dictionary makes First
            // throw.
            _hostAppId = Utils.GetImporterAppIdByFileName(pathsToExternalUuids.First().Key);
        }
    }
    internal partial class MultipleImportHandler : ExportBase
    {
        State CurrentState;

        readonly ralveto.ProjectReference ProjectReference;
        ralveto.db.ProjectLink DbProjectLinkRec;
        ralveto.ProgressAsyncInterface LockDBProgress;
        ralveto.Project Project;
        ralveto.Project.Cad CadScene;

        vim.MoveImportToViewerArgs MoveImportToViewerArgs;
        List<ModelPersistentData> ModelPersistentData;
        readonly List<vim.Rpc.Model> FilesToImport;
        private DorviLin.AppCadMirrorClient ImportApp
        {
            get
            {
                return appCad;
            }

            set
            {
                appCad = value;
            }
        }

        private CancellationTokenSource CancelSource
        {
            get
            {
                return cancelSource;
            }
        }
        public override void freeResources(bool keepBranch)
        {
            // The import app is asked to exit and released only while it is connected; a
            // disconnected app keeps its reference.
            if (ImportApp?.IsConnected ?? false)
            {
                ImportApp.rpc.action("rpcActionExit", null, ImportApp, false);
                ImportApp = null;
            }

            this.DbProjectLinkRec = null;
            if (Project != null)
            {
                if (!keepBranch)
                    this.THIS.doDeleteBranch(Project);
                Project.Dispose();
            }

            this.CadScene = null;
            if (this.LockDBProgress != null)
            {
                this.LockDBProgress.CancelRequest();
                this.LockDBProgress = null;
            }
        }

        private void requestExport(DorviLin.RPC.ProgressAsync progress, Action<App.ResultExt, vim.ExportParams> answer)
        {
            var exportParams = MoveImportToViewerArgs
                    .import_local.export_params;

            // -1 means no point-cloud export type; it is replaced only for IFC-type import apps.
            var exportType = -1;
            if (appCad.config.type == DorviLin.AppType.ImportOBJ)
            {
                var extension = Path.GetExtension(MoveImportToViewerArgs.import_local.cad_file_path);
                if (!string.Equals(extension, "obj", StringComparison.OrdinalIgnoreCase))
                {
                    exportType = Utils.PointCloud.GetType(extension);
                }
            }

            var exportStatistics = new ExportStatisticsReporter(ImportApp.config.custom_id, ImportApp.config.type, exportParams, exportType);

            // The project version is checked before the scene is changed, so a failed check leaves
            // the cad path and model name untouched.
            var cc3 = ExportBase.CheckVersion4Project(Project);
            if (!cc3.IsOk)
            {
                Log.Write("Export error: {0}", cc3);
                answer(new App.ResultExt(DorviLin.RPC.Result.Error, cc3, cc3.user_info), null);
                return;
            }

            CadScene.UpdateCadPath(MoveImportToViewerArgs.import_local.cad_file_path);
            CadScene.UpdateModelNameAndHostAppId(Path.GetFileName(ImportApp.ModelName), MoveImportToViewerArgs.import_local.cad_host_app_id);
            // Default export params are fixed for the host app of the imported file, not the one
            // of the running import app.
            vimexp.DefaultExportParams.Fix((vim.HostApp.Id)MoveImportToViewerArgs.import_local.cad_host_app_id, exportParams);
            var exportArgs = new vim.ExportArgs
            {
                project_folder_name = Project.GetProjectReference().FolderName,
                project_revision_id = Project.currentProjectRev.id,
                document_cad_id = CadScene.id,
                export_params = exportParams,
                bucket_name = Project.GetProjectReference().BucketName,
                only_selected = false,
                scene_merge_params = MoveImportToViewerArgs.import_local.scene_merge_params,
            };

            // The transform is calculated after the positioning settings have been copied into the
            // params, and before they are sent.
            exportParams.CalculateTransform(1d);
            Log.Write($"RequestExport.Stage: doExport");
            ExportBase.logExportArgs(Project, exportArgs, MoveImportToViewerArgs.import_local.cad_file_path);

            ImportApp.rpc.task("rpcExport", vim.ExportArgs.SerializeToBytes(exportArgs), (result, outBuffer) =>
            {
                if (result != DorviLin.RPC.Result.Ok)
                {
                    answer(new App.ResultExt(result), exportParams);
                    return;
                }

                // Statistics are reported only on success.
                exportStatistics.ReportFinish(result, amazon.lib.ResultInfo.Ok);
                answer(new App.ResultExt(DorviLin.RPC.Result.Ok), exportParams);
            }, progress);

            return;
        }

        private Task<ResultExportProcess> ExportAsync(CancellationToken cancellationToken, DorviLin.RPC.ProgressAsync progress)
        {
            var tcs = new TaskCompletionSource<ResultExportProcess>();

            // A cancellation that fires before the export answers completes the task as a user
            // cancel; TrySetResult keeps whichever result comes first, so a late export answer is
            // dropped.
            cancellationToken.Register(() =>
            {
                progress.CancelRequest();
                tcs.TrySetResult(new ResultExportProcess
                {
                    resExt = App.ResultExt.UserCancel
                });
            });

            // requestExport may answer with null export params when the project version check
            // fails, so callers must check resExt before using exportParams.
            this.requestExport(progress, (resExt, exportParams) => tcs.TrySetResult(new ResultExportProcess
            {
                resExt = resExt,
                exportParams = exportParams
            }));

            return tcs.Task;
        }

        void initExportParams(out exportAccessRights access, out bool enablePositioning)
        {
            var hostAppId = DorviLin.Converters.HostAppId(appCad.config.type);
            // Default params are created only once; later calls reuse and update the params
            // already stored on the import arguments.
            if (MoveImportToViewerArgs.import_local.export_params == null)
            {
                var ep = vimexp.DefaultExportParams.Create(hostAppId, this.Project, null, false);
                MoveImportToViewerArgs.import_local.export_params = ep;
            }

            ExportBase.GetExportAccessRights(hostAppId, this.Project, this.CadScene, out access);

            // update export params from access
            var exportParams = MoveImportToViewerArgs
                .import_local.export_params;
            // Access rights are applied before the stored scene transform, so the transform data
            // has the final say on positioning fields.
            ExportBase.UpdateExportParamsFromAccess(exportParams, in access);

            ralveto.Project.Cad.TransformData transformData = default;
            if (this.CadScene.TryGetTransformData(out transformData))
            {
                transformData.ToExportParams(exportParams);
            }

            // Positioning is offered only when 3D export is allowed and the plugin for this host
            // app supports positioning.
            enablePositioning = access.enable3d &&
                vim.HostApp.IsPluginSupportPositioning(DorviLin.Converters.HostAppId(appCad.config.type));
        }

        private void requestExportOptions(OnRequestExportOptionsFinished answer)
        {
            exportAccessRights access;
            bool enablePositioning;
            initExportParams(out access, out enablePositioning);

            // The user's positioning choice overrides the values just set from access rights and
            // scene transform data; an empty name keeps the existing one.
            if (SelectedPositioningType.HasValue)
                MoveImportToViewerArgs
                    .import_local.export_params.positioning_type = SelectedPositioningType.Value;

            if (!string.IsNullOrEmpty(SelectedPositioningName))
                MoveImportToViewerArgs
                    .import_local.export_params.positioning_name = SelectedPositioningName;

            Log.Write($"RequestExport.Stage: requestExportOptions");

            answer(ExportOptionsStatus.Ok);
        }

        private Task<ResultExportOptions> ExportOptionsAsync(CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<ResultExportOptions>();

            // Cancelling yields ShowUp instead of an error, so the caller can treat it as a user
            // stop.
            cancellationToken.Register(() =>
            {
                tcs.TrySetResult(new ResultExportOptions
                {
                    Status = vim.Rpc.ResultStatus.ShowUp
                });
            });

            // Get export options.
            this.requestExportOptions((status) => tcs.TrySetResult(new MultipleImportHandler.ResultExportOptions
            {
                Status = vim.Rpc.ResultStatus.Ok
            }));

            return tcs.Task;
        }

        private void checkBeforeExport(vim.ExportParams exportParams, Action<CheckRes, bool> answer)
        {
            // The far-scene check runs first; only a Continue result goes on to the point-cloud,
            // disk-space and open-document checks.
            ExportBase.checkFarScene(exportParams, Project, CadScene, false, this, (continueExport, saveParams) =>
            {
                if (continueExport != CheckRes.Continue)
                {
                    answer(continueExport, saveParams);
                    return;
                }

                // When point clouds are unsupported the user either cancels or exports without
                // them; in that case saveParams is passed as true so the changed point_cloud flag
                // is kept.
                if (!checkPointCloudSupport(ImportApp, exportParams))
                {
                    string msg = Resources.Warning_PointCloudRecapMissing;
                    string cancelButton = Resources.ExportWithoutPointCloud;

                    // prompt message, cancel export or don't use pointclouds
                    App.THIS.markersWindow.show_retrycancel(
                        msg,
                        (res) =>
                        {
                            if (res == MarkersWindow.OutOfMemoryRes.Cancel)
                            {
                                answer(CheckRes.Cancel, false);
                                return;
                            }

                            exportParams.point_cloud = false;

                            checkExportDiskSizeAndUnsavedChanges(exportParams, true, answer);
                        },
                        cancelButton
                    );
                }
                else
                    checkExportDiskSizeAndUnsavedChanges(exportParams, false, answer);
            });
        }

        private Task<ResultCheckBeforeExport> checkBeforeExportAsync(CancellationToken cancellationToken, vim.ExportParams exportParams)
        {
            var tcs = new TaskCompletionSource<ResultCheckBeforeExport>();

            cancellationToken.Register(() =>
            {
                tcs.TrySetResult(new ResultCheckBeforeExport() { resExt = App.ResultExt.UserCancel });
            });

            this.checkBeforeExport(exportParams, (saveChanges, saveParams) =>
            {
                tcs.TrySetResult(new ResultCheckBeforeExport
                {
                    saveChanges = saveChanges,
                    saveParams = saveParams
                });
            });

            return tcs.Task;
        }

        private void checkExportDiskSizeAndUnsavedChanges(vim.ExportParams exportParams, bool saveParams, Action<CheckRes, bool> answer)
        {
            // estimate export size
            var estimate = ralveto.SystemHealthChecker.CheckDiskSize(Project.Name, exportParams, null); // free_space_limit_bytes is used from global registry setting

            if (estimate != null)
            {
                App.THIS.markersWindow.show_disk_space(estimate, (_) => answer(CheckRes.Cancel, false));
                return;
            }

            // The import app is asked about unsaved changes only when sheets from linked documents
            // are exported.
#if UNSAVED_CHANGES_LAYER // no plug-in in this tree answers rpcRequestIsUnsavedChanges (its reply, too-many-documents dialog); without it the export goes on
            if (exportParams.sheets && exportParams.sheets_from_linked_docs)
            {
                this.ImportApp.rpc.request("rpcRequestIsUnsavedChanges", null, (result, outBuffer) =>
                {
                    switch (result.status)
                    {
                        // An error from the request is shown as a warning and the export
                        // continues; only ShowUp stops it.
                        case DorviLin.RPC.ResultStatus.Error:
                            MarkersWindow.show_warning(result.message);
                            if (result.error != null)
                            {
                                Log.Warning(result.error);
                            }
                            answer(CheckRes.Continue, saveParams);
                            break;

                        case DorviLin.RPC.ResultStatus.ShowUp:
                            // App is reporting about too many opendocs in Revit, show user warning.

                            var doGenThumbnails = ralveto.Utils.ConvertBytesToArray(outBuffer, (reader) =>
                            {
                                var sheets = reader.readInt32();
                                var thumbnails = reader.readInt32();

                                return (sheets, thumbnails);
                            });

                            MarkersWindow.show_tooManyOpenDocuments(thumbnails: doGenThumbnails.thumbnails, all_sheets: doGenThumbnails.sheets,
                                (result) => {
                                    if (result != 0)
                                    {
                                        answer(CheckRes.Cancel, false);
                                    }
                                    else
                                    {
                                        answer(CheckRes.Continue, saveParams);
                                    }
                                });
                            break;

                        default:
                            answer(CheckRes.Continue, saveParams);
                            break;
                    }
                });
            }
            else
#endif
            {
                answer(CheckRes.Continue, saveParams);
            }
        }
    }
}
