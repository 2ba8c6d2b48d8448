/*
 * Restores scheduled tasks from a backup database into the scenes of their projects and records
 * one outcome per attempt in a shared list. ExecuteAsync opens the backup read-only and groups its
 * tasks by project path. It hands each group to RestoreTasksInProject, which opens the project
 * once and passes each task to RestoreSingleTask. All three methods append to the same list, so
 * results keep processing order. The work runs synchronously and the returned task is already
 * completed.
 */
using Scheduler.Proto;
using ralveto;
using vim;
using RestoreResult = Scheduler.Proto.RestoreResult;



namespace Scheduler.Library.MigrateOldTask;

public static class RestoreOldTasks
{
    public static Task<List<RestoreResult>> ExecuteAsync(string pathToBackup)
    {
        var restoreStatuses = new List<RestoreResult>();

        // A null here means the path could not be opened as a backup, so the result is a single
        // NotABackup entry with no task.
        var restoreBackup = OldTasksBackupDb.TryOpenReadOnly(pathToBackup);
        if (restoreBackup == null)
        {
            restoreStatuses.Add(new RestoreResult(RestoreStatus.NotABackup, null));
            return Task.FromResult(restoreStatuses);
        }

        var projectPathGroups = restoreBackup.GetTasks().GroupBy(t => t.ProjectPath);
        foreach (var projectPathGroup in projectPathGroups)
        {
            var tasksToRestoreByProjectPath = projectPathGroup.ToList();
            if (tasksToRestoreByProjectPath.Count == 0)
            {
                continue;
            }
            RestoreTasksInProject(projectPathGroup.Key, restoreStatuses, tasksToRestoreByProjectPath);
        }

        return Task.FromResult(restoreStatuses);
    }

    private static void RestoreTasksInProject(string projectPath, List<RestoreResult> restoreStatuses, IEnumerable<OldTask> tasks)
    {
        // A missing or unopenable project gives one result for the whole group, carrying only its
        // first task, so the other tasks of that group get no entry.
        if (!Project.CheckIfProjectPathExists(projectPath))
        {
            var restoreStatus = new RestoreResult(RestoreStatus.ProjectNotFound, tasks.First());
            restoreStatuses.Add(restoreStatus);
            return;
        }

        // The project is disposed when this method returns, after every task in the group has been
        // handled against the same scene list.
        using var project = Project.TryOpen(projectPath);
        if (project == null)
        {
            var restoreStatus = new RestoreResult(RestoreStatus.CannotOpenProject, tasks.First());
            restoreStatuses.Add(restoreStatus);
            return;
        }
        project.Prj4_selectViewerRevision();
        var scenes = project.Prj5_GetCadsExcludeHierarchy().Select(c => (ISceneWithOldTask)c).ToList();

        foreach (var oldTask in tasks)
        {
            RestoreSingleTask(projectPath, restoreStatuses, scenes, oldTask);
        }
    }

    public static void RestoreSingleTask(
        string projectPath,
        List<RestoreResult> restoreStatuses,
        List<ISceneWithOldTask> scenes,
        OldTask oldTask)
    {
        var scene = scenes.FirstOrDefault(s => s.external_uuid == oldTask.SceneExternalUuid);
        if (scene == null)
        {
            var restoreStatus = new RestoreResult(RestoreStatus.SceneNotFound, oldTask);
            restoreStatuses.Add(restoreStatus);
            return;
        }

        var sceneTask = scene.import_local;
        // Only an unscheduled scene task is initialised from the backup settings, and the call's
        // boolean result chooses Ok or FailToInitScheduledTask.
        if (sceneTask.IsNotScheduled())
        {
            var isTaskInited = scene.ImportLocalUpdate(oldTask.TaskSettings, true);
            var restoreStatus = new RestoreResult(isTaskInited ? RestoreStatus.Ok : RestoreStatus.FailToInitScheduledTask, oldTask);
            restoreStatuses.Add(restoreStatus);
            return;
        }

        // An existing task with identical settings counts as restored and is left as is, while
        // differing settings are kept and reported as TaskAlreadyExists, so this method writes
        // only to unscheduled tasks.
        if (!sceneTask.IsScheduledWithSameSettings(oldTask.TaskSettings))
        {
            var restoreStatus = new RestoreResult(RestoreStatus.TaskAlreadyExists, oldTask);
            restoreStatuses.Add(restoreStatus);
            return;
        }

        restoreStatuses.Add(new RestoreResult(RestoreStatus.Ok, oldTask));
    }
}
