/*
 * Receives the primitives an entity emits during viewport drawing and turns the ones the export
 * uses into geometry and materials on a Cmesh. Circles, center-form arcs, polygons and point-list
 * polylines become line geometry when the export enables lines, while Mesh and Shell become
 * surfaces whose material comes from GetMaterial. Draw expands a block table record by dispatching
 * each child to a nested draw object or to the current scene. The color, layer, true color,
 * material id and texture transform fields are shared with EvvirelSubVEntityTraits, whose setters
 * write them before primitives arrive. Other primitives are accepted and discarded, and the
 * model/world transform queries answer identity.
 */
using System;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;
using vimexp;
namespace Evvirel
{
    internal class EvvirelViewGeometry : ViewportGeometry
    {
        /// <summary>
        /// Color applied to what is emitted; starts as the color passed in, is replaced by the
        /// Color trait setter and by Draw's layer lookup, and is handed to every nested draw object
        /// Draw creates.
        /// </summary>
        public TColor blockRef_color;
        /// <summary>
        /// Null until the TrueColor trait is set; passed as-is into the MaterialDesc for polygons,
        /// polylines and surfaces.
        /// </summary>
        public EntityColor? true_color = null;
        public ObjectId layerId = ObjectId.Null;


        private Entity m_entity;
        /// <summary>
        /// May be null; Mesh, Shell and CircularArc skip their work in that case.
        /// </summary>
        private Cmesh m_mesh;
        private int m_entityId;
        /// <summary>
        /// Passed unchanged to every nested EvvirelWorldDraw and EvvirelViewportDraw created in
        /// Draw.
        /// </summary>
        private double _unitScale;
        /// <summary>
        /// Set from the Mapper trait and, together with m_acad_current_matId, forms the key for the
        /// textured material cache in GetMaterial.
        /// </summary>
        public Matrix3d TextureTransform = Matrix3d.Identity;
        public ObjectId m_acad_current_matId = ObjectId.Null;

        public EvvirelViewGeometry(TColor br_color, int entityId, Entity ent, double unitScale, Cmesh mesh = null)
        {
            this.m_entityId = entityId;
            this.m_mesh = mesh;
            this.blockRef_color = br_color;
            this.m_entity = ent;
            this._unitScale = unitScale;
        }
        /// <summary>
        /// Device-context and eye-space primitives are acknowledged with true and produce nothing
        /// in the export.
        /// </summary>
        public override bool DeviceContextPolygon(Point3dCollection points)
        {
            return true;
        }

        public override bool DeviceContextPolyline(Point3dCollection points)
        {
            return true;
        }

        public override bool DeviceContextRasterImage(Point3d origin, Vector3d u, Vector3d v, Matrix2d pixel, ObjectId entityId, ImageOrg imageOrg, int imageWidth, int imageHeight, short imageColorDepth, bool transparency, ImageSource source, Vector3d unRotated, ImageOrg originalImage, Matrix2d unRotatedPixel, int unRotatedImageWidth, int unRotatedImageHeight)
        {
            return true;
        }

        public override bool PolygonEye(Point3dCollection points)
        {
            return true;
        }

        public override bool PolylineEye(Point3dCollection points)
        {
            return true;
        }

        public override bool Circle(Point3d center, double radius, Vector3d normal)
        {
            if (Export.exportArgs.export_params.lines)
            {
                // The circle's material carries only the block reference color, with no entity,
                // true color or layer, unlike Polygon and Polyline.
                MaterialDesc entityParamCircle = new MaterialDesc(null, blockRef_color);
                m_mesh.AddMaterial(entityParamCircle, MeshDesc.TopologyType.Lines);
                // The center, normal and radius are wrapped in a database Circle entity, which is
                // what AddCircle takes.
                Circle circle = new Circle(center, normal, radius);
                m_mesh.AddCircle(circle);
            }
            return true;
        }

        public override bool Circle(Point3d firstPoint, Point3d secondPoint, Point3d thirdPoint)
        {
            // The three-point forms of circle and arc are not exported; only the center-radius
            // forms reach the mesh.
            return true;
        }

        /// <summary>
        /// Like Circle, arcs are added only when the export enables lines and a mesh is present.
        /// </summary>
        public override bool CircularArc(Point3d center, double radius, Vector3d normal, Vector3d startVector, double sweepAngle, ArcType arcType)
        {

            if (Export.exportArgs.export_params.lines && m_mesh != null)
            {
                MaterialDesc entityParam = new MaterialDesc(null, blockRef_color);
                m_mesh.AddMaterial(entityParam, MeshDesc.TopologyType.Lines);
                m_mesh.AddCircularArc(center, radius, normal, startVector, sweepAngle, arcType);
            }
            return true;
        }

