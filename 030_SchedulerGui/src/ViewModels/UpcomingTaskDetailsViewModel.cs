/*
 * Holds the upcoming task whose details are shown and the commands a details view binds to. Every
 * property is set through init and defaults to null!, so whoever builds the view model must supply
 * all of them.
 */
using amazon.lib;
using System.Windows;
using PellaTia;
using Scheduler.Gui.Extensions;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Library.Wrappers;
using SharedGui.Commands;
using SharedGui.Commands.Async;
using SharedGui.Scheduler.ViewModels;

namespace Scheduler.Gui.ViewModels
{
	public class UpcomingTaskDetailsViewModel : TaskDetailsViewModel
	{
		// task for which we display details
		public UpcomingTaskViewModel OriginalUpcomingTaskVm { get; init; } = null!;

		// commands
		public AsyncCommand<UpcomingTaskViewModel, ResultInfo> SkipCommand { get; init; } = null!;
		public AsyncCommand<UpcomingTaskViewModel, ResultInfo> UndoSkipCommand { get; init; } = null!;
		/// <summary>
		/// Cancel and go-to take the underlying ISchedulerTask, while skip and undo-skip take the
		/// UpcomingTaskViewModel.
		/// </summary>
		public AsyncCommand<ISchedulerTask, ResultInfo> CancelCommand { get; init; } = null!;
		public Command<ISchedulerTask> GoToTaskCommand { get; init; } = null!;
		public Command CloseCommand { get; init; } = null!;
	}
}
