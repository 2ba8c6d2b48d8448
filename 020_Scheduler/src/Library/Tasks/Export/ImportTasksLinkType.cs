namespace Scheduler.Library.Tasks.Export;

/// <summary>
/// How an import task relates to the selected files.
/// </summary>
public enum ImportTasksLinkType
{
    NotRelated,
    AllSelectedFiles,
    SomeOfSelectedFiles,
    SameTypeFilesOnly,
    NothingSelected, LinkedToThisModel, LinkedToThisModelAndOtherModels, LinkedToThisCad, // how 034's import editor reports a task's link to the open model
}
