/*
 * Presenter for a rule that refers to a single search set. It keeps the chosen `SetRef` itself, so
 * the rule survives its view being released to the pool and spawned again. An edit click opens the
 * shared `SearchSetsSelectionController` in single-selection mode. The result is stored back into
 * `set`, the view is refreshed, and `GetData` turns the stored set into rule data.
 */
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project.Props5.Search;
using vim;

namespace ClashDetection.IgnoreClashes
{
	public class SameSearchSetRulePresenter : IRulePresenter
	{
		private SameSearchSetRuleElement prefab;
		private SameSearchSetRuleElement view;
		private SetRef set;
		private SearchSetsSelectionController editController;
		private bool isInteractable;
		public event Action OnDeleteRequested;
		public bool IsViewExist => view != null;
		public bool isFiltered { get; set; }
		/// <summary>
		/// Fixed row height for layout; it is not measured from the view.
		/// </summary>
		public float height => 85f;
		/// <summary>
		/// The rule counts as filled only once a set has been chosen.
		/// </summary>
		public bool IsFilled => set != null;

		public SameSearchSetRulePresenter(SameSearchSetRuleElement prefab, SearchSetsSelectionController editController, SetRef set)
		{
			this.editController = editController;
			this.prefab = prefab;
			this.set = set;
		}
		public void Create(Transform parent)
		{
			// `Create` does nothing if a view already exists, so repeated calls do not spawn
			// duplicates.
			if (!IsViewExist)
			{
				view = prefab.Spawn(parent);
				RefreshView();
				SubscribeToEvents();
			}
		}
		public void SetInteractable(bool value)
		{
			// Stored so that a view spawned later by `Create` gets the same state through
			// `RefreshView`.
			isInteractable = value;
			if (view != null) {
				view.SetInteractable(value);
			}
		}
		public IgnoreClashesRuleData GetData()
		{
			// `SearchSets` always holds exactly one element, and it is null when no set is chosen.
			return new IgnoreClashesRuleData()
			{
				Type = eRuleType.SameSet,
				SearchSets = new SetRef[] { set }
			};
		}
		public void Release()
		{
			if (IsViewExist)
			{
				UnsubscribeFromEvents();
				// The view goes back to `ElementsPool` rather than being destroyed. Its handlers
				// are removed first, so a reused instance does not call this presenter.
				ElementsPool.Release(view, false);
				view = null;
			}
		}

		public void SetPosition(float x, float y)
		{
			if (IsViewExist)
			{
				// `y` is an offset downward, while anchored positions grow upward, so it is
				// negated.
				view.SetPosition(x, -y);
			}
		}

		private void SubscribeToEvents()
		{
			if (IsViewExist) {
				view.OnButtonEditClicked += EditButtonClickedHandler;
				view.OnDeleteButtonClicked += DeleteRuleRequestHandler;
			}
		}
		private void UnsubscribeFromEvents()
		{
			if (IsViewExist) {
				view.OnButtonEditClicked -= EditButtonClickedHandler;
				view.OnDeleteButtonClicked -= DeleteRuleRequestHandler;
			}
		}
		private void RefreshView()
		{
			if (view != null)
			{
				var warningCaption = GetWarningString();
				var data = new SearchSetsSelectionComponent.RefreshData()
				{
					SelectedSets = set == null ? string.Empty : HelperV5.GetSearchSetName(set),
					WarningCaption = warningCaption,
				};
				view.Refresh(data);
				view.SetInteractable(isInteractable);
			}
		}
		private string GetWarningString()
		{
			if (set == null)
			{
				// With no set there is nothing to check, so no warning is shown.
				return string.Empty;
			}
			return ModelStateHelper.GetIgnoreClashesSearchSetWarningCaption(new List<SetRef>(1) { set }, false);
		}
		private void EditButtonClickedHandler(RectTransform buttonEditRT)
		{
			Marker.api.SearchSets.GetAllLoaded(out var allSets);
			// Null tells the picker that nothing is preselected. `false` turns off multiple
			// selection, because this rule holds one set.
			var selectedSets = set == null ? null : new List<SetRef>(1) { set };
			editController.OpenEdit(allSets, selectedSets, buttonEditRT, false, EditCallback);
		}
		private void EditCallback(List<MarkerSearchSet> sets)
		{
			// An empty or cancelled selection clears the rule. Otherwise only the first returned
			// set is kept.
			if (sets == null || sets.Count == 0)
			{
				set = null;
			}
			else
			{
				set = Marker.api.SearchSets.GetSetRef(sets[0]);
			}
			RefreshView();
		}
		private void DeleteRuleRequestHandler()
		{
			OnDeleteRequested?.Invoke();
		}
	}
}
