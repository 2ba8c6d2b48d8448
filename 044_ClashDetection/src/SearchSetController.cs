/*
 * Keeps a scrollable tree of search-set rows in step with the marker API's search sets, and turns
 * pointer, hotkey and menu input into selection, drag-and-drop, sharing, import/export and visual
 * operations. Rows are SearchSetRowPresenter objects nested under topLevelRows, a list shared by
 * reference with the list builder, SelectionData and the no-folders flag. API add, change and
 * delete events rebuild, reparent, sort and re-flag those rows while the panel is active; while it
 * is hidden they only mark the data dirty, and SetVisible reloads it. User actions write through
 * SSet.DataBridge. Several callers look the new row up by GUID right after adding it and skip the
 * follow-up steps if it is not found. A mode object (default or share) is swapped by
 * ChangeCurrentMode, and the list builder redraws lazily after SetDirty.
 */
using aux;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using vim;
using input2;
using System.IO;
using AppProfiler;
using static SceneBuilder;
using UnityEngine.UI;
using ui5;
using Properties;
using static ralveto.Project.Props5.Search;
using static vim.Marker;
using SSet;
using Vector2 = UnityEngine.Vector2;

public class SearchSetController : MonoBehaviour, IAdvancedGestureHandler
{
	public const int MaxWarningsInCaption = 10;
	/// <summary>
	/// Identifies this controller to the shared InputWindow, so SetVisible can close a rename
	/// prompt this panel opened when the panel is hidden.
	/// </summary>
	private InputWindow.Connector inputWindowConnector = new InputWindow.Connector("Search set controller");
	/// <summary>
	/// Horizontal indent per hierarchy level, used by RecalculateMainContentWidth; a row at level 3
	/// gets 24 units of indent.
	/// </summary>
	public const float LEVEL_WIDTH = 8f;
	public static float ROW_HEIGHT => HelperV5.UIElementHeight;
	public static SearchSetController Instance => Singleton<SearchSetController>.Instance;

	/// <summary>
	/// The dotted extensions are compared with Path.GetExtension, which returns a leading dot,
	/// using ordinal string equality, so ".XML" would not match. The undotted form is what the save
	/// dialog filter takes.
	/// </summary>
	private const string evvirelSearchSetExt = ".vimsst";
	private const string evvirelSearchSetExtExport = "vimsst";
	private const string navisSearchSetExt = ".xml";

	/// <summary>
	/// Maps each import dialog label to its pattern list; filled in Awake.
	/// </summary>
	private Dictionary<string, string> importFilter;

	/// <summary>
	/// The last set of the most recent user selection or find-items request; reset to null when a
	/// project is loaded.
	/// </summary>
	public static vim.MarkerSearchSet LastSelectedSearchSet { get; private set; }

	private Context context;

	private SSet.SelectionData SelectionData;
	/// <summary>
	/// Cached tri-state of the main checkbox, recomputed by RefreshMaincheckboxState and read by
	/// MainCheckbox_OnClick.
	/// </summary>
	private SearchSetPickerComponent.MultistateCheckbox.eCheckboxState selectionState;
	private SSet.DragAndDropData dragNDrop;
	private SSet.EvvirelSetSorter evvirelSetSorter;

	private SearchSetListBuilder listBuilder;

	/// <summary>
	/// The root level of the row tree. The same list instance is handed to the list builder,
	/// SelectionData and isShareModeAndHasFolders, so it is only mutated in place; replacing it
	/// would cut those consumers off.
	/// </summary>
	private List<SearchSetRowPresenter> topLevelRows;
	private List<DropdownOptions> contextMenuOptions;
	private RemoveComparer removeComparer;
	/// <summary>
	/// Reusable scratch lists. setsBuffer is used by removal, import and export in turn, and each
	/// of them clears it before and after use.
	/// </summary>
	private List<SearchSetRowPresenter> rowsBuffer;
	private List<MarkerSearchSet> setsBuffer;
	private List<MarkerSearchSet> importedSetsBuffer;

	private StringBuilder brokenStatusStrBuilder;

	private WidthChangeObserver mainScrollViewportObs;

	private DragAndDropHelper dragAndDropHelper;

	/// <summary>
	/// Last state passed to SetWindowState; OnAddSearchSetHandler uses it to keep the builder's
	/// share mode in step.
	/// </summary>
	private SSet.StateEnum CurrentState;
	private SSet.ISetMode currentMode;
	private bool isActive;

	private SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance.TreeModel;
	public bool IsFinding => !viewer.SimpliFilterView.IsNullOrEmpty;

	/// <summary>
	/// Forwarded to the list builder. While false, the API handlers only set currentDataIsDirty,
	/// and Update skips the width observer and drag helper ticks.
	/// </summary>
	public bool IsActive
	{
		get => isActive;
		set
		{
			isActive = value;
			if (listBuilder != null) { listBuilder.IsActive = value; }
		}
	}

	private SearchSetFactory factory;

	private SelInspector.ScrollOnBorder scrollWhileDrag;

	private SearchSetViewer viewer => SearchSetViewer.Instance;

	private UpDownArrowsConsumer arrowConsumer;

	/// <summary>
	/// Set only while ChangeCurrentMode closes the old mode and builds the new one, to detect a
	/// mode switch started from inside that span.
	/// </summary>
	private bool IsChangingState;

	private List<TriggerData> triggers;

	private CanCreateFolder canCreateFolder;
	private CanShareSearchSet canShareSearchSet;

	/// <summary>
	/// Starts true so the first SetVisible(true) performs a full load.
	/// </summary>
	private bool currentDataIsDirty = true;

	/// <summary>
	/// Holds the running ScrollToCrt so a new ScrollTo can stop it; only one scroll animation runs
	/// at a time.
	/// </summary>
	private Coroutine scrollingCoroutine;

	public event Action OnInteracted;

	/// <summary>
	/// When the collapsed content is showing, IsConsumedByWindowRect rejects every pointer
	/// position, so no gesture reaches the rows.
	/// </summary>
	private bool isWindowCollapsed => viewer.layoutElement.collapsedContent.activeSelf;

	/// <summary>
	/// True once anything changed in share mode; decides whether Apply/Cancel or Back is shown.
	/// </summary>
	private EventedProperty<bool> HasChangesInShareMode = new EventedProperty<bool>();
	/// <summary>
	/// Its value is true when in share mode and no top-level row is a folder; it drives the "no
	/// folders to share" layer.
	/// </summary>
	private IsShareModeAndNoFolders isShareModeAndHasFolders;
	public event Action<ralveto.Project.Props5.Search.Condition> OnApplyClicked;
	public event Action<List<vim.MarkerSearchSet>> AddSetsToFindItemsAndOpenRequested;
	public event Action<List<vim.MarkerSearchSet>> OnUserRequested_AddSetsToFindItems;
	public event Action<SearchSetRowPresenter> Presenter_OnClick;
	public event Action<SearchSetRowPresenter> Presenter_OnDoubleClick;
	public event Action<SearchSetRowPresenter> Presenter_OnRightClick;
	public event Action<SearchSetRowPresenter> Presenter_OnActivateClicked;

	/// <summary>
	/// Name filter bound to the viewer's filter field in Awake; its change event calls
	/// RefreshFilterImpHandler.
	/// </summary>
	FilterImpl<string> filter = new FilterImpl<string>();

	/// <summary>
	/// Construction order matters: topLevelRows must exist before the builder, SelectionData and
	/// the folder flag take it, and context.selectionData must be set before EnterToDefaultMode.
	/// Context is a struct, so the mode receives a copy and would otherwise keep a null
	/// selectionData.
	/// </summary>
	private void Awake()
	{
		// The helper asks DragStartHandler whether a drag may start; the end callback ignores its
		// argument and drops at lastMousePos.
		dragAndDropHelper = new DragAndDropHelper(DragStartHandler, _ => { EndDragHandler(); });

		mainScrollViewportObs = new WidthChangeObserver(viewer.mainScroll.viewport);
		mainScrollViewportObs.OnChanged += RecalculateMainContentWidth;
		brokenStatusStrBuilder = new StringBuilder();

		// "All" combines both patterns so a single dialog can pick files of both kinds.
		importFilter = new Dictionary<string, string>
		{
			{ "All", "*.xml;*.vimsst" },
			{ "*.xml", "*.xml" },
			{ "*.vimsst", "*.vimsst" },
		};

		setsBuffer = new List<vim.MarkerSearchSet>();
		rowsBuffer = new List<SearchSetRowPresenter>();
		removeComparer = new RemoveComparer();
		evvirelSetSorter = new SSet.EvvirelSetSorter();

		InitHotkeys();

		context = new Context() { controller = this };

		// Scrolls the list while the pointer is near its top or bottom edge during a drag; state
		// changes light the border markers through WhileScroll_OnStateChanged.
		scrollWhileDrag = new SelInspector.ScrollOnBorder(viewer.mainScroll, viewer.mainScroll.viewport, 0.05f, false, true);
		scrollWhileDrag.OnUpdateState += WhileScroll_OnStateChanged;

		factory = new SearchSetFactory(viewer);
		topLevelRows = new List<SearchSetRowPresenter>();
		listBuilder = new SearchSetListBuilder(topLevelRows, this, viewer.linkedScrolls) { IsActive = IsActive };

		SelectionData = new SSet.SelectionData(topLevelRows);
		isShareModeAndHasFolders = new IsShareModeAndNoFolders(topLevelRows);
		isShareModeAndHasFolders.SetHandlerAndCall((value) => { viewer.NoFoldersForShareLayer.SetActive(value); });
		dragNDrop = new SSet.DragAndDropData(viewer.dropDownGhost, SelectionData);
		dragNDrop.OnStartDrag += DragAndDrop_OnStartDrag;
		dragNDrop.OnEndDrag += DragAndDrop_OnEndDrag;
		// Lets the drag data ask for a redraw without holding a reference to the builder.
		dragNDrop.RequestListBuilderSetDirty += listBuilder.SetDirty;

		context.selectionData = SelectionData;

		viewer.createFoldeeButton.onClick.AddListener(() => CreateFolder(false));

		viewer.openContextMenuButton.BeforeOpening += OpenContextMenuBtn_ClickHandler;
		viewer.importButton.onClick.AddListener(ImportButton_ClickHandler);
		viewer.exportButton.onClick.AddListener(ExportButton_ClickHandler);
		viewer.shareButton.onClick.AddListener(ShareBtn_ClickHandler);

		viewer.buttonApply.onClick.AddListener(Share_ApplyBtn_ClickHandler);
		viewer.buttonCancel.onClick.AddListener(Share_CancelBtn_ClickHandler);
		viewer.buttonBack.onClick.AddListener(Share_CancelBtn_ClickHandler);

		viewer.MainCheckbox.OnClicked += MainCheckbox_OnClick;

		viewer.ButtonShareModeCreateNewFolder.onClick.AddListener(ButtonShareModeCreateNewFolder_ClickHandler);

		canCreateFolder = new CanCreateFolder();
		canCreateFolder.SetHandlerAndCall((value) => viewer.createFoldeeButton.interactable = value);
		canShareSearchSet = new CanShareSearchSet();
		canShareSearchSet.SetHandlerAndCall(CanShareSearchSetsValueChangedHandler);

		// Adds and deletes also re-evaluate the no-folders flag; the change handler does not.
		vim.Marker.api.SearchSets.OnAdded += (list) =>
		{
			OnAddSearchSetHandler(list);
			isShareModeAndHasFolders.OnAddOrRemovedSets();
		};
		vim.Marker.api.SearchSets.OnChanged += OnChangeSearchSetHandler;
		vim.Marker.api.SearchSets.OnDeleted += (list) =>
		{
			OnDeleteSearchSetHandler(list);
			isShareModeAndHasFolders.OnAddOrRemovedSets();
		};
		LoadedProject.OnProjectWasChanged += LoadedProject_OnChangeCurrentProj;
		viewer.OnClickOnContentArea += OnClickNowhere;

		SelectionData.OnSelectionChanged += SelectionData_OnSelectionChanged;
		SelectionData.OnScrollToRowRequested += SelectionData_OnScrollToRowRequested;

		// Entered last, once every collaborator it may touch through context is built.
		EnterToDefaultMode();

		// On non-tablet devices the content header is hidden and the body is stretched up to fill
		// its space.
		if (!RuntimeProperties.IsTablet.Value)
		{
			viewer.ContentHeaderObject.SetActive(false);
			viewer.ContentBodyRT.offsetMax = new Vector2(viewer.ContentBodyRT.offsetMax.x, 0);
		}

		viewer.OnSizeChanged += Viewer_SizeChangeHandler;

		// With pending share changes Apply and Cancel are shown and Back is hidden, otherwise the
		// reverse.
		HasChangesInShareMode.SetHandlerAndCall((value) =>
		{
			viewer.buttonApply.gameObject.SetActive(value);
			viewer.buttonCancel.gameObject.SetActive(value);
			viewer.buttonBack.gameObject.SetActive(!value);
		});

		filter.OnFilterChanged += RefreshFilterImpHandler;
		// Connecting the request binds the filter to the viewer's text field, so edits there raise
		// OnFilterChanged.
		filter.ConnectRequest(new StringFilterRequest5(viewer.SimpliFilterView));
	}

