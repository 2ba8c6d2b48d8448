/*
 * A two-part dropdown that switches between a rule-picking main view and a calendar view, and
 * passes on the main view's clear, invalid-rule and rule-selected events to its owner. Awake
 * subscribes to both child views. Opening the dropdown shows the main view with the rule set from
 * the last SetRuleSet call and hides the calendar. Finishing a pick in the calendar, or collapsing
 * while the calendar is visible, returns to the main view and hands it the picked date. Height
 * changes reported by the main view resize the dropdown's RectTransform vertically.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Date.Filter;
using ui6;
using ui6.Date.Filter;
using UnityEngine;

namespace ClashDetection
{
    // This dropdown consists from two parts:
    // 1. dropdown to choose one rule
    // 2. calendar to choose custom date to use with some rules
    public class DateFilterDropdown : DropdownWithCanvas
    {
        [Header("DateFilter Dropdown")]
        [SerializeField] public float maxPossibleHeight;
        
        [SerializeField] private RectTransform dropdownRT = null!;
        [SerializeField] private DateFilterMainView mainView = null!;
        [SerializeField] private DateFilterCalendarView calendarView = null!;

        /// <summary>
        /// Set by SetRuleSet and read each time the main view is shown, so a change made while the
        /// dropdown is open takes effect the next time the main view is shown.
        /// </summary>
        private bool isUsingDeadlineRuleSet;
        
        public RectTransform RectTransform => dropdownRT;
        public float MainViewPreferredHeight => mainView.Height;
        public event Action? OnClearClick;
        public event Action? OnUserSelectedInvalidRule;
        public event Action<IDateFilterRule>? OnUserSelectedRule;
        
        public override bool Expanded
        {
            get => base.Expanded;
            set
            {
                // Expanding always starts on the main view, even if the calendar was left open
                // before.
                if (value)
                {
                    mainView.Show(isUsingDeadlineRuleSet);
                    calendarView.Hide();
                }
                else if (calendarView.IsVisible)
                {
                    // Collapsing with the calendar still open commits its current value as if
                    // picking had finished, so the main view gets the date before the dropdown
                    // closes.
                    CalendarView_OnFinishedPickingValue(calendarView.Value);
                }

                base.Expanded = value;
            }
        }
        
        protected override void Awake()
        {
            base.Awake();
            
            mainView.OnClearClicked += MainView_OnClearClicked;
            mainView.OnCalendarCalled += MainView_OnCalendarCalled;
            calendarView.OnFinishedPickingValue += CalendarView_OnFinishedPickingValue;
            mainView.OnInvalidRuleSelected += MainView_OnInvalidRuleSelected;
            mainView.OnRuleSelected += MainView_OnRuleSelected;
            mainView.OnHeightUpdated += MainView_OnHeightUpdated;
        }

        public void SetRuleSet(bool isUsingDeadlineRuleSet)
        {
            this.isUsingDeadlineRuleSet = isUsingDeadlineRuleSet;
        }
        
        public void RefreshSelection(IDateFilterRule? selectedRule, bool updateSelectionUI = true)
        {
            // A null rule clears the main view's selection instead of refreshing it.
            if (selectedRule == null)
            {
                mainView.Clear(updateSelectionUI);
                return;
            }

            mainView.RefreshSelection(selectedRule, updateSelectionUI);
        }
        
        public void RefreshHeight(float height)
        {
            // Only the vertical size changes, kept relative to the current anchors;
            // MainView_OnHeightUpdated calls this with the main view's new height.
            dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }
        
        private void MainView_OnClearClicked()
        {
            OnClearClick?.Invoke();
        }

        private void MainView_OnInvalidRuleSelected()
        {
            OnUserSelectedInvalidRule?.Invoke();
        }

        private void MainView_OnRuleSelected(IDateFilterRule rule)
        {
            OnUserSelectedRule?.Invoke(rule);
        }

        private void MainView_OnCalendarCalled(DateTime? dtMaybe)
        {
            mainView.Hide();
            calendarView.Show(dtMaybe);
        }

        private void MainView_OnHeightUpdated(float newHeight)
        {
            RefreshHeight(newHeight);
        }

        private void CalendarView_OnFinishedPickingValue(DateTime? dtMaybe)
        {
            // The main view is shown again before it receives the picked date, which may be null.
            calendarView.Hide();
            mainView.Show(isUsingDeadlineRuleSet);
            mainView.PassDateFromCalendar(dtMaybe);
        }

        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            // Only an expanded dropdown adds its rect; the list is appended to, never cleared
            // here.
            if (Expanded)
            {
                list.Add(dropdownRT);
            }
        }
    }
}
