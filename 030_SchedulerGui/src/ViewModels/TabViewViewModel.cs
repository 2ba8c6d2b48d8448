/*
 * Holds the scheduler window's child view models and keeps the selected tab in step with them.
 * Setting SelectedTabType activates only the matching table and, for a logged-in user, loads that
 * tab's content in the background with a loading indicator. Go-to-task requests from the upcoming
 * and history tables switch to the master tab and open the task there. A scheduler state change to
 * any state other than Elevated first closes the open task details or asks to discard them, and is
 * cancelled if the user keeps them. The timer methods pause or resume only the selected tab's
 * session timer.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using SharedGui.ViewModels;
using PellaTia;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.ViewModels;
using SharedGui.Extensions;
using vim.AppOp;
using Scheduler.Library.StatisticEvent;
using Scheduler.Library.Tasks;
using Scheduler.Library.Wrappers;

namespace Scheduler.Gui.ViewModels;

public class TabViewViewModel : BaseViewModel
{
    private TabType _selectedTabType;

    public TabViewViewModel(
        MasterTableViewModel masterTableVm,
        UpcomingTableViewModel upcomingTableVm,
        HistoryTableViewModel historyTableVm,
        ProgressViewModel progressVm,
        TasksQueueViewModel tasksQueueVm,
        TopBarViewModel topBarVm)
    {
        MasterTableVm = masterTableVm;
        UpcomingTableVm = upcomingTableVm;
        HistoryTableVm = historyTableVm;
        ProgressVm = progressVm;
        TasksQueueVm = tasksQueueVm;
        TopBarVm = topBarVm;

        UpcomingTableVm.GoToTask += OnGoToTask;
        HistoryTableVm.GoToTask += OnGoToTask;
        
        // When no table is active yet, assigning the current default tab runs the setter so that
        // tab is activated and loaded.
        if (!MasterTableVm.IsActive && !UpcomingTableVm.IsActive && !HistoryTableVm.IsActive)
        {
            SelectedTabType = _selectedTabType;
        }

        TopBarVm.SchedulerStateChanging +=
            TopBarViewModel_OnSchedulerStateChanging;
    }
    
    public TabType SelectedTabType
    {
        get => _selectedTabType;
        set
        {
            // Activation and loading below run even when the value is unchanged, which the
            // constructor relies on.
            SetField(ref _selectedTabType, value);

            MasterTableVm.IsActive = value == TabType.Master;
            UpcomingTableVm.IsActive = value == TabType.Upcoming;
            HistoryTableVm.IsActive = value == TabType.History;

            if (!vim.UserInfo.IsLogin)
            {
                return;
            }

            // Loading runs on a thread-pool task and is not awaited, so the setter returns before
            // the content arrives.
            Task.Run(LoadTablesContentAsync).RunWithLoader(Resources.SchedulerSpinner_Loading, TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
    }

    public MasterTableViewModel MasterTableVm { get; }
    public UpcomingTableViewModel UpcomingTableVm { get; }
    public HistoryTableViewModel HistoryTableVm { get; }
    public ProgressViewModel ProgressVm { get; }
    public TasksQueueViewModel TasksQueueVm { get; }
    public TopBarViewModel TopBarVm { get; }

    public void PauseActiveTabSessionTimer()
    {
        // The switch has no default arm, so any TabType other than these three throws
        // SwitchExpressionException.
        var sessionTimer = _selectedTabType switch
        {
            TabType.Master => MasterTableVm.SessionTimer,
            TabType.Upcoming => UpcomingTableVm.SessionTimer,
            TabType.History => HistoryTableVm.SessionTimer
        };
        sessionTimer.Pause();
    }

    public void ResumeActiveTabSessionTimer()
    {
        var sessionTimer = _selectedTabType switch
        {
            TabType.Master => MasterTableVm.SessionTimer,
            TabType.Upcoming => UpcomingTableVm.SessionTimer,
            TabType.History => HistoryTableVm.SessionTimer
        };
        sessionTimer.Resume();
    }

    public Task LoadTablesContentAsync()
    {
        // History loads task runs rather than tasks, and other tab types fall back to an already
        // completed task through NotImplementedFeature.
        var task = SelectedTabType switch
        {
            TabType.Master => MasterTableVm.LoadTasksAsync(), 
            TabType.Upcoming => UpcomingTableVm.LoadTasksAsync(),
            TabType.History => HistoryTableVm.LoadTaskRunsAsync(),
            _ => NotImplementedFeature.WithDefault(Task.CompletedTask)
        };
        return task;
    }

    private void OnGoToTask(object sender, ISchedulerTask task)
    {
        // Setting the tab first activates the master table and starts its load, and opening the
        // task is not awaited.
        SelectedTabType = TabType.Master;
        MasterTableVm.SelectAndOpenTaskAsync(task).ConfigureAwait(false);
    }

    private void TopBarViewModel_OnSchedulerStateChanging(object sender, SchedulerStateChangingArgs e)
    {
        // Entering the elevated state leaves open task details untouched.
        if (e.NewState == ralveto.SchedulerState.Elevated)
        {
            return;
        }
        
        switch (SelectedTabType)
        {
            case TabType.Master:
            {
                if (MasterTableVm.TaskDetailsVm is not null)
                {
                    // Details are dropped only if the user agrees to discard changes, otherwise
                    // the state change is marked as cancelled.
                    if (MasterTableVm.TaskDetailsVm.RequestToDiscardChanges())
                    {
                        MasterTableVm.TaskDetailsVm = null;
                    }
                    else
                    {
                        e.Cancel = true;
                    }
                }

                break;
            }
            case TabType.Upcoming:
            {
                // Upcoming task details are closed without asking.
                UpcomingTableVm.UpcomingTaskDetailsVm = null;
                break;
            }
        }
    }
}
