/*
 * Editor for a custom date rule: a rule-type drop-down and up to two date pickers, which rebuild
 * currentRule whenever any of them changes. The drop-down holder and the pickers show only while
 * this item is toggled, and the second picker shows only for Between. After each visibility change
 * the item adds up the heights of the visible parts and raises OnHeightUpdated. Calendar requests
 * remember which picker asked, so PassDateFromCalendar can write the chosen date back into it.
 */
using aux;
using Date;
using Date.Filter;
using input2;
using System;
using UnityEngine;

namespace ui6.Date.Filter
{
    public class CustomRulesView : BaseRuleView
    {
        [SerializeField]
        private float radioItemHeight = 32f;

        [Header("Relation picker")]
        [SerializeField]
        private RectTransform ruleTypeDDHolder;
        [SerializeField]
        private CustomRuleTypeDropdown ruleTypeDropdown;

        [Header("Date data pickers")]
        [SerializeField]
        private DateDataPicker mainDateDataPicker;
        [SerializeField]
        private RectTransform datePickerSeparator;
        [SerializeField]
        private DateDataPicker secondaryDateDataPicker;

        /// <summary>
        /// Null whenever the inputs do not form a full rule; HasValidData depends on this.
        /// </summary>
        private IDateFilterRule currentRule = null;
        /// <summary>
        /// The picker that last opened the calendar; cleared once the calendar answers.
        /// </summary>
        private DateDataPicker calendarTarget = null;

        public event Action<DateTime?> OnCalendarCalled;
        public event Action<float> OnHeightUpdated;

        public override bool HasValidData => currentRule != null;
        public float Height { get; private set; }

        protected override void Awake()
        {
            base.Awake();

            ruleTypeDropdown.OnInteracted += () => DispatchShouldBecomeSelected();
            ruleTypeDropdown.OnValueChanged += HandleSelectedRuleTypeChanged;

            mainDateDataPicker.OnValueChanged += TryRefreshCurrentRule;
            mainDateDataPicker.OnOpenCalendarRequested += () => CallForCalendar(mainDateDataPicker);

            secondaryDateDataPicker.OnValueChanged += TryRefreshCurrentRule;
            secondaryDateDataPicker.OnOpenCalendarRequested += () => CallForCalendar(secondaryDateDataPicker);

            // Computes an initial height only if nothing has set one yet, for example a Clear or
            // Toggle that ran first.
            if (Mathf.Approximately(Height, 0))
            {
                UpdateHeightByVisibileElements();
            }
        }

        public void SetUsingDeadlineRuleSet(bool isUsingDeadlineRuleSet)
        {
            mainDateDataPicker.SetDefaultRelativeIsPositive(isUsingDeadlineRuleSet);
            secondaryDateDataPicker.SetDefaultRelativeIsPositive(isUsingDeadlineRuleSet);
        }

        public override IDateFilterRule TryGetRule() => currentRule;

        /// <summary>
        /// A null date, such as a closed calendar, leaves the picker as it was, but the target is
        /// still cleared and the rule rebuilt.
        /// </summary>
        public void PassDateFromCalendar(DateTime? dateTimeMaybe)
        {
            if (dateTimeMaybe.HasValue && calendarTarget != null)
            {
                var dateTime = dateTimeMaybe.Value;
                calendarTarget.RefreshFromData(new AbsoluteDateData(dateTime));
            }

            calendarTarget = null;
            TryRefreshCurrentRule();
        }

        /// <summary>
        /// The Refresh overloads fill the pickers and the drop-down from an existing rule and keep
        /// that rule object itself. Setting the drop-down in code does not raise its change event,
        /// so picker visibility and height are not updated here.
        /// </summary>
        public void Refresh(EqualCustomRule rule)
        {
            mainDateDataPicker.RefreshFromData(rule.From);
            ruleTypeDropdown.SetValue(CustomRuleType.Equal);

            currentRule = rule;
        }

        public void Refresh(MoreCustomRule rule)
        {
            mainDateDataPicker.RefreshFromData(rule.From);
            ruleTypeDropdown.SetValue(CustomRuleType.More);

            currentRule = rule;
        }

        public void Refresh(MoreOrEqualCustomRule rule)
        {
            mainDateDataPicker.RefreshFromData(rule.From);
            ruleTypeDropdown.SetValue(CustomRuleType.MoreOrEqual);

            currentRule = rule;
        }

        public void Refresh(LessCustomRule rule)
        {
            // Less-type rules store their date in To, so that date fills the main picker.
            mainDateDataPicker.RefreshFromData(rule.To);
            ruleTypeDropdown.SetValue(CustomRuleType.Less);

            currentRule = rule;
        }

        public void Refresh(LessOrEqualCustomRule rule)
        {
            mainDateDataPicker.RefreshFromData(rule.To);
            ruleTypeDropdown.SetValue(CustomRuleType.LessOrEqual);

            currentRule = rule;
        }

