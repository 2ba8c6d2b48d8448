/*
 * Panel content for three search-set lists: sets for both objects, sets for A and sets for B. Each
 * list is driven by its own `SearchSetSelector`, and all three share one
 * `SearchSetsSelectionController`. `Init` must run before `SetIsEditMode`, `Refresh` or
 * `FillData`, because it creates the selectors. `Refresh` copies lists in from `IgnoreClashesData`
 * and `FillData` copies them back out. Height changes of the content are polled every frame and
 * reported through `OnHeightChanged`.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui6;
using static ralveto.Project.Props5.Search;
using vim;
using aux;
using Vector2 = UnityEngine.Vector2;

namespace ClashDetection.IgnoreClashes
{
	public class SearchSetsContent : MonoBehaviour, IDrawableCustomHeight
	{
		[SerializeField]
		private RectTransform contentRT;
		[SerializeField]
		private SearchSetsSelectionComponent bothObjectsSetsView;
		[SerializeField]
		private SearchSetsSelectionComponent objectsASetsView;
		[SerializeField]
		private SearchSetsSelectionComponent objectsBSetsView;
		public event Action OnHeightChanged;
		public bool IsViewExist => true;
		/// <summary>
		/// Filtering is not supported here: the getter always returns false and the setter ignores
		/// its value.
		/// </summary>
		public bool isFiltered { get => false; set {} }
		/// <summary>
		/// Height is read from the live rect, so it follows layout changes in the content.
		/// </summary>
		public float height => contentRT.rect.height;

		private HeightChangeObserver contentHeightObs;
		private SearchSetSelector bothObjectsSets;
		private SearchSetSelector objectsASets;
		private SearchSetSelector objectsBSets;

		private void Awake()
		{
			contentHeightObs = new HeightChangeObserver(contentRT);
			contentHeightObs.OnChanged += () => OnHeightChanged?.Invoke();
		}
		private void Update()
		{
			// Polled once a frame, because the observer only raises `OnChanged` when ticked.
			contentHeightObs.Tick();
		}

		public void Init(SearchSetsSelectionController controller)
		{
			bothObjectsSets = new SearchSetSelector(controller, bothObjectsSetsView);
			objectsASets = new SearchSetSelector(controller, objectsASetsView);
			objectsBSets = new SearchSetSelector(controller, objectsBSetsView);
		}
		public void SetIsEditMode(bool value)
		{
			bothObjectsSets.SetIsEditMode(value);
			objectsASets.SetIsEditMode(value);
			objectsBSets.SetIsEditMode(value);
		}
		public void Refresh(IgnoreClashesData data)
		{
			// Each list is copied because a selector clears and refills its list in place, and
			// that must not change the caller's data.
			bothObjectsSets.Refresh(new List<SetRef>(data.BothObjectsSets));
			objectsASets.Refresh(new List<SetRef>(data.ObjectsASets));
			objectsBSets.Refresh(new List<SetRef>(data.ObjectsBSets));
		}
		public void FillData(IgnoreClashesData data)
		{
			// Copies are written back so that later edits in the UI do not change the data already
			// filled in.
			data.BothObjectsSets = new List<SetRef>(bothObjectsSets.Sets);
			data.ObjectsASets = new List<SetRef>(objectsASets.Sets);
			data.ObjectsBSets = new List<SetRef>(objectsBSets.Sets);
		}
		/// <summary>
		/// The content already lives in the scene, so there is nothing to spawn or release.
		/// </summary>
		public void Create(Transform parent) {}
		public void Release() {}
		public void SetPosition(float x, float y)
		{
			contentRT.anchoredPosition = new Vector2(x, -y);
		}

		/// <summary>
		/// Holds one editable list of sets and keeps its `SearchSetsSelectionComponent` in step
		/// with that list.
		/// </summary>
		public class SearchSetSelector
		{
			public IReadOnlyCollection<SetRef> Sets => sets;

			private List<SetRef> sets;
			private SearchSetsSelectionController controller;
			private SearchSetsSelectionComponent view;
			private bool isEditMode;

			public SearchSetSelector(SearchSetsSelectionController controller, SearchSetsSelectionComponent view)
			{
				this.controller = controller;
				this.view = view;
				// Subscribed for the selector's whole lifetime; nothing unsubscribes it.
				view.OnButtonEditClicked += EditButtonClickHandler;
			}
			public void SetIsEditMode(bool value)
			{
				isEditMode = value;
				view.SetInteractable(value);
			}
			public void Refresh(List<SetRef> sets)
			{
				this.sets = sets;
				RefreshView();
			}

			private void EditButtonClickHandler(RectTransform editButtonRT)
			{
				// Clicks outside edit mode are ignored, in addition to the button being hidden by
				// `SetInteractable(false)`.
				if (!isEditMode)
				{
					return;
				}
				Marker.api.SearchSets.GetAllLoaded(out var allSets);
				// The live `sets` list is passed as the current selection, with multiple selection
				// allowed.
				controller.OpenEdit(allSets, this.sets, editButtonRT, true, SelectionChangedHandler);
			}
			private void SelectionChangedHandler(List<MarkerSearchSet> sets)
			{
				// The list is refilled in place, and any set that `GetSetRef` cannot resolve to a
				// non-null reference is left out.
				this.sets.Clear();
				foreach (var setData in sets)
				{
					var setRef = Marker.api.SearchSets.GetSetRef(setData);
					if (setRef != null)
					{
						this.sets.Add(setRef);
					}
				}
				RefreshView();
			}
			private void RefreshView()
			{
				// An empty or null list shows a null caption. Otherwise the set names are joined
				// by `ListUtil.FormStringGeneric`.
				var selectedSetsText = sets == null || sets.Count == 0 ? null : ListUtil.FormStringGeneric(sets, null, setRef => HelperV5.GetSearchSetName(setRef));
				var warningCaption = GetSearchSetsStatusCaption();
				var data = new SearchSetsSelectionComponent.RefreshData()
				{
					SelectedSets = selectedSetsText,
					WarningCaption = warningCaption,
				};
				view.RefreshView(data);
			}
			private string GetSearchSetsStatusCaption()
			{
				return ModelStateHelper.GetIgnoreClashesSearchSetWarningCaption(sets, false);
			}
		}
	}
}
