/*
 * Picks a concrete view model factory by task type, builds the task details view model with it and
 * calls Init. For existing tasks it also applies project options once the header's project item
 * provider has an item. Unknown task types throw ArgumentOutOfRangeException.
 */
using System;
using SharedGui.Scheduler.Args;
using SharedGui.Scheduler.ViewModels;

namespace SharedGui.Scheduler.Factories
{
	public class TaskDetailsViewModelFactory<TTaskDetailsViewModel> : BaseViewModelFactory<TTaskDetailsViewModel, TaskDetailsViewModelArgs>
		where TTaskDetailsViewModel : TaskDetailsViewModel, new()
	{
		public override TTaskDetailsViewModel CreateEmpty(TaskDetailsViewModelArgs args)
		{
			IViewModelFactory taskDetailsViewModelFactory = args.TaskType switch
			{
				global::Scheduler.Proto.TaskType.ExportNwf => new ExportTaskDetailsViewModelFactory<TTaskDetailsViewModel>(),
				global::Scheduler.Proto.TaskType.ImportModels => new ImportModelsViewModelFactory(),
				global::Scheduler.Proto.TaskType.ClashDetection => new ClashDetectionTaskDetailsViewModelFactory(),
				_ => throw new ArgumentOutOfRangeException(nameof(args.TaskType), args.TaskType, "CreateEmpty"),
			};
			// The cast requires the chosen factory to produce a TTaskDetailsViewModel, and Init
			// runs before the caller gets the view model.
			var taskDetailsVm = (TTaskDetailsViewModel)taskDetailsViewModelFactory.CreateEmpty(args);
			taskDetailsVm.Init();
			return taskDetailsVm;
		}

		public override TTaskDetailsViewModel CreateFromTaskData(TaskDetailsViewModelArgs args)
		{
			// The same switch as in CreateEmpty, so both paths must stay in step when a task type
			// is added.
			IViewModelFactory taskDetailsViewModelFactory = args.TaskType switch
			{
				global::Scheduler.Proto.TaskType.ExportNwf => new ExportTaskDetailsViewModelFactory<TTaskDetailsViewModel>(),
				global::Scheduler.Proto.TaskType.ImportModels => new ImportModelsViewModelFactory(),
				global::Scheduler.Proto.TaskType.ClashDetection => new ClashDetectionTaskDetailsViewModelFactory(),
				_ => throw new ArgumentOutOfRangeException(nameof(args.TaskType), args.TaskType, "CreateFromTaskData"),
			};
			var taskDetailsVm = (TTaskDetailsViewModel)taskDetailsViewModelFactory.CreateFromTaskData(args);
			taskDetailsVm.Init();
			// A null provider skips this step, and a null item leaves the persistent and project
			// options unchanged.
			taskDetailsVm.TaskHeaderVm.EvvirelProjectItemProvider?.AddOnLoadedOrInvoke((_, item) =>
				{
					if (item != null)
					{
						taskDetailsVm.SetPersistentAndProjectOptions(item.Reference, false);
					}
				});

			return taskDetailsVm;
		}
	}
}
