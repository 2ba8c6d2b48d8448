// Written for the build: the task option objects (custom actions, skip conditions, user
// notifications) that the converters, the service and the task editor use, and the NotSupported
// wrappers that keep unreadable stored data as it was (declared nowhere in the tree; members are
// the ones the callers use, shaped after NotSupportedTaskSettings).
using System.Text.Json.Serialization;
using Scheduler.Library.Triggers;
using Scheduler.Proto;

namespace Scheduler.Library.Tasks
{
    public class CustomActionsView : ITaskCustomActions
    {
        public static CustomActionsView Default => new();

        public bool Enabled { get; set; }
        public List<TaskAction> Actions { get; set; } = new();

        public ITaskCustomActions Clone() => new CustomActionsView { Enabled = Enabled, Actions = Actions.ToList() };

        public bool IsSameAs(ITaskCustomActions other) =>
            other is CustomActionsView view && view.Enabled == Enabled && view.Actions.SequenceEqual(Actions);
    }

    /// <summary>
    /// One skipped run: the scheduled time that is skipped and who skipped it.
    /// </summary>
    public record SkipCondition(
        [property: JsonPropertyName("skipDateTime")] DateTime SkipDateTime,
        [property: JsonPropertyName("author")] string Author);

    public class SkipConditionsView : ITaskSkipConditions
    {
        public static SkipConditionsView Default => new();

        public List<SkipCondition> Conditions { get; set; } = new();

        public ITaskSkipConditions Clone() => new SkipConditionsView { Conditions = Conditions.ToList() };

        public bool IsSameAs(ITaskSkipConditions other) =>
            other is SkipConditionsView view && view.Conditions.SequenceEqual(Conditions);
    }

    public class UserNotificationsView : ITaskUserNotifications
    {
        public const bool EnabledDefault = true;
        public const bool FailNotificationEnabledDefault = true;
        public const string EmailDefault = "";

        public static UserNotificationsView Default => new()
        {
            Enabled = EnabledDefault,
            FailNotificationEnabled = FailNotificationEnabledDefault
        };

        public bool Enabled { get; set; }
        public List<string> Emails { get; set; } = new();
        public bool CompleteNotificationEnabled { get; set; }
        public bool FailNotificationEnabled { get; set; }
        public bool SkipNotificationEnabled { get; set; }

        public ITaskUserNotifications Clone() => new UserNotificationsView
        {
            Enabled = Enabled,
            Emails = Emails.ToList(),
            CompleteNotificationEnabled = CompleteNotificationEnabled,
            FailNotificationEnabled = FailNotificationEnabled,
            SkipNotificationEnabled = SkipNotificationEnabled
        };

        public bool IsSameAs(ITaskUserNotifications other) =>
            other is UserNotificationsView view && view.Enabled == Enabled && view.Emails.SequenceEqual(Emails)
            && view.CompleteNotificationEnabled == CompleteNotificationEnabled
            && view.FailNotificationEnabled == FailNotificationEnabled
            && view.SkipNotificationEnabled == SkipNotificationEnabled;
    }

    /// <summary>Custom actions that could not be read; kept as stored so they are written back unchanged.</summary>
    public class NotSupportedTaskCustomActions : ITaskCustomActions
    {
        public NotSupportedTaskCustomActions(TaskCustomActions customActions) => CustomActions = customActions;
        public string FailureReason { get; init; }
        public TaskCustomActions CustomActions { get; }
        public ITaskCustomActions Clone() => new NotSupportedTaskCustomActions(CustomActions);
        public bool IsSameAs(ITaskCustomActions other) =>
            other is NotSupportedTaskCustomActions n && Equals(n.CustomActions, CustomActions);
    }

    /// <summary>Skip conditions that could not be read; kept as stored so they are written back unchanged.</summary>
    public class NotSupportedTaskSkipConditions : ITaskSkipConditions
    {
        public NotSupportedTaskSkipConditions(TaskScheduleSkipCondition taskSkipCondition) => TaskSkipCondition = taskSkipCondition;
        public string FailureReason { get; init; }
        public TaskScheduleSkipCondition TaskSkipCondition { get; }
        public ITaskSkipConditions Clone() => new NotSupportedTaskSkipConditions(TaskSkipCondition);
        public bool IsSameAs(ITaskSkipConditions other) =>
            other is NotSupportedTaskSkipConditions n && n.TaskSkipCondition.Json == TaskSkipCondition.Json;
    }

    /// <summary>User notifications that could not be read; kept as stored so they are written back unchanged.</summary>
    public class NotSupportedTaskUserNotifications : ITaskUserNotifications
    {
        public NotSupportedTaskUserNotifications(TaskUsersNotify taskUserNotifications) => TaskUserNotifications = taskUserNotifications;
        public string FailureReason { get; init; }
        public TaskUsersNotify TaskUserNotifications { get; }
        public ITaskUserNotifications Clone() => new NotSupportedTaskUserNotifications(TaskUserNotifications);
        public bool IsSameAs(ITaskUserNotifications other) =>
            other is NotSupportedTaskUserNotifications n && Equals(n.TaskUserNotifications, TaskUserNotifications);
    }
}

namespace Scheduler.Library.Triggers
{
    /// <summary>A schedule that could not be read; kept as stored so it is written back unchanged.</summary>
    public class NotSupportedTaskSchedule : ITaskSchedule
    {
        public NotSupportedTaskSchedule(TaskSchedule taskSchedule) => TaskSchedule = taskSchedule;
        public string FailureReason { get; init; }
        public TaskSchedule TaskSchedule { get; }
        public ITaskSchedule Clone() => new NotSupportedTaskSchedule(TaskSchedule);
        public bool IsSameAs(ITaskSchedule taskSchedule) =>
            taskSchedule is NotSupportedTaskSchedule n && Equals(n.TaskSchedule, TaskSchedule);
    }
}
