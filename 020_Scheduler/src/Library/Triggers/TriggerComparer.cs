// Written for the build (declared nowhere in the tree): the comparer Schedule.IsSameAs hands to
// SequenceEqual, so triggers compare by content (ITaskTrigger.IsSameAs).
namespace Scheduler.Library.Triggers;

public class TriggerComparer : IEqualityComparer<ITaskTrigger>
{
    public bool Equals(ITaskTrigger? x, ITaskTrigger? y)
    {
        if (ReferenceEquals(x, y))
            return true;
        if (x is null || y is null)
            return false;
        return x.IsSameAs(y);
    }

    public int GetHashCode(ITaskTrigger obj) => obj.Type.GetHashCode();
}
