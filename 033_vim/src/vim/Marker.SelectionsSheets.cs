using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Evvirel.Clashes;
using ralveto;
using static ralveto.Project;
using vim.SearchProto;
using fake_vector3d = vim.Vector3d;

namespace vim
{
    public partial class Marker
    {
        public class Selection
        {
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public string AuthoringToolId { get; private set; }
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public long UniqueEvvirelId { get; private set; }

            public Selection(string AuthoringToolId, long UniqueEvvirelId)
            {
                this.AuthoringToolId = AuthoringToolId;
                this.UniqueEvvirelId = UniqueEvvirelId;
            }

            public Selection(SMarker.Selection s)
            {
                AuthoringToolId = s.authoring_tool_id;
                UniqueEvvirelId = s.unique_evvirel_id;
            }

            public SMarker.Selection create()
            {
                return new SMarker.Selection
                {
                    authoring_tool_id = AuthoringToolId,
                    unique_evvirel_id = UniqueEvvirelId
                };
            }

            /// <summary>
            /// The hash starts from the id cut to 32 bits. When there is an authoring tool id, the
            /// hash is folded together with it. Equal selections always get the same hash, because
            /// Equals compares the same two fields.
            /// </summary>
            public override int GetHashCode()
            {
                int hash = (int) UniqueEvvirelId;
                if (string.IsNullOrEmpty(AuthoringToolId) == false)
                {
                    hash = (int)Hash.Int(AuthoringToolId, (uint)hash);
                }
                return hash;
            }

            public override bool Equals(object obj)
            {
                if (obj == this) return true;
                // A type test that also binds sel. Any object that is not a Selection counts as
                // unequal.
                if (obj is Selection sel == false) return false;

                return String.Equals(AuthoringToolId, sel.AuthoringToolId) && UniqueEvvirelId == sel.UniqueEvvirelId;
            }

            /// <summary>
            /// Two nulls count as equal; a null and a non-null count as unequal.
            /// </summary>
            public static bool IsEquals(Selection s0, Selection s1)
            {
                if (s0 == null)
                {
                    return s1 == null;
                }

                if (s1 == null)
                {
                    return s0 == null;
                }

                return string.Equals(s0.AuthoringToolId, s1.AuthoringToolId) && s0.UniqueEvvirelId == s1.UniqueEvvirelId;
            }

            /// <summary>
            /// Null and empty lists count as equal. Otherwise both lists must have the same count
            /// and pairwise equal items in the same order, so a reordered list counts as different.
            /// </summary>
            public static bool IsEquals(List<Selection> s0, List<Selection> s1)
            {
                if (s0 == null || s0.Count == 0)
                {
                    return s1 == null || s1.Count == 0;
                }

                if (s1 == null || s1.Count == 0)
                {
                    return s0 == null || s0.Count == 0;
                }

                if (s0.Count != s1.Count) return false;

                for (var i = 0; i < s0.Count; i++)
                {
                    if (IsEquals(s0[i], s1[i]) == false)
                        return false;
                }

                return true;
            }

            /// <summary>
            /// Turns stored selections into Selection objects so the mixed list overloads can share
            /// one comparison. A null list stays null and is treated like an empty one.
            /// </summary>
            static List<Selection> listSelections(List<SMarker.Selection> s)
            {
                if (s == null) return null;

                var r = new List<Selection>(s.Count);
                foreach (var i in s)
                {
                    r.Add(new Selection(i));
                }

                return r;
            }

            /// <summary>
            /// Converts both stored lists and compares them with the same null, empty and order
            /// rules as the list overload.
            /// </summary>
            public static bool IsEquals(List<SMarker.Selection> _s0, List<SMarker.Selection> _s1)
            {
                var s0 = listSelections(_s0);
                var s1 = listSelections(_s1);

                return IsEquals(s0, s1);
            }

            public static bool IsEquals(List<Selection> _s0, List<SMarker.Selection> _s1)
            {
                var s1 = listSelections(_s1);
                return IsEquals(_s0, s1);
            }
        }

        /// <summary>
        /// OBSOLETE. Should be used for reading legacy data only.
        /// </summary>
        public class SelectionName
        {
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public string Name { get; private set; }
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public vim.SearchProto.SelectionStorageItemLIIL StorageItem { get; private set; }
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public List<ralveto.Project.Props5.EntityID> Entities { get; private set; }
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public string ATID { get; private set; }

            public void UpdateStorage(vim.SearchProto.SelectionStorageItemLIIL storage)
            {
                StorageItem = storage;
            }

            public void UpdateEntities(List<ralveto.Project.Props5.EntityID> Entities)
            {
                this.Entities = Entities;
            }

            public SelectionName(string Name, string ATID, ralveto.Project.Props5.EntityID entity)
            {
                this.Name = Name;
                this.ATID = ATID;
                this.Entities = new List<ralveto.Project.Props5.EntityID> { entity };
            }

