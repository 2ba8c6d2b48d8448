/*
 * Runs a panel that lists appearance sets, with one presenter per set kept in the presenters list,
 * whose order is the display order. API events (added, changed, deleted, home changed, reordered)
 * keep that list in step with the set store. Selection comes from clicks (plain, ctrl, shift range
 * from a pivot), arrow keys, Ctrl+A and the main checkbox, and every count change flows through
 * RefreshCountSelected into the checkbox and button state. The context menu is rebuilt from the
 * current selection and feeds import, export, sharing, renaming, deleting and setting the home
 * set. Drag-and-drop reordering, sorting and deletions write a GUID-to-position map back through
 * GetOrderMap and Reorder, and isOrderDirty defers that write to the next update tick while the
 * panel is visible.
 */
using amazon.lib;
using aux;
using input2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ralveto;
using vim;
using Vector2 = UnityEngine.Vector2;

public class AppearanceTemplatesController : IAdvancedGestureHandler
{
    public static AppearanceTemplatesController Instance { get => LSingleton<AppearanceTemplatesController>.Instance; }
    public static bool CanChangeSharedAppearanceSets { get => RuntimeProperties.Instance.IsManageAppearanceTemplatesEnabled.Value; }
    /// <summary>
    /// Sharing additionally requires a project that is not local, so on a local project the
    /// Share/Unshare menu items never appear.
    /// </summary>
    public static bool CanShareApperanceSets { get => RuntimeProperties.Instance.IsManageAppearanceTemplatesEnabled.Value && LoadedProject.Instance.IsLocal == false; }

    public event System.Action OnInteracted;
    public event System.Action OnOpenAppearanceProfilerRequested;

    private AppearanceTemplatesViewer viewer { get => Singleton<AppearanceTemplatesViewer>.Instance; }
    private vim.MarkerAPI.AppearSetsAPI api { get => vim.Marker.api.AppearSets; }
    /// <summary>
    /// Mirrors the canvas state set in SetIsVisible, and OnUpdateHandler only ticks drag handling
    /// and flushes a dirty order while this is true.
    /// </summary>
    private bool isActive { get => viewer.canvas.enabled; }

    /// <summary>
    /// Display order of the panel and the order written by SaveNewOrderMap; the same list instance
    /// is handed to the list builder and to CanSetHomeSetProp, so they see every add, remove and
    /// sort made here.
    /// </summary>
    private List<AppearanceSetPresenter> presenters = new List<AppearanceSetPresenter>();

    private const string exportedFileExt = "aptmpl";
    /// <summary>
    /// Anchor for shift-range selection and arrow navigation; set by non-shift selection, arrow
    /// moves and drops, cleared on project change, and treated as index 0 by SelectPresenter when
    /// it is not among the visible rows.
    /// </summary>
    private AppearanceSetPresenter pivot;
    private DragAndDropHelper dragAndDropHelper;

    private Vector2 lastDragMousePos;

    private List<AppProfiler.DropdownOptions> rightClickContextMenuOptions;
    private Properties.InputWindow.Connector inputWindowConnector;
    /// <summary>
    /// Only RefreshCountSelected writes this, so code that changes selection with refresh disabled
    /// must call it afterwards or the checkbox, menu button and single-selection checks go stale.
    /// </summary>
    private EventedProperty<int> countSelectedPresenters;
    /// <summary>
    /// True only between EnableDragGhost (which needs a non-empty list) and DisableDragGhost; Drag
    /// and EndDragHandler act only while it is set.
    /// </summary>
    private bool dragStarted;

    private List<TriggerData> triggers;
    private bool canCallRightclickMenu = true;
    private CanSetHomeSetProp canSetHomeSetProp;
    private AppearanceSetPresenter lastPressedSet;
    private SelInspector.ScrollOnBorder scrollOnBorder;
    private Dictionary<string, string> importFilter;
    /// <summary>
    /// Set when added or removed sets make the stored order map differ from the list, and cleared
    /// by SaveNewOrderMap or ApplyCurrentOrderMap.
    /// </summary>
    private bool isOrderDirty;
    private IsContextMenuButtonInteractable isContextMenuButtonInteractable = new IsContextMenuButtonInteractable();
    private FilterImpl<string> filter = new FilterImpl<string>();
    private UpDownArrowsConsumer verticalArrowsConsumer;

    public AppearanceTemplatesController()
    {
        this.Init();
    }

    /// <summary>
    /// Order matters here: the presenter list is linked to the list builder before presenters are
    /// loaded, and countSelectedPresenters exists before InitToolbar subscribes to it. The loading
    /// path (ReloadAppearanceSets, AddPresenter) never calls RefreshCountSelected, which is what
    /// lets canSetHomeSetProp be created only afterwards.
    /// </summary>
    private void Init()
    {
        LoadedProject.OnProjectWasChanged += this.LoadedProject_OnChanged;
        inputWindowConnector = new Properties.InputWindow.Connector("Appearance Templates");
        rightClickContextMenuOptions = new List<AppProfiler.DropdownOptions>();

        viewer.ListBuilder.LinkList(new ui6.ElementsHolderCustom<AppearanceSetPresenter>(presenters));
        viewer.OnUpdateEvent += OnUpdateHandler;
        countSelectedPresenters = new EventedProperty<int>(0);
        InitToolbar();
        viewer.ButtonMainCheckbox.OnClicked += this.Viewer_MainCheckboxClickHandler;
        viewer.ClickNowhere.onClick.AddListener(this.ClickNowhereHandler);
        viewer.RightClickArea.onRightClick += this.RightClickHandler;
        api.OnChanged += API_OnChangedSets;
        api.OnAdded += API_OnAddedSet;
        api.OnDeleted += this.API_OnRemovedSets;
        api.OnHomeChanged += this.API_OnHomeSetChanged;
        api.OnReordered += this.API_OnReordered;

        if (LoadedProject.Instance != null)
        {
            this.ReloadAppearanceSets();
        }

        viewer.TabletContentHeader.SetActive(RuntimePropertiesShared.IsTablet.Value);
        this.InitHotkeys();

        // GlobalObservers_IsChangeOperationsEnabledChanged drives the right-click permission, the
        // context menu button and the import button from this property.
        aux.TypeHelperShared.SetHandlerAndCall(RuntimeProperties.Instance.IsChangeOperationsEnabled, GlobalObservers_IsChangeOperationsEnabledChanged);
        this.canSetHomeSetProp = new CanSetHomeSetProp(this.presenters);
        aux.TypeHelperShared.SetHandlerAndCall(this.canSetHomeSetProp, value =>
        {
            viewer.ButtonSetHomeSet.interactable = value;
        });
        // Fed the drag position in Drag so the list scrolls while a row is dragged across it.
        scrollOnBorder = new SelInspector.ScrollOnBorder(viewer.ListBuilder.scrollView, viewer.ListBuilder.scrollView.viewport, 0.1f, false, true);
        // Pattern-to-pattern map passed to the open-file dialog in ImportAppearanceSets, limiting
        // it to the export extension.
        importFilter = new Dictionary<string, string>()
        {
            { $"*.{exportedFileExt}", $"*.{exportedFileExt}" }
        };
        aux.TypeHelperShared.SetHandlerAndCall(this.isContextMenuButtonInteractable, (value) =>
        {
            viewer.ButtonContextMenu.interactable = value;
        });
        // The helper calls DragStartHandler when a drag begins; the end callback ignores its bool
        // argument and always runs EndDragHandler.
        dragAndDropHelper = new DragAndDropHelper(this.DragStartHandler, (bool _) => EndDragHandler());

        filter.OnFilterChanged += RefreshFilter;
        filter.ConnectRequest(new StringFilterRequest5(viewer.Filter, 0));
        // When the manager starts applying a set, the selection jumps to that set's row (see
        // ApplyingAppearanceSetHandler).
        AppearanceTemplatesManager.Instance.OnStartApplyingAppearSet += ApplyingAppearanceSetHandler;
    }

