/*
 * Shows the history of task runs through a CollectionViewSource whose filter is driven by the
 * Filter dependency property. Row clicks and date-filter changes are passed to the owner as
 * events. Column resizes and reorders are recorded as usage statistics, with resizes debounced by
 * a timer. The view is refreshed when Filter changes and when the projects list finishes loading,
 * because the project check depends on that load.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using amazon.lib;
using Scheduler.Gui.ViewModels;
using Scheduler.Proto;
using SharedGui.Behaviors;
using SharedGui.CustomControls;
using SharedGui.Data;
using SharedGui.Extensions;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.Extensions;
using SharedGui.Scheduler.ViewModels;
using vim;
using vim.AppOp;
using StatisticEventBuilder = amazon.lib.StatisticEvent.StatisticEventBuilder;
using DataGrid = SharedGui.CustomControls.DataGrid;
using UserControl = System.Windows.Controls.UserControl;

namespace Scheduler.Gui.Controls
{
	public partial class TaskRunsTable : UserControl
	{
		/// <summary>
		/// Each new Filter value refreshes the view, so CollectionViewSource_OnFilter runs again
		/// for every run.
		/// </summary>
		public static readonly DependencyProperty FilterProperty =
			DependencyProperty.Register(nameof(Filter), typeof(FilterData), typeof(TaskRunsTable),
				new PropertyMetadata(null, Filter_OnChanged));

		/// <summary>
		/// Drag-resizing a column fires many width changes, and this delay merges them into a
		/// single statistic.
		/// </summary>
		private readonly DispatcherTimer _columnWidthChangedDebounceTimer = new DispatcherTimer
		{
			Interval = TimeSpan.FromMilliseconds(200)
		};

		private CollectionViewSource TaskRunsCollectionViewSource { get; }
		private DataGridColumn _lastChangedColumn;
		
		public event System.EventHandler<TaskRunViewModel> RowClicked;
		public event System.EventHandler<DatesFilterChangedArgs> DatesFilterChanged;

		public TaskRunsTable()
		{
			InitializeComponent();

			TaskRunsCollectionViewSource = FindResource("TaskRunsCollectionViewSource") as CollectionViewSource;
			// The load-ended callback is queued to the thread pool, and ProjectsList_OnLoaded then
			// switches back to the UI thread before it touches the view.
			RevisionControl.OnProjectsListLoadEnded += () => Task.Run(ProjectsList_OnLoaded);
			_columnWidthChangedDebounceTimer.Tick += DebounceTimer_OnTick;
		}

		public FilterData Filter
		{
			get => (FilterData) GetValue(FilterProperty);
			set => SetValue(FilterProperty, value);
		}

		private static void Filter_OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is not TaskRunsTable taskRunsTable) return;
			taskRunsTable.TaskRunsCollectionViewSource?.View?.Refresh();
		}

		private void TaskRunsDataGrid_OnRowClicked(object sender, RowClickedEventArgs e)
		{
			if (e.Item is not TaskRunViewModel taskRun) return;

			// The horizontal offset is saved before RowClicked so the owner's reaction does not
			// scroll the grid sideways. The handler unhooks itself, so the offset is restored
			// after the next layout pass only.
			var scrollViewer = TaskRunsDataGrid.FindVisualChild<ScrollViewer>();
			var horizontalOffset = scrollViewer?.HorizontalOffset ?? 0;

			void OnTaskRunsDataGridOnLayoutUpdated(object o, System.EventArgs eventArgs)
			{
				TaskRunsDataGrid.LayoutUpdated -= OnTaskRunsDataGridOnLayoutUpdated;
				scrollViewer?.ScrollToHorizontalOffset(horizontalOffset);
			}

			TaskRunsDataGrid.LayoutUpdated += OnTaskRunsDataGridOnLayoutUpdated;
			RowClicked?.Invoke(this, taskRun);
		}

		private void DatesFilter_OnChanged(object sender, DatesFilterChangedArgs e)
		{
			DatesFilterChanged?.Invoke(this, e);
		}

		private void CollectionViewSource_OnFilter(object sender, FilterEventArgs e)
		{
			if (e.Item is not TaskRunViewModel taskRun) return;
			// With no filter, or an empty one, every run is shown.
			if (Filter == null || Filter.IsEmpty())
			{
				e.Accepted = true;
				return;
			}

			// While a run's project provider is still loading, the project check passes. After
			// loading ends, the refresh in ProjectsList_OnLoaded applies it.
			var projectPassedFilter = !taskRun.ProjectItemProvider.IsFinished ||
			                          !Filter.ProjectNames.Any() ||
			                          Filter.ProjectNames.Contains(taskRun.ProjectName);
			// Each list that is empty leaves its criterion unrestricted, and the criteria are
			// combined with AND.
			var statePassedFilter = !Filter.States.Any() || Filter.States.Contains(taskRun.State);
			var taskTypePassedFilter = !Filter.TaskTypes.Any() || Filter.TaskTypes.Contains(taskRun.TaskTypeString);
			var textPassedFilter = taskRun.TaskName.Contains(Filter.Text, StringComparison.OrdinalIgnoreCase) ||
			                       taskRun.ProjectName.Contains(Filter.Text, StringComparison.OrdinalIgnoreCase);
			e.Accepted = statePassedFilter && projectPassedFilter && taskTypePassedFilter && textPassedFilter;
		}

		private async Task ProjectsList_OnLoaded()
		{
			await AsyncUtil.SynchronizationContextUI;
			TaskRunsCollectionViewSource?.View?.Refresh();
		}

		private void DataGrid_OnLoaded(object sender, RoutedEventArgs e)
		{
			if (sender is not System.Windows.Controls.DataGrid dataGrid) return;

			foreach (var column in dataGrid.Columns)
			{
				var descriptor = DependencyPropertyDescriptor.FromProperty(DataGridColumn.WidthProperty,
					typeof(DataGridColumn));
				// Remove comes before Add so a second Loaded event does not attach the width
				// handler twice to the same column.
				descriptor?.RemoveValueChanged(column, DataGridColumn_OnWidthChanged);
				descriptor?.AddValueChanged(column, DataGridColumn_OnWidthChanged);
			}
		}

		private void DataGridColumn_OnWidthChanged(object sender, System.EventArgs e)
		{
			if (sender is not DataGridColumn column) return;

			_lastChangedColumn = column;
			// Restarting the timer begins a new 200 ms wait, so only the column from the last
			// change in a burst is reported.
			_columnWidthChangedDebounceTimer.Stop();
			_columnWidthChangedDebounceTimer.Start();
		}

		private void DebounceTimer_OnTick(object sender, System.EventArgs e)
		{
			// The timer keeps ticking after a report, and this check makes those ticks do nothing
			// until another width change happens.
			if (_lastChangedColumn == null) return;

			var column = _lastChangedColumn;
			_lastChangedColumn = null;

			var id = column.GetId();
			Statistic.Add(StatActionType.ScheduleColumnResized, builder => builder
				.WithProperty("sourceTab", TabType.History)
				.WithProperty("column", id)
				.WithProperty("newSize", column.ActualWidth));
		}

		private void TasksDataGrid_OnColumnReordered(object sender, DataGridColumnEventArgs e)
		{
			if (sender is not System.Windows.Controls.DataGrid taskRunsDataGrid) return;

			// Ids are taken in the order the user sees the columns. OfType drops any id that is
			// not a HistoryTableColumns value.
			var ids = taskRunsDataGrid.Columns
				.OrderBy(c => c.DisplayIndex)
				.Select(c => c.GetId())
				.OfType<HistoryTableColumns>()
				.Select(i => i.ToString())
				.ToList();

			Statistic.Add(StatActionType.ScheduleColumnsSetChanged, builder => builder
				.WithProperty("sourceTab", TabType.History)
				.WithProperty("columnSet", ids as ICollection<string>));
		}
	}
}
