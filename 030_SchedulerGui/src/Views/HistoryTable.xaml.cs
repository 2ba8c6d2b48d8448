/*
 * Code-behind for the history view. Clicking a task run loads its messages into the view model,
 * selects the run and records a statistic. Closing the details clears the selection, and changing
 * the date filter reloads the runs. Each handler does nothing while DataContext is not a
 * HistoryTableViewModel.
 */
using System;
using System.Windows.Controls;
using amazon.lib;
using SharedGui.Data;
using SharedGui.Scheduler.ViewModels;
using Scheduler.Gui.ViewModels;
using vim;

namespace Scheduler.Gui.Views;

public partial class HistoryTable
{
    public HistoryTable()
    {
        InitializeComponent();
    }

    private HistoryTableViewModel? ViewModel => DataContext as HistoryTableViewModel;

    private async void TaskRunsTable_OnRowClicked(object? sender, TaskRunViewModel tasRunVm)
    {
        if (ViewModel == null)
            return;

        // Reset scroll if selected a different task
        if (TaskRunDetails.ViewModel?.Uuid != tasRunVm.Uuid)
            TaskRunDetails.ResetScroll();

        // The selection changes only after the messages have finished loading.
        await ViewModel.LoadTaskRunMessagesAsync(tasRunVm);
        ViewModel.SelectedTaskRunVm = tasRunVm;

        Statistic.Add(StatActionType.TslTaskRunOpened, builder =>
        {
            builder.WithProperty("taskType", tasRunVm.TaskType)
                .WithProperty("taskRunStatus", tasRunVm.StatusString)
                .WithProperty("taskDuration", tasRunVm.Duration.TotalSeconds);
        });
    }

    private void TaskRunDetails_OnClosed(object? sender, EventArgs e)
    {
        if (ViewModel == null)
            return;

        ViewModel.SelectedTaskRunVm = null;
    }

    private async void TaskRunsTable_OnDatesFilterChanged(object? sender, DatesFilterChangedArgs e)
    {
        if (ViewModel == null)
            return;

        await ViewModel.LoadTaskRunsAsync();
    }
}