        public override bool CircularArc(Point3d start, Point3d point, Point3d endingPoint, ArcType arcType)
        {
            return true;
        }

        public override bool Draw(Drawable value)
        {

            // Null for any drawable that is not a block table record; then no children are drawn,
            // though the layer recolor below still runs and true is returned.
            BlockTableRecord btr = (value as BlockTableRecord);
            // With a layer set by the traits, the color is recomputed from the entity and that
            // layer; the result replaces blockRef_color, so it also applies to everything this
            // geometry emits afterwards.
            blockRef_color = (layerId != ObjectId.Null) ? MaterialDesc.GetColorByLayer(m_entity, layerId) : blockRef_color;
            // Children are opened read-only through this transaction on the current document's
            // database; it is disposed when Draw returns.
            using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.CurrentDocument.Database.TransactionManager.StartTransaction())
            {
                if (btr != null)
                {
                    List<Entity> _faces = new List<Entity>();
                    foreach (ObjectId entId in btr)
                    {
                        // Cancellation stops mid-record: remaining children and any faces
                        // collected so far are not drawn, and true is still returned.
                        if (Export.exportProgress.isCanceled) { return true; };
                        Entity ent = tr.GetObject(entId, OpenMode.ForRead) as Entity;
                        if (ent is Solid3d)
                        {
                            // Solids draw through a new world-draw object sharing this mesh,
                            // entity id, color and unit scale, with the xref flag false.
                            ent.WorldDraw(new EvvirelWorldDraw(blockRef_color, m_entityId, ent, false, m_mesh, _unitScale));
                        }
                        else if (ent is Curve curve)
                        {
                            // Curves and regions go to the current scene's exporters; with no
                            // current scene the null-conditional call skips them.
                            Export.sceneManager.CurrentScene?.ExportCurve(curve, m_entityId, blockRef_color, m_mesh);
                        }
                        else if (ent is Region region)
                        {
                            Export.sceneManager.CurrentScene?.ExportRegion(region, m_entityId, blockRef_color, m_mesh);
                        }
                        else if (ent is Face)
                        {
                            // Faces are held back and drawn after every other child of the record.
                            _faces.Add(ent);
                        }
                        else if (ent is BlockReference)
                        {
                            // Hidden block references are skipped; visible ones are world-drawn
                            // like solids.
                            if (ent.Visible)
                            {
                                ent.WorldDraw(new EvvirelWorldDraw(blockRef_color, m_entityId, ent, false, m_mesh, _unitScale));
                            }
                        }
                        else
                        {
                            // Any other entity type draws through the viewport path with its own
                            // EvvirelViewportDraw.
                            ent.ViewportDraw(new EvvirelViewportDraw(blockRef_color, m_entityId, ent, _unitScale, m_mesh));
                        }
                    }
                    if (_faces.Count > 0)
                    {
                        // Deferred faces are drawn in the order they were found.
                        foreach (var face in _faces)
                        {
                            face.WorldDraw(new EvvirelWorldDraw(blockRef_color, m_entityId, face, false, m_mesh, _unitScale));
                        }
                    }
                }

                return true;
            }
        }

        public override bool EllipticalArc(Point3d center, Vector3d normal, double majorAxisLength, double minorAxisLength, double startDegreeInRads, double endDegreeInRads, double tiltDegreeInRads, ArcType arcType)
        {
            return true;
        }

