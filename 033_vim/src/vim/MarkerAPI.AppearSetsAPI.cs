/*
 * Keeps the project's in-memory list of appearance sets, their order and the home set in step with
 * a local operation log and a web service. Local edits check permission, write through
 * THIS.cache.appearsets, update list and map, post an event and then start the upload loop. The
 * upload loop takes the first logged operation, uploads pending storage bodies and passes the
 * operation on. Server answers and remote notifications come back through endOperation into the
 * end* methods, which apply changes without logging them again. While SyncList's full fetch runs,
 * remote operations are queued and uploads wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using MindTouch.IO;
using static vim.SMarker;
using static vim.Marker;

namespace vim
{
    public partial class MarkerAPI
    {
        public partial class AppearSetsAPI
        {
            /// <summary>
            /// Every member reaches the project, web client and cache through THIS, so this is the
            /// only link to the owning API.
            /// </summary>
            protected internal AppearSetsAPI(MarkerAPI api)
            {
                THIS = api;
            }
            /// <summary>
            /// Moves the upload queue on by one operation. Only one runs at a time: upload_op marks
            /// the operation in flight, and nothing starts while a full sync runs or marker
            /// operations are disabled.
            /// </summary>
            private async void uploadStep()
            {
                if (!THIS.web.MarkerOperationEnabled()) return;
                if (upload_op != null || syncList_executing) return;

                // Takes the oldest logged operation; null means the log is empty and the loop
                // stops here.
                upload_op = THIS.cache.appearsets.getLogFirst();
                if (upload_op == null) return;
                var operation = upload_op;
                // Records in the cache which log entry is now in flight.
                THIS.cache.appearsets.execute_request_id = operation.db_request_id;
                // The operation is stamped with the current project so an answer that arrives
                // after a project switch can be recognised and dropped.
                operation.projectReference = THIS.projectReference;
                operation.projectUUID = THIS.project.Params.uuid;
                // Before the operation is sent, each set body whose storage data is not yet
                // uploaded is pushed to project storage, one at a time.
                if (operation.in_sets != null)
                    foreach (var mss in operation.in_sets)
                        if (mss.dbBodyLog != null && !mss.dbBodyLog.storage_uploaded && mss.dbBodyLog.storage != null)
                        {
                            var resUpload = await THIS.web.UploadProjectStorageAsync(THIS.project, mss.dbBodyLog.file_name, mss.dbBodyLog.storage);
                            // The await may outlast a project change; if the reference no longer
                            // matches, the step stops without touching the new project's state.
                            if (!object.Equals(THIS.projectReference, operation.projectReference)) return;
                            if (!resUpload.IsOk)
                            {
                                // On upload failure the in-flight markers are cleared, so the same
                                // log entry is picked up again by a later uploadStep call.
                                THIS.cache.appearsets.execute_request_id = 0;
                                upload_op = null;
                                Log.Write("AppearSet.Upload retry by result: " + resUpload.ToString());
                                return;
                            }
                        }
                // All storage bodies are in place, so the operation goes to the overload that
                // takes it.
                uploadStep(operation);
            }
            private void tryStartUpload()
            {
                // Non-cloud projects never start the upload loop.
                if (isCloudProject()) uploadStep();
            }
            protected internal void OnConnectionEstablished()
            {
                // Runs a full sync when the connection comes back, but only if one was requested
                // and none is running.
                if (syncList_executing || !syncList_requestExecute) return;
                SyncList(null, false);
            }
            public void SetFlagIsSyncListRequestExecutе()
            {
                // Makes the next established connection trigger a full sync.
                syncList_requestExecute = true;
            }
            /// <summary>
            /// Passes a result to the optional callback. Any exception the callback throws is
            /// logged and not passed on, so the sync bookkeeping around the call carries on.
            /// </summary>
            private void doSyncListEvent(amazon.lib.ResultInfo res, Action<ResultInfo> answer)
            {
                if (answer != null)
                    try { answer(res); } 
                    catch (Exception e) {
                        Log.Write(e.ToString());
                    }
            }
            /// <summary>
            /// Fetches all appearance sets, the order and the home set from the server and
            /// reconciles local state with them. A second call while one runs gets Conflict at
            /// once. detach, or do-not-disturb mode, checks MarkerWebOperationEnabled instead of
            /// MarkerOperationEnabled. Non-cloud projects report Ok without a request.
            /// </summary>
            public void SyncList(Action<ResultInfo> answer, bool detach = false)
            {
                if (THIS.projectReference == null) return;
                if (syncList_executing) {
                    doSyncListEvent(new ResultInfo( Result.Conflict ), answer);
                    return;
                }

                // The request flag is set before the offline check, so an offline attempt is
                // retried by OnConnectionEstablished.
                syncList_requestExecute = true;

                bool res;
                if (detach || ralveto.Utils.GlobalConfig.IsDoNotDisturbMode) res = THIS.web.MarkerWebOperationEnabled();
                else res = THIS.web.MarkerOperationEnabled();
                if (!res)
                {
                    doSyncListEvent(new ResultInfo(Result.Offline), answer);
                    return;
                }

                if (!isCloudProject())
                {
                    doSyncListEvent(ResultInfo.Ok, answer);
                    return;
                }

                var op = new AppearSetOperation()
                {
                    projectReference = THIS.projectReference,
                    projectUUID = THIS.project.Params.uuid,
                    code = AppearSetOperation.Code.GetAll,
                };
                // Until the callback clears this flag, uploadStep does nothing and
                // RemoteAppearSetOperation queues what arrives in cacheOpInExecSyncList.
                syncList_executing = true;
                Dictionary<Guid, AppearSet> existMap = null;
                THIS.web.AppearSetsOperationExec(op, (res, op) =>
                {
                    // Answers for a project that is no longer current are ignored before any state
                    // is touched.
                    if (!object.Equals(THIS.projectReference, op.projectReference)) return;
                    syncList_executing = false;

                    if (res.IsOk)
                    {
                        var cache = THIS.cache.appearsets;
                        // existMap starts as the local sets that are not waiting in the log as
                        // unsent Adds. Each set the server returns is removed, and whatever
                        // remains is deleted locally. Example: local A, B and C, with C still a
                        // pending Add, and the server returns A. C is kept, B is deleted, and A
                        // goes through endAdd as a change.
                        if (existMap == null)
                        {
                            existMap = new Dictionary<Guid, AppearSet>(list.Count);
                            foreach (var item in list)
                                if (!cache.existLog(item.guid, AppearSetOperation.Code.Add, true))
                                    existMap.Add(item.GUID, item);
                        }

                        if (op.out_sets != null)
                        {
                            foreach (var item in op.out_sets)
                                if (existMap.ContainsKey(item.GUID)) existMap.Remove(item.GUID);
                            endAdd(op.out_sets);
                        }
                        if (existMap.Count > 0)
                        {
                            var ma2 = new List<AppearSet>();
                            foreach (var item in existMap)
                                ma2.Add(item.Value);
                            endDelete(ma2);
                        }

                        // Server order is applied only if no local reorder is still waiting in the
                        // log, so a pending local reorder is not overwritten.
                        if (!cache.existLogReorder()) endReorder(op.out_orders);
                        // The home set is applied only when the answer carries a home field;
                        // endHome itself skips a value that matches the current one.
                        if (op.exist_out_home_guid)
                        {
                            endHome(op.out_home_guid);
                        }


                        // Remote operations that arrived during the sync are replayed in arrival
                        // order on top of the server snapshot, each treated as successful.
                        if (cacheOpInExecSyncList != null)
                        {
                            foreach (var item in cacheOpInExecSyncList)
                            {
                                endOperation(ResultInfo.Ok, item);
                            }
                        }
                    }
                    // The queue is cleared whether or not the sync succeeded, so after a failed
                    // sync the queued remote operations are dropped.
                    cacheOpInExecSyncList = null;
                    postSynced();

                    doSyncListEvent(res, answer);

                    // Uploads held back during the sync resume only after listeners and the caller
                    // have been told the result.
                    uploadStep();
                });
            }

            /// <summary>
            /// Non-cloud projects may not hold sets shared with Everyone. In cloud projects, a user
            /// without ManageAppearanceTemplates may not submit a set shared with Everyone. Such a
            /// user also may not touch a set whose loaded copy is shared with Everyone, which
            /// blocks un-sharing it too. Users with the permission pass.
            /// </summary>
            private ResultInfo checkPermision(AppearSet set)
            {
                if (!isCloudProject()) //simple project
                {
                    if (set.share == AppearSet.ShareEnum.Everyone) return new ResultInfo(Result.AccessDenied);
                }
                else if (!THIS.cache.IsEnable(null, OP.ManageAppearanceTemplates, false, false)) //the user does not have permission to edit the shared dynamic presets 
                {
                    if (set.share == AppearSet.ShareEnum.Everyone) return new ResultInfo(Result.AccessDenied);
                    var loaded = THIS.cache.appearsets.Get(set.GUID);
                    if (loaded != null && loaded.share == AppearSet.ShareEnum.Everyone) return new ResultInfo(Result.AccessDenied);
                }
                return ResultInfo.Ok;
            }
            private ResultInfo checkPermision(List<AppearSet> sets)
            {
                
                // Stops at the first denied set and returns its result; an empty list passes.
                foreach (var set in sets)
                {
                    ResultInfo res = checkPermision(set);
                    if (!res.IsOk) return res;
                }
                return ResultInfo.Ok;
            }
            private ResultInfo checkPermisionHome()
            {
                // Setting the home set needs ManageAppearanceTemplates in cloud projects only.
                if (!isCloudProject()) return ResultInfo.Ok;
                if (!THIS.cache.IsEnable(null, OP.ManageAppearanceTemplates, false, false)) //the user does not have permission to edit the shared dynamic presets 
                {
                    return new ResultInfo(Result.AccessDenied);
                }
                return ResultInfo.Ok;
            }

            /// <summary>
            /// Adds sets that are not yet known. Entries with an empty GUID, with a GUID already in
            /// map, or repeated within the call are skipped silently. However, any kept entry
            /// without visual_operations fails the whole call with WrongParameters before anything
            /// is written.
            /// </summary>
            public ResultInfo Add(List<AppearSet> _sets)
            {
                if (THIS.projectReference == null || _sets == null || _sets.Count == 0)
                {
                    Log.Write("AppearSet.Add result0: WrongParameters");
                    return new ResultInfo(Result.WrongParameters);
                }
                var res = checkPermision(_sets);
                if (!res.IsOk)
                {
                    Log.Write("AppearSet.Add result1: " + res.ToString());
                    return res;
                }

                List<AppearSet> new_list = new List<AppearSet>(_sets.Count);
                List<AppearSet> check_list = new List<AppearSet>();
                foreach (var set in _sets)
                {
                    if (set.GUID == Guid.Empty) continue;
                    if (map.ContainsKey(set.GUID)) continue;
                    // Catches duplicates within this call: of two entries with the same GUID, the
                    // second is dropped.
                    if (check_list.Find(pr => pr.GUID == set.GUID) != null) continue;
                    if (set.visual_operations == null) return new ResultInfo(Result.WrongParameters);
                    check_list.Add(set);
                    new_list.Add(set);
                }
                if (new_list.Count == 0)
                {
                    Log.Write("AppearSet.Add result2: NoChanges");
                    return new ResultInfo(Result.NoChanges);
                }

                // The cache write comes first; map and list are updated only after it succeeds.
                res = THIS.cache.appearsets.Add(new_list);
                if (!res.IsOk)
                {
                    Log.Write("AppearSet.Add result3: " + res.ToString());
                    return res;
                }

                foreach (var set in new_list)
                {
                    map.Add(set.GUID, set);
                    list.Add(set);
                }

                // After success: refresh link status, notify listeners, then start uploading the
                // logged Add.
                RefreshLinkFoundStatus(new_list, false);
                postEvent(AppearSetOperation.Code.Add, new_list);
                tryStartUpload();

                return ResultInfo.Ok;
            }
            /// <summary>
            /// Applies sets reported by the server without logging them. An unknown GUID becomes a
            /// new set unless the log holds a pending local Delete for it, so a set the user just
            /// deleted is not brought back. A known GUID is merged as a change.
            /// </summary>
            private void endAdd(List<AppearSet> out_sets)
            {
                if (out_sets == null || out_sets.Count == 0) return;

                List<AppearSet> new_list = null;
                List<AppearSet> changed_list = null;
                foreach (var set in out_sets)
                {
                    if (!map.ContainsKey(set.GUID))
                    {
                        if (!THIS.cache.appearsets.existLog(set.guid, AppearSetOperation.Code.Delete, exlude_execute: true))
                        {
                            if (new_list == null) new_list = new List<AppearSet>(out_sets.Count);
                            new_list.Add(set);
                        }
                    }
                    else if (set.GUID != Guid.Empty)
                    {
                        if (changed_list == null) changed_list = new List<AppearSet>(out_sets.Count);
                        changed_list.Add(set);
                    }
                }

                if (new_list != null)
                {
                    foreach (var set in new_list)
                    {
                        map.Add(set.GUID, set);
                        list.Add(set);
                        THIS.cache.appearsets.EndAdd(set);
                    }
                    RefreshLinkFoundStatus(new_list, false);
                    postEvent(AppearSetOperation.Code.Add, new_list);
                }
                if (changed_list != null)
                {
                    // Only sets whose merge actually changed something are refreshed and
                    // announced.
                    var changed_list2 = _endChanged(changed_list);
                    if (changed_list2 != null)
                    {
                        RefreshLinkFoundStatus(changed_list2, false);
                        postEvent(AppearSetOperation.Code.Edit, changed_list2);
                    }
                }
            }

            /// <summary>
            /// Edits sets already in map, after the same permission and duplicate filtering as Add;
            /// unknown or empty GUIDs are skipped. The cache decides which sets really changed, and
            /// NoChanges comes back if none did.
            /// </summary>
            public ResultInfo Change(List<AppearSet> _sets)
            {
                if (THIS.projectReference == null || _sets == null || _sets.Count == 0)
                    return new ResultInfo(Result.WrongParameters);
                var res = checkPermision(_sets);
                if (!res.IsOk) return res;

                List<AppearSet> change_list = new List<AppearSet>(_sets.Count);
                List<AppearSet> check_list = new List<AppearSet>();
                foreach (var set in _sets)
                {
                    if (set.GUID == Guid.Empty) continue;
                    if (!map.ContainsKey(set.GUID)) continue;
                    if (check_list.Find(pr => pr.GUID == set.GUID) != null) continue;
                    check_list.Add(set);
                    change_list.Add(set);
                }
                if (change_list.Count == 0) return new ResultInfo(Result.NoChanges);

                var out_list = THIS.cache.appearsets.Change(change_list);
                if (out_list.Count == 0) return new ResultInfo(Result.NoChanges);

                RefreshLinkFoundStatus(out_list, false);
                postEvent(AppearSetOperation.Code.Edit, out_list);
                tryStartUpload();
                return ResultInfo.Ok;
            }
            /// <summary>
            /// Server changes for sets not in map are ignored; the rest are merged into the loaded
            /// objects.
            /// </summary>
            private void endChange(List<AppearSet> out_sets)
            {
                if (out_sets == null || out_sets.Count == 0) return;

                var change_list = new List<AppearSet>(out_sets.Count);
                foreach (var set in out_sets)
                {
                    if (map.ContainsKey(set.GUID))
                    {
                        change_list.Add(set);
                    }
                }
                var changed_list = _endChanged(change_list);
                if (changed_list != null)
                {
                    RefreshLinkFoundStatus(changed_list, false);
                    postEvent(AppearSetOperation.Code.Edit, changed_list);
                }
            }
            /// <summary>
            /// Merges each incoming set into the loaded instance from map, so every GUID passed in
            /// must be in map or the indexer throws. Returns only the results the cache reports as
            /// changed, or null when none changed.
            /// </summary>
            private List<AppearSet> _endChanged(List<AppearSet> new_list)
            {
                List<AppearSet> changed_list = null;
                foreach (var set in new_list)
                {
                    var changed = THIS.cache.appearsets.Merge(set, map[set.GUID]);
                    if (changed != null)
                    {
                        if (changed_list == null) changed_list = new List<AppearSet>(new_list.Count);
                        changed_list.Add(changed);
                    }
                }
                return changed_list;
            }

            /// <summary>
            /// Removes loaded sets. The cache delete runs before map and list change, and a cache
            /// failure leaves both untouched.
            /// </summary>
            public ResultInfo Delete(List<AppearSet> _sets)
            {
                if (THIS.projectReference == null || _sets == null || _sets.Count == 0)
                    return new ResultInfo(Result.WrongParameters);
                var res = checkPermision(_sets);
                if (!res.IsOk) return res;


                // This local list hides the field, which is why the field is reached as this.list
                // below.
                List<AppearSet> list = new List<AppearSet>(_sets.Count);
                HashSet<Guid> check_list = new HashSet<Guid>();
                foreach (var set in _sets)
                {
                    if (set.GUID == Guid.Empty) continue;
                    if (!map.ContainsKey(set.GUID)) continue;
                    if (check_list.Contains(set.GUID)) continue;
                    check_list.Add(set.GUID);
                    list.Add(set);
                }
                if (list.Count == 0) return new ResultInfo(Result.NoChanges);

                res = THIS.cache.appearsets.Delete(list);
                if (!res.IsOk) return res;

                foreach (var set in list)
                {
                    var loaded = map[set.GUID];
                    map.Remove(set.GUID);
                    // The loaded instance from map is removed from list, not the caller's object,
                    // which may be a different instance with the same GUID.
                    this.list.Remove(loaded);
                }
                // The event carries the caller's set objects.
                postEvent(AppearSetOperation.Code.Delete, list);
                tryStartUpload();
                return ResultInfo.Ok;
            }
            /// <summary>
            /// Removes sets the server reports as deleted and ignores GUIDs not in map. The loaded
            /// instances are collected first, so they are what list.Remove and the event receive.
            /// </summary>
            private void endDelete(List<AppearSet> out_sets)
            {
                if (out_sets == null || out_sets.Count == 0) return;

                List<AppearSet> list = null;
                foreach (var set in out_sets)
                {
                    if (map.ContainsKey(set.GUID))
                    {
                        if (list == null) list = new List<AppearSet>(out_sets.Count);
                        list.Add(map[set.GUID]);
                    }
                }
                if (list == null) return;

                foreach (var set in list)
                {
                    map.Remove(set.GUID);
                    this.list.Remove(set);
                    THIS.cache.appearsets.EndDelete(set);
                }
                postEvent(AppearSetOperation.Code.Delete, list);
            }

            public bool Reorder()
            {
                // Takes no arguments: the cache stores the order already held in orderMap. Returns
                // false without events when no project is open or the cache refuses.
                if (THIS.projectReference == null) return false;

                if (!THIS.cache.appearsets.Reorder(orderMap)) return false;
                postEventReorder();
                tryStartUpload();
                return true;
            }
            /// <summary>
            /// Builds a GUID-to-order map from the server list, keeping the first entry when a GUID
            /// repeats. orderMap is replaced only if the cache accepts the new map. Example:
            /// [(A,1),(B,2),(A,5)] gives {A:1,B:2}.
            /// </summary>
            private void endReorder(List<AppearSetOrder.Item> out_orders) {
                if (out_orders == null || out_orders.Count == 0) return;
                Dictionary<Guid, int> map = new Dictionary<Guid, int>(out_orders.Count);
                foreach (var o in out_orders)
                    if (!map.ContainsKey(o.GUID)) map.Add(o.GUID, o.Order);

                if (!THIS.cache.appearsets.EndReorder(map)) return;

                orderMap.Clear();
                foreach (var x in map)
                    orderMap.Add(x.Key, x.Value);
                postEventReorder();
            }

            /// <summary>
            /// Makes a loaded set the home set, or clears the home with Guid.Empty. The cache
            /// stores the new home before home_GUID and the event are updated.
            /// </summary>
            public ResultInfo SetHome(Guid home)
            {
                if (THIS.projectReference == null) return new ResultInfo(Result.WrongParameters);
                // Setting the current home again returns NoChanges before any permission check.
                if (home == home_GUID) return new ResultInfo(Result.NoChanges);
                var resPermision = checkPermisionHome();
                if (!resPermision.IsOk) return resPermision;

                if (home != Guid.Empty)
                {
                    var appearSet = GetLoaded(home);
                    if (appearSet == null) return new ResultInfo(Result.WrongParameters);

                    // In cloud projects the home set must be shared with Everyone, so its share is
                    // switched first and restored on the object if Change fails.
                    if (isCloudProject())
                    {
                        if (appearSet.share != AppearSet.ShareEnum.Everyone)
                        {
                            var oldShare = appearSet.share;
                            appearSet.share = AppearSet.ShareEnum.Everyone;
                            // Change sees share Everyone and therefore needs
                            // ManageAppearanceTemplates, which checkPermisionHome has already
                            // confirmed.
                            resPermision = Change(new List<AppearSet>() { appearSet });
                            if (!resPermision.IsOk)
                            {
                                appearSet.share = oldShare;
                                return resPermision;
                            }
                        }
                    }
                }
                var res = THIS.cache.appearsets.SetHome(home);
                if (!res.IsOk) return res;

                home_GUID = home;
                postEventHome(home_GUID);
                tryStartUpload();
                return ResultInfo.Ok;
            }
            /// <summary>
            /// home arrives as a string. After the cache stores it, home_GUID is read back from the
            /// cache rather than parsed here.
            /// </summary>
            private void endHome(string home)
            {
                // && binds tighter than ||, so this skips when both values are empty or the texts
                // match. Guid.ToString gives the lowercase hyphenated form, so a differently
                // formatted string reaches the cache.
                if (string.IsNullOrEmpty(home) && home_GUID == Guid.Empty || home_GUID.ToString() == home) return; //no changes
                THIS.cache.appearsets.EndHome(home);

                home_GUID = THIS.cache.appearsets.GetHomeGuid();
                postEventHome(home_GUID);
            }

            public int AddedCounter { get; private set; } = 0;

            List<AppearSet> list = new List<AppearSet>();                                //порядок активных наборов создания Marker'ов
            Dictionary<Guid, AppearSet> map = new Dictionary<Guid, AppearSet>();         //быстрый поиск набора по GUID
            Dictionary<Guid, int> orderMap = new Dictionary<Guid, int>();               //сами данные по порядку групп создания Marker'ов 
            /// <summary>
            /// Guid.Empty means no home set.
            /// </summary>
            Guid home_GUID = Guid.Empty;

            //другим пользователем произошла операция над AppearSet
            public void RemoteAppearSetOperation(AppearSetOperation.Code code, string sJsonAttribs, string sJsonOrders, string home, bool exist_home)
            {
                if (THIS.projectReference == null || THIS.IsReadOnly()) return;

                // Builds an operation shaped like a server answer so endOperation can apply it the
                // same way.
                AppearSetOperation op = new AppearSetOperation();
                op.projectReference = THIS.projectReference;
                op.projectUUID = THIS.project.Params.uuid;
                op.code = code; //Не имеет смысла, т.к. предназначена для синхронных операций 

                // A parse failure is only logged; the operation still goes on with whatever fields
                // were filled before the exception.
                try
                {
                    if (!string.IsNullOrEmpty(sJsonAttribs))
                        op.out_sets = AppearSet.ListFromJsonString(sJsonAttribs);
                    if (!string.IsNullOrEmpty(sJsonOrders))
                    {
                        // Orders arrive as a Base64 string, unlike the JSON attributes.
                        var orders = AppearSetOrder.FromBase64String(sJsonOrders);
                        if (orders != null)
                            op.out_orders = orders.Items;
                    }
                    if (exist_home)
                    {
                        op.exist_out_home_guid = true;
                        op.out_home_guid = home;
                    }
                }
                catch (Exception e)
                {
                    Log.Write($"RemoteAppearSetOperation: {code}, attribs:{sJsonAttribs}, order:{sJsonOrders}");
                    Log.Write(e.ToString());
                }

                // During a full sync the operation is held back and replayed after the snapshot,
                // so the snapshot cannot undo it.
                if (syncList_executing)
                {
                    if (cacheOpInExecSyncList == null)
                        cacheOpInExecSyncList = new List<AppearSetOperation>();
                    cacheOpInExecSyncList.Add(op);
                }
                else endOperation(ResultInfo.Ok, op);
            }
            private void endOperation(ResultInfo res, AppearSetOperation op)
            {
                // Shared end point for server answers and remote notifications. Answers for
                // another project are dropped. Operations with a request id are removed from the
                // cache log whatever the result.
                if (!object.Equals(THIS.projectReference, op.projectReference)) return;
                if (op.db_request_id != 0)
                    THIS.cache.appearsets.RemoveOperation(res, op);

                if (res.IsOk)
                {
                    switch (op.code)
                    {
                        case AppearSetOperation.Code.Add: endAdd(op.out_sets); break;
                        case AppearSetOperation.Code.Edit:
                        // Edit and Visibility both end up in endChange.
                        case AppearSetOperation.Code.Visibility: endChange(op.out_sets); break;
                        case AppearSetOperation.Code.Delete: endDelete(op.out_sets); break;
                        case AppearSetOperation.Code.Reorder: endReorder(op.out_orders); break;
                        case AppearSetOperation.Code.Home: endHome(op.out_home_guid); break;
                    }

                    // If the server flagged errors, a full sync repairs local state, unless one is
                    // already running.
                    if (op.exist_errors && !syncList_executing)
                    {
                        Log.Write("AppearSet.endOperation exist errors, try sync");
                        SyncList(null, false);
                    }
                }
                else
                {
                    Log.Write($"AppearSet.endOperation {op.code} result: {res.ToString()}");
                }
            }

            //export import
            public ResultInfo Import(string filePath, out List<AppearSet> sets, out Dictionary<Guid, int> orderMap)
            {
                // Reads sets and order from a file without touching loaded state. Both outs start
                // null, so they stay null if opening fails. orderMap stays null when the file has
                // no order. Empty and repeated GUIDs are skipped, and the first of a repeated GUID
                // wins.
                sets = null;
                orderMap = null;
                try
                {
                    using (FileStream f = File.OpenRead(filePath))
                    {
                        var file = Cache.AppearSets.Load(f);
                        sets = file.Sets;
                        if (file.Order != null && file.Order.Items != null && file.Order.Items.Count > 0)
                        {
                            orderMap = new Dictionary<Guid, int>(file.Order.Items.Count);
                            foreach (var item in file.Order.Items)
                            {
                                if (item.GUID != Guid.Empty)
                                { 
                                    if (!orderMap.ContainsKey(item.GUID))
                                        orderMap.Add(item.GUID, item.Order);
                                }
                            }
                        }
                    }
                }
                catch (Exception e) { return ResultInfo.FromException(e); }
                return ResultInfo.Ok;

            }

            /// <summary>
            /// Writes sets plus an optional order to a file. Every set must be loaded, otherwise
            /// the export stops with WrongParameters. Each set's visual operations come from
            /// GetVOAsync, and any failure or cancellation there stops the export before the file
            /// is created. A null or empty orderMap writes no order.
            /// </summary>
            public async Task<ResultInfo> ExportAsync(string filePath, List<AppearSet> _sets, Dictionary<Guid, int> orderMap, CancellationToken cancellationToken)
            {
                if (_sets == null)
                {
                    Log.Write("AppearSets.Export: sets == null, cancel export");
                    return new ResultInfo(Result.WrongParameters);
                }

                AppearSetOrder presetsOrder = null;
                if (orderMap != null && orderMap.Count > 0)
                {
                    presetsOrder = new AppearSetOrder { Items = new List<AppearSetOrder.Item>(orderMap.Count) };
                    foreach (var item in orderMap)
                    {
                        presetsOrder.Items.Add(new AppearSetOrder.Item { GUID = item.Key, Order = item.Value });
                    }
                }

                List<AppearSet> sets = new List<AppearSet>(_sets.Count);
                foreach (var _set in _sets)
                {
                    if (!map.ContainsKey(_set.GUID))
                    {
                        Log.Write($"AppearSets.Export: set " + _set.guid + " not found, cancel export");
                        return new ResultInfo(Result.WrongParameters);
                    }

                    // The visual operations go onto a new AppearSet filled from the given one, and
                    // its search sets are refreshed from them.
                    var set = new AppearSet(); set.set(_set);
                    var (resSet, visual_operations) = await GetVOAsync(_set, cancellationToken);
                    if (!resSet.IsOk) return resSet;
                    set.visual_operations = visual_operations;
                    set.RefreshSearchSets();
                    sets.Add(set);
                }

                try
                {
                    using (FileStream file = File.Create(filePath))
                    {
                        var pfile = new AppearSetFile() { Sets = sets, Order = presetsOrder };
                        Cache.AppearSets.Save(file, pfile);
                    }
                }
                catch (Exception e)
                {
                    // A partly written file is removed. A failure to delete it is ignored, so the
                    // original exception is what gets reported.
                    try { File.Delete(filePath); } catch { }
                    return ResultInfo.FromException(e);
                }
                return ResultInfo.Ok;
            }


            /// <summary>
            /// Callback form of ExportAsync; an exception thrown by the callback is logged, not
            /// rethrown.
            /// </summary>
            public async void RequestExport(string filePath, List<AppearSet> sets, Dictionary<Guid, int> orderMap, CancellationToken cancellationToken, Action<ResultInfo> answer)
            {
                var result = await ExportAsync(filePath, sets, orderMap, cancellationToken);
                if (answer != null)
                    try { answer(result); }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                    }
            }

            //download all storages
            public async Task<ResultInfo> DownloadAllStoragesAsync(Action<MarkerAPI, ResultInfo, Action<bool?>> requestSkip, ralveto.ProgressAsyncInterface progress)
            {
                // Downloads the storage of each loaded set in turn, over a snapshot of list so
                // changes during the awaits do not break the loop. On a failure requestSkip is
                // asked: true skips the set, false stops with that error, null retries the same
                // set. Without requestSkip the first failure stops the loop. A cancel through
                // progress ends with UserCancel.
                bool cancel_request = false;
                object tcs_access = new object();
                TaskCompletionSource<bool?> tcs_current = null;
                // Turns the callback-style requestSkip into an awaitable. tcs_current holds the
                // one question waiting for an answer. An answer that arrives after a cancel finds
                // tcs_current changed and is ignored. Once cancelled, every new question answers
                // false at once.
                Func<ResultInfo, Task<bool?>> requestSkipAsync = (ResultInfo resInfo) =>
                {
                    var tcs = new TaskCompletionSource<bool?>();
                    lock (tcs_access)
                    {
                        if (cancel_request)
                        {
                            tcs.SetResult(false);
                            return tcs.Task;
                        }
                        tcs_current = tcs;
                    }
                    requestSkip(THIS, resInfo, skip =>
                    {
                        lock (tcs_access)
                        {
                            if (tcs_current == tcs)
                            {
                                tcs_current = null;
                                tcs.TrySetResult(skip);
                            }
                        }
                    });
                    return tcs.Task;
                };

                CancellationTokenSource cancellationTokenSource = null;
                if (progress != null)
                {
                    cancellationTokenSource = new CancellationTokenSource();
                    // Cancel cancels the download token and answers any open question with false,
                    // under the same lock as requestSkipAsync so the two cannot interleave.
                    progress.AddCancelRequestListener(() =>
                    {
                        lock (tcs_access)
                        {
                            cancellationTokenSource.Cancel();

                            cancel_request = true;
                            if (tcs_current != null)
                            {
                                tcs_current.TrySetResult(false);
                                tcs_current = null;
                            }
                        }
                    });
                    progress.@set(0f);
                }
                var result = ResultInfo.Ok;
                foreach (var set in list.ToList())
                {
                    while (true)
                    {
                        var resDownload = await THIS.cache.appearsets.DownloadStorage(THIS, set, cancellationTokenSource?.Token ?? CancellationToken.None);
                        // Cancellation is checked after each download, so a download that
                        // completed during the cancel still ends with UserCancel.
                        if (progress != null && progress.isCancelRequest())
                        {
                            result = new ResultInfo(Result.UserCancel);
                            break;
                        }
                        if (!resDownload.IsOk)
                        {
                            if (requestSkip != null)
                            {
                                var skip = await requestSkipAsync(resDownload);
                                if (skip == false)
                                {
                                    result = resDownload;
                                    break;
                                }
                                else if (skip == true)
                                {
                                    //continue with next 
                                    break;
                                }
                            }
                            else
                            {
                                result = resDownload;
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                    // A skipped set leaves result Ok and the loop moves on; an error or cancel
                    // ends it.
                    if (!result.IsOk) break;
                }
                // Progress is marked complete whether the loop ended normally, by error or by
                // cancel.
                if (progress != null)
                {
                    progress.@set(1f);
                    progress.TaskEnded = true;
                }
                return result;
            }
            public async void RequestDownloadAllStorages(Action<MarkerAPI, ResultInfo, Action<bool?>> requestSkip, ralveto.ProgressAsyncInterface progress, Action<ResultInfo> answer)
            {
                // Callback form of DownloadAllStoragesAsync; an exception thrown by the callback
                // is logged, not rethrown.
                var result = await DownloadAllStoragesAsync(requestSkip, progress);
                if (answer != null)
                    try { answer(result); }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                    }
            }
        }
    }
}
