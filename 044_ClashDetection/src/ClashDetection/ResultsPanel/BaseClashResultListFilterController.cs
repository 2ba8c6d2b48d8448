/*
 * Reports a usage statistic for a clash-result list filter, tagged with the subclass's StatType
 * and a scope.
 */
namespace ClashDetection.ResultsPanel
{
    public abstract class BaseClashResultListFilterController<DATA, CORE, PRESENTER> : BaseListFilterController<DATA, CORE, PRESENTER>
        where CORE : IListCoreFilter<DATA>
        where PRESENTER : IListFilterPresenter<DATA>
    {

        protected abstract FilterClashResultStatType StatType { get; }

        protected BaseClashResultListFilterController(CORE coreFilter, PRESENTER presenter) : base(coreFilter, presenter)
        {
        }

        protected override void LogUsageStat()
        {
            // Filters that expose IScopedCoreFilter report their own Scope; any other filter is
            // reported with the Groups scope.
            if (coreFilter is IScopedCoreFilter scoped)
            {
                FilterStatUtil.LogClashResultUsageStat(StatType, scoped.Scope);
            }
            else
            {
                FilterStatUtil.LogClashResultUsageStat(StatType, ClashResultFilterScope.Groups);
            }
        }
    }
}
