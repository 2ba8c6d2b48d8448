/*
 * Keeps an in-memory copy of a project's favorite attributes and their order, mirrored from
 * THIS.cache.favoriteattribs, and keeps that copy in step with a server for cloud projects. Local
 * Add, Change, Delete and Reorder write to the cache first, then update the list and maps, raise
 * events and start an upload. The upload sends logged operations through THIS.web one at a time.
 * SyncList fetches the server's full set and reconciles it with local state while uploads are held
 * off, then replays remote operations that arrived during the fetch. Server answers and remote
 * pushes all end in endOperation, which routes them to the matching end* method, and web callbacks
 * are ignored once the project has been closed or replaced.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using static vim.Marker;
namespace vim
{
	public partial class MarkerAPI
    {
        public partial class FavoriteAttribsAPI
        {
			/// <summary>
			/// Owning MarkerAPI, set once in the constructor; it supplies the project reference,
			/// the cache, the web client and the enable_events switch that gates every event below.
			/// </summary>
			private MarkerAPI THIS;

			/// <summary>
			/// Counts attributes announced through OnAdded; it grows only when events are enabled,
			/// a handler is attached and that handler returns without throwing.
			/// </summary>
			public int AddedCounter { get; private set; } = 0;

			public event Action OnSynced;

			public event Action<List<FavoriteAttrib>> OnAdded;
			public event Action<List<FavoriteAttrib>> OnDeleted;
			public event Action<List<FavoriteAttrib>> OnChanged;

			public event Action OnReordered;

			/// <summary>
			/// Handler exceptions are logged and swallowed, so a failing subscriber cannot break
			/// the sync callback that raises this event.
			/// </summary>
			private void sendSynced()
			{
				if (THIS.enable_events && OnSynced != null)
					try {
						OnSynced();
					}
					catch (Exception e) { Log.Write(e.ToString()); }
			}

			/// <summary>
			/// Picks the event from the code: Edit goes to OnChanged, Delete goes to OnDeleted, and
			/// any other code goes to OnAdded.
			/// </summary>
			private void sendEvent(FavoriteAttribOperation.Code code, List<FavoriteAttrib> list)
			{
				Action<List<FavoriteAttrib>> event_delegate = OnAdded;
				if (code == FavoriteAttribOperation.Code.Edit)
					event_delegate = OnChanged;
				else if (code == FavoriteAttribOperation.Code.Delete)
					event_delegate = OnDeleted;
				if (THIS.enable_events && event_delegate != null)
					try {
						event_delegate(list);
						if (code == FavoriteAttribOperation.Code.Add)
							AddedCounter += list.Count;
					}
					catch (Exception e) { Log.Write(e.ToString()); }
			}

			private void sendEventReorder()
			{
				if (THIS.enable_events && OnReordered != null)
					try {
						OnReordered();
					}
					catch (Exception e) { Log.Write(e.ToString()); }
			}

			/// <summary>
			/// list and map hold the same instances, and every add or removal below updates both;
			/// map is what the end* methods and Delete use to find the loaded instance for a GUID.
			/// </summary>
			private List<FavoriteAttrib> list = new List<FavoriteAttrib>();
			private Dictionary<Guid, FavoriteAttrib> map = new Dictionary<Guid, FavoriteAttrib>();
			/// <summary>
			/// GUID to position. Reorder hands this dictionary to the cache, and endReorder refills
			/// it in place rather than replacing it.
			/// </summary>
			private Dictionary<Guid, int> orderMap = new Dictionary<Guid, int>();

			/// <summary>
			/// Returns null when no project is open or when the GUID is not loaded.
			/// </summary>
			public FavoriteAttrib GetLoaded(Guid GUID)
			{
				if (THIS.projectReference == null)
					return null;
				map.TryGetValue(GUID, out FavoriteAttrib set);
				return set;
			}

			/// <summary>
			/// The caller gets its own list, so adding to or removing from result leaves loaded
			/// state alone; the elements are still the loaded instances themselves.
			/// </summary>
			public void GetAllLoaded(out List<FavoriteAttrib> result)
			{
				if (THIS.projectReference == null) {
					result = new List<FavoriteAttrib>();
					return;
				}
				result = new List<FavoriteAttrib>(list);	// NOTE: ensure not to return already created lists (pay attention to everything listed below)
			}

			/// <summary>
			/// Returns the live dictionary, not a copy; Reorder sends this same instance to the
			/// cache, so edits made through it are what Reorder submits.
			/// </summary>
			public Dictionary<Guid, int> GetOrderMap()
			{
				return orderMap;
			}

			/// <summary>
			/// Refuses to regenerate the GUID of the instance loaded under that GUID, because map
			/// is keyed by it and the entry would then point at an object with a different GUID.
			/// </summary>
			public void AssignNewGuid(FavoriteAttrib mss)
			{
				if (GetLoaded(mss.GUID) == mss)
					throw new ArgumentException("Unsupported operation");
				mss.AssignNewGuid();
			}

			private bool isCloudProject()
			{
				return THIS.projectReference.IsCloudProject();
			}

			protected internal FavoriteAttribsAPI(MarkerAPI api)
			{
				THIS = api;
			}

			protected internal void OpenProject()
			{
				// Runs first because Dictionary.Add throws on a key that is already present, so
				// reopening without clearing would fail on the first loaded GUID.
				CloseProject();
				var ca = THIS.cache.favoriteattribs;
				var list = ca.GetAll();
				foreach (var set in list) {
					this.list.Add(set);
					map.Add(set.GUID, set);
				}
				var order = ca.GetOrder();
				foreach (var item in order.Items)
					orderMap.Add(item.GUID, item.Order);
			}

			/// <summary>
			/// Besides clearing the data, resets the sync and upload state, so the next project
			/// starts with no fetch or upload considered in flight.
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

			/// <summary>
			/// True from SyncList's request until its callback; while it is set, uploadStep sends
			/// nothing.
			/// </summary>
			private bool syncList_executing;
			public bool IsSyncListExecuting { get => syncList_executing; }
			/// <summary>
			/// Set by SyncList or SetFlagIsSyncListRequestExecutе and cleared only by CloseProject;
			/// OnConnectionEstablished reads it to decide whether to run a sync.
			/// </summary>
			private bool syncList_requestExecute;

			public bool IsUploading()
			{
				return upload_op != null;
			}

			/// <summary>
			/// Remote operations that arrive while a SyncList fetch runs; they are applied after
			/// the fetch's reconciliation, or dropped if the fetch fails.
			/// </summary>
			private List<FavoriteAttribOperation> cacheOpInExecSyncList;
			/// <summary>
			/// The logged operation currently sent to the server; at most one is in flight at a
			/// time.
			/// </summary>
			private FavoriteAttribOperation upload_op = null;
			/// <summary>
			/// Sends the first logged operation and, when it is answered, the next one, so uploads
			/// are strictly serial. It stops when web operations are disabled, an upload is pending
			/// or SyncList runs; SyncList's callback calls it again.
			/// </summary>
			private void uploadStep()
			{
				if (!THIS.web.MarkerOperationEnabled())
					return;
				if (upload_op != null || syncList_executing)
					return;
				var op = THIS.cache.favoriteattribs.getLogFirst();
				if (op == null)
					return;
				upload_op = op;
				THIS.cache.favoriteattribs.execute_request_id = op.db_request_id;
				op.projectReference = THIS.projectReference;
				op.projectUUID = THIS.project.Params.uuid;
				THIS.web.FavoriteAttribsOperationExec(op, (ResultInfo res, FavoriteAttribOperation op) => {
					if (THIS.projectReference == null || !THIS.projectReference.Equals(op.projectReference))
						return;
					THIS.cache.favoriteattribs.execute_request_id = 0;
					upload_op = null;
					// Other results, such as a transport failure, leave the entry in the log and
					// stop the chain until the next tryStartUpload or SyncList. WrongParameters
					// and AccessDenied reach endOperation, which passes the entry with its failing
					// result to RemoveOperation but applies nothing.
					if (res.res != Result.Ok && res.res != Result.WrongParameters && res.res != Result.AccessDenied)
						return;
					endOperation(res, op);
					uploadStep();
				});
			}

			private void tryStartUpload()
			{
				// Local projects have no server, so nothing is uploaded for them.
				if (!isCloudProject())
					return;
				uploadStep();
			}

			/// <summary>
			/// Runs a deferred sync after reconnecting, but only if one was ever requested and none
			/// is running; once set, the flag stays set until CloseProject.
			/// </summary>
			protected internal void OnConnectionEstablished()
			{
				if (syncList_executing || !syncList_requestExecute)
					return;
				SyncList(null, false);
			}

			public void SetFlagIsSyncListRequestExecutе()
			{
				syncList_requestExecute = true;
			}

			private void doSyncListEvent(ResultInfo res, Action<ResultInfo> answer) {
				if (answer != null)
					try {
						answer(res);
					}
					catch (Exception e) { Log.Write(e.ToString()); }
			}

			/// <summary>
			/// Returns without calling answer when no project is open; otherwise answer gets
			/// Conflict, Offline, Ok for a local project, or the server's result.
			/// </summary>
			public void SyncList(Action<ResultInfo> answer, bool detach = false)
			{
				if (THIS.projectReference == null) {
					return;
				}
				if (syncList_executing) {
					doSyncListEvent(new ResultInfo(Result.Conflict), answer);
					return;
				}
				syncList_requestExecute = true;

				// With detach or do-not-disturb mode, availability is judged by
				// MarkerWebOperationEnabled instead of MarkerOperationEnabled.
				bool webEnabled = detach || ralveto.Utils.GlobalConfig.IsDoNotDisturbMode ? THIS.web.MarkerWebOperationEnabled() : THIS.web.MarkerOperationEnabled();
				if (!webEnabled) {
					doSyncListEvent(new ResultInfo(Result.Offline), answer);
					return;
				}
				if (!isCloudProject()) {
					doSyncListEvent(ResultInfo.Ok, answer);
					return;
				}
				var op = new FavoriteAttribOperation
				{
					projectReference = THIS.projectReference,
					projectUUID = THIS.project.Params.uuid,
					code = FavoriteAttribOperation.Code.GetAll
				};
				// Set before the request, so uploadStep holds off until the reconciliation in the
				// callback has run.
				syncList_executing = true;

				Dictionary<Guid, FavoriteAttrib> existMap = null;
				THIS.web.FavoriteAttribsOperationExec(op, (ResultInfo res, FavoriteAttribOperation op) => {
					if (THIS.projectReference == null || !THIS.projectReference.Equals(op.projectReference))
						return;
					syncList_executing = false;
					if (res.IsOk) {
						var ca = THIS.cache.favoriteattribs;

						// existMap starts as the loaded items that the cache log does not list
						// with an Add entry, and whatever remains after removing the server's
						// GUIDs is deleted. Example: loaded A, B and C with A logged as Add, and
						// the server returns B and D. existMap becomes B and C, then only C;
						// endAdd merges B and adds D, and endDelete removes C.
						if (existMap == null) {
							existMap = new Dictionary<Guid, FavoriteAttrib>(list.Count);
							foreach (var item in list) {
								if (!ca.existLog(item.guid, FavoriteAttribOperation.Code.Add, true))
									existMap.Add(item.GUID, item);
							}
						}
						if (op.out_favorites != null) {
							foreach (var set in op.out_favorites) {
								if (existMap.ContainsKey(set.GUID))
									existMap.Remove(set.GUID);
							}
							endAdd(op.out_favorites);
						}
						if (existMap.Count > 0) {
							var t = new List<FavoriteAttrib>();
							foreach (var item in existMap) {
								t.Add(item.Value);
							}
							endDelete(t);
						}
						// The server order is applied only when no reorder is waiting in the cache
						// log, so the local reorder is not overwritten.
						if (!ca.existLogReorder())
							endReorder(op.out_orders);
						if (cacheOpInExecSyncList != null)
							foreach (var item in cacheOpInExecSyncList) {
								endOperation(ResultInfo.Ok, item);
							}
					}
					// Runs whether or not the fetch succeeded, so queued remote operations are
					// discarded on failure; OnSynced also fires either way.
					cacheOpInExecSyncList = null;
					sendSynced();
					doSyncListEvent(res, answer);
					// Resumes uploads that were held off during the fetch.
					uploadStep();
				});
			}

			/// <summary>
			/// Local projects never allow Everyone sharing. In a cloud project without
			/// ManageFavoriteAttribs, neither the requested state nor the stored version may be
			/// shared with Everyone, so such a user cannot publish an Everyone-shared item or touch
			/// one. With the permission, everything passes.
			/// </summary>
			private ResultInfo checkPermision(FavoriteAttrib set)
			{
				if (!isCloudProject()) {
					if (set.share == FavoriteAttrib.ShareEnum.Everyone)
						return new ResultInfo(Result.AccessDenied);
				} else if (!THIS.cache.IsEnable(null, OP.ManageFavoriteAttribs)) {
					if (set.share == FavoriteAttrib.ShareEnum.Everyone)
						return new ResultInfo(Result.AccessDenied);
					var s = THIS.cache.favoriteattribs.Get(set.GUID);
					if (s != null) {
						if (s.share == FavoriteAttrib.ShareEnum.Everyone)
							return new ResultInfo(Result.AccessDenied);
					}
				}
				return ResultInfo.Ok;
			}

			/// <summary>
			/// Stops at the first refusal; an empty list passes.
			/// </summary>
			private ResultInfo checkPermision(List<FavoriteAttrib> sets)
			{
				foreach (var set in sets) {
					var res = checkPermision(set);
					if (!res.IsOk)
						return res;
				}
				return ResultInfo.Ok;
			}

			/// <summary>
			/// Permission is checked on the whole input before filtering, so an item that is later
			/// skipped can still refuse the call. Items with an empty GUID, an already loaded GUID
			/// or a GUID repeated in the input (the first is kept) are skipped, and NoChanges comes
			/// back if none remain. The cache must accept the batch before list and map change.
			/// </summary>
			public ResultInfo Add(List<FavoriteAttrib> _sets)
			{
				if (THIS.projectReference == null || _sets == null || _sets.Count == 0)
					return new ResultInfo(Result.WrongParameters);
				var resp = checkPermision(_sets);
				if (!resp.IsOk)
					return resp;
				var sets = new List<FavoriteAttrib>(_sets.Count);
				var localCheck = new List<FavoriteAttrib>();
				foreach (var set in _sets) {
					if (set.GUID == Guid.Empty)
						continue;
					if (map.ContainsKey(set.GUID))
						continue;
					if (localCheck.Find(pr => pr.GUID == set.GUID) != null)
						continue;
					localCheck.Add(set);
					sets.Add(set);
				}
				if (sets.Count == 0)
					return new ResultInfo(Result.NoChanges);
				var res = THIS.cache.favoriteattribs.Add(sets);
				if (!res.IsOk)
					return res;
				foreach (var set in sets) {
					map.Add(set.GUID, set);
					list.Add(set);
				}
				sendEvent(FavoriteAttribOperation.Code.Add, sets);
				tryStartUpload();
				return ResultInfo.Ok;
			}

			/// <summary>
			/// Sorts server items into two groups. Unknown GUIDs are added unless the cache log
			/// holds a Delete for them, so a local deletion is not undone; known GUIDs are merged
			/// as changes. Each group raises one event.
			/// </summary>
			private void endAdd(List<FavoriteAttrib> out_sets)
			{
				if (out_sets == null || out_sets.Count == 0)
					return;
				List<FavoriteAttrib> add_sets = null;
				List<FavoriteAttrib> change_sets = null;
				foreach (var set in out_sets) {
					if (!map.ContainsKey(set.GUID)) {
						if (!THIS.cache.favoriteattribs.existLog(set.guid, FavoriteAttribOperation.Code.Delete, false)) {
							if (add_sets == null)
								add_sets = new List<FavoriteAttrib>(out_sets.Count);
							add_sets.Add(set);
						}
						continue;
					}
					if (set.GUID == Guid.Empty)
						continue;
					if (change_sets == null)
						change_sets = new List<FavoriteAttrib>(out_sets.Count);
					change_sets.Add(set);
				}
				if (add_sets != null) {
					foreach (var set in add_sets) {
						map.Add(set.GUID, set);
						list.Add(set);
						THIS.cache.favoriteattribs.EndAdd(set);
					}
					sendEvent(FavoriteAttribOperation.Code.Add, add_sets);
				}
				if (change_sets != null) {
					var list_change = _endChanged(change_sets);
					if (list_change != null)
						sendEvent(FavoriteAttribOperation.Code.Edit, list_change);
				}
			}

			/// <summary>
			/// Only loaded GUIDs pass. list and map are not touched here; the event carries
			/// ch_list, the items the cache reports as changed, and an empty ch_list gives
			/// NoChanges.
			/// </summary>
			public ResultInfo Change(List<FavoriteAttrib> _sets)
			{
				if (THIS.projectReference == null || _sets == null || _sets.Count == 0)
					return new ResultInfo(Result.WrongParameters);
				var resp = checkPermision(_sets);
				if (!resp.IsOk)
					return resp;
				var sets = new List<FavoriteAttrib>(_sets.Count);
				var localCheck = new List<FavoriteAttrib>();
				foreach (var set in _sets) {
					if (set.GUID == Guid.Empty)
						continue;
					if (!map.ContainsKey(set.GUID))
						continue;
					if (localCheck.Find(pr => pr.GUID == set.GUID) != null)
						continue;
					localCheck.Add(set);
					sets.Add(set);
				}
				if (sets.Count == 0)
					return new ResultInfo(Result.NoChanges);
				var ch_list = THIS.cache.favoriteattribs.Change(sets);
				if (ch_list.Count == 0)
					return new ResultInfo(Result.NoChanges);
				sendEvent(FavoriteAttribOperation.Code.Edit, ch_list);
				tryStartUpload();
				return ResultInfo.Ok;
			}

			/// <summary>
			/// Keeps only loaded GUIDs, because _endChanged indexes map directly.
			/// </summary>
			private void endChange(List<FavoriteAttrib> out_sets)
			{
				if (out_sets == null || out_sets.Count == 0)
					return;
				List<FavoriteAttrib> sets = new List<FavoriteAttrib>(out_sets.Count);
				foreach (var set in out_sets) {
					if (map.ContainsKey(set.GUID)) {
						sets.Add(set);
						continue;
					}
				}
				var list_change = _endChanged(sets);
				if (list_change != null)
					sendEvent(FavoriteAttribOperation.Code.Edit, list_change);
			}

			/// <summary>
			/// returns modified list
			/// </summary>
			private List<FavoriteAttrib> _endChanged(List<FavoriteAttrib> new_list)
			{
				// map[...] throws for a GUID that is not loaded, so callers filter first. Merge
				// returns null when it makes no change, and the result is null rather than empty
				// if nothing changed.
				List<FavoriteAttrib> ret_list = null;
				for (int i = 0; i < new_list.Count; ++i) {
					var updated = THIS.cache.favoriteattribs.Merge(new_list[i], map[new_list[i].GUID]);
					if (updated != null) {
						if (ret_list == null)
							ret_list = new List<FavoriteAttrib>(new_list.Count);
						ret_list.Add(updated);
					}
				}
				return ret_list;
			}

			/// <summary>
			/// Removes the loaded instance found by GUID rather than the caller's object, since the
			/// two may differ; the event carries the caller's objects.
			/// </summary>
			public ResultInfo Delete(List<FavoriteAttrib> _sets)
			{
				if (THIS.projectReference == null || _sets == null || _sets.Count == 0)
					return new ResultInfo(Result.WrongParameters);
				var resp = checkPermision(_sets);
				if (!resp.IsOk)
					return resp;
				var sets = new List<FavoriteAttrib>(_sets.Count);
				var localCheck = new HashSet<Guid>();
				foreach (var set in _sets) {
					if (set.GUID == Guid.Empty)
						continue;
					if (!map.ContainsKey(set.GUID))
						continue;
					if (localCheck.Contains(set.GUID))
						continue;
					localCheck.Add(set.GUID);
					sets.Add(set);
				}
				if (sets.Count == 0)
					return new ResultInfo(Result.NoChanges);

				var res = THIS.cache.favoriteattribs.Delete(sets);
				if (!res.IsOk)
					return res;
				foreach (var set in sets) {
					var cached_set = map[set.GUID];
					map.Remove(set.GUID);
					list.Remove(cached_set);
				}
				sendEvent(FavoriteAttribOperation.Code.Delete, sets);
				tryStartUpload();
				return ResultInfo.Ok;
			}

			/// <summary>
			/// Works on the loaded instances and reports each one to the cache through EndDelete;
			/// GUIDs that are not loaded are ignored, and no event is raised if none match.
			/// </summary>
			private void endDelete(List<FavoriteAttrib> out_sets)
			{
				if (out_sets == null || out_sets.Count == 0)
					return;
				List<FavoriteAttrib> sets = null;
				foreach (var set in out_sets) {
					if (map.ContainsKey(set.GUID)) {
						if (sets == null)
							sets = new List<FavoriteAttrib>(out_sets.Count);
						sets.Add(map[set.GUID]);
					}
				}
				if (sets == null)
					return;
				foreach (var set in sets) {
					map.Remove(set.GUID);
					list.Remove(set);
					THIS.cache.favoriteattribs.EndDelete(set);
				}
				sendEvent(FavoriteAttribOperation.Code.Delete, sets);
			}

			/// <summary>
			/// Submits the current orderMap. Returns false when no project is open or the cache
			/// rejects it, and in that case no event is raised and nothing is uploaded.
			/// </summary>
			public bool Reorder()
			{
				if (THIS.projectReference == null)
					return false;
				if (!THIS.cache.favoriteattribs.Reorder(orderMap))
					return false;
				sendEventReorder();
				tryStartUpload();
				return true;
			}

			/// <summary>
			/// Duplicate GUIDs keep their first position. If the cache refuses, the local order
			/// stays as it was; otherwise orderMap is refilled in place, so references obtained
			/// from GetOrderMap stay current.
			/// </summary>
			private void endReorder(List<FavoriteAttribOrder.Item> out_orders)
			{
				if (out_orders == null || out_orders.Count == 0)
					return;
				var orderMap = new Dictionary<Guid, int>(out_orders.Count);
				foreach (var item in out_orders)
					if (!orderMap.ContainsKey(item.GUID))
						orderMap.Add(item.GUID, item.Order);
				if (!THIS.cache.favoriteattribs.EndReorder(orderMap))
					return;
				this.orderMap.Clear();
				foreach (var item in orderMap)
					this.orderMap.Add(item.Key, item.Value);
				sendEventReorder();
			}

			/// <summary>
			/// Called from outside to apply remote operations
			/// </summary>
			public void RemoteFavoriteAttribOperation(FavoriteAttribOperation.Code code, string sJsonAttribs, string sJsonOrders)
			{
				// Ignored when no project is open or the API is read-only. A parse failure is
				// logged and the operation still proceeds with whatever was parsed; a missing list
				// makes the end* methods return early.
				if (THIS.projectReference == null || THIS.IsReadOnly())
					return;
				var op = new FavoriteAttribOperation();
				op.projectReference = THIS.projectReference;
				op.projectUUID = THIS.project.Params.uuid;
				op.code = code;
				try {
					if (!string.IsNullOrEmpty(sJsonAttribs))
						op.out_favorites = FavoriteAttrib.ListFromJsonString(sJsonAttribs);
					if (!string.IsNullOrEmpty(sJsonOrders)) {
						var parsed = FavoriteAttribOrder.FromBase64String(sJsonOrders);
						if (parsed != null)
							op.out_orders = parsed.Items;
					}
				} catch (Exception e) {
					Log.Write($"RemoteFavoriteAttribOperation: {code}, attribs:{sJsonAttribs}, order:{sJsonOrders}");
					Log.Write(e.ToString());
				}
				// Queued while a fetch runs, so these operations are applied on top of the fetched
				// state rather than before it.
				if (syncList_executing) {
					if (cacheOpInExecSyncList == null)
						cacheOpInExecSyncList = new List<FavoriteAttribOperation>();
					cacheOpInExecSyncList.Add(op);
				} else
					endOperation(ResultInfo.Ok, op);
			}

			/// <summary>
			/// Entries with a db_request_id are removed from the cache log with their result,
			/// whatever that result is, but the change itself is applied only on Ok. Visibility is
			/// handled like Edit, and other codes such as GetAll change nothing.
			/// </summary>
			private void endOperation(ResultInfo res, FavoriteAttribOperation op)
			{
				if (!THIS.projectReference.Equals(op.projectReference))
					return;
				if (op.db_request_id != 0)
					THIS.cache.favoriteattribs.RemoveOperation(res, op);
				if (res.IsOk) {
					switch (op.code) {
						case FavoriteAttribOperation.Code.Add:
							endAdd(op.out_favorites);
							break;
						case FavoriteAttribOperation.Code.Edit:
						case FavoriteAttribOperation.Code.Visibility:
							endChange(op.out_favorites);
							break;
						case FavoriteAttribOperation.Code.Delete:
							endDelete(op.out_favorites);
							break;
						case FavoriteAttribOperation.Code.Reorder:
							endReorder(op.out_orders);
							break;
					}
				}
			}

			/// <summary>
			/// Reads a file without touching loaded state. orderMap stays null when the file has no
			/// order items, and empty or repeated GUIDs are skipped. On an exception the error
			/// comes back as the result, and sets may already be filled.
			/// </summary>
			public ResultInfo Import(string filePath, out List<FavoriteAttrib> sets, out Dictionary<Guid, int> orderMap)
			{
				sets = null;
				orderMap = null;
				try {
					using (var file = File.OpenRead(filePath)) {
						var af = MarkerAPI.Cache.FavoriteAttribs.Load(file);
						sets = af.Favorites;
						if (af.Order != null && af.Order.Items != null && af.Order.Items.Count > 0) {
							orderMap = new Dictionary<Guid, int>(af.Order.Items.Count);
							foreach (var item in af.Order.Items) {
								if (item.GUID != Guid.Empty && !orderMap.ContainsKey(item.GUID))
									orderMap.Add(item.GUID, item.Order);
							}
						}
					}
				} catch (Exception e) {
					return ResultInfo.FromException(e);
				}
				return ResultInfo.Ok;
			}

			/// <summary>
			/// File.Create overwrites an existing file. A null or empty orderMap is saved as no
			/// order, and exceptions are returned as a result rather than thrown.
			/// </summary>
			public ResultInfo Export(string filePath, List<FavoriteAttrib> _sets, Dictionary<Guid, int> orderMap)
			{
				try {
					using (var file = File.Create(filePath)) {
						FavoriteAttribOrder order = null;
						if (orderMap != null && orderMap.Count > 0) {
							order = new FavoriteAttribOrder { Items = new List<FavoriteAttribOrder.Item>(orderMap.Count) };
							foreach (var item in orderMap) {
								order.Items.Add(new FavoriteAttribOrder.Item
								{
									GUID = item.Key,
									Order = item.Value
								});
							}
						}
						var af = new FavoriteAttribFile
						{
							Favorites = _sets,
							Order = order
						};
						MarkerAPI.Cache.FavoriteAttribs.Save(file, af);
					}
				} catch (Exception e) {
					return ResultInfo.FromException(e);
				}
				return ResultInfo.Ok;
			}
		}
	}
}
