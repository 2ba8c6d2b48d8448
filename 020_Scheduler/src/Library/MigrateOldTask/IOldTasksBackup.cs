/*
 * Writable old-task backup, adding AddTasks to the read-only view.
 */
using System.Collections.Generic;

namespace Scheduler.Library.MigrateOldTask;

public interface IOldTasksBackup : IReadOnlyOldTasksBackup
{
    void AddTasks(IEnumerable<OldTask> task);
}
