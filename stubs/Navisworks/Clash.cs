// Stand-in for the Navisworks Clash API (Autodesk.Navisworks.Clash.dll, namespace
// Autodesk.Navisworks.Api.Clash): clash tests and their results (grouped or not) held in memory per
// document; running a test finds the item pairs of its two selections whose boxes overlap.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Autodesk.Navisworks.Api.Clash
{
    public static class DocumentExtensions
    {
        public static DocumentClash GetClash(this Document document)
        {
            if (document == null) return null;
            if (!(document.Clash is DocumentClash c)) document.Clash = c = new DocumentClash(document);
            return c;
        }
    }

    public class DocumentClash
    {
        public DocumentClash(Document document) { Document = document; TestsData = new DocumentClashTests(this); }
        public Document Document { get; }
        public DocumentClashTests TestsData { get; }
    }

    public interface IClashResult
    {
        ClashResultStatus Status { get; }
        string AssignedTo { get; }
        BoundingBox3D BoundingBox { get; }
        Point3D Center { get; }
        CommentCollection Comments { get; }
    }

    public class DocumentClashTests
    {
        readonly DocumentClash owner;
        public DocumentClashTests(DocumentClash owner) { this.owner = owner; Tests = new GroupItem { DisplayName = "Tests" }.Children; }
        public SavedItemCollection Tests { get; }
        public event EventHandler Changed;
        void Raise() => Changed?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// This stub adds the given test object itself to Tests, whereas Navisworks stores a copy,
        /// so later changes made through the passed-in test are seen here but would not be seen in
        /// Navisworks.
        /// </summary>
        public void TestsAddCopy(ClashTest test) { Tests.Add(test); Raise(); }
        public void TestsClear() { Tests.Clear(); Raise(); }

        public SavedItem ResolveGuid(Guid guid)
        {
            foreach (var t in Tests)
            {
                if (t.Guid == guid) return t;
                if (t is GroupItem g) { var f = Find(g, guid); if (f != null) return f; }
            }
            return null;
        }
        static SavedItem Find(GroupItem g, Guid guid)
        {
            foreach (var c in g.Children)
            {
                if (c.Guid == guid) return c;
                if (c is GroupItem sub) { var f = Find(sub, guid); if (f != null) return f; }
            }
            return null;
        }

        public void TestsEditResultStatus(IClashResult result, ClashResultStatus status)
        {
            if (result is ClashResult r) r.Status = status;
            else if (result is ClashResultGroup g) g.Status = status;
            Raise();
        }

        public void TestsEditResultAssignedTo(IClashResult result, string assignedTo)
        {
            if (result is ClashResult r) r.AssignedTo = assignedTo;
            else if (result is ClashResultGroup g) g.AssignedTo = assignedTo;
            Raise();
        }

        public void TestsEditResultComments(IClashResult result, CommentCollection comments)
        {
            var target = ((SavedItem)result).Comments;
            var copy = comments.ToList();
            target.Clear();
            foreach (var c in copy) target.Add(c);
            Raise();
        }

        /// <summary>Runs a test: every pair (item of A with geometry, item of B with geometry) whose
        /// boxes overlap within the tolerance is a result; results already there keep their status.</summary>
        public void TestsRunTest(ClashTest test)
        {
            var doc = owner.Document;
            // This stub ignores the test type, the primitive types and the self-intersect setting
            // of both selections, whereas Navisworks checks the actual geometry according to those
            // settings.
            var a = test.SelectionA.Selection.GetSelectedItems().SelectMany(i => i.DescendantsAndSelf).Where(i => i.HasGeometry).Distinct().ToList();
            var b = test.SelectionB.Selection.GetSelectedItems().SelectMany(i => i.DescendantsAndSelf).Where(i => i.HasGeometry).Distinct().ToList();
            var old = test.Children.OfType<ClashResult>().ToList();
            var found = new List<ClashResult>();
            int n = 0;
            foreach (var x in a)
                foreach (var y in b)
                {
                    if (x == y) continue;
                    if (found.Any(r => r.Item1 == y && r.Item2 == x)) continue;
                    var bx = x.BoundingBox(); var by = y.BoundingBox();
                    var t = test.Tolerance;
                    var grown = new BoundingBox3D(new Point3D(bx.Min.X - t, bx.Min.Y - t, bx.Min.Z - t), new Point3D(bx.Max.X + t, bx.Max.Y + t, bx.Max.Z + t));
                    if (!grown.Intersects(by)) continue;
                    var prev = old.FirstOrDefault(r => r.Item1 == x && r.Item2 == y);
                    var overlap = new BoundingBox3D(
                        new Point3D(Math.Max(bx.Min.X, by.Min.X), Math.Max(bx.Min.Y, by.Min.Y), Math.Max(bx.Min.Z, by.Min.Z)),
                        new Point3D(Math.Min(bx.Max.X, by.Max.X), Math.Min(bx.Max.Y, by.Max.Y), Math.Min(bx.Max.Z, by.Max.Z)));
                    var r2 = prev ?? new ClashResult { DisplayName = "Clash" + (++n), Item1 = x, Item2 = y, CreatedTime = DateTime.Now };
                    if (prev != null) n++;
                    r2.BoundingBox = bx.Extend(by);
                    r2.Center = overlap.Center;
                    r2.Distance = -Math.Min(overlap.Max.X - overlap.Min.X, Math.Min(overlap.Max.Y - overlap.Min.Y, overlap.Max.Z - overlap.Min.Z));
                    found.Add(r2);
                }
            foreach (var r in old) if (!found.Contains(r)) r.Status = ClashResultStatus.Resolved;
            test.Children.Clear();
            foreach (var r in found) test.Children.Add(r);
            foreach (var r in old) if (!found.Contains(r)) test.Children.Add(r);
            test.LastRun = DateTime.Now;
            test.Status = ClashTestStatus.Ok;
            Raise();
        }
    }

    public class ClashSelection
    {
        public ClashSelection() { Selection = new Selection(); }
        public ClashSelection(IEnumerable<ModelItem> items) { Selection = new Selection(items); }
        public Selection Selection { get; set; }
        public bool SelfIntersect { get; set; }
        public PrimitiveTypes PrimitiveTypes { get; set; } = PrimitiveTypes.Triangles;
    }

    public enum ClashTestType { Hard, HardConservative, Clearance, Duplicates, Custom }
    public enum ClashTestStatus { New, Ok, Old, Partial, Failed }
    public enum ClashResultStatus { New, Active, Reviewed, Approved, Resolved }

    public class ClashTest : GroupItem
    {
        public ClashTestType TestType { get; set; }
        public double Tolerance { get; set; }
        public ClashSelection SelectionA { get; set; } = new ClashSelection();
        public ClashSelection SelectionB { get; set; } = new ClashSelection();
        public ClashTestStatus Status { get; set; } = ClashTestStatus.New;
        public DateTime? LastRun { get; set; }
    }

    public class ClashResult : SavedItem, IClashResult
    {
        public ModelItem Item1 { get; set; }
        public ModelItem Item2 { get; set; }
        public ClashResultStatus Status { get; set; } = ClashResultStatus.New;
        public string AssignedTo { get; set; }
        public string ApprovedBy { get; set; }
        public DateTime? ApprovedTime { get; set; }
        public DateTime? CreatedTime { get; set; }
        public Point3D Center { get; set; }
        public BoundingBox3D BoundingBox { get; set; }
        public double Distance { get; set; }
        public Viewpoint Viewpoint { get; set; }
        public ModelItemCollection Selection1 => new ModelItemCollection(Item1 == null ? new ModelItem[0] : new[] { Item1 });
        public ModelItemCollection Selection2 => new ModelItemCollection(Item2 == null ? new ModelItem[0] : new[] { Item2 });
    }

    public class ClashResultGroup : GroupItem, IClashResult
    {
        public ClashResultStatus Status { get; set; } = ClashResultStatus.New;
        public string AssignedTo { get; set; }
        public bool HasRedlines { get; set; }
        public BoundingBox3D BoundingBox
        {
            get { BoundingBox3D b = null; foreach (var r in Children.OfType<ClashResult>()) b = b == null ? r.BoundingBox : b.Extend(r.BoundingBox); return b; }
        }
        public Point3D Center => BoundingBox?.Center;
        public Viewpoint Viewpoint { get; set; }
    }
}
