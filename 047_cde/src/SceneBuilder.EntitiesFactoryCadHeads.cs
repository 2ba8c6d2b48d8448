/*
 * Answers per-entity questions for one CAD and the heads nested under it, and tracks their load
 * and selection state. `nodes` holds the heads and is indexed by an entity's `IdInFactory`. The
 * CAD itself sits at index 1, and a head's subtree fills the contiguous range from its `id` to its
 * `right_id`, so most queries scan that range. Transforms, permanent ids, names, export and sync
 * data, file sizes, removal, level and grid data, and bounding boxes are read from each node's
 * `instanceCadPart` or from `cad` and its `dbc`. Selection lives in the `IsSelectedHeadStates` bit
 * array, which shares its indices with `nodes`. Viewer-space results go through the owning builder
 * in `THIS`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using UnityEngine;
using System.Linq;
using vim;
using SQLite;
using amazon.lib;
using ralveto;
using static ralveto.Project;
using System.Data;
using System.Buffers;
using static ralveto.Project.Props5;
using ralveto.db;
using AttribBase = ralveto.db.AttribBase;
using Vector3 = UnityEngine.Vector3;

public sealed partial class SceneBuilder
{
    private partial class TreeModelScene : ITreeModel
    {

        /// <summary>
        /// Bundles the result list, the source visual-operation list and the owning tree model into
        /// one value. `LayoutKind.Auto` lets the runtime choose field order, so the struct's memory
        /// layout must not be relied on.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        internal struct MergeContext
        {
            public List<SceneBuilder.VisualOperation> res;
            public List<SceneBuilder.VisualOperation> vops;
            public TreeModelScene model;
        };

        /// <summary>
        /// Explicit values keep each code's number fixed if members are reordered. `None` is 0,
        /// which is also the value of an uninitialised variable of this type.
        /// </summary>
        private enum RoomDataErrorCode
        {
            None = 0,
            EmptyEntityID = 1,
            DBConnectionIsNull = 2,
            ObjectsNotFound = 3,
            InstanceCadPartRegularIsNotReachable = 4,
            ObjectRegularIsNull = 5,
            LevelNotFound = 6,
            RoomNumberError = 7
        }

        private enum SpatialType
        {
            Rooms, Areas, Spaces
        }

        /// <summary>
        /// Holds the previous and current cursor together with the equality context used to compare
        /// them.
        /// </summary>
        private struct MergeVO
        {
            public VOCursor prev;
            public VOCursor cur;
            public ralveto.Project.Props5.Search.ConditionEqualsContext equalsContext;
        }
    }

    private partial class EntitiesFactoryCad : ralveto.Project.Props5.IEntitiesFactory
    {
        /// <summary>
        /// One bit per node index marks a head as selected. Several methods below check indices
        /// against its `Count` instead of `nodes.Length`, so the two sizes must stay in step.
        /// </summary>
        private ralveto.Project.Props5.ArrayStates IsSelectedHeadStates;
        /// <summary>
        /// Index of the CAD's own head. Loops over heads start here, so slot 0 is never visited,
        /// and `IdInFactory == 1` is treated as the CAD rather than a link.
        /// </summary>
        public const int CadIdInFactory = 1;
        public Cad cad;
        public int cad_hash_uuid;
        public long cad_HostAppId;
        /// <summary>
        /// The owning builder. Every viewer-space (`virt`) conversion needs its `project.bind3D`,
        /// so those requests fail while this is null.
        /// </summary>
        private SceneBuilder THIS;
        private TreeModelScene treeModel;
        /// <summary>
        /// Node per head, indexed by `IdInFactory`. A node's descendants occupy indices `id + 1`
        /// through `right_id`.
        /// </summary>
        private NodeModel[] nodes;

        /// <summary>
        /// Succeeds only for nodes that carry an instance part. Out-of-range indices and nodes
        /// without a part yield false with the default all-zero matrix, not identity.
        /// </summary>
        public bool GetInstanceCadPartMatrix(ralveto.Project.Props5.EntityID instId, out UnityEngine.Matrix4x4 matrix)
        {
            if (instId.IdInFactory < this.nodes.Length)
            {
                var n = nodes[instId.IdInFactory];
                if (n.instanceCadPart != null)
                {
                    matrix = n.instanceCadPart.matrix;
                    return true;
                }
            }

            matrix = default;
            return false;
        }

        /// <summary>
        /// Index 1 reads the CAD's own transform, and any other in-range index reads its instance
        /// part's transform. When `virt` is true the world transform is converted to viewer space,
        /// which requires `THIS`. Every failing path returns an identity transform with false.
        /// </summary>
        public bool GetInstanceCadPartTransform(ralveto.Project.Props5.EntityID instId, out vim.Transform_d transform, bool virt)
        {
            if (instId.IdInFactory == CadIdInFactory)
            {
                if (!virt || THIS != null)
                {
                    transform = virt ? THIS.project.bind3D.ConvertWorldToViewer(cad.transform) : cad.transform;
                    return true;
                }
            }
            else
            {
                if (instId.IdInFactory < this.nodes.Length)
                {
                    var n = nodes[instId.IdInFactory];
                    if (n.instanceCadPart != null)
                    {
                        if (!virt || THIS != null)
                        {
                            transform = virt ? THIS.project.bind3D.ConvertWorldToViewer(n.instanceCadPart.transform) : n.instanceCadPart.transform;
                            return true;
                        }
                    }
                }
            }

            transform = vim.Transform_d.CreateIdentity();
            return false;
        }

        /// <summary>
        /// The entity id is not used: every caller gets the CAD's user transform. It fails, with
        /// identity, only when a viewer-space result is requested and `THIS` is null.
        /// </summary>
        public bool GetInstanceCadPartUserTransform(ralveto.Project.Props5.EntityID instId, out vim.Transform_d transform, bool virt)
        {
            if (!virt || THIS != null)
            {
                var cadUserTransform = cad.userTransform;
                transform = virt ? THIS.project.bind3D.ConvertWorldToViewer(cadUserTransform) : cadUserTransform;
                return true;
            }
            else
            {
                transform = vim.Transform_d.CreateIdentity();
                return false;
            }
        }

        /// <summary>
        /// The permanent part id keeps only the low 32 bits of the node's evvirel id, cast to int.
        /// For example, 0x1_0000_0005 becomes 5 and 0xFFFFFFFF becomes -1. The CAD's hash uuid and
        /// the node's scene-bind unique id complete the key.
        /// </summary>
        public bool Find(ralveto.Project.Props5.EntityID entityId, out PermanentInstanceCadPartId permanentId)
        {
            if (entityId.IdInFactory < this.nodes.Length)
            {
                var n = nodes[entityId.IdInFactory];
                if (n.instanceCadPart != null)
                {
                    permanentId = new PermanentInstanceCadPartId()
                    {
                        sceneBindUniqueId = n.uniqueId,
                        cad_id = cad_hash_uuid,
                        instance_cad_part_id = (int)(n.GetEvvirelId(this) & 0xffffffff),
                    };
                    return true;
                }
            }

            permanentId = default;
            return false;
        }


        /// <summary>
        /// A nonzero part id is matched by a linear scan from index 1, comparing the same truncated
        /// evvirel id, and the first match wins. Only that part id is compared in this branch. A
        /// zero part id stands for the CAD itself and matches when `cad_id` equals this CAD's hash
        /// uuid.
        /// </summary>
        public bool Find(PermanentInstanceCadPartId permanentId, out ralveto.Project.Props5.EntityID entityId)
        {
            if (permanentId.instance_cad_part_id != 0)
            {
                var count = nodes.Length;
                for (int i = CadIdInFactory; i < count; ++i)
                {
                    var item = nodes[i];
                    if (item is not null && (int)(item.GetEvvirelId(this) & 0xffffffff) == permanentId.instance_cad_part_id)
                    {
                        // The result uses the node's own `id`, not the loop index.
                        entityId = new ralveto.Project.Props5.EntityID(cad.dbc.EntitiesFactoryId, item.id);
                        return true;
                    }
                }
            }
            else
            {
                if (cad_hash_uuid == permanentId.cad_id)
                {
                    entityId = new ralveto.Project.Props5.EntityID(cad.dbc.EntitiesFactoryId, CadIdInFactory);
                    return true;
                }
            }

            entityId = ralveto.Project.Props5.EntityID.Empty;
            return false;
        }

        public ICadHeadsData CreateCadHeadsData()
        {
            return new CadHeadsData(this);
        }
        /// <summary>
        /// Expects an object made by `CreateCadHeadsData`. The `as` cast yields null for any other
        /// `ICadHeadsData` implementation.
        /// </summary>
        public void FillCadHeadsData(ICadHeadsData iCadHeadsData)
        {
            var cadHeadsData = iCadHeadsData as CadHeadsData;
            cadHeadsData.Fill();
        }
        /// <summary>
        /// A user alias takes precedence. The name stored in the CAD's database is used only when
        /// no non-empty alias exists.
        /// </summary>
        public string EntityEvvirelName(ralveto.Project.Props5.EntityID entity)
        {
            string text = HeadAliasEvvirelName(entity);
            if (String.IsNullOrEmpty(text))
                text = HeadOriginEvvirelName(entity);
            return text;
        }

        public string EntityATID(ralveto.Project.Props5.EntityID entity)
        {
            return String.Empty;
        }

        /// <summary>
        /// Reads the alias from the user attribute with the evvirel-name hash. A missing attribute
        /// definition or a non-string value gives an empty string, which makes `EntityEvvirelName`
        /// fall back to the original name.
        /// </summary>
        private string HeadAliasEvvirelName(ralveto.Project.Props5.EntityID entity)
        {
            var attrHash62 = THIS.project.UserProps.GetAttribByHash(ralveto.db.EntityAttributes.EvvirelNameAttrib);
            if (attrHash62 is null)
                return String.Empty;
            var value = cad.dbc.GetValue(entity, attrHash62);
            if (value != null && value.Type == ralveto.db.AttribBase.ValueType.String)
                return value.String;
            else
                return String.Empty;
        }
        /// <summary>
        /// The attribute definition is created on first use. If inserting it fails, that result is
        /// returned and no value is written. Otherwise the alias is written for this single entity
        /// index, replacing any earlier value.
        /// </summary>
        public amazon.lib.ResultInfo HeadSetAliasEvvirelName(ralveto.Project.Props5.EntityID entity, string alias)
        {
            var attrHash62 = THIS.project.UserProps.GetAttribByHash(ralveto.db.EntityAttributes.EvvirelNameAttrib);
            if (attrHash62 is null)
            {
                attrHash62 = new ralveto.db.UserAttrib(ralveto.db.EntityAttributes.EvvirelNameAttrib);
                var ri_ins_attr = THIS.project.UserProps.Insert(attrHash62);
                if (!ri_ins_attr.IsOk)
                    return ri_ins_attr;
            }

            return cad.dbc.InsertOrReplace(new List<int> { entity.IdInFactory }, attrHash62, new ralveto.Project.Props5.Value(ralveto.db.AttribBase.ValueType.String, alias));
        }
        public string HeadOriginEvvirelName(ralveto.Project.Props5.EntityID entity)
        {
            return cad.dbc.EntityEvvirelName(entity);
        }

        /// <summary>
        /// The timestamp is stored as ticks in the value's `Long` field and read as UTC. A missing
        /// value, or one of another type, gives `DateTime.MinValue`.
        /// </summary>
        public DateTime HeadLastExpotred(ralveto.Project.Props5.EntityID entity)
        {
            var attr = cad.dbc.GetValue(entity, ralveto.db.EntityAttributes.EvvirelExportTimeStampAttrib, ralveto.db.AttribBase.FlagsEnum.None);
            if (attr is null || attr.Type != ralveto.db.AttribBase.ValueType.Datetime)
                return DateTime.MinValue;
            return new DateTime(attr.Long, DateTimeKind.Utc);
        }
        public string HeadLastExpotredBy(ralveto.Project.Props5.EntityID entity)
        {
            var attr = cad.dbc.GetValue(entity, ralveto.db.EntityAttributes.EvvirelExportAuthorAttrib, ralveto.db.AttribBase.FlagsEnum.None);
            if (attr is null || attr.Type != ralveto.db.AttribBase.ValueType.String)
                return String.Empty;
            return attr.String;
        }

        /// <summary>
        /// Returns null past the selection bit array's size. A node with an instance part reports
        /// its part's project revision. Every other node, including the CAD head at index 1,
        /// reports the CAD's revision.
        /// </summary>
        private ralveto.db.ProjectRev GetHeadRevizion(ralveto.Project.Props5.EntityID entity)
        {
            var index = entity.IdInFactory;
            if (index >= IsSelectedHeadStates.Count)
                return null;

            var node = nodes[index];
            if (node.instanceCadPart is not null)
                return node.instanceCadPart.CadPartBase.prj_cad_part.Revision();
            return cad.prj_cad.Revision();
        }

        /// <summary>
        /// With no revision, returns `DateTime.MinValue` and an empty author.
        /// </summary>
        public (DateTime last_synced, string author) HeadLastSynced(ralveto.Project.Props5.EntityID entity)
        {
            var rev = GetHeadRevizion(entity);
            if(rev is not null)
                return (rev.created, rev.author);
            return (DateTime.MinValue, String.Empty);
        }

        /// <summary>
        /// Sums file sizes over the whole subtree, from the node itself through `right_id`. For
        /// example, node 3 with `right_id` 5 adds nodes 3, 4 and 5. Index 1 adds the CAD's own
        /// files size, and nodes without a part add 0. Out-of-range indices return 0.
        /// </summary>
        public long HeadFilesSize(ralveto.Project.Props5.EntityID entity)
        {
            var index = entity.IdInFactory;
            if (index >= nodes.Length)
                return default;
            long filesSize = 0;
            var right_id = nodes[index].right_id;
            for (int i = index; i <= right_id; ++i)
            {
                if (i == CadIdInFactory)
                {
                    filesSize += cad.prj_cad.FilesSize;
                    continue;
                }
                        
                filesSize += nodes[i].instanceCadPart?.CadPartBase?.prj_cad_part.FilesSize ?? 0;
            }
            return filesSize;
        }

        /// <summary>
        /// Never finds a shared name. It returns false with an empty name for every entity.
        /// </summary>
        public bool EntityChildrenEvvirelNameTheSame(ralveto.Project.Props5.EntityID entity, out string name)
        {
            name = string.Empty;
            return false;
        }

        public bool IsTopHead(ralveto.Project.Props5.EntityID entityID)
        {
            return entityID.IdInFactory == CadIdInFactory;
        }

        /// <summary>
        /// An invisible head counts as lowest. Otherwise it is lowest unless some direct child,
        /// found in the subtree range by `parent_id`, is visible. Deeper descendants are not
        /// checked.
        /// </summary>
        public bool IsLowestHead(ralveto.Project.Props5.EntityID entity)
        {
            var node = nodes[entity.IdInFactory];
            if (node.Invisible)
                return true;
            for (var i = node.id + 1; i <= node.right_id; ++i)
                if (nodes[i].parent_id == node.id && nodes[i].Visible)
                    return false;
            return true;
        }

        /// <summary>
        /// A node with an instance part reports the part's `Loaded` flag. Other nodes report their
        /// own `HeadLoaded` flag, which only `SetHeadLoaded` changes.
        /// </summary>
        public bool IsHeadLoaded(ralveto.Project.Props5.EntityID entityID)
        {
            var index = entityID.IdInFactory;
            if (index < IsSelectedHeadStates.Count)
            {
                var node = nodes[index];
                if (node.instanceCadPart is not null)
                    return node.instanceCadPart.Loaded;
                return node.HeadLoaded;
            }
            return false;
        }
        public void SetHeadLoaded(ralveto.Project.Props5.EntityID entityID, bool value)
        {
            var index = entityID.IdInFactory;
            if (index < IsSelectedHeadStates.Count)
                nodes[index].HeadLoaded = value;
        }

        /// <summary>
        /// Checks descendants only, not the root itself. A node whose `right_id` equals its `id`
        /// has no descendants and returns true.
        /// </summary>
        public bool IsAllChildrenHeadsLoaded(ralveto.Project.Props5.EntityID entityId)
        {
            if (entityId.IdInFactory >= nodes.Length)
                return false;
            var root = nodes[entityId.IdInFactory];

            for (var i = root.id + 1; i <= root.right_id; ++i)
            {
                var node = nodes[i];
                if (node.instanceCadPart is not null)
                {
                    if (!node.instanceCadPart.Loaded)
                        return false;
                }
                else if (!node.HeadLoaded)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// For nodes with a part, only visible ones must be drawable, so hidden parts never block
        /// the result. Nodes without a part must have `HeadLoaded` set.
        /// </summary>
        public bool IsAllHeadsLoaded()
        {
            for (var i = CadIdInFactory; i < nodes.Length; ++i)
            {
                var node = nodes[i];
                if (node.instanceCadPart is not null)
                {
                    if(node.Visible && !node.instanceCadPart.AccessibleDraw)
                        return false;
                }
                else if (!node.HeadLoaded)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Adds to the caller's set without clearing it. Nodes with a part are added when drawable.
        /// Other heads are added when every descendant is loaded, whatever their own flag says.
        /// </summary>
        public void UpdateHeadsLoaded(HashSet<ralveto.Project.Props5.EntityID> headsLoaded)
        {
            for (var i = CadIdInFactory; i < nodes.Length; ++i)
            {
                var node = nodes[i];
                var entityID = new EntityID(cad.dbc.EntitiesFactoryId, i);
                if (node.instanceCadPart is not null)
                {
                    if (node.instanceCadPart.AccessibleDraw)
                        headsLoaded.Add(entityID);
                }
                else if (IsAllChildrenHeadsLoaded(entityID))
                    headsLoaded.Add(entityID);
            }
        }


        public bool IsHeadVisible(ralveto.Project.Props5.EntityID entityID)
        {
            return nodes[entityID.IdInFactory].Visible;
        }

        public void ClearSelectedHeads()
        {
            IsSelectedHeadStates.Reset();
        }
        /// <summary>
        /// All bits are set first and then ANDed with the visibility states, so hidden heads stay
        /// unselected. When the database has no visibility states, every head becomes selected.
        /// </summary>
        public void SetSelectedHeads()
        {
            IsSelectedHeadStates.Set();
            if (cad.dbc.IsVisibleStates is not null)
                IsSelectedHeadStates.AND(cad.dbc.IsVisibleStates);
        }
        /// <summary>
        /// Indices past the bit array are ignored silently.
        /// </summary>
        public void SetIsSelectedHead(ralveto.Project.Props5.EntityID entityID, bool value)
        {
            var index = entityID.IdInFactory;
            if (index < IsSelectedHeadStates.Count)
                IsSelectedHeadStates.Set(index, value);
        }
        public bool GetIsSelectedHead(ralveto.Project.Props5.EntityID entityID)
        {
            var index = entityID.IdInFactory;
            return index < IsSelectedHeadStates.Count && IsSelectedHeadStates.IsSet(index);
        }

        /// <summary>
        /// Invisible descendants are skipped, so a head whose visible descendants are all selected
        /// passes even if hidden ones are not.
        /// </summary>
        private bool IsAllChildrenHeadsIsSelected(ralveto.Project.Props5.EntityID entityId)
        {
            if (entityId.IdInFactory >= nodes.Length)
                return false;
            var root = nodes[entityId.IdInFactory];

            for (var i = root.id + 1; i <= root.right_id; ++i)
            {
                var node = nodes[i];
                if (node.Visible && !IsSelectedHeadStates.IsSet(i))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Requires the CAD head itself to be selected as well as all of its visible descendants.
        /// </summary>
        public bool IsAllHeadsIsSelected()
        {
            var entityID = new EntityID(cad.dbc.EntitiesFactoryId, CadIdInFactory);
            if (!GetIsSelectedHead(entityID))
                return false;
            return IsAllChildrenHeadsIsSelected(entityID);
        }

        /// <summary>
        /// Adds to the caller's set without clearing it. Nodes with a part are added when visible
        /// and selected. Other heads are added when all their visible descendants are selected.
        /// </summary>
        public void UpdateHeadsIsSelected(HashSet<ralveto.Project.Props5.EntityID> headsLoaded)
        {
            for (var i = CadIdInFactory; i < nodes.Length; ++i)
            {
                var node = nodes[i];
                var entityID = new EntityID(cad.dbc.EntitiesFactoryId, i);
                if (node.instanceCadPart is not null)
                {
                    if (node.Visible && IsSelectedHeadStates.IsSet(i))
                        headsLoaded.Add(entityID);
                }
                else if (IsAllChildrenHeadsIsSelected(entityID))
                    headsLoaded.Add(entityID);
            }
        }

        /// <summary>
        /// Compares wanted state (selected) with actual state (loaded). Selected but not loaded
        /// goes to `load`, loaded but not selected goes to `unload`, and every selected head also
        /// goes to `all`. Null nodes are skipped, and the lists are appended to, not cleared.
        /// </summary>
        public void GetUnloadLoadHeads(List<EntityID> unload, List<EntityID> load, List<EntityID> all)
        {
            for (var i = CadIdInFactory; i < nodes.Length; ++i)
            {
                var it = nodes[i];
                if (it is null)
                    continue;
                var e = new EntityID(cad.dbc.EntitiesFactoryId, i);
                var isSel = GetIsSelectedHead(e);
                var isLoaded = IsHeadLoaded(e);
                if (isSel != isLoaded)
                {
                    if (isSel)
                        load.Add(e);
                    else
                        unload.Add(e);
                }
                if (isSel)
                {
                    all.Add(e);
                }
            }
        }

        /// <summary>
        /// Gives the same answer for every entity, because only the CAD's project entry decides.
        /// </summary>
        public bool IsEnableHeadRemove(ralveto.Project.Props5.EntityID entity)
        {
            return THIS.project.IsEnableEdit(cad.prj_cad);
        }

        /// <summary>
        /// Index 1 removes the whole CAD project entry. Any other head removes the project part of
        /// every instance part in its subtree, including the head itself. Nodes without a part are
        /// skipped.
        /// </summary>
        public void RemoveHead(ralveto.Project.Props5.EntityID entity)
        {
            var index = entity.IdInFactory;
            if (index >= nodes.Length)
                return;
            if (index == CadIdInFactory)
            {
                cad.prj_cad.Remove();
                return;
            }

            var node = nodes[index];
            for (var i = node.id; i <= node.right_id; ++i)
            {
                var n = nodes[i].instanceCadPart?.CadPartBase;
                if (n is null)
                    continue;
                n.prj_cad_part.Remove();
            }
        }

        /// <summary>
        /// True only when the instance part's properties are accessible and its database holds at
        /// least one level/grid row. The `NoData` result for an empty table maps to false.
        /// </summary>
        internal bool IsLevelGridCollectionPresented(ralveto.Project.Props5.EntityID entityId)
        {
            var ip = nodes[entityId.IdInFactory].instanceCadPart;
            if (ip is not { AccessibleProps: true })
                return false;

            return ip.dbc.try_transaction(_ =>
            {
                return _.Table<ralveto.db.LevelGridData>().Any() ? ResultInfo.Ok : new(amazon.lib.Result.NoData);
            }, false).IsOk;
        }

        /// <summary>
        /// Both outputs stay null unless the properties are accessible and the transaction
        /// succeeds. Levels are taken from the first level/grid row and sorted in place by
        /// ascending elevation, so the row's own list is reordered. Sorting is skipped for a single
        /// level.
        /// </summary>
        internal void FillLevelsAndGrids(ralveto.Project.Props5.EntityID entityId, out List<vim.LevelDef> levels, out List<vim.GridDef> grids)
        {
            var ip = nodes[entityId.IdInFactory].instanceCadPart;

            levels = null;
            grids = null;
            if (ip is not { AccessibleProps: true })
                return;

            List<vim.LevelDef> levelsTemp = null;
            List<vim.GridDef> gridsTemp = null;

            var res = ip.dbc.try_transaction(sql =>
            {
                var data = sql.Table<ralveto.db.LevelGridData>().First();
                if (data != null)
                {
                    levelsTemp = data.levels?.levels;
                    gridsTemp = data.grids?.grids;
                }
                
                return ResultInfo.Ok;
            }, false);

            if (res.IsOk)
            {

                if (levelsTemp?.Count > 1)
                    levelsTemp.Sort((l1, l2) => l1.elevation.CompareTo(l2.elevation));

                levels = levelsTemp;
                grids = gridsTemp;
            }
        }

        /// <summary>
        /// For each drawable instance part with registered levels or grids, the viewer-space
        /// transform is computed at most once and shared by both. Levels also receive the world
        /// origin's y as their base. Nodes without a drawable part are skipped.
        /// </summary>
        public void UpdateBindLevelsAndGrids()
        {
            var count = nodes.Length;
            for (int i = CadIdInFactory; i < count; ++i)
            {
                var n = nodes[i];
                if (n.instanceCadPart?.AccessibleDraw != true)
                    continue;

                EntityID nEntity = new(EntitiesFactoryId, i);
                vim.Transform_d transform = null;
                var level_base = n.instanceCadPart.transform.Orig.y;
                
                if (THIS.linkToLevelsMap.TryGetValue(nEntity, out var levels_list))
                {
                    transform ??= THIS.project.bind3D.ConvertWorldToViewer(n.instanceCadPart.transform);
                    foreach (var level in levels_list)
                        level.ToAbs(transform, level_base);
                    
                }
                if (THIS.linkToGridsMap.TryGetValue(nEntity, out var grids_list))
                {
                    transform ??= THIS.project.bind3D.ConvertWorldToViewer(n.instanceCadPart.transform);
                    foreach (var grid in grids_list)
                        grid.ToAbs(transform);
                }
            }
        }

        public bool IsLink(EntityID id)
        {
            return id.IdInFactory < nodes.Length && nodes[id.IdInFactory].instanceCadPart != null;
        }

        /// <summary>
        /// Throws for ids that are out of range or lack an instance part, so call `IsLink` first
        /// when unsure.
        /// </summary>
        public bool IsLinkLoaded(EntityID id)
        {
            if (!IsLink(id))
                throw new ArgumentOutOfRangeException(nameof(id), "Not a link");

            return nodes[id.IdInFactory].instanceCadPart.Loaded;
        }

        /// <summary>
        /// A null `nodes` array yields an empty sequence. Only visible nodes with a part pass the
        /// filter, and a non-null `loaded` also requires a matching `Loaded` flag. The query is
        /// deferred, so it reads node state when enumerated.
        /// </summary>
        public IEnumerable<EntityID> GetAllLinks(bool? loaded)
        {
            return nodes?
                .Where(node => node?.instanceCadPart is not null && node.Visible && (loaded is null || node.instanceCadPart.Loaded == loaded.Value))
                .Select(node => new EntityID(EntitiesFactoryId, node.id))
                ?? Enumerable.Empty<EntityID>();
        }

        public InstanceCadPart GetInstanceCadPart(int idInFactory)
        {
            return nodes[idInFactory]?.instanceCadPart;
        }

        /// <summary>
        /// Starts at index 2, skipping slot 0 and the CAD head. A regular part is skipped when all
        /// its roots are hidden, and otherwise contributes the box of its non-hidden objects. A
        /// point cloud is skipped when its node is hidden in the CAD's hierarchy, and otherwise
        /// contributes its whole tree box transformed by its matrix. The collected boxes are
        /// combined by a hull finder bounded by `MAX_SCENE_RAD`. The combined box, when not null,
        /// is passed to `centerFinder` and logged.
        /// </summary>
        public void GetNotHiddenAABB(CenterFinder centerFinder)
        {
            var dbc = cad.dbc;
            var processed_count = 0;

            CenterFinder boxesHullFinder = new (MAX_SCENE_RAD);
            var node_count = nodes.Length;

            for (int i = 2; i < node_count; ++i)
            {
                var node = nodes[i];
                if (node is null || node.instanceCadPart is null || !node.instanceCadPart.AccessibleDraw)
                    continue;

                if (node.instanceCadPart is InstanceCadPartRegular ipr)
                {
                    var factory = node.instanceCadPart.dbc;
                    if (node.roots.All(root => factory.EntityGetIsHidden(root)))
                        continue;
                    var sel = new AABBSelected(ipr.matrix, ipr.cadPart.tree, factory.objectToEntityMap, factory.IsHiddenStatesInHierarchy, false);

                    if(sel.Compute(out var count, out var mini, out var maxi))
                    {
                        boxesHullFinder.AddBox(in mini, in maxi, null);
                        processed_count += count;
                    }
                }
                else if (node.instanceCadPart is InstanceCadPartPointCloud icpc)
                {
                    if (dbc.IsHiddenStatesInHierarchy.IsSet(i))
                        continue;
                    var aabbMin = icpc.cadPart.tree.m_AabbMin;
                    var aabbMax = icpc.cadPart.tree.m_AabbMax;

                    var box = TransformMinMax(aabbMin, aabbMax, icpc.matrix);
                    processed_count++;
                    var boxMin = box.min;
                    var boxMax = box.max;
                    boxesHullFinder.AddBox(in boxMin, in boxMax, null);
                }
            }

            var bbox = boxesHullFinder.ProcessPartitions();

            if (bbox is not null)
            {
                centerFinder.AddBox(bbox, null);
                var bboxMin = bbox.minPt.toUnity2();
                var bboxMax = bbox.maxPt.toUnity2();
                LogAABB(processed_count, in bboxMin, in bboxMax, showEmpty:true, cad?.Name);
            }
        }

        /// <summary>
        /// The count is left-aligned in 6 characters and each vector in 32. Zero processed items
        /// are logged only when `showEmpty` is set.
        /// </summary>
        internal static void LogAABB(int processed_count, in Vector3 aabbMin, in Vector3 aabbMax, bool showEmpty, string name)
        {
            if (processed_count > 0)
                Log.Write($"c:{processed_count,-6} min:{aabbMin,-32}, max:{aabbMax,-32} ('{name}')");
            else if (showEmpty)
                Log.Write($"{"no items to process",-75} ('{name}')");
        }

        /// <summary>
        /// Grows the caller's box. `first` is passed by reference, so several calls can merge into
        /// one box, and the first contributing box replaces rather than extends it. A part whose
        /// node is selected in the CAD's hierarchy contributes its whole transformed box. An
        /// unselected regular part contributes only its selected objects, when any root or child is
        /// selected. Unselected point clouds add nothing. Returns the number of items counted.
        /// </summary>
        public int GetIsSelectedAABB(ref bool first, ref Vector3 aabbMin, ref Vector3 aabbMax)
        {
            var dbc = cad.dbc;
            var processed_count = 0;
            var node_count = nodes.Length;
            for (int i = 2; i < node_count; ++i)
            {
                var node = nodes[i];
                if (node is null || node.instanceCadPart is null || !node.instanceCadPart.AccessibleDraw)
                    continue;

                var instanceCadPartRegularIsNull = node.instanceCadPart as InstanceCadPartRegular;
                if (dbc.IsSelectedStatesInHierarchy.IsSet(i))
                {
                    processed_count++;

                    var aabbMinTemp = new Vector3();
                    var aabbMaxTemp = new Vector3();

                    if (instanceCadPartRegularIsNull is not null)
                    {
                        aabbMinTemp = instanceCadPartRegularIsNull.cadPart.tree.m_bvhAabbMin;
                        aabbMaxTemp = instanceCadPartRegularIsNull.cadPart.tree.m_bvhAabbMax;
                    }
                    else { 
                        if(node.instanceCadPart is InstanceCadPartPointCloud ipcp)
                        {
                            aabbMinTemp = ipcp.cadPart.tree.m_AabbMin;
                            aabbMaxTemp = ipcp.cadPart.tree.m_AabbMax;
                        }
                    }

                    // A part that is neither regular nor a point cloud keeps zero vectors here, so
                    // its box is built around the transformed origin.
                    var box = TransformMinMax(aabbMinTemp, aabbMaxTemp, node.instanceCadPart.matrix);

                    var mini = box.min;
                    var maxi = box.max;

                    if (first)
                    {
                        first = false;
                        aabbMin = mini;
                        aabbMax = maxi;
                        continue;
                    }
                    aabbMin = Vector3.Min(aabbMin, mini);
                    aabbMax = Vector3.Max(aabbMax, maxi);
                }
                else if (instanceCadPartRegularIsNull is not null)
                {
                    var factory = node.instanceCadPart.dbc;
                    if (!node.roots.Any(root => factory.EntityGetIsSelected(root) || factory.EntityIsAnyChildsSelected(root)))
                        continue;

                    var sel = new AABBSelected(instanceCadPartRegularIsNull.matrix, instanceCadPartRegularIsNull.cadPart.tree, factory.objectToEntityMap, factory.IsSelectedStatesInHierarchy, true);
                    if (sel.Compute(out var count, out var mini, out var maxi))
                    {
                        processed_count += count;
                        if (first)
                        {
                            first = false;
                            aabbMin = mini;
                            aabbMax = maxi;
                            continue;
                        }
                        aabbMin = Vector3.Min(aabbMin, mini);
                        aabbMax = Vector3.Max(aabbMax, maxi);
                    }
                }
            }

            LogAABB(processed_count, in aabbMin, in aabbMax, showEmpty: false, cad?.Name);
            return processed_count;
        }

        /// <summary>
        /// Unions the transformed whole-part boxes of every drawable instance part from the entity
        /// through the right id reported by the CAD's database. If the range is invalid or no part
        /// contributes, it returns false and both outputs are zero vectors.
        /// </summary>
        public bool GetAABB(ralveto.Project.Props5.EntityID entityId, out Vector3 AabbMin, out Vector3 AabbMax)
        {
            var dbc = cad.dbc;
            var nodeBegin = entityId.IdInFactory;
            var nodeEnd = dbc.RightId(nodeBegin);
            var resMini = new Vector3();
            var resMaxi = new Vector3();
            var first = true;
            if (nodeBegin >= 0 && nodeBegin < nodes.Length && nodeEnd >= 0 && nodeEnd < nodes.Length)
            {
                for (int i = nodeBegin; i <= nodeEnd; ++i)
                {
                    var node = nodes[i];
                    if (node is null || node.instanceCadPart is null || !node.instanceCadPart.AccessibleDraw)
                        continue;

                    var aabbMin = new Vector3();
                    var aabbMax = new Vector3();

                    if (node.instanceCadPart is InstanceCadPartRegular ipr)
                    {
                        aabbMin = ipr.cadPart.tree.m_bvhAabbMin;
                        aabbMax = ipr.cadPart.tree.m_bvhAabbMax;
                    }
                    else if (node.instanceCadPart is InstanceCadPartPointCloud ipcp)
                    {
                        aabbMin = ipcp.cadPart.tree.m_AabbMin;
                        aabbMax = ipcp.cadPart.tree.m_AabbMax;
                    }

                    var box = TransformMinMax(aabbMin, aabbMax, node.instanceCadPart.matrix);
                    
                    var mini = box.min;
                    var maxi = box.max;
                    if(first)
                    {
                        first = false; 
                        resMini = mini;
                        resMaxi = maxi;
                        continue;
                    }
                    resMini = Vector3.Min(resMini, mini);
                    resMaxi = Vector3.Max(resMaxi, maxi);
                }
            }

            AabbMin = resMini;
            AabbMax = resMaxi;
            return !first;
        }
    }
}
