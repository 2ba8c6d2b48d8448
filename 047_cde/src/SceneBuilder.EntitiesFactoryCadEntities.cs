using amazon.lib;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Attrib = ralveto.db.Attrib;
using DBConnection = ralveto.Project.Props5.DBConnection;
using Document = ralveto.Project.Document;
using EntityAttributes = ralveto.db.EntityAttributes;
using EntityID = ralveto.Project.Props5.EntityID;
using GlobalConfig = ralveto.Utils.GlobalConfig;
using Hash = vim.Hash;
using HierarchyNodeType = ralveto.db.HierarchyNodeType;
using Hierarhy = ralveto.db.Hierarhy;
using IEntitiesFactory = ralveto.Project.Props5.IEntitiesFactory;
using Log = amazon.lib.Log;
using LogStopwatch = ralveto.Utils.LogStopwatch;
using SelectionStorageItemLIIL = vim.SearchProto.SelectionStorageItemLIIL;
using Transform_d = vim.Transform_d;
using ULog = amazon.lib.Log;
using ValueBlob = ralveto.db.ValueBlob;
using ValueString = ralveto.db.ValueString;
using Vector3d = vim.Vector3d;
using VimedTreeNode = vim.VimedTreeNode;

public sealed partial class SceneBuilder
{
  private partial class EntitiesFactoryCad : IEntitiesFactory
  {
    /// <summary>
    /// Grows the caller's box (aabbMin/aabbMax) by the world-space bounds of every selected,
    /// drawable part; `first` is shared so several factories can accumulate into one box, and it
    /// stays true if nothing here is selected.
    /// </summary>
    public void GetAABBList(ref bool first, ref Vector3 aabbMin, ref Vector3 aabbMax, bool includeTestFit = true)
    {
      var db = cad.dbc;
      // Propagates selection down the hierarchy first, so a part counts as selected when any of
      // its ancestors is selected.
      db.MakeBelow(db.IsSelectedStates, false);

      // Indices 0 and 1 are skipped; index 0 always holds the factory head node created in Init.
      for (int i = 2; i < nodes.Length; i++)
      {
        var node = nodes[i];
        if (node is null || node.instanceCadPart is null || !node.instanceCadPart.AccessibleDraw)
          continue;

        var mesh = node.instanceCadPart as InstanceCadPartRegular;

        if (db.IsSelectedStates.IsSet(i))
        {
          // A drawable part that is neither regular nor a point cloud keeps a zero box here and
          // still gets merged, pulling the result towards the part's origin.
          Vector3 tmin = default;
          Vector3 tmax = default;
          if (mesh is not null)
          {
            // Whole object selected
            tmin = mesh.cadPart.tree.m_bvhAabbMin;
            tmax = mesh.cadPart.tree.m_bvhAabbMax;
          }
          else if (node.instanceCadPart is InstanceCadPartPointCloud pcloud)
          {
            tmin = pcloud.cadPart.tree.m_AabbMin;
            tmax = pcloud.cadPart.tree.m_AabbMax;
          }

          var mm = TransformMinMax(tmin, tmax, node.instanceCadPart.matrix);
          var bmin = mm.min;
          var bmax = mm.max;

          if (first)
          {
            first = false;
            aabbMin = bmin;
            aabbMax = bmax;
          }  
          else
          {
            aabbMin = Vector3.Min(aabbMin, bmin);
            aabbMax = Vector3.Max(aabbMax, bmax);
          }
        }
        else if (mesh is not null)
        {
          // Some objects inside the part are selected
          var selectedMem = node.instanceCadPart.dbc;
          // Index 0 is excluded from the check, so only real entities of the inner model count as
          // a partial selection.
          if (selectedMem.IsSelectedStates.IsAnySet(1, selectedMem.IsSelectedStates.Count))
          {
            // Expands the inner selection to descendants so objects whose parent entity is
            // selected are included too.
            selectedMem.MakeBelow(selectedMem.IsSelectedStates, false);

            Vector3 smin = default;
            Vector3 smax = default;
            // `f` tracks the first box in the part's local space; local boxes are merged first and
            // transformed once at the end, which is cheaper than transforming each object.
            bool f = true;
            var tree = mesh.cadPart.tree;
            var N = selectedMem.objectToEntityMap.Length;
            var states = selectedMem.IsSelectedStates;

            for (int j = 0; j < N; j++)
            {
              // objectToEntityMap translates a mesh object index into its entity index in the
              // selection states.
              if (!states.IsSet(selectedMem.objectToEntityMap[j]))
                continue;

              var memObject = mesh.cadPart.getObject(j);
              // Objects with no BVH node have no box to contribute.
              if (memObject.tree_index < 0)
                continue;

              var objId = new ObjID(mesh.index, j);
              // A test-fitted object is measured at its test-fit position (T applied before the
              // part matrix), so it cannot share the untransformed local accumulation.
              if (includeTestFit && THIS.GetTestFitMatrix(objId, mesh.visible_colors[j], out var T))
              {
                // Object under a test fit "ghost"
                var testFitObj = THIS.testFitObjects[objId];
                var mm = TransformMinMax(testFitObj.aabbMin, testFitObj.aabbMax, T * mesh.matrix);
                var bmin = mm.min;
                var bmax = mm.max;

                if (first)
                {
                  first = false;
                  aabbMin = bmin;
                  aabbMax = bmax;
                }
                else
                {
                  aabbMin = Vector3.Min(aabbMin, bmin);
                  aabbMax = Vector3.Max(aabbMax, bmax);
                }
              }
              else
              {
                // BVH boxes are stored quantized; unQuantize turns them back into local
                // coordinates.
                var data = tree.m_quantizedContiguousNodes[memObject.tree_index];
                var vmin = tree.unQuantize(ref data.aabbMin);
                var vmax = tree.unQuantize(ref data.aabbMax);

                if (f)
                {
                  f = false;
                  smin = vmin;
                  smax = vmax;
                }
                else
                {
                  smin = Vector3.Min(smin, vmin);
                  smax = Vector3.Max(smax, vmax);
                }
              }
            }

            // Stays true when every selected object was test-fitted or had no BVH node, in which
            // case nothing is added.
            if (!f)
            {
              var mm = TransformMinMax(smin, smax, mesh.matrix);
              var bmin = mm.min;
              var bmax = mm.max;

              if (first)
              {
                first = false;
                aabbMin = bmin;
                aabbMax = bmax;
              }
              else
              {
                aabbMin = Vector3.Min(aabbMin, bmin);
                aabbMax = Vector3.Max(aabbMax, bmax);
              }
            }
          }
        }
      }
    }

