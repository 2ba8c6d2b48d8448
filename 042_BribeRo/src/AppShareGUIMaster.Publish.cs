/*
 * Shows the publish-to-Evvirel task screen inside the markers window for a Publish session.
 * ShowPublishTasks checks cache connections and makes the markers window the application's main
 * window. It then fetches views and file descriptions from the CAD side over RPC, builds the view
 * model and waits until the tab closes or the token is cancelled. The window's Closing handler can
 * refuse the close to keep unsaved task edits; otherwise it unhooks handlers and drops the view
 * model.
 */
using amazon.lib;
using PellaTia;
using Evvirel;
using DorviLin;
using BribeRo.Helpers;
using BribeRo.ViewModels;
using BribeRo.Views;
using Scheduler.Library.Cache;
using SharedGui.CustomControls;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ralveto;
using vim;
using vim.Rpc;
using vim.ViewerRpc;
using Task = System.Threading.Tasks.Task;

namespace BribeRo;

public partial class AppShareGUIMaster : AppMasterClient, IDirectImportSupporter, IAsyncImportSupporter
{
    internal partial class Publish : PublishPrototype
    {
        private struct ResultExportProcess
        {
            public App.ResultExt resExt;
            public ExportParams exportParams;
        }

        private enum State
        {
            RestoreLogin,
            PublishSettings,
            End
        }

        /// <summary>
        /// Returns without touching the window when there is no markers window or the connection
        /// check fails.
        /// </summary>
        private async Task ShowPublishTasks(CacheClientWorker cacheClientWorker, bool isPointCloudImport, CancellationToken cancellationToken = default)
        {
            if (App.THIS.markersWindow == null)
                return;

            var connectionLost = cacheClientWorker.CheckConnections();
            if (!connectionLost.IsOk)
            {
                ModalDialog.ShowError(Resources.Scheduler_ErrorOnAppStartUp, connectionLost.info);
                return;
            }

            if (Application.Current.MainWindow is not MarkersWindow)
            {
                App.THIS.MainAppWindow = Application.Current.MainWindow;
                Application.Current.MainWindow = App.THIS.markersWindow;
            }

            App.THIS.markersWindow.MinWidth = 600;
            // Height is capped at whichever is smaller, 700 or the work area height.
            App.THIS.markersWindow.MinHeight = SystemParameters.WorkArea.Height < 700 ? SystemParameters.WorkArea.Height : 700;
            App.THIS.markersWindow.Width = 600;
            App.THIS.markersWindow.Height = SystemParameters.WorkArea.Height < 700 ? SystemParameters.WorkArea.Height : 700;
            App.THIS.markersWindow.Title = Resources.Scheduler_MainWindow_Title_Plugins;
            App.THIS.markersWindow.PreviewKeyDown += MarkersWindow_OnPreviewKeyDown;

            var respGetView = await appCad.rpc.requestAsync("rpcRequestGetViews");
            // A response without data leaves the matching view-model property null.
            var data1 = respGetView.data != null ? ExportNightViewsAndWorksets.Deserialize(respGetView.data) : null;
            var respGetFileDesc = await appCad.rpc.requestAsync("rpcRequestGetFileDesc");
            var data2 = respGetFileDesc.data != null ? ObjectDescripData.Deserialize(respGetFileDesc.data) : null;

            _publishToEvvirelVm = new PublishToEvvirelViewModel(appCad, cacheClientWorker)
            {
                IsPointCloudImport = isPointCloudImport,
                ViewsAndWorksets = data1,
                ObjectDescripData = data2
            };

            App.THIS.markersWindow.Deactivated += MarkersWindow_OnDeactivated;
            App.THIS.markersWindow.Closing += MarkersWindow_OnClosing;

            var publishToEvvirelView = App.THIS.markersWindow.PublishToEvvirel;
            publishToEvvirelView.DataContext = _publishToEvvirelVm;

            // Cancellation during loading returns before the tab is shown.
            await _publishToEvvirelVm.LoadTasksAsync(cancellationToken);
            if (cancellationToken.IsCancellationRequested)
                return;

            // Completed by either cancellation or the tab's close callback, so the await ends on
            // whichever comes first; TrySetResult makes the second one do nothing.
            var tcs = new TaskCompletionSource<bool>();
            cancellationToken.Register(() => tcs.TrySetResult(true));
            App.THIS.markersWindow.showTab(publishToEvvirelView,
                () =>
                {
                    // Restores the saved window as main only if the markers window is still the
                    // main window.
                    if (Application.Current.MainWindow is MarkersWindow)
                        Application.Current.MainWindow = App.THIS.MainAppWindow;
                    tcs.TrySetResult(true);
                });

            await tcs.Task;
        }


        private void MarkersWindow_OnDeactivated(object sender, EventArgs e)
        {
            // Records a help-popup statistic when the markers window loses focus while a help
            // dialog with a non-default message level exists.
            var dlg = Application.Current.Windows.OfType<ModalDialog>().FirstOrDefault(m => m.IsHelpDialog);
            if (dlg == null || dlg.MessageLevel == default(MessageLevel))
                return;

            amazon.lib.Statistic.Add(StatActionType.PopupHelpOpened, builder =>
            {
                builder.WithProperty("popupName", dlg.MessageLevel);
            });
        }

        private void MarkersWindow_OnClosing(object sender, CancelEventArgs e)
        {
            var markersWindow = sender as MarkersWindow;
            if (markersWindow == null)
                return;

            // Cancels only when the publish view is visible and the discard request returns false.
            // If the view-model chain is null, the comparison is false and the window closes.
            e.Cancel = markersWindow.PublishToEvvirel.IsVisible &&
                       _publishToEvvirelVm?.SchedulerTaskDetailsVm?.RequestToDiscardChanges() == false;
            if (e.Cancel)
                return;

            markersWindow.PreviewKeyDown -= MarkersWindow_OnPreviewKeyDown;
            markersWindow.Closing -= MarkersWindow_OnClosing;
            markersWindow.PublishToEvvirel.DataContext = null;
            _publishToEvvirelVm = null;
        }

        private static void MarkersWindow_OnPreviewKeyDown(object a, KeyEventArgs e)
        {
            // Swallows Tab, so pressing Tab does not move focus in the window.
            if (e.Key == Key.Tab)
                e.Handled = true;
        }

        internal override void ForceStop()
        {
            state = State.End;
        }

        internal Publish(AppShareGUIMaster THIS, AppCadMirrorClient appCad) : base(THIS, appCad)
        {
            Languages.InitLocale(true);
            _hostAppId = Converters.HostAppId(appCad.config.type);
        }
    }
}
