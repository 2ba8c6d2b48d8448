/*
 * Loads enabled scheduled tasks from a cache client and expands each one into its occurrences
 * between Since and Until. It then rebuilds an observable collection of row view models on the UI
 * context. A one-slot semaphore serializes FindAsync, UnselectAllAsync and LoadTasksAsync, and
 * FillLoadedTasksAsync runs while LoadTasksAsync still holds that slot. The rebuild keeps
 * selection and SelectedTask by matching task Uuid and scheduled time, and it records project
 * references and task type strings for the filter lists. HasTasks and TotalTasksCount follow the
 * collection through its change event.
 */
using amazon.lib;
using static amazon.lib.RevisionControl;
using PellaTia;
using Scheduler.Gui.Extensions;
using Scheduler.Library.Cache;
using Scheduler.Library.Extensions;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Library.Wrappers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using vim;
using static vim.AppOp.AsyncUtil;
using SharedGui.Commands;
using SharedGui.Commands.Async;
using SharedGui.ViewModels;
using FilterData = Scheduler.Gui.ViewModels.FilterData;

namespace Scheduler.Gui.ViewModels
{
	public class UpcomingTasksTableViewModel : BaseViewModel
	{
		private int _selectedTasksCount;
		private int _totalTasksCount;
		private SharedGui.Scheduler.Data.Type.ViewType _viewType;
		private UpcomingTaskViewModel? _selectedTask;
		private FilterData _filter = new FilterData();
		private bool _datesFilterEnabled = true;
		private TimeSpan _dateFilterInterval = TimeSpan.FromDays((double)14);
		private DateTime _since;
		private DateTime _until;
		private bool _hasTasks;
		private bool _hasUnsupportedTasks;
		private bool _hasUnsupportedSkippedTasks;

		// for thread safe access
		private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1);

		// project references of the loaded upcoming tasks
		private readonly Dictionary<vim.ProjectReferenceV2, ProjectItemProvider> _projectReferences = new();

		// temporary task types that are intended to be used to populate task type filter
		private readonly HashSet<string> _taskTypes = new();

		public ObservableCollection<UpcomingTaskViewModel> UpcomingTasks { get; } = new();

		public AsyncCommand<List<ResultInfo>> SkipTasksCommand { get; init; } = null!;
		public AsyncCommand<List<ResultInfo>> UndoSkipTasksCommand { get; init; } = null!;

		public int SelectedTasksCount
		{
			get => _selectedTasksCount;
			set => SetField(ref _selectedTasksCount, value);
		}

		public int TotalTasksCount
		{
			get => _totalTasksCount;
			set => SetField(ref _totalTasksCount, value);
		}

		public SharedGui.Scheduler.Data.Type.ViewType ViewType
		{
			get => _viewType;
			set => SetField(ref _viewType, value);
		}

		public UpcomingTaskViewModel? SelectedTask
		{
			get => _selectedTask;
			set => SetField(ref _selectedTask, value);
		}

		public FilterData Filter
		{
			get => _filter;
			set => SetField(ref _filter, value);
		}

		public bool DatesFilterEnabled
		{
			get => _datesFilterEnabled;
			set => SetField(ref _datesFilterEnabled, value);
		}

		/// <summary>
		/// Both bounds re-read the clock on each get: from today at midnight to the same calendar
		/// date ten years later.
		/// </summary>
		public DateTime DatesFilterMinDate => DateTime.Today;
		public DateTime DatesFilterMaxDate => DateTime.Today.AddYears(10);

		public TimeSpan DateFilterInterval
		{
			get => _dateFilterInterval;
			set => SetField(ref _dateFilterInterval, value);
		}

		public DateTime Since
		{
			get => _since;
			set => SetField(ref _since, value);
		}

		public DateTime Until
		{
			get => _until;
			set => SetField(ref _until, value);
		}

		// overall
		public bool HasTasks
		{
			get => _hasTasks;
			set => SetField(ref _hasTasks, value);
		}

