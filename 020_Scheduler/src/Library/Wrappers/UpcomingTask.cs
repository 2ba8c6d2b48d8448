using Scheduler.Library.Tasks;

namespace Scheduler.Library.Wrappers;

public record UpcomingTask(DateTime ScheduledTime, ISchedulerTask Task)
{
    /// <summary>
    /// Tasks compare equal by Uuid and scheduled time, not by task reference.
    /// </summary>
    public virtual bool Equals(UpcomingTask? other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(this, other))
        {
            return true;
        }
        return Task.Uuid == other.Task.Uuid && ScheduledTime == other.ScheduledTime;
    }

    /// <summary>
    /// The hash uses the task's Uuid and scheduled time, the same members that Equals compares.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(ScheduledTime, Task.Uuid);
}