    public IGestureHandler GetGestureBlocker()
    {
        return viewer.GestureHandler;
    }

    /// <summary>
    /// Enabling the canvas also makes isActive true, which resumes drag ticking and dirty-order
    /// flushing in OnUpdateHandler.
    /// </summary>
    public void SetIsVisible(bool value)
    {
        viewer.canvas.enabled = value;
        this.viewer.ListBuilder.IsActive = value;

        if (value)
        {
            OnInteracted?.Invoke();
        }
    }

    /// <summary>
    /// Returns the data of the single selected set, or null when zero or several rows are selected,
    /// or when that one set is shared and managing shared sets is disabled.
    /// </summary>
    public vim.AppearSet GetSetToUpdate()
    {
        if (countSelectedPresenters.Value == 1)
        {
            var presenter = presenters.Find(p => p.IsSelected);

            if (presenter.IsShared && !CanChangeSharedAppearanceSets)
            {
                presenter = null;
            }

            return presenter?.Data;
        }

        return null;
    }

    /// <summary>
    /// First presenter whose name matches exactly; null when none does.
    /// </summary>
    public vim.AppearSet FindSet(string pname)
    {
        return this.presenters.Find(p => p.Name == pname)?.Data;
    }
    
    /// <summary>
    /// The right-click menu is blocked only on a tablet with change operations disabled; for
    /// example, tablet plus value false leaves canCallRightclickMenu false, so right-clicking a row
    /// only raises OnInteracted.
    /// </summary>
    private void GlobalObservers_IsChangeOperationsEnabledChanged(bool value)
    {
        bool canCallContextMenu = value || !RuntimePropertiesShared.IsTablet.Value;
        canCallRightclickMenu = canCallContextMenu;
        this.isContextMenuButtonInteractable.OnChangeOperationEnableChangedHandler(value);
        viewer.ButtonImport.interactable = value;
    }

    private void ClickNowhereHandler()
    {
        ClearSelection(true);
        OnInteracted?.Invoke();
    }

    /// <summary>
    /// An empty filter unhides every row; otherwise each row whose name fails the filter is hidden.
    /// Hidden rows are skipped by shift ranges, arrow navigation and Ctrl+A.
    /// </summary>
    private void RefreshFilter()
    {
        if (viewer.Filter.IsNullOrEmpty)
        {
            presenters.ForEach(p => p.isFiltered = false);
        }
        else
        {
            presenters.ForEach(p => p.isFiltered = !filter.PassFilter(p.Name));
        }

        this.viewer.ListBuilder.SetDirty();
    }

    /// <summary>
    /// With nothing selected every row is selected, including filtered ones; with anything selected
    /// everything is cleared. For example, 2 of 5 selected, then a click clears all 5.
    /// </summary>
    private void Viewer_MainCheckboxClickHandler()
    {
        bool select = this.countSelectedPresenters.Value == 0;
        this.presenters.ForEach(p => p.SetIsSelected(select));
        RefreshCountSelected();
        OnInteracted?.Invoke();
    }

    /// <summary>
    /// Acts only when a project is loaded, not when one is closed: it resets pivot, filter and
    /// selection, then rebuilds the rows before updating the reorder button.
    /// </summary>
    private void LoadedProject_OnChanged(Project from, Project to)
    {
        if (to != null)
        {
            this.pivot = null;
            viewer.Filter.Clear();
            this.ClearSelection(true);
            this.ReloadAppearanceSets();
            this.viewer.ButtonReorder.interactable = !LoadedProject.AllChangeOperationsDisabled();
        }
    }

    /// <summary>
    /// Each old presenter is released before the list is emptied, and rows are rebuilt in the order
    /// LoadSortedAppearSetsList returns, with the home flag set by matching GUID.
    /// </summary>
    private void ReloadAppearanceSets()
    {
        this.presenters.ForEach(p => p.Release());
        this.presenters.Clear();

        var homeGuid = this.api.GetHomeGuid();
        foreach (var set in HelperV5.LoadSortedAppearSetsList())
        {
            this.AddPresenter(set, set.GUID == homeGuid);
        }
    }

    /// <summary>
    /// While the panel is hidden a dirty order stays pending and is written on the first visible
    /// tick.
    /// </summary>
    private void OnUpdateHandler()
    {
        if (this.isActive)
        {
            this.dragAndDropHelper.Tick();

            if (isOrderDirty)
            {
                SaveNewOrderMap();
            }
        }
    }

    /// <summary>
    /// A null presenter is ignored; otherwise it is released before leaving the list, and the
    /// builder is told to redraw.
    /// </summary>
    private void RemovePresenter(AppearanceSetPresenter presenter)
    {
        if (presenter != null)
        {
            presenter.Release();
            this.presenters.Remove(presenter);
            this.viewer.ListBuilder.SetDirty();
        }
    }

    /// <summary>
    /// Each event lambda captures this presenter, so handlers get the row that raised them. New
    /// rows are appended at the end, and their final place comes from the order map.
    /// </summary>
    private void AddPresenter(AppearSet data, bool isHomeSet = false)
    {
        AppearanceSetPresenter presenter = new AppearanceSetPresenter(data, this.viewer.AppearanceSetElementPrefab);
        presenter.OnClicked += () => Presenter_OnClickHandler(presenter);
        presenter.OnRightClicked += () => Presenter_OnRightClickHandler(presenter);
        presenter.OnCheckboxClicked += () => Presenter_OnToggleClickHandler(presenter);
        presenter.OnArrowClicked += () => this.Presenter_OnArrowClickHandler(presenter);
        presenter.OnDoubleClicked += () => this.Presenter_OnDoubleClickHandler(presenter);

        this.presenters.Add(presenter);
        presenter.SetIsHome(isHomeSet);
        this.viewer.ListBuilder.SetDirty();
    }
    
