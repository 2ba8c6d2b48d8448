// Stand-in for Tekla.Structures.Drawing (Tekla Open API): the model's drawings (sheets with their views
// and container views), the drawing handler that lists, opens, updates and closes them, and the printer
// catalog items; all held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Drawing
{
    public enum AutoSizeOptions { DRAWING_SIZE, AUTOSIZE, FIXED_SIZE }
    public enum IncludeRevisionMarkEnum { NONE, APPEND, APPEND_SPACE_HYPHEN_SPACE }
    public enum DrawingUpToDateStatus { DrawingIsUpToDate, PartsWereModified, NumberOfPartsInNumberingChanged, PartsWereDeleted }

    public class RectangleBoundingBox
    {
        public Point LowerLeft = new Point(), UpperRight = new Point();
        public RectangleBoundingBox(Point lowerLeft, Point upperRight) { LowerLeft = lowerLeft; UpperRight = upperRight; }
        public double Width => UpperRight.X - LowerLeft.X;
        public double Height => UpperRight.Y - LowerLeft.Y;
    }

    public abstract class DrawingObject { }

    public class DrawingObjectEnumerator : IEnumerator
    {
        readonly List<DrawingObject> items; int pos = -1;
        internal DrawingObjectEnumerator(IEnumerable<DrawingObject> items) { this.items = items.ToList(); }
        public bool MoveNext() => ++pos < items.Count;
        public void Reset() => pos = -1;
        public DrawingObject Current => items[pos];
        object IEnumerator.Current => Current;
        public int GetSize() => items.Count;
    }

    public abstract class ViewBase : DrawingObject
    {
        public Point Origin = new Point();
        public double Width, Height;
    }

    public class View : ViewBase
    {
        public class ViewAttributes { public double Scale = 1; }
        public ViewAttributes Attributes = new ViewAttributes();
        public AABB RestrictionBox = new AABB(new Point(), new Point(1000, 1000, 1000));
        public Point FrameOrigin = new Point();
        public Point ExtremaCenter = new Point();
        public CoordinateSystem ViewCoordinateSystem = new CoordinateSystem();
        public CoordinateSystem DisplayCoordinateSystem = new CoordinateSystem();
    }

    public class ContainerView : ViewBase
    {
        public readonly List<DrawingObject> Views = new List<DrawingObject>();
        public DrawingObjectEnumerator GetViews() => new DrawingObjectEnumerator(Views);
    }

    /// <summary>The sheet of a drawing: its size (mm) and the views on it.</summary>
    public class ContainerSheet : ContainerView
    {
        public RectangleBoundingBox GetAxisAlignedBoundingBox() => new RectangleBoundingBox(new Point(), new Point(Width, Height));
    }

    public class DrawingLayout { public AutoSizeOptions AutoSizeOptions = AutoSizeOptions.AUTOSIZE; }

    public class Drawing
    {
        public string Name = "", Mark = "", Title1 = "", Title2 = "", Title3 = "";
        public DateTime CreationDate = DateTime.Now, ModificationDate = DateTime.Now;
        public DrawingUpToDateStatus UpToDateStatus = DrawingUpToDateStatus.DrawingIsUpToDate;
        public DrawingLayout Layout = new DrawingLayout();
        public string RevisionMark = "";
        public readonly ContainerSheet Sheet = new ContainerSheet { Width = 841, Height = 594 };
        public ContainerSheet GetSheet() => Sheet;
        string plotFileNameExt;
        public string GetPlotFileNameExt(IncludeRevisionMarkEnum mode)
            => plotFileNameExt = Name + (mode == IncludeRevisionMarkEnum.APPEND_SPACE_HYPHEN_SPACE && RevisionMark != "" ? " - " + RevisionMark : RevisionMark);
        public string GetPlotFileName(bool withRevisionMark) => withRevisionMark ? (plotFileNameExt ?? GetPlotFileNameExt(IncludeRevisionMarkEnum.APPEND_SPACE_HYPHEN_SPACE)) : Name;
    }

    public class DrawingEnumerator : IEnumerator
    {
        readonly List<Drawing> items; int pos = -1;
        internal DrawingEnumerator(IEnumerable<Drawing> items) { this.items = items.ToList(); }
        public bool MoveNext() => ++pos < items.Count;
        public void Reset() => pos = -1;
        public Drawing Current => items[pos];
        object IEnumerator.Current => Current;
        public int GetSize() => items.Count;
    }

    public class DrawingHandler
    {
        /// <summary>The model's drawings; the host adds them.</summary>
        public static readonly List<Drawing> Drawings = new List<Drawing>();
        public static Drawing Active;
        public bool GetConnectionStatus() => Model.Model.Store.Connected;
        public DrawingEnumerator GetDrawings() => new DrawingEnumerator(Drawings);
        public Drawing GetActiveDrawing() => Active;
        public bool SetActiveDrawing(Drawing d) => SetActiveDrawing(d, true);
        public bool SetActiveDrawing(Drawing d, bool visible) { if (!Drawings.Contains(d)) return false; Active = d; return true; }
        public bool CloseActiveDrawing() { bool was = Active != null; Active = null; return was; }
        public bool CloseActiveDrawing(bool save) => CloseActiveDrawing();
        public bool UpdateDrawing(Drawing d) { d.UpToDateStatus = DrawingUpToDateStatus.DrawingIsUpToDate; return true; }
    }

    public static class MatrixFactory
    {
        /// <summary>The matrix that maps a point from the coordinate system to global coordinates.</summary>
        public static Matrix FromCoordinateSystem(CoordinateSystem cs)
        {
            var x = new Vector(cs.AxisX).GetNormal(); var y = new Vector(cs.AxisY).GetNormal(); var z = x.Cross(y).GetNormal();
            var m = new Matrix();
            m[0, 0] = x.X; m[0, 1] = x.Y; m[0, 2] = x.Z;
            m[1, 0] = y.X; m[1, 1] = y.Y; m[1, 2] = y.Z;
            m[2, 0] = z.X; m[2, 1] = z.Y; m[2, 2] = z.Z;
            m[3, 0] = cs.Origin.X; m[3, 1] = cs.Origin.Y; m[3, 2] = cs.Origin.Z;
            return m;
        }
    }

    public static class StructuresInstallation
    {
        /// <summary>The program's bin folder; the host sets it.</summary>
        public static string BinFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TeklaStructures", "bin");
    }

    public static class EnvironmentVariables
    {
        /// <summary>Environment (XS_*) variables of the running program; the host fills them.</summary>
        public static readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        public static string GetEnvironmentVariable(string name) => Values.TryGetValue(name, out var v) ? v : "";
    }
}

namespace Tekla.Structures.Catalogs
{
    public class PrinterItem { public string Name = ""; }

    public class PrinterItemEnumerator : IEnumerator
    {
        readonly List<PrinterItem> items; int pos = -1;
        internal PrinterItemEnumerator(List<PrinterItem> items) { this.items = items; }
        public bool MoveNext() => ++pos < items.Count;
        public void Reset() => pos = -1;
        public PrinterItem Current => items[pos];
        object IEnumerator.Current => Current;
    }

    public partial class CatalogHandlerPrinters
    {
        public static readonly List<PrinterItem> Printers = new List<PrinterItem> { new PrinterItem { Name = "PDF" } };
    }
}
