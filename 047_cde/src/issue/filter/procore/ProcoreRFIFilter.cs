/*
 * Abstract list-filter presenter for Procore RFI type that registers the ByProcoreRFIType rule
 * with the OR_NOT filter set and logs its own usage statistic.
 */
using aux;

namespace issue.filter.procore
{

    public abstract class ProcoreRFIFilter : BaseListFilterPresenter<LocalizableData>
    {
        public ProcoreRFIFilter() : base(IssueFilterRuleType.ByProcoreRFIType, IssueFilterSet.OR_NOT)
        {
        }

        public override void LogUsageStat() => Statistics.AddStat(vim.StatActionType.IssueFilterProcoreType);
    }
}
