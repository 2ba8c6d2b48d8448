/*
 * Wraps a scheduler task as one row for the UI. The constructor copies display values from the
 * task and its optional last run, then adds messages for unsupported formats, duplicated schedule
 * data, missing or unlinked models and a failed last run. The project name starts as a loading
 * placeholder and is replaced when the project item provider reports its item, and that step can
 * add more messages. Each change to Messages raises notifications for HasError and
 * ErrorsMessageLevel. GetArgsAsync fetches access rights and then builds detail arguments for the
 * task type, and equality is based only on the wrapped task.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using PellaTia;
using Scheduler.Library.Extensions;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Tasks.ScenesMerge;
using Scheduler.Library.Triggers;
using Scheduler.Proto;
using TaskRun = Scheduler.Library.Tasks.TaskRun;
using static amazon.lib.RevisionControl;
using SharedGui.Extensions;
using SharedGui.Scheduler.Args;
using SharedGui.Scheduler.Extensions;
using SharedGui.Scheduler.Helpers;
using SharedGui.ViewModels;


namespace SharedGui.Scheduler.ViewModels;


public class TaskViewModel : BaseViewModel, IEquatable<TaskViewModel> {


    public TaskViewModel(ISchedulerTask task, TaskRun? lastTaskRun = null) {
        Task = task;
        Created = task.Header.CreatedAt;
        Name = task.DisplayName.Value;
        FullScheduleString =
            task.Schedule.Value.GetScheduleFullString();
        // The && short-circuits, so the Cast to Schedule is only reached for schedules that are
        // not unsupported; those count as disabled.
        IsScheduleEnabled = !task.Schedule.Value.IsUnsupported() &&
                            task.Schedule.Cast<Schedule>().Enabled;
        NextRun = task.NextTime;
        LastRun = lastTaskRun?.ScheduledTime;
        LastRunStatus = lastTaskRun?.StateEnum;
        AverageDuration = TimeSpan.FromSeconds(task.Statistics.AverageDurationInSec);
        // This subscription comes before every Messages.Add below, so each message added during
        // construction also notifies HasError and ErrorsMessageLevel.
        Messages.CollectionChanged += Messages_OnCollectionChanged;

        ProjectItemProvider = task.ProjectReference.GetProjectItemProvider();
        // The handler is registered after the Messages subscription, so messages it adds raise the
        // same notifications.
        ProjectItemProvider.AddOnLoadedOrInvoke(ProjectItemProvider_OnLoaded);

        if (task.HasNotSupportedProperties()) {
            Messages.Add(TaskMessageHelper.UnsupportedTaskFormat);
        }

        if (task.ContainsDuplicatedScheduleData()) {
            Messages.Add(TaskMessageHelper.TaskScheduleDataDuplicated);
        }

        // The missing-model check runs once, and its message depends on the type: Export gets
        // SourceModelNotFound, Publish gets SourceModelFilesNotFound, and other types get no
        // message.
        bool containsMissingModels = task.ContainsMissingModels();
        if (containsMissingModels && Task.Header.Type is TaskType.Export) {
            Messages.Add(TaskMessageHelper.SourceModelNotFound);
        }
        if (containsMissingModels && Task.Header.Type is TaskType.Publish) {
            Messages.Add(TaskMessageHelper.SourceModelFilesNotFound);
        }

        if (!task.IsLinkedToModel()) {
            Messages.Add(TaskMessageHelper.NoSourceModel);
        }

        // A null last run or any other state matches no case and adds nothing.
        switch (lastTaskRun?.StateEnum) {
            case TaskRunStateEnum.Failed:
                Messages.Add(TaskMessageHelper.LastRunFailed(Name));
                break;
            case TaskRunStateEnum.PartialFailure:
                Messages.Add(TaskMessageHelper.LastRunHasErrors(Name));
                break;
        }
    }


    public ISchedulerTask Task { get; }
    public DateTime Created { get; }


    private bool _isSelected;

    public bool IsSelected {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }


    private bool _isRunning;

    public bool IsRunning {
        get => _isRunning;
        set {
            SetField(ref _isRunning, value);
            // Starting a run clears the queued flag, but setting false leaves IsQueued unchanged.
            if (value) {
                IsQueued = false;
            }
        }
    }


    private bool _isQueued;

    public bool IsQueued {
        get => _isQueued;
        set => SetField(ref _isQueued, value);
    }


    public string Name { get; }
    public ProjectItemProvider ProjectItemProvider { get; }

    private string? _projectName;

    public string ProjectName {
        // The first read caches the title if the item is already loaded, or else the loading
        // placeholder. Because ??= stores the placeholder, a later name can only arrive through
        // the private setter in ProjectItemProvider_OnLoaded.
        get => _projectName ??= ProjectItemProvider.ProjectItem?.Title ?? Resources.LoadingProject;
        private set => SetField(ref _projectName, value);
    }

    public string TaskTypeShortString => BaseSchedulerTask.GetTaskTypeString(
        Task.Header.Type,
        Task.Data.Value);
    public string FullScheduleString { get; }
    public bool IsScheduleEnabled { get; }
    public TimeSpan AverageDuration { get; }
    public DateTime? NextRun { get; }

    public string NextRunString =>
        NextRun?.ToString("g") ?? Resources.Scheduler_NextTimeIsUnavailable;

    public DateTime? LastRun { get; }
    public string? LastRunString => LastRun?.ToString("g");
    public TaskRunStateEnum? LastRunStatus { get; init; }

    public string? LastRunStatusString {
        get {
            // No last run gives an empty string, and an enum value not listed here falls through
            // to the name of MessageLevel.None.
            return LastRunStatus switch {
                TaskRunStateEnum.Queued => Resources.Scheduler_TaskRunStatus_Queued,
                TaskRunStateEnum.Running => Resources.Scheduler_TaskRunStatus_Running,
                TaskRunStateEnum.Success => Resources.Scheduler_TaskRunStatus_Success,
                TaskRunStateEnum.Failed => Resources.Scheduler_TaskRunStatus_Failure,
                TaskRunStateEnum.PartialFailure => Resources.Scheduler_TaskRunStatus_PartialFailure,
                TaskRunStateEnum.Aborted => Resources.Scheduler_TaskRunStatus_Canceled,
                TaskRunStateEnum.Skipped => Resources.Scheduler_TaskRunStatus_Skipped,
                null => string.Empty,
                var _ => ralveto.MessageLevel.None.ToString()
            };
        }
    }

    public bool IsSupportedVersion => !Task.HasNotSupportedProperties();


    public virtual async Task<TaskDetailsViewModelArgs> GetArgsAsync() {
        // Rights are fetched for every task type, even those whose arguments don't use them. An
        // unknown type throws only after this await completes.
        var rights = await Task.GetLinkedAccessRightsAsync()
            .RunWithLoader(Resources.Scheduler_GettingProjectAccessRights);

        switch (Task.Header.Type) {
            case TaskType.Export: {
                // The cast relies on an Export header meaning the object is an ExportTask. Model
                // is null when ExportData is null or it has no models.
                var exportTask = (ExportTask) Task;
                var exportTaskDetailsArgs = new ExportTaskDetailsViewModelArgs {
                    TaskType = TaskType.Export,
                    Task = Task,
                    Model = exportTask.ExportData?.Models.FirstOrDefault(),
                    AccessRights = rights
                };
                return exportTaskDetailsArgs;
            }
            case TaskType.Publish: {
                var importTaskDetailsArgs = new ImportTaskDetailsViewModelArgs {
                    TaskType = TaskType.Publish,
                    Task = Task
                };
                return importTaskDetailsArgs;
            }
            case TaskType.ClashDetection: {
                var clashTaskDetailsArgs = new ClashDetectionTaskDetailsViewModelArgs {
                    TaskType = TaskType.ClashDetection,
                    Task = Task
                };
                return clashTaskDetailsArgs;
            }
            default:
                throw new ArgumentOutOfRangeException(
                    nameof(Task.Header.Type),
                    Task.Header.Type,
                    "Unknown task type"
                );
        }
    }

    private void ProjectItemProvider_OnLoaded(object? sender, ProjectItem? item) {
        if (item is not null) {
            ProjectName = item.Title;
            // Clash detection tasks never get the cache warning, and a null item gives the
            // inaccessible message and name instead.
            if (item.IsValidCache == false &&
                Task.Header.Type != TaskType.ClashDetection) {
                Messages.Add(TaskMessageHelper.FailedFindCacheProject);
            }
        } else {
            Messages.Add(TaskMessageHelper.ProjectInaccessible);
            ProjectName = Resources.ProjectInaccessible;
        }
    }


    #region Errors message area

    public virtual bool HasError => Messages.Any();

    public ObservableCollection<TaskMessage> Messages { get; } = new();

    private void Messages_OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) {
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(ErrorsMessageLevel));
    }

    /// <summary>
    /// A single message gives its own level, whatever it is. With two or more messages, Critical
    /// wins over Warning, and any other mix gives None. For example, Warning plus Critical gives
    /// Critical, while two lower-level messages give None.
    /// </summary>
    public ralveto.MessageLevel ErrorsMessageLevel =>
        Messages.Count switch {
            0 => ralveto.MessageLevel.None,
            1 => Messages.First().Level,

            var _ when Messages.Any(x => x.Level == ralveto.MessageLevel.Critical) =>
                ralveto.MessageLevel.Critical,

            var _ when Messages.Any(x => x.Level == ralveto.MessageLevel.Warning) =>
                ralveto.MessageLevel.Warning,

            var _ => ralveto.MessageLevel.None
        };

    #endregion


    #region Equality

    public override bool Equals(object? obj) {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        // Comparing exact runtime types means a derived view model is never equal to a base one
        // through this overload.
        if (obj.GetType() != GetType()) return false;
        return Equals((TaskViewModel) obj);
    }

    /// <summary>
    /// Two view models over equal tasks are equal even if they are separate instances.
    /// </summary>
    public bool Equals(TaskViewModel? other) {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return Task.Equals(other.Task);
    }

    /// <summary>
    /// The hash comes from the task, matching Equals, so equal view models land in the same hash
    /// bucket.
    /// </summary>
    public override int GetHashCode() => Task.GetHashCode();

    #endregion
}
