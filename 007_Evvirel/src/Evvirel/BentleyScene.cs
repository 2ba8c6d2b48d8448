/*
 * Collects a DGN model's visible graphic elements into hierarchy objects, then replays the whole
 * list once per level, writing entities, meshes and node data into the scene storage.
 * ExportElements gathers the elements and then calls DistributionObjectsByLayers. A level's entity
 * node is created lazily through LayerCreatingEvent, so a level that no object opens gets no node.
 * Each StartEntity/PushEntity is matched by a DoneEntity, which keeps the entity nesting balanced.
 * Point clouds follow a separate path: native code hands chunks to a static callback, which
 * reaches the current scene through Export and shares the static progress bar.
 */
using System;
using amazon.lib;
using DorviLin;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

using vim;
using vimexp;
using static vimexp.Project;
using Guid = System.Guid;
using static ralveto.Utils;


namespace Evvirel
{
    public class BentleyScene : Scene
    {
        /// <summary>
        /// Writer for the entity hierarchy; Done sets it to null, so any export call made after
        /// Done would fail on it.
        /// </summary>
        private BentleyEntityExport _entityExport;
        
        /// <summary>
        /// Static so that the static point-cloud callback, which native code invokes without an
        /// instance, can report progress and check cancellation; each new scene overwrites it.
        /// </summary>
        private static ProgressBar pb = null;
        /// <summary>
        /// Number of point-cloud chunks received since ExportPointCloudElement last reset it; used
        /// only in the progress text.
        /// </summary>
        private static int m_part_of_pq = 0;
        private string sceneName;
        public string m_docId = null;
        /// <summary>
        /// Set by AddLayertoHierarchy once the current level's node is open;
        /// DistributionObjectsByLayers reads it to decide whether that node must be closed.
        /// </summary>
        private bool isLayerCreated;
        
        public event LayerCreatingDel LayerCreatingEvent;
        public bool IsSceneHasMeshes { get => MeshesCount > 0; }
        public override string SceneName { get { return sceneName; } }

        public BentleyUnitInfo UnitInfo { get; }
        public DgnModel _model = null;

        /// <summary>
        /// Root objects gathered by ExportGraphicElement; the list is kept for the whole scene and
        /// walked again for every level.
        /// </summary>
        private readonly List<HierarchyObject> _hierarchyObjects = new List<HierarchyObject>();

        public BentleyScene(SceneStorageDesc sc, string scene_name,
                            string docId, ProgressBar _pb, DgnModel model) : base(sc, new DefaultUnitInfo())
        {
            _model = model;
            m_docId = docId;
            // A missing box is replaced by an empty one before bbox is taken from it, so bbox is
            // never null here.
            if(sc.node.aabb== null)
                sc.node.aabb=new vim.BoundingBoxXYZ();
            sceneName = scene_name;
            bbox = sc.node.aabb;
            pb = _pb;
            _entityExport = new BentleyEntityExport(sc.EntityStorage);
            // Unit info is read from the model before SetUnits; the point-cloud callback later
            // divides coordinates by its UorPerStorage.
            UnitInfo = BentleyUnitInfo.Create(model);
            SetUnits(UnitInfo);
        }
        /// <summary>
        /// Level currently being distributed; while it is null, AddLayertoHierarchy names the node
        /// "Level 0" instead.
        /// </summary>
        private LevelHandle lhandle = null;
        /// <summary>
        /// Handler for LayerCreatingEvent: opens and pushes an entity node for lhandle and records
        /// that it is open; the matching DoneEntity comes from DistributionObjectsByLayers after
        /// all objects of the level have been placed.
        /// </summary>
        private void AddLayertoHierarchy()
        {
            int id = lhandle == null ? _entityExport.StartEntity("Level 0") : _entityExport.StartEntity(lhandle);
            PushEntity();
            isLayerCreated=true;
        }

        public BentleyEntityExport GetSceneEntity()
        {
            return _entityExport;
        }

        /// <summary>
        /// Raises the event, then removes AddLayertoHierarchy from it. When that is the only
        /// handler, later calls within the same level do nothing, so the level node is opened at
        /// most once. DistributionObjectsByLayers subscribes the handler again for the next level.
        /// </summary>
        public void CreateEventForLayer()
        {
            if (LayerCreatingEvent != null)
            {
                LayerCreatingEvent();
                LayerCreatingEvent -= new LayerCreatingDel(AddLayertoHierarchy);
            }
        }
        
