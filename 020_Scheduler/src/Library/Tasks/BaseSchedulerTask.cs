using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Library.Triggers;
using Scheduler.Library.Wrappers;
using Scheduler.Proto;
using ralveto;
using static ralveto.Utils;
using vim;

namespace Scheduler.Library.Tasks;

/// <summary>
///     Defines a scheduler task. This class contains all scheduler task settings, including schedule options.
/// </summary>
public abstract class BaseSchedulerTask : ISchedulerTask, IEquatable<ISchedulerTask>
{
    protected BaseSchedulerTask()
    {
    }

    /// <summary>
    ///     Universal unique identifier
    /// </summary>
    public string Uuid { get; init; } = Guid.NewGuid().ToString();

    /// <summary>
    ///     Region
    /// </summary>
    public RegionInfo? Region { get; init; }

    /// <summary>
    ///     Project reference
    /// </summary>
    public ProjectReferenceV2 ProjectReference { get; init; }

    /// <summary>
    ///     Display name of the task
    /// </summary>
    public StringWithTimestamp DisplayName { get; set; }

    /// <summary>
    ///     Project alias (for Office 4 backwards compatibility)
    /// </summary>
    public StringWithTimestamp Alias { get; init; }

    /// <summary>
    ///     Task settings
    /// </summary>
    public PropertyWithTimestamp<ITaskSettings> Data { get; init; } = new();

    /// <summary>
    ///     Task schedule
    /// </summary>
    public PropertyWithTimestamp<ITaskSchedule> Schedule { get; init; } = GetDefaultSchedule();

    /// <summary>
    ///     Skip conditions
    /// </summary>
    public PropertyWithTimestamp<ITaskSkipConditions> SkipConditions { get; init; } = GetDefaultSkipConditions();

    /// <summary>
    ///     Task statistics
    /// </summary>
    public TaskStatistics Statistics { get; init; }

    /// <summary>
    ///     Indicates whether automatic project synchronization is enabled for managed tasks
    /// </summary>
    public bool SyncProject
    {
        // A missing key means false, but any stored value other than the exact string "false"
        // counts as true, including "False" or an empty value.
        get =>
            AdditionalProperties.ContainsKey("syncProject") && AdditionalProperties["syncProject"].Value != "false";
        // Init writes into AdditionalProperties, so this must run after that dictionary is
        // initialized; an object initializer that also replaces AdditionalProperties can discard
        // the flag.
        init => AdditionalProperties["syncProject"] = TaskProperty.FromBool(value);
    }

    /// <summary>
    ///     Custom actions like pre, on skip or post actions
    /// </summary>
    public PropertyWithTimestamp<ITaskCustomActions> CustomActions { get; init; } = GetDefaultCustomActions();

    /// <summary>
    ///     User notifications
    /// </summary>
    public PropertyWithTimestamp<ITaskUserNotifications> UserNotifications { get; init; } =
        GetDefaultUserNotifications();

    /// <summary>
    ///     Additional properties
    /// </summary>
    public Dictionary<string, TaskProperty> AdditionalProperties { get; init; } = new();

    /// <summary>
    ///     Scheduler task header
    /// </summary>
    public TaskHeader Header { get; init; }

    /// <summary>
    ///     Task's next run
    /// </summary>
    public DateTime? NextTime =>
        !Schedule.Value.IsUnsupported()
            ? Schedule.Value.Cast<Triggers.Schedule>().ClosestTime(DateTime.Now)
            : default;

    /// <summary>
    ///     Duplicates this scheduler task and adds index in the name if needed
    /// </summary>
    /// <param name="index"> Index of the duplicating if the task is duplicating multiple times </param>
    /// <returns> Duplicated scheduler task </returns>
    public abstract ISchedulerTask Duplicate(int index = 1);

    /// <summary>
    ///     Clone this scheduler task with new UUID
    /// </summary>
    /// <returns> Cloned scheduler task </returns>
    public abstract ISchedulerTask Clone();

