namespace Scheduler.Proto;

/// <summary>
/// The gaps in numbering are deliberate; existing values are stored and must not move.
/// </summary>
public enum TaskType
{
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
