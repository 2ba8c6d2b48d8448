/*
 * Shows a tree of viewpoint nodes as a scrolling, virtualized list, with multi-selection, keyboard
 * navigation, title search, scene-change-type filtering, a pinned header row and drag-and-drop
 * moves. Each refresh pass walks either the tree from RootModel or the flat search result. It
 * repaints only rows that overlap the visible range and adds a fixed elemHeight for skipped rows,
 * keeping the total content height in heightCache. The set of opened catalogs, the selection list,
 * the search result and the drop markers are all read while rows are repainted, and most changes
 * to them end with FireRefreshRequest. Start must run before use: it links the drag demultiplexer,
 * toolbar buttons and settings, and attaches handlers to the scene's ViewpointsManager whenever a
 * scene finishes loading. LateUpdateImpl then drives drag cancellation, auto-scroll and the
 * debounced search every frame.
 */
using System.Collections;
using System.Collections.Generic;
using aux;
using documents;
using input2;
using settings;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine;

using UnityEngine.UI;
using ui5;
using System.Threading.Tasks;
using amazon.lib;
using System.Diagnostics;
using System;
using System.Linq;
using Debug = UnityEngine.Debug;
using vim;
using AppOp = vim.AppOp;
using Vector2 = UnityEngine.Vector2;
using root;


/// <summary>
/// Receives drag callbacks through IDragableController; Start assigns this instance as the
/// DragableController of the child DragDemultiplexer.
/// </summary>
public sealed class ViewpointsTreeController : TreeController, IDragableController
{
    #region fields

    // toolbar

    [NonSerialized]
    [Header("Toolbar")]

    private Toggle5 filterPanelElement;
    /// <summary>
    /// Shows whether the ViewpointsManager filter is something other than All or None; clicking it
    /// toggles the filter panel's visibility.
    /// </summary>
    [SerializeField]
    private ButtonToggle5 isFilteredElement;
    [SerializeField]
    private Button createNewViewpointElement;
    [SerializeField]
    private Button createNewFolderElement;
    [SerializeField]
    private ViewpointsContextMenuController moreMenuController;
    /// <summary>
    /// Start assigns this to the same Button as createNewViewpointElement, so setting interactable
    /// in RefreshToolbar enables or disables that button directly.
    /// </summary>
    [NonSerialized]
    private Selectable createNewViewpointElementBlocker;
    [NonSerialized]
    private Selectable createNewFolderElementBlocker;
    /// <summary>
    /// This and the next two blockers are read from moreMenuController after its Initialize call in
    /// Start, so RefreshToolbar must not run before Start has assigned them.
    /// </summary>
    [NonSerialized]
    private Area5 setHomeElementBlocker;
    [NonSerialized]
    private Area5 deleteElementBlocker;
    [NonSerialized]
    private Area5 createPerLevelElementBlocker;

    // search

    [Header("Search")]
    [SerializeField]
    private SimpleFilterViewImpl5 searchInputElement;
    /// <summary>
    /// State 1 means Settings.LockViewpointsAppearance is on and 0 means off; a left click on its
    /// Area flips the setting.
    /// </summary>
    [SerializeField]
    private MultistateArea5 lockAppearanceToggle;
    /// <summary>
    /// Shown only while a search is active and the last search pass produced a content height of
    /// about zero, that is, no visible matches.
    /// </summary>
    [SerializeField]
    private ZText noMatchesFoundElement;

    // filter
    [NonSerialized]
    [Header("Filter")]
    private ViewpointsFilterController filterController;

    // expandedNode
    [Header("Expanded node")]
    [SerializeField]
    private RectTransform expandedNodeHolder;


    // height cache

    private float heightCache;
    /// <summary>
    /// Horizontal indent added per nesting level below the top level: children of the root get 0,
    /// their children 12, and the next level 24.
    /// </summary>
    private const int layoutGrid = 12;

    // expanded node

    private DocumentNode _invisibleExpandedNode;

    // manipulated nodes

    private readonly HashSet<DocumentNode> openedCatalogsCache = new HashSet<DocumentNode>();

    /// <summary>
    /// The last row repainted by the latest pass, which is the lowest painted row.
    /// GetHoveredNodeView falls back to it when the pointer is inside the viewport but over no row.
    /// </summary>
    private DocumentNode lastRepaintedNode;
    private DocumentNode _root;

    // selected nodes

    private readonly IList<DocumentNode> _selectedNodes = new List<DocumentNode>();

    // drag position cache

    private DocumentNode aboveDroppedOnNode;
    /// <summary>
    /// The drop markers: HighlightDropPosition sets them and RepaintNode passes them to every view.
    /// Both pointing at the same node means the drop goes into that node.
    /// </summary>
    private DocumentNode belowDroppedOnNode;
    /// <summary>
    /// Found among the children in Start; ResetDragData writes its Output, so a reset before Start
    /// would find it unassigned.
    /// </summary>
    private DragDemultiplexer dragDemultiplexer;

    // search cache

    private bool _isSearchRefreshActive;
    /// <summary>
    /// Countdown for the search debounce. It is refilled only when IsSearchRefreshActive changes,
    /// and CheckSearchRefresh lowers it by the frame time.
    /// </summary>
    private float searchResfreshTimer;
    /// <summary>
    /// Seconds between the first change to the search text and the search actually running.
    /// </summary>
    private const float searchResfreshInterval = 0.4f;
    /// <summary>
    /// Matches in depth-first order over the whole tree, including nodes inside closed catalogs;
    /// rendered as a flat list.
    /// </summary>
    private List<DocumentNode> searchResult = new List<DocumentNode>();
    /// <summary>
    /// Set when a search has just been requested, so ProcessSearch asks for at least one more
    /// refresh on the following frame.
    /// </summary>
    private bool isSearchInProgressLastFrame;
    /// <summary>
    /// The query last passed to FindNodes; the SearchRequest setter runs a new search only when the
    /// text differs from it.
    /// </summary>
    private string _searchRequst;

    // drag and drop

    [Header("Dragables")]
    [SerializeField]
    private RectTransform dragablesHolder;
    /// <summary>
    /// True between OnBeginDrag and the end or cancellation of a drag. While it is set, clicks,
    /// pointer forwarding and node creation are ignored.
    /// </summary>
    private bool isDraggingMode;

    /// <summary>
    /// One floating copy per dragged node; ReleaseAllDragables returns them all when a drag ends.
    /// </summary>
    private Dictionary<DocumentNode, DragableView> node2dragableViewCache = new Dictionary<DocumentNode, DragableView>();
    /// <summary>
    /// Pointer position local to each drag copy at drag start; RepaintDragables moves each copy so
    /// this point stays under the pointer.
    /// </summary>
    private Dictionary<DocumentNode, Vector2> node2InitialViewPositionCache = new Dictionary<DocumentNode, Vector2>();
    [SerializeField]
    private DragableView dragableViewPrefab;
    /// <summary>
    /// The node under the last left pointer-down, cleared on left pointer-up; it becomes the node
    /// added to the selection when a drag starts.
    /// </summary>
    private DocumentNode lastPointedNode;

    #endregion

    #region refreshing

    /// <summary>
    /// Runs the base refresh first, then the search panel, toolbar and filters. RepaintSearchPanel
    /// reads heightCache, so it reflects the height from the most recent node pass.
    /// </summary>
    [ContextMenu("Refresh")]
    protected override void Refresh()
    {
        base.Refresh();

        RepaintSearchPanel();
        RefreshToolbar();
        RefreshFilters();
        RefreshDragables();
    }

    protected override void RefreshNodes()
    {
        // The first pass places rows at the current scroll offset, filling model2viewCache, which
        // GetInvisibleExpandedNode reads to pick the pinned header.
        base.RefreshNodes();

        InvisibleExpandedNode = GetInvisibleExpandedNode();

        // Repaints again because a changed header toggles the holder and requests a refresh, so
        // rows must be laid out with the new header in place.
        base.RefreshNodes();

        // Draws the pinned header last, into its own holder and outside the list rows.
        RepaintInvisibleExpandedNode(InvisibleExpandedNode);
    }

    /// <summary>
    /// Returns the total content height used for scrolling. Tree mode recurses from RootModel;
    /// search mode lays the matches out as one flat column.
    /// </summary>
    protected override float RefreshNodes(float minY, float maxY)
    {
        if (!IsSearchActive)
        {
            int siblingIndex = 0;
            var curY = RefreshNode(RootModel, 0, 0, minY, maxY, ref siblingIndex);
            // If the walk ended more than one row above maxY, the whole tree fits and curY is the
            // exact height. Example with elemHeight 24 and maxY 500: curY 300 gives 300 - 500 =
            // -200 < -25, so heightCache becomes 300. Otherwise the larger of curY and the cached
            // value is kept, so a curY of 510 with a cache of 800 stays 800 and the height doesn't
            // shrink while scrolling.
            if (curY - maxY < -(elemHeight + 1f))
            {
                heightCache = curY;
            }
            else
            {
                heightCache = Mathf.Max(curY, heightCache);
            }

        }
        else
        {

            // Search rows have no indentation and no root row; filtered or null entries take no
            // space.
            int siblingIndex = 0;
            float y = 0;
            var count = SearchResult.Count;
            for (int i=0; i < count; i++)
            {
                DocumentNode node = SearchResult[i];
                if(node is null)
                {
                    continue;
                }

                y = Refresh(node, y, minY, maxY, ref siblingIndex);

                if (y > maxY)
                {
                    // Once past the visible range, the remaining entries are counted as one row
                    // each without repainting. Example: 100 results, elemHeight 24, break at i =
                    // 20 with y = 504 gives y = 504 + 79 * 24 = 2400.
                    y += ((count - i - 1) * elemHeight);
                    break;
                }
            }

            heightCache = y;

        }
        return heightCache;
    }

    /// <summary>
    /// Lays out one node and, if it is opened, its children in display order, and returns the y
    /// just below them. Null and filtered nodes take no space. siblingIndex increases only for
    /// painted rows, so views get their order among visible rows.
    /// </summary>
    private float RefreshNode(DocumentNode node, int contentOffsetX, float y, float minY, float maxY, ref int siblingIndex)
    {
        if (node is null)
        {
            return y;
        }

        if (IsNodeFiltered(node))
        {
            return y;
        }

        DocumentNodeTypeEnum nodeType = node.NodeType;
        // The root has no row of its own, so its children start at the same y it was given.
        var nextY = (nodeType == DocumentNodeTypeEnum.Root) ? y : y + elemHeight;

        DocumentNode parent = node.Parent as DocumentNode;
        // Only nodes nested below a non-root catalog get an extra indent, so the root's direct
        // children sit flush at 0.
        contentOffsetX += (parent != null && parent.NodeType != DocumentNodeTypeEnum.Root) ? layoutGrid : 0;

        // A row is painted if its span from y to nextY overlaps the visible range from minY to
        // maxY.
        bool is_visible = !(nextY < minY || y > maxY);

        if (is_visible && nodeType != DocumentNodeTypeEnum.Root)
        {
            RepaintNode(node, contentOffsetX, y, siblingIndex++);
        }

        y = nextY;

        if (IsNodeOpened(node))
        {
            int childrenCount = node.ChildrenCount;
            // When already below the visible range, the children are counted as one row each
            // without recursing, so open grandchildren add nothing to this estimate.
            if (y > maxY)
            {
                y += childrenCount * elemHeight;
                return y;
            }

            int i = 0;
            // Recursion stops as soon as y reaches maxY; any children left over are counted at
            // elemHeight each just below.
            for (; i < childrenCount && y < maxY; ++i)
            {
                DocumentNode child = node.GetChild(i) as DocumentNode;
                y = RefreshNode(child, contentOffsetX, y, minY, maxY, ref siblingIndex);
            }

            if (i < childrenCount)
            {
                y += (childrenCount - i) * elemHeight;
            }
        }

        return y;
    }


