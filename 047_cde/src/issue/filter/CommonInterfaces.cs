/*
 * Ties filter presenters to their edit views: a presenter is shown with an IFilterEditViews host,
 * which shows a list or date view for a filter able to take that view and clear it later. Mode
 * support reports user mode changes through an event.
 */
using System;

namespace issue.filter {
	public interface IFilterModeSupport {
		void RefreshMode ();
		event Action<IssueFilterMode> OnUserChangedFilterMode;
	}

	public interface IFilterViewSupport {
		void ClearView ();
	}

	public interface IFilterListViewSupport : IFilterViewSupport {
		void SetView (IListFilterView view);
	}

	public interface IFilterDateViewSupport : IFilterViewSupport {
		void SetView (IDateFilterView view);
	}

	public interface IFilterEditViews {
		void ShowListView (IFilterListViewSupport filter);
		void ShowDateView (IFilterDateViewSupport filter);
		void ClearCurrentView ();
	}

	public interface IFilterPresenter {
		event Action OnUserRequestedClear;
		IssueFilterRuleType RuleType { get; }
		bool IsShown { get; }
		void Show (IFilterEditViews views);
		void RefreshSelection ();
	}

}
