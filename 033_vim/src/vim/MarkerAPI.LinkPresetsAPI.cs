/*
 * Keeps the open project's link presets in memory and in step with a local cache and, for cloud
 * projects, with the server. Presets live in both a list, which keeps arrival order, and a map
 * keyed by GUID; orderMap holds display positions. Local Add, Change, Delete and Reorder write to
 * the cache first, then update memory, raise events and start an upload loop that sends logged
 * operations one at a time. SyncList fetches the server's full state and reconciles it with memory
 * while respecting pending local log entries, then replays remote operations that arrived during
 * the sync. AppearSetsAPI follows the same pattern, but posts its events to the main thread and
 * drops them if the project changed meanwhile.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using ralveto;
using amazon.lib;

namespace vim
{
    public partial class MarkerAPI
    {        
        public partial class FavoriteAttribsAPI
        {
        }


        /// <summary>
        /// All state here belongs to the currently open project: OpenProject fills it from the
        /// cache, and CloseProject empties it.
        /// </summary>
        public class LinkPresetsAPI
        {
            /// <summary>
            /// Owning MarkerAPI, which supplies the project reference, the cache, the web layer and
            /// the global event switch.
            /// </summary>
            private MarkerAPI THIS;
            /// <summary>
            /// Holds the same objects as map, in arrival order. Every add or remove must touch both
            /// collections, or GetAllLoaded and GetLoaded will disagree.
            /// </summary>
            private List<LinkPreset> list = new List<LinkPreset>();
            private Dictionary<Guid, LinkPreset> map = new Dictionary<Guid, LinkPreset>();
            /// <summary>
            /// Maps a GUID to its order position, either loaded from the cache or accepted from the
            /// server. GetOrderMap hands out this live instance, and Reorder passes it to the
            /// cache.
            /// </summary>
            private Dictionary<Guid, int> orderMap = new Dictionary<Guid, int>();
            /// <summary>
            /// True while a GetAll request is in flight. It blocks uploadStep and a second
            /// SyncList, and diverts incoming remote operations into cacheOpInExecSyncList.
            /// </summary>
            private bool syncList_executing;
            /// <summary>
            /// Marks that a sync was asked for; OnConnectionEstablished starts SyncList only when
            /// it is set.
            /// </summary>
            private bool syncList_requestExecute;
            /// <summary>
            /// Remote operations received during a sync. They are applied after a successful sync
            /// and dropped after a failed one.
            /// </summary>
            private List<LinkPresetOperation> cacheOpInExecSyncList;
            /// <summary>
            /// Operation currently being sent; while it is non-null, uploadStep starts nothing new.
            /// </summary>
            private LinkPresetOperation upload_op;

            public event Action OnSynced;
            public event Action<IReadOnlyList<LinkPreset>> OnAdded;
            public event Action<IReadOnlyList<LinkPreset>> OnDeleted;
            public event Action<IReadOnlyList<LinkPreset>> OnChanged;
            public event Action OnReordered;

            protected internal LinkPresetsAPI(MarkerAPI api)
            {
                THIS = api;
            }
            
            /// <summary>
            /// Handler exceptions are logged and swallowed, so the sync callback still goes on to
            /// call the caller's answer and uploadStep.
            /// </summary>
            private void sendSynced() 
            {
                if (!THIS.enable_events || OnSynced == null) return;
                
                try 
                {
                    OnSynced();
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                }
            }
            /// <summary>
            /// Picks the event from the code: Edit raises OnChanged, Delete raises OnDeleted, and
            /// any other code raises OnAdded. Handlers run synchronously on the calling thread.
            /// </summary>
            private void sendEvent(LinkPresetOperation.Code code, List<LinkPreset> list)
            {
                Action<IReadOnlyList<LinkPreset>> action = OnAdded;
                if (code == LinkPresetOperation.Code.Edit) action = OnChanged;
                else if (code == LinkPresetOperation.Code.Delete) action = OnDeleted;
                if (!THIS.enable_events || action == null) return;

                try 
                {
                    action(list);
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                }
                
            }
            private void sendEventReorder()
            {
                if (!THIS.enable_events || OnReordered == null) return;

                try 
                {
                    OnReordered();
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                }
            }

            /// <summary>
            /// Returns null when no project is open or the GUID is not loaded.
            /// </summary>
            public LinkPreset GetLoaded(Guid GUID)
            {
                if (THIS.projectReference == null) return null;
                LinkPreset set;
                map.TryGetValue(GUID, out set);

                return set; 
            }
            
            /// <summary>
            /// Returns a copy, so the caller can keep it while the internal list changes.
            /// </summary>
            public IReadOnlyList<LinkPreset> GetAllLoaded()
            {
                if (THIS.projectReference == null)
                {
                    return Array.Empty<LinkPreset>();
                }

                return new List<LinkPreset>(list);
            }
            
            /// <summary>
            /// Returns the live dictionary rather than a copy. Edits made by the caller are what a
            /// later Reorder call hands to the cache.
            /// </summary>
            public Dictionary<Guid, int> GetOrderMap()
            {
                return orderMap;
            }

            /// <summary>
            /// Refuses when the argument is the very object stored under its GUID, because
            /// re-keying it would leave map pointing at a stale key. Copies and unloaded presets
            /// get a new GUID.
            /// </summary>
            public void AssignNewGuid(LinkPreset mss) 
            {
                if (GetLoaded(mss.GUID) == mss) throw new ArgumentException("Unsupported operation");
                mss.AssignNewGuid(); 
            }


            /// <summary>
            /// Dereferences projectReference, so callers reach it only after checking that a
            /// project is open.
            /// </summary>
            private bool isCloudProject()
            {
                return THIS.projectReference.IsCloudProject();
            }


            /// <summary>
            /// Clears first so that reopening starts from empty. map.Add throws on a duplicate
            /// GUID, so the cache must return unique GUIDs.
            /// </summary>
            protected internal void OpenProject()
            {
                CloseProject();
                var cache = THIS.cache.linkpresets;

                var list = cache.GetAll();
                foreach (var item in list)
                {
                    this.list.Add(item);
                    this.map.Add(item.GUID, item);
                }
                
                var order = cache.GetOrder();
                foreach (var item in order.Items)
                    orderMap.Add(item.GUID, item.Order);
            }
            /// <summary>
            /// Resets the sync flags and the pending upload. Web callbacks that arrive later are
            /// ignored because they compare their op's projectReference with the current one.
            /// </summary>
            protected internal void CloseProject()
            {
                list.Clear();
                map.Clear();
                orderMap.Clear();

                syncList_executing = false;
                syncList_requestExecute = false;
                cacheOpInExecSyncList = null;
                upload_op = null;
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
            /// Takes the first logged operation from the cache, sends it, and on completion handles
            /// the result and calls itself again. This drains the log one operation at a time until
            /// it is empty, uploading is disabled, or a network-type error occurs.
            /// </summary>
            private void uploadStep()
            {
                if (!THIS.web.MarkerOperationEnabled()) return;
                // SyncList calls uploadStep itself when it finishes, so returning here during a
                // sync loses nothing.
                if (upload_op != null || syncList_executing) return;

                upload_op = THIS.cache.linkpresets.getLogFirst();
                if (upload_op == null) return;

                var op = upload_op;
                THIS.cache.linkpresets.execute_request_id = op.db_request_id;

                op.projectReference = THIS.projectReference;
                op.projectUUID = THIS.project.Params.uuid;
                THIS.web.LinkPresetsOperationExec(op, (ResultInfo res, LinkPresetOperation op) =>
                {
                    // A callback for a project that has since been closed or switched is dropped
                    // without touching any state.
                    if (!object.Equals(THIS.projectReference, op.projectReference)) return;

                    THIS.cache.linkpresets.execute_request_id = 0;
                    upload_op = null;

                    // WrongParameters and AccessDenied are treated as final answers: endOperation
                    // removes the op from the log and the loop moves on. Any other failure leaves
                    // the op logged with upload_op cleared, so a later uploadStep sends it again.
                    if (res.res != Result.Ok &&
                        res.res != Result.WrongParameters && res.res != Result.AccessDenied)
                    {
                        // ошибка работы с интернетом... закончим итерацию, возобновим, когда обновиться сетевой статус
                        return; 
                    }

                    endOperation(res, op);
                    uploadStep();
                });
            }
            /// <summary>
            /// Local projects keep their changes only in the cache, so nothing is uploaded for
            /// them.
            /// </summary>
            private void tryStartUpload()
            {
                if ( isCloudProject() ) uploadStep();
            }

            /// <summary>
            /// Retries a sync that was requested earlier, for example one answered Offline, once
            /// the connection is back.
            /// </summary>
            protected internal void OnConnectionEstablished()
            {
                if (syncList_executing || !syncList_requestExecute) return;
                SyncList(null);
            }

            /// <summary>
            /// Marks a sync as wanted without running it, so OnConnectionEstablished will start it.
            /// </summary>
            public void SetFlagIsSyncListRequestExecutе() 
            { 
                syncList_requestExecute = true;
            }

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
            /// <summary>
            /// The answer receives Conflict if a sync is already running, Offline if web operations
            /// are disabled, Ok at once for a non-cloud project, and otherwise the server result.
            /// With no project open, it returns without calling answer at all.
            /// </summary>
            public void SyncList(Action<ResultInfo> answer, bool detach = false)
            {
                if (THIS.projectReference == null)
                {
                    return;
                }

                if (syncList_executing)
                {
                    doSyncListEvent(new ResultInfo(Result.Conflict), answer);
                    return;
                }

                syncList_requestExecute = true;

                // Detached calls and do-not-disturb mode check MarkerWebOperationEnabled; normal
                // calls check MarkerOperationEnabled.
                bool enable = (detach || ralveto.Utils.GlobalConfig.IsDoNotDisturbMode) ? THIS.web.MarkerWebOperationEnabled() : THIS.web.MarkerOperationEnabled();
                if (!enable)
                {
                    doSyncListEvent(new ResultInfo(Result.Offline), answer);
                    return;
                }

                if (!isCloudProject())
                {
                    doSyncListEvent(ResultInfo.Ok, answer);
                    return;
                }


                var op = new LinkPresetOperation();
                op.projectReference = THIS.projectReference;
                op.projectUUID = THIS.project.Params.uuid;
                op.code = LinkPresetOperation.Code.GetAll;

                syncList_executing = true;

                // Starts out null, so the callback builds it from memory as it stands when the
                // response arrives, not when the request was sent.
                Dictionary<Guid, LinkPreset> existMap = null;
                THIS.web.LinkPresetsOperationExec(op, (ResultInfo res, LinkPresetOperation op) =>
                {
                    if (!object.Equals(THIS.projectReference, op.projectReference)) return;
                    
                    // Cleared for every result, so a failed sync does not block later syncs,
                    // uploads or remote operations.
                    syncList_executing = false;

                    if (res.IsOk)
                    {
                        var cache = THIS.cache.linkpresets;

                        //1. fill existMap - add not exist after op
                        if (existMap == null)
                        {
                            // Collects local presets with no Add entry in the cache log. A preset
                            // added locally but not yet uploaded must not be deleted just because
                            // the server lacks it. Example: A is on the server, B is unsent, and C
                            // is gone from the server. existMap is {A, C}; the server returns A,
                            // which leaves {C}, and C is deleted.
                            existMap = new Dictionary<Guid, LinkPreset>(list.Count);
                            foreach (var item in list)
                            {
                                if (!cache.existLog(item.guid, LinkPresetOperation.Code.Add, true))
                                    existMap.Add(item.GUID, item);
                            }
                        }

                        //2. operation Adds
                        if (op.out_presets != null)
                        {
                            // Anything the server returned is kept, so it is taken out of the
                            // deletion candidates.
                            foreach (var item in op.out_presets)
                            {
                                if (existMap.ContainsKey(item.GUID)) existMap.Remove(item.GUID);
                            }

                            // endAdd adds unknown GUIDs and merges known ones into the stored
                            // objects.
                            endAdd(op.out_presets);
                        }


                        //3. Check leftover items in exitsMap
                        if (existMap.Count > 0)
                        {
                            List<LinkPreset> toDeletes = new List<LinkPreset>();
                            foreach (var item in existMap)
                            {
                                toDeletes.Add(item.Value);
                            }

                            // Whatever the server lacks is removed from memory and passed to the
                            // cache's EndDelete. After this, the server order is applied unless a
                            // local reorder is still logged.
                            endDelete(toDeletes);
                        }


                        //4. Reorder
                        if ( !cache.existLogReorder() ) endReorder(op.out_orders);


                        //5. execute operation, which get in run sync list
                        if (cacheOpInExecSyncList != null)
                        {
                            // Replays the queued remote operations after the server state has been
                            // applied. Their db_request_id is 0, so endOperation does not touch
                            // the cache log for them.
                            foreach (var item in cacheOpInExecSyncList)
                            {
                                endOperation(ResultInfo.Ok, item);
                            }
                        }
                    }

                    // Dropped here even when the sync failed, so those queued remote operations
                    // are lost.
                    cacheOpInExecSyncList = null;
                    sendSynced();


                    doSyncListEvent(res, answer);

                    // Resumes the uploads that were held back while the sync ran.
                    uploadStep();
                });
            }


            /// <summary>
            /// The set argument is not used. The result depends only on the project type and the
            /// ManageProjectRights check, and local projects always get Ok.
            /// </summary>
            private ResultInfo checkPermision(LinkPreset set)
            {
                if ( isCloudProject() && !THIS.cache.IsEnable(null, Marker.OP.ManageProjectRights, false, false) )
                {
                    return new ResultInfo(Result.AccessDenied);
                }

                return ResultInfo.Ok;
            }
            /// <summary>
            /// Stops at the first denial. An empty list yields Ok.
            /// </summary>
            private ResultInfo checkPermision(IReadOnlyList<LinkPreset> sets)
            {
                foreach (var item in sets)
                {
                    var prm_res = checkPermision(item);
                    if (!prm_res.IsOk) return prm_res;
                }

                return ResultInfo.Ok;
            }
            public ResultInfo Add(IReadOnlyList<LinkPreset> _sets)
            {
                if (THIS.projectReference == null || _sets == null || _sets.Count == 0)
                {
                    return new ResultInfo(Result.WrongParameters);
                }
                var prm_res = checkPermision(_sets);
                if (!prm_res.IsOk) return prm_res;


                var sets = new List<LinkPreset>(_sets.Count);

                var guidSet = new List<LinkPreset>();
                foreach (var set in _sets)
                {
                    // Skips presets with an empty GUID, GUIDs already loaded, and repeats within
                    // the input, where the first occurrence wins. Example: [X, X2 with X's GUID, Y
                    // already loaded] leaves [X].
                    if (set.GUID == Guid.Empty) continue;

                    if (map.ContainsKey(set.GUID)) continue;
                    if (guidSet.Find((LinkPreset pr) => pr.GUID == set.GUID) != null) continue;

                    guidSet.Add(set);
                    sets.Add(set);
                }
                if (sets.Count == 0) return new ResultInfo(Result.NoChanges);
                

                // The cache is written before memory, so a failed cache write leaves memory and
                // events untouched.
                var cache_result = THIS.cache.linkpresets.Add(sets);
                if (!cache_result.IsOk) return cache_result;
                

                //2 success
                foreach (var item in sets)
                {
                    map.Add(item.GUID, item);
                    list.Add(item);
                }
                // The caller's own objects become the stored instances and are what the event
                // carries.
                sendEvent(LinkPresetOperation.Code.Add, sets);
                tryStartUpload();

                return ResultInfo.Ok;
            }
            /// <summary>
            /// Applies presets reported by the server. An unknown GUID is added unless the cache
            /// log holds a Delete for it, which keeps a locally deleted preset from coming back. A
            /// known GUID is merged instead.
            /// </summary>
            private void endAdd(List<LinkPreset> out_sets)
            {
                if (out_sets == null || out_sets.Count == 0) return;


                //1. Adding
                List<LinkPreset> addeds = null;
                List<LinkPreset> cheangeds = null;
                foreach (var item in out_sets)
                {
                    if (!map.ContainsKey(item.GUID))
                    {
                        // check doubles
                        if (THIS.cache.linkpresets.existLog(item.guid, LinkPresetOperation.Code.Delete, false)) continue;

                        if (addeds == null) addeds = new List<LinkPreset>(out_sets.Count);
                        addeds.Add(item);
                    }
                    else
                    {
                        if (item.GUID == Guid.Empty) continue;

                        if (cheangeds == null) cheangeds = new List<LinkPreset>(out_sets.Count);
                        cheangeds.Add(item);
                    }
                }
                if (addeds != null)
                {
                    foreach (var item in addeds)
                    {
                        map.Add(item.GUID, item);
                        list.Add(item);
                        THIS.cache.linkpresets.EndAdd(item);
                    }

                    sendEvent(LinkPresetOperation.Code.Add, addeds);
                }


                //2 Changes
                if (cheangeds != null)
                {
                    // Merge returns non-null only for presets it actually changed, and only those
                    // raise OnChanged.
                    var new_cheangeds = _endChanged(cheangeds);
                    if (new_cheangeds != null) sendEvent(LinkPresetOperation.Code.Edit, new_cheangeds);
                }                   
            }


            /// <summary>
            /// Filters the input like Add, but keeps only GUIDs that are already loaded. The stored
            /// objects are not replaced here. The cache's Change returns the presets it really
            /// changed, and only those are reported and uploaded.
            /// </summary>
            public ResultInfo Change(IReadOnlyList<LinkPreset> _sets)
            {
                if (THIS.projectReference == null || _sets == null || _sets.Count == 0)
                {
                    return new ResultInfo(Result.WrongParameters);
                }
                var prm_res = checkPermision(_sets);
                if (!prm_res.IsOk) return prm_res;


                var sets = new List<LinkPreset>(_sets.Count);

                var guidSet = new List<LinkPreset>();
                foreach (var set in _sets)
                {
                    if (set.GUID == Guid.Empty) continue;

                    if (!map.ContainsKey(set.GUID)) continue;
                    if (guidSet.Find((LinkPreset pr) => pr.GUID == set.GUID) != null) continue;

                    guidSet.Add(set);
                    sets.Add(set);
                }
                if (sets.Count == 0) return new ResultInfo(Result.NoChanges);
                

                var cache_news = THIS.cache.linkpresets.Change(sets);
                if ( cache_news.Count == 0) return new ResultInfo(Result.NoChanges);

                
                //2 success
                sendEvent(LinkPresetOperation.Code.Edit, cache_news);
                tryStartUpload();
                return ResultInfo.Ok;
            }
            /// <summary>
            /// Drops server edits for GUIDs not loaded, because _endChanged indexes map directly.
            /// </summary>
            private void endChange(List<LinkPreset> out_sets)
            {
                if (out_sets == null || out_sets.Count == 0) return;


                //1. Check existing
                var exists = new List<LinkPreset>(out_sets.Count);
                foreach (var item in out_sets)
                {
                    if (map.ContainsKey(item.GUID))
                    {
                        exists.Add(item);
                    }
                }

                
                //2. Change
                var new_cheangeds = _endChanged(exists);
                if (new_cheangeds != null) sendEvent(LinkPresetOperation.Code.Edit, new_cheangeds);
            }
            /// <summary>
            /// Every GUID in new_list must be in map, or the indexer throws KeyNotFoundException.
            /// Returns null rather than an empty list when nothing changed.
            /// </summary>
            private List<LinkPreset> _endChanged(List<LinkPreset> new_list)
            {
                List<LinkPreset> cheangeds = null;
                
                foreach (var item in new_list)
                {
                    var new_set = THIS.cache.linkpresets.Merge(item, map[item.GUID]);
                    if (new_set != null)
                    {
                        if (cheangeds == null) cheangeds = new List<LinkPreset>(new_list.Count);
                        cheangeds.Add(new_set);
                    }
                }

                return cheangeds;
            }


            /// <summary>
            /// Filters like Change, using a HashSet for repeats. Returns NoChanges when nothing
            /// loaded remains.
            /// </summary>
            public ResultInfo Delete(IReadOnlyList<LinkPreset> _sets)
            {
                if (THIS.projectReference == null || _sets == null || _sets.Count == 0)
                {
                    return new ResultInfo(Result.WrongParameters);
                }

                var prm_res = checkPermision(_sets);
                if (!prm_res.IsOk) return prm_res;


                var sets = new List<LinkPreset>(_sets.Count);

                var guidSet = new HashSet<Guid>();
                foreach (var set in _sets)
                {
                    if (set.GUID == Guid.Empty) continue;


                    if (!map.ContainsKey(set.GUID)) continue;
                    if (guidSet.Contains(set.GUID)) continue;

                    guidSet.Add(set.GUID);
                    sets.Add(set);
                }
                if (sets.Count == 0) return new ResultInfo(Result.NoChanges);


                var cache_result = THIS.cache.linkpresets.Delete(sets);
                if (!cache_result.IsOk) return cache_result;


                //2 success
                foreach (var set in sets)
                {
                    // Removes the instance held in map, so the entry goes even when the caller
                    // passed a different object with the same GUID.
                    var setMain = map[set.GUID];
                    map.Remove(set.GUID);
                    list.Remove(setMain);
                }
                sendEvent(LinkPresetOperation.Code.Delete, sets);
                tryStartUpload();

                return ResultInfo.Ok;
            }
            /// <summary>
            /// Collects the stored instances before removing them, so the event and the cache's
            /// EndDelete get the objects that were actually loaded.
            /// </summary>
            private void endDelete(List<LinkPreset> out_sets)
            {
                if (out_sets == null || out_sets.Count == 0) return;

                List<LinkPreset> toDeletes = null;
                foreach (var item in out_sets)
                {
                    if (map.ContainsKey(item.GUID))
                    {
                        if (toDeletes == null) toDeletes = new List<LinkPreset>(out_sets.Count);

                        //save links before delete
                        toDeletes.Add(map[item.GUID]);
                    }
                }
                if (toDeletes == null) return;


                foreach (var item in toDeletes)
                {
                    map.Remove(item.GUID);
                    list.Remove(item);

                    THIS.cache.linkpresets.EndDelete(item);
                }

                sendEvent(LinkPresetOperation.Code.Delete, toDeletes);
            }


            /// <summary>
            /// Expected use: edit the dictionary from GetOrderMap, then call Reorder. Returns false
            /// when no project is open or the cache rejects the order; no event or upload happens
            /// in that case.
            /// </summary>
            public bool Reorder()
            {
                if (THIS.projectReference == null) return false;
                if (!THIS.cache.linkpresets.Reorder(this.orderMap)) return false;

                sendEventReorder();
                tryStartUpload();
                return true;
            }
            /// <summary>
            /// Keeps the first entry for each GUID. Example: [(A,1), (B,2), (A,5)] becomes {A:1,
            /// B:2}. orderMap is cleared and refilled in place, so dictionaries already returned by
            /// GetOrderMap see the new order.
            /// </summary>
            private void endReorder(List<LinkPresetOrder.Item> out_orders)
            {
                if (out_orders == null || out_orders.Count == 0) return;


                var normol = new Dictionary<Guid, int>(out_orders.Count);
                foreach (var ord in out_orders) if ( !normol.ContainsKey(ord.GUID) ) normol.Add(ord.GUID, ord.Order);
                    

                if (!THIS.cache.linkpresets.EndReorder(normol)) return;

                this.orderMap.Clear();
                foreach (var ord in normol) this.orderMap.Add(ord.Key, ord.Value);

                sendEventReorder();
            }


            /// <summary>
            /// Builds an operation from a remote notification; read-only projects ignore these
            /// notifications. A parse error is logged and the operation is still applied with
            /// whatever was parsed. Null lists make the end* methods return early.
            /// </summary>
            public void RemoteLinkPresetOperation(LinkPresetOperation.Code code, string sJsonAttribs, string sJsonOrders)
            {
                if (THIS.projectReference == null || THIS.IsReadOnly()) return;

                var new_op = new LinkPresetOperation();
                new_op.projectReference = THIS.projectReference;                
                new_op.projectUUID = THIS.project.Params.uuid;
                new_op.code = code;

                try
                {
                    if (!string.IsNullOrEmpty(sJsonAttribs)) 
                        new_op.out_presets = LinkPreset.ListFromJsonString(sJsonAttribs);

                    if (!string.IsNullOrEmpty(sJsonOrders))
                    {
                        var order_normol = LinkPresetOrder.FromBase64String(sJsonOrders);
                        if (order_normol != null) new_op.out_orders = order_normol.Items;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write($"RemoteLinkPresetOperation: {code}, attribs:{sJsonAttribs}, order:{sJsonOrders}");
                    Log.Write(ex.ToString());
                }

                // During a sync the operation is queued, because the sync is about to replace
                // memory with server state; it is applied once that state is in.
                if (syncList_executing)                
                {
                    // will be executed after sync list, in close project will be free memory
                    if (cacheOpInExecSyncList == null) cacheOpInExecSyncList = new List<LinkPresetOperation>();
                    cacheOpInExecSyncList.Add(new_op);
                }
                else endOperation(amazon.lib.ResultInfo.Ok, new_op);
            }
            /// <summary>
            /// When db_request_id is non-zero, the op is removed from the cache log along with its
            /// result, even when that result is a failure. Remote and replayed ops carry 0. Codes
            /// other than the four listed, such as GetAll, change nothing.
            /// </summary>
            private void endOperation(ResultInfo res, LinkPresetOperation op)
            {
                if (!object.Equals(THIS.projectReference, op.projectReference)) return;
                if (op.db_request_id != 0) THIS.cache.linkpresets.RemoveOperation(res, op);
                if ( !res.IsOk ) return;

                // Can be executed in sync list, db_request_id == 0

                switch (op.code)
                {
                    case LinkPresetOperation.Code.Add: endAdd(op.out_presets); break;
                    case LinkPresetOperation.Code.Edit: endChange(op.out_presets); break;
                    case LinkPresetOperation.Code.Delete: endDelete(op.out_presets); break;
                    case LinkPresetOperation.Code.Reorder: endReorder(op.out_orders); break;
                }
            }


            /// <summary>
            /// Reads a preset file without touching loaded state. orderMap stays null when the file
            /// has no order, and empty or repeated GUIDs are skipped. Exceptions are returned as a
            /// ResultInfo.
            /// </summary>
            public ResultInfo Import(string filePath, out List<LinkPreset> sets, out Dictionary<Guid, int> orderMap)
            {
                sets = null;
                orderMap = null;

                try
                {
                    using (FileStream file = System.IO.File.OpenRead(filePath))
                    {
                        LinkPresetFile content = vim.MarkerAPI.Cache.LinkPresets.Load(file);
                        
                        sets = content.Presets;

                        if (content.Order != null && content.Order.Items != null && content.Order.Items.Count > 0)
                        {
                            orderMap = new Dictionary<Guid, int>(content.Order.Items.Count);
                            foreach (var item in content.Order.Items)
                            {
                                if (item.GUID != Guid.Empty && !orderMap.ContainsKey(item.GUID)) orderMap.Add(item.GUID, item.Order);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    return ResultInfo.FromException(ex);
                }

                return ResultInfo.Ok;
            }
            /// <summary>
            /// File.Create overwrites an existing file. The order section is left null when
            /// orderMap is null or empty.
            /// </summary>
            public ResultInfo Export(string filePath, List<LinkPreset> _sets, Dictionary<Guid, int> orderMap)
            {
                try
                {
                    using (FileStream file = System.IO.File.Create(filePath))
                    {              
                        LinkPresetOrder order = null;
                        if (orderMap != null && orderMap.Count > 0)
                        {
                            order = new LinkPresetOrder { Items = new List<LinkPresetOrder.Item>(orderMap.Count) };
                            foreach (var item in orderMap)
                            {
                                order.Items.Add( new LinkPresetOrder.Item{ GUID = item.Key, Order = item.Value } );
                            }   
                        }

                        var content = new LinkPresetFile { Presets = _sets, Order = order };
                        vim.MarkerAPI.Cache.LinkPresets.Save(file, content);
                    }
                }
                catch (Exception ex)
                {
                    return ResultInfo.FromException(ex);
                }
                
                return ResultInfo.Ok;
            }
        }

        public partial class AppearSetsAPI
        {
            /// <summary>
            /// Owning MarkerAPI, used here in the same way as in LinkPresetsAPI.
            /// </summary>
            private MarkerAPI THIS;
            
            
            /// <summary>
            /// Same sync guard as in LinkPresetsAPI: it blocks a second sync and diverts remote
            /// operations into the queue.
            /// </summary>
            private bool syncList_executing;
            private bool syncList_requestExecute;
            private List<AppearSetOperation> cacheOpInExecSyncList;

            public event Action OnSynced;
            public event Action<List<AppearSet>> OnAdded;
            public event Action<List<AppearSet>> OnDeleted;
            public event Action<List<AppearSet>> OnChanged;
            public event Action<Guid> OnHomeChanged;
            public event Action OnReordered;
            
            
            /// <summary>
            /// Operation currently being sent; IsUploading reports whether it is set.
            /// </summary>
            private AppearSetOperation upload_op;

            /// <summary>
            /// Runs the handler later on the main thread. It captures projectReference now and
            /// skips the call if a different project is open by then. The enable_events check and
            /// the null-handler check happen at post time.
            /// </summary>
            private void postSynced()
            {
                if (!THIS.enable_events || OnSynced == null) return;

                var prjRef = THIS.projectReference;
                MainThreadActions.Add(() =>
                {
                    if (object.ReferenceEquals(prjRef, THIS.projectReference))
                    {
                        OnSynced();
                    }
                });
            }
            /// <summary>
            /// The handler is chosen and captured at post time. AddedCounter grows by the list size
            /// only when an Add event is actually delivered.
            /// </summary>
            private void postEvent(AppearSetOperation.Code code, List<AppearSet> list)
            {
                Action<List<AppearSet>> action = OnAdded;
                if (code == AppearSetOperation.Code.Edit) action = OnChanged;
                else if (code == AppearSetOperation.Code.Delete) action = OnDeleted;
                if (!THIS.enable_events || action == null) return;

                var prjRef = THIS.projectReference;
                MainThreadActions.Add(() =>
                {
                    if (object.ReferenceEquals(prjRef, THIS.projectReference))
                    {
                        action(list);
                        if (code == AppearSetOperation.Code.Add) AddedCounter += list.Count;
                    }
                });
            }
            private void postEventReorder()
            {
                if (!THIS.enable_events || OnReordered == null) return;

                var prjRef = THIS.projectReference;
                MainThreadActions.Add(() =>
                {
                    if (object.ReferenceEquals(prjRef, THIS.projectReference))
                    {
                        OnReordered();
                    }
                });
            }
            private void postEventHome(Guid home_GUID)
            {
                if (!THIS.enable_events || OnHomeChanged == null) return;

                var prjRef = THIS.projectReference;
                MainThreadActions.Add(() =>
                {
                    if (object.ReferenceEquals(prjRef, THIS.projectReference))
                    {
                        OnHomeChanged(home_GUID);
                    }
                });
            }


            /// <summary>
            /// Returns null for Guid.Empty, when no project is open, or when the GUID is not
            /// loaded.
            /// </summary>
            public AppearSet GetLoaded(Guid GUID)
            {
                if (THIS.projectReference == null || GUID == Guid.Empty) return null;
                AppearSet set;
                map.TryGetValue(GUID, out set);

                return set;
            }
            
            /// <summary>
            /// Always yields a new list, which is empty when no project is open.
            /// </summary>
            public void GetAllLoaded(out List<AppearSet> result)
            {
                if (THIS.projectReference == null)
                {
                    result = new List<AppearSet>();
                    return;
                }

                result = new List<AppearSet>(list);
            }
            
            /// <summary>
            /// Returns the live dictionary, not a copy.
            /// </summary>
            public Dictionary<Guid, int> GetOrderMap()
            {
                return orderMap;
            }
            public Guid GetHomeGuid()
            {
                return home_GUID;
            }
            /// <summary>
            /// Same rule as in LinkPresetsAPI: the stored instance itself cannot be re-keyed.
            /// </summary>
            public void AssignNewGuid(AppearSet mss)
            {
                if (GetLoaded(mss.GUID) == mss) throw new ArgumentException("Unsupported operation");
                mss.AssignNewGuid();
            }

            /// <summary>
            /// First makes sure the set's storage is in the cache, which is a cancellable download.
            /// On failure it returns that result with null; otherwise it reads the VisualOperations
            /// from the cache.
            /// </summary>
            private async Task<(ResultInfo, SMarker.VisualOperations)> getVOAsync(AppearSet apps, CancellationToken cancellationToken)
            {
                if (THIS.projectReference == null) return (new ResultInfo(Result.UnexpectedError, "project closed"), null);

                // Get or download lvo fast
                var res = await THIS.cache.appearsets.DownloadStorage(THIS, apps, cancellationToken);
                if ( !res.IsOk )
                {
                    return (res, null);
                }

                SMarker.VisualOperations vo;
                res = THIS.cache.appearsets.GetVO(apps, out vo);
                
                return (res, vo);
            }
            public async Task<(ResultInfo, SMarker.VisualOperations)> GetVOAsync(AppearSet apps, CancellationToken cancellationToken)
            {
                return await getVOAsync(apps, cancellationToken);
            }
            /// <summary>
            /// Callback form of GetVOAsync. The answer runs after the await, with the result and
            /// the operations, which may be null.
            /// </summary>
            public async Task RequestVO(AppearSet apps, CancellationToken cancellationToken, Action<ResultInfo, SMarker.VisualOperations> answer)
            {
                var res = await getVOAsync(apps, cancellationToken);
                answer?.Invoke(res.Item1, res.Item2);
            }

            /// <summary>
            /// Defaults to every loaded set. An item's RefreshLinkFoundStatus returns true when its
            /// status changed, and those items are reported as edits only when isPostEvent is true.
            /// </summary>
            internal void RefreshLinkFoundStatus(List<AppearSet> lst = null, bool isPostEvent = true)
            {
                if (lst == null) lst = list;

                List<AppearSet> refresheds = null;
                foreach (var item in lst)
                {
                    if ( item.RefreshLinkFoundStatus(THIS) && isPostEvent)
                    {
                        if (refresheds == null) refresheds = new List<AppearSet>();
                        refresheds.Add(item);
                    }
                }
                if (refresheds != null) postEvent(AppearSetOperation.Code.Edit, refresheds);
            }


            private bool isCloudProject()
            {
                return THIS.projectReference.IsCloudProject();
            }


            protected internal void OpenProject()
            {
                CloseProject();
                var cache = THIS.cache.appearsets;

                var list = cache.GetAll();
                foreach (var item in list)
                {
                    this.list.Add(item);
                    this.map.Add(item.GUID, item);
                }
                // Statuses are computed during open without posting events.
                RefreshLinkFoundStatus(this.list, false);

                var order = cache.GetOrder();
                foreach (var item in order.Items)
                    orderMap.Add(item.GUID, item.Order);


                // The home set GUID comes from the cache along with the list and the order.
                home_GUID = cache.GetHomeGuid();
            }
            protected internal void CloseProject()
            {
                list.Clear();
                map.Clear();
                orderMap.Clear();

                syncList_executing = false;
                syncList_requestExecute = false;
                cacheOpInExecSyncList = null;
                upload_op = null;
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
            /// Sends the given operation. On completion it applies the same result rules as
            /// LinkPresetsAPI, ignoring callbacks for other projects and stopping on network-type
            /// errors, then continues with uploadStep().
            /// </summary>
            private void uploadStep(AppearSetOperation operation)
            {
                THIS.web.AppearSetsOperationExec(operation, (ResultInfo res, AppearSetOperation op) =>
                {

                    if (!object.Equals(THIS.projectReference, op.projectReference)) return;

                    THIS.cache.appearsets.execute_request_id = 0;
                    upload_op = null;

                    if (res.res != Result.Ok &&
                        res.res != Result.WrongParameters && res.res != Result.AccessDenied)
                    {
                        // ошибка работы с интернетом... закончим итерацию, возобновим, когда обновиться сетевой статус
                        return;
                    }

                    endOperation(res, op);
                    uploadStep();
                });
            }
        }
    }
}
