/*
 * Date filter presenter for the deadline rule type that records the deadline usage statistic.
 */
using vim;

namespace issue.filter.date
{
    public class DeadlineFilter : BaseDateFilterPresenter
    {
        public override void LogUsageStat() {
            Statistics.AddStat(StatActionType.Bcf_Date_Deadline_Checked);
        }
        
        public DeadlineFilter() : base(IssueFilterRuleType.ByDeadline) { }
    }
}
