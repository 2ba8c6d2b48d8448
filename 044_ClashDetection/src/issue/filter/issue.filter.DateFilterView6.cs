/*
 * A date filter panel with a main view of rules and a calendar view, of which one is shown at a
 * time. Activate shows the panel and subscribes to both subviews; Release hides it, unsubscribes
 * and clears it. The two calls should be paired, since each Activate adds the handlers again.
 * Events from the main view are re-raised as this view's events. A pick in the calendar swaps back
 * to the main view and hands it the chosen date.
 */
using System;
using Date.Filter;
using ui6.Date.Filter;
using UnityEngine;

namespace issue.filter
{
    public class DateFilterView6 : MonoBehaviour, IDateFilterView
    {
        [SerializeField] private GameObject container;

        [SerializeField] private DateFilterMainView mainView;
        [SerializeField] private DateFilterCalendarView calendarView;

        public event Action OnClearClicked;
        public event Action<IDateFilterRule> OnUserSelectedRule;
        public event Action OnUserSelectedInvalidRule;

        /// <summary>
        /// Kept from Activate so the main view is shown again with the same rule set after the
        /// calendar closes.
        /// </summary>
        private bool isUsingDeadlineRuleSet;


        public void Activate(IssueFilterRuleType ruleType)
        {
            // Only ByDeadline uses the deadline rule set; every other rule type uses the regular
            // set.
            isUsingDeadlineRuleSet = ruleType == IssueFilterRuleType.ByDeadline;
            container.SetActive(true);
            mainView.Show(isUsingDeadlineRuleSet);
            calendarView.Hide();
            mainView.OnClearClicked += MainView_OnClearClicked;
            mainView.OnCalendarCalled += MainView_OnCalendarCalled;
            calendarView.OnFinishedPickingValue += CalendarView_OnFinishedPickingValue;
            mainView.OnRuleSelected += MainView_OnRuleSelected;
            mainView.OnInvalidRuleSelected += MainView_OnInvalidRuleSelected;
        }

        public void Release()
        {
            mainView.Hide();
            calendarView.Hide();
            mainView.OnClearClicked -= MainView_OnClearClicked;
            mainView.OnCalendarCalled -= MainView_OnCalendarCalled;
            calendarView.OnFinishedPickingValue -= CalendarView_OnFinishedPickingValue;
            mainView.OnRuleSelected -= MainView_OnRuleSelected;
            mainView.OnInvalidRuleSelected -= MainView_OnInvalidRuleSelected;
            // Clears the selection with a UI refresh before the container is deactivated.
            mainView.Clear(true);
            container.SetActive(false);
        }

        public void Refresh(IDateFilterRule selectedRule, bool refreshSelectionUI = true)
        {
            // A null rule clears the main view; any other rule is shown as the selection.
            // refreshSelectionUI is passed through in both cases.
            if (selectedRule == null)
            {
                mainView.Clear(refreshSelectionUI);
            }
            else
            {
                mainView.RefreshSelection(selectedRule, refreshSelectionUI);
            }
        }

        private void MainView_OnClearClicked()
        {
            OnClearClicked?.Invoke();
        }

        private void MainView_OnRuleSelected(IDateFilterRule rule)
        {
            OnUserSelectedRule?.Invoke(rule);
        }

        private void MainView_OnInvalidRuleSelected()
        {
            OnUserSelectedInvalidRule?.Invoke();
        }

        private void MainView_OnCalendarCalled(DateTime? dtMaybe)
        {
            // The calendar opens at the date supplied by the main view, which may be null.
            mainView.Hide();
            calendarView.Show(dtMaybe);
        }

        private void CalendarView_OnFinishedPickingValue(DateTime? dtMaybe)
        {
            // The main view is shown again before it receives the picked date, which may be null.
            calendarView.Hide();
            mainView.Show(isUsingDeadlineRuleSet);
            mainView.PassDateFromCalendar(dtMaybe);
        }
    }
}
