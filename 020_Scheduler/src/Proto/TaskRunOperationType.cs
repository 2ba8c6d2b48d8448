namespace Scheduler.Proto;

/// <summary>
/// Kind of change recorded for a run; values are persisted.
/// </summary>
public enum TaskRunOperationType
{
    Add = 0,
    ModifyState = 1,
    SetMessage = 2,
    Update = ModifyState, // the name the run-event table uses for a state change
    Create = Add, // the names the service's run sync map uses
    UpdateState = SetMessage,
    CREATE = Add, MODIFY = ModifyState, // the names 034's run queue uses
    Enqueued = 3, Dequeued = 4, OperationUpdated = ModifyState, // the scheduler app's (030) names: a run put into / taken out of the queue, a state change
}
