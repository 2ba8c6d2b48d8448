/*
 * Code-behind for the export view. Once loaded, it hooks the parent window's activation events and
 * passes them on to the view model. When the window really closes, it unhooks them and sends
 * statistics. It also filters the scheduler task list by the search text and scrolls the task
 * details back to the top when they are shown.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BribeRo.ViewModels;
using SharedGui.CustomControls;
using SharedGui.Extensions;
using amazon.lib;
using vim;
using SchedulerTaskDetailsControl = BribeRo.Controls.SchedulerTaskDetailsControl;

namespace BribeRo.Views
{
	using Statistic = amazon.lib.Statistic;
	using Window = System.Windows.Window;
	/// <summary>
	/// Interaction logic for PublishToEvvirelView.xaml
	/// </summary>
	public partial class PublishToEvvirelView
	{
		public PublishToEvvirelView()
		{
			InitializeComponent();
		}

		private void PublishToEvvirelView_OnLoaded(object sender, RoutedEventArgs e)
		{
			// If the view has no parent window, nothing is hooked and the view model gets no
			// activation calls.
			Window parentWindow = this.GetWindow();
			if (parentWindow == null)
			{
				return;
			}
			parentWindow.Activated    += ParentWindow_Activated;
			parentWindow.Deactivated  += ParentWindow_Deactivated;
			parentWindow.Closing      += ParentWindow_OnClosing;
		}

		private void ParentWindow_Activated(object sender, EventArgs e)
		{
			// If DataContext is not this view model, the call does nothing.
			var viewModel = DataContext as PublishToEvvirelViewModel;
			viewModel?.Activated();
		}

		private void ParentWindow_Deactivated(object sender, EventArgs e)
		{
			var viewModel = DataContext as PublishToEvvirelViewModel;
			viewModel?.Deactivated();
		}

		private void ParentWindow_OnClosing(object sender, CancelEventArgs e)
		{
			var parentWindow = sender as Window;
			if (parentWindow == null)
			{
				return;
			}
			// If an earlier handler has cancelled the close, the handlers stay attached and no
			// statistics are sent, because the window stays open.
			if (e.Cancel)
			{
				return;
			}
			parentWindow.Activated   -= ParentWindow_Activated;
			parentWindow.Deactivated -= ParentWindow_Deactivated;
			parentWindow.Closing     -= ParentWindow_OnClosing;
			// Sent only after the handlers are detached, on a close that has not been cancelled.
			Statistic.Send();
		}

		private void SearchBox_OnTextChanged(object sender, TextChangedEventArgs e)
		{
			var searchBox = sender as SearchBox;
			if (searchBox == null)
			{
				return;
			}
			// Trimming keeps leading and trailing spaces from changing the filter, so "  abc "
			// filters the same as "abc".
			SchedulerTasksListsView.Filter(searchBox.Text.Trim());
		}

		private void SchedulerTaskDetails_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			object newValue = e.NewValue;
			// Returns only when the details become hidden. A NewValue that is not a bool falls
			// through to the scroll.
			if (newValue is bool && (bool)newValue == false)
			{
				return;
			}
			// Each task shown in the details panel starts scrolled to the top.
			ScrollViewer scrollViewer = TaskDetailsControl.FindVisualChild<ScrollViewer>();
			scrollViewer?.ScrollToTop();
		}

		private void SearchBox_OnLostFocus(object sender, RoutedEventArgs e)
		{
			Statistic.Add(StatActionType.GuiSearchExportToEvvirelTabView);
		}
	}
}
