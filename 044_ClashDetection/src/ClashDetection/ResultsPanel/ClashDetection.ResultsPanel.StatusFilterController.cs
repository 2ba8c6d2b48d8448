/*
 * Binds the aggregate-status core filter to its presenter with a list mode choice. Mode handling
 * follows the same order as the other list filters: core first, then presenter, then dispatch.
 */
using UnityEngine;
using static vim.Marker;

namespace ClashDetection.ResultsPanel
{
    public class StatusFilterController : BaseClashResultListFilterController<AggregateClashStatus, StatusCoreFilter, StatusFilterPresenter>
    {
        protected override FilterClashResultStatType StatType => FilterClashResultStatType.Status;


        public StatusFilterController(StatusCoreFilter coreFilter, StatusFilterPresenter presenter) : base(coreFilter, presenter)
        {
            presenter.OnModeClicked += Presenter_OnModeClicked;
            // Each workflow sync re-pushes the items and selection to the presenter, whether or
            // not the filter is active. The core itself is not refreshed here.
            api.OnWorkflowSynced += () => presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
        }
        
        public override void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
        {
            base.Activate(headerHolder, dropdownHolder);
            
            presenter.RefreshMode(coreFilter.Mode);
        }

        public override void Reset()
        {
            base.Reset();
            
            presenter.RefreshMode(coreFilter.Mode);
        }
        
        private void Presenter_OnModeClicked(ListFilterMode mode)
        {
            // A usage stat is logged only when the new mode leaves the core outside its default
            // state.
            coreFilter.SetMode(mode);
            presenter.RefreshMode(coreFilter.Mode);
            
            DispatchSelectionChanged();
            
            if (!coreFilter.IsDefaultState)
            {
                LogUsageStat();
            }
        }
    }
}
