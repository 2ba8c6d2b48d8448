/*
 * Holds the loaded search sets in a list and a GUID map, resolves references to them, assembles
 * full search definitions that include nested set references, and syncs with a server for cloud
 * projects. OpenProject fills the list and map from the cache. Reference lookups fall back to
 * hashed folder paths and names, which quickUpdate computes lazily and which go stale whenever
 * quick_tick is bumped. SyncList fetches all sets in batches, adds new ones, deletes those the
 * server no longer returns and replays operations queued meanwhile; uploadStep then sends logged
 * local operations one at a time. syncList_executing and upload_op keep sync and upload from
 * overlapping.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using amazon.lib;

namespace vim {
public partial class MarkerAPI
{
    public partial class SearchSetsAPI {
        private MarkerAPI THIS;

        public event Action OnSynced;
        public event Action<List<MarkerSearchSet>> OnAdded;
        public event Action<List<MarkerSearchSet>> OnDeleted;
        public event Action<List<MarkerSearchSet>> OnChanged;
        /// <summary>
        /// Handler exceptions are logged, not passed on; nothing is raised when events are
        /// disabled.
        /// </summary>
        private void sendSynced() {
            if(!THIS.enable_events || OnSynced == null) return;
            try {
                OnSynced();
            } catch(Exception ex) {
                Log.Write(ex.ToString());
            }
        }
        /// <summary>
        /// Edit maps to OnChanged and Delete to OnDeleted; every other code, Add included, uses
        /// OnAdded. chagesCounter grows even when events are disabled, while AddedCounter grows
        /// only after an Add handler has returned without throwing.
        /// </summary>
        private void sendEvent(MarkerSearchSetOperation.Code code, List<MarkerSearchSet> list) {
            var ev = OnAdded;
            if(code == MarkerSearchSetOperation.Code.Edit) ev = OnChanged;
            else if(code == MarkerSearchSetOperation.Code.Delete) ev = OnDeleted;

            chagesCounter++;
            if(!THIS.enable_events || ev == null) return;
            try {
                ev(list);
                if(code == MarkerSearchSetOperation.Code.Add) AddedCounter += list.Count;
            } catch(Exception ex) {
                Log.Write(ex.ToString());
            }
        }
        // ----
        

        private bool syncList_executing = false;
        /// <summary>
        /// Set whenever a sync is asked for; OnConnectionEstablished uses it to start a sync once
        /// the connection returns.
        /// </summary>
        private bool syncList_requestExecute = false;
        private List<MarkerSearchSetOperation> cacheOpInExecSyncList = null;
        /// <summary>
        /// The operation currently being uploaded; while it is non-null, uploadStep starts nothing
        /// new.
        /// </summary>
        private MarkerSearchSetOperation upload_op = null;

        // -- search, check --
        private long quick_tick = 0;
        public int ChangesCounter {
            get => chagesCounter;
        }
        private int chagesCounter = 0;

        /// <summary>
        /// Returns null when no project is open or the GUID is not loaded.
        /// </summary>
        public MarkerSearchSet GetLoaded(Guid GUID) {
            if(THIS.projectReference == null) return null;
            map.TryGetValue(GUID, out MarkerSearchSet rez);
            return rez;
        }

        public void GetAllLoaded(out List<MarkerSearchSet> result) {
            if(THIS.projectReference == null) {
                result = new List<MarkerSearchSet>();
                return;
            }
            // A new list is returned, so changes the caller makes to it do not touch the loaded
            // set.
            result = new List<MarkerSearchSet>(list);
        }

        public MarkerSearchSet GetLoaded(Evvirel.Clashes.SSearchSetRef ssSetRef, bool searchByPathAndName = true) {
            var setRef = new ralveto.Project.Props5.Search.SetRef(ssSetRef.GUID, ssSetRef.path);
            return GetLoaded(setRef, searchByPathAndName);
        }

        /// <summary>
        /// The lookup is by GUID first. If that fails and searchByPathAndName is true, it looks for
        /// exactly one Node whose whole path hash matches, and then for exactly one whose last name
        /// matches. Example: for path ["Walls","Level 1"], a single node at Walls/Level 1 wins;
        /// otherwise a single node named "Level 1" anywhere wins; two matches at either stage give
        /// null.
        /// </summary>
        public MarkerSearchSet GetLoaded(ralveto.Project.Props5.Search.SetRef setRef, bool searchByPathAndName = true) {
            if(THIS.projectReference == null || setRef == null) return null;
            map.TryGetValue(setRef.GUID, out MarkerSearchSet rez);
            if(rez == null && setRef.Path?.Count > 0 && searchByPathAndName)
            {
                List<string> path = setRef.Path;
                Hash.State64 hashState = Hash.Reset();
                foreach(var tok in path) hashState.Update(tok);
                ulong hashPath = hashState.Get();

                MarkerSearchSet found = null;
                foreach(MarkerSearchSet m in list) {
                    if(m.node_role != MarkerSearchSet.NodeRole.Node) continue;
                    // Makes sure the node's cached hashes belong to the current quick_tick before
                    // they are compared.
                    quickUpdate(m);
                    if(hashPath != m.quik.hash_path) continue;
                    if(found != null) {
                        // Several candidates.
                        return null;
                    }
                    found = m;
                }

                if(found == null) {
                    // path has at least one element here, because the condition above requires
                    // Count > 0.
                    ulong hashLastName = Hash.Long(path[path.Count - 1]);
                    foreach(MarkerSearchSet m in list) {
                        if(m.node_role != MarkerSearchSet.NodeRole.Node) continue;
                        quickUpdate(m);
                        if(hashLastName != m.quik.hash_name) continue;
                        if(found != null) {
                            return null;
                        }
                        found = m;
                    }
                }
                rez = found;
            }
            return rez;
        }

        /// <summary>
        /// Statuses other than the three listed links count as Ok; a reference that cannot be
        /// resolved is NotFound.
        /// </summary>
        public ralveto.Project.Props5.Search.LinkFoundStatusEnum GetLinkFoundStatus(ralveto.Project.Props5.Search.SetRef setRef) {
            MarkerSearchSet preset = GetLoaded(setRef);
            if (preset == null) {
                return ralveto.Project.Props5.Search.LinkFoundStatusEnum.NotFound;
            }

            switch (preset.Status) {
                case MarkerSearchSet.SearchSetStatus.BrokenLink:
                    return ralveto.Project.Props5.Search.LinkFoundStatusEnum.Broken;
                case MarkerSearchSet.SearchSetStatus.RecursiveLink:
                    return ralveto.Project.Props5.Search.LinkFoundStatusEnum.Recursive;
                case MarkerSearchSet.SearchSetStatus.LinkFromSharedToPersonal:
                    return ralveto.Project.Props5.Search.LinkFoundStatusEnum.SharedToPersonal;
            }
            return ralveto.Project.Props5.Search.LinkFoundStatusEnum.Ok;
        }

        public void AssignNewGuid(MarkerSearchSet mss) {
            // The map is keyed by GUID, so giving the loaded instance a new GUID would leave it
            // under a stale key; only copies can be re-keyed.
            if(GetLoaded(mss.GUID) == mss) throw new ArgumentException("Unsupported operation");
            mss.AssignNewGuid();
        }

        /// <summary>
        /// Grows by one on each RefreshSearchSetsBrokenStatus, so callers can tell that paths and
        /// statuses may have changed.
        /// </summary>
        public long StateRevision { get {
            return quick_tick;
        } }
        

        /// <summary>
        /// Skips work when the set was already computed at this tick. It collects names from the
        /// set up through its parents, stopping at a missing parent, an empty ParentGUID or 100
        /// steps so that a parent cycle cannot loop forever. The list is then reversed so the root
        /// comes first: C under B under root A gives [A, B, C].
        /// </summary>
        private void quickUpdate(MarkerSearchSet mss) {
            if(mss.quik.tick == quick_tick) return;
            List<string> tokens = new List<string>();
            tokens.Add(mss.Name);
            
            MarkerSearchSet cur = mss;
            const int MaxDeep = 100;
            for(int absurdCounter = 0; absurdCounter < MaxDeep; absurdCounter++) {
                cur = GetLoaded(cur.ParentGUID);
                if(cur == null) break;
                tokens.Add(cur.Name);
                if(cur.ParentGUID == Guid.Empty) break;
            }
            tokens.Reverse();
            mss.quik.Update(quick_tick, tokens);
        }

        public ralveto.Project.Props5.Search.SetRef GetSetRef(MarkerSearchSet mss) {
            if(THIS.projectReference == null) return null;
            quickUpdate(mss);
            return new ralveto.Project.Props5.Search.SetRef(mss.GUID, mss.quik.path);
        }

        public List<Evvirel.Clashes.SSearchSetRef> Refresh(List<Evvirel.Clashes.SSearchSetRef> ssearchSetRefs) {
            if(ssearchSetRefs == null) return null;

            var result = new List<Evvirel.Clashes.SSearchSetRef>(ssearchSetRefs.Count);
            foreach(var ssearchSetRef in ssearchSetRefs) {
                result.Add(Refresh(ssearchSetRef));
            }
            return result;
        }

        public Evvirel.Clashes.SSearchSetRef Refresh(Evvirel.Clashes.SSearchSetRef ssearchSetRef) {
            var setRef = Refresh(new ralveto.Project.Props5.Search.SetRef(ssearchSetRef.GUID, ssearchSetRef.path));
            return new Evvirel.Clashes.SSearchSetRef() {
                GUID = setRef.GUID,
                path = setRef.Path
            };
        }

        /// <summary>
        /// Returns the input unchanged when no project is open or nothing matches; otherwise
        /// returns a reference with the current GUID and path.
        /// </summary>
        public ralveto.Project.Props5.Search.SetRef Refresh(ralveto.Project.Props5.Search.SetRef setRef) {
            if(setRef == null || THIS.projectReference == null) return setRef;
            
            MarkerSearchSet mss = GetLoaded(setRef);
            if(mss != null) {
                return GetSetRef(mss);
            }

            return setRef;
        }

        /// <summary>
        /// Recursive. context.setLoaded holds the GUIDs on the current chain, so meeting one again
        /// means a cycle. Each nested set reference in a condition token is resolved by GUID alone,
        /// loaded recursively, and its result is planted into the token. The finished set is left
        /// in context.proto_set.
        /// </summary>
        private async System.Threading.Tasks.Task<ResultInfo> getSetAsync(MarkerSearchSet mss, GetSetContext context, bool handleSearchSetErrors) {
            if(THIS.projectReference == null)
                return new ResultInfo(Result.UnexpectedError, "project closed");
            if(mss.Role != MarkerSearchSet.NodeRole.Node)
                return new ResultInfo(Result.WrongParameters, "MarkerSearchSet role != Node");

            // With handleSearchSetErrors false, neither the cycle check nor nested resolution
            // runs; only this set's own definition is loaded.
            if(handleSearchSetErrors && context.setLoaded.Contains(mss.GUID))
            {
                Log.Write("MarkerSearchSet '" + mss.GUID + "' recurses loop");
                context.recurses_loop = true;
                return new ResultInfo(Result.UnexpectedError, "MarkerSearchSet '" + mss.GUID + "' recurses loop");
            }
            context.setLoaded.Add(mss.GUID);

            ResultInfo resDownload = await THIS.cache.searchsets.DownloadStorage(THIS, mss, context.cancellationToken);
            if(!resDownload.IsOk) return resDownload;

            vim.SearchProto.Set proto_set = THIS.cache.searchsets.GetProtoSet(mss, true);
            if(proto_set == null)
                return new ResultInfo(Result.SQLError, "MarkerSearchSet '" + mss.GUID + "' not loaded");

            if(handleSearchSetErrors && proto_set.expression != null)
            {
                foreach(vim.SearchProto.Set.Token token in proto_set.expression) {
                    if(token.type == vim.SearchProto.Set.Token.TokenType.CONDITION && token.condition?.set_cond?.set_ref != null)
                    {
                        ralveto.Project.Props5.Search.SetRef setRef = new ralveto.Project.Props5.Search.SetRef(token.condition.set_cond.set_ref);
                        // Nested references resolve by GUID only, so a renamed or moved set is
                        // still found but a guessed match is never used.
                        MarkerSearchSet new_mms = GetLoaded(setRef, false); // no search by path+name
                        if(new_mms == null)
                        {
                            Log.Write("MarkerSearchSet '" + setRef + "' not found");
                            return new ResultInfo(Result.MissingObject, "MarkerSearchSet '" + setRef + "' not found");
                        }
                        var resGetSet = await getSetAsync(new_mms, context, true);
                        if(!resGetSet.IsOk) return resGetSet;
                        // context.proto_set holds the nested set that the recursive call just
                        // finished; the outer set overwrites it only after the loop.
                        token.condition.set_cond.set = context.proto_set;
                    }
                }
            }

            // The GUID leaves the chain once it has been resolved, so the same set may appear
            // again in a sibling branch without being taken for a cycle.
            context.setLoaded.Remove(mss.GUID);
            context.proto_set = proto_set;
            return ResultInfo.Ok;
        }

        public async Task<GetSetResult> GetSetAsync(MarkerSearchSet mss, CancellationToken cancellationToken, bool handleSearchSetErrors = true) {
            var result = new GetSetResult() {
                result = ResultInfo.Ok
            };

            // A fresh context per call keeps recursion state from leaking between separate
            // requests.
            GetSetContext context = new GetSetContext();
            context.cancellationToken = cancellationToken;

            var resSync = await getSetAsync(mss, context, handleSearchSetErrors);
            result.result = resSync;
            if(context.proto_set != null) result.set = new ralveto.Project.Props5.Search.Set(context.proto_set);
            return result;
        }

        public async Task RequestGetSet(MarkerSearchSet mss, CancellationToken cancellationToken, Action<ResultInfo, ralveto.Project.Props5.Search.Set> answer) {
            var res = await GetSetAsync(mss, cancellationToken);
            answer?.Invoke(res.result, res.set);
        }

        /// <summary>
        /// Same as RequestGetSet, but with cycle detection and nested resolution turned off.
        /// </summary>
        public async Task RequestGetSetUnhandled(MarkerSearchSet mss, CancellationToken cancellationToken, Action<ResultInfo, ralveto.Project.Props5.Search.Set> answer) {
            var res = await GetSetAsync(mss, cancellationToken, false);
            answer?.Invoke(res.result, res.set);
        }
        // --



        // optimization
        private bool isCloudProject() {
            return THIS.projectReference.IsCloudProject();
        }

        /// <summary>
        /// Clears old state first. map.Add throws if the cache returns two sets with the same GUID.
        /// The status refresh at the end also bumps quick_tick.
        /// </summary>
        protected internal void OpenProject() {
            CloseProject();

            List<MarkerSearchSet> list = THIS.cache.searchsets.GetAll();
            foreach(MarkerSearchSet m in list) {
                this.list.Add(m);
                map.Add(m.GUID, m);
            }

            RefreshSearchSetsBrokenStatus();
        }

        /// <summary>
        /// Clears the sync and upload flags; callbacks still in flight are then ignored by their
        /// project reference check.
        /// </summary>
        protected internal void CloseProject() {
            list.Clear();
            map.Clear();
            syncList_executing = false;
            syncList_requestExecute = false;
            cacheOpInExecSyncList = null;
            upload_op = null;
        }

        public bool IsSyncListExecuting { get => syncList_executing; }

        /// <summary>
        /// Do not merge or download!
        /// </summary>
        public bool IsUploading() {
            return upload_op != null;
        }

        /// <summary>
        /// Success, WrongParameters and AccessDenied all finish the operation through endOperation
        /// and go on to the next logged one. Any other result stops the chain and leaves the
        /// operation logged for a later uploadStep.
        /// </summary>
        private void uploadStep(MarkerSearchSetOperation operation) {
            THIS.web.SearchSetsOperationExec(operation, (ResultInfo res, MarkerSearchSetOperation op) => {
                if(!object.Equals(THIS.projectReference, op.projectReference)) return;
                THIS.cache.searchsets.execute_request_id = 0;
                upload_op = null;
                if(res.IsOk || res.res == Result.WrongParameters || res.res == Result.AccessDenied)
                {
                    endOperation(res, op);
                    uploadStep();
                }
            });
        }

        /// <summary>
        /// Takes the first logged operation. The storages of any set whose body has not yet been
        /// uploaded are sent first; the operation itself goes out only after all of them succeed.
        /// </summary>
        private async void uploadStep() {
            if(!THIS.web.MarkerOperationEnabled()) return;
            if(upload_op != null || syncList_executing) return;

            upload_op = THIS.cache.searchsets.getLogFirst();
            if(upload_op == null) return;
            MarkerSearchSetOperation operation = upload_op;
            THIS.cache.searchsets.execute_request_id = operation.db_request_id;
            operation.projectReference = THIS.projectReference;
            operation.projectUUID = THIS.project.Params.uuid;

            foreach(MarkerSearchSet mss in operation.in_sets) {
                if(mss.dbBodyLog != null && !mss.dbBodyLog.storages_uploaded && mss.dbBodyLog.storages != null) {
                    ResultInfo resUpload = await THIS.web.UploadProjectStorageAsync(THIS.project, mss.name_storages, mss.dbBodyLog.storages);
                    // The project may have been closed or switched during the await, and in that
                    // case the operation is abandoned.
                    if(!object.Equals(THIS.projectReference, operation.projectReference)) return;
                    if(!resUpload.IsOk)
                    {
                        // A failed storage upload releases the slot so that a later trigger can
                        // retry the same logged operation.
                        THIS.cache.searchsets.execute_request_id = 0;
                        upload_op = null;
                        return;
                    }

                }
            }

            uploadStep(operation);
        }

        private void tryStartUpload() {
            // Local projects never upload.
            if(isCloudProject()) uploadStep();
        }

        protected internal void OnConnectionEstablished() {
            // Picks up a sync that was requested while offline, unless one is already running.
            if(syncList_executing || !syncList_requestExecute) return;
            SyncList(null);
        }

        public void SetFlagIsSyncListRequestExecutе() {
            syncList_requestExecute = true;
        }

        private void doSyncListEvent(ResultInfo res, Action<ResultInfo> answer) {
            if(answer != null) {
                try {
                    answer(res);
                } catch(Exception ex) {
                    Log.Write(ex.ToString());
                }
            }
        }

        /// <summary>
        /// A concurrent call gets Conflict. The request flag is set before the connectivity check,
        /// so an offline attempt is retried from OnConnectionEstablished. Detached calls and
        /// do-not-disturb mode check MarkerWebOperationEnabled instead of MarkerOperationEnabled. A
        /// local project answers Ok at once.
        /// </summary>
        public void SyncList(Action<ResultInfo> answer, bool detach = false) {
            if(THIS.projectReference == null) return;
            if(syncList_executing) {
                doSyncListEvent(new ResultInfo(Result.Conflict), answer);
                return;
            }
            syncList_requestExecute = true;
            bool no_connected = detach || ralveto.Utils.GlobalConfig.IsDoNotDisturbMode ?
                !THIS.web.MarkerWebOperationEnabled() :
                !THIS.web.MarkerOperationEnabled();
            if(no_connected) {
                doSyncListEvent(new ResultInfo(Result.Offline), answer);
                return;
            }
            if(!isCloudProject()) {
                doSyncListEvent(ResultInfo.Ok, answer);
                return;
            }
            // ---

            MarkerSearchSetOperation operation = new MarkerSearchSetOperation();
            operation.projectReference = THIS.projectReference;
            operation.projectUUID = THIS.project.Params.uuid;
            operation.code = MarkerSearchSetOperation.Code.GetAll;

            syncList_executing = true;

            Dictionary<Guid, MarkerSearchSet> existMap = null;
            // The callback may run once per batch, and the last batch has sync_complete set.
            // existMap is built on the first successful batch from the loaded sets that have no
            // logged local Add. Example: loaded A, B and C, C still pending upload, server returns
            // only A: B is deleted and C is kept.
            THIS.web.SearchSetsOperationExec(operation, (ResultInfo res, MarkerSearchSetOperation op) => {
                if(!object.Equals(THIS.projectReference, op.projectReference))
                {
                    return;
                }

                // The running flag is cleared on the final batch even when that batch failed.
                if(op.sync_complete) syncList_executing = false;
                if(res.IsOk) {
                    Cache.SearchSets cache = THIS.cache.searchsets;
                    if(existMap == null) {
                        existMap = new Dictionary<Guid, MarkerSearchSet>(list.Count);
                        foreach(MarkerSearchSet mss in list) {
                            if(!cache.existLog(mss.guid, MarkerSearchSetOperation.Code.Add, true)) existMap.Add(mss.GUID, mss);
                        }
                    }
                    if(op.out_sets != null) {
                        foreach(MarkerSearchSet mss in op.out_sets) {
                            if(existMap.ContainsKey(mss.GUID)) existMap.Remove(mss.GUID);
                        }
                        endAdd(op.out_sets);
                    }
                    // Leftover entries were not returned by the server in any batch, so they are
                    // deleted locally; queued remote operations are then applied on top of the
                    // synced list.
                    if(op.sync_complete) {
                        if(existMap.Count > 0) {
                            List<MarkerSearchSet> tmp = new List<MarkerSearchSet>();
                            foreach(KeyValuePair<Guid, MarkerSearchSet> pair in existMap) {
                                tmp.Add(pair.Value);
                            }
                            endDelete(tmp);
                        }
                        if(cacheOpInExecSyncList != null)
                        {
                            foreach(var tmp_op in cacheOpInExecSyncList) {
                                endOperation(ResultInfo.Ok, tmp_op); // merge new operation
                            }
                        }
                    }
                }
                // On the final batch the queue is dropped whatever the result, so queued
                // operations from a failed sync are discarded without being applied. Then come the
                // Synced event, the caller's answer and the upload.
                if(op.sync_complete)
                {
                    cacheOpInExecSyncList = null;
                    sendSynced();
                    doSyncListEvent(res, answer);
                    uploadStep();
                }
            });
        }

        internal List<MarkerSearchSet> RefreshSearchSetsBrokenStatus(List<MarkerSearchSet> result = null)
        {
            // Bumping the tick invalidates every cached path and hash before the statuses are
            // recomputed.
            quick_tick += 1;
            return refreshSearchSetsBrokenStatus(result);
        }

        /// <summary>
        /// Walks up to 100 parents, looking in the loaded map and then in the batch itself, to find
        /// the root folder. A missing parent is allowed for deletes and is WrongParameters
        /// otherwise. A local project denies changes under a root shared with Everyone. A cloud
        /// user without ManageSearchSets is denied when either the given root or its cached version
        /// is shared with Everyone.
        /// </summary>
        private ResultInfo checkPermision(List<MarkerSearchSet> sets, MarkerSearchSet set, bool isDelete=false) {
            MarkerSearchSet home = set;
            const int MaxDeep = 100;
            for(int absurdCounter = 0; absurdCounter < MaxDeep; absurdCounter++) {
                if(home.ParentGUID == Guid.Empty) break;
                MarkerSearchSet parent = GetLoaded(home.ParentGUID);
                if(parent == null) parent = sets.FirstOrDefault(s => s.GUID == home.ParentGUID);
                home = parent;
                if(home == null) {
                    if(isDelete) return ResultInfo.Ok;
                    return new ResultInfo(Result.WrongParameters, "Root folder not found");
                }
            }

            if(!isCloudProject()) {
                if(home.share == MarkerSearchSet.ShareEnum.Everyone) return new ResultInfo(Result.AccessDenied);
            } else if(!THIS.cache.IsEnable(null, Marker.OP.ManageSearchSets)) {
                if(home.share == MarkerSearchSet.ShareEnum.Everyone)
                    return new ResultInfo(Result.AccessDenied);
                MarkerSearchSet db_set = THIS.cache.searchsets.Get(home.GUID);
                if(db_set != null && db_set.share == MarkerSearchSet.ShareEnum.Everyone)
                    return new ResultInfo(Result.AccessDenied);
            }

            return ResultInfo.Ok;
        }

        /// <summary>
        /// Stops at the first set that fails and returns its result.
        /// </summary>
        private ResultInfo checkPermision(List<MarkerSearchSet> sets, bool isDelete=false) {
            foreach(var set in sets) {
                ResultInfo res = checkPermision(sets, set, isDelete);
                if(!res.IsOk) return res;
            }
            return ResultInfo.Ok;
        }
    }
}
}
