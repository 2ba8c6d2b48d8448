/*
 * Builds room, area and space records from entities found by an attribute search, and computes
 * axis-aligned bounding boxes for the visible scene, the selection, single entities, entity groups
 * and clash items. It also maps render objects back to entities and edits user attribute values.
 * UpdateRoomsAndAreasAsync runs one search per spatial type, built by
 * GetRoomOrAreaSearchCondition, and hands the ids to FillRoomOrAreaDataWith. Every EntityID is
 * resolved through TryGetFactory, using its FactoryId as an index into entitiesFactories. The
 * group-box methods temporarily set per-entity IsSelectedStates bits between SaveIsSelectedStates
 * and RestoreIsSelectedStates, and then let each scene item union the boxes of the marked
 * entities.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using ralveto;
using static ralveto.Project.Props5.Search;
using ralveto.db;
using static ralveto.Project.Props5;
using static ralveto.Utils;
using vim;
using Vector3 = UnityEngine.Vector3;
using Matrix4x4 = UnityEngine.Matrix4x4;
using EntityID = ralveto.Project.Props5.EntityID;
using Debug = UnityEngine.Debug;
using static SceneBuilder;
using static ralveto.Project.Props5;


public sealed partial class SceneBuilder
{
    private partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback
    {
        /// <summary>
        /// Reads names and level ids for the given entities, turns each usable entity into a
        /// RoomData, and fills the five output collections from those records. Entities that cannot
        /// be used are counted under a RoomDataErrorCode and logged, not returned. The result is
        /// not OK only when an attribute read fails.
        /// </summary>
        async Task<ResultInfo> FillRoomOrAreaDataWithImpl(SpatialType type, List<EntityID> entityIds,
            List<RoomData> targets, 
            Dictionary<EntityID, IReadOnlyList<RoomData>> linkToTargetsMap,
            Dictionary<LevelMem, IReadOnlyList<RoomData>> levelToTargetsMap,
            Dictionary<ObjID, EntityID> objToEntityTargetMap,
            Dictionary<EntityID, RoomData> entityToTargetMap)
        {
            // The outputs are cleared first, so an early return after a failed attribute read
            // leaves them empty rather than holding data from an earlier call.
            targets.Clear();
            linkToTargetsMap.Clear();
            levelToTargetsMap.Clear();
            objToEntityTargetMap.Clear();
            entityToTargetMap.Clear();
            // 1. read name room
            var (attribResult, nameMap) = await GetAttribMapAsync("Rooms",
                entityIds, EntityAttributes.EvvirelNameAttrib,
                true, default(AttribBase.FlagsEnum),
                item => item.Props is { Count: > 0 } ? item.Props[0]?.Value.String : "name not found");

            if (!attribResult.IsOk)
                return attribResult;

            // 2. read level/floor id
            var (attribResult2, levelIdMap) = await GetAttribMapAsync("Rooms",
                entityIds, EntityAttributes.NwLayerAttrib,
                false, AttribBase.FlagsEnum.None,
                item =>
                {
                    if (item.Props is { Count: > 0 } && item.Props[0]?.Value.String != null)
                        return item.Props[0].Value.String;
                    // The placeholder text is kept in levelIdMap and later passed as is to
                    // levelById for rooms and areas.
                    return "layer not found";
                });

            if (!attribResult2.IsOk)
                return attribResult2;

            // 3. make RoomData
            var enums = (RoomDataErrorCode[])Enum.GetValues(typeof(RoomDataErrorCode));
            // Counters are indexed by the integer value of each RoomDataErrorCode, so the enum
            // values must run from 0 to Length-1.
            var errorCodes = new int[enums.Length];

            // Select is lazy: this lambda runs only while the foreach below enumerates l. The
            // error counters are therefore complete only after that loop, and enumerating l a
            // second time would count every error twice.
            var l = entityIds
                .Select(entityID =>
                {
                    if (entityID.IsEmpty)
                    {
                        errorCodes[(int)RoomDataErrorCode.EmptyEntityID]++;
                        return null;
                    }

                    var dbc = TryGetFactory(entityID) as DBConnection;
                    if (dbc == null)
                    {
                        errorCodes[(int)RoomDataErrorCode.DBConnectionIsNull]++;
                        return null;
                    }

                    // Only regular CAD parts that can be drawn are accepted; point clouds and
                    // parts that cannot be drawn are counted as InstanceCadPartRegularIsNotReachable and skipped, so every
                    // RoomData built here has render objects in a drawable part.
                    if (dbc.ownerObject is not InstanceCadPartRegular instanceCadPart ||
                        !instanceCadPart.AccessibleDraw)
                    {
                        errorCodes[(int)RoomDataErrorCode.InstanceCadPartRegularIsNotReachable]++;
                        return null;
                    }

                    // Uses the single-entity GetAABB with the test-fit matrix included. Only the
                    // vertical extent of the box is kept in the RoomData.
                    GetAABB(entityID, out Vector3 aabbMin, out Vector3 aabbMax); //!! of the geometry

                    var aabbMinY = aabbMin.y;
                    var aabbMaxY = aabbMax.y;

                    var levelId = levelIdMap[entityID];
                    var entityFactoryParent = dbc.entityFactoryParent;

                    LevelMem levelMem = null;

                    // Spaces are kept without a level: for them LevelMem stays null, so they never
                    // appear in levelToTargetsMap. Rooms and areas whose level id cannot be
                    // resolved are dropped as LevelNotFound.
                    if (type != SpatialType.Spaces)
                    {
                        levelMem = THIS.levelById(entityFactoryParent, levelId);
                        if (levelMem == null)
                        {
                            errorCodes[(int)RoomDataErrorCode.LevelNotFound]++;
                            return null;
                        }
                    }

                    // shortName is the last space-separated token, so "Room 101" gives "101" and a
                    // name without spaces is kept whole. Split never returns null, so the catch is
                    // reached only when fullName itself is null.
                    var fullName = nameMap[entityID];
                    var shortName = string.Empty;

                    try
                    {
                        var strings = fullName.Split(' ');
                        if (strings != null)
                        {
                            shortName = strings.Last();
                        }
                    }
                    catch (Exception)
                    {
                        errorCodes[(int)RoomDataErrorCode.RoomNumberError]++;
                        return null;
                    }

                    var objIndices = dbc.GetAllObjectsEntityId(entityID);
                    if (objIndices == null || objIndices.Count == 0)
                    {
                        errorCodes[(int)RoomDataErrorCode.ObjectsNotFound]++;
                        return null;
                    }

                    var renderObjIds = new List<ObjID>(objIndices.Count);
                    foreach (var objId in objIndices)
                    {
                        // Each render id pairs the drawable part's index with an object index
                        // taken from that part's connection.
                        renderObjIds.Add(new ObjID(instanceCadPart.index, objId));
                    }

                    var roomItem = new RoomData
                        (entityID, fullName, levelMem, shortName, renderObjIds, aabbMinY, aabbMaxY);

                    return roomItem;
                }).Where(x => x != null);

            var linkToTargetsMapTmp = new Dictionary<EntityID, List<RoomData>>();
            var levelToTargetTmp = new Dictionary<LevelMem, List<RoomData>>();
            foreach (var i in l)
            {
                // Repeats the factory lookup done in the lambda to reach entityFactoryParent, the
                // key used to group records by parent factory.
                var dbc = TryGetFactory(i.EntityId) as DBConnection;
                if (dbc != null)
                {
                    targets.Add(i);

                    var parent = dbc.entityFactoryParent;
                    if (!linkToTargetsMapTmp.ContainsKey(parent))
                        linkToTargetsMapTmp[parent] = new List<RoomData>();

                    linkToTargetsMapTmp[parent].Add(i);

                    // Spaces carry a null LevelMem and are therefore left out of the level
                    // grouping, while they are still in targets and the parent grouping.
                    var levelMem = i.LevelMem;
                    if (levelMem != null)

                    {
                        if (!levelToTargetTmp.ContainsKey(levelMem))
                            levelToTargetTmp[levelMem] = new List<RoomData>();

                        levelToTargetTmp[levelMem].Add(i);
                    }
                }
            }

            // log errors
            foreach (var e in enums)
            {
                var n = errorCodes[(int)e];
                if (n > 0)
                    Log.Write($"{type.ToString()}: {n} objects got error {e}");
            }

            // fill output
            foreach (var item in linkToTargetsMapTmp)
                linkToTargetsMap.Add(item.Key, item.Value);

            foreach (var item in levelToTargetTmp)
                levelToTargetsMap.Add(item.Key, item.Value);

            foreach (var item in targets)
            {
                // Add throws if entityIds held the same EntityID twice, because each copy produces
                // its own RoomData in targets.
                entityToTargetMap.Add(item.EntityId, item);
                
                foreach (var objId in item.ObjectsLink)
                {
                    // An object linked to several records maps to the first of them in targets
                    // order. Later records do not overwrite it.
                    if (!objToEntityTargetMap.ContainsKey(objId))
                        objToEntityTargetMap.Add(objId, item.EntityId);
                }
            }

            return new ResultInfo(Result.Ok);
        }

        /// <summary>
        /// Picks the flag attribute for the spatial type. Any value other than Areas or Spaces
        /// falls back to the room flag. It then wraps a single property condition on that
        /// attribute's category and name in a set using ResolutionEnum.Any.
        /// </summary>
        Search.Condition GetRoomOrAreaSearchCondition(SpatialType type)
        {
            Attrib attrib;
            Search.PropertyCondition.NameType attribName = null;
            Search.PropertyCondition.NameType propertyName = null;
            switch (type)
            {
                case SpatialType.Areas:
                    attrib = EntityAttributes.EvvirelAreaFlagAttrib;
                    break;

                case SpatialType.Spaces:
                    attrib = EntityAttributes.AlvaTecaceFlagAttrib;
                    break;

                case SpatialType.Rooms:
                default:
                    attrib = EntityAttributes.EvvirelRoomFlagAttrib;
                    break;
            }
            attribName = new Search.PropertyCondition.NameType(attrib.name, attrib.display_name);
            propertyName = new Search.PropertyCondition.NameType(attrib.category_name, attrib.category_display_name);
            var dataType = new Search.PropertyCondition.DataType(Search.PropertyCondition.DataType.TypeEnum.None, null);
            var propertyCondition = new Search.PropertyCondition(0,
                propertyName, attribName, dataType, Search.PropertyCondition.TestEnum.prop);

            var listTokens = new List<Search.Set.Token>
            {
                new Search.Set.Token(Search.Set.TokenEnum.Condition, propertyCondition)
            };
            var set = new Search.Set(false,
                    Search.Set.ResolutionEnum.Any, listTokens);
            var setCondition = new Search.SetCondition(null,
                                                set);

            return setCondition;
        }

        /// <summary>
        /// Searches for entities that match the type's flag condition. A failed search is converted
        /// to a ResultInfo and returned without touching the stored data.
        /// </summary>
        async Task<ResultInfo> UpdateRoomsOrAreaByCondition(SpatialType type)
        {
            var searchCondition = GetRoomOrAreaSearchCondition(type);

            var (resultSearch, idList) = await SafeSearchAsync(searchCondition);
            if (resultSearch != TreeModelResult.Success)
            {
                return TreeModelResult2ResultInfo(resultSearch);
            }

            return await FillRoomOrAreaDataWith(type, idList);
        }

        /// <summary>
        /// Refreshes rooms, then areas, then spaces, stopping at the first non-OK result. A failed
        /// rooms pass therefore leaves areas and spaces as they were. The stopwatch times all three
        /// passes.
        /// </summary>
        internal async Task<ResultInfo> UpdateRoomsAndAreasAsync()
        {
            using var sw = new LogStopwatch(nameof(UpdateRoomsAndAreasAsync));
            var r = await UpdateRoomsOrAreaByCondition(SpatialType.Rooms);
            if (r.IsOk)
                r = await UpdateRoomsOrAreaByCondition(SpatialType.Areas);

            if (r.IsOk)
                r = await UpdateRoomsOrAreaByCondition(SpatialType.Spaces);

            return r;
        }

        /// <summary>
        /// Every scene item adds its not-hidden geometry to a CenterFinder bounded by
        /// MAX_SCENE_RAD. ProcessPartitions returns null when nothing was added, and then both
        /// outputs stay default. Box details go to the log only when more than one partition was
        /// found.
        /// </summary>
        public bool GetNotHiddenAABB(out Vector3 aabbMin, out Vector3 aabbMax) // return false if no "IsVisible" objects in the scene
        {
            WaitUnBusyMainThread();
            aabbMin = default;
            aabbMax = default;

            var partitioner = new CenterFinder(MAX_SCENE_RAD);

            using var sw = LogStopwatch.New(nameof(GetNotHiddenAABB));

            foreach (var item in items)
            {
                item.GetNotHiddenAABB(partitioner);
            }

            var bb = partitioner.ProcessPartitions();

            if (bb is null)
            {
                sw.ExtInfo = "no box info";
                return false;
            }

            aabbMin = bb.minPt.toUnity2();
            aabbMax = bb.maxPt.toUnity2();

            if (partitioner.CountPartitions > 1)
            {
                sw.ExtInfo = $"(min:{aabbMin}, max:{aabbMax})";
            }

            return true;
        }

        /// <summary>
        /// Refreshes the hierarchy's selected states first, then passes one shared isInit flag and
        /// box through every item by ref. The result is true exactly when some item extended the
        /// box, and fileCount counts the items that processed at least one object.
        /// </summary>
        public bool GetIsSelectedAABB(out Vector3 aabbMin, out Vector3 aabbMax) // return false if no selected objects in the scene
        {
            WaitUnBusyMainThread();
            aabbMin = default;
            aabbMax = default;

            bool isInit = true;

            MakeSelectedStatesInInHierarchy();

            using var sw = LogStopwatch.New(nameof(GetIsSelectedAABB));

            int itemCount = 0;
            int fileCount = 0;
            foreach (var item in items)
            {
                var processedCount = item.GetIsSelectedAABB(ref isInit, ref aabbMin, ref aabbMax);
                if (processedCount > 0)
                    fileCount++;

                itemCount += processedCount;
            }

            if (itemCount == 0)
            {
                sw.ExtInfo = "no items";
                return !isInit;
            }

            if (fileCount > 1)
            {
                sw.ExtInfo = $"(min:{aabbMin}, max:{aabbMax})";
            }
            
            return !isInit;
        }

        /// <summary>
        /// A CAD factory computes the box itself. For a drawable regular part, the local box is
        /// transformed to world space by the instance matrix. An empty id, an unknown factory or a
        /// non-drawable part falls back to the box of all scene objects and returns true.
        /// </summary>
        public bool GetAABB(EntityID entityId, out Vector3 aabbMin, out Vector3 aabbMax, bool includeTestFit = true) // visible instances one-by-one
        {
            WaitUnBusyMainThread();
            if (!entityId.IsEmpty)
            {
                var factory = TryGetFactory(entityId);
                if (factory != null)
                {
                    if (factory is EntitiesFactoryCad entityFactoryCad)
                        return entityFactoryCad.GetAABB(entityId, out aabbMin, out aabbMax);

                    if (factory is DBConnection dbc && dbc.ownerObject is InstanceCadPartRegular instanceCadPartRegular && instanceCadPartRegular.AccessibleDraw)
                    {
                        var factoryId = entityId.IdInFactory;

                        // When no object matched, b is false and the local bounds are zero
                        // vectors, so the transformed box is only the image of the origin.
                        bool b = GetLocalAABB(instanceCadPartRegular, factoryId,
                            out Vector3 localMin, out Vector3 localMax, out Vector3 quantization);

                        Matrix4x4 matrix = instanceCadPartRegular.matrix;
                        // With Unity's column-vector convention, the product applies the instance
                        // matrix first and the test-fit matrix after it.
                        if (includeTestFit && THIS.GetTestFitMatrix(entityId, out var matTestFit))
                            matrix = matTestFit * matrix;

                        var bbW = EntitiesFactoryCad.TransformMinMax(localMin, localMax, matrix);

                        aabbMin = bbW.min;
                        aabbMax = bbW.max;

                        return b;
                    }
                }
            }

            THIS.GetAaBbObjects(out aabbMin, out aabbMax);
            return true;
        }

        /// <summary>
        /// Unions the unquantized BVH node boxes of every object whose entity id lies in the
        /// inclusive range from IdInFactory to RightId(IdInFactory). It scans the whole
        /// object-to-entity map and skips objects with a negative tree_index. It returns false,
        /// with both bounds at zero, when no object matched. The quantization output is the BVH's
        /// inverse quantization, and GetAABB does not use it.
        /// </summary>
        internal bool GetLocalAABB(InstanceCadPartRegular instanceCadPartRegular, int IdInFactory,
            out Vector3 aabbMin, out Vector3 aabbMax, out Vector3 quantization)
        {
            var dbc = instanceCadPartRegular.dbc;
            var maxId = dbc.RightId(IdInFactory);

            Vector3 minPos = new Vector3();
            Vector3 maxPos = new Vector3();
            bool isInit = true;

            var quaziBvh = instanceCadPartRegular.cadPart.tree;

            var objCount = dbc.objectToEntityMap.Length;
            for (var i = 0; i < objCount; i++)
            {
                var entityId = dbc.objectToEntityMap[i];
                if (IdInFactory > entityId || entityId > maxId)
                    continue;

                var objectMem = instanceCadPartRegular.cadPart.getObject(i);
                if (objectMem.tree_index < 0)
                    continue;

                var node = quaziBvh.m_quantizedContiguousNodes[objectMem.tree_index];

                var minQuant = quaziBvh.unQuantize(ref node.aabbMin);
                var maxQuant = quaziBvh.unQuantize(ref node.aabbMax);

                if (isInit)
                {
                    isInit = false;
                    minPos = minQuant;
                    maxPos = maxQuant;
                }
                else
                {
                    minPos = Vector3.Min(minPos, minQuant);
                    maxPos = Vector3.Max(maxPos, maxQuant);
                }
            }

            // Taking the componentwise Min and Max again guarantees aabbMin is not greater than
            // aabbMax on any axis.
            aabbMin = Vector3.Min(minPos, maxPos);
            aabbMax = Vector3.Max(minPos, maxPos);
            quantization = quaziBvh.m_bvhQuantizationInv;
            return !isInit;
        }

        /// <summary>
        /// Marks each listed entity in its connection's IsSelectedStates, then lets every item
        /// union the boxes of marked entities. Ids with no factory are skipped silently. An empty
        /// id anywhere in the list switches the result to the whole-scene box and returns true.
        /// </summary>
        public bool GetAABB(IReadOnlyList<EntityID> entities, out Vector3 aabbMin, out Vector3 aabbMax,
            bool includeTestFit = true) // visible instances as group
        {
            WaitUnBusyMainThread();
            aabbMin = default;
            aabbMax = default;

            // The current selection bits are saved before the temporary marks are set. Every exit
            // path, including the early return below, restores them, so the user's selection is
            // left unchanged.
            SaveIsSelectedStates();

            var count = entities.Count;
            for (int i = 0; i < count; i++)
            {
                var entityId = entities[i];

                if (entityId.IsEmpty)
                {
                    THIS.GetAaBbObjects(out aabbMin, out aabbMax);
                    RestoreIsSelectedStates();
                    return true;
                }

                var factory = TryGetFactory(entityId);
                if (factory != null)
                {
                    if (factory is EntitiesFactoryCad entityFactoryCad)
                    {
                        // For a CAD factory, the selection bits live on the connection of its cad.
                        entityFactoryCad.cad.dbc.IsSelectedStates.Set(entityId.IdInFactory, true);
                    }
                    else if (factory is DBConnection dbc)
                    {
                        dbc.IsSelectedStates.Set(entityId.IdInFactory, true);
                    }
                }
            }

            var isInit = true;
            foreach (var item in items)
            {
                item.GetAABBList(ref isInit, ref aabbMin, ref aabbMax, includeTestFit);
            }

            RestoreIsSelectedStates();

            return !isInit;
        }

        /// <summary>
        /// A point-cloud clash item gets a cube of half-size PCloudSectionHalfSizeBox around its
        /// Center. For example, a half-size of 0.5 around (1,2,3) gives (0.5,1.5,2.5) to
        /// (1.5,2.5,3.5). Any other item uses the single-entity GetAABB.
        /// </summary>
        public bool GetAABB(ClashV70Item clashV70Item, out Vector3 aabbMin, out Vector3 aabbMax) // clash element
        {
            if (IsPCloud(clashV70Item.Entity))
            {
                // clashV70Item.Center is in scene coordinates
                var halfSize = new Vector3(PCloudSectionHalfSizeBox, PCloudSectionHalfSizeBox, PCloudSectionHalfSizeBox);

                aabbMin = clashV70Item.Center - halfSize;
                aabbMax = clashV70Item.Center + halfSize;

                return true;
            }

            return GetAABB(clashV70Item.Entity, out aabbMin, out aabbMax);
        }

        /// <summary>
        /// Point-cloud cubes are merged into the box directly, while other entities are only
        /// marked. The same isInit flag and box then go to GetAABBList, so both kinds end in one
        /// union. An empty entity returns the whole-scene box, as in the entity-list overload.
        /// </summary>
        public bool GetAABB(List<ClashV70Item> clashV70Items, out Vector3 aabbMin, out Vector3 aabbMax) // clash elements
        {
            WaitUnBusyMainThread();
            var isInit = true;
            aabbMin = default;
            aabbMax = default;

            SaveIsSelectedStates();

            foreach (var clashV70Item in clashV70Items)
            {
                var entity = clashV70Item.Entity;

                if (entity.IsEmpty)
                {
                    THIS.GetAaBbObjects(out aabbMin, out aabbMax);
                    RestoreIsSelectedStates();
                    return true;
                }

                if (IsPCloud(clashV70Item.Entity))
                {
                    // clashV70Item.Center is in scene coordinates
                    var halfSize = new Vector3(PCloudSectionHalfSizeBox, PCloudSectionHalfSizeBox, PCloudSectionHalfSizeBox);

                    var minPos = clashV70Item.Center - halfSize;
                    var maxPos = clashV70Item.Center + halfSize;

                    if (isInit)
                    {
                        aabbMin = minPos;
                        aabbMax = maxPos;
                        isInit = false;
                    }
                    else
                    {
                        aabbMin = Vector3.Min(aabbMin, minPos);
                        aabbMax = Vector3.Max(aabbMax, maxPos);
                    }

                    continue;
                }

                var factory = TryGetFactory(clashV70Item.Entity);
                if (factory != null)
                {
                    if (factory is EntitiesFactoryCad entityFactoryCad)
                    {
                        entityFactoryCad.cad.dbc.IsSelectedStates.Set(entity.IdInFactory, true);
                    }
                    else if (factory is DBConnection dbc)
                    {
                        dbc.IsSelectedStates.Set(entity.IdInFactory, true);
                    }
                }
            }

            foreach (var item in items)
            {
                item.GetAABBList(ref isInit, ref aabbMin, ref aabbMax);
            }

            RestoreIsSelectedStates();

            return !isInit;
        }

        /// <summary>
        /// Builds the entity's full EntityID from the connection's factory id and lets
        /// SelectionResolver map it to the entity that the selection type should report.
        /// </summary>
        EntityID resolveParentEntityId(int entityId, DBConnection dbc, SelectionResolver.SelectionResolutionType selectionType)
        {
            var originEntityId = new EntityID(dbc.EntitiesFactoryId, entityId);
            return SelectionResolver.ResolveParentOfSelectedEntity(selectionType, originEntityId, dbc);
        }

        /// <summary>
        /// For a regular render object, the object index is checked against objectToEntityMap
        /// before the lookup. For a point-cloud object, the part's own entity is returned.
        /// Everything else yields EntityID.Empty.
        /// </summary>
        public EntityID EntityIDbyObj(Obj obj, SelectionResolver.SelectionResolutionType selectionType)
        {
            if (obj is ObjRender objRender)
            {
                THIS.GetObjAccess(objRender.ObjId,
                    out var objRegularAccess, out var objectPointCloudAccess);

                if (objRegularAccess.IsValid)
                {
                    var dbc = objRegularAccess.instanceCadPart.dbc;
                    if (dbc is not null && objRegularAccess.indxObj < dbc.objectToEntityMap.Length)
                    {
                        var entityId = dbc.objectToEntityMap[objRegularAccess.indxObj];
                        return resolveParentEntityId(entityId, dbc, selectionType);
                    }

                }
                else if (objectPointCloudAccess.IsValid)
                {
                    return objectPointCloudAccess.instanceCadPart.entityID;
                }
            }

            return EntityID.Empty;
        }

        /// <summary>
        /// Collects every object in the same part that maps to the same entity, including obj
        /// itself, by a linear scan of the map. Objects that are not render objects, or cannot be
        /// resolved, come back alone in a one-item list.
        /// </summary>
        public List<Obj> GetAllObjsOfSameEntity(Obj obj)
        {
            if (obj is not ObjRender objRender)
                return new List<Obj>() { obj };

            THIS.GetObjAccess(objRender.ObjId,
                out var objRegularAccess, out var objectPointCloudAccess);

            if (objRegularAccess.IsValid)
            {
                var dbc = objRegularAccess.instanceCadPart.dbc;
                if (dbc is not null && objRegularAccess.indxObj < dbc.objectToEntityMap.Length)
                {
                    var entityId = dbc.objectToEntityMap[objRegularAccess.indxObj];
                    var result = new List<Obj>();

                    var objCount = dbc.objectToEntityMap.Length;
                    for (var i = 0; i < objCount; i++)
                    {
                        if (dbc.objectToEntityMap[i] == entityId)
                            result.Add(new ObjRender(new ObjID(objRegularAccess.instanceCadPart.index, i)));
                    }

                    return result;
                }
            }

            return new List<Obj>() { obj };
        }

        /// <summary>
        /// Grows by one on each InsertOrReplace or Delete that finds a connection, whatever result
        /// that connection returns.
        /// </summary>
        public int UserPropValuesModifyCounter { get; private set; }
        public SceneBuilder THIS { get; private set; }

        /// <summary>
        /// Drops every reference. After this, methods that read entitiesFactories, items or THIS
        /// throw NullReferenceException.
        /// </summary>
        public void Clear()
        {
            entitiesFactories = null;
            items = null;
            mapSceneBindUniqueId2Head = null;
            emptyListEntities = null;
            THIS = null;
        }

        /// <summary>
        /// Yields one value per DBConnection factory, and the value is null when that connection's
        /// owner is not a regular CAD part.
        /// </summary>
        internal IEnumerable<InstanceCadPartRegular> GetInstancesCadPartRegular()
        {
            for (var i = 0; i < entitiesFactories.Count; i++)
            {
                if (entitiesFactories[i] is DBConnection dbc)
                {
                    yield return dbc.ownerObject as InstanceCadPartRegular;
                }
            }
        }

        /// <summary>
        /// Starts at startIndex and pairs each part with its factory index. As above, the part is
        /// null when the owner is not a regular CAD part.
        /// </summary>
        internal IEnumerable<(InstanceCadPartRegular instanceCadPartRegular, int indx)> GetInstancesCadPartRegular(int
            startIndex)
        {
            for (var i = startIndex; i < entitiesFactories.Count; i++)
            {
                if (entitiesFactories[i] is DBConnection dbc)
                {
                    yield return (dbc.ownerObject as InstanceCadPartRegular, i);
                }
            }
        }

        /// <summary>
        /// Filters the scene's instance parts down to the point-cloud ones.
        /// </summary>
        internal IEnumerable<InstanceCadPartPointCloud> GetInstancesCadPartPC()
        {
            foreach (var item in THIS.instanceCadParts)
            {
                if (item is InstanceCadPartPointCloud pointCloud)
                {
                    yield return pointCloud;
                }
            }
        }

        /// <summary>
        /// FactoryId is used directly as an index into entitiesFactories. The result is null for an
        /// empty, invalid or out-of-range id.
        /// </summary>
        public IEntitiesFactory TryGetFactory(EntityID entityID)
        {
            if (!entityID.IsEmpty
                && entityID.IsValid
                && entityID.FactoryId < entitiesFactories.Count)
            {
                return entitiesFactories[entityID.FactoryId];
            }

            return null;
        }

        /// <summary>
        /// Follows the same steps FillRoomOrAreaDataWithImpl uses to build render ids, but returns
        /// null when the entity is empty, has no connection or its part is not drawable.
        /// </summary>
        public List<ObjID> GetRenderObjects(EntityID entityId)
        {
            WaitUnBusyMainThread();
            if (!entityId.IsEmpty)
            {
                var dbc = TryGetFactory(entityId) as DBConnection;

                if (dbc != null)
                {
                    if (dbc.ownerObject is InstanceCadPartRegular instanceCadPartRegular &&
                        instanceCadPartRegular.AccessibleDraw)
                    {
                        var objIndices = dbc.GetAllObjectsEntityId(entityId);
                        var count = objIndices.Count;
                        var renderObjIds = new List<ObjID>(count);
                        for (int i = 0; i < count; i++)
                        {
                            renderObjIds.Add(new ObjID(instanceCadPartRegular.index, objIndices[i]));
                        }

                        return renderObjIds;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the connection either directly or through a CAD factory's cad, and writes the
        /// value for the single IdInFactory. An id that reaches no connection returns
        /// Error_WrongArguments without touching the counter.
        /// </summary>
        public ResultInfo InsertOrReplace(EntityID entity, UserAttrib userAttrib, Value value)
        {
            DBConnection dbc = null;
            var factory = TryGetFactory(entity);
            if (factory != null)
            {
                if (factory is EntitiesFactoryCad entitiesFactoryCad)
                {
                    dbc = entitiesFactoryCad.cad.dbc;
                }
                else if (factory is DBConnection dbc2)
                {
                    dbc = dbc2;
                }
            }

            if (dbc != null)
            {
                UserPropValuesModifyCounter++;
                return dbc.InsertOrReplace(new List<int>() { entity.IdInFactory },
                    userAttrib, value);
            }

            return new ResultInfo(Result.Error_WrongArguments);
        }

        /// <summary>
        /// Resolves the connection the same way as InsertOrReplace and removes the attribute from
        /// the single IdInFactory.
        /// </summary>
        public ResultInfo Delete(EntityID entity, UserAttrib userAttrib)
        {
            DBConnection dbc = null;
            var factory = TryGetFactory(entity);
            if (factory != null)
            {
                if (factory is EntitiesFactoryCad entitiesFactoryCad)
                {
                    dbc = entitiesFactoryCad.cad.dbc;
                }
                else if (factory is DBConnection dbc2)
                {
                    dbc = dbc2;
                }
            }

            if (dbc != null)
            {
                UserPropValuesModifyCounter++;
                return dbc.Delete(new List<int>() { entity.IdInFactory }, userAttrib);
            }

            return new ResultInfo(Result.Error_WrongArguments);
        }

        /// <summary>
        /// Groups IdInFactory values by FactoryId, keeping duplicates and input order. For example,
        /// (1,5), (1,7), (2,3) gives {1: [5,7], 2: [3]}. Ids with FactoryId 0 or beyond the factory
        /// list are dropped.
        /// </summary>
        Dictionary<int, List<int>> entitiesToFactoryMap(List<EntityID> entities)
        {
            var result = new Dictionary<int, List<int>>();

            foreach (var entityID in entities)
            {
                if (entityID.FactoryId > 0 && entityID.FactoryId < entitiesFactories.Count)
                {
                    if (!result.TryGetValue(entityID.FactoryId, out var listEntityIds))
                    {
                        listEntityIds = new List<int>();
                        result[entityID.FactoryId] = listEntityIds;
                    }

                    listEntityIds.Add(entityID.IdInFactory);
                }
            }

            return result;
        }
    }
}
