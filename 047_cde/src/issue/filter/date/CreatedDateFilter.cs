/*
 * Date filter presenter for the created-date rule type that records the created-date usage
 * statistic.
 */
using vim;

namespace issue.filter.date
{
    public class CreatedDateFilter : BaseDateFilterPresenter
    {
        public override void LogUsageStat() {
            Statistics.AddStat(StatActionType.Bcf_Date_Created_Checked);
        }

        public CreatedDateFilter() : base(IssueFilterRuleType.ByCreatedDate) { }
    }
}
