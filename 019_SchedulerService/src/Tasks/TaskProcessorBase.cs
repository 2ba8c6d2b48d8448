using Microsoft.Extensions.Logging;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.RunContext;
using Scheduler.Proto;
using TaskRun = Scheduler.Library.Tasks.TaskRun;

namespace Scheduler.Service.Tasks;

/// <summary>
/// Base TaskProcessor
/// </summary>
/// <typeparam name="TTask">Task class type</typeparam>
/// <typeparam name="TTaskManager">Task class manager type</typeparam>
/// <param name="taskManager">The task manager for the TTask type.</param>
public abstract class TaskProcessorBase<TTask, TTaskManager>(TTaskManager taskManager) : ITaskProcessor
    where TTask : class, ISchedulerTask where TTaskManager : TaskManagerBase<TTask>
{
    /// <summary>
    ///  The task manager.
    /// </summary>
    protected readonly TTaskManager TaskManager = taskManager;

    /// <summary>
    /// The TaskType of this TaskProcessor
    /// </summary>
    public abstract TaskType TaskType { get; }

    /// <summary>
    /// The full type name of the TTask. Part of ITaskProcessor interface
    /// </summary>
    public string TaskClassTypeName => typeof(TTask).FullName!;

    /// <summary>
    /// This TaskProcessor name 
    /// </summary>
    public string TaskProcessorName => typeof(TTask).Name;

    /// <summary>
    /// This method is called when a new instance of a TaskRun has been created and must be processed
    /// </summary>
    /// <param name="taskRun"> The <see cref="TaskRun"/> instance to process.</param>
    /// <param name="context"> The <see cref="ITaskRunContext"/> instance that the task will be processed in.</param>
    /// <returns>
    /// A Task object with a <see cref="TaskRunStateEnum"/> value.
    /// </returns>
    public abstract Task<TaskRunStateEnum> ProcessTaskRunAsync(TaskRun taskRun, ITaskRunContext context);
}