            /// <summary>
            /// The stored form keeps the storage fields flat; they are regrouped into one
            /// StorageItem. Entities is not read from the stored form and stays null.
            /// </summary>
            public SelectionName(SMarker.SelectionName s)
            {
                Name = s.name;
                ATID = s.ATID;
                StorageItem = new vim.SearchProto.SelectionStorageItemLIIL
                {
                    cad_id = s.cad_id,
                    instance_cad_part_id = s.instance_cad_part_id,
                    entity_id = s.entity_id,
                    sceneBindUniqueId = s.sceneBindUniqueId
                };
            }

            /// <summary>
            /// StorageItem must be set before this is called, or reading its fields throws.
            /// Entities is not written.
            /// </summary>
            public SMarker.SelectionName create()
            {
                return new SMarker.SelectionName
                {
                    name = Name,
                    ATID = ATID,
                    cad_id = StorageItem.cad_id,
                    instance_cad_part_id = StorageItem.instance_cad_part_id,
                    entity_id = StorageItem.entity_id,
                    sceneBindUniqueId = StorageItem.sceneBindUniqueId
                };
            }

            /// <summary>
            /// Compares name, ATID and StorageItem; Entities is not part of equality.
            /// s0.StorageItem must not be null.
            /// </summary>
            public static bool IsEquals(SelectionName s0, SelectionName s1)
            {
                if (s0 == null)
                {
                    return s1 == null;
                }

                if (s1 == null)
                {
                    return s0 == null;
                }

                if (string.Equals(s0.Name, s1.Name) == false) return false;
                if (string.Equals(s0.ATID, s1.ATID) == false) return false;
                if (s0.StorageItem.Equals(s1.StorageItem) == false) return false;

                return true;
            }

