/*
 * Holds one node of a tree, linked to its parent by GUID, with optional marker attributes, and
 * converts it to and from LitJson JSON and protocol-buffer bytes. Each optional attribute is
 * guarded by one bit of a 64-bit Marker.Field mask. The PascalCase properties go through that
 * mask: a getter returns a default while its bit is clear, and a setter sets the bit and restamps
 * updated only on a real change. Identity is stored twice, as Guid values and as the
 * guid/parent_guid strings that both serializers use. So update_guid must run before writing and
 * update_GUID after reading, which BeforeSerialize and AfterDeserialize do.
 */
using System;
using System.IO;
using System.Collections.Generic;
using LitJson;
using ralveto;

namespace vim {


    public class MarkerPreset
{
        /// <summary>
        /// Kind of tree node; the value travels as a plain integer ("nodeRole" in JSON, field 5 on
        /// the wire), so existing numbers must not change.
        /// </summary>
        public enum NodeRole {
            Unknown = 0,
            Node = 1,
            Folder = 2,
            /// <summary>
            /// CATEGORY and Category are aliases with the same value as Folder (2), so comparisons
            /// and switches cannot tell the three names apart.
            /// </summary>
            CATEGORY = Folder, Category = Folder, // the viewer's (047) name of a stamp category
        }


        /// <summary>
        /// String form of GUID that both serializers read and write; it is only brought in line
        /// with GUID by update_guid, and parsed back into GUID by update_GUID.
        /// </summary>
        public string guid { get; set; }
        /// <summary>
        /// Backing field for ParentGUID; update_GUID writes here directly so that loading a parent
        /// id does not go through the setter and touch updated.
        /// </summary>
        private Guid parentGUID;
        /// <summary>
        /// Set only inside the assembly; after assigning it, callers in this class run update_guid
        /// so the string form follows.
        /// </summary>
        public Guid GUID { get; internal set; }
        /// <summary>
        /// The setter does nothing when the value is unchanged; otherwise it restamps updated and
        /// refreshes both string ids.
        /// </summary>
        public Guid ParentGUID {
            get { return parentGUID;}
            set {
                if(parentGUID != value) {
                    parentGUID = value;
                    updateTime();
                    update_guid();
                }
            }
        }
        /// <summary>
        /// Gives the node a fresh identity, for example when a copy must not collide with its
        /// source, and refreshes the string ids to match.
        /// </summary>
        public void AssignNewGuid() {
            GUID = Guid.NewGuid();
            update_guid();
        }
        /// <summary>
        /// Raw creation time, public so that it can be copied; it is not touched by updateTime.
        /// </summary>
        public DateTime created { get; set; }
        public DateTime Created => created;

        /// <summary>
        /// Last-change time, rewritten by updateTime on every effective change made through the
        /// PascalCase setters, Remove or ParentGUID.
        /// </summary>
        public DateTime updated { get; set; }
        public DateTime Updated => updated;

        public string parent_guid { get; set; }
        public NodeRole node_role { get; set; }
        public NodeRole Role => node_role;
        /// <summary>
        /// Low 32 bits of the attribute mask; fields1 holds the high 32 bits, and the two halves
        /// are stored and serialized separately.
        /// </summary>
        public SMarker.Field0 fields0 { get; set; }
        /// <summary>
        /// Combines the two halves into one 64-bit mask and splits it again on write. For example,
        /// a mask with only bit 33 set gives fields0 = 0 and fields1 = 2, and reading back gives 2
        /// &lt;&lt; 32 again.
        /// </summary>
        private Marker.Field fields {
            get { return (Marker.Field)(((UInt64)fields0) | ((UInt64)fields1)<<32); }
            set {
                fields0 = (SMarker.Field0)((UInt64)value & 0xFFFFFFFF);
                fields1 = (SMarker.Field1)(((UInt64)value>>32) & 0xFFFFFFFF);
            }
        }
        public Marker.Field Fields => fields;
        /// <summary>
        /// True when any of the given bits is set in the mask; a combined argument such as
        /// Title|Status is true if either is present.
        /// </summary>
        public bool IsExist(Marker.Field fieldBit) => (fields & fieldBit) != 0;
        /// <summary>
        /// Same test as IsExist; the rest of the class calls this lowercase form.
        /// </summary>
        public bool isExist(Marker.Field fieldBit) => (fields & fieldBit) != 0;

        /// <summary>
        /// Clears every requested bit that is currently set and resets that attribute's stored
        /// value to the same default its getter returns when absent. Bits that are requested but
        /// already clear are left alone and do not restamp updated.
        /// </summary>
        public void Remove(Marker.Field fieldBits) {
            Marker.Field bits = fieldBits;
            // Returns true only when the bit is both requested and set, so each line below resets
            // a value only for an attribute that really went away. Each such removal calls
            // updateTime once.
            Func<Marker.Field,bool> remove =(bit) => {
                if((bits & bit) != 0 && (fields & bit) != 0) {
                    fields &= ~bit;
                    updateTime();
                    return true;
                }
                return false;
            };

            if(remove(Marker.Field.Title)) this.title = null;
            if(remove(Marker.Field.Status)) this.status = SMarker.StatusEnum.Open;
            if(remove(Marker.Field.CustomType)) this.custom_type = null;
            if(remove(Marker.Field.Assigned)) this.assigned = null;
            if(remove(Marker.Field.Watchers)) this.watchers = null;
            if(remove(Marker.Field.Visibility)) this.visibility = SMarker.VisibilityEnum.All;
            if(remove(Marker.Field.Tags)) this.tags = null;
            // Deadline and DeadlineOffset share one bit, so removing the deadline also drops the
            // offset.
            if(remove(Marker.Field.Deadline)) {
                this.deadline = DateTime.MinValue;
                this.deadline_offset = null;
            }
            if(remove(Marker.Field.Priority)) this.priority = SMarker.PriorityEnum.None;
            if(remove(Marker.Field.StampColor)) this.stamp_color = 0;
            if(remove(Marker.Field.StampAbbr)) this.stamp_abbr = null;
            if(remove(Marker.Field.StampScale)) this.stamp_scale = 0;
        }