    /// <summary>
    /// Lays out one flat search-result row with no indentation and returns the y below it; filtered
    /// nodes take no space.
    /// </summary>
    private float Refresh(DocumentNode node, float y, float minY, float maxY, ref int siblingIndex)
    {
        if (node is null)
        {
            return y;
        }

        if (IsNodeFiltered(node))
        {
            return y;
        }

        var curY = y;
        var nextY = y + elemHeight;

        if (!(nextY < minY || curY > maxY))
        {
            var contentOffsetX = 0;
            RepaintNode(node, contentOffsetX, y, siblingIndex++);
        }

        y = nextY;
        return y;
    }

    /// <summary>
    /// The placeholder update comes first, so a null node simply hides the holder.
    /// </summary>
    private void RepaintInvisibleExpandedNode(DocumentNode node)
    {
        RefreshInvisibleExpandedNodePlaceholder();
        if (node is null)
        {
            return;
        }

        // The view is spawned under expandedNodeHolder rather than in the list, so it stays fixed
        // while the rows scroll.
        var view = Spawn(node, (int)node.NodeType, expandedNodeHolder) as DocumentNodeView;
        if (view == null)
        {
            return;
        }

        // Placed at offset 0, sibling index 0, with no indent, and never marked as the applied
        // viewpoint.
        view.Refresh(0, 0, 0, false);
        view.Refresh(node);

        var isSelected = IsNodeSelected(node);
        view.Refresh(isSelected);
    }

    private void RefreshInvisibleExpandedNodePlaceholder()
    {
        expandedNodeHolder.gameObject.SetActive(InvisibleExpandedNode != null);
    }

    #endregion

    #region expandedNode

    /// <summary>
    /// its not put in selected nodes
    /// its node that should be placed above all siblings above tree
    /// </summary>
    public DocumentNode InvisibleExpandedNode
    {
        get => _invisibleExpandedNode;
        private set
        {
            // RefreshNodes assigns this on every pass; without the equality check every pass would
            // fire another refresh request.
            if (_invisibleExpandedNode == value)
            {
                return;
            }

            _invisibleExpandedNode = value;

            RefreshInvisibleExpandedNodePlaceholder();
            FireRefreshRequest();
        }
    }

    /// <summary>
    /// peak node on top is the parent of the topmost visible node whose own row is scrolled out of view
    /// </summary>
    /// <returns></returns>
    private DocumentNode GetInvisibleExpandedNode()
    {
        // Search results are flat, so there is no parent to pin.
        if (IsSearchActive)
        {
            return null;
        }

        // The top of the usable area excludes the space covered by the header holder itself.
        float viewTop = TopOffset + expandedNodeHolder.rect.height;
        float viewBottom = TopOffset + ViewHeight;

        // A parent whose row starts above this scroll offset has scrolled out of view.
        float leftBorderY = TopOffset;

        DocumentNode leftBorderNode = null;
        float distanceBetweenLeftHeaderAndTopBorder = float.MaxValue;

        // Looks at every rendered row and keeps the topmost visible row whose non-root parent is
        // scrolled away or not rendered; that parent becomes the header.
        foreach (var pair in model2viewCache)
        {
            DocumentNode node = pair.Key as DocumentNode;
            // Skips a row that is itself the header already chosen.
            if (leftBorderNode == node)
            {
                continue;
            }

            DocumentNode parent = node.Parent as DocumentNode;
            if (parent is null)
            {
                continue;
            }

            // Top-level rows have no header to show, because their parent is the root, which has
            // no row.
            if( parent.NodeType == DocumentNodeTypeEnum.Root )
            {
                continue;
            }

            RectTransform t = pair.Value.rect;
            // RepaintNode places rows at negative anchored y, so negating gives the row's top in
            // content coordinates.
            float viewTopFromNodeStart = -t.anchoredPosition.y;
            float viewBottomFromNodeEnd = viewTopFromNodeStart + t.sizeDelta.y;

            // Only a row strictly above the best candidate so far can replace it; the distance
            // tightens only when a candidate is chosen.
            if( distanceBetweenLeftHeaderAndTopBorder <= viewTopFromNodeStart )
            {
                continue;
            }

            // Ignores rows that end at or above the usable top, or start at or below the view
            // bottom.
            if (viewBottomFromNodeEnd <= viewTop)
            {
                continue;
            }
            if (viewTopFromNodeStart >= viewBottom)
            {
                continue;
            }

            // A parent with no rendered view lies outside the painted range, so it counts as
            // scrolled away.
            TreeNodeView parentTreeNodeView = GetView(parent);
            if(parentTreeNodeView is null)
            {
                leftBorderNode = parent;
                distanceBetweenLeftHeaderAndTopBorder = viewTopFromNodeStart;
                continue;
            }

            RectTransform parentRect = parentTreeNodeView.rect;
            float parentTop = -parentRect.anchoredPosition.y;

            // Example: TopOffset 100 and a parent row starting at 40 gives 100 > 40, so the parent
            // has scrolled off and is pinned.
            if (leftBorderY > parentTop)
            {
                leftBorderNode = parent;
                distanceBetweenLeftHeaderAndTopBorder = viewTopFromNodeStart;
            }
        }

        return leftBorderNode;
    }

    #endregion
    #region node view

    /// <summary>
    /// Reuses or spawns the view for this node's type and updates position, indent, applied and
    /// selected state, and drop markers. y is negated because rows grow downward as negative
    /// anchored y.
    /// </summary>
    private void RepaintNode(DocumentNode node, int contentOffsetX, float y, int siblingIndex)
    {
        var view = Spawn(node, (int)node.NodeType) as DocumentNodeView;
        if (view == null)
        {
            return;
        }

        lastRepaintedNode = node;
        // Highlights the node that ViewpointsManager reports as currently applied; with no scene
        // root nothing is highlighted.
        bool isAppliedViewpoint = (Scene.vimRoot != null) && (node == Scene.vimRoot.ViewpointsManager.AppliedViewPoint);
        bool isSelected = IsNodeSelected(node);

        view.Refresh((float)-y, siblingIndex, contentOffsetX, isAppliedViewpoint);
        view.Refresh(node);
        view.Refresh(isSelected);

        // Passes whether this row carries the above or the below drop marker, so only the marked
        // rows draw an insertion line.
        view.Refresh(node == aboveDroppedOnNode, node == belowDroppedOnNode);
    }

    #endregion

    #region toolbar

    /// <summary>
    /// Sets the enabled state of each toolbar and menu action from the current selection and
    /// project permissions.
    /// </summary>
    private void RefreshToolbar()
    {
        if (filterPanelElement != null)
        {
            filterPanelElement.SetState(filterController.IsVisible);
        }

        if (isFilteredElement != null)
        {
            // The filter counts as active only for values other than All and None.
            var isViewpointsFiltered = (Scene.vimRoot != null) && (Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter != SceneChangeTypeEnum.All) && (Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter != SceneChangeTypeEnum.None);
            isFilteredElement.SetState(isViewpointsFiltered);
        }

        // True when the home viewpoint is anywhere in the selection, not only in first place; that
        // disables Set Home and Delete.
        bool isFirstSelectedItemIsHome = Scene.vimRoot != null && IsNodeSelected(Scene.vimRoot.ViewpointsManager.HomeViewPoint);

        // The same UpdateViewpoint permission gates creating folders, viewpoints and per-level
        // viewpoints, and deleting.
        bool isCanWorkWithEvvirelWeb = LoadedProject.IsProjectOperationEnabled(Marker.OP.UpdateViewpoint);

        createNewFolderElementBlocker.interactable = isCanWorkWithEvvirelWeb;
        createNewViewpointElementBlocker.interactable = isCanWorkWithEvvirelWeb;
        // Set Home needs exactly one selected node, of Item type, that is not already home, plus
        // the SetHomeViewpoint permission.
        setHomeElementBlocker.interactable = SelectedNodes.Count == 1 && FirstSelectedNode != null && FirstSelectedNode.NodeType == DocumentNodeTypeEnum.Item && !isFirstSelectedItemIsHome && LoadedProject.IsProjectOperationEnabled(Marker.OP.SetHomeViewpoint);
        deleteElementBlocker.interactable = FirstSelectedNode != null && !isFirstSelectedItemIsHome && isCanWorkWithEvvirelWeb;
        createPerLevelElementBlocker.interactable = isCanWorkWithEvvirelWeb;

        RefreshLockViewpointsAppearance();
    }

    void RefreshLockViewpointsAppearance()
    {
        // Mirrors the lock setting into the toggle: 1 when locked, 0 otherwise.
        lockAppearanceToggle.State = Settings.LockViewpointsAppearance.Value ? 1 : 0;
    }

    private void RefreshFilters()
    {
        if (filterController != null)
        {
            filterController.Refresh();
        }
    }

    #endregion

    #region search

    private void RepaintSearchPanel()
    {
        // Approximately is used because heightCache is a float built by adding row heights.
        noMatchesFoundElement.gameObject.SetActive(IsSearchActive && UnityEngine.Mathf.Approximately(heightCache, 0));
    }

    #endregion

    #region dragables
    private void RefreshDragables()
    {
    }
    #endregion
    #region lifecycle

    /// <summary>
    /// Scrolls so the given view lands inside the visible range from TopOffset to TopOffset +
    /// ViewHeight. The base check returns the offset needed to bring it back inside.
    /// </summary>
    protected override void PlaceViewInVisibleArea(NodeView nodeView, bool isForwardScrolling)
    {
        if( nodeView == null )
        {
            return;
        }

        var minY = 0.0f;

        #region forward
        float minY_forward = TopOffset + minY;
        float maxY_forward = TopOffset + ViewHeight - minY;

        var node = nodeView.rect;
        var offsetY = 0f;

        if( !(IsViewInRenderedArea(node, minY_forward, maxY_forward, out offsetY)) )
        {
            // The row at anchored y 0 is the first content row. Moving up onto it moves TopOffset
            // by a fixed -48 instead of the computed offset.
            if (Mathf.Approximately(node.anchoredPosition.y, 0) && !isForwardScrolling)
            {

                offsetY = -48f;
            }
           
            TopOffset += offsetY;
        }
        #endregion
    }

