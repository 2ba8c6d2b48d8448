/*
 * Keeps the project's marker search sets in memory and sends every add, change and delete through
 * the cache layer and change events. Public Add, Change and Delete check permissions and filter
 * the input, commit to the cache, then update the local list and map. Operations coming from the
 * host or from finished database requests arrive through endOperation and are applied by endAdd,
 * endChange or endDelete. After each change, link status is recomputed for every set by walking
 * its Refs, and sets whose status moved are reported as Edit events. File import/export, NW
 * exchange XML import and a sequential storage download with skip prompts and cancellation sit on
 * top of the same collection.
 */
using amazon.lib;
using LitJson;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;

namespace vim {
	public partial class MarkerAPI {
		public partial class SearchSetsAPI {
			private int addedCounter;
			public int AddedCounter { get { return this.addedCounter; } private set { this.addedCounter = value; } }

			/// <summary>
			/// list and map hold the same sets: each insert goes into both and each removal takes
			/// from both; list gives a stable order for status refresh and downloads, map gives
			/// GUID lookup during link walks.
			/// </summary>
			private List<MarkerSearchSet> list = new List<MarkerSearchSet>();
			private Dictionary<Guid, MarkerSearchSet> map = new Dictionary<Guid, MarkerSearchSet>();

			/// <summary>
			/// The owning MarkerAPI is kept in THIS and gives access to the cache, the project
			/// reference and AppearSets.
			/// </summary>
			protected internal SearchSetsAPI(MarkerAPI api)
				{ THIS = api; }

			/// <summary>
			/// Поиск сломанных и рекурсивных элементов во всём списке
			/// </summary>
			private List<MarkerSearchSet> refreshSearchSetsBrokenStatus(List<MarkerSearchSet> result = null)
			{
				// Returns null when no status changed and no list was passed in, so callers test
				// for null before sending an Edit event.
				if (list == null)
					return null;

				// When the caller supplies a list, it may already hold a set whose status also
				// changed; for example, Change passes [A] and A's links broke, so A is not added a
				// second time.
				bool init_result = result != null;
				foreach (MarkerSearchSet item in list)
				{
					// IsStatusChanged recomputes and stores the status on item as a side effect,
					// so every set is refreshed even when it is not reported.
					if (IsStatusChanged(item))
					{
						if (result == null)
							result = new List<MarkerSearchSet>();
						if (!init_result || !result.Contains(item)) // найденные с помощью параметра result добавть тоже нужно, но дубликаты исключить
							result.Add(item);
					}
				}
				return result;
			}

			private class GetSetContext
			{
				public vim.SearchProto.Set proto_set;
				public bool recurses_loop;
				public System.Threading.CancellationToken cancellationToken = System.Threading.CancellationToken.None;
				public SetRef not_found_set = null;
				public HashSet<Guid> setLoaded = new HashSet<Guid>();
			}


			/// <summary>
			/// Reports a change when the status differs, or when the saved path differs in length
			/// or in any element from the current StatusPath. An empty or null current path together
			/// with a null saved path counts as unchanged.
			/// </summary>
			bool IsStatusChanged(MarkerSearchSet @set, MarkerSearchSet.SearchSetStatus status, List<Guid> statusPath)
			{
				if (set.Status != status)
					return true;
				if ((set.StatusPath == null || set.StatusPath.Count == 0) && statusPath == null)
					return false;

				if(set.StatusPath == null || statusPath == null || set.StatusPath.Count != statusPath.Count)
					return true;

				// Paths are compared GUID by GUID; old [A,B] against new [A,C] reports a change at
				// index 1.
				for (int i = 0; i < statusPath.Count; i++)
				{
					if (set.StatusPath[i] != statusPath[i])
						return true;
				}
				return false;
			}
			

