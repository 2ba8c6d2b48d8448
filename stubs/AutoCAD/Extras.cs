// Stand-in for smaller parts of the AutoCAD .NET API: Autodesk.AutoCAD.BoundaryRepresentation (Brep line
// containment), Autodesk.AutoCAD.Internal, and the ribbon of AdWindows (Autodesk.Windows).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Geometry
{
    public abstract class LinearEntity3d : Curve3d
    {
        protected LinearEntity3d(Point3d p1, Point3d p2) { PointOnLine = p1; Direction = (p2 - p1).GetNormal(); }
        public Point3d PointOnLine { get; }
        public Vector3d Direction { get; }
    }
    /// <summary>An unbounded 3D line.</summary>
    public class Line3d : LinearEntity3d
    {
        public Line3d(Point3d point1, Point3d point2) : base(point1, point2) { }
        public Line3d(Point3d point, Vector3d direction) : base(point, point + direction) { }
    }
}

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public enum PointContainment { Inside = 0, OutsideBrep = 1, OnBoundary = 2 }

    /// <summary>A point where a line meets the topology.</summary>
    public sealed class Hit : IDisposable
    {
        internal Hit(Point3d point, PointContainment containment) { Point = point; Containment = containment; }
        public Point3d Point { get; }
        public PointContainment Containment { get; }
        public void Dispose() { }
    }

    /// <summary>Boundary representation of a planar region: the line/region containment test.</summary>
    public sealed class Brep : IDisposable
    {
        private readonly Region m_region;
        public Brep(Entity entity)
        {
            m_region = entity as Region ?? throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, "Brep stand-in needs a Region");
        }
        /// <summary>The point where the line crosses the region's plane, if it lies inside the boundary;
        /// null when the line is parallel to the plane or misses the region.</summary>
        public Hit[] GetLineContainment(LinearEntity3d line, int numHitsWanted)
        {
            var pts = m_region.Boundary;
            if (pts.Count < 3) return null;
            var n = m_region.Normal; double d = n.DotProduct(line.Direction);
            if (Math.Abs(d) < 1e-12) return null;
            double t = n.DotProduct(pts[0] - line.PointOnLine) / d;
            var p = line.PointOnLine + line.Direction * t;
            var toPlane = Matrix3d.WorldToPlane(new Plane(pts[0], n));
            var q = p.TransformBy(toPlane); bool inside = false;
            var poly = pts.Select(x => x.TransformBy(toPlane)).ToList();
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > q.Y) != (poly[j].Y > q.Y) && q.X < (poly[j].X - poly[i].X) * (q.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
            return inside ? new[] { new Hit(p, PointContainment.Inside) } : null;
        }
        public void Dispose() { }
    }
}

namespace Autodesk.AutoCAD.Internal
{
    /// <summary>Internal helpers of the host.</summary>
    public static class Utils
    {
        public static void SetFocusToDwgView() { }
        public static void PostCommandPrompt() { }
    }
}

namespace Autodesk.AutoCAD.Internal.Windows
{
    /// <summary>Command macro attached to a ribbon item's Tag.</summary>
    public class RibbonMenuMacro
    {
        public string CLICommand { get; set; } = "";
        public string Name { get; set; } = "";
    }
}

namespace Autodesk.Windows
{
    public class RibbonItem
    {
        public string Id { get; set; } = "";
        public string Text { get; set; } = "";
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public object Tag { get; set; }
    }
    public class RibbonPanelSource
    {
        public string Title { get; set; } = "";
        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
    }
    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; } = new RibbonPanelSource();
    }
    public class RibbonTab
    {
        public string Name { get; set; } = "";
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public ObservableCollection<RibbonPanel> Panels { get; } = new ObservableCollection<RibbonPanel>();
    }
    public class RibbonControl
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();
    }
    /// <summary>The host's ribbon; null until a host UI creates it.</summary>
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; set; }
    }
}

namespace Autodesk.AutoCAD.Interop
{
    /// <summary>The host's COM automation object (AcadApplication); the stand-in exposes none of its members.</summary>
    public interface AcadApplication { }
}
