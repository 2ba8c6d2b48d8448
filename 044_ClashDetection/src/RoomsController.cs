/*
 * Drives a virtualized list of rooms and levels whose rows come from RoomsModel, positioning only
 * the rows that fall inside a visible vertical window. Start wires model events, scene load and
 * close, camera elevation, the search filter and toolbar clicks, so later changes raise refresh or
 * data-update requests instead of repainting directly. Refresh repaints the toolbar, then the base
 * pass calls RefreshNodes, which walks every node id and skips those in the exclusion set.
 * FormFilteredNodesCache rebuilds that set from the search filter, and heightCache carries the
 * list height between passes. Scene database changes only set a flag, and LateUpdateImpl consumes
 * it with one UpdateData call.
 */
using System;
using System.Collections.Generic;
using static SceneBuilder;
using aux;
using UnityEngine;
using UnityEngine.UI;
using ui.text;
using static vim.Marker;
using ui5;

public sealed class RoomsController : ListController
{
    public readonly RoomsModel Model = new RoomsModel();
    /// <summary>
    /// Node ids hidden by the current search; empty whenever search is off, so every node then
    /// takes up a row.
    /// </summary>
    private readonly HashSet<int> exludedNodes = new HashSet<int>();
    private FilterImpl<int> listFilter  = new FilterImpl<int>();
    
    [Header("Toolbar"), SerializeField]
    private ui5.MultistateArea5 hideElement;
    
    [SerializeField]
    private ui5.ExpandableComboBox5 dataTypeCombobox;
    
    [Space,SerializeField]
    private LayoutElement toolbarLayout;    
    
    [SerializeField]
    private LayoutElement searchLayout;

    [SerializeField] 
    private LayoutElement selectedLevelLayout;

    [Header("Search"), SerializeField]
    private SimpleFilterViewImpl5 searchFilter;
    
    [SerializeField]
    private ZText noMatchesFoundElement;

    [Header("Selected level"), SerializeField]
    private RectTransform selectedLevelGroup;

    [SerializeField] private Area5 backElement;
    
    [SerializeField] 
    private LevelNodeView selectedLevelView;

    /// <summary>
    /// Content height from the last node pass; it only grows while search is off, so the list does
    /// not shrink as rows change.
    /// </summary>
    private float heightCache;

    public event Action<ralveto.Project.Props5.EntityID> OnShowProperties;

    public event Action<ralveto.Project.Props5.EntityID> OnSelectAndExpandObjectTree;

    protected override void Refresh()
    {
        RepaintToolbar();
        
        base.Refresh();

        // The "no matches" label shows only when search is active and the last pass left zero
        // height, meaning every node was excluded.
        noMatchesFoundElement.gameObject.SetActive(Mathf.Approximately(heightCache,0f) && IsSearchActive);
    }

    /// <summary>
    /// Lays out all rows top to bottom with no gaps for excluded nodes. siblingIndex counts only
    /// the rows actually repainted, so visible views stay in order.
    /// </summary>
    protected override float RefreshNodes(float minY, float maxY)
    {
        var siblingIndex = 0;

        var y = 0f;
        var expectedElementCount = Model.TotalElementCount;
        for (var nodeId = 0; nodeId < expectedElementCount; nodeId++)
            y = RefreshNode(nodeId, y, minY, maxY, ref siblingIndex);
        
        // With search on, the height is exactly the filtered height. Otherwise it keeps the larger
        // value, e.g. cached 400 and new 300 stays 400, and zero resets it.
        if (IsSearchActive)
            heightCache = y;
        else if (y > 0)
            heightCache = Mathf.Max(y, heightCache);
        else
            ResetHeight();
        
        return heightCache;
    }

    private float RefreshNode(int nodeId, float y, float minY, float maxY, ref int siblingIndex)
    {
        if(!exludedNodes.Contains(nodeId))
        {
            var curY = y;
            var nextY = y + elemHeight;
            // A row is painted only if its band from y to y + elemHeight overlaps minY..maxY.
            // Excluded nodes skip both painting and the height step.
            if (!(nextY < minY || curY > maxY))
                RepaintNode(nodeId, y, siblingIndex++);

            y = nextY;
        }

        return y;
    }

    private void RepaintNode(int nodeId, float y, int siblingIndex)
    {
        var isRoom = Model.IsRoom(nodeId);
        var typeId = isRoom ? RoomsNodeViewBuilder.RoomViewId : RoomsNodeViewBuilder.LevelViewId;
        // Rooms and levels use separate view types and pool keys, e.g. node 3 is pool 4 as a room
        // and 393216 as a level.
        var poolId = isRoom ? nodeId + 1 : nodeId << 17;
            
        if (Spawn(poolId, typeId) is not ListNodeView view)
            return;

        // The selected room's row forces the selected background, so selection survives a pool
        // view being reused for another row.
        var forceSelectNodeBackground = isRoom && nodeId == Model.SelectedRoomId;
        view.Refresh(-y, siblingIndex, 0, forceSelectNodeBackground);
        view.Refresh(nodeId);
    }
    
