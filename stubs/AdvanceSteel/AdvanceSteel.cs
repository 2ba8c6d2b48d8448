// Stand-in for the Advance Steel .NET API (Autodesk.AdvanceSteel.*): the database manager keeps the model's
// objects by id and the link from AutoCAD entities to them; objects hold their property values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AdvanceSteel.Geometry
{
    public sealed class Point3d
    {
        public Point3d() { }
        public Point3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public double x, y, z;
    }
    public sealed class Matrix3d
    {
        public static Matrix3d Identity => new Matrix3d();
    }
    public class Polyline3d
    {
        private readonly Point3d[] m_vertices;
        public Polyline3d(Point3d[] vertices) { m_vertices = vertices; }
        public void GetApproxVertices(ref Point3d[] vertices) { vertices = (Point3d[])m_vertices.Clone(); }
    }
    /// <summary>A curve as a list of points.</summary>
    public class Curve3d
    {
        private readonly Point3d[] m_points;
        public Curve3d(params Point3d[] points) { m_points = points; }
        public Polyline3d GetPolyline3d() => new Polyline3d(m_points);
    }
}

namespace Autodesk.AdvanceSteel.CADLink.Database
{
    /// <summary>Id of a drawing object (wraps the AutoCAD object id pointer) or of a steel object.</summary>
    public sealed class ObjectId : IEquatable<ObjectId>
    {
        public ObjectId(IntPtr oldId) { Value = oldId.ToInt64(); }
        internal ObjectId(long value) { Value = value; }
        public long Value { get; }
        public bool Equals(ObjectId other) => other != null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ObjectId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }
}

namespace Autodesk.AdvanceSteel.CADAccess
{
    using Autodesk.AdvanceSteel.CADLink.Database;

    /// <summary>Base of every Advance Steel object.</summary>
    public abstract class FilerObject
    {
        public enum eObjectType { kUnknown = 0, kBeam = 1, kPlate = 2, kScrewBoltPattern = 3, kAnchorPattern = 4, kSpecialPart = 5, kStructGrid1D = 6, kStructLevel = 7 }
        public ObjectId Id { get; internal set; }
        public long ASId => Id?.Value ?? 0;
        public abstract eObjectType Type();
        public bool IsKindOf(eObjectType type) => Type() == type;
    }

    public sealed class ClassTypeFilter
    {
        internal readonly HashSet<FilerObject.eObjectType> Accepted = new HashSet<FilerObject.eObjectType>();
        public void AppendAcceptedBaseClass(FilerObject.eObjectType type) => Accepted.Add(type);
    }

    /// <summary>The model's steel objects, and which AutoCAD entity shows which object.</summary>
    public static class DatabaseManager
    {
        private static readonly Dictionary<long, FilerObject> s_objects = new Dictionary<long, FilerObject>();
        private static readonly Dictionary<long, long> s_entityToObject = new Dictionary<long, long>();
        private static long s_next = 1;

        /// <summary>Adds an object to the model, shown by the entity with the given AutoCAD id pointer (or none).</summary>
        public static ObjectId Add(FilerObject obj, IntPtr entityOldId)
        {
            obj.Id = new ObjectId(s_next++);
            s_objects[obj.Id.Value] = obj;
            if (entityOldId != IntPtr.Zero) s_entityToObject[entityOldId.ToInt64()] = obj.Id.Value;
            return obj.Id;
        }
        public static void Clear() { s_objects.Clear(); s_entityToObject.Clear(); }

        public static FilerObject Open(ObjectId id) => id != null && s_objects.TryGetValue(id.Value, out var o) ? o : null;
        /// <summary>Ids of the model objects the filter accepts; an empty array when there are none.</summary>
        public static void GetModelObjectIds(ref ObjectId[] ids, ClassTypeFilter filter)
            => ids = s_objects.Values.Where(o => filter == null || filter.Accepted.Count == 0 || filter.Accepted.Contains(o.Type())).Select(o => o.Id).ToArray();
        /// <summary>The steel object an AutoCAD entity shows, or null.</summary>
        public static ObjectId GetFilerObjectId(ObjectId entityId, bool includeErased)
            => entityId != null && s_entityToObject.TryGetValue(entityId.Value, out var v) ? new ObjectId(v) : null;
    }
}

namespace Autodesk.AdvanceSteel.BuildingStructure
{
    /// <summary>A storey level: its main plane at a height (mm).</summary>
    public class LevelObject : CADAccess.FilerObject
    {
        public double Height { get; set; }
        public double BaseHeight { get; set; }
        public override eObjectType Type() => eObjectType.kStructLevel;
        public void CalculateMainPlaneHeight(out double height) { height = Height; }
        public void CalculateMainPlaneAbsoluteHeight(ref double height) { height = BaseHeight + Height; }
    }
}

namespace Autodesk.AdvanceSteel.Modeler
{
    /// <summary>The solid of a steel element, as triangles (three points each).</summary>
    public sealed class ModelerBody
    {
        public List<Geometry.Point3d[]> Triangles { get; } = new List<Geometry.Point3d[]>();
    }
}

namespace Autodesk.AdvanceSteel.ConstructionTypes
{
    using Autodesk.AdvanceSteel.BuildingStructure;

