/*
 * Opens, creates, clears and disposes a project's SQLite-backed folder storage. It also turns
 * database rows into typed content objects and removes documents and their parts inside the
 * current revision. The static factories build a Project from a path and then call one open
 * method. Each open method closes any earlier storage, finds the database file in a folder named
 * after the project path without its extension, may check the cache format, loads the project
 * parameters and assigns the data helper. Clearing and removal run inside the commit-transaction
 * helper. The content factories map enum pairs to concrete IContent classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sentry;
using SQLite;
using amazon;
using amazon.lib;
using System.IO;

using vim;
using AppOp = vim.AppOp;
using ralveto.db;


namespace ralveto
{
    public partial class Project : IDisposable
    {
        /// <summary>
        /// overrided by CloudProject
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="pr"></param>
        /// <param name="link"></param>
        /// <param name="src"></param>
        /// <returns></returns>
        public virtual Task<(ResultInfo res, string path, CDEsCache.FileExt fileExt)> RequestContentAsync(AppOp.Context ctx, AppOp.IProgressReporter pr, CDELink link, CDELink.FileDownloadSrc src, long max_size = -1)
        {
            // Completes at once with no I/O: the result is AccessDenied and both the path and the
            // file extension are null. Callers must check res before using the path. max_size is
            // ignored here.
            return Task.FromResult<(ResultInfo res, string path, CDEsCache.FileExt fileExt)>((new ResultInfo(amazon.lib.Result.AccessDenied, "Not cloud project"), null, null));
        }

        /// <summary>
        /// Returns null, meaning this base project keeps no cache file for a link. Subclasses can
        /// override it.
        /// </summary>
        public virtual string GetCacheFilePath(CDELink link)
        {
            return null;
        }
        /// <summary>
        /// Returns null in the base class, so a caller gets no cached file name for any link.
        /// </summary>
        public virtual string GetCachedFilename(CDELink link)
        {
            return null;
        }

        /// <summary>
        /// Used only to serialize the lazy creation of _cdesCache in the cdesCache getter.
        /// </summary>
        private object cdeCacheLock = new object();
        public CDEsCache cdesCache
        {
            get
            {
                // The null check and the assignment sit under the lock, so two threads reading
                // this getter first at the same moment end up with one shared CDEsCache.
                lock (cdeCacheLock)
                {
                    if (_cdesCache == null)
                    {
                        _cdesCache = new CDEsCache(this);
                    }
                }
                return _cdesCache;
            }
        }

        /// <summary>
        /// Acts only when the project has been created and not yet cleared; in any other state it
        /// returns Ok without touching the database. Inside a commit transaction it finds the
        /// viewer-branch revision row and deletes that branch through DeleteBranch(…, false).
        /// </summary>
        public ResultInfo clearViewerRevision()
        {
            if (ParamAsBool(ralveto.db.ProjectParamType.project_created) && !ParamAsBool(ralveto.db.ProjectParamType.project_cleared))
            {
                var res = try_transaction_commit((dbc) => {
                    // First() throws when no viewer-branch row exists. The outcome then depends on
                    // how try_transaction_commit handles exceptions.
                    var project_rev = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.viewer).First();
                    // A false from DeleteBranch becomes an SQLError result, which is what this
                    // method returns.
                    if (!DeleteBranch(project_rev, false))
                        return new ResultInfo(amazon.lib.Result.SQLError);

                    return ResultInfo.Ok;
                });
                return res;
            }

            return ResultInfo.Ok;
        }

        /// <summary>
        /// Uses the same created-and-not-cleared guard as clearViewerRevision. When it passes,
        /// every ImportLocal row is deleted in one commit transaction.
        /// </summary>
        public ResultInfo clearImportLocals()
        {
            if (ParamAsBool(ralveto.db.ProjectParamType.project_created) && !ParamAsBool(ralveto.db.ProjectParamType.project_cleared))
            {
                var res = try_transaction_commit((dbc) =>
                {
                    dbc.DeleteAll<ImportLocal>();
                    return ResultInfo.Ok;
                });
                return res;
            }

            return ResultInfo.Ok;
        }

        /// <summary>
        /// Resets the project database when the project is created and not yet cleared. Optionally
        /// it first saves the import-local locations, keyed by document uuid instead of row id.
        /// This lets tryRestoreImportLocals match them to Document rows after deleteDbTables has
        /// run. It then resets a set of project parameters, sets project_cleared, and removes the
        /// data tables. On success it compacts the file.
        /// </summary>
        public ResultInfo clearDB(bool keepImportLocals)
        {
            if (ParamAsBool(ralveto.db.ProjectParamType.project_created) && !ParamAsBool(ralveto.db.ProjectParamType.project_cleared))
            {
                var res = try_transaction_commit((dbc) => {
                    if (keepImportLocals)
                    {
                        // sqlite-net's CreateTable only creates the table when it is missing, so
                        // rows left in ImportLocalSave by an earlier call stay and new rows are
                        // added beside them.
                        dbc.CreateTable<ralveto.db.ImportLocalSave>();
                        var tmpStorage = dbc.Table<ralveto.db.ImportLocal>();
                        foreach (var locals in tmpStorage)
                        {
                            var doc = dbc.Find<ralveto.db.Document>(locals.document_id);
                            // An ImportLocal whose document row no longer exists is dropped rather
                            // than saved, because it has no uuid to match on later.
                            if (doc != null)
                            {
                                var tmp = new ralveto.db.ImportLocalSave() { document_uuid = doc.uuid, location = locals.location };
                                dbc.Insert(tmp);
                            }
                        }
                    }


                    // Each parameter goes back to an empty or default value: false, 0, null or
                    // DateTime.MinValue. project_cleared becomes true last. That flag makes later
                    // clearDB, clearImportLocals and clearViewerRevision calls return Ok without
                    // doing anything, and it makes IsCleared report true.
                    ParamSet(ProjectParamType.title_changed, false);
                    ParamSet(ProjectParamType.last_revision_id, 0);
                    ParamSet(ProjectParamType.last_update_revision_number, 0);
                    ParamSet(ProjectParamType.revisionBeforeDetaching, (string)null);
                    ParamSet(ProjectParamType.bucketNameBeforeDetaching, (string)null);
                    ParamSet(ProjectParamType.home_viewpoint_changed, false);
                    ParamSet(ProjectParamType.permissions, (byte[])null);
                    ParamSet(ProjectParamType.thumb_url, (string)null);
                    ParamSet(ProjectParamType.prefs, (byte[])null);
                    ParamSet(ProjectParamType.abbreviate, (string)null);
                    ParamSet(ProjectParamType.external_links, (byte[])null);
                    ParamSet(ProjectParamType.lastDateLoadFullCache, DateTime.MinValue);
                    ParamSet(ProjectParamType.lastDateUpdateDB, DateTime.MinValue);
                    ParamSet(ProjectParamType.project_cleared, true);
                    (storage as FolderStorage).deleteDbTables();
                    return ResultInfo.Ok;
                });

                // VACUUM runs only after a successful commit and outside the transaction, because
                // SQLite refuses VACUUM inside a transaction. It rewrites the file to reclaim the
                // space freed by the deletes.
                if (res.IsOk)
                {
                    sqliteConnection.Execute("VACUUM");
                }
                return res;
            }

            return ResultInfo.Ok;
        }

        /// <summary>
        /// Moves the saved import-local rows back into ImportLocal. For each saved uuid it finds
        /// the matching Document id and inserts an ImportLocal only if that document has none yet,
        /// so existing rows win over saved ones. Saved entries whose uuid matches no document are
        /// discarded. project_cleared is set back to false after the transaction, whatever its
        /// result.
        /// </summary>
        public void tryRestoreImportLocals()
        {
            try_transaction_commit((dbc) =>
            {
                if (dbc.IsTableExist<ralveto.db.ImportLocalSave>())
                {
                    var tmpStorage = dbc.Table<ralveto.db.ImportLocalSave>();
                    foreach (var locals in tmpStorage)
                    {
                        // Only the id column is selected, so the other fields of the returned
                        // Document objects keep their default values. Only id is read below.
                        var sql = "SELECT id FROM Document WHERE uuid = ?";
                        var tmpQuery = dbc.Query<ralveto.db.Document>(sql, locals.document_uuid);
                        // When several documents share the uuid, only the first returned row is
                        // used.
                        if (tmpQuery != null && tmpQuery.Count > 0)
                        {
                            var document_id = tmpQuery[0].id;

                            var propId = dbc.Find<ralveto.db.ImportLocal>(w => w.document_id == document_id);
                            if (propId == null)
                            {
                                var tmp = new ImportLocal() { document_id = document_id, location = locals.location };
                                dbc.Insert(tmp);
                            }
                        }

                    }
                    // Clears all saved rows, including ones that found no matching document, so a
                    // second call finds nothing to restore.
                    dbc.DeleteAll<ralveto.db.ImportLocalSave>();
                }
                return ResultInfo.Ok;
            });
            ParamSet(ProjectParamType.project_cleared, false);
        }

        /// <summary>
        /// create new List and add contetnt ot project
        /// </summary>
        /// <returns></returns>
        public List<IContent> AllContent(bool excludeScene = false)
        {
            // Stays empty if the query yields nothing, but the method returns null instead of this
            // list when the transaction result is not Ok.
            var all_content = new List<IContent>();
            // Runs in a rollback transaction because it only reads. For each content_type it keeps
            // the rows whose project_revision_id equals that type's highest revision id. For
            // example, if type 5 has rows at revisions 3 and 7, only the revision-7 row survives.
            // Type 11 is always left out of that part, and types 1, 2 and 15 are also left out
            // when excludeScene is set. Rows at revision 10 are added by UNION regardless of type.
            // UNION drops exact duplicate rows, and the result is ordered by content_type
            // descending.
            var res = try_transaction_rollback((dbc) => 
            {
                var sqls = 
                //Do not forget about CacheTools when adding content types
                "Select content.*"
                        +" from content inner join (select content_type, Max(project_revision_id) as Max_project_revision_id from content where ";
                if (excludeScene)
                    sqls += "content_type not in (1, 2, 15) and ";
                
                sqls +=" content_type not in (11) group by content_type) t ON t.Max_project_revision_id = content.project_revision_id AND t.content_type = content.content_type"
                        +" union select content.* from content where project_revision_id = 10"
                        +" order by content_type desc;";
                
                // The query string is built only from constants, so no parameters are bound.
                var my_content = dbc.Query<db.Content>(sqls);
                
                foreach (var aic in my_content)
                {
                    byte[] bt = null;
                    // For user_props no blob is read, so the resulting UserPropsContent is built
                    // with a null location.
                    if (aic.content_type != ContentType.user_props) // user_properties exclude from bd blob
                    {
                        bt = ReadLocation(dbc, aic);
                    }

                    // createContent returns null for content types it does not map, and those rows
                    // are silently skipped.
                    IContent icontent = createContent(aic, bt);
                    if (icontent != null)
                        all_content.Add(icontent);
                }
                
                return ResultInfo.Ok;
            });
            // Any non-Ok transaction result turns into null rather than a partial list, so callers
            // must handle null.
            if ((res.res) != Result.Ok)
            {
                return null;
            }

            return all_content;
        }

        /// <summary>
        /// Unpacks a Content row into the full overload. There is no branch folder.
        /// </summary>
        protected IContent createContent(db.Content dbContent, byte[] location)
        {
            return createContent(dbContent.id, dbContent.content_type, location, dbContent.project_revision_id);
        }

        /// <summary>
        /// Wraps the id, revision, location and branch folder in a Responce and chooses the
        /// concrete class by content type. The six scene-file types share ViewerSceneContent. The
        /// three e_* types share ItemContent. Any type not listed returns null, which AllContent
        /// skips and GetContent passes on to its caller.
        /// </summary>
        protected IContent createContent(int content_id, ContentType content_type, byte[] location, int revizion_id,
                                         string branch_folder = null)
        {
            var dbContent = new Responce()
                                {
                                    content_id = content_id,
                                    branch_folder = branch_folder,
                                    project_revision_id = revizion_id,
                                    location = location
                                };
            switch (content_type)
            {
                case ContentType.v_scene_definition:
                case ContentType.v_scene_items:
                case ContentType.v_scene_texs:
                case ContentType.v_scene_lights:
                case ContentType.v_scene_texs_dxt:
                case ContentType.v_scene_texs_pvrtc:
                    return new ViewerSceneContent(this, dbContent);
                case ContentType.v_scene_property:
                    return new ViewerScenePropsContent(this, dbContent);
                case ContentType.e_settings:
                case ContentType.e_sky:
                case ContentType.e_watermark:
                    return new ItemContent(this, dbContent);
                case ContentType.thumb:
                    return new Trumb(this, dbContent);
                case ContentType.user_props:
                    return new UserPropsContent(this, dbContent);
            }
            return null;
        }

        /// <summary>
        /// Unpacks a DocumentContent row and its document type into the full overload.
        /// </summary>
        protected IContent createDocumentContent(DocumentContent dbDocumentContent,  DocumentType dbDocumentType, byte[] location)
        {
            return createDocumentContent(dbDocumentContent.id, 
                                         dbDocumentType,
                                         dbDocumentContent.type, 
                                         dbDocumentContent.sub_type,
                                         location, 
                                         dbDocumentContent.project_revision_id);
        }

        /// <summary>
        /// Builds document-level content with no branch folder. Track, sheet and view documents
        /// give an object only for body. A cad document gives CadContent for property,
        /// user_property and body. Every other combination falls through to null, including cad
        /// link, import and path.
        /// </summary>
        protected IContent createDocumentContent(int document_content_id,
                                                 DocumentType document_type, 
                                                 DocumentContentType document_content_type, 
                                                 DocumentContentSubType document_content_sub_type,
                                                 byte[] location, int revizion_id)
        {
            var dbDocumentContent = new Responce()
                                {
                                    content_id = document_content_id,
                                    branch_folder = null,
                                    project_revision_id = revizion_id,
                                    location = location
                                };
            switch (document_type)
            {
                case DocumentType.track:
                    switch (document_content_type)
                    {
                        case DocumentContentType.body: // body
                            return new TrackContent(this, dbDocumentContent);
                    }
                    break;
                case DocumentType.sheet:
                    switch (document_content_type)
                    {
                        case DocumentContentType.body: // body
                            // sub_type is cast straight to Sheet.BodyTypeEnum, so its numeric
                            // values must match that enum's.
                            return new SheetContent(this, (Sheet.BodyTypeEnum)document_content_sub_type, dbDocumentContent);
                    }
                    break;
                case DocumentType.view:
                    switch(document_content_type)
                    {
                        case DocumentContentType.body: // body
                            return new ViewPointContent(this, dbDocumentContent);
                    }
                    break;
                case DocumentType.cad:
                    switch (document_content_type)
                    {
                        case DocumentContentType.link: // link
                            break;
                        case DocumentContentType.import: // import
                            break;
                        case DocumentContentType.property: // metadata
                        case DocumentContentType.user_property: // user metadata
                        case DocumentContentType.body: // body
                            return new CadContent(this, dbDocumentContent);
                        case DocumentContentType.path: // path
                            break;
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// Returns true for exactly the combinations for which createDocumentContent builds an
        /// object, so the two switches must change together.
        /// </summary>
        protected bool isContainsDocumentContent(DocumentType document_type, DocumentContentType document_content_type)
        {
            switch (document_type)
            {
                case DocumentType.track:
                    switch (document_content_type)
                    {
                        case DocumentContentType.body: // body
                            return true;
                    }
                    break;
                case DocumentType.sheet:
                    switch (document_content_type)
                    {
                        case DocumentContentType.body: // body
                            return true;
                    }
                    break;
                case DocumentType.view:
                    switch (document_content_type)
                    {
                        case DocumentContentType.body: // body
                            return true;
                    }
                    break;
                case DocumentType.cad:
                    switch (document_content_type)
                    {
                        case DocumentContentType.property: // metadata
                        case DocumentContentType.user_property: // user metadata
                        case DocumentContentType.body: // body
                            return true;
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Unpacks a DocumentPartContent row and its part type into the full overload.
        /// </summary>
        protected IContent createDocumentPartContent(DocumentPartContent dbDocumentPartContent, DocumentPartType dbDocumentPartType, byte[] location)
        {
            return createDocumentPartContent(dbDocumentPartContent.id,
                                             dbDocumentPartType,
                                             dbDocumentPartContent.type,
                                             dbDocumentPartContent.sub_type,
                                             location,
                                             dbDocumentPartContent.project_revision_id);
        }

        /// <summary>
        /// Like createDocumentContent, but for document parts: the Responce is flagged isPart.
        /// Sheet parts map body to SheetContent, with the same enum cast. Cad parts and instance
        /// cad parts map property, user_property, body and seven scene-file types to
        /// CadPartContent. View parts map body to ViewPointContent. Anything else returns null.
        /// </summary>
        protected IContent createDocumentPartContent(int document_part_content_id,
                                                     DocumentPartType document_part_type,
                                                     DocumentContentType document_content_type,
                                                     DocumentContentSubType document_content_sub_type,
                                                     byte[] location, int revizion_id)
        {
            var dbDocumentPartContent = new Responce()
                                {
                                    content_id = document_part_content_id,
                                    branch_folder = null,
                                    project_revision_id = revizion_id,
                                    location = location,
                                    isPart = true
                                };
            switch (document_part_type)
            {
                case DocumentPartType.sheet:
                    switch (document_content_type)
                    {
                        case DocumentContentType.body: // body
                            return new SheetContent(this, (Sheet.BodyTypeEnum)document_content_sub_type, dbDocumentPartContent);
                    }
                    break;
                case DocumentPartType.cad_part:
                case DocumentPartType.instance_cad_part:
                    switch (document_content_type)
                    {
                        case DocumentContentType.property:
                        case DocumentContentType.user_property:
                        case DocumentContentType.body: // body
                        // the scene processor's files (a part's viewer scene), CadPartContent as the part reads them
                        case DocumentContentType.cad_part_scene_definition:
                        case DocumentContentType.cad_part_scene_items:
                        case DocumentContentType.cad_part_scene_texs:
                        case DocumentContentType.cad_part_scene_texs_dxt:
                        case DocumentContentType.cad_part_scene_texs_pvrtc:
                        case DocumentContentType.cad_part_scene_texs_hires:
                        case DocumentContentType.cad_part_scene_texs_dxt_hires:
                            return new CadPartContent(this, dbDocumentPartContent);
                    }
                    break;
                case DocumentPartType.view:
                    switch (document_content_type)
                    {
                        case DocumentContentType.body: // body
                            return new ViewPointContent(this, dbDocumentPartContent);
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// Matches createDocumentPartContent for sheet, view and the property, user_property and
        /// body cad-part cases. It returns false for the cad_part_scene_* content types, even
        /// though createDocumentPartContent builds CadPartContent for them.
        /// </summary>
        protected bool isContainsDocumentPartContent(DocumentPartType document_part_type, DocumentContentType document_content_type)
        {   
            switch (document_part_type)
            {
                case DocumentPartType.sheet:
                    switch (document_content_type)
                    {
                        case DocumentContentType.body: // body
                            return true;
                    }
                    break;
                case DocumentPartType.cad_part:
                case DocumentPartType.instance_cad_part:
                    switch (document_content_type)
                    {
                        case DocumentContentType.property:
                        case DocumentContentType.user_property:
                        case DocumentContentType.body: // body
                            return true;
                    }
                    break;
                case DocumentPartType.view:
                    switch (document_content_type)
                    {
                        case DocumentContentType.body: // body
                            return true;
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Looks up the content row through queryContent, optionally for a given revision. It
        /// returns null when no row is found or the row has no location. Otherwise it builds the
        /// object with the row's branch folder.
        /// </summary>
        public IContent GetContent(ContentType content_type, ProjectRev projectRev = null)
        {
            var sel_content = queryContent(content_type, projectRev);

            if (sel_content == null || sel_content.location == null)
                return null;

            return createContent(sel_content.content_id, content_type, sel_content.location, sel_content.project_revision_id, sel_content.branch_folder);
        }

        /// <summary>
        /// True only when queryContentBranch finds a row for this type and revision and that row
        /// carries a location.
        /// </summary>
        public bool ExistBranchContent(ContentType content_type, ProjectRev projectRev)
        {
            var content = queryContentBranch(content_type, projectRev);
            return content != null && content.location != null;
        }

        public AppOp.ResourceGuard Guard => guard.Value;
        /// <summary>
        /// The guard is created on first access of Guard. The Lazy constructor used here makes
        /// creation thread-safe, so there is a single instance.
        /// </summary>
        private readonly Lazy<AppOp.ResourceGuard> guard = new Lazy<AppOp.ResourceGuard>(() => new AppOp.ResourceGuard(AppOp.ResourceGuard.App, "Project"));

        public string Name
        {get; private set;}
        public string ProjectPath
        {get; private set;}
        /// <summary>
        /// When Params is null or its title is null or empty, Name is returned instead.
        /// </summary>
        public string Title
        {
            get => Params?.title != null && Params?.title?.Length > 0 ? Params.title : Name;
            // When Params is null, a fresh ProjectParams is stored in localParams before the title
            // is written.
            private set
            {
                if (Params == null)
                    localParams = new ProjectParams();
                Params.title = value;
            }
        }
        /// <summary>
        /// Builds a relative storage key. With isProject, only the file-name part of key is kept
        /// and revisionStr is appended directly: key "dir/model" with revisionStr "_5" gives
        /// ".project/model_5". Otherwise key and revisionStr become folders: "viewer" with "12"
        /// gives ".scene/viewer/12", and the defaults give ".scene/viewer/".
        /// </summary>
        public static string getCloudScenePath(string key = "viewer", string revisionStr = "", bool isProject = false)
        {
            if (isProject)
            {
                return $".project/{Path.GetFileName(key)}{revisionStr}";
            }
            else
            {
                return $".scene/{key}/{revisionStr}";
            }
        }
        public bool IsDisposed => _disposed;
        /// <summary>
        /// SuppressFinalize tells the GC that no finalizer run is needed once resources are
        /// released here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Hook for subclasses. It is called first in Dispose, while the cache and storage are
        /// still open.
        /// </summary>
        protected virtual void doDispose()
        {
        }
        
        /// <summary>
        /// The release steps run only when disposing is true, and only then is _disposed set. A
        /// call with false does nothing. A second call with true returns at once, so each resource
        /// is closed at most once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            if (disposing)
            {
                doDispose();
                if (_cdesCache != null) 
                {
                    // The cache is closed and the field cleared, so a later cdesCache read would
                    // create a new one.
                    _cdesCache.Close();
                    _cdesCache = null;
                }

                if (UserProps != null)
                {
                    UserProps.Close();
                }

                if (storage != null)
                {
                    // storage is reset to default (null) after closing, so IsOpened reports false
                    // afterwards.
                    storage.Close();
                    storage = default;
                }

                if (guard.IsValueCreated)
                {
                }

                _disposed = true;
            }
        }
        
        /// <summary>
        /// Throws ObjectDisposedException with the runtime type name once Dispose(true) has run.
        /// </summary>
        protected void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);
        }

        /// <summary>
        /// True in this base class. Subclasses may override it.
        /// </summary>
        public virtual bool IsLocal => true;
        /// <summary>
        /// True only when the cloud storage settings carry a non-empty local directory. A null
        /// Params or cloudStorage gives false.
        /// </summary>
        public bool IsLocalStorage => !string.IsNullOrEmpty(Params?.cloudStorage?.localDir);
        /// <summary>
        /// Set by SetReadOnly, or by openFolderStorage after a successful open.
        /// </summary>
        public bool IsReadOnly {get; private set; }
        public void SetReadOnly()
        {
            IsReadOnly = true;
        }

        /// <summary>
        /// Built once from the bucket name, project path and local storage path, then cached. Later
        /// changes to those values are not reflected until the field is reset.
        /// </summary>
        public ProjectReference GetProjectReference()
        {
            if (projectReference == null)
                projectReference = new ProjectReference(Params.bucketName, ProjectPath, Params.GetLocalStoragePath());
            return projectReference;
        }

        /// <summary>
        /// Builds a new reference on every call, stamped with local time. A cloud project is
        /// identified by its uuid, and any other project by its file path.
        /// </summary>
        public ProjectReferenceV2 GetProjectReferenceV2()
        {
            var pr = GetProjectReference();
            if (pr.IsCloudProject())
            {
                return new ProjectReferenceV2()
                {
                    Schema = ProjectReferenceSchema.Cloud,
                    Value = Params.uuid,
                    ModifiedAt = DateTime.Now,
                };
            }
            else
            {
                return new ProjectReferenceV2()
                {
                    Schema = ProjectReferenceSchema.Local,
                    Value = pr.FilePath,
                    ModifiedAt = DateTime.Now,
                };
            }
        }
        
        /// <summary>
        /// get project folder (for cloud project (bucket or project path))
        /// </summary>
        /// <returns></returns>
        public string GetProjectFolder()
        {
            // Without a bucket, the folder name comes from the file path. With a bucket, the
            // bucket name is used only when the file path is empty.
            var pr = GetProjectReference();
            if (string.IsNullOrEmpty(pr.BucketName))
            {
                return ProjectReference.GetFolderName(pr.FilePath);
            }
            else
            {
                return string.IsNullOrEmpty(pr.FilePath) ? pr.BucketName : ProjectReference.GetFolderName(pr.FilePath);
            }
        }

        #region Project negotiation with db sqlite
        /// <summary>
        /// Plain wrapper around _storage. The open methods and Dispose replace it, and IsOpened
        /// tests it for null.
        /// </summary>
        public Storage storage { get => _storage; set => _storage = value; }
        public Bind3D bind3D { get; private set; } = new Bind3D();
        private bool viewer_branch_changed = false;

        private bool documentsCacheSleep = false;
        /// <summary>
        /// Maps string keys to IDocument. In this file, documentsCacheGet and documentsCacheRemove
        /// are called with document and part external_uuid values.
        /// </summary>
        private Dictionary<string, IDocument> documents_cache = new Dictionary<string, IDocument>();
        private Dictionary<string, string> mapSheet2CDELink = new Dictionary<string, string>();
        private Dictionary<string, HashSet<string>> mapCDELink2Sheets = new Dictionary<string, HashSet<string>>();

        private bool documents_cache_enabled = true;
        private bool viewer_branch_changed_enable = true;

        private readonly Dictionary<int,LinkLocation> linkLocationsByContentId = new Dictionary<int, LinkLocation>();

        private Dictionary<int, ralveto.db.ProjectRev> revisionsMap = null;

        #region User properties
        /// <summary>
        /// Created with the project, and closed but not replaced in Dispose.
        /// </summary>
        public UserProperties UserProps { get; private set; } = new UserProperties();
        #endregion

        /// <summary>
        /// Derives Name from the file name without its extension: "/work/alpha.prj" gives "alpha".
        /// Title starts as Name. No storage is opened here, so callers must use one of the static
        /// factories or an open method before touching the database.
        /// </summary>
        protected Project(string path)
        {
            this.Name = Path.GetFileNameWithoutExtension(path);
            this.ProjectPath = path;
            this.Title = this.Name;
            _sharedSqlConnectionPool = new SharedSqlConnectionPool(this);
        }

        /// <summary>
        /// Compares the stored cache_format parameter with CACHE_FORMAT. Any difference, older or
        /// newer, is logged and reported as UnknowProjectVersion.
        /// </summary>
        private ResultInfo checkSchemaDB(String projectFolder)
        {
            var format = ParamAsInt(ralveto.db.ProjectParamType.cache_format);

            if (format != CACHE_FORMAT)
            {
                Log.Write($"Project.checkSchemaDB: '{projectFolder}' Unknown project format cache version = {format}");
                return new ResultInfo(Result.UnknowProjectVersion, $"Unknown project format cache version = {format}");
            }

            return ResultInfo.Ok;
        }

        private string DbFileName => FolderStorage.GetDbFileName();

        /// <summary>
        /// Lists the subfolders of the configured working folder, leaving out those rejected by
        /// SkipFolder. A missing working folder gives an empty sequence instead of an exception.
        /// </summary>
        public static IEnumerable<DirectoryInfo> GetProjectsDirs()
        {            
            DirectoryInfo dirInfo = new DirectoryInfo(Utils.GlobalConfig.WorkingFolder);
            if (!dirInfo.Exists)
                return Enumerable.Empty<DirectoryInfo>();
            return dirInfo.GetDirectories().Where(f => !SkipFolder(f.Name));
        }

        public static bool SkipFolder(string folderName)
        {
            // Rejects dot-prefixed names and the exact name "cdetmp". string.Equals is ordinal, so
            // "CdeTmp" is not skipped.
            return folderName.StartsWith(".") || string.Equals(folderName, "cdetmp");
        }

        /// <summary>
        /// Closes any earlier storage, then works on the folder beside the project file. With
        /// "C:\w\alpha.prj" the folder is "C:\w\alpha". A missing database file is created. An
        /// existing file whose cache format does not match is closed and FolderStorage.Create is
        /// called on the same folder. Each path ends by loading the parameters and assigning data.
        /// </summary>
        protected void openOrCreateFolderStorage(string bucketName)
        {
            if (storage != null)
            {
                storage.Close();
                storage = null;
            }

            var projectFolder = Path.Combine(Path.GetDirectoryName(ProjectPath), Path.GetFileNameWithoutExtension(ProjectPath));
            var projectDbFile = Path.Combine(projectFolder, DbFileName);

            if (!File.Exists(projectDbFile))
            {
                storage = FolderStorage.Create(projectFolder);
                getProjectParams(bucketName);
                data = new Project.DB(this);
                return;
            }

            storage = FolderStorage.Open(projectFolder);
            if (checkSchemaDB(projectFolder).IsSucceeded)
            {
                getProjectParams(bucketName);
                data = new Project.DB(this);
            }
            else
            {
                storage.Close();
                storage = FolderStorage.Create(projectFolder);
                getProjectParams(bucketName);
                data = new Project.DB(this);
            }
        }

        /// <summary>
        /// Unlike openOrCreateFolderStorage, this never creates anything. A missing database file
        /// throws DBNotFoundException. In read-only mode the format check is skipped, so a file
        /// with another cache format still opens.
        /// </summary>
        protected void openFolderStorage(string bucketName, bool readOnly = false)
        {
            if (storage != null)
            {
                storage.Close();
                storage = null;
            }

            var projectFolder = Path.Combine(Path.GetDirectoryName(ProjectPath), Path.GetFileNameWithoutExtension(ProjectPath));
            var projectDbFile = Path.Combine(projectFolder, DbFileName);

            if (!File.Exists(projectDbFile))
            {
                throw new DBNotFoundException("FolderStorage: file not found [" + projectDbFile + "]");
            }

            storage = FolderStorage.Open(projectFolder);
            if (!readOnly)
            {
                var res = checkSchemaDB(projectFolder);
                if (!res.IsSucceeded)
                {
                    // On a format mismatch the storage is closed and nulled before throwing, so
                    // the project is left unopened and IsOpened reports false.
                    storage.Close();
                    storage = null;
                    throw new Exception("FolderStorage: error check scheme db [" + projectDbFile + "]", res.ex);
                }
            }
            getProjectParams(bucketName);
            
            data = new Project.DB(this);
            // IsReadOnly is set only after the parameters and data are in place, so a failed open
            // leaves it unchanged.
            IsReadOnly = readOnly;
        }

        /// <summary>
        /// Opens only the storage: no earlier storage is closed, no format is checked, and neither
        /// the parameters nor data are loaded. When the database file is missing, storage is left
        /// as it was, which is null for a newly built project.
        /// </summary>
        protected void openRawFolderStorage()
        {
            var projectFolder = Path.Combine(Path.GetDirectoryName(ProjectPath), Path.GetFileNameWithoutExtension(ProjectPath));
            var projectDbFile = Path.Combine(projectFolder, FolderStorage.GetDbFileName());

            if (!File.Exists(projectDbFile))
            {
                return;
            }

            storage = FolderStorage.Open(projectFolder);
        }

        /// <summary>
        /// Always returns a project, because openOrCreateFolderStorage creates storage when it is
        /// missing. Exceptions from storage creation propagate.
        /// </summary>
        public static Project OpenOrCreate(string pathOrName, string bucketName = null)
        {
            var p = new Project(pathOrName);
            p.openOrCreateFolderStorage(bucketName);
            return p;
        }

        /// <summary>
        /// Does the project archive exist
        /// </summary>
        /// <param name="projectPath">The path to the project archive</param>
        /// <returns>true if it exist</returns>
        public static bool CheckIfProjectPathExists(string projectPath)
        {
            // Builds the same folder-plus-database-file path as the open methods and reports
            // whether that file exists.
            var pathOrName = projectPath.TrimEnd(Path.PathSeparator);
            var projectFileNameWithoutEx = Path.GetFileNameWithoutExtension(pathOrName);
            var projectDir = Path.GetDirectoryName(projectPath);
            // Path.GetDirectoryName yields null for a root path, and that case is reported as not
            // existing.
            if (projectDir == null)
                return false;
            var projectFolder = Path.Combine(projectDir, projectFileNameWithoutEx);
            var projectDbFile = Path.Combine(projectFolder, FolderStorage.GetDbFileName());
            return File.Exists(projectDbFile);
        }

        /// <summary>
        /// Like Open, but any exception becomes a null return. Unless silent is set, the exception
        /// is logged, and the last logging flag is false when the only problem is a missing
        /// database file.
        /// </summary>
        public static Project TryOpen(string pathOrName, string bucketName = null, bool readOnly = false, bool silent = false)
        {
            try
            {
                var pathOrNameTrimmed = pathOrName?.TrimEnd(Path.PathSeparator);
                var p = new Project(pathOrNameTrimmed);
                p.openFolderStorage(bucketName, readOnly);
                return p;
            }
            catch (Exception ex)
            {
                if (!silent)
                    Log.WriteException("TryOpen", ex, null, !(ex is DBNotFoundException));
                return null;
            }
        }

        /// <summary>
        /// Throws DBNotFoundException when the database file is missing, and rethrows a
        /// format-check failure unless readOnly is set.
        /// </summary>
        public static Project Open(string pathOrName, string bucketName = null, bool readOnly = false)
        {
            var p = new Project(pathOrName);
            p.openFolderStorage(bucketName, readOnly);
            return p;
        }
        
        /// <summary>
        /// Returns the project even when no database file was found. In that case IsOpened is false
        /// and no data helper is assigned.
        /// </summary>
        public static Project OpenRawFolderStorage(string pathOrName)
        {
            var p = new Project(pathOrName);
            p.openRawFolderStorage();
            return p;
        }

        public bool IsOpened => storage != null;
        public bool IsCleared
        {
            get
            {
                // Only folder storage has the project_cleared flag. For any other storage, or
                // none, the result is false.
                if (storage is FolderStorage folder)
                    return ParamAsBool(ralveto.db.ProjectParamType.project_cleared);
                return false;
            }
        }

        public ResultInfo updateProjectRegularIssuesCreationDisabled()
        {
            // These update methods each write one value from Params into the project parameter
            // table and return ParamSet's result. updateProjectThumbUrl takes its value as an
            // argument instead.
            return ParamSet(ProjectParamType.regularIssuesCreationDisabled, Params.RegularIssuesCreationDisabled);
        }

        public ResultInfo updateProjectOwnerFullName()
        {
            return ParamSet(ProjectParamType.ownerFullName, Params.ownerFullName);
        }
        
        public ResultInfo updateProjectClashAutomation()
        {
            return ParamSet(ProjectParamType.clashAutomation, Params.clashAutomation);
        }

        public ResultInfo updateProjectAllowClashBCFExport()
        {
            return ParamSet(ProjectParamType.allowClashBCFExport, Params.allowClashBCFExport);
        }

        public ResultInfo updateProjectIsWorkflowEnabled()
        {
            return ParamSet(ProjectParamType.isWorkflowEnabled, Params.isWorkflowEnabled);
        }

        public ResultInfo updateProjectThumbUrl(string url)
        {
            return ParamSet(ProjectParamType.thumb_url, url);
        }

        public ResultInfo updateProjectIsSeparatedProcoreStatuses()
        {
            return ParamSet(ProjectParamType.isSeparatedProcoreStatuses, Params.isSeparatedProcoreStatuses);
        }


        public vim.VimedTreeNode SetReferenceMode()
        {
            // data is assigned only by the open and create methods above, and openRawFolderStorage
            // does not assign it. These calls therefore need a fully opened project.
            return data.SetReferenceMode();
        }

        public vim.VimedTreeNode UsePrevLinks()
        {
            return data.UsePrevLinks();
        }

        public vim.LinkLocation LinkLoc => data.linkLoc;
        public vim.VimedsLocation PropsLocs => data.propsLocs;

        /// <summary>
        /// Refuses, returning false, while the current revision is the main one. Every part of the
        /// document is removed first. A document created in the current revision is deleted
        /// outright together with its content rows for this revision. An older document is instead
        /// marked in the current revision by a path content row, and its non-path rows for this
        /// revision are dropped. For example, a document created in revision 4 and removed in
        /// revision 6 keeps its revision-4 rows and gains a revision-6 path row.
        /// </summary>
        protected bool removeDocument(Int32 id, IDocument idoc)
        {
            if (CurrentProjectRevIsMain())
                return false;
            
            return try_transaction_commit((dbc) => 
            {
                var cur = currentProjectRev;
                var doc = dbc.Find<db.Document>(id);

                var parts = dbc.Table<db.DocumentPart>().Where(row => row.document_id == id);
                if (parts != null)
                {
                    foreach (var part in parts)
                    {
                        IDocument pdoc = null;
                        if (isDocumentsCacheEnabled())
                            pdoc = documentsCacheGet(part.external_uuid);

                        // If any part cannot be removed, the result becomes SQLError and the
                        // document itself is left alone.
                        if (!removeDocumentPart(part.id, pdoc))
                            return new ResultInfo(Result.SQLError);
                    }
                }

                if (doc.created_project_revision_id == cur.id)
                {
                    dbc.Delete<db.Document>(id);

                    var all_second_level = dbc.Table<DocumentContent>().Where(
                            row => row.document_id == id && row.project_revision_id == cur.id
                    );

                    if (all_second_level != null)
                    {
                        foreach (var row in all_second_level)
                        {
                            Delete(dbc, row);
                        }
                    }

                }
                else
                {
                    // When no path row exists for an older document, nothing is written for it
                    // here apart from the cache removal below.
                    var exp_path_cont = queryDocumentExistPath(id);
                    if (exp_path_cont != null)
                    {
                        if (exp_path_cont.project_revision_id != cur.id)
                        {
                            var new_path_cont = new DocumentContent();
                            new_path_cont.type = DocumentContentType.path;
                            new_path_cont.document_id = id;
                            new_path_cont.project_revision_id = cur.id;
                            // The new path row is inserted with a fresh GUID string in "N" format:
                            // 32 hex digits with no hyphens.
                            Insert(dbc, new_path_cont, System.Guid.NewGuid().ToString("N"));
                        }
                        else
                        {
                            var set_path_cont = dbc.Find<DocumentContent>(exp_path_cont.content_id);
                            // When the path row already belongs to the current revision, it is
                            // rewritten through Update instead of being duplicated.
                            Update(dbc, set_path_cont);
                        }

                        var dnc = dbc.Table<DocumentContent>().Where(
                            row => row.document_id == id && row.project_revision_id == cur.id
                        );

                        if (dnc != null)
                        {
                            foreach (var row in dnc)
                            {
                                // Path rows are kept, because they are what records the removal in
                                // this revision.
                                if (row.type != DocumentContentType.path)
                                    Delete(dbc, row);
                            }
                        }
                    }
                }

                // The cache entry is dropped only after all database steps succeeded inside the
                // transaction callback.
                documentsCacheRemove(doc.external_uuid, idoc, true);
                return ResultInfo.Ok;
            }).IsOk;
        }

    
        /// <summary>
        /// Same rules as removeDocument, applied to a single part. The ?. makes a missing part row
        /// take the marking branch instead of throwing, and the cache removal is skipped when no
        /// row was found.
        /// </summary>
        protected bool removeDocumentPart(Int32 part_id, IDocument idoc)
        {
            if (CurrentProjectRevIsMain())
                return false;

            return try_transaction_commit((dbc) => 
            {
                var cur = currentProjectRev;
                var dpart = dbc.Find<db.DocumentPart>(part_id);
                if (dpart?.created_project_revision_id == cur.id)
                {
                    dbc.Delete<db.DocumentPart>(part_id);

                    var all_content = dbc.Table<DocumentPartContent>().Where(
                        row => row.document_part_id == part_id && row.project_revision_id == cur.id
                    );
                    if (all_content != null)
                    {
                        foreach (var row in all_content)
                        {
                            Delete(dbc, row);
                        }
                    }
                }
                else
                {
                    var exp_path_cont = queryDocumentPartExistPath(part_id);
                    if (exp_path_cont != null)
                    {
                        if (exp_path_cont.project_revision_id != cur.id)
                        {
                            // InsertEmptyPartPath adds the current revision's path row for a part
                            // that was created in an earlier revision.
                            var part_path = InsertEmptyPartPath(dbc, cur.id, part_id);
                        }
                        else
                        {
                            var set_part_path = dbc.Find<DocumentPartContent>(exp_path_cont.content_id);
                            Update(dbc, set_part_path);
                        }

                        var dnc = dbc.Table<DocumentPartContent>().Where(
                            row => row.document_part_id == part_id && row.project_revision_id == cur.id
                        );
                        if (dnc != null)
                        {
                            foreach (var row in dnc)
                            {
                                if (row.type != DocumentContentType.path)
                                    Delete(dbc, row);
                            }
                        }
                    }
                }
                

                if (dpart != null)
                    documentsCacheRemove(dpart.external_uuid, idoc, true);

                return ResultInfo.Ok;
            }).IsOk;
        }

        /// <summary>
        /// Calls Remove on each document in order and keeps going after a failure. Any failure
        /// turns the result into UnexpectedError. The callback receives only the documents that
        /// were removed and is skipped when null. All of this happens synchronously on the calling
        /// thread.
        /// </summary>
        public void RemoveBatch(List<IDocument> items, Action<ResultInfo, List<IDocument>> answer)
        {
            ResultInfo res = new ResultInfo(amazon.lib.Result.Ok);

            var itDoc = new List<IDocument>();
            foreach (var i in items)
            {
                if (!i.Remove())
                    res = new ResultInfo(Result.UnexpectedError);
                else
                    itDoc.Add(i);
            }

            answer?.Invoke(res, itDoc);
        }

        #endregion
    }
}
