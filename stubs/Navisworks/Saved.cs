// Stand-in for the Navisworks API (Autodesk.Navisworks.Api.dll, DocumentParts): the document parts
// (models, current selection, selection sets, saved and current viewpoints, the active view),
// saved items, viewpoints, comments, transactions; held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public class SavedItem
    {
        public SavedItem() { Guid = Guid.NewGuid(); }
        public string DisplayName { get; set; }
        public Guid Guid { get; set; }
        public GroupItem Parent { get; internal set; }
        public CommentCollection Comments { get; } = new CommentCollection();
        public bool IsGroup => this is GroupItem;
        public virtual SavedItem CreateCopy() => (SavedItem)MemberwiseClone();
        public override string ToString() => DisplayName;
    }

    public class SavedItemCollection : Collection<SavedItem>
    {
        readonly GroupItem owner;
        public SavedItemCollection(GroupItem owner) { this.owner = owner; }
        protected override void InsertItem(int index, SavedItem item) { item.Parent = owner; base.InsertItem(index, item); }
    }

    public class GroupItem : SavedItem
    {
        public GroupItem() { Children = new SavedItemCollection(this); }
        public SavedItemCollection Children { get; }
    }

    public class FolderItem : GroupItem
    {
        public FolderItem() { }
        public FolderItem(string name) { DisplayName = name; }
    }

    public class SavedViewpoint : SavedItem
    {
        public SavedViewpoint(Viewpoint viewpoint) { Viewpoint = viewpoint; }
        public Viewpoint Viewpoint { get; set; }
        public bool ContainsVisibilityOverrides { get; set; }
        public bool ContainsAppearanceOverrides { get; set; }
        /// <summary>Items the viewpoint hides (its visibility overrides).</summary>
        public ModelItemCollection HiddenItems { get; } = new ModelItemCollection();
        public VisibilityOverrides GetVisibilityOverrides() => new VisibilityOverrides(HiddenItems);
        /// <summary>The colour/transparency overrides the viewpoint holds.</summary>
        public List<MaterialOverride> AppearanceOverrides { get; } = new List<MaterialOverride>();
        public AppearanceOverrides GetAppearanceOverrides() => new AppearanceOverrides(AppearanceOverrides);
        public bool HasRedlines { get; set; }
    }

    public class SelectionSet : SavedItem
    {
        public SelectionSet(ModelItemCollection items) { ExplicitModelItems = items; }
        public SelectionSet(Search search) { Search = search; }
        public ModelItemCollection ExplicitModelItems { get; }
        public Search Search { get; }
        public bool HasExplicitModelItems => ExplicitModelItems != null;
        public bool HasSearch => Search != null;
        public ModelItemCollection GetSelectedItems(Document doc) =>
            ExplicitModelItems ?? Search?.FindAll(doc, false) ?? new ModelItemCollection();
    }

    public enum CommentStatus { New, Active, Approved, Resolved }

    public class Comment
    {
        public Comment(string body, CommentStatus status) : this(body, status, Environment.UserName) { }
        public Comment(string body, CommentStatus status, string author) { Body = body; Status = status; Author = author; CreationDate = DateTime.Now; }
        public string Body { get; set; }
        public string Author { get; set; }
        public CommentStatus Status { get; set; }
        public DateTime CreationDate { get; set; }
        public int Id { get; set; }
    }

    public class CommentCollection : Collection<Comment>
    {
        public void CopyFrom(IEnumerable<Comment> comments) { var l = comments.ToList(); Clear(); AddRange(l); }
        public void AddRange(IEnumerable<Comment> comments) { foreach (var c in comments.ToList()) Add(c); }
    }

    /// <summary>Items a search starts from or a clash side holds: explicit items, or all the document's roots.</summary>
    public class Selection
    {
        readonly ModelItemCollection items = new ModelItemCollection();
        public Selection() { }
        public Selection(IEnumerable<ModelItem> items) { this.items.AddRange(items); }
        public bool IsAll { get; private set; }
        public bool IsEmpty => !IsAll && items.Count == 0;
        public int Count => items.Count;
        public void SelectAll() { IsAll = true; items.Clear(); }
        public void Clear() { IsAll = false; items.Clear(); }
        public void CopyFrom(IEnumerable<ModelItem> source) { IsAll = false; items.CopyFrom(source.ToList()); }
        public ModelItemCollection GetSelectedItems() => GetSelectedItems(Application.ActiveDocument);
        public ModelItemCollection GetSelectedItems(Document doc) =>
            IsAll ? new ModelItemCollection(doc?.Models.RootItems ?? Enumerable.Empty<ModelItem>()) : new ModelItemCollection(items);
    }

    public class PickItemResult
    {
        public ModelItem ModelItem { get; set; }
        public Point3D Point { get; set; }
    }

    public enum ViewpointProjection { Perspective, Orthographic }
    public enum ViewpointRenderStyle { FullRender, Shaded, Wireframe, HiddenLine }
    public enum ViewChange { JumpTo, TakeControl, Animated }

    /// <summary>A camera: position, rotation (the camera looks down its -Z, up is its +Y) and field.</summary>
    public class Viewpoint
    {
        public Point3D Position { get; set; } = new Point3D();
        public Rotation3D Rotation { get; set; } = Rotation3D.Identity;
        public ViewpointProjection Projection { get; set; } = ViewpointProjection.Perspective;
        public double HeightField { get; set; } = Math.PI / 4;
        public double AspectRatio { get; set; } = 1;
        public double FocalDistance { get; set; } = 1;
        public ViewpointRenderStyle RenderStyle { get; set; } = ViewpointRenderStyle.FullRender;
        public bool HasFocalDistance => true;
        public Viewpoint CreateCopy() => (Viewpoint)MemberwiseClone();
        public Vector3D Direction => Rotation.Apply(new Vector3D(0, 0, -1));
        public Vector3D Up => Rotation.Apply(new Vector3D(0, 1, 0));
        public void AlignDirection(Vector3D direction)
        {
            var d = new UnitVector3D(direction);
            Rotation = Rotation3D.Multiply(new Rotation3D(new UnitVector3D(Direction), d), Rotation);
        }
        public void AlignUp(Vector3D up)
        {
            // Turn about the view direction so the camera's up lies in the plane of direction and up.
            var d = new UnitVector3D(Direction);
            var wanted = up.Subtract(d.Multiply(up.Dot(d)));
            if (wanted.Length < 1e-12) return;
            Rotation = Rotation3D.Multiply(new Rotation3D(new UnitVector3D(Up), new UnitVector3D(wanted)), Rotation);
        }
        public void PointAt(Point3D target) => AlignDirection(target.Subtract(Position));
    }

    public class View
    {
        readonly Document document;
        public View(Document document) { this.document = document; }
        public string ClippingPlanes { get; private set; } = "";
        public string GetClippingPlanes() => ClippingPlanes;
        public bool TrySetClippingPlanes(string planes) { ClippingPlanes = planes ?? ""; return true; }
        public Viewpoint CreateViewpointCopy() => document.CurrentViewpoint.Value.CreateCopy();
        public void CopyViewpointFrom(Viewpoint viewpoint, ViewChange change) => document.CurrentViewpoint.CopyFrom(viewpoint);
        public void RequestDelayedRedraw(ViewRedrawRequests requests) { }
        public int Width { get; set; } = 800;
        public int Height { get; set; } = 600;
        /// <summary>An image of the view: the visible items' boxes seen from above, in their colours.</summary>
        public System.Drawing.Bitmap GenerateImage(ImageGenerationStyle style, int width, int height)
        {
            var bmp = new System.Drawing.Bitmap(width, height);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.White);
                var all = document.GetBoundingBox(true);
                if (!all.IsEmpty)
                {
                    double sx = width / Math.Max(1e-9, all.Size.X), sy = height / Math.Max(1e-9, all.Size.Y), s = Math.Min(sx, sy);
                    foreach (var i in document.Models.RootItemDescendantsAndSelf.Where(i => i.HasGeometry && !i.IsHidden))
                    {
                        var b = i.Geometry.BoundingBox; var c = i.Geometry.ActiveColor;
                        using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb((int)(c.R * 255), (int)(c.G * 255), (int)(c.B * 255))))
                            g.FillRectangle(brush, (float)((b.Min.X - all.Min.X) * s), (float)(height - (b.Max.Y - all.Min.Y) * s), (float)Math.Max(1, b.Size.X * s), (float)Math.Max(1, b.Size.Y * s));
                    }
                }
            }
            return bmp;
        }

        /// <summary>The item under a pixel: the stand-in takes the nearest visible geometry to the camera along the view direction.</summary>
        public PickItemResult PickItemFromPoint(int x, int y)
        {
            var vp = document.CurrentViewpoint.Value;
            var items = document.Models.RootItemDescendantsAndSelf.Where(i => i.HasGeometry && !i.IsHidden).ToList();
            if (items.Count == 0) return null;
            var dir = vp.Direction.Normalize();
            var hit = items.Where(i => i.BoundingBox().Center.Subtract(vp.Position).Dot(dir) > 0)
                .OrderBy(i => i.BoundingBox().Center.Subtract(vp.Position).Cross(dir).Length).FirstOrDefault();
            return hit == null ? null : new PickItemResult { ModelItem = hit, Point = hit.BoundingBox().Center };
        }
        public PickItemResult PickItemFromRectangle(int x, int y, int width, int height) => PickItemFromPoint(x + width / 2, y + height / 2);
    }

    [Flags] public enum ViewRedrawRequests { None = 0, Render = 1, All = 3 }
    public enum ImageGenerationStyle { Scene, SceneAndOverlay }

    /// <summary>A group of document changes (the stand-in applies them at once; Commit is a mark).</summary>
    public class Transaction : IDisposable
    {
        public Transaction(Document document, string name) { Document = document; Name = name; }
        public Document Document { get; }
        public string Name { get; }
        public bool IsCommitted { get; private set; }
        public void Commit() => IsCommitted = true;
        public void Dispose() { }
    }

    public enum SearchConditionComparison { Equal, NotEqual, Contains, HasProperty, HasCategory, DisplayStringContains, DisplayStringWildcard }

    [Flags] public enum SearchConditionOptions { None = 0, IgnoreNames = 1, IgnoreDisplayNames = 2, IgnoreStringValueCase = 4, IgnoreNameCase = 8, Tokens = 16 }

    /// <summary>A condition on a property (category and property by name or display name).</summary>
    public class SearchCondition
    {
        public SearchCondition() { }
        /// <summary>category and property by their internal names (display names when options ignore names); Tokens compares named constants by name.</summary>
        public SearchCondition(NamedConstant category, NamedConstant property, SearchConditionOptions options, SearchConditionComparison comparison, VariantData value)
        {
            ByDisplayName = (options & SearchConditionOptions.IgnoreNames) != 0;
            CategoryName = ByDisplayName ? category?.DisplayName : category?.Name;
            PropertyName = ByDisplayName ? property?.DisplayName : property?.Name;
            Options = options; Comparison = comparison; Value = value;
        }
        public string CategoryName { get; private set; }
        public string PropertyName { get; private set; }
        public bool ByDisplayName { get; private set; }
        public SearchConditionComparison Comparison { get; private set; } = SearchConditionComparison.HasCategory;
        public VariantData Value { get; private set; }
        public SearchConditionOptions Options { get; private set; }

        /// <summary>A condition from its parts (what HasCategory/HasProperty and CompareWith make).</summary>
        public static SearchCondition Create(string category, string property, bool byDisplayName, SearchConditionComparison comparison, VariantData value, SearchConditionOptions options) =>
            new SearchCondition { CategoryName = category, PropertyName = property, ByDisplayName = byDisplayName, Comparison = comparison, Value = value, Options = options };
        public static SearchCondition HasCategoryByName(string category) => new SearchCondition { CategoryName = category };
        public static SearchCondition HasCategoryByDisplayName(string category) => new SearchCondition { CategoryName = category, ByDisplayName = true };
        public static SearchCondition HasPropertyByName(string category, string property) => new SearchCondition { CategoryName = category, PropertyName = property, Comparison = SearchConditionComparison.HasProperty };
        public static SearchCondition HasPropertyByDisplayName(string category, string property) => new SearchCondition { CategoryName = category, PropertyName = property, ByDisplayName = true, Comparison = SearchConditionComparison.HasProperty };
        public SearchCondition EqualValue(VariantData value) => With(SearchConditionComparison.Equal, value);
        public SearchCondition CompareWith(SearchConditionComparison comparison, VariantData value) => With(comparison, value);
        public SearchCondition DisplayStringContains(string s) => With(SearchConditionComparison.DisplayStringContains, VariantData.FromDisplayString(s));
        public SearchCondition DisplayStringWildcard(string s) => With(SearchConditionComparison.DisplayStringWildcard, VariantData.FromDisplayString(s));
        public SearchCondition IgnoreStringValueCase() { var c = (SearchCondition)MemberwiseClone(); c.Options |= SearchConditionOptions.IgnoreStringValueCase; return c; }
        SearchCondition With(SearchConditionComparison comparison, VariantData value) { var c = (SearchCondition)MemberwiseClone(); c.Comparison = comparison; c.Value = value; return c; }

        public bool Matches(ModelItem item)
        {
            var cat = ByDisplayName ? item.PropertyCategories.FindCategoryByDisplayName(CategoryName) : item.PropertyCategories.FindCategoryByName(CategoryName);
            if (cat == null) return false;
            if (PropertyName == null) return true;
            var p = ByDisplayName ? cat.FindPropertyByDisplayName(PropertyName) : cat.FindPropertyByName(PropertyName);
            if (p == null) return false;
            var ic = (Options & SearchConditionOptions.IgnoreStringValueCase) != 0 ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            bool tokens = (Options & SearchConditionOptions.Tokens) != 0 && p.Value?.DataType == VariantDataType.NamedConstant && Value?.DataType == VariantDataType.NamedConstant;
            var have = tokens ? p.Value.ToNamedConstant().Name : p.Value?.ToDisplayString() ?? "";
            var want = tokens ? Value.ToNamedConstant().Name : Value?.ToDisplayString() ?? "";
            switch (Comparison)
            {
                case SearchConditionComparison.HasProperty: return true;
                case SearchConditionComparison.Equal: return string.Equals(have, want, ic);
                case SearchConditionComparison.NotEqual: return !string.Equals(have, want, ic);
                case SearchConditionComparison.Contains:
                case SearchConditionComparison.DisplayStringContains: return have.IndexOf(want, ic) >= 0;
                case SearchConditionComparison.DisplayStringWildcard:
                    return System.Text.RegularExpressions.Regex.IsMatch(have, "^" + System.Text.RegularExpressions.Regex.Escape(want).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                        ic == StringComparison.OrdinalIgnoreCase ? System.Text.RegularExpressions.RegexOptions.IgnoreCase : System.Text.RegularExpressions.RegexOptions.None);
            }
            return false;
        }
    }

    public class SearchConditionCollection : Collection<SearchCondition> { }

    [Flags] public enum SearchLocations { None = 0, Self = 1, Descendants = 2, DescendantsAndSelf = 3, Items = 4 }

    /// <summary>Finds items: every condition of one of the groups matches (groups are OR'd).</summary>
    public class Search
    {
        public Selection Selection { get; } = new Selection();
        public SearchConditionCollection SearchConditions { get; } = new SearchConditionCollection();
        public List<List<SearchCondition>> ConditionGroups { get; } = new List<List<SearchCondition>>();
        public SearchLocations Locations { get; set; } = SearchLocations.DescendantsAndSelf;
        public bool PruneBelowMatch { get; set; }
        public void SelectAll() { }
        public ModelItemCollection FindAll(Document doc, bool firstOnly)
        {
            var roots = Selection.IsEmpty ? doc.Models.RootItems : (IEnumerable<ModelItem>)Selection.GetSelectedItems(doc);
            var groups = ConditionGroups.Count > 0 ? ConditionGroups : new List<List<SearchCondition>> { SearchConditions.ToList() };
            var found = roots.SelectMany(r => (Locations & SearchLocations.DescendantsAndSelf) == SearchLocations.Self ? new[] { r } : (Locations & SearchLocations.DescendantsAndSelf) == SearchLocations.Descendants ? r.Descendants.ToArray() : r.DescendantsAndSelf.ToArray())
                .Where(i => groups.Any(g => g.All(c => c.Matches(i))));
            return new ModelItemCollection(firstOnly ? found.Take(1) : found);
        }
        public ModelItem FindFirst(Document doc, bool cached) => FindAll(doc, true).FirstOrDefault();
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public class DocumentModels : Collection<Model>
    {
        readonly Document document;
        public DocumentModels(Document document) { this.document = document; }
        /// <summary>Raised (sender: the document) when models are added or removed.</summary>
        public event EventHandler CollectionChanged;
        protected override void RemoveItem(int index) { base.RemoveItem(index); CollectionChanged?.Invoke(document, EventArgs.Empty); }
        protected override void ClearItems() { base.ClearItems(); CollectionChanged?.Invoke(document, EventArgs.Empty); }
        public Document Document => document;
        public ModelItemEnumerableCollection RootItems => new ModelItemEnumerableCollection(this.Select(m => m.RootItem).ToList());
        public ModelItemEnumerableCollection RootItemDescendantsAndSelf => new ModelItemEnumerableCollection(this.SelectMany(m => m.RootItem.DescendantsAndSelf).ToList());
        public Model First => Count > 0 ? this[0] : null;
        protected override void InsertItem(int index, Model item) { item.Document = document; base.InsertItem(index, item); CollectionChanged?.Invoke(document, EventArgs.Empty); }

        /// <summary>The temporary (session) colour and transparency overrides, per item.</summary>
        public Dictionary<ModelItem, Color> TemporaryColors { get; } = new Dictionary<ModelItem, Color>();
        public Dictionary<ModelItem, double> TemporaryTransparencies { get; } = new Dictionary<ModelItem, double>();
        public void OverrideTemporaryColor(IEnumerable<ModelItem> items, Color color) { foreach (var i in items) TemporaryColors[i] = color; }
        public void OverrideTemporaryTransparency(IEnumerable<ModelItem> items, double t) { foreach (var i in items) TemporaryTransparencies[i] = t; }
        public void OverridePermanentColor(IEnumerable<ModelItem> items, Color color) { foreach (var i in items) if (i.Geometry != null) i.Geometry.PermanentColor = i.Geometry.ActiveColor = color; }
        public void OverridePermanentTransparency(IEnumerable<ModelItem> items, double t) { foreach (var i in items) if (i.Geometry != null) i.Geometry.PermanentTransparency = i.Geometry.ActiveTransparency = t; }
        public void ResetAllTemporaryMaterials() { TemporaryColors.Clear(); TemporaryTransparencies.Clear(); }
        public void ResetAllPermanentMaterials() { foreach (var i in RootItemDescendantsAndSelf) if (i.Geometry != null) { i.Geometry.PermanentColor = i.Geometry.ActiveColor = i.Geometry.OriginalColor; i.Geometry.ActiveTransparency = i.Geometry.OriginalTransparency; } }
        public void SetHidden(IEnumerable<ModelItem> items, bool hidden) { foreach (var i in items) i.IsHidden = hidden; }
        public void ResetAllHidden() { foreach (var i in RootItemDescendantsAndSelf) i.IsHidden = false; }

        /// <summary>The path of child indices from the model's root down to item, led by the model's index.</summary>
        public Collection<int> CreateIndexPath(ModelItem item)
        {
            var path = new List<int>();
            for (var i = item; i != null; i = i.Parent)
            {
                if (i.Parent == null) { path.Add(IndexOf(this.FirstOrDefault(m => m.RootItem == i))); break; }
                path.Add(i.Parent.Children.ToList().IndexOf(i));
            }
            path.Reverse();
            return new Collection<int>(path);
        }
    }

    public class DocumentCurrentSelection
    {
        public ModelItemCollection SelectedItems { get; } = new ModelItemCollection();
        public bool IsEmpty => SelectedItems.Count == 0;
        public event EventHandler Changed;
        public void Clear() { SelectedItems.Clear(); Changed?.Invoke(this, EventArgs.Empty); }
        public void Add(ModelItem item) { SelectedItems.Add(item); Changed?.Invoke(this, EventArgs.Empty); }
        public void AddRange(IEnumerable<ModelItem> items) { SelectedItems.AddRange(items); Changed?.Invoke(this, EventArgs.Empty); }
        public void CopyFrom(IEnumerable<ModelItem> items) { SelectedItems.CopyFrom(items.ToList()); Changed?.Invoke(this, EventArgs.Empty); }
        public void SelectAll(Document doc) => CopyFrom(doc.Models.RootItems);
    }

    public class DocumentSelectionSets
    {
        public FolderItem RootItem { get; } = new FolderItem("Sets");
        public Dictionary<SelectionSet, Guid> Ids { get; } = new Dictionary<SelectionSet, Guid>();
        public void AddCopy(SavedItem item) => RootItem.Children.Add(item.CreateCopy());
        public void AddCopy(GroupItem parent, SavedItem item) => parent.Children.Add(item.CreateCopy());
    }

    public class DocumentSavedViewpoints
    {
        public FolderItem RootItem { get; } = new FolderItem("Viewpoints");
        SavedViewpoint current;
        public event EventHandler CurrentSavedViewpointChanged;
        public SavedViewpoint CurrentSavedViewpoint
        {
            get => current;
            set { current = value; CurrentSavedViewpointChanged?.Invoke(this, EventArgs.Empty); }
        }
        /// <summary>A viewpoint holding the current view, the hidden items and the colour overrides.</summary>
        public SavedViewpoint CaptureRuntimeOverrides()
        {
            var doc = Application.ActiveDocument;
            var svp = new SavedViewpoint(doc.CurrentViewpoint.Value.CreateCopy()) { DisplayName = "Runtime", ContainsVisibilityOverrides = true, ContainsAppearanceOverrides = true };
            svp.HiddenItems.AddRange(doc.Models.RootItemDescendantsAndSelf.Where(i => i.IsHidden));
            foreach (var i in doc.Models.RootItemDescendantsAndSelf)
                if (i.Geometry != null && (!i.Geometry.PermanentColor.Equals(i.Geometry.OriginalColor) || i.Geometry.PermanentTransparency != i.Geometry.OriginalTransparency))
                    svp.AppearanceOverrides.Add(new MaterialOverride(i, i.Geometry.PermanentColor, i.Geometry.PermanentTransparency));
            return svp;
        }
        public void AddCopy(SavedItem item) => RootItem.Children.Add(item.CreateCopy());
        public IEnumerable<SavedItem> Descendants => Walk(RootItem);
        static IEnumerable<SavedItem> Walk(GroupItem g) { foreach (var c in g.Children) { yield return c; if (c is GroupItem cg) foreach (var d in Walk(cg)) yield return d; } }
    }

    public class DocumentCurrentViewpoint
    {
        public Viewpoint Value { get; private set; } = new Viewpoint();
        public static explicit operator Viewpoint(DocumentCurrentViewpoint current) => current.Value.CreateCopy();
        public event EventHandler Changed;
        public void CopyFrom(Viewpoint viewpoint) { Value = viewpoint.CreateCopy(); Changed?.Invoke(this, EventArgs.Empty); }
    }
}