    /// <summary>
    /// Counts a node's row position from the node upward: one for the node, plus at each ancestor
    /// level the unfiltered siblings before it and one for that ancestor. Siblings' own children
    /// are not counted. Example: the third child of catalog C, where C is the second child of the
    /// root: 1, +2 siblings, +1 = 4, then +1 sibling of C, +1 = 6. Returns -1 if the node or any
    /// ancestor is filtered.
    /// </summary>
    protected override int GetNodeIndexInUnfoldedTree(INode node)
    {
        var documentNode = node as DocumentNode;
        if (documentNode is null)
        {
            return -1;
        }

        if (IsNodeFiltered(documentNode))
        {
            return -1;
        }

        // Starts at 1 to count the node itself.
        int index = 1;
        INode parent = node.Parent;
        while (parent is DocumentNode parentDocumentNode)
        {
            if (IsNodeFiltered(parentDocumentNode))
            {
                return -1;
            }

            int nodeIndex = parent.IndexOf(node);
            if (nodeIndex == -1)
            {
                return -1;
            }

            // Only unfiltered earlier siblings count, because filtered ones have no row.
            for (int i = 0; i < nodeIndex; i++)
            {
                DocumentNode sibling = parent.GetChild(i) as DocumentNode;
                if (IsNodeFiltered(sibling))
                {
                    continue;
                }

                index++;
            }

            // Counts the ancestor itself before moving up a level.
            index++;

            node = parent;
            parent = node.Parent;
        }

        return index;
    }

    /// <summary>
    /// Returns the pre-order position among the rows reachable through opened catalogs, with
    /// RootModel counted as position 0. Returns -1 for a null or filtered node or a missing root.
    /// </summary>
    protected override int GetNodeIndexInTree(INode node)
    {
        var doc_node = node as documents.DocumentNode;
        if (doc_node == null || RootModel == null)
        {
            return -1;
        }

        if(IsNodeFiltered(doc_node))
        {
            return -1;
        }

        // Starts at -1 so the first visited node, the root, gets position 0.
        int index = -1;
        var isFound = GetNodeIndex(doc_node, RootModel, ref index);
        return index;
    }

    /// <summary>
    /// Depth-first walk that adds one to index for every unfiltered node visited and stops with
    /// true at reference. Filtered nodes are skipped along with their subtrees, and closed catalogs
    /// are not entered.
    /// </summary>
    bool GetNodeIndex(DocumentNode reference, DocumentNode root, ref int index)
    {
        if(IsNodeFiltered(root))
        {
            return false;
        }

        index++;

        if (reference == root)
        {
            return true;
        }

        // Children of a closed catalog have no rows, so they are not counted.
        if (root.ChildrenCount == 0 || !IsNodeOpened(root))
        {
            return false;
        }

        int childrenCount = root.ChildrenCount;
        for (int i = 0; i < childrenCount; i++)
        {
            var child = root.GetChild(i) as DocumentNode;
            bool state = GetNodeIndex(reference, child, ref index);
            if (state)
            {
                return true;
            }
        }

        return false;
    }

    public bool IsNodeOpened(DocumentNode node)
    {
        return openedCatalogsCache.Contains(node);
    }

    /// <summary>
    /// Decides whether a node is hidden from every list. Null and FakeCatalog nodes are always
    /// hidden and catalogs are never hidden. A viewpoint is hidden when the manager's filter is not
    /// None and shares no flag with the viewpoint's type.
    /// </summary>
    public bool IsNodeFiltered(DocumentNode node)
    {
        if (node == null)
        {
            return true;
        }

        if (node.NodeType == DocumentNodeTypeEnum.FakeCatalog)
        {
            return true;
        }

        var viewpointNode = node as ViewpointNode;

        if (viewpointNode == null)
        {
            return false;
        }

        // With no scene root the filter is treated as None, so nothing is hidden.
        SceneChangeTypeEnum sceneChangeTypeFilter = (Scene.vimRoot != null) ? Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter : SceneChangeTypeEnum.None;

        if (sceneChangeTypeFilter == SceneChangeTypeEnum.None)
        {
            return false;
        }

        SceneChangeTypeEnum viewpointNodeSceneChangeType = viewpointNode.ViewpointType;
        // Flag test: with a filter holding flags A and B, a viewpoint of type A passes, while one
        // of type C gives an empty intersection and is hidden.
        return (sceneChangeTypeFilter & viewpointNodeSceneChangeType) == SceneChangeTypeEnum.None;
    }

    #endregion

    #region cache

    /// <summary>
    /// Clearing InvisibleExpandedNode through its setter also requests a refresh when a header was
    /// showing; ResetDragData needs Start to have assigned dragDemultiplexer.
    /// </summary>
    protected override void ResetView()
    {
        base.ResetView();
        ResetHeight();
        InvisibleExpandedNode = null;
        ResetDragData();
    }

    private void ResetHeight()
    {
        heightCache = 0;
    }

    /// <summary>
    /// Only the height is cached here, so a reset makes the next pass measure the content from
    /// scratch.
    /// </summary>
    protected override void ResetCaches()
    {
        ResetHeight();
    }

    #endregion

    #region selected thing

    public DocumentNode RootModel
    {
        get => _root;
        private set
        {
            // A repeated assignment of the same root keeps the opened catalogs and scroll
            // position; a different root starts from a fresh state.
            if (_root == value)
            {
                return;
            }

            _root = value;
            // The new root is marked open so that its children show as the top-level rows.
            openedCatalogsCache.Clear();
            if (_root != null)
            {
                openedCatalogsCache.Add(_root);
            }

            ResetScroll();
            ResetViewAndRefresh();
        }
    }
    public IList<DocumentNode> SelectedNodes => _selectedNodes;

    /// <summary>
    /// The first entry of SelectedNodes is the anchor for shift ranges, keyboard movement and
    /// toolbar checks. Setting it replaces the whole selection with that single node, or with
    /// nothing for null.
    /// </summary>
    public DocumentNode FirstSelectedNode
    {
        get
        {
            if (SelectedNodes.Count <= 0)
            {
                return null;
            }

            return SelectedNodes[0];
        }
        // Skips the refresh when the selection already is exactly this node, or is already empty
        // and null is set.
        private set
        {
            if (SelectedNodes.Count == 1 && SelectedNodes[0] == value)
            {
                return;
            }

            if (SelectedNodes.Count == 0 && value == null)
            {
                return;
            }

            SelectedNodes.Clear();

            if (value != null)
            {
                SelectedNodes.Add(value);
            }

            FireRefreshRequest();
        }
    }


    /// <summary>
    /// Linear search through the selection list, so its cost grows with the number of selected
    /// nodes.
    /// </summary>
    public override bool IsNodeSelected(INode node)
    {
        if (node is not DocumentNode documentNode)
        {
            return false;
        }
        return SelectedNodes.Contains(documentNode);
    }

    private void AddOrRemoveNodeFromSelected(DocumentNode value)
    {
        if (value == null)
        {
            return;
        }

        // Remove returns false when the node was not selected, and then it is added; so each call
        // toggles membership and appends new nodes at the end.
        if (!SelectedNodes.Remove(value))
        {
            SelectedNodes.Add(value);
        }

        FireRefreshRequest();
    }

    /// <summary>
    /// Replaces the selection with the range in its given order, so the range's first element
    /// becomes FirstSelectedNode.
    /// </summary>
    private void SelectRange(ICollection<INode> range)
    {
        if (range == null)
        {
            return;
        }

        SelectedNodes.Clear();
        foreach (DocumentNode node in range)
        {
            SelectedNodes.Add(node);
        }

        FireRefreshRequest();
    }

    #endregion

    #region drag

    /// <summary>
    /// Returns whether any marker was set, so callers can skip a refresh when nothing visible
    /// changed.
    /// </summary>
    public bool ResetDropPosition()
    {
        bool isDirty = (aboveDroppedOnNode != null || belowDroppedOnNode != null);

        aboveDroppedOnNode = null;
        belowDroppedOnNode = null;

        return isDirty;
    }

    public bool ResetDragData()
    {
        // ResetDropPosition sits on the left of ||, so it always runs; the drag flag only adds to
        // the dirty result.
        bool isDirty = ResetDropPosition() || isDraggingMode;

        isDraggingMode = false;

        lastPointedNode = null;

        dragDemultiplexer.Output = DragDemultiplexer.OutputEnum.None;

        // The non-short-circuit | makes ReleaseAllDragables run even when isDirty is already true.
        return isDirty | ReleaseAllDragables();
    }


    private bool IsParentInVisibleScrollArea(INode node, float minY, float maxY)
    {
        if (node is null)
        {
            return false;
        }

        var nodeView = GetView(node);
        if (nodeView == null)
        {
            return false;
        }

        if (nodeView.WasRenderedInFrame < Time.renderedFrameCount)
        {
            return false;
        }

        var pos = nodeView.rect.position;
        float y = -pos.y;

        if (y + elemHeight < minY)
        {
            return false;
        }

        return true;
    }

    #endregion

    #region settings

    private ApplicationOptions Settings => SettingsService.Instance.CurrentSettings;

    #endregion

    #region behaviour

