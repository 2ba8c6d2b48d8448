/*
 * Keeps favorite attributes in a local SQLite cache: a FavoriteAttrib table of serialized entries
 * keyed by guid, a single-row FavoriteOrder table, and a FavoriteAttribLog table of pending
 * operations. Reads run inside rollback transactions and return empty results when the cache is
 * closed, while writes run through commit transactions and append log rows when the owning cache
 * has logging on. Log rows that share a request_id form one request, and getLogFirst hands out the
 * oldest one. The execute_request_id field marks the request being executed, so lookups and
 * clean-ups skip its rows until CloseProject resets it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralveto;
using amazon.lib;

namespace vim
{
	public partial class MarkerAPI
	{
		public partial class Cache
		{
			/// <summary>
			/// Cached favorite: guid is indexed for lookups and favorite holds the serialized
			/// FavoriteAttrib bytes.
			/// </summary>
			[SQLite.Table("FavoriteAttrib")]
			public class dbFavoriteAttrib
			{
				[SQLite.PrimaryKey, SQLite.AutoIncrement]
				public long id { get; set; }

				[SQLite.Indexed]
				public string guid { get; set; }

				public byte[] favorite { get; set; }
			}

			/// <summary>
			/// Holds the serialized order; the code reads and writes only the row with id 1.
			/// </summary>
			[SQLite.Table("FavoriteOrder")]
			public class dbFavoriteOrder
			{
				[SQLite.PrimaryKey]
				public long id { get; set; }
				public byte[] order { get; set; }
			}

			/// <summary>
			/// Pending operation row that inherits guid and favorite; op holds a
			/// FavoriteAttribOperation.Code value and request_id groups rows into one request.
			/// </summary>
			[SQLite.Table("FavoriteAttribLog")]
			public class dbFavoriteAttribLog : dbFavoriteAttrib
			{
				[SQLite.Indexed]
				public long request_id { get; set; }
				public int op { get; set; }

				// Special field for remap orders FavoriteAttribOperation.Code.Reorder.
				public byte[] order { get; set; }
			}

			/// <summary>
			/// Cache for FA-special folder functions
			/// </summary>
			public partial class FavoriteAttribs
			{
				// Page size used in transaction
				public const int PAGE_SIZE = 200;
				/// <summary>
				/// Owning cache, which supplies IsOpen, UseLog and the transaction helpers.
				/// </summary>
				private MarkerAPI.Cache THIS;

				// Identify operation and log row for operation.request. Prevent execution of request operation
				public long execute_request_id;

				/// <summary>
				/// File id
				/// </summary>
				public const string FileIdend = "FavoriteAttrib";

				/// <summary>
				/// Major file version
				/// </summary>
				public const int FileVersionMajor = 1;

				/// <summary>
				/// Minor file version
				/// </summary>
				public const int FileVersionMinor = 0;


				/// <summary>
				/// Deserializes the first cached row whose guid equals the string form of GUID;
				/// returns null when the cache is closed or no row matches.
				/// </summary>
				public FavoriteAttrib Get(Guid GUID)
				{
					FavoriteAttrib set = null;
					if (IsOpen)
					{
						THIS.try_transaction_rollback(
							dbc =>
						{
							var fguid = GUID.ToString();
							var fa = dbc.Table<dbFavoriteAttrib>().Where(row => row.guid == fguid).FirstOrDefault();
							if (fa != null) set = FavoriteAttrib.Deserialize(fa.favorite);
							return ResultInfo.Ok;
						}
						);
					}
					return set;
				}

				/// <summary>
				/// Streams every cached row and deserializes it; the list is empty when the cache
				/// is closed.
				/// </summary>
				public List<FavoriteAttrib> GetAll()
				{
					var lst = new List<FavoriteAttrib>();
					if (IsOpen)
					{
						THIS.try_transaction_rollback(
							dbc =>
						{
							foreach (var item in dbc.Table<dbFavoriteAttrib>().Deferred())
							{
								lst.Add(FavoriteAttrib.Deserialize(item.favorite));
							}
							return ResultInfo.Ok;
						}
						);
					}
					return lst;
				}
				/// <summary>
				/// Reads the order row with id 1; if the cache is closed or the row is missing, an
				/// order with an empty Items list is returned rather than null.
				/// </summary>
				public FavoriteAttribOrder GetOrder()
				{
					FavoriteAttribOrder order = null;
					if (IsOpen)
					{
						THIS.try_transaction_rollback(
							dbc =>
						{
							var order0 = dbc.Find<dbFavoriteOrder>(1);
							if (order0 != null) order = FavoriteAttribOrder.Deserialize(order0.order);
							return ResultInfo.Ok;
						});
					}
					if (order == null)
					{
						order = new FavoriteAttribOrder()
						{
							Items = new List<FavoriteAttribOrder.Item>()
						};
					}
					return order;
				}
				/// <summary>
				/// Turns every entry shared with Everyone into Personal by rewriting its bytes in
				/// place, then deletes all pending log rows so that none of them is sent.
				/// </summary>
				public ResultInfo ConvertCloudToLocal()
				{
					return THIS.try_transaction_commit(
						dbc =>
					{
						foreach (var item in dbc.Table<dbFavoriteAttrib>().Deferred())
						{
							var fa = FavoriteAttrib.Deserialize(item.favorite);
							if (fa.share != FavoriteAttrib.ShareEnum.Everyone)
								continue;

							fa.share = FavoriteAttrib.ShareEnum.Personal;
							item.favorite = FavoriteAttrib.SerializeToBytes(fa);
							dbc.Update(item);
						}
						dbc.ExecuteScalar<long>("DELETE FROM FavoriteAttribLog"); // clear log

						return ResultInfo.Ok;
					}, use_transaction: false, thorw_ex: true
					);
				}

				/// <summary>
				/// Rebuilds the log from the cache: after every pending row is deleted, each cached
				/// entry gets an Add row as its own request, and the stored order, if present, gets
				/// a Reorder row. Each row is inserted with request_id 0 and then updated to its
				/// own generated id, because the id is only known after the insert.
				/// </summary>
				public ResultInfo ConvertLocalToCloud()
				{
					return THIS.try_transaction_commit(
						dbc =>
					{
						dbc.ExecuteScalar<long>("DELETE FROM FavoriteAttribLog"); // clear log
						foreach (var item in dbc.Table<dbFavoriteAttrib>().Deferred())
						{
							var log = new dbFavoriteAttribLog();
							log.guid = item.guid;
							log.favorite = item.favorite;
							log.op = (int)FavoriteAttribOperation.Code.Add;
							log.request_id = 0;
							dbc.Insert(log);

							log.request_id = log.id;
							dbc.Update(log);
						}
						// + reorder
						var order0 = dbc.Find<dbFavoriteOrder>(1);
						if (order0 != null)
						{
							var log = new dbFavoriteAttribLog();
							log.order = order0.order;
							log.op = (int)FavoriteAttribOperation.Code.Reorder;
							log.request_id = 0;
							dbc.Insert(log);

							log.request_id = log.id;
							dbc.Update(log);
						}

						return ResultInfo.Ok;

					}, use_transaction: false, thorw_ex: true
					);
				}

				/// <summary>
				/// FavoriteAttribFile wrapper
				/// </summary>
				/// <param name="stream"></param>
				/// <param name="presetsFile"></param>
				protected internal static void Save(Stream stream, FavoriteAttribFile presetsFile)
				{
					// Stamps the header fields before writing, so every saved file carries the
					// current ident and version.
					presetsFile.Ident = FileIdend;
					presetsFile.VersionMajor = FileVersionMajor;
					presetsFile.VersionMinor = FileVersionMinor;
					FavoriteAttribFile.Serialize(stream, presetsFile);
				}

				/// <summary>
				/// FavoriteAttribFile wrapper
				/// </summary>
				/// <param name="stream"></param>
				/// <returns></returns>
				protected internal static FavoriteAttribFile Load(Stream stream)
				{
					var attribs = FavoriteAttribFile.Deserialize(stream);
					if (attribs.Ident != FileIdend)
						throw new Exception(string.Format("Unknown File Ident: {0}", attribs.Ident));
					// Major version must match exactly, while a lower or equal minor is accepted:
					// at version 1.0 a 1.0 file loads, but 1.1 or 2.0 throws.
					if (attribs.VersionMajor != FileVersionMajor || attribs.VersionMinor > FileVersionMinor)
						throw new Exception(string.Format("Unknown File Version: {0}.{1}", attribs.VersionMajor, attribs.VersionMinor));
					return attribs;
				}

				internal bool IsOpen { get { return THIS.IsOpen; } }

				/// <summary>
				/// Creates the three tables on the given connection with default flags.
				/// </summary>
				internal void initDB(SQLite.SQLiteConnection dbc)
				{
					dbc.CreateTable<MarkerAPI.Cache.dbFavoriteAttrib>(SQLite.CreateFlags.None);
					dbc.CreateTable<MarkerAPI.Cache.dbFavoriteOrder>(SQLite.CreateFlags.None);
					dbc.CreateTable<MarkerAPI.Cache.dbFavoriteAttribLog>(SQLite.CreateFlags.None);
				}

				/// <summary>
				/// Opening a project only resets the executing request, just as closing does.
				/// </summary>
				protected internal void OpenProject()  // already locked
				{
					CloseProject();
				}

				protected internal void CloseProject()  // already locked
				{
					// With 0, the request_id filters exclude only rows whose request_id is 0.
					execute_request_id = 0;
				}

				/// <summary>
				/// Assembles the oldest pending request, meaning the smallest request_id other than
				/// execute_request_id, from all of its log rows; returns null when the cache is
				/// closed or nothing is pending.
				/// </summary>
				public FavoriteAttribOperation getLogFirst()
				{
					FavoriteAttribOperation res = null;
					if (IsOpen)
					{
						THIS.try_transaction_rollback(
							dbc =>
						{
							// find oldest operation
							// exclude rows from excute operation
							long exists = dbc.ExecuteScalar<long>(
							string.Format("SELECT EXISTS(SELECT 1 FROM FavoriteAttribLog WHERE request_id != {0} LIMIT 1)", execute_request_id));

							// The existence check comes first so that MIN is read only when at
							// least one row qualifies.
							if (exists == 1)
							{
								int request_id = dbc.ExecuteScalar<int>(string.Format("SELECT MIN(request_id) FROM FavoriteAttribLog WHERE request_id != {0}", execute_request_id));

								res = new FavoriteAttribOperation();
								res.db_request_id = request_id;

								foreach (var row in dbc.Table<dbFavoriteAttribLog>().Where(row => row.request_id == request_id).Deferred())
								{
									// code is set from each row in turn, so the last row's op
									// wins; Reorder rows fill in_orders and all other rows add to
									// in_favorites.
									res.code = (FavoriteAttribOperation.Code)row.op;

									if (res.code == FavoriteAttribOperation.Code.Reorder)
									{
										// convert order to items
										if (row.order != null)
										{
											var order = FavoriteAttribOrder.Deserialize(row.order);
											res.in_orders = order.Items;
										}
										else
										{
											res.in_orders = new List<FavoriteAttribOrder.Item>();
										}
									}
									else
									{
										if (res.in_favorites == null)
											res.in_favorites = new List<FavoriteAttrib>();

										if (row.favorite != null)
										{
											res.in_favorites.Add(FavoriteAttrib.Deserialize(row.favorite));
										}
										else
										{
											// A row without bytes still yields an entry built from
											// its guid alone, with update_GUID called on it.
											var fa = new FavoriteAttrib
											{
												guid = row.guid
											};
											fa.update_GUID();
											res.in_favorites.Add(fa);
										}
									}
								}
							}

							return ResultInfo.Ok;
						}
						);
					}
					return res;
				}

				// removes log. returns whether an add operation was pending in log
				private bool clearLogDeleted(SQLite.SQLiteConnection dbc, FavoriteAttrib set)
				{
					// The check has to run before the delete, because the delete removes the Add
					// row it looks for; rows of execute_request_id are neither counted nor
					// deleted.
					var wasAdded = false;

					wasAdded = dbc.ExecuteScalar<long>(
						"SELECT EXISTS(SELECT 1 FROM FavoriteAttribLog WHERE guid == ? AND request_id != ? AND op == ? LIMIT 1)",
						set.guid, execute_request_id, (int)FavoriteAttribOperation.Code.Add) == 1;

					dbc.ExecuteScalar<long>("DELETE FROM FavoriteAttribLog WHERE guid == ? AND request_id != ?",
						set.guid,
						execute_request_id);

					return wasAdded;
				}

				// removes log
				private void clearLogChanged(SQLite.SQLiteConnection dbc, FavoriteAttrib set, FavoriteAttribOperation.Code code)
				{
					// Deletes only rows of the given op for this guid and keeps those of the
					// executing request.
					dbc.ExecuteScalar<long>("DELETE FROM FavoriteAttribLog WHERE guid == ? AND request_id != ? AND op == ?",
						set.guid, execute_request_id, (int)code);
				}
				/// <summary>
				/// Deletes every pending Reorder row except those of the executing request.
				/// </summary>
				private void clearLogReorder(SQLite.SQLiteConnection dbc)
				{
					dbc.ExecuteScalar<long>(string.Format("DELETE FROM FavoriteAttribLog WHERE request_id != {0} AND op == {1}",
						execute_request_id, (int)FavoriteAttribOperation.Code.Reorder));
				}
				/// <summary>
				/// With exlude_execute true, rows of the executing request are ignored; with false,
				/// any row with this guid and op counts.
				/// </summary>
				public bool existLog(string guid, FavoriteAttribOperation.Code code, bool exlude_execute = true)
				{
					var exist = false;
					THIS.try_transaction_rollback(
							dbc =>
					{
						if (exlude_execute)
						{
							exist = dbc.ExecuteScalar<long>(
								"SELECT EXISTS(SELECT 1 FROM FavoriteAttribLog WHERE guid == ? AND request_id != ? AND op == ? LIMIT 1)",
									guid, execute_request_id, (int)code) == 1;
						}
						else
						{
							exist = dbc.ExecuteScalar<long>(
								"SELECT EXISTS(SELECT 1 FROM FavoriteAttribLog WHERE guid == ? AND op == ? LIMIT 1)",
									guid, (int)code) == 1;
						}
						return ResultInfo.Ok;
					}
					);
					return exist;
				}

				/// <summary>
				/// True when a Reorder row is pending outside the executing request.
				/// </summary>
				public bool existLogReorder()
				{
					var exist = false;
					THIS.try_transaction_rollback(
							dbc =>
					{
						exist = dbc.ExecuteScalar<long>(
							string.Format("SELECT EXISTS(SELECT 1 FROM FavoriteAttribLog WHERE request_id != {0} AND op == {1} LIMIT 1)",
								execute_request_id, (int)FavoriteAttribOperation.Code.Reorder)) == 1;
						return ResultInfo.Ok;
					}
					);
					return exist;
				}

				/// <summary>
				/// Add to local cache
				/// </summary>
				/// <param name="view_fas"></param>
				public ResultInfo Add(List<FavoriteAttrib> view_fas)
				{
					// Returns an error result rather than throwing when the cache is closed.
					if (!IsOpen) return new ResultInfo(Result.UnexpectedError, @"CacheFavoriteAttribs is closed");

					ResultInfo res = THIS.try_transaction_commit(
						dbc =>
					{
						// Log rows are grouped into requests of at most PAGE_SIZE entries: the
						// first row of a page is inserted with request_id 0 and updated to its own
						// id, and later rows reuse that id. For example, 450 entries give requests
						// of 200, 200 and 50 rows.
						long db_log_request_id = 0;
						int db_log_page_count = 0;

						foreach (var view_fa in view_fas)
						{
							var fa = new dbFavoriteAttrib();
							fa.guid = view_fa.guid;
							fa.favorite = FavoriteAttrib.SerializeToBytes(view_fa);
							dbc.Insert(fa);

							// The cache row is inserted even when logging is off; only the log row
							// depends on UseLog.
							if (THIS.UseLog)
							{
								var log_fa = new dbFavoriteAttribLog();
								log_fa.guid = fa.guid;
								log_fa.favorite = fa.favorite;
								log_fa.op = (int)FavoriteAttribOperation.Code.Add;
								log_fa.request_id = db_log_request_id;

								dbc.Insert(log_fa);
								if (db_log_request_id == 0)
								{
									db_log_request_id = log_fa.id;
									log_fa.request_id = db_log_request_id;
									dbc.Update(log_fa);
								}

								db_log_page_count++;
								if (db_log_page_count >= PAGE_SIZE)
								{
									db_log_page_count = 0;
									db_log_request_id = 0;
								}
							}
						}

						return ResultInfo.Ok;

					}, use_transaction: false, thorw_ex: true
					);
					return res;
				}

				// Add out-values. Kept the full data from cloud. Not overridden after the server's respond.
				public void EndAdd(FavoriteAttrib out_fa)
				{
					// Inserts the server-returned entry into the cache without writing any log
					// row.
					if (!IsOpen) return;
					THIS.try_transaction_commit(
						dbc =>
					{
						var fa = new dbFavoriteAttrib();
						fa.guid = out_fa.guid;
						fa.favorite = FavoriteAttrib.SerializeToBytes(out_fa);
						dbc.Insert(fa);
						return ResultInfo.Ok;

					}, use_transaction: false, thorw_ex: true
					);
				}

				/// <summary>
				/// Update to local cache. If nothing changed no updates to cache, empty return.
				/// </summary>
				/// <param name="view_fas"></param>
				public List<FavoriteAttrib> Change(List<FavoriteAttrib> view_fas)
				{
					// Only entries whose guid is already cached are updated and returned; unknown
					// guids are skipped, so the result is empty when the cache is closed or
					// nothing matches.
					var changedList = new List<FavoriteAttrib>(view_fas.Count);

					if (!IsOpen) return changedList;

					ResultInfo res = THIS.try_transaction_commit(
						dbc =>
					{
						foreach (var view_fa in view_fas)
						{
							var ssi = dbc.Table<dbFavoriteAttrib>().Where(row => row.guid == view_fa.guid).FirstOrDefault();

							dbFavoriteAttrib new_ssi = null;

							if (ssi != null)
							{
								var old_favorite = ssi.favorite;

								new_ssi = ssi;

								// update new_fa
								new_ssi.favorite = FavoriteAttrib.SerializeToBytes(view_fa);
								dbc.Update(new_ssi);

								if (THIS.UseLog) // not use isRemoving - deleting pending will be performed
								{
									// no log them (see RESTfull API "set share group favorites" - no call any user's callbacks), but
									// local pending share is cached in the log - to resend it later

									// - save old favorite. only if share different.
									// - only if changed.
									var old_fa = FavoriteAttrib.Deserialize(old_favorite);
									// A share change is logged as its own Visibility request, and
									// the old bytes are then rebuilt with the new share so that
									// the following comparison ignores share.
									if (old_fa.share != view_fa.share)
									{
										var log_old_fa_share = new dbFavoriteAttribLog();
										log_old_fa_share.guid = new_ssi.guid;
										log_old_fa_share.favorite = new_ssi.favorite;
										log_old_fa_share.op = (int)FavoriteAttribOperation.Code.Visibility;
										log_old_fa_share.request_id = 0;
										dbc.Insert(log_old_fa_share);

										log_old_fa_share.request_id = log_old_fa_share.id;
										dbc.Update(log_old_fa_share);

										old_fa.share = view_fa.share; //old
										old_favorite = FavoriteAttrib.SerializeToBytes(old_fa);
									}

									// compare with last edit version - SearchView use-share-operation for list (not searching)
									var changed = !Utils.IsEquals(new_ssi.favorite, old_favorite);
									if (changed)
									{
										clearLogChanged(dbc, view_fa, FavoriteAttribOperation.Code.Edit);
										var log_fa = new dbFavoriteAttribLog();
										log_fa.guid = new_ssi.guid;
										log_fa.favorite = new_ssi.favorite;
										log_fa.op = (int)FavoriteAttribOperation.Code.Edit;
										log_fa.request_id = 0;
										dbc.Insert(log_fa);

										log_fa.request_id = log_fa.id;
										dbc.Update(log_fa);
									}
								}

								changedList.Add(view_fa);
							}
						}

						// NoChanges is reported when no cached entry matched.
						return (changedList.Count > 0) ? ResultInfo.Ok : new ResultInfo(Result.NoChanges);

					}, use_transaction: false, thorw_ex: true
					);

					return changedList;
				}

				// Merge getted stored values - will be matter only if rollback during transaction
				public FavoriteAttrib Merge(FavoriteAttrib new_fa, FavoriteAttrib view_fa)
				{
					// Stores new_fa's bytes and returns view_fa updated from new_fa when the
					// cached bytes differ; returns null when the guid is not cached or the bytes
					// are equal. No log row is written.
					THIS.try_transaction_commit(
						dbc =>
					{
						var ssi = dbc.Table<dbFavoriteAttrib>().Where(row => row.guid == view_fa.guid).FirstOrDefault();

						if (ssi != null)
						{
							var newFavorite = FavoriteAttrib.SerializeToBytes(new_fa);
							var equals = Utils.IsEquals(newFavorite, ssi.favorite);
							if (equals)
							{
								view_fa = null; // no change
							}
							else
							{
								view_fa.@set(new_fa); // So is new
								ssi.favorite = newFavorite;
								dbc.Update(ssi);
							}
						}
						else
						{
							view_fa = null; // not exits
						}
						return (view_fa != null) ? ResultInfo.Ok : new ResultInfo(Result.NoChanges);

					}, use_transaction: false, thorw_ex: true
					);
					return view_fa;
				}
			}
		}
	}
}
