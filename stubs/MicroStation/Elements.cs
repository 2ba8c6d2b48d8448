// Stand-in for Bentley.DgnPlatformNET.Elements (MicroStation CONNECT .NET API): elements held in a model,
// each with its id, type, level, display parameters, geometry (curves, solids, meshes), EC properties and
// children (cells), plus the drafting schema that turns geometry into elements.
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.GeometryNET;

namespace Bentley.DgnPlatformNET.Elements
{
    public class Element
    {
        static long nextNative = 0x200000;
        readonly IntPtr native = new IntPtr(System.Threading.Interlocked.Increment(ref nextNative));
        internal DgnModel Model;
        public Element(MSElementType type) { ElementType = type; }
        public ElementId ElementId { get; internal set; }
        public MSElementType ElementType { get; }
        public LevelId LevelId { get; set; }
        public string Description { get; set; } = "";
        public virtual string TypeName => ElementType.ToString();
        public bool IsGraphics { get; set; } = true;
        public bool IsInvisible { get; set; }
        public bool IsDeleted { get; internal set; }
        public bool IsValid => !IsDeleted;
        public DgnModel DgnModel => Model;
        public DgnModelRef DgnModelRef => Model;
        /// <summary>The geometry the element draws: CurveVector, SolidPrimitive or PolyfaceHeader items.</summary>
        public readonly List<object> Geometry = new List<object>();
        /// <summary>EC instances (class name to property values) attached to the element.</summary>
        public readonly List<DgnECInstance> Properties = new List<DgnECInstance>();
        internal readonly List<Element> Children = new List<Element>();
        public IEnumerable<Element> GetChildren() => Children.ToList();
        public IntPtr GetNativeElementRef() => native;
        public StatusInt AddToModel()
        {
            if (Model == null) return StatusInt.Error;
            Model.AddElement(this);
            return StatusInt.Success;
        }
        public StatusInt AddToModel(DgnModel model) { model.AddElement(this); return StatusInt.Success; }
        public StatusInt DeleteFromModel() { IsDeleted = true; return StatusInt.Success; }
        public StatusInt ApplyTransform(TransformInfo info)
        {
            for (int i = 0; i < Geometry.Count; i++)
                if (Geometry[i] is PolyfaceHeader pf)
                {
                    var pts = new List<DPoint3d>();
                    info.Transform.MultiplyArray(pts, pf.Point);
                    pf.Point = pts;
                }
            return StatusInt.Success;
        }
        public bool GetRange(ref DRange3d range)
        {
            var r = DRange3d.NullRange;
            foreach (var p in AllPoints()) r.Extend(p);
            foreach (var c in Children) foreach (var p in c.AllPoints()) r.Extend(p);
            if (r.IsNull) return false;
            range = r;
            return true;
        }
        internal IEnumerable<DPoint3d> AllPoints()
        {
            foreach (var g in Geometry)
            {
                if (g is PolyfaceHeader pf) foreach (var p in pf.Point) yield return p;
                else if (g is SolidPrimitive sp) foreach (var p in sp.ToPolyface().Point) yield return p;
                else if (g is CurveVector cv) foreach (var c in cv) { var l = new List<DPoint3d>(); DSegment3d s = default; if (c.TryGetLineString(l)) foreach (var p in l) yield return p; else if (c.TryGetLine(ref s)) { yield return s.StartPoint; yield return s.EndPoint; } }
            }
        }
    }

    public class DisplayableElement : Element
    {
        public DisplayableElement(MSElementType type) : base(type) { }
        public readonly ElementDisplayParameters DisplayParameters = new ElementDisplayParameters();
        public ElementDisplayParameters GetElementDisplayParameters(bool wantMaterials) { DisplayParameters.LevelId = LevelId; return DisplayParameters; }
        public MaterialPropertiesExtension GetAsMaterialPropertiesExtension() => new MaterialPropertiesExtension();
        public StatusInt CalcElementRange(out DRange3d range)
        {
            range = DRange3d.NullRange;
            return GetRange(ref range) ? StatusInt.Success : StatusInt.Error;
        }
    }

