/*
 * Presents one row of the search-set tree: each instance wraps a MarkerSearchSet, owns its child
 * rows and drives three column widgets (checkbox, main and activate) that a SearchSetFactory
 * spawns in Create and recycles in Release. Open, selected, shared, dragged and broken state live
 * in fields and are pushed to the widgets only while all three exist. Create replays that state,
 * so setters may run before the row is ever shown. Widget clicks are re-raised as the presenter's
 * own events, and broken reasons roll up from child rows into folders.
 */
using System;
using System.Collections.Generic;
using System.Text;
using aux;
using SSet;
using ui6;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;


public class SearchSetRowPresenter : IDrawableCustomHeight, ISearchSetSortingData, Properties.IGestureDragHandler
{
    public int HierarchyLevel;

    public MarkerSearchSet markerSearchSet { get; protected set; }
    public Guid GUID => markerSearchSet?.GUID ?? Guid.Empty;
    public bool IsFolder => markerSearchSet.IsFolder();
    string name;
    public string Name
    {
        get => name;
        set
        {
            name = value;
            if (IsViewExist)
                mainViewer.SetName(value);
        }
    }

    public SearchSetElementCheckbox checkboxViewer;
    public SearchSetElementMain mainViewer;
    public SearchSetElementActivate activateViewer;
    public List<SearchSetRowPresenter> children = new();
    public SearchSetRowPresenter Parent;

    /// <summary>
    /// isOpenByUser remembers the last state set with byUser true, while isOpenAuto is what is
    /// shown; ReturnToUserOpenState copies the first back into the second after an automatic expand
    /// or collapse.
    /// </summary>
    bool isOpenByUser;
    bool isOpenAuto;
    public bool IsOpen => isOpenAuto;

    bool isShareMode = false;
    bool isDraggedMode = false;
    public bool isSharedFolder { get; private set; } = false; // init value on it's created from set.IsShared. if it's user's set then it's false for this class
    public bool WasShared { get; private set; } // it's util for dragging mechanics: to know is it were shared before a drag&drop. Because (say)
                                                // folders user can drag&drop are shared folders it's not.

    public bool IsBroken => IsBrokenReasons.Count > 0;

    public string BrokenStatusString { get; private set; }

    /// <summary>
    /// A set contributes at most one reason, while a folder holds the concatenation of its
    /// children's lists, so it counts every problem set below it, duplicates included.
    /// </summary>
    public List<string> IsBrokenReasons = new();

    public float LastYPos
    {
        get => lastYPos;
        set => lastYPos = value;
    }
    bool hasRightsForDropIn = false;
    float lastYPos;

    public bool IsSelected { get; private set; }

    public bool IsViewExist => checkboxViewer != null && mainViewer != null && activateViewer != null;

    public bool isFilteredBySearching = false;
    public bool isFilteredByShareMode = false;
    public bool isFiltered
    {
        get => isFilteredBySearching || isFilteredByShareMode;
        set
        {

        }
    }

    public event Action ActivateBtnClicked;
    public event Action OnDoubleClick;
    public event Action OnExpandClicked;
    public event Action OnCheckboxClicked;
    public event Action OnClick;
    public event Action OnRightClick;


    public float height => SearchSetController.ROW_HEIGHT;

    /// <summary>
    /// Set when the animation is requested before the widgets exist; Create plays it once and then
    /// clears the flag.
    /// </summary>
    bool playCreationAnimationOnCreate;

    SearchSetFactory factory;
    /// <summary>
    /// Supplied by the caller and used as scratch space: RefreshIsBroken clears it both before and
    /// after building the text, so one builder can serve many rows.
    /// </summary>
    StringBuilder brokenStatusStringBuilder;

    float width = 200f;

    /// <summary>
    /// No widgets exist yet, so the Name assignment here only stores the value; the shared flag is
    /// set only for folders whose set reports IsShared.
    /// </summary>
    public SearchSetRowPresenter(MarkerSearchSet sset, SearchSetFactory factory, float width, StringBuilder sb)
    {
        brokenStatusStringBuilder = sb;

        markerSearchSet = sset;
        isSharedFolder = IsFolder && sset.IsShared();
        Name = sset.Name;

        this.factory = factory;
        this.width = width;
    }

    public void PlayCreateAnimation()
    {
        if (IsViewExist)
            mainViewer.PlayCreatingAnimation();
        else
            playCreationAnimationOnCreate = true;
    }

    public void UpdateSet(MarkerSearchSet set)
    {
        this.markerSearchSet = set;
        isSharedFolder = set.IsSharedFolder();
        Name = set.Name;
    }

