/*
 * Keeps an editable, ordered list of visual-operation rules in step with the scene's visual state,
 * and applies or saves that list. Each rule is a presenter held in visualOperationsPresenters,
 * which the viewer's list builder shows directly. Toolbar, dropdown and drag handlers change the
 * list and switch the controller to edit mode. Apply, Reapply and Clear All flatten the presenters
 * into operations and hand them to HelperV5, switching back to view mode. Tree-model change events
 * rebuild the list from the scene. List rebuilds and scrolling are deferred to Update, which runs
 * only while the panel is visible.
 */
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;

using UnityEngine;
using UnityEngine.UI;

using vim;
using amazon;
using aux;
using ralveto;
using ralveto.db;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using ui6;
using ui5;
using ui;
using SSet;
using ViewerData.GUI_5.Common.DragNDrop;
using Object = UnityEngine.Object;

using SmartSelection = SceneBuilder.SmartSelection;
using VisualOperationEnum = SceneBuilder.VisualOperationEnum;
using ConditionType = AppProfiler.ConditionType;

public class AppearanceProfilerController : MonoBehaviour
{        
    /// <summary>
    /// Results of the search-set warning popup; OK takes no further action, and the other two
    /// values route to Find Objects or to picking a replacement set.
    /// </summary>
    public enum PopupResult { OK, OpenInFindObjects, SelectAnotherSet }

    /// <summary>
    /// Raised after presenters are added, removed or reordered by some of the paths below, so
    /// listeners can react to a changed rule list.
    /// </summary>
    public event Action OnOperationsListChanged;

    private const bool isPruneDefault = false;
    private const bool isElementsOnlyDefault = true;

    /// <summary>
    /// Every per-frame step and every list rebuild is skipped while the viewer is hidden, so
    /// hidden-panel changes only set flags that take effect once it is shown.
    /// </summary>
    private bool isActive => viewer.IsVisible;

    /// <summary>
    /// Presenter to bring into view on a later frame; Update uses it only on a frame when no list
    /// rebuild is pending.
    /// </summary>
    private AppProfiler.IVisualOperation scrollTo = null;    
    /// <summary>
    /// Set by any change to the list or the filter; Update clears it and rebuilds once, so several
    /// changes in one frame cost one rebuild.
    /// </summary>
    private bool needRebuildList;

    /// <summary>
    /// The single source of truth for the rules; its order is the order in which operations are
    /// applied. The list builder, drag handler and count observer all hold this same instance, so
    /// it must be changed in place and never replaced.
    /// </summary>
    private List<AppProfiler.IVisualOperation> visualOperationsPresenters = new List<AppProfiler.IVisualOperation>();

    /// <summary>
    /// Reused for every opening of the save dropdown; it is cleared and refilled each time.
    /// </summary>
    private List<AppProfiler.DropdownOptions> saveAppearanceSetOptions = new ();

    private WidthChangeObserver scrollContentWidthObserver;
    public static AppearanceProfilerController Instance => Singleton<AppearanceProfilerController>.Instance;

    // Set to which in AppearanceProfilerController will be applied all operations
    // Set also can't be removed by RemoveAllOperations method
    private AppearSet setToUpdate;

    private MoreThanZeroVOpsObserver moreThanZeroVOpsObs;

    /// <summary>
    /// Created on first access of GestureHandler, together with its toggleable wrapper.
    /// </summary>
    private DragNDropGestureHandler<AppProfiler.IVisualOperation> gestureHandler;
    private ToggleableGestureHandler toggleableGestureHandler;
    /// <summary>
    /// Lazily builds the drag-and-drop handler the first time it is asked for; SetVisible relies on
    /// this getter to make sure the handler exists before toggling it.
    /// </summary>
    public IAdvancedGestureHandler GestureHandler
    {
        get
        {
            if (toggleableGestureHandler == null)
                toggleableGestureHandler = InitGestureHandler();
            return toggleableGestureHandler;
        }
    }

    private AppearanceProfilerViewer viewer => AppearanceProfilerViewer.Instance;
    private AppearanceProfilerFilterData filterData => LSingleton<AppearanceProfilerFilterData>.Instance;

    private Properties.InputWindow.Connector inputWindowConnector = new Properties.InputWindow.Connector("AppearanceProfiler");

    private static SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;

    private State _currentState;
    /// <summary>
    /// Setting the state also sets button visibility: Cancel and Apply show only in EDIT, Reapply
    /// only in VIEW. Assigning the same value again still re-applies the visibility.
    /// </summary>
    private State currentState
    {
        get => _currentState;
        set
        {
            _currentState = value;
            viewer.ButtonCancel.gameObject.SetActive(value == State.EDIT);
            viewer.ButtonApply.gameObject.SetActive(value == State.EDIT);
            viewer.ButtonReapply.gameObject.SetActive(value == State.VIEW);                    
        }
    }

    private enum State
    {
        VIEW,
        EDIT,
    }

    private AppProfiler.FilterEnum filterValue;
    /// <summary>
    /// Presenter whose visual action the user is changing; set when a row's change-operation button
    /// is clicked and read when a choice is made from the action dropdown or a picker.
    /// </summary>
    private AppProfiler.IVisualOperation targetForChangeVisualOperation = null;

    public event Action<Condition> OnTestSelection;

    public event Action RefreshAppearanceSetToUpdateRequested;

    public event Action<MarkerSearchSet> OnOpenSearchSetInFindObjectsRequest;

    #region MonoBehaviour
    /// <summary>
    /// Wires viewer and scene events, links the list builder to the shared presenter list, then
    /// sets VIEW so that the button visibility is set through the currentState setter. The count
    /// observer's handler enables Reapply and Clear All when any rule exists; Save also needs
    /// change operations to be allowed in the loaded project.
    /// </summary>
    private void Awake()
    {
        SceneBuilder.OnChangedVisualState += TreeModel_ChangeVisualStateHandler;
        SceneLoader.Instance.SceneClosed += SceneLoader_CloseSceneHandler;
        viewer.PhasesDropdownBtn.onClick.AddListener(PhaseDropdown_ClickHandler);

        // The builder wraps the presenter list itself, not a copy, so later edits appear after
        // SetDirty.
        viewer.listBuilder.LinkList(new ElementsHolderCustom<AppProfiler.IVisualOperation>(visualOperationsPresenters));
        viewer.listBuilder.IsActive = true;

        viewer.FilterGroup.OnChangeState += HandleChangeFilterType;
        viewer.ButtonCancel.onClick.AddListener(btnCancel_ClickHandler);        
        viewer.ButtonApply.onClick.AddListener(ButtonApply_ClickHandler);
        viewer.ButtonReapply.onClick.AddListener(ButtonReapply_ClickHandler);
        
        viewer.buttonAddRule.BeforeOpening += AddRuleButton_ClickHandler;
        viewer.ButtonClearAll.onClick.AddListener(btnClearAll_ClickHandler);

        scrollContentWidthObserver = new WidthChangeObserver(viewer.ScrollRect.content);
        scrollContentWidthObserver.OnChanged += WidthObserver_OnChanged;

        currentState = State.VIEW;

        InitToolbar();

        moreThanZeroVOpsObs = new MoreThanZeroVOpsObserver(visualOperationsPresenters);
        moreThanZeroVOpsObs.SetHandlerAndCall((bool value) =>
        {
            viewer.ButtonReapply.interactable = value;
            viewer.ButtonClearAll.interactable = value;
            viewer.ButtonSaveAppearanceSet.interactable = value && !LoadedProject.AllChangeOperationsDisabled();
        });

        RebuildVisualOperationsDropdown();
        // Language changes rebuild the action dropdown so its labels are localized again.
        Singleton<SettingsService>.Instance.CurrentSettings.CurrentLanguage.OnChanged += (lang) => OnLanguageChangeHandler();
    }

    /// <summary>
    /// Moves a dragged row next to its drop target. The item is removed first, so the target's
    /// index is read from the list without it. Example: [A, B, C], dragging A below C: after
    /// removal [B, C], C is at 1, plus one gives 2, and the result is [B, C, A]. A target missing
    /// from the list gives -1, which the clamp raises to 0.
    /// </summary>
    private void GestureHandler_OnMoveItemByDragRequested(AppProfiler.IVisualOperation item, AppProfiler.IVisualOperation target, bool isPreferBelowTarget)
    {
        this.visualOperationsPresenters.Remove(item);

        var indexOfNotNeedDropItem = visualOperationsPresenters.IndexOf(target);
        if (isPreferBelowTarget)
            indexOfNotNeedDropItem++;
        if (indexOfNotNeedDropItem < 0)
            indexOfNotNeedDropItem = 0;
        else if (indexOfNotNeedDropItem > visualOperationsPresenters.Count)
            indexOfNotNeedDropItem = visualOperationsPresenters.Count;
        this.visualOperationsPresenters.Insert(indexOfNotNeedDropItem, item);

        // Reordering counts as an edit: the list is rebuilt next frame, the view returns to the
        // target, and the controller enters edit mode.
        this.scrollTo = target;
        this.needRebuildList = true;
        OnOperationsListChanged?.Invoke();

        EnableEditMode();
    }

    private void OnLanguageChangeHandler()
    {
        RebuildVisualOperationsDropdown();
    }

