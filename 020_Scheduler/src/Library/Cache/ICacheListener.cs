/*
 * Callbacks for cache readiness changes and incoming task definition and run events.
 */
using Scheduler.Proto;

namespace Scheduler.Library.Cache;

public interface ICacheListener
{
    void ReadyChanged(bool ready);
    void TaskDefinitionEvent(TaskDefinitionEventArgs taskDefinitionEventArgs);
    void TaskRunEvent(TaskRunEventArgs taskRunEventArgs);
}
