/*
 * Code-behind for the task queue popup. It filters queue items by the search box text through the
 * TasksQueueItemsSource collection view. It closes the popup when the user clicks elsewhere in the
 * window, moves the window or presses close. On each opening it reloads the queue through the view
 * model and records a usage statistic. The queue and window hooks are attached whenever the data
 * context changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using amazon.lib;
using SharedGui.Extensions;
using SharedGui.Scheduler.ViewModels;
using vim;

namespace SharedGui.Scheduler.Controls;

public partial class TasksQueueControl
{
    private readonly CollectionViewSource? _collectionViewSource;

    public TasksQueueControl()
    {
        InitializeComponent();

        // This stays null if the resource is missing or is not a CollectionViewSource, which is
        // why every refresh uses null-conditional access.
        _collectionViewSource = FindResource("TasksQueueItemsSource") as CollectionViewSource;

        DataContextChanged += (_, _) =>
        {
            if (ViewModel != null)
            {
                ViewModel.Queue.CollectionChanged += (_, e) =>
                {
                    // Replace and Move trigger a refresh so the filter is reapplied to changed
                    // entries; other actions are left to the view's own handling.
                    switch (e.Action)
                    {
                        case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                        case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                            _collectionViewSource?.View?.Refresh();
                            break;
                    }
                };
            }

            // GetWindow returns null while the control is not inside a window, and in that case
            // the mouse and location hooks are not attached.
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.PreviewMouseDown += MainWindow_OnPreviewMouseDown;
                window.LocationChanged += Window_OnLocationChanged;
            }
        };
    }

    private TasksQueueViewModel? ViewModel => DataContext as TasksQueueViewModel;

    private void MainWindow_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        var queueToggler = this.FindVisualChild<ToggleButton>();
        // A press on the toggle button returns early, so opening and closing are left to the
        // toggle.
        if (queueToggler?.IsMouseOver == true)
        {
            return;
        }

        var queuePopup = this.FindVisualChild<Popup>();
        // Any other press outside the popup closes it; presses inside keep it open.
        if (queuePopup is { IsMouseOver: false })
        {
            queuePopup.IsOpen = false;
        }
    }

    private void Window_OnLocationChanged(object sender, EventArgs e) => TaskQueuePopupList.IsOpen = false;

    private void CloseButton_OnClick(object sender, RoutedEventArgs e) => TaskQueuePopupList.IsOpen = false;

    private async void TaskQueuePopupList_OnOpened(object sender, EventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        // The queue is loaded before counting, so the statistic reflects the freshly loaded list.
        await ViewModel.LoadQueueAsync();

        // Task types are made distinct: for three tasks of types A, A and B, numberOfTasks is 3
        // and taskTypes holds two entries.
        var tasksTypes = ViewModel.Queue
            .Select(i => i.TaskRun.TaskType)
            .ToHashSet();
        Statistic.Add(StatActionType.ToggleSchedulerQueue, builder => builder
            .WithProperty("numberOfTasks", ViewModel.Queue.Count)
            .WithProperty("taskTypes", tasksTypes.Select(t => t.ToString()).ToList()));
    }

    private void SearchBox_OnTextChanged(object sender, TextChangedEventArgs e) => _collectionViewSource?.View?.Refresh();

    private void TaskQueueItemsSource_OnFilter(object sender, FilterEventArgs e)
    {
        if (e.Item is not TasksQueueItemViewModel itemViewModel)
        {
            return;
        }

        // The match is a case-insensitive substring test on the trimmed search text, so empty or
        // blank text accepts every item. Items of another type keep the default acceptance.
        e.Accepted = itemViewModel.TaskName.Contains(SearchBox.Text.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
