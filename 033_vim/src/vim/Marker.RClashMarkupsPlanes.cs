/*
 * Wraps the serialized marker records from SMarker in mostly immutable runtime objects and
 * converts them back. Each wrapper's constructor or New reads from the SMarker form, and its
 * create method builds the SMarker (or vim.Plane) form again. RClash and RClashItem read flags
 * packed into a state bit field, and they map clash centers and contact points through the
 * project's bind transforms into viewer coordinates. Plane keeps a world plane and an optional
 * bind plane, and it converts between them with MarkerAPI.BindTransform, choosing the path by
 * MarkerAPI.IsLocalCoordSystem and by whether a valid bind exists. The IsEquals helpers compare
 * field by field and treat a null list like an empty one; PhaseSelect and Pin convert back through
 * create first, so the SMarker rules decide equality.
 */
#pragma warning disable 612
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using Evvirel.Clashes;
using vim;
#pragma warning restore 612

namespace vim
{
    public partial class Marker
    {
        // RClash is a Evvirel Clash.
        public class RClash
        {
            /// <summary>
            /// Keeps the record and builds one RClashItem wrapper per entry of its items list, in
            /// the same order. When the record has no items list, Items stays null rather than
            /// empty.
            /// </summary>
            public RClash(SMarker.RClash rhs)
            {
                s = rhs;
                if (s.items != null)
                {
                    Items = new List<RClashItem>(s.items.Count);
                    foreach (var k in s.items)
                        Items.Add(new RClashItem(k));
                }
            }
            /// <summary>
            /// Null-tolerant factory: a null record gives a null wrapper, whereas the constructor
            /// would fail when it dereferences s.items.
            /// </summary>
            public static RClash New(SMarker.RClash s)
            {
                if (s == null)
                    return null;
                return new RClash(s);
            }

            /// <summary>
            /// Flags are bits of the record's state field: bit value 1 gives IsManul and 2 gives
            /// IsSingleClash. For example, state 3 sets both and state 2 sets only the second.
            /// </summary>
            public bool IsManul => (s.state & 1L) != 0;
            public bool IsSingleClash => (s.state & 2L) != 0;
            public Guid GUID => s.GUID;
            public string Name => s.Name;
            public long Number => s.Number;
            public string TestName => s.test;
            public Guid TestGUID => s.testGUID;
            public int ColorSelectionA => s.ColorSelectionA;
            public int ColorSelectionB => s.ColorSelectionB;
            public int ColorResolvedIgnored => s.ColorResolvedIgnored;
            /// <summary>
            /// Null when the record had no items list, so callers must check it before iterating.
            /// </summary>
            public List<RClashItem> Items { get; private set; }

            /// <summary>
            /// Calls Reset on each item wrapper's slots member and leaves the underlying record
            /// untouched; a null Items list is skipped.
            /// </summary>
            public void ResetEntitiesCache()
            {
                if (Items != null)
                {
                    foreach (var item in Items)
                    {
                        item.slots.Reset();
                    }
                }
            }
            /// <summary>
            /// Averages every contributing point: one center per item plus each contact point of
            /// that item, all in viewer coordinates from RClashItem. For example, two items where
            /// the first has two contacts give four points, so the sum is divided by four. With no
            /// items, the default-constructed vector is returned undivided.
            /// </summary>
            public Vector3d GetCenter(ralveto.Project project)
            {
                Vector3d res = new Vector3d();
                int count = 0;
                if (Items?.Count > 0)
                {
                    foreach (var Item in Items)
                    {
                        res += Item.GetCenter(project);
                        count++;

                        // GetContacts returns null when an item has no contacts, which is why the
                        // count test uses the null-conditional form.
                        var contacts = Item.GetContacts(project);
                        if (contacts?.Count > 0)
                        {
                            foreach (var contact in contacts)
                            {
                                res += contact;
                                count++;
                            }
                        }
                    }
                }
                if (count > 0)
                    res /= count;
                return res;
            }

