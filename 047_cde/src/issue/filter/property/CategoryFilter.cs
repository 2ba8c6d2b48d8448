/*
 * Property filter presenter tied to the ByCategory rule and the Category marker property, logging
 * the category usage stat.
 */
using vim;

namespace issue.filter.property
{
    public abstract class CategoryFilter : BasePropertyFilterPresenter
    {
        public CategoryFilter() : base(IssueFilterRuleType.ByCategory, IssueFilterSet.AND_OR_NOT, Marker.PropEnum.Category)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterCategory);
        }
    }
}
