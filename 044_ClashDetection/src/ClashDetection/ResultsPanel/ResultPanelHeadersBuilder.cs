/*
 * Concrete header row for the results panel. Its column-switcher dropdown flips a column's
 * visibility in ClashResultsColumnsHelper, and its main header width is read from that helper.
 */
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class ResultPanelHeadersBuilder : HeadersBuilder<ResultsPanelHeaderPresenter, MainHeader>
    {
        [SerializeField] private ColumnSwitcherDropdown ColumnSwitcherDropdown;

        protected override void Awake()
        {
            base.Awake();
            ColumnSwitcherDropdown.OnColumnClicked += Dropdown_OnColumnClicked;
        }

        private void Dropdown_OnColumnClicked(eHeaderType type)
        {
            // The current state is read before either setter runs, so the dropdown and the helper
            // both receive the same inverted value; OnHeaderIsEnableChanged then notifies
            // listeners.
            var data = ClashResultsColumnsHelper.GetData(type);
            ColumnSwitcherDropdown.SetIsColumnEnabled(type, !data.IsEnabled);
            ClashResultsColumnsHelper.SetIsHeaderEnabled(type, !data.IsEnabled);

            OnColumnIsEnabledStateChanged();
        }

        protected override float GetMainHeaderWidth()
        {
            return ClashResultsColumnsHelper.MainHeaderWidth;
        }
    }
}
