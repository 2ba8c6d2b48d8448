/*
 * Binds the generic list filter presenter to the ByPriority rule type with the OR_NOT filter set,
 * and logs the priority filter usage stat.
 */
using vim;

namespace issue.filter
{
    public abstract class PriorityFilter : BaseListFilterPresenter<IssuePriorityData>
    {
        public PriorityFilter() : base(IssueFilterRuleType.ByPriority, IssueFilterSet.OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterPriority);
        }
    }
}