    public class LineElement : DisplayableElement
    {
        public LineElement(DgnModel model, Element template, DSegment3d segment) : base(MSElementType.Line) { Model = model; Geometry.Add(CurveVectorOf(CurvePrimitive.CreateLine(segment))); }
        static CurveVector CurveVectorOf(CurvePrimitive p) { var cv = new CurveVector(CurveVector.BoundaryType.Open); cv.Add(p); return cv; }
    }

    public class ShapeElement : DisplayableElement
    {
        public ShapeElement(DgnModel model, Element template, DPoint3d[] points) : base(MSElementType.Shape)
        { Model = model; Geometry.Add(CurveVector.CreateLinear(points, CurveVector.BoundaryType.Outer, false)); }
    }

    /// <summary>A solid or surface (type 19 when built from a solid primitive).</summary>
    public class SolidElement : DisplayableElement
    {
        public SolidElement(MSElementType type) : base(type) { }
    }

    /// <summary>A mesh element (type 105) holding a polyface.</summary>
    public class MeshHeaderElement : DisplayableElement
    {
        public MeshHeaderElement(DgnModel model, Element template, PolyfaceHeader mesh) : base(MSElementType.MeshHeader) { Model = model; Geometry.Add(mesh); }
    }

    public class CellHeaderElement : DisplayableElement
    {
        public CellHeaderElement(DgnModel model, string cellName, DPoint3d origin, DMatrix3d rotation, IList<Element> children) : base(MSElementType.CellHeader)
        {
            Model = model; CellName = cellName; Origin = origin;
            foreach (var c in children) { c.Model = model; Children.Add(c); }
        }
        public string CellName { get; set; }
        public DPoint3d Origin { get; set; }
        public override string TypeName => "Cell";
        public IEnumerable<Element> GetDependants() => Children.ToList();
    }

    public class ParametricCellDefinitionElement : Element
    {
        public ParametricCellDefinitionElement() : base(MSElementType.CellHeader) { }
        public IECParameterDefinitions ParameterDefinitions { get; set; }
        public IECParameterDefinitions GetParameterDefinitions() => ParameterDefinitions;
    }

    /// <summary>The parameter set of a parametric cell; its host model holds the cell's graphics.</summary>
    public class IECParameterDefinitions
    {
        public DgnModel HostModel { get; set; }
    }

    public class ParametricCellElement : DisplayableElement
    {
        public ParametricCellElement() : base(MSElementType.ExtendedGraphics) { }
        public ParametricCellDefinitionElement CellDefinition { get; set; }
        public DPoint3d Origin { get; set; }
        public DTransform3d BasisTransform { get; set; } = DTransform3d.Identity;
        public void GetBasisTransform(out DTransform3d transform) => transform = BasisTransform;
    }

    /// <summary>A raster attachment's frame; its description holds the raster file name.</summary>
    public class RasterFrameElement : DisplayableElement
    {
        public RasterFrameElement() : base(MSElementType.RasterFrame) { }
    }

    public class PointCloudElement : DisplayableElement
    {
        public PointCloudElement() : base(MSElementType.ExtendedGraphics) { }
        public override string TypeName => "Point Cloud";
    }

    public class TagElement : DisplayableElement
    {
        public TagElement(string tagSetName, string tagName, object value) : base(MSElementType.Attribute) { TagSetName = tagSetName; TagName = tagName; Value = value; }
        public string TagSetName { get; }
        public string TagName { get; }
        public object Value { get; set; }
        public object GetTagValue() => Value;
    }

    public class Type2Element : CellHeaderElement
    {
        public Type2Element(DgnModel model, string cellName) : base(model, cellName, default, DMatrix3d.Identity, new List<Element>()) { }
    }

    public static class DraftingElementSchema
    {
        /// <summary>A solid element drawing the given solid primitive in the model.</summary>
        public static Element ToElement(DgnModel model, SolidPrimitive solid, Element templateElement)
        {
            var e = new SolidElement(MSElementType.Solid);
            e.Model = model;
            e.Geometry.Add(solid);
            return e;
        }
        public static Element ToElement(DgnModel model, CurveVector curves, Element templateElement)
        {
            return new ShapeElement(model, templateElement, curves.SelectMany(c => { var l = new List<DPoint3d>(); c.TryGetLineString(l); return l; }).ToArray());
        }
    }
}
