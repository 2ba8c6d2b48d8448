/*
 * Shows the scene model's entity hierarchy as a tree list that is built lazily, and turns user
 * input on that list into selection, expansion and context-menu actions on the model. A root node
 * holds child nodes created from the static tree model only when a folder is expanded. A folder
 * gets either all of its children, or a few children plus info and loader nodes, depending on its
 * child count and depth. Clicks, checkboxes and hotkeys change selection on the model, and
 * visual-state events come back to refresh the views at once while the window is visible and
 * active, or are accumulated until it is shown again. Scene load and link changes rebuild the
 * tree, while scene close and project unload clear it. Context-menu options are rebuilt on demand
 * from a list of predicate checks addressed by index fields that InitContextMenu assigns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using AppProfiler;
using aux;
using input2;
using QR;
using UnityEngine;
using ralveto.db;
using static ralveto.Project.Props5;
using vim;
using static vim.Marker;
using static SceneBuilder;
using Debug = UnityEngine.Debug;

namespace V50
{
	/// <summary>
	/// Presenter for the objects tree window, and the listener for every regular node's click,
	/// checkbox and expand events, since CreateNode passes this instance to each node.
	/// </summary>
	public class ObjectsTree : BaseWindowPresenter<ObjectsTreeV50_UI>, ObjectsTreeNodeRegular.IListener
	{
		/// <summary>
		/// Visual-state flags gathered while the window is not visible and active. Each event ORs
		/// into them, and Show applies and clears them once.
		/// </summary>
		private struct AccumulatedChanges
		{
			public bool any;
			public bool selectionChange;

			public void Clear()
			{
				any = false;
				selectionChange = false;
			}
		}

		/// <summary>
		/// Read from SceneBuilder on every access, so it is null when there is no builder instance.
		/// Rebuild copies it into the static ObjectsTreeNode.model, which most node operations here
		/// read instead.
		/// </summary>
		private static SceneBuilder.ITreeModel model => SceneBuilder.Instance?.TreeModel;
		/// <summary>
		/// Invisible root with an empty id and level -1, so top-level model entities get level 0.
		/// It is created once and reused by every Rebuild and Clear.
		/// </summary>
		private ObjectsTreeNodeRegular root;
		private CurrentSelectionPathsCalculator currentSelectionPathsCalculator = new();

		/// <summary>
		/// Anchor for arrow-key navigation and shift-range selection. Rebuild resets it to null
		/// because the old nodes are released.
		/// </summary>
		private ObjectsTreeNodeRegular pivotNode;
		/// <summary>
		/// ShouldLoadAllChldrenOnExpand loads every child when a node has fewer than 100 model
		/// children or sits at level 2 or above. For example, a level-1 node with 250 children
		/// loads all of them, while a level-3 node with 250 children is expanded only partially.
		/// </summary>
		private const int EXPAND_THRESHOLD = 100;
		private const int EXPAND_THRESHOLD_LEVEL = 2;

		/// <summary>
		/// Most child nodes created by a partial expansion. With 250 children, only 4 nodes are
		/// built, and the loader offers the rest.
		/// </summary>
		public const int FEW_CHILDREN_LIMIT = 4;

		/// <summary>
		/// Both are filled by InitHotkeys and consumed in ConsumeWindowSpecificHotkeys, arrows
		/// first.
		/// </summary>
		private UpDownArrowsConsumer arrowsHotkeys;
		List<TriggerData> triggers;

		private AccumulatedChanges accumulatedChanges = new();

		public event Action OnShowPropsRequested;

		/// <summary>
		/// Reused list that RefreshContextMenu clears and refills every time the menu opens.
		/// </summary>
		private List<AppProfiler.DropdownOptions> contextMenuOptions = new List<AppProfiler.DropdownOptions>();

		/// <summary>
		/// Hotkeys and the root node are set up first, because Rebuild works on the root linked
		/// into the list builder. Visual-state subscriptions are not made here: RefreshSubscribe
		/// adds them when the window state changes.
		/// </summary>
		public ObjectsTree() : base(Singleton<ObjectsTreeV50_UI>.Instance)
		{
			InitHotkeys();

			root = new ObjectsTreeNodeRegular(this, null, EntityID.Empty, -1);
			view.listBuilder.LinkRootNode(root);

			// Scene, link, project and name events keep the tree in step with the loaded model
			// even while the window is hidden.
			Scene3DHelperShared.OnLoadedLinksChanged += HandleLoadedLinksChanged;
			SceneLoader.Instance.SceneLoaded += HandleSceneLoaded;
			SceneLoader.Instance.SceneClosed += HandleSceneClosed;
			LoadedProject.OnProjectWillUnloaded += HandleProjectUnloading;
			SceneBuilder.OnChangedAliasEvvirelName += HandleChangedAliasEvvirelName;
			RuntimeProperties.Instance.HasHideOrTransparencyOrIsolateOpeation.OnChanged += HasHideOrTransparencyOrIsolateOpeation_OnChanged;
			SubscribeToView();
			Rebuild();

			InitContextMenu();
		}

		/// <summary>
		/// The show-all button is usable only while a hide, transparency or isolate operation is in
		/// effect.
		/// </summary>
		private void HasHideOrTransparencyOrIsolateOpeation_OnChanged(bool value)
		{
			view.showAllButton.interactable = value;
		}

		public override void RefreshCanvasHack()
		{
			view.layoutElement.RefreshCanvasHack();
		}

		/// <summary>
		/// Closing and losing activation both switch visual-state handling to accumulation through
		/// Close.
		/// </summary>
		protected override void EnterClosedState()
		{
			base.EnterClosedState();
			Close();
		}

		protected override void EnterVisibleDeactivatedState()
		{
			base.EnterVisibleDeactivatedState();
			Close();
		}

		protected override void EnterVisibleActiveState()
		{
			base.EnterVisibleActiveState();

			Show();
		}

		/// <summary>
		/// Enables the view, switches to immediate handling, refreshes the menu button, then
		/// applies whatever changes arrived while hidden. Those changes are applied once, after the
		/// live subscription is in place.
		/// </summary>
		private void Show()
		{
			Toggle(true);
			RefreshSubscribe(true);
			RefreshContextMenuButton();
			ApplyAccumalatedChanges();
		}

		/// <summary>
		/// Unsubscribes first, so visual-state events from here on are only accumulated.
		/// </summary>
		private void Close()
		{
			RefreshSubscribe(false);
			Toggle(false);
		}

		private void Toggle(bool value)
		{
			view.canvas.enabled = value;
			view.listBuilder.IsActive = value;
		}

		/// <summary>
		/// Applies the stored flags, then resets them so the next Show does not apply them again.
		/// </summary>
		private void ApplyAccumalatedChanges()
		{
			ApplyChanges(accumulatedChanges.any, accumulatedChanges.selectionChange);
			accumulatedChanges.Clear();
		}

		/// <summary>
		/// Removing every handler before adding makes repeated calls idempotent: exactly one of the
		/// Apply or Accumulate handlers stays subscribed, and the clash observer is subscribed only
		/// in immediate mode.
		/// </summary>
		private void RefreshSubscribe(bool applyImmedeately)
		{
			RuntimeProperties.Instance.HasClashOperationObserver.OnChanged -= HandleClashOperationChanged;
			if (applyImmedeately)
			{
				RuntimeProperties.Instance.HasClashOperationObserver.OnChanged += HandleClashOperationChanged;
			}
			SceneBuilder.OnChangedVisualState -= HandleChangedVisualState_Apply;
			SceneBuilder.OnChangedVisualState -= HandleChangedVisualState_Accumulate;
			if (applyImmedeately)
			{
				SceneBuilder.OnChangedVisualState += HandleChangedVisualState_Apply;
			}
			else
			{
				SceneBuilder.OnChangedVisualState += HandleChangedVisualState_Accumulate;
			}
		}

		/// <summary>
		/// The clash check feeds the context-menu button state, so a change in clash presence
		/// refreshes it.
		/// </summary>
		private void HandleClashOperationChanged(bool val)
		{
			RefreshContextMenuButton();
		}

		/// <summary>
		/// Only head nodes from the recursive enumeration receive the name change.
		/// </summary>
		private void HandleChangedAliasEvvirelName()
		{
			foreach (var node in root.GetRecursiveEnumerationChildrenHeads())
			{
				node.HandleChangedAliasEvvirelName();
			}
		}

		/// <summary>
		/// While the find panel has focus, arrows and other keys go to the text field and not to
		/// tree navigation.
		/// </summary>
		protected override void ConsumeWindowSpecificHotkeys(IReusableData inputData)
		{
			if (view.findPanel.IsFocused())
			{
				return;
			}
			arrowsHotkeys.Consume(inputData);
			Strategy.Consume(inputData, triggers);
		}

		protected override void FillWindowSpecificHotkeys(Input2Log log) { }

		/// <summary>
		/// The right and left arrows open and close nodes, Page Up and Page Down scroll by page,
		/// Home and End jump to the ends, and Ctrl+A selects the top-level entities.
		/// </summary>
		private void InitHotkeys()
		{
			arrowsHotkeys = new UpDownArrowsConsumer();
			arrowsHotkeys.HandleArrow += HotKeys_VerticalArrowsPressHandler;
			triggers = new List<TriggerData>
			{
				new("Open Node", HandlerRightArrow, new HotKeyConfig(KeyCode.RightArrow, HotkeyOptions.ArrowLike)),
				new("Close node/Select parent node", HandlerLeftArrow, new HotKeyConfig(KeyCode.LeftArrow, HotkeyOptions.ArrowLike)),
			};
			triggers.AddRange(PageUpPageDownHelper.GetPageUpDownTriggerDatas(PageUpDownHandler));

			triggers.Add(new TriggerData("Home", KeyHomeHandler, KeyCode.Home));
			triggers.Add(new TriggerData("End", KeyEndHandler, KeyCode.End));
			triggers.Add(new TriggerData("Select all top head", KeyCtrlAHandler, new HotKeyConfig(KeyCode.A, KeyCode.LeftControl)));
		}

		/// <summary>
		/// Replaces the selection with every direct child of the model's empty-id root, so only
		/// top-level entities are selected, not their descendants.
		/// </summary>
		private void KeyCtrlAHandler()
		{
			if (model == null)
			{
				return;
			}
			using (new SceneBuilder.CollectChangedVisualState(false))
			{
				UnselectAll(null);
				foreach (var id in model.GetChildren(EntityID.Empty))
				{
					model.SetIsSelected(id, true);
				}
			}
		}

		private void PageUpDownHandler(bool down)
		{
			PageUpPageDownHelper.ScrollToNextPage(down, view.listBuilder.scrollMiddle);
		}

		/// <summary>
		/// Passes the full content height as the top offset to scroll to the end of the list.
		/// </summary>
		private void KeyEndHandler()
		{
			UIHelperShared.SetTopOffset(view.listBuilder.scrollMiddle, view.listBuilder.scrollMiddle.content.rect.height);
		}

		private void KeyHomeHandler()
		{
			UIHelperShared.SetTopOffset(view.listBuilder.scrollMiddle, 0);
		}

		/// <summary>
		/// On a collapsed folder the pivot is expanded. Otherwise the selection moves to the next
		/// folder in display order, so a leaf or an already open folder moves forward.
		/// </summary>
		private void HandlerRightArrow()
		{
			if (pivotNode != null && pivotNode.IsFolder && pivotNode.IsExpandedFolder == false)
			{
				ExpandNodeByUser(pivotNode);
				// Чтобы не нужно было дважды нажимать, если есть только одна модель
				if (pivotNode.level == 0 && pivotNode.children != null && pivotNode.children.Count == 1)
				{
					var childNode = pivotNode.children[0];
					ExpandNodeByUser(childNode);
				}
			}
			else if (pivotNode != null)
			{
				this.SelectNextPresenterWithChilds(pivotNode);
			}
		}

		/// <summary>
		/// Walks the flattened display order and picks the first folder after the target. If the
		/// target is last, is missing, or no folder follows it, the selection is left unchanged.
		/// </summary>
		private void SelectNextPresenterWithChilds(ObjectsTreeNodeRegular target)
		{
			var enumerable = root.GetRecursiveEnumerationAllReqularWithoutSelf();

			var foundTarget = false;
			ObjectsTreeNodeRegular foundNode = null;
			foreach (var item in enumerable)
			{
				if (ReferenceEquals(item, target))
				{
					foundTarget = true;
				}
				else
				{
					if (foundTarget && item.IsFolder)
					{
						foundNode = item;
						break;
					}
				}
			}

			if (foundNode != null)
			{
				SetAsSingleselectedAndSetAsPivot(foundNode);
			}
		}

		/// <summary>
		/// An expanded folder collapses. Otherwise the selection moves to the parent, but never
		/// onto the invisible root.
		/// </summary>
		private void HandlerLeftArrow()
		{
			if (pivotNode != null)
			{
				if (pivotNode.IsFolder && pivotNode.IsExpandedFolder)
				{
					CollapseNode(pivotNode);
				}
				else
				{
					if (pivotNode.parent != null && ReferenceEquals(pivotNode.parent, root) == false)
					{
						SetAsSingleselectedAndSetAsPivot(pivotNode.parent);
					}
				}
			}
		}

		/// <summary>
		/// The pivot is set before selecting, so the new single selection and the scroll target are
		/// the same node.
		/// </summary>
		private void SetAsSingleselectedAndSetAsPivot(ObjectsTreeNodeRegular node)
		{
			using (new SceneBuilder.CollectChangedVisualState(false))
			{
				pivotNode = node;
				UnselectAll(null);
				ToggleSelection(null, pivotNode, true, true);
				view.listBuilder.ScrollTo(pivotNode, ObjectsTree_ListBuilderV50.FocusOptions.ELEMENT_TO_THE_CLOSEST_EDGE);
			}
		}

		/// <summary>
		/// Moves the pivot one row in the flattened order, clamped to the list. For example, with
		/// 10 rows and the pivot at 9, down stays at 9. With no pivot, the first row is chosen
		/// whatever the direction. A pivot that is no longer listed gives -1, which clamps to 0.
		/// </summary>
		private void HotKeys_VerticalArrowsPressHandler(bool down, IReusableData inputData)
		{
			var pivotIndex = 0;
			var enumerable = root.GetRecursiveEnumerationAllReqularWithoutSelf();
			if (!enumerable.Any())
			{
				return;
			}
			if (pivotNode != null)
			{
				pivotIndex = GetIndexIn(pivotNode, enumerable);
				pivotIndex += down ? 1 : -1;
				pivotIndex = Mathf.Clamp(pivotIndex, 0, enumerable.Count() - 1);
			}
			pivotNode = enumerable.ElementAt(pivotIndex);

			using (new SceneBuilder.CollectChangedVisualState(false))
			{
				UnselectAll(null);
				ToggleSelection(null, pivotNode, true, true);
				view.listBuilder.ScrollToIndex(pivotIndex, ObjectsTree_ListBuilderV50.FocusOptions.ELEMENT_TO_THE_CLOSEST_EDGE);
			}
		}

		public override IGestureHandler TryGetGestureBlockerHandler()
		{
			return view.guiBlockers;
		}

		/// <summary>
		/// Reacts only while visible and active. Auto-expanded folders off the path collapse, then
		/// the path is opened down to the parent of its last entity, and the result is scrolled
		/// into view with animation.
		/// </summary>
		public void HandleUserSelectedElementInScene(List<EntityID> path)
		{
			if (state == ui6.windows.WindowState.VISIBLE_ACTIVE)
			{
				CollapseAutoExpandedExceptFor(path);
				var lastExpandedFolderNode = ExpandPath(path, expandLastElement: false, byUser: false);
				ScrollToChildOrSelfInPath(path, lastExpandedFolderNode, animate: true);
			}
		}
        
		/// <summary>
		/// Collapses every auto-expanded folder, opens a path for each selected entity, then walks
		/// the first path again to find the folder to scroll to, without animation.
		/// </summary>
		public void ExpandToCurrentSelection()
		{
			if (state == ui6.windows.WindowState.VISIBLE_ACTIVE)
			{
				CollapseAutoExpandedExceptFor(null);
				var paths = currentSelectionPathsCalculator.GetPathsToExpandFromCurrentSelection();
				foreach (var path in paths)
				{
					ExpandPath(path, expandLastElement: false, byUser: false);
				}
				if (paths.Any())
				{
					var firstPath = paths[0];
					var lastExpandedFolderNode = ExpandPath(firstPath, expandLastElement: false, byUser: false);
					ScrollToChildOrSelfInPath(firstPath, lastExpandedFolderNode, animate: false);
				}
			}
		}
        
		/// <summary>
		/// Same flow as a scene pick, but the path comes from the model for one entity. Without a
		/// loaded model it logs an error and does nothing.
		/// </summary>
		public void ExpandPathToEntityAndAnimate(EntityID entity)
		{
			if (state == ui6.windows.WindowState.VISIBLE_ACTIVE)
			{
				if (model == null)
				{
					Debug.LogError("Exception: called ExpandPathToEntity when no scene loaded");
					return;
				}
				CollapseAutoExpandedExceptFor(null);
				var path = model.GetPath(entity);
				var lastExpandedFolderNode = ExpandPath(path, expandLastElement: false, byUser: false);
				ScrollToChildOrSelfInPath(path, lastExpandedFolderNode, animate: true);
			}
		}

		/// <summary>
		/// Fills the reset menu once, then registers the context-menu predicates. Each index field
		/// is assigned right after its Add, so it matches that predicate's position in the list.
		/// Reordering the Adds means updating these numbers, because RefreshContextMenu reads the
		/// predicates by index.
		/// </summary>
		private void InitContextMenu()
		{
			List<AppProfiler.DropdownOptions> v = new List<AppProfiler.DropdownOptions>
			{
				new AppProfiler.DropdownOptions(UserText.UnhideAll, null, null, () => ContextMenu_SelectedVisual(VisualOperationEnum.UNHIDE_ALL)),
				new AppProfiler.DropdownOptions(UserText.ResetTransparencyAll, null, null, () => ContextMenu_SelectedVisual(VisualOperationEnum.SPECTRUM_DEFAULT_ALL)),
				new AppProfiler.DropdownOptions(UserText.ResetColorsAll, null, null, () => ContextMenu_SelectedVisual(VisualOperationEnum.COLORDEFAULT_ALL)),
				new AppProfiler.DropdownOptions(UserText.ResetRequireAll, null, null, () => ContextMenu_SelectedVisual(VisualOperationEnum.BOOKMARK_DEFAULT))
			};
			view.resetMenu.SetOptions(v);

			

			// When SceneBuilder.Instance is null, the lifted comparison null > 0 is false, so the
			// check reports no selection instead of throwing.
			contextMenuCheckOptions.Add(() => { return SceneBuilder.Instance?.TreeModel.CountSelected > 0; });//HAS_SELECTED
			HAS_SELECTED = 0;
			contextMenuCheckOptions.Add(() => { return RuntimePropertiesShared.IsPcStandalone.Value; });//IS_PC
			IS_PC = 1;
			contextMenuCheckOptions.Add(() => { return LSingleton<ClashOperation>.Instance.Exists; });//HAS_CLASH
			HAS_CLASH = 2;
			// Transform editing needs both project operations enabled and no iOS shared location.
			// It is then true when at least one top-level entity is selected or has a selected
			// descendant. The local named root is a model id, not the root node field.
			contextMenuCheckOptions.Add(() => 
			{
				//same as button in transforms
				if(RuntimeProperties.Instance.IsIOSSharedLocation.Value)
				{
					return false;
				}
				bool chosenForTransformOpEnabled = LoadedProject.IsProjectOperationEnabled(OP.PROJECT_TRANSFORM);
				bool chosenForTransformRevitEnabled = LoadedProject.IsProjectOperationEnabled(OP.REVIT);
				if (!chosenForTransformOpEnabled || !chosenForTransformRevitEnabled)
				{
					return false;
				}
				var childrenOfRoot = SceneBuilder.Instance?.TreeModel.GetChildren(EntityID.Empty);
				if (childrenOfRoot != null)
				{
					int count = 0;
					foreach (EntityID root in childrenOfRoot)
					{
						if (SceneBuilder.Instance.TreeModel.GetIsSelected(root) || SceneBuilder.Instance.TreeModel.GetIsAnyChildsSelected(root))
						{
							count++;
						}
					}
					return count >= 1;
				}
				return false;
			
			});//CAN_EDIT_TRANSFORM
			CAN_EDIT_TRANSFORM = 3;
			// Needs the custom-property permission as well as a selection.
			contextMenuCheckOptions.Add(() => { return RuntimeProperties.Instance.IsAssignOrManageObjectPropertiesEnabled.Value && SceneBuilder.Instance?.TreeModel.CountSelected > 0; });//CAN_EDIT_CUSTOM_PROPS
			CAN_EDIT_CUSTOM_PROPS = 4;
			// Strictly more than one selected entity, which chooses the plural QR caption.
			contextMenuCheckOptions.Add(() => { return SceneBuilder.Instance?.TreeModel.CountSelected > 1; });//IS_MULTIPLE
			IS_MULTIPLE = 5;
		}

		/// <summary>
		/// Positions in contextMenuCheckOptions, set by InitContextMenu.
		/// </summary>
		private int HAS_SELECTED;
		private int CAN_EDIT_TRANSFORM;
		private int CAN_EDIT_CUSTOM_PROPS;
		private int IS_PC;
		private int HAS_CLASH;
		private int IS_MULTIPLE;
		private List<Func<bool>> contextMenuCheckOptions = new();

		private void RefreshContextMenuButton()
		{
			view.ContextMenuBtn.interactable = DetermineContextMenuInteractable();
		}
       
		/// <summary>
		/// The button is usable if any predicate holds. Evaluation stops at the first true one, and
		/// an empty list gives false.
		/// </summary>
		private bool DetermineContextMenuInteractable()
		{
			foreach (var func in contextMenuCheckOptions)
			{
				var res = func();
				if (res)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Rebuilds the options from fresh predicate results. sectionIndex groups options and grows
		/// by one per group. With nothing selected it starts at 0, so focus and switchback use 1,
		/// links, test fit and QR use 2, clashes 3, custom properties 4, and transform 5. With a
		/// selection, the base is whatever BuildVisualOptionsList returns.
		/// </summary>
		private void RefreshContextMenu()
		{
			contextMenuOptions.Clear();

			var hasSelected = contextMenuCheckOptions[HAS_SELECTED]();
			var isPc = contextMenuCheckOptions[IS_PC]();
			var hasClash = contextMenuCheckOptions[HAS_CLASH]();
			var canEditSceneTransform = contextMenuCheckOptions[CAN_EDIT_TRANSFORM]();
			var canEditCustomProps = contextMenuCheckOptions[CAN_EDIT_CUSTOM_PROPS]();
			var isMultiple = contextMenuCheckOptions[IS_MULTIPLE]();
           
			int sectionIndex = 0;

			if (hasSelected)
			{
				// The visual-operation options come first, and their returned index becomes the
				// base for the sections that follow.
				sectionIndex = LSingleton<AppearanceProfilerFilterData>.Instance.BuildVisualOptionsList(contextMenuOptions, ContextMenu_SelectedVisual, sectionIndex, true);
			}
			sectionIndex++;
			int groupindex;
			if (hasSelected)
			{
				contextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.FocusOnObjects, null, null, ContextMenu_OnFocus, groupindex = sectionIndex));
				contextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.FocusAndIsolateInTransparency, null, null, ContextMenu_OnFocusAndIsolateInTransparency, groupindex = sectionIndex));
			}

			if (isPc)
			{
				AppProfiler.DropdownOptions switchbackOption = new AppProfiler.DropdownOptions(SwitchbackHelper.GetSwitchbackCaption(), null, null, () => SwitchbackHelper.SwitchbackCurrentViewOrMessage(StatActionType.OW_CONTEXTMENU_SWITCHBACK, true), sectionIndex, true, Input2.GetSwitchbackHotKeyString());
				contextMenuOptions.Add(switchbackOption);
			}

			sectionIndex++;

			if (SceneBuilder.IsTestFitAvailable)
			{
				contextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.OpenTestFit, null, null, () => ContextMethod_OpenTestFit(), sectionIndex));
			}

			if (hasSelected)
			{
				contextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.LoadLinks, null, null, ContextMenu_LoadLinksByCurrentSelection, groupindex = sectionIndex));
				contextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.UnloadLinks, null, null, ContextMenu_UnloadLinksByCurrentSelection, groupindex = sectionIndex));
				contextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.UnloadOtherLinks, null, null, ContextMenu_UnloadAllLinksExceptCurrentSelection, groupindex = sectionIndex));
			}

			// QR generation needs a selection and the QR feature, and its caption depends on
			// whether several entities are selected.
			if (hasSelected && QrCodesHelper.IsQrCodesAvailable)
			{
				string text = isMultiple ? UserText.QR_Generate_Multiple : UserText.QR_Generate_Single;
				contextMenuOptions.Add(new AppProfiler.DropdownOptions(text, null,null,
					() => ContextMenu_GenerateObjectQr(),
					sectionIndex));
			}

			sectionIndex++;
			if (hasClash)
			{
				contextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.SelectClashes, null, null, ContextMenu_SelectClashes, groupindex = sectionIndex));
			}

			sectionIndex++;
            
			if (canEditCustomProps)
			{
				contextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.Properties_AddCustomProperty, null, null, CMAddCustomProperty, groupindex = sectionIndex));
			}

			sectionIndex++;
            
			if (canEditSceneTransform)
			{
				contextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.SceneTransform, null, null, OpenSceneTransformWindow, groupindex = sectionIndex));
			}

			view.contextMenu.SetOptions(contextMenuOptions);
		}

		private void CMAddCustomProperty()
		{
			Statistics.AddStat(StatActionType.HB_14_ADDCUSTOMFIELD_MIDDLETREE);
			Properties.PropertiesController.AddCustomPropertyToSelectedEntities();
		}

		private void ContextMenu_UnloadAllLinksExceptCurrentSelection()
		{
			Statistics.AddStat(StatActionType.HB_9_UNLOADLINEEXC_SELECTED);
			HelperV5.UnloadAllLinksExceptCurrentSelection();
		}

		/// <summary>
		/// Copies the current selection into a list sized to the selected count, then opens the
		/// link popup for those ids.
		/// </summary>
		private static void ContextMenu_GenerateObjectQr()
		{
			var count = SceneBuilder.Instance.TreeModel.CountSelected;
			var data = new List<EntityID>(count);
			SceneBuilder.Instance.TreeModel.GetSelected(data, 0, count);
            
			LinkToObjectPopup.Instance.Open(data);
		}

		private void ContextMenu_UnloadLinksByCurrentSelection()
		{
			Statistics.AddStat(StatActionType.HB_8_UNLOADLINE_SELECTED);
			HelperV5.UnloadLinksByCurrentSelection();
		}

		private void ContextMenu_LoadLinksByCurrentSelection()
		{
			Statistics.AddStat(StatActionType.HB_7_LOADLINE_SELECTED);
			HelperV5.LoadLinksByCurrentSelection();
		}

		private static void ContextMethod_OpenTestFit()
		{
			TestFit.TestFitScreen.Instance.Open();
		}

		/// <summary>
		/// Awaits the clash selection and expansion, and the menu callback returns at the first
		/// await.
		/// </summary>
		private async void ContextMenu_SelectClashes()
		{
			await LSingleton<ClashOperation>.Instance.SelectClashesAndExpandToSelectionAsync();
		}

		/// <summary>
		/// Uses the same top-level rule as the CAN_EDIT_TRANSFORM check. The Where is lazy, so the
		/// selection is read when the transform controller enumerates it.
		/// </summary>
		private void OpenSceneTransformWindow()
		{
			var roots = SceneBuilder.Instance?.TreeModel.GetChildren(EntityID.Empty);
			if (roots == null)
			{
				Debug.LogError("Can't get roots");
				return;
			}
			var selectedRoots = roots.Where(root => 
				SceneBuilder.Instance.TreeModel.GetIsSelected(root) || 
				SceneBuilder.Instance.TreeModel.GetIsAnyChildsSelected(root));
			LSingleton<TransformController>.Instance.OpenWithEntities(selectedRoots);
		}

		/// <summary>
		/// Refreshes the menu button only for selection changes, since most of its predicates
		/// depend on the selection.
		/// </summary>
		private void HandleChangedVisualState_Apply(SceneBuilder.ChangedVisualState stateChange)
		{
			HandleChangedVisualState(stateChange, true);
			//refresh context menu only if selection changed at least once
			if (stateChange.Selection)
			{
				RefreshContextMenuButton();
			}
		}

		private void HandleChangedVisualState_Accumulate(SceneBuilder.ChangedVisualState stateChange)
		{
			HandleChangedVisualState(stateChange, false);
		}

		/// <summary>
		/// Hidden or Require count as a change, and Selection counts as both a change and a
		/// selection change. Any other flag on the event leaves both false, so nothing is
		/// refreshed.
		/// </summary>
		private void HandleChangedVisualState(SceneBuilder.ChangedVisualState stateChange, bool applyImmedeately)
		{
			//check that the inspected state actually changed
			var anyChanges = false;
			var selectionChange = false;
			if (stateChange.Hidden || stateChange.Require)
			{
				anyChanges = true;
			}
			if (stateChange.Selection)
			{
				anyChanges = true;
				selectionChange = true;
			}

			if (applyImmedeately)
			{
				ApplyChanges(anyChanges, selectionChange);
			}
			else
			{
				AccumulateChanges(anyChanges, selectionChange);
			}
		}



		/// <summary>
		/// Uses OR so a later event without changes cannot erase an earlier one. For example, a
		/// selection event followed by a hidden-only event leaves both flags true.
		/// </summary>
		private void AccumulateChanges(bool anyChanges, bool selectionChanged)
		{
			accumulatedChanges.any = accumulatedChanges.any || anyChanges;
			accumulatedChanges.selectionChange = accumulatedChanges.selectionChange || selectionChanged;
		}

		/// <summary>
		/// A selection change first marks the selection line dirty and refreshes the info and
		/// loader nodes, so the full view refresh that follows draws them updated.
		/// </summary>
		private void ApplyChanges(bool anyChanges, bool selectionChange)
		{
			if (anyChanges)
			{
				if (selectionChange)
				{
					view.listBuilder.SetSelectionLineDirty();
					RefreshIntermediateNodes();
				}
				RefreshAllViews();
			}
		}

		/// <summary>
		/// Wires view controls. The context-menu button rebuilds its options just before opening.
		/// </summary>
		private void SubscribeToView()
		{
			view.scrollAreaButton.onClick.AddListener(HandleScrollAreaClick);
			view.scrollRightClickArea.onRightClick += HandleScrollAreaRightClick;
			view.showAllButton.onClick.AddListener(ShowAll);
			view.buttonExpandCollapseAll.onClick.AddListener(ExpandCollapseAllGroupButtonClickHandler);
			view.ContextMenuBtn.BeforeOpening += BeforeOpeningContextMenuOnBtnClick;
		}

		private void BeforeOpeningContextMenuOnBtnClick()
		{
			RefreshContextMenu();
		}

		private void RefreshIntermediateNodes()
		{
			foreach (var node in root.GetRecursiveEnumerationAllReqularWithoutSelf())
			{
				node.RefreshIntermediateNodes();
			}
		}

		private void HandleSceneLoaded()
		{
			Rebuild();
		}

		/// <summary>
		/// Expanded folder ids are captured before Rebuild releases the nodes, then reapplied to
		/// the new nodes that have the same ids.
		/// </summary>
		private void HandleLoadedLinksChanged()
		{
			var expandedIndices = GetExpandedFolersSet();
			Rebuild();
			ExpandNodesBySet(expandedIndices);
		}

		/// <summary>
		/// Holds the ids of the root and of every expanded folder, so nodes can be matched by
		/// entity after a rebuild.
		/// </summary>
		private HashSet<EntityID> GetExpandedFolersSet()
		{
			HashSet<EntityID> set = new();
			//first folder is always expanded, it is model node. Let's include it manually
			set.Add(root.entityId);
			foreach (var node in root.GetRecursiveEnumerationAllExpandedFolders())
			{
				set.Add(node.entityId);
			}
			return set;
		}

		/// <summary>
		/// Re-expands breadth first, one tree level per pass, and only descends into children it
		/// has just expanded. A folder whose parent was not expanded is never reached. Large
		/// folders past the thresholds get only a loader here and no child nodes to descend into.
		/// </summary>
		private void ExpandNodesBySet(HashSet<EntityID> expandedIds)
		{
			List<ObjectsTreeNodeRegular> currentLevelNodes = new List<ObjectsTreeNodeRegular>() { root };
			List<ObjectsTreeNodeRegular> nextLevelNodesCached = new();

			const int maxLevelPerIteration = 15;
			int currentIteration = 0;

			while (currentLevelNodes.Any())
			{
				foreach (var node in currentLevelNodes)
				{
					var children = node.children;
					if (children != null)
					{
						foreach (var child in children)
						{
							if (child.IsFolder && expandedIds.Contains(child.entityId))
							{
								ExpandNodeByUserClick(child);

								nextLevelNodesCached.Add(child);
							}
						}
					}
				}
				// After the swap, the cached list holds the level just processed, so it is cleared
				// to be refilled on the next pass.
				Utils.Swap(ref currentLevelNodes, ref nextLevelNodesCached);
				nextLevelNodesCached.Clear();
                
				currentIteration++;
				// Stops after 15 levels and logs an error, leaving deeper folders collapsed.
				if (currentIteration >= maxLevelPerIteration)
				{
					UnityEngine.Debug.LogError($"ExpandNodesBySet Exception: possible recursion");
					break;
				}
			}
		}

		/// <summary>
		/// Scene close and project unload only free memory and empty the tree. The next SceneLoaded
		/// event builds it again.
		/// </summary>
		private void HandleSceneClosed()
		{
			currentSelectionPathsCalculator.ReleaseMemory();
			Clear();
		}

		private void HandleProjectUnloading(ralveto.Project arg1, bool arg2)
		{
			currentSelectionPathsCalculator.ReleaseMemory();
			Clear();
		}

		/// <summary>
		/// Clears, then publishes the model to the static node field before RebuildRootNode,
		/// because node creation and child counts read that field. Without a model, the tree stays
		/// empty.
		/// </summary>
		private void Rebuild()
		{
			Clear();
			var model = ObjectsTree.model;
			if (model != null)
			{
				//link the static model
				ObjectsTreeNode.model = model;
				RebuildRootNode();
			}
			pivotNode = null;
			SetViewDirty();
			view.listBuilder.SetSelectionLineDirty();
		}

		/// <summary>
		/// Collapses and releases every node, then unlinks the static model so no node reads a
		/// stale scene.
		/// </summary>
		private void Clear()
		{
			root.Collapse();
			//release all children and heads
			root.ReleaseAndRemoveRecursive();

			//set model to null
			ObjectsTreeNode.model = null;
			SetViewDirty();
		}

		/// <summary>
		/// Clears the cached child count so the new model's count is used, always loads all
		/// top-level children whatever the thresholds, and marks the root as expanded by the user
		/// so auto-collapse never closes it.
		/// </summary>
		private void RebuildRootNode()
		{
			root.ClearModelChildrenCountCache();
			RecreateAllChildrenAndRemoveLoader(root);
			root.SetExpandByUser();
		}

		/// <summary>
		/// The loader's "show all" loads every child of its parent as a user expansion.
		/// </summary>
		private void ChildrenLoader_OnShowAll(ObjectsTreeLoaderChildrenNode loaderNode)
		{
			Statistics.AddStat(StatActionType.WN_314_OBJECTTREE_SHOWALL);
			ExpandNode_LoadAllChildren(loaderNode.parent, expandByUser: true);
		}

		/// <summary>
		/// The loader's "show less" rebuilds the partial set for its parent, refreshing which few
		/// children are shown.
		/// </summary>
		private void LoaderNode_OnShowFew(ObjectsTreeLoaderChildrenNode loaderNode)
		{
			Statistics.AddStat(StatActionType.WN_315_OBJECTTREE_SHOWLESS);
			ExpandNode_Partial(loaderNode.parent, expandByUser: true, refreshChildren: true);
		}

		/// <summary>
		/// Expand priority only ever rises: NOT becomes user or auto depending on the caller, AUTO
		/// becomes user only for a user expansion, and a user expansion is never downgraded.
		/// </summary>
		private static void ApplyExpandByUser(ObjectsTreeNodeRegular node, bool expandByUser)
		{
			if (node.expandPriority == ObjectsTreeNodeRegular.ExpandPriority.NOT)
			{
				if (expandByUser)
				{
					node.SetExpandByUser();
				}
				else
				{
					node.ExpandAutoIfNonExpandedByUser();
				}
			}
			else if (node.expandPriority == ObjectsTreeNodeRegular.ExpandPriority.AUTO)
			{
				if (expandByUser)
				{
					node.SetExpandByUser();
				}
			}
		}

		/// <summary>
		/// Either condition is enough. A level-2 node with 10,000 children still loads all of them,
		/// and a level-5 node with 99 children loads all of them.
		/// </summary>
		private static bool ShouldLoadAllChldrenOnExpand(ObjectsTreeNodeRegular node)
		{
			return node.ModelChildrenCount < EXPAND_THRESHOLD || node.level <= EXPAND_THRESHOLD_LEVEL;
		}

		/// <summary>
		/// Right-clicking an unselected node replaces the selection with it, while right-clicking
		/// inside a multi-selection keeps it. Its ancestors are promoted to user-expanded so later
		/// auto-collapse keeps them open, then the menu is rebuilt and opened at the mouse.
		/// </summary>
		void ObjectsTreeNodeRegular.IListener.Node_OnAreaRightClick(ObjectsTreeNodeRegular node)
		{
			CallOnInteracted();
			if (node.IsSelected == false)
			{
				//select the node that was clicked on
				using (new SceneBuilder.CollectChangedVisualState(false))
				{
					UnselectAll(null);
					ToggleSelection(null, node, true, true);
				}
			}
			node.ReplaceExpandAutoWithUserForThisAndParents();
			RefreshContextMenu();
            
			view.contextMenu.OpenByMouse(null);
		}

		/// <summary>
		/// Clicking empty space below the rows clears the selection.
		/// </summary>
		private void HandleScrollAreaClick()
		{
			using (new SceneBuilder.CollectChangedVisualState(false))
			{
				UnselectAll(null);
			}
		}

		/// <summary>
		/// After clearing the selection, the menu opens only if a predicate that does not need a
		/// selection, such as the PC or clash check, still holds.
		/// </summary>
		private void HandleScrollAreaRightClick()
		{
			CallOnInteracted();
			using (new SceneBuilder.CollectChangedVisualState(false))
			{
				UnselectAll(null);
			}
			if (DetermineContextMenuInteractable())
			{
				RefreshContextMenu();
				view.contextMenu.OpenByMouse(null);
			}
		}

		/// <summary>
		/// With Ctrl and Shift, the range from the pivot is toggled and added to the selection.
		/// With Ctrl alone, one node is toggled. With Shift alone, the selection is replaced by the
		/// range. With no modifier, the node becomes the only selection. Shift clicks leave the
		/// pivot in place, so repeated shift clicks extend from the same anchor.
		/// </summary>
		void ObjectsTreeNodeRegular.IListener.Node_OnAreaClick(ObjectsTreeNodeRegular node)
		{
			using (new SceneBuilder.CollectChangedVisualState(false))
			{
				CallOnInteracted();
				bool setAsPivot;
				if (InputHelper.IsAnyControlPressed)
				{
					if (InputHelper.IsAnyShiftPressed)
					{
						SelectShiftToggle(null, node);
						setAsPivot = false;
					}
					else
					{
						ToggleSelection(null, node);
						setAsPivot = true;
					}
				}
				else
				{
					if (InputHelper.IsAnyShiftPressed)
					{
						UnselectAll(null);
						SelectShiftToggle(null, node);
						setAsPivot = false;
					}
					else
					{
						UnselectAll(null);
						ToggleSelection(null, node, true, true);
						setAsPivot = true;
					}
				}

				node.ReplaceExpandAutoWithUserForThisAndParents();
				if (setAsPivot)
				{
					pivotNode = node;
				}
			}
		}

		/// <summary>
		/// Focuses the camera on the current selection and asks listeners to show properties. The
		/// selection itself is not changed here.
		/// </summary>
		void ObjectsTreeNodeRegular.IListener.Node_OnAreaDoubleClick(ObjectsTreeNodeRegular node)
		{
			CallOnInteracted();
			node.ReplaceExpandAutoWithUserForThisAndParents();
			pivotNode = node;
			HelperV5.FocusOnCurrentSelection();
			OnShowPropsRequested?.Invoke();
		}

		/// <summary>
		/// Collapses an open node and, when it is the list builder's current folder, scrolls it to
		/// the top and animates it. Otherwise the node is expanded, and a level-0 node with exactly
		/// one child also opens that child.
		/// </summary>
		void ObjectsTreeNodeRegular.IListener.Node_OnToggleExpandClick(ObjectsTreeNodeRegular node)
		{
			CallOnInteracted();
			if (node.IsExpanded)
			{
				CollapseNode(node);
				//if clicked the folder with opened slider, move the scroll so that all the contents are visible
				if (view.listBuilder.IsCurrentFolder(node))
				{
					view.listBuilder.ScrollTo(node, ObjectsTree_ListBuilderV50.FocusOptions.ELEMENT_TO_THE_TOP);
					node.Animate();
				}
			}
			else
			{
				ExpandNodeByUser(node);
				//if there is only one child, expand it
				if (node.level == 0 && node.children != null && node.children.Count == 1)
				{
					var childNode = node.children[0];
					ExpandNodeByUser(childNode);
				}
			}
            
			pivotNode = node;
		}

		/// <summary>
		/// Expands only a node that has no content yet, then marks it and its ancestors as
		/// user-expanded.
		/// </summary>
		private void ExpandNodeByUser(ObjectsTreeNodeRegular node)
		{
			ExpandNodeByUserClick(node);
			node.ReplaceExpandAutoWithUserForThisAndParents();
		}

		/// <summary>
		/// Scrolls to the path element right after the node when that child exists among its
		/// children, otherwise to the node itself. For path [A, B, C] and node B, the index is 1,
		/// so C is the target when B holds it. The variable childEntityID holds that index.
		/// </summary>
		private void ScrollToChildOrSelfInPath(List<EntityID> path, ObjectsTreeNodeRegular node, bool animate)
		{
			if (node == null)
			{
				return;
			}
            
			//if the node is not a folder (and thus, has only one child representing the node itself)
			//scroll to the node itself
			//otherwise scroll to the first child (grey chunk title)
			var toScroll = node;
			var childEntityID = path.FindIndex(p => p.Equals(node.entityId));
			
			if (childEntityID >= 0)
			{
				var grayChunkIndex = childEntityID + 1;
				if (grayChunkIndex < path.Count)
				{
					var firstChild = path[grayChunkIndex];
					var subchild = FindChild(node, firstChild);
					if (subchild != null)
					{
						toScroll = subchild;
					}
				}
			}
			else
			{
				Debug.LogError("ScrollToChildOrSelfInPath: Node not present in the path: " + node.NormeraName);
			}

			view.listBuilder.ScrollTo(toScroll, ObjectsTree_ListBuilderV50.FocusOptions.CENTER_ON_ELEMENT);
			if (animate)
			{
				toScroll.Animate();
			}
		}

		/// <summary>
		/// Works on a copy because the recursion removes ids as it matches them. A null or empty
		/// path protects nothing.
		/// </summary>
		private void CollapseAutoExpandedExceptFor(List<EntityID> path)
		{
			//avoid modifying the original list
			List<EntityID> excludePathCopy = path == null || path.Count == 0 ? null : new List<EntityID>(path);
			CollapseAutoExpandedRecursive(root, ref excludePathCopy);
		}

		/// <summary>
		/// Visits only expanded folders. An auto-expanded folder that is not on the path collapses
		/// with its whole subtree. User-expanded folders and path folders stay open and are
		/// searched for auto-expanded descendants. Each path id is removed once matched, so it
		/// protects only the first folder with that id in depth-first order.
		/// </summary>
		private void CollapseAutoExpandedRecursive(ObjectsTreeNodeRegular node, ref List<EntityID> excludePathCopy)
		{
			if (node.IsExpandedFolder)
			{
				bool existsInExludePath = false;
				if (excludePathCopy != null)
				{
					var excludePathIndex = excludePathCopy.FindIndex(p => p.Equals(node.entityId));
					if (excludePathIndex >= 0)
					{
						existsInExludePath = true;
						excludePathCopy.RemoveAt(excludePathIndex);
					}
				}
				if (!existsInExludePath && node.expandPriority == ObjectsTreeNodeRegular.ExpandPriority.AUTO)
				{
					CollapseNode(node);
				}
				else
				{
					if (node.children != null)
					{
						for (int i = 0; i < node.children.Count; i++)
						{
							CollapseAutoExpandedRecursive(node.children[i], ref excludePathCopy);
						}
					}
				}
			}
		}

		/// <summary>
		/// Walks the path from the root, expanding as needed to reach each element, then expands
		/// the node it stops on. For [M, F, E] with expandLastElement false, it finds M, then F,
		/// then expands F so E is visible. It returns the deepest expanded node seen, which is null
		/// when none is. An empty path expands only the root.
		/// </summary>
		private ObjectsTreeNodeRegular ExpandPath(List<EntityID> path, bool expandLastElement, bool byUser)
		{
			//used to scroll to path end
			var currentNode = root;
			ObjectsTreeNodeRegular lastExpandedFolderNode = null;

			//expand the entire path
			var expandedRegardless = expandLastElement ? path.Count - 1 : path.Count - 2;
			for (var i = 0; i <= expandedRegardless; i++)
			{
				var childId = path[i];
				// Empty ids are skipped, and currentNode stays on the previous node.
				if (!childId.IsEmpty)
				{
					if (currentNode == null)
					{
						Debug.LogError("Exception: current node is null");
						break;
					}

					if (currentNode.IsFolder == false)
					{
						Debug.LogError($"could not find child in {currentNode.NormeraName} because it is not a folder");
						break;
					}

					var (child, _) = ExpandNodeIfHasChildInside(currentNode, childId, byUser);
					if (currentNode.IsExpanded)
					{
						lastExpandedFolderNode = currentNode;
					}
					// Stops at the deepest node found, which the step after the loop still
					// expands.
					if (child == null)
					{
						//path does not exist, entity yet not loaded, for example for link models
						break;
					}
					currentNode = child;
				}
			}


			//expand the last path element
			if (currentNode != null)
			{
				Expand_TryAllOrPartial(currentNode, byUser);
				if (currentNode.IsExpanded)
				{
					lastExpandedFolderNode = currentNode;
				}
			}
			return lastExpandedFolderNode;
		}

		/// <summary>
		/// Applies the thresholds to choose between loading every child and the partial view with
		/// the loader.
		/// </summary>
		private void Expand_TryAllOrPartial(ObjectsTreeNodeRegular currentNode, bool byUser)
		{
			if (ShouldLoadAllChldrenOnExpand(currentNode))
			{
				ExpandNode_LoadAllChildren(currentNode, byUser);
			}
			else
			{
				ExpandNode_Partial(currentNode, byUser, refreshChildren: true);
			}
		}

		//returns target node
		private (ObjectsTreeNodeRegular child, bool currentNodeExpanded) ExpandNodeIfHasChildInside(ObjectsTreeNodeRegular node, EntityID childId, bool byUser)
		{
			bool modelHasChildInside;
			if (node.children != null)
			{
				var child = FindChild(node, childId);
				if (child != null)
				{
					return (child, true);
				}
			}
			modelHasChildInside = HasChildInModel(node, childId);


			if (modelHasChildInside)
			{
				if (ShouldLoadAllChldrenOnExpand(node))
				{
					ExpandNode_LoadAllChildren(node, byUser);
				}
				else
				{
					ExpandNode_Partial(node, byUser, refreshChildren: true);
				}
				var child = FindChild(node, childId);
				if (child != null)
				{
					return (child, modelHasChildInside);
				}
			}

			return (null, modelHasChildInside);
		}

		/// <summary>
		/// Linear scan of the model's children. A null child list counts as not found.
		/// </summary>
		private bool HasChildInModel(ObjectsTreeNodeRegular node, EntityID id)
		{
			var children = ObjectsTreeNode.model.GetChildren(node.entityId);
			return children != null && children.Any(childId => childId.Equals(id));
		}

		private ObjectsTreeNodeRegular FindChild(ObjectsTreeNodeRegular node, EntityID id)
		{
			return node.children?.Find(t => t.entityId.Equals(id));
		}


		/// <summary>
		/// Only a node with no content is expanded. Small nodes load all children, while large ones
		/// get just the info and loader nodes without child rows. Nodes that already have any
		/// content are left unchanged.
		/// </summary>
		private void ExpandNodeByUserClick(ObjectsTreeNodeRegular node)
		{
			var byUser = true;
			switch (node.expandedContent)
			{
				case ObjectsTreeNodeRegular.ExpandedContent.NOT:
					if (ShouldLoadAllChldrenOnExpand(node))
					{
						ExpandNode_LoadAllChildren(node, byUser);
					}
					else
					{
						ExpandNode_ToLoader(node, byUser);
					}
					break;
				case ObjectsTreeNodeRegular.ExpandedContent.ALL:
				case ObjectsTreeNodeRegular.ExpandedContent.PARTIAL:
				case ObjectsTreeNodeRegular.ExpandedContent.LOADER_ONLY:
					break;
				default:
					Debug.LogError(string.Format("ExpandNodeByUserClick unexpected state: {0}", node.expandedContent));
					break;
			}
		}

		private void ExpandNode_LoadAllChildren(ObjectsTreeNodeRegular node, bool expandByUser)
		{
			ExpandStrategy(node, ExpandNode_LoadAllChildren_Inner, expandByUser);
		}
		/// <summary>
		/// A node already showing all children is unchanged. Any other content state is rebuilt
		/// with the full list.
		/// </summary>
		private bool ExpandNode_LoadAllChildren_Inner(ObjectsTreeNodeRegular node)
		{
			bool statusChanged = false;
			if (node.expandedContent != ObjectsTreeNodeRegular.ExpandedContent.ALL)
			{
				RecreateAllChildrenAndRemoveLoader(node);
				statusChanged = true;
			}
			return statusChanged;
		}

		private void ExpandNode_Partial(ObjectsTreeNodeRegular node, bool expandByUser, bool refreshChildren)
		{
			ExpandStrategy(node, x => ExpandNode_Partial_Inner(x, refreshChildren), expandByUser);
		}

		/// <summary>
		/// NOT and LOADER_ONLY always get the few children and loader. PARTIAL is rebuilt only when
		/// refreshChildren is set, and ALL is left alone.
		/// </summary>
		private bool ExpandNode_Partial_Inner(ObjectsTreeNodeRegular node, bool refreshChildren)
		{
			bool statusChanged = false;
			switch (node.expandedContent)
			{
				case ObjectsTreeNodeRegular.ExpandedContent.NOT:
				case ObjectsTreeNodeRegular.ExpandedContent.LOADER_ONLY:
					RecreateFewChildrenAndLoader(node);
					statusChanged = true;
					break;
				case ObjectsTreeNodeRegular.ExpandedContent.PARTIAL:
					if (refreshChildren)
					{
						RecreateFewChildrenAndLoader(node);
						statusChanged = true;
					}
					break;
				case ObjectsTreeNodeRegular.ExpandedContent.ALL:
					break;
				default:
					Debug.LogError($"unexpected state: {node.expandedContent}");
					break;
			}
			return statusChanged;
		}

		private void ExpandNode_ToLoader(ObjectsTreeNodeRegular node, bool expandByUser)
		{
			ExpandStrategy(node, x => ExpandNode_ToLoader_Inner(x), expandByUser);
		}

		/// <summary>
		/// Only a node with no content gets intermediate nodes.
		/// </summary>
		private bool ExpandNode_ToLoader_Inner(ObjectsTreeNodeRegular node)
		{
			bool statusChanged = false;
			switch (node.expandedContent)
			{
				case ObjectsTreeNodeRegular.ExpandedContent.NOT:
					//create the loader
					CreateIntermediateNodesIfDontExist(node);
					statusChanged = true;
					break;
				case ObjectsTreeNodeRegular.ExpandedContent.ALL:
				case ObjectsTreeNodeRegular.ExpandedContent.PARTIAL:
				case ObjectsTreeNodeRegular.ExpandedContent.LOADER_ONLY:
					break;
				default:
					Debug.LogError($"unexpected state: {node.expandedContent}");
					break;
			}
			return statusChanged;
		}

		/// <summary>
		/// A non-folder is rejected before its priority is touched. Otherwise the priority update
		/// runs even when the content did not change, and views are refreshed only on a change.
		/// </summary>
		private void ExpandStrategy(ObjectsTreeNodeRegular node, Func<ObjectsTreeNodeRegular, bool> expand, bool expandByUser)
		{
			var time = new Stopwatch();
			time.Start();
			if (node.IsFolder == false)
			{
				Debug.LogError("trying to open a node that is not a folder: " + node.NormeraName);
				return;
			}
			
			bool statusChanged = expand.Invoke(node);
			ApplyExpandByUser(node, expandByUser);
			if (statusChanged)
			{
				AfterNodeExpandChande(node);
			}
			time.Stop();
		}

		/// <summary>
		/// Releases the existing children and loader, creates one node per non-empty model child in
		/// model order, then sorts head children by name.
		/// </summary>
		private void RecreateAllChildrenAndRemoveLoader(ObjectsTreeNodeRegular parent)
		{
			parent.ReleaseAndRemoveChildrenAndLoaderRecurcive();

			int modelChildrenCount = parent.ModelChildrenCount;
			List<ObjectsTreeNodeRegular> children = new List<ObjectsTreeNodeRegular>(modelChildrenCount);
			if (modelChildrenCount > 0)
			{
				var enumerable = ObjectsTreeNode.model.GetChildren(parent.entityId);
				foreach (var child in enumerable)
				{
					if (!child.IsEmpty)
					{
						var childNode = CreateNode(parent, child);
						children.Add(childNode);
					}
				}
			}
			parent.SetChildren(children);
			RecursiveHeadSort(parent);
		}

		/// <summary>
		/// Sorts only when the first child is a head, treating that child list as a list of heads,
		/// and recurses only through such lists. Lists that do not start with a head keep model
		/// order.
		/// </summary>
		private void RecursiveHeadSort(ObjectsTreeNodeRegular objectsTreeNodeRegular)
		{
			if (objectsTreeNodeRegular.children?.Count > 0)
			{
				if (objectsTreeNodeRegular.children[0].IsHead)
				{
					objectsTreeNodeRegular.children.Sort(Comparison);
					foreach (var child in objectsTreeNodeRegular.children)
					{
						RecursiveHeadSort(child);
					}
				}
			}

			// Natural ordering compares digit runs as numbers, so "Level 2" sorts before "Level
			// 10".
			int Comparison(ObjectsTreeNodeRegular x, ObjectsTreeNodeRegular y)
			{
				return NaturalOrderComparer.Instance.Compare(x.NormeraName, y.NormeraName);
			}
		}

		/// <summary>
		/// Makes no changes without a model. When any descendant is selected, it shows up to four
		/// children that are selected or hold a selection, otherwise the first four in model order.
		/// The loader is kept and refreshed rather than recreated.
		/// </summary>
		private void RecreateFewChildrenAndLoader(ObjectsTreeNodeRegular parent)
		{
			if (model == null)
			{
				return;
			}
			parent.ReleaseAndRemoveChildrenRecursive();
			
			List<ObjectsTreeNodeRegular> children = new List<ObjectsTreeNodeRegular>();
			if (model.GetIsAnyChildsSelected(parent.entityId))
			{
				var subset = ObjectsTreeNode.model.GetChildrenIsSelectedOrIsAnyChildsSelected(parent.entityId);

				AddFewChildren(parent, children, subset);
			}
			else
			{
				var subset = ObjectsTreeNode.model.GetChildren(parent.entityId);
				AddFewChildren(parent, children, subset); 
			}

			parent.SetChildren(children);
			CreateIntermediateNodesIfDontExist(parent);
		}

		/// <summary>
		/// Empty ids are skipped and not counted, and creation stops once the limit is reached. It
		/// returns the number of nodes added.
		/// </summary>
		private int AddFewChildren(ObjectsTreeNodeRegular parent, List<ObjectsTreeNodeRegular> children, IEnumerable<EntityID> ids, int limit = FEW_CHILDREN_LIMIT)
		{
			int childrenCount = 0;
			foreach (var id in ids)
			{
				if (!id.IsEmpty)
				{
					var childNode = CreateNode(parent, id);
					children.Add(childNode);
					childrenCount++;
					if (childrenCount >= limit)
					{
						break;
					}
				}
			}

			return childrenCount;
		}

		/// <summary>
		/// Like AddFewChildren, but keeps only ids that are selected themselves, and returns 0
		/// without a model.
		/// </summary>
		private int AddChildrenSelectedOnly(ObjectsTreeNodeRegular parent, List<ObjectsTreeNodeRegular> children, IEnumerable<EntityID> ids)
		{
			int childrenCount = 0;
			if (model != null)
			{
				foreach (var id in ids)
				{
					if (!id.IsEmpty && model.GetIsSelected(id))
					{
						var childNode = CreateNode(parent, id);
						children.Add(childNode);
						childrenCount++;
						if (childrenCount >= FEW_CHILDREN_LIMIT)
						{
							break;
						}
					}
				}
				
			}

			return childrenCount;
		}

		/// <summary>
		/// A child is one level below its parent and reports its events back to this presenter.
		/// </summary>
		private ObjectsTreeNodeRegular CreateNode(ObjectsTreeNodeRegular parent, EntityID childId)
		{
			var childNode = new ObjectsTreeNodeRegular(this, parent, childId, parent.level + 1);
			return childNode;
		}

		/// <summary>
		/// Collapses only expanded folders and releases their children and loader, so the next
		/// expansion rebuilds them from the model.
		/// </summary>
		private void CollapseNode(ObjectsTreeNodeRegular node)
		{
			if (node.IsExpandedFolder)
			{
				node.Collapse();
				node.ReleaseAndRemoveChildrenAndLoaderRecurcive();

				AfterNodeExpandChande(node);
			}
		}

		/// <summary>
		/// Redraws the node, marks the list for rebuilding and marks the selection line dirty,
		/// because rows have been added or removed.
		/// </summary>
		private void AfterNodeExpandChande(ObjectsTreeNodeRegular node)
		{
			node.RefreshView();
			SetViewDirty();
			view.listBuilder.SetSelectionLineDirty();
		}

		/// <summary>
		/// Creates the info node, built from the parent's visible and hidden child counts, and the
		/// loader. The loader's events capture this node. If a loader already exists, only its data
		/// is refreshed, so handlers are never attached twice.
		/// </summary>
		private void CreateIntermediateNodesIfDontExist(ObjectsTreeNodeRegular parent)
		{
			if (parent.loaderChildrenElement == null)
			{
				parent.GetDataForIntermediateNodes(out int visibleChildrenCount, out int hiddenChildCount, out bool allChildrenAreLoaded, out int countToShowLess);
                
				var infoNode = new ObjectsTreeInfoNode(visibleChildrenCount, hiddenChildCount, parent);

				var loaderNode = new ObjectsTreeLoaderChildrenNode(allChildrenAreLoaded, countToShowLess, parent);
				loaderNode.OnShowAll += () => ChildrenLoader_OnShowAll(loaderNode);
				loaderNode.OnShowFew += () => LoaderNode_OnShowFew(loaderNode);
				parent.SetIntermediateNodes(infoNode, loaderNode);
			}
			else
			{
				parent.RefreshIntermediateNodes();
			}
		}

		/// <summary>
		/// The checkbox toggles the node without clearing other selections, and Shift applies the
		/// range rule. Unlike an area click, the pivot always moves to the node.
		/// </summary>
		void ObjectsTreeNodeRegular.IListener.Node_OnCheckboxClick(ObjectsTreeNodeRegular node)
		{
			CallOnInteracted();
			using (new SceneBuilder.CollectChangedVisualState(false))
			{
				if (InputHelper.IsAnyShiftPressed)
				{
					SelectShiftToggle(null, node);
				}
				else
				{
					ToggleSelection(null, node);
				}
			}
			node.ReplaceExpandAutoWithUserForThisAndParents();
			pivotNode = node;
		}

		/// <summary>
		/// Refreshes row content and selection borders for all rows.
		/// </summary>
		private void RefreshAllViews()
		{
			view.listBuilder.RefreshAllViews();
			view.listBuilder.RefreshAllViewsSelectionBorders();
		}

		/// <summary>
		/// Does nothing when no model is loaded.
		/// </summary>
		private void UnselectAll(SceneBuilder.CollectChangedVisualState collector)
		{
			model?.UnSelectedAll();
		}

		/// <summary>
		/// Flips the node's state. Last-interacted is recorded only when selecting, so deselecting
		/// a node leaves it unchanged.
		/// </summary>
		private void ToggleSelection(SceneBuilder.CollectChangedVisualState collector, ObjectsTreeNodeRegular node, bool setLastInteracted = true)
		{
			//if node is selected, it will be unselected, so no need to update the LastInteracted
			ToggleSelection(collector, node, !node.IsSelected & setLastInteracted, !node.IsSelected);
		}

		/// <summary>
		/// Last-interacted is set before the selection state changes.
		/// </summary>
		private void ToggleSelection(SceneBuilder.CollectChangedVisualState collector, ObjectsTreeNodeRegular node, bool setLastInteracted, bool select)
		{
			if (setLastInteracted)
			{
				ObjectsTreeNode.model.SetLastInteracted(node.entityId);
			}
			ObjectsTreeNode.model.SetIsSelected(node.entityId, select);
		}

		private void SetViewDirty()
		{
			view.listBuilder.SetDirty();
		}

		/// <summary>
		/// The anchor is the pivot, or the first top-level node when the pivot is null or no longer
		/// listed. Clicking the anchor toggles just that node. If every node in the range already
		/// matches the anchor's state, the whole range flips; otherwise the range takes the
		/// anchor's state. Example: anchor at row 2 is selected and row 3 is not, so clicking row 5
		/// selects rows 2 to 5.
		/// </summary>
		private void SelectShiftToggle(SceneBuilder.CollectChangedVisualState collector, ObjectsTreeNodeRegular toDoc)
		{
			//null check for a case, when the object tree is open by default on the start of the application
			if (root.children == null || !root.children.Any())
			{
				UnityEngine.Debug.LogError("unexpected error on shift click");
				return;
			}
			toDoc?.ReplaceExpandAutoWithUserForThisAndParents();
			var fromDoc = pivotNode ?? root.children[0];

			//put into the function due to the mutation of enumeration that is not allowed
			Func<IEnumerable<ObjectsTreeNodeRegular>> enumerationFunc
				= () => root.GetRecursiveEnumerationAllReqularWithoutSelf();

			int fromDocIndex = GetIndexIn(fromDoc, enumerationFunc.Invoke());
			if (fromDocIndex < 0)
			{
				fromDoc = root.children[0];
				fromDocIndex = GetIndexIn(fromDoc, enumerationFunc.Invoke());
			}

			if (fromDoc == null || toDoc == null || fromDocIndex < 0)
			{
				UnityEngine.Debug.LogError("unexpected error on shift click");
				return;
			}

			var nodeSelectNewState = fromDoc.IsSelected;
			if (ReferenceEquals(fromDoc, toDoc))
			{
				ToggleSelection(collector, fromDoc, false);
			}
			else
			{
				int toDocIndex = GetIndexIn(toDoc, enumerationFunc.Invoke());
				if(fromDocIndex < 0 || toDocIndex < 0)
				{
					return;
				}

				int from = Mathf.Min(fromDocIndex, toDocIndex);
				int to = Mathf.Max(fromDocIndex, toDocIndex);

				var canGetAllSelectedOrUnselected = true;
				var shiftIndex = -1;
				foreach (var node in enumerationFunc.Invoke())
				{
					shiftIndex++;
					if (shiftIndex < from)
					{
						continue;
					}
					else if (shiftIndex > to)
					{
						break;
					}

					if (node.IsSelected != nodeSelectNewState)
					{
						canGetAllSelectedOrUnselected = false;
						break;
					}
				}
				if (canGetAllSelectedOrUnselected)
				{
					nodeSelectNewState = !nodeSelectNewState;
				}


				shiftIndex = -1;
				foreach (var node in enumerationFunc.Invoke())
				{
					shiftIndex++;
					if (shiftIndex < from)
					{
						continue;
					}
					else if (shiftIndex > to)
					{
						break;
					}

					ToggleSelection(collector, node, false, select: nodeSelectNewState);
				}
			}

			// A range operation leaves no last-interacted entity.
			ObjectsTreeNode.model.SetLastInteracted(null);
		}

		/// <summary>
		/// Matches by entity id, so the first node with that id wins. It returns -1 when no node
		/// matches.
		/// </summary>
		public static int GetIndexIn(ObjectsTreeNodeRegular element, IEnumerable<ObjectsTreeNodeRegular> enumerable)
		{
			var indexOf = -1;
			foreach (var item in enumerable)
			{
				indexOf++;
				if (item.entityId.Equals(element.entityId))
				{
					return indexOf;
				}
			}
			return -1;
		}

		/// <summary>
		/// Matches by reference, so only that exact node instance is found.
		/// </summary>
		public static int GetIndexIn(ObjectsTreeNode element, IEnumerable<ObjectsTreeNode> enumerable)
		{
			var indexOf = -1;
			foreach (var item in enumerable)
			{
				indexOf++;
				if (element == item)
				{
					return indexOf;
				}
			}
			return -1;
		}
		private void ContextMenu_OnFocus()
		{
			HelperV5.FocusOnCurrentSelection();
			Statistics.AddStat(StatActionType.OW_303_FOCUS_ON_OBJECTS);
		}

		/// <summary>
		/// Isolation in transparency is applied before focusing on the selection.
		/// </summary>
		private void ContextMenu_OnFocusAndIsolateInTransparency()
		{
			Statistics.AddStat(StatActionType.OW_302_FOCUS_ISOLATE_Tranparent);
			DoVisualOperationWithIsolationModify(VisualOpData.DefaultIsolateInTransparency());
			HelperV5.FocusOnCurrentSelection();
		}

		private void ContextMenu_OnFocusAndIsolate()
		{
			Statistics.AddStat(StatActionType.OW_301_FOCUS_ISOLATE);
			DoVisualOP(VisualOpData.CreateParametless(VisualOperationEnum.ISOLATE_OPAQUE));
			HelperV5.FocusOnCurrentSelection();
		}

		/// <summary>
		/// COLOR and SPECTRUM open pickers that apply their operation later. ISOLATE uses the
		/// isolate-in-transparency default. Every other operation runs without parameters through
		/// the isolation logic. The statistic is recorded even when a picker is then cancelled.
		/// </summary>
		private void ContextMenu_SelectedVisual(VisualOperationEnum op)
		{
			if (op == VisualOperationEnum.COLOR)
			{
				ShowColorPopup();
			}
			else if (op == VisualOperationEnum.SPECTRUM)
			{
				OpenTransparencyPopup();
			}
			else if (op == VisualOperationEnum.ISOLATE)
			{
				DoVisualOperationWithIsolationModify(VisualOpData.DefaultIsolateInTransparency());
			}
			else
			{
				DoVisualOperationWithIsolationModify(VisualOpData.CreateParametless(op));
			}
			Statistics.AddVisualOPStat(StatActionType.OW_300_VISUALOPERATION_CONTEXTMENU, op);
		}

		/// <summary>
		/// The transparency dropdown opens next to the context-menu item that was clicked last, or
		/// at the mouse when there is none.
		/// </summary>
		private void OpenTransparencyPopup()
		{
			var dropdown = view.contextMenuTransparency;
			var options = Scene3DHelper.CreateDropdownLocalizedOptions(HandleTransparencyPicked, HandleResetTransparencyPicked);
			dropdown.SetOptions(options);

			var lastClickedChanceElement = view.contextMenu.LastClickedElement;

			if (lastClickedChanceElement != null)
			{
				dropdown.OpenByRectWithoutOffsets(lastClickedChanceElement.transform as RectTransform);
			}
			else
			{
				dropdown.OpenByMouse();
			}
		}

		private void HandleTransparencyPicked(TransparencyV5.Level level)
		{
			DoVisualOP(VisualOpData.CreateTransparency(level));
		}

		
		private void HandleResetTransparencyPicked()
		{
			DoVisualOP(VisualOpData.CreateParametless(VisualOperationEnum.SPECTRUM_DEFAULT));
		}

		/// <summary>
		/// Closing the picker does nothing, reset restores default colours, and OK applies the
		/// chosen colour to the selection.
		/// </summary>
		private void ShowColorPopup()
		{
			Action onClosed = () => { };
			Action onReset = () => { DoVisualOP(VisualOpData.CreateParametless(VisualOperationEnum.COLORDEFAULT)); };
			Action<Color32> onOk = (Color32 color) => { DoVisualOP(VisualOpData.CreateColor(color)); };

			ui5.ColorPickerScreen.Instance.OpenWithLastUsedColor(onClosed, onReset, onOk);
		}

		private void ShowAll()
		{
			Statistics.AddVisualOPStat(StatActionType.OW_300_VISUALOPERATION_CONTEXTMENU, VisualOperationEnum.SHOWALL);
			DoVisualOP(VisualOpData.CreateParametless(VisualOperationEnum.SHOWALL));
		}

		/// <summary>
		/// If any top-level node is an expanded folder, every expanded top-level node collapses.
		/// Otherwise each top-level node is expanded along with its partition chain. SetViewDirty
		/// runs after either branch.
		/// </summary>
		private void ExpandCollapseAllGroupButtonClickHandler()
		{
			var anyOpen = root.children.Any(x => x.IsExpandedFolder);
			if (anyOpen)
			{
				CollapseAll();
			}
			else
			{
				ExpandAllModels();
			}
			
			void CollapseAll()
			{
				foreach (var node in root.children)
				{
					//protect from heads (for example, "No Data" head) and collapse only expanded items to save time
					if (node.IsExpanded)
					{
						CollapseNode(node);
					}
				}
			}

			void ExpandAllModels()
			{
				foreach (var child in root.children)
				{
					Expand_TryAllOrPartial(child, true);
					ExpandRecursive(child);
				}
				
			}
			// Descends only through partition children. A collapsed head node is expanded only
			// when it has a partition child, so ordinary folders stay closed.
			void ExpandRecursive(ObjectsTreeNodeRegular parentNode)
			{
				if (parentNode.ModelChildrenCount == 0)
				{
					return;
				}

				if (!parentNode.IsExpanded && SceneProps.Instance.IsHead(parentNode.entityId)
				    && ObjectsTreeNode.model.GetChildren(parentNode.entityId).Any(IsPartitionModel))
				{
					Expand_TryAllOrPartial(parentNode, true);
				}

				if (parentNode.children != null)
				{
					foreach (var nextLevelChild in parentNode.children)
					{
						if (IsPartitionModel(nextLevelChild.entityId))
						{
							ExpandRecursive(nextLevelChild);
						}
					}
				}
			}

			bool IsPartitionModel(EntityID entityId)
			{
				return SceneProps.Instance.GetNodeType(entityId) == HierarchyNodeType.Partition;
			}
			
			SetViewDirty();
		}

		private void ResetAllColor()
		{
			Statistics.AddVisualOPStat(StatActionType.OW_300_VISUALOPERATION_CONTEXTMENU, VisualOperationEnum.COLORDEFAULT_ALL);
			DoVisualOP(VisualOpData.CreateParametless(VisualOperationEnum.COLORDEFAULT_ALL));
		}

		/// <summary>
		/// Runs the operation directly, while DoVisualOperationWithIsolationModify sends it through
		/// the isolation logic.
		/// </summary>
		private void DoVisualOP(VisualOpData op)
		{
			AppearanceProfilerController.DoVisualOperationS(op);
		}

		private void DoVisualOperationWithIsolationModify(VisualOpData op)
		{
			AppearanceProfilerController.DoVisualOperationsWithIsolationLogic(op);
		}
	}
}
