/*
 * Scrollable single-selection list of nearby sheets. Show wraps each SheetFilterWrapper in a
 * presenter and sorts them by orderString. It then rebuilds both the list builder and the
 * selectable-group controller from the same presenters list, so an index means the same row in
 * both. Clicks toggle a row; double-clicks and a keyboard submit toggle it and then raise
 * Submitted. Toggling marks one row, selects it in the group controller and raises Toggled with
 * that row's sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Split.NearbySheetsPopup.Element;
using UnityEngine;
using static ralveto.Project;
using ralveto.Sort;
using ui6;
using ralveto;

namespace Split.NearbySheetsPopup {
	public class NearbySheetsList : MonoBehaviour {
		[SerializeField] private NearbySheetElementView elementViewPrefab;
		[SerializeField] private CustomHeightListBuilder5 customHeightListBuilder5;
		[SerializeField] private Canvas elementsCanvas;
		[SerializeField] private ui7.SingleSelectableGroupController selectableGroupController;
		
		private readonly List<ui7.ISelectableBehaviour> selectables = new List<ui7.ISelectableBehaviour>();
		private readonly List<NearbySheetElementPresenter> presenters = new List<NearbySheetElementPresenter>();
		private readonly NaturalOrderComparer naturalOrderComparer = new NaturalOrderComparer();

		public event Action Submitted; 
		public event Action<Sheet> Toggled;

		private void Awake() {
			selectableGroupController.Submitted += OnSelectedSubmitted;
			selectableGroupController.Selected += OnSelected;
		}

		/// <summary>
		/// A negative index means nothing is selected; otherwise the list scrolls only when the
		/// selected row is out of view.
		/// </summary>
		private void OnSelected(int selectedIndex) {
			if (selectedIndex < 0) {
				return;
			}

			if (!customHeightListBuilder5.IsElemVisible(presenters[selectedIndex])) {
				customHeightListBuilder5.FocusOnElem(presenters[selectedIndex]);
			}
		}
		
		/// <summary>
		/// Only the first submitted index is used.
		/// </summary>
		private void OnSelectedSubmitted(IEnumerable<int> selectableIndices) {
			NearbySheetElementPresenter presenter = presenters[selectableIndices.First()];
			Submit(presenter);
		}
		
		void DoubleClickHandler(NearbySheetElementPresenter presenter) => Submit(presenter);

		void Submit(NearbySheetElementPresenter presenter){
			Toggle(presenter);
			Submitted?.Invoke();
		}
		
		public void Show(List<SheetFilterWrapper> elements) {
			var newPresenters = elements
				.Select(element => new NearbySheetElementPresenter(element, elementViewPrefab, 44f))
				.OrderBy(e => e.data.orderString, naturalOrderComparer)
				.ToList();
			SetPresenters(newPresenters);
		}

		/// <summary>
		/// Public entry for toggling by sheet. If no row holds the sheet, FindPresenter returns -1
		/// and every row is untoggled.
		/// </summary>
		public void Toggle(Sheet sheet) {
			var index = FindPresenter(p => p.data.sheet == sheet);
			InnerToggle(index);
		}

		void Toggle(NearbySheetElementPresenter presenter) {
			var index = FindPresenter(p => p == presenter);
			InnerToggle(index);
		}
		
		void SetPresenters(List<NearbySheetElementPresenter> newPresenters){
			ClearPreviousElements();

			for (int i = 0; i < newPresenters.Count; i++) {
				var presenter = newPresenters[i];
				
				// The index is copied on each pass for the click closure. It stays valid because
				// presenters are appended in the same order, so presenters[i] is this presenter.
				int capturedIndexOfPresenter = i;
				presenter.OnClick += () => InnerToggle(capturedIndexOfPresenter);
				presenter.OnDoubleClick += DoubleClickHandler;
				presenters.Add(presenter);
				selectables.Add(presenter);
			}
			
			// The controller is reset before it receives the new selectables, and the builder is
			// released before the new holder is linked.
			selectableGroupController.Reset();
			selectableGroupController.SetSelectables(selectables);

			customHeightListBuilder5.Release();
			IElementsHolderCustom holder = new ui6.ElementsHolderCustom<ui6.IDrawableCustomHeight>(presenters);
			customHeightListBuilder5.LinkList(holder);
			customHeightListBuilder5.ScrollToTop();

			customHeightListBuilder5.IsActive = true;
			elementsCanvas.enabled = true;
		}
		
		/// <summary>
		/// Old presenters are released before both lists are cleared.
		/// </summary>
		void ClearPreviousElements() {
			foreach (var presenter in presenters) {
				presenter.Release();
			}
			presenters.Clear();
			selectables.Clear();
		}

		void InnerToggle (int index){
			// An out-of-range index, such as -1 from FindPresenter, untoggles every row. It leaves
			// the group selection unchanged and raises no Toggled.
			if (index < 0 || index >= presenters.Count) {
				UnToggleAll();
				return;
			}

			var currentPresenter = presenters[index];
			foreach (var presenter in presenters) {
				presenter.Toggle(presenter == currentPresenter);
			}
			
			selectableGroupController.Select(index);

			Toggled?.Invoke(presenters[index].data.sheet);
		}

		void UnToggleAll() {
			foreach (var presenter in presenters) {
				presenter.Toggle(false);
			}
		}
		
		int FindPresenter(Func<NearbySheetElementPresenter, bool> isTarget) {
			for (int i = 0; i < presenters.Count; i++) {
				var presenter = presenters[i];
				if (isTarget(presenter)) {
					return i;
				}
			}

			return -1;
		}
	}
}
