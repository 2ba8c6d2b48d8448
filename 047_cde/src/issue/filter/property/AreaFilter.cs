/*
 * Property filter presenter tied to the ByArea rule and the Area marker property, logging the area
 * usage stat.
 */
using vim;

namespace issue.filter.property
{
    public abstract class AreaFilter : BasePropertyFilterPresenter
    {
        public AreaFilter() : base(IssueFilterRuleType.ByArea, IssueFilterSet.AND_OR_NOT, Marker.PropEnum.Area)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterArea);
        }
    }
}
