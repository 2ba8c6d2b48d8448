/*
 * Connects a date filter view to the data provider and forwards the view's user actions as
 * presenter events. Init must supply the provider before SetView, which activates the view for
 * RuleType, shows the provider's current rule and subscribes to the view. ClearView removes those
 * subscriptions and releases the view, so it needs a prior SetView.
 */
using System;
using Date.Filter;

namespace issue.filter.date
{
    public abstract class BaseDateFilterPresenter : IDateFilterPresenter
    {
        public event Action<IDateFilterRule> OnUserSelectedRule;
        public event Action OnUserSelectedInvalidRule;
        public event Action OnUserRequestedClear;

        public IssueFilterRuleType RuleType { get; }
        public virtual bool IsAvailable => true;
        public bool IsShown => view != null;
        
        private IDateFilterView view;
        private IDateFilterDataProvider dataProvider;

        
        protected BaseDateFilterPresenter(IssueFilterRuleType ruleType) {
            RuleType = ruleType;
        }

        public void Init(IDateFilterDataProvider dataProvider) {
            this.dataProvider = dataProvider;
        }

        public void Show(IFilterEditViews views) {
            views.ShowDateView(this);
        }

        public void SetView(IDateFilterView view)
        {
            this.view = view;
            view.Activate(RuleType);

            view.Refresh(dataProvider.SelectedRule, true);
            
            view.OnUserSelectedRule += HandleUserSelectedRule;
            view.OnUserSelectedInvalidRule += HandleUserSelectedInvalidRule;
            view.OnClearClicked += HandleClearClicked;
        }

        public void ClearView()
        {
            view.OnUserSelectedRule -= HandleUserSelectedRule;
            view.OnUserSelectedInvalidRule -= HandleUserSelectedInvalidRule;
            view.OnClearClicked -= HandleClearClicked;
            
            view.Release();
            view = null;
        }

        public void RefreshSelection()
        {
            // After the user picks an invalid rule, the next refresh passes false for the
            // selection flag once, and the flag then goes back to true.
            view?.Refresh(dataProvider.SelectedRule, refreshSelectionUIOnNextRefresh);
            refreshSelectionUIOnNextRefresh = true;
        }

        public abstract void LogUsageStat();

        private void HandleUserSelectedRule(IDateFilterRule rule)
        {
            // Usage is logged only when someone listens to OnUserSelectedRule, so a selection with
            // no subscriber is neither forwarded nor counted.
            if (OnUserSelectedRule != null)
            {
                OnUserSelectedRule.Invoke(rule);
                LogUsageStat();
            }
        }

        /// <summary>
        /// Cleared by HandleUserSelectedInvalidRule and restored by RefreshSelection.
        /// </summary>
        bool refreshSelectionUIOnNextRefresh = true;

        private void HandleUserSelectedInvalidRule()
        {
            refreshSelectionUIOnNextRefresh = false;
            OnUserSelectedInvalidRule?.Invoke();
        }

        private void HandleClearClicked()
        {
            OnUserRequestedClear?.Invoke();
        }

    }
}
