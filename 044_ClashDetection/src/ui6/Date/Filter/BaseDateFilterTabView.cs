/*
 * Shows one tab of a date filter and turns the user's choice among its rule items into an event.
 * Child rule views report selection requests through HandleItemSelectedByUser. That call marks the
 * item as the single selected one in toggleHolder, then raises OnRuleSelected with the item's
 * rule, or OnInvalidRuleSelected when the item has no valid data. The custom item's calendar and
 * height events are passed outward, with staticHeight added to heights. Subclasses wire their own
 * items in Init and choose what each non-custom Show overload selects.
 */
using Date.Filter;
using System;
using UnityEngine;

namespace ui6.Date.Filter
{
    public abstract class BaseDateFilterTabView : MonoBehaviour, IDateFilterMainViewTab, IDateFilterRuleView
    {
        [SerializeField]
        private RectTransform container;
        [SerializeField]
        private CustomRulesView customItem;
        [SerializeField]
        private float staticHeight;

        /// <summary>
        /// Holds the one selected rule view; setting null deselects every item.
        /// </summary>
        private readonly ToggleHolder<BaseRuleView> toggleHolder = new ToggleHolder<BaseRuleView>();

        public event Action OnInvalidRuleSelected;
        public event Action<IDateFilterRule> OnRuleSelected;

        public event Action<DateTime?> OnCalendarCalled;
        public event Action<float> OnHeightUpdated;

        /// <summary>
        /// Total tab height, found by adding the fixed part to the custom item's current height.
        /// </summary>
        public float Height => staticHeight + customItem.Height;

        private void Awake()
        {
            Init();
        }

        /// <summary>
        /// Runs once from Awake; overrides must call base so the custom item's selection, calendar
        /// and height events stay wired.
        /// </summary>
        protected virtual void Init()
        {
            customItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser(customItem);
            customItem.OnCalendarCalled += CustomItem_OnCalendarCalled;
            customItem.OnHeightUpdated += CustomItem_OnHeightUpdated;
        }

        protected void SetUsingDeadlineRuleSet(bool value)
        {
            customItem.SetUsingDeadlineRuleSet(value);
        }

        /// <summary>
        /// Resets the custom item and then clears the selection, so no rule view stays selected.
        /// </summary>
        public virtual void Clear()
        {
            customItem.Clear();
            TrySelectItem(null);
        }

        public void Show()
        {
            container.gameObject.SetActive(true);
        }

        public void Hide()
        {
            container.gameObject.SetActive(false);
        }

        /// <summary>
        /// A calendar result goes to the custom item first, so the dispatch below reads its rebuilt
        /// rule rather than the old one.
        /// </summary>
        public void PassDateFromCalendar(DateTime? dateTimeMaybe)
        {
            customItem.PassDateFromCalendar(dateTimeMaybe);
            DispatchRuleSelectionUpdated(customItem);
        }

        private void CustomItem_OnCalendarCalled(DateTime? dateTimeMaybe)
        {
            OnCalendarCalled?.Invoke(dateTimeMaybe);
        }

        /// <summary>
        /// Example: with staticHeight 40 and a custom item reporting 102, listeners receive 142,
        /// which matches Height.
        /// </summary>
        private void CustomItem_OnHeightUpdated(float customItemHeight)
        {
            var height = staticHeight + customItemHeight;
            OnHeightUpdated?.Invoke(height);
        }

        /// <summary>
        /// Selection comes before dispatch, so listeners already see the new item as the selected
        /// one.
        /// </summary>
        protected void HandleItemSelectedByUser(BaseRuleView item)
        {
            TrySelectItem(item);
            DispatchRuleSelectionUpdated(item);
        }

        protected void TrySelectItem(BaseRuleView item)
        {
            toggleHolder.Set(item);
        }

        /// <summary>
        /// An item without valid data, such as a custom rule missing a date, raises
        /// OnInvalidRuleSelected instead of passing a null rule on.
        /// </summary>
        private void DispatchRuleSelectionUpdated(BaseRuleView item)
        {
            if (item.HasValidData)
            {
                var rule = item.TryGetRule();
                OnRuleSelected?.Invoke(rule);
            }
            else
            {
                OnInvalidRuleSelected?.Invoke();
            }
        }

        /// <summary>
        /// The custom-rule Show overloads load the rule into the custom item and select it without
        /// raising rule events, because the rule comes from outside rather than from the user.
        /// </summary>
        public void Show(EqualCustomRule rule)
        {
            customItem.Refresh(rule);
            TrySelectItem(customItem);
        }

        public void Show(LessCustomRule rule)
        {
            customItem.Refresh(rule);
            TrySelectItem(customItem);
        }

        public void Show(LessOrEqualCustomRule rule)
        {
            customItem.Refresh(rule);
            TrySelectItem(customItem);
        }

        public void Show(MoreCustomRule rule)
        {
            customItem.Refresh(rule);
            TrySelectItem(customItem);
        }

        public void Show(MoreOrEqualCustomRule rule)
        {
            customItem.Refresh(rule);
            TrySelectItem(customItem);
        }

        public void Show(BetweenCustomRule rule)
        {
            customItem.Refresh(rule);
            TrySelectItem(customItem);
        }

        /// <summary>
        /// Rules that are not custom are left to each tab, which decides which of its own items, if
        /// any, to select.
        /// </summary>
        public abstract void Show(NotSetRule notSetRule);
        public abstract void Show(BeforeNowRule rule);
        public abstract void Show(MoreThanNDaysAgoRule rule);
        public abstract void Show(WithinLastNDaysRule withinLastNDaysRule);
        public abstract void Show(InNDaysFromNowRule rule);
    }
}
