/*
 * Binds the boolean is-new core filter to its presenter and adds scope handling. The presenter's
 * scope is redrawn from the core after activation, after reset and after each scope click.
 */
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class IsNewFilterController : BaseClashResultListFilterController<bool, IsNewCoreFilter, IsNewFilterPresenter>
    {
        protected override FilterClashResultStatType StatType => FilterClashResultStatType.New;


        public IsNewFilterController(IsNewCoreFilter coreFilter, IsNewFilterPresenter presenter) : base(coreFilter, presenter)
        {
            presenter.OnScopeClicked += Presenter_OnScopeClicked;
        }

        public override void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
        {
            base.Activate(headerHolder, dropdownHolder);
            
            presenter.RefreshScope(coreFilter.Scope);
        }
        
        public override void Reset()
        {
            base.Reset();
            
            presenter.RefreshScope(coreFilter.Scope);
        }
        
        /// <summary>
        /// Sets the scope and shows the value the core holds afterwards, then dispatches the
        /// change. A usage stat is logged only when the core is not in its default state.
        /// </summary>
        private void Presenter_OnScopeClicked(ClashResultFilterScope scope)
        {
            coreFilter.SetScope(scope);
            presenter.RefreshScope(coreFilter.Scope);
            
            DispatchSelectionChanged();
            
            if (!coreFilter.IsDefaultState)
            {
                LogUsageStat();
            }
        }
    }
}
