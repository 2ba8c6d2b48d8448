// Stand-in for Tekla.Structures.Model.UI and Tekla.Structures.Model.Operations (Tekla Open API): the
// selection, model views and their cameras and clip planes, object colours, and the operations the
// plug-in runs; all held in memory.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model.UI
{
    public class Color
    {
        public double Red, Green, Blue, Transparency;
        public Color() { }
        public Color(double r, double g, double b, double transparency = 0) { Red = r; Green = g; Blue = b; Transparency = transparency; }
    }

    public static class ModelObjectVisualization
    {
        /// <summary>Object colours by identifier; the host sets them.</summary>
        public static readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        public static Color DefaultColor = new Color(0.7, 0.7, 0.7, 0);
        public static bool GetRepresentation(ModelObject mo, ref Color color)
        {
            if (mo == null) return false;
            var c = Colors.TryGetValue(mo.Identifier.ID, out var cc) ? cc : DefaultColor;
            color.Red = c.Red; color.Green = c.Green; color.Blue = c.Blue; color.Transparency = c.Transparency;
            return true;
        }
    }

    public class ModelObjectSelector
    {
        public ModelObjectEnumerator GetSelectedObjects() => new ModelObjectEnumerator(Model.Store.Selected);
        public ModelObjectEnumerator GetAllObjects() => new ModelObjectEnumerator(Model.Store.Objects);
        public ModelObjectEnumerator GetAllObjectsWithType(ModelObject.ModelObjectEnum type)
            => new ModelObjectEnumerator(Model.Store.Objects.Where(o => o.ObjectType == type));
        public ModelObjectEnumerator GetAllObjectsWithType(System.Type[] types)
            => new ModelObjectEnumerator(Model.Store.Objects.Where(o => types.Any(t => t.IsInstanceOfType(o))));
        public bool Select(ArrayList objects)
        {
            Model.Store.Selected.Clear();
            Model.Store.Selected.AddRange(objects.OfType<ModelObject>());
            return true;
        }
        /// <summary>Objects whose points lie in the box (parts without points are taken).</summary>
        public ModelObjectEnumerator GetObjectsByBoundingBox(Point min, Point max, View view)
            => new ModelObjectEnumerator(Model.Store.Objects.Where(o => !(o is Beam b) || Inside(b.StartPoint, min, max) || Inside(b.EndPoint, min, max)));
        static bool Inside(Point p, Point min, Point max)
            => p.X >= min.X && p.X <= max.X && p.Y >= min.Y && p.Y <= max.Y && p.Z >= min.Z && p.Z <= max.Z;
    }

    public class View
    {
        public enum ViewProjectionType { ORTHOGONAL_PROJECTION, PERSPECTIVE_PROJECTION }
        public string Name = "";
        public Identifier Identifier = new Identifier();
        public AABB WorkArea = new AABB(new Point(-1e9, -1e9, -1e9), new Point(1e9, 1e9, 1e9));
        public CoordinateSystem ViewCoordinateSystem = new CoordinateSystem();
        public CoordinateSystem DisplayCoordinateSystem = new CoordinateSystem();
        public ViewProjectionType ViewProjection = ViewProjectionType.PERSPECTIVE_PROJECTION;
        public bool IsVisible = true;
        internal readonly List<ClipPlane> ClipPlanes = new List<ClipPlane>();
        public ClipPlaneCollection GetClipPlanes() => new ClipPlaneCollection(ClipPlanes.ToList());
        public bool Select() => true;
        public bool Modify() => true;
    }

    public class ModelViewEnumerator : IEnumerator
    {
        readonly List<View> views; int pos = -1;
        internal ModelViewEnumerator(List<View> views) { this.views = views; }
        public bool MoveNext() => ++pos < views.Count;
        public void Reset() => pos = -1;
        public View Current => views[pos];
        object IEnumerator.Current => Current;
        public int Count => views.Count;
    }

    public static class ViewHandler
    {
        /// <summary>The model views; the host opens them.</summary>
        public static readonly List<View> Views = new List<View>();
        public static ModelViewEnumerator GetAllViews() => new ModelViewEnumerator(Views);
        public static ModelViewEnumerator GetVisibleViews() => new ModelViewEnumerator(Views.Where(v => v.IsVisible).ToList());
        public static bool ShowView(View v) { v.IsVisible = true; if (!Views.Contains(v)) Views.Add(v); return true; }
        public static bool RedrawView(View v) => true;
    }

    public class ViewCamera
    {
        public View View;
        public Vector DirectionVector = new Vector(0, 0, -1);
        public Vector UpVector = new Vector(0, 1, 0);
        public Point Location = new Point();
        public double ZoomFactor = 100;
        internal static readonly Dictionary<View, ViewCamera> cameras = new Dictionary<View, ViewCamera>();
        /// <summary>Reads the view's camera.</summary>
        public bool Select()
        {
            if (View == null) return false;
            if (cameras.TryGetValue(View, out var c)) { DirectionVector = c.DirectionVector; UpVector = c.UpVector; Location = c.Location; ZoomFactor = c.ZoomFactor; }
            return true;
        }
        /// <summary>Writes this camera to the view.</summary>
        public bool Modify()
        {
            if (View == null) return false;
            cameras[View] = new ViewCamera { View = View, DirectionVector = DirectionVector, UpVector = UpVector, Location = Location, ZoomFactor = ZoomFactor };
            return true;
        }
    }

    public class ClipPlane
    {
        public View View;
        public Point Location = new Point();
        public Vector UpVector = new Vector(0, 0, 1);
        public bool Insert() { if (View == null) return false; View.ClipPlanes.Add(this); return true; }
        public bool Delete() => View != null && View.ClipPlanes.Remove(this);
    }

    public class ClipPlaneCollection : IEnumerable
    {
        readonly List<ClipPlane> planes;
        internal ClipPlaneCollection(List<ClipPlane> planes) { this.planes = planes; }
        public int Count => planes.Count;
        public IEnumerator GetEnumerator() => planes.GetEnumerator();
    }
}

