using vim.AppOp;

namespace Scheduler.Library.Tasks;

/// <summary>
/// Called by run task to gather current running task info
/// </summary>
public delegate void ProgressReportEventHandler(ProgressReporterCmd report);

/// <summary>
/// Called by run task when task was finished
/// </summary>
public delegate void TaskFinishEventHandler(string taskName);

/// <summary>
/// Called by run task when task is starting
/// </summary>
public delegate void TaskStartEventHandler(string taskName);
