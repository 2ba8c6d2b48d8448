/*
 * Assignee filter controller on the list-filter base. It adds a list mode and reloads the user
 * list whenever the missing-assignee tracker reports a change.
 */
using aux;

using services;

namespace ClashDetection.ResultsPanel
{
    public class AssigneeFilterController : BaseClashResultListFilterController<UserCoreFilterData, AssigneeCoreFilter, AssigneeFilterPresenter>
    {
        protected override FilterClashResultStatType StatType => FilterClashResultStatType.Assignee;

        public AssigneeFilterController(AssigneeCoreFilter coreFilter, AssigneeFilterPresenter presenter)
                                : base(coreFilter, presenter)
        {
            LSingleton<MissingAssigneeTracker>.Instance.OnCollectionChanged += AssigneeTracker_OnChanged;
            presenter.OnModeClicked += Presenter_OnModeClicked;
        }

        /// <summary>
        /// Users are rebuilt in the core first, so the presenter receives the new list together
        /// with the selection still held.
        /// </summary>
        private void AssigneeTracker_OnChanged()
        {
            coreFilter.RefreshAllUsers();
            presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
        }

        public override void Activate(UnityEngine.RectTransform headerHolder, UnityEngine.RectTransform dropdownHolder)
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
        /// The presenter shows the mode read back from the core, listeners are notified, and usage
        /// is logged only for a non-default state.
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
