/*
 * Turns AutoCAD, Civil 3D and Advance Steel entities into Cmesh geometry and records it in the
 * export scene. ExportAutoCADEntity chooses a route by CAD family and entity type, fills a Cmesh
 * by drawing the entity or converting curves directly, and passes it to ExportRutine. ExportRutine
 * stores the mesh through ExportMeshRutine and closes the entity. Each route opens an entity on
 * _entityExport with StartEntity, and either ExportRutine or a catch block calls DoneEntity for
 * it. Xref meshes are buffered per layer by UpdateXrefMesh and written under layer entities by
 * AddXrefMeshes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.LayerManager;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace Evvirel
{
    using vimexp;
    using vim;
    public partial class AutoCADScene : Scene
    {
        private readonly Dictionary<int, int> _nodeDataIdByInstanceHash = new();

        /// <summary>
        /// Writer for the entity hierarchy, built in the constructor from the scene's entity
        /// storage; Done sets it to null, so no export method may run after Done.
        /// </summary>
        public AutoCADEntityExport _entityExport;

        private string sceneName;

        /// <summary>
        /// Instancing helper used by ExportCurve for Civil 3D curves; its FindInstance can replace
        /// a curve's mesh with an instanced one.
        /// </summary>
        private MeshInstancing m_meshInstancing = new();
        /// <summary>
        /// Xref meshes waiting for AddXrefMeshes, keyed by layer name; a null or empty layer name
        /// is stored under the empty string.
        /// </summary>
        private Dictionary<string, List<Cmesh>> meshes_by_layers;

        /// <summary>
        /// Layer record that AddLayertoHierarchy starts as an entity when the layer event fires.
        /// </summary>
        private LayerTableRecord layer;

        private bool isLayerCreated = false;

        public Dictionary<ulong, MaterialDesc> TexturedMaterialСache { get; init; } = new Dictionary<ulong, MaterialDesc>();

        /// <summary>
        /// Returns false without starting an entity when ent is not a TinSurface. Otherwise it
        /// starts an entity and fills a Cmesh through viewport drawing. When that gives no points,
        /// it builds the mesh straight from the surface with a material from br_color. ExportRutine
        /// then closes the entity and the method returns true.
        /// </summary>
        public bool ExportEntityAsTinSurface(Entity ent, TColor br_color)
        {
            TinSurface tinSurface = ent as TinSurface;
            if (tinSurface == null)
                return false;

            // Elevation analysis is passed to Cmesh only when the surface uses elevation;
            // otherwise Cmesh gets null.
            var analyticsElevation = new AnalyticsElevation(tinSurface);
            if (!analyticsElevation.isUseSurfaceElevation)
                analyticsElevation = null;

            // export points
            int surfaceEntityId = _entityExport.StartEntity(ent);
            Cmesh geom;
            try
            {
                geom = new Cmesh(ent, analyticsElevation);
                var mdv = new EvvirelViewportDraw(br_color, surfaceEntityId, ent, UnitInfo.Scale, geom);
                ent.ViewportDraw(mdv);

                // Fallback for surfaces whose viewport drawing produced no points; the extended
                // material is applied only when render appearance export is on and the entity has
                // a material.
                if (geom.NumPoints == 0)
                {
                    var material = new MaterialDesc(ent, br_color);
                    if (Export.exportArgs.export_params.render_appearance && ent.MaterialId != ObjectId.Null)
                        material.UpdateByExtendedMaterial(ent.MaterialId, Matrix3d.Identity, 0);
                    geom = new Cmesh(tinSurface, ent, material);
                }
            }
            catch
            {
                // The entity started above is closed before the caller logs the exception.
                _entityExport.DoneEntity();
                throw;
            }

            // ExportRutine calls DoneEntity for surfaceEntityId, so the entity is closed on both
            // the normal path and the exception path.
            ExportRutine(geom, surfaceEntityId);
            return true;
        }

        public override string SceneName => sceneName;

        /// <summary>
        /// The node's aabb is created first when missing, so bbox never starts as null.
        /// </summary>
        public AutoCADScene(Project.SceneStorageDesc sc) : base(sc, new AutodCadUnitInfo())
        {
            if (sc.node.aabb == null)
                sc.node.aabb = new BoundingBoxXYZ();

            meshes_by_layers = new Dictionary<string, List<Cmesh>>();
            bbox = sc.node.aabb;

            _entityExport = new AutoCADEntityExport(sc.EntityStorage, UnitInfo.Scale);

            sceneName = sc.node.DisplayName;
        }

        public AutoCADEntityExport GetSceneEntity() => _entityExport;

        /// <summary>
        /// Adds nodeData for entityIdx, then records an instance of the index that the storage
        /// returned.
        /// </summary>
        public void AddNodeData(int entityIdx, NodeData nodeData)
        {
            var newIndex = NodeDataStorage.AddNodeDataAndInstance(entityIdx, nodeData);
            NodeDataStorage.AddNodeInstance(entityIdx, newIndex);
        }

        /// <summary>
        /// Writes every buffered xref mesh. Each layer gets an entity that is started and pushed,
        /// and each of its meshes gets its own entity started inside it and closed by ExportRutine.
        /// DoneEntity at the end closes the layer entity. The buffer is cleared afterwards, so a
        /// second call with no new UpdateXrefMesh calls writes nothing.
        /// </summary>
        public void AddXrefMeshes()
        {
            foreach (var pair in meshes_by_layers)
            {
                _entityExport.StartEntity(pair.Key);
                PushEntity();

                foreach (var mesh in pair.Value)
                {
                    int entityId = _entityExport.StartEntity(mesh.m_entity);
                    ExportRutine(mesh, entityId);
                }

                _entityExport.DoneEntity();
            }

            meshes_by_layers.Clear();
        }
        public void UpdateXrefMesh(string layer_name, Cmesh mesh)
        {
            // Null and empty layer names are merged into one bucket.
            layer_name = string.IsNullOrEmpty(layer_name) ? "" : layer_name;

            if (meshes_by_layers.TryGetValue(layer_name, out var lay))
            {
                lay.Add(mesh);
            }
            else
            {
                lay = new List<Cmesh> { mesh };
            }

            // Stores the list back; this is needed for a new list and harmless for an existing
            // one, which is the same object.
            meshes_by_layers[layer_name] = lay;
        }

        /// <summary>
        /// Draws the block with entity id 0 before any entity exists and starts an entity only when
        /// faces or lines came out, so an empty block leaves nothing in the hierarchy; ExportRutine
        /// closes the entity it starts.
        /// </summary>
        public void ExportBlockAsXref(BlockReference br)
        {
            var geom = new Cmesh(br);
            br.WorldDraw(new EvvirelWorldDraw(new TColor(br.Color), 0, br, true, geom, UnitInfo.Scale));

            if (geom.Positions.Count > 0 || geom.m_LineMesh.m_points.Count > 0)
            {
                int entityId = _entityExport.StartEntity(br);
                ExportRutine(geom, entityId);
            }
        }

        /// <summary>
        /// Returns false for system entities and when an exception is caught, and true otherwise,
        /// including blocks and TIN surfaces that return early. The progress step runs at the end,
        /// except for system entities, blocks with a null record and exported TIN surfaces. The
        /// Advance Steel route performs its own step before returning.
        /// </summary>
        public bool ExportAutoCADEntity(Entity entity)
        {
            int entityId = 0;
            bool entityStarted = false;
            bool exported = true;
            if (Export.CadFamily == CadFamily.Civil3D)
            {
                // On Civil 3D the entity may be replaced by the result of
                // CivilProfileVieweInto_Part, and every later step uses that result.
                entity = CivilProfileVieweInto_Part(entity);
            }

            if (Utils.isSystemEntity(entity))
                return false;
            Cmesh mesh;
            TColor br_color;
            try
            {
                mesh = new Cmesh(entity);
                EntityColor entColor = entity.EntityColor;
                br_color = (entColor.IsByLayer ? MaterialDesc.GetColorByLayer(entity) : new TColor(entity.Color));

                // Advance Steel output is used when it has positions; otherwise the mesh is reset
                // to a fresh Cmesh and the entity falls through to the type switch below.
                if (Export.CadFamily == CadFamily.AdvanceSteel)
                {
                    var asExport = new ASExport(mesh, entity);
                    mesh = asExport.ExportAcadEntity();
                    if (mesh.Positions.Count > 0)
                    {
                        entityId = _entityExport.StartEntity(entity);
                        entityStarted = true;
                        ExportRutine(mesh, entityId);
                        Export.exportProgress.PerformStep(entity.ObjectId.ObjectClass.DxfName);
                        return true;
                    }
                    else
                    {
                        mesh = new Cmesh(entity);
                    }
                }

                switch (entity)
                {
                    case Solid3d s:
                        entityId = _entityExport.StartEntity(entity);
                        entityStarted = true;
                        entity.WorldDraw(new EvvirelWorldDraw(br_color, entityId, entity, false, mesh, UnitInfo.Scale));
                        ExportRutine(mesh, entityId);
                        break;
                    case BlockReference br:
                        {
                            // A block with no block table record returns before any entity is
                            // started; a block exported as a link leaves the switch with nothing
                            // started, so only the progress step runs.
                            if (br.BlockTableRecord == ObjectId.Null)
                                return true;
                            else if (Export.ExporBlock_as_Link(br))
                                break;
                            entityId = _entityExport.StartEntity(entity);
                            entityStarted = true;
                            entity.WorldDraw(new EvvirelWorldDraw(br_color, entityId, entity, false, mesh, UnitInfo.Scale));
                            ExportRutine(mesh, entityId);
                        }
                        break;
                    case Curve c:
                        {
                            // On Civil 3D a curve is first tried as a TIN surface, which starts
                            // and closes its own entity and skips the progress step when it
                            // succeeds.
                            if(Export.CadFamily == CadFamily.Civil3D)
                            
                            {
                                if (ExportEntityAsTinSurface(entity, br_color))
                                    return true;
                            }

                            entityId = _entityExport.StartEntity(entity);
                            entityStarted = true;
                            // ExportCurve can return a different mesh than the one it was given
                            // when instancing finds a match, so its result is what gets exported.
                            mesh = ExportCurve(c, entityId, br_color, mesh);
                            ExportRutine(mesh, entityId); 
                        }
                        break;
                    case RasterImage img:
                        {
                            entityId = _entityExport.StartEntity(entity);
                            entityStarted = true;
                            // The image material is added with face topology before
                            // UpdateAsRasterImage fills the geometry.
                            var material = new MaterialDesc(img);
                            mesh.AddMaterial(material, MeshDesc.TopologyType.Faces);
                            mesh.UpdateAsRasterImage(img);

                            ExportRutine(mesh, entityId);
                        }
                        break;
                    case PointCloudEx pc:
                        {
                            entityId = _entityExport.StartEntity(entity);
                            entityStarted = true;
                            // The point cloud is also queued in Export.m_point_clouds for handling
                            // outside this method.
                            Export.m_point_clouds.Add(pc);
                            ExportRutine(mesh, entityId);
                        }
                        break;
                    default:
                        entityId = _entityExport.StartEntity(entity);
                        entityStarted = true;
                        // Generic route: viewport drawing runs first, and world drawing runs only
                        // when viewport drawing produced no positions.
                        entity.ViewportDraw(new EvvirelViewportDraw(br_color, entityId, entity, UnitInfo.Scale, mesh));
                        if(mesh.Positions.Count == 0)
                        {
                            entity.WorldDraw(new EvvirelWorldDraw(br_color, entityId, entity, false, mesh, UnitInfo.Scale));
                        }
                        ExportRutine(mesh, entityId);
                        break;
                }
            }
            catch (System.Exception ex)
            {
                amazon.lib.Log.Write("During ExportAutoCADEntity exception occured {0}", ex.ToString());
                // The entity is closed here only if it was started, because some failures happen
                // before StartEntity; the failed entity still counts toward progress below.
                if (entityStarted)
                    _entityExport.DoneEntity();
                exported = false;
            }
            // Progress is labelled with the block name for block references and with the DXF class
            // name otherwise.
            Export.exportProgress.PerformStep(entity is BlockReference ? (entity as BlockReference).Name : entity.ObjectId.ObjectClass.DxfName);
            return exported;
        }

        /// <summary>
        /// Stores the mesh built from the cloud's active file directly on this scene with identity
        /// transforms, keyed by the hash of the entity handle. The entity is closed with the
        /// scene's DoneEntity rather than through _entityExport.
        /// </summary>
        public void ExportPartOfPointCloud(PointCloudEx pcex)
        {
            int entityId = _entityExport.StartEntity(pcex);
            PushEntity();

            var mesh = new Cmesh(pcex.ActiveFileName, MeshDesc.PointCloudSource.Build);
            int skinId = mesh.StoreMaterials();
            int meshId = Add(mesh);
            var nodeData = new vimexp.NodeData
            {
                meshId = meshId,
                vol = null,
                meshCount = 1,
                skinId = skinId,
                geometryTransform = vim.Transform_d.CreateIdentity(),
                transform = vim.Transform_d.CreateIdentity()
            };

            AddNodeData(pcex.Id.Handle.Value.GetHashCode(), entityId, nodeData);
            DoneEntity();
        }

        /// <summary>
        /// Polyline3d, Polyline, Line, Circle and Arc are converted directly into line geometry
        /// with a material from br_color and Export.LinesTopology; for these types a null mesh is
        /// returned as null. Splines are returned untouched. Other curves go through the Civil 3D
        /// sample-line and instancing checks, then viewport drawing with a world-drawing fallback.
        /// </summary>
        public Cmesh ExportCurve(Curve curve, int entityId, TColor br_color, Cmesh mesh)
        {
            if (curve is Polyline3d polyline3D)
            {
                if (mesh != null)
                {
                    var material = new MaterialDesc(curve, br_color);
                    mesh.AddMaterial(material, Export.LinesTopology);
                    mesh.AddPolyline3D(polyline3D, UnitInfo.Scale);
                }

                return mesh;
            }
            else if (curve is Polyline polyline)
            {
                if (mesh != null)
                {
                    var material = new MaterialDesc(curve, br_color);
                    mesh.AddMaterial(material, Export.LinesTopology);
                    mesh.AddPolyline(polyline, UnitInfo.Scale);
                }

                return mesh;
            }
            else if (curve is Line line)
            {
                if (mesh != null)
                {
                    var material = new MaterialDesc(curve, br_color);
                    mesh.AddMaterial(material, Export.LinesTopology);
                    mesh.AddLine(line, UnitInfo.Scale);
                }

                return mesh;
            }
            else if (curve is Circle circle)
            {
                if (mesh != null)
                {
                    var material = new MaterialDesc(curve, br_color);
                    mesh.AddMaterial(material, Export.LinesTopology);
                    mesh.AddCircle(circle);
                }

                return mesh;
            }
            else if (curve is Arc arc)
            {
                if (mesh != null)
                {
                    var material = new MaterialDesc(curve, br_color);
                    mesh.AddMaterial(material, Export.LinesTopology);
                    mesh.AddArc(arc);
                }

                return mesh;
            }

            // From here on, exceptions are logged and the mesh is returned as far as it was
            // filled.
            try
            {
                if (curve is Spline)
                {
                    return mesh;
                }

                if (Export.CadFamily == CadFamily.Civil3D)
                {
                    if (mesh.AddSampleLine(curve, br_color))
                    {
                        return mesh;
                    }
                    // Instancing is tried only when the sample-line step added no line points;
                    // FindInstance may replace mesh through the ref argument.
                    if (0 == mesh.m_LineMesh.m_points.Count
                        && m_meshInstancing.FindInstance(curve, ref mesh, UnitInfo.Scale, br_color, entityId))
                    {
                        return mesh;
                    }
                }

                curve.ViewportDraw(new EvvirelViewportDraw(br_color, entityId, curve, UnitInfo.Scale, mesh));
                // World drawing runs only when viewport drawing gave neither face positions nor
                // line points.
                if (mesh.Positions.Count == 0 && mesh.m_LineMesh.m_points.Count == 0)
                    curve.WorldDraw(new EvvirelWorldDraw(br_color, entityId, curve, false, mesh, UnitInfo.Scale));
            }
            catch (System.Exception ex)
            {
                amazon.lib.Log.Write("ExportCurve export exception: " + ex.Message + ", stacktrace: " + ex.StackTrace);
            }

            return mesh;
        }

        /// <summary>
        /// Returns false and adds nothing when Close, given the squared far-distance limit, returns
        /// false. Otherwise the mesh and skin ids come from one of three cases. With no instance
        /// info, a new mesh is stored. With instance info not yet filled for this topology, the
        /// mesh is stored and its ids are recorded. With filled info, the stored ids are reused, so
        /// later instances share one stored mesh and skin and differ only in inst_tranform.
        /// </summary>
        private bool ExportMeshRutine(Cmesh mesh, int entityId)
        {
            if (mesh.Close(MaxFarSceneDistScaledSquared))
            {
                int skin_id = 0;
                int mesh_id = 0;
                if (mesh.meshInstanceInfo == null)
                {
                    skin_id = mesh.StoreMaterials();
                    // Meshes and node data go to the scene manager's current scene, not
                    // necessarily to this instance.
                    mesh_id = Export.sceneManager.CurrentScene.Add(mesh);
                }
                else if (mesh.meshInstanceInfo != null && !mesh.meshInstanceInfo.IsInfoUpdated(mesh.data.topology))
                {
                    skin_id = mesh.StoreMaterials();
                    mesh_id = Export.sceneManager.CurrentScene.Add(mesh);
                    mesh.meshInstanceInfo.SetInstanceInfo(skin_id, mesh_id, mesh.data.topology);
                }
                else
                {
                    skin_id = mesh.meshInstanceInfo.GetSkinId(mesh.data.topology);
                    mesh_id = mesh.meshInstanceInfo.GetMeshId(mesh.data.topology);
                }

                // now we have built mesh to export, we add it to scene
                var nodeData = new vimexp.NodeData
                {
                    meshId = mesh_id,
                    vol = null,
                    meshCount = 1,
                    skinId = skin_id,
                    geometryTransform = mesh.meshInstanceInfo == null ? vim.Transform_d.CreateIdentity() : mesh.meshInstanceInfo.inst_tranform,
                    transform = Utils.GetTransform(mesh.vOffset)
                };
                // Node data is keyed by the hash of the entity's handle value and tied to
                // entityId; its transform comes from the mesh's vOffset, and the bounding box is
                // grown with that transform.
                Export.sceneManager.CurrentScene.AddNodeData(mesh.m_entity.Id.Handle.Value.GetHashCode(), entityId, nodeData);
                AddBBoxPoint(mesh, nodeData == null ? null : nodeData.transform);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Expects the caller to have started entityId and leaves it closed on return. The line
        /// mesh is taken with GetLinesMesh before the main mesh goes through ExportMeshRutine. When
        /// the main mesh is stored, its entity is closed and the lines get a separate entity of
        /// their own; when it is not, the lines are stored under the original entityId. Exceptions
        /// are traced and not rethrown.
        /// </summary>
        public void ExportRutine(Cmesh mesh, int entityId)
        {
            bool isInScene = false;
            try
            {
                PushEntity();
                if (mesh != null)
                {
                    var mesh_lines = mesh.GetLinesMesh(MaxFarSceneDistScaledSquared);
                    if (ExportMeshRutine(mesh, entityId))
                    {
                        _entityExport.DoneEntity();
                        isInScene = true;
                        if (mesh_lines != null)
                        {
                            // The line entity falls back to the main mesh's entity when the line
                            // mesh has none.
                            entityId = _entityExport.StartEntity(mesh_lines.m_entity ?? mesh.m_entity);
                            PushEntity();
                            ExportMeshRutine(mesh_lines, entityId);
                            _entityExport.DoneEntity();
                        }
                    }
                    else if (mesh_lines != null)
                    {
                        ExportMeshRutine(mesh_lines, entityId);
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"In Export Rutine exception: {ex.Message}, stacktrace: {ex.StackTrace}");
            }

            // Closes entityId when the main mesh was not stored or when an exception came before
            // its DoneEntity.
            if (!isInScene)
                _entityExport.DoneEntity();
        }

        public event LayerCreatingDel LayerCreatingEvent;
        /// <summary>
        /// Raises the layer event and then unsubscribes AddLayertoHierarchy, so that handler runs
        /// at most once per subscription; with no subscribers, nothing happens.
        /// </summary>
        public void CreateEventForLayer()
        {
            if (LayerCreatingEvent is not null)
            {
                LayerCreatingEvent();
                LayerCreatingEvent -= AddLayertoHierarchy;
            }
        }

        /// <summary>
        /// Starts and pushes the layer entity and leaves it open; no DoneEntity is called for it
        /// here.
        /// </summary>
        private void AddLayertoHierarchy()
        {
            _entityExport.StartEntity(layer);
            PushEntity();
            isLayerCreated = true;
        }

        /// <summary>
        /// Non-entities and invisible entities are skipped; the result is true in every case,
        /// whatever ExportAutoCADEntity returns.
        /// </summary>
        public bool EntityExport(ObjectId id)
        {
            if (Export.m_transaction.GetObject(id, OpenMode.ForRead) is Entity entity)
            {
                if (entity.Visible)
                    ExportAutoCADEntity(entity);
            }
            return true;
        }

        /// <summary>
        /// Finishes entity export and drops the writer; any export call after this would
        /// dereference a null _entityExport.
        /// </summary>
        public void Done()
        {
            _entityExport.Done();
            _entityExport = null;
        }

    }
}
