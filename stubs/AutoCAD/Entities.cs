// Stand-in for Autodesk.AutoCAD.DatabaseServices (AutoCAD .NET API), part 2: entities. Each entity holds
// its values and draws itself through WorldDraw so that exporters receive its geometry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LineWeight
    {
        ByLayer = -1, ByBlock = -2, ByLineWeightDefault = -3, LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9,
        LineWeight013 = 13, LineWeight015 = 15, LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30,
        LineWeight035 = 35, LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70,
        LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100, LineWeight106 = 106, LineWeight120 = 120, LineWeight140 = 140,
        LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211,
    }

    public enum Visibility { Visible = 0, Invisible = 1 }

    public abstract class Entity : DBObject
    {
        private ObjectId m_layerId;
        private string m_layer;
        protected Entity() { }
        protected internal Entity(IntPtr unmanagedPointer, bool autoDelete) : base(unmanagedPointer, autoDelete) { }

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public int ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        public EntityColor EntityColor => Color.EntityColor;
        public string Layer
        {
            get => m_layer ?? (m_layerId.IsNull ? "0" : ((LayerTableRecord)m_layerId.GetObject(OpenMode.ForRead)).Name);
            set { m_layer = value; m_layerId = ObjectId.Null; var db = Database ?? HostApplicationServices.WorkingDatabase; if (db != null) { var lt = (LayerTable)db.LayerTableId.GetObject(OpenMode.ForRead); if (!lt.Has(value)) throw new Runtime.Exception(ErrorStatus.InvalidLayer, value); m_layerId = lt[value]; m_layer = null; } }
        }
        public ObjectId LayerId
        {
            get
            {
                if (!m_layerId.IsNull) return m_layerId;
                var db = Database ?? HostApplicationServices.WorkingDatabase;
                return db == null ? ObjectId.Null : ((LayerTable)db.LayerTableId.GetObject(OpenMode.ForRead))[Layer];
            }
            set { m_layerId = value; m_layer = null; }
        }
        public string Linetype { get; set; } = "ByLayer";
        public ObjectId LinetypeId { get; set; }
        public double LinetypeScale { get; set; } = 1;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public string Material { get; set; } = "ByLayer";
        public ObjectId MaterialId { get; set; }
        public Mapper MaterialMapper { get; set; }
        public bool Visible { get; set; } = true;
        public Transparency Transparency { get; set; } = new Transparency(TransparencyMethod.ByLayer);
        public string PlotStyleName { get; set; } = "ByLayer";
        public bool CastShadows { get; set; } = true;
        public bool ReceiveShadows { get; set; } = true;
        public ObjectId BlockId => OwnerId;
        public string BlockName => OwnerId.IsNull ? "" : ((BlockTableRecord)OwnerId.GetObject(OpenMode.ForRead)).Name;
        public Matrix3d Ecs { get; set; } = Matrix3d.Identity;
        public bool IsPlanar => false;

        /// <summary>Extents of the points the entity draws.</summary>
        public virtual Extents3d GeometricExtents
        {
            get
            {
                var pts = ExtentPoints().ToList();
                if (pts.Count == 0) throw new Runtime.Exception(ErrorStatus.NullObjectPointer, "entity has no extents");
                var e = new Extents3d(pts[0], pts[0]);
                foreach (var p in pts) e.AddPoint(p);
                return e;
            }
        }
        public Extents3d? Bounds { get { try { return GeometricExtents; } catch (Runtime.Exception) { return null; } } }
        protected virtual IEnumerable<Point3d> ExtentPoints() { yield break; }

        public virtual void TransformBy(Matrix3d transform) { }
        public Entity GetTransformedCopy(Matrix3d transform) { var c = (Entity)Clone(); c.ObjectId = ObjectId.Null; c.TransformBy(transform); return c; }
        public virtual void Explode(DBObjectCollection entitySet) { throw new Runtime.Exception(ErrorStatus.NotApplicable); }
        public void Highlight() { IsHighlighted = true; }
        public void Unhighlight() { IsHighlighted = false; }
        public bool IsHighlighted { get; private set; }
        public void SetDatabaseDefaults() { }
        public void SetDatabaseDefaults(Database db) { }

        protected override int SubSetAttributes(DrawableTraits traits)
        {
            if (traits == null) return 0;
            traits.Color = (short)Color.ColorIndex;
            traits.TrueColor = EntityColor;
            traits.Layer = LayerId;
            traits.LineWeight = LineWeight;
            traits.Material = MaterialId;
            traits.Transparency = Transparency;
            return 0;
        }
        protected override bool SubWorldDraw(WorldDraw wd) => DrawGeometry(wd.Geometry);
        protected override void SubViewportDraw(ViewportDraw vd) => DrawGeometry(vd.Geometry);
        /// <summary>Sends the entity's geometry to a graphics sink.</summary>
        protected virtual bool DrawGeometry(GraphicsInterface.Geometry g) => true;
    }

    public abstract class Curve : Entity
    {
        public virtual Point3d StartPoint { get; set; }
        public virtual Point3d EndPoint { get; set; }
        public virtual bool Closed { get; set; }
        public virtual bool IsPeriodic => false;
        public virtual double StartParam => 0;
        public virtual double EndParam => 1;
        public virtual double Area => 0;
        public virtual Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public virtual double GetDistanceAtParameter(double param) => StartPoint.DistanceTo(EndPoint) * param;
        public virtual Point3d GetPointAtParameter(double param) => StartPoint + (EndPoint - StartPoint) * param;
        public virtual Point3d GetPointAtDist(double dist) { var l = StartPoint.DistanceTo(EndPoint); return l == 0 ? StartPoint : GetPointAtParameter(dist / l); }
        public virtual Point3d GetClosestPointTo(Point3d p, bool extend) => p.DistanceTo(StartPoint) <= p.DistanceTo(EndPoint) ? StartPoint : EndPoint;
        protected virtual IEnumerable<Point3d> Tessellate() { yield return StartPoint; yield return EndPoint; }
        internal IEnumerable<Point3d> TessellatedPoints() => Tessellate();
        protected override IEnumerable<Point3d> ExtentPoints() => Tessellate();
        protected override bool DrawGeometry(GraphicsInterface.Geometry g)
        {
            var pts = new Point3dCollection(Tessellate().ToArray());
            return g.Polyline(pts, Normal, IntPtr.Zero);
        }
        public override void TransformBy(Matrix3d m) { StartPoint = StartPoint.TransformBy(m); EndPoint = EndPoint.TransformBy(m); }
    }

    public sealed class Line : Curve
    {
        public Line() { }
        public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public Vector3d Delta => EndPoint - StartPoint;
        public double Length => StartPoint.DistanceTo(EndPoint);
        public double Angle => Math.Atan2(Delta.Y, Delta.X);
        public double Thickness { get; set; }
    }

    public class Circle : Curve
    {
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double Diameter { get => 2 * Radius; set => Radius = value / 2; }
        public double Circumference => 2 * Math.PI * Radius;
        public override double Area => Math.PI * Radius * Radius;
        public double Thickness { get; set; }
        public override bool Closed { get => true; set { } }
        public override Point3d StartPoint { get => Center + Matrix3d.PlaneToWorld(Normal).CoordinateSystem3d.Xaxis * Radius; set { } }
        public override Point3d EndPoint { get => StartPoint; set { } }
        protected override IEnumerable<Point3d> Tessellate() => Arc.ArcPoints(Center, Radius, Normal, 0, 2 * Math.PI);
        protected override bool DrawGeometry(GraphicsInterface.Geometry g) => g.Circle(Center, Radius, Normal);
        public override void TransformBy(Matrix3d m) { Center = Center.TransformBy(m); Radius *= m.GetScale(); Normal = Normal.TransformBy(m).GetNormal(); }
    }

    public class Arc : Curve
    {
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) : this(center, Vector3d.ZAxis, radius, startAngle, endAngle) { }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle) { Center = center; Normal = normal; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public double TotalAngle { get { var a = EndAngle - StartAngle; while (a <= 0) a += 2 * Math.PI; return a; } }
        public double Length => Radius * TotalAngle;
        public double Thickness { get; set; }
        public override Point3d StartPoint { get => PointAt(StartAngle); set { } }
        public override Point3d EndPoint { get => PointAt(EndAngle); set { } }
        private Point3d PointAt(double a) { var cs = Matrix3d.PlaneToWorld(Normal).CoordinateSystem3d; return Center + cs.Xaxis * (Radius * Math.Cos(a)) + cs.Yaxis * (Radius * Math.Sin(a)); }
        internal static IEnumerable<Point3d> ArcPoints(Point3d c, double r, Vector3d n, double a0, double sweep)
        {
            var cs = Matrix3d.PlaneToWorld(n).CoordinateSystem3d; int k = Math.Max(4, (int)Math.Ceiling(sweep / (Math.PI / 16)));
            for (int i = 0; i <= k; i++) { var a = a0 + sweep * i / k; yield return c + cs.Xaxis * (r * Math.Cos(a)) + cs.Yaxis * (r * Math.Sin(a)); }
        }
        protected override IEnumerable<Point3d> Tessellate() => ArcPoints(Center, Radius, Normal, StartAngle, TotalAngle);
        protected override bool DrawGeometry(GraphicsInterface.Geometry g)
            => g.CircularArc(Center, Radius, Normal, Matrix3d.PlaneToWorld(Normal).CoordinateSystem3d.Xaxis.TransformBy(Matrix3d.Rotation(StartAngle, Normal, Point3d.Origin)), TotalAngle, ArcType.ArcSimple);
        public override void TransformBy(Matrix3d m) { Center = Center.TransformBy(m); Radius *= m.GetScale(); }
    }

    public class Ellipse : Curve
    {
        public Point3d Center { get; set; }
        public Vector3d MajorAxis { get; set; } = Vector3d.XAxis;
        public double RadiusRatio { get; set; } = 1;
    }

    public enum Poly3dType { SimplePoly = 0, QuadSplinePoly = 1, CubicSplinePoly = 2 }
    public enum Vertex3dType { SimpleVertex = 0, ControlVertex = 1, FitVertex = 2 }

    /// <summary>Lightweight polyline: 2D vertices at an elevation, with bulges.</summary>
    public class Polyline : Curve
    {
        private readonly List<(Point2d pt, double bulge)> m_vertices = new List<(Point2d, double)>();
        public int NumberOfVertices => m_vertices.Count;
        public double Elevation { get; set; }
        public double Thickness { get; set; }
        public double ConstantWidth { get; set; }
        public double Length { get { double l = 0; var p = Tessellate().ToList(); for (int i = 1; i < p.Count; i++) l += p[i - 1].DistanceTo(p[i]); return l; } }
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) => m_vertices.Insert(index, (pt, bulge));
        public void RemoveVertexAt(int index) => m_vertices.RemoveAt(index);
        public Point2d GetPoint2dAt(int index) => m_vertices[index].pt;
        public Point3d GetPoint3dAt(int index) { var p = m_vertices[index].pt; return new Point3d(p.X, p.Y, Elevation).TransformBy(Matrix3d.PlaneToWorld(Normal)); }
        public double GetBulgeAt(int index) => m_vertices[index].bulge;
        public void SetBulgeAt(int index, double bulge) => m_vertices[index] = (m_vertices[index].pt, bulge);
        public override Point3d StartPoint { get => m_vertices.Count > 0 ? GetPoint3dAt(0) : Point3d.Origin; set { } }
        public override Point3d EndPoint { get => m_vertices.Count > 0 ? GetPoint3dAt(Closed ? 0 : m_vertices.Count - 1) : Point3d.Origin; set { } }
        protected override IEnumerable<Point3d> Tessellate()
        {
            for (int i = 0; i < m_vertices.Count; i++) yield return GetPoint3dAt(i);
            if (Closed && m_vertices.Count > 0) yield return GetPoint3dAt(0);
        }
        public override void TransformBy(Matrix3d m)
        {
            for (int i = 0; i < m_vertices.Count; i++) { var p = GetPoint3dAt(i).TransformBy(m); m_vertices[i] = (new Point2d(p.X, p.Y), m_vertices[i].bulge); }
        }
    }

    public class Vertex : Entity { }
    public sealed class PolylineVertex3d : Vertex
    {
        public PolylineVertex3d() { }
        public PolylineVertex3d(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        public Vertex3dType VertexType { get; set; }
    }
    public sealed class Vertex2d : Vertex
    {
        public Point3d Position { get; set; }
        public double Bulge { get; set; }
    }
    public sealed class PolyFaceMeshVertex : Vertex
    {
        public PolyFaceMeshVertex() { }
        public PolyFaceMeshVertex(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
    }
    public sealed class FaceRecord : Vertex
    {
        private readonly short[] m_idx = new short[4];
        public FaceRecord() { }
        public FaceRecord(short v0, short v1, short v2, short v3) { m_idx[0] = v0; m_idx[1] = v1; m_idx[2] = v2; m_idx[3] = v3; }
        public short GetVertexAt(int i) => m_idx[i];
        public void SetVertexAt(int i, short v) => m_idx[i] = v;
    }

    /// <summary>Vertices live as their own objects owned by the polyline; enumeration yields their ids.</summary>
    public abstract class VertexOwner : Curve, IEnumerable<ObjectId>, IEnumerable
    {
        protected readonly List<ObjectId> m_vertexIds = new List<ObjectId>();
        protected readonly List<Vertex> m_pending = new List<Vertex>();
        public ObjectId AppendVertex(Vertex v)
        {
            if (Database == null) { m_pending.Add(v); return ObjectId.Null; }
            var id = Database.AddObject(v, ObjectId); m_vertexIds.Add(id); return id;
        }
        internal void FlushPending() { foreach (var v in m_pending) AppendVertex(v); m_pending.Clear(); }
        protected IEnumerable<T> Vertices<T>() where T : Vertex
        {
            if (Database != null && m_pending.Count > 0) FlushPending();
            return m_vertexIds.Select(i => i.GetObject(OpenMode.ForRead)).OfType<T>().Concat(m_pending.OfType<T>());
        }
        public IEnumerator<ObjectId> GetEnumerator() { if (Database != null) FlushPending(); return m_vertexIds.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Polyline3d : VertexOwner
    {
        public Polyline3d() { }
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            PolyType = type; Closed = closed;
            foreach (Point3d p in vertices) m_pending.Add(new PolylineVertex3d(p));
        }
        public Poly3dType PolyType { get; set; }
        public double Length { get { double l = 0; var p = Tessellate().ToList(); for (int i = 1; i < p.Count; i++) l += p[i - 1].DistanceTo(p[i]); return l; } }
        public override Point3d StartPoint { get => Vertices<PolylineVertex3d>().Select(v => v.Position).FirstOrDefault(); set { } }
        public override Point3d EndPoint { get => Vertices<PolylineVertex3d>().Select(v => v.Position).LastOrDefault(); set { } }
        protected override IEnumerable<Point3d> Tessellate()
        {
            var pts = Vertices<PolylineVertex3d>().Select(v => v.Position).ToList();
            if (Closed && pts.Count > 0) pts.Add(pts[0]);
            return pts;
        }
    }

    public sealed class Polyline2d : VertexOwner
    {
        public double Elevation { get; set; }
        protected override IEnumerable<Point3d> Tessellate() => Vertices<Vertex2d>().Select(v => v.Position);
    }

    /// <summary>Polyface mesh: vertices then face records (1-based vertex indices, negative = invisible edge).</summary>
    public sealed class PolyFaceMesh : VertexOwner
    {
        public int NumVertices => Vertices<PolyFaceMeshVertex>().Count();
        public int NumFaces => Vertices<FaceRecord>().Count();
        protected override IEnumerable<Point3d> Tessellate() => Vertices<PolyFaceMeshVertex>().Select(v => v.Position);
        protected override bool DrawGeometry(GraphicsInterface.Geometry g)
        {
            var pts = new Point3dCollection(Tessellate().ToArray());
            var faces = new IntegerCollection();
            foreach (var f in Vertices<FaceRecord>())
            {
                var idx = Enumerable.Range(0, 4).Select(i => (int)Math.Abs(f.GetVertexAt(i))).Where(i => i != 0).Select(i => i - 1).ToList();
                faces.Add(idx.Count); faces.AddRange(idx);
            }
            return g.Shell(pts, faces, null, null, null, false);
        }
    }

    public sealed class Spline : Curve
    {
        private readonly List<Point3d> m_fit = new List<Point3d>();
        public Spline() { }
        public Spline(Point3dCollection fitPoints, int order, double fitTolerance) { foreach (Point3d p in fitPoints) m_fit.Add(p); Degree = order; }
        public int Degree { get; set; } = 3;
        public int NumFitPoints => m_fit.Count;
        public int NumControlPoints => m_fit.Count;
        public Point3d GetFitPointAt(int i) => m_fit[i];
        public Point3d GetControlPointAt(int i) => m_fit[i];
        public override Point3d StartPoint { get => m_fit.FirstOrDefault(); set { } }
        public override Point3d EndPoint { get => m_fit.LastOrDefault(); set { } }
        protected override IEnumerable<Point3d> Tessellate() => m_fit;
    }

    public sealed class DBPoint : Entity
    {
        public DBPoint() { }
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        protected override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
    }

    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        protected override IEnumerable<Point3d> ExtentPoints() { yield return Position; yield return Position + new Vector3d(Height * TextString.Length * 0.7, Height, 0); }
        protected override bool DrawGeometry(GraphicsInterface.Geometry g) => g.Text(Position, Normal, Vector3d.XAxis, Height, 1, 0, TextString);
    }

    public sealed class MText : Entity
    {
        public string Contents { get; set; } = "";
        public string Text => Contents;
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Width { get; set; }
        protected override IEnumerable<Point3d> ExtentPoints() { yield return Location; }
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        public bool Constant { get; set; }
    }
    public sealed class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Constant { get; set; }
        public bool Invisible { get; set; }
    }

    public sealed class AttributeCollection : IEnumerable<ObjectId>, IEnumerable
    {
        private readonly BlockReference m_owner;
        private readonly List<ObjectId> m_ids = new List<ObjectId>();
        private readonly List<AttributeReference> m_pending = new List<AttributeReference>();
        internal AttributeCollection(BlockReference owner) { m_owner = owner; }
        public int Count => m_ids.Count + m_pending.Count;
        public ObjectId AppendAttribute(AttributeReference attr)
        {
            if (m_owner.Database == null) { m_pending.Add(attr); return ObjectId.Null; }
            var id = m_owner.Database.AddObject(attr, m_owner.ObjectId); m_ids.Add(id); return id;
        }
        public ObjectId this[int index] { get { Flush(); return m_ids[index]; } }
        private void Flush() { if (m_owner.Database == null) return; var p = m_pending.ToList(); m_pending.Clear(); foreach (var a in p) AppendAttribute(a); }
        public IEnumerator<ObjectId> GetEnumerator() { Flush(); return m_ids.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum DynamicBlockReferencePropertyUnitsType { NoUnits = 0, Angular = 1, Distance = 2, Area = 3 }

    public sealed class DynamicBlockReferenceProperty
    {
        public DynamicBlockReferenceProperty(string name, object value) { PropertyName = name; Value = value; }
        public string PropertyName { get; }
        public object Value { get; set; }
        public string Description { get; set; } = "";
        public bool ReadOnly { get; set; }
        public bool Show { get; set; } = true;
        public bool VisibleInCurrentVisibilityState { get; set; } = true;
        public short PropertyTypeCode => Value is double ? (short)1 : Value is int ? (short)2 : Value is short ? (short)3 : (short)4;
        public DynamicBlockReferencePropertyUnitsType UnitsType { get; set; }
        public object[] GetAllowedValues() => new object[0];
    }

    public sealed class DynamicBlockReferencePropertyCollection : List<DynamicBlockReferenceProperty> { }

    public class BlockReference : Entity
    {
        public BlockReference() { AttributeCollection = new AttributeCollection(this); }
        public BlockReference(Point3d position, ObjectId blockTableRecord) : this() { Position = position; BlockTableRecord = blockTableRecord; }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId BlockTableRecord { get; set; }
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        public ObjectId AnonymousBlockTableRecord => ObjectId.Null;
        public bool IsDynamicBlock => DynamicBlockReferencePropertyCollection.Count > 0;
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection { get; } = new DynamicBlockReferencePropertyCollection();
        public AttributeCollection AttributeCollection { get; }
        public string Name => BlockTableRecord.IsNull ? "" : ((BlockTableRecord)BlockTableRecord.GetObject(OpenMode.ForRead)).Name;
        public Matrix3d BlockTransform
        {
            get
            {
                var s = ScaleFactors;
                var scale = new Matrix3d(new double[] { s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1 });
                return Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.PlaneToWorld(Normal) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * scale;
            }
            set { Position = new Point3d(value[0, 3], value[1, 3], value[2, 3]); }
        }
        public override void TransformBy(Matrix3d m) => BlockTransform = m * BlockTransform;
        protected override IEnumerable<Point3d> ExtentPoints()
        {
            if (BlockTableRecord.IsNull) yield break;
            var t = BlockTransform;
            foreach (ObjectId id in (BlockTableRecord)BlockTableRecord.GetObject(OpenMode.ForRead))
                if (id.GetObject(OpenMode.ForRead) is Entity e && e.Bounds is Extents3d x) { yield return x.MinPoint.TransformBy(t); yield return x.MaxPoint.TransformBy(t); }
        }
        /// <summary>Draws the block's entities under the block transform.</summary>
        protected override bool DrawGeometry(GraphicsInterface.Geometry g)
        {
            if (BlockTableRecord.IsNull) return true;
            g.PushModelTransform(BlockTransform);
            try
            {
                foreach (ObjectId id in (BlockTableRecord)BlockTableRecord.GetObject(OpenMode.ForRead))
                    if (id.GetObject(OpenMode.ForRead) is Entity e && e.Visible) g.Draw(e);
            }
            finally { g.PopModelTransform(); }
            return true;
        }
        public override void Explode(DBObjectCollection entitySet)
        {
            if (BlockTableRecord.IsNull) return;
            foreach (ObjectId id in (BlockTableRecord)BlockTableRecord.GetObject(OpenMode.ForRead))
                if (id.GetObject(OpenMode.ForRead) is Entity e) entitySet.Add(e.GetTransformedCopy(BlockTransform));
        }
    }

    public sealed class MInsertBlock : BlockReference
    {
        public int Columns { get; set; } = 1;
        public int Rows { get; set; } = 1;
    }

    /// <summary>A 3D solid, held as a triangle shell (points and faces) in the stand-in.</summary>
    public class Solid3d : Entity
    {
        public Point3dCollection ShellPoints { get; } = new Point3dCollection();
        /// <summary>Faces as (count, index...) runs, as for Geometry.Shell.</summary>
        public IntegerCollection ShellFaces { get; } = new IntegerCollection();
        public void CreateBox(double x, double y, double z)
        {
            ShellPoints.Clear(); ShellFaces.Clear();
            foreach (var px in new[] { -x / 2, x / 2 }) foreach (var py in new[] { -y / 2, y / 2 }) foreach (var pz in new[] { -z / 2, z / 2 }) ShellPoints.Add(new Point3d(px, py, pz));
            int[][] quads = { new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 }, new[] { 0, 4, 5, 1 }, new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 } };
            foreach (var q in quads) { ShellFaces.Add(4); ShellFaces.AddRange(q); }
        }
        public double Volume { get; set; }
        public override void TransformBy(Matrix3d m) { for (int i = 0; i < ShellPoints.Count; i++) ShellPoints[i] = ShellPoints[i].TransformBy(m); }
        protected override IEnumerable<Point3d> ExtentPoints() => ShellPoints;
        protected override bool DrawGeometry(GraphicsInterface.Geometry g) => ShellPoints.Count == 0 || g.Shell(ShellPoints, ShellFaces, null, null, null, true);
    }

    public class Surface : Solid3d { }
    public sealed class SubDMesh : Solid3d { }
    public sealed class Body : Solid3d { }

    /// <summary>A planar region, held as its boundary polygon.</summary>
    public sealed class Region : Entity
    {
        public Point3dCollection Boundary { get; } = new Point3dCollection();
        public double Area { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        /// <summary>One region per closed curve.</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curves)
        {
            var result = new DBObjectCollection();
            foreach (var c in curves.OfType<Curve>().Where(c => c.Closed))
            {
                var r = new Region { Area = c.Area, Normal = c.Normal };
                foreach (var p in c.TessellatedPoints()) r.Boundary.Add(p);
                if (r.Boundary.Count >= 3)
                {
                    var n = (r.Boundary[1] - r.Boundary[0]).CrossProduct(r.Boundary[2] - r.Boundary[0]);
                    for (int i = 3; i < r.Boundary.Count && n.IsZeroLength(); i++) n = (r.Boundary[1] - r.Boundary[0]).CrossProduct(r.Boundary[i] - r.Boundary[0]);
                    if (!n.IsZeroLength()) r.Normal = n.GetNormal();
                }
                result.Add(r);
            }
            return result;
        }
        protected override IEnumerable<Point3d> ExtentPoints() => Boundary;
    }

    public sealed class Face : Entity
    {
        private readonly Point3d[] m_v = new Point3d[4];
        public Face() { }
        public Face(Point3d p0, Point3d p1, Point3d p2, Point3d p3, bool e0, bool e1, bool e2, bool e3) { m_v[0] = p0; m_v[1] = p1; m_v[2] = p2; m_v[3] = p3; }
        public Point3d GetVertexAt(short i) => m_v[i];
        protected override IEnumerable<Point3d> ExtentPoints() => m_v;
        protected override bool DrawGeometry(GraphicsInterface.Geometry g) => g.Polygon(new Point3dCollection(m_v));
    }

    public class Hatch : Entity { public string PatternName { get; set; } = "SOLID"; }
    public class Dimension : Entity { public string DimensionText { get; set; } = ""; }
    public sealed class Leader : Curve { }
    public sealed class Table : BlockReference { }
    public sealed class Ole2Frame : Entity { }
    public sealed class ProxyEntity : Entity { }

    public sealed class Viewport : Entity
    {
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; } = 420;
        public double Height { get; set; } = 297;
        public Point3d ViewTarget { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public Point3d ViewCenter { get; set; }
        public double ViewHeight { get; set; } = 297;
        public double TwistAngle { get; set; }
        public double CustomScale { get; set; } = 1;
        public bool On { get; set; } = true;
        public int Number { get; set; }
        public bool PerspectiveOn { get; set; }
        public bool FrontClipOn { get; set; }
        public bool BackClipOn { get; set; }
        public double FrontClipDistance { get; set; }
        public double BackClipDistance { get; set; }
        public ObjectId VisualStyleId { get; set; }
        public ObjectId NonRectClipEntityId { get; set; }
        public bool NonRectClipOn { get; set; }
        public bool Locked { get; set; }
        protected override IEnumerable<Point3d> ExtentPoints() { yield return CenterPoint - new Vector3d(Width / 2, Height / 2, 0); yield return CenterPoint + new Vector3d(Width / 2, Height / 2, 0); }
    }

    public class RasterImageDef : DBObject
    {
        public string SourceFileName { get; set; } = "";
        public string ActiveFileName => SourceFileName;
        public bool IsLoaded { get; set; }
        public Vector2d Size { get; set; }
        public void Load() { IsLoaded = System.IO.File.Exists(SourceFileName); }
    }

    public class RasterImage : Entity
    {
        public ObjectId ImageDefId { get; set; }
        /// <summary>The image file (the image definition's source file).</summary>
        public string Path => ImageDefId.IsNull ? "" : ((RasterImageDef)ImageDefId.GetObject(OpenMode.ForRead)).SourceFileName;
        public CoordinateSystem3d Orientation { get; set; } = new CoordinateSystem3d(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public Point3d Position => Orientation.Origin;
        public Vector2d ImageSize => ImageDefId.IsNull ? new Vector2d(0, 0) : ((RasterImageDef)ImageDefId.GetObject(OpenMode.ForRead)).Size;
        /// <summary>Maps pixel coordinates (x right, y up, pixel units) to the drawing: the orientation axes span the whole image.</summary>
        public Matrix3d PixelToModelTransform
        {
            get
            {
                var o = Orientation; var size = ImageSize;
                double sx = size.X > 0 ? 1 / size.X : 1, sy = size.Y > 0 ? 1 / size.Y : 1;
                var u = o.Xaxis * sx; var v = o.Yaxis * sy; var n = o.Xaxis.CrossProduct(o.Yaxis).GetNormal();
                return new Matrix3d(new double[] { u.X, v.X, n.X, o.Origin.X, u.Y, v.Y, n.Y, o.Origin.Y, u.Z, v.Z, n.Z, o.Origin.Z, 0, 0, 0, 1 });
            }
        }
        public Point3dCollection GetVertices()
        {
            var o = Orientation;
            return new Point3dCollection(new[] { o.Origin, o.Origin + o.Xaxis, o.Origin + o.Xaxis + o.Yaxis, o.Origin + o.Yaxis, o.Origin });
        }
        protected override IEnumerable<Point3d> ExtentPoints() => GetVertices();
    }

    public sealed class PointCloudEx : Entity
    {
        public ObjectId PointCloudDefExId { get; set; }
        public Point3d Location { get; set; }
        /// <summary>The point-cloud file the entity shows.</summary>
        public string ActiveFileName { get; set; } = "";
        public double Scale { get; set; } = 1;
        public double Rotation { get; set; }
        /// <summary>Extents of the cloud in its own (unscaled, unrotated) coordinates.</summary>
        public Extents3d NativeExtents { get; set; }
    }

    /// <summary>Definition of an attached point cloud: its file and extents.</summary>
    public sealed class PointCloudDefEx : DBObject
    {
        public string SourceFileName { get; set; } = "";
        public string ActiveFileName => SourceFileName;
        public Extents3d extents { get; set; }
        public long totalPointsCount { get; set; }
    }

    /// <summary>A render material stored in the ACAD_MATERIAL dictionary.</summary>
    public class Material : DBObject
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public MaterialDiffuseComponent Diffuse { get; set; } = new MaterialDiffuseComponent(new MaterialColor(), new MaterialMap());
        public MaterialOpacityComponent Opacity { get; set; } = new MaterialOpacityComponent(1, new MaterialMap());
        public MaterialMap Bump { get; set; } = new MaterialMap();
        public MaterialSpecularComponent Specular { get; set; } = new MaterialSpecularComponent(new MaterialColor(), new MaterialMap(), 0.5);
        public double Reflectivity { get; set; }
        public MaterialRefractionComponent Refraction { get; set; } = new MaterialRefractionComponent(1, new MaterialMap());
        public double Luminance { get; set; }
        public Mode Mode { get; set; }
    }
    public enum Mode { Realistic = 0, Advanced = 1, AdvancedMetal = 2 }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Geographic location of a drawing (the GEODATA object).</summary>
    public sealed class GeoLocationData : DBObject
    {
        public Point3d DesignPoint { get; set; }
        public Point3d ReferencePoint { get; set; }
        public Vector3d NorthDirectionVector { get; set; } = Vector3d.YAxis;
        public double NorthDirection { get; set; }
        public string CoordinateSystem { get; set; } = "";
        public double HorizontalUnitScale { get; set; } = 1;
        public ObjectId BlockTableRecordId { get; set; }
        /// <summary>Stores the object in the drawing's named objects dictionary; returns its id.</summary>
        public ObjectId PostToDb()
        {
            var db = HostApplicationServices.WorkingDatabase;
            var nod = (DBDictionary)db.NamedObjectsDictionaryId.GetObject(OpenMode.ForWrite);
            var id = nod.SetAt("ACAD_GEOGRAPHICDATA", this);
            db.GeoDataObject = id;
            return id;
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Factors between drawing units.</summary>
    public static class UnitsConverter
    {
        /// <summary>Metres per unit (0 for Undefined, which converts as 1:1).</summary>
        private static double Meters(UnitsValue u)
        {
            switch (u)
            {
                case UnitsValue.Inches: return 0.0254;
                case UnitsValue.Feet: return 0.3048;
                case UnitsValue.Miles: return 1609.344;
                case UnitsValue.Millimeters: return 0.001;
                case UnitsValue.Centimeters: return 0.01;
                case UnitsValue.Meters: return 1;
                case UnitsValue.Kilometers: return 1000;
                case UnitsValue.MicroInches: return 0.0254e-6;
                case UnitsValue.Mils: return 0.0254e-3;
                case UnitsValue.Yards: return 0.9144;
                case UnitsValue.Angstroms: return 1e-10;
                case UnitsValue.Nanometers: return 1e-9;
                case UnitsValue.Microns: return 1e-6;
                case UnitsValue.Decimeters: return 0.1;
                case UnitsValue.Dekameters: return 10;
                case UnitsValue.Hectometers: return 100;
                case UnitsValue.Gigameters: return 1e9;
                case UnitsValue.Astronomical: return 1.495978707e11;
                case UnitsValue.LightYears: return 9.4607304725808e15;
                case UnitsValue.Parsecs: return 3.0856775814913673e16;
                case UnitsValue.USSurveyFeet: return 1200.0 / 3937;
                case UnitsValue.USSurveyInch: return 100.0 / 3937;
                case UnitsValue.USSurveyYard: return 3600.0 / 3937;
                case UnitsValue.USSurveyMile: return 6336000.0 / 3937;
                default: return 0;
            }
        }
        /// <summary>How many target units one source unit is; 1 when either is Undefined.</summary>
        public static double GetConversionFactor(UnitsValue from, UnitsValue to)
        {
            double a = Meters(from), b = Meters(to);
            return a == 0 || b == 0 ? 1 : a / b;
        }
    }
}
