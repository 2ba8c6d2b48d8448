/*
 * Finds, caches and downloads marker files (attachments, snapshots, visual-operation files and CDE
 * link content), rebuilds past marker states from the comment history, and applies marker
 * operations that arrive locally or remotely. For snapshots, the public SnapshotDownloadAsync
 * overloads pick which Marker.Snapshot applies: the current one, or one kept in a DiffComment's
 * Prev. The private snapshotDownloadAsync then returns the cached file or downloads it into the
 * cache path. The obsolete callback methods run the async versions through AppOp.Exec.Project and
 * pass the result to the callback, logging anything the callback throws. RemoteMarkerOperation
 * reduces an incoming operation and queues it while a sync runs; otherwise it hands it to
 * endOperation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace vim {
    public partial class MarkerAPI {

		/*======================================================================================*/
		// public access functions: attachments
		[Obsolete("Use AttachmentDownloadAsync")]
		public async void RequestAttachment(Marker marker, Marker.BaseAttachmentComment attachment, bool small, Action<amazon.lib.ResultInfo, string> answer) {
			// Without a project the callback gets UnexpectedError and no path. Every callback call
			// is wrapped in try/catch because this method is async void, so an exception escaping
			// it could not be caught by the caller.
			if (project == null) {
				if (answer != null) {
					try { answer(new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, null, null), null); }
					catch (Exception e) { amazon.lib.Log.Write(e.ToString()); }
} return;}

			(amazon.lib.ResultInfo resInfo, string path) = await AppOp.Exec.Project("RequestAttachment",
				ctx => AttachmentDownloadAsync(ctx, null, marker, attachment, small),
				ex => (amazon.lib.ResultInfo.FromException(ex), null)
			);

			// A null callback means the result is simply dropped after the download has run.
			if (answer != null) {
				try { answer(resInfo, path); }
				catch (Exception e) { amazon.lib.Log.Write(e.ToString()); }
}		}


		/// <summary>
		/// Downloads the marker's current snapshot. A missing project, marker or snapshot gives
		/// UnexpectedError with null path and file name and type 0.
		/// </summary>
		public async Task<(amazon.lib.ResultInfo res, string path, string fileName, int sub_markups_type)> SnapshotDownloadAsync(AppOp.Context ctx, AppOp.IProgressReporter pr, Marker marker, bool small) {
			if (project == null || marker == null || marker.snapshot == null) return (new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, null, null), null, null, 0);
			return await snapshotDownloadAsync(ctx, pr, marker, marker.snapshot, small).ConfigureAwait(false);
		}

		/// <summary>
		/// Finds the snapshot shown at a given comment. It first looks backwards from the comment
		/// for the nearest MarkupsComment, whose sub_markups names the snapshot file. If there is
		/// none, it looks forwards for the first DiffComment that replaced the snapshot and uses
		/// the snapshot it replaced. Otherwise it falls back to the current snapshot.
		/// </summary>
		public async Task<(amazon.lib.ResultInfo res, string path, string fileName, int sub_markups_type)> SnapshotDownloadAsync(AppOp.Context ctx, AppOp.IProgressReporter pr, Marker marker, Marker.Comment comment, bool small) {
			if (project == null || marker == null || comment == null) return (new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, null, null), null, null, 0);

			var comments = marker.orderComments;
			var indx = comments.FindIndex(c => c.GUID == comment.GUID);
			// The comment must belong to this marker's ordered comment list.
			if (indx == -1) return (new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, null, null), null, null, 0);

			// find in past:
			for (var i=indx; i>=0; i--) {
				var c = comments[i];
				if (c is Marker.MarkupsComment) {
					var markupsComment = (c as Marker.MarkupsComment);
					var sub_markups = markupsComment.sub_markups;
					// An empty sub_markups stands for the file name "snapshot.png".
					if (string.IsNullOrEmpty(sub_markups)) sub_markups = "snapshot.png";

					if (marker.snapshot != null && string.Equals(marker.snapshot.Filename, sub_markups))
						return await snapshotDownloadAsync(ctx, pr, marker, marker.snapshot, small).ConfigureAwait(false);

					// Searches the whole list, not only comments before indx, and takes the first
					// DiffComment whose previous snapshot has the wanted file name.
					foreach (var _c in comments)
						if (_c is Marker.DiffComment) {
							var dc = (_c as Marker.DiffComment);
							if ((dc.Fields & Marker.Field.Snapshot) != 0 && dc.Prev != null && dc.Prev.snapshot != null && string.Equals(dc.Prev.snapshot.Filename, sub_markups))
								return await snapshotDownloadAsync(ctx, pr, marker, dc.Prev.snapshot, small).ConfigureAwait(false);
}
					// A markups comment was found but no snapshot carries its file name. The
					// search stops here and does not go on to the forward or default steps.
					return (new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, null, null), null, null, 0);	// no snapshot, show no snapshot...
}	}

			// find in future:
			for (var i=indx; i<comments.Count; i++) {
				var c = comments[i];
				if (c is Marker.DiffComment) {
					var dc = (c as Marker.DiffComment);
					if ((dc.Fields & Marker.Field.Snapshot) != 0 && dc.Prev != null && dc.Prev.snapshot != null)
						return await snapshotDownloadAsync(ctx, pr, marker, dc.Prev.snapshot, small).ConfigureAwait(false);
}	}

			// find as default:
			if (marker.snapshot != null) return await snapshotDownloadAsync(ctx, pr, marker, marker.snapshot, small).ConfigureAwait(false);

			// Reached only when the current snapshot is null.
			return (new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, null, null), null, null, 0);
		}


		private async Task<(amazon.lib.ResultInfo res, string path, string fileName, int sub_markups_type)> snapshotDownloadAsync(AppOp.Context ctx, AppOp.IProgressReporter pr, Marker marker, Marker.Snapshot snapshot, bool small) {
			if (project == null || marker == null || snapshot == null) return (new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, null, null), null, null, 0);

			// GetSnapshotFile sets full_path on a miss too, and that path becomes the download
			// target, so a successful download fills the cache.
			if (cache.GetSnapshotFile(marker, snapshot, small, out string full_path)) return (amazon.lib.ResultInfo.Ok, full_path, snapshot.Filename, snapshot.sub_markups_type);

			/*---*/ if (HostApp.textureMax2048 && snapshot.Links.Original != null && !small) { // try load big
					// With HostApp.textureMax2048 set and a full-size request, the "_2048x2048"
					// variant of the original link is tried first.
					var res = await web.DownloadFileAsync(ctx, pr, project, snapshot.Links.Original + "_2048x2048", full_path).ConfigureAwait(false);
					// Falls back to the plain original link on any failure except user cancel or
					// Forbidden; those results are returned as they are.
					if (!res.IsOk && !res.IsUserCancel && res.res != amazon.lib.Result.Forbidden) res = await web.DownloadFileAsync(ctx, pr, project, snapshot.Links.Original, full_path).ConfigureAwait(false);
					// On failure the path is null, but the file name and sub_markups_type are
					// still returned.
					return (res, res.IsOk ? full_path : null, snapshot.Filename, snapshot.sub_markups_type);

			} else {
					// This branch downloads Links.Original whether small is true or false.
					var res = await web.DownloadFileAsync(ctx, pr, project, snapshot.Links.Original, full_path).ConfigureAwait(false);
					return (res, res.IsOk ? full_path : null, snapshot.Filename, snapshot.sub_markups_type);
	} }


		/// <summary>
		/// Callback wrapper for the current-snapshot download; the callback receives result, path,
		/// file name and sub_markups_type.
		/// </summary>
		[Obsolete("Use SnapshotDownloadAsync")]
		public async void RequestSnapshot(Marker marker, bool small, Action<amazon.lib.ResultInfo, string, string, int> answer) {
			if (project == null || marker == null || marker.snapshot == null) {
				if (answer != null) {
					try { answer(new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, null, null), null, null, 0); }
					catch (Exception e) { amazon.lib.Log.Write(e.ToString()); }
} return;}

			(amazon.lib.ResultInfo res, string path, string fileName, int sub_markups_type) = await AppOp.Exec.Project("RequestSnapshot",
				ctx => SnapshotDownloadAsync(ctx, null, marker, small),
				ex => (amazon.lib.ResultInfo.FromException(ex), null, null, 0)
			);

			if (answer != null) {
				try { answer(res, path, fileName, sub_markups_type); }
				catch (Exception e) { amazon.lib.Log.Write(e.ToString()); }
}		}

		/// <summary>
		/// Callback wrapper for the comment-based snapshot lookup; it follows the same error and
		/// callback pattern.
		/// </summary>
		[Obsolete("Use SnapshotDownloadAsync")]
		public async void RequestSnapshot(Marker marker, Marker.Comment comment, bool small, Action<amazon.lib.ResultInfo, string, string, int> answer, ralveto.ProgressAsyncInterface progress = null) {
			if (project == null || marker == null || comment == null) {
				if (answer != null) {
					try { answer(new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, null, null), null, null, 0); }
					catch (Exception e) { amazon.lib.Log.Write(e.ToString()); }
} return;}

			(amazon.lib.ResultInfo res, string path, string fileName, int sub_markups_type) = await AppOp.Exec.Project("RequestSnapshot",
				ctx => SnapshotDownloadAsync(ctx, null, marker, comment, small),
				ex => (amazon.lib.ResultInfo.FromException(ex), null, null, 0)
			);

			if (answer != null) {
				try { answer(res, path, fileName, sub_markups_type); }
				catch (Exception e) { amazon.lib.Log.Write(e.ToString()); }
}		}


		/// <summary>
		/// Returns the cached visual-operations file. On a miss, only cloud projects download it,
		/// from the project path "markers/{file_name}". Other projects get IOError because the file
		/// has no other source.
		/// </summary>
		public async Task<(amazon.lib.ResultInfo res, string path)> VisualOperationsDownloadAsync(AppOp.Context ctx, AppOp.IProgressReporter pr, Marker marker, SMarker.VisualOperations vo) {
			if (projectReference == null || marker == null || vo == null || string.IsNullOrEmpty(vo.file_name)) return (new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, null, null), null);
			if (!cache.GetVOFile(marker, vo, out var full_path)) {
				if (projectReference.IsCloudProject()) {
					var res = await web.DownloadProjectFileAsync(ctx, pr, project, $"markers/{vo.file_name}", full_path).ConfigureAwait(false);
					return (res, res.IsOk ? full_path : null);
				} else {
					return (new amazon.lib.ResultInfo(amazon.lib.Result.IOError, "Visual Operations File not found"), null);
			}	}
			else return (amazon.lib.ResultInfo.Ok, full_path);
		}


		/// <summary>
		/// Passes straight to project.RequestContentAsync, including max_size (-1 by default). A
		/// disposed project is turned away before the call.
		/// </summary>
		public async Task<(amazon.lib.ResultInfo res, string path, ralveto.Project.CDEsCache.FileExt fext)> CDELinkDownloadAsync(AppOp.Context ctx, AppOp.IProgressReporter pr, Marker.CDELink link, ralveto.Project.CDELink.FileDownloadSrc src, long max_size = -1) {
			if (project == null || project.IsDisposed || link == null) return (new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, null, null), null, null);
			return await project.RequestContentAsync(ctx, pr, link, src, max_size).ConfigureAwait(false);
		}


		/*======================================================================================*/


		public Marker GetState(Marker marker, Marker.Comment comment, out Marker.Comment realComment, List<SMarker.Comment> comments = null) {
			// Rebuilds the marker as it stood at the given comment, or at its initial state when
			// comment is null. realComment starts as the requested comment and may be switched to
			// the following markups comment.
			realComment = comment;
			if (projectReference == null || marker == null) return null;
			// Only markers present in markersMap can be rebuilt.
			if (!markersMap.ContainsKey(marker.GUID)) return null;

			// Callers can pass a comment list; otherwise it is read from the cache.
			if (comments == null) comments = cache.GetComments(marker.GUID);

			// indx stays -1 for a null comment, so the rollback loop below undoes every
			// Differences comment in the list.
			var indx = -1; 
			if (comment != null) {
				for (var i=0; i<comments.Count; i++) if (comments[i].GUID == comment.GUID) { indx = i; break; }
				if (indx == -1) return null;
			}


			// res is built from marker.create() and then rolled back field by field.
			var res = marker.create();
			Func< Marker.Field, Marker.Field, bool > chk = (diff, field) => (diff & field) != 0;

			// restore from previous comments if needed:
			for (var i = comments.Count-1; i>indx; i--) {
				var c = comments[i];
				if (c.type == SMarker.Comment.CommentType.Differences) {
					var diff = c.differences;
					if (chk (diff, Marker.Field.Reporter))				res.reporter = c.prev_marker.reporter;
					if (chk (diff, Marker.Field.Title))					res.title = c.prev_marker.title;
					// Status and custom status both restore status_auto along with them.
					if (chk (diff, Marker.Field.Status))				{res.status = c.prev_marker.status; res.status_auto = c.prev_marker.status_auto;}
					if (chk (diff, Marker.Field.CustomStatus))			{res.custom_status_GUID = c.prev_marker.custom_status_GUID; res.status_auto = c.prev_marker.status_auto;}
					if (chk (diff, Marker.Field.CustomType))			res.custom_type_GUID = c.prev_marker.custom_type_GUID;
					if (chk (diff, Marker.Field.Priority))				res.priority = c.prev_marker.priority;
					if (chk (diff, Marker.Field.Watchers))				res.watchers = c.prev_marker.watchers;
					if (chk (diff, Marker.Field.Visibility))			res.visibility = c.prev_marker.visibility;
					if (chk (diff, Marker.Field.Tags))					res.tags = c.prev_marker.tags;
					if (chk (diff, Marker.Field.Deadline))				res.deadline = c.prev_marker.deadline;
					if (chk (diff, Marker.Field.Assigned))				res.assigned = c.prev_marker.assigned;
					if (chk (diff, Marker.Field.Camera))				res.camera = c.prev_marker.camera;
					if (chk (diff, Marker.Field.Bind3d))				res.bind3d = c.prev_marker.bind3d;
					if (chk (diff, Marker.Field.Snapshot))				res.snapshot = c.prev_marker.snapshot;
					if (chk (diff, Marker.Field.Selections))			res.selections = c.prev_marker.selections;
					if (chk (diff, Marker.Field.SelectionNames))		res.selection_names = c.prev_marker.selection_names;
					if (chk (diff, Marker.Field.VisualOperations))		res.visual_operations = c.prev_marker.visual_operations;
					if (chk (diff, Marker.Field.Sectioncuts))			res.sectioncuts = c.prev_marker.sectioncuts;
					if (chk (diff, Marker.Field.Sheet))					res.sheet = c.prev_marker.sheet;
					if (chk (diff, Marker.Field.CompareSheet))			res.compare_sheet = c.prev_marker.compare_sheet;
					if (chk (diff, Marker.Field.Clash))					res.clash = c.prev_marker.clash;
					if (chk (diff, Marker.Field.RClash))				res.rclash = c.prev_marker.rclash;
					if (chk (diff, Marker.Field.VisSelect))				res.vis_select = c.prev_marker.vis_select;
					if (chk (diff, Marker.Field.ColorSelect))			res.color_select = c.prev_marker.color_select;
					if (chk (diff, Marker.Field.PhaseSelect))			res.phase_select = c.prev_marker.phase_select;
					if (chk (diff, Marker.Field.InternalProperties))	res.internal_properties = c.prev_marker.internal_properties;
					if (chk (diff, Marker.Field.StampColor))			res.stamp_color = c.prev_marker.stamp_color;
					if (chk (diff, Marker.Field.StampAbbr))				res.stamp_abbr = c.prev_marker.stamp_abbr;
					if (chk (diff, Marker.Field.StampScale))			res.stamp_scale = c.prev_marker.stamp_scale;
					if (chk (diff, Marker.Field.Pin))					res.pin = c.prev_marker.pin;
					if (chk (diff, Marker.Field.Procore))				res.procore = c.prev_marker.procore;
					if (chk (diff, Marker.Field.CDELinks))				res.cde_links = c.prev_marker.cde_links;
					if (chk (diff, Marker.Field.Prop))					res.prop = c.prev_marker.prop;
					if (chk (diff, Marker.Field.DefaultSheet))			res.default_sheet = c.prev_marker.default_sheet;
							}	}


			/*--*/ if (comment is Marker.DiffComment && indx+1 < comments.Count) {
				// A diff that changes camera, snapshot or sheet is treated as shown with the
				// markups comment directly after it, if there is one. That markups comment becomes
				// realComment, and the rebuilt marker returns early.
				var dc = (comment as Marker.DiffComment);
				if ((dc.Fields & (Marker.Field.Camera | Marker.Field.Snapshot | Marker.Field.Sheet)) != 0) {
					var c = comments[indx+1];
					if (c.type == SMarker.Comment.CommentType.Markups) {
						res.markups = c.markups;
						res.markups_comment_guid = c.guid;
						res.markups_comment_GUID = c.GUID;
						realComment = Marker.Comment.create(comments[indx+1]);
						return new Marker(res, false, true); // createForState
			}	}	}

			// Otherwise the markups come from the nearest Markups comment at or before the target.
			// For a null comment they come from the first Markups comment in the list.
			if (comment != null) {
					for (var i=indx; i>=0; i--) {
					var c = comments[i];
					if (c.type == SMarker.Comment.CommentType.Markups) {
							res.markups = c.markups;
							res.markups_comment_guid = c.guid;
							res.markups_comment_GUID = c.GUID;
							break;
			}	}	} else {
					foreach (var c in comments)
					if (c.type == SMarker.Comment.CommentType.Markups) {
							res.markups = c.markups;
							res.markups_comment_guid = c.guid;
							res.markups_comment_GUID = c.GUID;
							break;
			}	}

			// Both return paths build the result with the same Marker(res, false, true)
			// constructor.
			return new Marker(res, false, true); // createForState
		}


		/// <summary>
		/// Returns the union of fields changed by comments after the earlier comment and up to and
		/// including the later one. Argument order does not matter, and equal or unknown comments
		/// give None. Example: indices 2 and 5 scan comments 3, 4 and 5. A Markups comment adds
		/// Field.Markups.
		/// </summary>
		public Marker.Field GetChanges(Marker marker, Marker.Comment c0, Marker.Comment c1) {
			if (projectReference == null || marker == null || c0 == null || c1 == null || c0.GUID == c1.GUID) return Marker.Field.None;
			if (!markersMap.ContainsKey(marker.GUID)) return Marker.Field.None;
			var comments = marker.orderComments;

			var i0 = comments.FindIndex(c => c.GUID == c0.GUID);
			var i1 = comments.FindIndex(c => c.GUID == c1.GUID);
			if (i0 == -1 || i1 == -1) return Marker.Field.None;
			if (i0 > i1) { var i = i0; i0 = i1; i1 = i; }
			Marker.Field res = Marker.Field.None;
			for (var i=i0+1; i<=i1; i++) {
				var c = comments[i];
				/*--*/ if (c is Marker.DiffComment) res |= (c as Marker.DiffComment).Fields;
				else if (c is Marker.MarkupsComment) res |= Marker.Field.Markups;
			}
			return res;
		}


		/*======================================================================================*/



		private void beginOperation(SMarkerOperation op, SMarker cache_marker = null) {
			// The operation is stamped with the clock-adjusted time before the local cache applies
			// it.
			op.created = ralveto.Utils.NowWithLocalClockOffset;

			// local cache
			cache.OperationExec(op, cache_marker);
			// Image streams are disposed only after the cache step, which receives the operation
			// with its data still attached.
			disposeStreams(op);

			// Only cloud projects start uploading, beginning at step 0.
			if (projectReference.IsCloudProject()) uploadStep(0);
		}

		private void disposeStreams(SMarkerOperation op) {
			// Add and Change operations carry snapshot streams, and AddComments operations carry a
			// stream pair per comment. Dispose errors are ignored, and the fields are set to null
			// so a second call skips them.
			if ((op.code == SMarkerOperation.Code.Add || op.code == SMarkerOperation.Code.Change) && op.in_marker != null && op.in_marker.snapshot != null) {
				if(op.in_marker.snapshot.data_original != null) {
					try { op.in_marker.snapshot.data_original.Dispose(); } catch {}
					op.in_marker.snapshot.data_original = null;}
				if(op.in_marker.snapshot.data_small != null) {
					try { op.in_marker.snapshot.data_small.Dispose(); } catch {}
					op.in_marker.snapshot.data_small = null;}
}			if (op.code == SMarkerOperation.Code.AddComments && op.in_comments != null)
				foreach (var c in op.in_comments) {
					if(c.data_original != null) {
						try { c.data_original.Dispose(); } catch {}
						c.data_original = null;}
					if(c.data_small != null) {
						try { c.data_small.Dispose(); } catch {}
						c.data_small = null;}
}		}



		/*======================================================================================*/
		public void RemoteUpdateWorkflowRelatedProps() {
			// Ignored without a project reference or when the API is read-only.
			if (projectReference == null || IsReadOnly()) return;

			// The flag is set before SyncList runs so that this sync picks up the request.
			syncList_requestUpdateWorkflowRelatedProps = true;
			SyncList(null, false, true);
		}

		public void RemoteMarkerOperation(SMarkerOperation op) {
			// Remote operations are dropped without a project reference or when the API is
			// read-only.
			if (projectReference == null || IsReadOnly()) return;

			// Marks the operation as remote for this project before it is routed.
			op.projectReference = projectReference;
			op.src = SMarkerOperation.Src.Remote;

			switch(op.code) {
				case SMarkerOperation.Code.AddTags:
				case SMarkerOperation.Code.EditTags:
				// Tag operations go straight to endOperationTags, without the reduction and
				// queueing below.
				case SMarkerOperation.Code.DelTags: endOperationTags(op);
													break;
				default:
					// Incoming data is dropped: in_marker shrinks to its identifiers plus the
					// local db_id, so only the out_* results are applied.
					op.in_comments = null;
					if (op.in_marker != null) {
						op.in_marker = new SMarker {
							GUID = op.in_marker.GUID,
							guid = op.in_marker.guid,
							};
						var m = GetLoaded(op.in_marker.GUID);
						if (m != null) op.in_marker.db_id = m.db_id;
					}
					if (op.out_marker != null) {
						// Invalid custom GUIDs stop the operation, and a refresh of
						// workflow-related properties is requested instead.
						if (!op.out_marker.IsValidCustomGuids()) {
							RemoteUpdateWorkflowRelatedProps();
							return;
						}

						var m = GetLoaded(op.out_marker.GUID);
						if (m != null) op.out_marker.db_id = m.db_id;

						op.out_marker.fromStorage();
					}
					if (op.out_comments != null) {
						foreach (var c in op.out_comments) {
							// One comment with invalid custom GUIDs on either side stops the whole
							// operation.
							if (c.prev_marker?.IsValidCustomGuids() == false || c.new_marker?.IsValidCustomGuids() == false) {
								RemoteUpdateWorkflowRelatedProps();
								return;
							}
							// invalid custom guids - need to update accessible workflow(s) (marker_operation docs in mobile cloud got without workflow/content updates)
						}

						SMarker.fromStorage(op.out_comments);
					}

					// While SyncList is running, operations are queued in cacheOpInExecSyncList
					// instead of being applied.
					if (syncList_executing) {
						// add to delayed cache operations list
						if (cacheOpInExecSyncList == null) cacheOpInExecSyncList = new List<SMarkerOperation>();
						cacheOpInExecSyncList.Add(op);
					} else {
						// add comments: check before
						if (op.code == SMarkerOperation.Code.AddComments) { // comments may be loaded too soon
							// AddComments for a marker that isn't loaded is dropped.
							if (op.in_marker == null) return; // never

							var m = GetLoaded(op.in_marker.GUID); // not need to load body
							if (m == null) return; // not needed 
							// While the marker is syncing its comments, the operation is queued on
							// the marker.
							if (m.IsExecSyncComments) {
								// just cache it up:
								if (m.cacheCommentsInExecSyncComments == null) m.cacheCommentsInExecSyncComments = new List<SMarkerOperation>();
								m.cacheCommentsInExecSyncComments.Add(op);
								return;
							}
							// When the comment list differs from the last requested one, the
							// comments are not applied. Only the unread count grows, by comments
							// from other users, and is saved to the body with a header change.
							// Example: 3 new comments, 1 by the current user, add 2.
							if (m.LastRequestOrderComments != m.LastOrderComments) {
								if (op.out_comments != null) {
									var count = 0;
									foreach (var comment in op.out_comments)
										if (!UserInfo.IsUserEmailSameAsCurrent(comment.author))
											count++;
									m.UnreadComments += count;

									var body = cache.GetBody(op.in_marker.GUID, op.in_marker.db_id);
									body.unread_comments += count;
									cache.SaveChangesBody(body);

									postOnMarkerChanged(m, Marker.Field.Header);
								}
								return;
						}	}

						// and cache and use it
						endOperation(amazon.lib.ResultInfo.Ok, op);
					}

					break;
			}
		}

		/// <summary>
		/// Wraps the result in SMarkerOperation.Result before the single-argument endOperation
		/// handles the operation.
		/// </summary>
		private void endOperation(amazon.lib.ResultInfo res, SMarkerOperation op) {
			op.result = new SMarkerOperation.Result(res);
			endOperation(op);
		}
    }
}
