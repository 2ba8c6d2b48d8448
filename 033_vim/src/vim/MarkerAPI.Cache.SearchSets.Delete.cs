/*
 * Removes search sets from the local SQLite cache, maintains their pending-operation log, and
 * writes Add log rows for a whole folder tree. Delete removes each matching set together with its
 * body and logs a Delete only when no Add for it is still pending, grouping rows into requests of
 * PAGE_SIZE. EndDelete and RemoveOperation clean up the cache and the log for one set or one
 * request. AddToLogHelper walks the tree through ProcessItem, which must run before
 * ProcessItemsWithBrokenParent because that method relies on the ids ProcessItem recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;

namespace vim
{
	public partial class MarkerAPI
	{
		public partial class Cache
		{
			public partial class SearchSets
			{
				public ResultInfo Delete(List<MarkerSearchSet> view_sets)
				{
					if (!IsOpen) return new ResultInfo(Result.UnexpectedError, @"CacheSearchSets is closed");

					return THIS.try_transaction_commit(
						dbc =>
					{
						long db_log_request_id = 0;
						int db_log_page_count = 0;

						foreach (var view_set in view_sets)
						{
							var ss = dbc.Table<dbSearchSet>()
								.Where(row => row.guid == view_set.guid)
								.FirstOrDefault();

							if (ss != null)
							{
								// Set and body rows share the same id, so the body is deleted by
								// the set's id.
								dbc.Delete<dbSearchSet>(ss.id);
								dbc.Delete<dbSearchSetBody>(ss.id);

								if (THIS.UseLog)
								{
									// When an Add was still pending, the Add and the Delete cancel
									// out: clearLogDeleted has already removed the pending rows,
									// and no Delete row is written.
									if (!clearLogDeleted(dbc, view_set))
									{
										var log = new dbSearchSetLog();
										log.Set(ss);

										log.op = (int)MarkerSearchSetOperation.Code.Delete;
										// The first row of each PAGE_SIZE group is inserted with
										// request_id 0 and then takes its own id, which the later
										// rows of the group reuse.
										log.request_id = db_log_request_id;

										dbc.Insert(log);
										if (db_log_request_id == 0)
										{
											db_log_request_id = log.id;
											log.request_id = db_log_request_id;
											dbc.Update(log);
										}

										db_log_page_count++;
										if (db_log_page_count >= PAGE_SIZE)
										{
											db_log_page_count = 0;
											db_log_request_id = 0;
										}
									}
								}
							}
						}
						return ResultInfo.Ok;
					}, use_transaction: false, thorw_ex: true
					);
				}

				public void EndDelete(MarkerSearchSet view_set)
				{
					THIS.try_transaction_commit(
						dbc =>
					{
						// Clears all log rows for the set except those of the executing request,
						// then removes any cache rows that remain.
						clearLogDeleted(dbc, view_set);

						var ss = dbc.Table<dbSearchSet>()
							.Where(row => row.guid == view_set.guid)
							.FirstOrDefault();

						if (ss != null)
						{
							dbc.Delete<dbSearchSet>(ss.id);
							dbc.Delete<dbSearchSetBody>(ss.id);
						}

						return ResultInfo.Ok;
					}, use_transaction: false, thorw_ex: true
					);
				}

				/// <summary>
				/// Deletes every log row of the request together with its body log row, which
				/// shares the row id.
				/// </summary>
				public void RemoveOperation(ResultInfo res, MarkerSearchSetOperation op)
				{
					THIS.try_transaction_commit(
						dbc =>
					{
						var ss = dbc.Table<dbSearchSetLog>()
							.Where(row => row.request_id == op.db_request_id);

						foreach (var row in ss)
						{
							dbc.Delete<dbSearchSetLog>(row.id);
							dbc.Delete<dbSearchSetBodyLog>(row.id);
						}
						return ResultInfo.Ok;
					}, use_transaction: false, thorw_ex: true
					);
				}

				public SearchSets(MarkerAPI.Cache cache)
				{
					THIS = cache;
				}

				private class AddToLogHelper
				{
					SQLite.SQLiteConnection dbc;
					/// <summary>
					/// Ids already visited; a repeated id means the parent links form a loop.
					/// </summary>
					HashSet<long> processed = new HashSet<long>();

					public AddToLogHelper(SQLite.SQLiteConnection dbc)
					{
						this.dbc = dbc;
					}

					long AddSearchSetLog(dbSearchSet dbSet)
					{
						var log_set_ss = new dbSearchSetLog();
						log_set_ss.Set(dbSet);

						log_set_ss.op = (int)MarkerSearchSetOperation.Code.Add;
						dbc.Insert(log_set_ss);
						// Each set becomes its own request, with request_id set to the row id once
						// it is known after the insert.
						log_set_ss.request_id = log_set_ss.id;
						dbc.Update(log_set_ss);

						return log_set_ss.id;
					}
					void AddSearchSetLogBody(dbSearchSet dbSet, long dbSetLogId)
					{
						var dbSetBody = dbc.Find<dbSearchSetBody>(dbSet.id);

						var log_set_body = new dbSearchSetBodyLog();
						// The body log row takes the set log row's id, pairing the two as in the
						// cache tables.
						log_set_body.id = dbSetLogId;
						log_set_body.body = dbSetBody.body;
						log_set_body.storages = dbSetBody.storages;
						log_set_body.storages_uploaded = (dbSetBody.storages == null);    // if selstorage not exists - it's always "uploaded"
						dbc.Insert(log_set_body);
					}

					public void ProcessItem(dbSearchSet dbSet)
					{
						if (!processed.Add(dbSet.id))
						{
							Log.Write("SearchSets.ConvertLocalToCloud: looped tree - ignore");
							return;
						}

						// Folders are made unshared (share 0) in the cache before they are logged.
						if (dbSet.node_role == (int)MarkerSearchSet.NodeRole.Folder && dbSet.share != 0)
						{
							dbSet.share = 0;
							dbc.Update(dbSet);
						}

						long dbSetLogId = AddSearchSetLog(dbSet);

						if (dbSet.node_role == (int)MarkerSearchSet.NodeRole.Folder)
						{
							// Children are found by parent_guid and processed recursively, depth
							// first.
							foreach (var dbChild in dbc.Table<dbSearchSet>().Where(row => row.parent_guid == dbSet.guid))
								ProcessItem(dbChild);
						}
						else if (dbSet.node_role == (int)MarkerSearchSet.NodeRole.Node)
						{
							AddSearchSetLogBody(dbSet, dbSetLogId);
						}
					}

					public void ProcessItemsWithBrokenParent()
					{
						int invalidCount = 0;

						// searchSets with existing guid
						var dbSets = dbc.Table<dbSearchSet>().Where(row => row.parent_guid != null && row.parent_guid != "");
						foreach (var dbSet in dbSets)
						{
							// Nodes with a non-empty parent_guid that the tree walk did not reach
							// are logged with a null parent_guid, so they go out as root items;
							// the cache row itself is not updated here.
							if (dbSet.node_role != (int)MarkerSearchSet.NodeRole.Node || processed.Contains(dbSet.id))
								continue;

							dbSet.parent_guid = null;
							var setLogId = AddSearchSetLog(dbSet);
							AddSearchSetLogBody(dbSet, setLogId);

							LogBrokenParentItem(invalidCount++, dbSet.name);
						}

						// For example, with 25 such items the first 20 names are written, then
						// "...", and then the total "25 items".
						if (invalidCount >= 20)
							Log.Write(String.Format("  {0} items", invalidCount));
					}

					static internal void LogBrokenParentItem(int i, string dbSetName)
					{
						if (i == 0)
							Log.Write("following searchSets has invalid parent and will be moved to root folder:");
						if (i < 20)
							Log.Write("  '" + dbSetName + "'");
						else if (i == 20)
							Log.Write("  ...");
					}
				}
			}
		}
	}
}
