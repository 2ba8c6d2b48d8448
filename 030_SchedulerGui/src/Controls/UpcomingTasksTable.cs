/*
 * Shows upcoming tasks in a data grid backed by a filtered CollectionViewSource, and keeps the
 * grid's row selection, each task's IsSelected flag, the tri-state select-all checkbox and the
 * skip/undo-skip buttons in step. Grid selection changes flow into the view models, while row
 * checkboxes and the select-all checkbox flow back into rows and flags. When the filter changes,
 * the view is refreshed and stored selection is reapplied once layout settles. The selection
 * handler is detached around refreshes and bulk updates. Debounced column resizes and column
 * reorders are logged as statistics, and row clicks, date filter changes and skip clicks are
 * raised to the host.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using amazon.lib;
using Scheduler.Gui.ViewModels;
using SharedGui;
using SharedGui.Behaviors;
using SharedGui.Data;
using SharedGui.Extensions;
using SharedGui.Scheduler.Data;
using SharedGui.Scheduler.Extensions;
using vim;
using vim.AppOp;
using DataGridExtensions = SharedGui.Scheduler.Extensions.DataGridExtensions;
using Type = SharedGui.Scheduler.Data.Type;

namespace Scheduler.Gui.Controls;

public partial class UpcomingTasksTable : UserControl
{
    /// <summary>
    /// Setting Filter calls Filter_OnChanged, which refreshes the view so
    /// CollectionViewSource_OnFilter runs again with the new value.
    /// </summary>
    public static readonly DependencyProperty FilterProperty =
        DependencyProperty.Register(nameof(Filter), typeof(FilterData), typeof(UpcomingTasksTable),
            new PropertyMetadata(default, Filter_OnChanged));

    /// <summary>
    /// Each width change restarts this timer, so it ticks only after 200 ms with no further
    /// resizing, and a drag is logged once instead of on every step.
    /// </summary>
    private readonly DispatcherTimer _columnWidthChangedDebounceTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(200)
    };

    /// <summary>
    /// Set by each width change and cleared by the tick, so a tick with nothing pending logs
    /// nothing.
    /// </summary>
    private DataGridColumn? _lastChangedColumn;

    public UpcomingTasksTable()
    {
        InitializeComponent();

        // With the as-cast, a missing resource gives null, which every user of this property
        // checks.
        TasksCollectionViewSource = FindResource("TasksCollectionViewSource") as CollectionViewSource;

        // The refresh is queued through Task.Run, and ProjectsList_OnLoaded switches to the UI
        // context before touching the view. This re-filters once projects load, because the filter
        // hides tasks whose project is unavailable.
        RevisionControl.OnProjectsListLoadEnded += () => { _ = Task.Run(ProjectsList_OnLoaded); };

        // Only a data context of the expected view model type gets subscribed; other values are
        // ignored.
        DataContextChanged += (_, _) =>
        {
            if (ViewModel == null)
            {
                return;
            }

            ViewModel.PropertyChanged += ViewModelOnPropertyChanged;
        };

        UpcomingScheduleDataGrid.SelectionChanged += UpcomingScheduleDataGrid_OnSelectionChanged;
        _columnWidthChangedDebounceTimer.Tick += DebounceTimer_OnTick;
    }

    public event EventHandler<UpcomingTaskViewModel>? RowClicked;

    public event EventHandler? DatesFilterChanged;

    public event EventHandler? SkipButtonClicked;

    public CollectionViewSource? TasksCollectionViewSource { get; }

    private UpcomingTasksTableViewModel? ViewModel => DataContext as UpcomingTasksTableViewModel;

    public FilterData? Filter
    {
        get => (FilterData)GetValue(FilterProperty);
        set => SetValue(FilterProperty, value);
    }

    /// <summary>
    /// Sets the tri-state header checkbox from the tasks that pass the filter: all selected gives
    /// true, some gives null (indeterminate), none or an empty list gives false. For example, with
    /// 3 visible tasks and 1 selected, the box becomes indeterminate.
    /// </summary>
    private void UpdateSelectedAllState()
    {
        if (TasksCollectionViewSource == null)
        {
            return;
        }

        var tasks = TasksCollectionViewSource.View.OfType<UpcomingTaskViewModel>().ToList();
        if (!tasks.Any())
        {
            SelectAllCheckBox.IsChecked = false;

            return;
        }

        if (tasks.All(i => i.IsSelected))
        {
            SelectAllCheckBox.IsChecked = true;

            return;
        }

        if (tasks.Any(i => i.IsSelected))
        {
            SelectAllCheckBox.IsChecked = null;
        }
        else
        {
            SelectAllCheckBox.IsChecked = false;
        }
    }

    /// <summary>
    /// The handler first switches to the UI context, because it sets grid properties, then reacts
    /// only to ViewType changes.
    /// </summary>
    private async void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        await AsyncUtil.SynchronizationContextUI;
        if (e.PropertyName != nameof(ViewModel.ViewType))
        {
            return;
        }

        if (ViewModel == null)
        {
            return;
        }

        // The default view allows multi-select; any other view type allows one row at a time.
        UpcomingScheduleDataGrid.SelectionMode = ViewModel.ViewType == Type.ViewType.Default
            ? DataGridSelectionMode.Extended
            : DataGridSelectionMode.Single;

        // Switching to the default view clears whatever row was selected in single mode.
        if (ViewModel.ViewType == Type.ViewType.Default)
        {
            UpcomingScheduleDataGrid.UnselectAll();
        }
    }

    private static void Filter_OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UpcomingTasksTable upcomingTasksTable)
        {
            return;
        }

        var dataGrid = upcomingTasksTable.UpcomingScheduleDataGrid;
        // The handler runs on the next layout pass, after the refreshed rows exist, and then
        // unhooks itself so it runs once per filter change.
        dataGrid.LayoutUpdated += OnLayoutUpdated;

        // While the view refreshes, the grid may drop or change selection; with the handler
        // detached, those changes cannot reset the tasks' IsSelected flags.
        dataGrid.SelectionChanged -= upcomingTasksTable.UpcomingScheduleDataGrid_OnSelectionChanged;
        upcomingTasksTable.TasksCollectionViewSource?.View?.Refresh();
        dataGrid.SelectionChanged += upcomingTasksTable.UpcomingScheduleDataGrid_OnSelectionChanged;

        void OnLayoutUpdated(object? sender, EventArgs eventArgs)
        {
            dataGrid.LayoutUpdated -= OnLayoutUpdated;
            var rows = dataGrid.GetAllRows();
            foreach (var row in rows)
            {
                if (row.DataContext is UpcomingTaskViewModel vm)
                {
                    // Restores each row's visual selection from its view model's flag, which
                    // survived the refresh.
                    row.IsSelected = vm.IsSelected;
                }
            }

            upcomingTasksTable.UpdateSelectedAllState();
        }
    }

    /// <summary>
    /// Makes the clicked row the only selection and notifies the host, keeping the horizontal
    /// scroll position the grid had before the click.
    /// </summary>
    private async void UpcomingScheduleDataGrid_OnRowClicked(object sender, RowClickedEventArgs e)
    {
        if (ViewModel == null)
        {
            return;
        }

        var row = e.Item;

        if (row is not UpcomingTaskViewModel vm)
        {
            return;
        }

        var scrollViewer = UpcomingScheduleDataGrid.FindVisualChild<ScrollViewer>();
        // The offset is captured now and reapplied on the next layout pass, after the selection
        // change.
        var horizontalOffset = scrollViewer?.HorizontalOffset ?? 0;

        UpcomingScheduleDataGrid.LayoutUpdated += OnLayoutUpdated;

        // All selection is cleared in the view model before the clicked item is selected, so only
        // this row stays selected.
        await ViewModel.UnselectAllAsync();
        UpcomingScheduleDataGrid.SelectedItem = vm;
        RowClicked?.Invoke(this, vm);
        return;

        void OnLayoutUpdated(object? o, EventArgs eventArgs)
        {
            UpcomingScheduleDataGrid.LayoutUpdated -= OnLayoutUpdated;
            scrollViewer?.ScrollToHorizontalOffset(horizontalOffset);
        }
    }

    private void DatesFilter_OnChanged(object? sender, DatesFilterChangedArgs e)
    {
        if (ViewModel == null)
        {
            return;
        }

        // A new date range resets the header checkbox before the host is told to reload.
        SelectAllCheckBox.IsChecked = false;
        DatesFilterChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Checks run in order: tasks whose project is unavailable are always hidden; a null or empty
    /// filter accepts everything else; otherwise the project, task type and text conditions must
    /// all hold.
    /// </summary>
    private void CollectionViewSource_OnFilter(object? sender, FilterEventArgs e)
    {
        if (e.Item is not UpcomingTaskViewModel task)
        {
            return;
        }

        if (task.ProjectItemProvider.IsUnavailable)
        {
            e.Accepted = false;
            return;
        }

        if (Filter == null || Filter.IsEmpty())
        {
            e.Accepted = true;
            return;
        }

        // The project name list constrains only tasks whose provider is finished; unfinished ones
        // pass this check.
        var isProjectNameMatch = !task.ProjectItemProvider.IsFinished ||
                                 !Filter.ProjectNames.Any() ||
                                 Filter.ProjectNames.Contains(task.ProjectName);
        var isTaskTypeMatch = !Filter.TaskTypes.Any() ||
                              Filter.TaskTypes.Contains(task.TaskTypeString);
        // Text is matched case-insensitively against either the task name or the project name, so
        // "abc" matches a task named "ABCd".
        var isTextMatch =
            task.TaskName.Contains(Filter.Text, StringComparison.OrdinalIgnoreCase) ||
            task.ProjectName.Contains(Filter.Text, StringComparison.OrdinalIgnoreCase);

        e.Accepted = isProjectNameMatch && isTaskTypeMatch && isTextMatch;
    }

    private async Task ProjectsList_OnLoaded()
    {
        await AsyncUtil.SynchronizationContextUI;
        TasksCollectionViewSource?.View?.Refresh();
    }

    private void DataGrid_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid grid)
        {
            return;
        }

        // Width change listeners are attached for every column each time Loaded fires. If the grid
        // loads again, the earlier listener is removed first, so each column keeps one.
        foreach (var column in grid.Columns)
        {
            var descriptor = DependencyPropertyDescriptor
                .FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn));
            descriptor?.RemoveValueChanged(column, DataGridColumn_OnWidthChanged);
            descriptor?.AddValueChanged(column, DataGridColumn_OnWidthChanged);
        }
    }

    /// <summary>
    /// Records which column changed and restarts the debounce interval.
    /// </summary>
    private void DataGridColumn_OnWidthChanged(object? sender, EventArgs e)
    {
        if (sender is not DataGridColumn column)
        {
            return;
        }

        _lastChangedColumn = column;
        _columnWidthChangedDebounceTimer.Stop();
        _columnWidthChangedDebounceTimer.Start();
    }

    /// <summary>
    /// The timer is not stopped here, so later ticks find the field null and return early.
    /// </summary>
    private void DebounceTimer_OnTick(object? sender, EventArgs e)
    {
        if (_lastChangedColumn == null)
        {
            return;
        }

        var column = _lastChangedColumn;
        _lastChangedColumn = null;
        var id = column.GetId();
        Statistic.Add(StatActionType.ColumnResizeScheduler, builder => builder
            .WithProperty("sourceTab", Type.TabType.Current)
            .WithProperty("column", id)
            .WithProperty("newSize", column.ActualWidth)
        );
    }

    /// <summary>
    /// Applies the header checkbox state to every visible task directly, with the selection handler
    /// detached so its per-item updates do not interfere.
    /// </summary>
    private void DataGrid_CheckBoxSelectAll_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkBox)
        {
            return;
        }

        if (ViewModel == null)
        {
            return;
        }

        if (TasksCollectionViewSource == null)
        {
            return;
        }

        UpcomingScheduleDataGrid.SelectionChanged -= UpcomingScheduleDataGrid_OnSelectionChanged;
        // An indeterminate (null) state counts as unchecked.
        var isChecked = checkBox.IsChecked == true;
        var tasks = TasksCollectionViewSource.View.OfType<UpcomingTaskViewModel>().ToList();

        foreach (var t in tasks)
        {
            t.IsSelected = isChecked;
        }

        // Undo-skip is offered only when checking selects at least one task and every visible task
        // is already skipped; otherwise the skip button shows.
        if (tasks.Count > 0 && tasks.All(i => i.IsSkipped) && isChecked)
        {
            SkipTasksButton.Visibility = Visibility.Collapsed;
            UndoSkipTasksButton.Visibility = Visibility.Visible;
        }
        else
        {
            SkipTasksButton.Visibility = Visibility.Visible;
            UndoSkipTasksButton.Visibility = Visibility.Collapsed;
        }

        UpdateSelectedAllState();
        // The count comes from the visible tasks' flags just set, since the grid's
        // SelectionChanged did not run.
        ViewModel.SelectedTasksCount = tasks.Count(t => t.IsSelected);
        UpcomingScheduleDataGrid.SelectionChanged += UpcomingScheduleDataGrid_OnSelectionChanged;
    }

    private void DataGridRow_CheckBox_OnChecked(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkBox)
        {
            return;
        }

        // Selecting the row fires the grid's SelectionChanged, which sets the task's flag and
        // updates the count and buttons.
        var row = checkBox.FindVisualParent<DataGridRow>();
        if (row != null)
        {
            row.IsSelected = true;
        }

        UpdateSelectedAllState();
    }

    private void DataGridRow_CheckBox_OnUnchecked(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkBox)
        {
            return;
        }

        var row = checkBox.FindVisualParent<DataGridRow>();
        if (row != null)
        {
            row.IsSelected = false;
        }

        UpdateSelectedAllState();
    }

    /// <summary>
    /// Copies added and removed grid selections into the tasks' flags, then recounts the selected
    /// tasks among all visible ones.
    /// </summary>
    private void UpcomingScheduleDataGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ViewModel == null)
        {
            return;
        }

        foreach (var t in e.AddedItems.OfType<UpcomingTaskViewModel>())
        {
            t.IsSelected = true;
        }

        foreach (var t in e.RemovedItems.OfType<UpcomingTaskViewModel>())
        {
            t.IsSelected = false;
        }

        var selected = TasksCollectionViewSource?.View
            ?.OfType<UpcomingTaskViewModel>()
            .Where(t => t.IsSelected)
            .ToList();

        ViewModel.SelectedTasksCount = selected?.Count ?? 0;

        // Undo-skip replaces skip when at least one task is selected and every selected task is
        // skipped.
        if (selected?.Count > 0 && selected.All(i => i.IsSkipped))
        {
            SkipTasksButton.Visibility = Visibility.Collapsed;
            UndoSkipTasksButton.Visibility = Visibility.Visible;
        }
        else
        {
            SkipTasksButton.Visibility = Visibility.Visible;
            UndoSkipTasksButton.Visibility = Visibility.Collapsed;
        }

        UpdateSelectedAllState();
    }

    private void SkipTasksButton_OnClick(object sender, RoutedEventArgs e)
    {
        SkipButtonClicked?.Invoke(this, EventArgs.Empty);
    }

    private void TasksDataGrid_OnColumnReordered(object? sender, DataGridColumnEventArgs e)
    {
        if (sender is not DataGrid dataGrid)
        {
            return;
        }

        // Column ids are listed in on-screen order by DisplayIndex; columns whose id is not an
        // UpcomingTableColumns value are dropped.
        var ids = dataGrid.Columns
            .OrderBy(c => c.DisplayIndex)
            .Select(DataGridExtensions.GetId)
            .OfType<UpcomingTableColumns>()
            .Select(i => i.ToString())
            .ToList();

        Statistic.Add(StatActionType.ColumnOrderScheduler, builder => builder
            .WithProperty("sourceTab", Type.TabType.Current)
            .WithProperty("columnSet", ids)
        );
    }
}