    /// <summary>
    /// Adds this row and then, depth first, all its descendants to setList; rows already in the set
    /// are ignored.
    /// </summary>
    public void CallRemove(SortedSet<SearchSetRowPresenter> setList)
    {
        setList.Add(this);
        foreach (var child in children)
        {
            child.CallRemove(setList);
        }
    }

    /// <summary>
    /// The steps after SpawnElement rely on the factory having assigned all three widgets. The
    /// stored state is then replayed so a recycled widget shows this row's selection, drag, level,
    /// broken and open state, with the shared icon only on a top-level row.
    /// </summary>
    public void Create(Transform parent)
    {
        if (IsViewExist == false)
        {
            factory.SpawnElement(this);

            if (playCreationAnimationOnCreate)
            {
                playCreationAnimationOnCreate = false;
                mainViewer.PlayCreatingAnimation();
            }

            RefreshIsSelected();
            activateViewer.SetIsShared(HierarchyLevel == 0 && isSharedFolder);
            activateViewer.SetIsShareMode(isShareMode);
            RefreshIsDraggedMode();
            mainViewer.SetLevel(HierarchyLevel);
            RefreshIsBroken();
            mainViewer.SetIsOpenState(IsOpen);
            SubscribeToEvents();
        }
    }

    /// <summary>
    /// Clears the selection highlight and detaches the handlers before recycling, so a pooled
    /// widget neither shows this row's selection nor raises this row's events when it is reused.
    /// </summary>
    public void Release()
    {
        if (IsViewExist)
        {
            mainViewer.SetIsSelected(false);
            activateViewer.SetIsSelected(false);
            UnsubscribeFromEvents();
            factory.Recycle(this);
        }
    }

    /// <summary>
    /// The activate widget's click and right click reuse the main widget's handlers, so both
    /// columns raise the same OnClick and OnRightClick; UnsubscribeFromEvents must mirror this list
    /// exactly.
    /// </summary>
    void SubscribeToEvents()
    {
        checkboxViewer.OnClick += CheckBox_ClickHandler;
        mainViewer.OnRightClick += RightClickHandler;
        mainViewer.OnClick += mainViewer_ClickHandler;
        mainViewer.OnDoubleClick += mainViewer_DoubleClickHandler;
        mainViewer.OnExpandClick += ExpandButton_ClickHandler;
        activateViewer.OnActivateClick += ActivateBtn_ClickHandler;
        activateViewer.OnClick += mainViewer_ClickHandler;
        activateViewer.OnRightClick += RightClickHandler;
    }
    void UnsubscribeFromEvents()
    {
        checkboxViewer.OnClick -= CheckBox_ClickHandler;
        mainViewer.OnRightClick -= RightClickHandler;
        mainViewer.OnClick -= mainViewer_ClickHandler;
        mainViewer.OnDoubleClick -= mainViewer_DoubleClickHandler;
        mainViewer.OnExpandClick -= ExpandButton_ClickHandler;
        activateViewer.OnActivateClick -= ActivateBtn_ClickHandler;
        activateViewer.OnClick -= mainViewer_ClickHandler;
        activateViewer.OnRightClick -= RightClickHandler;
    }

    /// <summary>
    /// The activate column is placed through anchoredPosition with x fixed at 0 and y negated,
    /// because anchored y grows upward; for example, a row at y 40 goes to (0, -40).
    /// </summary>
    public void SetPosition(float x, float y)
    {
        checkboxViewer.SetPosition(x, y);
        mainViewer.SetPosition(x, y);
        (activateViewer.transform as RectTransform).anchoredPosition = new Vector2(0, -y);
    }

    protected virtual void RefreshVisual()
    {

    }

    void ExpandButton_ClickHandler()
    {
        OnExpandClicked?.Invoke();
    }
    void ActivateBtn_ClickHandler()
    {
        ActivateBtnClicked?.Invoke();
    }
    void BuildListToActivate(HashSet<MarkerSearchSet> sets, SearchSetRowPresenter presenter)
    {
        if (presenter.IsFolder)
        {
            foreach (var child in presenter.children)
            {
                BuildListToActivate(sets, child);
            }
        }
        else
        {
            sets.Add(presenter.markerSearchSet);
        }
    }
    void CheckBox_ClickHandler()
    {
        OnCheckboxClicked?.Invoke();
    }
    public void mainViewer_ClickHandler()
    {
        OnClick?.Invoke();
    }
    void mainViewer_DoubleClickHandler()
    {
        OnDoubleClick?.Invoke();
    }
    void RightClickHandler()
    {
        OnRightClick?.Invoke();
    }

