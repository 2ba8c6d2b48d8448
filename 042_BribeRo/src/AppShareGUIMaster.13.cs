using amazon.lib;
using Microsoft.Win32;
using DorviLin;
using static DorviLin.RPC;
using SharedGui;
using SharedGui.Extensions;
using SharedGui.Scheduler.Helpers;
using SharedGui.Controls;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using vim;
using vim.AppOp;
using ralveto;
using ralveto.Utility;
using Point = System.Windows.Point;
using Window = System.Windows.Window;
using Match = System.Text.RegularExpressions.Match;
using SharedGui.Scheduler.Controls;
using Scheduler.Library.Controller;

namespace BribeRo
{
    public partial class AppShareGUIMaster
    {
        /// <summary>
        /// Handles a regular or nightly publish request from a CAD plugin. The reply always goes
        /// through answer: through End on the normal path, and as null on failure, where the
        /// application also exits.
        /// </summary>
        [AsyncVoidMethod]
        public async void doExportRegularOrNight(byte[] data, Action<byte[]> answer)
        {
            try
            {
                // Everything that follows runs on the UI synchronization context, because the
                // export touches viewer and window state.
                await vim.AppOp.AsyncUtil.SynchronizationContextUI;

                MsgArg args = MsgArg.Deserialize(data);

                int appId = args.asInt.val;
                bool isExportNight = args.asBool.val;
                ProjectReference project = null;
                // A project reference is built only when at least two strings arrive; otherwise
                // Exec receives null.
                if (args.asStrings?.list.Count >= 2)
                    project = new ProjectReference(args.asStrings.list[0], args.asStrings.list[1],
                        null);

                AppCadMirrorClient appCad = ServiceClient.Singleton.GetApp(appId) as AppCadMirrorClient;

                vim.HostApp.Id hostApp = Converters.HostAppId(appCad.config.type);
                bool isImportPlugin = vim.HostApp.IsImportPlugin(hostApp);
                bool isSchedulingSupported = vim.HostApp.IsPluginSupportScheduling(hostApp);
                _ = isExportNight;
                // A nightly request becomes a scheduled export only for plugins that support
                // scheduling and are not import plugins. Otherwise it still runs, with the
                // SchedulingNight export type.
                bool isSchedulingExport = isSchedulingSupported && isExportNight && !isImportPlugin;

                ExportType exportType = isExportNight ? ExportType.Night : ExportType.Export;
                if (isSchedulingExport)
                {
                    IsScheduling = true;

                    // App.THIS != null and App.THIS.viewer == null until await STA thread if start in background
                    App.THIS.HostStartup(ExportBase.GetLogKey(exportType), true, true);
                    // Waits up to 7 seconds for the signed-in user to appear. The loader window is
                    // shown only if the wait takes longer than 1 second.
                    await WaitHelper
                        .TryWaitUntil(() => Task.FromResult(vim.UserInfo.CurrentUser != null),
                            TimeSpan.FromSeconds(7))
                        .RunWithLoaderWindow(TimeSpan.FromSeconds(1));

                    await DorviLin.AppMasterClient.doViewerUpdateStatusBarInfo();

                    // If no user is logged in, the scheduled run replies null and exits with -1
                    // before any export starts.
                    if (!await SharedGui.Scheduler.Helpers.ViewerHelper.EnsureUserLoggedInAsync())
                    {
                        answer(null);
                        doExportOrOpenExit(-1);
                        return;
                    }
                    await new SchedulerStateController().InitializeAsync();
                    if (ralveto.Utils.UseNewScheduler())
                        await Scheduler.Library.ServiceWrapper.StartWindowsWorker();
                }

                // Even when this is not a scheduled export, a plugin that supports scheduling uses
                // the newer Publish path whenever either scheduler flag is on.
                bool useNewGuiScheduling = isSchedulingSupported &&
                                           (ralveto.Utils.UseNewScheduler() ||
                                            ralveto.Utils.Debug.UseNewSchedulerGui);
                PublishPrototype publishPrototype = useNewGuiScheduling
                    ? new Publish(this, appCad)
                    : new ExportRegularOrNight(this, appCad);

                // Eq to remove OnIdle - viewer is busy
                DirectImportState = DirectImportState.RegularExport;
                PublishPrototype.ResultExport result;
                // Any exception from Exec is turned into a Viewer_FatalError result, so the caller
                // still gets a reply through End.
                try
                {
                    result = await publishPrototype.Exec(exportType, project);
                }
                catch (Exception e)
                {
                    Log.WriteError(nameof(ExportRegularOrNight), e);
                    result = new PublishPrototype.ResultExport(new App.ResultExt(RPC.Result.Error,
                        new ResultInfo(amazon.lib.Result.Exception, e.Message, null), e.Message));
                }
                finally
                {
                    // ForceStop runs even after a failed Exec, before End is called.
                    publishPrototype.ForceStop();
                }

                if (!result.IsOk)
                    showError(result.resExt);

                var cancelType = 0UL;

                // Only a user cancel sets cancelType to 1; every other outcome sends 0.
                if (result.resExt.resInfo.IsUserCancel)
                    cancelType = 1UL;

                publishPrototype.End(answer, result.IsOk ? 0 : -1, result.viewer_peer_id, cancelType);
                DirectImportState = DirectImportState.Idle;
            }
            catch (Exception e)
            {
                // The state is reset before exiting so that the viewer idle handling is not left
                // blocked.
                DirectImportState = DirectImportState.Idle;
                Log.Write(e.ToString());
                answer(null);
                App.OpAppExit(-1);
            }
        }

