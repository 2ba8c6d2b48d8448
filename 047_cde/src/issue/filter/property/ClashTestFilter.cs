/*
 * Property filter presenter tied to the ByTest rule and the Test marker property, logging the
 * clash test usage stat.
 */
using vim;

namespace issue.filter.property
{
    public abstract class ClashTestFilter : BasePropertyFilterPresenter
    {
        public ClashTestFilter() : base(IssueFilterRuleType.ByTest, IssueFilterSet.AND_OR_NOT, Marker.PropEnum.Test)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterTest);
        }
    }
}
