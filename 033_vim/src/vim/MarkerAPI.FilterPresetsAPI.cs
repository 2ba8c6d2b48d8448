/*
 * Keeps an in-memory copy of the open project's filter presets (list, map by GUID and order map),
 * filled from THIS.cache in OpenProject and emptied in CloseProject. Local Add and Change validate
 * presets, write them to the cache first, update memory, raise events and then start an upload
 * that sends logged operations to the server one at a time. SyncList fetches the full server set
 * and reconciles it with memory, respecting operations still pending in the cache log. The two
 * sync flags and upload_op keep a sync and an upload from running together, and every server
 * callback is dropped if the project changed meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;

namespace vim {
	public partial class MarkerAPI {

		public partial class FilterPresetsAPI {
			/// <summary>
			/// Owning API; supplies the project reference, cache, web client and the enable_events
			/// switch checked before every event.
			/// </summary>
			MarkerAPI THIS;

			/// <summary>
			/// syncList_executing is true only while a GetAll request is in flight;
			/// syncList_requestExecute records that a sync is wanted, so OnConnectionEstablished
			/// can retry it.
			/// </summary>
			private bool syncList_executing, syncList_requestExecute;
			private System.Collections.Generic.List<MarkerFilterPresetOperation> cacheOpInExecSyncList;

			public event Action OnSynced;
			public event Action<System.Collections.Generic.List<MarkerFilterPreset>> OnAdded;
			public event Action<System.Collections.Generic.List<MarkerFilterPreset>> OnDeleted;
			public event Action<System.Collections.Generic.List<MarkerFilterPresetChanges>> OnChanged;
			public event Action OnReordered;

			private void sendSynced() {
				if (!THIS.enable_events || OnSynced == null) return;
				try {
					OnSynced();
				} catch(Exception e) {
					Log.Write(e.ToString());
				}
			}
			private void sendEvent(MarkerFilterPresetOperation.Code code,List<MarkerFilterPreset> list) {
				// Every code except Delete goes to OnAdded.
				var e = OnAdded;
				if (code == MarkerFilterPresetOperation.Code.Delete) e = OnDeleted;
				if (!THIS.enable_events || e == null) return;
				try {
					e(list);
					// AddedCounter grows only for Add and only after the handlers return without
					// throwing.
					if (code == MarkerFilterPresetOperation.Code.Add) AddedCounter += list.Count;
				} catch(Exception e1) { Log.Write(e1.ToString()); }
			}
			private void sendEventChanged(List<MarkerFilterPresetChanges> list) {
				if (!THIS.enable_events || OnChanged == null) return;
				try {
					OnChanged(list);
				} catch(Exception e) {
					Log.Write(e.ToString());
				}
			}
			private void sendEventReorder() {
				if (!THIS.enable_events || OnReordered == null) return;
				try {
					OnReordered();
				} catch(Exception e) {
					Log.Write(e.ToString());
				}
			}

			public MarkerFilterPreset GetLoaded(Guid GUID) {
				if (THIS.projectReference == null) return null;
				MarkerFilterPreset v;
				map.TryGetValue(GUID, out v);
				return v;
			}
			public void GetAllLoaded(out List<MarkerFilterPreset> result) {
				if (THIS.projectReference == null) {
					result = new List<MarkerFilterPreset>();
					return;
				}
				// Returns a copy, so callers cannot change the internal list.
				result = new List<MarkerFilterPreset>(list);
			}
			public Dictionary<Guid,Int32> GetOrderMap() {
				// Returns the live dictionary, not a copy.
				return orderMap;
			}

			protected internal void OpenProject() {
				// Clearing first lets a reopen reuse map.Add without duplicate-key failures.
				CloseProject();
				var filters = THIS.cache.filterPresets;
				
				foreach (var c in filters.GetAll()) {
					var f = new MarkerFilterPreset(c);
					list.Add(f);
					map.Add(f.GUID, f);
				}
				foreach (var o in filters.GetOrder().Items) orderMap.Add(o.GUID, o.Order);
			}
			protected internal void CloseProject() {
				list.Clear();
				map.Clear();
				orderMap.Clear();
				syncList_executing = false;
				syncList_requestExecute = false;
				cacheOpInExecSyncList = null;
				upload_op = null;
			}

			public bool IsSyncListExecuting { get { return syncList_executing; } }

			MarkerFilterPresetOperation upload_op;
			public bool IsUploading() { return upload_op != null; }
			private void uploadStep() {
				if (!THIS.web.MarkerOperationEnabled()) return;
				// Only one upload at a time, and none during a sync; SyncList's callback calls
				// uploadStep again when it finishes.
				if (upload_op != null || syncList_executing) return;
				upload_op = THIS.cache.filterPresets.getLogFirst();
				if (upload_op == null) return;
				var first_op = upload_op;
				// The cache is told which logged request is in flight; the callback resets this to
				// 0.
				THIS.cache.filterPresets.execute_request_id = first_op.db_request_id;
				first_op.projectReference = THIS.projectReference;
				THIS.web.FilterPresetsOperationExec(first_op, (ResultInfo res, MarkerFilterPresetOperation op) => {
					// A reply for a project that is no longer open is ignored.
					if (!object.Equals(THIS.projectReference, op.projectReference)) return;
					THIS.cache.filterPresets.execute_request_id = 0;
					upload_op = null;
					// Ok, WrongParameters and AccessDenied all count as finished: the operation is
					// ended and the next log entry is sent, so the chain runs until getLogFirst
					// returns null.
					if (res.res!=Result.Ok && res.res != Result.WrongParameters && res.res != Result.AccessDenied) {
						
					} else {
						endOperation(res, op);
						uploadStep();
					}
					
				});
			}
			private void tryStartUpload() {
				if (THIS.projectReference.IsCloudProject()) uploadStep();
			}

			protected internal void OnConnectionEstablished() {
				if (syncList_executing || !syncList_requestExecute) return;
				SyncList(null);
			}

			/// <summary>
			/// Only sets the flag; the sync itself runs on the next OnConnectionEstablished.
			/// </summary>
			public void SetFlagIsSyncListRequestExecutе() {
				syncList_requestExecute = true;
			}

			private void doSyncListEvent(ResultInfo res,Action<ResultInfo> answer) {
				if (answer != null) {
					try {
						answer(res);
					} catch (Exception ex) {
						Log.Write(ex.ToString());
					}
				}
			}

			/// <summary>
			/// Reports Conflict if a sync is already running, Offline if the web check fails, and
			/// Ok without a request for a non-cloud project.
			/// </summary>
			public void SyncList(Action<ResultInfo> answer,bool detach=false) {
				if (THIS.projectReference == null) return;
				if (syncList_executing) {
					doSyncListEvent(new ResultInfo(Result.Conflict), answer);
					return;
				}
				// Set before the online check, so an Offline result is retried once the connection
				// is back.
				syncList_requestExecute = true;
				// detach or do-not-disturb mode uses MarkerWebOperationEnabled instead of
				// MarkerOperationEnabled.
				bool flag = (detach || ralveto.Utils.GlobalConfig.IsDoNotDisturbMode)?THIS.web.MarkerWebOperationEnabled(): THIS.web.MarkerOperationEnabled();
				if (!flag) {
					doSyncListEvent(new ResultInfo(Result.Offline),answer);
					return;
				}
				if(!THIS.projectReference.IsCloudProject()) {
					doSyncListEvent(ResultInfo.Ok, answer);
					return;
				}
				var op = new MarkerFilterPresetOperation();
				op.projectReference = THIS.projectReference;
				op.code = MarkerFilterPresetOperation.Code.GetAll;
				syncList_executing = true;
				THIS.web.FilterPresetsOperationExec(op, (ResultInfo res, MarkerFilterPresetOperation op1) => {
					if (!object.Equals(THIS.projectReference, op1.projectReference)) return;
					syncList_executing = false;
					if (res.IsOk) {
						var cache = THIS.cache.filterPresets;

						// Example: local A, B, C with an Add still logged for A, and the server
						// returns B; then only C is deleted, and A stays because it has not been
						// uploaded yet.
						var deleted = new Dictionary<Guid, MarkerFilterPreset>(list.Count);

						foreach (var f in list) {
							if(!cache.existLog(f.GUID, MarkerFilterPresetOperation.Code.Add,true)) deleted.Add(f.GUID,f);
						}
						
						foreach (var f in op1.out_presets) {
							if (deleted.ContainsKey(f.GUID)) deleted.Remove(f.GUID);
						}

						var deleted_list = new List<MarkerFilterPreset>();
						foreach (var d in deleted) {
							deleted_list.Add(d.Value);
						}
					

						
						// Server order is applied only when no local reorder is waiting in the
						// log.
						if (!cache.existLogReorder()) endReorder(op1.out_orders);

						endAdd(op1.out_presets);
						endDelete(deleted_list);
						// Operations gathered while the sync ran are ended as Ok after
						// reconciliation.
						if(cacheOpInExecSyncList!=null) {
							foreach(var t in cacheOpInExecSyncList) {
								endOperation(ResultInfo.Ok,t);
							}
						}
                        
					}
					// Cleared on failure too; then the events, the caller's callback and finally
					// the resumed upload follow in that order.
					cacheOpInExecSyncList = null;
					sendSynced();
					doSyncListEvent(res, answer);
					uploadStep();
				});
			}


			/// <summary>
			/// Skips presets with an empty GUID, repeats within the batch, GUIDs already loaded,
			/// and Everyone-shared presets unless the project is cloud and ManageIssueFilterSet is
			/// allowed; returns false if none remain.
			/// </summary>
			public bool Add(List<MarkerFilterPreset> _presets) {
				if (THIS.projectReference == null || _presets == null || _presets.Count == 0) {
					return false;
				}

				var presets = new List<MarkerFilterPreset>(_presets.Count);
				var guid_map = new HashSet<Guid>();
				foreach (var _preset in _presets) {
					if (_preset.GUID == Guid.Empty) continue;
					if (guid_map.Contains(_preset.GUID)) continue;
					if (_preset.Share == MarkerFilterPreset.ShareEnum.Everyone && (!THIS.projectReference.IsCloudProject()
							||!THIS.cache.IsEnable(null, Marker.OP.ManageIssueFilterSet, false))) continue;
					if (map.ContainsKey(_preset.GUID)) continue;
					guid_map.Add(_preset.GUID);
					presets.Add(_preset);
				}

				if (presets.Count == 0) return false;

				// The cache gets the batch before memory, then the event fires and upload starts.
				THIS.cache.filterPresets.Add(presets);
				foreach (var f in presets) {
					map.Add(f.GUID, f);
					list.Add(f);
				}

				sendEvent(MarkerFilterPresetOperation.Code.Add,presets);
				tryStartUpload();
				return true;
			}

			
			/// <summary>
			/// Applies server presets: unknown GUIDs are added unless a Delete is logged for them,
			/// and known ones are merged as changes.
			/// </summary>
			private void endAdd(List<MarkerFilterPreset> out_presets) {
				if (out_presets == null || out_presets.Count == 0)	return;

				List<MarkerFilterPreset> addedList = null;
				List<MarkerFilterPreset> updateList = null;

				foreach (var f in out_presets) {
					if(!map.ContainsKey(f.GUID)) {
						//Если в данный момент не выполняется операция Delete.
						if(!THIS.cache.filterPresets.existLog(f.GUID, MarkerFilterPresetOperation.Code.Delete, false)) {
							if (addedList == null) addedList = new List<MarkerFilterPreset>(out_presets.Count);
							addedList.Add(f);
						}
					}else {
						if(f.GUID!= Guid.Empty) {
							if (updateList == null) updateList = new List<MarkerFilterPreset>(out_presets.Count);
							updateList.Add(f);
						}
					}
				}

				if (addedList != null) {
					foreach (var f in addedList) {
						map.Add(f.GUID, f);
						list.Add(f);
						// The cache receives a new copy built from the preset, while memory holds
						// the server object itself.
						THIS.cache.filterPresets.EndAdd(new MarkerFilterPreset(f));
					}
					sendEvent(MarkerFilterPresetOperation.Code.Add,addedList);
				}
				if(updateList!=null) {
					var changes = _endChanged(updateList);
					if (changes != null) sendEventChanged(changes);
				}
			}

			/// <summary>
			/// В локальном кеше обновляем данные по GUID. Возвращает false если такого GUID нет.
			/// </summary>
			public bool Change(List<MarkerFilterPreset> _presets) {
				if (THIS.projectReference == null || _presets == null || _presets.Count==0) {
					return false;
				}
				var presets = new List<MarkerFilterPreset>(_presets.Count);
				var guid_map = new HashSet<Guid>();
				foreach (var _preset in _presets) {
					if (_preset.GUID == Guid.Empty) continue;
					if (guid_map.Contains(_preset.GUID)) continue;
					if (!map.ContainsKey(_preset.GUID)) continue;
					var curr_key= THIS.cache.filterPresets.Get(_preset.GUID);
					// The permission rule applies when either the new or the current value is
					// shared with Everyone, so it covers switching into or out of that share.
					if ((_preset.Share == MarkerFilterPreset.ShareEnum.Everyone || curr_key.Share == MarkerFilterPreset.ShareEnum.Everyone)
						&& (!THIS.projectReference.IsCloudProject() || !THIS.cache.IsEnable(null, Marker.OP.ManageIssueFilterSet, false))) continue; 
					guid_map.Add(_preset.GUID);
					presets.Add(_preset);
				}

				if (presets.Count == 0) return false;

				// A null result from the cache means nothing was applied, and the method returns
				// false without an event.
				var changes = THIS.cache.filterPresets.Change(presets);
				if (changes == null) return false;
				
				sendEventChanged(changes);
				tryStartUpload();
				return true;
			}

			/// <summary>
			/// Presets whose GUID is not loaded are ignored, since _endChanged indexes map
			/// directly.
			/// </summary>
			private void endChange(List<MarkerFilterPreset> out_presets) {
				if (out_presets == null || out_presets.Count == 0) return;

				var updateList = new List<MarkerFilterPreset>(out_presets.Count);

				foreach (var f in out_presets) {
					if (map.ContainsKey(f.GUID)) {
						updateList.Add(f);
					}
				}

				var changes = _endChanged(updateList);
				if(changes!=null) sendEventChanged(changes);
			}

			/// <summary>
			/// Merges each preset into the loaded object through the cache; only results with
			/// nonzero Fields are kept, and null is returned when nothing differed.
			/// </summary>
			private List<MarkerFilterPresetChanges> _endChanged(List<MarkerFilterPreset> list) {
				List<MarkerFilterPresetChanges> changes = null;
				foreach (var preset in list) {
					var c = THIS.cache.filterPresets.Merge(preset, map[preset.GUID]);
					if ((int)c.Fields!=0) {
						if (changes == null) changes = new List<MarkerFilterPresetChanges>();
						changes.Add(c);
					}
				}
				return changes;
			}


		}

	}
}
