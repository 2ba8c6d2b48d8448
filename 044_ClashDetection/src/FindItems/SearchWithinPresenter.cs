/*
 * Holds the "search within" scope of a search and the conditions behind it, and drives a
 * SearchWithinPicker view. The scope is Everywhere, a set of search sets or the current scene
 * selection. It is set from a token expression, copied from another presenter, or chosen by the
 * user through the view, and each path rebuilds the condition list, derives the scope, refills the
 * caption and tooltip caches and pushes them to the view. The conditions feed condition builders
 * as one OR chain and report broken search sets as blocker errors. The Clear and Find availability
 * flags are evented, so listeners see each change.
 */
using aux;
using input2;
using System;
using System.Collections.Generic;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using vim;
using static vim.Marker;
using static ralveto.Project.Props5.Search.Set;

namespace FindItems
{
	public class SearchWithinPresenter : IInteractableConsumer, IToggleConsumer, IConsumer, IConditionBuildSource, IConditionBuildBaseSource
	{
		// --------------------------------------------------------------------- Public API
		public SearchWithinPresenter()
		{
			// The caches hold localized text, so they are rebuilt whenever the language changes.
			Localization.LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;
		}

		/// <summary>
		/// Callback fires when the user clicked on pseudo-button in this view.
		/// </summary>
		public event Action OnInteracted;

		/// <summary>
		/// Callback fires when the user requests conditions testing.
		/// </summary>
		public event Action OnTestSelection;


		bool IToggleConsumer.IsActive => view?.IsActive ?? false;
		
		public IGetEventedProperty<bool> IsClearAvailable => isClearAvailable;
		public IGetEventedProperty<bool> IsFindAvailable => isFindAvailable;
		private readonly EventedProperty<bool> isClearAvailable = new EventedProperty<bool>();
		private readonly EventedProperty<bool> isFindAvailable = new EventedProperty<bool>();

		public void Refresh(List<Set.Token> expression)
		{
			// Only Condition tokens are kept; operators and other tokens in the expression are
			// dropped, and the scope is then derived from what remains.
			conditions.Clear();
			if (expression != null)
			{
				foreach (var token in expression)
				{
					if (token.Type == TokenEnum.Condition)
						conditions.Add(token.condition);
				}
			}
			scope = GetScopeByConditions();
			RefreshCachedState();
			RefreshView();
		}

		/// Workaround. At the moment there is the only simple way
		/// to fill this Presenter by copying from other presenter.
		public void Refresh(SearchWithinPresenter other)
		{
			conditions.Clear();
			var otherConditions = other.conditions;
			// The other presenter's conditions are added to this list, and the scope and caches
			// are derived again rather than copied.
			conditions.AddRange(otherConditions);
			scope = GetScopeByConditions();
			RefreshCachedState();
			RefreshView();
		}

		public void Clear()
		{
			conditions.Clear();
			// Sets the same values that RefreshCachedState would derive from an empty list,
			// without building captions.
			scope = SearchWithinScope.Everywhere;
			isClearAvailable.Value = false;
			isFindAvailable.Value = false;
			conditionCaptionCache = null;
			conditionCommentCache = null;
			brokenTooltipCache = null;
			if (view != null)
				RefreshView();
		}


		public bool CheckAnyConditionNotFindAvailable()
		{
			return false;
		}


		/// Bad smell when View sets Broken tooltip !!!
		public void RefreshSearchSetsBrokenStatus()
		{
			// Rebuilds only the tooltip, for when the status of loaded search sets changes while
			// the conditions stay the same.
			brokenTooltipCache = TryGetBrokenTooltipString(scope);
			RefreshView();
		}




		public void SetView(SearchWithinPicker view)
		{
			// The old view is unsubscribed before the swap so its events do not keep calling into
			// this presenter.
			if (this.view != null)
				Unsubscribe(this.view);

			this.view = view;

			if (view != null)
			{
				// The new view is filled before subscribing, so it shows the current scope before
				// any user event arrives.
				RefreshView();
				Subscribe(view);
			}
		}

		// --------------------------------------------------------------------- private
		private void RefreshLocale()
		{
			RefreshCachedState();
			RefreshView();
		}


		private void RefreshCachedState()
		{
			// Fill caches
			bool isConditions = conditions.Count > 0;
			bool isScopeCustomized = scope != SearchWithinScope.Everywhere;

			// Clear is available when the scope is customized or conditions exist; Find needs
			// both. For example, scope Everywhere with no conditions makes both false.
			bool isClear = isScopeCustomized || isConditions;
			isClearAvailable.Value = isClear; 

			bool isFind = isScopeCustomized && isConditions;
			isFindAvailable.Value = isFind;

			GetConditionsCaptions(scope, out conditionCaptionCache, out conditionCommentCache);
			brokenTooltipCache = TryGetBrokenTooltipString(scope);
		}