namespace Tekla.Structures.Model.Operations
{
    public static class Operation
    {
        public enum UnselectedModeEnum { TEMPORARILY_HIDDEN, TEMPORARILY_INVISIBLE, TEMPORARILY_TRANSPARENT }
        public enum IFCExportViewTypeEnum { COORDINATION_VIEW_2_0, SURFACE_GEOMETRY_VIEW, STEEL_FABRICATION_VIEW, DESIGN_TRANSFER_VIEW, REFERENCE_VIEW }
        public enum ExportBasePoint { MODEL_ORIGIN, WORK_PLANE, GLOBAL }
        public class IFCExportFlags
        {
            public bool IsLocationFromOrganizer, IsLocationFromBuildingHierarchy, IsFlatBeamsAsPlates, IsPoursEnabled, IsLayersNameAsPart, IsPLprofileToPlate, IsExcludeSingleAssembly, IsExcludeUnusedAssemblies, IsExportEmptyAssemblies;
        }
        /// <summary>The mode of the last ShowOnlySelected (null when all shown).</summary>
        public static UnselectedModeEnum? ShownOnlySelected;
        public static bool ShowOnlySelected(UnselectedModeEnum mode) { ShownOnlySelected = mode; return true; }
        /// <summary>Writes the IFC4 file for all objects (a STEP header and the object list).</summary>
        public static bool CreateIFC4ExportFromAll(string file, IFCExportViewTypeEnum view, List<string> propertySets, ExportBasePoint basePoint, string layerName, string layerInfo, IFCExportFlags flags, string basePointGuid)
            => WriteIfc(file, Model.Store.Objects);
        public static bool CreateIFC4ExportFromSelected(string file, IFCExportViewTypeEnum view, List<string> propertySets, ExportBasePoint basePoint, string layerName, string layerInfo, IFCExportFlags flags, string basePointGuid)
            => WriteIfc(file, Model.Store.Selected);
        static bool WriteIfc(string file, List<ModelObject> objects)
        {
            if (!file.EndsWith(".ifc")) file += ".ifc";
            var lines = new List<string> { "ISO-10303-21;", "HEADER;", "FILE_SCHEMA(('IFC4'));", "ENDSEC;", "DATA;" };
            int n = 1;
            foreach (var o in objects) lines.Add($"#{n++}=IFCBUILDINGELEMENTPROXY('{o.Identifier.GUID}',$,$,$,$,$,$,$,$);");
            lines.Add("ENDSEC;"); lines.Add("END-ISO-10303-21;");
            System.IO.File.WriteAllLines(file, lines);
            return true;
        }
    }
}
