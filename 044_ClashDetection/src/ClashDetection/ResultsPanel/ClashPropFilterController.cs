/*
 * Generic base for list filters that also have a mode and a scope. It forwards the presenter's
 * mode and scope clicks to the core filter, and it re-syncs the presenter with the core's values
 * after Activate, after Reset and after each click.
 */
namespace ClashDetection.ResultsPanel
{
    public abstract class ClashPropFilterController<DATA, CORE, PRESENTER> : BaseClashResultListFilterController<DATA, CORE, PRESENTER>
                where CORE : IListModedCoreFilter<DATA>, IScopedCoreFilter
                where PRESENTER : IClashPropFilterPresenter<DATA>
    {
        public ClashPropFilterController(CORE coreFilter, PRESENTER presenter) : base(coreFilter, presenter)
        {
            presenter.OnModeClicked += Presenter_OnModeClicked;
            presenter.OnScopeClicked += Presenter_OnScopeClicked;
        }

        public override void Activate(UnityEngine.RectTransform headerHolder, UnityEngine.RectTransform dropdownHolder)
        {
            base.Activate(headerHolder, dropdownHolder);
            presenter.RefreshScope(coreFilter.Scope);
            presenter.RefreshMode(coreFilter.Mode);
        }

        public override void Reset()
        {
            base.Reset();
            presenter.RefreshScope(coreFilter.Scope);
            presenter.RefreshMode(coreFilter.Mode);
        }

        /// <summary>
        /// The presenter is refreshed from the core's stored mode rather than from the clicked
        /// value, and then listeners rerun filtering. Usage is logged only when the result is not
        /// the default state.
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

        /// <summary>
        /// Follows the same order as the mode handler, but for scope.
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
