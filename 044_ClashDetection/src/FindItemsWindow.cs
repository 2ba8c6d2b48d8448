/*
 * Presents the find-items panel to the window layout system through IPanel3D_UI, forwarding
 * sizing, drag feedback and expand/close events to layoutElement while keeping conditionList in
 * step. Showing or hiding switches the canvas and the condition list together. The other
 * serialized references are only held here for use by other code.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using input2;
using ui6;
using ui6.windows;
using ui6.windows.tree;
using ui5;
using FindItems;

#pragma warning disable CS0618

public class FindItemsWindow : MonoBehaviour, IPanel3D_UI
{
	[SerializeField] public Canvas canvas;
	[SerializeField] public Panel3D_UI_Simple layoutElement;
	[SerializeField] public GameObject loadingHolder;
	[SerializeField] public RawImageAnimation loadingAnim;
	[SerializeField] public FindItemsConditionList conditionList;
	[SerializeField] public FindItemsGlobalFlagsDropdown flagsDropdown;
	[SerializeField] public ToggleButton6 pruneBelowResultTgl;
	[SerializeField] public ToggleButton6 elementsOnlyTgl;
	[SerializeField] public Button findFirstBtn;
	[SerializeField] public Button findNextBtn;
	[SerializeField] public Button findAllBtn;
	[SerializeField] public Button clearBtn;
	[SerializeField] public SaveAsSetDropdown saveAsSetDropdown;
	[SerializeField] public GUIGesturesHandler5 gestureBlocker;

	#region IPanel3D_UI
	public WindowId Id => WindowId.FindItems;
	public RectTransform RectTransform => layoutElement.rt;
	public RectTransform DragableArea => layoutElement.dragableArea;
	public Vector2 MinimumSize => layoutElement.minimumSize;
	public Vector2 PreferredSize => layoutElement.preferredSize;
	public string DevTitle => "Find Items";
	public bool IsVisible => canvas.enabled;
	/// <summary>
	/// Both parts are switched together, but IsVisible reads only canvas.enabled, so the condition
	/// list's state is not reflected there.
	/// </summary>
	public void SetVisible(bool value)
	{
		canvas.enabled = value;
		conditionList.SetActive(value);
	}
	public WindowsNode Node { get; set; }
	public bool IsPrune
	{
		get => pruneBelowResultTgl.IsOn.Value;
	}
	public bool IsElementsOnly
	{
		get => elementsOnlyTgl.IsOn.Value;
	}
	#endregion IPanel3D_UI

	/// <summary>
	/// The layout element handles the new size first; then open dropdowns are collapsed before the
	/// condition list relays itself out for that estimated size.
	/// </summary>
	void IPanel3D_UI.HandleNodeSizeChanged(Vector2 nodeEstimateSize)
	{
		layoutElement.HandleNodeSizeChanged(nodeEstimateSize);
		conditionList.CollapseDropdowns();
		conditionList.RefreshLayout(nodeEstimateSize);
	}

	/// <summary>
	/// Dropdowns are collapsed whenever drag feedback is shown, whether or not the panel will be
	/// collapsed.
	/// </summary>
	void IPanel3D_UI.ShowAffectedByDrag(bool willBeCollapsedByDrag)
	{
		layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);
		conditionList.CollapseDropdowns();
	}

	/// <summary>
	/// Handlers are stored on layoutElement's events, so removing one needs the same delegate
	/// instance that was added.
	/// </summary>
	public event Action OnExpand
	{
		add => layoutElement.OnExpand += value;
		remove => layoutElement.OnExpand -= value;
	}
	public event Action OnClose
	{
		add => layoutElement.OnClose += value;
		remove => layoutElement.OnClose -= value;
	}
}
