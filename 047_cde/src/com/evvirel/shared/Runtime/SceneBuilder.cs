/*
 * Builds and queries the node tree of one CAD model inside SceneBuilder and defines the part types
 * the scene loads. NodesLoader.Load reads the Hierarhy table into a nested-set array of NodeModel,
 * where each node spans ids id..right_id. It attaches a CadPart instance to nodes whose scene data
 * resolves to cached storage, then derives which nodes stay visible. CadHeadsData caches per-node
 * attribute columns, which Fill reads in bulk. AABBSelected bounds the BVH leaves whose entity
 * state matches a flag. ViewerBind3D forwards transform and id lookups to treeModelSceneImpl, and
 * CadPart holds storage paths and a use counter that unloads at zero.
 */
using ralveto;
using ralveto.ProjectExtensions.Fragments;
using ArrayStates = ralveto.Project.Props5.ArrayStates;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Xml.Serialization;
    using amazon.lib;
    using SQLite;
    using UnityEngine;
    using ralveto.db;
    using static ralveto.Project;
    using static ralveto.Project.Props5;
    using vim;

    public sealed partial class SceneBuilder
    {
        private partial class EntitiesFactoryCad : IEntitiesFactory
        {
            /// <summary>
            /// Clears hidden flags at two levels: first in the CAD's own database, then in each
            /// node's instance part. Nodes can be null and are skipped, as are nodes without an
            /// instance part.
            /// </summary>
            public void EntitiesShowAll()
            {
                cad.dbc.EntitiesUnhideAll();
                foreach (var node in nodes)
                {
                    if (node is not null && node.instanceCadPart is not null)
                    {
                        // In batch mode only the hide-state push is skipped. The transparency
                        // reset below still runs for every part.
                        if (isBatchMode is false) THIS.updatePartHide(node.instanceCadPart, false);
                        THIS.updatePartResetTransparency(node.instanceCadPart);
                        if (node.instanceCadPart.AccessibleProps)
                        {
                            // A part with accessible props has its own database of entities. Those
                            // entities are unhidden before updateObjectsHide, so the objects
                            // update sees the cleared state.
                            node.instanceCadPart.dbc.EntitiesUnhideAll();
                            if (isBatchMode is false) THIS.updateObjectsHide(node.instanceCadPart);
                            THIS.updateObjectsResetTransparency(node.instanceCadPart);
                        }
                    }
                }
            }

            /// <summary>
            /// Per-node header values are held in arrays sized to efc.nodes.Length and indexed by
            /// EntityID.IdInFactory. They are empty until Fill is called. Every getter goes through
            /// isValid first, and a foreign or out-of-range entity yields an empty string, default
            /// or 0 instead of an array access.
            /// </summary>
            class CadHeadsData: ICadHeadsData
            {
                public EntitiesFactoryCad efc { get; private set; }

                /// <summary>
                /// Keyed by a node's GetEvvirelId value. It is filled in Fill only when the
                /// user-props attribute exists, and GetEvvirelName checks it before evvirelNames.
                /// </summary>
                Dictionary<long, string> aliasEvvirelNames;
                string[] evvirelNames;
                long[] lastExpotreds;
                string[] lastExpotredsBy;
                string[] exportVersions;
                private ralveto.Project.Props5.DBConnection dbc { get => efc.cad.dbc; }
                
                /// <summary>
                /// An entity is accepted only if it comes from this CAD's factory and its index is
                /// below the node count.
                /// </summary>
                bool isValid(EntityID entity) => entity.FactoryId == dbc.EntitiesFactoryId && entity.IdInFactory < efc.nodes.Length;
                /// <summary>
                /// Entity 1 of the factory is the tree root. Fill reads the unit transform from it.
                /// </summary>
                public EntityID CadEntityId { get => new(dbc.EntitiesFactoryId, 1); }
                vim.UnitTransform _unitTransform;
                public vim.UnitTransform unitTransform => _unitTransform;

                /// <summary>
                /// An alias overrides the stored name. If the node's id maps to "Pump A" in
                /// aliasEvvirelNames, that string is returned; otherwise the name from the
                /// EvvirelName column is returned.
                /// </summary>
                public string GetEvvirelName(EntityID entity)
                {
                    if (isValid(entity))
                    {
                        if (aliasEvvirelNames.TryGetValue(efc.nodes[entity.IdInFactory].GetEvvirelId(efc), out var str)) return str;
                        return evvirelNames[entity.IdInFactory];
                    }
                    return String.Empty;
                }
                /// <summary>
                /// Unlike GetEvvirelName, this never consults the alias dictionary.
                /// </summary>
                public string OriginEvvirelName(EntityID entity)
                {
                    if (isValid(entity))
                    {
                        return evvirelNames[entity.IdInFactory];
                    }
                    return String.Empty;
                }
                /// <summary>
                /// The stored long is taken as tick count in UTC. An invalid entity gives
                /// default(DateTime).
                /// </summary>
                public DateTime LastExported(EntityID entity)
                {
                    if (isValid(entity))
                    {
                        return new DateTime(lastExpotreds[entity.IdInFactory], DateTimeKind.Utc);
                    }
                    return default;
                }
                public string LastExportedBy(EntityID entity)
                {
                    if (isValid(entity))
                    {
                        // An unset column entry is null in the array, so it is mapped to an empty
                        // string.
                        return lastExpotredsBy[entity.IdInFactory] ?? String.Empty;
                    }
                    return String.Empty;
                }
                public long HeadFilesSize(EntityID entity)
                {
                    if (isValid(entity))
                    {
                        // The size comes from the factory itself, not from an array filled here.
                        return efc.HeadFilesSize(entity);
                    }
                    return 0;
                }
                public string ExportVersion(EntityID entity)
                {
                    if (isValid(entity))
                    {
                        return exportVersions[entity.IdInFactory] ?? String.Empty;
                    }
                    return String.Empty;
                }
                /// <summary>
                /// This may trigger NodeModel's lazy database lookup. It returns 0 for an entity
                /// outside this factory.
                /// </summary>
                public long EvvirelID(EntityID entity)
                {
                    if (isValid(entity))
                    {
                        return efc.nodes[entity.IdInFactory].GetEvvirelId(efc);
                    }
                    return 0;
                }

                /// <summary>
                /// Reads every cached column in one pass per attribute. The arrays were sized in
                /// the constructor, so the node count must not change between construction and this
                /// call.
                /// </summary>
                public void Fill()
                {
                    ralveto.Project.Cad.TryReadUnitTransform(dbc, CadEntityId, out _unitTransform);
                    // lastday is the user-props attribute found by the hash of EvvirelNameAttrib.
                    // When it is absent, aliasEvvirelNames stays empty and names fall back to the
                    // CAD column.
                    var lastday = efc.THIS.project.UserProps.GetAttribByHash(EntityAttributes.EvvirelNameAttrib);
                    if (lastday is not null) dbc.GetAllRows(lastday, 0, aliasEvvirelNames);
                    var flags = ralveto.db.AttribBase.FlagsEnum.None;
                    dbc.GetAllRows(EntityAttributes.EvvirelNameAttrib, flags, evvirelNames);
                    dbc.GetAllRows(EntityAttributes.EvvirelExportTimeStampAttrib, flags, lastExpotreds);
                    dbc.GetAllRows(EntityAttributes.EvvirelExportAuthorAttrib, flags, lastExpotredsBy);
                    dbc.GetAllRows(EntityAttributes.EvvirelExportVersionAttrib, flags, exportVersions);
                }
                /// <summary>
                /// The array lengths are fixed here from efc.nodes, so the node array must already
                /// be allocated.
                /// </summary>
                public CadHeadsData(EntitiesFactoryCad entitiesFactoryCad)
                {
                    this.efc = entitiesFactoryCad;
                    this.aliasEvvirelNames = new Dictionary<long, string>();
                    var sz = efc.nodes.Length;
                    this.evvirelNames = new string[sz];
                    this.lastExpotreds = new long[sz];
                    this.lastExpotredsBy = new string[sz];
                    this.exportVersions = new string[sz];
                }
            }


            /// <summary>
            /// Nested-set tree node: descendants occupy ids id+1..right_id, and parent_id names the
            /// direct parent. For example, id 3 with right_id 7 owns nodes 4 through 7.
            /// </summary>
            internal class NodeModel
            {
                public bool HeadLoaded = false;
                public EntitiesFactoryCad cadModel;
                public int id;
                public int right_id;
                public int parent_id;
                /// <summary> The nodes of this node's subtree, itself included (ids id..right_id). </summary>
                public int count => right_id - id + 1;

                public InstanceCadPart instanceCadPart;
                public List<EntityID> roots = new();
                public int IsSelectedStatesRevizion = -1;
                public int EntitiesFactoryId;

                /// <summary>
                /// Null means not yet known. NodesLoader presets it from a bulk read; otherwise
                /// GetEvvirelId fetches it on first use.
                /// </summary>
                internal long? evvirelId = null;

                /// <summary>
                /// Double-checked locking on the CAD's dbc object. The unlocked test avoids the
                /// lock once the value is set, and the second test inside the lock makes concurrent
                /// first callers run the query only once.
                /// </summary>
                public long GetEvvirelId(EntitiesFactoryCad THIS)
                {
                    if (!evvirelId.HasValue)
                    {
                        lock (THIS.cad.dbc)
                        {
                            if (!evvirelId.HasValue)
                            {
                                evvirelId = THIS.cad.dbc.GetEvvirelIdByEntityId(new(THIS.cad.dbc.EntitiesFactoryId, id));
                            }
                        }
                    }
                    // Both branches above leave evvirelId set, so reading Value here does not
                    // throw.
                    return evvirelId.Value;
                }

                public long uniqueId = 0;
                public int ifcEnumAttrib;
                public int ifcEnumFormat;



                /// <summary>
                /// Used only while no instance part is attached. Once instanceCadPart is set,
                /// Invisible reads and writes the part's flag, and this field is no longer
                /// consulted.
                /// </summary>
                private bool invisible = false;
                public bool Visible { get => !Invisible; }
                /// <summary>
                /// A node without an instance part counts as having no geometry.
                /// </summary>
                public bool HasGeometry { get => instanceCadPart?.HasGeometry ?? false; }
                public bool Invisible
                {
                    get => instanceCadPart?.Invisible ?? invisible;
                    set
                    {
                        if (instanceCadPart is not null) instanceCadPart.Invisible = value;
                        else invisible = value;
                    }
                }
            }

            /// <summary>
            /// Computes a bounding box over the BVH leaves whose entity bit in states equals isSet,
            /// then transforms it by instMatrix. Where every leaf under an inner node matches, that
            /// node's single box is merged instead of each leaf's box.
            /// </summary>
            private struct AABBSelected
            {
                UnityEngine.Matrix4x4 instMatrix;
                QuantizedBvh bvh;
                int[] objectToEntityMap;
                ArrayStates states;
                bool isSet;

                QuantizedBvh.AabbV aabbMin;
                QuantizedBvh.AabbV aabbMax;

                public AABBSelected(UnityEngine.Matrix4x4 instMatrix, QuantizedBvh bvh, int[] objectToEntityMap, ArrayStates states, bool isSet)
                {
                    this.instMatrix = instMatrix;
                    this.bvh = bvh;
                    this.objectToEntityMap = objectToEntityMap;
                    this.states = states;
                    this.isSet = isSet;
                    aabbMin = new();
                    aabbMax = new();
                    first = true;
                    processed_count = 0;
                }
                /// <summary>
                /// Starts at root index 0. If the whole tree matches, the root box alone is added.
                /// If nothing matched, first is still true, and the method returns false with zero
                /// vectors. processed counts merged boxes, not leaves.
                /// </summary>
                public bool Compute(out int processed, out UnityEngine.Vector3 vMin, out UnityEngine.Vector3 vMax)
                {
                    int root = 0;
                    if (Include(root)) add(root);
                    if (first)
                    {
                        processed = 0;
                        vMin = UnityEngine.Vector3.zero;
                        vMax = UnityEngine.Vector3.zero;
                        return false;
                    }
                    processed = processed_count;
                    // Boxes are kept quantized while merging and converted back only once, for the
                    // final min and max.
                    var aMin = bvh.unQuantize(ref aabbMin);
                    var aMax = bvh.unQuantize(ref aabbMax);
                    var transfom_res = TransformMinMax(aMin, aMax, instMatrix);
                    vMin = transfom_res.min;
                    vMax = transfom_res.max;
                    return true;
                }

                bool first;
                int processed_count;
                /// <summary>
                /// The first box replaces the running bounds. Later boxes widen them
                /// component-wise.
                /// </summary>
                private void add(int indx)
                {
                    var node = bvh.m_quantizedContiguousNodes[indx];
                    if (first)
                    {
                        first = false;
                        aabbMin = node.aabbMin;
                        aabbMax = node.aabbMax;
                    }
                    else
                    {
                        aabbMin = QuantizedBvh.AabbV.Min(aabbMin, node.aabbMin);
                        aabbMax = QuantizedBvh.AabbV.Max(aabbMax, node.aabbMax);
                    }
                    processed_count += 1;
                }
                /// <summary>
                /// Returns true only when every leaf below indx matches. A fully matching subtree
                /// is not added here but passed up, so the highest fully matching ancestor
                /// contributes one box. Partial matches add their matching child and return false,
                /// so no ancestor adds it again.
                /// </summary>
                private bool Include(int indx)
                {
                    var node = bvh.m_quantizedContiguousNodes[indx];
                    if (node.isLeafNode())
                    {
                        // The map key packs the part id above bit 16 and the triangle index below.
                        // Part 2, triangle 5 gives (2<<16)|5 = 131077, whose entry is the entity
                        // index tested in states.
                        int id = (node.getPartId() << 16) | node.getTriangleIndex();
                        bool state = states.IsSet(objectToEntityMap[id]);
                        return state == isSet;
                    }
                    else
                    {
                        // In the contiguous layout the left child directly follows its parent. The
                        // right child is next only when the left child is a leaf; otherwise it
                        // lies after the left subtree, so a left child at 4 with escape index 3
                        // puts the right child at 7.
                        int indxL = indx + 1;
                        var nodeL = bvh.m_quantizedContiguousNodes[indxL];
                        int indxR = indxL + 1;
                        if (!nodeL.isLeafNode()) indxR = indxL + nodeL.getEscapeIndex();

                        // Both sides are evaluated before the decision, so matching boxes inside a
                        // partly matching side are already added by the recursion.
                        bool resultL = Include(indxL);
                        bool resultR = Include(indxR);
                        if (resultL && resultR)
                        {
                            return true;
                        }
                        else if (resultL)
                        {
                            add(indxL);
                            return false;
                        }
                        else if (resultR)
                        {
                            add(indxR);
                            return false;
                        }
                        return false;
                    }
                }
            }

            /// <summary>
            /// Lazy iterator that yields nothing for an invisible node. Otherwise it yields first
            /// the roots of the node's own part database when props are accessible, then the
            /// visible direct children of the node in the CAD tree.
            /// </summary>
            IEnumerable<EntityID> EnumerateVisibleChildren(EntityID entity)
            {
                var node = nodes[entity.IdInFactory];
                if (node.Invisible) yield break;
                if (node is not null && node.instanceCadPart is not null && node.instanceCadPart.AccessibleProps)
                {
                    foreach (var entityRoot in node.roots)
                    {
                        yield return entityRoot;
                    }
                }
                // Scans the node's nested-set range and keeps only ids whose parent_id is this
                // node. For a node with id 3 and right_id 7, grandchildren in 4..7 are skipped.
                for (int i = node.id + 1; i <= node.right_id; i++)
                {
                    if (nodes[i].parent_id == node.id && nodes[i].Visible)
                    {
                        yield return new EntityID(EntitiesFactoryId, i);
                    }
                }
            }

            /// <summary>
            /// The caller fills all four fields before calling Load. Load writes into
            /// factory.nodes, cad's part lists, THIS.instanceCadParts and
            /// treeModel.entitiesFactories.
            /// </summary>
            sealed class NodesLoader
            {
                public EntitiesFactoryCad factory;
                public Cad cad;
                public SceneBuilder THIS;
                public TreeModelScene treeModel;

                /// <summary>
                /// Builds one NodeModel per Hierarhy row and attaches instance parts to nodes with
                /// scene data. It rejects trees with holes, then builds transforms and computes the
                /// visible set. It returns a scene-corrupted result if any id from 1 upward has no
                /// row.
                /// </summary>
                internal ResultInfo Load(SQLiteConnection sqlc)
                {
                    var ProxySceneUid = factory.GetSceneUidQueryProxy(sqlc);
                    var ProxySceneData = factory.GetSceneDataQueryProxy(sqlc);

                    // The host app id lives on the root entity 1. It is stored only when the
                    // attribute exists.
                    var cad_evvirel_host_id = cad.dbc.GetValue(new(cad.dbc.EntitiesFactoryId, 1), EntityAttributes.EvvirelHostAppIdAttrib);
                    if (cad_evvirel_host_id is not null)
                        factory.cad_HostAppId = cad_evvirel_host_id.Long;

                    // A bulk read of all evvirel ids, indexed by node id, so each NodeModel starts
                    // with evvirelId set and never needs its per-node query.
                    long[] evvirelIds = new long[factory.nodes.Length];
                    cad.dbc.GetAllRows(EntityAttributes.EvvirelIdAttrib, flags: 0, evvirelIds);

                    foreach (ralveto.db.Hierarhy hierarh in sqlc.Table<ralveto.db.Hierarhy>())
                    {
                        var node = new NodeModel()
                        {
                            cadModel = factory,
                            id = hierarh.id,
                            right_id = hierarh.right,
                            parent_id = hierarh.parent,
                            evvirelId = evvirelIds[hierarh.id]
                        };
                        // Nodes are stored at their own id. Slot 0 is never checked, since the
                        // hole check below starts at 1.
                        factory.nodes[hierarh.id] = node;
                        
                        // Only non-root rows can carry a part. The root row, with parent 0,
                        // instead updates the CAD's user and CAD matrix.
                        if (hierarh.parent != 0)
                        {
                            // A part is considered only when the node has a non-empty scene uid
                            // and non-null scene data.
                            var dataName = ProxySceneUid.With(hierarh.id).FirstOrDefault();
                            if (dataName is not null && string.IsNullOrEmpty(dataName.value) == false)
                            {
                                var data = ProxySceneData.With(hierarh.id).FirstOrDefault();
                                if (data?.value is not null)
                                {
                                    string name = dataName.value;
                                    CadPart cad_part = null;

                                    // The scene uid is the cache key. A missing entry or one
                                    // without storage leaves cad_part null, which falls to the
                                    // default branch below.
                                    THIS.cadPartsCache.TryGetValue(name, out var cadPartRef);
                                    var storage = cadPartRef?.storage;
                                    if (storage is not null)
                                    {
                                        var prjcad = cadPartRef.cadPart;
                                        // Point cloud data wins when its content hash is non-zero.
                                        // Otherwise a regular part is made only when both objs and
                                        // trees are non-empty.
                                        if (storage.scene3Def.point_cloud_js is not null && storage.scene3Def.point_cloud_js.content_hash != 0)
                                        {
                                            cad_part = new CadPartPointCloud(cad, prjcad, storage);
                                            cad.cadParts.Add(cad_part);
                                        }
                                        else if (storage.scene3Def.objs?.Count > 0)
                                        {
                                            if (storage.scene3Def.trees?.Count > 0)
                                            {
                                                cad_part = new CadPartRegular(cad, prjcad, storage);
                                                cad.cadParts.Add(cad_part);
                                            }
                                        }
                                    }

                                    InstanceCadPart instanceCadPart = null;
                                    
                                    // Each instance index is THIS.instanceCadParts.Count taken
                                    // before the Add below, so it equals the instance's position
                                    // in that list.
                                    switch (cad_part)
                                    {
                                        case
                                            CadPartRegular castRegular:
                                            instanceCadPart = new InstanceCadPartRegular(castRegular, THIS.instanceCadParts.Count);
                                            break;
                                        case
                                            CadPartPointCloud castPointCloud:
                                            instanceCadPart = new InstanceCadPartPointCloud(castPointCloud, THIS.instanceCadParts.Count);
                                            break;
                                        // With no part, only a leaf node (id == right_id) gets a
                                        // placeholder instance, marked invisible. A group node
                                        // without a part gets none.
                                        default:
                                            {
                                                if (node.id == node.right_id)
                                                {
                                                    // кейс #VIEW-123, показывать только вершину дерева неотображаемую как группу
                                                    instanceCadPart = new InstanceCadPart() { Invisible = true, index = THIS.instanceCadParts.Count };
                                                }
                                            }
                                            break;
                                    }

                                    // Registers the instance in both lists and links it to the
                                    // node both ways. It then reserves a null slot in
                                    // treeModel.entitiesFactories, whose index becomes the node's
                                    // EntitiesFactoryId.
                                    if (instanceCadPart is not null)
                                    {
                                        cad.instanceCadParts.Add(instanceCadPart);
                                        THIS.instanceCadParts.Add(instanceCadPart);
                                        instanceCadPart.entityID = new(factory.EntitiesFactoryId, node.id);
                                        node.instanceCadPart = instanceCadPart;

                                        node.EntitiesFactoryId = treeModel.entitiesFactories.Count;
                                        treeModel.entitiesFactories.Add(null);
                                    }
                                }
                            }
                        }
                        else
                        {
                            cad.UpdateUserAndCadMatrix(new(factory.EntitiesFactoryId, 1));
                        }
                    }

                    // проверка на пустые узлы
                    for (int i = 1; i < factory.nodes.Length; i++)
                        if (factory.nodes[i] is null)
                        {
                            // Any null slot means no Hierarhy row had that id. Loading stops here,
                            // before transforms or visibility are touched.
                            Log.Write($"Cad {cad.Name} contains empty nodes - ignored");
                            return new(Result._ERROR_SCENE_CORRUPTED);
                        }


                    bool isReverseAxisX = false;
                    // Fills model_matrix_d and north_rotation from the link's coordinate system.
                    cad.model_matrix_d = CoordinateSystem.BuildTransform(cad.prj_cad.link.coordinate_system, out cad.north_rotation, out isReverseAxisX);

                    // Runs only after every node exists and the hole check has passed.
                    factory.UpdateNodesTransfrom(sqlc, ProxySceneData);

                    // инициализация массива видимый меша
                    bool invisible = false;
                    // The whole visibility pass below is skipped when no node is invisible, and
                    // IsVisibleStates is then left unchanged.
                    for (int i = 1; i < factory.nodes.Length; i++)
                    {
                        if (factory.nodes[i].Invisible)
                        {
                            invisible = true;
                            break;
                        }
                    }

                    // Поиск максимального по высоте видимого узла. Узлы кеширутся рекурсивно
                    if (invisible)
                    {
                        ArrayStates isVisibleState;

                        // Pushes invisibility down: an invisible node marks its whole range up to
                        // right_id invisible and jumps past it. Node 5 invisible with right_id 9
                        // sets 6..9 and continues at 10.
                        int indx = 1;
                        while (indx < factory.nodes.Length)
                        {
                            var node = factory.nodes[indx];
                            if (node.Invisible)
                            {
                                indx += 1;
                                for (; indx <= node.right_id && indx < factory.nodes.Length; indx++)
                                {
                                    factory.nodes[indx].Invisible = true;
                                }
                            }
                            else
                            {
                                indx += 1;
                            }
                        }

                        // One bit per node id, set where the node is invisible. The size comes
                        // from the selection states count.
                        isVisibleState = new(cad.dbc.IsSelectedStates.Count);
                        for (int i = 1; i < factory.nodes.Length; i++)
                            if (factory.nodes[i].Invisible)
                                isVisibleState.Set(i, true);

                        // Walks invisible ids from the highest down. An invisible first child
                        // (idVisible - parent == 1) whose parent also lacks geometry makes the
                        // parent invisible when the parent's whole descendant range is invisible.
                        // The walk then continues from the parent so the collapse can climb
                        // further.
                        int idVisible = isVisibleState.PreviousSetBit(isVisibleState.Count);
                        while (idVisible > 0)
                        {
                            int parent = cad.dbc.ParentId(idVisible);
                            if (parent > 0 && idVisible - parent == 1 && !factory.nodes[idVisible].HasGeometry && !factory.nodes[parent].HasGeometry)
                            {
                                int right = cad.dbc.RightId(parent);
                                // Example: parent 4 with right 6, and nodes 5 and 6 already
                                // invisible, so 4 is set and then its own parent is checked.
                                if (isVisibleState.AllAreSet(parent + 1, right + 1))
                                {
                                    isVisibleState.Set(parent, true);
                                    idVisible = parent;
                                    continue;
                                }
                            }
                            idVisible = isVisibleState.PreviousSetBit(idVisible - 1);
                        }
                        // After inversion the bits mean visible. Bit 0 is cleared because no node
                        // has id 0, and the root bit 1 is forced on so the root always stays
                        // visible.
                        isVisibleState.Invert();
                        isVisibleState.Set(0, false);
                        isVisibleState.Set(1, true);
                        // Every node's flag is rewritten from the final bits, so parents set
                        // during the collapse become invisible nodes too.
                        for (int i = 1; i < factory.nodes.Length; i++)
                        {
                            factory.nodes[i].Invisible = !isVisibleState.IsSet(i);
                        }
                        cad.dbc.IsVisibleStates = isVisibleState;
                    }

                    return ResultInfo.Ok;
                }
            }

            /// <summary>
            /// Yields part roots that are selected or have a selected descendant in the part's
            /// database. It then yields the CAD-level children reported by the CAD database for the
            /// same test.
            /// </summary>
            IEnumerable<EntityID> EnumerateSelectedChildren(EntityID entity)
            {
                var node = nodes[entity.IdInFactory];
                if (node is not null && node.instanceCadPart is not null && node.instanceCadPart.AccessibleProps)
                {
                    foreach (var entityRoot in node.roots)
                    {
                        if (node.instanceCadPart.dbc.EntityGetIsSelected(entityRoot) || node.instanceCadPart.dbc.EntityIsAnyChildsSelected(entityRoot))
                            yield return entityRoot;
                    }
                }
                foreach (var child in cad.dbc.EntityChildrenIsSelectedOrIsAnyChildsSelected(entity))
                {
                    yield return child;
                }
            }
        }
        /// <summary>
        /// Adapter that forwards every lookup to treeModelSceneImpl. Overloads taking a
        /// PermanentInstanceCadPartId first resolve it to an EntityID; when that fails they return
        /// false with an identity transform.
        /// </summary>
        private class ViewerBind3D : Bind3D
        {
            readonly SceneBuilder THIS;
            public override bool Find(PermanentInstanceCadPartId permanentId, out EntityID entityId) => THIS.treeModelSceneImpl.Find(permanentId, out entityId);
            public override bool Find(EntityID entityId, out PermanentInstanceCadPartId permanentId) => THIS.treeModelSceneImpl.Find(entityId, out permanentId);
            public override long GetCadHostAppId(EntityID entityId) => THIS.treeModelSceneImpl.GetCadHostAppId(entityId);
            public override bool GetTransform(EntityID instanceCadPartEntityId, out vim.Transform_d transformWorldToViewer, bool virt) => THIS.treeModelSceneImpl.GetInstanceCadPartTransform(instanceCadPartEntityId, out transformWorldToViewer, virt);
            public override bool GetTransform(PermanentInstanceCadPartId permanentId, out Transform_d transformLocalToWorld, bool virt)
            {
                if (Find(permanentId, out var entityId))
                {
                    return THIS.treeModelSceneImpl.GetInstanceCadPartTransform(entityId, out transformLocalToWorld, virt);
                }
                transformLocalToWorld = Transform_d.CreateIdentity();
                return false;
            }
            public override bool GetUserTransform(PermanentInstanceCadPartId permanentId, out Transform_d transformLocalToWorld, bool virt)
            {
                if (Find(permanentId, out var entityId))
                {
                    return THIS.treeModelSceneImpl.GetInstanceCadPartUserTransform(entityId, out transformLocalToWorld, virt);
                }
                transformLocalToWorld = Transform_d.CreateIdentity();
                return false;
            }

            /// <summary>
            /// projectOffset is stored in the inherited member.
            /// </summary>
            public ViewerBind3D(SceneBuilder THIS, vim.Transform_d projectOffset)
            {
                this.THIS = THIS;
                this.projectOffset = projectOffset;
            }
        }


        /// <summary>
        /// Base for loaded CAD parts. It keeps the storage and its scene definition, resolves blob
        /// file paths, and counts users. When the count reaches zero, the virtual UnLoad runs; in
        /// this class UnLoad and the other hooks are empty.
        /// </summary>
        public class CadPart
        {
            public Cad cad;
            public ralveto.Project.CadPart prj_cad_part;
            public FolderStorage3 storage;
            public Scene3Def sceneDef;
            public MemUsage memUsage;

            public bool Loaded { get; protected set; }

            public bool ErrorLoad { get; protected set; }

            public bool AccessibleDraw { get => Loaded; }

            public int useCounter { get; private set; }

            public TextureMem[] textures;
            public MaterialMem[] materials;
            public Fragment[] fragments;

            private string[] entryFullFileName;

            /// <summary>
            /// Returns null when there is no scene definition or blob list, or the index is outside
            /// the blob list.
            /// </summary>
            public string getBlobPath(int index)
            {
                return (sceneDef is not null && index >= 0 && sceneDef.blobs is not null && index < sceneDef.blobs.Count) ? sceneDef.blobs[index].path : null;
            }

            /// <summary>
            /// Resolves a blob's full path once per index and caches it. Out-of-range indices give
            /// null. A null result is not kept, so that index is resolved again on the next call.
            /// </summary>
            public string getEntryFullFileName(int index)
            {
                if (index < 0 || index >= entryFullFileName.Length)
                    return null;
                if (entryFullFileName[index] == null)
                    entryFullFileName[index] = storage.EntryFullFileName(getBlobPath(index));
                return entryFullFileName[index];
            }

            /// <summary>
            /// Maps a flat item index across storages laid end to end. With item counts 10 and 5,
            /// index 12 skips the first storage (12-10=2) and returns the second with indx 2.
            /// Indices past the total give false and -1.
            /// </summary>
            public bool getStorage(List<Storage3Def> storages, int item_indx, out Storage3Def storage, out int indx)
            {
                if (storages is not null)
                {
                    // get the storage item_indx refers to
                    foreach (Storage3Def store in storages)
                    {
                        if (item_indx < store.items_count)
                        {
                            storage = store;
                            indx = item_indx;
                            return true;
                        }
                        else
                            item_indx = item_indx - store.items_count;
                    }
                }

                storage = default;
                indx = -1;
                return false;
            }

            /// <summary>
            /// The sum of items_count over all storages, or 0 for a null list.
            /// </summary>
            public int getStorageItemsCount(List<Storage3Def> storages)
            {
                if (storages is not null)
                {
                    int items = 0;
                    foreach (Storage3Def store in storages)
                        items = items + store.items_count;
                    return items;
                }

                return 0;
            }

            /// <summary>
            /// Dereferences storage.scene3Def.blobs, so none of them may be null. It is called from
            /// the base constructor, so an override runs before the derived constructor's body.
            /// </summary>
            virtual protected void setStorage(FolderStorage3 storage)
            {
                this.storage = storage;
                sceneDef = storage.scene3Def;
                entryFullFileName = new string[sceneDef.blobs.Count];
            }

            /// <summary>
            /// Byte counts per resource kind. all is simply their sum.
            /// </summary>
            public struct MemUsage
            {
                public long textures;
                public long materials;
                public long fragments;
                public long tree;

                public long all { get => textures + materials + fragments + tree; }
            }

            virtual public void Load(bool mirrored)
            {
            }
            virtual public void CleanLeaksMaterialsAndTextures()
            {
            }
            virtual protected void UnLoad()
            {
            }
            /// <summary>
            /// Drops references only. useCounter and Loaded keep their values, and the path cache
            /// keeps its entries.
            /// </summary>
            virtual public void Clear()
            {
                cad = null;
                prj_cad_part = null;
                storage = null;
                sceneDef = null;
                textures = null;
                materials = null;
                fragments = null;
            }

            /// <summary>
            /// Each Use is meant to be balanced by one UnUse.
            /// </summary>
            public void Use()
            {
                ++useCounter;
            }
            /// <summary>
            /// The counter never drops below zero, and UnLoad runs whenever the count ends at zero.
            /// Use twice and UnUse twice unloads on the second UnUse; an extra UnUse at zero calls
            /// UnLoad again.
            /// </summary>
            public void UnUse()
            {
                if (useCounter > 0) --useCounter;
                if (useCounter == 0) UnLoad();
            }

            virtual protected void fillMemUsage()
            {
            }

            /// <summary>
            /// setStorage must run before fillMemUsage, since an override of fillMemUsage can only
            /// see sceneDef once it is set. Both are virtual and run before any derived constructor
            /// body.
            /// </summary>
            public CadPart(Cad cad, ralveto.Project.CadPart prj_cad_part, FolderStorage3 storage)
            {
                this.cad = cad;
                this.prj_cad_part = prj_cad_part;

                setStorage(storage);
                fillMemUsage();
            }
        }

        /// <summary>
        /// Carries only a message; the exception type itself marks the scene as corrupted.
        /// </summary>
        private class SceneCorruptedException : Exception
        {
            public SceneCorruptedException(String msg) : base(msg) { }
        }
    }