    protected override void Start()
    {
        base.Start();

        // The ViewpointsManager exists only once a scene is loaded, so its handlers are attached
        // inside the SceneLoaded callback to whichever scene root exists when it fires.
        Action callback = () =>
        {
            if (Scene.vimRoot != null)
            {
                // A filter change can hide or reveal rows anywhere, so the whole view, including
                // height and header, is reset.
                Scene.vimRoot.ViewpointsManager.OnSceneChangeTypeFilterWasChanged += (SceneChangeTypeEnum from, SceneChangeTypeEnum to) =>
                {
                    this.ResetViewAndRefresh();
                };

                // Re-reads the root; the RootModel setter does nothing if the root instance is
                // unchanged, so opened state survives ordinary edits.
                Scene.vimRoot.ViewpointsManager.OnHierarchyWasChanged += () =>
                {
                    RootModel = Scene.vimRoot?.ViewpointsManager?.Root; // we use ?. because it will be null when viewpoints panel is destroyed

                    // Nodes with no parent that are not the root have been detached from the tree.
                    // They are gathered first and removed in a second loop, because changing a
                    // collection inside its own foreach throws.
                    var selectedRootPresentedNodes = new HashSet<DocumentNode>();
                    foreach (var node in SelectedNodes)
                    {
                        if (node.Parent is null && node != RootModel)
                        {
                            selectedRootPresentedNodes.Add(node);
                        }
                    }

                    foreach (var node in selectedRootPresentedNodes)
                    {
                        this.SelectedNodes.Remove(node);
                    }
                    selectedRootPresentedNodes.Clear();

                    // The same set is reused to prune detached nodes from the opened catalogs.
                    foreach (var node in openedCatalogsCache)
                    {
                        if (node.Parent is null && node != RootModel)
                        {
                            selectedRootPresentedNodes.Add(node);
                        }
                    }
                    foreach (var node in selectedRootPresentedNodes)
                    {
                        this.openedCatalogsCache.Remove(node);
                    }

                    this.FireRefreshRequest();
                };

                // Deleted nodes are dropped from the selection and the opened set and their views
                // released before the refresh, so no row keeps pointing at a removed node.
                Scene.vimRoot.ViewpointsManager.OnNodesWereDeleted += (ICollection<DocumentNode> deletedNodes) =>
                {
                    foreach( DocumentNode node in deletedNodes )
                    {
                        this.SelectedNodes.Remove(node);
                        this.openedCatalogsCache.Remove(node);
                        this.ReleaseNode(node);
                    }

                    ReleaseNodes();
                    FireRefreshRequest();
                };

                // Repaints so the applied highlight moves to the new viewpoint.
                Scene.vimRoot.ViewpointsManager.OnViewpointWasApplied += (ViewpointNode viewpoint) =>
                {
                    FireRefreshRequest();

                    if (viewpoint is null)
                    {
                        return;
                    }

                    // A viewpoint that already has a view is on screen; only an off-screen one
                    // schedules centering on its tree position at the next refresh.
                    var view = GetView(viewpoint);
                    if (view != null)
                    {
                        return;
                    }

                    _indexOfEelementThatWillBePlacedInCenterNextRefresh = GetNodeIndexInTree(viewpoint);
                };
            }
        };
        // The callback runs on every scene load, attaching handlers to the scene root current at
        // that time.
        SceneLoader.Instance.SceneLoaded += callback;

        // Must be set before anything calls ResetDragData, since that writes the demultiplexer's
        // Output.
        dragDemultiplexer = GetComponentInChildren<DragDemultiplexer>();
        dragDemultiplexer.DragableController = this;

        if (filterController != null)
        {
            filterController.VisibilityWasChanged += FireRefreshRequest;
        }

        if (isFilteredElement != null)
        {
            isFilteredElement.clickCallback += () =>
            {
                filterController.IsVisible = !filterController.IsVisible;
            };
        }

        // Typing only starts the debounce; the search itself runs from CheckSearchRefresh or
        // immediately when the text is cleared.
        searchInputElement.OnFilterValueChanged += FireRefreshSearch;

        createNewViewpointElement.onClick.AddListener(OnCreateNewViewpointHandler);
        // The blockers are the buttons themselves, so RefreshToolbar's interactable changes apply
        // to them.
        createNewViewpointElementBlocker = createNewViewpointElement;
        createNewFolderElement.onClick.AddListener(CreateNewFolder);
        createNewFolderElementBlocker = createNewFolderElement;

        // Initialize runs first because the blocker fields are read from the menu controller right
        // after.
        moreMenuController.Initialize();
        setHomeElementBlocker = moreMenuController.setHomeElementBlocker;
        deleteElementBlocker = moreMenuController.deleteElementBlocker;
        createPerLevelElementBlocker = moreMenuController.createPerLevelElementBlocker;

        moreMenuController.OnSetHome += SetHome;
        moreMenuController.OnDelete += DeleteNodesHandler;
        moreMenuController.OnCreatePerLevel += HandleCreateViewpointsByLevel;


        // Permissions gate most toolbar actions, so the toolbar is re-evaluated whenever they
        // change.
        vim.Marker.api.OnPermissionsChanged += RefreshToolbar;

        Settings.LockViewpointsAppearance.OnChanged += LockViewpointsAppearance_OnChanged;

        // Only a left click flips the setting; OnChanged then refreshes the toggle and the rows
        // through LockViewpointsAppearance_OnChanged.
        lockAppearanceToggle.Area.onPointerClickWasOccurred += (val) =>
        {
            if (val.button == PointerEventData.InputButton.Left)
            {
                Settings.LockViewpointsAppearance.Value = !Settings.LockViewpointsAppearance.Value;
            }
        };

        // With no scene loaded yet the root stays null; the hierarchy handler assigns it later.
        RootModel = Scene.vimRoot?.ViewpointsManager?.Root;
    }

    private void HandleCreateViewpointsByLevel()
    {
        // The helper returns true when it showed its warning, and in that case the popup is not
        // opened.
        var showWarning = HelperV5.TryShowNoEvvirelPlusWarning(UserText.SomeFeature_NoEvvirelPlusCaption);
        if (showWarning)
        {
            return;
        }

        ViewpointsPerLevelPopup.Instance.Show();

    }

    private void LockViewpointsAppearance_OnChanged(bool val)
    {
        RefreshLockViewpointsAppearance(); FireRefreshRequest();
    }

    /// <summary>
    /// Runs once per frame after the base update.
    /// </summary>
    protected override void LateUpdateImpl()
    {
        // Escape, releasing the left mouse button, or a hidden cursor ends any drag; a refresh is
        // requested only if markers, drag copies or the drag flag were actually cleared.
        if (Input.GetKey(KeyCode.Escape) || Input.GetMouseButtonUp(0) || !Cursor.visible )
        {
            if (ResetDragData())
            {
                FireRefreshRequest();
            }
        }

        // Drag cancellation runs first, so a drag that just ended no longer auto-scrolls.
        ScrollWhileDragging();

        CheckSearchRefresh();
        ProcessSearch();

        moreMenuController.Update();
    }

    public override void OnViewDidAppear()
    {
        base.OnViewDidAppear();

    }

    private void ResetViewAndRefresh()
    {
        ResetView();
        FireRefreshRequest();
    }

    /// <summary>
    /// Besides the base reset, clears the selection, the search text and the last result list.
    /// </summary>
    public override void ResetController()
    {
        base.ResetController();
        SelectedNodes.Clear();

        searchInputElement.Clear();
        searchResult.Clear();
    }
    #endregion

    #region initialization

    /// <summary>
    /// Every view is treated as a DocumentNodeView; expand clicks are wired only for catalog views
    /// and data updates only for viewpoint views.
    /// </summary>
    protected override void InitializeHandlers(TreeNodeView view)
    {
        (view as DocumentNodeView).OnPointerDownWasOccurred += OnPointerDownWasOccurredHandler;
        (view as DocumentNodeView).OnPointerUpWasOccurred += OnPointerUpWasOccurredHandler;
        (view as DocumentNodeView).OnWasClicked += NodeWasClickedHandler;
        (view as DocumentNodeView).OnWasDoubleClicked += NodeWasDoubleClickedHandler;
        (view as DocumentNodeView).OnTitleWasChanged += TitleWasChangedHandler;

        var catalogViewpointView = view as CatalogViewpointNodeView;
        if (catalogViewpointView != null)
        {
            catalogViewpointView.OnExpandElementWasClicked += NodeWillBeExpandedHandler;
        }

        var viewpoinNodeView = view as ViewpointNodeView;
        if(viewpoinNodeView != null)
        {
            viewpoinNodeView.OnUpdateDataWasClicked += UpdateNode;
        }
    }

    /// <summary>
    /// Collects the rows shown from one node to another, for shift selection. The direction comes
    /// from comparing tree positions. FakeCatalog nodes are skipped and the target node is appended
    /// last, so from == to gives just [to]. Example: from the first child A of a catalog to its
    /// third child B, past X in between, with all closed: [A, X, B].
    /// </summary>
    protected override ICollection<INode> GetNodes(INode from, INode to)
    {
        if (from is null || to is null)
        {
            return null;
        }

        int idxFrom = GetNodeIndexInTree(from);
        int idxTo = GetNodeIndexInTree(to);

        // Forward walks go down the display order and backward walks go up it.
        bool isForwardRange = idxFrom <= idxTo;

        documents.DocumentNode beginNode = from as DocumentNode;
        if (beginNode == null)
        {
            return null;
        }

        var range = new List<INode>();

        var parent = beginNode.Parent as DocumentNode;
        // The starting node must have a parent, because the walk steps through that parent's
        // children by index.
        var nodeIndex = parent.IndexOf(beginNode);

        while ((beginNode != to) && (beginNode != null))
        {
            if (beginNode.NodeType != DocumentNodeTypeEnum.FakeCatalog)
            {
                range.Add(beginNode);
            }

            // Going forward, an opened catalog with children is entered at its first child,
            // matching the order in which rows are drawn.
            if (isForwardRange && IsNodeOpened(beginNode) && beginNode.ChildrenCount > 0)
            {
                parent = beginNode;
                nodeIndex = 0;
                beginNode = parent.GetChild(nodeIndex) as DocumentNode;


            }
            else
            {

                // Otherwise the walk steps to the next or previous sibling in the same parent.
                nodeIndex = isForwardRange ? nodeIndex + 1 : nodeIndex - 1;

                if ((0 <= nodeIndex) && (nodeIndex < parent.ChildrenCount))
                {
                    beginNode = parent.GetChild(nodeIndex) as DocumentNode;

                    // Going backward onto an opened catalog jumps to its last child, one level
                    // deep, because that child's row sits just above the next row.
                    if (!isForwardRange)
                    {
                        if (IsNodeOpened(beginNode) && beginNode.ChildrenCount > 0)
                        {
                            parent = beginNode;
                            nodeIndex = parent.ChildrenCount - 1;
                            beginNode = parent.GetChild(nodeIndex) as DocumentNode;
                        }
                    }
                }
                else
                {
                    // Past either end of the siblings, the walk climbs to the parent; reaching a
                    // top-level node with no parent ends the walk.
                    beginNode = beginNode.Parent as DocumentNode;
                    if (beginNode is null || beginNode.Parent is null)
                    {
                        beginNode = null;
                    }
                    else
                    {
                        // Going forward it continues with the parent's next sibling, climbing only
                        // one level, and stops if the parent was the last child.
                        if (isForwardRange)
                        {
                            parent = beginNode.Parent as DocumentNode;
                            nodeIndex = parent.IndexOf(beginNode) + 1;
                            if (nodeIndex < parent.ChildrenCount)
                            {
                                beginNode = parent.GetChild(nodeIndex) as DocumentNode;
                            }
                            else
                            {

                                beginNode = null;
                            }
                        }
                        else
                        {

                            // Going backward it sets up the parent's own index, so the next
                            // iteration adds the parent itself; a parent's row comes after its
                            // first child when walking upward.
                            parent = beginNode.Parent as DocumentNode;
                            nodeIndex = parent.IndexOf(beginNode);

                        }
                    }
                }
            }
        }

        // The target is always added, even when the walk ended without reaching it.
        range.Add(to);
        return range;
    }


    /// <summary>
    /// Binds the Delete key to the same confirmation flow as the menu's delete action.
    /// </summary>
    public List<TriggerData> InitHotkeys()
    {
        return new List<TriggerData>
        {
            new TriggerData("Delete viewpoint", DeleteNodesHandler,
                new HotKeyConfig(KeyCode.Delete, HotkeyOptions.Default))
        };
    }

    /// <summary>
    /// Right arrow opens the selected catalog and left arrow closes it; other node types ignore
    /// both keys.
    /// </summary>
    protected override void RightKeyPressedHandler()
    {
        if (FirstSelectedNode is null)
        {
            return;
        }

        DocumentNode node = FirstSelectedNode;
        if (node.NodeType == DocumentNodeTypeEnum.Catalog)
        {
            OpenCatalog(node, true);
        }
    }

    protected override void LeftKeyPressedHandler()
    {
        if (FirstSelectedNode is null)
        {
            return;
        }

        DocumentNode node = FirstSelectedNode;
        if (node.NodeType == DocumentNodeTypeEnum.Catalog)
        {
            OpenCatalog(node, false);
        }
    }

    protected override void CenterKeyPressedHandler()
    {
        return;
    }

