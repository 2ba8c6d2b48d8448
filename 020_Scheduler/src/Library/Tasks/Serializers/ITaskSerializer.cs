/*
 * Converts scheduler tasks to and from proto TaskDefinition messages.
 */
using Scheduler.Proto;

namespace Scheduler.Library.Tasks.Serializers;

public interface ITaskSerializer
{
    TaskDefinition SerializeTask(ISchedulerTask schedulerTask);
    ISchedulerTask DeserializeTask(TaskDefinition taskDefinition);
}