    public int EntitiesFactoryId => cad.dbc.EntitiesFactoryId;
    /// <summary> The factory's own entity: the model (CadIdInFactory). </summary>
    public EntityID EntitiesFactoryEntityID => new EntityID(EntitiesFactoryId, CadIdInFactory);

    public HierarchyNodeType EntityNodeType(EntityID entity)
    {
      // Zero means "not an entity of this factory".
      if (EntitiesFactoryId != entity.FactoryId)
        return 0;

      return HierarchyNodeType.ITEM;
    }

    /// <summary>
    /// True only when the node has at least one visible child and all of them, inner nodes and
    /// included-model roots alike, report the same non-zero node type; that type is returned in
    /// nodeType.
    /// </summary>
    public bool EntityChildrenNodeTypeTheSame(EntityID entity, out HierarchyNodeType nodeType)
    {
      nodeType = 0;
      var node = nodes[entity.IdInFactory];

      if (node.Invisible)
        return false;

      var has_children = false;

      // Work with inner cad as group (also visible ones!)
      if (node.id < node.right_id)
      {
        bool first = true;
        for (int i = node.id + 1; i <= node.right_id; i++)
        {
          if (nodes[i].parent_id != node.id || nodes[i].Invisible)
            continue;

          if (first)
          {
            first = false;
            nodeType = cad.dbc.EntityNodeType(new(EntitiesFactoryId, i, 0));
            // An unknown type on any child means the children cannot be presented as one group.
            if (nodeType == 0)
              return false;
          }
          else if (nodeType != cad.dbc.EntityNodeType(new(EntitiesFactoryId, i, 0)))
            return false;
        }

        if (!first)
          has_children = true;
      }

      // Work with included cad as group of regular objects (visible ones)
      if (node.instanceCadPart is not null and { AccessibleProps: true } && node.roots.Count > 0)
      {
        // Same nodeType for all children?

        var N = node.roots.Count;
        if (N > 0)
        {
          bool first = true;
          for (int i = 0; i < N; i++)
          {
            var child = node.roots[i];
            if (first)
            {
              first = false;
              nodeType = node.instanceCadPart.dbc.EntityNodeType(child);
              if (nodeType == 0)
                return false;
            }
            else if (nodeType != node.instanceCadPart.dbc.EntityNodeType(child))
              return false;            
          }

          has_children = true;
        }
      }

      return has_children;
    }