    /// <summary>
    /// Runs only while the panel is visible. A pending rebuild takes the whole frame; scrolling
    /// waits for the next frame with no rebuild pending, so a newly spawned row is scrolled to
    /// after the list has been rebuilt.
    /// </summary>
    private void Update()
    {
        if (!isActive)
            return;

        moreThanZeroVOpsObs.Update();
        scrollContentWidthObserver.Tick();

        if (needRebuildList)
        {
            needRebuildList = false;
            RebuildOperationList();
        }
        else if (scrollTo != null)
        {
            ScrollToElement(scrollTo);
            scrollTo = null;
        }
    }

    /// <summary>
    /// Stores the set offered by the "update selected set" save option; a null value removes that
    /// option the next time the dropdown opens.
    /// </summary>
    public void SetAppearanceSetAsSetToUpdate(AppearSet presenter)
    {
        this.setToUpdate = presenter;
    }

    /// <summary>
    /// Attribute changes are passed on only in view mode; while the list is being edited they are
    /// not passed to AppearanceHelper.
    /// </summary>
    public static void OnUserAttribsChanged(List<UserAttrib> userAttribs)
    {
        if (Instance.currentState == State.VIEW)
            AppearanceHelper.UserAttribChangedHandler(userAttribs).HandleExceptions();
    }

    /// <summary>
    /// Static entry points that forward to the singleton instance.
    /// </summary>
    public static void DoVisualOperationS(SceneBuilder.VisualOpData op)
    {
        Instance.DoVisualOperation(op);
    }

    public static void DoVisualOperationsWithIsolationLogic(SceneBuilder.VisualOpData op)
    {
        Instance.DoVisualOperationWithIsolateDialog(op);
    }
    #endregion

    #region Toolbar
    /// <summary>
    /// The save dropdown is rebuilt just before each opening so that its options reflect the
    /// current set to update.
    /// </summary>
    private void InitToolbar()
    {
        viewer.ButtonSaveAppearanceSet.BeforeOpening += RefreshDropdownSaveSet;
    }

    /// <summary>
    /// The refresh request is raised first, so any handler that calls SetAppearanceSetAsSetToUpdate
    /// is reflected in the options built below. The third option appears only when a set to update
    /// exists, and its label carries that set's name.
    /// </summary>
    private void RefreshDropdownSaveSet()
    {
        RefreshAppearanceSetToUpdateRequested?.Invoke();

        saveAppearanceSetOptions.Clear();
        saveAppearanceSetOptions.Add(new AppProfiler.DropdownOptions(UserText.AP_SaveAsNewAppearnceSet, action: OnSaveAsNewAppearanceSetClicked));
        saveAppearanceSetOptions.Add(new AppProfiler.DropdownOptions(UserText.AP_UpdateExistingAppearanceSet, action: OnUpdateExistingAppearanceSet));
        if (setToUpdate != null)
        {
            saveAppearanceSetOptions.Add(new AppProfiler.DropdownOptions(string.Format(UserText.AP_UpdateSelectedAppearanceSet, setToUpdate.Name), action: OnUpdateSelectedAppearanceSet));
        }

        viewer.DropdownSaveAppearanceSet.SetOptions(saveAppearanceSetOptions);
    }

    /// <summary>
    /// Asks for a name and a shared flag, then creates a new set with Everyone or Personal sharing
    /// and fills it with the current rules. The shared checkbox is offered only for non-local
    /// projects where managing templates is enabled; otherwise the popup shows why shared sets
    /// can't be made.
    /// </summary>
    private void OnSaveAsNewAppearanceSetClicked()
    {
        Action<string, bool> onInputed = (name, shared) =>
        {
            var newSet = new AppearSet(name);
            newSet.share = shared ? AppearSet.ShareEnum.Everyone : AppearSet.ShareEnum.Personal;
            AddCurrentOperationsToAppSet(newSet, (set) => AddAppeanceSetAndRefreshOrderMap(new List<AppearSet> { set }));
        };
        if (!LoadedProject.Instance.IsLocal && RuntimeProperties.Instance.IsManageAppearanceTemplatesEnabled.Value)
        {
            Singleton<InputPopupWithCheckbox>.Instance.OpenWithCheckbox(UserText.AP_NewAppearanceTemplate, UserText.AP_EnterNewATName, UserText.AP_CreateSharedATCheckboxCaption, false, onInputed);
        }
        else
        {
            Singleton<InputPopupWithCheckbox>.Instance.OpenWithInfo(UserText.AP_NewAppearanceTemplate, UserText.AP_EnterNewATName, UserText.AP_CantCreateSharedATCaption, onInputed);
        }
    }

    /// <summary>
    /// Adds the sets, then gives each new set an order position after all existing ones. Sets
    /// already in the order map are removed from the passed list, which changes the caller's list.
    /// Example: map {g1:0, g2:4} and one new set: max is 4, raised to 5, so the new set gets 5.
    /// With an empty map the first new set gets 0.
    /// </summary>
    private void AddAppeanceSetAndRefreshOrderMap(List<AppearSet> sets)
    {
        var result = Marker.api.AppearSets.Add(sets);
        if (result.IsOk)
        {
            var orderMap = Marker.api.AppearSets.GetOrderMap();
            int maxValueInOrderMap = 0;
            foreach (var pair in orderMap)
            {
                sets.RemoveAll((s) => s.GUID == pair.Key);
                maxValueInOrderMap = Mathf.Max(pair.Value, maxValueInOrderMap);
            }

            // if orderMap not empty increment maxValueInOrderMap, because we need new position
            // if orderMap empty use default 0
            if (orderMap.Count > 0)
                maxValueInOrderMap++;
            for (int i = 0; i < sets.Count; i++)
            {
                orderMap.Add(sets[i].GUID, maxValueInOrderMap + i);
            }
            Marker.api.AppearSets.Reorder();
        }
        else
        {
            Debug.LogError($"Can't add new appearSets. Reason: {result}");
        }
    }

    /// <summary>
    /// Lets the user pick one existing set; only the first picked set is overwritten with the
    /// current rules, and it is saved through Change.
    /// </summary>
    private void OnUpdateExistingAppearanceSet()
    {
        Action<AppearanceSetPicker.SelectionResult> onSelect = result =>
        {
            if (result.IsOk)
                AddCurrentOperationsToAppSet(result.Sets[0], (set) => Marker.api.AppearSets.Change(new List<AppearSet> { set }));
        };
        AppearanceSetPicker.Instance.Open(false, onSelect, false);
    }
    private void OnUpdateSelectedAppearanceSet()
    {
        if (setToUpdate != null)
        {
            AddCurrentOperationsToAppSet(setToUpdate, (set) => Marker.api.AppearSets.Change(new List<AppearSet> { set }));
        }
    }
    /// <summary>
    /// Turns the presenters into operations for saving, skipping those flagged
    /// NeedRemoveBeforeApply. A linked selection is rebuilt with SafeCreate from the same selection
    /// and the operation's visual data. The set is filled and the success callback runs only when
    /// preparation succeeds; on failure nothing is saved and nothing is reported here.
    /// </summary>
    private async void AddCurrentOperationsToAppSet(AppearSet appSet, Action<AppearSet> onSuccessCallback)
    {
        List<SceneBuilder.VisualOperation> operations = new();
        foreach (var presenter in visualOperationsPresenters)
        {
            if (presenter.NeedRemoveBeforeApply)
                continue;

            var op = presenter.GetOperation();

            if (op.Selection.IsLink)
            {
                var selection = op.Selection;
                if (selection != null)
                    op = SceneBuilder.VisualOperation.SafeCreate(selection, SceneBuilder.VisualOpData.CreateFromOP(op));
            }
            operations.Add(op);
        }

        var cts = new System.Threading.CancellationTokenSource();
        var result = await SceneBuilder.Instance.VisualOperationsPrepareForSaveToAppearSet(operations, cts.Token);
        if (result.resInfo.IsOk)
        {
            appSet.refs = result.refs;
            appSet.visual_operations = result.visual_operations;
            onSuccessCallback?.Invoke(appSet);
        }
    }

    #endregion

    #region GestureHandlers
    /// <summary>
    /// The drag handler reorders the same presenter list the viewer shows; the toggleable wrapper
    /// lets SetVisible switch gestures on and off with the panel.
    /// </summary>
    private ToggleableGestureHandler InitGestureHandler()
    {
        var dragNDropCtx = new DragNDropGestureHandler.Context()
        {
            dragPhantom = viewer.dragPhantom,
            dropPhantom = viewer.dropPhantom,
            mainScroll = viewer.listBuilder.scrollView
        };
        gestureHandler = new DragNDropGestureHandler<AppProfiler.IVisualOperation>(this.visualOperationsPresenters, dragNDropCtx);
        gestureHandler.OnMoveItemByDragRequested += GestureHandler_OnMoveItemByDragRequested;

        var result = new ToggleableGestureHandler(gestureHandler);

        return result;
    }
    #endregion

    #region HandlersFromActiveState

    // global change condition
    private void TreeModel_ChangeVisualStateHandler(SceneBuilder.ChangedVisualState states)
    {
        if (treeModel != null)
        {
            if (!isActive)
                return;

            if (states.Hidden || states.Color || states.Transparency || states.Require)
                RefreshVisualOpListAndEnableViewMode();
        }
    }

    /// <summary>
    /// Main method for refreshing appearance controller.
    /// Unlike RefreshOperationListFromTreeModel, this method also switches the controller to view mode.
    /// </summary>
    private void RefreshVisualOpListAndEnableViewMode()
    {
        var vops = treeModel.GetVisualOperations();
        VibOperationToAPOperations(vops);

        EnableViewMode();
    }
    
