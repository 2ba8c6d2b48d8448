/*
 * Converts markers and their custom statuses, types and workflows to and from JSON text. The
 * custom records go through System.Text.Json source-generated contexts: each is wrapped in a
 * J-type on the way out and turned back with ToSMarker on the way in, and the built-in set is
 * rebuilt by parsing the JCustomStandard literal. The SMarker fields pair most values with a
 * DateTime stamp. ToJson writes a marker as a LitJson object in which each field appears only when
 * its stamp is set, as a small {"value", "timestamp"} object. Binary-capable parts are written as
 * base64 protobuf bytes unless debug is set. fix_proto3 mutates the marker before anything is
 * written.
 */
using LitJson;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace vim
{
    public partial class SMarker
    {
        public static Marker.CustomStatus.CategoryEnum GetJStatusCategoryEnum(string categoryName) { return categoryName switch
        {
                        NameCustomCategoryToDo      => Marker.CustomStatus.CategoryEnum.ToDo,
                        NameCustomCategoryTracking  => Marker.CustomStatus.CategoryEnum.Tracking,
                        NameCustomCategoryCompleted => Marker.CustomStatus.CategoryEnum.Completed,
                        _ => throw new ArgumentException("Unknown JStatus category " + categoryName, nameof(categoryName)),
        };}
        /// <summary>
        /// These texts are the same values that JCustomStandard uses in each status's "category"
        /// field, so the standard statuses round-trip through GetJStatusCategoryEnum.
        /// </summary>
        [NonSerialized] public const string NameCustomCategoryToDo = "To do";
        [NonSerialized] public const string NameCustomCategoryTracking = "Tracking";
        [NonSerialized] public const string NameCustomCategoryCompleted = "Completed";
        /// <summary>
        /// Reads the element into a JCustom through the generated context, with no reflection-based
        /// options, then converts the result to the domain SCustom with ToSMarker.
        /// </summary>
        public static SCustom DeserializeJCustom(System.Text.Json.JsonElement data) => System.Text.Json.JsonSerializer.Deserialize<JCustom>(data, JCustomContext.Default.JCustom).ToSMarker();
        public static string SerializeListJStatus(List<CustomStatus> lst, bool isEnableRenameCustomGuids)
        {
                    // The wrapper list is pre-sized to the input count and filled in input order,
                    // so the JSON array keeps the caller's order. An empty list serializes to
                    // "[]", and a null list throws at lst.Count.
                    var slst = new List<JStatus>(lst.Count);
                    lst.ForEach(s => slst.Add(new JStatus(s, isEnableRenameCustomGuids)));
                    return System.Text.Json.JsonSerializer.Serialize(slst, ListJStatusContext.Default.ListJStatus);
        }
        /// <summary>
        /// Uses the JStatus type info from the list context, so a single status element is read
        /// with the same contract that SerializeListJStatus writes for each array item.
        /// </summary>
        public static CustomStatus DeserializeJStatus(System.Text.Json.JsonElement data) => System.Text.Json.JsonSerializer.Deserialize<JStatus>(data, ListJStatusContext.Default.JStatus).ToSMarker();
        
        public static string SerializeListJWorkflow(List<CustomWorkflow> lst, bool isEnableRenameCustomGuids)
        {
            // Same pattern as the status list: each workflow is wrapped with the rename flag and
            // the array keeps input order.
            var slst = new List<JWorkflow>(lst.Count);
            lst.ForEach(s => slst.Add(new JWorkflow(s, isEnableRenameCustomGuids)));
            return System.Text.Json.JsonSerializer.Serialize(slst, ListJWorkflowContext.Default.ListJWorkflow);
        }
        /// <summary>
        /// Unlike the status and type readers, the workflow conversion is handed an explicit null
        /// argument.
        /// </summary>
        public static CustomWorkflow DeserializeJWorkflow(System.Text.Json.JsonElement data) => System.Text.Json.JsonSerializer.Deserialize<JWorkflow>(data, ListJWorkflowContext.Default.JWorkflow).ToSMarker(null);
        
        public static string SerializeListJType(List<CustomType> lst, bool isEnableRenameCustomGuids)
        {
            // Same pattern again for types: one JType per CustomType, passing on the rename flag,
            // in input order.
            var slst = new List<JType>(lst.Count);
            lst.ForEach(s => slst.Add(new JType(s, isEnableRenameCustomGuids)));
            return System.Text.Json.JsonSerializer.Serialize(slst, ListJTypeContext.Default.ListJType);
        }
        /// <summary>
        /// Reads one type element with the JType info of the list context, matching what
        /// SerializeListJType writes per item.
        /// </summary>
        public static CustomType DeserializeJType(System.Text.Json.JsonElement data) => System.Text.Json.JsonSerializer.Deserialize<JType>(data, ListJTypeContext.Default.JType).ToSMarker();
        
        /// <summary>
        /// Built-in custom set as JSON. It holds one standard workflow that lists four status uuids
        /// and names two of them as its resolved-clash and reappeared-clash statuses. It also holds
        /// two standard types, each pointing at that workflow's uuid, and the four statuses
        /// themselves, whose category strings match the three name constants.
        /// </summary>
        [NonSerialized]
        public const string JCustomStandard =
                "{\r\n" +
                "\"workflows\":[{\"uuid\":\"8f9244a1-1203-4b6b-8ff5-597241ab3a66\",\"name\":\"Standard workflow\",\"description\":\"default workflow description\",\"statuses\":[{\"uuid\":\"2ed005c6-43cd-4907-a4d6-807dbd0197d5\",\"deletedAt\":null},{\"uuid\":\"cd52ac3e-f345-4f99-870f-5be95dc33245\",\"deletedAt\":null},{\"uuid\":\"b8504242-3489-43a2-9831-54f64053b226\",\"deletedAt\":null},{\"uuid\":\"135b58c6-1e14-4716-a134-bbba2bbc90a7\",\"deletedAt\":null}],\"isStandard\":true,\"deletedAt\":null, \"resolvedClashStatusUuid\":\"135b58c6-1e14-4716-a134-bbba2bbc90a7\", \"reappearedClashStatusUuid\":\"2ed005c6-43cd-4907-a4d6-807dbd0197d5\"}],\r\n" +
                "\"types\":[{\"uuid\":\"b75a728e-ba99-49cd-b1fd-2bb4b74235af\",\"name\":\"Navisworks clash\",\"icon\":27,\"iconColor\":\"#669CE4\",\"description\":\"\",\"isDefault\":false,\"isStandard\":true,\"isActive\":true,\"deletedAt\":null,\"workflowUuid\":\"8f9244a1-1203-4b6b-8ff5-597241ab3a66\"},{\"uuid\":\"75860236-df58-4f10-af5b-b3f6e4ff5b97\",\"name\":\"Standard issue\",\"icon\":28,\"iconColor\":\"#6F7E93\",\"description\":\"\",\"isDefault\":true,\"isStandard\":true,\"isActive\":true,\"deletedAt\":null,\"workflowUuid\":\"8f9244a1-1203-4b6b-8ff5-597241ab3a66\"}],\r\n" +
                "\"statuses\":[{\"uuid\":\"2ed005c6-43cd-4907-a4d6-807dbd0197d5\",\"name\":\"Open\",\"description\":\"\",\"category\":\"To do\",\"textColor\":\"#FFFFFF\",\"backgroundColor\":\"#cc2929\",\"isStandard\":true,\"deletedAt\":null},{\"uuid\":\"cd52ac3e-f345-4f99-870f-5be95dc33245\",\"name\":\"In progress\",\"description\":\"\",\"category\":\"Tracking\",\"textColor\":\"#FFFFFF\",\"backgroundColor\":\"#ffaa00\",\"isStandard\":true,\"deletedAt\":null},{\"uuid\":\"b8504242-3489-43a2-9831-54f64053b226\",\"name\":\"Solved\",\"description\":\"\",\"category\":\"Tracking\",\"textColor\":\"#FFFFFF\",\"backgroundColor\":\"#42be65\",\"isStandard\":true,\"deletedAt\":null},{\"uuid\":\"135b58c6-1e14-4716-a134-bbba2bbc90a7\",\"name\":\"Closed\",\"description\":\"\",\"category\":\"Completed\",\"textColor\":\"#FFFFFF\",\"backgroundColor\":\"#b8b8b8\",\"isStandard\":true,\"deletedAt\":null}]}";
        /// <summary>
        /// Parses the literal on every call, so each caller gets a separate object graph it may
        /// change freely.
        /// </summary>
        public static SCustom SCustomStandard()
        {
            using (var jdoc = System.Text.Json.JsonDocument.Parse(JCustomStandard))
            {
                // The root element is only valid while jdoc is alive, so deserialization must
                // finish inside the using block.
                var data = jdoc.RootElement;
                return DeserializeJCustom(data);
            }
        }

        public System.Collections.Generic.List<Plane> sectioncuts;
        /// <summary>
        /// Guid form of the marker id; the string guid property below is kept separately and
        /// nothing here syncs the two.
        /// </summary>
        public System.Guid GUID;
        public System.Guid markups_comment_GUID;

        public object data;

        /// <summary>
        /// This Guid, not the custom_status_guid string, is what the marker writer sends as
        /// "customStatus", together with custom_type_GUID for "customType".
        /// </summary>
        public System.Guid custom_status_GUID;
        public System.Guid custom_type_GUID;
        public long db_id;   // For Database

        public int id { get; set; }
        public string author { get; set; }
        public string guid { get; set; }
        public DateTime created { get; set; }


        /// <summary>
        /// From here on most values sit next to a DateTime stamp. The writer skips any field whose
        /// stamp is DateTime.MinValue and, when offline, sends the stamp as that field's
        /// "timestamp".
        /// </summary>
        public CameraTransform camera { get; set; }

        public DateTime _t_camera { get; set; }

        public Snapshot snapshot { get; set; }

        public DateTime _t_snapshot { get; set; }

        public bool unread { get; set; }
        public int unread_comments { get; set; }

        public string reporter { get; set; }
        public DateTime t_reporter { get; set; }

        public string title { get; set; }
        public DateTime t_title { get; set; }

        /// <summary>
        /// The status enum itself is not written by ToJson here, but its stamp t_status gates both
        /// "statusAuto" and "customStatus" in the output.
        /// </summary>
        public StatusEnum status { get; set; }
        public DateTime t_status { get; set; }

        public string assigned { get; set; }
        public DateTime t_assigned { get; set; }

        public List<string> watchers { get; set; }
        public DateTime t_watchers { get; set; }

        public VisibilityEnum visibility { get; set; }
        public DateTime t_visibility { get; set; }

        public List<string> tags { get; set; }
        public DateTime t_tags { get; set; }

        public DateTime deadline { get; set; }
        public DateTime t_deadline { get; set; }

        /// <summary>
        /// Comments are written by the marker writer only in debug mode, and then as a plain array
        /// with no stamp gate.
        /// </summary>
        public List<Comment> comments { get; set; }

        public DateTime last_changes { get; set; }

        public int last_order_comments { get; set; }
        public int last_request_order_comments { get; set; }

        public List<Selection> selections { get; set; }

        public DateTime _t_selections { get; set; }

        public DateTime _t_sectioncuts { get; set; }

        public Sheet sheet { get; set; }
        public DateTime _t_sheet { get; set; }

        public Clash clash { get; set; }
        public DateTime _t_clash { get; set; }

        /// <summary>
        /// Written as a bare "version" number only in debug mode.
        /// </summary>
        public int version { get; set; }
        /// <summary>
        /// Markups and markups_comment_guid are sent together as one "markup" value under
        /// t_markups.
        /// </summary>
        public List<Markup> markups { get; set; }
        public DateTime t_markups { get; set; }
        public string markups_comment_guid { get; set; }

        public VisSelect vis_select { get; set; }
        public DateTime _t_vis_select { get; set; }

        public ColorSelect color_select { get; set; }
        public DateTime _t_color_select { get; set; }

        public PhaseSelect phase_select { get; set; }
        public DateTime _t_phase_select { get; set; }

        public SelectionStorage selection_storage { get; set; }
        public ClashStorage clash_storage { get; set; }

        public PriorityEnum priority { get; set; }
        public DateTime t_priority { get; set; }

        public Bind3d bind3d { get; set; }
        public DateTime _t_bind3d { get; set; }

        public InternalProperties internal_properties { get; set; }
        public DateTime t_internal_properties { get; set; }

        public int stamp_color { get; set; }
        public DateTime t_stamp_color { get; set; }

        public string stamp_abbr { get; set; }
        public DateTime t_stamp_abbr { get; set; }

        public float stamp_scale { get; set; }
        public DateTime t_stamp_scale { get; set; }

        public Procore procore { get; set; }
        public DateTime t_procore { get; set; }

        public Pin pin { get; set; }
        public DateTime t_pin { get; set; }

        public CDELinks cde_links { get; set; }
        public DateTime t_cde_links { get; set; }


        public CompareSheet compare_sheet { get; set; }
        public DateTime t_compare_sheet { get; set; }

        public VisualOperations visual_operations { get; set; }
        public DateTime _t_visual_operations { get; set; }

        public List<SelectionName> selection_names { get; set; }
        public DateTime _t_selection_names { get; set; }
        public SelectionNameStorage selection_name_storage { get; set; }

        public RClash rclash { get; set; }
        public DateTime _t_rclash { get; set; }
        public RClashStorage rclash_storage { get; set; }

        /// <summary>
        /// Written as the number 1 or 0 rather than a JSON boolean, under the t_status stamp.
        /// </summary>
        public bool status_auto { get; set; }

        public Prop prop { get; set; }
        public DateTime _t_prop { get; set; }

        public DefaultSheet default_sheet { get; set; }
        public DateTime _t_default_sheet { get; set; }

        public string custom_status_guid { get; set; }
        public string custom_type_guid { get; set; }
        public DateTime t_custom_type { get; set; }

        public DateTime deleted_at { get; set; }
        public DateTime t_deleted_at { get; set; }
        public DateTime updated { get; set; }
        public DateTime commented { get; set; }


        /// <summary>
        /// Public entry for one marker. The all flag adds "created" when offline, online drops
        /// every "timestamp", import adds "force" to custom fields, and debug writes raw objects
        /// instead of base64. test_error appends " test_error]" after the closing brace, so the
        /// returned text no longer parses as JSON.
        /// </summary>
        public static string ToJson(SMarker m, bool all, bool online, bool import, bool debug = false, bool test_error = false)
        {
            JsonWriter w = new JsonWriter();
            toJson(m, all, w, online, import, debug);
            if (test_error) return w.ToString()+ " test_error]";
            return w.ToString();
        }
        /// <summary>
        /// Writes a date as a string of exactly 19 characters in the form yyyy-MM-dd HH:mm:ss, with
        /// invariant digits, no fraction and no zone; Kind is not converted. DateTime.MinValue is
        /// replaced by dateZero before formatting.
        /// </summary>
        internal static void toJson(DateTime value, JsonWriter w)
        {
            DateTime v = value;
            if (v == DateTime.MinValue)
                v = dateZero;
            JsonMapper.ToJson(v.ToString("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo), w);
        }

        /// <summary>
        /// Status names use snake case. Open and any unlisted enum value both fall to "open".
        /// </summary>
        internal static void toJson(StatusEnum value, JsonWriter w)
        {
            switch (value)
            {
                case StatusEnum.InProgress:
                    JsonMapper.ToJson("in_progress", w);
                    break;
                case StatusEnum.Closed:
                    JsonMapper.ToJson("closed", w);
                    break;
                case StatusEnum.Solved:
                    JsonMapper.ToJson("solved", w);
                    break;
                default:
                    JsonMapper.ToJson("open", w);
                    break;
            }
        }
        /// <summary>
        /// Bool to number, true to 1 and false to 0, used for the statusAuto value.
        /// </summary>
        internal static void toJsonStatusAuto(bool value, JsonWriter w)
        {
            JsonMapper.ToJson(value ? 1 : 0, w);
        }

        /// <summary>
        /// Each named priority becomes its lowercase word, and any other value, including an unset
        /// one, becomes "none".
        /// </summary>
        internal static void toJson(PriorityEnum value, JsonWriter w)
        {
            switch (value)
            {
                case PriorityEnum.Trivial:
                    JsonMapper.ToJson("trivial", w);
                    break;
                case PriorityEnum.Minor:
                    JsonMapper.ToJson("minor", w);
                    break;
                case PriorityEnum.Major:
                    JsonMapper.ToJson("major", w);
                    break;
                case PriorityEnum.Critical:
                    JsonMapper.ToJson("critical", w);
                    break;
                case PriorityEnum.Blocker:
                    JsonMapper.ToJson("blocker", w);
                    break;
                default:
                    JsonMapper.ToJson("none", w);
                    break;
            }
        }
        /// <summary>
        /// Visibility is a number: Watchers gives 0 and every other value gives 1.
        /// </summary>
        internal static void toJson(VisibilityEnum value, JsonWriter w)
        {
            switch (value)
            {
                case VisibilityEnum.Watchers:
                    JsonMapper.ToJson(0, w);
                    break;
                default:
                    JsonMapper.ToJson(1, w);
                    break;
            }
        }
        /// <summary>
        /// The three ids are written through ToString, so they appear as JSON strings and not as
        /// numbers. The dispatcher only reaches this overload for a non-null Bind3d.
        /// </summary>
        private static void toJson(Bind3d value, JsonWriter w)
        {
            Bind3dWrap wrap = new Bind3dWrap()
            {
                scene_id = value.scene_id.ToString(),
                cad_id = value.cad_id.ToString(),
                instance_cad_part_id = value.instance_cad_part_id.ToString()
            };
            JsonMapper.ToJson(wrap, w);
        }
        /// <summary>
        /// A CDELinks whose items list is null is written as empty_array, so the value is always an
        /// array-shaped entry; otherwise the items go through CDELinkWrap.toWrap.
        /// </summary>
        private static void toJson(CDELinks value, JsonWriter w)
        {
            if (value.items != null)
            {
                JsonMapper.ToJson(CDELinkWrap.toWrap(value.items), w);
            }
            else
            {
                JsonMapper.ToJson(empty_array, w);
            }
        }
        /// <summary>
        /// Writes the links as a plain top-level property, without the value/timestamp wrapper and
        /// without any stamp check.
        /// </summary>
        private static void toJson(string property, Snapshot.LinksStruct value, JsonWriter w)
        {
            w.WritePropertyName(property);
            JsonMapper.ToJson(value, w);
        }

        /// <summary>
        /// Generic stamped field writer. It returns without writing anything when the stamp is
        /// MinValue, so unset fields are left out of the object entirely. A null value can never
        /// match an is test, so it falls to the null branch and is written as empty_array, while
        /// values of other types go through LitJson's reflection mapping. A Snapshot gets no
        /// "value" unless debug is set, so online it becomes "snapshot":{} and offline it carries
        /// only its timestamp.
        /// </summary>
        internal static void toJson(string property, object value, DateTime timestamp, JsonWriter w, bool online, bool debug = false)
        {
            if (timestamp == DateTime.MinValue) return;

            w.WritePropertyName(property);
            w.WriteObjectStart();

            if (!(value is Snapshot) || debug)
            {
                w.WritePropertyName("value");

                if (value is DateTime)
                {
                    toJson((DateTime)value, w);
                }
                else if (value is StatusEnum)
                {
                    toJson((StatusEnum)value, w);
                }
                else if (value is Guid)
                {
                    // A boxed Guid converts to Guid? here, so ToString gives the standard
                    // hyphenated form and not an object dump.
                    JsonMapper.ToJson((value as System.Guid?).ToString(), w);
                }
                else if (value is PriorityEnum)
                {
                    toJson((PriorityEnum)value, w);
                }
                else if (value is VisibilityEnum)
                {
                    toJson((VisibilityEnum)value, w);
                }
                else if (value is Bind3d)
                {
                    toJson((Bind3d)value, w);
                }
                else if (value is CDELinks)
                {
                    toJson((CDELinks)value, w);
                }
                else if (value == null)
                {
                    JsonMapper.ToJson(empty_array, w);
                }
                else
                {
                    JsonMapper.ToJson(value, w);
                }
            }

            // Offline output carries the stamp so the receiver can compare change times; online
            // output carries the value only.
            if (!online)
            {
                w.WritePropertyName("timestamp");
                JsonMapper.ToJson(timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture.DateTimeFormat), w);
            }

            w.WriteObjectEnd();
        }
        /// <summary>
        /// Writes a custom status or type Guid under its stamp. import adds "force":1. Otherwise
        /// offline adds "try":1, while online non-import adds neither. For example, import with
        /// online set gives value and force but no timestamp, and import with online unset gives
        /// value, force and timestamp.
        /// </summary>
        internal static void toJsonCustom(string property, System.Guid value, DateTime timestamp, JsonWriter w, bool online, bool import)
        {
            if (timestamp == DateTime.MinValue) return;
            
            w.WritePropertyName(property);
            w.WriteObjectStart();

            w.WritePropertyName("value");
            JsonMapper.ToJson((value as System.Guid?).ToString(), w);

            if (import)
            {
                w.WritePropertyName("force");
                JsonMapper.ToJson(1, w);
            }
            else if (!online)
            {
                w.WritePropertyName("try");
                JsonMapper.ToJson(1, w);
            }

            if (!online)
            {
                w.WritePropertyName("timestamp");
                JsonMapper.ToJson(timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture.DateTimeFormat), w);
            }

            w.WriteObjectEnd();
        }
        /// <summary>
        /// Same shape as the generic writer, but the value is always a 1/0 number and there is no
        /// Snapshot or null handling.
        /// </summary>
        internal static void toJsonStatusAuto(string property, bool value, DateTime timestamp, JsonWriter w, bool online, bool debug = false)
        {
            if (timestamp == DateTime.MinValue) return;

            w.WritePropertyName(property);
            w.WriteObjectStart();

            w.WritePropertyName("value");
            toJsonStatusAuto(value, w);

            if (!online)
            {
                w.WritePropertyName("timestamp");
                JsonMapper.ToJson(timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture.DateTimeFormat), w);
            }

            w.WriteObjectEnd();
        }

        /// <summary>
        /// Copies flags and type into the proto3_ fields of this group and, recursively, of every
        /// nested child, so the whole tree is updated. The recursion depth equals the nesting depth
        /// of childs, and null groups or child lists end it.
        /// </summary>
        private static void fix_proto3(VisGroup group)
        {
            if (group == null)
                return;

            group.proto3_flags = group.flags;
            group.proto3_type = group.type;
            if (group.childs != null)
            {
                foreach (var child in group.childs)
                    fix_proto3(child);
            }
        }

        /// <summary>
        /// Colour groups copy only type, as they have no flags to mirror, and walk their children
        /// the same way.
        /// </summary>
        private static void fix_proto3(ColorGroup group)
        {
            if (group == null)
                return;

            group.proto3_type = group.type;
            if (group.childs != null)
            {
                foreach (var child in group.childs)
                    fix_proto3(child);
            }
        }

        /// <summary>
        /// Touches only the vis_select and color_select group trees and changes the marker in
        /// place; a null marker or selection is skipped.
        /// </summary>
        private static void fix_proto3(SMarker sm)
        {
            if (sm == null)
                return;

            if (sm.vis_select != null)
                fix_proto3(sm.vis_select.group);
            if (sm.color_select != null)
                fix_proto3(sm.color_select.group);
        }
        
        private static void toJson(SMarker m, bool all, JsonWriter w, bool online, bool import, bool debug = false)
        {
            // Runs before writing so that the proto3_ copies are current when VisSelect and
            // ColorSelect are turned into bytes below. This also changes the caller's marker.
            fix_proto3(m);

            w.WriteObjectStart();

            // "created" is written only for full, offline output, and uses its own value as its
            // stamp, so an unset created date is skipped.
            if (all)
            {
                if (!online)
                {
                    toJson("created", m.created, m.created, w, online);
                }
            }
            {
                // The block below always runs, whatever all is set to.
                toJson("bind3d", m.bind3d, m._t_bind3d, w, online);

                toJson("camera", m.camera, m.t_camera, w, online);



                // Each non-null part below is normally serialized to protobuf bytes and sent as
                // base64. When the part is null, or debug is set, the raw object goes through
                // reflection instead, and a null becomes empty_array if its stamp is set.
                if ((m.selections != null) && !debug)
                {
                    var selections_wrap = new Base64Wrap()
                    {
                        protoBase64 = Convert.ToBase64String(SMarker.SelectionStorage.SerializeToBytes(new SMarker.SelectionStorage(m.selections, true))),
                    };
                    toJson("selections", selections_wrap, m.t_selections, w, online);
                }
                else
                    toJson("selections", m.selections, m.t_selections, w, online);

                if ((m.selection_names != null) && !debug)
                {
                    var sel_names_wrap = new Base64Wrap()
                    {
                        protoBase64 = Convert.ToBase64String(SMarker.SelectionNameStorage.SerializeToBytes(new SMarker.SelectionNameStorage(m.selection_names, true))),
                    };
                    toJson("selectionNames", sel_names_wrap, m.t_selection_names, w, online);
                }
                else
                    toJson("selectionNames", m.selection_names, m.t_selection_names, w, online);

                if ((m.visual_operations != null) && !debug)
                {
                    // Visual operations are sent as a bare base64 string value, not inside a
                    // Base64Wrap object like selections.
                    toJson("visualOperations", Convert.ToBase64String(SMarker.VisualOperations.SerializeToBytes(m.visual_operations)), m.t_visual_operations, w, online);
                }
                else
                    toJson("visualOperations", m.visual_operations, m.t_visual_operations, w, online);

                toJson("sectioncuts", m.sectioncuts, m.t_sectioncuts, w, online);

                toJson("sheet", m.sheet, m.t_sheet, w, online);

                toJson("compareSheet", m.compare_sheet, m.t_compare_sheet, w, online);

                if ((m.clash != null) && !debug)
                {

                    var clashes_wrap = new Base64Wrap()
                    {
                        protoBase64 = Convert.ToBase64String(SMarker.ClashStorage.SerializeToBytes(new SMarker.ClashStorage(m.clash, true))),
                    };
                    toJson("clashes", clashes_wrap, m.t_clash, w, online);
                }
                else
                    toJson("clashes", m.clash, m.t_clash, w, online);

                if ((m.rclash != null) && !debug)
                {
                    var rclashes_wrap = new Base64Wrap()
                    {
                        protoBase64 = Convert.ToBase64String(SMarker.RClashStorage.SerializeToBytes(new SMarker.RClashStorage(m.rclash, true))),
                    };
                    toJson("rClashes", rclashes_wrap, m.t_rclash, w, online);
                }
                else
                    toJson("rClashes", m.rclash, m.t_rclash, w, online);

                if ((m.vis_select != null) && !debug)
                {
                    var vis_select_wrap = new Base64Wrap()
                    {
                        protoBase64 = Convert.ToBase64String(SMarker.VisSelect.SerializeToBytes(m.vis_select)),
                    };
                    toJson("visibilitySelection", vis_select_wrap, m.t_vis_select, w, online);
                }
                else
                    toJson("visibilitySelection", m.vis_select, m.t_vis_select, w, online);

                if ((m.color_select != null) && !debug)
                {
                    var color_select_wrap = new Base64Wrap()
                    {
                        protoBase64 = Convert.ToBase64String(SMarker.ColorSelect.SerializeToBytes(m.color_select)),
                    };
                    toJson("colorSelection", color_select_wrap, m.t_color_select, w, online);
                }
                else
                    toJson("colorSelection", m.color_select, m.t_color_select, w, online);

                if ((m.phase_select != null) && !debug)
                {
                    var phase_select_wrap = new Base64Wrap()
                    {
                        protoBase64 = Convert.ToBase64String(SMarker.PhaseSelect.SerializeToBytes(m.phase_select)),
                    };
                    toJson("phaseSelection", phase_select_wrap, m.t_phase_select, w, online);
                }
                else
                    toJson("phaseSelection", m.phase_select, m.t_phase_select, w, online);

                toJson("reporter", m.reporter, m.t_reporter, w, online);

                toJson("title", m.title, m.t_title, w, online);

                toJsonStatusAuto("statusAuto", m.status_auto, m.t_status, w, online);

                // Both custom fields use toJsonCustom so they can carry "force" or "try". The
                // custom status shares the t_status stamp with statusAuto.
                toJsonCustom("customStatus", m.custom_status_GUID, m.t_status, w, online, import);
                toJsonCustom("customType", m.custom_type_GUID, m.t_custom_type, w, online, import);

                toJson("priority", m.priority, m.t_priority, w, online);

                toJson("assignee", m.assigned, m.t_assigned, w, online);

                toJson("watchers", m.watchers, m.t_watchers, w, online);

                toJson("visibility", m.visibility, m.t_visibility, w, online);

                toJson("tags", m.tags, m.t_tags, w, online);

                toJson("deadline", m.deadline, m.t_deadline, w, online);

                // A markup entry is written when there are markups or a non-empty comment guid. A
                // missing markup list is replaced by an empty one, so the value always holds an
                // array.
                if ((m.markups != null) || (!string.IsNullOrEmpty(m.markups_comment_guid)))
                {
                    MarkupsAndGUID wrap = new MarkupsAndGUID()
                    {
                        markups = m.markups,
                        guid = m.markups_comment_guid
                    };

                    if (wrap.markups == null)
                    {
                        wrap.markups = new List<Markup>();
                    }

                    toJson("markup", wrap, m.t_markups, w, online);
                }

                // The links are moved out of the snapshot before it is written, so they are not
                // nested inside it. They are put back once the snapshot has been written.
                if (m.snapshot != null)
                {
                    var value = m.snapshot.links;

                    m.snapshot.links = default;

                    toJson("snapshot", m.snapshot, m.t_snapshot, w, online, debug);

                    m.snapshot.links = value;

                    // The links go out as a separate top-level property only when original is
                    // non-empty, and this is not gated by the snapshot stamp.
                    if (!string.IsNullOrEmpty(value.original))
                    {
                        toJson("links", value, w);
                    }
                    // The background type is taken from the snapshot but gated by the snapshot's
                    // stamp.
                    toJson("backgroundType", m.snapshot.sub_markups_type, m.t_snapshot, w, online);
                }

                // Without debug, a non-null value is sent as base64 and a null one as empty_array
                // under its stamp. With debug, the raw object is written only if its list has at
                // least one item, so a null or empty value is skipped.
                if ((m.internal_properties != null) && !debug)
                {
                    toJson("internalProperties", Convert.ToBase64String(SMarker.InternalProperties.SerializeToBytes(m.internal_properties)), m.t_internal_properties, w, online);
                }
                else if (!debug || ((m.internal_properties != null) && (m.internal_properties.list != null) && (m.internal_properties.list.Count > 0)))
                {
                    toJson("internalProperties", m.internal_properties, m.t_internal_properties, w, online);
                }

                toJson("stampColor", m.stamp_color, m.t_stamp_color, w, online);

                toJson("stampAbbr", m.stamp_abbr, m.t_stamp_abbr, w, online);

                toJson("stampScale", m.stamp_scale, m.t_stamp_scale, w, online);

                toJson("pin", m.pin, m.t_pin, w, online);

                // Procore data is written only in debug mode and only when present.
                if ((m.procore != null) && debug)
                {
                    toJson("procore", m.procore, m.t_procore, w, online);
                }

                toJson("cdeLinks", m.cde_links, m.t_cde_links, w, online);

                if ((m.prop != null) && !debug)
                {
                    // Position properties are sent as a bare base64 string, like visual
                    // operations.
                    toJson("positionProperties", Convert.ToBase64String(SMarker.Prop.SerializeToBytes(m.prop)), m.t_prop, w, online);
                }
                else
                    toJson("positionProperties", m.prop, m.t_prop, w, online);

                toJson("defaultSheet", m.default_sheet, m.t_default_sheet, w, online);

                // Comments are written as an array and the marker version as a number only in
                // debug output; neither depends on a stamp.
                if (debug && m.comments != null)
                {
                    w.WritePropertyName("comments");
                    toJson(m.comments, w, online, import, debug);
                }
                if (debug)
                {
                    w.WritePropertyName("version");
                    JsonMapper.ToJson(m.version, w);
                }
            }
            w.WriteObjectEnd();
        }
        /// <summary>
        /// Writes a list of comments as a JSON array, with test_error appending the same trailing
        /// text as the marker writer. An empty list gives "[]", and a null list throws at the
        /// foreach.
        /// </summary>
        public static string ToJson(List<Comment> list, bool online, bool import, bool debug = false, bool test_error = false)
        {
            JsonWriter w = new JsonWriter();
            toJson(list, w, online, import, debug);
            if (test_error) return w.ToString() + " test_error]";
            return w.ToString();
        }
        private static void toJson(List<Comment> list, JsonWriter w, bool online, bool import, bool debug)
        {
            // Each element goes through the Comment overload with the same flags, in list order.
            w.WriteArrayStart();
            foreach (Comment item in list)
            {
                toJson(item, w, online, import, debug);
            }
            w.WriteArrayEnd();
        }
        /// <summary>
        /// Writes one comment with the same flags and the same test_error behaviour as the list
        /// writer.
        /// </summary>
        public static string ToJson(Comment c, bool online, bool import, bool debug = false, bool test_error = false)
        {
            JsonWriter w = new JsonWriter();
            toJson(c, w, online, import, debug);
            if (test_error) return w.ToString() + " test_error]";
            return w.ToString();
        }
    }
    
}