    /// <summary>
    /// Yields the roots of the included model first, then the visible direct inner children.
    /// </summary>
    public IEnumerable<EntityID> EntityChildren(EntityID entity)
    {
      var node = nodes[entity.IdInFactory];

      if (node.Invisible)
        yield break;

      // Work with included cad as group of regular objects (visible ones)

      if (node is not null and { instanceCadPart: not null, instanceCadPart.AccessibleProps: true})
        // Don't skip roots if it is empty!
        for (int i = 0; i < node.roots.Count; i++)
          yield return node.roots[i];

      // Work with inner cad as group (also visible ones!)

      for (int i = node.id + 1; i <= node.right_id; i++)
      {
        if (nodes[i].parent_id != node.id || nodes[i].Invisible)
          continue;

        yield return new EntityID(EntitiesFactoryId, i, 0);
      }
    }

    public bool EntityHasChildren(EntityID entity)
    {
      var node = nodes[entity.IdInFactory];

      if (node.Invisible)
        return false;

      // Work with included cad as group of regular objects (visible ones)

      if (node is not null and { instanceCadPart: not null, instanceCadPart.AccessibleProps: true} && node.roots.Count > 0)
      {
        return true;
      }

      // Work with inner cad as group (also visible ones!)

      for (int i = node.id + 1; i <= node.right_id; i++)
      {
        if (nodes[i].parent_id != node.id || !nodes[i].Visible)
          continue;

        return true;
      }

      return false;
    }

    /// <summary>
    /// For an inner child the nested-set range decides; for a child in another factory, the inner
    /// node that includes its model is tested against the parent's range instead.
    /// </summary>
    public bool EntityIsParent(EntityID entityParent, EntityID entityChild)
    {
      var nodeParent = nodes[entityParent.IdInFactory];
      if (nodeParent.Invisible)
        return false;

      if (entityParent.FactoryId == entityChild.FactoryId)
      {
        // Internal cad
        return entityChild.IdInFactory > entityParent.IdInFactory && !(entityChild.IdInFactory > nodeParent.right_id);
      }
      else
      {
        // External cad
        if (treeModel.TryGetFactory(entityChild) is DBConnection connChild)
        {
          var entityFactoryParent = connChild.entityFactoryParent;
          if (entityParent.FactoryId == entityFactoryParent.FactoryId)
            return entityFactoryParent.IdInFactory > entityParent.IdInFactory && !(entityFactoryParent.IdInFactory > nodeParent.right_id);
        }
      }

      return false;
    }

    public int EntityCountChildren(EntityID entity)
    {
      var node = nodes[entity.IdInFactory];

      if (node.Invisible)
        return 0;

      var count = 0;

      // Work with included cad as group of regular objects (visible ones)

      if (node is not null and { instanceCadPart: not null, instanceCadPart.AccessibleProps: true })
        // Don't skip roots if it is empty!
        count = node.roots.Count;

      // Work with inner cad as group (also visible ones!)

      for (int i = node.id + 1; i <= node.right_id; i++)
      {
        if (nodes[i].parent_id != node.id || !nodes[i].Visible)
          continue;

        ++count;
      }

      return count;
    }

    public bool IsPCloud(EntityID entity)
    {
      return nodes[entity.IdInFactory]?.instanceCadPart is InstanceCadPartPointCloud;
    }

    public EntityID EntityParent(EntityID entity)
    {
      return cad.dbc.EntityParent(entity);
    }

    public List<EntityID> EntityPath(EntityID entity)
    {
      return cad.dbc.EntityPath(entity);
    }

    public void EntityPathNonAlloc(EntityID entity, List<EntityID> list)
    {
      cad.dbc.EntityPathNonAlloc(entity, list);
    }

    public bool getSelectionStorageItemLIIL(EntityID entityId, out SelectionStorageItemLIIL item)
    {
      item = new SelectionStorageItemLIIL();
      var node = nodes[entityId.IdInFactory];
      item.sceneBindUniqueId = node.uniqueId;
      item.cad_id = cad_hash_uuid;
      // Only the low 32 bits of the id are stored; the same masking is applied when matching in
      // restore, so both sides must stay consistent.
      item.instance_cad_part_id = (int)(node.GetEvvirelId(this) & 0xffffffff);
      item.entity_id = 0;

      // A zero id marks a part that cannot be stored as a selection.
      return item.instance_cad_part_id != 0;
    }

