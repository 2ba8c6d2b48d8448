/*
 * Keeps appearance sets in a local SQLite cache and, when THIS.UseLog is set, records changes as
 * dbAppearSetLog rows that are grouped by request_id. Every method runs its database work through
 * THIS.try_transaction_commit with useTransaction set, and finds a set's header row in dbAppearSet
 * by guid, using the same id for its dbAppearSetBody row. Delete, Reorder and SetHome change the
 * local state and add log rows. EndDelete, EndReorder and EndHome apply a final state without
 * adding log rows, and RemoveOperation drops every log row of one request. The display order lives
 * in one serialized dbAppearSetOrder row with id 1, and the home set's guid lives in a
 * ParamAsString row keyed by ParamType.GuidHomeAppearSet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using amazon.lib;

namespace vim
{
    public partial class MarkerAPI
    {
        public partial class Cache
        {
            public partial class AppearSets
            {
                /// <summary>
                /// Keeps the owning cache, whose transaction helper and UseLog flag every method
                /// below goes through.
                /// </summary>
                public AppearSets(Cache cache)
                {
                    THIS = cache;
                }

                /// <summary>
                /// Applies an incoming set over the cached row with the same guid as view_set.
                /// Returns the updated view_set, or null when the merge is skipped, no cached row
                /// exists, or nothing differs.
                /// </summary>
                public AppearSet Merge(AppearSet new_set, AppearSet view_set)
                {
                    // The incoming data is dropped when the view copy is newer and existLog finds
                    // an Edit entry for its guid.
                    if (view_set.updated > new_set.updated &&
                        existLog(view_set.guid, AppearSetOperation.Code.Edit, true)) return null;

                    // The transaction's own result is discarded. The caller learns the outcome
                    // from view_set, which the lambda sets to null on its no-change paths before
                    // it is returned at the end.
                    THIS.try_transaction_commit(dbc =>
                    {
                        dbAppearSet db_row = dbc.Table<dbAppearSet>().Where(row => row.guid == view_set.guid)
                            .FirstOrDefault();
                        if (db_row != null)
                        {
                            var exist_set = AppearSet.FromDbAppearSet(db_row);
                            bool is_data_equal = AppearSet.headerIsEquals(new_set, exist_set, true, true);
                            // The body row is looked up by the header row's id.
                            var body = dbc.Find<dbAppearSetBody>(db_row.id);
                            var body_visual_operations = body.get();
                            // Compares storage hashes through null-conditionals, so two missing
                            // bodies count as equal. For example, a cached hash "a" against an
                            // incoming "b" rewrites both header and body, while equal hashes fall
                            // through to the header-only check.
                            if (body_visual_operations?.storage_hash != new_set.visual_operations?.storage_hash)
                            {
                                view_set.set(new_set);
                                view_set.visual_operations = null;
                                new_set.CopyTo(db_row);
                                if (new_set.visual_operations != null)
                                {
                                    body.set(new_set.visual_operations);
                                    // The body is marked downloaded only when the new visual
                                    // operations name no file.
                                    body.storage_downloaded = string.IsNullOrEmpty(new_set.visual_operations.file_name);
                                }
                                else
                                {
                                    body.set(null);
                                    // With no incoming operations the body is emptied and counted
                                    // as downloaded.
                                    body.storage_downloaded = true;
                                }
                                dbc.Update(db_row);
                                dbc.Update(body);
                            }
                            else if (!is_data_equal)
                            {
                                // Only header fields differ, so the body row is left as it is.
                                view_set.set(new_set);
                                new_set.CopyTo(db_row);
                                dbc.Update(db_row);
                            }
                            else
                            {
                                // Header and body both match, so null reports that nothing
                                // changed.
                                view_set = null;
                            }
                        }
                        else
                        {
                            // No cached row has this guid, so there is nothing to merge into.
                            view_set = null;
                        }

                        return view_set != null ? ResultInfo.Ok : new ResultInfo(Result.NoChanges);
                    }, useTransaction: true);

                    return view_set;
                }

                /// <summary>
                /// Removes the header and body rows of each given set in one transaction. Sets with
                /// no cached row are skipped and get no log entry.
                /// </summary>
                public ResultInfo Delete(List<AppearSet> view_sets)
                {
                    if (!IsOpen)
                        return new ResultInfo(Result.UnexpectedError, "CacheAppearSets is closed");

                    return THIS.try_transaction_commit(dbc =>
                    {
                        // log_last_guid is the request id of the current batch, and 0 means the
                        // next log row starts a new batch. i counts the rows in that batch.
                        long log_last_guid = 0;
                        int i = 0;
                        foreach (var view_set in view_sets)
                        {
                            dbAppearSet db_row = dbc.Table<dbAppearSet>().Where(row => row.guid == view_set.guid).FirstOrDefault();
                            if (db_row != null)
                            {
                                dbc.Delete<dbAppearSet>(db_row.id);
                                dbc.Delete<dbAppearSetBody>(db_row.id);
                                if (THIS.UseLog)
                                {
                                    // A Delete log row is written only when clearLogDeleted
                                    // returns false for this set.
                                    if (!clearLogDeleted(dbc, view_set))
                                    {
                                        dbAppearSetLog log = new dbAppearSetLog();
                                        log.Set(db_row);
                                        log.op = (int)AppearSetOperation.Code.Delete;
                                        // The first row of a batch has no id until it is inserted,
                                        // so it is saved with 0 and then updated to point at
                                        // itself. If PAGE_SIZE were 2, rows with ids 10, 11 and 12
                                        // would get request ids 10, 10 and 12.
                                        log.request_id = log_last_guid;
                                        dbc.Insert(log);
                                        if (log_last_guid == 0)
                                        {
                                            log_last_guid = log.id;
                                            log.request_id = log_last_guid;
                                            dbc.Update(log);
                                        }

                                        ++i;
                                        // After PAGE_SIZE logged rows the batch closes, and the
                                        // next row opens a new one.
                                        if (i >= PAGE_SIZE)
                                        {
                                            i = 0;
                                            log_last_guid = 0;
                                        }
                                    }
                                }
                            }
                        }
                        return ResultInfo.Ok;
                    }, useTransaction: true);
                }

                /// <summary>
                /// Finishes a deletion by calling clearLogDeleted and removing the header and body
                /// rows if they are still there. It adds no log row and does nothing while the
                /// cache is closed.
                /// </summary>
                public void EndDelete(AppearSet view_set)
                {
                    if (!IsOpen)
                        return;
                    THIS.try_transaction_commit(dbc =>
                    {
                        clearLogDeleted(dbc, view_set);
                        dbAppearSet db_row = dbc.Table<dbAppearSet>().Where(row => row.guid == view_set.guid).FirstOrDefault();
                        if (db_row != null)
                        {
                            dbc.Delete<dbAppearSet>(db_row.id);
                            dbc.Delete<dbAppearSetBody>(db_row.id);
                        }
                        return ResultInfo.Ok;
                    }, useTransaction: true);
                }

                /// <summary>
                /// Deletes every log row whose request_id equals op.db_request_id, so a whole
                /// Delete batch goes at once. The matching body log rows share those ids.
                /// </summary>
                public void RemoveOperation(ResultInfo res, AppearSetOperation op)
                {
                    THIS.try_transaction_commit(dbc =>
                    {
                        var rows = dbc.Table<dbAppearSetLog>().Where(row => row.request_id == op.db_request_id);
                        foreach (var row in rows)
                        {
                            dbc.Delete<dbAppearSetLog>(row.id);
                            dbc.Delete<dbAppearSetBodyLog>(row.id);
                        }

                        return ResultInfo.Ok;
                    }, useTransaction: true);
                }

                /// <summary>
                /// Returns false when reorder does not report IsOk. Otherwise, with logging on, it
                /// replaces earlier reorder entries with one Reorder log row holding the order just
                /// stored. It returns true whatever the logging transaction returns.
                /// </summary>
                public bool Reorder(Dictionary<Guid, int> viewMap)
                {
                    if (!reorder(viewMap))
                        return false;

                    if (THIS.UseLog)
                    {
                        THIS.try_transaction_commit(dbc =>
                        {
                            clearLogReorder(dbc);
                            if (THIS.UseLog)
                            {
                                // Reads the id-1 row that reorder has just written.
                                var row = dbc.Find<dbAppearSetOrder>(1);
                                var db_log = new dbAppearSetLog()
                                {
                                    order = row.order,
                                    op = (int)AppearSetOperation.Code.Reorder,
                                    request_id = 0,
                                };
                                dbc.Insert(db_log);
                                // The log row becomes its own request, using the id given at
                                // insert.
                                db_log.request_id = db_log.id;
                                dbc.Update(db_log);
                            }

                            return ResultInfo.Ok;
                        }, useTransaction: true);
                    }

                    return true;
                }

                /// <summary>
                /// Stores the map as the single order row unless it matches the stored order. A
                /// match needs the same number of items and every stored item's GUID present with
                /// the same Order. For example, stored {A:0, B:1} against map {A:0, B:1} gives
                /// NoChanges and writes nothing, while {A:1, B:0} rewrites the row.
                /// </summary>
                private bool reorder(Dictionary<Guid, int> map)
                {
                    return THIS.try_transaction_commit(dbc =>
                    {
                        var row = dbc.Find<dbAppearSetOrder>(1);
                        AppearSetOrder cache_order;
                        if (row != null)
                        {
                            var exit_order = AppearSetOrder.Deserialize(row.order);
                            // When Items is null or the counts differ, the comparison is skipped
                            // and the order is rewritten.
                            if (exit_order.Items != null && map.Count == exit_order.Items.Count)
                            {
                                bool equals = true;
                                foreach (var order in exit_order.Items)
                                {
                                    if (map.TryGetValue(order.GUID, out int value))
                                    {
                                        if (order.Order != value)
                                        {
                                            equals = false;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        equals = false;
                                        break;
                                    }
                                }
                                if (equals)
                                    return new ResultInfo(Result.NoChanges);
                            }
                        }

                        cache_order =
                            new AppearSetOrder()
                        {
                            Items = new List<AppearSetOrder.Item>()
                        };
                        foreach (var kv in map)
                        {
                            var addOrder = new AppearSetOrder.Item()
                            {
                                GUID = kv.Key,
                                Order = kv.Value
                            };
                            addOrder.update_guid();
                            cache_order.Items.Add(addOrder);
                        }

                        // The order table holds just one row, always with id 1.
                        var db =
                            new dbAppearSetOrder()
                            {
                                id = 1,
                                order = AppearSetOrder.SerializeToBytes(cache_order),
                            };

                        // The row is inserted on the first write and updated after that.
                        if (row == null)
                            dbc.Insert(db);
                        else
                            dbc.Update(db);

                        return ResultInfo.Ok;
                    }, useTransaction: true).IsOk;
                }

                /// <summary>
                /// Applies a final order with the same comparison and write as reorder, but adds no
                /// log row.
                /// </summary>
                public bool EndReorder(Dictionary<Guid, int> map)
                {
                    return reorder(map);
                }

                /// <summary>
                /// Stores the home set's guid, where Guid.Empty is stored as null to mean no home.
                /// With logging on, it clears earlier home entries and logs one Home row that is
                /// its own request.
                /// </summary>
                public ResultInfo SetHome(Guid home)
                {
                    if (!IsOpen)
                        return new ResultInfo(Result.UnexpectedError, "CacheAppearSets is closed");

                    return THIS.try_transaction_commit(dbc =>
                    {
                        string home_guid = home.ToString();
                        if (home == Guid.Empty)
                            home_guid = null;

                        dbc.Update(new ParamAsString { id = (int)ParamType.GuidHomeAppearSet, value = home_guid });

                        if (THIS.UseLog)
                        {
                            clearLogHome(dbc);
                            var db_log = new dbAppearSetLog()
                            {
                                op = (int)AppearSetOperation.Code.Home,
                                home = home_guid,
                                request_id = 0
                            };
                            dbc.Insert(db_log);
                            db_log.request_id = db_log.id;
                            dbc.Update(db_log);
                        }

                        return ResultInfo.Ok;
                    }, useTransaction: true);
                }

                /// <summary>
                /// Writes the given string as the home guid unchanged, with no Guid.Empty check and
                /// no log row.
                /// </summary>
                public void EndHome(string home_guid)
                {
                    if (!IsOpen)
                        return;
                    THIS.try_transaction_commit(dbc =>
                    {
                        dbc.Update(new ParamAsString { id = (int)ParamType.GuidHomeAppearSet, value = home_guid });
                        return ResultInfo.Ok;
                    }, useTransaction: true);
                }
            }
        }
    }
}