    private void Presenter_OnArrowClickHandler(AppearanceSetPresenter presenter)
    {
        AppearanceTemplatesManager.Instance.ApplyAT_InBlokingUI(presenter.Data, false);
    }

    /// <summary>
    /// Applies the set like the arrow button and additionally asks for the appearance profiler when
    /// the set is marked broken.
    /// </summary>
    private void Presenter_OnDoubleClickHandler(AppearanceSetPresenter presenter)
    {
        AppearanceTemplatesManager.Instance.ApplyAT_InBlokingUI(presenter.Data, false);
        if(presenter.IsBroken)
        {
            OnOpenAppearanceProfilerRequested?.Invoke();
        }
    }

    /// <summary>
    /// When the set has a row, the selection is cleared without a refresh and the row is selected
    /// with one, giving one count update; when it has no row, the clear itself refreshes.
    /// </summary>
    private void ApplyingAppearanceSetHandler(vim.AppearSet set)
    {
        var presenter = FindPresenterBySet(set);
        this.ClearSelection(presenter == null);
        if(presenter!=null)
        {
            this.ToggleIsSelected(presenter, true, true);
        }
    }

    private AppearanceSetPresenter FindPresenterBySet(AppearSet set)
    {
        return this.presenters.Find(p => p.Data.GUID == set.GUID);
    }

    private void Presenter_OnClickHandler(AppearanceSetPresenter presenter)
    {
        this.SelectPresenter(presenter, false);
        OnInteracted?.Invoke();
    }

    /// <summary>
    /// Right-clicking an unselected row replaces the selection with it (subject to shift/ctrl),
    /// while right-clicking a selected row keeps a multi-selection so the menu acts on all of it.
    /// OnInteracted fires even when the menu is blocked.
    /// </summary>
    private void Presenter_OnRightClickHandler(AppearanceSetPresenter presenter)
    {
        if(this.canCallRightclickMenu)
        {
            if (!presenter.IsSelected)
            {
                this.SelectPresenter(presenter, false);
            }

            RefreshRightClickContextMenuOptions();
            viewer.RightClickContextMenu.OpenByMouse();
        }

        OnInteracted?.Invoke();
    }

    private void Presenter_OnToggleClickHandler(AppearanceSetPresenter presenter)
    {
        this.SelectPresenter(presenter, true);
        this.OnInteracted?.Invoke();
    }

    /// <summary>
    /// Checkbox clicks pass ctrl as true, so they toggle without clearing. With shift, every
    /// visible row from pivot to target is selected, ctrl keeps the earlier selection, and the
    /// pivot does not move. Example: visible [A,B,C,D,E], pivot B, shift-click E selects B..E; a
    /// later shift-click on A clears and selects A..B. Without shift, the row is toggled (after
    /// clearing unless ctrl) and becomes the pivot.
    /// </summary>
    private void SelectPresenter(AppearanceSetPresenter presenter, bool ctrl)
    {
        bool shift = InputHelper.IsAnyShiftPressed;
        ctrl = ctrl || InputHelper.IsAnyControlPressed;
        if (shift)
        {
            if (!ctrl)
            {
                this.ClearSelection(false);
            }

            int previousIndex = 0;
            // The enumeration is a lazy iterator, so IndexOf and each ElementAt walk the visible
            // rows again using the current filter flags.
            var enumeration = this.GetEnumerationOfAllVisible();
            previousIndex = this.IndexOf(enumeration, pivot);
            if (previousIndex == -1)
            {
                previousIndex = 0;
            }

            int next = this.IndexOf(enumeration, presenter);
            int min = Mathf.Min(previousIndex, next);
            int max = Mathf.Max(previousIndex, next);

            for (int i = min; i <= max; i++)
            {
                this.ToggleIsSelected(enumeration.ElementAt(i), true, false);
            }

            this.RefreshCountSelected();

            return;
        }

        if (!ctrl)
        {
            this.ClearSelection(false);
        }

        // After a non-ctrl clear this toggle always selects, so a plain click on an already
        // selected row leaves just that row selected.
        this.ToggleIsSelected(presenter, true);
        this.pivot = presenter;
    }

    private void ToggleIsSelected(AppearanceSetPresenter presenter, bool needRefreshSelection)
    {
        this.ToggleIsSelected(presenter, !presenter.IsSelected, needRefreshSelection);
    }

    private void ToggleIsSelected(AppearanceSetPresenter presenter, bool value, bool needRefreshSelection)
    {
        presenter.SetIsSelected(value);
        if (needRefreshSelection)
        {
            this.RefreshCountSelected();
        }
    }

    /// <summary>
    /// Passing false lets callers batch further selection changes and refresh the count once.
    /// </summary>
    private void ClearSelection(bool needRefreshSelection)
    {
        foreach (var presenter in this.presenters)
        {
            this.ToggleIsSelected(presenter, false, false);
        }

        if (needRefreshSelection)
        {
            this.RefreshCountSelected();
        }
    }

    private void RefreshCountSelected()
    {
        int count = this.presenters.FindAll(p => p.IsSelected).Count;
        this.countSelectedPresenters.Value = count;
        this.canSetHomeSetProp.OnSelectionChanged(count);
    }

    /// <summary>
    /// Yields unfiltered rows in list order; nothing is cached.
    /// </summary>
    private IEnumerable<AppearanceSetPresenter> GetEnumerationOfAllVisible()
    {
        foreach (var p in presenters)
        {
            if (!p.isFiltered)
            {
                yield return p;
            }
        }
    }

    /// <summary>
    /// Compares by reference and returns -1 for a null target or one that is not in the enumeration
    /// (for example, a filtered pivot).
    /// </summary>
    private int IndexOf(IEnumerable<AppearanceSetPresenter> enumeration, AppearanceSetPresenter target)
    {
        if (target == null)
        {
            return -1;
        }

        int index = 0;
        foreach (var searchSetPresenter in enumeration)
        {
            if (object.ReferenceEquals(searchSetPresenter, target))
            {
                return index;
            }

            ++index;
        }

        return -1;
    }

    /// <summary>
    /// The ghost is one row high and as wide as the list content; with no rows, no drag starts.
    /// </summary>
    private void EnableDragGhost()
    {
        if (this.presenters.Count > 0)
        {
            viewer.DragGhost.gameObject.SetActive(true);
            viewer.DragGhost.SetHeight(HelperV5.UIElementHeight);
            viewer.DragGhost.SetWidth(viewer.ListBuilder.scrollView.content.rect.width);
            this.dragStarted = true;
        }
    }

    private void DisableDragGhost()
    {
        viewer.DragGhost.gameObject.SetActive(false);
        this.dragStarted = false;
        this.lastPressedSet = null;
    }