	/// <summary>
	/// The builder ticks every frame, even when inactive, so pending redraws complete. The drag
	/// ghost follows the mouse whenever a drag is running.
	/// </summary>
	private void Update()
	{
		listBuilder.Tick();

		if (dragNDrop.IsDragging)
		{
			viewer.dropDownGhost.UpdatePositionByMouse();
		}
		if (IsActive)
		{
			mainScrollViewportObs.Tick();
			dragAndDropHelper.Tick();
		}
	}

	/// <summary>
	/// When shown, a dirty model is reloaded once and a redraw is always queued. The IsActive check
	/// runs before IsActive is overwritten, so the input window is closed only on a true
	/// visible-to-hidden change.
	/// </summary>
	public void SetVisible(bool value)
	{
		if (value)
		{
			if (currentDataIsDirty)
			{
				currentDataIsDirty = false;
				RefreshDrawedData();
			}
			listBuilder.SetDirty();
		}

		if (IsActive && !value)
		{
			inputWindowConnector.CallCloseWindow();
		}

		IsActive = value;
		viewer.SetVisible(value);
	}

	/// <summary>
	/// Returns a set only when exactly one row is selected, it is not a folder and CanEditSearchSet
	/// allows it; otherwise null.
	/// </summary>
	public MarkerSearchSet GetSelectedSetToUpdate()
	{
		MarkerSearchSet result = null;
		if (SelectionData.OnlyOneSelected)
		{
			var selectedPresenter = SelectionData.GetSelectedPresenter();
			if (selectedPresenter != null && !selectedPresenter.IsFolder && this.CanEditSearchSet(selectedPresenter))
			{
				result = selectedPresenter.markerSearchSet;
			}
		}
		return result;
	}

	private void ShareMode_SetHasChangedToTrue()
	{
		HasChangesInShareMode.Value = true;
	}

	private void ButtonShareModeCreateNewFolder_ClickHandler()
	{
		CreateFolder(defaultIsShared: true);
	}

	private void Viewer_SizeChangeHandler(Vector2 size)
	{
		RefreshTextRTSize(size, viewer.TextNoSharedFolderBody);
		RefreshTextRTSize(size, viewer.TextNoSharedFolderTitle);
	}

	/// <summary>
	/// The text is measured in a box 24 units narrower than the viewer, then its rect is given the
	/// full width and the measured height. For a viewer 300 wide, the text is measured within 276
	/// and sized 300 wide.
	/// </summary>
	private void RefreshTextRTSize(Vector2 size, Text text)
	{
		float width = 24;
		Vector2 messageMaxSize = new Vector2(size.x - width, 24);
		var messageHeight = UIHelperShared.GetPreferredHeight(text, in messageMaxSize);
		text.rectTransform.sizeDelta = new Vector2(size.x, messageHeight);
	}

	/// <summary>
	/// Enables the share button and reapplies the filter whenever the sharing permission changes.
	/// </summary>
	private void CanShareSearchSetsValueChangedHandler(bool value)
	{
		viewer.shareButton.interactable = value;

		ReapplyFilter();
	}

	private void ShareBtn_ClickHandler()
	{
		OnInteracted?.Invoke();

		// Without sharing rights, an error popup is shown and share mode is not entered.
		if (!canShareSearchSet.Value)
		{
			SingletonShared<IMessageBoxPopup>.Instance.ShowError(UserText.SS_HasntRightsToShare);
			return;
		}

		EnterToShareMode();
	}

	/// <summary>
	/// Share-mode edits live only on the rows, so Cancel restores each top-level row's shared flag
	/// from WasShared before returning to default mode.
	/// </summary>
	private void Share_CancelBtn_ClickHandler()
	{
		RefreshRowsIsSharedByWasShared();

		OnInteracted?.Invoke();
		EnterToDefaultMode();
	}

	/// <summary>
	/// Only top-level rows whose flag differs from WasShared are written. Each one's new share
	/// value is pushed to its whole subtree, and all changed sets go out in a single
	/// UpdateSearchSets call. A failed update is only logged, and default mode is entered either
	/// way.
	/// </summary>
	private void Share_ApplyBtn_ClickHandler()
	{
		if (canShareSearchSet.Value)
		{
			var changedSets = new List<vim.MarkerSearchSet>();
			foreach (var topLevelRow in topLevelRows)
			{
				if (topLevelRow.isSharedFolder != topLevelRow.WasShared)
				{
					SetIsFolderShared(folder: topLevelRow, value: topLevelRow.isSharedFolder, changedSets);
				}
			}

			var result = SSet.DataBridge.UpdateSearchSets(changedSets);
			if (!result.IsOk) { Debug.LogError($"Can't share search sets. Reason: {result}"); }

			EnterToDefaultMode();
			OnInteracted?.Invoke();
		}
		else // Just in case
		{
			Share_CancelBtn_ClickHandler();
		}
	}

	private void RefreshRowsIsSharedByWasShared()
	{
		foreach (var row in topLevelRows)
		{
			row.SetIsShared(row.WasShared);
		}
	}

	/// <summary>
	/// Acts only on top-level folders; anything else returns at once. Each row RunActionRecursive
	/// visits gets its share enum set to Workset or None and its shared flag updated. When
	/// changedSets is given, each of those sets is appended to it.
	/// </summary>
	private void SetIsFolderShared(SearchSetRowPresenter folder, bool value, List<vim.MarkerSearchSet> changedSets = null)
	{
		if (folder == null || !folder.IsFolder || folder.Parent != null) { return; }

		var shareValue = value ? vim.MarkerSearchSet.ShareEnum.Workset : vim.MarkerSearchSet.ShareEnum.None;
		folder.RunActionRecursive((child) =>
		{
			child.markerSearchSet.share = shareValue;
			child.SetIsShared(value);
			changedSets?.Add(child.markerSearchSet);
		}, false);
	}

	/// <summary>
	/// Opens every row that has the target somewhere below it, descending only into such rows, so
	/// the path down to the target becomes visible.
	/// </summary>
	private void ExpandPathByUser(SearchSetRowPresenter target)
	{
		foreach (var row in topLevelRows)
		{
			SetPresenterIsOpenedByUser(row, target);
		}
	}

	private void SetPresenterIsOpenedByUser(SearchSetRowPresenter row, SearchSetRowPresenter target)
	{
		if (row.HasChildRecursive(target.markerSearchSet.GUID))
		{
			row.SetIsOpen(true, true);

			foreach (var child in row.children)
			{
				SetPresenterIsOpenedByUser(child, target);
			}
		}
	}

	/// <summary>
	/// The option list is rebuilt on every opening, full when anything is selected and reduced
	/// otherwise, then handed to the menu.
	/// </summary>
	private void Init_ContextMenu()
	{
		if (contextMenuOptions == null)
			contextMenuOptions = new List<DropdownOptions>();
		else
			contextMenuOptions.Clear();

		if (SelectionData.AnySelected)
		{
			AddFullContextMenuOptions();
		}
		else
		{
			AddNoneSelectedContextMenuOptions();
		}

		viewer.contextMenu.SetOptions(contextMenuOptions);
	}

	/// <summary>
	/// The permissions are derived once per opening. hasReadOnly is true when change operations are
	/// allowed. Rename needs a single editable row, Delete needs every selected row to be editable,
	/// and Duplicate needs a single selection with no folder and no broken set.
	/// </summary>
	private void AddFullContextMenuOptions()
	{
		var selectedPresenters = SelectionData.GetAllSelectedPresenters();
		var hasReadOnly = !LoadedProject.AllChangeOperationsDisabled();

		var hasBroken = selectedPresenters.Find(r => r.IsBroken) != null;
		var hasFolder = selectedPresenters.Find(r => r.markerSearchSet.IsFolder()) != null;
		var hasSelected = SelectionData.AnySelected;
		var multiselection = hasSelected && SelectionData.MoreThanOneSelected;
		var canRename = hasReadOnly & hasSelected && SelectionData.OnlyOneSelected && CanEditSearchSet(selectedPresenters[0]);
		var canRemove = hasReadOnly && (selectedPresenters.Find(s => !CanEditSearchSet(s)) == null);
		var canDuplicate = hasReadOnly && !multiselection && !hasFolder && !hasBroken;
		// Share/Unshare is offered only when every selected row is a top-level folder and the user
		// may share.
		var isAllSharedFolders =
			hasReadOnly && canShareSearchSet.Value && hasSelected && selectedPresenters.TrueForAll(presenter => presenter.IsFolder && presenter.HierarchyLevel == 0);

		if (!multiselection)
		{
			// The single selected row's name is shown in upper case as a header entry.
			contextMenuOptions.Add(new DropdownOptions($"{selectedPresenters[0].Name.ToUpper()}:", null, viewer.selectedNameDropdownElement));
		}

		contextMenuOptions.Add(new DropdownOptions(string.Format(UserText.OpenIn, UserText.FindObjects), null, null, AddSelectedSetsToFindItems));
		contextMenuOptions.Add(new DropdownOptions(UserText.SS_FindAll, null, null, ActivateSelectedSetsRequest));

		if (isAllSharedFolders)
		{
			// setShare is true unless all selected folders are already shared. With two folders of
			// which one is shared, the entry reads Share and only the unshared folder is changed.
			var setShare = !selectedPresenters.TrueForAll(p => p.isSharedFolder);
			contextMenuOptions.Add(new DropdownOptions(setShare ? UserText.Share : UserText.Unshare, null, null, () =>
			{
				var changedSets = new List<vim.MarkerSearchSet>();
				foreach (var selectedPresenter in selectedPresenters)
				{
					if (selectedPresenter.isSharedFolder != setShare)
					{
						SetIsFolderShared(folder: selectedPresenter, value: setShare, changedSets);
					}
				}

				SSet.DataBridge.UpdateSearchSets(changedSets);
			}));
		}

		if (!multiselection)
		{
			contextMenuOptions.Add(new DropdownOptions(UserText.Rename, null, null, () => RenamePresenter(selectedPresenters[0]), isInteractable: canRename));
		}

		AddCreateFolderOption();
		if (!RuntimeProperties.IsTablet.Value)
		{
			contextMenuOptions.Add(new DropdownOptions(UserText.Export, null, null, ExportButton_ClickHandler));
		}
		contextMenuOptions.Add(new DropdownOptions(UserText.Delete, null, null, () => RemovePresenters(selectedPresenters), isInteractable: canRemove));
		contextMenuOptions.Add(new DropdownOptions(UserText.Duplicate, null, null, DuplicateSet, isInteractable: canDuplicate));

		AddBatchSearchSetsOption();

		// Visual operations are offered only when no selected set is broken.
		if (!hasBroken)
		{
			LSingleton<AppearanceProfilerFilterData>.Instance.BuildVisualOptionsList(contextMenuOptions, ApplyVisualOperationToSelectedSets, 1);
		}
		if (multiselection)
		{
			contextMenuOptions.Add(new DropdownOptions(string.Format(UserText.Properties_ItemsSelectedMessage, SelectionData.SelectedCount), dropDownBtnPf: viewer.countSelectedDropdownElement));
		}
	}

