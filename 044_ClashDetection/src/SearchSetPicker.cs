/*
 * A singleton modal picker that shows the project's search sets as a folder tree. In single mode,
 * one click on a set returns it; in multiselect mode the user ticks several sets and confirms with
 * Select. Open or OpenAndSelectSets stores the callbacks, rebuilds presenters from DataBridge,
 * links them under their parents by GUID, sorts them and shows the view. Close releases the
 * presenters and drops the callbacks before the result or cancel callback runs. While visible,
 * Update ticks the list builder and a height observer that keeps the icon column as tall as the
 * main list, and project add, delete and change events patch the presenters in place.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using vim;
using System;
using SSet;
using UnityEngine.UI;
using UnityEngine.Events;
using ui;
using System.Linq;
using Coroutine = UnityEngine.Coroutine;
using Vector2 = UnityEngine.Vector2;

public class SearchSetPicker : MonoBehaviour, input2.IInteractableConsumer
{
    /// <summary>
    /// Normalizes an empty list to null, so callers can rely on Count and Set without null checks
    /// on Sets.
    /// </summary>
    public struct PickerResult
    {
        public List<MarkerSearchSet> Sets;

        public int Count => Sets?.Count ?? 0;

        public MarkerSearchSet Set
        {
            get
            {
                if (Sets != null && Sets.Count > 0)
                    return Sets[0];
                return null;
            }
        }

        /// <summary>
        /// For example, an empty list gives Sets null, Count 0 and Set null.
        /// </summary>
        public PickerResult(List<MarkerSearchSet> sets)
        {
            if (sets != null && sets.Count > 0)
                Sets = sets;
            else
                Sets = null;
        }
    }

    public enum DataTypeEnum
    {
        SearchSet,
        Folder,
    }

    /// <summary>
    /// A flat list of every spawned presenter until BuildHierarchy moves children under their
    /// parents, after which it holds the top level; the selection, list builder and find field all
    /// share this same list instance.
    /// </summary>
    private List<SearchSetPickerData> presenters = new List<SearchSetPickerData>();
    private SearchSetPickerSelection selectionData;
    private SearchSetPickerListBuilder listBuilder;
    private PickerFindField findController;

    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
    private bool canSelectSharedWithouRight;
    private Action<PickerResult> OnSuccess;
    private Action OnCancel;
    private List<MarkerSearchSet> markerSearchSets = new List<MarkerSearchSet>();
    private bool isMultiselectEnabled;
    private TextGenerationSettings presenterNameSettings;
    private HeightChangeObserver mainScrollContentHeightObs;
    private SearchSetPickerData.Context presenterContext;
    /// <summary>
    /// GUIDs of folders the user expanded by hand; they survive Close so SpawnData can re-expand
    /// them on the next Open, and are cleared when the loaded project changes.
    /// </summary>
    private List<string> openedSearchSets = new List<string>();

    /// <summary>
    /// 32 px rows on tablets and 24 px otherwise; ScrollToCrt converts a row index into a pixel
    /// offset with it.
    /// </summary>
    public static float ROW_HEIGHT => RuntimePropertiesShared.IsTablet.Value ? 32 : 24;

    public static SearchSetPicker Instance => aux.Singleton<SearchSetPicker>.Instance;

    public bool IsActive => VisibleProp.Value;

    private SearchSetPickerView view => SearchSetPickerView.Instance;

    /// <summary>
    /// The permission is queried again on each access, so rights changes apply to later checks.
    /// </summary>
    private bool hasRightsToEditSharedSearchSet => LoadedProject.IsProjectOperationEnabled(Marker.OP.UPDATE_SHARED_SEARCH_SET);
    
    public event System.Action OnInteracted;

    /// <summary>
    /// The helpers are built around the shared presenters list before any data is loaded. The
    /// search-set events are subscribed for the component's lifetime, and the handlers themselves
    /// ignore events while the picker is hidden.
    /// </summary>
    private void Awake()
    {
        VisibleProp.OnChanged += VisibleProp_OnChanged;

        selectionData = new SearchSetPickerSelection(presenters);
        selectionData.OnSelectionChanged += SelectionData_OnSelectionChanged;

        listBuilder = new SearchSetPickerListBuilder(view.scrollRect, presenters);
        listBuilder.SetDirty();

        findController = new PickerFindField(view.Filter, presenters, listBuilder);

        view.btnSelect.onClick.AddListener(BtnSelect_ClickHandler);
        view.btnCancel.onClick.AddListener(BtnCancel_ClickHandler);
        view.noWhereClickArea.onClick.AddListener(OnClickNoWhere);

        Marker.api.SearchSets.OnAdded += SearchSets_OnAddSets;
        Marker.api.SearchSets.OnDeleted += SearchSets_OnRemoveSets;
        Marker.api.SearchSets.OnChanged += SearchSets_OnChangeSets;

        iGUIHelper.RegisterUI5Msg(VisibleProp);

        LoadedProject.OnProjectWasChanged += (was, now) =>
        {
            OnLoadedProjectChange_Handler();
        };
        
        // Text settings are measured once from the row prefab and shared by every presenter for
        // name layout.
        presenterNameSettings = view.RowPrefab.Name.GetGenerationSettings(new Vector2(0, HelperV5.UIElementHeight));
        
        mainScrollContentHeightObs = new HeightChangeObserver(view.scrollRect.content);
        mainScrollContentHeightObs.OnChanged += MainScrollContentHeightChanged_Handler;

        aux.LSingleton<Panels3D>.Instance.AddGestureBlocker(GetBlocker());
        aux.LSingleton<Panels3D>.Instance.AddKeyConsumer(this);

        presenterContext = new SearchSetPickerData.Context()
        {
            MainViewParent = view.scrollRect.content,
            MainViewPrefab = view.RowPrefab,
            IconViewPrefab = view.IconLayerPrefab,
            IconViewParent = view.iconScrollRect.content,
        };
    }

    /// <summary>
    /// Copies the main list's content height into the icon column's sizeDelta.y so both scroll over
    /// the same range.
    /// </summary>
    private void MainScrollContentHeightChanged_Handler()
    {
        //its a best way to connect heights of mainview and iconview
        float mainContentHeight = view.scrollRect.content.rect.height;
        Vector2 iconSize = view.iconScrollRect.content.sizeDelta;
        iconSize.y = mainContentHeight;
        view.iconScrollRect.content.sizeDelta = iconSize;
    }

    void OnLoadedProjectChange_Handler()
    {
        openedSearchSets.Clear();
    }

    /// <summary>
    /// Skips the list rebuild and height polling entirely while hidden.
    /// </summary>
    private void Update()
    {
        if (!IsActive)
            return;

        listBuilder.Tick();

        mainScrollContentHeightObs.Tick();
    }

    /// <summary>
    /// The canvas pixel-perfect refresh runs only when the picker becomes visible.
    /// </summary>
    private void VisibleProp_OnChanged(bool value)
    {
        if (value)
        {
            HelperV5.HackRefreshCanvasPixelPerfect(this.gameObject);
        }

        view.SetIsVisible(value);
    }

    public void Open(bool canSelectSharedWithouRight, bool multiselectEnabled, Action<PickerResult> onSuccess, Action onCancel = null)
    {
        selectionData.ClearSelection();
        Show(canSelectSharedWithouRight, multiselectEnabled, onSuccess, onCancel);
    }

    /// <summary>
    /// After Show loads the data, each presenter whose GUID is requested gets its ancestors
    /// expanded and is selected. scrollIndex ends as the enumeration position of the last match, or
    /// 0 with no match, and ScrollTo centres on that row. A null list opens the picker with nothing
    /// selected.
    /// </summary>
    public void OpenAndSelectSets(List<Guid> selectedSets, bool canSelectSharedWithouRight, bool multiselectEnabled, Action<PickerResult> onSuccess, Action onCancel = null)
    {
        Show(canSelectSharedWithouRight, multiselectEnabled, onSuccess, onCancel);

        if (selectedSets != null)
        {
            int scrollIndex = 0;
            int index = 0;
            foreach (var presenter in selectionData.GetEnumerationOfAll())
            {
                if (selectedSets.Contains(presenter.MarkerSearchSet.GUID))
                {
                    OpenPath(presenter);
                    selectionData.ToggleIsPresenterSelected(presenter, false, CanSelect(presenter.MarkerSearchSet));
                    scrollIndex = index;
                }
                index++;
            }

            ScrollTo(scrollIndex, FocusOptions.CENTER_ON_ELEMENT);

            listBuilder.SetDirty();
            selectionData.RefreshSelection();
        }
    }

    /// <summary>
    /// Both canSelectSharedWithouRight and isMultiselectEnabled are stored before Open because
    /// SpawnData reads them for each new presenter. The Select button is shown only in multiselect
    /// mode.
    /// </summary>
    private void Show(bool canSelectSharedWithouRight, bool multiselectEnabled, Action<PickerResult> onSuccess, Action onCancel = null)
    {
        UIHelperShared.SetTopOffset(view.scrollRect, 0);
        view.RefreshTitle(multiselectEnabled);
        isMultiselectEnabled = multiselectEnabled;
        view.btnSelect.gameObject.SetActive(multiselectEnabled);
        selectionData.SetIsMultiselectMode(multiselectEnabled);
        findController.ClearFinding();
        this.canSelectSharedWithouRight = canSelectSharedWithouRight;
        selectionData.ClearSelection();
        OnSuccess = onSuccess;
        OnCancel = onCancel;
        Open();
    }

    /// <summary>
    /// Linear scan by GUID; returns null when no presenter matches.
    /// </summary>
    private SearchSetPickerData FindSet(MarkerSearchSet set)
    {
        SearchSetPickerData targetPresenter = null;
        foreach (var presenter in selectionData.GetEnumerationOfAll())
        {
            if (presenter.MarkerSearchSet.GUID == set.GUID)
            {
                targetPresenter = presenter;
                break;
            }
        }
        return targetPresenter;
    }

    /// <summary>
    /// Recursively expands every ancestor up to the root; these expansions are not added to
    /// openedSearchSets, so they are not remembered on the next Open.
    /// </summary>
    void OpenPath(SearchSetPickerData data)
    {
        if (data.Parent != null)
        {
            data.Parent.SetIsExpanded(true, false);
            OpenPath(data.Parent);
            
            listBuilder.SetDirty();
        }
    }

    /// <summary>
    /// Data is loaded before the picker becomes visible, and OnInteracted is raised on every
    /// opening.
    /// </summary>
    void Open()
    {
        LoadData();
        VisibleProp.Value = true;
        OnInteracted?.Invoke();
    }

    /// <summary>
    /// Releases the previous presenters, fills markerSearchSets through DataBridge and spawns one
    /// presenter per entry. It then builds the tree, derives folder broken states and marks the
    /// list for rebuild.
    /// </summary>
    private void LoadData()
    {
        ClearOldData();
        DataBridge.LoadSearchSets(markerSearchSets);
        foreach (var data in markerSearchSets)
        {
            SpawnData(data);
        }
        BuildHierarchy();
        RefreshIsBrokenState();
        listBuilder.SetDirty();
    }

    private void RefreshIsBrokenState()
    {
        foreach (var presenter in presenters)
        {
            RefreshSearchSetIsBrokenState(presenter);
        }
    }

    /// <summary>
    /// A folder is broken when any descendant is broken, for example a folder holding one OK set
    /// and one broken set. `|=` does not short-circuit, so every nested folder is refreshed even
    /// after a broken child is found. Non-folders keep their own state.
    /// </summary>
    private bool RefreshSearchSetIsBrokenState(SearchSetPickerData data)
    {
        if (data.IsFolder)
        {
            bool isBroken = false;
            foreach (var child in data.children)
            {
                isBroken |= RefreshSearchSetIsBrokenState(child);
            }
            data.SetIsBroken(isBroken);
        }

        return data.IsBroken;
    }

    /// <summary>
    /// Roots are sorted with SearchSetComparer after re-parenting, then each root sorts its own
    /// children.
    /// </summary>
    private void BuildHierarchy()
    {
        if (presenters == null)
            return;
        RebindParents(presenters);

        presenters.Sort((data, pickerData) => SearchSetController.SearchSetComparer(data, pickerData));
        foreach (var presenter in presenters)
            presenter?.Sort();
    }

    /// <summary>
    /// The lookup maps every presenter by GUID; ToDictionary throws if two share a GUID. The loop
    /// runs backwards so RemoveAt does not shift entries not yet visited. Presenters without a set
    /// are dropped, those whose parent is found move under it, and any others, including those with
    /// a missing parent, stay at the top level.
    /// </summary>
    private void RebindParents(List<SearchSetPickerData> list)
    {
        var dictionary = selectionData.GetEnumerationOfAll().ToDictionary<SearchSetPickerData, Guid, SearchSetPickerData>(presenter => presenter.MarkerSearchSet.GUID, presenter => presenter);
        for (var i = list.Count - 1; i >= 0; i--)
        {
            var presenter = list[i];
            if (presenter?.MarkerSearchSet == null)
            {
                list.RemoveAt(i);
                continue;
            }

            if (presenter.MarkerSearchSet.ParentGUID != Guid.Empty && dictionary.TryGetValue(presenter.MarkerSearchSet.ParentGUID, out var p))
            {
                p.AddChild(presenter);
                list.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// A presenter is selectable when the caller allows shared sets or CanSelect passes. Each
    /// handler closure captures its own pd.
    /// </summary>
    private SearchSetPickerData SpawnData(MarkerSearchSet data)
    {
        var pd = new SearchSetPickerData(data, presenterNameSettings, presenterContext, canSelectSharedWithouRight || CanSelect(data), isMultiselectEnabled);
        pd.OnExpandClicked += () => Data_OnExpandClicked(pd);
        pd.OnClick += () => Data_OnClick(pd);
        pd.OnDoubleClick += () => Data_OnDoubleClick(pd);
        pd.OnToggleButtonClicked += () => Data_OnToggleClicked_Handler(pd);

        if (openedSearchSets.Contains(data.guid))
        {
            pd.SetIsExpanded(true, true);
        }
        
        presenters.Add(pd);
        return pd;
    }

    /// <summary>
    /// Returns false only for a shared set when the user lacks the right to edit shared search
    /// sets.
    /// </summary>
    private bool CanSelect(MarkerSearchSet mss)
    {
        if (mss.IsShared() && !hasRightsToEditSharedSearchSet)
            return false;

        return true;
    }

    /// <summary>
    /// A double click on a set returns the whole current selection; a double click on a folder does
    /// nothing.
    /// </summary>
    private void Data_OnDoubleClick(SearchSetPickerData data)
    {
        if (!data.IsFolder)
        {
            ReturnSelectedSet();
        }
    }
    
    /// <summary>
    /// Shift selects the range from the stored pivot to this presenter; a plain click toggles it
    /// and makes it the pivot for the next shift-click.
    /// </summary>
    private void Data_OnToggleClicked_Handler(SearchSetPickerData presenter)
    {
        if (InputHelper.IsAnyShiftPressed)
        {
            selectionData.SelectPresentersBetweenPivotAndTarget(presenter);
        }
        else
        {
            selectionData.ToggleIsPresenterSelected(presenter, true);
            selectionData.SetPivot(presenter);
        }
    }
    
    /// <summary>
    /// In multiselect mode with an active filter, the clicked presenter and each ancestor up to the
    /// root are marked as opened by the user before the click is passed to the selection. In single
    /// mode a click on a set replaces the selection with it and returns at once, while a click on a
    /// folder does nothing here.
    /// </summary>
    private void Data_OnClick(SearchSetPickerData d)
    {
        if (isMultiselectEnabled)
        {
            if (findController.IsFilterEnabled)
            {
                var iterator = d;
                while (true)
                {
                    iterator.SetCurrentIsOpenAsUser();
                    if (iterator.Parent == null)
                    {
                        break;
                    }
                    iterator = iterator.Parent;
                }
            }
            selectionData.ClickOnPresenter(d);
        }
        else
        {
            if (!d.IsFolder)
            {
                selectionData.ClearSelection();

                selectionData.ToggleIsPresenterSelected(d, true, true);
                ReturnSelectedSet();
            }
        }
    }

    /// <summary>
    /// Records or forgets the GUID so a manual expansion is restored after the picker reopens.
    /// </summary>
    private void Data_OnExpandClicked(SearchSetPickerData data)
    {
        data.SetIsExpanded(!data.IsExpanded, true);
        if (data.IsExpanded)
        {
            openedSearchSets.Add(data.MarkerSearchSet.guid);
        }
        else
        {
            openedSearchSets.Remove(data.MarkerSearchSet.guid);
        }
        
        listBuilder.SetDirty();
    }

    /// <summary>
    /// Walks only one level below each top-level presenter: an expanded root yields its direct
    /// children but not theirs.
    /// </summary>
    private IEnumerable<SearchSetPickerData> GetEnumerationOfAllVisibleElements()
    {
        foreach (var presenter in presenters)
        {
            IEnumerable<SearchSetPickerData> iterator = GetEnumeartionOfSelfAndVisibleChilds(presenter);
            foreach (var data in iterator)
            {
                yield return data;
            }
        }
    }

    IEnumerable<SearchSetPickerData> GetEnumeartionOfSelfAndVisibleChilds(SearchSetPickerData data)
    {
        yield return data;

        if (data.IsExpanded && data.children != null)
        {
            foreach (var sub in data.children)
            {
                yield return sub;
            }
        }
    }

    /// <summary>
    /// The Select button becomes interactable as soon as one non-folder is selected; selected
    /// folders do not count.
    /// </summary>
    private void SelectionData_OnSelectionChanged()
    {
        bool isAnySelected = false;

        foreach (var data in selectionData.GetEnumerationOfAll())
        {
            if (!data.IsFolder && data.IsSelected)
            {
                isAnySelected = true;
                break;
            }
        }

        view.btnSelect.interactable = isAnySelected;
    }

    private void BtnSelect_ClickHandler()
    {
        ReturnSelectedSet();
    }

    /// <summary>
    /// Only selected non-folders are returned. An empty result clears the selection and logs
    /// instead of calling back. The callback is copied before Close because Close nulls it, and
    /// Close runs first so a callback that reopens the picker keeps its new state.
    /// </summary>
    private void ReturnSelectedSet()
    {
        List<MarkerSearchSet> returnList = new List<MarkerSearchSet>();

        foreach (var data in selectionData.GetEnumerationOfAll())
        {
            if (!data.IsFolder && data.IsSelected)
            {
                returnList.Add(data.MarkerSearchSet);
            }
        }

        if (returnList.Count == 0)
        {
            selectionData.ClearSelection();
            Debug.LogError("Null selection error");
            return;
        }

        var onSuccess = OnSuccess;
        Close();
        onSuccess?.Invoke(new PickerResult(returnList));
    }

    /// <summary>
    /// Same pattern as ReturnSelectedSet: take the callback, close, then invoke it.
    /// </summary>
    private void BtnCancel_ClickHandler()
    {
        var onCancel = OnCancel;
        Close();
        onCancel?.Invoke();
    }

    /// <summary>
    /// openedSearchSets is kept, so folder expansions persist across openings.
    /// </summary>
    private void Close()
    {
        ClearOldData();
        VisibleProp.Value = false;
        OnSuccess = null;
        OnCancel = null;
    }

    /// <summary>
    /// Ignored while hidden because the next Open reloads everything. New presenters are appended
    /// to the top level, and BuildHierarchy then re-parents and re-sorts them.
    /// </summary>
    private void SearchSets_OnAddSets(List<MarkerSearchSet> sets)
    {
        if (IsActive)
        {
            foreach (var set in sets)
            {
                SpawnData(set);
            }

            BuildHierarchy();
            listBuilder.SetDirty();

            findController.RefreshSearch();
        }
    }

    /// <summary>
    /// Each removed presenter is detached from whichever list holds it, its parent's children or
    /// the top level, and then released.
    /// </summary>
    private void SearchSets_OnRemoveSets(List<MarkerSearchSet> sets)
    {
        if (IsActive)
        {
            foreach (var set in sets)
            {
                var presenter = GetObject(set.GUID);
                if (presenter != null)
                {
                    // Remove parent lifetime ownership.
                    if (presenter.Parent != null)
                        presenter.Parent.children.Remove(presenter);
                    else
                        presenters.Remove(presenter);

                    presenter.Release();
                }
            }
            listBuilder.SetDirty();
            findController.RefreshSearch();
        }
    }

    /// <summary>
    /// Name, broken and shared flags are refreshed in place. For example, a set that becomes shared
    /// turns unselectable when the user has no edit right and the caller did not allow shared sets.
    /// </summary>
    private void SearchSets_OnChangeSets(List<MarkerSearchSet> sets)
    {
        if (IsActive)
        {
            foreach (var set in sets)
            {
                var targetPresenter = GetObject(set.GUID);
                if (targetPresenter != null)
                {
                    targetPresenter.SetName(set.Name);
                    targetPresenter.SetIsBroken(set.Status != MarkerSearchSet.SearchSetStatus.OK);
                    targetPresenter.SetIsShared(set.IsShared());

                    bool lockedBecauseOfShared = targetPresenter.IsShared && !hasRightsToEditSharedSearchSet && !this.canSelectSharedWithouRight;
                    targetPresenter.SetIsSelectable(!lockedBecauseOfShared);
                }
            }

            findController.RefreshSearch();
        }
    }

    /// <summary>
    /// A click on the empty area clears the selection.
    /// </summary>
    void OnClickNoWhere()
    {
        selectionData.ClearSelection();
    }

    /// <summary>
    /// An empty GUID returns null without scanning.
    /// </summary>
    private SearchSetPickerData GetObject(Guid guid)
    {
        if (guid == Guid.Empty)
            return null;
        
        foreach (var presenter in selectionData.GetEnumerationOfAll())
        {
            if (presenter.MarkerSearchSet.GUID == guid)
            {
                return presenter;
            }
        }

        return null;
    }

    /// <summary>
    /// Releases each presenter in the list and empties it; Close and LoadData both rely on this.
    /// </summary>
    public void ClearOldData()
    {
        foreach (var view in presenters)
        {
            view.Release();
        }
        presenters.Clear();
    }

    /// <summary>
    /// Only one scroll coroutine runs at a time; a new request stops the pending one.
    /// </summary>
    Coroutine scrollCrt;

    /// <summary>
    /// The coroutine sets the top offset directly from a row index and ROW_HEIGHT.
    /// </summary>
    private void ScrollTo(int index, FocusOptions opt)
    {
        if (scrollCrt != null)
        {
            StopCoroutine(scrollCrt);
        }
        scrollCrt = StartCoroutine(ScrollToCrt(index, opt));
    }

    /// <summary>
    /// Waits one frame, so the next Update has ticked the list builder before the viewport is
    /// measured. With index 10, 24 px rows and a 200 px viewport, the element top is 240. CENTER
    /// gives max(0, 240 - 100) = 140, and TO_THE_TOP gives 240 - 24 = 216, leaving one row above.
    /// For an element below the view, CLOSEST_EDGE gives 240 - 200 + 48 = 88, leaving one row of
    /// margin under it.
    /// </summary>
    IEnumerator ScrollToCrt(int index, FocusOptions opt)
    {
        yield return null;

        float viewHeight = view.scrollRect.viewport.rect.height;
        float elementTopPos = index * ROW_HEIGHT;
        float elementBottomPos = elementTopPos + ROW_HEIGHT;
        float outTopOffset = 0;

        switch (opt)
        {
            case FocusOptions.CENTER_ON_ELEMENT:
                outTopOffset = Mathf.Max(0, elementTopPos - viewHeight / 2);
                break;
            case FocusOptions.ELEMENT_TO_THE_TOP:
                outTopOffset = elementTopPos - ROW_HEIGHT;
                break;
            case FocusOptions.ELEMENT_TO_THE_CLOSEST_EDGE:
                {
                    float viewTopPos = UIHelperShared.TopOffset(view.scrollRect);
                    float viewBottomPos = viewTopPos + viewHeight;

                    if (elementTopPos < viewTopPos)
                    {
                        outTopOffset = elementTopPos - ROW_HEIGHT;
                    }
                    else if (elementBottomPos > viewBottomPos)
                    {
                        outTopOffset = elementTopPos - viewHeight + ROW_HEIGHT * 2;
                    }
                }
                break;
        }

        UIHelperShared.SetTopOffset(view.scrollRect, outTopOffset);

        listBuilder.SetDirty();

        scrollCrt = null;
    }

    /// <summary>
    /// The view's gesture handler, registered with Panels3D in Awake.
    /// </summary>
    public IGestureHandler GetBlocker()
    {
        return view.GestureHandler;
    }

    public enum FocusOptions
    {
        CENTER_ON_ELEMENT,
        ELEMENT_TO_THE_TOP,
        ELEMENT_TO_THE_CLOSEST_EDGE
    }

    /// <summary>
    /// Consumes all input data passed to this consumer.
    /// </summary>
    public void Consume(input2.IReusableData inputData)
    {
        inputData.ConsumeAllData();
    }

    public void Fill(input2.Input2Log log)
    {
    }
}
