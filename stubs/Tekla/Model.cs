// Stand-in for Tekla.Structures.Model (Tekla Open API): an in-memory model of parts, beams, plates,
// assemblies, bolt arrays, reinforcement, grids and reference models. Insert() puts an object in the
// model and gives it an identifier; selectors and enumerators walk what was inserted.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public class ModelInfo
    {
        public string ModelName = "";
        public string ModelPath = "";
        public double NorthDirection;
    }

    public class ProjectInfo
    {
        public string GUID = Guid.Empty.ToString();
        public string Name = "";
        public static BasePoint GetProjectBasePoint() => Model.Store.BasePoints.FirstOrDefault(b => b.IsProjectBasePoint);
        public static List<BasePoint> GetBasePoints() => Model.Store.BasePoints.ToList();
    }

    public class BasePoint
    {
        public string Name = "";
        public bool IsProjectBasePoint;
        public double EastWest, NorthSouth, Elevation;
        public double LocationInModelX, LocationInModelY, LocationInModelZ;
        /// <summary>Angle to north, radians.</summary>
        public double AngleToNorth;
        /// <summary>Converts a point given relative to this base point into model coordinates.</summary>
        public Point ConvertFromBasePoint(Point p)
        {
            double c = Math.Cos(AngleToNorth), s = Math.Sin(AngleToNorth);
            return new Point(LocationInModelX + p.X * c - p.Y * s, LocationInModelY + p.X * s + p.Y * c, LocationInModelZ + p.Z);
        }
    }

    /// <summary>The in-memory store behind every Model instance.</summary>
    public class ModelStore
    {
        public bool Connected = true;
        public ModelInfo Info = new ModelInfo();
        public ProjectInfo Project = new ProjectInfo();
        public readonly List<ModelObject> Objects = new List<ModelObject>();
        public readonly List<BasePoint> BasePoints = new List<BasePoint>();
        public readonly List<ModelObject> Selected = new List<ModelObject>();
        internal int NextId = 1;
    }

    public class Model
    {
        /// <summary>The open model; the host replaces it to open another.</summary>
        public static ModelStore Store = new ModelStore();
        public bool GetConnectionStatus() => Store.Connected;
        public ModelInfo GetInfo() => Store.Info;
        public ProjectInfo GetProjectInfo() => Store.Project;
        public bool CommitChanges() => true;
        public UI.ModelObjectSelector GetModelObjectSelector() => new UI.ModelObjectSelector();
        public ModelObject SelectModelObject(Identifier id)
        {
            if (id == null) return null;
            return Store.Objects.FirstOrDefault(o => (id.ID != 0 && o.Identifier.ID == id.ID) || (id.GUID != Guid.Empty && o.Identifier.GUID == id.GUID));
        }
    }

    public class ModelObjectEnumerator : IEnumerator
    {
        readonly List<ModelObject> items;
        int pos = -1;
        public ModelObjectEnumerator(IEnumerable<ModelObject> objects) { items = objects.ToList(); }
        /// <summary>When set, the enumerator returns objects with their properties read (always so here).</summary>
        public bool SelectInstances { get; set; } = true;
        public int GetSize() => items.Count;
        public bool MoveNext() => ++pos < items.Count;
        public void Reset() => pos = -1;
        public ModelObject Current => pos >= 0 && pos < items.Count ? items[pos] : null;
        object IEnumerator.Current => Current;
        public IEnumerator GetEnumerator() => this;
    }

    public abstract class Object
    {
        public Identifier Identifier { get; set; } = new Identifier();
    }

    public class Phase
    {
        public int PhaseNumber;
        public string PhaseName = "", PhaseComment = "";
        public Phase() { }
        public Phase(int number, string name, string comment) { PhaseNumber = number; PhaseName = name; PhaseComment = comment; }
    }

    public abstract class ModelObject : Object
    {
        public enum ModelObjectEnum { UNKNOWN, BEAM, POLYBEAM, CONTOURPLATE, BOLT_ARRAY, REINFORCEMENT, ASSEMBLY, GRID, GRIDPLANE, REFERENCE_MODEL, COMPONENT, BENT_PLATE }
        internal abstract ModelObjectEnum ObjectType { get; }
        public Phase Phase;
        /// <summary>User-defined attributes: name to string, double or int.</summary>
        public readonly Hashtable UserProperties = new Hashtable();
        /// <summary>Report properties the object can answer: name to string, double or int.</summary>
        public readonly Hashtable ReportProperties = new Hashtable();
        public virtual bool Insert()
        {
            if (!Model.Store.Objects.Contains(this))
            {
                Identifier.ID = Model.Store.NextId++;
                if (Identifier.GUID == Guid.Empty) Identifier.GUID = Guid.NewGuid();
                Model.Store.Objects.Add(this);
            }
            return true;
        }
        public virtual bool Delete() => Model.Store.Objects.Remove(this);
        public bool GetPhase(out Phase phase) { phase = Phase; return phase != null; }
        public bool GetAllUserProperties(ref Hashtable values)
        {
            foreach (DictionaryEntry e in UserProperties) values[e.Key] = e.Value;
            return UserProperties.Count > 0;
        }
        /// <summary>Fills values with the named report properties the object has; true when any was found.</summary>
        public bool GetAllReportProperties(ArrayList stringNames, ArrayList doubleNames, ArrayList intNames, ref Hashtable values)
        {
            bool any = false;
            foreach (var list in new[] { stringNames, doubleNames, intNames })
                foreach (string n in list)
                    if (ReportProperties.ContainsKey(n)) { values[n] = ReportProperties[n]; any = true; }
            return any;
        }
    }

    public class NumberingSeries
    {
        public string Prefix = "";
        public int StartNumber = 1;
        public NumberingSeries() { }
        public NumberingSeries(string prefix, int start) { Prefix = prefix; StartNumber = start; }
    }

    public class Material
    {
        public string MaterialString = "";
    }

    public class Profile
    {
        public string ProfileString = "";
    }

    public class Position
    {
        public enum PlaneEnum { MIDDLE, LEFT, RIGHT }
        public enum RotationEnum { FRONT, TOP, BACK, BELOW }
        public enum DepthEnum { MIDDLE, FRONT, BEHIND }
        public PlaneEnum Plane;
        public RotationEnum Rotation;
        public DepthEnum Depth;
        public double PlaneOffset, RotationOffset, DepthOffset;
    }

    public abstract class Part : ModelObject
    {
        public enum CastUnitTypeEnum { PRECAST, CAST_IN_PLACE }
        public string Name = "";
        public string Class = "";
        public string Finish = "";
        public Material Material = new Material();
        public Profile Profile = new Profile();
        public Position Position = new Position();
        public CastUnitTypeEnum CastUnitType;
        public NumberingSeries AssemblyNumber = new NumberingSeries();
        public NumberingSeries PartNumber = new NumberingSeries();
        /// <summary>The solid of the part, set by the host (faces of loops of vertices).</summary>
        public Solid Solid;
        internal Assembly assembly;
        public readonly List<BoltGroup> Bolts = new List<BoltGroup>();
        public Assembly GetAssembly() => assembly;
        public Solid GetSolid() => Solid;
        public Solid GetSolid(Solid.SolidCreationTypeEnum type) => Solid;
        public ModelObjectEnumerator GetBolts() => new ModelObjectEnumerator(Bolts);
    }

    public class SurfaceTreatment : ModelObject
    {
        internal override ModelObjectEnum ObjectType => ModelObjectEnum.UNKNOWN;
        public double Thickness;
    }

    public class Beam : Part
    {
        public enum BeamTypeEnum { BEAM, PANEL, SLAB, COLUMN, STRIP_FOOTING, PAD_FOOTING }
        internal override ModelObjectEnum ObjectType => ModelObjectEnum.BEAM;
        public Point StartPoint = new Point(), EndPoint = new Point();
        public BeamTypeEnum Type;
        public readonly List<SurfaceTreatment> SurfaceTreatments = new List<SurfaceTreatment>();
        public Beam() { }
        public Beam(Point start, Point end) { StartPoint = start; EndPoint = end; }
        public ModelObjectEnumerator GetSurfaceTreatments() => new ModelObjectEnumerator(SurfaceTreatments);
    }

    public class BentPlate : Part
    {
        internal override ModelObjectEnum ObjectType => ModelObjectEnum.BENT_PLATE;
        public double Thickness;
    }

    public class Assembly : ModelObject
    {
        public enum AssemblyTypeEnum { STEEL_ASSEMBLY, PRECAST_ASSEMBLY, TIMBER_ASSEMBLY, IN_SITU_ASSEMBLY, UNKNOWN_ASSEMBLY }
        internal override ModelObjectEnum ObjectType => ModelObjectEnum.ASSEMBLY;
        public string Name = "";
        public NumberingSeries AssemblyNumber = new NumberingSeries();
        public AssemblyTypeEnum AssemblyType;
        ModelObject main;
        readonly ArrayList secondaries = new ArrayList();
        public ModelObject GetMainPart() => main;
        public bool SetMainPart(Part part) { main = part; part.assembly = this; return true; }
        public bool Add(Part part) { secondaries.Add(part); part.assembly = this; return true; }
        public ArrayList GetSecondaries() => secondaries;
        public AssemblyTypeEnum GetAssemblyType() => AssemblyType;
    }

    public abstract class BoltGroup : ModelObject
    {
        public enum BoltTypeEnum { BOLT_TYPE_SITE, BOLT_TYPE_WORKSHOP }
        public Solid Solid;
        public Solid GetSolid() => Solid;
        public double BoltSize = 20, CutLength = 100, Tolerance = 2, Length, ExtraLength;
        public string BoltStandard = "7990";
        public BoltTypeEnum BoltType;
        public readonly List<ModelObject> Children = new List<ModelObject>();
        public ModelObjectEnumerator GetChildren() => new ModelObjectEnumerator(Children);
    }

    public class BoltArray : BoltGroup
    {
        internal override ModelObjectEnum ObjectType => ModelObjectEnum.BOLT_ARRAY;
        readonly List<double> distX = new List<double>(), distY = new List<double>();
        public bool AddBoltDistX(double d) { distX.Add(d); return true; }
        public bool AddBoltDistY(double d) { distY.Add(d); return true; }
        public int GetBoltDistXCount() => distX.Count;
        public int GetBoltDistYCount() => distY.Count;
        public double GetBoltDistX(int i) => distX[i];
        public double GetBoltDistY(int i) => distY[i];
    }

    public class Polygon
    {
        public ArrayList Points = new ArrayList();
    }

    public class RebarGeometry
    {
        public double Diameter;
        public PolyLine Shape = new PolyLine();
    }

    public class PolyLine
    {
        public ArrayList Points = new ArrayList();
    }

    public abstract class Reinforcement : ModelObject
    {
        internal override ModelObjectEnum ObjectType => ModelObjectEnum.REINFORCEMENT;
        public string Name = "";
        public int Class;
        public string Grade = "";
        public NumberingSeries NumberingSeries = new NumberingSeries();
        public readonly ArrayList RebarGeometries = new ArrayList();
        public Solid Solid;
        public ArrayList GetRebarGeometries(bool withHooks) => RebarGeometries;
        public Solid GetSolid() => Solid;
    }

    public class SingleRebar : Reinforcement { }

    public class Plane
    {
        public Point Origin = new Point();
        public Vector AxisX = new Vector(1, 0, 0);
        public Vector AxisY = new Vector(0, 1, 0);
    }

    public class Grid : ModelObject
    {
        internal override ModelObjectEnum ObjectType => ModelObjectEnum.GRID;
        /// <summary>Coordinates as Tekla writes them: "0 2*6000 4000".</summary>
        public string CoordinateX = "", CoordinateY = "", CoordinateZ = "";
        public string LabelX = "", LabelY = "", LabelZ = "";
    }

    public class GridPlane : ModelObject
    {
        internal override ModelObjectEnum ObjectType => ModelObjectEnum.GRIDPLANE;
        public Plane Plane = new Plane();
        public string Label = "";
        public Grid Father;
    }

    public class ReferenceModel : ModelObject
    {
        public enum VisibilityEnum { HIDDEN, VISIBLE, FALSE = HIDDEN, TRUE = VISIBLE }
        internal override ModelObjectEnum ObjectType => ModelObjectEnum.REFERENCE_MODEL;
        public string Filename = "";
        public double Scale = 1;
        public Point Position = new Point();
        public double Rotation;
        public VisibilityEnum Visibility = VisibilityEnum.VISIBLE;
    }

    public class ComponentInput
    {
        public readonly ArrayList Input = new ArrayList();
        public bool AddOneInputPosition(Point p) { Input.Add(p); return true; }
        public bool AddToInputObjects(ModelObject o) { Input.Add(o); return true; }
        public bool AddInputObjects(ArrayList objects) { Input.AddRange(objects); return true; }
    }

    public class Component : ModelObject
    {
        internal override ModelObjectEnum ObjectType => ModelObjectEnum.COMPONENT;
        public string Name = "";
        public int Number;
        public ComponentInput Input;
        readonly Dictionary<string, object> attributes = new Dictionary<string, object>();
        public Component() { }
        public Component(ComponentInput input) { Input = input; }
        public bool LoadAttributesFromFile(string file) => true;
        public void SetAttribute(string name, string value) => attributes[name] = value;
        public void SetAttribute(string name, int value) => attributes[name] = value;
        public void SetAttribute(string name, double value) => attributes[name] = value;
    }
}
