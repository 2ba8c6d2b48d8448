/*
 * Writes every scheduled scene from projects that can load old tasks into a new SQLite backup
 * file, named with a sortable timestamp, in the given folder. ExecuteAsync creates the backup and
 * hands AddTasks the lazy sequence from EnumerateOldTasks, so projects are opened and read while
 * the rows are being inserted.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using amazon.lib;
using Scheduler.Library.Cache;
using vim;

namespace Scheduler.Library.MigrateOldTask;

public static class BackUpOldTasks
{
    public static Task ExecuteAsync(string pathToFolder)
    {
        using var tasksBackup = OldTasksBackupDb.Create(Path.Combine(pathToFolder, $"Beldelin.OldScheduledTasks.{Constants.SortableTimestamp}.bak"));

        var oldTasks = EnumerateOldTasks();

        tasksBackup.AddTasks(oldTasks);

        return Task.CompletedTask;
    }

    public static IEnumerable<OldTask> EnumerateOldTasks()
    {
        var folders = ralveto.Project.GetProjectsDirs();
        foreach (var folder in folders)
        {
            // Because the iterator yields inside this scope, each project stays open until
            // enumeration moves on to the next folder, so each OldTask is built while its project
            // is open.
            using var project = ralveto.Project.TryOpen(folder.FullName, null, true, true);
            if (project is null || !project.CanLoadOldTasks())
                continue;

            project.Prj4_selectViewerRevision();

            foreach (var scene in project.Prj5_GetCadsExcludeHierarchy())
            {
                if (scene?.import_local is null)
                    continue;

                if (scene.import_local.IsNotScheduled())
                    continue;

                var task = new OldTask(project, scene);
                yield return task;
            }
        }
    }
}
