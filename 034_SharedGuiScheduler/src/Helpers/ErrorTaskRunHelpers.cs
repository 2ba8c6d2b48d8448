/*
 * Turns a task's set of error codes into the one localized message the task list shows for it.
 */
using System.Collections.Generic;
using System.Linq;
using PellaTia;
using SharedGui.Scheduler.Data.Type;

namespace SharedGui.Scheduler.Helpers;

public static class ErrorTaskRunHelpers
{
     /// <summary>
     /// Gives the standalone message for each error code; only these three codes have an entry.
     /// </summary>
     static readonly Dictionary<TaskErrorCode, string> ErrorMessage = new()
    {
        {TaskErrorCode.LastRunFailed, Resources.Scheduler_TasksList_LastRunFailed},
        {TaskErrorCode.InvalidTaskSettings, Resources.Scheduler_TasksList_InvalidTaskSettings},
        {TaskErrorCode.UnsupportedTask, Resources.Scheduler_TasksTable_Alerts_UnsupportedTaskFormatMessage},
    };

    public static string GetMessage(ICollection<TaskErrorCode> errors)
    {
        // No codes gives an empty string, one code gives its own message, and two or more give the
        // generic "has errors" text; a single code missing from the map throws
        // KeyNotFoundException.
        var errorString = errors.Count switch
        {
            0 => string.Empty,
            1 => ErrorMessage[errors.SingleOrDefault()],
            _ => Resources.Scheduler_TasksList_TaskHasErrors,
        };
        return errorString;
    }
}
