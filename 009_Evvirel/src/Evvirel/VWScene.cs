using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using ralveto.db;
using vim;
using vim.Vimexp2;
using vimexp;

namespace Evvirel
{
    // Written from their callers (VWBridge5, Export, VSHEETS, ViewPoints, VWEntityExport) in the shape
    // the Archicad bridge (021 Scene, Mesh, MaterialDesc, EvvirelIdGenerator) has: the scene part the
    // Vectorworks plug-in streams its meshes into, in millimetres, grouped by story.

    /// <summary>The result codes Export.Close reads as amazon.lib.Result.</summary>
    enum BaseResult
    {
        Exception = amazon.lib.Result.Exception,
    }

    /// <summary>Vectorworks sends lengths in millimetres.</summary>
    internal sealed class VectorworksUnitInfo : UnitInfo
    {
        public VectorworksUnitInfo() : base(Units.vim_mm)
        {
        }
    }

    /// <summary>OnMesh: one object. Vertices are x,y,z triples (millimetres, z up), triangles index them;
    /// the colour is 0-255 RGB; properties are the object's data ("Category&gt;Prop" or plain keys).</summary>
    public class JMeshSerial
    {
        public JProperty[] PROPS { get; set; }
        public double[] VERTICES { get; set; }
        public int[] TRIANGLES { get; set; }
        public string MATERIAL { get; set; }
        public int[] COLOR { get; set; }
        public double TRANSPARENCY { get; set; }
    }

    public class MaterialDesc : SceneMaterial
    {
        /// <summary>Image files already merged into a texture during this export; reset on startup and before each export.</summary>
        public static HashSet<string> m_merged_images = new HashSet<string>();

        public MaterialDesc(string name, int[] color, double transparency)
        {
            data.name = string.IsNullOrEmpty(name) ? "Evvirel_Default" : name;
            data.diffuse_color = color != null && color.Length >= 3
                ? new Vector3 { x = color[0] / 255.0f, y = color[1] / 255.0f, z = color[2] / 255.0f }
                : new Vector3 { x = 0.7f, y = 0.7f, z = 0.7f };
            data.transparency = (float)transparency;
            data.material_type = data.transparency > 0.01f ? 4 : 0; // transparent or standard, as the Archicad bridge sets them
            data.scale = new Vector2 { x = 1, y = 1 };
            var sb = new StringBuilder(data.name);
            sb.Append(data.diffuse_color.x).Append(data.diffuse_color.y).Append(data.diffuse_color.z).Append(data.transparency);
            Id = vimexp.Utils.IntToGUID((uint)sb.ToString().GetHashCode());
        }
    }

    public class Mesh : vMesh
    {
        /// <summary>The object's properties by key; "LevelName" names its story, "name" its display name.</summary>
        public readonly Dictionary<string, string> m_porps = new Dictionary<string, string>();
        public readonly List<MaterialDesc> _skinMaterials = new List<MaterialDesc>();

        public Mesh(JMeshSerial m, double maxFarSceneDistSq)
        {
            if (m.PROPS != null)
                foreach (var p in m.PROPS)
                    if (p.KEY != null)
                        m_porps[p.KEY] = p.VAL ?? string.Empty;

            // Millimetres with z up become the scene's feet with y up (x and the CAD y negated, as
            // the sheets and viewpoints of this bridge do).
            const double mmPerFoot = 304.8;
            var v = m.VERTICES ?? new double[0];
            for (int i = 0; i + 2 < v.Length; i += 3)
                AddPoint(-v[i] / mmPerFoot, v[i + 2] / mmPerFoot, -v[i + 1] / mmPerFoot, true);
            var t = m.TRIANGLES ?? new int[0];
            foreach (var idx in t)
                Indexes.Add((uint)idx);

            _skinMaterials.Add(new MaterialDesc(m.MATERIAL, m.COLOR, m.TRANSPARENCY));
            data.surfaces.Add(new SurfaceDef { first_face = 0, face_count = t.Length / 3 });

            CheckFarMesh(maxFarSceneDistSq);
            CalculateGuid(0);
        }

        /// <summary>Adds the materials to the scene part and a linker in surface order; returns the linker's index.</summary>
        public int StoreMaterials()
        {
            var linker = new vMaterialLinker();
            foreach (var material in _skinMaterials)
                Export.CurrentScenePart.Add((SceneMaterial)material);
            linker.SetMaterials(_skinMaterials);
            return Export.CurrentScenePart.Add(linker);
        }
    }

    /// <summary>
    /// Collects meshes by story, the stories and the grids, then writes them as a story &gt; object
    /// entity tree in SaveObjects.
    /// </summary>
    class Scene : vimexp.Scene
    {
        public Dictionary<string, List<Mesh>> m_meshes { get; } = new Dictionary<string, List<Mesh>>();
        public override string SceneName { get; }
        private VWEntityExport _entityExport;
        private LevelDefCollection m_levels;
        private GridDefCollection m_grids;