		public bool HasUnsupportedTasks
		{
			get => _hasUnsupportedTasks;
			set => SetField(ref _hasUnsupportedTasks, value);
		}

		public bool HasUnsupportedSkippedTasks
		{
			get => _hasUnsupportedSkippedTasks;
			set => SetField(ref _hasUnsupportedSkippedTasks, value);
		}

		public UpcomingTasksTableViewModel()
		{
			// Subscribed once, so the Clear and every Add in FillLoadedTasksAsync each refresh
			// HasTasks and TotalTasksCount.
			UpcomingTasks.CollectionChanged += UpcomingTasks_OnCollectionChanged;
		}

		public void Filter_OnChanged(object? sender, FilterChangedEventArgs e)
		{
			// Assigns through the property rather than the field, so SetField runs for the new
			// filter data.
			Filter = e.Data;
		}

		public async Task<UpcomingTaskViewModel?> FindAsync(UpcomingTaskViewModel? taskVm)
		{
			// The semaphore keeps this lookup from reading the collection while a reload clears
			// and refills it.
			await _semaphore.WaitAsync().ConfigureAwait(false);
			try
			{
				// A match needs both the same Uuid and the same ScheduledDateTime, so a daily task
				// listed for Monday and Tuesday gives two rows and only the one with the caller's
				// date is returned; null input returns null.
				return taskVm != null ? UpcomingTasks.FirstOrDefault(t => t.Task.Uuid.Equals(taskVm.Task.Uuid)
				                                                          && t.ScheduledDateTime == taskVm.ScheduledDateTime) : null;
			}
			finally
			{
				_semaphore.Release();
			}
		}

		public async Task UnselectAllAsync()
		{
			await _semaphore.WaitAsync();
			try
			{
				// Moves onto the UI context before changing IsSelected on the rows.
				await SynchronizationContextUI;

				foreach (var item in UpcomingTasks.Where(t => t.IsSelected))
				{
					item.IsSelected = false;
				}
			}
			finally
			{
				_semaphore.Release();
			}
		}

		public async Task LoadTasksAsync(Scheduler.Library.Cache.CacheClientWorker cacheClientWorker)
		{
			await _semaphore.WaitAsync().ConfigureAwait(false);
			try
			{
				// A worker that is not ready is reconnected before the definitions query is sent.
				if (!cacheClientWorker.IsReady)
				{
					await cacheClientWorker.Reconnect();
				}

				var (result, taskDefinitions) = await cacheClientWorker.GetTaskDefinitionsWithLastTaskRunAsync(new vim.AppOp.Context("ClientCache"));

				// Switches to the UI context only on failure, in order to show the error dialog.
				if (!result.IsOk)
				{
					await SynchronizationContextUI;
					string title = Resources.Scheduler_UpcomingSchedule_UnableLoadUpcomingTasksDialog_Title;
					System.Windows.Application.Current.ShowErrorAndCloseOnCritical(title, result);
				}

				// DateFilter is enabled only when at least one enabled task is present
				DatesFilterEnabled = taskDefinitions.Any(r => r.Definition.Schedule.Enabled);

				// load the upcoming schedule of each enabled task for current filter until given
				// end time is reached, tasks with not supported configuration are only flagged
				var tasksSchedule = new List<UpcomingTask>();

				// Rows come only from definitions whose schedule is enabled and that parse to a
				// BaseSchedulerTask without unsupported configuration; an unsupported skip
				// condition only sets a flag, and the task is still listed.
				foreach (var r in taskDefinitions)
				{
					if (r.Definition.Schedule.Enabled)
					{
						var task = TaskConverter.TryParseProto(r.Definition);

						if (task is BaseSchedulerTask baseTask)
						{
							if (task.HasNotSupportedConfiguration())
							{
								// not supported task but parsed properly
								HasUnsupportedTasks = true;
							}
							else
							{
								if (task.SkipConditions.IsUnsupported())
								{
									// not supported skip condition
									HasUnsupportedSkippedTasks = true;
								}

								// fix since date with current date when today is selected
								var since = Since.Date == DateTime.Today ? DateTime.Now : Since;

								// get upcoming schedule for the task and append to the list
								var upcomingSchedule = baseTask
									.GetUpcomingSchedule(since, Until)
									.Select(t => new UpcomingTask(t.ScheduledTime, t.Task));
								// Occurrences are appended task after task, and nothing here sorts
								// them by time. With Since at today 00:00 and the clock at 10:30,
								// since becomes 10:30, so the window starts now rather than at
								// midnight.
								tasksSchedule.AddRange(upcomingSchedule);
							}
						}
					}
				}

				// Rebuilding while the semaphore is still held keeps FindAsync and
				// UnselectAllAsync from seeing a half-filled collection.
				await FillLoadedTasksAsync(tasksSchedule);
			}
			finally
			{
				_semaphore.Release();
			}
		}

