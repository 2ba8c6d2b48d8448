/*
 * Builds an RVM scene in which groups become nested entities, tracked on a static stack of name
 * and JSON pairs, and meshes become node data on the current entity. StartGroup opens an entity,
 * advances progress and pushes the group, while EndGroup pops it and closes the entity.
 * AddGeometry closes a mesh, wraps it in its own geometry entity when needed, and stores its line
 * and triangle meshes with their materials while growing the bounding box. Each new Scene replaces
 * the static stack, which RVMEntityExport and the id generator also read.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using Evvirel;

using LitJson;
using System.Globalization;

using vim;
using vimexp;
using Guid = System.Guid;
using BoundingBoxXYZ = vim.BoundingBoxXYZ;


namespace ImportRVM
{
    public enum ActionType
    {
        beginFile,
        beginModel,
        biginGroup,
        CObject,
        Geometry,
    };

    public class Scene : vimexp.Scene
    {
        static public readonly object balanceLock = new object();
        static public readonly object hierLock = new object();

        readonly List<LevelDef> m_levels;
        readonly GridDefCollection m_grids;

        RVMEntityExport _entityExport;
        readonly CultureInfo m_culture = new CultureInfo("en-US");
        readonly double m_scale = 1;

        string sceneName;


        /// <summary>
        /// Static and recreated by each constructor. Keys are the group names taken at push time.
        /// </summary>
        static public Stack<KeyValuePair<string, JsonData>> group_stack;
        ProgressBar exportProgress;

        public Scene(Project.SceneStorageDesc sc, ProgressBar _pb) : base(sc, new RvmUnitInfo())
        {
            exportProgress = _pb;
            group_stack = new Stack<KeyValuePair<string, JsonData>>();

            // A missing box is created so the bounding box has a value to grow.
            if (sc.node.aabb == null)
                sc.node.aabb = new BoundingBoxXYZ();

            bbox = sc.node.aabb;
            m_levels = new List<LevelDef>();
            _entityExport = new RVMEntityExport(sc.EntityStorage);
            sceneName = sc.node.DisplayName;
            Log.Write($@"mesh storage path = '{sc.MeshStorage.FilePath}'");
        }

        public Stack<KeyValuePair<string, JsonData>> GetGroupStack()
        {
            return group_stack;
        }

        /// <summary>
        /// Depth equals the number of open groups.
        /// </summary>
        public static int GetLevel()
        {
            return group_stack.Count;
        }

        /// <summary>
        /// Closes one entity per group still on the stack.
        /// </summary>
        public void CheckClosedEntities()
        {
            while(group_stack.Count > 0)
            {
                _entityExport.DoneEntity();
                group_stack.Pop();
            }
        }

        public void StartModel()
        {
        }

        /// <summary>
        /// Holds -1 after a group or wrapper ends, which makes the next geometry get its own entity
        /// unless per-part mode already forces one.
        /// </summary>
        int m_products_count;
        int m_currentId;

        public void StartGroup(JsonData data, bool hasGeometry, Dictionary<string, string> attProps)
        {
            // StartEntity sets current_group_name, so the progress step and the stack entry use
            // this group's name.
            m_currentId = hasGeometry ? _entityExport.StartEntity(data, ActionType.CObject, attProps) : _entityExport.StartEntity(data, ActionType.biginGroup, attProps);
            PushEntity();
            
            exportProgress.PerformStep(RVMEntityExport.current_group_name);
            
            // The push comes after StartEntity, so the id generator sees only ancestor groups.
            group_stack.Push(new KeyValuePair<string, JsonData>(RVMEntityExport.current_group_name, data));
        }

        public void EndGroup()
        {
            // current_group_name is not restored here, so the log shows the name of the last group
            // started.
            m_currentId = -1;
            Log.Write($"Entity ended: {RVMEntityExport.current_group_name}");
            group_stack.Pop();
            _entityExport.DoneEntity();
        }

        /// <summary>
        /// The mesh is closed before its lines mesh is taken. With per-part mode on, or after a
        /// group end, the geometry is wrapped in its own entity.
        /// </summary>
        public void AddGeometry(Mesh mesh)
        {
            mesh.CloseMesh(MaxFarSceneDistScaledSquared);
            bool bCreateGroup;
            if (RVMLoader.bCreateAdditionalGeometryNodes.HasValue && RVMLoader.bCreateAdditionalGeometryNodes.Value)
                bCreateGroup = true;
            else
                bCreateGroup = m_currentId == -1;

            if (bCreateGroup)
            {
                m_currentId = _entityExport.StartEntity(null, ActionType.Geometry, null);
                PushEntity();
            }

            // A lines mesh exists only in lines-topology mode; it is stored before the triangles,
            // each with its own material linker.
            var lines = mesh.GetLinesMesh(MaxFarSceneDistScaledSquared);
            if (lines != null)
            {
                lines.CloseMesh(MaxFarSceneDistScaledSquared);
                var skinId = lines.StoreMaterials();
                var lines_msh_id = Add(lines);

                var nodeDataLines = new NodeData
                {
                    meshId = lines_msh_id,
                    meshCount = 1,
                    skinId = skinId,
                    geometryTransform = Transform_d.CreateIdentity(),
                    transform = Transform_d.CreateIdentity()
                };
                // The node key is a hash of a new Guid string, and the node is attached to
                // m_currentId.
                AddNodeData(Guid.NewGuid().ToString().GetHashCode(), m_currentId, nodeDataLines);
                AddBBoxPoint(lines, nodeDataLines?.transform);
            }


            // Triangles are stored only if the mesh has points.
            if (mesh.NumPoints > 0)
            {
                var skinId = mesh.StoreMaterials();
                var msh_id = Add(mesh);

                var nodeData = new NodeData
                {
                    meshId = msh_id,
                    meshCount = 1,
                    skinId = skinId,
                    geometryTransform = Transform_d.CreateIdentity(),
                    transform = Transform_d.CreateIdentity()
                };

                AddNodeData(Guid.NewGuid().ToString().GetHashCode(), m_currentId, nodeData);
                AddBBoxPoint(mesh, nodeData?.transform);
            }
            Log.Write("Current entity: {0}, id = {1}", RVMEntityExport.current_group_name, m_currentId.ToString());

            // The wrapper entity is closed and the id reset, so later geometry does not attach to
            // it.
            if (bCreateGroup)
            {
                _entityExport.DoneEntity();
                m_currentId = -1;
            }
        }

        public void Done()
        {
            _entityExport.Done();
            _entityExport = null;
        }

        /// <summary>
        /// m_scale is fixed at 1, so the division leaves the box unchanged.
        /// </summary>
        public void Close()
        {
            bbox.maxPt = bbox.maxPt /m_scale;
            bbox.minPt = bbox.minPt /m_scale;
            Log.Write($@"Scene box MaxPt: {bbox.maxPt}, minPt: {bbox.minPt}");

        }
    }
}