    private void RepaintToolbar()
    {
        hideElement.State = Model.AreRoomsVisible ? 0 : 1;
        dataTypeCombobox.Items.SelectedItem = (ulong) Model.DataType;

        RepaintSelectedLevel(Model.SelectedLevel);
    }

    private void RepaintSelectedLevel(LevelMem level)
    {
        var isOn = level != null;
        selectedLevelGroup.gameObject.SetActive(isOn);
        // Toolbar height is the search row plus, when a level is selected, the selected-level row,
        // e.g. 30 + 40 = 70.
        var filtersToobarButtonHeight = isOn 
            ? searchLayout.preferredHeight + selectedLevelLayout.preferredHeight
            : searchLayout.preferredHeight;
        toolbarLayout.minHeight = toolbarLayout.preferredHeight = filtersToobarButtonHeight;

        if (isOn)
            selectedLevelView.Repaint(level);
    }

    /// <summary>
    /// Reads Model.IsSearchActive, so the filter handler must set that flag first. In Levels mode,
    /// a room that passes the filter removes its level from the exclusions so the room keeps its
    /// parent row. The loop runs in ascending order, so a Remove only undoes an exclusion added at
    /// a lower index.
    /// </summary>
    private void FormFilteredNodesCache()
    {
        exludedNodes.Clear();
        if (!Model.IsSearchActive)
            return;
        var expectedElementCount = Model.TotalElementCount;

        for (var i = 0; i < expectedElementCount; i++)
        {
            if (IsNodeFiltered(i))
                exludedNodes.Add(i);
           else if(Model.DataType == RoomsModel.DataTypeEnum.Levels && Model.IsRoom(i)) //checking if level is not filtered need to only rooms 
           {
               var roomData = Model.GetRoom(i);
               var levelId = Model.GetNodeIdForLevel(roomData?.LevelMem);
               if(levelId != -1)
                   exludedNodes.Remove(levelId);
           }
        }
    }

    private bool IsNodeFiltered(int nodeId)
    {
        if (!IsSearchActive)
            return false;
        // True means the node fails the search. With search inactive, nothing is filtered.
        return !listFilter.PassFilter(nodeId);
    }

    private sealed class NodeSearchRequest : SearchRequest5<int>
    {
        private readonly RoomsController controller;
        public override bool MatchFilter(int nodeId)
        {
            // A null controller makes the node count as a level, and the level lookup then yields
            // null.
            if (controller?.Model.IsRoom(nodeId)??false)
            {
                var room = controller?.Model.GetRoom(nodeId);
                return MatchFilter(room);
            }

            var level = controller?.Model.GetLevel(nodeId);
            return MatchFilter(level);
        }
        
        private bool MatchFilter(RoomData room)
        {
            // An empty or whitespace request matches every node, even a null one. Otherwise a node
            // matches only if its non-empty name matches wildcardRegex.
            if (string.IsNullOrEmpty(StringRequest.Trim()))
                return true;
            if (room == null)
                return false;
            
            var nodeName = room.Name;
            if (string.IsNullOrEmpty(nodeName))
                return false;
            if (wildcardRegex.IsMatch(nodeName))
                return true;
            return false;
        }

        private bool MatchFilter(LevelMem level)
        {
            if (string.IsNullOrEmpty(StringRequest.Trim()))
                return true;
            if (level == null)
                return false;
            
            var nodeName = level.name;
            if (string.IsNullOrEmpty(nodeName))
                return false;
            if (wildcardRegex.IsMatch(nodeName))
                return true;
            return false;
        }

        public NodeSearchRequest(RoomsController controller, SimpleFilterViewImpl5 view, int orderId = 0)
            : base(view, orderId, true)
        {
            this.controller = controller;
        }
    }

    private bool IsSearchActive => listFilter.IsActive;

    private void ResetHeight()
    {
        heightCache = 0;
    }

    protected override void ResetCaches()
    {
        ResetHeight();
    }

    private bool doesNeedUpdateData;

    /// <summary>
    /// Marks the model stale. Several scene changes within one frame cause a single UpdateData in
    /// LateUpdateImpl.
    /// </summary>
    private void FireUpdateDataReqest()
    {
        doesNeedUpdateData = true;
    }

