/*
 * Property filter presenter tied to the ByRoom rule and the Room marker property, logging the room
 * usage stat.
 */
using vim;

namespace issue.filter.property
{
    public abstract class RoomFilter : BasePropertyFilterPresenter
    {
        public RoomFilter() : base(IssueFilterRuleType.ByRoom, IssueFilterSet.AND_OR_NOT, Marker.PropEnum.Room)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterRoom);
        }
    }
}