        /// <summary>
        /// Returns true when the user cancels. Point clouds, curves and B-spline curves are skipped
        /// here. Construction-class elements are also dropped when a view is set and its Constructs
        /// flag is off.
        /// </summary>
        public bool ExportElements(DgnModel model, LevelCache levelCache)
        {
            foreach (var element in model.GetGraphicElements())
            {
                if (element is PointCloudElement || element.ElementType == MSElementType.Curve || element.ElementType == MSElementType.BsplineCurve) continue;
                // When PerformStep returns true, DoneEntity is called and the method returns true
                // without distributing anything to levels.
                if (pb.PerformStep("Export: " + element.TypeName))
                {
                    _entityExport.DoneEntity();
                    return true;
                }
                var el = element as DisplayableElement;
                if (el != null)
                {
                    // The display parameters are read only to test the element class.
                    ElementDisplayParameters displayParams = el.GetElementDisplayParameters(false);
                    if (Export.m_view_info != null && Export.m_view_info.ViewFlags.Constructs == false && displayParams.ElementClass == DgnElementClass.Construction)
                        continue;
                }
                if (element.IsValid)
                    ExportGraphicElement(element);
            }
            // Distribution starts only after every element has been collected.
            return DistributionObjectsByLayers(levelCache);
        }

        /// <summary>
        /// For each level, every collected object is checked against it and the level node is
        /// created lazily. Returns true on cancel and false when it finishes.
        /// </summary>
        public bool DistributionObjectsByLayers(LevelCache levelCache)
        {
            // The order of the handles here sets the order of the level nodes in the output.
            foreach (var level in levelCache.GetHandles())
            {
                pb.SetInfo("Export Level " + level.DisplayName, false);
                // Cancellation is checked once per level, not once per object.
                if (pb.isCanceled) return true;
                // lhandle and isLayerCreated are reset for each level, so AddLayertoHierarchy
                // opens a node for this level and not the previous one.
                lhandle = level;
                isLayerCreated = false;
                // The handler is added only when the event is empty, as it is after
                // CreateEventForLayer removed a sole handler; this keeps it from being subscribed
                // twice.
                if (LayerCreatingEvent == null)
                    LayerCreatingEvent += new LayerCreatingDel(AddLayertoHierarchy);
                foreach (var obj in _hierarchyObjects)
                {
                    // Every collected object is checked against every level, in collection order.
                    obj.CheckObjectWithLayer(level);
                }
                // The node is closed only if some object opened it, so an empty level adds nothing
                // to the output.
                if (isLayerCreated)
                {
                    _entityExport.DoneEntity();
                    isLayerCreated = false;
                }
            }
            return false;
        }

        /// <summary>
        /// Called from native code through a function pointer once per chunk: size points, with
        /// pXYZ holding 3*size doubles and pRGB 3*size bytes. Any exception is logged here rather
        /// than propagated into the native caller. Returns 1 when the progress bar is cancelled and
        /// 0 otherwise.
        /// </summary>
        public static int AddChunkOfPointCloudeCallback(IntPtr pXYZ, IntPtr pRGB, int size)
        {
            try
            {
                m_part_of_pq++;
                pb.SetInfo(string.Format("Export part {0} of PointCloud", m_part_of_pq), true);
                var scene = Export.GetScene();
                // Coordinates arrive in UORs; dividing by UorPerStorage converts them to storage
                // units. For example, with 1000 UORs per unit a native x of 2500 becomes 2.5.
                var d = scene.UnitInfo.UorPerStorage;
                double[] xyz = new double[size * 3];
                Marshal.Copy(pXYZ, xyz, 0, size * 3);
                byte[] rgb = new byte[size * 3];
                Marshal.Copy(pRGB, rgb, 0, size * 3);
                Mesh mesh = new Mesh();
                mesh.Colors = new List<double>();
                for (long i = 0; i < size; i++)
                    mesh.AddPoint(new vim.Vector3d(xyz[i * 3] / d, xyz[i * 3 + 1] / d, xyz[i * 3 + 2] / d), true);
                for (long i = 0; i < size * 3; i++)
                    mesh.Colors.Add(rgb[i] / 255.0);
                mesh.SetUpAsPointCloud();
                mesh.End(scene.MaxFarSceneDistScaledSquared);
                // Each chunk becomes its own entity under the current scene's m_pq, reached
                // through Export because this method is static.
                int id = Export.instance.GetCurrentScene()._entityExport.StartEntityPQ(Export.instance.GetCurrentScene().m_pq);
                Export.instance.GetCurrentScene().PushEntity();
                int skinId = mesh.StoreMaterials();
                int meshId = Export.instance.GetCurrentScene().Add(mesh);
                var nodeData = new NodeData()
                {
                    meshId = meshId,
                    meshCount = 1,
                    skinId = skinId,
                    geometryTransform = vim.Transform_d.CreateIdentity(),
                    transform = vim.Transform_d.CreateIdentity()
                };
                nodeData.geometryTransform.Orig = new Vector3d(mesh.vOffset.x, mesh.vOffset.y, mesh.vOffset.z);
                // The node key is the hash of a fresh Guid, because a chunk has no element id.
                Export.instance.GetCurrentScene().AddNodeData(Guid.NewGuid().GetHashCode(), id, nodeData);
                Export.instance.GetCurrentScene()._entityExport.DoneEntity();
            }
            catch (Exception e) 
            {
                Log.Write("Exception occurred during export point cloud in callback: "+e.Message);
            }
            return pb.isCanceled ? 1 : 0;
        }