	private void AddNoneSelectedContextMenuOptions()
	{
		AddCreateFolderOption();
		AddBatchSearchSetsOption();
	}

	private void AddCreateFolderOption()
	{
		contextMenuOptions.Add(new DropdownOptions(UserText.SS_CreateFolder, null, null, () => CreateFolder(false), isInteractable: canCreateFolder.Value));
	}

	private void AddBatchSearchSetsOption()
	{
		contextMenuOptions.Add(new DropdownOptions(UserText.Properties_BatchCreateSearchSets, null, null, OpenBatchCreateSearchSetsPopup));
	}

	/// <summary>
	/// The confirmed name is made unique among the row's siblings and assigned at once. If the
	/// update reports failure, the old name is restored.
	/// </summary>
	private void RenamePresenter(SearchSetRowPresenter presenter)
	{
		WaitForNewName(UserText.SS_Renaming, UserText.SS_EnterTheNewName, presenter.markerSearchSet.Name, (newName) =>
		{
			var oldName = presenter.markerSearchSet.Name;
			newName = GetUniqName(newName, parent: presenter.Parent);

			presenter.markerSearchSet.Name = newName;
			Action<bool> onComplete = (done) => { if (!done) presenter.markerSearchSet.Name = oldName; };
			List<vim.MarkerSearchSet> changedSetList = new List<vim.MarkerSearchSet> { presenter.markerSearchSet };
			SSet.DataBridge.UpdateSearchSets(changedSetList, onComplete);
		});
	}

