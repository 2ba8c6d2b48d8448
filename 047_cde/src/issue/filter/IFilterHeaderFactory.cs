/*
 * A factory builds a header presenter for a rule type, given an IFilterDataProvider that supplies
 * the selected count. The presenter exposes a caption and click events, and the header view is
 * refreshed with text, count and selection state.
 */
using System;

namespace issue.filter {
	
	public interface IFilterHeaderFactory {
		IFilterHeaderPresenter CreateHeaderPresenter(IssueFilterRuleType ruleType, IFilterDataProvider dataProvider);
	}

	public interface IFilterDataProvider {
		int GetSelectedCount ();
	}

	public interface IFilterHeaderPresenter : ui6.IDrawableCustomHeight, ui6.IDrawable, ui6.IFilterable, ui6.IHasHeight, ui6.ITogglable, ui6.IHasToggleState {
		event Action OnClick;
		event Action OnClearClick;
		IssueFilterRuleType data { get; }
		string Caption { get; }
		void RefreshLocale ();
		void RefreshSelectedCount ();
	}

	public interface IFilterHeaderView : ui6.IViewPrefab {
		event Action OnClearClick;
		event Action OnSelectClick;
		void Refresh (string text, int count, bool selected);
	}

}