        public override bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v)
        {
            return true;
        }

        public override bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v, TransparencyMode transparencyMode)
        {
            return true;
        }

        public override bool Mesh(int rows, int columns, Point3dCollection points, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)

        {
            // Without a mesh nothing is recorded; both this early exit and the normal path return
            // false, whereas Shell returns true in both.
            if (m_mesh == null) { return false; };
            // The material is registered before the surface is added; the points form a rows by
            // columns grid.
            var entityParam = GetMaterial();
            m_mesh.AddMaterial(entityParam);
            m_mesh.AddSurface(points, rows, columns, vertexData, m_entity);
            return false;
        }

        /// <summary>
        /// Identity, as is WorldToModelTransform, so points reach the mesh in the coordinates they
        /// arrive in.
        /// </summary>
        public override Matrix3d ModelToWorldTransform
        {
            get
            {
                return Matrix3d.Identity;
            }
        }

        public override bool OwnerDraw(GdiDrawObject gdiDrawObject, Point3d position, Vector3d u, Vector3d v)
        {
            return true;
        }

        public override bool PolyPolygon(UInt32Collection numPolygonPositions, Point3dCollection polygonPositions, UInt32Collection numPolygonPoints, Point3dCollection polygonPoints, EntityColorCollection outlineColors, LinetypeCollection outlineTypes, EntityColorCollection fillColors, TransparencyCollection fillOpacities)
        {
            return true;
        }

        public override bool PolyPolyline(PolylineCollection polylineCollection)
        {
            return true;
        }

        public override bool Polygon(Point3dCollection points)
        {
            if (Export.exportArgs.export_params.lines)
            {
                // Polygon and the point-list Polyline build the same descriptor from entity,
                // color, true color and layer, use the export's shared line topology, and add the
                // points through AddPolylineAsSurface.
                MaterialDesc entityParam = new MaterialDesc(m_entity, blockRef_color, true_color,layerId);
                m_mesh.AddMaterial(entityParam, Export.LinesTopology);
                m_mesh.AddPolylineAsSurface(points);
            }
            return true;
        }

        public override bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker)
        {
            if (Export.exportArgs.export_params.lines)
            {
                MaterialDesc entityParam = new MaterialDesc(m_entity, blockRef_color, true_color,layerId);
                m_mesh.AddMaterial(entityParam, Export.LinesTopology);
                m_mesh.AddPolylineAsSurface(points);
            }
            return true;
        }

        /// <summary>
        /// The polyline-object and database-polyline overloads, Polypoint and the poly-collection
        /// primitives add nothing.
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
        /// Clip boundaries are neither kept nor applied; push and pop do nothing.
        /// </summary>
        public override void PopClipBoundary()
        {

        }

        /// <summary>
        /// Pushes and pops go to a shared TransformStack, so every push needs a matching pop. The
        /// Vector3d push pushes the plane-to-world transform of the normal.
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

        public override Matrix3d PushOrientationTransform(OrientationBehavior behavior)
        {
            // The orientation, position and scale pushes answer identity and leave TransformStack
            // untouched.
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
        /// Rays, rows of dots, world lines, xlines and edges are not exported.
        /// </summary>
        public override bool Ray(Point3d point1, Point3d point2)
        {
            return true;
        }

        public override bool RowOfDots(int count, Point3d start, Vector3d step)
        {
            return true;
        }

        private MaterialDesc GetMaterial()
        {

            // Starts from a descriptor built from the entity, the current colors and the layer;
            // this is the result unless a textured material applies.
            MaterialDesc mat = new MaterialDesc(m_entity,blockRef_color, true_color,layerId);
            if (Export.exportArgs.export_params.render_appearance && m_acad_current_matId!=ObjectId.Null)
            {
                // The key combines texture transform and material id, so the same material under
                // two different mappings yields two keys.
                var hash = Utils.MakeMapperHash(TextureTransform, m_acad_current_matId);
                
                if (!Export.sceneManager.CurrentScene.TexturedMaterialСache.TryGetValue(hash,out var newmat))
                {
                    // On a cache miss, the fresh descriptor is upgraded from the extended material
                    // using that transform and key.
                    mat.UpdateByExtendedMaterial(m_acad_current_matId, TextureTransform, hash);
                }
                else
                {
                    // On a hit the cached descriptor is used, falling back to the fresh one if the
                    // cached entry is null.
                    mat = newmat ?? mat;
                }


            }
            return mat;
            
        }

        public override bool Shell(Point3dCollection points, IntegerCollection faces, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)
        {
            // Without a mesh, Shell records nothing but still returns true.
            if (m_mesh == null) { return true; };
            // If the mesh takes the shell through its analytics-colors path, no material or
            // surface is added here.
            if (m_mesh.AddShellAsAnalyticsColors(points, faces)) {return true;}
            var entityParam = GetMaterial();
            m_mesh.AddMaterial(entityParam);
            // Otherwise the face list indexes the shared point array and is passed with the vertex
            // data and entity.
            m_mesh.AddSurface(points, faces, vertexData, m_entity);
            return true;
        }

        /// <summary>
        /// Text in either form is not exported.
        /// </summary>
        public override bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message)
        {
            return true;
        }

        public override bool Text(Point3d position, Vector3d normal, Vector3d direction, string message, bool raw, TextStyle textStyle)
        {
            return true;
        }

        public override bool WorldLine(Point3d startPoint, Point3d endPoint)
        {
            return true;
        }

        public override Matrix3d WorldToModelTransform
        {
            get
            {
                return Matrix3d.Identity;
            }
        }

        public override bool Xline(Point3d point1, Point3d point2)
        {
            return true;
        }

        public override bool Edge(Curve2dCollection e)
        {
            return true;
        }
    }

}
