/*
 * Runs the stamp-management screen. It opens when FeaturesController switches to this screen and
 * closes when it switches elsewhere. On each model change it rebuilds category presenters from the
 * Stamps provider and re-resolves the selection by id. A swappable mode object (minimized,
 * regular, export, delete or add-default) decides what the delete and export buttons do and how
 * clicks and keys are handled; SetMode rewires the buttons on every swap. Stamps are dragged
 * between categories through a drag demultiplexer that calls back into this class, using per-node
 * caches that are filled when a press starts and emptied on every reset. Creating and duplicating
 * go through message boxes, then vim.Marker.api.Presets.Add, then selection of the new item by id.
 */
using application.logic;
using static vim.Marker;
using amazon.lib;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using aux;
using input2;
using input2.tools;
using ui5;
using ui6;
using ui.screens;
using ralveto;
using vim;
using AppOp = vim.AppOp;
using Vector2 = UnityEngine.Vector2;

/// <summary>
/// Implements the drag controller callbacks, and also acts as the main input consumer registered
/// with Input2, forwarding input to its own consumer queue.
/// </summary>
public class ManageStampsLogic : IDragableController, IToggleConsumer, IConsumer
{
    public static ManageStampsLogic Instance => LSingleton<ManageStampsLogic>.Instance;

    /// <summary>
    /// File-dialog filter for preset import: display label mapped to wildcard pattern.
    /// </summary>
    private static readonly Dictionary<string, string> _importFilter = new Dictionary<string, string>
    {
        { "Preset (*.vimtmpl)", "*.vimtmpl" }
    };

    /// <summary>
    /// The screen id this logic owns. ProcessStateChanging compares incoming states against it, and
    /// SetThisScreenState pushes it to FeaturesController.
    /// </summary>
    [NonSerialized] private ScreensEnum thisScreenEnum = ScreensEnum.MANAGE_STAMPS_SCREEN;

    private BrokenStampMessage brokenStampMessage => aux.Singleton<BrokenStampMessage>.Instance;

    private ManageStampsUI ui;
    private ManageStampsSharedData shared;
    private ManageStampsUI.ReturnMode returnMode;
    /// <summary>
    /// This same list instance is linked to the list builder and stored in the shared data, so it
    /// is only mutated in place (Clear, Add, RemoveAll, Sort) and never reassigned.
    /// </summary>
    private List<StampCategoryPresenterSpecific> categories = new List<StampCategoryPresenterSpecific>();
    private ui6.ToggleHolder<IManageStampListElement> selection = new ui6.ToggleHolder<IManageStampListElement>();
    /// <summary>
    /// Mirrors whether the screen is open. It drives minimization, the hotkey gate and the info
    /// panel.
    /// </summary>
    private EventedProperty<bool> isVisible = new EventedProperty<bool>();
    private EventedProperty<bool> isInfoVisible = new EventedProperty<bool>();
    /// <summary>
    /// True only while both isVisible and isInfoVisible are true; its change handler shows or hides
    /// the info panel.
    /// </summary>
    private AllTrueProps infoVisibleFlags;
    private IManageStampMode currentMode;
    private ConsumersQueueAll queue;
    /// <summary>
    /// Set on Open and on each model change; the next Update consumes it to switch between the
    /// add-default mode and the regular mode.
    /// </summary>
    private bool checkForEmptyStateNextFrame;
    /// <summary>
    /// True from OnBeginDrag until a drag reset; pointer up/down forwarding and drop handling are
    /// gated on it.
    /// </summary>
    private bool isDraggingMode;
    /// <summary>
    /// The stamp presenter under the last left-button press, cleared on left-button release; drag
    /// start uses it as the dragged node.
    /// </summary>
    private IManageStampListElement lastPointedNode;

    private CanShowDisableRegularIssueCheckbox canShowDisableRegularIssueCheckboxObs = new CanShowDisableRegularIssueCheckbox();

    /// <summary>
    /// Stores the pointer's local position inside the pressed view, plus the view's size, per node.
    /// LateUpdate resets drag data whenever the left button is not held, so each new press starts
    /// with an empty cache.
    /// </summary>
    private Dictionary<IManageStampListElement, Rect> node2InitialViewRectCache = new Dictionary<IManageStampListElement, Rect>();
    /// <summary>
    /// Draggable views spawned for nodes during a drag. They are released and the cache cleared
    /// together with the rect cache.
    /// </summary>
    private Dictionary<IManageStampListElement, DragableView> node2draggableViewCache = new Dictionary<IManageStampListElement, DragableView>();

    /// <summary>
    /// Backing field for DropToNode; read and write it only through the property so highlighting
    /// stays in sync.
    /// </summary>
    private StampCategoryPresenterSpecific _dropToNode;

    /// <summary>
    /// Wires UI callbacks once for the lifetime of the singleton. SetMode(EmptyModeGetter) runs
    /// here so currentMode is never null afterwards; Select and the drag callbacks call it without
    /// a null check.
    /// </summary>
    public ManageStampsLogic()
    {
        ui = aux.Singleton<ManageStampsUI>.Instance;

        // Opening and closing are driven by screen-state changes, not only by explicit Open calls.
        aux.Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;

        ui.importButton.onClick.AddListener(HandleImportClick);
        ui.deleteBtn.clickCallback += HandleDeleteClick;
        ui.exportBtn.clickCallback += HandleExportClick;

        ui.backBtn.onClick.AddListener(HandleBackClick);
        ui.createNewStampType.onClick.AddListener(() => CreateNewStamp());
        ui.createNewCategory.onClick.AddListener(() => CreateNewCategory());

        infoVisibleFlags = new AllTrueProps(new List<IGetEventedProperty<bool>>()
        {
            isVisible,
            isInfoVisible
        });
        infoVisibleFlags.OnChanged += InfoVisibleFlags_OnStateChanged;

        // Pools for category and stamp views, pre-sized to 5 and 10 instances.
        ui.categoryPrefab.GAME_OBJ.CreatePool(5);
        ui.stampPrefab.GAME_OBJ.CreatePool(10);

        // The builder reads the presenters from the categories list, so any later Refresh only
        // needs SetDirty to repaint.
        ui.listBuilder.LinkList(categories, StampListMode.Primary);

        shared = new ManageStampsSharedData { categories = categories, listBuilder = ui.listBuilder };

        isVisible.OnChanged += IsThisVisible_OnChanged;

        SetMode(EmptyModeGetter);

        ui.disableRegularIssuesCheckbox.OnClick += DisableRegularIssuesCheckboxClickHandler;

        // Keeps the checkbox tick in step with the runtime flag, applying the current value right
        // away as well as on each change.
        RuntimeProperties.Instance.RegularIssuesCreationDisabled.SetHandlerAndCall((bool value) =>
        {
            ui.disableRegularIssuesCheckbox.SetState(value);
        });

        // Enables the checkbox only when the nested observer allows it (non-local project and the
        // manage right).
        canShowDisableRegularIssueCheckboxObs.SetHandlerAndCall((bool value) =>
        {
            ui.disableRegularIssuesCheckbox.SetIsEnabled(value);
        });

        // Routes begin/drag/end/drop events from the demultiplexer back to this instance's
        // IDragableController methods.
        ui.dragDemultiplexer.DragableController = this;

        InitHotkeys();
    }

