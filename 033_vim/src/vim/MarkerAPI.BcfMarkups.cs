using amazon;
using amazon.lib;
using MindTouch.IO;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using ralveto;
using bcf30;
using Microsoft.IO;

namespace vim
{
	public partial class MarkerAPI
	{
		#region BCF
		/// <summary>
		/// Builds a new marker at version 1 from one topic. It returns the marker with the modified
		/// date, which stamps the title, type, status and the other fields.
		/// </summary>
		private (SMarker msm, DateTime curDate) bcf_create(BCFImportCustom importCustom, DateTime curDate, bcf.Folder folder)
		{
			SMarker msm = new SMarker();
			msm.GUID = Guid.NewGuid();
			msm.version = 1;

			//set issue date formats on our date formats
			DateTime created, modified;
			// Dates after curDate and missing dates are clamped to curDate, so an imported marker
			// never carries a time in the future or DateTime.MinValue.
			created = folder.markup.Topic.CreationDate.ToUniversalTime();
			if (created > curDate)
				created = curDate;
			if (created == DateTime.MinValue)
				created = curDate;

			if (folder.markup.Topic.ModifiedDateSpecified)
			{
				modified = folder.markup.Topic.ModifiedDate.ToUniversalTime();
				if (modified > curDate)
					modified = curDate;
				if (modified == DateTime.MinValue)
					modified = curDate;
			}
			else
			{
				// Without a modified date, every field carries the creation time.
				modified = created;
			}

			msm.created = created;
			msm.reporter = folder.markup.Topic.CreationAuthor;
			msm.t_reporter = created;
			// The modifying author, when present, replaces the creator as reporter, and the
			// reporter time moves with it.
			if (!string.IsNullOrEmpty(folder.markup.Topic.ModifiedAuthor))
			{
				msm.reporter = folder.markup.Topic.ModifiedAuthor;
				msm.t_reporter = modified;
			}
			if (string.IsNullOrEmpty(msm.reporter))
			{
				msm.reporter = UserInfo.CurrentUserEMail;
			}
			if (msm.t_reporter == DateTime.MinValue)
				msm.t_reporter = curDate;

			msm.title = folder.markup.Topic.Title;
			if (msm.title == null)
				msm.title = "";
			// The title is capped at 255 characters. When there is room, ": " and the description
			// are added. For example, a 200-character title leaves 255 - 200 - 2 = 53 characters
			// of description. With a 253 or 254 character title nothing is left, and the
			// description is dropped.
			int l = msm.title.Length;
			if (l > 255)
			{
				msm.title = msm.title.Substring(0, 255);
			}
			else
			{
				if (!string.IsNullOrEmpty(folder.markup.Topic.Description))
				{
					string t = folder.markup.Topic.Description;
					int l2 = t.Length;
					if (l + 2 + l2 > 255)
					{
						l2 = 255 - l - 2;
						if (l2 > 0)
							t = t.Substring(0, l2);
						else
							t = null;
					}
					if (t != null)
					{
						msm.title += ": " + t;
						// The description is stored as "desc" only as it appears in the title, so
						// it may be cut short.
						msm.InternalPropertySet("desc", t);
					}
				}
			}
			msm.t_title = modified;
			//ignore index folder.markup.Topic.Index

			msm.assigned = folder.markup.Topic.AssignedTo;
			// t_assigned is set only when the topic names an assignee; an empty string still
			// counts as named.
			if (msm.assigned != null)
				msm.t_assigned = modified;
			if (string.IsNullOrEmpty(msm.assigned))
			{
				msm.assigned = UserInfo.CurrentUserEMail;
			}
			if (msm.t_assigned == DateTime.MinValue)
				msm.t_assigned = curDate;

			//StageLabel - ignore
			if (folder.markup.Topic.DueDateSpecified)
			{
				msm.deadline = folder.markup.Topic.DueDate.ToUniversalTime();
				msm.t_deadline = modified;
			}

			// The folder name must be GUID text, or the Guid constructor throws.
			msm.InternalPropertySet("BcfGuid", new Guid(folder.Name));
			msm.t_internal_properties = created;

			//labels - not support

			//custom types from your implementation for Topic Type
			TypeStatus typeStatus = importCustom.Translate(folder.markup.Topic.TopicType ?? string.Empty, folder.markup.Topic.TopicStatus ?? string.Empty);
			// The indexer throws if the translated type or status name is missing from the custom
			// tables.
			msm.custom_type_GUID = Marker.api.Custom.TypeByName[typeStatus.Type].GUID;
			msm.t_custom_type = modified;
			//custom types from your implementation for Topic Status
			msm.custom_status_GUID = Marker.api.Custom.StatusByName[typeStatus.Status].GUID;
			msm.t_status = modified;

			if (!string.IsNullOrEmpty(folder.markup.Topic.Priority))
			{
				msm.priority = importCustom.TranslatePriority(folder.markup.Topic.Priority);
				msm.t_priority = modified;
			}

			// Called after all fields are set.
			msm.update_guid();

			return (msm, modified);
		}
		private List<object> bcf_orderComments(bcf.Folder folder)
		{
			List<Comment> comments = new List<Comment>();
			if (folder.markup.Topic.Comments != null)
			{
				for (int i = 0; i < folder.markup.Topic.Comments.Length; i++)
				{
					Comment c = folder.markup.Topic.Comments[i];
					if (c != null)
						comments.Add(c);
				}
			}
			// Comments are sorted oldest first so each viewpoint lands just before the first
			// comment that refers to it; null entries were dropped above so the comparison never
			// sees null.
			comments.Sort((a, b) => DateTime.Compare(a.Date, b.Date));

			Dictionary<string, ViewPoint> views = new Dictionary<string, ViewPoint>();
			if (folder.markup.Topic.Viewpoints != null && folder.markup.Topic.Viewpoints.Length > 0)
			{
				for (int i = 0; i < folder.markup.Topic.Viewpoints.Length; i++)
				{
					var v = folder.markup.Topic.Viewpoints[i];
					// Viewpoint GUIDs are kept unique: the first entry wins and later duplicates
					// are ignored.
					if (!views.ContainsKey(v.Guid))
						views.Add(v.Guid, v);
				}
			}
			List<object> order_comments = new List<object>();
			foreach (Comment c in comments)
			{
				// A viewpoint is emitted only once, before the earliest comment linked to it;
				// removing it from the map keeps later comments on the same view from adding it
				// again.
				string key = c.Viewpoint?.Guid;
				if (key != null && views.TryGetValue(key, out ViewPoint v))
				{
					order_comments.Add(v);
					views.Remove(key);
				}
				order_comments.Add(c);
			}
			// Viewpoints left here are linked to no comment and are placed by their index instead
			// of by date.
			if (views.Count > 0)
			{//ViewPoints which not link to any comments
				foreach (var v in views)
				{
					ViewPoint vp = v.Value;
					if (vp.IndexSpecified)
					{//pos by index
						int pos = -1;
						int pos_distance = 0;
						// Finds the already placed viewpoint with the smallest index greater than
						// this one and inserts in front of it. For example, with placed indexes 2
						// and 7, an index of 5 goes before 7; with no greater index it goes at the
						// end.
						for (int i = 0; i < order_comments.Count; i++)
						{
							ViewPoint vp2 = order_comments[i] as ViewPoint;
							if (vp2 != null)
							{
								if (vp2.IndexSpecified)
								{
									if (vp.Index < vp2.Index)
									{
										int distance = vp2.Index - vp.Index;
										if (pos == -1 || distance < pos_distance)
										{
											pos = i;
											pos_distance = distance;
										}
									}
								}
							}
						}
						if (pos != -1)
							order_comments.Insert(pos, vp);
						else
							order_comments.Add(vp);
					}
					else
					{
						order_comments.Add(vp);
					}
				}
			}
			return order_comments;
		}
		private async Task bcf_applyChangesAsync(bool adding, string file_name, Topic topic, Marker marker, SMarker s, List<Marker.Comment> comments, DateTime last_changes)
		{
			await Import(default, s, marker, topic, comments, last_changes, file_name, topic, adding); // stores the marker and replays its comments (MarkerAPI.UpdateAndOpenProject.cs)
			//Title, Assigned, Status/Labels, Type manual update, //Priority, Stage automatic
			if (topic.Title != s.title)
			{
				await marker.SetTitleAsync(topic.Title);
			}
			if (!string.Equals(s.reporter ?? "", topic.CreationAuthor ?? ""))
			{
				await marker.SetReporterAsync(topic.CreationAuthor);
			}
			if (!string.Equals(s.created.ToString(), topic.CreationDate.ToString()))
			{
				await marker.SetCreatedAsync(topic.CreationDate);
			}

			if (!string.Equals(s.assigned ?? "", topic.AssignedTo ?? ""))
			{
				await marker.SetAssignedAsync(topic.AssignedTo);
			}
			if (!string.Equals(s.assigned ?? "", topic.ModifiedAuthor ?? ""))
			{
				await marker.SetModifiedAuthor(topic.ModifiedAuthor);
			}
		}

