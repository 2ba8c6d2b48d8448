/*
 * Abstract list-filter presenter for Procore RFI status that registers the ByProcoreRFIStatus rule
 * with the OR_NOT filter set and logs a status-filter usage statistic.
 */
using aux;

namespace issue.filter.procore
{

    public abstract class ProcoreRFIStatusFilter : BaseListFilterPresenter<LocalizableData>
    {
        public ProcoreRFIStatusFilter() : base(IssueFilterRuleType.ByProcoreRFIStatus, IssueFilterSet.OR_NOT)
        {
        }

        public override void LogUsageStat() => Statistics.AddStat(vim.StatActionType.IssueFilterProcoreStatus);
    }
}