        /// <summary>
        /// When the flag is clear, the getter returns null even if title still holds an old value,
        /// because the flag, not the stored value, decides presence.
        /// </summary>
        public string Title {
            get { if(isExist(Marker.Field.Title)) return title; else  return null; }
            set {
                // Assigning the current value to a present attribute is a no-op. Assigning
                // anything, even null, to an absent one sets the flag and restamps updated.
                if(!isExist(Marker.Field.Title) || !String.Equals(title,value)) {
                    fields |= Marker.Field.Title;
                    title = value;
                    updateTime();
                }
            }
        }
        /// <summary>
        /// Stored as SMarker.StatusEnum but exposed as Marker.StatusEnum; the casts assume both
        /// enums share numbering. Open is returned when the flag is clear.
        /// </summary>
        public Marker.StatusEnum Status {
            get { if(isExist(Marker.Field.Status)) return (Marker.StatusEnum)status; else  return Marker.StatusEnum.Open; }
            set {
                if(!isExist(Marker.Field.Status) || status != (SMarker.StatusEnum)value) {
                    fields |= Marker.Field.Status;
                    status = (SMarker.StatusEnum)value;
                    updateTime();
                }
            }
        }
        public string CustomType { get { if(isExist(Marker.Field.CustomType)) return custom_type; else  return null; } set { if(!isExist(Marker.Field.CustomType) || !String.Equals(custom_type,value)) {fields |= Marker.Field.CustomType;custom_type = value; updateTime();}}}
        public string Assigned { get { if(isExist(Marker.Field.Assigned)) return assigned; else  return null; } set {  if(!isExist(Marker.Field.Assigned) || !String.Equals(assigned,value)) {fields |= Marker.Field.Assigned;assigned = value; updateTime();}}}
        /// <summary>
        /// The setter stores a copy of the given list, so later changes to the caller's list do not
        /// reach this object; value must not be null, because the List constructor is given it. The
        /// getter returns the internal list itself.
        /// </summary>
        public List<string> Watchers { get { if(isExist(Marker.Field.Watchers)) return watchers; else  return null; } set {  if(!isExist(Marker.Field.Watchers) || !Marker.IsEquals(watchers,value)) {fields |= Marker.Field.Watchers; watchers = new List<string>(value); updateTime();}} }
        /// <summary>
        /// Visibility reads All when its flag is clear, the same default Remove and the
        /// deserializers restore.
        /// </summary>
        public Marker.VisibilityEnum Visibility { get { if(isExist(Marker.Field.Visibility)) return (Marker.VisibilityEnum)visibility; else  return Marker.VisibilityEnum.All; }
            set {
                if(!isExist(Marker.Field.Visibility) || visibility != (SMarker.VisibilityEnum)value) {
                    fields |= Marker.Field.Visibility;
                    visibility = (SMarker.VisibilityEnum)value;
                    updateTime();
                }
            }
        }
        /// <summary>
        /// Same copy-on-set behaviour as Watchers: a null value cannot be assigned, and the getter
        /// hands out the internal list.
        /// </summary>
        public List<string> Tags { get { if(isExist(Marker.Field.Tags)) return tags; else  return null; } set { if(!isExist(Marker.Field.Tags) || !Marker.IsEquals(tags,value)) { fields |= Marker.Field.Tags; tags = new List<string>(value); updateTime();} }}
        /// <summary>
        /// DateTime.MinValue stands for "no deadline" when the flag is clear.
        /// </summary>
        public DateTime Deadline { get { if(isExist(Marker.Field.Deadline)) return deadline; else  return DateTime.MinValue; } set { if(!isExist(Marker.Field.Deadline) || deadline != value) {fields |= Marker.Field.Deadline;deadline = value; updateTime();}}}
        /// <summary>
        /// Shares the Deadline flag with Deadline, so setting only an offset also makes Deadline
        /// report as present (possibly as MinValue). The value is stored through SDateOffset.New
        /// rather than by reference.
        /// </summary>
        public SDateOffset DeadlineOffset { get { if(isExist(Marker.Field.Deadline)) return deadline_offset; else  return null; } set { if(!isExist(Marker.Field.Deadline) || !SDateOffset.IsEquals(deadline_offset, value)) {fields |= Marker.Field.Deadline; deadline_offset = SDateOffset.New(value); updateTime();}}}
        /// <summary>
        /// Priority reads None when its flag is clear.
        /// </summary>
        public Marker.PriorityEnum Priority { get { if(isExist(Marker.Field.Priority)) return (Marker.PriorityEnum)priority; else  return Marker.PriorityEnum.None; }
            set {
                if(!isExist(Marker.Field.Priority) || priority != (SMarker.PriorityEnum)value) {
                    fields |= Marker.Field.Priority;
                    priority = (SMarker.PriorityEnum)value;
                    updateTime();
                }
            }
        }
        /// <summary>
        /// The stamp attributes read as 0 or null while their flags are clear; a stored 0 with the
        /// flag set still counts as present.
        /// </summary>
        public int StampColor { get { if(isExist(Marker.Field.StampColor)) return stamp_color; else  return 0; } set { if(!isExist(Marker.Field.StampColor) || stamp_color != value) {fields |= Marker.Field.StampColor; stamp_color = value; updateTime();}}}
        public string StampAbbr { get { if(isExist(Marker.Field.StampAbbr)) return stamp_abbr; else  return null; } set { if(!isExist(Marker.Field.StampAbbr) || !String.Equals(stamp_abbr,value)) {fields |= Marker.Field.StampAbbr; stamp_abbr = value; updateTime();}} }
        public float StampScale { get { if(isExist(Marker.Field.StampScale)) return stamp_scale; else  return 0; } set {  if(!isExist(Marker.Field.StampScale) || stamp_scale != value) {fields |= Marker.Field.StampScale;stamp_scale = value; updateTime();}} }
        /// <summary>
        /// The lowercase properties hold raw stored values without any flag logic. Serialization,
        /// copying and IsEquals use them, so they can hold values the PascalCase getters hide.
        /// </summary>
        public string title { get; set; }
        public SMarker.StatusEnum status { get; set; }
        public string assigned { get; set; }
        public List<string> watchers { get; set; }
        public SMarker.VisibilityEnum visibility { get; set; }
        public List<string> tags { get; set; }
        public DateTime deadline { get; set; }
        public SMarker.PriorityEnum priority { get; set; }
        public int stamp_color { get; set; }
        public string stamp_abbr { get; set; }
        public float stamp_scale { get; set; }
        /// <summary>
        /// High half of the attribute mask; see fields for how the halves combine.
        /// </summary>
        public SMarker.Field1 fields1 { get; set; }
        public SDateOffset deadline_offset { get; set; }
        public string custom_type { get; set; }