    /// <summary>
    /// Closing the scene clears every presenter, releasing each one.
    /// </summary>
    private void SceneLoader_CloseSceneHandler()
    {
        RemoveAllOperations();
    }

    #endregion

    /// <summary>
    /// Showing the panel pulls the current operations from the scene and shows the phases bar only
    /// when phases exist. Hiding it only turns off gestures; the list stays as it is.
    /// </summary>
    public void SetVisible(bool value)
    {
        if (value)
        {
            this.needRebuildList = true;
            RefreshVisualOpListAndEnableViewMode();

            viewer.PhasesBar.SetActive(AppProfiler.PhaseLoader.HasPhases);
        }
        // the handler is made on first use (a panel is closed as it is set up, before its handlers are asked for)
        ((ToggleableGestureHandler)GestureHandler).IsActive = value;
    }
    
    /// <summary>
    /// Only a real change of filter schedules a rebuild, which updates each presenter's isFiltered
    /// flag.
    /// </summary>
    private void HandleChangeFilterType(AppProfiler.FilterEnum value)
    {
        if (filterValue != value)
        {
            filterValue = value;
            needRebuildList = true;
        }
    }
    
    // - TOOLBAR    
    private void btnCancel_ClickHandler()
    {
        OnCancelEdit();
        HotKeysInteract();
    }

    /// <summary>
    /// Drops unapplied edits by reloading the rules from the tree model, without touching the
    /// scene, and returns to view mode.
    /// </summary>
    private void OnCancelEdit()
    {
        RefreshOperationListFromTreeModel();
        EnableViewMode();
        HotKeysInteract();
    }
    
    /// <summary>
    /// Reapply sends the list as it stands; Apply goes through the isolate merge path, which may
    /// ask the user how to combine isolation rules.
    /// </summary>
    private async void ButtonReapply_ClickHandler()
    {
        await ApplyAllOperations_WithBlockerUI(preserveCurrentSelection: true);
        HotKeysInteract();
    }

    private async void ButtonApply_ClickHandler()
    {
        await ApplyAllOperations_WithBlockerUIAndIsolateDialog(preserveCurrentSelection: true);
        HotKeysInteract();
    }

    /// <summary>
    /// Clears the list and then applies the empty list, so the scene's visual operations are reset
    /// as well.
    /// </summary>
    private async void btnClearAll_ClickHandler()
    {
        RemoveAllOperations();
        await ApplyAllOperations_WithBlockerUI(preserveCurrentSelection: true);
        HotKeysInteract();
    }

    /// <summary>
    /// Property-condition rows wrap their text, so their height is recomputed for the new content
    /// width; if any height changed the list layout is marked dirty. Every presenter refreshes its
    /// own layout either way.
    /// </summary>
    private void WidthObserver_OnChanged()
    {
        bool isNeedToRebuilListHeight = false;

        var width = scrollContentWidthObserver.Value;

        foreach (var presenter in visualOperationsPresenters)
        {
            if (presenter is AppProfiler.PropertyConditionPresenter propCondition)
            {
                var height = propCondition.height;
                propCondition.RefreshHeightByWidth(width);
                if (!isNeedToRebuilListHeight && !Mathf.Approximately(propCondition.height, height))
                    isNeedToRebuilListHeight = true;
            }

            presenter.RefreshLayout();
        }

        if (isNeedToRebuilListHeight)
            viewer.listBuilder.SetDirty();
    }

    /// <summary>
    /// Lists phases freshly on each click, sizes the dropdown to the button's width and opens it
    /// under the button. Choosing a phase only updates the label.
    /// </summary>
    private void PhaseDropdown_ClickHandler()
    {
        var options = new List<AppProfiler.DropdownOptions>();
        var phaseList = AppProfiler.PhaseLoader.LoadPhases();
        foreach (var phase in phaseList)
        {
            // Copied into a local so each option's closure keeps its own phase.
            var curPhase = phase;
            options.Add(new AppProfiler.DropdownOptions(phase.Name, action: () => PhaseDropdown_SelectPhase(curPhase)));
        }
        var width = (viewer.PhasesDropdownBtn.transform as RectTransform).rect.width;
        viewer.PhasesDropdown.SetWidth(width);
        viewer.PhasesDropdown.SetOptions(options);
        viewer.PhasesDropdown.OpenByRectangleButton(viewer.PhasesDropdownBtn.transform as RectTransform);
    }

    private void PhaseDropdown_SelectPhase(AppProfiler.PhaseData data)
    {
        viewer.PhasesCurrentLabel.text = data.Name;
    }

    // - DropdownAddNewOperation
    private void RebuildDropdownAddNewOperation()
    {
        var options = new List<AppProfiler.DropdownOptions>()
        {
            new AppProfiler.DropdownOptions(UserText.AP_CurrentSelection, action: CurrentSelection_ClickHandler),
            new AppProfiler.DropdownOptions(UserText.AP_SearchSet, action: SearchSet_ClickHandler),
            new AppProfiler.DropdownOptions(UserText.AP_PropertyCondition, action: PropertyCondition_ClickHandler),
            new AppProfiler.DropdownOptions(UserText.AP_ApperanceTemplate, action: AppearanceTemplatesClickHandler),
        };
        viewer.DropdownAddNewOperation.SetOptions(options);
    }
    
    private void AddRuleButton_ClickHandler()
    {
        HotKeysInteract();
        RebuildDropdownAddNewOperation();
    }

    private void AppearanceTemplatesClickHandler()
    {
        HandlerCreateNewOperation(ConditionType.AppearanceTemplate);
    }

    private void CurrentSelection_ClickHandler()
    {
        HandlerCreateNewOperation(ConditionType.CustomSelection);
        Statistics.AddStat(StatActionType.AP_CreateRule_CurrentSelection);
    }

    private void SearchSet_ClickHandler()
    {
        HandlerCreateNewOperation(ConditionType.SearchSet);
        Statistics.AddStat(StatActionType.AP_CreateRule_SearchSet);
    }

    private void PropertyCondition_ClickHandler()
    {
        HandlerCreateNewOperation(ConditionType.PropertyCondition);
        Statistics.AddStat(StatActionType.AP_CreateRule_PropertyCondition);
    }

    /// <summary>
    /// Unknown condition types fall through to the current-selection rule, together with
    /// CustomSelection.
    /// </summary>
    private void HandlerCreateNewOperation(ConditionType type)
    {
        switch (type)
        {
            case ConditionType.CustomSelection:
            default:
                AddCurrentSelection(VisualOperationEnum.Selection);
                break;
            case ConditionType.SearchSet:
                AddSearchSetFromSearchSetPicker(null);
                break;
            case ConditionType.PropertyCondition:
                AddPropertyConditionOperation();
                break;
            case ConditionType.AppearanceTemplate:
                AddAppearanceTemplatesFromPicker();
                break;
        }
    }

    private void AddCurrentSelection(VisualOperationEnum op /* this argument is not used anywhere */)
    {
        // A rule from the current selection needs at least one selected item; otherwise only an
        // information popup is shown.
        if (treeModel.CountSelected == 0)
        {
            SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(UserText.AP_NoSelectedItems);
            return;
        }

        // NONE gives a rule with no visual action yet; the user picks one from the row afterwards.
        var data =  SceneBuilder.VisualOperation.SafeCreate(treeModel.GetCurrentSelection(), SceneBuilder.VisualOpData.NONE);

        TrySpawn(data);
        EnableEditMode();
    }

    /// <summary>
    /// Loading the operations of the picked sets is queued as a scene operation, so it runs with a
    /// cancellation token after other queued work.
    /// </summary>
    private void AddAppearanceTemplatesFromPicker()
    {
        Action<AppearanceSetPicker.SelectionResult> onSelected = result =>
        {
            if (result.IsOk)
                SceneOperationsQueue.Instance.EnqueueThreadingOperation("Add appear sets", (token) => LoadAppearSetsVopsAndAddIt(token, result.Sets));
        };

        AppearanceSetPicker.Instance.Open(true, onSelected, true);
    }

    /// <summary>
    /// Loads the operations of each set in turn. If any set fails to load, or cancellation is
    /// requested after a set, the method returns before anything is added, so sets are added all
    /// together or not at all. Selection operations are dropped before the others are spawned.
    /// </summary>
    private async Task LoadAppearSetsVopsAndAddIt(System.Threading.CancellationToken cancelToken, List<AppearSet> sets)
    {
        if (SceneBuilder.Instance == null)
        {
            Debug.LogError($"Can't get instance of scene builder");
            return;
        }
        var vops = new List<SceneBuilder.VisualOperation>();
        foreach (var set in sets)
        {
            var getOps = await SceneBuilder.Instance.GetVisualOpsFromAppearSet(cancelToken, set);
            if (getOps.resInfo.IsOk)
            {
                vops.AddRange(getOps.visual_operations);
            }
            else
            {
                Debug.LogError($"Can't load visual operations of {set.Name} set");
                return;
            }
            if (cancelToken.IsCancellationRequested)
                return;
        }

        foreach (var vop in vops)
        {
            if (vop.Op != VisualOperationEnum.Selection)
                TrySpawn(vop);
        }

        EnableEditMode();
    }