			/// <summary>
			/// Saves the old status and path, resets the set to Ok, walks its links to set the new
			/// status, then compares the new status and path with the saved ones.
			/// </summary>
			bool IsStatusChanged(MarkerSearchSet markerSearchSet)
			{
				MarkerSearchSet.SearchSetStatus status_old = markerSearchSet.Status;
				List<Guid> statusPath_old = markerSearchSet.StatusPath;

				// The reset is needed because IsLinkBroken only writes a status when it finds a
				// problem; without it, a repaired link would keep its old broken status.
				markerSearchSet.Status = MarkerSearchSet.SearchSetStatus.Ok;
				markerSearchSet.StatusPath = null;

				// A set with no refs always ends as Ok with a null path.
				if (markerSearchSet.Refs == null || markerSearchSet.Refs.Count == 0)
					return IsStatusChanged(markerSearchSet, status_old, statusPath_old);

				// The walk starts with the set's own GUID on the path, so a ref back to itself is
				// reported as RecursiveLink.
				List<Guid> currentPath = new List<Guid>() { markerSearchSet.GUID };
				foreach (var item in markerSearchSet.Refs)
				{
					// The walk stops at the first broken link, so only the first problem in Refs
					// order is recorded.
					if (IsLinkBroken(markerSearchSet, item, currentPath))
						return IsStatusChanged(markerSearchSet, status_old, statusPath_old);
				}
				return IsStatusChanged(markerSearchSet, status_old, statusPath_old);
			}

			/// <summary>
			/// Follows ParentGUID upward and returns the share value of the topmost set reached.
			/// </summary>
			private MarkerSearchSet.ShareEnum RootShare(MarkerSearchSet mss)
			{
				// The 100-step bound stops a parent cycle from looping forever; running past it
				// yields Personal.
				for (int i = 0; i < 100; i++)
				{
					if (mss.ParentGUID == Guid.Empty)
						return mss.share;

					// A parent GUID that is not in map also yields Personal.
					if (!map.TryGetValue(mss.ParentGUID, out mss))
						return MarkerSearchSet.ShareEnum.Personal; // Роль последней в пути
				}
				return MarkerSearchSet.ShareEnum.Personal;
			}

			/// <summary>
			/// Depth-first walk from the origin set through link and its refs; returns true on the
			/// first problem, with the status written on the origin set.
			/// </summary>
			bool IsLinkBroken(MarkerSearchSet markerSearchSet, Guid link, List<Guid> currentPath)
			{
				// The status lands on the set where the check began, with the path walked so far.
				void setStatus(MarkerSearchSet.SearchSetStatus status) { markerSearchSet.Status = status; markerSearchSet.StatusPath = new List<Guid>(currentPath); }
				// currentPath is the chain from the origin to the node being visited. For example,
				// A refs B and B refs A: the path is [A], B is pushed to give [A,B], B's ref A is
				// found on the path, and A gets RecursiveLink with StatusPath [A,B].
				if (currentPath.Contains(link))
				{
					setStatus(MarkerSearchSet.SearchSetStatus.RecursiveLink);
					return true;
				}

				MarkerSearchSet curr;
				// A link target that is absent from map makes the origin BrokenLink.
				if (!map.ContainsKey(link))
				{
					// StatusBrokenLink is rebuilt only when it is missing or points to a different
					// GUID, which avoids repeating the expression lookup on every refresh.
					if (markerSearchSet.StatusBrokenLink == null || markerSearchSet.StatusBrokenLink.GUID != link)
					{   // Добавить missing ref
						markerSearchSet.StatusBrokenLink = null;
						// Takes the proto of the set at the end of the path, which is the one
						// holding the missing ref, and looks for the condition token whose set_ref
						// has this GUID; if no such token exists, StatusBrokenLink stays null.
						vim.SearchProto.Set.Token ps = THIS.cache.searchsets.GetProtoSet(map[currentPath.Last()], false)?.expression?.
							FirstOrDefault((t) => t.type == vim.SearchProto.Set.Token.TokenType.CONDITION && t.condition?.set_cond?.set_ref != null && t.condition.set_cond.set_ref.GUID == link);
						if (ps != null)
							markerSearchSet.StatusBrokenLink = new SetRef(ps.condition.set_cond.set_ref);
					}
					setStatus(MarkerSearchSet.SearchSetStatus.BrokenLink);
					return true;
				}
				else if (map.TryGetValue(link, out curr) && curr.Refs != null)
				{
					// When the origin's top tree is shared with everyone and the target's is
					// personal, the link is flagged; a target that already carries a non-Ok status
					// passes that status on instead. Targets with null Refs skip both this check
					// and the descent.
					if (RootShare(markerSearchSet) == MarkerSearchSet.ShareEnum.Everyone && RootShare(map[link]) == MarkerSearchSet.ShareEnum.Personal)
					{
						if(curr.Status != MarkerSearchSet.SearchSetStatus.Ok)
							setStatus(curr.Status);
						else
							setStatus(MarkerSearchSet.SearchSetStatus.LinkFromSharedToPersonal);
						return true;
					}

					// The target is pushed before its refs are walked and popped afterwards, so
					// sibling branches do not see each other's nodes on the path.
					currentPath.Add(link);
					foreach (var newLink in curr.Refs)
					{
						if(IsLinkBroken(markerSearchSet, newLink, currentPath))
						{ 
							// The intermediate set takes the origin's status but not its path; the
							// early return leaves currentPath extended, which only matters because
							// the caller stops at the first true.
							curr.Status = markerSearchSet.Status;
							return true;
						}
					}
					currentPath.Remove(link);
				}
				return false;
			}

