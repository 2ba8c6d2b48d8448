/*
 * Ties the list-filter presenter to the created-from rule with the OR_NOT filter set, and records
 * its usage statistic.
 */
using vim;

namespace issue.filter
{
    public abstract class CreatedFromFilter : BaseListFilterPresenter<LocalizableData>
    {
        public CreatedFromFilter() : base(IssueFilterRuleType.ByCreatedFrom, IssueFilterSet.OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.ASIssuesFilteringByCreatedFrom);
        }
    }
}