		/// <summary>
		/// Reference fields are shared between the two markers, but the snapshot streams get fresh
		/// copies. Each source stream is rewound after copying so it can be read again.
		/// </summary>
		private void bcf_copyViewAndSnapshot(SMarker from, SMarker to)
		{
			to.bind3d = from.bind3d;
			to._t_bind3d = from._t_bind3d;
			to.camera = from.camera;
			to._t_camera = from._t_camera;
			to.selections = from.selections;
			to._t_selections = from._t_selections;
			to.sectioncuts = from.sectioncuts;
			to._t_sectioncuts = from._t_sectioncuts;
			to.snapshot = from.snapshot;
			to.t_snapshot = from.t_snapshot;
			to.internal_properties = new SMarker.InternalProperties(from.internal_properties);
			to.t_internal_properties = from.t_internal_properties;

			if (to.snapshot != null)
			{
				if (to.snapshot.data_original != null)
				{
					var m = new ChunkedMemoryStream();
					to.snapshot.data_original.CopyTo(m);
					to.snapshot.data_original.Position = 0;
					m.Position = 0;
					to.snapshot.data_original = m;
				}
				if (to.snapshot.data_small != null)
				{
					var m = new ChunkedMemoryStream();
					to.snapshot.data_small.CopyTo(m);
					to.snapshot.data_small.Position = 0;
					m.Position = 0;
					to.snapshot.data_small = m;
				}
			}
		}
		/// <summary>
		/// A viewpoint other than the first clears the camera, cuts, binding and snapshot, stamped
		/// with dateTime, so nothing carries over from the previous view.
		/// </summary>
		private async Task<ResultInfo> bcf_importViewpointAsync(IEnvBCF env, SMarker s, DateTime dateTime, Dictionary<string, VisualizationInfo> viewpoints, Dictionary<string, bcf.SnapShot> snapshots, ViewPoint viewpoint, bool first)
		{
			if (!first)
			{
				s.bind3d = null;
				s._t_bind3d = dateTime;
				s.camera = null;
				s._t_camera = dateTime;
				s.sectioncuts = null;
				s._t_sectioncuts = dateTime;
				s.snapshot = null;
				s._t_snapshot = dateTime;
			}
			if (viewpoint.Viewpoint != null)
			{
				if (viewpoints.TryGetValue(viewpoint.Viewpoint, out VisualizationInfo view))
				{
					ResultInfo res = await ImportBCFVisualInfoAsync(default, env, s, dateTime, view);
					if (!res.IsOk)
						return res;
				}
			}
			if (viewpoint.Snapshot != null)
			{
				if (snapshots.TryGetValue(viewpoint.Snapshot, out bcf.SnapShot snapshot))
				{
					// The snapshot is named "<viewpoint guid>.png", which the remove-count scan
					// parses back later.
					bcf_importSnapshot(s, dateTime, viewpoint.Guid + ".png", snapshot);
				}
			}
			return ResultInfo.Ok;
		}
#if false // repeat of MarkerAPI.ImportBCFVisualInfoAsync (MarkerAPI.BcfEnv.cs), which the call above uses
		private async Task<ResultInfo> bcf_importViewpointAsync(IEnvBCF env, SMarker s, DateTime dateTime, VisualizationInfo viewpoint)
		{
			if (viewpoint.SelectionSpecified)
			{
				List<string> l = new List<string>();
				// Selection IDs are read as IFC GUIDs for IFC projects and as authoring tool IDs
				// only when the originating system matches the schema type.
				string bim_schema_type = (MarkerAPI.IsIFC(projectReference) ? "IfcGUID" : "RevitUniqueID");
				foreach (var c in viewpoint.Components.Selection)
				{
					if (c.AuthoringToolId != null || c.IfcGuid != null)
					{
						if (c.IfcGuid != null && MarkerAPI.IsIFC(projectReference))
							l.Add(c.IfcGuid);
						else if (c.AuthoringToolId != null && bim_schema_type == c.OriginatingSystem)
							l.Add(c.AuthoringToolId);
					}
				}
				if (l.Count > 0)
				{
					// When there is a selection to translate, this returns right after the ID
					// translation, so clipping planes and cameras in the same view are not read.
					return await env.TranslateIDs(l, projectReference, bim_schema_type, (success, ids) =>
					{
						if (success)
						{
							var m = new SMarker.Selection();
							m.selections = ids;
							m.t_selections = dateTime;
							m.t_visible = dateTime;
							s.visual_operations = m;
						}
					});
				}
			}
			if (viewpoint.ClippingPlanes != null)
			{
				var m = new Marker.Plane(viewpoint.ClippingPlanes.Length);
				for (int i = 0; i < m.elements.Length; i++)
				{
					var c = viewpoint.ClippingPlanes[i];
					m.elements[i] = new Marker.Plane.Element()
					{
						is_x_locked = c.CrossSection.Y == 0 && c.CrossSection.Z == 0,
						is_y_locked = c.CrossSection.X == 0 && c.CrossSection.Z == 0,
						is_z_locked = c.CrossSection.X == 0 && c.CrossSection.Y == 0,
						position = new Marker.Plane.Vector3(-c.Location.X, -c.Location.Y, -c.Location.Z),
						direction = new Marker.Plane.Vector3(c.Direction.X, c.Direction.Y, c.Direction.Z)
					};
				}
				s.sectioncuts = m;
				s._t_sectioncuts = dateTime;
			}
			if (viewpoint.OrthogonalCamera != null)
			{
				s.camera = new Marker.CameraTransform(Marker.CameraTransform.Type.Orthographic,
					viewpoint.OrthogonalCamera.ViewToWorldScale,
					new Marker.Direction(viewpoint.OrthogonalCamera.CameraDirection.X, viewpoint.OrthogonalCamera.CameraDirection.Y, viewpoint.OrthogonalCamera.CameraDirection.Z),
					new Marker.Position(viewpoint.OrthogonalCamera.CameraViewPoint.X, viewpoint.OrthogonalCamera.CameraViewPoint.Y, viewpoint.OrthogonalCamera.CameraViewPoint.Z),
					null);
				s._t_camera = dateTime;
			}
			// When both cameras are present, the perspective camera is read last and replaces the
			// orthogonal one.
			if (viewpoint.PerspectiveCamera != null)
			{
				s.camera = new Marker.CameraTransform(Marker.CameraTransform.Type.Perspective,
					null,
					new Marker.Direction(viewpoint.PerspectiveCamera.CameraDirection.X, viewpoint.PerspectiveCamera.CameraDirection.Y, viewpoint.PerspectiveCamera.CameraDirection.Z),
					new Marker.Position(viewpoint.PerspectiveCamera.CameraViewPoint.X, viewpoint.PerspectiveCamera.CameraViewPoint.Y, viewpoint.PerspectiveCamera.CameraViewPoint.Z),
					viewpoint.PerspectiveCamera.FieldOfView);
				s._t_camera = dateTime;
			}
			return ResultInfo.Ok;
		}
#endif
		private void bcf_importSnapshot(SMarker s, DateTime dateTime, string filename, bcf.SnapShot snapshot)
		{
			s.snapshot = new SMarker.Snapshot();
			s.snapshot.filename = filename;
			s.snapshot.data_original = snapshot.stream;
			// The small image is 231 by 174 pixels. The source stream is rewound afterwards
			// because data_original shares that same stream.
			s.snapshot.data_small = Utils.CropAndResizePng(snapshot.stream, 231, 174);
			snapshot.stream.Position = 0;
			s._t_snapshot = dateTime;

			s.snapshot.sub_markups_type = 10;//markups_bin.VERSION - markup as png
		}
		/// <summary>
		/// Turns the marker's snapshot into a markups comment with copied streams and links the
		/// marker to that comment through both GUID forms. s.snapshot and its data_original must
		/// not be null.
		/// </summary>
		private Marker.MarkupsComment bcf_importMarkups(SMarker s, DateTime curDateTime)
		{
			SMarker.Comment cmt = new SMarker.Comment()
			{
				type = SMarker.Comment.CommentType.Markups,
				reporter = s.reporter,
				GUID = Guid.NewGuid(),
				created = curDateTime,
				filename = "snapshot",
				mime_type = Marker.BaseAttachmentComment.Mime[(MarkerAPI.IsPng(s.snapshot.data_original) ? 2 : 1)],
				size = s.snapshot.data_original.Length,
				sub_markups = s.snapshot.filename,
				sub_markups_type = s.snapshot.sub_markups_type
			};
			cmt.update_guid();
			ChunkedMemoryStream strm = new ChunkedMemoryStream();
			s.snapshot.data_original.CopyTo(strm);
			s.snapshot.data_original.Position = 0;
			strm.Position = 0;
			cmt.data_original = strm;

			if (s.snapshot.data_small != null)
			{
				strm = new ChunkedMemoryStream();
				s.snapshot.data_small.CopyTo(strm);
				s.snapshot.data_small.Position = 0;
				strm.Position = 0;
				cmt.data_small = strm;
			}

			s.markups = null;
			s.t_markups = curDateTime;
			s.markups_comment_guid = cmt.guid;
			s.markups_comment_GUID = cmt.GUID;

			Marker.MarkupsComment mc = new Marker.MarkupsComment();
			mc.from(cmt);
			return mc;
		}
		/// <summary>
		/// Copies into s only the view fields that differ from sm and records the old and new
		/// values in a differences comment. Internal properties are always marked as changed,
		/// because BcfViewGuid is set on every call.
		/// </summary>
		private Marker.DiffComment bcf_importDiff(SMarker s, SMarker sm, ViewPoint viewpoint, DateTime curDateTime)
		{
			SMarker.Comment diff = new SMarker.Comment()
			{
				type = SMarker.Comment.CommentType.Differences,
				differences = Marker.Field.None,
				prev_marker = new SMarker.Diff(),
				new_marker = new SMarker.Diff(),
				reporter = s.reporter,
				GUID = Guid.NewGuid(),
				created = curDateTime
			};
			diff.update_guid();

			if (!Marker.Bind3d.IsEquals(s.bind3d, sm.bind3d))
			{
				diff.prev_marker.bind3d = s.bind3d;
				diff.new_marker.bind3d = sm.bind3d;
				s.bind3d = sm.bind3d;
				s._t_bind3d = sm._t_bind3d;
				diff.differences |= Marker.Field.Bind3d;
			}
			if (!Marker.CameraTransform.IsEquals(s.camera, sm.camera))
			{
				diff.prev_marker.camera = s.camera;
				diff.new_marker.camera = sm.camera;
				s.camera = sm.camera;
				s._t_camera = sm._t_camera;
				diff.differences |= Marker.Field.Camera;
			}
			if (!SMarker.VisualOperations.IsEquals(s.visual_operations, sm.visual_operations))
			{
				diff.prev_marker.visual_operations = s.visual_operations;
				diff.new_marker.visual_operations = sm.visual_operations;
				s.visual_operations = sm.visual_operations;
				s.t_visual_operations = sm.t_visual_operations;
				diff.differences |= Marker.Field.VisualOperations;
			}
			if (!Marker.Plane.IsEquals(s.sectioncuts, sm.sectioncuts))
			{
				diff.prev_marker.sectioncuts = s.sectioncuts;
				diff.new_marker.sectioncuts = sm.sectioncuts;
				s.sectioncuts = sm.sectioncuts;
				s._t_sectioncuts = sm._t_sectioncuts;
				diff.differences |= Marker.Field.Sectioncuts;
			}
			if (!SMarker.Snapshot.IsEquals(s.snapshot, sm.snapshot))
			{
				diff.prev_marker.snapshot = s.snapshot;
				diff.new_marker.snapshot = sm.snapshot;
				s.snapshot = sm.snapshot;
				s._t_snapshot = sm._t_snapshot;
				diff.differences |= Marker.Field.Snapshot;
			}

			diff.prev_marker.internal_properties = new SMarker.InternalProperties(s.internal_properties);
			s.InternalPropertySet("BcfViewGuid", new Guid(viewpoint.Guid));
			diff.new_marker.internal_properties = new SMarker.InternalProperties(s.internal_properties);
			diff.differences |= Marker.Field.InternalProperties;

			Marker.DiffComment dc = new Marker.DiffComment();
			dc.from(diff);
			return dc;
		}
		private Marker.DiffComment bcf_importFirstDiff(Marker marker, SMarker s0_snapshot, Marker.MarkupsComment mc)
		{//change snapshot and internal_properties (first record is initial)
			SMarker.Comment diff = new SMarker.Comment()
			{
				type = SMarker.Comment.CommentType.Differences,
				differences = Marker.Field.None,
				prev_marker = new SMarker.Diff(),
				new_marker = new SMarker.Diff(),
				reporter = s0_snapshot.reporter,
				GUID = Guid.NewGuid(),
				created = mc.Created.Subtract(TimeSpan.FromTicks(1))
			};
			diff.update_guid();

			//apply changes
			if (marker.snapshot != null)
				diff.prev_marker.snapshot = marker.snapshot.create();
			diff.new_marker.snapshot = s0_snapshot.snapshot;
			diff.differences |= Marker.Field.Snapshot;

			if (marker.internal_properties != null)
				diff.prev_marker.internal_properties = new SMarker.InternalProperties(marker.internal_properties);
			diff.new_marker.internal_properties = new SMarker.InternalProperties(s0_snapshot.internal_properties);
			diff.differences |= Marker.Field.InternalProperties;

			Marker.DiffComment mc2 = new Marker.DiffComment();
			mc2.from(diff);
			return mc2;
		}
		/// <summary>
		/// Rewrites the first diff so that its previous side holds the state in sm, and adds any
		/// viewpoint field that either side ever set. A DateTime.MinValue time means that side
		/// never set the field.
		/// </summary>
		private void bcf_importUpdateFirstDiff(SMarker sm, SMarker s0_snapshot, Marker.DiffComment dc)
		{
			SMarker.Comment diff = dc.create();

			if ((diff.differences & Marker.Field.Bind3d) != 0)
			{
				diff.prev_marker.bind3d = sm.bind3d;
			}
			else if (s0_snapshot._t_bind3d != DateTime.MinValue || sm._t_bind3d != DateTime.MinValue)
			{
				diff.prev_marker.bind3d = sm.bind3d;
				diff.new_marker.bind3d = s0_snapshot.bind3d;
				diff.differences |= Marker.Field.Bind3d;
			}
			if ((diff.differences & Marker.Field.Camera) != 0)
			{
				diff.prev_marker.camera = sm.camera;
			}
			else if (s0_snapshot.t_camera != DateTime.MinValue || sm.t_camera != DateTime.MinValue)
			{
				diff.prev_marker.camera = sm.camera;
				diff.new_marker.camera = s0_snapshot.camera;
				diff.differences |= Marker.Field.Camera;
			}
			if ((diff.differences & Marker.Field.VisualOperations) != 0)
			{
				diff.prev_marker.visual_operations = sm.visual_operations;
			}
			else if (s0_snapshot.t_visual_operations != DateTime.MinValue || sm.t_visual_operations != DateTime.MinValue)
			{
				diff.prev_marker.visual_operations = sm.visual_operations;
				diff.new_marker.visual_operations = s0_snapshot.visual_operations;
				diff.differences |= Marker.Field.VisualOperations;
			}
			if ((diff.differences & Marker.Field.Sectioncuts) != 0)
			{
				diff.prev_marker.sectioncuts = sm.sectioncuts;
			}
			else if (s0_snapshot.t_sectioncuts != DateTime.MinValue || sm.t_sectioncuts != DateTime.MinValue)
			{
				diff.prev_marker.sectioncuts = sm.sectioncuts;
				diff.new_marker.sectioncuts = s0_snapshot.sectioncuts;
				diff.differences |= Marker.Field.Sectioncuts;
			}
			if ((diff.differences & Marker.Field.Snapshot) != 0)
			{
				diff.prev_marker.snapshot = sm.snapshot;
			}
			else if (s0_snapshot.t_snapshot != DateTime.MinValue || sm.t_snapshot != DateTime.MinValue)
			{
				diff.prev_marker.snapshot = sm.snapshot;
				diff.new_marker.snapshot = s0_snapshot.snapshot;
				diff.differences |= Marker.Field.Snapshot;
			}
			if ((diff.differences & Marker.Field.InternalProperties) != 0)
			{
				if (sm.internal_properties != null)
					diff.prev_marker.internal_properties = new SMarker.InternalProperties(sm.internal_properties);
				else
					diff.prev_marker.internal_properties = null;
			}
			else if (s0_snapshot.t_internal_properties != DateTime.MinValue || sm.t_internal_properties != DateTime.MinValue)
			{
				diff.prev_marker.internal_properties = sm.internal_properties;
				diff.new_marker.internal_properties = s0_snapshot.internal_properties;
				diff.differences |= Marker.Field.InternalProperties;
			}

			dc.from(diff);
		}
		/// <summary>
		/// Replays the first remove_count diffs onto s0_snapshot, field by field. Each field takes
		/// the diff's creation time, so the result is the state after those comments.
		/// </summary>
		private void bcf_importApplyDiff(SMarker s0_snapshot, List<Marker.Comment> comments, int remove_count)
		{
			for (int i = 0; i < remove_count; i++)
			{
				if (comments[i] is Marker.DiffComment diff)
				{
					SMarker.Comment c = diff.create();
					if ((c.differences & Marker.Field.Bind3d) != 0)
					{
						s0_snapshot.bind3d = c.new_marker.bind3d;
						s0_snapshot._t_bind3d = c.created;
					}
					if ((c.differences & Marker.Field.Camera) != 0)
					{
						s0_snapshot.camera = c.new_marker.camera;
						s0_snapshot.t_camera = c.created;
					}
					if ((c.differences & Marker.Field.VisualOperations) != 0)
					{
						s0_snapshot.visual_operations = c.new_marker.visual_operations;
						s0_snapshot.t_visual_operations = c.created;
					}
					if ((c.differences & Marker.Field.Sectioncuts) != 0)
					{
						s0_snapshot.sectioncuts = c.new_marker.sectioncuts;
						s0_snapshot.t_sectioncuts = c.created;
					}
					if ((c.differences & Marker.Field.InternalProperties) != 0)
					{
						s0_snapshot.internal_properties = c.new_marker.internal_properties;
						s0_snapshot.t_internal_properties = c.created;
					}
					if ((c.differences & Marker.Field.Snapshot) != 0)
					{
						s0_snapshot.snapshot = c.new_marker.snapshot;
						s0_snapshot.t_snapshot = c.created;
					}
				}
			}
		}
		/// <summary>
		/// Walks the existing comments from newest to oldest and returns how many of the oldest
		/// ones, counted from index 0, are already covered by this import. It returns the index of
		/// the newest match plus one, or 0 when nothing matches.
		/// </summary>
		private int bcf_remove_count(Marker marker, List<Marker.Comment> comments, List<Marker.Comment> orderComments)
		{// how old comments should be removed
			int remove_count = 0;
			for (int orderId = comments.Count - 1, orderPos = 0; orderId >= 0; orderId--)
			{
				Marker.Comment c = comments[orderId];
				if (c is Marker.DiffComment)
				{
					var dc = c as Marker.DiffComment;
					if (dc.New.InternalPropertyTryGet("BcfViewGuid", out Guid viewGuid))
					{
						if (marker.InternalPropertyTryGet("BcfViewGuid", out Guid mViewGuid))
						{
							if (viewGuid == mViewGuid)
							{//Found !!
								// The marker itself already shows this viewpoint, so everything up
								// to and including this comment counts as imported. Setting
								// orderPos to the list count makes the check below stop the outer
								// loop.
								orderPos = orderComments.Count;
								remove_count = orderId + 1;
								break;
							}
						}
						for (orderPos = orderComments.Count - 1; orderPos >= 0; orderPos--)
						{
							Marker.Comment c2 = orderComments[orderPos];
							if (viewGuid == c2.GUID)
							{//all changes after BCF snapshots
								remove_count = orderId + 1;
								break;
							}
							//check for bcf viewpoints that we alredy added
							if (c2 is Marker.DiffComment c2_diff)
							{
								if (c2_diff.New.InternalPropertyTryGet("BcfViewGuid", out mViewGuid))
								{
									if (viewGuid == mViewGuid)
									{
										remove_count = orderId + 1;
										break;
									}
								}
							}
							else if (c2 is Marker.MarkupsComment c2_markups)
							{
								if (viewGuid == c2.GUID)
								{
									remove_count = orderId + 1;
									break;
								}
							}
						}
						// orderPos stays at 0 or above only when the inner loop broke on a match;
						// a full inner scan leaves it at -1 and the outer search goes on to older
						// comments.
						if (orderPos >= 0)
							break;
					}
				}
				else if (c is Marker.TextComment)
				{//"BcfGuid" remove text comment
					var tc = c as Marker.TextComment;
					if (tc.InternalPropertyTryGet("BcfGuid", out Guid refid))
					{
						for (orderPos = orderComments.Count - 1; orderPos >= 0; orderPos--)
						{
							Marker.Comment c2 = orderComments[orderPos];
							if (refid == (c2 as Marker.Comment).GUID)
							{
								remove_count = orderId + 1;
								break;
							}
							if (c2.InternalPropertyTryGet("BcfGuid", out Guid refid2))
							{//Bcf comment[ guid ] equals markup.InternalProperties.BcfGuid[ id ]
								if (refid == refid2)
								{
									remove_count = orderId + 1;
									break;
								}
							}
						}
						if (orderPos >= 0)
							break;
					}
				}
				else if (c is Marker.MarkupsComment)
				{//markup014 guid == markup013 sub_markups
					Marker.MarkupsComment mc = c as Marker.MarkupsComment;
					Guid sub_markups = Guid.Empty;
					try
					{
						// sub_markups is built as "<viewpoint guid>.png", so the text before the
						// first dot is parsed as a GUID. Text without a dot, or that is not a
						// GUID, leaves Guid.Empty.
						sub_markups = new Guid(mc.sub_markups.Substring(0, mc.sub_markups.IndexOf('.')));
					}
					catch
					{
					}//ignore error
					for (orderPos = orderComments.Count - 1; orderPos >= 0; orderPos--)
					{
						Marker.Comment c2 = orderComments[orderPos];
						if (c2 is Marker.MarkupsComment)
						{
							var mc2 = c2 as Marker.MarkupsComment;
							if (string.Equals(mc.sub_markups, mc2.sub_markups) || mc2.GUID == sub_markups)
							{
								remove_count = orderId + 1;
								break;
							}
						}
						else if (c2 is Marker.DiffComment)
						{
							var dc2 = c2 as Marker.DiffComment;
							if (dc2.GUID == sub_markups)
							{
								remove_count = orderId + 1;
								break;
							}
							if (dc2.New.InternalPropertyTryGet("BcfViewGuid", out Guid viewGuid))
							{
								if (sub_markups == viewGuid)
								{
									remove_count = orderId + 1;
									break;
								}
							}
							if (dc2.Prev.InternalPropertyTryGet("BcfViewGuid", out viewGuid))
							{
								if (sub_markups == viewGuid)
								{
									remove_count = orderId + 1;
									break;
								}
							}
						}
					}

					// A markups comment whose name comes from bcf_nextGuid of the marker GUID also
					// counts as already imported.
					if (bcf_nextGuid(marker.GUID) == sub_markups)
					{
						remove_count = orderId + 1;
						break;
					}

					if (orderPos >= 0)
						break;
				}
			}

			return remove_count;
		}
		private Marker.TextComment bcf_importComment(Comment comment, DateTime curDateTime)
		{
			SMarker.Comment s = new SMarker.Comment()
			{
				type = SMarker.Comment.CommentType.Text,
				created = curDateTime,
				reporter = comment.Author,
				text = comment.Comment1
			};
			if (s.reporter == null)
				s.reporter = string.Empty;

			s.GUID = Guid.NewGuid();
			s.update_guid();

			Marker.TextComment nc = new Marker.TextComment("");
			nc.from(s);
			// comment.Guid must be GUID text, or this throws. An invalid viewpoint GUID is only
			// logged, and the comment is still returned.
			nc.InternalPropertySet("BcfGuid", new Guid(comment.Guid));

			if (comment.Viewpoint?.Guid != null)
			{
				try
				{
					nc.InternalPropertySet("BcfViewGuid", new Guid(comment.Viewpoint.Guid));
				}
				catch (Exception ex)
				{//.guid not valid
					Log.Write(ex.ToString());
				}
			}
			return nc;
		}
		private static List<string> bcf_importTags(string file_name, Topic topic)
		{
			// Every import is tagged with BCF_TAG and the file name; empty and repeated labels are
			// skipped.
			List<string> tags = new List<string>() { BCF_TAG, file_name };
			if (topic.Labels != null)
				tags.AddRange(topic.Labels.Where(t => !string.IsNullOrEmpty(t)).Distinct());
			return tags;
		}
		#endregion