    /// <summary>
    /// Opens the search-set picker and adds one rule per picked set, each a Selected-mode selection
    /// holding a single set condition. Given vopData, the new rules keep that visual action;
    /// otherwise they have none. insertIn of -1 appends. The callback runs before spawning, so a
    /// replaced row is removed first and the new rows take its slot. Example: old row at 2, picked
    /// [X, Y]: old row removed, X inserted at 2, then Y at 2, giving Y before X.
    /// </summary>
    private void AddSearchSetFromSearchSetPicker(SceneBuilder.VisualOpData? vopData, System.Action onSearchSetCreated = null, int insertIn = -1)
    {
        bool addSearchSetToEndOfList = insertIn == -1;
        SearchSetPicker.Instance.Open(true, addSearchSetToEndOfList, data =>
        {
            onSearchSetCreated?.Invoke();
            foreach (var set in data.Sets)
            {
                SetRef setRef = Marker.api.SearchSets.GetSetRef(set);

                SceneBuilder.VisualOperation op;

                var condition = new SceneBuilder.SmartSelection(SmartSelectionCondition.ModeEnum.Selected, new List<Condition>() { new SetCondition(setRef, null) });
                if (vopData != null)
                    op = SceneBuilder.VisualOperation.SafeCreate(condition, vopData.Value);
                else
                    op = SceneBuilder.VisualOperation.CreateNone(condition);

                var linkFoundStatus = SearchSetStatusToLinkStatus(set.Status);
                TrySpawnSearchSetPresenter(op, setRef, linkFoundStatus, insertIn, true);
            }
            EnableEditMode();
        });
    }
    /// <summary>
    /// A direct cast, so both enums must keep the same numeric value for each status.
    /// </summary>
    private LinkFoundStatusEnum SearchSetStatusToLinkStatus(MarkerSearchSet.SearchSetStatus status)
    {
        return (LinkFoundStatusEnum)status;
    }

    /// <summary>
    /// Starts a property rule with an empty property condition, default flags, pruning off and
    /// elements-only on, and enters edit mode.
    /// </summary>
    private void AddPropertyConditionOperation()
    {
        var propCondValue = new PropertyCondition(0, null, null, null, PropertyCondition.TestEnum.prop);
        var cachedMode = SmartSelectionCondition.ModeEnum.Selected;
        var newVop = SceneBuilder.VisualOperation.SafeCreate(new SmartSelection(cachedMode, new List<Condition>() { propCondValue }), SceneBuilder.VisualOpData.NONE);

        SpawnPropertyConditionPresenter(newVop, new PropertyConditionData(), HelperV5.GetDefaultPropertyConditionFlags(), false, true);

        EnableEditMode();
    }

    /// <summary>
    /// Builds the per-row settings menu: test, duplicate, and three conversion options grouped
    /// under groupID 1. For property-condition rows the flag component is shown, its toggle events
    /// are bound to this row, and it is preloaded with the row's flags, prune and elements-only
    /// values; for other rows it is hidden.
    /// </summary>
    private void BuildSettingsDropdown(AppProfiler.IVisualOperation presenter)
    {
        var options = new List<AppProfiler.DropdownOptions>()
        {
            new AppProfiler.DropdownOptions(UserText.AP_TestSelection, action: () => Settings_TestSelection_ClickHandler(presenter)),
            new AppProfiler.DropdownOptions(UserText.Duplicate, action: () => Settings_Duplicate_ClickHandler(presenter)),
            new AppProfiler.DropdownOptions(UserText.AP_ToPropertyCondition, action: () => Settings_ToPropertyCondition_ClickHandler(presenter), groupID: 1),
            new AppProfiler.DropdownOptions(UserText.AP_ToCurrentSelection, action: () => Settings_ToCurrentSelection_ClickHandler(presenter), groupID: 1),
            new AppProfiler.DropdownOptions(UserText.AP_ToSearchSet, action: () => Settings_ToSearchSet_ClickHandler(presenter), groupID: 1),
        };

        if (presenter is AppProfiler.PropertyConditionPresenter propCondition)
        {
            viewer.DropdownOptionsPropCondFlagComponent.SetIsActive(true);
            viewer.DropdownOptionsPropCondFlagComponent.OnToggleFlag += (flag) => Settings_OnToggleFlag_Handler(presenter, flag);
            viewer.DropdownOptionsPropCondFlagComponent.OnToggleIsPrune += () => Settings_OnToggleIsPrune_Handler(propCondition);
            viewer.DropdownOptionsPropCondFlagComponent.OnToggleElementsOnly += () => Settings_OnToggleElementsOnly_Handler(propCondition);

            viewer.DropdownOptionsPropCondFlagComponent.RefreshFlags(propCondition.Flags);
            viewer.DropdownOptionsPropCondFlagComponent.SetIsPrune(propCondition.IsPrune);
            viewer.DropdownOptionsPropCondFlagComponent.SetElementsOnly(propCondition.ElementsOnly);
        }
        else
        {
            viewer.DropdownOptionsPropCondFlagComponent.SetIsActive(false);
        }
        viewer.DropdownOptions.SetOptions(options);
    }

    /// <summary>
    /// Prune and elements-only toggles flip the row's value, refresh the checkbox and count as
    /// edits.
    /// </summary>
    private void Settings_OnToggleIsPrune_Handler(AppProfiler.PropertyConditionPresenter propCondition)
    {        
        propCondition.IsPrune = !propCondition.IsPrune;
        viewer.DropdownOptionsPropCondFlagComponent.SetIsPrune(propCondition.IsPrune);
        EnableEditMode();
    }

    private void Settings_OnToggleElementsOnly_Handler(AppProfiler.PropertyConditionPresenter propCondition)
    {
        propCondition.ElementsOnly = !propCondition.ElementsOnly;
        viewer.DropdownOptionsPropCondFlagComponent.SetElementsOnly(propCondition.ElementsOnly);
        EnableEditMode();
    }

    /// <summary>
    /// XOR toggles exactly one flag bit. Example: flags A|B, toggling B leaves A; toggling C gives
    /// A|B|C.
    /// </summary>
    private void Settings_OnToggleFlag_Handler(AppProfiler.IVisualOperation presenter, PropertyCondition.FlagsEnum flag)
    {
        var propCondition = presenter as AppProfiler.PropertyConditionPresenter;
        if (propCondition != null)
        {
            var flags = propCondition.Flags;
            flags ^= flag;

            propCondition.SetFlags(flags);
            viewer.DropdownOptionsPropCondFlagComponent.RefreshFlags(flags);
        }
    }
    
    /// <summary>
    /// Search-set rows go through the broken-set check first. A selection holding one null item is
    /// tested as an empty Selected-mode selection; any other selection is tested as it is.
    /// </summary>
    private void Settings_TestSelection_ClickHandler(AppProfiler.IVisualOperation presenter)
    {
        var selection = presenter.GetOperation().Selection;
        if (presenter is AppProfiler.SearchSetPresenter searchSetPresenter)
        {
            SearchSetTestSelection(searchSetPresenter);
        }
        else if (selection.Items.Count == 1 && selection.Items[0] == null)
        {
            CallTestSelection(new SceneBuilder.SmartSelection(SmartSelectionCondition.ModeEnum.Selected, new List<Condition>()));
        }
        else
        {
            CallTestSelection(selection);
        }
    }

    /// <summary>
    /// Wraps the selection's mode and items in a single condition and raises OnTestSelection with
    /// it.
    /// </summary>
    private void CallTestSelection(SmartSelection selection)
    {
        var newCondition = new SmartSelectionCondition(selection.Mode, selection.Items);
        OnTestSelection((Condition)newCondition);
    }

    /// <summary>
    /// Inserts a copy right after the original. Property data is cloned so the two rows don't share
    /// condition data. Rows of other condition types are not copied, but the controller still
    /// enters edit mode.
    /// </summary>
    private void Settings_Duplicate_ClickHandler(AppProfiler.IVisualOperation presenter)
    {
        var position = visualOperationsPresenters.IndexOf(presenter);
        if (position == -1)
        {
            Debug.LogError("Can't find data");
            return;
        }

        var operation = presenter.GetOperation();

        switch (presenter.ConditionType)
        {
            case ConditionType.CustomSelection:
                SpawnCustomSelectionPresenter(operation, position + 1);
                break;
            case ConditionType.PropertyCondition:
                var propPresenter = presenter as AppProfiler.PropertyConditionPresenter;
                var propData = propPresenter.PropConditionData.Clone();
                SpawnPropertyConditionPresenter(operation, propData, propPresenter.Flags, propPresenter.IsPrune, propPresenter.ElementsOnly, position + 1);
                break;
            case ConditionType.SearchSet:
                var searchPresenter = presenter as AppProfiler.SearchSetPresenter;
                TrySpawnSearchSetPresenter(operation, searchPresenter.setRef, searchPresenter.LinkFoundStatus, position + 1);
                break;
        }
        EnableEditMode();
    }

