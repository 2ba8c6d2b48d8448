/*
 * Stores favorite attributes and link presets in a SQLite cache and, when the owning cache's
 * UseLog is on, records each local change as a row in a log table. Add, Delete and Reorder write
 * the data row and a log row whose request_id groups it with related rows. getLogFirst reads the
 * pending group with the lowest request_id other than execute_request_id, and RemoveOperation
 * deletes a group by its request_id. The End methods and Merge change data without writing a log
 * row, and the Convert methods clear or rebuild the log. Most database work runs inside the owning
 * cache's try_transaction_commit for writes or try_transaction_rollback for reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon;
using amazon.lib;
using SQLite;
using ralveto;


namespace vim;

public partial class MarkerAPI
{
	public partial class Cache
	{
        public partial class FavoriteAttribs
        {
            /// <summary>
            /// Removes each favorite attribute found by guid and, when logging, queues a Delete log
            /// row for it. Log rows share a request_id in batches: the first row of a batch uses
            /// its own id, later rows reuse it, and after PAGE_SIZE logged rows the id resets so
            /// the next row opens a new batch. A guid with no stored row is skipped and gets no log
            /// entry.
            /// </summary>
            public ResultInfo Delete (List<FavoriteAttrib> view_fas)
            {
                // A closed cache returns an error result instead of throwing.
                if (!IsOpen) return new ResultInfo(Result.UnexpectedError, "CacheFavoriteAttribs is closed");

                ResultInfo ri = THIS.try_transaction_commit((dbc) =>
                {
                    long request_id = 0;
                    int cnt = 0;
                    foreach (FavoriteAttrib view_fa in view_fas)
                    {
                        dbFavoriteAttrib db_fa = dbc.Table<dbFavoriteAttrib>()
                            .Where(row => row.guid == view_fa.guid)
                            .FirstOrDefault()
                        ;
                        if (db_fa != null)
                        {
                            dbc.Delete<dbFavoriteAttrib>(db_fa.id);

                            // clearLogDeleted removes every pending log row for this guid outside
                            // the executing request and reports whether one of them was an Add. In
                            // that case the queued Add is dropped with the row and no Delete row
                            // is written. clearLogDeleted runs even when UseLog is off, because it
                            // is evaluated first.
                            if (!clearLogDeleted(dbc, view_fa) && THIS.UseLog)
                            {
                                dbFavoriteAttribLog db_log = new dbFavoriteAttribLog
                                {
                                    guid = db_fa.guid,
                                    op = (int)FavoriteAttribOperation.Code.Delete,
                                    request_id = request_id
                                };
                                dbc.Insert(db_log);
                                // The first row of a batch has no group yet, so it is inserted to
                                // obtain its autoincrement id. That id is then stored as its own
                                // request_id, and later rows in the batch are inserted with it.
                                if (request_id == 0)
                                {
                                    request_id = db_log.id;
                                    db_log.request_id = request_id;
                                    dbc.Update(db_log);
                                }

                                // Only logged rows are counted, so each batch holds at most
                                // PAGE_SIZE rows. Resetting request_id to 0 makes the next insert
                                // start a new batch.
                                if (++cnt >= PAGE_SIZE)
                                {
                                    cnt = 0;
                                    request_id = 0;
                                }
                            }
                        }
                    }
                    return ResultInfo.Ok;
                },
                throwException: false, throwPanic: true);

                return ri;
            }


            /// <summary>
            /// Deletes the attribute row by guid and drops its pending log rows outside the
            /// executing request. No new log row is written.
            /// </summary>
            public void EndDelete (FavoriteAttrib set)
            {
                THIS.try_transaction_commit((dbc) =>
                {
                    clearLogDeleted(dbc, set);
                    // ExecuteScalar runs the DELETE as a plain statement, and its scalar result is
                    // discarded.
                    dbc.ExecuteScalar<long>(@"DELETE FROM FavoriteAttrib WHERE guid == ?", set.guid);
                    return ResultInfo.Ok;
                },
                throwException: false, throwPanic: true);
            }


            /// <summary>
            /// Stores the new order through reorder and writes a Reorder log row only when that
            /// call reports success. Earlier pending Reorder rows outside the executing request are
            /// cleared first, so only this latest order stays queued alongside any rows in the
            /// executing group.
            /// </summary>
            public bool Reorder (Dictionary<Guid, int> viewMap)
            {
                if (!this.reorder(viewMap)) return false;

                if (THIS.UseLog)
                {
                    THIS.try_transaction_commit((dbc) =>
                    {
                        clearLogReorder(dbc);

                        if (THIS.UseLog)
                        {
                            // Row 1 was written by reorder just before, so the order read here is
                            // the one just stored. The log row receives the whole serialized
                            // order, not the map.
                            dbFavoriteOrder db_order = dbc.Find<dbFavoriteOrder>(1);
                            dbFavoriteAttribLog db_log = new dbFavoriteAttribLog
                            {
                                order = db_order.order,
                                op = (int)FavoriteAttribOperation.Code.Reorder,
                                request_id = 0
                            };
                            dbc.Insert(db_log);
                            // A Reorder row always forms its own one-row request group.
                            db_log.request_id = db_log.id;
                            dbc.Update(db_log);
                        }

                        return ResultInfo.Ok;
                    },
                    throwException: false, throwPanic: true);
                }

                return true;
            }


            /// <summary>
            /// Writes the order map into the single row with id 1. When a stored order has the same
            /// count and every stored item's GUID maps to the same Order value, the lambda returns
            /// NoChanges and nothing is written. Example: with stored {A:0, B:1}, the map {A:0,
            /// B:1} gives NoChanges, while {A:1, B:0} or {A:0, C:1} rewrites the row. The boolean
            /// returned is IsOk of the transaction result.
            /// </summary>
            bool reorder (Dictionary<Guid, int> map)
            {
                return THIS.try_transaction_commit((dbc) =>
                {
                    dbFavoriteOrder db_order = dbc.Find<dbFavoriteOrder>(1);
                    if (db_order != null)
                    {
                        FavoriteAttribOrder fa_order_old = FavoriteAttribOrder.Deserialize(db_order.order);
                        // A missing Items list or a count mismatch skips the comparison, so the
                        // row is always rewritten.
                        if (fa_order_old.Items != null && map.Count == fa_order_old.Items.Count)
                        {
                            bool same = true;
                            foreach (FavoriteAttribOrder.Item item_old in fa_order_old.Items)
                            {
                                int order_new;
                                if (map.TryGetValue(item_old.GUID, out order_new))
                                {
                                    if (item_old.Order != order_new)
                                    {
                                        same = false;
                                        break;
                                    }
                                }
                                else
                                {
                                    same = false;
                                    break;
                                }
                            }
                            if (same) return new ResultInfo(Result.NoChanges);
                        }
                    }

                    // Items are rebuilt from the map in its enumeration order, and update_guid is
                    // called on each item after GUID is set.
                    FavoriteAttribOrder fa_order = new FavoriteAttribOrder();
                    fa_order.Items = new List<FavoriteAttribOrder.Item>();

                    foreach (KeyValuePair<Guid, int> kv in map)
                    {
                        FavoriteAttribOrder.Item fa_order_item = new FavoriteAttribOrder.Item();
                        fa_order_item.GUID = kv.Key;
                        fa_order_item.Order = kv.Value;
                        fa_order_item.update_guid();
                        fa_order.Items.Add(fa_order_item);
                    }

                    dbFavoriteOrder db_order_new = new dbFavoriteOrder
                    {
                        id = 1,
                        order = FavoriteAttribOrder.SerializeToBytes(fa_order)
                    };
                    // The first order is inserted and later ones update it, so the table keeps one
                    // row keyed 1.
                    if (db_order == null) dbc.Insert(db_order_new);
                    else dbc.Update(db_order_new);

                    return ResultInfo.Ok;
                },
                throwException: false, throwPanic: true)
                .IsOk
                ;
            }


            /// <summary>
            /// Applies an order without writing any log row, unlike Reorder.
            /// </summary>
            public bool EndReorder(Dictionary<Guid, int> map)
            {
                return reorder(map);
            }


            /// <summary>
            /// Deletes every log row whose request_id equals op.db_request_id, which removes a
            /// whole batch at once.
            /// </summary>
            public void RemoveOperation(ResultInfo res, FavoriteAttribOperation op)
            {
                THIS.try_transaction_commit((dbc) =>
                {
                    dbc.ExecuteScalar<long>(String.Format(@"DELETE FROM FavoriteAttribLog WHERE request_id == {0}", op.db_request_id));

                    return ResultInfo.Ok;
                },
                throwException: false, throwPanic: true);
            }


            /// <summary>
            /// Keeps the owning cache in THIS, through which the methods run their transactions.
            /// </summary>
            public FavoriteAttribs(MarkerAPI.Cache cache)
            {
                THIS = cache;
            }
        }


        /// <summary>
        /// A stored link preset. guid is indexed for the lookups by guid, and preset holds the
        /// serialized LinkPreset bytes.
        /// </summary>
        [Table("LinkPreset")]
        public class dbLinkPreset
        {
            [PrimaryKey, AutoIncrement]
            public long id { get; set; }
            [Indexed]
            public String guid { get; set; }

            public byte[] preset { get; set; }
        }

        /// <summary>
        /// Holds the serialized link order. The code uses only the row with id 1, which is set
        /// explicitly because id is not autoincrement.
        /// </summary>
        [Table("LinkOrder")]
        public class dbLinkOrder
        {
            [PrimaryKey]
            public long id { get; set; }
            public byte[] order { get; set; }
        }

        /// <summary>
        /// A log row. Inheriting dbLinkPreset gives it an autoincrement id, guid and preset.
        /// request_id groups rows into one operation, op holds a LinkPresetOperation.Code, and
        /// order is filled only on Reorder rows. Delete rows leave preset null.
        /// </summary>
        [Table("LinkPresetLog")]
        public class dbLinkPresetLog : dbLinkPreset
        {
            [Indexed]
            public long request_id { get; set; }
            public int op { get; set; }
            public byte[] order { get; set; }
        }

        public class LinkPresets
        {
            /// <summary>
            /// The largest number of Add or Delete log rows grouped under one request_id.
            /// </summary>
            public const int PAGE_SIZE = 200;


            /// <summary>
            /// The owning cache, which supplies IsOpen, UseLog and the transaction helpers.
            /// </summary>
            MarkerAPI.Cache THIS;
            /// <summary>
            /// The request_id of the group currently being executed. Log queries skip rows with
            /// this id, so they neither return nor delete them. While it is 0, no finished row is
            /// excluded, because each row's request_id is set to a row id.
            /// </summary>
            public long execute_request_id = 0;


            /// <summary>
            /// Reads one preset by guid inside a transaction that is rolled back. Returns null when
            /// the cache is closed or no row matches.
            /// </summary>
            public LinkPreset? Get(Guid GUID)
            {
                LinkPreset? set = null;
                if (IsOpen)
                {
                    THIS.try_transaction_rollback((dbc) =>
                    {
                        // Guids are stored as strings, so the Guid is converted before the query.
                        string guid = GUID.ToString();
                        dbLinkPreset db_fa = dbc.Table<dbLinkPreset>()
                            .Where(row => row.guid == guid)
                            .FirstOrDefault()
                        ;
                        
                        if (db_fa != null)
                            set = LinkPreset.Deserialize(db_fa.preset);
                        
                        return ResultInfo.Ok;
                    },
                    throwException: false);
                }
                
                return set;
            }


            /// <summary>
            /// Deserializes every stored preset in table order. A closed cache gives an empty list.
            /// </summary>
            public List<LinkPreset> GetAll()
            {
                List<LinkPreset> lst = new List<LinkPreset>();
                if (IsOpen)
                {
                    THIS.try_transaction_rollback((dbc) =>
                    {
                        foreach (dbLinkPreset db_fa in dbc.Table<dbLinkPreset>().Deferred())
                            lst.Add(LinkPreset.Deserialize(db_fa.preset));
                        
                        return ResultInfo.Ok;
                    },
                    throwException: false);
                }

                return lst;
            }


            /// <summary>
            /// Returns the stored order. When the cache is closed or row 1 is missing, it returns
            /// an empty order whose Items list is non-null, so callers never receive null.
            /// </summary>
            public LinkPresetOrder GetOrder ()
            {
                LinkPresetOrder? order = null;
                if (IsOpen)
                {
                    THIS.try_transaction_rollback((dbc) =>
                    {
                        dbLinkOrder db_fa = dbc.Find<dbLinkOrder>(1);
                        if (db_fa != null) order = LinkPresetOrder.Deserialize(db_fa.order);

                        return ResultInfo.Ok;
                    },
                    throwException: false);
                }

                if (order == null)
                {
                    order = new LinkPresetOrder
                    {
                        Items = new List<LinkPresetOrder.Item>()
                    };
                }

                return order;
            }


            /// <summary>
            /// Drops the whole log, so no queued operation remains. Stored presets and the order
            /// are left unchanged.
            /// </summary>
            public ResultInfo ConvertCloudToLocal ()
            {
                ResultInfo ri = THIS.try_transaction_commit(
                (dbc) =>
                {
                    dbc.ExecuteScalar<long>("DELETE FROM LinkPresetLog");

                    return ResultInfo.Ok;
                },
                throwException: false, throwPanic: true);

                return ri;
            }


            /// <summary>
            /// Rebuilds the log from the current data. After clearing the log, each stored preset
            /// becomes an Add row and the order row, if present, becomes a Reorder row. Unlike Add,
            /// each of these rows forms its own request group, so getLogFirst returns them one at a
            /// time: presets first, the order last.
            /// </summary>
            public ResultInfo ConvertLocalToCloud ()
            {
                ResultInfo ri = THIS.try_transaction_commit(
                (dbc) =>
                {
                    // remove logs
                    dbc.ExecuteScalar<long>("DELETE FROM LinkPresetLog");

                    // convert LinkPreset & LinkOrder to LinkPresetLog
                    foreach (dbLinkPreset db_fa in dbc.Table<dbLinkPreset>().Deferred())
                    {
                        dbLinkPresetLog db_log = new dbLinkPresetLog()
                        {
                            guid = db_fa.guid,
                            preset = db_fa.preset,
                            op = (int)LinkPresetOperation.Code.Add,
                            request_id = 0
                        };
                        dbc.Insert(db_log);

                        // The row's own id becomes its request_id, which makes a one-row group.
                        db_log.request_id = db_log.id;
                        dbc.Update(db_log);
                    }

                    dbLinkOrder db_order = dbc.Find<dbLinkOrder>(1);
                    if (db_order != null)
                    {
                        dbLinkPresetLog db_log = new dbLinkPresetLog
                        {
                            order = db_order.order,
                            op = (int)LinkPresetOperation.Code.Reorder,
                            request_id = 0
                        };
                        dbc.Insert(db_log);
                        db_log.request_id = db_log.id;
                        dbc.Update(db_log);
                    }

                    return ResultInfo.Ok;
                },
                throwException: false, throwPanic: true);

                return ri;
            }


            /// <summary>
            /// Stamps the file with this class's ident and version before serializing it, so that
            /// Load can check them.
            /// </summary>
            protected internal static void Save(Stream stream, LinkPresetFile presetsFile)
            {
                presetsFile.Ident = FileIdend;
                presetsFile.VersionMajor = FileVersionMajor;
                presetsFile.VersionMinor = FileVersionMinor;

                LinkPresetFile.Serialize(stream, presetsFile);
            }


            /// <summary>
            /// Accepts a file only if its ident matches, its major version equals FileVersionMajor
            /// and its minor version is not above FileVersionMinor. With the 1.0 constants here, a
            /// 1.0 file loads, while a 1.1 or 2.0 file throws.
            /// </summary>
            protected internal static LinkPresetFile Load(Stream stream)
            {
                LinkPresetFile presets = LinkPresetFile.Deserialize(stream);
                if (presets.Ident != FileIdend)
                    throw new Exception($"Unknown File Ident: {presets.Ident}");
                if (presets.VersionMajor != FileVersionMajor || presets.VersionMinor > FileVersionMinor)
                    throw new Exception($"Unknown File Version: {presets.VersionMajor}.{presets.VersionMinor}");
                
                return presets;
            }


            #region API


            internal bool IsOpen
            {
                get
                {
                    return THIS.IsOpen;
                }
            }


            /// <summary>
            /// Creates the three tables on the given connection, using that connection directly
            /// rather than a transaction helper.
            /// </summary>
            internal void initDB(SQLiteConnection dbc)
            {
                dbc.CreateTable<dbLinkPreset>();
                dbc.CreateTable<dbLinkOrder>();
                dbc.CreateTable<dbLinkPresetLog>();
            }


            /// <summary>
            /// Opening a project resets the same state as closing one: execute_request_id goes back
            /// to 0.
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
            /// Reads the pending group with the lowest request_id other than execute_request_id
            /// into one LinkPresetOperation. The code is set from each row in turn, so the last row
            /// read decides it. Reorder rows fill in_orders, and all other rows add to in_presets.
            /// Returns null when the cache is closed or nothing is pending.
            /// </summary>
            public LinkPresetOperation? getLogFirst ()
            {
                LinkPresetOperation? res = null;

                if (IsOpen)
                {
                    THIS.try_transaction_rollback((dbc) =>
                    {
                        // The EXISTS test guards the MIN query that follows, which would yield
                        // NULL on an empty set.
                        long cnt = dbc.ExecuteScalar<long>(
                            $"SELECT EXISTS(SELECT 1 FROM LinkPresetLog WHERE request_id != {execute_request_id} LIMIT 1)");
                        if (cnt == 1)
                        {
                            int request_id = dbc.ExecuteScalar<int>(
                            $"SELECT MIN(request_id) FROM LinkPresetLog WHERE request_id != {execute_request_id}");

                            res = new LinkPresetOperation();
                            res.db_request_id = request_id;

                            foreach (dbLinkPresetLog db_log in dbc.Table<dbLinkPresetLog>().Where(row => row.request_id == request_id).Deferred())
                            {
                                res.code = (LinkPresetOperation.Code)db_log.op;
                                // A Reorder row without order bytes yields an empty list rather
                                // than null.
                                if (res.code == LinkPresetOperation.Code.Reorder)
                                {
                                    if (db_log.order != null)
                                    {
                                        LinkPresetOrder orders = LinkPresetOrder.Deserialize(db_log.order);
                                        res.in_orders = orders.Items;
                                    }
                                    else
                                    {
                                        res.in_orders = new List<LinkPresetOrder.Item>();
                                    }
                                }
                                else
                                {
                                    if (res.in_presets == null) res.in_presets = new List<LinkPreset>();
                                    // Delete rows carry no preset bytes, so a stub preset holding
                                    // only the guid is built, with update_GUID called on it.
                                    if (db_log.preset != null)
                                    {
                                        res.in_presets.Add(LinkPreset.Deserialize(db_log.preset));
                                    }
                                    else
                                    {
                                        LinkPreset set = new LinkPreset();
                                        set.guid = db_log.guid;
                                        set.update_GUID();
                                        res.in_presets.Add(set);
                                    }
                                }
                            }
                        }

                        return ResultInfo.Ok;
                    },
                    throwException: false);
                }

                return res;
            }

            #endregion API


            #region DB


            /// <summary>
            /// First checks for a pending Add for this guid outside the executing group. Then it
            /// deletes all of that guid's pending rows outside the group, whether Add, Edit or
            /// Delete. Returns whether an Add was found, which Delete uses to skip writing a Delete
            /// row.
            /// </summary>
            bool clearLogDeleted (SQLiteConnection dbc, LinkPreset set)
            {
                bool off = false;

                // This check must run before the DELETE below, which would remove the Add row it
                // looks for.
                off = dbc.ExecuteScalar<long>(
                        "SELECT EXISTS(SELECT 1 FROM LinkPresetLog WHERE guid == ? AND request_id != ? AND op == ? LIMIT 1)",
                        set.guid, execute_request_id, (int)LinkPresetOperation.Code.Add) == 1;

                dbc.ExecuteScalar<long>(
                            "DELETE FROM LinkPresetLog WHERE guid == ? AND request_id != ?",
                            set.guid, execute_request_id);

                return off;
            }


            /// <summary>
            /// Deletes the pending rows of one op code for the guid, leaving the executing group
            /// untouched.
            /// </summary>
            void clearLogChanged (SQLiteConnection dbc, LinkPreset set, LinkPresetOperation.Code code)
            {
                dbc.ExecuteScalar<long>(
                        "DELETE FROM LinkPresetLog WHERE guid == ? AND request_id != ? AND op == ?",
                        set.guid, execute_request_id, (int)code);
            }


            /// <summary>
            /// Removes every pending Reorder row outside the executing group.
            /// </summary>
            void clearLogReorder(SQLiteConnection dbc)
            {
                dbc.ExecuteScalar<long>(
                        $"DELETE FROM LinkPresetLog WHERE request_id != {execute_request_id} AND op == {(int)LinkPresetOperation.Code.Reorder}");
            }


            /// <summary>
            /// Tells whether a log row with this guid and op code exists. By default rows in the
            /// executing group are ignored; with exlude_execute false they count too.
            /// </summary>
            public bool existLog (string guid, LinkPresetOperation.Code code, bool exlude_execute = true)
            {
                bool exist = false;
                THIS.try_transaction_rollback((dbc) =>
                {
                    if (exlude_execute)
                    {
                        exist = dbc.ExecuteScalar<long>(
                                "SELECT EXISTS(SELECT 1 FROM LinkPresetLog WHERE guid == ? AND request_id != ? AND op == ? LIMIT 1)",
                                guid, execute_request_id, (int)code) == 1;
                    }
                    else
                    {
                        exist = dbc.ExecuteScalar<long>(
                                "SELECT EXISTS(SELECT 1 FROM LinkPresetLog WHERE guid == ? AND op == ? LIMIT 1)",
                                guid, (int)code) == 1;
                    }
                    return ResultInfo.Ok;
                },
                throwException: false);

                return exist;
            }


            /// <summary>
            /// Tells whether a Reorder row is pending outside the executing group.
            /// </summary>
            public bool existLogReorder()
            {
                bool exist = false;
                THIS.try_transaction_rollback((dbc) =>
                {
                    exist = dbc.ExecuteScalar<long>(
                        $"SELECT EXISTS(SELECT 1 FROM LinkPresetLog WHERE request_id != {execute_request_id} AND op == {(int)LinkPresetOperation.Code.Reorder} LIMIT 1)") == 1;
                    return ResultInfo.Ok;
                },
                throwException: false);

                return exist;
            }


            /// <summary>
            /// Inserts each preset as a new row and, when logging, an Add row carrying the same
            /// bytes. Add rows are batched under a shared request_id of up to PAGE_SIZE rows, as in
            /// Delete.
            /// </summary>
            public ResultInfo Add (List<LinkPreset> view_fas)
            {
                if (!IsOpen) return new ResultInfo(Result.UnexpectedError, "CacheLinkPresets is closed");

                ResultInfo ri = THIS.try_transaction_commit((dbc) =>
                {
                    long request_id = 0;
                    int cnt = 0;
                    foreach (LinkPreset view_fa in view_fas)
                    {
                        dbLinkPreset db_fa = new dbLinkPreset
                        {
                            guid = view_fa.guid,
                            preset = LinkPreset.SerializeToBytes(view_fa)
                        };

                        dbc.Insert(db_fa);

                        if (THIS.UseLog)
                        {
                            dbLinkPresetLog db_log = new dbLinkPresetLog
                            {
                                guid = db_fa.guid,
                                preset = db_fa.preset,
                                op = (int)LinkPresetOperation.Code.Add,
                                request_id = request_id
                            };
                            dbc.Insert(db_log);
                            // Example with PAGE_SIZE 200 and 450 presets: rows 1 to 200 share row
                            // 1's id, rows 201 to 400 share row 201's id, and rows 401 to 450
                            // share row 401's id, so getLogFirst returns them as three operations.
                            if (request_id == 0)
                            {
                                request_id = db_log.id;
                                db_log.request_id = request_id;
                                dbc.Update(db_log);
                            }

                            if (++cnt >= PAGE_SIZE)
                            {
                                cnt = 0;
                                request_id = 0;
                            }
                        }
                    }
                    return ResultInfo.Ok;
                },
                throwException: false, throwPanic: true);

                return ri;
            }



            /// <summary>
            /// Inserts a preset row and writes no log row. It returns silently when the cache is
            /// closed.
            /// </summary>
            public void EndAdd (LinkPreset out_fa)
            {
                if (!IsOpen) return;

                THIS.try_transaction_commit((dbc) =>
                {
                    dbLinkPreset db_fa = new dbLinkPreset
                    {
                        guid = out_fa.guid,
                        preset = LinkPreset.SerializeToBytes(out_fa)
                    };

                    dbc.Insert(db_fa);

                    return ResultInfo.Ok;
                },
                throwException: false, throwPanic: true);
            }


            /// <summary>
            /// Overwrites each stored preset found by guid with the new serialized bytes and
            /// returns the presets that were found; guids without a row are skipped. When logging
            /// is on and the bytes differ from the old ones, older pending Edit rows for that guid
            /// are removed and one Edit row with its own request id is added. Only the latest edit
            /// then stays queued outside the executing group.
            /// </summary>
            public List<LinkPreset> Change (List<LinkPreset> view_fas)
            {
                List<LinkPreset> changedList = new List<LinkPreset>(view_fas.Count);
                if (!IsOpen) return changedList;


                ResultInfo ri = THIS.try_transaction_commit((dbc) =>
                {
                    foreach (LinkPreset view_fa in view_fas)
                    {
                        dbLinkPreset db_fa_old = dbc.Table<dbLinkPreset>()
                            .Where(row => row.guid == view_fa.guid)
                            .FirstOrDefault()
                        ;
                        dbLinkPreset? db_fa_new = null;
                        
                        if (db_fa_old != null)
                        {
                            // The old bytes are kept before db_fa_new, which is the same object,
                            // is overwritten, so the comparison below sees the previous value.
                            byte[] preset = db_fa_old.preset;

                            db_fa_new = db_fa_old;
                            db_fa_new.preset = LinkPreset.SerializeToBytes(view_fa);
                            dbc.Update(db_fa_new);

                            if (THIS.UseLog)
                            {
                                LinkPreset out_fa = LinkPreset.Deserialize(preset);
                                if (!Utils.IsEquals(db_fa_new.preset, preset))
                                {
                                    // remove logs in other branches!
                                    clearLogChanged(dbc, view_fa, LinkPresetOperation.Code.Edit);

                                    dbLinkPresetLog db_log = new dbLinkPresetLog
                                    {
                                        guid = db_fa_new.guid,
                                        preset = db_fa_new.preset,
                                        op = (int)LinkPresetOperation.Code.Edit,
                                        request_id = 0
                                    };
                                    dbc.Insert(db_log);
                                    db_log.request_id = db_log.id;
                                    dbc.Update(db_log);
                                }
                            }

                            // A found preset is returned even when its bytes did not change.
                            changedList.Add(view_fa);
                        }
                    }

                    // Returns NoChanges only when no guid matched a stored row.
                    return changedList.Count > 0
                        ? ResultInfo.Ok
                        : new ResultInfo(Result.NoChanges)
                    ;
                },
                throwException: false, throwPanic: true);

                return changedList;
            }


            /// <summary>
            /// Replaces the stored preset that matches view_fa's guid with new_fa, copies new_fa
            /// into view_fa as well, and writes no log row. Returns the updated view_fa, or null
            /// when no row matches or the serialized bytes already equal the stored ones.
            /// </summary>
            public LinkPreset? Merge(LinkPreset new_fa, LinkPreset? view_fa)
            {
                ResultInfo ri = THIS.try_transaction_commit((dbc) =>
                {
                    dbLinkPreset? db_fa_old = dbc.Table<dbLinkPreset>()
                        .Where(row => row.guid == view_fa.guid)
                        .FirstOrDefault()
                    ;

                    if (db_fa_old != null)
                    {
                        byte[] preset = LinkPreset.SerializeToBytes(new_fa);
                        // Equality is judged on the serialized bytes, not field by field.
                        bool noChanged = Utils.IsEquals(preset, db_fa_old.preset);
                        if (noChanged)
                        {
                            view_fa = null;
                        }
                        else
                        {
                            view_fa.set(new_fa);
                            db_fa_old.preset = preset;
                            dbc.Update(db_fa_old);
                        }
                    }
                    else
                    {
                        view_fa = null;
                    }

                    return view_fa != null
                        ? ResultInfo.Ok
                        : new ResultInfo(Result.NoChanges)
                    ;
                },
                throwException: false, throwPanic: true);

                return view_fa;
            }


            /// <summary>
            /// Follows the same flow as FavoriteAttribs.Delete. Rows found by guid are removed, and
            /// a pending Add for a guid is dropped together with the delete. Other deletes are
            /// logged in batches of up to PAGE_SIZE rows sharing a request_id, and these Delete
            /// rows carry only the guid.
            /// </summary>
            public ResultInfo Delete(List<LinkPreset> view_fas)
            {
                if (!IsOpen) return new ResultInfo(Result.UnexpectedError, "CacheLinkPresets is closed");

                ResultInfo ri = THIS.try_transaction_commit((dbc) =>
                {
                    long request_id = 0;
                    int cnt = 0;
                    foreach (LinkPreset view_fa in view_fas)
                    {
                        dbLinkPreset db_fa = dbc.Table<dbLinkPreset>()
                            .Where(row => row.guid == view_fa.guid)
                            .FirstOrDefault()
                        ;
                        if (db_fa != null)
                        {
                            dbc.Delete<dbLinkPreset>(db_fa.id);

                            // clearLogDeleted runs first, so pending rows for the guid are cleared
                            // even when UseLog is off.
                            if (!clearLogDeleted(dbc, view_fa) && THIS.UseLog)
                            {
                                dbLinkPresetLog db_log = new dbLinkPresetLog
                                {
                                    guid = db_fa.guid,
                                    op = (int)LinkPresetOperation.Code.Delete,
                                    request_id = request_id
                                };
                                dbc.Insert(db_log);
                                if (request_id == 0)
                                {
                                    request_id = db_log.id;
                                    db_log.request_id = request_id;
                                    dbc.Update(db_log);
                                }

                                if (++cnt >= PAGE_SIZE)
                                {
                                    cnt = 0;
                                    request_id = 0;
                                }
                            }
                        }
                    }
                    return ResultInfo.Ok;
                },
                throwException: false, throwPanic: true);

                return ri;
            }


            /// <summary>
            /// Removes the preset by guid along with its pending log rows outside the executing
            /// group. No Delete row is written.
            /// </summary>
            public void EndDelete(LinkPreset set)
            {
                THIS.try_transaction_commit((dbc) =>
                {
                    clearLogDeleted(dbc, set);
                    dbc.ExecuteScalar<long>(@"DELETE FROM LinkPreset WHERE guid == ?", set.guid);
                    return ResultInfo.Ok;
                },
                throwException: false, throwPanic: true);
            }


            /// <summary>
            /// Stores the link order through reorder. On success, it replaces the pending Reorder
            /// rows with one row holding the stored order.
            /// </summary>
            public bool Reorder(Dictionary<Guid, int> viewMap)
            {
                if (!this.reorder(viewMap)) return false;

                if (THIS.UseLog)
                {
                    THIS.try_transaction_commit((dbc) =>
                    {
                        clearLogReorder(dbc);

                        if (THIS.UseLog)
                        {
                            // Row 1 exists here because reorder has just committed it.
                            dbLinkOrder db_order = dbc.Find<dbLinkOrder>(1);
                            dbLinkPresetLog db_log = new dbLinkPresetLog
                            {
                                order = db_order.order,
                                op = (int)LinkPresetOperation.Code.Reorder,
                                request_id = 0
                            };
                            dbc.Insert(db_log);
                            db_log.request_id = db_log.id;
                            dbc.Update(db_log);
                        }

                        return ResultInfo.Ok;
                    },
                    throwException: false, throwPanic: true);
                }

                return true;
            }


            /// <summary>
            /// Writes the map into order row 1 unless every stored item already has the same Order
            /// for its GUID and the counts match, in which case it returns NoChanges. The result's
            /// IsOk becomes the return value.
            /// </summary>
            bool reorder(Dictionary<Guid, int> map)
            {
                return THIS.try_transaction_commit((dbc) =>
                {
                    dbLinkOrder db_order = dbc.Find<dbLinkOrder>(1);
                    if (db_order != null)
                    {
                        LinkPresetOrder order_old = LinkPresetOrder.Deserialize(db_order.order);
                        if (order_old.Items != null && map.Count == order_old.Items.Count)
                        {
                            bool same = true;
                            foreach (LinkPresetOrder.Item item_old in order_old.Items)
                            {
                                int order_new;
                                if (map.TryGetValue(item_old.GUID, out order_new))
                                {
                                    if (item_old.Order != order_new)
                                    {
                                        same = false;
                                        break;
                                    }
                                }
                                else
                                {
                                    same = false;
                                    break;
                                }
                            }
                            // An identical order skips the write, so Reorder adds no log row.
                            if (same) return new ResultInfo(Result.NoChanges);
                        }
                    }

                    LinkPresetOrder order = new LinkPresetOrder();
                    order.Items = new List<LinkPresetOrder.Item>();

                    foreach (KeyValuePair<Guid, int> kv in map)
                    {
                        LinkPresetOrder.Item order_item = new LinkPresetOrder.Item();
                        order_item.GUID = kv.Key;
                        order_item.Order = kv.Value;
                        order_item.update_guid();
                        order.Items.Add(order_item);
                    }

                    dbLinkOrder db_order_new = new dbLinkOrder
                    {
                        id = 1,
                        order = LinkPresetOrder.SerializeToBytes(order)
                    };
                    // The order is inserted the first time and updated afterwards, which keeps a
                    // single row keyed 1.
                    if (db_order == null) dbc.Insert(db_order_new);
                    else dbc.Update(db_order_new);

                    return ResultInfo.Ok;
                },
                throwException: false, throwPanic: true)
                .IsOk
                ;
            }


            /// <summary>
            /// Applies an order with no log row and no clearing of pending Reorder rows.
            /// </summary>
            public bool EndReorder(Dictionary<Guid, int> map)
            {
                return reorder(map);
            }


            /// <summary>
            /// Deletes every log row in the request group given by op.db_request_id, which
            /// getLogFirst set when it built the operation.
            /// </summary>
            public void RemoveOperation(ResultInfo res, LinkPresetOperation op)
            {
                THIS.try_transaction_commit((dbc) =>
                {
                    dbc.ExecuteScalar<long>(String.Format(@"DELETE FROM LinkPresetLog WHERE request_id == {0}", op.db_request_id));

                    return ResultInfo.Ok;
                },
                throwException: false, throwPanic: true);
            }


            #endregion DB


            /// <summary>
            /// The file ident and version that Save writes and Load checks.
            /// </summary>
            public const string FileIdend = "LinkPreset";
            public const int FileVersionMajor = 1;
            public const int FileVersionMinor = 0;


            /// <summary>
            /// Keeps the owning cache in THIS, through which IsOpen, UseLog and every transaction
            /// are reached.
            /// </summary>
            public LinkPresets (MarkerAPI.Cache cache)
            {
                THIS = cache;
            }
        }
    }
}
