/*
 * Builds the list of scheduled import tasks that relate to the current selection of models. Each
 * task is shown as a SchedulerImportTaskViewModel. LoadTasksAsync reads task definitions and their
 * last runs from the cache worker, keeps those whose project matches the reference given to the
 * constructor, and classifies each one against SelectedModels and PathToExternalUuids. It then
 * wraps each kept task with the shared commands and an error message. The commands and the
 * selection come only through init properties, so they have to be set before loading. Every change
 * to SchedulerTasks recomputes the four Has* flags.
 */
using Scheduler.Library.Cache;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Export;
using SharedGui.Commands;
using SharedGui.Commands.Async;
using SharedGui.Scheduler.Args;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.ViewModels;
using SharedGui.ViewModels;
using ralveto.DataModels;
using vim.AppOp;
using vimexp;
using Scheduler.Library.Tasks.Helpers;
using SharedGui.Scheduler.Extensions;
using SharedGui.Scheduler.Helpers;

namespace BribeRo.ViewModels
{
	public class SchedulerImportTasksListsViewModel : BaseViewModel
	{
		/// <summary>
		/// Rows appear in load order. Each Clear or Add raises CollectionChanged, and the handler
		/// recomputes the Has* flags from it.
		/// </summary>
		public ObservableCollection<SchedulerImportTaskViewModel> SchedulerTasks { get; } = new();

		public SchedulerImportTasksListsViewModel(vim.ProjectReferenceV2 projectReference)
		{
			_projectReference = projectReference;

			// Subscribing here lets the flags follow every later change, including the first Clear
			// inside LoadTasksAsync.
			SchedulerTasks.CollectionChanged += SchedulerTasks_OnCollectionChanged;
		}

		public Command CreateCommand { get; init; }
		/// <summary>
		/// These command instances are handed unchanged to every row built in
		/// CreateSchedulerTaskViewModel.
		/// </summary>
		public AsyncCommand<SchedulerImportTaskViewModel, ResultInfo> EditCommand { get; init; }
		public AsyncCommand<SchedulerImportTaskViewModel, ResultInfo> DuplicateCommand { get; init; }
		public AsyncCommand<SchedulerImportTaskViewModel, ResultInfo> DeleteCommand { get; init; }
		public AsyncCommand<SchedulerImportTaskViewModel, ResultInfo> RunCommand { get; init; }
		/// <summary>
		/// Serves as the row's action button when a task matches only some selected files, or only
		/// files of the same type.
		/// </summary>
		public AsyncCommand<SchedulerImportTaskViewModel, Void> AddSelectedModelsCommand { get; init; }
		public AsyncCommand<IList<ImportResult>> ImportCommand { get; init; }
		public List<Model> SelectedModels { get; init; }
		public Dictionary<string, string> PathToExternalUuids { get; init; }

		public string CadPublicId { get; init; }

		private readonly vim.ProjectReferenceV2 _projectReference;

		/// <summary>
		/// This class shows the loading text until something outside it sets ProjectName.
		/// </summary>
		private string _projectName = PellaTia.Resources.LoadingProject;
		public string ProjectName
		{
			get => _projectName;
			set => SetField(ref _projectName, value);
		}

		/// <summary>
		/// Recomputed on every read. It needs SelectedModels to be non-empty, because First()
		/// throws on an empty list.
		/// </summary>
		public string ImportFilesFormat => GetFilesFormat();

		private bool _hasTasks;
		public bool HasTasks
		{
			get => _hasTasks;
			set => SetField(ref _hasTasks, value);
		}

		private bool _hasDefaultTasks;
		public bool HasDefaultTasks
		{
			get => _hasDefaultTasks;
			set => SetField(ref _hasDefaultTasks, value);
		}

		private bool _hasSomeOfSelectedFilesTasks;
		public bool HasSomeOfSelectedFilesTasks
		{
			get => _hasSomeOfSelectedFilesTasks;
			set => SetField(ref _hasSomeOfSelectedFilesTasks, value);
		}

		private bool _hasSameTypeFilesTasks;
		public bool HasSameTypeFilesTasks
		{
			get => _hasSameTypeFilesTasks;
			set => SetField(ref _hasSameTypeFilesTasks, value);
		}

