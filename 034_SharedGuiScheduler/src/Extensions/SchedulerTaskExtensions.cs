/*
 * Looks up the project a scheduler task references in revision control to work out linked scene
 * access rights and whether the project is locked.
 */
using amazon.lib;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Tasks.Extensions;
using Scheduler.Library.Tasks.ScenesMerge;

namespace SharedGui.Scheduler.Extensions
{
    public static class SchedulerTaskExtensions
    {
        public static async Task<SceneAccessRights> GetLinkedAccessRightsAsync(this ISchedulerTask task)
        {
            // Only export tasks can receive rights; every other task type gets all three flags
            // false.
            if (task is not ExportTask exportTask) return new SceneAccessRights(false, false, false);
            var exportData = exportTask.ExportData;
            var model = exportData?.Models.FirstOrDefault();
            // With no export data or no models, all rights are granted without a lookup. Otherwise
            // they are granted only if the project item is found.
            if (model == null) return new SceneAccessRights(true, true, true);

            var projectItem = await RevisionControl.GetProjectItemBySchemaReferenceAsync(exportTask.ProjectReference.Schema, exportTask.ProjectReference.Value);
            return projectItem == null ? new SceneAccessRights(false, false, false) : new SceneAccessRights(true, true, true);
        }

        public static async Task<bool> IsProjectLocked(this ISchedulerTask task)
        {
            var projectItem = await RevisionControl.GetProjectItemBySchemaReferenceAsync(task.ProjectReference.Schema, task.ProjectReference.Value);
            // A project that cannot be found counts as unlocked.
            return projectItem != null && projectItem.IsProjectLocked();
        }
    }
}