			#region Add


			/// <summary>
			/// Returns WrongParameters, a permission failure, NoChanges or the cache's error
			/// without touching local state; only after the cache accepts do the sets enter the
			/// list and map.
			/// </summary>
			public ResultInfo Add(List<MarkerSearchSet> _sets)
			{
				if (this.THIS.projectReference == null || _sets == null || _sets.Count == 0)
					return new ResultInfo(Result.WrongParameters);

				// Permissions are checked on the raw input before filtering; Delete passes true
				// for the second flag, and Add and Change pass false.
				var res = checkPermision(_sets, false);
				if (!res.IsOk)
					return res;

				var sets = new List<MarkerSearchSet>(_sets.Count);
				var visited = new List<MarkerSearchSet>();
				foreach (MarkerSearchSet set in _sets)
				{
					if (set.GUID == Guid.Empty)
						continue; // такого элемента быть не должно
					if (this.map.ContainsKey(set.GUID)) 
						continue; // всё, что уже есть - пропускаем
					if (visited.Find((pr) => pr.GUID == set.GUID) != null) 
						continue; // если во входном параметре несколько раз указан один и тот же объект, то он добавится только один раз (может неверный подход, но решение приемлемое)

					// One Node-role set without proto_set rejects the whole call, even if other
					// sets were valid.
					if (set.Role == MarkerSearchSet.NodeRole.Node && set.proto_set == null)
						return new ResultInfo(Result.WrongParameters);

					visited.Add(set);
					sets.Add(set);
				}
				if (sets.Count == 0)
					return new ResultInfo(Result.NoChanges);

				sets.ForEach((x) => x.UpdateRefs());
				// If the cache rejects the batch, the local list and map stay unchanged.
				res = this.THIS.cache.searchsets.Add(sets);
				if (!res.IsOk)
					return res;

				foreach (var set in sets)
				{ 
					// map.Add throws on a duplicate key; the filtering against map and visited
					// above rules that out.
					map.Add(set.GUID, set);
					list.Add(set);
				}
				// Refreshed after insertion because new sets can repair others: if A refs a
				// missing B, adding B turns A back to Ok and A is reported in the Edit event.
				List<MarkerSearchSet> brokenStatusChanged = refreshSearchSetsBrokenStatus();
				// The Add event is sent before the Edit event for status changes, so listeners
				// already know the new sets.
				sendEvent(MarkerSearchSetOperation.Code.Add, sets);
				if(brokenStatusChanged != null)
					sendEvent(MarkerSearchSetOperation.Code.Edit, brokenStatusChanged);

				this.THIS.AppearSets.RefreshLinkFoundStatus(null, true);

				tryStartUpload();
				return ResultInfo.Ok;
			}

