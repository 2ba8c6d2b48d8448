/*
 * Serialized references used by the sorting popup: the scroll rect and list builder for rule rows,
 * the row prefab, the drag ghost, and the add-rule button with its dropdown and item prefab.
 */
using ClashDetection.GroupingPopupComponents;
using info;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using CustomHeightListBuilder5 = ClashDetection.GroupingPopupComponents.CustomHeightListBuilder5WithEditableOffsets;

public class SheetSortingPopupView : PopupBaseView
{
	/// <summary>
	/// Added together into the list's top padding in SheetSortingPopup.Awake.
	/// </summary>
	public const int addSortButtonHeight = 32;
	public const int addFallbackSortingHeight = 32;

	[Header("sorting rulers")]
	public ScrollRect ScrollRect;
	public CustomHeightListBuilder5 ListBuilder;
#pragma warning disable 169
	public SheetSortingRuleView sortPresenterPrefab;
#pragma warning restore 169

	public DragGhost DragGhost;

	[Header("add sorting dropdown")]
	public MultiStateButton6 addNewSortButton;
	public ListInfoPickerDropdown dropdown;
	public DropdownItemSimple dropdownItemPrefab;
}
