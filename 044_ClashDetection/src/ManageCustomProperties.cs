/*
 * Lists user-defined property categories, each followed by its properties, as rows that can be
 * selected, sorted, searched and acted on. Opening the screen switches the features controller to
 * this screen state. When the controller reports a change into or out of that state, the screen is
 * shown or hidden. Showing it rebuilds the rows from the loaded project's user props, then
 * reapplies the current sort, the column widths and the last search text. All row presenters live
 * in one list that the list builder renders. Each selection path changes selection flags on
 * presenters and then recounts them, and that count decides whether rename and delete are
 * available. Dragging a header border resizes that column and pushes the new widths to every row.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using amazon.lib;
using application.logic;
using aux;
using input2;
using ui6;
using UnityEngine;
using AppProfiler;
using System.Linq;
using vim;
using static ralveto.Project.Props5.Search;
using static ralveto.Project;
using ralveto.db;
using System.Text.Json.Nodes;
using UnityEngine.UI;
using Vector2 = UnityEngine.Vector2;
using ralveto;

public class ManageCustomProperties : IGestureHandler, IToggleConsumer
{
    /// <summary>
    /// Compared against both ends of every state transition to decide whether to hide or show this
    /// screen.
    /// </summary>
    private ScreensEnum thisState = ScreensEnum.MANAGE_CUSTOM_PROPERTIES;

    /// <summary>
    /// Create and rename go through this dialog, and every call is null-conditional, so nothing
    /// happens while it has no instance.
    /// </summary>
    private IEditPropertyWindow editPropertyWindow => SetUserPropertyDialogLogic.Instance;
    ManageCustomPropertiesViewer viewer => Singleton<ManageCustomPropertiesViewer>.Instance;
    /// <summary>
    /// The enabled canvas is the single "visible" flag: it gates reloads on project events and the
    /// consumption of every gesture.
    /// </summary>
    public bool IsActive => viewer.canvas.enabled;
    /// <summary>
    /// Counts every row, including categories and rows hidden by search, so "selected of" and the
    /// main checkbox compare against all rows.
    /// </summary>
    int countElements => presenters.Count;

    /// <summary>
    /// Raised after confirmed deletion with only the attribs whose Delete call did not report an
    /// error.
    /// </summary>
    public event Action<List<UserAttrib>> OnRemoveAttrib;

    /// <summary>
    /// Scratch buffers for the project queries; the out parameters replace these references on each
    /// call.
    /// </summary>
    List<Project.Props5.Search.PropertyCondition.NameType> nameTypeBuffer;
    List<UserAttrib> userAttribsBuffer;

    private List<ManageCustomPropertiesRowPresenter> presenters;
    /// <summary>
    /// Anchor for Shift range selection; it is set by plain and Ctrl clicks and left unchanged by
    /// Shift clicks.
    /// </summary>
    private ManageCustomPropertiesRowPresenter selectionPivot;

    private List<AppProfiler.DropdownOptions> contextMenuOptions = new List<AppProfiler.DropdownOptions>();

    /// <summary>
    /// Number of selected rows, rewritten by RefreshSelection and ClearSelection; the two derived
    /// flags below listen to it.
    /// </summary>
    private EventedProperty<int> countSelected = new EventedProperty<int>();

    private SortingType currentSortingType = SortingType.CATEGORY;
    private bool sortingAsc = true;

    /// <summary>
    /// Becomes true exactly when the selected count is 1; it starts false until the first count
    /// change arrives.
    /// </summary>
    public class HasOnlyOneSelected : EventedPropertyGet<bool>
    {
        int count;
        public HasOnlyOneSelected(EventedPropertyGet<int> countGetter) : base(false)
        {
            countGetter.OnChanged += RefreshCount;
        }

        private void RefreshCount(int c)
        {
            count = c;
            Refresh();
        }

        private void Refresh()
        {
            Value = count == 1;
        }
    }

    /// <summary>
    /// Becomes true when at least one row is selected; it starts false.
    /// </summary>
    public class AnyRowSelected : EventedPropertyGet<bool>
    {
        int count;
        public AnyRowSelected(EventedPropertyGet<int> countGetter) : base(false)
        {
            countGetter.OnChanged += RefreshCount;
        }

        private void RefreshCount(int c)
        {
            count = c;
            Refresh();
        }

        private void Refresh()
        {
            Value = count > 0;
        }
    }

    public enum SortingType
    {
        CATEGORY, PROPERTY
    }


    private List<ManageCustomPropertiesColumn> columns;
    /// <summary>
    /// Drag state: the mouse x and column width captured at drag start, and the column being
    /// resized (null when no border drag is active).
    /// </summary>
    private float startDragAtX;
    private float columnWidthOnStartDrag;
    private ManageCustomPropertiesColumn draggedColumn;

    private List<TriggerData> triggers;

    bool hasSelectedCategory = false;

    /// <summary>
    /// InitView runs once, on the first Open; until then project change events do not reload
    /// anything.
    /// </summary>
    bool isViewInited = false;

    /// <summary>
    /// Kept so that a reload can reapply the same filter to the newly built presenters.
    /// </summary>
    string lastSearchFieldValue = null;

    HasOnlyOneSelected hasOnlyOneSelectedRow;
    AnyRowSelected anyRowSelected;

    /// <summary>
    /// Rename needs exactly one selected row and delete needs any selected row, each combined with
    /// the manage-object-properties runtime flag.
    /// </summary>
    AllTrueProps canRenameProperty;
    AllTrueProps canRemoveProperty;

    /// <summary>
    /// Subscribes to screen-state and project user-prop events for the object's lifetime; all view
    /// wiring is deferred to InitView.
    /// </summary>
    public ManageCustomProperties()
    {
        FeaturesController.Instance.CurrentStateChanged += FeaturesController_CurrentStateChanged;

        presenters = new List<ManageCustomPropertiesRowPresenter>();

        nameTypeBuffer = new List<Project.Props5.Search.PropertyCondition.NameType>();
        userAttribsBuffer = new List<UserAttrib>();

        Project.OnUserPropsUpdated += OnUserPropsChangeHandler;
        Project.OnUserPropsInserted += OnUserPropsChangeHandler;
        Project.OnUserPropsDeleted += OnUserPropsChangeHandler;

        hasOnlyOneSelectedRow = new HasOnlyOneSelected(countSelected);
        anyRowSelected = new AnyRowSelected(countSelected);

        canRenameProperty = new AllTrueProps(hasOnlyOneSelectedRow, RuntimeProperties.Instance.IsManageObjectPropertiesEnabled);
        canRemoveProperty = new AllTrueProps(anyRowSelected, RuntimeProperties.Instance.IsManageObjectPropertiesEnabled);

        InitHotkeys();
    }

    /// <summary>
    /// Insert, update and delete of user props all land here; a hidden screen skips the reload
    /// because Show reloads anyway.
    /// </summary>
    private void OnUserPropsChangeHandler()
    {
        if (isViewInited && IsActive)
            ReloadData();
    }

    private void InitView()
    {
        isViewInited = true;

        // Order is category, property, type, and it must match the width order the row elements
        // apply.
        columns = new List<ManageCustomPropertiesColumn> { viewer.CategoryHeader, viewer.PropertyHeader, viewer.TypeHeader };

        viewer.gestureSystem.Refresh(new List<IGestureHandler> { this });

        // The list builder renders from the same presenters list, so code that adds, sorts or
        // filters presenters must call SetDirty.
        ElementsHolderCustom<ManageCustomPropertiesRowPresenter> buildedList = new ElementsHolderCustom<ManageCustomPropertiesRowPresenter>(presenters);
        viewer.listBuilder.LinkList(buildedList);

        viewer.CloseBtn.onClick.AddListener(Viewer_OnCloseBtnClicked);

        viewer.CategoryHeaderButton.onClick.AddListener(Viewer_CategoryHeaderClicked);
        viewer.PropertyHeaderButton.onClick.AddListener(Viewer_PropertyHeaderClicked);
        viewer.MainCheckbox.OnClick.AddListener(Viewer_OnMainCheckboxClicked);

        viewer.SearchInputField.onValueChanged.AddListener(OnSearchField_Changed);

        viewer.BtnAddProp.onClick.AddListener(OnAddPropBtn_Clicked);
        viewer.BtnRename.onClick.AddListener(OnRenameBtn_Clicked);
        viewer.BtnDelete.onClick.AddListener(OnDeleteBtn_Clicked);

        // The add button follows the assign-properties right, and the rename and delete buttons
        // follow the combined props.
        TypeHelperShared.SetHandlerAndCall(RuntimeProperties.Instance.IsAssignObjectPropertiesEnabled, OnAssignPropsRightChanged);
        TypeHelperShared.SetHandlerAndCall(canRenameProperty, (value) => viewer.BtnRename.interactable = value);
        TypeHelperShared.SetHandlerAndCall(canRemoveProperty, (value) => viewer.BtnDelete.interactable = value);

        Input2.Instance.RegisterBlocker(this);
    }

    public void OnUserAttribsChanged(List<UserAttrib> userAttribs)
    {
        AppearanceProfilerController.OnUserAttribsChanged(userAttribs);
    }

    private void OnAssignPropsRightChanged(bool value)
    {
        viewer.BtnAddProp.interactable = value;
    }

    private void OnDeleteBtn_Clicked()
    {
        RemoveSelectedProps();
    }

    private void OnRenameBtn_Clicked()
    {
        RenameSelectedElement();
    }

    private void OnAddPropBtn_Clicked()
    {
        CreateNewAttrib();
    }


    /// <summary>
    /// Nothing selected selects every row, including rows hidden by search; any selection clears
    /// everything. For example, with 2 of 5 selected, a click deselects all 5.
    /// </summary>
    private void Viewer_OnMainCheckboxClicked()
    {
        if (countElements != 0)
        {
            if (countSelected.Value == 0)
            {
                presenters.ForEach(p => ToggleIsSelected(p, true));
            }
            else
            {
                presenters.ForEach(p => ToggleIsSelected(p, false));
            }
            RefreshSelection();
        }
    }


    /// <summary>
    /// Clicking the active sort column flips the direction, and clicking the other column sorts
    /// ascending; both are ignored while a border drag is in progress.
    /// </summary>
    private void Viewer_CategoryHeaderClicked()
    {
        if (draggedColumn != null) return;
        if (currentSortingType == SortingType.CATEGORY)
            SetSortingType(SortingType.CATEGORY, !sortingAsc);
        else
            SetSortingType(SortingType.CATEGORY, true);
    }

    private void Viewer_PropertyHeaderClicked()
    {
        if (draggedColumn != null) return;
        if (currentSortingType == SortingType.PROPERTY)
            SetSortingType(SortingType.PROPERTY, !sortingAsc);
        else
            SetSortingType(SortingType.PROPERTY, true);
    }

    private void Viewer_OnCloseBtnClicked()
    {
        Close();
    }

    /// <summary>
    /// The two checks are independent, so a transition out of this state hides the screen and one
    /// into it shows the screen.
    /// </summary>
    private void FeaturesController_CurrentStateChanged(ScreensEnum from, ScreensEnum to)
    {
        if (from == thisState)
            Hide();
        if (to == thisState)
            Show();
    }


    /// <summary>
    /// Every open resets the sort to category ascending, whatever sort was used before.
    /// </summary>
    public void Open()
    {
        if (isViewInited == false) InitView();
        FeaturesController.Instance.CurrentState = thisState;

        SetSortingType(SortingType.CATEGORY, true);
    }

    /// <summary>
    /// The old rows are released first, so ClearSelection here only resets the counters and the
    /// checkbox; selection never survives a reload. The new rows then get the current sort, the
    /// column widths and the last search filter.
    /// </summary>
    private void ReloadData()
    {
        ClearDrawedData();
        ClearSelection();

        LoadData();
        SetSortingType(currentSortingType, sortingAsc);
        RefreshWidthOfPresentersColumns();

        OnSearchField_Changed(lastSearchFieldValue);

        RefreshSelectedOfLabel();
    }

    /// <summary>
    /// Reverts the controller state only when this screen is the current one, then drops all rows
    /// and selection.
    /// </summary>
    public void Close()
    {
        if (FeaturesController.Instance.CurrentState == thisState)
            FeaturesController.Instance.RevertState();

        ClearDrawedData();
        ClearSelection();
    }


    /// <summary>
    /// Each presenter is released before the list is emptied.
    /// </summary>
    private void ClearDrawedData()
    {
        foreach (var presenter in presenters)
        {
            presenter.Release();
        }
        presenters.Clear();
    }

    /// <summary>
    /// With no loaded project, the fallback result is an error that is logged, and no rows are
    /// built.
    /// </summary>
    private void LoadData()
    {
        nameTypeBuffer.Clear();
        ResultInfo result = LoadedProject.Instance?.UserProps.GetCategories(out nameTypeBuffer) ?? new ResultInfo(Result.ERROR_INVALID_ARGUMENT);

        if (result.IsOk)
        {
            foreach (var categoryNameType in nameTypeBuffer)
            {
                SpawnCategory(categoryNameType);
            }
        }
        else
        {
            Debug.LogError(result.ToString());
        }

        nameTypeBuffer.Clear();
    }

    /// <summary>
    /// Adds the category row and then each of its properties right after it. The properties are
    /// also stored in the category's childs so that deleting the category can expand to them.
    /// </summary>
    private void SpawnCategory(PropertyCondition.NameType categoryNameType)
    {
        userAttribsBuffer.Clear();
        LoadedProject.Instance.UserProps.GetAttribs(categoryNameType, out userAttribsBuffer);

        var categoryData = new MCPData(categoryNameType);

        SpawnElement(categoryData);

        foreach (var userAttrib in userAttribsBuffer)
        {
            var userAttribData = new MCPData(userAttrib);
            categoryData.childs.Add(userAttribData);
            SpawnElement(userAttribData);
        }
    }

    /// <summary>
    /// Each handler captures its own presenter, so row events identify which row fired.
    /// </summary>
    private void SpawnElement(MCPData data)
    {
        var elementPresenter = new ManageCustomPropertiesRowPresenter(data, viewer.rowElementPrefab);
        elementPresenter.OnClick += () => Presenter_OnClick(elementPresenter);
        elementPresenter.OnCheckboxClicked += () => Presenter_OnCheckboxClicked(elementPresenter);
        elementPresenter.OnRightClick += () => Presenter_OnRightClick(elementPresenter);

        presenters.Add(elementPresenter);
        viewer.listBuilder.SetDirty();
    }


    private void Presenter_OnClick(ManageCustomPropertiesRowPresenter presenter)
    {
        ClickOnPresenter(presenter);
    }

    /// <summary>
    /// A Shift checkbox click adds the range from the pivot to this row and keeps the existing
    /// selection (Ctrl semantics). A plain checkbox click toggles only this row and does not move
    /// the pivot.
    /// </summary>
    private void Presenter_OnCheckboxClicked(ManageCustomPropertiesRowPresenter presenter)
    {
        if (InputHelper.IsAnyShiftPressed)
        {
            SelectPresentersBetweenPresenterAndPivot(presenter, true);
        }
        else
        {
            ToggleIsSelected(presenter);
        }
        RefreshSelection();
    }

    /// <summary>
    /// Right-clicking an unselected row first selects it as a normal click would; right-clicking a
    /// selected row keeps a multi-selection so the menu acts on all of it.
    /// </summary>
    private void Presenter_OnRightClick(ManageCustomPropertiesRowPresenter presenter)
    {
        if (presenter.IsSelected == false)
            ClickOnPresenter(presenter);

        OpenContextMenu();
    }

    private void OpenContextMenu()
    {
        contextMenuOptions.Clear();
        // Each entry's enabled flag comes from the same prop that drives the matching toolbar
        // button.
        contextMenuOptions.Add(new DropdownOptions(UserText.MCP_Context_CreateNewElement, null, null, CreateNewAttrib, 0, RuntimeProperties.Instance.IsAssignObjectPropertiesEnabled.Value));
        contextMenuOptions.Add(new DropdownOptions(UserText.Rename, null, null, RenameSelectedElement, 0, canRenameProperty.Value));
        contextMenuOptions.Add(new DropdownOptions(UserText.Delete, null, null, RemoveSelectedProps, 0, canRemoveProperty.Value));

        viewer.ContextMenu.SetOptions(contextMenuOptions);
        viewer.ContextMenu.OpenByMouse();
    }

    private void CreateNewAttrib()
    {
        editPropertyWindow?.CreateNewProperty();
    }

    /// <summary>
    /// If several rows are selected, the last one in list order wins; rename is only offered when
    /// exactly one row is selected.
    /// </summary>
    private void RenameSelectedElement()
    {
        ManageCustomPropertiesRowPresenter selectedPresenter = null;
        foreach (var presenter in presenters)
        {
            if (presenter.IsSelected)
            {
                selectedPresenter = presenter;
            }
        }

        if (selectedPresenter != null)
        {
            if (selectedPresenter.IsCategory)
            {
                editPropertyWindow?.RenameCategory(selectedPresenter.data.CategoryNameType);
            }
            else
            {
                editPropertyWindow?.RenameProperty(selectedPresenter.data.UserAttrib);
            }
        }
    }

    /// <summary>
    /// Selected categories expand to their child properties, and the HashSet removes duplicates.
    /// For example, category A with p1 and p2, plus p1 selected on its own, gives {p1, p2}.
    /// Selecting only an empty category yields nothing, and no dialog opens.
    /// </summary>
    private void RemoveSelectedProps()
    {
        Statistics.AddStat(StatActionType.RemovePropertyToElements);
        HashSet<UserAttrib> attribs = new HashSet<UserAttrib>();
        bool hasChildsInAttribsToDelete = false;

        foreach (var presenter in presenters)
        {
            if (presenter.IsSelected)
            {
                if (presenter.IsCategory)
                {
                    hasChildsInAttribsToDelete = true;
                    foreach (var child in presenter.data.childs)
                    {
                        if (child.UserAttrib != null)
                            attribs.Add(child.UserAttrib);
                    }
                }
                else
                {
                    if (presenter.data.UserAttrib != null)
                        attribs.Add(presenter.data.UserAttrib);
                }
            }
        }
        if (attribs.Count > 0)
        {
            // Runs only on confirmation. Attribs whose Delete reports a failure are logged and
            // left out of the event, the preset cleanup and the appearance update.
            Action<bool> onWindowClosed = (bool result) =>
            {
                if (result)
                {
                    List<UserAttrib> removedAttribs = new List<UserAttrib>();
                    foreach (var attrib in attribs)
                    {
                        var resultInfo = LoadedProject.Instance?.UserProps.Delete(attrib);
                        if (resultInfo != null && resultInfo.Value.IsOk == false)
                        {
                            Debug.LogError("Can't remove attrib " + attrib.display_name + ". Reason: " + resultInfo.Value.ToString());
                            continue;
                        }
                        removedAttribs.Add(attrib);
                    }

                    OnRemoveAttrib?.Invoke(removedAttribs);
                    PropertiesPresetController.Instance.RemoveUserPropertiesFromPresets(removedAttribs);

                    ReloadData();
                    OnUserAttribsChanged(removedAttribs);
                }
            };
            // The dialog is told whether a whole category was part of the selection.
            LSingleton<WindowDeleteCustomProperties>.Instance.Show(hasChildsInAttribsToDelete, onWindowClosed);
        }
    }


    /// <summary>
    /// Resets the counters directly instead of recounting, since every row has just been
    /// deselected.
    /// </summary>
    private void ClearSelection()
    {
        foreach (var presenter in presenters)
        {
            ToggleIsSelected(presenter, false);
        }
        countSelected.Value = 0;
        hasSelectedCategory = false;
        viewer.MainCheckbox.SetState(0);
        RefreshSelectedOfLabel();
    }

    /// <summary>
    /// Shift selects a range (adding to the selection with Ctrl); Ctrl alone toggles one row; no
    /// modifier makes this row the only selection.
    /// </summary>
    private void ClickOnPresenter(ManageCustomPropertiesRowPresenter presenter)
    {
        bool isCtrl = InputHelper.IsAnyControlPressed;

        if (InputHelper.IsAnyShiftPressed)
        {
            SelectPresentersBetweenPresenterAndPivot(presenter, isCtrl);
        }
        else
        {
            // When press Shift we don't change pivot
            selectionPivot = presenter;

            if (isCtrl)
            {
                ToggleIsSelected(presenter);
            }
            else
            {
                ClearSelection();
                ToggleIsSelected(presenter, true);
            }
        }
        RefreshSelection();
    }

    /// <summary>
    /// The range is counted over visible rows only. A pivot or row that is not among them gives -1,
    /// which is clamped to 0, so the range then starts at the first visible row. Example: pivot at
    /// index 4 and a click at index 1 set rows 1 through 4.
    /// </summary>
    private void SelectPresentersBetweenPresenterAndPivot(ManageCustomPropertiesRowPresenter presenter, bool isCtrl)
    {
        if(isCtrl == false)
        {
            ClearSelection();
        }

        var enumerable = GetNotFiltered();
        int presenterIndex = Mathf.Max(0, IndexOf(enumerable, selectionPivot));
        int pivotIndex = Mathf.Max(0, IndexOf(enumerable, presenter));

        int minIndex = Mathf.Min(presenterIndex, pivotIndex);
        int maxIndex = Mathf.Max(presenterIndex, pivotIndex);

        int idx = 0;

        // Computed before the loop because the loop changes the clicked row's own state; with
        // Ctrl, the whole range takes the inverse of the clicked row's prior state.
        bool newValue = isCtrl ? !presenter.IsSelected : true;
        foreach (var p in enumerable)
        {
            // if presenter between pivot and target
            if (idx >= minIndex && idx <= maxIndex)
            {
                ToggleIsSelected(p, newValue);
            }
            idx++;
        }
    }

    /// <summary>
    /// Lazy: each enumeration walks presenters again, so indices stay consistent only while
    /// isFiltered is unchanged between the walks.
    /// </summary>
    private IEnumerable<ManageCustomPropertiesRowPresenter> GetNotFiltered()
    {
        foreach (var p in presenters)
        {
            if (p.isFiltered)
                continue;
            yield return p;
        }
    }

    private int IndexOf(IEnumerable<ManageCustomPropertiesRowPresenter> enumeration, ManageCustomPropertiesRowPresenter presenter)
    {
        int idx = 0;
        foreach (var p in enumeration)
        {
            if (p == presenter)
                return idx;
            idx++;
        }

        return -1;
    }

    /// <summary>
    /// Recounts the selection from the flags. The main checkbox then shows 0 for none, 2 for
    /// partial and 1 for all. Because all rows are counted, Ctrl+A under a filter that leaves 4 of
    /// 10 rows visible shows partial.
    /// </summary>
    private void RefreshSelection()
    {
        countSelected.Value = 0;
        hasSelectedCategory = false;

        int firstTypeFound = -1;

        int count = 0;
        foreach (var p in presenters)
        {
            if (p.IsSelected)
            {
                hasSelectedCategory |= p.IsCategory;

                if (anyRowSelected.Value == false || p.data.Type == firstTypeFound)
                {
                    if (anyRowSelected.Value == false)
                        firstTypeFound = p.data.Type;
                }

                count++;
            }
        }
        countSelected.Value = count;

        if (anyRowSelected.Value == false)
        {
            viewer.MainCheckbox.SetState(0);
        }
        else if (countSelected.Value < countElements)
        {
            viewer.MainCheckbox.SetState(2);

        }
        else
        {
            viewer.MainCheckbox.SetState(1);
        }

        RefreshSelectedOfLabel();
    }

    /// <summary>
    /// The format receives the selected count and then the total row count.
    /// </summary>
    private void RefreshSelectedOfLabel()
    {
        viewer.selectedOfLabel.text = string.Format(UserText.SelectedOf,
           countSelected.Value,
           countElements);
    }


    private void ToggleIsSelected(ManageCustomPropertiesRowPresenter presenter)
    {
        ToggleIsSelected(presenter, !presenter.IsSelected);
    }

    private void ToggleIsSelected(ManageCustomPropertiesRowPresenter presenter, bool value)
    {
        presenter.SetIsSelected(value);
    }

    /// <summary>
    /// Sorts the shared presenters list in place and marks the list for redraw.
    /// </summary>
    private void SetSortingType(SortingType type, bool asc)
    {
        currentSortingType = type;
        sortingAsc = asc;
        RefreshSortingArrowState();

        switch (type)
        {
            case SortingType.CATEGORY:
                presenters.Sort(SortingCategoryComparer);
                break;
            case SortingType.PROPERTY:
                presenters.Sort(SortingPropertyComparer);
                break;
        }

        viewer.listBuilder.SetDirty();
    }

    private void RefreshSortingArrowState()
    {
        viewer.CategoryArrowDown.SetActive(currentSortingType == SortingType.CATEGORY && sortingAsc);
        viewer.CategoryArrowUp.SetActive(currentSortingType == SortingType.CATEGORY && !sortingAsc);

        viewer.PropertyArrowDown.SetActive(currentSortingType == SortingType.PROPERTY && sortingAsc);
        viewer.PropertyArrowUp.SetActive(currentSortingType == SortingType.PROPERTY && !sortingAsc);
    }

    /// <summary>
    /// Swapping the operands reverses the whole order, including the tiebreak. Rows ("B","x") and
    /// ("A","y") give B after A in ascending order and A after B in descending order.
    /// </summary>
    private int SortingCategoryComparer(ManageCustomPropertiesRowPresenter a, ManageCustomPropertiesRowPresenter b)
    {
        var firstElement = sortingAsc ? a : b;
        var secondElement = sortingAsc ? b : a;

        int diff = firstElement.data.Category.CompareTo(secondElement.data.Category);
        if (diff == 0)
            diff = firstElement.data.Property.CompareTo(secondElement.data.Property);

        return diff;
    }

    /// <summary>
    /// The same scheme as the category comparer, with property as the primary key and category as
    /// the tiebreak.
    /// </summary>
    private int SortingPropertyComparer(ManageCustomPropertiesRowPresenter a, ManageCustomPropertiesRowPresenter b)
    {
        var firstElement = sortingAsc ? a : b;
        var secondElement = sortingAsc ? b : a;

        int diff = firstElement.data.Property.CompareTo(secondElement.data.Property);
        if (diff == 0)
            diff = firstElement.data.Category.CompareTo(secondElement.data.Category);

        return diff;
    }

    /// <summary>
    /// Empty or whitespace text shows every row; any other text hides rows that do not match.
    /// Selection flags are not changed, so hidden rows can stay selected.
    /// </summary>
    private void OnSearchField_Changed(string value)
    {
        lastSearchFieldValue = value;

        if (string.IsNullOrWhiteSpace(value))
        {
            foreach (var presenter in presenters)
            {
                presenter.isFiltered = false;
            }
        }
        else
        {
            foreach (var presenter in presenters)
            {
                presenter.isFiltered = GetIsFilteredBySearch(presenter, value);
            }
        }

        viewer.listBuilder.SetDirty();
    }

    /// <summary>
    /// Case-insensitive substring match on category or property; "wall" matches "Walls". A row is
    /// kept if either field matches.
    /// </summary>
    private bool GetIsFilteredBySearch(ManageCustomPropertiesRowPresenter presenter, string searchStr)
    {
        searchStr = searchStr.ToLower();

        bool filtered = true;
        if (presenter.data.Category.ToLower().Contains(searchStr))
            filtered = false;
        else if (presenter.data.Property.ToLower().Contains(searchStr))
            filtered = false;

        return filtered;
    }

    /// <summary>
    /// Rows are rebuilt before the canvas is enabled, so the screen never shows stale rows.
    /// </summary>
    private void Show()
    {
        ReloadData();

        SetIsActive(true);
    }

    private void Hide()
    {
        SetIsActive(false);
    }

    private void SetIsActive(bool value)
    {
        viewer.listBuilder.IsActive = value;
        viewer.canvas.enabled = value;
        viewer.gestureSystem.SetActive(value);
    }

    #region Gestures

    /// <summary>
    /// Every gesture is consumed while the screen is active, whatever the pointer position, which
    /// blocks input to whatever lies beneath.
    /// </summary>
    public bool BlockMouseDown(Vector2 mouse) => IsConsume(mouse);
    public bool Click(Vector2 mouse) => IsConsume(mouse);
    public bool DoubleClick(Vector2 mouse) => IsConsume(mouse);
    public bool Press(Vector2 mouse) => IsConsume(mouse);
    /// <summary>
    /// Shows the horizontal resize cursor when the pointer is over any column's right border;
    /// otherwise it shows the normal cursor.
    /// </summary>
    public bool Hover(Vector2 mouse)
    {
        bool isConsumed = IsConsume(mouse);
        CursorManager.CURSOR resultCursor = CursorManager.CURSOR.Normal;
        if (isConsumed)
        {
            Vector2 screenPos = mouse.AdoptUIToScreen();
            foreach (var column in columns)
            {
                if (column.rightBorder.RectangleContainsScreenPoint(screenPos))
                {
                    resultCursor = CursorManager.CURSOR.ResizeHorizontal;
                    break;
                }
            }
        }

        CursorManager.SetCursor(resultCursor);
        return isConsumed;
    }
    /// <summary>
    /// Only a drag that starts on a column's right border sets draggedColumn; other drags are still
    /// consumed but resize nothing.
    /// </summary>
    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        bool isConsumed = IsConsume(mouseFrom);

        if (isConsumed)
        {
            Vector2 screenPos = mouseFrom.AdoptUIToScreen();
            foreach (var column in columns)
            {
                if (column.rightBorder.RectangleContainsScreenPoint(screenPos))
                {
                    startDragAtX = mouseFrom.x;
                    draggedColumn = column;
                    columnWidthOnStartDrag = column.Width;
                    break;
                }
            }
        }

        return isConsumed;
    }
    /// <summary>
    /// The width comes from the total offset since drag start, not by summing deltas. Starting at
    /// width 200 with x at 500, moving to x 460 gives 160; moving to x 400 gives 100, which the
    /// column clamps to its minimum.
    /// </summary>
    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        if (draggedColumn != null)
        {
            float offset = mouseFrom.x - startDragAtX;

            draggedColumn.SetWidth(columnWidthOnStartDrag + offset);

            RefreshWidthOfPresentersColumns();
        }
    }

    /// <summary>
    /// Clearing this lets header clicks sort again.
    /// </summary>
    public void FinishDrag()
    {
        draggedColumn = null;
    }

    /// <summary>
    /// Widths are taken in header column order and applied to every row, so new rows must get this
    /// call too.
    /// </summary>
    private void RefreshWidthOfPresentersColumns()
    {
        float[] widths = new float[columns.Count];

        for (int i = 0; i < columns.Count; i++)
        {
            widths[i] = columns[i].Width;
        }

        foreach (var presenter in presenters)
        {
            presenter.SetWidth(widths);
        }
    }

    public bool Wheel(Vector2 center, float value) => IsConsume(center);
    public bool ZoomGesture(Vector2 center, float value) => IsConsume(center);

    /// <summary>
    /// The position is ignored: the screen consumes input whenever its canvas is enabled.
    /// </summary>
    private bool IsConsume(Vector2 mousePos)
    {
        return IsActive;
    }

    #endregion

    #region Hotkeys

    private void InitHotkeys()
    {
        triggers = new List<TriggerData>()
        {
            new TriggerData("Select all", KeyCtrlAHandler,
                new HotKeyConfig(KeyCode.A, KeyCode.LeftControl))
        };
    }

    /// <summary>
    /// Adds every visible row to the selection without clearing rows already selected, including
    /// rows hidden by search.
    /// </summary>
    private void KeyCtrlAHandler()
    {
        foreach (var p in presenters)
        {
            if (p.isFiltered == false)
            {
                ToggleIsSelected(p, true);
            }
        }
        RefreshSelection();
    }

    /// <summary>
    /// Hands keyboard input to the trigger list, where Ctrl+A is matched.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
    }

    public void Fill(Input2Log log)
    {
        log.Add(nameof(ManageCustomProperties));
        UIHelperShared.Fill(log, triggers, true);
    }



    #endregion
}
