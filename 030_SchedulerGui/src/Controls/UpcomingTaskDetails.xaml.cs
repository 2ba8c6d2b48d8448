/*
 * Code-behind for an upcoming-task details panel that scrolls back to the top on each visibility
 * change, logs a statistic on go-to-task clicks and relays skip clicks as an event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using amazon.lib;
using SharedGui.Extensions;
using Scheduler.Gui.ViewModels;
using SharedGui.Scheduler.Data.Type;
using vim;

namespace Scheduler.Gui.Controls;

public partial class UpcomingTaskDetails : UserControl
{
    public UpcomingTaskDetails()
    {
        InitializeComponent();

        // Resetting on every show or hide makes the panel reopen at the top after earlier
        // scrolling.
        IsVisibleChanged += OnIsVisibleChanged;
    }

    public event EventHandler? SkipButtonClicked;

    public UpcomingTaskDetailsViewModel? ViewModel => DataContext as UpcomingTaskDetailsViewModel;

    public void ResetScroll()
    {
        var scrollViewer = this.FindVisualChild<ScrollViewer>();
        scrollViewer?.ScrollToTop();
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        ResetScroll();
    }

    private void GoToTaskButton_OnClick(object sender, RoutedEventArgs e)
    {
        // With no view model of this type there is no task to describe, so nothing is recorded.
        if (ViewModel == null) return;

        Statistic.Add(StatActionType.SchedulerClickGoToTask, builder => builder
            .WithProperty("sourceTab", TabType.Upcoming)
            .WithProperty("taskType", ViewModel.OriginalTask.Header.Type));
    }

    private void SkipButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The panel does no skipping itself; subscribers handle it.
        SkipButtonClicked?.Invoke(this, EventArgs.Empty);
    }
}
