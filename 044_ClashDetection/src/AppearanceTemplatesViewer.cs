/*
 * Unity view for the appearance templates window: serialized UI references plus the panel
 * interface used by window layout code. Size, drag area, expand and close events, and node-size
 * handling are all forwarded to layoutElement, so it must be assigned before any of them is used.
 * Update raises OnUpdateEvent once per frame for its subscribers.
 */
using AppProfiler;
using System;
using ui;
using ui6;
using ui6.windows;
using ui6.windows.tree;
using ui.screens.SceneAndScheduler;
using UnityEngine;
using UnityEngine.UI;
#nullable enable
public class AppearanceTemplatesViewer : MonoBehaviour, IPanel3D_UI
{
	[SerializeField]
	public Canvas canvas;
	/// <summary>
	/// Declared nullable, unlike most other references here, so users must handle an unassigned
	/// prefab.
	/// </summary>
	[SerializeField]
	public AppearanceSetElement? AppearanceSetElementPrefab;
	[SerializeField]
	public CustomHeightListBuilder5 ListBuilder;
	[SerializeField]
	public SceneAndSchedulerGhost DragGhost;
	[SerializeField]
	public RectTransform DropLineRT;
	[SerializeField]
	public AppProfiler.Dropdown RightClickContextMenu;
	[SerializeField]
	public RectTransform contentRT;
	[SerializeField]
	public SimpleFilterViewImpl5 Filter;
	[SerializeField]
	public Button ClickNowhere;
	[SerializeField]
	public GUIGesturesHandler5 GestureHandler;
	[SerializeField]
	public RightClickArea RightClickArea;
	[SerializeField]
	[Header("Toolbar")]
	public Button ButtonReorder;
	[SerializeField]
	public Button ButtonSetHomeSet;
	[SerializeField]
	public Button ButtonImport;
	[SerializeField]
	public GameObject ButtonImportLayout;
	[SerializeField]
	public DropdownButton ButtonContextMenu;
	[Header("Header")]
	[SerializeField]
	public SelectAllToggle? ButtonMainCheckbox;
	[SerializeField]
	public GameObject? TabletContentHeader;
	[SerializeField]
	public Panel3D_UI_Simple layoutElement;
	/// <summary>
	/// Raised from Unity's per-frame Update while this component is enabled.
	/// </summary>
	public event Action? OnUpdateEvent;
	private void Update()
	{
		OnUpdateEvent?.Invoke();
	}
	public WindowsNode Node { get; set; } = null!;
	public RectTransform RectTransform => layoutElement.rt;
	public RectTransform DragableArea => layoutElement.dragableArea;
	public Vector2 MinimumSize => layoutElement.minimumSize;
	public Vector2 PreferredSize => layoutElement.preferredSize;
	public string DevTitle => "Appearance Templates";
	/// <summary>
	/// Fixed window identifier, assigned once when the object is created.
	/// </summary>
	public WindowId Id { get; } = WindowId.AppearanceTemplate;
	/// <summary>
	/// The add and remove accessors go straight to layoutElement, so handlers are stored there
	/// rather than on this viewer.
	/// </summary>
	public event Action? OnExpand
	{
		add
		{
			layoutElement.OnExpand += value;
		}
		remove
		{
			layoutElement.OnExpand -= value;
		}
	}
	public event Action? OnClose
	{
		add
		{
			layoutElement.OnClose += value;
		}
		remove
		{
			layoutElement.OnClose -= value;
		}
	}
	public void HandleNodeSizeChanged(Vector2 nodeEstimateSize)
	{
		layoutElement.HandleNodeSizeChanged(nodeEstimateSize);
	}
	public void ShowAffectedByDrag(bool willBeCollapsedByDrag)
	{
		layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);
	}
}