		/// <summary>
		/// Runs on the calling thread; an exception from a handler is logged and not rethrown.
		/// </summary>
		private void sendOnProjectAfterLoad()
		{
			if (enable_events && OnProjectAfterLoad != null)
			{
				try
				{
					OnProjectAfterLoad();
				}
				catch (Exception ex)
				{
					Log.Write(ex.ToString());
				}
			}
		}
		public event Action OnProjectAfterLoad;

		private void sendOnProjectBeforeClose()
		{
			if (enable_events && OnProjectBeforeClose != null)
			{
				try
				{
					OnProjectBeforeClose();
				}
				catch (Exception ex)
				{
					Log.Write(ex.ToString());
				}
			}
		}
		public event Action OnProjectBeforeClose;

		private void postOnTeamChanged()
		{
			if (enable_events && OnTeamChanged != null)
			{
				// The project is captured at post time, so the queued handler is skipped if
				// another project is open by the time the main thread runs it.
				ProjectReference prjRef = projectReference;
				MainThreadActions.Add(() =>
				{
					if (prjRef == projectReference)
					{
						OnTeamChanged();
						TeamChangedCounter++;
					}
				});
			}
		}
		public event Action OnTeamChanged;

		private void postOnTagsChanged()
		{
			if (enable_events && OnTagsChanged != null)
			{
				ProjectReference prjRef = projectReference;
				MainThreadActions.Add(() =>
				{
					if (prjRef == projectReference)
					{
						OnTagsChanged();
						TagsChangedCounter++;
					}
				});
			}
		}
		public event Action OnTagsChanged;

