/*
 * Keeps marker search sets in the local SQLite cache, serves them back as MarkerSearchSet objects
 * or deserialized proto sets, and queues local edits as log rows. Add and Change write each set as
 * a header row plus a body row sharing one id. When logging is on, they also copy both rows into
 * the log tables, grouped by request_id. getLogFirst hands out the oldest pending request other
 * than the one in execute_request_id. Large selection storages are moved out of the body into a
 * separate blob with a cloud name; DownloadStorage fills it in later and GetProtoSet puts it back
 * into the slots. Merge applies a set arriving from the server over the cached row unless a newer
 * local edit is still queued.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.IO;
using SQLite;
using vim.SearchProto;
using System.Threading;
using System.Threading.Tasks;

namespace vim
{
	public partial class MarkerAPI
	{
		public partial class Cache
		{
			public partial class dbSearchSetBody
			{
				/// <summary>
				/// Set when the body's storages blob is present locally; GetProtoSet only
				/// reattaches storages when this is true, and DownloadStorage returns early when it
				/// is.
				/// </summary>
				public bool storages_downloaded { get; set; }
			}

			/// <summary>
			/// Queued operation: carries every dbSearchSet column plus the request it belongs to
			/// and the operation code.
			/// </summary>
			[Table("SearchSetLog")]
			public class dbSearchSetLog : dbSearchSet
			{
				/// <summary>
				/// Rows written in one batch share this value, which is the id of the batch's first
				/// log row; getLogFirst takes the smallest one.
				/// </summary>
				[Indexed]
				public long request_id { get; set; }

				/// <summary>
				/// Holds a MarkerSearchSetOperation.Code cast to int.
				/// </summary>
				public int op { get; set; }
			}

			/// <summary>
			/// A log body row uses the same id as its dbSearchSetLog row, so deleting a log entry
			/// deletes both by that id.
			/// </summary>
			[Table("SearchSetBodyLog")]
			[NoRowId]
			public class dbSearchSetBodyLog : dbSearchSetBody
			{
				/// <summary>
				/// True when there is no storages blob left to upload for this entry.
				/// </summary>
				public bool storages_uploaded { get; set; }
			}

			public partial class SearchSets
			{
				// fixed values
				public const int MAX_LENGHT_LOCAL_STORAGE = 1024;
				/// <summary>
				/// Prefix of the storages name; Add and Change append a hash of the set guid and
				/// the serialized storages, so new storage content gets a new name.
				/// </summary>
				public const string CLOUD_STORAGE_PATH = "searchsets/";
				/// <summary>
				/// Maximum number of Add log rows that share one request_id.
				/// </summary>
				public const int PAGE_SIZE = 200;

				private Cache THIS;
				/// <summary>
				/// Log queries in getLogFirst, clearLogDeleted, clearLogChanged and existLog (by
				/// default) skip rows with this request_id; OpenProject and CloseProject reset it
				/// to 0.
				/// </summary>
				public long execute_request_id;
				public const string FileIdend = "MarkerSearchSets";
				public const int FileVersionMajor = 1;
				public const int FileVersionMinor = 0;

				/// <summary>
				/// Returns null when the cache is closed or no row has this guid; the guid is
				/// compared as its string form.
				/// </summary>
				public MarkerSearchSet Get(Guid GUID)
				{
					MarkerSearchSet set = null;

					if (IsOpen)
					{
						THIS.try_transaction_rollback((SQLiteConnection dbc) =>
						{
							var guid = GUID.ToString();
							var dbSet = dbc.Table<dbSearchSet>().Where(row => row.guid == guid).FirstOrDefault();
							if (dbSet != null)
								set = MarkerSearchSet.FromDbSearchSet(dbSet);

							return ResultInfo.Ok;
						});
					}

					return set;
				}

				/// <summary>
				/// Returns an empty list when the cache is closed; rows are read lazily through
				/// Deferred inside the read-only transaction.
				/// </summary>
				public List<MarkerSearchSet> GetAll()
				{
					var lst = new List<MarkerSearchSet>();

					if (IsOpen)
					{
						THIS.try_transaction_rollback((SQLiteConnection dbc) =>
						{
							foreach (var dbSet in dbc.Table<dbSearchSet>().Deferred())
							{
								lst.Add(MarkerSearchSet.FromDbSearchSet(dbSet));
							}

							return ResultInfo.Ok;
						});
					}

					return lst;
				}

				/// <summary>
				/// Only nodes carry a body, so folders return Ok at once. The rows are read in a
				/// rollback transaction and the download runs outside any transaction. The final
				/// commit reads the body again and writes only if it is still not marked
				/// downloaded, so an overlapping call that finished first is not overwritten. When
				/// name_storages is empty, nothing is fetched and the blob already held in the body
				/// row is kept and marked downloaded.
				/// </summary>
				public async Task<ResultInfo> DownloadStorage(MarkerAPI api, MarkerSearchSet mss, CancellationToken cancellationToken)
				{
					var result = ResultInfo.Ok;

					if (mss.Role != MarkerSearchSet.NodeRole.Node)
						return result;

					dbSearchSet dbSet = null;
					dbSearchSetBody dbSetBody = null;

					var res = THIS.try_transaction_rollback((SQLiteConnection dbc) =>
					{
						dbSet = dbc.Table<dbSearchSet>().Where(row => row.guid == mss.guid).FirstOrDefault();
						if (dbSet != null)
							dbSetBody = dbc.Find<dbSearchSetBody>(dbSet.id);

						return ResultInfo.Ok;
					});
					if (!res.IsOk)
						return res;

					if (dbSet == null || dbSetBody == null)
					{
						Log.Write("MarkerSearchSet '" + mss.Name + "'  " + mss.guid + " not found in db");
						return new ResultInfo(Result.UnexpectedError, "MarkerSearchSet not found in db");
					}

					if (dbSetBody.storages_downloaded)
						return result;

					byte[] storage = dbSetBody.storages;

					if (!string.IsNullOrEmpty(dbSet.name_storages))
					{
						var resDownload = await api.web.DownloadProjectStorageAsync(api.project, dbSet.name_storages, cancellationToken);
						if(!resDownload.result.IsOk)
						{
							Log.Write($"MarkerSearchSet '{mss.Name}'  {mss.guid} download storage error: {resDownload.result}");
							return resDownload.result;
						}

						storage = resDownload.storage;
					}

					result = THIS.try_transaction_commit((SQLiteConnection dbc) =>
					{
						// Re-read here because the body read earlier may be stale after the await.
						dbSetBody = dbc.Find<dbSearchSetBody>(dbSet.id);
						if (!dbSetBody.storages_downloaded)
						{
							dbSetBody.storages_downloaded = true;
							dbSetBody.storages = storage;

							dbc.Update(dbSetBody);
						}

						return ResultInfo.Ok;
					}, false, true);

					return result;
				}

				/// <summary>
				/// Returns null when the set or its body is missing. Each slot that holds a nonzero
				/// storage_hash gets its count and bytes back from the storages blob. If the blob
				/// has no slot with that hash, the slot is reset to empty (count 0, hash 0, no
				/// storage). Pass load_storage false to get the body without this step.
				/// </summary>
				public Set GetProtoSet(MarkerSearchSet mss, bool load_storage = true)
				{
					vim.SearchProto.Set proto_set = null;
					THIS.try_transaction_rollback((SQLiteConnection dbc) =>
					{
						var dbSet = dbc.Table<dbSearchSet>().Where(row => row.guid == mss.guid).FirstOrDefault();
						if (dbSet != null)
						{
							var dbSetBody = dbc.Find<dbSearchSetBody>(dbSet.id);
							if (dbSetBody != null && dbSetBody.body != null)
							{
								proto_set = (vim.SearchProto.Set)vim.SearchProto.Set.Deserialize(dbSetBody.body);

								if (load_storage && dbSetBody.storages_downloaded && dbSetBody.storages != null)
								{
									var storages = vim.SearchProto.SelectionStorages.Deserialize(dbSetBody.storages);
									// The set is wrapped in a SetCondition so TraverseStorage can
									// walk every selection set in it.
									vim.SearchProto.Condition.TraverseStorage(new vim.SearchProto.Condition{set_cond = new SetCondition{ set = proto_set} }, (selectionSet) =>
									{
										var slot = selectionSet.storage_slot;
										if(slot != null)
										{
											if(slot.storage_hash != 0)
											{
												var storage_Slot = storages.GetSlot(slot.storage_hash);
												if(storage_Slot != null)
												{
													slot.count = storage_Slot.count;
													slot.storage = storage_Slot.storage;
												}
												else
												{
													slot.count = 0;
													slot.storage_hash = 0;
													slot.storage = null;
												}
											}
										}
									});
								}
							}
						}

						return ResultInfo.Ok;
					});

					return proto_set;
				}

				/// <summary>
				/// Turns the cache into a local-only one inside one commit: nodes with a nonzero
				/// share get share cleared, and both log tables are emptied so nothing stays
				/// queued.
				/// </summary>
				public ResultInfo ConvertCloudToLocal()
				{
					return THIS.try_transaction_commit((SQLiteConnection dbc) =>
					{
						foreach (var dbSet in dbc.Table<dbSearchSet>().Deferred())
						{
							var role = dbSet.node_role;
							if(role == (int)MarkerSearchSet.NodeRole.Node && dbSet.share != 0)
							{
								dbSet.share = 0;
								dbc.Update(dbSet);
							}
						}

						dbc.ExecuteScalar<long>("DELETE FROM SearchSetLog");
						dbc.ExecuteScalar<long>("DELETE FROM SearchSetBodyLog");

						return ResultInfo.Ok;
					}, false, true);
				}

				/// <summary>
				/// Clears both log tables and refills them through AddToLogHelper. Root rows
				/// (parent_guid null or empty) are passed first, then ProcessItemsWithBrokenParent
				/// runs. Both steps happen in one commit transaction.
				/// </summary>
				public ResultInfo ConvertLocalToCloud()
				{
					return THIS.try_transaction_commit((SQLiteConnection dbc) =>
					{
						dbc.ExecuteScalar<long>("DELETE FROM SearchSetLog");
						dbc.ExecuteScalar<long>("DELETE FROM SearchSetBodyLog");

						var helper = new AddToLogHelper(dbc);
						foreach (var dbSet in dbc.Table<dbSearchSet>().Where(row=> row.parent_guid == null || row.parent_guid == ""))
						{
							helper.ProcessItem(dbSet);
						}						
						helper.ProcessItemsWithBrokenParent();

						ResultInfo res = ResultInfo.Ok;
						return res;
					}, false, true);
				}

				/// <summary>
				/// Stamps the identifier and current version onto the file object before writing
				/// it, so Load accepts what Save writes.
				/// </summary>
				protected internal static void Save(Stream stream, MarkerSearchSetFile presetsFile)
				{
					presetsFile.Ident = FileIdend;
					presetsFile.VersionMajor = FileVersionMajor;
					presetsFile.VersionMinor = FileVersionMinor;
					MarkerSearchSetFile.Serialize(stream, presetsFile);
				}

				/// <summary>
				/// The major version must match exactly and the minor version must not be newer.
				/// With 1.0 current, files 1.0 load while 1.1 and 2.0 throw.
				/// </summary>
				protected internal static MarkerSearchSetFile Load(Stream stream)
				{
					var tagsSet = (MarkerSearchSetFile)MarkerSearchSetFile.Deserialize(stream);
					if (tagsSet.Ident != FileIdend)
						throw new Exception(string.Format("Unknown File Ident: {0}", tagsSet.Ident));
					if (tagsSet.VersionMajor != FileVersionMajor || tagsSet.VersionMinor > FileVersionMinor)
						throw new Exception(string.Format("Unknown File Version: {0}.{1}", tagsSet.VersionMajor, tagsSet.VersionMinor));
					return tagsSet;
				}

				#region db methods

				internal bool IsOpen => THIS.IsOpen;

				/// <summary>
				/// Creates all four tables on the given connection: sets, bodies and their two log
				/// counterparts.
				/// </summary>
				internal void initDB(SQLiteConnection dbc)
				{
					dbc.CreateTable<dbSearchSet>();
					dbc.CreateTable<dbSearchSetBody>();
					dbc.CreateTable<dbSearchSetLog>();
					dbc.CreateTable<dbSearchSetBodyLog>();
				}

				/// <summary>
				/// Opening starts from the same state as closing, with no request marked as
				/// executing.
				/// </summary>
				protected internal void OpenProject()
				{
					CloseProject();
				}

				protected internal void CloseProject()
				{
					execute_request_id = 0;
				}

				/// <summary>
				/// Returns null when the cache is closed or nothing is queued outside
				/// execute_request_id. Otherwise it gathers every log row of the smallest such
				/// request_id, with bodies deserialized where a body log row exists. res.code is
				/// taken from each row in turn, so the last row's op stands. Add writes only Add
				/// rows per request, and Change gives each edit its own request.
				/// </summary>
				public MarkerSearchSetOperation getLogFirst()
				{
					MarkerSearchSetOperation res = null;

					if (IsOpen)
					{
						THIS.try_transaction_rollback((SQLiteConnection dbc) =>
						{
							var count = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM SearchSetLog WHERE request_id != ? LIMIT 1)", execute_request_id);
							if (count == 1)
							{
								// Picks the oldest batch, since request_id values are log row ids
								// and grow with insertion.
								var request_id = dbc.ExecuteScalar<long>("SELECT MIN(request_id) FROM SearchSetLog WHERE request_id != ?", execute_request_id);

								res = new MarkerSearchSetOperation();
								res.db_request_id = request_id;
								res.in_sets = new List<MarkerSearchSet>();

								foreach (var dbSet in dbc.Table<dbSearchSetLog>().Where(row => row.request_id == request_id).Deferred())
								{
									res.code = (MarkerSearchSetOperation.Code)dbSet.op;

									var markerSearchSet = MarkerSearchSet.FromDbSearchSet(dbSet);
									markerSearchSet.name_storages = dbSet.name_storages;

									var dbSetBody = dbc.Find<dbSearchSetBodyLog>(dbSet.id);
									if (dbSetBody != null)
									{
										markerSearchSet.proto_set = (vim.SearchProto.Set)vim.SearchProto.Set.Deserialize(dbSetBody.body);
										markerSearchSet.dbBodyLog = dbSetBody;
									}

									res.in_sets.Add(markerSearchSet);
								}
							}
							return ResultInfo.Ok;
						});
					}

					return res;
				}

				/// <summary>
				/// Removes every queued log entry for this guid except the one being executed.
				/// Returns true when one of them was an Add, meaning the set was never sent.
				/// </summary>
				private bool clearLogDeleted(SQLiteConnection dbc, MarkerSearchSet set)
				{
					var is_deleted = false;
					foreach (var dbSetLog in dbc.Table<dbSearchSetLog>().Where(row => row.guid == set.guid && row.request_id != execute_request_id))
					{
						if (dbSetLog.op == (int)MarkerSearchSetOperation.Code.Add)
							is_deleted = true;
						dbc.Delete<dbSearchSetLog>(dbSetLog.id);
						dbc.Delete<dbSearchSetBodyLog>(dbSetLog.id);
					}
					return is_deleted;
				}

				/// <summary>
				/// Drops earlier queued entries with the same code for this guid, so Change keeps
				/// only the newest Edit in the queue.
				/// </summary>
				private void clearLogChanged(SQLiteConnection dbc, MarkerSearchSet set, MarkerSearchSetOperation.Code code)
				{
					foreach (var dbSetLog in dbc.Table<dbSearchSetLog>().Where(row => row.guid == set.guid &&
																						row.request_id != execute_request_id &&
																						row.op == (int)code))
					{
						dbc.Delete<dbSearchSetLog>(dbSetLog.id);
						dbc.Delete<dbSearchSetBodyLog>(dbSetLog.id);
					}
				}

				/// <summary>
				/// With exlude_execute true, an entry belonging to the request now being executed
				/// is not counted.
				/// </summary>
				public bool existLog(string guid, MarkerSearchSetOperation.Code code, bool exlude_execute = true)
				{
					bool exist = false;
					THIS.try_transaction_rollback((SQLiteConnection dbc) =>
					{
						if(exlude_execute)
						{
							exist = dbc.Table<dbSearchSetLog>().Where(row => row.guid == guid && row.request_id != execute_request_id && row.op == (int)code).FirstOrDefault() != null;
						}
						else
						{
							exist = dbc.Table<dbSearchSetLog>().Where(row => row.guid == guid && row.op == (int)code).FirstOrDefault() != null;
						}

						return ResultInfo.Ok;
					});

					return exist;
				}

				/// <summary>
				/// Walks the set's slots and, for each storage longer than
				/// MAX_LENGHT_LOCAL_STORAGE, sets its hash, copies it into the returned storages
				/// once per hash and clears the inline bytes. For example, a 5000-byte slot is
				/// moved out, while a slot of exactly 1024 bytes stays inline. This changes
				/// set.proto_set in place, so callers must serialize the body after calling it.
				/// Returns null when nothing was moved.
				/// </summary>
				private vim.SearchProto.SelectionStorages makeStorages(MarkerSearchSet @set)
				{
					var storages = new vim.SearchProto.SelectionStorages
					{
						slots = new List<vim.SearchProto.SelectionStorageSlot>()
					};

					vim.SearchProto.Condition.TraverseStorage(new vim.SearchProto.Condition { set_cond = new SetCondition { set = set.proto_set } }, (selectionSet) =>
					{
						var slot = selectionSet.storage_slot;
						if (slot != null)
						{
							if(slot.storage != null && slot.storage.Length > MAX_LENGHT_LOCAL_STORAGE)
							{
								var to_cloud = true;
								// Storages stay inline when the runtime is not PC or Unity and the
								// project uses local storage.
								if(!HostApp.IsRuntimePcOrUnity)
								{
									if(THIS.project.IsLocalStorage)
									{
										to_cloud = false;
									}
								}

								if(to_cloud)
								{
									slot.storage_hash = (long)Hash.Long(slot.storage);
									// Two slots with identical bytes get the same hash and share
									// one entry.
									if (storages.slots.Find(item => item.storage_hash == slot.storage_hash) == null)
										storages.slots.Add(
											new vim.SearchProto.SelectionStorageSlot
											{
												count = slot.count,								
												storage_format = slot.storage_format,
												storage_hash = slot.storage_hash,
												storage = slot.storage
											});
									slot.storage = null;
								}
							}
						}
					});

					return storages.slots.Count > 0 ? storages : null;
				}

				/// <summary>
				/// Fails with UnexpectedError when the cache is closed. All sets are inserted in
				/// one commit, and entries whose role is neither Folder nor Node are skipped. On
				/// success every proto_set is cleared, so the callers' objects no longer hold
				/// bodies.
				/// </summary>
				public ResultInfo Add(List<MarkerSearchSet> view_sets)
				{
					if (!IsOpen)
						return new ResultInfo(Result.UnexpectedError, "CacheSearchSets is closed");

					var res = THIS.try_transaction_commit((SQLiteConnection dbc)=>
					{
						long request_id = 0;
						int count = 0;

						foreach (var view_set in view_sets)
						{
							var dbSet = new dbSearchSet();
							view_set.CopyTo(dbSet);

							dbSearchSetBody dbSetBody = null;
							if (view_set.node_role == MarkerSearchSet.NodeRole.Folder)
							{
								dbc.Insert(dbSet);
							}
							else if (view_set.node_role == MarkerSearchSet.NodeRole.Node)
							{
								// A freshly added node already has its storages locally, so there
								// is nothing to download.
								dbSetBody = new dbSearchSetBody { storages_downloaded = true };

								// Must run before the body is serialized so the body holds hashes
								// rather than the large storages.
								var storages = makeStorages(view_set);

								var body = vim.SearchProto.Set.SerializeToBytes(view_set.proto_set);
								dbSet.hash_body = (long)Hash.Long(body);
								dbSetBody.body = body;

								if (storages != null)
								{
									var sq = vim.SearchProto.SelectionStorages.SerializeToBytes(storages);
									var hash = Hash.Reset(0);
									hash.Update(view_set.guid);
									hash.Update(sq);
									dbSet.name_storages = CLOUD_STORAGE_PATH + hash.Get().ToString();
									dbSetBody.storages = sq;
								}

								dbc.Insert(dbSet);

								// The body row takes the id that Insert assigned to the header
								// row, so it can only be set after that insert.
								dbSetBody.id = dbSet.id;
								dbc.Insert(dbSetBody);
							}
							else
							{
								continue;
							}


							if (THIS.UseLog)
							{
								var dbSetLog = new dbSearchSetLog();
								dbSetLog.Set(dbSet);

								dbSetLog.op = (int)MarkerSearchSetOperation.Code.Add;
								dbSetLog.request_id = request_id;
								dbc.Insert(dbSetLog);
								// The first row of a batch is inserted with request_id 0 and then
								// updated to its own id, which later rows reuse. For example, 450
								// logged sets form batches of 200, 200 and 50.
								if(request_id == 0)
								{
									request_id = dbSetLog.id;
									dbSetLog.request_id = request_id;
									dbc.Update(dbSetLog);
								}
								count++;
								if(count >= PAGE_SIZE)
								{
									count = 0;
									request_id = 0;
								}

								if (dbSetBody != null)
								{
									// storages_uploaded starts true when there is no blob to
									// upload.
									var dbSetBodyLog = new dbSearchSetBodyLog { id = dbSetLog.id, body = dbSetBody.body, storages = dbSetBody.storages, storages_uploaded = dbSetBody.storages == null };
									dbc.Insert(dbSetBodyLog);
								}
							}
						}

						return ResultInfo.Ok;
					}, false, true);

					if(res.IsOk)
					{
						foreach(var view_set in view_sets)
							view_set.proto_set = null;
					}

					return res;
				}

				/// <summary>
				/// Stores a set in the cache without writing a log row. A node's storages count as
				/// downloaded only when it has no name_storages; otherwise DownloadStorage must
				/// fetch them later. Does nothing when the cache is closed.
				/// </summary>
				public void EndAdd(MarkerSearchSet out_set)
				{
					if (!IsOpen)
						return;

					var res = THIS.try_transaction_commit((SQLiteConnection dbc) =>
					{
						var dbSet = new dbSearchSet();
						out_set.CopyTo(dbSet);

						if (out_set.node_role == MarkerSearchSet.NodeRole.Folder)
						{
							dbc.Insert(dbSet);
						}
						else if (out_set.node_role == MarkerSearchSet.NodeRole.Node)
						{
							dbSet.name_storages = out_set.name_storages;
							var dbSetBody = new dbSearchSetBody { storages_downloaded = string.IsNullOrEmpty(out_set.name_storages) };

							var body = vim.SearchProto.Set.SerializeToBytes(out_set.proto_set);
							dbSet.hash_body = (long)Hash.Long(body);
							dbSetBody.body = body;

							dbc.Insert(dbSet);

							dbSetBody.id = dbSet.id;
							dbc.Insert(dbSetBody);
						}

						return ResultInfo.Ok;
					}, false, true);
				}

				/// <summary>
				/// Returns only the sets that actually changed; sets whose guid is not in the cache
				/// are ignored. A node with a proto_set gets its time updated and its body
				/// rewritten. A node without one, or a folder, is updated only when its header
				/// differs. On Ok or NoChanges every passed proto_set is cleared.
				/// </summary>
				public List<MarkerSearchSet> Change(List<MarkerSearchSet> view_sets)
				{
					var changedList = new List<MarkerSearchSet>(view_sets.Count);

					if (!IsOpen)
						return changedList;

					var res = THIS.try_transaction_commit((SQLiteConnection dbc) =>
					{
						foreach (var view_set in view_sets)
						{
							dbSearchSet dbSet = dbc.Table<dbSearchSet>().Where(row => row.guid == view_set.guid).FirstOrDefault();
							dbSearchSet dbSetChanged = null;
							if (dbSet != null)
							{
								dbSearchSetBody dbSetBody = null;
								bool body_changed = false;

								var cur_view_set = MarkerSearchSet.FromDbSearchSet(dbSet);
								var header_is_equals = MarkerSearchSet.headerIsEquals(view_set, cur_view_set, true);

								if (cur_view_set.node_role == MarkerSearchSet.NodeRole.Folder)
								{
									if(!header_is_equals)
									{
										dbSetChanged = dbSet;
										view_set.CopyTo(dbSet);
										dbc.Update(dbSet);
									}
								}
								else if (cur_view_set.node_role == MarkerSearchSet.NodeRole.Node)
								{
									if (view_set.proto_set != null)
									{
										view_set.updateTime();

										dbSetChanged = dbSet;
										view_set.CopyTo(dbSet);

										// Found by the header row's id, since both rows share it.
										dbSetBody = dbc.Find<dbSearchSetBody>(dbSet.id);

										var storages = makeStorages(view_set);

										var body = vim.SearchProto.Set.SerializeToBytes(view_set.proto_set);
										dbSet.hash_body = (long)Hash.Long(body);
										dbSetBody.body = body;

										if (storages != null)
										{
											var sq = vim.SearchProto.SelectionStorages.SerializeToBytes(storages);
											var hash = Hash.Reset(0);
											hash.Update(view_set.guid);
											hash.Update(sq);
											dbSet.name_storages = CLOUD_STORAGE_PATH + hash.Get().ToString();
											dbSetBody.storages = sq;
										}
										else
										{
											// No storages blob was produced here, so the log entry
											// is marked as having nothing to upload.
											body_changed = true;
										}

										dbc.Update(dbSetChanged);
										dbc.Update(dbSetBody);
									}
									else if (!header_is_equals)
									{
										dbSetChanged = dbSet;
										view_set.CopyTo(dbSet);

										dbc.Update(dbSet);

										dbSetBody = dbc.Find<dbSearchSetBody>(dbSet.id);
										// Header-only edit: the existing body is logged again with
										// nothing to upload.
										body_changed = true;
									}
								}

								if(dbSetChanged != null)
								{
									if (THIS.UseLog)
									{
										// Removes older pending edits first, so only one Edit per
										// set stays queued.
										clearLogChanged(dbc, view_set, MarkerSearchSetOperation.Code.Edit);

										var dbSetLog = new dbSearchSetLog();
										dbSetLog.Set(dbSetChanged);

										dbSetLog.op = (int)MarkerSearchSetOperation.Code.Edit;
										dbSetLog.request_id = 0;

										dbc.Insert(dbSetLog);
										// Each edit is its own request, keyed by its own log row
										// id.
										dbSetLog.request_id = dbSetLog.id;
										dbc.Update(dbSetLog);

										if (dbSetBody != null)
										{
											var dbSetBodyLog = new dbSearchSetBodyLog { id = dbSetLog.id, body = dbSetBody.body, storages = dbSetBody.storages, storages_uploaded = body_changed};
											dbc.Insert(dbSetBodyLog);
										}
									}

									changedList.Add(view_set);
								}
							}
						}

						// NoChanges lets the caller tell an empty result apart from a failure.
						return changedList.Count>0 ? ResultInfo.Ok : new ResultInfo(Result.NoChanges);
					}, false, true);

					if (res.IsOkOrNoChanges)
					{
						foreach (var view_set in view_sets)
							view_set.proto_set = null;
					}

					return changedList;
				}

				/// <summary>
				/// Applies a server copy over the cached row. Returns null when the local set is
				/// newer and still has a queued Edit, when the row is missing, or when nothing
				/// differs; otherwise returns view_set with its header updated. The transaction
				/// result is not checked here.
				/// </summary>
				public MarkerSearchSet Merge(MarkerSearchSet new_set, MarkerSearchSet view_set)
				{
					if (view_set.updated > new_set.updated && existLog(view_set.guid, MarkerSearchSetOperation.Code.Edit))
						return null;

					THIS.try_transaction_commit((SQLiteConnection dbc) =>
					{
						dbSearchSet dbSet = dbc.Table<dbSearchSet>().Where(row => row.guid == view_set.guid).FirstOrDefault();
						if (dbSet != null)
						{
							var cur_view_set = MarkerSearchSet.FromDbSearchSet(dbSet);
							var header_is_equals = MarkerSearchSet.headerIsEquals(new_set, cur_view_set, true);

							if (cur_view_set.node_role == MarkerSearchSet.NodeRole.Folder)
							{
								// folder
								if (header_is_equals)
								{
									// no change
									view_set = null;
								}
								else
								{
									view_set.headerSet(new_set);

									new_set.CopyTo(dbSet);
									dbc.Update(dbSet);
								}
							}
							else if (cur_view_set.node_role == MarkerSearchSet.NodeRole.Node)
							{
								// Storage names are derived from the blob content, so a different
								// name means different storages.
								bool storages_changed = !string.Equals(new_set.name_storages, dbSet.name_storages);

								var body_changed = storages_changed;
								// The body is hashed only when the storage names match, since a
								// name change already forces a rewrite.
								if (!body_changed)
								{
									var body = vim.SearchProto.Set.SerializeToBytes(new_set.proto_set);
									body_changed = dbSet.hash_body != (long)Hash.Long(body);
								}

								if(body_changed)
								{
									view_set.headerSet(new_set);
									// Cleared so the stale body is not used once the row is
									// replaced.
									view_set.proto_set = null;

									new_set.CopyTo(dbSet);

									var dbSetBody = dbc.Find<dbSearchSetBody>(dbSet.id);
									var body = vim.SearchProto.Set.SerializeToBytes(new_set.proto_set);
									dbSet.hash_body = (long)Hash.Long(body);
									dbSetBody.body = body;

									if (storages_changed)
									{
										// The old blob no longer matches. It counts as downloaded
										// only when the new set has no storages name; otherwise
										// DownloadStorage fetches the new one.
										dbSetBody.storages = null;
										dbSetBody.storages_downloaded = string.IsNullOrEmpty(new_set.name_storages);
									}
									dbSet.name_storages = new_set.name_storages;

									dbc.Update(dbSet);
									dbc.Update(dbSetBody);
								}
								else if (!header_is_equals)
								{
									view_set.headerSet(new_set);

									new_set.CopyTo(dbSet);
									dbc.Update(dbSet);
								}
								else
								{
									view_set = null;
								}
							}
						}
						else
						{
							view_set = null;
						}

						return view_set != null ? ResultInfo.Ok : new ResultInfo(Result.NoChanges);
					}, false, true);

					return view_set;
				}
				#endregion

			}

		}
	}
}
