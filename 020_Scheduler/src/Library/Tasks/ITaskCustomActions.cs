/*
 * Custom actions of a task, copied with Clone and compared with IsSameAs.
 */
namespace Scheduler.Library.Tasks;

public interface ITaskCustomActions
{
    public ITaskCustomActions Clone();
    public bool IsSameAs(ITaskCustomActions other);
}