		[Obsolete]
		public event Action<Marker.ClashProp> OnClashPropChanged;
		public event Action<Marker.PropEnum> OnPropChanged;

		void postOnPropChanged(Marker.PropEnum prop)
		{
			if (enable_events)
			{
				if (OnPropChanged != null)
				{
					ProjectReference prjRef = projectReference;
					MainThreadActions.Add(() =>
					{
						if (prjRef == projectReference)
						{
							OnPropChanged(prop);
						}
					});
				}
			}
		}
		void postAllOnPropChanged()
		{
			if (enable_events)
			{
				if (OnPropChanged != null)
				{
					// Raises one event for each of propsLists indexes 0 to 10 that has entries,
					// with the index cast to PropEnum.
					for (int i = 0; i < 11; i++)
					{
						if (propsLists[i].Count > 0)
							postOnPropChanged((Marker.PropEnum)i);
					}
				}
			}
		}

		public event Action OnClashesExistChanged;
		private void postOnClashesExistChanged()
		{
			if (enable_events && OnClashesExistChanged != null)
			{
				ProjectReference prjRef = projectReference;
				MainThreadActions.Add(() =>
				{
					if (prjRef == projectReference)
					{
						OnClashesExistChanged();
					}
				});
			}
		}

		public event Action OnPermissionsChanged;
		private void postOnPermissionsChanged()
		{
			if (enable_events && OnPermissionsChanged != null)
			{
				ProjectReference prjRef = projectReference;
				MainThreadActions.Add(() =>
				{
					if (prjRef == projectReference)
					{
						OnPermissionsChanged();
					}
				});
			}
		}

