/*
 * Turns AutoCAD draw callbacks into mesh and line data for the viewer: circles, lines, point-list
 * polylines, polygons, grids and shells add a material description and then geometry to the
 * current Cmesh, while most other primitives are accepted and dropped. EvvirelSubEntityTraits
 * writes color, true color, layer, material and texture transform straight into fields of its
 * EvvirelWorldGeometry, so traits set before a primitive decide that primitive's material. Draw
 * walks a block table record's entities in a read transaction and routes each one to a curve,
 * region, solid or nested draw path, and for xref links it flushes a mesh per entity.
 * EvvirelContext answers context queries with fixed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

namespace Evvirel
{
    /// <summary>
    /// AutoCAD WorldGeometry class.
    /// Preferrable way to export geometry into viewer.
    /// </summary>
    class EvvirelWorldGeometry : WorldGeometry
    {
        /// <summary>
        /// Color handed to every material built here. Draw overwrites it for each entity of a
        /// block, and the traits' Color setter may replace it, so its value depends on the last
        /// entity or trait processed.
        /// </summary>
        public TColor blockRef_color;
        /// <summary>
        /// Mirrors Dxf EntityColor
        /// </summary>
        public EntityColor? true_color;
        /// <summary>
        /// Entity being drawn. Its properties feed every MaterialDesc, its database opens the
        /// transaction in Draw, and the final xref flush starts a fresh mesh from it.
        /// </summary>
        private Entity m_entity;
        /// <summary>
        /// Set by the traits' Layer setter; stays ObjectId.Null until that setter runs.
        /// </summary>
        public ObjectId layerId = ObjectId.Null;
        /// <summary>
        /// Set from the traits' Mapper. GetMaterial combines it with the material id to key the
        /// textured material cache, so both values go into the key.
        /// </summary>
        public Matrix3d TextureTransform = Matrix3d.Identity;
        /// <summary>
        /// When true, Draw reports progress per entity and sends the mesh to the scene before
        /// moving to the next entity.
        /// </summary>
        private bool isXrefLink;
        /// <summary>
        /// Mesh that receives the geometry. The primitives that test it return without output when
        /// it is null, and Draw replaces it with a new mesh for each xref entity.
        /// </summary>
        private Cmesh m_mesh;
        /// <summary>
        /// Material id from the traits' Material setter; GetMaterial looks up textures only when it
        /// is not ObjectId.Null.
        /// </summary>
        public ObjectId m_acad_current_matId = ObjectId.Null;
        /// <summary>
        /// Entity index passed to nested draws and to the scene's curve and region export, so
        /// nested geometry is recorded under the outer entity's index unless additional geometry
        /// nodes are enabled.
        /// </summary>
        private int m_entityId = 0;
        /// <summary>
        /// Unit scale applied to lines and handed unchanged to every nested world draw and viewport
        /// draw object.
        /// </summary>
        private readonly double _unitScale;

        /// <summary>
        /// Only stores the arguments. true_color, layerId, the texture transform and the material
        /// id keep their defaults until a traits object sets them.
        /// </summary>
        public EvvirelWorldGeometry(TColor br_color, int entityId, Entity ent, bool _isXrefLink, Cmesh mesh, double unitScale)
        {
            isXrefLink = _isXrefLink;
            m_entityId = entityId;
            m_mesh = mesh;
            blockRef_color = br_color;
            m_entity = ent;
            _unitScale = unitScale;
        }
        /// <summary>
        /// Extents are ignored; no member here reads them.
        /// </summary>
        public override void SetExtents(Autodesk.AutoCAD.DatabaseServices.Extents3d extents)
        {
        }

        public override void StartAttributesSegment()
        {
        }

        /// <summary>
        /// Without a mesh it returns at once, but still returns true so the caller goes on drawing.
        /// Otherwise it builds an AutoCAD Circle whose thickness is half the radius (radius 4 gives
        /// thickness 2), registers a line-topology material and adds the circle.
        /// </summary>
        public override bool Circle(Point3d center, double radius, Vector3d normal)
        {
            if (m_mesh == null)
            {
                return true;
            }
            Circle circle = new Circle(center, normal, radius);
            circle.Thickness = radius*0.5;// in model unit 

            var MatDesc = new MaterialDesc(m_entity, blockRef_color, true_color, layerId);
            m_mesh.AddMaterial(MatDesc, Export.LinesTopology);
            m_mesh.AddCircle(circle);

            return true;
        }

        /// <summary>
        /// Not supported yet.
        /// </summary>
        /// <param name="firstPoint"></param>
        /// <param name="secondPoint"></param>
        /// <param name="thirdPoint"></param>
        /// <returns></returns>
        public override bool Circle(Point3d firstPoint, Point3d secondPoint, Point3d thirdPoint)
        {
            return true;
        }

        /// <summary>
        /// Not supported yet.
        /// </summary>
        /// <param name="center"></param>
        /// <param name="radius"></param>
        /// <param name="normal"></param>
        /// <param name="startVector"></param>
        /// <param name="sweepAngle"></param>
        /// <param name="arcType"></param>
        /// <returns></returns>
        public override bool CircularArc(Point3d center, double radius, Vector3d normal, Vector3d startVector, double sweepAngle, ArcType arcType)
        {
            return true;
        }

        /// <summary>
        /// Not supported yet.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="point"></param>
        /// <param name="endingPoint"></param>
        /// <param name="arcType"></param>
        /// <returns></returns>
        public override bool CircularArc(Point3d start, Point3d point, Point3d endingPoint, ArcType arcType)
        {
            return true;
        }

        /// <summary>
        /// A Line is added with the unit scale, and a BlockTableRecord has each of its entities
        /// exported into the current mesh or a fresh one. Any other drawable is ignored. The method
        /// returns true in every case, also after a cancel.
        /// </summary>
        public override bool Draw(Drawable value)
        {
            Line line = value as Line;
            if (line != null)
            {
                var desc = new MaterialDesc(m_entity, blockRef_color, true_color, layerId);
                m_mesh.AddMaterial(desc, Export.LinesTopology);
                m_mesh.AddLine(value as Line, _unitScale);
                return true;
            }
            if (value is BlockTableRecord blockTable)
            {
                // PolyFaceMesh and Face entities are collected here and drawn only after all other
                // entities of the block.
                var skippedEntities = new List<Entity>();
                if (isXrefLink)
                {
                    // For xref links the progress maximum grows by the record's entity count.
                    // Steps are taken below only for entities that pass the visibility and layer
                    // checks.
                    Export.exportProgress.Maximum += blockTable.Cast<ObjectId>().Count();
                }
                // Read transaction on the drawing entity's database, used to open each entity and
                // its layer record. The using block disposes it on every exit, including the early
                // return after a cancel.
                using (var trans = m_entity.Database.TransactionManager.StartTransaction())
                {
                    foreach (var objId in blockTable as BlockTableRecord)
                    {
                        // Checked before each entity. Returning here leaves deferred entities
                        // undrawn and skips the final xref flush.
                        if (Export.exportProgress.isCanceled) { return true; }
                        var ent = trans.GetObject(objId, OpenMode.ForRead) as Entity;
                        if (!ent.Visible)
                            continue;

                        var layerTableRecord = trans.GetObject(ent.LayerId, OpenMode.ForRead) as LayerTableRecord;
                        // Entities on hidden, off or frozen layers produce no geometry and no
                        // progress step.
                        if (layerTableRecord.IsHidden || layerTableRecord.IsOff || layerTableRecord.IsFrozen)
                            continue;
                        // blockRef_color is a field and is not reset between entities. A by-layer
                        // entity takes its layer's color when one is found, an explicitly colored
                        // entity takes its own color, and any other entity keeps the color left by
                        // the previous entity or the constructor.
                        if (ent.EntityColor.IsByLayer)
                        {
                            TColor layerColor = MaterialDesc.GetColorByLayer(ent, ObjectId.Null);
                            blockRef_color = layerColor == null ? blockRef_color : layerColor;
                        }
                        else if (ent.EntityColor.IsByColor)
                        {
                            blockRef_color = new TColor(ent.Color);
                        }

                        if (isXrefLink)
                        {
                            // The progress label is the block name for block references and the
                            // DXF class name for everything else.
                            Export.exportProgress.PerformStep(ent is BlockReference br ? br.Name : ent.ObjectId.ObjectClass.DxfName);
                            // Geometry gathered so far is sent to the scene as an xref mesh before
                            // the next entity starts. The key is the part after '|' when the mesh
                            // entity's layer splits into exactly two parts; otherwise it is the
                            // whole layer name. Layer 'Site|Walls' gives 'Walls', 'Walls' stays
                            // 'Walls', and 'A|B|C' stays 'A|B|C'.
                            if (m_mesh.Positions.Count > 0 || m_mesh.m_LineMesh.m_points.Count > 0)
                            {
                                var xrefostanovka = m_mesh.m_entity.Layer.Split('|');
                                var  update_live_Xref_ednob = xrefostanovka.Count() == 2 ? xrefostanovka[1] : m_mesh.m_entity.Layer;
                                Export.sceneManager.CurrentScene.UpdateXrefMesh(update_live_Xref_ednob, m_mesh);
                            }
                            // Every xref entity gets its own mesh, so its geometry is flushed
                            // separately from the others.
                            m_mesh = new Cmesh(ent);
                        }

                        // Solids and surfaces are drawn through a nested world draw with the xref
                        // flag cleared.
                        if (ent is Solid3d || ent is Surface)
                        {
                            // With additional geometry nodes, the solid gets its own mesh and a
                            // new entity index from StartEntity, and ExportRutine exports it right
                            // away. Otherwise its geometry goes into the current mesh under
                            // m_entityId.
                            if (Export.bCreateAdditionalGeometryNodes)
                            {
                                Cmesh m = new Cmesh(ent);
                                int i = Export.sceneManager.CurrentScene._entityExport.StartEntity(ent);
                                ent.WorldDraw(new EvvirelWorldDraw(blockRef_color, i, ent, false, m, _unitScale));
                                Export.sceneManager.CurrentScene.ExportRutine(m, i);
                            }
                            else
                                ent.WorldDraw(new EvvirelWorldDraw(blockRef_color, m_entityId, ent, false, m_mesh, _unitScale));
                        }
                        else if (ent is Curve)
                        {
                            // Curves and regions go to the scene's own export methods with the
                            // current color and mesh, not through a draw callback.
                            Export.sceneManager.CurrentScene.ExportCurve(ent as Curve, m_entityId, blockRef_color, m_mesh);
                        }
                        else if (ent is Region)
                        {
                            Export.sceneManager.CurrentScene.ExportRegion(ent as Region, m_entityId, blockRef_color, m_mesh);
                        }
                        else if (ent is PolyFaceMesh || ent is Face)
                        {
                            skippedEntities.Add(ent);//to dispalay these negative scaled geometry inside block ref off a different export behaviour  for this case
                        }
                        else if (ent is BlockReference)
                        {
                            // Nested block references are drawn recursively with the same xref
                            // flag unless ExporBlock_as_Link returns true for them.
                            if (!Export.ExporBlock_as_Link(ent as BlockReference))
                                ent.WorldDraw(new EvvirelWorldDraw(blockRef_color, m_entityId, ent, isXrefLink, m_mesh, _unitScale));
                        }
                        else
                        {

                            // Other entities try ViewportDraw first, and WorldDraw runs only when
                            // that added no positions, so an entity is not drawn twice. Only
                            // Positions is compared, so line points added by the viewport draw do
                            // not count toward this check.
                            int beforeCount = m_mesh.Positions.Count;
                            ent.ViewportDraw(new EvvirelViewportDraw(blockRef_color, m_entityId, ent, _unitScale, m_mesh));
                            if (beforeCount == m_mesh.Positions.Count)
                                ent.WorldDraw(new EvvirelWorldDraw(blockRef_color, m_entityId, ent, isXrefLink, m_mesh, _unitScale));
                        }
                    }
                    // Deferred entities are drawn with the color the loop left in blockRef_color,
                    // not the color computed when they were collected. The xref flag is cleared
                    // for them.
                    if (skippedEntities.Count > 0)
                    {
                        foreach (var ent in skippedEntities)
                        {
                            if (ent is PolyFaceMesh || ent is Face)
                                ent.WorldDraw(new EvvirelWorldDraw(blockRef_color, m_entityId, ent, false, m_mesh, _unitScale));
                        }
                    }
                    // Final flush for xref links, using the same layer key rule as the loop. The
                    // mesh is replaced by a fresh one for the drawing entity only when something
                    // was flushed.
                    if (isXrefLink)
                    {
                        if (m_mesh.Positions.Count > 0 || m_mesh.m_LineMesh.m_points.Count > 0)
                        {
                            var xrefostanovka = m_mesh.m_entity.Layer.Split('|');
                            var update_live_Xref_ednob = xrefostanovka.Count() == 2 ? xrefostanovka[1] : m_mesh.m_entity.Layer;
                            Export.sceneManager.CurrentScene.UpdateXrefMesh(update_live_Xref_ednob, m_mesh);
                          
                            m_mesh = new Cmesh(m_entity);
                        }
                    }
                }
            }
            return true;
        }
        
        /// <summary>
        /// Not supported yet.
        /// </summary>
        /// <param name="center"></param>
        /// <param name="normal"></param>
        /// <param name="majorAxisLength"></param>
        /// <param name="minorAxisLength"></param>
        /// <param name="startDegreeInRads"></param>
        /// <param name="endDegreeInRads"></param>
        /// <param name="tiltDegreeInRads"></param>
        /// <param name="arcType"></param>
        /// <returns></returns>
        public override bool EllipticalArc(Point3d center, Vector3d normal, double majorAxisLength, double minorAxisLength, double startDegreeInRads, double endDegreeInRads, double tiltDegreeInRads, ArcType arcType)
        {
            return true;
        }

        /// <summary>
        /// Not supported yet.
        /// </summary>
        /// <param name="imageSource"></param>
        /// <param name="position"></param>
        /// <param name="u"></param>
        /// <param name="v"></param>
        /// <returns></returns>
        public override bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v)
        {
            return true;
        }

        /// <summary>
        /// Not supported yet.
        /// </summary>
        /// <param name="imageSource"></param>
        /// <param name="position"></param>
        /// <param name="u"></param>
        /// <param name="v"></param>
        /// <param name="transparencyMode"></param>
        /// <returns></returns>
        public override bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v, TransparencyMode transparencyMode)
        {
            return true;
        }

        /// <summary>
        /// Exports a mesh grid.
        /// </summary>
        /// <param name="rows"></param>
        /// <param name="columns"></param>
        /// <param name="points"></param>
        /// <param name="edgeData"></param>
        /// <param name="faceData"></param>
        /// <param name="vertexData"></param>
        /// <param name="bAutoGenerateNormals"></param>
        /// <returns></returns>
        public override bool Mesh(Int32 rows, Int32 columns, Point3dCollection points, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)
        {
            // The grid of rows by columns points gets the texture-aware material from GetMaterial,
            // and that material is registered before the surface is added.
            if (m_mesh == null)
            {
                return true;
            }
            var desc = GetMaterial();
            m_mesh.AddMaterial(desc, (vimexp.MeshDesc.TopologyType)0);
            m_mesh.AddSurface(points, rows, columns, vertexData, m_entity);
            return true;
        }

        /// <summary>
        /// Always identity, whatever PushModelTransform has put on TransformStack.
        /// </summary>
        public override Matrix3d ModelToWorldTransform
        {
            get { return Matrix3d.Identity; }
        }

        /// <summary>
        /// Not supported yet.
        /// </summary>
        /// <param name="gdiDrawObject"></param>
        /// <param name="position"></param>
        /// <param name="u"></param>
        /// <param name="v"></param>
        /// <returns></returns>
        public override bool OwnerDraw(GdiDrawObject gdiDrawObject, Point3d position, Vector3d u, Vector3d v)
        {
            return true;
        }

        /// <summary>
        /// Not supported yet.
        /// </summary>
        /// <param name="numPolygonPositions"></param>
        /// <param name="polygonPositions"></param>
        /// <param name="numPolygonPoints"></param>
        /// <param name="polygonPoints"></param>
        /// <param name="outlineColors"></param>
        /// <param name="outlineTypes"></param>
        /// <param name="fillColors"></param>
        /// <param name="fillOpacities"></param>
        /// <returns></returns>
        public override bool PolyPolygon(UInt32Collection numPolygonPositions, Point3dCollection polygonPositions, UInt32Collection numPolygonPoints, Point3dCollection polygonPoints, EntityColorCollection outlineColors, LinetypeCollection outlineTypes, EntityColorCollection fillColors, TransparencyCollection fillOpacities)
        {
            return true;
        }

        /// <summary>
        /// Not supported yet.
        /// </summary>
        /// <param name="polylineCollection"></param>
        /// <returns></returns>
        public override bool PolyPolyline(PolylineCollection polylineCollection)
        {
            return true;
        }
        /// <summary>
        /// Unlike Mesh and Shell, this uses the plain color and layer description with no texture
        /// lookup.
        /// </summary>
        public override bool Polygon(Point3dCollection points)
        {
            var desc = new MaterialDesc(m_entity, blockRef_color, true_color, layerId);
            m_mesh.AddMaterial(desc, (vimexp.MeshDesc.TopologyType)0);
            m_mesh.AddSurface(points);
            return true;
        }

        /// <summary>
        /// Produces output only when the export parameters enable lines; otherwise the polyline is
        /// accepted and dropped. The points go in through AddPolylineAsSurface with line topology.
        /// </summary>
        public override bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker)
        {
            if (Export.exportArgs.export_params.lines)
            {
                var desc = new MaterialDesc(m_entity, blockRef_color, true_color, layerId);
                m_mesh.AddMaterial(desc, Export.LinesTopology);
                m_mesh.AddPolylineAsSurface(points);
            }
            return true;
        }

        /// <summary>
        /// Polyline objects and database polyline segments reach no mesh; only the point-list
        /// overload above produces output.
        /// </summary>
        public override bool Polyline(Autodesk.AutoCAD.GraphicsInterface.Polyline polylineObj)
        {
            return true;
        }

        public override bool Polyline(Autodesk.AutoCAD.DatabaseServices.Polyline value, int fromIndex, int segments)
        {
            return true;
        }

        public override bool Polypoint(Point3dCollection points, Vector3dCollection normals, IntPtrCollection subentityMarkers)
        {
            return true;
        }

        /// <summary>
        /// Clip boundaries are neither stored nor applied, so the push and pop calls for them do
        /// nothing.
        /// </summary>
        public override void PopClipBoundary()
        {
        }

        /// <summary>
        /// Must stay paired with a PushModelTransform call; each overload pushes exactly one
        /// entry, so a pop removes the entry of its matching push.
        /// </summary>
        public override bool PopModelTransform()
        {
            TransformStack.PopTransform();
            return true;
        }

        public override bool PushClipBoundary(ClipBoundary boundary)
        {
            return true;
        }

        /// <summary>
        /// Pushes the plane-to-world matrix for the normal as a single entry.
        /// </summary>
        public override bool PushModelTransform(Vector3d normal)
        {
            TransformStack.PushTransform(Matrix3d.PlaneToWorld(normal));
            return true;
        }


        public override bool PushModelTransform(Matrix3d matrix)
        {
            TransformStack.PushTransform(matrix);
            return true;
        }

        /// <summary>
        /// The orientation, position and scale pushes put nothing onto TransformStack and return
        /// identity.
        /// </summary>
        public override Matrix3d PushOrientationTransform(OrientationBehavior behavior)
        {
            return Matrix3d.Identity;
        }

        public override Matrix3d PushPositionTransform(PositionBehavior behavior, Point3d offset)
        {
            return Matrix3d.Identity;
        }

        public override Matrix3d PushPositionTransform(PositionBehavior behavior, Point2d offset)
        {
            return Matrix3d.Identity;
        }

        public override Matrix3d PushScaleTransform(ScaleBehavior behavior, Point3d extents)
        {
            return Matrix3d.Identity;
        }

        public override Matrix3d PushScaleTransform(ScaleBehavior behavior, Point2d extents)
        {
            return Matrix3d.Identity;
        }
        /// <summary>
        /// Not supported yet.
        /// </summary>
        /// <param name="point1"></param>
        /// <param name="point2"></param>
        /// <returns></returns>
        public override bool Ray(Point3d point1, Point3d point2)
        {
            return true;
        }

        /// <summary>
        /// Not supported yet.
        /// </summary>
        /// <param name="count"></param>
        /// <param name="start"></param>
        /// <param name="step"></param>
        /// <returns></returns>
        public override bool RowOfDots(Int32 count, Point3d start, Vector3d step)
        {
            return true;
        }

        /// <summary>
        /// Return textures processed from AutoCAD database.
        /// </summary>
        /// <returns></returns>
        private MaterialDesc GetMaterial()
        {
            // Starts from the plain color and layer description. Texture data is used only when
            // render appearance export is on and the traits have set a material id.
            MaterialDesc mat = new MaterialDesc(m_entity, blockRef_color, true_color, layerId);
            if (Export.exportArgs.export_params.render_appearance && m_acad_current_matId != ObjectId.Null)
            {
                // The hash mixes the texture transform with the material id, so the same material
                // under a different mapping is looked up separately.
                ulong mapperHash = Utils.MakeMapperHash(TextureTransform, m_acad_current_matId);
                if (Export.sceneManager.CurrentScene.TexturedMaterialСache.TryGetValue(mapperHash, out var texturedMat))
                {
                    // A cached entry that is null falls back to the plain description.
                    mat = texturedMat ?? mat;
                }
                else
                {
                    // On a cache miss the plain description is extended with the material's
                    // texture data and tagged with the same hash.
                    mat.UpdateByExtendedMaterial(m_acad_current_matId, TextureTransform, mapperHash);
                }
            }
            return mat;
        }

        /// <summary>
        /// Adds a shell, made of points plus a face list, with the texture-aware material from
        /// GetMaterial. It follows the same null-mesh rule as Circle and Mesh.
        /// </summary>
        public override bool Shell(Point3dCollection points, IntegerCollection faces, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)
        {
            if (m_mesh == null)
            {
                return true;
            }
            var desc = GetMaterial();
            m_mesh.AddMaterial(desc, (vimexp.MeshDesc.TopologyType)0);
            m_mesh.AddSurface(points, faces, vertexData, m_entity);
            return true;
        }

        /// <summary>
        /// Not supported yet.
        /// </summary>
        /// <param name="position"></param>
        /// <param name="normal"></param>
        /// <param name="direction"></param>
        /// <param name="height"></param>
        /// <param name="width"></param>
        /// <param name="oblique"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public override bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message)
        {
            return true;
        }

        /// <summary>
        /// Not supported yet.
        /// </summary>
        /// <param name="position"></param>
        /// <param name="normal"></param>
        /// <param name="direction"></param>
        /// <param name="message"></param>
        /// <param name="raw"></param>
        /// <param name="textStyle"></param>
        /// <returns></returns>
        public override bool Text(Point3d position, Vector3d normal, Vector3d direction, string message, bool raw, TextStyle textStyle)
        {
            return true;
        }

        /// <summary>
        /// Not supported yet.
        /// </summary>
        /// <param name="startPoint"></param>
        /// <param name="endPoint"></param>
        /// <returns></returns>
        public override bool WorldLine(Point3d startPoint, Point3d endPoint)
        {
            return true;
        }

        /// <summary>
        /// Always identity, matching ModelToWorldTransform.
        /// </summary>
        public override Matrix3d WorldToModelTransform
        {
            get { return Matrix3d.Identity; }
        }

        /// <summary>
        /// Not supported yet.
        /// </summary>
        /// <param name="point1"></param>
        /// <param name="point2"></param>
        /// <returns></returns>
        public override bool Xline(Point3d point1, Point3d point2)
        {
            return true;
        }

        public override bool Edge(Curve2dCollection e)
        {
            return true;
        }

    }
    /// <summary>
    /// EvvirelWorldDraw context class.
    /// </summary>
    public class EvvirelContext : Context
    {
        private Entity m_ent;

        public EvvirelContext(Entity ent)
        {
            m_ent = ent;
        }

        /// <summary>
        /// Drawing database object.
        /// </summary>
        public override Database Database
        {
            // Returns the host's working database, not the database of the entity given to the
            // constructor.
            get { return HostApplicationServices.WorkingDatabase; }
        }

        /// <summary>
        /// Boundary clipping.
        /// </summary>
        public override bool IsBoundaryClipping
        {
            get { return false; }
        }

        /// <summary>
        /// Plots.
        /// </summary>
        public override bool IsPlotGeneration
        {
            get { return false; }
        }

        /// <summary>
        /// PsOut.
        /// </summary>
        public override bool IsPostScriptOut
        {
            get { return false; }
        }

        /// <summary>
        /// Nesting.
        /// </summary>
        public override bool IsNesting
        {
            // Nesting is reported as true, while boundary clipping, plot generation and PostScript
            // output are reported false, whatever entity is drawn.
            get { return true; }
        }
    }
    /// <summary>
    /// EvvirelWorldDraw subtraits class.
    /// </summary>
    class EvvirelSubEntityTraits : SubEntityTraits
    {
        /// <summary>
        /// The Color, Layer, Material, Mapper and TrueColor setters write through to this geometry
        /// object; every other trait is only stored in this class.
        /// </summary>
        private EvvirelWorldGeometry m_geometry;
        private short color;
        private int drawFlags;
        private Fill fill;
        private FillType fillType;
        private ObjectId layer;
        private ObjectId lineType;
        private double lineTypeScale;
        private LineWeight lineWeight;
        private ObjectId material;
        private PlotStyleDescriptor plotStyleDescriptor;
        private bool sectionable;
        private bool selectionOnlyGeometry;
        private IntPtr markerId;
        private ShadowFlags shadowFlags;
        private double thickness;
        private Transparency transparency;
        private EntityColor trueColor;
        private ObjectId visualStyle;

        public EvvirelSubEntityTraits(EvvirelWorldGeometry geometry)
        {
            m_geometry = geometry;
        }

        public override Int16 Color
        {
            get { return color; }
            set
            {
                color = value;
                // An explicit ByColor block color wins over the index set here. Otherwise it is
                // replaced by the ACI color built from the index, including when the block color
                // has no m_Color: a by-layer block color with value 5 becomes ACI color 5.
                // blockRef_color must not be null when this setter runs.
                m_geometry.blockRef_color = m_geometry.blockRef_color.m_Color?.ColorMethod== ColorMethod.ByColor
                    ? m_geometry.blockRef_color : new TColor(Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, value));
            }
        }

        public override Int32 DrawFlags
        {
            get
            {
                return drawFlags;
            }
            set
            {
                drawFlags = value;
            }
        }

        public override Fill Fill
        {
            get
            {
                return fill;
            }
            set
            {
                fill = value;
            }
        }

        public override FillType FillType
        {
            get
            {
                return fillType;
            }
            set
            {
                fillType = value;
            }
        }

        public override ObjectId Layer
        {
            get
            {
                return layer;
            }
            set
            {
                layer = value;
                // Copied into the geometry so materials built after this use the new layer.
                m_geometry.layerId = value;
            }
        }

        public override ObjectId LineType
        {
            get
            {
                return lineType;
            }
            set
            {
                lineType = value;
            }
        }

        public override double LineTypeScale
        {
            get
            {
                return lineTypeScale;
            }
            set
            {
                lineTypeScale = value;
            }
        }

        public override LineWeight LineWeight
        {
            get
            {
                return lineWeight;
            }
            set
            {
                lineWeight = value;
            }
        }

        /// <summary>
        /// The getter returns null, never the mapper last set. The setter keeps only the mapper's
        /// Transform, so it needs a non-null mapper.
        /// </summary>
        public override Mapper Mapper
        {
            get
            {
                return null;
            }
            set
            {
                m_geometry.TextureTransform = value.Transform;
            }
        }

        public override ObjectId Material
        {
            get
            {
                return material;
            }
            set
            {
                material = value;
                // Copied into the geometry, where GetMaterial uses it for the texture lookup.
                m_geometry.m_acad_current_matId = value;
            }
        }

        public override PlotStyleDescriptor PlotStyleDescriptor
        {
            get
            {
                return plotStyleDescriptor;
            }
            set
            {
                plotStyleDescriptor = value;
            }
        }

        public override Boolean Sectionable
        {
            get
            {
                return sectionable;
            }
            set
            {
                sectionable = value;
            }
        }

        public override Boolean SelectionOnlyGeometry
        {
            get
            {
                return selectionOnlyGeometry;
            }
            set
            {
                selectionOnlyGeometry = value;
            }
        }

        public override void SetSelectionMarker(IntPtr mrkrId)
        {
            markerId = mrkrId;
        }

        public override ShadowFlags ShadowFlags
        {
            get
            {
                // Reports cast-and-receive shadows regardless of the value last set.
                return ShadowFlags.ShadowsCastAndReceive;
            }
            set
            {
                shadowFlags = value;
            }
        }

        public override Double Thickness
        {
            get
            {
                return thickness;
            }
            set
            {
                thickness = value;
            }
        }

        public override Transparency Transparency
        {
            get
            {
                return transparency;
            }
            set
            {
                transparency = value;
            }
        }

        public override EntityColor TrueColor
        {
            get
            {
                return trueColor;
            }
            set
            {
                // Written to the geometry as well, so every MaterialDesc built afterwards carries
                // this true color.
                m_geometry.true_color = value;
                this.trueColor = value;
            }
        }

        public override ObjectId VisualStyle
        {
            get
            {
                return visualStyle;
            }
            set
            {
                visualStyle = value;
            }
        }
    }
}
