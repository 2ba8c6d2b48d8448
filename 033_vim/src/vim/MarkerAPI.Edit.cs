/*
 * Handles the edit side of marker management: it validates snapshot and attachment streams, and it
 * creates, changes, deletes and marks markers and their comments as read. It also sends tag
 * requests and downloads attachments. Most public entry points follow the same order. They return
 * early when projectReference is null, check a permission through cache.IsEnable or
 * cache.IsEnableMarker, and update the local markersMap/markersList and marker fields. They then
 * build an SMarkerOperation and hand it to beginOperation. Rejected pieces (oversized streams,
 * tags the user may not create) are stripped from the marker and recorded with cache.ErrorsAdd, so
 * the rest of the edit still goes through. Snapshot and attachment streams are disposed on the
 * rejection paths, so callers should treat them as consumed.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ralveto;

namespace vim
{
	public partial class MarkerAPI
	{
		// Validate the size of the snapshot image or attach file
		ResultInfo checkSnapshotOrAttachLength(Stream stream, SMarkerOperation.Src src, bool test_exception = false)
		{
			// The result is Ok, WrongParameters for a missing or empty stream,
			// RequestEntityTooLarge for a stream above web.MAX_UPLOAD_SIZE(), or a result built
			// from any thrown exception. When test_exception is set, it returns UnexpectedError
			// before any check. Every caller uses a non-Ok result to drop the stream and record an
			// error operation, so this method itself never disposes anything.
			if (test_exception) return new ResultInfo(Result.UnexpectedError, "TEST EXCEPTION");
			try
			{
				if (stream == null)
				{
					// A null stream is accepted only for Import and ClashImport sources. Every
					// other source, including Regular and RClashImport, gets WrongParameters.
					if (src == SMarkerOperation.Src.ClashImport || src == SMarkerOperation.Src.Import)
						return ResultInfo.Ok; // Given the nature of creating issues from clashes that do not have snapshots, this is a reasonable allowance.
					Log.Write("MarkerAPI.checkSnapshotOrAttachLength: stream empty");
					return new ResultInfo(Result.WrongParameters, "Stream is empty");
				}
				// Length can throw on a stream that does not support seeking. The catch below
				// turns that into a ResultInfo, so callers always get a result back.
				long l = stream.Length;
				if (l == 0) {
					Log.Write("MarkerAPI.checkSnapshotOrAttachLength: stream lenght == 0");
					return new ResultInfo(Result.WrongParameters, "Stream lenght == 0");
				}
				// The comparison is strict. A stream exactly at the limit passes, and one byte
				// more is rejected.
				if (l > web.MAX_UPLOAD_SIZE())
				{
					Log.Write("MarkerAPI.checkSnapshotOrAttachLength: stream lenght {0} > {1}", l, web.MAX_UPLOAD_SIZE());
					return new ResultInfo(Result.RequestEntityTooLarge, String.Format("Stream lenght {0} > {1}",l,web.MAX_UPLOAD_SIZE()));
				}
				return ResultInfo.Ok;
			}
			catch (Exception ex)
			{
				Log.Write(ex.ToString());
				return ResultInfo.FromException(ex);
			}
		}

		// add marker
		public void Add(Marker marker)
		{
			// Uses the Regular source and ignores whether the marker was actually added.
			Add(marker, SMarkerOperation.Src.Regular);
		}

		public void Add(Marker marker, Marker.MarkupsComment markupsComment, SMarkerOperation.Src src = SMarkerOperation.Src.Regular)
		{
			if (projectReference == null) return;
			// The markups comment takes its GUID from the marker first. It is posted only if Add
			// succeeded, with checkWatcher on and updateMarkups off, so addComments does not run a
			// second Change for the markups.
			marker.updateMarkupsCommentGUID(markupsComment);
			if (Add(marker, src)) addComments(marker, new List<Marker.Comment>(1) { markupsComment }, true, src, false);
		}

		// Add a marker in the API
		// returns false if the marker was not added
		public bool Add(Marker marker, SMarkerOperation.Src src)
		{
			// Order matters here: permission, then snapshot validation, tag filtering, an optional
			// file upload, and the Add operation. Local registration happens just before that last
			// operation starts. A false return means the marker was not registered and no
			// operation was started.
			if (projectReference == null) return false;
			ResultInfo res;
			// Without CreateMarker permission the marker is refused. Its snapshot streams are
			// disposed and nulled here, so the caller must not read them afterwards.
			if (!cache.IsEnable(null, Marker.OP.CreateMarker, false, false))
			{
				if (marker.snapshot != null)
				{
					if (marker.snapshot.Data_original != null)
					{
						marker.snapshot.Data_original.Dispose();
						marker.snapshot.Data_original = null;
					}
					if (marker.snapshot.Data_small != null)
					{
						marker.snapshot.Data_small.Dispose();
						marker.snapshot.Data_small = null;
					}
				}
				return false;
			}
			if (marker.snapshot != null)
			{
				// An oversized or missing snapshot does not block the marker. The streams are
				// disposed, the snapshot is cleared, and an error operation tagged with the
				// Snapshot field is stored. The marker is then still added without an image.
				res = checkSnapshotOrAttachLength(marker.snapshot.Data_original, src);
				if (!res.IsOk)
				{
					if (marker.snapshot != null)
					{
						if (marker.snapshot.Data_original != null)
						{
							marker.snapshot.Data_original.Dispose();
							marker.snapshot.Data_original = null;
						}
						if (marker.snapshot.Data_small != null)
						{
							marker.snapshot.Data_small.Dispose();
							marker.snapshot.Data_small = null;
						}
						marker.clearSnapshot();
					}
					{
						// marker.create() runs after clearSnapshot, so the stored error operation
						// describes the marker as it will be uploaded, without the snapshot.
						var op = new SMarkerOperation
						{
							projectReference = projectReference,
							code = SMarkerOperation.Code.Add,
							in_marker = marker.create(),
							src = src,
							uploading_fields = (ulong)Marker.Field.Snapshot,
							result = new SMarkerOperation.Result(res),
						};
						cache.ErrorsAdd(op);
					}
				}
			}
			// For every source except ClashImport, a snapshot object with no original stream is
			// cleared, and any small stream is disposed. ClashImport keeps the snapshot object
			// even when it has no data.
			if (marker.snapshot != null && src != SMarkerOperation.Src.ClashImport)
			{
				if (marker.snapshot.Data_original == null)
				{
					if (marker.snapshot.Data_small != null)
					{
						marker.snapshot.Data_small.Dispose();
						marker.snapshot.Data_small = null;
					}
					marker.clearSnapshot();
				}
			}
			// With CreateTag permission, the marker's tags are passed to AddTags. Without it, only
			// tags already in tagsList survive. For example, with Tags [a, b] and only a known, b
			// is removed from the marker and a single AccessDenied error operation is recorded for
			// it.
			if (cache.IsEnable(null, Marker.OP.CreateTag, false, false))
			{
				AddTags(marker.Tags);
			}
			else
			{
				List<string> errors_tags = null;
				if (marker.Tags != null && marker.Tags.Count > 0)
				{
					for (int i = 0; i < marker.Tags.Count; ++i)
					{
						if (!tagsList.Contains(marker.Tags[i]))
						{
							if (errors_tags == null) errors_tags = new List<string>();
							errors_tags.Add(marker.Tags[i]);
						}
					}
				}
				if (errors_tags != null)
				{
					var op = new SMarkerOperation
					{
						projectReference = projectReference,
						code = SMarkerOperation.Code.Add,
						in_marker = marker.create(),
						src = src,
						uploading_fields = (ulong)Marker.Field.Tags,
						result = new SMarkerOperation.Result(new ResultInfo(Result.AccessDenied, "Create tags")),
					};
					cache.ErrorsAdd(op);
					// Unknown tags are collected first and removed afterwards, so the index loop
					// above never walks a list that is shrinking.
					foreach (var tag in errors_tags) marker.Tags.Remove(tag);
				}
			}
			// The visual operations are offered to the cache, keyed by the marker GUID, before
			// marker.create() builds the body that both operations below share.
			cache.trySaveToFile(marker.GUID.ToString(), marker.visual_operations, src);
			SMarker m = marker.create();
			// On cloud projects with a visual-operations file, a FileUpload operation is started
			// before the Add operation, and both carry the same SMarker instance m.
			if (projectReference.IsCloudProject() && marker.visual_operations != null && !String.IsNullOrEmpty(marker.visual_operations.file_name))
			{
				SMarkerOperation op = new SMarkerOperation
				{
					projectReference = projectReference,
					project = project,
					code = SMarkerOperation.Code.FileUpload,
					in_marker = m,
					src = src,
					local_file_path = marker.visual_operations.file_name,
					local_file_hash = marker.visual_operations.storage_hash,
				};
				beginOperation(op, null);
			}
			// import is set only for the Import and Convert sources.
			SMarkerOperation operation = new SMarkerOperation
			{
				projectReference = projectReference,
				code = SMarkerOperation.Code.Add,
				in_marker = m,
				src = src,
				import = (src == SMarkerOperation.Src.Import || src == SMarkerOperation.Src.Convert),
			};
			// The marker becomes visible locally, with its properties registered and isPosted
			// reset, before the server operation begins.
			markersMap.Add(marker.GUID, marker);
			markersList.Add(marker);
			addProps(marker, true);
			marker.isPosted = false;
			beginOperation(operation, null);
			// db_id is read back from the operation's body after beginOperation, so the local
			// marker carries whatever id the operation holds.
			marker.db_id = operation.in_marker.db_id;

			// Only the marker's references to the streams are dropped here. The streams themselves
			// are not disposed on this path.
			if (marker.snapshot != null)
			{
				marker.snapshot.Data_original = null;
				marker.snapshot.Data_small = null;
			}
			return true;
		}

		protected internal void add(Marker marker, SMarkerOperation.Src src)
		{
			// Events are raised only when the marker was added, enable_events is set and
			// OnMarkersAdded has a handler. They are posted as a one-element list.
			if (Add(marker, src))
			{
				if (enable_events)
				{
					if (OnMarkersAdded != null)
					{
						List<Marker> list = new List<Marker>(1);
						list.Add(marker);
						postOnMarkersAdded(list);
					}
				}
			}
		}

		public void Change(Marker marker, SMarkerOperation.Src src = SMarkerOperation.Src.Regular, bool isClashSync = false, bool isRClashSync = false)
		{
			// The public overload always posts a diff comment (postDiff true).
			Change(marker, true, src, isClashSync, isRClashSync);
		}

		public bool ChangeToPrevSnapshot(Marker marker, string backgroundName, SMarkerOperation.Src src = SMarkerOperation.Src.Regular)
		{
			if (projectReference == null) return false;
			return false;
		}

		public void ChangeSnapshot(Marker marker, Stream data_original, Stream data_small, int sub_markups_type, SMarkerOperation.Src src = SMarkerOperation.Src.Regular, bool isClashSync = false, bool isRClashSync = false)
		{
			if (projectReference == null) return;
			// scan file type
			string ext = ".jpg";
			// The extension defaults to .jpg. It becomes .png only when the stream can seek, has
			// more than four bytes left, and its next four bytes all match the checked sequence.
			// For example, a stream with three bytes left stays .jpg.
			if (data_original != null && data_original.CanSeek && data_original.Length - data_original.Position > 4)
			{
				long pos = data_original.Position;
				// The loop runs at most once. Each break leaves the extension unchanged on the
				// first mismatching byte.
				while (true)
				{
					if (data_original.ReadByte() != 0x89) break;
					if (data_original.ReadByte() != 0x50) break;
					if (data_original.ReadByte() != 0x4E) break;
					if (data_original.ReadByte() != 0x47) break;
					ext = ".png";
					break;
				}
				// Position is restored, so the snapshot later reads the image from the same point
				// the caller left it.
				data_original.Position = pos;
			}
			// The snapshot file name is a new GUID plus the detected extension. BcfViewGuid is
			// cleared before Change, so the diff includes that reset.
			Marker.Snapshot snapshot = new Marker.Snapshot(Guid.NewGuid().ToString() + ext, data_original, data_small, sub_markups_type);
			marker.snapshot = snapshot;
			marker.InternalPropertySet("BcfViewGuid", (byte[])null);
			Change(marker, true, src, isClashSync, isRClashSync);
		}

		protected internal void Change(Marker marker, bool postDiff, SMarkerOperation.Src src, bool isClashSync = false, bool isRClashSync = false)
		{
			// DateTime.MinValue means no explicit change date, and the current user's email is
			// used as the author.
			Change(marker, postDiff, src, DateTime.MinValue, UserInfo.CurrentUserEMail, isClashSync, isRClashSync);
		}

		protected internal void Change(Marker marker, bool postDiff, SMarkerOperation.Src src, DateTime date_changes, String user, bool isClashSync = false, bool isRClashSync = false)
		{
			if (projectReference == null) return;
			// Change works against the cached body. When the cache has no body for this
			// GUID/db_id, the call does nothing.
			SMarker m = cache.GetBody(marker.GUID, marker.db_id);
			if (m == null) return;
			// Assignment changes are not examined for Import, Convert or Remote sources. Otherwise
			// a changed assignee is added to Watchers, either when assigning oneself with
			// EditIAmWathcher or with EditWatchers permission. A new list is assigned rather than
			// mutating the old one.
			bool is_assig_changed = (src == SMarkerOperation.Src.Import || src == SMarkerOperation.Src.Convert || src == SMarkerOperation.Src.Remote) ? false : marker.isChangedAssigned(cache, m);
			if (is_assig_changed)
				if ((UserInfo.IsUserEmailSameAsCurrent(marker.Assigned) && cache.IsEnable(m, Marker.OP.EditIAmWathcher, isClashSync, isRClashSync))
					|| cache.IsEnable(m, Marker.OP.EditWatchers, isClashSync, isRClashSync))
				{
					if (marker.Watchers == null || !marker.Watchers.Contains(marker.Assigned))
					{
						List<String> watchers = null;
						if (marker.Watchers == null) watchers = new List<String>();
						else watchers = new List<String>(marker.Watchers);
						watchers.Add(marker.Assigned);
						marker.Watchers = watchers;
					}
				}
			// An empty user falls back to the current user's email, so the diff comment always has
			// an author.
			if (String.IsNullOrEmpty(user)) user = UserInfo.CurrentUserEMail;
			SMarker.Comment comment = new SMarker.Comment().initDifferences(user);
			// The comment's created time is overridden only when a real date was given.
			if (date_changes != DateTime.MinValue) comment.created = date_changes;
			cache.trySaveToFile(marker.GUID.ToString(), marker.visual_operations, src);
			changeProps(marker, m, false, enable_events);
			Marker.Field differences = Marker.Field.None;
			// The cached snapshot and its time are saved, so they can be restored if the new
			// snapshot is rejected below.
			SMarker.Snapshot before_snapshot = m.snapshot;
			DateTime before_t_snapshot = m.t_snapshot;
			// diff fills differences and the comment and returns the body to upload. Differences
			// are announced immediately, even before any upload decision.
			SMarker m_diff = marker.diff(projectReference, src, cache, m, comment, ref differences, isClashSync, isRClashSync);
			if (differences != Marker.Field.None) postOnMarkerChanged(marker, differences);
			// A null diff means nothing needs uploading. Any new snapshot streams are then
			// disposed, because no operation will take them.
			if (m_diff == null)
			{
				if (marker.snapshot != null)
				{
					if (marker.snapshot.Data_original != null)
					{
						marker.snapshot.Data_original.Dispose();
						marker.snapshot.Data_original = null;
					}
					if (marker.snapshot.Data_small != null)
					{
						marker.snapshot.Data_small.Dispose();
						marker.snapshot.Data_small = null;
					}
				}
			}
			else
			{
				// Only a snapshot with no original link (new local data) is size-checked. On
				// failure the streams are disposed and the snapshot is removed from the diff. The
				// marker and cached body go back to the previous snapshot, an error is recorded
				// and the Snapshot bit is cleared.
				if (m_diff.snapshot != null && String.IsNullOrEmpty(m_diff.snapshot.links.original))
				{
					ResultInfo res = checkSnapshotOrAttachLength(m_diff.snapshot.data_original, src);
					if (!res.IsOk)
					{
						if (m_diff.snapshot.data_original != null) m_diff.snapshot.data_original.Dispose();
						marker.snapshot.Data_original = null;
						if (m_diff.snapshot.data_small != null) m_diff.snapshot.data_small.Dispose();
						marker.snapshot.Data_small = null;
						m_diff.snapshot.data_original = null;
						m_diff.snapshot.data_small = null;
						m_diff.snapshot = null;
						m_diff.t_snapshot = DateTime.MinValue;
						marker._setSnapshot(Marker.Snapshot.New(before_snapshot), before_t_snapshot);
						m.snapshot = before_snapshot;
						m.t_snapshot = before_t_snapshot;
						{
							var op = new SMarkerOperation
							{
								projectReference = projectReference,
								code = SMarkerOperation.Code.Change,
								in_marker = m_diff,
								src = src,
								uploading_fields = (ulong)comment.differences,
								result = new SMarkerOperation.Result(res),
							};
							cache.ErrorsAdd(op);
							// For example, with differences Title|Snapshot and a rejected
							// snapshot, only Title is uploaded. If Snapshot was the only
							// difference, the method returns without starting any operation.
							comment.differences &= ~Marker.Field.Snapshot;
							if (comment.differences == Marker.Field.None) return;
						}
					}
				}
				// Tag handling matches Add. On top of that, the diff's tag list and the Tags
				// difference bit are brought in line with what is actually allowed.
				if (cache.IsEnable(null, Marker.OP.CreateTag, isClashSync, isRClashSync))
				{
					AddTags(marker.Tags);
				}
				else
				{
					if (marker.Tags != null && marker.Tags.Count > 0)
					{
						List<string> errors_tags = null;
						for (int i = 0; i < marker.Tags.Count; ++i)
						{
							if (!tagsList.Contains(marker.Tags[i]))
							{
								if (errors_tags == null) errors_tags = new List<string>();
								errors_tags.Add(marker.Tags[i]);
							}
						}
						if (errors_tags != null)
						{
							var op = new SMarkerOperation
							{
								projectReference = projectReference,
								code = SMarkerOperation.Code.Change,
								in_marker = marker.create(),
								src = src,
								uploading_fields = (ulong)Marker.Field.Tags,
								result = new SMarkerOperation.Result(new ResultInfo(Result.AccessDenied, "Create tags")),
							};
							cache.ErrorsAdd(op);
							foreach (var tag in errors_tags) marker.Tags.Remove(tag);
							// The tag set is rebuilt after removal. The later equality check reads
							// tagsSet, so it must reflect the trimmed Tags list.
							marker.updateTagsSet();
							postOnMarkerChanged(marker, Marker.Field.Tags);
							// fix comment.diffenches and m_diff.tags
							if (m_diff.tags != null)
							{
								// RemoveAt followed by --i re-examines index i, which now holds
								// the next element, so no tag is skipped.
								for (int i = 0; i < m_diff.tags.Count; ++i)
								{
									if (!tagsList.Contains(m_diff.tags[i]))
									{
										m_diff.tags.RemoveAt(i);
										--i;
									}
								}
								// If the filtered diff tags equal the marker's tags in count and
								// content, nothing real changed. For example, marker tags [a] plus
								// an unknown b gives [a] against [a], so the Tags bit is dropped.
								bool b_equ_tags = true;
								if (marker.Tags.Count == m_diff.tags.Count)
								{
									foreach (var s in m_diff.tags)
									{
										if (!marker.tagsSet.Contains(s)) { b_equ_tags = false; break; }
									}
								}
								else
								{
									b_equ_tags = false;
								}
								if (b_equ_tags)
								{
									// that is so cool tags == request_tags, let's remove change differences
									comment.differences &= ~Marker.Field.Tags;
								}
							}
						}
					}
				}
				// As in Add, a visual-operations file upload is started before the Change
				// operation on cloud projects.
				if (projectReference.IsCloudProject() && m_diff.visual_operations != null && !String.IsNullOrEmpty(m_diff.visual_operations.file_name))
				{
					SMarkerOperation op = new SMarkerOperation
					{
						projectReference = projectReference,
						project = project,
						code = SMarkerOperation.Code.FileUpload,
						in_marker = m_diff,
						src = src,
						local_file_path = m_diff.visual_operations.file_name,
						local_file_hash = m_diff.visual_operations.storage_hash,
					};
					beginOperation(op, null);
				}
				// uploading_fields carries the differences after the snapshot and tag adjustments
				// above, not the raw result of diff.
				SMarkerOperation operation = new SMarkerOperation
				{
					projectReference = projectReference,
					code = SMarkerOperation.Code.Change,
					in_marker = m_diff,
					src = src,
					import = (src == SMarkerOperation.Src.Import || src == SMarkerOperation.Src.Convert),
					uploading_fields = (ulong)comment.differences,
					clash_sync = isClashSync,
					rclash_sync = isRClashSync,
				};

				marker.isPosted = false;

				// A diff comment is posted only when something besides markups alone changed.
				// Markups|Title posts one, and Markups alone does not.
				if (comment.differences != Marker.Field.None &&
					comment.differences != Marker.Field.Markups)
				{
					if (postDiff)
					{
						List<Marker.Comment> comments = new List<Marker.Comment>(1);
						var diff_comment = new Marker.DiffComment();
						diff_comment.from(comment);
						diff_comment.IsClashSync = isClashSync;
						diff_comment.IsRClashSync = isRClashSync;
						comments.Add(diff_comment);
						addComments(marker, comments, false, src, false);
					}
				}

				// Unlike Add, the cached body m is passed along with the operation.
				beginOperation(operation, m);
				// The change event and the uploading-field refresh happen only when some
				// difference survived the adjustments.
				if (comment.differences != Marker.Field.None)
				{
					postOnMarkerChanged(marker, comment.differences);
					uploadingFieldsUpdate(marker);
				}
				// If the user lacks ManageProjectRights and can no longer see the marker after the
				// change, a Delete with Src.Remote and delete_not_available is finished at once
				// through endOperation. Nothing is sent to begin that deletion.
				if (!IsEnable(marker, Marker.OP.ManageProjectRights)
					&& !marker.isAvailable(IsEnable(marker, Marker.OP.ViewPublicIssue), IsOwner))
				{
					SMarker mb = new SMarker
					{
						db_id = marker.db_id,
						GUID = marker.GUID,
					};
					mb.update_guid();
					SMarkerOperation op = new SMarkerOperation
					{
						projectReference = projectReference,
						code = SMarkerOperation.Code.Delete,
						in_marker = mb,
						src = SMarkerOperation.Src.Remote,
						delete_not_available = true,
					};
					endOperation(ResultInfo.Ok, op);
				}
				// The unread counters are recomputed after every upload, and after any local
				// removal above.
				updateMarkersUnreadedComments();
			}
		}

		public void ProcoreDetach(Marker marker)
		{
			// Runs only on cloud projects, with AttachIssueToProcore permission, a cached body and
			// a non-empty procore id. Otherwise it returns silently.
			if (projectReference == null || !projectReference.IsCloudProject()) return;
			if (!cache.IsEnableMarker(marker, Marker.OP.AttachIssueToProcore, false, false)) return;
			SMarker m = cache.GetBody(marker.GUID, marker.db_id);
			if (m == null) return;
			if (marker.procore == null || String.IsNullOrEmpty(marker.procore.id)) return;
			// The diff holds only the identity and a copy of the procore data, and
			// uploading_fields is limited to Procore. The local marker's procore value is not
			// modified here.
			SMarker diff = new SMarker
			{
				db_id = marker.db_id,
				GUID = marker.GUID,
				procore = marker.procore.create(),
			};
			diff.update_guid();
			SMarkerOperation operation = new SMarkerOperation
			{
				projectReference = projectReference,
				code = SMarkerOperation.Code.Change,
				in_marker = diff,
				src = SMarkerOperation.Src.Regular,
				uploading_fields = (ulong)Marker.Field.Procore,
			};
			beginOperation(operation, m);
			uploadingFieldsUpdate(marker);
		}

		private void uploadingFieldsReset()
		{
			// Every local marker's uploading flags are cleared before the cache resets its own
			// record for the same map.
			foreach (Marker marker in markersList)
				marker.UploadingFields = Marker.Field.None;
			cache.uploadingFieldsReset(this.markersMap);
		}

		private void uploadingFieldsUpdate(Marker m)
		{
			// Only cloud projects track uploading fields. An event is raised only when the set
			// found in the cache differs from the marker's current set.
			if (!projectReference.IsCloudProject()) return;
			Marker.Field old_fields = m.UploadingFields;
			Marker.Field new_fields = cache.uploadingFieldsSearch(m.GUID);
			if (new_fields != old_fields)
			{
				m.UploadingFields = new_fields;
				postOnMarkerUploadingChanged(m, new_fields);
			}
		}

		public void Delete(List<Marker> markers)
		{
			if (projectReference == null) return;
			// All deletions run inside one cache transaction. Each marker is still
			// permission-checked on its own, and no deletion events are posted on this path.
			cache.try_transaction_commit(delegate (SQLite.SQLiteConnection dbc)
			{
				foreach (Marker marker in markers)
				{
					Delete(marker);
				}
				return ResultInfo.Ok;
			}, false, true);
		}

		public void Delete(Marker marker)
		{
			delete(marker, false);
		}

		public void delete(Marker marker, bool postEvent = true)
		{
			// A marker without DeleteMarker permission is skipped silently.
			if (projectReference == null) return;
			if (!cache.IsEnableMarker(marker, Marker.OP.DeleteMarker, false, false)) return;
			SMarker m = new SMarker
			{
				db_id = marker.db_id,
				GUID = marker.GUID,
			};
			m.update_guid();
			SMarkerOperation operation = new SMarkerOperation
			{
				projectReference = projectReference,
				code = SMarkerOperation.Code.Delete,
				in_marker = m,
			};
			// The marker is removed from the local map, list and properties before the operation
			// starts, so it disappears from the view immediately.
			markersMap.Remove(marker.GUID);
			markersList.Remove(marker);
			delProps(marker, true);
			beginOperation(operation, null);
			if (postEvent) postOnMarkerDeleted(marker);
			updateMarkersUnreadedComments();
		}
		// set mark as readed
		public void Readed(Marker marker)
		{
			// Read-only projects and markers that are already read are skipped. The Unread flag is
			// cleared locally before the operation is sent.
			if (projectReference == null || IsReadOnly()) return;
			if (!marker.Unread) return;
			SMarker m = new SMarker
			{
				db_id = marker.db_id,
				GUID = marker.GUID,
			};
			m.update_guid();
			SMarkerOperation operation = new SMarkerOperation
			{
				projectReference = projectReference,
				code = SMarkerOperation.Code.Readed,
				in_marker = m,
			};
			marker.Unread = false;
			beginOperation(operation, null);
		}

		public void UpdateCreatedTime(List<Marker.Comment> comments)
		{
			// Every comment takes the Created time of the last one. For example, times t1, t2, t3
			// become t3, t3, t3. Lists with fewer than two comments are left unchanged.
			if (comments == null || comments.Count < 2) return;
			var count = comments.Count;
			var createdTime = comments[count - 1].Created;
			for (var i = 0; i < count - 1; ++i)
			{
				comments[i].SetCreated(createdTime);
			}
		}


		// set array of comments (import from bcf)
		public void AddComments(Marker marker, List<Marker.Comment> comments)
		{
			// Defaults to the Regular source and lets a markups comment update the marker's
			// markups.
			AddComments(marker, comments, SMarkerOperation.Src.Regular, true);
		}

		public void AddComments(Marker marker, List<Marker.Comment> comments, SMarkerOperation.Src src, bool updateMarkups = true)
		{
			if (projectReference == null) return;
			bool checkWatcher = true;
			// Clash imports do not add the current user as a watcher.
			if(src == SMarkerOperation.Src.ClashImport || src == SMarkerOperation.Src.RClashImport)
			{
				checkWatcher = false;
			}
			addCommentsSplit(marker, comments, checkWatcher, src, updateMarkups);
		}

		// sprecial for attachments, they will be downloaded and added simple
		private void addCommentsSplit(Marker marker, List<Marker.Comment> comments, bool checkWatcher, SMarkerOperation.Src src, bool updateMarkups)
		{
			// Each attachment comment goes in its own batch, and runs of other comments between
			// them are batched in order. For example, [T1, T2, A, T3] gives [T1, T2], [A], [T3].
			if (comments.Count > 0)
			{
				int b = 0, i = 0;
				for (; i < comments.Count; ++i)
				{
					if (comments[i] is Marker.BaseAttachmentComment)
					{
						if (b < i)
						{
							List<Marker.Comment> list = new List<Marker.Comment>(i - b);
							for (int j = b; j < i; ++j) list.Add(comments[j]);
							addComments(marker, list, checkWatcher, src, updateMarkups);
						}
						List<Marker.Comment> listAattachment = new List<Marker.Comment>(1);
						listAattachment.Add(comments[i]);
						addComments(marker, listAattachment, checkWatcher, src, updateMarkups);
						b = i + 1;
					}
				}
				if (b < i)
				{
					// When there are no attachments at all (b is still 0), the caller's list is
					// passed through as-is instead of being copied.
					List<Marker.Comment> list = comments;
					if (b != 0)
					{
						list = new List<Marker.Comment>(i - b);
						for (int j = b; j < i; ++j) list.Add(comments[j]);
					}
					addComments(marker, list, checkWatcher, src, updateMarkups);
				}
			}
		}

		private void addComments(Marker marker, List<Marker.Comment> comments, bool checkWatcher, SMarkerOperation.Src src, bool updateMarkups)
		{
			// Each comment is filtered by permission and attachment size. Only accepted comments
			// are converted into the upload list.
			if (comments.Count == 0) return;
			SMarker m = new SMarker
			{
				db_id = marker.db_id,
				GUID = marker.GUID,
			};
			m.update_guid();
			List<SMarker.Comment> list = new List<SMarker.Comment>(comments.Count);
			bool upd_count_comments = false;
			bool with_all_r = true;
			bool clashSync = false;
			bool rclashSync = false;
			foreach (Marker.Comment c in comments)
			{
				if (c.IsClashSync) clashSync = true;
				if (c.IsRClashSync) rclashSync = true;
				bool b_add_to_list = true;
				ResultInfo res = ResultInfo.Ok;

				// Text and attachment comments need CreateComment, and markups comments need
				// EditMarkup. Each check uses that comment's own clash-sync flags.
				if ((c is Marker.TextComment || c is Marker.AttachmentComment) && !cache.IsEnableMarker(marker, Marker.OP.CreateComment, c.IsClashSync, c.IsRClashSync))
				{
					b_add_to_list = false;
				}
				if (c is Marker.MarkupsComment && !cache.IsEnableMarker(marker, Marker.OP.EditMarkup, c.IsClashSync, c.IsRClashSync))
				{
					b_add_to_list = false;
				}
				if (c is Marker.BaseAttachmentComment)
				{
					Marker.BaseAttachmentComment bac = c as Marker.BaseAttachmentComment;
					res = checkSnapshotOrAttachLength(bac.Data_original, src);
					// A rejected attachment has its streams disposed and is excluded. It is also
					// recorded as its own AddComments error, with a single comment and a matching
					// single result.
					if (!res.IsOk)
					{
						Log.Write("Marker {0} Comment {1} Add: invalid attach", marker.GUID, c.GUID);
						b_add_to_list = false;
						if (bac.Data_original != null)
						{
							bac.Data_original.Dispose();
							bac.Data_original = null;
						}
						if (bac.Data_small != null)
						{
							bac.Data_small.Dispose();
							bac.Data_small = null;
						}
						var op = new SMarkerOperation
						{
							projectReference = projectReference,
							code = SMarkerOperation.Code.AddComments,
							in_marker = m,
							src = src,
						};
						op.in_comments = new List<SMarker.Comment>(1) { c.create() };
						op.results = new List<SMarkerOperation.Result>(1) { new SMarkerOperation.Result(res) };
						cache.ErrorsAdd(op);
					}
				}
				// Any accepted comment that is not a diff comment marks the batch as user content.
				// A batch of only diff comments keeps with_all_r true.
				if (b_add_to_list)
				{
					if (c is Marker.DiffComment == false)
					{
						upd_count_comments = true;
						with_all_r = false;
					}
					list.Add(c.create());
				}
			}
			// When every comment was refused, no operation, event or local change happens.
			if (list.Count == 0) return;
			if (updateMarkups)
			{
				Marker.MarkupsComment markups_comment = null;
				// The scan covers the full input list, not only accepted comments. The last
				// markups comment found updates the marker's markups and triggers a Change with
				// its clash-sync flags.
				foreach (Marker.Comment c in comments)
				{
					if (c is Marker.MarkupsComment) markups_comment = c as Marker.MarkupsComment;
				}
				if (markups_comment != null)
				{
					marker.updateMarkups(markups_comment);
					Change(marker, true, src, markups_comment.IsClashSync, markups_comment.IsRClashSync);
				}
			}
			SMarkerOperation operation = new SMarkerOperation
			{
				projectReference = projectReference,
				code = SMarkerOperation.Code.AddComments,
				in_marker = m,
				in_comments = list,
				src = src,
				import = (src == SMarkerOperation.Src.Import || src == SMarkerOperation.Src.Convert),
			};
			// The marker receives the whole input list, including comments that were filtered out
			// of the upload.
			marker.addComments(this, comments);
			// User content resets the marker's unread count to zero and clears the cached read
			// log. Diff-only batches leave both untouched.
			if(!with_all_r)
			{
				cache.clearLogReadedComments(m);
				marker.UnreadComments = 0;
			}
			beginOperation(operation, null);
			postOnMarkerAddedComments(marker);
			if (IsCurrentMarker(marker)) postOnCurrentMarkerAddedComments(marker, comments);
			postOnMarkerChanged(marker, Marker.Field.Header);
			if (upd_count_comments)
			{
				Marker.Field badd = Marker.Field.None;
				// After user content, the current user is added as a watcher when allowed. Only an
				// actual addition triggers a Change to upload the new watcher list.
				if (checkWatcher)
				{
					if (cache.IsEnableMarker(marker, Marker.OP.EditIAmWathcher, clashSync, rclashSync))
					{
						if (tryAddLocalUserAsWatcher(marker))
						{
							badd |= Marker.Field.Watchers;
						}
					}
				}
				if (badd != Marker.Field.None)
				{
					Change(marker, true, src, clashSync, rclashSync);
				}
			}
		}

		// try add current user as watcher if not
		private bool tryAddLocalUserAsWatcher(Marker marker)
		{
			// Returns false when there is no current user email or the user is already a watcher,
			// matched with IsUserEmailSameAsCurrent. Otherwise it assigns a copy of the list with
			// the user appended.
			String user = UserInfo.CurrentUserEMail;
			if (String.IsNullOrEmpty(user)) return false;
			// try search user in watchers list
			bool b = false;
			if (marker.Watchers != null)
			{
				foreach (String s in marker.Watchers) if (UserInfo.IsUserEmailSameAsCurrent(s)) { b = true; break; }
			}
			if (b) return false;
			List<String> watchers = null;
			if (marker.Watchers != null) watchers = new List<String>(marker.Watchers);
			else watchers = new List<String>(1);
			watchers.Add(user);
			marker.Watchers = watchers;
			return true;
		}

		public void ReadedComments(Marker marker)
		{
			if (projectReference == null || IsReadOnly()) return;
			List<Marker.Comment> list = marker.orderComments;
			// Nothing is sent when there are no comments or nothing is unread.
			if (list == null || list.Count == 0 || marker.UnreadComments == 0) return;
			SMarker m = new SMarker
			{
				db_id = marker.db_id,
				GUID = marker.GUID,
			};
			m.update_guid();
			cache.clearLogReadedComments(m);
			// comments_readed is the total number of ordered comments, not the unread count. The
			// local count is zeroed before the operation starts.
			SMarkerOperation operation = new SMarkerOperation
			{
				projectReference = projectReference,
				code = SMarkerOperation.Code.ReadedComments,
				in_marker = m,
				comments_readed = (list != null) ? list.Count : 0,
			};
			marker.UnreadComments = 0;
			beginOperation(operation, null);
			updateMarkersUnreadedComments();
		}

		private void doAnswerTagsOp(Action<ResultInfo> answer, ResultInfo res)
		{
			// A null callback is allowed, so tag requests can be fire-and-forget.
			if (answer == null) return;
			answer(res);
		}

		private void beginOperationTags(SMarkerOperation operation, Action<ResultInfo> answer)
		{
			// The tag list is refreshed only for a successful result whose project is still the
			// open one. The callback receives the result either way.
			web.MarkerOperationExec(project.Guard.NewContext("MarkerAPI.beginOperationTags"), operation, delegate (SMarkerOperation op)
			{
				ResultInfo rese = op.ResInfo;
				if (rese.IsOk && Object.Equals(projectReference, op.projectReference))
				{
					endOperationTags(op);
				}
				doAnswerTagsOp(answer, rese);
			});
		}

		private void endOperationTags(SMarkerOperation op)
		{
			switch (op.code)
			{
				case SMarkerOperation.Code.AddTags:
					tagsUpdate();
					break;
				case SMarkerOperation.Code.EditTags:
				case SMarkerOperation.Code.DelTags:
					tagsUpdate();
					// After an edit or delete, a pending SyncList request is started here if no
					// sync is currently running.
					if (!syncList_executing && syncList_requestExecute)
					{// recursive sync
						SyncList(null, false, true);
					}
					break;
				default:
					break;
			}
		}

		public void RequestAddTags(List<string> tags, Action<ResultInfo> answer)
		{
			if (projectReference == null)
			{
				doAnswerTagsOp(answer, new ResultInfo(Result.UnexpectedError, "project closed"));
				return;
			}
			// Adding tags needs CreateTag permission and a cloud project. Refusals come back
			// through the callback, not as exceptions.
			if (!cache.IsEnable(null, Marker.OP.CreateTag, false, false) || !projectReference.IsCloudProject())
			{
				doAnswerTagsOp(answer, new ResultInfo(Result.AccessDenied));
				return;
			}
			SMarkerOperation operation = new SMarkerOperation
			{
				projectReference = projectReference,
				tags = tags,
				code = SMarkerOperation.Code.AddTags,
			};
			beginOperationTags(operation, answer);
		}

		public void RequestEditTags(String oldTag, String newTag, Action<ResultInfo> answer)
		{
			if (projectReference == null)
			{
				doAnswerTagsOp(answer, new ResultInfo(Result.UnexpectedError, "project closed"));
				return;
			}
			if (!cache.IsEnable(null, Marker.OP.ManageIssueTagsAcrossProject, false, false) || !projectReference.IsCloudProject())
			{
				doAnswerTagsOp(answer, new ResultInfo(Result.AccessDenied));
				return;
			}
			// A rename is sent as a one-element tags list holding the old name, with new_tag
			// carrying the replacement.
			List<string> tags = new List<string>();
			tags.Add(oldTag);
			SMarkerOperation operation = new SMarkerOperation
			{
				projectReference = projectReference,
				tags = tags,
				new_tag = newTag,
				code = SMarkerOperation.Code.EditTags,
			};
			beginOperationTags(operation, answer);
		}

		public void RequestDelTags(List<string> tags, String newTag, Action<ResultInfo> answer)
		{
			if (projectReference == null)
			{
				doAnswerTagsOp(answer, new ResultInfo(Result.UnexpectedError, "project closed"));
				return;
			}
			// Deleting tags needs the same project-wide tag permission as renaming. newTag is sent
			// alongside the deleted tags.
			if (!cache.IsEnable(null, Marker.OP.ManageIssueTagsAcrossProject, false, false) || !projectReference.IsCloudProject())
			{
				doAnswerTagsOp(answer, new ResultInfo(Result.AccessDenied));
				return;
			}
			SMarkerOperation operation = new SMarkerOperation
			{
				projectReference = projectReference,
				tags = tags,
				new_tag = newTag,
				code = SMarkerOperation.Code.DelTags,
			};
			beginOperationTags(operation, answer);
		}

		// if result == true attachment will be set, and full_path filled
		// if attachment local not exists we download it
		public async Task<(ResultInfo, String full_path)> AttachmentDownloadAsync(
			AppOp.Context ctx, AppOp.IProgressReporter pr, Marker marker, Marker.BaseAttachmentComment attachment, bool small)
		{
			// A null project is reported as UnexpectedError with no path.
			if (project == null)
			{
				return (new ResultInfo(Result.UnexpectedError, null), null);
			}
			// A small copy is requested only if the attachment has one. Otherwise the original is
			// used.
			if (small)
			{
				small = attachment.ExistSmall();
			}
			string full_path;
			// When the cache has the file, its path is returned at once. Otherwise full_path, as
			// filled by the cache lookup, becomes the download target, and it is returned only if
			// the download succeeds.
			if (cache.GetAttachmentFile(marker, attachment, small, out full_path))
			{
				return (ResultInfo.Ok, full_path);
			}
			ResultInfo res = await web.DownloadFileAsync(ctx, pr, project, (small ? attachment.Links.Small : attachment.Links.Original), full_path).ConfigureAwait(false);
			return (res, res.IsOk ? full_path : null);
		}
	}
}
