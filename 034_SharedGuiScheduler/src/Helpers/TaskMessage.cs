/*
 * Defines the messages shown for scheduler tasks, plus a catalogue of ready-made ones. TaskMessage
 * is a record whose equality ignores LocKey and compares only title, description and level. Its
 * hash mixes those same three values through an FNV-1a hash. TaskMessageHelper builds messages
 * from localized resources, formats task, project, view and CAD names into them, and passes the
 * resource name of each title as LocKey.
 */
using System.Collections.Generic;
using ralveto;
using PellaTia;

namespace SharedGui.Scheduler.Helpers;

public record TaskMessage(string Title, string Description, MessageLevel Level, string LocKey = null)
{
    /// <summary>
    /// Two messages with the same title, description and level are equal even when their LocKey
    /// differs, so sets and Distinct treat them as one. A null other always compares unequal,
    /// because its Level lifts to null.
    /// </summary>
    public virtual bool Equals(TaskMessage other)
    {
        return other?.Title == Title
               && other?.Description == Description
               && other?.Level == Level;
    }

    /// <summary>
    /// Calls GetHashCode on Title and Description directly, so both must be non-null; a null value
    /// throws NullReferenceException when the message is hashed.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new ralveto.Hash.Fnv1AHash32();
        hash.Add(Title.GetHashCode());
        hash.Add(Description.GetHashCode());
        hash.Add(Level.GetHashCode());
        return hash.Get();
    }
}

public static class TaskMessageHelper
{
    /// <summary>
    /// Without a project name it uses the text that takes only the task name; otherwise the task
    /// and project names are formatted in that order, at Error level.
    /// </summary>
    public static TaskMessage LastRunFailed(string taskName, string projectName = null)
    {
        return new TaskMessage(
            Resources.Scheduler_LastRunFailed_ErrorDialogTitle,
            string.IsNullOrEmpty(projectName) ? string.Format(Resources.Scheduler_LastRunFailed_EmptyProjectErrorMessage, taskName) : string.Format(Resources.Scheduler_LastRunFailed_ErrorMessage, taskName, projectName),
            MessageLevel.Error,
            nameof(Resources.Scheduler_LastRunFailed_ErrorDialogTitle)
        );
    }

    /// <summary>
    /// Built the same way as LastRunFailed, but at Warn level and with its own resource strings.
    /// </summary>
    public static TaskMessage LastRunHasErrors(string taskName, string projectName = null)
    {
        return new TaskMessage(
            Resources.Scheduler_LastRunHasErrors_ErrorDialogTitle,
            string.IsNullOrEmpty(projectName)
                ? string.Format(Resources.Scheduler_LastRunHasErrors_EmptyProjectErrorMessage, taskName)
                : string.Format(Resources.Scheduler_LastRunHasErrors_ErrorMessage, taskName, projectName),
            MessageLevel.Warn,
            nameof(Resources.Scheduler_LastRunHasErrors_ErrorDialogTitle)
        );
    }

    /// <summary>
    /// Formats the CAD name first, then the missing worksets one per line.
    /// </summary>
    public static TaskMessage MissingWorksets(IEnumerable<string> notFoundWorksets, string cadName)
    {
        return new TaskMessage(
            Resources.Scheduler_TaskError_MissingWorksetsTitle,
            string.Format(Resources.Scheduler_TaskError_MissingWorksetsBody, cadName,
                string.Join("\n", notFoundWorksets)),
            MessageLevel.Error,
            nameof(Resources.Scheduler_TaskError_MissingWorksetsTitle)
        );
    }

    /// <summary>
    /// Formats the view name before the CAD name.
    /// </summary>
    public static TaskMessage Missing3DView(string name, string cadName)
    {
        return new TaskMessage(
            Resources.Scheduler_TaskError_Missing3DViewTitle,
            string.Format(Resources.Scheduler_TaskError_Missing3DBody, name, cadName),
            MessageLevel.Error,
            nameof(Resources.Scheduler_TaskError_Missing3DViewTitle)
        );
    }

