/*
 * Lets the user manage scheduled export tasks from inside a connected CAD application: list,
 * create, import, edit, duplicate, delete, run, and re-link them to the current model. The
 * constructor builds async commands for each action, and their Completed handlers send results to
 * ResultsParseAsync for dialogs and record statistics. _currentOperationType is set by CreateTask,
 * by the edit path and by import completion, and SaveTaskChangesAsync reads it to choose between
 * an add and a modify event. Most actions first pass CheckCadConnection and then send a
 * TaskDefinitionEventArgs through CacheClientWorker.OnTaskDefinitionEventAsync. The worker's
 * events make the task list reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using amazon.lib;
using amazon.lib.StatisticEvent;
using DorviLin;
using BribeRo.Helpers;
using Scheduler.Library.Cache;
using Scheduler.Library.RpcServices;
using Scheduler.Library.StatisticEvent;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Library.Tasks.ScenesMerge;
using Scheduler.Library.Wrappers;
using Scheduler.Proto;
using SharedGui.Commands;
using SharedGui.Commands.Async;
using SharedGui.CustomControls;
using SharedGui.Extensions;
using SharedGui.Helpers;
using SharedGui.Scheduler;
using SharedGui.Scheduler.Args;
using SharedGui.Scheduler.Controls;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.Extensions;
using SharedGui.Scheduler.Helpers;
using SharedGui.Scheduler.ViewModels;
using SharedGui.ViewModels;
using ralveto;
using ralveto.DataModels;
using vim;
using vim.AppOp;
using vimexp;
using Void = amazon.lib.Void;

namespace BribeRo.ViewModels
{
    using PellaTia = PellaTia.Resources;
    public class PublishToEvvirelViewModel : BaseViewModel
    {
        private readonly AppCadMirrorClient _appCad;
        private readonly CacheClientWorker _cacheClientWorker;
        /// <summary>
        /// Measures time spent composing a new task. CreateTask and successful import completion
        /// start it, Deactivated and Activated pause and resume it, and save or discard resets it.
        /// SaveTaskChangesAsync reports its Elapsed value in the add statistic.
        /// </summary>
        private readonly WorkSessionTimer _workSessionTimer = new();

        /// <summary>
        /// Read by OpenNewSchedulerCommand's CanExecute predicate, so a second click is refused
        /// while the first open is still being awaited.
        /// </summary>
        private bool _openNewSchedulerInProgress;
        private bool _isSchedulerTasksEmpty = true;
        /// <summary>
        /// Manual when set by CreateTask, Import when set by ImportTaskAsync. It is cleared on
        /// discard, on failed or cancelled import and when save completes, and is passed to the add
        /// statistic.
        /// </summary>
        private AddingTaskSource? _addingTaskSource;
        /// <summary>
        /// Chooses the event that SaveTaskChangesAsync builds: Add yields an add event, Modify a
        /// modify event, and any other value yields null.
        /// </summary>
        private TaskDefinitionOperationType _currentOperationType;
        private SharedGui.Scheduler.Data.Type.ViewType _viewMode;
        private SchedulerTaskDetailsViewModel _schedulerTaskDetailsVm;

        /// <summary>
        /// Built with null worker and state controller, so this top bar does not depend on the
        /// cache worker passed to this view model.
        /// </summary>
        public TopBarViewModel TopBarVm { get; } = new TopBarViewModel(cacheClientWorker: null,
            stateController: null);

        public PublishToEvvirelViewModel(AppCadMirrorClient appCad, CacheClientWorker cacheClientWorker)
        {
            _appCad = appCad;
            _cacheClientWorker = cacheClientWorker;

            // Both worker events only reload the list. The definition handler also closes the
            // details view when the task open there is deleted elsewhere.
            _cacheClientWorker.TaskRunEvent += CacheClientWorker_OnTaskRunEvent;
            _cacheClientWorker.TaskDefinitionEvent += CacheClientWorker_OnTaskDefinitionEvent;

            // Row commands receive the row's SchedulerTaskViewModel. Edit and link use its
            // ExportTask, while duplicate, delete and run use the ISchedulerTask. Each Completed
            // handler shows errors under its own dialog title.
            var editCommand = new AsyncCommand<SchedulerTaskViewModel, ResultInfo>(
                async (o, t) => await EditSchedulerTaskAsync(o.ExportTask, t));
            editCommand.Completed += EditCommand_OnCompleted;

            var duplicateCommand = new AsyncCommand<SchedulerTaskViewModel, ResultInfo>(
                async (o, t) => await DuplicateTaskAsync(o.Task, t));
            duplicateCommand.Completed += DuplicateCommand_OnCompleted;

            var deleteCommand = new AsyncCommand<SchedulerTaskViewModel, ResultInfo>(
                async (o, t) => await DeleteTaskAsync(o.Task, t));
            deleteCommand.Completed += DeleteCommand_OnCompleted;

            // Run discards the command's cancellation token, so a started run request cannot be
            // cancelled through the command.
            var runCommand = new AsyncCommand<SchedulerTaskViewModel, ResultInfo>(
                async (o, _) => await RunTaskAsync(o.Task));
            runCommand.Completed += RunCommand_OnCompleted;

            var linkToCurrentModel = new AsyncCommand<SchedulerTaskViewModel, ResultInfo>(
                async (o, t) => await LinkTaskToCurrentModelAsync(o.ExportTask, t));
            linkToCurrentModel.Completed += LinkToCurrentModelCommand_OnCompleted;

            CreateCommand = new Command(_ => CreateTask());

            ImportCommand = new AsyncCommand<ImportResult>(async (_, _) => await ImportTaskAsync());
            ImportCommand.Completed += ImportCommand_OnCompleted;

            // The flag is raised before the await and lowered after it, so the CanExecute
            // predicate below blocks re-entry while the scheduler is opening. A usage statistic
            // follows with the CAD public id.
            OpenNewSchedulerCommand = new AsyncCommand<Void>(
                async (_, _) =>
                {
                    _openNewSchedulerInProgress = true;
                    await CommonActions.OpenNewScheduler();
                    _openNewSchedulerInProgress = false;

                    // The CAD public id is derived from the configured custom id and the host app
                    // id of the configured app type. The same expression recurs in several
                    // handlers below.
                    var cadName = HostApp.GetPublicId(_appCad.config.custom_id, Converters.HostAppId(_appCad.config.type));
                    amazon.lib.Statistic.Add(StatActionType.SchedulerActionOpenNewScheduler,
                        builder => builder.WithCad(cadName));

                    return default;
                },
                _ => !_openNewSchedulerInProgress);

            SaveChangesCommand = new AsyncCommand<TaskDetailsViewModel, ResultInfo>(SaveTaskChangesAsync);
            SaveChangesCommand.Completed += SaveChangesCommand_OnCompleted;

            DiscardChangesCommand = new AsyncCommand<TaskDetailsViewModel, Void>(async (vm, _) =>
                {
                    await DiscardChangesAsync(vm);
                    return default;
                });

            // CurrentModel is captured once here. CheckCadConnection later compares the CAD's
            // active document against this captured FilePath, so after the user switches documents
            // in the CAD every guarded action reports a lost connection.
            SchedulerTasksListsVm = new SchedulerTasksListsViewModel
            {
                CurrentModel = _appCad.GetCurrentModel(),
                CreateCommand = CreateCommand,
                ImportCommand = ImportCommand,
                EditCommand = editCommand,
                DuplicateCommand = duplicateCommand,
                DeleteCommand = deleteCommand,
                RunCommand = runCommand,
                LinkToCurrentModelCommand = linkToCurrentModel,
            };
            // Keeps IsSchedulerTasksEmpty in step with the list on every add, remove or reset of
            // SchedulerTasks.
            SchedulerTasksListsVm.SchedulerTasks.CollectionChanged += SchedulerTasks_OnCollectionChanged;
        }

        public AsyncCommand<ImportResult> ImportCommand { get; }
        public AsyncCommand<Void> OpenNewSchedulerCommand { get; }

        public SharedGui.Scheduler.Data.Type.ViewType ViewMode
        {
            get => _viewMode;
            set => SetField(ref _viewMode, value);
        }

        public bool IsSchedulerTasksEmpty
        {
            get => _isSchedulerTasksEmpty;
            set => SetField(ref _isSchedulerTasksEmpty, value);
        }

        public SchedulerTaskDetailsViewModel SchedulerTaskDetailsVm
        {
            get => _schedulerTaskDetailsVm;
            private set => SetField(ref _schedulerTaskDetailsVm, value);
        }

        public SchedulerTasksListsViewModel SchedulerTasksListsVm { get; }

        public Command CreateCommand { get; }
        public AsyncCommand<TaskDetailsViewModel, ResultInfo> SaveChangesCommand { get; }
        public AsyncCommand<TaskDetailsViewModel, Void> DiscardChangesCommand { get; }

        /// <summary>
        /// Set by whoever creates this view model. CreateTask uses ViewsAndWorksets and
        /// ObjectDescripData to prefill export parameters and passes IsPointCloudImport into the
        /// details arguments. The edit path uses only ViewsAndWorksets.
        /// </summary>
        public ExportNightViewsAndWorksets ViewsAndWorksets { get; init; }
        public ObjectDescripData ObjectDescripData { get; init; }
        public bool IsPointCloudImport { get; init; }

        /// <summary>
        /// Reloads the list from the cache worker. It is called from both worker event handlers and
        /// at the end of a failed import.
        /// </summary>
        public async Task LoadTasksAsync(CancellationToken cancellationToken = default)
        {
            await SchedulerTasksListsVm.LoadTasksAsync(_cacheClientWorker, cancellationToken);
        }

        /// <summary>
        /// The timer is touched only in Details mode, so time with the window inactive does not
        /// count toward the add statistic.
        /// </summary>
        public void Deactivated()
        {
            if (ViewMode == SharedGui.Scheduler.Data.Type.ViewType.Details)
            {
                _workSessionTimer.Pause();
            }
        }

        public void Activated()
        {
            if (ViewMode == SharedGui.Scheduler.Data.Type.ViewType.Details)
            {
                _workSessionTimer.Resume();
            }
        }

        /// <summary>
        /// If any definition fields were changed then <c>modifyEvent</c> else <c>null</c>.
        /// </summary>
        private static TaskDefinitionEventArgs? GetModifyDefinitionEventArgs(TaskDiff taskDiff)
        {
            // A null diff gives null instead of throwing. Callers unwrap the result with .Value.
            return taskDiff?.GetModifyEvent();
        }

        /// <summary>
        /// Returns <c>addEvent</c> <see cref="TaskDefinitionEventArgs"/>.
        /// </summary>
        private static TaskDefinitionEventArgs? GetAddDefinitionEventArgs(TaskDiff taskDiff)
        {
            return taskDiff?.GetAddEvent();
        }

        /// <summary>
        /// Built when the task's link type is LinkedToThisCad. The public CAD id is formatted into
        /// the title, the body and the proceed button.
        /// </summary>
        private static ModalDialog GetMigrateTaskDialog(string cadType, string publicCadId)
        {
            // 455. schb. warn before linking the export task to the current CAD model (existing task)
            return new ModalDialog
            {
                Title = string.Format(PellaTia.Scheduler_PublishToEvvirel_MigrateTaskTo, publicCadId),
                InnerContent = string.Format(PellaTia.Scheduler_PublishToEvvirel_EditTaskInCurrent, cadType,
                    publicCadId),
                MessageLevel = MessageLevel.Warning,
                ProceedButtonContent = string.Format(PellaTia.Scheduler_SchedulerTasksListsView_UseCadButton,
                    publicCadId)
            };
        }

        /// <summary>
        /// Built when the task's link type is LinkedToAnotherModel. The two arguments are formatted
        /// into the body in the order given, and the caller passes the public CAD id and the model
        /// name.
        /// </summary>
        private static ModalDialog GetLinkTaskDialog(string cadType, string taskName)
        {
            // 455. schb. warn before linking the export task to the current CAD model
            // (task that was not linked to any model before)
            return new ModalDialog
            {
                Title = PellaTia.Scheduler_PublishToEvvirel_LinkTaskCurrentModel,
                InnerContent = string.Format(PellaTia.Scheduler_PublishToEvvirel_LinkTaskToModel, cadType,
                    taskName),
                MessageLevel = MessageLevel.Warning,
                ProceedButtonContent = string.Format(PellaTia.Scheduler_SchedulerTasksListsView_LinkToCurrentModelButton)
            };
        }

        /// <summary>
        /// Validation failure returns InvalidParam. SaveChangesCommand_OnCompleted shows the
        /// form-error dialog for it only when the details view model reports HasErrors.
        /// </summary>
        private async Task<ResultInfo> SaveTaskChangesAsync(TaskDetailsViewModel viewModel, CancellationToken t)
        {
            if (viewModel?.IsValid() != true)
            {
                return new ResultInfo(Result.InvalidParam, null);
            }

            if (_currentOperationType == TaskDefinitionOperationType.Add)
            {
                // With no original, the diff compares against nothing, so an add carries every
                // field of the new task.
                viewModel.OriginalTask = null;
            }

            var taskDiff = viewModel.GetTaskDiff();
            // A Modify with no changed fields returns Ok without sending anything. An Add is
            // always sent even if the diff is empty.
            if (taskDiff.ModifiedFields == TaskDefinitionFields.None &&
                _currentOperationType != TaskDefinitionOperationType.Add)
            {
                Log.Write("Task details cannot be saved: nothing were changed.");
                return ResultInfo.Ok;
            }

            var eventArgs = _currentOperationType switch
            {
                TaskDefinitionOperationType.Add => GetAddDefinitionEventArgs(taskDiff),
                TaskDefinitionOperationType.Modify => GetModifyDefinitionEventArgs(taskDiff),
                _ => null
            };

            // Must run before UnloadSchedulerTaskDetailsVm, because StorePersistentOptions reads
            // SchedulerTaskDetailsVm and unloading sets it to null.
            StorePersistentOptions();
            UnloadSchedulerTaskDetailsVm();

            // The linked source makes the context token cancel whenever the command's token does.
            var cancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(t);

            var context = new Context("ExportScheduler")
            {
                CancellationToken = cancellationTokenSource.Token
            };

            // After ConfigureAwait(false) the rest may run off the UI thread. The steps that
            // follow only record statistics and reset the timer.
            var result = await _cacheClientWorker.OnTaskDefinitionEventAsync(context, eventArgs!.Value)
                .ConfigureAwait(false);
            if (!result.IsOk)
            {
                return result;
            }

            var cadName = HostApp.GetPublicId(_appCad.config.custom_id, Converters.HostAppId(_appCad.config.type));

            // Add records the task source, schedule, additional actions and elapsed session time.
            // Modify records only which fields changed.
            switch (_currentOperationType)
            {
                case TaskDefinitionOperationType.Add:
                    StatisticHelper.AddSaveStatisticEvent(
                        cadName,
                        _addingTaskSource,
                        viewModel.ScheduleVm,
                        viewModel.AdditionalActionsVm,
                        _workSessionTimer.Elapsed
                    );
                    break;
                case TaskDefinitionOperationType.Modify:
                    StatisticHelper.AddEditStatisticEvent(cadName, taskDiff.ModifiedFields);
                    break;
            }

            // Reset only after the worker accepted the event. A failed save returns earlier and
            // leaves the timer running.
            _workSessionTimer.Reset();
            return result;
        }

        /// <summary>
        /// Writes the export settings' persistent options into the project chosen in the task
        /// header. It returns quietly when no project is selected or the project cannot be opened.
        /// The using declaration disposes the opened project when the method ends.
        /// </summary>
        private void StorePersistentOptions()
        {
            var projectReference = SchedulerTaskDetailsVm?.TaskHeaderVm.EvvirelProjectItem?.Reference;

            if (projectReference is null)
            {
                return;
            }

            using var project = ralveto.Project.TryOpen(
                projectReference.FilePath,
                projectReference.BucketName
            );

            if (project is null)
            {
                return;
            }

            // Called on the opened project before its persistent options are stored.
            project.Prj4_selectViewerRevision();

            project.StorePersistentOptions(
                SchedulerTaskDetailsVm.ExportSettingsVm.ExportParams.persistent_options
            );
        }

        /// <summary>
        /// Only when the details view model confirms the discard request does this clear the task
        /// source, reset the timer and return to the list. StopEditing runs before unloading
        /// because unloading nulls SchedulerTaskDetailsVm.
        /// </summary>
        private async Task DiscardChangesAsync(TaskDetailsViewModel vm)
        {
            if (await vm.RequestToDiscardChangesAsync())
            {
                _addingTaskSource = null;

                _workSessionTimer.Reset();

                ViewMode = SharedGui.Scheduler.Data.Type.ViewType.Default;
                SchedulerTaskDetailsVm?.StopEditing();
                UnloadSchedulerTaskDetailsVm();
            }
        }

        /// <summary>
        /// The linking prompt may relink the task first, and declining it returns UserCancel before
        /// the details view opens. The definition is then re-read from the cache by Uuid, so the
        /// editor shows the cached version rather than the row's copy.
        /// </summary>
        private async Task<ResultInfo> EditSchedulerTaskAsync(ExportTask task, CancellationToken token)
        {
            var result = CheckCadConnection();
            if (!result.IsOk)
            {
                return result;
            }

            var result2 = await RequestLinkToCurrentModelAsync(task, token);
            if (!result2.IsOk)
            {
                return result2;
            }

            ViewMode = SharedGui.Scheduler.Data.Type.ViewType.Details;
            var definitionFromCache = await _cacheClientWorker.TryGetTaskValueByIdAsync(task.Uuid);
            await EditSchedulerTaskAsync(definitionFromCache);

            return ResultInfo.Ok;
        }

        /// <summary>
        /// Needs a running scheduler service app, found by its app type. The task is queued for now
        /// as a manual run, and the cache master is then told over RPC, with the task's display
        /// name.
        /// </summary>
        private async Task<ResultInfo> RunTaskAsync(ISchedulerTask task)
        {
            var result = CheckCadConnection();
            if (!result.IsOk)
            {
                return result;
            }

            var serviceIsRunning = ServiceClient.Singleton.FindApp(app => app.config.type == AppType.SchedulerService) != null;
            if (!serviceIsRunning)
            {
                return new ResultInfo(Result.ServiceUnavailable, PellaTia.Scheduler_ServiceIsNotRunningError);
            }

            _cacheClientWorker?.Enqueue(new UpcomingTask(DateTime.Now, task), isManualRun: true);

            await RPC
                .GetClient<ICacheMaster>()
                .ActionNotifyTaskRunEnqueued(_appCad.AppMaster, task.DisplayName.Value)
                .ConfigureAwait(false);


            return ResultInfo.Ok;
        }

        /// <summary>
        /// The copy index is computed from the tasks already in the list and passed to Duplicate. A
        /// diff against null turns the duplicate into an add event.
        /// </summary>
        private async Task<ResultInfo> DuplicateTaskAsync(ISchedulerTask task, CancellationToken token)
        {
            var result = CheckCadConnection();
            if (!result.IsOk)
            {
                return result;
            }

            var copyIndex = SchedulerTasksListsVm.SchedulerTasks.GetCopyIndex(task);
            var duplicatedTask = task.Duplicate(copyIndex);

            var eventArgs = GetAddDefinitionEventArgs(TaskDiff.Get(duplicatedTask, null));

            var cancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(token);

            var context = new Context("ExportScheduler")
            {
                CancellationToken = cancellationTokenSource.Token
            };

            return await _cacheClientWorker.OnTaskDefinitionEventAsync(context, eventArgs!.Value)
                .ConfigureAwait(false);
        }

        private async Task<ResultInfo> DeleteTaskAsync(ISchedulerTask task, CancellationToken token)
        {
            var result = CheckCadConnection();
            if (!result.IsOk)
            {
                return result;
            }

            // Switches to the UI thread before the WPF confirmation control and the modal dialog
            // are created.
            await AsyncUtil.SynchronizationContextUI;

            var taskViewModel = new TaskViewModel(task, null);
            var tasksDeleteConfirmationControl =
                new TasksDeleteConfirmationControl(new List<TaskViewModel> { taskViewModel });

            // 219. schbd. warning message before deleting an existing task
            var showed = new ModalDialog
            {
                Title = PellaTia.Scheduler_TasksRemove_ConfirmationTitle,
                InnerContent = tasksDeleteConfirmationControl,
                ButtonsType = ModalDialogButtons.YesNo,
                ProceedButtonContent = PellaTia.Delete,
                MaxHeight = 350
            }.ShowDialogWithOverlay();

            // ShowDialogWithOverlay returns a nullable bool. False and null both count as a
            // cancel, so only an explicit proceed deletes.
            if (showed != true)
            {
                return ResultInfo.UserCancel;
            }

            var cancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(token);

            var context = new Context("ExportScheduler")
            {
                CancellationToken = cancellationTokenSource.Token
            };

            return await _cacheClientWorker.OnTaskDefinitionEventAsync(context,
                    new TaskDefinitionEventArgs
                    {
                        Task = task.ToProto(),
                        Operation = TaskDefinitionOperationType.Delete
                    })
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Asks before editing a task whose link does not match the current model. A null link
        /// type, for example from a null task or null ExportData, and any other link type skip the
        /// prompt and return Ok.
        /// </summary>
        private async Task<ResultInfo> RequestLinkToCurrentModelAsync(ExportTask task, CancellationToken token)
        {
            var currentModel = _appCad.GetCurrentModel();

            var publicCadId = HostApp.GetPublicId(_appCad.config.custom_id, currentModel.CadId);
            // The two related app types share one fixed label. Every other app type is shown by
            // its enum name.
            var cadType = _appCad.config.type is AppType.Navisworks or AppType.NavisworksClashes
                ? "Navisworks"
                : _appCad.config.type.ToString();

            var tasksLinkType = task?.ExportData?.GetTasksLinkType(currentModel);

            var dialog = tasksLinkType switch
            {
                TasksLinkType.LinkedToThisCad => GetMigrateTaskDialog(cadType, publicCadId),
                TasksLinkType.LinkedToAnotherModel => GetLinkTaskDialog(publicCadId, currentModel.ModelName),
                _ => null
            };

            if (dialog is null)
            {
                return ResultInfo.Ok;
            }

            var eventArgs = dialog.ShowDialogWithOverlay();

            if (eventArgs != true)
            {
                return ResultInfo.UserCancel;
            }

            // After confirmation the task is relinked before editing continues. Any failure here
            // stops the edit.
            return await LinkTaskToCurrentModelAsync(task, token);
        }

        /// <summary>
        /// Works on a clone, so the original stays unchanged and TaskDiff.Get(clone, original) sees
        /// the relinked export data as modified fields. A cloud project needs a network connection;
        /// offline, the error is shown here and UserCancel is returned.
        /// </summary>
        private async Task<ResultInfo> LinkTaskToCurrentModelAsync(ISchedulerTask task, CancellationToken token)
        {
            var result = CheckCadConnection();
            if (!result.IsOk)
            {
                return result;
            }

            if (task.ProjectReference.IsCloud && amazon.lib.Web.IsConnected == false)
            {
                ModalDialog.ShowError(PellaTia.Scheduler_LinkTaskToCurrentModelFromPlugin_ErrorDialogTitle,
                    PellaTia.Scheduler_PublishToEvvirel_CantLinkCloudTaskToModelWhileOffline);
                return ResultInfo.UserCancel;
            }

            var exportTask = task as ExportTask;

            var currentModel = _appCad.GetCurrentModel();
            var linkedTask = (ExportTask)exportTask!.Clone();
            var exportData = linkedTask.ExportData;
            if (exportData is null)
            {
                Log.Write("Data in scheduler task is empty");
                return new ResultInfo(Result.Failed, PellaTia.Scheduler_PublishToEvvirel_DataEmpty, null);
            }

            // Launches or finds the CAD, matches scenes and rewrites the clone's ExportData links
            // in place.
            result = await LinkModelToEvvirelProject(currentModel, task.ProjectReference, exportData, token);
            if (!result.IsOk)
            {
                return result;
            }

            var taskDiff = TaskDiff.Get(linkedTask, exportTask);
            var eventArgs = GetModifyDefinitionEventArgs(taskDiff);

            var cancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(token);

            var context = new Context("ExportScheduler")
            {
                CancellationToken = cancellationTokenSource.Token
            };

            result = await _cacheClientWorker.OnTaskDefinitionEventAsync(context, eventArgs!.Value)
                .ConfigureAwait(false);
            if (!result.IsOk)
            {
                return result;
            }

            var cadName = HostApp.GetPublicId(_appCad.config.custom_id, Converters.HostAppId(_appCad.config.type));

            // The link type is read from the original task, so the statistic reflects the state
            // before linking. A migration records the first model's old CAD id next to the new
            // one.
            var tasksLinkType = exportTask.ExportData?.GetTasksLinkType(currentModel);
            switch (tasksLinkType)
            {
                case TasksLinkType.LinkedToThisCad:
                {
                    var oldCad = exportTask.ExportData?.Models?.FirstOrDefault()?.CadPublicId;
                    amazon.lib.Statistic.Add(StatActionType.SchedulerActionMigrateTask, builder =>
                    {
                        builder.WithOldCad(oldCad)
                            .WithNewCad(cadName);
                    });
                    break;
                }
                case TasksLinkType.LinkedToAnotherModel:
                {
                    amazon.lib.Statistic.Add(StatActionType.SchedulerActionLinkTask, builder =>
                    {
                        builder.WithCad(cadName);
                    });
                    break;
                }
            }

            return result;
        }

        private async Task<ImportResult> ImportTaskAsync()
        {
            var result = CheckCadConnection();
            if (!result.IsOk)
            {
                return new ImportResult { ResultInfo = result };
            }

            // Set before the import runs. The outcome is handled in ImportCommand_OnCompleted,
            // which clears the source on failure.
            _addingTaskSource = AddingTaskSource.Import;

            return await SharedGui.Scheduler.Helpers.TasksImporter.ImportTaskAsync(_appCad.GetCurrentModel());
        }

        /// <summary>
        /// Opens the details editor for an existing task. The model is the CAD's current one when
        /// connected, otherwise the model captured in the list view model. The export settings'
        /// extra-window events are hooked so the markers window can be hidden, and
        /// UnloadSchedulerTaskDetailsVm unhooks them.
        /// </summary>
        private async Task EditSchedulerTaskAsync(ISchedulerTask task)
        {
            _currentOperationType = TaskDefinitionOperationType.Modify;
            var access = await task.GetLinkedAccessRightsAsync();
            var viewModelArgs = new ExportTaskDetailsViewModelArgs
            {
                Task = task,
                ViewsAndWorksets = ViewsAndWorksets,
                IsCadRunning = true,
                AccessRights = access,
                Model = _appCad.isConnected ? _appCad.GetCurrentModel() : SchedulerTasksListsVm.CurrentModel,
            };

            SchedulerTaskDetailsVm = viewModelArgs.Create<SchedulerTaskDetailsViewModel>();
            SchedulerTaskDetailsVm.CheckErrors(viewModelArgs);

            if (SchedulerTaskDetailsVm.ExportSettingsVm != null)
            {
                SchedulerTaskDetailsVm.ExportSettingsVm.AnotherWindowLoaded += AnotherWindow_OnLoaded;
                SchedulerTaskDetailsVm.ExportSettingsVm.AnotherWindowUnloaded += AnotherWindow_OnUnloaded;
            }

            SchedulerTaskDetailsVm.StartEditing(_cacheClientWorker);

            ViewMode = SharedGui.Scheduler.Data.Type.ViewType.Details;
        }

        /// <summary>
        /// The import statistic is recorded for every outcome before branching.
        /// </summary>
        private async void ImportCommand_OnCompleted(object sender, NotifyTaskCompletion<ImportResult> e)
        {
            var dialogTitle = PellaTia.Scheduler_PublishToEvvirel_ImportErrorTitle;

            var cadName = HostApp.GetPublicId(_appCad.config.custom_id, Converters.HostAppId(_appCad.config.type));
            StatisticHelper.AddImportStatisticEvent(cadName, e.Result);

            if (e.IsSuccessfullyCompleted && e.Result?.ResultInfo.IsOk == true && e.Result.Task != null)
            {
                var schedulerTask = e.Result.Task;
                var exportData = schedulerTask.Settings<ExportTaskData>();
                var currentModel = exportData.Models?.FirstOrDefault();
                // Linking runs only when the first model's file path has no entry in
                // PathsToDocumentUuids. Without a token, LinkModelToEvvirelProject receives the
                // default one and cannot be cancelled here.
                if (currentModel != null && !exportData.PathsToDocumentUuids.ContainsKey(currentModel.FilePath))
                {
                    var result = await LinkModelToEvvirelProject(currentModel, schedulerTask.ProjectReference, exportData);
                    if (!result.IsOk)
                    {
                        Log.Write("Failed to link the model to the Evvirel project.");
                        await ResultsParseAsync(dialogTitle, e.Exception, result);
                        return;
                    }
                }

                // EditSchedulerTaskAsync sets the operation to Modify, so Add must be assigned
                // after it. Otherwise saving an imported task would send a modify event instead of
                // an add.
                _workSessionTimer.Start();
                await EditSchedulerTaskAsync(schedulerTask);
                _currentOperationType = TaskDefinitionOperationType.Add;
                return;
            }
            else
            {
                // Only failure paths reach the list reload at the end. Success returns early after
                // opening the editor.
                _addingTaskSource = null;

                if (e.Result?.ResultInfo.IsUserCancel == true)
                {
                    return;
                }

                // A missing result or empty file path shows a generic contact message. Other
                // failures show their own result, and a Failed code or an exception also offers
                // the logs.
                if (e.Result is null || string.IsNullOrEmpty(e.Result.FilePath))
                {
                    await ResultsParseAsync(
                        dialogTitle,
                        e.Exception,
                        new ResultInfo(Result.Failed, PellaTia.PleaseContactService)
                    );
                    return;
                }

                var viewLogs = e.Result.ResultInfo.res == Result.Failed || e.Exception is not null;
                await ResultsParseAsync(dialogTitle, e.Exception, e.Result.ResultInfo, viewLogs);
            }

            await SchedulerTasksListsVm.LoadTasksAsync(_cacheClientWorker);
        }

        private void SchedulerTasks_OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            IsSchedulerTasksEmpty = !SchedulerTasksListsVm.HasTasks;
        }

        /// <summary>
        /// Any run event reloads the list. The async void handler lets the event source continue
        /// without waiting.
        /// </summary>
        private async void CacheClientWorker_OnTaskRunEvent(TaskRunEventArgs e)
        {
            await LoadTasksAsync().ConfigureAwait(false);
        }

        private async void CacheClientWorker_OnTaskDefinitionEvent(TaskDefinitionEventArgs e)
        {
            // ConfigureAwait(false) may leave the rest off the UI thread, which is why the UI
            // context is entered before dialogs are shown or the view is changed.
            await LoadTasksAsync().ConfigureAwait(false);

            if (e.Operation == TaskDefinitionOperationType.Delete && ViewMode == SharedGui.Scheduler.Data.Type.ViewType.Details)
            {
                // Only a delete of the very task open in the details view, matched by Uuid, closes
                // the editor. Any pending discard prompt is aborted first so it cannot act on the
                // removed task.
                if (SchedulerTaskDetailsVm?.OriginalTask?.Uuid == e.Task.Uuid)
                {
                    await AsyncUtil.SynchronizationContextUI;

                    if (SchedulerTaskDetailsVm?.DiscardChangesRequested == true)
                    {
                        SchedulerTaskDetailsVm.AbortDiscardChangesRequest();
                    }

                    // 193. schbd. inform that the previously opened task was removed by another user
                    var title = PellaTia.Scheduler_TaskViewOrEdit_TaskRemovedDialogTitle;
                    var content = string.Format(PellaTia.Scheduler_TaskViewOrEdit_TaskRemovedUnableEditDialogTitle,
                        SchedulerTaskDetailsVm.TaskHeaderVm.TaskName);
                    ModalDialog.ShowWarning(title, content);

                    ViewMode = SharedGui.Scheduler.Data.Type.ViewType.Default;
                    UnloadSchedulerTaskDetailsVm();
                }
            }
        }

        /// <summary>
        /// On a failed connection check, the error dialog is started without awaiting and creation
        /// stops. Otherwise the task is marked as a manual Add and the editor opens with export
        /// parameters for the configured host app.
        /// </summary>
        private void CreateTask()
        {
            var result = CheckCadConnection();
            if (!result.IsOk)
            {
                ResultsParseAsync(PellaTia.Scheduler_CreateTaskFromPlugin_ErrorDialogTitle, null, result).ConfigureAwait(false);
                return;
            }

            ViewMode = SharedGui.Scheduler.Data.Type.ViewType.Details;
            _addingTaskSource = AddingTaskSource.Manual;
            _currentOperationType = TaskDefinitionOperationType.Add;

            var cadId = Converters.HostAppId(_appCad.config.type);
            // Defaults are built without persistent options, then updated from ObjectDescripData.
            // Worksets are applied only when at least one exists, keeping the parameters' current
            // load type.
            var exportParams = DefaultExportParams.CreateWithoutPersistent(cadId);

            exportParams.UpdateFileDescripAndDefaultSheetExportFlags(ObjectDescripData);

            if (ViewsAndWorksets?.worksets?.Any() == true)
            {
                exportParams.SetWorksets(ViewsAndWorksets.worksets, exportParams.worksets_load_type);
            }

            // A new task gets full access rights and a model built from the CAD's active document
            // and configured ids.
            var viewModelArgs = new ExportTaskDetailsViewModelArgs
            {
                TaskType = TaskType.Export,
                CadId = cadId,
                AccessRights = new SceneAccessRights(true, true, true),
                ExportParams = exportParams,
                ViewsAndWorksets = ViewsAndWorksets,
                Model = new Model
                {
                    CadId = cadId,
                    ModelName = _appCad.ModelName,
                    CadPublicId = HostApp.GetPublicId(_appCad.config.custom_id, cadId),
                    FilePath = _appCad.documentActive,
                    CadFullId = _appCad.config.custom_id
                },
                IsPointCloudImport = IsPointCloudImport,
                IsCadRunning = true
            };

            SchedulerTaskDetailsVm = viewModelArgs.Create<SchedulerTaskDetailsViewModel>();
            SchedulerTaskDetailsVm.CheckErrors(viewModelArgs);

            if (SchedulerTaskDetailsVm.ExportSettingsVm != null)
            {
                SchedulerTaskDetailsVm.ExportSettingsVm.AnotherWindowLoaded += AnotherWindow_OnLoaded;
                SchedulerTaskDetailsVm.ExportSettingsVm.AnotherWindowUnloaded += AnotherWindow_OnUnloaded;
            }

            // Opens the new task directly in an editable mode, and the timer starts measuring the
            // session.
            SchedulerTaskDetailsVm.ViewMode = DetailsMode.Modify;
            _workSessionTimer.Start();
        }

        private static async void EditCommand_OnCompleted(object sender, NotifyTaskCompletion<ResultInfo> e)
        {
            var dialogTitle = PellaTia.Scheduler_StartEditFromPlugin_ErrorDialogTitle;
            await ResultsParseAsync(dialogTitle, e.Exception, e.Result);
        }

        private async void DuplicateCommand_OnCompleted(object sender, NotifyTaskCompletion<ResultInfo> e)
        {
            var dialogTitle = PellaTia.Scheduler_DuplicateTaskFromPlugin_ErrorDialogTitle;
            await ResultsParseAsync(dialogTitle, e.Exception, e.Result);

            // The duplicate statistic is recorded only for an Ok result, after any dialog.
            if (!e.Result.IsOk)
            {
                return;
            }

            var cadName = HostApp.GetPublicId(_appCad.config.custom_id, Converters.HostAppId(_appCad.config.type));
            amazon.lib.Statistic.Add(StatActionType.SchedulerActionDuplicateCadTask,
                builder => builder.WithCad(cadName));
        }

        private async void SaveChangesCommand_OnCompleted(object sender, NotifyTaskCompletion<ResultInfo> e)
        {
            var dialogTitle = PellaTia.Scheduler_SaveTasksErrorDialog_Title;
            // A validation failure with HasErrors keeps the editor open and shows the form-error
            // dialog. Every other outcome, including a failed save, clears the source and returns
            // to the list.
            if (e.IsSuccessfullyCompleted && e.Result.res == Result.InvalidParam && (SchedulerTaskDetailsVm?.HasErrors ?? false))
            {
                await AsyncUtil.SynchronizationContextUI;
                var content = PellaTia.Scheduler_SaveTasksErrorDialog_Message;
                ModalDialog.ShowError(dialogTitle, content);
            }
            else
            {
                _addingTaskSource = null;
                ViewMode = SharedGui.Scheduler.Data.Type.ViewType.Default;
                await ResultsParseAsync(dialogTitle, e.Exception, e.Result);
            }
        }

        /// <summary>
        /// The delete statistic is recorded only when the worker accepted the delete.
        /// </summary>
        private async void DeleteCommand_OnCompleted(object sender, NotifyTaskCompletion<ResultInfo> e)
        {
            var dialogTitle = PellaTia.Scheduler_DeleteTaskFromPlugin_ErrorDialogTitle;
            await ResultsParseAsync(dialogTitle, e.Exception, e.Result);

            if (!e.Result.IsOk)
            {
                return;
            }

            var cadName = HostApp.GetPublicId(_appCad.config.custom_id, Converters.HostAppId(_appCad.config.type));
            amazon.lib.Statistic.Add(StatActionType.SchedulerActionDeleteCadTask,
                builder => builder.WithCad(cadName));
        }

        private static async void RunCommand_OnCompleted(object sender, NotifyTaskCompletion<ResultInfo> e)
        {
            var dialogTitle = PellaTia.Scheduler_RunTaskFromPlugin_ErrorDialogTitle;
            await ResultsParseAsync(dialogTitle, e.Exception, e.Result);
        }

        private static async void LinkToCurrentModelCommand_OnCompleted(object sender, NotifyTaskCompletion<ResultInfo> e)
        {
            var dialogTitle = PellaTia.Scheduler_LinkTaskToCurrentModelFromPlugin_ErrorDialogTitle;
            await ResultsParseAsync(dialogTitle, e.Exception, e.Result);
        }

        /// <summary>
        /// Hides the markers window while the export settings show another window, and
        /// AnotherWindow_OnUnloaded shows it again. Both handlers marshal to the UI thread through
        /// Task.Run, so the raising thread does not matter.
        /// </summary>
        private static void AnotherWindow_OnLoaded(object vm, EventArgs e)
        {
            Task.Run(async () =>
            {
                await AsyncUtil.SynchronizationContextUI;
                App.THIS.markersWindow.Hide();
            });
        }

        private static void AnotherWindow_OnUnloaded(object vm, EventArgs e)
        {
            Task.Run(async () =>
            {
                await AsyncUtil.SynchronizationContextUI;
                App.THIS.markersWindow.Show();
            });
        }

        /// <summary>
        /// Handlers are detached before the reference is dropped, so a discarded settings view
        /// model no longer toggles the markers window.
        /// </summary>
        private void UnloadSchedulerTaskDetailsVm()
        {
            if (SchedulerTaskDetailsVm?.ExportSettingsVm != null)
            {
                SchedulerTaskDetailsVm.ExportSettingsVm.AnotherWindowLoaded -= AnotherWindow_OnLoaded;
                SchedulerTaskDetailsVm.ExportSettingsVm.AnotherWindowUnloaded -= AnotherWindow_OnUnloaded;
            }

            SchedulerTaskDetailsVm = null;
        }

        /// <summary>
        /// Ok only when the CAD is connected and its active document equals the captured model
        /// path, compared ignoring case. For example "C:\Work\Plan.x" matches "c:\work\plan.x". Any
        /// exception while comparing is logged and treated as a disconnect.
        /// </summary>
        private ResultInfo CheckCadConnection()
        {
            if (_appCad?.isConnected == true)
            {
                try
                {
                    var expectedDocument = SchedulerTasksListsVm.CurrentModel.FilePath;
                    var cadDocumentIsCorrect = _appCad?.documentActive?.Equals(expectedDocument, StringComparison.InvariantCultureIgnoreCase);

                    if (cadDocumentIsCorrect == true)
                    {
                        return ResultInfo.Ok;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write($"Exception occurred while checking CAD connection: {ex}");
                }
            }

            // ApplicationDisconected is also the code that makes ResultsParseAsync close
            // the markers window.
            var resultInfo = new ResultInfo(Result.ApplicationDisconected, PellaTia.Scheduler_PublishToEvvirel_ErrorCadLostConnected);
            Log.Write(resultInfo.info);
            return resultInfo;
        }

        /// <summary>
        /// A single ResultInfo is wrapped in a list, so both the parser and the disconnect check
        /// below see a collection. Other content, including null, is passed through unchanged.
        /// </summary>
        private static async Task ResultsParseAsync(string dialogTitle, Exception e, object content, bool viewLogs = false)
        {
            if (content is ResultInfo resultInfo)
            {
                content = new List<ResultInfo> { resultInfo };
            }

            await AsyncCommandResultsParser.ParseAsync(dialogTitle, e, content, viewLogs);

            if ((content as ICollection<ResultInfo>)?.Any(r => r.res == Result.ApplicationDisconected) == true)
            {
                App.THIS.markersWindow.close();
            }
        }

        /// <summary>
        /// Makes sure the model's CAD is running through an RPC provider bound to the model, and
        /// refreshes description flags from it. It then resolves the project item and matches
        /// scenes for this one model. Scene mapping and merge data are written into exportData in
        /// place.
        /// </summary>
        private static async Task<ResultInfo> LinkModelToEvvirelProject(Model model, ProjectReferenceV2 reference,
            ExportTaskData exportData, CancellationToken token = default)
        {
            var rpcProvider = new RpcProvider(model);
            if (!await CadLauncher.FindOrLaunchCad(rpcProvider, model.CadId, exportData.ExportParams, true))
            {
                Log.Write($"Can't find or launch {model.CadId}");
                return new ResultInfo(Result.Failed,
                    string.Format(PellaTia.Scheduler_PublishToEvvirel_CadNotFound, model.CadPublicId));
            }

            var additionalDesc = await rpcProvider.GetAdditionalDescAsync();
            exportData.ExportParams.UpdateFileDescripAndDefaultSheetExportFlags(additionalDesc);

            var resolver = ScenesMergeResolver.CreateExport(rpcProvider);
            resolver.SetModels(new List<Model> { model });

            var projectItem = await RevisionControl.GetProjectItemAsync(reference);
            if (projectItem is null)
            {
                Log.Write("Can't get project item by reference: " + reference.Value);
                return new ResultInfo(Result.Failed,
                    string.Format(PellaTia.Scheduler_PublishToEvvirel_ProjectNotFound, reference.Value));
            }

            // Cancellation is checked only after the project lookup and after scene matching. A
            // failed match is reported as UserCancel, not as a failure.
            if (token.IsCancellationRequested)
            {
                return ResultInfo.UserCancel;
            }

            var matchResult = await resolver.MatchTargetScenesAfterProjectSelectedAsync(projectItem, false);
            if (matchResult.ResultCode != MatchSceneAndMergeLogic.MatchScenesResultCode.Ok
                || token.IsCancellationRequested)
            {
                return ResultInfo.UserCancel;
            }

            var resultInfo = exportData.RefreshLinks(
                resolver.GetScenesMapping(),
                resolver.GetLinksMergeData().ToList(),
                model);

            if (!resultInfo.IsOk)
            {
                return resultInfo;
            }

            return ResultInfo.Ok;
        }
    }
}
