namespace Scheduler.Proto;

/// <summary>
/// The gaps in numbering are deliberate; existing values are stored and must not move.
/// </summary>
public enum TaskType
{
    Export = 0,
    Import = 1,
    ClashDetection = 6,
    Test = 100,
}