    protected override void ActivateKeyPressHandler()
    {
        if (FirstSelectedNode is null)
        {
            return;
        }
    }

    protected override void UpKeyPressedHandler()
    {
        UpDownKeyPressedHandler(false);
    }

    protected override void DownKeyPressedHandler()
    {
        UpDownKeyPressedHandler(true);
    }

    /// <summary>
    /// Moves the selection one visible row up or down, through the flat results in search mode or
    /// the tree otherwise.
    /// </summary>
    private void UpDownKeyPressedHandler(bool isDown)
    {
        DocumentNode node = FirstSelectedNode;

        DocumentNode sibling = IsSearchActive
            ? GetSiblingInSearch(node, isDown)
            : GetSiblingInTree(node, isDown);
        // Nothing happens with no selection or at either end of the list.
        if (sibling is null)
            return;

        var siblingView = GetView(sibling);
        if (siblingView != null)
        {
            PlaceViewInVisibleArea(siblingView, isDown);
        }
        FirstSelectedNode = sibling;
        // Treated as a left click so that moving onto a viewpoint applies it, just as clicking it
        // would.
        NodeWasClickedHandler(FirstSelectedNode, PointerEventData.InputButton.Left);
    }

    /// <summary>
    /// Steps through the flat result list, skipping filtered entries, and returns null at either
    /// end.
    /// </summary>
    private DocumentNode GetSiblingInSearch(DocumentNode node, bool isFoward)
    {
        if (node is null) return null;

        if ((SearchResult.Count == 0) || (node is null))
        {
            return null;
        }

        if (isFoward)
        {
            var isLast = node == SearchResult[SearchResult.Count - 1];
            if (isLast)
            {
                return null;
            }
        }

        if (!isFoward)
        {
            var isFirst = node == SearchResult[0];
            if (isFirst)
            {
                return null;
            }
        }


        // A selected node that is not in the results has index -1; moving down then starts from
        // the first result, while moving up returns null.
        var nodeIndex = SearchResult.IndexOf(node);
        if (nodeIndex < 0 && !isFoward)
        {
            return null;
        }
        // Each step moves one entry and stops at the first unfiltered one or at the list's end.
        do
        {
            if (isFoward)
            {
                nodeIndex++;
            }
            else
            {
                nodeIndex--;
            }
            node = SearchResult[nodeIndex];

            if (!IsNodeFiltered(node))
            {
                return node;
            }

            if (!isFoward && nodeIndex == 0)
            {
                return null;
            }

            if (isFoward && nodeIndex == SearchResult.Count - 1)
            {
                return null;
            }
        } while (true);



    }

    /// <summary>
    /// Finds the next or previous row in tree display order, skipping filtered nodes. Returns null
    /// at the ends of the tree.
    /// </summary>
    private DocumentNode GetSiblingInTree(DocumentNode node, bool isFoward)
    {
        if (node is null)
        {
            return null;
        }

        if (isFoward)//move down
        {
            // Down from an opened catalog goes to its first unfiltered child.
            if (IsNodeOpened(node) && node.ChildrenCount > 0)
            {
                for (int i = 0, count = node.ChildrenCount; i < count; i++)
                {
                    var child = node.GetChild(i) as DocumentNode;
                    if (!IsNodeFiltered(child))
                    {
                        return child;
                    }
                }
            }

            // Otherwise the next unfiltered sibling is taken, climbing to ancestors and taking
            // their next sibling when the current level runs out. Reaching a node with no parent
            // ends it with null.
            var parent = node.Parent as DocumentNode;
            while (true)
            {
                if (parent is null)
                {
                    return null;
                }


                var nodeIndex = parent.IndexOf(node);
                if (nodeIndex < 0)
                {
                    return null;
                }

                // The last child has no following sibling here, so the search continues one level
                // up.
                if (nodeIndex == parent.ChildrenCount - 1)
                {
                    node = parent;
                    parent = node.Parent as DocumentNode;
                    continue;
                }

                // Tries each later sibling; if all are filtered, the loop ends and climbs a level.
                do
                {
                    nodeIndex++;
                    node = parent.GetChild(nodeIndex) as DocumentNode;

                    if (!IsNodeFiltered(node))
                    {
                        return node;
                    }

                } while (nodeIndex != parent.ChildrenCount - 1);




                node = parent;
                parent = node.Parent as DocumentNode;
            }



        }
        else //move up to parent
        {
            // Up returns the previous row: the previous sibling, or that sibling's deepest last
            // visible descendant, or the parent.
            var parent = node.Parent as DocumentNode;
            if (parent is null)
            {
                return null;
            }

            var nodeIndex = parent.IndexOf(node);
            if (nodeIndex < 0)
            {
                return null;
            }

            // The first child moves up to its parent, except under the viewpoint root, which has
            // no row.
            if (nodeIndex == 0)
            {
                return parent is ViewpointRootNode ? null : parent;
            }

            do
            {
                nodeIndex--;
                node = parent.GetChild(nodeIndex) as DocumentNode;

                if (!IsNodeFiltered(node))
                {
                    // An opened sibling with children is entered by setting nodeIndex to its child
                    // count; the loop's next decrement then lands on its last child. This repeats
                    // down to the deepest last row.
                    if (IsNodeOpened(node) && node.ChildrenCount != 0)
                    {
                        parent = node;
                        nodeIndex = node.ChildrenCount;
                        continue;
                    }
                    else
                    {

                        return node;
                    }
                }



            } while (nodeIndex != 0);
            // When every earlier sibling is filtered, the parent is the row above, unless it is
            // the root.
            return parent is ViewpointRootNode ? null : parent;
        }
    }

    #endregion

    #region export

    /// <summary>
    /// Refreshes a viewpoint's scene data through the operation queue, showing an animation on its
    /// row for at least 600 ms. Only left clicks on viewpoint nodes with a loaded scene count.
    /// </summary>
    private async void UpdateNode(INode node, PointerEventData.InputButton btn)
    {
        ViewpointNode viewPointNode = node as ViewpointNode;
        if (viewPointNode is null || btn != PointerEventData.InputButton.Left || Scene.vimRoot == null)
        {
            return;
        }

        ViewpointNodeView view = GetView(node) as ViewpointNodeView;
        // The view is captured before awaiting, and the null-conditional calls skip it when the
        // row had no view.
        view?.ActivateUpdateAnimation();

        Stopwatch watch = new Stopwatch();
        watch.Start();
        ResultInfo resUpdate = await SceneOperationsQueue.Instance.EnqueueThreadingAppOp("Update viewpoint",
            (ctx) => Scene.vimRoot.ViewpointsManager.UpdateSceneDataAsync(ctx, viewPointNode));

        watch.Stop();

        // Pads short operations so the animation stays visible: an update taking 250 ms waits
        // another 350 ms.
        const int minShownTimeMs = 600;
        var delta = minShownTimeMs - (int)watch.ElapsedMilliseconds;
        if (delta > 0)
        {
            await Task.Delay(delta);
        }

        view?.StopUpdateAnimation();

        if (!resUpdate.IsOk && 
            !resUpdate.IsUserCancel)
        {
            Debug.LogError($"Update viewpoint result {resUpdate.res}");
        }
    }

    /// <summary>
    /// Marks the selected viewpoint as home; only ViewpointNode selections are accepted.
    /// </summary>
    private void SetHome()
    {
        DocumentNode node = FirstSelectedNode;
        if (Scene.vimRoot == null || !(node is ViewpointNode viewpoint))
        {
            return;
        }

        Scene.vimRoot.ViewpointsManager.SetHome(viewpoint);

        // Also refreshes the project preview when the project has no thumbnail yet.
        UpdateProjectPreviewIfEmpty();
    }

    /// <summary>
    /// Runs only when the loaded project has an empty thumbnail URL or path, and waits for scene
    /// streaming to end before taking the preview.
    /// </summary>
    private async void UpdateProjectPreviewIfEmpty()
    {
        ralveto.Project project = LoadedProject.Instance;
        if (project != null && string.IsNullOrEmpty(project.Prj4_GetTrumbUrlOrFilePath()))
        {
            DisableScreenshot.Call();
            await SceneBuilder.Instance.WaitForSceneStreamingEnd(default, 2);
            ScreenshotMaker.Instance.UpdatePreview();
        }
    }

    #endregion

    #region buttons and stuff

    private void OnCreateNewViewpointHandler()
    {
        DocumentHelper.CreateNewViewpoint();
        return;
    }

    public struct ParametersOfViewpointCreation
    {
        public string viewpointName;
        public string folderName;
    }



    /// <summary>
    /// Creates a viewpoint next to the current selection and selects it. Refused with a UserCancel
    /// result during a drag or with no scene.
    /// </summary>
    public async Task<ViewpointsManager.ViewpointOperationResult> CreateNewViewpointAsync(AppOp.Context ctx)
    {
        ViewpointsManager.ViewpointOperationResult result = new ViewpointsManager.ViewpointOperationResult();
        if (isDraggingMode || Scene.vimRoot == null)
        {
            result.resInfo = new ResultInfo(Result.UserCancel);
            return result;
        }

        ViewpointsManager manager = Scene.vimRoot.ViewpointsManager;
        // The parent is the selected node when it is a catalog, else the selected node's parent,
        // else the manager root.
        ViewpointCatalogNode parent = (this.FirstSelectedNode != null ? (this.FirstSelectedNode is ViewpointCatalogNode ? this.FirstSelectedNode : this.FirstSelectedNode.Parent) : manager.Root) as ViewpointCatalogNode;
        // Appends at the end of a selected catalog or of the root; otherwise inserts right after
        // the selected node, so an item at index 2 gets its new sibling at 3.
        int index = (parent == this.FirstSelectedNode || this.FirstSelectedNode == null) ? parent.ChildrenCount : parent.IndexOf(this.FirstSelectedNode) + 1;

        // The parent is opened so the new viewpoint is visible once created.
        this.openedCatalogsCache.Add(parent);
        ViewpointsManager.ViewpointOperationResult futureValue = await manager.CreateNewViewpointAsync(ctx, parent, index);
        // On success the new node is scheduled for centering and becomes the only selection.
        if (futureValue.resInfo.IsOk)
        {
            this._indexOfEelementThatWillBePlacedInCenterNextRefresh = this.GetNodeIndexInTree(futureValue.document);
            this.FirstSelectedNode = futureValue.document;
        }
        return futureValue;
    }

