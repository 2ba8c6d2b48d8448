/*
 * Reads and searches user attribute values stored per evvirel id in per-attribute SQLite tables,
 * and moves locally edited values between a separate edit database and content files. Numeric
 * values are kept as a raw long in an RV table, while string and binary values sit in a paired
 * value table that the RV row points to by value_id. Edits are committed in two steps. CommitBegin
 * copies the edit tables into a new content database and records its uuid in props row 1.
 * CommitEnd then either adopts that uuid as the cached content in row 2 and deletes the edit data,
 * or clears row 1 and removes the content. Update, CloudToLocal, LocalToCloud and deleteEditProps
 * reconcile, rebuild or remove that edit state through the shared sqlc connection, with the main
 * steps wrapped in try_transaction or try_transaction_commit.
 */
using System;
using SQLite;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using amazon.lib;
using static ralveto.Storage;
using ralveto.db;
using vim;
using System.Linq;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;


namespace ralveto 
{
    public partial class Project : IDisposable
    {
        public partial class Props5 
        {
            public partial class DBConnection : IEntitiesFactory, IDisposable
            {
                /// <summary>
                /// Collects the distinct stored values of the given attributes that match
                /// substring, adding each to res_map at most once per key in check_map. check_map
                /// is a ConcurrentDictionary and res_map is locked on each add, so several calls
                /// can share both maps. A key already present from an earlier call or attribute is
                /// skipped. Returns Ok without touching the maps when no user props exist, attribs
                /// is null or empty, or the value type has no case below.
                /// </summary>
                public ResultInfo GetUserAttribValuesContains(
                    List<UserAttrib> attribs,
                    string substring,
                    Func<AttribBase.ValueType, DoubleLongUnion, string> format,
                    ConcurrentDictionary<long, long> check_map,
                    SortedList<Value, long> res_map)
                {
                    if (!isExistUserProps)
                        return ResultInfo.Ok;
                    return try_transaction(_sqlc =>
                    {
                        if (attribs != null && attribs.Count > 0)
                        {
                            // The value type of the first attribute picks the branch for the whole
                            // list, so every attribute passed in is read as that type.
                            var user_attrib_type = attribs[0].value_type_enum;

                            switch (user_attrib_type)
                            {
                                case AttribBase.ValueType.Bool:
                                    {
                                        // Maps substring to the stored flag: "true" or "false" in
                                        // any case, or "1" or "0". Any other text leaves b at 0,
                                        // so for example "yes" matches the rows holding false.
                                        int b = 0;
                                        if (0 == string.Compare("true", substring, StringComparison.InvariantCultureIgnoreCase))
                                            b = 1;
                                        else if (0 == string.Compare("false", substring, StringComparison.InvariantCultureIgnoreCase))
                                            b = 0;
                                        else if ("0" == substring)
                                            b = 0;
                                        else if ("1" == substring)
                                            b = 1;

                                        foreach (var _user_attrib in attribs)
                                        {
                                            string table_name, table_name_value;
                                            if (!getTableName(_user_attrib, out table_name, out table_name_value))
                                                continue;
                                            // b can only be 0 or 1, so putting it straight into
                                            // the SQL text gives an exact match on the stored flag
                                            // rather than a substring test.
                                            var request = $"SELECT DISTINCT rv.value_id AS value_id FROM {table_name} rv WHERE value_id == {b}";
                                            foreach (UserValue uv in sqlc.DeferredQuery<UserValue>(request))
                                            {
                                                // The break only leaves the row loop; the foreach
                                                // over attribs goes on and runs the next table's
                                                // query.
                                                if (IsRequestInterrupt)
                                                    break;
                                                var _value_id = uv.value_id;
                                                // For bool the deduplication key is the raw flag, so
                                                // across several attributes a true value is added
                                                // once.
                                                if (check_map.TryAdd(_value_id, _value_id))
                                                {
                                                    lock (res_map)
                                                    {
                                                        res_map.Add(new Value(user_attrib_type, uv.value_id), _value_id);
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    }
                                case AttribBase.ValueType.Int64:
                                    {
                                        foreach (var _user_attrib in attribs)
                                        {
                                            string table_name, table_name_value;
                                            if (!getTableName(_user_attrib, out table_name, out table_name_value))
                                                continue;
                                            // The substring match is done inside SQLite by the
                                            // Contains function, with substring bound as the ?
                                            // parameter.
                                            string request = $"SELECT DISTINCT rv.value_id AS value_id FROM {table_name} rv WHERE Contains(value_id, ?) == 1";
                                            foreach (UserValue uv in sqlc.DeferredQuery<UserValue>(request, substring))
                                            {
                                                if (IsRequestInterrupt)
                                                    break;
                                                var _value_id = uv.value_id;
                                                if (check_map.TryAdd(_value_id, _value_id))
                                                {
                                                    lock (res_map)
                                                    {
                                                        res_map.Add(new Value(user_attrib_type, uv.value_id), _value_id);
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    }
                                case AttribBase.ValueType.DateTime:
                                    {
                                        foreach (var _user_attrib in attribs)
                                        {
                                            string table_name, table_name_value;
                                            if (!getTableName(_user_attrib, out table_name, out table_name_value))
                                                continue;
                                            // No filter is applied in SQL here; every distinct
                                            // value is read and then filtered on its formatted
                                            // text below.
                                            var request = "SELECT DISTINCT rv.value_id AS value_id FROM " + table_name + " rv";
                                            foreach (UserValue uv in sqlc.DeferredQuery<UserValue>(request))
                                            {
                                                if (IsRequestInterrupt)
                                                    break;
                                                DoubleLongUnion val = new DoubleLongUnion { Long = uv.value_id };
                                                long _value_id = uv.value_id;
                                                // With format null there is no filter: every
                                                // distinct value is added and keyed by its raw long.
                                                // With a formatter, a value is kept only if its text
                                                // contains substring ignoring case, and the key
                                                // becomes the hash of that text. Two raw values that
                                                // format to the same text are therefore added once.
                                                if (format != null)
                                                {
                                                    string value = format(user_attrib_type, val);
                                                    if (value.IndexOf(substring, StringComparison.InvariantCultureIgnoreCase) < 0)
                                                        continue;
                                                    _value_id = (long)vim.Hash.Long(value);
                                                }
                                                if (check_map.TryAdd(_value_id, _value_id))
                                                {
                                                    lock (res_map)
                                                    {
                                                        res_map.Add(new Value(user_attrib_type, uv.value_id), _value_id);
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    }
                                // All five double kinds share one path; they differ only in the
                                // value type passed to format and to Value.
                                case AttribBase.ValueType.Double:
                                case AttribBase.ValueType.DoubleLength:
                                case AttribBase.ValueType.DoubleArea:
                                case AttribBase.ValueType.DoubleVolume:
                                case AttribBase.ValueType.DoubleAngle:
                                    {
                                        foreach (var _user_attrib in attribs)
                                        {
                                            string table_name, table_name_value;
                                            if (!getTableName(_user_attrib, out table_name, out table_name_value))
                                                continue;
                                            var request = "SELECT DISTINCT rv.value_id AS value_id FROM " + table_name + " rv";
                                            foreach (UserValue uv in sqlc.DeferredQuery<UserValue>(request))
                                            {
                                                if (IsRequestInterrupt)
                                                    break;
                                                // The stored long is turned into a double through
                                                // DoubleLongUnion before formatting, because the RV
                                                // table keeps doubles in the long value_id column.
                                                DoubleLongUnion val = new DoubleLongUnion { Long = uv.value_id };
                                                long _value_id = uv.value_id;
                                                if (format != null)
                                                {
                                                    string value = format(user_attrib_type, val);
                                                    if (value.IndexOf(substring, StringComparison.InvariantCultureIgnoreCase) < 0)
                                                        continue;
                                                    _value_id = (long)vim.Hash.Long(value);
                                                }
                                                if (check_map.TryAdd(_value_id, _value_id))
                                                {
                                                    lock (res_map)
                                                    {
                                                        // Unlike the DateTime branch, the Value holds
                                                        // val.Double rather than the raw long, while the key
                                                        // is still the raw long when format is null.
                                                        res_map.Add(new Value(user_attrib_type, val.Double), _value_id);
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    }
                                case AttribBase.ValueType.IdentifierString:
                                case AttribBase.ValueType.DisplayString:
                                    {
                                        // The search text goes through the transliterator before
                                        // being bound to ContainsC. The reassignment changes only
                                        // this method's parameter, so the caller's string is
                                        // untouched.
                                        substring = Search.icuTransliterator.C(substring);
                                        foreach (var _user_attrib in attribs)
                                        {
                                            string table_name, table_name_value;
                                            if (!getTableName(_user_attrib, out table_name, out table_name_value))
                                                continue;
                                            // Joins each RV row to its value table row, so the
                                            // text itself is returned and matched by ContainsC
                                            // inside SQLite.
                                            var request = "SELECT DISTINCT rv.value_id AS id, v.value as value FROM " + table_name +
                                                          " rv INNER JOIN " + table_name_value + " v ON v.id == rv.value_id WHERE ContainsC(v.value, ?) == 1";
                                            foreach (ValueString vs in sqlc.DeferredQuery<ValueString>(request, substring))
                                            {
                                                if (IsRequestInterrupt)
                                                    break;
                                                // The key is the hash of the text, so the same text
                                                // stored under different value ids, or in several
                                                // attributes' tables, is added once.
                                                long _value_id = (long)vim.Hash.Long(vs.value);
                                                if (check_map.TryAdd(_value_id, _value_id))
                                                {
                                                    lock (res_map)
                                                    {
                                                        res_map.Add(new Value(user_attrib_type, vs.value), _value_id);
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    }
                            }
                        }

                        // An interrupted search also ends here with Ok and whatever entries were
                        // added before the interrupt.
                        return ResultInfo.Ok;
                    }
                    );
                }

                /// <summary>
                /// Reads the one value of attrib for evvirel_id. value_id gets the raw long for
                /// number types and the value table row id for String, Text and Blob. Returns null
                /// with value_id 0 when no row exists or the type is not handled.
                /// </summary>
                Value GetValue(long evvirel_id, UserAttrib attrib, out long value_id)
                {
                    value_id = 0;
                    switch (attrib.value_type_enum)
                    {
                        case AttribBase.ValueType.Int64:
                        case AttribBase.ValueType.Bool:
                        case AttribBase.ValueType.DateTime:
                        {
                            // The query built by makeRequestValueLong takes evvirel_id as its
                            // only parameter; only the first row is used.
                            var uv = sqlc.QueryWith<UserValue>(makeRequestValueLong(attrib), false)
                                .With(evvirel_id).FirstOrDefault();
                            if (uv != null)
                            {
                                value_id = uv.value_id;
                                return new Value(attrib.value_type_enum, uv.value_id);
                            }
                            break;
                        }
                        case AttribBase.ValueType.Double:
                        case AttribBase.ValueType.DoubleLength:
                        case AttribBase.ValueType.DoubleArea:
                        case AttribBase.ValueType.DoubleVolume:
                        case AttribBase.ValueType.DoubleAngle:
                        {
                            // This is the same query as the case above. The stored long is read
                            // back as a double through DoubleLongUnion, and value_id keeps the raw
                            // long.
                            var uv = sqlc.QueryWith<UserValue>(makeRequestValueLong(attrib), false)
                                .With(evvirel_id).FirstOrDefault();
                            if (uv != null)
                            {
                                value_id = uv.value_id;
                                var double_value = new DoubleLongUnion { Long = uv.value_id };
                                return new Value(attrib.value_type_enum, double_value.Double);
                            }
                            break;
                        }
                        case AttribBase.ValueType.IdentifierString:
                        case AttribBase.ValueType.DisplayString:
                        {
                            // String values use the same request builder as Binary and are mapped
                            // to ValueString instead of ValueBlob. value_id then receives the
                            // value table row id, not the text.
                            var vs = sqlc.QueryWith<ValueString>(makeRequestValueBlob(attrib), false)
                                .With(evvirel_id).FirstOrDefault();
                            if (vs != null)
                            {
                                value_id = vs.id;
                                return new Value(attrib.value_type_enum, vs.value);
                            }
                            break;
                        }
                        case AttribBase.ValueType.Binary:
                        {
                            var vb = sqlc.QueryWith<ValueBlob>(makeRequestValueBlob(attrib), false)
                                .With(evvirel_id).FirstOrDefault();
                            if (vb != null)
                            {
                                value_id = vb.id;
                                return new Value(attrib.value_type_enum, vb.value);
                            }
                            break;
                        }
                    }
                    return null;
                }

                /// <summary>
                /// Adds to lst the values of every attrib in userAttribSheme that the cache map
                /// also knows. Attribs with no value for this evvirel_id are left out.
                /// </summary>
                void getUserAttribValues(long evvirel_id, List<AttribValue> lst)
                {
                    // Leaves lst unchanged when user props do not exist or the attribute cache map
                    // cannot be read; no error reaches the caller.
                    if (!isExistUserProps)
                        return;
                    if (!project.UserProps.GetCacheMap(out var mapAttribs) .IsOk)
                        return;

                    // The ResultInfo of the transaction is dropped, so a failure shows only as
                    // fewer entries in lst.
                    try_transaction(_sqlc =>
                    {
                        // Only attributes present both in userAttribSheme and in the cache map are
                        // read. getTableName serves as a check that the attribute has tables, and
                        // the names it returns are unused here.
                        foreach (var user_attrib_id in userAttribSheme.Keys)
                        {
                            if (mapAttribs.TryGetValue(user_attrib_id, out var attrib))
                            {
                                string table_name, table_name_value;
                                if (!getTableName(attrib, out table_name, out table_name_value))
                                    continue;
                                // Each attribute costs one query through GetValue, in the order of
                                // userAttribSheme's keys.
                                var value = GetValue(evvirel_id, attrib, out var value_id);
                                if (value != null)
                                    lst.Add(new AttribValue(attrib, value));
                            }
                        }
                        return ResultInfo.Ok;
                    }
                    );
                }

                /// <summary>
                /// Returns the value of user_attrib for one entity. It returns null when the
                /// connection is closed, the entity carries another factory id, the attribute
                /// cannot be resolved or has no tables, or the entity has no row.
                /// </summary>
                public Value GetValue(EntityID entity, UserAttrib user_attrib)
                {
                    if (!IsOpen)
                        return null;
                    if (entities_factory_id != entity.FactoryId)
                        return null;
                    // An attrib with id 0 is looked up through UserProps.getAttribs, and the first
                    // match replaces it; any further matches are ignored.
                    if (user_attrib.id == 0)
                    {
                        var finds = project.UserProps.getAttribs(user_attrib, 0, true);
                        if (finds == null || finds.Count == 0)
                            return null;
                        user_attrib = finds[0];
                    }
                    // result is written from inside the transaction callback, so it stays null if
                    // the callback returns early or the transaction fails.
                    Value result = null;
                    try_transaction(_sqlc =>
                    {
                        if (!getTableName(user_attrib, out var table_name, out var table_name_value))
                            return ResultInfo.Ok;
                        var evvirel_id = GetEvvirelIdByEntityId(entity);
                        // A evvirel id of 0 means the entity has no row, so there is no value to
                        // return.
                        if (evvirel_id == 0)
                            return ResultInfo.Ok;
                        result = GetValue(evvirel_id, user_attrib, out _);
                        return ResultInfo.Ok;
                    }
                    );
                    return result;
                }

                /// <summary>
                /// Works like the entity overload, but takes the evvirel id directly, so it skips
                /// both the factory check and the lookup from entity to evvirel id.
                /// </summary>
                public Value GetValueByEvvirelId(long evvirel_id, UserAttrib user_attrib)
                {
                    if (!IsOpen)
                        return null;
                    if (user_attrib.id == 0)
                    {
                        var finds = project.UserProps.getAttribs(user_attrib, 0, true);
                        if (finds == null || finds.Count == 0)
                            return null;
                        user_attrib = finds[0];
                    }
                    Value result = null;
                    try_transaction(_sqlc =>
                    {
                        if (!getTableName(user_attrib, out var table_name, out var table_name_value))
                            return ResultInfo.Ok;
                        result = GetValue(evvirel_id, user_attrib, out _);
                        return ResultInfo.Ok;
                    }
                    );
                    return result;
                }

                /// <summary>
                /// Fills result with evvirel_id and text for every row of a String or Text attrib.
                /// Other types give WrongParameters. An unknown attrib or a missing table gives Ok
                /// with result left unchanged.
                /// </summary>
                public ResultInfo GetAllRows(UserAttrib user_attrib, AttribBase.FlagsEnum flags, Dictionary<long, string> result)
                {
                    // Unlike the value lookups above, a closed connection is reported here as
                    // UnexpectedError rather than as a null result.
                    if (!IsOpen)
                        return new ResultInfo(Result.UnexpectedError);
                    // The type is checked before any id-0 lookup, so this check uses the type on
                    // the attrib as passed in.
                    switch (user_attrib.value_type_enum)
                    {
                        case AttribBase.ValueType.IdentifierString:
                        case AttribBase.ValueType.DisplayString: break;
                        default:
                            return new ResultInfo(Result.WrongParameters);
                    }
                    if (user_attrib.id == 0)
                    {
                        // flags narrows the id-0 lookup, where the value lookups above pass 0.
                        var finds = project.UserProps.getAttribs(user_attrib, (int)flags, true);
                        if (finds == null || finds.Count == 0)
                            return ResultInfo.Ok;
                        user_attrib = finds[0];
                    }
                    return try_transaction(_sqlc =>
                    {
                        string table_name, table_name_value;
                        if (!getTableName(user_attrib, out table_name, out table_name_value))
                            return ResultInfo.Ok;
                        // Example: two RV rows, evvirel 5 and evvirel 7, both with value_id 9,
                        // join to value row 9, so result maps both 5 and 7 to the same text.
                        var request = "SELECT rv.evvirel_id AS evvirel_id, v.value AS value" +
                                      " FROM " + table_name + " AS rv INNER JOIN " + table_name_value + " v ON v.id == rv.value_id";
                        foreach (var v in sqlc.DeferredQuery<UserValueString>(request))
                        {
                            // The indexer overwrites, so if a evvirel_id occurs twice the last
                            // row read wins.
                            result[v.evvirel_id] = v.value;
                        }
                        return ResultInfo.Ok;
                    }
                    );
                }

                /// <summary>
                /// Drops the RV and Value tables of every round that getRvTables reports under
                /// editShemeName. IF EXISTS lets a round without one of the two tables pass without
                /// error, and a null list drops nothing.
                /// </summary>
                void dropEditTables(SQLite.SQLiteConnection sqlc)
                {
                    var rounds = getRvTables(sqlc, editShemeName);
                    if (rounds != null)
                    {
                        foreach (var round in rounds)
                        {
                            string table_id_str = round.ToString();
                            // Example: for round 12 the tables dropped are editShemeName followed
                            // by RV12, and editShemeName followed by Value12.
                            sqlc.Execute("DROP TABLE IF EXISTS " + editShemeName + "RV" + table_id_str);
                            sqlc.Execute("DROP TABLE IF EXISTS " + editShemeName + "Value" + table_id_str);
                        }
                    }
                }

                /// <summary>
                /// Brings the edit database in line with the current user props content uuid and
                /// rebuilds the attribute scheme; non-viewer branches return Ok without any work.
                /// Props row 1 holds the uuid written by a pending commit, and row 2 holds the
                /// content uuid the cached tables were built for. keepEdit true keeps the edit file
                /// even when this call finds it holds no edits.
                /// </summary>
                ResultInfo Update(bool keepEdit = false)
                {
                    if (project.currentProjectRev.branch_type != ProjectBranchType.viewer)
                        return ResultInfo.Ok;
                    // With no edit database or no user content there is nothing to reconcile, so
                    // only the scheme is filled.
                    if (!isExistEdit || !isExistUserContent)
                        return try_transaction(sqlc =>
                        {
                            fillUserAttribSheme(sqlc, true);
                            return ResultInfo.Ok;
                        }
                        );
                    bool tryEditDelete = false;
                    var contentUUID = files.UserPropsUUID;
                    var r = try_transaction_commit(_sqlc =>
                    {
                        // Find by key 1 gives null when the row is missing, and ?.prop turns that
                        // into a null uuid, which is handled the same as an empty one.
                        var contentUUIDCurrent = sqlc.Find<DbStorageProp>(1)?.prop;
                        if (!string.IsNullOrEmpty(contentUUIDCurrent))
                        {
                            // A set row 1 means a commit was started. That commit counts as
                            // finished when its uuid equals the current content or files still
                            // holds that content. If the content is gone, isCancel stays false and
                            // the steps further down run instead.
                            var isCancel = string.Equals(contentUUIDCurrent, contentUUID);
                            if (!isCancel)
                            {
                                var r1 = files.isExistContent(contentUUIDCurrent, out isCancel);
                                if (!r1.IsOk)
                                    return r1;
                            }
                            // The finished commit already holds the edits, so row 2 takes the
                            // current uuid, the Log and edit tables are cleared, the scheme is
                            // rebuilt, and the edit file is marked for deletion.
                            if (isCancel)
                            {
                                sqlc.InsertOrReplace(new DbStorageProp { id = 1 }); // сбросить отметку ~ локально нет правок
                                sqlc.InsertOrReplace(new DbStorageProp { id = 2, prop = contentUUID });
                                sqlc.Execute("DELETE FROM " + editShemeName + "Log");
                                dropEditTables(sqlc);
                                fillUserAttribSheme(sqlc, false);
                                tryEditDelete = true;
                                return ResultInfo.Ok;
                            }
                        }
                        // uuid существующего контента равен текущему контенту?
                        var uuidCache = sqlc.Find<DbStorageProp>(2)?.prop;
                        // When row 2 matches the current content, the cached tables are still
                        // valid. The file is marked for deletion only if the Log is empty, and
                        // NoChanges is turned into Ok once the transaction returns.
                        if (string.Equals(contentUUID, uuidCache))
                        {
                            fillUserAttribSheme(sqlc, true);
                            if (sqlc.ExecuteScalar<int>("SELECT COUNT(*) FROM " + editShemeName + "Log") == 0)
                                tryEditDelete = true;
                            return new ResultInfo(Result.NoChanges);
                        }
                        // иначе очистить старую базу и 
                        // убрать контент, если он есть
                        dropEditTables(sqlc);
                        // создать кешируемую базу
                        fillUserAttribSheme(sqlc, false);
                        // применить изменения если они есть
                        if (sqlc.ExecuteScalar<int>("SELECT COUNT(*) FROM " + editShemeName + "Log") == 0)
                        {
                            // An empty Log means the rebuilt tables need nothing reapplied, so row
                            // 2 is left unchanged and the edit file is marked for deletion.
                            tryEditDelete = true;
                        }
                        else
                        {
                            sqlc.InsertOrReplace(new DbStorageProp { id = 2, prop = contentUUID }); // закешированная версия user props - контент
                        }
                        // applyLog runs on the tables just rebuilt, and its result becomes the
                        // transaction's result.
                        return applyLog(sqlc);
                    }
                    );
                    if (r.res == Result.NoChanges)
                        r = ResultInfo.Ok;
                    // tryEditDelete is set only inside the callback, so it is read here after the
                    // transaction has returned.
                    if (tryEditDelete && !keepEdit)
                    {
                        try
                        {
                            // When isUserOnly is set the whole connection is closed; otherwise
                            // only the database attached as edit is detached, so its file can be
                            // deleted.
                            if (isUserOnly)
                            {
                                close();
                            }
                            else
                            {
                                sqlc.Execute("DETACH DATABASE edit");
                            }
                            // Any exception is swallowed. If it happens before this line,
                            // isExistEdit stays true. If File.Delete throws, the flag is already
                            // false even though the file remains.
                            isExistEdit = false;
                            File.Delete(files.EditFullPath);
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                    return r;
                }

                /// <summary>
                /// First half of a commit: copies the edit tables into a new content database and
                /// registers it with files, leaving the edit data in place until CommitEnd. Returns
                /// Ok without doing anything when there is no edit database or its Log is empty.
                /// </summary>
                internal ResultInfo CommitBegin()
                {
                    if (!isExistEdit)
                        return ResultInfo.Ok; // нет никаких изменений
                    int log_count = 0;
                    {
                        var r = try_transaction(_sqlc =>
                        {
                            // Only the Log row count is needed; the transaction result is checked
                            // so that a failed count stops the commit.
                            log_count = sqlc.ExecuteScalar<int>("SELECT COUNT(*) FROM " + editShemeName + "Log");
                            return ResultInfo.Ok;
                        }
                        );
                        if (!r.IsOk)
                            return r;
                    }
                    if (log_count == 0)
                        return ResultInfo.Ok; // нет никаких изменений

                    Dictionary<long, UserAttrib> mapAttribs;
                    {
                        // The cache map supplies the UserAttrib for each id in userAttribSheme,
                        // and ids it lacks are skipped during the copy.
                        var r = project.UserProps.GetCacheMap(out mapAttribs);
                        if (!r.IsOk)
                            return r;
                    }

                    // создаём контент в оригинальной схеме
                    var content_uuid = Guid.NewGuid().ToString("N");
                    // Example: Guid.ToString("N") gives 32 hex digits with no dashes, so
                    // content_name is those digits plus ".db", placed where
                    // files.GetUserPropsFullPath points.
                    var content_name = content_uuid + ".db";
                    var content_path = files.GetUserPropsFullPath(content_name);
                    try
                    {
                        Utils.EnsureDirectory(content_path);
                        // The file is created and given its schema by UserProperties.InitDB on a
                        // short-lived connection, which is disposed before the file is attached
                        // below.
                        using (var db_content = new SQLite.SQLiteConnection(content_path))
                        {
                            UserProperties.InitDB(db_content);
                        }
                    }
                    catch (Exception ex) 
                    {
                        Log.Write(ex.ToString());
                        return ResultInfo.FromException(ex);
                    }

                    try
                    {
                        // Attaching as new_content lets one INSERT ... SELECT per table copy data
                        // across files on the main connection. The alias is fixed, so no other
                        // database of that name may already be attached.
                        sqlc.Execute("ATTACH DATABASE ? AS new_content", content_path);
                    } 
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                        return new ResultInfo(Result.UnexpectedError, ex.Message, ex);
                    }

                    {
                        var r = try_transaction_commit(sqlc => {

                            string db_content_name = "new_content.";

                            // For each attribute in both userAttribSheme and the cache map, an RV
                            // table named by getUserTableRVName for its id is created in
                            // new_content and filled from the edit table. The value table is
                            // copied as well when IsNeddedValueTable is set.
                            foreach (var user_attrib_id in userAttribSheme.Keys)
                            {
                                if (!mapAttribs.TryGetValue(user_attrib_id, out var attrib))
                                    continue;

                                if (!getTableName(attrib, out var table_name, out var table_name_value))
                                    continue;

                                var attrib_id_str = attrib.id.ToString();
                                string db_table_name = db_content_name + getUserTableRVName(attrib_id_str);
                                createUserTableRV(sqlc, db_table_name);
                                // SELECT * inserts by column position, so the table made by
                                // createUserTableRV must list its columns in the same order as the
                                // edit table.
                                sqlc.Execute("INSERT INTO " + db_table_name +
                                             " SELECT * FROM " + table_name);

                                if (attrib.IsNeddedValueTable)
                                {
                                    string db_table_name_value = db_content_name + getUserTableValueName(attrib_id_str);
                                    createUserTableValue(sqlc, db_table_name_value);
                                    sqlc.Execute("INSERT INTO " + db_table_name_value +
                                                 " SELECT * FROM " + table_name_value);
                                }
                            }
                            
                            // отметит новой версией в бд контента
                            sqlc.InsertOrReplace(new DbStorageProp { id = 1, prop = content_uuid });

                            // The row 1 written just above is what CommitEnd and Update later read
                            // back as the uuid of the pending commit.
                            return ResultInfo.Ok;
                        }
                        );
                        try
                        {
                            // Detach runs whatever the copy returned, and its failure is only
                            // logged, so r alone decides the result.
                            sqlc.Execute("DETACH DATABASE new_content");
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex.ToString());
                        }

                        // The new content is registered with files only after a successful copy.
                        if (r.IsOk)
                            r = files.InsertUserContent(content_uuid, content_name);

                        return r;
                    }
                }

                /// <summary>
                /// Second half of a commit; ok tells whether the content made by CommitBegin was
                /// accepted. Both paths return NoChanges when row 1 holds no uuid, meaning no
                /// commit is pending.
                /// </summary>
                internal ResultInfo CommitEnd(bool ok)
                {
                    if (ok)
                    {
                        // On success the pending uuid moves from row 1 to row 2 as the cached
                        // content. The Log and edit tables are removed because their data now
                        // lives in that content.
                        var r = try_transaction_commit(sqlc =>
                        {
                            var content_uuid = sqlc.Find<DbStorageProp>(1)?.prop;
                            if (string.IsNullOrEmpty(content_uuid))
                                return new ResultInfo(Result.NoChanges);

                            sqlc.InsertOrReplace(new DbStorageProp { id = 1 });
                            sqlc.InsertOrReplace(new DbStorageProp { id = 2, prop = content_uuid });
                            sqlc.Execute("DELETE FROM " + editShemeName + "Log");
                            dropEditTables(sqlc);
                            return ResultInfo.Ok;
                        }
                        );
                        // The try block is the body of this if, so the connection is closed and
                        // the edit file deleted only when the transaction returned Ok. Exceptions
                        // there are swallowed, and r is returned unchanged.
                        if (r.IsOk)
                        try
                        {
                            close();
                            isExistEdit = false;
                            File.Delete(files.EditFullPath);
                        }
                        catch (System.Exception)
                        {
                        }
                        return r;
                    }
                    else
                    {
                        // On failure only row 1 is cleared, and the Log and edit tables stay so
                        // the edits can be committed again. The content is removed through
                        // files.DeleteUserContent, whose result is not returned.
                        var r = try_transaction_commit(sqlc =>
                        {
                            var content_uuid = sqlc.Find<DbStorageProp>(1)?.prop;
                            if (string.IsNullOrEmpty(content_uuid))
                                return new ResultInfo(Result.NoChanges);
                            sqlc.InsertOrReplace(new DbStorageProp { id = 1 });
                            return ResultInfo.Ok;
                        }
                        );
                        if (r.IsOk)
                        {
                            files.DeleteUserContent();
                        }
                        return r;
                    }
                }

                /// <summary>
                /// Resets the local edit state to the cloud content. Rows 1 and 2 are cleared,
                /// makeEditTable runs for every attribute in both the cache map and
                /// userAttribSheme, and the Log is emptied. Only after that transaction succeeds is
                /// the user content removed through files, and that call's result is returned.
                /// </summary>
                internal ResultInfo CloudToLocal()
                {
                    Dictionary<long, UserAttrib> mapAttribs;
                    {
                        var r = project.UserProps.GetCacheMap(out mapAttribs);
                        if (!r.IsOk)
                            return r;
                    }
                    ResultInfo res = try_transaction_commit(sqlc =>
                    {
                        sqlc.InsertOrReplace(new DbStorageProp { id = 1 });
                        sqlc.InsertOrReplace(new DbStorageProp { id = 2 });
                        var db_name = editShemeName;
                        foreach (var user_attrib_id in mapAttribs.Keys)
                        {
                            if (userAttribSheme.ContainsKey(user_attrib_id))
                            {
                                if (mapAttribs.TryGetValue(user_attrib_id, out var attrib))
                                    makeEditTable(sqlc, attrib, out _, out _);
                            }
                        }
                        sqlc.Execute("DELETE FROM " + editShemeName + "Log");
                        return ResultInfo.Ok;
                    }
                    );
                    if (res.IsOk)
                        res = files.DeleteUserContent();
                    return res;
                }

                /// <summary>
                /// Builds a Value from an RV row already read. Numeric types come straight from
                /// value_id, while string and binary types fetch the row with id value_id from
                /// value_table. Types with no case give null.
                /// </summary>
                Value getValue(SQLite.SQLiteConnection sqlc, UserAttrib userAttrib, UserValue user_value, string value_table)
                {
                    Value value = null;
                    switch (userAttrib.value_type_enum)
                    {
                        case AttribBase.ValueType.Int64:
                        case AttribBase.ValueType.Bool:
                        case AttribBase.ValueType.DateTime:
                            value = new Value(userAttrib.value_type_enum, user_value.value_id);
                            break;
                        case AttribBase.ValueType.Double:
                        case AttribBase.ValueType.DoubleLength:
                        case AttribBase.ValueType.DoubleArea:
                        case AttribBase.ValueType.DoubleVolume:
                        case AttribBase.ValueType.DoubleAngle:
                            var double_value = new DoubleLongUnion { Long = user_value.value_id };
                            value = new Value(userAttrib.value_type_enum, double_value.Double);
                            break;
                        case AttribBase.ValueType.IdentifierString:
                        case AttribBase.ValueType.DisplayString:
                        {
                            var vs = sqlc.Find<ValueString>(user_value.value_id, value_table);
                            value = new Value(userAttrib.value_type_enum, vs.value);
                            break;
                        }
                        case AttribBase.ValueType.Binary:
                        {
                            var vb = sqlc.Find<ValueBlob>(user_value.value_id, value_table);
                            value = new Value(userAttrib.value_type_enum, vb.value);
                            break;
                        }
                    }
                    return value;
                }

                /// <summary>
                /// Rebuilds the Log from the stored tables. Rows 1 and 2 and the Log are cleared
                /// first. Then every row of each attribute found in both userAttribSheme and the
                /// cache map goes to addLog, with its value and a one-element evvirel id list.
                /// </summary>
                internal ResultInfo LocalToCloud()
                {
                    Dictionary<long, UserAttrib> mapAttribs;
                    {
                        var r = project.UserProps.GetCacheMap(out mapAttribs);
                        if (!r.IsOk)
                            return r;
                    }
                    return try_transaction_commit(sqlc =>
                    {
                        sqlc.InsertOrReplace(new DbStorageProp { id = 1 });
                        sqlc.InsertOrReplace(new DbStorageProp { id = 2 });
                        sqlc.Execute("DELETE FROM " + editShemeName + "Log");

                        foreach (var user_attrib_id in userAttribSheme.Keys)
                        {
                            if (mapAttribs.TryGetValue(user_attrib_id, out var userAttrib))
                            {
                                if (!getTableName(userAttrib, out var table_name, out var table_name_value))
                                    continue;
                                var isString = userAttrib.IsNeddedValueTable;
                                foreach (var user_value in sqlc.DeferredQuery<UserValue>("SELECT * FROM " + table_name))
                                {
                                    var value = getValue(sqlc, userAttrib, user_value, table_name_value);
                                    // getValue returns null for a type with no case, and such rows
                                    // are not passed to addLog.
                                    if (value != null)
                                        addLog(sqlc, userAttrib, 0, new List<long> { user_value.evvirel_id }, value);
                                }

                            }
                        }
                        return ResultInfo.Ok;
                    }
                    );
                }

                /// <summary>
                /// Removes the edit database file. When deletion throws, the file is opened
                /// directly and emptied instead by clearing rows 1 and 2, the Log and the edit
                /// tables. Errors in that fallback are swallowed too, so the method never reports
                /// failure.
                /// </summary>
                void deleteEditProps()
                {
                    var edit_fname = files.EditFullPath;
                    bool ok = false;
                    try
                    {
                        if (File.Exists(edit_fname))
                            File.Delete(edit_fname);
                        ok = true;
                    }
                    catch
                    {
                    }
                    if (!ok)
                    {
                        try
                        {
                            // The file is opened on its own connection here, so its Log table is
                            // addressed by the plain name Log.
                            using (var edit = new SQLite.SQLiteConnection(edit_fname))
                            {
                                edit.InsertOrReplace(new DbStorageProp { id = 1 });
                                edit.InsertOrReplace(new DbStorageProp { id = 2 });
                                edit.Execute("DELETE FROM Log");
                                dropEditTables(edit);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
    }
}