    public bool getSelectionStorageItemLIIL(EntityID parentEntityId, EntityID entityId, out SelectionStorageItemLIIL item)
    {
      item = new SelectionStorageItemLIIL();
      var nodePart = nodes[parentEntityId.IdInFactory];
      item.sceneBindUniqueId = nodePart.uniqueId;
      item.cad_id = cad_hash_uuid;
      item.instance_cad_part_id = (int)(nodePart.GetEvvirelId(this) & 0xffffffff);

      item.entity_id = nodePart.instanceCadPart.dbc.GetEvvirelIdByEntityId(entityId);

      // Fails when the inner entity has no stored id.
      return item.entity_id != 0;
    }

    void restore(NodeModel node, SelectionStorageItemLIIL itemLIIL, List<EntityID> items)
    {
      if (node is not null and { instanceCadPart: not null, instanceCadPart.AccessibleProps: true })
      {
        node.instanceCadPart.dbc.GetEntityIDsByEvvirelId(itemLIIL.entity_id, items);
      }
    }

    void restore(NodeModel node, string autoringToolID, List<EntityID> items)
    {
      if (node is not null and { instanceCadPart: not null, instanceCadPart.AccessibleProps: true })
      {
        node.instanceCadPart.dbc.GetEntityIDsByAuthoringToolID(autoringToolID, items);
      }
    }

    /// <summary>
    /// A zero entity_id means the whole part was stored, so the node itself is returned instead of
    /// an inner entity.
    /// </summary>
    public bool restoreByUniqueId(SelectionStorageItemLIIL itemLIIL, int node_id, List<EntityID> items)
    {
      // A zero sceneBindUniqueId means there is no unique id to bind to.
      if (itemLIIL.sceneBindUniqueId == 0 || node_id >= nodes.Length)
        return false;
      NodeModel node = nodes[node_id];
      if (itemLIIL.entity_id == 0)
      {
        items.Add(new EntityID(cad.dbc.EntitiesFactoryId, node.id, 0));
      }
      else
      {
        restore(node, itemLIIL, items);
      }
      return true;
    }

    public void restore(SelectionStorageItemLIIL itemLIIL, List<EntityID> items)
    {
      var N = nodes.Length;
      if (itemLIIL.entity_id == 0)
      {
        if (itemLIIL.instance_cad_part_id != 0)
        {
          // Every node with a matching part id is added, so duplicate ids restore several parts.
          for (int i = 1; i < N; i++)
          {
            var node = nodes[i];
            if (node != null && (int)(node.GetEvvirelId(this) & 0xffffffff) == itemLIIL.instance_cad_part_id)
            {
              items.Add(new EntityID(cad.dbc.EntitiesFactoryId, node.id, 0));
            }
          }
        }
      }
      else
      {
        NodeModel nodeDirect = null;
        // Only the first part with a matching id and readable properties is searched for the inner
        // entity.
        if (itemLIIL.instance_cad_part_id != 0)
        {
          for (int i = 1; i < N; i++)
          {
            var node = nodes[i];
            if (node != null && node.instanceCadPart != null && node.instanceCadPart.AccessibleProps && (int)(node.GetEvvirelId(this) & 0xffffffff) == itemLIIL.instance_cad_part_id)
            {
              nodeDirect = node;
              break;
            }
          }
        }
        // With no part id or no match, all parts are searched, so an entity id that occurs in
        // several models restores all of them.
        if (nodeDirect is not null)
        {
          restore(nodeDirect, itemLIIL, items);
        }
        else
        {
          for (int i = 1; i < N; i++)
          {
            var node = nodes[i];
            restore(node, itemLIIL, items);
          }
        }
      }
    }

    public void restore(string autoringToolID, List<EntityID> items)
    {
      var N = nodes.Length;
      for (int i = 1; i < N; i++)
      {
        var node = nodes[i];
        restore(node, autoringToolID, items);
      }
    }

    bool isBatchMode => treeModel.IsBatchMode;

    public int? GetId(EntityID entityId)
    {
      NodeModel node = nodes[entityId.IdInFactory];
      return node?.id;
    }

    public DBConnection GetDbConnection(EntityID entityId)
    {
      NodeModel node = nodes[entityId.IdInFactory];
      return node?.instanceCadPart?.dbc;
    }

