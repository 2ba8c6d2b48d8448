namespace Scheduler.Library.MigrateOldTask;

/// <summary>
/// Outcome of moving old tasks over to the new format.
/// </summary>
public enum MigrationStatus
{
    Skip,
    Failed,
    Succeeded,
    Cancelled,
    Ok = Succeeded // the name MigrateOldTasks returns
}
