/*
 * Code-behind with three collection-view filters. Each one accepts only import-task view models of
 * a single link type, so one task source can feed three separate lists. Any item that is not a
 * SchedulerImportTaskViewModel is rejected by all three.
 */
using Scheduler.Library.Tasks.Export;
using System.Windows.Data;
using BribeRo.ViewModels;

namespace BribeRo.Views
{
	/// <summary>
	/// Interaction logic for SchedulerImportTasksListsView.xaml
	/// </summary>
	public partial class SchedulerImportTasksListsView
	{
		public SchedulerImportTasksListsView()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Accepts only tasks linked to all selected files.
		/// </summary>
		private void SchedulerDefaultTasks_OnFilter(object sender, FilterEventArgs e)
		{
			var item = e.Item as SchedulerImportTaskViewModel;
			if (item != null)
				e.Accepted = (item.LinkType == ImportTasksLinkType.AllSelectedFiles);
			else
				e.Accepted = false;
		}

		private void SchedulerSomeSelectedFilesTasks_OnFilter(object sender, FilterEventArgs e)
		{
			var item = e.Item as SchedulerImportTaskViewModel;
			if (item != null)
				e.Accepted = (item.LinkType == ImportTasksLinkType.SomeOfSelectedFiles);
			else
				e.Accepted = false;
		}

		private void SchedulerSameTypeFilesTasks_OnFilter(object sender, FilterEventArgs e)
		{
			var item = e.Item as SchedulerImportTaskViewModel;
			if (item != null)
				e.Accepted = (item.LinkType == ImportTasksLinkType.SameTypeFilesOnly);
			else
				e.Accepted = false;
		}
		
	}
}