		private void RefreshView()
		{
			view?.Refresh(scope, conditionCaptionCache, conditionCommentCache, brokenTooltipCache);
		}

		private void Subscribe(SearchWithinPicker view)
		{
			view.OnInteracted += View_OnInteracted;
			view.OnTestSelection += View_OnTestSelection;
			view.OnUserSelectScope += View_OnUserSelectScope;
		}

		private void Unsubscribe(SearchWithinPicker view)
		{
			view.OnInteracted -= View_OnInteracted;
			view.OnTestSelection -= View_OnTestSelection;
			view.OnUserSelectScope -= View_OnUserSelectScope;
		}

		private void View_OnTestSelection()
		{
			// UI handle it
			OnTestSelection?.Invoke();
		}
		
		private void View_OnUserSelectScope(SearchWithinScope scope)
		{
			// Everywhere clears at once; CustomSelection reads the current selection now;
			// SearchSet opens a picker whose result comes back later through
			// HandleUserSelectSearchSet.
			switch (scope)
			{
				case SearchWithinScope.Everywhere:
					Clear();
					break;
				case SearchWithinScope.CustomSelection:
					HandleUserSelectCurrentSelection();
					break;
				case SearchWithinScope.SearchSet:
					SearchSetPicker.Instance.Open(true, true, HandleUserSelectSearchSet, null);
					break;
				default:
					UnityEngine.Debug.LogErrorFormat("Unknown scope selected {0}", scope);
					break;
			}
		}

		private void HandleUserSelectSearchSet(SearchSetPicker.PickerResult result)
		{
			conditions.Clear();
			foreach (var set in result.Sets)
			{
				// Sets that convert to null are skipped; if none convert, the scope falls back to
				// Everywhere.
				var condition = HelperV5.Convert(set);
				if (condition != null)
					conditions.Add(condition);
			}
			scope = conditions.Count > 0 ? SearchWithinScope.SearchSet : SearchWithinScope.Everywhere;
			RefreshCachedState();
			RefreshView();
		}

		private void HandleUserSelectCurrentSelection()
		{
			conditions.Clear();
			var selection = SceneBuilder.Instance?.TreeModel?.GetCurrentSelection();
			// With no tree model or an empty selection, the user is told and the scope falls back
			// to Everywhere.
			if (selection == null || selection.Empty)
			{
				Trace.Information(UserText.CannotAddConditionNoSelection);
				scope = SearchWithinScope.Everywhere;
			}
			else
			{
				// The whole selection goes in as one condition, which the caption code reads as
				// the first item.
				conditions.Add(selection);
				scope = SearchWithinScope.CustomSelection;
			}
			RefreshCachedState();
			RefreshView();
		}

		private void GetConditionsCaptions(SearchWithinScope scope, out string description, out string comment)
		{
			int andXmoreCount = 0;
			// The generic caption remains unless a more specific name is found below.
			description = UserText.CustomSelection;

			if (scope == SearchWithinScope.SearchSet)
			{
				if (conditions.Count > 0)
				{
					// Only the first condition names the caption; the rest are counted. For
					// example, three set conditions give the first set's name and an "and 2 more"
					// comment.
					if (conditions[0] is SetCondition setCondition && setCondition.Ref != null)
					{
						var setRef = setCondition.Ref;
						MarkerSearchSet activeSet = api.SearchSets.GetLoaded(setRef, true);

						description = HelperV5.TryGetSearchSetDisplayName(activeSet, setRef);
						andXmoreCount = conditions.Count - 1;
					}
				}
			}
			else if (scope == SearchWithinScope.CustomSelection)
			{
				if (conditions.Count > 0)
				{
					// A name is shown only for one smart selection holding a SelectionCondition;
					// five selected ids give the first item's name and a count of 4.
					if (conditions[0] is SmartSelectionCondition smartSelection)
					{
						if (smartSelection.Count == 1)
						{
							if (smartSelection.Items[0] is SelectionCondition selectionCondition)
							{
								if (selectionCondition.Count > 0)
								{
									EntityID id = selectionCondition.Items[0];
									string name = SceneBuilder.Instance?.TreeModel?.GetEvvirelName(id, "Unknown");

									if (!string.IsNullOrEmpty(name))
									{
										description = name;
										andXmoreCount = selectionCondition.Count - 1;
									}
								}
							}
						}
					}
				}
			}

			// The comment stays null when nothing extra is counted, so no "and more" text is
			// shown.
			comment = andXmoreCount > 0 ? string.Format(UserText.AndXMoreFormat, andXmoreCount) : null;
		}

