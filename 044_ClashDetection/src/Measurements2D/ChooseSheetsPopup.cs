/*
 * Runs a popup in which the user picks target sheets from a folder tree built from each sheet's
 * path, with search filtering, mouse and keyboard selection and a preview of the last selected
 * document. Presenters form the tree under a hidden root. ChooseSheetsListBuilder lays out their
 * rows, and the view's per-frame tick drives both layout and a deferred recount of the selection.
 * Selection changes only set isSelectionDirty. RefreshSelection later counts editable and locked
 * selected sheets, excluding the source sheet, and enables Done. On confirm, the selected sheets
 * are collected, the popup is cleared and closed, and the list goes to the callback given to Open.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using aux;
using ralveto;
using static ralveto.Project;
using input2;


namespace Measurements2D
{
	public class ChooseSheetsPopup : IChooseSheetsPopup, IToggleConsumer, IConsumer
	{
		public static ChooseSheetsPopup Instance => LSingleton<ChooseSheetsPopup>.Instance;

		private ChooseSheetsPopupView view => Singleton<ChooseSheetsPopupView>.Instance;
		private ChooseSheetsSheetPresenter root;

		private ChooseSheetsListBuilder listBuilder;
		/// <summary>
		/// Receives the chosen sheets once the user confirms. It is set anew on each Open.
		/// </summary>
		private Action<List<Sheet>> callback;

		/// <summary>
		/// Set by any selection change and consumed on the next tick by RefreshSelection, so counts
		/// and the Done button lag by at most one frame.
		/// </summary>
		private bool isSelectionDirty;
		private int countSelectedEditableSheets;
		private int countSelectedUneditableSheets;
		/// <summary>
		/// The sheet the popup was opened for. It is never counted or returned, even when selected.
		/// </summary>
		private Sheet sourceSheet;

		private ChooseSheetsSheetPresenter pivot;        //Pivot is target for selection when user use SHIFT or arrows
		private ChooseSheetsSheetPresenter sheetInPreview; //Preview is presenter for preview panel
		private UpDownArrowsConsumer verticalArrowConsumer;

		private List<TriggerData> triggers;

		public bool IsActive => view.Canvas.enabled;


		public ChooseSheetsPopup()
		{
			// CreateFolder runs while listBuilder is still null, which is why it calls SetDirty
			// through ?.
			root = CreateFolder("root");
			listBuilder = new ChooseSheetsListBuilder(root, view.Scroll);

			view.OnTick += TickHandler;
			view.ButtonCancel.onClick.AddListener(() => { Close(); });
			view.ButtonDone.onClick.AddListener(ButtonDoneClickHandler);
			view.SearchField.onValueChanged.AddListener(SearchFieldValueChangedHandler);

			InitHotkeys();
		}

		public void Open(Sheet source, Action<List<Sheet>> callback)
		{
			sourceSheet = source;
			this.callback = callback;

			view.SearchField.text = string.Empty;

			RefreshSelection();
			ShowDocumentInfo(null);
			Refresh();


			SetIsVisible(true);
			view.gameObject.SetActive(false);//Forces Unity to rebuild layout for Scrollview, without this its not properly generated and we getting wrong visible elements range
			view.gameObject.SetActive(true);
		}

		private void Close()
		{
			Clear();
			SetIsVisible(false);
		}

		/// <summary>
		/// Rebuilds the whole tree: existing views are released and every sheet is spawned again in
		/// sorted position.
		/// </summary>
		private void Refresh()
		{
			root.RunActionRecursive(presenter => presenter.Release());
			root.Childs.Clear();

			using var pool = SheetsHelper.GetSheetsPooled(out var sheets);


			foreach (var sheet in sheets)
			{
				SpawnSheet(sheet);
			}
		}

		/// <summary>
		/// Every path element except the last names a folder, found by name or created. At the last
		/// index, the document is matched by UUID, so a sheet is never added twice to the same
		/// folder. Example: path [A, B, X] yields root &gt; A &gt; B &gt; document. An empty path
		/// adds nothing.
		/// </summary>
		private void SpawnSheet(Sheet sheet)
		{
			var parent = root;
			for (int i=0; i < sheet.path.Count;++i)
			{
				//Is folder
				if (i != sheet.path.Count - 1)
				{
					var sub = parent.Childs.Find(s => s.Name == sheet.path[i]);
					if (sub ==  null)
					{
						sub = CreateFolder(sheet.path[i]);
						SetPresenterParent(sub, parent);
					}
					parent = sub;
				}
				//Is document
				else
				{
					var sub = parent.Childs.Find(s => s.UUID  == sheet.UUID);
					if (sub ==  null)
					{
						sub = CreateDocument(sheet);
						SetPresenterParent(sub, parent);
					}
				}
			}

			listBuilder.SetDirty();
		}

		/// <summary>
		/// A folder carries no sheet data. It is wired for expand, row click and checkbox toggle.
		/// </summary>
		private ChooseSheetsSheetPresenter CreateFolder(string name)
		{
			ChooseSheetsSheetPresenter presenter = new ChooseSheetsSheetPresenter(name, isFolder: true, null, view.SheetElementPrefab);

			presenter.OnExpand += () => OnFolderExpandClickHandler(presenter);
			presenter.OnClick += () => OnFolderClickHandler(presenter);
			presenter.OnToggle += () => OnPresenterToggleClickHandler(presenter);

			listBuilder?.SetDirty();
			return presenter;
		}

		private void OnFolderExpandClickHandler(ChooseSheetsSheetPresenter presenter)
		{
			presenter.SetIsExpanded(!presenter.IsExpanded, byUser: true);
			listBuilder.SetDirty();
			ExpandPathToNode(presenter);
		}
		private void OnFolderClickHandler(ChooseSheetsSheetPresenter presenter)
		{
			SelectNode(presenter);
		}

		private ChooseSheetsSheetPresenter CreateDocument(Sheet sheet)
		{
			ChooseSheetsSheetPresenter presenter = new ChooseSheetsSheetPresenter(sheet.GetFullName(), isFolder: false, sheet, view.SheetElementPrefab);

			// Sheets without the right to edit viewports are marked locked. They can be selected,
			// but they count as uneditable and never enable Done alone.
			presenter.SetIsLocked(SheetsHelper.HasActionRights(sheet, SheetsHelper.eSheetActions.EDIT_VIEWPORTS) == false);
			presenter.OnClick += () => OnDocumentClickHandler(presenter);
			presenter.OnToggle += () => OnPresenterToggleClickHandler(presenter);

			listBuilder?.SetDirty();
			return presenter;
		}

		private void SetPresenterParent(ChooseSheetsSheetPresenter presenter, ChooseSheetsSheetPresenter parent)
		{
			if (parent.Childs != null)
			{
				// The children are re-sorted after every insert, so folders stay first and names
				// stay in natural order at all times.
				parent.Childs.Add(presenter);
				presenter.Parent = parent;
				// The root's children get level root+1, and each level deeper indents further.
				presenter.SetHierarchyLevel(parent.HierarchyLevel + 1);
				parent.Childs.Sort(SheetComparer);
			}
		}


		private int SheetComparer(ChooseSheetsSheetPresenter p1, ChooseSheetsSheetPresenter p2)
		{
			if (p1.IsFolder && !p2.IsFolder)
				return -1;
			if (p2.IsFolder && !p1.IsFolder)
				return  1;

			// Both items are folders or both are documents, so they are ordered by name in natural
			// order.
			return NaturalOrderComparer.Instance.Compare(p1.Name, p2.Name);
		}

		private void OnDocumentClickHandler(ChooseSheetsSheetPresenter presenter)
		{
			SelectNode(presenter);
			ExpandPathToNode(presenter);
		}

		/// <summary>
		/// A checkbox toggle flips the whole subtree, leaves the other selections and the pivot as
		/// they are, and then updates the ancestors' aggregate state.
		/// </summary>
		private void OnPresenterToggleClickHandler(ChooseSheetsSheetPresenter presenter)
		{
			ToggleIsSelected(presenter);

			//Show Preview
			if (presenter.SheetData != null && presenter.IsSelected)
			{
				ShowDocumentInfo(presenter);
			}

			//Refresh Parents
			if (presenter.Parent != null)
			{
				RefreshNodeIsSelectedState(presenter.Parent);
			}
		}

		/// <summary>
		/// A plain click makes this row the only selection and the new pivot. Ctrl adds to or
		/// removes from the selection instead of replacing it. Shift selects the range between
		/// pivot and row in visible order and leaves the pivot in place.
		/// </summary>
		private void SelectNode(ChooseSheetsSheetPresenter presenter)
		{
			bool isMultisel = InputHelper.IsAnyControlPressed;
			if (InputHelper.IsAnyShiftPressed)
			{
				//If without control - clear selection only
				if (!isMultisel)
					ClearSelection();
				//If pivot selected
				if (pivot == presenter)
				{
					ToggleIsSelected(presenter, value: true);
				}
				else
				{
					//Select Range
					var enumeration = GetEnumerationOfAllVisibleChilds(root);
					bool isFounded = false;
					bool isFounded2 = false;

					// Selection starts at whichever of the two ends comes first and stops once
					// both have been seen. If the pivot is null or hidden, everything from the
					// clicked row to the end is selected.
					foreach (var item in enumeration)
					{
						if (item == pivot)
							isFounded = true;
						if (item == presenter)
							isFounded2 = true;

						//If we found one of neighbours
						if (isFounded || isFounded2)
						{
							ToggleIsSelected(item, true);
							if (item.Parent != null)
							{
								RefreshNodeIsSelectedState(item.Parent);
							}
						}

						//If we found the second element
						if (isFounded2 && isFounded)
						{
							break;
						}
					}
				}
			}
			else
			{
				//If without control - clear selection only
				if (!isMultisel)
					ClearSelection();

				ToggleIsSelected(presenter);
				if (presenter.Parent != null)
				{
					RefreshNodeIsSelectedState(presenter.Parent);
				}
				//SHIFT pivot
				pivot = presenter;
			}

			//Show Preview
			if (presenter.SheetData != null && presenter.IsSelected)
			{
				ShowDocumentInfo(presenter);
			}
		}

		/// <summary>
		/// Pre-order walk of the rows shown on screen, excluding the root. It skips filtered rows
		/// and enters only expanded folders.
		/// </summary>
		private IEnumerable<ChooseSheetsSheetPresenter> GetEnumerationOfAllVisibleChilds(ChooseSheetsSheetPresenter presenter)
		{
			if (presenter.Childs != null)
			{
				foreach (var child in presenter.Childs)
				{
					if (child.isFiltered)
						continue;

					yield return child;

					if (child.IsFolder && child.IsExpanded)
					{
						foreach (var item in GetEnumerationOfAllVisibleChilds(child))
						{
							yield return item;
						}
					}
				}
			}
		}

		/// <summary>
		/// A parent counts as selected only if it has children and all of them are selected. It
		/// recurses upward only while the state changes, so the walk stops at the first ancestor
		/// that is unchanged.
		/// </summary>
		private void RefreshNodeIsSelectedState(ChooseSheetsSheetPresenter presenter)
		{
			bool prev = presenter.IsSelected;

			//If all childs are selected
			bool result =  presenter.Childs != null && presenter.Childs.Count != 0 && !presenter.Childs.Exists(c => c.IsSelected == false);

			presenter.SetIsSelected(result);

			//Block recursion
			if (prev != result && presenter.Parent != null)
			{
				RefreshNodeIsSelectedState(presenter.Parent);
				isSelectionDirty = true;
			}
		}

		private void ToggleIsSelected(ChooseSheetsSheetPresenter presenter)
		{
			ToggleIsSelected(presenter, !presenter.IsSelected);
		}

		/// <summary>
		/// Applies the value to the presenter and its whole subtree. It does not touch ancestors;
		/// callers refresh those themselves.
		/// </summary>
		private void ToggleIsSelected(ChooseSheetsSheetPresenter presenter, bool value)
		{
			presenter.RunActionRecursive(s => s.SetIsSelected(value));
			isSelectionDirty = true;
		}

		private void ClearSelection()
		{
			root.RunActionRecursive(s => s.SetIsSelected(false));
			isSelectionDirty = true;
		}


		/// <summary>
		/// Expanded with byUser false, so the user's own expand state can be restored once the
		/// search is cleared.
		/// </summary>
		private void ExpandPathToNode(ChooseSheetsSheetPresenter presenter)
		{
			var parent = presenter.Parent;
			while (parent != null)
			{
				parent.SetIsExpanded(value: true, byUser: false);
				parent = parent.Parent;
			}
		}

		private void SearchFieldValueChangedHandler(string value)
		{
			value = value.ToLower();

			// The pre-order walk visits a parent before its children, so a parent filtered out for
			// not matching is made visible again when a matching descendant is reached later.
			// Matching is a lowercase substring test.
			foreach (var presenter in GetEnumerationOfAllChilds(root))
			{
				//If empty - return isexpaned to user state
				if (string.IsNullOrWhiteSpace(value))
				{
					presenter.isFiltered = false;
					presenter.RefreshUserIsExpanded();
				}
				//If match stirng
				else if (presenter.Name.ToLower().Contains(value))
				{
					presenter.isFiltered = false;

					//If match filter - all parents should be visible too
					var parent = presenter.Parent;
					while (parent != null)
					{
						parent.isFiltered = false;
						parent.SetIsExpanded(true, false);
						parent = parent.Parent;
					}

				}
				else
				{
					presenter.isFiltered = true;
				}

			}
			// Filter changes alter row count and heights, so the layout must run again.
			listBuilder.SetDirty();
		}

		private void ButtonDoneClickHandler()
		{
			string messagePrefix;
			// The message mentions locked sheets only if any are selected. The counts come from
			// the last RefreshSelection.
			if (countSelectedUneditableSheets == 0)
			{
				messagePrefix = string.Format(aux.UserText.Measurements_ChooseSheetsPopup_ApplyViewportsToEditableSheets, countSelectedEditableSheets);
			}
			else
			{
				messagePrefix = string.Format(aux.UserText.Measurements_ChooseSheetsPopup_ApplyViewportsToEditableAndUneditableSheets, countSelectedEditableSheets, countSelectedUneditableSheets);
			}

			string messageSuffix = string.Format(aux.UserText.Measurements_ChooseSheetsPopup_ApplyToNSheets, countSelectedEditableSheets);
			aux.SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(messagePrefix, messageSuffix, aux.UserText.Cancel, value =>
			{
				if (value)
				{
					List<Sheet> sheets = new List<Sheet>();
					foreach (var presenter in GetEnumerationOfAllChilds(root))
					{
						// The sheets are collected before Close, because Close releases and
						// empties the tree.
						if (!presenter.IsFolder && presenter.IsSelected && presenter.SheetData != null && presenter.SheetData != sourceSheet)
						{
							sheets.Add(presenter.SheetData);
						}
					}

					Close();
					callback?.Invoke(sheets);
				}
			});
		}

		/// <summary>
		/// Passing null clears the preview. Either way the shown row is remembered, so
		/// RefreshSelection can clear it once that row is deselected.
		/// </summary>
		private void ShowDocumentInfo(ChooseSheetsSheetPresenter doc)
		{
			if (doc == null)
			{
				view.DocumentPreview.Clear();
				view.DocumentNameCaption.text = string.Empty;
				view.DocumentLockedObject.SetActive(false);
			}
			else
			{
				view.DocumentPreview.Refresh(doc.SheetData);
				view.DocumentNameCaption.text = doc.Name;
				view.DocumentLockedObject.SetActive(doc.IsLocked);
			}

			sheetInPreview = doc;
		}


		//DFS
		private IEnumerable<ChooseSheetsSheetPresenter> GetEnumerationOfAllChilds(ChooseSheetsSheetPresenter presenter)
		{
			if (presenter.Childs != null)
			{
				foreach (var child in presenter.Childs)
				{
					yield return child;
					foreach (var item in GetEnumerationOfAllChilds(child))
					{
						yield return item;
					}
				}
			}
		}

		private void TickHandler()
		{
			listBuilder.Tick();
			if (isSelectionDirty)
			{
				RefreshSelection();
			}
		}


		/// <summary>
		/// Counts only documents, skips the source sheet, and enables Done only if at least one
		/// editable sheet is selected.
		/// </summary>
		private void RefreshSelection()
		{
			isSelectionDirty = false;

			var enumeration = GetEnumerationOfAllChilds(root);

			countSelectedEditableSheets = 0;
			countSelectedUneditableSheets = 0;

			foreach (var item in enumeration)
			{
				if (!item.IsFolder && item.IsSelected && item.SheetData != sourceSheet)
				{
					if (item.IsLocked)
					{
						countSelectedUneditableSheets++;
					}
					else
					{
						countSelectedEditableSheets++;
					}
				}
			}


			view.ButtonDone.interactable = countSelectedEditableSheets > 0;


			if (sheetInPreview != null && sheetInPreview.IsSelected == false)
			{
				ShowDocumentInfo(null);
			}
		}

		/// <summary>
		/// Resets the pivot and drops all presenters; Open rebuilds them from the sheet list.
		/// </summary>
		private void Clear()
		{
			pivot = null;
			root.RunActionRecursive(s => s.Release());
			root.Childs.Clear();

			view.DocumentPreview.Clear();
		}

		private void SetIsVisible(bool value)
		{
			view.Canvas.enabled = value;
			view.DocumentPreview.gameObject.SetActive(value);

			// The list builder stops laying out while the popup is hidden.
			listBuilder.IsActive = value;
		}

		#region Hotkeys
		private void InitHotkeys()
		{
			// The Escape binding is generated for the Cancel button, so the key has the same
			// effect as clicking it.
			triggers = new List<TriggerData>()
			{
				new TriggerData("Select All", SelectAllHandler, new HotKeyConfig(KeyCode.A, KeyCode.LeftControl)),
				new TriggerData("RightArrow", RightArrowHandler, KeyCode.RightArrow),
				new TriggerData("LeftArrow", LeftArrowHandler, KeyCode.LeftArrow),
				new TriggerData("Enter", EnterKeyHandler, KeyCode.Return),
				UIHelperShared.Generate(view.ButtonCancel, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)),
			};

			verticalArrowConsumer = new UpDownArrowsConsumer();
			verticalArrowConsumer.HandleArrow += VerticalArrowsHandler;
		}

		/// <summary>
		/// Enter confirms only when Done is clickable.
		/// </summary>
		private void EnterKeyHandler()
		{
			if (view.ButtonDone.interactable)
				ButtonDoneClickHandler();
		}
		
		/// <summary>
		/// Left collapses an expanded folder pivot. Otherwise it moves to the parent, but never to
		/// the hidden root.
		/// </summary>
		private void LeftArrowHandler()
		{
			if (pivot != null)
			{
				//If folder is expanded collapse it first
				if (pivot.IsFolder && pivot.IsExpanded == true)
				{
					pivot.SetIsExpanded(false, true);
					listBuilder.SetDirty();
				}
				//Otherwise go to parent
				else if (pivot.Parent != null && pivot.Parent != root)
				{
					SelectSheet(pivot.Parent);
				}
			}
		}

		private void RightArrowHandler()
		{
			if (pivot != null)
			{
				//Expand Folder
				if (pivot.IsFolder == true)
				{
					pivot.SetIsExpanded(true, true);
					listBuilder.SetDirty();
				}
			}
		}

		private void VerticalArrowsHandler(bool isDown, IReusableData inputData)
		{
			if (root != null && root.Childs != null &&  root.Childs.Count > 0)
			{
				var target = GetNextTargetForVerticalArrows(isDown);

				if (target != null)
				{
					SelectSheet(target);
				}
			}
		}

		/// <summary>
		/// Keyboard selection replaces all selections with this row's subtree and recounts at once
		/// rather than on the next tick. It then scrolls the row into view.
		/// </summary>
		private void SelectSheet(ChooseSheetsSheetPresenter presenter)
		{
			pivot = presenter;

			ClearSelection();
			ToggleIsSelected(presenter, true);
			RefreshSelection();

			if (!presenter.IsFolder && presenter.SheetData != null)
			{
				ShowDocumentInfo(presenter);
			}

			listBuilder.FocusOnElement(presenter);
		}

		/// <summary>
		/// Moves one step along the visible order. Down on the last row stays there. Up on the
		/// first row, or a pivot that is hidden, falls back to the first visible row.
		/// </summary>
		private ChooseSheetsSheetPresenter GetNextTargetForVerticalArrows(bool isDown)
		{
			var enumeration = GetEnumerationOfAllVisibleChilds(root);

			//если пивота нет, выбираем первый
			if (pivot == null)
			{
				foreach (var first in enumeration)
				{
					return first;
				}
			}
			else 
			{
				ChooseSheetsSheetPresenter target = null;
				ChooseSheetsSheetPresenter previous = null;

				using (var itr = enumeration.GetEnumerator())
				{
					while (itr.MoveNext())
					{
						var current = itr.Current;
						if (current == pivot)
						{
							if (isDown == true)
							{
								if (itr.MoveNext())
								{
									target = itr.Current;
								}
								//если мы последний - оставляем
								else
								{
									target = current;
								}
							}
							else
							{
								target = previous;
							}
							break;
						}

						previous = current;
					}
				}

				if (target == null)
				{
					foreach (var first in enumeration)
					{
						return first;
					}
				}

				return target;
			}

			return null;
		}

		private int GetIndexOf(IEnumerable<ChooseSheetsSheetPresenter> enumeration, ChooseSheetsSheetPresenter target)
		{
			int index = 0;
			foreach (var itr in enumeration)
			{
				if (target == itr)
				{
					return index;
				}
				index++;
			}

			return -1;
		}

		private ChooseSheetsSheetPresenter GetElementAtIndex(IEnumerable<ChooseSheetsSheetPresenter> enumeration, int i)
		{
			int index = 0;
			foreach (var itr in enumeration)
			{
				if (index == i)
				{
					return itr;
				}
				index++;
			}

			return null;
		}

		private void SelectAllHandler()
		{
			ToggleIsSelected(root, true);
		}
		#endregion

		/// <summary>
		/// Triggers and vertical arrows are processed first. ConsumeAllData is then called on the
		/// input whatever matched.
		/// </summary>
		public void Consume(IReusableData inputData)
		{
			Strategy.Consume(inputData, triggers);
			verticalArrowConsumer.Consume(inputData);

			inputData.ConsumeAllData();
		}

		/// <summary>
		/// Writes the popup's hotkey bindings into the input log.
		/// </summary>
		public void Fill(Input2Log log)
		{
			log.Add("Choose Sheets Popup");
			UIHelperShared.Fill(log, triggers, true);
			verticalArrowConsumer.Fill(log);
		}
	}
}