    /// <summary>
    /// The new row is inserted at the old row's index, pushing the old one down by one; removing
    /// the old row then leaves the new row in its slot. The visual operation is kept, but the
    /// property data starts empty.
    /// </summary>
    private void Settings_ToPropertyCondition_ClickHandler(AppProfiler.IVisualOperation presenter)
    {
        var indexOfNotNeedDestroyPresenter = visualOperationsPresenters.IndexOf(presenter);
        var operation = presenter.GetOperation();

        SpawnPropertyConditionPresenter(operation, new PropertyConditionData(), HelperV5.GetDefaultPropertyConditionFlags(), false, true, indexOfNotNeedDestroyPresenter);
        RemovePresenter(presenter);
        EnableEditMode();
    }
    /// <summary>
    /// Keeps the row's visual action but swaps its selection for the current scene selection;
    /// TrySpawn then picks the presenter type for that selection. Needs a non-empty selection.
    /// </summary>
    private void Settings_ToCurrentSelection_ClickHandler(AppProfiler.IVisualOperation presenter)
    {
        if (treeModel.CountSelected == 0)
        {
            SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(UserText.AP_NoSelectedItems);
            return;
        }

        var indexOfNotNeedDestroyPresenter = visualOperationsPresenters.IndexOf(presenter);
        var operation = presenter.GetOperation();
        var selection = treeModel.GetCurrentSelection();

        var newOperation = operation.CopyWithOtherSelection(selection);
        TrySpawn(newOperation, indexOfNotNeedDestroyPresenter);
        RemovePresenter(presenter);
        EnableEditMode();
    }
    /// <summary>
    /// The old row is removed inside the picker callback, just before the new rows are inserted at
    /// its index, so it stays in the list until the picker reports the chosen sets.
    /// </summary>
    private void Settings_ToSearchSet_ClickHandler(AppProfiler.IVisualOperation presenter)
    {
        var indexOfNotNeedDestroyPresenter = visualOperationsPresenters.IndexOf(presenter);
        var operation = presenter.GetOperation();

        System.Action onSearchSetCreated = () => { RemovePresenter(presenter); };
        AddSearchSetFromSearchSetPicker(SceneBuilder.VisualOpData.CreateFromOP(operation), onSearchSetCreated, indexOfNotNeedDestroyPresenter);
    }
    
    // - DropdownActionType
    private void RebuildVisualOperationsDropdown()
    {
        var options = new List<AppProfiler.DropdownOptions>(this.name.Length);
        filterData.BuildVisualOptionsList(options, VisualOperationDropdown_OnSelect, 0, false);
        viewer.DropdownActionType.SetOptions(options);
    }

    /// <summary>
    /// Applies a chosen action to the row set by StartChangingVisualOperation. Color and
    /// transparency open a second picker, which later calls FillTargetOperation;
    /// isolate-in-transparency uses its default data; other actions need no parameters. Nothing
    /// happens if no row was chosen.
    /// </summary>
    private void VisualOperationDropdown_OnSelect(VisualOperationEnum type)
    {
        if (targetForChangeVisualOperation != null)                   
        {
            if (type == VisualOperationEnum.Color)                        
                CallColorPicker();
            else if (type == VisualOperationEnum.Transparency)                
                CallTransparencyMenu();            
            else if (type == VisualOperationEnum.IsolateInTransparency)
                FillTargetOperation(SceneBuilder.VisualOpData.DefaultIsolateInTransparency());
            else
                FillTargetOperation(SceneBuilder.VisualOpData.CreateParametless(type));                        
        }
    }

    /// <summary>
    /// If the row already has a Color action, the picker opens on that color; otherwise on the last
    /// used color. Resetting stores a ResetColor action, and picking stores the chosen color.
    /// </summary>
    private void CallColorPicker()
    {
        Action onColorPicked = () =>
        {
        };

        Action onColorReseted = () =>
        {
            FillTargetOperation(SceneBuilder.VisualOpData.CreateParametless(VisualOperationEnum.ResetColor));
        };

        Action<Color32> onSelect = (color) =>
        {
            FillTargetOperation(SceneBuilder.VisualOpData.CreateColor(color));
        };

        Color32? currentColor = null;
        if (targetForChangeVisualOperation != null && targetForChangeVisualOperation.visualOperation == VisualOperationEnum.Color)
        {
            var operation = targetForChangeVisualOperation.GetOperation();
            currentColor = operation.Color;
        }

        if (currentColor.HasValue)
            ColorPickerScreen.Instance.Open(currentColor.Value, onColorPicked, onColorReseted, onSelect);
        else
            ColorPickerScreen.Instance.OpenWithLastUsedColor(onColorPicked, onColorReseted, onSelect);
    }

    /// <summary>
    /// The transparency menu opens at the action dropdown's last clicked element, or at the mouse
    /// when there is none.
    /// </summary>
    private void CallTransparencyMenu()
    {
        var dropdown = viewer.DropdownTransparencyPicker;
        var options = Scene3DHelper.CreateDropdownLocalizedOptions(HandleTransparencyPicked, HandleResetTransparencyPicked);       
        dropdown.SetOptions(options);

        var lastRt = viewer.DropdownActionType.LastClickedElement;

        if (lastRt != null)
            dropdown.OpenByRectWithoutOffsets(lastRt.transform as RectTransform);
        else
            dropdown.OpenByMouse();        
    }

    private void HandleResetTransparencyPicked()
    {
        FillTargetOperation(SceneBuilder.VisualOpData.CreateParametless(VisualOperationEnum.TransparencyReset));
    }

    private void HandleTransparencyPicked(TransparencyV5.Level level)
    {
        FillTargetOperation(SceneBuilder.VisualOpData.CreateTransparency(level));
    }

    /// <summary>
    /// Stores the new action on the target row, marks the list dirty and enters edit mode. If the
    /// current filter would hide the edited row, the filter is reset to All so the row stays in
    /// view.
    /// </summary>
    private void FillTargetOperation(SceneBuilder.VisualOpData opData)
    {
        targetForChangeVisualOperation.SetOperation(opData);                        
        viewer.listBuilder.SetDirty();        
        EnableEditMode();

        if (filterData.IsFiltered(opData.op, filterValue))
            viewer.FilterGroup.SetValue(AppProfiler.FilterEnum.All); 
    }

    private void StartChangingVisualOperation(AppProfiler.IVisualOperation element)
    {
        this.targetForChangeVisualOperation = element;        
    }

    // - items control
    private void RemoveAllOperations()
    {
        for (var i = visualOperationsPresenters.Count - 1; i >= 0; i--)
            RemovePresenter(visualOperationsPresenters[i]);
    }
    
    /// <summary>
    /// Updates each presenter's isFiltered flag for the current filter; rows are flagged, not
    /// removed, so the list's order and contents stay as they are.
    /// </summary>
    private void RebuildOperationList()
    {
        if (!isActive)
            return;

        for (var i = 0; i < visualOperationsPresenters.Count; i++)        
            visualOperationsPresenters[i].isFiltered = !EqualOperationToFilter(visualOperationsPresenters[i].visualOperation);        

        viewer.listBuilder.SetDirty();
    }

    // - spawn methods
    private AppProfiler.CustomSelectionPresenter SpawnCustomSelectionPresenter(SceneBuilder.VisualOperation data, int insertIn = -1)
    {
        var operation = new AppProfiler.CustomSelectionPresenter(
            data,
            viewer.OperationBodyPrefab,
            viewer.DropdownOptions,
            viewer.DropdownActionType);
        operation.OnClickRemove += () => OperationPresenter_OnClickRemove(operation);
        operation.OnClickSettings += () => OperationPresenter_OnClickSettings(operation);
        operation.OnClickOnTitle += () => CustomSelectionPresenter_ClickOnTitleArea(operation);
        operation.OnChangeOperationClicked += () => OperationPresenter_OnChangeOperationClicked(operation);

        if (insertIn == -1)
            visualOperationsPresenters.Add(operation);
        else
            visualOperationsPresenters.Insert(insertIn, operation);

        scrollTo = operation;
        needRebuildList = true;
        OnOperationsListChanged?.Invoke();

        return operation;
    }

    private void CustomSelectionPresenter_ClickOnTitleArea(AppProfiler.CustomSelectionPresenter presenter)
    {
        CallTestSelection(presenter.GetOperation().Selection);
    }

    /// <summary>
    /// Rows added from the picker always become search-set rows; otherwise only operations whose
    /// selection is a link do, and a missing selection counts as not linked and gives a plain row.
    /// </summary>
    private AppProfiler.IVisualOperation TrySpawnSearchSetPresenter(SceneBuilder.VisualOperation data, SetRef setRef, LinkFoundStatusEnum linkFoundStatus, int insertIn = -1, bool addedFromSearcSetPicker = false)
    {
        AppProfiler.IVisualOperation createdOperation = null;
        if (addedFromSearcSetPicker || (data.Selection?.IsLink ?? false))
        {
            createdOperation = SpawnSearchSetPresenter(data, setRef, linkFoundStatus, insertIn);
        }
        else
        {
            createdOperation = SpawnCustomSelectionPresenter(data, insertIn);
        }
        return createdOperation;
    }
    private AppProfiler.SearchSetPresenter SpawnSearchSetPresenter(SceneBuilder.VisualOperation data, SetRef setRef, LinkFoundStatusEnum linkFoundStatus, int insertIn = -1)
    {
        var operation = new AppProfiler.SearchSetPresenter(
            data,
            setRef,
            viewer.OperationBodyPrefab,
            viewer.DropdownOptions,
            viewer.DropdownActionType,
            linkFoundStatus);
        operation.OnClickRemove += () => OperationPresenter_OnClickRemove(operation);
        operation.OnClickSettings += () => OperationPresenter_OnClickSettings(operation);
        operation.OnClickOnTitle += () => SearchSetPresenter_ClickOnTitleArea(operation);
        operation.OnChangeOperationClicked += () => OperationPresenter_OnChangeOperationClicked(operation);
        operation.OnWarningButtonClicked += () => SearchSetPresenter_WarningButton_ClickHandler(operation);

        if (insertIn == -1)
            visualOperationsPresenters.Add(operation);
        else
            visualOperationsPresenters.Insert(insertIn, operation);

        scrollTo = operation;
        needRebuildList = true;

        return operation;
    }

