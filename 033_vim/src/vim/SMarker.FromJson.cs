/*
 * Turns one LitJson record into an SMarker, and an array of records into a list, using `FromJson`
 * as the single per-record parser. Most keys hold an object with a "value" and a timestamp. For
 * each key present, the parser stores the value, passes the object to `timestampFromJson` for the
 * matching `t_` field, and ORs a `Marker.Field` bit into `fromJsonFields`, so later code can tell
 * which fields the record carried. Complex values are either turned back into JSON text with
 * `JsonMapper.ToJson` and mapped by `JsonMapperTry`, or decoded from base64 and handed to a type's
 * `Deserialize`. Most complex fields sit in their own try/catch, so one bad field is logged and
 * skipped while the rest still load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization.Json;
using LitJson;

using System.Text;
using amazon.lib;

namespace vim
{
	public partial class SMarker
	{
        /// <summary>
        /// Starts from a fresh SMarker, so every key the record lacks keeps its constructor
        /// default. The order of the blocks matters in a few places: "snapshot" must run before
        /// "backgroundType" and "preview", and "status" runs after "customStatus" so its timestamp
        /// wins.
        /// </summary>
        public static SMarker FromJson(JsonData json)
        {
            SMarker smarker = new SMarker();
            JsonData jvalue;
            JsonData jdata;
            string sval;

            //Parse
            if(json.TryGetValue("uuid", out sval)) {
                // Only the string form is taken; a uuid of another JSON type leaves guid at its
                // default.
                smarker.guid = sval;
            }
            // Runs whether or not a uuid was found, so it sees whatever guid the constructor left
            // when the key is absent.
            smarker.update_GUID();
            int ival;
            if(json.TryGetValue("id", out ival)) {
                smarker.id = ival;
            }
            if(json.TryGetValue("version", out ival)) {
                smarker.version = ival;
            }
            // The author is a nested object, and only its email string is kept.
            if(json.TryGetValue("author", out jdata)) {
                if(jdata.TryGetValue("email", out sval)) {
                    smarker.author = sval;
                }
            }
            // The top-level integer "comments" goes into last_order_comments and gets neither a
            // timestamp nor a field bit.
            if(json.TryGetValue("comments", out ival)) {
                smarker.last_order_comments = ival;
            }
            // A date equal to dateZero is stored as DateTime.MinValue. An unparsable string leaves
            // created at its default without any log. No timestamp or field bit is recorded for
            // this key.
            if(json.TryGetValue("created", out jdata)) {
                if(jdata.TryGetValue("value", out sval)) {
                    try {
                        smarker.created = DateTime.Parse(sval, DateTimeFormatInfo.InvariantInfo);
                        if(smarker.created == dateZero) {
                            smarker.created = DateTime.MinValue;
                        }
                    }
                    catch {

                    }
                }
            }

            // Throughout this method, the timestamp and field bit are set whenever the key exists,
            // even when "value" is missing, null or an array. Such a record still marks the field
            // as carried, with the value left at its default.
            try {
                if(json.TryGetValue("bind3d", out jdata)) {
                    if(jdata.TryGetValue("value", out jvalue)) {
                        // An array value is skipped, so only an object reaches `Bind3dFromJson`.
                        if(jvalue != null && !jvalue.IsArray) {
                            smarker.bind3d = Bind3dFromJson(jvalue);
                        }
                    }
                    // If this throws after bind3d was assigned, the value stays set but the field
                    // bit is not added.
                    smarker._t_bind3d = timestampFromJson(jdata);
                    smarker.fromJsonFields |= Marker.Field.Bind3d;
                }
            }
            catch(Exception e) {
                Log.Write("Error parsing Bind3d : " + e.Message);
            }

            try {
                if(json.TryGetValue("camera", out jdata)) {
                    if(jdata.TryGetValue("value", out jvalue))
                        if(jvalue != null && !jvalue.IsArray)
                            smarker.camera = JsonMapperTry.TryToObject<SMarker.CameraTransform>(JsonMapper.ToJson(jvalue));
                    smarker.t_camera = timestampFromJson(jdata);
                    smarker.fromJsonFields |= Marker.Field.Camera;
                }
            }
            catch(Exception e) {
                Log.Write("Error parsing CameraTransform : " + e.Message);
            }
            try {
                // Selections come in two encodings. A JSON array maps directly to a list of
                // Selection. An object is a `Base64Wrap` whose protoBase64 string is decoded
                // through `SelectionStorage`.
                if(json.TryGetValue("selections", out jdata)) {
                    if(jdata.TryGetValue("value", out jvalue))
                        if(jvalue != null) {
                            if(jvalue.IsArray) {
                                smarker.selections = JsonMapperTry.TryToObject<List<SMarker.Selection>>(JsonMapper.ToJson(jvalue));
                            }
                            else {
                                SMarker.Base64Wrap json_wrap = JsonMapperTry.TryToObject<SMarker.Base64Wrap>(JsonMapper.ToJson(jvalue));
                                // An empty or missing protoBase64 leaves selections untouched, yet
                                // the field is still timestamped and flagged below.
                                if(!string.IsNullOrEmpty(json_wrap.protoBase64))
                                    smarker.selections = SMarker.SelectionStorage.Deserialize(Convert.FromBase64String(json_wrap.protoBase64)).GetSelection();
                            }
                        }
                    smarker.t_selections = timestampFromJson(jdata);
                    smarker.fromJsonFields |= Marker.Field.Selections;
                }
            }
            catch(Exception e) {
                Log.Write("Error parsing selections : " + e.Message);
            }
            try {
                if(json.TryGetValue("selectionNames", out jdata)) {
                    if(jdata.TryGetValue("value", out jvalue))
                        if(jvalue != null) {
                            if(jvalue.IsArray) {
                                // Same two-encoding scheme as selections, decoded through
                                // `SelectionNameStorage` when the value is an object.
                                smarker.selection_names = JsonMapperTry.TryToObject<List<SMarker.SelectionName>>(JsonMapper.ToJson(jvalue));
                            }
                            else {
                                SMarker.Base64Wrap json_wrap = JsonMapperTry.TryToObject<SMarker.Base64Wrap>(JsonMapper.ToJson(jvalue));
                                if(!string.IsNullOrEmpty(json_wrap.protoBase64))
                                    smarker.selection_names = SMarker.SelectionNameStorage.Deserialize(Convert.FromBase64String(json_wrap.protoBase64)).GetSelection();
                            }
                        }
                    smarker.t_selection_names = timestampFromJson(jdata);
                    smarker.fromJsonFields |= Marker.Field.SelectionNames;
                }
            }
            catch(Exception e) {
                Log.Write("Error parsing selectionNames : " + e.Message);
            }
            try {
                if(json.TryGetValue("visualOperations", out jdata)) {
                    // Here the value itself is the base64 string, not a wrapper object, so it is
                    // read with `GetString`.
                    if(jdata.TryGetValue("value", out jvalue))
                        if(jvalue != null)
                            if(!jvalue.IsArray)
                                smarker.visual_operations = SMarker.VisualOperations.Deserialize(Convert.FromBase64String(jvalue.GetString()));
                    smarker.t_visual_operations = timestampFromJson(jdata);
                    smarker.fromJsonFields |= Marker.Field.VisualOperations;
                }
            }
            catch(Exception e) {
                Log.Write("Error parsing VisualOperations : " + e.Message);
            }
            try {
                // There is no IsArray guard here, because the value is expected to be a JSON array
                // of Plane.
                if(json.TryGetValue("sectioncuts", out jdata)) {
                    if(jdata.TryGetValue("value", out jvalue))
                        if(jvalue != null)
                            smarker.sectioncuts = JsonMapperTry.TryToObject<List<Plane>>(JsonMapper.ToJson(jvalue));
                    smarker.t_sectioncuts = timestampFromJson(jdata);
                    smarker.fromJsonFields |= Marker.Field.Sectioncuts;
                }
            }
            catch(Exception e) {
                Log.Write("Error parsing sectioncuts : " + e.Message);
            }
            try {
                if(json.TryGetValue("sheet", out jdata)) {
                    if(jdata.TryGetValue("value", out jvalue))
                        if(jvalue != null && !jvalue.IsArray)
                            smarker.sheet = JsonMapperTry.TryToObject<SMarker.Sheet>(JsonMapper.ToJson(jvalue));
                    smarker.t_sheet = timestampFromJson(jdata);
                    smarker.fromJsonFields |= Marker.Field.Sheet;
                }
            }
            catch(Exception e) {
                Log.Write("Error parsing Sheet : " + e.Message);
            }
            try {
                if(json.TryGetValue("compareSheet", out jdata)) {
                    if(jdata.TryGetValue("value", out jvalue))
                        if(jvalue != null && !jvalue.IsArray)
                            smarker.compare_sheet = JsonMapperTry.TryToObject<SMarker.CompareSheet>(JsonMapper.ToJson(jvalue));
                    smarker.t_compare_sheet = timestampFromJson(jdata);
                    smarker.fromJsonFields |= Marker.Field.CompareSheet;
                }
            }
            catch(Exception e) {
                Log.Write("Error parsing CompareSheet : " + e.Message);
            }
            try {
                if(json.TryGetValue("clashes", out jdata)) {
                    if(jdata.TryGetValue("value", out jvalue))
                        if(jvalue != null && !jvalue.IsArray) {
                            // A "protoBase64" key inside the value selects the base64 decoding
                            // path. Without it, the value is mapped as plain Clash JSON.
                            if(jvalue.TryGetValue("protoBase64", out string clashstring))
                                smarker.clash = SMarker.ClashStorage.Deserialize(Convert.FromBase64String(clashstring)).GetClash();
                            else
                                smarker.clash = (SMarker.Clash)JsonMapperTry.TryToObject<SMarker.Clash>(JsonMapper.ToJson(jvalue));
                        }
                    smarker.t_clash = timestampFromJson(jdata);
                    smarker.fromJsonFields |= Marker.Field.Clash;
                }
            }
            catch(Exception e) {
                Log.Write("Error parsing Clashes : " + e.Message);
            }
            try {
                if(json.TryGetValue("rClashes", out jdata)) {
                    if(jdata.TryGetValue("value", out jvalue))
                        if(jvalue != null && !jvalue.IsArray) {
                            // Same choice as for clashes, using `RClashStorage` and RClash.
                            if(jvalue.TryGetValue("protoBase64", out string clashstring))
                                smarker.rclash = SMarker.RClashStorage.Deserialize(Convert.FromBase64String(clashstring)).GetClash();
                            else
                                smarker.rclash = (SMarker.RClash)JsonMapperTry.TryToObject<SMarker.RClash>(JsonMapper.ToJson(jvalue));
                        }
                    smarker.t_rclash = timestampFromJson(jdata);
                    smarker.fromJsonFields |= Marker.Field.RClash;
                }
            }
            catch(Exception e) {
                // Unlike the other handlers, this one logs the whole exception, stack trace
                // included, rather than only its message.
                Log.Write($"Error parsing RClashes : {e}");
            }
            // The plain string fields from here on sit outside any try/catch.
            if(json.TryGetValue("reporter", out jdata)) {
                if(jdata.TryGetValue("value", out sval))
                    smarker.reporter = sval;
                smarker.t_reporter = timestampFromJson(jdata);
                smarker.fromJsonFields |= Marker.Field.Reporter;
            }
            if(json.TryGetValue("title", out jdata)) {
                if(jdata.TryGetValue("value", out sval))
                    smarker.title = sval;
                smarker.t_title = timestampFromJson(jdata);
                smarker.fromJsonFields |= Marker.Field.Title;
            }
			// Both customStatus and status write t_status and read statusAuto. When a record
			// carries both, the later status block overwrites the timestamp taken here.
			if(json.TryGetValue("customStatus", out jdata))
			{
				if(jdata.TryGetValue("value", out sval))
				{
					// A null (cleared) or malformed value gives Guid.Empty, so one bad customStatus
					// or customType does not fail the whole record, nor ListFromJson with it.
					smarker.custom_status_GUID = updateGUID(sval);
				}
				smarker.t_status = timestampFromJson(jdata);
				smarker.fromJsonFields |= Marker.Field.CustomStatus;

				if(json.TryGetValue("statusAuto", out jdata))
				{
					if(jdata.TryGetValue("value", out ival))
					{
						// Any nonzero integer counts as true: 1 gives true, 0 gives false.
						smarker.status_auto = ival != 0;
					}
				}
			}
			// Parsed after customStatus, so its timestamp is the one that remains in t_status.
			if(json.TryGetValue("status", out jdata)) {
				if(jdata.TryGetValue("value", out sval))
				{
					smarker.status = toStatusEnum(sval);
				}
				smarker.t_status = timestampFromJson(jdata);
				smarker.fromJsonFields |= Marker.Field.Status;

				if(json.TryGetValue("statusAuto", out jdata))
				{
					if(jdata.TryGetValue("value", out ival))
					{
						smarker.status_auto = ival != 0;
					}
				}
			}
			if(json.TryGetValue("customType", out jdata))
			{
				if(jdata.TryGetValue("value", out sval))
				{
					// Same string-to-GUID handling as customStatus, stored separately with its own
					// timestamp.
					smarker.custom_type_GUID = updateGUID(sval);
				}
				smarker.t_custom_type = timestampFromJson(jdata);
				smarker.fromJsonFields |= Marker.Field.CustomType;
			}
			if (json.TryGetValue("deletedAt", out jdata)) {
                // A null value, for a deletion that was cleared, skips parsing. The field is still
                // timestamped and flagged, with deleted_at left at its default.
                if(jdata.TryGetValue("value", out sval) && sval !=  null) {
                    try {
                        smarker.deleted_at = DateTime.Parse(sval, DateTimeFormatInfo.InvariantInfo);
                        if(smarker.deleted_at == dateZero) {
                            smarker.deleted_at = DateTime.MinValue;
                        }
                    }
                    catch {

                    }
                }
                smarker.t_deleted_at = timestampFromJson(jdata);
                smarker.fromJsonFields |= Marker.Field.DeletedAt;
            }
            if(json.TryGetValue("priority", out jdata)) {
                if(jdata.TryGetValue("value", out sval))
                {
                    smarker.priority = toPriorityEnum(sval);
                }
                smarker.t_priority = timestampFromJson(jdata);
                smarker.fromJsonFields |= Marker.Field.Priority;
            }
            if (json.TryGetValue("assignee", out jdata)) {
                if(jdata.TryGetValue("value", out sval))
                    smarker.assigned = sval;
                smarker.t_assigned = timestampFromJson(jdata);
                smarker.fromJsonFields |= Marker.Field.Assigned;
            }
            if (json.TryGetValue("watchers", out jdata)) {
                if(jdata.TryGetValue("value", out jvalue))
                    if(jvalue != null)
                        smarker.watchers = JsonMapperTry.TryToObject<List<String>>(JsonMapper.ToJson(jvalue));
                smarker.t_watchers = timestampFromJson(jdata);
                smarker.fromJsonFields |= Marker.Field.Watchers;
            }
            if (json.TryGetValue("visibility", out jdata)) {
                // Any integer other than 0 maps to All: 0 gives Watchers, while 1 or 2 give All.
                if(jdata.TryGetValue("value", out ival)) {
                    if(ival == 0)
                        smarker.visibility = vim.SMarker.VisibilityEnum.Watchers;
                    else
                        smarker.visibility = vim.SMarker.VisibilityEnum.All;
                }
                smarker.t_visibility = timestampFromJson(jdata);
                smarker.fromJsonFields |= Marker.Field.Visibility;
            }
            if (json.TryGetValue("tags", out jdata)) {
                // In a record, tags sit under the usual "value" wrapper. `TagsFromJson` below
                // reads a bare "tags" array instead.
                if(jdata.TryGetValue("value", out jvalue))
                    if(jvalue != null)
                        smarker.tags = JsonMapperTry.TryToObject<List<string>>(JsonMapper.ToJson(jvalue));
                smarker.t_tags = timestampFromJson(jdata);
                smarker.fromJsonFields |= Marker.Field.Tags;
            }
            if (json.TryGetValue("deadline", out jdata)) {
                // There is no null check here. A null string makes `DateTime.Parse` throw
                // ArgumentNullException, which the empty catch swallows, leaving deadline at its
                // default.
                if(jdata.TryGetValue("value", out sval)) {
                    try {
                        smarker.deadline = DateTime.Parse(sval, DateTimeFormatInfo.InvariantInfo);
                        if(smarker.deadline == dateZero) {
                            smarker.deadline = DateTime.MinValue;
                        }
                    }
                    catch {

                    }
                }
                smarker.t_deadline = timestampFromJson(jdata);
                smarker.fromJsonFields |= Marker.Field.Deadline;
			}
            if (json.TryGetValue("snapshot", out jdata)) {
                // A Snapshot is created whenever the key exists. The filename is set only if a
                // string value is present.
                smarker.snapshot = new Snapshot();
                if(jdata.TryGetValue("value", out sval))
                    smarker.snapshot.filename = sval;
                smarker.t_snapshot = timestampFromJson(jdata);
                smarker.fromJsonFields |= Marker.Field.Snapshot;
            }
            //backgroundType is so much older than the snapshot, and isn't updated unless the submarkups are, that we lose a lot of information. We need to keep updating it when scene does a refresh.
            if(json.TryGetValue("backgroundType", out jdata) && smarker.snapshot != null) {
                if(jdata.TryGetValue("value", out ival))
                    smarker.snapshot.sub_markups_type = ival;
            }
            if (json.TryGetValue("preview", out jdata)) {
                // Preview links can arrive without a snapshot entry. In that case a placeholder is
                // built with the filename "snapshot.png" and t_snapshot set to MinValue, so any
                // real snapshot timestamp compares as newer.
                if(smarker.snapshot == null) {
                    smarker.snapshot = new Snapshot();
                    smarker.t_snapshot = DateTime.MinValue;
                    smarker.snapshot.filename = "snapshot.png";
                }
                if(jdata.TryGetValue("original", out sval))
                    smarker.snapshot.links.original = sval;
                if(jdata.TryGetValue("small", out sval))
                    smarker.snapshot.links.small = sval;
                // The Snapshot bit is set here without touching t_snapshot, so the timestamp from
                // the "snapshot" block, if any, is kept.
                smarker.fromJsonFields |= Marker.Field.Snapshot;
            }
            // Unread counters are per-viewer state: they get neither a timestamp nor a field bit.
            if (json.TryGetValue("unread", out jdata)) {
                if(jdata.TryGetValue("comments", out ival))
                    smarker.unread_comments = ival;
                if(jdata.TryGetValue("issue", out bool bval))
                    smarker.unread = bval;
            }
            try {
                if(json.TryGetValue("markup", out jdata)) {
                    if(jdata.TryGetValue("value", out jvalue))
                        if(jvalue != null && !jvalue.IsArray) {
                            MarkupsAndGUID markupandguid = JsonMapperTry.TryToObject<MarkupsAndGUID>(JsonMapper.ToJson(jvalue));
                            // Both markups and their comment guid are assigned before
                            // `update_markup_GUID` runs, so it sees the pair from the same record.
                            if(markupandguid != null) {
                                smarker.markups = markupandguid.markups;
                                smarker.markups_comment_guid = markupandguid.guid;
                                smarker.update_markup_GUID();
                            }
                        }
                    smarker.t_markups = timestampFromJson(jdata);
                    smarker.fromJsonFields |= Marker.Field.Markups;
                }
            }
            catch(Exception) {
                //old elements will produce exception. Stop logging it, and actively ignore.
            }
            try {
                if(json.TryGetValue("visibilitySelection", out jdata)) {
                    if(jdata.TryGetValue("value", out jvalue))
                        if(jvalue != null && !jvalue.IsArray) {
                            // This block and colorSelection read a `Base64Wrap` object. An empty
                            // protoBase64 leaves the selection unset but still flagged.
                            Base64Wrap json_base64 = JsonMapperTry.TryToObject<Base64Wrap>(JsonMapper.ToJson(jvalue));
                            if(!string.IsNullOrEmpty(json_base64.protoBase64))
                                smarker.vis_select = VisSelect.Deserialize(Convert.FromBase64String(json_base64.protoBase64));
                        }
                    smarker.t_vis_select = timestampFromJson(jdata);
                    smarker.fromJsonFields |= Marker.Field.VisSelect;
                }
            }
            catch(Exception e) {
                Log.Write("Error parsing VisibilitySelection : " + e.Message);
            }
            try {
                if(json.TryGetValue("colorSelection", out jdata)) {
                    if(jdata.TryGetValue("value", out jvalue))
                        if(jvalue != null && !jvalue.IsArray) {
                            Base64Wrap json_base64 = JsonMapperTry.TryToObject<Base64Wrap>(JsonMapper.ToJson(jvalue));
                            if(!string.IsNullOrEmpty(json_base64.protoBase64))
                                smarker.color_select = ColorSelect.Deserialize(Convert.FromBase64String(json_base64.protoBase64));
                        }
                    smarker.t_color_select = timestampFromJson(jdata);
                    smarker.fromJsonFields |= Marker.Field.ColorSelect;
                }
            }
            catch(Exception e) {
                Log.Write("Error parsing ColorSelection : " + e.Message);
            }
            try {
                if (json.TryGetValue("phaseSelection", out jdata)) {
                    if(jdata.TryGetValue("value", out jvalue)) {
                        if(jvalue != null && !jvalue.IsArray) {
                            // The protoBase64 form is decoded under its own inner try. A failed
                            // decode is swallowed there, so the timestamp and field bit below are
                            // still set while phase_select keeps its default.
                            if(jvalue.TryGetValue("protoBase64", out string phasestring)) {
                                try {
                                    smarker.phase_select = PhaseSelect.Deserialize(Convert.FromBase64String(phasestring));
                                }
                                catch {
                                    //Some phaseselections may be missing DbPhase, but rather have the id reference for FindForeignID, if phaseselections kept 'SubscribeToDelete'
                                }
                            }
                            else {
                                // Without protoBase64, the value is mapped as plain PhaseSelect
                                // JSON, and errors reach the outer catch.
                                smarker.phase_select = (PhaseSelect)JsonMapperTry.TryToObject<PhaseSelect>(JsonMapper.ToJson(jvalue));
                            }
                        }
                    }
                    smarker.t_phase_select = timestampFromJson(jdata);
                    smarker.fromJsonFields |= Marker.Field.PhaseSelect;
                }
            }
            catch(Exception e) {
                Log.Write("Error parsing PhaseSelection : " + e.Message);
            }
            try {
                if(json.TryGetValue("internalProperties", out jdata)) {
                    // As with visualOperations, the value is a bare base64 string rather than a
                    // wrapper object.
                    if(jdata.TryGetValue("value", out jvalue))
                        if(jvalue != null && !jvalue.IsArray)
                            smarker.internal_properties = InternalProperties.Deserialize(Convert.FromBase64String(jvalue.GetString()));
                    smarker.t_internal_properties = timestampFromJson(jdata);
                    smarker.fromJsonFields |= Marker.Field.InternalProperties;
                }
            }
            catch(Exception e) {
                Log.Write("Error parsing InternalProperties : " + e.Message);
            }
            if(json.TryGetValue("stampColor", out jdata)) {
                // A non-integer value leaves stamp_color unchanged but still records the timestamp
                // and bit.
                if(jdata.TryGetValue("value", out ival))
                    smarker.stamp_color = ival;
                smarker.t_stamp_color = timestampFromJson(jdata);
                smarker.fromJsonFields |= Marker.Field.StampColor;
            }
            if(json.TryGetValue("stampAbbr", out jdata)) {
                if(jdata.TryGetValue("value", out sval))
                    smarker.stamp_abbr = sval;
                smarker.t_stamp_abbr = timestampFromJson(jdata);
                smarker.fromJsonFields |= Marker.Field.StampAbbr;
            }
            if(json.TryGetValue("stampScale", out jdata)) {
                // Read as a float. A value that fails the typed read is skipped while the field is
                // still flagged.
                if(jdata.TryGetValue("value", out float fval))
                    smarker.stamp_scale = fval;
                smarker.t_stamp_scale = timestampFromJson(jdata);
                smarker.fromJsonFields |= Marker.Field.StampScale;
            }
            try {
                if (json.TryGetValue("pin", out jdata)) {
                    if(jdata.TryGetValue("value", out jvalue))
                        if(jvalue != null && !jvalue.IsArray)
                            smarker.pin = JsonMapperTry.TryToObject<Pin>(JsonMapper.ToJson(jvalue));
                    smarker.t_pin = timestampFromJson(jdata);
                    smarker.fromJsonFields |= Marker.Field.Pin;
                }
            }
            catch (Exception e) {
                Log.Write("Error parsing Pin : " + e.Message);
            }
            try {
                if (json.TryGetValue("procore", out jdata)) {
                    if(jdata.TryGetValue("value", out jvalue))
                        if(jvalue != null && !jvalue.IsArray)
                            smarker.procore = JsonMapperTry.TryToObject<Procore>(JsonMapper.ToJson(jvalue));
                    smarker.t_procore = timestampFromJson(jdata);
                    smarker.fromJsonFields |= Marker.Field.Procore;
                }
            }
            catch (Exception e) {
                Log.Write("Error parsing Procore : " + e.Message);
            }
            try {
                if(json.TryGetValue("cdeLinks", out jdata)) {
                    if(jdata.TryGetValue("value", out jvalue))
                        if(jvalue != null && jvalue.IsArray) {
                            smarker.cde_links = new CDELinks();
                            smarker.cde_links.items = CDELinkWrap.fromWrap(JsonMapperTry.TryToObject<List<CDELinkWrap>>(JsonMapper.ToJson(jvalue)));
                        }
                    smarker.t_cde_links = timestampFromJson(jdata);
                    smarker.fromJsonFields |= Marker.Field.CDELinks;
                }
            }
            catch(Exception e) {
                Log.Write("Error parsing CDELinks : " + e.Message);              
            }
            try {
                if (json.TryGetValue("positionProperties", out jdata)) {
                    // The value is a bare base64 string, decoded by `Prop.Deserialize`.
                    if(jdata.TryGetValue("value", out jvalue))
                        if(jvalue != null && !jvalue.IsArray)
                            smarker.prop = Prop.Deserialize(Convert.FromBase64String(jvalue.GetString()));
                    smarker.t_prop = timestampFromJson(jdata);
                    smarker.fromJsonFields |= Marker.Field.Prop;
                }
            }
            catch(Exception e) {
                Log.Write("Error parsing prop : " + e.Message);
            }
            try {
                if(json.TryGetValue("defaultSheet", out jdata))
                    if(jdata!=null && !jdata.IsArray){
                        if(jdata.TryGetValue("value", out jvalue))
                            if(jvalue != null && !jvalue.IsArray)
                                smarker.default_sheet = JsonMapperTry.TryToObject<DefaultSheet>(JsonMapper.ToJson(jvalue));
                        smarker.t_default_sheet = timestampFromJson(jdata);
                        smarker.fromJsonFields |= Marker.Field.DefaultSheet;
                    }
            }
            catch(Exception e) {
                Log.Write("Error parsing DefaultSheet : " + e.Message);
            }
            // "commented" and "updated" are plain top-level strings, not value objects, and set
            // neither a timestamp nor a field bit.
            if(json.TryGetValue("commented", out sval)) {
				if(sval != null) {
                    try {
                        // Parsing into a local means a bad string leaves commented untouched
                        // rather than half-set. A dateZero result becomes MinValue.
                        DateTime td = DateTime.Parse(sval, DateTimeFormatInfo.InvariantInfo);
                        if(td == dateZero) {
                            td = DateTime.MinValue;
                        }
                        smarker.commented = td;
                    }
                    catch {

                    }
                }
            }
            if(json.TryGetValue("updated", out sval))
            {
                if(sval != null) {
                    try {
                        // Same local-then-assign handling as commented, including mapping dateZero
                        // to MinValue.
                        DateTime td = DateTime.Parse(sval, DateTimeFormatInfo.InvariantInfo);
                        if(td == dateZero) {
                            td = DateTime.MinValue;
                        }
                        smarker.updated = td;
                    }
                    catch {

                    }
                }
            }

            // Per-field failures have been logged or swallowed above, so the returned marker may
            // be only partly filled. fromJsonFields tells callers which keys were flagged.
            return smarker;
        }
        /// <summary>
        /// The wrapper carries the ids as strings. Each one that parses is copied across, and each
        /// one that fails stays at the Bind3d default. For example, "18446744073709551615" fits
        /// scene_id as UInt64.MaxValue, while "abc" leaves it unset. Returns null only for a null
        /// input.
        /// </summary>
        static private Bind3d Bind3dFromJson(JsonData jvalue) {
            if(jvalue != null) {
                Bind3dWrap bind3dWrap = JsonMapperTry.TryToObject<Bind3dWrap>(JsonMapper.ToJson(jvalue));
                Bind3d bind3d = new Bind3d();
                UInt64 scene_id = 0;
                if(UInt64.TryParse(bind3dWrap.scene_id, out scene_id)) {
                    bind3d.scene_id = scene_id;
                }
                int id = 0;
                if(int.TryParse(bind3dWrap.cad_id, out id)) {
                    bind3d.cad_id = id;
                }
                // Reusing `id` is harmless, because it is assigned to the field only when its own
                // TryParse succeeds.
                if(int.TryParse(bind3dWrap.instance_cad_part_id, out id)) {
                    bind3d.instance_cad_part_id = id;
                }
                return bind3d;
            }
            return null;
        }
        /// <summary>
        /// Returns null, not an empty list, when the input is null or not an array. An empty array
        /// gives an empty list. Elements are parsed one by one in order, so the output index
        /// matches the input index.
        /// </summary>
        public static List<SMarker> ListFromJson(JsonData json) {
            JsonData jdata = json;
            if(jdata != null && jdata.IsArray) {
                int jcount = jdata.Count;
                List<SMarker> markers = new List<SMarker>();
                for(int i = 0; i < jcount; i++) {
                    SMarker smarker = FromJson(jdata[i]);
                    markers.Add(smarker);
                }
                return markers;
            }
            return null;
        }
        /// <summary>
        /// Reads a bare "tags" array at the top level of the given object, not the value-wrapped
        /// form `FromJson` handles. A missing key or a non-array returns null.
        /// </summary>
        public static List<string> TagsFromJson(JsonData json) {
			if (json.TryGetValue("tags", out JsonData jsonTags))
			{
				if (jsonTags != null && jsonTags.IsArray)
				{
					int count = jsonTags.Count;
					List<string> jtags = new List<string>(count);
					for (int i = 0; i < count; i++)
					{
						// Non-string entries are dropped, so ["a", 3, "b"] yields ["a", "b"]. The
						// list capacity still counts them.
						if (jsonTags[i].IsString)
						{
							string stag = jsonTags[i].ToString();
							jtags.Add(stag);
						}
					}
					return jtags;
				}
			}
			return null;
		}
    }
}