    protected override void Start()
    {
        base.Start();

        Model.Initialize();
        Model.OnChanged += FireRefreshRequest;
        Model.OnViewReseted += ResetHeight;
        Model.OnDataTypeChanged += FormFilteredNodesCache;
        
        // Each scene load subscribes to database changes and requests one immediate data update.
        SceneLoader.Instance.SceneLoaded += ()=>
        {
            Scene.vimRoot.DBScenesManager.OnWasChanged += FireUpdateDataReqest;
            FireUpdateDataReqest();
        };
        
        SceneLoader.Instance.SceneClosed += ()=>
        {
            Model.ResetCaches();
        };

        CameraPositionProvider.Instance.CameraElevation.SetHandlerAndCall(HandleCameraElevationChanged);
        
        var searchRequest = new NodeSearchRequest(this, searchFilter);
        listFilter.ConnectRequest(searchRequest);
        // The height is reset before the refresh so the grow-only rule does not keep the old,
        // taller height after filtering.
        listFilter.OnFilterChanged += () =>
        {
            Model.IsSearchActive = listFilter.IsActive;
            FormFilteredNodesCache();
            ResetHeight();
            FireRefreshRequest();
        };
        Model.OnSearchReseted += searchRequest.ResetRequest;

        hideElement.Area.onPointerClickWasOccurred += _ =>
        {
            Model.AreRoomsVisible = !Model.AreRoomsVisible; 
        };
        
        dataTypeCombobox.Items.OnItemWasClicked += id =>
        {
            Model.DataType = EnumUtil.FromInt<RoomsModel.DataTypeEnum>(id, RoomsModel.DataTypeEnum.RoomsByName);
        };

        backElement.onPointerClickWasOccurred += _ =>
        {
            Model.SelectedLevel = null;
        };
    }
    
    private void HandleCameraElevationChanged(float elevation)
    {
        // Camera elevation changes the current level only in Levels mode.
        if (Model?.DataType != RoomsModel.DataTypeEnum.Levels)
            return;
        Model.UpdateCurrentLevel(elevation);
        FireRefreshRequest();
    }
    
    public override void ResetController()
    {
        base.ResetController();
        exludedNodes.Clear();
        searchFilter.Clear();
        dataTypeCombobox.Expanded = false;
        Model.Reset();
    }

    /// <summary>
    /// Runs the pending model update after the frame's other updates, then clears the flag.
    /// </summary>
    protected override void LateUpdateImpl()
    {
        if (doesNeedUpdateData)
        {
            Model.UpdateData();
            doesNeedUpdateData = false;
        }
    }

    protected override void Initialize(NodeView view)
    {
        (view as ListNodeView).OnWasClicked += NodeWasClickedHandler;

        if (view is RoomNodeView cardView)
            cardView.OnDetailsWasClicked += ShowDetailsHandler;
    }
    
    /// <summary>
    /// A room click selects the room, flies the camera to its objects and asks for the object tree
    /// to expand. Any other node selects its level, which the toolbar shows in the selected-level
    /// group.
    /// </summary>
    private void NodeWasClickedHandler(int nodeId)
    {
        if (Model.IsRoom(nodeId))
        {
            Model.SelectedRoomId = nodeId;
            var room = Model.GetRoom(nodeId);
            CameraHelper.FlyToObject(room.ObjectsLink);
            OnSelectAndExpandObjectTree?.Invoke(room.EntityId);
            
            return;
        }
        
        Model.SelectedLevel = Model.GetLevel(nodeId);
    }

    /// <summary>
    /// Runs the normal click handling first. Properties are requested only if the node resolves to
    /// a room.
    /// </summary>
    private void ShowDetailsHandler(int nodeId)
    {
        NodeWasClickedHandler(nodeId);
        var room = Model.GetRoom(nodeId);
        if (room == null)
            return;
        OnShowProperties?.Invoke(room.EntityId);
    }

    protected override void OnKeyPressedHandler(input2.IReusableData inputData)
    {
        //NOTE: pressing keys 1/2/3/4/5/6/7/8/9/0 etc for selecting elements of collections
        //NOTE: but now room browser doesn't have any elements of that kind
    }

    protected override void OnUpDownArrowPressedHandler(bool isDown, input2.IReusableData inputData)
    {
        //NOTE: pressing up/down arrows for selecting elements of collections
        //NOTE: but now room browser doesn't have any elements of that kind
    }

    public void HandleClick(ralveto.Project.Props5.EntityID entityId)
    {
        OnSelectAndExpandObjectTree?.Invoke(entityId);
        SelectInCollection(entityId);
    }

    /// <summary>
    /// Entities with no room node, reported as -1, are ignored. Otherwise the room is selected and
    /// given keyboard focus.
    /// </summary>
    private void SelectInCollection(ralveto.Project.Props5.EntityID entityId)
    {
        var roomId = Model.GetNodeIdForRoom(entityId);
        if (roomId == -1)
            return;
        Model.SelectedRoomId = roomId;
        _focusedElementIndex = roomId;
        FireRefreshRequest();
    }
}
