namespace Scheduler.Library.Tasks.Export;

/// <summary>
/// How an import task relates to the selected files.
/// </summary>
public enum ImportTasksLinkType
{
    NotRelated,
    AllSelectedFiles,
    SomeOfSelectedFiles,
    SameTypeFilesOnly
}
