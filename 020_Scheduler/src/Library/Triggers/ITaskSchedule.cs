/*
 * A schedule supports copying through Clone and comparison through IsSameAs instead of reference
 * equality.
 */
namespace Scheduler.Library.Triggers
{
    public interface ITaskSchedule
    {
        ITaskSchedule Clone();

        bool IsSameAs(ITaskSchedule taskSchedule);
    }
}
