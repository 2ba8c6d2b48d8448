/*
 * Day-count rule view for "in N days from now", with an extra toggle that includes all earlier
 * days. That toggle can be used only while the view is selected, and a click on it flips it and
 * asks for selection.
 */
using Date.Filter;
using UnityEngine;

namespace ui6.Date.Filter
{
    public class InNDaysFromNowRuleView : BaseDaysInputRuleView
    {
        [SerializeField]
        private ToggleButton6 includeNowToggle;

        protected override void Awake()
        {
            base.Awake();

            includeNowToggle.OnClick.AddListener(IncludeNowToggle_OnClick);
            RefreshToggleInteractable();
        }

        public void Refresh(InNDaysFromNowRule rule)
        {
            // A null rule clears the day count and turns the include toggle off.
            base.Refresh((ushort?)rule?.DaysOffset);

            includeNowToggle.SetState(rule != null && rule.IncludeAllDaysBefore);
        }

        public override void Toggle(bool state)
        {
            base.Toggle(state);
            RefreshToggleInteractable();
        }

        /// <summary>
        /// With no day count entered there is no rule; otherwise the rule carries the count and the
        /// toggle state.
        /// </summary>
        public override IDateFilterRule TryGetRule()
        {
            if (this.value.HasValue)
            {
                return new InNDaysFromNowRule(this.value.Value, includeNowToggle.IsOn.Value);
            }
            else
            {
                return null;
            }
        }

        private void IncludeNowToggle_OnClick()
        {
            includeNowToggle.SetState(!includeNowToggle.IsOn.Value);
            DispatchShouldBecomeSelected();
        }

        private void RefreshToggleInteractable()
        {
            includeNowToggle.SetInteractable(IsToggled);
        }
    }
}
