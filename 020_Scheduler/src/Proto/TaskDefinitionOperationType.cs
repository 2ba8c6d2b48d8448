namespace Scheduler.Proto;

/// <summary>
/// Numbers are persisted, so existing entries must keep their values.
/// </summary>
public enum TaskDefinitionOperationType
{
    Add = 0,
    Modify = 1,
    Delete = 2,
    Added = Add, Modified = Modify, Deleted = Delete, // the scheduler app's (030) names
}
