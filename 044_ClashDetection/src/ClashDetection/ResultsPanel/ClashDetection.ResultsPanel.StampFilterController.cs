/*
 * Binds the stamp core filter to its presenter with a list mode choice, and keeps the item list
 * current when the missing-stamp tracker reports an update. Mode clicks update the core, redraw
 * the mode from the core, dispatch the change, and log a stat only outside the default state.
 */
using services;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class StampFilterController : BaseClashResultListFilterController<StampCoreFilterData, StampCoreFilter, StampFilterPresenter>
    {
        protected override FilterClashResultStatType StatType => FilterClashResultStatType.Stamp;

        
        public StampFilterController(StampCoreFilter coreFilter, StampFilterPresenter presenter) : base(coreFilter, presenter)
        {
            aux.LSingleton<MissingStampTracker>.Instance.OnUpdated += StampsTracker_OnUpdated;
            presenter.OnModeClicked += Presenter_OnModeClicked;
        }
        
        /// <summary>
        /// Runs on every tracker update, whether the filter is active or not. The core rebuilds its
        /// stamps first so the presenter receives the new list.
        /// </summary>
        private void StampsTracker_OnUpdated()
        {
            coreFilter.RefreshAllStamps();
            presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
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
