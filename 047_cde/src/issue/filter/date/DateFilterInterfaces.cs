/*
 * Date filter contracts alongside the list ones: an accessor applies a general or a date rule and
 * resets or clears, a provider exposes the selected rule, and the presenter reports valid and
 * invalid picks.
 */
using System;

namespace issue.filter.date {

	public interface IDateFilterDataAccessor {
		void ApplyRule (IFilteringRule rule);
		void ApplyRule (Date.Filter.IDateFilterRule rule);
		bool Reset ();
		bool Clear ();
	}

	public interface IDateFilterDataProvider : IFilterDataProvider {
		Date.Filter.IDateFilterRule SelectedRule { get; }
	}

	public interface IDateFilterPresenter : IFilterPresenter, IFilterDateViewSupport {
		event Action<Date.Filter.IDateFilterRule> OnUserSelectedRule;
		event Action OnUserSelectedInvalidRule;
		void Init (IDateFilterDataProvider dataProvider);
	}
}