        [AsyncVoidMethod]
        public async void doExportClashes(byte[] data, Action<byte[]> answer)
        {
            try
            {
                await vim.AppOp.AsyncUtil.SynchronizationContextUI;

                MsgArg args = MsgArg.Deserialize(data);

                int appId = args.asInt.val;
                AppCadMirrorClient appCad = ServiceClient.Singleton.GetApp(appId) as AppCadMirrorClient;

                // Clash exports always publish the design, unlike marker exports, where this flag
                // comes from the request.
                ExportMarkersOrClashes export = new ExportMarkersOrClashes(this, appCad, true);
                ExportMarkersOrClashes.ResultExport result = await export.Exec(ExportType.Clashes);

                if (!result.IsOk)
                    showError(result.resExt);

                export.End(answer, result.IsOk ? 0 : -1, result.viewer_peer_id);
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                answer(null);
                App.OpAppExit(-1);
            }
        }

        [AsyncVoidMethod]
        public async void doExportLink(byte[] data, Action<byte[]> answer)
        {
            try
            {
                // Deserialization happens before switching to the UI context. An exception here
                // still reaches the catch below.
                MsgArg args = MsgArg.Deserialize(data);

                int appId = args.asInt.val;
                AppCadMirrorClient appCad = ServiceClient.Singleton.GetApp(appId) as AppCadMirrorClient;

                await vim.AppOp.AsyncUtil.SynchronizationContextUI;

                ExportLink export = new ExportLink(this, appCad);
                ExportLink.ResultExport result = await export.ExecLink(true);

                if (!result.IsOk)
                    showError(result.resExt);

                int exitCode = result.IsOk ? 0 : -1;
                // A missing switchback link fails the request even when the export itself
                // succeeded. The reply is then null and the exit code is -1.
                if (result.switchbackLink == null)
                {
                    exitCode = -1;
                    answer(null);
                }
                else
                {
                    answer(MsgArg.SerializeToBytes(new MsgArg
                        { asBinary = vim.SwitchbackLink.SerializeToBytes(result.switchbackLink) }));
                }

                // The reply has already been sent, so End receives no answer callback.
                export.End(null, exitCode, 0);
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                answer(null);
                App.OpAppExit(-1);
            }
        }