    /// <summary>
    /// These fixed messages are built once, when the class is first initialized, so they keep the
    /// resource strings of the culture in effect at that moment.
    /// </summary>
    public static readonly TaskMessage TaskDefinitionCannotSyncMessage = new TaskMessage(
        Resources.Scheduler_SyncWarning_CannotSyncTaskDefinitionTitle,
        Resources.Scheduler_SyncWarning_CannotSyncTaskDefinitionMessage,
        MessageLevel.Warn,
        nameof(Resources.Scheduler_SyncWarning_CannotSyncTaskDefinitionTitle)
    );

    public static readonly TaskMessage TaskHistoryCannotSync = new TaskMessage(
        Resources.Scheduler_SyncWarning_CannotSyncTaskHistoryTitle,
        Resources.Scheduler_SyncWarning_CannotSyncTaskHistoryMessage,
        MessageLevel.Warn,
        nameof(Resources.Scheduler_SyncWarning_CannotSyncTaskHistoryTitle)
    );

    public static readonly TaskMessage ProjectInaccessible = new TaskMessage(
        Resources.Scheduler_TasksTable_Alerts_ProjectInaccessibleTitle,
        Resources.Scheduler_TasksTable_Alerts_ProjectInaccessibleMessage,
        MessageLevel.Error,
        nameof(Resources.Scheduler_TasksTable_Alerts_ProjectInaccessibleTitle)
    );

    public static readonly TaskMessage FailedFindCacheProject = new TaskMessage(
        Resources.Scheduler_TaskError_SettingsMightDisplayedIncorrectlyTitle,
        Resources.Scheduler_TaskError_SettingsMightDisplayedIncorrectlyBody,
        MessageLevel.Warn,
        nameof(Resources.Scheduler_TaskError_SettingsMightDisplayedIncorrectlyTitle)
    );

    /// <summary>
    /// Its message text is the same resource that ErrorTaskRunHelpers shows for a single
    /// UnsupportedTask error code.
    /// </summary>
    public static readonly TaskMessage UnsupportedTaskFormat = new TaskMessage(
        Resources.Scheduler_TasksTable_Alerts_UnsupportedTaskFormatTitle,
        Resources.Scheduler_TasksTable_Alerts_UnsupportedTaskFormatMessage,
        MessageLevel.Error,
        nameof(Resources.Scheduler_TasksTable_Alerts_UnsupportedTaskFormatTitle)
    );

    public static readonly TaskMessage NoSourceModel = new TaskMessage(
        Resources.Scheduler_TasksTable_Alerts_NoSourceModelTitle,
        Resources.Scheduler_TasksTable_Alerts_NoSourceModelMessage,
        MessageLevel.Warn,
        nameof(Resources.Scheduler_TasksTable_Alerts_NoSourceModelTitle)
    );

    public static readonly TaskMessage SourceModelFilesNotFound = new TaskMessage(
        Resources.Scheduler_TasksTable_Alerts_SourceModelFilesNotFoundTitle,
        Resources.Scheduler_TasksTable_Alerts_SourceModelFilesNotFoundMessage,
        MessageLevel.Error,
        nameof(Resources.Scheduler_TasksTable_Alerts_SourceModelFilesNotFoundTitle)
    );

    public static readonly TaskMessage SourceModelNotFound = new TaskMessage(
        Resources.Scheduler_TasksTable_Alerts_SourceModelNotFoundTitle,
        Resources.Scheduler_TasksTable_Alerts_SourceModelNotFoundMessage,
        MessageLevel.Error,
        nameof(Resources.Scheduler_TasksTable_Alerts_SourceModelNotFoundTitle)
    );

    /// <summary>
    /// Warn-level, like the sync warnings above; the messages that block a task use Error.
    /// </summary>
    public static readonly TaskMessage TaskScheduleDataDuplicated = new TaskMessage(
        Resources.Scheduler_TasksTable_Alerts_TaskScheduleDataDuplicatedTitle,
        Resources.Scheduler_TasksTable_Alerts_TaskScheduleDataDuplicatedMessage,
        MessageLevel.Warn,
        nameof(Resources.Scheduler_TasksTable_Alerts_TaskScheduleDataDuplicatedTitle)
    );
}