    /// <summary>
    /// Builds and shows the warning for a search-set row. A set that can't be found, or isn't
    /// loaded, gets a "not found" text with its folder path or a root-folder text, and the popup
    /// offers no Find Objects button. A found set gets its status text plus a shared-link or
    /// default note. The popup result either raises the Find Objects request with the loaded set or
    /// starts the replace-set flow.
    /// </summary>
    private void SearchSetPresenter_WarningButton_ClickHandler(AppProfiler.SearchSetPresenter presenter)
    {
        MarkerSearchSet mss = presenter.setRef == null ? null : Marker.api.SearchSets.GetLoaded(presenter.setRef, true);
        Action<PopupResult> popupResult = (result) =>
        {
            Debug.LogWarning($"Close warning window with result {result}");
            switch (result)
            {
                case PopupResult.OpenInFindObjects: OnOpenSearchSetInFindObjectsRequest?.Invoke(mss); break;
                case PopupResult.SelectAnotherSet: Settings_ToSearchSet_ClickHandler(presenter); break;
            }
        };
        bool canOpenInFindObject = true;
        StringBuilder mainTextOfText = new StringBuilder();
        if (presenter.LinkFoundStatus == LinkFoundStatusEnum.NotFound || mss == null)
        {
            canOpenInFindObject = false;
            string removedSetPath = BuildRemovedSetPath(presenter.setRef);

            mainTextOfText.AppendLine(UserText.AP_WarningWindow_MainText_SearchSetCouldNotBeFound);
            mainTextOfText.AppendLine();
            if (string.IsNullOrWhiteSpace(removedSetPath))
                mainTextOfText.AppendLine(string.Format(UserText.AP_WarningWindow_AdditionalText_InRootFolder, presenter.GetSetName()));
            else
                mainTextOfText.AppendLine(string.Format(UserText.AP_WarningWindow_AdditionalText_WithPath, presenter.GetSetName(), removedSetPath));
        }
        else
        {
            mainTextOfText.AppendLine(HelperV5.searchSetStatusUtil.GetNodeStatusString(mss));
            mainTextOfText.AppendLine();
            if (mss.Status == MarkerSearchSet.SearchSetStatus.LinkedToShared)
            {
                mainTextOfText.AppendLine(string.Format(UserText.AP_WarningWindow_AdditionalText_LinkToSharedSet, mss.Name));
            }
            else
            {
                mainTextOfText.AppendLine(string.Format(UserText.AP_WarningWindow_DefaultAdditionalText, mss.Name));
            }
        }
        OpenWarningPopup(mainTextOfText.ToString(), canOpenInFindObject, popupResult);
    }

    /// <summary>
    /// With Find Objects allowed there are three buttons, otherwise two; OK only closes the popup.
    /// </summary>
    private void OpenWarningPopup(string text, bool canOpenInFindObject, Action<PopupResult> popupResult)
    {
        @async.InterruptionViewParams buildParams = new()
        {
            iconType = @async.IconTypeEnum.Warning
        };
        if (canOpenInFindObject)
        {
            buildParams.DecisionTitle1 = UserText.AP_WarningWindow_SelectAnotherSet;
            buildParams.DecisionReaction1 = () => { popupResult?.Invoke(PopupResult.SelectAnotherSet); };
            buildParams.DecisionTitle2 = UserText.AP_WarningWindow_OpenInFindObjects;
            buildParams.DecisionReaction2 = () => { popupResult?.Invoke(PopupResult.OpenInFindObjects); };
            buildParams.DecisionTitle3 = UserText.OK;
            buildParams.DecisionReaction3 = () => { };
        }
        else
        {
            buildParams.DecisionTitle1 = UserText.AP_WarningWindow_SelectAnotherSet;
            buildParams.DecisionReaction1 = () => { popupResult?.Invoke(PopupResult.SelectAnotherSet); };
            buildParams.DecisionTitle2 = UserText.OK;
            buildParams.DecisionReaction2 = () => { };
        }
        SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(text, buildParams);
    }

    private void OpenWarningPopupWithUnfindedSet()
    {

    }

    /// <summary>
    /// Joins every path part but the last with backslashes, so the result is the folder of the set.
    /// Example: ["A", "B", "C"] gives "A\B"; a one-part path gives an empty string, which the
    /// caller shows as the root folder.
    /// </summary>
    private string BuildRemovedSetPath(SetRef setref)
    {
        if (setref == null || setref.Path == null || setref.Path.Count == 0)
            return string.Empty;
        StringBuilder result = new StringBuilder();
        for (int i = 0; i < setref.Path.Count - 1; i++)
        {
            if (i != 0)
                result.Append("\\");
            result.Append(setref.Path[i]);
        }
        return result.ToString();
    }

    private void SearchSetPresenter_ClickOnTitleArea(AppProfiler.SearchSetPresenter presenter)
    {
        SearchSetTestSelection(presenter);
    }

    /// <summary>
    /// A broken set shows the warning instead of testing the selection.
    /// </summary>
    private void SearchSetTestSelection(AppProfiler.SearchSetPresenter presenter)
    {
        if (presenter.IsBroken)
        {
            SearchSetPresenter_WarningButton_ClickHandler(presenter);
        }
        else
        {
            CallTestSelection(presenter.GetOperation().Selection);
        }
    }

    /// <summary>
    /// The current content width is passed in so the row's wrapped height is right from the start.
    /// </summary>
    private void SpawnPropertyConditionPresenter(SceneBuilder.VisualOperation data, PropertyConditionData propConditionData, PropertyCondition.FlagsEnum flags, bool isPrune, bool isElementOnly, int insertIn = -1)
    {
        var width = scrollContentWidthObserver.Value;
        var operation = new AppProfiler.PropertyConditionPresenter(
            data,
            propConditionData,
            flags,
            viewer.OperationBodyPrefab,
            viewer.DropdownOptions,
            viewer.DropdownActionType,
            width,
            isPrune: isPrune,
            isElementsOnly: isElementOnly);
        operation.OnClickRemove += () => OperationPresenter_OnClickRemove(operation);
        operation.OnClickSettings += () => OperationPresenter_OnClickSettings(operation);
        operation.OnChangeOperationClicked += () => OperationPresenter_OnChangeOperationClicked(operation);
        operation.OnChangeProperties += () => PropConditionPresenter_ChangeProperties(operation);

        if (insertIn == -1)
            visualOperationsPresenters.Add(operation);
        else
            visualOperationsPresenters.Insert(insertIn, operation);

        scrollTo = operation;
        needRebuildList = true;
    }

    private void SpawnSectionBoxPresenter(SceneBuilder.VisualOperation data, int insertIn = -1)
    {
        var operation = new AppProfiler.SectionBoxPresenter(
            data,
            viewer.OperationBodyPrefab,
            viewer.DropdownOptions,
            viewer.DropdownActionType);
        operation.OnClickRemove += () => OperationPresenter_OnClickRemove(operation);
        operation.OnClickSettings += () => OperationPresenter_OnClickSettings(operation);
        operation.OnClickOnTitle += () => SectionBoxPresenter_ClickOnTitleArea(operation);
        operation.OnChangeOperationClicked += () => OperationPresenter_OnChangeOperationClicked(operation);

        if (insertIn == -1)
            visualOperationsPresenters.Add(operation);
        else
            visualOperationsPresenters.Insert(insertIn, operation);

        scrollTo = operation;        
    }
    
    private void SectionBoxPresenter_ClickOnTitleArea(AppProfiler.SectionBoxPresenter presenter)
    {
        CallTestSelection(presenter.GetOperation().Selection);
    }

    // - handler
    private void PropConditionPresenter_ChangeProperties(AppProfiler.PropertyConditionPresenter presenter)
    {
        EnableEditMode();
        presenter.RefreshHeightByWidth(scrollContentWidthObserver.Value);
        viewer.listBuilder.SetDirty();                
    }

    private void OperationPresenter_OnClickRemove(AppProfiler.IVisualOperation presenter)
    {
        RemovePresenter(presenter);
        EnableEditMode();
        OnOperationsListChanged?.Invoke();
    }

    private void OperationPresenter_OnClickSettings(AppProfiler.IVisualOperation presenter)
    {
        BuildSettingsDropdown(presenter);
    }

    private void OperationPresenter_OnChangeOperationClicked(AppProfiler.IVisualOperation presenter)
    {
        StartChangingVisualOperation(presenter);
    }

    /// <summary>
    /// Release is called once the presenter has left the list, and the list is rebuilt on the next
    /// visible frame.
    /// </summary>
    private void RemovePresenter(AppProfiler.IVisualOperation presenter)
    {
        visualOperationsPresenters.Remove(presenter);
        presenter.Release();
        needRebuildList = true;
    }

    /// <summary>
    /// True when the current filter keeps rows with this action.
    /// </summary>
    private bool EqualOperationToFilter(VisualOperationEnum action)
    {
        return !filterData.IsFiltered(action, filterValue);
    }

    // - state

    private void EnableEditMode()
    {
        // The state is assigned only on a real change, so button visibility isn't set again on
        // every edit.
        if (currentState != State.EDIT)
            currentState = State.EDIT;
    }

    /// <summary>
    /// Drops rows flagged NeedRemoveBeforeApply, collects the rest in list order, and starts the
    /// apply. View mode is set before awaiting, so the buttons switch at once while the blocker UI
    /// is shown. Without a tree model nothing is applied, but the callback still runs.
    /// </summary>
    private async Task ApplyAllOperations_WithBlockerUI(bool preserveCurrentSelection, Action callback = null)
    {
        if (treeModel != null)
        {
            RemoveAllOperationWithNoneOrWithoutSelection();

            List<SceneBuilder.VisualOperation> list = new List<SceneBuilder.VisualOperation>();
            BuildOperationList(list);
            var task = HelperV5.SetVisualOperationsAsync_WithBlockerUI(false, list, preserveCurrentSelection);
            
            EnableViewMode();
            await task;
        }
        callback?.Invoke();
    }

