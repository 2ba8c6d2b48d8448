/*
 * Manages selection, checkbox roll-up and keyboard navigation over a list of root
 * SearchSetPresenter trees. Clicks and up/down arrows go to the current mode, which is
 * multi-select by default; the modes reach the controller's private state through Context.
 * Selecting a node cascades to its descendants, and RefreshSelection rolls leaf states up into
 * folder checkboxes and raises OnSelectionStateChanged with an overall state. Left and right
 * arrows collapse or expand the pivot folder and raise OnMarkListBuilderAsDirtyRequested. Visible
 * order is a depth-first pre-order that skips filtered subtrees and the contents of collapsed
 * folders.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using input2;
using UnityEngine;

namespace SearchSetPickerComponent
{
	public class SelectionController
	{
		/// <summary>
		/// Wraps the controller so the nested mode classes can read and set its private pivot and
		/// call its private methods.
		/// </summary>
		private struct Context
		{
			public SelectionController THIS;

			public Context(SelectionController selection)
			{
				THIS = selection;
			}
		}

		private interface IMode
		{
			void ClickOnPresenter(SearchSetPresenter presenter);
			void ConsumeKeys(IReusableData data);
		}

		public event System.Action<MultistateCheckbox.eCheckboxState> 	OnSelectionStateChanged;
		public event System.Action										OnMarkListBuilderAsDirtyRequested;


		/// <summary>
		/// The caller's list of roots, held by reference, so later changes to it are seen here.
		/// </summary>
		private List<SearchSetPresenter> 		elements;
		/// <summary>
		/// Anchor for shift-range selection and for arrow and left/right key navigation;
		/// ClearSelection resets it to null.
		/// </summary>
		private SearchSetPresenter 				pivot;
		private IMode							currentMode;
		
		private List<TriggerData>				triggers;

		public SelectionController(List<SearchSetPresenter> list)
		{
			this.elements = list;
			EnterToMultiSelectMode();
			InitHotkeys();
		}

		public void ClickOnPresenter(SearchSetPresenter presenter)
		{
			currentMode.ClickOnPresenter(presenter);
		}

		/// <summary>
		/// Indices are positions in visible order. Example: pivot at 2 and target at 5 select rows
		/// 2 to 5. With no pivot, or a hidden one, pivotIndex is -1, so the range starts at the
		/// top. A hidden target changes nothing. Folders in the range cascade to all their
		/// children, including hidden ones.
		/// </summary>
		private void SelectPresentersBetweenPivotAndTarget(SearchSetPresenter target, bool isCtrl)
		{
			int pivotIndex = -1;
			int targetIndex = 0;

			if(pivot != null)
			{
				pivotIndex = GetIndexOfAllVisible(pivot);
			}
			
			targetIndex = GetIndexOfAllVisible(target);

			if(targetIndex > -1)
			{
				var from = Mathf.Min(pivotIndex, targetIndex);
				var to = Mathf.Max(pivotIndex, targetIndex);
				var enumOfAll = GetEnumerationOfAllVisisble();
				// ClearSelection nulls pivot, so it is saved here and restored after the loop.
				var pivotPresenter = pivot;

				if(!isCtrl)
				{
					ClearSelection(false);
				}

				var index = 0;

				foreach (var item in enumOfAll)
				{
					if(index >= from && index <= to)
					{
						// Refresh is deferred so the roll-up and the event happen once, after the
						// loop.
						ToggleIsPresenterSelected(item, false, true);
					}
					index++;
					// Stops once past the range instead of walking the rest of the tree.
					if(index > to)
					{
						break;
					}
				}

				pivot = pivotPresenter;

				RefreshSelection();
			}
		}

		/// <summary>
		/// The first root's state is kept until a later root differs, and then the result becomes
		/// Some and stays Some. Example: All, then None, gives Some. An empty list reports None.
		/// Walking the roots also refreshes every checkbox in the tree.
		/// </summary>
		public void RefreshSelection()
		{
			var isFirstInTree = true;
			var state = MultistateCheckbox.eCheckboxState.None;

			for (int i = 0; i < elements.Count; i++)
			{
				var curState = GetIsSelectedAndRefreshCheckboxState(elements[i]);

				if(isFirstInTree)
				{
					isFirstInTree = false;
					state = curState;
				}
				else
				{
					if(state != MultistateCheckbox.eCheckboxState.Some && state != curState)
					{	
						state = MultistateCheckbox.eCheckboxState.Some;
					}
				}
			}

			OnSelectionStateChanged?.Invoke(state);
		}

		private MultistateCheckbox.eCheckboxState GetIsSelectedAndRefreshCheckboxState(SearchSetPresenter presenter)
		{
			// The test is on children, not IsFolder, so an empty folder is judged by its own
			// IsSelected.
			if(presenter.children.Count == 0)
			{
				presenter.SetCheckboxState(presenter.IsSelected ? MultistateCheckbox.eCheckboxState.All : MultistateCheckbox.eCheckboxState.None);

				return presenter.IsSelected ? MultistateCheckbox.eCheckboxState.All : MultistateCheckbox.eCheckboxState.None;
			}
			else
			{
				var state = MultistateCheckbox.eCheckboxState.None;
				var isFirstInTree = true;
				for (int i = 0; i < presenter.children.Count; i++)
				{
					var curState = GetIsSelectedAndRefreshCheckboxState(presenter.children[i]);

					if(isFirstInTree)
					{
						isFirstInTree = false;
						state = curState;
					}
					else
					{
						if(state != MultistateCheckbox.eCheckboxState.Some && state != curState)
						{
							state = MultistateCheckbox.eCheckboxState.Some;
						}
					}
				}

				presenter.SetCheckboxState(state);
				// A node with children counts as selected only when every descendant leaf is
				// selected.
				presenter.SetIsSelected(state == MultistateCheckbox.eCheckboxState.All);
				return state;
			}
		}

		private bool RefreshIsSelectedState(SearchSetPresenter presenter)
		{
			if(presenter.IsFolder)
			{
				var isSelected = presenter.children.Count > 0 ? true : false;
				foreach (var child in presenter.children)
				{
					isSelected &= RefreshIsSelectedState(child);
				}

				presenter.SetIsSelected(isSelected);
				return isSelected;
			}
			else
			{
				return presenter.IsSelected;
			}
		}

		public void ToggleIsPresenterSelected(SearchSetPresenter presenter, bool refreshSelection)
		{
			// Flips the node to the opposite of its current IsSelected.
			ToggleIsPresenterSelected(presenter, refreshSelection, !presenter.IsSelected);
		}

		/// <summary>
		/// Sets the node and every descendant along with their checkboxes directly. Callers pass
		/// refreshSelection false inside loops so the roll-up runs once afterwards.
		/// </summary>
		public void ToggleIsPresenterSelected(SearchSetPresenter presenter, bool refreshSelection, bool value)
		{
			presenter.SetIsSelected(value);
			presenter.SetCheckboxState(value ? MultistateCheckbox.eCheckboxState.All : MultistateCheckbox.eCheckboxState.None);

			if(presenter.children.Count > 0)
			{
				foreach (var child in presenter.children)
				{
					ToggleIsPresenterSelected(child, false, value);
				}
			}

			if(refreshSelection)
			{
				RefreshSelection();
			}
		}

		public void SetIsFolderExpanded(SearchSetPresenter presenter, bool value)
		{
			if(presenter.IsFolder)
			{
				presenter.SetIsExpanded(value, true);
				// Expanding or collapsing changes the visible rows, so the list must be rebuilt.
				OnMarkListBuilderAsDirtyRequested?.Invoke();
			}
		}

		/// <summary>
		/// Covers hidden and filtered rows too. Callers pass false before making a new selection so
		/// that only one state event is raised.
		/// </summary>
		public void ClearSelection(bool updSelection = true)
		{
			foreach (var item in GetEnumerationOfAll())
			{
				item.SetIsSelected(false);
				item.SetCheckboxState(MultistateCheckbox.eCheckboxState.None);
			}
			if(updSelection)
			{
				RefreshSelection();
			}
			pivot = null;
		}
		
		public int GetIndexOfAll(SearchSetPresenter row)
		{
			var index = 0;
			foreach (var item in GetEnumerationOfAll())
			{
				// Matches by MarkerSearchSet GUID rather than by reference, so each presenter
				// needs a MarkerSearchSet; returns -1 when no row matches.
				if(item.MarkerSearchSet.GUID == row.MarkerSearchSet.GUID)
				{
					return index;
				}
				index++;
			}

			return -1;
		}

		public int GetIndexOfAllVisible(SearchSetPresenter row)
		{
			var index = 0;
			foreach (var item in GetEnumerationOfAllVisisble())
			{
				if(item.MarkerSearchSet.GUID == row.MarkerSearchSet.GUID)
				{
					return index;
				}
				index++;
			}

			return -1;
		}

		public IEnumerable<SearchSetPresenter> GetEnumerationOfAll()
		{
			foreach (var element in this.elements)
			{
				var enumOfSelfAndChildren = GetEnumerationOfSelfAndChilds(element, false);
				foreach (var item in enumOfSelfAndChildren)
				{
					yield return item;
				}
			}
		}

		public IEnumerable<SearchSetPresenter> GetEnumerationOfAllVisisble()
		{
			foreach (var element in this.elements)
			{
				var enumOfSelfAndChildren = GetEnumerationOfSelfAndChilds(element, true);
				foreach (var item in enumOfSelfAndChildren)
				{
					yield return item;
				}
			}
		}

		private IEnumerable<SearchSetPresenter> GetEnumerationOfSelfAndChilds(SearchSetPresenter row, bool onlyVisible)
		{
			// When only visible rows are wanted, a filtered node hides its whole subtree and a
			// collapsed folder yields itself but not its children.
			if(!row.isFiltered || !onlyVisible)
			{
				yield return row;

				if(row.IsExpanded || !onlyVisible)
				{
					foreach (var child in row.children)
					{
						var enumOfSelfAndChildren = GetEnumerationOfSelfAndChilds(child, onlyVisible);
						foreach (var item in enumOfSelfAndChildren)
						{
							yield return item;
						}
					}
				}
			}
		}

		/// <summary>
		/// Each switch creates a new mode; modes hold no selection state, only their arrow-key
		/// consumer.
		/// </summary>
		public void EnterToSingleSelectMode()		=> currentMode = new SingleselectMode(new Context(this));
		public void EnterToMultiSelectMode() 		=> currentMode = new MultiselectMode(new Context(this));
		public void EnterToToggledSingleSelectMode()=> currentMode = new ToggleableSingleSelectMode(new Context(this));

		#region IMPLEMENTATION OF MODES

		#region SINGLE SELECT
		private class SingleselectMode : IMode
		{
			private Context context;
			private UpDownArrowsConsumer verticalArrowsConsumer = new UpDownArrowsConsumer();

			public SingleselectMode(Context context)
			{
				this.context = context;
				verticalArrowsConsumer.HandleArrow += VerticalArrowHandler;
			}

			public void ClickOnPresenter(SearchSetPresenter presenter)
			{
				// Folders ignore clicks in this mode. After the clear, the toggle always selects
				// the clicked row.
				if(!presenter.IsFolder)
				{
					this.context.THIS.ClearSelection(false);
					this.context.THIS.pivot = presenter;
					this.context.THIS.ToggleIsPresenterSelected(presenter, true);
				}
			}

			public void ConsumeKeys(IReusableData data)
			{
				verticalArrowsConsumer.Consume(data);
			}
			
			private void VerticalArrowHandler(bool down, IReusableData data)
			{
				var enumVisible = context.THIS.GetEnumerationOfAllVisisble();
				var pivotPresenter = context.THIS.pivot;

				// Checking if pivot is from visible enumeration!!
				// Can be null after cleanup of all elements in view
				var isTherePivotInEnumeration = enumVisible.Any(s => s == pivotPresenter);

				SearchSetPresenter target = null;

				// Arrow navigation skips folders in this mode.
				System.Func<SearchSetPresenter, bool> cond = s => !s.IsFolder;
				if(pivotPresenter == null || !isTherePivotInEnumeration)
				{
					target = enumVisible.FirstOrDefault(cond);
				}
				else if(down)
				{
					target = GetNextPresenter(enumVisible, pivotPresenter, cond);
				}
				else
				{
					target = GetPreviousPresenter(enumVisible, pivotPresenter, cond);
				}

				// At either end of the list no target is found and the selection is left
				// unchanged.
				if(target != null)
				{
					context.THIS.ClearSelection(false);
					context.THIS.ToggleIsPresenterSelected(target, true, true);
					context.THIS.pivot = target;
				}
			}
		}
		#endregion

		#region MULTI SELECT
		private class MultiselectMode : IMode
		{
			private Context context;
			private UpDownArrowsConsumer verticalArrowsConsumer = new UpDownArrowsConsumer();

			public MultiselectMode(Context context)
			{
				this.context = context;
				verticalArrowsConsumer.HandleArrow += VerticalArrowHandler;
			}

			public void ClickOnPresenter(SearchSetPresenter presenter)
			{
				var isShiftPressed 	= InputHelper.IsAnyShiftPressed;
				var isCtrlPressed	= InputHelper.IsAnyControlPressed;
				
				// Shift selects a range, and with Ctrl held it keeps the existing selection. Ctrl
				// alone flips the clicked row and keeps the others. A plain click replaces the
				// selection.
				if(isShiftPressed)
				{
					this.context.THIS.SelectPresentersBetweenPivotAndTarget(presenter, isCtrlPressed);
				}
				else
				{
					if(!isCtrlPressed)
					{
						this.context.THIS.ClearSelection(false);
					}
					this.context.THIS.pivot = presenter;
					this.context.THIS.ToggleIsPresenterSelected(presenter, true);
				}
			}

			public void ConsumeKeys(IReusableData data)
			{
				verticalArrowsConsumer.Consume(data);
			}
			
			private void VerticalArrowHandler(bool down, IReusableData data)
			{
				var enumVisible = context.THIS.GetEnumerationOfAllVisisble();
				var pivotPresenter = context.THIS.pivot;

				// Checking if pivot is from visible enumeration!!
				// Can be null after cleanup of all elements in view
				var isTherePivotInEnumeration = enumVisible.Any(s => s == pivotPresenter);

				SearchSetPresenter target = null;

				// In this mode folders can be reached with the arrows; selecting one also selects
				// its children.
				System.Func<SearchSetPresenter, bool> cond = s => true;
				if(pivotPresenter == null || !isTherePivotInEnumeration)
				{
					target = enumVisible.FirstOrDefault(cond);
				}
				else if(down)
				{
					target = GetNextPresenter(enumVisible, pivotPresenter, cond);
				}
				else
				{
					target = GetPreviousPresenter(enumVisible, pivotPresenter, cond);
				}

				if(target != null)
				{
					context.THIS.ClearSelection(false);
					context.THIS.ToggleIsPresenterSelected(target, true, true);
					context.THIS.pivot = target;
				}
			}
		}
		#endregion

		#region SINGLE SELECT WITH TOGGLE
		private class ToggleableSingleSelectMode : IMode
		{
			private Context context;
			private UpDownArrowsConsumer verticalArrowsConsumer = new UpDownArrowsConsumer();

			public ToggleableSingleSelectMode(Context context)
			{
				this.context = context;
				verticalArrowsConsumer.HandleArrow += VerticalArrowHandler;
			}

			public void ClickOnPresenter(SearchSetPresenter presenter)
			{
				if(!presenter.IsFolder)
				{
					// Clicking the selected leaf clears everything and raises the state event;
					// clicking another leaf selects it alone; clicking a folder flips its
					// expansion.
					if(presenter.IsSelected)
					{
						this.context.THIS.ClearSelection(true);
					}
					else
					{
						this.context.THIS.ClearSelection(false);
						this.context.THIS.ToggleIsPresenterSelected(presenter, true);
					}
				}
				else
				{
					this.context.THIS.SetIsFolderExpanded(presenter, !presenter.IsExpanded);
				}
				// The pivot is set in every case, so left and right arrows can act on a folder
				// that was just clicked.
				this.context.THIS.pivot = presenter;
			}

			public void ConsumeKeys(IReusableData data)
			{
				verticalArrowsConsumer.Consume(data);
			}
			
			private void VerticalArrowHandler(bool down, IReusableData data)
			{
				var enumVisible = context.THIS.GetEnumerationOfAllVisisble();
				var pivotPresenter = context.THIS.pivot;

				// Checking if pivot is from visible enumeration!!
				// Can be null after cleanup of all elements in view
				var isTherePivotInEnumeration = enumVisible.Any(s => s == pivotPresenter);

				SearchSetPresenter target = null;

				System.Func<SearchSetPresenter, bool> cond = s => !s.IsFolder;
				if(pivotPresenter == null || !isTherePivotInEnumeration)
				{
					target = enumVisible.FirstOrDefault(cond);
				}
				else if(down)
				{
					target = GetNextPresenter(enumVisible, pivotPresenter, cond);
				}
				else
				{
					target = GetPreviousPresenter(enumVisible, pivotPresenter, cond);
				}

				if(target != null)
				{
					context.THIS.ClearSelection(false);
					context.THIS.ToggleIsPresenterSelected(target, true, true);
					context.THIS.pivot = target;
				}
			}
		}
		#endregion
		#endregion
	
		/// <summary>
		/// Left and right arrows collapse or expand the pivot, but only when it is a folder.
		/// </summary>
		private void InitHotkeys()
		{
			triggers = new List<TriggerData>()
			{
				new TriggerData("Close folder", CloseFolderKeyConsumer, KeyCode.LeftArrow),
				new TriggerData("Expand folder", ExpandFolderKeyConsumer, KeyCode.RightArrow),
			};
		}

		public void Consume(IReusableData data)
		{
			// Hotkey triggers run before the mode's up/down handling on the same input data.
			Strategy.Consume(data, triggers);
			currentMode.ConsumeKeys(data);
		}

		private void CloseFolderKeyConsumer()
		{
			if(pivot != null && pivot.IsFolder)
			{
				SetIsFolderExpanded(pivot, false);
			}
		}

		private void ExpandFolderKeyConsumer()
		{
			if(pivot != null && pivot.IsFolder)
			{
				SetIsFolderExpanded(pivot, true);
			}
		}

		/// <summary>
		/// Returns the last row before target that meets the condition, or null when none does.
		/// Example: for [folder A, B, target] with a non-folder condition, it returns B.
		/// </summary>
		private static SearchSetPresenter GetPreviousPresenter(IEnumerable<SearchSetPresenter> enumeration, SearchSetPresenter target, System.Func<SearchSetPresenter, bool> condition)
		{
			SearchSetPresenter previous = null;
			foreach (var item in enumeration)
			{
				if(item == target)
				{
					break;
				}

				if(condition(item))
				{
					previous = item;
				}
			}
			return previous;
		}

		/// <summary>
		/// Returns the first row after target that meets the condition, or null when target is last
		/// or is not found.
		/// </summary>
		private static SearchSetPresenter GetNextPresenter(IEnumerable<SearchSetPresenter> enumeration, SearchSetPresenter target, System.Func<SearchSetPresenter, bool> condition)
		{
			var isTargetAchieved = false;
			foreach (var item in enumeration)
			{
				if(isTargetAchieved && condition(item))
				{
					return item;
				}

				if(item == target)
				{
					isTargetAchieved = true;
				}
			}
			return null;
		}
	}
}
