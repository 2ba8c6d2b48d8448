/*
 * Turns AutoCAD and Civil 3D entities into meshes, materials, textures and node data for the
 * current vimexp scene. AutoCADScene picks a path for each entity type and lets the entity draw
 * itself into a Cmesh through EvvirelViewportDraw or EvvirelWorldDraw. It then hands the result to
 * ExportRutine, which closes the mesh, stores it and its materials, and records node data and
 * bounds. Each export sits between StartEntity and DoneEntity on the scene's AutoCADEntityExport,
 * so those calls must stay paired. Textures finds image files through a fixed folder search,
 * Triangulation flattens planar loops for Poly2Tri, and TransformStack keeps one static matrix
 * stack.
 */
using amazon;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.IO;
using System.Linq;
using Exception = System.Exception;
using System.Diagnostics;
using Poly2Tri;

namespace Evvirel
{
    /// <summary>
    /// Scene texture whose Id is a hash of the file name alone. The same name in two folders gives
    /// the same Id, and adding a file again gives the Id it had before.
    /// </summary>
    public class TextureDesc : vim.Vimexp2.SceneTexture
    {
        public TextureDesc(string _path)
        {
            path = _path;
            //i need unique id dependent from the texture path
            Id = vimexp.Utils.LongToGUID(vim.Hash.Long(Path.GetFileName(path)));
        }
    }
    /// <summary>
    /// Static helpers that turn an AutoCAD material's diffuse or bump map into a texture Guid. They
    /// return vimexp.Guid.Empty when no texture file can be found.
    /// </summary>
    class Textures
    {
        private static string ProgramFolder
        {
            get
            {
                // Returns ProgramFiles(x86) for a 64-bit process, or for a 32-bit process on
                // 64-bit Windows, where PROCESSOR_ARCHITEW6432 is set. Otherwise it returns
                // ProgramFiles. An unset variable gives null.
                if (IntPtr.Size == 8 || !String.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
                {
                    string path = System.Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                    return path;
                }
                else
                    return System.Environment.GetEnvironmentVariable("ProgramFiles");
            }
        }
        /// <summary>
        /// The three shared texture folders differ only in the numbered subfolder. GetTexturePath
        /// tries them in the order 2, 1, 3.
        /// </summary>
        public static string MaterialsFolder2
        {
            get
            {
                return ProgramFolder + "\\Common Files\\Autodesk Shared\\Materials\\Textures\\2\\Mats\\";
            }
        }
        public static string MaterialsFolder1
        {
            get
            {
                return ProgramFolder + "\\Common Files\\Autodesk Shared\\Materials\\Textures\\1\\Mats\\";
            }
        }
        public static string MaterialsFolder3
        {
            get
            {
                return ProgramFolder + "\\Common Files\\Autodesk Shared\\Materials\\Textures\\3\\Mats\\";
            }
        }
        public static vimexp.Guid GetDiffTexture(Material acad_mat)
        {
            // Only image-file diffuse maps carry a file path. Procedural wood maps fall back to a
            // fixed wood image, found by the same search. Every other map type gives Guid.Empty.
            Autodesk.AutoCAD.GraphicsInterface.ImageFileTexture tex = acad_mat.Diffuse.Map.Texture as Autodesk.AutoCAD.GraphicsInterface.ImageFileTexture;
            if (tex != null)
            {
                string filePath = tex.SourceFileName;
                return AddTexture(GetTexturePath(filePath));
            }
            else if(acad_mat.Diffuse.Map.Texture is Autodesk.AutoCAD.GraphicsInterface.WoodTexture)
            {
                return AddTexture(GetTexturePath("Woods - Plastics.Finish Carpentry.Wood.Red Birch.jpg"));
            }
            return vimexp.Guid.Empty;

        }
        public static vimexp.Guid GetBumpTexture(Material acad_mat)
        {
            // Only an image-file bump texture gives a Guid. Any other bump texture type returns
            // Guid.Empty.
            Autodesk.AutoCAD.GraphicsInterface.ImageFileTexture tex = acad_mat.Bump.Texture as Autodesk.AutoCAD.GraphicsInterface.ImageFileTexture;
            if (tex != null)
            {
                string filePath = tex.SourceFileName;
                return AddTexture(GetTexturePath(filePath));
            }
            return vimexp.Guid.Empty;
        }

        /// <summary>
        /// Tries the stored path as it is, then the bare file name in the drawing's folder, then in
        /// shared folders 2, 1 and 3, and the first file that exists wins. For example, a missing
        /// old\brick.jpg becomes brick.jpg in Export.m_dwg_file_path if that file exists.
        /// String.Empty means not found, and AddTexture turns that into Guid.Empty.
        /// </summary>
        private static string GetTexturePath(string value)
        {
            if (File.Exists(value))
                return value;
            string name = Path.GetFileName(value);

            if (File.Exists(Path.Combine(Export.m_dwg_file_path, name)))
                return Path.Combine(Export.m_dwg_file_path, name);

            if (File.Exists(MaterialsFolder2 + name))
                return MaterialsFolder2 + name;

            if (File.Exists(MaterialsFolder1 + name))
                return MaterialsFolder1 + name;

            if (File.Exists(MaterialsFolder3 + name))
                return MaterialsFolder3 + name;

            return String.Empty;
        }

        
        /// <summary>
        /// Each non-empty path creates a new TextureDesc and adds it to the current scene. The Id
        /// depends only on the file name, so repeated calls for one file return the same Id.
        /// </summary>
        public static vimexp.Guid AddTexture(string texture_path)
        {
            if (!String.IsNullOrEmpty(texture_path))
            {
                TextureDesc texture = new TextureDesc(texture_path);
                Export.sceneManager.CurrentScene.Add(texture);
                return texture.Id;
            }
            return vimexp.Guid.Empty;
        }
    }