    /// <summary>A steel element with numbering, material and role data.</summary>
    public abstract class AtomicElement : CADAccess.FilerObject
    {
        public string Name { get; set; } = "";
        public int Weight { get; set; }
        public string GetName(ref int weight) { weight = Weight; return Name; }
        public List<string> UserAttributes { get; } = new List<string>();
        public int AssemblyUsedForNumbering => UserAttributes.Count;
        public string GetUserAttribute(int index) => index < UserAttributes.Count ? UserAttributes[index] : "";
        public LevelObject Level { get; set; }
        public LevelObject GetLevel() => Level;
        public Modeler.ModelerBody Body { get; set; }
        public Modeler.ModelerBody GetModeler() => Body;
        public string Material { get; set; } = "";
        public string MaterialDescription { get; set; } = "";
        public string Coating { get; set; } = "";
        public string CoatingDescription { get; set; } = "";
        public string Assembly { get; set; } = "";
        public string MainPartNumber { get; set; } = "";
        public string MainPartPrefix { get; set; } = "";
        public string PreliminaryPartNumber { get; set; } = "";
        public string PreliminaryPartPrefix { get; set; } = "";
        public string SinglePartNumber { get; set; } = "";
        public string SinglePartPrefix { get; set; } = "";
        public string ItemNumber { get; set; } = "";
        public string Role { get; set; } = "";
        public string RoleDescription { get; set; } = "";
        public string PureRole { get; set; } = "";
        public int ReprMode { get; set; }
        public string Note { get; set; } = "";
        public double SpecificGravity { get; set; }
        public string Denotation { get; set; } = "";
        public double Volume { get; set; }
    }

    /// <summary>A main or attached part with logistics data.</summary>
    public abstract class MainAlias : AtomicElement
    {
        public string ApprovalComment { get; set; } = "";
        public string DeliveryDate { get; set; } = "";
        public string HeatNumber { get; set; } = "";
        public string LoadNumber { get; set; } = "";
        public string RequisitionNumber { get; set; } = "";
        public string ShippedDate { get; set; } = "";
        public string Supplier { get; set; } = "";
        public string Carrier { get; set; } = "";
        public bool IsMainPart { get; set; } = true;
        public bool IsAttachedPart { get; set; }
        public string PONumber { get; set; } = "";
        public string JointTransferID { get; set; } = "";
    }
}

namespace Autodesk.AdvanceSteel.Modelling
{
    using Autodesk.AdvanceSteel.ConstructionTypes;
    using Autodesk.AdvanceSteel.Geometry;

    public class Beam : MainAlias
    {
        public string ProfName { get; set; } = "";
        public string ProfSectionName { get; set; } = "";
        public string ProfSectionType { get; set; } = "";
        public double SysLength { get; set; }
        public double Angle { get; set; }
        public override eObjectType Type() => eObjectType.kBeam;
    }

    public class Plate : MainAlias
    {
        public double Length { get; set; }
        public double Width { get; set; }
        public double Thickness { get; set; }
        public double Radius { get; set; }
        public double LengthIncrement { get; set; }
        public double Portioning { get; set; }
        public double GetArea() => Length * Width;
        public double GetCircumference() => 2 * (Length + Width);
        /// <summary>Weight in kg from the plate's volume (mm) and the specific gravity (kg/m3, steel when unset).</summary>
        public double GetWeight() => Length * Width * Thickness * 1e-9 * (SpecificGravity > 0 ? SpecificGravity : 7850);
        public override eObjectType Type() => eObjectType.kPlate;
    }

    public enum eScrewBoltType { kNormal = 0, kHighStrength = 1 }

    public class ScrewBoltPattern : AtomicElement
    {
        public string BoltAssembly { get; set; } = "";
        public double BoltHeadHeight { get; set; }
        public double BoltHeadDiameter { get; set; }
        public int BoltHeadNumEdges { get; set; } = 6;
        public string Grade { get; set; } = "";
        public double BottomToolHeight { get; set; }
        public double BottomToolDiameter { get; set; }
        public int NumberOfScrews { get; set; }
        public double BindingLength { get; set; }
        public double NutDiameter { get; set; }
        public double NutHeight { get; set; }
        public eScrewBoltType ScrewBoltType { get; set; }
        public double ScrewDiameter { get; set; }
        public double ScrewLength { get; set; }
        public string Annotation { get; set; } = "";
        public string Standard { get; set; } = "";
        public override eObjectType Type() => eObjectType.kScrewBoltPattern;
    }

    public class FinitRectScrewBoltPattern : ScrewBoltPattern
    {
        public double Height { get; set; }
        public double Length { get; set; }
    }

    public enum eAnchorType { kNormal = 0 }

    public class AnchorPattern : ScrewBoltPattern
    {
        public string AnchorPartName { get; set; } = "";
        public eAnchorType AnchorType { get; set; }
        public double AnchorUnfoldedLength { get; set; }
        public double Height { get; set; }
        public double Length { get; set; }
        public override eObjectType Type() => eObjectType.kAnchorPattern;
    }

    public class SpecialPart : MainAlias
    {
        public string BlockName { get; set; } = "";
        public double Depth { get; set; }
        public double Scale { get; set; } = 1;
        public new double Weight { get; set; }
        public override eObjectType Type() => eObjectType.kSpecialPart;
    }

    /// <summary>One axis of a grid: its curve and labels.</summary>
    public class GridElement
    {
        public enum eLocation { kStart = 0, kEnd = 1 }
        public Curve3d Curve { get; set; }
        public string StartText { get; set; } = "";
        public string EndText { get; set; } = "";
        public void GetCurve(ref Curve3d curve, Matrix3d cs) { curve = Curve; }
        public string GetTextAt(eLocation location) => location == eLocation.kStart ? StartText : EndText;
    }

    public class Grid1D : CADAccess.FilerObject
    {
        public List<GridElement> Elements { get; } = new List<GridElement>();
        public Matrix3d CS { get; set; } = Matrix3d.Identity;
        public void GetAllElements(ref GridElement[] elements) { elements = Elements.ToArray(); }
        public override eObjectType Type() => eObjectType.kStructGrid1D;
    }
}
