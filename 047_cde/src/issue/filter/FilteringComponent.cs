/*
 * Connects filter editor presenters to the filtering host. Each Add method subscribes to a
 * presenter's user events and registers the presenter in a list and in a rule-type lookup. These
 * events become host calls that clear a rule, change a list or sheet mode, toggle elements, or set
 * a date rule. ShowFilter uses the lookup to open a rule's editor. RefreshSelection updates only
 * presenters whose rule changed.
 */
using System.Collections.Generic;
using issue.filter.sheet;
using issue.filter.date;

namespace issue.filter
{
	public class FilteringComponent
	{
		private IssueFilteringHost filteringHost;
		private IFilterEditViews filterEditViews;
		private List<IFilterPresenter> filterPresenters;
		private Dictionary<IssueFilterRuleType, IFilterPresenter> presentersByRuleType;

		public FilteringComponent(IssueFilteringHost filteringHost, IFilterEditViews editViews)
		{
			this.filteringHost = filteringHost;
			this.filterEditViews = editViews;

			filterPresenters = new List<IFilterPresenter>();
			presentersByRuleType = new Dictionary<IssueFilterRuleType, IFilterPresenter> ();
		}

		public void AddListFilter<T>(IListFilterPresenter<T> presenter)
		{
			SubscribeToListFilter (presenter);
			AddFilterPresenter (presenter);
		}

		public void AddSheetFilter(ISheetFilterPresenter presenter)
		{
			// The explicit type argument selects the element type under which this sheet presenter
			// is subscribed as a list filter. Its sheet mode event goes to a host setter that
			// takes no rule type.
			SubscribeToListFilter<SheetData> (presenter);
			presenter.OnUserChangedSheetFilterMode += SheetFilter_OnUserChangedSheetFilterMode;
			AddFilterPresenter (presenter); 
		}

		public void AddSheetTagsFilter (ISheetTagsFilterPresenter presenter)
		{
			SubscribeToListFilter<LocalizableData> (presenter);
			presenter.OnUserChangedSheetFilterMode += SheetTagsFilter_OnUserChangedSheetFilterMode;
			AddFilterPresenter (presenter);
		}

		public void AddDateFilter(IDateFilterPresenter presenter)
		{
			presenter.OnUserRequestedClear += () => HandleFilterClearRequested (presenter.RuleType);
			presenter.OnUserSelectedRule += (Date.Filter.IDateFilterRule rule) => HandleDateFilterRuleSelected (presenter.RuleType, rule);
			// An invalid date rule is not stored; instead it clears the whole rule on the host,
			// the same as a clear request.
			presenter.OnUserSelectedInvalidRule += () => HandleDateFilterInvalidRuleSelected (presenter.RuleType);
			AddFilterPresenter (presenter);
		}

		public void ShowFilter (IssueFilterRuleType ruleType)
		{
			if (presentersByRuleType.TryGetValue (ruleType, out IFilterPresenter presenter))
			{
				presenter.Show (filterEditViews);
			}
			else
			{
				// A rule type with no registered presenter empties the current edit view.
				filterEditViews.ClearCurrentView ();
			}
		}

		public bool CheckIsFilterShown (IssueFilterRuleType ruleType)
		{
			return presentersByRuleType.TryGetValue (ruleType, out IFilterPresenter presenter) && presenter.IsShown;
		}

		public void RefreshSelection (IssueFilteringHost.IChangeAccumulator changeAccumulator)
		{
			foreach (var filterPresenter in filterPresenters)
			{
				// A change to one rule refreshes only that rule's presenter; the others keep their
				// displayed selection.
				if (changeAccumulator.HasChange (filterPresenter.RuleType))
				{
					filterPresenter.RefreshSelection ();
				}
			}
		}

		private void AddFilterPresenter (IFilterPresenter presenter)
		{
			filterPresenters.Add (presenter);
			IssueFilterRuleType ruleType = presenter.RuleType;
			// Dictionary.Add throws ArgumentException on a duplicate key, so each rule type may be
			// registered only once.
			this.presentersByRuleType.Add (ruleType, presenter);
		}

		private void SubscribeToListFilter<T>(IListFilterPresenter<T> filter)
		{
			// The lambdas capture the presenter and read RuleType when the event fires, so each
			// event is routed with the rule type of the presenter that raised it.
			filter.OnUserChangedFilterMode += (IssueFilterMode mode) => HandleListFilterModeClicked (filter.RuleType, mode);
			filter.OnUserRequestedClear += () => HandleFilterClearRequested (filter.RuleType);
			filter.OnUserToggledMultipleElements += (IEnumerable<string> elements, bool isToggled) => HandleListFilterMultiToggled (filter.RuleType, elements, isToggled);
			filter.OnUserToggledSingleElement += (string element) => HandleListFilterSingleToggled (filter.RuleType, element);
		}

		private void HandleFilterClearRequested (IssueFilterRuleType ruleType)
		{
			this.filteringHost.ClearFilter (ruleType);
		}

		private void HandleListFilterModeClicked (IssueFilterRuleType ruleType, IssueFilterMode mode)
		{
			this.filteringHost.SetListFilterMode (ruleType, mode);
		}

		private void HandleListFilterSingleToggled (IssueFilterRuleType ruleType, string element)
		{
			this.filteringHost.ToggleListFilterSingleElement(ruleType, element);
		}

		private void HandleListFilterMultiToggled (IssueFilterRuleType ruleType, IEnumerable<string> elements, bool isToggled)
		{
			this.filteringHost.ToggleListFilterMultiElements(ruleType, elements, isToggled);
		}

		private void SheetFilter_OnUserChangedSheetFilterMode(SheetFilterMode mode)
		{
			this.filteringHost.SetSheetFilterMode(mode);
		}

		private void SheetTagsFilter_OnUserChangedSheetFilterMode (SheetFilterMode mode)
		{
			this.filteringHost.SetSheetTagsFilterMode (mode);
		}

		private void HandleDateFilterRuleSelected (IssueFilterRuleType ruleType, Date.Filter.IDateFilterRule rule)
		{
			this.filteringHost.SetFilterByDate (ruleType, rule);
		}

		private void HandleDateFilterInvalidRuleSelected (IssueFilterRuleType ruleType)
		{
			this.filteringHost.ClearFilter (ruleType);
		}
	}
}
