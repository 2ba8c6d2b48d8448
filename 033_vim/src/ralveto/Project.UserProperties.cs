/*
 * Keeps a project's user-defined attributes in their own SQLite connection, with an in-memory
 * cache of three views (by id, by hash, as a list) that is built on first read and dropped by
 * every committing transaction. Reads go through makeCache inside a transaction that is always
 * rolled back. Writes (Insert, Update, Delete, UpdateCategory) check access and then run in
 * try_transaction_commit; for non-local projects each write also appends an entry to the Log table
 * and rewrites the CONTENT_ID storage prop. The parameterless Update attaches the main-branch
 * content database and either replaces all attributes from it or reloads them and replays the
 * local log. UserPropsContent carries the content's ItemsLocation, which is moved into and out of
 * the response as bytes.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using amazon.lib;
using vim;
using SQLite;
using ralveto.db;

namespace ralveto {
    public partial class Project : IDisposable {        

        public partial class UserPropsContent : Project.Content {
            /// <summary>
            /// A null otherLocation is passed on as a null location; bytes that fail to deserialize
            /// are logged and count as not equal.
            /// </summary>
            public override bool IsLocalEquals(byte[] otherLocation) {
                ItemsLocation elocOther = null;
                if(otherLocation!=null) {
                    try {
                        elocOther = ItemsLocation.Deserialize(otherLocation);
                    } catch (System.Exception ex) {
                        Log.Write(ex.ToString()); return false;
                    }
                }
                return ItemsLocation.IsLocalEquals(location, elocOther);
            }
            /// <summary>
            /// Zero when no location has been set.
            /// </summary>
            public override long FilesSize { // размер в байтах
                get => location?.FilesSize ?? 0;
            }
            /// <summary>
            /// The getter adds the serialized location to the base response. The setter applies the
            /// base part first and replaces location only when the new response carries one, so a
            /// response without a location keeps the previous one.
            /// </summary>
            public override Responce responce {
                get {
                    var r = base.responce;
                    if(location != null)
                        r.location = ItemsLocation.SerializeToBytes(location);
                    return r;
                }
                set {
                    base.responce = value;
                    if(value.location != null)
                        location = ItemsLocation.Deserialize(value.location);
                }
            }
            public override bool RequiredForOpenProject => true;
            public override bool RequiredForLoad3D => true;
            /// <summary>
            /// Assigns through the responce property rather than the base field so the location
            /// bytes are deserialized as well.
            /// </summary>
            public UserPropsContent(Project project, Responce responce) : this(project) {
                this.responce = responce;
            }
            public UserPropsContent(Project project) : base(project) {
            }
        }

        /// <summary>
        /// Свойства пользователя
        /// </summary>
        public partial class UserProperties {
            Project project;
            /// <summary>
            /// Connection to the attributes database; the transaction helpers treat null as not
            /// open and lock on this instance to serialize access.
            /// </summary>
            SQLiteConnection _sqlc;

            /// <summary>
            /// makeCache checks only cacheMap, so nulling it is enough to force a reload; the other
            /// two are cleared to free them.
            /// </summary>
            void clearCache() {
                cacheMap = null;
                cacheHashMap = null;
                cacheList = null;
            }
            /// <summary>
            /// Leaves all three views non-null and empty, which makeCache then treats as already
            /// loaded without reading the table.
            /// </summary>
            void makeEmptyCache() {
                cacheMap = new Dictionary<long, UserAttrib>();
                cacheHashMap = new Dictionary<long, UserAttrib>();
                cacheList = new List<UserAttrib>();
            }
            /// <summary>
            /// Returns at once while a cache exists; otherwise reads the whole UserAttrib table
            /// inside a rolled-back transaction.
            /// </summary>
            ResultInfo makeCache() {
                if(!(cacheMap is null))
                    return ResultInfo.Ok;
                if(!IsOpen) {
                    return new ResultInfo(Result.UnexpectedError, "UserProps is closed");
                }
                // map.Add throws on a repeated id; the helper catches that and returns it as a
                // failed ResultInfo, leaving the cache unset.
                return try_transaction_rollback(sqlc => {
                    var map = new Dictionary<long, UserAttrib>();
                    var hashMap = new Dictionary<long, UserAttrib>();
                    var list = new List<UserAttrib>();
                    foreach(var item in sqlc.Table<UserAttrib>()) {
                        map.Add(item.id, item);
                        list.Add(item);
                        var hash = item.Hash;
                        // When several attributes share a hash, the hash view keeps only the first
                        // one read.
                        if(!hashMap.ContainsKey(hash)) hashMap.Add(hash, item);
                    }
                    // The fields are assigned only after the whole table was read, so a failure
                    // midway never leaves a partly filled cache.
                    cacheMap = map;
                    cacheHashMap = hashMap;
                    cacheList = list;
                    return ResultInfo.Ok;
                });
            }
            /// <summary>
            /// Hands out the cache dictionary itself, not a copy; it is null when loading failed,
            /// and a later commit replaces it rather than changing it.
            /// </summary>
            public ResultInfo GetCacheMap(out Dictionary<long, UserAttrib> map) {
                var r = makeCache();
                map = cacheMap;
                return r;
            }
            public ResultInfo GetCacheList(out List<UserAttrib> list) {
                var r = makeCache();
                list = cacheList;
                return r;
            }
            /// <summary>
            /// Returns the first cached attribute with the same hash, or null when there is none or
            /// the cache cannot be built.
            /// </summary>
            public UserAttrib GetAttribByHash(AttribBase attrib) {
                if(makeCache().IsOk) {
                    cacheHashMap.TryGetValue(attrib.Hash, out var ua);
                    return ua;
                } else
                    return null;
            }

            /// <summary>
            /// Производит транзакцию и откат транзакции, возвращает ResultInfo
            /// </summary>
            ResultInfo try_transaction_rollback(Func<SQLiteConnection, ResultInfo> func, bool isThrow = false) {
                // Copied once so the null check, the lock and the transaction all use the same
                // connection even if the field changes.
                var sqlc = _sqlc;
                if(sqlc is null) {
                    Log.Write($"Project.UserProps.try_transaction_rollback sqlc == null");
                    return new ResultInfo(Result.UnexpectedError, "UserProps not open");
                }
                lock(sqlc) {
                    // When a caller's transaction is already open, this call neither begins nor
                    // ends one, so nested calls share the outer transaction.
                    var isInTransaction = sqlc.IsInTransaction;
                    try {
                        if(!isInTransaction) sqlc.BeginTransaction();
                        var r = func(sqlc);
                        return r;
                    } catch(Exception ex) {
                        Log.Write(ex.ToString());
                        // With isThrow the exception is logged and rethrown; the finally block
                        // still runs the rollback.
                        if(isThrow) throw;
                        return ResultInfo.FromException(ex);
                    } finally {
                        if(!isInTransaction) {
                            try {
                                // Runs even after success, so anything func writes is discarded;
                                // this helper is meant for reads.
                                sqlc.Rollback(); // именно, роллбэк всегда
                            } catch {
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Производит транзакцию и коммит или откат транзакции, возвращает ResultInfo
            /// </summary>
            ResultInfo try_transaction_commit(Func<SQLiteConnection, ResultInfo> func, bool isThrow = false) {
                // Same open check and locking as try_transaction_rollback, but keeps func's
                // changes when it reports Ok.
                var sqlc = _sqlc;
                if(sqlc is null) {
                    Log.Write("Project.UserProps.try_transaction_commit sqlc == null");
                    return new ResultInfo(Result.UnexpectedError, "UserProps not open");
                }
                lock(sqlc) {
                    // Every commit attempt drops the cache, whatever the outcome, so the next read
                    // reloads from the table.
                    clearCache();
                    var isInTransaction = sqlc.IsInTransaction;
                    try {
                        if(!isInTransaction) sqlc.BeginTransaction();
                        var r = func(sqlc);
                        // Only the outermost call commits or rolls back; any result other than
                        // Result.Ok, including NoChanges, rolls the transaction back.
                        if(!isInTransaction) {
                            if(r.res == Result.Ok) {
                                sqlc.Commit();
                                // Counts successful outermost commits only.
                                ModifyCounter++;
                            } else {
                                sqlc.Rollback();
                            }
                        }
                        return r;
                    } catch(Exception ex) {
                        Log.Write(ex.ToString());
                        if(!isInTransaction) {
                            try {
                                sqlc.Rollback();
                            } catch { }
                        }
                        if(isThrow) throw;
                        return ResultInfo.FromException(ex);
                    }
                }
            }

            /// <summary>
            /// Возвращает Attrib по значению полей
            /// если iflags!=0 тогда из тех полей где есть значения выбрираются сответвующие поля из table
            /// Иначе возвращается list с одной единственной записью
            /// </summary>
            public List<UserAttrib> getAttribs(AttribBase att, int iflags, bool isShort = false) {
                // Scans the cached list. Each Ignore flag in iflags removes one name field from
                // the comparison, and a value_type of 0 matches any type. With both category flags
                // set, for example, attributes match on display_name and name across all
                // categories. string.Equals makes a null field match only a null field. The result
                // is null, not empty, when nothing matches or the cache cannot be loaded.
                if(!IsOpen) return null;
                if(!makeCache().IsOk) return null;
                var flags = (AttribBase.FlagsEnum)iflags;
                List<UserAttrib> r_list = null;
                foreach(var item in cacheList) {
                    if((flags & AttribBase.FlagsEnum.IgnoreCategoryUserName) == 0)
                        if(!string.Equals(att.category_display_name, item.category_display_name)) continue;
                    if((flags & AttribBase.FlagsEnum.IgnoreCategoryInternalName) == 0)
                        if(!string.Equals(att.category_name, item.category_name)) continue;
                    if((flags & AttribBase.FlagsEnum.IgnorePropertyUserName) == 0)
                        if(!string.Equals(att.display_name, item.display_name)) continue;
                    if((flags & AttribBase.FlagsEnum.IgnorePropertyInternalName) == 0)
                        if(!string.Equals(att.name, item.name)) continue;
                    if(att.value_type != 0)
                        if(att.value_type != item.value_type) continue;
                    if(r_list is null)
                        r_list = new List<UserAttrib>();
                    r_list.Add(item);
                }
                return r_list;
            }

            /// <summary>
            /// Возвращает UserAttrib по значению полей
            /// если iflags равен AttribBase.Flags.None тогда полность совпадающих  полей
            /// иначе из тех полей которые !=0
            /// </summary>
            public List<UserAttrib> getAttribs(string category_display_name,
                string category_name,
                string display_name,
                string name,
                int iflags,
                bool isShort = false,
                int value_type = 0
                ) {
                // Same matching as the overload above, with the fields given one by one;
                // value_type 0 again means any type.
                if(!IsOpen) return null;
                var flags = (AttribBase.FlagsEnum)iflags;
                if(!makeCache().IsOk) return null;
                List<UserAttrib> r_list = null;
                foreach(var item in cacheList) {
                    if((flags & AttribBase.FlagsEnum.IgnoreCategoryUserName) == 0)
                        if(!string.Equals(category_display_name, item.category_display_name)) continue;
                    if((flags & AttribBase.FlagsEnum.IgnoreCategoryInternalName) == 0)
                        if(!string.Equals(category_name, item.category_name)) continue;
                    if((flags & AttribBase.FlagsEnum.IgnorePropertyUserName) == 0)
                        if(!string.Equals(display_name, item.display_name)) continue;
                    if((flags & AttribBase.FlagsEnum.IgnorePropertyInternalName) == 0)
                        if(!string.Equals(name, item.name)) continue;
                    if(value_type != 0)
                        if(value_type != item.value_type) continue;
                    if(r_list is null)
                        r_list = new List<UserAttrib>();
                    r_list.Add(item);
                }
                return r_list;
            }

            /// <summary>
            /// Lists distinct (category_name, category_display_name) pairs in the order they are
            /// first seen, leaving out the category of EntityAttributes.EvvirelNameAttrib. Pairs
            /// are deduplicated by NameType.Hash. lst is non-null even when the cache fails, in
            /// which case it stays empty and the error is returned.
            /// </summary>
            public ResultInfo GetCategories(out List<Project.Props5.Search.PropertyCondition.NameType> lst) {
                lst = new List<Project.Props5.Search.PropertyCondition.NameType>();
                var r = makeCache();
                if(r.IsOk) {
                    var evvirelNameAttrib = EntityAttributes.EvvirelNameAttrib;
                    var set = new HashSet<long>();
                    foreach(var item in cacheList) {
                        if(
                                string.Equals(item.category_name, evvirelNameAttrib.category_name) &&
                                string.Equals(item.category_display_name, evvirelNameAttrib.category_display_name)
                        ) continue;
                        var t = new Project.Props5.Search.PropertyCondition.NameType(item.category_name, item.category_display_name);
                        var hash = t.Hash;
                        if(set.Contains(hash)) continue;
                        set.Add(hash);
                        lst.Add(t);
                    }
                }
                return r;
            }

            /// <summary>
            /// Exact match on both names: category.Internal against category_name and
            /// category.Value against category_display_name.
            /// </summary>
            public ResultInfo GetAttribs(Project.Props5.Search.PropertyCondition.NameType category, out List<UserAttrib> lst) {
                lst = new List<UserAttrib>();
                var r = makeCache();
                if(r.IsOk) {
                    foreach(var item in cacheList) {
                        if(
                                string.Equals(category.Internal, item.category_name) &&
                                string.Equals(category.Value, item.category_display_name)
                        ) lst.Add(item);
                    }
                }
                return r;
            }

            /// <summary>
            /// Case-insensitive, culture-invariant substring test on display_name; attributes with
            /// no display name are skipped, and an empty substring matches all the others.
            /// </summary>
            public ResultInfo GetAttribsByNameContains(string substring, out List<UserAttrib> lst) {
                lst = new List<UserAttrib>();
                var r = makeCache();
                if(r.IsOk) {
                    foreach(var item in cacheList) {
                        if(string.IsNullOrEmpty(item.display_name)) continue;
                        if(item.display_name.IndexOf(substring, StringComparison.InvariantCultureIgnoreCase) < 0)
                            continue;
                        lst.Add(item);
                    }
                }
                return r;
            }

            /// <summary>
            /// user_attribs всегда будет равным или больше (может быть null) attribs
            /// </summary>
            public ResultInfo GetQuickAttribs(List<AttribBase> attribs, AttribBase.FlagsEnum flags, out List<UserAttrib> user_attribs) {
                // The output is parallel to attribs: one entry per input, null where nothing
                // matched. For inputs [a, b] where only b is found, the result is [null, ub]. With
                // flags None the lookup is by hash; otherwise the first match from getAttribs is
                // used. When no input matches, or the cache fails, user_attribs is null.
                user_attribs = null;
                var r = makeCache();
                if(r.IsOk) {
                    user_attribs = new List<UserAttrib>(attribs.Count);
                    var isAttrib = false;
                    if(flags == AttribBase.FlagsEnum.None) {
                        foreach(var item in attribs) {
                            if(cacheHashMap.TryGetValue(item.Hash, out var ua)) {
                                isAttrib = true;
                                user_attribs.Add(ua);
                            } else {
                                user_attribs.Add(null);
                            }
                        }
                    } else {
                        foreach(var item in attribs) {
                            var list = getAttribs(item, (int)flags);
                            var ua = list?[0];
                            if(ua != null) {
                                isAttrib = true;
                                user_attribs.Add(ua);
                            } else {
                                user_attribs.Add(null);
                            }
                        }
                    }
                    if(!isAttrib) user_attribs = null;
                }
                return r;
            }

            /// <summary>
            /// The log record takes the attribute's fields plus its id and the operation, so the
            /// change can be replayed later by applayLog.
            /// </summary>
            void addLog(SQLiteConnection sqlc, UserAttrib userAttrib, int op) {
                var rec = new DbProjectLog { attrib_id = userAttrib.id, op = op };
                rec.CopyFrom(userAttrib);
                sqlc.Insert(rec);
            }

            void insert(SQLiteConnection sqlc, UserAttrib userAttrib) {
                sqlc.Insert(userAttrib);
                // Local projects keep no change log; for others the CONTENT_ID row is rewritten
                // with only its id set.
                if(!project.IsLocal) {
                    addLog(sqlc, userAttrib, DbProjectLog.OP.INSERT);
                    sqlc.InsertOrReplace(new DbStorageProp { id = DbStorageProp.CONTENT_ID });
                }
            }

            /// <summary>
            /// The checks run in order: open, then permission (non-local projects only), then
            /// platform and local storage. The row is written only after they all pass, and
            /// listeners are notified only after a successful commit.
            /// </summary>
            public ResultInfo Insert(UserAttrib userAttrib) {
                if(!IsOpen) {
                    return new ResultInfo(Result.UnexpectedError, "UserProps is closed");
                }
                if(!project.IsLocal && !project.IsEnable(Marker.OP.ManageObjectProperties, true)) return new ResultInfo(Result.AccessDenied);
                if(!HostApp.IsRuntimePcOrUnity && project.IsLocalStorage) {
                    return ResultInfo.IosLocalStorage;
                }
                var r = try_transaction_commit(sqlc => {
                    long id;
                    for(; ; ) {
                        // The id comes from hashing a new GUID and is made non-negative; the loop
                        // draws again until no row has that id.
                        id = (long)vim.Hash.Long(Guid.NewGuid().ToByteArray());
                        if(id < 0) id = -id;
                        var row = sqlc.Find<UserAttrib>(id);
                        if(row is null) break;
                    }
                    // The caller's object receives the new id here, before the insert is known to
                    // succeed.
                    userAttrib.id = id;
                    insert(sqlc, userAttrib);
                    return ResultInfo.Ok;
                });
                if(r.IsOk) project.doUserPropsInserted();
                return r;
            }

            /// <summary>
            /// Earlier UPDATE entries for this attribute are removed before the new one is added,
            /// so the log holds at most one update per attribute, after any INSERT entry it has.
            /// </summary>
            void update(SQLiteConnection sqlc, UserAttrib userAttrib) {
                sqlc.Update(userAttrib);
                if(!project.IsLocal) {
                    var opUpdate = DbProjectLog.OP.UPDATE;
                    foreach(var item in
                       sqlc.Table<DbProjectLog>().
                           Where(row => row.attrib_id == userAttrib.id && row.op == opUpdate)) {
                        sqlc.Delete<DbProjectLog>(item.id);
                    }
                    addLog(sqlc, userAttrib, opUpdate);
                    sqlc.InsertOrReplace(new DbStorageProp { id = DbStorageProp.CONTENT_ID });
                }
            }

            /// <summary>
            /// Refuses the built-in units-and-transform attribute. A missing row gives NoChanges,
            /// which rolls back and skips the notification.
            /// </summary>
            public ResultInfo Update(UserAttrib userAttrib) {
                if(!IsOpen) {
                    return new ResultInfo(Result.UnexpectedError, "UserProps is closed");
                }
                if(!project.IsLocal && !project.IsEnable(Marker.OP.ManageObjectProperties, true))
                    return new ResultInfo(Result.AccessDenied);
                if(userAttrib.id == EntityAttributes.EvvirelUnitsAndTrasformAttrib.id)
                    return new ResultInfo(Result.AccessDenied);
                if(!HostApp.IsRuntimePcOrUnity && project.IsLocalStorage) {
                    return ResultInfo.IosLocalStorage;
                }

                var r = try_transaction_commit(sqlc => {
                    var row = sqlc.Find<UserAttrib>(userAttrib.id);
                    if(row is null)
                        return new ResultInfo(Result.NoChanges, "Updating UserAttrib not found");
                    // The stored value_type overrides the caller's, so an update never changes an
                    // attribute's type.
                    userAttrib.value_type = row.value_type;
                    update(sqlc, userAttrib);
                    return ResultInfo.Ok;
                });
                if(r.IsOk) project.doUserPropsUpdated();
                return r;
            }

            /// <summary>
            /// Same guards as Update. The row is not looked up first, so the DELETE log entry is
            /// written even when no row had that id.
            /// </summary>
            public ResultInfo Delete(UserAttrib userAttrib) {
                if(!IsOpen) {
                    return new ResultInfo(Result.UnexpectedError, "UserProps is closed");
                }
                if(!project.IsLocal && !project.IsEnable(Marker.OP.ManageObjectProperties, true))
                    return new ResultInfo(Result.AccessDenied);
                if(userAttrib.id == EntityAttributes.EvvirelUnitsAndTrasformAttrib.id)
                    return new ResultInfo(Result.AccessDenied);
                    if(!HostApp.IsRuntimePcOrUnity && project.IsLocalStorage) {
                        return ResultInfo.IosLocalStorage;
                    }

                var r = try_transaction_commit(sqlc => {
                    // A DELETE log entry is written for non-local projects, so a later refresh
                    // from main content that applies the log removes the row again.
                    sqlc.Delete(userAttrib);
                    if(!project.IsLocal) {
                        addLog(sqlc, userAttrib, DbProjectLog.OP.DELETE);
                        sqlc.InsertOrReplace(new DbStorageProp { id = DbStorageProp.CONTENT_ID });
                    }
                    return ResultInfo.Ok;
                });
                if(r.IsOk) project.doUserPropsDeleted();
                return r;
            }

            /// <summary>
            /// Renames one category on every attribute that has exactly the from pair, and refuses
            /// to rename the category of the built-in units-and-transform attribute. Each row goes
            /// through update, so each gets its own log entry. When no row matches, NoChanges rolls
            /// the transaction back.
            /// </summary>
            public ResultInfo UpdateCategory(
            Project.Props5.Search.PropertyCondition.NameType from,
            Project.Props5.Search.PropertyCondition.NameType to
            ) {
                if(!IsOpen) {
                    return new ResultInfo(Result.UnexpectedError, "UserProps is closed");
                }
                if(!project.IsLocal && !project.IsEnable(Marker.OP.ManageObjectProperties, true))
                    return new ResultInfo(Result.AccessDenied);
                if(string.Equals(EntityAttributes.EvvirelUnitsAndTrasformAttrib.category_display_name, from.Value) &&
                    string.Equals(EntityAttributes.EvvirelUnitsAndTrasformAttrib.category_name, from.Internal)
                    )
                    return new ResultInfo(Result.AccessDenied);
                if(!HostApp.IsRuntimePcOrUnity && project.IsLocalStorage) {
                    return ResultInfo.IosLocalStorage;
                }

                var r = try_transaction_commit(sqlc => {
                    bool isUpdate = false;
                    foreach(var row in
                        sqlc.Table<UserAttrib>().
                            Where(row => row.category_name == from.Internal && row.category_display_name == from.Value)) {
                        isUpdate = true;
                        row.category_name = to.Internal;
                        row.category_display_name = to.Value;
                        update(sqlc, row);
                    }
                    var result = isUpdate ? ResultInfo.Ok : new ResultInfo(Result.NoChanges);
                    return result;
                });
                if(r.IsOk) project.doUserPropsUpdated();
                return r;
            }

            /// <summary>
            /// Null when the main branch has no user_props response or the response has no
            /// location.
            /// </summary>
            public Project.Content GetContentFromMainBranch(Project prj, ProjectRev projectRev = null) {
                var responce = prj.queryContentFromMainBranch(ContentType.user_props, projectRev);
                if(responce is null) return null;
                if(responce.location == null) return null;
                return new UserPropsContent(prj, responce);
            }
            /// <summary>
            /// Same as GetContentFromMainBranch, but asks the project for the given revision
            /// through queryContent.
            /// </summary>
            UserPropsContent getContent(Project prj, ProjectRev projectRev) {
                var responce = prj.queryContent(ContentType.user_props, projectRev);
                if(responce is null) return null;
                if(responce.location == null) return null;
                return new UserPropsContent(prj, responce);
            }

            /// <summary>
            /// Reports whether any main-branch content in the project database has this uuid. exist
            /// stays false when the query fails, and the failure is returned.
            /// </summary>
            ResultInfo isExistContent(string uuid, out bool exist) {
                bool isExist = exist = false;
                var r = project.try_transaction_rollback(dbc => {
                    var list = dbc.Query<Responce>(
                        "SELECT c.id AS content_id, c.loc_id as loc_id " +
                        "FROM Content c INNER JOIN ContentUUID cu ON cu.id == c.id " +
                        "INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " +
                        "WHERE cu.uuid == ? AND pr.branch_type == ?",
                        uuid, ProjectBranchType.main
                    );
                    if(!(list is null) && list.Count > 0)
                        isExist = true;
                    return ResultInfo.Ok;
                });
                exist = isExist;
                return r;
            }

            /// <summary>
            /// Acts only on a viewer revision, and loads the main-branch revision with the same
            /// number. Missing revision, content or local file all end with Ok and no changes.
            /// </summary>
            public ResultInfo Update() {
                if(!IsOpen) {
                    return new ResultInfo(Result.UnexpectedError, "UserProps is closed");
                }
                var pr = project.currentProjectRev;
                if(pr.branch_type != ProjectBranchType.viewer) return ResultInfo.Ok;
                var prMain = project.GetRevision(ProjectBranchType.main, pr.number);
                if(prMain is null) return ResultInfo.Ok;
                var content = getContent(project, prMain);
                if(content is null) return ResultInfo.Ok;
                string contentUUID = null;
                project.try_transaction_rollback(dbc => {
                    contentUUID = dbc.Find< ContentUUID > (content.content_id).uuid;
                    return ResultInfo.Ok;
                });
                // Uses the first local file of the content as the database to attach; an empty
                // path means nothing to load.
                var path = content.FullLocalPathByIndex(0);
                if(string.IsNullOrEmpty(path)) {
                    Log.Write("UserProps: cloud content is empty, ignore");
                    return ResultInfo.Ok;
                }
                try {
                    // SQLite cannot attach a database inside a transaction, so the attach happens
                    // before try_transaction_commit and the detach after it.
                    _sqlc.Execute("ATTACH DATABASE ? AS content", path);
                } catch(Exception ex) {
                    Log.Write(ex.ToString());
                    return new ResultInfo(Result.UnexpectedError, ex.Message, ex);
                }
                // When a stored cloud uuid exists and either equals the current content uuid or
                // still exists on the main branch, the local log and attributes are replaced from
                // the attached content. A stored uuid unknown to the main branch gives NoChanges.
                // With no stored uuid the else branch reloads and replays the log.
                var r = try_transaction_commit(sqlc => {
                    bool isReplaceCloudDb = false;
                    var st = sqlc.Find<DbStorageProp>(DbStorageProp.CLOUD_UUID)?.prop;
                    if(!string.IsNullOrEmpty(st)) {
                        isReplaceCloudDb = string.Equals(st, contentUUID);
                        if(!isReplaceCloudDb) {
                            isExistContent(st, out isReplaceCloudDb);
                            if(!isReplaceCloudDb)
                                return new ResultInfo(Result.NoChanges, "Нет свойств пользователя");
                        }
                    }
                    if(isReplaceCloudDb) {
                        // сделан новый коммит, заменяем UserAttrib
                        sqlc.InsertOrReplace(new DbStorageProp { id = DbStorageProp.CONTENT_ID });
                        sqlc.InsertOrReplace(new DbStorageProp { id = DbStorageProp.CLOUD_UUID, prop = contentUUID });
                        // The log is emptied because the replaced table no longer has the changes
                        // it recorded.
                        sqlc.Execute("DELETE FROM Log");
                        sqlc.Execute("DELETE FROM UserAttrib");
                        // SELECT * copies by column position, so both UserAttrib tables need the
                        // same columns in the same order.
                        sqlc.Execute("INSERT INTO UserAttrib SELECT * FROM content.UserAttrib");
                        // Put back after the copy because the DELETE removed it and the attached
                        // content may not contain it.
                        sqlc.InsertOrReplace(EntityAttributes.EvvirelUnitsAndTrasformAttrib);
                        return ResultInfo.Ok;
                    } else {
                        // pull применяем лог
                        var clr = sqlc.Find<DbStorageProp>(DbStorageProp.CLOUD_UUID)?.prop;
                        // Compares against the stored uuid read again inside this transaction;
                        // when it already names the current content there is nothing to do.
                        if(string.Equals(contentUUID, clr))
                            return new ResultInfo(Result.NoChanges);
                        sqlc.Execute("DELETE FROM UserAttrib");
                        sqlc.Execute("INSERT INTO UserAttrib SELECT * FROM content.UserAttrib");
                        // Local changes are replayed on top of the freshly copied rows, so they
                        // survive the reload.
                        applayLog(sqlc, "UserAttrib");
                        sqlc.InsertOrReplace(EntityAttributes.EvvirelUnitsAndTrasformAttrib);
                        sqlc.InsertOrReplace(new DbStorageProp { id = DbStorageProp.CLOUD_UUID, prop = contentUUID });
                        return ResultInfo.Ok;
                    }
                });
                // NoChanges has already rolled the transaction back and is reported to the caller
                // as success.
                if(r.res == Result.NoChanges) r = ResultInfo.Ok;
                try {
                    // Runs whether the transaction succeeded or not, so the next Update can attach
                    // again; a failed detach is only logged.
                    _sqlc.Execute("DETACH DATABASE content");
                } catch(Exception ex) {
                    Log.Write(ex.ToString());
                }
                return r;
            }

            /// <summary>
            /// ТІЛЬКИ для Update - обновление user_attrib
            /// </summary>
            void applayLog(SQLiteConnection sqlc, string table_name) {
                // Replays entries in id order, which is the order they were written. An INSERT
                // overwrites any row with the same id; UPDATE and DELETE skip ids that are no
                // longer present.
                foreach(var item in sqlc.DeferredQuery<DbProjectLog>("SELECT * FROM Log ORDER BY id")) {
                    switch(item.op) {
                        case DbProjectLog.OP.INSERT: {
                                var row = new UserAttrib();
                                row.CopyFrom(item);
                                // The log record's own id is its entry number; attrib_id restores
                                // the attribute's id.
                                row.id = item.attrib_id;
                                sqlc.InsertOrReplace(row, table_name);
                                break;
                            }

                        case DbProjectLog.OP.UPDATE:
                            var upt = sqlc.Find<UserAttrib>(item.attrib_id, table_name);
                            if(!(upt is null)) {
                                upt.CopyFrom(item);
                                sqlc.Update(upt, table_name);
                            }
                            break;
                        case DbProjectLog.OP.DELETE:
                            var del = sqlc.Find<UserAttrib>(item.attrib_id, table_name);
                            if(!(del is null))
                                sqlc.Delete(del, table_name);
                            break;
                    }
                }
            }




        }

    }

}
