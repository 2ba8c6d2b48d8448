/*
 * Connects a gallery table header view to a sorting comparer and to counts of multi-selected
 * items. SetView sends the supported property types, the current sorting and the multi-operation
 * state into the view, then subscribes to its two events. A sort toggle from the view updates the
 * comparer, writes the new sorting back to the view and then raises OnSortingToggled. The
 * select-state button click is passed straight on as OnMultiOpSelectionStateClick.
 * SetMultiOperationData may be called before any view is set; the values are kept and shown once a
 * view is attached.
 */
using System;
using cde.multioperations;
using static cde.maingallery.PropTypeFlags;

namespace cde.maingallery
{
	//. Handle interaction between upper buttons on widget.
	//. Multiselect and sorting

	public class TableHeaderPresenter
	{
		public event Action OnMultiOpSelectionStateClick;

		public event Action OnSortingToggled;

		private PropTypeFlags supportedPropTypes;
		private IMainGalleryItemComparer comparer;
		private MultiOperationType multiOperationType;
		private MultiSelectItemCount multiSelectItemCount;
		private MainGalleryTableHeader view;

		public TableHeaderPresenter(
		  PropTypeFlags supportedPropTypes,
		  IMainGalleryItemComparer comparer)
		{
			this.supportedPropTypes = supportedPropTypes;
			this.comparer = comparer;
		}

		public void SetMultiOperationData(MultiOperationType type, MultiSelectItemCount count)
		{
			multiOperationType = type;
			multiSelectItemCount = count;

			if (view != null)
			{
				RefreshMultiOperationView();
			}
		}

		public void SetView(MainGalleryTableHeader view)
		{
			if (this.view != null)
			{
				// Detaches the old view so its events no longer reach this presenter; passing null
				// leaves no view attached.
				Unsubscribe();
			}

			this.view = view;

			if (this.view != null)
			{
				view.RefreshPropertyTypes(supportedPropTypes);
				view.RefreshSortingView(comparer.SortingProp, comparer.IsAscending);
				RefreshMultiOperationView();
				Subscribe();
			}
		}

		private void Subscribe()
		{
			view.OnToggleSortingRequested += View_OnToggleSortingRequested;
			view.OnMultiOpSelectionStateButtonClick += View_OnMultiOpSelectionStateButtonClick;
		}

		private void Unsubscribe()
		{
			view.OnToggleSortingRequested -= View_OnToggleSortingRequested;
			view.OnMultiOpSelectionStateButtonClick -= View_OnMultiOpSelectionStateButtonClick;
		}

		private void View_OnToggleSortingRequested(PropTypeFlags singleFlag)
		{
			// The comparer changes first, so the view and OnSortingToggled listeners both see the
			// new column and direction.
			comparer.ToggleSorting(singleFlag);
			view.RefreshSortingView(comparer.SortingProp, comparer.IsAscending);
			OnSortingToggled?.Invoke();
		}

		private void View_OnMultiOpSelectionStateButtonClick()
		{
			OnMultiOpSelectionStateClick?.Invoke();
		}

		private void RefreshMultiOperationView()
		{
			var selectable = multiSelectItemCount.selectable;
			var interactable = multiSelectItemCount.interactable;
			var selected = multiSelectItemCount.selected;

			var opened = multiOperationType != MultiOperationType.None;
			var isCanRedo = multiOperationType == MultiOperationType.MAO;
			var isAnyInteractable = interactable > 0;

			int stateValue;

			// The first matching branch wins. Examples: 0 selectable items give 6. With 4
			// selectable, 4 selected and 0 interactable, the state is 5 under MAO and 3 otherwise.
			// With 4 selectable, 4 selected and 1 interactable, it is 4 under MAO and 1 otherwise.
			// With 4 selectable and 2 selected, it is 2.
			if (selectable == 0)
			{
				stateValue = 6;
			}
			else if (selectable > 0 && selected == 0)
			{
				stateValue = 0;
			}
			else if (interactable == 0 && selected == selectable)
			{
				stateValue = isCanRedo ? 5 : 3;
			}
			else if (selected == selectable)
			{
				stateValue = isCanRedo ? 4 : 1;
			}
			else
			{
				stateValue = 2;
			}

			view.RefreshMultiOpState(opened, isAnyInteractable, stateValue);
		}
	}
}