		public event Action OnWorkflowSynced;
		private void postOnWorkflowSynced()
		{
			if (enable_events && OnWorkflowSynced != null)
			{
				ProjectReference prjRef = projectReference;
				MainThreadActions.Add(() =>
				{
					if (prjRef == projectReference)
					{
						OnWorkflowSynced();
					}
				});
			}
		}

		public event Action OnMarkersSynced;
		private void postOnMarkersSynced()
		{
			if (enable_events && OnMarkersSynced != null)
			{
				ProjectReference prjRef = projectReference;
				MainThreadActions.Add(() =>
				{
					if (prjRef == projectReference)
					{
						OnMarkersSynced();
					}
				});
			}
		}

		public event Action<int, int> OnLogChanged;
		public int LastLogChangedCur { get; private set; }
		public int LastLogChangedMax { get; private set; }
		/// <summary>
		/// The last values are kept even with events disabled, so they can be read later; the
		/// handler runs on the caller's thread.
		/// </summary>
		protected internal void sendOnLogChanged(int cur, int max)
		{
			LastLogChangedCur = cur;
			LastLogChangedMax = max;
			if (enable_events)
			{
				if (OnLogChanged != null)
					OnLogChanged(cur, max);
			}
		}

		public event Action<ResultInfo, int> OnSyncList;

