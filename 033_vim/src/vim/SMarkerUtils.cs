/*
 * Turns server JSON into Comment objects for a marker's comment feed. CommentsFromJson walks a
 * JSON array and passes each element to CommentFromJson. CommentFromJson first copies plain
 * top-level keys. It then decodes an optional diff object into a pair of Diff snapshots plus a
 * Marker.Field bitmask of the changed fields. Finally it folds an optional errors array into
 * per-field time and permission bitmasks through str2field. Nested values arrive either as plain
 * JSON, which is re-serialised and mapped with JsonMapperTry, or as base64 strings decoded into
 * binary storage types; each call builds and returns a fresh Comment with no shared state.
 */
using System;
using System.Collections.Generic;
using LitJson;
using System.Globalization;

namespace vim {
	public partial class SMarker {
		/// <summary>
		/// Builds one Comment from a server JSON object. Every key is optional, and a missing key
		/// leaves the Comment's default in place. Most malformed nested payloads are swallowed, so
		/// a single bad field never aborts the whole comment.
		/// </summary>
		public static Comment CommentFromJson(LitJson.JsonData json)
		{
			// Starts from a default Comment, so every key absent from the JSON keeps that default;
			// nothing below clears a field once it is set.
			Comment el = new Comment();

			string str;
			// Setting guid alone is not enough: update_GUID is called right after it so that
			// whatever the Comment derives from guid follows the new value.
			if (json.TryGetValue("uuid", out str)) {
				el.guid = str;
				el.update_GUID();
			}

			// Type mapping: "file" gives Attachment, "markup" gives Markups and "diff" gives
			// Differences. Any other string, including an empty one, falls back to Text, while an
			// absent key leaves the default type.
			if (json.TryGetValue("type", out str)) {
				if ("file".Equals(str))
					el.type = Comment.CommentType.Attachment;
				else if ("markup".Equals(str))
					el.type = Comment.CommentType.Markups;
				else if ("diff".Equals(str)) 
					el.type = Comment.CommentType.Differences;
				else 
				  	el.type = Comment.CommentType.Text;
			}

			// Scratch out-variables are reused by every lookup below; each assignment sits behind
			// the TryGetValue that fills it, so reuse does not carry an earlier value into a later
			// field.
			int intVal;
			float floatVal;
			JsonData pers;
			// Only the author's email is kept, and it becomes the author string; any other keys
			// inside author are ignored.
			if (json.TryGetValue("author", out pers)) {
				if (pers.TryGetValue("email", out str))
					el.author = str;
			}
			// Dates are parsed with invariant culture so a server timestamp reads the same under
			// any locale. A parsed value equal to dateZero is stored as DateTime.MinValue. A
			// string that fails to parse leaves created at its default, because the exception is
			// swallowed.
			if (json.TryGetValue("created", out str)) {
				try {
                    el.created = DateTime.Parse(str, DateTimeFormatInfo.InvariantInfo);
                    if (el.created == dateZero)
                        el.created = DateTime.MinValue;
                } catch { }
			}
			if (json.TryGetValue("id", out intVal)) {
				el.id = intVal;
			}
			if (json.TryGetValue("reporter", out str)) {
				el.reporter = str;
			}
			if (json.TryGetValue("text", out str)) {
				el.text = str;
			}
			// filename, mimetype and size are copied whatever the comment type is; nothing here
			// ties them to Attachment.
			if (json.TryGetValue("filename", out str)) {
				el.filename = str;
			}
			if (json.TryGetValue("mimetype", out str)) {
				el.mime_type = str;
			}
			if (json.TryGetValue("size", out intVal)) {
				el.size = intVal;
			}
			// Preview links are read only when preview is a non-null object; each of original and
			// small is set on its own, and a missing key leaves that link as it was.
			if (json.TryGetValue("preview", out pers)) {
				if (pers != null) {
					if (pers.TryGetValue("original", out str))
						el.links.original = str;
					if (pers.TryGetValue("small", out str))
						el.links.small = str;
				}
			}
			if (json.TryGetValue("markup", out pers)) {
				if (pers != null) {
					// The markup node is re-serialised to JSON text and then mapped into a list of
					// Markup by JsonMapperTry.
					el.markups = JsonMapperTry.TryToObject<List<Markup>>(pers.ToJson());
				}
			}

			// The background and backgroundType keys are stored under the sub_markups names.
			if (json.TryGetValue("background", out str)) {
				el.sub_markups = str;
			}
			if (json.TryGetValue("backgroundType", out intVal)) {
				el.sub_markups_type = intVal;
			}
			// internalProperties arrives as a base64 string of binary data. Bad base64 or a failed
			// Deserialize is swallowed and leaves the field unset.
			if (json.TryGetValue("internalProperties", out str)) {
				try {
					el.internal_properties = InternalProperties.Deserialize(Convert.FromBase64String(str));
				} catch { }
			}
			// Sync flags come as integers: 0 means false and any other value, for example 2, means
			// true.
			if (json.TryGetValue("clashSync", out intVal)) {
				el.clash_sync = intVal != 0;
			}
			if (json.TryGetValue("rClashSync", out intVal)) {
				el.rclash_sync = intVal != 0;
			}

			// The diff object holds one entry per changed marker field, each with optional old and
			// new values. prev_marker and new_marker are created only here, so a comment without a
			// diff keeps the Comment's defaults for them.
			if (json.TryGetValue("diff", out pers)) {
				if (pers != null) {
					el.prev_marker = new Diff();
					el.new_marker = new Diff();

					JsonData change;
					// Each field below follows one pattern. Its bit is ORed into differences as
					// soon as its entry exists and is non-null, even if neither old nor new can be
					// read. The bitmask therefore records which fields changed, while the two
					// snapshots may stay partly empty.
					if (pers.TryGetValue("reporter", out change) && change != null) {
						el.differences |= Marker.Field.Reporter;
						if (change.TryGetValue("old", out str))
							el.prev_marker.reporter = str;
						if (change.TryGetValue("new", out str))
							el.new_marker.reporter = str;
					}
					if (pers.TryGetValue("title", out change) && change != null) {
						el.differences |= Marker.Field.Title;
						if (change.TryGetValue("old", out str))
							el.prev_marker.title = str;
						if (change.TryGetValue("new", out str))
							el.new_marker.title = str;
					}
					if (pers.TryGetValue("customStatus", out change) && change != null) {
						el.differences |= Marker.Field.CustomStatus;
						// Status GUIDs that fail Guid.TryParse are skipped, leaving that
						// snapshot's GUID at its default.
						Guid statusGuid;
						if (change.TryGetValue("old", out str) && Guid.TryParse(str, out statusGuid))
							el.prev_marker.custom_status_GUID = statusGuid;
						if (change.TryGetValue("new", out str) && Guid.TryParse(str, out statusGuid))
							el.new_marker.custom_status_GUID = statusGuid;
						// statusAuto is read inside both the customStatus block and the status
						// block, so it is picked up only when one of them is present; when both
						// are present, the same values are written twice.
						if (pers.TryGetValue("statusAuto", out change) && change != null) {
							if (change.TryGetValue("old", out intVal))
								el.prev_marker.status_auto = intVal != 0;
							if (change.TryGetValue("new", out intVal))
								el.new_marker.status_auto = intVal != 0;
						}
					}
					if (pers.TryGetValue("status", out change) && change != null) {
						el.differences |= Marker.Field.Status;
						if (change.TryGetValue("old", out str))
							el.prev_marker.status = toStatusEnum(str);
						if (change.TryGetValue("new", out str))
							el.new_marker.status = toStatusEnum(str);
						if (pers.TryGetValue("statusAuto", out change) && change != null) {
							if (change.TryGetValue("old", out intVal))
								el.prev_marker.status_auto = intVal != 0;
							if (change.TryGetValue("new", out intVal))
								el.new_marker.status_auto = intVal != 0;
						}
					}
					if (pers.TryGetValue("customType", out change) && change != null) {
						el.differences |= Marker.Field.CustomType;
						Guid typeGuid;
						if (change.TryGetValue("old", out str) && Guid.TryParse(str, out typeGuid))
							el.prev_marker.custom_type_GUID = typeGuid;
						if (change.TryGetValue("new", out str) && Guid.TryParse(str, out typeGuid))
							el.new_marker.custom_type_GUID = typeGuid;
					}
					// deletedAt uses the same invariant parse and dateZero-to-MinValue rule as
					// created. Old and new are handled separately, so a bad old value does not
					// block the new one.
					if (pers.TryGetValue("deletedAt", out change) && change != null) {
						el.differences |= Marker.Field.DeletedAt;
						if (change.TryGetValue("old", out str)) {
							try {
								el.prev_marker.deleted_at = DateTime.Parse(str, DateTimeFormatInfo.InvariantInfo);
								if (el.prev_marker.deleted_at == dateZero)
									el.prev_marker.deleted_at = DateTime.MinValue;
							} catch { }
						}
						if (change.TryGetValue("new", out str)) {
							try {
								el.new_marker.deleted_at = DateTime.Parse(str, DateTimeFormatInfo.InvariantInfo);
								if (el.new_marker.deleted_at == dateZero)
									el.new_marker.deleted_at = DateTime.MinValue;
							} catch { }
						}
					}
					if (pers.TryGetValue("priority", out change) && change != null) {
						el.differences |= Marker.Field.Priority;
						if (change.TryGetValue("old", out str))
							el.prev_marker.priority = toPriorityEnum(str);
						if (change.TryGetValue("new", out str))
							el.new_marker.priority = toPriorityEnum(str);
					}
					if (pers.TryGetValue("assignee", out change) && change != null) {
						el.differences |= Marker.Field.Assigned;
						if (change.TryGetValue("old", out str))
							el.prev_marker.assigned = str;
						if (change.TryGetValue("new", out str))
							el.new_marker.assigned = str;
					}

					JsonData val;
					// List-valued entries are mapped only when old or new is present and non-null;
					// an explicit JSON null leaves that snapshot's list at its default.
					if (pers.TryGetValue("watchers", out change) && change != null) {
						el.differences |= Marker.Field.Watchers;
						if (change.TryGetValue("old", out val) && val != null)
							el.prev_marker.watchers = JsonMapperTry.TryToObject<List<string>>(JsonMapper.ToJson(val));
						if (change.TryGetValue("new", out val) && val != null)
							el.new_marker.watchers = JsonMapperTry.TryToObject<List<string>>(JsonMapper.ToJson(val));
					}
					// Visibility is an integer: 0 maps to Watchers and any other value, for
					// example 1, maps to All.
					if (pers.TryGetValue("visibility", out change) && change != null) {
						el.differences |= Marker.Field.Visibility;
						if (change.TryGetValue("old", out intVal))
							el.prev_marker.visibility = intVal == 0 ? VisibilityEnum.Watchers : VisibilityEnum.All;
						if (change.TryGetValue("new", out intVal))
							el.new_marker.visibility = intVal == 0 ? VisibilityEnum.Watchers : VisibilityEnum.All;
					}
					if (pers.TryGetValue("tags", out change) && change != null) {
						el.differences |= Marker.Field.Tags;
						if (change.TryGetValue("old", out val) && val != null)
							el.prev_marker.tags = JsonMapperTry.TryToObject<List<string>>(JsonMapper.ToJson(val));
						if (change.TryGetValue("new", out val) && val != null)
							el.new_marker.tags = JsonMapperTry.TryToObject<List<string>>(JsonMapper.ToJson(val));
					}
					// deadline follows the same parse and dateZero rule as created and deletedAt.
					if (pers.TryGetValue("deadline", out change) && change != null) {
						el.differences |= Marker.Field.Deadline;
						if (change.TryGetValue("old", out str)) {
							try {
								el.prev_marker.deadline = DateTime.Parse(str, DateTimeFormatInfo.InvariantInfo);
								if (el.prev_marker.deadline == dateZero)
									el.prev_marker.deadline = DateTime.MinValue;
							} catch { }
						}
						if (change.TryGetValue("new", out str)) {
							try {
								el.new_marker.deadline = DateTime.Parse(str, DateTimeFormatInfo.InvariantInfo);
								if (el.new_marker.deadline == dateZero)
									el.new_marker.deadline = DateTime.MinValue;
							} catch { }
						}
					}
					if (pers.TryGetValue("bind3d", out change) && change != null) {
						el.differences |= Marker.Field.Bind3d;
						// bind3d is accepted only as a non-array object. Unlike the other nested
						// fields, a parse failure here is logged with the exception message
						// instead of being dropped silently.
						if (change.TryGetValue("old", out val) && val != null && !val.IsArray) {
							try {
								el.prev_marker.bind3d = Bind3dFromJson(val);
							} catch (Exception ex) {
								amazon.lib.Log.Write("Error parsing prev Bind3d : " + ex.Message);
							}
						}
						if (change.TryGetValue("new", out val) && val != null && !val.IsArray) {
							try {
								el.new_marker.bind3d = Bind3dFromJson(val);
							} catch (Exception ex) {
								amazon.lib.Log.Write("Error parsing new Bind3d : " + ex.Message);
							}
						}
					}
					if (pers.TryGetValue("camera", out change) && change != null) {
						el.differences |= Marker.Field.Camera;
						// camera and snapshot are taken only as plain JSON and mapped straight
						// into their types; no binary form is checked for them.
						if (change.TryGetValue("old", out val) && val != null)
							el.prev_marker.camera = JsonMapperTry.TryToObject<CameraTransform>(JsonMapper.ToJson(val));
						if (change.TryGetValue("new", out val) && val != null)
							el.new_marker.camera = JsonMapperTry.TryToObject<CameraTransform>(JsonMapper.ToJson(val));
					}
					if (pers.TryGetValue("snapshot", out change) && change != null) {
						el.differences |= Marker.Field.Snapshot;
						if (change.TryGetValue("old", out val) && val != null)
							el.prev_marker.snapshot = JsonMapperTry.TryToObject<Snapshot>(JsonMapper.ToJson(val));
						if (change.TryGetValue("new", out val) && val != null)
							el.new_marker.snapshot = JsonMapperTry.TryToObject<Snapshot>(JsonMapper.ToJson(val));
					}
					// Selections accept two encodings. A JSON array is mapped directly to
					// List<Selection>. An object instead carries a protoBase64 string holding
					// binary SelectionStorage data. An empty or missing protoBase64, or a decode
					// failure, leaves selections unset.
					if (pers.TryGetValue("selections", out change) && change != null) {
						el.differences |= Marker.Field.Selections;
						if (change.TryGetValue("old", out val) && val != null) {
							if (val.IsArray) {
								el.prev_marker.selections = JsonMapperTry.TryToObject<List<Selection>>(JsonMapper.ToJson(val));
							} else {
								Base64Wrap wrap = JsonMapperTry.TryToObject<Base64Wrap>(JsonMapper.ToJson(val));
								if (!string.IsNullOrEmpty(wrap.protoBase64)) {
									try {
										el.prev_marker.selections = SelectionStorage.Deserialize(Convert.FromBase64String(wrap.protoBase64)).GetSelection();
									} catch { }
								}
							}
						}
						if (change.TryGetValue("new", out val) && val != null) {
							if (val.IsArray) {
								el.new_marker.selections = JsonMapperTry.TryToObject<List<Selection>>(JsonMapper.ToJson(val));
							} else {
								Base64Wrap wrap = JsonMapperTry.TryToObject<Base64Wrap>(JsonMapper.ToJson(val));
								if (!string.IsNullOrEmpty(wrap.protoBase64)) {
									try {
										el.new_marker.selections = SelectionStorage.Deserialize(Convert.FromBase64String(wrap.protoBase64)).GetSelection();
									} catch { }
								}
							}
						}
					}
					// selectionNames uses the same two encodings as selections, with
					// SelectionNameStorage for the binary form.
					if (pers.TryGetValue("selectionNames", out change) && change != null) {
						el.differences |= Marker.Field.SelectionNames;
						if (change.TryGetValue("old", out val) && val != null) {
							if (val.IsArray) {
								el.prev_marker.selection_names = JsonMapperTry.TryToObject<List<SelectionName>>(JsonMapper.ToJson(val));
							} else {
								Base64Wrap wrap = JsonMapperTry.TryToObject<Base64Wrap>(JsonMapper.ToJson(val));
								if (!string.IsNullOrEmpty(wrap.protoBase64)) {
									try {
										el.prev_marker.selection_names = SelectionNameStorage.Deserialize(Convert.FromBase64String(wrap.protoBase64)).GetSelection();
									} catch { }
								}
							}
						}
						if (change.TryGetValue("new", out val) && val != null) {
							if (val.IsArray) {
								el.new_marker.selection_names = JsonMapperTry.TryToObject<List<SelectionName>>(JsonMapper.ToJson(val));
							} else {
								Base64Wrap wrap = JsonMapperTry.TryToObject<Base64Wrap>(JsonMapper.ToJson(val));
								if (!string.IsNullOrEmpty(wrap.protoBase64)) {
									try {
										el.new_marker.selection_names = SelectionNameStorage.Deserialize(Convert.FromBase64String(wrap.protoBase64)).GetSelection();
									} catch { }
								}
							}
						}
					}
					// visualOperations is read only as a base64 string of binary data, never as a
					// JSON object; decode failures are swallowed per side.
					if (pers.TryGetValue("visualOperations", out change) && change != null) {
						el.differences |= Marker.Field.VisualOperations;
						if (change.TryGetValue("old", out str)) {
							try {
								el.prev_marker.visual_operations = VisualOperations.Deserialize(Convert.FromBase64String(str));
							} catch { }
						}
						if (change.TryGetValue("new", out str)) {
							try {
								el.new_marker.visual_operations = VisualOperations.Deserialize(Convert.FromBase64String(str));
							} catch { }
						}
					}
					// sectioncuts, sheet and compareSheet are plain JSON values mapped directly
					// into their types.
					if (pers.TryGetValue("sectioncuts", out change) && change != null) {
						el.differences |= Marker.Field.Sectioncuts;
						if (change.TryGetValue("old", out val) && val != null)
							el.prev_marker.sectioncuts = JsonMapperTry.TryToObject<List<Plane>>(JsonMapper.ToJson(val));
						if (change.TryGetValue("new", out val) && val != null)
							el.new_marker.sectioncuts = JsonMapperTry.TryToObject<List<Plane>>(JsonMapper.ToJson(val));
					}
					if (pers.TryGetValue("sheet", out change) && change != null) {
						el.differences |= Marker.Field.Sheet;
						if (change.TryGetValue("old", out val) && val != null)
							el.prev_marker.sheet = JsonMapperTry.TryToObject<Sheet>(JsonMapper.ToJson(val));
						if (change.TryGetValue("new", out val) && val != null)
							el.new_marker.sheet = JsonMapperTry.TryToObject<Sheet>(JsonMapper.ToJson(val));
					}
					if (pers.TryGetValue("compareSheet", out change) && change != null) {
						el.differences |= Marker.Field.CompareSheet;
						if (change.TryGetValue("old", out val) && val != null)
							el.prev_marker.compare_sheet = JsonMapperTry.TryToObject<CompareSheet>(JsonMapper.ToJson(val));
						if (change.TryGetValue("new", out val) && val != null)
							el.new_marker.compare_sheet = JsonMapperTry.TryToObject<CompareSheet>(JsonMapper.ToJson(val));
					}
					// Clash entries are accepted only as objects. When the object carries a
					// protoBase64 key, the clash is decoded from binary ClashStorage. Otherwise
					// the whole object is mapped as plain JSON into Clash.
					if (pers.TryGetValue("clashes", out change) && change != null) {
						el.differences |= Marker.Field.Clash;
						if (change.TryGetValue("old", out val) && val != null && !val.IsArray) {
							string proto;
							if (val.TryGetValue("protoBase64", out proto)) {
								try {
									el.prev_marker.clash = ClashStorage.Deserialize(Convert.FromBase64String(proto)).GetClash();
								} catch { }
							} else {
								el.prev_marker.clash = JsonMapperTry.TryToObject<Clash>(JsonMapper.ToJson(val));
							}
						}
						if (change.TryGetValue("new", out val) && val != null && !val.IsArray) {
							string proto;
							if (val.TryGetValue("protoBase64", out proto)) {
								try {
									el.new_marker.clash = ClashStorage.Deserialize(Convert.FromBase64String(proto)).GetClash();
								} catch { }
							} else {
								el.new_marker.clash = JsonMapperTry.TryToObject<Clash>(JsonMapper.ToJson(val));
							}
						}
					}
					// rClashes mirrors clashes, using RClashStorage for the binary form and RClash
					// for the JSON form.
					if (pers.TryGetValue("rClashes", out change) && change != null) {
						el.differences |= Marker.Field.RClash;
						if (change.TryGetValue("old", out val) && val != null && !val.IsArray) {
							string proto;
							if (val.TryGetValue("protoBase64", out proto)) {
								try {
									el.prev_marker.rclash = RClashStorage.Deserialize(Convert.FromBase64String(proto)).GetClash();
								} catch { }
							} else {
								el.prev_marker.rclash = JsonMapperTry.TryToObject<RClash>(JsonMapper.ToJson(val));
							}
						}
						if (change.TryGetValue("new", out val) && val != null && !val.IsArray) {
							string proto;
							if (val.TryGetValue("protoBase64", out proto)) {
								try {
									el.new_marker.rclash = RClashStorage.Deserialize(Convert.FromBase64String(proto)).GetClash();
								} catch { }
							} else {
								el.new_marker.rclash = JsonMapperTry.TryToObject<RClash>(JsonMapper.ToJson(val));
							}
						}
					}
					// The three selection-style fields from here on share the clashes rule. A
					// protoBase64 key means binary data read by the type's own Deserialize;
					// otherwise the object is mapped as plain JSON.
					if (pers.TryGetValue("visibilitySelection", out change) && change != null) {
						el.differences |= Marker.Field.VisSelect;
						if (change.TryGetValue("old", out val) && val != null && !val.IsArray) {
							string proto;
							if (val.TryGetValue("protoBase64", out proto)) {
								try {
									el.prev_marker.vis_select = VisSelect.Deserialize(Convert.FromBase64String(proto));
								} catch { }
							} else {
								el.prev_marker.vis_select = JsonMapperTry.TryToObject<VisSelect>(JsonMapper.ToJson(val));
							}
						}
						if (change.TryGetValue("new", out val) && val != null && !val.IsArray) {
							string proto;
							if (val.TryGetValue("protoBase64", out proto)) {
								try {
									el.new_marker.vis_select = VisSelect.Deserialize(Convert.FromBase64String(proto));
								} catch { }
							} else {
								el.new_marker.vis_select = JsonMapperTry.TryToObject<VisSelect>(JsonMapper.ToJson(val));
							}
						}
					}
					if (pers.TryGetValue("colorSelection", out change) && change != null) {
						el.differences |= Marker.Field.ColorSelect;
						if (change.TryGetValue("old", out val) && val != null && !val.IsArray) {
							string proto;
							if (val.TryGetValue("protoBase64", out proto)) {
								try {
									el.prev_marker.color_select = ColorSelect.Deserialize(Convert.FromBase64String(proto));
								} catch { }
							} else {
								el.prev_marker.color_select = JsonMapperTry.TryToObject<ColorSelect>(JsonMapper.ToJson(val));
							}
						}
						if (change.TryGetValue("new", out val) && val != null && !val.IsArray) {
							string proto;
							if (val.TryGetValue("protoBase64", out proto)) {
								try {
									el.new_marker.color_select = ColorSelect.Deserialize(Convert.FromBase64String(proto));
								} catch { }
							} else {
								el.new_marker.color_select = JsonMapperTry.TryToObject<ColorSelect>(JsonMapper.ToJson(val));
							}
						}
					}
					if (pers.TryGetValue("phaseSelection", out change) && change != null) {
						el.differences |= Marker.Field.PhaseSelect;
						if (change.TryGetValue("old", out val) && val != null && !val.IsArray) {
							string proto;
							if (val.TryGetValue("protoBase64", out proto)) {
								try {
									el.prev_marker.phase_select = PhaseSelect.Deserialize(Convert.FromBase64String(proto));
								} catch { }
							} else {
								el.prev_marker.phase_select = JsonMapperTry.TryToObject<PhaseSelect>(JsonMapper.ToJson(val));
							}
						}
						if (change.TryGetValue("new", out val) && val != null && !val.IsArray) {
							string proto;
							if (val.TryGetValue("protoBase64", out proto)) {
								try {
									el.new_marker.phase_select = PhaseSelect.Deserialize(Convert.FromBase64String(proto));
								} catch { }
							} else {
								el.new_marker.phase_select = JsonMapperTry.TryToObject<PhaseSelect>(JsonMapper.ToJson(val));
							}
						}
					}
					// This diff entry decodes like the comment-level internalProperties above, but
					// each decoded value goes into a snapshot.
					if (pers.TryGetValue("internalProperties", out change) && change != null) {
						el.differences |= Marker.Field.InternalProperties;
						if (change.TryGetValue("old", out str)) {
							try {
								el.prev_marker.internal_properties = InternalProperties.Deserialize(Convert.FromBase64String(str));
							} catch { }
						}
						if (change.TryGetValue("new", out str)) {
							try {
								el.new_marker.internal_properties = InternalProperties.Deserialize(Convert.FromBase64String(str));
							} catch { }
						}
					}
					// Stamp color is stored as the raw integer the server sends, with no
					// conversion.
					if (pers.TryGetValue("stampColor", out change) && change != null) {
						el.differences |= Marker.Field.StampColor;
						if (change.TryGetValue("old", out intVal))
							el.prev_marker.stamp_color = intVal;
						if (change.TryGetValue("new", out intVal))
							el.new_marker.stamp_color = intVal;
					}
					if (pers.TryGetValue("stampAbbr", out change) && change != null) {
						el.differences |= Marker.Field.StampAbbr;
						if (change.TryGetValue("old", out str))
							el.prev_marker.stamp_abbr = str;
						if (change.TryGetValue("new", out str))
							el.new_marker.stamp_abbr = str;
					}
					// stampScale is read as a float, the only float value in this method.
					if (pers.TryGetValue("stampScale", out change) && change != null) {
						el.differences |= Marker.Field.StampScale;
						if (change.TryGetValue("old", out floatVal))
							el.prev_marker.stamp_scale = floatVal;
						if (change.TryGetValue("new", out floatVal))
							el.new_marker.stamp_scale = floatVal;
					}
					// pin and procore take only non-array objects and map them as plain JSON.
					if (pers.TryGetValue("pin", out change) && change != null) {
						el.differences |= Marker.Field.Pin;
						if (change.TryGetValue("old", out val) && val != null && !val.IsArray)
							el.prev_marker.pin = JsonMapperTry.TryToObject<Pin>(JsonMapper.ToJson(val));
						if (change.TryGetValue("new", out val) && val != null && !val.IsArray)
							el.new_marker.pin = JsonMapperTry.TryToObject<Pin>(JsonMapper.ToJson(val));
					}
					if (pers.TryGetValue("procore", out change) && change != null) {
						el.differences |= Marker.Field.Procore;
						if (change.TryGetValue("old", out val) && val != null && !val.IsArray)
							el.prev_marker.procore = JsonMapperTry.TryToObject<Procore>(JsonMapper.ToJson(val));
						if (change.TryGetValue("new", out val) && val != null && !val.IsArray)
							el.new_marker.procore = JsonMapperTry.TryToObject<Procore>(JsonMapper.ToJson(val));
					}
					if (pers.TryGetValue("cdeLinks", out change) && change != null) {
						el.differences |= Marker.Field.CDELinks;
						// cdeLinks reverses the pin and defaultSheet rule: only a JSON array is
						// accepted. A new CDELinks is made before mapping, so the snapshot gets a
						// container even if the wrapped list does not convert.
						// CDELinkWrap.fromWrap then builds its items from the mapped wrappers.
						if (change.TryGetValue("old", out val) && val != null && val.IsArray) {
							el.prev_marker.cde_links = new CDELinks();
							el.prev_marker.cde_links.items = CDELinkWrap.fromWrap(JsonMapperTry.TryToObject<List<CDELinkWrap>>(JsonMapper.ToJson(val)));
						}
						if (change.TryGetValue("new", out val) && val != null && val.IsArray) {
							el.new_marker.cde_links = new CDELinks();
							el.new_marker.cde_links.items = CDELinkWrap.fromWrap(JsonMapperTry.TryToObject<List<CDELinkWrap>>(JsonMapper.ToJson(val)));
						}
					}
					// positionProperties is stored as prop and is decoded from base64 binary, in
					// the same way as visualOperations.
					if (pers.TryGetValue("positionProperties", out change) && change != null) {
						el.differences |= Marker.Field.Prop;
						if (change.TryGetValue("old", out str)) {
							try {
								el.prev_marker.prop = Prop.Deserialize(Convert.FromBase64String(str));
							} catch { }
						}
						if (change.TryGetValue("new", out str)) {
							try {
								el.new_marker.prop = Prop.Deserialize(Convert.FromBase64String(str));
							} catch { }
						}
					}
					// defaultSheet takes only a non-array object, mapped as plain JSON.
					if (pers.TryGetValue("defaultSheet", out change) && change != null) {
						el.differences |= Marker.Field.DefaultSheet;
						if (change.TryGetValue("old", out val) && val != null && !val.IsArray)
							el.prev_marker.default_sheet = JsonMapperTry.TryToObject<DefaultSheet>(JsonMapper.ToJson(val));
						if (change.TryGetValue("new", out val) && val != null && !val.IsArray)
							el.new_marker.default_sheet = JsonMapperTry.TryToObject<DefaultSheet>(JsonMapper.ToJson(val));
					}
				}
			}

			// Errors are read only when the key holds an array. Each entry whose reason is "time"
			// or "permission" has its field name mapped by str2field and ORed into errTime or
			// errPermission. Other reasons, entries without a field, and names that map to the
			// zero Field value are skipped. OR-ing makes repeats harmless: two "time" errors for
			// "title" leave just the Title bit set.
			if (json.TryGetValue("errors", out pers) && pers != null && pers.IsArray) {
				for (int i = 0; i < pers.Count; i++) {
					JsonData err = pers[i];
					string reason;
					if (err.TryGetValue("reason", out reason)) {
						if (reason == "time" || reason == "permission") {
							if (err.TryGetValue("field", out str)) {
								Marker.Field field = str2field(str);
								if (field != 0) {
									if (reason == "time")
										el.errTime |= field;
									else
										el.errPermission |= field;
								}
							}
						}
					}
				}
			}

			return el;
		}

