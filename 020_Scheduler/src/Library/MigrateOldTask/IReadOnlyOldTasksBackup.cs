/*
 * Disposable read-only view listing the old tasks held in a backup.
 */
using System;
using System.Collections.Generic;

namespace Scheduler.Library.MigrateOldTask;

public interface IReadOnlyOldTasksBackup : IDisposable
{
    IReadOnlyList<OldTask> GetTasks();
}