        /// <summary>
        /// Sets m_pq and resets the chunk counter before native code starts calling back. The
        /// delegate is held in a local and kept alive with GC.KeepAlive until the native call
        /// returns, so the function pointer stays valid for the whole call.
        /// </summary>
        public void ExportPointCloudElement(PointCloudQuery pq)
        {
            try
            {
                m_pq = pq;
                m_part_of_pq = 0;
                AddChunkOfPointCloudeDelegat guard = AddChunkOfPointCloudeCallback;
                int size = GetPointCloudBuffer(pq.GetNativeElementRef(), Marshal.GetFunctionPointerForDelegate(guard));
                GC.KeepAlive(guard);
            }
            catch (Exception e)
            {
                Log.Write("Exception occurred during export point cloud: " + e.Message);
            }
        }
        /// <summary>
        /// The query whose chunks are being exported; the static callback reads it through the
        /// current scene.
        /// </summary>
        public PointCloudQuery m_pq = null;
        /// <summary>
        /// Only visible graphic elements that Export reports as selected are kept; each becomes a
        /// root HierarchyObject with no parent.
        /// </summary>
        public void ExportGraphicElement(Element element)
        {
            if (element.IsGraphics && !element.IsInvisible && Export.isElementSelected(element))
            {
                HierarchyObject obj = new HierarchyObject(element, null);
                _hierarchyObjects.Add(obj);
            }
        }

