/*
 * Converts AutoCAD and Civil drawing entities into mesh data held in the vMesh base. Triangle
 * geometry is added as three points per triangle and grouped into surfaces. Line-topology geometry
 * collects in m_LineMesh and later becomes its own Cmesh through GetLinesMesh. Most drawing
 * methods bracket their work with InitSurface, which records where a surface starts, and
 * CloseSurface, which derives face_count from what was added since. Most points pass through
 * TransformStack.CalculateActualTransform, and Export settings decide whether lines are drawn and
 * with which topology. Materials in _skinMaterials steer whether InitSurface extends the last
 * surface; StoreMaterials hands them to the current scene, and Close rebuilds indexes and computes
 * the GUID.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.Civil.DatabaseServices;
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using vim.Vimexp2;
using vimexp;
using static ralveto.Utils;

using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using PointCloudEx = Autodesk.AutoCAD.DatabaseServices.PointCloudEx;
using RasterImage = Autodesk.AutoCAD.DatabaseServices.RasterImage;
using Vim = vimexp;

namespace Evvirel
{
    public partial class Cmesh : vMesh
    {
        /// <summary>
        /// The source entity; the line-mesh constructor takes it from the LineMesh when that has
        /// one, otherwise from the entity passed in.
        /// </summary>
        public Entity m_entity;
        /// <summary>
        /// Collects everything drawn with line topology: points in m_points, surfaces whose
        /// first_face and face_count count points rather than triangles, and the matching
        /// materials.
        /// </summary>
        public LineMesh m_LineMesh = new LineMesh();
        public MeshInstansInfo meshInstanceInfo;
        /// <summary>
        /// Null unless a constructor supplies it; AddShellAsAnalyticsColors returns false while it
        /// is null.
        /// </summary>
        private AnalyticsElevation _analyticsElevation;

        /// <summary>
        /// Triangle materials in order. InitSurface compares their count with data.surfaces.Count
        /// to decide whether to extend the last surface, and StoreMaterials empties the list.
        /// </summary>
        private readonly List<MaterialDesc> _skinMaterials = new List<MaterialDesc>();
        public Cmesh(Entity entity)
        {
            m_entity = entity;
        }
        /// <summary>
        /// Supplying an AnalyticsElevation here enables AddShellAsAnalyticsColors for this mesh.
        /// </summary>
        public Cmesh(Entity entity, AnalyticsElevation analyticsElevation)
        {
            m_entity = entity;
            _analyticsElevation = analyticsElevation;
        }
        public Cmesh(Point3dCollection points, int rows, int columns, VertexData vertexData, Entity ent)
        {
            // Builds the grid surface right away, so the mesh holds its triangles as soon as it is
            // constructed.
            AddSurface(points, rows, columns, vertexData, ent);
        }

        /// <summary>
        /// Draws the image's pixel rectangle as a textured quad. The pixel-space corners (0,0),
        /// (width,0), (width,height) and (0,height) are mapped to model space by
        /// PixelToModelTransform and paired, in the same order, with the unit-square UV corners.
        /// </summary>
        public void UpdateAsRasterImage(RasterImage image)
        {
            try
            {
                // The transaction is only used to open the RasterImageDef for its pixel size, and
                // it is disposed without Commit.
                using (Transaction tr = Application
                    .DocumentManager.CurrentDocument.Database.TransactionManager.StartTransaction())
                {
                    var imageDef = tr.GetObject(image.ImageDefId, OpenMode.ForRead) as RasterImageDef;
                    var extVertrex = new List<Point3d>();
                    var intVertrex = new List<Point3d>();
                    // Opened before any point is added, so the surface starts at the current
                    // triangle count, or the last surface is extended, as InitSurface decides.
                    Vim.SurfaceDef surface = InitSurface();
                    extVertrex.Add(image.PixelToModelTransform * new Point3d());
                    extVertrex.Add(image.PixelToModelTransform * new Point3d(imageDef.Size.X, 0, 0));
                    extVertrex.Add(image.PixelToModelTransform * new Point3d(imageDef.Size.X, imageDef.Size.Y, 0));
                    extVertrex.Add(image.PixelToModelTransform * new Point3d(0, imageDef.Size.Y, 0));

                    // UV (0,0) goes with the pixel origin and (1,1) with the far corner, so the
                    // whole image spans the quad exactly once.
                    intVertrex.Add(new Point3d(0,0,0));
                    intVertrex.Add(new Point3d(1,0,0));
                    intVertrex.Add(new Point3d(1,1,0));
                    intVertrex.Add(new Point3d(0,1,0));


                    // Emits triangles (0,1,2) and (2,3,0), which adds six points and six UV pairs.
                    AddRectangle(extVertrex, intVertrex, 4);
                    CloseSurface(surface);
                }
            }
            catch (Exception e)
            {
                Log.Write($"During UpdateAsRasterImage exception occured {e}");
            }
            // Runs even after a caught exception, so the GUID reflects whatever geometry was
            // added.
            CalculateGuid();
        }

        /// <summary>
        /// Triangle materials are appended only when the id differs from the last entry, so calls
        /// with A, A, B leave [A, B]. That collapsed count is what InitSurface compares with the
        /// surface count. Other topologies always append to the line material list.
        /// </summary>
        public void AddMaterial(MaterialDesc mat, Vim.MeshDesc.TopologyType topology = Vim.MeshDesc.TopologyType.tris)
        {
            if (topology == Vim.MeshDesc.TopologyType.tris)
            {
                if (_skinMaterials.Count == 0)
                {
                    _skinMaterials.Add(mat);
                }
                else if (_skinMaterials.Last().Id != mat.Id)
                {
                    _skinMaterials.Add(mat);
                }
            }
            else
            {
                m_LineMesh.m_linesMaterials.Add(mat);
            }
        }

        /// <summary>
        /// Maps a length to a width bucket by comparing length × 0.002 / unitScale against
        /// thresholds. With unitScale 1, a length of 1000 gives 2 and returns 1.0, a length of 100
        /// gives 0.2 and returns 0.1, a length of 10 gives 0.02 and returns 0.09, and a length of 1
        /// gives 0.002 and returns 0.03.
        /// </summary>
        private double GetThickness(double length, double unitScale)
        {
            double scale = unitScale;
            double result = length * 0.002;
            result /= scale;

            if (result > 1)
                return 1.0;
            else if (result > 0.1)
                return 0.1;
            else if (result > 0.01)
                return 0.09;
            else
                return 0.03;
        }

        // compatible with my solids
        public Cmesh(Point3dCollection points, IntegerCollection faces, VertexData vertexData, Entity ent)
        {
            // Delegates to the shell-format AddSurface, so the new mesh starts with one triangle
            // surface built from faces.
            AddSurface(points, faces, vertexData, ent);
        }

        /// <summary>
        /// Creates a points-topology mesh for a cloud stored at file_path. It holds one default
        /// material and one surface with a single face over three points on the Z axis. The cloud
        /// is identified through sourceFile, partIndex 0 and src.
        /// </summary>
        public Cmesh(string file_path, Vim.MeshDesc.PointCloudSource src)
        {
            data.topology = Vim.MeshDesc.TopologyType.points;

            var mat = new MaterialDesc();
            _skinMaterials.Add(mat);
            var surface = new Vim.SurfaceDef();
            // first_face counts triangles, so Indexes.Count / 3 is the number of faces already
            // indexed.
            surface.first_face = Indexes.Count / 3;
            Indexes.Add(0);
            Indexes.Add(1);
            Indexes.Add(2);
            AddPoint(0, 0, 1);
            AddPoint(0, 0, 2);
            AddPoint(0, 0, 3);
            surface.face_count = 1;
            data.surfaces.Add(surface);
            data.sourceFile = file_path;
            data.partIndex = 0;
            data.pointCloudSource = src;
            CalculateGuid();
        }

        /// <summary>
        /// Draws a point list as an open path. With lines export off, nothing is recorded. With
        /// line topology, the transformed points go to m_LineMesh; otherwise they go to AddPolyline
        /// with 0.1 as the width.
        /// </summary>
        public void AddPolylineAsSurface(Point3dCollection points)
        {
            if (!Export.exportArgs.export_params.lines)
                return;

            if (Export.LinesTopology == Vim.MeshDesc.TopologyType.lines)
            {
                Vim.SurfaceDef surface = InitSurface(Vim.MeshDesc.TopologyType.lines);
                Matrix3d transform = TransformStack.CalculateActualTransform();
                // With fewer than two points the surface is never closed, so nothing is recorded
                // for this call.
                if (points.Count > 1)
                {
                    for (int i = 0; i < points.Count; ++i)
                    {
                        m_LineMesh.m_points.Add(transform * points[i]);
                    }
                    CloseSurface(surface);
                }
            }
            else
            {
                Vim.SurfaceDef surface = InitSurface();
                List<vim.Vector3d> innerPoints = new List<vim.Vector3d>(points.Count);

                Matrix3d transform = TransformStack.CalculateActualTransform();
                if (points.Count > 1)
                {
                    for (int i = 0; i < points.Count; ++i)
                    {
                        var innerPoint = transform * points[i];
                        innerPoints.Add(new vim.Vector3d(innerPoint.X, innerPoint.Y, innerPoint.Z));
                    }

                    AddPolyline(innerPoints, 0.1);
                    CloseSurface(surface);
                }
            }
        }

        /// <summary>
        /// Samples the arc at segmentsCount + 1 points by rotating startVector about normal in
        /// equal steps of sweepAngle. The points lie at the given radius only when startVector has
        /// unit length.
        /// </summary>
        public void AddCircularArc(Point3d center, double radius, global::Autodesk.AutoCAD.Geometry.Vector3d normal, global::Autodesk.AutoCAD.Geometry.Vector3d startVector, double sweepAngle, ArcType arcType)
        {
            // Allows one segment per 80 units of radius, clamped to 8..32. A radius of 1000 gives
            // 12, a radius of 100 gives 1 and becomes 8, and a radius of 5000 gives 62 and becomes
            // 32.
            var segmentsCount = (int)(radius / 80.0);
            segmentsCount = segmentsCount <= 8 ? 8 : segmentsCount >= 32 ? 32 : segmentsCount;
            Vim.SurfaceDef surface = null;
            if (Export.exportArgs.export_params.lines)
            {
                Matrix3d transform = TransformStack.CalculateActualTransform();
                if (Export.LinesTopology == Vim.MeshDesc.TopologyType.lines)
                {
                    surface = InitSurface(Vim.MeshDesc.TopologyType.lines);
                    // i runs up to segmentsCount inclusive, so both ends of the sweep are
                    // included; for example, 8 segments over π give 9 points 22.5° apart.
                    for (int i = 0; i <= segmentsCount; i++)
                    {
                        var rotMatrix = Matrix3d.Rotation(i * sweepAngle / segmentsCount, normal, Point3d.Origin);
                        // The rotation axis passes through the origin, so the result is an offset
                        // direction, and adding center places the point on the arc.
                        var startDropVector = rotMatrix * startVector * radius;

                        var startPoint = center.Add(startDropVector);
                        startPoint = startPoint.TransformBy(transform);
                        m_LineMesh.m_points.Add(startPoint);
                    }
                }
                else
                {
                    surface = InitSurface();
                    var polylinePoints = new List<vim.Vector3d>(segmentsCount);

                    for (int i = 0; i <= segmentsCount; i++)
                    {
                        var rotMatrix = Matrix3d.Rotation(i * sweepAngle / segmentsCount, normal, Point3d.Origin);
                        var startDropVector = rotMatrix * startVector * radius;

                        var startPoint = center.Add(startDropVector);
                        startPoint = startPoint.TransformBy(transform);
                        polylinePoints.Add(new vim.Vector3d(startPoint.X, startPoint.Y, startPoint.Z));
                    }

                    AddPolyline(polylinePoints, 0.1);
                }
                // This sits inside the lines check, so with lines export off the method records
                // nothing at all.
                CloseSurface(surface);
            }
        }

        public void AddArc(Arc arc)
        {
            if (!Export.exportArgs.export_params.lines)
                return;

            m_LineMesh.m_entity = arc;

            // A zero-thickness arc is drawn with a width of 2% of its length; for example, a
            // length of 50 gives a width of 1.0.
            double arcThickness = arc.Thickness == 0 ? arc.Length * 0.02 : arc.Thickness;
            var points = new List<Point3d>();
            Vim.SurfaceDef surface = null;

            // An end angle below the start means the arc crosses angle 0, so adding 2π gives the
            // real sweep. For a start of 350° and an end of 10°, the delta is −340°, which becomes
            // 20°, and each of the eight steps is 2.5°.
            var Delta = arc.EndAngle - arc.StartAngle;
            var DeltaAngle = Delta < 0 ? (2 * Math.PI + Delta) / 8 : Delta / 8;

            Vector3d vector = new Vector3d();

            Matrix3d transform = TransformStack.CalculateActualTransform();
            if (Export.LinesTopology == Vim.MeshDesc.TopologyType.lines)
            {
                surface = InitSurface(Vim.MeshDesc.TopologyType.lines);

                // Uses the same nine in-plane samples as the other branch, but stores the points
                // in m_LineMesh instead of building a polyline.
                var rotMatrix = Matrix3d.PlaneToWorld(arc.Normal);
                for (int i = 0; i <= 8; i++)
                {
                    vector = new Vector3d(Math.Cos(arc.StartAngle + i * DeltaAngle), Math.Sin(arc.StartAngle + i * DeltaAngle), 0) * arc.Radius;
                    vector = vector.TransformBy(rotMatrix);
                    var point = arc.Center.Add(vector);
                    point = point.TransformBy(transform);
                    m_LineMesh.m_points.Add(point);
                }
            }
            else
            {
                var polylinePoints = new List<vim.Vector3d>(8);
                // The angles are measured in the arc's own plane (its OCS, from the arbitrary axis
                // algorithm), so each offset is rotated into it before it is added to the center.
                var rotMatrix = Matrix3d.PlaneToWorld(arc.Normal);
                surface = InitSurface();
                // Nine samples, i = 0..8, so the end angle is included in the polyline.
                for (int i = 0; i <= 8; i++)
                {
                    vector = new Vector3d(Math.Cos(arc.StartAngle + i * DeltaAngle), Math.Sin(arc.StartAngle + i * DeltaAngle), 0) * arc.Radius;
                    vector = vector.TransformBy(rotMatrix);

                    var point = arc.Center.Add(vector);
                    point = point.TransformBy(transform);
                    polylinePoints.Add(new vim.Vector3d(point.X, point.Y, point.Z));
                }

                AddPolyline(polylinePoints, arcThickness);
            }
            // Closed in both branches; in the line-topology branch this appends a nine-point
            // surface to m_LineMesh.
            CloseSurface(surface);
        }

        /// <summary>
        /// With line topology, only the two transformed end points are stored. Otherwise a segment
        /// is built whose width comes from GetThickness of the untransformed length.
        /// </summary>
        public void AddLine(Line line, double unitScale)
        {
            if (!Export.exportArgs.export_params.lines)
                return;

            m_LineMesh.m_entity = line;

            Matrix3d transform = TransformStack.CalculateActualTransform();
            Vim.SurfaceDef surface = null;
            if (Export.LinesTopology == Vim.MeshDesc.TopologyType.lines)
            {
                surface = InitSurface(Vim.MeshDesc.TopologyType.lines);
                var thickness = GetThickness(line.Length, unitScale);

                var StartPoint = transform * line.StartPoint;
                var EndPoint = transform * line.EndPoint;

                m_LineMesh.m_points.Add(StartPoint);
                m_LineMesh.m_points.Add(EndPoint);
            }
            else
            {
                surface = InitSurface();
                var thickness = GetThickness(line.Length, unitScale);

                var StartPoint = transform * line.StartPoint;
                var EndPoint = transform * line.EndPoint;

                var pt1 = new vim.Vector3d(StartPoint.X, StartPoint.Y, StartPoint.Z);
                var pt2 = new vim.Vector3d(EndPoint.X, EndPoint.Y, EndPoint.Z);


                // Resolves to the overload taking two vim vectors and a width, not to this method.
                AddLine(pt1, pt2, thickness);
            }
            CloseSurface(surface);
        }

        /// <summary>
        /// Produces the same output as AddPolyline(Polyline, double). Vertices are transformed, a
        /// closed polyline repeats its first vertex, and the width is the polyline's Thickness
        /// unless that is zero.
        /// </summary>
        public void Component_Mesh(Polyline polyline, double unitScale)
        {
            if (!Export.exportArgs.export_params.lines)
                return;

            m_LineMesh.m_entity = polyline;

            var points = new List<Point3d>();
            // A nonzero Thickness is used directly as the width; zero falls back to the
            // length-based bucket from GetThickness.
            var thickness = polyline.Thickness == 0 ? GetThickness(polyline.Length, unitScale) : polyline.Thickness;
            Vim.SurfaceDef surface = null;

            Matrix3d transform = TransformStack.CalculateActualTransform();
            if (Export.LinesTopology == Vim.MeshDesc.TopologyType.lines)
            {
                surface = InitSurface(Vim.MeshDesc.TopologyType.lines);
                // Only vertex positions are read, so bulged segments come out as straight chords.
                for (Int32 cnt = 0; cnt < polyline.NumberOfVertices; cnt++)
                {
                    m_LineMesh.m_points.Add(transform * polyline.GetPoint3dAt(cnt));
                }
                // Repeating vertex 0 closes the loop: a closed square with 4 vertices yields 5
                // points and 4 segments.
                if (polyline.Closed)
                {
                    m_LineMesh.m_points.Add(transform * polyline.GetPoint3dAt(0));
                }
            }
            else
            {
                var polylinePoints = new List<vim.Vector3d>(polyline.Closed
                    ? polyline.NumberOfVertices + 1
                    : polyline.NumberOfVertices);
                surface = InitSurface();
                for (Int32 cnt = 0; cnt < polyline.NumberOfVertices; cnt++)
                {
                    var point = transform * polyline.GetPoint3dAt(cnt);
                    polylinePoints.Add(new vim.Vector3d(point.X, point.Y, point.Z));
                }
                if (polyline.Closed)
                {
                    var point = transform * polyline.GetPoint3dAt(0);
                    polylinePoints.Add(new vim.Vector3d(point.X, point.Y, point.Z));
                }

                AddPolyline(polylinePoints, thickness);
            }
            CloseSurface(surface);
        }

        /// <summary>
        /// Draws a lightweight polyline through its transformed vertices, with the same width rule
        /// and closing-vertex repeat as Component_Mesh; for example, 4 vertices give 5 points when
        /// Closed is set.
        /// </summary>
        public void AddPolyline(Polyline polyline, double unitScale)
        {
            if (!Export.exportArgs.export_params.lines)
                return;

            m_LineMesh.m_entity = polyline;

            var points = new List<Point3d>();
            var thickness = polyline.Thickness == 0 ? GetThickness(polyline.Length, unitScale) : polyline.Thickness;
            Vim.SurfaceDef surface = null;

            Matrix3d transform = TransformStack.CalculateActualTransform();
            if (Export.LinesTopology == Vim.MeshDesc.TopologyType.lines)
            {
                surface = InitSurface(Vim.MeshDesc.TopologyType.lines);
                for (Int32 cnt = 0; cnt < polyline.NumberOfVertices; cnt++)
                {
                    Point3d pref = transform * polyline.GetPoint3dAt(cnt);
                    m_LineMesh.m_points.Add(pref);
                }
                if (polyline.Closed)
                {
                    Point3d pref = transform * polyline.GetPoint3dAt(0);
                    m_LineMesh.m_points.Add(pref);
                }
            }
            else
            {
                surface = InitSurface();
                // The capacity matches the exact point count, including the closing vertex.
                var polylinePoints = new List<vim.Vector3d>(polyline.Closed
                    ? polyline.NumberOfVertices + 1
                    : polyline.NumberOfVertices);
                for (Int32 cnt = 0; cnt < polyline.NumberOfVertices; cnt++)
                {
                    var point = transform * polyline.GetPoint3dAt(cnt);
                    polylinePoints.Add(new vim.Vector3d(point.X, point.Y, point.Z));
                }
                if (polyline.Closed)
                {
                    var point = transform * polyline.GetPoint3dAt(0);
                    polylinePoints.Add(new vim.Vector3d(point.X, point.Y, point.Z));
                }

                AddPolyline(polylinePoints, thickness);
            }
            CloseSurface(surface);
        }

        /// <summary>
        /// Turns an accumulated LineMesh into a line-topology mesh. Its points become this mesh's
        /// positions in the same order, so the copied surfaces, whose first_face and face_count
        /// count points, index them directly. Materials are copied in order.
        /// </summary>
        public Cmesh(LineMesh lineMesh, Entity ent, double maxFarSceneDistSq, MeshInstansInfo _meshInstanceInfo)
        {
            meshInstanceInfo = _meshInstanceInfo;
            data.topology = Vim.MeshDesc.TopologyType.lines;
            // Line methods set m_LineMesh.m_entity to the entity they drew; ent covers line meshes
            // for which no method set it.
            m_entity = lineMesh.m_entity ?? ent;
            foreach (var str in lineMesh.m_points)
            {
                AddPoint(str.X, str.Y, str.Z);
            }

            foreach (var str in lineMesh.m_lineSurfaces)
            {
                data.surfaces.Add(str);
            }

            foreach (var str in lineMesh.m_linesMaterials)
            {
                _skinMaterials.Add(str);
            }
        }

        /// <summary>
        /// Returns null when nothing was drawn with line topology, so callers must check the
        /// result. The new mesh shares this mesh's instance info.
        /// </summary>
        public Cmesh GetLinesMesh(double maxFarSceneDistSq)
        {
            if (m_LineMesh.m_points.Count > 0)
            {
                return new Cmesh(m_LineMesh, m_entity, maxFarSceneDistSq, meshInstanceInfo);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns false, recording nothing, unless ent is a SampleLine and lines export is on.
        /// Otherwise it records the transformed vertex locations and adds a material built from ent
        /// and br_color. It returns true even if reading the vertices threw.
        /// </summary>
        public bool AddSampleLine(global::Autodesk.AutoCAD.DatabaseServices.Entity ent, TColor br_color)
        {
            global::Autodesk.Civil.DatabaseServices.SampleLine sampleLine = ent as global::Autodesk.Civil.DatabaseServices.SampleLine;
            if (sampleLine != null && Export.exportArgs.export_params.lines)
            {

                m_LineMesh.m_entity = sampleLine;

                Vim.SurfaceDef surface = null;

                Matrix3d transform = TransformStack.CalculateActualTransform();
                try
                {
                    if (Export.LinesTopology == Vim.MeshDesc.TopologyType.lines)
                    {
                        surface = InitSurface(Vim.MeshDesc.TopologyType.lines);
                        foreach (SampleLineVertex vertex in sampleLine.Vertices)
                        {
                            m_LineMesh.m_points.Add(transform * vertex.Location);
                        }
                    }
                    else
                    {
                        var polylinePoints = new List<vim.Vector3d>(sampleLine.Vertices.Count);
                        surface = InitSurface();
                        foreach (SampleLineVertex vertex in sampleLine.Vertices)
                        {
                            var point = transform * vertex.Location;
                            polylinePoints.Add(new vim.Vector3d(point.X, point.Y, point.Z));
                        }

                        AddPolyline(polylinePoints, 0.1);
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceError($"AddSampleLine exception: {e.Message}, stacktrace: {e.StackTrace}");
                }

                // Closed after the catch, so points read before a failure still form a surface.
                CloseSurface(surface);

                var mat = new MaterialDesc(ent, br_color);
                // Passing the topology routes the material to m_LineMesh or to the triangle
                // materials, matching where the geometry went.
                AddMaterial(mat, Export.LinesTopology);

                return true;

            }
            return false;
        }

        /// <summary>
        /// Vertices of a 3D polyline are separate database objects, so their ids are enumerated and
        /// each one is opened in a transaction. The width always comes from GetThickness.
        /// </summary>
        public void AddPolyline3D(Polyline3d line3d, double unitScale)
        {
            if (!Export.exportArgs.export_params.lines)
                return;

            m_LineMesh.m_entity = line3d;

            Vim.SurfaceDef surface = null;
            var thickness = GetThickness(line3d.Length, unitScale);

            //Fixes RS-3196 Resolution - 3 crash in DFL dialog 
            Transaction t = Application.DocumentManager.CurrentDocument.Database.TransactionManager.StartTransaction();
            // The transaction only reads vertices and is disposed without Commit.
            using (t)
            {
                try
                {
                    Matrix3d transform = TransformStack.CalculateActualTransform();
                    var points = new List<Point3d>();
                    var vertexArr = line3d.Cast<ObjectId>().ToArray();
                    // With fewer than two vertex ids no surface is opened, and the null check at
                    // the end skips CloseSurface.
                    if (vertexArr.Length > 1)
                    {
                        if (Export.LinesTopology == Vim.MeshDesc.TopologyType.lines)
                        {
                            surface = InitSurface(Vim.MeshDesc.TopologyType.lines);
                            for (int i = 0; i < vertexArr.Length; i++)
                            {
                                // Ids that do not open as a PolylineVertex3d are skipped.
                                if (t.GetObject(vertexArr[i], OpenMode.ForRead) is PolylineVertex3d vert3d)
                                {
                                    m_LineMesh.m_points.Add(transform * vert3d.Position);
                                }
                            }

                            // Closed 3D polylines repeat vertex 0 in this branch; the triangle
                            // branch below adds no closing point.
                            if (line3d.Closed)
                            {
                                if (t.GetObject(vertexArr[0], OpenMode.ForRead) is PolylineVertex3d vert3d)
                                {
                                    var point = transform * vert3d.Position;
                                    m_LineMesh.m_points.Add(point);
                                }
                            }
                        }
                        else
                        {
                            var polylinePoints = new List<vim.Vector3d>(vertexArr.Length);
                            surface = InitSurface();
                            for (int i = 0; i < vertexArr.Length; i++)
                            {
                                if (t.GetObject(vertexArr[i], OpenMode.ForRead) is PolylineVertex3d vert3d)
                                {
                                    var point = transform * vert3d.Position;
                                    polylinePoints.Add(new vim.Vector3d(point.X, point.Y, point.Z));
                                }
                            }

                            AddPolyline(polylinePoints, thickness);
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceError($"ExportLine3d exception: {e.Message}, stacktrace: {e.StackTrace}");
                }

                // A surface opened before an exception is still closed, so the vertices read so
                // far are kept.
                if (surface != null)
                    CloseSurface(surface);
            }
        }

        /// <summary>
        /// Draws a circle from 16 samples at steps of π/8, since num / 2 is the integer 8. A circle
        /// with |Thickness| under 0.0001 is drawn only with lines export on. A thicker circle is
        /// drawn as an extruded band by the second block, whatever that setting is.
        /// </summary>
        public void AddCircle(Circle circle)
        {
            var Conf = 0.0001;
            if (Export.exportArgs.export_params.lines)
            {
                if (Math.Abs(circle.Thickness) < Conf)
                {
                    m_LineMesh.m_entity = circle;

                    Vim.SurfaceDef surface = null;
                    // Only an exact zero falls back to the radius. A flat circle of radius 2 in
                    // the triangle branch therefore becomes a band 2 high along the normal, while
                    // a Thickness of 0.00005 gives a band that thin.
                    var thickness = circle.Thickness == 0 ? circle.Radius : circle.Thickness;

                    var rotMatrix = Utils.GetMatrixByNormal(circle.Normal);
                    var transform = TransformStack.CalculateActualTransform();
                    var num = 16;
                    var points = new List<Point3d>();
                    if (Export.LinesTopology == Vim.MeshDesc.TopologyType.lines)
                    {
                        surface = InitSurface(Vim.MeshDesc.TopologyType.lines);
                        for (int i = 0; i < num; i++)
                        {
                            // The angles i·π/8 for i = 0..15 cover 0° to 337.5°.
                            var vector = new Vector3d(Math.Cos(i * Math.PI / (num / 2)), Math.Sin(i * Math.PI / (num / 2)), 0) * circle.Radius;
                            vector = vector.TransformBy(rotMatrix);
                            var point = circle.Center.Add(vector);
                            point = point.TransformBy(transform);
                            m_LineMesh.m_points.Add(point);
                        }

                        // Appending the angle-0 point again closes the loop, giving 17 points in
                        // all.
                        var vector1 = new Vector3d(1, 0, 0) * circle.Radius;
                        vector1 = vector1.TransformBy(rotMatrix);
                        var point1 = circle.Center.Add(vector1);
                        point1 = point1.TransformBy(transform);
                        m_LineMesh.m_points.Add(point1);
                    }
                    else
                    {
                        surface = InitSurface();
                        for (int i = 0; i < num; i++)
                        {
                            var vector = new Vector3d(Math.Cos(i * Math.PI / (num / 2)), Math.Sin(i * Math.PI / (num / 2)), 0) * circle.Radius;
                            vector = vector.TransformBy(rotMatrix);
                            var point1 = circle.Center.Add(vector);
                            var point11 = point1 + circle.Normal * thickness;

                            // Each quad uses the next sample at (i+1)·π/8. For i = 15 this is 2π,
                            // the same point as angle 0, so the last quad closes the ring.
                            var vector1 = new Vector3d(Math.Cos((i + 1) * Math.PI / (num / 2)), Math.Sin((i + 1) * Math.PI / (num / 2)), 0) * circle.Radius;
                            vector1 = vector1.TransformBy(rotMatrix);
                            var point2 = circle.Center.Add(vector1);
                            var point22 = point2 + circle.Normal * thickness;

                            point1 = point1.TransformBy(transform);
                            point11 = point11.TransformBy(transform);
                            point2 = point2.TransformBy(transform);
                            point22 = point22.TransformBy(transform);

                            // The quad order is top, bottom, next bottom, next top. AddRectangle
                            // turns it into two triangles and clears points, so the list can be
                            // refilled.
                            points.Add(point11);
                            points.Add(point1);

                            points.Add(point2);
                            points.Add(point22);

                            AddRectangle(points, new List<Point3d>(), 4);

                            // The same quad in reverse winding adds a back face, so the band shows
                            // from both sides. That makes four triangles per segment and 64 for
                            // the whole circle.
                            points.Add(point1);
                            points.Add(point11);

                            points.Add(point22);
                            points.Add(point2);

                            AddRectangle(points, new List<Point3d>(), 4);
                        }
                    }
                    CloseSurface(surface);
                }
            }
            // Checked independently of the lines setting, so thick circles are exported as
            // triangles even with lines export off.
            if (Math.Abs(circle.Thickness) >= Conf)
            {
                Vim.SurfaceDef surface = InitSurface();
                var thickness = circle.Thickness == 0 ? circle.Radius : circle.Thickness;

                var rotMatrix = Utils.GetMatrixByNormal(circle.Normal);
                var transform = TransformStack.CalculateActualTransform();
                var num = 16;
                var points = new List<Point3d>();
                for (int i = 0; i < num; i++)
                {
                    var vector = new Vector3d(Math.Cos(i * Math.PI / (num / 2)), Math.Sin(i * Math.PI / (num / 2)), 0) * circle.Radius;
                    vector = vector.TransformBy(rotMatrix);
                    var point1 = circle.Center.Add(vector);
                    // The extrusion uses the signed Thickness, so a negative value builds the band
                    // on the opposite side of the circle's plane.
                    var point11 = point1 + circle.Normal * circle.Thickness;

                    var vector1 = new Vector3d(Math.Cos((i + 1) * Math.PI / (num / 2)), Math.Sin((i + 1) * Math.PI / (num / 2)), 0) * circle.Radius;
                    vector1 = vector1.TransformBy(rotMatrix);
                    var point2 = circle.Center.Add(vector1);
                    var point22 = point2 + circle.Normal * circle.Thickness;

                    point1 = point1.TransformBy(transform);
                    point11 = point11.TransformBy(transform);
                    point2 = point2.TransformBy(transform);
                    point22 = point22.TransformBy(transform);

                    points.Add(point11);
                    points.Add(point1);

                    points.Add(point2);
                    points.Add(point22);

                    AddRectangle(points, new List<Point3d>(), 4);

                    points.Add(point1);
                    points.Add(point11);

                    points.Add(point22);
                    points.Add(point2);

                    AddRectangle(points, new List<Point3d>(), 4);
                }
                CloseSurface(surface);
            }
        }

        /// <summary>
        /// After TriangulateAllFaces, the first three edge vertices of each face are taken as its
        /// triangle, transformed and appended with sequential indexes. Faces whose Edges is null
        /// are skipped.
        /// </summary>
        public void AddBody(global::Autodesk.Aec.Modeler.Body body, vimexp.Guid maiId)
        {
            body.TriangulateAllFaces();
            var linkMaterial = new vimexp.MaterialLinker();

            Matrix3d transform = TransformStack.CalculateActualTransform();
            var surface = InitSurface();
            foreach (global::Autodesk.Aec.Modeler.Face face in body.Faces)
            {
                if (face.Edges != null)
                {
                    Point3d p1 = transform * face.Edges[0].Vertex.Point;
                    Point3d p2 = transform * face.Edges[1].Vertex.Point;
                    Point3d p3 = transform * face.Edges[2].Vertex.Point;

                    AddPoint(p1.X, p1.Y, p1.Z);
                    AddPoint(p2.X, p2.Y, p2.Z);
                    AddPoint(p3.X, p3.Y, p3.Z);
                    // Using Indexes.Count before each add gives 0,1,2 for the first triangle and
                    // 3,4,5 for the next, one index per appended point. Close later clears and
                    // rebuilds Indexes for triangle meshes.
                    Indexes.Add((uint)Indexes.Count);
                    Indexes.Add((uint)Indexes.Count);
                    Indexes.Add((uint)Indexes.Count);
                }
            }
            CloseSurface(surface);
        }

        /// <summary>
        /// Registers every triangle material with the current scene, then registers a linker
        /// holding the list, and returns the id the scene gives the linker. An empty list first
        /// gets one default material, so the linker always has at least one entry.
        /// </summary>
        public int StoreMaterials()
        {
            var mLink = new vim.Vimexp2.vMaterialLinker();
            if (_skinMaterials.Count == 0)
            {
                var mat = new MaterialDesc();
                _skinMaterials.Add(mat);
            }

            foreach (var mat in _skinMaterials)
            {
                Export.sceneManager.CurrentScene.Add(mat);
            }

            mLink.SetMaterials(_skinMaterials);
            var matid = Export.sceneManager.CurrentScene.Add(mLink);
            // Because the list is cleared, a second call with no new materials registers another
            // default, and InitSurface afterwards sees zero materials.
            _skinMaterials.Clear();
            return matid;
        }

        /// <summary>
        /// Opens a surface, or reuses the last one, to bracket new geometry. A new triangle surface
        /// starts at the current triangle count NumPoints / 3; for example, 12 points give a
        /// first_face of 4. Line surfaces always start fresh at the current m_LineMesh point count.
        /// </summary>
        private Vim.SurfaceDef InitSurface(Vim.MeshDesc.TopologyType topology = Vim.MeshDesc.TopologyType.tris)
        {
            Vim.SurfaceDef surface = null;
            if (topology == Vim.MeshDesc.TopologyType.tris)
            {
                // With one surface and one material, new geometry extends the last surface. After
                // AddMaterial adds a second, different material, the counts differ and a new
                // surface begins.
                if (_skinMaterials.Count == data.surfaces.Count && data.surfaces.Count > 0)
                {
                    surface = data.surfaces.Last();
                    surface.topology = topology;
                }
                else
                {
                    surface = new Vim.SurfaceDef();
                    surface.topology = topology;
                    surface.first_face = NumPoints / 3;
                }
            }
            else
            {
                surface = new Vim.SurfaceDef();
                surface.topology = topology;
                surface.first_face = m_LineMesh.m_points.Count;
            }
            return surface;
        }

        /// <summary>
        /// Sets face_count from the geometry added since InitSurface. A triangle surface is stored
        /// only if it gained faces and its first_face differs from the last stored surface. This
        /// keeps a reused last surface from being added twice and drops empty ones. A line surface
        /// counts points and is always appended, even with zero points.
        /// </summary>
        private void CloseSurface(Vim.SurfaceDef surface)
        {
            if (surface.topology == Vim.MeshDesc.TopologyType.tris)
            {
                // For example, a first_face of 4 with 30 points now stored gives 30 / 3 − 4 = 6
                // faces.
                surface.face_count = NumPoints / 3 - surface.first_face;
                if (surface.face_count > 0)
                {
                    if (data.surfaces.Count == 0 || data.surfaces.Last().first_face != surface.first_face)
                    {
                        data.surfaces.Add(surface);
                    }
                }
            }
            else
            {
                surface.face_count = m_LineMesh.m_points.Count - surface.first_face;
                m_LineMesh.m_lineSurfaces.Add(surface);
            }
        }

        /// <summary>
        /// Triangulates one polygon outline. Consecutive exact duplicates are dropped, and so is a
        /// closing point equal to the first; a square given as five points with the last equal to
        /// the first becomes four. The Triangulation result is appended as consecutive vertex
        /// triples. A null result adds nothing.
        /// </summary>
        public void AddSurface(Point3dCollection points, Mapper mapper = null)
        {
            // Three or fewer points are ignored, which also guarantees the Last and First calls
            // below have a point to read.
            if (points.Count > 3)
            {
                var innerPoints = new List<Point3d>();

                var surface = InitSurface();
                Matrix3d transform = TransformStack.CalculateActualTransform();
                List<List<Vector3d>> polyPoints = new List<List<Vector3d>>();
                List<Vector3d> innerPoints3D = new List<Vector3d>();
                for (var i = 0; i < points.Count; i++)
                {
                    var point = transform * points[i];
                    var vectorTmp = point.GetAsVector();
                    if (innerPoints3D.Count > 0)
                    {
                        if (innerPoints3D.Last().X == vectorTmp.X)
                        {
                            if (innerPoints3D.Last().Y == vectorTmp.Y)
                            {
                                if (innerPoints3D.Last().Z == vectorTmp.Z)
                                    continue;
                            }
                        }
                    }
                    innerPoints3D.Add(vectorTmp);
                }

                if (innerPoints3D.Last() == innerPoints3D.First()) innerPoints3D.RemoveAt(innerPoints3D.Count - 1);

                polyPoints.Add(innerPoints3D);
                Triangulation triangulation = new Triangulation();
                List<Vector3d> result = new List<Vector3d>();
                var tmp = triangulation.Triangulate(polyPoints, ref result);
                if (tmp != null)
                {
                    int firstFace = Positions.Count;
                    foreach (var str in result)
                    {
                        AddPoint(str.X, str.Y, str.Z);
                    }
                }

                CloseSurface(surface);
            }
        }

        /// <summary>
        /// faces is a sequence of records, each a count followed by that many point indices.
        /// Polygons with more than three points are triangulated with zero UVs, triangles are copied
        /// directly, and a negative count skips the absolute number of indices that follow.
        /// </summary>
        public void AddSurface(Point3dCollection points, IntegerCollection faces, VertexData vertexData, Entity ent)
        {
            var surface = InitSurface();
            var transform = TransformStack.CalculateActualTransform();

            // Mapping coordinates are used only when there is exactly one per point; otherwise
            // this call writes no UVs.
            var texCoords = vertexData?.get_MappingCoords(MapChannel.MapChannel0);
            texCoords = texCoords?.Length == points.Count ? texCoords : null;

            var i = 0;
            var facesCnt = 0;
            while (i < faces.Count)
            {
                // For example, faces [3,0,1,2, 4,0,2,3,4, -2,5,6] give a triangle, a triangulated
                // quad and a skip of two indices, with i moving 0 → 4 → 9 → 12.
                facesCnt = faces[i];
                if (facesCnt > 3)
                {
                    var polyPoints = new List<List<Vector3d>>();
                    var innerPoints = new List<Vector3d>();
                    for (var j = 1; j <= facesCnt; j++)
                    {
                        // The entries after the count are indices into points, so faces[i + j]
                        // selects the j-th corner of this polygon.
                        var point = transform * points[faces[i + j]];
                        #region Fixed RS-441
                        var vectorTmp = point.GetAsVector();
                        if (innerPoints.Count > 0)
                        {
                            if (innerPoints.Last().X == vectorTmp.X)
                            {
                                if (innerPoints.Last().Y == vectorTmp.Y)
                                {
                                    if (innerPoints.Last().Z == vectorTmp.Z)
                                        continue;
                                }
                            }
                        }
                        innerPoints.Add(vectorTmp);
                        #endregion
                    }

                    // Removes a closing point that repeats the first, so the outline given to
                    // Triangulate has no zero-length closing edge.
                    if (innerPoints.Last() == innerPoints.First()) innerPoints.RemoveAt(innerPoints.Count - 1);

                    polyPoints.Add(innerPoints);
                    Triangulation triangulation = new Triangulation();
                    List<Vector3d> result = new List<Vector3d>();
                    var tmp = triangulation.Triangulate(polyPoints, ref result);
                    if (tmp != null)
                    {
                        int firstFace = Positions.Count;
                        foreach (var str in result)
                        {
                            AddPoint(str.X, str.Y, str.Z);
                            if (texCoords != null)
                            {
                                UV0.Add(0);
                                UV0.Add(0);
                            }
                        }
                    }
                }
                else if (facesCnt == 3)
                {
                    var point1 = transform * points[faces[i + 1]];
                    var point2 = transform * points[faces[i + 2]];
                    var point3 = transform * points[faces[i + 3]];
                    AddPoint(point1.X, point1.Y, point1.Z);
                    AddPoint(point2.X, point2.Y, point2.Z);
                    AddPoint(point3.X, point3.Y, point3.Z);

                    // Triangles take their UVs from the mapping; polygon points get zero UVs, so
                    // UV0 stays aligned with the positions.
                    if (texCoords != null)
                    {
                        var texPoint1 = texCoords[faces[i + 1]];
                        var texPoint2 = texCoords[faces[i + 2]];
                        var texPoint3 = texCoords[faces[i + 3]];
                        UV0.Add(texPoint1.X);
                        UV0.Add(texPoint1.Y);
                        UV0.Add(texPoint2.X);
                        UV0.Add(texPoint2.Y);
                        UV0.Add(texPoint3.X);
                        UV0.Add(texPoint3.Y);
                    }
                }
                else
                {
                    // Turning the count positive lets the shared advance below skip the listed
                    // indices.
                    facesCnt *= -1;
                }

                // Steps past the count entry and its indices to the start of the next record.
                i += facesCnt + 1;
            }
            CloseSurface(surface);
        }

        /// <summary>
        /// Treats points as a row-major grid of rows × columns, with point (i, j) at i*columns + j.
        /// Each cell becomes a quad written twice, with front and back winding, so a 3 × 4 grid
        /// gives 6 cells, 24 triangles and 72 points. Fewer than two rows or columns add no faces.
        /// </summary>
        public void AddSurface(Point3dCollection points, int rows, int columns, VertexData vertexData, Entity ent)
        {
            var innerPoints = new List<Point3d>();
            var innerUVSInFaceList = new List<Point3d>();

            var texCoords = vertexData?.get_MappingCoords(MapChannel.MapChannel0);
            texCoords = texCoords?.Length == points.Count ? texCoords : null;

            var surface = InitSurface();
            var transform = TransformStack.CalculateActualTransform();
            for (var i = 0; i < rows - 1; i++)
            {
                for (var j = 0; j < columns - 1; j++)
                {
                    // The corners go around the cell in order: (i,j), (i,j+1), (i+1,j+1), (i+1,j).
                    var point1 = transform * points[i * columns + j];
                    var point2 = transform * points[i * columns + j + 1];
                    var point3 = transform * points[(i + 1) * columns + j + 1];
                    var point4 = transform * points[(i + 1) * columns + j];

                    innerPoints.Add(point1);
                    innerPoints.Add(point2);
                    innerPoints.Add(point3);
                    innerPoints.Add(point4);

                    if (texCoords != null)
                    {
                        var texPoint1 = texCoords[i * columns + j];
                        var texPoint2 = texCoords[i * columns + j + 1];
                        var texPoint3 = texCoords[(i + 1) * columns + j + 1];
                        var texPoint4 = texCoords[(i + 1) * columns + j];
                        innerUVSInFaceList.Add(texPoint1);
                        innerUVSInFaceList.Add(texPoint2);
                        innerUVSInFaceList.Add(texPoint3);
                        innerUVSInFaceList.Add(texPoint4);
                    }

                    AddRectangle(innerPoints, innerUVSInFaceList, 4);

                    // The order 2,1,4,3 reverses the winding for the back face. The UVs below are
                    // listed in the same order, so each point keeps its own coordinate.
                    innerPoints.Add(point2);
                    innerPoints.Add(point1);
                    innerPoints.Add(point4);
                    innerPoints.Add(point3);

                    if (texCoords != null)
                    {
                        var texPoint1 = texCoords[i * columns + j + 1];
                        var texPoint2 = texCoords[i * columns + j];
                        var texPoint3 = texCoords[(i + 1) * columns + j];
                        var texPoint4 = texCoords[(i + 1) * columns + j + 1];
                        innerUVSInFaceList.Add(texPoint1);
                        innerUVSInFaceList.Add(texPoint2);
                        innerUVSInFaceList.Add(texPoint3);
                        innerUVSInFaceList.Add(texPoint4);
                    }

                    AddRectangle(innerPoints, innerUVSInFaceList, 4);
                }
            }
            CloseSurface(surface);
        }


        /// <summary>
        /// Appends triangle p0,p1,p2 and, when vertexCount is 4, a second triangle p2,p3,p0,
        /// splitting the quad along the p0–p2 diagonal. UVs, when given, follow the same order, so
        /// UV0 gains one pair per point. Callers must supply at least vertexCount entries, and both
        /// lists are cleared so they can be refilled for the next face.
        /// </summary>
        private void AddRectangle(List<Point3d> points, List<Point3d> uvsInFace, int vertexCount)
        {
            AddPoint(points[0].X, points[0].Y, points[0].Z);
            AddPoint(points[1].X, points[1].Y, points[1].Z);
            AddPoint(points[2].X, points[2].Y, points[2].Z);
            if (vertexCount == 4)
            {
                AddPoint(points[2].X, points[2].Y, points[2].Z);
                AddPoint(points[3].X, points[3].Y, points[3].Z);
                AddPoint(points[0].X, points[0].Y, points[0].Z);
            }

            points.Clear();

            if (uvsInFace.Count > 0)
            {
                UV0.Add(uvsInFace[0].X);
                UV0.Add(uvsInFace[0].Y);
                UV0.Add(uvsInFace[1].X);
                UV0.Add(uvsInFace[1].Y);
                UV0.Add(uvsInFace[2].X);
                UV0.Add(uvsInFace[2].Y);

                if (vertexCount == 4)
                {
                    UV0.Add(uvsInFace[2].X);
                    UV0.Add(uvsInFace[2].Y);
                    UV0.Add(uvsInFace[3].X);
                    UV0.Add(uvsInFace[3].Y);
                    UV0.Add(uvsInFace[0].X);
                    UV0.Add(uvsInFace[0].Y);
                }
                uvsInFace.Clear();
            }
        }

        /// <summary>
        /// Acts only when point-cloud export is on and the active file has a recognised point-cloud
        /// extension. With a nonzero total point count, it adds a default material and records a
        /// points-topology surface referencing the cloud file.
        /// </summary>
        public void AddPointCloud(PointCloudEx pce, PointCloudDefEx entdef)
        {
            bool pcfile = PointCloud.IsPointCloudExt(pce.ActiveFileName);
            if (Export.GetExportArgs().export_params.point_cloud &
                pcfile) //according to RS-974 additional checking, not using point clouds with unknown format
            {
                // This is the midpoint of the native extents; for example, a min of (0,0,0) and a
                // max of (10,20,4) give (5,10,2).
                var result = new Point3d(
                    (pce.NativeExtents.MaxPoint.X + pce.NativeExtents.MinPoint.X) * 0.5,
                    (pce.NativeExtents.MaxPoint.Y + pce.NativeExtents.MinPoint.Y) * 0.5,
                    (pce.NativeExtents.MaxPoint.Z + pce.NativeExtents.MinPoint.Z) * 0.5
                );
                var totalCount = (ulong)entdef.totalPointsCount;

                // A cloud reporting zero points adds neither a material nor a surface.
                if (totalCount != 0)
                {
                    var mat = new MaterialDesc();
                    AddMaterial(mat);
                    var offset = 0ul;
                    var cellCounter = 0;

                    var angle = pce.Rotation;
                    var axis = Vector3d.ZAxis;
                    var rotMatrix = Matrix3d.Rotation(angle, axis, new Point3d());
                    var transMatrix = Matrix3d.Displacement(pce.Location.GetAsVector());

                    var rotTransMatrix = rotMatrix * transMatrix;

                    vim.Vector3d center = new vim.Vector3d();
                    center.x = result.X * pce.Scale;
                    center.y = result.Y * pce.Scale;
                    center.z = result.Z * pce.Scale;

                    while (offset < totalCount)
                    {
                        // Uses the same layout as the file-path constructor: one face over three
                        // points on the Z axis, with sourceFile, partIndex and the source
                        // identifying the data.
                        data.topology = Vim.MeshDesc.TopologyType.points;
                        var surface = new Vim.SurfaceDef();
                        surface.first_face = Indexes.Count / 3;
                        AddPoint(0, 0, 1);
                        AddPoint(0, 0, 2);
                        AddPoint(0, 0, 3);
                        surface.face_count = 1;
                        data.surfaces.Add(surface);

                        data.sourceFile = pce.ActiveFileName;
                        data.partIndex = cellCounter;
                        data.pointCloudSource = Vim.MeshDesc.PointCloudSource.Regular;

                        offset += 64000;
                        cellCounter++;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Finishes the mesh and reports whether it has content. For triangle meshes, Indexes is
        /// rebuilt as 0,1,2,… with one entry per Positions entry, replacing any indices written
        /// earlier. Other topologies count as non-empty when they have a surface, and only then
        /// reach CheckFarMesh and CalculateGuid.
        /// </summary>
        public override bool Close(double maxFarSceneDistSq)
        {
            if (data.topology == Vim.MeshDesc.TopologyType.tris)
            {
                Indexes.Clear();
                foreach (var str in Positions)
                {
                    Indexes.Add((uint)(Indexes.Count));
                }

                CheckFarMesh(maxFarSceneDistSq);
                CalculateGuid();
                return Indexes.Count > 0;
            }
            else if (data.surfaces.Count > 0)
            {
                CheckFarMesh(maxFarSceneDistSq);
                CalculateGuid();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a mesh from a TIN surface. If the elevation analysis accepts the triangles,
        /// AddDirectAnalyticsColors fills the mesh and mat is not added. Otherwise each triangle's
        /// three vertex locations are appended with sequential indexes as one surface using mat.
        /// Vertex locations are used as stored, without TransformStack.
        /// </summary>
        public Cmesh(global::Autodesk.Civil.DatabaseServices.TinSurface tinSurface,
                     global::Autodesk.AutoCAD.DatabaseServices.Entity ent,
                     MaterialDesc mat)
        {
            try
            {
                m_entity = ent;
                _analyticsElevation = new AnalyticsElevation(tinSurface);
                if (tinSurface.Triangles.Count == 0)
                {
                    // Returns before CalculateGuid, leaving the mesh empty.
                    return;
                }
                if (AddDirectAnalyticsColors(tinSurface))
                {
                    CalculateGuid();
                    return;
                }
                var surface = InitSurface();

                foreach (TinSurfaceTriangle item in tinSurface.Triangles)
                {
                    var point1 = item.Vertex1.Location;
                    AddPoint(point1.X, point1.Y, point1.Z);
                    Indexes.Add((uint)(Indexes.Count));

                    var point2 = item.Vertex2.Location;
                    AddPoint(point2.X, point2.Y, point2.Z);
                    Indexes.Add((uint)(Indexes.Count));

                    var point3 = item.Vertex3.Location;
                    AddPoint(point3.X, point3.Y, point3.Z);
                    Indexes.Add((uint)(Indexes.Count));
                }

                CloseSurface(surface);
                _skinMaterials.Add(mat);

                CalculateGuid();
            }
            catch (Exception e)
            {
                // The exception is logged, and the mesh keeps whatever was added before the
                // failure.
                Log.Write($"During Creating MESH from TinSurface exception occured: {e}");
            }
        }

        /// <summary>
        /// Feeds shell faces, in the same count-then-indices layout as AddSurface, to the elevation
        /// analysis as transformed triangles, then pushes the sorted result into this mesh. Returns
        /// false, doing nothing, when no AnalyticsElevation was given.
        /// </summary>
        public bool AddShellAsAnalyticsColors(Point3dCollection points, IntegerCollection faces)
        {
            if (_analyticsElevation == null)
            {
                return false;
            }
            var transform = TransformStack.CalculateActualTransform();
            var i = 0;
            var facesCnt = 0;
            while (i < faces.Count)
            {
                facesCnt = faces[i];
                if (facesCnt < 0)
                {
                    // A negative count skips its |count| indices plus the count entry itself.
                    i += -facesCnt + 1;
                    continue;
                }
                var point0 = transform * points[faces[i + 1]];
                var point1 = transform * points[faces[i + 2]];
                var point2 = transform * points[faces[i + 3]];
                _analyticsElevation.SortFace(point0, point1, point2);
                // A quad a,b,c,d is split into (a,b,c) and (a,c,d). Faces with more than four
                // points contribute only their first triangle.
                if (facesCnt == 4)
                {
                    var point3 = transform * points[faces[i + 4]];
                    _analyticsElevation.SortFace(point0, point2, point3);
                }

                i += facesCnt + 1;
            }
            _analyticsElevation.PushShortedPointsIntoMesh(this);
            return true;
        }
        /// <summary>
        /// Returns false without touching the mesh when the analysis does not use surface
        /// elevation. Otherwise it passes each TIN triangle's untransformed vertex locations to
        /// SortFace and pushes the result into this mesh. The constructor then skips its plain
        /// triangle path.
        /// </summary>
        public bool AddDirectAnalyticsColors(TinSurface tinSurface)
        {
            if (!_analyticsElevation.isUseSurfaceElevation)
            {
                return false;
            }

            foreach (TinSurfaceTriangle item in tinSurface.Triangles)
            {
                var vertex0 = item.Vertex1.Location;
                var vertex1 = item.Vertex2.Location;
                var vertex2 = item.Vertex3.Location;

                _analyticsElevation.SortFace(vertex0, vertex1, vertex2);
            }
            _analyticsElevation.PushShortedPointsIntoMesh(this);
            return true;
        }
    }
}
