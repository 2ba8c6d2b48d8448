/*
 * Property filter presenter tied to the ByDiscipline rule and the Discipline marker property,
 * logging the discipline usage stat.
 */
using vim;

namespace issue.filter.property
{
    public abstract class DisciplineFilter : BasePropertyFilterPresenter
    {
        public DisciplineFilter() : base(IssueFilterRuleType.ByDiscipline, IssueFilterSet.AND_OR_NOT, Marker.PropEnum.Discipline)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterDiscipline);
        }
    }
}
