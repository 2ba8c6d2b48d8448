/*
 * Provides the Unity screen that holds the serialized references for stamp management and serves
 * them to each mode through narrow UI interfaces. Explicit interface members forward to the
 * fields, and both toolbar-visibility calls end in one private method. Per-frame work is handed in
 * from outside: Update calls the single registered handler, and LateUpdate raises an event.
 */
using aux;
using input2;
using info;
using System;
using System.Collections.Generic;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.UI;


public class ManageStampsUI : Screen5, IManageStampRegularUI, IManageStampDeleteUI, IManageStampSelectUI, IManageStampExportUI, IManageStampAddDefaultUI
{
	/// <summary>
	/// NOT_SET is the first member, so an unassigned ReturnMode reads as NOT_SET.
	/// </summary>
	public enum ReturnMode
	{
		NOT_SET,
		STAMPS_2D,
		STAMPS_3D,
		SHEETS_ISSUE_TRACKER,
		SCENE_ISSUE_TRACKER
	}

	/// <summary>
	/// The value each mode reports as ListElementsMode; the regular and minimized modes both report
	/// REGULAR.
	/// </summary>
	public enum ViewMode
    {
		REGULAR, DELETE, EXPORT
	}

	[Header("Regular Toolbar")]
	[SerializeField] public GameObject toolbarCommon;
	[SerializeField] public Button backBtn;
	[SerializeField] public Button createNewStampType;
	[SerializeField] public Button createNewCategory;
	[SerializeField] public Button importButton;
	[SerializeField] public ButtonToggle5 exportBtn;
	[SerializeField] public ButtonToggle5 deleteBtn;
	[SerializeField] public StampsImporterBase _importer;

	[Header("ApplyMode Toolbar")]
	[SerializeField] public GameObject toolbarApplyMode;
	[SerializeField] public Button applyMode;
	[SerializeField] public Button cancelMode;


	[Header("Select Panel")]
	[SerializeField] public GameObject selectPanel;
	[SerializeField] public Text selectedText1;

	[SerializeField] public Text selectedText2;

	[Header("Add Default templates Panel")]
	[SerializeField] public AddDefaultStampPanels noStampsPanel;

	[Header("List Builder")]
	[SerializeField] public StampsOnlyListBuilder listBuilder;
	[SerializeField] public StampTypeView stampPrefab;
	[SerializeField] public StampCategoryView categoryPrefab;

	[Header("Drag and drop")]
	[SerializeField] public RectTransform scrollViewport;
	[SerializeField] public DragDemultiplexer dragDemultiplexer;
	[SerializeField] public RectTransform dragablesHolder;
	[SerializeField] public DragableView dragableViewPrefab;

	[Header("Info")]
	[SerializeField] private ManageStampsInfoController6 _infoPanel; public ManageStampsInfoController6 infoPanel => _infoPanel;

	[Space]

	[SerializeField] public DisableRegularIssuesCheckbox disableRegularIssuesCheckbox;

	[Space]

	[SerializeField] public BrokenStampMessage brokenStampMessage;

	/// <summary>
	/// The regular and add-default interfaces both route here, so each of them shows or hides the
	/// same toolbarCommon object.
	/// </summary>
	void IManageStampRegularUI.ToggleCommonToolbarVisible(bool visible)
    {
		InnerToggleCommonToolbarVisible(visible);
    }

	GameObject IManageStampSelectUI.toolbarApplyMode => toolbarApplyMode;
	Button IManageStampSelectUI.applyMode => applyMode;
	Button IManageStampSelectUI.cancelMode => cancelMode;
	GameObject IManageStampSelectUI.selectPanel => selectPanel;
	Text IManageStampSelectUI.selectedText1 => selectedText1;
	Text IManageStampSelectUI.selectedText2 => selectedText2;
	void IManageStampAddDefaultUI.ToggleCommonToolbarVisible(bool visible)
	{
		InnerToggleCommonToolbarVisible(visible);
	}

	AddDefaultStampPanels IManageStampAddDefaultUI.noStampsPanel => noStampsPanel;

	/// <summary>
	/// Holds one handler only; each call to SetFrameUpdateHandler replaces the last, and null stops
	/// the per-frame calls.
	/// </summary>
	Action HandleFrameUpdate;

	protected override void Awake()
    {
        base.Awake();
	}

	/// <summary>
	/// Screen state changes need no work on this screen.
	/// </summary>
	protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
	{
	}

	public event Action OnLateUpdate;

    public void SetFrameUpdateHandler(Action HandleFrameUpdate)
    {
		this.HandleFrameUpdate = HandleFrameUpdate;
    }

	private void InnerToggleCommonToolbarVisible(bool visible)
	{
		toolbarCommon.SetActive(visible);
	}

    private void Update()
    {
		HandleFrameUpdate?.Invoke();
    }

    /// <summary>
    /// Unity calls LateUpdate after every Update of the frame, so subscribers see the state after
    /// this frame's updates.
    /// </summary>
    private void LateUpdate()
    {
		OnLateUpdate?.Invoke();
    }
}