		/// <summary>
		/// Load Tasks
		/// </summary>
		public async Task LoadTasksAsync(CacheClientWorker cacheClientWorker, CancellationToken cancellationToken = default)
		{
			#region Loading

			#region Load TasksList

			// The worker is reconnected before it is queried whenever it reports that it is not
			// ready.
			if (!cacheClientWorker.IsReady)
			{
				await cacheClientWorker.Reconnect();
			}

			#region Getting Tasks from cache if CacheClientWorker available
			(_, List<CacheClientWorker.TaskDefinitionWithLastTaskRun> taskDefinitionTaskRuns) =
				await cacheClientWorker.GetTaskDefinitionsWithLastTaskRunAsync(new vim.AppOp.Context("ClientCache") { CancellationToken = cancellationToken });

			// The current project item is resolved once, then compared against each definition's
			// project reference.
			var projectItem = await amazon.lib.RevisionControl.GetProjectItemAsync(_projectReference);
			// The parsed result is cast with as, so a definition that does not parse to an
			// ExportTask becomes null and is skipped in the loop.
			var taskTypeRunsList = taskDefinitionTaskRuns
				.Where(t => LinkedToCurrentProject(projectItem, t.Definition.Project))
				.Select(t => (TaskConverter.TryParseProto(t.Definition) as ExportTask, t.TaskRun))
				.ToList();
			#endregion

			#endregion

			// SchedulerTasks is only modified after this await on the UI synchronization context.
			await AsyncUtil.SynchronizationContextUI;

			// Clearing raises CollectionChanged, so all Has* flags drop to false before the list
			// is refilled.
			SchedulerTasks.Clear();

			foreach (var (task, lastTaskRun) in taskTypeRunsList)
			{
				// Tasks with no export models, or null ones, get no row.
				if (task?.ExportData?.Models == null || !task.ExportData.Models.Any())
				{
					continue;
				}

				var linkedTaskData = task.ExportData.GetTasksLinkType(SelectedModels, PathToExternalUuids);
				// NotRelated tasks are dropped here, so CreateSchedulerTaskViewModel only ever
				// receives the other three link types.
				if (linkedTaskData.LinkType == ImportTasksLinkType.NotRelated)
				{
					continue;
				}

				SchedulerImportTaskViewModel viewModel = await CreateSchedulerTaskViewModel(task, lastTaskRun, linkedTaskData, cancellationToken);

				// Contains relies on the equality of SchedulerImportTaskViewModel, so a row that
				// counts as equal to an existing one is not added twice.
				if (viewModel != default && !SchedulerTasks.Contains(viewModel))
				{
					SchedulerTasks.Add(viewModel);
				}

				// Cancellation is checked after each task, so rows that were already added stay in
				// the list.
				if (cancellationToken.IsCancellationRequested)
				{
					break;
				}
			}

			#endregion
		}

		/// <summary>
		/// Returns zero or more codes. For example, a failed last run on a project that cannot be
		/// found, with invalid details, gives LastRunFailed, InvalidTaskSettings,
		/// InvalidTaskSettings.
		/// </summary>
		private static async Task<ICollection<TaskErrorCode>> GetErrorFromTaskOrTaskRun(ISchedulerTask task, TaskRun taskRun, CancellationToken cancellationToken)
		{
			var resultErrors = new List<TaskErrorCode>();
			if (taskRun?.StateEnum == Scheduler.Proto.TaskRunStateEnum.TASK_RUN_STATE_FAILED
				|| !string.IsNullOrEmpty(taskRun?.ErrorMessage))
			{
				resultErrors.Add(TaskErrorCode.LastRunFailed);
			}
			var projectItem = await amazon.lib.RevisionControl.GetProjectItemBySchemaReferenceAsync(task.ProjectReference.Schema, task.ProjectReference.Value, cancellationToken);
			// On cancellation only the last-run check has been applied to the result.
			if (cancellationToken.IsCancellationRequested)
			{
				return resultErrors;
			}
			if (projectItem == null)
			{
				resultErrors.Add(TaskErrorCode.InvalidTaskSettings);
			}
			// A details view model is built only so that its IsValid check can judge the task's
			// settings.
			var bindedTaskDetailsViewModel = new ExportTaskDetailsViewModelArgs
			{
				Task = task,
				ViewsAndWorksets = new(),
				AccessRights = await task.GetLinkedAccessRightsAsync(),
				IsCadRunning = true,
			}.Create<TaskDetailsViewModel>();
			// The title is null when the project lookup found nothing.
			bindedTaskDetailsViewModel.TaskHeaderVm.EvvirelProjectName = projectItem?.Title;
			if (!bindedTaskDetailsViewModel.IsValid())
			{
				resultErrors.Add(TaskErrorCode.InvalidTaskSettings);
			}

			return resultErrors;
		}