		private string TryGetBrokenTooltipString(SearchWithinScope scope)
		{
			string brokenConditionString = null;
			// Only search-set scopes can be broken; other scopes always yield null.
			if (scope == SearchWithinScope.SearchSet)
			{
				List<string> brokenSets = null;
				foreach (var c in conditions)
				{
					if (c is SetCondition setCondition)
					{
						var setRef = setCondition.Ref;
						MarkerSearchSet activeSet = setRef == null ? null : api.SearchSets.GetLoaded(setRef.GUID);
						string statusString;
						if (activeSet == null)
						{
							string description = HelperV5.TryGetSearchSetDisplayName(activeSet, setRef);
							// A missing set cannot report a status, so a "missing" message is
							// built from its display name.
							statusString = string.Format(UserText.GetLocalizedString("Search Set \"{0}\" is missing."), description);
						}
						else
						{
							// it can be broken from inside too
							statusString = HelperV5.searchSetStatusUtil.GetNodeStatusString(activeSet);
						}
						if (!string.IsNullOrEmpty(statusString))
						{
							if (brokenSets == null)
								brokenSets = new List<string>();

							brokenSets.Add(statusString);
						}
					}
				}

				// Messages are joined with newlines; with no non-empty status the result stays
				// null, which means not broken.
				if (brokenSets != null)
					brokenConditionString = ListUtil.FormStringGeneric(brokenSets, "\n");
			}
			return brokenConditionString;
		}

		private SearchWithinScope GetScopeByConditions()
		{
			SearchWithinScope scope;
			// An empty list means Everywhere; all SetConditions means SearchSet; any mix falls
			// under CustomSelection.
			if (conditions.Count == 0)
				scope = SearchWithinScope.Everywhere;
			else if (conditions.TrueForAll(x => x is SetCondition))
				scope = SearchWithinScope.SearchSet;
			else
				scope = SearchWithinScope.CustomSelection;
			return scope;
		}

		/// <see cref="IConditionBuildSource"/>
		public void FillInConditionExpression(IConditionBuilder conditionBuilder)
		{
			// The counter places an OR between neighbours only: three conditions give c1 OR c2 OR
			// c3, with the counter going 2, 1, 0.
			int conditionOrCounter = conditions.Count - 1;
			foreach (var c in conditions)
			{
				conditionBuilder.AddCondition(c);
				if (conditionOrCounter > 0)
				{
					conditionBuilder.AddLogical((LogicalOP.OR, false)); 
					conditionOrCounter--;
				}
			}
		}

		/// <summary>
		/// Appends to the caller's list without clearing it; only sets that are missing or have
		/// status InBrokenPath or BelongBroken are reported.
		/// </summary>
		public void GetBlockerErrors(List<string> errorOutputList)
		{
			foreach(var condition in conditions)
			{
				if (condition is SetCondition setCondition)
				{
					var setRef = setCondition.Ref;
					MarkerSearchSet activeSet = setRef == null ? null : api.SearchSets.GetLoaded(setRef.GUID);

					// A missing set is treated as InBrokenPath, so it always produces an error.
					MarkerSearchSet.SearchSetStatus status = activeSet == null ? MarkerSearchSet.SearchSetStatus.InBrokenPath : activeSet.Status;

					if(status == MarkerSearchSet.SearchSetStatus.InBrokenPath || status == MarkerSearchSet.SearchSetStatus.BelongBroken)
					{
						string statusString;
						if (activeSet == null)
						{
							string description = HelperV5.TryGetSearchSetDisplayName(activeSet, setRef);
							statusString = string.Format(UserText.GetLocalizedString("Search Set \"{0}\" is missing."), description);
						}
						else
						{
							// it can be broken from inside too
							statusString = HelperV5.searchSetStatusUtil.GetNodeStatusString(activeSet);
						}

						errorOutputList.Add(statusString);
					}
				}
			}
		}

		private void View_OnInteracted()
		{
			OnInteracted?.Invoke();
		}

		public void Consume(IReusableData inputData)
		{
			// Input reaches the picker only while it is set and active.
			if (view != null && view.IsActive)
				view.Consume(inputData);
		}


		// ---------------------------------------------------------------- States representation
		private SearchWithinPicker view;
		private SearchWithinScope scope;
		private List<Condition> conditions = new List<Condition>();

		// Refreshed by cached states
		private string conditionCaptionCache, conditionCommentCache, brokenTooltipCache;

		public void Fill(Input2Log log) => view?.Fill(log);
	}
}
