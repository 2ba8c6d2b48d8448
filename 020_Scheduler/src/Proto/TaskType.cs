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
    // values of their own past the stored ones: MatchSceneAndMergeLogic's update of one existing scene,
    // and the service's (019) render export and plug-in rule run
    Update = 7,
    RenderExport = 8,
    PluginRuleRun = 9,
    Test = 100,
}
