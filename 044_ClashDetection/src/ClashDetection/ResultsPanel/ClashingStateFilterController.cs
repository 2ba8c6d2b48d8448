/*
 * Clashing-state filter controller: the list-filter base plus a scope choice. The scope is pushed
 * to the presenter on Activate and on Reset.
 */
using aux;

namespace ClashDetection.ResultsPanel
{
    public class ClashingStateFilterController : BaseClashResultListFilterController<eClashState, ClashingStateCoreFilter, ClashingStateFilterPresenter>
    {
        protected override FilterClashResultStatType StatType => FilterClashResultStatType.Clashing;

        public ClashingStateFilterController(ClashingStateCoreFilter coreFilter, ClashingStateFilterPresenter presenter)
                : base(coreFilter, presenter)
        {
            presenter.OnScopeClicked += Presenter_OnScopeClicked;
        }

        public override void Activate(UnityEngine.RectTransform headerHolder, UnityEngine.RectTransform dropdownHolder)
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
        /// The core is set first, and then the presenter shows the scope read back from the core.
        /// Listeners are always notified; usage is logged only when the core is not in its default
        /// state.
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
