// Written from their callers (skAddin5, Mesh5, EvvirelIdGenerator): the COM face the SketchUp Ruby/C
// extension calls on skAddin5, the events it listens to, and the scene part the streamed model goes
// into (the Archicad bridge's 021 Scene/VSHEETS/ViewPoints are the model for these).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ralveto.db;
using vim;
using vimexp;

namespace Beldelin
{
    /// <summary>Raised to SketchUp: 10 asks it to stream the model (OnExport5Event) or tells it the export was cancelled (OnCancel5Event).</summary>
    [ComVisible(true)]
    public delegate void EventDel5(int code);

    /// <summary>Raised to SketchUp to show an issue: the argument is the switchback request as JSON.</summary>
    [ComVisible(true)]
    public delegate void EventDelA(object data);

    /// <summary>The events SketchUp subscribes to on skAddin5.</summary>
    [ComVisible(true)]
    [Guid("A1C4E5D2-38B0-4F0E-9D3B-5C6A7E8F9A11")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface UserEvents
    {
        void OnExport5Event(int code);
        void OnCancel5Event(int code);
        void OnIssue3dEvent(object data);
    }

    /// <summary>The members SketchUp calls on skAddin5.</summary>
    [ComVisible(true)]
    [Guid("A1C4E5D2-38B0-4F0E-9D3B-5C6A7E8F9A12")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IskAddin5
    {
        void OnStartUp5(string version_number);
        void OnOpen5(string path);
        void OnButtonExport5(int number_faces_in_model, Int64 shadowinfo, Double Latitude, Double Longitude, Double NorthAngle);
        void OnLinkSettings5();
        void OnIssueTrecker5();
        void OnNewIssue5(Object data_path, Object data_cam, Object data_sel);
        void OnQuit5();
        void dll_CreatePositionComponent(object obj_transform, object obj_name, Int32 entityID);
        void dll_PopTransform(Int32 entityID);
        bool dll_hasMaterial(string material_name);
        void dll_AddMaterial(Object obj_material);
        void dll_AddCamera(Object obj_pos, Object obj_dir, Object obj_up, Int64 shadowinfo);
        void dll_AddFace(Int32 polygon_count, Object obj_face, string def_guid);
        void dll_Finish();
        void dll_CreateImage(string filename, Object obj_img, Object obj_transf);
        void dll_CreateLight(Object obj_light, string s_guid);
        void dll_CreateViewpoints(object obj_viewpoints);
        void dll_CreatePreview(string jpg_preview);
        string GetLocalizedString(string key);
        void ChangeLanguage(string language_id);
        int ProgressBar(string message, int progress, int command);
    }

    /// <summary>The material kinds Mesh5 sets in data.material_type (the Archicad bridge writes 4 for transparent).</summary>
    public enum SceneMaterialTypes : uint
    {
        Standard = 0,
        Transparent = 4,
    }

    /// <summary>The menu and tool-tip texts SketchUp shows (GetLocalizedString).</summary>
    static class Resources
    {
        public static string ProductName => "Evvirel";
        public static string ExportToBeldelin => "Export to Beldelin";
        public static string IssueTracker => "Issue Tracker";
        public static string Menu_NewIssue => "New Issue";
        public static string LinkSettings => "Link Settings";
        public static string Menu_Help => "Help";
        public static string OpenIssueTracker => "Open Issue Tracker";
        public static string Menu_NewIssueTooltip => "Create a new issue from the current view";
    }

    /// <summary>SketchUp's internal length unit is the inch.</summary>
    internal sealed class SketchUpUnitInfo : UnitInfo
    {
        public SketchUpUnitInfo() : base(Units.vim_in)
        {
        }
    }

    /// <summary>Writes the names of the model and of its groups/components to the entity storage and keeps
    /// the id-generator path in step with StartEntity and DoneEntity.</summary>
    public sealed class SketchUpEntityExport : EntityExport
    {
        private readonly EvvirelIdGenerator _evvirelIdGenerator;

        private SketchUpEntityExport(EntityStorage storage) : base(storage)
        {
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
        }

        public static SketchUpEntityExport Create(EntityStorage storage) => new SketchUpEntityExport(storage);

        public void ExportEntityAttributes(int nodeId, SKP_Project project)
        {
            storage.AddAttribute(nodeId, EntityAttributes.NwNameAttrib, Path.GetFileNameWithoutExtension(project.path ?? string.Empty));
            storage.AddAttribute(nodeId, EntityAttributes.NwSourceFileNameAttrib, project.path ?? string.Empty);
        }

        public int StartEntity(SKP_H skp)
        {
            int id = base.StartEntity();
            storage.AddAttribute(id, EntityAttributes.NwNameAttrib, string.IsNullOrEmpty(skp.name) ? "Entity" : skp.name);
            storage.AddAttribute(id, EntityAttributes.NwTypeAttrib, skp.type.ToString());
            _evvirelIdGenerator?.PushPathItemFor(id, skp);
            return id;
        }

        public new void DoneEntity()
        {
            base.DoneEntity();
            _evvirelIdGenerator?.PopPathItem();
        }
    }

    /// <summary>
    /// The scene part SketchUp streams into: groups/components (CreateHierComponent .. CloseHierComp)
    /// nest, faces of one definition make one mesh (AddFace .. CloseCurrentMesh), in inches with z up.
    /// </summary>
    public class Scene : vimexp.Scene
    {
        public Dictionary<string, MaterialDesc> m_materials { get; } = new Dictionary<string, MaterialDesc>();
        public MaterialDesc m_mat;
        public string m_sk_def_active = string.Empty;
        public override string SceneName { get; }
        private SketchUpEntityExport _entityExport;
        private Mesh m_mesh;
        private MaterialDesc m_meshLastMat;
        private readonly Stack<(int entityId, Transform_d world)> m_hier = new Stack<(int entityId, Transform_d world)>();

        public Scene(Project.SceneStorageDesc sc) : base(sc, new SketchUpUnitInfo())
        {
            if (sc.node.aabb == null)
                sc.node.aabb = new vim.BoundingBoxXYZ();
            bbox = sc.node.aabb;
            if (sc.EntityStorage != null)
                _entityExport = SketchUpEntityExport.Create(sc.EntityStorage);
            SceneName = sc.node.DisplayName;
        }

        Transform_d CurrentWorld => m_hier.Count > 0 ? m_hier.Peek().world : Transform_d.CreateIdentity();

        /// <summary>A group or component instance: its 4x4 transformation (16 doubles, column-major as
        /// SketchUp's Transformation#to_a gives it) and its name.</summary>
        public void CreateHierComponent(object obj_transform, object obj_name, int entityID)
        {
            var local = Transform_d.CreateIdentity();
            if (obj_transform is Array t && t.Length >= 16)
            {
                double v(int i) => Convert.ToDouble(t.GetValue(i));
                local.BasisX = new Vector3d(v(0), v(1), v(2));
                local.BasisY = new Vector3d(v(4), v(5), v(6));
                local.BasisZ = new Vector3d(v(8), v(9), v(10));
                local.Orig = new Vector3d(v(12), v(13), v(14));
            }
            var world = Transform_d.RelToAbs(CurrentWorld, local);
            int id = _entityExport.StartEntity(new SKP_H { entityID = entityID, name = obj_name as string, type = HierarchyNodeType.Group });
            PushEntity();
            m_hier.Push((id, world));
        }

        public void CloseHierComp()
        {
            if (m_hier.Count == 0)
                return;
            m_hier.Pop();
            _entityExport.DoneEntity();
        }

        public void AddFace(int polygon_count, object obj_face, string def_guid)
        {
            if (m_mesh == null)
            {
                m_mesh = new Mesh();
                m_meshLastMat = null;
            }
            var mat = m_mat ?? GetDefault();
            bool same = m_meshLastMat == mat && m_mesh.data.surfaces.Count > 0;
            if (!same)
                m_mesh._skinMaterials.Add(mat);
            m_meshLastMat = mat;
            m_mesh.AddFace(polygon_count, obj_face, def_guid, same);
            m_sk_def_active = def_guid;
        }

        MaterialDesc GetDefault()
        {
            if (!m_materials.TryGetValue("default", out var mat))
                m_materials.Add("default", mat = new MaterialDesc());
            return mat;
        }

        /// <summary>Stores the faces collected since the last call as one mesh of the current group.</summary>
        public void CloseCurrentMesh(int entityID)
        {
            var mesh = m_mesh;
            m_mesh = null;
            if (mesh == null || mesh.NumPoints == 0)
                return;
            mesh.Close(MaxFarSceneDistScaledSquared);
            StoreMesh(mesh, entityID, CurrentWorld);
        }

        /// <summary>An image entity: a textured rectangle (width, height, normal) placed by its transformation.</summary>
        public void CreateImage(string filename, object obj_img, object obj_transf)
        {
            var mesh = new Mesh(obj_img as Array, MaxFarSceneDistScaledSquared);
            mesh._skinMaterials.Add(new MaterialDesc(filename));
            var local = Transform_d.CreateIdentity();
            if (obj_transf is Array t && t.Length >= 16)
            {
                double v(int i) => Convert.ToDouble(t.GetValue(i));
                local.BasisX = new Vector3d(v(0), v(1), v(2));
                local.BasisY = new Vector3d(v(4), v(5), v(6));
                local.BasisZ = new Vector3d(v(8), v(9), v(10));
                local.Orig = new Vector3d(v(12), v(13), v(14));
            }
            int id = _entityExport.StartEntity(new SKP_H { entityID = 0, name = Path.GetFileName(filename), type = HierarchyNodeType.Entity });
            PushEntity();
            StoreMesh(mesh, 0, Transform_d.RelToAbs(CurrentWorld, local), id);
            _entityExport.DoneEntity();
        }

        void StoreMesh(Mesh mesh, int entityID, Transform_d world, int? entityId = null)
        {
            int skinId = mesh.StoreMaterials();
            int meshId = base.Add(mesh);
            var nd = new vimexp.NodeData
            {
                meshId = meshId,
                meshCount = 1,
                skinId = skinId,
                geometryTransform = Transform_d.CreateIdentity(),
                transform = world
            };
            nd.geometryTransform.Orig = new Vector3d(mesh.vOffset.x, mesh.vOffset.y, mesh.vOffset.z);
            int owner = entityId ?? (m_hier.Count > 0 ? m_hier.Peek().entityId : 0);
            AddNodeData(mesh.Id.GetHashCode() ^ entityID, owner, nd);
        }

        /// <summary>Finishes the entity export once.</summary>
        public void Done()
        {
            while (m_hier.Count > 0)
                CloseHierComp();
            _entityExport?.Done();
            _entityExport = null;
        }
    }

    /// <summary>The SketchUp scenes (pages) as viewpoints; sheets come from no other source here.</summary>
    public class VSHEETS : ralveto.PlansExporter
    {
        public VSHEETS(vimexp.Project project) : base(project) { }

        public override string SheetCategoryName => "Scene";

        public override string SheetExt { get => ".pdf"; protected set { } }
    }

    public static class Viewpoints
    {
        /// <summary>The scenes of the model: one array per scene of its name, then eye, target direction
        /// and up (9 doubles, inches, z up); the first scene is the home view.</summary>
        public static void CreateViewpoints(object obj_viewpoints, VSHEETS vsheets)
        {
            if (!(obj_viewpoints is Array scenes) || vsheets == null)
                return;
            foreach (var s in scenes)
            {
                if (!(s is Array a) || a.Length < 10)
                    continue;
                double v(int i) => Convert.ToDouble(a.GetValue(i));
                // inches to feet, z up to y up
                var camera = new CameraTransform5
                {
                    position = new Vector3d(v(1) / 12.0, v(3) / 12.0, -v(2) / 12.0),
                    forward = new Vector3((float)v(4), (float)v(6), -(float)v(5)),
                    up = new Vector3((float)v(7), (float)v(9), -(float)v(8)),
                    type = CameraTransform5.CameraType.Perspective,
                    fov = 45,
                    viewToWorldScale = 1.0f
                };
                var name = a.GetValue(0) as string ?? "Scene";
                var vp = new SViewPoint5Import { name = name, guid = name, camera = camera, sections = new List<SPlane5>() };
                if (vsheets.Viewpoints5.viewpoints == null || vsheets.Viewpoints5.viewpoints.Count == 0)
                    vsheets.Viewpoints5.homeGuid = vp.guid;
                vp.SetBindingData(Export.CurrentScenePart.BindData);
                vsheets.Add(vp);
            }
        }
    }
}
