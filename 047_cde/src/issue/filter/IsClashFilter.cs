/*
 * Ties the list-filter presenter to the ByType3 rule with the OR filter set, and records the
 * type-filtering statistic.
 */
using vim;

namespace issue.filter
{
    public abstract class IsClashFilter : BaseListFilterPresenter<LocalizableData>
    {
        public IsClashFilter() : base(IssueFilterRuleType.ByType3, IssueFilterSet.OR)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.ASIssuesFilteringByType);
        }
    }
}
