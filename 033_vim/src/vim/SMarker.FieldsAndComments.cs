/*
 * Helpers for a marker record that keep each Guid in step with its string twin, merge one marker
 * into another field by field, move bulky selection and clash data into and out of storage
 * objects, keep the comment list ordered and deduplicated, and decide whether the current user may
 * see the marker. BeforeSerialize writes the Guid values into their strings, and AfterDeserialize
 * parses the strings back into Guids, so the string fields are what gets written and read. Most
 * data fields have a timestamp. A DateTime.MinValue timestamp means "not set", and both the t_*
 * getters and from() depend on that convention. toStorage and fromStorage are inverses: each packs
 * or unpacks the marker itself and the before/after markers of every Differences comment.
 */
using Microsoft.IO;
using Sentry;
using Sentry.Protocol;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using static vim.MarkerAPI;

namespace vim
{
    public partial class SMarker
    {
        /// <summary>
        /// Mirrors markups_comment_GUID into its string. An Empty Guid leaves the existing string
        /// as it is, so a string that was set earlier is never wiped from here.
        /// </summary>
        public void update_markup_guid()
        {
            if (markups_comment_GUID != System.Guid.Empty) markups_comment_guid = markups_comment_GUID.ToString();
        }

        /// <summary>
        /// Copies each Guid into its string field. For the marker and markup Guids an Empty Guid
        /// leaves the old string untouched; an Empty custom status or type Guid clears its string.
        /// </summary>
        public void update_guid()
        {
            // An Empty marker Guid keeps the previous string. This lets a marker whose GUID was
            // never parsed still keep its serialized identifier.
            if (GUID != System.Guid.Empty) guid = GUID.ToString();
            // Unlike the marker Guid, an Empty custom status becomes null, so clearing the Guid
            // also clears the serialized value.
            custom_status_guid = custom_status_GUID != System.Guid.Empty ? custom_status_GUID.ToString() : null;
            custom_type_guid = custom_type_GUID != System.Guid.Empty ? custom_type_GUID.ToString() : null;
            // Runs last so that one call refreshes every Guid-backed string before serialization.
            update_markup_guid();
        }
        /// <summary>
        /// Turns a string into a Guid and never throws. Null, empty and unparsable text all give
        /// Guid.Empty, so "abc" and "" both come back as Empty.
        /// </summary>
        public static System.Guid updateGUID(string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return System.Guid.Empty;
            }
            else
            {
                // The Guid(string) constructor throws FormatException on bad text. Catching every
                // exception folds that into the Empty result.
                try
                {
                    return new System.Guid(guid);
                }
                catch
                {
                    return System.Guid.Empty;
                }
            }
        }
        public void update_markup_GUID()
        {
            markups_comment_GUID = updateGUID(markups_comment_guid);
        }
        /// <summary>
        /// Reverse of update_guid: each string is parsed back into its Guid. A null or invalid
        /// string resets the Guid to Empty here, whereas update_guid never clears the marker or
        /// markup strings.
        /// </summary>
        public void update_GUID()
        {
            GUID = updateGUID(guid);
            custom_status_GUID = updateGUID(custom_status_guid);
            custom_type_GUID = updateGUID(custom_type_guid);
            update_markup_GUID();
        }
        /// <summary>
        /// Call this before writing the marker out, so that the string fields carry the current
        /// Guid values.
        /// </summary>
        public void BeforeSerialize()
        {
            update_guid();
        }
        /// <summary>
        /// Call this after reading a marker in. Until then the Guid fields hold whatever they had
        /// before, not the values from the serialized strings.
        /// </summary>
        public void AfterDeserialize()
        {
            update_GUID();
        }
        /// <summary>
        /// Replaces every links struct with a fresh default instance: the marker's own snapshot,
        /// each comment, and the snapshots of each comment's before and after markers. It returns
        /// the same instance so the call can be chained.
        /// </summary>
        public SMarker ClearLinks()
        {
            if (snapshot != null) snapshot.links = new SMarker.Snapshot.LinksStruct();

            if (comments != null)
            {
                foreach (var c in comments)
                {
                    c.links = new SMarker.Comment.LinksStruct();

                    // Both markers are checked for null at each level, because a Differences
                    // comment may carry only one side, or a side without a snapshot.
                    if (c.prev_marker != null && c.prev_marker.snapshot != null) c.prev_marker.snapshot.links = new SMarker.Snapshot.LinksStruct();
                    if (c.new_marker != null && c.new_marker.snapshot != null) c.new_marker.snapshot.links = new SMarker.Snapshot.LinksStruct();
                }
            }

            return this;
        }
        /// <summary>
        /// Removes every trace of the Procore link. The field and its timestamp are reset first.
        /// Then, on each Differences comment, the Procore bit is cleared and both side markers lose
        /// their procore value.
        /// </summary>
        public void ClearProcore()
        {
            procore = null;
            t_procore = DateTime.MinValue;
            if (comments != null)
            {
                List<SMarker.Comment> del_comments = null;
                foreach (var c in comments)
                {
                    if (c.type == SMarker.Comment.CommentType.Differences)
                    {
                        // Only comments whose difference mask includes Procore are touched. Other
                        // kinds of comment, and differences that never involved Procore, stay as
                        // they are.
                        if (0 != (c.differences & Marker.Field.Procore))
                        {
                            c.differences &= ~Marker.Field.Procore;

                            if (c.prev_marker != null)
                                c.prev_marker.procore = null;
                            if (c.new_marker != null)
                                c.new_marker.procore = null;

                            // A comment whose only difference was Procore has nothing left to
                            // show. For example, a mask of Procore|Title becomes Title and is
                            // kept, while a mask of just Procore becomes None and the comment is
                            // queued for removal.
                            if (c.differences == Marker.Field.None)
                            {
                                // The list is created only when needed, so the usual case with
                                // nothing to delete allocates nothing.
                                if (del_comments == null)
                                    del_comments = new List<Comment>();
                                del_comments.Add(c);
                            }
                        }
                    }
                }
                // Removal waits until the loop is done, because changing a List<T> during foreach
                // throws InvalidOperationException.
                if (del_comments != null)
                {
                    foreach (var c in del_comments) comments.Remove(c);
                }
            }
        }

