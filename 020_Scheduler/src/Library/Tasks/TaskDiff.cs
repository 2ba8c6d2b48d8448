/*
 * Compares a modified scheduler task with an optional original and builds a TaskDefinition
 * together with a TaskDefinitionFields mask of the sections that changed. Get runs the comparison
 * once. Each changed section takes the modified value stamped with one shared current time, while
 * unchanged sections mostly keep the original's values. With no original, every compared section
 * counts as changed. GetClearDifference then yields a definition with only the changed sections
 * filled, and the event helpers wrap the full definition for add, modify or delete notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Proto;
using ralveto;
using vim;

namespace Scheduler.Library.Tasks;

public class TaskDiff
{
    /// <summary>
    /// TaskDefinition is a value type, so this field is filled member by member in place and the
    /// public property hands out a copy.
    /// </summary>
    private TaskDefinition _taskDefinition;
    public TaskDefinitionFields ModifiedFields { get; private set; }
    public TaskDefinition TaskDefinition => _taskDefinition;

    /// <summary>
    /// Holds AdditionalProperties keys that were added or whose value changed. Keys that exist only
    /// in the original are not recorded here.
    /// </summary>
    public HashSet<string> ModifiedFlags { get; } = new();

    /// <summary>
    /// Besides building the diff, the comparison writes the current time into timestamps on the
    /// modified task itself, so the caller's object is changed.
    /// </summary>
    public static TaskDiff Get(ISchedulerTask modified, ISchedulerTask? original = null)
    {
        var taskDiff = new TaskDiff();
        taskDiff.SetModifiedFields(modified, original);
        return taskDiff;
    }

    /// <summary>
    /// Returns difference relatively the original task
    /// </summary>
    /// <returns>Empty task definition with only difference fields</returns>
    public TaskDefinition GetClearDifference()
    {
        // Uuid and Region are always copied so the diff still identifies its task; every unflagged
        // section stays default.
        var diff = new TaskDefinition();
        diff.Uuid = _taskDefinition.Uuid;
        diff.Region = _taskDefinition.Region;
        diff.Header = ModifiedFields.HasFlag(TaskDefinitionFields.Header)
            ? _taskDefinition.Header
            : default;
        diff.Project = ModifiedFields.HasFlag(TaskDefinitionFields.Project)
            ? _taskDefinition.Project
            : default;
        diff.DisplayName = ModifiedFields.HasFlag(TaskDefinitionFields.Name)
            ? _taskDefinition.DisplayName
            : default;
        diff.Alias = ModifiedFields.HasFlag(TaskDefinitionFields.Alias)
            ? _taskDefinition.Alias
            : default;
        diff.Settings = ModifiedFields.HasFlag(TaskDefinitionFields.Settings)
            ? _taskDefinition.Settings
            : default;
        diff.Schedule = ModifiedFields.HasFlag(TaskDefinitionFields.Schedule)
            ? _taskDefinition.Schedule
            : default;
        diff.SkipCondition = ModifiedFields.HasFlag(TaskDefinitionFields.SkipCondition)
            ? _taskDefinition.SkipCondition
            : default;
        // The result is null when the section is unflagged, otherwise only the entries named in
        // ModifiedFlags. Example: original {a,b} and modified {a} with a unchanged sets the flag
        // through the removal, but ModifiedFlags is empty, so this gives an empty dictionary.
        diff.AdditionalProperties = ModifiedFields.HasFlag(TaskDefinitionFields.AdditionalProperties)
            ? _taskDefinition.AdditionalProperties.Where(kvp => ModifiedFlags.Contains(kvp.Key))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
            : null;
        diff.CustomActions = ModifiedFields.HasFlag(TaskDefinitionFields.CustomActions)
            ? _taskDefinition.CustomActions
            : default;
        diff.UsersNotify = ModifiedFields.HasFlag(TaskDefinitionFields.UsersNotify)
            ? _taskDefinition.UsersNotify
            : default;
        diff.Statistics = ModifiedFields.HasFlag(TaskDefinitionFields.Statistics)
            ? _taskDefinition.Statistics
            : default;
        return diff;
    }

    private void SetModifiedFields(ISchedulerTask modified, ISchedulerTask? original = null)
    {
        // A single time is used for every section stamped in this pass; it comes from the clock
        // adjusted by the local offset.
        DateTime now = Utils.NowWithLocalClockOffset;

        // Cleared first, because every later step only ORs bits in.
        ModifiedFields = TaskDefinitionFields.None;
        _taskDefinition.Uuid = modified.Uuid;
        _taskDefinition.Region = modified.Region?.ToString();
        if (original is null || !modified.Header.IsSameAs(original.Header))
        {
            ModifiedFields |= TaskDefinitionFields.Header;
            var header = modified.Header;
            // A changed header is stamped with CreatedAt = now only when it has no creation time yet.
            if (header.CreatedAt == default)
            {
                header.CreatedAt = now;
            }

            _taskDefinition.Header = header;
        }
        else
        {
            // Unlike the other sections, an unchanged header is taken from modified, not from
            // original.
            _taskDefinition.Header = modified.Header;
        }

        if (original is null || !(modified.ProjectReference.IsSameAs(original.ProjectReference)))
        {
            var projectReference = modified.ProjectReference;
            projectReference.ModifiedAt = now;

            _taskDefinition.Project = projectReference;
            ModifiedFields |= TaskDefinitionFields.Project;
        }
        else
        {
            _taskDefinition.Project = original.ProjectReference;
        }

        if (original is null || !modified.DisplayName.IsSameAs(original.DisplayName))
        {
            var elem = modified.DisplayName;
            elem.Timestamp = now;

            _taskDefinition.DisplayName = elem;
            ModifiedFields |= TaskDefinitionFields.Name;
        }
        else
        {
            _taskDefinition.DisplayName = original.DisplayName;
        }

        if (original is null || !modified.Alias.IsSameAs(original.Alias))
        {
            var elem = modified.Alias;
            elem.Timestamp = now;

            _taskDefinition.Alias = elem;
            ModifiedFields |= TaskDefinitionFields.Alias;
        }
        else
        {
            _taskDefinition.Alias = original.Alias;
        }

        // The comparison is made on domain values. The wrapper is stamped before ToProto runs, so
        // the serialized section is produced after the new time is set.
        if (original is null || !modified.Data.Value.IsSameAs(original.Data.Value))
        {
            modified.Data.Timestamp = now;
            _taskDefinition.Settings = modified.ToProto().Settings;

            ModifiedFields |= TaskDefinitionFields.Settings;
        }
        else
        {
            // An unchanged section is reserialized from the original task so it keeps the
            // original's timestamp.
            _taskDefinition.Settings = original.ToProto().Settings;
        }

        if (original is null || !modified.Schedule.Value.IsSameAs(original.Schedule.Value))
        {
            modified.Schedule.Timestamp = now;
            _taskDefinition.Schedule = modified.ToProto().Schedule;
            // Even when ToProto yields an empty schedule, ModifiedAt is set so the change still
            // carries a time.
            if (_taskDefinition.Schedule == default)
            {
                _taskDefinition.Schedule.ModifiedAt = now;
            }

            ModifiedFields |= TaskDefinitionFields.Schedule;
        }
        else
        {
            _taskDefinition.Schedule = original.ToProto().Schedule;
        }

        if (ModifiedFields.HasFlag(TaskDefinitionFields.SkipCondition))
        {
            _taskDefinition.SkipCondition = TaskSkipConditionsConverter.ToProto(modified.SkipConditions,
                TaskSkipConditionsConverter.SaveConditionsFilter.EmptyList);
            ModifiedFields |= TaskDefinitionFields.SkipCondition;
        }
        else
        {
            // The original is serialized with PreserveAll and the modified with SaveNewOnly, and
            // their JSON strings are compared; with no original the section always counts as
            // changed.
            var originalCondition = original is null
                ? (TaskScheduleSkipCondition?)null
                : TaskSkipConditionsConverter.ToProto(original.SkipConditions.Value,
                    TaskSkipConditionsConverter.SaveConditionsFilter.PreserveAll);

            // Unlike other wrappers, SkipConditions on modified is stamped before the comparison,
            // so it gets the new time even when the section turns out unchanged.
            modified.SkipConditions.Timestamp = now;
            var modifiedCondition = TaskSkipConditionsConverter.ToProto(modified.SkipConditions.Value,
                TaskSkipConditionsConverter.SaveConditionsFilter.SaveNewOnly);

            if (originalCondition is null || originalCondition.Value.Json != modifiedCondition.Json)
            {
                ModifiedFields |= TaskDefinitionFields.SkipCondition;
                _taskDefinition.SkipCondition = modifiedCondition;
            }
            else
            {
                _taskDefinition.SkipCondition = originalCondition.Value;
            }
        }

        // The rebuilt dictionary contains only keys present in modified. A key that exists only in
        // the original is dropped and flagged as a change.
        _taskDefinition.AdditionalProperties = new Dictionary<string, TaskProperty>();
        foreach (var kvp in modified.AdditionalProperties)
        {
            // A key counts as changed when there is no original, the original lacks the key, or
            // its Value differs. Example: original {a:1} and modified {a:2,b:3} flag both a and b.
            if (original is null || !original.AdditionalProperties.ContainsKey(kvp.Key) ||
                original.AdditionalProperties[kvp.Key].Value != kvp.Value.Value)
            {
                var property = modified.AdditionalProperties[kvp.Key];
                property.ModifiedAt = now;
                _taskDefinition.AdditionalProperties[kvp.Key] = property;
                ModifiedFlags.Add(kvp.Key);
                ModifiedFields |= TaskDefinitionFields.AdditionalProperties;
            }
            else
            {
                // Unchanged entries keep the original's property, including its older ModifiedAt.
                _taskDefinition.AdditionalProperties[kvp.Key] = original.AdditionalProperties[kvp.Key];
            }
        }

        if (original is not null &&
            original.AdditionalProperties.Keys.Any(key => !modified.AdditionalProperties.ContainsKey(key)))
        {
            ModifiedFields |= TaskDefinitionFields.AdditionalProperties;
        }

        // Custom actions and user notifications follow the Settings pattern: compare values, stamp
        // the modified wrapper, then serialize from the modified or the original task.
        if (original is null || !modified.CustomActions.Value.IsSameAs(original.CustomActions.Value))
        {
            modified.CustomActions.Timestamp = now;
            _taskDefinition.CustomActions = modified.ToProto().CustomActions;

            ModifiedFields |= TaskDefinitionFields.CustomActions;
        }
        else
        {
            _taskDefinition.CustomActions = original.ToProto().CustomActions;
        }

        if (original is null || !modified.UserNotifications.Value.IsSameAs(original.UserNotifications.Value))
        {
            modified.UserNotifications.Timestamp = now;
            _taskDefinition.UsersNotify = modified.ToProto().UsersNotify;

            ModifiedFields |= TaskDefinitionFields.UsersNotify;
        }
        else
        {
            _taskDefinition.UsersNotify = original.ToProto().UsersNotify;
        }

        // Statistics are compared as a whole, and a changed value gets ModifiedAt set to the
        // shared time.
        if (original is null || !modified.Statistics.IsSameAs(original.Statistics))
        {
            var statistics = modified.Statistics;
            statistics.ModifiedAt = now;
            _taskDefinition.Statistics = statistics;

            ModifiedFields |= TaskDefinitionFields.Statistics;
        }
        else
        {
            _taskDefinition.Statistics = original.Statistics;
        }
    }

    public TaskDefinitionEventArgs GetAddEvent()
    {
        return new TaskDefinitionEventArgs
        {
            Task = TaskDefinition,
            Operation = TaskDefinitionOperationType.Add
        };
    }

    /// <summary>
    /// Only the modify event carries the ModifiedFields mask; add and delete events carry just the
    /// definition.
    /// </summary>
    public TaskDefinitionEventArgs GetModifyEvent()
    {
        return new TaskDefinitionEventArgs
        {
            Task = TaskDefinition,
            ModifiedFields = ModifiedFields,
            Operation = TaskDefinitionOperationType.Modify
        };
    }

    public TaskDefinitionEventArgs GetDeleteEvent()
    {
        return new TaskDefinitionEventArgs
        {
            Task = TaskDefinition,
            Operation = TaskDefinitionOperationType.Delete
        };
    }
}
