/*
 * Extends ITaskSerializer with typed conversion of one task class to and from a TaskDefinition
 * proto message.
 */
using Scheduler.Proto;

namespace Scheduler.Library.Tasks.Serializers
{
    public interface ITaskSerializer<TSchedulerTask> : ITaskSerializer
        where TSchedulerTask : class, ISchedulerTask
    {
        TaskDefinition SerializeTaskToProto(TSchedulerTask task);
        TSchedulerTask DeserializeTaskFromProto(TaskDefinition taskDefinition);
    }
}
