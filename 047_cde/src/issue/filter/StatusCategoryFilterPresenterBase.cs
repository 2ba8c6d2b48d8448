/*
 * Generic base that fixes the rule type to ByStatusCategory with the OR_NOT set, leaves the item
 * data type to subclasses, and logs the status category stat.
 */
using vim;

namespace issue.filter
{
    public abstract class StatusCategoryFilterPresenterBase<SPECIFIC_DATA> : BaseListFilterPresenter<SPECIFIC_DATA>
    {
        public StatusCategoryFilterPresenterBase() : base(IssueFilterRuleType.ByStatusCategory, IssueFilterSet.OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterStatusCategory);
        }
    }
}