            /// <summary>
            /// Decides whether two clashes would look the same in a screenshot. Only the GUID, the
            /// three color settings and the items (compared position by position with
            /// RClashItem.IsEqualsForScreenshot) matter, so differences in name, number, state or
            /// test are ignored. Two nulls are equal; one null is not.
            /// </summary>
            public static bool IsEqualsForScreenshot(RClash c0, RClash c1)
            {
                if (c0 == null && c1 == null)
                    return true;
                if (c0 == null || c1 == null)
                    return false;
                if (c0.GUID != c1.GUID)
                    return false;
                if (c0.ColorSelectionA != c1.ColorSelectionA)
                    return false;
                if (c0.ColorSelectionB != c1.ColorSelectionB)
                    return false;
                if (c0.ColorResolvedIgnored != c1.ColorResolvedIgnored)
                    return false;
                // A null items list and an empty one count as the same. If c0 has none, the result
                // depends only on whether c1 also has none.
                if (c0.s.items == null || c0.s.items.Count == 0)
                {
                    if (c1.s.items == null || c1.s.items.Count == 0)
                        return true;
                    else
                        return false;
                }
                // Reached only when c0 has items, so this returns false whenever c1 has none.
                if (c1.s.items == null || c1.s.items.Count == 0)
                {
                    if (c0.s.items == null || c0.s.items.Count == 0)
                        return true;
                    else
                        return false;
                }
                if (c0.s.items.Count != c1.s.items.Count)
                    return false;
               
                // The counts are equal here, so indexing c1 with the same bound stays in range.
                // Items are matched by position, so the same items in another order compare
                // unequal.
                int first_size = c0.s.items.Count;
                
                for (int i = 0; i < first_size; ++i)
                {
                    var item0 = c0.s.items[i];
                    var item1 = c1.s.items[i];
                    if (!RClashItem.IsEqualsForScreenshot(ref item0, ref item1))
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Compares every header field of two records, including the whole state bit field,
            /// with ordinal string comparison for Name and test. Both arguments must be non-null
            /// because they are dereferenced at once. Pass checkItems false to compare headers
            /// only; the RClash overloads do that and then compare the items themselves.
            /// </summary>
            public static bool IsEquals(SMarker.RClash c0, SMarker.RClash c1, bool checkItems = true)
            {
                if (c0.state != c1.state)
                    return false;
                if (c0.GUID != c1.GUID)
                    return false;
                if (!string.Equals(c0.Name, c1.Name))
                    return false;
                if (c0.Number != c1.Number)
                    return false;
                if (!string.Equals(c0.test, c1.test))
                    return false;
                if (c0.testGUID != c1.testGUID)
                    return false;
                if (c0.ColorSelectionA != c1.ColorSelectionA)
                    return false;
                if (c0.ColorSelectionB != c1.ColorSelectionB)
                    return false;
                if (c0.ColorResolvedIgnored != c1.ColorResolvedIgnored)
                    return false;
                // Same item rule as elsewhere: null equals empty, and otherwise the items must
                // match one by one, in order, with RClashItem.IsEquals.
                if (checkItems)
                {
                    if (c0.items == null || c0.items.Count == 0)
                    {
                        if (c1.items == null || c1.items.Count == 0)
                            return true;
                        else
                            return false;
                    }
                    if (c1.items == null || c1.items.Count == 0)
                    {
                        if (c0.items == null || c0.items.Count == 0)
                            return true;
                        else
                            return false;
                    }
                    if (c0.items.Count != c1.items.Count)
                        return false;
                    int first_size = c0.items.Count;
                    for (int i = 0; i < first_size; ++i)
                    {
                        var item0 = c0.items[i];
                        var item1 = c1.items[i];
                        if (!RClashItem.IsEquals(ref item0, ref item1))
                            return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Null-safe variant for two wrappers. It compares headers through the record overload
            /// with items off, then the wrapped records' item lists, so it gives the same answer as
            /// comparing c0.s and c1.s with checkItems true.
            /// </summary>
            public static bool IsEquals(RClash c0, RClash c1)
            {
                if (c0 == null && c1 == null)
                    return true;
                if (c0 == null || c1 == null)
                    return false;
                if (!IsEquals(c0.s, c1.s, false))
                    return false;

                // Reads the records' own items lists, s.items, not the Items wrappers built in the
                // constructor.
                if (c0.s.items == null || c0.s.items.Count == 0)
                {
                    if (c1.s.items == null || c1.s.items.Count == 0)
                        return true;
                    else
                        return false;
                }
                if (c1.s.items == null || c1.s.items.Count == 0)
                {
                    if (c0.s.items == null || c0.s.items.Count == 0)
                        return true;
                    else
                        return false;
                }
                if (c0.s.items.Count != c1.s.items.Count)
                    return false;
                int first_size = c0.s.items.Count;
                for (int i = 0; i < first_size; ++i)
                {
                    var item0 = c0.s.items[i];
                    var item1 = c1.s.items[i];
                    if (!RClashItem.IsEquals(ref item0, ref item1))
                        return false;
                }
                return true;
            }
            /// <summary>
            /// Compares a wrapper against a raw record under the same rules; only c1 is a record,
            /// so its items list is read directly.
            /// </summary>
            public static bool IsEquals(RClash c0, SMarker.RClash c1)
            {
                if (c0 == null && c1 == null)
                    return true;
                if (c0 == null || c1 == null)
                    return false;
                if (!IsEquals(c0.s, c1, false))
                    return false;
                if (c0.s.items == null || c0.s.items.Count == 0)
                {
                    if (c1.items == null || c1.items.Count == 0)
                        return true;
                    else
                        return false;
                }
                if (c1.items == null || c1.items.Count == 0)
                {
                    if (c0.s.items == null || c0.s.items.Count == 0)
                        return true;
                    else
                        return false;
                }
                if (c0.s.items.Count != c1.items.Count)
                    return false;
                int first_size = c0.s.items.Count;
                for (int i = 0; i < first_size; ++i)
                {
                    var item0 = c0.s.items[i];
                    var item1 = c1.items[i];
                    if (!RClashItem.IsEquals(ref item0, ref item1))
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Turns the wrapper back into its record. content starts as the wrapped record s, and
            /// when Items exists, its items list is replaced by one rebuilt in order from each
            /// wrapper's create. When Items is null, the record's items are left as they were.
            /// </summary>
            public SMarker.RClash create()
            {
                SMarker.RClash content = s;
                if (Items != null)
                {
                    content.items = new List<SMarker.RClashItem>(Items.Count);
                    foreach (var item in Items)
                        content.items.Add(item.create());
                }
                return content;
            }
         
            /// <summary>
            /// The wrapped record; every property above reads straight from it.
            /// </summary>
            private SMarker.RClash s;
        };

        // This is a pair with 2 clashing items, where A is the one that has created a marker. 
        public partial class RClashItem
        {
            public const float epsilon = 0.001f;
            /// <summary>
            /// Item flags use higher bits of the item's state field: 4 new, 8 clashing, 16
            /// approved, 32 user-defined view, 64 collide as first object. For example, state 24
            /// (8+16) is clashing and approved.
            /// </summary>
            public bool IsCollideAsFirstObject => (s.state & 64L) != 0;
            public bool IsNew =>  (s.state & 4L) != 0;
            public bool IsClashing => (s.state & 8L) != 0;
            public bool IsApproved => (s.state & 16L) != 0;
            public string ApprovedByEmail => s.ApprovedBy;
            public bool IsUserDefinedView => (s.state & 32L) != 0;

            /// <summary>
            /// Returns the item's center in viewer coordinates. The stored absolute point is the
            /// fallback. When object A's bind id is found in project.bind3D and has a transform,
            /// the bind-space center is moved by that transform instead. With no project, the
            /// absolute point is returned without viewer conversion.
            /// </summary>
            public Vector3d GetCenter(ralveto.Project project)
            {
                Vector3d result = s.center.Abs;
                if (project == null)
                    return result;
                // Only the A side's bind id forms the lookup key, so the B object's placement has
                // no effect on the result.
                ralveto.Project.PermanentInstanceCadPartId key = new ralveto.Project.PermanentInstanceCadPartId() { sceneBindUniqueId = (long)s.sceneBindUniqueIdA };
                if (project.bind3D.Find(key, out var guid))
                {
                    if (project.bind3D.GetTransform(guid, out var tr, false))
                        result = tr.TransformPoint(s.center.Bind);
                }
                // The viewer conversion is applied whether or not a transform was found.
                return project.bind3D.ConvertWorldToViewer(result);
            }
            /// <summary>
            /// Applies the same mapping as GetCenter to each contact point and returns null, not an
            /// empty list, when there are no contacts. The no-project branch still returns a new
            /// list of absolute points, and the transform is fetched again for every contact.
            /// </summary>
            public List<Vector3d> GetContacts(ralveto.Project project)
            {
                if (s.Contacts?.Count > 0)
                {
                    var res = new List<Vector3d>(s.Contacts.Count);
                    if (project == null)
                    {
                        foreach (var contact in s.Contacts)
                        {
                            res.Add(contact.Abs);
                        }
                    }
                    else
                    {
                        ralveto.Project.PermanentInstanceCadPartId key = new ralveto.Project.PermanentInstanceCadPartId() { sceneBindUniqueId = (long)s.sceneBindUniqueIdA };
                        bool b = project.bind3D.Find(key, out var guid);
                        foreach (var contact in s.Contacts)
                        {
                            var point = contact.Abs;
                            if (project.bind3D.GetTransform(guid, out var tr, false))
                            {
                                point = tr.TransformPoint(contact.Bind);
                            }
                            res.Add(project.bind3D.ConvertWorldToViewer(point));
                        }
                    }
                    return res;
                }
                return null;
            }
            /// <summary>
            /// Maps flags to a status: clashing and approved gives Approved, clashing alone gives
            /// Clashing, and anything not clashing is Resolved, even if the approved bit is set.
            /// </summary>
            public Evvirel.Clashes.ClashStatus Status
            {
                get
                {
                    if (IsClashing)
                    {
                        if (IsApproved)
                            return Evvirel.Clashes.ClashStatus.Approved;
                        return Evvirel.Clashes.ClashStatus.Clashing;
                    }
                    return Evvirel.Clashes.ClashStatus.Resolved;
                }
            }
        }
        
        public partial class Markup
        {
            public MarkupText text_data { get; private set; }
            public MarkupArrow arrow { get; private set; }
            public List<Vector2> points { get; private set; }
            public bool calloutBorder { get; private set; }

            /// <summary>
            /// Converts a record part by part. type is cast by numeric value, each optional
            /// sub-object is wrapped only when present and stays null otherwise, and points are
            /// copied in order into new Vector2 values.
            /// </summary>
            public Markup(SMarker.Markup s)
            {
                type = (MarkupType)s.type;
                if (s.rect != null)
                    rect = new MarkupRect(s.rect);
                if (s.fill != null)
                    fill = new MarkupFill(s.fill);
                if (s.stroke != null)
                    stroke = new MarkupStroke(s.stroke);
                if (s.text_data != null)
                    text_data = new MarkupText(s.text_data);
                if (s.arrow != null)
                    arrow = new MarkupArrow(s.arrow);
                if (s.points != null)
                {
                    int size = s.points.Count;
                    points = new List<Vector2>(size);
                    for(int i = 0; i<size; ++i)
                    {
                        points.Add(new Vector2(s.points[i]));
                    }
                }
                calloutBorder = s.calloutBorder;
            }

            /// <summary>
            /// Stores the given objects as they are. The points list is kept by reference, so later
            /// changes the caller makes to it show up here.
            /// </summary>
            public Markup(MarkupType type, MarkupRect rect, MarkupFill fill, MarkupStroke stroke, MarkupText text_data, MarkupArrow arrow, List<Vector2> points,bool calloutBorder=false)
            {
                this.type = type;
                this.rect = rect;
                this.fill = fill;
                this.stroke = stroke;
                this.text_data = text_data;
                this.arrow = arrow;
                this.points = points;
                this.calloutBorder = calloutBorder;
            }

            /// <summary>
            /// Builds a new record: each present sub-object is converted with its own create,
            /// absent ones stay null, and points are copied into new vim.Vector2 values. A null
            /// points list stays null rather than becoming empty, mirroring the converting
            /// constructor.
            /// </summary>
            public SMarker.Markup create()
            {
                SMarker.Markup content = new SMarker.Markup()
                {
                    type = (SMarker.MarkupType)type,
                    rect = rect != null ? rect.create() : null,
                    fill = fill != null ? fill.create() : null,
                    stroke = stroke != null ? stroke.create() : null,
                    text_data = text_data != null ? text_data.create() : null,
                    arrow = arrow != null ? arrow.create() : null
                };
                if (points != null)
                {
                    int size = points.Count;
                    content.points = new List<vim.Vector2>(size);
                    for (int i = 0; i < size; ++i)
                    {
                        content.points.Add(new vim.Vector2()
                            {
                                x = points[i].x,
                                y = points[i].y
                            });
                    }
                }
                content.calloutBorder = calloutBorder;
                return content;
            }
        }

        /// <summary>
        /// A rotated 2D rectangle given by center, size and rotation. create copies both vectors
        /// field by field into new vim.Vector2 values.
        /// </summary>
        public class MarkupRect
        {
            public Vector2 center { get; private set; }
            public Vector2 size { get; private set; }
            public float rotation { get; private set; }
            public MarkupRect(SMarker.MarkupRect s)
            {
                center = new Vector2(s.center);
                size = new Vector2(s.size);
                rotation = s.rotation;
            }
            public MarkupRect(Vector2 center, Vector2 size, float rotation)
            {
                this.center = center;
                this.size = size;
                this.rotation = rotation;
            }

            public SMarker.MarkupRect create()
            {
                SMarker.MarkupRect content = new SMarker.MarkupRect()
                {
                    center = new vim.Vector2() { x = center.x, y = center.y },
                    size = new vim.Vector2() { x = size.x, y = size.y },
                    rotation = rotation
                };
                return content;
            }
        }
        /// <summary>
        /// Fill color as an int plus opacity; conversion in both directions copies the two values
        /// unchanged.
        /// </summary>
        public class MarkupFill
        {
            public int color { get; private set; }
            public float opacity { get; private set; }
            public MarkupFill(SMarker.MarkupFill s)
            {
                color = s.color;
                opacity = s.opacity;
            }
            public MarkupFill(int color, float opacity)
            {
                this.color = color;
                this.opacity = opacity;
            }

            public SMarker.MarkupFill create()
            {
                SMarker.MarkupFill content = new SMarker.MarkupFill()
                {
                    color = color,
                    opacity = opacity
                };
                return content;
            }
        }
        /// <summary>
        /// Stroke color, thickness and a numeric line type, copied unchanged in both directions.
        /// </summary>
        public class MarkupStroke
        {
            public int color { get; private set; }
            public float thickness { get; private set; }
            public int type { get; private set; }
            public MarkupStroke(SMarker.MarkupStroke s)
            {
                color = s.color;
                thickness = s.thickness;
                type = s.type;
            }
            public MarkupStroke(int color, float thickness, int type)
            {
                this.color = color;
                this.thickness = thickness;
                this.type = type;
            }

            public SMarker.MarkupStroke create()
            {
                SMarker.MarkupStroke content = new SMarker.MarkupStroke()
                {
                    color = color,
                    thickness = thickness,
                    type = type
                };
                return content;
            }
        }
        /// <summary>
        /// alignment converts between MarkupAlignment and SMarker.MarkupAlignment by underlying
        /// number, so both enums must keep matching values.
        /// </summary>
        public class MarkupText
        {
            public string text { get; private set; }
            public int color { get; private set; }
            public float size { get; private set; }
            public MarkupAlignment alignment { get; private set; }
            public MarkupText(SMarker.MarkupText s)
            {
                text = s.text;
                color = s.color;
                size = s.size;
                alignment = (MarkupAlignment)s.alignment;
            }
            public MarkupText(string text, int color, float size, MarkupAlignment alignment)
            {
                this.text = text;
                this.color = color;
                this.size = size;
                this.alignment = alignment;
            }

            public SMarker.MarkupText create()
            {
                SMarker.MarkupText content = new SMarker.MarkupText()
                {
                    text = text,
                    color = color,
                    size = size,
                    alignment = (SMarker.MarkupAlignment)alignment
                };
                return content;
            }
        }
        /// <summary>
        /// Start and end points, size, and a numeric head type for each end; create copies the
        /// points field by field into new vim.Vector2 values.
        /// </summary>
        public class MarkupArrow
        {
            public Vector2 start { get; private set; }
            public Vector2 end { get; private set; }
            public float size { get; private set; }
            public int startType { get; private set; }
            public int endType { get; private set; }
            public MarkupArrow(SMarker.MarkupArrow s)
            {
                start = new Vector2(s.start);
                end = new Vector2(s.end);
                size = s.size;
                startType = s.startType;
                endType = s.endType;
            }
            public MarkupArrow(Vector2 start, Vector2 end, float size, int startType, int endType)
            {
                this.start = start;
                this.end = end;
                this.size = size;
                this.startType = startType;
                this.endType = endType;
            }
            public SMarker.MarkupArrow create()
            {
                SMarker.MarkupArrow content = new SMarker.MarkupArrow()
                {
                    start = new vim.Vector2() { x = start.x, y = start.y },
                    end = new vim.Vector2() { x = end.x, y = end.y },
                    size = size,
                    startType = startType,
                    endType = endType
                };
                return content;
            }
        }

        /// <summary>
        /// A plane in two frames: normal and dist in world coordinates, and, when IsExistBind is
        /// true, normalBind and distBind in bind coordinates. Being a struct, it is copied on
        /// assignment, so makeBind and ClearBind change only the variable they are called on.
        /// </summary>
        public struct Plane
        {
            // default coord system: world_coords
            public Vector3 normal { get; private set; }
            public float dist { get; private set; }
            // local: bind_coords
            public bool IsExistBind { get; private set; }
            public Vector3 normalBind { get; private set; }
            /// <summary>
            /// distBind is a double while dist is a float; the conversions below narrow to float
            /// whenever they write dist.
            /// </summary>
            public double distBind { get; private set; }

            // Reseting the bind_coords is equal forting to worldcoords
            public void ClearBind()
            {
                // Only the flag is cleared. normalBind and distBind keep their old values, but
                // IsEquals and ToSPlane5 ignore them while the flag is false, and makeBind
                // recomputes them.
                IsExistBind = false;
            }

            /// <summary>
            /// Tolerant comparison with 0.001: normals through Vector3.IsEquals, distances by
            /// absolute difference, so dist 2.0 against 2.0005 is equal while 2.0 against 2.002 is
            /// not. Bind data must be present on both sides or neither, and it is compared only
            /// when present.
            /// </summary>
            public static bool IsEquals(Plane p0, Plane p1)
            {
                float epsilon = 0.001f;
                if (!Vector3.IsEquals(p0.normal, p1.normal, epsilon))
                    return false;
                if (Math.Abs(p0.dist - p1.dist) >= epsilon)
                    return false;
                if (p0.IsExistBind != p1.IsExistBind)
                    return false;
                if (p0.IsExistBind)
                {
                    if (!Vector3.IsEquals(p0.normalBind, p1.normalBind, epsilon))
                        return false;
                    if (Math.Abs(p0.distBind - p1.distBind) >= epsilon)
                        return false;
                }
                return true;
            }
            /// <summary>
            /// Order-insensitive list comparison. Each plane of s0 must claim a distinct, not yet
            /// used plane of s1 that matches within tolerance, so duplicates must appear equally
            /// often on both sides. A null list equals null or an empty list. Example: [A, B]
            /// against [B, A] matches A to s1[1] and B to s1[0], giving true.
            /// </summary>
            public static bool IsEquals(List<Plane> s0, List<Plane> s1)
            {
                if (s0 == null)
                {
                    return s1 == null || s1.Count == 0;
                }
                if (s1 == null)
                {
                    return s0 == null || s0.Count == 0;
                }
                if (s0.Count != s1.Count)
                    return false;
                int s0_size = s0.Count;

                // Up to 32 planes, the used marks fit in the bits of one uint, with bit k set once
                // s1[k] is claimed; larger lists keep the same marks in a bool array.
                if (s0_size <= 32)
                {
                    uint add_mask = 0;
                    for (int i = 0; i < s0_size; ++i)
                    {
                        bool isFound = false;
                        uint tmp_mask = 1;
                        for (int k = 0; k < s0_size; ++k)
                        {
                            // With an unsigned mask, the test means the bit for k is still clear.
                            // tmp_mask moves up one bit per k and reaches 1 << 31 at k = 31.
                            if ((add_mask & tmp_mask) <= 0 && IsEquals(s0[i], s1[k]))
                            {
                                add_mask |= tmp_mask;
                                isFound = true;
                                break;
                            }
                            tmp_mask <<= 1;
                        }
                        if (!isFound)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    var add_mask = new bool[s0_size];

                    for (int i = 0; i < s0_size; ++i)
                    {
                        bool isFound = false;
                        for (int k = 0; k < s0_size; ++k)
                        {
                            if (!add_mask[k] && IsEquals(s0[i], s1[k]))
                            {
                                add_mask[k] = true;

                                isFound = true;
                                break;
                            }
                        }
                        if (!isFound)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
            /// <summary>
            /// Converts vim.Plane values to Marker.Plane and keeps null as null, so the list
            /// comparison can still treat null like empty.
            /// </summary>
            private static List<Plane> listPlanes(List<vim.Plane> sl)
            {
                if (sl == null)
                    return null;
                var res = new List<Marker.Plane>(sl.Count);
                foreach (var plane in sl)
                    res.Add(new Marker.Plane(plane));
                return res;
            }
            /// <summary>
            /// Compares vim.Plane lists under the same tolerant, order-insensitive rules by
            /// converting both lists first.
            /// </summary>
            public static bool IsEquals(List<vim.Plane> _s0, List<vim.Plane> _s1)
            {
                var s0 = listPlanes(_s0);
                var s1 = listPlanes(_s1);
                return IsEquals(s0, s1);
            }
    
            public Plane(Plane other) : this()
            {
                normal = other.normal;
                dist = other.dist;
                IsExistBind = other.IsExistBind;
                normalBind = other.normalBind;
                distBind = other.distBind;
            }

            /// <summary>
            /// The this() chain zeroes every field first, so the bind data is empty and IsExistBind
            /// is false here.
            /// </summary>
            public Plane(Vector3 normal, float dist) : this()
            {
                this.normal = normal;
                this.dist = dist;
            }
            public Plane(vim.Plane p) : this()
            {
                normal = p.normal;
                dist = p.dist;
                IsExistBind = p.exist_bind;
                normalBind = p.normal_bind;
                distBind = p.dist_bind;
            }
            /// <summary>
            /// SPlane5 carries no bind data, so IsExistBind stays false, and the double distance is
            /// narrowed to float.
            /// </summary>
            public Plane(SPlane5 p) : this()
            {
                normal = p.normal;
                dist = (float)p.dist;
            }
            /// <summary>
            /// Copies p. In the local coordinate system, it then replaces the world normal and dist
            /// with the plane expressed for the local frame. With usable bind data, it starts from
            /// the normalized bind plane and applies toLocal, or the inverse of offset when toLocal
            /// is null. Otherwise, it applies the inverse of offset to the world plane. The bind
            /// fields keep p's values, and outside the local system this is a plain copy.
            /// </summary>
            public Plane(bool isValidBind, MarkerAPI.BindTransform bind, vim.Plane p) : this(p)
            {
                if (MarkerAPI.IsLocalCoordSystem)
                {
                    Plane3d res = new Plane3d();
                    if (IsExistBind && isValidBind)
                    {
                        res = new Plane3d { normal = normalBind.ToVector3d(), dist = distBind };
                        // Only the bind branch normalizes; the world-plane branch uses normal as
                        // stored.
                        res.normal.Normalise();
                        if (bind.toLocal != null)
                            res = bind.toLocal.TransformPlane(res);
                        else res = bind.offset.TransformPlaneInv(res);
                    }
                    else
                    {
                        res = new Plane3d { normal = normal.ToVector3d(), dist = dist };
                        res = bind.offset.TransformPlaneInv(res);
                    }
                    normal = res.normal.ToVector3();
                    dist = (float)res.dist;
                }
            }

            /// <summary>
            /// A plain field-for-field copy into a vim.Plane with no frame change; the other
            /// converters start from it.
            /// </summary>
            public vim.Plane createPlane()
            {
                vim.Plane content = new vim.Plane()
                {
                    normal = normal,
                    dist = dist,
                    exist_bind = IsExistBind,
                    normal_bind = normalBind,
                    dist_bind = distBind
                };
                return content;
            }

            /// <summary>
            /// Rebuilds the world normal and dist for output in the local coordinate system. With
            /// usable bind data, it applies toWorld to the bind plane when toLocal exists, or takes
            /// the bind plane as it is otherwise. Without usable bind data, offset is applied to
            /// the world plane. The bind fields are copied unchanged, and outside the local system
            /// the result equals createPlane().
            /// </summary>
            public vim.Plane createPlane(bool isValidBind, MarkerAPI.BindTransform bind)
            {
                vim.Plane content = createPlane();
                if (MarkerAPI.IsLocalCoordSystem)
                {
                    if (IsExistBind && isValidBind)
                    {
                        if (bind.toLocal != null)
                        {
                            Plane3d res = new Plane3d { normal = content.normal_bind.ToVector3d(), dist = content.dist_bind };
                            // toWorld is applied here, whereas the converting constructor applies
                            // toLocal in the same case.
                            res = bind.toWorld.TransformPlane(res);
                            content.normal = res.normal.ToVector3();
                            content.dist = (float)res.dist;
                        }
                        else
                        {
                            content.normal = content.normal_bind;
                            content.dist = (float)content.dist_bind;
                        }
                    }
                    else
                    {
                        // offset is applied forward here, where the converting constructor applies
                        // its inverse.
                        Plane3d res = new Plane3d { normal = content.normal.ToVector3d(), dist = content.dist };
                        res = bind.offset.TransformPlane(res);
                        content.normal = res.normal.ToVector3();
                        content.dist = (float)res.dist;
                    }
                }
                return content;
            }

            /// <summary>
            /// Like createPlane(bool, bind), but also makes the result's bind fields agree with its
            /// world fields. When bind data is missing or not valid, bind is set to the
            /// offset-transformed world plane. Outside the local system, a missing bind is filled
            /// with a copy of the world plane. Checked branch by branch, the returned plane always
            /// has exist_bind set.
            /// </summary>
            public vim.Plane createPlaneWorldBind(bool isValidBind, MarkerAPI.BindTransform bind)
            {
                vim.Plane content = createPlane();
                if (MarkerAPI.IsLocalCoordSystem)
                {
                    if (IsExistBind && isValidBind)
                    {
                        if (bind.toLocal != null)
                        {
                            // local to world
                            Plane3d res = new Plane3d { normal = content.normal_bind.ToVector3d(), dist = content.dist_bind };
                            res = bind.toWorld.TransformPlane(res);
                            content.normal_bind = res.normal.ToVector3();
                            content.dist_bind = res.dist;
                        }
                        // When toLocal is null, the stored bind plane is taken as the world plane
                        // without change.
                        content.normal = content.normal_bind;
                        content.dist = (float)content.dist_bind;
                    }
                    else
                    {
                        Plane3d res = new Plane3d { normal = content.normal.ToVector3d(), dist = content.dist };
                        res = bind.offset.TransformPlane(res);
                        content.normal = res.normal.ToVector3();
                        // dist is narrowed to float, while dist_bind keeps the double value of the
                        // same result.
                        content.dist = (float)res.dist;
                        content.normal_bind = content.normal;
                        content.dist_bind = res.dist;
                        content.exist_bind = true;
                    }
                }
                else
                {
                    if (!IsExistBind)
                    {
                        content.normal_bind = content.normal;
                        content.dist_bind = content.dist;
                        content.exist_bind = true;
                    }
                }
                return content;
            }

            // changeling world coords to local coods
            public void makeBind(MarkerAPI.BindTransform bind)
            {
                // Holds the offset result from the first step, so the second step can reuse its
                // double-precision normal instead of rebuilding from the Vector3 field; it stays
                // null outside the local system.
                Plane3d? res = default;
                // Nothing is recomputed when bind data already exists; the call then only keeps
                // IsExistBind true. Example outside the local system with toLocal null: the bind
                // plane becomes a copy of the world plane.
                if (!IsExistBind)
                {
                    if (MarkerAPI.IsLocalCoordSystem)
                    {
                        Plane3d res_ = new Plane3d { normal = normal.ToVector3d(), dist = dist };
                        res_ = bind.offset.TransformPlane(res_);
                        normalBind = res_.normal.ToVector3();
                        distBind = res_.dist;
                        res = res_;
                    }
                    else
                    {
                        normalBind = normal;
                        distBind = dist;
                    }
                }

                // This runs only when the bind data was just filled, so the inverse toWorld
                // transform is applied once.
                if (!IsExistBind && bind.toLocal != null)
                {
                    // Starts from the offset result when one was computed, otherwise from the
                    // plain copy made outside the local system.
                    Plane3d res_ = res ?? new Plane3d { normal = normalBind.ToVector3d(), dist = distBind };
                    res_ = bind.toWorld.TransformPlaneInv(res_);
                    normalBind = res_.normal.ToVector3();
                    distBind = res_.dist;
                }
                // Set last, because both earlier steps test the old value of the flag.
                IsExistBind = true;
            }

            /// <summary>
            /// Returns the bind plane only when binded is requested and bind data exists; otherwise
            /// it returns the world plane, so a plane without bind data falls back without notice.
            /// </summary>
            public SPlane5 ToSPlane5(bool binded = false)
            {
                return new SPlane5()
                {
                    normal = binded && IsExistBind ? normalBind : normal,
                    dist = binded && IsExistBind ? distBind : dist
                };
            }
        }

        /// <summary>
        /// Holds the scene state, active name and filter. Equality is delegated to
        /// SMarker.PhaseSelect.IsEquals after conversion with create, so both overloads follow that
        /// one rule, including its handling of null.
        /// </summary>
        public class PhaseSelect
        {
            public int sceneState { get; private set; }
            public string activeName { get; private set; }
            public int filter { get; private set; }
            public PhaseSelect(int sceneState, string activeName, int filter)
            {
                this.sceneState = sceneState;
                this.activeName = activeName;
                this.filter = filter;
            }
            public PhaseSelect(SMarker.PhaseSelect sselect)
            {
                sceneState = sselect.sceneState;
                activeName = sselect.activeName;
                filter = sselect.filter;
            }

            public SMarker.PhaseSelect create()
            {
                SMarker.PhaseSelect content = new SMarker.PhaseSelect();
                content.sceneState = sceneState;
                content.activeName = activeName;
                content.filter = filter;
                return content;
            }
            /// <summary>
            /// A null wrapper stays null instead of being converted, which leaves null handling to
            /// the record comparer.
            /// </summary>
            public static bool IsEquals(PhaseSelect p0, PhaseSelect p1)
            {
                SMarker.PhaseSelect p0_ = null;
                SMarker.PhaseSelect p1_ = null;
                if (p0 != null)
                    p0_ = p0.create();
                if (p1 != null)
                    p1_ = p1.create();
                return SMarker.PhaseSelect.IsEquals(p0_, p1_);
            }
            public static bool IsEquals(Marker.PhaseSelect p0, SMarker.PhaseSelect p1)
            {
                SMarker.PhaseSelect p0_ = null;
                if (p0 != null)
                    p0_ = p0.create();
                return SMarker.PhaseSelect.IsEquals(p0_, p1);
            }
        }
        /// <summary>
        /// Holds the pin's visibility, scale and index. Like PhaseSelect, it compares by converting
        /// to SMarker.Pin and delegating to SMarker.Pin.IsEquals.
        /// </summary>
        public class Pin
        {
            public bool Visibility { get; private set; }
            public float Scale { get; private set; }
            public int Index { get; private set; }

            public Pin(SMarker.Pin spin)
            {
                Visibility = spin.visibility;
                Scale = spin.scale;
                Index = spin.index;
            }

            public Pin(bool Visibility, float Scale, int Index)
            {
                this.Visibility = Visibility;
                this.Scale = Scale;
                this.Index = Index;
            }

            public SMarker.Pin create()
            {
                SMarker.Pin content = new SMarker.Pin();
                content.visibility = Visibility;
                content.scale = Scale;
                content.index = Index;
                return content;
            }
            /// <summary>
            /// A null wrapper is passed on as null, so SMarker.Pin.IsEquals decides how null
            /// compares.
            /// </summary>
            public static bool IsEquals(Pin p0, Pin p1)
            {
                SMarker.Pin p0_ = null;
                SMarker.Pin p1_ = null;
                if (p0 != null)
                    p0_ = p0.create();
                if (p1 != null)
                    p1_ = p1.create();
                return SMarker.Pin.IsEquals(p0_, p1_);
            }
            public static bool IsEquals(Pin p0, SMarker.Pin p1)
            {
                SMarker.Pin p0_ = null;
                if (p0 != null)
                    p0_ = p0.create();
                return SMarker.Pin.IsEquals(p0_, p1);
            }
        }

        /// <summary>
        /// A plain copy of the record's string fields and draft flag; create builds a new record
        /// with the same values.
        /// </summary>
        public class Procore
        {
            public string id { get; private set; }
            public string link { get; private set; }
            public string status { get; private set; }
            public string RFILink { get; private set; }
            public string type { get; private set; }
            public string RFINumber { get; private set; }
            public bool RFIDraft { get; private set; }
            public string RFISubject { get; private set; }

            public string officialReply { get; private set; }

            public Procore(SMarker.Procore procore)
            {
                id = procore.id;
                link = procore.link;
                status = procore.status;
                RFILink = procore.RFILink;
                type = procore.type;
                RFINumber = procore.RFINumber;
                RFIDraft = procore.RFIDraft;
                RFISubject = procore.RFISubject;

                officialReply = procore.officialReply;
            }

            public SMarker.Procore create()
            {
                SMarker.Procore content = new SMarker.Procore();
                content.id = id;
                content.link = link;
                content.status = status;
                content.RFILink = RFILink;
                content.type = type;
                content.RFINumber = RFINumber;
                content.RFIDraft = RFIDraft;
                content.RFISubject = RFISubject;
                content.officialReply = officialReply;
                
                return content;
            }
            /// <summary>
            /// Two nulls are equal and one null is not. Otherwise each string field is compared
            /// ordinally, where two null strings count as equal, and RFIDraft must match.
            /// </summary>
            public static bool IsEquals(Procore p0, Procore p1)
            {
                if (p0 == null)
                {
                    if (p1 == null)
                        return true;
                    return false;
                }
                if (p1 == null)
                    return false;

                if (!string.Equals(p0.id , p1.id))
                    return false;
                if (!string.Equals(p0.link, p1.link))
                    return false;
                if (!string.Equals(p0.status, p1.status))
                    return false;
                if (!string.Equals(p0.RFILink, p1.RFILink))
                    return false;
                if (!string.Equals(p0.type, p1.type))
                    return false;
                if (!string.Equals(p0.RFINumber, p1.RFINumber))
                    return false;
                if (!string.Equals(p0.id, p1.id))
                    return false;
                if (!string.Equals(p0.RFISubject, p1.RFISubject))
                    return false;
                if (p0.RFIDraft != p1.RFIDraft)
                    return false;
                if (!string.Equals(p0.id, p1.id))
                    return false;
                if (!string.Equals(p0.officialReply, p1.officialReply))
                    return false;

                return true;
            }

            /// <summary>
            /// Null-tolerant factory: a null record gives a null wrapper.
            /// </summary>
            public static Procore New(SMarker.Procore s)
            {
                if (s == null)
                    return null;
                return new Procore(s);
            }
            /// <summary>
            /// Wraps both records first, so null records reach the null rules of the wrapper
            /// comparison.
            /// </summary>
            public static bool IsEquals(SMarker.Procore p0, SMarker.Procore p1)
            {
                return IsEquals(New(p0), New(p1));
            }
        }
        
        /// <summary>
        /// A read-only view over an SMarker.Prop: every property reads through to the wrapped
        /// record, and internal_body exposes the record itself.
        /// </summary>
        public class Prop
        {
            private SMarker.Prop s;

            public string Level { get => s.Level; }
            public string Room { get => s.Room; }
            public string Zone { get => s.Zone; }
            public string Area { get => s.Area; }
            public string Space { get => s.Space; }
            public SGrid ClosestGrid { get => s.ClosestGrid; }
            public List<SGridPair> GridIntersectionsInProximity { get => s.GridIntersectionsInProximity; }
            public SMarker.Prop internal_body { get => s; }
            /// <summary>
            /// Both records must be non-null. Strings compare ordinally, and ClosestGrid and the
            /// intersection list use their own comparers from SGrid and SGridPair.
            /// </summary>
            public static bool IsEquals(SMarker.Prop c0, SMarker.Prop c1)
            {
                if (!string.Equals(c0.Level, c1.Level))
                    return false;
                if (!string.Equals(c0.Room, c1.Room))
                    return false;
                if (!string.Equals(c0.Zone, c1.Zone))
                    return false;
                if (!string.Equals(c0.Area, c1.Area))
                    return false;
                if (!string.Equals(c0.Space, c1.Space))
                    return false;
                if (!SGrid.IsEquals(c0.ClosestGrid, c1.ClosestGrid))
                    return false;
                if (!SGridPair.IsEquals(c0.GridIntersectionsInProximity, c1.GridIntersectionsInProximity))
                    return false;
                return true;
            }
            /// <summary>
            /// Null-safe wrapper comparison that unwraps both sides and applies the record rules.
            /// </summary>
            public static bool IsEquals(Prop c0, Prop c1)
            {
                if (c0 == null && c1 == null)
                    return true;
                if (c0 == null || c1 == null)
                    return false;
                return IsEquals(c0.internal_body, c1.internal_body);
            }
            /// <summary>
            /// Compares the wrapped record of c0 directly against c1 after the same null checks.
            /// </summary>
            public static bool IsEquals(Prop c0, SMarker.Prop c1)
            {
                if (c0 == null && c1 == null)
                    return true;
                if (c0 == null || c1 == null)
                    return false;
                if (!IsEquals(c0.s, c1))
                    return false;
                return true;
            }


            public Prop(SMarker.Prop s)
            {
                this.s = s;
            }

            /// <summary>
            /// Null-tolerant factory: a null record gives a null wrapper.
            /// </summary>
            public static Prop New(SMarker.Prop s)
            {
                if (s == null)
                    return null;
                return new Prop(s);
            }
        }

        /// <summary>
        /// A comment whose attachment carries markups; create tags the record built by the base
        /// class with the Markups comment type.
        /// </summary>
        public class MarkupsComment : BaseAttachmentComment
        {
            public override SMarker.Comment create()
            {
                SMarker.Comment content = base.create();
                content.type = SMarker.Comment.CommentType.Markups;
                return content;
            }
            /// <summary>
            /// Replaces sub_markups after construction and leaves sub_markups_type as it was.
            /// </summary>
            public void set_sub_markups(string sub_markups)
            {
                base.sub_markups = sub_markups;
            }

            /// <summary>
            /// Each constructor hands the common data to the matching base constructor, then sets
            /// sub_markups and sub_markups_type, so these two values are assigned after the base
            /// constructor has run.
            /// </summary>
            public MarkupsComment(string reporter, List<Markup> markups, string mime_type, long size, string filename,
                Stream data_original, Stream data_small, string sub_markups, int sub_markups_type) :
                base(reporter, markups, mime_type, size, filename, data_original, data_small)
            {
                base.sub_markups = sub_markups;
                this.sub_markups_type = sub_markups_type;
            }
            /// <summary>
            /// Variant taking the original and small attachments as strings instead of streams,
            /// with markups as wrappers.
            /// </summary>
            public MarkupsComment(List<Markup> markups, string original, string small,
                string mime_type, long size, string filename, string sub_markups, int sub_markups_type) :
                base(markups, original, small, mime_type, size, filename)
            {
                base.sub_markups = sub_markups;
                this.sub_markups_type = sub_markups_type;
            }
            /// <summary>
            /// Same as the previous variant, but with the markups given as SMarker records.
            /// </summary>
            public MarkupsComment(List<SMarker.Markup> markups, string original, string small,
                string mime_type, long size, string filename, string sub_markups, int sub_markups_type) :
                base(markups, original, small, mime_type, size, filename)
            {
                base.sub_markups = sub_markups;
                this.sub_markups_type = sub_markups_type;
            }

            /// <summary>
            /// Leaves everything at what the base parameterless constructor sets; access is limited
            /// to this assembly and derived types.
            /// </summary>
            protected internal MarkupsComment()
            {
            }
        }
    }
}