        /// <summary>
        /// Writes one object and its children for a single level. Mesh objects are written only on
        /// their own level. A non-mesh object becomes a group node with its own transform: it is
        /// opened before its children and closed after them.
        /// </summary>
        public void AddPieceOfScene(HierarchyObject HObject, LevelHandle levelHandle)
        {
            int paramsID = 0;

            var hasPolyMesh = HObject.PolyMesh?.NumPoints > 0;
            var hasLineMesh = HObject.LineMesh?.NumPoints > 0;
            var isMesh = hasPolyMesh || hasLineMesh;
            
            // A mesh object on another level is skipped together with its children. A non-mesh
            // object continues only if HasLevelInside finds the level within it.
            if (isMesh && (LevelId)HObject.LevelId != levelHandle.LevelId)
                return;
            if (!HObject.HasLevelInside(levelHandle))
                return;

            var path = HObject.GetPath();
            // The group entity is opened here, but its node data and DoneEntity come only after
            // the children, so the children nest inside it.
            if (!isMesh)
            {
                paramsID = _entityExport.StartEntity(HObject.Element, path);
                PushEntity();
            }

            // A polygon mesh gets its own entity, and its node is keyed by the hash of the element
            // id. Orig is set from the mesh's vOffset, while transform stays at identity.
            if (hasPolyMesh && (LevelId)HObject.LevelId == levelHandle.LevelId)
            {
                var id = _entityExport.StartEntity(HObject.Element, path);
                PushEntity();
                int skinId = HObject.PolyMesh.StoreMaterials();
                int meshId = Add(HObject.PolyMesh);
                var nodeData = new NodeData()
                {
                    meshId = meshId,
                    meshCount = 1,
                    skinId = skinId,
                    geometryTransform = vim.Transform_d.CreateIdentity(),
                    transform = vim.Transform_d.CreateIdentity()
                };
                nodeData.geometryTransform.Orig = new Vector3d(HObject.PolyMesh.vOffset.x, HObject.PolyMesh.vOffset.y, HObject.PolyMesh.vOffset.z);
                AddNodeData(HObject.Element.ElementId.GetHashCode(), id, nodeData);
                _entityExport.DoneEntity();
            }

            if (hasLineMesh && (LevelId)HObject.LevelId == levelHandle.LevelId)
            {
                var id = _entityExport.StartEntity(HObject.Element, path);
                PushEntity();
                int skinId = HObject.LineMesh.StoreMaterials();
                int meshId = Add(HObject.LineMesh);
                var nodeData = new NodeData()
                {
                    meshId = meshId,
                    meshCount = 1,
                    skinId = skinId,
                    geometryTransform = vim.Transform_d.CreateIdentity(),
                    transform = vim.Transform_d.CreateIdentity()
                };
                nodeData.geometryTransform.Orig = new Vector3d(HObject.LineMesh.vOffset.x, HObject.LineMesh.vOffset.y, HObject.LineMesh.vOffset.z);
                // The line mesh key is the element id hash plus 1, so it differs from the polygon
                // mesh node of the same element.
                AddNodeData(HObject.Element.ElementId.GetHashCode() + 1, id, nodeData);
                _entityExport.DoneEntity();
            }

            // Children are visited for mesh objects too, using the same level.
            foreach (var child in HObject.Children)
            {
                AddPieceOfScene(child, levelHandle);
            }

            // Closes the group entity opened before the children. A meshId and skinId of -1 with a
            // meshCount of 0 give a node without geometry.
            if (!isMesh)
            {
                var nodeData = new NodeData()
                {
                    meshId = -1,
                    meshCount = 0,
                    skinId = -1,
                    geometryTransform = vim.Transform_d.CreateIdentity(),
                    transform = HObject.Transform
                };
                AddNodeData(HObject.Element.ElementId.GetHashCode(), paramsID, nodeData);
                _entityExport.DoneEntity();
            }
        }

        /// <summary>
        /// The null-conditional call makes a second Done do nothing.
        /// </summary>
        public void Done()
        {
            _entityExport?.Done();
            _entityExport = null;
        }

        /// <summary>
        /// Adds a single node with a room mesh and one material, keyed by the constant 1.
        /// CalculateGuid runs after the material id is added to the linker, so the guid covers that
        /// material.
        /// </summary>
        public void CreateFakeObject()
        {
            var skinDesc = new vim.Vimexp2.vMaterialLinker();
            vim.Vimexp2.vMesh roomMesh = vim.Vimexp2.vMesh.CreateRoomMesh(new Mesh(), MaxFarSceneDistScaledSquared);
            MaterialDesc md = new MaterialDesc(1);
            skinDesc.data.materials.Add(md.Id);
            skinDesc.CalculateGuid();
            Add(md);
            int paramsID = _entityExport.StartFakeEntity();
            PushEntity();
            var nodeData = new NodeData()
            {
                meshId = Add(roomMesh),
                meshCount = 1, // we have only one geometry
                skinId = Add(skinDesc),
                geometryTransform = vim.Transform_d.CreateIdentity(),
                transform = vim.Transform_d.CreateIdentity()
            };
            AddNodeData(1, paramsID, nodeData);
            _entityExport.DoneEntity();

        }

    /// <summary>
    /// Cdecl and this exact signature must match how GetPointCloudBuffer invokes the callback
    /// pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int AddChunkOfPointCloudeDelegat(IntPtr pXYZ, IntPtr pRGB, int size);

#pragma warning disable //this is a complicated part with calls from the native code 
        [DllImport("Evvirel.Bentley.Native.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool ElementToApproximateFacets(IntPtr elementH);

        /// <summary>
        /// Takes the native element reference and the callback pointer produced from
        /// AddChunkOfPointCloudeDelegat.
        /// </summary>
        [DllImport("Evvirel.Bentley.Native.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetPointCloudBuffer(IntPtr elementRef, IntPtr callback);
    }
}
#pragma warning restore
