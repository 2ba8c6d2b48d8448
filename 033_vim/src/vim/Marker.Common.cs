/*
 * Converts marker parts between their runtime classes and the SMarker serialized types.
 * Constructors read an SMarker object, and each create() builds a new SMarker object from the
 * current values. Camera transforms also move position, directions and target between local and
 * bind coordinates through a MarkerAPI.BindTransform, but only while MarkerAPI.IsLocalCoordSystem
 * is set. CDE link lists, clashes, color selections, compare sheets and default sheets have static
 * IsEquals checks, and several of them convert SMarker arguments to runtime objects first.
 * Comments are rebuilt as the subclass matching their serialized type, and DiffComment keeps the
 * previous and new markers of a change.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static amazon.lib.Log;
using static ralveto.Utils.GlobalConfig;
using static ralveto.Utils.GlobalConfig.LogFlag;
using ralveto;

namespace vim
{
    public partial class Marker
    {
        public partial class CameraTransform
        {
            /// <summary>
            /// create() casts Type to SMarker's CameraType by numeric value, so the member order
            /// here must stay aligned with that enum.
            /// </summary>
            public enum CameraType
            {
                Perspective,
                Orthogonal
            }
            /// <summary>
            /// Copies the serialized fields through this(s), then rewrites Position, Forward, Up
            /// and Target in local terms, but only in a local coordinate system. With a valid
            /// existing bind, the bind values are mapped by toLocal when it is present, else by the
            /// inverse of offset. Without such a bind, the copied plain values are mapped by the
            /// inverse of offset. Target is touched only when IsExistTarget is set.
            /// </summary>
            public CameraTransform(bool isValidBind, MarkerAPI.BindTransform bind, SMarker.CameraTransform s) : this(s)
            {
                if (MarkerAPI.IsLocalCoordSystem)
                {
                    if (this.IsExistBind & isValidBind)
                    {
                        if (bind.toLocal != null)
                        {
                            // Bind points are double-precision vectors (makeBind fills them with
                            // ToVector3d), so the mapped point is narrowed back to the
                            // single-precision Position with ToVector3.
                            Position = bind.toLocal.TransformPoint(this.PositionBind).ToVector3();
                            Forward = bind.toLocal.TransformNormal(ForwardBind);
                            Up = bind.toLocal.TransformNormal(UpBind);
                            if (this.IsExistTarget) Target = bind.toLocal.TransformPoint(this.TargetBind).ToVector3();
                        }
                        else
                        {
                            Position = bind.offset.TransformPointInv(this.PositionBind).ToVector3();
                            Forward = bind.offset.TransformNormalInv(ForwardBind);
                            Up = bind.offset.TransformNormalInv(UpBind);
                            if (this.IsExistTarget) Target = bind.offset.TransformPointInv(this.TargetBind).ToVector3();
                        }
                    }
                    else
                    {
                        // With no usable bind, the serialized Position is taken as offset * local,
                        // so the inverse offset returns it to local coordinates.
                        // create(isValidBind, bind) and createWorldBind apply offset forward in
                        // the same case.
                        Position = bind.offset.TransformPointInv(Position);
                        Forward = bind.offset.TransformNormalInv(Forward);
                        Up = bind.offset.TransformNormalInv(Up);
                        if (this.IsExistTarget) Target = bind.offset.TransformPointInv(Target);
                    }
                }
            }

            /// <summary>
            /// Performs the same three-case conversion as the SMarker constructor, in the same
            /// order, but the initial fields come from a Switchback.CameraSwitchback. A change to
            /// one of these constructors should be mirrored in the other.
            /// </summary>
            public CameraTransform(bool isValidBind, MarkerAPI.BindTransform bind, vim.Switchback.CameraSwitchback s) : this(s)
            {
                if (MarkerAPI.IsLocalCoordSystem)
                {
                    if (this.IsExistBind & isValidBind)
                    {
                        if (bind.toLocal != null)
                        {
                            Position = bind.toLocal.TransformPoint(this.PositionBind).ToVector3();
                            Forward = bind.toLocal.TransformNormal(ForwardBind);
                            Up = bind.toLocal.TransformNormal(UpBind);
                            if (this.IsExistTarget) Target = bind.toLocal.TransformPoint(this.TargetBind).ToVector3();
                        }
                        else
                        {
                            Position = bind.offset.TransformPointInv(this.PositionBind).ToVector3();
                            Forward = bind.offset.TransformNormalInv(ForwardBind);
                            Up = bind.offset.TransformNormalInv(UpBind);
                            if (this.IsExistTarget) Target = bind.offset.TransformPointInv(this.TargetBind).ToVector3();
                        }
                    }
                    else
                    {
                        Position = bind.offset.TransformPointInv(Position);
                        Forward = bind.offset.TransformNormalInv(Forward);
                        Up = bind.offset.TransformNormalInv(Up);
                        if (this.IsExistTarget) Target = bind.offset.TransformPointInv(Target);
                    }
                }
            }

            /// <summary>
            /// Builds the serialized form from the current values without any coordinate mapping.
            /// The bind fields are copied even when IsExistBind is false. Both create(isValidBind,
            /// bind) and createWorldBind start from this result and then overwrite fields.
            /// </summary>
            public SMarker.CameraTransform create()
            {
                SMarker.CameraTransform s = new SMarker.CameraTransform
                {
                    type = (SMarker.CameraTransform.CameraType)Type,
                    position = Position,
                    forward = Forward,
                    up = Up,
                    fov = Fov,
                    viewToWorldScale = ViewToWorldScale,
                    exist_target = IsExistTarget,
                    target = Target,
                    exist_bind = this.IsExistBind,
                    position_bind = PositionBind,
                    forward_bind = ForwardBind,
                    up_bind = UpBind,
                    target_bind = TargetBind,
                };

                return s;
            }

            /// <summary>
            /// Produces a serialized transform whose plain fields are in world coordinates, while
            /// the bind fields stay as stored. Outside a local coordinate system the result equals
            /// create(). Inside one, a valid existing bind is mapped by toWorld when toLocal is
            /// set, or copied as it is otherwise. Without such a bind, the local values are pushed
            /// through offset.
            /// </summary>
            public SMarker.CameraTransform create(bool isValidBind, MarkerAPI.BindTransform bind)
            {
    	        SMarker.CameraTransform transform = create();
                if (MarkerAPI.IsLocalCoordSystem)
                {
                    if (this.IsExistBind & isValidBind)
                    {
                        if (bind.toLocal != null)
                        {
                            // world = to_prev_world * to_new_world^-1 * bind
                            transform.position = bind.toWorld.TransformPoint(transform.position_bind).ToVector3();
                            transform.forward = bind.toWorld.TransformNormal(transform.forward_bind);
                            transform.up = bind.toWorld.TransformNormal(transform.up_bind);
                            if (this.IsExistTarget) transform.target = bind.toWorld.TransformPoint(transform.target_bind).ToVector3();
                        }
                        else
                        {
                            // world = bind
                            transform.position = transform.position_bind.ToVector3();
                            transform.forward = transform.forward_bind;
                            transform.up = transform.up_bind;
                            if (this.IsExistTarget) transform.target = transform.target_bind.ToVector3();
                        }
                    }
                    else
                    {
                        // position_bind = offset * position_local
                        transform.position = bind.offset.TransformPoint(transform.position);
                        transform.forward = bind.offset.TransformNormal(transform.forward);
                        transform.up = bind.offset.TransformNormal(transform.up);
                        if (this.IsExistTarget) transform.target = bind.offset.TransformPoint(transform.target);
                    }
                    // Runs in every local-system case. It prints the stored bind position next to
                    // the world position just computed, widened to double precision for the
                    // message.
                    Log.Write(LogFlag.Content, $"marker position: bind: {transform.position_bind} -> world: {transform.position.ToVector3d()}");
                }

                return transform;
            }

            /// <summary>
            /// Works like create(isValidBind, bind), but also rewrites the bind fields so they hold
            /// world coordinates equal to the plain fields. In a local system the result always
            /// carries exist_bind true: either the stored bind was already present, or it is filled
            /// here from the offset-mapped values. Outside a local system, a missing bind is filled
            /// from the unchanged values. An existing bind is then returned as create() made it.
            /// </summary>
            public SMarker.CameraTransform createWorldBind(bool isValidBind, MarkerAPI.BindTransform bind)
            {
	            SMarker.CameraTransform transform = create();
                if (MarkerAPI.IsLocalCoordSystem)
                {
                    if (this.IsExistBind & isValidBind)
                    {
                        if (bind.toLocal != null)
                        {
                            // world = to_prev_world * to_new_world^-1 * bind
                            transform.position_bind = bind.toWorld.TransformPoint(transform.position_bind);
                            transform.forward_bind = bind.toWorld.TransformNormal(transform.forward_bind);
                            transform.up_bind = bind.toWorld.TransformNormal(transform.up_bind);
                            if (this.IsExistTarget) transform.target_bind = bind.toWorld.TransformPoint(transform.target_bind);
                        }
                        // Runs in both sub-cases. After the optional toWorld step the bind values
                        // are world values, so the plain fields are taken from them. Example: with
                        // toLocal null, a bind position of (10, 0, 5) becomes position (10, 0, 5).
                        transform.position = (transform.position_bind).ToVector3();
                        transform.forward = transform.forward_bind;
                        transform.up = transform.up_bind;
                        if (this.IsExistTarget) transform.target = (transform.target_bind).ToVector3();
                    }
                    else
                    {
                        // position_bind = offset * position_local
                        transform.position = bind.offset.TransformPoint(transform.position);
                        transform.forward = bind.offset.TransformNormal(transform.forward);
                        transform.up = bind.offset.TransformNormal(transform.up);
                        transform.target = bind.offset.TransformPoint(transform.target);
                        // The world values just computed become the bind values, with points
                        // widened to double precision. The serialized result then carries a bind
                        // that matches its plain fields.
                        transform.position_bind = transform.position.ToVector3d();
                        transform.forward_bind = transform.forward;
                        transform.up_bind = transform.up;
                        if (this.IsExistTarget) transform.target_bind = transform.target.ToVector3d();
                        transform.exist_bind = true;
                    }
                }
                else if (!this.IsExistBind)
                {
                    // Outside a local coordinate system the plain values are already world values.
                    // They are copied into the bind fields unchanged, and the bind is marked
                    // present.
                    transform.position_bind = transform.position.ToVector3d();
                    transform.forward_bind = transform.forward;
                    transform.up_bind = transform.up;
                    if (this.IsExistTarget) transform.target_bind = transform.target.ToVector3d();
                    transform.exist_bind = true;
                }

                return transform;
            }

            /// <summary>
            /// Fills the bind fields once from the current values, through offset only in a local
            /// coordinate system. Then, when toLocal is set, it applies the inverse of toWorld to
            /// those new bind values only; a bind that already existed is kept as it is.
            /// </summary>
            protected internal void makeBind(MarkerAPI.BindTransform bind)
            {
                if (!this.IsExistBind)
                {
                    if (MarkerAPI.IsLocalCoordSystem)
                    {
                        // In a local system the stored bind is offset * local. This is the same
                        // relation that create(isValidBind, bind) and createWorldBind use when no
                        // bind exists.
                        PositionBind = bind.offset.TransformPoint(Position.ToVector3d());
                        ForwardBind = bind.offset.TransformNormal(Forward);
                        UpBind = bind.offset.TransformNormal(Up);
                        if (this.IsExistTarget) TargetBind = bind.offset.TransformPoint(Target.ToVector3d());
                    }
                    else
                    {
                        PositionBind = Position.ToVector3d();
                        ForwardBind = Forward;
                        UpBind = Up;
                        if (this.IsExistTarget) TargetBind = Target.ToVector3d();
                    }
                }
                // This step runs only when the bind values were just filled, so the toWorld inverse
                // is applied once.
                if (!this.IsExistBind && bind.toLocal != null)
                {
                    PositionBind = bind.toWorld.TransformPointInv(PositionBind);
                    ForwardBind = bind.toWorld.TransformNormalInv(ForwardBind);
                    UpBind = bind.toWorld.TransformNormalInv(UpBind);
                    if (this.IsExistTarget) TargetBind = bind.toWorld.TransformPointInv(TargetBind);
                }
                // Must stay after both blocks. The toWorld step tests !IsExistBind to know the
                // bind was just filled, so raising the flag earlier would skip that step. On a
                // second call neither block runs.
                this.IsExistBind = true;
            }
        }

        /// <summary>
        /// Marker-level link type built on ralveto.Project.CDELink. It adds construction from
        /// SMarker.CDELink, and create(), used by CDELinks.create, comes from the base class.
        /// </summary>
        public class CDELink : ralveto.Project.CDELink
        {
            /// <summary>
            /// Copies each serialized field one to one into the base-class properties.
            /// </summary>
            public CDELink(SMarker.CDELink s)
            {
                this.Provider = s.provider;
                this.FileId = s.file_id;
                this.Name = s.name;
                this.Url = s.url;
                this.CompanyId = s.company_id;
                this.ProjectId = s.project_id;
                this.VersionId = s.version_id;
            }

            public CDELink(Marker.CDELink s) : base(s) { }

            /// <summary>
            /// Project, provider, file id and version go to the base constructor. Only Name and Url
            /// are assigned here.
            /// </summary>
            public CDELink(ralveto.Project project, string provider, String FileId, String Name, String Url, String versionId = null) : base(project, provider, FileId, versionId)
            {
                this.Name = Name;
                this.Url = Url;
            }
        }

        /// <summary>
        /// Holds an ordered list of links, which is non-null after either constructor. Provides
        /// order-insensitive comparison and change detection between two link sets.
        /// </summary>
        public class CDELinks
        {
            public List<CDELink> items { get; private set; }

            public CDELinks()
            {
                this.items = new List<CDELink>();
            }

            /// <summary>
            /// A null items list gives an empty list, and null entries are dropped, so items built
            /// here never contain null.
            /// </summary>
            public CDELinks(SMarker.CDELinks s)
            {
                this.items = new List<CDELink>();
                if (s.items != null)
                {
                    foreach (SMarker.CDELink cdelink in s.items)
                        if (cdelink != null) items.Add(new CDELink(cdelink));
                }
            }

            /// <summary>
            /// Always returns a non-null items list, empty when there are no links. Null entries
            /// are skipped.
            /// </summary>
            public SMarker.CDELinks create()
            {
                SMarker.CDELinks s = new SMarker.CDELinks();
                s.items = new List<SMarker.CDELink>();
                if (this.items != null)
                {
                    foreach (CDELink cdelink in this.items)
                        if (cdelink != null) s.items.Add(cdelink.create());
                }

                return s;
            }

            /// <summary>
            /// Checks nulls and item counts on the serialized lists before converting, then
            /// compares the converted objects. A null CDELinks equals only null, and a null items
            /// list equals only a null items list.
            /// </summary>
            public static bool IsEquals(SMarker.CDELinks c0, SMarker.CDELinks c1)
            {
                if (c0 == null) return c1 == null;
                if (c1 == null) return false;
                if (c0.items == null) return c1.items == null;
                if (c1.items == null) return false;
                if (c0.items.Count != c1.items.Count) return false;

                return IsEquals(new Marker.CDELinks(c0), new Marker.CDELinks(c1));
            }

            /// <summary>
            /// Compares regardless of order. Once the counts match, every link of c0 must have a
            /// link in c1 that ralveto.Project.CDELink.IsEquals accepts. Example: [A, B] and [B, A]
            /// compare equal.
            /// </summary>
            public static bool IsEquals(Marker.CDELinks c0, Marker.CDELinks c1)
            {
                if (c0 == null) return c1 == null;
                if (c1 == null) return false;
                if (c0.items == null) return c1.items == null;
                if (c1.items == null) return false;
                if (c0.items.Count != c1.items.Count) return false;

                foreach (CDELink l0 in c0.items)
                {
                    bool isCDELinkEquals = false;
                    foreach (CDELink l1 in c1.items)
                    {
                        isCDELinkEquals = ralveto.Project.CDELink.IsEquals(l0, l1);
                        if (isCDELinkEquals) break;
                    }
                    if (!isCDELinkEquals) return false;
                }

                return true;
            }

            /// <summary>
            /// Works out how to turn prev into _new and returns true when anything changed. Each
            /// link of _new cancels at most one equal link from a copy of prev. What is left of the
            /// copy is reported as removed, and new links without a match are reported as appended.
            /// Example: prev [A, B] and new [B, C] give removed [A], appended [C] and true. An out
            /// list that would be empty is null instead.
            /// </summary>
            public static bool Diff(CDELinks prev, CDELinks _new, out List<Marker.CDELink> removed, out List<Marker.CDELink> appended)
            {
                removed = null;
                appended = null;

                // When one side is missing, every link of the other side counts as appended or
                // removed. A null or empty items list on the present side reports no change.
                if (prev == null)
                {
                    if (_new == null) return false;
                    if (_new.items != null && _new.items.Count > 0)
                    {
                        appended = new List<Marker.CDELink> ();
                        foreach (CDELink l in _new.items) appended.Add(l);
                        return true;
                    }
                    return false;
                }
                else if (_new == null)
                {
                    if (prev.items != null && prev.items.Count > 0)
                    {
                        removed = new List<Marker.CDELink>();
                        foreach (CDELink l in prev.items) removed.Add(l);
                        return true;
                    }
                    return false;
                }

                // removed starts as a full copy of prev and shrinks as matches are found. A link
                // present twice in prev therefore needs two equal new links to be fully kept.
                removed = new List<Marker.CDELink>();
                if (prev.items != null)
                {
                    foreach (CDELink l in prev.items) removed.Add(l);
                }

                if (_new.items != null)
                {
                    foreach (CDELink new_l in _new.items)
                    {
                        if (new_l != null)
                        {
                            bool bFoundResult = false;
                            for (int k = 0; k < removed.Count; ++k)
                            {
                                if (ralveto.Project.CDELink.IsEquals(new_l, removed[k]))
                                {
                                    bFoundResult = true;
                                    // Taking the match out of removed makes the pairing one to
                                    // one, and break stops at the first equal entry.
                                    removed.RemoveAt(k);
                                    break;
                                }
                            }
                            if (!bFoundResult)
                            {
                                if (appended == null) appended = new List<Marker.CDELink>();
                                appended.Add(new_l);
                            }
                        }
                    }
                }

                // An empty removed list becomes null, so callers can detect removals with a null
                // check alone.
                if (removed.Count == 0) removed = null;

                return removed != null || appended != null;
            }

            /// <summary>
            /// Decides whether changing sprev into _new is allowed when removals and additions can
            /// be forbidden separately. With both allowed, no diff is computed. Otherwise Diff
            /// runs, and any forbidden kind of change makes the result false. Example:
            /// isEnableRemove false, prev [A] and new [] give removed [A], so the result is false.
            /// </summary>
            public static bool IsEnable(SMarker.CDELinks sprev, CDELinks _new, bool isEnableRemove, bool isEnableAppend)
            {
                if (isEnableRemove & isEnableAppend) return true;
                List<Marker.CDELink> removed, appended;
                CDELinks prev = null;
                if (sprev != null) prev = new CDELinks(sprev);
                Diff(prev, _new, out removed, out appended);
                if (removed != null && !isEnableRemove) return false;
                if (appended != null && !isEnableAppend) return false;
                return true;
            }
        }

        /// <summary>
        /// Runtime form of a clash group. Conversion copies the header fields and items one to one.
        /// Equality compares the identity strings, optionally the status and assignee, and the
        /// items regardless of order.
        /// </summary>
        public class Clash
        {
            /// <summary>
            /// NUM equals 5, the number of states before it, and UNMERGED sits at 256, outside that
            /// range. The lower-case members are aliases with the same numeric values, so either
            /// spelling converts to the same int in create().
            /// </summary>
            public enum NavisworksClashStatus
            {
                NEW,
                ACTIVE,
                APPROVED,
                RESOLVED,
                REVIEWED,
                NUM,
                UNMERGED = 256,
                new_ = NEW, active = ACTIVE, approved = APPROVED, resolved = RESOLVED, reviewed = REVIEWED, // the viewer's (047) names
            }

            /// <summary>
            /// Stored as an int in SMarker and cast by value. IsEquals compares authoring tool ids
            /// only when both clashes are at Ver45 or later.
            /// </summary>
            public enum Version
            {
                Init,
                Ver45,
                Ver48
            }
            // the newest clash format (the viewer reads Navisworks statuses by table from it on)
            public const Version CURRENT_CLASH_VERSION = Version.Ver48;

            public string Name { get; private set; }
            public string Test { get; private set; }
            public string Group { get; private set; }
            public List<ClashItem> Items { get; private set; }
            public string guid { get; private set; }
            public string test_guid { get; private set; }
            public NavisworksClashStatus navisworks_status { get; set; }
            public Version version { get; private set; }
            public string assigned { get; set; }

            /// <summary>
            /// Neither the constructor nor create() reads or writes cacheRevision, so it exists
            /// only on the runtime object.
            /// </summary>
            public int cacheRevision { get; set; }

            /// <summary>
            /// When s.items is null, Items stays null rather than empty, and create() then leaves
            /// s.items unset. IsEquals treats two null item lists as equal, but null and empty as
            /// different.
            /// </summary>
            public Clash(SMarker.Clash s)
            {
                this.guid = s.guid;
                this.test_guid = s.test_guid;
                this.Name = s.name;
                this.Test = s.test;
                this.Group = s.group;
                // The int is cast directly, so any stored value, including 256 for UNMERGED,
                // round-trips through create() unchanged.
                this.navisworks_status = (NavisworksClashStatus)s.navisworks_status;
                this.version = (Version)s.version;
                this.assigned = s.assigned;
                if (s.items != null)
                {
                    int n = s.items.Count;
                    Items = new List<ClashItem>(n);
                    for (int i = 0; i < n; i++)
                    {
                        this.Items.Add(new ClashItem(s.items[i]));
                    }
                }
            }
        
            public SMarker.Clash create()
            {
                SMarker.Clash s = new SMarker.Clash
                {
                    guid = this.guid,
                    test_guid = this.test_guid,
                    name = this.Name,
                    test = this.Test,
                    group = this.Group,
                    navisworks_status = (int)this.navisworks_status,
                    version = (int)this.version,
                    assigned = this.assigned
                };

                if (this.Items != null)
                {
                    int n = this.Items.Count;
                    s.items = new List<SMarker.ClashItem>(n);
                    for (int i = 0; i < n; i++)
                        s.items.Add(this.Items[i].create());
                }

                return s;
            }

            /// <summary>
            /// Name, test, group and both guids must match exactly. With checkStatusAssigned, the
            /// status must also match, and assigned is compared only when at least one side is
            /// non-empty, so null and "" count as equal. Each item of c0 needs an equal item
            /// somewhere in c1, and the loop stops at the first c0 item without a match.
            /// </summary>
            public static bool IsEquals(Clash c0, Clash c1, bool checkStatusAssigned = true)
            {
                if (c0 == null && c1 == null) return true;
                if (c0 == null || c1 == null) return false;

                if (!string.Equals(c0.Name, c1.Name)) return false;
                if (!string.Equals(c0.Test, c1.Test)) return false;
                if (!string.Equals(c0.Group, c1.Group)) return false;
                if (!string.Equals(c0.guid, c1.guid)) return false;
                if (!string.Equals(c0.test_guid, c1.test_guid)) return false;

                if (checkStatusAssigned)
                {
                    if (c0.navisworks_status != c1.navisworks_status) return false;
                    if (!string.IsNullOrEmpty(c0.assigned) || !string.IsNullOrEmpty(c1.assigned))
                        if (!string.Equals(c0.assigned, c1.assigned)) return false;
                }

                // The header fields already matched, so two missing item lists make the clashes
                // equal.
                if (c0.Items == null && c1.Items == null) return true;
                if (c0.Items == null || c1.Items == null) return false;
                if (c0.Items.Count != c1.Items.Count) return false;

                bool isEquals = true;
                // Authoring tool ids take part only when both clashes are Ver45 or later. If
                // either clash is Init, items with different ids can still match.
                bool isAuthoringToolIdsCheckEnabled = c0.version >= Version.Ver45 && c1.version >= Version.Ver45;

                foreach (ClashItem ci0 in c0.Items)
                {
                    isEquals = false;
                    foreach (ClashItem ci1 in c1.Items)
                    {
                        if (ClashItem.IsEquals(ci0, ci1, isAuthoringToolIdsCheckEnabled))
                        {
                            isEquals = true;
                            break;
                        }
                    }
                    if (!isEquals)
                        break;
                }                

                return isEquals;
            }

            /// <summary>
            /// Null-tolerant factory used by the SMarker overloads of IsEquals, so a null
            /// serialized clash compares as a null Clash.
            /// </summary>
            public static Clash New(SMarker.Clash s)
            {
                if (s == null) return null;
                return new Clash(s);
            }

            public static bool IsEquals(SMarker.Clash s0, SMarker.Clash s1, bool checkStatusAssigned = true)
            {
                return Clash.IsEquals(Clash.New(s0), Clash.New(s1), checkStatusAssigned);
            }

            public static bool IsEquals(Clash s0, SMarker.Clash s1, bool checkStatusAssigned = true)
            {
                return IsEquals(s0, New(s1), checkStatusAssigned);
            }

            /// <summary>
            /// Averages the item centers in world coordinates, then converts the average to viewer
            /// coordinates when a project is given. Example: centers (0,0,0) and (2,4,6) give
            /// (1,2,3). With no items, the zero vector is returned or converted.
            /// </summary>
            public Vector3 GetCenter(ralveto.Project project)
            {
                Vector3 center = new Vector3();
                if (Items?.Count > 0)
                {
                    foreach (ClashItem item in Items)
                    {
                        center += item.Center;
                    }
                    center /= Items.Count;
                }

                // When project is null, ?? returns the unconverted world-space average.
                return project?.bind3D.ConvertWorldToViewer(center) ?? center;
            }
        }

        /// <summary>
        /// One clashing pair within a clash. Fields for the two sides carry the suffixes 0 and 1.
        /// </summary>
        public class ClashItem
        {
            /// <summary>
            /// Tolerance used by IsEquals for Center and Distance. Example: distances 1.0 and
            /// 1.0008 differ by 0.0008 and pass, while 1.0 and 1.002 do not.
            /// </summary>
            public const float epsilon = 0.001f;
            /// <summary>
            /// Internal. GetCenter is the public way to read it, converted to viewer coordinates
            /// when a project is given.
            /// </summary>
            internal Vector3 Center { get; set; }
            public float Distance { get; private set; }
            public string Src0 { get; private set; }
            public string Src1 { get; private set; }
            public string Category0 { get; private set; }
            public string Category1 { get; private set; }
            public int Discipline0 { get; private set; }
            public int Discipline1 { get; private set; }
            public string Level { get; private set; }
            public string Grid1 { get; private set; }
            public string Grid2 { get; private set; }
            public string AuthoringToolId0 { get; private set; }
            public string AuthoringToolId1 { get; private set; }
            public string Name { get; private set; }
            public Clash.NavisworksClashStatus navisworks_status { get; private set; }
            public string Guid { get; private set; }

            /// <summary>
            /// cache0 and cache1 take no part in SMarker conversion or IsEquals, so they hold
            /// runtime data only.
            /// </summary>
            public List<ralveto.Project.Props5.EntityID> cache0 { get; set; }
            public List<ralveto.Project.Props5.EntityID> cache1 { get; set; }

            /// <summary>
            /// Category, level and grid strings pass through api.Intern. Sources, tool ids, name
            /// and guid are stored as received.
            /// </summary>
            public ClashItem(SMarker.ClashItem s)
            {
                Center = s.center;
                Distance = s.distance;
                Src0 = s.src0;
                Src1 = s.src1;
                Category0 = api.Intern(s.category0);
                Category1 = api.Intern(s.category1);
                Discipline0 = s.discipline0;
                Discipline1 = s.discipline1;
                Level = api.Intern(s.level);
                Grid1 = api.Intern(s.grid1);
                Grid2 = api.Intern(s.grid2);
                AuthoringToolId0 = s.authoring_tool_id0;
                AuthoringToolId1 = s.authoring_tool_id1;
                Name = s.name;
                navisworks_status = (Clash.NavisworksClashStatus)s.navisworks_status;
                Guid = s.guid;
            }

            public SMarker.ClashItem create()
            {
                SMarker.ClashItem s = new SMarker.ClashItem
                {
                    center = new Vector3 { x = this.Center.x, y = this.Center.y, z = this.Center.z },
                    distance = this.Distance,
                    src0 = this.Src0,
                    src1 = this.Src1,
                    category0 = this.Category0,
                    category1 = this.Category1,
                    discipline0 = this.Discipline0,
                    discipline1 = this.Discipline1,
                    level = this.Level,
                    grid1 = this.Grid1,
                    grid2 = this.Grid2,
                    authoring_tool_id0 = this.AuthoringToolId0,
                    authoring_tool_id1 = this.AuthoringToolId1,
                    name = this.Name,
                    navisworks_status = (int)this.navisworks_status,
                    guid = this.Guid
                };

                return s;
            }

            /// <summary>
            /// Each paired field matches when the value from c0 equals either value from c1, so an
            /// item recorded with its two sides swapped still compares equal. Example: c0 Src0 "a",
            /// Src1 "b" and c1 Src0 "b", Src1 "a" pass both Src checks. Level, status and Guid must
            /// match exactly, and Name is not compared.
            /// </summary>
            public static bool IsEquals(ClashItem c0, ClashItem c1, bool compareAuthoringToolIds)
            {
                if (c0 == null && c1 == null) return true;
                if (c0 == null || c1 == null) return false;

                // Center goes through Vector3.IsEquals with epsilon, and Distance passes when the
                // absolute difference is at most epsilon.
                if (!Vector3.IsEquals(c0.Center, c1.Center, epsilon)) return false;
                if (Math.Abs(c0.Distance - c1.Distance) > epsilon) return false;
                if (!string.Equals(c0.Src0, c1.Src0) && !string.Equals(c0.Src0, c1.Src1)) return false;
                if (!string.Equals(c0.Src1, c1.Src0) && !string.Equals(c0.Src1, c1.Src1)) return false;
                if (!string.Equals(c0.Category0, c1.Category0) && !string.Equals(c0.Category0, c1.Category1)) return false;
                if (!string.Equals(c0.Category1, c1.Category0) && !string.Equals(c0.Category1, c1.Category1)) return false;
                if (c0.Discipline0 != c1.Discipline0 && c0.Discipline0 != c1.Discipline1) return false;
                if (c0.Discipline1 != c1.Discipline0 && c0.Discipline1 != c1.Discipline1) return false;
                if (!string.Equals(c0.Level, c1.Level)) return false;
                if (!string.Equals(c0.Grid1, c1.Grid1) && !string.Equals(c0.Grid1, c1.Grid2)) return false;
                if (!string.Equals(c0.Grid2, c1.Grid1) && !string.Equals(c0.Grid2, c1.Grid2)) return false;

                if (compareAuthoringToolIds)
                {
                    if (!string.Equals(c0.AuthoringToolId0, c1.AuthoringToolId0) && !string.Equals(c0.AuthoringToolId0, c1.AuthoringToolId1)) return false;
                    if (!string.Equals(c0.AuthoringToolId1, c1.AuthoringToolId0) && !string.Equals(c0.AuthoringToolId1, c1.AuthoringToolId1)) return false;
                }

                if (c0.navisworks_status != c1.navisworks_status) return false;
                if (!string.Equals(c0.Guid, c1.Guid)) return false;

                return true;
            }

            /// <summary>
            /// Converts the center through the project's bind3D. With no project, it returns a new
            /// vector built from the world components.
            /// </summary>
            public Vector3 GetCenter(ralveto.Project project)
            {
                return project?.bind3D.ConvertWorldToViewer(this.Center) ?? new Vector3() { x = Center.x, y = Center.y, z = Center.z };
            }

        }

        /// <summary>
        /// Holds an optional color group. Both constructors and create() go through clone(), and a
        /// null group stays null.
        /// </summary>
        public class ColorSelect
        {
            public ColorGroup group { get; private set; }

            public ColorSelect(ColorGroup group)
            {
                if (group != null) this.group = group.clone();
            }

            public ColorSelect(SMarker.ColorSelect sselect)
            {
                if (sselect.group != null)
                    this.group = sselect.group.clone();
            }

            public SMarker.ColorSelect create()
            {
                SMarker.ColorSelect sselect = new SMarker.ColorSelect();
                if (this.group != null)
                    sselect.group = this.group.clone();

                return sselect;
            }

            /// <summary>
            /// Equality is decided on the serialized forms. Each side is converted with create()
            /// when present, and SMarker.ColorSelect.IsEquals compares the results, including null.
            /// </summary>
            public static bool IsEquals(ColorSelect p0, ColorSelect p1)
            {
                SMarker.ColorSelect s0 = null;
                SMarker.ColorSelect s1 = null;
                if (p0 != null) s0 = p0.create();
                if (p1 != null) s1 = p1.create();
                return SMarker.ColorSelect.IsEquals(s0, s1);
            }

            public static bool IsEquals(ColorSelect p0, SMarker.ColorSelect p1)
            {
                SMarker.ColorSelect s0 = null;
                if (p0 != null) s0 = p0.create();
                return SMarker.ColorSelect.IsEquals(s0, p1);
            }
        }

        /// <summary>
        /// Base of all marker comments. It holds the shared header fields and a property bag
        /// created only when needed, and converts to and from SMarker.Comment. Subclasses override
        /// create() and from() and call the base versions for the shared fields.
        /// </summary>
        public class Comment
        {
            protected internal int orderIndx;
            /// <summary>
            /// Null while there are no internal properties. The setters create it when needed and
            /// drop it when it is left empty, and create() and from() copy it only when it is
            /// non-null.
            /// </summary>
            protected internal SMarker.InternalProperties internal_properties;
            
            public string Author { get; private set; }
            public Guid GUID { get; protected set; }
            public DateTime Created { get; protected set; }
            public string Reporter { get; protected set; }
            public int Id { get; protected set; }
            public bool isPosted { get; protected internal set; }
            public bool IsClashSync { get; protected internal set; }
            public bool IsRClashSync { get; protected internal set; }

            protected internal void SetCreated(DateTime created)
            {
                this.Created = created;
            }

            public void SetIsClashSync()
            {
                this.IsClashSync = true;
            }

            public void SetIsRClashSync()
            {
                this.IsRClashSync = true;
            }

            /// <summary>
            /// Creates the bag before setting. When set reports false and the bag ends up empty,
            /// the field goes back to null, so create() writes no empty bag.
            /// </summary>
            protected internal void InternalPropertySet(string key, byte[] value)
            {
                if (internal_properties == null) internal_properties = new SMarker.InternalProperties();
                if (!internal_properties.set(key, value))
                {
                    if (internal_properties.isEmpty()) internal_properties = null;
                }
            }

            protected internal void InternalPropertySet(string key, string value)
            {
                if (internal_properties == null) internal_properties = new SMarker.InternalProperties();
                if (!internal_properties.set(key, value))
                {
                    if (internal_properties.isEmpty()) internal_properties = null;
                }
            }

            protected internal void InternalPropertySet(string key, Guid value)
            {
                if (internal_properties == null) internal_properties = new SMarker.InternalProperties();
                if (!internal_properties.set(key, value))
                {
                    if (internal_properties.isEmpty()) internal_properties = null;
                }
            }

            /// <summary>
            /// Returns false with a null value when no bag exists. Otherwise the bag's own lookup
            /// decides the result.
            /// </summary>
            public bool InternalPropertyTryGet(string key, out byte[] value)
            {
                value = null;
                if (internal_properties == null) return false;
                return internal_properties.tryGet(key, out value);
            }

            public bool InternalPropertyTryGet(string key, out string value)
            {
                value = null;
                if (internal_properties == null) return false;
                return internal_properties.tryGet(key, out value);
            }

            /// <summary>
            /// value is Guid.Empty when no bag exists.
            /// </summary>
            public bool InternalPropertyTryGet(string key, out Guid value)
            {
                value = Guid.Empty;
                if (internal_properties == null) return false;
                return internal_properties.tryGet(key, out value);
            }

            /// <summary>
            /// Chooses the subclass from s.type. Text, attachment and markups comments are built
            /// from their payload and then receive the shared header fields below. A differences
            /// comment returns early because DiffComment.from copies those fields itself. Any other
            /// type throws.
            /// </summary>
            public static Comment create(SMarker.Comment s)
            {
                Comment c;
                if (s.type == SMarker.Comment.CommentType.Text)
                {
                    c = new TextComment(s.text);
                }
                else if (s.type == SMarker.Comment.CommentType.Attachment)
                {
                    // s.links is dereferenced for the attachment and markups types, so it must be
                    // set for them.
                    c = new AttachmentComment(s.links.original, s.links.small, s.mime_type, s.size, s.filename, false);
                }
                else if (s.type == SMarker.Comment.CommentType.Markups)
                {
                    c = new MarkupsComment(s.markups, s.links.original, s.links.small, s.mime_type, s.size, s.filename, s.sub_markups, s.sub_markups_type);
                }
                else if (s.type == SMarker.Comment.CommentType.Differences)
                {
                    var diff = new Marker.DiffComment();
                    diff.from(s);
                    return diff;
                }
                else
                {
                    throw new Exception("Unknown CommentType");
                }

                c.Reporter = s.reporter;
                c.GUID = s.GUID;
                c.Created = s.created;
                c.Author = s.author;
                c.Id = s.id;
                if (s.internal_properties != null)
                    c.internal_properties = new SMarker.InternalProperties(s.internal_properties);

                c.IsClashSync = s.clash_sync;
                c.IsRClashSync = s.rclash_sync;

                return c;
            }

            /// <summary>
            /// comments must be non-null. The virtual create() of each element runs, so each
            /// subclass serializes with its own type and payload.
            /// </summary>
            public static List<SMarker.Comment> create(List<Marker.Comment> comments)
            {
                List< SMarker.Comment > result = new List<SMarker.Comment>(comments.Count);

                foreach (Comment c in comments)
                    result.Add(c.create());

                return result;
            }

            /// <summary>
            /// Fills only the shared header, and subclasses call it before setting type and
            /// payload. update_guid runs after all header fields are set.
            /// </summary>
            public virtual SMarker.Comment create()
            {
                SMarker.Comment s = new SMarker.Comment
                {
                    author = this.Author,
                    GUID = this.GUID,
                    created = this.Created,
                    reporter = this.Reporter,
                    id = this.Id,
                    clash_sync = this.IsClashSync,
                    rclash_sync = this.IsRClashSync,
                };

                if (internal_properties != null)
                    s.internal_properties = new SMarker.InternalProperties(internal_properties);

                s.update_guid();

                return s;
            }

            /// <summary>
            /// Unlike the static factory, this resets internal_properties to null when the source
            /// has none, so a reused instance does not keep old properties.
            /// </summary>
            public virtual void from(SMarker.Comment s)
            {
                this.Reporter = s.reporter;
                this.GUID = s.GUID;
                this.Created = s.created;
                this.Author = s.author;
                this.Id = s.id;

                if (s.internal_properties != null) this.internal_properties = new SMarker.InternalProperties(s.internal_properties);
                else this.internal_properties = null;

                this.IsClashSync = s.clash_sync;
                this.IsRClashSync = s.rclash_sync;
            }
        }

        /// <summary>
        /// Revision, mode, mode parameter and 2D offset of a sheet comparison. Equality uses exact
        /// ints and a 0.001 tolerance on the offset.
        /// </summary>
        public class CompareSheet
        {
            public SheetRevision Revision { get; private set; }

            public int Mode { get; private set; }

            public int modeParam1 { get; private set; }

            public Vector2 offset { get; private set; }

            /// <summary>
            /// A null sheet equals only null. SheetRevision.IsEquals decides the revision part.
            /// </summary>
            public static bool IsEquals(CompareSheet s0, CompareSheet s1)
            {
                if (s0 == null) return s1 == null;
                if (s1 == null) return s0 == null;

                if (!SheetRevision.IsEquals(s0.Revision, s1.Revision)) return false;
                if (s0.Mode != s1.Mode) return false;
                if (s0.modeParam1 != s1.modeParam1) return false;
                float epsilon = 0.001f;
                if (!Vector2.IsEquals(s0.offset, s1.offset, epsilon)) return false;

                return true;
            }

            /// <summary>
            /// A null revision stays null. The other fields are assigned directly.
            /// </summary>
            public CompareSheet(CompareSheet other)
            {
                if (other.Revision != null)
                    this.Revision = new SheetRevision(other.Revision);
                this.Mode = other.Mode;
                this.modeParam1 = other.modeParam1;
                this.offset = other.offset;
            }

            /// <summary>
            /// The revision goes through SheetRevision's copy constructor, which accepts null, so
            /// Revision is never null here. Mode, modeParam1 and offset keep their defaults.
            /// </summary>
            public CompareSheet(SheetRevision revision)
            {
                this.Revision = new SheetRevision(revision);
            }

            public CompareSheet(SheetRevision revision, int mode, int mode_param1, Vector2 offset)
            {
                this.Revision = new SheetRevision(revision);
                this.Mode = mode;
                this.modeParam1 = mode_param1;
                this.offset = offset;
            }

            /// <summary>
            /// s.offset is wrapped in a new Marker.Vector2, and a null s.revision leaves Revision
            /// null.
            /// </summary>
            public CompareSheet(SMarker.CompareSheet s)
            {
                if (s.revision != null)
                    this.Revision = new SheetRevision(s.revision);
                this.Mode = s.mode;
                this.modeParam1 = s.mode_param1;
                this.offset = new Marker.Vector2(s.offset);
            }

            /// <summary>
            /// A null Revision serializes as null. The offset is written as a new vim.Vector2 built
            /// from its components.
            /// </summary>
            public SMarker.CompareSheet create()
            {
                SMarker.CompareSheet s = new SMarker.CompareSheet
                {
                    revision = (Revision != null ? Revision.create() : null),
                    mode = this.Mode,
                    mode_param1 = this.modeParam1,
                    offset = new vim.Vector2 { x = offset.x, y = offset.y }
                };

                return s;
            }
        }

        /// <summary>
        /// Value type compared on Name and IsAuto together. GetHashCode hashes the same pair, so
        /// equal values hash equally and work as dictionary keys.
        /// </summary>
        public struct CustomStatusExt : IEquatable<CustomStatusExt>
        {
            public string Name { get; }
            public bool IsAuto { get; }

            public bool Equals(CustomStatusExt other)
            {
                return other.Name == Name && other.IsAuto == IsAuto;
            }
            public override bool Equals(object obj) => obj is CustomStatusExt cs && Equals(cs);

            public override int GetHashCode() => (Name, IsAuto).GetHashCode();

            public static bool operator ==(CustomStatusExt lhs, CustomStatusExt rhs) => lhs.Equals(rhs);
            public static bool operator !=(CustomStatusExt lhs, CustomStatusExt rhs) => !(lhs == rhs);


            public CustomStatusExt(string Name, bool IsAuto)
            {
                this.Name = Name;
                this.IsAuto = IsAuto;
            }
        }

        /// <summary>
        /// Identifies a sheet by its guid string. Both IsEquals overloads compare that string with
        /// string.Equals and treat two nulls as equal.
        /// </summary>
        public class DefaultSheet
        {
            public string Guid { get; }

            public DefaultSheet(string guid)
            {
                Guid = guid;
            }

            public DefaultSheet(SMarker.DefaultSheet defaultSheet)
            {
                Guid = defaultSheet.guid;
            }

            public static bool IsEquals(DefaultSheet first, DefaultSheet second)
            {
                if (first == null && second == null) return true;
                if (first == null || second == null) return false;

                return string.Equals(first.Guid, second.Guid);
            }

            public static bool IsEquals(DefaultSheet first, SMarker.DefaultSheet second)
            {
                if (first == null && second == null) return true;
                if (first == null || second == null) return false;

                return string.Equals(first.Guid, second.guid);
            }

            public SMarker.DefaultSheet create() {
                return new SMarker.DefaultSheet {
                    guid = Guid
                };
            }
        }

        /// <summary>
        /// Records a change to a marker: the set of changed fields plus full previous and new
        /// markers, serialized as a Differences comment.
        /// </summary>
        public class DiffComment : Comment
        {
            /// <summary>
            /// Bitwise union of sixteen Marker.Field flags, usable as a mask against Fields.
            /// </summary>
            public const Marker.Field Important = Marker.Field.Reporter | Marker.Field.Title | Marker.Field.Assigned |
                                                       Marker.Field.Watchers | Marker.Field.Visibility | Marker.Field.Tags |
                                                       Marker.Field.Deadline | Marker.Field.Priority | Marker.Field.StampColor |
                                                       Marker.Field.StampAbbr | Marker.Field.Procore | Marker.Field.CDELinks |
                                                       Marker.Field.DefaultSheet | Marker.Field.CustomStatus | Marker.Field.CustomType | Marker.Field.DeletedAt;

            public Marker.Field Fields { get; private set; }
            public Marker Prev { get; private set; }
            public Marker New { get; private set; }

            /// <summary>
            /// Instances here come from Comment.create, which calls from() right after
            /// construction.
            /// </summary>
            protected internal DiffComment() {}

            /// <summary>
            /// Adds the Differences type, the changed-field flags and both markers, via
            /// SMarker.Diff.create, to the shared header from base.create().
            /// </summary>
            public override SMarker.Comment create()
            {
                SMarker.Comment s = base.create();
                s.type = SMarker.Comment.CommentType.Differences;
                s.differences = Fields;
                s.prev_marker = SMarker.Diff.create(Prev);
                s.new_marker = SMarker.Diff.create(New);
                return s;
            }

            /// <summary>
            /// After the shared fields, rebuilds Prev and New as full Marker objects from the
            /// serialized snapshots.
            /// </summary>
            public override void from(SMarker.Comment s)
            {
                base.from(s);
                Fields = s.differences;
                Prev = new Marker(s.prev_marker);
                New = new Marker(s.new_marker);
            }
        }

        public partial class Markup
        {
            public MarkupType type { get; private set; }

            public MarkupRect rect { get; private set; }

            public MarkupFill fill { get; private set; }

            public MarkupStroke stroke { get; private set; }
        }
    }
}