    public void SearchSetIsAnyParentSelected()
    {
      var synced = cad.dbc.SearchContext.synced;
      foreach (var node in nodes)
        if (node != null && node.instanceCadPart != null && node.instanceCadPart.AccessibleProps && synced.IsSet(node.id))
          node.instanceCadPart.dbc.SearchContext.isAnyParentSelected = true;
    }

    /// <summary>
    /// Returns a world box enclosing the transformed local box, built from its centre and the size
    /// mapped through the absolute values of the matrix elements. For example, with a 90° Z
    /// rotation, size (2,4,6) becomes about (4,2,6). `m` is a copy, so the caller's matrix is
    /// unchanged.
    /// </summary>
    public static Bounds TransformMinMax(
      Vector3 vmin,
      Vector3 vmax,
      Matrix4x4 m)
    {
      var center = 0.5f * (vmin + vmax);
      var extent = vmax - vmin;

      center = m.MultiplyPoint3x4(center);
      for (int i = 0; i < 3; i++)
      {
        for (int j = 0; j < 3; j++)
          m[i, j] = ZERO_TOLERANCE + Mathf.Abs(m[i, j]);
      }
      // The value passed as the Bounds size is the full width from vmin to vmax, not half of it.
      extent = m.MultiplyVector(extent);

      return new Bounds(center, extent);
    }

    public void applayClashStep(bool IsOpaque, Color32 color, int revizion)
    {
      foreach (var node in nodes)
      {
        if (node != null && node.instanceCadPart != null && node.instanceCadPart is InstanceCadPartRegular && node.instanceCadPart.AccessibleDraw)
        {
          var selectedMem = node.instanceCadPart.dbc;
          // Only parts whose hierarchy selection was marked with this revision receive the clash
          // colour.
          if (selectedMem.IsSelectedStatesInHierarchy.Revision == revizion)
          {
            selectedMem.MakeInHierarchy(selectedMem.IsSelectedStatesInHierarchy);
            THIS.updateObjectsSetClashes(node.instanceCadPart, IsOpaque, color);
          }
        }
      }
    }

    public void applayClashStep(bool IsOpaque, Color32 color, ClashV70Item clashItem)
    {
      var PCloud = nodes[clashItem.Entity.IdInFactory].instanceCadPart as InstanceCadPartPointCloud;

      if (PCloud is not null && PCloud.AccessibleDraw)
      {
        // The highlight level is computed lazily the first time it is needed.
        if (PCloud.HighlightLevel < 0)
        {
          PCloud.GetHighlightLevel();
        }

        var color32 = color;
        var transparency = 128;
        if (IsOpaque == true)
        {
          // 1048576 * 16 sets bit 24 on top of the base value 128; this is the opaque variant.
          transparency = 1048576 * 16 + 128;
        }
        // RGB is packed into the top three bytes; the mask clears bit 24 and bits 0–8 before the
        // transparency value is ORed in.
        int visible_color = (((color32.r << 24) | (color32.g << 16) | (color32.b << 8)) &
      ~0x010001FF) | transparency;

        setColorPCloud(PCloud, clashItem.Center, visible_color);

        if(clashItem.Contacts?.Count > 0)
        {
          foreach (var contact in clashItem.Contacts)
          {
            setColorPCloud(PCloud, contact, visible_color);
          }
        }
      }
    }

    /// <summary>
    /// Colours every fragment of the octree nodes that contain the point, from the chosen depth
    /// down to the deepest node or the first leaf.
    /// </summary>
    private void setColorPCloud(InstanceCadPartPointCloud instPCloud, Vector3 Contact, int visible_color)
    {
      // The point is given in world space and is moved into the cloud's local space, where the
      // tree is defined.
      var pointPCloud = instPCloud.matrix_inverse.MultiplyPoint3x4(Contact);
      var level = 0;

      foreach(var TreeItem in instPCloud.cadPart.tree.FindNodesWithPoint(pointPCloud, 0))
      {
        var node = TreeItem.Item2;

        // Nodes shallower than HighlightLevel are skipped unless they are leaves, so large upper
        // nodes do not colour the whole cloud.
        if (level >= instPCloud.HighlightLevel || !node.HasChild)
        {
          var start_frag = (long)node.FragmentIndex;
          var end_frag = start_frag + node.FragmentCount;

          for (long i = start_frag; i < end_frag; ++i)
            instPCloud.visible_colors[i] = visible_color;
        }

        level++;
      }
    }

