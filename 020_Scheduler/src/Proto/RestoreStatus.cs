namespace Scheduler.Proto;

/// <summary>
/// Zero means success; every other value names why a restore stopped.
/// </summary>
public enum RestoreStatus
{
    Ok = 0,
    MigrationAlreadyRunning = 1,
    NotABackup = 2,
    ProjectNotFound = 3,
    CannotOpenProject = 4,
    SceneNotFound = 5,
    TaskAlreadyExists = 6,
    RestoreFailed = 7,
    FailToInitScheduledTask = 8, // RestoreOldTasks: the scene's import task could not be set up
    InvalidOldTaskInfo = 9, // the service (019): the restore request carried no usable task info
    // the names 034's restore report uses
    RestoreComplete = Ok, RestoreNotABackup = NotABackup, RestoreProjectsNotFound = ProjectNotFound, RestoreProjectsSceneNotFound = SceneNotFound,
    RestoreTaskAlreadyExists = TaskAlreadyExists, RestoreProjectsCannotOpen = CannotOpenProject, RestoreOperationFailed = RestoreFailed, RestoreCannotRestoreTasks = FailToInitScheduledTask,
}