	/// <summary>
	/// Blocks only rows flagged as shared folders when the user lacks sharing rights; every other
	/// row is editable here.
	/// </summary>
	private bool CanEditSearchSet(SearchSetRowPresenter row)
	{
		if (row.isSharedFolder && !canShareSearchSet.Value)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Builds one condition from the selected sets, with selected folders expanded into their sets,
	/// then dispatches on the operation. Results other than DONE and DONE_WITH_ERRORS are ignored.
	/// Color statistics are recorded per picked color in CallColorPickerForSelectedSets rather than
	/// here.
	/// </summary>
	private void ApplyVisualOperationToSelectedSets(SceneBuilder.VisualOperationEnum op)
	{
		var sets = SelectionData.GetSelectedSearchSetsOrSetsFromSelectedFolders();
		SSet.DataBridge.BuildConditionList(ralveto.Project.Props5.Search.Set.ResolutionEnum.Any, sets, (result, condition, errors) =>
		{
			if (result == SSet.DataBridge.BuildListResult.DONE)
			{
				switch (op)
				{
					case SceneBuilder.VisualOperationEnum.ChooseColor:
						CallColorPickerForSelectedSets(condition);
						break;

					case SceneBuilder.VisualOperationEnum.Transparency:
						{
							Statistics.AddVisualOPStat(StatActionType.ApplyVisualOperation, op);
							CallTransparencyMenu(condition);
						}
						break;

					case SceneBuilder.VisualOperationEnum.IsolateInTransparency:
						{
							Statistics.AddVisualOPStat(StatActionType.ApplyVisualOperation, op);
							SSet.DataBridge.ApplyVisualOperationWithIsolateDialog(condition, SceneBuilder.VisualOpData.DefaultIsolateInTransparency());
						}
						break;

					default:
						{
							Statistics.AddVisualOPStat(StatActionType.ApplyVisualOperation, op);
							SSet.DataBridge.ApplyVisualOperationWithIsolateDialog(condition, SceneBuilder.VisualOpData.CreateParametless(op));
						}
						break;
				}
			}
			else if (result == SSet.DataBridge.BuildListResult.DONE_WITH_ERRORS)
			{
				Trace.Warning(errors.FormStringGeneric("\n"));
			}
		});
	}

	/// <summary>
	/// The transparency dropdown opens at the context menu entry that was clicked, or at the mouse
	/// when there is none.
	/// </summary>
	private void CallTransparencyMenu(ralveto.Project.Props5.Search.SetCondition condition)
	{
		var dropdown = viewer.DropdownTransparencyPicker;
		var options = Scene3DHelper.CreateDropdownLocalizedOptions(
			level => HandleTransparencyPicked(condition, level),
			() => HandleResetTransparency(condition)
		);
		dropdown.SetOptions(options);

		var rt = viewer.contextMenu.LastClickedElement;
		if (rt != null)
		{
			dropdown.OpenByRectWithoutOffsets(rt.transform as RectTransform);
		}
		else
		{
			dropdown.OpenByMouse();
		}
	}

	private void HandleResetTransparency(ralveto.Project.Props5.Search.SetCondition condition)
	{
		SSet.DataBridge.ApplyVisualOperation(condition, SceneBuilder.VisualOpData.CreateParametless(SceneBuilder.VisualOperationEnum.VisualReset));
	}

	private void HandleTransparencyPicked(ralveto.Project.Props5.Search.SetCondition condition, TransparencyV5.Level level)
	{
		SSet.DataBridge.ApplyVisualOperation(condition, SceneBuilder.VisualOpData.CreateTransparency(level));
	}

	/// <summary>
	/// Each picked color is applied at once and recorded. Closing the picker calls
	/// ApplyVisualOperationToSelectedSets with ColorReset, which rebuilds the condition from the
	/// selection current at that moment and goes through the default branch.
	/// </summary>
	private void CallColorPickerForSelectedSets(ralveto.Project.Props5.Search.SetCondition condition)
	{
		Action onOpened = () => { };
		Action onClose = () => ApplyVisualOperationToSelectedSets(SceneBuilder.VisualOperationEnum.ColorReset);
		Action<Color32> onChangeColor = color =>
		{
			Statistics.AddVisualOPStat(StatActionType.ApplyVisualOperation, SceneBuilder.VisualOperationEnum.ChooseColor);
			SSet.DataBridge.ApplyVisualOperation(condition, SceneBuilder.VisualOpData.CreateColor(color));
		};
		ColorPickerScreen.Instance.OpenWithLastUsedColor(onOpened, onClose, onChangeColor);
	}

	/// <summary>
	/// Does nothing when nothing is selected, so the menu never opens empty from this path.
	/// </summary>
	private void OpenContextMenu()
	{
		if (!SelectionData.AnySelected)
		{
			return;
		}

		viewer.contextMenu.OpenByMouse();
	}

	/// <summary>
	/// Refuses silently if any row passed in is not editable. After confirmation, the rows actually
	/// removed come from SelectionData.GetRowsForRemove, not from the argument. They are sorted
	/// deepest first (levels 0, 2, 1 become 2, 1, 0) and removed in one call, and the selection is
	/// cleared.
	/// </summary>
	private void RemovePresenters(List<SearchSetRowPresenter> selectedPresetners)
	{
		if (selectedPresetners.Count > 0 && (selectedPresetners.Find(s => !CanEditSearchSet(s)) == null))
		{
			SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(UserText.DeleteSelectedItemsMessage, UserText.Delete, UserText.Cancel,
					(value) =>
					{
						if (value)
						{
							rowsBuffer.Clear();
							SelectionData.GetRowsForRemove(rowsBuffer);
							rowsBuffer.Sort(removeComparer);
							setsBuffer.Clear();
							foreach (var row in rowsBuffer)
							{
								setsBuffer.Add(row.markerSearchSet);
							}
							SSet.DataBridge.RemoveSearchSets(setsBuffer);
							SelectionData.ClearSelection();
							setsBuffer.Clear();
							rowsBuffer.Clear();
						}
					});
		}
	}

	/// <summary>
	/// Marks the builder dirty before switching it into dragging state; on end the state is
	/// switched back first, then a redraw is queued and the edge markers are hidden.
	/// </summary>
	private void DragAndDrop_OnStartDrag()
	{
		listBuilder.SetDirty();
		listBuilder.SetIsDraggingState(value: true);
	}

	private void DragAndDrop_OnEndDrag()
	{
		listBuilder.SetIsDraggingState(value: false);
		listBuilder.SetDirty();
		viewer.TopScrollBorder.SetActive(false);
		viewer.BottomScrollBorder.SetActive(false);
	}

	/// <summary>
	/// While inactive, only the dirty flag is set. While active, a known GUID updates and releases
	/// its existing row, and an unknown one spawns a root row that RefreshParent then moves. A
	/// parent must already exist or come earlier in the list for its child to be nested. Every
	/// active add also marks share mode as changed.
	/// </summary>
	private void OnAddSearchSetHandler(List<vim.MarkerSearchSet> sets)
	{

		if (!IsActive)
		{
			currentDataIsDirty = true;
		}
		else
		{
			// ToDictionary throws if two rows carry the same GUID, so every row must have a
			// distinct GUID.
			var guidToPresenterMap = GetGuidToPresenterMap(SelectionData);
			foreach (var set in sets)
			{
				if (guidToPresenterMap.TryGetValue(set.GUID, out var presenter))
				{
					presenter.UpdateSet(set);
					presenter.Release();
				}
				else
				{
					presenter = SpawnData(set);
					guidToPresenterMap.Add(set.GUID, presenter);
				}

				RefreshParent(presenter, guidToPresenterMap);
			}
			SortAllRows();
			listBuilder.SetSharedMode(CurrentState == SSet.StateEnum.Share);
			RefreshBrokenState();
			RefreshIsShareState();

			ShareMode_SetHasChangedToTrue();
		}

		// Width and filter are refreshed even while inactive.
		RecalculateMainContentWidth();

		ReapplyFilter();
	}

	private static void PlayCreatingAnimation(SearchSetRowPresenter presenter)
	{
		presenter.PlayCreateAnimation();
	}

	/// <summary>
	/// The filter is reapplied first, even while inactive. For each deleted set known here, its row
	/// and the rows below it are released, and the row is detached from the parent named by the
	/// set's ParentGUID or from the root list. The selection is refreshed only if a deleted row
	/// itself was selected.
	/// </summary>
	private void OnDeleteSearchSetHandler(List<vim.MarkerSearchSet> sets)
	{
		ReapplyFilter();

		if (!IsActive)
		{
			currentDataIsDirty = true;
			return;
		}

		bool selectionIsDirty = false;

		var guidToPresenterMap = GetGuidToPresenterMap(SelectionData);
		foreach (var set in sets)
		{
			if (guidToPresenterMap.TryGetValue(set.GUID, out var presenter))
			{
				if (presenter.IsSelected) { selectionIsDirty = true; }

				presenter.RunActionRecursive((child) =>
				{
					child.Release();
				}, false);
				if (guidToPresenterMap.TryGetValue(set.ParentGUID, out var parent))
				{
					parent.RemoveChild(presenter);
				}
				else
				{
					topLevelRows.Remove(presenter);
				}
			}
		}

		if (selectionIsDirty)
		{
			SelectionData.RefreshSelection(SSet.SelectionData.ChangesSource.Default);
		}

		listBuilder.SetDirty();

		RefreshBrokenState();
		RefreshIsShareState();

		RecalculateMainContentWidth();
	}

	/// <summary>
	/// For each known set, RefreshParent runs before UpdateSet, so it reads the ParentGUID of the
	/// row's current markerSearchSet. Afterwards the rows are re-sorted and re-flagged, and the
	/// width and filter are recomputed.
	/// </summary>
	private void OnChangeSearchSetHandler(List<vim.MarkerSearchSet> sets)
	{
		if (!IsActive)
		{
			currentDataIsDirty = true;
			return;
		}

		var guidToPresenterMap = GetGuidToPresenterMap(SelectionData);
		foreach (var set in sets)
		{
			if (guidToPresenterMap.TryGetValue(set.GUID, out var presenter))
			{
				RefreshParent(presenter, guidToPresenterMap);

				presenter.UpdateSet(set);

				presenter.RunActionRecursive((child) =>
				{
					child.Release();
				}, false);
			}
		}

		SortAllRows();
		RefreshBrokenState();
		RefreshIsShareState();

		RecalculateMainContentWidth();

		ReapplyFilter();
	}

	/// <summary>
	/// The old parent is found by scanning every row's children, and the new parent by ParentGUID.
	/// A missing or empty parent GUID puts the row at the root at level 0. Nothing happens when
	/// both parents are the same.
	/// </summary>
	private void RefreshParent(SearchSetRowPresenter presenter, Dictionary<Guid, SearchSetRowPresenter> guidToPresenterMap)
	{
		var oldParent = guidToPresenterMap.Values.FirstOrDefault(row => row.children.Contains(presenter));
		guidToPresenterMap.TryGetValue(presenter.markerSearchSet.ParentGUID, out var newParent);
		if (oldParent == newParent) { return; }

		if (oldParent == null) { topLevelRows.Remove(presenter); }
		else { oldParent.RemoveChild(presenter); }

		if (newParent == null)
		{
			topLevelRows.Add(presenter);
			presenter.SetHierarchyLevel(0);
			presenter.Parent = null;
		}
		else
		{
			newParent.AddChild(presenter);
			presenter.Parent = newParent;
		}
	}

	private static Dictionary<Guid, SearchSetRowPresenter> GetGuidToPresenterMap(SSet.SelectionData selectionData)
	{
		return selectionData.GetEnumerationOfAll().ToDictionary(presenter => presenter.markerSearchSet.GUID, presenter => presenter);
	}

	/// <summary>
	/// Each root's rows are pushed by StartBuildIsBrokenStack and refreshed in reverse of the push
	/// order.
	/// </summary>
	private void RefreshBrokenState()
	{
		var stack = new Stack<SearchSetRowPresenter>();
		foreach (var topLevelRow in topLevelRows)
		{
			stack.Clear();
			topLevelRow.StartBuildIsBrokenStack(stack);
			while (stack.Count > 0)
			{
				var row = stack.Pop();
				row.RefreshIsBrokenReasons();
			}
		}

	}

	private void SelectionData_OnScrollToRowRequested(SearchSetRowPresenter row)
	{
		ScrollTo(row);
	}

	private void OnClickNowhere()
	{
		OnInteracted?.Invoke();
		SelectionData.ClearSelection();
	}

	/// <summary>
	/// Folder creation is blocked while filter text is present. Clearing the filter restores each
	/// row's user-chosen open state and unhides all rows. The main checkbox returns only on tablets
	/// in default mode.
	/// </summary>
	private void RefreshFilterImpHandler()
	{
		OnInteracted?.Invoke();

		canCreateFolder.SetIsBlockedByFilter(!viewer.SimpliFilterView.IsNullOrEmpty);

		if (viewer.SimpliFilterView.IsNullOrEmpty)
		{
			foreach (var row in topLevelRows)
			{
				row.RunActionRecursive((r) =>
				{
					r.ReturnToUserOpenState();

					r.isFilteredBySearching = false;
				}, false);
			}
			viewer.MainCheckbox.gameObject.SetActive(RuntimeProperties.IsTablet.Value && currentMode?.currentState == SSet.StateEnum.Default);
		}
		else
		{
			ReapplyFilter();
		}

		listBuilder.SetDirty();
	}

	/// <summary>
	/// With an empty filter nothing changes. Otherwise every row is re-flagged, the selected row's
	/// branch is opened and scrolled into view, and the main checkbox is hidden.
	/// </summary>
	private void ReapplyFilter()
	{
		OnInteracted?.Invoke();
		if (viewer.SimpliFilterView.IsNullOrEmpty)
		{
			return;
		}

		// Add "IsOpen Flags" relative to filtering
		foreach (var row in topLevelRows)
		{
			PassFilter(row);
		}

		if (SelectionData.AnySelected)
		{
			var selected = SelectionData.GetSelectedPresenter();
			OpenBranch(selected);
			ScrollTo(selected);
		}

		viewer.MainCheckbox.gameObject.SetActive(false);
		listBuilder.SetDirty();
	}

	/// <summary> Check does row passed your filter </summary>
	/// <returns> True if item or one of its childs passed filter </returns>
	private bool PassFilter(SearchSetRowPresenter presenter)
	{
		// `|=` always evaluates PassFilter(child), so every descendant is re-flagged even after a
		// match is found.
		bool passFilterByChilds = false;
		if (presenter.children != null)
		{
			foreach (var child in presenter.children)
			{
				passFilterByChilds |= PassFilter(child);
			}
		}
		// Example: folder "A" holds "beam" and "col", and the filter matches only "beam". "beam"
		// passes, "col" is hidden, and "A" passes through its child and is opened.
		bool result = passFilterByChilds || filter.PassFilter(presenter.Name);

		presenter.isFilteredBySearching = !result;
		presenter.SetIsOpen(passFilterByChilds, false);

		return result;
	}

	/// <summary>
	/// A state of 1 lights the top marker, -1 the bottom one, and any other value neither.
	/// </summary>
	private void WhileScroll_OnStateChanged()
	{
		int verscroll = scrollWhileDrag.verScrolling;
		viewer.TopScrollBorder.SetActive(verscroll == 1);
		viewer.BottomScrollBorder.SetActive(verscroll == -1);
	}

	/// <summary>
	/// With nothing selected it selects all; with some or all selected it clears the selection.
	/// </summary>
	private void MainCheckbox_OnClick()
	{
		if (selectionState == SearchSetPickerComponent.MultistateCheckbox.eCheckboxState.None)
		{
			SelectionData.SelectAll(SSet.SelectionData.ChangesSource.User);
		}
		else
		{
			SelectionData.ClearSelection();
		}
	}

	private void OpenContextMenuBtn_ClickHandler()
	{
		Init_ContextMenu();

		OnInteracted?.Invoke();
	}

	/// <summary>
	/// Ignored when the new project is null. The filter text is cleared and the rows are rebuilt
	/// now or on the next show. The last selected set is forgotten, and import is enabled only when
	/// changes are allowed.
	/// </summary>
	private void LoadedProject_OnChangeCurrentProj(ralveto.Project from, ralveto.Project to)
	{
		if (to != null)
		{
			// Clear filter state
			viewer.SimpliFilterView.Clear();
			if (IsActive)
			{
				RefreshDrawedData();
			}
			else
			{
				currentDataIsDirty = true;
			}

			LastSelectedSearchSet = null;
			viewer.importButton.interactable = !LoadedProject.AllChangeOperationsDisabled();
			SelectionData.ClearSelection();
		}
	}

	/// <summary>
	/// Releases every row, loads all sets flat at the root, then nests them and recomputes the
	/// broken and shared flags. BuildHierarchy relies on every row already being spawned so parents
	/// can be found.
	/// </summary>
	private void RefreshDrawedData()
	{
		foreach (var topLevelRow in topLevelRows)
		{
			topLevelRow.RunActionRecursive((r) =>
			{
				r.Release();
			}, false);
		}
		topLevelRows.Clear();

		List<MarkerSearchSet> markerData = new List<vim.MarkerSearchSet>();
		SSet.DataBridge.LoadSearchSets(markerData);

		SpawnSearchSets(markerData);
		markerData.Clear();

		BuildHierarchy();
		RefreshBrokenState();
		RefreshIsShareState();
	}

	/// <summary>
	/// Each root's shared state is copied onto its whole subtree, so descendants always show the
	/// state of their top-level row.
	/// </summary>
	private void RefreshIsShareState()
	{
		foreach (var row in topLevelRows)
		{
			bool isShared = row.markerSearchSet.IsShared();
			row.RunActionRecursive((r) => r.SetIsShared(isShared), false);
		}
	}

	/// <summary>
	/// Iterates a snapshot because rows are moved out of topLevelRows inside the loop. A row whose
	/// parent exists is attached and its share value aligned to the parent's. A shared non-folder
	/// left at the root is reset to None. All adjusted sets are saved in one call, and the HashSet
	/// keeps each set only once.
	/// </summary>
	private void BuildHierarchy()
	{
		var topRows = topLevelRows.ToArray();
		var affectedSets = new HashSet<vim.MarkerSearchSet>();

		foreach (var row in topRows)
		{
			var parent = SelectionData.FindRowByGUID(row.markerSearchSet.ParentGUID);

			// Move set from root to folder
			if (parent != null)
			{
				topLevelRows.Remove(row);
				parent.AddChild(row);
				row.Parent = parent;

				if (row.Parent.markerSearchSet.share != row.markerSearchSet.share)
				{
					SetIsShareToSetAndChildren(row, row.Parent.markerSearchSet.share, affectedSets);
				}
			}
			// Set in root
			else if (!row.IsFolder && row.markerSearchSet.IsShared())
			{
				row.markerSearchSet.share = vim.MarkerSearchSet.ShareEnum.None;
				affectedSets.Add(row.markerSearchSet);
			}
		}

		SortAllRows();

		if (affectedSets.Count > 0)
		{
			SSet.DataBridge.UpdateSearchSets(affectedSets.ToList());
		}
	}

	/// <summary>
	/// Recursion skips children whose share already matches, and their descendants with them.
	/// Setting a folder to None leaves a None child's subtree untouched.
	/// </summary>
	private void SetIsShareToSetAndChildren(SearchSetRowPresenter set, vim.MarkerSearchSet.ShareEnum share, HashSet<vim.MarkerSearchSet> affectedSets = null)
	{
		set.markerSearchSet.share = share;
		affectedSets?.Add(set.markerSearchSet);
		if (set.children != null && set.children.Count > 0)
		{
			foreach (var child in set.children)
			{
				if (child.markerSearchSet.share != share)
				{
					SetIsShareToSetAndChildren(child, share, affectedSets);
				}
			}
		}
	}

	/// <summary>
	/// Roots and every child list are sorted with SearchSetComparer, then a redraw is queued.
	/// </summary>
	private void SortAllRows()
	{
		topLevelRows.Sort((presenter, rowPresenter) => SearchSetComparer(presenter, rowPresenter));

		foreach (var topLevelRow in topLevelRows)
		{
			topLevelRow.RunActionRecursive(r => r.children.Sort((presenter, rowPresenter) => SearchSetComparer(presenter, rowPresenter)), false);
		}
		listBuilder.SetDirty();
	}

	/// <summary>
	/// The parent comes from the selection. A root folder gets a share checkbox if the user may
	/// share, or an info text otherwise. A nested folder gets a text naming its top-level ancestor
	/// and whether that ancestor is shared.
	/// </summary>
	private void CreateFolder(bool defaultIsShared)
	{
		OnInteracted?.Invoke();

		var parent = GetParentFolderForNewSet();
		var parentGUID = parent != null ? parent.markerSearchSet.GUID : Guid.Empty;

		Action<string, bool> onDone = (name, shareNewFolder) =>
		{
			// The name is made unique among the parent's children at confirm time, not when the
			// popup opened.
			name = GetUniqName(name, parent);

			var set = new vim.MarkerSearchSet(vim.MarkerSearchSet.NodeRole.Folder, name);
			set.ParentGUID = parentGUID;
			set.share = shareNewFolder ? vim.MarkerSearchSet.ShareEnum.Workset : vim.MarkerSearchSet.ShareEnum.None;

			OpenBranch(parent);
			SSet.DataBridge.AddSearchSets(new List<MarkerSearchSet> { set });

			// The row is looked up right after the add; if it is not found, the open, scroll and
			// animation steps are skipped.
			var presenter = SelectionData.FindRowByGUID(set.GUID);
			if (presenter != null)
			{
				OpenBranch(presenter);
				ScrollTo(presenter);
				PlayCreatingAnimation(presenter);
			}
		};

		Action onCancel = () => { };

		if (parent == null)
		{
			if (canShareSearchSet.Value)
			{
				Singleton<SSet.InputPopupWithCheckbox>.Instance.OpenWithCheckbox(
					UserText.SS_CreateFolder_NewFolder,
					UserText.SS_CreateFolder_EnterFolderName,
					UserText.SS_CreateFolder_CheckboxText,
					defaultIsShared,
					onDone,
					onCancel);
			}
			else
			{
				Singleton<SSet.InputPopupWithCheckbox>.Instance.OpenWithInfo(
					UserText.SS_CreateFolder_NewFolder,
					UserText.SS_CreateFolder_EnterFolderName,
					UserText.SS_CreateFolder_HasNotRightsToCreateSharedFolder,
					onDone,
					onCancel);
			}
		}
		else
		{
			var anyParent = GetTopLevelParent(parent);
			var additionalText = anyParent.isSharedFolder ? UserText.SS_CreateFolder_CreateFolderInSharedFolder : UserText.SS_CreateFolder_CreateFolderInNonsharedFolder;
			additionalText = string.Format(additionalText, anyParent.Name);

			Singleton<SSet.InputPopupWithCheckbox>.Instance.OpenWithInfo(
				UserText.SS_CreateFolder_NewFolder,
				UserText.SS_CreateFolder_EnterFolderName,
				additionalText,
				onDone,
				onCancel);
		}
	}

	/// <summary>
	/// Walks Parent links up to the root row; null in gives null out.
	/// </summary>
	private SearchSetRowPresenter GetTopLevelParent(SearchSetRowPresenter presenter)
	{
		if (presenter == null)
		{
			return null;
		}

		var anyParent = presenter;
		while (anyParent.Parent != null)
		{
			anyParent = anyParent.Parent;
		}
		return anyParent;
	}

	/// <summary>
	/// Sibling names come from the parent's children, or from the roots when parent is null, and
	/// are passed to DocumentHelperShared.GenerateNewName.
	/// </summary>
	public string GetUniqName(string name, SearchSetRowPresenter parent)
	{
		var existingNames = GetExistingNamesInParent(parent).Keys.ToList();
		return DocumentHelperShared.GenerateNewName(name, existingNames);
	}

	/// <summary>
	/// Keyed by name, so duplicate sibling names collapse to one entry holding the last GUID.
	/// </summary>
	private IDictionary<string, Guid> GetExistingNamesInParent(SearchSetRowPresenter parent)
	{
		var existingNamesPairs = new Dictionary<string, Guid>();
		if (parent != null)
		{
			foreach (var child in parent.children)
			{
				existingNamesPairs[child.Name] = child.GUID;
			}
		}
		else
		{
			foreach (var row in topLevelRows)
			{
				existingNamesPairs[row.Name] = row.GUID;
			}
		}

		return existingNamesPairs;
	}

	/// <summary>
	/// Opens the row if it is a folder, then every ancestor; a redraw is queued even for null.
	/// </summary>
	private void OpenBranch(SearchSetRowPresenter presenter)
	{
		if (presenter != null)
		{
			if (presenter.IsFolder)
			{
				presenter.SetIsOpen(true, false);
			}
			if (presenter.Parent != null)
			{
				OpenBranch(presenter.Parent);
			}
		}
		listBuilder.SetDirty();
	}

	/// <summary>
	/// Only user-driven changes while active forward the sets to find items and record the last
	/// one. The export button and main checkbox are refreshed for every source.
	/// </summary>
	private void SelectionData_OnSelectionChanged(SSet.SelectionData.ChangesSource source)
	{
		if (source == SSet.SelectionData.ChangesSource.User && IsActive)
		{
			List<MarkerSearchSet> userSelectedSets = SelectionData.GetSelectedSearchSetsOrSetsFromSelectedFolders();
			if (userSelectedSets.Count > 0)
			{
				OnUserRequested_AddSetsToFindItems?.Invoke(userSelectedSets);
				LastSelectedSearchSet = userSelectedSets[userSelectedSets.Count - 1];
			}
		}
		var anySelected = SelectionData.AnySelected;
		viewer.exportButton.interactable = anySelected;

		RefreshMaincheckboxState();
	}

	/// <summary>
	/// Walks the whole tree, collapsed rows included, and stops once both a selected and an
	/// unselected row are seen. All rows selected gives All, none gives None, and a mix gives Some.
	/// </summary>
	private void RefreshMaincheckboxState()
	{
		var hasSelected = false;
		var hasUnselected = false;
		foreach (var presenter in topLevelRows)
		{
			CheckRow(presenter, ref hasSelected, ref hasUnselected);
			if (hasSelected && hasUnselected) { break; }
		}

		if (!hasSelected)
		{
			selectionState = SearchSetPickerComponent.MultistateCheckbox.eCheckboxState.None;
		}
		else if (!hasUnselected)
		{
			selectionState = SearchSetPickerComponent.MultistateCheckbox.eCheckboxState.All;
		}
		else
		{
			selectionState = SearchSetPickerComponent.MultistateCheckbox.eCheckboxState.Some;
		}
		viewer.MainCheckbox.SetState(selectionState);
	}

	private void CheckRow(SearchSetRowPresenter row, ref bool hasSelected, ref bool hasUnselected)
	{
		if (row.IsSelected) { hasSelected = true; }
		else { hasUnselected = true; }

		foreach (var child in row.children)
		{
			if (hasSelected && hasUnselected) { return; }

			CheckRow(child, ref hasSelected, ref hasUnselected);
		}
	}

	/// <summary>
	/// The target folder is chosen after the dialog returns, from the selection current at that
	/// moment. The statistic is recorded when the button is clicked, whether or not files are
	/// picked.
	/// </summary>
	private void ImportButton_ClickHandler()
	{
		OnInteracted?.Invoke();

		NativeDialogs.OpenSelectFileDialog((state, files) =>
		{
			if (state)
			{
				var parent = GetParentFolderForNewSet();
				vim.MarkerSearchSet mss = parent != null ? parent.markerSearchSet : null;
				StartImport(files, mss);
			}
		}, importFilter, true);
		Statistics.AddStat(StatActionType.ImportSearchSetClick);
	}

	/// <summary>
	/// Both kinds of file are split out by exact extension. Each native file is imported and sorted
	/// under the target GUID, its sets are collected, and all of them are added in one call. The
	/// `out` argument replaces importedSetsBuffer with the list Import returns.
	/// </summary>
	private async void StartImport(string[] files, vim.MarkerSearchSet parent)
	{
		if (importedSetsBuffer == null)
		{
			importedSetsBuffer = new List<MarkerSearchSet>();
		}

		importedSetsBuffer.Clear();
		setsBuffer.Clear();
		var parentGuid = parent != null ? parent.GUID : Guid.Empty;
		var natisFiles = EnumerationOfNavisProjects(files, navisSearchSetExt);
		var evvirelFiles = EnumerationOfNavisProjects(files, evvirelSearchSetExt);

		if(natisFiles.Any())
		{
			// The sets returned from the XML import each get a new GUID through AddNavisSets; they
			// are not added to setsBuffer.
			var result = await vim.Marker.api.SearchSets.ImportNwExchange(natisFiles, parent);
			AddNavisSets(result);
		}

		foreach (var importMarkerFilePath in evvirelFiles)
		{
			importedSetsBuffer.Clear();
			vim.Marker.api.SearchSets.Import(importMarkerFilePath, out importedSetsBuffer);

			evvirelSetSorter.RefreshAndSort(importedSetsBuffer, parentGuid);
			setsBuffer.AddRange(importedSetsBuffer);
		}

		// Only sets placed at the root or under an existing row get a unique name; sets nested
		// under other imported sets keep their names. Every imported set is made unshared.
		foreach (var importedSet in setsBuffer)
		{
			var importParent = SelectionData.FindRowByGUID(importedSet.ParentGUID);
			if (importedSet.ParentGUID == Guid.Empty || importParent != null)
			{
				importedSet.Name = GetUniqName(importedSet.Name, importParent);
			}
			importedSet.share = vim.MarkerSearchSet.ShareEnum.None;
		}

		SSet.DataBridge.AddSearchSets(setsBuffer);
		var presenter = SelectionData.FindRowByGUID(parentGuid);
		if (presenter != null)
		{
			OpenBranch(presenter);
		}

		setsBuffer.Clear();
	}

	private void AddNavisSets(List<vim.MarkerSearchSet> sets)
	{
		foreach (var set in sets)
		{
			vim.Marker.api.SearchSets.AssignNewGuid(set);
		}
	}

	/// <summary>
	/// Lazy and exact-match on the extension; used for both file kinds, and re-scans the array each
	/// time it is enumerated.
	/// </summary>
	private IEnumerable<string> EnumerationOfNavisProjects(string[] files, string extension)
	{
		foreach(var file in files)
		{
			if(Path.GetExtension(file) == extension)
			{
				yield return file;
			}
		}
	}

	/// <summary>
	/// With exactly one row selected, a folder is the parent and a set gives its own parent, which
	/// may be null. With none or several selected the root is used. A shared parent without sharing
	/// rights also falls back to the root.
	/// </summary>
	private SearchSetRowPresenter GetParentFolderForNewSet()
	{
		SearchSetRowPresenter parent = null;
		if (SelectionData.OnlyOneSelected)
		{
			var selectedPresenter = SelectionData.GetSelectedPresenter();
			if (selectedPresenter != null)
			{
				if (selectedPresenter.IsFolder)
				{
					parent = selectedPresenter;
				}
				else
				{
					parent = selectedPresenter.Parent;
				}
			}
			else
			{
				Debug.LogError("Unhandled error");
			}
		}

		if (parent != null && parent.isSharedFolder && !canShareSearchSet.Value)
		{
			parent = null;
		}

		return parent;
	}

	/// <summary>
	/// Collects the selected rows plus everything below them. The suggested file name is the single
	/// set's name, or the project title with " searchsets" when there are zero or several sets.
	/// setsBuffer is cleared in the save callback only when the user confirms a path.
	/// </summary>
	private void ExportButton_ClickHandler()
	{
		setsBuffer.Clear();
		foreach (var topLevelRow in topLevelRows)
		{
			CollectExportSets(topLevelRow, setsBuffer, needAdd: false);
		}

		// This local filter shadows the name-filter field for the rest of the method.
		var filter = NativeDialogs.MakeExtensionFilterString(new NativeDialogs.ExtensionFilter(evvirelSearchSetExtExport, evvirelSearchSetExtExport));
		Action<bool, string> onSelectedFilePath = async (result, path) =>
		{
			if (result)
			{
				// Export runs through the scene operations queue, using the project-or-app
				// cancellation token. On success the file is revealed; on failure the error is
				// logged and shown.
				var opResult = await SceneOperationsQueue.Instance.EnqueueThreadingOperation("Export search set", cancel => vim.Marker.api.SearchSets.ExportAsync(path, setsBuffer, ProjectHelperShared.ProjectOrAppCancellationToken));
				if (opResult.IsOk)
				{
					TypeHelperShared.TryShowPathInExplorer(path);
				}
				else
				{
					Debug.LogError($"Can't export sets. Result {opResult}");
					SingletonShared<IMessageBoxPopup>.Instance.ShowError(UserText.SS_CantDownloadSearchSetsForExport);
				}
				setsBuffer.Clear();
			}
		};
		string initialFileName = string.Empty;
		if (setsBuffer.Count == 1)
		{
			initialFileName = ProjectHelperShared.ReplaceInvalidCharsInFileOrFolderName(setsBuffer[0].Name);
		}
		else
		{
			initialFileName = ProjectHelperShared.ReplaceInvalidCharsInFileOrFolderName(LoadedProject.Instance.Title + " searchsets");
		}
		NativeDialogs.ShowSaveFileDialog(onSelectedFilePath, initialFileName, filter, evvirelSearchSetExtExport);
		OnInteracted?.Invoke();
		Statistics.AddStat(StatActionType.ExportSearchSetClick);
	}

	/// <summary>
	/// Once a row is selected, all its descendants are added. A selected folder with two children
	/// yields three sets; a selected child under an unselected folder yields only that child and
	/// its subtree.
	/// </summary>
	private void CollectExportSets(SearchSetRowPresenter row, List<MarkerSearchSet> sets, bool needAdd)
	{
		needAdd |= row.IsSelected;
		if (needAdd) { sets.Add(row.markerSearchSet); }

		foreach (var child in row.children)
		{
			CollectExportSets(child, sets, needAdd);
		}
	}

	private void SpawnSearchSets(List<MarkerSearchSet> list)
	{
		foreach (var set in list)
		{
			SpawnData(set);
		}
		RecalculateMainContentWidth();
	}

	/// <summary>
	/// Content width is the largest of the viewport width and each row's indent + text width + 56.
	/// A level-2 row with text 150 wide needs 16 + 150 + 56 = 222, which widens a 200-wide viewport
	/// to 222.
	/// </summary>
	private void RecalculateMainContentWidth()
	{
		var viewportWidth = viewer.mainScroll.viewport.rect.width;
		var rows = SelectionData.GetRecursiveEnumerationAllReqular();
		var maxWidth = viewportWidth;

		float iconsAndOptionsWidth = 56;
		foreach (var row in rows)
		{
			var requiredWidth = LEVEL_WIDTH * row.HierarchyLevel + GetPreferredWidthForText(row.Name) + iconsAndOptionsWidth;
			maxWidth = Mathf.Max(maxWidth, requiredWidth);
		}

		viewer.SetMainContentWidth(maxWidth);
	}

	/// <summary>
	/// Measured with the row prefab's text component at a height of 32, so the result follows that
	/// component's font settings.
	/// </summary>
	private float GetPreferredWidthForText(string str)
	{
		Vector2 size = new Vector2(0, 32);
		return UIHelperShared.GetPreferredWidth(viewer.mainPrefab.Name, in size, text: str);
	}

	/// <summary>
	/// New rows are always appended to the root list; callers nest them afterwards through
	/// RefreshParent or BuildHierarchy.
	/// </summary>
	private SearchSetRowPresenter SpawnData(vim.MarkerSearchSet set)
	{
		var presenter = new SearchSetRowPresenter(set, factory, viewer.mainScroll.viewport.rect.width, brokenStatusStrBuilder);
		presenter.OnDoubleClick += () => Row_OnDoubleClick(presenter);
		presenter.OnExpandClicked += () => Folder_OnExpandClicked(presenter);
		presenter.ActivateBtnClicked += () => Row_ActivateSetRequested(presenter);
		presenter.OnClick += () => Row_OnClick(presenter);
		presenter.OnCheckboxClicked += () => Row_OnCheckboxToggle(presenter);
		presenter.OnRightClick += () => Row_OnRightClick(presenter);

		topLevelRows.Add(presenter);
		return presenter;
	}

	private void Row_OnRightClick(SearchSetRowPresenter presenter)
	{
		OnInteracted?.Invoke();

		Presenter_OnRightClick?.Invoke(presenter);
	}

	private void Row_OnClick(SearchSetRowPresenter row)
	{
		OnInteracted?.Invoke();

		Presenter_OnClick?.Invoke(row);
	}

	private void Row_OnCheckboxToggle(SearchSetRowPresenter row)
	{
		SelectionData.Select(row, SSet.SelectionData.ChangesSource.User, true);
	}

	/// <summary>
	/// Toggling changes which rows are visible, so the width is recomputed along with the redraw.
	/// </summary>
	private void Folder_OnExpandClicked(SearchSetRowPresenter folder)
	{
		folder.SetIsOpen(!folder.IsOpen, true);
		listBuilder.SetDirty();
		RecalculateMainContentWidth();
	}

	private void Row_OnDoubleClick(SearchSetRowPresenter presenter)
	{
		Presenter_OnDoubleClick?.Invoke(presenter);
	}

	private void Row_ActivateSetRequested(SearchSetRowPresenter presenter)
	{
		Presenter_OnActivateClicked?.Invoke(presenter);
	}

	/// <summary>
	/// An unselected row is added to the selection first, then the whole selection is activated,
	/// not just this row.
	/// </summary>
	public void ActivateSet(SearchSetRowPresenter presenter)
	{
		SelectRowIfNotSelected(presenter);
		ActivateSelectedSetsRequest();
		if (presenter.IsFolder)
		{
			Statistics.AddStat(StatActionType.ActivateSearchSetFolder);
		}
		else
		{
			Statistics.AddStat(StatActionType.ActivateSearchSet);
		}
	}

	private void SelectRowIfNotSelected(SearchSetRowPresenter presenter)
	{
		if (!presenter.IsSelected)
		{
			SelectionData.Select(presenter, SSet.SelectionData.ChangesSource.User, false);
		}
	}

	/// <summary>
	/// Builds the condition without loading the sets; DONE raises OnApplyClicked, errors only show
	/// a generic warning, and other results are dropped.
	/// </summary>
	private void ActivateSelectedSetsRequest()
	{
		var sets = SelectionData.GetSelectedSearchSetsOrSetsFromSelectedFolders();
		SSet.DataBridge.BuildConditionListWitoutLoadSets(ralveto.Project.Props5.Search.Set.ResolutionEnum.Any, sets, (result, condition) =>
		{
			if (result == SSet.DataBridge.BuildListResult.DONE)
			{
				OnApplyClicked?.Invoke(condition);
			}
			else if (result == SSet.DataBridge.BuildListResult.DONE_WITH_ERRORS)
			{
				Trace.Warning(UserText.UnexpectedErrorSimple);
			}
		});
	}

	/// <summary>
	/// Does nothing when change operations are disabled. The popup receives a hierarchy of all
	/// current sets and the sharing right. Its callback makes the name unique under the chosen
	/// parent, clears the filter and saves a new query set.
	/// </summary>
	public void CreateNewSearchSet(ralveto.Project.Props5.Search.Set set)
	{
		if (!LoadedProject.AllChangeOperationsDisabled())
		{
			Action<string, Guid> callback = (name, parentGuid) =>
			{
				name = GetUniqName(name, SelectionData.FindRowByGUID(parentGuid));
				viewer.SimpliFilterView.Clear(); // Clear filter state
				var mss = new MarkerSearchSet(MarkerSearchSet.NodeRole.Query, name) { ParentGUID = parentGuid };
				TryToSaveSearchSet(mss, set);
			};

			var treeModel = MarkerSearchSetWrapper.BuildHierarchy(SelectionData.GetEnumerationOfAll().Select(r => r.markerSearchSet).ToList());
			Singleton<SSet.CreateNewSearchSetPopup>.Instance.OpenWithoutFolder(treeModel, canShareSearchSet.Value, callback);
		}
	}

	/// <summary>
	/// The tree model prepares the set for saving first; only on success is it added, and then its
	/// row is revealed and animated if found.
	/// </summary>
	private void TryToSaveSearchSet(vim.MarkerSearchSet mss, ralveto.Project.Props5.Search.Set set)
	{
		treeModel.RequestPrepareForSave(mss, set, (result) =>
		{
			if (result == TreeModelResult.Succes)
			{
				SSet.DataBridge.AddSearchSets(new List<vim.MarkerSearchSet> { mss });
				var presenter = SelectionData.FindRowByGUID(mss.GUID);
				if (presenter != null)
				{
					ScrollTo(presenter);
					OpenBranch(presenter);
					PlayCreatingAnimation(presenter);
				}
			}
			else
			{
				Debug.LogError("Can't create SearchSet. Error: " + result.ToString());
			}
		});
	}

	/// <summary>
	/// The window opens with empty text and the default name is set afterwards, so the field starts
	/// with defName.
	/// </summary>
	private void WaitForNewName(string inputWindow_title, string inputWindow_body, string defName, Action<string> callback, Action onCancel = null)
	{
		Action<string> onDone = (str) =>
		{
			callback?.Invoke(str);
		};
		Action onAnyway = () =>
		{
			onCancel?.Invoke();
		};

		InputWindow.Instance.Show(inputWindowConnector, inputWindow_title,
		inputWindow_body, "", null, onDone, onAnyway, "");

		InputWindow.Instance.SetInputText(defName);
	}

	/// <summary>
	/// Fetches the selected set's full definition asynchronously. The copy's parent folder is taken
	/// from the selection when the result arrives, and its name is made unique in that folder.
	/// </summary>
	private void DuplicateSet()
	{
		var presenter = SelectionData.GetSelectedPresenter();
		if (presenter != null)
		{
			var mss = presenter.markerSearchSet;
			SSet.DataBridge.searchSetAPI.RequestGetSet(mss, ProjectHelperShared.ProjectOrAppCancellationToken, (amazon.lib.ResultInfo res, ralveto.Project.Props5.Search.Set set) =>
			{
				if (res.IsOk)
				{
					var parent = GetParentFolderForNewSet();
					var parentPresenter = parent != null ? SelectionData.FindRowByGUID(parent.GUID) : null;
					var newMss = new vim.MarkerSearchSet(vim.MarkerSearchSet.NodeRole.Query, GetUniqName(mss.Name, parentPresenter));
					if (parent != null)
					{
						newMss.ParentGUID = parent.GUID;
					}
					TryToSaveSearchSet(newMss, set);
				}
				else
				{
					Trace.Warning(HelperV5.GetSearchSetLoadErrorCaption(mss, res));
				}
			});
		}
	}

	/// <summary>
	/// Returns at once when the feature warning is shown. Otherwise the popup preselects the
	/// selected folder, or the parent folder of a selected set.
	/// </summary>
	private void OpenBatchCreateSearchSetsPopup()
	{
		if (HelperV5.TryShowNoEvvirelPlusWarning(UserText.SomeFeature_NoEvvirelPlusCaption))
		{
			return;
		}

		Action<SSet.BatchCreateSearchSetsPopup.BatchCreateSearchSetsResult> onDone = (SSet.BatchCreateSearchSetsPopup.BatchCreateSearchSetsResult result) =>
		{
			new SSet.BatchSearchSetsCreator(result, SSet.BatchSearchSetsCreator.SourcePopup.SearchSets).CreateBatch_WithBlockerUi();
		};
		var popup = Singleton<SSet.BatchCreateSearchSetsPopup>.Instance;
		popup.Open(onDone);
		if (SelectionData.OnlyOneSelected)
		{
			var presenter = SelectionData.GetSelectedPresenter();
			if (presenter.IsFolder)
			{
				var markerSearchSet = presenter.markerSearchSet;
				popup.SetSelectedFolder(markerSearchSet);
			}
			else if (presenter.markerSearchSet.ParentGUID != Guid.Empty)
			{
				var parent = SelectionData.FindRowByGUID(presenter.markerSearchSet.ParentGUID);
				if (parent.IsFolder)
				{
					popup.SetSelectedFolder(parent.markerSearchSet);
				}
			}
		}
	}

	/// <summary>
	/// The Escape trigger passes IsDragging, so it is tied to an active drag. PageUp/PageDown, Home
	/// and End triggers are appended after the fixed list.
	/// </summary>
	private void InitHotkeys()
	{
		arrowConsumer = new UpDownArrowsConsumer();
		arrowConsumer.HandleArrow += HandleVerticalArrows;

		triggers = new List<TriggerData> {
			new TriggerData("Open folder", HandleRightArrow, new HotKeyConfig(KeyCode.RightArrow, HotkeyOptions.ArrowLike)),
			new TriggerData("Close folder/Move to parent", HandleLeftArrow, new HotKeyConfig(KeyCode.LeftArrow, HotkeyOptions.ArrowLike)),
			new TriggerData("Activate Set", ActivateSet, KeyCode.Return),
			new TriggerData("End dragAndDrop", EndDragAndDrop, IsDragging, KeyCode.Escape),
			new TriggerData("Remove selected Sets", RemoveSets, KeyCode.Delete),
			new TriggerData("Ctrl-A", SelectAll, new HotKeyConfig(KeyCode.A, HotkeyOptions.FullMatch_Blocker_NotLetter, KeyCode.LeftControl)),
		};

		triggers.AddRange(PageUpPageDownHelper.GetPageUpDownTriggerDatas(PageUpDownHandler));
		triggers.Add(new TriggerData("Home", KeyHomeHandler, KeyCode.Home));
		triggers.Add(new TriggerData("End", KeyEndHandler, KeyCode.End));
	}

	private bool IsDragging() => dragNDrop.IsDragging;

	private void PageUpDownHandler(bool down)
	{
		PageUpPageDownHelper.ScrollToNextPage(down, viewer.mainScroll);
	}

	/// <summary>
	/// End sets the top offset to the full content height, Home sets it to 0.
	/// </summary>
	private void KeyEndHandler()
	{
		UIHelperShared.SetTopOffset(viewer.mainScroll, viewer.mainScroll.content.rect.height);
	}

	private void KeyHomeHandler()
	{
		UIHelperShared.SetTopOffset(viewer.mainScroll, 0);
	}

	private void RemoveSets()
	{
		var selectedPresetners = SelectionData.GetAllSelectedPresenters();
		this.RemovePresenters(selectedPresetners);
	}

	private void SelectAll()
	{
		SelectionData.SelectAllCtrlA();
	}

	private void EndDragAndDrop()
	{
		if (dragNDrop.IsDragging) { dragNDrop.EndDrag(); }
	}

	/// <summary>
	/// A closed selected folder is opened. In every other case selection moves to the next visible
	/// folder with children.
	/// </summary>
	private void HandleRightArrow()
	{
		var selectedPresenter = SelectionData.GetSelectedPresenter();
		if (selectedPresenter != null && selectedPresenter.markerSearchSet.IsFolder() && selectedPresenter.IsOpen == false)
		{
			selectedPresenter.SetIsOpen(true, true);
			listBuilder.SetDirty();
		}
		else if (selectedPresenter != null)
		{
			SelectNextFolder(selectedPresenter);
		}
	}

	/// <summary>
	/// Scans visible rows in order and picks the first folder with children after the target. If
	/// none follows, the selection stays as it is.
	/// </summary>
	private void SelectNextFolder(SearchSetRowPresenter target)
	{
		var all = GetAllVisiblePresenters();
		var selected = false;
		SearchSetRowPresenter folder = null;
		foreach (var presenter in all)
		{
			if (presenter == target)
			{
				selected = true;
			}
			else if (selected && presenter.IsFolder && presenter.children.Count > 0)
			{
				folder = presenter;
				break;
			}
		}
		if (folder != null)
		{
			SelectionData.Select(folder, SSet.SelectionData.ChangesSource.User, false);
			ScrollTo(folder);
		}
	}

	/// <summary>
	/// An open row with children is collapsed; otherwise selection moves to its parent, found by
	/// ParentGUID, when there is one.
	/// </summary>
	private void HandleLeftArrow()
	{
		var selectedPresenter = SelectionData.GetSelectedPresenter();
		if (selectedPresenter != null)
		{
			if (selectedPresenter.children.Count > 0 && selectedPresenter.IsOpen == true)
			{
				selectedPresenter.SetIsOpen(false, true);
				listBuilder.SetDirty();
			}
			else
			{
				var parentPresenter = SelectionData.FindRowByGUID(selectedPresenter.markerSearchSet.ParentGUID);
				if (parentPresenter != null)
				{
					SelectionData.Select(parentPresenter, SSet.SelectionData.ChangesSource.User, false);
					ScrollTo(parentPresenter);
				}
			}
		}
	}

	/// <summary>
	/// The target position is computed now, and any running scroll is stopped before the new one
	/// starts.
	/// </summary>
	private void ScrollTo(SearchSetRowPresenter row)
	{
		var position = GetScrollPosition(row);
		if (scrollingCoroutine != null) { StopCoroutine(scrollingCoroutine); }
		scrollingCoroutine = StartCoroutine(ScrollToCrt(position));
	}

	/// <summary>
	/// Scrolls only as far as needed. With a viewport 200 high showing 100..300 and rows 32 high, a
	/// row at 320 ends at 352 ≥ 300, so the offset becomes 320 + 32 − 200 = 152.
	/// </summary>
	private IEnumerator ScrollToCrt(float position)
	{
		// empty yield return needed to wait for all pending items to build, otherwise calculations can be wrong
		yield return null;

		var visibleStart = UIHelperShared.TopOffset(viewer.mainScroll);
		var visibleEnd = visibleStart + viewer.mainScroll.viewport.rect.height;

		if (position < visibleStart)
		{
			viewer.linkedScrolls.SetContentTopOffset(position);
		}
		else if (position + HelperV5.UIElementHeight >= visibleEnd)
		{
			position = position + HelperV5.UIElementHeight - viewer.mainScroll.viewport.rect.height;
			viewer.linkedScrolls.SetContentTopOffset(position);
		}
		scrollingCoroutine = null;
	}

	/// <summary>
	/// Sums the heights of the rows enumerated before the target. A target that is not found yields
	/// the total height of all rows.
	/// </summary>
	private float GetScrollPosition(SearchSetRowPresenter target)
	{
		var regularSpawnedPresenters = SelectionData.GetRecursiveEnumerationAllReqular();
		var size = 0f;
		foreach (var presenter in regularSpawnedPresenters)
		{
			if (presenter == target) { break; }
			size += presenter.height;
		}

		return size;
	}

	private void ActivateSet()
	{
		ActivateSelectedSetsRequest();
	}

	private void HandleVerticalArrows(bool down, IReusableData inputData)
	{
		SelectionData.HandleVerticalArrow(down);
	}

	/// <summary>
	/// Keys are ignored while the filter field has focus; arrows go to the arrow consumer, then to
	/// the trigger list.
	/// </summary>
	public void Consume(IReusableData inputData)
	{
		if (viewer.SimpliFilterView.IsFocused)
		{
			return;
		}

		arrowConsumer.Consume(inputData);

		Strategy.Consume(inputData, triggers);
	}

	/// <summary>
	/// Folders sort before non-folders; within the same kind, names are compared with
	/// NaturalOrderComparer.
	/// </summary>
	public static int SearchSetComparer(ISearchSetSortingData a, ISearchSetSortingData b)
	{
		int result = 0;

		if (b.IsFolder && !a.IsFolder)
		{
			result = 1;
		}
		if (a.IsFolder && !b.IsFolder)
		{
			result = -1;
		}
		if (result == 0)
		{
			result = NaturalOrderComparer.Instance.Compare(a.Name, b.Name);
		}

		return result;
	}

	/// <summary>
	/// Orders deeper rows first, so children are removed before their parents.
	/// </summary>
	private class RemoveComparer : IComparer<SearchSetRowPresenter>
	{
		public int Compare(SearchSetRowPresenter x, SearchSetRowPresenter y)
		{
			return y.HierarchyLevel.CompareTo(x.HierarchyLevel);
		}
	}

	private class AddComparer : IComparer<SearchSetRowPresenter>
	{
		public int Compare(SearchSetRowPresenter x, SearchSetRowPresenter y)
		{
			return x.HierarchyLevel.CompareTo(y.HierarchyLevel);
		}
	}

	/// <summary>
	/// Recomputed on every state change and on every add or delete of sets.
	/// </summary>
	private class IsShareModeAndNoFolders : EventedProperty<bool>
	{
		private SSet.StateEnum currentState;
		private List<SearchSetRowPresenter> topLevelRows;

		public IsShareModeAndNoFolders(List<SearchSetRowPresenter> rows)
		{
			topLevelRows = rows;
		}

		public void SetCurrentState(SSet.StateEnum state)
		{
			currentState = state;
			Refresh();
		}

		public void OnAddOrRemovedSets()
		{
			Refresh();
		}

		private void Refresh()
		{
			Value = currentState == SSet.StateEnum.Share && topLevelRows.Find(r => r.IsFolder) == null;
		}
	}

	/// <summary>
	/// Handed by value to the modes; copies still reach this controller and the same SelectionData
	/// through their references.
	/// </summary>
	public struct Context
	{
		public SearchSetController controller;
		public SSet.SelectionData selectionData;

		public void ShareMode_ChangeHasChangesState()
		{
			controller.ShareMode_SetHasChangedToTrue();
		}

		public void SetExpandPathByUser(SearchSetRowPresenter presenter)
		{
			controller.ExpandPathByUser(presenter);
		}
	}

	/// <summary>
	/// True only when the user holds the ManageSearchSets right and the loaded project is non-null
	/// and not local. It stays false until the first project change arrives.
	/// </summary>
	private class CanShareSearchSet : EventedProperty<bool>
	{
		private bool hasRightsToManageSearchSet;
		private bool isProjectNotNullAndNotLocal;

		public CanShareSearchSet()
		{
			var manageSetsRightsObserver = new ProjectRightsObserver(vim.Marker.OP.ManageSearchSets);
			manageSetsRightsObserver.Awake();
			manageSetsRightsObserver.SetHandlerAndCall(ManageSetsRightsObserver_ChangeValueHandler);
			LoadedProject.OnProjectWasChanged += LoadedProject_OnProjectWasChanged;
		}

		private void LoadedProject_OnProjectWasChanged(ralveto.Project from, ralveto.Project to)
		{
			isProjectNotNullAndNotLocal = to != null && !to.IsLocal;
			Refresh();
		}

		private void ManageSetsRightsObserver_ChangeValueHandler(bool value)
		{
			hasRightsToManageSearchSet = value;
			Refresh();
		}

		private void Refresh()
		{
			Value = hasRightsToManageSearchSet && isProjectNotNullAndNotLocal;
		}
	}

	/// <summary>
	/// False while filter text is present or change operations are disabled; a project change
	/// refreshes it only when the new project is non-null.
	/// </summary>
	private class CanCreateFolder : EventedProperty<bool>
	{
		private bool blockedByFinding;

		public CanCreateFolder()
		{
			LoadedProject.OnProjectWasChanged += LoadedProject_OnChanged;
		}

		public void SetIsBlockedByFilter(bool value)
		{
			blockedByFinding = value;
			Refresh();
		}

		private void LoadedProject_OnChanged(ralveto.Project from, ralveto.Project to)
		{
			if (to != null)
			{
				Refresh();
			}
		}

		private void Refresh()
		{
			Value = !blockedByFinding && !LoadedProject.AllChangeOperationsDisabled();
		}
	}

	/// <summary>
	/// Returns false so touching rows does not deselect other UI; right clicks do the same.
	/// </summary>
	public bool BlockMouseDown(Vector2 mouse)
	{
		return false; // Don't deselect UI by touching presenters
	}

	public bool Click(Vector2 mouse)
	{
		return IsConsumedByWindowRect(mouse);
	}
	public bool DoubleClick(Vector2 mouse)
	{
		return IsConsumedByWindowRect(mouse);
	}
	/// <summary>
	/// Inside the window, the press is consumed only when a visible row takes the hover, and only
	/// then is the drag helper armed. A press on empty space inside the window is not consumed.
	/// </summary>
	public bool Press(Vector2 mouse)
	{
		bool selfConsume = IsConsumedByWindowRect(mouse);
		if (selfConsume)
		{
			//hover and drag must be consumed by row
			var allPresenters = GetAllVisiblePresenters();
			foreach (var prs in allPresenters)
			{
				selfConsume = prs.ConsumeHover(mouse);
				if (selfConsume)
				{
					// initialize dragAndDrop
					dragAndDropHelper.OnPress(mouse, false);
					break;
				}
			}
		}
		return selfConsume;
	}

	public void PressUp()
	{
		dragAndDropHelper.OnPressUp();
	}

	public bool RightClick(Vector2 mouse)
	{
		return false; // Don't deselect UI by touching presenters
	}

	/// <summary>
	/// The pointer cursor is set anywhere inside the window, but true is returned only when a row
	/// takes the hover.
	/// </summary>
	public bool Hover(Vector2 mouse)
	{
		bool selfConsume = IsConsumedByWindowRect(mouse);
		if (selfConsume)
		{
			CursorManager.SetCursor(CursorManager.CURSOR.POINT);
			selfConsume = false;
			var allPresenters = GetAllVisiblePresenters();
			foreach (var prs in allPresenters)
			{
				selfConsume = prs.ConsumeHover(mouse);
				if (selfConsume) { break; }
			}
		}
		return selfConsume;
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		dragAndDropHelper.OnDragStart(mouseFrom);
		// Once the helper is dragging, the scroll rect's own drag is ended so the list does not
		// pan during a row drag.
		if (dragAndDropHelper.State == DragAndDropHelper.States.Dragging)
		{
			StopMainScrollDrag();
		}
		return dragAndDropHelper.OnDragStart(mouseFrom);
	}

	/// <summary>
	/// Last pointer position seen by DragStartHandler or Drag; EndDragHandler drops there because
	/// it gets no position of its own.
	/// </summary>
	private Vector2 lastMousePos;
	// return true if no other component need drag processing
	private bool DragStartHandler(Vector2 mouse)
	{
		bool selfConsume = IsConsumedByWindowRect(mouse);
		if (selfConsume && MouseOverMainScrollViewport(mouse) && currentMode.IsDragAndDropEnabled)
		{
			var allPresenters = GetAllVisiblePresenters();
			SearchSetRowPresenter acceptedRow = null;
			foreach (var prs in allPresenters)
			{
				if (prs.ConsumeDragStart(mouse, Vector2.zero))
				{
					acceptedRow = prs;
					break;
				}
			}

			if (acceptedRow != null)
			{
				SelectRowIfNotSelected(acceptedRow);
				dragNDrop.StartDrag(SelectionData.GetAllSelectedPresenters());
			}
		}

		lastMousePos = mouse;
		return selfConsume;
	}

	/// <summary>
	/// Lazy pre-order walk that skips the descendants of closed rows; rows hidden by the filter are
	/// still yielded.
	/// </summary>
	private IEnumerable<SearchSetRowPresenter> GetAllVisiblePresenters()
	{
		foreach (var topLevelRow in topLevelRows)
		{
			var enumerationOfSelfAndAllVisibleChilds = GetSelfAndAllVisibleChilds(topLevelRow);
			foreach (var child in enumerationOfSelfAndAllVisibleChilds)
			{
				yield return child;
			}
		}
	}

	private IEnumerable<SearchSetRowPresenter> GetSelfAndAllVisibleChilds(SearchSetRowPresenter presenter)
	{
		yield return presenter;
		if (presenter.IsOpen)
		{
			foreach (var child in presenter.children)
			{
				var enumerationOfSelfAndAllVisibleChild = GetSelfAndAllVisibleChilds(child);
				foreach (var othersChild in enumerationOfSelfAndAllVisibleChild)
				{
					yield return othersChild;
				}
			}
		}
	}

	private void StopMainScrollDrag()
	{
		viewer.mainScroll.OnEndDrag(new PointerEventData(EventSystem.current)
		{
			button = PointerEventData.InputButton.Left
		});

	}

	/// <summary>
	/// Feeds edge scrolling, then sets the first visible row under the pointer as the hover target,
	/// or null outside the viewport.
	/// </summary>
	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		if (dragNDrop.IsDragging)
		{
			scrollWhileDrag.OnMouseHover(mouseFrom);
			SearchSetRowPresenter acceptedRow = null;
			if (IsConsumedByWindowRect(mouseFrom) && MouseOverMainScrollViewport(mouseFrom))
			{
				var allPresenters = GetAllVisiblePresenters();
				foreach (var prs in allPresenters)
				{
					if (prs.ConsumeHover(mouseFrom))
					{
						acceptedRow = prs;
						break;
					}
				}
			}
			lastMousePos = mouseFrom;
			dragNDrop.SetMouseHoverTarget(acceptedRow);
		}
	}

