/*
 * Shows a table of the currently selected scene entities, with one row per entity and one column
 * per attribute of the current properties preset. Rows load lazily: SelectionInspectorLoadedData
 * raises add and remove chunk requests as the view scrolls, and each added chunk fetches its
 * attribute values asynchronously before row presenters are spawned into `chunks`. A preset change
 * rebuilds `columns`, using a per-preset column order kept by ColumnsOrderPresetBuilder, and
 * re-fetches every loaded chunk. Refreshes that arrive while the window is hidden are recorded in
 * needReloadPreset and needRefreshDisplayUnits and replayed when SetVisible(true) runs. Buttons,
 * the context menu and hotkeys act on the post-selected subset through HelperV5 strategies, and
 * gesture callbacks drive column resizing and reordering through DragAndDropHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AppProfiler;
using aux;
using input2;
using LitJson;
using settings;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using static ralveto.db.Properties;
using ralveto.db;
using vim;
using static vim.FavoriteAttrib;
using static Statistics;
using System.Text.Json;
using EntityID = ralveto.Project.Props5.EntityID;
using Vector2 = UnityEngine.Vector2;

public class SelectionInspector : BaseWindowPresenter<SelectionInspectorViewer>, IAdvancedGestureHandler {
	#region static and constants
	public const int MAX_MULTISTAMP_COUNT = 256;
	/// <summary>
	/// PlayerPrefs key under which ColumnsWidthDict stores its JSON.
	/// </summary>
	const string SAVE_COLUMNS_WIDTH_KEY = "SelectionInspector_columns_width";
	/// <summary>
	/// Key of the statistics parameter that carries a selected or post-selected count as a string.
	/// </summary>
	const string SELECTED_COUNT_KEY = "selectedCount";

	/// <summary>
	/// Owns which entities of the selection currently have a loaded chunk; its add and remove
	/// requests are handled by the LoadedData_* methods below.
	/// </summary>
	private readonly SelectionInspectorLoadedData loadedEntities;
	

	#region Props
	/// <summary>
	/// Cached result of HasEvvirelNameAsColumn, recomputed in ApplyPreset, so alias-name changes
	/// redraw the headers only when that attribute is shown.
	/// </summary>
	bool hasEvvirelNameAsColumn = false;
	/// <summary>
	/// Set when a preset refresh is requested while the window is hidden; SetVisible(true) runs the
	/// deferred refresh and RefreshCurrentPreset clears it.
	/// </summary>
	bool needReloadPreset = false;
	PropertiesPresetData currentPreset = null;
	/// <summary>
	/// True when the current preset has no attributes, so the default preset's columns are shown in
	/// its place.
	/// </summary>
	bool isPresetOverridedByDefault = false;
	protected readonly ColumnsWidthDict columnWidthDict;
	readonly ColumnsOrderPresetBuilder orderBuilder;
	readonly Properties.DropdownGestureBlocker dropdownGestureBlocker;
	/// <summary>
	/// Reused buffer for the preset dropdown, cleared and refilled each time it opens.
	/// </summary>
	readonly List<DropdownOptions> presetList;

	
	#endregion Props

	#region Events
	public event Action<HelperV5.IPostSelectionCountStrategy> OnCreateIssueRequested;
	public event Action<HelperV5.IPostSelectionCountStrategy> OnCreateStampRequested;
	public event Action ExportToCSVRequested;
	#endregion
	/// <summary>
	/// Yields null when SceneBuilder has no instance; only some callers here guard against that.
	/// </summary>
	public static SceneBuilder.ITreeModel treeModel { get => SceneBuilder.Instance?.TreeModel; }

	public static SelectionInspector Instance => LSingleton<SelectionInspector>.Instance;
	private PropertiesPresetController presetController => PropertiesPresetController.Instance;
	private SelectionInspectorViewer viewer => Singleton<SelectionInspectorViewer>.Instance;
	public bool IsActive => viewer.IsVisible;
	/// <summary>
	/// The window counts as collapsed while its collapsed-content object is active, and IsConsume
	/// then rejects every gesture.
	/// </summary>
	private bool isWindowCollapsed=> view.layoutElement.collapsedContent.activeSelf;

	/// <summary>
	/// True only when something is selected, something is post-selected and the create-issue flags
	/// allow it; gates the stamp buttons and the create entries of the context menu.
	/// </summary>
	private readonly AllTrueProps canCreateIssueOrStamp;

	public event Action<EntityID> OnShowEntityInObjectsTreeRequested;
	#endregion
	/// <summary>
	/// Capacity handed to SelectionInspectorLoadedData.
	/// </summary>
	readonly int maxLoadedDatasAtMoment = 40;
	/// <summary>
	/// Column presenters in display order. Index 0 is bound to the main header column, and the list
	/// is shared with the column builder through LinkColumnsList, so reordering it here changes
	/// what the builder draws.
	/// </summary>
	readonly List<SelInspector.ColumnPresenter> columns = new List<SelInspector.ColumnPresenter>();
	/// <summary>
	/// Loaded row chunks, kept sorted by Index and shared with the main scroll view through
	/// LinkList.
	/// </summary>
	readonly List<SelInspector.DataChunk<SelectionInspectorRowPresenter>> chunks = new List<SelInspector.DataChunk<SelectionInspectorRowPresenter>>();
	readonly List<DropdownOptions> contextMenuOptions = new List<DropdownOptions>();
	readonly PresetEditorController.Connector presetEditorConnector;
	DragAndDropHelper dragAndDropHelper;
	private List<TriggerData> triggers;
	private readonly SelInspector.SelectionComponent selectionComponent;
	private bool needRefreshDisplayUnits = true;
	/// <summary>
	/// The last focused row together with its entity, so a row spawned later for the same entity
	/// can pick up the focused state again.
	/// </summary>
	private PresenterAndEntityWrapper? focusedElement;


	public SelectionInspector() : base(Singleton<SelectionInspectorViewer>.Instance) {
		presetEditorConnector = new PresetEditorController.Connector("Selection Inspector");
		viewer.Event_OnApplicationQuit += OnApplicationQuit;
		viewer.Event_OnApplicationPause += OnApplicationPause;
		viewer.Event_OnLateUpdate += LateUpdate;
		presetList = new List<DropdownOptions>();
		dropdownGestureBlocker = new Properties.DropdownGestureBlocker(
			viewer.selectPresetDropdown,
			viewer.ContextMenuDropdown,
			viewer.contextMenuTransparency
		);
		columnWidthDict = new ColumnsWidthDict();
		// Widths must be loaded before ApplyPreset, which runs in RefreshCurrentPreset, creates
		// column presenters that read them.
		columnWidthDict.Load();
		orderBuilder = new ColumnsOrderPresetBuilder();
		selectionComponent = new SelInspector.SelectionComponent(viewer.UnselectAllBtn);
		selectionComponent.OnScrollToElementRequested += Selection_OnScrollToElementRequested;

		#region LoadedEntities
		loadedEntities = new SelectionInspectorLoadedData(maxLoadedDatasAtMoment, viewer.mainScrollView);
		loadedEntities.OnAddChunkRequsted += LoadedData_OnAddChunkRequestHandler;
		loadedEntities.OnRemoveChunkRequested += LoadedData_OnRemoveChunkRequestHandler;
		SceneBuilder.OnChangedVisualState += TreeModel_VisualStateChangeHandler;
		SceneBuilder.OnChangedAliasEvvirelName += SceneBuilder_OnChangedAliasNameHandler;
		viewer.ColumnBuilder.OnChangeHeaderPosition += MainHeader_ChangeHeadPositionHandler;
		viewer.ColumnBuilder.LinkColumnsList(columns);
		viewer.ContextMenuBtn.BeforeOpening += Viewer_ContextMenuBtnClickHandler;
		viewer.CreateMultipleStampsBtn.onClick.AddListener(HandleCreateMultipleStampsBtnClicked);
		viewer.CreateStampBtn.onClick.AddListener(HandleCreateStampBtnClicked);
		// On tablets the export button is hidden and gets no listener.
		if (RuntimePropertiesShared.IsTablet.Value) {
			viewer.ExportToCSVBtn.gameObject.SetActive(false);
		} else {
			viewer.ExportToCSVBtn.gameObject.SetActive(true);
			viewer.ExportToCSVBtn.onClick.AddListener(HandleExportToCSVBtnClicked);
		}
		#endregion

		presetController.OnCurrentPresetChanged += CurrentPresetUpdatedHandler;
		// While the default preset is shown in place of an empty current preset, a change to the
		// default preset must refresh the columns too.
		presetController.OnChanged += list => {
			if (isPresetOverridedByDefault) {
				if (list.Any(item => item == presetController.DefaultPreset)) {
					CurrentPresetUpdatedHandler();
				}
			}
		};
		presetController.OnPresetSelected += CurrentPresetSwitchedHandler;
		// Called with runInInactive false, so if the window starts hidden this only sets
		// needReloadPreset.
		RefreshCurrentPreset();
		viewer.OnEditPresetClicked += EditPreset_ClickHandler;
		
		viewer.OnClickNowhere += Viewer_ClickNowhereHandler;
		viewer.mainScrollView.LinkList(chunks);
		viewer.selectPresetButton.BeforeOpening += SelectPreset_ClickHanlder;
		LoadedProject.OnProjectWasChanged += LoadedProject_OnProjectWasChanged;
		InitDisplaySettings();

		// SetHandlerAndCall also invokes the handler with the current value, so each button starts
		// in the right interactable state.
		RuntimeProperties.Instance.HasAny3dObjectSelected.SetHandlerAndCall(HandleHasSelectedObjectsChanged);
		var hasSelectedAndPostSelected = new AllTrueProps(
			RuntimeProperties.Instance.HasAny3dObjectSelected,
			RuntimeProperties.Instance.HasAny3dObjectPostSelected
		);
		hasSelectedAndPostSelected.SetHandlerAndCall(HandleHasSelectedAndPostSelectedChanged);
		// Built on the combined selected and post-selected flag, so a single handler sees all
		// three conditions.
		canCreateIssueOrStamp = new AllTrueProps(
			hasSelectedAndPostSelected,
			RuntimeProperties.Instance.CreateIssueInteractableFlags
		);
		canCreateIssueOrStamp.SetHandlerAndCall(HandleCanCreateMultiStamps);
		canCreateIssueOrStamp.SetHandlerAndCall(HandleCanCreateStamp);
		// The label starts at zero items until the first selection change arrives.
		RefreshItemsSelectedText(0, 0);
		// Press and drag start go through the helper, which calls DragStartHandled once a drag
		// really begins and EndDragHandler when it ends.
		dragAndDropHelper = new DragAndDropHelper(DragStartHandled, _ => EndDragHandler());
		InitHotkeys();
	}

	/// <summary>
	/// Scrolls just enough to bring the row at this index into view, where y is the row's top edge.
	/// Example with a row height of 20 and a 200-high viewport: index 15 gives y = 300; with a top
	/// offset of 100, bottomOffset is 299, so y becomes 300 - (200 - 20) = 120 and the row lands on
	/// the last visible line.
	/// </summary>
	private void Selection_OnScrollToElementRequested(int index) {
		float y = index * HelperV5.UIElementHeight;
		float topOffset = viewer.LinkedScrolls.GetContentTopOffset();
		float bottomOffset = viewer.LinkedScrolls.GetContentTopOffset() + ((UnityEngine.UI.ScrollRect)viewer.LinkedScrolls.mainScroll).viewport.rect.height - 1;

		// A row at or above the top edge is scrolled to become the first visible line.
		if (topOffset >= y)
		{
			RestoreScrollPos(y);
			return;
		}

		// A row already inside the viewport leaves the scroll position unchanged.
		if (bottomOffset <= y)
		{
			y -= ((UnityEngine.UI.ScrollRect)viewer.LinkedScrolls.mainScroll).viewport.rect.height - HelperV5.UIElementHeight;
			RestoreScrollPos(y);
		}
	}

	public void RestoreScrollPos(float scrollPos)
	{
		viewer.LinkedScrolls.SetContentTopOffset(scrollPos);
	}

	private void HandleCreateMultipleStampsDropdownClicked() {
		CreateMultipleStamps();
		// The count is read after the stamps are requested, so it reflects the post-selection at
		// that moment.
		Statistics.AddStat(StatActionType.SelectionInspectorMultipleCreateStampFromDropdown, SELECTED_COUNT_KEY, treeModel.CountPostSelected.ToString());
	}
	
	private void HandleCreateMultipleStampsBtnClicked() {
		CreateMultipleStamps();
		Statistics.AddStat(StatActionType.SelectionInspectorCreateMultipleStampClicked, SELECTED_COUNT_KEY, treeModel.CountPostSelected.ToString());
	}

	private void CreateMultipleStamps() {
		// Stamps are built from the post-selection through its data provider.
		MultiStampingHelper.HandleCreateMultipleStampsBtnClicked(new MultiStampingHelper.PostSelectionStampsDataProvider());
	}

	private void HandleCanCreateMultiStamps(bool value) {
		viewer.CreateMultipleStampsBtn.interactable = value;
	}

	private void HandleCanCreateStamp(bool value) {
		viewer.CreateStampBtn.interactable = value;
	}

	private void HandleHasSelectedAndPostSelectedChanged(bool value) {
		viewer.ContextMenuBtn.interactable = value;
	}

	private void HandleHasSelectedObjectsChanged(bool hasSelected) {
		viewer.ExportToCSVBtn.interactable = hasSelected;
	}

	private void OnApplicationQuit() {
		// Only writes when some width changed since the last save.
		columnWidthDict?.Save();
	}

	private void OnApplicationPause(bool pause) {
		// Saves on pause but not on resume, since pause is false on resume.
		if (pause && columnWidthDict != null) {
			columnWidthDict.Save();
		}
	}
	/// <summary>
	/// Runs only while the window is visible: each row presenter ticks first, then the drag helper,
	/// then the loaded-data tracker, which may raise chunk requests.
	/// </summary>
	private void LateUpdate() {
		if (IsActive) {
			foreach (var chunk in chunks) {
				foreach (var item in chunk.Datas) {
					item.Tick();
				}
			}
			dragAndDropHelper.Tick();
			loadedEntities.Tick();
		}
	}
	public override void RefreshCanvasHack() {
		view.layoutElement.RefreshCanvasHack();
	}
	/// <summary>
	/// Both the closed and the visible-but-deactivated states hide the table content.
	/// </summary>
	protected override void EnterClosedState() {
		base.EnterClosedState();
		Close();
	}
	protected override void EnterVisibleDeactivatedState() {
		base.EnterVisibleDeactivatedState();
		Close();
	}
	protected override void EnterVisibleActiveState() {
		base.EnterVisibleActiveState();
		Show();
	}
	void Show() {
		SetVisible(true);
	}
	void Close() {
		SetVisible(false);
	}
	protected override IAdvancedGestureHandler TryGetGestureHandler() {
		return this;
	}

	/// <summary>
	/// Hands back the dropdown blocker of the singleton, so open dropdowns can take gestures first.
	/// </summary>
	public override IGestureHandler TryGetGestureBlockerHandler() {
		return Instance.GetGestureBlocker();
	}
	private void Viewer_ContextMenuBtnClickHandler() {
		RefreshContextMenu();
		Interact();
	}
	/// <summary>
	/// newIndex is a drop slot counted before the moved column is removed, so it shifts down by one
	/// when moving right. Example: in [A,B,C,D,E], dragging B (1) to slot 4 gives newIndex 3;
	/// removing B leaves [A,C,D,E], and inserting at 3 gives [A,C,D,B,E], so B lands before E.
	/// </summary>
	private void MainHeader_ChangeHeadPositionHandler(int oldIndex, int newIndex) {
		SelInspector.ColumnPresenter movedColumn = columns[oldIndex];
		if (newIndex > oldIndex) {
			newIndex--;
		}
		columns.RemoveAt(oldIndex);
		columns.Insert(newIndex, movedColumn);
		bool canManageCurrentPreset = presetController.CanManageCurrentPreset;
		// If the user cannot edit the current preset and the default preset is shown, the new
		// order is recorded against the default preset instead.
		var orderPreset = isPresetOverridedByDefault && !canManageCurrentPreset ? presetController.DefaultPreset : currentPreset;
		orderBuilder.ApplyColumnsOrderPreset(orderPreset, columns, canManageCurrentPreset);
		if (!canManageCurrentPreset) {
			// A preset that cannot be edited is re-applied, and ApplyPreset then takes the order
			// just remembered in orderBuilder.
			RefreshCurrentPreset(false);
		}
		viewer.ColumnBuilder.RedrawColumns();
		// Each loaded row reorders its cells to match the new column list.
		foreach (var chunk in chunks) {
			foreach (var presenter in chunk.Datas) {
				presenter.PropsOrderChangedHandler();
			}
		}
	}
	private void Viewer_ClickNowhereHandler() {
		selectionComponent.ClearSelection();
		Interact();
	}
	/// <summary>
	/// Opening another project resets the selection, the remembered column orders, the preset and
	/// the count label; closing the project (to is null) drops all loaded rows instead. The pivot
	/// is refreshed in both cases.
	/// </summary>
	private void LoadedProject_OnProjectWasChanged(ralveto.Project from, ralveto.Project to) {
		if (to != null) {
			selectionComponent.ClearSelection();
			orderBuilder.Clear();
			RefreshCurrentPreset(true);
			RefreshItemsSelectedText(0, 0);
		} else {
			ClearChunks();
			loadedEntities.ClearChunks();
		}
		selectionComponent.RefreshPivot();
	}

	private void FocusOnElement(SelectionInspectorRowPresenter row) {
		if(row != null) {
			FocusOnEntity(row.GetEntity(), row);
		}
	}

	/// <summary>
	/// Clears the flag on the previously focused row first. row may be null, for example from Enter
	/// when that row's chunk isn't loaded, and the entity is still focused in the scene and tree.
	/// </summary>
	private void FocusOnEntity(EntityID entity, SelectionInspectorRowPresenter row) {
		if (focusedElement != null) {
			focusedElement.Value.Presenter?.SetIsFocused(false);
		}

		HelperV5.FocusOnElement(entity);
		focusedElement = new PresenterAndEntityWrapper(row, entity);
		row?.SetIsFocused(true);
		OnShowEntityInObjectsTreeRequested?.Invoke(entity);
		Statistics.AddStat(StatActionType.SelectionInspectorShowEntityInObjectTreeClicked);
	}

	/// <summary>
	/// Compares entities only, so it also holds for a row that was released and spawned again.
	/// </summary>
	private bool IsEntityFocused(EntityID entity) {
		if (focusedElement == null) {
			return false;
		}

		return entity.Equals(focusedElement.Value.Entity);
	}
	/// <summary>
	/// Gathers all post-selected entities and hands them to the switchback helper; nothing happens
	/// without a tree model.
	/// </summary>
	private void SwitchbackForPostSelected() {
		List<EntityID> postSelections = new List<EntityID>();
		if (treeModel != null) {
			treeModel.GetAllPostSelected(postSelections);
			SwitchbackHelper.SwitchbackCurrentViewOrMessage(postSelections, StatActionType.SelectionInspectorSwitchbackClicked, true);
		}
	}
	/// <summary>
	/// Rebuilt on every opening so the enabled state of the create entries matches
	/// canCreateIssueOrStamp at that moment. The QR and switchback entries depend on platform and
	/// availability, and the visual operation entries are appended by AppearanceProfilerFilterData.
	/// </summary>
	private void RefreshContextMenu() {
		contextMenuOptions.Clear();
		contextMenuOptions.Add(new DropdownOptions(UserText.SelectionInspector_RemoveFromSelection, null, null, () => CM_RemoveFromSelection(), 0, true, "", "", DropdownOptions.StyleEnum.Normal));
		contextMenuOptions.Add(new DropdownOptions(UserText.SelectionInspector_CreateStamp, null, null, () => HandleCreateStampDropdownClicked(), 0, canCreateIssueOrStamp.Value, "", "", DropdownOptions.StyleEnum.Normal));
		contextMenuOptions.Add(new DropdownOptions(UserText.SelectionInspector_CreateMultipeStamp, null, null, () => HandleCreateMultipleStampsDropdownClicked(), 0, canCreateIssueOrStamp.Value, "", "", DropdownOptions.StyleEnum.Normal));
		contextMenuOptions.Add(new DropdownOptions(UserText.SelectionInspector_CreateIssue, null, null, () => HandleCreateIssueBtnClicked(), 0, canCreateIssueOrStamp.Value, "", "", DropdownOptions.StyleEnum.Normal));
		if (QR.QrCodesHelper.IsQrCodesAvailable) {
			contextMenuOptions.Add(new DropdownOptions(UserText.IssueTracker_Toolbar_GenerateQrCodes, null, null, () => ContextMenu_GenerateObjectQr(), 0, true, "", "", DropdownOptions.StyleEnum.Normal));
		}
		if (RuntimePropertiesShared.IsPcStandalone.Value) {
			contextMenuOptions.Add(new DropdownOptions(SwitchbackHelper.GetSwitchbackCaption(), null, null, () => SwitchbackForPostSelected(), 0, true, "", "", DropdownOptions.StyleEnum.Normal));
		}
		aux.LSingleton<AppearanceProfilerFilterData>.Instance.BuildVisualOptionsList(
			contextMenuOptions, CM_ApplyVisualOperation, 1, false
		);
		viewer.ContextMenuDropdown.SetOptions(contextMenuOptions);
		Interact();
	}
	/// <summary>
	/// Color and transparency first need extra input from a picker or submenu;
	/// isolate-in-transparency uses its default data; every other operation is queued without
	/// parameters.
	/// </summary>
	private void CM_ApplyVisualOperation(SceneBuilder.VisualOperationEnum op) {
		if (op == SceneBuilder.VisualOperationEnum._APPLY_COLOR___C) {
			CM_ApplyColorOperation();
		} else if (op == SceneBuilder.VisualOperationEnum.TRANSPARENCY___T) {
			ContextMenu_OnMakeTransparent();
		} else if (op == SceneBuilder.VisualOperationEnum.ISOLATE_IN_TRANSPARENCY__) {
			TryAddVisualOperation_WithBlockUI(SceneBuilder.VisualOpData.DefaultIsolateInTransparency());
		} else {
			TryAddVisualOperation_WithBlockUI(SceneBuilder.VisualOpData.CreateParametless(op));
		}
	}

	/// <summary>
	/// Opens the transparency submenu next to the clicked menu item, or at the mouse when no item
	/// is recorded.
	/// </summary>
	private void ContextMenu_OnMakeTransparent() {
		var dropdown = viewer.contextMenuTransparency;
		var options = Scene3DHelper.CreateDropdownLocalizedOptions(HandleTransparencyPicked, HandleResetTransparency);
		dropdown.SetOptions(options);
		var lastClickedElement = viewer.ContextMenuDropdown.LastClickedElement;
		if (lastClickedElement != null) {
			dropdown.OpenByRectWithoutOffsets(lastClickedElement.transform as RectTransform);
		} else {
			dropdown.OpenByMouse();
		}
	}

	private void HandleResetTransparency() {
		TryAddVisualOperation_WithBlockUI(SceneBuilder.VisualOpData.CreateParametless(SceneBuilder.VisualOperationEnum.RESET_TRANSPARENCY));
	}

	private void HandleTransparencyPicked(TransparencyV5.Level level) {
		TryAddVisualOperation_WithBlockUI(SceneBuilder.VisualOpData.CreateTransparency(level));
	}

	private void CM_ApplyColorOperation() {

		// Cancelling leaves the scene unchanged, revert queues UNDO_APPLY_COLOR, and confirm
		// queues the picked color.
		Action onCancel = () => {
		};

		Action onRevert = () => {
			TryAddVisualOperation_WithBlockUI(SceneBuilder.VisualOpData.CreateParametless(SceneBuilder.VisualOperationEnum.UNDO_APPLY_COLOR));
		};

		Action<Color32> onConfirm = color => {
			TryAddVisualOperation_WithBlockUI(SceneBuilder.VisualOpData.CreateColor(color));
		};

		ColorPickerScreen.Instance.OpenWithLastUsedColor(onCancel, onRevert, onConfirm);
	}

	/// <summary>
	/// The selection and its post-selection difference are captured before the operation. The extra
	/// task runs inside the blocker UI and restores both afterwards; when the captured selection
	/// cannot be wrapped as non-null, the function returns no task.
	/// </summary>
	void TryAddVisualOperation_WithBlockUI(SceneBuilder.VisualOpData op) {
		Statistics.AddVisualOPStat(StatActionType.SelectionInspectorContextMenuVisualOperation, op.op);
		var strategy = HelperV5.GetPostSelectionCountStrategy();
		strategy.GetPostSelectionStrategyDiff(out var selection, out _, out var diffItems);

		var extraTaskInBlockerUI = new Func<Task>(() => {
			var selectionNN = selection.CreateNN();
			if (selectionNN == null) return null;
			return strategy.RestoreSelectionAndPostSelection_WithBlockUI(selectionNN.Value, diffItems);
		});

		ExecutePostSelectionActionOrShowMsg(strategy, sel => {
			ApplyVisualOperation_WithBlockerUI(sel, op, extraTaskInBlockerUI);
		});
	}

	private void HandleCreateStampDropdownClicked() {
		CreateStamp();
		Statistics.AddStat(StatActionType.SelectionInspectorSingleCreateStampFromDropdown, SELECTED_COUNT_KEY, treeModel.CountPostSelected.ToString());
	}

	private void HandleCreateStampBtnClicked() {
		CreateStamp();
		Statistics.AddStat(StatActionType.SelectionInspectorCreateStampClicked, SELECTED_COUNT_KEY, treeModel.CountPostSelected.ToString());
	}

	/// <summary>
	/// The current scroll offset is stored on the strategy passed to OnCreateStampRequested
	/// listeners.
	/// </summary>
	private void CreateStamp() {
		var postSelItems = HelperV5.GetPostSelectionCountStrategy();
		postSelItems.SelectionInspectorScrollPos = viewer.LinkedScrolls.GetContentTopOffset();
		ExecutePostSelectionActionOrShowMsg(postSelItems, (_) => {
			OnCreateStampRequested?.Invoke(postSelItems);
		});
	}

	/// <summary>
	/// Logs the post-selected count if any, otherwise the whole selection. Example: 0 post-selected
	/// of 12 selected logs "12"; 3 of 12 logs "3".
	/// </summary>
	private void HandleExportToCSVBtnClicked() {
		ExportToCSVRequested?.Invoke();
		int countSelected = 0;
		if (treeModel.CountPostSelected == 0) {
			countSelected = treeModel.CountSelected;
		} else {
			countSelected = treeModel.CountPostSelected;
		}
		Statistics.AddStat(StatActionType.SelectionInspectorCSVClicked, SELECTED_COUNT_KEY, countSelected.ToString());
	}

	/// <summary>
	/// Same flow as CreateStamp, but raises OnCreateIssueRequested; the statistic is logged even
	/// when the action was refused.
	/// </summary>
	private void HandleCreateIssueBtnClicked() {
		var postSelItems = HelperV5.GetPostSelectionCountStrategy();
		postSelItems.SelectionInspectorScrollPos = viewer.LinkedScrolls.GetContentTopOffset();
		ExecutePostSelectionActionOrShowMsg(postSelItems, (_) => {
			OnCreateIssueRequested?.Invoke(postSelItems);
		});
		Statistics.AddStat(StatActionType.SelectionInspectorCreateIssueClicked);
	}
	private void ContextMenu_GenerateObjectQr() {
		List<EntityID> postSelections = new List<EntityID>();
		if (treeModel != null) {
			treeModel.GetAllPostSelected(postSelections);
			QR.LinkToObjectPopup.Instance.Open(postSelections);
		}
	}

	/// <summary>
	/// Refuses with a warning when the custom post-selection is too large; otherwise runs the
	/// action only when a post-selection can be obtained, and does nothing when it can't.
	/// </summary>
	private void ExecutePostSelectionActionOrShowMsg(HelperV5.IPostSelectionCountStrategy strategy, Action<NN<SceneBuilder.SmartSelection>> act) {
		if (strategy.IsTooManyCustomPostSelected()) {
			SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(UserText.SelectionInspector_LargeCustomSelectionMsg);
		} else {
			var selection = strategy.TryGetPostSelection();
			if (selection != null) {
				act(selection.CreateNN().Value);
			}
		}
	}

	/// <summary>
	/// Wraps the operation as a one-item list and queues it asynchronously behind the blocker UI,
	/// running the restore task as part of it.
	/// </summary>
	private void ApplyVisualOperation_WithBlockerUI(NN<SceneBuilder.SmartSelection> smartSelection, SceneBuilder.VisualOpData op, Func<Task> extraTaskInBlockerUI) {
		var visualOp = SceneBuilder.VisualOperation.SafeCreate(smartSelection.nn, op);
		var visualOpList = visualOp.ToSingleItemList();
		HelperV5.AddVisualOperationsAsync_WithBlockerUI(visualOpList, true, extraTaskInBlockerUI);
	}

	private void CM_RemoveFromSelection() {
		RemovePostSelectedFromSelectedEntities();
		Statistics.AddStat(StatActionType.SelectionInspectorRemoveFromSelectionClicked);
	}

	/// <summary>
	/// When selectionComponent's count equals the tree's selected count, the whole selection is
	/// cleared; otherwise only the post-selected entities are removed from it.
	/// </summary>
	private void RemovePostSelectedFromSelectedEntities() {
		if (selectionComponent.Count == treeModel.CountSelected) {
			treeModel.UnSelectedAll();
		} else {
			treeModel.DeselectPostSelectedInSelected();
		}
	}

	/// <summary>
	/// Reads both counts from the tree model and updates the label and the unselect-all control
	/// together.
	/// </summary>
	private void OnChangePostSelection() {
		int postSelected = treeModel.CountPostSelected;
		int selected = treeModel.CountSelected;
		RefreshItemsSelectedText(selected, postSelected);
		UpdateUncheckAllBtn(selected, postSelected);
	}

	/// <summary>
	/// With nothing post-selected the label shows the total (XItemsFormat); otherwise it shows
	/// post-selected out of selected (SelectedOf).
	/// </summary>
	private void RefreshItemsSelectedText(int selected, int postSelected) {
		string text = "";
		if (postSelected == 0) {
			text = string.Format(UserText.XItemsFormat, selected);
		} else {
			text = string.Format(UserText.SelectedOf, postSelected, selected);
		}
		viewer.ItemsSelectedText.text = text;
	}
	/// <summary>
	/// State 0 means nothing post-selected, 1 means all, 2 means some. Example: 3 of 10 gives 2, 10
	/// of 10 gives 1. The number is cast to EUnselectAllState, so the enum values must match.
	/// </summary>
	private void UpdateUncheckAllBtn(int selected, int postSelected) {
		int state = 0;
		if (postSelected > 0) {
			if (postSelected == selected) {
				state = 1;
			} else {
				state = 2;
			}
		}
		viewer.UnselectAllBtn.SetState(state);
		selectionComponent.SetUnselectAllState((SelInspector.EUnselectAllState)state);
	}
	/// <summary>
	/// Rebuilds the preset options on every opening; the callback only logs a statistic.
	/// </summary>
	private void SelectPreset_ClickHanlder() {
		presetList.Clear();
		Properties.PresetDropdown.BuildPresetList(presetList, () => {
			Statistics.AddStat(StatActionType.SelectionInspectorSwitchPresetClicked);
		});
		viewer.selectPresetDropdown.SetOptions(presetList);
		Interact();
	}
	private void EditPreset_ClickHandler() {
		PresetEditorPresenter.Instance.Open(presetEditorConnector);
	}
	/// <summary>
	/// Forgets the remembered order of the edited preset so its new attribute order takes effect.
	/// </summary>
	private void CurrentPresetUpdatedHandler() {
		orderBuilder.RemovePreset(presetController.CurrentPreset.GUID);
		RefreshCurrentPreset();
	}
	private void CurrentPresetSwitchedHandler() {
		RefreshCurrentPreset();
	}
	/// <summary>
	/// While hidden, only records that a refresh is due, unless runInInactive forces it. Otherwise
	/// it shows the preset's name and shared icon, applies either it or the default preset, and
	/// re-fetches every loaded chunk for the new columns.
	/// </summary>
	private void RefreshCurrentPreset(bool runInInactive = false) {
		if (!runInInactive && !IsActive) {
			needReloadPreset = true;
			return;
		}

		currentPreset = PropertiesPresetController.Instance.CurrentPreset;
		view.IconIsCurrentPresetShared.SetActive(presetController.CurrentPreset.IsShared);
		RefreshPresetName();
		needReloadPreset = false;
		isPresetOverridedByDefault = currentPreset.attribs.Count == 0;//Если у пресета нет атрибутов, значит это стандартный пресет
		if (isPresetOverridedByDefault) {
			ApplyPreset(presetController.DefaultPreset);
		} else {
			ApplyPreset(currentPreset);
		}
		var seletedAttribs = new List<AttribBase>();
		foreach (var item in columns) {
			seletedAttribs.Add(item.attrib);
		}
		foreach (var chunk in chunks) {
			FillChunkWithNewAttribs(chunk, seletedAttribs);
		}
	}

	#region Preset Applying
	/// <summary>
	/// Releases the old column presenters before building new ones. Attributes are reordered by the
	/// saved order of this preset; the first becomes the main header column and the rest are
	/// spawned under the additional headers parent.
	/// </summary>
	private void ApplyPreset(global::PropertiesPresetData preset) {
		columns.ForEach(c => c.Release());
		columns.Clear();
		int i = 0;
		var attribs = preset.attribs.ConvertAll(a => a.Get());
		orderBuilder.RebuildOrder(preset, attribs);
		foreach (var attrib in attribs) {
			columns.Add(SpawnColumn(attrib, i == 0 ? viewer.ColumnBuilder.mainColumn : viewer.ColumnBuilder.pfColumn.Spawn(viewer.ColumnBuilder.additionalHeadersParent)));
			i++;
		}
		hasEvvirelNameAsColumn = HasEvvirelNameAsColumn();
		RebuildColumns();
	}

	/// <summary>
	/// Each presenter's click and width-change events are routed back here with the presenter
	/// itself.
	/// </summary>
	private SelInspector.ColumnPresenter SpawnColumn(AttribBase attrib, SelectionInspectorElementHeaderColumn element) {
		var presenter = new SelInspector.ColumnPresenter(attrib, columnWidthDict, element);
		presenter.OnClick += () => { Column_ClickHandler(presenter); };
		presenter.OnWidthChanged += () => { Column_ChangeWidthHandler(presenter); };
		return presenter;
	}

	/// <summary>
	/// Ignored while a header drag is in progress. Otherwise it collects distinct values (compared
	/// by Hash) of this column from the first 20 post-selected entities and opens the filter popup
	/// with an "equals" condition prefilled with them; without a post-selection the value list is
	/// empty.
	/// </summary>
	private async void Column_ClickHandler(SelInspector.ColumnPresenter column) {
		if (dragAndDropHelper.State == DragAndDropHelper.States.Dragging) {
			return;
		}

		var flags = default(PropertyCondition.FlagsEnum);
		var category = column.attrib.CategoryAsNameType;
		var property = column.attrib.PropertyAsNameType;
		var data = column.attrib.ValueTypeAsDataTypeEnum;
		var operation = PropertyCondition.TestEnum.equals;
		List<ralveto.Project.Props5.Value> values = new List<ralveto.Project.Props5.Value>();
		if (treeModel.CountPostSelected > 0) {
			var items = new List<EntityID>();
			treeModel.GetPostSelected(items, 0, 20);
			var results = await treeModel.GetQuickAttribValuesAsync(items, new List<AttribBase>() { column.attrib }, false, 0);
			results.Items.ForEach(item => {
				if(item.Props.Count > 0) {
					Value value = item.Props[0].Value;
					if (values.Find(v => v.Hash == value.Hash) == null) {
						values.Add(value);
					}
				}
			});
		}
		var dataType = new PropertyCondition.DataType(data, values);
		var condition = new PropertyCondition(flags, category, property, dataType, operation);
		SelInspector.FilterByColumnPopup.Instance.Open(condition);
	}
	/// <summary>
	/// The width is stored per attribute. Rows are updated only for columns after the first, at
	/// DraggedColumnIndex - 1; for example, index 3 updates row cell 2.
	/// </summary>
	private void Column_ChangeWidthHandler(SelInspector.ColumnPresenter presenter) {
		columnWidthDict.SetWidth(presenter.attrib, presenter.Width);
		int draggedColumnIndex = viewer.ColumnBuilder.DraggedColumnIndex;
		if (draggedColumnIndex > 0) {
			foreach (var chunk in chunks) {
				foreach (var item in chunk.Datas) {
					item.SetColumnWidth(draggedColumnIndex - 1, presenter.Width);
				}
			}
		}
	}
	/// <summary>
	/// Tells whether any shown column has the same hash as the EvvirelName attribute.
	/// </summary>
	private bool HasEvvirelNameAsColumn() {
		long evvirelNameHash = EntityAttributes.EvvirelNameAttrib.Hash;
		return columns.Any(column => column.attrib.Hash.Equals(evvirelNameHash));
	}
	private void RebuildColumns() {
		viewer.ColumnBuilder.RedrawColumns();
	}
	private void RefreshPresetName() {
		if (currentPreset != null) {
			viewer.selectedPresetLabel.text = currentPreset.Name;
		}
	}
	/// <summary>
	/// Alias names only show in the EvvirelName column, so other presets skip the redraw.
	/// </summary>
	private void SceneBuilder_OnChangedAliasNameHandler() {
		if (hasEvvirelNameAsColumn) {
			RebuildColumns();
		}
	}
	#endregion Preset Applying

	#region refreshing pvp entries
	/// <summary>
	/// A selection change drops every row and lets loadedEntities request fresh chunks; the pending
	/// unit refresh is cleared since the rebuilt rows fetch current values. A post-selection change
	/// only updates the check state of loaded rows. Either change updates the label and the
	/// unselect-all control.
	/// </summary>
	private void TreeModel_VisualStateChangeHandler(SceneBuilder.ChangedVisualState states) {
		
		if (states.Selection) {
			needRefreshDisplayUnits = false;
			RefreshScrollContentSize();
			ClearChunks();
			loadedEntities.OnTreeModelSelectionChangedHandler();
			selectionComponent.RefreshPivot();
		}
		if (states.PostSelection) {
			foreach (var chunk in chunks) {
				foreach (var presenter in chunk.Datas) {
					EntityID entity = presenter.GetEntity();
					bool isPostSelected = treeModel.GetIsPostSelected(entity);
					presenter.SetIsSelected(isPostSelected);
				}
			}
		}
		if (states.Selection || states.PostSelection) {
			OnChangePostSelection();
		}
	}

	/// <summary>
	/// Releases every presenter before dropping the chunks themselves.
	/// </summary>
	private void ClearChunks() {
		foreach (var chunk in chunks) {
			foreach (var item in chunk.Datas) {
				item.Release();
			}
			chunk.Datas.Clear();
		}
		chunks.Clear();
	}
	#endregion refreshing pvp entries
	/// <summary>
	/// All three linked scroll views get the same content height. Example: 250 selected rows at a
	/// row height of 20 give 5000.
	/// </summary>
	private void RefreshScrollContentSize() {
		float height = HelperV5.UIElementHeight * loadedEntities.SelectedCount;
		viewer.mainScrollView.Height = height;
		viewer.addScrollView.Height = height;
		viewer.deselectScrollView.Height = height;
	}
	/// <summary>
	/// Hiding closes the preset editor without saving. Showing replays the deferred preset and unit
	/// refreshes, then asks loadedEntities to load chunks for the current scroll position.
	/// </summary>
	private void SetVisible(bool value) {
		if (IsActive && !value) {
			PresetEditorPresenter.Instance.CloseWithoutSaving(presetEditorConnector);
		}
		viewer.SetVisible(value);
		viewer.ToolbarPresetDropdownArea.Refresh();
		loadedEntities.SetIsActive(value); 
		if (value) {
			if (needReloadPreset) {
				RefreshCurrentPreset(false);
			}
			if (needRefreshDisplayUnits) {
				RefreshRowsBySettings();
			}
			loadedEntities.TryUpdate(viewer.mainScrollView.GetScrollPos());
		}
	}

	private void SetScrollEnabled(bool value) {
		viewer.addScrollView.ScrollRect.enabled = value;
		viewer.mainScrollView.ScrollRect.enabled = value;
		viewer.deselectScrollView.ScrollRect.enabled = value;
	}

	#region Loaded entities
	/// <summary>
	/// The empty chunk is added and the list re-sorted at once so its slot exists; scrolling stays
	/// disabled until the values arrive. Each row gets the global index chunk.Index * ChunkSize +
	/// i, so with a ChunkSize of 40 the first row of chunk 2 gets 80.
	/// </summary>
	private void LoadedData_OnAddChunkRequestHandler(SelInspector.DataChunk<EntityID> chunk) {
		List<AttribBase> attribs = new List<AttribBase>();
		foreach (var column in columns) {
			attribs.Add(column.attrib);
		}

		var presenterChunk = new SelInspector.DataChunk<SelectionInspectorRowPresenter>(chunk.Index, new List<SelectionInspectorRowPresenter>());
		Action<Properties.GetPropertiesOfEntityResult> onCompleteCallback = result => {
			SetScrollEnabled(true);
			int resultIndex = chunk.Index * loadedEntities.ChunkSize;
			for (int i = 0; i < result.entities.Count; i++) {
				var presenter = SpawnNewPresenter(result.entities[i], resultIndex + i);
				presenterChunk.Datas.Add(presenter);
			}
			view.mainScrollView.SetDirty();
		};
		SetScrollEnabled(false);
		chunks.Add(presenterChunk);
		chunks.Sort((a, b) => a.Index.CompareTo(b.Index));
		Properties.PropertiesFavoritePropGetter.GetPropertiesOfEntity(chunk.Datas, attribs, onCompleteCallback);

	}
	/// <summary>
	/// Re-fetches values for the entities already in the chunk. The old presenters are released
	/// only when the result arrives and are replaced using the same index scheme as
	/// LoadedData_OnAddChunkRequestHandler.
	/// </summary>
	private void FillChunkWithNewAttribs(SelInspector.DataChunk<SelectionInspectorRowPresenter> chunk, List<AttribBase> attribs) {
		List<EntityID> entities = new List<EntityID>(chunk.Datas.Count);
		for (int i = 0; i < chunk.Datas.Count; i++) {
			entities.Add(chunk.Datas[i].GetEntity());
		}
		Properties.PropertiesFavoritePropGetter.GetPropertiesOfEntity(entities, attribs, result => {
			foreach (var presenter in chunk.Datas) {
				presenter.Release();
			}
			chunk.Datas.Clear();
			int resultIndex = chunk.Index * loadedEntities.ChunkSize;
			for (int i = 0; i < result.entities.Count; i++) {
				var presenter = SpawnNewPresenter(result.entities[i], resultIndex + i);
				chunk.Datas.Add(presenter);
			}
			view.mainScrollView.SetDirty();
		});

	}
	/// <summary>
	/// Chunks are matched by Index; the loop breaks right after Remove because the list changed
	/// during enumeration.
	/// </summary>
	private void LoadedData_OnRemoveChunkRequestHandler(SelInspector.DataChunk<EntityID> chunk) {
		foreach (var item in chunks) {
			if (item.Index == chunk.Index) {
				item.Datas.ForEach(presenter => presenter.Release());
				chunks.Remove(item);
				break;
			}
		}
		view.mainScrollView.ForceRebuild();
	}

	/// <summary>
	/// A row spawned for the focused entity becomes the new focusedElement so later focus changes
	/// can clear it. The initial selected state comes from selectionComponent, not from the tree.
	/// </summary>
	public SelectionInspectorRowPresenter SpawnNewPresenter(Properties.EntitiesProps props, int index) {
		bool isFocused = IsEntityFocused(props.entity);
		var row = new SelectionInspectorRowPresenter(props, viewer.ColumnBuilder, columnWidthDict, index, isFocused, selectionComponent.IsSelected(props.entity));
		if (isFocused)
		{
			focusedElement = new PresenterAndEntityWrapper(row, props.entity);
		}
		
		row.RequestFocus += () => { FocusOnElement(row); };
		row.OnClick += () => { Row_OnClickHandler(row); };
		row.RequestUnselect += () => { Row_UnselectRequested(row); };
		row.OnRightClick += () => { Row_OnRightClick(row); };
		row.OnSelectBtnClick += () => { Row_SelectBtnClicked(row); };
		return row;
	}
	/// <summary>
	/// Selects the row and asks for it to be shown in the objects tree.
	/// </summary>
	private void Row_OnClickHandler(SelectionInspectorRowPresenter row) {
		selectionComponent.Select(row);
		OnShowEntityInObjectsTreeRequested?.Invoke(row.GetEntity());
		Interact();
	}

	/// <summary>
	/// Makes sure the clicked row is selected first, so the removal covers at least that entity.
	/// </summary>
	private void Row_UnselectRequested(SelectionInspectorRowPresenter row) {
		if (!row.IsSelected) {
			selectionComponent.Select(row);
		}
		RemovePostSelectedFromSelectedEntities();
		Interact();
	}

	/// <summary>
	/// An unselected row becomes the selection; an already selected row only becomes the last
	/// interacted one, so a multi-row selection survives the right click.
	/// </summary>
	private void Row_OnRightClick(SelectionInspectorRowPresenter row) {
		if (!row.IsSelected) {
			selectionComponent.Select(row);
		} else {
			selectionComponent.SetLastInteracted(row.GetEntity());
		}
		RefreshContextMenu();
		viewer.ContextMenuDropdown.OpenByMouse();
		Interact();
	}
	private void Row_SelectBtnClicked(SelectionInspectorRowPresenter row) {
		// The second argument is false while Shift is held.
		selectionComponent.Select(row, !InputHelper.IsAnyShiftPressed);
		OnShowEntityInObjectsTreeRequested?.Invoke(row.GetEntity());
		Interact();
	}
	#endregion
	#region hotkeys
	/// <summary>
	/// Registers Ctrl+A, Delete and Enter, plus the up and down arrows through a separate consumer.
	/// </summary>
	private void InitHotkeys() {
		verticalArrowsConsumer = new UpDownArrowsConsumer();
		verticalArrowsConsumer.HandleArrow += VerticalArrowsHandler;
		triggers = new List<TriggerData>() {
			new TriggerData("Post-select all", KeyCtrlAHandler, new HotKeyConfig(KeyCode.A, KeyCode.LeftControl)),
			new TriggerData("Unselect all post-selected elements", KeyDeleteHandler, new HotKeyConfig(KeyCode.Delete)),
			new TriggerData("Focus", KeyEnterHandler, KeyCode.Return),
		};
	}
	private UpDownArrowsConsumer verticalArrowsConsumer;
	private void VerticalArrowsHandler(bool isDown, IReusableData inputData) {
		Interact();
		selectionComponent.VerticalArrowsHandler(isDown);
	}

	/// <summary>
	/// The pivot is clamped to the selected range, for example pivot 12 with 10 selected becomes 9.
	/// The entity is read from the tree by index, so focusing works even when its row isn't loaded
	/// and the presenter is null.
	/// </summary>
	private void KeyEnterHandler() {
		if ((treeModel?.CountSelected ?? 0) > 0) {
			Interact();
			int pivot = selectionComponent.Pivot;
			pivot = Mathf.Clamp(pivot, 0, treeModel.CountSelected - 1);
			var presenter = GetPresenterByIndex(pivot);
			List<EntityID> items = new List<EntityID>();
			treeModel?.GetSelected(items, pivot, 1);
			if (items.Count > 0) {
				var item = items[0];
				FocusOnEntity(item, presenter);
				Selection_OnScrollToElementRequested(pivot);
			}
		}
	}

	/// <summary>
	/// The chunk index comes from integer division; with a ChunkSize of 40, index 85 maps to chunk
	/// 2. Returns null when that chunk isn't loaded.
	/// </summary>
	private SelectionInspectorRowPresenter GetPresenterByIndex(int presenterIndex) {
		var chunkIndex = Mathf.FloorToInt(presenterIndex / loadedEntities.ChunkSize);
		foreach (var chunk in chunks) {
			if (chunk.Index == chunkIndex) {
				foreach (var presenter in chunk.Datas) {
					if (presenter.ID == presenterIndex) return presenter;
				}
			}
		}
		return null;
	}

	private void KeyDeleteHandler() {
		RemovePostSelectedFromSelectedEntities();
	}

	private void KeyCtrlAHandler() {
		selectionComponent.SetIsPostSelectedToAll(true);
	}

	private void Interact() {
		CallOnInteracted();
	}
	/// <summary>
	/// Arrow keys are handled before the trigger list on each input pass.
	/// </summary>
	protected override void ConsumeWindowSpecificHotkeys(IReusableData inputData) {
		verticalArrowsConsumer.Consume(inputData);

		Strategy.Consume(inputData, triggers);
	}
	#endregion Horkeys
	protected override void FillWindowSpecificHotkeys(Input2Log log) { }

	/// <summary>
	/// Struct, so a nullable field can tell "no focus" apart from a focused entity.
	/// </summary>
	struct PresenterAndEntityWrapper {
		public SelectionInspectorRowPresenter Presenter;
		public EntityID Entity;
		public PresenterAndEntityWrapper(SelectionInspectorRowPresenter presenter, EntityID entity) {
			Presenter = presenter;
			Entity = entity;
		}
	}
	#region Gestures
	public bool BlockMouseDown(Vector2 mouse) { return false; }

	public bool Click(Vector2 mouse) {
		return IsConsume(mouse);
	}

	public bool DoubleClick(Vector2 mouse) {
		return IsConsume(mouse);
	}

	/// <summary>
	/// A press on a header drag area prepares a column move, sized to the column's width; a press
	/// on a border prepares a resize. Both are passed to the drag helper, which decides later
	/// whether a drag begins.
	/// </summary>
	public bool Press(Vector2 mouse) {
		bool isConsume = IsConsume(mouse);
		if (isConsume) {
			var dragResult = viewer.ColumnBuilder.ConsumeDragStart(mouse, Vector2.zero);
			if (dragResult.TargetElement == ui.screens.SceneAndScheduler.HoverTarget.DRAGAREA) {
				viewer.DraggedGhost.SetWidth(dragResult.Width);
				dragAndDropHelper.OnPress(mouse, false);
			} else if (dragResult.TargetElement == ui.screens.SceneAndScheduler.HoverTarget.BORDER) {
				dragAndDropHelper.OnPress(mouse, true);
			}
		}
		return isConsume;
	}

	public void PressUp() {
		dragAndDropHelper.OnPressUp();
	}

	public bool RightClick(Vector2 mouse) {
		return false;
	}

	/// <summary>
	/// Sets the cursor to resize over column borders, move over drag areas, and default elsewhere
	/// in the window.
	/// </summary>
	public bool Hover(Vector2 mouse) {
		bool isConsume = IsConsume(mouse);
		if (isConsume) {
			var hoverTarget = viewer.ColumnBuilder.ConsumeHover(mouse);
			CursorManager.CURSOR cursor = CursorManager.CURSOR.DEFAULT;
			if (hoverTarget == ui.screens.SceneAndScheduler.HoverTarget.BORDER) {
				cursor = CursorManager.CURSOR.RESIZE_COLUMN;
			} else if (hoverTarget == ui.screens.SceneAndScheduler.HoverTarget.DRAGAREA) {
				cursor = CursorManager.CURSOR.MOVE;
			}
			CursorManager.SetCursor(cursor);
		}
		return isConsume;
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta) {
		return dragAndDropHelper.OnDragStart(mouseFrom);
	}

	/// <summary>
	/// Shows the dragged-column ghost at the mouse, as tall as the scrolls area, only when the drag
	/// started on a drag area.
	/// </summary>
	private bool DragStartHandled(Vector2 mouse) {
		bool isConsume = IsConsume(mouse);
		if (isConsume) {
			var result = viewer.ColumnBuilder.ConsumeDragStart(mouse, Vector2.zero);
			if (result.TargetElement == ui.screens.SceneAndScheduler.HoverTarget.DRAGAREA) {
				viewer.DraggedGhost.UpdatePositionByMousePosition();
				viewer.DraggedGhost.gameObject.SetActive(true);
				viewer.DraggedGhost.SetHeight(viewer.ScrollsAreaRT.rect.height);
			}
		}

		return isConsume;
	}

	/// <summary>
	/// The drop line is shown only while the drag is over a header drag area inside both the window
	/// and the scrolls area, and is hidden in every other case.
	/// </summary>
	public void Drag(Vector2 mouseFrom, Vector2 delta) {
		bool isConsume = IsConsume(mouseFrom) && IsConsumedByScrollsArea(mouseFrom);
		SelInspector.DragResult result = new SelInspector.DragResult(ui.screens.SceneAndScheduler.HoverTarget.NONE, 0f);
		if (isConsume) {
			result = viewer.ColumnBuilder.ConsumeDrag(mouseFrom, delta);
		}

		if (result.TargetElement == ui.screens.SceneAndScheduler.HoverTarget.DRAGAREA) {
			viewer.DropColumnLine.gameObject.SetActive(true);
			viewer.DropColumnLine.position = new Vector2(result.ColumnXPos, viewer.DropColumnLine.position.y);
		} else {
			viewer.DropColumnLine.gameObject.SetActive(false);
		}
	}

	public void FinishDrag() { }

	public bool Wheel(Vector2 center, float value) {
		return false;
	}

	public bool ZoomGesture(Vector2 center, float value) {
		return false;
	}
	#endregion Gestures
	#region Private methods
	private bool IsConsumedByScrollsArea(Vector2 mouse) {
		return UnityHelpersShared.RectangleContainsUIPoint(viewer.ScrollsAreaRT, mouse);
	}
	/// <summary>
	/// Collapsed windows consume nothing, even under the mouse.
	/// </summary>
	private bool IsConsume(Vector2 mouse) {
		return !isWindowCollapsed && UnityHelpersShared.RectangleContainsUIPoint(viewer.RectTransform, mouse);
	}
	#endregion Private methods
	public IGestureHandler GetGestureBlocker() {
		return dropdownGestureBlocker;
	}

	/// <summary>
	/// The drop is applied only if the mouse is still inside the window and the scrolls area; the
	/// ghost and drop line are hidden either way.
	/// </summary>
	private void EndDragHandler() {
		var mousePos = Input.mousePosition;
		mousePos = UnityHelpersShared.AdoptScreenToUI(mousePos);
		if (IsConsume(mousePos) && IsConsumedByScrollsArea(mousePos)) {
			viewer.ColumnBuilder.ConsumeDrop(mousePos);
		}

		viewer.DraggedGhost.gameObject.SetActive(false);
		viewer.DropColumnLine.gameObject.SetActive(false);
	}

	#region column order
	/// <summary>
	/// Remembers a column order (attribute hashes) per preset GUID in memory only; nothing here
	/// persists it.
	/// </summary>
	public class ColumnsOrderPresetBuilder {
		public void RemovePreset(System.Guid guid) {
			presetToColumnsOrderMap.Remove(guid);
		}

		public void Clear() {
			presetToColumnsOrderMap.Clear();
		}

		/// <summary>
		/// When the preset may be edited, its attributes are rewritten in column order and pushed
		/// to the preset controller; the order is recorded in both cases.
		/// </summary>
		public void ApplyColumnsOrderPreset(PropertiesPresetData preset, List<SelInspector.ColumnPresenter> columns, bool canManageCurrentPreset) {
			if (canManageCurrentPreset) {
				preset.attribs.Clear();
				foreach (var newColumn in columns) {
					preset.attribs.Add(new FavoriteAttrib.Attrib(newColumn.attrib));
				}
				PropertiesPresetController.Instance.TryUpdatePresets(new List<PropertiesPresetData>() { preset });
			}

			var order = new List<long>();
			foreach (var column in columns) {
				order.Add(column.attrib.Hash);
			}
			presetToColumnsOrderMap[preset.GUID] = order;
		}

		/// <summary>
		/// Attributes named by the saved order come first, in that order, and the rest keep their
		/// relative order at the end. Example: saved [h3, h1] with attributes [a1, a2, a3] gives
		/// [a3, a1, a2]; saved hashes not found are skipped.
		/// </summary>
		public void RebuildOrder(global::PropertiesPresetData preset, List<AttribBase> attribs) {
			List<AttribBase> copyOfAttribs = new List<AttribBase>(attribs);
			List<long> order = GetSavedOrder(preset.GUID);
			attribs.Clear();
			for (int i = 0; i < order.Count; i++) {
				var key = order[i];
				var attrib = FindElementAndRemove(copyOfAttribs, key);
				if (attrib != null) {
					attribs.Add(attrib);
				}
			}
			attribs.AddRange(copyOfAttribs);
			copyOfAttribs.Clear();
		}

		private AttribBase FindElementAndRemove(List<AttribBase> attribs, long hash) {
			for (int i = 0; i < attribs.Count; i++) {
				if (attribs[i].Hash == hash) {
					var attrib = attribs[i];
					attribs.RemoveAt(i);
					return attrib;
				}
			}
			return null;
		}

		/// <summary>
		/// A preset with no saved order gets an empty list, so RebuildOrder leaves its attributes
		/// unchanged.
		/// </summary>
		private List<long> GetSavedOrder(System.Guid guid) {
			if (presetToColumnsOrderMap.ContainsKey(guid)) {
				return presetToColumnsOrderMap[guid];
			}
			return new List<long>(0);
		}
		private readonly Dictionary<System.Guid, List<long>> presetToColumnsOrderMap = new Dictionary<System.Guid, List<long>>();
	}
	#endregion column order
	#region Display Settings
	settings.ApplicationOptions CurrentSettings => Singleton<SettingsService>.Instance.CurrentSettings;
	void InitDisplaySettings() {
		CurrentSettings.LinearUnits.OnChanged += CurrentSettings_OnUnitsChanged;
		CurrentSettings.AngularUnits.OnChanged += CurrentSettings_FindItemsAngularUnitsChanged;
		CurrentSettings.DecimalPrecision.OnChanged += CurrentSettings_FindItemsDecimalPrecisionChanged;
		CurrentSettings.FractionPrecision2.OnChanged += CurrentSettings_FindItemsFractionPrecisionChanged;
	}

	private void CurrentSettings_FindItemsFractionPrecisionChanged(FeetAccuracyEnum feetAcuracy) {
		RefreshRowsBySettings();
	}

	private void CurrentSettings_FindItemsDecimalPrecisionChanged(MeterAccuracyEnum meterAccuracy) {
		RefreshRowsBySettings();
	}

	private void CurrentSettings_FindItemsAngularUnitsChanged(AngularUnitsEnum units) {
		RefreshRowsBySettings();
	}

	private void CurrentSettings_OnUnitsChanged(UnitsEnum units) {
		RefreshRowsBySettings();
	}
	/// <summary>
	/// While hidden, only flags the refresh for SetVisible. While visible, rows refresh only if the
	/// shown preset has a double-valued attribute, the only kind affected by unit and precision
	/// settings.
	/// </summary>
	private void RefreshRowsBySettings() {
		needRefreshDisplayUnits = !IsActive;
		if (!IsActive) {
			return;
		}
		if (HasValueForRefresh()) {
			foreach (var chunk in chunks) {
				foreach (var presenter in chunk.Datas) {
					presenter.RefreshValues();
				}
			}
		}
	}

	private bool HasValueForRefresh() {
		// Checks the preset whose columns are shown, which may be the default preset.
		var shownPreset = isPresetOverridedByDefault ? presetController.DefaultPreset : currentPreset;
		if (shownPreset != null) {
			foreach (var attrib in shownPreset.attribs) {
				if (UnitsConverter.IsDouble(attrib.Get().ValueTypeAsDataTypeEnum)) {
					return true;
				}
			}
		}
		return false;
	}
	#endregion
	#region ColumnWidth Dict
	/// <summary> Словарь для хранения ширины колонок (данные сохраняются в PlayerPrefs)</summary>
	[Serializable]
	public class ColumnsWidthDict {
		/// <summary>
		/// Widths keyed by attribute hash.
		/// </summary>
		private Dictionary<long, float> dict;
		private bool isDataDirty = false;
		/// <summary>
		/// Returned for any attribute with no stored width.
		/// </summary>
		private float defaultWidth = 100.0f;

		public ColumnsWidthDict() {
			dict = new Dictionary<long, float>();
		}

		public float GetWidth(AttribBase attrib) {
			long hash = attrib.Hash;
			if (dict.ContainsKey(hash)) {
				return dict[hash];
			}
			return defaultWidth;
		}

		public void SetWidth(AttribBase attrib, float width) {
			dict[attrib.Hash] = width;
			isDataDirty = true;
		}

		/// <summary>
		/// Clears the dirty flag and writes the whole dictionary as JSON.
		/// </summary>
		public void Save() {
			if (isDataDirty) {
				isDataDirty = false;
				var saveData = new SaveData(this);
				string dictStr = LitJson.JsonMapper.ToJson(saveData);
				UnityEngine.PlayerPrefs.SetString(SAVE_COLUMNS_WIDTH_KEY, dictStr);
			}
		}

		/// <summary>
		/// Replaces the in-memory widths with the stored ones, pairing keys and values by index;
		/// without a stored key the dictionary is left as it is.
		/// </summary>
		public void Load() {
			if (UnityEngine.PlayerPrefs.HasKey(SAVE_COLUMNS_WIDTH_KEY)) {
				string dictStr = UnityEngine.PlayerPrefs.GetString(SAVE_COLUMNS_WIDTH_KEY);
				SaveData saveData = JsonMapper.ToObject<SaveData>(dictStr);
				dict.Clear();
				for (int i = 0; i < saveData.keys.Length; i++) {
					dict.Add(saveData.keys[i], saveData.values[i]);
				}
			}
		}
		[Serializable]
		private struct SaveData {
			public long[] keys;
			/// <summary>
			/// Widths are stored as whole numbers, so 123.6 is saved as 124 and loads back as
			/// 124.0.
			/// </summary>
			public int[] values;

			public SaveData(ColumnsWidthDict widthDict) {
				keys = new long[widthDict.dict.Count];
				values = new int[widthDict.dict.Count];

				int index = 0;
				foreach (var element in widthDict.dict) {
					keys[index] = element.Key;
					values[index] = Mathf.RoundToInt(element.Value);
					index++;
				}
			}
		}
	}
	#endregion ColumnWidth Dict

	public struct Params {
		/// <summary>
		/// Nullable so a missing scroll position can be told apart from an offset of 0.
		/// </summary>
		public float? ScrollPos;
	}
}
