/*
 * Task user notifications, copied with Clone and compared with IsSameAs.
 */
namespace Scheduler.Library.Tasks;

public interface ITaskUserNotifications
{
    public ITaskUserNotifications Clone();
    public bool IsSameAs(ITaskUserNotifications other);
}