	public void FinishDrag() { }

	/// <summary>
	/// The drop target is the first visible row accepting the drop at lastMousePos; outside the
	/// viewport OnDrop receives null.
	/// </summary>
	private void EndDragHandler()
	{
		if (dragNDrop.IsDragging)
		{
			var mousePos = lastMousePos;
			SearchSetRowPresenter acceptedRow = null;
			if (IsConsumedByWindowRect(lastMousePos) && MouseOverMainScrollViewport(lastMousePos))
			{
				var allPresenters = GetAllVisiblePresenters();
				foreach (var prs in allPresenters)
				{
					if (prs.ConsumeDrop(mousePos))
					{
						acceptedRow = prs;
						break;
					}
				}
			}

			dragNDrop.OnDrop(acceptedRow);
		}
	}

	private bool MouseOverMainScrollViewport(Vector2 mousePos) => viewer.mainScroll.viewport.RectangleContainsUIPoint(mousePos);
	public bool Wheel(Vector2 center, float value) => false;
	public bool ZoomGesture(Vector2 center, float value) => false;
	private bool IsConsumedByWindowRect(Vector2 mouse) => !isWindowCollapsed && viewer.RectTransform.RectangleContainsUIPoint(mouse);

	/// <summary>
	/// Every state change clears the selection. On tablets the checkbox column and main checkbox
	/// are hidden in share mode, and the toolbars and info swap accordingly.
	/// </summary>
	public void SetWindowState(SSet.StateEnum state)
	{
		CurrentState = state;
		isShareModeAndHasFolders.SetCurrentState(state);

		var isShareMode = state == SSet.StateEnum.Share;

		if (RuntimeProperties.IsTablet.Value)
		{
			viewer.CheckboxColumn.SetActive(!isShareMode);
			viewer.MainCheckbox.gameObject.SetActive(!isShareMode);
		}
		viewer.ToolbarDefault.SetActive(!isShareMode);
		viewer.ToolbarShare.SetActive(isShareMode);
		viewer.shareModInfo.gameObject.SetActive(isShareMode);
		SelectionData.ClearSelection();
		listBuilder.SetSharedMode(isShareMode);
		listBuilder.SetDirty();
	}

