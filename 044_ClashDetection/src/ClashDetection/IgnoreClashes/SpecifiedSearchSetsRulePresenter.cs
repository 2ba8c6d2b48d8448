/*
 * Presenter for a rule that pairs two search sets, A and B. Both `SetRef` values are kept here so
 * they outlive the pooled view. Each side's edit click opens the shared
 * `SearchSetsSelectionController` in single-selection mode. A local callback then writes the
 * result into `setA` or `setB` and refreshes both sides at once.
 */
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project.Props5.Search;
using vim;

namespace ClashDetection.IgnoreClashes
{
	public class SpecifiedSearchSetsRulePresenter : IRulePresenter
	{
		private SpecifiedSearchSetsRuleElement prefab;
		private SpecifiedSearchSetsRuleElement view;
		private SetRef setA;
		private SetRef setB;
		private SearchSetsSelectionController editController;
		private bool isInteractable;
		public event Action OnDeleteRequested;
		public bool IsViewExist => view != null;
		public bool isFiltered { get; set; }
		/// <summary>
		/// Fixed row height for layout; it is taller than the single-set rule's 85 because there
		/// are two selectors.
		/// </summary>
		public float height => 109f;
		/// <summary>
		/// Filled only when both sides have a set.
		/// </summary>
		public bool IsFilled => setA != null && setB != null;

		public SpecifiedSearchSetsRulePresenter(SpecifiedSearchSetsRuleElement prefab, SearchSetsSelectionController editController, SetRef setA, SetRef setB)
		{
			this.editController = editController;
			this.prefab = prefab;
			this.setA = setA;
			this.setB = setB;
		}
		public void Create(Transform parent)
		{
			if (!IsViewExist)
			{
				view = prefab.Spawn(parent);
				RefreshView();
				SubscribeToEvents();
			}
		}
		public void SetInteractable(bool value)
		{
			isInteractable = value;
			if (view != null) {
				view.SetInteractable(value);
			}
		}
		public IgnoreClashesRuleData GetData()
		{
			return new IgnoreClashesRuleData()
			{
				Type = eRuleType.SpecifiedSets,
				SearchSets = new SetRef[] { setA, setB }
			};
		}
		public void Release()
		{
			if (IsViewExist)
			{
				UnsubscribeFromEvents();
				// Handlers are removed before the view returns to `ElementsPool`, so a reused
				// instance does not call this presenter.
				ElementsPool.Release(view, false);
				view = null;
			}
		}

		public void SetPosition(float x, float y)
		{
			if (IsViewExist)
			{
				// `y` is an offset downward, so it is negated for the anchored position.
				view.SetPosition(x, -y);
			}
		}

		private void SubscribeToEvents()
		{
			if (IsViewExist) {
				view.OnEditAClicked += EditAClickHandler;
				view.OnEditBClicked += EditBClickHandler;
				view.OnDeleteButtonClicked += DeleteRuleRequestHandler;
			}
		}
		private void UnsubscribeFromEvents()
		{
			if (IsViewExist) {
				view.OnEditAClicked -= EditAClickHandler;
				view.OnEditBClicked -= EditBClickHandler;
				view.OnDeleteButtonClicked -= DeleteRuleRequestHandler;
			}
		}

		private void EditAClickHandler(RectTransform buttonEditRT)
		{
			Marker.api.SearchSets.GetAllLoaded(out var allSets);
			var selectedSets = setA == null ? null : new List<SetRef>(1) { setA };
			// This local callback writes only `setA`, so a result for A never touches B.
			void callback(List<MarkerSearchSet> sets)
			{
				// An empty or cancelled selection clears side A. Otherwise only the first set is
				// kept, because selection is single.
				if (sets == null || sets.Count == 0)
				{
					setA = null;
				}
				else
				{
					setA = Marker.api.SearchSets.GetSetRef(sets[0]);
				}
				RefreshView();
			}
			// The controller keeps only the latest callback, so opening B's editor afterwards
			// sends the result to B's callback instead of this one.
			editController.OpenEdit(allSets, selectedSets, buttonEditRT, false, callback);
		}
		private void EditBClickHandler(RectTransform buttonEditRT)
		{
			Marker.api.SearchSets.GetAllLoaded(out var allSets);
			var selectedSets = setB == null ? null : new List<SetRef>(1) { setB };
			// The mirror of A's callback, writing only `setB`.
			void callback(List<MarkerSearchSet> sets)
			{
				if (sets == null || sets.Count == 0)
				{
					setB = null;
				}
				else
				{
					setB = Marker.api.SearchSets.GetSetRef(sets[0]);
				}
				RefreshView();
			}
			editController.OpenEdit(allSets, selectedSets, buttonEditRT, false, callback);
		}
		private void RefreshView()
		{
			// Both sides are always rebuilt together, even when only one changed.
			if (view != null)
			{
				var dataA = new SearchSetsSelectionComponent.RefreshData()
				{
					SelectedSets = setA == null ? string.Empty : HelperV5.GetSearchSetName(setA),
					WarningCaption = GetWarningString(setA),
				};
				var dataB = new SearchSetsSelectionComponent.RefreshData()
				{
					SelectedSets = setB == null ? string.Empty : HelperV5.GetSearchSetName(setB),
					WarningCaption = GetWarningString(setB),
				};
				view.Refresh(dataA, dataB);
				// Interactable state is applied again after every refresh, so it also holds for a
				// newly spawned view.
				view.SetInteractable(isInteractable);
			}
		}
		private string GetWarningString(SetRef set)
		{
			if (set == null)
			{
				// A side with no set gets no warning.
				return string.Empty;
			}
			// Each side is checked alone, as a one-element list.
			return ModelStateHelper.GetIgnoreClashesSearchSetWarningCaption(new List<SetRef>(1) { set }, false);
		}
		private void DeleteRuleRequestHandler()
		{
			OnDeleteRequested?.Invoke();
		}
	}
}