        /// <summary>
        /// Sets an internal property and creates the container only when it is needed. A new
        /// container is kept only if set reports success. After a successful set on an existing
        /// container, an empty container is replaced by null, so a marker with no properties holds
        /// null rather than an empty object.
        /// </summary>
        public bool InternalPropertySet(string key, byte[] value)
        {
            if (internal_properties == null)
            {
                var ip = new InternalProperties();
                bool ret = ip.set(key, value);
                if (ret) internal_properties = ip;
                return ret;
            }
            else
            {
                bool ret = internal_properties.set(key, value);
                if (ret && internal_properties.isEmpty()) internal_properties = null;
                return ret;
            }
        }
        /// <summary>
        /// Same lazy create-and-collapse pattern as the byte[] overload, for string values.
        /// </summary>
        public bool InternalPropertySet(string key, string value)
        {
            if (internal_properties == null)
            {
                var ip = new InternalProperties();
                bool ret = ip.set(key, value);
                if (ret) internal_properties = ip;
                return ret;
            }
            else
            {
                bool ret = internal_properties.set(key, value);
                if (ret && internal_properties.isEmpty()) internal_properties = null;
                return ret;
            }
        }
        /// <summary>
        /// Same lazy create-and-collapse pattern as the byte[] overload, for Guid values.
        /// </summary>
        public bool InternalPropertySet(string key, System.Guid value)
        {
            if (internal_properties == null)
            {
                var ip = new InternalProperties();
                bool ret = ip.set(key, value);
                if (ret) internal_properties = ip;
                return ret;
            }
            else
            {
                bool ret = internal_properties.set(key, value);
                if (ret && internal_properties.isEmpty()) internal_properties = null;
                return ret;
            }
        }
        /// <summary>
        /// The out value is set to null first, so callers get a defined value even when no
        /// container exists and the result is false.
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
        /// With no container, this gives Guid.Empty and false without asking the store.
        /// </summary>
        public bool InternalPropertyTryGet(string key, out System.Guid value)
        {
            value = System.Guid.Empty;
            if (internal_properties == null) return false;
            return internal_properties.tryGet(key, out value);
        }
        /// <summary>
        /// True only when a Guid can be read under the "BcfGuid" key. The value itself is thrown
        /// away, so only the presence of a readable Guid counts.
        /// </summary>
        public bool IsBCF
        {
            get
            {
                System.Guid bsGUID;
                bool getBSGUID = InternalPropertyTryGet("BcfGuid", out bsGUID);
                return getBSGUID;
            }
        }