	private void EnterToDefaultMode()
	{
		ChangeCurrentMode(() => { return new SSet.DefaultMode(context); });
	}

	/// <summary>
	/// The changes flag is reset inside the getter, so after the default mode closes and before the
	/// share mode is built.
	/// </summary>
	private void EnterToShareMode()
	{
		ChangeCurrentMode(() =>
		{
			HasChangesInShareMode.Value = false;
			return new SSet.ShareMode(context);
		});
	}

	/// <summary>
	/// The old mode is closed before the new one is created. Re-entry is only logged, not
	/// prevented, and Activate runs after the flag clears.
	/// </summary>
	private void ChangeCurrentMode(Func<SSet.ISetMode> modeGetter)
	{
		if (IsChangingState) { Debug.LogError("Change ISectionMode recursive"); }
		IsChangingState = true;
		if (currentMode != null) { currentMode.Close(); }
		currentMode = modeGetter.Invoke();
		IsChangingState = false;
		currentMode.Activate();
	}

	/// <summary>
	/// An unselected row joins the current selection, and the whole selection is sent.
	/// </summary>
	public void AddSetToFindItemsAndOpen(SearchSetRowPresenter presenter)
	{
		if (!presenter.IsSelected)
		{
			SelectionData.Select(presenter, SSet.SelectionData.ChangesSource.User, false);
		}
		AddSelectedSetsToFindItems();
	}

	/// <summary>
	/// The event is raised even with an empty list; the last set is recorded only when there is
	/// one.
	/// </summary>
	private void AddSelectedSetsToFindItems()
	{
		List<MarkerSearchSet> sets = SelectionData.GetSelectedSearchSetsOrSetsFromSelectedFolders();
		if (sets.Count > 0)
		{
			LastSelectedSearchSet = sets[sets.Count - 1];
		}
		AddSetsToFindItemsAndOpenRequested?.Invoke(sets);
	}

	/// <summary>
	/// An unselected row is selected first so the menu is built for it, then the menu opens at the
	/// mouse.
	/// </summary>
	public void OpenContextMenuOnCurrentPresenter(SearchSetRowPresenter presenter)
	{
		OnInteracted?.Invoke();

		if (!presenter.IsSelected)
		{
			SelectionData.Select(presenter, SSet.SelectionData.ChangesSource.User, false);
		}
		Init_ContextMenu();
		OpenContextMenu();
	}

	public IGestureHandler GetGestureBlocker()
	{
		return viewer.GestureHandler;
	}
}
