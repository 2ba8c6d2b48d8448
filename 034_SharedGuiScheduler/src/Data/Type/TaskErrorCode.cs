/*
 * Task error codes: last run failed, invalid task settings, or unsupported task.
 */
namespace SharedGui.Scheduler.Data.Type;

public enum TaskErrorCode
{
    LastRunFailed,
    InvalidTaskSettings,
    UnsupportedTask
}