    void DisableRegularIssuesCheckboxClickHandler()
    {
        // The prompt offers the opposite of the current project setting: if creation is disabled
        // now, the prompt asks to enable it.
        var title = LoadedProject.Instance.Params.RegularIssuesCreationDisabled ?
            aux.UserText.ManageStamps_EnableRegularIssuesCreationPopup :
            aux.UserText.ManageStamps_DisableRegularIssuesCreationPopup;
        aux.SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(title, aux.UserText.Proceed, aux.UserText.Cancel, ChangeIssuePermittedState);
    }

    /// <summary>
    /// Runs as a confirmation callback, so it is async void. A declined prompt does nothing.
    /// Otherwise it writes the inverted flag as a project operation and holds the checkbox in load
    /// mode while it waits. A user cancel is ignored; any other failure is only traced as a
    /// warning.
    /// </summary>
    async void ChangeIssuePermittedState(bool yes)
    {
        if (yes)
        {
            var currentState = LoadedProject.Instance.Params.RegularIssuesCreationDisabled;
            ui.disableRegularIssuesCheckbox.SetIsLoadMode(true);
            ResultInfo result = await AppOp.Exec.Project($"Set regular issues disabled: {!currentState}", (context) => RevisionControl.SetRegularIssuesCreationDisabledAsync(context, LoadedProject.Instance, !currentState), RevisionControl.ProcessAsyncExceptionInfo);
            ui.disableRegularIssuesCheckbox.SetIsLoadMode(false);

            if (!result.IsUserCancel && !result.IsOk)
            {
                aux.Trace.Warning(GetErrorCaption(result));
                return;
            }
        }
    }

    static string GetErrorCaption(ResultInfo resultInfo)
    {
        // Connection and timeout failures map to the connection hint; every other result shows its
        // enum name.
        string result = resultInfo.res == Result.NO_INTERNET_CONNECTION || resultInfo.res == Result.TimeOut ? UserText.CheckYourInternetConnection : resultInfo.res.ToString();

        return string.Format(UserText.OperationCannotBeExecutedReasonFormat, result, "");
    }


    /// <summary>
    /// Hiding the screen minimizes the UI rather than destroying it.
    /// </summary>
    void IsThisVisible_OnChanged(bool visible)
    {
        ui.IsMinimized = !visible;
    }

    /// <summary>
    /// Order matters. The regular mode is set before Subscribe and Refresh so new presenters get
    /// its list-element mode. The empty check is deferred to the next Update. Then the first
    /// category is selected and scrolled to, and optionally the create-stamp box opens. Import is
    /// shown only in standalone runs.
    /// </summary>
    public void Open(ManageStampsUI.ReturnMode mode, bool openCreateStamp = false)
    {
        returnMode = mode;
        SetRegularMode();
        checkForEmptyStateNextFrame = true;
        Subscribe();

        ui.listBuilder.IsActive = true;
        Refresh();
        SetThisScreenState();
        if (categories.Count > 0)
        {
            Select(categories[0], true);
        }

        if (openCreateStamp)
        {
            CreateNewStamp();
        }

        ui.importButton.gameObject.SetActive(RuntimePropertiesShared.IsStandalone.Value);
    }

    /// <summary>
    /// Tears down in reverse. The list is released before the presenters are dropped, and the
    /// selection is cleared while the old mode still exists, so that mode hears about it. Finally
    /// the minimized mode replaces it.
    /// </summary>
    void Close()
    {
        isVisible.Value = false;
        Unsubscribe();
        ui.listBuilder.Release();
        categories.Clear();
        ClearSelection();
        ui.listBuilder.IsActive = false;
        SetMode(EmptyModeGetter);
    }

    void SetThisScreenState()
    {
        // The open statistic is recorded only on a hidden-to-visible transition, so re-opening
        // while already visible is not counted twice.
        if (!isVisible.Value)
        {
            Statistics.AddStat(StatActionType.ManageStampsScreenOpened);
        }

        // isVisible is set before CurrentState, so if the state-change event fires,
        // ProcessStateChanging sees no difference and does not re-enter Open.
        isVisible.Value = true;
        aux.Singleton<FeaturesController>.Instance.CurrentState = thisScreenEnum;
    }

    /// <summary>
    /// Entering this screen from elsewhere opens it with ReturnMode.NOT_SET, for which GoBack
    /// returns false and Back reverts the state instead.
    /// </summary>
    void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        // Message and modal boxes sit on top of this screen, so switching to them must not close
        // it.
        if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
        {
            //to avoid loosing visible state while message box is opened
            return;
        }

