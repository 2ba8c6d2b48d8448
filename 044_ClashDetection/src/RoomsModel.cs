/*
 * Keeps the room and level lists a rooms panel shows and maps them to flat integer node ids.
 * Depending on DataType, the nodes are either all rooms sorted by name or number, or a level view.
 * In the level view, node 0 is CurrentLevel, followed by every level that has rooms. Selecting a
 * level turns the nodes into that level's rooms, and an active search interleaves each level with
 * its rooms. UpdateData rebuilds everything from the scene manager in a fixed order, and the node
 * caches it fills back GetRoom, GetLevel and the node-id lookups, while setters raise OnChanged,
 * OnViewReseted, OnDataTypeChanged or OnSearchReseted so the view can redraw.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using aux;
using static ralveto.Project.Props5;
using vim;

public sealed class RoomsModel
{
    /// <summary>
    /// PlayerPrefs keys: the visibility flag is stored as 1 or 0, the data type as its enum
    /// integer.
    /// </summary>
    private const string AreRoomsVisibleKey = "SceneRoomsEnabled";
    private const string RoomsControllerDataTypeKey = "rooms.filter";
    /// <summary>
    /// Node id of CurrentLevel in the level view; without a search, level node n is OrderedLevels[n
    /// - 1].
    /// </summary>
    public const int CurrentLevelNodeId = 0;

    private bool _areRoomsVisible = true;
    /// <summary>
    /// Starts at None so the first DataType assignment in Initialize always passes the setter's
    /// equality guard and builds the room list.
    /// </summary>
    private DataTypeEnum _dataType = DataTypeEnum.None;
    private IReadOnlyList<SceneBuilder.LevelMem> _orderedLevels;
    private IList<SceneBuilder.RoomData> _orderedRooms;
    private IReadOnlyList<SceneBuilder.RoomData> _selectedLevelRooms;
    private SceneBuilder.LevelMem _selectedLevel;
    /// <summary>
    /// Level standing for the present viewing height; its elevation and offsets are changed in
    /// place, and its rooms are computed on demand instead of being taken from
    /// LevelToRoomsByElevation.
    /// </summary>
    public readonly SceneBuilder.LevelMem CurrentLevel = new(EntityID.Empty, new() { name = "Current", id = LevelDef.CurrentLevelId });
    /// <summary>
    /// -1 means no room is selected.
    /// </summary>
    private int _selectedRoomId = -1;

    public enum DataTypeEnum
    {
        None = -1,
        RoomsByName,        // room list
        RoomsByNumber,      // room list
        Levels,
    }

    public void Initialize()
    {
        // DataType goes through its setter so the room list is sorted for the stored type; the
        // visibility flag is written to the field directly, so here it is not saved, not pushed to
        // RoomsInScene5 and raises no OnChanged.
        int dataTypeIndex = PlayerPrefs.GetInt(RoomsControllerDataTypeKey, 0);
        DataType = EnumUtil.FromInt<DataTypeEnum>(dataTypeIndex, DataTypeEnum.RoomsByName);
        _areRoomsVisible = PlayerPrefs.GetInt(AreRoomsVisibleKey, 1) == 1;
    }

    /// <summary>
    /// Only in the Levels view with no selected level does this change the node layout, switching
    /// from level-only nodes to levels interleaved with their rooms.
    /// </summary>
    public bool IsSearchActive { get; set; }

    #region View request events
    public event Action OnChanged;

    private void FireRefreshRequest()
    {
        OnChanged?.Invoke();
    }

    public event Action OnViewReseted;

    private void FireViewResetRequest()
    {
        OnViewReseted?.Invoke();
    }

    public event Action OnDataTypeChanged;

    private void FireDataTypeChanged()
    {
        OnDataTypeChanged?.Invoke();
    }

    public event Action OnSearchReseted;

    private void FireSearchReseted()
    {
        OnSearchReseted?.Invoke();
    }
    #endregion

    public bool AreRoomsVisible
    {
        get => _areRoomsVisible;
        set
        {
            if (_areRoomsVisible == value)
                return;
            _areRoomsVisible = value;
            PlayerPrefs.SetInt(AreRoomsVisibleKey, _areRoomsVisible ? 1 : 0);
            RoomsInScene5.Instance.IsVisible = _areRoomsVisible;
            FireRefreshRequest();
        }
    }

    public DataTypeEnum DataType
    {
        get => _dataType;
        set
        {
            if (_dataType == value)
                return;


            // Captured before the assignment so that a switch either into or out of Levels can be
            // detected.
            bool isOldLevelsListType = _dataType == DataTypeEnum.Levels;
            _dataType = value;
            PlayerPrefs.SetInt(RoomsControllerDataTypeKey, (int)_dataType);
            // Must follow the assignment because the sort comparison is chosen from the new
            // DataType.
            FormOrderedRoomsList();
            // Node ids mean different things in the Levels view and in the room lists, so the
            // selection is cleared when entering or leaving Levels; SelectedLevel = null also
            // raises its own search reset and refresh if a level was set.
            if (isOldLevelsListType || _dataType == DataTypeEnum.Levels)
            {
                SelectedRoomId = -1;
                SelectedLevel = null;
                FireViewResetRequest();
                FireSearchReseted();
            }

            FireDataTypeChanged();
            FireRefreshRequest();
        }
    }

    /// <summary>
    /// Number of nodes the view shows. Example in Levels with 3 non-empty levels and 10 rooms: no
    /// selection gives 1 + 3 = 4, an active search gives 4 + 10 = 14, and a selected level gives
    /// that level's room count.
    /// </summary>
    public int TotalElementCount => DataType switch
    {
        // room
        DataTypeEnum.RoomsByName  or
        DataTypeEnum.RoomsByNumber => OrderedRooms?.Count ?? 0,
        // level
        DataTypeEnum.Levels when SelectedLevel != null => SelectedLevelRooms?.Count ?? 0,
        DataTypeEnum.Levels when IsSearchActive 
            => (OrderedLevels != null ? OrderedLevels.Count + 1 : 1) + 
                (OrderedRooms != null ? OrderedRooms.Count : 0),
        DataTypeEnum.Levels => OrderedLevels != null ? OrderedLevels.Count + 1 : 1,
        _ => 0
    };

    #region Nodes caches
    /// <summary>
    /// These caches describe the search layout of the Levels view and are filled by FormDataCaches:
    /// level node ids, node id to OrderedLevels index, node id to a room's place in its level list,
    /// and room entity to node id.
    /// </summary>
    private readonly HashSet<int> levelNodeIds = new();
    private readonly IDictionary<int, int> nodeId2levelIndex = new Dictionary<int, int>();
    private readonly IDictionary<int, RoomIndex> nodeId2roomIndex = new Dictionary<int, RoomIndex>();
    private readonly IDictionary<EntityID, int> entityId2nodeId = new Dictionary<EntityID, int>();
    /// <summary>
    /// Only this initial empty instance uses LevelMemComparer; the replacement built in UpdateData
    /// uses LevelMem's default equality.
    /// </summary>
    private Dictionary<SceneBuilder.LevelMem, ReadOnlyCollection<SceneBuilder.RoomData>> LevelToRoomsByElevation = new(new LevelMemComparer());

    /// <summary>
    /// Locates a room node by the level whose list holds it and its index in that list.
    /// </summary>
    private struct RoomIndex
    {
        public SceneBuilder.LevelMem level;
        public int index;
    }

    /// <summary>
    /// Dictionary lookups only reach SameAs for entries whose hash codes match, so levels that
    /// SameAs treats as equal need equal GetHashCode results to be found.
    /// </summary>
    public class LevelMemComparer : IEqualityComparer<SceneBuilder.LevelMem>
    {
        public bool Equals(SceneBuilder.LevelMem x, SceneBuilder.LevelMem y)
        {
            return x.SameAs(y);
        }

        public int GetHashCode(SceneBuilder.LevelMem obj)
        {
            return obj.GetHashCode();
        }
    }
    #endregion

    #region Public getters
    /// <summary>
    /// In the room lists the node id is the index into OrderedRooms, with a selected level it
    /// indexes SelectedLevelRooms, and in the search layout it goes through nodeId2roomIndex;
    /// out-of-range ids and level nodes yield null.
    /// </summary>
    public SceneBuilder.RoomData GetRoom(int nodeId)
    {
        switch (DataType)
        {
            case DataTypeEnum.RoomsByName:
            case DataTypeEnum.RoomsByNumber:
                return OrderedRooms?.Count > nodeId && nodeId >= 0 ? OrderedRooms[nodeId] : null;
            case DataTypeEnum.Levels:
                if (SelectedLevel != null)
                    return SelectedLevelRooms?.Count > nodeId && nodeId >= 0 ? SelectedLevelRooms[nodeId] : null;

                // Without a search, the unselected Levels view holds only level nodes, so there is
                // no room to return.
                if (!IsSearchActive || !nodeId2roomIndex.TryGetValue(nodeId, out var roomIndex))
                    return null;

                var rooms = GetRoomsForLevel(roomIndex.level);
                var index = roomIndex.index;
                return index >= 0 && index < rooms?.Count ? rooms[index] : null;
        }
        
        return null;
    }

    /// <summary>
    /// Example without search: node 0 is CurrentLevel and node 2 is OrderedLevels[1]. During a
    /// search with no selected level, room nodes sit between level nodes, so the index comes from
    /// nodeId2levelIndex instead.
    /// </summary>
    public SceneBuilder.LevelMem GetLevel(int nodeId)
    {
        if (DataType != DataTypeEnum.Levels)
            return null;
        if (nodeId == CurrentLevelNodeId)
            return CurrentLevel;

        if (!IsSearchActive || SelectedLevel != null)
            return GetLevelInOrderedList(nodeId - 1); // current node is always first

        if (!nodeId2levelIndex.TryGetValue(nodeId, out var levelIndex))
            return null;

        return GetLevelInOrderedList(levelIndex);
    }

    private SceneBuilder.LevelMem GetLevelInOrderedList(int index)
    {
        return OrderedLevels?.Count > index && index >= 0 ? OrderedLevels[index] : null;
    }

    /// <summary>
    /// In the search layout, a node is a room exactly when FormDataCaches did not record it as a
    /// level node; the Levels view without search or selection has only level nodes.
    /// </summary>
    public bool IsRoom(int nodeId)
    {
        return DataType switch
        {
            DataTypeEnum.RoomsByName or
            DataTypeEnum.RoomsByNumber => true,
            DataTypeEnum.Levels when SelectedLevel != null => true,
            DataTypeEnum.Levels when IsSearchActive => !levelNodeIds.Contains(nodeId),
            _ => false
        };
    }

    /// <summary>
    /// Copies offsets from the closest listed level. GetRoomsForLevel builds a new list for
    /// CurrentLevel on each call, so when it is selected this assignment always raises
    /// OnViewReseted.
    /// </summary>
    public void UpdateCurrentLevel(float elevation)
    {
        CurrentLevel.elevation = elevation;
        RefreshCurrentLevelOffsets();
        if (SelectedLevel == CurrentLevel)
        {
            SelectedLevelRooms = GetRoomsForLevel(CurrentLevel);
        }
    }
    #endregion

    #region Levels and rooms lists
    /// <summary>
    /// Both ordered-list setters compare by reference, so assigning a freshly built list raises
    /// OnChanged even when its contents are unchanged.
    /// </summary>
    private IReadOnlyList<SceneBuilder.LevelMem> OrderedLevels
    {
        get => _orderedLevels;
        set
        {
            if (_orderedLevels == value)
                return;
            _orderedLevels = value;
            FireRefreshRequest();
        }
    }

    private IList<SceneBuilder.RoomData> OrderedRooms
    {
        get => _orderedRooms;
        set
        {
            if (_orderedRooms == value)
                return;
            _orderedRooms = value;
            FireRefreshRequest();
        }
    }

    /// <summary>
    /// Null when OrderedRooms is null; lists built by FormOrderedRoomsCollection are List instances
    /// and so pass the cast.
    /// </summary>
    public IReadOnlyList<SceneBuilder.RoomData> ReadOnlyOrderedRooms => OrderedRooms as IReadOnlyList<SceneBuilder.RoomData>;

    /// <summary>
    /// Raises OnViewReseted rather than OnChanged because the whole node set of the selected-level
    /// view is replaced.
    /// </summary>
    public IReadOnlyList<SceneBuilder.RoomData> SelectedLevelRooms
    {
        get => _selectedLevelRooms;
        private set
        {
            if (_selectedLevelRooms == value)
                return;
            _selectedLevelRooms = value;
            FireViewResetRequest();
        }
    }

    /// <summary>
    /// SelectedLevelRooms is recomputed before the search reset and refresh are raised, so handlers
    /// already see the new room list; null returns to the level list.
    /// </summary>
    public SceneBuilder.LevelMem SelectedLevel
    {
        get => _selectedLevel;
        set
        {
            if (_selectedLevel == value)
                return;
            _selectedLevel = value;
            SelectedLevelRooms = GetRoomsForLevel(_selectedLevel);
            FireSearchReseted();
            FireRefreshRequest();
        }
    }

    /// <summary>
    /// Without a search, GetLevel maps node n to OrderedLevels[n - 1] instead; this count follows
    /// the search layout. A level absent from OrderedLevels gets one past the last node.
    /// </summary>
    public int GetNodeIdForLevel(SceneBuilder.LevelMem lvl)
    {
        if (lvl == null)
            return -1;
        if (lvl == CurrentLevel)
            return 0;
        if (OrderedLevels == null)
            return -1;

        // Starts at 1 because node 0 is the current level; each earlier level adds one node for
        // itself plus one per room. A room already counted under an earlier level is not counted
        // again, matching FormDataCaches.
        int res = 1;
        var countedRooms = new HashSet<EntityID>();
        foreach (var level in OrderedLevels)
        {
            if (lvl == level)
                break;

            var rooms = GetRoomsForLevel(level);
            if (rooms != null)
                res += rooms.Count(r => countedRooms.Add(r.EntityId));
            res++;
        }
        return res;
    }

    /// <summary>
    /// Returns the room's index in SelectedLevelRooms or OrderedRooms, or its search-layout node
    /// from entityId2nodeId. EntityID.Empty, and the Levels view with neither search nor selection,
    /// give -1; in the list scans an absent id yields the list length.
    /// </summary>
    public int GetNodeIdForRoom(EntityID entityId)
    {
        if (entityId.Equals(EntityID.Empty))
            return -1;

        int res = CurrentLevelNodeId;
        if (DataType == DataTypeEnum.Levels)
        {
            if (SelectedLevel != null)
            {
                foreach (var room in SelectedLevelRooms)
                {
                    if (room.EntityId.Equals(entityId))
                        break;
                    res++;
                }
            }
            else if (!IsSearchActive || !entityId2nodeId.TryGetValue(entityId, out res))
            {
                res = -1;
            }
        }
        else
        {
            foreach (var room in OrderedRooms)
            {
                if (room.EntityId.Equals(entityId))
                    break;
                res++;
            }
        }
        return res;
    }

    /// <summary>
    /// Rooms of CurrentLevel are filtered from OrderedRooms on each call by matching each room's
    /// level elevation to the current height, so they follow the list's sort order; other levels
    /// come from LevelToRoomsByElevation, and a level absent there gives null.
    /// </summary>
    private IReadOnlyList<SceneBuilder.RoomData> GetRoomsForLevel(SceneBuilder.LevelMem level)
    {
        if (level == null)
            return null;

        if (level == CurrentLevel)
        {
            List<SceneBuilder.RoomData> list = new();
            foreach (var room in OrderedRooms ?? Enumerable.Empty<SceneBuilder.RoomData>())
            {
                if (room.LevelMem?.elevation is { } roomLevel &&
                    SceneHelper.IsObjectMatchHeight(roomLevel, CurrentLevel.elevation))
                    list.Add(room);
            }
            return list;
        }

        return LevelToRoomsByElevation.TryGetValue(level, out var rooms) ? rooms : null;
    }

    public int SelectedRoomId
    {
        get => _selectedRoomId;
        set
        {
            if (_selectedRoomId == value)
                return;
            _selectedRoomId = value;
            FireRefreshRequest();
        }
    }

    /// <summary>
    /// Clears both selections; each setter raises its events only if its value changed.
    /// </summary>
    public void Reset()
    {
        SelectedRoomId = -1;
        SelectedLevel = null;
    }
    #endregion

    #region Forming of room and level collections
    /// <summary>
    /// Unlike FormDataCaches, this leaves node 0 out of levelNodeIds, so during a search IsRoom
    /// counts every node as a room until the caches are rebuilt.
    /// </summary>
    public void ResetCaches()
    {
        levelNodeIds.Clear();
        nodeId2levelIndex.Clear();
        nodeId2roomIndex.Clear();
        entityId2nodeId.Clear();
    }
    
    /// <summary>
    /// Order matters: the sorted room list feeds the level-to-rooms map, which decides which levels
    /// are kept, and those levels drive the node caches and CurrentLevel's closest-level offsets.
    /// </summary>
    public void UpdateData()
    {
        FireViewResetRequest();
        FormOrderedRoomsList();
        
        LevelToRoomsByElevation = FillLevel2Room(OrderedRooms);
        FormOrderedLevelList(LevelToRoomsByElevation);
        FormDataCaches();
        RefreshCurrentLevelOffsets();
    }

    private void RefreshCurrentLevelOffsets()
    {
        // When no closest level is found, both offsets fall back to 0.
        var closestLevel = Scene3DHelperShared.FindClosestLevel(_orderedLevels, CurrentLevel.elevation);
        CurrentLevel.offsetToBase   = closestLevel?.offsetToBase ?? 0;
        CurrentLevel.offsetToSurvey = closestLevel?.offsetToSurvey ?? 0;
    }

    /// <summary>
    /// A room joins level i when its MinHeight lies from 0.01 below that level's elevation up to
    /// 0.01 below level i-1's, or for i = 0 anywhere at or above it. It also joins when it starts
    /// below the level and reaches more than 1 above it. Example: a room from 0 to 6 and a level at
    /// 3 give 0 &lt; 2.99 and 6 &gt; 4, so one room can land under several levels.
    /// </summary>
    private Dictionary<SceneBuilder.LevelMem, ReadOnlyCollection<SceneBuilder.RoomData>> FillLevel2Room(IList<SceneBuilder.RoomData> orderedRooms)
    {
        var level2roomWritable = new Dictionary<SceneBuilder.LevelMem, List<SceneBuilder.RoomData>>();
        var sortedListOfLevels = Scene.vimRoot?.DBScenesManager.OrderedAppliedLevels;
        // Without applied levels the map stays empty, so FormOrderedLevelList drops every level.
        if (sortedListOfLevels == null)
            return new Dictionary<SceneBuilder.LevelMem, ReadOnlyCollection<SceneBuilder.RoomData>>();
        
        foreach (var room in orderedRooms)
        {
            SceneBuilder.LevelMem nextLevel = null;
            for (int i = sortedListOfLevels.Count - 1; i >= 0; i--)
            {
                bool isInBetweenLevels = false;
                bool isBetweenLevels = false;

                var level = sortedListOfLevels[i];
                var levelElevationCorrected = level.elevation - 0.01f; // little hack to fix float epsilon
                isBetweenLevels = room.MinHeight < levelElevationCorrected && room.MaxHeight > level.elevation + 1f;

                if (i > 0)
                {
                    nextLevel = sortedListOfLevels[i - 1];
                    isInBetweenLevels = room.MinHeight >= levelElevationCorrected && room.MinHeight < nextLevel.elevation - 0.01f;
                }
                else
                {
                    isInBetweenLevels = room.MinHeight >= levelElevationCorrected;
                }

                if (isInBetweenLevels || isBetweenLevels)
                {
                    AddRoomToLevel(room, level);
                }
            }
        }

        // Each level's list keeps the order of orderedRooms, because the rooms are visited in that
        // order.
        return level2roomWritable.ToDictionary(kv => kv.Key, kv => kv.Value.AsReadOnly());
        
        void AddRoomToLevel(SceneBuilder.RoomData room, SceneBuilder.LevelMem level)
        {
            if (!level2roomWritable.TryGetValue(level, out var rooms))
            {
                rooms = new List<SceneBuilder.RoomData>();
                level2roomWritable[level] = rooms;
            }
            rooms.Add(room);
        }
    }

    private void FormOrderedLevelList(Dictionary<SceneBuilder.LevelMem, ReadOnlyCollection<SceneBuilder.RoomData>> level2room)
    {
        OrderedLevels = FormNotEmptyOrderedLevelsCollection(Scene.vimRoot?.DBScenesManager.OrderedAppliedLevels, level2room);
    }

    /// <summary>
    /// Keeps the applied levels' order but drops any level without rooms in level2room; an empty
    /// result becomes null, so the Levels view then counts only CurrentLevel.
    /// </summary>
    private IReadOnlyList<SceneBuilder.LevelMem> FormNotEmptyOrderedLevelsCollection(IReadOnlyCollection<SceneBuilder.LevelMem> collection, Dictionary<SceneBuilder.LevelMem, ReadOnlyCollection<SceneBuilder.RoomData>> level2room)
    {
        if (collection == null)
            return null;

        List<SceneBuilder.LevelMem> result = new(collection.Count);
        foreach (var item in collection)
        {
            bool noRoomsOnTheLevel = !level2room.TryGetValue(item, out var rooms) || !(rooms?.Count > 0);
            if (noRoomsOnTheLevel)
                continue;
            result.Add(item);
        }

        return result.Count > 0 ? result : null;
    }

    /// <summary>
    /// Called from the DataType setter as well as from UpdateData; LevelToRoomsByElevation is
    /// rebuilt only by UpdateData, so after a type change its lists keep the order OrderedRooms had
    /// then.
    /// </summary>
    private void FormOrderedRoomsList()
    {
        OrderedRooms = FormOrderedRoomsCollection(Scene.vimRoot?.DBScenesManager.Rooms);
    }

    /// <summary>
    /// Lays out the search view: node 0 is CurrentLevel, then each ordered level followed by its
    /// rooms. Example with level A holding two rooms and level B: A is node 1 with index 0, its
    /// rooms are nodes 2 and 3, and B is node 4 with index 4 - 2 - 1 = 1, since roomInsertOffset
    /// counts the room nodes so far.
    /// </summary>
    private void FormDataCaches()
    {
        #region Clean up previous caches
        levelNodeIds.Clear();
        nodeId2levelIndex.Clear();
        nodeId2roomIndex.Clear();
        entityId2nodeId.Clear();
        #endregion

        levelNodeIds.Add(0); // CurrentLevel - always first
        // With no ordered levels or no SceneBuilder instance, only CurrentLevel's node is
        // recorded.
        if (OrderedLevels == null || SceneBuilder.Instance == null)
            return;

        int nodeId = 1; // Current level already added
        int roomInsertOffset = 0;
        foreach (var level in OrderedLevels)
        {
            levelNodeIds.Add(nodeId);
            int levelIndex = nodeId - roomInsertOffset - 1;
            nodeId2levelIndex.Add(nodeId, levelIndex);
            if (LevelToRoomsByElevation.TryGetValue(level, out var rooms))
            {
                for (int index = 0; index < rooms.Count; index++)
                {
                    var room = rooms[index];
                    // A room that spans several levels is listed under each of them but gets a
                    // node only under the first level.
                    if (entityId2nodeId.ContainsKey(room.EntityId))
                        continue;
                    nodeId++;
                    roomInsertOffset++;
                    var roomIndex = new RoomIndex() { level = level, index = index };
                    nodeId2roomIndex.Add(nodeId, roomIndex);
                    entityId2nodeId.Add(room.EntityId, nodeId);
                }
            }
            nodeId++;
        }
    }

    /// <summary>
    /// The rooms are copied before sorting, so the scene manager's collection keeps its order; null
    /// input gives null.
    /// </summary>
    private IList<SceneBuilder.RoomData> FormOrderedRoomsCollection(IEnumerable<SceneBuilder.RoomData> collection)
    {
        if (collection == null)
            return null;

        var list = new List<SceneBuilder.RoomData>(collection);
        var comparison = GetRoomsOrderComparison();

        list.Sort(comparison);
        
        return list;
    }

    /// <summary>
    /// Only RoomsByNumber sorts by Number; every other type, Levels included, sorts by Name, both
    /// in natural order.
    /// </summary>
    private Comparison<SceneBuilder.RoomData> GetRoomsOrderComparison()
    {
        Comparison<SceneBuilder.RoomData> defaultComparison = (room1, room2) =>
            NaturalOrderComparer.Instance.Compare(room1?.Name, room2?.Name);
        Comparison<SceneBuilder.RoomData> byNumberComparison = (room1, room2) =>
            NaturalOrderComparer.Instance.Compare(room1?.Number, room2?.Number);

        return DataType switch
        {
            DataTypeEnum.RoomsByNumber => byNumberComparison,
            _ => defaultComparison
        };
    }
    #endregion
}