			/// <summary>
			/// Должно быть вызвано после локального добавления (DbRequest = Add)
			/// </summary>
			void endAdd(List<MarkerSearchSet> out_sets)
			{
				// Incoming sets are split: unknown GUIDs become additions and known GUIDs become
				// edits.
				if (out_sets == null || out_sets.Count == 0)
					return;
				List<MarkerSearchSet> add = null;
				List<MarkerSearchSet> edt = null;
				foreach (var item in out_sets)
				{
					if (!map.ContainsKey(item.GUID))
					{ 
						// An unknown set is not added while the cache holds a Delete log entry for
						// its guid.
						if(!this.THIS.cache.searchsets.existLog(item.guid, MarkerSearchSetOperation.Code.Delete))
						{ 
							if(add == null)
								add = new List<MarkerSearchSet>(out_sets.Count);
							add.Add(item);
						}
					}
					else if(item.GUID != Guid.Empty )
					{ 
						if(edt == null)
							edt = new List<MarkerSearchSet>(out_sets.Count);
						edt.Add(item);
					}
				}

				if(add != null || edt != null)
				{ 
					// quick_tick is bumped once for each batch that adds or edits anything.
					quick_tick++;

					if (add != null)
					{ 
						foreach (var item in add)
						{
							this.map.Add(item.GUID, item);
							this.list.Add(item);

							// Here the refs are refreshed after the set is in map and list, and
							// the cache is told through EndAdd one item at a time.
							item.UpdateRefs();
							this.THIS.cache.searchsets.EndAdd(item);
						}
						List<MarkerSearchSet> brokenStatusChanged = refreshSearchSetsBrokenStatus();
						sendEvent(MarkerSearchSetOperation.Code.Add, add);
						if (brokenStatusChanged != null)
							sendEvent(MarkerSearchSetOperation.Code.Edit, brokenStatusChanged);
					}
					if (edt != null)
					{
						// Sets changed by the merge get status changes added without duplicates
						// and go out in one Edit event.
						List<MarkerSearchSet> bsc = _endChanged(edt);
						if (bsc != null)
						{
							refreshSearchSetsBrokenStatus(bsc);
							sendEvent(MarkerSearchSetOperation.Code.Edit, bsc);
						}
					}
					this.THIS.AppearSets.RefreshLinkFoundStatus(null, true);
				}
			}

			#endregion

			#region Change

			/// <summary>
			/// Works like Add, but only sets already in map are kept and there is no proto_set
			/// check.
			/// </summary>
			public ResultInfo Change(List<MarkerSearchSet> _sets)
			{
				if (this.THIS.projectReference == null || _sets == null || _sets.Count == 0)
					return new ResultInfo(Result.WrongParameters);

				var res = checkPermision(_sets, false);
				if (!res.IsOk)
					return res;

				var sets = new List<MarkerSearchSet>(_sets.Count);
				var visited = new List<MarkerSearchSet>();
				foreach (MarkerSearchSet set in _sets)
				{
					if (set.GUID == Guid.Empty)
						continue; // такого элемента быть не должно
					if (!this.map.ContainsKey(set.GUID))
						continue; // всё, что нет - пропускаем
					if (visited.Find((pr) => pr.GUID == set.GUID) != null)
						continue; // если во входном параметре несколько раз указан один и тот же объект, то он добавится только один раз (может неверный подход, но решение приемлемое)

					visited.Add(set);
					sets.Add(set);
				}
				if (sets.Count == 0)
					return new ResultInfo(Result.NoChanges);

				sets.ForEach((x) => x.UpdateRefs());
				// The cache returns only the sets it really changed; an empty result ends with
				// NoChanges and sends no event.
				var ors = this.THIS.cache.searchsets.Change(sets);
				if (ors.Count == 0)
					return new ResultInfo(Result.NoChanges);

				// Passing ors lets status changes of other sets be added to the same list, so a
				// single Edit event covers both.
				refreshSearchSetsBrokenStatus(ors);
				sendEvent(MarkerSearchSetOperation.Code.Edit, ors);

				this.THIS.AppearSets.RefreshLinkFoundStatus(null, true);

				tryStartUpload();

				return ResultInfo.Ok;
			}

			void endChange(List<MarkerSearchSet> out_sets)
			{
				if (out_sets == null || out_sets.Count == 0)
					return;

				// Sets not in map are dropped silently rather than added.
				List<MarkerSearchSet> edt = new List<MarkerSearchSet>(out_sets.Count);
				foreach (var item in out_sets)
					if (map.ContainsKey(item.GUID))
						edt.Add(item);

				// Unlike endAdd, AppearSets is refreshed only when the merge produced something.
				List<MarkerSearchSet> bsc = _endChanged(edt);
				if (bsc != null)
				{
					refreshSearchSetsBrokenStatus(bsc);
					sendEvent(MarkerSearchSetOperation.Code.Edit, bsc);
					this.THIS.AppearSets.RefreshLinkFoundStatus(null, true);
				}
			}

