/*
 * Property filter presenter tied to the ByZone rule and the Zone marker property, logging the zone
 * usage stat.
 */
using vim;

namespace issue.filter.property
{
    public abstract class ZoneFilter : BasePropertyFilterPresenter
    {
        public ZoneFilter() : base(IssueFilterRuleType.ByZone, IssueFilterSet.AND_OR_NOT, Marker.PropEnum.Zone)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterZone);
        }
    }
}
