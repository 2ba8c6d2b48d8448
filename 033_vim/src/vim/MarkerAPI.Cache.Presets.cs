/*
 * Keeps a local SQLite copy of filter presets and marker presets, and queues each local edit as a
 * log row for later sending. Each write goes to the main table and, when THIS.UseLog is set, adds
 * rows to a log table. Log rows from one call are grouped under a shared request_id, at most
 * PAGE_SIZE rows per group. getLogFirst hands out the lowest pending group, RemoveOperation drops
 * it once it has been handled, and the End* methods apply outcomes to the main table without
 * logging. All database work runs inside lambdas passed to THIS.try_transaction_commit or
 * try_transaction_rollback, each returning a ResultInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;    
using SQLite;

namespace vim
{
	public partial class MarkerAPI
	{
        public partial class Cache
		{
			public partial class FilterPresets
			{
				/// <summary>
				/// Three-way merge into the stored preset. A null new_preset means a local edit:
				/// view_preset is the source and every differing field is written. Otherwise a
				/// field is taken from new_preset only when view_preset still matches the stored
				/// value, so a pending local edit wins. Example: stored Name "A", view "A", new "B"
				/// gives "B" in both DB and view, with Field.Name set. If the view holds "C", the
				/// name is left alone. The returned Fields flags list the fields that changed.
				/// </summary>
				public MarkerFilterPresetChanges Merge(MarkerFilterPreset new_preset, MarkerFilterPreset view_preset)
				{
					MarkerFilterPresetChanges ch = new MarkerFilterPresetChanges() { Preset = view_preset, Fields = MarkerFilterPreset.Field.None };
					bool localChanges = (new_preset == null);
					if (localChanges) new_preset = view_preset;
					THIS.try_transaction_commit(dbc => {
						bool changed = false;
						var db = dbc.Table<dbFilterPreset>().Where(row => row.guid == new_preset.guid).FirstOrDefault();
						var dbFilter = MarkerFilterPreset.Deserialize(db.preset);
						if(localChanges || view_preset.Name == dbFilter.Name)
						{
							if(dbFilter.Name != new_preset.Name)
							{
								dbFilter.Name = new_preset.Name;
								if(!localChanges) view_preset.Name = new_preset.Name;
								ch.Fields |= MarkerFilterPreset.Field.Name;
								changed = true;
							}
						}
						if(localChanges || view_preset.Share == dbFilter.Share)
						{
							if(dbFilter.Share != new_preset.Share)
							{
								dbFilter.Share = new_preset.Share;
								if(!localChanges) view_preset.Share = new_preset.Share;
								ch.Fields |= MarkerFilterPreset.Field.Share;
								changed = true;
							}
						}
						if(localChanges || MarkerFilterPreset.IsEquals(view_preset.Rules, dbFilter.Rules))
						{
							if(!MarkerFilterPreset.IsEquals(dbFilter.Rules, new_preset.Rules))
							{
								// Fresh lists of new Rule objects are built for the DB copy and
								// the view. That way neither one shares a list with new_preset or
								// with the other.
								dbFilter.Rules = new List<MarkerFilterPreset.Rule>(new_preset.Rules.Count);
								if(!localChanges) view_preset.Rules = new List<MarkerFilterPreset.Rule>(new_preset.Rules.Count);
								foreach(var rule in new_preset.Rules)
								{
									dbFilter.Rules.Add(new MarkerFilterPreset.Rule(rule));
									if(!localChanges) view_preset.Rules.Add(new MarkerFilterPreset.Rule(rule));
								}
								ch.Fields |= MarkerFilterPreset.Field.Rules;
								changed = true;
							}
						}
						if(localChanges || MarkerFilterPreset.IsEquals(view_preset.Sorting, dbFilter.Sorting))
						{
							if(!MarkerFilterPreset.IsEquals(dbFilter.Sorting, new_preset.Sorting))
							{
								dbFilter.Sorting = MarkerFilterPreset.SortingPreset.New(new_preset.Sorting);
								if(!localChanges) view_preset.Sorting = MarkerFilterPreset.SortingPreset.New(new_preset.Sorting);
								ch.Fields |= MarkerFilterPreset.Field.Sorting;
								changed = true;
							}
						}
						// The row is written only when at least one field changed. The NoChanges
						// result reports the case where nothing differed.
						if(changed)
						{
							db.Set(dbFilter);
							dbc.Update(db);
						}
						var ret = changed ? amazon.lib.ResultInfo.Ok : new amazon.lib.ResultInfo(amazon.lib.Result.NoChanges);
						return ret;
					}
					);
					return ch;
				}

				/// <summary>
				/// Deletes each stored preset whose guid matches. Presets not found are skipped
				/// silently.
				/// </summary>
				public void Delete(List<MarkerFilterPreset> view_sets)
				{
					THIS.try_transaction_commit(dbc => {
						long request_id = 0;
						int size = 0;
						foreach(var view_set in view_sets)
						{
							var dbset = dbc.Table<dbFilterPreset>().Where(row => row.guid == view_set.guid).FirstOrDefault();
							if(dbset != null)
							{
								dbc.Delete<dbFilterPreset>(dbset.id);
								// clearLogDeleted returns true when an unsent Add was pending. In
								// that case the add and delete cancel out and no Delete entry is
								// logged.
								if(THIS.UseLog && ! clearLogDeleted(dbc, view_set))
								{
									var log = new dbFilterPresetLog();
									log.Set(dbset);
									log.op = (int)MarkerFilterPresetOperation.Code.Delete;
									log.request_id = request_id;
									dbc.Insert(log);
									// The first log row of a group takes its own autoincrement id
									// as the group's request_id. Later rows reuse that id. After
									// PAGE_SIZE rows the counter resets so a new group starts.
									// Example: 120 logged deletes form groups of 50, 50 and 20.
									if(request_id == 0) { request_id = log.id; log.request_id = request_id; dbc.Update(log); }
									size++;
									if(size >= PAGE_SIZE) { size = 0; request_id = 0; }
								}
							}
						}
						var ret = amazon.lib.ResultInfo.Ok;	
						return ret;
					}
					);
				}

				/// <summary>
				/// Applies a delete without logging. It also drops any pending log rows for that
				/// guid.
				/// </summary>
				public void EndDelete(MarkerFilterPreset set)
				{
					THIS.try_transaction_commit(dbc => {
						clearLogDeleted(dbc, set);
						dbc.ExecuteScalar<long>("DELETE FROM FilterPreset WHERE guid == ?", set.guid); 
						var ret = amazon.lib.ResultInfo.Ok;	
						return ret;
					}
					);
				}

				/// <summary>
				/// Returns false when reorder reports no change or a failure, and then logs
				/// nothing. Otherwise any earlier Reorder entries are cleared and one entry is
				/// logged holding the full stored order, with its own id as request_id.
				/// </summary>
				public bool Reorder(Dictionary<Guid,int> viewMap)
				{
					if(!reorder(viewMap)) return false;
					if(THIS.UseLog)
					{
						THIS.try_transaction_commit(dbc => {
							clearLogReorder(dbc);
							if(THIS.UseLog)
							{
								var old = dbc.Find<dbFilterPresetOrder>(1);
								var log = new dbFilterPresetLog() { order = old.order, op = (int)MarkerFilterPresetOperation.Code.Reorder, request_id = 0 };
								dbc.Insert(log);
								log.request_id = log.id; dbc.Update(log);
							}
							var ret = amazon.lib.ResultInfo.Ok;
							return ret;
						}
						);
					}
					return true;
				}
				/// <summary>
				/// Stores the order as a single row with id 1. If the map has the same count as the
				/// stored items and every item's GUID maps to its stored Order, the result is
				/// NoChanges and the method returns false. Example: stored {A:0, B:1} against map
				/// {A:1, B:0} differs, so the row is rebuilt from the map.
				/// </summary>
				private bool reorder(Dictionary<Guid,int> map)
				{
					var res = THIS.try_transaction_commit(dbc => {
						var db = dbc.Find<dbFilterPresetOrder>(1);
						MarkerFilterPresetsOrder ord;
						if(db != null)
						{
							var cur = MarkerFilterPresetsOrder.Deserialize(db.order);
							if(cur.Items != null && map.Count == cur.Items.Count)
							{
								bool exist = true;
								foreach(var item in cur.Items)
								{
									if(map.TryGetValue(item.GUID, out var order))
									{
										if(item.Order != order) { exist = false; break; }
									} 
									else { exist = false; break; }
								}
								if(exist) return new amazon.lib.ResultInfo(amazon.lib.Result.NoChanges);
							}
						}
						ord = new MarkerFilterPresetsOrder() { Items = new List<MarkerFilterPresetsOrder.Item>() };
						foreach(var e in map)
						{
							var item = new MarkerFilterPresetsOrder.Item() { GUID = e.Key, Order = e.Value };
							item.update_guid(); 
							ord.Items.Add(item);
						}
						var newOrder = new dbFilterPresetOrder() { id = 1, order = MarkerFilterPresetsOrder.SerializeToBytes(ord) };
						// Inserts when no order row existed yet, otherwise updates row 1.
						if(db == null) dbc.Insert(newOrder);
						else dbc.Update(newOrder);
						return amazon.lib.ResultInfo.Ok;
					});
					return res.IsOk;
				}

				/// <summary>
				/// Applies an order the same way as Reorder but writes no log entry.
				/// </summary>
				public bool EndReorder(Dictionary<Guid,int> map)
				{
					return reorder(map);
				}

				/// <summary>
				/// Removes every log row in the operation's request group, meaning the whole batch
				/// at once.
				/// </summary>
				public void RemoveOperation(amazon.lib.ResultInfo res, MarkerFilterPresetOperation op)
				{
					THIS.try_transaction_commit(dbc => {
						dbc.ExecuteScalar<long>($"DELETE FROM FilterPresetLog WHERE request_id == {op.db_request_id}");
						var ret = amazon.lib.ResultInfo.Ok;
						return ret;
					});
				}

				public FilterPresets(Cache cache)
				{
					THIS = cache;
				}
			}

			/// <summary>
			/// One row per MarkerPreset. The full preset is serialized in the preset column, and
			/// guid, parent_guid, role and abbr are copied out as columns so they can be queried.
			/// </summary>
			[global::SQLite.Table("Preset")]
			public class dbPreset
			{
				[PrimaryKey, AutoIncrement]
				public Int64 id { get; set; }

				[global::SQLite.Indexed]
				public string guid { get; set; }
				public string parent_guid { get; set; }
				public int role { get; set; }
				public string abbr { get; set; }
				public byte[]  preset { get; set; }

				/// <summary>
				/// Copies every column except id, so a log row filled from a preset row still gets
				/// its own autoincrement id on Insert.
				/// </summary>
				public void Set(dbPreset other)
				{
					guid = other.guid;
					parent_guid = other.parent_guid;
					role = other.role;
					abbr = other.abbr;
					preset = other.preset;
				}
				public void Set(MarkerPreset other)
				{
					guid = other.guid; parent_guid = other.parent_guid; role = (int)other.Role; abbr = other.StampAbbr;
					preset = MarkerPreset.SerializeToBytes(other);
				}
			}

			[global::SQLite.Table("PresetLog")]
			public class dbPresetLog : dbPreset
			{
				[global::SQLite.Indexed]
				public long request_id { get; set; }
				public int op { get; set; }
			}

			public class Presets
			{
				private Cache THIS;
				//---- DB ---

				public long execute_request_id;
				public const int PAGE_SIZE = 50;

				//--

				public MarkerPreset Get(Guid GUID)
				{
					MarkerPreset set = null;
					if(IsOpen)
					{
						THIS.try_transaction_rollback(dbc => {
							string guid = GUID.ToString();
							var preset_record = dbc.Table<dbPreset>().Where(row => row.guid == guid).FirstOrDefault();
							if(preset_record != null) set = MarkerPreset.Deserialize(preset_record.preset);
							var ret = amazon.lib.ResultInfo.Ok;
							return ret;
						}
						);
					}
					return set;
				}
				/// <summary>
				/// Only rows with the Node role match, and the first match is returned.
				/// </summary>
				public MarkerPreset GetByAbbr(string abbr)
				{
					MarkerPreset set = null;
					if(IsOpen)
					{
						THIS.try_transaction_rollback(dbc => {
							var preset_record = dbc.Table<dbPreset>().Where(row => row.role == (int)MarkerPreset.NodeRole.Node && row.abbr == abbr).FirstOrDefault();
							if(preset_record != null) set = MarkerPreset.Deserialize(preset_record.preset);
							var ret = amazon.lib.ResultInfo.Ok;
							return ret;
						}
						);
					}
					return set;
				}

				/// <summary>
				/// Returns an empty list when the cache is closed.
				/// </summary>
				public List<MarkerPreset> GetAll()
				{
					List<MarkerPreset> lst = new List<MarkerPreset>();
					if(IsOpen)
					{
						THIS.try_transaction_rollback(dbc => {
							foreach (var row in dbc.Table<dbPreset>().Deferred())
							{
								lst.Add(MarkerPreset.Deserialize(row.preset));
							}
							var ret = amazon.lib.ResultInfo.Ok;
							return ret;
						}
						);
					}
					return lst;
				}

				/// <summary>
				/// Drops all pending log entries, so nothing queued is sent.
				/// </summary>
				public amazon.lib.ResultInfo ConvertCloudToLocal()
				{
					return THIS.try_transaction_commit( dbc => {
							dbc.ExecuteScalar<long>("DELETE FROM PresetLog");
							var ret = amazon.lib.ResultInfo.Ok;
							return ret;
						}
					);
				}

				/// <summary>
				/// Logs an Add for the row, then recurses into children when the row is a Folder.
				/// The processed set of row ids stops a parent_guid cycle from recursing forever.
				/// Each row gets its own group, and the parent is inserted first. Because
				/// getLogFirst takes the lowest request_id, a folder's Add is handed out before its
				/// children's Adds.
				/// </summary>
				private void addToLog(SQLiteConnection dbc, dbPreset dbSet, HashSet<long> processed)
				{
					if(processed.Contains(dbSet.id)) 
					{
						amazon.lib.Log.Write("Presets.ConvertLocalToCloud: looped tree - ignore");
						return;
					}
					processed.Add(dbSet.id);						
					var log = new dbPresetLog();
					log.Set(dbSet);
					log.op = (int)MarkerPresetOperation.Code.Add;
					dbc.Insert(log);
					log.request_id = log.id; dbc.Update(log);						
					if(dbSet.role == (int)MarkerPreset.NodeRole.Folder)
					{
						foreach(var row in dbc.Table<dbPreset>().Where(row => row.parent_guid == dbSet.guid)) addToLog(dbc, row, processed);
					}
				}

				/// <summary>
				/// Rebuilds the log as Add entries for the whole tree, starting from rows with a
				/// null or empty parent_guid. Rows that cannot be reached from such a root are not
				/// logged.
				/// </summary>
				public amazon.lib.ResultInfo ConvertLocalToCloud()
				{
					return THIS.try_transaction_commit( dbc => {
							dbc.ExecuteScalar<long>("DELETE FROM PresetLog");
							var processed = new HashSet<long>();
							foreach(var dbSet in dbc.Table<dbPreset>().Where(row => row.parent_guid == null || row.parent_guid == ""))
							{
								addToLog(dbc, dbSet, processed);
							}
							var ret = amazon.lib.ResultInfo.Ok;
							return ret;
						}
					);
				}

				/// <summary>
				/// Empties both the preset table and its log.
				/// </summary>
				public void Reset()
				{
					THIS.try_transaction_commit( dbc => {
							dbc.ExecuteScalar<long>("DELETE FROM Preset");
							dbc.ExecuteScalar<long>("DELETE FROM PresetLog");
							var ret = amazon.lib.ResultInfo.Ok;
							return ret;
						}
					);
				}

				public const string FileIdend = "EvvirelPresets";
				public const int FileVersionMajor = 1;
				public const int FileVersionMinor = 0;

				/// <summary>
				/// Stamps the identifier and version 1.0 into the file header before serializing.
				/// </summary>
				protected internal static void Save(Stream stream, MarkerPresetsFile presetsFile)
				{
					presetsFile.Ident = FileIdend;
					presetsFile.VersionMajor = 1;
					presetsFile.VersionMinor = 0;
					MarkerPresetsFile.Serialize(stream, presetsFile);
				}

				/// <summary>
				/// Rejects a file whose identifier differs, whose major version is not 1, or whose
				/// minor version is above 0. Example: 1.0 loads, while 1.1, 2.0 and 0.5 all throw.
				/// </summary>
				protected internal static MarkerPresetsFile Load(Stream stream)
				{
					var ret = MarkerPresetsFile.Deserialize(stream);
					if(ret.Ident != FileIdend) throw new Exception(String.Format("Unknown File Ident: {0}", ret.Ident));
					if(ret.VersionMajor != FileVersionMajor || ret.VersionMinor > FileVersionMinor) 
						throw new Exception(String.Format("Unknown File Version: {0}.{1}", ret.VersionMajor, ret.VersionMinor));
					return ret;
				}

				internal bool IsOpen { get { return THIS.IsOpen; } }

				internal void initDB(SQLiteConnection dbc)
				{
					dbc.CreateTable<dbPreset>();
					dbc.CreateTable<dbPresetLog>();
				}

				protected internal void OpenProject()
				{
					CloseProject();
				}

				protected internal void CloseProject()
				{
					execute_request_id = 0;
				}
				/// <summary>
				/// Builds an operation from the pending group with the lowest request_id, skipping
				/// the executing group. It returns null when the cache is closed or nothing is
				/// pending. Every row in the group is deserialized into in_presets, and code is set
				/// from the rows' op.
				/// </summary>
				public MarkerPresetOperation getLogFirst()
				{
					MarkerPresetOperation res = null;
					if(IsOpen)
					{
						THIS.try_transaction_rollback(dbc => {
							var count = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM PresetLog WHERE request_id != " + execute_request_id + " LIMIT 1)");
							if(count == 1)
							{
								var request_id = dbc.ExecuteScalar<long>("SELECT MIN(request_id) FROM PresetLog WHERE request_id != " + execute_request_id);
								res = new MarkerPresetOperation();
								res.db_request_id = request_id;
								res.in_presets = new List<MarkerPreset>();
								foreach (var row in dbc.Table<dbPresetLog>().Where(row => row.request_id == request_id).Deferred())
								{
									res.code = (MarkerPresetOperation.Code)row.op;
									var set = MarkerPreset.Deserialize(row.preset);
									res.in_presets.Add(set);
								}
							}
							var ret = amazon.lib.ResultInfo.Ok;	
							return ret;
						}
						);
					}
					return res;
				}
				/// <summary>
				/// Returns whether an unsent Add exists for the guid, then deletes every pending
				/// log row for that guid, whatever the operation. The executing group is excluded
				/// from both steps.
				/// </summary>
				private bool clearLogDeleted(SQLiteConnection dbc, MarkerPreset set)
				{
					bool existLocalAdded = false;
					existLocalAdded = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM PresetLog WHERE guid == ? AND request_id != " + execute_request_id + " AND op == " + (int)MarkerPresetOperation.Code.Add + " LIMIT 1)", set.guid) == 1;
					dbc.ExecuteScalar<long>("DELETE FROM PresetLog WHERE guid == ? AND request_id != " + execute_request_id, set.guid);
					return existLocalAdded;
				}

				/// <summary>
				/// Removes pending entries of one operation for the guid, so only the newest entry
				/// of that kind stays queued.
				/// </summary>
				private void clearLogChanged(SQLiteConnection dbc, MarkerPreset set, MarkerPresetOperation.Code code)
				{
					dbc.ExecuteScalar<long>("DELETE FROM PresetLog WHERE guid == ? AND request_id != " + execute_request_id + " AND op == " + (int)code, set.guid);
				}

				/// <summary>
				/// With exlude_execute true, rows in the executing group are ignored. With false,
				/// every log row counts.
				/// </summary>
				public bool existLog(Guid GUID, MarkerPresetOperation.Code code, bool exlude_execute = true)
				{
					bool exist = false;
					THIS.try_transaction_rollback(dbc => {
						if(exlude_execute)
						{
							exist = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM PresetLog WHERE guid == ? AND request_id != " + execute_request_id + " AND op == " + (int)code + " LIMIT 1)", GUID.ToString()) == 1;
						}
						else
						{
							exist = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM PresetLog WHERE guid == ? AND op == " + (int)code + " LIMIT 1)", GUID.ToString()) == 1;
						}
						var ret = amazon.lib.ResultInfo.Ok;	
						return ret;
					}, false
					);
					return exist;
				}

				/// <summary>
				/// Inserts each preset and, when logging, an Add entry batched into groups of
				/// PAGE_SIZE, as in Delete.
				/// </summary>
				public void Add(List<MarkerPreset> view_sets)
				{
					long request_id = 0;
					int size = 0;
					THIS.try_transaction_commit(dbc => {
						foreach(var view_set in view_sets)
						{
							var dbset = new dbPreset();
							dbset.Set(view_set);
							dbc.Insert(dbset);
							if(THIS.UseLog)
							{
								var log = new dbPresetLog();
								log.Set(dbset);
								log.op = (int)MarkerPresetOperation.Code.Add;
								log.request_id = request_id;
								dbc.Insert(log);
								if(request_id == 0) { request_id = log.id; log.request_id = request_id; dbc.Update(log); }
								size++;
								if(size >= PAGE_SIZE) { size = 0; request_id = 0; }
							}
						}
						var ret = amazon.lib.ResultInfo.Ok;	
						return ret;
					}
					);
				}
				
				/// <summary>
				/// Inserts a preset that came from outside without logging it.
				/// </summary>
				public void EndAdd(MarkerPreset view_set)
				{
					THIS.try_transaction_commit(dbc => {
						var dbset = new dbPreset();
						dbset.Set(view_set);
						dbc.Insert(dbset);
						var ret = amazon.lib.ResultInfo.Ok;	
						return ret;
					}
					);
				}

				/// <summary>
				/// Returns only the presets that differ from their stored copy, or null when none
				/// changed or none were found. Each changed preset first has its pending Edit
				/// entries removed, so at most one Edit per guid stays queued. If a guid appears
				/// twice in the list, the later entry's log row replaces the earlier one's.
				/// </summary>
				public List<MarkerPreset> Change(List<MarkerPreset> view_sets)
				{
					List<MarkerPreset> changedList = null;
					long request_id = 0;
					int size = 0;
					THIS.try_transaction_commit(dbc => {
						foreach(var view_set in view_sets)
						{
							var db = dbc.Table<dbPreset>().Where(row => row.guid == view_set.guid).FirstOrDefault();
							if(db != null)
							{
								var set = MarkerPreset.Deserialize(db.preset);
								if(MarkerPreset.IsEquals(set, view_set, true)) { continue; }
								if(changedList == null) changedList = new List<MarkerPreset>(view_sets.Count);
								changedList.Add(view_set);
								db.Set(view_set);
								dbc.Update(db);
								if(THIS.UseLog)
								{
									clearLogChanged(dbc, view_set, MarkerPresetOperation.Code.Edit);
									var log = new dbPresetLog();
									log.Set(db);
									log.op = (int)MarkerPresetOperation.Code.Edit;
									log.request_id = request_id;
									dbc.Insert(log);
									if(request_id == 0) { request_id = log.id; log.request_id = request_id; dbc.Update(log); }
									size++;
									if(size >= PAGE_SIZE) { size = 0; request_id = 0; }	
								}
							}
						}
						var ret = (changedList != null && changedList.Count > 0) ? amazon.lib.ResultInfo.Ok : new amazon.lib.ResultInfo(amazon.lib.Result.NoChanges);
						return ret;
					}
					);
					return changedList;
				}

				/// <summary>
				/// Returns null when the incoming preset equals the view, or when the view is newer
				/// and still has a pending Edit, so the local change wins. Example: if the view was
				/// updated after new_set and an Edit is queued, nothing is applied. If the view is
				/// newer but no Edit is queued, new_set is still written. Otherwise new_set is
				/// stored and copied into view_set, which is returned.
				/// </summary>
				public MarkerPreset Merge(MarkerPreset new_set, MarkerPreset view_set)
				{
					if(MarkerPreset.IsEquals(new_set, view_set, true)) return null;		//try_transaction_commit not nessesary
					if(view_set.updated > new_set.updated && existLog(view_set.GUID, MarkerPresetOperation.Code.Edit)) return null;			//try_transaction_commit not nessesary

					THIS.try_transaction_commit( dbc => {
						var db = dbc.Table<dbPreset>().Where(row => row.guid == view_set.guid).FirstOrDefault();
						db.Set(new_set);
						dbc.Update(db);
						view_set.set(new_set);
						var ret = amazon.lib.ResultInfo.Ok;
						return ret;
					}
					);
					return view_set;
				}

				public void Delete(List<MarkerPreset> view_sets)
				{
					THIS.try_transaction_commit(dbc => {
						long request_id = 0;
						int size = 0;
						foreach(var view_set in view_sets)
						{
							var dbset = dbc.Table<dbPreset>().Where(row => row.guid == view_set.guid).FirstOrDefault();
							if(dbset != null)
							{
								dbc.Delete<dbPreset>(dbset.id);
								if(THIS.UseLog && ! clearLogDeleted(dbc, view_set))
								{
									var log = new dbPresetLog();
									log.Set(dbset);
									log.op = (int)MarkerPresetOperation.Code.Delete;
									log.request_id = request_id;
									dbc.Insert(log);
									if(request_id == 0) { request_id = log.id; log.request_id = request_id; dbc.Update(log); }
									size++;
									if(size >= PAGE_SIZE) { size = 0; request_id = 0; }
								}
							}
						}
						var ret = amazon.lib.ResultInfo.Ok;	
						return ret;
					}
					);
				}

				/// <summary>
				/// Applies a delete without logging. Pending log rows for the guid are cleared
				/// first.
				/// </summary>
				public void EndDelete(MarkerPreset set)
				{
					THIS.try_transaction_commit(dbc => {
						clearLogDeleted(dbc, set);
						dbc.ExecuteScalar<long>("DELETE FROM Preset WHERE guid == ?", set.guid); 
						var ret = amazon.lib.ResultInfo.Ok;	
						return ret;
					}
					);
				}

				public void RemoveOperation(amazon.lib.ResultInfo res, MarkerPresetOperation op)
				{
					THIS.try_transaction_commit(dbc => {
							dbc.ExecuteScalar<long>("DELETE FROM PresetLog WHERE request_id == " + op.db_request_id);
							var ret = amazon.lib.ResultInfo.Ok;
							return ret;
						}
					);
				}

				public Presets(Cache cache)
				{
					THIS = cache;
				}
			}

			[global::SQLite.Table("SearchSet")]
			public class dbSearchSet 
			{
				[PrimaryKey, AutoIncrement]
				public Int64 id { get; set; }

				[global::SQLite.Indexed]
				public string guid { get; set; }
				public DateTime created { get; set; }
				public DateTime updated { get; set; }

				public string parent_guid { get; set; }

				public int share { get; set; }
				public int node_role { get; set; }
				public string name { get; set; }
				public long hash_body { get; set; }
				public string name_storages { get; set; }
				public string Refs { get; set; }

				public void Set(dbSearchSet other)
				{
					guid = other.guid;
					created = other.created; 
					updated = other.updated;
					parent_guid = other.parent_guid;
					share = other.share;
					node_role = other.node_role; 
					name = other.name;
					hash_body = other.hash_body;
					name_storages = other.name_storages;
					Refs = other.Refs;
				}
			}
			[global::SQLite.Table("SearchSetBody")]
			[global::SQLite.NoRowId ]
			public partial class dbSearchSetBody 
			{
				[PrimaryKey]
				public Int64 id { get; set; }
				public byte[] body { get; set; }
				public byte[] storages { get; set; }
			}
		}
	}
}
