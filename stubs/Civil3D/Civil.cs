// Stand-in for the Civil 3D .NET API (Autodesk.Civil.ApplicationServices / DatabaseServices / .Styles):
// a TIN surface holds its triangles and analysis bands, a style says which displays are on.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.ApplicationServices
{
    /// <summary>The Civil document of a drawing.</summary>
    public sealed class CivilDocument
    {
        private readonly Database m_db;
        private CivilDocument(Database db) { m_db = db; }
        public static CivilDocument GetCivilDocument(Database db) => new CivilDocument(db);
        public ObjectIdCollection GetSurfaceIds() => new ObjectIdCollection(m_db.ObjectsOfType<DatabaseServices.Surface>().Select(s => s.ObjectId).ToArray());
        public ObjectIdCollection GetAlignmentIds() => new ObjectIdCollection(m_db.ObjectsOfType<DatabaseServices.Alignment>().Select(s => s.ObjectId).ToArray());
    }

    public static class CivilApplication
    {
        public static CivilDocument ActiveDocument => CivilDocument.GetCivilDocument(HostApplicationServices.WorkingDatabase);
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    using Autodesk.Civil.DatabaseServices.Styles;

    /// <summary>Base of Civil entities: a style, a name, a description.</summary>
    public abstract class CivilEntity : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public ObjectId StyleId { get; set; }
        public string StyleName => StyleId.IsNull ? "" : ((StyleBase)StyleId.GetObject(OpenMode.ForRead)).Name;
    }

    public sealed class TinSurfaceVertex
    {
        public TinSurfaceVertex(Point3d location) { Location = location; }
        public Point3d Location { get; }
    }

    public sealed class TinSurfaceTriangle
    {
        public TinSurfaceTriangle(TinSurfaceVertex v1, TinSurfaceVertex v2, TinSurfaceVertex v3) { Vertex1 = v1; Vertex2 = v2; Vertex3 = v3; }
        public TinSurfaceVertex Vertex1 { get; }
        public TinSurfaceVertex Vertex2 { get; }
        public TinSurfaceVertex Vertex3 { get; }
        public bool IsVisible => true;
    }

    public sealed class TinSurfaceTriangleCollection : List<TinSurfaceTriangle> { }

    /// <summary>One elevation band of a surface analysis and its colour.</summary>
    public sealed class SurfaceAnalysisElevationData
    {
        public SurfaceAnalysisElevationData(double min, double max, Autodesk.AutoCAD.Colors.Color scheme) { MinimumElevation = min; MaximumElevation = max; Scheme = scheme; }
        public double MinimumElevation { get; }
        public double MaximumElevation { get; }
        public Autodesk.AutoCAD.Colors.Color Scheme { get; }
    }

    public sealed class SurfaceAnalysis
    {
        public List<SurfaceAnalysisElevationData> ElevationBands { get; } = new List<SurfaceAnalysisElevationData>();
        public SurfaceAnalysisElevationData[] GetElevationData() => ElevationBands.ToArray();
        public void SetElevationData(SurfaceAnalysisElevationData[] data) { ElevationBands.Clear(); ElevationBands.AddRange(data); }
    }

    public abstract class Surface : CivilEntity
    {
        public SurfaceAnalysis Analysis { get; } = new SurfaceAnalysis();
    }

    /// <summary>A triangulated surface.</summary>
    public class TinSurface : Surface
    {
        public TinSurfaceTriangleCollection Triangles { get; } = new TinSurfaceTriangleCollection();
        public void AddTriangle(Point3d a, Point3d b, Point3d c) => Triangles.Add(new TinSurfaceTriangle(new TinSurfaceVertex(a), new TinSurfaceVertex(b), new TinSurfaceVertex(c)));

        /// <summary>Elevation of the surface at (x, y), interpolated in the triangle that holds the point.</summary>
        public double FindElevationAtXY(double x, double y)
        {
            foreach (var t in Triangles)
            {
                Point3d a = t.Vertex1.Location, b = t.Vertex2.Location, c = t.Vertex3.Location;
                double d = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
                if (Math.Abs(d) < 1e-12) continue;
                double l1 = ((b.Y - c.Y) * (x - c.X) + (c.X - b.X) * (y - c.Y)) / d;
                double l2 = ((c.Y - a.Y) * (x - c.X) + (a.X - c.X) * (y - c.Y)) / d;
                double l3 = 1 - l1 - l2;
                if (l1 >= -1e-9 && l2 >= -1e-9 && l3 >= -1e-9) return l1 * a.Z + l2 * b.Z + l3 * c.Z;
            }
            throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.OutOfRange, "point outside the surface");
        }

        protected override IEnumerable<Point3d> ExtentPoints() => Triangles.SelectMany(t => new[] { t.Vertex1.Location, t.Vertex2.Location, t.Vertex3.Location });
        protected override bool SubWorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw wd) => DrawTriangles(wd.Geometry);
        protected override void SubViewportDraw(Autodesk.AutoCAD.GraphicsInterface.ViewportDraw vd) => DrawTriangles(vd.Geometry);
        private bool DrawTriangles(Autodesk.AutoCAD.GraphicsInterface.Geometry g)
        {
            var pts = new Point3dCollection(); var faces = new IntegerCollection();
            foreach (var t in Triangles) { faces.Add(3); faces.Add(pts.Count); pts.Add(t.Vertex1.Location); faces.Add(pts.Count); pts.Add(t.Vertex2.Location); faces.Add(pts.Count); pts.Add(t.Vertex3.Location); }
            return pts.Count == 0 || g.Shell(pts, faces, null, null, null, false);
        }
    }

    public sealed class SampleLineVertex
    {
        public SampleLineVertex(Point3d location) { Location = location; }
        public Point3d Location { get; }
    }
    public sealed class SampleLineVertexCollection : List<SampleLineVertex> { }

    public sealed class SampleLine : CivilEntity
    {
        public SampleLineVertexCollection Vertices { get; } = new SampleLineVertexCollection();
        public double Station { get; set; }
        protected override IEnumerable<Point3d> ExtentPoints() => Vertices.Select(v => v.Location);
    }

    public sealed class Alignment : CivilEntity
    {
        public Point3dCollection Points { get; } = new Point3dCollection();
        public double Length { get; set; }
        public double StartingStation => 0;
        public double EndingStation => Length;
        protected override IEnumerable<Point3d> ExtentPoints() => Points;

        /// <summary>Easting and northing at a station measured along the points; the offset is not used.</summary>
        public void PointLocation(double station, double offset, ref double easting, ref double northing)
        {
            Point3d p = Points.Count > 0 ? Points[0] : Point3d.Origin;
            for (int i = 1; i < Points.Count && station > 0; i++)
            {
                double d = Points[i - 1].DistanceTo(Points[i]);
                p = Points[i - 1] + (Points[i] - Points[i - 1]) * (d == 0 ? 1 : Math.Min(station, d) / d);
                station -= d;
            }
            easting = p.X;
            northing = p.Y;
        }
    }

    public enum PartType { Undefined = 0, Pipe = 1, Structure = 2 }
    public enum PartSubType { Undefined = 0 }
    public enum PartCatalogDataType { String = 0, Double = 1, Integer = 2, Boolean = 3 }

    public sealed class PartDataField
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public object Value { get; set; }
        public PartCatalogDataType DataType { get; set; }
    }

    public sealed class PartDataRecord
    {
        public List<PartDataField> Fields { get; } = new List<PartDataField>();
        public PartDataField[] GetAllDataFields() => Fields.ToArray();
    }

    /// <summary>A pipe-network part (pipe or structure).</summary>
    public abstract class Part : CivilEntity
    {
        public PartDataRecord PartData { get; } = new PartDataRecord();
        public string NetworkName { get; set; } = "";
        public PartType PartType { get; set; }
        public PartSubType PartSubType { get; set; }
        public string PartDescription { get; set; } = "";
        public string PartSizeName { get; set; } = "";
    }
    public sealed class Pipe : Part { }

    /// <summary>A pipe-network part as drawn in a profile view; ModelPartId is the network part it shows.</summary>
    public sealed class ProfileViewPart : CivilEntity
    {
        public ObjectId ModelPartId { get; set; }
        public ObjectId ProfileViewId { get; set; }
    }
    public sealed class Structure : Part { }
}

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public enum SurfaceDisplayStyleType { Points = 0, Triangles = 1, Border = 2, MajorContour = 3, MinorContour = 4, UserContours = 5, Gridded = 6, Directions = 7, Elevations = 8, Slopes = 9, SlopeArrows = 10, Watersheds = 11 }

    public abstract class StyleBase : DBObject
    {
        public string Name { get; set; } = "";
    }

    public sealed class DisplayStyle
    {
        public bool Visible { get; set; }
        public Autodesk.AutoCAD.Colors.Color Color { get; set; }
    }

    public sealed class SurfaceElevationStyle
    {
        public int DisplayType { get; set; }
    }

    /// <summary>Which surface displays are on (plan model), and the elevation analysis style.</summary>
    public sealed class SurfaceStyle : StyleBase
    {
        private readonly Dictionary<SurfaceDisplayStyleType, DisplayStyle> m_model = new Dictionary<SurfaceDisplayStyleType, DisplayStyle>();
        public SurfaceElevationStyle ElevationStyle { get; } = new SurfaceElevationStyle();
        public DisplayStyle GetDisplayStyleModel(SurfaceDisplayStyleType type)
        {
            if (!m_model.TryGetValue(type, out var d)) m_model[type] = d = new DisplayStyle { Visible = type == SurfaceDisplayStyleType.Triangles };
            return d;
        }
        public DisplayStyle GetDisplayStylePlan(SurfaceDisplayStyleType type) => GetDisplayStyleModel(type);
    }
}