        /// <summary>
        /// Restamps updated with the clock value from ralveto.Utils; the constructor and
        /// CreateNewBasedOn copy this stamp into created.
        /// </summary>
        void updateTime() {
            updated = ralveto.Utils.NowWithLocalClockOffset;
        }
        /// <summary>
        /// Converts the Guid identities into the string form; an empty Guid becomes null, so the
        /// JSON and protobuf writers can leave the parent out.
        /// </summary>
        public void update_guid() {
            if(GUID != Guid.Empty)
                guid = GUID.ToString();
            else
                guid = null;
            // Reads the ParentGUID getter, which has no side effects, so this refresh never
            // restamps updated.
            if(ParentGUID != Guid.Empty)
                parent_guid = ParentGUID.ToString();
            else
                parent_guid = null;
        }
        /// <summary>
        /// Parses the string ids back into Guid values after loading. A null, empty or unparsable
        /// string gives Guid.Empty instead of throwing, so bad input silently loses identity.
        /// </summary>
        public void update_GUID() {
            if(string.IsNullOrEmpty(guid))
                GUID = Guid.Empty;
            else {
                try {
                    GUID = new Guid(guid);
                }catch {
                    GUID = Guid.Empty;
                }
            }
            // Writes parentGUID directly rather than through ParentGUID, so loading does not
            // restamp updated and does not call update_guid.
            if(string.IsNullOrEmpty(parent_guid))
                parentGUID = Guid.Empty;
            else {
                try {
                    parentGUID = new Guid(parent_guid);
                }catch {
                    parentGUID = Guid.Empty;
                }
            }
        }
        /// <summary>
        /// Called at the start of ToJson and Serialize so the written strings match the current
        /// Guid values.
        /// </summary>
        public void BeforeSerialize() {
            update_guid();
        }
        /// <summary>
        /// Called at the end of every protobuf Deserialize variant; FromJson calls update_GUID
        /// itself.
        /// </summary>
        public void AfterDeserialize() {
            update_GUID();
        }