    public partial class AutoCADScene : vimexp.Scene
    {
        public Dictionary<UInt64, MaterialDesc> TexturedMaterialСache { get; init; } = new();
        public AutoCADEntityExport _entityExport;
        private string sceneName;
        /// <summary>
        /// Meshes collected by UpdateXrefMesh, grouped by layer name, with "" for no layer. They
        /// stay here until AddXrefMeshes writes and clears them.
        /// </summary>
        private Dictionary<string, List<Cmesh>> meshes_by_layers;
        /// <summary>
        /// Used by AddLayertoHierarchy, which starts and pushes this layer as an entity and sets
        /// isLayerCreated.
        /// </summary>
        private LayerTableRecord layer;
        private bool isLayerCreated;

        /// <returns> <c>true</c> if mesh found and added into scene; otherwise <c>false</c> </returns>
        public bool ExportEntityAsTinSurface(Entity ent, TColor br_color)
        {
            // Non-TIN entities return false so that the caller carries on with its own export
            // path.
            var surface = ent as Autodesk.Civil.DatabaseServices.TinSurface;
            if (surface == null)
                return false;

            // The surface elevation analysis is kept only when it is enabled. A null ae builds the
            // mesh without it.
            AnalyticsElevation ae = new AnalyticsElevation(surface);
            if (ae.isUseSurfaceElevation == false)
                ae = null;

            // The entity is started before drawing so that the draw callbacks get its id.
            // ExportRutine below closes it when no exception occurs.
            var entityId = _entityExport.StartEntity(ent);
            Cmesh mesh;
            try
            {
                mesh = new Cmesh(ent, ae);
                ent.ViewportDraw(new EvvirelViewportDraw(br_color, entityId, ent, UnitInfo.Scale, mesh));
                // If the viewport draw gave no points, the mesh is rebuilt from the surface
                // itself. Its material comes from the entity colour, replaced by the assigned
                // material when render-appearance export is on and a material is set.
                if (mesh.NumPoints == 0)
                {
                    MaterialDesc material = new MaterialDesc(ent, br_color);
                    if (Export.exportArgs.export_params.render_appearance 
                        && ent.MaterialId != ObjectId.Null)
                        material.UpdateByExtendedMaterial(ent.MaterialId, Matrix3d.Identity);
                    mesh = new Cmesh(surface, ent, material);
                }
            }
            catch
            {
                // The entity started above is closed before the caller logs the exception.
                _entityExport.DoneEntity();
                throw;
            }
            ExportRutine(mesh, entityId);
            return true;
        }
        public override string SceneName => sceneName;

