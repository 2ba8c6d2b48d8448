/*
 * Date filter view: activated per rule type, refreshed with a rule, then released; events report
 * clear, valid and invalid picks.
 */
using System;

namespace issue.filter {

	public interface IDateFilterView {
		event Action OnClearClicked;
		event Action<Date.Filter.IDateFilterRule> OnUserSelectedRule;
		event Action OnUserSelectedInvalidRule;
		void Activate (IssueFilterRuleType ruleType);
		void Release ();
		void Refresh (Date.Filter.IDateFilterRule selectedRule, bool refreshSelectionUI = true);
	}
}
