/*
 * Fixes the generic link type to TasksLinkType and passes the export task and its last run to the
 * base.
 */
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Tasks;
using SharedGui.Scheduler;

namespace BribeRo.ViewModels
{
    public class SchedulerTaskViewModel : SchedulerTaskViewModel<TasksLinkType>
    {
        public SchedulerTaskViewModel(ExportTask task, TaskRun lastTaskRun) :
            base(task, lastTaskRun)
        {

        }
    }
}
