/*
 * Manages a scheduler's import tasks for a set of model files. The map of file paths to external
 * uuids becomes a list of models. A project reference is built, and both go to a tasks-list view
 * model along with commands to create, import, edit, duplicate, delete and run tasks and to add
 * selected models. Creating or editing opens a TaskDetailsViewModel and sets ViewMode to Details;
 * saving, discarding or an outside delete sets it back to Default and clears the editor. Each
 * definition change goes through the cache client worker's OnTaskDefinitionEventAsync and then
 * reloads the task list, and the worker's own run and definition events also reload it.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using amazon.lib;
using static amazon.lib.RevisionControl;
using DorviLin;
using PellaTia;
using Scheduler.Library.Cache;
using Scheduler.Library.RpcServices;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Library.Wrappers;
using Scheduler.Proto;
using SharedGui.Commands;
using SharedGui.Commands.Async;
using SharedGui.CustomControls;
using SharedGui.Extensions;
using SharedGui.Helpers;
using SharedGui.Scheduler.Args;
using SharedGui.Scheduler.Controls;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.Extensions;
using SharedGui.Scheduler.Helpers;
using SharedGui.Scheduler.ViewModels;
using SharedGui.ViewModels;
using vim;
using ralveto;
using ralveto.DataModels;
using vim.AppOp;
using static vim.HostApp;
using vimexp;
using Void = amazon.lib.Void;
using Utils = ralveto.Utils;
using TasksImporter = SharedGui.Scheduler.Helpers.TasksImporter;

namespace BribeRo.ViewModels
{
	public class ImportPublishToEvvirelViewModel : BaseViewModel
	{
		public TopBarViewModel TopBarVm { get; } = new TopBarViewModel(null, null);

		/// <summary>
		/// Shared by every command: it takes definition changes and queued runs, and the
		/// constructor subscribes to its run and definition events so the list reloads.
		/// </summary>
		private readonly CacheClientWorker _cacheClientWorker;
		/// <summary>
		/// Set to Add by CreateTask and to Modify by EditSchedulerTaskAsync, then read by
		/// SaveTaskChangesAsync to choose the kind of event it sends.
		/// </summary>
		private TaskDefinitionOperationType _currentOperationType;
		/// <summary>
		/// Holds one entry per path in the constructor's dictionary, in its enumeration order. The
		/// constructor and CreateTask both call First() on it, so the dictionary must not be empty.
		/// </summary>
		private readonly List<Model> _models;
		/// <summary>
		/// Loads the project item. Its Loaded event sets the list's project name and also runs
		/// scene matching that had to wait for the item.
		/// </summary>
		private readonly ProjectItemProvider _projectItemProvider;

		private ViewType _viewMode;
		private TaskDetailsViewModel _schedulerTaskDetailsVm;

        public ImportPublishToEvvirelViewModel(CacheClientWorker cacheClientWorker, Dictionary<string, string> pathsToExternalUuids, ProjectReference projectReference)
		{
			_cacheClientWorker = cacheClientWorker;
			_cacheClientWorker.TaskRunEvent += CacheClientWorker_OnTaskRunEvent;
			_cacheClientWorker.TaskDefinitionEvent += CacheClientWorker_OnTaskDefinitionEvent;

			// Edit and add-selected-models get the whole row view model because they need its
			// GetArgsAsync and OtherModels; duplicate, delete and run only use the row's Task.
			var editCommand = new AsyncCommand<SchedulerImportTaskViewModel, ResultInfo>(EditSchedulerTaskAsync);
			editCommand.Completed += EditCommand_OnCompleted;

			var duplicateCommand = new AsyncCommand<SchedulerImportTaskViewModel, ResultInfo>(
				async (o, t) => await DuplicateTaskAsync(o.Task, t));
			duplicateCommand.Completed += DuplicateCommand_OnCompleted;

			var deleteCommand = new AsyncCommand<SchedulerImportTaskViewModel, ResultInfo>(
				async (o, t) => await DeleteTaskAsync(o.Task, t));
			deleteCommand.Completed += DeleteCommand_OnCompleted;

			var runCommand = new AsyncCommand<SchedulerImportTaskViewModel, ResultInfo>(
				async (o, _) => await RunTaskAsync(o.Task));
			runCommand.Completed += RunCommand_OnCompleted;

			var addSelectedModelsCommand = new AsyncCommand<SchedulerImportTaskViewModel, Void>(AddSelectedModelsAsync);
			addSelectedModelsCommand.Completed += AddSelectedModelsCommand_OnCompleted;

			CreateCommand = new Command(_ => CreateTask());
			ImportCommand = new
				AsyncCommand<IList<ImportResult>>(async (_, _) => await TasksImporter.ImportTasksAsync(_cacheClientWorker));
			ImportCommand.Completed += ImportCommand_OnCompleted;

			SaveChangesCommand = new AsyncCommand<TaskDetailsViewModel, ResultInfo>(
				async (vm, t) => await SaveTaskChangesAsync(vm, t));
			SaveChangesCommand.Completed += SaveChangesCommand_OnCompleted;

			DiscardChangesCommand = new AsyncCommand<TaskDetailsViewModel, Void>(async (vm,_) =>
			{
				await DiscardChangesAsync(vm);
				return default(Void);
			});

			// The CAD id, importer id and public id are all derived from the file path. For
			// example, a key ending in "\house.ifc" gives ModelName "house.ifc", and the ?? covers
			// a null from Path.GetFileName.
			_models = pathsToExternalUuids.Select(p =>
			{
				string filePath = p.Key;
				Id vimCadId = Utils.GetImporterAppIdByFileName(filePath);
				string importerId = Utils.GetImporterIdByFileName(filePath);
				string modelName = Path.GetFileName(filePath) ?? string.Empty;

				return new Model
				{
					CadId = vimCadId,
					FilePath = filePath,
					ModelName = modelName,
					CadFullId = importerId,
					CadPublicId = HostApp.GetPublicId(importerId, vimCadId),
				};
			}).ToList();
			// Cloud projects are referenced by bucket name. Otherwise the file path is used with
			// every ".vimproj" removed, so "D:\p\site.vimproj" becomes "D:\p\site".
			var newProjectReference = projectReference.IsCloudProject()
				? new ProjectReferenceV2 { Schema = ProjectReferenceSchema.BucketName, Value = projectReference.BucketName }
				: new ProjectReferenceV2
				{
					Schema = ProjectReferenceSchema.File, 
					Value = projectReference.FilePath.Replace(".vimproj", string.Empty)
				};
			_projectItemProvider = amazon.lib.RevisionControl.GetProjectItemProvider(newProjectReference);
			// A null item sets ProjectName to null.
			_projectItemProvider.Loaded += (_, item) =>
				TasksListsVm.ProjectName = item?.Title;
			// The list view model gets the commands so each row can invoke them on itself. Its
			// CadPublicId comes from the first model only.
			TasksListsVm = new SchedulerImportTasksListsViewModel(newProjectReference)
			{
				CadPublicId = _models.First().CadPublicId,
				SelectedModels = _models,
				PathToExternalUuids = pathsToExternalUuids,
				CreateCommand = CreateCommand,
				ImportCommand = ImportCommand,
				EditCommand = editCommand,
				DuplicateCommand = duplicateCommand,
				DeleteCommand = deleteCommand,
				RunCommand = runCommand,
				AddSelectedModelsCommand = addSelectedModelsCommand,
			};
		}

		public AsyncCommand<IList<ImportResult>> ImportCommand { get; }
		public AsyncCommand<TaskDetailsViewModel, ResultInfo> SaveChangesCommand { get; }
		public AsyncCommand<TaskDetailsViewModel, Void> DiscardChangesCommand { get; }
		public Command CreateCommand { get; }
		public SchedulerImportTasksListsViewModel TasksListsVm { get; }

		/// <summary>
		/// Default shows the task list and Details shows the editor in SchedulerTaskDetailsVm; the
		/// methods below always change the two together.
		/// </summary>
		public ViewType ViewMode
		{
			get => _viewMode;
			set => SetField(ref _viewMode, value);
		}

		public TaskDetailsViewModel SchedulerTaskDetailsVm
		{
			get => _schedulerTaskDetailsVm;
			private set => SetField(ref _schedulerTaskDetailsVm, value);
		}

		/// <summary>
		/// Called after each definition change and from the worker's event handlers, so the list
		/// matches the worker's current state.
		/// </summary>
		public async Task LoadTasksAsync(CancellationToken cancellationToken = default)
		{
			await TasksListsVm.LoadTasksAsync(_cacheClientWorker, cancellationToken);
		}

		/// <summary>
		/// If an exception is given, only its message is shown. Otherwise failed results, excluding
		/// UserCancel, are grouped by result code, and each group's distinct entries become one
		/// error message with their info texts on separate lines. For example, two failures with
		/// code A and one with code B make two messages. No dialog appears when nothing failed.
		/// </summary>
		private static async Task ShowErrorsAsync(string modalDialogTitle, Exception exception, IEnumerable<ResultInfo> resultInfos)
		{
			// Dialogs are created on the UI thread, so execution moves there first.
			await AsyncUtil.SynchronizationContextUI;

			if (exception != null)
			{
				ModalDialog.ShowError(modalDialogTitle, exception.Message);
			}
			else
			{
				var taskMessages = new List<TaskMessage>();

				foreach (var exceptionResult in resultInfos.Where(r =>
					         !r.IsOk && r.res is not Result.UserCancel)
					         .GroupBy(r => r.res))
				{
					string resultInfoInfo =
						string.Join("\n", exceptionResult.Distinct().Select(r => r.info));
					var message =
						new TaskMessage(string.Empty, resultInfoInfo, MessageLevel.Error);
					taskMessages.Add(message);
				}

				if (taskMessages.Any())
				{
					var control = new MessageListControl { Messages = taskMessages };
					ModalDialog.ShowError(modalDialogTitle, control);
				}
			}
		}

		/// <summary>
		/// These async void handlers hand each command's outcome to AsyncCommandResultsParser under
		/// a command-specific dialog title.
		/// </summary>
		private static async void EditCommand_OnCompleted(object sender,
			NotifyTaskCompletion<ResultInfo> e)
		{
			await AsyncCommandResultsParser.ParseAsync(
				Resources.Scheduler_StartEditFromPlugin_ErrorDialogTitle, e.Exception,
				e.Result);
		}

		private static async void DuplicateCommand_OnCompleted(object sender,
			NotifyTaskCompletion<ResultInfo> e)
		{
			await AsyncCommandResultsParser.ParseAsync(
				Resources.Scheduler_DuplicateTaskFromPlugin_ErrorDialogTitle, e.Exception,
				e.Result);
		}

		/// <summary>
		/// SaveTaskChangesAsync returns FillTaskForm before it clears the editor, so
		/// SchedulerTaskDetailsVm still exists here. When that editor shows validation errors, a
		/// fixed message replaces the parser's handling.
		/// </summary>
		private async void SaveChangesCommand_OnCompleted(object sender,
			NotifyTaskCompletion<ResultInfo> e)
		{
			string modalDialogTitle = Resources.Scheduler_SaveTasksErrorDialog_Title;
			if (e.IsSuccessfullyCompleted)
			{
				ResultInfo result = e.Result;
				if (result.res == Result.FillTaskForm && (SchedulerTaskDetailsVm?.HasErrors ?? false))
				{
					await AsyncUtil.SynchronizationContextUI;

					string message = Resources.Scheduler_SaveTasksErrorDialog_Message;
					ModalDialog.ShowError(modalDialogTitle, message);
					return;
				}
			}

			await AsyncCommandResultsParser.ParseAsync(modalDialogTitle,
				e.Exception, e.Result);
		}

		private static async void DeleteCommand_OnCompleted(object sender,
			NotifyTaskCompletion<ResultInfo> e)
		{
			await AsyncCommandResultsParser.ParseAsync(
				Resources.Scheduler_DeleteTaskFromPlugin_ErrorDialogTitle, e.Exception,
				e.Result);
		}

		private static async void RunCommand_OnCompleted(object sender,
			NotifyTaskCompletion<ResultInfo> e)
		{
			await AsyncCommandResultsParser.ParseAsync(
				Resources.Scheduler_RunTaskFromPlugin_ErrorDialogTitle, e.Exception,
				e.Result);
		}

		/// <summary>
		/// The command returns Void, so ResultInfo.Ok is passed and only an exception produces an
		/// error dialog.
		/// </summary>
		private static async void AddSelectedModelsCommand_OnCompleted(object sender,
			NotifyTaskCompletion<Void> e)
		{
			await AsyncCommandResultsParser.ParseAsync(
				Resources.Scheduler_LinkTaskToCurrentModelFromPlugin_ErrorDialogTitle,
				e.Exception, ResultInfo.Ok);
		}

		/// <summary>
		/// A null diff gives null, which the save and duplicate paths then pass on as args.Value.
		/// </summary>
		private static TaskDefinitionEventArgs? GetModifyDefinitionEventArgs(TaskDiff taskDiff)
		{
			return taskDiff?.GetModifyEvent();
		}

		private static TaskDefinitionEventArgs? GetAddDefinitionEventArgs(TaskDiff taskDiff)
		{
			return taskDiff?.GetAddEvent();
		}

		/// <summary>
		/// Opens an empty import-task editor seeded from the first model's CAD id, with the project
		/// locked. It also matches scenes for every model path, either at once or on the provider's
		/// next Loaded event if the project item isn't loaded yet.
		/// </summary>
		private async void CreateTask()
		{
			_currentOperationType = TaskDefinitionOperationType.Add;

			Id firstCadId = _models.First().CadId;
			var args = new ImportTaskDetailsViewModelArgs
			{
				TaskType = TaskType.Import,
				CadId = firstCadId,
				ProjectItemProvider = _projectItemProvider,
				ExportParams = DefaultExportParams.CreateWithoutPersistent(firstCadId)
			};
			SchedulerTaskDetailsVm = args.Create<TaskDetailsViewModel>();

			SchedulerTaskDetailsVm.TaskHeaderVm.ProjectChangingIsAllowed = false;
			var paths = _models.Select(m => m.FilePath).ToList();

			if (_projectItemProvider.ProjectItem != null)
			{
				await SchedulerTaskDetailsVm.ImportModelsVm.MatchScenes(paths);
			}
			else
			{
				var detailsVm = SchedulerTaskDetailsVm;
				// The handler removes itself on its first call, so matching runs once, for this
				// editor only.
				EventHandler<ProjectItem> reset = null;
				reset = async (sender, item) =>
				{
					_projectItemProvider.Loaded -= reset;
					
					// Uses the editor that was current when the handler was attached.
					await detailsVm.ImportModelsVm.MatchScenes(paths);
				};
				_projectItemProvider.Loaded += reset;
			}

			ViewMode = ViewType.Details;
			// New tasks open in Modify details mode directly, while edits of existing tasks go
			// through StartEditing instead.
			SchedulerTaskDetailsVm.ViewMode = DetailsMode.Modify;
		}

		/// <summary>
		/// An invalid form returns FillTaskForm and leaves the editor open. Otherwise the diff
		/// becomes an add or modify event according to _currentOperationType. The editor is closed
		/// before the worker call, and the list is reloaded afterwards.
		/// </summary>
		private async Task<ResultInfo> SaveTaskChangesAsync(TaskDetailsViewModel viewModel,
			CancellationToken t)
		{
			if (viewModel?.IsValid() != true)
			{
				var resultInfo = new ResultInfo(Result.FillTaskForm);
				return resultInfo;
			}

			TaskDefinitionEventArgs? args = _currentOperationType switch
			{
				TaskDefinitionOperationType.Add =>
					GetAddDefinitionEventArgs(viewModel.GetTaskDiff()),
				TaskDefinitionOperationType.Modify =>
					GetModifyDefinitionEventArgs(viewModel.GetTaskDiff()),
				_ => null,
			};

			ViewMode = ViewType.Default;
			SchedulerTaskDetailsVm = null;

			// Linking means cancelling the command's token also cancels the worker call made
			// through this context.
			var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(t);
			var ctx = new Context("ExportScheduler")
			{
				CancellationToken = tokenSource.Token,
			};
			ResultInfo result =
				await _cacheClientWorker.OnTaskDefinitionEventAsync(ctx, args.Value);

			// With ConfigureAwait(false), the rest of this method may run off the UI thread.
			await LoadTasksAsync(t).ConfigureAwait(false);

			return result;
		}

		private async Task<ResultInfo> EditSchedulerTaskAsync(
			SchedulerImportTaskViewModel importTaskVm, CancellationToken token)
		{
			await EditSchedulerTaskAsync(importTaskVm);
			return ResultInfo.Ok;
		}

		/// <summary>
		/// Opens the same editor as Edit. Which models it adds depends on the row's OtherModels,
		/// which EditSchedulerTaskAsync matches against scenes.
		/// </summary>
		private async Task<Void> AddSelectedModelsAsync(
			SchedulerImportTaskViewModel importTaskVm, CancellationToken token)
		{
			await EditSchedulerTaskAsync(importTaskVm);
			return default(Void);
		}

		/// <summary>
		/// If the user declines to discard, the editor stays open unchanged. Otherwise editing
		/// stops before the view returns to the list and the editor is dropped.
		/// </summary>
		private async Task DiscardChangesAsync(TaskDetailsViewModel vm)
		{
			await AsyncUtil.SynchronizationContextUI;

			if (!await vm.RequestToDiscardChangesAsync()) return;

			SchedulerTaskDetailsVm?.StopEditing();
			ViewMode = ViewType.Default;
			SchedulerTaskDetailsVm = null;
		}

		/// <summary>
		/// Needs a running SchedulerWebConnector app; without one it returns an error result and
		/// queues nothing. Otherwise the task is queued as a manual run stamped with the local
		/// time, and the cache master is told its display name.
		/// </summary>
		private async Task<ResultInfo> RunTaskAsync(ISchedulerTask task)
		{
			var schedulerWebServiceApp = ServiceClient.Singleton.FindApp(app =>
				app.config.type == AppType.SchedulerWebConnector);
			if (schedulerWebServiceApp == null)
			{
				return new ResultInfo(Result.SchedulerServiceNotStartedError,
					Resources.Scheduler_RunTask_UnableToFindServiceError);
			}

			var upcomingTask = new UpcomingTask(DateTime.Now, task);
			_cacheClientWorker?.Enqueue(upcomingTask, isManualRun: true);
			await RPC.GetClient<ICacheMaster>()
				.ActionNotifyTaskRunEnqueued(ServiceClient.Singleton.appMaster,
					task.DisplayName.Value).ConfigureAwait(false);
			return ResultInfo.Ok;
		}

		/// <summary>
		/// Copies the task and sends the copy to the worker as an Add event, then reloads the list.
		/// </summary>
		private async Task<ResultInfo> DuplicateTaskAsync(ISchedulerTask task,
			CancellationToken token)
		{
			var duplicatedTask = task.Duplicate(1);
			TaskDiff diff = TaskDiff.Get(duplicatedTask);
			TaskDefinitionEventArgs? args = GetAddDefinitionEventArgs(diff);

			var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
			var ctx = new Context("ExportScheduler")
			{
				CancellationToken = tokenSource.Token,
			};

			ResultInfo result =
				await _cacheClientWorker.OnTaskDefinitionEventAsync(ctx, args.Value);

			await LoadTasksAsync(token).ConfigureAwait(false);
			return result;
		}

		/// <summary>
		/// Asks for confirmation in a modal dialog capped at 350 units high. A closed or declined
		/// dialog returns UserCancel without contacting the worker. A confirmed delete sends the
		/// task in proto form as a Delete event, then reloads the list.
		/// </summary>
		private async Task<ResultInfo> DeleteTaskAsync(ISchedulerTask task,
			CancellationToken token)
		{
			await AsyncUtil.SynchronizationContextUI;

			var taskViewModel = new TaskViewModel(task, null);
			var deleteConfirmationControl = new TasksDeleteConfirmationControl(new List<TaskViewModel> { taskViewModel });
			const double maxHeight = 350;
			string title = Resources.Scheduler_TasksRemove_ConfirmationTitle;
			ModalDialog dlg = new ModalDialog(null, null)
			{
				Title = title,
				ButtonsType = ModalDialogButtons.PositiveNegative,
				InnerContent = deleteConfirmationControl,
				ProceedButtonContent = Resources.Delete,
				MaxHeight = maxHeight,
			};

			bool? dialogResult = dlg.ShowDialogWithOverlay(false, true);
			if (!(dialogResult ?? false))
			{
				return ResultInfo.UserCancel;
			}

			CancellationTokenSource tokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
			var ctx = new Context("ExportScheduler")
			{
				CancellationToken = tokenSource.Token,
			};

			ResultInfo result = await _cacheClientWorker.OnTaskDefinitionEventAsync(ctx,
					new TaskDefinitionEventArgs
					{
						Task = TaskConverter.ToProto(task),
						Operation = TaskDefinitionOperationType.Delete,
					});

			await LoadTasksAsync(token).ConfigureAwait(false);

			return result;
		}

		/// <summary>
		/// Rebuilds the editor from the row's arguments, with the project locked. Scenes are
		/// matched for the row's other model paths, and only if there are any. As in CreateTask,
		/// matching waits for Loaded when the project item is still missing.
		/// </summary>
		private async Task EditSchedulerTaskAsync(SchedulerImportTaskViewModel importTaskVm)
		{
			_currentOperationType = TaskDefinitionOperationType.Modify;

			SchedulerTaskDetailsVm = (await importTaskVm.GetArgsAsync()).Create<TaskDetailsViewModel>();

			SchedulerTaskDetailsVm.TaskHeaderVm.ProjectChangingIsAllowed = false;
			var paths = importTaskVm.OtherModels.Select(m => m.FilePath).ToList();
			if (paths.Any())
			{
				if (_projectItemProvider.ProjectItem != null)
				{
					await SchedulerTaskDetailsVm.ImportModelsVm.MatchScenes(paths);
				}
				else
				{
					var detailsVm = SchedulerTaskDetailsVm;
					EventHandler<ProjectItem> reset = null;
					reset = async (sender, item) =>
					{
						_projectItemProvider.Loaded -= reset;
						await detailsVm.ImportModelsVm.MatchScenes(paths);
					};
					_projectItemProvider.Loaded += reset;
				}
			}

			ViewMode = ViewType.Details;
			// Editing starts only after ViewMode switches, and it is handed the worker.
			SchedulerTaskDetailsVm.StartEditing(_cacheClientWorker);
		}

		private static void ImportCommand_OnCompleted(object sender,
			NotifyTaskCompletion<IList<ImportResult>> e)
		{
			if (e.IsSuccessfullyCompleted)
			{
			}
		}

		/// <summary>
		/// Any run event reloads the list, whatever the task.
		/// </summary>
		private async void CacheClientWorker_OnTaskRunEvent(TaskRunEventArgs e)
		{
			await LoadTasksAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Reloads on each definition event. If a Delete targets the task open in the editor,
		/// matched by Uuid, it warns with the task's name and closes the editor, since that task no
		/// longer exists.
		/// </summary>
		private async void CacheClientWorker_OnTaskDefinitionEvent(TaskDefinitionEventArgs e)
		{
			await LoadTasksAsync().ConfigureAwait(false);
			if (e.Operation == TaskDefinitionOperationType.Delete && ViewMode == ViewType.Details)
			{
				if (SchedulerTaskDetailsVm?.OriginalTask?.Uuid == e.Task.Uuid)
				{
					await AsyncUtil.SynchronizationContextUI;

					string modalDialogTitle = Resources.Scheduler_TaskViewOrEdit_TaskRemovedDialogTitle;
					string message =
						string.Format(Resources.Scheduler_TaskViewOrEdit_TaskRemovedUnableEditDialogTitle,
							SchedulerTaskDetailsVm.TaskHeaderVm.TaskName);
					ModalDialog.ShowWarning(modalDialogTitle, message);
					ViewMode = ViewType.Default;
					SchedulerTaskDetailsVm = null;
				}
			}
		}
	}
}
