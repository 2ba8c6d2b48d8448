// Written from its implementer (TaskManagerBase): the interface of a manager of one task class;
// no caller reaches a manager through it, so it names no members.
using Scheduler.Library.Tasks;

namespace Scheduler.Service.Tasks;

public interface ITaskManager<TTask> where TTask : class, ISchedulerTask
{
}