			/// <summary>
			/// Precondition: every item's GUID is in map, or the indexer throws; both callers
			/// filter by map first. The non-null results of Merge, called with the incoming set and
			/// the local one, form the returned list, which is null when there are none.
			/// </summary>
			List<MarkerSearchSet> _endChanged(List<MarkerSearchSet> new_list)
			{
				new_list.ForEach((x) => x.UpdateRefs());

				List<MarkerSearchSet> olds = null;
				foreach (var item in new_list)
				{
					MarkerSearchSet old = this.THIS.cache.searchsets.Merge(item, this.map[item.GUID]);
					if (old != null)
					{
						if (olds == null)
							olds = new List<MarkerSearchSet>(new_list.Count);
						olds.Add(old);
					}
				}
				return olds;
			}

			#endregion

			#region Delete

			/// <summary>
			/// Duplicates are filtered with a HashSet of GUIDs; the cache delete must succeed
			/// before anything leaves the local collection.
			/// </summary>
			public ResultInfo Delete(List<MarkerSearchSet> _sets)
			{
				if (this.THIS.projectReference == null || _sets == null || _sets.Count == 0)
					return new ResultInfo(Result.WrongParameters);

				var res = checkPermision(_sets, true);
				if (!res.IsOk)
					return res;

				var sets = new List<MarkerSearchSet>(_sets.Count);
				var visited = new HashSet<Guid>();
				foreach (MarkerSearchSet set in _sets)
				{
					if (set.GUID == Guid.Empty)
						continue; // такого элемента быть не должно
					if (!this.map.ContainsKey(set.GUID))
						continue; // всё, что нет - пропускаем
					if (visited.Contains(set.GUID))
						continue; // если во входном параметре несколько раз указан один и тот же объект, то он добавится только один раз (может неверный подход, но решение приемлемое)

					visited.Add(set.GUID);
					sets.Add(set);
				}
				if (sets.Count == 0)
					return new ResultInfo(Result.NoChanges);

				res = this.THIS.cache.searchsets.Delete(sets);
				if (!res.IsOk)
					return res;

				foreach (var set in sets)
				{ 
					// The instance held in map is the one stored in list, and the caller may pass
					// a different object with the same GUID, so that instance is the one removed.
					MarkerSearchSet local = this.map[set.GUID];
					map.Remove(set.GUID);
					list.Remove(local);
				}
				// Removing a set can break links of sets that referenced it; the refresh marks
				// them BrokenLink and reports them as Edit.
				List<MarkerSearchSet> brokenStatusChanged = refreshSearchSetsBrokenStatus();
				sendEvent(MarkerSearchSetOperation.Code.Delete, sets);
				if (brokenStatusChanged != null)
					sendEvent(MarkerSearchSetOperation.Code.Edit, brokenStatusChanged);

				this.THIS.AppearSets.RefreshLinkFoundStatus(null, true);

				tryStartUpload();
				return ResultInfo.Ok;
			}

			/// <summary>
			/// Должно быть вызвано после локального удаления (DbRequest = Delete)
			/// </summary>
			void endDelete(List<MarkerSearchSet> out_sets)
			{
				if (out_sets == null || out_sets.Count == 0)
					return;

				// Collects the local instances of incoming GUIDs; unknown GUIDs are ignored.
				List<MarkerSearchSet> local = null;
				foreach (var item in out_sets)
				{
					if (map.ContainsKey(item.GUID))
					{
						if(local == null)
						   local = new List<MarkerSearchSet>(out_sets.Count);
						local.Add(map[item.GUID]);
					}
				}

				if(local == null)
					return;

				// All removals happen before any cache EndDelete call and before the status
				// refresh, so the refresh sees none of the deleted sets.
				foreach (var item in local)
				{
					this.map.Remove(item.GUID);
					this.list.Remove(item);
				}

				foreach (var item in local)
				{
					this.THIS.cache.searchsets.EndDelete(item);
				}

				List<MarkerSearchSet> brokenStatusChanged= refreshSearchSetsBrokenStatus();
				// The Delete event carries the local instances rather than the incoming objects.
				sendEvent(MarkerSearchSetOperation.Code.Delete, local);
				if (brokenStatusChanged != null)
					sendEvent(MarkerSearchSetOperation.Code.Edit, brokenStatusChanged);
				this.THIS.AppearSets.RefreshLinkFoundStatus(null, true);
			}