        [AsyncVoidMethod]
        public async void doExportMarkers(byte[] data, Action<byte[]> answer)
        {
            try
            {
                await vim.AppOp.AsyncUtil.SynchronizationContextUI;

                MsgArg args = MsgArg.Deserialize(data);

                int appId = args.asInt.val;
                var publishBCF = args.asBool;
                // If the request has no boolean, the design is published along with the markers.
                var publishDesign = publishBCF != null ? publishBCF.val : true;
                AppCadMirrorClient appCad = ServiceClient.Singleton.GetApp(appId) as AppCadMirrorClient;
                ExportMarkersOrClashes export = new ExportMarkersOrClashes(this, appCad, publishDesign);
                ExportMarkersOrClashes.ResultExport result = await export.Exec(ExportType.Markers);
                if (!result.IsOk)
                    showError(result.resExt);

                export.End(answer, result.IsOk ? 0 : -1, result.viewer_peer_id);
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                answer(null);
                App.OpAppExit(-1);
            }
        }

        [AsyncVoidMethod]
        public async void doExportLinkAndOpenViewer(byte[] data, Action<byte[]> answer)
        {
            try
            {
                MsgArg args = MsgArg.Deserialize(data);

                int appId = args.asInt.val;
                AppCadMirrorClient appCad = ServiceClient.Singleton.GetApp(appId) as AppCadMirrorClient;

                await vim.AppOp.AsyncUtil.SynchronizationContextUI;

                ExportLink export = new ExportLink(this, appCad);
                ExportLink.ResultExport result = await export.ExecLink(false);

                if (!result.IsOk)
                    showError(result.resExt);

                // The reply carries the id of the opened viewer peer, whether or not the export
                // succeeded.
                int viewerPeerId = export.OpenedViewerPeerId;
                MsgArgInt reply = new MsgArgInt { val = viewerPeerId };
                answer(MsgArgInt.SerializeToBytes(reply));

                export.End(null, result.IsOk ? 0 : -1, 0);
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                answer(null);
                App.OpAppExit(-1);
            }
        }

#if false // written for a clash export the tree does not hold (its ExportClashes handler, LockerController, SettingsClashes, the viewer's OpenViewerRpc); nothing calls it: clashes go through doExportClashes (ExportMarkersOrClashes)
        /// <summary>
        /// Exports clashes for the given project and opens the viewer on the results. Returns
        /// UpToDate when a file export found nothing new to send, CanceledByUser when the viewer
        /// cannot be reached or refuses to open, and Error only when the export result carries an
        /// error status.
        /// </summary>
        public async Task<ResultExportClashes>
            doExportClashesAndOpenViewer(ralveto.Project project, vim.SyncClashesOptions syncClashesOptions,
                vim.SyncClashesPresets syncClashesPresets, vim.AppOp.Context ctx)
        {
            Action<int> switchToOption = null;
            ExportClashes export = null;
            AppCadMirrorClient appCad = null;
            ResultExportClashes res3;
            try
            {
                await vim.AppOp.AsyncUtil.SynchronizationContextUI;

                // In Open mode, a switch to any other export option cancels the whole operation
                // through the context token.
                if (syncClashesOptions.hasValue && syncClashesOptions.ExportOption == vim.SyncExportOption.Open)
                    switchToOption = option =>
                    {
                        if ((vim.SyncExportOption)option != vim.SyncExportOption.Open)
                            ctx.Token.Cancel(true);
                    };
                int appId = -1;
                try
                {
                    (Locker locker, RPC.Result res_, int appId_) =
                        await LockerController.Instance.GetLockerAny(eProcessExportClashes);
                    using (locker)
                    {
                        // An app is reused only when the locker reports Ok; otherwise appId
                        // stays -1 and the project is opened below.
                        if (res_ == RPC.Result.Ok)
                        {
                            appId = appId_;
                            appCad = (AppCadMirrorClient)ServiceClient.Singleton.GetApp(appId_);
                        }

                        // This runs while the locker is still held, so the viewer is ready before
                        // the locker is released.
                        await doViewerReadyForImport();
                    }

                    // A running app is reused only if its current project equals the requested
                    // one; otherwise the file is opened and its app id replaces the old one.
                    bool isOkProject = appCad != null && project.Equals(appCad.currentProject());

                    if (!isOkProject)
                    {
                        appId = await openFile(project);
                    }
                    // The app is fetched again by appId, because openFile may have returned a
                    // different app from the one found under the locker.
                    appCad = (AppCadMirrorClient)ServiceClient.Singleton.GetApp(appId);

                    export = new ExportClashes(this, appCad, project, switchToOption);
                    export.syncClashesOptions = syncClashesOptions;
                    ExportClashes.ResultExport res4 = await export.Exec(ExportType.Clashes);

                    // A failed export that is not an error status, such as a user cancel, still
                    // goes on to the viewer steps.
                    if (!res4.IsOk)
                    {
                        showError(res4.resExt);
                        if (res4.resExt.resInfo.IsErrorStatus)
                            return ResultExportClashes.CreateError();
                    }

                    // A cancel at this point counts as the user declining to load the project, not
                    // as a failure.
                    var res1 = await doViewerReadyForImport();
                    if (res1 == RPC.Result.OperationCanceled || res1 == RPC.Result.Viewer_UserCancel)
                        return ResultExportClashes.CreateOkDeclinedLoadProject();

                    var isFilesAttached = SettingsClashes.Instance.ClashesSource ==
                                          ClashesSource
                                              .ClashesRvtOrDwgOrNwc;

                    if (syncClashesOptions.hasValue)
                        res4.optionExport = syncClashesOptions.ExportOption;
                    // A file export that reports NotAvailable with no viewer peer means the
                    // clashes were already current, so the viewer is not opened.
                    bool isUpToDateButWasNotExported = res4.IsOk && res4.optionExport == vim.SyncExportOption.File &&
                                                       res4.resExt.resInfo.result == Result.NotAvailable &&
                                                       res4.viewer_peer_id == 0;
                    // When clashes come from attached RVT, DWG or NWC files, the viewer is not
                    // launched from here.
                    if (!isUpToDateButWasNotExported)
                        if (!isFilesAttached)
                        {
                            ResultLaunchViewer result = await doLaunchViewer(appId, project, SettingsClashes.Instance);
                            // A switchback with both halves zero is logged and dropped rather than
                            // passed on as a link.
                            if (result.switchback?.lo == 0ul && result.switchback.hi == 0ul)
                            {
                                "Switchback link is invalid {lo:X016} {hi:X016}"._(result.switchback.lo,
                                        result.switchback.hi) <=
                                    logger;
                                result.switchback = null;
                            }

                            IViewerClashes viewer = (IViewerClashes)ServiceClient.Singleton.GetViewer(appId);
                            if (viewer == null)
                                return ResultExportClashes.CreateCanceledByUser();

                            (RPC.Result res, ResultInfo openInfo) =
                                await viewer.OpenViewerRpc(syncClashesPresets);
                            if (res != RPC.Result.Ok)
                            {
                                "Open viewer, res:{0}"._(res) <= logger;
                                return ResultExportClashes.CreateCanceledByUser();
                            }
                        }

                    export.End(null, 0, 0);
                    res3 = isUpToDateButWasNotExported
                        ? ResultExportClashes.CreateUpToDate()
                        : ResultExportClashes.CreateOk();
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    App.OpAppExit(-1);
                    res3 = ResultExportClashes.CreateCanceledByUser();
                }
            }
            finally
            {
                export = null;
                appCad = null;
            }

            return res3;
        }
#endif
    }
}