    public void applayClashReset(int revision)
    {
      foreach (var node in nodes)
      {
        if (node != null && node.instanceCadPart != null && node.instanceCadPart.AccessibleDraw)
        {
          // The revision is stamped before the reset, so a following applayClashStep with this
          // revision applies to these parts.
          if (node.instanceCadPart.dbc is not null)
            node.instanceCadPart.dbc.IsSelectedStatesInHierarchy.Revision = revision;
          THIS.updateObjectsResetClashes(node.instanceCadPart);
        }
      }
    }

    public void getColors(Dictionary<EntityID, Color32> map, int revizion)
    {
      foreach (var node in nodes)
      {
        if (node != null && node.instanceCadPart != null && node.instanceCadPart is InstanceCadPartRegular && node.instanceCadPart.AccessibleDraw)
        {
          var selectedMem = node.instanceCadPart.dbc;
          if (selectedMem.IsSelectedStates.Revision == revizion)
          {
            selectedMem.MakeSelectedStatesInHierarchy();
            THIS.getColors(node.instanceCadPart, map);
          }
        }
      }
    }

    public void SQLiteConnectionInterrupt()
    {
      cad.dbc.SQLiteConnectionInterrupt();
      foreach (var node in nodes)
      {
        if (node is not null and { instanceCadPart: not null, instanceCadPart.AccessibleProps: true })
        {
          node.instanceCadPart.dbc.SQLiteConnectionInterrupt();
        }
      }
    }

    internal void OffsetNodes(Transform_d modelMatrix, Vector3d offset)
    {
      Transform_d CombinedMatrix = cad.CombinedMatrix;
      foreach (NodeModel node in nodes)
      {
        if (node != null && node.instanceCadPart != null)
        {
          ULog.Write(GlobalConfig.LogFlag.Normal, "name: " + node.instanceCadPart.Name);
          // Parts missing from nodes_world_transform keep their previous matrices.
          if (THIS.nodes_world_transform.TryGetValue(node, out SceneTransformInfo info))
          {
            var invCadMatrix = new Transform_d(info.transformCadCS);
            node.instanceCadPart.setMatrices_d(modelMatrix, CombinedMatrix, cad.north_rotation, invCadMatrix, info.sceneCenterViewerCS, offset, info.invisible);
          }
          else
          {
            ULog.Write("ACHTUNG! node not found at nodes_world_transform");
          }
        }
      }
    }

    /// <summary>
    /// Registers the connection of each newly loaded included model as a factory, and clears the
    /// factory slot of any model that has been unloaded.
    /// </summary>
    public void updateAfterLoadUnload()
    {
      for (int i = 0; i < nodes.Length; ++i)
      {
        NodeModel node = nodes[i];
        if (node != null && node.instanceCadPart != null)
        {
          if (node.instanceCadPart.AccessibleProps)
          {
            // Skips models that are already registered, so roots and paths are rebuilt only after
            // a load.
            if (!ReferenceEquals(treeModel.entitiesFactories[node.EntitiesFactoryId], node.instanceCadPart.dbc))
            {
              node.instanceCadPart.dbc.InitEntitiesFactory(node.EntitiesFactoryId, new EntityID(cad.dbc.EntitiesFactoryId, node.id, 0));
              node.instanceCadPart.dbc.InitIFCAttribs(node.ifcEnumAttrib, node.ifcEnumFormat);

              node.instanceCadPart.dbc.userCancelState = treeModel.userCancelState;

              treeModel.entitiesFactories[node.EntitiesFactoryId] = node.instanceCadPart.dbc;

              node.roots.Clear();
              node.instanceCadPart.dbc.try_transaction(sqlc =>
              {
                // Rows with parent 0 are the top-level entities of the included model.
                var rows = sqlc.Table<Hierarhy>().Where(row => row.parent == 0);
                foreach (var row in rows)
                {
                  node.roots.Add(new EntityID(node.EntitiesFactoryId, row.id, 0));
                }

                return ResultInfo.Ok;
              }, false);

              node.instanceCadPart.dbc.entityFactoryPath = cad.dbc.EntityPath(new EntityID(cad.dbc.EntitiesFactoryId, node.id, 0));
            }
          }
          else
          {
            treeModel.entitiesFactories[node.EntitiesFactoryId] = null;
          }
        }
      }
    }

