// Written from its caller (TasksImporter): the error codes it casts to amazon.lib.Result (so each
// stands for the Result of that meaning) and the header type it accepts for retargeting.
namespace Scheduler.Library.Tasks.Helpers
{
    internal enum ErrorCodes
    {
        E_FAIL = (int)amazon.lib.Result.Failed,
        E_ACCESS_DENIED = (int)amazon.lib.Result.AccessDenied,
    }

    internal static class SchedulerTaskType
    {
        /// <summary>The export task type (only exports can be retargeted to another model).</summary>
        public const Scheduler.Proto.TaskType STTExport = Scheduler.Proto.TaskType.Export;
    }
}
