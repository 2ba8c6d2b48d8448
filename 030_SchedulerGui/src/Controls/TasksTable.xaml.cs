/*
 * Runs a WPF task table: a DataGrid fed by a CollectionViewSource, whose Filter handler tests each
 * TaskViewModel against the Filter dependency property. Selection lives in two places, the grid's
 * row selection and each task's IsSelected flag. The selection-changed, row checkbox and
 * select-all handlers copy one into the other and then recompute the three-state header checkbox.
 * Changing Filter detaches SelectionChanged around the view refresh and restores row selection on
 * the next layout pass. The ActiveColumns flags and the column combo box are kept in step both
 * ways, and column resizes, reorders, column-set changes and alert clicks are passed to
 * Statistic.Add.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using amazon.lib;
using Scheduler.Gui.ViewModels;
using SharedGui;
using SharedGui.CustomControls;
using SharedGui.Extensions;
using SharedGui.Scheduler.Controls;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.Extensions;
using SharedGui.Scheduler.Helpers;
using SharedGui.Scheduler.ViewModels;
using ralveto;
using vim;
using vim.AppOp;
using Type = System.Type;
using FilterData = Scheduler.Gui.ViewModels.FilterData;
using DataGrid = System.Windows.Controls.DataGrid;
using CheckBox = System.Windows.Controls.CheckBox;

namespace Scheduler.Gui.Controls;

public partial class TasksTable
{
    /// <summary>
    /// Every change runs Filter_OnChanged, which refreshes the view so
    /// CollectionViewSource_OnFilter re-tests every task against the new value.
    /// </summary>
    public static readonly DependencyProperty FilterProperty = DependencyProperty.Register(
        "Filter",
        typeof(FilterData),
        typeof(TasksTable),
        new PropertyMetadata(null, Filter_OnChanged)
    );

    /// <summary>
    /// Bit flags of the visible columns, starting at TasksTableColumns.Default; every change
    /// re-selects the matching entries in the column combo box.
    /// </summary>
    public static readonly DependencyProperty ActiveColumnsProperty = DependencyProperty.Register(
        "ActiveColumns",
        typeof(TasksTableColumns),
        typeof(TasksTable),
        new PropertyMetadata(TasksTableColumns.Default, OnActiveColumnsPropertyChanged)
    );

    /// <summary>
    /// Set by the width handler and cleared by the debounce tick, so only the last column resized
    /// in a burst is reported.
    /// </summary>
    private DataGridColumn _lastChangedColumn;
    /// <summary>
    /// Restarted on every width change, so it ticks only after widths have been still for 200 ms; a
    /// one-second splitter drag yields one report after the drag ends.
    /// </summary>
    private readonly DispatcherTimer _columnWidthChangedDebounceTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(200)
    };
    /// <summary>
    /// Snapshot of ActiveColumns taken when the column drop-down opens, compared on close to decide
    /// whether a column-set statistic is sent.
    /// </summary>
    private TasksTableColumns _activeColumnPrev;

    /// <summary>
    /// Only the flags listed here can be toggled from the column combo box; its items are these
    /// KeyValuePair entries, which is what the combo selection handler casts them to.
    /// </summary>
    public Dictionary<TasksTableColumns, string> TasksTableColumnsFilterSource { get; } = new()
    {
        { TasksTableColumns.Project,        PellaTia.Resources.Scheduler_TasksTable_ProjectColumn },
        { TasksTableColumns.TaskType,       PellaTia.Resources.Scheduler_TasksTable_TaskTypeColumn },
        { TasksTableColumns.Schedule,       PellaTia.Resources.Scheduler_TasksTable_ScheduleColumn },
        { TasksTableColumns.AverageDuration,PellaTia.Resources.Scheduler_TasksTable_AverageDurationColumn },
        { TasksTableColumns.NextRun,        PellaTia.Resources.Scheduler_TasksTable_NextRunDateColumn },
        { TasksTableColumns.LastRun,        PellaTia.Resources.Scheduler_TasksTable_LastRunDateColumn },
        { TasksTableColumns.LastRunStatus,  PellaTia.Resources.Scheduler_TasksTable_LastRunStatusColumn },
    };

    public TasksTable()
    {
        InitializeComponent();

        // The as cast gives null if the resource isn't a CollectionViewSource, which is why the
        // handlers below check this property for null.
        TasksCollectionViewSource = FindResource(nameof(TasksCollectionViewSource)) as CollectionViewSource;

        DataContextChanged += OnDataContextChanged;
        // The handler is started on a thread-pool task and its result is discarded;
        // ProjectsList_OnLoaded awaits the UI context itself before refreshing.
        RevisionControl.OnProjectsListLoadEnded += () => _ = Task.Run(ProjectsList_OnLoaded);
        _columnWidthChangedDebounceTimer.Tick += DebounceTimer_OnTick;
    }

    private CollectionViewSource TasksCollectionViewSource { get; }

    /// <summary>
    /// Null whenever DataContext is not a TasksTableViewModel, so handlers check it before use.
    /// </summary>
    private TasksTableViewModel ViewModel => DataContext as TasksTableViewModel;

    public event EventHandler<TaskViewModel> RowClicked;
    public event EventHandler CreatingTask;

    public FilterData Filter
    {
        get => (FilterData) GetValue(FilterProperty);
        set => SetValue(FilterProperty, value);
    }

    public TasksTableColumns ActiveColumns
    {
        get => (TasksTableColumns) GetValue(ActiveColumnsProperty);
        set => SetValue(ActiveColumnsProperty, value);
    }

    /// <summary>
    /// Uses only tasks that pass the current filter: none visible or none selected gives false, all
    /// selected gives true, some selected gives null (indeterminate); e.g. 3 visible tasks with 2
    /// selected gives null.
    /// </summary>
    private void UpdateSelectedAllState()
    {
        if( TasksCollectionViewSource == null )
        {
            return;
        }

        var tasks = TasksCollectionViewSource.View.OfType<TaskViewModel>().ToList();

        if( tasks.Any() == false )
        {
            SelectAllCheckBox.IsChecked = false;
        }
        else if( tasks.All(i => i.IsSelected) )
        {
            SelectAllCheckBox.IsChecked = true;
        }
        else if( tasks.Any(i => i.IsSelected) )
        {
            SelectAllCheckBox.IsChecked = null;
        }
        else
        {
            SelectAllCheckBox.IsChecked = false;
        }
    }

    /// <summary>
    /// Selects every combo entry whose flag is set in ActiveColumns; with only Project and NextRun
    /// set, just those two entries end up selected.
    /// </summary>
    private void UpdateColumnsFilter()
    {
        var selected = TasksTableColumnsFilterSource
                      .Where(kvp => ActiveColumns.HasFlag(kvp.Key))
                      .ToList();

        DataGridColumnFilter.SelectItems(selected);
    }

    /// <summary>
    /// With several messages the dialog title follows the task's level (any level other than
    /// Warning or Error uses the info title); with exactly one, that message's title and
    /// description go to the dialog for the level, and unknown levels fall back to a warning
    /// dialog.
    /// </summary>
    private static void ShowMessageList(TaskViewModel taskVm)
    {
        if( taskVm.Messages.Any() == false )
        {
            return;
        }
        
        string title;
        object content;

        if( taskVm.Messages.Count > 1 )
        {
            title = taskVm.ErrorsMessageLevel switch
            {
                MessageLevel.Warning => string.Format(PellaTia.Resources.Scheduler_TasksTable_Warnings, taskVm.Name),
                MessageLevel.Error   => string.Format(PellaTia.Resources.Scheduler_TasksTable_Errors,   taskVm.Name),
                _                    => string.Format(PellaTia.Resources.Scheduler_TasksTable_Infos,    taskVm.Name),
            };

            content = new MessageListControl
            {
                Messages = taskVm.Messages.ToList()
            };

            ModalDialog.Show(title, content);

            return;
        }

        TaskMessage message = taskVm.Messages.First();
        title   = message.Title;
        content = message.Description;

        switch (taskVm.ErrorsMessageLevel)
        {
            case MessageLevel.Error:
                ModalDialog.ShowError(title, content);
                break;
            case MessageLevel.Warning:
                ModalDialog.ShowWarning(title, content);
                break;
            case MessageLevel.Info:
                ModalDialog.ShowInfo(title, content);
                break;
            default:
                ModalDialog.ShowWarning(title, content);
                break;
        }
    }

    #region Event Handlers
    /// <summary>
    /// Does nothing unless the new DataContext is a TasksTableViewModel; otherwise wires the view
    /// model's events to the grid.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if( ViewModel == null )
        {
            return;
        }

        // Replace and Move neither add nor remove items, so the view is refreshed explicitly to
        // re-run the filter on the changed items.
        ViewModel.SchedulerTasks.CollectionChanged += (_, args) =>
        {
            switch (args.Action)
            {
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Move:
                    TasksCollectionViewSource?.View?.Refresh();
                break;
            }
        };

        ViewModel.TasksUpdated += (_, _) =>
        {
            UpdateSelectedAllState();
        };

        // Only scrolls when a task is selected; clearing the selection leaves the scroll position
        // alone.
        ViewModel.TaskSelected += (_, _) =>
        {
            if( ViewModel.SelectedTask != null )
            {
                TasksDataGrid.ScrollIntoView(ViewModel.SelectedTask);
            }
        };

        ViewModel.PropertyChanged += ViewModelOnPropertyChanged;
    }

    /// <summary>
    /// The grid is changed only after awaiting AsyncUtil.SynchronizationContextUI, and only for the
    /// ViewType property.
    /// </summary>
    private async void ViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        await AsyncUtil.SynchronizationContextUI;

        if( e.PropertyName == "ViewType" && ViewModel != null)
        {
            // Draft view allows multi-row selection and starts with nothing selected; any other
            // view type allows a single row.
            TasksDataGrid.SelectionMode = ViewModel.ViewType == ViewType.Draft ? DataGridSelectionMode.Extended : DataGridSelectionMode.Single;
            if(ViewModel.ViewType == ViewType.Draft)
            {
                TasksDataGrid.UnselectAll();
            }
        }
    }

    private static void OnActiveColumnsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if( d is not TasksTable tasksTable )
        {
            return;
        }

        tasksTable.UpdateColumnsFilter();
    }

    private static void Filter_OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if( d is not TasksTable tasksTable )
        {
            return;
        }

        // По событию LayoutUpdated восстанавливает выделенные строки
        // потому что при вызове TasksCollectionViewSource?.View?.Refresh(); событие SelectionChanged
        // срабатывает с неверным результатом - выделение сбрасывается на GUID
        void OnLayoutUpdated(object sender, EventArgs eventArgs)
        {
            // Detaching first makes the restore run once, on the first layout pass after the
            // refresh below.
            tasksTable.TasksDataGrid.LayoutUpdated -= OnLayoutUpdated;

            // Only rows the grid currently shows as selected are visited; each is set back to its
            // task's IsSelected, so a row wrongly selected after the refresh is deselected.
            var rows = tasksTable.TasksDataGrid
                                 .GetAllRows()
                                 .Where(r => r.IsSelected);

            foreach( var row in rows )
            {
                if( row.DataContext is TaskViewModel taskVm )
                {
                    row.IsSelected = taskVm.IsSelected;
                }
            }

            tasksTable.UpdateSelectedAllState();
        }

        tasksTable.TasksDataGrid.LayoutUpdated += OnLayoutUpdated;

        // SelectionChanged is detached around Refresh so the selection change raised by the
        // refresh is not copied into the tasks' IsSelected flags; the LayoutUpdated handler above
        // then corrects the rows.
        tasksTable.TasksDataGrid.SelectionChanged -= tasksTable.TasksDataGrid_OnSelectionChanged;
        tasksTable.TasksCollectionViewSource?.View?.Refresh();
        tasksTable.TasksDataGrid.SelectionChanged += tasksTable.TasksDataGrid_OnSelectionChanged;
    }

    private void ButtonCreateNewTask_OnClick(object sender, RoutedEventArgs e)
    {
        CreatingTask?.Invoke(this, EventArgs.Empty);
    }

    #region DataGrid

    /// <summary>
    /// With Delta 120 and WheelScrollLines 3, scrollAmount is 360, so wheeling up moves the offset
    /// 360 to the left and wheeling down moves it right.
    /// </summary>
    private void TasksDataGrid_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if( sender is not DataGrid dataGrid )
        {
            return;
        }

        // Only when the Shift key is pressed
        if( Keyboard.IsKeyDown(Key.LeftShift) == false
         && Keyboard.IsKeyDown(Key.RightShift) == false
          )
        {
            return;
        }
        
        // Find the ScrollViewer inside the DataGrid
        var scrollViewer = dataGrid.FindVisualChild<ScrollViewer>();
        
        if( scrollViewer == null ) return;
        
        // Map the vertical wheel scroll to horizontal scroll
        var scrollAmount = e.Delta * SystemParameters.WheelScrollLines;

        // Scroll horizontally instead of vertically
        scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - scrollAmount);

        // Mark event as handled to prevent vertical scrolling
        e.Handled = true;
    }

    /// <summary>
    /// Clicking a row makes it the only selection: the horizontal offset is saved, the view model
    /// clears all selection, the clicked item is selected, and RowClicked is raised.
    /// </summary>
    private async void TasksDataGrid_OnRowClicked(object sender, SharedGui.Behaviors.RowClickedEventArgs e)
    {
        if( ViewModel == null )
        {
            return;
        }

        if( e.Item is not TaskViewModel vm )
        {
            return;
        }

        var scrollViewer       = TasksDataGrid.FindVisualChild<ScrollViewer>();
        // Falls back to 0 when the grid has no ScrollViewer, so the restore then scrolls to the
        // left edge.
        var horizontalOffset   = scrollViewer?.HorizontalOffset ?? 0;

        // Ставим пост-обработчик для возврата
        // на прошлую позицию по горизонтальному проскроллу
        void OnLayoutUpdated(object o, EventArgs eventArgs)
        {
            TasksDataGrid.LayoutUpdated -= OnLayoutUpdated;

            scrollViewer?.ScrollToHorizontalOffset(horizontalOffset);
        }

        TasksDataGrid.LayoutUpdated += OnLayoutUpdated;

        // Awaited before SelectedItem is set so the clicked task is selected after the clear.
        await ViewModel.UnselectAllAsync();

        TasksDataGrid.SelectedItem = vm;

        RowClicked?.Invoke(this, vm);
    }

    /// <summary>
    /// Setting row.IsSelected goes through the grid's selection, so SelectionChanged updates the
    /// task flag and the selected count.
    /// </summary>
    private void DataGridRow_CheckBox_OnChecked(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkBox)
        {
            return;
        }

        var row = checkBox.FindVisualParent<DataGridRow>();

        if( row != null )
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
        if( row != null )
        {
            row.IsSelected = false;
        }

        UpdateSelectedAllState();
    }

    /// <summary>
    /// Statistic.Add gets the task's level and its messages' LocKey values before the dialog is
    /// shown.
    /// </summary>
    private void DataGrid_AlertButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        var row = button.FindVisualParent<DataGridRow>();

        if (row?.DataContext is not TaskViewModel taskViewModel)
        {
            return;
        }

        var messages = taskViewModel.Messages.Select(m => m.LocKey).ToList();

        Statistic.Add
        (
            StatActionType.AlertButtonClick,
            builder => builder
                      .WithProperty("alertType",     taskViewModel.ErrorsMessageLevel)
                      .WithProperty("alertMessages", messages)
        );

        ShowMessageList(taskViewModel);
    }
    
    /// <summary>
    /// SelectionChanged is detached during the bulk change so SelectAll and UnselectAll don't
    /// recount per item; an indeterminate (null) checkbox reads as false, and only tasks that pass
    /// the filter are changed.
    /// </summary>
    private void DataGrid_CheckBoxSelectAll_OnClick(object sender, RoutedEventArgs e)
    {
        if( sender is not CheckBox checkBox )
        {
            return;
        }

        if( ViewModel == null )
        {
            return;
        }

        if( TasksCollectionViewSource == null )
        {
            return;
        }

        TasksDataGrid.SelectionChanged -= TasksDataGrid_OnSelectionChanged;

        var isChecked = checkBox.IsChecked.GetValueOrDefault();
        var tasks     = TasksCollectionViewSource.View.OfType<TaskViewModel>().ToList();

        foreach( var task in tasks )
        {
            task.IsSelected = isChecked;
        }

        if( isChecked )
        {
            TasksDataGrid.SelectAll();
        }
        else
        {
            TasksDataGrid.UnselectAll();
        }

        UpdateSelectedAllState();

        // Set directly because the handler was detached; e.g. 5 visible tasks checked gives 5,
        // unchecked gives 0.
        ViewModel.SelectedTasksCount = isChecked ? tasks.Count : 0;

        TasksDataGrid.SelectionChanged += TasksDataGrid_OnSelectionChanged;
    }

    /// <summary>
    /// Copies only the added and removed items into IsSelected, then recounts across all
    /// SchedulerTasks, hidden ones included; e.g. 2 already selected plus 1 added gives 3.
    /// </summary>
    private void TasksDataGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ViewModel == null)
        {
            return;
        }

        if (TasksCollectionViewSource == null)
        {
            return;
        }

        foreach (var taskVm in e.AddedItems.OfType<TaskViewModel>())
        {
            taskVm.IsSelected = true;
        }

        foreach (var taskVm in e.RemovedItems.OfType<TaskViewModel>())
        {
            taskVm.IsSelected = false;
        }

        ViewModel.SelectedTasksCount = ViewModel.SchedulerTasks.Count(t => t.IsSelected);

        UpdateSelectedAllState();
    }

    #endregion DataGrid

    #endregion Event Handlers

    #region CollectionView

    /// <summary>
    /// No filter, or an empty one, accepts every task; otherwise a task must pass all four tests
    /// below.
    /// </summary>
    private void CollectionViewSource_OnFilter(object sender, FilterEventArgs e)
    {
        if ( e.Item is not TaskViewModel task )
        {
            return;
        }

        if (Filter == null || Filter.IsEmpty())
        {
            e.Accepted = true;
            return;
        }

        // The project-name test only applies to tasks whose ProjectItemProvider reports finished;
        // unfinished ones always pass, as do all tasks when no project names are chosen.
        var isFinished   = !task.ProjectItemProvider.IsFinished || !Filter.ProjectNames.Any() || Filter.ProjectNames.Contains(task.ProjectName);
        var isType       = !Filter.TaskTypes.Any()             || Filter.TaskTypes.Contains(task.TaskTypeShortString);
        var isAlertLevel = !Filter.AlertLevels.Any()           || Filter.AlertLevels.Contains(task.ErrorsMessageLevel);
        // Case-insensitive substring match on name or project name; Filter.Text "rep" matches a
        // task named "Report", and empty text matches every task.
        var isIn         = task.Name.Contains(Filter.Text, StringComparison.OrdinalIgnoreCase)
                        || task.ProjectName.Contains(Filter.Text, StringComparison.OrdinalIgnoreCase);

        e.Accepted = isFinished
                && isType
                && isAlertLevel
                && isIn;
    }

    #endregion CollectionView

    #region ProjectList
    /// <summary>
    /// Refreshing once the project list has loaded re-runs the filter, whose project test reads
    /// each provider's IsFinished.
    /// </summary>
    private async Task ProjectsList_OnLoaded()
    {
        await AsyncUtil.SynchronizationContextUI;
        TasksCollectionViewSource?.View?.Refresh();
    }

    #endregion ProjectList

    #region DataGrid

    /// <summary>
    /// Removing before adding keeps repeated Loaded events from attaching the width handler twice
    /// to a column.
    /// </summary>
    private void DataGrid_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid dataGrid)
        {
            return;
        }

        foreach (DataGridColumn column in dataGrid.Columns)
        {
            var propertyDescriptor = DependencyPropertyDescriptor.FromProperty(
                DataGridColumn.WidthProperty,
                typeof(DataGridColumn));

            propertyDescriptor?.RemoveValueChanged(column, DataGridColumn_OnWidthChanged);
            propertyDescriptor?.AddValueChanged(column, DataGridColumn_OnWidthChanged);
        }
    }

    /// <summary>
    /// Only the column is remembered here; the statistic is sent by the timer tick.
    /// </summary>
    private void DataGridColumn_OnWidthChanged(object sender, EventArgs e)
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
    /// The timer keeps ticking after this, but clearing _lastChangedColumn makes later ticks return
    /// early until another width change; the width sent is ActualWidth at tick time.
    /// </summary>
    private void DebounceTimer_OnTick(object sender, EventArgs e)
    {
        if (_lastChangedColumn == null)
        {
            return;
        }

        var column = _lastChangedColumn;
        _lastChangedColumn = null;

        var id = column.GetId();

        Statistic.Add
        (
            StatActionType.TableColumnWidthChanged,
            builder => builder
                      .WithProperty("sourceTab", TabType.Tasks)
                      .WithProperty("column",    id)
                      .WithProperty("newSize",   column.ActualWidth)
        );
    }

    #endregion DataGrid

    #region ColumnVisibilityFilter

    /// <summary>
    /// Brings the combo selection in line with ActiveColumns once the combo box exists.
    /// </summary>
    private void DataGridColumnFilter_OnLoaded(object sender, RoutedEventArgs e)
    {
        if( sender is not MultiSelectComboBox )
        {
            return;
        }

        UpdateColumnsFilter();
    }

    private void DataGridColumnFilter_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if( sender is not MultiSelectComboBox )
        {
            return;
        }

        // Added entries set their flag; e.g. Project plus an added NextRun gives Project|NextRun.
        foreach( KeyValuePair<TasksTableColumns, string> kvp in e.AddedItems )
        {
            if( ActiveColumns.HasFlag(kvp.Key) == false )
            {
                ActiveColumns |= kvp.Key;
            }
        }

        foreach( KeyValuePair<TasksTableColumns, string> kvp in e.RemovedItems )
        {
            // The HasFlag guard keeps the XOR from setting a bit that is already clear; removing
            // NextRun from Project|NextRun leaves Project.
            if( ActiveColumns.HasFlag(kvp.Key) )
            {
                ActiveColumns ^= kvp.Key;
            }
        }

        // Если список колонок слишком длинный
        // то вылезет горизонтальный скрол
        // двигаем горизонтальный скрол в крайнее состояние
        // чтобы была видна только колонка фильтра
        var scrollViewer = TasksDataGrid.FindVisualChild<ScrollViewer>();
        // ScrollableWidth is the largest horizontal offset, so this scrolls fully right.
        scrollViewer?.ScrollToHorizontalOffset(scrollViewer.ScrollableWidth);
    }

    #endregion ColumnVisibilityFilter

    /// <summary>
    /// Saved so the close handler can tell whether the user changed the column set while the list
    /// was open.
    /// </summary>
    private void DataGridColumnFilter_OnDropDownOpened(object sender, EventArgs e)
    {
        _activeColumnPrev = ActiveColumns;
    }

    /// <summary>
    /// Nothing is sent when the set is unchanged. Otherwise every nonzero enum value whose bits are
    /// all set is listed by name, so values made of several flags appear too when all their bits
    /// are set.
    /// </summary>
    private void DataGridColumnFilter_OnDropDownClosed(object sender, EventArgs e)
    {
        if (_activeColumnPrev == ActiveColumns)
        {
            return;
        }

        var columnSet = Enum.GetValues(typeof(TasksTableColumns)).Cast<TasksTableColumns>()
                                .Where(v => v != 0 && ActiveColumns.HasFlag(v))
                                .Select(i => i.ToString())
                                .ToList();

        Statistic.Add
        (
            StatActionType.TableColumnSetChanged,
            builder => builder
                      .WithProperty("sourceTab",  TabType.Tasks)
                      .WithProperty("columnSet",  columnSet)
        );
    }

    /// <summary>
    /// Lists visible columns in display order; a column whose GetId result is not a
    /// TasksTableColumns is dropped by OfType.
    /// </summary>
    private void TasksDataGrid_OnColumnReordered(object sender, DataGridColumnEventArgs e)
    {
        if (sender is not DataGrid dataGrid)
        {
            return;
        }

        var ids = dataGrid.Columns
                          .Where(c => c.Visibility == Visibility.Visible)
                          .OrderBy(c => c.DisplayIndex)
                          .Select(c => c.GetId())
                          .OfType<TasksTableColumns>()
                          .Select(i => i.ToString())
                          .ToList();

        Statistic.Add
        (
            StatActionType.TableColumnsReordered,
            builder => builder
                      .WithProperty("sourceTab",  TabType.Tasks)
                      .WithProperty("columnSet",  ids)
        );
    }
}
