/*
 * Manages the dockable side panels of the 3D view. Each presenter is registered once through
 * InitPanel, which records it in the id map, the presenter list, the key queue and the gesture
 * builder, and links its toolbar toggle button. Open and Close show or hide the whole canvas. They
 * move open presenters between VISIBLE_ACTIVE and VISIBLE_DEACTIVATED, and the first Open restores
 * the saved window-tree layout. Toggle, OpenOrExpand and SetClosed keep four things in step:
 * presenter state, the tree node, the button state and the maximize/minimize logic. Event handlers
 * route requests between panels, such as properties to Find Items, search sets to Find Items, and
 * Find Items to section boxes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using static HelperV5;
using TestFit;
using Unity.Mathematics;
using amazon.lib;
using application.logic;
using Debug = UnityEngine.Debug;
using section;
using settings;
using UnityEngine;
using UnityEngine.Events;
using iGUI;
using ui5;
using ui;
using input2.tools;
using Object = UnityEngine.Object;
using vim;
using ralveto.db;
using aux;
using ralveto;
using ui.screens;
using DateTime = System.DateTime;
using input2;
using project;
using clashes;
using System.Text.Json.Nodes;
using ui6;
using Button = UnityEngine.UI.Button;
using MoreContextMenu = Panels3D_UI.MoreContextMenu;
using NodeData = ui6.windows.tree.serialization.NodeData;
using ui6.windows;
using ui6.windows.tree;
using ClashDetection;
using documents;
using Vector2 = UnityEngine.Vector2;

/// <summary>
/// Implements IConsumer so hotkey input reaches queueAll. Implements RoomsInScene5.IConnection so
/// that, while the panels are open, clicks on rooms in the scene are passed to the rooms panel.
/// </summary>
public class Panels3D : IConsumer, RoomsInScene5.IConnection
{
	private readonly Panels3D_UI                  view;
	private readonly WindowsSpawner               windowsSpawner;
	/// <summary>
	/// Lowest-priority gesture handler, registered first in InitGestureHandlers.
	/// </summary>
	private          HoverHandlerFallback3D       hoverNoneHandler;
	/// <summary>
	/// Only presenters that have a toolbar button appear here. Camera share is registered with a
	/// null button, so SetPanelButtonState does nothing for it.
	/// </summary>
	private readonly Dictionary<IWindowPresenter3D, ToggleButton6> presenter2button;
	private readonly List<IWindowPresenter3D> allPresenters;
	/// <summary>
	/// Filled by InitPanel with Dictionary.Add, so two presenters whose views share a WindowId make
	/// construction throw. ApplyLayoutFromData uses this map to turn saved window ids back into
	/// presenters.
	/// </summary>
	private readonly Dictionary<WindowId, IWindowPresenter3D> windowIdToPresenter;
	private readonly LayoutStorage                layoutStorage;
	/// <summary>
	/// Set once the stored layout has been applied. Until then, save requests are ignored, so the
	/// empty tree does not overwrite the stored layout.
	/// </summary>
	private          bool                         isLayoutInitialized;
	/// <summary>
	/// Top-level input queue. InitHotkeys fills it with the panel queue and then the common hotkey
	/// triggers.
	/// </summary>
	private readonly ConsumersQueueAll            queueAll;
	/// <summary>
	/// Holds every registered presenter plus any consumers added through AddKeyConsumer. It is
	/// reached through an always-enabled wrapper in queueAll.
	/// </summary>
	private readonly ConsumersQueueOrederedByInteractions queuePanels;

	public event Action                              OnCreateIssue;
	public event Action                              OnStampsClick;
	public event Action<IPostSelectionCountStrategy> OnCreateIssueFromSI;
	public event Action<IPostSelectionCountStrategy> OnCreateStampFromSI;
	public event Action                              On3dSizeChanged;

	private IWindowsTreeAPI treeAPI => windowsSpawner;
	private readonly EventedProperty<bool> IsVisibleProp;
	public IGetEventedProperty<bool> IsVisiblePropGetter => IsVisibleProp;
	public bool IsVisible => IsVisibleProp.Value;
	private readonly EventedProperty<bool>                    IsExistRooms;
	private readonly EventedProperty<bool>                    IsProjectHasSheets;
	private          GestureHandlersBuilder                   gestureHandlersBuilder;
	private          MaximizeMinimizeButtonLogic              maxMinButtonLogic;
	/// <summary>
	/// Returns a lazy iterator over allPresenters. Each enumeration re-reads the list and the
	/// presenters' IsActive flags, so the drag handler always sees the current set of windows.
	/// </summary>
	private          IEnumerable<IPanel3D_UI> ActiveWindows => GetActiveWindowUIs();

	public PropertyConditionDataSource dataSource { get; }
	private static ApplicationOptions          settingsP => Singleton<SettingsService>.Instance.CurrentSettings;
	/// <summary>
	/// True if at least one presenter is shown, whether active or deactivated. This value is passed
	/// to the maximize/minimize logic after a layout is loaded or a window is closed.
	/// </summary>
	private        bool                         AnyWindowsVisible => allPresenters.Any(p => p.state == WindowState.VISIBLE_ACTIVE || p.state == WindowState.VISIBLE_DEACTIVATED);

	/// <summary>
	/// Runs whenever IsVisibleProp changes. It switches the canvas on or off, and on hide it
	/// refreshes each presenter's canvas and closes the More dropdown.
	/// </summary>
	private void IsVisible_OnChanged(bool visib)
	{
		view.canvas.enabled = visib;
		if(!visib)
		{
			foreach(var panel in allPresenters)
			{
				panel.RefreshCanvasHack();
			}
			view.MoreDropdown.Close();
		}

		// Removing the handler before adding it back keeps exactly one subscription, even when
		// visibility is set to true repeatedly. When hidden, the panels stop listening to the
		// collaboration admin panel.
		Singleton<collaboration.iGUICollaborationAdminPanelWindow>.Instance.onVisibilityChanged -= CollaborationAdminPanelVisibiltyChanged;
		if(visib)
		{
			Singleton<collaboration.iGUICollaborationAdminPanelWindow>.Instance.onVisibilityChanged += CollaborationAdminPanelVisibiltyChanged;
		}
	}

	public bool IsDragging()
	{
		// True while either the window drag handler or the border drag handler is in the middle of
		// a drag.
		return view.bordersDragHandler.IsDragging() || view.windowsDragHandler.IsDragging();
	}

	/// <summary>
	/// The order here matters. The view singleton and the tree must exist before WindowsSpawner and
	/// the drag handlers use them. Presenters are registered in InitGestureHandlers before Repaint
	/// and InitMoreDropdown refer to them.
	/// </summary>
	public Panels3D()
	{
		hoverNoneHandler = new HoverHandlerFallback3D();
		presenter2button = new Dictionary<IWindowPresenter3D, ToggleButton6>();
		allPresenters = new List<IWindowPresenter3D>();
		windowIdToPresenter = new Dictionary<WindowId, IWindowPresenter3D>();
		layoutStorage = new LayoutStorage();
		queueAll = new ConsumersQueueAll("Panels 3D", true);

		view = Singleton<Panels3D_UI>.Instance;
		// Raises the panel area's bottom edge to the bottom toolbar's height, so the panels start
		// above that toolbar.
		view.RectTransform.offsetMin = new Vector2(view.RectTransform.offsetMin.x, MainBottomToolbarExpanderer.Instance.BottomToolbarHeight);

		IsVisibleProp = new();
		queuePanels = new("Panels 3d");
		IsVisibleProp.OnChanged += IsVisible_OnChanged;

		var tree = view.tree;
		tree.OnView3dSizeChanged += View3dNode_OnSizeChanged;
		windowsSpawner = new WindowsSpawner(tree);
		dataSource = new PropertyConditionDataSource();
		LSingleton<ManageCustomProperties>.Instance.OnRemoveAttrib += dataSource.HandleUserAttribsRemove;
		// Starts from the last saved toolbar mode (full or short). The More dropdown uses the same
		// property, and it also controls whether the toolbar containers below are shown.
		var toolbarState = new EventedProperty<bool>(DetermineToolbarState());
		IsExistRooms = new EventedProperty<bool>(false);
		IsProjectHasSheets = new EventedProperty<bool>(false);

		// The rooms button is interactable only while the scene contains rooms, and the split
		// button only while the project has sheets. Repaint updates both properties.
		TypeHelperShared.SetHandlerAndCall(new AllTrueProps(IsExistRooms), val => view.rooms.SetInteractable(val));
		TypeHelperShared.SetHandlerAndCall(new AllTrueProps(IsProjectHasSheets), val => view.splitToggleBtn.SetInteractable(val));
		// The map and section-cut buttons are hidden while VR is active.
		view.mapContainer.SetState(!VRManagerShared.Active);
		view.sectionCutContainer.SetState(!VRManagerShared.Active);

		TypeHelperShared.SetHandlerAndCall(new AllTrueProps(toolbarState), val => view.searchSetContainer.SetState(val));
		TypeHelperShared.SetHandlerAndCall(new AllTrueProps(toolbarState), val => view.findItemsContainer.SetState(val));
		TypeHelperShared.SetHandlerAndCall(new AllTrueProps(toolbarState), val => view.selectionInspectorContainer.SetState(val));
		TypeHelperShared.SetHandlerAndCall(new AllTrueProps(toolbarState), val => view.appearanceProfilerContainer.SetState(val));
		TypeHelperShared.SetHandlerAndCall(new AllTrueProps(toolbarState), val => view.appearanceSetsContainer.SetState(val));
		// Clash detection is shown only when the toolbar is full and the app is a PC standalone
		// build.
		TypeHelperShared.SetHandlerAndCall(new AllTrueProps(toolbarState, RuntimeProperties.IsPcStandalone), val => view.clashDetectionContainer.SetState(val));

		SceneLoader.Instance.SceneLoaded += Repaint;
		LoadedProject.OnProjectWasChanged += HandleProjectChanged;
		// Any change of project or project properties recomputes the rooms and sheets flags. A
		// project change also clears the property data cache first, in HandleProjectChanged.
		LoadedProject.OnProjectPropertiesWereChanged += project => Repaint();

		view.windowsDragHandler.Init(tree, ActiveWindows);
		view.bordersDragHandler.InitTree(tree);
		view.OnSaveCurrentLayoutNeeded += View_OnSaveCurrentLayoutNeeded;
		// Toolbar buttons only raise this class's events. Creating issues and stamps is left to
		// the event's subscribers.
		view.addMarker.onCreateMarker += () => OnCreateIssue?.Invoke();
		view.stampsBtn.onCreateMarker += () => OnStampsClick?.Invoke();

		view.rullerMode.onClick.AddListener(SwitchToRuler);
		view.mapMode.onClick.AddListener(SwitchToMap);
		view.sectionCut.onClick.AddListener(SwitchToSectionCut);
		view.LoadUnloadLinksBtn.onClick.AddListener(SwitchToLoadUnloadLinks);

		InitGestureHandlers();

		// The layout logger is given the same tree whose layout the storage saves and loads.
		var layoutLogger = new LayoutLogger(tree);
		layoutStorage.SetLogger(layoutLogger);
		InitHotkeys();
		Repaint();
		InitMaximizeMinimizeButton();
		InitMoreDropdown(toolbarState);
	}
	
	/// <summary>
	/// Registers fixed blockers, the drag handlers and every panel's handlers by priority. Modal
	/// dialogs, popups, the More dropdown and the bottom toolbar get the highest priority, so they
	/// take gestures before the panels.
	/// </summary>
	private void InitGestureHandlers()
	{
		gestureHandlersBuilder = new();
		gestureHandlersBuilder.CanCallOnChanged = false;
		gestureHandlersBuilder.TryAddHandler(hoverNoneHandler, GestureHandlersBuilder.Priority.Lowest);
		gestureHandlersBuilder.TryAddHandler(view.windowsDragHandler, GestureHandlersBuilder.Priority.NotSelectedAreOrHigher);
		gestureHandlersBuilder.TryAddHandler(view.bordersDragHandler, GestureHandlersBuilder.Priority.NotSelectedAreOrHigher);
		gestureHandlersBuilder.TryAddHandler(SetUserPropertyDialogLogic.Instance, GestureHandlersBuilder.Priority.Highest);
		gestureHandlersBuilder.TryAddHandler(Singleton<WindowWaitingForOperationsEnd>.Instance, GestureHandlersBuilder.Priority.Highest);
		gestureHandlersBuilder.TryAddHandler(Singleton<ClicksBlockerPanel5>.Instance.GetBloker(), GestureHandlersBuilder.Priority.Highest);
		gestureHandlersBuilder.TryAddHandler(Singleton<ProjectHasNoStampsPopup>.Instance.GetBloker(), GestureHandlersBuilder.Priority.Highest);
		gestureHandlersBuilder.TryAddHandler(view.MoreDropdown.GetBlocker(), GestureHandlersBuilder.Priority.Highest);
		gestureHandlersBuilder.TryAddHandler(Singleton<BottomToolbar_ui7>.Instance.GetBlocker(), GestureHandlersBuilder.Priority.Highest);
		
		Init_SelectionTree(gestureHandlersBuilder);
		Init_SelectionInspector(gestureHandlersBuilder);
		Init_AppearanceProfiler(gestureHandlersBuilder);
		Init_AppearanceSets(gestureHandlersBuilder);
		Init_SearchSet(gestureHandlersBuilder);
		Init_FindItems(gestureHandlersBuilder);
		Init_Properties(gestureHandlersBuilder);
		Init_ViewpointsPanel(gestureHandlersBuilder);
		Init_RoomsPanel(gestureHandlersBuilder);
		Init_Split(gestureHandlersBuilder);
		Init_ClashDetection(gestureHandlersBuilder);
		Init_CameraShare(gestureHandlersBuilder);

		view.gestureSystem.Refresh(gestureHandlersBuilder.ToList());
		// From here on, later additions, for example through AddGestureBlocker, fire
		// OnHandlerChanged and rebuild the gesture system.
		gestureHandlersBuilder.CanCallOnChanged = true;
		gestureHandlersBuilder.OnHandlerChanged += RefreshGestureSystem;
	}
	
	/// <summary>
	/// Must run after InitGestureHandlers has registered the presenters, because
	/// MaxMin_UpdateWindowsVisibility walks allPresenters.
	/// </summary>
	private void InitMaximizeMinimizeButton()
	{
		maxMinButtonLogic = new MaximizeMinimizeButtonLogic(treeAPI, view.MaximizeMinimizeToggleButton);
		maxMinButtonLogic.OnNeedUpdateWindowsVisibility += MaxMin_UpdateWindowsVisibility;
	}
	
	/// <summary>
	/// Called by the maximize/minimize logic after it shows or hides tree nodes. It reads each
	/// node's visibility back into presenter state: visible becomes VISIBLE_ACTIVE, hidden becomes
	/// CLOSED, no node becomes NOT_INITIALIZED. For example, a panel that is active while its node
	/// is hidden by a minimize becomes CLOSED, and its button is switched off.
	/// </summary>
	private void MaxMin_UpdateWindowsVisibility()
	{
		foreach (var panel in allPresenters)
		{
			var currentPresenterState = panel.state;
			var nodeState = panel.View.Node?.Visible switch
			{
				true  => WindowState.VISIBLE_ACTIVE,
				false => WindowState.CLOSED,
				null  => WindowState.NOT_INITIALIZED,
			};
			// Only presenters whose state actually differs are touched, so unchanged panels get no
			// redundant SetState calls.
			if(nodeState != currentPresenterState)
			{
				panel.SetState(nodeState);
				SetPanelButtonState(panel, nodeState == WindowState.VISIBLE_ACTIVE);
			}
		}
	}

	/// <summary>
	/// Fills the More dropdown. Entries marked OnlyWhileCollapsed stand in for toolbar buttons that
	/// are hidden in the short toolbar mode. Always entries are shown in both modes.
	/// </summary>
	private void InitMoreDropdown(EventedProperty<bool> isFullToolbar)
	{
		view.MoreDropdown.Init(isFullToolbar);
		
		view.MoreDropdown.RegisterAction("Find objects", icons => icons.FindObject, () => Toggle(findItems), MoreContextMenu.VisibilityEnum.OnlyWhileCollapsed);
		view.MoreDropdown.RegisterAction("Search sets", icons => icons.SearchSets, () => Toggle(searchSetPresenter), MoreContextMenu.VisibilityEnum.OnlyWhileCollapsed);
		view.MoreDropdown.RegisterAction("Selection Inspector", icons => icons.SelectionInspector, () => Toggle(selectionInspector), MoreContextMenu.VisibilityEnum.OnlyWhileCollapsed);
		view.MoreDropdown.RegisterAction("Appearance Profiler", icons => icons.AppearanceProfiler, () => Toggle(appearanceProfiler), MoreContextMenu.VisibilityEnum.OnlyWhileCollapsed);
		view.MoreDropdown.RegisterAction("Appearance templates", icons => icons.AppearanceTemplates, () => Toggle(appearanceSets), MoreContextMenu.VisibilityEnum.OnlyWhileCollapsed);
		if(SceneBuilder.IsTestFitAvailable)
		{
			// Unlike the other entries, this label is a localization key, and the action opens the
			// test-fit screen directly instead of toggling a panel.
			view.MoreDropdown.RegisterAction("Panels3D.MoreDropdown.TemporaryMove", icons => icons.MoveObjectsTemporarily, TestFitScreen.Instance.Open, MoreContextMenu.VisibilityEnum.Always);
		}
		if(RuntimeProperties.IsPcStandalone.Value)
		{
			view.MoreDropdown.RegisterAction("Clash Automation", icons => icons.ClashAutomation, () => Toggle(clashDetection), MoreContextMenu.VisibilityEnum.OnlyWhileCollapsed);
		}
		// Camera share also carries an availability predicate. It needs a recent web connection, a
		// loaded non-local project, and change operations enabled.
		view.MoreDropdown.RegisterAction(
			nameLocKey: "Camera share", 
			iconGetter: icons => icons.CameraShare, 
			clickCallback: () => Toggle(cameraSharePresenter),
			MoreContextMenu.VisibilityEnum.Always,
			() => amazon.lib.Web.LastConnected && LoadedProject.Instance != null && !LoadedProject.Instance.IsLocal && RuntimeProperties.Instance.IsChangeOperationsEnabled.Value
		);
		// The Video action is not added on Mac standalone. The same Alt+T hotkey is still
		// registered in GetCommonHotkeys.
		if(!RuntimeProperties.IsMacStandalone.Value)
		{
			view.MoreDropdown.RegisterAction("Video", icons => icons.Video, SwitchToVideo, MoreContextMenu.VisibilityEnum.Always, 
				hotkeyCaption: UIHelperShared.GetHotKeyTooltip(new HotKeyConfig(KeyCode.T, KeyCode.LeftAlt)));
		}
	}

	public void AddKeyConsumer(IInteractableConsumer consumer) {queuePanels.Register(consumer);}

	/// <summary>
	/// Adds a gesture handler after construction. Because notifications were enabled at the end of
	/// InitGestureHandlers, the gesture system is refreshed unless callOnChanged is false.
	/// </summary>
	public void AddGestureBlocker(IGestureHandler handler, GestureHandlersBuilder.Priority priority = GestureHandlersBuilder.Priority.Panel, bool callOnChanged = true)
	{
		gestureHandlersBuilder.TryAddHandler(handler, priority, callOnChanged);
	}

	private void RefreshGestureSystem() {view.gestureSystem.Refresh(gestureHandlersBuilder.ToList());}

	private void HandleProjectChanged(ralveto.Project arg1, ralveto.Project arg2)
	{
		dataSource.DropCache();
		Repaint();
	}

	/// <summary>
	/// Maps the saved toolbar state to full (true) or short (false). Any other stored value falls
	/// back to the standalone flag, so a standalone build with no saved choice gets the full
	/// toolbar.
	/// </summary>
	private static bool DetermineToolbarState()
	{
		return settingsP.toolbar3dLastState.Value switch
		{
			LAST_3D_TOOLBAR_STATE.FULL      => true,
			LAST_3D_TOOLBAR_STATE.SHORT     => false,
			_ => RuntimeProperties.IsStandalone.Value
		};
	}

	/// <summary>
	/// Recomputes whether the scene has rooms and the project has sheets. It pushes both into the
	/// evented properties that control the rooms and split buttons.
	/// </summary>
	private void Repaint()
	{
		var isExistRoomsValue = SceneBuilder.Instance?.IsExistRooms ?? false;
		IsExistRooms.Value = isExistRoomsValue;
		var isProjectHasSheetsValue = HelperV5.IsProjectHasSheets();
		IsProjectHasSheets.Value = isProjectHasSheetsValue;
		// Without a loaded project, the split and rooms panels are left as they are. With one, a
		// panel whose data has gone away is closed. For example, a project with no sheets closes
		// an open split view.
		if(LoadedProject.Instance != null)
		{
			if (!isProjectHasSheetsValue && splitWindowPresenter.state != WindowState.CLOSED) 
			{
				SetClosed(splitWindowPresenter);
			}

			if (!isExistRoomsValue && RoomsPanel.state != WindowState.CLOSED) 
			{
				SetClosed(RoomsPanel);
			}
		}
	}

	private static void SwitchToVideo() => Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.TRACK_RECORDER_SCREEN;
	private static void SwitchToLoadUnloadLinks() => LSingleton<SelectLinksForReload3D>.Instance.Open();

	/// <summary>
	/// The ruler needs collision data. If collisions are absent, only a warning is traced and the
	/// screen does not change.
	/// </summary>
	private static void SwitchToRuler()
	{
		if(RuntimePropertiesShared.Instance.flyAndCollisions.AreCollisionsPresent)
		{
			Singleton<FeaturesController>.Instance.ChangeCurrentState(ScreensEnum.RULER_SCREEN);
		}
		else
		{
			Trace.Warning(UserText.theCollisionsForThisProjectWereTurnedOffInTheEditorForOptimizationPurposesSoItIsNotPossibleToMeasureAnyDistance);
		}
	}

	private static void SwitchToMap() => Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.MAP_SCREEN;

	/// <summary>
	/// Does nothing when no scene tree exists.
	/// </summary>
	private static void SwitchToSectionCut()
	{
		SceneBuilder.ITreeModel treeModel = SceneBuilder.Instance?.TreeModel;
		if (treeModel == null)
		{
			return;
		}
		
		// If objects are selected and no box or plane cut exists yet, a box cut is opened that
		// fits the selection's bounding box. Otherwise the generic section-cut screen is entered.
		if (((SceneBuilder.ISceneProps)treeModel).CountSelected > 0 && !SceneBuilder.IsBoxCutPresentProp.Value && !SceneBuilder.IsPlaneCutPresentProp.Value) 
		{
			treeModel.GetIsSelectedAABB(out var min, out var max);
			
			LSingleton<SectionCutManager>.Instance.OpenWithBoxCut(new(min, max));
		}
		else
		{
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SECTION_CUT;
		}
	}

	/// <summary>
	/// Converts the 3D view node's estimated rectangle into offsets from each screen edge. The top
	/// is first shifted down by a fixed 81. For example, on a 1920×1080 screen, a node at (300,
	/// 100) of size 1200×700 gives left 300, top 181, right 1920−300−1200 = 420, and bottom
	/// 1080−181−700 = 199.
	/// </summary>
	public RectOffsetStruct GetCameraArea()
	{
		var bottomOffset = 81;
		var rectOffetStruct = new RectOffsetStruct();
		var nodeSize = view.tree.view3dNode.GetEstimateSize();
		var nodePosition = view.tree.view3dNode.GetEstimatePosition();
		nodePosition.y += bottomOffset;
		rectOffetStruct.left = Mathf.RoundToInt(nodePosition.x);
		rectOffetStruct.top = Mathf.RoundToInt(nodePosition.y);
		rectOffetStruct.right = Mathf.RoundToInt(UnityHelpersShared.ui3ScreenWidth - rectOffetStruct.left - nodeSize.x);
		rectOffetStruct.bottom = Mathf.RoundToInt(UnityHelpersShared.ui3ScreenHeight - rectOffetStruct.top - nodeSize.y);
		return rectOffetStruct;
	}

	private void View3dNode_OnSizeChanged()
	{
		On3dSizeChanged?.Invoke();
	}

	/// <summary>
	/// Does nothing if already visible. The saved layout is loaded lazily on the first Open, before
	/// the canvas is shown. Panels deactivated by Close become active again.
	/// </summary>
	public void Open()
	{
		if(IsVisible)
		{
			return;
		}

		if(!isLayoutInitialized)
		{
			InitializeLayout();
		}
		
		IsVisibleProp.Value = true;
		view.gestureSystem.SetActive(true);
		// Recomputes the root size, because the screen may have changed while the panels were
		// hidden. HandleResolutionChanged skips this step while they are hidden.
		view.tree.RefreshRootSize();
		
		foreach(var panel in allPresenters)
		{
			if(panel.state == WindowState.VISIBLE_DEACTIVATED)
			{
				panel.SetState(WindowState.VISIBLE_ACTIVE);
			}
		}
		// Connecting makes this class receive room clicks from the scene through its IConnection
		// methods, until Close disconnects it.
		RoomsInScene5.Instance.Connect(this);
		Repaint();
	}

	/// <summary>
	/// The mirror of Open. Active panels become VISIBLE_DEACTIVATED rather than CLOSED, so the next
	/// Open restores exactly those panels.
	/// </summary>
	public void Close()
	{
		if(!IsVisible)
		{
			return;
		}

		IsVisibleProp.Value = false;
		view.gestureSystem.SetActive(false);
		
		foreach(var panel in allPresenters)
		{
			if(panel.state == WindowState.VISIBLE_ACTIVE)
			{
				panel.SetState(WindowState.VISIBLE_DEACTIVATED);
			}
		}
		RoomsInScene5.Instance.Disconnect(this);
	}

	/// <summary>
	/// Applies the stored layout, if there is one, exactly once. It then tells the
	/// maximize/minimize logic whether any window ended up visible.
	/// </summary>
	private void InitializeLayout()
	{
		var saveData = layoutStorage.TryLoadCurrentLayout();
		if(saveData.HasValue)
		{
			ApplyLayoutFromData(saveData.Value);
		}

		isLayoutInitialized = true;
		maxMinButtonLogic.MaxMin_LayoutInitedHandler(AnyWindowsVisible);
	}

	/// <summary>
	/// Rebuilds the tree from saved node data and attaches each saved window's presenter view to
	/// its node. Requests whose id has no registered presenter, or whose presenter already has a
	/// node, are collected and their nodes removed afterwards, so the loop does not change the tree
	/// while walking the request list.
	/// </summary>
	private void ApplyLayoutFromData(NodeData rootNodeData)
	{
		var windowsToApply = view.tree.ApplyDataFromSave(rootNodeData);
		var brokenNodesData = new List<WindowsTree.ApplyWindowToNodeRequest>();
		// One character per saved window, including broken ones. These characters are reported as
		// a panel-opening statistic.
		var panelStates = new List<char>(windowsToApply.Count);
		foreach(var applyWindowToNodeRequest in windowsToApply)
		{
			panelStates.Add(applyWindowToNodeRequest.id.ToStatChar());
			if(!windowIdToPresenter.TryGetValue(applyWindowToNodeRequest.id, out var presenter))
			{
				Debug.LogWarningFormat("Cannot apply node data - unsupported window id: {0}", applyWindowToNodeRequest.id);
				brokenNodesData.Add(applyWindowToNodeRequest);
				continue;
			}
			if(presenter.View.Node != null)
			{
				Debug.LogErrorFormat("Cannot apply node data - window duplicate found: {0}", applyWindowToNodeRequest.id);
				brokenNodesData.Add(applyWindowToNodeRequest);
				continue;
			}
			// This local view shadows the field, which is why the tree is reached through
			// this.view on the next line.
			var view = presenter.View;
			this.view.tree.TrySetWindowToNode(applyWindowToNodeRequest.node, view);
			view.Node = applyWindowToNodeRequest.node;
			// Only windows saved as visible are activated and have their buttons switched on.
			// Hidden ones keep their node and stay in the CLOSED state set by InitPanel.
			if(applyWindowToNodeRequest.visible)
			{
				presenter.SetState(WindowState.VISIBLE_ACTIVE);
				SetPanelButtonState(presenter, true);
			}
		}

		foreach(var brokenNodeDataData in brokenNodesData)
		{
			this.view.tree.RemoveNode(brokenNodeDataData.node);
		}
		// Sorting makes the statistic independent of tree order. For example, characters 'S' and
		// 'A' are reported as "AS".
		panelStates.Sort();
		var stats = new Dictionary<string, string>
		{
			{"App", Application.platform.ToString()},
			{"Panels", new string(panelStates.ToArray())}
		};
		Statistics.AddStat(StatActionType.Panel_opening, stats);
	}

	/// <summary>
	/// Null presenters and presenters with no registered button, such as camera share, are ignored.
	/// </summary>
	private void SetPanelButtonState(IWindowPresenter3D panel, bool state)
	{
		if(panel == null)
		{
			return;
		}
		if(presenter2button.TryGetValue(panel, out var button) && button != null)
		{
			button.SetState(state);
		}
	}

	/// <summary>
	/// Raised by the view when the tree layout changes. Ignored until InitializeLayout has run.
	/// </summary>
	private void View_OnSaveCurrentLayoutNeeded()
	{
		if(!isLayoutInitialized)
		{
			return;
		}

		var rootNodeData = view.tree.GetDataForSave();
		layoutStorage.SaveCurrentLayout(rootNodeData);
	}

	public void HandleResolutionChanged()
	{
		if(IsVisible)
		{
			view.tree.RefreshRootSize();
		}
	}

	#region EXTERNAL COMMANDS

	/// <summary>
	/// Opens or enlarges the clash panel first, then asks it to show the given clash of the given
	/// test.
	/// </summary>
	public void Open_ClashDetection(Guid clashTestGuid, long clashNumber)
	{
		OpenOrExpand(clashDetection);
		clashDetection.OpenClashTestAndShowClash(clashTestGuid, clashNumber);
	}

	public void Open_SelectionTree()
	{
		OpenOrExpand(selectionTree);
	}

	public void OpenViewpointsWindow()
	{
		OpenOrExpand(ViewpointsPanel);
	}

	public void OpenCameraShareWindow()
	{
		OpenOrExpand(cameraSharePresenter);
	}

	/// <summary>
	/// Applies the parameters in a fixed order: open or expand, then add a condition, then replace
	/// a condition. Each step runs only if its field is set, so a single call can do any
	/// combination.
	/// </summary>
	public void ApplyFindItemsParams(FindItems.Params data)
	{
		if (data.openOrExpand)
		{
			OpenOrExpand(findItems);
		}

		if (data.addCondition.HasValue)
		{
			var addConditionData = data.addCondition.Value;
			findItems.AddCondition(addConditionData.group, addConditionData.condition);
		}

		if (data.editCondition.HasValue)
		{
			var editConditionData = data.editCondition.Value;
			var presenter = editConditionData.presenter;
			var condition = editConditionData.condition;
			findItems.ReplaceCondition(presenter, condition);
		}
	}

	/// <summary>
	/// Restores the selection inspector's scroll position only when one was supplied.
	/// </summary>
	public static void ApplySelectionInspectorParams(SelectionInspector.Params data)
	{
		if (data.ScrollPos.HasValue)
		{
			selectionInspector.RestoreScrollPos(data.ScrollPos.Value);
		}
	}

	public void Open_Viewpoints()
	{
		OpenOrExpand(ViewpointsPanel);
	}

	public void Open_Properties()
	{
		OpenOrExpand(propsPresenter);
	}

	/// <summary>
	/// Delegates to the search set panel, which computes a unique top-level search set name from
	/// the given name.
	/// </summary>
	public static string GetSearchSetUniqName(string name)
	{
		return searchSetPresenter.GetTopLevelSearchSetUniqName(name);
	}

	#endregion


	#region SelectionTree

	private static V50.ObjectsTree selectionTree => LSingleton<V50.ObjectsTree>.Instance;

	/// <summary>
	/// Besides the standard registration, the object tree's request to show properties opens the
	/// properties panel.
	/// </summary>
	private void Init_SelectionTree(GestureHandlersBuilder gesturesBuilder)
	{
		InitPanel(selectionTree, view.selectionTreeToggleBtn, gesturesBuilder);
		selectionTree.OnShowPropsRequested += SelectionTree_OnShowPropsRequested;
	}

	private void SelectionTree_OnShowPropsRequested()
	{
		Open_Properties();
	}

	#endregion
	
	#region Viewpoints

	private static ViewpointTreePresenter ViewpointsPanel => ViewpointTreePresenter.Instance;

	private void Init_ViewpointsPanel(GestureHandlersBuilder gesturesBuilder)
	{
		InitPanel(ViewpointsPanel, view.viewPointTreeToggleBtn, gesturesBuilder);
	}

	#endregion

	#region Rooms

	/// <summary>
	/// Inside a CollectChangedVisualState scope, the selection is replaced so that only the room is
	/// selected and marked last interacted. The object tree then expands to it. If no scene tree
	/// exists, only the expansion runs.
	/// </summary>
	private static void SelectAndExpandObjectTree(ralveto.Project.Props5.EntityID roomId)
	{
		if (SceneBuilder.Instance?.TreeModel is { } treeModel)
		{
			using (new SceneBuilder.CollectChangedVisualState(false))
			{
				var i = (SceneBuilder.ISceneProps)treeModel;
				i.UnSelectedAll();
				i.SetLastInteracted(roomId);
				i.SetIsSelected(roomId, true);
			}
		}

		selectionTree.ExpandToCurrentSelection();
	}

	private static RoomsWindowPresenter RoomsPanel => RoomsWindowPresenter.Instance;

	/// <summary>
	/// Besides the standard registration, the rooms panel can open properties and can select a room
	/// and reveal it in the object tree.
	/// </summary>
	private void Init_RoomsPanel(GestureHandlersBuilder gesturesBuilder)
	{
		InitPanel(RoomsPanel, view.rooms, gesturesBuilder);
		RoomsPanel.OnShowProperties += (id) => Open_Properties();
		RoomsPanel.OnSelectAndExpandObjectTree += SelectAndExpandObjectTree;
	}
	 
	/// <summary>
	/// An empty entity id, such as a click that hit no room, is ignored. Other ids go to the rooms
	/// panel.
	/// </summary>
	void RoomsInScene5.IConnection.HandleClick(ralveto.Project.Props5.EntityID entityId)
	{
		if(!entityId.Equals(ralveto.Project.Props5.EntityID.Empty))
		{
			RoomsPanel.HandleClick(entityId);
		}
	}

	/// <summary>
	/// A second click on a room opens the properties panel. Empty ids are ignored, as in
	/// HandleClick.
	/// </summary>
	void RoomsInScene5.IConnection.HandleSecondClick(ralveto.Project.Props5.EntityID entityId)
	{
		if(!entityId.Equals(ralveto.Project.Props5.EntityID.Empty))
		{
			Open_Properties();
		}
	}

	#endregion
	
	#region Clash Window

	private static ClashDetectionPresenter clashDetection => LSingleton<ClashDetectionPresenter>.Instance;

	private void Init_ClashDetection(GestureHandlersBuilder gestureHandlersBuilder)
	{
		InitPanel(clashDetection, view.clashDetectionToggleBtn, gestureHandlersBuilder);
	}

	#endregion

	#region Appearance Profiler

	private static AppearanceProfilerPresenter appearanceProfiler => LSingleton<AppearanceProfilerPresenter>.Instance;

	/// <summary>
	/// The profiler is wired to three services: it can test a condition on the scene, fetch the
	/// appearance set chosen for update, and open a search set in Find Items.
	/// </summary>
	private void Init_AppearanceProfiler(GestureHandlersBuilder gesturesBuilder)
	{
		InitPanel(appearanceProfiler, view.appearanceProfilerToggleBtn, gesturesBuilder);
		appearanceProfiler.OnTestSelection += AppearanceProfiler_OnTestSelection;
		appearanceProfiler.RefreshAppearanceSetToUpdateRequested += AppearanceProfiler_OnRefreshAppearanceSetToUpdateRequested;
		appearanceProfiler.OnOpenSearchSetInFindObjectsRequest += AppearanceProfiler_OnOpenSearchSetInFindObjectsRequested;
	}

	private void AppearanceProfiler_OnOpenSearchSetInFindObjectsRequested(vim.MarkerSearchSet mss)
	{
		OpenOrExpand(findItems);
		findItems.RefreshBySearchSets(new List<vim.MarkerSearchSet>() {mss});
	}

	/// <summary>
	/// Passes the appearance templates panel's set-to-update into the profiler.
	/// </summary>
	private static void AppearanceProfiler_OnRefreshAppearanceSetToUpdateRequested()
	{
		var set = appearanceSets.GetSetToUpdate();
		appearanceProfiler.SetAppearanceSetAsSetToUpdate(set);
	}
	

	/// <summary>
	/// Uses the same ApplySearchToScene arguments as Find Items test selection and search set
	/// apply.
	/// </summary>
	private static void AppearanceProfiler_OnTestSelection(ralveto.Project.Props5.Search.Condition condition)
	{
		ApplySearchToScene(condition, true, true, null);
	}

	#endregion

	#region Appearance Sets (Templates)

	private static AppearanceTemplatesPresenter appearanceSets => LSingleton<AppearanceTemplatesPresenter>.Instance;

	private void Init_AppearanceSets(GestureHandlersBuilder gestureBuilder)
	{
		InitPanel(appearanceSets, view.appearanceSetsToggleBtn, gestureBuilder);
		appearanceSets.OnOpenAppearanceProfilerRequested += ApperanceSets_OnOpendAppearanceProfilerRequestHandler;
	}

	private void ApperanceSets_OnOpendAppearanceProfilerRequestHandler()
	{
		OpenOrExpand(appearanceProfiler);
	}
	#endregion

	#region SelectionInspector

	private static SelectionInspector selectionInspector => LSingleton<SelectionInspector>.Instance;

	private void Init_SelectionInspector(GestureHandlersBuilder gesturesBuilder)
	{
		InitPanel(selectionInspector, view.selectionInspectorToggleBtn, gesturesBuilder);
		selectionInspector.OnCreateIssueRequested += SelectionInspector_OnCreateIssueRequested;
		selectionInspector.OnCreateStampRequested += SelectionInspector_OnCreateStampRequested;
		selectionInspector.ExportToCSVRequested += SelectionInspector_OnExportToCSVRequested;
		selectionInspector.OnShowEntityInObjectsTreeRequested += SelectionInspector_OnShowEntityInObjectsTreeRequested;
	}

	private static void SelectionInspector_OnShowEntityInObjectsTreeRequested(ralveto.Project.Props5.EntityID entity)
	{
		selectionTree.ExpandPathToEntityAndAnimate(entity);
	}

	/// <summary>
	/// The attribute list is built from the current preset on the calling thread before the
	/// operation is queued. The queued operation then exports the selected entities to CSV, or
	/// returns null if no scene builder exists when it runs.
	/// </summary>
	private static void SelectionInspector_OnExportToCSVRequested()
	{
		var attribs = new List<AttribBase>();
		PropertiesPresetController.Instance.CurrentPreset.attribs.ForEach((FavoriteAttrib.Attrib a) => attribs.Add(a.Get()));
		SceneOperationsQueue.Instance.EnqueueThreadingOperation("Selection inspector export to CSV",
			cancelToken =>
			{
				if(SceneBuilder.Instance is not { } sceneBuilder)
				{
					return null;
				}
				return sceneBuilder.TreeModel.ExportSelectedEntitiesToCsv(attribs);
			});
	}

	private void SelectionInspector_OnCreateIssueRequested(IPostSelectionCountStrategy sel)
	{
		OnCreateIssueFromSI?.Invoke(sel);
	}

	private void SelectionInspector_OnCreateStampRequested(IPostSelectionCountStrategy sel)
	{
		OnCreateStampFromSI?.Invoke(sel);
	}

	#endregion

	#region SplitView

	private static Split.SplitWindowPresenter splitWindowPresenter => LSingleton<Split.SplitWindowPresenter>.Instance;

	private void Init_Split(GestureHandlersBuilder gesturesBuilder)
	{
		InitPanel(splitWindowPresenter, view.splitToggleBtn, gesturesBuilder);
	}

	#endregion

	#region Find Items

	private static FindItems.Manager findItems => LSingleton<FindItems.Manager>.Instance;

	/// <summary>
	/// Registers Find Items and subscribes to all of its requests. These include search-set
	/// creation and update, search actions on the scene, and three section-box condition flows that
	/// leave the panels for the section-cut editor.
	/// </summary>
	private void Init_FindItems(GestureHandlersBuilder gesturesBuilder)
	{
		InitPanel(findItems, view.findItemsToggleBtn, gesturesBuilder);
		findItems.OnCreateSearchSetRequested += FindItems_OnCreateSearchSetRequested;
		findItems.OnUpdateExistingSearchSetRequested += FindItems_OnUpdateExistingSearchSetRequested;
		findItems.OnUpdateCurrentSearchSetRequested += FindItems_OnUpdateCurrentSearchSetRequested;
		findItems.OnRefreshSetToUpdateRequest += FindItems_OnRefreshSetToUpdateRequested;
		findItems.OnFindAllRequested += FindItems_OnFindAllRequested;
		findItems.OnTestSelectionRequested += FindItems_OnTestSelectionRequested;
		findItems.OnAddBoxConditionRequested += FindItems_OnAddBoxConditionRequested;
		findItems.OnBoxConditionEditRequested += FindItems_OnBoxConditionEditRequested;
		findItems.OnConditionReplaceBySectionBoxRequested += FindItems_OnConditionReplaceBySectionBoxRequested;
	}

	/// <summary>
	/// If a search set was last selected, the picker opens with that set preselected. Otherwise it
	/// opens with nothing preselected. In both cases the chosen set receives the new conditions
	/// through UpdateExistingSet.
	/// </summary>
	private static void FindItems_OnUpdateExistingSearchSetRequested(ralveto.Project.Props5.Search.Set set)
	{
		if (SearchSetController.LastSelectedSearchSet is { } lastSelectedSearchSet)
		{
			SearchSetPicker.Instance.OpenAndSelectSets(
				new List<Guid>(){lastSelectedSearchSet.GUID},
				false,
				false,
				selected => UpdateExistingSet(selected.Set, set),
				onCancel: null
			);
			return;
		}
		
		SearchSetPicker.Instance.Open(
			false,
			false,
			selected => UpdateExistingSet(selected.Set, set),
			onCancel: null
		);
	}

	private static void FindItems_OnRefreshSetToUpdateRequested()
	{
		var currSet = searchSetPresenter.GetSelectedSetToUpdate();
		findItems.SetSearchSetToUpdate(currSet);
	}

	/// <summary>
	/// Updates only when both sets exist and share a GUID. Any other case, including a null on
	/// either side, logs an error and changes nothing.
	/// </summary>
	private static void FindItems_OnUpdateCurrentSearchSetRequested(ralveto.Project.Props5.Search.Set set, vim.MarkerSearchSet setToUpdate)
	{
		var selectedSetToUpdate = searchSetPresenter.GetSelectedSetToUpdate();
		if(setToUpdate is not null && selectedSetToUpdate is not null)
		{
			if(selectedSetToUpdate.GUID.Equals(setToUpdate.GUID))
			{
				UpdateExistingSet(setToUpdate, set);
				return;
			}
		}
		Debug.LogError("SelectedSet and SetToUpdate are not equal");
	}
	
	/// <summary>
	/// Asks the scene tree to prepare the set for saving with the new conditions. The result
	/// arrives later in HandleSetUpdatePrepared.
	/// </summary>
	private static void UpdateExistingSet(vim.MarkerSearchSet selected, ralveto.Project.Props5.Search.Set newConditions)
	{
		SceneBuilder.Instance.TreeModel.RequestPrepareForSave(selected, newConditions, res => HandleSetUpdatePrepared(res, selected));
	}
	/// <summary>
	/// Three steps, each of which stops on failure: prepare, then commit the change through the
	/// search sets API, then reapply visual operations. The last step runs only if the updated set
	/// is the one currently referenced by the zones visual tab.
	/// </summary>
	private static void HandleSetUpdatePrepared(SceneBuilder.TreeModelResult res, vim.MarkerSearchSet selected)
	{
		if(res != SceneBuilder.TreeModelResult.Success)
		{
			Debug.LogError("HandleSetUpdatePrepared: " + res);
			return;
		}
		
		var changeRes = Marker.api.SearchSets.Change(new List<vim.MarkerSearchSet>() {selected});
		if(changeRes.res != Result.success)
		{
			Debug.LogError("HandleSetUpdatePrepared change: " + changeRes.res);
			return;
		}
		
		var curSetRef = project.settings.VisualTabModelImpl.Instance.Zones.SearchSetRef; 
		if(curSetRef is null || curSetRef.GUID != selected.GUID)
		{
			return;
		}
			
		_ = HelperV5.ReapplyCurrentVisualOperationsAsync_WithBlockerUI().HandleExceptions();
	}
	
	/// <summary>
	/// Opens the section-cut editor on a copy of the condition's planes and zooms the camera to
	/// fit. On completion, the edited planes replace the condition. The other two callbacks both
	/// just reopen the panels with Find Items.
	/// </summary>
	private void FindItems_OnBoxConditionEditRequested(FindItems.SectionBoxConditionPresenter presenter)
	{
		var data = new SectionCutManager.OpenBoxData(
			presenter.GetPlanesCopy(),
			planes => OpenFindItemsAndReplaceConditionWithBoxCondition(presenter, planes),
			OpenPanels3dWithFindItems,
			OpenPanels3dWithFindItems);

		LSingleton<SectionCutManager>.Instance.OpenEditBox(data);
		CameraHelper.ZoomToFit(Singleton<AdvancedCamera>.Instance, false);
	}

	/// <summary>
	/// Same flow as editing a box condition, but it starts with no planes, and the resulting box
	/// replaces a condition of any kind.
	/// </summary>
	private void FindItems_OnConditionReplaceBySectionBoxRequested(FindItems.ISingleConditionPresenter presenter)
	{
		var data = new SectionCutManager.OpenBoxData(
			planes: null,
			planes => OpenFindItemsAndReplaceConditionWithBoxCondition(presenter, planes),
			OpenPanels3dWithFindItems,
			OpenPanels3dWithFindItems);
		LSingleton<SectionCutManager>.Instance.OpenEditBox(data);
	}

	/// <summary>
	/// Builds a section-box condition from the planes and their scene binding. It then reopens the
	/// panels through the scene screen logic, with Find Items told to open and replace the
	/// condition. The replacement itself happens later in ApplyFindItemsParams.
	/// </summary>
	private void OpenFindItemsAndReplaceConditionWithBoxCondition(FindItems.ISingleConditionPresenter presenter, List<vim.Marker.Plane> planes)
	{
		var bind = new SceneBinding(planes).GetBind();
		var data = new ModePanels3D.OpenData
		{
			findItemsParams = new FindItems.Params
			{
				openOrExpand = true,
				editCondition = new FindItems.EditConditionParam(
					presenter,
					new ralveto.Project.Props5.Search.SectionBoxCondition(planes, bind)
				)
			}
		};
		LSingleton<SceneScreenLogic>.Instance.OpenPanels3D_OrIT(data);
	}

	private void FindItems_OnAddBoxConditionRequested(FindItems.GroupPresenter group)
	{
		var data = new SectionCutManager.OpenBoxData(
			planes: null,
			planes => HandleBoxForConditionDone(group, planes),
			OpenPanels3dWithFindItems,
			OpenPanels3dWithFindItems);
		LSingleton<SectionCutManager>.Instance.OpenEditBox(data);
	}
	
	/// <summary>
	/// Like the replace flow, but the new box condition is added to the given group instead of
	/// replacing one.
	/// </summary>
	private void HandleBoxForConditionDone(FindItems.GroupPresenter group, List<vim.Marker.Plane> sectionPlanes)
	{
		var bind = new SceneBinding(sectionPlanes).GetBind();
		var data = new ModePanels3D.OpenData
		{
			findItemsParams = new FindItems.Params
			{
				openOrExpand = true,
				addCondition = new FindItems.AddConditionParam(
					group,
					new ralveto.Project.Props5.Search.SectionBoxCondition(sectionPlanes, bind))
			}
		};
		LSingleton<SceneScreenLogic>.Instance.OpenPanels3D_OrIT(data);
	}
	
	private void OpenPanels3dWithFindItems()
	{
		ModePanels3D.OpenData data = new ModePanels3D.OpenData()
		{
			findItemsParams = new FindItems.Params()
			{
				openOrExpand = true,
			}
		};
		LSingleton<SceneScreenLogic>.Instance.OpenPanels3D_OrIT(data);
	} 
	
	private void FindItems_OnCreateSearchSetRequested(ralveto.Project.Props5.Search.Set searchSet)
	{
		OpenOrExpand(searchSetPresenter);
		SearchSetController.Instance.CreateNewSearchSet(searchSet);
	}

	private static void FindItems_OnTestSelectionRequested(ralveto.Project.Props5.Search.Condition condition)
	{
		ApplySearchToScene(condition, true, true, null);
	}

	/// <summary>
	/// When the search is limited to elements, a note is appended to the message passed to
	/// ApplySearchToScene. Otherwise the note is empty.
	/// </summary>
	private static void FindItems_OnFindAllRequested(ralveto.Project.Props5.Search.Condition condition, bool isElementsOnly)
	{
		string note = string.Empty;
		if (isElementsOnly)
		{
			note = $"\r\n\r\n{UserText.NoItemsFoundInFindItemsWithElementOnlyEnabled}";
		}
		ApplySearchToScene(condition, true, true, null, note);
	}

	#endregion
	
	#region Search Set

	private static SearchSetPresenter searchSetPresenter => LSingleton<SearchSetPresenter>.Instance;

	private void Init_SearchSet(GestureHandlersBuilder gesturesBuilder)
	{
		InitPanel(searchSetPresenter, view.searchSetToggleBtn, gesturesBuilder);
		searchSetPresenter.AddSetsToFindItemsAndOpenRequested += SearchSet_AddSetsToFindItemsAndOpenRequested;
		searchSetPresenter.OnUserRequested_AddSetsToFindItems += SearchSet_OnUserRequested_AddSetsToFindItems;
		searchSetPresenter.OnApplyClicked += SearchSet_OnApplyClicked;
	}

	private static void SearchSet_OnApplyClicked(ralveto.Project.Props5.Search.Condition condition)
	{
		ApplySearchToScene(condition, true, true, null);
	}

	/// <summary>
	/// Opens or enlarges Find Items, then loads the given sets into it.
	/// </summary>
	private void SearchSet_AddSetsToFindItemsAndOpenRequested(List<vim.MarkerSearchSet> list)
	{
		OpenOrExpand(findItems);
		findItems.RefreshBySearchSets(list);
	}

	/// <summary>
	/// Unlike the open-and-add request, this one changes Find Items only when the panel is already
	/// visible and active. Otherwise it is ignored.
	/// </summary>
	private static void SearchSet_OnUserRequested_AddSetsToFindItems(List<vim.MarkerSearchSet> sets)
	{
		if(findItems.state == WindowState.VISIBLE_ACTIVE)
		{
			findItems.RefreshBySearchSets(sets);
		}
	}
	#endregion
	
	#region Properties Panel

	/// <summary>
	/// Unlike the other panels, which are reached as singletons, this presenter is created here in
	/// Init_Properties, from the view's properties viewer and facade.
	/// </summary>
	private PropertiesPresenter propsPresenter;

	private void Init_Properties(GestureHandlersBuilder gesturesBuilder)
	{
		propsPresenter = new PropertiesPresenter(view.propertiesViewer, view.propertiesFacade);
		InitPanel(propsPresenter, view.propertiesToggleBtn, gesturesBuilder);

		propsPresenter.CreateNewSearchSetRequested += Properties_CreateNewSearchSetRequested;
		propsPresenter.AddToCurrentSearchSetRequested += Properties_AddToCurrentSearchSetRequested;
	}

	/// <summary>
	/// Both property actions open Find Items. A new request replaces its conditions with the
	/// attributes; an add request appends to them.
	/// </summary>
	private void Properties_CreateNewSearchSetRequested(List<ralveto.Project.Props5.AttribValue> attribs)
	{
		OpenOrExpand(findItems);
		findItems.RefreshByPropertyConditions(attribs);
	}

	private void Properties_AddToCurrentSearchSetRequested(List<ralveto.Project.Props5.AttribValue> attribs)
	{
		OpenOrExpand(findItems);
		findItems.AddPropertyConditions(attribs);
	}
	#endregion
	
	#region Share

	private static CameraSharePresenter          cameraSharePresenter    => LSingleton<CameraSharePresenter>.Instance;

	private void Init_CameraShare(GestureHandlersBuilder gesturesBuilder)
	{
		// Registered without a toolbar button, so it is reached only through the More dropdown or
		// OpenCameraShareWindow.
		InitPanel(cameraSharePresenter, null, gesturesBuilder);
	}
	
	#endregion
	
	#region Presenters utils

	/// <summary>
	/// Every panel must pass through here exactly once. It starts CLOSED, its expand and close
	/// events go through this class, and its own gesture handlers are added at panel priorities.
	/// The builder is expected to accept presenters that return no handler.
	/// </summary>
	private void InitPanel(IWindowPresenter3D panel, ToggleButton6 button, GestureHandlersBuilder gesturesBuilder)
	{
		windowIdToPresenter.Add(panel.View.Id, panel);
		allPresenters.Add(panel);
		queuePanels.Register(panel);
		panel.SetState(WindowState.CLOSED);
		panel.OnExpand += () => ExpandPresenter(panel);
		panel.OnClose += () => SetClosed(panel);

		if(button != null)
		{
			presenter2button[panel] = button;
			button.OnClick.AddListener(() => Toggle(panel));
		}

		gesturesBuilder.TryAddHandler(panel.TryGetGestureHandler(), GestureHandlersBuilder.Priority.SelectedAreasOrHigher);
		gesturesBuilder.TryAddHandler(panel.TryGetGestureBlockerHandler(), GestureHandlersBuilder.Priority.MouseOverAreasTransparrentOrHigher);
	}

	/// <summary>
	/// Used by programmatic requests. Activates the panel if needed, then enlarges it only when it
	/// is below its minimum size. Toggle instead expands up to the preferred size.
	/// </summary>
	private void OpenOrExpand(IWindowPresenter3D panel)
	{
		if (panel.state != WindowState.VISIBLE_ACTIVE)
		{
			SetVisibleActive(panel);
		}

		if(IsLessMinSize(panel))
		{
			ExpandPresenter(panel);
		}
	}
	
	/// <summary>
	/// Opening by toggle grows the node to the preferred size when it is smaller in either
	/// dimension.
	/// </summary>
	private void Toggle(IWindowPresenter3D panel)
	{
		// Any state other than CLOSED or not initialized, including deactivated, counts as open
		// and is closed by a toggle.
		if (panel.state != WindowState.CLOSED && panel.state != WindowState.NOT_INITIALIZED)
		{
			SetClosed(panel);
		}
		else
		{
			SetVisibleActive(panel);
			if(IsLessPreferredSize(panel))
			{
				ExpandPresenter(panel);
			}
		}
	}

	/// <summary>
	/// The UI node is created or shown before the state changes, so the panel is not active without
	/// a node. The maximize/minimize logic is notified last.
	/// </summary>
	private void SetVisibleActive(IWindowPresenter3D panel)
	{
		OpenUIForPresenter(panel);
		panel.SetState(WindowState.VISIBLE_ACTIVE);
		SetPanelButtonState(panel, true);
		maxMinButtonLogic.MaxMin_WindowOpenHandler();
	}

	/// <summary>
	/// By default the node is only hidden, so reopening returns the panel to its place in the
	/// layout. With removeFromLayout, the node is removed from the tree.
	/// </summary>
	private void SetClosed(IWindowPresenter3D panel, bool removeFromLayout = false)
	{
		CloseUIForPresenter(panel, removeFromLayout);
		panel.SetState(WindowState.CLOSED);
		SetPanelButtonState(panel, false);
		maxMinButtonLogic.MaxMin_WindowClosedHandler(AnyWindowsVisible);
	}
	
	/// <summary>
	/// True if the node is narrower or shorter than the minimum. For example, a node of 300×500
	/// with a minimum of 320×200 counts as too small. Relies on the panel already having a node.
	/// </summary>
	private static bool IsLessMinSize(IWindowPresenter3D panel)
	{
		var size = panel.View.Node.GetEstimateSize(true);
		var minSize = panel.View.MinimumSize;
		return size.x < minSize.x || size.y < minSize.y;
	}

	private static bool IsLessPreferredSize(IWindowPresenter3D panel)
	{
		var size = panel.View.Node.GetEstimateSize(true);
		var prefSize = panel.View.PreferredSize;
		return size.x < prefSize.x || size.y < prefSize.y;
	}

	/// <summary>
	/// Skips presenters that are not active or have no view.
	/// </summary>
	private IEnumerable<IPanel3D_UI> GetActiveWindowUIs()
	{
		foreach(var presenter in allPresenters)
		{
			if(IsPresenterActive(presenter) && presenter.View != null)
			{
				yield return presenter.View;
			}
		}
	}
	
	private static bool IsPresenterActive(IWindowPresenter presenter) => presenter.IsActive;

	/// <summary>
	/// Asks the tree to grow the presenter's node toward its preferred size. Presenters without a
	/// node are left alone.
	/// </summary>
	private void ExpandPresenter(IWindowPresenter3D presenter)
	{
		var node = presenter.View.Node;
		if(node!=null)
		{
			var prefSize = presenter.View.PreferredSize;
			treeAPI.ExpandNode(node, prefSize);
		}
	}

	private void CloseUIForPresenter(IWindowPresenter3D presenter, bool removeFromLayout = false)
	{
		var node = presenter.View.Node;
		if(node!=null)
		{
			if(removeFromLayout)
			{
				// The view is reparented to the hidden holder before its node is removed, so the
				// view object stays in the hierarchy while out of the tree.
				presenter.View.RectTransform.SetParent(view.hiddenPanelsHolder, false);
				treeAPI.RemoveNode(node);
			}
			else
			{
				treeAPI.HideNodeFor(presenter.View);
			}
		}
	}

	/// <summary>
	/// A presenter with no node gets a new one. A hidden node is shown again. A node that is
	/// already visible is left as it is.
	/// </summary>
	private void OpenUIForPresenter(IWindowPresenter presenter) 
	{
		if(presenter.View.Node == null)
		{
			treeAPI.AddNodeFor(presenter.View);
		}
		else if(!presenter.View.Node.Visible)
		{
			treeAPI.ShowNodeFor(presenter.View);
		}
	}

	#endregion
	
	
	#region HOTKEYS

	/// <summary>
	/// All input passes to queueAll, which holds the panels queue and then the common triggers.
	/// </summary>
	void IConsumer.Consume(IReusableData inputData)
	{
		queueAll?.Consume(inputData);
	}

	void IConsumer.Fill(Input2Log log)
	{
		queueAll.Fill(log);
	}

	private void InitHotkeys()
	{
		// The panels queue is always enabled, so every registered panel takes part in input
		// handling whenever this consumer is fed.
		queueAll.Register(new ConsumerWrapper(queuePanels, () => true));
		queueAll.Register(GetCommonHotkeys());
	}

	/// <summary>
	/// Builds the always-present triggers: Igloo, deselect with Esc, hide/unhide, and the platform
	/// switchback when supported. It then adds hotkeys for toolbar buttons and a Video trigger.
	/// </summary>
	private IToggleConsumer GetCommonHotkeys()
	{
		var triggersData = new List<TriggerData>
		{
			GetTrigger_Igloo(),
			Input2.GetTrigger_ESC_UnselectAll(),
			Input2.GetTrigger_HideUnhideSelected(),
		};
		if(Input2.IsSwitchbackPlatform)
		{
			triggersData.Add(Input2.GetTrigger_Switchback());
		}
		
		var hotkeys = new Dictionary<Button, HotKeyConfig>
		{
			{ view.addMarker.GetAreaForHotKey             (), Input2.createIssueConfig                      },
			{ view.stampsBtn.GetAreaForHotKey             (), Input2.createStampConfig                      },
			{ view.rullerMode                             , Input2.rullerShortcut                           },
			{ view.mapMode                                , Input2.mapShortcut                              },
			{ view.sectionCut                             , Input2.sectionCutShortcut                       },
			{ view.viewPointTreeToggleBtn.GetAreaForHotKey (), new HotKeyConfig(KeyCode.W, KeyCode.LeftAlt) },
			{ view.selectionTreeToggleBtn.GetAreaForHotKey(), new HotKeyConfig(KeyCode.B, KeyCode.LeftAlt) },
			{ view.rooms.GetAreaForHotKey                 (), new HotKeyConfig(KeyCode.R, KeyCode.LeftAlt) },
			{ view.MaximizeMinimizeToggleButton.GetAreaForHotKey                 (), new HotKeyConfig(KeyCode.Tab) },
		};

		// Each button's hotkey is combined with the button's StaticTooltip component, so the
		// generated trigger can show its shortcut in that tooltip.
		foreach(var pair in hotkeys)
		{
			triggersData.Add(UIHelperShared.GenerateWithTooltip(pair.Key, pair.Key.GetComponent<StaticTooltip>(), pair.Value));
		}
		
		triggersData.Add(new TriggerData(
			name: "Video", 
			SwitchToVideo,
			new HotKeyConfig(KeyCode.T, KeyCode.LeftAlt)
		));

		return new TriggersContainer("Common", triggersData);
	}

	/// <summary>
	/// Alt+G switches Igloo navigation controls, but only when the Igloo bridge exists and is
	/// active. Otherwise the key does nothing.
	/// </summary>
	private static TriggerData GetTrigger_Igloo()
	{
		var hotKeyConfig = new HotKeyConfig(KeyCode.G, KeyCode.LeftAlt);

		return new TriggerData("Toggle Igloo", ToggleIgloo, hotKeyConfig);

		void ToggleIgloo()
		{
			var iglooController = Singleton<ViewerIglooControllerBridge>.Instance;
			if(iglooController != null && ViewerIglooControllerBridge.IsActive)
			{
				iglooController.SwitchIglooControlsNavigation();
			}
		}
	}

	/// <summary>
	/// Subscribed only while the panels are visible, as IsVisible_OnChanged arranges. It schedules
	/// a root size refresh on the view's coroutine runner.
	/// </summary>
	private void CollaborationAdminPanelVisibiltyChanged(bool value)
	{
		if(IsVisible)
		{
			view.StartCoroutine(RefreshRootSizeAfterFrame());
		}
	}

	/// <summary>
	/// Waits one frame, then refreshes only if the panels are still visible, since Close may have
	/// run in between.
	/// </summary>
	private IEnumerator RefreshRootSizeAfterFrame()
	{
		yield return null;
		if(IsVisible)
		{
			view.tree.RefreshRootSize();
		}
	}

	#endregion

}