    /// <summary>
    /// Creates a folder near the selection and selects it; ignored during a drag or without a
    /// scene.
    /// </summary>
    private void CreateNewFolder()
    {
        if (isDraggingMode)
        {
            return;
        }

        if (Scene.vimRoot is null)
        {
            return;
        }

        var manager = Scene.vimRoot.ViewpointsManager;

        // The parent is the selected node when it is opened, else its parent, else the root.
        INode parent = FirstSelectedNode != null
            ? IsNodeOpened(FirstSelectedNode)
                ? FirstSelectedNode
                : FirstSelectedNode.Parent
            : manager.Root;

        ViewpointCatalogNode catalogParent = parent as ViewpointCatalogNode;
        // Inserts right after the selected node, or at the end when the parent is the selected
        // node itself.
        int index = (catalogParent != FirstSelectedNode) ? catalogParent.IndexOf(FirstSelectedNode) + 1 : catalogParent.ChildrenCount;
        var futureValue = manager.CreateNewFolder(catalogParent, index);


        // A new folder that would be hidden by the filter or missing from the search results
        // clears both, so it can be seen.
        if (IsNodeFiltered(futureValue) || (IsSearchActive && !DoesNodePresentInSearchResult(futureValue)))
        {
            Scene.vimRoot.ViewpointsManager.SceneChangeTypeFilter = SceneChangeTypeEnum.None;
            ResetSearch();
        }

        // Must follow any filter or search reset, since tree positions depend on what is visible.
        _indexOfEelementThatWillBePlacedInCenterNextRefresh = GetNodeIndexInTree(futureValue);

        FirstSelectedNode = futureValue;
    }

    /// <summary>
    /// Confirmation callback: deletes the selection once approved and keeps the scroll near where
    /// the deleted rows were.
    /// </summary>
    private void DeleteNodesImpl(bool isActionApproved)
    {
        if (!isActionApproved)
        {
            return;
        }

        // Counted from 0 rather than -1, so before_index is one higher than GetNodeIndexInTree's
        // position for the same row.
        DocumentNode lastItem = SelectedNodes[SelectedNodes.Count - 1];
        int before_index = 0;
        GetNodeIndex(lastItem, RootModel, ref before_index);

        ICollection<DocumentNode> deleted_nodes = Scene.vimRoot.ViewpointsManager.DeleteNodes(SelectedNodes);
        if (deleted_nodes is null || deleted_nodes.Count == 0)
        {
            return;
        }

        foreach (DocumentNode node in deleted_nodes)
        {
            this.SelectedNodes.Remove(node);
            searchResult.Remove(node);
            openedCatalogsCache.Remove(node);
        }

        // Example: a last selected row at 10 with 3 nodes deleted aims at 7; the result never goes
        // below -1.
        _indexOfEelementThatWillBePlacedInCenterNextRefresh = Mathf.Max(before_index - deleted_nodes.Count, -1);
        FireRefreshRequest();

    }

    /// <summary>
    /// Asks for confirmation first; deletion continues in DeleteNodesImpl only when approved.
    /// </summary>
    private void DeleteNodesHandler()
    {
        if (FirstSelectedNode is null)
        {
            return;
        }

        aux.Trace.Confirmation(UserText.GetLocalizedString("Are you sure you want to delete selected items?"), UserText.Yes, UserText.No, DeleteNodesImpl);
    }

    /// <summary>
    /// Reveals a node in the tree: clears the search, opens every ancestor, schedules centering and
    /// selects the node.
    /// </summary>
    public void ExpandTreeToNode(DocumentNode node)
    {
        // Opening ancestors adds rows, so the cached height is dropped and measured again.
        ResetCaches();
        searchInputElement.Clear();

        if (Scene.vimRoot == null)
        {
            return;
        }

        // Every ancestor up to the root is added to the opened set, so the node's row is
        // reachable.
        DocumentNode parent = node.Parent as DocumentNode;
        while (parent != null)
        {
            openedCatalogsCache.Add(parent);
            parent = parent.Parent as DocumentNode;
        }

        // Uses the position counted along the ancestor chain, since the newly opened catalogs have
        // no rows laid out yet.
        _indexOfEelementThatWillBePlacedInCenterNextRefresh = GetNodeIndexInUnfoldedTree(node);

        FirstSelectedNode = node;
    }

    #endregion

    #region eventHandlers

    /// <summary>
    /// Opens or closes a catalog and does nothing if it is already in the wanted state.
    /// </summary>
    private void OpenCatalog(DocumentNode node, bool needToOpen)
    {
        if (needToOpen)
        {
            if (IsNodeOpened(node))
                return;

            openedCatalogsCache.Add(node);
        }
        else
        {
            if (!IsNodeOpened(node))
                return;

            openedCatalogsCache.Remove(node);
        }

        // The height is reset because RefreshNodes keeps the larger of old and new heights while
        // scrolled, which would otherwise keep a collapsed catalog's space.
        ResetHeight();
        FireRefreshRequest();
    }

    private void ToggleCatalog(DocumentNode node)
    {
        OpenCatalog(node, !IsNodeOpened(node));
    }

    /// <summary>
    /// Passes a rename to the manager; the drop handler also uses it to add the .copy suffix.
    /// </summary>
    private void TitleWasChangedHandler(INode node, string newTitle)
    {
        var documentNode = node as DocumentNode;
        if (documentNode is null)
        {
            return;
        }

        if (Scene.vimRoot == null)
        {
            return;
        }

        Scene.vimRoot.ViewpointsManager.ChangeTitle(documentNode, newTitle);
    }

    /// <summary>
    /// Clicks are ignored during a drag.
    /// </summary>
    private void NodeWasClickedHandler(INode node, PointerEventData.InputButton buttonId)
    {
        if(isDraggingMode)
        {
            return;
        }

        DocumentNode documentNode = node as DocumentNode;
        if (documentNode is null)
        {
            return;
        }

        EventModifiers modifiers = InputHelper.Instance.KeyboardModifiers;

        switch (buttonId)
        {
            case PointerEventData.InputButton.Left:
                {
                    // Ctrl or Command toggles the node in the selection without applying anything.
                    if (modifiers.HasInt(EventModifiers.Control) || modifiers.HasInt(EventModifiers.Command))
                    {
                        AddOrRemoveNodeFromSelected(documentNode);
                        return;
                    }

                    // Shift selects the displayed range from the current first selected node to
                    // the clicked one; with no anchor, GetNodes returns null and the selection
                    // stays.
                    if (modifiers.HasInt(EventModifiers.Shift))
                    {
                        var range = GetNodes(FirstSelectedNode, documentNode);
                        SelectRange(range);
                        return;
                    }

                    // A plain left click makes the node the only selection and then runs its
                    // action.
                    FirstSelectedNode = documentNode;

                    ApplyActionForNode(documentNode);
                    return;
                }
            // A right click toggles selection membership, like a Ctrl click.
            case PointerEventData.InputButton.Right:
                {
                    AddOrRemoveNodeFromSelected(documentNode);
                    return;
                }
        }
    }
    
    /// <summary>
    /// Clicking the pinned header node scrolls so that node returns to the top of the list instead
    /// of applying it. Clicking a viewpoint item applies it, and catalogs do nothing here.
    /// </summary>
    private async void ApplyActionForNode(DocumentNode documentNode)
    {
        // This branch finishes before any await, so callers see
        // _indexOfEelementThatWillBePlacedInTopNextRefresh set as soon as the call returns.
        if(InvisibleExpandedNode == documentNode)
        {
            _indexOfEelementThatWillBePlacedInTopNextRefresh = GetNodeIndexInTree(documentNode)-1;
            FireRefreshRequest();
            return;
        }

        if (documentNode.NodeType == DocumentNodeTypeEnum.Item)
        {
            await ApplyViewPointAsync(documentNode as ViewpointNode);
        }
    }

    /// <summary>
    /// The second ApplyViewParams argument is the inverse of the lock setting, so a locked
    /// appearance passes false. Failures are logged unless the user cancelled.
    /// </summary>
    private async Task ApplyViewPointAsync(ViewpointNode viewpointNode)
    {
        var resApply = await SceneOperationsQueue.Instance.EnqueueThreadingAppOp("Viewpoints ApplyActionForNode",
            (ctx) => Scene.vimRoot.ViewpointsManager.ApplyViewPointAsync(ctx, viewpointNode, new ViewpointsManager.ApplyViewParams(false, !Settings.LockViewpointsAppearance.Value)));

        if( !resApply.IsOk && !resApply.IsUserCancel)
        {
            Debug.LogError($"ApplyActionForNode result {resApply.res}");
        }
    }

    /// <summary>
    /// Renaming is available only in tree mode.
    /// </summary>
    private void NodeWasDoubleClickedHandler(INode node)
    {
        if (IsSearchActive)
        {
            return;
        }

        ActivateRenameState(node);
    }

    /// <summary>
    /// Handles the expand arrow on a catalog row: clears any search so the tree shows, selects the
    /// node and toggles it open or closed.
    /// </summary>
    private void NodeWillBeExpandedHandler(INode node)
    {
        var documentNode = node as DocumentNode;
        if (documentNode is null)
        {
            return;
        }

        if (IsSearchActive)
        {
            searchInputElement.Clear();
        }

        FirstSelectedNode = documentNode;

        // For the pinned header node, the click schedules scrolling it to the top, and the extra
        // decrement moves the target one more row up.
        if(InvisibleExpandedNode == documentNode)
        {
            NodeWasClickedHandler(node, PointerEventData.InputButton.Left);

            if(_indexOfEelementThatWillBePlacedInTopNextRefresh!=-1)
            {
                _indexOfEelementThatWillBePlacedInTopNextRefresh--;
            }
        }

        var nodeType = documentNode.NodeType;
        switch (nodeType)
        {
            case DocumentNodeTypeEnum.Catalog:
            case DocumentNodeTypeEnum.Root:
                ToggleCatalog(documentNode);
                break;
        }
    }

    /// <summary>
    /// Renaming requires a loaded project with UpdateViewpoint enabled; with no project the
    /// double-click does nothing.
    /// </summary>
    private void ActivateRenameState(INode node)
    {
        if (!(LoadedProject.Instance?.IsEnable(Marker.OP.UpdateViewpoint, true) ?? false))
        {
            return;
        }

        DocumentNodeView view = GetView(node) as DocumentNodeView;
        if (view is null)
        {
            return;
        }

        view.ActivateRenameMode();
    }

    #endregion

    #region search

    /// <summary>
    /// The timer is refilled only when the flag turns on. Later keystrokes while it is on don't
    /// extend it, so the search runs 0.4 s after the first change of a burst.
    /// </summary>
    private bool IsSearchRefreshActive
    {
        get => _isSearchRefreshActive;
        set
        {
            if (_isSearchRefreshActive == value)
            {
                return;
            }

            _isSearchRefreshActive = value;
            searchResfreshTimer = searchResfreshInterval;
        }
    }

    /// <summary>
    /// Non-empty text is debounced, while empty text refreshes at once so clearing the box restores
    /// the tree immediately.
    /// </summary>
    private void FireRefreshSearch()
    {
        if (!searchInputElement.IsNullOrEmpty)
        {
            IsSearchRefreshActive = true;
            return;
        }

        RefreshSearch();
    }

    /// <summary>
    /// Counts the debounce down by frame time and runs the search when it passes zero.
    /// </summary>
    private void CheckSearchRefresh()
    {
        if (!IsSearchRefreshActive)
        {
            return;
        }

        searchResfreshTimer -= Time.deltaTime;
        if (searchResfreshTimer < 0)
        {
            RefreshSearch();
        }
    }

    private void RefreshSearch()
    {
        IsSearchRefreshActive = false;

        // Leaving search with a node selected expands the tree to that node, so the selection
        // stays in view.
        if (searchInputElement.IsNullOrEmpty && FirstSelectedNode != null)
        {
            ExpandTreeToNode(FirstSelectedNode);
        }

        SearchRequest = searchInputElement.Value;

        // Makes ProcessSearch request one more refresh on the following frame.
        isSearchInProgressLastFrame = true;
        FireRefreshRequest();
    }

