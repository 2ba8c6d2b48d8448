/*
 * Property filter presenter tied to the BySpace rule and the Space marker property, logging the
 * space usage stat.
 */
using vim;

namespace issue.filter.property
{
    public abstract class SpaceFilter : BasePropertyFilterPresenter
    {
        public SpaceFilter() : base(IssueFilterRuleType.BySpace, IssueFilterSet.AND_OR_NOT, Marker.PropEnum.Space)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterSpace);
        }
    }
}
