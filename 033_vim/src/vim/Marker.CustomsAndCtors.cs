/*
 * Defines the data side of a marker: nested types for custom statuses, workflows and types,
 * attachment comments, 3D bindings and camera transforms, plus the marker's own constructors and a
 * few edit helpers. Each nested type converts to and from a matching SMarker serial form through a
 * create() method and a constructor or @from that takes that form. Marker constructors either
 * build a new marker from NewArgs, resolving its custom type and first workflow status through the
 * single shared MarkerAPI, or copy every present part of an SMarker.Diff. The time-compare helpers
 * fill a CompareContext that the change check then reads, and conflicts are recorded as
 * SMarkerOperation errors in the context's cache.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.IO;
using ralveto;

namespace vim {
    public partial class Marker {
        /// <summary>
        /// Defaults for a marker built without a source: Open status, no priority.
        /// </summary>
        private StatusEnum status = StatusEnum.Open;

        private PriorityEnum priority = PriorityEnum.None;

        /// <summary>
        /// MinValue marks these times as never set.
        /// </summary>
        internal DateTime commented = DateTime.MinValue;
        internal DateTime updated = DateTime.MinValue;

        /// <summary>
        /// Fills state.eq, gt and lt by comparing a candidate time with the previous one, after
        /// clamping the candidate to state.t_cur so a time ahead of the current clock counts as
        /// now. Example: new 12:05, t_cur 12:00, prev 12:00 gives new 12:00, so eq is true and gt
        /// and lt are false.
        /// </summary>
        private void CompareTime(DateTime _new, DateTime _prev, ref CompareContext state) {
            var @new = _new;
            if (@new > state.t_cur) {
                @new = state.t_cur;
            }
            state.eq = @new == _prev;
            state.gt = @new > _prev;
            state.lt = @new < _prev;
        }

        /// <summary>
        /// Same as CompareTime, except a candidate that equals the previous time and also equals
        /// t_cur counts as newer. Example: new 12:05, t_cur 12:00, prev 12:00 clamps to 12:00, so
        /// eq and gt are both true here.
        /// </summary>
        private void CompareTimeWithCurrent(DateTime _new, DateTime _prev, ref CompareContext state) {
            var @new = _new;
            if (@new > state.t_cur) {
                @new = state.t_cur;
            }
            state.eq = @new == _prev;
            state.gt = @new > _prev || state.eq && @new == state.t_cur;
            state.lt = @new < _prev;
        }

        /// <summary>
        /// Folds a value comparison into the time result. Equal values clear lt and gt and return
        /// false. Differing values with equal times force gt and return true. In any other case the
        /// state is left unchanged.
        /// </summary>
        private bool ApplyEquals(bool equals, ref CompareContext state) {
            if (equals) {
                state.lt = state.gt = false;
                return false;
            }
            if (state.eq) {
                state.gt = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Records a Change operation error in the context's cache, with the field flag widened to
        /// ulong as the uploading-field mask.
        /// </summary>
        private void AddChangeError(Field field, SMarker sMarker, ResultInfo resInfo, ref CompareContext state) {
            state.cache.ErrorsAdd(new SMarkerOperation {
                projectReference = state.projectReference,
                code = SMarkerOperation.Code.Change,
                in_marker = sMarker,
                src = state.src,
                uploading_fields = (ulong)field,
                result = new SMarkerOperation.Result(resInfo)
            });
        }

        /// <summary>
        /// Picks ERROR_ISE when the local time was older and ERROR_IAF otherwise, and attaches a
        /// fresh serial copy of this marker made by create().
        /// </summary>
        private void AddTimeConflictError(Field field, ref CompareContext state) {
            var resInfo = new ResultInfo(state.lt ? Result.ERROR_ISE : Result.ERROR_IAF, null, null);
            AddChangeError(field, create(), resInfo, ref state);
        }

        /// <summary>
        /// A custom status mirrored one to one with SMarker.CustomStatus. Category travels as an
        /// int.
        /// </summary>
        public struct CustomStatus {
            public Guid GUID { get; init; }
            public string Name { get; init; }
            public string Description { get; init; }
            public CategoryEnum Category { get; init; }

            /// <summary>
            /// The alias members share values with the first three, so a cast from a stored int
            /// always lands on 0, 1 or 2, and ToString may give either name.
            /// </summary>
            public enum CategoryEnum {
                ToDo = 0,
                Tracking = 1,
                Completed = 2,
                Todo = ToDo, Done = Completed, // 042's issue export
                Open = ToDo, Closed = Completed, // the viewer's (047) names
            }

            public int TextColor { get; init; }
            public int BackgroundColor { get; init; }
            public bool IsStandard { get; init; }
            public bool IsDeleted { get; init; }

            /// <summary>
            /// Copies every property to the serial form, casting Category to its int value.
            /// </summary>
            public SMarker.CustomStatus create() {
                return new SMarker.CustomStatus {
                    GUID = GUID,
                    name = Name,
                    description = Description,
                    category = (int)Category,
                    textColor = TextColor,
                    backgroundColor = BackgroundColor,
                    isStandard = IsStandard,
                    isDeleted = IsDeleted
                };
            }

            /// <summary>
            /// Casts the stored category without a range check, so an unknown int becomes an
            /// unnamed enum value.
            /// </summary>
            public CustomStatus(SMarker.CustomStatus s) {
                GUID = s.GUID;
                Name = s.name;
                Description = s.description;
                Category = (CategoryEnum)s.category;
                TextColor = s.textColor;
                BackgroundColor = s.backgroundColor;
                IsStandard = s.isStandard;
                IsDeleted = s.isDeleted;
            }

            public CustomStatus(string name) {
                GUID = Guid.Empty;
                Name = name;
                Description = string.Empty;
                Category = CategoryEnum.ToDo;
                TextColor = unchecked((int)0xFFFFFFFF);
                BackgroundColor = unchecked((int)0xB8B8B8FF);
                IsStandard = false;
                IsDeleted = true;
            }
        }

        /// <summary>
        /// A workflow: its ordered status GUIDs plus the statuses it uses for resolved and
        /// reappeared clashes.
        /// </summary>
        public struct CustomWorkflow {
            public Guid GUID { get; init; }
            public string Name { get; init; }
            public string Description { get; init; }

            /// <summary>
            /// The list is immutable.
            /// </summary>
            public System.Collections.ObjectModel.ReadOnlyCollection<Guid> StatusesGUIDs { get; init; }
            public bool IsStandard { get; init; }
            public bool IsDeleted { get; init; }

            /// <summary>
            /// The two clash status names are filled only by the constructor that takes a status
            /// dictionary.
            /// </summary>
            public Guid ResolvedClashStatusUuid { get; init; }
            public Guid ReappearedClashStatusUuid { get; init; }
            public string ResolvedClashStatusName { get; init; }
            public string ReappearedClashStatusName { get; init; }

            /// <summary>
            /// Only the clash status GUIDs are written. The names are not stored, and the loading
            /// constructor resolves them again.
            /// </summary>
            public SMarker.CustomWorkflow create() {
                var workflow = new SMarker.CustomWorkflow {
                    GUID = GUID,
                    name = Name,
                    description = Description,
                    isStandard = IsStandard,
                    isDeleted = IsDeleted,
                    ResolvedClashStatusUuid = ResolvedClashStatusUuid,
                    ReappearedClashStatusUuid = ReappearedClashStatusUuid
                };

                // GUIDs become strings through Guid.ToString(), the hyphenated form that
                // Guid.Parse reads back in the other constructor.
                workflow.statuses_guids = new List<string>(StatusesGUIDs.Count);
                foreach (var guid in StatusesGUIDs)
                    workflow.statuses_guids.Add(guid.ToString());

                return workflow;
            }

            /// <summary>
            /// Parses each stored GUID string. A malformed string makes Guid.Parse throw, so one
            /// bad entry fails the whole load.
            /// </summary>
            public CustomWorkflow(
                SMarker.CustomWorkflow s,
                IDictionary<Guid, CustomStatus> statusByGuid
            ) {
                GUID = s.GUID;
                Name = s.name;
                Description = s.description;

                var lst = new List<Guid>(s.statuses_guids.Count);

                foreach (string guid in s.statuses_guids) {
                    lst.Add(Guid.Parse(guid));
                }

                // The list is wrapped as read-only, so callers can't change the statuses of a
                // loaded workflow.
                StatusesGUIDs = new System.Collections.ObjectModel.ReadOnlyCollection<Guid>(lst);

                IsStandard = s.isStandard;
                IsDeleted = s.isDeleted;

                ResolvedClashStatusUuid = s.ResolvedClashStatusUuid;
                ReappearedClashStatusUuid = s.ReappearedClashStatusUuid;
                // Names are looked up after the GUIDs are set. An empty or unknown GUID leaves the
                // name null.
                ResolvedClashStatusName = GetStatusName(ResolvedClashStatusUuid, statusByGuid);
                ReappearedClashStatusName = GetStatusName(ReappearedClashStatusUuid, statusByGuid);
            }

            /// <summary>
            /// An empty GUID means "no status" and returns null without a lookup or a log entry. An
            /// unknown GUID is logged and also gives null, so callers must accept null names.
            /// </summary>
            internal static string GetStatusName(Guid guid, IDictionary<Guid, CustomStatus> statusByGuid) {
                if (guid == Guid.Empty) return null;

                if (statusByGuid.TryGetValue(guid, out CustomStatus status)) {
                    return status.Name;
                } else {
                    Log.Write($"CustomWorkflow.UpdateStatusesName: unknown status guid: {guid}");
                    return null;
                }
            }
        }

        /// <summary>
        /// A custom issue type with icon, colour, workflow link and a derived active flag.
        /// </summary>
        public struct CustomType {
            public Guid GUID { get; init; }
            public string Name { get; init; }
            public string Description { get; init; }
            public IconEnum Icon { get; init; }

            /// <summary>
            /// Values 0 to 32 are the stored range. COUNT is 33, and the names after it continue
            /// from 34.
            /// </summary>
            public enum IconEnum {
                Diamond = 0,
                Time = 1,
                Heart = 2,
                Star = 3,
                Arrow_down = 4,
                Arrow_up = 5,
                Message = 6,
                Bug = 7,
                Pacman = 8,
                Location = 9,
                Lock = 10,
                Gear = 11,
                Avatar = 12,
                Lightning = 13,
                Bookmark = 14,
                Lightbulb = 15,
                Robot = 16,
                Checkmark = 17,
                Warning = 18,
                Question = 19,
                Plus = 20,
                Minus = 21,
                Block = 22,
                Refresh = 23,
                Circle = 24,
                Dollar = 25,
                Magnifier = 26,
                Clash = 27,
                Text = 28,
                Pulse = 29,
                Photo = 30,
                Envelope = 31,
                List = 32,
                COUNT, Unknown, None, Story, Test, // the viewer's (047) icons of older types, past the stored range
                Clock = Time, Arrowdown = Arrow_down, Arrowup = Arrow_up, Chat = Message, User = Avatar, Light = Lightbulb, Check = Checkmark, Exclamation = Warning,
                Repeat = Refresh, Search = Magnifier, Description = Text, Curve = Pulse, Camera = Photo, Mail = Envelope, Default = Diamond,
            }

            public int IconColor { get; init; }
            public bool IsDefault { get; init; }
            public bool IsStandard { get; init; }
            public bool IsActive { get; init; }
            public bool IsDeleted { get; init; }
            public Guid WorkflowGUID { get; init; }

            /// <summary>
            /// IsActive is not written, because the loading constructor derives it.
            /// </summary>
            public SMarker.CustomType create() {
                return new SMarker.CustomType {
                    GUID = GUID,
                    name = Name,
                    description = Description,
                    icon = (int)Icon,
                    iconColor = IconColor,
                    isDefault = IsDefault,
                    isStandard = IsStandard,
                    isDeleted = IsDeleted,
                    workflowGUID = WorkflowGUID,
                };
            }

            /// <summary>
            /// Stored icons outside 0..32 fall back to Diamond. For example, 40 or -1 both load as
            /// Diamond, so COUNT and the names after it never come from stored data.
            /// </summary>
            public CustomType(bool isWorkflowEnabled, SMarker.CustomType s) {
                GUID = s.GUID;
                Name = s.name;
                Description = s.description;

                if (s.icon < 0 || s.icon > 32) Icon = IconEnum.Diamond;
                else Icon = (IconEnum)s.icon;

                IconColor = s.iconColor;
                IsDefault = s.isDefault;
                IsStandard = s.isStandard;
                IsDeleted = s.isDeleted;
                WorkflowGUID = s.workflowGUID;
                // With workflows enabled, any type that is not deleted is active. Without them,
                // only standard types are, even deleted ones. Example: a deleted standard type is
                // inactive when enabled and active when disabled.
                IsActive = isWorkflowEnabled ? !IsDeleted : IsStandard;
            }

            /// <summary>
            /// Builds a type known only by its name: empty GUID and workflow, Diamond icon, marked
            /// deleted and inactive.
            /// </summary>
            public CustomType(string name) {
                GUID = Guid.Empty;
                Name = name;
                Description = string.Empty;
                Icon = IconEnum.Diamond;
                IconColor = unchecked((int)0xB8B8B8FF);
                IsDefault = false;
                IsStandard = false;
                IsDeleted = true;
                WorkflowGUID = Guid.Empty;
                IsActive = false;
            }
        }

        public Marker(SMarker s, bool includeComments) {
            @from(s, false, true, includeComments, false, false, (false));
        }

        /// <summary>
        /// Loads with onlyChanges and includeUndears supplied by the caller, and with comments
        /// excluded.
        /// </summary>
        public Marker(SMarker s, bool onlyChanges, bool includeUndears) {
            @from(s, onlyChanges, includeUndears, false, false, false, (false));
        }

        #region Constructors

        /// <summary>
        /// Builds a new local marker. The reporter is also the assignee and the only watcher, and
        /// Version starts at 1.
        /// </summary>
        public Marker(NewArgs args) {
            // A missing GUID is generated and written back into args, so the caller can read the
            // id that was used.
            if (args.GUID == Guid.Empty) {
                args.GUID = Guid.NewGuid();
            }
            GUID = args.GUID;

            // An empty title is skipped, so Title keeps whatever default it already has.
            if (!string.IsNullOrEmpty(args.title))
                Title = args.title;

            Created = Utils.NowWithLocalClockOffset;
            Reporter = args.reporter;

            snapshot = args.snapshot;
            visual_operations = args.visual_operations;
            selectionNames = args.selection_names;

            // clash must be set before the custom type is chosen below, because that choice
            // depends on it.
            clash = args.clash;
            rclash = args.rclash;
            prop = args.prop;

            Assigned = args.reporter;
            Watchers = new List<string>(1) { args.reporter };
            Deadline = DateTime.MinValue;

            Markups = args.markups;

            MarkupsCommentGUID = Guid.Empty;

            Version = 1;

            // Markers that carry clash data get the clash type, and all others get the default
            // type. The status is the first status of that type's workflow.
            var customType = new CustomType();
            if (clash != null) {
                customType = api.Custom.TypeNavisworksClash;
            } else {
                customType = api.Custom.TypeDefault;
            }
            CustomTypeName = customType.Name;
            CustomStatusName = api.Custom.GetWorkflowFirstCustomStatusName(customType.WorkflowGUID);

            // bind3d is stored only when the API resolves a bind transform and args.bind3d is
            // present. The resulting bind is then applied to the camera, the section cuts and the
            // sheet.
            MarkerAPI.BindTransform bind;
            if (api.GetBindTransform(args.bind3d, out bind) && args.bind3d != null)
                bind3d = args.bind3d;

            // The camera is bound right after it is built. After makeBind, SetTarget throws, so
            // any target must already be in args.camera.
            if (args.camera != null) {
                Camera = new CameraTransform(args.camera);
                Camera.makeBind(bind);
            }

            // Each section cut is copied into a new Plane and bound before it joins the list.
            if (args.sectioncuts != null) {
                var lst = new List<Plane>(args.sectioncuts.Count);
                foreach (var _plane in args.sectioncuts) {
                    var plane = new Plane(_plane);
                    plane.makeBind(bind);
                    lst.Add(plane);
                }
                Sectioncuts = lst;
            }

            if (args.sheet != null) {
                sheet = new Sheet(args.sheet);
                sheet.makeBind(bind);
            }
        }

        /// <summary>
        /// Copies a diff into a marker. Every part that is null in the diff stays unset here, apart
        /// from the lists, which stay explicitly null.
        /// </summary>
        public Marker(SMarker.Diff s) {
            reporter = s.reporter;
            title = s.title;
            status = (StatusEnum)s.status;
            status_auto = s.status_auto;
            
            // Custom status and type GUIDs are turned into names through the shared API
            // dictionaries. An unknown non-empty GUID throws from the indexer.
            if (s.custom_status_GUID != Guid.Empty)
                customStatusName = api.Custom.StatusByGuid[s.custom_status_GUID].Name;
            if(s.custom_type_GUID != Guid.Empty)
                customTypeName = api.Custom.TypeByGuid[s.custom_type_GUID].Name;

            priority = (PriorityEnum)s.priority;
            assigned = s.assigned;

            // Watchers and tags are copied into new lists, so later changes to the diff don't
            // reach this marker. Null stays null rather than becoming empty.
            if (s.watchers != null) {
                watchers = new List<string>(s.watchers.Count);
                foreach (var str in s.watchers)
                    watchers.Add(str);
            } else {
                watchers = null;
            }

            visibility = (VisibilityEnum)s.visibility;

            if (s.tags != null) {
                tags = new List<string>(s.tags.Count);
                foreach (var str in s.tags)
                    tags.Add(str);
            } else {
                tags = null;
            }

            deadline = s.deadline;


            // Nested parts are rebuilt as new objects from their serial forms, and none of them is
            // bound here.
            if (s.bind3d != null)
                _bind3d = new Bind3d(s.bind3d);

            if (s.camera != null)
                _Camera = new CameraTransform(s.camera);

            if (s.snapshot != null)
                snapshot = new Snapshot(s.snapshot);

            if (s.selections != null) {
                _Selections = new List<Selection>(s.selections.Count);
                foreach (var _selection in s.selections)
                    _Selections.Add(new Selection(_selection));
            }

            if (s.selection_names != null) {
                var selection_names = new List<SelectionName>(s.selection_names.Count);
                foreach (var _selection_name in s.selection_names)
                    selection_names.Add(new SelectionName(_selection_name));

                _SelectionNames = new SelectionNames(selection_names);
            }

            if (s.visual_operations != null) {
                _visual_operations = new SMarker.VisualOperations(s.visual_operations);
            }

            if (s.sectioncuts != null) {
                _Sectioncuts = new List<Plane>(s.sectioncuts.Count);
                foreach (var _section_cut in s.sectioncuts)
                    _Sectioncuts.Add(new Plane(_section_cut));
            }

            if (s.sheet != null)
                _sheet = new Sheet(s.sheet);

            if (s.compare_sheet != null)
                _compare_sheet = new CompareSheet(s.compare_sheet);

            if (s.clash != null)
                _clash = new Clash(s.clash);

            if (s.rclash != null)
                _rclash = new RClash(s.rclash);

            if (s.vis_select != null)
                _visSelect = new VisSelect(s.vis_select);

            if (s.color_select != null)
                _colorSelect = new ColorSelect(s.color_select);

            if (s.phase_select != null)
                _phaseSelect = new PhaseSelect(s.phase_select);

            if (s.internal_properties != null) {
                internal_properties = new SMarker.InternalProperties(s.internal_properties);
            }

            stampColor = s.stamp_color;
            stampAbbr = s.stamp_abbr;
            stampScale = s.stamp_scale;

            if (s.pin != null) {
                _pin = new Pin(s.pin);
            }

            if (s.procore != null) {
                procore = new Procore(s.procore);
            }

            if (s.cde_links != null) {
                _cde_links = new CDELinks(s.cde_links);
            }

            if (s.prop != null) {
                prop = new Prop(s.prop);
            }

            if (s.default_sheet != null) {
                default_sheet = new DefaultSheet(s.default_sheet);
            }

            DeletedAt = s.deleted_at;
        }

        #endregion

        /// <summary>
        /// Reports a local assignee change only when GTE accepts the local time against the server
        /// time at the current clock, the cache allows EditAssigned for that marker, and the
        /// assignees differ.
        /// </summary>
        public bool isChangedAssigned(MarkerAPI.Cache cache, SMarker s) {
            DateTime cur_time = Utils.NowWithLocalClockOffset;
            return GTE(t_Assigned, s.t_assigned, cur_time)
                && cache.IsEnable(s, OP.EditAssigned) && assigned != s.assigned;
        }

        /// <summary>
        /// Serialises this marker by filling a fresh SMarker through to().
        /// </summary>
        public SMarker create() {
            var s = new SMarker();
            to(s);
            return s;
        }

        /// <summary>
        /// Creates the link collection on first use and then appends. Duplicates of the same
        /// provider and file are not checked.
        /// </summary>
        public void AddCDELink(ralveto.Project project, string provider, string FileId, string Name, string Url) {
            if (cde_links == null)
                cde_links = new CDELinks();
            cde_links.items.Add(new CDELink(project, provider, FileId, Name, Url, null));
            cde_links = cde_links;
        }

        /// <summary>
        /// Removes only the first link that matches both provider and file id by ordinal string
        /// equality. No collection or no match leaves everything unchanged.
        /// </summary>
        public void RemoveCDELink(string provider, string FileId) {
            if (cde_links == null) return;
            for (int i = 0; i < cde_links.items.Count; i++) {
                var link = cde_links.items[i];
                if (string.Equals(link.Provider, provider) && string.Equals(link.FileId, FileId)) {
                    cde_links.items.RemoveAt(i);
                    cde_links = cde_links;
                    return;
                }
            }
        }

        /// <summary>
        /// Lazily yields the marker's own links, followed by the compare-sheet revision link when
        /// there is one. The fields are read when the sequence is enumerated, not when the method
        /// is called.
        /// </summary>
        public IEnumerable<CDELink> GetCDELinksForDownloadForField() {
            if (cde_links != null) {
                foreach (var link in cde_links.items)
                    yield return link;
            }
            if (compare_sheet?.Revision?.cde_link != null)
                yield return compare_sheet.Revision.cde_link;
        }

        /// <summary>
        /// One MarkerAPI instance, built in the static constructor, is shared by every marker and
        /// used by the constructors to resolve custom types and statuses.
        /// </summary>
        public static MarkerAPI api {
            get { return markerAPI; }
        }

        static Marker() {
            markerAPI = new MarkerAPI();
        }


        /// <summary>
        /// Collects distinct, non-empty strings from discipline flags, plain strings and grid
        /// pairs.
        /// </summary>
        private class PropsAcum {
            /// <summary>
            /// Each of the low five bits adds one discipline name, and higher bits are ignored.
            /// Example: 0x05 adds Architecture and Mechanical.
            /// </summary>
            public void add(int d) {
                if ((d & 0x01) != 0) add(DisciplineEnum.Architecture.ToString());
                if ((d & 0x02) != 0) add(DisciplineEnum.Structure.ToString());
                if ((d & 0x04) != 0) add(DisciplineEnum.Mechanical.ToString());
                if ((d & 0x08) != 0) add(DisciplineEnum.Electrical.ToString());
                if ((d & 0x10) != 0) add(DisciplineEnum.Pipes.ToString());
            }
            public void add(string item) {
                if (item is null) return;
                if (item.Length == 0) return;
                if (!set.Contains(item)) set.Add(item);
            }
            /// <summary>
            /// B selects ItemB of the pair, and false selects ItemA. Null or empty items are
            /// skipped.
            /// </summary>
            private void add(SGridPair gridPair, bool B) {
                if (!B) {
                    if (gridPair.ItemA is not null) {
                        if (gridPair.ItemA.Length != 0) {
                            if (!set.Contains(gridPair.ItemA)) set.Add(gridPair.ItemA);
                        }
                    }
                } else {
                    if (gridPair.ItemB is not null) {
                        if (gridPair.ItemB.Length != 0) {
                            if (!set.Contains(gridPair.ItemB)) set.Add(gridPair.ItemB);
                        }
                    }
                }
            }
            public void add(SGrid grid, bool B) {
                if (grid is null) return;
                add(grid.GridPair, B);
            }
            public void add(List<SGridPair> lst, bool B) {
                if (lst is null) return;
                foreach (var item in lst)
                    add(item, B);
            }
            /// <summary>
            /// Returns null rather than an empty list when nothing was collected. Order follows the
            /// HashSet's enumeration, not the order items were added.
            /// </summary>
            public List<string> result() {
                int count = set.Count;
                if (count == 0) return null;
                List<string> resVal = new(count);
                foreach (var item in set)
                    resVal.Add(item);
                return resVal;
            }
            public HashSet<string> set = new();
        }

        /// <summary>
        /// An attachment comment whose serial form is tagged as the Attachment comment type.
        /// </summary>
        public class AttachmentComment : BaseAttachmentComment {
            public override SMarker.Comment create() {
                var s = base.create();
                s.type = SMarker.Comment.CommentType.Attachment;
                return s;
            }

            /// <summary>
            /// Used for a new upload: the file travels as streams and there are no markups yet.
            /// </summary>
            public AttachmentComment(string reporter, string mime_type, long size, string filename, Stream data_original, Stream data_small, bool is360 = false)
                     : base(reporter, null, mime_type, size, filename, data_original, data_small) {
                Is360 = is360;
            }

            /// <summary>
            /// Used when the file already has links. The null is cast to pick the
            /// List&lt;Markup&gt; overload, because a bare null would match both list overloads.
            /// </summary>
            public AttachmentComment(string original, string small, string mime_type, long size, string filename, bool is360 = false)
                : base((List<Markup>)null, original, small, mime_type, size, filename) {
                Is360 = is360;
            }
        }

        /// <summary>
        /// Common base for file-carrying comments. The file arrives either as upload streams or as
        /// links to stored copies.
        /// </summary>
        public class BaseAttachmentComment : Comment {
            /// <summary>
            /// Entries are indexed by MimeEnum, so the two lists must stay in the same order.
            /// </summary>
            public static string[] Mime = new string[] {"application/octet-stream",
                                                        "image/jpeg",
                                                        "image/png",
                                                        "application/pdf",
                                                        "text/plain",
                                                        "text/csv",
                                                        "application/vnd.ms-excel",
                                                        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                                                        "application/msword",
                                                        "application/vnd.openxmlformats-officedocument.wordprocessingml.document"};
            public enum MimeEnum {
                Other,
                Jpeg,
                Png,
                Pdf,
                Txt,
                Csv,
                Xls,
                Xlsx,
                Doc,
                Docx
            }

            /// <summary>
            /// Only JPEG and PNG have a small copy. The match is an exact, case-sensitive string
            /// comparison.
            /// </summary>
            public static bool ExistSmall(string mime_type) {
                return Mime[(int)MimeEnum.Jpeg].Equals(mime_type) || Mime[(int)MimeEnum.Png].Equals(mime_type);
            }
            public bool ExistSmall() {
                return ExistSmall(MimeType);
            }
            /// <summary>
            /// Not read or written by this type's own serialisation.
            /// </summary>
            public object data;
            public List<Markup> Markups { get; private set; }
            public string MimeType { get; private set; }

            public struct LinksStruct {
                public string Original;
                public string Small;
            }
            public LinksStruct Links { get; private set; }
            public long Size { get; private set; }
            public string Filename { get; private set; }
            public Stream Data_original { get; set; }
            public Stream Data_small { get; set; }

            public string sub_markups { get; protected set; }
            public int sub_markups_type { get; protected set; }

            /// <summary>
            /// Reads true whenever the internal property exists, whatever its value. Setting false
            /// does nothing, so this setter can't clear the flag.
            /// </summary>
            public bool Is360 {
                get {
                    return InternalPropertyTryGet(nameof(Is360), out string _);
                }
                protected set {
                    if (value) {
                        InternalPropertySet(nameof(Is360), "true");
                    }
                }
            }

            protected BaseAttachmentComment() { }

            /// <summary>
            /// The only constructor that gives a new GUID, creation time and reporter. An empty
            /// file name becomes "empty".
            /// </summary>
            protected BaseAttachmentComment(string reporter, List<Markup> markups, string mime_type, long size, string filename, Stream data_original, Stream data_small) {
                Markups = markups;
                GUID = Guid.NewGuid();
                Created = Utils.NowWithLocalClockOffset;
                Reporter = reporter;
                MimeType = mime_type;
                Size = size;
                Filename = filename;
                if (string.IsNullOrEmpty(filename)) Filename = "empty";

                Data_original = data_original;
                Data_small = data_small;
            }

            protected BaseAttachmentComment(List<Markup> markups, string original, string small, string mime_type, long size, string filename) {
                Markups = markups;
                Links = new LinksStruct { Original = original, Small = small };
                MimeType = mime_type;
                Size = size;
                Filename = filename;
            }

            /// <summary>
            /// Same as the link constructor, but converts serial markups into Markup objects. A
            /// null list leaves Markups null.
            /// </summary>
            protected BaseAttachmentComment(List<SMarker.Markup> markups, string original, string small, string mime_type, long size, string filename) {
                if (markups != null) {
                    Markups = new List<Markup>(markups.Count);
                    foreach (var item in markups) {
                        Markups.Add(new Markup(item));
                    }
                }

                Links = new LinksStruct { Original = original, Small = small };
                MimeType = mime_type;
                Size = size;
                Filename = filename;
            }

            /// <summary>
            /// Create <see cref="SMarker.Comment" /> from attachment
            /// </summary>
            /// <returns></returns>
            public override SMarker.Comment create() {
                // Markups are written only when there is at least one, so an empty list and a null
                // list serialise the same way.
                var s = base.create();
                s.mime_type = MimeType;
                s.links = new SMarker.Comment.LinksStruct {
                    original = Links.Original,
                    small = Links.Small,
                };
                s.size = Size;
                s.filename = Filename;

                s.data_original = Data_original;
                s.data_small = Data_small;

                if (Markups != null && Markups.Count > 0) {
                    s.markups = new List<SMarker.Markup>(Markups.Count);
                    foreach (var item in Markups) {
                        s.markups.Add(item.create());
                    }
                }

                s.sub_markups = sub_markups;
                s.sub_markups_type = sub_markups_type;
                return s;
            }

            /// <summary>
            /// Copy data from <see cref="SMarker.Comment" />
            ///</summary>
            public override void @from(SMarker.Comment s) {
                // The base comment fields are copied first, then the attachment fields.
                base.@from(s);
                Links = new LinksStruct {
                    Original = s.links.original,
                    Small = s.links.small,
                };
                MimeType = s.mime_type;
                Size = s.size;
                Filename = s.filename;

                Data_original = s.data_original;
                Data_small = s.data_small;

                // A null source list keeps the current Markups instead of clearing them.
                if (s.markups != null) {
                    this.Markups = new List<Markup>(s.markups.Count);
                    foreach (var item in s.markups) {
                        Markups.Add(new Markup(item));
                    }
                }

                sub_markups = s.sub_markups;
                sub_markups_type = s.sub_markups_type;
            }
        }

        /// <summary>
        /// Identifies a bound CAD part by scene id, CAD id and instance part id, and converts to
        /// and from vim.Bind3d.
        /// </summary>
        public class Bind3d {
            public ulong SceneId { get; private set; }

            public int cad_id { get; private set; }

            public int instance_cad_part_id { get; private set; }

            /// <summary>
            /// Two nulls are equal and one null is not. Otherwise all three ids must match, and the
            /// overloads do the same across both types.
            /// </summary>
            public static bool IsEquals(Bind3d b0, Bind3d b1) {
                if (b0 == null) {
                    return b1 == null;
                } else if (b1 == null) {
                    return b0 == null;
                } else return b0.SceneId == b1.SceneId && b0.cad_id == b1.cad_id && b0.instance_cad_part_id == b1.instance_cad_part_id;
            }

            public static bool IsEquals(vim.Bind3d b0, vim.Bind3d b1) {
                if (b0 == null) {
                    return b1 == null;
                } else if (b1 == null) {
                    return b0 == null;
                } else return b0.scene_id == b1.scene_id && b0.cad_id == b1.cad_id && b0.instance_cad_part_id == b1.instance_cad_part_id;
            }

            public static bool IsEquals(Bind3d b0, vim.Bind3d b1) {
                if (b0 == null) {
                    return b1 == null;
                } else if (b1 == null) {
                    return b0 == null;
                } else return b0.SceneId == b1.scene_id && b0.cad_id == b1.cad_id && b0.instance_cad_part_id == b1.instance_cad_part_id;
            }

            /// <summary>
            /// The scene bind id is cast to ulong.
            /// </summary>
            public Bind3d(ralveto.Project.PermanentInstanceCadPartId permanentId) {
                SceneId = (ulong)permanentId.sceneBindUniqueId;
                cad_id = permanentId.cad_id;
                instance_cad_part_id = permanentId.instance_cad_part_id;
            }

            public Bind3d(Bind3d s) {
                SceneId = s.SceneId;
                cad_id = s.cad_id;
                instance_cad_part_id = s.instance_cad_part_id;
            }

            public Bind3d(vim.Bind3d s) {
                SceneId = s.scene_id;
                cad_id = s.cad_id;
                instance_cad_part_id = s.instance_cad_part_id;
            }

            public vim.Bind3d create() {
                return new vim.Bind3d {
                    scene_id = SceneId,
                    cad_id = cad_id,
                    instance_cad_part_id = instance_cad_part_id
                };
            }
        }

        public partial class CameraTransform {
            /// <summary>
            /// Plain fields describe the camera as given. The *Bind fields hold the same camera
            /// after makeBind, with doubles for position and target.
            /// </summary>
            public CameraType Type { get; private set; }
            public Vector3 Position { get; private set; }
			public Vector3 Forward { get; private set; }
            public Vector3 Up { get; private set; }
            public float Fov { get; private set; }
            public float ViewToWorldScale { get; private set; }
            public bool IsExistTarget { get; private set; }
            public Vector3 Target { get; private set; }
            public bool IsExistBind { get; protected internal set; }
            public Vector3d PositionBind { get; private set; }
            public Vector3 ForwardBind { get; private set; }
            public Vector3 UpBind { get; private set; }
            public Vector3d TargetBind { get; private set; }

            /// <summary>
            /// Copies only the unbound state, so the clone has IsExistBind false and SetTarget
            /// still works on it.
            /// </summary>
            public CameraTransform CloneForSet() {
                var clone = new CameraTransform(Type, Position, Forward, Up, Fov, ViewToWorldScale) {
                    IsExistTarget = IsExistTarget,
                    Target = Target
                };
                return clone;
            }

            /// <summary>
            /// Compares with a 1e-3 tolerance. Target is checked only when both have one, and the
            /// bind fields only when both are bound. A single difference in Type or in either flag
            /// makes the cameras unequal.
            /// </summary>
            public static bool IsEquals(CameraTransform t0, CameraTransform t1) {
                if (t0 == null) {
                    return t1 == null;
                } else if (t1 == null) {
                    return t0 == null;
                } else {
                    float epsilon = 1e-3f;
                    if (t0.Type != t1.Type) return false;
                    if (Vector3.IsEquals(t0.Position, t1.Position, epsilon) == false) return false;
                    if (Vector3.IsEquals(t0.Forward, t1.Forward, epsilon) == false) return false;
                    if (Vector3.IsEquals(t0.Up, t1.Up, epsilon) == false) return false;
                    if (Math.Abs(t0.Fov - t1.Fov) > epsilon) return false;
                    if (Math.Abs(t0.ViewToWorldScale - t1.ViewToWorldScale) > epsilon) return false;
                    if (t0.IsExistTarget != t1.IsExistTarget) return false;
                    if (t0.IsExistTarget) {
                        if (Vector3.IsEquals(t0.Target, t1.Target, epsilon) == false) return false;
                    }
                    if (t0.IsExistBind != t1.IsExistBind) return false;
                    if (t0.IsExistBind) {
                        if (Vector3d.IsEquals(t0.PositionBind, t1.PositionBind, epsilon) == false) return false;
                        if (Vector3.IsEquals(t0.ForwardBind, t1.ForwardBind, epsilon) == false) return false;
                        if (Vector3.IsEquals(t0.UpBind, t1.UpBind, epsilon) == false) return false;
                        if (t0.IsExistTarget) {
                            if (Vector3d.IsEquals(t0.TargetBind, t1.TargetBind, epsilon) == false) return false;
                        }
                    }
                    return true;
                }
            }

            /// <summary>
            /// Converts both serial cameras and reuses the comparison above. Two nulls compare
            /// equal.
            /// </summary>
            public static bool IsEquals(SMarker.CameraTransform _t0, SMarker.CameraTransform _t1) {
                CameraTransform t0 = null;
                CameraTransform t1 = null;
                if (_t0 != null) t0 = new CameraTransform(_t0);
                if (_t1 != null) t1 = new CameraTransform(_t1);

                return IsEquals(t0, t1);
            }

            /// <summary>
            /// Non-positive values and NaN are ignored, so the previous scale stays.
            /// </summary>
            public void SetViewToWorldScale(float dist) {
                if (dist > 0)
                    ViewToWorldScale = dist;
            }

            /// <summary>
            /// The target must be set before makeBind, because binding computes TargetBind from it.
            /// </summary>
            public void SetTarget(Vector3 Target) {
                if (IsExistBind)
                    throw new Exception("Invoke 'SetTarget' after 'makeBind'");
                this.Target = Target;
                IsExistTarget = true;
            }

            /// <summary>
            /// Same as SetTarget but without the bind check, for code that sets the bound state
            /// itself.
            /// </summary>
            protected internal void setTarget(Vector3 Target) {
                this.Target = Target;
                IsExistTarget = true;
            }

            public CameraTransform(CameraTransform other) {
                Type = other.Type;
                Position = other.Position;
                Forward = other.Forward;
                Up = other.Up;
                Fov = other.Fov;
                ViewToWorldScale = other.ViewToWorldScale;
                IsExistTarget = other.IsExistTarget;
                Target = other.Target;
                IsExistBind = other.IsExistBind;
                PositionBind = other.PositionBind;
                ForwardBind = other.ForwardBind;
                UpBind = other.UpBind;
                TargetBind = other.TargetBind;
            }

            /// <summary>
            /// The plain fields get single-precision copies and the bind fields keep the full
            /// values, yet the camera is still marked unbound.
            /// </summary>
            public CameraTransform(vim.Switchback.CameraSwitchback other) {
                Type = (CameraType)other.Type;
                Position = other.Position.ToVector3();
                Forward = other.Forward;
                Up = other.Up;
                Fov = other.FieldOfView;
                ViewToWorldScale = other.ViewToWorldScale;
                IsExistTarget = other.HasTarget;
                Target = other.Target.ToVector3();

                IsExistBind = false;
                PositionBind = other.Position;
                ForwardBind = other.Forward;
                UpBind = other.Up;
                TargetBind = other.Target;
            }

            /// <summary>
            /// Type and ViewToWorldScale keep their defaults, and there is no target.
            /// </summary>
            public CameraTransform(Vector3 position, Vector3 forward, Vector3 up, float fov) {
                Position = position;
                Forward = forward;
                Up = up;
                Fov = fov;
            }  

            public CameraTransform(CameraType type, Vector3 position, Vector3 forward, Vector3 up, float fov, float viewToWorldScale) {
                Type = type;
                Position = position;
                Forward = forward;
                Up = up;
                Fov = fov;
                ViewToWorldScale = viewToWorldScale;
            }

            /// <summary>
            /// Copies the serial camera field by field, including the bind state and its flag.
            /// </summary>
            public CameraTransform(SMarker.CameraTransform s) {
                Type = (CameraType)s.type;
                Position = s.position;
                Forward = s.forward;
                Up = s.up;
                Fov = s.fov;
                ViewToWorldScale = s.viewToWorldScale;
                IsExistTarget = s.exist_target;
                Target = s.target;
                IsExistBind = s.exist_bind;
                PositionBind = s.position_bind;
                ForwardBind = s.forward_bind;
                UpBind = s.up_bind;
                TargetBind = s.target_bind;
            }
        }
    }
}
