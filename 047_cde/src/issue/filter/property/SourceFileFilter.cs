/*
 * Property filter presenter tied to the BySourceFile rule and the SourceFile marker property,
 * logging the source file stat.
 */
using vim;

namespace issue.filter.property
{
    public abstract class SourceFileFilter : BasePropertyFilterPresenter
    {
        public SourceFileFilter() : base(IssueFilterRuleType.BySourceFile, IssueFilterSet.AND_OR_NOT, Marker.PropEnum.SourceFile)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.IssuesFilterSourceFile);
        }
    }
}
