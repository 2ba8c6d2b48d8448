/*
 * Synchronises a project's markers and their comments with the web service, and sends the local
 * upload log back to it. SyncList first fetches the workflow settings and saves them to the cache.
 * It then runs a GetChanges operation whose results are merged into markersMap and markersList; on
 * completion it saves the sync point, finishes operations queued during the sync, and calls
 * uploadStep. uploadStep chains three stages: custom operations, then added tags, then logged
 * marker operations, and each request's callback calls uploadStep again. The shared flags
 * syncList_executing, syncList_requestUpdateWorkflowRelatedProps, uploading_custom and
 * uploading_tags decide whether a step may start, and callbacks drop results when projectReference
 * has changed meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using amazon.lib;
using ralveto;

using Guid = System.Guid;
using Path = System.IO.Path;
using Directory = System.IO.Directory;
using File = System.IO.File;
using StringComparer = System.StringComparer;
using FileStream = System.IO.FileStream;

namespace vim
{
	public partial class MarkerAPI
	{
		/// <summary>
		/// Starts a full list sync. A sync already running gets Conflict at 100, disabled web
		/// operations give Offline at 100, and a non-cloud project gets Ok at 100 with nothing
		/// fetched. Otherwise progress 0 is reported before the workflow settings request is sent,
		/// and syncList reports the rest.
		/// </summary>
		public void SyncList(vim.AppOp.Context ctx, Action<ResultInfo, int> answer, bool detach = false, bool background = false)
		{
			// With no project reference this returns without calling answer or raising any event.
			if (this.projectReference == null) return;
			if (this.syncList_executing)
			{
				doSyncListEvent(new ResultInfo(Result.Conflict), 100, answer);
				return;
			}
			// Set once a request gets past the conflict check, even if it then ends as Offline;
			// IsSincListRequestExecute reads this flag.
			this.syncList_requestExecute = true;
			// Detached calls and do-not-disturb mode test MarkerWebOperationEnabled; all other
			// calls test MarkerOperationEnabled.
			bool webEnabled = ((detach || ralveto.Utils.GlobalConfig.IsDoNotDisturbMode) ? web.MarkerWebOperationEnabled() : web.MarkerOperationEnabled());
			if (!webEnabled)
			{
				Log.Write("syncList_requestExecute: web still disabled");
				doSyncListEvent(new ResultInfo(Result.Offline), 100, answer);
				return;
			}

			if (!this.projectReference.IsCloudProject())
			{
				doSyncListEvent(ResultInfo.Ok, 100, answer);
				return;
			}

			doSyncListEvent(ResultInfo.Ok, 0, answer);

			// prjRef is captured so the callback can ignore settings that arrive after the project
			// reference has changed.
			Project prj = this.project;
			ProjectReference prjRef = this.projectReference;

			Log.Write("syncList_requestExecute: MarkerWorkflowSettings");
			// While set, further SyncList calls are answered with Conflict and uploadStep does
			// nothing; the finishing paths below clear it.
			this.syncList_executing = true;
			// Cleared here so that only invalid custom GUIDs found during this run, by syncList or
			// by a comment sync, trigger another full sync.
			this.syncList_requestUpdateWorkflowRelatedProps = false;
			this.web.MarkerWorkflowSettings(ctx, prj.Params.uuid, delegate((ResultInfo resInfo, SCustom sCustom) notes)
			{
				ResultInfo resInfo = notes.resInfo;
				if (!object.Equals(this.projectReference, prjRef)) return;

				SCustom sCustom = notes.sCustom;

				if (resInfo.IsOk)
				{
					// A failed save turns the result into an error, which ends the sync at 100
					// through the else branch.
					resInfo = cache.SaveCustom(sCustom);
				}

				if (resInfo.IsOk)
				{
					this.postOnWorkflowSynced();

					// If a comment sync flagged invalid GUIDs while the settings request was in
					// flight, SyncList starts over and fetches the settings again instead of the
					// changes. Executing is cleared first so the restart is not rejected as a
					// Conflict.
					if (this.syncList_requestUpdateWorkflowRelatedProps)
					{
						this.syncList_executing = false;
						SyncList(ctx, answer, detach, background);
					}
					else
					{
						this.syncList(ctx, answer, detach, background);
					}
				}
				else
				{
					this.syncList_executing = false;
					this.doSyncListEvent(resInfo, 100, answer);
				}
			});
		}
		/// <summary>
		/// Runs GetChanges from the synchronized point saved in the cache and merges the returned
		/// markers. A result with sync_complete false only reports progress. A result with
		/// sync_complete true saves the new point, releases pending operations, and then either
		/// restarts SyncList or continues with uploadStep.
		/// </summary>
		private void syncList(vim.AppOp.Context ctx, Action<ResultInfo, int> answer, bool detach = false, bool background = false)
		{
			SMarkerOperation operation = new SMarkerOperation()
			{
				projectReference = this.projectReference,
				projectUuid = this.project.Params.uuid,
				code = SMarkerOperation.Code.GetChanges,
				sync_background = background,
			};
			// Without a saved sync record, operation.synchronized keeps the default value set by
			// SMarkerOperation.
			SMarkerCloudSync sync_cloud = cache.SyncLoad();
			if (sync_cloud != null) operation.synchronized = sync_cloud.synchronized;
			web.MarkerOperationExec(ctx, operation, delegate(SMarkerOperation op)
			{
				ResultInfo resInfo = op.ResInfo;
				// Results for a project that has since been closed or switched are dropped.
				if (!System.Object.Equals(this.projectReference, op.projectReference)) return;
				if (resInfo.IsOk)
				{
					List<Marker> newMarkers = new List<Marker>();
					List<Marker> deletedMarkers = new List<Marker>();
					if (op.out_markers != null)
					{
						// A marker with invalid custom GUIDs is removed from out_markers in place,
						// and a workflow refresh is flagged. cnt and i both step back so the next
						// entry is not skipped, and cache.OperationComplete later receives the
						// list without it.
						for (int i = 0, cnt = op.out_markers.Count; i < cnt; i++)
						{
							SMarker marker = op.out_markers[i];
							if (!marker.IsValidCustomGuids())
							{
								op.out_markers.RemoveAt(i);
								cnt--;
								i--;
								syncList_requestUpdateWorkflowRelatedProps = true;
								continue;
							}

							Marker localMarker = this.GetLoaded(marker.GUID); 
							// The incoming record takes the local db_id, so the rest of the merge
							// works with the id already known locally.
							if (localMarker != null) marker.db_id = localMarker.db_id;
							// A deleted_at other than MinValue marks a deletion. The local marker
							// is collected here and removed after OperationComplete; a deletion
							// for a marker not loaded here is ignored.
							if (marker.deleted_at != DateTime.MinValue)
							{
								if (localMarker != null) deletedMarkers.Add(localMarker);
							}
							else
							{
								if (localMarker != null)
								{
									// Unread state, props and fields are refreshed from the server
									// record; postOnMarkerChanged fires only when from reports a
									// changed Field.
									cache.fixUnread(localMarker, marker);
									changeProps(localMarker, marker, true, true);
									Marker.Field z = localMarker.from(marker, true, true, false, false, true, false);
									if (z != Marker.Field.None) this.postOnMarkerChanged(localMarker, z);
								}
								else
								{
									// An unknown marker is skipped if the log holds a local delete
									// for its GUID or if it has no creation time.
									if (cache.existLogDeleteMarker(marker.GUID)) continue;
									if (marker.created == DateTime.MinValue) continue;
									localMarker = new Marker(marker, this.cacheComments);
									localMarker.isPosted = true;
									// markersMap and markersList are both updated so that lookups
									// by GUID and ordered iteration stay in step.
									this.markersMap.Add(localMarker.GUID, localMarker);
									this.markersList.Add(localMarker);
									newMarkers.Add(localMarker);
									addProps(localMarker, true);
								}
								// Tags of every kept marker are merged in; the tags event fires
								// only when addTags reports a change.
								if (addTags(localMarker.Tags)) postOnTagsChanged();
							}
						}
					}

					// OperationComplete runs before the loop below copies db_id from out_markers
					// to the new markers, so they get the values present after it.
					cache.OperationComplete(op);

					foreach (Marker marker in newMarkers)
					{
						// Each new marker was built from an entry that stayed in out_markers, so
						// Find looks up that entry by GUID.
						SMarker db_marker = op.out_markers.Find((SMarker s) => s.GUID == marker.GUID);
						marker.db_id = db_marker.db_id;
					}

					// Deleted markers leave the map and the list together; the deletion event is
					// posted before their props are removed.
					foreach (Marker marker in deletedMarkers)
					{
						this.markersMap.Remove(marker.GUID);
						this.markersList.Remove(marker);
						this.postOnMarkerDeleted(marker);
						delProps(marker, true);
					}

					this.postOnMarkersAdded(newMarkers);

					// Partial progress is capped at 99 so that 100 is kept for completion. For
					// example, sync_progress 0.42 gives 42, and 1.0 gives 100, which is lowered to
					// 99.
					if (!op.sync_complete)
					{
						int progress = (int)(op.sync_progress * 100);
						if (progress >= 100) progress = 99;
						this.doSyncListEvent(ResultInfo.Ok, progress, answer);
					}
				}

				// Completion also runs when resInfo is an error, as long as the operation reports
				// sync_complete.
				if (op.sync_complete)
				{
					this.updateMarkersUnreadedComments();

					// The sync point is saved, and queued operations are finished, only when no
					// workflow refresh is pending. Otherwise the next SyncList loads the old point
					// and fetches the same changes again.
					if (!syncList_requestUpdateWorkflowRelatedProps)
					{
						if (sync_cloud == null)
						{
							sync_cloud = new SMarkerCloudSync();
						}
						sync_cloud.synchronized = op.synchronized; sync_cloud.version = SMarkerCloudSync.Version.Ver45;
						cache.SyncSave(sync_cloud);

						// Operations held in cacheOpInExecSyncList during the sync end with Ok
						// here; the list is cleared whichever branch runs.
						if (this.cacheOpInExecSyncList != null)
						{
							foreach (SMarkerOperation pendingOp in this.cacheOpInExecSyncList)
							{
								this.endOperation(ResultInfo.Ok, pendingOp);
							}
						}
					}
					this.cacheOpInExecSyncList = null;

					this.syncList_lastResultInfo = resInfo;

					// Executing is cleared before the answer is called, so the callback can start
					// a new SyncList without getting Conflict.
					this.syncList_executing = false;
					this.postOnMarkersSynced();
					this.doSyncListEvent(resInfo, 100, answer);

					// A pending refresh restarts SyncList with the same answer, so a caller can
					// see 100 followed by a new run of progress values.
					if (this.syncList_requestUpdateWorkflowRelatedProps)
					{
						SyncList(ctx, answer, detach, background);
					}
					else
					{
						this.uploadStep();
					}
				}
			});
		}
		/// <summary>
		/// Overload without a context: it makes one from the project guard, or answers
		/// UnexpectedError at 100 when the project is missing or disposed.
		/// </summary>
		public void SyncList(Action<ResultInfo, int> answer = null, bool detach = false, bool background = false)
		{
			if (this.project?.IsDisposed == false)
			{
				SyncList(this.project.Guard.NewContext("MarkerAPI.SyncList"), answer, detach, background);
				return;
			}
			try
			{
				if (answer != null) answer(new ResultInfo(Result.UnexpectedError, "Project NOT open"), 100); 
			}
			catch (Exception ex2)
			{
				Log.Write(ex2.ToString());
			}
		}
		public bool IsSyncListExecuting { get { return this.syncList_executing; } }
		public bool IsSincListRequestExecute { get { return this.syncList_requestExecute; } }
		public ResultInfo SyncListLastResultInfo { get { return this.syncList_lastResultInfo; } }

		/// <summary>
		/// The task completes with the first result reported at progress 100; the 0 and partial
		/// values are ignored.
		/// </summary>
		public Task<ResultInfo> SyncListAsync(vim.AppOp.Context ctx, bool detach = false, bool background = false)
		{
			var tcs = new TaskCompletionSource<ResultInfo>();
			SyncList(ctx, (ResultInfo res, int progress) =>
			{
				if (progress == 100)
				{
					tcs.SetResult(res);
				}
			}, detach, background);
			return tcs.Task;
		}

		/// <summary>
		/// Fetches the comments of one marker that are newer than LastRequestOrderComments.
		/// Offline, a non-cloud project, nothing new, or Id 0 each answer at once. If the marker is
		/// already syncing, the answer is queued in requestsSyncComments and later called with that
		/// request's result.
		/// </summary>
		public void SyncComments(vim.AppOp.Context ctx, Marker marker, Action<ResultInfo, int, Marker> answer)
        {
            if (this.projectReference == null) return;
			if (!this.web.MarkerWebOperationEnabled())
			{
				if (answer != null) try { answer(new ResultInfo(Result.Offline), 100, marker); } catch (Exception ex2) { Log.Write(ex2.ToString()); }
				return;
			}

			if (!this.projectReference.IsCloudProject())
			{
				if (answer != null) try { answer(ResultInfo.Ok, 100, marker); } catch (Exception ex2) { Log.Write(ex2.ToString()); }
				return;
			}

			// Example: LastRequestOrderComments 5 with LastOrderComments 5 means nothing new, so
			// Ok is returned; 5 with 8 sends a request for comments after order 5.
			int order = marker.LastRequestOrderComments;
            if (order >= marker.LastOrderComments)
            {
				if (answer != null) try { answer(ResultInfo.Ok, 100, marker); } catch (Exception ex2) { Log.Write(ex2.ToString()); }
				return;
            }

			if (marker.Id == 0)
			{
				if (answer != null) try { answer(ResultInfo.Ok, 100, marker); } catch (Exception ex2) { Log.Write(ex2.ToString()); }
				return;
			}

			// While a request for this marker is in flight, later callers queue their answer
			// instead of sending a second request.
			if (marker.IsExecSyncComments)
			{
				if (answer != null)
				{
					if (marker.requestsSyncComments == null) marker.requestsSyncComments = new List<Action<ResultInfo, int, Marker>>();
					marker.requestsSyncComments.Add(answer);
				}
				return;
			}

			SMarker sMarker = new SMarker() { db_id = marker.db_id, GUID = marker.GUID };
			sMarker.update_guid();

			SMarkerOperation operation = new SMarkerOperation()
			{
				projectReference = this.projectReference,
				in_marker = sMarker,
				from_last_order_comments = order,
				code = SMarkerOperation.Code.GetComments,
			};

			// Set before sending and cleared first in the callback, whatever the result.
			marker.IsExecSyncComments = true;

			web.MarkerOperationExec(ctx, operation, delegate(SMarkerOperation op)
			{
				marker.IsExecSyncComments = false;

				// Any result count other than one is a ProtocolError. It goes to the queued
				// answers and then to this answer, and LastRequestOrderComments is left unchanged.
				if (op.results.Count != 1)
                {
					ResultInfo res = new ResultInfo(Result.ProtocolError, "Not 1 operation of SMarkerOperation");
					if (marker.requestsSyncComments != null)
					{
						List<Action<ResultInfo, int, Marker>> requestsSync = marker.requestsSyncComments;
						marker.requestsSyncComments = null;
						foreach (Action<ResultInfo, int, Marker> ans in requestsSync) ans(res, 100, marker);
					}
					if (answer != null) try { answer(res, 100, marker); } catch (Exception ex2) { Log.Write(ex2.ToString()); }
					this.cache.OperationComplete(op);
					return;
				}

				ResultInfo resInfo = op.results[0].ResInfo;
				if (resInfo.IsOk)
				{
					List<SMarker.Comment> comments = op.out_comments; 
					if (comments != null)
					{
						for (int i = 0, cnt = comments.Count; i < cnt; i++)
						{
							SMarker.Comment comment = comments[i];
							// A comment whose before or after marker state has invalid custom
							// GUIDs flags a workflow refresh, which is handled after the answers
							// below.
							if (comment.prev_marker?.IsValidCustomGuids() == false || comment.new_marker?.IsValidCustomGuids() == false)
							{
								syncList_requestUpdateWorkflowRelatedProps = true;
							}
						}
					}
					bool isCurrent = IsCurrentMarker(marker);
					// insertComments is told whether the marker is the current one; a non-null
					// list means comments were added, so the added-comments events fire.
					List<Marker.Comment> added = comments != null ? marker.insertComments(comments, isCurrent) : null;
					if (added != null)
					{
						postOnMarkerAddedComments(marker);
						if (isCurrent) postOnCurrentMarkerAddedComments(marker, added);
					}
					// After success the requested order catches up with LastOrderComments, so
					// later calls fetch nothing until LastOrderComments grows.
					marker.LastRequestOrderComments = marker.LastOrderComments;
				}
				// Watchers of the marker hear of the fetched comments before the operation completes.
				if (resInfo.IsOk && op.out_comments != null) postOnMarkerChanged(marker, Marker.Field.Header);

				this.cache.OperationComplete(op);

				// The queued answers are taken and the field is reset before they are called, so
				// an answer that calls SyncComments again starts a new queue.
				if (marker.requestsSyncComments != null)
				{
					List<Action<ResultInfo, int, Marker>> requestsSync = marker.requestsSyncComments;
					marker.requestsSyncComments = null;
					foreach (Action<ResultInfo, int, Marker> ans in requestsSync) ans(resInfo, 100, marker);
				}

				if (answer != null) try { answer(resInfo, 100, marker); } catch (Exception ex2) { Log.Write(ex2.ToString()); }

				// On a flagged refresh SyncList runs first. When it reports Ok at 100,
				// SyncComments repeats for the same marker with the same answer, so that answer
				// can be called twice.
				if (syncList_requestUpdateWorkflowRelatedProps)
				{
					SyncList(ctx, delegate(ResultInfo res, int progress)
					{
						if (progress == 100)
						{
							if (res.IsOk)
							{
								SyncComments(ctx, marker, answer);
							}
							else
							{
								if (answer != null) try { answer(res, 100, marker); } catch (Exception ex2) { Log.Write(ex2.ToString()); }
							}
						}
					});
				}
				else
				{
					uploadStep(); // retry
				}
			});

		}
		/// <summary>
		/// Same pattern as the SyncList overload: a context from the project guard, or an
		/// UnexpectedError answer at 100.
		/// </summary>
		public void SyncComments(Marker marker, Action<ResultInfo, int, Marker> answer)
		{
			if (this.project?.IsDisposed == false)
			{
				SyncComments(this.project.Guard.NewContext("MarkerAPI.SyncComments"), marker, answer);
				return;
			}
			try
			{
				if (answer != null) answer(new ResultInfo(Result.UnexpectedError, "Project NOT open"), 100, marker);
			}
			catch (Exception ex2)
			{
				Log.Write(ex2.ToString());
			}
		}
		/// <summary>
		/// A missing project reference completes the task at once with UnexpectedError; otherwise
		/// the first answer at progress 100 sets the result.
		/// </summary>
		public Task<ResultInfo> SyncCommentsAsync(vim.AppOp.Context ctx, Marker marker)
		{
			var tcs = new TaskCompletionSource<ResultInfo>();
			if (this.projectReference == null)
			{
				tcs.SetResult(new ResultInfo(Result.UnexpectedError, "Project closed"));
			}
			else
			{
				SyncComments(ctx, marker, (ResultInfo resInfo, int pr, Marker m) =>
				{
					if (pr == 100)
					{
						tcs.SetResult(resInfo);
					}
				});
			}
            return tcs.Task;
		}

		/// <summary>
		/// Fetches new comments for many markers, with at most maxItems requests in flight. A null
		/// list means every loaded marker, and an empty list answers Ok at 100. Each finished
		/// marker reports the share done as progress.
		/// </summary>
		public void SyncMarkersComments(vim.AppOp.Context ctx, List<Marker> lst, Action<ResultInfo, int> answer)
        {
            if (this.projectReference == null) return;
			if (!this.projectReference.IsCloudProject())
			{
				if (answer != null) try { answer(ResultInfo.Ok, 100); } catch (Exception ex2) { Log.Write(ex2.ToString()); }
				return;
			}
			ProjectReference prjRef = this.projectReference;
            Action<ResultInfo, int> ans = answer;
            // A copy of markersList is taken, so markers added or removed during the run do not
            // shift the indices used by next.
            if (lst == null) lst = new List<Marker>(this.markersList);
			if (lst.Count == 0)
			{
				if (ans != null) try { ans(ResultInfo.Ok, 100); } catch (Exception ex2) { Log.Write(ex2.ToString()); }
				return;
			}
			// Example: a DefaultConnectionLimit of 2 allows 1 request at a time, and 10 allows 5.
			// Unlike uploadMarkersStep, there is no upper cap here.
			int maxItems = System.Net.ServicePointManager.DefaultConnectionLimit / 2;
            if (maxItems < 1) maxItems = 1;

            // These counters are captured by next and its callbacks, so their values carry over
            // between completions that arrive at different times.
            int indx = 0;
            int items = 0;
            int pr = 0;
            int done = 0;

            // next is declared as null first so that the lambda can refer to itself from the
            // request callbacks.
            Action next = null;
            // Each call starts requests until maxItems are in flight. Each completion decrements
            // items and calls next again to start the next marker. A marker with nothing new, with
            // id 0 (not yet on the server) or already syncing starts no request and is done at once.
            next = () =>
            {
                for (; indx < lst.Count;)
                {
                    if (items >= maxItems) break;

                    Marker marker = lst[indx];

                    indx++;

                    int order = marker.LastRequestOrderComments;
                    if (order < marker.LastOrderComments && marker.Id != 0 && !marker.IsExecSyncComments)
                    {
						SMarker sMarker = new SMarker() { db_id = marker.db_id, GUID = marker.GUID };
						sMarker.update_guid();

						SMarkerOperation operation = new SMarkerOperation()
						{
							projectReference = this.projectReference,
							in_marker = sMarker,
							from_last_order_comments = order,
							code = SMarkerOperation.Code.GetComments,
						};

						items++;
						marker.IsExecSyncComments = true;
						this.web.MarkerOperationExec(ctx, operation, delegate(SMarkerOperation op)
						{
							// Results for a changed project reference are dropped before any
							// counter or flag is touched.
							if (!System.Object.Equals(this.projectReference, op.projectReference)) return;

							marker.IsExecSyncComments = false;

							if (op.results.Count != 1) return;

							ResultInfo resInfo = op.results[0].ResInfo;
							if (resInfo.IsOk)
							{
								List<SMarker.Comment> comments = op.out_comments;
								if (comments != null)
								{
									for (int i = 0, cnt = comments.Count; i < cnt; i++)
									{
										SMarker.Comment comment = comments[i];
										if (comment.prev_marker?.IsValidCustomGuids() == false || comment.new_marker?.IsValidCustomGuids() == false)
										{
											syncList_requestUpdateWorkflowRelatedProps = true;
										}
									}
								}
								bool isCurrent = IsCurrentMarker(marker);
								List<Marker.Comment> added = comments != null ? marker.insertComments(comments, isCurrent) : null;
								if (added != null)
								{
									postOnMarkerAddedComments(marker);
									if (isCurrent) postOnCurrentMarkerAddedComments(marker, added);
								}
								marker.LastRequestOrderComments = marker.LastOrderComments;
							}
							if (resInfo.IsOk && op.out_comments != null) postOnMarkerChanged(marker, Marker.Field.Header);

							this.cache.OperationComplete(op);

							// Progress is the share of markers done, so the last one gives 100. For
							// example, 3 markers give 33, 66 and 100.
							pr = 100 * ++done / lst.Count;
							if (pr >= 100)
							{
								pr = 100;
							}

							if (ans != null) try { ans(resInfo, pr); } catch (Exception ex2) { Log.Write(ex2.ToString()); }

							// The slot is freed only after the answer has been called; next then
							// starts the next marker in the list.
							items--;
							next(); // retry next item

						});

                    }
                    else
                    {
                        pr = 100 * ++done / lst.Count;
                        if (pr >= 100)
                        {
                            pr = 100;
                        }
                        if (ans != null) try { ans(ResultInfo.Ok, pr); } catch (Exception ex2) { Log.Write(ex2.ToString()); }
                    }

                } // end item

				// This check runs at the end of every call to next, including those from
				// completions. When the flag is set, SyncList runs and then SyncMarkersComments
				// repeats for all loaded markers, passing its progress on to ans.
				if (syncList_requestUpdateWorkflowRelatedProps)
				{
					SyncList(ctx, delegate(ResultInfo res, int progress)
					{
						if (progress == 100)
						{
							if (res.IsOk)
							{
								SyncMarkersComments(ctx, null, delegate(ResultInfo resInfo, int resyncProgress)
								{
									ans(resInfo, resyncProgress);
								});
							}
							else
							{
								ans(res, 100);
							}
						}
					});
				}
			}; // end next

			next();
		}
		/// <summary>
		/// Overload without a context: it makes one from the project guard, or answers
		/// UnexpectedError at 100 when the project is missing or disposed.
		/// </summary>
		public void SyncMarkersComments(List<Marker> lst, Action<ResultInfo, int> answer)
		{
			if (this.project?.IsDisposed == false)
			{
				SyncMarkersComments(this.project.Guard.NewContext("MarkerAPI.SyncMarkersComments"), lst, answer);
				return;
			}
			try
			{
				if (answer != null) answer(new ResultInfo(Result.UnexpectedError, "Project NOT open"), 100);
			}
			catch (Exception ex2)
			{
				Log.Write(ex2.ToString());
			}
		}
		/// <summary>
		/// The task completes with the first result reported at progress 100, or at once with
		/// UnexpectedError when there is no project reference.
		/// </summary>
		public Task<ResultInfo> SyncMarkersCommentsAsync(vim.AppOp.Context ctx, List<Marker> lst = null)
		{
			var tcs = new TaskCompletionSource<ResultInfo>();
			if (this.projectReference == null)
			{
				tcs.SetResult(new ResultInfo(Result.UnexpectedError, "Project closed"));
			}
			else
			{
				SyncMarkersComments(ctx, lst, (ResultInfo resInfo, int pr) =>
				{
					if (pr == 100)
					{
						tcs.SetResult(resInfo);
					}
				});
			}
            return tcs.Task;
		}

		/// <summary>
		/// Raises the uploading event only when the flag actually changes, so repeated calls with
		/// the same value stay silent.
		/// </summary>
		private void doTryUploadingEvent(bool _uploading)
		{
			if (this.uploading == _uploading) return;
			this.uploading = _uploading;
			this.postOnUploading();
		}

		/// <summary>
		/// Runs one stage of the upload chain: a pending custom operation, else uploadTagsStep,
		/// which in turn falls through to uploadMarkersStep. It does nothing while uploading is
		/// disabled, a custom or tags upload is in flight, or a list sync is running. When web
		/// operations are disabled it only sets the uploading flag from the number of queued
		/// uploads.
		/// </summary>
		private void uploadStep(int uploading_custom_retries = 0)
		{
			if (this.uploading_disabled || this.uploading_custom || this.uploading_tags || this.syncList_executing) return;
			if (!web.MarkerOperationEnabled())
			{
				doTryUploadingEvent(this.cache.upload_ops.Count > 0);
				return;
			}

			// An error from NextCustomOp stops this step without changing the uploading flag.
			var (resInfo, customOp) = this.cache.NextCustomOp();
			if (!resInfo.IsOk) return;
			if (customOp != null)
			{
				doTryUploadingEvent(true);
				this.uploading_custom = true;

				this.web.MarkerOperationExec(project.Guard.NewContext("MarkerAPI.uploadCustomStep"), customOp, delegate (SMarkerOperation op)
				{
					if (!System.Object.Equals(this.projectReference, op.projectReference)) return;

					this.uploading_custom = false;

					ResultInfo res = op.ResInfo;
					if (res.IsOk)
					{
						res = this.cache.EndCustomOp(res, op);
						// The next stage starts from here only when no marker uploads are in
						// flight; otherwise their completions call uploadStep.
						if (res.IsOk && this.cache.upload_ops.Count == 0)
						{
							uploadStep();
						}
					}
					if (!res.IsOk)
					{
						// Example: attempts run with counts 0, 1, 2 and 3. A failure at count 3
						// records the error in the cache and stops, so there are four attempts in
						// all.
						if (uploading_custom_retries > 2)
						{
							this.cache.ErrorsAdd(new SMarkerOperation() { projectReference = this.projectReference, code = op.code, in_marker = op.in_marker, src = op.src, uploading_fields = op.uploading_fields, result = new SMarkerOperation.Result(res) });
							return;
						}

						// The retry runs after a delay of 3.0 on the main thread, and only if the
						// project is unchanged and no marker uploads are in flight.
						MainThreadActions.Add(3.0, () =>
					    {
							if (System.Object.Equals(this.projectReference, op.projectReference) && this.cache.upload_ops.Count == 0)
							{
								uploadStep(++uploading_custom_retries);
							}
						});
					}
				});
			}
			else
			{
				uploadTagsStep();
			}
		}

		/// <summary>
		/// Sends all locally added tags in one AddTags operation. The pending list is emptied
		/// before sending. On a failure that ErrorSkip does not accept, the sent tags are merged
		/// back without duplicates next to any tags added meanwhile, and uploadStep is retried
		/// after a delay of 3.0.
		/// </summary>
		private void uploadTagsStep()
		{
			if (this.cache.IsExistAddedTags())
			{
				doTryUploadingEvent(true);

				List<string> tags = this.cache.AddedTags();
				this.cache.setAddedTags(new List<string>());

				SMarkerOperation tagsOp = new SMarkerOperation()
				{
					projectReference = this.projectReference,
					tags = tags,
					code = SMarkerOperation.Code.AddTags,
				};
				this.uploading_tags = true;
				this.web.MarkerOperationExec(project.Guard.NewContext("MarkerAPI.uploadTagsStep"), tagsOp,
					delegate (SMarkerOperation op)
					{
						if (!System.Object.Equals(this.projectReference, op.projectReference)) return;
						this.uploading_tags = false;

						ResultInfo resInfo = op.ResInfo;

						if (resInfo.IsOk || ErrorSkip(op, resInfo))
						{
							this.tagsUpdate();

							if (this.cache.upload_ops.Count == 0) uploadStep();
						}
						else
						{
							List<string> lastTags = this.cache.AddedTags();
							foreach (string tag in tags)
							{
								if (!lastTags.Contains(tag)) lastTags.Add(tag);
							}
							this.cache.setAddedTags(lastTags);

							MainThreadActions.Add(3.0, () =>
							{
								if (System.Object.Equals(this.projectReference, op.projectReference) && this.cache.upload_ops.Count == 0)
								{
									uploadStep();
								}
							});
						}
					});

			}
			else
			{
				uploadMarkersStep();
			}
		}

		/// <summary>
		/// Compares the first four bytes with the start of the PNG signature, then restores the
		/// stream position so the caller can keep reading from where it was. Streams of 4 bytes or
		/// fewer count as not PNG.
		/// </summary>
		private static bool IsPng(System.IO.Stream file)
		{
			bool res = false;
			long position = file.Position;
			if (file.Length > 4)
			{
				if (file.ReadByte() == 0x89)
				{
					if (file.ReadByte() == 0x50)
					{
						if (file.ReadByte() == 0x4E)
						{
							if (file.ReadByte() == 0x47)
							{
								res = true;
							}
						}
					}
				}
			}
			file.Position = position;
			return res;
		}
		/// <summary>
		/// Checks a file before upload: it must not be empty, must not be larger than
		/// web.MAX_UPLOAD_SIZE, and must open for reading. With checkPng the first bytes set isPng;
		/// otherwise one byte is read to show that the file is readable. Exceptions are logged and
		/// returned as a ResultInfo. test_exception returns an error without touching the file.
		/// </summary>
		private ResultInfo checkSnapshotOrAttachLength(string full_path, bool checkPng, out bool isPng, bool test_exception = false)
		{
			isPng = false;
			if (test_exception) return new ResultInfo(Result.UnexpectedError, "TEST EXCEPTION");
			try
			{
				System.IO.FileInfo fileInfo = new System.IO.FileInfo(full_path);
				long length = fileInfo.Length;
				if (length == 0)
				{
					Log.Write("MarkerAPI.checkSnapshotOrAttachLength: {0} lenght == 0", full_path);
					return new ResultInfo(Result.WrongParameters, string.Format("File '{0}' is empty", full_path));
				}

				long max_upload_size = this.web.MAX_UPLOAD_SIZE();
				// Example: a file whose length equals the limit passes, and one byte more gives
				// RequestEntityTooLarge.
				if (length > max_upload_size)
				{
					Log.Write("MarkerAPI.checkSnapshotOrAttachLength: {0} lenght {1} > {2}", full_path, length, max_upload_size);
					return new ResultInfo(Result.RequestEntityTooLarge, string.Format("File '{0}' lenght {1} > {2}", full_path, length, max_upload_size));
				}

				using (FileStream file = new FileStream(full_path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
				{
					if (checkPng)
					{
						isPng = IsPng(file);
					}
					else
					{
						file.ReadByte();
					}
				}
				return ResultInfo.Ok;
			}
			catch (Exception ex)
			{
				Log.Write(ex.ToString());
				return ResultInfo.FromException(ex);
			}
        }

		/// <summary>
		/// Starts logged marker operations until upload_ops, keyed by marker GUID, holds maxItems.
		/// Snapshot, attachment and file checks run before sending; a failure is recorded with
		/// ErrorsAdd, and the operation is reduced, split or finished locally. Each completion
		/// removes its entry and, on success, calls uploadStep to fill the freed slot.
		/// </summary>
		private void uploadMarkersStep()
		{
			int maxItems = System.Net.ServicePointManager.DefaultConnectionLimit / 2;
			// Example: a limit of 10 gives 5, 100 gives 50, which is cut to 20, and 1 gives 0,
			// which is raised to 1.
			if (maxItems < 1) maxItems = 1; if (maxItems > 20) maxItems = 20;

			while (this.cache.upload_ops.Count < maxItems)
			{
				// A null operation means nothing more can start now, and the uploading flag then
				// shows whether any uploads are still in flight.
				SMarkerOperation operation = this.cache.getLogFirst();
				if (operation == null)
				{
					doTryUploadingEvent(this.cache.upload_ops.Count > 0);
					break;
				}

				this.doTryUploadingEvent(true);

				operation.projectReference = this.projectReference;
				operation.project = this.project;

				// Registered before the checks, so the local finishing paths below remove it again
				// by GUID.
				cache.upload_ops.Add(operation.in_marker.GUID, operation);

				if (operation.code == SMarkerOperation.Code.Add || operation.code == SMarkerOperation.Code.Change)
				{
					if (operation.in_marker.snapshot != null)
					{
						string data_path;
						cache.GetSnapshotFile(operation.in_marker, small: false, out data_path);
						if (!string.IsNullOrEmpty(data_path))
						{
							ResultInfo resInfo;
							bool snapshotIsPng;
							// A valid snapshot keeps its file path, and the PNG check selects
							// which Mime entry is used.
							resInfo = this.checkSnapshotOrAttachLength(data_path, checkPng: true, out snapshotIsPng);
							if (resInfo.IsOk)
							{
								operation.in_marker.snapshot.data_path_original = data_path;
								if (snapshotIsPng)
									operation.in_marker.snapshot.data_mime_type = Marker.BaseAttachmentComment.Mime[2];
								else
									operation.in_marker.snapshot.data_mime_type = Marker.BaseAttachmentComment.Mime[1];
							}
							else
							{
								// snapshot error

								if (operation.code == SMarkerOperation.Code.Add)
								{
									// For a new marker whose loaded snapshot time still matches,
									// the snapshot is cleared in the loaded marker and in the
									// cached body, so neither keeps a snapshot that cannot be
									// sent.
									Marker localMarker = GetLoaded(operation.in_marker.GUID);
									SMarker bodyMarker = cache.GetBody(operation.in_marker.GUID, operation.in_marker.db_id);
									if (localMarker != null && bodyMarker != null && localMarker.t_snapshot == operation.in_marker.t_snapshot)
									{
										localMarker._setSnapshot(null, DateTime.MinValue);
										bodyMarker.snapshot = null;
										bodyMarker.t_snapshot = DateTime.MinValue;
										cache.SaveChangesBody(bodyMarker);
										postOnMarkerChanged(localMarker, Marker.Field.Snapshot);
									}
									operation.in_marker.snapshot = null;
									operation.in_marker.t_snapshot = DateTime.MinValue;
									cache.SaveChanges(operation);
									cache.ErrorsAdd(new SMarkerOperation() { projectReference = this.projectReference, code = SMarkerOperation.Code.Add, in_marker = operation.in_marker, src = operation.src, uploading_fields = operation.uploading_fields, result = new SMarkerOperation.Result(resInfo) });
								}
								else
								{

									Marker localMarker = GetLoaded(operation.in_marker.GUID);
									SMarker bodyMarker = cache.GetBody(operation.in_marker.GUID, operation.in_marker.db_id);
									// For a change, the loaded snapshot is rolled back to the
									// previous one, taken from the first Differences comment whose
									// new snapshot has the same filename. If no comment matches,
									// the loaded marker keeps its snapshot.
									if (localMarker != null && bodyMarker != null && localMarker.t_snapshot == operation.in_marker.t_snapshot)
									{
										foreach (SMarker.Comment comment in bodyMarker.comments) // find prev snapshot
										{
											if (comment.type == SMarker.Comment.CommentType.Differences && comment.new_marker != null && comment.new_marker.snapshot != null &&
												String.Equals(comment.new_marker.snapshot.filename, localMarker.snapshot.Filename))
											{
												if (comment.prev_marker != null)
												{
													localMarker._setSnapshot(Marker.Snapshot.New(comment.prev_marker.snapshot), localMarker.t_snapshot);
													bodyMarker.snapshot = comment.prev_marker.snapshot;
													cache.SaveChangesBody(bodyMarker);
													postOnMarkerChanged(localMarker, Marker.Field.Snapshot);
												}
												break;
											}
										}
									}

									operation.in_marker.snapshot = null;
									operation.in_marker.t_snapshot = DateTime.MinValue;
									cache.SaveChanges(operation);
									cache.ErrorsAdd(new SMarkerOperation() { projectReference = this.projectReference, code = SMarkerOperation.Code.Change, in_marker = operation.in_marker, src = operation.src, uploading_fields = operation.uploading_fields, result = new SMarkerOperation.Result(resInfo) });

									// Snapshot is removed from the fields to upload. Example:
									// Snapshot together with another field leaves that field,
									// which is saved and sent; Snapshot alone leaves None, so the
									// operation is finished locally.
									Marker.Field fields = (Marker.Field)operation.uploading_fields;
									fields &= ~Marker.Field.Snapshot;

									if (fields == Marker.Field.None) // only snapshot
									{
										MainThreadActions.Add(() =>
										{
											cache.upload_ops.Remove(operation.in_marker.GUID);
											this.endOperation(ResultInfo.Ok, operation);
											this.uploadStep();
										});
										// This return ends the whole step; the queued action calls
										// uploadStep, which starts the remaining operations.
										return;
									}
									operation.uploading_fields = (ulong)fields;
									cache.SaveChanges(operation);
								}
							}
						}
					}
				}

				else if (operation.code == SMarkerOperation.Code.AddComments)
				{
					// Attachment and markup comments whose files fail the checks are collected
					// together with their errors.
					List<SMarker.Comment> removeList = null;
					List<ResultInfo> removeListRes = null;

					foreach (SMarker.Comment comment in operation.in_comments)
					{
						if (comment.type == SMarker.Comment.CommentType.Attachment || comment.type == SMarker.Comment.CommentType.Markups)
						{
							string data_path;
							cache.GetAttachmentFile(operation.in_marker, comment, small: false, out data_path);
							if (!string.IsNullOrEmpty(data_path))
							{
								ResultInfo resInfo;
								bool attachIsPng;
								resInfo = this.checkSnapshotOrAttachLength(data_path, comment.type == SMarker.Comment.CommentType.Markups, out attachIsPng);
								if (resInfo.IsOk)
								{
									comment.data_path_original = data_path;
									if (comment.type == SMarker.Comment.CommentType.Markups)
									{
										if (attachIsPng)
											comment.mime_type = Marker.BaseAttachmentComment.Mime[2];
										else
											comment.mime_type = Marker.BaseAttachmentComment.Mime[1];
									}
								}
								else
								{
									// snapshot error
									if (removeList == null)
									{
										removeList = new List<SMarker.Comment>();
										removeListRes = new List<ResultInfo>();
									}
									removeList.Add(comment);
									removeListRes.Add(resInfo);
								}
							}
						}
					}

					if (removeList != null)
					{
						// If every comment failed, the operation ends locally on the main thread,
						// with those errors as its results and no sent comments.
						if (removeList.Count == operation.in_comments.Count)
						{
							MainThreadActions.Add(() =>
							{
								if (!System.Object.Equals(this.projectReference, operation.projectReference)) return;

								cache.upload_ops.Remove(operation.in_marker.GUID);
								operation.out_comments = new List<SMarker.Comment>();
								operation.results = new List<SMarkerOperation.Result>(removeList.Count);
								foreach (ResultInfo resInfo in removeListRes)
								{
									operation.results.Add(new SMarkerOperation.Result(resInfo));
								}
								this.endOperation(ResultInfo.Ok, operation);
								this.uploadStep();
							});

							return;
						}
						{
							// Otherwise the failed comments are removed and the log entry is
							// rewritten. A separate AddComments operation carrying only the failed
							// comments and their errors is finished locally, while the rest go on
							// to upload.
							foreach (SMarker.Comment comment in removeList) // remove bad snapshot
							{
								operation.in_comments.Remove(comment);
							}
							cache.SaveChanges(operation); // log overwrite without removed comments

							SMarkerOperation op = new SMarkerOperation()
							{
								projectReference = this.projectReference,
								code = SMarkerOperation.Code.AddComments,
								in_marker = operation.in_marker,
								src = operation.src,
							};

							op.in_comments = removeList;
							op.out_comments = new List<SMarker.Comment>();
							op.results = new List<SMarkerOperation.Result>(removeList.Count);
							foreach (ResultInfo resInfo in removeListRes)
							{
								op.results.Add(new SMarkerOperation.Result(resInfo));
							}
							MainThreadActions.Add(() =>
							{
								this.endOperation(ResultInfo.Ok, op);
							});
						}
                    }
				} // end AddComments


				else if (operation.code == SMarkerOperation.Code.FileUpload)
				{
					// The local file must exist and its hash must match local_file_hash; a missing
					// or changed file records an IOError, and the operation is finished locally.
					ResultInfo resInfo = ResultInfo.Ok;
					string data_path;
					if (cache.GetFile(operation.in_marker, operation.local_file_path, out data_path))
					{
						ulong current_hash = Hash.file(data_path);
						if (current_hash != operation.local_file_hash)
						{
							resInfo = new ResultInfo(Result.IOError, "Visual Operations file '" + operation.local_file_path + "' corrupted");
						}
					}
					else
					{
						resInfo = new ResultInfo(Result.IOError, "Visual Operations file '" + operation.local_file_path + "' not found");
					}
					operation.full_file_path = data_path;
					if (!resInfo.IsOk)
					{
						cache.ErrorsAdd(new SMarkerOperation() { projectReference = this.projectReference, code = SMarkerOperation.Code.FileUpload, in_marker = operation.in_marker, src = operation.src, local_file_path = operation.local_file_path, local_file_hash = operation.local_file_hash, result = new SMarkerOperation.Result(resInfo) });
						MainThreadActions.Add(() =>
						{
							cache.upload_ops.Remove(operation.in_marker.GUID);
							this.endOperation(ResultInfo.Ok, operation);
							this.uploadStep();
						});
						return;
					}
				} // end FileUpload


				this.web.MarkerOperationExec(project.Guard.NewContext("MarkerAPI.uploadMarkersStep"), operation, delegate(SMarkerOperation op)
				{
					ResultInfo resInfo = op.ResInfo;
					// Results are ignored when the project changed or the entry is gone; the
					// operation's streams are released in that case.
					if (!System.Object.Equals(this.projectReference, op.projectReference) || !cache.upload_ops.ContainsKey(operation.in_marker.GUID))
					{
						disposeStreams(operation);
						return;
					}
					// An entry replaced by another operation for the same marker means this result
					// no longer applies.
					if (cache.upload_ops[operation.in_marker.GUID] != operation)
					{
						disposeStreams(operation);
						return;
					}

					cache.upload_ops.Remove(operation.in_marker.GUID);
					
					// ErrorSkip decides whether a failure may be treated as done. Other failures
					// release the streams and clear the uploading flag without calling uploadStep.
					if (resInfo.IsOk || ErrorSkip(op, resInfo))
					{
						this.endOperation(op);

						this.uploadStep(); // retry other
					}
					else
					{
						disposeStreams(operation);
						this.doTryUploadingEvent(false);
					}
				});

			} // end log

		} // end step

		/// <summary>
		/// Delivers sync progress. answer is called at once, with exceptions logged. OnSyncList is
		/// raised later on the main thread, and only for an unchanged project. At 100 a requested
		/// resync runs through tryReSynk. The event and the resync both need enable_events.
		/// </summary>
		private void doSyncListEvent(ResultInfo res, int progress, Action<ResultInfo, int> answer)
		{
			if (answer != null)
			{
				try
				{
					answer(res, progress);
				}
				catch (Exception ex2)
				{
					Log.Write(ex2.ToString());
				}
			}

			if (this.enable_events)
			{
				if (this.OnSyncList != null)
				{
					ProjectReference prjRef = this.projectReference;
					MainThreadActions.Add(() =>
					{
						// The reference captured when the action was queued keeps the event from
						// firing for a project that changed before the action ran.
						if (prjRef == this.projectReference)
						{
							this.OnSyncList(res, progress);
						}
					});
				}
				if (progress == 100)
				{
					if (this.syncList_requestResync)
					{
						// Cleared before tryReSynk runs, so a request made during the resync is
						// kept for the next report at 100.
						this.syncList_requestResync = false;
						this.tryReSynk();
					}
				}
			}
		}
	}
}
