// Stand-in for the Navisworks COM API (Autodesk.Navisworks.ComApi.dll: ComApiBridge, and the interop
// assembly Autodesk.Navisworks.Interop.ComApi.dll: the Inw* interfaces and nwE* enums). The COM
// objects are views over the same in-memory model the .NET API holds: paths of model items,
// fragments generating their triangles, clash tests and results, saved views and cameras.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Autodesk.Navisworks.Api.ComApi
{
    public static class ComApiBridge
    {
        static readonly Dictionary<Document, NwOpState> states = new Dictionary<Document, NwOpState>();

        /// <summary>The COM state of the active document.</summary>
        public static InwOpState10 State
        {
            get
            {
                var doc = Application.ActiveDocument ?? throw new InvalidOperationException("no active document");
                if (!states.TryGetValue(doc, out var s)) states[doc] = s = new NwOpState(doc);
                return s;
            }
        }

        public static InwOaPath ToInwOaPath(ModelItem item) => item == null ? null : new NwOaPath(item);
        public static InwOpSelection ToInwOpSelection(ModelItemCollection items) => new NwOpSelection(items);
        public static ModelItem ToModelItem(InwOaPath path) => (path as NwOaPath)?.Item;
        public static ModelItemCollection ToModelItemCollection(InwOpSelection selection) => new ModelItemCollection(((NwOpSelection)selection).Items);
        public static Viewpoint ToViewpoint(InwOpAnonView view) => ((NwOpAnonView)view).Viewpoint.CreateCopy();
        public static InwOpAnonView ToInwOpAnonView(Viewpoint viewpoint) => new NwOpAnonView(viewpoint.CreateCopy());
    }

    class NwOpState : InwOpState10
    {
        readonly Document doc;
        public NwOpState(Document doc) { this.doc = doc; }

        public object ObjectFactory(nwEObjectType type, object arg1 = null, object arg2 = null)
        {
            switch (type)
            {
                case nwEObjectType.eObjectType_nwLPos3f: return new NwLVec();
                case nwEObjectType.eObjectType_nwLVec3f: return new NwLVec();
                case nwEObjectType.eObjectType_nwLUnitVec3f: return new NwLVec();
                case nwEObjectType.eObjectType_nwNvViewPoint:
                    return arg2 is NwNvViewPoint vp ? new NwNvViewPoint(vp.Viewpoint.CreateCopy()) : new NwNvViewPoint(doc.CurrentViewpoint.Value.CreateCopy());
                case nwEObjectType.eObjectType_nwOpAnonView: return new NwOpAnonView(doc.CurrentViewpoint.Value.CreateCopy());
            }
            throw new ArgumentException("object type " + type);
        }

        public InwOaPartition CurrentPartition => new NwOaPartition(doc);

        public InwOpAnonView CurrentView
        {
            get => new NwOpAnonView(doc.CurrentViewpoint.Value.CreateCopy());
            set => doc.CurrentViewpoint.CopyFrom(((NwOpAnonView)value).Viewpoint);
        }

        public InwSavedViewsColl SavedViews() => new NwSavedViewsColl(doc.SavedViewpoints.RootItem.Children.Select(NwOpView.From).Where(v => v != null));

        public InwOpPluginsColl Plugins()
        {
            var list = new List<object>();
            var clash = DocumentExtensions.GetClash(doc);
            if (clash != null) list.Add(new NwOpClashElement(clash));
            return new NwOpPluginsColl(list);
        }

        /// <summary>Options of an export plug-in; "lcodpimage" writes the current view as an image.</summary>
        public InwOaPropertyVec GetIOPluginOptions(string plugin) => new NwOaPropertyVec(new[]
        {
            new NwOaProperty("export.image.format", "lcodpexbmp"),
            new NwOaProperty("export.image.width", 1024),
            new NwOaProperty("export.image.height", 768),
        });

        public void DriveIOPlugin(string plugin, string fileName, InwOaPropertyVec options)
        {
            if (plugin != "lcodpimage") throw new ArgumentException("plugin " + plugin);
            var props = ((NwOaPropertyVec)options).Items;
            int w = Convert.ToInt32(props.First(p => p.name == "export.image.width").value);
            int h = Convert.ToInt32(props.First(p => p.name == "export.image.height").value);
            var format = Convert.ToString(props.First(p => p.name == "export.image.format").value);
            using (var bmp = doc.ActiveView.GenerateImage(ImageGenerationStyle.Scene, w, h))
                bmp.Save(fileName, format == "lcodpexjpg" ? System.Drawing.Imaging.ImageFormat.Jpeg : System.Drawing.Imaging.ImageFormat.Bmp);
        }

        public InwOpSelection CurrentSelection
        {
            get => new NwOpSelection(doc.CurrentSelection.SelectedItems.ToList());
            set => doc.CurrentSelection.CopyFrom(((NwOpSelection)value).Items);
        }
    }

    /// <summary>A bitmap as an OLE picture; Handle is the bitmap's handle (0 when it does not fit an int).</summary>
    class NwPicture : stdole.IPictureDisp
    {
        readonly System.Drawing.Bitmap bmp;
        public NwPicture(System.Drawing.Bitmap bmp) { this.bmp = bmp; }
        public int Handle { get { var h = bmp.GetHbitmap().ToInt64(); return h > int.MaxValue || h < int.MinValue ? 0 : (int)h; } }
        public int Width => bmp.Width;
        public int Height => bmp.Height;
    }

    class NwOaNode : InwOaGroup
    {
        readonly ModelItem item;
        public NwOaNode(ModelItem item) { this.item = item; }
        public bool IsOverrideHide => item.IsHidden;
        public bool IsGeometry => item.HasGeometry;
        public bool IsGroup => !item.HasGeometry;
        public string UserName => item.DisplayName;
        public InwNodeNodesColl Children() => new NwNodeNodesColl(item.Children.Select(c => new NwOaNode(c)));
    }
    class NwNodeNodesColl : NwColl, InwNodeNodesColl { public NwNodeNodesColl(IEnumerable i) : base(i) { } }

    class NwOaPartition : InwOaPartition3
    {
        readonly Document doc;
        public NwOaPartition(Document doc) { this.doc = doc; }
        public bool IsOverrideHide => false;
        public bool IsGeometry => false;
        public bool IsGroup => true;
        public string UserName => doc.Title;
        public InwNodeNodesColl Children() => new NwNodeNodesColl(doc.Models.Select(m => new NwOaNode(m.RootItem)));
        public nwEAngularUnits AngularUnits { get; set; } = nwEAngularUnits.eAngularUnits_DEGREES;
        public string FileName => doc.FileName;
    }

    class NwLVec : InwLPos3f, InwLVec3f, InwLUnitVec3f
    {
        public double data1 { get; set; }
        public double data2 { get; set; }
        public double data3 { get; set; }
    }

    class NwLRotation : InwLRotation3f
    {
        readonly AxisAndAngleResult aa;
        public NwLRotation(Rotation3D r) { aa = r.ToAxisAndAngle(); }
        public double angle => aa.Angle;
        public InwLUnitVec3f GetAxis() => new NwLVec { data1 = aa.Axis.X, data2 = aa.Axis.Y, data3 = aa.Axis.Z };
    }

    class NwLTransform : InwLTransform3f
    {
        readonly double[] m;
        /// <summary>Row-major 4x4 with the translation in the last row (points are row vectors).</summary>
        public NwLTransform(Transform3D t)
        {
            m = new double[16];
            for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) m[4 * c + r] = t.Linear.Get(r, c);
            m[12] = t.Translation.X; m[13] = t.Translation.Y; m[14] = t.Translation.Z; m[15] = 1;
        }
        public object Matrix => m.Clone();
    }

    class NwOaPath : InwOaPath
    {
        public NwOaPath(ModelItem item) { Item = item; }
        public ModelItem Item { get; }

        /// <summary>The item's index path (DocumentModels.CreateIndexPath) with 1-based indices, as a COM
        /// SAFEARRAY: an array whose lower bound is 1.</summary>
        public object ArrayData
        {
            get
            {
                var doc = Item.OwnerModel?.Document ?? Application.ActiveDocument;
                var p = doc.Models.CreateIndexPath(Item);
                var a = Array.CreateInstance(typeof(int), new[] { p.Count }, new[] { 1 });
                for (int i = 0; i < p.Count; i++) a.SetValue(p[i] + 1, i + 1);
                return a;
            }
        }

        public InwNodeFragsColl Fragments()
        {
            var list = new List<object>();
            foreach (var i in Item.DescendantsAndSelf)
                if (i.Geometry != null)
                    for (int f = 0; f < i.Geometry.FragmentCount; f++) list.Add(new NwOaFragment(i, f));
            return new NwNodeFragsColl(list);
        }
        public override bool Equals(object obj) => obj is NwOaPath p && p.Item == Item;
        public override int GetHashCode() => Item.GetHashCode();
    }

    /// <summary>One fragment of an item's geometry (an item with FragmentCount n has n instances of it).</summary>
    class NwOaFragment : InwOaFragment3
    {
        readonly ModelItem item;
        readonly int index;
        public NwOaFragment(ModelItem item, int index) { this.item = item; this.index = index; }
        public InwOaPath path => new NwOaPath(item);
        public nwEVertexProperty VertexProps => nwEVertexProperty.eNORMAL;
        public InwLTransform3f GetLocalToWorldMatrix() => new NwLTransform(item.Transform);

        /// <summary>Diffuse 4-6, specular 7-9, shininess 13, transparency 14 (floats).</summary>
        public object Appearance
        {
            get
            {
                var a = new float[16];
                var c = item.Geometry.ActiveColor;
                a[4] = (float)c.R; a[5] = (float)c.G; a[6] = (float)c.B;
                a[7] = a[8] = a[9] = 0.1f;
                a[13] = 0.5f;
                a[14] = (float)item.Geometry.ActiveTransparency;
                return a;
            }
        }

        public void GenerateSimplePrimitives(nwEVertexProperty props, InwSimplePrimitivesCB callback)
        {
            var g = item.Geometry;
            NwSimpleVertex V(int i) => new NwSimpleVertex(new[] { (float)g.Positions[3 * i], (float)g.Positions[3 * i + 1], (float)g.Positions[3 * i + 2] });
            for (int t = 0; t + 2 < g.Triangles.Length; t += 3)
                callback.Triangle(V(g.Triangles[t]), V(g.Triangles[t + 1]), V(g.Triangles[t + 2]));
        }
    }

    class NwSimpleVertex : InwSimpleVertex
    {
        public NwSimpleVertex(float[] coord) { this.coord = coord; }
        public object coord { get; }
        public object color => new float[] { 0.7f, 0.7f, 0.7f, 1 };
        public object normal => new float[] { 0, 0, 1 };
        public object tex_coord => new float[] { 0, 0 };
    }

    class NwColl : IEnumerable
    {
        protected readonly List<object> items;
        public NwColl(IEnumerable items) { this.items = items.Cast<object>().ToList(); }
        public int Count => items.Count;
        /// <summary>COM collections are 1-based.</summary>
        public object this[object index] => items[Convert.ToInt32(index) - 1];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
        public IEnumerable<T> Items<T>() => items.Cast<T>();
    }

    class NwNodeFragsColl : NwColl, InwNodeFragsColl { public NwNodeFragsColl(IEnumerable i) : base(i) { } }
    class NwSavedViewsColl : NwColl, InwSavedViewsColl { public NwSavedViewsColl(IEnumerable i) : base(i) { } }
    class NwOpPluginsColl : NwColl, InwOpPluginsColl { public NwOpPluginsColl(IEnumerable i) : base(i) { } }
    class NwClashTestsColl : NwColl, InwClashTestsColl { public NwClashTestsColl(IEnumerable i) : base(i) { } }
    class NwTestResultsColl : NwColl, InwTestResultsColl { public NwTestResultsColl(IEnumerable i) : base(i) { } }
    class NwCommentsColl : NwColl, InwCommentsColl { public NwCommentsColl(IEnumerable i) : base(i) { } }
    class NwSelectionPathsColl : NwColl, InwSelectionPathsColl { public NwSelectionPathsColl(IEnumerable i) : base(i) { } }

    class NwOpSelection : InwOpSelection
    {
        public NwOpSelection(IEnumerable<ModelItem> items) { Items = items.ToList(); }
        public List<ModelItem> Items { get; }
        public InwSelectionPathsColl Paths() => new NwSelectionPathsColl(Items.Select(i => new NwOaPath(i)));
    }

    class NwOaProperty : InwOaProperty
    {
        public NwOaProperty(string name, object value) { this.name = name; this.value = value; }
        public string name { get; set; }
        public string UserName { get => name; set { } }
        public object value { get; set; }
    }

    class NwOaPropertyVec : InwOaPropertyVec
    {
        public NwOaPropertyVec(IEnumerable<NwOaProperty> items) { Items = items.ToList(); }
        public List<NwOaProperty> Items { get; }
        public InwOaPropertyColl Properties() => new NwOaPropertyColl(Items);
    }
    class NwOaPropertyColl : NwColl, InwOaPropertyColl { public NwOaPropertyColl(IEnumerable i) : base(i) { } }

    class NwNvCamera : InwNvCamera
    {
        readonly Viewpoint vp;
        public NwNvCamera(Viewpoint vp) { this.vp = vp; }
        public InwLPos3f Position => new CameraPos(vp);
        public InwLRotation3f Rotation => new NwLRotation(vp.Rotation);
        public double HeightField { get => vp.HeightField; set => vp.HeightField = value; }
        public nwEProjection Projection
        {
            get => vp.Projection == ViewpointProjection.Orthographic ? nwEProjection.eProjection_ORTHOGRAPHIC : nwEProjection.eProjection_PERSPECTIVE;
            set => vp.Projection = value == nwEProjection.eProjection_ORTHOGRAPHIC ? ViewpointProjection.Orthographic : ViewpointProjection.Perspective;
        }
        public double AspectRatio { get => vp.AspectRatio; set => vp.AspectRatio = value; }
        public void PointAt(InwLPos3f target) => vp.PointAt(new Point3D(target.data1, target.data2, target.data3));
        public void AlignUp(InwLVec3f up) => vp.AlignUp(new Vector3D(up.data1, up.data2, up.data3));
        public void AlignDirection(InwLVec3f dir) => vp.AlignDirection(new Vector3D(dir.data1, dir.data2, dir.data3));
    }

    /// <summary>The camera position as a COM vector whose writes move the camera.</summary>
    class CameraPos : InwLPos3f
    {
        readonly Viewpoint vp;
        public CameraPos(Viewpoint vp) { this.vp = vp; }
        public double data1 { get => vp.Position.X; set => vp.Position = new Point3D(value, vp.Position.Y, vp.Position.Z); }
        public double data2 { get => vp.Position.Y; set => vp.Position = new Point3D(vp.Position.X, value, vp.Position.Z); }
        public double data3 { get => vp.Position.Z; set => vp.Position = new Point3D(vp.Position.X, vp.Position.Y, value); }
    }

    class NwNvViewPoint : InwNvViewPoint
    {
        public NwNvViewPoint(Viewpoint vp) { Viewpoint = vp; }
        public Viewpoint Viewpoint { get; }
        public InwNvCamera Camera => new NwNvCamera(Viewpoint);
        public object Copy() => new NwNvViewPoint(Viewpoint.CreateCopy());
    }

    class NwOpAnonView : InwOpAnonView
    {
        public NwOpAnonView(Viewpoint vp) { Viewpoint = vp; }
        public Viewpoint Viewpoint { get; }
        public string name { get; set; } = "";
        public InwNvViewPoint ViewPoint => new NwNvViewPoint(Viewpoint);
        public InwOpAnonView anonview => this;
    }

    class NwOpView : InwOpView
    {
        readonly SavedViewpoint svp;
        public NwOpView(SavedViewpoint svp) { this.svp = svp; }
        public string name { get => svp.DisplayName; set => svp.DisplayName = value; }
        public InwOpAnonView anonview => new NwOpAnonView(svp.Viewpoint.CreateCopy()) { name = svp.DisplayName };
        public static InwOpSavedView From(SavedItem item) =>
            item is SavedViewpoint v ? new NwOpView(v) : item is GroupItem g ? new NwOpFolderView(g) : (InwOpSavedView)null;
    }

    class NwOpFolderView : InwOpFolderView
    {
        readonly GroupItem folder;
        public NwOpFolderView(GroupItem folder) { this.folder = folder; }
        public string name { get => folder.DisplayName; set => folder.DisplayName = value; }
        public InwSavedViewsColl SavedViews() => new NwSavedViewsColl(folder.Children.Select(NwOpView.From).Where(v => v != null));
    }

    class NwOpClashElement : InwOpClashElement
    {
        readonly DocumentClash clash;
        public NwOpClashElement(DocumentClash clash) { this.clash = clash; }
        public InwClashTestsColl Tests() => new NwClashTestsColl(clash.TestsData.Tests.OfType<ClashTest>().Select(t => new NwOclClashTest(t)));
    }

    class NwOclClashTest : InwOclClashTest
    {
        readonly ClashTest test;
        public NwOclClashTest(ClashTest test) { this.test = test; }
        public string name { get => test.DisplayName; set => test.DisplayName = value; }
        public double Tolerance { get => test.Tolerance; set => test.Tolerance = value; }
        public InwOpSelection Selection1 => new NwOpSelection(test.SelectionA.Selection.GetSelectedItems());
        public InwOpSelection Selection2 => new NwOpSelection(test.SelectionB.Selection.GetSelectedItems());
        public InwTestResultsColl results() => new NwTestResultsColl(AllResults(test).Select(r => new NwOclTestResult(r)));
        static IEnumerable<ClashResult> AllResults(GroupItem g)
        {
            foreach (var c in g.Children)
            {
                if (c is ClashResult r) yield return r;
                else if (c is GroupItem sub) foreach (var x in AllResults(sub)) yield return x;
            }
        }
    }

    class NwOclTestResult : InwOclTestResult2
    {
        readonly ClashResult r;
        public NwOclTestResult(ClashResult r) { this.r = r; }
        public string name { get => r.DisplayName; set => r.DisplayName = value; }
        public InwOaPath Path1 => ComApiBridge.ToInwOaPath(r.Item1);
        public InwOaPath Path2 => ComApiBridge.ToInwOaPath(r.Item2);
        public double distance => r.Distance;
        public string AssignedTo { get => r.AssignedTo ?? ""; set => r.AssignedTo = value; }
        public object CreatedTime => r.CreatedTime ?? DateTime.Now;
        public nwETestResultStatus status
        {
            get => (nwETestResultStatus)(int)r.Status;
            set => r.Status = (ClashResultStatus)(int)value;
        }
        public string GroupPath
        {
            get
            {
                var names = new List<string>();
                for (var g = r.Parent; g != null && !(g is ClashTest); g = g.Parent) names.Insert(0, g.DisplayName);
                return string.Join("\n", names) + (names.Count > 0 ? "\n" : "");
            }
        }
        public InwCommentsColl Comments() => new NwCommentsColl(r.Comments.Select(c => new NwOpComment(c)));
        public InwLPos3f GetClashCenter() => new NwLVec { data1 = r.Center.X, data2 = r.Center.Y, data3 = r.Center.Z };
        public object CreatePicture(object viewpoint, object style, double width, double height)
        {
            var doc = Application.ActiveDocument;
            var bmp = doc.ActiveView.GenerateImage(ImageGenerationStyle.Scene, (int)width, (int)height);
            return new NwPicture(bmp);
        }
        public object GetSuitableViewPoint()
        {
            var vp = r.Viewpoint?.CreateCopy() ?? new Viewpoint();
            return new NwNvViewPoint(vp);
        }
    }

    class NwOpComment : InwOpComment3
    {
        readonly Comment c;
        public NwOpComment(Comment c) { this.c = c; }
        public string User => c.Author;
        public string Body => c.Body;
        public object Date => c.CreationDate;
        public nwECommentStatus status => (nwECommentStatus)(int)c.Status;
    }
}

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    public interface InwBase { }
    public interface InwCollBase : InwBase, IEnumerable
    {
        int Count { get; }
        object this[object index] { get; }
    }
    public interface InwLBaseVec3f : InwBase { }
    public interface InwLPos3f : InwLBaseVec3f { double data1 { get; set; } double data2 { get; set; } double data3 { get; set; } }
    public interface InwLVec3f : InwLBaseVec3f { double data1 { get; set; } double data2 { get; set; } double data3 { get; set; } }
    public interface InwLUnitVec3f : InwLBaseVec3f { double data1 { get; set; } double data2 { get; set; } double data3 { get; set; } }
    public interface InwLRotation3f : InwBase { double angle { get; } InwLUnitVec3f GetAxis(); }
    public interface InwLTransform3f : InwBase { object Matrix { get; } }
    public interface InwLBox3f : InwBase { InwLPos3f min_pos { get; set; } InwLPos3f max_pos { get; set; } }

    public interface InwOpState
    {
        object ObjectFactory(nwEObjectType type, object arg1 = null, object arg2 = null);
        InwOaPartition CurrentPartition { get; }
        InwOpAnonView CurrentView { get; set; }
        InwSavedViewsColl SavedViews();
        InwOpPluginsColl Plugins();
        InwOaPropertyVec GetIOPluginOptions(string plugin);
        void DriveIOPlugin(string plugin, string fileName, InwOaPropertyVec options);
        InwOpSelection CurrentSelection { get; set; }
    }
    public interface InwOpState10 : InwOpState { }
    public interface InwOaPath : InwBase { object ArrayData { get; } InwNodeFragsColl Fragments(); }
    public interface InwOaNode : InwBase { bool IsOverrideHide { get; } bool IsGeometry { get; } bool IsGroup { get; } string UserName { get; } }
    public interface InwOaPartition : InwOaGroup { }
    public interface InwOaPartition3 : InwOaPartition { nwEAngularUnits AngularUnits { get; set; } string FileName { get; } }
    public interface InwOaGroup : InwOaNode { InwNodeNodesColl Children(); }
    public interface InwOaFragment : InwBase { InwOaPath path { get; } }
    public interface InwOaFragment3 : InwOaFragment
    {
        nwEVertexProperty VertexProps { get; }
        InwLTransform3f GetLocalToWorldMatrix();
        object Appearance { get; }
        void GenerateSimplePrimitives(nwEVertexProperty props, InwSimplePrimitivesCB callback);
    }
    public interface InwOaProperty : InwBase { string name { get; set; } string UserName { get; set; } object value { get; set; } }
    public interface InwOaPropertyColl : InwCollBase { }
    public interface InwOaPropertyVec : InwBase { InwOaPropertyColl Properties(); }
    public interface InwNodeFragsColl : InwCollBase { }
    public interface InwNodeNodesColl : InwCollBase { }
    public interface InwSavedViewsColl : InwCollBase { }
    public interface InwOpPluginsColl : InwCollBase { }
    public interface InwClashTestsColl : InwCollBase { }
    public interface InwTestResultsColl : InwCollBase { }
    public interface InwCommentsColl : InwCollBase { }
    public interface InwSelectionPathsColl : InwCollBase { }
    public interface InwOpSelection : InwBase { InwSelectionPathsColl Paths(); }
    public interface InwSimpleVertex : InwBase { object coord { get; } object color { get; } object normal { get; } object tex_coord { get; } }
    public interface InwSimplePrimitivesCB
    {
        void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3);
        void Line(InwSimpleVertex v1, InwSimpleVertex v2);
        void Point(InwSimpleVertex v1);
        void SnapPoint(InwSimpleVertex v1);
    }
    public interface InwNvCamera : InwBase
    {
        InwLPos3f Position { get; }
        InwLRotation3f Rotation { get; }
        double HeightField { get; set; }
        nwEProjection Projection { get; set; }
        double AspectRatio { get; set; }
        void PointAt(InwLPos3f target);
        void AlignUp(InwLVec3f up);
        void AlignDirection(InwLVec3f dir);
    }
    public interface InwNvViewPoint : InwBase { InwNvCamera Camera { get; } object Copy(); }
    public interface InwOpSavedView : InwBase { string name { get; set; } }
    public interface InwOpView : InwOpSavedView { InwOpAnonView anonview { get; } }
    public interface InwOpAnonView : InwOpView { InwNvViewPoint ViewPoint { get; } }
    public interface InwOpFolderView : InwOpSavedView { InwSavedViewsColl SavedViews(); }
    public interface InwOpComment3 : InwBase { string User { get; } string Body { get; } object Date { get; } nwECommentStatus status { get; } }
    public interface InwOpClashElement : InwBase { InwClashTestsColl Tests(); }
    public interface InwOclClashTest : InwBase
    {
        string name { get; set; }
        double Tolerance { get; set; }
        InwOpSelection Selection1 { get; }
        InwOpSelection Selection2 { get; }
        InwTestResultsColl results();
    }
    public interface InwOclTestResult : InwBase
    {
        string name { get; set; }
        InwOaPath Path1 { get; }
        InwOaPath Path2 { get; }
        double distance { get; }
        nwETestResultStatus status { get; set; }
        object CreatedTime { get; }
        InwLPos3f GetClashCenter();
        object GetSuitableViewPoint();
    }
    public interface InwOclTestResult2 : InwOclTestResult
    {
        string AssignedTo { get; set; }
        string GroupPath { get; }
        InwCommentsColl Comments();
        /// <summary>An OLE picture (stdole.IPictureDisp) of the clash seen from its viewpoint.</summary>
        object CreatePicture(object viewpoint, object style, double width, double height);
    }
    public interface InwAeStringOutOfRange : InwBase { }

    public enum nwETestResultStatus { eTestResultStatus_NEW, eTestResultStatus_ACTIVE, eTestResultStatus_REVIEWED, eTestResultStatus_APPROVED, eTestResultStatus_RESOLVED, eTestResultStatus_UNMERGED, eTestResultStatus_NUM }
    public enum nwECommentStatus { eCommentStatus_NEW, eCommentStatus_ACTIVE, eCommentStatus_APPROVED, eCommentStatus_RESOLVED }
    [Flags] public enum nwEVertexProperty { eNORMAL = 1, eCOLOR = 2, eTEX_COORD = 4 }
    public enum nwEAngularUnits { eAngularUnits_DEGREES, eAngularUnits_RADIANS, eAngularUnits_GRADIANS }
    public enum nwEProjection { eProjection_PERSPECTIVE, eProjection_ORTHOGRAPHIC }
    public enum nwEObjectType { eObjectType_nwLPos3f, eObjectType_nwLVec3f, eObjectType_nwLUnitVec3f, eObjectType_nwNvViewPoint, eObjectType_nwOpAnonView }
}
