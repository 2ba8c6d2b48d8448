/*
 * Merges an SMarker record into a Marker field group by field group, writes a Marker back out to
 * an SMarker, and reads and writes the marker's internal property bag. `from` decides per group
 * whether to copy by checking the incoming timestamp, the `onlyChanges` mode and the bits in
 * `s.fromJsonFields`, then compares against local state; it returns a `Field` mask of the groups
 * it changed. `to` copies every value and timestamp back out, cloning nested objects through their
 * `create` methods. Camera, section cuts and sheets go through the bind transform that
 * `api.GetBindTransform` derives from `bind3d`. The property setters keep `internal_properties`
 * null whenever the bag would be empty.
 */
using System;
using System.Collections.Generic;
using ralveto;

namespace vim
{
	public partial class Marker
	{
		/// <summary>
		/// Converts each stored section cut with createPlaneWorldBind using the given bind, keeping
		/// the order, into a new list of the same length; returns null rather than an empty list
		/// when Sectioncuts is null.
		/// </summary>
		public List<vim.Plane> getSectioncutsWorldBind(bool isValidBind, MarkerAPI.BindTransform bind)
		{
			if (Sectioncuts != null)
			{
				var list = new List<vim.Plane>(Sectioncuts.Count);
				foreach (var pl in Sectioncuts)
				{
					list.Add(pl.createPlaneWorldBind(isValidBind, bind));
				}
				return list;
			}
			return null;
		}

		/// <summary>
		/// Creates the bag on first use but stores it only if the set succeeds, so a failed first
		/// set leaves internal_properties null. If a set empties an existing bag, the bag is
		/// dropped to null, so null is the only empty state. t_internal_properties is stamped with
		/// the offset-adjusted clock only on success, and the result of set is returned as is.
		/// </summary>
		public bool InternalPropertySet(string key, byte[] value)
		{
			if (internal_properties == null)
			{
				var p = new SMarker.InternalProperties();
				if (p.set(key, value))
				{
					internal_properties = p;
					t_internal_properties = Utils.NowWithLocalClockOffset;
					return true;
				}
				return false;
			}
			else
			{
				if (internal_properties.set(key, value))
				{
					if (internal_properties.isEmpty()) internal_properties = null;
					t_internal_properties = Utils.NowWithLocalClockOffset;
					return true;
				}
				return false;
			}
		}
		/// <summary>
		/// Same create-on-first-use and drop-when-empty rule as the byte[] overload, applied to
		/// string values.
		/// </summary>
		public bool InternalPropertySet(string key, string value)
		{
			if (internal_properties == null)
			{
				var p = new SMarker.InternalProperties();
				if (p.set(key, value))
				{
					internal_properties = p;
					t_internal_properties = Utils.NowWithLocalClockOffset;
					return true;
				}
				return false;
			}
			else
			{
				if (internal_properties.set(key, value))
				{
					if (internal_properties.isEmpty()) internal_properties = null;
					t_internal_properties = Utils.NowWithLocalClockOffset;
					return true;
				}
				return false;
			}
		}
		/// <summary>
		/// Same create-on-first-use and drop-when-empty rule as the byte[] overload, applied to
		/// Guid values.
		/// </summary>
		public bool InternalPropertySet(string key, Guid value)
		{
			if (internal_properties == null)
			{
				var p = new SMarker.InternalProperties();
				if (p.set(key, value))
				{
					internal_properties = p;
					t_internal_properties = Utils.NowWithLocalClockOffset;
					return true;
				}
				return false;
			}
			else
			{
				if (internal_properties.set(key, value))
				{
					if (internal_properties.isEmpty()) internal_properties = null;
					t_internal_properties = Utils.NowWithLocalClockOffset;
					return true;
				}
				return false;
			}
		}

