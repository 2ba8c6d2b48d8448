/*
 * Specialises the date filter tab with two day-count items, "more than N days ago" and "within
 * last N days", next to the custom item. Each extra item sends user selection through the base
 * handler. Relative dates in the custom pickers default to the negative direction. Rules this tab
 * has no item for clear the selection.
 */
using Date.Filter;
using UnityEngine;

namespace ui6.Date.Filter
{
    public class CreatedClosedDateFilterTabView : BaseDateFilterTabView
    {
        [SerializeField]
        private MoreThanNDaysAgoRuleView moreThanNDaysAgoItem;
        [SerializeField]
        private WithinLastNDaysRuleView withinLastNDaysItem;

        protected override void Init()
        {
            base.Init();

            moreThanNDaysAgoItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser(moreThanNDaysAgoItem);
            withinLastNDaysItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser(withinLastNDaysItem);

            // Passing false makes the custom item's relative pickers start as negative offsets.
            SetUsingDeadlineRuleSet(false);
        }

        /// <summary>
        /// Empties both day-count items after the base resets the custom item and the selection.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            moreThanNDaysAgoItem.Refresh(null);
            withinLastNDaysItem.Refresh(null);
        }

        /// <summary>
        /// This tab has no item for "not set", "before now" or "in N days from now", so these
        /// overloads only deselect.
        /// </summary>
        public override void Show(NotSetRule notSetRule)
        {
            TrySelectItem(null);
        }

        public override void Show(BeforeNowRule rule)
        {
            TrySelectItem(null);
        }

        public override void Show(MoreThanNDaysAgoRule rule)
        {
            moreThanNDaysAgoItem.Refresh(rule);
            TrySelectItem(moreThanNDaysAgoItem);
        }

        public override void Show(WithinLastNDaysRule rule)
        {
            withinLastNDaysItem.Refresh(rule);
            TrySelectItem(withinLastNDaysItem);
        }

        public override void Show(InNDaysFromNowRule rule)
        {
            TrySelectItem(null);
        }
    }
}
