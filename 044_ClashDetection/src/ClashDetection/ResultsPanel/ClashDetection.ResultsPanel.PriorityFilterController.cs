/*
 * Binds the priority core filter to its presenter and adds a list mode choice on top of the base
 * list behavior. The mode is redrawn from the core after activation and after reset.
 */
using UnityEngine;
using static vim.Marker;

namespace ClashDetection.ResultsPanel
{
    public class PriorityFilterController : BaseClashResultListFilterController<PriorityEnum, PriorityCoreFilter, PriorityFilterPresenter>
    {
        protected override FilterClashResultStatType StatType => FilterClashResultStatType.Priority;
        
        
        public PriorityFilterController(PriorityCoreFilter coreFilter, PriorityFilterPresenter presenter) : base(coreFilter, presenter)
        {
            presenter.OnModeClicked += Presenter_OnModeClicked;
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
        
        /// <summary>
        /// The presenter always shows the mode the core holds after SetMode. The change is
        /// dispatched every time, but a usage stat is logged only outside the default state.
        /// </summary>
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
