namespace Scheduler.Proto;

/// <summary>
/// Queued and Running are in progress; the rest end a run.
/// </summary>
public enum TaskRunStateEnum
{
    Queued = 0,
    Running = 1,
    Success = 2,
    Failure = 3,
    PartialFailure = 4,
    Skipped = 5,
    UserCancel = 6,
    DeviceUnreachable = 7,
    // the service's (019) task managers' states of their own: run out of time, waiting on other runs, a cancel asked for
    Timeout = 8,
    WaitingDependencies = 9,
    CancelRequest = 10,
    Failed = Failure, Canceled = UserCancel, Aborted = UserCancel, TaskrunstateRunning = Running, // the names 034's and 030's view models use
    TASK_RUN_STATE_ACTIVE = Queued, TASK_RUN_STATE_RUNNING = Running, TASK_RUN_STATE_FAILED = Failure, // the names 034's run queue uses
    // the scheduler app's (030) names: the steps around a run have values of their own
    PreRun = 11, PostRun = 12, CancelingRequestedWhileInQueue = CancelRequest, Scheduled = Queued, Created = Queued, ExecutionStarted = Running, RsRunning = Running,
}