    private void ProcessSearch()
    {
        if (!IsSearchActive)
        {
            return;
        }

        if (!isSearchInProgressLastFrame)
        {
            return;
        }

        // FindNodes runs synchronously, so this is normally false and the extra refreshes stop
        // after one frame.
        isSearchInProgressLastFrame = IsSearchInProgress;

        FireRefreshRequest();
    }

    private bool IsSearchInProgress
    {
        get;
        set;
    }

    private IList<DocumentNode> SearchResult => searchResult;

    /// <summary>
    /// Depends on the text box rather than on SearchRequest, so rows switch to search mode while
    /// the debounce is still counting, showing the previous results.
    /// </summary>
    public bool IsSearchActive
    {
        get => !searchInputElement.IsNullOrEmpty;
    }

    public void ResetSearch()
    {
        searchInputElement.Clear();
    }

    public bool DoesNodePresentInSearchResult(DocumentNode node)
    {
        return searchResult.Exists((DocumentNode a) => a == node);
    }


    /// <summary>
    /// Setting the same text again does not repeat the search.
    /// </summary>
    private string SearchRequest
    {
        get => _searchRequst;
        set
        {
            if (_searchRequst == value)
            {
                return;
            }
            _searchRequst = value;
            FindNodes(_searchRequst);
        }
    }

    /// <summary>
    /// An empty request leaves the result empty.
    /// </summary>
    private void FindNodes(string request)
    {
        searchResult.Clear();
        IsSearchInProgress = false;

        if (string.IsNullOrEmpty(request))
        {
            return;
        }
        IsSearchInProgress = true;
        CheckNode(RootModel, request);
        IsSearchInProgress = false;
    }


    /// <summary>
    /// Walks the whole tree depth-first, including closed catalogs, and adds every node whose title
    /// contains the request, ignoring case. A filtered node is skipped with its subtree, and a null
    /// root counts as filtered.
    /// </summary>
    private void CheckNode(DocumentNode root, string request)
    {
        if (IsNodeFiltered(root))
        {
            return;
        }

        if (root.Title.IndexOf(request, StringComparison.InvariantCultureIgnoreCase) >= 0)
        {
            searchResult.Add(root);
        }

        if (root.ChildrenCount == 0)
        {
            return;
        }

        for (int i = 0, count = root.ChildrenCount; i < count; i++)
        {
            var child = root.GetChild(i) as DocumentNode;
            if (child != null)
            {
                CheckNode(child, request);
            }
        }
    }

    #endregion

    #region drag and drop

    /// <summary>
    /// Returns the row view under the pointer, or the last repainted row when the pointer is inside
    /// the viewport but over no row. Returns null outside the viewport.
    /// </summary>
    private DocumentNodeView GetHoveredNodeView(PointerEventData eventData)
    {
        if (!eventData.hovered.Contains(Viewport.gameObject))
        {
            return null;
        }

        // Scans the hovered objects from the last entry to the first and takes the first one that
        // has a DocumentNodeView.
        for (var i = eventData.hovered.Count - 1; i >= 0; i--)
        {
            DocumentNodeView view = eventData.hovered[i].GetComponent<DocumentNodeView>();
            if (view != null)
            {
                return view;
            }
        }

        DocumentNodeView lastRepaintedNodeView = GetView(lastRepaintedNode) as DocumentNodeView;
        return lastRepaintedNodeView;
    }

    /// <summary>
    /// Sets the drop markers from the pointer's position within the hovered row. Folders have three
    /// zones: top 30 % above, bottom 40 % below, and the middle drops into the folder. Items have
    /// two halves, above and below. Example for a 24-unit folder row: above under 7.2, below over
    /// 14.4.
    /// </summary>
    private void HighlightDropPosition(PointerEventData eventData)
    {
        ResetDropPosition();

        DocumentNodeView view = GetHoveredNodeView(eventData);
        if (view == null)
        {
            return;
        }

        if (!(view.Node is DocumentNode node))
        {
            return;
        }

        var isDropTargetFolder = node is ViewpointCatalogNode;

        Vector2 offset = default;
        UnityHelpersShared.ScreenPointToLocalPointInRectangle(view.rect, eventData.position, UnityHelpersShared.UICamera, out offset);
        // Negated so that offset.y grows downward within the row.
        offset *= -1;

        bool isAbove = isDropTargetFolder ? offset.y < view.rect.sizeDelta.y * 0.3f : offset.y < view.rect.sizeDelta.y * 0.5f;
        bool isBelow = isDropTargetFolder ? offset.y > view.rect.sizeDelta.y * 0.6f : offset.y >= view.rect.sizeDelta.y * 0.5f;

        if (isAbove)
        {
            // A top-level node with no parent marks itself as above.
            if (node.Parent is null)
            {
                aboveDroppedOnNode = node;
            }
            else
            {
                // Walks back to the nearest earlier sibling that is not filtered, and marks it
                // below; with none, the parent is marked below instead.
                var idx = node.Parent.IndexOf(node) - 1;
                DocumentNode node_above = null;
                do
                {
                    node_above = (idx >= 0) ? node.Parent.GetChild(idx) as DocumentNode : null;
                    idx--;
                } while (node_above != null && IsNodeFiltered(node_above));

                belowDroppedOnNode = (node_above != null) ? node_above : node.Parent as DocumentNode;
                // The row below an opened catalog is its child, so the insertion line is shown
                // above this node instead.
                if (IsNodeOpened(belowDroppedOnNode))
                {
                    belowDroppedOnNode = null; //opened node, drop it above
                    aboveDroppedOnNode = node; //opened node, drop it above
                }
            }
        }
        else if (isBelow)
        {
            // Below an opened catalog, the line goes above its first real child, after skipping
            // one leading fake or filtered child; an empty catalog is marked below itself.
            if (IsNodeOpened(node))
            {
                int firstChildIndex = 0;
                var firstChild = node.GetChild(firstChildIndex) as DocumentNode;
                if (firstChild is FakeCatalogNode || IsNodeFiltered(firstChild))
                {
                    firstChild = node.GetChild(++firstChildIndex) as DocumentNode;//the thing is fake node
                }

                if (firstChild != null)
                {
                    aboveDroppedOnNode = firstChild;
                }
                else
                {
                    belowDroppedOnNode = node;
                }
            }
            else
            {
                belowDroppedOnNode = node;
            }
        }
        else
        {
            // Middle zone of a folder: above its first child when it is open with children,
            // otherwise both markers on the folder, meaning a drop into it.
            int firstChildIndex = 0;
            var firstChild = node.GetChild(firstChildIndex) as DocumentNode;
            if (firstChild is FakeCatalogNode || IsNodeFiltered(firstChild))
            {
                firstChild = node.GetChild(++firstChildIndex) as DocumentNode;//the thing is fake node
            }

            if (IsNodeOpened(node) && firstChild != null)
            {
                aboveDroppedOnNode = firstChild;
            }
            else
            {
                aboveDroppedOnNode = node;
                belowDroppedOnNode = node;
            }
        }

        FireRefreshRequest();
    }

    /// <summary>
    /// Scrolls by 24 units per frame while a drag pointer is in a band at the top or bottom of the
    /// viewport, and not when it is left or right of the viewport.
    /// </summary>
    private void ScrollWhileDragging()
    {
        if (!isDraggingMode)
            return;

        Vector2 pointInRect = default;
        if (!UnityHelpersShared.ScreenPointToLocalPointInRectangle(Viewport, Input.mousePosition, UnityHelpersShared.UICamera, out pointInRect))
            return;

        Rect areaRect = Viewport.rect;

        if (pointInRect.x < 0 || pointInRect.x > areaRect.width)
            return;

        var upperPadding = 24.0f;
        // The top band starts below the pinned header when it is showing. Example: a 40-unit
        // header gives a top band up to 64, and a 400-unit viewport gives a bottom band from 376.
        var topAreaBorder = expandedNodeHolder.gameObject.activeInHierarchy ? expandedNodeHolder.sizeDelta.y + upperPadding : upperPadding;
        var botAreaBorder = areaRect.height - upperPadding;

        // Negated so y grows downward from the viewport top.
        pointInRect.y *= -1;

        if (pointInRect.y > topAreaBorder && pointInRect.y < botAreaBorder)
            return;

        var speed = 24.0f;

        if (pointInRect.y < topAreaBorder)
        {
            TopOffset -= speed;

        }
        else if (pointInRect.y > botAreaBorder)
        {
            TopOffset += speed;
        }

        FireRefreshRequest();
    }