    /// <summary>
    ///     Returns UpcomingTasks between since and upTo dates
    /// </summary>
    /// <param name="since"> Lower boundary of time range </param>
    /// <param name="upTo"> Upper boundary of time range </param>
    public IEnumerable<UpcomingTask> GetUpcomingSchedule(DateTime since, DateTime upTo)
    {
        // Unsupported schedules yield an empty sequence rather than throwing; the result is lazy,
        // so the schedule is read when enumerated, not when called.
        return !Schedule.Value.IsUnsupported()
            ? Schedule.Value.Cast<Triggers.Schedule>().GetNextTimes(since, upTo).Select(x => new UpcomingTask(x, this))
            : Enumerable.Empty<UpcomingTask>();
    }

    /// <summary>
    ///     Creates a duplicate of scheduler task settings. The name, alias and UUID are updated.
    /// </summary>
    /// <param name="index"> Index of the duplicating if the task is duplicating multiple times. </param>
    protected TSchedulerTask Duplicate<TSchedulerTask>(int index = 1)
        where TSchedulerTask : BaseSchedulerTask, new()
    {
        // Index 1 uses the plain duplicate suffix; index 2 and above use the numbered format, so
        // the first copy has no number.
        var duplicateName = index > 1
            ? string.Format(PellaTia.Resources.Scheduler_DuplicateN, index)
            : PellaTia.Resources.Scheduler_Duplicate;

        var name = DisplayName.Value + duplicateName;
        // The name is cut to 255 characters after appending the suffix, so a long name can lose
        // the suffix itself.
        if (name.Length > 255)
            name = name[..255];

        var newUuid = Guid.NewGuid().ToString();
        // The alias is the first 8 characters of the new UUID, such as "3f2a9c1e" from
        // "3f2a9c1e-...", so it changes with every duplicate.
        var newAlias = newUuid[..8];

        // The header is rebuilt for the current device and user with a fresh creation time, so the
        // copy is owned by whoever duplicates it.
        var header = new TaskHeader
        {
            Type = Header.Type,
            CreatedAt = DateTime.Now,
            OwnerDeviceUuid = GlobalConfig.DeviceId,
            OwnerEmail = UserInfo.CurrentUserEMail,
            TaskClassTypeName = Header.TaskClassTypeName
        };

        var data = Data.Value.Clone()!;

        var schedule = Schedule.Value.Clone()!;

        var userNotifications = UserNotifications.Value.Clone()!;

        var customActions = CustomActions.Value.Clone()!;

        // Statistics start empty because the duplicate is a new task with no run history.
        var statistics = new TaskStatistics();

        // SkipConditions, ProjectReference and Region are passed by reference, not cloned, so the
        // duplicate shares those objects with the source.
        return new TSchedulerTask
        {
            Uuid = newUuid,
            Header = header,
            Data = new PropertyWithTimestamp<ITaskSettings> { Value = data },
            Schedule = new PropertyWithTimestamp<ITaskSchedule> { Value = schedule },
            SkipConditions = SkipConditions,
            SyncProject = SyncProject,
            DisplayName = new StringWithTimestamp { Value = name },
            Alias = new StringWithTimestamp { Value = newAlias },
            CustomActions = new PropertyWithTimestamp<ITaskCustomActions> { Value = customActions },
            UserNotifications = new PropertyWithTimestamp<ITaskUserNotifications> { Value = userNotifications },
            Statistics = statistics,
            ProjectReference = ProjectReference,
            Region = Region
        };
    }