    /// <summary>
    /// scene_box holds either 3 values (centre only) or 6 values (centre, then extents); any other
    /// count leaves both outputs at zero.
    /// </summary>
    private void GetSceneCenterAndExtents(InstanceCadPart icp, out Vector3d sceneCenter, out Vector3d sceneExtents)
    {
      sceneCenter = default;
      sceneExtents = default;

      List<double> scene_box = null;
      if (icp is InstanceCadPartRegular regularPart)
        scene_box = regularPart.cadPart.sceneDef.scene_box;
      else if (icp is InstanceCadPartPointCloud cloudPart)
        scene_box = cloudPart.cadPart.sceneDef.scene_box;
      else if (!icp.Invisible)
      {
        Log.Write($"GetSceneCenterAndExtents: unknown visible InstanceCadPart type: {icp}");
      }

      if (scene_box is not null)
      {
        if (scene_box.Count == 3)
        {
          sceneCenter = new Vector3d(scene_box[0], scene_box[1], scene_box[2]);
          ULog.Write(GlobalConfig.LogFlag.Normal, $"center: {sceneCenter}");
          return;
        }

        if (scene_box.Count == 6)
        {
          sceneCenter = new Vector3d(scene_box[0], scene_box[1], scene_box[2]);
          sceneExtents = new Vector3d(scene_box[3], scene_box[4], scene_box[5]);
          ULog.Write(GlobalConfig.LogFlag.Normal, $"center: {sceneCenter}, extents: {sceneExtents}");
          return;
        }

        Debug.LogWarning($"Unexpected sceneDef.scene_center item count ({scene_box.Count})");
      }
    }

    private void traverseNode(QueryProxy<ValueBlob> itemSceneDataQuery, EntityID entityId, Transform_d world_transform)
    {
      // Children inherit this transform; it is replaced only when the node has its own transform.
      var transform = world_transform;

      using (GlobalConfig.LogFlags.HasFlag(GlobalConfig.LogFlag.Normal)
        ? LogStopwatch.New($"scene factory: {entityId.IdInFactory}")
        : null)
      {
        var valueBlob = itemSceneDataQuery.With(entityId.IdInFactory).FirstOrDefault();
        if (valueBlob?.value is not null)
        {
          VimedTreeNode node = VimedTreeNode.Deserialize(valueBlob.value);
          if (node.transform is not null)
            // Если нет трансформации, используем значение от родителя.
            transform = Transform_d.RelToAbs(world_transform, node.transform);

          var instNode = nodes[entityId.IdInFactory];

          if (instNode.Invisible)
          {
            if (!node.invisible)
              ULog.Write($"VimedTreeNode '{node.DisplayName}' 'invisible' flag not setted");
          }

          if (node.invisible)
          {
            instNode.Invisible = true;
          }

          instNode.uniqueId = (long)node.unique_id;

          instNode.ifcEnumAttrib = node.ifcGuidAttrib;
          instNode.ifcEnumFormat = node.ifcGuidFormat;

          if (instNode.instanceCadPart is not null)
          {
            var name = "";
            // Last segment of node.DisplayName becomes the instanceCadPart name
            var dname = node.DisplayName;
            if (!string.IsNullOrEmpty(dname))
            {
              var splits = dname.Split('\\');
              name = splits[splits.Length - 1];
            }

            instNode.instanceCadPart.Name = name;
            ULog.Write(GlobalConfig.LogFlag.Normal, $"name: {name}");

            GetSceneCenterAndExtents(instNode.instanceCadPart, out var sceneCenter, out var sceneExtents);
            var offset = instNode.instanceCadPart.setMatrices_d(cad.model_matrix_d, cad.CombinedMatrix, cad.north_rotation, transform, sceneCenter, null, node.invisible);
            ULog.Write(GlobalConfig.LogFlag.Normal, $"offset: {offset}");

            // The extents are carried into world space, then made non-negative because a rotation
            // or mirror can flip their signs.
            var extents = cad.model_matrix_d.TransformVector(sceneExtents);
            extents = instNode.instanceCadPart.transform.TransformVector(extents);
            extents.Set(Math.Abs(extents.x), Math.Abs(extents.y), Math.Abs(extents.z));

            // Add throws if the same node is visited twice, so each node must appear only once in
            // the traversal.
            THIS.nodes_world_transform.Add(instNode, new SceneTransformInfo()
            {
              transformCadCS = transform,
              offsetViewerCS = offset,
              sceneExtents = extents,
              sceneCenterViewerCS = sceneCenter, 
              invisible = instNode.Invisible,
            });
          }
          else
          {
            ULog.Write(GlobalConfig.LogFlag.Normal, $"no instanceCadPart");
          }
        }

        // Recursion depth follows the hierarchy depth.
        foreach (var cid in cad.dbc.EntityChildren(entityId))
          traverseNode(itemSceneDataQuery, cid, transform);
      }
    }