			#endregion

			#region Host process

			public void RemoteSetsOperation(MarkerSearchSetOperation.Code code, string sJsonPresets)
			{
				// Ignored when no project is open or the project is read-only.
				if (this.THIS.projectReference == null || this.THIS.IsReadOnly())
					return;
				MarkerSearchSetOperation op = new MarkerSearchSetOperation();
				op.projectReference = this.THIS.projectReference;
				op.projectUUID = this.THIS.project.Params.uuid;
				op.code = code;
				bool errors;
				// Sets that parse are still applied; errors only set exist_errors, which later
				// triggers a full SyncList.
				op.out_sets = MarkerSearchSet.ListFromJson(JsonMapper.ToObject(sJsonPresets), out errors);
				op.exist_errors = errors;
				// While a sync list is running, operations are queued in cacheOpInExecSyncList
				// instead of applied.
				if (syncList_executing)
				{ 
					if (cacheOpInExecSyncList == null)
						cacheOpInExecSyncList = new List<MarkerSearchSetOperation>();
					cacheOpInExecSyncList.Add(op);
				}
				else
					endOperation(ResultInfo.Ok, op);
			}

			private void endOperation(ResultInfo res, MarkerSearchSetOperation op)
			{
				// An operation started for another project reference is dropped, so results that
				// arrive after a project switch do not touch this collection.
				if (!object.Equals(this.THIS.projectReference, op.projectReference))
					return;
				// A nonzero db_request_id marks an operation the cache tracks; it is removed there
				// whether or not it succeeded.
				if (op.db_request_id != 0)
					this.THIS.cache.searchsets.RemoveOperation(res, op);
				// A failed result applies nothing locally.
				if (res.IsOk)
				{
					switch (op.code)
					{
						case MarkerSearchSetOperation.Code.Add:
							endAdd(op.out_sets); break;
						case MarkerSearchSetOperation.Code.Edit:
							endChange(op.out_sets); break;
						case MarkerSearchSetOperation.Code.Delete:
							endDelete(op.out_sets); break;
					}

					// Parse errors lead to a full resync unless one is already running.
					if(op.exist_errors && !syncList_executing)
					{ 
						this.SyncList(null, false);
					}
				}
			}
			#endregion

			#region Import/Export
			/// <summary>
			/// The file is only read: the sets are returned and not added to this collection. On
			/// any exception sets stays null and the error comes back as ResultInfo.
			/// </summary>
			public ResultInfo Import(string filePath, out List<MarkerSearchSet> sets)
			{
				sets = null;
				try
				{
					using (FileStream fs = File.OpenRead(filePath))
					{
						MarkerSearchSetFile file = Cache.SearchSets.Load(fs);
						sets = file.Sets;
					}
				}
				catch (Exception e)
				{					
					return ResultInfo.FromException(e);
				}

				return ResultInfo.Ok;
			}

			/// <summary>
			/// The stream is not disposed here; the caller keeps ownership of it.
			/// </summary>
			public ResultInfo Import(Stream fileStream, out List<MarkerSearchSet> sets)
			{
				sets = null;
				try
				{
					MarkerSearchSetFile file = Cache.SearchSets.Load(fileStream);
					sets = file.Sets;
				}
				catch (Exception e)
				{
					return ResultInfo.FromException(e);
				}

				return ResultInfo.Ok;
			}

