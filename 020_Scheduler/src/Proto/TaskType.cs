namespace Scheduler.Proto;

/// <summary>
/// The gaps in numbering are deliberate; existing values are stored and must not move.
/// </summary>
public enum TaskType
{
    Ex = Export, ExportNwf = Export, Im = Import, ImportModels = Import, Publish = Import, SimpleImport = Import, Cd = ClashDetection, // the names 034's task editor uses
    Export = 0,
    Import = 1,
    ClashDetection = 6,
    Test = 100,
}