    /// <summary>
    /// Applies the list after merging every always-isolate rule into a single isolation. The merge
    /// strategy is asked once, when a second isolation appears; cancelling returns with nothing
    /// applied and the controller still in edit mode. A Show rule that comes after an isolation is
    /// combined into it, with Show listed first; a Show before any isolation is applied as a normal
    /// rule.
    /// </summary>
    private async Task ApplyAllOperations_WithBlockerUIAndIsolateDialog(bool preserveCurrentSelection)
    {
        if (treeModel == null) return;
        
        RemoveAllOperationWithNoneOrWithoutSelection();
        var ct = ProjectHelperShared.ProjectOrAppCancellationToken;
                
        var otherOperation = new List<SceneBuilder.VisualOperation>();
        SceneBuilder.VisualOperation? lastIsolationOperation = null;
        HelperV5.MergeVOPSStrategyEnum? isolateMergeStrategy = null;
        var lastIsolateOperationIndex = 0;
        var isolateOperationCount = 0;
        
        for (int index = 0; index < visualOperationsPresenters.Count; index++)
        {
            var presenter = visualOperationsPresenters[index];
            var op = presenter.GetOperation();
            // Presenters without an operation are skipped.
            if (op == null) continue;
            if (IsolateHelper.IsAlwaysIsolationOperation(op.Op))
            {
                lastIsolateOperationIndex = index;
                isolateOperationCount++;

                if (lastIsolationOperation == null)
                {
                    lastIsolationOperation = op;
                }
                else
                {
                    if (isolateMergeStrategy == null)
                    {
                        isolateMergeStrategy = await SelectIsolateStrategyOrCancelFromDialog();
                        if (isolateMergeStrategy == null)
                            return;
                    }                    
                    
                    lastIsolationOperation = await HelperV5.CombineIsolateOperations(
                                                                    new List<SceneBuilder.VisualOperation> { lastIsolationOperation, op },
                                                                    isolateMergeStrategy.Value,
                                                                    ct
                                                                );
                }
            }
            else if (op.Op == VisualOperationEnum.Show && lastIsolationOperation != null)
            {
                lastIsolationOperation = await HelperV5.CombineIsolateOperations(
                    new List<SceneBuilder.VisualOperation> { op, lastIsolationOperation },
                    HelperV5.MergeVOPSStrategyEnum.Combine,
                    ct);
            }
            else
            {                
                otherOperation.Add(op);
            }
        }

        if (lastIsolationOperation != null)
        {
            // Places the merged isolation where the first isolation rule would land among the
            // other rules. Example: [color, isolate, hide, isolate]: last index 3, count 2, so 3 -
            // 2 + 1 = 2; the other rules are [color, hide], and the isolation is inserted at 2,
            // after both. Math.Min keeps the index inside the list.
            lastIsolateOperationIndex = lastIsolateOperationIndex - isolateOperationCount + 1;
            lastIsolateOperationIndex = Math.Min(lastIsolateOperationIndex, otherOperation.Count);
            otherOperation.Insert(lastIsolateOperationIndex, lastIsolationOperation);
        }        
        var task = HelperV5.SetVisualOperationsAsync_WithBlockerUI(false, otherOperation, preserveCurrentSelection);
        EnableViewMode();
        await task;
    }

    /// <summary>
    /// Only Intersect and Combine map to a strategy; any other result returns null, which callers
    /// treat as cancel.
    /// </summary>
    private static async Task<HelperV5.MergeVOPSStrategyEnum?> SelectIsolateStrategyOrCancelFromDialog()
    {
        var selectResult = await ShowIsolateSelectOptionsDialogStrategy.ShowDialogAndSendStatistic(IsolateDialogProvider.GetAppearancePreset());
        HelperV5.MergeVOPSStrategyEnum? isolateMergeStrategy = null;

        switch (selectResult)
        {
            case ShowIsolateSelectOptionsDialogStrategy.IsolateDialogResult.Intersect:
                isolateMergeStrategy = HelperV5.MergeVOPSStrategyEnum.Intersect;
                break;
            case ShowIsolateSelectOptionsDialogStrategy.IsolateDialogResult.Combine:
                // The Combine choice maps to the Combine merge strategy.
                isolateMergeStrategy = HelperV5.MergeVOPSStrategyEnum.Combine;
                break;
        }

        return isolateMergeStrategy;
    }
    
    /// <summary>
    /// Walks backwards because RemovePresenter removes from the same list.
    /// </summary>
    private void RemoveAllOperationWithNoneOrWithoutSelection()
    {
        for (var i = visualOperationsPresenters.Count - 1; i >= 0; i--)
        {
            if (visualOperationsPresenters[i].NeedRemoveBeforeApply)
                RemovePresenter(visualOperationsPresenters[i]);
        }
    }

    private void EnableViewMode()
    {
        currentState = State.VIEW;
    }

    /// <summary>
    /// Clears the target list first and skips presenters that return no operation.
    /// </summary>
    private void BuildOperationList(List<SceneBuilder.VisualOperation> list)
    {
        list.Clear();
        foreach (var presenter in visualOperationsPresenters)
        {
            var operation = presenter.GetOperation();
            if (operation != null)
                list.Add(operation);
        }
    }

    /// <summary>
    /// Like RefreshVisualOpListAndEnableViewMode but leaves the state alone; the cancel path sets
    /// view mode itself.
    /// </summary>
    private void RefreshOperationListFromTreeModel()
    {
        // No rebuild appearance profiler controller if treeModel is null
        if (treeModel != null)
        {
            var vops = treeModel.GetVisualOperations();
            VibOperationToAPOperations(vops);
        }
    }

    /// <summary>
    /// Vib Operations are operations from TreeModel. 
    /// AP is abbreviation of Appearance Profiler where uses "VisualOperation" based on Vib operation, but with little differences
    /// </summary>
    /// <param name="operations">Operations from TreeModel</param>
    private void VibOperationToAPOperations(List<SceneBuilder.VisualOperation> operations)
    {
        // Every presenter is released and rebuilt; Selection operations are not shown as rows.
        // Each spawn sets scrollTo, so it is cleared afterwards and the list is scrolled back to
        // the top.
        RemoveAllOperations();
        foreach (var operation in operations)
        {
            if (operation.Op != VisualOperationEnum.Selection)
                TrySpawn(operation);
        }
        scrollTo = null;
        viewer.ScrollRect.SetTopOffset(0);
    }


    #region Set model to controller

    /// <summary>
    /// Chooses the row type from a one-item selection: a set condition goes to SpawnSetCondition, a
    /// property condition to a property row with pruning off and elements-only on, and a section
    /// box to a section-box row. Selections with any other item count or condition, or a Set-typed
    /// item that isn't a SetCondition, become plain rows. A null operation is logged and ignored.
    /// </summary>
    private void TrySpawn(SceneBuilder.VisualOperation vop, int insertIndex = -1)
    {
        if (vop == null)
        {
            Debug.LogError($"Get null operation");
            return;
        }

        var items = vop.Selection.Items;
        if (items.Count == 1)
        {
            if (items[0].ConditionType == ConditionEnum.Set)
            {
                if (items[0] is SetCondition setCond)
                {
                    SpawnSetCondition(vop, setCond, insertIndex);
                    return;
                }
            }
            else if (items[0].ConditionType == ConditionEnum.Property)
            {
                var propCond = items[0] as PropertyCondition;
                var propData = new PropertyConditionData(propCond);

                SpawnPropertyConditionPresenter(vop, propData, propCond.Flags, isPrune: false, isElementOnly: true, insertIndex);
                return;
            }
            else if (items[0].ConditionType == ConditionEnum.SectionBox)
            {
                SpawnSectionBoxPresenter(vop, insertIndex);
                return;
            }            
        }
        SpawnCustomSelectionPresenter(vop, insertIndex);
    }
    
    /// <summary>
    /// A referenced set becomes a search-set row. An inline set with exactly one expression token
    /// is unpacked, carrying its prune flag, and elements-only is taken as the FirstObject
    /// resolution. Anything else becomes a plain row.
    /// </summary>
    private void SpawnSetCondition(SceneBuilder.VisualOperation vop, SetCondition condition, int insertIndex = -1)
    {
        if (condition.Ref != null)
            TrySpawnSearchSetPresenter(vop, condition.Ref, vop.Selection.CurrentLinkFoundStatus, insertIndex);
        else if (condition.set != null &&
            condition.set.Expression != null &&
            condition.set.Expression.Count == 1)
        {
            SpawnExpressions(vop, condition.set.Expression[0], condition.set.IsPruneBelow, condition.set.Resolution == Set.ResolutionEnum.FirstObject, insertIndex);
        }
        else
        {
            SpawnCustomSelectionPresenter(vop, insertIndex);
        }
    }

