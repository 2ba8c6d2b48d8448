namespace Scheduler.Library.Tasks.Export;

/// <summary>
/// How an export task relates to another by CAD and version.
/// </summary>
public enum TasksLinkType
{
    NotRelated,
    SameCadAndVersion,
    SameCadOtherVersion,
    Unlinked,
    LinkedToThisModel, LinkedToThisCad, LinkedToAnotherModel, NoLink, // how 034's task editor reports a task's link to the open model
}
