/*
 * Shows the details of one task run and raises Closed when its close button is clicked. The
 * go-to-task and view-logs buttons each record a usage statistic tagged with the run's task type
 * and state. Each time visibility changes, the inner scroll viewer returns to the top.
 */
using System.Windows;
using System.Windows.Controls;
using amazon.lib;
using SharedGui.Extensions;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.ViewModels;
using vim;
using UserControl = System.Windows.Controls.UserControl;

namespace Scheduler.Gui.Controls
{
	public partial class TaskRunDetails : UserControl
	{
		public event System.EventHandler Closed;

		public TaskRunDetails()
		{
			InitializeComponent();
			// Each show or hide resets the scroll position, so a newly shown run never opens
			// partway down.
			IsVisibleChanged += OnIsVisibleChanged;
		}

		/// <summary>
		/// Null whenever DataContext is not a TaskRunViewModel, which is why the click handlers
		/// check it first.
		/// </summary>
		public TaskRunViewModel ViewModel => DataContext as TaskRunViewModel;

		public void ResetScroll()
		{
			var scrollViewer = this.FindVisualChild<ScrollViewer>();
			scrollViewer?.ScrollToTop();
		}

		private void CloseButton_OnClick(object sender, RoutedEventArgs e)
		{
			Closed?.Invoke(this, System.EventArgs.Empty);
		}

		private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			ResetScroll();
		}

		private void GoToTaskButton_OnClick(object sender, RoutedEventArgs e)
		{
			if (ViewModel == null) return;
			Statistic.Add(StatActionType.ScheduleHistoryDetailsGoToTaskClicked, builder => builder
				.WithProperty("sourceTab", TabType.History)
				.WithProperty("taskType", ViewModel.TaskType)
				.WithProperty("taskRunStatus", ViewModel.State));
		}
		
		private void ViewLogsButton_OnClick(object sender, RoutedEventArgs e)
		{
			if (ViewModel == null) return;
			Statistic.Add(StatActionType.ScheduleHistoryDetailsLogsClicked, builder => builder
				.WithProperty("taskType", ViewModel.TaskType)
				.WithProperty("taskRunStatus", ViewModel.State));
		}
	}
}
