/*
 * Shared base for all details arguments: the scheduler task and its task type, both set at
 * initialization.
 */
using Scheduler.Library.Tasks;
using Scheduler.Proto;

namespace SharedGui.Scheduler.Args;

public abstract class TaskDetailsViewModelArgs
{
    public ISchedulerTask Task { get; init; } = null!;
    public TaskType TaskType { get; init; }
}