        /// <summary>
        /// Field-by-field equality that compares Guid values and raw stored values, not the strings
        /// or the flag-aware getters. Two presets whose flags match but whose hidden, unflagged
        /// values differ are therefore unequal. Passing false for isCheckCreatedUpdated ignores
        /// both timestamps.
        /// </summary>
        public static bool IsEquals(MarkerPreset p0, MarkerPreset p1,bool isCheckCreatedUpdated = true) {
            if(p0.GUID != p1.GUID)
                return false;
            if(p0.ParentGUID != p1.ParentGUID)
                return false;
            if(isCheckCreatedUpdated) {
                if(p0.Created != p1.Created)
                    return false;
                if(p0.Updated != p1.Updated)
                    return false;
            }
            if(p0.Role != p1.Role)
                return false;
            if(p0.fields != p1.fields)
                return false;
            if(!String.Equals(p0.title,p1.title))
                return false;
            if(p0.status != p1.status)
                return false;
            if(!String.Equals(p0.custom_type,p1.custom_type))
                return false;
            if(!String.Equals(p0.assigned,p1.assigned))
                return false;
            // Lists are compared through Marker.IsEquals rather than by reference, since set and
            // the list setters always hold copies.
            if(!Marker.IsEquals(p0.watchers,p1.watchers))
                return false;
            if(p0.visibility != p1.visibility)
                return false;
            if(!Marker.IsEquals(p0.tags, p1.tags))
                return false;
            if(p0.deadline != p1.deadline)
                return false;
            if(p0.priority != p1.priority)
                return false;
            if(p0.stamp_color != p1.stamp_color)
                return false;
            if(!String.Equals(p0.stamp_abbr,p1.stamp_abbr))
                return false;
            if(p0.stamp_scale != p1.stamp_scale)
                return false;
            // Note that the Deadline check above covers only the date; the offset is compared
            // separately here.
            if(!SDateOffset.IsEquals(p0.deadline_offset,p1.deadline_offset))
                return false;
            return true;
        }
        /// <summary>
        /// Overwrites this object with a copy of other. Lists get new List instances and the offset
        /// goes through SDateOffset.New, so the two objects share no mutable collections. updated
        /// is copied rather than restamped.
        /// </summary>
        internal void set(MarkerPreset other) {
            guid = other.guid;
            parent_guid = other.parent_guid;
            // The strings are copied and then parsed, so GUID and ParentGUID come from other's
            // string ids. If other's strings were out of date with its Guid values, the copy
            // follows the strings.
            update_GUID();
            created = other.created;
            updated = other.updated;
            node_role = other.node_role;
            fields = other.fields;
            title = other.title;
            status = other.status;
            custom_type = other.custom_type;
            assigned = other.assigned;
            if(other.watchers != null)
                watchers = new List<string>(other.watchers);
            else
                watchers = null;
            visibility = other.visibility;
            if(other.tags != null)
                tags = new List<string>(other.tags);
            else
                tags = null;
            deadline = other.deadline;
            priority = other.priority;
            stamp_color = other.stamp_color;
            stamp_abbr = other.stamp_abbr;
            stamp_scale = other.stamp_scale;
            deadline_offset = SDateOffset.New(other.deadline_offset);
        }

        /// <summary>
        /// Copy constructor; the result keeps other's GUID, so it is the same node, not a new one.
        /// </summary>
        public MarkerPreset(MarkerPreset other) {
            set(other);
        }

        /// <summary>
        /// Copies other, then gives the copy a new GUID and stamps created and updated with one
        /// identical current time. The parent link is kept.
        /// </summary>
        public static MarkerPreset CreateNewBasedOn(MarkerPreset other) {
            var result = new MarkerPreset(other);
            result.AssignNewGuid();
            result.updateTime();
            result.created = result.updated;
            return result;
        }

        /// <summary>
        /// Creates a node with a new GUID. Assigning through the Title setter sets the Title flag
        /// and, since the flag was clear, always runs updateTime. That is why created = updated
        /// afterwards yields the creation time; with the raw title property instead, both would
        /// stay at default.
        /// </summary>
        public MarkerPreset(NodeRole role, string title) {
            GUID = Guid.NewGuid();
            update_guid();
            node_role = role;
            Title = title;
            created = updated;
        }

        /// <summary>
        /// Empty instance for the deserializers; GUID, timestamps and mask all start at their
        /// defaults.
        /// </summary>
        internal MarkerPreset() {
        }

        //LitJson serialization
        public void ToJson(JsonWriter w, bool onlyGUID = false) {
            // Refreshes the string ids first so the "uuid" and "parentUuid" values match the Guid
            // fields.
            BeforeSerialize();

            w.WriteObjectStart();

            // "uuid" is always written, as null when GUID is empty; with onlyGUID nothing else
            // goes into the object.
            w.WritePropertyName("uuid");
            w.Write(guid);

            if(!onlyGUID) {
                // The parent is left out entirely for a root node (empty ParentGUID) rather than
                // written as null.
                if(parentGUID != Guid.Empty) {
                    w.WritePropertyName("parentUuid");
                    w.Write(parent_guid);
                }

                w.WritePropertyName("created");
                SMarker.toJson(created, w);
                w.WritePropertyName("updated");
                SMarker.toJson(updated, w);

                w.WritePropertyName("nodeRole");
                w.Write((int)node_role);

                // The title sits at the top level, while all other optional attributes go into the
                // nested "fields" object below; only attributes whose flag is set are written.
                if(isExist(Marker.Field.Title)) {
                    w.WritePropertyName("title");
                    w.Write(title);
                }
                w.WritePropertyName("fields");
                // The nested object is built in its own writer and then written as one string
                // value, so "fields" holds JSON text rather than a JSON object; FromJson parses
                // that string a second time.
                var w2 = new JsonWriter();
                w2.WriteObjectStart();
                if(isExist(Marker.Field.Status)) {
                    w2.WritePropertyName("status");
                    SMarker.toJson(status, w2);
                }
                if(isExist(Marker.Field.CustomType)) {
                    w2.WritePropertyName("customType");
                    w2.Write(custom_type);
                }
                if(isExist(Marker.Field.Assigned)) {
                    w2.WritePropertyName("assigned");
                    w2.Write(assigned);
                }

                if(isExist(Marker.Field.Watchers)) {
                    w2.WritePropertyName("watchers");
                    JsonMapper.ToJson(watchers, w2);
                }
                if(isExist(Marker.Field.Visibility)) {
                    w2.WritePropertyName("visibility");
                    SMarker.toJson(visibility, w2);
                }
                if(isExist(Marker.Field.Tags)) {
                    w2.WritePropertyName("tags");
                    JsonMapper.ToJson(tags, w2);
                }
                if(isExist(Marker.Field.Deadline)) {
                    w2.WritePropertyName("deadline");
                    SMarker.toJson(deadline, w2);

                    // The offset is only written inside the deadline branch, so an offset without
                    // the Deadline flag is dropped.
                    if(deadline_offset != null) {
                        w2.WritePropertyName("deadline_offset");
                        JsonMapper.ToJson(deadline_offset, w2);
                    }
                }
                if(isExist(Marker.Field.Priority)) {
                    w2.WritePropertyName("priority");
                    SMarker.toJson(priority, w2);
                }
                if(isExist(Marker.Field.StampColor)) {
                    w2.WritePropertyName("stampColor");
                    w2.Write(stamp_color);
                }
                if(isExist(Marker.Field.StampAbbr)) {
                    w2.WritePropertyName("stampAbbr");
                    w2.Write(stamp_abbr);
                }
                if(isExist(Marker.Field.StampScale)) {
                    w2.WritePropertyName("stampScale");
                    w2.Write(stamp_scale);
                }

                w2.WriteObjectEnd();

                w.Write(w2.ToString());
            }

            w.WriteObjectEnd();
        }

