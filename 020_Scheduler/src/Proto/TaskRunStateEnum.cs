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
}