            /// <summary>
            /// Null and empty lists count as equal; otherwise items are compared pairwise in order.
            /// </summary>
            public static bool IsEquals(List<SelectionName> s0, List<SelectionName> s1)
            {
                if (s0 == null || s0.Count == 0)
                {
                    return s1 == null || s1.Count == 0;
                }

                if (s1 == null || s1.Count == 0)
                {
                    return s0 == null || s0.Count == 0;
                }

                if (s0.Count != s1.Count) return false;

                for (var i = 0; i < s0.Count; i++)
                {
                    if (IsEquals(s0[i], s1[i]) == false)
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// OBSOLETE. Should be used for reading legacy data only.
        /// </summary>
        public class SelectionNames
        {
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public List<SelectionName> Items { get; private set; }
            public int cacheRevision { get; set; }

            /// <summary>
            /// Only Items are compared; cacheRevision does not affect equality.
            /// </summary>
            public static bool IsEquals(SelectionNames s0, SelectionNames s1)
            {
                if (s0 == null)
                {
                    return s1 == null;
                }

                if (s1 == null)
                {
                    return s0 == null;
                }

                return SelectionName.IsEquals(s0.Items, s1.Items);
            }

            public SelectionNames(List<SelectionName> Items)
            {
                this.Items = Items;
            }
        }

        public class Sheet
        {
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public string Name { get; private set; }

            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public string Number { get; private set; }

            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public int Id { get; private set; }

            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public string Guid { get; private set; }

            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public Vector2 ViewCenter { get; private set; }

            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public float ViewScale { get; private set; }

            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public Vector2 ViewMarker { get; private set; }

            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public string PortId { get; private set; }

            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public Vector3 Position3d { get; private set; }

            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public bool Is3d { get; private set; }

            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public float Aspect { get; private set; }

            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public string UUID { get; private set; }

            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public bool IsExistBind { get; protected internal set; }

            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public Vector3d Position3dBind { get; private set; }
            
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public SheetRevision Revision { get; private set; }

            /// <summary>
            /// Equality with a tolerance of 0.001 for the view vectors and positions. ViewScale and
            /// Aspect are compared exactly. Position3d is compared only when both sheets are 3D.
            /// Position3dBind is compared only when both sheets are bound and 3D. For 2D sheets,
            /// different 3D positions therefore still count as equal.
            /// </summary>
            public static bool IsEquals(Sheet s0, Sheet s1)
            {
                if (s0 == null)
                {
                    return s1 == null;
                }

                if (s1 == null)
                {
                    return s0 == null;
                }

                var epsilon = 0.001f;

                if (string.Equals(s0.Name, s1.Name) == false) return false;
                if (string.Equals(s0.Number, s1.Number) == false) return false;
                if (s0.Id != s1.Id) return false;
                if (string.Equals(s0.Guid, s1.Guid) == false) return false;
                if (Vector2.IsEquals(s0.ViewCenter, s1.ViewCenter, epsilon) == false) return false;
                if (s0.ViewScale != s1.ViewScale) return false;
                if (Vector2.IsEquals(s0.ViewMarker, s1.ViewMarker, epsilon) == false) return false;
                if (string.Equals(s0.PortId, s1.PortId) == false) return false;
                if (s0.Is3d != s1.Is3d) return false;
                // Is3d is already known to match here, so testing only s0 covers both sheets.
                if (s0.Is3d)
                {
                    if (Vector3.IsEquals(s0.Position3d, s1.Position3d, epsilon) == false) return false;
                }

                if (s0.Aspect != s1.Aspect) return false;
                if (string.Equals(s0.UUID, s1.UUID) == false) return false;
                if (s0.IsExistBind != s1.IsExistBind) return false;
                // For 2D sheets the bound position is ignored, even when both sheets are bound.
                if (s0.IsExistBind)
                {
                    if (s0.Is3d)
                    {
                        if (Vector3d.IsEquals(s0.Position3dBind, s1.Position3dBind, epsilon) == false) return false;
                    }
                }

                if (SheetRevision.IsEquals(s0.Revision, s1.Revision) == false) return false;

                return true;
            }

            /// <summary>
            /// Copy constructor. The revision is deep-copied, and a null revision stays null.
            /// </summary>
            public Sheet(Sheet other)
            {
                Name = other.Name;
                Number = other.Number;
                Id =  other.Id;
                Guid = other.Guid;
                ViewCenter = other.ViewCenter;
                ViewScale = other.ViewScale;
                ViewMarker = other.ViewMarker;
                PortId =  other.PortId;
                Position3d = other.Position3d;
                Is3d = other.Is3d;
                Aspect = other.Aspect;
                UUID = other.UUID;
                IsExistBind = other.IsExistBind;
                Position3dBind = other.Position3dBind;
                if (other.Revision != null)
                    Revision = new SheetRevision(other.Revision);
            }

            /// <summary>
            /// Creates a revision that carries only this UUID, so Revision is never null after this
            /// constructor.
            /// </summary>
            public Sheet(string name, string number, int id, string guid, Vector2 viewCenter, float viewScale, Vector2 viewMarker, string portId, Vector3 position3d, bool is3d, float aspect, string UUID)
            {
                Name = name;
                Number = number;
                Id = id;
                Guid = guid;
                ViewCenter = viewCenter;
                ViewScale = viewScale;
                ViewMarker = viewMarker;
                PortId = portId;
                Position3d = position3d;
                Is3d = is3d;
                Aspect = aspect;
                this.UUID = UUID;
                this.Revision = new SheetRevision(UUID, null, null);
            }

            /// <summary>
            /// The revision must not be null. The sheet's UUID is taken from it, and the revision
            /// is copied so the caller's object is not shared.
            /// </summary>
            public Sheet(string name, string number, int id, string guid, Vector2 viewCenter, float viewScale, Vector2 viewMarker, string portId, Vector3 position3d, bool is3d, float aspect, SheetRevision revision)
            {
                Name = name;
                Number = number;
                Id = id;
                Guid = guid;
                ViewCenter = viewCenter;
                ViewScale = viewScale;
                ViewMarker = viewMarker;
                PortId = portId;
                Position3d = position3d;
                Is3d = is3d;
                Aspect = aspect;
                this.UUID = revision.uuid;
                this.Revision = new SheetRevision(revision);
            }

            /// <summary>
            /// Reads the stored fields one to one, with no coordinate change. Revision stays null
            /// here; only the BindTransform constructor reads s.revision.
            /// </summary>
            public Sheet(SMarker.Sheet s)
            {
                Name = s.name;
                Number = s.number;
                Id = s.id;
                Guid = s.guid;
                ViewCenter = new Vector2(s.viewCenter);
                ViewScale = s.viewScale;
                ViewMarker = new Vector2(s.viewMarker);
                PortId = s.portId;
                Position3d = s.position3d;
                Is3d = s.is3d;
                Aspect = s.aspect;
                UUID = s.uuid;
                IsExistBind = s.exist_bind;
                Position3dBind = s.position3d_bind;
            }

            /// <summary>
            /// Builds a sheet from its stored form and moves Position3d into the scene's
            /// coordinates. Coordinates change only when MarkerAPI.IsLocalCoordSystem is set;
            /// otherwise Position3d stays as stored. When a valid bound position exists, Position3d
            /// is recomputed from Position3dBind and the stored position3d is ignored. With no
            /// bound position, the stored position3d goes back through the inverse of bind.offset.
            /// This constructor is also the only place a stored revision is read.
            /// </summary>
            public Sheet(bool isValidBind, MarkerAPI.BindTransform bind, SMarker.Sheet s) : this(s)
            {
                if (MarkerAPI.IsLocalCoordSystem)
                {
                    // A bound position is used only when the sheet has one and the caller reports
                    // the bind as valid. Otherwise the stored position3d is used as an
                    // offset-space point.
                    if (IsExistBind && isValidBind)
                    {
                        // When toLocal is set, it maps the bound position straight to local space.
                        // Without it, the bound position is treated as offset space and put
                        // through the inverse offset. create(bool, BindTransform) must mirror both
                        // branches so a save after a load returns the same value.
                        if (bind.toLocal != null)
                        {
                            Position3d = bind.toLocal.TransformPoint(Position3dBind).ToVector3();
                        }
                        else
                        { 
                            Position3d = bind.offset.TransformPointInv(Position3dBind).ToVector3(); 
                        }
                    }
                    else
                    {
                        // Undoes bind.offset. create(bool, BindTransform) applies
                        // bind.offset.TransformPoint on the way out, so a load followed by a save
                        // gives back the same position3d.
                        Position3d = bind.offset.TransformPointInv(Position3d);
                    }
                }

                if (s.revision != null)
                    Revision = new SheetRevision(s.revision);
            }

            /// <summary>
            /// The stored form in current coordinates. position3d is written as a new vector built
            /// from the components. A null revision is stored as null.
            /// </summary>
            public SMarker.Sheet create()
            {
                var s = new SMarker.Sheet
                {
                    name = Name,
                    number = Number,
                    id = Id,
                    guid = Guid,
                    viewCenter = new vim.Vector2
                    {
                        x = ViewCenter.x,
                        y = ViewCenter.y
                    },
                    viewScale = ViewScale,
                    viewMarker = new vim.Vector2
                    {
                        x = ViewMarker.x,
                        y = ViewMarker.y
                    },
                    portId = PortId,
                    position3d = new Vector3() {x = Position3d.x, y = Position3d.y, z = Position3d.z},
                    is3d = Is3d,
                    aspect = Aspect,
                    uuid = UUID,
                    exist_bind = IsExistBind,
                    position3d_bind = Position3dBind,
                    revision = Revision != null ? Revision.create() : null
                };

                return s;
            }

            /// <summary>
            /// The stored form for a local coordinate system. This is the inverse of the
            /// constructor that takes a BindTransform. With a valid bound position, position3d is
            /// rebuilt from position3d_bind, so the bound value always wins over the local
            /// Position3d. Without one, the local Position3d is moved back through bind.offset.
            /// When IsLocalCoordSystem is off, the result equals create().
            /// </summary>
            public SMarker.Sheet create(bool isValidBind, MarkerAPI.BindTransform bind)
            {
                var s = create();

                if (MarkerAPI.IsLocalCoordSystem)
                {
                    if (IsExistBind && isValidBind)
                    {
                        if (bind.toLocal != null)
                        {
                            // toWorld maps the bound position back here, matching the toLocal
                            // branch of the loading constructor.
                            s.position3d = bind.toWorld.TransformPoint(s.position3d_bind).ToVector3();
                        }
                        else
                        { 
                            s.position3d = s.position3d_bind.ToVector3();
                        }
                    }
                    else
                    {
                        s.position3d = bind.offset.TransformPoint(s.position3d);
                    }
                }

                return s;
            }

            /// <summary>
            /// Records the current position as the bound position and sets IsExistBind. A sheet
            /// that is already bound keeps its Position3dBind, so repeated calls do not pick up
            /// later edits to Position3d. The toWorld inverse step below runs only when the bound
            /// position is first recorded and toLocal is set.
            /// </summary>
            protected internal void makeBind(MarkerAPI.BindTransform bind)
            {
                if (IsExistBind == false)
                {
                    if (MarkerAPI.IsLocalCoordSystem)
                    {
                        // In a local coordinate system, Position3d is local. bind.offset turns it
                        // into the offset space that the loading constructor expects when toLocal
                        // is null.
                        Position3dBind = bind.offset.TransformPoint(Position3d.ToVector3d());
                    }
                    else
                    {
                        Position3dBind = Position3d.ToVector3d();
                    }
                }

                // This step runs only when the bound position is first recorded, so the toWorld
                // inverse is applied once.
                if (IsExistBind == false && bind.toLocal != null)
                {
                    Position3dBind = bind.toWorld.TransformPointInv(Position3dBind);
                }

                IsExistBind = true;
            }
        }

        /// <summary>
        /// OPTIONAL. Field HAS DEFAULT VALUES for compatibility issues. You may skip setting it if you need.
        /// </summary>
        public class SheetRevision
        {
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public string uuid { get; private set; }
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public string project_revision_uuid { get; private set; }
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public CDELink cde_link { get; private set; }

            /// <summary>
            /// Two nulls count as equal. Otherwise the UUIDs and project revision UUIDs must match
            /// exactly, and the CDE links must be equal.
            /// </summary>
            public static bool IsEquals(SheetRevision s0, SheetRevision s1)
            {
                if (s0 == null)
                {
                    return s1 == null;
                }

                if (s1 == null)
                {
                    return s0 == null;
                }

                if (string.Equals(s0.uuid, s1.uuid) == false) return false;
                if (string.Equals(s0.project_revision_uuid, s1.project_revision_uuid) == false) return false;
                if (ralveto.Project.CDELink.IsEquals(s0.cde_link, s1.cde_link) == false) return false;

                return true;
            }

            /// <summary>
            /// The CDE link is copied when present, so the new revision never shares it with the
            /// source.
            /// </summary>
            public SheetRevision(SMarker.SheetRevision other)
            {
                uuid = other.uuid;
                project_revision_uuid = other.project_revision_uuid;
                if (other.cde_link != null)
                    cde_link = new CDELink(other.cde_link);
            }

            public SheetRevision(SheetRevision other)
            {
                uuid = other.uuid;
                project_revision_uuid = other.project_revision_uuid;
                if (other.cde_link != null)
                    cde_link = new CDELink(other.cde_link);
            }

            public SheetRevision(string uuid, string project_revision_uuid, CDELink cde_link)
            {
                this.uuid = uuid;
                this.project_revision_uuid = project_revision_uuid;
                if (cde_link != null)
                    this.cde_link = new CDELink(cde_link);
            }

            public SMarker.SheetRevision create()
            {
                var s = new SMarker.SheetRevision
                {
                    uuid = uuid,
                    project_revision_uuid = project_revision_uuid,
                    cde_link = cde_link != null ? cde_link.create() : null
                };
                return s;
            }
        }

        public class Snapshot
        {
            public object data;
            
            public LinksStruct Links { get; set; }
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public string Filename { get; private set; }
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public Stream Data_original { get; set; }
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public Stream Data_small { get; set; }
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public int sub_markups_type { get; private set; }

            /// <summary>
            /// Another name for sub_markups_type, whose values match BackgroundType.
            /// </summary>
            public int background_type => sub_markups_type;

            public enum BackgroundType
            {
                UNKNOWN = 0,
                FROM_REVIT = 4,
                FROM_NAVIS = 5,
                FROM_NAVIS_CLASH = 6,
                FROM_ARCHICAD = 7,
                FROM_AUTOCAD = 8,
                FROM_TEKLA = 9,
                FROM_BCF = 10,
            }

            public struct LinksStruct
            {
                public string Original;
                public string Small;
            }

            /// <summary>
            /// Compares the file name and sub_markups_type, plus both links unless ignore_links is
            /// set. The stream contents are never compared.
            /// </summary>
            public static bool IsEquals(Snapshot s0, Snapshot s1, bool ignore_links=false)
            {
                if (s0 == null)
                {
                    return s1 == null;
                }

                if (s1 == null)
                {
                    return s0 == null;
                }

                if (string.Equals(s0.Filename, s1.Filename) == false) return false;
                if (ignore_links == false)
                {
                    if (string.Equals(s0.Links.Original, s1.Links.Original) == false) return false;
                    if (string.Equals(s0.Links.Small, s1.Links.Small) == false) return false;
                }
                if (s0.sub_markups_type != s1.sub_markups_type) return false;

                return true;
            }

            /// <summary>
            /// Returns null for a null stored snapshot, so the mixed overloads below keep the null
            /// rules of IsEquals.
            /// </summary>
            public static Snapshot New(SMarker.Snapshot s)
            {
                return s == null ? null : new Snapshot(s);
            }

            public static bool IsEquals(SMarker.Snapshot s0, SMarker.Snapshot s1, bool ignore_links=false)
            {
                return IsEquals(New(s0), New(s1), ignore_links);
            }

            public static bool IsEquals(Snapshot s0, SMarker.Snapshot s1, bool ignore_links=false)
            {
                return IsEquals(s0, New(s1), ignore_links);
            }

            /// <summary>
            /// An empty or null file name is replaced by "empty", so such snapshots compare equal
            /// by name. The streams are kept as given, not copied.
            /// </summary>
            public Snapshot(string filename, Stream data_original, Stream data_small, int sub_markups_type)
            {
                this.Filename = filename;

                if (String.IsNullOrEmpty(filename)) this.Filename = "empty";

                this.Data_original = data_original;
                this.Data_small = data_small;
                this.sub_markups_type = sub_markups_type;
            }

            /// <summary>
            /// The file name is taken as stored, without the "empty" substitution.
            /// </summary>
            public Snapshot(SMarker.Snapshot s)
            {
                Links = new LinksStruct
                {
                    Original = s.links.original,
                    Small = s.links.small,
                };

                Filename = s.filename;
                Data_original = s.data_original;
                Data_small = s.data_small;
                sub_markups_type = s.sub_markups_type;
            }

            public SMarker.Snapshot create()
            {
                var s = new SMarker.Snapshot
                {
                    links = new SMarker.Snapshot.LinksStruct
                    {
                        original = Links.Original,
                        small = Links.Small
                    },
                    filename = Filename,
                    data_original = Data_original,
                    data_small = Data_small,
                    sub_markups_type = this.sub_markups_type,
                };

                return s;
            }
        }

        public class TextComment : Comment
        {
            public string Text { get; private set; }

            public TextComment(string reporter, string text)
            {
                GUID = Guid.NewGuid();
                Created = ralveto.Utils.NowWithLocalClockOffset;
                Reporter = reporter;
                Text = text;
            }

            /// <summary>
            /// Sets only the text. GUID, Created and Reporter keep their defaults unless from()
            /// fills them later.
            /// </summary>
            public TextComment(string text)
            {
                Text = text;
            }

            public override SMarker.Comment create()
            {
                var c = base.create();
                c.type = SMarker.Comment.CommentType.Text;
                c.text = Text;
                return c;
            }

            /// <summary>
            /// Base fields are read first, then the text.
            /// </summary>
            public override void from(SMarker.Comment s)
            {
                base.from(s);
                Text = s.text;
            }
        }

        public struct Vector2
        {
            public float x;
            public float y;

            /// <summary>
            /// Strict comparison: a difference exactly equal to epsilon counts as different, and
            /// any NaN component makes the result false.
            /// </summary>
            public static bool IsEquals(Vector2 v0, Vector2 v1, float epsilon)
            {
                if (!(Math.Abs(v0.x - v1.x) < epsilon)) return false;
                if (!(Math.Abs(v0.y - v1.y) < epsilon)) return false;
                return true;
            }

            public Vector2(vim.Vector2 s)
            {
                x = s.x;
                y = s.y;
            }

            public vim.Vector2 createVector2()
            {
                return new vim.Vector2()
                {
                    x = x,
                    y = y
                };
            }

            // the viewer's markups hand the core's vectors in and out where a marker vector is stored
            public static implicit operator Vector2(vim.Vector2 s) => new Vector2(s);
            public static implicit operator vim.Vector2(Vector2 s) => s.createVector2();
        }

        public class VisSelect
        {
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public VisGroup group { get; private set; }
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public SViewPoint.ViewDiscipline discipline { get; private set; }
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public int sceneVisibility { get; private set; }

            /// <summary>
            /// The group is cloned, so later changes to the caller's group do not reach this
            /// object.
            /// </summary>
            public VisSelect(int sceneVisibility, VisGroup group, SViewPoint.ViewDiscipline discipline)
            {
                this.sceneVisibility = sceneVisibility;
                if (group != null)
                    this.group = group.clone();
                this.discipline = discipline;
            }

            public VisSelect(SMarker.VisSelect sselect)
            {
                sceneVisibility = sselect.sceneVisibility;
                if (sselect.group != null)
                    group = sselect.group.clone();
                discipline = (SViewPoint.ViewDiscipline)sselect.discipline;
            }

            /// <summary>
            /// The group is cloned again, so the stored form never shares it with this object.
            /// </summary>
            public SMarker.VisSelect create()
            {
                var sselect = new SMarker.VisSelect();
                sselect.sceneVisibility = sceneVisibility;
                if (group != null)
                    sselect.group = group.clone();
                sselect.discipline = (int)discipline;
                return sselect;
            }

            /// <summary>
            /// Both sides are turned into their stored form and compared there. A null side stays
            /// null, so the null handling comes from SMarker.VisSelect.IsEquals.
            /// </summary>
            public static bool IsEquals(VisSelect p0, VisSelect p1)
            {
                SMarker.VisSelect pSelect0 = null;
                SMarker.VisSelect pSelect1 = null;
                if (p0 != null)
                    pSelect0 = p0.create();
                if (p1 != null)
                    pSelect1 = p1.create();


                return SMarker.VisSelect.IsEquals(pSelect0, pSelect1);
            }

            public static bool IsEquals(VisSelect p0, SMarker.VisSelect p1)
            {                
                SMarker.VisSelect pSelect0 = null;
                if (p0 != null)
                    pSelect0 = p0.create();

                return SMarker.VisSelect.IsEquals(pSelect0, p1);
            }
        }

        public struct NewArgs
        {
            public Guid GUID;
            public string title;
            public string reporter;
            public Bind3d bind3d;
            public CameraTransform camera;
            public Snapshot snapshot;
            public List<Markup> markups;
            public SMarker.VisualOperations visual_operations;
            public SelectionNames selection_names;
            public List<Plane> sectioncuts;
            public Sheet sheet;
            public RClash rclash; 
            public Clash clash;
            public Prop prop;
        }
        
        /// <summary>
        /// Bit flags that can be combined into one change mask; each member holds a single bit.
        /// Values from 2^32 upward need the ulong base type.
        /// </summary>
        [Flags]
        public enum Field : ulong
        {
            None = 0UL,
            Header = 1UL,
            Reporter = 2UL,
            Title = 8UL,
            Status = 16UL,
            Assigned = 32UL,
            Watchers = 64UL,
            Visibility = 128UL,
            Tags = 256UL, Deadline = 512UL,
            Markups = 1024UL,
            Camera = 2048UL,
            Snapshot = 4096UL, Selections = 8192UL,
            Sectioncuts = 16384UL,
            Sheet = 32768UL,
            Clash = 65536UL,
            VisSelect = 131072UL,
            ColorSelect = 262144UL,
            PhaseSelect = 524288UL,
            Priority = 1048576UL,
            Bind3d = 2097152UL,
            InternalProperties = 4194304UL,
            StampColor = 8388608UL,
            StampAbbr = 16777216UL,
            StampScale = 33554432UL,
            Procore = 67108864UL,
            Pin = 134217728UL,
            CDELinks = 268435456UL,
            CompareSheet = 536870912UL,
            VisualOperations = 1073741824UL,
            SelectionNames = 4294967296UL,
            RClash = 8589934592UL,
            Prop = 17179869184L,
            DefaultSheet = 34359738368L,
            CustomStatus = 68719476736L,
            CustomType = 137438953472L,
            DeletedAt = 274877906944L,
            LockAuthorID = 549755813888L, WORKFLOW_COUNT = 1099511627776L, // the viewer's lock author and workflow counters
            all = ulong.MaxValue, // every field; callers walking the members skip it
            // the viewer's (047) names of the same fields
            Viewpoint = Camera, Position3d = Bind3d, Colors = ColorSelect, Step = PhaseSelect, Section = Sectioncuts, Selection = Selections,
            VisibilityStyle = VisSelect, VisibilityRule = VisSelect, ClashIdList = Clash, Color = StampColor, CustomStatusList = CustomStatus,
            CustomTypeList = CustomType, Deleted = DeletedAt, cde_links = CDELinks, OverallStatus = Status, PriorityInfo = Priority,
            AssigneeID = Assigned, deadline = Deadline, Stamp = StampAbbr | StampColor, // a stamp as the clash automation sets it
        }
        /// <summary>The viewer's stamp-hidden bit, next above Field's own.</summary>
        public const long FieldStampHiddenInt = 2199023255552L;

        /// <summary>
        /// Auto layout lets the runtime order the fields. The struct is private, so its layout is
        /// not part of any outside contract.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct CompareContext
        {
            public DateTime t_cur;
            public bool eq;
            public bool gt;
            public bool lt;
            public MarkerAPI.Cache cache;
            public ProjectReference projectReference;
            public SMarkerOperation.Src src;
            public Marker marker;
        }

        public enum MarkupType 
        {
            None = 0,
            Arrow = 1,
            Rect = 2,
            Ellipse = 3,
            Text = 4,
            Callout = 5,
            Polyline = 6,
            Pen = 7,
            OpenPolyline = 8,
            Polygon, RoundRect, // the viewer's (047) markup shapes
            Freetext = Text, Square = Rect, Rectangle = Rect, Ink = Pen,
        }

        public enum MarkupAlignment
        {
            Left = 0,
            Center = 1,
            Right = 2
        }


        public partial class RClashItem
        {
            /// <summary>
            /// Starts with an empty slot set built from 0. Slots are not part of equality.
            /// </summary>
            public Evvirel.Clashes.ClashEntitySlots slots = new ClashEntitySlots(0);
            SMarker.RClashItem s;
            /// <summary>READ-ONLY. The stored item (a copy): both sides' scene bind and object ids.</summary>
            public SMarker.RClashItem Item => s;
            
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public Guid GUID => s.GUID;
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public string Name => s.Name;
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public DateTime FoundAt => s.FoundAt;
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public long Number => s.Number;
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public string ApprovedBy => s.ApprovedBy;
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public DateTime ApprovedAt => s.ApprovedAt;
            public string Level => s.Level;
            public string Room => s.Room;
            public string Zone => s.Zone;
            public string Area => s.Area;
            public string Space => s.Space;
            public SGrid ClosestGrid => s.ClosestGrid;
            public List<SGridPair> GridIntersectionsInProximity => s.GridIntersectionsInProximity;
            public string SrcA => s.SrcA;
            public string SrcB => s.SrcB;
            
            /// <summary>
            /// Gives a reference to the stored body so the ref comparisons can read it in place.
            /// </summary>
            public ref SMarker.RClashItem internal_body => ref s;

            /// <summary>
            /// Compares only what shows in a clash screenshot: GUID, state, the absolute centre,
            /// and the absolute contact points, each within 0.001 per axis. Contacts are compared
            /// by index, so the same points in a different order count as different. A null contact
            /// list and an empty one count as equal.
            /// </summary>
            public static bool IsEqualsForScreenshot(ref SMarker.RClashItem c0, ref SMarker.RClashItem c1)
            {
                if (c0.GUID != c1.GUID) return false;
                if (c0.state != c1.state) return false;
                if (Vector3d.IsEquals(c0.center.Abs, c1.center.Abs, 0.001f) == false) return false;

                // The null-conditional Count yields null for a null list, so "> 0" is false for
                // both null and empty.
                if (c0.Contacts?.Count > 0)
                {
                    if (c1.Contacts?.Count > 0)
                    {
                        int count = c0.Contacts.Count;
                        if (count != c1.Contacts.Count) return false;
                        
                        for (int i = 0; i < count; ++i)
                        {
                            if (Vector3d.IsEquals(c0.Contacts[i].Abs, c1.Contacts[i].Abs, 0.001f) == false)
                                return false;
                        }

                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    if (c1.Contacts?.Count > 0)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
            }

            /// <summary>
            /// Full comparison of two clash bodies: the screenshot fields first, then names,
            /// numbers, exact timestamps, locations and grid data. The A/B fields are compared
            /// without regard to side. Each A or B value of c0 only has to equal either the A or
            /// the B value of c1. So a clash with its two sides swapped still counts as equal.
            /// </summary>
            public static bool IsEquals(ref SMarker.RClashItem c0, ref SMarker.RClashItem c1)
            {
                if (IsEqualsForScreenshot(ref c0, ref c1) == false) return false;
                if (string.Equals(c0.Name, c1.Name) == false) return false;
                if (c0.Number != c1.Number) return false;
                // Timestamps are compared by Ticks, so two times with the same Ticks and a
                // different DateTimeKind still count as equal.
                if (c0.FoundAt.Ticks != c1.FoundAt.Ticks) return false;
                if (string.Equals(c0.ApprovedBy, c1.ApprovedBy) == false) return false;
                if (c0.ApprovedAt.Ticks != c1.ApprovedAt.Ticks) return false;
                // Order-free check. c0's A must match c1's A or B, and c0's B must match c1's A or
                // B. The same rule applies to the object ids, geometry ids and sources below.
                if (c0.sceneBindUniqueIdA != c1.sceneBindUniqueIdA && 
                    c0.sceneBindUniqueIdA != c1.sceneBindUniqueIdB) return false;
                if (c0.sceneBindUniqueIdB != c1.sceneBindUniqueIdA && 
                    c0.sceneBindUniqueIdB != c1.sceneBindUniqueIdB) return false;
                if (c0.firstObjectA_evvirel_id != c1.firstObjectA_evvirel_id && 
                    c0.firstObjectA_evvirel_id != c1.firstObjectB_evvirel_id) return false;
                if (c0.firstObjectB_evvirel_id != c1.firstObjectA_evvirel_id && 
                    c0.firstObjectB_evvirel_id != c1.firstObjectB_evvirel_id) return false;
                if (c0.geometryA_evvirel_id != c1.geometryA_evvirel_id &&
                    c0.geometryA_evvirel_id != c1.geometryB_evvirel_id) return false;
                if (c0.geometryB_evvirel_id != c1.geometryA_evvirel_id &&
                    c0.geometryB_evvirel_id != c1.geometryB_evvirel_id) return false;
                
                if (string.Equals(c0.Level, c1.Level) == false) return false;
                if (string.Equals(c0.Room, c1.Room) == false) return false;
                if (string.Equals(c0.Zone, c1.Zone) == false) return false;
                if (string.Equals(c0.Area, c1.Area) == false) return false;
                if (string.Equals(c0.Space, c1.Space) == false) return false;
                if (SGrid.IsEquals(c0.ClosestGrid, c1.ClosestGrid) == false) return false;
                if (SGridPair.IsEquals(c0.GridIntersectionsInProximity, c1.GridIntersectionsInProximity) == false) return false;
                
                if (String.Equals(c0.SrcA, c1.SrcA) == false && String.Equals(c0.SrcA, c1.SrcB) == false) return false;
                if (String.Equals(c0.SrcB, c1.SrcA) == false && String.Equals(c0.SrcB, c1.SrcB) == false) return false;

                return true;
            }

            public static bool IsEquals(RClashItem c0, RClashItem c1)
            {
                if (c0 == null && c1 == null) return true;
                if (c0 == null || c1 == null) return false;
                return IsEquals(ref c0.internal_body, ref c1.internal_body);
            }

            /// <summary>
            /// Stores the body as given. create() returns that same stored body.
            /// </summary>
            public RClashItem(SMarker.RClashItem s)
            {
                this.s = s;
            }

            public SMarker.RClashItem create()
            {
                return s;
            }
        }

        /// <summary>
        /// A closed status is told apart by IsAuto: AutoClosed and ManualyClosed are unequal.
        /// </summary>
        public struct StatusExt : IEquatable<StatusExt>
        {
            public readonly static StatusExt AutoClosed = new StatusExt(StatusEnum.Closed, true);
            public readonly static StatusExt ManualyClosed = new StatusExt(StatusEnum.Closed, false);
            
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public StatusEnum Status { get; }
            /// <summary>READ-ONLY. Do not modify this object. Always use the 'new' method to pass structure to modified object.</summary>
            public bool IsAuto { get; }

            public bool Equals(StatusExt other)
            {
                return other.Status == Status && other.IsAuto == IsAuto;
            }

            public override bool Equals(object obj)
            {
                return obj is StatusExt other && Equals(other);
            }

            /// <summary>
            /// Hashes the same two fields that Equals compares.
            /// </summary>
            public override int GetHashCode() => (Status, IsAuto).GetHashCode();

            public static bool operator ==(StatusExt lhs, StatusExt rhs) => lhs.Equals(rhs);
            public static bool operator !=(StatusExt lhs, StatusExt rhs) => !(lhs == rhs);

            public StatusExt(StatusEnum Status, bool IsAuto)
            {
                this.Status = Status;
                this.IsAuto = IsAuto;
            }
        }
        
        public enum ClashProp
        {
            Test,
            
            SourceFile,
            Category,
            Discipline, 
            Level, 
            GridLine1,
            GridLine2,
            
            /// <summary>
            /// Not a property. It equals the number of members before it, for use as a count.
            /// </summary>
            SIZE
        }

        /// <summary>
        /// Powers of two, so several disciplines can be OR-ed together; None is 0.
        /// </summary>
        public enum DisciplineEnum
        {
            None = 0,

            Architecture = 1,
            Structure = 2,
            Mechanical = 4,
            Electrical = 8,
            Pipes = 16
        }

        public enum IssueTypeIdentification
        {
            NONE,
            CLASH,
            BCF,
            TWO_D,
            THREE_D,
            // The kinds 042's issue export writes by name (SMarkersHelper.GetIdentificationType); BCF is shared.
            Issue, ClashTest, Plan, Camera,
        }
    }
}