        /// <summary>
        /// Maps Guid.Empty to null rather than to 16 zero bytes, so "no Guid" is stored as missing.
        /// </summary>
        private static byte[] toBytes(System.Guid GUID)
        {
            if (GUID != System.Guid.Empty) return GUID.ToByteArray(); else return null;
        }
        /// <summary>
        /// Anything that is not exactly 16 bytes, including null, comes back as Guid.Empty. This
        /// matches the length that Guid.ToByteArray produces.
        /// </summary>
        private static System.Guid fromBytes(byte[] guid)
        {
            if (guid == null || guid.Length != 16)
            {
                return System.Guid.Empty;
            }
            else
            {
                return new System.Guid(guid);
            }
        }


        /// <summary>
        /// When no explicit timestamp was set but a camera exists, the creation time is reported.
        /// Data that came with the marker therefore counts as set at creation. The setter writes
        /// the raw field, so assigning MinValue while camera is non-null still reads back as
        /// created.
        /// </summary>
        public DateTime t_camera { get { return (_t_camera == DateTime.MinValue && camera != null) ? created : _t_camera; } set { _t_camera = value; } }
        public DateTime t_snapshot { get { return (_t_snapshot == DateTime.MinValue && snapshot != null) ? created : _t_snapshot; } set { _t_snapshot = value; } }

        /// <summary>
        /// For list-backed fields, the fallback to created applies only to a non-empty list. With
        /// three selections and _t_selections at MinValue the getter returns created; an empty list
        /// returns MinValue.
        /// </summary>
        public DateTime t_selections { get { return (_t_selections == DateTime.MinValue && selections != null && selections.Count > 0 ) ? created : _t_selections; } set { _t_selections = value; } }
        public DateTime t_selection_names { get { return (_t_selection_names == DateTime.MinValue && selection_names != null && selection_names.Count > 0 ) ? created : _t_selection_names; } set { _t_selection_names = value; } }
        public DateTime t_visual_operations { get { return (_t_visual_operations == DateTime.MinValue && visual_operations != null) ? created : _t_visual_operations; } set { _t_visual_operations = value; } }
        /// <summary>
        /// Same rule as selections: a null or empty sectioncuts list with no timestamp reads as
        /// MinValue, which from() treats as "not changed".
        /// </summary>
        public DateTime t_sectioncuts { get { return (_t_sectioncuts == DateTime.MinValue && sectioncuts != null && sectioncuts.Count > 0) ? created : _t_sectioncuts; } set { _t_sectioncuts = value; } }
        public DateTime t_sheet { get { return (_t_sheet == DateTime.MinValue && sheet != null) ? created : _t_sheet; } set { _t_sheet = value; } }
        public DateTime t_clash { get { return (_t_clash == DateTime.MinValue && clash != null) ? created : _t_clash; } set { _t_clash = value; } }
        public DateTime t_rclash { get { return (_t_rclash == DateTime.MinValue && rclash != null) ? created : _t_rclash; } set { _t_rclash = value; } }

        /// <summary>
        /// The three selection-state fields follow the plain null check, with no count test.
        /// </summary>
        public DateTime t_vis_select { get { return (_t_vis_select == DateTime.MinValue && vis_select != null) ? created : _t_vis_select; } set { _t_vis_select = value; } }
        public DateTime t_color_select { get { return (_t_color_select == DateTime.MinValue && color_select != null) ? created : _t_color_select; } set { _t_color_select = value; } }
        public DateTime t_phase_select { get { return (_t_phase_select == DateTime.MinValue && phase_select != null) ? created : _t_phase_select; } set { _t_phase_select = value; } }


