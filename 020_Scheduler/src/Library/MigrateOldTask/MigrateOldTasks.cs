/*
 * Moves the scheduled scenes of each project out of the project files and into the scheduler as
 * task definitions. ExecuteAsync opens each project folder and calls MigrateOldTaskByProjectAsync.
 * That method groups the scheduled cads with GetCadsForConvert and builds one task per group
 * through CreateTaskArgs. It sends each task to the cache worker as an add event with
 * SaveTaskChangesAsync, and unschedules a group's cads only after its task was accepted. Each
 * project yields a MigrationStatus, and the region is written to the registry only when no project
 * failed or was cancelled.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using Scheduler.Library.Cache;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Proto;
using vim;
using vim.AppOp;

namespace Scheduler.Library.MigrateOldTask;

/// <summary>
/// One future task: the cads it replaces, and whether it imports or exports.
/// </summary>
public record SameCadsWithType(List<ralveto.Project.Cad> SameCads, TaskType Type);

public static class MigrateOldTasks
{
    public static async Task ExecuteAsync(ICacheWorker worker, CancellationToken token)
    {
        var folders = ralveto.Project.GetProjectsDirs();
        var migrationStatuses = new List<MigrationStatus>();
        try
        {
            foreach (var folder in folders)
            {
               
                // Returning here skips the registry step, so a cancelled run does not mark the
                // region as migrated.
                if (token.IsCancellationRequested)
                    return;

                var projectFileName = folder.FullName;

                try
                {
                    using var project = ralveto.Project.TryOpen(projectFileName, null, false, false);
                    if (project?.CanLoadOldTasks() != true)
                    {
                        continue;
                    }
                    
                    var status = await MigrateOldTaskByProjectAsync(project, worker, token);
                    migrationStatuses.Add(status);
                    
                }
                catch (System.Exception e)
                {
                    // An exception from one project is logged and counted as Failed, and the loop
                    // goes on to the next folder. This includes one thrown while building its
                    // tasks.
                    Log.Write($"Migration failure for {projectFileName}: {e}");
                    migrationStatuses.Add(MigrationStatus.Failed);
                }
            }

            // Skip and Ok both allow the registry write. A run that found no eligible projects has
            // an empty list and writes it too.
            if (!migrationStatuses.Contains(MigrationStatus.Failed) &&
                !migrationStatuses.Contains(MigrationStatus.Cancelled))
            {
                ralveto.Utils.AddRegionToRegistry(Constants.CurrentRegion.ToString());
            }
        }
        catch (System.Exception e)
        {
            Log.Write($"{nameof(MigrateOldTasks)}.{nameof(ExecuteAsync)}: {e}");
        }

    }

    /// <summary>
    /// Returns UserCancel if cancellation was already requested, and an error for a null task.
    /// Otherwise it diffs the task against null and sends the diff's add event to the worker, under
    /// a context whose token is linked to the caller's.
    /// </summary>
    static async Task<ResultInfo> SaveTaskChangesAsync(ISchedulerTask? task, ICacheWorker worker, CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            return ResultInfo.UserCancel;
        }

        if (task is null)
        {
            return new ResultInfo(Result.Error, $"Task is Null");
        }
        
        var diff = TaskDiff.Get(task, null);
        var define = diff.GetAddEvent();
        // The linked source is disposed when the method returns, after the worker's call has
        // completed.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        var context = new Context("ExportScheduler")
        {
            CancellationToken = linkedCts.Token
        };

        var result = await worker.OnTaskDefinitionEventAsync(context, define);

        return result;
    }

    static async Task<MigrationStatus> MigrateOldTaskByProjectAsync(ralveto.Project project, ICacheWorker worker, CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            return MigrationStatus.Cancelled;
        }
        
        // Projects whose params are missing or have another version are left untouched and
        // reported as Skip.
        if (project.Params?.version.Equals(ralveto.ProjectParams.ClassVersion) != true)
            return MigrationStatus.Skip;

        // The same revision selection comes before reading cads in
        // BackUpOldTasks.EnumerateOldTasks.
        project.Prj4_selectViewerRevision();

        var cadsForConvert = GetCadsForConvert(project.Prj5_GetCadsExcludeHierarchy());

        if (!cadsForConvert.Any())
        {
            return MigrationStatus.Skip;
        }

        var reference = project.GetProjectReferenceV2();
        // Keys are the groups' own list objects, so each group gives one entry. A null task from
        // GetSchedulerTask is reported as an error by SaveTaskChangesAsync.
        var tasksData = GetArgsForCreateTask(cadsForConvert, reference, project)
        .ToDictionary(awc => awc.Item2, awc => awc.Item1.GetSchedulerTask());

        var hasError = false;
        foreach (var (sameCads, task) in tasksData)
        {
            var result = await SaveTaskChangesAsync(task, worker, token);

            if (result.IsOk)
            {
                // Cads are unscheduled only once their task was saved, so the cads of a failed
                // group keep their old schedule.
                UnSchedule(sameCads);
            }
            else
            {
                // A save after cancellation returns UserCancel, which is not Ok, so a cancellation
                // during a project is counted as Failed, not Cancelled.
                hasError = true;
            }
        }

        return hasError ? MigrationStatus.Failed : MigrationStatus.Ok;
    }

    /// <summary>
    /// Splits the scheduled cads into groups. For example, if import cads A, B and C share a host
    /// app, export params and schedule, A's group covers all three, and B and C are then skipped as
    /// visited. Each export cad forms a group of its own.
    /// </summary>
    static List<SameCadsWithType> GetCadsForConvert(List<ralveto.Project.Cad> cads)
    {
        var withType = new List<SameCadsWithType>();
        var visited = new List<ralveto.Project.Cad>();
        foreach (var cad in cads)
        {
            var taskType = GetTaskType(cad);
            // Cads without a task type are dropped, and cads already placed in an earlier group do
            // not start a new one.
            if (!taskType.HasValue || visited.Contains(cad))
            {
                continue;
            }
            var sameCads = taskType == TaskType.Import ? CollectSameAsForMultiImport(cad, cads) : new List<ralveto.Project.Cad> { cad };
            withType.Add(new SameCadsWithType(sameCads, taskType.Value));
            visited.AddRange(sameCads);
        }
        return withType;
    }

    /// <summary>
    /// Returns null when the cad has no settings, is not scheduled, has an empty cad id or has an
    /// unknown host app; the last two cases are logged. Otherwise the host app decides between
    /// Import and Export.
    /// </summary>
    static TaskType? GetTaskType(ralveto.Project.Cad cad)
    {
        if (cad.import_local is null || cad.import_local.IsNotScheduled())
        {
            return null;
        }
        if (string.IsNullOrEmpty(cad.import_local.cad_id))
        {
            Log.Write($"cad Id in Scene is empty");
            return null;
        }
        var hostAppId = (HostApp.Id)cad.import_local.cad_host_app_id;
        if (hostAppId == HostApp.Id.Unknown)
        {
            Log.Write($"cad Id in Scene is Unknown");
            return null;
        }
        return HostApp.IsImportPlugin(hostAppId) ? TaskType.Import : TaskType.Export;
    }

    /// <summary>
    /// Matches cads that share the host app id, days of week and time of day. Their export params
    /// must also both be null, or be reported alike by SameAsForMultiimport. Cads without import
    /// settings never match.
    /// </summary>
    static List<ralveto.Project.Cad> CollectSameAsForMultiImport(ralveto.Project.Cad cad, IEnumerable<ralveto.Project.Cad> cads) =>
        cads.Where(
                c => c.import_local != null &&
                     cad.import_local != null &&
                     c.import_local.cad_host_app_id == cad.import_local.cad_host_app_id &&
                     (
                         (c.import_local.export_params is null && cad.import_local.export_params is null)
                         || (c.import_local.export_params?.SameAsForMultiimport(cad.import_local.export_params) ?? false)
                     ) &&
                     c.import_local.days_of_week == cad.import_local.days_of_week &&
                     c.import_local.time_of_day == cad.import_local.time_of_day
            )
            .ToList();


    static IEnumerable<(ArgsForCreateTask, List<ralveto.Project.Cad>)> GetArgsForCreateTask(
        IEnumerable<SameCadsWithType> cads, ProjectReferenceV2 reference, ralveto.Project project)
    {
        return cads.Select(sameCadsWithType => CreateTaskArgs(sameCadsWithType, reference, project));
    }

    static (ArgsForCreateTask,  List<ralveto.Project.Cad>) CreateTaskArgs(
        SameCadsWithType sameCadsWithType, ProjectReferenceV2 reference, ralveto.Project project)
    {
        var sameCads = sameCadsWithType.SameCads;
        // Keys are the file paths of the group's cads, so two cads with the same path make
        // ToDictionary throw. The exception surfaces in MigrateOldTaskByProjectAsync, and
        // ExecuteAsync records that project as Failed.
        var pathsToUuids = sameCads.ToDictionary(
            c => c.import_local.GetFilePath((HostApp.Id)c.import_local.cad_host_app_id),
            c => c.external_uuid);

        // The merge models of all cads in the group are flattened into one list; cads without
        // merge params add nothing.
        var linksMergeData = sameCads.Where(c => c.import_local.scene_merge_params != null)
                                     .SelectMany(c => c.import_local.scene_merge_params.models)
                                     .ToList();

        var task = new ArgsForCreateTask
        {
            Project = project,
            Type = sameCadsWithType.Type,
            OldTaskData = sameCads.Select(c => c.import_local).ToList(),
            ProjectReference = reference,
            LinksMergeData = linksMergeData,
            PathsToDocumentUuids = pathsToUuids
        };

        return (task, sameCads);
    }

    /// <summary>
    /// Clears the schedule in each cad's settings, then writes the changed settings back to the
    /// cad.
    /// </summary>
    static void UnSchedule(List<ralveto.Project.Cad> cads)
    {
        foreach (var cad in cads)
        {
            cad.import_local.Unschedule();
            cad.ImportLocalUpdate(cad.import_local, true);
        }
    }
}
