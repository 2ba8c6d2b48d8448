/*
 * Project members that import user properties from an export file, drive the two-phase commit of
 * user-property databases, and store per-revision settings, watermark, scene description and
 * folder records in the project's SQLite database. Most database work runs through
 * try_transaction_commit or try_transaction_rollback, which lock the shared connection and open a
 * transaction only when none is active, so nested calls join the caller's transaction. Content
 * writes follow one pattern: query the latest row of a content type, update it in place when it
 * belongs to the target revision, otherwise insert a new row for that revision. Editor settings
 * and watermark files are written into the branch folder first and then recorded as content rows.
 * Scene3dState and the oldest scene description are cached on the instance and cleared when the
 * scene description changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

using amazon.lib;
using vim;
using ralveto.db;
using SQLite;
using LitJson;


using System.IO.Compression;
using Project = ralveto.Project;




namespace ralveto
{
    public partial class Project: IDisposable
    {

        
        
        #region UNITY
        #endregion

        #region Revit properties ExportStorage


        /// <summary>
        /// Reads an export file, checks its ident and 1.0 version, and writes each exported value
        /// onto entities that exist in dbConnection, matching attributes by name rather than by id.
        /// Returns an error result on a missing file or any exception, including a value whose
        /// AttribId has no entry in the file's attribute list. The three counters keep whatever was
        /// counted before a failure.
        /// </summary>
        public ResultInfo ImportUserPropertiesFromLocalFiles(
            string filename, 
            Props5.DBConnection dbConnection,
            bool replaceWithImportedValue,
            out int missedEntitiesCount, 
            out int notImportedPropertiesCount,
            out int importedPropertiesCount)
        {
            // Counters must be assigned before any return; they start at zero so an early failure
            // reports nothing imported.
            missedEntitiesCount = 0;
            notImportedPropertiesCount = 0;
            importedPropertiesCount = 0;
            
            if (!File.Exists(filename))
            {
                return ResultInfo.FromException(null, $"File {filename} does not exist");
            }
            try
            {
                ExportUserAttributesFile exportData;
                using (FileStream stream = File.OpenRead(filename))
                {
                    exportData = ExportUserAttributesFile.Deserialize(stream);
                }

                // Ident and version are checked before any database write, so a file in another
                // format leaves the database untouched.
                if (!exportData.Ident.Equals(ExportFileIdent))
                {
                    throw new FormatException("Unknown file ident: " + exportData.Ident);
                }

                if (exportData.VersionMajor != 1 || exportData.VersionMinor != 0)
                {
                    throw new FormatException(
                        string.Format("Unknown file version {0}.{1}", exportData.VersionMajor, exportData.VersionMinor));
                }

                //In the export file we only have last/the biggest attrib ids.
                //Other ids in the file pointed to the first/the smallest id. That's why we need to find corresponding attrib in the db by attrib name.
                Dictionary<long, UserAttrib> dictExportedAttribs =
                    exportData.Attribs.ToDictionary(a => a.Id, a => a.ToUserAttrib());
                List<EvvirelIdValuesCollectionDTO> exportedValues = exportData.Values;
                foreach (EvvirelIdValuesCollectionDTO evvirelIdValues in exportedValues)
                {
                    long evvirelId = evvirelIdValues.EvvirelId;
                    // An entity missing from the target database skips all of its values at once
                    // and counts as one missed entity, not as several missed properties.
                    if (!dbConnection.EntityExists(evvirelId))
                    {
                        missedEntitiesCount++;
                        continue;
                    }

                    foreach (ValueDTO value in evvirelIdValues.Values)
                    {
                        // The exported attribute object is shared by every value that refers to
                        // the same AttribId, so the id resolved below carries over to later values
                        // of that attribute.
                        UserAttrib exportedAttrib = dictExportedAttribs[value.AttribId];
                        List<UserAttrib> dbAttribs = UserProps.getAttribs(exportedAttrib, 0);
                        if (dbAttribs?.Count > 0)
                        {
                            // Rewrites the file's attribute id to the id found in the database, so
                            // the value below is stored against the database's attribute.
                            exportedAttrib.id = dbAttribs.First().id;
                        }
                        else
                        {
                            // No matching attribute exists yet, so it is inserted before its value
                            // is written.
                            UserProps.Insert(exportedAttrib);
                        }

                        Props5.Value currentPropertyValue = dbConnection.GetValueByEvvirelId(evvirelId, exportedAttrib);

                        // An existing value is kept unless replacement was requested; a skipped
                        // value adds to neither counter.
                        if (currentPropertyValue != null && !replaceWithImportedValue)
                        {
                            continue;
                        }

                        Props5.Value exportedValue = value.ToValue();
                        // A failed write counts as not imported and does not stop the loop; only
                        // exceptions abort the whole import.
                        if (dbConnection.InsertOrReplace(evvirelId, exportedAttrib, exportedValue).IsOk)
                        {
                            importedPropertiesCount++;
                        }
                        else
                        {
                            notImportedPropertiesCount++;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                return ResultInfo.FromException(exception, $"Error occurred on file {filename} reading.");
            }

            return ResultInfo.Ok;
        }

        /// <summary>
        /// Starts a commit on the user-property store, then on every Cad (hierarchy excluded) and
        /// then every CadPart of lastUpdateRev, in that order. It stops at the first failing step
        /// and returns that result. Items already begun are not revisited here.
        /// </summary>
        protected ResultInfo UserPropsCommitBegin(ProjectRev lastUpdateRev)
        {
            ResultInfo res = UserProps.CommitBeginImpl(lastUpdateRev);
            if (res.IsOk)
            {
                List<Cad> cads = Prj5_GetCadsExcludeHierarchy(null, lastUpdateRev);
                foreach (Cad cad in cads)
                {
                    // The true flag is the one this begin phase passes; UserPropsCommitEnd passes
                    // false for the same objects.
                    res = Props5.DBConnection.OpenForCommit(cad, true, out Props5.DBConnection dbc);
                    // An Ok result with no connection means there is nothing to commit for this
                    // item, so it is skipped and res stays Ok.
                    if (res.IsOk && dbc != null)
                    {
                        res = dbc.CommitBegin();
                        // Each connection is disposed right after its step, so at most one
                        // per-item connection is open at a time.
                        dbc.Dispose();
                    }

                    if (!res.IsOk)
                    {
                        break;
                    }
                }

                // CadParts are handled only when every Cad succeeded.
                if (res.IsOk)
                {
                    List<CadPart> cadParts = Prj5_GetCadParts(null, lastUpdateRev);
                    foreach (CadPart cadPart in cadParts)
                    {
                        res = Props5.DBConnection.OpenForCommit(cadPart, true, out Props5.DBConnection dbc);
                        if (res.IsOk && dbc != null)
                        {
                            res = dbc.CommitBegin();
                            dbc.Dispose();
                        }

                        if (!res.IsOk)
                        {
                            break;
                        }
                    }
                }
            }


            return res;
        }

        /// <summary>
        /// Finishes the commit on the user-property store and then on every Cad and CadPart,
        /// passing ok through to each. The item lists are queried with no revision here, while the
        /// begin phase uses lastUpdateRev.
        /// </summary>
        protected ResultInfo UserPropsCommitEnd(bool ok)
        {
            ResultInfo res = UserProps.CommitEndImpl(ok);
            // The store's result is gated on IsSucceeded, while each item step below is gated on
            // IsOk.
            if (res.IsSucceeded)
            {
                List<Cad> cads = Prj5_GetCadsExcludeHierarchy(null, null);
                foreach (Cad cad in cads)
                {
                    res = Props5.DBConnection.OpenForCommit(cad, false, out Props5.DBConnection dbc);
                    if (res.IsOk && dbc != null)
                    {
                        res = dbc.CommitEnd(ok);
                        dbc.Dispose();
                    }

                    if (!res.IsOk)
                    {
                        break;
                    }
                }

                if (res.IsOk)
                {
                    List<CadPart> cadParts = Prj5_GetCadParts(null, null);
                    foreach (CadPart cadPart in cadParts)
                    {
                        res = Props5.DBConnection.OpenForCommit(cadPart, false, out Props5.DBConnection dbc);
                        if (res.IsOk && dbc != null)
                        {
                            res = dbc.CommitEnd(ok);
                            dbc.Dispose();
                        }

                        if (!res.IsOk)
                        {
                            break;
                        }
                    }
                }
            }


            return res;
        }

        #endregion


        #region Project

        
        public bool IsFolderStorage { get { return storage is FolderStorage; } }


        /// <summary>
        /// Connection owned by the folder storage. When storage is another kind, the condition is
        /// logged with a stack trace and reading dbc through the null cast throws
        /// NullReferenceException. The transaction helpers catch that exception and turn it into an
        /// UnexpectedError result.
        /// </summary>
        public SQLiteConnection sqliteConnection
        {
            get
            {
                
                if (!(storage is FolderStorage))
                {

                    Log.Write("!(storage is FolderStorage)");
                    Log.Write("{0}", Environment.StackTrace);
                    
                }
                return (storage as FolderStorage).dbc;
            }
        }
        /// <summary>
        /// Path to the actual project Directory
        /// </summary>
        public string Prj4_FolderPath()
        {
            return ((storage as FolderStorage).folderPath);
        }

        /// <summary>
        /// Null or empty input is returned unchanged. The trailing backslash makes the project
        /// folder count as a directory when the relative path is built.
        /// </summary>
        public string toRelPath(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return fullPath;
            return Utils.SafeMakeRelativePath(Prj4_FolderPath() + "\\", fullPath);
        }

        #region Public methods

        /// <summary>
        /// Clears the schedule on every stored local-import location, inside one committed
        /// transaction. Does nothing when the ImportLocal table does not exist, which GetTableInfo
        /// reports as an empty column list.
        /// </summary>
        public ResultInfo
        ClearScheduledTasks()
        {
            return try_transaction_commit((SQLiteConnection sqlc) =>
            {
                List<SQLiteConnection.ColumnInfo> tableInfo = sqlc.GetTableInfo<ralveto.db.ImportLocal>();

                if (tableInfo.Count > 0)
                {
                    foreach (ralveto.db.ImportLocal importRow in sqlc.Table<ralveto.db.ImportLocal>())
                    {
                        // A row whose location fails to deserialize or update is logged and
                        // skipped, so one bad row does not abort the others.
                        try
                        {
                            vim.ImportLocalLocation itemLocation = vim.ImportLocalLocation.Deserialize(importRow.location);
                            itemLocation.Unschedule();
                            importRow.location = ImportLocalLocation.SerializeToBytes(itemLocation);
                            sqlc.Update(importRow);
                        }
                        catch (Exception e)
                        {
                            Log.WriteError("ClearScheduledTasks", e);
                        }
                    }
                }
                // Ok is always returned so the updates of the rows that did succeed are committed.
                return ResultInfo.Ok;
            });
        }

        public ResultInfo
        ClearSwitchbackLinkLocalTable()
        {
            // Leaves an empty SwitchbackLinkLocal table: it is created when absent and emptied
            // when present.
            return try_transaction_commit((SQLiteConnection sqlc) =>
            {
                List<SQLiteConnection.ColumnInfo> tableInfo = sqlc.GetTableInfo<ralveto.db.SwitchbackLinkLocal>();

                if (tableInfo.Count == 0)
                    sqlc.CreateTable<ralveto.db.SwitchbackLinkLocal>();
                else
                    sqlc.DeleteAll<ralveto.db.SwitchbackLinkLocal>();
                return ResultInfo.Ok;
            });
        }

        public ResultInfo
        InsertOrReplaceSwitchbackLinkLocal(ralveto.db.SwitchbackLinkLocal switchbackLinkLocal)
        {
            // Creates the table on first use, so callers need not call
            // ClearSwitchbackLinkLocalTable beforehand.
            return try_transaction_commit((SQLiteConnection sqlc) =>
            {
                List<SQLiteConnection.ColumnInfo> tableInfo = sqlc.GetTableInfo<ralveto.db.SwitchbackLinkLocal>();

                if (tableInfo.Count == 0)
                    sqlc.CreateTable<ralveto.db.SwitchbackLinkLocal>();
                sqlc.InsertOrReplace(switchbackLinkLocal);
                return ResultInfo.Ok;
            });
        }

        /// <summary>
        /// Run<br/>
        /// <b>N.B.</b> Transaction is started here on this.sqliteConnection if not already started<br/>
        /// <b>N.B.</b> Transaction is rolled back here on this.sqliteConnection if not already started<br/>
        ///           
        /// </summary>
        /// <param name="func">delegate to execute</param>
        /// <returns>delegate returned ResultInfo</returns>
        public ResultInfo try_transaction_rollback(Func<SQLiteConnection, ResultInfo> func)
        {
            // Runs func under a lock on the connection. When no transaction is active, it opens
            // one and always rolls it back afterwards, even when func succeeds, so writes made
            // inside are discarded. This makes the method a read scope. Inside an existing
            // transaction it neither begins nor rolls back, leaving that to the owner.
            SQLiteConnection sqlc = null;

            //try get SQLiteConnection first 
            try
            {
                // The getter can throw when storage is not folder storage; that case becomes an
                // UnexpectedError result instead of an exception.
                sqlc = sqliteConnection;
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                return new ResultInfo(Result.UnexpectedError, null, e);
            }
            // Locking the connection serializes all helper calls on it. The IsInTransaction check
            // is made under the lock so it matches what this call then does.
            lock (sqlc)
                {
                    bool in_transaction = sqlc.IsInTransaction;

                try
                {
                    if (!in_transaction)
                        sqlc.BeginTransaction();

                    return func(sqlc);
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    // Exceptions from func become a result, and the finally block still rolls back
                    // a transaction this call opened.
                    return ResultInfo.FromException(e);
                }
                finally
                {
                    if (!in_transaction)
                    {
                        try
                        {
                            // Rollback failures are ignored so they do not replace the result
                            // being returned.
                            sqlc.Rollback();
                        }
                        catch
                        {
                        }
                    }
                }
            }

        }


        /// <summary>
        /// Run<br/>
        /// <b>N.B.</b> Transaction is started here on this.sqliteConnection if not already started<br/>
        /// <b>N.B.</b> Transaction is committed here on this.sqliteConnection if not already started<br/>
        /// </summary>
        /// <param name="func">delegate to execute</param>
        /// <returns>delegate returned ResultInfo</returns>
        protected ResultInfo try_transaction_commit(Func<SQLiteConnection, ResultInfo> func)
        {
            // Same locking and nesting rules as try_transaction_rollback. A transaction opened
            // here is committed only when func returns exactly Result.Ok. Any other result,
            // NoChanges included, and any exception roll it back.
            SQLiteConnection sqlc = null;

            try
            {
                sqlc = sqliteConnection;
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                return new ResultInfo(Result.UnexpectedError, null, e);
            }
            lock (sqlc)
            {
                bool in_transaction = sqlc.IsInTransaction;

                try
                {
                    if (!in_transaction)
                        sqlc.BeginTransaction();

                    ResultInfo res = func(sqlc);

                    // When the transaction belongs to an outer caller, the result is returned
                    // without commit or rollback so the outer scope decides.
                    if (!in_transaction)
                    {
                        if (res.res == Result.Ok)
                            sqlc.Commit();
                        else
                            sqlc.Rollback();
                    }
                    return res;
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    if (!in_transaction)
                    {
                        try
                        {
                            sqlc.Rollback();
                        }
                        catch
                        {
                        }
                    }
                    return ResultInfo.FromException(e);
                }
            }
        }

        public void UpdateTitleFile(string title)
        {
            try
            {
                // Strips the extension from ProjectPath to get the project's folder. Example: a
                // path ending in "\p\site.ext" gives the folder "\p\site", and the title file is
                // written there as UTF-8.
                string ResultPath = Path.Combine(Path.GetDirectoryName(ProjectPath), Path.GetFileNameWithoutExtension(ProjectPath));
                string projectTitleFilePath = Path.Combine(ResultPath, ProjectTitleFileName);

                // Any IO failure is swallowed, so a missing folder never blocks the title update
                // in the database.
                File.WriteAllText(projectTitleFilePath, title, Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The title file is written before the parameter and even when the parameter write fails.
        /// The in-memory title changes only after a successful write. With set_changed the
        /// title_changed flag is set and viewers are notified.
        /// </summary>
        public ResultInfo Prj4_UpdateTitle(string title, bool set_changed = true)
        {
            UpdateTitleFile(title);

            ResultInfo res = ParamSet(ProjectParamType.title, title);
            if (res.IsOk)
            {
                localParams.title = title;
                if (set_changed)
                {
                    ParamSet(ProjectParamType.title_changed, true);
                    do_viewer_branch_changed();
                }
            }
            return res;
        }

        public ResultInfo UpdateAbbreviate(string abbreviate)
        {
            // Update in DB
            ResultInfo res = ParamSet(ProjectParamType.abbreviate, abbreviate);
            return res;
        }

        public string GetAbbreviate()
        {
            return ParamAsString(ProjectParamType.abbreviate);
        }

        /// <summary>
        /// Update Local Storage for Editor Settings
        /// </summary>
        public bool Prj5_UpdateEditorSceneSettings(ralveto.JsonSerializable.EditorSettings editorSettings, ProjectRev targetRevision = null)
        {
            // Settings are not stored on the main revision, or for local storage outside the
            // runtime hosts, where the project file already holds them. Both cases return false.
            if (CurrentProjectRevIsMain())
            {
                return false;
            }
            else
            if (!HostApp.IsRuntimePcOrUnity && IsLocalStorage)
            {
                // local storage do not need store settings 
                // because it all stored in project file
                return false;
            }
            else
            {
                // Each call writes to a fresh ".project/<guid>" file, in the revision's branch
                // folder when it has one, otherwise in the project folder.
                if (targetRevision == null)
                    targetRevision = currentProjectRev;

                string subPath = String.Format(@".project/{0}", Guid.NewGuid());
                string folderPath = Prj4_FolderPath();
                if (!String.IsNullOrEmpty(targetRevision.branch_folder))
                    folderPath = Path.Combine(Prj4_FolderPath(), targetRevision.branch_folder);

                try
                {
                    string absoluteFilePath = Path.Combine(folderPath, subPath);
                    Utils.EnsureDirectory(absoluteFilePath);

                    // The JSON is written with the source-generated EditorSettings context, which
                    // Prj5_EditorSceneSettings also uses to read it back.
                    using (StreamWriter writer = File.CreateText(absoluteFilePath))
                    {
                        string str = JsonSerializer.Serialize(editorSettings, typeof(ralveto.JsonSerializable.EditorSettings), ralveto.JsonSerializable.JEditorSettings.Instance);
                        writer.Write(str);
                        writer.Flush();
                    }
                }
                catch (Exception e)
                {
                    // A write failure is logged and no content row is recorded.
                    Log.Write("ERROR at Prj5_UpdateEditorSceneSettings : [" + e.Message + "]");
                    return false;
                }
 
                // Records the new file's path relative to folderPath; the serialized bytes are
                // what the transaction below compares and stores.
                ItemLocation itemLocation = Utils.LocalItemLocation(subPath, folderPath, null);
                db.Content db_settings = new db.Content
                {
                    content_type = ContentType.e_settings,
                    project_revision_id = targetRevision.id
                };

                byte[] db_settings_location = ItemLocation.SerializeToBytes(itemLocation);

                // The watermark content is updated before, and apart from, the settings
                // transaction. A disabled watermark passes null, which clears the watermark
                // content.
                string watermarkPath = editorSettings.ProjectSettings.WatermarkEnabled ? editorSettings.ProjectSettings.WatermarkPath : null;
                Prj4_UpdateWatermark(watermarkPath);
                
                ResultInfo res = try_transaction_commit((SQLiteConnection dbc) =>
                {
                    // Compares against the latest e_settings row for the target revision.
                    // Identical location bytes give NoChanges, which try_transaction_commit rolls
                    // back and IsSucceeded still reports as success.
                    Responce resp = queryContent(ContentType.e_settings, targetRevision);
                    if (resp != null)
                    {
                        //get the last revision of content
                        db.Content content = dbc.Find<db.Content>(resp.content_id);
                        byte[] loc = resp.location;
                        if (Utils.IsEquals(loc, db_settings_location))
                        {
                            Log.Write("Update e_settings : NoChanges");
                            return new ResultInfo(Result.NoChanges);
                        }
                        // A row already owned by the target revision is updated in place. A row
                        // inherited from an earlier revision is left as is, and a new row is
                        // inserted for the target revision.
                        if (resp.project_revision_id == targetRevision.id)
                        {
                            Update(dbc, content, db_settings_location);
                            return ResultInfo.Ok;
                        }
                    }
                    Insert(dbc, db_settings, Guid.NewGuid().ToString("N"), db_settings_location);
                    return ResultInfo.Ok;
                });

                // Listeners are told only after the content row is saved or found unchanged.
                if (res.IsSucceeded)
                    opEditorSettingsChanged();

                return res.IsSucceeded;
            }
        }

        /// <summary>
        /// Loads the current settings or defaults and writes them back only when the stored
        /// properties version differs from persistentOptions. A null persistentOptions changes
        /// nothing, and the write result is not returned.
        /// </summary>
        public void StorePersistentOptions(PersistentExportOptions persistentOptions, ProjectRev targetRevision = null)
        {
            ralveto.JsonSerializable.EditorSettings editorSettings = Prj5_EditorSceneSettings() ?? new JsonSerializable.EditorSettings();
            if (persistentOptions != null && editorSettings.ProjectSettings.RevitPropertiesVersion != persistentOptions.rvt_double_props_version)
            {
                Log.Write($"Update in project settings Revit properties version from {editorSettings.ProjectSettings.RevitPropertiesVersion} to {persistentOptions.rvt_double_props_version}");
                editorSettings.ProjectSettings.RevitPropertiesVersion = persistentOptions.rvt_double_props_version;
                Prj5_UpdateEditorSceneSettings(editorSettings, targetRevision);
            }
        }

        /// <summary>
        /// Inserts a new content row for the given revision on a connection the caller supplies,
        /// without checking for an existing row of that type. cloud_flag is OR-ed into the
        /// location's cloud flags.
        /// </summary>
        public static void saveContent(ContentType type, SQLiteConnection dbc, int project4_revision_id, int cloud_flag, string branchFolder, string fileName)
        {
            ItemLocation loc = Utils.LocalItemLocation(fileName, branchFolder, null);
            loc.cloud_flags |= cloud_flag;
            db.Content db_settings = new db.Content
            {
                content_type = type,
                project_revision_id = project4_revision_id
            };

            byte[] db_settings_location = ItemLocation.SerializeToBytes(loc);
            Insert(dbc, db_settings, Guid.NewGuid().ToString("N"), db_settings_location);
            Log.Write("insertContent '{0}'", type);
            Log.Write("              '{0}'", loc.file_name);
        }

        /// <summary>
        /// Update Local Storage for Project Content
        /// </summary>
        /// <returns>Success of operation</returns>
        public bool Prj4_UpdateContent(string fileName, string path, ContentType type)
        {
            // Records content of the given type for the current revision, refusing the main
            // revision. When fileName is given it is used as is, with path as the source path.
            // When only path is given, the file is copied to a new ".project/<guid>" name in the
            // branch folder. When both are empty, the content is recorded with a null location.
            if (CurrentProjectRevIsMain())
            {
                return false;
            }
            else
            {
                string folderPath = Prj4_FolderPath();

                // The branch folder is applied only when there is a file to refer to; with neither
                // argument the location stays relative to the project folder.
                if (!String.IsNullOrEmpty(path) || !String.IsNullOrEmpty(fileName))
                {
                    if (!String.IsNullOrEmpty(currentProjectRev.branch_folder))
                        folderPath = Path.Combine(Prj4_FolderPath(), currentProjectRev.branch_folder);

                    if (String.IsNullOrEmpty(fileName))
                    {
                        fileName = ".project/" + Guid.NewGuid().ToString();

                        try
                        {
                            string absoluteFilePath = Path.Combine(folderPath, fileName);
                            Utils.EnsureDirectory(absoluteFilePath);

                            // The copy overwrites, though a new guid name normally means there is
                            // no earlier file. A copy failure is logged and returns false before
                            // any database change.
                            File.Copy(path, absoluteFilePath, true);
                        }
                        catch (System.Exception e)
                        {
                            Log.Write("ERROR at Prj4_UpdateContent[{1}] : [{0}]", e.Message, type);
                            return false;
                        }
                    }
                }


                ItemLocation loc = Utils.LocalItemLocation(fileName, folderPath, path);
                db.Content db_settings = new db.Content
                {
                    content_type = type,
                    project_revision_id = currentProjectRev.id
                };

                byte[] db_settings_location = ItemLocation.SerializeToBytes(loc);

                ResultInfo res = try_transaction_commit((SQLiteConnection dbc) =>
                {
                    // Looks up the latest row of this type with no explicit revision, and applies
                    // the same update-or-insert rule as the settings write, with the current
                    // revision as owner.
                    Responce resp = queryContent(type, null);
                    if (resp != null)
                    {
                        //get the last revision of content
                        db.Content content = dbc.Find<db.Content>(resp.content_id);
                        byte[] location = resp.location;

                        if (Utils.IsEquals(location, db_settings_location))
                            return new ResultInfo(Result.NoChanges);

                        if (resp.project_revision_id == currentProjectRev.id)
                        {
                            Update(dbc, content, db_settings_location);
                            Log.Write("updateContent '{0}'", type);
                            Log.Write("              '{0}'", loc.file_name);
                            return ResultInfo.Ok;
                        }
                    }
                    // An empty file name is stored as a null location. This is how
                    // Prj4_UpdateWatermark(null) removes the watermark for the current revision.
                    if (String.IsNullOrEmpty(loc.file_name))
                        db_settings_location = null;
                    Insert(dbc, db_settings, Guid.NewGuid().ToString("N"), db_settings_location);
                    Log.Write("insertContent '{0}'", type);
                    Log.Write("              '{0}'", loc.file_name);
                    return ResultInfo.Ok;
                });
                return res.IsSucceeded;
            }
        }

        /// <summary>
        /// A null or empty path records an empty watermark content row; a path copies the image
        /// into the project.
        /// </summary>
        public bool Prj4_UpdateWatermark(string path)
        {
            return Prj4_UpdateContent(null, path, ContentType.e_watermark);
            
        }

        /// <summary>
        /// Reads the settings JSON from the first local file of the e_settings content. It returns
        /// null when there is no content, no local file, an unreadable file or any exception. When
        /// the watermark is enabled, WatermarkPath is replaced by the local path of the stored
        /// watermark content.
        /// </summary>
        public ralveto.JsonSerializable.EditorSettings Prj5_EditorSceneSettings()
        {
            var content = GetContent(ContentType.e_settings);
            if (content == null)
                return null;
            
            try
            {


                if (content.IsLocalExistByIndex(0))
                {
                    string file_path = content.FullLocalPathByIndex(0);

                    byte[] bytes = null;
                    // TryIO is given the read as a delegate; bytes stays null when the read does
                    // not complete, which the next check turns into a null result.
                    Utils.TryIO(() => { bytes = File.ReadAllBytes(file_path); }, "Prj5_EditorSceneSettings");
                
                    if (bytes == null)
                        return null;

                    string str = Utils.EncodingUTF8.GetString(bytes);

                    var editorSettings = JsonSerializer.Deserialize(str, typeof(ralveto.JsonSerializable.EditorSettings), ralveto.JsonSerializable.JEditorSettings.Instance) as ralveto.JsonSerializable.EditorSettings;

                    if (editorSettings?.ProjectSettings.WatermarkEnabled == true)
                    {
                        var watermarkContent = GetContent(ContentType.e_watermark);
                        // A settings file with the watermark enabled but no watermark content
                        // makes the whole result null, not only the watermark part.
                        if (watermarkContent == null)
                            return null;

                        string watermarkPath = watermarkContent.FullLocalPathByIndex(0);
                        if (!string.IsNullOrEmpty(watermarkPath))
                        {
                            editorSettings.ProjectSettings.WatermarkPath = watermarkPath;
                        }
                    }

                    return editorSettings;

                }
            }
            catch (Exception e)
            {
                Log.Write($"ERROR at {nameof(Prj5_EditorSceneSettings)} [{e}]");
            }

            return null;
        }

        /// <summary>
        /// Assume that the project will have to forcibly disable shadows 
        /// to avoid displaying problems in unsupported viewers
        /// </summary>
        public bool Prj5_EditorSceneSettings_AreShadowsForciblyDisabled()
        {
            // Missing or unreadable settings count as shadows not being forcibly disabled.
            JsonSerializable.EditorSettings prop = Prj5_EditorSceneSettings();
            
	        if (prop == null)
	        {
		        Log.Write("Prj5_EditorSceneSettings_AreShadowsForciblyDisabled : props null");
		        return false;
	        }

            return prop.LmSettings.AreShadowsForciblyDisabled;
		}
		
		/// <summary>
		/// Assume that the project will have to forcibly enable double sided materials 
		/// to avoid displaying problems in unsupported viewers
		/// </summary>
		public bool Prj5_EditorSceneSettings_AreDoubleSidedMaterialsForsiblyEnabled()
        {
			// Missing or unreadable settings count as double-sided materials not being forcibly
			// enabled.
			JsonSerializable.EditorSettings prop = Prj5_EditorSceneSettings();

            if (prop == null)
            {
                Log.Write("Prj5_EditorSceneSettings_AreDoubleSidedMaterialsForsiblyEnabled : props null");
                return false;
            }
            
            return prop.LmSettings.AreDoubleSidedMaterialsForsiblyEnabled;
		}


        /// <summary>
        /// Returns the scene description stored for projectRev, or null for non-folder storage or
        /// when no row, or a row with a null location, exists.
        /// </summary>
        public SceneDesc Prj4_GetSceneDesc(ProjectRev projectRev = null)
        {
            if (storage as FolderStorage == null)
                return null;

            Responce resp = queryContent(ContentType.scene_desc, projectRev);
            if (resp == null || resp.location == null)
                return null;//not found

            return new SceneDesc(this, resp);
        }

        public SceneDesc Prj4_GetOldestSceneDesc()
        {
	        // Once found, the oldest description is cached for the life of the instance. A
	        // not-found result is not cached, so later calls query again.
	        if (oldestSceneDesc != null)
		        return oldestSceneDesc;

	        if (storage as FolderStorage == null)
		        return null;

	        Responce resp = queryContentOldestRevision(ContentType.scene_desc);
	        if (resp == null || resp.location == null)
		        return null; // not found

	        oldestSceneDesc = new SceneDesc(this, resp);

	        return oldestSceneDesc;
        }

        public ResultInfo Prj4_UpdateSceneDesc(SceneDescContent desc, ProjectRev projectRev = null)
        {
            // Writes the scene description for projectRev, or the current revision when none is
            // given. The main revision, or no revision at all, is rejected with an SQLError
            // result. A null desc is stored as a null location.
            if (projectRev == null)
                projectRev = _currentProjectRev;

            if (projectRev == null || projectRev.branch_type == ProjectBranchType.main)
                return new ResultInfo(Result.SQLError, "currentProjectRevIsMain");

            db.Content content = new db.Content
            {
                project_revision_id = projectRev.id,
                content_type = ContentType.scene_desc,
            };


            byte[] content_location = desc != null ? SceneDescContent.SerializeToBytes(desc) : null;

            Log.Write(@"Prj4_UpdateSceneDesc : [{0}]", desc != null ? JsonMapper.ToJson(desc) : @"NULL");

            ResultInfo res = try_transaction_commit((SQLiteConnection dbc) =>
            {
                Responce resp = queryContent(content.content_type, projectRev);
                // The found row's own revision is read with Find and compared. Only a row owned by
                // projectRev is updated; otherwise a new row is inserted, so earlier revisions
                // keep their description.
                if (resp != null && resp.location != null)
                {
                    db.Content original = dbc.Find<db.Content>(resp.content_id);
                    if (original.project_revision_id == projectRev.id)
                    {
                        Update(dbc, original, content_location);
                        return ResultInfo.Ok;
                    }
                }
                Insert(dbc, content, Guid.NewGuid().ToString("N"), content_location);
                return ResultInfo.Ok;
            });

            return res;
        }

        #endregion



        /// <summary>
        /// Guid from the current scene description, loaded lazily under a lock on the instance and
        /// cached until invalidated. It is Guid.Empty when there is no description or its guid text
        /// is empty or does not parse, since TryParse yields Empty on failure.
        /// </summary>
        public Guid Scene3dState
        {

            get
            {
                lock (this)
                {
                    if (!scene3dStateValid)
                    {
                        scene3dState = Guid.Empty;
                        SceneDesc desc = Prj4_GetSceneDesc();
                        if (desc != null && !String.IsNullOrEmpty(desc.Data.scene3d_state_guid))
                            Guid.TryParse(desc.Data.scene3d_state_guid, out scene3dState);
                        scene3dStateValid = true;
                    }
                    return scene3dState;
                }
            }
        }

        /// <summary>
        /// Marks the scene state as changed by giving the description of projectRev a new guid,
        /// starting from a new description with apply_project_location set when none exists. Other
        /// stored description fields are kept.
        /// </summary>
        private ResultInfo opScene3dStateChange(ProjectRev projectRev = null)
        {
            SceneDesc desc = Prj4_GetSceneDesc(projectRev);
            SceneDescContent d = desc?.Data;
            if (d == null)
            {
                d = new SceneDescContent()
                {
                    apply_project_location = true,
                };
            }
            // The cache is cleared before the write, so the next Scene3dState read reloads from
            // the database instead of returning the old guid.
            scene3dStateValid = false; // immediately clear cache

            d.scene3d_state_guid = Guid.NewGuid().ToString();
            ResultInfo res = Prj4_UpdateSceneDesc(d, projectRev);
            Log.Write(@"opScene3dStateChange : [{0}]", res.ToString());

            return res;
        }

        private void onScene3dStateChanged()
        {
            scene3dStateValid = false;
        }


        /// <summary>
        /// The setter persists the date and then queues the change event on the main thread.
        /// </summary>
        public DateTime LastDateLoadFullCache
        {
            get { return ParamAsDateTime(ProjectParamType.lastDateLoadFullCache); }
            set
            {
                ParamSet(ProjectParamType.lastDateLoadFullCache, value);
                if (OnLastDateLoadFullCache != null)
                {
                    vim.MainThreadActions.Add(()=> {
                        // The handler and disposal are checked again when the queued action runs,
                        // because the project may be disposed, or the handler removed, between
                        // queuing and running.
                        if (OnLastDateLoadFullCache != null && !IsDisposed)
                            OnLastDateLoadFullCache(this);
                    });
                }
            }
        }

        public DateTime LastDateUpdateDB
        {
            get { return ParamAsDateTime(ProjectParamType.lastDateUpdateDB); }
            set
            {
                ParamSet(ProjectParamType.lastDateUpdateDB, value);
                if (OnLastDateUpdateDB != null)
                {
                    // Same deferred, disposal-checked notification as LastDateLoadFullCache.
                    vim.MainThreadActions.Add(() => {
                        if (OnLastDateUpdateDB != null && !IsDisposed)
                            OnLastDateUpdateDB(this); 
                    });
                }
            }
        }

        #region Folder methods

        /// <summary>
        /// Lists every folder document that has a path, within a read-only transaction scope. With
        /// useCache, instances already cached by external uuid are reused. Otherwise a new Folder
        /// is built and added to the cache. The helper's result is ignored, so a failure yields the
        /// folders collected so far, possibly none.
        /// </summary>
        public List<Folder> GetFolders(bool useCache = true)
        {
            List<Folder> lst = new List<Folder>();

            try_transaction_rollback((SQLiteConnection dbc) =>
            {
                List<Responce> resps = queryDocumentsExistPath(DocumentType.folder);
                if (resps != null)
                {
                    foreach (Responce resp in resps)
                    {
                        IDocument found = useCache ? documentsCacheGet(resp.external_uuid) : null;
                        if (found != null)
                        {
                            lst.Add(found as Folder);
                        }
                        else
                        {
                            Folder folder = new Folder(this, resp);
                            lst.Add(folder);
                            documentsCacheAdd(resp.external_uuid, folder, false);
                        }
                    }
                }
                return ResultInfo.Ok;
            });
            return lst;

        }
        /// <summary>
        /// Without a revision, a cached folder is returned when present; otherwise the current
        /// revision is queried. With a revision, the cache is bypassed for the lookup, but the
        /// loaded folder is still added to the cache. Returns null when nothing is found.
        /// </summary>
        public Folder GetFolder(string external_uuid, ProjectRev revision = null)
        {
            ProjectRev rev = currentProjectRev;
            if (revision == null)
            {
                IDocument doc = documentsCacheGet(external_uuid);
                if (doc != null)
                {
                    return doc as Folder;
                }
            }
            else
            {
                rev = revision;
            }

            Folder folder = null;
            try_transaction_rollback((SQLiteConnection dbc) =>
            {
                Responce resp = queryDocumentExistPathExternal(external_uuid, rev);
                if (resp != null)
                {
                    Folder f = new Folder(this, resp);
                    folder = f;
                    documentsCacheAdd(resp.external_uuid, f, false);
                    return ResultInfo.Ok;
                }
                return ResultInfo.Ok;
            });
            return folder;
        }

        /// <summary>
        /// Creates a folder document for the current revision with a new guid as both uuid and
        /// external uuid, and stores path as its path content. Returns null for a null or empty
        /// path, on the main revision, or when the transaction fails.
        /// </summary>
        public Folder AddFolder(List<string> path, Folder.SubTypeEnum subType = Folder.SubTypeEnum.View)
        {
            if (path == null || path.Count == 0)
                return null;

            // Root Can Not be changed with main rev
            if (this.CurrentProjectRevIsMain())
                return null;

            var guid = Guid.NewGuid().ToString("N");
            db.Document doc = new db.Document
            {
                uuid = guid,
                external_uuid = guid,
                type = DocumentType.folder,
                created_project_revision_id = currentProjectRev.id
            };

            DocumentContentSubType contentSubType = DocumentContentSubType._default;
            // Sheet folders get the sheet_tiles content sub-type; every other sub-type uses the
            // default.
            if (subType == Folder.SubTypeEnum.Sheet)
                contentSubType = DocumentContentSubType.sheet_tiles;

            DocumentContent path_content = new DocumentContent
            {
                project_revision_id = currentProjectRev.id,
                type = DocumentContentType.path,
                sub_type = contentSubType,
            };
            byte[] path_content_location = PathLocation.SerializeToBytes(new PathLocation { items = path });
            Folder folder = null;

            ResultInfo res = try_transaction_commit((SQLiteConnection dbc) =>
            {
                // An existing document with the same uuid aborts with UnexpectedError, and the
                // transaction is rolled back.
                db.Document document = dbc.Table<db.Document>().Where(row => row.uuid == doc.uuid).FirstOrDefault();

                if (document != null)
                {
                    String msg = String.Format("Folder NOT added - guid:{0} already exist", doc.uuid);
                    Log.Write(msg);
                    return new ResultInfo(Result.UnexpectedError, msg);
                }

                // The document is inserted first because the path content row is linked through
                // doc.id.
                dbc.Insert(doc);
                path_content.document_id = doc.id;
                Insert(dbc, path_content, Guid.NewGuid().ToString("N"), path_content_location);

                // The folder is built from a fresh query so it reflects the rows just inserted in
                // this transaction.
                Responce resp = queryDocumentExistPath(doc.id);
                folder = new Folder(this, resp);
                return ResultInfo.Ok;
            });
            // The cache is updated only after a committed Ok result. On failure the folder built
            // inside the transaction is still returned, although it is not cached.
            if (res.res == Result.Ok)
                documentsCacheAdd(doc.external_uuid, folder, true);
            return folder;
        }







        #endregion

        #endregion

    }



}
