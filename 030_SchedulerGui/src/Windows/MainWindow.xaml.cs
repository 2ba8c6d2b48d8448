/*
 * Main scheduler window. Its constructor sends the native window handle to the scheduler service,
 * builds the tab view models from the shared cache, state controller and clients, and subscribes
 * to task-list and task-run events. Activation resumes the session timers and reloads the tables
 * and controller state under a spinner. Deactivation pauses the timers unless a help dialog is
 * open, in which case it may record a popup statistic. Closing asks the task details view model
 * whether changes may be discarded, then pauses, reads and resets the timers and reports durations
 * and window metrics before sending statistics.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using amazon.lib;
using PellaTia;
using DorviLin;
using Scheduler.Gui.Extensions;
using Scheduler.Gui.ViewModels;
using Scheduler.Library.Cache;
using Scheduler.Library.Controller;
using Scheduler.Library.RpcServices;
using Scheduler.Library.StatisticEvent;
using Scheduler.Library.Wrappers;
using Scheduler.Proto;
using SharedGui.CustomControls;
using SharedGui.Extensions;
using SharedGui.Helpers;
using SharedGui.Scheduler.Controls;
using SharedGui.Scheduler.ViewModels;
using ralveto;
using vim;
using vim.AppOp;

namespace Scheduler.Gui.Windows;

public partial class MainWindow : SharedGui.CustomControls.Window
{
    /// <summary>
    /// Measures the time this window is active; it is paused on deactivation and on closing.
    /// </summary>
    private readonly WorkSessionTimer _sessionTimer = new();
    private readonly CacheClientWorker _cache;
    private readonly ISchedulerStateController _stateController;

    public MainWindow(
        SyncErrorsHandler errorsHandler,
        GuiToastNotificationService toastNotificationService,
        CacheClientWorker cache,
        SchedulerGuiMaster appMaster,
        ISchedulerService schedulerClient,
        SchedulerServiceReporterListener listener,
        ISchedulerStateController stateController)
    {
        _sessionTimer.Start();

        var windowHandle = new WindowInteropHelper(this);
        // EnsureHandle creates the native window before it is shown, so a real handle can be
        // passed to the service from the constructor.
        windowHandle.EnsureHandle();
        schedulerClient.ActionSetGuiHwnd(appMaster, new() { Ptr = (ulong)windowHandle.Handle });
        ToastNotificationService = toastNotificationService;
        _cache = cache;
        _stateController = stateController;

        var masterTableVm = new MasterTableViewModel(
            toastNotificationService,
            appMaster,
            cache,
            errorsHandler,
            stateController);
        var upcomingTableVm = new UpcomingTableViewModel(cache);
        var historyTableVm = new HistoryTableViewModel(cache);
        var progressVm = new ProgressViewModel(cache, appMaster, schedulerClient, listener);
        var tasksQueueVm = new TasksQueueViewModel(cache, appMaster, schedulerClient);
        var topBarVm = new TopBarViewModel(cache, stateController);

        TabViewVm = new TabViewViewModel(
            masterTableVm, upcomingTableVm, historyTableVm, progressVm, tasksQueueVm, topBarVm);

        TabViewVm.MasterTableVm.TasksTableVm.TasksUpdated += TasksTableVm_OnTasksUpdated;
        // Every cache task-run event reaches NotifyQueuedTask, which filters it down to queued
        // updates.
        cache.TaskRunEvent += NotifyQueuedTask;

        // Runs last so that bindings see TabViewVm and ToastNotificationService, which are set
        // only once in this constructor.
        InitializeComponent();
    }

    public TabViewViewModel TabViewVm { get; }
    public GuiToastNotificationService ToastNotificationService { get; }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);

        // Any open task queue popup is closed whenever the window loses focus.
        TasksQueueControl? tasksQueueControl = this.FindVisualChild<TasksQueueControl>();
        var queuePopup = tasksQueueControl?.FindVisualChild<Popup>();

        if (queuePopup != null)
            queuePopup.IsOpen = false;

        // An open help dialog counts as still working in this window, so the timers keep running
        // while one is shown.
        var helpDialog = System.Windows.Application.Current.Windows
            .OfType<ModalDialog>()
            .FirstOrDefault(m => m.IsHelpDialog);

        if (helpDialog == null)
        {
            _sessionTimer.Pause();
            TabViewVm.PauseActiveTabSessionTimer();
        }
        else
        {
            // The popup close is recorded only when the help dialog's owner has popup info shown.
            if (DialogManager.GetIsPopupInfoShown(helpDialog.Owner))
            {
                Statistic.Add(StatActionType.TslPopupInfoClosed, builder =>
                {
                    builder.WithProperty("popupName", helpDialog.MessageLevel);
                });
            }
        }
    }

    protected override async void OnActivated(EventArgs e)
    {
        base.OnActivated(e);

        _sessionTimer.Resume();
        TabViewVm.ResumeActiveTabSessionTimer();

        TimeZoneHelper.Instance.Actualize();

        // Table contents and controller state load in parallel; the spinner stays until both
        // finish, and this repeats on every activation.
        await Task.WhenAll(TabViewVm.LoadTablesContentAsync(), _stateController.InitializeAsync())
            .RunWithLoader(PellaTia.Resources.SchedulerSpinner_Loading);
    }


    private void TasksTableVm_OnTasksUpdated(object? sender, EventArgs e)
    {
        // For metrics we only want to calculate the tasks present at open, not continiously
        TabViewVm.MasterTableVm.TasksTableVm.TasksUpdated -= TasksTableVm_OnTasksUpdated;

        var tasks = TabViewVm.MasterTableVm.TasksTableVm.SchedulerTasks;
        var totalTasksCount = tasks.Count;
        // Counts come from each task's ErrorsMessageLevel, so a task at Error is not also counted
        // as a warning; for example, 10 tasks with 2 at Error and 3 at Warning report 10, 2 and 3.
        var tasksWithErrorsCount = tasks.Count(t => t.ErrorsMessageLevel == MessageLevel.Error);
        var tasksWithWarningsCount = tasks.Count(t => t.ErrorsMessageLevel == MessageLevel.Warning);

        Statistic.Add(StatActionType.TslTasksReceived, builder =>
        {
            builder.WithProperty("numberOfTasks", totalTasksCount)
                .WithProperty("tasksWithErrors", tasksWithErrorsCount)
                .WithProperty("tasksWithWarnings", tasksWithWarningsCount);
        });
    }

    private async void NotifyQueuedTask(TaskRunEventArgs args)
    {
        // If not created or cancel requested is skipped
        if (args.Operation != TaskRunOperationType.Update ||
            args.TaskRun.State.State is not (TaskRunStateEnum.Created or TaskRunStateEnum.CancelingRequestedWhileInQueue))
            return;

        var queuedTask = new Context("NotifyQueuedTask");
        var taskRun = args.TaskRun;

        // The cache can veto the toast for this run before any loading happens.
        if (await _cache.ShouldSkipQueuedNotification(queuedTask, args.TaskRun))
            return;

        // TaskDefinition can be used to get a task display name without obfuscation, if loads fail use run name
        var task = (await _cache.GetTaskDefinitionAsync(queuedTask, taskRun.Header.Definition.Uuid)).Item2;
        var loadedTaskRun = (await _cache.GetTaskRunAsync(queuedTask, taskRun.Uuid)).Item2;
        var taskName = task?.DisplayName.Value ?? loadedTaskRun?.TaskName;

        ToastNotificationService.NotifyLocal(new ToastNotificationArgs
        {
            Level = (int)MessageLevel.Info,
            Message = string.Format(PellaTia.Resources.Scheduler_ToastNotification_TaskQueued, taskName)
        });
    }

    private void MainWindow_OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Swallowing Tab stops it from moving keyboard focus anywhere in the window; Escape clears
        // keyboard focus.
        if (e.Key == Key.Tab)
            e.Handled = true;

        if (e.Key == Key.Escape)
            Keyboard.ClearFocus();
    }

    /// <summary>
    /// Only used to track duration (we actually never close the window).
    /// </summary>
    private void MainWindow_OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // If the details view model refuses to discard unsaved changes, closing is cancelled and
        // no statistics are recorded.
        var vm = TabViewVm.MasterTableVm.TaskDetailsVm;

        if (vm != null)
        {
            var allowDiscard = vm.RequestToDiscardChanges();

            if (!allowDiscard)
            {
                e.Cancel = true;
                return;
            }
        }

        // Timers are paused before Elapsed is read so the values stay fixed, then reset so a later
        // session starts from zero.
        _sessionTimer.Pause();
        TabViewVm.MasterTableVm.SessionTimer.Pause();
        TabViewVm.UpcomingTableVm.SessionTimer.Pause();
        TabViewVm.HistoryTableVm.SessionTimer.Pause();

        var windowWorkDuration = _sessionTimer.Elapsed.TotalSeconds;
        var masterTableUsageDuration = TabViewVm.MasterTableVm.SessionTimer.Elapsed.TotalSeconds;
        var upcomingTableUsageDuration = TabViewVm.UpcomingTableVm.SessionTimer.Elapsed.TotalSeconds;
        var historyTableUsageDuration = TabViewVm.HistoryTableVm.SessionTimer.Elapsed.TotalSeconds;

        _sessionTimer.Reset();
        TabViewVm.MasterTableVm.SessionTimer.Reset();
        TabViewVm.UpcomingTableVm.SessionTimer.Reset();
        TabViewVm.HistoryTableVm.SessionTimer.Reset();

        Statistic.Add(StatActionType.TslDuration, builder =>
        {
            // Window duration is truncated to whole seconds, while the per-tab durations stay
            // fractional.
            builder.WithDuration((long)windowWorkDuration)
                .WithProperty("tasksUsage", masterTableUsageDuration)
                .WithProperty("upcomingUsage", upcomingTableUsageDuration)
                .WithProperty("historyUsage", historyTableUsageDuration)
                .WithProperty("fullScreen", WindowState == WindowState.Maximized)
                .WithProperty("windowHeight", ActualHeight)
                .WithProperty("windowWidth", ActualWidth)
                .WithProperty("screenHeight", SystemParameters.PrimaryScreenHeight)
                .WithProperty("screenWidth", SystemParameters.PrimaryScreenWidth)
                .WithProperty("DPI", VisualTreeHelper.GetDpi(this).PixelsPerInchX);
        });

        // If we don't close manually, wait for aws to finish sending cached statictics
        Statistic.Send();
    }
}