		public event Action<bool> OnUploading;
		private void postOnUploading()
		{
			if (enable_events)
			{
				Log.Write("Markers Uploading: {0}", uploading);
				if (OnUploading != null)
				{
					ProjectReference prjRef = projectReference;
					// The uploading state is copied now, so the handler gets the value from the
					// time of posting rather than from when it runs.
					bool up = uploading;
					MainThreadActions.Add(() =>
					{
						if (prjRef == projectReference)
						{
							OnUploading(up);
						}
					});
				}
			}
		}

		public event Action<List<Marker>> OnMarkersAdded;
		private void postOnMarkersAdded(List<Marker> list)
		{
			if (enable_events && OnMarkersAdded != null)
			{
				ProjectReference prjRef = projectReference;
				List<Marker> lst = null;
				// Markers in ignoreEvents are left out. When every marker is filtered, nothing is
				// queued.
				foreach (var m in list)
				{
					if (!ignoreEvents.ContainsKey(m.GUID))
					{
						if (lst == null)
							lst = new List<Marker>();
						lst.Add(m);
					}
				}
				if (lst != null)
					MainThreadActions.Add(() =>
					{
						if (prjRef == projectReference)
						{
							OnMarkersAdded(lst);
						}
					});
			}
		}

		public event Action<Marker, Marker.Field> OnMarkerChanged;
		private void postOnMarkerChanged(Marker m, Marker.Field changed)
		{
			if (enable_events && OnMarkerChanged != null && !ignoreEvents.ContainsKey(m.GUID))
			{
				ProjectReference prjRef = projectReference;
				MainThreadActions.Add(() =>
				{
					if (prjRef == projectReference)
					{
						OnMarkerChanged(m, changed);
					}
				});
			}
		}

		public event Action<Marker> OnMarkerDeleted;
	}
}
