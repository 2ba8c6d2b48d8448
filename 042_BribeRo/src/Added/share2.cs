// Written for 042 (declared nowhere in the tree): the master's members its export handlers
// (AppShareGUIMaster.13.cs) use, and the regular/night export's option steps (ExportRegularOrNight.cs
// holds another host's versions of them, out of the build) shown on the markers window's tabs.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BribeRo.Tabs;
using DorviLin;
using vim;

namespace BribeRo
{
    public partial class AppShareGUIMaster
    {
        /// <summary>Set when a night request runs as a scheduled export (the plug-in supports scheduling).</summary>
        internal bool IsScheduling { get; set; }

        /// <summary>The viewer's clash export to Excel (started, appended to and finalized over RPC); null when none runs.</summary>
        private ExcelExporter Exporter;

        [Flags]
        internal enum EXECUTION_STATE : uint
        {
            ES_SYSTEM_REQUIRED = 0x00000001,
            ES_CONTINUOUS = 0x80000000,
        }

        [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
        private static extern EXECUTION_STATE SetThreadExecutionStateWin32(EXECUTION_STATE esFlags);

        /// <summary>Keeps Windows from sleeping while an export or a night import runs (elsewhere there is no sleep to hold off).</summary>
        private static void SetThreadExecutionState(EXECUTION_STATE esFlags)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                SetThreadExecutionStateWin32(esFlags);
        }

        /// <summary>Shows a failed export's result on the markers window's error tab.</summary>
        internal void showError(App.ResultExt resExt)
        {
            App.THIS.markersWindow?.show_error(resExt.resCustom ?? resExt.resInfo.UserInfo);
        }

        /// <summary>Ends the app that was started for an export or an open request with the given exit code.</summary>
        internal void doExportOrOpenExit(int exitCode)
        {
            App.OpAppExit(exitCode);
        }

        internal partial class ExportRegularOrNight
        {
            /// <summary>
            /// Shows the export options for the host's views: Ok goes on, Cancel stops, closing the
            /// tab gives null, Relink goes back to the project choice; initParams false keeps the
            /// params chosen on an earlier visit.
            /// </summary>
            private async Task<ResultExportOptions> ExportOptionsAsync(CancellationToken cancellationToken, bool initParams = true)
            {
                GetExportAccessRights(_hostAppId, project, cadScene, out exportAccessRights access);
                if (initParams)
                    InitExportParams(in access);

                amazon.lib.Log.Write("RequestExport.Stage: requestExportOptions");
                var views = await appCad.rpc.requestAsync("rpcRequestGetViews");
                var tcs = new TaskCompletionSource<ResultExportOptions>();
                cancellationToken.Register(() => tcs.TrySetResult(new ResultExportOptions { resExt = App.ResultExt.UserCancel }));
                App.THIS.markersWindow.ShowExportOptions(new OptionsTabs.ShowExportArgs
                {
                    ExportTo = project.Title,
                    ExportParams = moveImportToViewerArgs.import_local.export_params,
                    PointCloudType = -1,
                    cadMergeData = _ModelHierarchyData,
                    ExportViews = views.data != null ? ExportNightViewsAndWorksets.Deserialize(views.data) : null,
                    Enable3d = access.enable3d,
                    Enable2d = access.enable2d,
                    EnableView = access.enableView,
                    AppCad = appCad,
                }, (status, exportParams) =>
                {
                    if (exportParams != null)
                        moveImportToViewerArgs.import_local.export_params = exportParams;
                    tcs.TrySetResult(new ResultExportOptions
                    {
                        resExt = new App.ResultExt(RPC.Result.Ok),
                        next_step = status == OptionsTabs.ExportOptionsStatus.Ok ? true : status == OptionsTabs.ExportOptionsStatus.Cancel ? false : null,
                        renew = status == OptionsTabs.ExportOptionsStatus.Relink,
                    });
                });
                return await tcs.Task;
            }

            /// <summary>
            /// Shows the night settings for the host's views; the settings the user keeps become the
            /// import's night parameters that NightOk saves.
            /// </summary>
            private async void requestNightExport(NightExportAnswerDelegate answer)
            {
                GetExportAccessRights(_hostAppId, project, cadScene, out exportAccessRights access);
                InitExportParams(in access);

                amazon.lib.Log.Write("RequestExport.Stage: requestNightExportOptions");
                var views = await appCad.rpc.requestAsync("rpcRequestGetViews");
                App.THIS.markersWindow.show_night(new NightTab.ShowNightArgs
                {
                    appCad = appCad,
                    cadMergeData = _ModelHierarchyData,
                    exportTo = project.Title,
                    night_params = moveImportToViewerArgs.import_local,
                    isLocal = project.IsLocal,
                    exportNightViewsAndWorksets = views.data != null ? ExportNightViewsAndWorksets.Deserialize(views.data) : null,
                    enable3d = access.enable3d,
                    enable2d = access.enable2d,
                    enableView = access.enableView,
                }, (ok, night_params, relink) =>
                {
                    if (night_params != null)
                        moveImportToViewerArgs.import_local = night_params;
                    answer(ok, relink);
                });
            }
        }
    }
}