    /// <summary>
    /// Assigns levels down the whole subtree: a root set to 0 gives its children 1 and its
    /// grandchildren 2, and each existing main widget receives its level.
    /// </summary>
    public void SetHierarchyLevel(int level)
    {
        HierarchyLevel = level;
        foreach (var item in children)
        {
            item.SetHierarchyLevel(HierarchyLevel + 1);
        }
        if(IsViewExist)
            mainViewer.SetLevel(HierarchyLevel);
    }

    /// <summary>
    /// Pre-order walk: the action runs on this row first, then on its children. With onlyOpened
    /// true, a closed folder still gets the action but its children are skipped. A null action does
    /// nothing.
    /// </summary>
    public void RunActionRecursive(Action<SearchSetRowPresenter> action, bool onlyOpened = false)
    {
        if (action == null)
            return;

        action.Invoke(this);
        if (IsOpen || onlyOpened == false)
            foreach (var item in children)
            {
                item.RunActionRecursive(action, onlyOpened);
            }
    }

    /// <summary>
    /// Depth-first search that returns the first matching row, this one included; Guid.Empty
    /// returns null at once.
    /// </summary>
    public SearchSetRowPresenter FindRowByGUID(Guid guid)
    {
        if (Guid.Empty == guid)
            return null;
        if (markerSearchSet.GUID == guid)
            return this;
        foreach (var item in children)
        {
            if (item.GUID == guid)
                return item;
            var childResult = item.FindRowByGUID(guid);
            if (childResult != null)
                return childResult;
        }
        return null;
    }

    /// <summary>
    /// Shows the expand arrow when the view exists, and moves the child's whole subtree to one
    /// level below this row.
    /// </summary>
    public void AddChild(SearchSetRowPresenter child)
    {
        children.Add(child);
        if (IsViewExist)
            mainViewer.SetArrowVisible(true);
        child.SetHierarchyLevel(HierarchyLevel + 1);
    }
    public void RemoveChild(SearchSetRowPresenter child)
    {
        children.Remove(child);
        if (children.Count == 0)
        {
            if (IsViewExist)
                mainViewer.SetArrowVisible(false);
        }
    }
    public bool HasChildRecursive(Guid guid)
    {
        bool result = markerSearchSet.GUID == guid; ;
        if (result == false)
        {
            foreach (var child in children)
            {
                result = child.HasChildRecursive(guid);
                if (result)
                    break;
            }
        }
        return result;
    }

    public void ReturnToUserOpenState()
    {
        SetIsOpen(isOpenByUser, true);
    }
    /// <summary>
    /// Rows that are not folders ignore this call. With byUser false, only the shown state changes.
    /// Opening hides the folder's broken marker, and closing rebuilds it through RefreshIsBroken.
    /// </summary>
    public void SetIsOpen(bool value, bool byUser)
    {
        if (IsFolder == false)
            return;

        if (byUser)
            isOpenByUser = value;

        isOpenAuto = value;

        if (IsViewExist)
        {
            mainViewer.SetIsOpenState(IsOpen);
            if (value)
                activateViewer.SetIsBroken(false, "");
            else
                RefreshIsBroken();
        }
    }

    public void SetIsDraggedMode(bool value, bool HasRights)
    {
        isDraggedMode = value;
        hasRightsForDropIn = HasRights;

        RefreshIsDraggedMode();
    }

    /// <summary>
    /// While a drag runs, a row that may not receive the drop is greyed out in both the main and
    /// the activate widget.
    /// </summary>
    void RefreshIsDraggedMode()
    {
        if (IsViewExist)
        {
            mainViewer.SetIsDraggedMode(isDraggedMode);
            if (isDraggedMode && hasRightsForDropIn == false)
            {
                mainViewer.SetInnactive();
                activateViewer.SetInnactive(true);
            }
            else
                activateViewer.SetInnactive(false);
        }
    }

    public void SetIsSharedMode(bool value)
    {
        isShareMode = value;
        if (IsViewExist)
            activateViewer.SetIsShareMode(value);
        if (value)
            WasShared = isSharedFolder;
    }

    /// <summary>
    /// Pushes this row before its descendants, so popping the stack returns every row after all of
    /// its descendants. RefreshIsBrokenReasons needs that order, because a folder copies its
    /// children's current lists.
    /// </summary>
    public void StartBuildIsBrokenStack(Stack<SearchSetRowPresenter> stack)
    {
        stack.Push(this);
        foreach (var child in children)
        {
            child.StartBuildIsBrokenStack(stack);
        }
    }

