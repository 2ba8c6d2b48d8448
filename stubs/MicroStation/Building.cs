// Stand-in for the OpenBuildings Designer APIs: Bentley.Building.Api (the TF project tree of sites,
// buildings, floors and drawing grids, walked through list objects with GetNext) and
// Bentley.Building.Mechanical.ComponentApiNet (BMComponent: the building-component data of an element).
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace Bentley.Building.Api
{
    public interface ITFLoadableFloor { int GetElevation(int options, ref double elevation); int GetName(int options, ref string name); }
    public interface ITFLoadableFloorList { ITFLoadableFloor AsTFLoadableFloor { get; } int GetNext(string filter, ref ITFLoadableFloorList next); }
    public interface ITFLoadableBuilding { int GetFloorList(int options, out ITFLoadableFloorList list); }
    public interface ITFLoadableBuildingList { ITFLoadableBuilding AsTFLoadableBuilding { get; } }
    public interface ITFLoadableSite { int GetBuildingList(int options, out ITFLoadableBuildingList list); }
    public interface ITFLoadableSiteList { ITFLoadableSite AsTFLoadableSite { get; } }
    public interface ITFGridCurve { int GetLabel(int options, ref string label); int GetRay3d(ref DRay3d ray, ref DPoint3d end, int options); }
    public interface ITFGridCurveList { ITFGridCurve AsTFGridCurve { get; } int GetNext(string filter, ref ITFGridCurveList next); }
    public interface ITFGridSystem { int GetName(int options, ref string name); int GetGridCurves(int options, ref ITFGridCurveList list); }
    public interface ITFGridSystemList { ITFGridSystem AsTFGridSystem { get; } int GetNext(string filter, ref ITFGridSystemList next); }
    public interface ITFDrawingGrid { int GetGridSystems(int options, out ITFGridSystemList list); }
    public interface ITFLoadableProject { int GetSite(int options, out ITFLoadableSiteList site); int GetDrawingGrid(bool create, int options, out ITFDrawingGrid grid); }
    public interface ITFLoadableProjectList { ITFLoadableProject AsTFLoadableProject { get; } }
    public interface ITFApplication { int GetProject(int options, out ITFLoadableProjectList list); }

    /// <summary>The open building project; the host fills it (null when no OpenBuildings project is open).</summary>
    public class BuildingProject
    {
        public static BuildingProject Current;
        public readonly List<(string Name, double Elevation)> Floors = new List<(string, double)>();
        public readonly List<(string System, string Label, DPoint3d Start, DPoint3d End)> GridCurves = new List<(string, string, DPoint3d, DPoint3d)>();
    }

    class ListNode<T> where T : class
    {
        public readonly List<T> Items; public readonly int Index;
        public ListNode(List<T> items, int index) { Items = items; Index = index; }
        public T Item => Index < Items.Count ? Items[Index] : null;
    }

    class Floor : ITFLoadableFloor
    {
        readonly string name; readonly double elevation;
        public Floor(string n, double e) { name = n; elevation = e; }
        public int GetElevation(int options, ref double e) { e = elevation; return 0; }
        public int GetName(int options, ref string n) { n = name; return 0; }
    }
    class FloorList : ITFLoadableFloorList
    {
        readonly ListNode<ITFLoadableFloor> node;
        public FloorList(List<ITFLoadableFloor> items, int i) { node = new ListNode<ITFLoadableFloor>(items, i); }
        public ITFLoadableFloor AsTFLoadableFloor => node.Item;
        public int GetNext(string filter, ref ITFLoadableFloorList next) { next = node.Index + 1 < node.Items.Count ? new FloorList(node.Items, node.Index + 1) : null; return 0; }
    }
    class GridCurve : ITFGridCurve
    {
        readonly string label; readonly DPoint3d start, end;
        public GridCurve(string l, DPoint3d s, DPoint3d e) { label = l; start = s; end = e; }
        public int GetLabel(int options, ref string l) { l = label; return 0; }
        public int GetRay3d(ref DRay3d ray, ref DPoint3d e, int options) { ray = new DRay3d(start, end - start); e = end; return 0; }
    }
    class GridCurveList : ITFGridCurveList
    {
        readonly ListNode<ITFGridCurve> node;
        public GridCurveList(List<ITFGridCurve> items, int i) { node = new ListNode<ITFGridCurve>(items, i); }
        public ITFGridCurve AsTFGridCurve => node.Item;
        public int GetNext(string filter, ref ITFGridCurveList next) { next = node.Index + 1 < node.Items.Count ? new GridCurveList(node.Items, node.Index + 1) : null; return 0; }
    }
    class GridSystem : ITFGridSystem
    {
        readonly string name; readonly List<ITFGridCurve> curves;
        public GridSystem(string n, List<ITFGridCurve> c) { name = n; curves = c; }
        public int GetName(int options, ref string n) { n = name; return 0; }
        public int GetGridCurves(int options, ref ITFGridCurveList list) { list = curves.Count > 0 ? new GridCurveList(curves, 0) : null; return 0; }
    }
    class GridSystemList : ITFGridSystemList
    {
        readonly ListNode<ITFGridSystem> node;
        public GridSystemList(List<ITFGridSystem> items, int i) { node = new ListNode<ITFGridSystem>(items, i); }
        public ITFGridSystem AsTFGridSystem => node.Item;
        public int GetNext(string filter, ref ITFGridSystemList next) { next = node.Index + 1 < node.Items.Count ? new GridSystemList(node.Items, node.Index + 1) : null; return 0; }
    }
    class Project : ITFLoadableProject, ITFLoadableProjectList, ITFLoadableSiteList, ITFLoadableSite, ITFLoadableBuildingList, ITFLoadableBuilding, ITFDrawingGrid
    {
        readonly BuildingProject p;
        public Project(BuildingProject p) { this.p = p; }
        public ITFLoadableProject AsTFLoadableProject => this;
        public ITFLoadableSite AsTFLoadableSite => this;
        public ITFLoadableBuilding AsTFLoadableBuilding => this;
        public int GetSite(int options, out ITFLoadableSiteList site) { site = this; return 0; }
        public int GetBuildingList(int options, out ITFLoadableBuildingList list) { list = this; return 0; }
        public int GetFloorList(int options, out ITFLoadableFloorList list)
        {
            var floors = p.Floors.Select(f => (ITFLoadableFloor)new Floor(f.Name, f.Elevation)).ToList();
            list = floors.Count > 0 ? new FloorList(floors, 0) : null; return 0;
        }
        public int GetDrawingGrid(bool create, int options, out ITFDrawingGrid grid) { grid = p.GridCurves.Count > 0 || create ? this : null; return 0; }
        public int GetGridSystems(int options, out ITFGridSystemList list)
        {
            var systems = p.GridCurves.GroupBy(g => g.System).Select(g => (ITFGridSystem)new GridSystem(g.Key, g.Select(c => (ITFGridCurve)new GridCurve(c.Label, c.Start, c.End)).ToList())).ToList();
            list = systems.Count > 0 ? new GridSystemList(systems, 0) : null; return 0;
        }
    }

    public class TFApplicationList : ITFApplication
    {
        /// <summary>0 and the open project's list; a non-zero code and null when none is open.</summary>
        public int GetProject(int options, out ITFLoadableProjectList list)
        {
            list = BuildingProject.Current == null ? null : new Project(BuildingProject.Current);
            return list == null ? 1 : 0;
        }
    }
}

namespace Bentley.Building.Mechanical.ComponentApiNet
{
    /// <summary>Building-component data of an element, read from its "BuildingComponent" EC instance.</summary>
    public class BMComponent
    {
        public BMComponent(Element element)
        {
            var inst = element?.Properties.FirstOrDefault(p => p.ClassDefinition.Name == "BuildingComponent");
            if (inst == null) return;
            FamilyName = inst.FindPropertyValue("FamilyName", false, false, false)?.StringValue;
            PartName = inst.FindPropertyValue("PartName", false, false, false)?.StringValue;
            Discipline = inst.FindPropertyValue("Discipline", false, false, false)?.StringValue ?? "";
            ElementType = inst.FindPropertyValue("ElementType", false, false, false)?.StringValue ?? "";
        }
        public string FamilyName { get; }
        public string PartName { get; }
        public string Discipline { get; } = "";
        public string ElementType { get; } = "";
    }
}