        public AutoCADScene(vimexp.Project.SceneStorageDesc sc) : base(sc, new AutodCadUnitInfo())
        {
            // The node's bounding box is created if it is missing, before bbox takes it over for
            // later bounds growth.
            if(sc.node.aabb == null)
                sc.node.aabb = new vim.BoundingBoxXYZ();
            meshes_by_layers = new Dictionary<string, List<Cmesh>>();
            bbox = sc.node.aabb;
            // The entity exporter writes into this scene's entity storage and uses the scene unit
            // scale.
            _entityExport = new AutoCADEntityExport(sc.EntityStorage, UnitInfo.Scale);
            sceneName = sc.node.DisplayName;
        }
        public AutoCADEntityExport GetSceneEntity()
        {
            return _entityExport;
        }

        public void AddNodeData(int entityIdx, vimexp.NodeData nodeData)
        {
            // Registers the node data for entityIdx. The index it returns is then used to add a
            // further node instance.
            int nd = NodeDataStorage.AddNodeDataAndInstance(entityIdx, nodeData);
            NodeDataStorage.AddNodeInstance(entityIdx, nd, 0);
        }


        /// <summary>
        /// Writes the buffered xref meshes as one parent entity for each layer name, with each mesh
        /// under it. The layer entity is started and pushed, each mesh starts its own entity that
        /// ExportRutine closes, and the layer entity is closed last.
        /// </summary>
        public void AddXrefMeshes()
        {
            foreach (var pair in meshes_by_layers)
            {
                _entityExport.StartEntity(pair.Key);
                PushEntity();

                foreach (var mesh in pair.Value)
                {
                    var meshEntityId = _entityExport.StartEntity(mesh.m_entity);
                    ExportRutine(mesh, meshEntityId);
                }
                _entityExport.DoneEntity();
            }
            // Clearing the buffer stops a second call from exporting the same meshes again.
            meshes_by_layers.Clear();

        }
        public void UpdateXrefMesh(string layer_name, Cmesh mesh)
        {
            // Null and empty names share the key "", so meshes without a layer land in one group.
            layer_name = string.IsNullOrEmpty(layer_name) ? "" : layer_name;

            List<Cmesh> list;
            if (meshes_by_layers.TryGetValue(layer_name, out list))
                list.Add(mesh);
            else
                list = new List<Cmesh>() { mesh };

            meshes_by_layers[layer_name] = list;
        }
        /// <summary>
        /// Draws the block through WorldDraw with the flag set to true, where other calls pass
        /// false. An entity is started only if triangles or line points were produced, so an empty
        /// block adds no node.
        /// </summary>
        public void ExportBlockAsXref(BlockReference br)
        {
            Cmesh mesh = new Cmesh(br);
            br.WorldDraw(new EvvirelWorldDraw(new TColor(br.Color), 0, br, true, mesh, UnitInfo.Scale));
            if (mesh.Positions.Count > 0 || mesh.m_LineMesh.m_points.Count > 0)
            {
                int entity_id = _entityExport.StartEntity(br);
                ExportRutine(mesh, entity_id);

            }
        }
        public bool ExportAutoCADEntity(Entity entity)
        {
            int brEntityId = 0;
            bool entityStarted = false;
            bool exported = true;
            // Civil 3D entities first pass through CivilProfileVieweInto_Part. The entity it
            // returns is the one that is filtered and exported.
            if (Export.CadFamily == CadFamily.Civil3D)
                entity = CivilProfileVieweInto_Part(entity);
            // System entities return before the progress step, so they are not counted.
            if (Utils.isSystemEntity(entity))
                return false;
            try
            {
                Cmesh mesh = new Cmesh(entity);
                TColor br_color;
                EntityColor ec = entity.EntityColor;
                // A ByLayer colour is read from the layer. Every other colour comes from the
                // entity's own Color.
                if (ec.IsByLayer)
                    br_color = MaterialDesc.GetColorByLayer(entity);
                else
                    br_color = new TColor(entity.Color);
                // Solid3d and BlockReference are matched before the general Curve and default
                // branches. Each branch that starts an entity sets entityStarted, so the catch
                // block knows whether to close it.
                switch (entity)
                {
                    case Solid3d:
                        {
                            //we need to export Solid3d by WorldDraw
                            brEntityId = _entityExport.StartEntity(entity);
                            entityStarted = true;
                            entity.WorldDraw(new EvvirelWorldDraw(br_color, brEntityId, entity, false, mesh, UnitInfo.Scale));
                            ExportRutine(mesh, brEntityId);
                        }
                        break;

                    case BlockReference br:
                        {
                            // A reference with no block record returns true from inside the try,
                            // so it skips the progress step below.
                            if (br.BlockTableRecord == ObjectId.Null)
                                return true;
                            // References exported as links start no entity here, and the mesh is
                            // left unused.
                            if (Export.ExporBlock_as_Link(br) == false)
                            {
                                brEntityId = _entityExport.StartEntity(entity);
                                entityStarted = true;
                                entity.WorldDraw(new EvvirelWorldDraw(br_color, brEntityId, entity, false, mesh, UnitInfo.Scale));
                                ExportRutine(mesh, brEntityId);
                            }
                        }
                        break;
                    case Curve curve:
                        {
                            // In Civil 3D, a handled TIN surface returns early.
                            // ExportEntityAsTinSurface starts and closes its own entity, so
                            // entityStarted stays false and the catch block does not close that
                            // entity a second time.
                            if (Export.CadFamily == CadFamily.Civil3D)
                                if (ExportEntityAsTinSurface(entity, br_color))
                                    return true;
                            brEntityId = _entityExport.StartEntity(entity);
                            entityStarted = true;
                            // ExportCurve can hand back a different mesh object, because
                            // instancing takes the mesh by ref, so its return value replaces mesh.
                            mesh = ExportCurve(curve, brEntityId, br_color, mesh);

                            ExportRutine(mesh, brEntityId);
                            break;
                        }
                    case RasterImage image:
                        {
                            brEntityId = _entityExport.StartEntity(entity);
                            entityStarted = true;

                            // The image becomes a triangle mesh. Its material, built from the
                            // image, is registered before UpdateAsRasterImage fills in the
                            // geometry.
                            MaterialDesc br = new MaterialDesc(image);
                            mesh.AddMaterial(br, vimexp.MeshDesc.TopologyType.Triangles);
                            mesh.UpdateAsRasterImage(image);

                            ExportRutine(mesh, brEntityId);
                            break;
                        }
                    case PointCloudEx pcex:
                        {
                            brEntityId = _entityExport.StartEntity(entity);
                            entityStarted = true;
                            // The point cloud is queued in Export.m_point_clouds. This branch adds
                            // no geometry to mesh before ExportRutine.
                            Export.m_point_clouds.Add(pcex);
                            ExportRutine(mesh, brEntityId);
                        }
                        break;
                    default:
                        {
                            brEntityId = _entityExport.StartEntity(entity);
                            entityStarted = true;

                            // ViewportDraw is tried first. WorldDraw runs only if it produced no
                            // triangle positions.
                            entity.ViewportDraw(new EvvirelViewportDraw(br_color, brEntityId, entity, UnitInfo.Scale, mesh));

                            if (mesh.Positions.Count == 0)
                            {
                                entity.WorldDraw(new EvvirelWorldDraw(br_color, brEntityId, entity, false, mesh, UnitInfo.Scale));
                            }
                            ExportRutine(mesh, brEntityId);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // A failure is logged and reported as false. The entity is closed here only if
                // this method started it and the exception escaped before ExportRutine, because
                // ExportRutine does not rethrow.
                amazon.lib.Log.Write("During ExportAutoCADEntity exception occured {0}", e.ToString());
                if (entityStarted)
                    _entityExport.DoneEntity();
                exported = false;
            }

            // The progress label is the block name for block references and the DXF class name for
            // everything else.
            Export.exportProgress.PerformStep(entity is BlockReference ? (entity as BlockReference).Name
                                              : entity.ObjectId.ObjectClass.DxfName);
            return exported;
        }

        public void ExportPartOfPointCloud(PointCloudEx pcex)
        {
            
            var entityId = _entityExport.StartEntity(pcex);
            PushEntity();
            
            Cmesh mesh = new Cmesh(pcex.ActiveFileName, vimexp.MeshDesc.PointCloudSource.Self);
            // Materials are stored before the mesh is added, so skinId and meshId go straight into
            // node data with identity transforms.
            var skinId = mesh.StoreMaterials();
            var meshId = Add(mesh);
            var nodeData = new vimexp.NodeData()
            {
                meshId = meshId,
                meshCount = 1,
                skinId = skinId,
                geometryTransform = vim.Transform_d.CreateIdentity(),
                transform = vim.Transform_d.CreateIdentity()
            };

            // The node data key is the hash of the entity handle value, the same key that
            // ExportMeshRutine uses.
            AddNodeData(pcex.Id.Handle.Value.GetHashCode(), entityId, nodeData);

            // Closes the entity started and pushed above through the scene's own DoneEntity.
            DoneEntity ();
        }
        public Cmesh ExportCurve(Curve curve, int entityId, TColor br_color, Cmesh mesh)
        {
            // Each simple curve type gets one line-topology material from the entity colour and
            // has its geometry added directly. A null mesh comes back unchanged. Circles and arcs
            // are added without the unit scale.
            switch (curve)
            {
                case Polyline3d poly3d:
                    {
                        if (mesh != null)
                        {
                            MaterialDesc br = new MaterialDesc(curve, br_color);
                            mesh.AddMaterial(br, Export.LinesTopology);
                            mesh.AddPolyline3D(poly3d, UnitInfo.Scale);
                        }
                        return mesh;
                    }
                case Autodesk.AutoCAD.DatabaseServices.Polyline poly:
                    {
                        if (mesh != null)
                        {
                            MaterialDesc br = new MaterialDesc(curve, br_color);
                            mesh.AddMaterial(br, Export.LinesTopology);
                            mesh.AddPolyline(poly, UnitInfo.Scale);
                        }
                        return mesh;
                    }
                case Line line:
                    {
                        if (mesh != null)
                        {
                            MaterialDesc br = new MaterialDesc(curve, br_color);
                            mesh.AddMaterial(br, Export.LinesTopology);
                            mesh.AddLine(line, UnitInfo.Scale);
                        }
                        return mesh;
                    }
                case Circle circle:
                    {
                        if (mesh != null)
                        {
                            MaterialDesc br = new MaterialDesc(curve, br_color);
                            mesh.AddMaterial(br, Export.LinesTopology);
                            mesh.AddCircle(circle);
                        }
                        return mesh;
                    }
                case Arc Arc:
                    {
                        if (mesh != null)
                        {
                            MaterialDesc br = new MaterialDesc(curve, br_color);
                            mesh.AddMaterial(br, Export.LinesTopology);
                            mesh.AddArc(Arc);
                        }
                        return mesh;
                    }
                default:
                    {
                        try
                        {
                            switch (curve)
                            {
                                // Splines get no geometry, and the mesh is returned as it was
                                // given.
                                case Spline:
                                    return mesh;
                            }

                            // In Civil 3D, a sample line ends the work before any drawing. If
                            // there is none, an instance found by m_meshInstancing ends it
                            // instead, but this is tried only while the mesh has no line points.
                            if (Export.CadFamily == CadFamily.Civil3D)
                            {
                                //by sample lines
                                if (mesh.AddSampleLine(curve, br_color))
                                    break;
                                if (mesh.m_LineMesh.m_points.Count == 0 && m_meshInstancing.FindInstance(curve, ref mesh, UnitInfo.Scale, br_color, entityId))
                                    break;
                            }

                            // Any other curve draws itself. WorldDraw runs only if ViewportDraw
                            // produced neither triangles nor line points.
                            curve.ViewportDraw(new EvvirelViewportDraw(br_color, entityId, curve, UnitInfo.Scale, mesh));

                            if (mesh.Positions.Count == 0 && mesh.m_LineMesh.m_points.Count == 0)
                                curve.WorldDraw(new EvvirelWorldDraw(br_color, entityId, curve, false, mesh, UnitInfo.Scale));
                        }
                        catch (Exception e)
                        {
                            // Exceptions are logged and swallowed, so the caller still exports
                            // whatever the mesh already holds.
                            amazon.lib.Log.Write("ExportCurve export exception: " + e.Message + ", stacktrace: " + e.StackTrace);
                        }
                        break;
                    }
            }
            return mesh;
        }

        /// <returns><c>true</c> if mesh export is OK, <c>false</c> if closed mesh is small</returns>
        private bool ExportMeshRutine(Cmesh mesh, int entityId)
        {
            
            // Close takes the squared far-distance limit. A false result stores nothing, and
            // ExportRutine then tries the line mesh alone.
            if (mesh.Close(MaxFarSceneDistScaledSquared))
            {
                int skinId = 0;
                int meshId = 0;
                // There are three cases. With no instance info, a new mesh is stored. If the
                // instance info is not yet set for this topology, a mesh is stored and its skin
                // and mesh ids are recorded. Otherwise the recorded ids are reused, so repeated
                // instances point at one stored mesh and differ only in geometryTransform.
                if(mesh.meshInstanceInfo == null)
                {
                    skinId = mesh.StoreMaterials();
                    meshId = Export.sceneManager.CurrentScene.Add(mesh);
                }
                else if(mesh.meshInstanceInfo != null && !mesh.meshInstanceInfo.IsInfoUpdated(mesh.data.topology))
                {
                    skinId = mesh.StoreMaterials();
                    meshId = Export.sceneManager.CurrentScene.Add(mesh);
                    mesh.meshInstanceInfo.SetInstanceInfo(skinId, meshId, mesh.data.topology);
                }
                else
                {
                    skinId = mesh.meshInstanceInfo.GetSkinId(mesh.data.topology);
                    meshId = mesh.meshInstanceInfo.GetMeshId(mesh.data.topology);
                }

                {
                    vimexp.NodeData nodeData = new vimexp.NodeData()
                    {
                        meshId = meshId,
                        meshCount = 1,
                        skinId = skinId,
                        geometryTransform = mesh.meshInstanceInfo == null ? vim.Transform_d.CreateIdentity() : mesh.meshInstanceInfo.inst_tranform, // через сохранённые в переменной параметры для трансформации
                        transform = Utils.GetTransform(mesh.vOffset)
                    };
                    // Node data is keyed by the hash of the mesh entity's handle value and placed
                    // under the current entity id. The node transform comes from the mesh offset
                    // vOffset.
                    Export.sceneManager.CurrentScene.AddNodeData(mesh.m_entity.Id.Handle.Value.GetHashCode(), entityId, nodeData);

                    // The mesh and its node transform go to AddBBoxPoint to grow the scene bounds.
                    AddBBoxPoint(mesh, nodeData?.transform);
                }

                return true;
            }
            return false;
        }

        private readonly Dictionary<int, int> _nodeDataIdByInstanceHash = new();

        /// <summary>
        /// One instancing cache for each scene, shared by every curve that ExportCurve handles in
        /// Civil 3D.
        /// </summary>
        private MeshInstancing m_meshInstancing = new MeshInstancing();

        /// <summary>
        /// The caller starts the entity. This method pushes it, exports the mesh, and closes that
        /// entity exactly once, so the caller must not close it again.
        /// </summary>
        public void ExportRutine(Cmesh mesh, int entityId)
        {
            bool isMeshDone = false;
            try
            {
                PushEntity();

                if (mesh != null)
                {
                    // The line part is split off before ExportMeshRutine closes the main mesh,
                    // using the same squared distance. A null result skips the second export.
                    Cmesh short_mesh = mesh.GetLinesMesh(MaxFarSceneDistScaledSquared);

                    // If the main mesh is stored, its entity is closed first. The line mesh then
                    // gets a new entity, taken from its own entity or, if that is null, from the
                    // main mesh's entity. If the main mesh is rejected, the line mesh is stored
                    // under the original entity id.
                    if (ExportMeshRutine(mesh, entityId))
                    {
                        _entityExport.DoneEntity();
                        isMeshDone = true;

                        if (short_mesh != null)
                        {
                            entityId = _entityExport.StartEntity(short_mesh.m_entity == null ? mesh.m_entity : short_mesh.m_entity);

                            PushEntity();
                            ExportMeshRutine(short_mesh, entityId);
                            _entityExport.DoneEntity();
                        }

                    }
                    else if (short_mesh != null)
                        ExportMeshRutine(short_mesh, entityId);
                }
            }
            catch (System.Exception e) { Trace.TraceError($"In Export Rutine exception: {e.Message}, stacktrace: {e.StackTrace}"); }
            // Exceptions above are traced and swallowed. This check still closes the original
            // entity when the success path did not.
            if (!isMeshDone)
                _entityExport.DoneEntity();
        }

        private void AddLayertoHierarchy()
        {
            // Starts and pushes the layer as a parent entity and marks it as created. Nothing in
            // this method closes it.
            _entityExport.StartEntity(layer);
            PushEntity();
            isLayerCreated = true;
        }
        public event LayerCreatingDel LayerCreatingEvent;
        public void CreateEventForLayer()
        {
            // Raises the event if it has subscribers, then unsubscribes AddLayertoHierarchy, so
            // that handler adds the layer at most once. Other handlers stay attached.
            if (LayerCreatingEvent != null)
            {
                LayerCreatingEvent();
                LayerCreatingEvent -= AddLayertoHierarchy;
            }
        }

        public bool EntityExport(ObjectId id)
        {
            // Opens the object through Export.m_transaction and exports it only if it is a visible
            // entity. It returns true in every case, even when ExportAutoCADEntity reports a
            // failure.
            var entity = Export.m_transaction.GetObject(id, OpenMode.ForRead) as Entity;
            if (entity != null)
            {
                if(entity.Visible == true)
                    ExportAutoCADEntity(entity);
            }
            return true;
        }
        public void Done()
        {
            // Finishes the entity export and drops the exporter, so it must be the last call made
            // on this scene.
            _entityExport.Done();
            _entityExport = null;
        }
    }

    class TransformStack
    {
        /// <summary>
        /// A single stack shared by all callers through static members.
        /// </summary>
        private static Stack<Matrix3d> m_transforms = new Stack<Matrix3d>();
        public static void Clear()
        {
            m_transforms.Clear();
        }
        public static void PushTransform(Matrix3d m)
        {
            m_transforms.Push(m);
        }
        public static void PopTransform()
        {
            // Popping an empty stack is ignored rather than throwing.
            if (m_transforms.Count > 0)
                m_transforms.Pop();
        }
        public static void PushPositionIdentity()
        {
            m_transforms.Push(Matrix3d.Identity);
        }
        public static Matrix3d CalculateActualTransform()
        {
            Matrix3d m = Matrix3d.Identity;
            // Stack enumeration runs from the top, so Reverse multiplies from the bottom. With A
            // pushed before B, the result is Identity * A * B, which applies B to a point first.
            foreach (Matrix3d m1 in m_transforms.Reverse<Matrix3d>())
                m = m * m1;

            return m;
        }
    }

    public class Triangulation
    {
        // Tranagulates the given polygon using the Poly2Tri.  Any holes should be inner contours.
        // The outer contour should have the same orientation as the normal.  Holes should have the 
        // opposite orientation of the normal.

        public int[] Triangulate(List<List<Vector3d>> loops, ref List<Vector3d> contour)
        {
            // Any exception, such as a first loop with fewer than two points, makes the method
            // return null, so callers must check for null.
            try
            {
                // Only loops[0] sets the plane. Holes are projected into the same frame, and their
                // offset along the normal is dropped.
                var loop = loops[0];

                // find vector to furthest pointfrom first point
                var d = loop[1] - loop[0];

                // The point farthest from the line through the first two points, which has the
                // largest cross product with d, gives the second direction. This keeps the normal
                // usable when the early points are nearly collinear. If every point is collinear,
                // maxD stays 0 and d1 is zero.
                var maxD = 0;
                var maxArray = 0.0;
                for (int i = 2; i < loop.Count; i++)
                {
                    var l = d.CrossProduct(loop[i] - loop[0]).Length;
                    if (maxArray < l)
                    {
                        maxArray = l;
                        maxD = i;
                    }
                }

                var d1 = loop[maxD] - loop[0];

                // cross the two to get a normal for contour analysis
                var normal = d.CrossProduct(d1);

                normal = normal.GetNormal();
                d = d.GetNormal();

                var normal2 = normal.CrossProduct(d);
                normal2 = normal2.GetNormal();
                // The rows place normal, d and normal2 as columns. matTr therefore maps local (x,
                // y, z) to x*normal + y*d + z*normal2, and its inverse maps world points into that
                // frame.
                var arry = new double[]
                {
                    normal.X, d.X, normal2.X, 0.0,
                    normal.Y, d.Y, normal2.Y, 0.0,
                    normal.Z, d.Z, normal2.Z, 0.0,
                    0.0, 0.0, 0.0, 1.0
                };
                var matTr = new Matrix3d(arry);
                var matrixT = matTr.Inverse();

                // In local coordinates, X is the offset along the normal, which is the same for
                // every point of a planar loop. The last value seen is kept, and the polygon uses
                // (Z, Y) as its 2D coordinates.
                var flattenedDistance = 0.0;

                var flatten = new List<PolygonPoint>();
                foreach (var flat in loop.Select(loop => matrixT*loop))
                {
                    flattenedDistance = flat.X;
                    flatten.Add(new PolygonPoint(flat.Z, flat.Y));
                }

                var polygon = new Polygon(flatten);

                // check to see if there are any holes
                for (var i = 1; i < loops.Count; i++)
                {
                    var loopNow = loops[i];

                    var loopFlat = loopNow.Select(v => matrixT * v).ToList();

                    var holePoints = loopFlat.Select(flat => new PolygonPoint(flat.Z, flat.Y)).ToList();
                    var hole = new Polygon(holePoints);
                    polygon.AddHole(hole);
                }

                P2T.Triangulate(polygon);

                // The output has no shared vertices: contour is cleared and gets three new
                // vertices for each triangle, and indices simply counts up. A four-point square
                // gives two triangles, six vertices and indices 0 to 5.
                contour.Clear();
                var indices = new List<int>();
                foreach (var tri in polygon.Triangles)
                {
                    foreach (var p in tri.Points)
                    {
                        // Each 2D point is lifted back using the kept plane offset, with the (Z,
                        // Y) swap undone, before matTr takes it to world space.
                        var point = matTr * new Vector3d(flattenedDistance, p.Y, p.X);
                        contour.Add(point);
                        indices.Add(indices.Count);
                    }
                }
                return indices.ToArray();
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// ViewportDraw passed to Entity.ViewportDraw so that the entity's drawing calls go to an
    /// EvvirelViewGeometry built around the given mesh.
    /// </summary>
    class EvvirelViewportDraw : ViewportDraw
    {
        private EvvirelViewGeometry geometry;
        private EvvirelContextV context;
        private SubEntityTraits subEntityTraits;
        private Document doc;
        private Editor ed;
        private Autodesk.AutoCAD.GraphicsInterface.Viewport viewport;
        private ObjectId viewportId;
        private ViewTableRecord acView;
        private double _unitScale;
        public EvvirelViewportDraw(TColor br_color, int entityId, Entity ent, double unitScale, Cmesh mesh = null)
        {
            // The constructor needs an active document, because it reads the current view and
            // viewport id from that document's editor.
            doc = Application.DocumentManager.MdiActiveDocument;
            ed = doc.Editor;
            acView = doc.Editor.GetCurrentView();
            viewportId = ed.CurrentViewportObjectId;
            viewport = new EvvirelViewPort();
            geometry = new EvvirelViewGeometry(br_color, entityId, ent, unitScale, mesh);
            context = new EvvirelContextV();
            subEntityTraits = new EvvirelSubVEntityTraits(geometry);
            _unitScale = unitScale;
        }

        public override ViewportGeometry Geometry
        {
            get { return geometry; }
        }

        public override Autodesk.AutoCAD.GraphicsInterface.Viewport Viewport
        {
            get { return viewport; }
        }

        public override ObjectId ViewportObjectId
        {
            get { return viewportId; }
        }

        public override bool IsValidId(System.IntPtr id)
        {
            // Every id is reported as valid. The sequence number is 0, and dragging and regen
            // abort are always off.
            return true;
        }

        public override int SequenceNumber
        {
            get
            {
                return 0;
            }
        }
        public override Context Context
        {
            get { return context; }
        }

        public override double Deviation(DeviationType deviationType, Point3d pointOnCurve)
        {
            // The same deviation is returned for every deviation type and point on the curve.
            return 0.5; //smooth. default value is 0.5
        }

        public override bool IsDragging
        {
            get { return false; }
        }

        public override int NumberOfIsolines
        {
            get { return 10; } //default value is 10. smooth function
        }

        public override Autodesk.AutoCAD.GraphicsInterface.Geometry RawGeometry
        {
            // Returns the same object as Geometry, so drawing through either one ends in the same
            // mesh.
            get { return geometry; }
        }

        public override bool RegenAbort
        {
            get { return false; }
        }

        public override RegenType RegenType
        {
            // Entities are told that the regen is for shaded display.
            get { return RegenType.ShadedDisplay; }
        }

        public override SubEntityTraits SubEntityTraits
        {
            get { return subEntityTraits; }
        }
      
    }

}