        bool value = to == thisScreenEnum;
        if (value != isVisible.Value)
        {
            if (value)
            {
                Open(ManageStampsUI.ReturnMode.NOT_SET);
            }
            else
            {
                Close();
            }
        }
    }

    /// <summary>
    /// Calling Unsubscribe first makes repeated Open calls safe against double subscription.
    /// </summary>
    void Subscribe()
    {
        Unsubscribe();
        stampsProvider.OnChanged += OnModelChanged;
        ui.SetFrameUpdateHandler(Update);
        ui.OnLateUpdate += LateUpdate;

        RuntimeProperties.Instance.ManageStampsInteractableFlags.OnChanged += RefreshButtonsInteractable;
        // Applies the current interactable value right away, since the subscription only reacts to
        // later changes.
        RefreshButtonsInteractable(RuntimeProperties.Instance.ManageStampsInteractableFlags.Value);
    }

    void Unsubscribe()
    {
        stampsProvider.OnChanged -= OnModelChanged;
        ui.SetFrameUpdateHandler(null);
        ui.OnLateUpdate -= LateUpdate;

        RuntimeProperties.Instance.ManageStampsInteractableFlags.OnChanged -= RefreshButtonsInteractable;
    }

    private void RefreshButtonsInteractable(bool interactable)
    {
        ui.importButton.interactable = interactable;
        ui.createNewStampType.interactable = interactable;
        ui.createNewCategory.interactable = interactable;
    }

    /// <summary>
    /// Closes the old mode, creates the new one and pushes its list-element mode to every category
    /// presenter. Then it rebinds the delete and export buttons to the new mode's data. Delete is
    /// interactable only if the global flag and the mode's flag (when given) are both true. Export
    /// is visible only in standalone runs and when the mode allows it.
    /// </summary>
    void SetMode(Func<IManageStampMode> modeCreator)
    {
        currentMode?.Close();
        currentMode = modeCreator.Invoke();
        foreach (StampCategoryPresenterSpecific category in categories)
        {
            category.RefreshViewMode(currentMode.ListElementsMode);
        }

        var delete = currentMode.deleteBtnData;
        var btnDeleteControl = ui.deleteBtn;
        SubscribeAndRefreshVisibility(btnDeleteControl, delete.isVisible);

        var deleteInteractableFlags = new List<IGetEventedProperty<bool>>() { RuntimeProperties.Instance.ManageStampsInteractableFlags };
        if (delete.isInteractable != null)
            deleteInteractableFlags.Add(delete.isInteractable);
        var deleteInteractableFlagsAll = new AllTrueProps(deleteInteractableFlags);
        SubscribeAndRefreshInteractable(btnDeleteControl, deleteInteractableFlagsAll);

        SubscribeAndRefreshState(btnDeleteControl, delete.state);

        var export = currentMode.exportBtnData;
        var btnExportControl = ui.exportBtn;

        var exportVisibleFlags = new List<IGetEventedProperty<bool>>() { RuntimePropertiesShared.IsStandalone };
        if (export.isVisible != null)
            exportVisibleFlags.Add(export.isVisible);
        var exportVisibleFlagsAll = new AllTrueProps(exportVisibleFlags);
        SubscribeAndRefreshVisibility(btnExportControl, exportVisibleFlagsAll);

        var exportInteractableFlags = new List<IGetEventedProperty<bool>>() { RuntimeProperties.Instance.ManageStampsInteractableFlags };
        if (export.isInteractable != null)
            exportInteractableFlags.Add(export.isInteractable);
        var exportInteractableFlagsAll = new AllTrueProps(exportInteractableFlags);
        SubscribeAndRefreshInteractable(btnExportControl, exportInteractableFlagsAll);

        SubscribeAndRefreshState(btnExportControl, export.state);

        ui.listBuilder.SetDirty();
    }

    void SubscribeAndRefreshVisibility(ButtonToggle5 btn, IGetEventedProperty<bool> prop)
    {
        Action<GameObject, bool> visibilitySetter = (go, val) =>
        {
            go.SetActive(val);
        };
        SubscribeAndRefresh(btn.gameObject, prop, visibilitySetter);
    }

    void SubscribeAndRefreshInteractable(ButtonToggle5 btn, IGetEventedProperty<bool> prop)
    {
        Action<Toggle5, bool> interactableSetter = (tgl, val) =>
        {
            tgl.SetInteractable(val);
        };
        SubscribeAndRefresh(btn, prop, interactableSetter);
    }

    void SubscribeAndRefreshState(ButtonToggle5 btn, IGetEventedProperty<bool> prop)
    {
        Action<Toggle5, bool> interactableSetter = (tgl, val) =>
        {
            tgl.SetState(val);
        };
        SubscribeAndRefresh(btn, prop, interactableSetter);
    }

    /// <summary>
    /// With a null property the setter is applied once with false and nothing is subscribed, so a
    /// mode without a flag yields a hidden, non-interactable or unset button. Otherwise the setter
    /// runs now and again on each change, reading prop.Value rather than the event argument.
    /// </summary>
    void SubscribeAndRefresh<T>(T obj, IGetEventedProperty<bool> prop, Action<T, bool> Refresh)
    {
        if (prop != null)
        {
            prop.OnChanged += (_) => Refresh(obj, prop.Value);
            Refresh(obj, prop.Value);
        }
        else
        {
            Refresh(obj, false);
        }
    }

    void InfoVisibleFlags_OnStateChanged(bool visible)
    {
        ui.infoPanel.IsVisible = visible;
    }

    /// <summary>
    /// Clicks are forwarded to whatever the current mode supplies; a mode without a handler makes
    /// the click a no-op.
    /// </summary>
    void HandleDeleteClick()
    {
        currentMode.deleteBtnData.clickHandler?.Invoke();
    }

    void HandleExportClick()
    {
        currentMode.exportBtnData.clickHandler?.Invoke();
    }

    void SetRegularMode()
    {
        SetMode(RegularModeGetter);
    }

    /// <summary>
    /// The "empty" mode is the minimized mode, used before the first Open and after Close.
    /// </summary>
    ManageStampsMinimizedMode EmptyModeGetter()
    {
        return new ManageStampsMinimizedMode();
    }

    /// <summary>
    /// Built with the current selection, so switching back from export or delete keeps the selected
    /// item in the regular mode.
    /// </summary>
    ManageStampsRegularMode RegularModeGetter()
    {
        ManageStampsRegularMode regular = new ManageStampsRegularMode(shared, selection.current, ui.infoPanel, isInfoVisible, ui);
        regular.OnDuplicate += HandleDuplicate;
        regular.OnExportClick += RegularModeExportHandler;
        regular.OnDeleteClick += RegularModeDeleteHandler;
        return regular;
    }

    /// <summary>
    /// Export and delete modes call SetRegularMode on completion, so these switches always return
    /// to regular.
    /// </summary>
    void RegularModeDeleteHandler()
    {
        SetMode(DeleteModeGetter);
    }

    void RegularModeExportHandler()
    {
        SetMode(ExportModeGetter);
    }

    ManageStampsExportMode ExportModeGetter()
    {
        ManageStampsExportMode mode = new ManageStampsExportMode(shared, ui);
        mode.OnDone += SetRegularMode;
        return mode;
    }

    ManageStampsDeleteMode DeleteModeGetter()
    {
        ManageStampsDeleteMode mode = new ManageStampsDeleteMode(shared, ui);
        mode.OnDone += SetRegularMode;
        return mode;
    }

    /// <summary>
    /// Shown while the user has no stamps or categories of their own; offers demo stamps or
    /// creating a first stamp.
    /// </summary>
    ManageStampsAddDefaultStamsMode AddDefaultTemplatesModeGetter()
    {
        ManageStampsAddDefaultStamsMode mode = new ManageStampsAddDefaultStamsMode(ui);
        mode.OnAddDefaultStampsClick += AddDemoStamps;
        mode.OnCreateTemplateClick += () => CreateNewStamp();
        return mode;
    }

    /// <summary>
    /// Diffs presenters against the provider's categories. A matched presenter is refreshed and
    /// gets its provider index as Order; unmatched data indices come back as newIndices. Presenters
    /// whose isExist is false are released and removed. New presenters are created, then the list
    /// is sorted by Order. Example: provider [A,B,C] with presenters A and C gives C Order 2 and a
    /// new B Order 1, sorting to A,B,C.
    /// </summary>
    private void Refresh()
    {
        List<StampsCategory> actualList = new List<StampsCategory>(stampsProvider.GetCategories());
        List<int> newIndices = UIHelperShared.CheckNewAndDeleted(categories, actualList,
       (StampCategoryPresenterSpecific categoryPresenter, StampsCategory data) =>
       {
           return categoryPresenter.IsThisCategoryHolder(data);
       }, (StampCategoryPresenterSpecific categoryPresenter, StampsCategory data, int index) =>
       {
           categoryPresenter.RefreshData(data);
           categoryPresenter.Order = index;
       });


        categories.RemoveAll(elem =>
        {
            if (!elem.isExist)
            {
                elem.ReleaseWithChildren();
                return true;
            }
            return false;
        });


        // The selection is re-resolved by id before new presenters are added. An item that exists
        // only in a just-added category is not found, so the selection is cleared. Selected
        // categories are always cleared here because only IStampListElement carries an id check.
        if (selection.current != null)
        {
            bool selected = false;
            if (selection.current is IStampListElement item)
            {
                selected = TrySelectItemById(item.id, false);
            }

            if (!selected)
            {
                ClearSelection();
            }
        }



        foreach (int index in newIndices)
        {
            StampsCategory cachedCategory = actualList[index];
            StampCategoryPresenterCreateDataSpecific createData = GetCreateData(cachedCategory, currentMode.ListElementsMode, false);
            StampCategoryPresenterSpecific categoryModel = new StampCategoryPresenterSpecific(createData) { Order = index };

            // Restores the last saved expanded state; categories never toggled before start
            // closed.
            bool isOpen = DetermineCategoryOpenState(cachedCategory);
            categoryModel.ToggleOpen(isOpen);

            categoryModel.OnClick += () => HandleCategoryModel_Click(categoryModel);
            // Plain and multi-select clicks go through the same handler; the mode tells them
            // apart.
            categoryModel.OnMultiselectClick += () => HandleCategoryModel_Click(categoryModel);
            categoryModel.OnTriangleClick += () => HandleCategoryModelTriangleClick(categoryModel);
            categoryModel.OnStampClick += (StampTypePresenterSpecific st) => HandleStamp_Click(categoryModel, st);

            categoryModel.OnStampPointerDownWasOccurred += Stamp_OnPointerDownWasOccurredHandler;
            categoryModel.OnStampPointerUpWasOccurred += Stamp_OnPointerUpWasOccurredHandler;

            categoryModel.OnDropWasOccurred += Category_OnDropWasOccurredHandler;
            categoryModel.OnReadyToDropWasOccurred += () => Category_OnReadyToDropWasOccurredHandler(categoryModel);

            categoryModel.OnStampMultiselectClick += (StampTypePresenterSpecific st) => HandleStamp_Click(categoryModel, st);

            categoryModel.OnBrokenClick += () => HandleCategoryBrokenClick(categoryModel);
            categoryModel.OnStampBrokenClick += (st) => HandleStampBrokenClick(st);

            categories.Add(categoryModel);
        }

        // Restores provider order, since new presenters were appended at the end regardless of
        // their index.
        categories.Sort(CompareElements);

        ui.listBuilder.SetDirty();
    }

    StampCategoryPresenterCreateDataSpecific GetCreateData(StampsCategory categoryData, ManageStampsUI.ViewMode viewMode, bool isMultiSelected)
    {
        // Every presenter uses the Primary layout; only the view mode and multi-select flag vary.
        var data = new StampCategoryPresenterCreateDataSpecific()
        {
            categoryData = categoryData,
            categoryPrefab = ui.categoryPrefab,
            stampPrefab = ui.stampPrefab,
            layoutMode = StampListMode.Primary,
            viewMode = viewMode,
            createFunc = CreatePresenterFunc,
            isMultiselected = isMultiSelected,
        };
        return data;
    }

    private StampTypePresenterSpecific CreatePresenterFunc(StampTypePresenterCreateData<StampType> data)
    {
        return new StampTypePresenterSpecific(data);
    }

    bool CanUseHotkeys()
    {
        // Hotkeys are off while any input field was focused in the last two frames, so typing does
        // not move the selection.
        return isVisible.Value && !UIHelperShared.IsSomeInputFieldFocusedLastTwoFrames;
    }

    bool IToggleConsumer.IsActive => isVisible.Value;

    /// <summary>
    /// The consumers are registered in this order: current mode, common triggers, then up/down
    /// arrows. The whole queue is attached to Input2 as main logic.
    /// </summary>
    private void InitHotkeys()
    {
        var upDownArrowsConsumer = new UpDownArrowsConsumer();
        upDownArrowsConsumer.HandleArrow += HandleArrow;

        const bool isFirstPriority = true;
        queue = new ConsumersQueueAll("Manage Stamps", isFirstPriority);
        queue.Register(GenerateCurrentModeConsumer());
        queue.Register(GenerateCommonConsumer());
        queue.Register(new ConsumerWrapper(upDownArrowsConsumer));

        LSingleton<Input2>.Instance.RegisterMainLogic(this);
    }

    void IConsumer.Consume(IReusableData inputData)
    {
        queue.Consume(inputData);
    }

    /// <summary>
    /// Resolves currentMode at consume time, so mode swaps take effect without re-registering
    /// consumers.
    /// </summary>
    IToggleConsumer GenerateCurrentModeConsumer()
    {
        return new CustomConsumer(null, ConsumeByCurrentMode, FillUILog);
    }

    void FillUILog(Input2Log log)
    {
        infoLogPanel()?.Fill(log);
    }

    IToggleConsumer infoLogPanel()
    {
        return ui.infoPanel;
    }

    void ConsumeByCurrentMode(IReusableData inputData)
    {
        currentMode?.Consume(inputData);
    }

    /// <summary>
    /// Right opens and Left closes the selected category; Page Up/Down, Home and End move the list
    /// scroll.
    /// </summary>
    IToggleConsumer GenerateCommonConsumer()
    {
        List<TriggerData> triggers = new List<TriggerData>()
        {
            new TriggerData("Open Folder", HandleRightArrow, new HotKeyConfig(KeyCode.RightArrow, HotkeyOptions.ArrowLike)),
            new TriggerData("Close Folder", HandleLeftArrow, new HotKeyConfig(KeyCode.LeftArrow, HotkeyOptions.ArrowLike))
        };

        triggers.AddRange(PageUpPageDownHelper.GetPageUpDownTriggerDatas(KeysPageUpAndDownHandler));

        triggers.Add(new TriggerData("Key Home", KeyHomeHandler, KeyCode.Home));
        triggers.Add(new TriggerData("Key End", KeyEndHandler, KeyCode.End));
        return new TriggersContainer("Common", triggers);
    }

    private void KeysPageUpAndDownHandler(bool down)
    {
        // The next offset is computed from the current offset and viewport height, so each press
        // moves roughly one viewport.
        ui.listBuilder.SetTopOffsetNow(PageUpPageDownHelper.GetNextPagePos(down,
            ui.listBuilder.GetTopOffset(),
            ui.listBuilder.GetViewportHeight()));
    }

    private void KeyHomeHandler()
    {
        ui.listBuilder.SetTopOffsetNow(0);
    }

    private void KeyEndHandler()
    {
        // Jumps to the content height as the offset target to reach the end of the list.
        ui.listBuilder.SetTopOffsetNow(ui.listBuilder.GetContentHeight());
    }

    void IConsumer.Fill(Input2Log log)
    {
        queue.Fill(log);
    }

    void HandleLeftArrow() => HandleLeftRightArrow(left: true);

    void HandleRightArrow() => HandleLeftRightArrow(left: false);

    /// <summary>
    /// Acts only on a selected category. If it is already in the requested state, nothing is
    /// toggled or re-saved.
    /// </summary>
    void HandleLeftRightArrow(bool left)
    {
        if (CanUseHotkeys() && selection.current != null)
        {
            if (selection.current is StampCategoryPresenterSpecific category)
            {
                bool toggleTo = !left;
                if (category.IsOpen != toggleTo)
                    ToggleCategoryOpen(category, toggleTo);
            }
        }
    }

    /// <summary>
    /// Down moves to the next element and up to the previous one. When nothing lies in that
    /// direction the result is not an element and the selection stays.
    /// </summary>
    void HandleArrow(bool down, IReusableData inputData)
    {
        if (FindConsecutiveElem(selection.current, next: down) is IManageStampListElement itemToSelect)
        {
            Select(itemToSelect, true);
        }
    }

    public IStampListElement FindConsecutiveElem(IStampListElement currentItem, bool next)
    {
        // Searches the elements currently in the list builder's visible list, in display order.
        return ListUtil.FindConsecutiveElem
        (ui.listBuilder.GetFullVisibleList().ConvertAll(t => t.elem),
        currentItem,
        next);
    }

    private bool TrySelectItemById(IStampDataForCreation data, bool moveScroll)
    {
        return TrySelectItemById(data.id, moveScroll);
    }

    /// <summary>
    /// Categories are checked first, then the stamps of each category in list order. The first
    /// match is selected. On no match it returns false and leaves the selection as it was.
    /// </summary>
    private bool TrySelectItemById(string id, bool moveScroll)
    {
        StampCategoryPresenterSpecific category = categories.Find(cat => cat.category.id == id);
        if (category != null)
        {
            Select(category, moveScroll);
            return true;
        }

        foreach (StampCategoryPresenterSpecific cat in categories)
        {
            StampTypePresenterSpecific found = cat.TryGetStampById(id);
            if (found != null)
            {
                Select(found, moveScroll);
                return true;
            }
        }

        return false;
    }

    private int CompareElements(StampCategoryPresenterSpecific x, StampCategoryPresenterSpecific y)
    {
        return x.Order.CompareTo(y.Order);
    }

    /// <summary>
    /// The previous selection is captured before Select overwrites it, so the mode can compare old
    /// and new items.
    /// </summary>
    void HandleStamp_Click(StampCategoryPresenterSpecific categoryModel, StampTypePresenterSpecific stampModel)
    {
        var previousSelection = selection.current;
        Select(stampModel, false);
        currentMode.HandleStamp_Click(categoryModel, stampModel, previousSelection);
    }

    void HandleCategoryModel_Click(StampCategoryPresenterSpecific categoryModel)
    {
        var previousSelection = selection.current;
        Select(categoryModel, false);
        currentMode.HandleCategoryModel_Click(categoryModel, previousSelection);
    }

    void HandleCategoryModelTriangleClick(StampCategoryPresenterSpecific categoryModel)
    {
        ToggleCategoryOpen(categoryModel, !categoryModel.IsOpen);
    }

    void ClearSelection()
    {
        Select(null, false);
    }

    /// <summary>
    /// The holder is updated before the mode is notified, so the mode sees the new selection as
    /// current. Scrolling happens only on request and never for a null item.
    /// </summary>
    void Select(IManageStampListElement item, bool moveScroll = false)
    {
        selection.Set(item);
        currentMode.HandleSelectionChanged(item);

        if (moveScroll && item != null)
            ui.listBuilder.FocusOnDrawableElement(item);
    }

    void HandleImportClick()
    {
        NativeDialogs.OpenSelectFileDialog(ImportFileCallback, _importFilter, false);
    }

    /// <summary>
    /// A cancelled dialog is ignored, and anything other than exactly one file logs an error. A
    /// failed import result does nothing further. On success the presets are handed to the importer
    /// with the project-or-app cancellation token.
    /// </summary>
    void ImportFileCallback(bool selected, string[] fileNames)
    {
        if (!selected)
        {
            return;
        }

        if (fileNames.Length != 1)
        {
            UnityEngine.Debug.LogError($"Stamps import presets error: wrong files number");
            return;
        }

        string fileName = fileNames[0];

        //load data
        ResultInfo result = vim.Marker.api.Presets.Import(fileName, out List<MarkerPreset> presets);
        if (result.IsOk)
        {
            Statistics.AddStat(StatActionType.ManageStampsImport);
            ui._importer.ImportPresets(presets, ProjectHelperShared.ProjectOrAppCancellationToken);
        }
    }

    /// <summary>
    /// The async work is wrapped in a local function so the returned task can go to
    /// HandleExceptions instead of being awaited.
    /// </summary>
    void AddDemoStamps()
    {
        async Task AddDemoStampsWithMessage()
        {
            await StampsHelper.ImportStampsIntoProject_WithMessageAsync();
        }

        AddDemoStampsWithMessage().HandleExceptions();
    }

    /// <summary>
    /// Rebuilds presenters immediately, but the empty-state mode check waits for the next Update.
    /// </summary>
    void OnModelChanged()
    {
        checkForEmptyStateNextFrame = true;
        Refresh();
    }

    /// <summary>
    /// Switches modes by whether the user owns any stamp or category. With user items, the
    /// add-default mode gives way to regular. Without any, a non-add-default mode gives way to
    /// add-default, for example after the last user stamp is deleted.
    /// </summary>
    void Update()
    {
        if (checkForEmptyStateNextFrame)
        {
            checkForEmptyStateNextFrame = false;
            if (currentMode is ManageStampsAddDefaultStamsMode && stampsProvider.HasStampOrCategoryCreatedByUser())
            {
                SetRegularMode();
            }
            if (!(currentMode is ManageStampsAddDefaultStamsMode) && !stampsProvider.HasStampOrCategoryCreatedByUser())
            {
                SetMode(AddDefaultTemplatesModeGetter);
            }
        }
    }

    void LateUpdate()
    {
        // Any drag ends on Escape, on left-button release or when the cursor is hidden. This also
        // empties the node caches between presses.
        if (Input.GetKey(KeyCode.Escape) || !Input.GetMouseButton(button: 0) || !Cursor.visible)
            ResetDragData();
        ScrollWhileDragging();
    }

    /// <summary>
    /// When GoBack has no explicit destination, FeaturesController reverts to the previous state.
    /// </summary>
    void HandleBackClick()
    {
        if (!GoBack())
        {
            aux.Singleton<FeaturesController>.Instance.RevertState(true);
        }
    }

    /// <summary>
    /// Both sheet destinations need a non-empty current sheet UUID. Without one, or for any other
    /// return mode, it returns false.
    /// </summary>
    bool GoBack()
    {
        var sheetUUID = Split.CurrentSheetGlobalContext.Instance.CurrentSheetUUID.Value;

        if (returnMode == ManageStampsUI.ReturnMode.STAMPS_2D)
        {
            if (!string.IsNullOrEmpty(sheetUUID))
            {
                LSingleton<SheetFullscreenLogic>.Instance.Open(new SheetOpenData(sheetUUID, SheetOpenData.Mode.STAMPS));
                return true;
            }
        }
        else if (returnMode == ManageStampsUI.ReturnMode.STAMPS_3D)
        {
            Scene3DHelper.LoadSceneAndOpenStamps3D(new SelectStampsMode3DPresenter.SpecificOpenData());
            return true;
        }
        else if (returnMode == ManageStampsUI.ReturnMode.SHEETS_ISSUE_TRACKER)
        {
            if (!string.IsNullOrEmpty(sheetUUID))
            {
                LSingleton<SheetFullscreenLogic>.Instance.Open(new SheetOpenData(sheetUUID, SheetOpenData.Mode.ISSUE_TRACKER));
                return true;
            }
        }
        else if (returnMode == ManageStampsUI.ReturnMode.SCENE_ISSUE_TRACKER)
        {
            LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();
            return true;
        }

        return false;
    }

    void HandleDuplicate(MarkerPreset preset)
    {
        // The statistic is recorded even if the source stamp or category can no longer be found.
        Statistics.AddStat(StatActionType.ManageStampsScreenDuplicate);
        if (preset.node_role == MarkerPreset.NodeRole.Node)
        {
            StampType basedOnStamp = stampsProvider.GetStampByGuid(preset.GUID);
            if (basedOnStamp != null)
            {
                CreateNewStamp(basedOnStamp);
                return;
            }
        }
        else if (preset.node_role == MarkerPreset.NodeRole.Folder)
        {
            MarkerPreset basedOnVimData = stampsProvider.GetCategoryByGuid(preset.GUID)?.TryGetVimData();
            if (basedOnVimData != null)
            {
                CreateNewCategory(basedOnVimData);
                return;
            }
        }
    }

    void CreateNewCategory(MarkerPreset duplicateFromCategory = null)
    {
        aux.Singleton<CreateStampCategoryMessageBox>.Instance.Open(HandleCategoryCancel,
            (string name) => { HandleCategoryCreate(name, duplicateFromCategory); });
    }

    /// <summary>
    /// An empty name is ignored. A name that exactly matches an existing category selects that
    /// category instead of creating a duplicate. A duplicate copies the source preset and then
    /// renames it.
    /// </summary>
    void HandleCategoryCreate(string name, MarkerPreset duplicateFromCategory = null)
    {
        if (!string.IsNullOrEmpty(name))
        {
            StampsCategory found = stampsProvider.GetCategories().Find(cat => cat.nameStr == name);
            if (found == null)
            {
                MarkerPreset category;
                if (duplicateFromCategory == null)
                {
                    category = new MarkerPreset(MarkerPreset.NodeRole.Folder, name);
                }
                else
                {
                    category = MarkerPreset.CreateNewBasedOn(duplicateFromCategory);
                    category.Title = name;
                }
                Statistics.AddStat(StatActionType.ManageStampsCreateCategory);
                vim.Marker.api.Presets.Add(new List<MarkerPreset>() { category });
                // The new category is looked up by GUID after Add. Selecting it only succeeds if a
                // presenter for it already exists; otherwise TrySelectItemById returns false and
                // nothing is selected.
                StampsCategory newCategory = stampsProvider.GetCategoryByGuid(category.GUID);
                if (newCategory != null)
                {
                    TrySelectItemById(newCategory.id, true);
                }
            }
            else
            {
                TrySelectItemById(found.id, true);
            }
        }
    }

    void HandleCategoryCancel()
    {

    }

    void CreateNewStamp(StampType duplicateFromStamp = null)
    {
        StampsCategory defaultCategory = DetermineDefaultCategoryForNewStamp(duplicateFromStamp);
        List<StampsCategory> allCategories = new List<StampsCategory>(stampsProvider.GetCategories());
        aux.Singleton<CreateStampTypeMessageBox>.Instance.Open(stampsProvider, false, allCategories,
            HandleCancelCreateStamp,
            (CreateStampTypeMessageBox.ReturnData data) => { HandleFinishCreateStamp(data, duplicateFromStamp); },
            defaultCategory);
    }

    /// <summary>
    /// A duplicate goes to its source's category. Otherwise it takes the selection's category. With
    /// a single presenter, a no-category selection becomes null. With several presenters, a null
    /// result falls back to the first real category.
    /// </summary>
    StampsCategory DetermineDefaultCategoryForNewStamp(StampType duplicateFromStamp)
    {
        StampsCategory defaultCategory = null;
        if (duplicateFromStamp != null)
        {
            defaultCategory = duplicateFromStamp.category;
        }
        else
        {
            if (selection.current != null)
            {
                defaultCategory = selection.current.GetCategory();
            }

            // A single presenter means the list holds only one entry, which is treated as "no real
            // categories".
            bool noCategoriesInProject = categories.Count == 1;
            bool currentSelectionIsNoCategory = defaultCategory != null && defaultCategory.IsNoCategory;
            if (noCategoriesInProject && currentSelectionIsNoCategory)
            {
                defaultCategory = null;
            }

            if (!noCategoriesInProject && defaultCategory == null)
            {
                var firstRealCategory = categories.Find(cat => !cat.category.IsNoCategory);
                if (firstRealCategory != null)
                {
                    defaultCategory = firstRealCategory.category;
                }
            }
        }

        return defaultCategory;
    }

    /// <summary>
    /// Builds one batch: an optional new folder preset followed by the stamp preset, so the folder
    /// is added before its child. A new folder is made only when none was selected and a name was
    /// typed.
    /// </summary>
    void HandleFinishCreateStamp(CreateStampTypeMessageBox.ReturnData createData, StampType duplicateFromStamp = null)
    {
        List<MarkerPreset> presets = new List<MarkerPreset>();
        MarkerPreset categoryPreset = null;
        StampsCategory selectedCategory = createData.selectedCategory;

        if (selectedCategory == null && !string.IsNullOrEmpty(createData.newCategoryName))
        {
            categoryPreset = new MarkerPreset(MarkerPreset.NodeRole.Folder, createData.newCategoryName);
            presets.Add(categoryPreset);
            Statistics.AddStat(StatActionType.ManageStampsCreateCategory);
        }

        MarkerPreset preset;
        if (duplicateFromStamp == null)
        {
            preset = new MarkerPreset(MarkerPreset.NodeRole.Node, createData.Description);
        }
        else
        {
            preset = MarkerPreset.CreateNewBasedOn(duplicateFromStamp.vimStampData);
            preset.Title = createData.Description;
        }
        preset.StampAbbr = createData.ABR;

        // Parent priority: the newly created folder, then the selected category's GUID if it has
        // one, otherwise Guid.Empty.
        Guid parentGUID = Guid.Empty;
        if (categoryPreset != null)
        {
            parentGUID = categoryPreset.GUID;
        }
        else if (selectedCategory != null && selectedCategory.TryGetGuid(out Guid categoryGuid))
        {
            parentGUID = categoryGuid;
        }
        preset.ParentGUID = parentGUID;
        Statistics.AddStat(StatActionType.ManageStampsCreateStamp);


        presets.Add(preset);

        if (presets.Count > 0)
        {
            vim.Marker.api.Presets.Add(presets);
        }

        var newStamp = stampsProvider.GetStampByGuid(preset.GUID);
        if (newStamp != null)
        {
            TrySelectItemById(newStamp, true);
        }
    }

    void HandleCancelCreateStamp()
    {

    }

    /// <summary>
    /// Persists the new state by category id, so it survives Refresh and later opens through
    /// DetermineCategoryOpenState.
    /// </summary>
    void ToggleCategoryOpen(StampCategoryPresenterSpecific categoryModel, bool open)
    {
        categoryModel.ToggleOpen(open);
        ui.listBuilder.SetDirty();

        LSingleton<LastCategoriesState>.Instance.SaveCategoryState(categoryModel.category.id, categoryModel.IsOpen);
    }

    private bool DetermineCategoryOpenState(StampsCategory category)
    {
        return LSingleton<LastCategoriesState>.Instance.GetCategoryState(category.id) ?? false;
    }

    private Stamps stampsProvider => LSingleton<Stamps>.Instance;

    StampCategoryPresenterSpecific DropToNode
    {
        get => _dropToNode;
        // Assigning the same node is a no-op. Otherwise the highlight moves from the old target to
        // the new one, and null removes it.
        set
        {
            if (_dropToNode == value)
                return;
            _dropToNode?.ToggleHighlight(false);
            _dropToNode = value;
            _dropToNode?.ToggleHighlight(true);
        }
    }

    /// <summary>
    /// Returns whether a drop target was set before clearing it.
    /// </summary>
    public bool ResetDropPosition()
    {
        bool result = DropToNode != null;
        DropToNode = null;
        return result;
    }

    public bool ResetDragData()
    {
        // ResetDropPosition runs first, so it always runs. The final | (not ||) ensures
        // ReleaseAllDraggables also runs even when the result is already true. The result is true
        // if any drop target, drag mode or draggable was cleared.
        bool result = ResetDropPosition() || isDraggingMode;

        isDraggingMode = false;
        lastPointedNode = null;

        ui.dragDemultiplexer.Output = DragDemultiplexer.OutputEnum.None;
        return result | ReleaseAllDraggables();
    }

    /// <summary>
    /// Only left-button presses on stamps are recorded; categories cast to null and store nothing.
    /// On touch devices without a mouse, the selection is set and the draggable spawned here. This
    /// sets the holder directly, so the current mode is not notified.
    /// </summary>
    public void OnInitializePotentialDrag(PointerEventData eventData)
    {
        const PointerEventData.InputButton leftMouseButton = PointerEventData.InputButton.Left;
        if (eventData.button != leftMouseButton)
            return;

        var currentNode = lastPointedNode as StampTypePresenterSpecific;
        StoreInitialPositionForNode(eventData, currentNode);

        if (UnityHelpersShared.TouchablePlatform && !Input.mousePresent)
        {
            selection.Set(currentNode);
            InitializeDraggableForNode(currentNode);
        }
    }

    public void OnBeginDrag(PointerEventData eventData)
    {      
        // Dragging is blocked while the export or delete toggle is on.
        if(currentMode.exportBtnData.state.Value || currentMode.deleteBtnData.state.Value)
        {
            return;
        }
        isDraggingMode = true;
        
        // With a mouse, spawning waits until the drag really begins, so plain clicks never create
        // a draggable.
        if (!UnityHelpersShared.TouchablePlatform || Input.mousePresent)
        {
            var currentNode = lastPointedNode;
            selection.Set(currentNode);
            InitializeDraggableForNode(currentNode);
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!isDraggingMode)
        {
            return;
        }

        RepaintDraggables(eventData);
        HighlightDropPosition(eventData);
        // Marks the event used so other handlers do not also treat this motion.
        eventData.Use();
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        isDraggingMode = false;
        ResetDragData();
    }

    /// <summary>
    /// Records where inside the stamp view the pointer landed, in the view's local space, plus its
    /// size. Without a visible view nothing is stored, and later spawning for that node is skipped.
    /// </summary>
    void StoreInitialPositionForNode(PointerEventData eventData, StampTypePresenterSpecific node)
    {
        if (node == null)
        {
            return;
        }

        var view = node.GEtView();
        if (view == null)
        {
            return;
        }

        var transform = (RectTransform)view.transform;

        UnityHelpersShared.ScreenPointToLocalPointInRectangle(transform, eventData.position, UnityHelpersShared.UICamera, out Vector2 pos);
        var initialViewRect = new Rect(pos, transform.sizeDelta);
        node2InitialViewRectCache.Add(node, initialViewRect);
    }

    void InitializeDraggableForNode(IManageStampListElement node)
    {
        if (node == null)
        {
            return;
        }

        // Without a stored grab rect no draggable is spawned, which covers nodes pressed before
        // the drag caches were last cleared.
        if (!node2InitialViewRectCache.TryGetValue(node, out Rect initialViewRect))
        {
            return;
        }

        var draggable = SpawnDraggable(node);
        var transform = draggable.transform as RectTransform;

        transform.position = initialViewRect.position;
        transform.sizeDelta = initialViewRect.size;
    }

    /// <summary>
    /// Reuses the cached view for a node or spawns and caches a new one. Both paths leave the using
    /// block, so the disposer's reparent under dragablesHolder covers either view.
    /// </summary>
    DragableView SpawnDraggable(IManageStampListElement node)
    {
        DragableView view = GetDraggableView(node);

        using (new aux.ActionDisposer(() =>
        {
            if (view == null)
            {
                return;
            }

            view.transform.SetParent(ui.dragablesHolder, false);
        }))
        {
            if (view != null)
            {
                return view;
            }

            view = ui.dragableViewPrefab.Spawn();
            view.name = $"{node.id}.dragable";

            node2draggableViewCache.Add(node, view);

            return view;
        }
    }

    public bool ReleaseAllDraggables()
    {
        // Returns whether any draggable existed, and empties both caches so the next press starts
        // fresh.
        bool result = node2draggableViewCache.Count > 0;

        foreach (var item in node2draggableViewCache)
        {
            item.Value.Release();
        }
        node2draggableViewCache.Clear();
        node2InitialViewRectCache.Clear();

        return result;
    }

    DragableView GetDraggableView(IManageStampListElement node)
    {
        if (node == null)
        {
            return null;
        }

        if (node2draggableViewCache.TryGetValue(node, out DragableView view))
        {
            return view;
        }
        return null;
    }

    /// <summary>
    /// Moves each draggable by the pointer's offset from its original grab point, measured in the
    /// draggable's own space. Example: grab at (10,-5), pointer now at (30,-5), so it shifts by
    /// (20,0) and the grab point sits under the pointer again.
    /// </summary>
    void RepaintDraggables(PointerEventData eventData)
    {
        foreach (var node2viewPair in node2draggableViewCache)
        {
            var node = node2viewPair.Key;
            var view = node2viewPair.Value;

            if (!node2InitialViewRectCache.TryGetValue(node, out Rect initialViewRect))
            {
                continue;
            }

            var transform = (RectTransform)view.transform;
            UnityHelpersShared.ScreenPointToLocalPointInRectangle(transform, eventData.position, UnityHelpersShared.UICamera, out Vector2 pos);

            transform.anchoredPosition += pos - initialViewRect.position;
        }
    }

    /// <summary>
    /// Clears the old target first. Targets only appear over the scroll viewport. The hovered list
    /// is scanned from last to first, and the first category or stamp view found announces itself
    /// as ready to drop. Empty viewport space falls back to the last category.
    /// </summary>
    void HighlightDropPosition(PointerEventData eventData)
    {
        ResetDropPosition();
        if (!isDraggingMode)
        {
            return;
        }

        if (!eventData.hovered.Contains(ui.scrollViewport.gameObject))
        {
            return;
        }

        for (int i = eventData.hovered.Count - 1; i >= 0; i--)
        {
            StampCategoryView categoryView = eventData.hovered[i].GetComponent<StampCategoryView>();
            if (categoryView != null)
            {
                categoryView.FireOnReadyToDrop();
                return;
            }

            var stampView = eventData.hovered[i].GetComponent<StampTypeView>();
            if (stampView != null)
            {
                stampView.FireOnReadyToDrop();
                return;
            }
        }

        DropToNode = categories?.Count > 0 ? categories[categories.Count - 1] : null;
    }

    /// <summary>
    /// Presses are forwarded to the demultiplexer only while not dragging, so a drag in progress is
    /// not restarted.
    /// </summary>
    private void Stamp_OnPointerDownWasOccurredHandler(PointerEventData eventData, StampTypePresenterSpecific presenter)
    {
        if (isDraggingMode)
            return;

        ui.dragDemultiplexer.OnPointerDown(eventData);
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            lastPointedNode = presenter;
        }
    }

    private void Stamp_OnPointerUpWasOccurredHandler(PointerEventData eventData, StampTypePresenterSpecific presenter)
    {
        if (isDraggingMode)
            return;

        ui.dragDemultiplexer.OnPointerUp(eventData);

        if (eventData.button == PointerEventData.InputButton.Left)
        {
            lastPointedNode = null;
        }
    }

    /// <summary>
    /// Scrolls by 24 units per frame while dragging inside 24-unit bands at the top and bottom of
    /// the viewport. Local y is negated so it grows downward. Example: height 300 puts the lower
    /// band past 276; y 10 decreases the offset, y 290 increases it, y 150 does nothing. Pointers
    /// outside the viewport's width never scroll.
    /// </summary>
    void ScrollWhileDragging()
    {
        if (!isDraggingMode)
        {
            return;
        }

        if (!UnityHelpersShared.ScreenPointToLocalPointInRectangle(ui.scrollViewport, Input.mousePosition, UnityHelpersShared.UICamera, out Vector2 pos))
        {
            return;
        }

        var scrollViewport = ui.scrollViewport;

        var rect = scrollViewport.rect;

        if (pos.x < 0 || pos.x > rect.width)
        {
            return;
        }

        float topBorder = 24;
        float bottomBorder = topBorder;

        float bottomViewportBorder = rect.height - topBorder;
        pos.y *= -1;

        if (pos.y > bottomBorder && pos.y < bottomViewportBorder)
        {
            return;
        }

        float scrollValue = ui.listBuilder.GetTopOffset();
        float scrollStep = 24;
        if (pos.y < bottomBorder)
        {
            scrollValue -= scrollStep;
        }
        else if (pos.y > bottomViewportBorder)
        {
            scrollValue += scrollStep;
        }

        ui.listBuilder.SetTopOffsetNow(scrollValue);
        ui.listBuilder.SetDirty();
    }

    /// <summary>
    /// Uses the same hover scan as HighlightDropPosition, so the drop lands where the highlight was
    /// shown, including the last-category fallback.
    /// </summary>
    public void OnDrop(PointerEventData eventData)
    {
        if (!isDraggingMode)
        {
            return;
        }

        if (!eventData.hovered.Contains(ui.scrollViewport.gameObject))
        {
            return;
        }

        for (int i = eventData.hovered.Count - 1; i >= 0; i--)
        {
            StampCategoryView categoryView = eventData.hovered[i].GetComponent<StampCategoryView>();
            if (categoryView != null)
            {
                categoryView.FireOnDropEvnt();
                return;
            }

            var stampView = eventData.hovered[i].GetComponent<StampTypeView>();
            if (stampView != null)
            {
                stampView.FireOnDropEvnt();
                return;
            }
        }

        if (categories != null && categories.Count > 0)
        {
            var category = categories[categories.Count - 1];
            Category_OnDropWasOccurredHandler(category.category);
        }
    }

    /// <summary>
    /// Moves the selected stamp, which drag start set to the dragged node. Category selections and
    /// a null target are ignored.
    /// </summary>
    private void Category_OnDropWasOccurredHandler(StampsCategory newCategory)
    {
        if (!(selection.current is StampTypePresenterSpecific model)) return;
        if (newCategory == null) return;

        StampType stamp = model.stamp;
        stampsProvider.MoveStampToCategory(stamp, newCategory);

    }

    private void Category_OnReadyToDropWasOccurredHandler(StampCategoryPresenterSpecific model)
    {
        DropToNode = model;
    }


    /// <summary>
    /// Shows the missing parts of the category's preset; confirming removes exactly that captured
    /// list from the preset.
    /// </summary>
    void HandleCategoryBrokenClick(StampCategoryPresenterSpecific model)
    {
        var preset = model.TryGetCategoryData();

        var missings = StampBrokenHelper.TryGetMissingsInPreset(preset);

        brokenStampMessage.Show(model.category, missings, () =>
        {
            StampBrokenHelper.RemoveMissingsFromPreset(preset, missings);
        });
    }

    /// <summary>
    /// Same flow as for categories, applied to a single stamp's preset.
    /// </summary>
    void HandleStampBrokenClick(StampTypePresenterSpecific model)
    {
        var preset = model.TryGetStampData();

        var missings = StampBrokenHelper.TryGetMissingsInPreset(preset);

        brokenStampMessage.Show(model.stamp, missings, () =>
        {
            StampBrokenHelper.RemoveMissingsFromPreset(preset, missings);
        });
    }

    /// <summary>
    /// Evaluates to true only for a non-local project where the user holds the regular-issue
    /// management right; feeds the checkbox's enabled state.
    /// </summary>
    class CanShowDisableRegularIssueCheckbox : EventedProperty<bool>
    {
        bool IsLocalProject;
        bool HasManageProjectRights;

        public CanShowDisableRegularIssueCheckbox()
        {
            // The observer is created outside the Unity lifecycle, so Awake is called by hand
            // before it reports rights.
            var obs = new ProjectRightsObserver(OP.Issue_ManageRegularIssuesState);
            obs.Awake();

            obs.SetHandlerAndCall(ManageProjectRightsChangedHandler);

            LoadedProject.OnProjectWasChanged += OnLoadedProjectChangedHandler;
        }

        void OnLoadedProjectChangedHandler(ralveto.Project from, ralveto.Project to)
        {
            // A null new project is ignored, so the last local/remote value is kept.
            if (to != null)
            {
                IsLocalProject = to.IsLocal;
                Refresh();
            };
        }

        void ManageProjectRightsChangedHandler(bool value)
        {
            HasManageProjectRights = value;
            Refresh();
        }

        void Refresh()
        {
            Value = !IsLocalProject && HasManageProjectRights;
        }
    }
}