		public IReadOnlyList<string> GetLoadedTasksProjectNames()
		{
			// Keeps distinct titles only; a null title from TryGetProjectTitle is kept as one null
			// entry, since HashSet allows null.
			HashSet<string> projectNames = new();

			foreach (var pair in _projectReferences)
			{
				string? projectTitle = pair.Value.TryGetProjectTitle();
				projectNames.Add(projectTitle);
			}

			return projectNames.ToList();
		}

		public IReadOnlyList<string> GetLoadedTasksTypes()
		{
			return _taskTypes.ToList();
		}

		private async Task FillLoadedTasksAsync(IEnumerable<UpcomingTask> tasks)
		{
			// Clearing and filling the observable collection happens on the UI context.
			await SynchronizationContextUI;

			// store here selected tasks so we restore the selection if they are still available
			var selectedTasks = ViewType == SharedGui.Scheduler.Data.Type.ViewType.Details && SelectedTask != null
				? new HashSet<UpcomingTask>(
					new UpcomingTask[] { new(SelectedTask.ScheduledDateTime, SelectedTask.Task) })
				: UpcomingTasks.Where(t => t.IsSelected)
				               .Select(t => new UpcomingTask(t.ScheduledDateTime, t.Task))
				               .ToHashSet();

			// The old SelectedTask is held so it can be swapped for its rebuilt counterpart below;
			// it is reassigned only when a new row matches.
			var upcomingTaskVm = SelectedTask;

			_projectReferences.Clear();
			_taskTypes.Clear();
			// Clear raises a single reset, so HasTasks reads false and TotalTasksCount reads zero
			// until the first row is added.
			UpcomingTasks.Clear();

			foreach (var task in tasks)
			{
				var projectItemProvider = task.Task.ProjectReference.GetProjectItemProvider();

				// A task whose project is unavailable is dropped before it reaches the rows,
				// project references or task types, so the filters list only what is shown.
				if (projectItemProvider.IsUnavailable)
				{
					continue;
				}

				// Selection survives the reload only when the HashSet finds an equal UpcomingTask,
				// so it depends on how UpcomingTask defines equality.
				var upcomingTask = new UpcomingTaskViewModel(task, projectItemProvider)
				{
					// retain selected tasks
					IsSelected = selectedTasks.Contains(task)
				};

				// store project for upcoming task if still available
				_projectReferences.TryAdd(upcomingTask.Task.ProjectReference, upcomingTask.ProjectItemProvider);

				// store task type for filtering
				_taskTypes.Add(upcomingTask.TaskTypeString);

				UpcomingTasks.Add(upcomingTask);

				// update selection to new instance since we reload tasks
				if (upcomingTaskVm?.Task.Uuid == upcomingTask.Task.Uuid &&
				    upcomingTaskVm.ScheduledDateTime == upcomingTask.ScheduledDateTime)
				{
					SelectedTask = upcomingTask;
				}
			}
		}

		private void UpcomingTasks_OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
		{
			HasTasks = UpcomingTasks.Any();
			TotalTasksCount = UpcomingTasks.Count;
		}
	}
}