			/// <summary>
			/// Each set is copied header-only; Node-role sets also get their full content through
			/// GetSetAsync and embed it as proto_set.
			/// </summary>
			public async Task<ResultInfo> ExportAsync(string filePath, List<MarkerSearchSet> _sets, CancellationToken cancellationToken)
			{
				try
				{
					// Any exception, including a null _sets, is caught below and returned as
					// ResultInfo.
					List<MarkerSearchSet> sets = new List<MarkerSearchSet>(_sets.Count);

					foreach (var _set in _sets)
					{
						var set = new MarkerSearchSet();
						set.headerSet(_set);

						if (set.Role == MarkerSearchSet.NodeRole.Node)
						{
							var resSet = await GetSetAsync(_set, cancellationToken, false);
							// The first failed fetch ends the export before the file is created,
							// so no partial file is written.
							if (!resSet.result.IsOk)
								return resSet.result;
							set.proto_set = resSet.set.create(true);
						}
						sets.Add(set);
					}
					// File.Create replaces an existing file at filePath.
					using (FileStream file = File.Create(filePath))
					{
						MarkerSearchSetFile pfile = new MarkerSearchSetFile() { Sets = sets };
						Cache.SearchSets.Save(file, pfile);
					}
				}
				catch (Exception e)
				{
					return ResultInfo.FromException(e);
				}
				return ResultInfo.Ok;
			}

			/// <summary>
			/// async void wrapper: the callback runs after the export finishes, and an exception
			/// thrown by the callback is logged instead of escaping.
			/// </summary>
			public async void RequestExport(string filePath, List<MarkerSearchSet> sets, CancellationToken cancellationToken, Action<ResultInfo> answer)
			{
				var result = await ExportAsync(filePath, sets, cancellationToken);
				if (answer != null)
				{
					try
					{
						answer(result);
					}
					catch (Exception e)
					{
						Log.Write(e.ToString());
					}
				}
			}

			#endregion

			#region Embeded Import Export NW

			/// <summary>
			/// Each file is parsed on its own task into a list of levels; level i of every usable
			/// file goes into one Add call, with levels taken in increasing order.
			/// </summary>
			public async Task<List<MarkerSearchSet>> ImportNwExchange(IEnumerable<string> filenames, MarkerSearchSet parent = null)
			{
				try
				{
					var tasks = new List<Task<List<List<MarkerSearchSet>>>>();
					foreach (var filename in filenames)
					{
						tasks.Add(Task.Factory.StartNew(() =>
						{
							var task = new NwExchangeStream(filename);
							return task.ToMarkerSearchSetTree();
						}));
					}

					var lists = await Task.WhenAll(tasks);
					// A file is dropped whole if its result, any of its levels or any set in it is
					// null; for example, three files with one parse failure leave two.
					var successedLists = lists
						.Where(outer => outer != null && outer.All(inner => inner != null && inner.All(mss => mss != null)))
						.ToArray();

					if (successedLists == null || !successedLists.Any())
						return null;
					// Files with 2 and 3 levels give max 3; at i = 2 only the second file
					// contributes.
					int max = successedLists.Max(x => x.Count);
					List<MarkerSearchSet> result = new List<MarkerSearchSet>();
					for (int i = 0; i < max; i++)
					{
						List<MarkerSearchSet> level = new List<MarkerSearchSet>();
						for (int j = 0; j < successedLists.Length; j++)
						{
							if (successedLists[j].Count <= i)
								continue;
							level.AddRange(successedLists[j][i]);
						}
						// Only level-0 sets without parent_guid are attached to parent, and
						// update_GUID is called after the parent changes.
						if (i == 0 && parent != null)
						{
							level.ForEach((x) =>
							{
								if (x.parent_guid == null)
								{
									x.parent_guid = parent?.guid;
									x.update_GUID();
								}
							});
						}
						// The Add result is ignored, so sets that Add skipped still appear in the
						// returned list.
						this.Add(level);
						result.AddRange(level);
					}
					return result.Count > 0 ? result : null;
				}
				catch (Exception e)
				{
					// Any exception, such as a file that cannot be opened, turns the whole import
					// into null.
					Log.Write("Error occured in ImportNwExchange: " + e.Message);
					return null;
				}
			}
			#endregion