    /// <summary>
    /// Only sets whose sharing differs are changed (Everyone when sharing, Personal when
    /// unsharing), and all of them go to the API in one Change call.
    /// </summary>
    private void ChangeSelectedSetsAreShared(List<AppearanceSetPresenter> presenters, bool value)
    {
        List<AppearSet> data = new List<AppearSet>();
        foreach (AppearanceSetPresenter presenter in presenters)
        {
            if (presenter.IsShared != value)
            {
                presenter.Data.share = value ? AppearSet.ShareEnum.Everyone : AppearSet.ShareEnum.Personal;
                data.Add(presenter.Data);
            }
        }
        this.api.Change(data);
    }

    private List<AppearanceSetPresenter> GetSelectedSets()
    {
        return presenters.FindAll(p => p.IsSelected);
    }

    #region right click context menu 

    /// <summary>
    /// A right-click on empty space clears the selection first, so the menu is built for zero
    /// selected rows and offers only the items that need no selection, such as Import and setting
    /// home to none.
    /// </summary>
    private void RightClickHandler()
    {
        if (this.isContextMenuButtonInteractable.Value)
        {
            this.ClearSelection(true);
            this.RefreshRightClickContextMenuOptions();
            this.viewer.RightClickContextMenu.OpenByMouse();
        }

        this.OnInteracted?.Invoke();
    }
    #endregion

    #region api

    /// <summary>
    /// New rows are appended, and if any new GUID is missing from the stored order map the order is
    /// marked dirty so the next tick writes positions for it. RefreshFilter hides new rows that
    /// fail the current filter.
    /// </summary>
    private void API_OnAddedSet(List<AppearSet> sets)
    {
        bool needSetOrderDirty = false;
        var orderMap = this.api.GetOrderMap();

        foreach (var set in sets)
        {
            this.AddPresenter(set);
            needSetOrderDirty |= !orderMap.ContainsKey(set.GUID);
        }

        if (needSetOrderDirty)
        {
            isOrderDirty = true;
        }

        RefreshFilter();
    }

    /// <summary>
    /// Rows are matched by GUID; sets without a row are ignored.
    /// </summary>
    private void API_OnChangedSets(List<AppearSet> sets)
    {
        sets.ForEach(s =>
        {
            presenters.Find(p => p.Data.GUID == s.GUID)?.RefreshData(s);
        });

        RefreshFilter();
    }

    /// <summary>
    /// Rows are matched with == on the set object, not by GUID as in API_OnChangedSets. The count
    /// is refreshed only if a removed row was selected, and the order is marked dirty only if a
    /// removed GUID was in the stored map.
    /// </summary>
    private void API_OnRemovedSets(List<AppearSet> sets)
    {
        if(this.api == null || sets.IsNullOrEmpty())
        {
            return;
        }

        bool refreshSelection = false;
        bool needSetOrderDirty = false;
        var orderMap = this.api.GetOrderMap();

        foreach (var set in sets)
        {
            var presenter = presenters.Find(p => p.Data == set);
            if (presenter != null)
            {
                refreshSelection |= presenter.IsSelected;
                presenter.Release();
                presenters.Remove(presenter);
                needSetOrderDirty |= orderMap.ContainsKey(set.GUID);
            }
        }

        viewer.ListBuilder.SetDirty();
        if (refreshSelection)
        {
            RefreshCountSelected();
        }

        if (needSetOrderDirty)
        {
            isOrderDirty = true;
        }
    }

    private void API_OnReordered()
    {
        this.ApplyCurrentOrderMap();
    }

    /// <summary>
    /// Sorts rows by their position in the stored map, and GUIDs missing from it get -1 and sort
    /// first. Example: map {A:0, B:1}, rows [B, C, A] become [C, A, B]. List.Sort is not stable, so
    /// rows with equal positions may change relative order.
    /// </summary>
    private void ApplyCurrentOrderMap()
    {
        isOrderDirty = false;
        var orderMap = this.api.GetOrderMap();
        this.presenters.Sort((a, b) =>
        {
            int av = orderMap.ContainsKey(a.Data.GUID) ? orderMap[a.Data.GUID] : -1;
            int bv = orderMap.ContainsKey(b.Data.GUID) ? orderMap[b.Data.GUID] : -1;
            return av - bv;
        });
        this.viewer.ListBuilder.SetDirty();
    }

    /// <summary>
    /// Guid.Empty clears the home flag on every row; the home-button state is then recomputed
    /// because the selected row may have become or stopped being home.
    /// </summary>
    private void API_OnHomeSetChanged(Guid guid)
    {
        foreach (var p in this.presenters)
        {
            p.SetIsHome(p.Data.GUID == guid);
        }

        this.canSetHomeSetProp.OnHomeSetChanged();
    }

    #endregion

    #region toolbar 

    private void InitToolbar()
    {
        bool isTablet = RuntimePropertiesShared.IsTablet.Value;
        this.viewer.ButtonReorder.onClick.AddListener(ButtonReorder_ClickHandler);
        this.viewer.ButtonSetHomeSet.onClick.AddListener(this.SetSelectedSetAsHomeSet);
        this.viewer.ButtonImport.onClick.AddListener(this.ImportAppearanceSets);
        viewer.ButtonImportLayout.SetActive(!isTablet);
        this.viewer.ButtonContextMenu.BeforeOpening += this.RefreshRightClickContextMenuOptions;
        // OnCountSelectedChanged is tied to the selection count here, keeping the main checkbox
        // and the context menu button in step with it.
        aux.TypeHelperShared.SetHandlerAndCall(this.countSelectedPresenters, OnCountSelectedChanged);
    }

    private void ButtonReorder_ClickHandler()
    {
        Action<bool> ifOk = (value) =>
        {
            if (value)
            {
                ReorderTemplates();
            }
        };

        SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(UserText.AppearanceTemplates_ReorderMessage, ifOk);
    }

    /// <summary>
    /// Natural order puts "Set 2" before "Set 10". SaveNewOrderMap then commits that order, and the
    /// resulting API_OnReordered sort yields the same sequence.
    /// </summary>
    private void ReorderTemplates()
    {
        presenters.Sort((a, b) =>
        {
            return NaturalOrderComparer.Instance.Compare(a.Name, b.Name);
        });

        SaveNewOrderMap();
    }

    private void OnCountSelectedChanged(int count)
    {
        RefreshMaincheckbox(count);
        this.isContextMenuButtonInteractable.OnCountSelectedChangedHandler(count);
    }

    /// <summary>
    /// "All" compares against every row, filtered ones included, so selecting all visible rows
    /// under a filter shows "Some".
    /// </summary>
    private void RefreshMaincheckbox(int selectedCount)
    {
        if (selectedCount == 0)
        {
            this.viewer.ButtonMainCheckbox.SetState(SearchSetPickerComponent.MultistateCheckbox.eCheckboxState.None);
        }
        else if (selectedCount == this.presenters.Count)
        {
            this.viewer.ButtonMainCheckbox.SetState(SearchSetPickerComponent.MultistateCheckbox.eCheckboxState.All);
        }
        else
        {
            this.viewer.ButtonMainCheckbox.SetState(SearchSetPickerComponent.MultistateCheckbox.eCheckboxState.Some);
        }
    }

