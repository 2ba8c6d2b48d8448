/*
 * Modal popup that edits an ordered list of sheet sorting rules. Open stores the callback,
 * activates the popup and turns the given conditions into rule presenters in sortingRules, which
 * the list builder displays. New ascending rules come from a dropdown of available parameters, a
 * row's remove button drops that row, and dragging a row's handle reorders the list. OK returns
 * the conditions in list order through the callback, cancel returns IsCancel, and both release the
 * rows. While active, the popup is its own gesture handler and claims clicks, wheel and zoom.
 */
using System;
using System.Collections.Generic;
using info;
using input2;
using SelInspector;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using ClashDetection.GroupingPopupComponents;
using aux;
using ui6;

public class SheetSortingPopup : PopupBase, IGestureHandler
{
	public static SheetSortingPopup Instance
	{
		get { return Singleton<SheetSortingPopup>.Instance; }
	}

	[SerializeField]
	GestureSystem gestureSystem;
	[SerializeField]
	SheetSortingPopupView view;
	protected override PopupBaseView baseView
	{
		get { return view; }
	}

	ScrollOnBorder scrollOnBorderComponent;

	/// <summary>
	/// Holds the rule order and is passed to the elements holder in Awake; every change to it is
	/// followed by ListBuilder.SetDirty.
	/// </summary>
	readonly List<SheetSortingRulePresenter> sortingRules = new List<SheetSortingRulePresenter>();

	readonly SheetParameterSinglePickerPresenter dropdownController =
	    new SheetParameterSinglePickerPresenter();

	/// <summary>
	/// Set when DragStart hit a row handle; Drag and FinishDrag do work only while it is true.
	/// </summary>
	bool dragStartHandled;
	/// <summary>
	/// Index of the row being dragged, or -1 when there is none.
	/// </summary>
	int draggedElementIndex;
	/// <summary>
	/// Insertion index worked out during Drag, counted before the dragged row is removed, or -1
	/// when the pointer is over no row.
	/// </summary>
	int onDragHandlerIndex;
	ui6.ElementsHolderCustom<SheetSortingRulePresenter> elementsHolder;
	Action<SortingResult> callback;

	protected override void Awake()
	{
		//capture dialog gestures
		gestureSystem.Refresh(new List<IGestureHandler> { this });

		base.Awake();

		elementsHolder = new ui6.ElementsHolderCustom<SheetSortingRulePresenter>(sortingRules);
		view.ListBuilder.LinkList(elementsHolder);

		// Top padding leaves room for the add-sort button and, in edit mode, for the fallback row
		// as well; nothing in this class clears isEditMode, so the padding is 32 + 32 = 64.
		view.ListBuilder.PaddingTop = SheetSortingPopupView.addSortButtonHeight + (isEditMode ? SheetSortingPopupView.addFallbackSortingHeight : 0);
		scrollOnBorderComponent = new ScrollOnBorder(view.ScrollRect, view.ScrollRect.viewport, 0.1f, false, true, 30f, false, false);

		view.addNewSortButton.OnClick.AddListener(DropdownButtonClickHandler);

		dropdownController.SetView(view.dropdown, view.dropdownItemPrefab);
		dropdownController.OnItemClicked += EditPresenter_OnItemClicked;
		view.dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
	}

	/// <summary>
	/// The list is emptied only when the popup deactivates, so calling Open on a popup that is
	/// already open adds the new rows after the existing ones; RefreshSelection(null) starts with
	/// no parameter selected.
	/// </summary>
	public void Open(List<string> avaliableProperties, List<Gallery2DSortingCondition> currentConditions, Action<SortingResult> callback)
	{
		this.callback = callback;

		SetIsActive(true);
		FillWithSortingData(currentConditions);
		dropdownController.RefreshItems(avaliableProperties);
		dropdownController.RefreshSelection(null);
	}