			#region Download Storages
			public async Task<ResultInfo> DownloadAllStoragesAsync(Action<MarkerAPI, ResultInfo, Action<bool?>> requestSkip, ralveto.ProgressAsyncInterface progress)
			{
				bool cancel_request = false;
				object tcs_access = new object();
				TaskCompletionSource<bool?> tcs_current = null;
				// Turns the callback-based skip prompt into a task; tcs_current tracks the one
				// pending prompt so cancellation can complete it with false.
				var requestSkipAsync = new Func<ResultInfo, Task<bool?>> ( (resInfo) => {
					TaskCompletionSource<bool?> tcs = new TaskCompletionSource<bool?>();
					lock (tcs_access)
					{
						if (cancel_request)
						{
							tcs.SetResult(false);
							return tcs.Task;
						}
						tcs_current = tcs;
					}
					requestSkip(this.THIS, resInfo, (bool? skip) =>
					{
						// An answer counts only if this prompt is still the current one; a late
						// answer after cancellation is ignored.
						lock (tcs_access) { if (tcs_current == tcs) { tcs_current = null; tcs.TrySetResult(skip); } }
					});
					return tcs.Task;
				});
				
				CancellationTokenSource cancellationTokenSource = null;
				if (progress != null)
				{
					cancellationTokenSource = new CancellationTokenSource();
					// Under the same lock, cancellation cancels the token, sets the flag so later
					// prompts resolve to false at once, and releases any pending prompt.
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
					progress.set(0.0f);
				}

				ResultInfo result = ResultInfo.Ok;
				// ToList takes a snapshot, so changes to list during the awaits do not break the
				// loop.
				foreach (var mss in list.ToList())
				{
					if (mss.Role != MarkerSearchSet.NodeRole.Node)
						continue;
					// Retry loop for one set: a null answer retries the same download, true skips
					// the set, and false stops everything with the download error.
					while (true)
					{
						var resDownload = await this.THIS.cache.searchsets.DownloadStorage(this.THIS, mss, cancellationTokenSource?.Token ?? CancellationToken.None);
						// Cancellation is checked after each attempt, whatever its result, and
						// ends the run with UserCancel.
						if (progress != null && progress.isCancelRequest())
						{
							result = new ResultInfo(Result.UserCancel);
							break;
						}
						if (!resDownload.IsOk)
						{
							// Without requestSkip, the first failed download ends the whole run.
							if (requestSkip != null)
							{ 
								bool? skip = await requestSkipAsync(resDownload);
								if (skip == false)
								{
									result = resDownload;
									break;
								}
								else if (skip == true)
									break;
							}
							else
							{
								result = resDownload;
								break;
							}
						}
						else
							break;
					}
					// A failure or cancellation for one set stops the remaining sets.
					if (!result.IsOk)
						break;
				}
				// Progress goes only from 0 to 1, with no steps between.
				if (progress != null)
				{
					progress.set(1.0f);
					progress.TaskEnded = true;
				}
				return result;
			}

			/// <summary>
			/// The callback gets the result; an exception thrown by the callback is logged instead
			/// of escaping the async void.
			/// </summary>
			public async void RequestDownloadAllStorages(Action<MarkerAPI, ResultInfo, Action<bool?>> requestSkip, ralveto.ProgressAsyncInterface progress, Action<ResultInfo> answer)
			{
				var result = await DownloadAllStoragesAsync(requestSkip, progress);
				if (answer != null)
				{
					try
					{
						answer(result);
					}
					catch(Exception e)
					{
						Log.Write(e.ToString());
					}
				}
			}

			#endregion

			#region NwExchangeStream
			private partial class NwExchangeStream
			{
				private List<List<MarkerSearchSet>> result;
				private NwExchange.exchange exchange;
				private int depth;


				/// <summary>
				/// Parse errors are logged instead of thrown, and exchange stays null in that case;
				/// errors from opening the file are outside the try and propagate to the caller.
				/// </summary>
				public NwExchangeStream(string filename)
				{
					XmlSerializer serializer = new XmlSerializer(typeof(NwExchange.exchange));

					using (var inputStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
					{
						try
						{
							// DTDs are ignored and XmlResolver is null, so no external resources
							// are loaded while parsing.
							var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
							using (var reader = XmlReader.Create(inputStream, readerSettings))
								exchange = serializer.Deserialize(reader) as NwExchange.exchange;
						}
						catch (InvalidOperationException e)
						{
							if (e.InnerException is XmlException)
								Log.Write(filename + ": import aborted. There are syntax errors in imported file.\nReason: " + ((XmlException)e.InnerException).Message);
							else
								Log.Write(filename + ": import aborted. Invalid operation.\nReason: " + e.Message);
						}
						catch (Exception e)
						{
							Log.Write(filename + " import aborted. Unexpected exception occured.\n" + e.Message);
						}
					}
					depth = 0;
				}
			}
			#endregion
		}
	}
}