    /// <summary>
    /// Rebuilt before every opening from the selection: how many rows are selected, how many are
    /// shared, and whether the home set is among them. Without change operations, only Export (off
    /// tablet) and Add to 3D can appear.
    /// </summary>
    private void RefreshRightClickContextMenuOptions()
    {
        rightClickContextMenuOptions.Clear();

        bool isChangeOperationEnabled = RuntimeProperties.Instance.IsChangeOperationsEnabled.Value;
        int countSelected = 0;
        int countSelectedShared = 0;
        bool isHomeSetSelected = false;

        presenters.ForEach(p =>
        {
            if (p.IsSelected)
            {
                ++countSelected;
                if (p.IsShared)
                {
                    ++countSelectedShared;
                }
                if (p.IsHome)
                {
                    isHomeSetSelected = true;
                }
            }
        });

        bool needShowItems = countSelected >= 1;
        bool canSetAsHomeSet = countSelected == 1;
        // needUnshare is true only when every selected row is shared; a mix shows Share instead.
        bool needUnshare = needShowItems && countSelectedShared == countSelected;
        // Example: 3 selected, 1 shared, shared-set management disabled gives false; with no
        // shared rows selected it follows change operations alone.
        bool canChangeSharing = isChangeOperationEnabled && (countSelectedShared == 0 || CanChangeSharedAppearanceSets);
        bool isTablet = RuntimePropertiesShared.IsTablet.Value;

        if (isChangeOperationEnabled)
        {
            if (canSetAsHomeSet)
            {
                if (!isHomeSetSelected)
                {
                    if (CanChangeSharedAppearanceSets)
                    {
                        rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.AppearanceTemplates_RightClickMenu_SetAsHomeAppearance, null, null, this.SetSelectedSetAsHomeSet));
                    }
                }
            }

