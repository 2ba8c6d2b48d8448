/*
 * Builds the arguments for an import task's details view from the wrapped export task and returns
 * them as an already completed task, so callers can await it.
 */
using static amazon.lib.RevisionControl;
using vim;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.Export;
using SharedGui.Scheduler.Args;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ralveto.DataModels;

namespace BribeRo.ViewModels
{
    public class SchedulerImportTaskViewModel : SchedulerTaskViewModel<ImportTasksLinkType>
    {
        public SchedulerImportTaskViewModel(ExportTask task, TaskRun lastTaskRun) :
            base(task, lastTaskRun)
        { }

        public List<Model>? SelectedModels { get; init; }
        public List<Model>? MatchedModels { get; init; }
        public List<Model>? OtherModels { get; init; }

        public ProjectItemProvider? ProjectItemProvider { get; init; }

        public override Task<TaskDetailsViewModelArgs> GetArgsAsync()
        {
            var data = ExportTask.ExportData;
            // A null ExportData gives HostApp.Id.Unknown, but First throws when ExportData is
            // present and its model list is empty.
            var cadId = data?.Models.First().CadId ?? HostApp.Id.Unknown;

            // Without export data, default export parameters are created for the same CAD id that
            // the arguments carry, so the two values stay in step.
            var args = new ImportTaskDetailsViewModelArgs()
            {
                CadId = cadId,
                TaskType = Scheduler.Proto.TaskType.Import,
                Task = this.Task,
                ExportParams = ExportTask.ExportData?.ExportParams ?? vimexp.DefaultExportParams.CreateWithoutPersistent(cadId),
                ProjectItemProvider = ProjectItemProvider,
            };
            return System.Threading.Tasks.Task.FromResult<TaskDetailsViewModelArgs>(args);
        }
    }
}