        public DateTime t_prop { get { return (_t_prop == DateTime.MinValue && prop != null) ? created : _t_prop; } set { _t_prop = value; } }
        public DateTime t_default_sheet { get { return (_t_default_sheet == DateTime.MinValue && default_sheet != null) ? created : _t_default_sheet; } set { _t_default_sheet = value; } }
        /// <summary>
        /// Bit mask of fields that from() must copy even when their timestamp is MinValue. from()
        /// reads it on the source marker, not on the target.
        /// </summary>
        public Marker.Field fromJsonFields = Marker.Field.None;
        public SMarker() { }
        /// <summary>
        /// Takes the assignee from the other marker only when it differs, and brings its timestamp
        /// along. An equal assignee keeps the local timestamp.
        /// </summary>
        public void fromWebDefaults(SMarker s)
        {
            if (assigned != s.assigned)
            {
                assigned = s.assigned;
                t_assigned = s.t_assigned;
            }
        }
        /// <summary>
        /// Builds a new list by converting each stored selection into a Marker.Selection. It
        /// returns null, not an empty list, when there are no selections.
        /// </summary>
        public List<Marker.Selection> getSelections()
        {
            if (selections != null)
            {
                List<Marker.Selection> NewSelections = new List<Marker.Selection>(selections.Count);

                foreach (var s in selections)
                    NewSelections.Add(new Marker.Selection(s));

                return NewSelections;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Converts each stored plane through Marker.Plane, using the caller's bind transform and
        /// its validity flag. A null sectioncuts list gives null.
        /// </summary>
        public List<Marker.Plane> getSectioncuts(bool isValidBind, MarkerAPI.BindTransform bind)
        {
            if(sectioncuts != null)
            {
                List<Marker.Plane> NewPlanes = new List<Marker.Plane>(sectioncuts.Count);
                foreach(var p in sectioncuts) NewPlanes.Add(new Marker.Plane(isValidBind, bind, p));
                return NewPlanes;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// An Empty custom Guid counts as valid, meaning "no custom value". A non-empty one must
        /// exist in the matching Marker.api.Custom lookup, or the check fails.
        /// </summary>
        public bool IsValidCustomGuids()
        {
            if (custom_status_GUID != System.Guid.Empty && !Marker.api.Custom.StatusByGuid.ContainsKey(custom_status_GUID)) return false;
            if (custom_type_GUID != System.Guid.Empty && !Marker.api.Custom.TypeByGuid.ContainsKey(custom_type_GUID)) return false;
            
            return true;
        }



        /// <summary>
        /// Packs the before and after markers of each Differences comment in place. Other comment
        /// types are skipped.
        /// </summary>
        public static void toStorage(List<Comment> list)
        {
            if (list!=null)            
            {
                foreach(var c in list)
                {
                    if(c.type == Comment.CommentType.Differences)
                    {
                        if(c.prev_marker!=null)
                        {
                            // Selection lists move to storage only at 10 or more entries. Shorter
                            // lists stay as plain lists: 9 selections remain in selections, while
                            // 10 go into selections_storage and the list is set to null.
                            if(c.prev_marker.selections!=null && c.prev_marker.selections.Count >= 10)
                            {
                                c.prev_marker.selections_storage = new SelectionStorage(c.prev_marker.selections, true);
                                c.prev_marker.selections = null;
                            }
                            if(c.prev_marker.selection_names!=null && c.prev_marker.selection_names.Count >= 10)
                            {
                                c.prev_marker.selection_names_storage = new SelectionNameStorage(c.prev_marker.selection_names, true);
                                c.prev_marker.selection_names = null;
                            }
                            // Clash data moves to storage whenever it is present, with no size
                            // threshold.
                            if(c.prev_marker.clash!=null)
                            {
                                c.prev_marker.clash_storage = new ClashStorage(c.prev_marker.clash, true);
                                c.prev_marker.clash = null;
                            }
                            if(c.prev_marker.rclash!=null)
                            {
                                c.prev_marker.rclash_storage = new RClashStorage(c.prev_marker.rclash, true);
                                c.prev_marker.rclash = null;
                            }
                        }

                        if(c.new_marker!=null)
                        {
                            if(c.new_marker.selections!=null && c.new_marker.selections.Count >= 10)
                            {
                                c.new_marker.selections_storage = new SelectionStorage(c.new_marker.selections, true);
                                c.new_marker.selections = null;
                            }
                            if(c.new_marker.selection_names!=null && c.new_marker.selection_names.Count >= 10)
                            {
                                c.new_marker.selection_names_storage = new SelectionNameStorage(c.new_marker.selection_names, true);
                                c.new_marker.selection_names = null;
                            }
                            if(c.new_marker.clash!=null)
                            {
                                c.new_marker.clash_storage = new ClashStorage(c.new_marker.clash, true);
                                c.new_marker.clash = null;
                            }
                            if(c.new_marker.rclash!=null)
                            {
                                c.new_marker.rclash_storage = new RClashStorage(c.new_marker.rclash, true);
                                c.new_marker.rclash = null;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Packs this marker with the same thresholds as the static overload (10 or more selections
        /// or names, any clash or rclash), then packs its comments. Each packed field is set to
        /// null, so the data lives in exactly one place until fromStorage runs.
        /// </summary>
        public void toStorage()
        {
            if(selections != null && selections.Count >= 10) { selection_storage = new SelectionStorage(selections,true); selections=null;}
            if(selection_names != null && selection_names.Count >= 10) { selection_name_storage = new SelectionNameStorage(selection_names,true); selection_names=null;}
            if(clash != null) { clash_storage = new ClashStorage(clash,true); clash=null;}
            if(rclash != null) { rclash_storage = new RClashStorage(rclash,true); rclash=null;}
            toStorage(comments);
        }
        /// <summary>
        /// Unpacks the before and after markers of Differences comments. Any storage object that is
        /// present is restored and then set to null, whatever its size.
        /// </summary>
        public static void fromStorage(List<Comment> list)
        {
            if (list != null)
            {
                foreach (var c in list)
                {
                    if (c.type == Comment.CommentType.Differences)
                    {
                        if (c.prev_marker != null)
                        {
                            if (c.prev_marker.selections_storage != null) { c.prev_marker.selections = c.prev_marker.selections_storage.GetSelection(); c.prev_marker.selections_storage = null; }
                            if (c.prev_marker.selection_names_storage != null) { c.prev_marker.selection_names = c.prev_marker.selection_names_storage.GetSelection(); c.prev_marker.selection_names_storage = null; }
                            if (c.prev_marker.clash_storage != null) { c.prev_marker.clash = c.prev_marker.clash_storage.GetClash(); c.prev_marker.clash_storage = null; }
                            if (c.prev_marker.rclash_storage != null) { c.prev_marker.rclash = c.prev_marker.rclash_storage.GetClash(); c.prev_marker.rclash_storage = null; }
                        }

                        if (c.new_marker != null)
                        {

                            if (c.new_marker.selections_storage != null) { c.new_marker.selections = c.new_marker.selections_storage.GetSelection(); c.new_marker.selections_storage = null; }
                            if (c.new_marker.selection_names_storage != null) { c.new_marker.selection_names = c.new_marker.selection_names_storage.GetSelection(); c.new_marker.selection_names_storage = null; }
                            if (c.new_marker.clash_storage != null) { c.new_marker.clash = c.new_marker.clash_storage.GetClash(); c.new_marker.clash_storage = null; }
                            if (c.new_marker.rclash_storage != null) { c.new_marker.rclash = c.new_marker.rclash_storage.GetClash(); c.new_marker.rclash_storage = null; }

                        }
                    }
                }
            }
        }        
        /// <summary>
        /// Restores this marker's lists and clashes from storage, calls ToIntern on prop when there
        /// is one, and then unpacks the comments. Calling it twice is harmless, because storage is
        /// null after the first call.
        /// </summary>
        public void fromStorage()
        {
            if (selection_storage != null) { selections = selection_storage.GetSelection(); selection_storage = null; }
            if (selection_name_storage != null) { selection_names = selection_name_storage.GetSelection(); selection_name_storage = null; }
            if (clash_storage != null) { clash = clash_storage.GetClash(); clash_storage = null; }
            if (rclash_storage != null) { rclash = rclash_storage.GetClash(); rclash_storage = null; }
            if (prop!=null) prop.ToIntern();
            fromStorage(comments);
        }
        /// <summary>
        /// Merges marker s into this one. With onlyChanges false every field is copied. With
        /// onlyChanges true a field is copied only when s has a non-default value or timestamp, or
        /// when its bit is set in s.fromJsonFields, which forces a copy even when the value is
        /// null.
        /// </summary>
        public void from(SMarker s, bool onlyChanges, bool includeUndears)
        {
            // Checks whether the source flagged the field as present. For example, with Title in
            // s.fromJsonFields and s.t_title at MinValue, the title is still copied, so an
            // explicit null clears it.
            Func<Marker.Field, bool> useField = (Marker.Field fieldBit) => ((s.fromJsonFields & fieldBit) != 0 ? true : false);
            if (s.id != 0 || !onlyChanges)
            {
                id = s.id;
            }
            if (!String.IsNullOrEmpty(s.author) || !onlyChanges)
            {
                author = s.author;
            }
            // db_id is copied only when the source has one, even in full-copy mode, so a zero from
            // the source never erases a known database id.
            if (s.db_id != 0L)
                db_id = s.db_id;
            // The string and the Guid are copied together so the pair stays consistent without
            // another update_GUID call.
            if (!String.IsNullOrEmpty(s.guid) || !onlyChanges)
            {
                guid = s.guid;
                GUID = s.GUID;
            }
            if (s.version != 0 || !onlyChanges)
            {
                version = s.version;
            }
            if (s.created != DateTime.MinValue || !onlyChanges)
            {
                created = s.created;
            }
            // This goes through the t_camera property, so a source that has a camera but no camera
            // timestamp counts as changed whenever its created time is set.
            if ((s.t_camera != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Camera))
            {
                camera = s.camera;
                t_camera = s.t_camera;
            }
            // bind3d uses the raw backing field, so there is no fallback to created here.
            if ((s._t_bind3d != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Bind3d))
            {
                bind3d = s.bind3d;
                _t_bind3d = s._t_bind3d;
            }

            if ((s.t_snapshot != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Snapshot))
            {
                snapshot = s.snapshot;
                t_snapshot = s.t_snapshot;
            }
            if ((s.t_selections != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Selections))
            {
                // Selections are copied into new Selection objects that carry only
                // authoring_tool_id and unique_evvirel_id. Changes made later to the source list
                // or its items do not reach this marker.
                if (s.selections != null)
                {
                    selections = new List<Selection>(s.selections.Count);
                    foreach (var sel in s.selections)
                        selections.Add(new Selection { authoring_tool_id = sel.authoring_tool_id, unique_evvirel_id = sel.unique_evvirel_id });
                }
                else
                    selections = null;

                t_selections = s.t_selections;
            }
            // Selection names share the Selections bit in fromJsonFields with the selections
            // block.
            if ((s.t_selection_names != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Selections))
            {
                if (s.selection_names != null)
                {
                    selection_names = new List<SelectionName>(s.selection_names.Count);
                    foreach (var sel in s.selection_names)
                        selection_names.Add(new SelectionName
                        {
                            name=sel.name,
                            ATID = sel.ATID,
                            cad_id = sel.cad_id,
                            instance_cad_part_id = sel.instance_cad_part_id,
                            entity_id = sel.entity_id,
                            sceneBindUniqueId = sel.sceneBindUniqueId
                        });
                }
                else
                    selection_names = null;

                t_selection_names = s.t_selection_names;
            }
            if ((s.t_visual_operations != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.VisualOperations))
            {
                if (s.visual_operations != null)
                {
                    visual_operations = new VisualOperations(s.visual_operations);
                }
                else
                    visual_operations = null;

                t_visual_operations = s.t_visual_operations;
            }
            if ((s.t_sectioncuts != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Sectioncuts))
            {
                if (s.sectioncuts != null)
                {
                    // A new list is built, but the plane elements are added as they are, not
                    // copied.
                    sectioncuts = new List<Plane>(s.sectioncuts.Count);
                    foreach (var plane in s.sectioncuts)
                        sectioncuts.Add(plane);
                }
                else
                    sectioncuts = null;

                t_sectioncuts = s.t_sectioncuts;
            }
            if ((s.t_sheet != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Sheet))
            {
                sheet = s.sheet;
                t_sheet = s.t_sheet;
            }
            if ((s.t_compare_sheet != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.CompareSheet))
            {
                compare_sheet = s.compare_sheet;
                t_compare_sheet = s.t_compare_sheet;
            }
            
            if ((s.t_clash != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Clash))
            {
                clash = s.clash;
                t_clash = s.t_clash;
            }
            if ((s.t_rclash != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.RClash))
            {
                rclash = s.rclash;
                t_rclash = s.t_rclash;
            }

            // The three selection-state objects are cloned, so the two markers do not share them.
            if ((s.t_vis_select != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.VisSelect))
            {
                vis_select = s.vis_select != null ? s.vis_select.clone() : null;
                t_vis_select = s.t_vis_select;
            }
            if ((s.t_color_select != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.ColorSelect))
            {
                color_select = s.color_select != null ? s.color_select.clone() : null;
                t_color_select = s.t_color_select;
            }
            if ((s.t_phase_select != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.PhaseSelect))
            {
                phase_select = s.phase_select != null ? s.phase_select.clone() : null;
                t_phase_select = s.t_phase_select;
            }

            // The markups list is rebuilt with the same elements, and the markups comment Guid and
            // string travel with it.
            if ((s.t_markups != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Markups))
            {
                if (s.markups != null)
                {
                    markups = new List<Markup>(s.markups.Count);
                    foreach (var m in s.markups)
                        markups.Add(m);
                }
                else
                    markups = null;
                    
                t_markups = s.t_markups;
                markups_comment_GUID = s.markups_comment_GUID;
                markups_comment_guid = s.markups_comment_guid;
            }
            // Unread flags are not tied to a timestamp. They are copied only when the caller asks
            // for them.
            if (includeUndears)
            {
                unread = s.unread;
                unread_comments = s.unread_comments;
            }
            if ((s.t_reporter != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Reporter))
            {
                reporter = s.reporter;
                t_reporter = s.t_reporter;
            }

            if ((s.t_title != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Title))
            {
                title = s.title;
                t_title = s.t_title;
            }
            // Status and custom status both depend on t_status. Either one, when selected, also
            // copies status_auto and t_status.
            if ((s.t_status != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Status))
            {
                status = s.status;
                status_auto = s.status_auto;
                t_status = s.t_status;
            }
            if ((s.t_status != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.CustomStatus))
            {
                custom_status_GUID = s.custom_status_GUID;
                status_auto = s.status_auto;
                t_status = s.t_status;
            }
            if ((s.t_custom_type != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.CustomType))
            {
                custom_type_GUID = s.custom_type_GUID;
                t_custom_type = s.t_custom_type;
            }
            if ((s.t_priority != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Priority))
            {
                priority = s.priority;
                t_priority = s.t_priority;
            }

            if ((s.t_assigned != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Assigned))
            {
                assigned = s.assigned;
                t_assigned = s.t_assigned;
            }
            if ((s.t_watchers != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Watchers))
            {
                watchers = s.watchers;
                t_watchers = s.t_watchers;
            }
            if ((s.t_visibility != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Visibility))
            {
                visibility = s.visibility;
                t_visibility = s.t_visibility;
            }
            if ((s.t_tags != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Tags))
            {
                tags = s.tags;
                t_tags = s.t_tags;
            }
            if ((s.t_deadline != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Deadline))
            {
                deadline = s.deadline;
                t_deadline = s.t_deadline;
            }
            // Internal properties go through the copy constructor, so later changes on either
            // marker are not seen by the other.
            if ((s.t_internal_properties != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.InternalProperties))
            {
                if (s.internal_properties != null) internal_properties = new InternalProperties(s.internal_properties);
                else internal_properties = null;
                t_internal_properties = s.t_internal_properties;
            }
            if ((s.t_stamp_color != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.StampColor))
            {
                stamp_color = s.stamp_color;
                t_stamp_color = s.t_stamp_color;
            }
            if ((s.t_stamp_abbr != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.StampAbbr))
            {
                stamp_abbr = s.stamp_abbr;
                t_stamp_abbr = s.t_stamp_abbr;
            }
            if ((s.t_stamp_scale != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.StampScale))
            {
                stamp_scale = s.stamp_scale;
                t_stamp_scale = s.t_stamp_scale;
            }
            // The pin is cloned, like the selection states. Most other fields in this method are
            // assigned directly.
            if ((s.t_pin != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Pin))
            {
                pin = s.pin != null ? s.pin.clone() : null;
                t_pin = s.t_pin;
            }
            if ((s.t_procore != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Procore))
            {
                procore = s.procore;
                t_procore = s.t_procore;
            }
            if ((s.t_cde_links != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.CDELinks))
            {
                cde_links = s.cde_links;
                t_cde_links = s.t_cde_links;
            }
            if ((s.t_prop != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.Prop))
            {
                prop = s.prop;
                t_prop = s.t_prop;
            }
            if ((s.t_default_sheet != DateTime.MinValue || onlyChanges == false) || useField(Marker.Field.DefaultSheet))
            {
                default_sheet = s.default_sheet;
                t_default_sheet = s.t_default_sheet;
            }
            if (s.last_order_comments != 0 || !onlyChanges)
            {
                last_order_comments = s.last_order_comments;
            }
        }
        /// <summary>
        /// Takes the comment out and puts it back before the first comment that has a larger id or
        /// an id of 0, or at the end. This keeps ids ascending with id-0 comments after them. For
        /// example, id 3 moved within [1,5,0] gives [1,3,5,0].
        /// </summary>
        private void reorderComment(int indx)
        {
            SMarker.Comment comment = comments[indx];
            comments.RemoveAt(indx);

            for (int i = 0; i < comments.Count; ++i)
            {
                SMarker.Comment c = comments[i];
                // An id of 0 counts as larger than any real id, so numbered comments always land
                // before unnumbered ones.
                if (comment.id < c.id || c.id == 0)
                {
                    comments.Insert(i, comment);
                    return;
                }
            }
            comments.Add(comment);
        }
        /// <summary>
        /// Moves a comment only when a neighbour shows it is out of place. Comments with an id of 0
        /// or less are never moved. For any index above zero only the previous comment is checked;
        /// the next comment is checked only for the first item.
        /// </summary>
        private void checkOrderComment(int indx)
        {
            SMarker.Comment comment = comments[indx];
            if (comment.id <= 0) return;

            if (indx > 0)
            {
                SMarker.Comment prev = comments[indx - 1];
                if (prev.id == 0 || prev.id > comment.id)
                {
                    reorderComment(indx);
                }
            }
            else if (indx < comments.Count - 1)
            {
                SMarker.Comment next = comments[indx + 1];
                if (next.id != 0 && next.id < comment.id)
                {
                    reorderComment(indx);
                }
            }
        }
        /// <summary>
        /// Adds or updates comments by GUID and returns how many were new. Null entries are
        /// skipped. A known GUID is merged into the existing comment through its from method, and
        /// each touched comment is then put back in order.
        /// </summary>
        public int insertComments(List<SMarker.Comment> scomments)
        {
            int count_add = 0;
            if (comments == null)
                comments = new List<SMarker.Comment>();
            foreach (var sc in scomments)
            {
                if (sc == null)
                    continue;
                SMarker.Comment finded = null;
                // When no match is found, the loop leaves this at comments.Count. That is the
                // index the comment gets from the Add below, so checkOrderComment sees the right
                // entry in both cases.
                int finded_indx = 0;
                for (; finded_indx < comments.Count; ++finded_indx)
                {
                    SMarker.Comment c = comments[finded_indx];
                    if (c.GUID == sc.GUID)
                    {
                        finded = c;
                        break;
                    }
                }
                // Duplicate GUIDs inside scomments are not added twice: the second one is merged
                // into the comment appended for the first.
                if (finded == null)
                {
                    comments.Add(sc);
                    count_add++;
                }
                else
                {
                    finded.from(sc);
                }
                checkOrderComment(finded_indx);
            }
            return count_add;
        }

        /// <summary>
        /// Linear search that returns the first comment with that GUID, or null when there is none
        /// or when the list is null.
        /// </summary>
        public SMarker.Comment getComment(System.Guid GUID)
        {
            if (comments != null)
            {
                foreach (var c in comments)
                {
                    if (c.GUID == GUID)
                    {
                        return c;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Matches by GUID rather than by reference, so a separately deserialized copy of a comment
        /// still removes the stored one. Only the first match for each GUID is removed.
        /// </summary>
        protected internal void removeComments(List<Comment> _comments)
        {
            foreach (var cs in _comments)
            {
                Comment del_c = null;
                foreach (var c in comments)
                {
                    if (c.GUID == cs.GUID)
                    {
                        del_c = c;
                        break;
                    }
                }
                if (del_c != null)
                {
                    comments.Remove(del_c);
                }
            }
        }
        /// <summary>
        /// A null argument does nothing. Otherwise, the first comment with the same GUID is
        /// removed.
        /// </summary>
        protected internal void removeComment(Comment cs)
        {
            if (cs == null)
                return;
            Comment del_c = null;
            foreach (var c in comments)
            {
                if (c.GUID == cs.GUID)
                {
                    del_c = c;
                    break;
                }
            }
            if (del_c != null)
            {
                comments.Remove(del_c);
            }
        }
        /// <summary>
        /// Decides whether the current user may see the marker. It is visible if it is public and
        /// public viewing is enabled, if it has no author, or if the current user is the author,
        /// the assignee or one of the watchers.
        /// </summary>
        public bool isAvailable(bool IsEnableViewPublic)
        {
            // The non-short-circuit & on two bools gives the same result as &&. Both conditions
            // must hold.
            if (visibility == SMarker.VisibilityEnum.All & IsEnableViewPublic) return true;
            if (String.IsNullOrEmpty(author)) return true;
            if (UserInfo.IsUserEmailSameAsCurrent(author)) return true;
            if (UserInfo.IsUserEmailSameAsCurrent(assigned)) return true;
            if (watchers != null)
            {
                foreach (var w in watchers)
                    if (UserInfo.IsUserEmailSameAsCurrent(w)) return true;
            }
            return false;
        }
    }
}
