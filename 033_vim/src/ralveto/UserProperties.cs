/*
 * Keeps a project's user-defined attributes in an SQLite store and moves them between that local
 * store and per-revision cloud content files. Open picks the store by the current revision's
 * branch: a viewer revision opens or rebuilds a writable props.db in a ".user" folder beside the
 * project, while a main revision opens that revision's content file read-only. Edits are journaled
 * in the Log table, and the two StorageProp rows carry a pending content uuid and the uuid of the
 * cloud content the local table already matches. CommitBeginImpl writes a new content file, either
 * from the local table or from the previous content plus the journal, and CommitEndImpl then
 * settles or drops that pending state. CloudToLocal, LocalToCloud, RestoreRevision and the resets
 * change the same state and then pass the same request on to each CAD and part connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SQLite;
using amazon.lib;
using vim;
using ralveto.db;

namespace ralveto
{
    public partial class Project
    {
        /// <summary>
        /// Пользовательские свойства объектов
        /// </summary>
        public partial class UserProperties
        {
            #region TABLES

            /// <summary>
            /// Change journal: each row names a UserAttrib by attrib_id and stores an Op code;
            /// CommitBeginImpl treats an empty Log as nothing to commit, and a successful
            /// CommitEndImpl, CloudToLocal, LocalToCloud, RestoreRevision and ResetAttribs all
            /// empty it.
            /// </summary>
            [SQLite.Table("Log")]
            public class DbProjectLog : AttribBase
            {
                ///<summary>
                ///Первый столбец, должен быть первичным(целочилсленным)
                ///</summary>
                [PrimaryKey, AutoIncrement] public long id { get; set; }
                //Код операции с атрибутом
                public int op { get; set; }
                //id атрибута в таблице DB_Attributes
                [Indexed] public long attrib_id { get; set; }

                //операци с атрибутом
                public enum Op : int
                {
                    //Добавлен атрибут
                    Add = 0,
                    //Обновлён параметр
                    Update = 1,
                    //Удалён атрибут
                    Delete = 2
                }
                /// <summary>The Op values as the int the log rows store (Project.UserProperties.cs writes and replays them).</summary>
                public static class OP { public const int INSERT = (int)Op.Add, UPDATE = (int)Op.Update, DELETE = (int)Op.Delete; }
            }

            /// <summary>
            /// Key-value table with two fixed rows (see CONTENT_ID and CLOUD_UUID) holding commit
            /// state; rows are always written with InsertOrReplace, so each id has at most one row.
            /// </summary>
            [Table("StorageProp")]
            public class DbStorageProp
            {
                /// <summary>
                /// Not auto-incremented: callers set id to 1 or 2 themselves.
                /// </summary>
                [PrimaryKey] public long id { get; set; }
                /// <summary>Row ids: 1 marks local edits of the content, 2 holds the cloud content uuid the cache matches.</summary>
                public const long CONTENT_ID = 1, CLOUD_UUID = 2;
                /// <summary>
                /// Writing a row with only id set stores null here, and readers treat null or empty
                /// as "no value".
                /// </summary>
                public string prop { get; set; }
            }

            #endregion

            #region INTERNALS

            public int ModifyCounter { get; private set; } = 0;
            private Dictionary<long, ralveto.db.UserAttrib> cacheMap = null;
            private Dictionary<long, ralveto.db.UserAttrib> cacheHashMap = null;

            /// <summary>
            /// Свойства хранимые в базе
            /// </summary>
            private List<ralveto.db.UserAttrib> cacheList = null;

            #endregion

            #region CommitBegin

            /// <summary>
            /// Resets commit state and journals every stored attribute as added, so the next
            /// CommitBeginImpl finds a non-empty Log; the system attribute
            /// EvvirelUnitsAndTrasformAttrib is left out of the journal. It opens no transaction of
            /// its own and runs on the caller's connection.
            /// </summary>
            private ResultInfo MarkAllAttribsAsAdded(SQLiteConnection sqlc)
            {
                // Clearing row 2 means that, when a previous content with a uuid exists, the next
                // CommitBeginImpl will not copy this table as it stands but will rebuild from that
                // content plus the journal.
                sqlc.InsertOrReplace(new DbStorageProp() { id =  1 }); 
                sqlc.InsertOrReplace(new DbStorageProp() { id =  2 });
                sqlc.Execute ("DELETE FROM Log");

                foreach(var attrib in sqlc.Table<ralveto.db.UserAttrib> ())
                    if (attrib.id != EntityAttributes.EvvirelUnitsAndTrasformAttrib.id)
                        addLog (sqlc, attrib, (int) DbProjectLog.Op.Add);

                return ResultInfo.Ok;
            }

            /// <summary>
            /// Starts a commit of the user attributes for the current revision. It returns Ok at
            /// once if the Log is empty; otherwise it creates a new content file named by a fresh
            /// uuid, fills it, records the uuid in StorageProp row 1, and replaces the revision's
            /// user_props records in the project database. CommitEndImpl must follow to settle or
            /// drop row 1.
            /// </summary>
            internal ResultInfo CommitBeginImpl (ralveto.db.ProjectRev lastUpdateRev)
            {
                if (!IsOpen)
                    return new ResultInfo (Result.UnexpectedError, "UserProps is closed");
                
                var log_count = 0;
                // The count runs in a transaction that is rolled back, so reading the Log changes
                // nothing.
                ResultInfo rv = try_transaction_rollback( (sqlc => { 
                    log_count = sqlc.ExecuteScalar<int>("SELECT COUNT(*) FROM Log");
                    return ResultInfo.Ok;
                }), false); 
                if (!rv.IsOk) return rv;
                // With no journaled change, no file is created and no project record is touched.
                if (log_count == 0) return ResultInfo.Ok;

                UserPropsContent lastUpdateContent = null;
                string lastUpdateContentUUID = null;
                // A null lastUpdateRev, or a revision without content, leaves lastUpdateContent
                // null, which later forces the local table to be copied as it stands.
                if (lastUpdateRev != null) {
                    lastUpdateContent = getContent(project, lastUpdateRev);
                    if (lastUpdateContent != null) {
                        // The previous content's uuid comes from the project database so it can be
                        // compared below with StorageProp row 2.
                        project.try_transaction_rollback(dbc => {
                            var content_record = dbc.Find<ContentUUID>(lastUpdateContent.content_id);
                            lastUpdateContentUUID = content_record.uuid;
                            return ResultInfo.Ok;
                        });
                    }
                }

                var content = new ralveto.db.Content () { project_revision_id = project.currentProjectRev.id, content_type = ContentType.user_props };
                // The "N" format gives 32 hex digits with no hyphens; the same string names the
                // file (uuid + ".db"), goes into row 1 and is stored with the project content
                // record.
                var content_uuid = Guid.NewGuid ().ToString ("N");
                var location_name = content_uuid + ".db";
                // A one-item location list pointing at the new file with cloud_flags 1; its
                // serialized bytes are used both for the Responce that resolves the local path and
                // for the content record inserted at the end.
                var file_spec = ItemsLocation.CreateEmpty (1);
                file_spec.items[0].file_name = location_name;
                file_spec.items[0].cloud_flags = 1;
                var content_location = ItemsLocation.SerializeToBytes (file_spec);
                var responce = new ralveto.db.Responce () { location = content_location, branch_folder = project.currentProjectRev.branch_folder };
                // Built from this Responce, the content object resolves item 0 to a local path
                // under the current revision's branch folder.
                var content_new = new UserPropsContent (project, responce);
                var content_new_path = content_new.FullLocalPathByIndex (0);
                try {
                    // The new file gets only the UserAttrib table, and its connection is closed
                    // before _sqlc attaches the file below.
                    Utils.EnsureDirectory (content_new_path);
                    using (var sqlc = new SQLiteConnection (content_new_path, true)) {
                        // InitDB runs while the file is still empty, so its page size and encoding
                        // take effect.
                        InitDB (sqlc);
                        sqlc.CreateTable<UserAttrib> ();
                    }

                } catch (Exception ex) {
                    // Failing here ends the commit before anything is attached or written, and the
                    // Log is left as it was.
                    Log.Write (ex.ToString ());
                    return ResultInfo.FromException (ex);
                }

                //
                // Если пользовательские свойства совпадают с текущим, используем кеширование
                //
                string cacheUpdateUUID = null;
                // Row 2 holds the uuid of the cloud content the local table last matched, written
                // by CommitEndImpl or RestoreRevision.
                rv = try_transaction_rollback( (sqlc => {
                    var cu = sqlc.Find<DbStorageProp>(2);
                    cacheUpdateUUID = cu?.prop;
                    return ResultInfo.Ok;
                }), false); 
                if (!rv.IsOk) return rv;

                // The local table is copied directly when there is no previous content, or when
                // row 2 equals the previous content's uuid. Example: row 2 "a1" and previous uuid
                // "a1" give useCache true; previous uuid "b2" means the previous file is attached
                // and the journal replayed onto a copy.
                var useCache = lastUpdateContent == null || string.Equals(cacheUpdateUUID, lastUpdateContentUUID); 

                // SQLite refuses ATTACH inside a transaction, so the files are attached on _sqlc
                // before try_transaction_commit opens one and detached after it ends.
                try {
                    // When useCache is false, lastUpdateContent cannot be null, because a null one
                    // makes useCache true.
                    if (!useCache)
                        _sqlc.Execute ("ATTACH DATABASE ? AS content", lastUpdateContent.FullLocalPathByIndex ());
                    _sqlc.Execute ("ATTACH DATABASE ? AS new_content", content_new_path); 
                }
                catch (Exception ex) {
                    Log.Write (ex.ToString ());
                    return new ResultInfo (Result.UnexpectedError, ex.Message, ex);
                }

                rv = try_transaction_commit ((sqlc => { 

                    if (useCache) {
                        // Copy path: the new file receives the local rows unchanged.
                        sqlc.Execute("INSERT INTO new_content.UserAttrib SELECT * FROM UserAttrib");
                    } else {
                        // Rebuild path: start from the previous content's rows, replay the journal
                        // onto that copy with applayLog, then overwrite the local table with the
                        // result so both hold the same rows.
                        sqlc.Execute("INSERT INTO new_content.UserAttrib SELECT * FROM content.UserAttrib");
                        applayLog(sqlc, "new_content.UserAttrib");
                        sqlc.Execute("DELETE FROM UserAttrib");
                        sqlc.Execute("INSERT INTO UserAttrib SELECT * FROM new_content.UserAttrib"); 
                    }
                    // Row 1 now holds the new uuid; CommitEndImpl reads it to tell whether a
                    // commit is pending.
                    sqlc.InsertOrReplace(new DbStorageProp() { id = 1, prop = content_uuid });
                    return ResultInfo.Ok;
                }), false);

                // Detach errors are only logged and leave rv unchanged, so they never fail an
                // attribute transaction that succeeded.
                try {
                    if (!useCache)
                        _sqlc.Execute("DETACH DATABASE content");
                    _sqlc.Execute("DETACH DATABASE new_content");
                } catch (Exception ex) {
                    Log.Write (ex.ToString ());
                }

                // Project records change only after the attribute transaction succeeded.
                if (rv.IsOk) {
                    // удаляем старые записи
                    rv = project.try_transaction_commit ((dbc => {
                        // Every existing user_props record of the current revision is deleted
                        // before the new one is inserted, leaving one record for the revision.
                        var old_content_list = project.queryContent (ContentType.user_props, project.currentProjectRev.id);
                        if (old_content_list != null) {
                            foreach (var rec in old_content_list) {
                                var old_content = new ralveto.db.Content () { id = rec.content_id, loc_id = rec.loc_id }; 
                                Project.Delete (dbc, old_content);
                            }
                        }
                        Project.Insert (dbc, content, content_uuid, content_location); 
                        return ResultInfo.Ok;
                    }));
                }
                return rv;
            }

            #endregion

            #region CommitEnd

            /// <summary>
            /// Finishes a commit begun by CommitBeginImpl. With ok, the uuid pending in row 1 moves
            /// to row 2 and the Log is cleared, marking the local table as matching that cloud
            /// content. Without ok, row 1 is cleared but the Log is kept, so the changes stay
            /// pending, and the current revision's user_props records are deleted from the project
            /// database. In both cases an empty row 1 returns NoChanges and changes nothing.
            /// </summary>
            internal ResultInfo CommitEndImpl (bool ok)
            {
                if (ok) {
                    //
                    // Обработка результатов обновления
                    return try_transaction_commit( (sqlc => { 
                        var storageProp = sqlc.Find<DbStorageProp>(1);
                        var cloud_content_uuid = storageProp?.prop;
                        if (string.IsNullOrEmpty(cloud_content_uuid))
                            return new ResultInfo(Result.NoChanges);

                        // Example: row 1 "a1" with row 2 "b2" ends as row 1 null and row 2 "a1".
                        sqlc.InsertOrReplace(new DbStorageProp() { id = 1 });
                        sqlc.InsertOrReplace(new DbStorageProp() { id = 2, prop = cloud_content_uuid });
                        sqlc.Execute("DELETE FROM Log"); 
                        return ResultInfo.Ok; 
                    }), false);
                } else {
                    //
                    // NOTE: Возможно неправильно патч формировали.
                    // Обработка результатов НЕ обновления - без записи, потроить почистили временные записи из файла '.ready'.
                    ResultInfo rv = try_transaction_commit( (sqlc => { 
                        var storageProp = sqlc.Find<DbStorageProp>(1);
                        var cloud_content_uuid = storageProp?.prop;
                        if (string.IsNullOrEmpty(cloud_content_uuid))
                            return new ResultInfo (Result.NoChanges);

                        // Row 2 keeps its old value, so the next CommitBeginImpl still compares
                        // against the content matched before.
                        sqlc.InsertOrReplace (new DbStorageProp () { id = 1 }); 
                        return ResultInfo.Ok;
                    }), false); 

                    if (rv.IsOk) {
                        // The outcome of this project transaction is not checked; the method
                        // returns the attribute transaction's result.
                        this.project.try_transaction_commit ((dbc => {
                            var old_content_list = this.project.queryContent (ContentType.user_props, this.project.currentProjectRev.id);
                            if (old_content_list != null) {
                                foreach (var rec in old_content_list) {
                                    var old_content = new db.Content () { id = rec.content_id, loc_id = rec.loc_id }; 
                                    Project.Delete (dbc, old_content);
                                }
                            }
                            return ResultInfo.Ok;
                        }));
                    }

                    return rv;
                }
            }

            #endregion


            #region PROPERTIES

            /// <summary>
            /// The store is open only while a connection exists; openRO leaves it closed when the
            /// revision has no user-props content.
            /// </summary>
            public bool IsOpen
            {
                get { return _sqlc != null; }
            }

            public bool IsChangedAttribs
            {
                get { 
                    if (!IsOpen) return false;
                    var log_count = 0;
                    // If this transaction fails, log_count stays 0 and the property reports no
                    // change.
                    ResultInfo rv = try_transaction_rollback( (sqlc => { 
                        log_count = sqlc.ExecuteScalar<int>("SELECT COUNT(*) FROM Log");
                        return ResultInfo.Ok;
                    }), false);
                    return log_count > 0;
                }
            }

            /// <summary>
            /// True when any CAD or CAD-part content file of the current revision has a
            /// ".user/props.db" in its own folder. Example: a file at /p/x/a.cad counts as changed
            /// when /p/x/.user/props.db exists; content that is not present locally is skipped.
            /// </summary>
            public bool IsChangedValues
            {
                get {
                    if (!IsOpen) return false;
                    var changed = false;
                    // Only reads happen here, and the project transaction is rolled back.
                    ResultInfo rv = project.try_transaction_rollback((dbc =>{

                        var old_content_list = project.queryContent (ContentType.cad, project.currentProjectRev.id);
                        if (old_content_list != null) {
                            foreach (var rec in old_content_list) {
                                var old_content = new ItemContent (this.project, rec); 
                                if (old_content != null) {
                                    var file_name = old_content.FullLocalPathByIndex (0);
                                    if (!string.IsNullOrEmpty (file_name)) {
                                        if (Utils.IsFilePresent (file_name)) {
                                            var tmp = Path.Combine (Path.GetDirectoryName (file_name), ".user", "props.db");
                                            if (Utils.IsFilePresent (tmp)) {
                                                changed = true;
                                                // break leaves only the CAD loop; the part loop
                                                // still runs, but it can only set changed to true.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        var old_part_list = project.queryContent (ContentType.cad_part, project.currentProjectRev.id);
                        if (old_part_list != null) {
                            foreach (var rec in old_part_list) {
                                var old_content = new ItemContent (this.project, rec); 
                                if (old_content != null) {
                                    var file_name = old_content.FullLocalPathByIndex (0);
                                    if (!string.IsNullOrEmpty (file_name)) {
                                        if (Utils.IsFilePresent (file_name)) {
                                            var tmp = Path.Combine (Path.GetDirectoryName (file_name), ".user", "props.db");
                                            if (Utils.IsFilePresent (tmp)) {
                                                changed = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        return ResultInfo.Ok;
                    }));
                    return changed;
                }
            }

            public bool IsChanged
            {
                // Short-circuits, so the file checks in IsChangedValues run only when the Log is
                // empty.
                get{ return IsChangedAttribs || IsChangedValues; }
            }

            #endregion

            #region PUBLIC
            /// <summary>
            /// Drops local attribute changes by clearing both StorageProp rows and the Log
            /// (UserAttrib rows stay), then asks every CAD connection and then every part
            /// connection to do the same for its values. It returns at the first failure with that
            /// result.
            /// </summary>
            public ResultInfo CloudToLocal() {
                if (!IsOpen)
                    return new ResultInfo (Result.UnexpectedError, "UserProps is closed");
                ResultInfo rv = try_transaction_commit (sqlc => {
                    sqlc.InsertOrReplace (new DbStorageProp () { id = 1 }); 
                    sqlc.InsertOrReplace (new DbStorageProp () { id = 2 });
                    sqlc.Execute ("DELETE FROM Log");
                    return ResultInfo.Ok;
                }, false);
                if (!rv.IsOk) return rv;
                var cads = project.Prj5_GetCadsExcludeHierarchy ();
                foreach (var cad in cads) {
                    Props5.DBConnection dbc;
                    rv = Props5.DBConnection.OpenForCloudToLocal(cad, out dbc);
                    // A connection that opened Ok but came back null is skipped and rv stays Ok.
                    if (rv.IsOk && dbc != null) {
                        rv = dbc.CloudToLocal ();
                        dbc.Dispose ();
                    }
                    if (!rv.IsOk)
                        return rv;
                }

                var parts = project.Prj5_GetCadParts ();
                foreach (var part in parts) {
                    Props5.DBConnection dbc;
                    rv = Props5.DBConnection.OpenForCloudToLocal(part, out dbc);
                    if (rv.IsOk && dbc != null) {
                        rv = dbc.CloudToLocal ();
                        dbc.Dispose ();
                    }
                    if (!rv.IsOk)
                        return rv;
                }

                // With no CADs and no parts, this is the result of the first transaction.
                return rv;
            }

            /// <summary>
            /// Prepares the whole local attribute set to be pushed: it clears commit state and
            /// journals every stored attribute except the system one as added, so the next
            /// CommitBeginImpl replays these entries onto the previous content. It then runs
            /// LocalToCloud on each CAD and part connection, stopping at the first failure.
            /// </summary>
            public ResultInfo LocalToCloud ()
            {
                if (!IsOpen)
                    return new ResultInfo (Result.UnexpectedError, "UserProps is closed");
                //
                // При переносе локальных пользовательских свойств, помечаем их в логе, как добавленные
                //
                ResultInfo rv = try_transaction_commit (sqlc => {
                    // Same steps as MarkAllAttribsAsAdded, here inside this method's own committed
                    // transaction.
                    sqlc.InsertOrReplace (new DbStorageProp () { id = 1 }); 
                    sqlc.InsertOrReplace (new DbStorageProp () { id = 2 });
                    sqlc.Execute ("DELETE FROM Log");

                    foreach (var attrib in sqlc.Table<ralveto.db.UserAttrib> ())
                        if (attrib.id != EntityAttributes.EvvirelUnitsAndTrasformAttrib.id)
                            addLog (sqlc, attrib, (int) DbProjectLog.Op.Add); 
                    return ResultInfo.Ok;
                }, false);
                if (!rv.IsOk)
                    return rv;

                var cads = project.Prj5_GetCadsExcludeHierarchy ();
                foreach (var cad in cads) {
                    Props5.DBConnection dbc;
                    rv = Props5.DBConnection.OpenForLocalToCloud(cad, out dbc);
                    if (rv.IsOk && dbc != null) {
                        rv = dbc.LocalToCloud ();
                        dbc.Dispose ();
                    }
                    if (!rv.IsOk)
                        return rv;
                }

                if (rv.IsOk) {
                    var parts = project.Prj5_GetCadParts ();
                    foreach (var part in parts) {
                        Props5.DBConnection dbc;
                        rv = Props5.DBConnection.OpenForLocalToCloud(part, out dbc);
                        if (rv.IsOk && dbc != null) {
                            rv = dbc.LocalToCloud ();
                            dbc.Dispose ();
                        }
                        if (!rv.IsOk)
                            return rv;
                    }
                }

                return rv;
            }

            /// <summary>
            /// Сделает пользовательские свойства для текущей ревизии равныии свойствам для выбранной
            /// </summary>
            public ResultInfo RestoreRevision(int revision)
            {
                // Only a viewer revision can be restored. from_content is the content of the main
                // revision with the current number and to_content that of the chosen main
                // revision; the local table is rebuilt as to_content and the Log filled with its
                // differences from from_content, so a later commit reproduces the chosen revision.
                if (!IsOpen)
                    return new ResultInfo (Result.UnexpectedError, "UserProps is closed");
                UserPropsContent from_content = null;
                var current_rev = project.currentProjectRev;
                if (current_rev.branch_type != ProjectBranchType.viewer) 
                    return new ResultInfo(Result.WrongParameters);
                // A missing main counterpart is allowed and treated as a revision with no user
                // properties.
                var main_rev = project.GetRevision(ProjectBranchType.main, current_rev.number);
                if (main_rev != null)
                    from_content = getContent (project, main_rev);

                UserPropsContent to_content = null;
                string to_contentUUID = null;
                var prev_rev = project.GetRevision (ProjectBranchType.main, revision);
                // Only the chosen revision has to exist; if it does not, its number is reported.
                if (prev_rev == null)
                    return new ResultInfo (Result.WrongParameters, string.Format ("Revision: {0} not found", revision));

                to_content = getContent (project, prev_rev);
                if (to_content != null)
                    project.try_transaction_rollback (dbc => {
                            // The chosen content's uuid goes into row 2 below, marking the rebuilt
                            // table as matching that content.
                            var content_record = dbc.Find <ContentUUID> (to_content.content_id);
                            to_contentUUID = content_record.uuid;
                            return ResultInfo.Ok;
                        });

                // Attached before the transaction starts, as SQLite refuses ATTACH inside one.
                try {
                    if (to_content != null)
                        _sqlc.Execute ("ATTACH DATABASE ? AS to_content", to_content.FullLocalPathByIndex ());
                    if (from_content != null)
                        _sqlc.Execute ("ATTACH DATABASE ? AS content", from_content.FullLocalPathByIndex ());
                }
                catch (Exception ex) {
                    Log.Write (ex.ToString ());
                    return ResultInfo.FromException (ex);
                }

                ResultInfo rv = try_transaction_commit (sqlc => {
                    // Row 1 is cleared, row 2 set (null when the chosen revision has no content),
                    // and Log and UserAttrib emptied, so the rebuild starts from nothing.
                    sqlc.InsertOrReplace (new DbStorageProp () { id = 1 });
                    sqlc.InsertOrReplace (new DbStorageProp () { id = 2, prop = to_contentUUID });
                    sqlc.Execute ("DELETE FROM Log");

                    sqlc.Execute ("DELETE FROM UserAttrib");
                    //
                    // Что было
                    // Что стало
                    //      Атрибут добавился? Запись в логе о добавлении
                    //      Атрибут поменял значение? Запись в логе об изменении
                    //      Атрибут удалился? Запись в логе об удалении
                    //                  
                    if (to_content != null) {// выбранная ревизия ссылается на пользовательские свойства
                        // When both revisions resolve to the same file, rows are copied with no
                        // journal entries.
                        if (from_content != null) { // текущая ревизия ссылается на пользовательские свойства
                            // Different files are compared by attribute id. Example: from holds
                            // ids 1 (hash a) and 2, to holds ids 1 (hash c) and 3; the table ends
                            // with to's rows 1 and 3, and the Log gets Update 1, Delete 2 and Add
                            // 3.
                            if (!string.Equals (to_content.FullLocalPathByIndex (), from_content.FullLocalPathByIndex ())) {
                                // выборка из текущей ревизии сохранённых и измененных свойств
                                foreach (var from_attrib in sqlc.Query<UserAttrib> ("SELECT * FROM content.UserAttrib")) { // из текущей ревизии
                                    // A row present in both revisions takes the chosen revision's
                                    // version, and an Update entry is written only when the hashes
                                    // differ.
                                    var to_attrib = sqlc.Find<UserAttrib> (from_attrib.id, "to_content.UserAttrib");
                                    if (to_attrib != null) { // совпадает ключ
                                        sqlc.InsertOrReplace (to_attrib); // замена на свойства из выбранной ревизии
                                        if (from_attrib.Hash != to_attrib.Hash) { // изменён атрибут
                                            addLog (sqlc, to_attrib, (int) DbProjectLog.Op.Update);
                                        }
                                    } else { // отсутсвует ключ - свойство удалено
                                        addLog (sqlc, from_attrib, (int) DbProjectLog.Op.Delete);
                                    }
                                }

                                // выборка из выбранной ревизии атрибутов, которые отсутсвуют в текущей 
                                foreach (var to_attrib in sqlc.Query<UserAttrib> ("SELECT * FROM to_content.UserAttrib")) { // из выбранной ревизии
                                    // Second pass: rows found only in the chosen revision are
                                    // inserted and journaled as added.
                                    var from_attrib = sqlc.Find<UserAttrib> (to_attrib.id, "content.UserAttrib");
                                    if (from_attrib == null) { // отсутствует ключ в текущей ревизии, свойство добавлено
                                        sqlc.InsertOrReplace (to_attrib);
                                        // батавляем в лог
                                        addLog (sqlc, to_attrib, (int) DbProjectLog.Op.Add);
                                    }
                                }
                            } else {
                                // эквивалентные наборы атрибутов, просто вставляем
                                sqlc.Execute ("INSERT INTO UserAttrib SELECT * FROM to_content.UserAttrib");
                            }
                        } else {
                            // добавляем
                            foreach (var to_attrib in sqlc.Query<UserAttrib> ("SELECT * FROM to_content.UserAttrib")) {
                                // With no current content, every chosen row is new and journaled
                                // as an add.
                                sqlc.InsertOrReplace (to_attrib);
                                addLog (sqlc, to_attrib, (int) DbProjectLog.Op.Add);
                            }
                        }
                    }
                    else if (from_content != null) { // выбранная ревизия не ссылается на пользовательские свойства
                        // The chosen revision has no user properties: the table stays empty and
                        // each current row is journaled as deleted.
                        foreach (var from_attrib in sqlc.Query<UserAttrib> ("SELECT * FROM content.UserAttrib")) {
                            addLog (sqlc, from_attrib, (int) DbProjectLog.Op.Delete); // свойство удалено
                        }
                    }

                    // обрабатываем системные атрибуты
                    sqlc.InsertOrReplace (EntityAttributes.EvvirelUnitsAndTrasformAttrib); 
                    // Whichever branch ran, the system attribute has just been reinserted, since
                    // the table was emptied above.
                    return ResultInfo.Ok;
                }, false);

                // Detach errors are only logged.
                try {
                    if (from_content != null) _sqlc.Execute ("DETACH DATABASE content");
                    if(to_content != null) _sqlc.Execute ("DETACH DATABASE to_content");
                } catch (Exception ex) {
                    Log.Write (ex.ToString ());
                }

                // The per-connection restore runs only after the attribute transaction succeeded;
                // it stops at the first CAD that fails, and parts are skipped if any CAD failed.
                if (rv.IsOk) {
                    // очищаем раннее модифицированные(и еще не сохраненые) пользовательские свойта у всех варинатов плагинов, подключенных к проекту
                    var cads = project.Prj5_GetCadsExcludeHierarchy ();
                    foreach (var cad in cads) {
                        Props5.DBConnection dbc;
                        rv = Props5.DBConnection.OpenForRestoreRevision(cad, out dbc);
                        if (rv.IsOk && dbc != null) {
                            rv = dbc.RestoreRevision (prev_rev);
                            dbc.Dispose ();
                        }
                        if (!rv.IsOk)
                            break;
                    }

                    if (rv.IsOk) {
                        var parts = project.Prj5_GetCadParts ();
                        foreach (var part in parts) {
                            Props5.DBConnection dbc;
                            rv = Props5.DBConnection.OpenForRestoreRevision(part, out dbc);
                            if (rv.IsOk && dbc != null) {
                                rv = dbc.RestoreRevision (prev_rev);
                                dbc.Dispose ();
                            }
                            if (!rv.IsOk)
                                break;
                        }
                    }
                }
                return rv;
            }
            #endregion

            /// <summary>
            /// Returns the local store to its initial state: no pending or matched uuid, no
            /// journal, and only the system attribute in UserAttrib. It does nothing on a closed
            /// store, and the transaction's result is discarded.
            /// </summary>
            public void ResetAttribs() {
                if (!IsOpen) return;
                try_transaction_commit(sqlc => {
                    sqlc.InsertOrReplace(new DbStorageProp() { id = 1 });
                    sqlc.InsertOrReplace(new DbStorageProp() { id = 2 });
                    sqlc.Execute("DELETE FROM Log");
                    sqlc.Execute("DELETE FROM UserAttrib");
                    sqlc.InsertOrReplace(EntityAttributes.EvvirelUnitsAndTrasformAttrib);
                    return ResultInfo.Ok;
                }, false);
            }
            /// <summary>
            /// Resets values on every CAD and part connection opened with OpenForRestoreRevision; a
            /// connection that fails to open is skipped and the loop goes on. It does not check
            /// IsOpen.
            /// </summary>
            public void ResetValues() {

                var cads = project.Prj5_GetCadsExcludeHierarchy();
                foreach (var cad in cads) {
                    Props5.DBConnection dbc;
                    var rv = Props5.DBConnection.OpenForRestoreRevision(cad, out dbc);
                    if (rv.IsOk && dbc != null) {
                        dbc.Reset();
                        dbc.Dispose();
                    }
                }

                var parts = project.Prj5_GetCadParts();
                foreach (var part in parts) {
                    Props5.DBConnection dbc;
                    var rv = Props5.DBConnection.OpenForRestoreRevision(part, out dbc);
                    if (rv.IsOk && dbc != null) {
                        dbc.Reset();
                        dbc.Dispose();
                    }
                }

            }

            /// <summary>
            /// ResetAttribs does nothing on a closed store, while ResetValues still runs.
            /// </summary>
            public void Reset() {
                ResetAttribs();
                ResetValues();
            }
            #region PRIVATE

            #region INTERNAL open

            /// <summary>
            /// Opens the current main revision's content file read-only. Content that is missing or
            /// has no local path is not an error: makeEmptyCache runs and Ok is returned with no
            /// connection, so IsOpen stays false.
            /// </summary>
            private ResultInfo openRO(Action<SQLiteConnection> icu_init) {
                //Null if in revision has not user props
                var project_rev = project.currentProjectRev;
                // Other branches are rejected here; Open already sends viewer revisions to openRW.
                if (project_rev.branch_type != ProjectBranchType.main)
                    return new ResultInfo(Result.UnexpectedError, "UserProps.openRO: branchType != main");
                var content = getContent (project, project_rev);
                if (content == null) {
                    makeEmptyCache ();
                    return ResultInfo.Ok;
                }
                var dbpath = content.FullLocalPathByIndex ();
                if (string.IsNullOrEmpty (dbpath)) {
                    Log.Write ("UserProps: cloud content is empty, ignore");
                    makeEmptyCache ();
                    return ResultInfo.Ok;
                }
                try {
                    // Opened read-only, with FullMutex so the one connection is serialized across
                    // threads.
                    _sqlc = new SQLiteConnection (new SQLiteConnectionString (dbpath, SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex, true, storeTimeSpanAsTicks: true));
                } catch (Exception ex) {
                    Log.Write (ex.ToString ());
                    return new ResultInfo (Result.UnexpectedError, ex.Message, ex);
                }

                // An operation waits up to 10 seconds for a lock held elsewhere before failing as
                // busy.
                _sqlc.BusyTimeout = TimeSpan.FromSeconds (10.0);

                // icu_init receives the connection before any query runs on it.
                if (icu_init != null)
                    icu_init (_sqlc);

                return ResultInfo.Ok;
            }

            /// <summary>
            /// Opens or creates the writable store at &lt;project folder&gt;/&lt;project
            /// name&gt;/.user/props.db; for example, ProjectPath /p/demo.prj gives
            /// /p/demo/.user/props.db. An existing file is deleted and created again when it has no
            /// Log table or no system attribute row, or when opening it throws. Any other exception
            /// closes the store and returns UnexpectedError.
            /// </summary>
            private ResultInfo openRW(Action<SQLiteConnection> icu_init, bool update) {
                try {

                    var project_name = Path.GetFileNameWithoutExtension(project.ProjectPath);
                    var project_folder = Path.GetDirectoryName (project.ProjectPath);

                    var project_props_folder = Path.Combine (project_folder, project_name);
                    var project_props_path = Path.Combine (project_props_folder, ".user");
                    var project_props_file = Path.Combine (project_props_path, "props.db");

                    // TRUE, если база создаётся заново
                    var update_from_scratch = false;
                    if (File.Exists (project_props_file)) {
                        try {
                            _sqlc = new SQLiteConnection (new SQLiteConnectionString (project_props_file, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex, true, storeTimeSpanAsTicks: true));
                            var list = _sqlc.Query<ValueString>("SELECT name AS value FROM sqlite_master WHERE type='table' AND name='Log'");
                            // Both checks must pass to keep the file; otherwise the connection is
                            // disposed before File.Delete so the file is no longer held open.
                            if (list == null || list.Count == 0 || _sqlc.Find<ralveto.db.UserAttrib>(EntityAttributes.EvvirelUnitsAndTrasformAttrib.id) == null) {
                                _sqlc.Dispose ();
                                _sqlc = null;
                                File.Delete (project_props_file);
                            }

                        } catch (Exception ex) {
                            Log.Write (ex.ToString ());
                            _sqlc?.Dispose ();
                            _sqlc = null;
                            File.Delete (project_props_file);
                        }
                    }
                    // _sqlc is null here either because no file existed or because one was just
                    // deleted.
                    if (_sqlc == null) {
                        //
                        // Создаем .user/props.dp если его не бьло 
                        // или при обнаружении проблемы при создании, удалили неудачно созданные структуры
                        update_from_scratch = true;
                        // Creates the missing ".user" folder before SQLite is asked to create the
                        // file.
                        Utils.EnsureDirectory (project_props_file);
                        _sqlc = new SQLiteConnection (new SQLiteConnectionString (project_props_file, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true, storeTimeSpanAsTicks: true));
                    }

                    // icu_init runs before any table is created, for kept and new files alike.
                    if (icu_init != null)
                        icu_init (_sqlc);

                    if (update_from_scratch) {
                        var inittables_rv = try_transaction_commit (dbc => { 
                            // setup 
                            InitDB (dbc);

                            dbc.CreateTable<UserAttrib> ();
                            dbc.CreateTable<DbProjectLog> ();
                            dbc.CreateTable<DbStorageProp> ();

                            dbc.InsertOrReplace (EntityAttributes.EvvirelUnitsAndTrasformAttrib);
                            return ResultInfo.Ok;
                        }, true);
                        if (!inittables_rv.IsOk)
                            return inittables_rv; 
                    }

                    // Update runs for kept files as well as new ones.
                    if (update)
                        return Update();

                } catch (Exception ex) {
                    Log.Write (ex.ToString ());
                    // Close also clears project, so after a failed open the object has no project.
                    Close ();
                    return new ResultInfo (Result.UnexpectedError, ex.Message);
                }
                return ResultInfo.Ok;
            }

            #endregion

            /// <summary>
            /// Any previous store is closed first, so a failed open leaves no old connection in
            /// use. Viewer revisions get the writable local store, main revisions the read-only
            /// content, and openRO rejects any other branch.
            /// </summary>
            public ResultInfo Open(Project project, Action<SQLiteConnection> icu_init = null, bool update = true) {
                Close ();
                this.project = project;
                var currentRevision = project.currentProjectRev;
                if (currentRevision.branch_type == ProjectBranchType.viewer) { 
                    return openRW (icu_init, update);
                } else { 
                    return openRO (icu_init);
                }
            }

            /// <summary>
            /// Dispose errors are logged and ignored; connection and project are cleared either
            /// way.
            /// </summary>
            public void Close()
            {
                if (_sqlc != null)
                {
                    try
                    {
                        _sqlc.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log.Write (ex.ToString ());
                    }
                    _sqlc = null;
                }
                project = null;
            }

            internal static void InitDB(SQLiteConnection sqlc) {
                sqlc.ExecuteScalar<string>("PRAGMA journal_mode = DELETE");
                sqlc.ExecuteScalar<string>("PRAGMA page_size = 4096");
                sqlc.ExecuteScalar<string>("PRAGMA encoding = utf16");
            }

            #endregion
        }
    }
}