    public void SetIsSelected(bool value)
    {
        IsSelected = value;
        RefreshIsSelected();
    }
    void RefreshIsSelected()
    {
        if (IsViewExist)
        {
            mainViewer.SetIsSelected(IsSelected);
            activateViewer.SetIsSelected(IsSelected);
            checkboxViewer.SetIsSelected(IsSelected);
        }
    }
    public void SetIsShared(bool value)
    {
        isSharedFolder = value;
        if (IsViewExist)
            activateViewer.SetIsShared(HierarchyLevel == 0 && value);
    }
    /// <summary>
    /// A set row takes its status text from searchSetStatusUtil, where a null or empty string adds
    /// no reason; any other row rebuilds its list from its children's lists. For example, a folder
    /// over one broken set and a subfolder with two broken sets gets three reasons.
    /// </summary>
    public void RefreshIsBrokenReasons()
    {
        IsBrokenReasons.Clear();

        if (markerSearchSet.Role == MarkerSearchSet.NodeRole.Set)
        {
            var brokenStatus = HelperV5.searchSetStatusUtil.GetNodeStatusString(markerSearchSet);
            if (string.IsNullOrEmpty(brokenStatus) == false)
                IsBrokenReasons.Add(brokenStatus);
        }
        else
        {
            foreach (var child in children)
            {
                IsBrokenReasons.AddRange(child.IsBrokenReasons);
            }
        }
        RefreshIsBroken();
    }

    /// <summary>
    /// With 12 reasons, the text is the few-sets header formatted with 12, then reasons 0 to 9 each
    /// on a new line, then "...". With one reason, a folder wraps it in the one-set text while a
    /// set shows it alone. With none, the text is empty.
    /// </summary>
    public void RefreshIsBroken()
    {
        brokenStatusStringBuilder.Clear();
        if (IsBrokenReasons.Count > 1)
        {
            brokenStatusStringBuilder.AppendFormat(aux.UserText.SS_FolderWithFewProblematicSets, IsBrokenReasons.Count);
            for (int i = 0; i < Mathf.Min(10, IsBrokenReasons.Count); i++)
            {
                brokenStatusStringBuilder.Append("\r\n" + IsBrokenReasons[i]);
            }
                if (IsBrokenReasons.Count > 10)
                brokenStatusStringBuilder.Append("...");
        }
        else if (IsBrokenReasons.Count == 1)
        {
            // if status for folder == for child then it's not nesessary to write
            // as well we better to have specific status:
            // - Folder with FEW problem sets
            // - Folder with ONE problem set: ERROR
            // - Node: ERROR

            if (markerSearchSet.IsFolder())
                brokenStatusStringBuilder.AppendFormat(aux.UserText.SS_FolderWithOneProblematicSet, IsBrokenReasons[0]);
            else
                brokenStatusStringBuilder.AppendFormat(IsBrokenReasons[0]);
        }
        // The text is kept only while the widgets exist, and the marker shows only on a broken row
        // that is not an open folder.
        if (IsViewExist)
        {
            BrokenStatusString = brokenStatusStringBuilder.ToString();
            activateViewer.SetIsBroken(IsBroken && IsOpen == false, BrokenStatusString);
        }

        brokenStatusStringBuilder.Clear();
    }

    public bool ConsumeHover(Vector2 mouse)
    {
        if (!IsViewExist)
            return false;

        return IsConsume(mouse);
    }

    /// <summary>
    /// Top-level shared folders cannot be dragged, and rows without widgets never take a drag.
    /// </summary>
    public bool ConsumeDragStart(Vector2 mousePos, Vector2 delta)
    {
        if ((IsViewExist == false) || (isSharedFolder && HierarchyLevel == 0))
            return false;

        return IsConsume(mousePos);
    }

    public bool ConsumeDrag(Vector2 mouse, Vector2 delta) // Dragging from somewhere is not supported yet.
    {
        return false;
    }

    public bool ConsumeDrop(Vector2 mouse)
    {
        if (!IsViewExist)
            return false;

        return IsConsume(mouse);
    }

    /// <summary>
    /// Hit-tests only the main widget's click area, so hover, drag start and drop ignore the
    /// checkbox and activate columns.
    /// </summary>
    bool IsConsume(Vector2 mouse)
    {
        return mainViewer.ClickAreaRT.RectangleContainsUIPoint(mouse);
    }
}
