/*
 * Date filter presenter for the closed-date rule type that records the closed-date usage
 * statistic.
 */
using vim;

namespace issue.filter.date
{
    public class ClosedDateFilter : BaseDateFilterPresenter
    {
        public override void LogUsageStat() {
            Statistics.AddStat(StatActionType.Bcf_Date_Closed_Checked);
        }

        public ClosedDateFilter() : base(IssueFilterRuleType.ByClosedDate) { }
    }
}