        /// <summary>
        /// Writes a JSON array of presets, skipping null entries, so the array can be shorter than
        /// list.
        /// </summary>
        public static void ListToJson(List<MarkerPreset> list, JsonWriter w, bool onlyGUID = false) {
            w.WriteArrayStart();

            foreach(var e in list)
                if(e != null)
                    e.ToJson(w, onlyGUID);

            w.WriteArrayEnd();
        }

        /// <summary>
        /// Convenience overload that returns the array as a string.
        /// </summary>
        public static string ListToJson(List<MarkerPreset> list, bool onlyGUID = false) {
            var w = new JsonWriter();
            ListToJson(list, w, onlyGUID);
            return w.ToString();
        }

        /// <summary>
        /// Builds a preset from a JSON object written by ToJson. Each attribute found also sets its
        /// flag, so a round trip restores the same mask as long as values parse. Missing keys leave
        /// defaults, and malformed dates are ignored rather than failing the whole object.
        /// </summary>
        public static MarkerPreset FromJson(JsonData json) {
            var result = new MarkerPreset();

            string s;
            if(json.TryGetValue("uuid", out s))
                result.guid = s;

            if(json.TryGetValue("parentUuid", out s))
                result.parent_guid = s;
            // Parses the two id strings only after both have been read, because update_GUID
            // handles them together.
            result.update_GUID();

            if(json.TryGetValue("created", out s))
                try {
                    result.created = DateTime.Parse(s, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    // A date equal to SMarker.dateZero is mapped to DateTime.MinValue, the value
                    // used for "unset" elsewhere in this class.
                    if(result.created == SMarker.dateZero)
                        result.created = DateTime.MinValue;
                }catch(Exception) { }

            if(json.TryGetValue("updated", out s))
                try {
                    result.updated = DateTime.Parse(s, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    if(result.updated == SMarker.dateZero)
                        result.updated = DateTime.MinValue;
                }catch { //ignore
                }

            int x;
            if(json.TryGetValue("nodeRole", out x))
                result.node_role = (NodeRole)x;

            // Finding the key sets the Title flag even if its value cannot be read as a string or
            // is null.
            if(json.TryGetValue("title", out s)) {
                result.title = s;
                result.fields |= Marker.Field.Title;
            }
            // "fields" is expected as a string holding JSON (see ToJson); if the parsed result is
            // not an object, every attribute inside it is ignored.
            if(json.TryGetValue("fields", out s)) {
                var j2 = JsonMapper.ToObject(s);
                if(j2.IsObject) {
                    if(j2.TryGetValue("status", out s)) {
                        result.status = SMarker.toStatusEnum(s);
                        result.fields |= Marker.Field.Status;
                    }
                    if(j2.TryGetValue("customType", out s)) {
                        result.custom_type = s;
                        result.fields |= Marker.Field.CustomType;
                    }
                    if(j2.TryGetValue("assigned", out s)) {
                        result.assigned = s;
                        result.fields |= Marker.Field.Assigned;
                    }

                    float f;
                    JsonData jd;
                    if(j2.TryGetValue("watchers", out jd)) {
                        // The list is converted by writing the JsonData back to text and mapping
                        // that onto List<String>; the flag is set whatever that conversion
                        // returns.
                        result.watchers = (List<String>)JsonMapperTry.TryToObject<List<String>>(JsonMapper.ToJson(jd));
                        result.fields |= Marker.Field.Watchers;
                    }
                    // Only the number 0 maps to Watchers; any other number, such as 1 or 7,
                    // becomes All.
                    if(j2.TryGetValue("visibility", out x)) {
                        if(x == 0)
                            result.visibility = SMarker.VisibilityEnum.Watchers;
                        else
                            result.visibility = SMarker.VisibilityEnum.All;
                        result.fields |= Marker.Field.Visibility;
                    }

                    if(j2.TryGetValue("tags", out jd)) {
                        result.tags = (List<String>)JsonMapperTry.TryToObject<List<String>>(JsonMapper.ToJson(jd));
                        result.fields |= Marker.Field.Tags;
                    }

                    // The Deadline flag is set only for a real date; dateZero becomes MinValue
                    // with no flag, and a parse failure leaves both untouched.
                    if(j2.TryGetValue("deadline", out s)) {
                        try {
                            result.deadline = DateTime.Parse(s, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                            if(result.deadline == SMarker.dateZero)
                                result.deadline = DateTime.MinValue;
                            else
                                result.fields |= Marker.Field.Deadline;
                        } catch { //ignore
                        }
                    }

                    // A non-null offset also sets the Deadline flag, so an offset alone is enough
                    // to mark the deadline present.
                    if(j2.TryGetValue("deadline_offset", out jd)) {
                        try {
                            result.deadline_offset = (SDateOffset)JsonMapperTry.TryToObject<SDateOffset>(JsonMapper.ToJson(jd));
                            if(result.deadline_offset != null)
                                result.fields |= Marker.Field.Deadline;
                        } catch { } //ignore
                    }
                    if(j2.TryGetValue("priority", out s)) {
                        result.priority = SMarker.toPriorityEnum(s);
                        result.fields |= Marker.Field.Priority;
                    }

                    if(j2.TryGetValue("stampColor", out x)) {
                        result.stamp_color = x;
                        result.fields |= Marker.Field.StampColor;
                    }
                    if(j2.TryGetValue("stampAbbr", out s)) {
                        result.stamp_abbr = s;
                        result.fields |= Marker.Field.StampAbbr;
                    }

                    // stampScale is read as a float; the key matches ToJson's "stampScale".
                    if(j2.TryGetValue("stampScale", out f)) {
                        result.stamp_scale = f;
                        result.fields |= Marker.Field.StampScale;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Parses a JSON array of presets. An element may be a bare preset or a wrapper with "data"
        /// and an integer "result". Returns null when json is not an array or when any element
        /// throws while parsing.
        /// </summary>
        public static List<MarkerPreset> ListFromJson(JsonData json, out bool exist_errors) {
            exist_errors = false;
            if(!json.IsArray)
                return null;

            try {
                int count = json.Count;

                var result = new List<MarkerPreset>(count);
                for(int i = 0;i < count;i++) {
                    var item = json[i];

                    JsonData d;
                    // A wrapper with "result" 0 contributes its "data" object. A nonzero result
                    // adds nothing and sets exist_errors. A wrapper without a readable integer
                    // "result" is dropped without setting exist_errors.
                    if(item.IsObject && item.TryGetValue("data", out d)) {
                        int x;
                        if(item.TryGetValue("result", out x)) {
                            if(x == 0) {
                                result.Add(FromJson(d));
                            } else {
                                exist_errors = true;
                            }
                        }
                    } else
                        result.Add(FromJson(item));
                }

                return result;
            }catch(Exception ex) {
                // Any parse exception discards the presets already read and reports null, after
                // logging the message.
                amazon.lib.Log.Write("Error parsing MarkerPresets : {0}",ex.Message);
                return null;
            }
        }

        #region ProtoBuf serialization

        /// <summary>
        /// Reads fields until the stream ends, so the whole rest of the stream must belong to this
        /// one preset.
        /// </summary>
        public static MarkerPreset Deserialize(Stream stream) {
            var instance = new MarkerPreset();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint length prefix first and stops exactly at that many bytes, leaving the
        /// stream on the next message.
        /// </summary>
        public static MarkerPreset DeserializeLengthDelimited(Stream stream) {
            var instance = new MarkerPreset();
            MarkerPreset.DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Like DeserializeLengthDelimited, but the caller supplies the byte length instead of
        /// reading a prefix.
        /// </summary>
        public static MarkerPreset DeserializeLength(Stream stream, int length) {
            var instance = new MarkerPreset();
            MarkerPreset.DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the buffer in a MemoryStream and reads it to its end.
        /// </summary>
        public static MarkerPreset Deserialize(byte[] buffer) {
            var instance = new MarkerPreset();
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the given instance from the buffer and returns that same instance.
        /// </summary>
        public static MarkerPreset Deserialize(byte[] buffer, MarkerPreset instance) {
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Resets the scalar enums and both mask halves to their defaults before reading. Strings,
        /// dates, stamp values and the offset keep whatever the instance already held when absent
        /// from the stream. Existing watcher and tag lists are kept, so repeated entries are
        /// appended to any items already there.
        /// </summary>
        public static MarkerPreset Deserialize(Stream stream, MarkerPreset instance) {
            instance.node_role = NodeRole.Unknown;
            instance.fields0 = SMarker.Field0.None;
            instance.status = SMarker.StatusEnum.Open;
            if(instance.watchers == null)
                instance.watchers = new List<string>();
            instance.visibility = SMarker.VisibilityEnum.All;
            if(instance.tags == null)
                instance.tags = new List<string>();
            instance.priority = SMarker.PriorityEnum.None;
            instance.fields1 = SMarker.Field1.None;

            for(;;) {
                int v = stream.ReadByte();
                if(v == -1)
                    break;

                // Keys below 128 fit in one byte and are matched directly: key = field number << 3
                // | wire type. For example, 10 is field 1 with wire type 2 (length-delimited
                // string), and 16 is field 2 with wire type 0 (varint).
                switch(v) {
                    case 10:
                        instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        // Timestamps travel as DateTime ticks in a varint; the Kind is not stored,
                        // so it comes back as Unspecified.
                        instance.created = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 24:
                        instance.updated = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 34:
                        instance.parent_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 40:
                        instance.node_role = (NodeRole)((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 48:
                        // The varint is narrowed through int before the cast, so only its low 32
                        // bits reach fields0.
                        instance.fields0 = (SMarker.Field0)((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 58:
                        instance.title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 64:
                        instance.status = (SMarker.StatusEnum)((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 74:
                        instance.assigned = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 82:
                        // Field 10 may appear many times, once per watcher, and each occurrence
                        // appends one entry; tags (field 12) work the same way.
                        instance.watchers.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                        continue;
                    case 88:
                        instance.visibility = (SMarker.VisibilityEnum)((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 98:
                        instance.tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                        continue;
                    case 104:
                        instance.deadline = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 112:
                        instance.priority = (SMarker.PriorityEnum)((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 120:
                        instance.stamp_color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    // Fields 16 and above have multi-byte keys, so the first byte is handed to
                    // ReadKey to finish decoding. Unknown fields are skipped, which lets newer
                    // data with extra fields still load.
                    default: {
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)v, stream);
                            switch(key.Field) {
                                default:
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    break;
                                // Field number 0 is not valid in protocol buffers, so a key
                                // decoding to it means the stream is misaligned or corrupt.
                                case 0:
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                case 16:
                                    // A known field number arriving with an unexpected wire type
                                    // is neither read nor skipped here, so its payload bytes are
                                    // then read as the next key.
                                    if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.stamp_abbr = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    break;
                                case 17:
                                    if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32)
                                        break;
                                    instance.stamp_scale = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                                    break;
                                case 18:
                                    if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        break;
                                    instance.fields1 = (SMarker.Field1)((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                                    break;
                                case 19:
                                    if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    // The offset is a nested length-delimited message; an existing
                                    // offset object is refilled in place rather than replaced.
                                    if(instance.deadline_offset == null)
                                        instance.deadline_offset = vim.SDateOffset.DeserializeLengthDelimited(stream);
                                    else
                                        vim.SDateOffset.DeserializeLengthDelimited(stream, instance.deadline_offset);
                                    break;
                                case 20:
                                    if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.custom_type = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    break;
                            }
                        }
                        continue;
                }
            }
           // Converts the loaded string ids into the Guid fields; without this GUID and ParentGUID
           // would stay stale.
           instance.AfterDeserialize();
            return instance;
        }

        /// <summary>
        /// Same field handling as Deserialize(Stream, MarkerPreset), bounded by a length prefix.
        /// Uses stream.Position, so the stream must report its position.
        /// </summary>
        public static MarkerPreset DeserializeLengthDelimited(Stream stream, MarkerPreset instance) {
            instance.node_role = NodeRole.Unknown;
            instance.fields0 = SMarker.Field0.None;
            instance.status = SMarker.StatusEnum.Open;
            if(instance.watchers == null)
                instance.watchers = new List<string>();
            instance.visibility = SMarker.VisibilityEnum.All;
            if(instance.tags == null)
                instance.tags = new List<string>();
            instance.priority = SMarker.PriorityEnum.None;
            instance.fields1 = SMarker.Field1.None;

            // The end offset is the prefix value added to the position just after the prefix. For
            // example, a prefix of 40 read when Position becomes 5 gives limit 45.
            long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true) {
                // Stopping exactly at the limit ends the message; overshooting it means a field
                // ran past the declared length and is reported as an error.
                if(stream.Position >= limit) {
                    if(stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }
                // The stream ending before the limit is reached is an error here, unlike the
                // unbounded Deserialize, where end of stream is the normal stop.
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new EndOfStreamException();

                switch(keyByte) {
                    case 10:
                        instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.created = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 24:
                        instance.updated = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 34:
                        instance.parent_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 40:
                        instance.node_role = (NodeRole)((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 48:
                        instance.fields0 = (SMarker.Field0)((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 58:
                        instance.title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 64:
                        instance.status = (SMarker.StatusEnum)((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 74:
                        instance.assigned = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 82:
                        instance.watchers.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                        continue;
                    case 88:
                        instance.visibility = (SMarker.VisibilityEnum)((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 98:
                        instance.tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                        continue;
                    case 104:
                        instance.deadline = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 112:
                        instance.priority = (SMarker.PriorityEnum)((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 120:
                        instance.stamp_color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default: {
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch(key.Field) {
                                default:
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    break;
                                case 0:
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                case 16:
                                    if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.stamp_abbr = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    break;
                                case 17:
                                    if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32)
                                        break;
                                    instance.stamp_scale = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                                    break;
                                case 18:
                                    if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        break;
                                    instance.fields1 = (SMarker.Field1)((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                                    break;
                                case 19: {
                                        if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if(instance.deadline_offset == null)
                                            instance.deadline_offset = vim.SDateOffset.DeserializeLengthDelimited(stream);
                                        else
                                            vim.SDateOffset.DeserializeLengthDelimited(stream, instance.deadline_offset);
                                    }
                                    break;
                                case 20:
                                    if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.custom_type = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    break;
                            }
                        }
                        continue;
                }
            }
            instance.AfterDeserialize();

            return instance;
        }
        /// <summary>
        /// Same as DeserializeLengthDelimited except that the limit is the current position plus
        /// the given length, with no prefix read.
        /// </summary>
        public static MarkerPreset DeserializeLength(Stream stream, int length, MarkerPreset instance) {
            instance.node_role = NodeRole.Unknown;
            instance.fields0 = SMarker.Field0.None;
            instance.status = SMarker.StatusEnum.Open;
            if(instance.watchers == null)
                instance.watchers = new List<string>();
            instance.visibility = SMarker.VisibilityEnum.All;
            if(instance.tags == null)
                instance.tags = new List<string>();
            instance.priority = SMarker.PriorityEnum.None;
            instance.fields1 = SMarker.Field1.None;

            // With length 0 the loop stops at once, and only the defaults and AfterDeserialize are
            // applied.
            long limit = stream.Position + length;
            while(true) {
                if(stream.Position >= limit) {
                    if(stream.Position == limit)
                        break;
                    else
                        throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new EndOfStreamException();

                switch(keyByte) {
                    case 10:
                        instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 16:
                        instance.created = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 24:
                        instance.updated = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 34:
                        instance.parent_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 40:
                        instance.node_role = (NodeRole)((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 48:
                        instance.fields0 = (SMarker.Field0)((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 58:
                        instance.title = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 64:
                        instance.status = (SMarker.StatusEnum)((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 74:
                        instance.assigned = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 82:
                        instance.watchers.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                        continue;
                    case 88:
                        instance.visibility = (SMarker.VisibilityEnum)((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 98:
                        instance.tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                        continue;
                    case 104:
                        instance.deadline = new DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 112:
                        instance.priority = (SMarker.PriorityEnum)((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 120:
                        instance.stamp_color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    default: {
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch(key.Field) {
                                default:
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    break;
                                case 0:
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                case 16:
                                    if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.stamp_abbr = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    break;
                                case 17:
                                    if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32)
                                        break;
                                    instance.stamp_scale = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                                    break;
                                case 18:
                                    if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                        break;
                                    instance.fields1 = (SMarker.Field1)((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                                    break;
                                case 19: {
                                        if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                            break;
                                        if(instance.deadline_offset == null)
                                            instance.deadline_offset = vim.SDateOffset.DeserializeLengthDelimited(stream);
                                        else
                                            vim.SDateOffset.DeserializeLengthDelimited(stream, instance.deadline_offset);
                                    }
                                    break;
                                case 20:
                                    if(key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                        break;
                                    instance.custom_type = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                                    break;
                            }
                        }
                        continue;
                }
            }
            instance.AfterDeserialize();
            return instance;
        }

        /// <summary>
        /// Writes the preset as protobuf fields in ascending field order, without a length prefix;
        /// a reader that needs one must add it.
        /// </summary>
        public static void Serialize(Stream stream, MarkerPreset instance) {
            // Refreshes the string ids first so the written guid and parent_guid match the current
            // Guid values.
            instance.BeforeSerialize();

            // Null strings are left out entirely. On reading, an absent guid leaves the string
            // null and update_GUID then yields Guid.Empty.
            if(instance.guid != null) {
                stream.WriteByte(10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.guid);
            }

            // Timestamps, role, status, visibility, deadline, priority, stamp colour, stamp scale
            // and both mask halves are always written, even when their flag is clear; the mask
            // halves carry presence, so readers still know which values count.
            stream.WriteByte(16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.created.Ticks);

            stream.WriteByte(24);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.updated.Ticks);

            if(instance.parent_guid != null) {
                stream.WriteByte(34);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.parent_guid);
            }

            stream.WriteByte(40);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.node_role);

            stream.WriteByte(48);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.fields0);

            if(instance.title != null) {
                stream.WriteByte(58);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.title);
            }

            stream.WriteByte(64);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.status);

            if(instance.assigned != null) {
                stream.WriteByte(74);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.assigned);
            }
            // Each watcher is written as its own field-10 entry, and a null list writes nothing;
            // the reader appends these one by one.
            if(instance.watchers != null) {
                foreach(var w in instance.watchers) {
                    stream.WriteByte(82);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, w);
                }
            }

            stream.WriteByte(88);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.visibility);
            if(instance.tags != null) {
                foreach(var t in instance.tags) {
                    stream.WriteByte(98);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, t);
                }
            }

            // Ticks are cast to ulong and written as a varint; DateTime.MinValue has 0 ticks and
            // costs a single byte.
            stream.WriteByte(104);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.deadline.Ticks);

            stream.WriteByte(112);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.priority);

            stream.WriteByte(120);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.stamp_color);

            if(instance.stamp_abbr != null) {
                // From field 16 on, keys need two varint bytes. Here 130, 1 decodes to 2 + (1 <<
                // 7) = 130, which is field 16 with wire type 2 — the stamp_abbr case the readers
                // expect.
                stream.Write(new byte[] { 130, 1 }, 0, 2);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.stamp_abbr);
            }

            // 141, 1 decodes to 141, which is field 17 with wire type 5 (fixed 32-bit), matching
            // the float that ReadFloat reads back.
            stream.Write(new byte[] { 141, 1 }, 0, 2);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.stamp_scale);

            // 144, 1 is field 18 as a varint and carries the high half of the attribute mask.
            stream.Write(new byte[] { 144, 1 }, 0, 2);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.fields1);

            var deadline_offset = instance.deadline_offset;
            if(deadline_offset != null) {
                // 154, 1 is field 19, length-delimited. The nested offset is first serialized into
                // a pooled memory stream so its byte length can be written as the prefix before
                // the bytes themselves.
                stream.Write(new byte[] { 154, 1 }, 0, 2);
                using(var ms2 = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                    SDateOffset.Serialize(ms2, deadline_offset);
                    uint i = (uint)ms2.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, i);
                    ms2.WriteTo(stream);
                }
            }

            if(instance.custom_type != null) {
                // 162, 1 is field 20, length-delimited, holding the custom type string.
                stream.Write(new byte[] { 162, 1 }, 0, 2);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.custom_type);
            }
        }


        /// <summary>
        /// Serializes into a pooled memory stream and returns a copy of its bytes, with no length
        /// prefix; Deserialize(byte[]) reads this form back.
        /// </summary>
        public static byte[] SerializeToBytes(MarkerPreset instance) {
            using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        #endregion

    }
}
