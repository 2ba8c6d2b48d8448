/*
 * Builds the display label for a task type, and names export tasks by a public id or by the host
 * application.
 */
using Scheduler.Proto;
using PellaTia;
using vim;

namespace SharedGui.Scheduler.Extensions;

public static class TaskTypeExtensions
{
    public static string GetTaskTypeFullString(this TaskType taskType, HostApp.Id? cadId = null, string cadPublicId = null)
    {
        // An export label falls back to the unavailable message when neither id is given, and an
        // unlisted task type gives an empty string.
        return taskType switch
        {
            TaskType.Im => Resources.Scheduler_TaskHeader_TaskTypeImport,
            TaskType.Ex => GetTaskTypeString(cadId, cadPublicId) ?? Resources.Scheduler_TaskTypeIsUnavailable,
            TaskType.Cd => Resources.Scheduler_TaskHeader_TaskTypeClashDetection,
            _ => string.Empty
        };
    }

    private static string GetTaskTypeString(HostApp.Id? cadId, string cadPublicId)
    {
        // A public id takes precedence, so it is used even when cadId is also set.
        if (cadPublicId is not null)
        {
            return string.Format(Resources.Scheduler_TaskHeader_TaskTypeExport, cadPublicId);
        }
        if (cadId == null)
        {
            return null;
        }
        
        // Both Navisworks ids share one label, AutoCAD has its own resource, and any other id is
        // formatted with its enum member name.
        return cadId switch
        {
            HostApp.Id.Autocad => Resources.Scheduler_TaskHeader_TaskTypeExport_AutoCAD,
            HostApp.Id.Navisworks or HostApp.Id.NavisworksClashes => string.Format(Resources.Scheduler_TaskHeader_TaskTypeExport, "Navisworks"),
            _ => string.Format(Resources.Scheduler_TaskHeader_TaskTypeExport, cadId)
        };
    }
}