        public Scene(Project.SceneStorageDesc sc) : base(sc, new VectorworksUnitInfo())
        {
            if (sc.node.aabb == null)
                sc.node.aabb = new vim.BoundingBoxXYZ();
            bbox = sc.node.aabb;
            if (sc.EntityStorage != null)
                _entityExport = new VWEntityExport(sc.EntityStorage);
            SceneName = sc.node.DisplayName;
        }

        /// <summary>Finishes the entity export once.</summary>
        public void Done()
        {
            _entityExport?.Done();
            _entityExport = null;
        }

        public void AddLevels(LevelDefCollection levels)
        {
            m_levels = levels;
        }

        /// <summary>OnGrids: each grid line's two end points in millimetres (z up).</summary>
        public void AddGrids(string json_source)
        {
            var jGrids = JsonSerializer.Deserialize<JGridsSerial>(json_source);
            if (jGrids?.GRIDS == null || jGrids.GRIDS.Length == 0)
                return;
            const double mmPerFoot = 304.8;
            m_grids = new GridDefCollection { grids = new List<vim.GridDef>() };
            foreach (var g in jGrids.GRIDS)
            {
                m_grids.Add(new vim.GridDef
                {
                    name = g.LABEL,
                    start = new Vector3(-(float)(g.P0X / mmPerFoot), 0f, -(float)(g.P0Y / mmPerFoot)),
                    end = new Vector3(-(float)(g.P1X / mmPerFoot), 0f, -(float)(g.P1Y / mmPerFoot))
                });
            }
        }

        /// <summary>Stores the stories and grids of the document with the scene part.</summary>
        public void AddLevelAndGridsToProject()
        {
            if (_entityExport != null && (m_levels != null || m_grids != null))
                _entityExport.StoreLevels(SceneName, m_levels ?? new LevelDefCollection { levels = new List<LevelDef>() }, m_grids);
        }

        public void AddMesh(string level, Mesh mesh)
        {
            level = string.IsNullOrWhiteSpace(level) ? "NoLevel" : level;
            if (!m_meshes.TryGetValue(level, out var list))
                m_meshes.Add(level, list = new List<Mesh>());
            list.Add(mesh);
        }

        /// <summary>Each story and each object is one entity; every StartEntity is paired with one DoneEntity.</summary>
        public void SaveObjects()
        {
            foreach (var level in m_meshes)
            {
                _entityExport.StartEntity(level.Key);
                PushEntity();
                foreach (var mesh in level.Value)
                {
                    int entId = _entityExport.StartEntity(mesh);
                    PushEntity();
                    int skinId = mesh.StoreMaterials();
                    int meshId = base.Add(mesh);
                    var nd = new vimexp.NodeData
                    {
                        meshId = meshId,
                        meshCount = 1,
                        skinId = skinId,
                        geometryTransform = Transform_d.CreateIdentity(),
                        transform = Transform_d.CreateIdentity()
                    };
                    nd.geometryTransform.Orig = new Vector3d(mesh.vOffset.x, mesh.vOffset.y, mesh.vOffset.z);
                    AddNodeData(mesh.Id.GetHashCode(), entId, nd);
                    _entityExport.DoneEntity();
                }
                _entityExport.DoneEntity();
            }
        }
    }

    /// <summary>
    /// Keeps a stack of entity paths that follows the story &gt; object hierarchy; an object's path is
    /// its "ID" property (the Vectorworks object UUID) when it has one.
    /// </summary>
    public class EvvirelIdGenerator
    {
        private readonly EntityStorage _entityStorage;
        private readonly Stack<EntityPath> _paths = new Stack<EntityPath>();

        private EvvirelIdGenerator(EntityStorage entityStorage)
        {
            _entityStorage = entityStorage;
        }

        public static EvvirelIdGenerator Create(EntityStorage entityStorage)
        {
            return new EvvirelIdGenerator(entityStorage);
        }

        public void PushPathItemFor(int itemId, string story)
        {
            Push(itemId, HierarchyNodeType.Story, null, EntityPath.CreateFromName(string.IsNullOrEmpty(story) ? "Entity" : story));
        }

        public void PushPathItemFor(int itemId, Mesh mesh)
        {
            mesh.m_porps.TryGetValue("ID", out var id);
            var parent = _paths.Count > 0 ? _paths.Peek() : null;
            EntityPath path = id != null
                ? (parent != null ? parent.AppendAuthoringToolId(id) : EntityPath.CreateFromAuthoringToolId(id))
                : (parent != null ? parent.AppendName("Entity") : EntityPath.CreateFromName("Entity"));
            Push(itemId, HierarchyNodeType.Entity, id, path);
        }

        private void Push(int itemId, HierarchyNodeType nodeType, string authoringToolId, EntityPath path)
        {
            _entityStorage.StoreEvvirelParams(itemId, nodeType, authoringToolId, path);
            _paths.Push(path);
        }

        public void PopPathItem()
        {
            _paths.Pop();
        }
    }
}