            if (this.api.GetHomeGuid() != Guid.Empty && CanChangeSharedAppearanceSets)
            {
                rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.AppearanceTemplates_RightClickMenu_SetHomeToNone, null, null, this.RightClickContextMenu_SetHomeAsNone));
            }

            // Both operands are bools, so the non-short-circuit & gives the same result as &&.
            if (!isTablet & needShowItems)
            {
                rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.Export, null, null, this.ExportAppearanceSets));
            }

            if (!isTablet)
            {
                rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.Import, null, null, this.ImportAppearanceSets));
            }

            if (CanShareApperanceSets & needShowItems)
            {
                if (!needUnshare)
                {
                    rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.Share, null, null, this.ShareSelectedSets));
                }
                else
                {
                    rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.Unshare, null, null, this.UnshareSelectedSets, 0, !isHomeSetSelected));
                }
            }

            if (canSetAsHomeSet)
            {
                // Rename needs exactly one selected row (the same test as setting home), and its
                // last argument is true unless that row is shared while management of shared sets
                // is disabled.
                rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.Rename, null, null, this.RightClickContextMenu_Rename, 0, !needUnshare | CanChangeSharedAppearanceSets));
            }

            if (needShowItems)
            {
                rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.Delete, null, null, this.RightClickContextMenu_Delete, 0, needShowItems & canChangeSharing));
            }
        }
        else if (needShowItems && !isTablet)
        {
            rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.Export, null, null, this.ExportAppearanceSets));
        }

        if (needShowItems)
        {
            rightClickContextMenuOptions.Add(new AppProfiler.DropdownOptions(UserText.AddTo3D, null, null, this.AddSelectedApperanceTemplatesOPsTo3D));
        }

        viewer.RightClickContextMenu.SetOptions(rightClickContextMenuOptions);
        OnInteracted?.Invoke();
    }

    /// <summary>
    /// Uses the first selected row; the toolbar button is only interactable with exactly one
    /// selected, via CanSetHomeSetProp.
    /// </summary>
    private void SetSelectedSetAsHomeSet()
    {
        AppearanceSetPresenter presenter = presenters.Find(p => p.IsSelected);
        if (presenter != null)
        {
            AppearanceTemplatesManager.Instance.SetAppearSetAsHomeSet(presenter.Data);
        }
    }

    private void RightClickContextMenu_SetHomeAsNone()
    {
        AppearanceTemplatesManager.Instance.SetAppearSetAsHomeSet(null);
    }

    /// <summary>
    /// Only the first chosen path is imported. An empty or failed import ends here, with an error
    /// shown only when the result is not OK.
    /// </summary>
    private void ImportAppearanceSets()
    {
        this.OnInteracted?.Invoke();

        NativeDialogs.OpenSelectFileDialog((result, arrPaths) =>
        {
            if (result)
            {
                string filePath = arrPaths[0];
                ResultInfo importResult = this.api.Import(filePath, out List<AppearSet> sets, out Dictionary<Guid, int> orderMap);
                if (sets == null || sets.Count == 0)
                {
                    if (!importResult.IsOk)
                    {
                        string message = UserText.GetLocalizedString("ApperanceTempalte.CannotImportAT");
                        message = string.Format(message, importResult.UserInfo);
                        MessageBoxPopup.Instance.ShowError(message);
                        Debug.LogError(message);
                    }

                    return;
                }

                // Fresh GUIDs and personal sharing are assigned before Add, so imported sets are
                // new entries and not replacements of existing GUIDs.
                sets.ForEach(set =>
                {
                    this.MakeNotSharedAndAssignNewGUID(set);
                });

                ResultInfo addResult = this.api.Add(sets);
                if (!addResult.IsOk)
                {
                    Debug.LogError(addResult);
                }

                // The live map is rewritten: current rows keep their order and imported sets
                // follow in file order, then Reorder commits it. Example: 3 rows and 2 imported
                // sets give positions 0-2 and 3-4.
                var orderMapCurrent = this.api.GetOrderMap();
                orderMapCurrent.Clear();

                int counter = 0;
                foreach (var p in this.presenters)
                {
                    orderMapCurrent[p.Data.GUID] = counter++;
                }
                foreach (var set in sets)
                {
                    orderMapCurrent[set.GUID] = counter++;
                }

                this.api.Reorder();
            }
        },
            importFilter,
            false
        );
    }

    private void MakeNotSharedAndAssignNewGUID(AppearSet set)
    {
        this.api.AssignNewGuid(set);
        set.share = AppearSet.ShareEnum.Personal;
    }

    /// <summary>
    /// Exports the selected sets in list order with positions 0..n-1. The default file name is the
    /// set's name for one set, or the project title plus " appearance sets" for several, with
    /// invalid characters replaced.
    /// </summary>
    private void ExportAppearanceSets()
    {
        List<AppearanceSetPresenter> presenters = this.GetSelectedSets();
        List<AppearSet> exportedSets = new List<AppearSet>();
        Dictionary<Guid, int> orderMap = new Dictionary<Guid, int>();
        int order = 0;
        foreach (var presenter in presenters)
        {
            var set = presenter.Data;
            exportedSets.Add(set);
            orderMap.Add(set.GUID, order++);
        }

        if (presenters.Count > 0)
        {
            var filter = NativeDialogs.MakeExtensionFilterString(new NativeDialogs.ExtensionFilter(exportedFileExt, exportedFileExt));
            Action<bool, string> saveFileDialogsAction = async (bool result, string path) =>
            {
                if (result)
                {
                    // The export runs as a queued threaded operation; success reveals the file,
                    // and failure logs the result and shows an error.
                    var operationResult = await SceneOperationsQueue.Instance.EnqueueThreadingOperation("Export appearance templates", (cancel) => this.api.ExportAsync(path, exportedSets, orderMap, ProjectHelperShared.ProjectOrAppCancellationToken));
                    if (operationResult.IsOk)
                    {
                        TypeHelperShared.TryShowPathInExplorer(path);
                    }
                    else
                    {
                        Debug.LogError($"Can't export sets. Result {operationResult}");
                        SingletonShared<IMessageBoxPopup>.Instance.ShowError(UserText.SS_CantDownloadSearchSetsForExport);
                    }
                }
            };

            string defaultFileName = String.Empty;
            if (presenters.Count == 1)
            {
                defaultFileName = ProjectHelperShared.ReplaceInvalidCharsInFileOrFolderName(presenters[0].Name);
            }
            else
            {
                defaultFileName = ProjectHelperShared.ReplaceInvalidCharsInFileOrFolderName(LoadedProject.Instance.Title + " appearance sets");
            }

            NativeDialogs.ShowSaveFileDialog(saveFileDialogsAction, defaultFileName, filter, exportedFileExt);
        }
    }

    private void ShareSelectedSets()
    {
        this.ChangeSelectedSetsAreShared(this.GetSelectedSets(), true);
    }

    private void UnshareSelectedSets()
    {
        this.ChangeSelectedSetsAreShared(this.GetSelectedSets(), false);
    }

    /// <summary>
    /// The input window opens with the current name; on confirm the name is set on the data and
    /// sent through Change, and API_OnChangedSets then refreshes the row.
    /// </summary>
    private void RightClickContextMenu_Rename()
    {
        AppearanceSetPresenter selected = presenters.Find(p => p.IsSelected);
        if (selected != null)
        {
            Action<string> action = (str) =>
            {
                selected.Data.Name = str;
                this.api.Change(new List<AppearSet>() { selected.Data });
            };

            Properties.InputWindow.Instance.Show(inputWindowConnector, UserText.AppearanceTemplates_RenameSetWindow_Title, UserText.AppearanceTemplates_RenameSetWindow_EnterSetName, "", (Action<string>)null, action, (Action)null, selected.Data.Name);
        }
    }

    private void RightClickContextMenu_Delete()
    {
        this.RemoveSelectedTemplates();
    }

    /// <summary>
    /// Deletion is refused when nothing is selected, or when any selected row is shared and
    /// shared-set management is disabled. The selected rows are captured before the confirmation,
    /// so the sets deleted are those selected when it opened.
    /// </summary>
    private void RemoveSelectedTemplates()
    {
        bool canRemove = true;
        if (countSelectedPresenters.Value == 0)
        {
            canRemove = false;
        }

        if (canRemove)
        {
            if (this.presenters.FindIndex(p => p.IsSelected && p.IsShared) != -1)
            {
                if (!RuntimeProperties.Instance.IsManageAppearanceTemplatesEnabled.Value)
                {
                    canRemove = false;
                }
            }
        }

        if (!canRemove)
        {
            return;
        }

        var selectedPresenters = this.GetSelectedSets();

        SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(UserText.DeleteSelectedItemsMessage, UserText.Delete, UserText.Cancel, (value) =>
        {
            if (value & canRemove)
            {
                List<AppearSet> sets = new List<AppearSet>();
                bool homeSetRemoved = false;
                selectedPresenters.ForEach(p =>
                {
                    sets.Add(p.Data);
                    if (p.IsHome)
                    {
                        homeSetRemoved = true;
                    }
                });

                api.Delete(sets);
                // Deleting the home set also resets the stored home to Guid.Empty.
                if (homeSetRemoved)
                {
                    api.SetHome(System.Guid.Empty);
                }

                ClearSelection(true);
                // Deleted GUIDs are skipped, so the written map has no entries for them even while
                // their rows are still in the list.
                SaveNewOrderMap(sets);
            }
        });
    }

    #endregion

    #region hotkeys 

    /// <summary>
    /// The arrow consumer handles up/down, and the triggers map Ctrl+A, Delete and Return; both are
    /// fed from Consume.
    /// </summary>
    private void InitHotkeys()
    {
        this.verticalArrowsConsumer = new UpDownArrowsConsumer();
        this.verticalArrowsConsumer.HandleArrow += VerticalArrowsHandler;
        this.triggers = new List<TriggerData>()
        {
            new TriggerData("Select all", this.KeyCtrlAHandler, new HotKeyConfig(KeyCode.A, KeyCode.LeftControl)),
            new TriggerData("Remove selected templates", this.KeyRemoveSelectedTemplates_PressHandler, KeyCode.Delete),
            new TriggerData("Apply selected template", KeyEnterHandler, KeyCode.Return)
        };
    }

    /// <summary>
    /// Enter applies a set only when exactly one row is selected.
    /// </summary>
    private void KeyEnterHandler()
    {
        if(countSelectedPresenters.Value==1)
        {
            OnInteracted?.Invoke();
            var set = presenters.Find(p => p.IsSelected)?.Data;
            
            if(set!=null)
            {
                AppearanceTemplatesManager.Instance.ApplyAT_InBlokingUI(set, false);
            }
        }
    }

    /// <summary>
    /// With the pivot visible, the selection moves one visible row up or down and stays put at
    /// either end; otherwise it goes to the first visible row, or nothing happens if every row is
    /// hidden. Example: visible [A,B,C], pivot C, Down keeps C selected.
    /// </summary>
    private void VerticalArrowsHandler(bool isDown, IReusableData inputData)
    {
        if (this.presenters.Count > 0)
        {
            OnInteracted?.Invoke();

            var enumeration = this.GetEnumerationOfAllVisible();
            AppearanceSetPresenter next = null;
            if (this.IndexOf(enumeration, pivot) != -1)
            {
                if (isDown)
                {
                    next = this.GetNext(enumeration, this.pivot);
                }
                else
                {
                    next = this.GetPrev(enumeration, this.pivot);
                }
            }
            else
            {
                next = this.GetFirst(enumeration);

                if (next == null)
                {
                    return;
                }
            }

            this.ClearSelection(false);
            this.ToggleIsSelected(next, true);
            this.ScrollTo(next);
            this.pivot = next;
        }
    }

    private AppearanceSetPresenter GetFirst(IEnumerable<AppearanceSetPresenter> enumeration)
    {
        foreach (var p in enumeration)
        {
            return p;
        }

        return null;
    }

    /// <summary>
    /// Returns the row after target, target itself when it is last, or null when target is absent.
    /// </summary>
    private AppearanceSetPresenter GetNext(IEnumerable<AppearanceSetPresenter> enumeration, AppearanceSetPresenter target)
    {
        bool isTargetHasBeenFound = false;

        foreach (var p in enumeration)
        {
            if (object.ReferenceEquals(p, target))
            {

                isTargetHasBeenFound = true;
            }
            else if (isTargetHasBeenFound)
            {
                return p;
            }
        }

        if (isTargetHasBeenFound)
        {
            return target; // if target is a last item
        }

        return null;
    }

    /// <summary>
    /// Returns the row before target, target itself when it is first, or null when target is
    /// absent.
    /// </summary>
    private AppearanceSetPresenter GetPrev(IEnumerable<AppearanceSetPresenter> enumeration, AppearanceSetPresenter target)
    {
        AppearanceSetPresenter prev = null;

        foreach (var p in enumeration)
        {
            if (object.ReferenceEquals(p, target))
            {
                if (prev == null)
                {
                    return p;
                }
                else
                {
                    return prev;
                }
            }

            prev = p;
        }

        return null;
    }

    private void ScrollTo(AppearanceSetPresenter presenter)
    {
        viewer.ListBuilder.FocusOnElem(presenter);
    }

    private void KeyRemoveSelectedTemplates_PressHandler()
    {
        this.RemoveSelectedTemplates();
    }

    /// <summary>
    /// Unlike the main checkbox this selects only visible rows and never deselects.
    /// </summary>
    private void KeyCtrlAHandler()
    {
        foreach (var presenter in this.presenters)
        {
            if (!presenter.isFiltered)
            {
                this.ToggleIsSelected(presenter, true, false);
            }
        }

        this.RefreshCountSelected();
    }

    /// <summary>
    /// Arrow keys are offered to the arrow consumer before the hotkey triggers.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        this.verticalArrowsConsumer.Consume(inputData);
        Strategy.Consume(inputData, this.triggers);
    }

    public void Fill(Input2Log log)
    {
        log.Add("AppearanceTemplates");
        UIHelperShared.Fill(log, this.triggers, true);
    }
    #endregion

    #region IAdvancedGestureHandler

    /// <summary>
    /// The gesture methods report whether the point lies on the expanded panel content, which
    /// claims the gesture; mouse-down blocking and right click are never claimed.
    /// </summary>
    public bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }

    public bool Click(Vector2 mouse)
    {
        return this.IsConsumeByBody(mouse);
    }

    public bool DoubleClick(Vector2 mouse)
    {
        return this.IsConsumeByBody(mouse);
    }

    /// <summary>
    /// The drag helper sees the press only when it lands on a row; lastPressedSet records that row
    /// or null.
    /// </summary>
    public bool Press(Vector2 mouse)
    {
        bool result = this.IsConsumeByBody(mouse);
        if (result)
        {
            var presenter = this.GetPresenterUnderMouse(mouse);
            if (presenter != null)
            {
                this.dragAndDropHelper.OnPress(mouse);
            }

            this.lastPressedSet = presenter;
        }

        return result;
    }

    public void PressUp()
    {
        this.dragAndDropHelper.OnPressUp();
        this.lastPressedSet = null;
    }

    public bool RightClick(Vector2 mouse)
    {
        return false;
    }

    public bool Hover(Vector2 mouse)
    {
        bool result = this.IsConsumeByBody(mouse);
        if (result)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.DEFAULT);
        }

        return result;
    }

    /// <summary>
    /// Once the helper reports Dragging, the scroll view's own drag is ended so the list does not
    /// pan while a row is dragged.
    /// </summary>
    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        var result = this.dragAndDropHelper.OnDragStart(mouseFrom);
        if (this.dragAndDropHelper.State == DragAndDropHelper.States.Dragging)
        {
            this.StopScrollViewDrag();
        }

        return result;
    }

    /// <summary>
    /// Reordering by drag is allowed only while the filter text is blank. An unselected row under
    /// the mouse becomes the selection before the ghost appears, so it is the row that gets
    /// dragged.
    /// </summary>
    private bool DragStartHandler(Vector2 mouse)
    {
        var result = this.IsConsumeByBody(mouse);
        if (result && string.IsNullOrWhiteSpace(viewer.Filter.Value))
        {
            var presenter = this.GetPresenterUnderMouse(mouse);

            if (presenter != null)
            {
                if (!presenter.IsSelected)
                {
                    this.SelectPresenter(presenter, false);
                }

                this.EnableDragGhost();
            }
        }

        return result;
    }

    private void StopScrollViewDrag()
    {
        // A synthetic left-button end-drag event ends the scroll view's drag.
        this.viewer.ListBuilder.scrollView.OnEndDrag(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
    }

    /// <summary>
    /// Positions the drop line from the row's GetPositionY value and half a scaled row height.
    /// Example: value 500, half 15 gives threshold 485; mouse y 490 puts the line at 500, and mouse
    /// y 480 puts it at 470.
    /// </summary>
    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        bool result = this.IsConsumeByBody(mouseFrom);
        this.lastDragMousePos = mouseFrom;

        if (result && this.dragStarted)
        {
            var presenter = this.GetPresenterUnderMouse(mouseFrom);
            if (presenter != null && presenter.IsViewExist)
            {
                float presenterCenter = presenter.GetPositionY();
                float halfOfScreenHight = HelperV5.UIElementHeight / 2 * UnityHelpersShared.ui3Scale;
                float leftBorderLine = presenterCenter - halfOfScreenHight;

                if (leftBorderLine < UnityEngine.Input.mousePosition.y)
                {
                    this.EnableDropLine(leftBorderLine + halfOfScreenHight);
                }
                else
                {
                    this.EnableDropLine(leftBorderLine - halfOfScreenHight);
                }
            }
            else
            {
                DisableDropLine();
            }

            scrollOnBorder.OnMouseHover(mouseFrom);
        }
    }

    private void EnableDropLine(float y)
    {
        viewer.DropLineRT.gameObject.SetActive(true);
        viewer.DropLineRT.position = new UnityEngine.Vector3(viewer.DropLineRT.position.x, y);
    }

    private void DisableDropLine()
    {
        viewer.DropLineRT.gameObject.SetActive(false);
    }

    /// <summary>
    /// Checks every row, filtered ones included, and returns the first whose ConsumeHover accepts
    /// the point, or null.
    /// </summary>
    private AppearanceSetPresenter GetPresenterUnderMouse(Vector2 mouse)
    {
        foreach (var presenter in presenters)
        {
            if (presenter.ConsumeHover(mouse))
            {
                return presenter;
            }
        }

        return default;
    }

    /// <summary>
    /// Drop handling runs in EndDragHandler through the DragAndDropHelper callback.
    /// </summary>
    public void FinishDrag()
    {
    }

    /// <summary>
    /// dragStarted is read before DisableDragGhost resets it. A drop counts only over the panel on
    /// an unselected row: selected rows are lifted out keeping their order and inserted at that
    /// row, or after it when the mouse is below the threshold. Example: [A,B,C,D] with A and C
    /// selected, dropped low on D, gives [B,D,A,C] with pivot A.
    /// </summary>
    private void EndDragHandler()
    {
        bool result = this.IsConsumeByBody(this.lastDragMousePos);
        bool wasDragStarted = this.dragStarted;
        DisableDragGhost();
        this.DisableDropLine();

        if (wasDragStarted && result)
        {
            var presenter = this.GetPresenterUnderMouse(this.lastDragMousePos);
            
            if (presenter!=null)
            {
                if (!presenter.IsSelected)
                {
                    var draggedPresenters = this.GetSelectedPresentersAndRemoveItFromList();
                    int index = this.presenters.IndexOf(presenter);

                    if (index >= 0)
                    {
                        if( presenter.IsViewExist)
                        {
                            float presenterCenter = presenter.GetPositionY();
                            float halfOfScreenHight = HelperV5.UIElementHeight / 2;
                            float leftBorderLine = presenterCenter - halfOfScreenHight;

                            if (leftBorderLine > UnityEngine.Input.mousePosition.y)
                            {
                                index += 1;
                            }
                        }

                        // Clamping to Count keeps "after the last row" a valid InsertRange
                        // position.
                        index = Mathf.Clamp(index, 0, this.presenters.Count);

                        presenters.InsertRange(index, draggedPresenters);
                        pivot = presenters[index];

                        this.SaveNewOrderMap();
                        this.viewer.ListBuilder.SetDirty();
                    }
                    else
                    {
                        Debug.LogError("Unhandled error");
                    }

                    return;
                }
            }
        }
    }

    /// <summary>
    /// Writes positions 0.. in list order into the live map, skipping ignored GUIDs, then commits
    /// with Reorder. Example: [A,B,C] ignoring B gives A:0, C:1.
    /// </summary>
    private void SaveNewOrderMap(List<AppearSet> ignoredSets = null)
    {
        this.isOrderDirty = false;

        int order = 0;
        var orderMap = this.api.GetOrderMap();
        orderMap.Clear();
        foreach (var presenter in presenters)
        {
            if (ignoredSets != null && ignoredSets.Find(s => s.GUID == presenter.Data.GUID) != null)
            {
                continue;
            }

            orderMap[presenter.Data.GUID] = order++;
        }

        this.api.Reorder();
    }

    /// <summary>
    /// Walks backwards so RemoveAt never shifts rows not yet visited; the final Reverse restores
    /// list order.
    /// </summary>
    private List<AppearanceSetPresenter> GetSelectedPresentersAndRemoveItFromList()
    {
        List<AppearanceSetPresenter> result = new List<AppearanceSetPresenter>();

        for (int i = presenters.Count - 1; i >= 0; --i)
        {
            if (presenters[i].IsSelected)
            {
                result.Add(presenters[i]);
                presenters.RemoveAt(i);
            }
        }

        result.Reverse();

        return result;
    }

    public bool Wheel(Vector2 center, float value)
    {
        return this.IsConsumeByBody(center);
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        return this.IsConsumeByBody(center);
    }

    /// <summary>
    /// Nothing is consumed while the panel shows its collapsed content.
    /// </summary>
    private bool IsConsumeByBody(Vector2 mouse)
    {
        return !viewer.layoutElement.collapsedContent.activeSelf && UnityHelpersShared.RectangleContainsUIPoint(viewer.contentRT, mouse);
    }

    private void AddSelectedApperanceTemplatesOPsTo3D()
    {
        List<AppearSet> sets = GetSelectedSets().ConvertAll(a => a.Data);
        AppearanceTemplatesManager.Instance.AddTemplatesOpsTo3D(sets);
    }

    #endregion

    /// <summary>
    /// True only when exactly one row is selected, shared-set management is enabled, and the
    /// selected row is not already home. It shares the controller's presenter list; if its handler
    /// runs during registration in the constructor, it finds the empty initial list, because the
    /// shared list is assigned afterwards.
    /// </summary>
    private class CanSetHomeSetProp : EventedProperty<bool>
    {
        private bool canCallChangeOperation;
        private bool hasOnlyOneSelectedSet;
        private List<AppearanceSetPresenter> presenters = new List<AppearanceSetPresenter> ();

        public CanSetHomeSetProp(List<AppearanceSetPresenter> presenters)
        {
            aux.TypeHelperShared.SetHandlerAndCall(RuntimeProperties.Instance.IsManageAppearanceTemplatesEnabled, this.IsChangeOperationEnabled_Changed);
            this.presenters = presenters;
        }

        public void OnHomeSetChanged()
        {
            this.Refresh();
        }

        public void OnSelectionChanged(int c)
        {
            this.hasOnlyOneSelectedSet = c == 1;
            this.Refresh();
        }

        private void IsChangeOperationEnabled_Changed(bool value)
        {
            this.canCallChangeOperation = value;
            this.Refresh();
        }

        private void Refresh()
        {
            bool hasSetAsHome = this.presenters.Find(p => p.IsSelected && p.IsHome) != null;
            this.Value = this.hasOnlyOneSelectedSet && this.canCallChangeOperation && !hasSetAsHome;
        }
    }

    /// <summary>
    /// With change operations enabled the button is usable when anything is selected or when not on
    /// a tablet; with them disabled it needs a selection and a non-tablet device. For example, a
    /// tablet with no selection is never interactable.
    /// </summary>
    private class IsContextMenuButtonInteractable : EventedProperty<bool>
    {
        private bool anySelected;
        private bool isChangeOperationAvailable;
        private bool isTablet = RuntimePropertiesShared.IsTablet.Value;

        public void OnCountSelectedChangedHandler(int value)
        {
            anySelected = value > 0;
            Refresh();
        }

        public void OnChangeOperationEnableChangedHandler(bool value)
        {
            isChangeOperationAvailable = value;
            Refresh();
        }

        private void Refresh()
        {
            bool isInteracable = false;
            if (isChangeOperationAvailable)
            {
                isInteracable = anySelected || !isTablet;
            }
            else
            {
                isInteracable = anySelected && !isTablet;
            }

            this.Value = isInteracable;
        }
    }
}