		public bool InternalPropertyTryGet(string key, out byte[] value)
		{
			// The out value is set before the null check so callers get null and false when no bag
			// exists.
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
		public bool InternalPropertyTryGet(string key, out Guid value)
		{
			// Guid.Empty is the out value on a miss, because a Guid cannot be null.
			value = Guid.Empty;
			if (internal_properties == null) return false;
			return internal_properties.tryGet(key, out value);
		}

		/// <summary>
		/// Each group is considered when its incoming timestamp is set (not DateTime.MinValue),
		/// when onlyChanges is false, or when its bit is set in s.fromJsonFields, and it is then
		/// copied only if it differs from local state. Example: with onlyChanges true, s.t_title
		/// equal to MinValue and no Title bit set, the title is skipped even if it differs.
		/// onlyPublic skips Id, Author and the comment-order counters.
		/// </summary>
		public Field from(SMarker s, bool onlyChanges, bool includeUndears = true, bool includeComments = false, bool onlyPublic = false, bool syncList = false, bool fromBcf = false)
		{
			// Lets a field whose bit is set in s.fromJsonFields pass the gate even when its
			// timestamp is MinValue, so it can be cleared or reset.
			Converter<Marker.Field, bool> check = fieldBit => { return (s.fromJsonFields & fieldBit) != 0; };

			Field changes = Field.None;


			if (!onlyPublic)
			{
				if ((s.id != 0 || !onlyChanges) && Id != s.id) { Id = s.id; changes |= Field.Header; }
				if ((!string.IsNullOrEmpty(s.author) || !onlyChanges) && !string.Equals(Author, s.author)) { Author = s.author; changes |= Field.Header; }
			}
			// db_id is copied only when nonzero, whatever onlyChanges is, so an incoming zero
			// never clears it.
			if (s.db_id != 0) db_id = s.db_id;
			if ((s.GUID != Guid.Empty || !onlyChanges) && GUID != s.GUID) { GUID = s.GUID; changes |= Field.Header; }
			if ((s.version != 0 || !onlyChanges) && Version != s.version) { Version = s.version; changes |= Field.Header; }
			if ((s.created != DateTime.MinValue || !onlyChanges) && Created != s.created) { Created = s.created; changes |= Field.Header; }
			// bind3d is applied before anything else because the transform computed just below is
			// read from the possibly new bind3d.
			if (((s._t_bind3d != DateTime.MinValue) || !onlyChanges || check(Field.Bind3d)) && t_bind3d != s._t_bind3d)
			{
				_setBind3d(s.bind3d, s._t_bind3d); changes |= Field.Bind3d;
			}
			MarkerAPI.BindTransform b;
			// vaildBind and b feed the camera, section cut and sheet conversions that follow.
			var vaildBind = api.GetBindTransform(bind3d, out b);
			if (((s.t_camera != DateTime.MinValue) || !onlyChanges || check(Field.Camera)) && t_Camera != s.t_camera)
			{
				_setCamera(vaildBind, b, s.camera, s.t_camera); changes |= Field.Camera;
			}
			// Snapshot changes are detected by timestamp or by content; a content difference
			// alone, with equal timestamps, still triggers the copy.
			if (((s.t_snapshot != DateTime.MinValue) || !onlyChanges || check(Field.Snapshot)) && (t_snapshot != s.t_snapshot || !Snapshot.IsEquals(_snapshot, Snapshot.New(s.snapshot), false)))
			{
				_snapshot = Snapshot.New(s.snapshot);
				t_snapshot = s.t_snapshot;
				changes |= Field.Snapshot;
			}
			// With syncList set, the selection lists are also compared by content, so a list that
			// differs under an equal timestamp is still replaced. Clash and RClash below use the
			// same rule.
			if (((s.t_selections != DateTime.MinValue) || !onlyChanges || check(Field.Selections)) && (t_Selections != s.t_selections || (syncList && !Selection.IsEquals(_Selections, s.selections))))
			{
				setSelections(s.selections);
				t_Selections = s.t_selections;
				changes |= Field.Selections;
			}
			if (((s.t_selection_names != DateTime.MinValue) || !onlyChanges || check(Field.SelectionNames)) && t_SelectionNames != s.t_selection_names)
			{
				setSelectionNames(s.selection_names);
				t_SelectionNames = s.t_selection_names;
				changes |= Field.SelectionNames;
			}
			if (((s.t_visual_operations != DateTime.MinValue) || !onlyChanges || check(Field.VisualOperations)) && t_visual_operations != s.t_visual_operations)
			{
				setVisualOperations(s.visual_operations);
				t_visual_operations = s.t_visual_operations;
				changes |= Field.VisualOperations;
			}
			if (((s.t_sectioncuts != DateTime.MinValue) || !onlyChanges || check(Field.Sectioncuts)) && t_Sectioncuts != s.t_sectioncuts)
			{
				updateBind3dSectioncuts(vaildBind, b, s.sectioncuts);
				t_Sectioncuts = s.t_sectioncuts;
				changes |= Field.Sectioncuts;
			}
			if (((s.t_sheet != DateTime.MinValue) || !onlyChanges || check(Field.Sheet)) && t_sheet != s.t_sheet)
			{
				if (s.sheet != null) _sheet = new Sheet(vaildBind, b, s.sheet);
				else _sheet = null;
				t_sheet = s.t_sheet;
				changes |= Field.Sheet;
			}
			if (((s.t_compare_sheet != DateTime.MinValue) || !onlyChanges || check(Field.CompareSheet)) && t_compare_sheet != s.t_compare_sheet)
			{
				if (s.compare_sheet != null) _compare_sheet = new CompareSheet(s.compare_sheet);
				else _compare_sheet = null;
				t_compare_sheet = s.t_compare_sheet;
				changes |= Field.CompareSheet;
			}
			if (((s.t_clash != DateTime.MinValue) || !onlyChanges || check(Field.Clash)) && (t_clash != s.t_clash || (syncList && !Clash.IsEquals(_clash, s.clash, true))))
			{
				if (s.clash != null) _clash = new Clash(s.clash);
				else _clash = null;
				t_clash = s.t_clash;
				changes |= Field.Clash;
			}
			if (((s.t_rclash != DateTime.MinValue) || !onlyChanges || check(Field.RClash)) && (t_rclash != s.t_rclash || (syncList && !RClash.IsEquals(_rclash, s.rclash))))
			{
				if (s.rclash != null) _rclash = new RClash(s.rclash);
				else _rclash = null;
				t_rclash = s.t_rclash;
				changes |= Field.RClash;
			}
			if (((s.t_vis_select != DateTime.MinValue) || !onlyChanges || check(Field.VisSelect)) && t_visSelect != s.t_vis_select)
			{
				if (s.vis_select != null) _visSelect = new VisSelect(s.vis_select);
				else _visSelect = null;
				t_visSelect = s.t_vis_select;
				changes |= Field.VisSelect;
			}
			if (((s.t_color_select != DateTime.MinValue) || !onlyChanges || check(Field.ColorSelect)) && t_colorSelect != s.t_color_select)
			{
				if (s.color_select != null) _colorSelect = new ColorSelect(s.color_select);
				else _colorSelect = null;
				t_colorSelect = s.t_color_select;
				changes |= Field.ColorSelect;
			}
			if (((s.t_phase_select != DateTime.MinValue) || !onlyChanges || check(Field.PhaseSelect)) && t_phaseSelect != s.t_phase_select)
			{
				if (s.phase_select != null) _phaseSelect = new PhaseSelect(s.phase_select);
				else _phaseSelect = null;
				t_phaseSelect = s.t_phase_select;
				changes |= Field.PhaseSelect;
			}
			// Unread flags have no timestamp; when includeUndears is set they are copied whenever
			// they differ and count as a Header change.
			if (includeUndears && (Unread != s.unread || UnreadComments != s.unread_comments)) { Unread = s.unread; UnreadComments = s.unread_comments; changes |= Field.Header; }
			// With fromBcf set, only a value difference triggers the copy and timestamp
			// differences are ignored. Example: equal reporter strings with different timestamps
			// cause no change. Title, status, priority, assigned and deadline follow the same
			// rule.
			if (((s.t_reporter != DateTime.MinValue) || !onlyChanges || check(Field.Reporter)) && (!string.Equals(reporter, s.reporter) || (!fromBcf && t_Reporter != s.t_reporter)))
			{
				reporter = s.reporter;
				t_Reporter = s.t_reporter;
				changes |= Field.Reporter;
			}
			if (((s.t_markups != DateTime.MinValue) || !onlyChanges || check(Field.Markups)) && t_Markups != s.t_markups)
			{
				setMarkups(s.markups);
				// The markup comment GUID travels with the markups and is not gated on its own.
				MarkupsCommentGUID = s.markups_comment_GUID;
				t_Markups = s.t_markups;
				changes |= Field.Markups;
			}
			if (((s.t_title != DateTime.MinValue) || !onlyChanges || check(Field.Title)) && (!string.Equals(title, s.title) || (!fromBcf && t_Title != s.t_title)))
			{
				title = s.title;
				t_Title = s.t_title;
				changes |= Field.Title;
			}
			string custStName;
			// Custom status is processed only for a non-empty GUID; the name is resolved through
			// api.Custom.StatusByGuid and compared by name, not by GUID.
			if (((s.t_status != DateTime.MinValue) || !onlyChanges || check(Field.CustomStatus)) && s.custom_status_GUID != Guid.Empty)
			{
				custStName = api.Custom.StatusByGuid[s.custom_status_GUID].Name;
				if (!String.Equals(customStatusName, custStName) || status_auto != s.status_auto || (!fromBcf && t_Status != s.t_status))
				{
					customStatusName = custStName;
					status_auto = s.status_auto;
					t_Status = s.t_status;
					changes |= Field.CustomStatus;
				}
			}

			// The plain status is checked after the custom status, so both blocks may write
			// status_auto and t_Status, and both bits can appear in the result.
			if (((s.t_status != DateTime.MinValue) || !onlyChanges || check(Field.Status)) && (status != (StatusEnum)s.status || status_auto != s.status_auto || (!fromBcf && t_Status != s.t_status)))
			{
				status = (StatusEnum)s.status;
				status_auto = s.status_auto;
				t_Status = s.t_status;
				changes |= Field.Status;
			}
            
            string custTyName;
            // Custom type is compared by resolved name and timestamp only; unlike status, fromBcf
            // does not change the test.
            if (((s.t_custom_type != DateTime.MinValue) || !onlyChanges || check(Field.CustomType)) && s.custom_type_GUID != Guid.Empty)
            {
                custTyName = api.Custom.TypeByGuid[s.custom_type_GUID].Name;
                if (!String.Equals(customTypeName, custTyName) || t_CustomType != s.t_custom_type)
                {
                    customTypeName = custTyName;
                    t_CustomType = s.t_custom_type;
                    changes |= Field.CustomType;
                }
            }

			if (((s.t_priority != DateTime.MinValue) || !onlyChanges || check(Field.Priority)) && (priority != (PriorityEnum)s.priority || (!fromBcf && t_Priority != s.t_priority)))
			{
				priority = (PriorityEnum)s.priority;
				t_Priority = s.t_priority;
				changes |= Field.Priority;
			}
			if (((s.t_assigned != DateTime.MinValue) || !onlyChanges || check(Field.Assigned)) && (!string.Equals(assigned, s.assigned) || (!fromBcf && t_Assigned != s.t_assigned)))
			{
				assigned = s.assigned;
				t_Assigned = s.t_assigned;
				changes |= Field.Assigned;
			}
			if (((s.t_watchers != DateTime.MinValue) || !onlyChanges || check(Field.Watchers)) && t_Watchers != s.t_watchers)
			{
				// The incoming list is copied element by element into a new list, so later edits
				// to s.watchers do not reach the marker; a null list clears watchers.
				if (s.watchers != null)
				{
					watchers = new List<string>(s.watchers.Count);
					foreach (var w in s.watchers) watchers.Add(w);
				}
				else
				{
					watchers = null;
				}
				t_Watchers = s.t_watchers;
				changes |= Field.Watchers;
				// updateWatchersSet runs after the list is replaced, so it sees the new contents;
				// updateTagsSet below follows the same order for tags.
				updateWatchersSet();
			}

			if (((s.t_visibility != DateTime.MinValue) || !onlyChanges || check(Field.Visibility)) && (visibility != (VisibilityEnum)s.visibility || t_Visibility != s.t_visibility))
			{
				visibility = (VisibilityEnum)s.visibility;
				t_Visibility = s.t_visibility;
				changes |= Field.Visibility;
			}
			if (((s.t_tags != DateTime.MinValue) || !onlyChanges || check(Field.Tags)) && t_Tags != s.t_tags)
			{
				if (s.tags != null)
				{
					tags = new List<string>(s.tags.Count);
					foreach (var t in s.tags) tags.Add(t);
				}
				else
				{
					tags = null;
				}
				t_Tags = s.t_tags;
				changes |= Field.Tags;
				updateTagsSet();
			}
			if (((s.t_deadline != DateTime.MinValue) || !onlyChanges || check(Field.Deadline)) && (deadline != s.deadline || (!fromBcf && t_Deadline != s.t_deadline)))
			{
				deadline = s.deadline;
				t_Deadline = s.t_deadline;
				changes |= Field.Deadline;
			}

			// The bag is compared by content through isEquals as well as by timestamp, and a
			// non-null incoming bag is copied through the constructor, not shared.
			if (((s.t_internal_properties != DateTime.MinValue) || !onlyChanges || check(Field.InternalProperties)) && (!SMarker.InternalProperties.isEquals(internal_properties, s.internal_properties) || t_internal_properties != s.t_internal_properties))
			{
				if (s.internal_properties != null) internal_properties = new SMarker.InternalProperties(s.internal_properties);
				else internal_properties = null;
				t_internal_properties = s.t_internal_properties;
				changes |= Field.InternalProperties;
			}

			if ((s.t_stamp_color != DateTime.MinValue || !onlyChanges || check(Field.StampColor)) && (stampColor != s.stamp_color || t_StampColor != s.t_stamp_color))
			{
				stampColor = s.stamp_color;
				t_StampColor = s.t_stamp_color;
				changes |= Field.StampColor;
			}
			if ((s.t_stamp_abbr != DateTime.MinValue || !onlyChanges || check(Field.StampAbbr)) && (!string.Equals(stampAbbr, s.stamp_abbr) || t_StampAbbr != s.t_stamp_abbr))
			{
				stampAbbr = s.stamp_abbr;
				t_StampAbbr = s.t_stamp_abbr;
				changes |= Field.StampAbbr;
			}
			if ((s.t_stamp_scale != DateTime.MinValue || !onlyChanges || check(Field.StampScale)) && (stampScale != s.stamp_scale || t_StampScale != s.t_stamp_scale))
			{
				stampScale = s.stamp_scale;
				t_StampScale = s.t_stamp_scale;
				changes |= Field.StampScale;
			}
			if (((s.t_pin != DateTime.MinValue) || !onlyChanges || check(Field.Pin)) && (!Pin.IsEquals(_pin, s.pin) || t_pin != s.t_pin))
			{
				if (s.pin != null) _pin = new Pin(s.pin);
				else _pin = null;
				t_pin = s.t_pin;
				changes |= Field.Pin;
			}
			if (((s.t_procore != DateTime.MinValue) || !onlyChanges || check(Field.Procore)) && t_procore != s.t_procore)
			{
				if (s.procore != null) procore = new Procore(s.procore);
				else procore = null;
				t_procore = s.t_procore;
				changes |= Field.Procore;
			}

			if (((s.t_cde_links != DateTime.MinValue) || !onlyChanges || check(Field.CDELinks)) && t_cde_links != s.t_cde_links)
			{
				if (s.cde_links != null) _cde_links = new CDELinks(s.cde_links);
				else _cde_links = null;
				t_cde_links = s.t_cde_links;
				changes |= Field.CDELinks;
			}
			if (((s.t_prop != DateTime.MinValue) || !onlyChanges || check(Field.Prop)) && t_prop != s.t_prop)
			{
				if (s.prop != null) _prop = new Prop(s.prop);
				else _prop = null;
				t_prop = s.t_prop;
				changes |= Field.Prop;
			}
			if (((s.t_default_sheet != DateTime.MinValue) || !onlyChanges || check(Field.DefaultSheet)) && t_default_sheet != s.t_default_sheet)
			{
				if (s.default_sheet != null) _default_sheet = new DefaultSheet(s.default_sheet);
				else _default_sheet = null;
				t_default_sheet = s.t_default_sheet;
				changes |= Field.DefaultSheet;
			}

			// Comments are replaced only when includeComments is set and s.comments is non-null; a
			// null list leaves the cached comments as they were.
			if (includeComments)
			{
				if (s.comments != null)
				{
					cachedOrderComments = new List<Comment>(s.comments.Count);
					foreach (var c in s.comments) cachedOrderComments.Add(Comment.create(c));
				}
			}


			if (!onlyPublic)
			{
				// Under onlyChanges an incoming zero counter is treated as absent and does not
				// overwrite the local value.
				if (s.last_order_comments != 0 || !onlyChanges)
				{
					LastOrderComments = s.last_order_comments;
				}
				if (s.last_request_order_comments != 0 || !onlyChanges)
				{
					LastRequestOrderComments = s.last_request_order_comments;
				}
			}

			// commented and updated only move forward, taking the later of the two. Example: local
			// updated 10:05 and incoming 10:00 leaves 10:05.
			if (commented < s.commented) commented = s.commented;
			if (updated < s.updated) updated = s.updated;

			return changes;
		}

		/// <summary>
		/// Writes every scalar and timestamp unconditionally. Nested objects are cloned through
		/// create only when non-null; for most of them a null local value leaves the SMarker field
		/// as it was, but internal_properties and pin are set to null explicitly.
		/// </summary>
		public void to(SMarker s)
		{
			s.id = Id;
			s.author = Author;
			s.db_id = db_id;
			s.GUID = GUID;
			s.version = Version;
			// update_guid is called after GUID and version are assigned.
			s.update_guid();
			s.created = Created;
			MarkerAPI.BindTransform bind;
			// The transform is computed from the current bind3d and used for the camera, section
			// cut and sheet output below.
			var vaildBind = api.GetBindTransform(bind3d, out bind);
			if (bind3d != null) s.bind3d = bind3d.create();
			if (Camera != null) s.camera = Camera.create(vaildBind, bind);
			s.t_camera = t_Camera;
			s._t_bind3d = t_bind3d;
			if (snapshot != null) s.snapshot = snapshot.create();
			s.t_snapshot = t_snapshot;
			s.selections = getSelections();
			s.t_selections = t_Selections;
			s.selection_names = getSelectionNames();
			s.t_selection_names = t_SelectionNames;
			s.visual_operations = getVisualOperations();
			s.t_visual_operations = t_visual_operations;
			s.sectioncuts = getSectioncuts(vaildBind, bind);
			s.t_sectioncuts = t_Sectioncuts;
			if (sheet != null) s.sheet = sheet.create(vaildBind, bind);
			s.t_sheet = t_sheet;
			if (compare_sheet != null) s.compare_sheet = compare_sheet.create();
			s.t_compare_sheet = t_compare_sheet;
			if (clash != null) s.clash = clash.create();
			s.t_clash = t_clash;
			if (rclash != null) s.rclash = rclash.create();
			s.t_rclash = t_rclash;
			if (visSelect != null) s.vis_select = visSelect.create();
			s.t_vis_select = t_visSelect;
			if (colorSelect != null) s.color_select = colorSelect.create();
			s.t_color_select = t_colorSelect;
			if (phaseSelect != null) s.phase_select = phaseSelect.create();
			s.t_phase_select = t_phaseSelect;
			s.unread = Unread;
			s.unread_comments = UnreadComments;
			s.reporter = reporter;
			s.t_reporter = t_Reporter;
			s.markups = getMarkups();
			s.t_markups = t_Markups;
			s.markups_comment_GUID = MarkupsCommentGUID;
			// update_markup_guid is called after both the markups and their comment GUID have been
			// written.
			s.update_markup_guid();
			s.title = title;
			s.t_title = t_Title;
			s.status = (SMarker.StatusEnum)status;
			s.status_auto = status_auto;
			s.t_status = t_Status;
			// Custom status and type are stored locally by name and turned back into GUIDs through
			// the api.Custom name lookups.
			s.custom_status_GUID = api.Custom.StatusByName[customStatusName].GUID;
            s.custom_type_GUID = api.Custom.TypeByName[customTypeName].GUID;
            s.t_custom_type = t_CustomType;
            s.priority = (SMarker.PriorityEnum)priority;
			s.t_priority = t_Priority;
			s.assigned = assigned;
			s.t_assigned = t_Assigned;
			if (watchers != null) { s.watchers = new List<string>(watchers.Count); foreach (var w in watchers) s.watchers.Add(w); }
			s.t_watchers = t_Watchers;
			s.visibility = (SMarker.VisibilityEnum)visibility;
			s.t_visibility = t_Visibility;
			if (tags != null) { s.tags = new List<string>(tags.Count); foreach (var t in tags) s.tags.Add(t); }
			s.t_tags = t_Tags;
			s.deadline = deadline;
			s.t_deadline = t_Deadline;
			if (internal_properties != null) s.internal_properties = new SMarker.InternalProperties(internal_properties);
			else s.internal_properties = null;
			s.t_internal_properties = t_internal_properties;
			s.stamp_color = stampColor;
			s.t_stamp_color = t_StampColor;
			s.stamp_abbr = stampAbbr;
			s.t_stamp_abbr = t_StampAbbr;
			s.stamp_scale = stampScale;
			s.t_stamp_scale = t_StampScale;
			if (pin != null) s.pin = _pin.create();
			else s.pin = null;
			s.t_pin = t_pin;
			if (procore != null) s.procore = procore.create();
			s.t_procore = t_procore;
			if (cde_links != null) s.cde_links = cde_links.create();
			s.t_cde_links = t_cde_links;
			// prop is written by handing over internal_body directly, not through a create copy.
			if (prop != null) s.prop = prop.internal_body;
			s.t_prop = t_prop;
			if (default_sheet != null) s.default_sheet = default_sheet.create();
			s.t_default_sheet = t_default_sheet;
			s.last_order_comments = LastOrderComments;
			s.last_request_order_comments = LastRequestOrderComments;
			s.updated = updated;
			s.commented = commented;
		}

		/// <summary>
		/// Clamps _new to no later than _cur, then tests whether it is at or after _prev. Example:
		/// new 12:00, cur 11:00, prev 11:30 clamps to 11:00, which is before 11:30, so the result
		/// is false.
		/// </summary>
		public bool GTE(DateTime _new, DateTime _prev, DateTime _cur)
		{
			if (_new > _cur) _new = _cur;
			return _new >= _prev;
		}
	}
}
