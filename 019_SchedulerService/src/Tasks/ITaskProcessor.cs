/*
 * Describes a processor for one task type, identified by names, that processes a task run with its
 * context into a run state.
 */
using Scheduler.Proto;
using TaskRun = Scheduler.Library.Tasks.TaskRun;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.RunContext;

namespace Scheduler.Service.Tasks
{
    public interface ITaskProcessor
    {
        TaskType TaskType { get; }
        string TaskClassTypeName { get; }
        string TaskProcessorName { get; }
        Task<TaskRunStateEnum> ProcessTaskRunAsync(TaskRun taskRun, ITaskRunContext context);
    }
}
