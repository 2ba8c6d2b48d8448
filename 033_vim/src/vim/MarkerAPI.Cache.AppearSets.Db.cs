/*
 * Stores appearance sets in SQLite through the shared cache object THIS. Reads run inside rollback
 * transactions and writes inside commit transactions. A header row (dbAppearSet) and a body row
 * (dbAppearSetBody) share one autoincrement id, the display order is kept as a single serialized
 * row, and two log tables queue pending operations grouped by request_id. Add and Change write the
 * main tables and, when THIS.UseLog is set, append log rows; getLogFirst reads the lowest pending
 * request back as an AppearSetOperation, skipping the one whose id equals execute_request_id.
 * ConvertLocalToCloud rebuilds the queue from the current contents, ConvertCloudToLocal empties
 * it, and Save/Load frame file serialization with an ident and version check.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using SQLite;
using SQLiteConnection = SQLite.SQLiteConnection;
using amazon.lib;
using static vim.SMarker;

namespace vim
{
	public partial class MarkerAPI
	{
		public partial class Cache
		{
			/// <summary>
			/// Header row: id is the autoincrement key that the body row reuses as its own key, and
			/// guid is indexed because every lookup by set goes through it.
			/// </summary>
			[Table("AppearSet")]
			public class dbAppearSet
			{
				[PrimaryKey, AutoIncrement]
				public long id {get; set;}
				[Indexed]
				public string guid {get; set;}
				public DateTime created {get; set;}
				public DateTime updated {get; set;}
				public int		share {get; set;} // 0-private, 1-share
				public string name {get; set;}
				public byte[] refs {get; set;}

				/// <summary>
				/// Copies every column except id, so a dbAppearSetLog filled from a header still
				/// receives its own autoincrement id on insert.
				/// </summary>
				public void Set(dbAppearSet other)
				{
					guid		= other.guid;
					created		= other.created;
					updated		= other.updated;
					share		= other.share;
					name		= other.name;
					refs		= other.refs;
				}
			}

			/// <summary>
			/// Body row keyed by the header's id rather than its own counter; storage_downloaded
			/// tells DownloadStorage whether storage already holds the file contents.
			/// </summary>
			[Table("AppearSetBody"), NoRowId]
			public class dbAppearSetBody
			{
				[PrimaryKey]
				public long id {get; set;}
				public int	storage_format {get; set;}
				public long storage_hash {get; set;}
				public byte[] storage {get; set;}
				public string file_name {get; set;}
				public bool storage_downloaded {get; set;}

				/// <summary>
				/// A storage_hash of 0 means "no visual operations" and yields null. The unsigned
				/// hash is kept in a signed column and cast back, which in an unchecked context
				/// round-trips the same bits, so values above long.MaxValue are stored as
				/// negatives.
				/// </summary>
				public SMarker.VisualOperations get()
				{
					if (storage_hash == 0)
						return null;
					return new SMarker.VisualOperations() {
						storage_format	= storage_format, 
						storage_hash	= (ulong)storage_hash, 
						storage			= storage, 
						file_name		= file_name 
					};
				}

				/// <summary>
				/// Passing null clears the four storage fields; id and storage_downloaded are left
				/// untouched.
				/// </summary>
				public void set(SMarker.VisualOperations vo)
				{
					if (vo != null) {
						storage_format = vo.storage_format;
						storage_hash = (long)vo.storage_hash;
						storage = vo.storage;
						file_name = vo.file_name;
					}
					else {
						storage_format = 0;
						storage_hash = 0;
						storage = null;
						file_name = null;
					}
				}

				public dbAppearSetBody() {}

				/// <summary>
				/// Copies only the four storage fields; id stays 0 and storage_downloaded false, so
				/// callers assign id before inserting.
				/// </summary>
				public dbAppearSetBody(dbAppearSetBody other)
				{
					storage_format = other.storage_format;
					storage_hash = other.storage_hash;
					storage = other.storage;
					file_name = other.file_name;
				}
			}

			/// <summary>
			/// Only the row with id 1 is ever read, by GetOrder and ConvertLocalToCloud.
			/// </summary>
			[Table("AppearSetOrder")]
			public class dbAppearSetOrder
			{
				[PrimaryKey]
				public long id {get; set;}
				public byte[] order {get; set;}
			}

			/// <summary>
			/// Log row with its own autoincrement id. Rows sharing a request_id form one operation,
			/// op holds an AppearSetOperation.Code, order is used by Reorder rows and home by Home
			/// rows.
			/// </summary>
			[Table("AppearSetLog")]
			public class dbAppearSetLog : dbAppearSet
			{
				[Indexed]
				public long request_id {get; set;}
				public int op {get; set;}
				public byte[] order {get; set;}
				public string home {get; set;}
			}

			/// <summary>
			/// Keyed by the log row's id; storage_uploaded false means the file named in file_name
			/// still has to be uploaded.
			/// </summary>
			[Table("AppearSetBodyLog"), NoRowId]
			public class dbAppearSetBodyLog : dbAppearSetBody
			{
				public bool storage_uploaded {get; set;}

				public dbAppearSetBodyLog () {}

				public dbAppearSetBodyLog(dbAppearSetBody other)
				:base(other)
				{
				}
			}


			public partial class AppearSets
			{
				/// <summary>
				/// Storage longer than this many bytes is given a cloud file name in Add and
				/// Change, unless the workstation condition below applies.
				/// </summary>
				public const int MAX_LENGHT_LOCAL_STORAGE = 1024;
				public const string CLOUD_STORAGE_PATH = "appearsets/";

				/// <summary>
				/// Add starts a new request_id after this many log rows, so adding 450 sets queues
				/// requests of 200, 200 and 50 rows.
				/// </summary>
				public const int PAGE_SIZE = 200;


				/// <summary>
				/// Returns null when the cache is closed or no row matches; the Guid is compared
				/// through its ToString form, so stored guids must use that same text format.
				/// </summary>
				public AppearSet Get(System.Guid GUID)
				{
					AppearSet res = null;
					if (IsOpen) {
						THIS.try_transaction_rollback((SQLiteConnection dbc) => {
							var guid = GUID.ToString();
							var dbSet = dbc.Table<dbAppearSet>().Where(row => row.guid == guid).FirstOrDefault();
							if (dbSet != null)
								res = AppearSet.FromDbAppearSet(dbSet);

							return ResultInfo.Ok;
						});
					}
					return res;
				}

				/// <summary>
				/// Returns an empty list, not null, when the cache is closed.
				/// </summary>
				public List<AppearSet> GetAll()
				{
					var res = new List<AppearSet>();
					if (IsOpen) {
						THIS.try_transaction_rollback((SQLiteConnection dbc) => {
							foreach (var dbSet in dbc.Table<dbAppearSet>().Deferred())
								res.Add(AppearSet.FromDbAppearSet(dbSet));

							return ResultInfo.Ok;
						});
					}
					return res;
				}

				/// <summary>
				/// Never returns null: a closed cache, a missing row 1, or a null from Deserialize
				/// all give an order with an empty Items list.
				/// </summary>
				public AppearSetOrder GetOrder()
				{
					AppearSetOrder res = null;
					if (IsOpen) {
						THIS.try_transaction_rollback((SQLiteConnection dbc) => {
							var dbOrderAs = dbc.Find<dbAppearSetOrder>(1);
							if (dbOrderAs != null) {
								res = AppearSetOrder.Deserialize(dbOrderAs.order);
							}
							return ResultInfo.Ok;
						});
					}

					if (res == null) {
						res = new AppearSetOrder() {
							Items = new List<AppearSetOrder.Item>()
						};
					}
					return res;
				}

				/// <summary>
				/// Returns Guid.Empty when the cache is closed or the home parameter is missing or
				/// empty.
				/// </summary>
				public Guid GetHomeGuid()
				{
					Guid res = Guid.Empty;
					if (IsOpen) {
						THIS.try_transaction_rollback((SQLiteConnection dbc) => {
							var guid = dbc.Find<ParamAsString>((int)ParamType.GuidHomeAppearSet)?.value;
							if (!string.IsNullOrEmpty(guid))
								res = new Guid(guid);
							return ResultInfo.Ok;
						});
					}
					return res;
				}

				/// <summary>
				/// Works in three phases: find the rows in a rollback transaction, download with no
				/// transaction held across the await, then write in a commit transaction. Returns
				/// Ok at once when the body is already marked downloaded, and an error when the
				/// header or body is missing.
				/// </summary>
				async public Task<ResultInfo> DownloadStorage(MarkerAPI api, AppearSet mss, CancellationToken cancellationToken)
				{
					ResultInfo result = ResultInfo.Ok;

					dbAppearSet dbSet = null;
					dbAppearSetBody dbSetBody = null;
					var res = THIS.try_transaction_rollback((SQLiteConnection dbc) => {
						dbSet = dbc.Table<dbAppearSet>().Where(row => row.guid == mss.guid).FirstOrDefault();
						dbSetBody = dbSet != null ? dbc.Find<dbAppearSetBody>(dbSet.id) : null;
						return ResultInfo.Ok;
					});
					if (!res.IsOk)
						return res;

					if (dbSet == null || dbSetBody == null)
						return new ResultInfo(Result.UnexpectedError, "AppearSet not found in db");

					if (dbSetBody.storage_downloaded)
						return result;

					// With no file name there is nothing to fetch, so the storage already in the
					// row is written back and the row is only marked downloaded.
					var storage = dbSetBody.storage;
					string fixedFileName = null;
					// A name starting with the bucket name loses that prefix plus one separator
					// character, e.g. "bucket/appearsets/42" becomes "appearsets/42". The stripped
					// name is used for the download and saved through fixedFileName.
					if (!string.IsNullOrEmpty(dbSetBody.file_name)) {
						var projectId = api.project.Params.bucketName;
						if (dbSetBody.file_name.StartsWith(projectId))
							fixedFileName = dbSetBody.file_name = dbSetBody.file_name.Substring(projectId.Length+1);

						var resDownload = await api.web.DownloadProjectStorageAsync(api.project, dbSetBody.file_name, cancellationToken);
						if (!resDownload.result.IsOk)
							return resDownload.result;
						storage = resDownload.storage;
					}

					// The body is read again and its flag checked after the await, so a row marked
					// downloaded in the meantime is left as it is.
					result = THIS.try_transaction_commit((SQLiteConnection dbc) => {
						dbSetBody = dbc.Find<dbAppearSetBody>(dbSet.id);
						if (!dbSetBody.storage_downloaded) {
							dbSetBody.storage_downloaded = true;
							dbSetBody.storage = storage;
							if (fixedFileName != null)
								dbSetBody.file_name = fixedFileName;
							dbc.Update(dbSetBody);
						}
						return ResultInfo.Ok;
					}, false, true);

					return result;
				}

				/// <summary>
				/// vo is null when the set, its body, or a nonzero hash is missing; the return
				/// value is only the transaction result.
				/// </summary>
				public ResultInfo GetVO(AppearSet apps, out SMarker.VisualOperations vo)
				{
					SMarker.VisualOperations vo_res = null;
					var res = THIS.try_transaction_rollback((SQLiteConnection dbc) => {
						var dbSet = dbc.Table<dbAppearSet>().Where(row => row.guid == apps.guid).FirstOrDefault();
						if (dbSet != null) {
							var dbSetBody = dbc.Find<dbAppearSetBody>(dbSet.id);
							if (dbSetBody != null) {
								vo_res = dbSetBody.get();
							}
						}
						return ResultInfo.Ok;
					});
					vo = vo_res;
					return res;
				}

				/// <summary>
				/// Turns every set private and empties both log tables in one commit, so nothing
				/// stays queued.
				/// </summary>
				public ResultInfo ConvertCloudToLocal()
				{
					return THIS.try_transaction_commit((SQLiteConnection dbc) => {
						foreach (var dbSet in dbc.Table<dbAppearSet>().Deferred()) {
							if (dbSet.share != 0) {
								dbSet.share = 0;
								dbc.Update(dbSet);
							}
						}
						dbc.ExecuteScalar<long>("DELETE FROM AppearSetLog");
						dbc.ExecuteScalar<long>("DELETE FROM AppearSetBodyLog");
						return ResultInfo.Ok;
					},
					false, 
					true);
				}

				/// <summary>
				/// Rebuilds the queue from scratch. Every set is queued as its own Add request, the
				/// home set is made shared and queued as an Edit followed by a Home request, and
				/// the stored order is queued as a Reorder. Request ids are the ascending log ids,
				/// so getLogFirst replays them in this insertion order.
				/// </summary>
				public ResultInfo ConvertLocalToCloud()
				{
					return THIS.try_transaction_commit((SQLiteConnection dbc) => {
						dbc.ExecuteScalar<long>("DELETE FROM AppearSetLog");
						dbc.ExecuteScalar<long>("DELETE FROM AppearSetBodyLog");
						foreach (var dbSet in dbc.Table<dbAppearSet>().Deferred()) {
							if (dbSet.share != 0) {
								dbSet.share = 0;
								dbc.Update(dbSet);
							}

							var dbLog = new dbAppearSetLog();
							dbLog.Set(dbSet);
							dbLog.op = (int)AppearSetOperation.Code.Add;
							dbc.Insert(dbLog);
							// The log id is only known after Insert, so request_id is set to it by
							// a second write, making each row its own request.
							dbLog.request_id = dbLog.id;
							dbc.Update(dbLog);

							var dbBody = dbc.Find<dbAppearSetBody>(dbSet.id);
							var dbLogBody = new dbAppearSetBodyLog(dbBody) {
								id = dbLog.id,
								storage_uploaded = string.IsNullOrEmpty(dbBody.file_name)
							};
							dbc.Insert(dbLogBody);
						}

						var homeGuid = dbc.Find<ParamAsString>((int)ParamType.GuidHomeAppearSet)?.value;
						if (!string.IsNullOrEmpty(homeGuid)) {
							var dbLogSet = dbc.Table<dbAppearSet>().Where(row => row.guid == homeGuid).FirstOrDefault();
							if (dbLogSet != null) {
								dbLogSet.share = 1;
								dbc.Update(dbLogSet);

								var dbLog = new dbAppearSetLog();
								dbLog.Set(dbLogSet);
								dbLog.op = (int)AppearSetOperation.Code.Edit;
								dbLog.request_id = 0;
								dbc.Insert(dbLog);
								dbLog.request_id = dbLog.id;
								dbc.Update(dbLog);

								var dbBody = dbc.Find<dbAppearSetBody>(dbLogSet.id);
								var dbLogBody = new dbAppearSetBodyLog(dbBody) {
									id = dbLog.id,
									storage_uploaded = true
								};
								dbc.Insert(dbLogBody);

								var dbHomeLog = new dbAppearSetLog();
								dbHomeLog.op = (int)AppearSetOperation.Code.Home;
								dbHomeLog.home = homeGuid;
								dbHomeLog.request_id = 0;
								dbc.Insert(dbHomeLog);
								dbHomeLog.request_id = dbHomeLog.id;
								dbc.Update(dbHomeLog);
							}
						}

						var dbOrderAs = dbc.Find<dbAppearSetOrder>(1);
						if (dbOrderAs != null) {
							var dbLog = new dbAppearSetLog() {
								order = dbOrderAs.order,
								op = (int)AppearSetOperation.Code.Reorder,
								request_id = 0
							};
							dbc.Insert(dbLog);
							dbLog.request_id = dbLog.id;
							dbc.Update(dbLog);
						}
						return ResultInfo.Ok;
					},
					false, 
					true);
				}


				/// <summary>
				/// Stamps the current ident and version into the header before serializing,
				/// overwriting whatever the caller set.
				/// </summary>
				protected internal static void Save(Stream stream, AppearSetFile presetsFile)
			    {
				    presetsFile.Ident = FileIdend;
				    presetsFile.VersionMajor = FileVersionMajor;
				    presetsFile.VersionMinor = FileVersionMinor;
				    AppearSetFile.Serialize(stream, presetsFile);
			    }

				/// <summary>
				/// Accepts only the same major version and a minor version no newer than the
				/// current one: with 1.0 current, 1.0 loads while 1.1 and 2.0 throw.
				/// </summary>
				protected internal static AppearSetFile Load(Stream stream)
			    {
				    var header = AppearSetFile.Deserialize(stream);
				    if (header.Ident != FileIdend)
					    throw new Exception(string.Format("Unknown File Ident: {0}", header.Ident));
				    if (header.VersionMajor != FileVersionMajor || header.VersionMinor > FileVersionMinor)
					    throw new Exception(string.Format("Unknown File Version: {0}.{1}", header.VersionMajor, header.VersionMinor));
				    return header;
			    }

				/// <summary>
				/// Shared cache that supplies the connection, the transaction helpers, the project,
				/// IsOpen and UseLog.
				/// </summary>
				MarkerAPI.Cache THIS;
				/// <summary>
				/// Request currently being executed; pending-log reads and clears skip rows
				/// carrying it. CloseProject resets it to 0.
				/// </summary>
				public long execute_request_id = 0;
				internal bool IsOpen { get { return THIS.IsOpen; } }

				/// <summary>
				/// Creates the five tables through sqlite-net's CreateTable, with columns taken
				/// from the row classes above.
				/// </summary>
				internal void initDB(SQLiteConnection dbc)
				{
					dbc.CreateTable<dbAppearSet>();
					dbc.CreateTable<dbAppearSetBody>();
					dbc.CreateTable<dbAppearSetOrder>();
					dbc.CreateTable<dbAppearSetLog>();
					dbc.CreateTable<dbAppearSetBodyLog>();
				}

				protected internal void OpenProject() {
					CloseProject();
				}
				protected internal void CloseProject() {
					execute_request_id = 0;
				}

				/// <summary>
				/// Takes the smallest request_id other than execute_request_id and folds all its
				/// rows into one operation; the loop body runs at most once because of the break.
				/// code is overwritten per row, so it ends with the last row's op. Returns null
				/// when nothing is pending or the cache is closed.
				/// </summary>
				public AppearSetOperation getLogFirst() {
					AppearSetOperation res = null;
					if (IsOpen) {
						THIS.try_transaction_rollback((SQLiteConnection dbc) => {
							// выполнение одного запроса в журнале
							while(1 == dbc.ExecuteScalar<long>($"SELECT EXISTS(SELECT 1 FROM AppearSetLog WHERE request_id != {execute_request_id} LIMIT 1)")) {
								int request_id = dbc.ExecuteScalar<int>($"SELECT MIN(request_id) FROM AppearSetLog WHERE request_id != {execute_request_id}");
								res = new AppearSetOperation();
								res.db_request_id = request_id;

								foreach (var dbLog in dbc.Table<dbAppearSetLog>().Where(row => row.request_id == request_id).Deferred()) {
									res.code = (AppearSetOperation.Code)dbLog.op;
									if (res.code == AppearSetOperation.Code.Reorder) {
										if (dbLog.order != null) {
											var order = AppearSetOrder.Deserialize(dbLog.order);
											res.in_orders = order.Items;
										}
										else
											// удаления всех элементов
											res.in_orders = new List<AppearSetOrder.Item>();
									}
									else if (res.code == AppearSetOperation.Code.Home) {
										res.in_home_guid = dbLog.home;
									}
									else {
										if (res.in_sets == null)
											res.in_sets = new List<AppearSet>();

										// Edit/Add style rows become AppearSet objects carrying
										// their body log, so the caller can read storage_uploaded
										// and the file name.
										var set_out = AppearSet.FromDbAppearSet(dbLog);
										var dbLogBody = dbc.Find<dbAppearSetBodyLog>(dbLog.id);
										if (dbLogBody != null) {
											set_out.visual_operations = dbLogBody.get();
											set_out.dbBodyLog = dbLogBody;
										}
										res.in_sets.Add(set_out);
									}
								}
								break;
							}
							return ResultInfo.Ok;
						});
					}
					return res;
				}

				/// <summary>
				/// Removes every pending log row and log body for the set except those of the
				/// executing request. Returns true if one of them was an Add, meaning the set's
				/// creation was itself still only queued.
				/// </summary>
				bool clearLogDeleted(SQLiteConnection dbc, AppearSet set)
				{
					bool res = false;
					foreach (var dbLog in dbc.Table<dbAppearSetLog>().Where(row => row.guid == set.guid && row.request_id != execute_request_id)) {
						if (dbLog.op == (int)AppearSetOperation.Code.Add)
							res = true;
						dbc.Delete<dbAppearSetLog>(dbLog.id);
						dbc.Delete<dbAppearSetBodyLog>(dbLog.id);
					}
					return res;
				}

				/// <summary>
				/// Removes only pending rows with the given op; Change uses it so that at most one
				/// pending Edit per set remains.
				/// </summary>
				void clearLogChanged(SQLiteConnection dbc, AppearSet set, AppearSetOperation.Code code)
				{
					foreach (var dbLog in dbc.Table<dbAppearSetLog>().Where(row => row.guid == set.guid && row.request_id != execute_request_id && row.op == (int)code)) {
						dbc.Delete<dbAppearSetLog>(dbLog.id);
						dbc.Delete<dbAppearSetBodyLog>(dbLog.id);
					}
				}

				/// <summary>
				/// Deletes only from AppearSetLog; the Reorder rows created in this file have no
				/// body log row.
				/// </summary>
				void clearLogReorder(SQLiteConnection dbc)
				{
					dbc.ExecuteScalar<long>($"DELETE FROM AppearSetLog WHERE request_id != {execute_request_id} AND op == {(int)AppearSetOperation.Code.Reorder}");
				}

				void clearLogHome(SQLiteConnection dbc)
				{
					dbc.ExecuteScalar<long>($"DELETE FROM AppearSetLog WHERE request_id != {execute_request_id} AND op == {(int)AppearSetOperation.Code.Home}");
				}

				/// <summary>
				/// With exlude_execute false, rows of the executing request also count.
				/// </summary>
				public bool existLog(string guid, AppearSetOperation.Code code, bool exlude_execute = true)
				{
					bool exist = false;
					THIS.try_transaction_rollback((SQLiteConnection dbc) => {
						if (exlude_execute) {
							exist =  1 == dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM AppearSetLog WHERE guid == ? AND request_id != ? AND op == ? LIMIT 1)", guid, execute_request_id, (int)code);
						} else {
							exist =  1 == dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM AppearSetLog WHERE guid == ? AND op == ? LIMIT 1)", guid, (int)code);
						}
						return ResultInfo.Ok;
					});

					return exist;
				}

				public bool existLogReorder()
				{
					bool exist = false;
					THIS.try_transaction_rollback((SQLiteConnection dbc) => {
						exist = 1 == dbc.ExecuteScalar<long>($"SELECT EXISTS(SELECT 1 FROM AppearSetLog WHERE request_id != {execute_request_id} AND op == {(int)AppearSetOperation.Code.Reorder} LIMIT 1)");

						return ResultInfo.Ok;
					});
					return exist;
				}

				/// <summary>
				/// Inserts every set and its body in one commit. Bodies are marked downloaded
				/// because their data comes from the caller. visual_operations on the inputs is
				/// cleared only if the commit succeeds.
				/// </summary>
				public ResultInfo Add(List<AppearSet> view_sets)
				{
					if (!IsOpen)
						return new ResultInfo(Result.UnexpectedError, "CacheAppearSets is closed");

					var res = THIS.try_transaction_commit((SQLiteConnection dbc) => {
						long db_request_id = 0;
						int count_row = 0;
						foreach (var view_set in view_sets) {
							var dbSet = new dbAppearSet();
							view_set.CopyTo(dbSet);

							var dbSetBody = new dbAppearSetBody() {
								storage_downloaded = true
							};
							if (view_set.visual_operations != null) {
								// The cloud name mixes the storage hash with the guid, so equal
								// contents in two sets get different file names.
								if (view_set.visual_operations.storage?.Length > MAX_LENGHT_LOCAL_STORAGE) {
									bool hold_file_local_storage = true;
									// Если это рабочее место а не сборка, то сохраняем на CloudStorage только правки из личной папки
									if (!HostApp.IsRuntimePcOrUnity && THIS.project.IsLocalStorage) {
										hold_file_local_storage = false;
									}

									if (hold_file_local_storage) {
										var hash = Hash.Reset(view_set.visual_operations.storage_hash);
										hash.Update(view_set.guid);
										view_set.visual_operations.file_name = CLOUD_STORAGE_PATH + hash.Get().ToString();
									}
								}
								dbSetBody.set(view_set.visual_operations);
							}

							// The header goes in first so its generated id can become the body's
							// key and, through dbLog, the log body's key.
							dbc.Insert(dbSet);
							dbSetBody.id = dbSet.id;
							dbc.Insert(dbSetBody);

							if (THIS.UseLog) {
								var dbLog = new dbAppearSetLog();
								dbLog.Set(dbSet);
								dbLog.op = (int)AppearSetOperation.Code.Add;
								// The first row of a page is inserted with request_id 0 and then
								// updated to its own id, say 10; the following rows of that page
								// are inserted directly with 10.
								dbLog.request_id = db_request_id;
								dbc.Insert(dbLog);
								if (db_request_id == 0) {
									db_request_id = dbLog.id;
									dbLog.request_id = db_request_id;
									dbc.Update(dbLog);
								}

								++count_row;
								if (count_row >= PAGE_SIZE) {
									count_row = 0;
									db_request_id = 0;
								}

								if (dbSetBody != null) {
									var dbLogBody = new dbAppearSetBodyLog(dbSetBody) {
										id = dbLog.id,
										storage_uploaded = string.IsNullOrEmpty(dbSetBody.file_name)
									};
									dbc.Insert(dbLogBody);
								}
							}
						}
						return ResultInfo.Ok;
					}, 
					false, 
					true);
					if (res.IsOk) {
						foreach(var view_set in view_sets) {
							view_set.visual_operations = null;
						}
					}
					return res;
				}

				/// <summary>
				/// Inserts a set without writing any log rows, and the commit result is discarded.
				/// The body counts as downloaded only when there is no file name, so
				/// DownloadStorage will fetch a named file later.
				/// </summary>
				public void EndAdd(AppearSet out_set)
				{
					if (!IsOpen)
						return;
					var res = THIS.try_transaction_commit((SQLiteConnection dbc) => {
						var dbSet = new dbAppearSet();
						out_set.CopyTo(dbSet);
						var dbSetBody = new dbAppearSetBody() {
							storage_downloaded = string.IsNullOrEmpty(out_set.visual_operations?.file_name)
						};
						dbSetBody.set(out_set.visual_operations);
						dbc.Insert(dbSet);
						dbSetBody.id = dbSet.id;
						dbc.Insert(dbSetBody);
						return ResultInfo.Ok;
					}, 
					false, 
					true);
				}

				/// <summary>
				/// Skips guids not found in the database. The body is rewritten only when the hash
				/// differs, and the header only when the body changed or headerIsEquals reports a
				/// difference. Returns the sets that changed; a NoChanges result still clears
				/// visual_operations on the inputs.
				/// </summary>
				public List<AppearSet> Change(List<AppearSet> view_sets)
				{
					var changedList = new List<AppearSet>(view_sets.Count);
					if (!IsOpen)
						return changedList;

					var res = THIS.try_transaction_commit(
					(SQLiteConnection dbc) => {

						foreach (var view_set in view_sets) {
							var dbSet = dbc.Table<dbAppearSet>().Where(row => row.guid == view_set.guid).FirstOrDefault();
							if (dbSet != null) {
								var old_set = AppearSet.FromDbAppearSet(dbSet);
								var dbSetBody = dbc.Find<dbAppearSetBody>(dbSet.id);
								// Проверка на воспроизводимость действия
								bool set_body_uploaded = true;
								bool hbody_chenged = false;
								if (view_set.visual_operations != null) {
									// The hash is compared in the same signed form used by the
									// column.
									if ((long)view_set.visual_operations.storage_hash != dbSetBody.storage_hash) {
										hbody_chenged = true;
										if (view_set.visual_operations.storage?.Length > MAX_LENGHT_LOCAL_STORAGE) {
											bool hold_file_local_storage = true;
											// Если это рабочее место а не сборка, то сохраняем на CloudStorage только правки из личной папки
											if (!HostApp.IsRuntimePcOrUnity && THIS.project.IsLocalStorage) {
												hold_file_local_storage = false;
											}

											if (hold_file_local_storage) {
												var hash = Hash.Reset(view_set.visual_operations.storage_hash);
												hash.Update(view_set.guid);
												view_set.visual_operations.file_name = CLOUD_STORAGE_PATH + hash.Get().ToString();
												set_body_uploaded = false;
											}
										}
										dbSetBody.set(view_set.visual_operations);
										dbc.Update(dbSetBody);
									}
								}

								if (hbody_chenged || !AppearSet.headerIsEquals(view_set, old_set)) {
									// The update time is refreshed before copying, so the header
									// row and its log row carry the new time.
									view_set.updateTime();
									view_set.CopyTo(dbSet);
									dbc.Update(dbSet);

									if (THIS.UseLog) {
										// Older pending Edits for this set are dropped before the
										// new one is queued as a single-row request.
										clearLogChanged(dbc, view_set, AppearSetOperation.Code.Edit);
										var dbLog = new dbAppearSetLog();
										dbLog.Set(dbSet);
										dbLog.op = (int)AppearSetOperation.Code.Edit;
										dbLog.request_id = 0;
										dbc.Insert(dbLog);
										dbLog.request_id = dbLog.id;
										dbc.Update(dbLog);

										var dbLogBody = new dbAppearSetBodyLog(dbSetBody) {
											id = dbLog.id,
											storage_uploaded = set_body_uploaded
										};
										dbc.Insert(dbLogBody);
									}
									changedList.Add(view_set);
								}
							}
						}
						return changedList.Count > 0 ? ResultInfo.Ok : new ResultInfo(Result.NoChanges);
					},
					false,
					true);
					if (res.IsOkOrNoChanges) {
						foreach(var view_set in view_sets) {
							view_set.visual_operations = null;
						}
					}
					return changedList;
				}


				/// <summary>
				/// Ident and version written by Save and required by Load.
				/// </summary>
				public const string FileIdend = "AppearSet";
				public const int FileVersionMajor = 1;
				public const int FileVersionMinor = 0;
			}
		}
	}
}
