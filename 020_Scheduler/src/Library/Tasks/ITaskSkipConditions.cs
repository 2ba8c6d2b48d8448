/*
 * Task skip conditions, copied with Clone and compared with IsSameAs.
 */
namespace Scheduler.Library.Tasks;

public interface ITaskSkipConditions
{
    public ITaskSkipConditions Clone();
    public bool IsSameAs(ITaskSkipConditions other);
}