    private QueryProxy<ValueBlob> GetSceneDataQueryProxy(SQLiteConnection sqlc)
    {
      var attrib = sqlc.Table<Attrib>().First(row => row.category_name == EntityAttributes.EvvirelSceneNodeDataAttrib.category_name && row.name == EntityAttributes.EvvirelSceneNodeDataAttrib.name);

      string sql = cad.dbc.makeRequestValueBlob(attrib);
      return sqlc.QueryWith<ValueBlob>(sql);
    }

    private QueryProxy<ValueString> GetSceneUidQueryProxy(SQLiteConnection sqlc)
    {
      var attrib = sqlc.Table<Attrib>().First(row => row.category_name == EntityAttributes.EvvirelSceneIdAttrib.category_name && row.name == EntityAttributes.EvvirelSceneIdAttrib.name);

      string sql = cad.dbc.makeRequestValueBlob(attrib);
      return sqlc.QueryWith<ValueString>(sql);
    }

    public bool Init(SceneBuilder THIS, TreeModelScene treeModel, Cad cad)
    {
      this.THIS = THIS;
      this.treeModel = treeModel;
      this.cad = cad;

      // Only the low 32 bits of the project UUID hash are kept, matching the width of cad_id in
      // stored selections.
      cad_hash_uuid = (int)Hash.Int((cad.prj_cad as Document).UUID, 0);

      // The factory id is its index in entitiesFactories, so the registration below must happen at
      // the index that Count gave here.
      cad.dbc.InitEntitiesFactory(treeModel.entitiesFactories.Count, EntityID.Empty);
      cad.dbc.userCancelState = treeModel.userCancelState;

      cad.Name = HeadOriginEvvirelName(new EntityID(EntitiesFactoryId, 1, 0));

      treeModel.entitiesFactories.Add(this);
      treeModel.items.Add(this);

      // The node array is indexed by entity id, so its size is the number of entity states.
      nodes = new NodeModel[cad.dbc.IsSelectedStates.Count];
      IsSelectedHeadStates = new ralveto.Project.Props5.ArrayStates(cad.dbc.IsSelectedStates.Count);

      // the nodes (and the cad parts of their scenes) are read by NodesLoader (com/evvirel/shared/Runtime/SceneBuilder.cs)
      var ret = cad.dbc.try_transaction(sqlc => new NodesLoader { factory = this, cad = cad, THIS = THIS, treeModel = treeModel }.Load(sqlc), false);
#if NODES_READ_HERE // an earlier loop that deserialized the nodes' scene data without keeping them
      ret = cad.dbc.try_transaction(sqlc =>
      {
        var sceneIdProxy = GetSceneUidQueryProxy(sqlc);
        var itemSceneDataQuery = GetSceneDataQueryProxy(sqlc);

        {
          var node = nodes[0] = new EntitiesFactoryHeadNode();
        }

        foreach (var n in sqlc.Table<Hierarhy>())
        {
          bool is_hd = n.parent == 0;
          if (is_hd)
          {
            var node = nodes[n.id] = new EntitiesFactoryHeadNode();
          }
          else
          {
            var itemSceneData = itemSceneDataQuery.With(n.id).FirstOrDefault();

            if (itemSceneData?.value == null)
            {
              Log.Write(GlobalConfig.LogFlag.Normal, $"no scene_node_data for {n.id}");
              continue;
            }

            VimedTreeNode node = VimedTreeNode.Deserialize(itemSceneData.value);
          }
        }

        return ResultInfo.Ok;
      }, false);
#endif

      if (ret.IsOk)
      {
        // Build mapping mapSceneBindUniqueId2Head

        for (int i = 1; i < nodes.Length; i++)
        {
          var node = nodes[i];
          // When uniqueIds are duplicated, the first node wins the mapping.
          if (node.uniqueId == 0 || treeModel.mapSceneBindUniqueId2Head.ContainsKey(node.uniqueId))
            continue;

          treeModel.mapSceneBindUniqueId2Head.Add(node.uniqueId, new EntityID(EntitiesFactoryId, node.id, 0));
        }
      }
      else
      {
        // On failure the factory is removed again, so nothing refers to a half-built model.
        treeModel.entitiesFactories.Remove(this);
        treeModel.items.Remove(this);
      }
      
      return ret.IsOk;
    }
  }
}
