/*
 * Opens and edits per-project user property databases kept in SQLite. Open and the OpenFor* entry
 * points build a Files description from the document. Open then hands off to openRW or openRO. The
 * other entry points go through openCustom, which opens or creates an edit database, attaches the
 * user content database under the content scheme, and optionally runs Update and rebuilds
 * userAttribSheme. userAttribSheme maps an attribute id to the scheme that holds its RV and Value
 * tables. Writes through InsertOrReplace and Delete copy an attribute's tables from the content
 * scheme into the edit scheme on the first change and store each value as a value_id. For
 * non-local projects they also append a Log row that applyLog replays in id order. Every write
 * runs inside try_transaction_commit, which locks the connection and only owns the transaction
 * when none is already open.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using amazon.lib;
using SQLite;
using ralveto.db;
using vim;

namespace ralveto
{
    public unsafe partial class Project
    {
        public partial class Props5
        {
            public partial class DBConnection : IEntitiesFactory
            {
                public static ResultInfo Open(Document doc, Action<SQLiteConnection> icu_init, bool lite, out DBConnection dbc)
                {
                    // dbc is cleared first so every early return leaves the out parameter null.
                    dbc = null;

                    // Files resolves the database paths for the document; a null result stops here
                    // with WrongParameters before any connection is attempted.
                    Files files = Files.New(doc, icu_init);
                    if (files == null)
                        return new ResultInfo(Result.WrongParameters);

                    var branch = doc.project.currentProjectRev;
                    var res = ResultInfo.Ok;
                    // Viewer and import branches get a read-write connection that honours lite;
                    // every other branch type is opened read-only.
                    if (branch.branch_type == ProjectBranchType.viewer || branch.branch_type == ProjectBranchType.import)
                        res = openRW(files, lite, out dbc);
                    else
                        res = openRO(files, out dbc);

                    // project and files are attached only after openRW or openRO return, and only
                    // when a connection object came back; res is returned unchanged whichever way
                    // dbc ended up.
                    if (dbc != null)
                    {
                        dbc.project = doc.project;
                        dbc.files = files;
                    }

                    return res;
                }

                /// <summary>
                /// Commit path: opens an existing edit database only (createEdit false), runs
                /// Update when update is set, and does not rebuild the attribute scheme map.
                /// </summary>
                internal static ResultInfo OpenForCommit(Document doc, bool update, out DBConnection dbc)
                {
                    return openCustom(doc, out dbc, update, false, false);
                }

                /// <summary>
                /// Cloud-to-local path: creates the edit database if it is missing, runs Update,
                /// and rebuilds userAttribSheme.
                /// </summary>
                internal static ResultInfo OpenForCloudToLocal(Document doc, out DBConnection dbc)
                {
                    return openCustom(doc, out dbc, true, true, true);
                }

                /// <summary>
                /// Local-to-cloud path: opens an existing edit database without updating it, then
                /// rebuilds userAttribSheme so table lookups see both edit and content tables.
                /// </summary>
                internal static ResultInfo OpenForLocalToCloud(Document doc, out DBConnection dbc)
                {
                    return openCustom(doc, out dbc, false, false, true);
                }

                /// <summary>
                /// Builds a connection object with no SQLite connection, only the project and
                /// paths, marked user-only; no edit or content database is opened here.
                /// </summary>
                internal static ResultInfo OpenForRestoreRevision(Document doc, out DBConnection dbc)
                {
                    dbc = null;

                    // Passes null for the ICU initialiser, as openCustom does.
                    Files files = Files.New(doc, null);
                    if (files == null)
                        return new ResultInfo(Result.WrongParameters);

                    dbc = new DBConnection();
                    dbc.isUserOnly = true;
                    dbc.project = doc.project;
                    dbc.files = files;

                    return ResultInfo.Ok;
                }

                /// <summary>
                /// Creates the edit database file and its base tables: the directory is made first
                /// so the file can be created in it, then InitEditTable runs on the new connection.
                /// If the pool returns null, nothing is initialised and null is returned.
                /// </summary>
                static SharedSqlConnectionPool.SharedSqlc CreateEditTable(Project project, string editFullPath, SharedSqlConnectionPool.SharedSqlc.Flags flags)
                {
                    Utils.EnsureDirectory(editFullPath);
                    // Passes true here, where openCustom passes false when opening an edit file
                    // that already exists.
                    var sharedSqlc = project.GetOrCreateSharedSqlc(editFullPath, true, flags);
                    if (sharedSqlc != null)
                        InitEditTable(sharedSqlc.sqlc);
                    return sharedSqlc;
                }

                /// <summary>
                /// Shared worker for the OpenFor* paths. update runs Update(createEdit) on the new
                /// connection, createEdit allows making the edit database when it is absent, and
                /// fillSheme rebuilds userAttribSheme in a committing transaction. A return of Ok
                /// with dbc null means there was no edit database to work with.
                /// </summary>
                internal static ResultInfo openCustom(Document doc, out DBConnection dbc, bool update, bool createEdit, bool fillSheme)
                {
                    dbc = null;

                    Files files = Files.New(doc, null);
                    if (files == null)
                        return new ResultInfo(Result.WrongParameters);

                    string editFullPath = files.EditFullPath;
                    string userFullPath = files.UserPropsFullPath;

                    SharedSqlConnectionPool.SharedSqlc conn = null;

                    try
                    {
                        // An existing edit file is always reused; a new one is made only when the
                        // caller allows it and there is a user props path to attach afterwards.
                        if (File.Exists(editFullPath))
                        {
                            Log.Write($"Open edit props DB: '{files.editLocalPath}'");
                            conn = doc.project.GetOrCreateSharedSqlc(editFullPath, false, SharedSqlConnectionPool.SharedSqlc.Flags.None);
                        }
                        else if (createEdit && !string.IsNullOrEmpty(userFullPath))
                        {
                            conn = CreateEditTable(doc.project, editFullPath, SharedSqlConnectionPool.SharedSqlc.Flags.None);
                        }
                    }
                    catch (Exception ex)
                    {
                        // On an exception the pooled connection is released and the error comes
                        // back as a ResultInfo rather than being thrown, with dbc still null.
                        if (conn != null)
                            conn.ReleaseNonReferenced();
                        Log.Write($"open custom prop db: {editFullPath}, ex: {ex}");

                        if (conn != null)
                            conn.Release();

                        return ResultInfo.FromException(ex);
                    }

                    // An absent edit database that was not created is not treated as an error: the
                    // caller gets Ok with dbc still null.
                    if (conn?.sqlc == null)
                        return ResultInfo.Ok;

                    // The DBConnection takes its own reference through CopyReference, separate
                    // from the one obtained from the pool above; isExistEdit starts true because
                    // this path only proceeds with an edit database open.
                    dbc = new DBConnection()
                    {
                        _sharedSqlc = conn.CopyReference(),

                        project = doc.project,
                        files = files,
                        isUserOnly = true,
                        isExistEdit = true,
                    };

                    // Connection settings.
                    SetCacheDB(conn.sqlc, null);

                    // The user content database is attached under the content scheme;
                    // makeEditTable relies on content table names starting with content to tell
                    // them from edit tables. A failed attach returns its result directly.
                    var attach_res = AttachPropsDB(ref dbc, DBConnection.Scheme.content, userFullPath, userFullPath);
                    if (!attach_res.IsOk)
                        return attach_res;

                    if (update)
                    {
                        // isExistEdit was set true above, so reading false here means Update
                        // cleared it; the connection is then disposed and the caller gets Ok with
                        // a null dbc.
                        dbc.Update(createEdit);
                        if (!dbc.isExistEdit)
                        {
                            dbc.Dispose();
                            dbc = null;
                            return ResultInfo.Ok;
                        }
                    }

                    if (fillSheme && dbc != null)
                    {
                        // The lambda captures a local copy because C# does not allow an out
                        // parameter to be used inside a lambda.
                        var dbc_ = dbc;
                        // The scheme map is built inside a committing transaction; any failure
                        // disposes the connection and returns the error with dbc null.
                        var res = dbc.try_transaction_commit((sqlc_) => { dbc_.fillUserAttribSheme(sqlc_); return ResultInfo.Ok; });
                        if (!res.IsOk)
                        {
                            dbc.Dispose();
                            dbc = null;
                            return res;
                        }
                    }

                    return ResultInfo.Ok;
                }

                /// <summary>
                /// Map from attribute id to the scheme prefix that holds its RV and Value tables.
                /// It is stored on the shared connection wrapper, so it follows _sharedSqlc rather
                /// than this object.
                /// </summary>
                Dictionary<long, string> userAttribSheme => _sharedSqlc.userAttribSheme;


                /// <summary>
                /// Runs func inside a transaction while holding the connection lock. If a
                /// transaction is already open, func joins it and this method neither commits nor
                /// rolls back, leaving that to the outer owner. Otherwise an Ok result commits and
                /// any other result rolls back. For example, a call made from inside another
                /// try_transaction_commit on the same connection just returns func's result and the
                /// outer call decides. C# lock is reentrant on the same thread, so such nesting
                /// does not block.
                /// </summary>
                ResultInfo try_transaction_commit(Func<SQLiteConnection, ResultInfo> func, bool isThrow = false)
                {
                    lock (sqlc)
                    {
                        bool inTransaction = sqlc.IsInTransaction;
                        try
                        {
                            if (!inTransaction)
                                sqlc.BeginTransaction();
                            var res = func(sqlc);
                            if (!inTransaction)
                            {
                                if (res.res == Result.Ok)
                                    sqlc.Commit();
                                else
                                    sqlc.Rollback();
                            }

                            return res;
                        }
                        catch (Exception ex)
                        {
                            // Exceptions are logged, and the transaction is rolled back only if
                            // this call began it. A failing rollback is swallowed so that the
                            // original exception is the one reported or rethrown.
                            Log.Write(ex.ToString());
                            if (!inTransaction)
                            {
                                try
                                {
                                    sqlc.Rollback();
                                }
                                catch
                                {
                                }
                            }

                            // With isThrow the original exception is rethrown, keeping its stack,
                            // after the rollback; otherwise it becomes a failed ResultInfo.
                            if (isThrow)
                                throw;

                            return ResultInfo.FromException(ex);
                        }
                    }
                }

                /// <summary>
                /// Lists the attribute ids that have an RV table in the given schema by scanning
                /// its sqlite_master. scheme_name is put in front of sqlite_master verbatim, unlike
                /// isExistTable, which adds the dot itself. Returns null, not an empty list, when
                /// no table matches.
                /// </summary>
                List<long> getRvTables(SQLiteConnection sqlc, string scheme_name)
                {
                    List<long> ids = null;

                    var table_names = sqlc.Query<ValueString>($"SELECT name AS value FROM {scheme_name}sqlite_master WHERE type='table'");
                    if (table_names != null && table_names.Count > 0)
                    {
                        foreach (var table_name_ in table_names)
                        {
                            var table_name = table_name_.value;
                            // Only names made of RV followed by a number count: RV42 yields 42,
                            // while RV alone (length check) and RVx (parse fails) are skipped.
                            // Value tables start with Value and never match.
                            if (table_name.Length > 2 && table_name.StartsWith("RV"))
                            {
                                table_name = table_name.Substring(2);
                                long id;
                                if (long.TryParse(table_name, out id))
                                {
                                    if (ids == null)
                                        ids = new List<long>();
                                    ids.Add(id);
                                }
                            }
                        }
                    }

                    return ids;
                }

                /// <summary>
                /// Rebuilds userAttribSheme from the tables actually present. The edit scheme is
                /// read first and the content scheme only fills ids not yet mapped, so an attribute
                /// with tables in both resolves to the edit copy. With checkEdit false only content
                /// tables are mapped. The map is left empty when neither user content nor, with
                /// checkEdit, an edit database exists.
                /// </summary>
                void fillUserAttribSheme(SQLiteConnection sqlc, bool checkEdit = true)
                {
                    userAttribSheme.Clear();
                    if (isExistUserContent || (checkEdit && isExistEdit))
                    {
                        string scheme_name = null;
                        if (checkEdit)
                        {
                            scheme_name = editShemeName;
                            if (scheme_name != null)
                            {
                                var ids = getRvTables(sqlc, scheme_name);
                                if (ids != null)
                                {
                                    foreach (var id in ids)
                                        userAttribSheme.Add(id, scheme_name);
                                }
                            }
                        }

                        scheme_name = userContentShemeName;
                        if (scheme_name != null)
                        {
                            var ids = getRvTables(sqlc, scheme_name);
                            if (ids != null)
                            {
                                // Example: if RV5 exists in both schemes, id 5 was already added
                                // by the edit pass and is skipped here, keeping the edit scheme.
                                foreach (var id in ids)
                                    if (!userAttribSheme.ContainsKey(id))
                                        userAttribSheme.Add(id, scheme_name);
                            }
                        }
                    }
                }

                /// <summary>
                /// Resolves the full RV and Value table names for an attribute from
                /// userAttribSheme; with scheme prefix S and id 7 it yields S + RV7 and S + Value7.
                /// Returns false with both names null when the attribute has no table in any
                /// scheme. The Value name is built even when the attribute has no Value table.
                /// </summary>
                public bool getTableName(UserAttrib userAttrib, out string rv_table, out string value_table)
                {
                    string scheme_name;
                    if (userAttribSheme.TryGetValue(userAttrib.id, out scheme_name))
                    {
                        string id = userAttrib.id.ToString();

                        rv_table = scheme_name + "RV" + id;
                        value_table = scheme_name + "Value" + id;

                        return true;
                    }
                    else
                    {
                        rv_table = null;
                        value_table = null;
                        
                        return false;
                    }
                }

                /// <summary>
                /// Builds the query for attributes whose values live in a separate value table: it
                /// joins the RV row's value_id to the value row and returns the stored value. The
                /// single parameter is the evvirel_id.
                /// </summary>
                string makeRequestValueBlob(UserAttrib att)
                {
                    string rv_table;
                    string value_table;
                    getTableName(att, out rv_table, out value_table);
                    return "SELECT v.id AS id, v.value AS value FROM " + rv_table + " AS rv INNER JOIN " + value_table + " v ON v.id == rv.value_id WHERE rv.evvirel_id == ?";
                }

                /// <summary>
                /// Builds the lookup for attributes whose value insertOrReplace stores directly in
                /// value_id (integers, booleans, dates and the long form of doubles), so no join is
                /// needed. The single parameter is the evvirel_id.
                /// </summary>
                string makeRequestValueLong(UserAttrib att)
                {
                    string rv_table;
                    string value_table;
                    getTableName(att, out rv_table, out value_table);
                    return "SELECT rv.value_id AS value_id FROM " + rv_table + " AS rv WHERE rv.evvirel_id == ?";
                }

                /// <summary>
                /// Checks for a table by exact name in the given schema. A non-empty scheme_name
                /// gets its dot appended here, so callers pass it bare; a null or empty one queries
                /// sqlite_master without a schema prefix.
                /// </summary>
                static bool isExistTable(SQLiteConnection sqlc, string scheme_name, string table_name)
                {
                    if (!string.IsNullOrEmpty(scheme_name))
                        scheme_name += ".";

                    var ids = sqlc.Query<ValueString>($"SELECT name AS value FROM {scheme_name}sqlite_master WHERE type='table' AND name=?", table_name);
                    return ids != null && ids.Count > 0;
                }

                // Table names of an attribute's values, as getTableName builds them (without the scheme).
                static string getUserTableRVName(string id) => "RV" + id;
                static string getUserTableValueName(string id) => "Value" + id;

                /// <summary>
                /// Creates an RV table with one row per object: evvirel_id is the primary key of a
                /// WITHOUT ROWID table. Each row holds either the value itself or the id of a row
                /// in the matching Value table.
                /// </summary>
                void createUserTableRV(SQLiteConnection sqlc, string edit_rv_table)
                {
                    sqlc.ExecuteScalar<string>("CREATE TABLE " + edit_rv_table + 
                        " ('evvirel_id' integer primary key not null " + 
                        ",'value_id' integer " + 
                        ") WITHOUT ROWID");
                }

                /// <summary>
                /// Creates a Value table. SQLite AUTOINCREMENT never reuses an id, even after a
                /// delete, so a value_id kept in an RV row cannot later come to point at a
                /// different value.
                /// </summary>
                void createUserTableValue(SQLiteConnection sqlc, string edit_value_table)
                {
                    sqlc.ExecuteScalar<string>("CREATE TABLE " + edit_value_table + 
                        " ('id' integer primary key autoincrement not null" + 
                        ", 'value' blob" + 
                        ")");
                }

                /// <summary>
                /// Returns the tables a write should go to and makes sure they are in the edit
                /// scheme. If the attribute already maps outside the content scheme, the mapped
                /// names are returned unchanged. If it maps to content tables, they are copied into
                /// the edit scheme on the first write and the map is pointed at the copies, so the
                /// content tables themselves are left unmodified. If it has no tables yet, empty
                /// ones are created in the edit scheme.
                /// </summary>
                void makeEditTable(SQLiteConnection sqlc, UserAttrib userAttrib, out string rv_table, out string value_table)
                {
                    if (getTableName(userAttrib, out rv_table, out value_table))
                    {
                        // Any mapped name not prefixed content is taken to be an edit table
                        // already, so repeated writes do not copy again.
                        if (!rv_table.StartsWith("content"))
                            return;

                        string id = userAttrib.id.ToString();

                        string edit_rv_table = editShemeName + "RV" + id;
                        string edit_value_table = editShemeName + "Value" + id;

                        createUserTableRV(sqlc, edit_rv_table);
                        // SELECT * copies rows column by column into a table with the same layout.
                        // evvirel_id and value_id are kept, and the Value rows are copied with
                        // their ids, so the copied RV rows still reference the right values.
                        sqlc.Execute($"INSERT INTO {edit_rv_table} SELECT * FROM {rv_table}");

                        // The Value table is only created and copied when the attribute needs one.
                        if (userAttrib.IsNeddedValueTable)
                        {
                            createUserTableValue(sqlc, edit_value_table);
                            sqlc.Execute($"INSERT INTO {edit_value_table} SELECT * FROM {value_table}");
                        }

                        // Remapping here makes every later getTableName call for this attribute
                        // resolve to the edit copy.
                        userAttribSheme[userAttrib.id] = editShemeName;

                        rv_table = edit_rv_table;
                        value_table = edit_value_table;
                    }
                    else
                    {
                        // No table in either scheme: the attribute starts with empty edit tables.
                        string id = userAttrib.id.ToString();

                        rv_table = editShemeName + "RV" + id;
                        value_table = editShemeName + "Value" + id;

                        createUserTableRV(sqlc, rv_table);
                        if (userAttrib.IsNeddedValueTable)
                            createUserTableValue(sqlc, value_table);

                        userAttribSheme[userAttrib.id] = editShemeName;
                    }
                }
                
                /// <summary>
                /// Appends one entry to the edit Log for applyLog to replay. op 0 is insert or
                /// replace with a value, op 1 is delete with value null. All four value columns are
                /// copied so that applyLog can pick the one matching the attribute's type.
                /// </summary>
                void addLog(SQLiteConnection sqlc, UserAttrib userAttrib, int op, List<long> evvirel_ids, Value value = null)
                {
                    DbLinkLog log = new DbLinkLog();

                    log.attrib_id = userAttrib.id;
                    log.op = op;
                    if (value != null)
                    {
                        log.value_long = value.Long;
                        log.value_double = value.Double;
                        log.value_string = value.String;
                        log.value_blob = value.Blob;
                    }

                    // The evvirel ids are packed as consecutive 8-byte longs in machine byte
                    // order: three ids make a 24-byte blob, and an empty list gives an empty
                    // array.
                    var len = sizeof(long);
                    log.evvirel_ids = new byte[evvirel_ids.Count * len];
                    fixed (void* dst = log.evvirel_ids)
                    {
                        for (int i = 0; i < evvirel_ids.Count; i++)
                        {
                            ((long*) dst)[i] = evvirel_ids[i];
                        }
                    }

                    sqlc.Insert(log);
                }

                /// <summary>
                /// Replays the edit Log onto the edit tables. It calls insertOrReplace and delete
                /// directly, so the replay appends no new Log entries. Entries whose attribute is
                /// not in the cache map are skipped. Ok is returned unless loading the cache map
                /// fails; an exception from a replayed entry propagates to the caller.
                /// </summary>
                ResultInfo applyLog(SQLiteConnection sqlc)
                {
                    ResultInfo res;

                    Dictionary<long, UserAttrib> map_attribs;
                    res = project.UserProps.GetCacheMap(out map_attribs);
                    if (!res.IsOk)
                        return res;

                    // ORDER BY id replays changes in the order they were logged, so a later set or
                    // delete on the same object wins.
                    foreach (DbLinkLog log in sqlc.DeferredQuery<DbLinkLog>($"SELECT * FROM {editShemeName}Log ORDER BY id"))
                    {
                        UserAttrib userAttrib;
                        if (!map_attribs.TryGetValue(log.attrib_id, out userAttrib))
                            continue;

                        var len = sizeof(long);
                        // The blob length divided by 8 gives the id count, so 24 bytes yield three
                        // ids; integer division drops any trailing partial bytes.
                        var len_log_ids = log.evvirel_ids.Length / len;
                        List<long> evvirel_ids = new List<long>(len_log_ids);
                        fixed (void* src = log.evvirel_ids)
                        {
                            for (int p = 0; p < len_log_ids; p++)
                                evvirel_ids.Add(((long*) src)[p]); 
                        }

                        // Only op 0 and op 1 are acted on; any other op is ignored.
                        switch (log.op)
                        {
                            case 0: // insert or replace
                                
                                // The value is rebuilt from the column that matches the
                                // attribute's type; a type not listed here leaves value null, and
                                // the entry is skipped.
                                Value value = null;
                                switch (userAttrib.value_type)
                                {
                                    case (int) AttribBase.ValueType.Int64:
                                    case (int) AttribBase.ValueType.Bool:
                                    case (int) AttribBase.ValueType.DateTime:
                                        value = new Value((AttribBase.ValueType) userAttrib.value_type, log.value_long);
                                        break;
                                    case (int) AttribBase.ValueType.Double:
                                    case (int) AttribBase.ValueType.DoubleLength:
                                    case (int) AttribBase.ValueType.DoubleAngle:
                                    case (int) AttribBase.ValueType.DoubleArea:
                                    case (int) AttribBase.ValueType.DoubleVolume:
                                        value = new Value((AttribBase.ValueType)userAttrib.value_type, log.value_double);
                                        break;
                                    case (int) AttribBase.ValueType.IdentifierString:
                                    case (int) AttribBase.ValueType.DisplayString:
                                        value = new Value((AttribBase.ValueType) userAttrib.value_type, log.value_string);
                                        break;
                                    case (int) AttribBase.ValueType.Binary:
                                        value = new Value((AttribBase.ValueType) userAttrib.value_type, log.value_blob);
                                        break;
                                }

                                if (value != null)
                                    insertOrReplace(sqlc, evvirel_ids, userAttrib, value);

                                break;
                            case 1: // delete
                                
                                delete(sqlc, evvirel_ids, userAttrib);

                                break;
                        }
                    }

                    return ResultInfo.Ok;
                }

                /// <summary>
                /// Writes one value for every listed object into the attribute's edit RV table. The
                /// value first becomes a value_id. Integers, booleans and dates are stored as their
                /// long. Doubles are stored as the long that DoubleLongUnion gives for them, which
                /// GetUserAttribValues turns back into a double the same way. Strings and blobs are
                /// stored as the id of a row in the Value table.
                /// </summary>
                void insertOrReplace(SQLiteConnection sqlc, IEnumerable<long> evvirel_ids, UserAttrib userAttrib, Value value)
                {
                    string rv_table;
                    string value_table;

                    // makeEditTable runs first so the write lands in the edit scheme, copying the
                    // content tables over if needed.
                    makeEditTable(sqlc, userAttrib, out rv_table, out value_table);

                    // A type outside the cases below leaves value_id at 0.
                    long value_id = 0;

                    switch (value.Type)
                    {
                        case AttribBase.ValueType.Int64:
                        case AttribBase.ValueType.Bool:
                        case AttribBase.ValueType.DateTime:
                            value_id = value.Long;
                            break;

                        case AttribBase.ValueType.Double:
                        case AttribBase.ValueType.DoubleLength:
                        case AttribBase.ValueType.DoubleAngle:
                        case AttribBase.ValueType.DoubleArea:
                        case AttribBase.ValueType.DoubleVolume:
                            var aa = new DoubleLongUnion();
                            aa.Double = value.Double;
                            value_id = aa.Long;     
                            break;

                        case AttribBase.ValueType.IdentifierString:
                        case AttribBase.ValueType.DisplayString:
                            // Strings are deduplicated by looking for an equal row first: writing
                            // A twice inserts one Value row, with some id N, and both writes store
                            // N. A new row's id is read from v.id after Insert.
                            var sss = sqlc.Query<ValueString>($"SELECT v.id AS id FROM {value_table} AS v WHERE v.value == ?", value.String).FirstOrDefault();
                            if (sss != null)
                            {
                                value_id = sss.id;
                            }
                            else
                            {
                                ValueString v = new ValueString();
                                v.value = value.String;
                                sqlc.Insert(v, tableName: value_table);
                                value_id = v.id;
                            }
                            break;
                        case AttribBase.ValueType.Binary:
                            
                            // Binary values are matched by exact blob equality in the same way.
                            var bb = sqlc.Query<ValueBlob>($"SELECT v.id AS id FROM {value_table} AS v WHERE v.value == ?", value.Blob).FirstOrDefault();
                            if (bb != null)
                            {
                                value_id = bb.id;
                            }
                            else
                            {
                                ValueBlob v = new ValueBlob();
                                v.value = value.Blob;
                                sqlc.Insert(v, tableName: value_table);
                                value_id = v.id;
                            }
                            
                            break;
                    }

                    // InsertOrReplace on the RV table keys on evvirel_id, so each object keeps at
                    // most one value per attribute and a repeated id in the list just overwrites
                    // itself.
                    foreach (var evvirel_id in evvirel_ids)
                        sqlc.InsertOrReplace(new UserValue { evvirel_id = evvirel_id, value_id = value_id }, rv_table);
                }

                /// <summary>
                /// Removes the attribute's value for each listed object from its edit RV table.
                /// makeEditTable first moves the tables into the edit scheme, so a value that only
                /// existed in content is removed from the copy and the content table is left
                /// intact. Rows in the Value table are not touched.
                /// </summary>
                void delete(SQLiteConnection sqlc, List<long> evvirel_ids, UserAttrib userAttrib)
                {
                    string rv_table;
                    string value_table;

                    makeEditTable(sqlc, userAttrib, out rv_table, out value_table);

                    foreach (var evvirel_id in evvirel_ids)
                        sqlc.Delete<UserValue>(evvirel_id, rv_table);
                }

                /// <summary>
                /// Sets one value for a set of entities. Empty input, a type mismatch and attribute
                /// id 0 are rejected before any lookup. Entity numbers are translated to evvirel
                /// ids before the permission and storage checks.
                /// </summary>
                public ResultInfo InsertOrReplace(IReadOnlyCollection<int> entities, UserAttrib userAttrib, Value value)
                {
                    if (entities == null || entities.Count == 0)
                        return new ResultInfo(Result.WrongParameters);

                    if (userAttrib.value_type != (int) value.Type)
                        return new ResultInfo(Result.WrongParameters);

                    if (userAttrib.id == 0)
                        return new ResultInfo(Result.WrongParameters);

                    // A lookup that returns no ids is reported as an error rather than treated as
                    // nothing to do.
                    var evvirel_ids = GetEvvirelIdsByEntities(entities);
                    if (evvirel_ids == null || evvirel_ids.Count == 0)
                        return new ResultInfo(Result.UnexpectedError, "EvvirelId's not found");

                    // Permissions are only checked for non-local projects, where either
                    // ManageObjectProperties or AssignObjectProperties is enough.
                    if (!project.IsLocal)
                    if (!project.IsEnable(Marker.OP.ManageObjectProperties, true) &&
                           !project.IsEnable(Marker.OP.AssignObjectProperties, true))
                        return new ResultInfo(Result.AccessDenied);

                    // Outside the PC or Unity runtime a local-storage project is refused with a
                    // dedicated result.
                    if (!HostApp.IsRuntimePcOrUnity && project.IsLocalStorage)
                        return ResultInfo.IosLocalStorage;

                    ResultInfo r = ResultInfo.Ok;
                    // The edit database is created on the first write; a failure here returns
                    // before any transaction starts.
                    if (!isExistEdit)
                    {
                        r = createEditProps();
                        if (!r.IsOk)
                            return r;
                    }

                    r = try_transaction_commit((_sqlc) =>
                                                   {
                                                       // The body uses the sqlc property instead of its
                                                       // _sqlc argument; both are the connection
                                                       // try_transaction_commit locked, because that method
                                                       // passes its own sqlc in.
                                                       insertOrReplace(sqlc, evvirel_ids, userAttrib, value);

                                                       // For non-local projects the change is also logged
                                                       // for replay, and a DbStorageProp row with id 1 is
                                                       // upserted. Both happen in the same transaction, so
                                                       // the value, the log entry and the row commit or
                                                       // roll back together.
                                                       if (!project.IsLocal)
                                                       {
                                                           addLog(sqlc, userAttrib, 0, evvirel_ids, value);
                                                           sqlc.InsertOrReplace(new DbStorageProp { id = 1 }, null);
                                                       }

                                                       return ResultInfo.Ok;
                                                   });

                    // The viewer branch is flagged as changed whether or not the transaction
                    // succeeded.
                    project.do_viewer_branch_changed(true);

                    return r;
                }

                /// <summary>
                /// Single-object form of InsertOrReplace. It takes the evvirel id directly, so no
                /// entity lookup is done.
                /// </summary>
                public ResultInfo InsertOrReplace(long evvirelId, UserAttrib userAttrib, Value value)
                {
                    // There is no empty-input check or entity lookup; the given id is wrapped in a
                    // one-element list for the shared helpers.
                    if (userAttrib.value_type != (int) value.Type)
                        return new ResultInfo(Result.WrongParameters);

                    if (userAttrib.id == 0)
                        return new ResultInfo(Result.WrongParameters);

                    // Same permission and storage rules as the entity overload.
                    if (!project.IsLocal)
                        if (!project.IsEnable(Marker.OP.ManageObjectProperties, true) &&
                               !project.IsEnable(Marker.OP.AssignObjectProperties, true))
                            return new ResultInfo(Result.AccessDenied);

                    if (!HostApp.IsRuntimePcOrUnity && project.IsLocalStorage)
                        return ResultInfo.IosLocalStorage;

                    ResultInfo r = ResultInfo.Ok;
                    if (!isExistEdit)
                    {
                        r = createEditProps();
                        if (!r.IsOk)
                            return r;
                    }

                    r = try_transaction_commit(_sqlc =>
                                               {
                                                   List<long> ids = new List<long>() { evvirelId };
                                                   insertOrReplace(sqlc, ids, userAttrib, value);

                                                   if (!project.IsLocal)
                                                   {
                                                       addLog(sqlc, userAttrib, 0, ids, value);
                                                       sqlc.InsertOrReplace(new DbStorageProp { id = 1 }, null);
                                                   }

                                                   return ResultInfo.Ok;
                                               });

                    project.do_viewer_branch_changed(true);

                    return r;
                }

                /// <summary>
                /// Removes an attribute's value from a set of entities. The validation, permission
                /// and edit-database steps match InsertOrReplace, except that no value type is
                /// checked.
                /// </summary>
                public ResultInfo Delete(IReadOnlyCollection<int> entities, UserAttrib userAttrib)
                {
                    if (entities == null || entities.Count == 0)
                        return new ResultInfo(Result.WrongParameters);

                    if (userAttrib.id == 0)
                        return new ResultInfo(Result.WrongParameters);

                    var evvirel_ids = GetEvvirelIdsByEntities(entities);
                    if (evvirel_ids == null || evvirel_ids.Count == 0)
                        return new ResultInfo(Result.UnexpectedError, "EvvirelId's not found");

                    if (!project.IsLocal)
                    if (!project.IsEnable(Marker.OP.ManageObjectProperties, true) &&
                           !project.IsEnable(Marker.OP.AssignObjectProperties, true))
                        return new ResultInfo(Result.AccessDenied);

                    if (!HostApp.IsRuntimePcOrUnity && project.IsLocalStorage)
                        return ResultInfo.IosLocalStorage;

                    ResultInfo r = ResultInfo.Ok;
                    if (!isExistEdit)
                    {
                        r = createEditProps();
                        if (!r.IsOk)
                            return r;
                    }

                    r = try_transaction_commit((_sqlc) =>
                                                   {
                                                       delete(sqlc, evvirel_ids, userAttrib);

                                                       if (!project.IsLocal)
                                                       {
                                                           // A delete is logged as op 1 with no value, which
                                                           // applyLog turns back into a delete.
                                                           addLog(sqlc, userAttrib, 1, evvirel_ids, null);
                                                           sqlc.InsertOrReplace(new DbStorageProp { id = 1 }, null);
                                                       }

                                                       return ResultInfo.Ok;
                                                   });

                    project.do_viewer_branch_changed(true);

                    return r;
                }

                /// <summary>
                /// Collects the distinct values a set of attributes holds across all objects. The
                /// value type is taken from the first attribute and applied to every attribute in
                /// the list. check_map deduplicates by key across attributes: TryAdd on a
                /// ConcurrentDictionary is atomic, and res_map is locked around each Add, so
                /// several calls can fill the same pair at once. Binary and other unlisted types
                /// add nothing.
                /// </summary>
                public ResultInfo GetUserAttribValues(
                    List<UserAttrib> attribs,
                    ConcurrentDictionary<long, long> check_map,
                    SortedList<Value, long> res_map)
                {
                    // Without user props there is nothing to read, and both maps are left as they
                    // were.
                    if (!isExistUserProps)
                        return ResultInfo.Ok;

                    return try_transaction((sqlc_) =>
                                           {
                                               if (attribs != null && attribs.Count > 0) 
                                               {
                                                   var attrib_type = attribs[0].value_type;
                                                   switch (attrib_type)
                                                   {
                                                       case (int) AttribBase.ValueType.Int64:
                                                       case (int) AttribBase.ValueType.DateTime:
                                                       case (int) AttribBase.ValueType.Bool:
                                                           foreach (var userAttrib in attribs)
                                                           {
                                                               string rv_table;
                                                               string value_table;

                                                               if (!getTableName(userAttrib, out rv_table, out value_table))
                                                                   continue;

                                                               // For integer, date and bool types value_id is the
                                                               // value itself, so it serves as both value and key:
                                                               // the value 5 found in two attributes is added once.
                                                               var query = $"SELECT DISTINCT rv.value_id AS value_id FROM {rv_table} rv";
                                                               foreach (UserValue attValues in sqlc.DeferredQuery<UserValue>(query))
                                                               {
                                                                   // An interrupt only ends the current table's scan;
                                                                   // the next attribute starts its own scan and leaves
                                                                   // at its first row if the flag is still set.
                                                                   if (IsRequestInterrupt)
                                                                   {
                                                                       break;
                                                                   }

                                                                   var id = attValues.value_id;
                                                                   if (!check_map.TryAdd(id, id))
                                                                       continue;

                                                                   lock (res_map)
                                                                   {
                                                                       res_map.Add(new Value((AttribBase.ValueType) attrib_type, attValues.value_id), id);
                                                                   }
                                                               }
                                                           }

                                                           break;

                                                       case (int) AttribBase.ValueType.Double:
                                                       case (int) AttribBase.ValueType.DoubleLength:
                                                       case (int) AttribBase.ValueType.DoubleAngle:
                                                       case (int) AttribBase.ValueType.DoubleArea:
                                                       case (int) AttribBase.ValueType.DoubleVolume:
                                                           foreach (var userAttrib in attribs)
                                                           {
                                                               string rv_table;
                                                               string value_table;

                                                               if (!getTableName(userAttrib, out rv_table, out value_table))
                                                                   continue;

                                                               var query = $"SELECT DISTINCT rv.value_id AS value_id FROM {rv_table} rv";
                                                               foreach (UserValue attValues in sqlc.DeferredQuery<UserValue>(query))
                                                               {
                                                                   if (IsRequestInterrupt)
                                                                   {
                                                                       break;
                                                                   }

                                                                   var id = attValues.value_id;
                                                                   if (!check_map.TryAdd(id, id))
                                                                       continue;

                                                                   lock (res_map)
                                                                   {
                                                                       // value_id holds the double's long form, turned back
                                                                       // through DoubleLongUnion; the raw long stays the
                                                                       // key, so equal stored longs are added once.
                                                                       res_map.Add(new Value((AttribBase.ValueType)attrib_type, new DoubleLongUnion { Long = attValues.value_id }.Double), id);
                                                                   }
                                                               }
                                                           }

                                                           break;

                                                       case (int) AttribBase.ValueType.IdentifierString:
                                                       case (int) AttribBase.ValueType.DisplayString:
                                                           foreach (var userAttrib in attribs)
                                                           {
                                                               string rv_table;
                                                               string value_table;

                                                               if (!getTableName(userAttrib, out rv_table, out value_table))
                                                                   continue;

                                                               // Strings need a join with the Value table, since
                                                               // the RV row only holds the row id.
                                                               var query = $"SELECT DISTINCT rv.value_id AS id, v.value as value FROM {rv_table} rv INNER JOIN {value_table} v ON v.id == rv.value_id";
                                                               foreach (ValueString val in sqlc.DeferredQuery<ValueString>(query))
                                                               {
                                                                   if (IsRequestInterrupt)
                                                                   {
                                                                       break;
                                                                   }

                                                                   // Strings are keyed by a hash of their text rather
                                                                   // than by value_id. Each Value table numbers its
                                                                   // rows on its own, so equal text from different
                                                                   // attributes is still added once.
                                                                   var id = (long) vim.Hash.Long(val.value);
                                                                   if (!check_map.TryAdd(id, id))
                                                                       continue;

                                                                   lock (res_map)
                                                                   {
                                                                       res_map.Add(new Value((AttribBase.ValueType) attrib_type, val.value), id);
                                                                   }
                                                               }
                                                           }

                                                           break;
                                                   }
                                               }

                                               return ResultInfo.Ok;
                                           });
                }
            }
        }
    }
}
