/*
 * Shows the deadline filter tab, which links four rule items to the base tab's selection logic.
 * Each item's OnShouldBecomeSelected request goes through HandleItemSelectedByUser. Incoming rules
 * go through the Show overloads to the matching item, and the two N-day items are refreshed with
 * the rule's values before they are selected.
 */
using Date.Filter;
using UnityEngine;

namespace ui6.Date.Filter
{
    public class DeadlineDateFilterTabView : BaseDateFilterTabView
    {
        [SerializeField] private NotSetRuleView notSetItem;
        [SerializeField] private BeforeNowRuleView nowOverdueItem;
        [SerializeField] private MoreThanNDaysAgoRuleView moreThanNDaysOverdueItem;
        [SerializeField] private InNDaysFromNowRuleView dueInNextNDaysItem;

        protected override void Init()
        {
            base.Init();

            notSetItem.OnShouldBecomeSelected    += () => this.HandleItemSelectedByUser(notSetItem);
            nowOverdueItem.OnShouldBecomeSelected += () => this.HandleItemSelectedByUser(nowOverdueItem);
            moreThanNDaysOverdueItem.OnShouldBecomeSelected += () => this.HandleItemSelectedByUser(moreThanNDaysOverdueItem);
            dueInNextNDaysItem.OnShouldBecomeSelected       += () => this.HandleItemSelectedByUser(dueInNextNDaysItem);

            // This runs after the handlers are wired, so the base tab works with the deadline rule
            // set from initialisation onward.
            this.SetUsingDeadlineRuleSet(true);
        }

        public override void Clear()
        {
            base.Clear();

            // Only the two N-day items carry rule values, so these are the only ones Clear resets,
            // by refreshing them with null.
            this.moreThanNDaysOverdueItem.Refresh(null);
            this.dueInNextNDaysItem.Refresh(null);
        }

        public override void Show(NotSetRule notSetRule)
        {
            this.TrySelectItem(this.notSetItem);
        }

        public override void Show(BeforeNowRule rule) {
            this.TrySelectItem(this.nowOverdueItem);
        }

        public override void Show(MoreThanNDaysAgoRule rule) {
            // The refresh comes before selection, so the item shows this rule's values once it is
            // selected.
            this.moreThanNDaysOverdueItem.Refresh(rule);
            this.TrySelectItem(this.moreThanNDaysOverdueItem);
        }

        public override void Show(WithinLastNDaysRule rule) {
            // This tab has no item for WithinLastNDaysRule, so null is passed instead of an item.
            this.TrySelectItem(null);
        }

        public override void Show(InNDaysFromNowRule rule) {
            this.dueInNextNDaysItem.Refresh(rule);
            this.TrySelectItem(this.dueInNextNDaysItem);
        }
    }
}