	void FillWithSortingData(List<Gallery2DSortingCondition> items)
	{
		// A null list opens the popup with no rules.
		if (items != null)
		{
			foreach (var item in items)
			{
				SpawnSortItemAsSortingRule(item);
			}
		}
	}

	protected override void SetIsActive(bool value)
	{
		base.SetIsActive(value);

		gestureSystem.SetActive(value);

		view.ListBuilder.IsActive = value;

		// Deactivation returns each row's view to the pool and empties the list, so the next Open
		// starts from nothing.
		if(!value)
		{
			sortingRules.ForEach(p => p.Release());
			sortingRules.Clear();
		}
	}

	protected override void OnCloseWithOkHandler()
	{
		CloseWithResult(GetResult());
	}

	protected override void OnCloseWithCancelHandler()
	{
		CloseWithResult(new SortingResult { IsCancel = true });
	}

	void CloseWithResult(SortingResult result)
	{
		// The callback is cleared before it runs, so a second close cannot call it again, and a
		// callback that calls Open keeps the new callback it installs.
		var localCallback = callback; callback = null;
		SetIsActive(false);
		if(localCallback != null)
		{
			localCallback(result);
		}
	}

	/// <summary>
	/// Rules are read at close time, so the conditions follow the dragged order and each row's
	/// current ascending flag.
	/// </summary>
	SortingResult GetResult()
	{
		SortingResult result = new SortingResult { IsCancel = false };
		var conditions = new List<Gallery2DSortingCondition>();
		for(int i = 0; i < sortingRules.Count; i++)
		{
			var rule = sortingRules[i].Rule;
			conditions.Add(rule);
		}

		result.Conditions = conditions;

		return result;
	}

	void OnRemovePresenterButtonClickHandler(SheetSortingRulePresenter presenter)
	{
		// The view is released while the presenter still holds it, then the presenter leaves the
		// list.
		presenter.Release();
		sortingRules.Remove(presenter);
		view.ListBuilder.SetDirty();
	}

	void DropdownButtonClickHandler()
	{
		// A click while the dropdown is already open does nothing; otherwise the dropdown opens,
		// placed against the add button with a preference for below it.
		if (view.dropdown.Expanded == false)
		{
			view.dropdown.Expanded = true;
			DropdownOpener.UpdatePositionByRectButtonPreferBottom(view.dropdown.RectTransform, view.addNewSortButton.transform as RectTransform);
		}
	}

	void Dropdown_OnExpandedChanged()
	{
		// The add button shows state 1 while the dropdown is open and state 0 otherwise.
		view.addNewSortButton.SetState(view.dropdown.Expanded ? 1 : 0);
	}

	void EditPresenter_OnItemClicked(string parameter)
	{
		// Picking a parameter closes the dropdown and appends an ascending rule for it; nothing
		// here checks for duplicates, so the same parameter can be added twice.
		view.dropdown.Expanded = false;
		SpawnSortPresenter(new Gallery2DSortingCondition(parameter, true));
	}

	void SpawnSortItemAsSortingRule(Gallery2DSortingCondition item)
	{
		SpawnSortPresenter(item);
	}

	SheetSortingRulePresenter SpawnSortPresenter(Gallery2DSortingCondition rule)
	{
		var presenter = new SheetSortingRulePresenter(rule, view.sortPresenterPrefab);
		// The lambda captures this presenter, so its remove button removes exactly this row
		// wherever it has been dragged.
		presenter.OnButtonRemoveClicked += () => { OnRemovePresenterButtonClickHandler(presenter); } ;
		sortingRules.Add(presenter);
		view.ListBuilder.SetDirty();
		return presenter;
	}

	public override void Consume(IReusableData inputData)
	{
		// The dropdown gets the input first while it is active, and the base handling runs in
		// every case.
		if (dropdownController.IsActive)
		{
			dropdownController.Consume(inputData);
		}

		base.Consume(inputData);
	}