    /// <summary>
    /// Moves every selected node to the position under the pointer, using the same zones as
    /// HighlightDropPosition. A drop away from any row goes into RootModel with sibling index -1.
    /// </summary>
    public void OnDrop(PointerEventData eventData)
    {
        if (!isDraggingMode)
        {
            return;
        }

        DocumentNodeView view = GetHoveredNodeView(eventData);

        // With no row under the pointer the drop targets the root, and the above and below tests
        // below are both false.
        var node = view != null ? view.Node as DocumentNode : RootModel;

        if (node is null)
        {
            return;
        }

        var isDropTargetFolder = node is ViewpointCatalogNode;
        var offset = Vector2.zero;
        if (view != null)
        {
            UnityHelpersShared.ScreenPointToLocalPointInRectangle(view.rect, eventData.position, UnityHelpersShared.UICamera, out offset);
            offset *= -1;
        }

        // Folders use the 30 % and 60 % cut-offs and items the 50 % split, as in
        // HighlightDropPosition.
        var isAbove = view != null && (isDropTargetFolder ? offset.y < view.rect.sizeDelta.y * 0.3f : offset.y < view.rect.sizeDelta.y * 0.5f);
        var isBelow = view != null && (isDropTargetFolder ? offset.y > view.rect.sizeDelta.y * 0.6f : offset.y >= view.rect.sizeDelta.y * 0.5f);

        // Default parent: the folder itself, or the item's parent; the zone branches below
        // override it.
        ViewpointCatalogNode newParent = isDropTargetFolder ? node as ViewpointCatalogNode : node.Parent as ViewpointCatalogNode;
        int newSiblingIndex = -1;

        if (isAbove)
        {
            newParent = node.Parent as ViewpointCatalogNode;
            newSiblingIndex = newParent.IndexOf(node);
        }
        else if (isBelow)
        {
            if (IsNodeOpened(node))
            {
                int firstChildIndex = 0;
                var firstChild = node.GetChild(firstChildIndex) as DocumentNode;
                if (firstChild is FakeCatalogNode)//it's faked data
                {
                    firstChild = node.GetChild(++firstChildIndex) as DocumentNode;//the thing is fake node
                }

                if (firstChild != null)
                {
                    newParent = node as ViewpointCatalogNode;
                    newSiblingIndex = firstChildIndex;
                }
                else
                {
                    newParent = node.Parent as ViewpointCatalogNode;
                    newSiblingIndex = newParent.IndexOf(node);
                }
            }
            else
            {
                newParent = node.Parent as ViewpointCatalogNode;
                newSiblingIndex = newParent.IndexOf(node) + 1;
            }
        }
        else
        {
            // Middle zone: the root takes the node with sibling index -1; a catalog takes it
            // before its first real child, or with -1 when it has none; an item takes it right
            // after itself.
            if (node.NodeType == DocumentNodeTypeEnum.Root)
            {
                newParent = node as ViewpointCatalogNode;
                newSiblingIndex = -1;
            }
            else
            {
                if (node.NodeType == DocumentNodeTypeEnum.Catalog)
                {
                    int firstChildIndex = 0;
                    var firstChild = node.GetChild(firstChildIndex) as DocumentNode;
                    if (firstChild is FakeCatalogNode)//it's faked data
                    {
                        firstChild = node.GetChild(++firstChildIndex) as DocumentNode;//the thing is fake node
                    }

                    if (firstChild != null)
                    {
                        newParent = node as ViewpointCatalogNode;
                        newSiblingIndex = firstChildIndex;
                    }
                    else
                    {
                        newParent = node as ViewpointCatalogNode;
                        newSiblingIndex = -1;
                    }
                }
                else
                {
                    newParent = node.Parent as ViewpointCatalogNode;
                    newSiblingIndex = newParent.IndexOf(node) + 1;
                }
            }
        }

        // Each selected node is moved in selection order.
        foreach (var draggedNode in SelectedNodes)
        {
            if (draggedNode is null)
            {
                continue;
            }

            var draggedNodeParent = draggedNode.Parent as CatalogNode;
            if (draggedNodeParent != newParent)
            {
                // Skips a move that would place a node inside its own relatives, as the log
                // message states.
                if (newParent.IsThatARelative(draggedNode))
                {
                    Debug.LogWarningFormat("can't set node as parent for self: {0}", draggedNode.Id);
                    continue;
                }


                // When a child of the new parent has the same title, the moved node is renamed
                // with a .copy suffix, checked once only.
                for (int i = 0; i < newParent.ChildrenCount; i++)
                {
                    var child = newParent.GetChild(i) as DocumentNode;
                    if (child != null && string.Equals(child.Title, draggedNode.Title, StringComparison.InvariantCulture))
                    {
                        var title = $"{draggedNode.Title}.copy";
                        TitleWasChangedHandler(draggedNode, title);
                        break;
                    }
                }

                // Moved by detaching from the old parent and inserting into the new one at the
                // computed index.
                draggedNodeParent.RemoveChild(draggedNode);
                newParent.AddChild(draggedNode, newSiblingIndex);

                openedCatalogsCache.Add(newParent);

                // The document path is updated to the new parent's id.
                var parentID = newParent.Id;
                DocumentsManager.ChangePath(draggedNode, parentID);
            }
            else
            {
                // Within the same parent, removing first shifts later indexes down by one.
                // Example: a node at 1 dropped at index 4 is reinserted at 3. Moving up from 5 to
                // 2 inserts at 2 and bumps the target to 3, so the next selected node lands after
                // it.
                int posInParent = newParent.IndexOf(draggedNode);
                if (posInParent != newSiblingIndex)
                {
                    newParent.RemoveChild(draggedNode);
                    newParent.AddChild(draggedNode, (newSiblingIndex < posInParent) ? newSiblingIndex : newSiblingIndex - 1);
                    if (newSiblingIndex < posInParent)
                    {
                        newSiblingIndex++;
                    }
                }
            }
        }

        // The parent's children are reordered afterward, with FakeCatalogBuilder supplied to
        // create fake catalogs for it.
        newParent.ReasignOrder(FakeCatalogBuilder);
        ResetDropPosition();
        FireRefreshRequest();
    }

    /// <summary>
    /// Creates a fake catalog under the given parent through the manager, or returns null without a
    /// scene.
    /// </summary>
    private DocumentNode FakeCatalogBuilder(CatalogNode parent)
    {
        if (Scene.vimRoot == null)
        {
            return null;
        }

        return Scene.vimRoot.ViewpointsManager.CreateNewFakeCatalog(parent);
    }

    /// <summary>
    /// On touch platforms without a mouse, selection and drag copies are prepared at press time.
    /// </summary>
    public void OnInitializePotentialDrag(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        // Proceeds only on a touch platform with no mouse, exactly the case that OnBeginDrag
        // skips, so only one of the two prepares the drag copies.
        if (UnityHelpersShared.TouchablePlatform == false || Input.mousePresent)
        {
            return;
        }

        AddNodeToSelected(lastPointedNode);
        InitializeDragablesForSelectedNodes(eventData);
    }

    /// <summary>
    /// The drag flag is set even when preparation happened earlier in OnInitializePotentialDrag.
    /// </summary>
    public void OnBeginDrag(PointerEventData eventData)
    {
        isDraggingMode = true;

        if (UnityHelpersShared.TouchablePlatform && Input.mousePresent == false)
        {
            return;
        }
        AddNodeToSelected(lastPointedNode);
        InitializeDragablesForSelectedNodes(eventData);
    }

    /// <summary>
    /// Moves the copies before updating markers, then marks the event as used.
    /// </summary>
    public void OnDrag(PointerEventData eventData)
    {
        if (!isDraggingMode)
        {
            return;
        }

        RepaintDragables(eventData);
        HighlightDropPosition(eventData);

        eventData.Use();
    }

    /// <summary>
    /// Clears the flag first, then releases markers and copies, refreshing only if something was
    /// cleared.
    /// </summary>
    public void OnEndDrag(PointerEventData eventData)
    {
        isDraggingMode = false;

        if (ResetDragData())
        {
            FireRefreshRequest();
        }
    }
    /// <summary>
    /// Each press is forwarded to the demultiplexer, so it can route the gesture, and the node
    /// under a left press is remembered as the drag subject.
    /// </summary>
    private void OnPointerDownWasOccurredHandler(INode node, PointerEventData eventData)
    {
        if (isDraggingMode)
        {
            return;
        }

        dragDemultiplexer.OnPointerDown(eventData);

        if (eventData.button == PointerEventData.InputButton.Left)
        {
            lastPointedNode = node as DocumentNode;
        }
    }

    /// <summary>
    /// Forgets the pressed node on a left release, so a later drag does not pick it up.
    /// </summary>
    private void OnPointerUpWasOccurredHandler(INode node, PointerEventData eventData)
    {
        if (isDraggingMode)
        {
            return;
        }
        dragDemultiplexer.OnPointerUp(eventData);

        if (eventData.button == PointerEventData.InputButton.Left)
        {
            lastPointedNode = null;
        }
    }

    /// <summary>
    /// Adjusts the selection when a drag starts. Ctrl or Command adds the node if missing and never
    /// removes it. Shift selects the range from the anchor. A plain press on an unselected node
    /// selects only it, while one on a selected node keeps the group so it all drags.
    /// </summary>
    private void AddNodeToSelected(DocumentNode node)
    {
        if (node is null)
        {
            return;
        }

        EventModifiers modifiers = InputHelper.Instance.KeyboardModifiers;
        if (modifiers.HasInt(EventModifiers.Control) || modifiers.HasInt(EventModifiers.Command))
        {
            if (!IsNodeSelected(node))
            {
                AddOrRemoveNodeFromSelected(node);
                return;
            }
        }
        else if (modifiers.HasInt(EventModifiers.Shift))
        {
            var range = GetNodes(FirstSelectedNode, node);
            SelectRange(range);
            return;
        }
        else
        {
            if (!IsNodeSelected(node))
            {
                FirstSelectedNode = node;
            }
        }
    }

    /// <summary>
    /// Creates a floating copy over each selected row that has a view, and records where the
    /// pointer sits within each copy. Dictionary.Add throws on a repeated key, so the caches must
    /// have been emptied by the previous ResetDragData.
    /// </summary>
    private void InitializeDragablesForSelectedNodes(PointerEventData eventData)
    {
        Vector2 initialPosition = default;
        foreach (var node in SelectedNodes)
        {
            TreeNodeView nodeView = GetView(node);
            if (nodeView == null)
            {
                continue;
            }
            RectTransform nodeTransform = nodeView.transform as RectTransform;
            DragableView dragableView = SpawnDragable(node);
            RectTransform dragTransform = dragableView.transform as RectTransform;

            dragTransform.position = nodeTransform.position;
            dragTransform.sizeDelta = nodeTransform.sizeDelta;

            // The pointer's local point inside the copy is the grab point that RepaintDragables
            // keeps under the pointer.
            UnityHelpersShared.ScreenPointToLocalPointInRectangle(dragTransform, eventData.position, UnityHelpersShared.UICamera, out initialPosition);
            node2InitialViewPositionCache.Add(node, initialPosition);
        }
    }

    /// <summary>
    /// Moves each copy by the difference between the pointer's current local point and the recorded
    /// one. Example: grabbed at (10, -5), now at (30, -5) moves it by +20 in x.
    /// </summary>
    private void RepaintDragables(PointerEventData eventData)
    {
        Vector2 relativePosition = default;
        foreach (var pair in node2dragableViewCache)
        {
            DocumentNode node = pair.Key;
            DragableView view = pair.Value;
            if (node2InitialViewPositionCache.TryGetValue(node, out Vector2 initialPosition))
            {
                UnityHelpersShared.ScreenPointToLocalPointInRectangle(view.transform as RectTransform, eventData.position, UnityHelpersShared.UICamera, out relativePosition);
                (view.transform as RectTransform).anchoredPosition += (relativePosition - initialPosition);
            }
        }
    }

    private DragableView GetDraggableView(DocumentNode node)
    {
        if (node is null)
        {
            return null;
        }

        DragableView draggableView;
        if (node2dragableViewCache.TryGetValue(node, out draggableView))
        {
            return draggableView;
        }

        return null;
    }

    private DragableView SpawnDragable(DocumentNode node)
    {
        var view = GetDraggableView(node);
        // Both return paths pass through the disposer's lambda, which reads the captured variable
        // view and so sees either the cached copy or the one assigned by Spawn, and reparents it
        // under dragablesHolder.
        using (new ActionDisposer(() =>
         {
             if (view == null)
             {
                 return;
             }

             view.transform.SetParent(dragablesHolder, false);
         }))
        {
            if (view != null)
            {
                return view;
            }

            view = dragableViewPrefab.Spawn();
            view.name = $"{node.Title}.dragable";
            node2dragableViewCache.Add(node, view);
            return view;
        }
    }

    private void ReleaseDragable(DocumentNode node)
    {
        var view = GetDraggableView(node);
        if (view == null)
        {
            return;
        }
        view.Release();
        node2dragableViewCache.Remove(node);
        node2InitialViewPositionCache.Remove(node);
    }

    /// <summary>
    /// Returns whether any copy existed, so callers know a repaint is needed.
    /// </summary>
    public bool ReleaseAllDragables()
    {
        var isDirty = node2dragableViewCache.Count > 0;

        foreach (var pair in node2dragableViewCache)
        {
            pair.Value.Release();
        }
        node2dragableViewCache.Clear();
        node2InitialViewPositionCache.Clear();
        return isDirty;
    }
    #endregion
}
