namespace Scheduler.Proto;

[Flags]
public enum TaskDefinitionFields
{
    None = 0,
    Header = 1,
    Project = 2,
    Name = 4,
    Alias = 8,
    Schedule = 16,
    SkipCondition = 32,
    Settings = 64,
    AdditionalProperties = 128,
    CustomActions = 256,
    UsersNotify = 512,
    Statistics = 1024,

    /// <summary>
    /// 0x7ff is 2047, the OR of every single flag from Header (1) to Statistics (1024), so a new
    /// flag must widen this mask.
    /// </summary>
    All = 0x7ff,
    /// <summary>
    /// Leaves out Schedule, SkipCondition, Settings, AdditionalProperties and Statistics, so these
    /// bits select only the descriptive part of a definition.
    /// </summary>
    DefinitionBody = Header
        | Project
        | Name
        | Alias
        | CustomActions
        | UsersNotify,
        // the scheduler app's (030) names: nothing changed, the task's project and naming, its source model (settings), its skip conditions
    NothingTaskDefinitionFields = None, Meta = Project | Name | Alias, Source = Settings, TaskSkipConditions = SkipCondition,
}