	#region gesture
	/// <summary>
	/// Gates hover and drag-start detection; NonSerialized keeps it at its initial true instead of
	/// a serialized value.
	/// </summary>
	[NonSerialized]
	bool isEditMode = true;

	protected override IGestureHandler GetGestureHandler()
	{
		return this;
	}

	/// <summary>
	/// Returns true when the pointer is over any row's drag handle, which Hover turns into the drag
	/// cursor.
	/// </summary>
	bool HoverHandler(Vector2 mouse)
	{
		if (!isEditMode)
		{
			return false;
		}

		for (int i = 0; i < sortingRules.Count; i++)
		{
			if (sortingRules[i].IsHoverHandled(mouse))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// The first row whose drag area contains the pointer becomes the dragged row, and a ghost
	/// sized to it is shown; if no row matches, both indices stay -1 and false is returned.
	/// </summary>
	bool DragStartHandler(Vector2 mouse)
	{
		if (!isEditMode)
		{
			return false;
		}
		draggedElementIndex = -1;
		onDragHandlerIndex = -1;
		for (int i = 0; i < sortingRules.Count; i++)
		{
			if (sortingRules[i].IsDragStartHandled(mouse))
			{
				draggedElementIndex = i;
				view.DragGhost.SetIsActive(true);
				view.DragGhost.RefreshByRectTransform(sortingRules[i].RectTransform);
				break;
			}
		}
		if (draggedElementIndex != -1)
		{
			// Ends any drag in progress on the scroll rect once a row drag begins.
			view.ScrollRect.OnEndDrag(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
		}

		return draggedElementIndex != -1;
	}

	/// <summary>
	/// Moves the ghost, marks at most one row with a drop line and records the target: for row i
	/// the line goes below and the index is i + 1 when IsMouseYHigher is false, otherwise above
	/// with index i, so row 2 gives 3 or 2.
	/// </summary>
	void DragHandler(Vector2 mouse, Vector2 delta)
	{
		view.DragGhost.Move(delta);
		bool anyHit = false;
		onDragHandlerIndex = -1;
		for (int i = 0; i < sortingRules.Count; i++)
		{
			// The !anyHit test lets only the first matching row claim the drop, and every other
			// row has its line cleared.
			if (sortingRules[i].IsDragHandler(mouse) && !anyHit)
			{
				anyHit = true;
				onDragHandlerIndex = i;
				if (!IsMouseYHigherThanSortY(mouse, sortingRules[i]))
				{
					sortingRules[i].SetDropPosition(SheetSortingRuleView.eDropPosition.Bot);
					onDragHandlerIndex = i + 1;
				}
				else
				{
					sortingRules[i].SetDropPosition(SheetSortingRuleView.eDropPosition.Top);
				}
			}
			else
			{
				sortingRules[i].SetDropPosition(SheetSortingRuleView.eDropPosition.None);
			}
		}
		// Passes the pointer to the border-scroll helper built on the scroll rect's viewport.
		scrollOnBorderComponent.OnMouseHover(mouse);
	}

	void DragFinishHandler()
	{
		// If the last Drag found no row under the pointer, the order is left unchanged.
		if (onDragHandlerIndex > -1)
		{
			SheetSortingRulePresenter draggedPresenter = sortingRules[draggedElementIndex];
			sortingRules.RemoveAt(draggedElementIndex);

			// Removing the dragged row shifts later rows down by one, so a later target is
			// decremented: dragging row 0 below row 2 of three gives 3, then 2, which makes it
			// last.
			if(onDragHandlerIndex > draggedElementIndex)
			{
				onDragHandlerIndex--;
			}

			sortingRules.Insert(onDragHandlerIndex, draggedPresenter);
			view.ListBuilder.SetDirty();
		}

		// Drop lines, indices and the ghost are reset whether or not the order changed.
		for (int i = 0; i < sortingRules.Count; i++)
		{
			sortingRules[i].SetDropPosition(SheetSortingRuleView.eDropPosition.None);
		}
		onDragHandlerIndex = -1;
		draggedElementIndex = -1;
		view.DragGhost.SetIsActive(false);
	}

	bool IsMouseYHigherThanSortY(Vector2 mouse, SheetSortingRulePresenter group)
	{
		return group.IsMouseYHigher(mouse);
	}

	/// <summary>
	/// Mouse down is never blocked, while the other input methods report the input as handled
	/// whenever the popup is active.
	/// </summary>
	public bool BlockMouseDown(Vector2 mouse)
	{
		return false;
	}

	public bool Click(Vector2 mouse)
	{
		return IsActive;
	}

	public bool DoubleClick(Vector2 mouse)
	{
		return IsActive;
	}

	public bool Press(Vector2 mouse)
	{
		return IsActive;
	}

	public bool Hover(Vector2 mouse)
	{
		if (IsActive)
		{
			if (HoverHandler(mouse))
			{
				CursorManager.SetCursor(CursorManager.CURSOR.DRAG);
			}
			else
			{
				CursorManager.SetCursor();
			}
		}

		return IsActive;
	}

	/// <summary>
	/// The stored result limits Drag and FinishDrag to drags that began on a row handle, while the
	/// return value still claims the gesture whenever the popup is active.
	/// </summary>
	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		if (IsActive)
		{
			dragStartHandled = DragStartHandler(mouseFrom);
		}

		return IsActive;
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		if (dragStartHandled)
		{
			DragHandler(mouseFrom, delta);
		}
	}

	public void FinishDrag()
	{
		if(dragStartHandled)
		{
			DragFinishHandler();
		}

		// Cleared after every drag, handled or not, so the next gesture starts fresh.
		dragStartHandled = false;
	}

	public bool Wheel(Vector2 center, float value)
	{
		return IsActive;
	}

	public bool ZoomGesture(Vector2 center, float value)
	{
		return IsActive;
	}
	#endregion

	#region ui info list

	/// <summary>
	/// Dropdown picker over plain parameter names; two items match when their strings are equal,
	/// and the clear-selection and bottom-bar buttons are hidden.
	/// </summary>
	class SheetParameterSinglePickerPresenter : ListInfoSinglePickerPresenter<DropdownItemSimple, string, SheetParameterSelectablePresenter>
	{
		protected override SheetParameterSelectablePresenter CreatePresenterFor(string item)
		{
			return new SheetParameterSelectablePresenter(itemPrefab, item);
		}

		protected override bool IsSameData(string a, string b)
		{
			return a == b;
		}

		protected override void ConfigureView()
		{
			dropdown.SetClearSelectionButtonActive(false);
			dropdown.SetBottomBarButtonsActive(false, false, false);
		}

		protected override string NoMatchesLabel
		{
			get { return UserText.NoMatchesFound; }
		}

		protected override string NoItemsLabel
		{
			get { return UserText.GetLocalizedString("No sheet parameters found"); }
		}
	}

	class SheetParameterSelectablePresenter : ListItemPresenter6<DropdownItemSimple, string>
	{
		/// <summary>
		/// The parameter name is passed as both data arguments and is also used as the caption.
		/// </summary>
		public SheetParameterSelectablePresenter(DropdownItemSimple prefab, string data) : base(prefab, data, data)
		{
		}

		protected override string GetCaption()
		{
			return base.data;
		}

		protected override void RefreshView()
		{
			if (View != null)
			{
				View.Refresh(Caption, IsSelected, IsToggled);
			}
		}
	}
	#endregion

	/// <summary>
	/// Popup outcome; Conditions is set only when IsCancel is false, so it stays null on cancel.
	/// </summary>
	public struct SortingResult
	{
		public bool IsCancel;
		public List<Gallery2DSortingCondition> Conditions;
	}
}