		/// <summary>
		/// File references match only local projects, by path; Cloud and BucketName references
		/// match only cloud projects. For example, a Cloud reference checked against a local
		/// project gives false.
		/// </summary>
		private static bool LinkedToCurrentProject(RevisionControl.ProjectItem currentProjectItem, vim.ProjectReferenceV2 taskProjectReference) => taskProjectReference.Schema switch
		{
			vim.ProjectReferenceSchema.File when !currentProjectItem.IsCloud => currentProjectItem.FilePath == taskProjectReference.Value,
			vim.ProjectReferenceSchema.Cloud when currentProjectItem.IsCloud => currentProjectItem.CloudUUID == taskProjectReference.Value,
			vim.ProjectReferenceSchema.BucketName when currentProjectItem.IsCloud => currentProjectItem.BucketName == taskProjectReference.Value,
			_ => false,
		};

		/// <summary>
		/// Create SchedulerTasks ViewModel
		/// </summary>
		private async Task<SchedulerImportTaskViewModel> CreateSchedulerTaskViewModel(ExportTask task, TaskRun lastTaskRun, ImportTaskLinkData importTaskLinkData, CancellationToken cancellationToken)
		{
			// There is no default arm, because LoadTasksAsync passes in only AllSelectedFiles,
			// SomeOfSelectedFiles or SameTypeFilesOnly.
			var actionButtonCommand = importTaskLinkData.LinkType switch
			{
				ImportTasksLinkType.AllSelectedFiles => (AsyncCommandBase)RunCommand,
				ImportTasksLinkType.SomeOfSelectedFiles => AddSelectedModelsCommand,
				ImportTasksLinkType.SameTypeFilesOnly => AddSelectedModelsCommand,
			};

			var actionButtonName = importTaskLinkData.LinkType switch
			{
				ImportTasksLinkType.AllSelectedFiles => PellaTia.Resources.Scheduler_TaskRun_RunNowButton,
				ImportTasksLinkType.SomeOfSelectedFiles => PellaTia.Resources.Scheduler_SchedulerTasksListsView_AddSelectedModelsButton,
				ImportTasksLinkType.SameTypeFilesOnly => PellaTia.Resources.Scheduler_SchedulerTasksListsView_AddSelectedModelsButton,
			};
			// The collected error codes are turned into a single display message.
			var errorMsg = ErrorTaskRunHelpers.GetMessage(await GetErrorFromTaskOrTaskRun(task, lastTaskRun, cancellationToken));

			return new SchedulerImportTaskViewModel(task, lastTaskRun)
			{
				LinkType = importTaskLinkData.LinkType,
				SelectedModels = SelectedModels,
				MatchedModels = importTaskLinkData.Matched,
				OtherModels = importTaskLinkData.Other,
				EditCommand = EditCommand,
				DuplicateCommand = DuplicateCommand,
				DeleteCommand = DeleteCommand,
				ActionButton = actionButtonCommand,
				ActionButtonName = actionButtonName,
				ErrorMessage = errorMsg,
			};
		}

		private string GetFilesFormat()
		{
			// The format is taken from the extension of the first selected model only.
			var fileFormat = ImportTypesConverter.GetFileFormat(Path.GetExtension(SelectedModels.First().FilePath));
			return string.Format(PellaTia.Resources.Scheduler_Plugin_FilesFormat, fileFormat);
		}

		#region Event handlers

		private void SchedulerTasks_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// All four flags are recomputed from the whole collection on each change, whatever
			// kind of change it was.
			HasTasks = SchedulerTasks.Any();
			HasDefaultTasks = SchedulerTasks.Any(t => t.LinkType == ImportTasksLinkType.AllSelectedFiles);
			HasSomeOfSelectedFilesTasks = SchedulerTasks.Any(t => t.LinkType == ImportTasksLinkType.SomeOfSelectedFiles);
			HasSameTypeFilesTasks = SchedulerTasks.Any(t => t.LinkType == ImportTasksLinkType.SameTypeFilesOnly);
		}

		#endregion
	}
}
