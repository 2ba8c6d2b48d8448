/*
 * Connects the Find Items window to its condition list and keeps the window's global controls in
 * step with the list. Every call that adds, replaces or removes conditions goes to the condition
 * list first and then re-reads the property-condition flags from it, so the flags dropdown follows
 * the conditions. The prune-below and elements-only toggles are set only on reset or when a whole
 * search set is loaded. Input is routed to the two dropdowns only while they are open, and the
 * condition list always gets it.
 */
using aux;
using input2;
using System;
using System.Collections.Generic;
using UnityEngine;
using ralveto;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;

namespace FindItems
{
	public struct AddConditionParam
	{
		public GroupPresenter group;
		public Condition condition;

		public AddConditionParam(GroupPresenter group, Condition condition)
		{
			this.group = group;
			this.condition = condition;
		}
	}

	public struct EditConditionParam
	{
		/// <summary>
		/// Holds target object to replace.
		/// </summary>
		public ISingleConditionPresenter presenter;
		public Condition condition;

		public EditConditionParam(ISingleConditionPresenter presenter, Condition condition)
		{
			this.presenter = presenter;
			this.condition = condition;
		}
	}
	
	public class Context : IConsumer
	{
		public FindItemsWindow view;

		/// <summary>
		/// The condition list is read through the view on each access, so the handlers and every
		/// call below follow whatever list the view holds at that moment.
		/// </summary>
		public IAdvancedGestureHandler GestureHandler => conditionList.GestureHandler;
		public IGestureHandler BlockersHandler => conditionList.BlockersHandler;
		private FindItemsConditionList conditionList => view.conditionList;

		public Context(FindItemsWindow view)
		{
			this.view = view;
		}

		public void ResetToDefaultState()
		{
			// The list is cleared before the flags and toggles are reset, so the defaults set next
			// are not overwritten by a refresh from old conditions.
			conditionList.ResetToDefaultState();
			ResetFlagsAndGlobalOptions();
		}

		public void SetLoadingView(bool isLoading)
		{
			view.loadingHolder.SetActive(isLoading);
			if (isLoading)
				view.loadingAnim.Play();
			else
				view.loadingAnim.Stop();
		}


        /// Bad smell !!!
        /// This presenter refresh by view
        public void Refresh(Set searchSet)
		{
			// A null set turns prune-below off, leaves elements-only off (null never equals
			// FirstObject) and passes a null expression to the list.
			view.pruneBelowResultTgl.SetState(searchSet?.IsPruneBelow ?? false);
			view.elementsOnlyTgl.SetState(searchSet?.Resolution == Set.ResolutionEnum.FirstObject);
			conditionList.Refresh(searchSet?.Expression);
			// Runs after the list refresh because the flags are derived from the conditions just
			// loaded.
			RefreshFlagsStateFromList();
		}
		

		public void AddCondition(GroupPresenter targetGroup, Condition condition)
		{
			// A single condition is wrapped in a one-item list so it uses the same add path as
			// batches.
			conditionList.TryAddConditions(targetGroup, new List<Condition>() { condition });
			RefreshFlagsStateFromList();
		}

		public void ReplaceCondition(ISingleConditionPresenter presenter, Condition condition)
		{
			conditionList.ReplaceCondition(presenter, condition);
			RefreshFlagsStateFromList();
		}

		public void AddPropertyConditions(List<AttribValue> attribValues, PropertyCondition.FlagsEnum flags)
		{
			var conditions = HelperV5.Convert(attribValues, flags);
			// Like the other add paths, this one refreshes the flags dropdown from the list.
			conditionList.TryAddConditions(null, conditions);
			RefreshFlagsStateFromList();
		}

		public void RefreshByPropertyConditions(List<AttribValue> attribValues, PropertyCondition.FlagsEnum flags)
		{
			// Reset before adding clears the list; the dropdown then follows the flags of the
			// conditions just added.
			ResetToDefaultState();
			AddPropertyConditions(attribValues, flags);
		}

		public void TryAddTokens(GroupPresenter targetGroup, List<Set.Token> expression)
		{
			conditionList.TryAddTokens(targetGroup, expression);
			RefreshFlagsStateFromList();
		}

		public void AddUnpackedSearchset(GroupPresenter group, Set sSet)
		{
			// A set with two or more tokens is added as its own group so its logic stays together;
			// a set with one or zero tokens goes straight into the target group.
			if (sSet.Expression.Count > 1)
				conditionList.TryAddTokensAsNewGroup(group, sSet.Expression);
			else
				conditionList.TryAddTokens(group, sSet.Expression);

			RefreshFlagsStateFromList();
		}

		public void ReplaceBySearchsetConditions(ISingleConditionPresenter presenter, Set sSet)
		{
			// Exactly one token is swapped in as a plain condition; any other count, zero
			// included, replaces the presenter with a new group built from the tokens.
			if (sSet.Expression.Count == 1)
				conditionList.ReplaceCondition(presenter, sSet.Expression[0].condition);
			else
				conditionList.ReplaceConditionByConditionsAsNewGroup(presenter, sSet.Expression);

			RefreshFlagsStateFromList();
		}

		public void HandlePropertyConditionFlagChanged()
		{
			// The condition itself is already changed; only the dropdown has to catch up.
			RefreshFlagsStateFromList();
		}

		public void RemoveInvalidConditions()
		{
			conditionList.RemoveNotFindAvailableConditions();
			RefreshFlagsStateFromList();
		}


		private void ResetFlagsAndGlobalOptions()
		{
			// Default state: all three flags at ALL, elements-only on and prune-below off.
			view.flagsDropdown.SetState(FlagState.ALL, FlagState.ALL, FlagState.ALL);
			view.elementsOnlyTgl.SetState(true);
			view.pruneBelowResultTgl.SetState(false);
		}


		private void RefreshFlagsStateFromList()
		{
			// Each check looks at the property conditions in the list for one ignore flag; all
			// three results go through GetOppositeOrSome and are passed to the dropdown in the
			// order case, width, diacritics.
			var caseSensitive = conditionList.CheckPropertyConditionFlag(PropertyCondition.FlagsEnum.IgnoreStringValueCase);
			var exactValue = conditionList.CheckPropertyConditionFlag(PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths);
			var onlyAttrName = conditionList.CheckPropertyConditionFlag(PropertyCondition.FlagsEnum.IgnoreStringValueDiacritics);
			view.flagsDropdown.SetState(
				caseSensitive.GetOppositeOrSome(),
				exactValue.GetOppositeOrSome(),
				onlyAttrName.GetOppositeOrSome());
		}


		// -------------------------------------------- Consuming
		public void Consume(IReusableData inputData)
		{
			// A closed dropdown gets no input, so clicks fall through to the condition list.
			if (view.saveAsSetDropdown.IsActive)
				view.saveAsSetDropdown.Consume(inputData);

			if (view.flagsDropdown.IsActive)
				view.flagsDropdown.Consume(inputData);

			conditionList.Consume(inputData);
		}

		public void Fill(Input2Log log)
		{
			// Unlike Consume, Fill reaches all three parts whether or not the dropdowns are open.
			view.saveAsSetDropdown.Fill(log);
			view.flagsDropdown.Fill(log);
			conditionList.Fill(log);
		}
	}
}