    /// <summary>
    ///     Creates a clone of scheduler task settings. The Uuid field shouldn't change.
    /// </summary>
    /// <returns> Cloned SchedulerTask </returns>
    protected TSchedulerTask Clone<TSchedulerTask>() where TSchedulerTask : BaseSchedulerTask, new()
    {
        // Unlike Duplicate, CreatedAt is not set here, so the clone's header keeps the default
        // creation time.
        var header = new TaskHeader
        {
            Type = Header.Type,
            OwnerDeviceUuid = GlobalConfig.DeviceId,
            OwnerEmail = UserInfo.CurrentUserEMail,
            TaskClassTypeName = Header.TaskClassTypeName
        };

        var data = Data.Value.Clone()!;

        var schedule = Schedule.Value.Clone()!;

        var userNotifications = UserNotifications.Value.Clone()!;

        var customActions = CustomActions.Value.Clone()!;

        // Only the average duration is carried over into a new statistics object.
        var statistics = new TaskStatistics
        {
            AverageDurationInSec = Statistics.AverageDurationInSec
        };

        // The UUID is kept, so the clone compares equal to the source under Equals and GetHashCode
        // as long as the Region matches.
        return new TSchedulerTask
        {
            Uuid = Uuid,
            Header = header,
            Data = new PropertyWithTimestamp<ITaskSettings> { Value = data },
            Schedule = new PropertyWithTimestamp<ITaskSchedule> { Value = schedule },
            SkipConditions = SkipConditions,
            SyncProject = SyncProject,
            DisplayName = new StringWithTimestamp { Value = DisplayName.Value },
            Alias = new StringWithTimestamp { Value = Alias.Value },
            CustomActions = new PropertyWithTimestamp<ITaskCustomActions> { Value = customActions },
            UserNotifications = new PropertyWithTimestamp<ITaskUserNotifications> { Value = userNotifications },
            Statistics = statistics,
            ProjectReference = ProjectReference,
            Region = Region
        };
    }

    /// <summary>
    ///     Default schedule
    /// </summary>
    public static PropertyWithTimestamp<ITaskSchedule> GetDefaultSchedule()
    {
        return new PropertyWithTimestamp<ITaskSchedule>
        {
            Value = Triggers.Schedule.Default
        };
    }

    /// <summary>
    ///     Default user notifications
    /// </summary>
    public static PropertyWithTimestamp<ITaskUserNotifications> GetDefaultUserNotifications()
    {
        return new PropertyWithTimestamp<ITaskUserNotifications>
        {
            Value = UserNotificationsView.Default
        };
    }

    /// <summary>
    ///     Default custom actions
    /// </summary>
    public static PropertyWithTimestamp<ITaskCustomActions> GetDefaultCustomActions()
    {
        return new PropertyWithTimestamp<ITaskCustomActions>
        {
            Value = CustomActionsView.Default
        };
    }

    /// <summary>
    ///     Default skip conditions
    /// </summary>
    public static PropertyWithTimestamp<ITaskSkipConditions> GetDefaultSkipConditions()
    {
        return new PropertyWithTimestamp<ITaskSkipConditions>
        {
            Value = SkipConditionsView.Default
        };
    }

    /// <summary>
    ///     Compare UUID for equals with other task
    /// </summary>
    public bool Equals(ISchedulerTask? other)
    {
        // Two tasks are equal only when both UUID and Region match; the same UUID in different
        // regions gives different tasks.
        return other != null && Uuid == other.Uuid && Equals(Region, other.Region);
    }

    /// <summary>
    ///     Returns task type string based on task type.
    /// </summary>
    /// <param name="type"> Task type. </param>
    /// <param name="settings"> Task settings. </param>
    /// <returns> Task type string. </returns>
    public static string GetTaskTypeString(TaskType type, ITaskSettings? settings)
    {
        // Unknown task types throw, so every new TaskType value must be added to this switch.
        return type switch
        {
            TaskType.Import => PellaTia.Resources.Scheduler_TaskHeader_TaskTypeImport,
            TaskType.Export => settings is null || settings.IsUnsupported()
                ? PellaTia.Resources.Scheduler_TaskTypeIsUnavailable
                : ExportTask.GetTaskTypeString(settings as ExportTaskData),
            TaskType.ClashDetection => PellaTia.Resources.Scheduler_TaskHeader_TaskTypeClashDetection,
            TaskType.Test => "TEST",
            _ => throw new NotImplementedException()
        };
    }

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        // The type check stops a base instance from equaling a derived one with the same UUID,
        // keeping Equals symmetric.
        return obj.GetType() == GetType() && Equals((BaseSchedulerTask)obj);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Hashes the same fields Equals compares so that equal tasks share a hash code.
        return HashCode.Combine(Uuid, Region);
    }
}
