/*
 * Main page of the date filter. It shows either the deadline tab or the created/closed tab and
 * forwards the active tab's rule, invalid-rule, calendar and height events outward. It also
 * displays the selected rule's From and To dates in a header. Show picks the tab and subscribes to
 * it, and Hide unsubscribes from that same tab and hides it, so Hide needs a prior Show. Dates
 * picked in the calendar come back to the active tab through PassDateFromCalendar.
 */
using System;
using Date.Filter;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ui6.Date.Filter
{
    public class DateFilterMainView : MonoBehaviour
    {
        [SerializeField] private RectTransform container;
        /// <summary>
        /// Height of everything outside the tab; the reported total adds the active tab's height to
        /// it.
        /// </summary>
        [SerializeField] private float staticHeight;
        [SerializeField] private Button clearButton;
        [SerializeField] private RectTransform fromToHeaderPanel;
        [SerializeField] private DateDataView fromDateView;
        [SerializeField] private DateDataView toDateView;

        [SerializeField] private DeadlineDateFilterTabView deadlineTabView;
        [SerializeField] private CreatedClosedDateFilterTabView createdClosedTabView;

        /// <summary>
        /// Set by Show and kept after Hide; the tab whose events are forwarded.
        /// </summary>
        private IDateFilterMainViewTab activeTab;

        public event Action OnClearClicked;
        public event Action OnInvalidRuleSelected;
        public event Action<IDateFilterRule> OnRuleSelected;
        public event Action<DateTime?> OnCalendarCalled;
        public event Action<float> OnHeightUpdated;

        /// <summary>
        /// Before any Show, the tab part counts as zero, so the result is just staticHeight.
        /// </summary>
        public float Height => staticHeight + (activeTab?.Height ?? 0f);


        private void Awake()
        {
            clearButton.onClick.AddListener(ClearButton_OnClick);

            var dateDataFormatter = new DateDataFormatter();
            fromDateView.Init(dateDataFormatter);
            // The To view gets its own formatter that wraps the shared one, while the From view
            // uses the shared one directly.
            toDateView.Init(new DateDataFormatterNotIncludingLastDay(dateDataFormatter));
        }


        public void Show(bool isUsingDeadlineRuleSet)
        {
            container.gameObject.SetActive(true);

            if (isUsingDeadlineRuleSet)
            {
                deadlineTabView.Show();
                activeTab = deadlineTabView;
            }
            else
            {
                createdClosedTabView.Show();
                activeTab = createdClosedTabView;
            }

            activeTab.OnInvalidRuleSelected += ActiveTab_OnInvalidRuleSelected;
            activeTab.OnRuleSelected += ActiveTab_OnRuleSelected;
            activeTab.OnCalendarCalled += ActiveTab_OnCalendarCalled;
            activeTab.OnHeightUpdated += ActiveTab_OnHeightUpdated;
        }

        public void Hide()
        {
            activeTab.OnInvalidRuleSelected -= ActiveTab_OnInvalidRuleSelected;
            activeTab.OnRuleSelected -= ActiveTab_OnRuleSelected;
            activeTab.OnCalendarCalled -= ActiveTab_OnCalendarCalled;
            activeTab.OnHeightUpdated -= ActiveTab_OnHeightUpdated;

            activeTab.Hide();
            container.gameObject.SetActive(false);
        }

        public void RefreshSelection(IDateFilterRule selectedRule, bool updateSelectionUI = true)
        {
            // The header is hidden when the rule is null or has neither bound. One bound is enough
            // to show it, and the view for the missing side is cleared below.
            if (selectedRule?.From == null && selectedRule?.To == null)
            {
                fromToHeaderPanel.gameObject.SetActive(false);
            }
            else
            {
                fromToHeaderPanel.gameObject.SetActive(true);
            }

            RefreshDateDataView(selectedRule?.From, fromDateView);
            RefreshDateDataView(selectedRule?.To, toDateView);

            if (updateSelectionUI && selectedRule != null)
            {
                // The rule itself decides how to present its selection in the active tab; passing
                // updateSelectionUI false refreshes only the date views.
                selectedRule.ShowIn(activeTab);
            }
        }

        public void Clear(bool clearSelectionUI = true)
        {
            fromToHeaderPanel.gameObject.SetActive(false);

            fromDateView.Clear();
            toDateView.Clear();

            // Both tabs are cleared, not only the active one.
            if (clearSelectionUI)
            {
                deadlineTabView.Clear();
                createdClosedTabView.Clear();
            }
        }

        public void PassDateFromCalendar(DateTime? dateTimeMaybe)
        {
            // Ignored before the first Show, when no tab is active.
            activeTab?.PassDateFromCalendar(dateTimeMaybe);
        }


        private static void RefreshDateDataView(RuleDate? dateData, DateDataView view)
        {
            if (dateData == null)
            {
                view.Clear();
            }
            else
            {
                view.RefreshFromData(dateData);
            }
        }


        private void ActiveTab_OnInvalidRuleSelected()
        {
            OnInvalidRuleSelected?.Invoke();
        }

        private void ActiveTab_OnRuleSelected(IDateFilterRule rule)
        {
            OnRuleSelected?.Invoke(rule);
        }

        private void ActiveTab_OnCalendarCalled(DateTime? dateTimeMaybe)
        {
            OnCalendarCalled?.Invoke(dateTimeMaybe);
        }

        private void ActiveTab_OnHeightUpdated(float tabHeight)
        {
            // Adds the fixed part to the tab's new height; for example, staticHeight 120 and a tab
            // height of 80 report 200.
            var height = staticHeight + tabHeight;
            OnHeightUpdated?.Invoke(height);
        }

        private void ClearButton_OnClick()
        {
            OnClearClicked?.Invoke();
        }
    }
}
