/*
 * Property filter presenter tied to the ByLevel rule and the Level marker property, logging the
 * level usage stat.
 */
using vim;

namespace issue.filter.property
{
    public abstract class LevelFilter : BasePropertyFilterPresenter
    {
        public LevelFilter() : base(IssueFilterRuleType.ByLevel, IssueFilterSet.AND_OR_NOT, Marker.PropEnum.Level)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterLevel);
        }
    }
}