        public void Refresh(BetweenCustomRule rule)
        {
            mainDateDataPicker.RefreshFromData(rule.FromForView);
            secondaryDateDataPicker.RefreshFromData(rule.ToForView);
            ruleTypeDropdown.SetValue(CustomRuleType.Between);

            currentRule = rule;
        }

        /// <summary>
        /// Collapses and hides the type drop-down before measuring, so the new height leaves that
        /// part out.
        /// </summary>
        public void Clear()
        {
            mainDateDataPicker.Clear();
            secondaryDateDataPicker.Clear();

            ruleTypeDropdown.Clear();
            ruleTypeDropdown.Expanded = false;
            ruleTypeDDHolder.gameObject.SetActive(false);
            UpdateHeightByVisibileElements();

            currentRule = null;
        }

        /// <summary>
        /// Asks for selection first, then records the requesting picker and sends its current date,
        /// or null, to the calendar.
        /// </summary>
        private void CallForCalendar(DateDataPicker picker)
        {
            DispatchShouldBecomeSelected();

            calendarTarget = picker;
            OnCalendarCalled?.Invoke(picker.Value?.Value);
        }

        /// <summary>
        /// Visibility is updated before measuring, because the height is read from which parts are
        /// active.
        /// </summary>
        private void HandleSelectedRuleTypeChanged()
        {
            RefreshDateDataPickersVisibility();
            TryRefreshCurrentRule();

            ruleTypeDDHolder.gameObject.SetActive(true);
            UpdateHeightByVisibileElements();
        }

        /// <summary>
        /// The rule is null when the type is NONE, the main date is missing, or Between lacks its
        /// second date. Example: Between with only the first date set gives null, which
        /// HasValidData reports as invalid.
        /// </summary>
        private void TryRefreshCurrentRule()
        {
            var ruleType = ruleTypeDropdown.Value;

            if (ruleType == CustomRuleType.NONE
                || mainDateDataPicker.Value == null
                || ruleType == CustomRuleType.Between && secondaryDateDataPicker.Value == null)
            {
                currentRule = null;
            }
            else
            {
                switch (ruleType)
                {
                    case CustomRuleType.Equal:
                        currentRule = new EqualCustomRule(mainDateDataPicker.Value);
                        break;
                    case CustomRuleType.More:
                        currentRule = new MoreCustomRule(mainDateDataPicker.Value);
                        break;
                    case CustomRuleType.MoreOrEqual:
                        currentRule = new MoreOrEqualCustomRule(mainDateDataPicker.Value);
                        break;
                    case CustomRuleType.Less:
                        currentRule = new LessCustomRule(mainDateDataPicker.Value);
                        break;
                    case CustomRuleType.LessOrEqual:
                        currentRule = new LessOrEqualCustomRule(mainDateDataPicker.Value);
                        break;
                    case CustomRuleType.Between:
                        currentRule = new BetweenCustomRule(mainDateDataPicker.Value, secondaryDateDataPicker.Value);
                        break;
                    default:
                        currentRule = null;
                        break;
                }
            }

            DispatchShouldBecomeSelected();
        }

        /// <summary>
        /// Pickers stay hidden while the item is not toggled, even if a type is chosen.
        /// </summary>
        private void RefreshDateDataPickersVisibility()
        {
            var ruleType = ruleTypeDropdown.Value;

            if (ruleType == CustomRuleType.NONE || !IsToggled)
            {
                mainDateDataPicker.Hide();
                datePickerSeparator.gameObject.SetActive(false);
                secondaryDateDataPicker.Hide();
            }
            else if (ruleType == CustomRuleType.Between)
            {
                mainDateDataPicker.Show();
                datePickerSeparator.gameObject.SetActive(true);
                secondaryDateDataPicker.Show();
            }
            else
            {
                mainDateDataPicker.Show();
                datePickerSeparator.gameObject.SetActive(false);
                secondaryDateDataPicker.Hide();
            }
        }

        /// <summary>
        /// Example: radio row 32, drop-down holder 30 and one picker 40, with the separator and
        /// second picker hidden, give 102.
        /// </summary>
        private void UpdateHeightByVisibileElements()
        {
            var height = radioItemHeight;

            if (ruleTypeDDHolder.gameObject.activeSelf)
            {
                height += ruleTypeDDHolder.rect.height;
            }

            if (mainDateDataPicker.Visible)
            {
                height += mainDateDataPicker.Height;
            }

            if (datePickerSeparator.gameObject.activeSelf)
            {
                height += datePickerSeparator.rect.height;
            }

            if (secondaryDateDataPicker.Visible)
            {
                height += secondaryDateDataPicker.Height;
            }

            Height = height;
            OnHeightUpdated?.Invoke(height);
        }

        /// <summary>
        /// The drop-down holder follows the toggle state; pickers and height are then updated to
        /// match.
        /// </summary>
        public override void Toggle(bool state)
        {
            base.Toggle(state);

            ruleTypeDDHolder.gameObject.SetActive(state);
            RefreshDateDataPickersVisibility();

            UpdateHeightByVisibileElements();
        }
    }
}