		/// <summary>
		/// Maps a server field name to its Marker.Field bit for the errors array. The match is
		/// exact and case-sensitive, and null or an unknown name returns None. customStatus,
		/// customType and deletedAt have diff blocks but no case here, so they return None.
		/// </summary>
		private static Marker.Field str2field(string sfield)
		{
			if (sfield == null)
				return Marker.Field.None;

			switch (sfield) {
				case "reporter": return Marker.Field.Reporter;
				case "title": return Marker.Field.Title;
				case "status": return Marker.Field.Status;
				case "priority": return Marker.Field.Priority;
				case "assignee": return Marker.Field.Assigned;
				case "watchers": return Marker.Field.Watchers;
				case "visibility": return Marker.Field.Visibility;
				case "tags": return Marker.Field.Tags;
				case "deadline": return Marker.Field.Deadline;
				// The server name "version" maps to Header; no diff key in CommentFromJson uses
				// that name.
				case "version": return Marker.Field.Header;
				case "bind3d": return Marker.Field.Bind3d;
				case "camera": return Marker.Field.Camera;
				case "snapshot": return Marker.Field.Snapshot;
				case "selections": return Marker.Field.Selections;
				case "sectioncuts": return Marker.Field.Sectioncuts;
				case "sheet": return Marker.Field.Sheet;
				case "clashes": return Marker.Field.Clash;
				case "visibilitySelection": return Marker.Field.VisSelect;
				case "colorSelection": return Marker.Field.ColorSelect;
				case "phaseSelection": return Marker.Field.PhaseSelect;
				case "internalProperties": return Marker.Field.InternalProperties;
				case "stampColor": return Marker.Field.StampColor;
				case "stampAbbr": return Marker.Field.StampAbbr;
				case "stampScale": return Marker.Field.StampScale;
				case "pin": return Marker.Field.Pin;
				case "procore": return Marker.Field.Procore;
				case "cdeLinks": return Marker.Field.CDELinks;
				case "compareSheet": return Marker.Field.CompareSheet;
				case "visualOperations": return Marker.Field.VisualOperations;
				case "selectionNames": return Marker.Field.SelectionNames;
				case "rClashes": return Marker.Field.RClash;
				case "positionProperties": return Marker.Field.Prop;
				case "defaultSheet": return Marker.Field.DefaultSheet;
			}
			return Marker.Field.None;
		}

		/// <summary>
		/// Builds one Comment per element of a JSON array, in array order, through CommentFromJson.
		/// A non-array input returns null rather than an empty list, so callers must check for
		/// null. An empty array gives an empty list. The list's capacity is set up front from
		/// Count.
		/// </summary>
		public static List<Comment> CommentsFromJson(LitJson.JsonData json)
		{
			JsonData jsonData = json;
			if (jsonData.IsArray) {
				int count = jsonData.Count;

				List<Comment> list = new List<Comment>(count);
				for (int i = 0; i < count; i++) {
					Comment el = CommentFromJson(jsonData[i]);
					list.Add(el);
				}
				return list;
			}
			return null;
		}
	}
}
