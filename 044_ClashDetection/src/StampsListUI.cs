/*
 * Builds and keeps the side list of stamp categories up to date. Refresh rebuilds category
 * presenters from the copied, recent and project categories, keeps their order and open state, and
 * shows the no-stamps panels when the project has no user-made stamps or categories. It switches
 * between full, grid and collapsed layouts and turns clicks and drag gestures into its own events.
 * Awake wires gestures, view pools, toggles and panels; Actiate subscribes to data changes and
 * refreshes; Deactivate unsubscribes and releases every presenter. The one categories list is
 * handed to listBuilder and the gesture handler and is only changed in place, never replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using ui6;
using ui5;
using UnityEngine;
using UnityEngine.UI;

public class StampsListUI : MonoBehaviour
{
    [SerializeField] private GameObject container;
    [SerializeField] private AddDefaultStampPanels addDefaultStampPanels;

    [SerializeField] private GameObject regularListContainer;
    [SerializeField] private ButtonToggle5 listModeToggle, gridModeToggle, collapsedToggle;
    [SerializeField] private LayoutElement regularListWidthElement;

    [SerializeField] private GeneralStampsListBuilder listBuilder;
    [SerializeField] private StampTypeView stampPrefab;
    [SerializeField] private StampCategoryView categoryPrefab;

    [SerializeField] private GUIGesturesHandler5 stampsListGuiBlocker5;
    [SerializeField] private ScrollRect scrollRect;

    /// <summary>
    /// Sorted by each presenter's Order at the end of every Refresh.
    /// </summary>
    [NonSerialized] private List<StampCategoryPresenterGeneral> categories = new List<StampCategoryPresenterGeneral>();
    
    /// <summary>
    /// Events start with empty handlers, so they are raised below without null checks.
    /// </summary>
    public event OnStampClick OnStampClickedForCreation = (a, b, c) => { };
    public event OnStampClick OnStampDragStart = (a, b, c) => { };
    public event OnStampDrop OnStampDragFinish = (a, b, c, d) => { };
    public event Action<Vector2> OnStampDragUpdate = a => { };
    public event Action OnStampDragCancel = () => { };
    public event Action OnClickedOnEmptySpace = () => { };
    
    private StampDragSelectorGestureHandler stampSelectorGestureHandler;
    /// <summary>
    /// Created on first access, with the shared categories list; Awake's first access builds it.
    /// </summary>
    public StampDragSelectorGestureHandler StampSelectorGestureHandler
    {
        get
        {
            if (stampSelectorGestureHandler != null)
            {
                return stampSelectorGestureHandler;
            }

            stampSelectorGestureHandler = new StampDragSelectorGestureHandler(stampsListGuiBlocker5, categories);
            return stampSelectorGestureHandler;
        }
    }
    
    public bool StampIsCurrentlyDragged => StampSelectorGestureHandler.IsStampCurrentlyDragged;

    private LastCategoriesState lastCategoriesState => LSingleton<LastCategoriesState>.Instance;
    private ToggleHolder<ITogglable> selection = new ToggleHolder<ITogglable>();

    public event Action OnAddDemoStamps = () => { };
    public event Action OnCreateStamp = () => { };
    public event Action OnManageStamps = () => { };

    private enum Mode
    {
        NO_STAMPS,
        STAMPS_LIST,
    }

    private Mode mode = Mode.STAMPS_LIST;
    /// <summary>
    /// Tells the collapse toggle whether expanding returns to full or grid mode.
    /// </summary>
    private bool previousNotCollapsedModeWas_FULL_LIST = true;
    private StampListMode currentListMode = StampListMode.FULL_LIST;
    /// <summary>
    /// Reset on project unload, but not on app quit; the next Refresh opens the first non-empty
    /// category once.
    /// </summary>
    private bool firstLaunchSinceProjectChange = true;
    
    public delegate void OnStampClick(IStampDataForCreation stampData, StampType addToRecent, StampCategoryType categoryType);
    public delegate void OnStampDrop(Vector2 mousePos, IStampDataForCreation stampData, StampType addToRecent, StampCategoryType categoryType);

    public StampListMode GetCurrentMode()
    {
        return currentListMode;
    }
    
    /// <summary>
    /// Widths for the regular list's layout element; collapsed mode is narrower than the others.
    /// </summary>
    public static int widthInNoStampsMode = 256;
    public static int widthInListMode = 256;
    public static int widthInCollapsedMode = 85;

    private readonly EventedProperty<bool> _isVisible = new EventedProperty<bool>();
    public IGetEventedProperty<bool> IsVisible => _isVisible;

    private readonly EventedProperty<bool> _isCollapsed = new EventedProperty<bool>();
    public IGetEventedProperty<bool> IsCollapsed => _isCollapsed;

    private void Awake()
    {
        // drag events
        StampSelectorGestureHandler.OnDragStampGesturePerformed += List_OnStampSelectByDrag;
        StampSelectorGestureHandler.OnDropStampGesturePerformed += List_StampDropped;
        StampSelectorGestureHandler.OnDragStampUpdate += List_OnStampDragUpdate;
        StampSelectorGestureHandler.OnDragStampCancel += List_OnStampDragCancel;
        StampSelectorGestureHandler.OnTryClickOnEmptySpace += List_OnTryClickOnEmptySpace;

        // The list mode is restored from persisted settings.
        var currentMode = settings.StampListMode;
        categoryPrefab.GAME_OBJ.CreatePool(5);
        stampPrefab.GAME_OBJ.CreatePool(10);
        // listBuilder gets the same categories list that Refresh fills.
        listBuilder.LinkList(categories, currentMode);

        LoadedProject.OnProjectWillUnloaded += LoadedProject_OnProjectWillUnloaded;

        collapsedToggle.clickCallback += CollapseToggle_clickCallback;
        gridModeToggle.clickCallback += GridModeToggle_clickCallback;
        listModeToggle.clickCallback += ListModeToggle_clickCallback;

        addDefaultStampPanels.OnAddDemoStamps += () => { OnAddDemoStamps(); };
        addDefaultStampPanels.OnCreateStamp += () => { OnCreateStamp(); };
        addDefaultStampPanels.OnManageStamps += () => { OnManageStamps(); };

        // Starts in the list mode; the first Refresh switches to the no-stamps panels if the
        // project has no user stamps.
        SetMode(Mode.STAMPS_LIST);
        SetListMode(currentMode);
    }

    public void ToggleVisible(bool visible)
    {
        container.SetActive(visible);
        _isVisible.Value = visible;
        stampSelectorGestureHandler.ResetGesture();
    }

    /// <summary>
    /// Subscribes before refreshing, so later data changes trigger further refreshes.
    /// </summary>
    public void Actiate()
    {
        Subscribe();
        listBuilder.IsActive = true;
        Refresh();
    }

    /// <summary>
    /// Unsubscribes first, so no data event rebuilds presenters while the builder releases them and
    /// the list is cleared.
    /// </summary>
    public void Deactivate()
    {
        Unsubscribe();
        listBuilder.Release();
        categories.Clear();
        ClearSelection();
        listBuilder.IsActive = false;
    }

    private void Subscribe()
    {
        // Removing first means repeated activation never leaves handlers attached twice.
        Unsubscribe();
        data.OnRecentChanged += HandleRecentChanged;
        data.OnChanged += HandleStampsChanged;
        copiedStamps.OnChanged += HandleOnlyCopiedChanged;
    }

    private void Unsubscribe()
    {
        data.OnRecentChanged -= HandleRecentChanged;
        data.OnChanged -= HandleStampsChanged;
        copiedStamps.OnChanged -= HandleOnlyCopiedChanged;
    }

    public void ClearSelection()
    {
        selection.Set(null);
    }

    /// <summary>
    /// For example, COLLAPSED_LIST gives 85; full and grid give 256.
    /// </summary>
    private int RegularListWidth
    {
        get
        {
            if (currentListMode == StampListMode.COLLAPSED_LIST)
            {
                return widthInCollapsedMode;
            }

            return widthInListMode;
        }
    }
    
    public int Width
    {
        get
        {
            if (mode == Mode.STAMPS_LIST)
            {
                return RegularListWidth;
            }

            return widthInNoStampsMode;
        }
    }
    
    /// <summary>
    /// In NO_STAMPS the regular list is hidden and the panel depends on the manage-stamps rights
    /// flag.
    /// </summary>
    private void SetMode(Mode mode)
    {
        this.mode = mode;
        regularListContainer.SetActive(mode == Mode.STAMPS_LIST);

        if (mode == Mode.STAMPS_LIST)
        {
            addDefaultStampPanels.Close();
            return;
        }

        if (RuntimeProperties.Instance.ManageStampsInteractableFlags.Value)
        {
            addDefaultStampPanels.ShowHasRightsPanel();
            return;
        }

        addDefaultStampPanels.ShowNoRightsPanel();
    }
    
    private void SetListMode(StampListMode mode)
    {
        // Remembered only when entering collapsed mode: going from GRID_LIST stores false, so
        // expanding returns to grid. At startup currentListMode is FULL_LIST, so a saved collapsed
        // mode expands to full.
        if (mode == StampListMode.COLLAPSED_LIST)
        {
            previousNotCollapsedModeWas_FULL_LIST = currentListMode == StampListMode.FULL_LIST;
        }

        currentListMode = mode;
        // Persisted, so the next Awake restores it.
        settings.StampListMode = mode;
        listBuilder.RefreshViewMode(mode);
        foreach (var categoryView in categories)
        {
            categoryView.RefreshLayoutMode(mode);
        }

        // Collapsed mode hides the list and grid toggles, leaving only the collapse toggle.
        listModeToggle.gameObject.SetActive(mode != StampListMode.COLLAPSED_LIST);
        gridModeToggle.gameObject.SetActive(mode != StampListMode.COLLAPSED_LIST);
        listModeToggle.SetState(mode == StampListMode.FULL_LIST);
        gridModeToggle.SetState(mode == StampListMode.GRID_LIST);
        collapsedToggle.SetState(mode == StampListMode.COLLAPSED_LIST);
        regularListWidthElement.minWidth = RegularListWidth;
        _isCollapsed.Value = mode == StampListMode.COLLAPSED_LIST;
    }

    private void CollapseToggle_clickCallback()
    {
        // IsOn is read as the current collapsed state: when on, the list expands to the remembered
        // mode; when off, it collapses.
        if (collapsedToggle.IsOn)
        {
            SetListMode(previousNotCollapsedModeWas_FULL_LIST ? StampListMode.FULL_LIST : StampListMode.GRID_LIST);
        }
        else
        {
            SetListMode(StampListMode.COLLAPSED_LIST);
        }
    }

    private void GridModeToggle_clickCallback()
    {
        // Clicking a toggle that is already on does nothing.
        if (!gridModeToggle.IsOn)
        {
            SetListMode(StampListMode.GRID_LIST);
        }
    }
    
    private void ListModeToggle_clickCallback()
    {
        if (!listModeToggle.IsOn)
        {
            SetListMode(StampListMode.FULL_LIST);
        }
    }

    private void LoadedProject_OnProjectWillUnloaded(ralveto.Project arg1, bool onAppQuit)
    {
        // An unload caused by quitting the app leaves the flag unchanged.
        if (onAppQuit == false)
        {
            firstLaunchSinceProjectChange = true;
        }
    }

    private void List_StampDropped(Vector2 dragEndPos, StampCategoryPresenterGeneral category, StampTypePresenterGeneral stampModel)
    {
        // Forwards the drop position, the stamp data, its StampType from TryGetStamp, and the
        // category type.
        OnStampDragFinish(dragEndPos, stampModel.stamp, stampModel.stamp.TryGetStamp(), category.category.type);
    }
    
    private void List_OnStampDragUpdate(Vector2 mousePos)
    {
        OnStampDragUpdate(mousePos);
    }
    
    private void List_OnStampDragCancel()
    {
        OnStampDragCancel();
    }
    
    /// <summary>
    /// The click position is not forwarded.
    /// </summary>
    private void List_OnTryClickOnEmptySpace(Vector2 mousePos)
    {
        OnClickedOnEmptySpace();
    }
    
    private void HandleStampsChanged()
    {
        Refresh();
    }

    /// <summary>
    /// If a presenter for the copied category exists, it is updated in place and the list marked
    /// dirty; otherwise a full Refresh runs so the category can be added.
    /// </summary>
    private void HandleOnlyCopiedChanged()
    {
        var copyCategoryData = copiedStamps;
        var concreteCategory = categories.Find(cat => cat.IsThisCategoryHolder(copyCategoryData));
        if (concreteCategory != null)
        {
            concreteCategory.RefreshData(copyCategoryData);
            listBuilder.SetDirty();
            return;
        }
        Refresh();
    }

    /// <summary>
    /// Same in-place update as for copies, here for the recent category.
    /// </summary>
    private void HandleRecentChanged()
    {
        var recentCategoryData = data.recentStamps;
        var concreteCategory = categories.Find(cat => cat.IsThisCategoryHolder(recentCategoryData));
        if (concreteCategory != null)
        {
            concreteCategory.RefreshData(recentCategoryData);
            listBuilder.SetDirty();
            return;
        }

        Refresh();
    }

    private Stamps data => LSingleton<Stamps>.Instance;
    private CopiedStamps copiedStamps => LSingleton<CopiedStamps>.Instance;
    protected settings.ApplicationOptions settings => Singleton<SettingsService>.Instance.CurrentSettings;
    
    /// <summary>
    /// Marks the list dirty only after presenters are matched, removed, created and sorted.
    /// </summary>
    private void Refresh()
    {
        SetMode(data.HasStampOrCategoryCreatedByUser() ? Mode.STAMPS_LIST : Mode.NO_STAMPS);

        var categoriesDatas = new System.Collections.Generic.List<IGeneralCategoryData>();

        // Taken before rebuilding, so a copy category that appears in this pass opens by default.
        var isCopiedVisible = categories.Exists(cat => cat.category.type == StampCategoryType.COPY);
        
        // The data order is copies (only when non-empty), then recent, then project categories;
        // each position becomes the presenter's Order.
        if (copiedStamps.Count > 0)
        {
            categoriesDatas.Add(copiedStamps);
        }

        categoriesDatas.Add(data.recentStamps);

        foreach (var cats in data.GetCategories())
        {
            categoriesDatas.Add(cats);
        }

        // Matched presenters get fresh data and their position as Order; each returned index is a
        // position in categoriesDatas that gets a new presenter below.
        var newIndexes = UIHelperShared.CheckNewAndDeleted(categories, categoriesDatas, 
            (presenter, categoryData) => presenter.IsThisCategoryHolder(categoryData),
            (presenter, categoryData, index) =>
            {
                presenter.RefreshData(categoryData);
                presenter.Order = index;
            });

        // Presenters whose isExist is false are released with their children and dropped.
        categories.RemoveAll(elem =>
        {
            if (elem.isExist == false)
            {
                elem.ReleaseWithChildren();
                return true;
            }

            return false;
        });
 
        foreach (var newCatIndex in newIndexes)
        {
            var categoryData = categoriesDatas[newCatIndex];
            var stampModelPresenterCreateData = GetCreateData(categoryData, currentListMode);

            // Order is the position in categoriesDatas, so the later sort follows data order.
            var categoryModel = new StampCategoryPresenterGeneral(stampModelPresenterCreateData) { Order = newCatIndex };
            var state = DetermineCategoryOpenState(categoryData.id, categoryData.type, isCopiedVisible);
            categoryModel.ToggleOpen(state);

            // A click on the header and a click on its triangle both toggle the category open or
            // closed.
            categoryModel.OnClick += () => CategoryModel_OnClick(categoryModel);
            categoryModel.OnTriangleClick += () => CategoryModel_OnClick(categoryModel);
            categoryModel.OnStampClick += st => CategoryModel_OnStampClick(categoryModel, st);
            
            categories.Add(categoryModel);
        }

        // Runs on the first refresh after a project change, before the sort below.
        if (firstLaunchSinceProjectChange)
        {
            firstLaunchSinceProjectChange = false;
            OpenFistNotEmptyCategory();
        }
        
        categories.Sort(CompareElements);

        listBuilder.SetDirty();
    }

    private StampCategoryPresenterCreateDataGeneral GetCreateData(IGeneralCategoryData categoryData, StampListMode layoutMode)
    {
        var stampModelPresenterCreateData = new StampCategoryPresenterCreateDataGeneral
        {
            categoryData = categoryData,
            categoryPrefab = categoryPrefab,
            stampPrefab = stampPrefab,
            layoutMode = layoutMode,
            viewMode = ManageStampsUI.ViewMode.REGULAR,
            createFunc = CreatePresenterFunc,
            isMultiselected = false
        };
        return stampModelPresenterCreateData;
    }

    private StampTypePresenterGeneral CreatePresenterFunc(StampTypePresenterCreateData<IStampDataForList> data)
    {
        return new StampTypePresenterGeneral(data);
    }
    
    private int CompareElements(StampCategoryPresenterGeneral x, StampCategoryPresenterGeneral y)
    {
        return x.Order.CompareTo(y.Order);
    }

    /// <summary>
    /// For example, a copy category appearing for the first time opens. Otherwise the saved state
    /// wins. Without one, NO_CATEGORY and COPY open and all other categories stay closed.
    /// </summary>
    private bool DetermineCategoryOpenState(string categoryId, StampCategoryType type, bool copiedWasVisible)
    {
        if (type == StampCategoryType.COPY && copiedWasVisible == false)
        {
            return true;
        }

        var state = lastCategoriesState.GetCategoryState(categoryId);
        if (state != null)
        {
            return (bool) state;
        }

        if (type == StampCategoryType.NO_CATEGORY || type == StampCategoryType.COPY)
        {
            return true;
        }

        return false;
    }

    private void OpenFistNotEmptyCategory()
    {
        // The first category holding at least one stamp is opened, and that state is saved.
        var catIndex = categories.FindIndex(cat => cat.Count > 0);
        if (catIndex >= 0)
        {
            ToggleCategoryOpen(categories[catIndex], true);
        }
    }

    private void CategoryModel_OnStampClick(StampCategoryPresenterGeneral categoryModel, StampTypePresenterGeneral stampModel)
    {
        selection.Set(stampModel);
        StampType addToRecent = null;
        // StampType is looked up from the list data and passed along with it.
        addToRecent = stampModel.stamp.TryGetStamp();

        OnStampClickedForCreation(stampModel.stamp, addToRecent, categoryModel.category.type);
    }
    
    private void List_OnStampSelectByDrag(StampCategoryPresenterGeneral categoryModel, StampTypePresenterGeneral stampModel)
    {
        selection.Set(stampModel);
        StampType addToRecent = null;
        addToRecent = stampModel.stamp.TryGetStamp();
        
        OnStampDragStart(stampModel.stamp, addToRecent, categoryModel.category.type);

        // Ends the ScrollRect's drag, so the list stops scrolling with the pointer once a stamp
        // drag starts.
        scrollRect.OnEndDrag(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
    }

    private void CategoryModel_OnClick(StampCategoryPresenterGeneral categoryModel)
    {
        ToggleCategoryOpen(categoryModel, !categoryModel.IsOpen);
    }

    /// <summary>
    /// The open state is saved by category id and restored by DetermineCategoryOpenState on later
    /// rebuilds.
    /// </summary>
    private void ToggleCategoryOpen(StampCategoryPresenterGeneral categoryModel, bool state)
    {
        categoryModel.ToggleOpen(state);
        lastCategoriesState.SaveCategoryState(categoryModel.category.id, categoryModel.IsOpen);
        listBuilder.SetDirty();
    }
}