    /// <summary>
    /// Only condition tokens are spawned, by the same type rules as TrySpawn; any other token is
    /// logged and no row is added.
    /// </summary>
    private void SpawnExpressions(SceneBuilder.VisualOperation vop, Set.Token token, bool isPrune, bool isElementsOnly, int insertIndex = -1)
    {
        if (token.Type == Set.TokenEnum.Condition)
        {
            if (token.condition is SetCondition setCondition)
            {
                TrySpawnSearchSetPresenter(vop, setCondition.Ref, vop.Selection.CurrentLinkFoundStatus, insertIndex);
                return;
            }
            else if (token.condition is PropertyCondition propCondition)
            {
                var propData = new PropertyConditionData(propCondition);
                
                SpawnPropertyConditionPresenter(vop, propData, propCondition.Flags, isPrune, isElementsOnly, insertIndex);
                return;
            }
            else if (token.condition is SectionBoxCondition)
            {
                SpawnSectionBoxPresenter(vop, insertIndex);
                return;
            }
            SpawnCustomSelectionPresenter(vop, insertIndex);
        }
        else
        {
            Debug.LogError($"Expressions has only {token.Type} token");
        }
    }

    #endregion

    #region Scroll To Element

    /// <summary>
    /// The offset starts as the summed height of every row above the target; a target not in the
    /// list gives the height of all rows.
    /// </summary>
    private void ScrollToElement(AppProfiler.IVisualOperation data)
    {
        var addTopOffset = 0f;

        foreach (var presenter in visualOperationsPresenters)
        {
            if (presenter == data)
                break;
            addTopOffset += presenter.height;                        
        }

        addTopOffset -= viewer.ScrollRect.content.rect.width / 2f;

        viewer.ScrollRect.SetTopOffset(addTopOffset);
    }
    #endregion

    #region Auxiliary

    private async void ResetVisualOperations_WithBlockerUI()
    {
        RemoveAllOperations();
        await ApplyAllOperations_WithBlockerUI(preserveCurrentSelection: true);
    }

    /// <summary>
    /// Selection operations are only logged, not removed. In view mode the new operations go
    /// straight to the scene through HelperV5, without being awaited. In edit mode they are added
    /// as rows and the whole list, pending edits included, is applied through the isolate merge
    /// path.
    /// </summary>
    public async void AddVisualOperations_WithBlockerUI(List<SceneBuilder.VisualOperation> vops, bool preserveCurrentSelection)
    {
        CheckForSelectionOperation(vops);
        if (treeModel == null || vops == null || vops.Count == 0)
            return;
        if(currentState == State.VIEW)
        {
            HelperV5.AddVisualOperationsAsync_WithBlockerUI(vops, preserveCurrentSelection);
        }
        else
        {
            foreach (var vop in vops)
                TrySpawn(vop);

            await ApplyAllOperations_WithBlockerUIAndIsolateDialog(preserveCurrentSelection: preserveCurrentSelection);
        }
    }

    private void CheckForSelectionOperation(List<SceneBuilder.VisualOperation> vops)
    {
        if (vops.Exists((vop) => vop.Op == VisualOperationEnum.Selection))
        {
            Debug.LogError($"Exception: visual operation should not contain selection in it");
        }
    }

    private void DoVisualOperation(SceneBuilder.VisualOpData op)
    {
        DoVisualOperation(op.op, op.color);
    }
    /// <summary>
    /// In view mode the action goes straight to the tree model. In edit mode an action outside
    /// globalVisualOpertaions is recorded as a new rule on the current selection and the whole list
    /// is reapplied; a global action is run on the scene after the list is applied.
    /// </summary>
    private async void DoVisualOperation(VisualOperationEnum op, Color32 color)
    {
        if (op == VisualOperationEnum.Selection)
            Debug.LogError($"selection operation can't be here");

        if (treeModel != null)
        {
            if (currentState == State.VIEW)
            {                
                await treeModel.DoVisualOperation(op, color);
            }
            else
            {
                // If rule of operation is not in globalVisualOp, that mean this rule will merge to current selection
                if (!SceneBuilder.globalVisualOpertaions.Contains(op))
                {
                    var maybeGlobalOpSelection = treeModel.GetCurrentSelection();
                    TrySpawn(SceneBuilder.VisualOperation.SafeCreate(maybeGlobalOpSelection, op, color));
                    await ApplyAllOperations_WithBlockerUI(preserveCurrentSelection: true);
                }
                // If rule of operation is in globalVisualOp, that mean appearance profiler must make all operation without changes and then add own
                else
                {
                    await ApplyAllOperations_WithBlockerUI(preserveCurrentSelection: true);
                    await treeModel.DoVisualOperation(op, color);
                }
            }
        }
    }

    /// <summary>
    /// In edit mode non-global actions become a rule through AddVisualOperations_WithBlockerUI,
    /// which applies the list with the isolate dialog, while global actions follow the list apply.
    /// In view mode, an isolate action on a scene that is already isolated is merged with the
    /// current isolation; other actions run directly.
    /// </summary>
    private async void DoVisualOperationWithIsolateDialog(SceneBuilder.VisualOpData op)
    {
        if (currentState == State.EDIT)
        {
            if (!SceneBuilder.globalVisualOpertaions.Contains(op.op))
            {
                var maybeGlobalOpSelection = treeModel.GetCurrentSelection();
                var visualOp = SceneBuilder.VisualOperation.SafeCreate(maybeGlobalOpSelection, op.op, op.color);
                AddVisualOperations_WithBlockerUI(visualOp.ToSingleItemList(), true);
            }
            else
            {
                await ApplyAllOperations_WithBlockerUI(preserveCurrentSelection: true);
                await treeModel.DoVisualOperation(op.op, op.color);
            }
            return;
        }

        if (IsolateHelper.IsIsolateOperationWithSceneStateCheck(op, out var currentIsolation))
            await DoIsolationOperation(op, currentIsolation);
        else
            DoVisualOperation(op);
    }

    /// <summary>
    /// Show keeps the current isolation's action and is combined into it without asking. For other
    /// actions the user picks Intersect or Combine. Cancel runs the action plainly without merging,
    /// and any other result does nothing. The merged operation, built from the current isolation
    /// and the action on the current selection, is then added as one operation.
    /// </summary>
    private async Task DoIsolationOperation(SceneBuilder.VisualOpData op, SceneBuilder.VisualOperation currentIsolation)
    {
        var operation = op.op == VisualOperationEnum.Show ? currentIsolation.Op : op.op;

        HelperV5.MergeVOPSStrategyEnum mergeStrategy;
        // Showing items on an isolated scene adds them to the current isolation
        if (op.op == VisualOperationEnum.Show)
        {
            mergeStrategy = HelperV5.MergeVOPSStrategyEnum.Combine;
        }
        // Else, user must pick isolation strategy
        else
        {
            var isolationResult = await ShowIsolateSelectOptionsDialogStrategy.ShowDialogAndSendStatistic(IsolateDialogProvider.GetSelectionPreset());
            switch (isolationResult)
            {
                case ShowIsolateSelectOptionsDialogStrategy.IsolateDialogResult.Intersect:                
                    mergeStrategy = HelperV5.MergeVOPSStrategyEnum.Intersect;
                    break;
                case ShowIsolateSelectOptionsDialogStrategy.IsolateDialogResult.Combine:
                    mergeStrategy = HelperV5.MergeVOPSStrategyEnum.Combine;
                    break;
                case ShowIsolateSelectOptionsDialogStrategy.IsolateDialogResult.Cancel:
                    DoVisualOperation(operation, op.color);
                    return;
                default:
                    return;
            } 
        }
        var treeModelSelection = SceneBuilder.Instance.TreeModel.GetCurrentSelection();
        var isolationOperation = await HelperV5.CombineIsolateOperations(
                                new List<SceneBuilder.VisualOperation> { currentIsolation, SceneBuilder.VisualOperation.UnsafeCreate(operation, treeModelSelection, op.color) },
                                mergeStrategy,
                                ProjectHelperShared.ProjectOrAppCancellationToken
            );

        AddVisualOperations_WithBlockerUI(isolationOperation.ToSingleItemList(), true);
    }
    #endregion

    #region Keyboard

    /// <summary>
    /// Gathers each row's currently active gesture-blocking rects into the given list.
    /// </summary>
    private void GetDynamicGesturesBlockers(List<RectTransform> list)
    {
        foreach (var presenter in this.visualOperationsPresenters)
        {
            presenter.GetActiveGesturesBlockers(list);
        }
    }

    /// <summary>
    /// Joins the viewer's fixed blocker with a dynamic one that asks the rows for their blocking
    /// rects through GetDynamicGesturesBlockers.
    /// </summary>
    public IGestureHandler GetGestureBlocker()
    {
        var selectionModel = new DynamicGesturesHandler5()
           .Init(GetDynamicGesturesBlockers)
           .SetActive(true);

        var result = new MultiGestureHandler(viewer.GestureBlocker, selectionModel);

        return result;
    }

    public event Action OnInteract;
    void HotKeysInteract()
    {        
        if (OnInteract != null) OnInteract();
    }
    public void Consume(input2.IReusableData inputData)
    { }

    #endregion

    /// <summary>
    /// Tracks whether the list holds any presenter. It is polled from Update instead of reacting to
    /// list changes, so the bound toolbar buttons follow the list only on frames when the panel is
    /// visible.
    /// </summary>
    private class MoreThanZeroVOpsObserver : EventedPropertyGet<bool>
    {
        private List<AppProfiler.IVisualOperation> presenters;

        public MoreThanZeroVOpsObserver(List<AppProfiler.IVisualOperation> presenters) : base(false)
        {
            this.presenters = presenters;
            Refresh();
        }

        public void Update()
        {
            Refresh();
        }

        private void Refresh()
        {
            base.Value = presenters.Count > 0;
        }
    }
}
