/*
 * Keeps an in-memory list and GUID map of marker presets for the open project and syncs them with
 * the server. Add writes accepted presets to the cache, then starts an upload loop that sends
 * logged cache operations one at a time. SyncList fetches all presets, which may arrive over
 * several callbacks. It then diffs them against the local list to apply adds and deletes, replays
 * remote operations queued during the sync, and restarts uploading. The syncList_executing and
 * upload_op flags keep a sync and an upload from overlapping.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using AppOp = vim.AppOp;

namespace vim
{
	public partial class MarkerAPI
	{

		public partial class PresetsAPI
		{
            /// <summary>
            /// The owning API, which supplies the project reference, cache, web layer and event
            /// switch.
            /// </summary>
            MarkerAPI THIS;

            public event Action OnSynced;
            public event Action<List<MarkerPreset>> OnAdded;
            public event Action<List<MarkerPreset>> OnDeleted;
            public event Action<List<MarkerPreset>> OnChanged;
            /// <summary>
            /// True from the GetAll request until its callback reports sync_complete. While set,
            /// uploadStep and OnConnectionEstablished return early.
            /// </summary>
            bool syncList_executing         = false;
            /// <summary>
            /// Marks a wanted sync. OnConnectionEstablished starts one only when this is set, and
            /// SyncList sets it even when it then finds itself offline.
            /// </summary>
            bool syncList_requestExecute    = false;

            /// <summary>
            /// Operations queued during a sync. They are replayed with an Ok result once the sync
            /// completes, then the list is dropped.
            /// </summary>
            List<MarkerPresetOperation> cacheOpInExecSyncList;

            /// <summary>
            /// The operation currently on its way to the server. Non-null means an upload is in
            /// flight.
            /// </summary>
            MarkerPresetOperation upload_op;

            /// <summary>
            /// Exceptions from handlers are logged and not passed to the caller.
            /// </summary>
            void sendSynced()
            {
                if (!THIS.enable_events)
                    return;

                if (OnSynced != null)
                    try
                    {
                        OnSynced();
                    }
                    catch (Exception ex) { Log.Write(ex.ToString()); }
            }
            /// <summary>
            /// Edit goes to OnChanged and Delete to OnDeleted. Every other code, Add included, goes
            /// to OnAdded. AddedCounter grows only for Add, and only after a handler ran without
            /// throwing.
            /// </summary>
            void sendEvent(MarkerPresetOperation.Code code, List<MarkerPreset> list)
            {
                Action<List<MarkerPreset>> action = OnAdded;
                if (code == MarkerPresetOperation.Code.Edit)
                    action = OnChanged;
                else if (code == MarkerPresetOperation.Code.Delete)
                    action = OnDeleted;

                if (!THIS.enable_events)
                    return;

                if (action != null)
                    try
                    {
                        action(list);
                        if(code == MarkerPresetOperation.Code.Add)
                            AddedCounter += list.Count;
                    }
                    catch (Exception ex) { Log.Write(ex.ToString()); }
            }

            /// <summary>
            /// Returns null when no project is open or the GUID is not loaded.
            /// </summary>
            public MarkerPreset GetLoaded(Guid GUID)
            {
                if (THIS.projectReference == null)
                    return null;
                MarkerPreset ret;
                map.TryGetValue(GUID, out ret);
                return ret;
            }

            /// <summary>
            /// Hands back a copy, so the caller's changes do not touch the internal list.
            /// </summary>
            public void GetAllLoaded(out List<MarkerPreset> result)
            {
                if (THIS.projectReference == null)
                {
                    result = new List<MarkerPreset>();
                }   else 
                    result = new List<MarkerPreset> (list);
            }
            
            /// <summary>
            /// Resets all state first, then loads from the cache. map.Add throws if the cache
            /// returns the same GUID twice.
            /// </summary>
            internal protected void OpenProject()
            {
                CloseProject();

                Cache.Presets preset = THIS.cache.presets;
                foreach (var preset_item in preset.GetAll())
                {
                    var cp = new MarkerPreset(preset_item);
                    list.Add(cp);
                    map.Add(cp.GUID, cp);
                }
			}
            
            internal protected void CloseProject()
            {
                list.Clear();
                map.Clear();

                syncList_executing      = false;
                syncList_requestExecute = false;
                cacheOpInExecSyncList   = null;
                upload_op               = null;
            }


            public bool IsSyncListExecuting
			{
				get => syncList_executing;
			}

            public bool IsUploading()
            {
                return upload_op != null;
            }

            /// <summary>
            /// Sends the first logged operation and records its db_request_id as the one executing.
            /// In the callback, results other than Ok, WrongParameters and AccessDenied stop the
            /// loop without endOperation, for example when Offline comes back. The loop then waits
            /// for the next tryStartUpload or a finished sync. Handled results call endOperation
            /// and move on to the next operation.
            /// </summary>
            void uploadStep()
            {
                if (!THIS.web.MarkerOperationEnabled())
                    return;

                if (upload_op != null || syncList_executing)
                    return;


                upload_op = THIS.cache.presets.getLogFirst();
                if (upload_op == null)
                    return;
                MarkerPresetOperation op = upload_op;
                THIS.cache.presets.execute_request_id = op.db_request_id;

                op.projectReference = THIS.projectReference;

                THIS.web.PresetsOperationExec(THIS.project.Guard.NewContext("PresetsAPI.uploadStep"), op, (ResultInfo res, MarkerPresetOperation op) =>
                {
                    if (!object.Equals(THIS.projectReference, op.projectReference))
                        return;

                    THIS.cache.presets.execute_request_id = 0;
                    upload_op = null;

                    if (res.res != Result.Ok && res.res != Result.WrongParameters && res.res != Result.AccessDenied)
                        return;

                    endOperation(res, op);

                    uploadStep();
                });
			}

            /// <summary>
            /// Only cloud projects upload. Local projects keep their changes in the cache only.
            /// </summary>
            void tryStartUpload()
            {
                if(THIS.projectReference.IsCloudProject()) uploadStep();
			}

            /// <summary>
            /// Retries a sync that was requested earlier but could not start, for example while
            /// offline.
            /// </summary>
            internal protected void OnConnectionEstablished()
            {
                if (syncList_executing || !syncList_requestExecute)
                    return;

                SyncList(THIS.project.Guard.NewContext("PresetsAPI.OnConnectionEstablished"), null, false);
			}

            public void SetFlagIsSyncListRequestExecutе()
            {
                syncList_requestExecute = true;
			}

            /// <summary>
            /// Exceptions from answer are logged and not passed to the caller.
            /// </summary>
            private void doSyncListEvent(ResultInfo res, Action<ResultInfo> answer)
            {
                if (answer != null)
                {
                    try
                    {
                        answer(res);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                    }
                }
            }

            public void SyncList(Action<ResultInfo> answer, bool detach = false)
			{
				// A null project makes IsDisposed evaluate to null, which is not false, so the
				// else branch reports UnexpectedError.
				if(THIS.project?.IsDisposed == false) 
                {
					SyncList(THIS.project.Guard.NewContext("PresetsAPI.SyncList"), answer, detach);
				}
			    else
                {
					var res = new ResultInfo(Result.UnexpectedError, "Project NOT open");
					doSyncListEvent(res, answer); 
				}
			}

            /// <summary>
            /// With no project it returns without calling answer. A sync already running gets
            /// Conflict, and offline gets Offline. Local projects report Ok without fetching
            /// anything.
            /// </summary>
            public void SyncList(AppOp.Context ctx, Action<ResultInfo> answer, bool detach = false)
            {
                if (THIS.projectReference == null)
                    return;

                if (syncList_executing)
                {
                    var res = new ResultInfo(Result.Conflict);
                    doSyncListEvent(res, answer);
                    return;

                }

                syncList_requestExecute = true;

                // Detached calls and do-not-disturb mode are judged by MarkerWebOperationEnabled.
                // All other calls are judged by MarkerOperationEnabled.
                bool is_enable_op = (detach || ralveto.Utils.GlobalConfig.IsDoNotDisturbMode ? THIS.web.MarkerWebOperationEnabled() : THIS.web.MarkerOperationEnabled());
                if (!is_enable_op)
                {
                    var res = new ResultInfo(Result.Offline);
                    doSyncListEvent(res, answer);

                    return;
                }

                if (!THIS.projectReference.IsCloudProject())
                {
                    doSyncListEvent(ResultInfo.Ok, answer);
                    return;
                }


                #region PrepareLocal
                MarkerPresetOperation op = new MarkerPresetOperation
                {
                    projectReference = THIS.projectReference,
                    code = MarkerPresetOperation.Code.GetAll,
                };
                #endregion

                // existMap and addedList are captured by the callback and shared across every
                // chunk of this one request.
                syncList_executing = true;
                Dictionary<Guid, MarkerPreset> existMap = null;
                List<MarkerPreset> addedList = null;

                THIS.web.PresetsOperationExec(ctx, op, (ResultInfo res, MarkerPresetOperation op) =>
                {
                    if (!object.Equals(THIS.projectReference, op.projectReference))
                        return;

                    // The callback may run several times, and sync_complete marks the last chunk.
                    if (op.sync_complete)
                        syncList_executing = false;

                    if (res.IsOk)
                    {
                        Cache.Presets preset = THIS.cache.presets;

                        // Built on the first successful chunk from the local presets, leaving out
                        // those the cache log reports for Add. Presets not yet uploaded must not
                        // be taken as deleted on the server.
                        if (existMap == null)
                        {
                            existMap = new Dictionary<Guid, MarkerPreset>(list.Count);
                            foreach (var p in list)
							{
								if (!preset.existLog(p.GUID, MarkerPresetOperation.Code.Add, true))
									existMap.Add(p.GUID, p);
							}
						}

                        // Each returned preset clears its local candidate, and every returned
                        // preset, even one already loaded, goes into addedList for endAdd.
                        if (op.out_presets != null)
                        {
                            foreach (var p in op.out_presets)
                            {
                                if (existMap.ContainsKey(p.GUID))
                                    existMap.Remove(p.GUID);
                            }
                            if (addedList == null)
                                addedList = new List<MarkerPreset>();
                            addedList.AddRange(op.out_presets);
                        }

                        if (op.sync_complete)
                        {
                            if (addedList != null)
                                endAdd(addedList);
                            // A loaded preset the server did not return, and that is not pending
                            // Add, is removed locally. For example, local presets A and B with the
                            // server returning only A means B is deleted.
                            if (existMap.Count > 0)
                            {
                                var item_in_list = new List<MarkerPreset>();
                                foreach (var kv in existMap)
                                {
                                    item_in_list.Add(kv.Value);
                                }
                                endDelete(item_in_list);
                            }

                            if (cacheOpInExecSyncList != null)
                            {
                                foreach (var _op in cacheOpInExecSyncList)
                                {
                                    this.endOperation(ResultInfo.Ok, _op);
                                }
                            }
						}
					}

					// Runs even when the final chunk failed, so queued operations are dropped
					// unapplied while Synced, answer and uploading still fire.
					if (op.sync_complete)
					{
						cacheOpInExecSyncList = null;
						sendSynced();
						doSyncListEvent(res, answer);
						uploadStep();
					}

				});
			}

            /// <summary>
            /// The task completes when answer runs. When SyncList returns early because no project
            /// is open, answer never runs and the task stays incomplete.
            /// </summary>
            public System.Threading.Tasks.Task<ResultInfo> SyncListAsync(AppOp.Context ctx, bool detach = false)
            {
                var tcs = new System.Threading.Tasks.TaskCompletionSource<ResultInfo>();
                SyncList(ctx, res => 
                {
                    tcs.SetResult(res);
                }, detach);
                return tcs.Task;
            }

			/// <summary>
			/// Skips presets with an empty GUID, presets already loaded, and duplicates in the
			/// input. A Node-role preset also needs a non-empty StampAbbr that no already accepted
			/// Node preset uses. For example, two Node presets with abbreviation "A" keep only the
			/// first. Cloud projects need ManageIssuePreset.
			/// </summary>
			public bool Add(List<MarkerPreset> _presets)
			{
				if (THIS.projectReference == null || _presets == null || _presets.Count == 0)
					return false;

                if (THIS.projectReference.IsCloudProject() && !THIS.cache.IsEnable(null, Marker.OP.ManageIssuePreset))
                    return false;



				var presets = new List<MarkerPreset>(_presets.Count);
				List<MarkerPreset> existPresets = new List<MarkerPreset>();
				foreach (var preset in _presets)
				{
					if (preset.GUID == Guid.Empty)
						continue;
					if (map.ContainsKey(preset.GUID))
						continue;
					if (existPresets.Find(pr => pr.GUID == preset.GUID) != null)
						continue;

					if (preset.Role == MarkerPreset.NodeRole.Node)
					{
						if (existPresets.Find(pr => pr.Role == MarkerPreset.NodeRole.Node && pr.StampAbbr == preset.StampAbbr) != null)
							continue;
						if (string.IsNullOrEmpty(preset.StampAbbr))
							continue;
					}

					existPresets.Add(preset);
					presets.Add(preset);
				}

				if (presets.Count == 0)
					return false;



				// The cache is written first, so the upload loop started below finds these presets
				// in its log.
				THIS.cache.presets.Add(presets);

				foreach (var preset in presets)
				{
					map.Add(preset.GUID, preset);
					list.Add(preset);
				}

                sendEvent(MarkerPresetOperation.Code.Add, presets);
                tryStartUpload();
                return true;
            }
        }
    }
}
