/*
 * Stores and reads documents for project revisions, and provides the SQLite connection helpers the
 * attribute queries rely on. Document moves its fields to and from a Responce, and deletes its own
 * content rows for the current viewer revision. DocumentPart overrides saving, removal, revision
 * listing and Responce packing; while IsPart is set, each of these works on DocumentPartContent
 * rows keyed by part_id, and otherwise it falls back to Document. DBConnection wraps a shared
 * SQLite connection with a locked transaction helper and a pair of selection arrays that can be
 * swapped out and back. It also builds the SQL text that reads attribute values from the plain or
 * numbered EntityAttribValue and Value tables.
 */
using SQLite;
using amazon.lib;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using ralveto.db;
using vim;

namespace ralveto
{
    public partial class Project
    {
        public abstract partial class Document : IDocument
        {
            /// <summary>
            /// Works only on a viewer branch. Inside project.try_transaction_commit it deletes
            /// every DocumentContent row of this document that belongs to the current revision,
            /// then calls UpdateAfterSynk on success. Returns false when the branch is not a viewer
            /// branch or when the commit result is not Ok.
            /// </summary>
            public virtual bool RemoveViewerRevision()
            {
                // Other branch types are refused before any database work starts, so nothing is
                // deleted and UpdateAfterSynk is not called.
                if (project.currentProjectRev.branch_type != ProjectBranchType.viewer)
                    return false;

                // The lambda's ResultInfo becomes res, so an exception or a non-Ok return inside
                // it shows up as a false result below.
                ResultInfo res = project.try_transaction_commit((dbc) =>
                {
                    // The revision is read inside the lambda so the row filter compares against
                    // the id of the revision current at commit time.
                    var cur = project.currentProjectRev;
                    var rows = dbc.Table<DocumentContent>().Where(
                        row => row.document_id == id && row.project_revision_id == cur.id);
                    if (rows != null)
                    {
                        foreach (var row in rows)
                        {
                            // Each matching row goes to Delete on the same dbc connection, so the
                            // deletions run within the transaction opened for this lambda.
                            Delete(dbc, row);
                        }
                    }

                    return ResultInfo.Ok;
                });
                // The refresh hook runs only after a successful transaction, so a failed deletion
                // leaves the in-memory state as it was.
                if (res.IsOk)
                    UpdateAfterSynk();
                return res.IsOk;
            }
            /// <summary>
            /// Empty hook that the base class calls after content rows are removed; subclasses
            /// override it to reload their state.
            /// </summary>
            public virtual void UpdateAfterSynk()
            {
            }
            /// <summary>
            /// Reports 0 unless a subclass overrides it.
            /// </summary>
            public virtual long FilesSize => 0;

            /// <summary>
            /// The getter packs this document's identity and path data into a new Responce, and the
            /// setter unpacks one into the fields. DocumentPart extends both directions with its
            /// part fields.
            /// </summary>
            public virtual Responce responce
            {
                get
                {
                    Responce responce = new Responce()
                    {
                        id = id,
                        uuid = uuid,
                        external_uuid = external_uuid,
                        project_revision_id = path_revision_id,
                        author = author,
                        created = created,
                    };

                    // The location blob is built only when path is set; with a null path, location
                    // stays as the Responce default, and tags and desc are not written either.
                    if (path != null)
                        responce.location = PathLocation.SerializeToBytes(new PathLocation()
                        {
                            items = path,
                            tags = tags,
                            desc = desc,
                        });
                    // sub_type is copied whether or not a location was written.
                    responce.sub_type = path_sub_type;

                    return responce;
                }
                set
                {

                    id = value.id;
                    uuid = value.uuid;
                    external_uuid = value.external_uuid;
                    path_revision_id = value.project_revision_id;
                    author = value.author;
                    created = value.created;

                    // A null location leaves path, tags, desc and path_location_origin at their
                    // previous values, so only the identity fields are overwritten.
                    if (value.location != null)
                    {
                        // The raw bytes are kept unchanged so that DocumentPart.SaveChanges can
                        // compare them with a freshly serialized location to detect edits.
                        path_location_origin = value.location;

                        var desc = PathLocation.Deserialize(value.location);
                        path = desc.items;
                        tags = desc.tags;
                        // "this." is needed because the local variable named desc hides the field.
                        this.desc = desc.desc;
                    }

                    path_sub_type = value.sub_type;
                }
            }

            public Document(Project project)
            {
                this.project = project;
            }
        }

        /// <summary>
        /// While IsPart is true, each override here reads or writes DocumentPart and
        /// DocumentPartContent rows for part_id. When IsPart is false, the call goes to the
        /// Document base unchanged.
        /// </summary>
        public abstract class DocumentPart : Document
        {
            public int part_id { get; protected set; }
            public string part_uuid { get; protected set; }
            public string part_external_uuid { get; protected set; }

            /// <summary>
            /// A part is identified to callers by part_external_uuid, and a whole document by
            /// external_uuid.
            /// </summary>
            public override string UUID => IsPart ? part_external_uuid : external_uuid;

            /// <summary>
            /// Writes res.location as this part's content of the given type in the current
            /// revision. Returns null on the main revision or when the commit fails. If the
            /// existing content already belongs to the current revision, that row is updated in
            /// place. Otherwise a new row is inserted, for example when the content sits in
            /// revision 5 and the current revision is 7, a row with project_revision_id 7 is added
            /// and revision 5 keeps its copy.
            /// </summary>
            protected DocumentPartContent saveChangesDocumentPartContent(DocumentContentType content_type, ralveto.db.Responce res)
            {
                DocumentPartContent result = null;
                // The main revision is never written through this path; the caller sees null, the
                // same result as a failed save.
                if (project.CurrentProjectRevIsMain())
                    return result;

                ResultInfo commitRes = project.try_transaction_commit((dbc) =>
                {
                    //NOTE: при этом обновления DocumentPart не проиходит!
                    var existLocation = project.queryDocumentPartExistLocation(part_id, content_type, null);
                    if (existLocation.project_revision_id == project.currentProjectRev.id)
                    {
                        var dpc = dbc.Find<DocumentPartContent>(existLocation.content_id);
                        // Same revision: the existing row is overwritten, and res keeps its ids
                        // because nothing new was created.
                        Project.Update(dbc, dpc, res.location);

                        result = dpc;
                    }
                    else
                    {
                        // The new row takes its sub_type from the existing location rather than
                        // from res.
                        var dpc = new DocumentPartContent()
                        {
                            type = content_type,
                            sub_type = existLocation.sub_type,
                            document_part_id = part_id,
                            project_revision_id = project.currentProjectRev.id,
                        };
                        // "N" formats the GUID as 32 hex digits with no hyphens.
                        Project.Insert(dbc, dpc, System.Guid.NewGuid().ToString("N"), res.location);

                        result = dpc;

                        // res is changed in place so the caller's Responce points at the new
                        // revision and content row; dpc.id is read after Insert has run.
                        res.project_revision_id = dpc.project_revision_id;
                        res.content_id = dpc.id;
                    }
                    return ResultInfo.Ok;
                });

                // A failed commit returns null even if result was assigned inside the lambda
                // before the failure.
                if (!commitRes.IsOk)
                    return null;
                return result;
            }
            /// <summary>
            /// For a part, the current fields are serialized and compared with the bytes last
            /// loaded or saved; equal bytes mean no change, and false is returned without touching
            /// the database.
            /// </summary>
            public override bool SaveChanges()
            {
                if (IsPart)
                {
                    var res = responce;
                    if (Utils.IsEquals(path_location_origin, res.location))
                        return false;

                    bool isSaved = saveChangesDocumentPartContent(DocumentContentType.path, res) != null;
                    if (isSaved)
                    {
                        // Moving the origin forward means a second SaveChanges with no edits
                        // between returns false at the equality check above.
                        path_location_origin = res.location;
                        path_revision_id = project.currentProjectRev.id;
                        // Only the Path flag is reported, because this branch writes only path
                        // content.
                        project.documentsCacheChange(UUID, this, DocumentChange.Field.Path);
                    }
                    return isSaved;
                }
                return base.SaveChanges();
            }
            /// <summary>
            /// An already removed object reports success without another database call.
            /// </summary>
            public override bool Remove()
            {
                if (removed)
                    return true;
                else if (IsPart)
                    return project.removeDocumentPart(part_id, this);
                else
                    return base.Remove();
            }

            /// <summary>
            /// For a part, returns the distinct revisions, up to and including the current revision
            /// number, that hold any content row for part_id. The query runs inside
            /// try_transaction_rollback and its result is not checked, so a failure gives a partial
            /// or empty list instead of an error.
            /// </summary>
            public override List<ProjectRev> Revisions()
            {
                if (this.IsPart)
                {
                    var result = new List<ProjectRev>();

                    project.try_transaction_rollback((dbc) =>
                    {
                        var rev = project.currentProjectRev;

                        // pr.number <= current number drops later revisions: with content in
                        // revisions numbered 2, 4 and 6 and a current number of 4, revisions 2 and
                        // 4 are returned. DISTINCT merges several content rows of one revision
                        // into one entry.
                        var list = dbc.Query<ProjectRev>(
                            "SELECT DISTINCT " +
                            "pr.id AS id, pr.uuid AS uuid, pr.branch_type AS branch_type, " +
                            "pr.branch_folder AS branch_folder, pr.number AS number, " +
                            "pr.author AS author, pr.created AS created, pr.notes AS notes, " +
                            "pr.description as description, " +
                            "pr.project_version AS project_version, " +
                            "pr.home_viewpoint_uuid AS home_viewpoint_uuid " +
                            "FROM DocumentPartContent dpc " +
                            "INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +
                            "INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
                            "WHERE pr.number <= ? " +
                            "AND dp.id == ? ",
                            rev.number, part_id);
                        foreach (var v in list)
                        {
                            result.Add(v);
                        }

                        return ResultInfo.Ok;
                    });

                    return result;
                }
                return base.Revisions();
            }
            /// <summary>
            /// Same as the overload above, but only content rows whose dpc.type equals
            /// documentContentType count, so revisions that changed only other content types are
            /// left out.
            /// </summary>
            public override List<ProjectRev> Revisions(DocumentContentType documentContentType)
            {
                if (this.IsPart)
                {
                    var result = new List<ProjectRev>();

                    project.try_transaction_rollback((dbc) =>
                    {
                        var rev = project.currentProjectRev;

                        var list = dbc.Query<ProjectRev>(
                            "SELECT DISTINCT " +
                            "pr.id AS id, pr.uuid AS uuid, pr.branch_type AS branch_type, " +
                            "pr.branch_folder AS branch_folder, pr.number AS number, " +
                            "pr.author AS author, pr.created AS created, pr.notes AS notes, " +
                            "pr.description as description, " +
                            "pr.project_version AS project_version, " +
                            "pr.home_viewpoint_uuid AS home_viewpoint_uuid " +
                            "FROM DocumentPartContent dpc " +
                            "INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +
                            "INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
                            "WHERE pr.number <= ? " +
                            "AND dp.id == ? " +
                            "AND dpc.type == ? ",
                            rev.number, part_id, documentContentType);
                        foreach (var v in list)
                        {
                            result.Add(v);
                        }

                        return ResultInfo.Ok;
                    });

                    return result;
                }
                return base.Revisions(documentContentType);
            }
            /// <summary>
            /// The part version deletes DocumentPartContent rows for part_id in the current viewer
            /// revision, following the same guard, transaction and UpdateAfterSynk steps as the
            /// Document version.
            /// </summary>
            public override bool RemoveViewerRevision()
            {
                if (this.IsPart)
                {
                    if (project.currentProjectRev.branch_type != ProjectBranchType.viewer)
                        return false;

                    ResultInfo res = project.try_transaction_commit((dbc) =>
                    {
                        var cur = project.currentProjectRev;
                        var rows = dbc.Table<DocumentPartContent>().Where(
                            row => row.document_part_id == part_id && row.project_revision_id == cur.id);
                        if (rows != null)
                        {
                            foreach (var row in rows)
                            {
                                Delete(dbc, row);
                            }
                        }

                        return ResultInfo.Ok;
                    });
                    if (res.IsOk)
                        UpdateAfterSynk();
                    return res.IsOk;
                }
                return base.RemoveViewerRevision();
            }

            /// <summary>
            /// Adds the part flag and the three part identifiers to the Responce that the base
            /// getter builds.
            /// </summary>
            public override Responce responce
            {
                get
                {
                    var responce = base.responce;
                    responce.isPart = IsPart;
                    responce.part_id = part_id;
                    responce.part_uuid = part_uuid;
                    responce.part_external_uuid = part_external_uuid;

                    return responce;
                }
                set
                {
                    // The base setter runs first so the document fields and path data are loaded
                    // before the part fields.
                    base.responce = value;

                    IsPart = value.isPart;
                    part_id = value.part_id;
                    part_uuid = value.part_uuid;
                    part_external_uuid = value.part_external_uuid;
                }
            }

            protected DocumentPart(Project project) : base(project)
            {
            }
        }

        /// <summary>
        /// Describes one change event: the document it concerns, which kinds of data changed, and
        /// an optional body change object.
        /// </summary>
        public struct DocumentChange
        {
            public IDocument doc { get; set; }
            public Field fields { get; set; }
            public IDocumentBodyChange change { get; set; }

            /// <summary>
            /// Flags enum: values combine with bitwise OR, so Path | Body equals All (3), and None
            /// (0) means nothing changed.
            /// </summary>
            [System.Flags]
            public enum Field
            {
                None = 0,
                Path = 0x01,
                Body = 0x02,
                All = Path | Body, // written from SheetsEventDispatcher: any field
            };
        }

        public class GCLastOpenFile
        {
            public System.DateTime last_open;
            public System.IO.FileInfo file;
        }

        protected struct ItemInfo
        {
            public readonly FileType Type;
            public readonly string Dir;
            public readonly bool IsMiscFile;

            public readonly bool NeedThumbnail;
            public readonly ChangesFlags changesFlag;
            public readonly string thumbExt;

            public readonly string Ext;

            /// <summary>
            /// The parameter order differs from the field order: ext comes before thumbExt, so
            /// callers must pass the file extension first.
            /// </summary>
            public ItemInfo(
                FileType type,
                string dir,
                bool isMiscFile,
                bool needThumbnail,
                ChangesFlags changesFlag,
                string ext,
                string thumbExt
                )
            {
                Type = type;
                Dir = dir;
                IsMiscFile = isMiscFile;
                NeedThumbnail = needThumbnail;
                this.changesFlag = changesFlag;
                this.thumbExt = thumbExt;
                Ext = ext;
            }
        }


        public partial class Props5
        {
            [DebuggerDisplay("id:{entities_factory_id} owner: {ownerObject}")]
            public partial class DBConnection : IEntitiesFactory, System.IDisposable
            {
                /// <summary>
                /// Combined with a local entity id in GetEvvirelId to form the EntityID that
                /// identifies an entity across factories.
                /// </summary>
                private int entities_factory_id;
                public List<EntityID> entityFactoryPath;
                private int max_table_num;
                private int ifcEnumAttrib;
                private int ifcEnumFormat;
                public PoolArrayStates poolArrayStates;

                private QueryProxy<Hierarhy> proxyHierarhyRight;

                private QueryProxy<Hierarhy> proxyHierarhyParent;

                private QueryProxy<Hierarhy> proxyHierarhyPath;

                private QuickAttrib quickAttribEvvirelName;
                private QuickAttrib quickAttribItemNodeType;
                private QuickAttrib quickAttribItemEvvirelId;
                private QuickAttrib quickAttribEvvirelATID;
                private QuickAttrib quickAttribEvvirelIFC;

                private QueryProxy<EntityAttribValue> proxyIdByEvvirelId;

                private QueryProxy<EntityAttribValue> proxyIdByATID;

                private QueryProxy<EntityAttribValue> proxyIdByIFC;


                public string evvirelIdTableName;
                public bool IsAnyParentSelected;
                public ArrayStates IsSelectedStates;
                public ArrayStates IsSelectedStatesInHierarchy;

                /// <summary>
                /// Set while SaveIsSelectedStates has swapped the two selection arrays. It makes a
                /// repeated save or restore a no-op, so the arrays cannot be swapped twice in the
                /// same direction.
                /// </summary>
                bool isSavedIsSelectedStates;

                public ArrayStates IsPostSelectedStates;
                public ArrayStates IsHiddenStates;
                public ArrayStates IsHiddenStatesInHierarchy;
                public ArrayStates IsRequiredStates;
                public ArrayStates IsRequiredStatesInHierarchy;
                public ArrayStates IsVisibleStates;
                public ArrayStates firstObjectStates;

                public int[] objectToEntityMap;
                public object ownerObject;
                public UserCancelState userCancelState;
                public Search.Context SearchContext;


                /// <summary>
                /// Null when no shared connection is held, for example before opening or after
                /// close. IsOpen is defined by this.
                /// </summary>
                public SQLiteConnection sqlc
                {
                    get { return _sharedSqlc?.sqlc; }
                }

                /// <summary>
                /// Released and cleared by close; sqlc forwards to it.
                /// </summary>
                private SharedSqlConnectionPool.SharedSqlc _sharedSqlc;
                private SharedSqlConnectionPool.SharedSqlc.Flags _initFlags;

                /// <summary>
                /// Looks up the scene-node-data attribute row by category and name, and builds a
                /// per-entity blob query for it. First throws when no Attrib row matches.
                /// </summary>
                public QueryProxy<ValueBlob> GetSceneNodeDataQueryProxy()
                {
                    var att = sqlc.Table<Attrib>().First(row =>
                        row.category_name == EntityAttributes.EvvirelSceneNodeDataAttrib.category_name &&
                        row.name == EntityAttributes.EvvirelSceneNodeDataAttrib.name);

                    string req = makeRequestValueBlob(att);
                    var que_proxyRevNodeData = sqlc.QueryWith<ValueBlob>(req, true); //force
                    return que_proxyRevNodeData;
                }

                /// <summary>
                /// Builds a query that returns the raw value_id of the evvirel id attribute for one
                /// entity; this value type needs no join with a Value table.
                /// </summary>
                public QueryProxy<EntityAttribValue> GetEvvirelIdQueryProxy()
                {
                    var att = sqlc.Table<Attrib>().First(row =>
                        row.category_name == EntityAttributes.EvvirelIdAttrib.category_name &&
                        row.name == EntityAttributes.EvvirelIdAttrib.name);

                    string req = makeRequestValueLong(att);
                    var que_proxyRevNodeData = sqlc.QueryWith<EntityAttribValue>(req, true); //force
                    return que_proxyRevNodeData;
                }

                /// <summary>
                /// Finds the scene id attribute row by category and name, then uses the blob query
                /// text with ValueString rows.
                /// </summary>
                public QueryProxy<ValueString> GetEvvirelSceneUidQueryProxy()
                {
                    var att = sqlc.Table<Attrib>().First(row =>
                        row.category_name == EntityAttributes.EvvirelSceneIdAttrib.category_name &&
                        row.name == EntityAttributes.EvvirelSceneIdAttrib.name);

                    string req = makeRequestValueBlob(att);
                    var que_proxyRevNodeData = sqlc.QueryWith<ValueString>(req, true); //force
                    return que_proxyRevNodeData;
                }

                public bool IsOpen
                {
                    get { return sqlc != null; }
                }

                /// <summary>
                /// Without a cancel state object there is nothing to poll, so the answer is false.
                /// </summary>
                public bool IsRequestInterrupt
                {
                    get { return userCancelState != null ? userCancelState.request : false; }
                }

                /// <summary>
                /// Runs func under a lock on the connection. It starts a transaction only when none
                /// is active. In the finally block it rolls back any transaction it started itself,
                /// whether func succeeded or threw, and a nested call leaves the outer transaction
                /// to its owner. Exceptions are logged, and then rethrown when isThrow is set or
                /// turned into a ResultInfo. With allow_transaction_nesting false, a call made
                /// inside an active transaction fails at once with WrongParameters.
                /// </summary>
                public ResultInfo try_transaction(System.Func<SQLiteConnection, ResultInfo> func, bool isThrow = false, bool allow_transaction_nesting = true)
                {
                    lock (sqlc)
                    {
                        bool isInTransaction = sqlc.IsInTransaction;
                        // Without nesting a caller already inside a transaction is refused.
                        if (isInTransaction && !allow_transaction_nesting)
                            return new ResultInfo(Result.WrongParameters, "nested transaction", null);
                        try
                        {
                            if (!isInTransaction)
                            {
                                sqlc.BeginTransaction();
                            }

                            var result = func(sqlc);
                            // A cancel request raised while func ran replaces its result with
                            // UserCancel, even when func returned Ok.
                            if (IsRequestInterrupt)
                                result = new ResultInfo(Result.UserCancel, "Interrupt");
                            return result;
                        }
                        catch (System.Exception ex)
                        {
                            Log.Write(ex.ToString());

                            if (isThrow)
                                throw;

                            return ResultInfo.FromException(ex);
                        }
                        finally
                        {
                            // Rollback errors are swallowed so they cannot hide the result or
                            // exception already produced.
                            if (!isInTransaction)
                            {
                                try
                                {
                                    sqlc.Rollback();
                                }
                                catch { }
                            }
                        }
                    }
                }

                /// <summary>
                /// Calls SQLite's interrupt on the native handle, which makes statements running on
                /// this connection stop with an interrupt error; inside try_transaction that
                /// surfaces as an exception.
                /// </summary>
                public void SQLiteConnectionInterrupt()
                {
                    if (sqlc != null)
                        SQLite.SQLite3.Interrupt(sqlc.Handle);
                }

                #region disposable

                protected bool _disposed;

                public bool IsDisposed
                {
                    get { return _disposed; }
                }

                public void Dispose()
                {
                    Dispose(true);
                    System.GC.SuppressFinalize(this);
                }


                /// <summary>
                /// Only the disposing path closes and marks the object; a call with false changes
                /// nothing.
                /// </summary>
                protected virtual void Dispose(bool disposing)
                {
                    if (_disposed)
                        return;
                    if (disposing)
                    {
                        close();
                        _disposed = true;
                    }
                }
                protected void ThrowIfDisposed()
                {
                    if (_disposed)
                        throw new System.ObjectDisposedException(GetType().FullName);
                }
                #endregion

                private Project project;
                private Files files;


                /// <summary>
                /// If Release throws, the exception is logged and _sharedSqlc keeps its reference,
                /// because the assignment that clears it is skipped.
                /// </summary>
                protected virtual void close()
                {
                    try
                    {
                        _sharedSqlc?.Release();
                        _sharedSqlc = null;
                    }
                    catch (System.Exception ex)
                    {
                        Log.Write("Exception at DBConnection.close: [" + ex.Message + "]");
                    }
                }
                /// <summary>
                /// Parks the current selection: the current IsSelectedStates array becomes
                /// IsSelectedStatesInHierarchy, and the former hierarchy array becomes
                /// IsSelectedStates. That array is then reset and its revision decremented.
                /// SearchContext is pointed at the new current array so search results fill it and
                /// not the parked one.
                /// </summary>
                public void SaveIsSelectedStates()
                {
                    if (!isSavedIsSelectedStates)
                    {
                        isSavedIsSelectedStates = true;
                        var t = IsSelectedStatesInHierarchy;
                        IsSelectedStatesInHierarchy = IsSelectedStates;
                        IsSelectedStates = t;
                        if (SearchContext != null)
                            SearchContext.result = IsSelectedStates;
                        t.Reset();
                        t.DecRevision();
                    }
                }
                /// <summary>
                /// Reverses SaveIsSelectedStates: the parked array becomes IsSelectedStates again,
                /// and the array used in between is reset and moved back to
                /// IsSelectedStatesInHierarchy. SearchContext is pointed at the restored array.
                /// </summary>
                public void RestoreIsSelectedStates()
                {
                    if (isSavedIsSelectedStates)
                    {
                        isSavedIsSelectedStates = false;
                        var t = IsSelectedStates;
                        IsSelectedStates = IsSelectedStatesInHierarchy;
                        IsSelectedStatesInHierarchy = t;
                        if (SearchContext != null)
                            SearchContext.result = IsSelectedStates;
                        t.Reset();
                        if (t.Revision == IsSelectedStates.Revision)
                        {
                            t.DecRevision();// freeze revision IsSelectedStatesInHierarchy; needPack != true
                        }
                    }
                }


                /// <summary>
                /// Returns null for a null attrib. Otherwise it looks in quickAttribCache by the
                /// flag-dependent hash, and creates a QuickAttrib when none is found. With cached
                /// false, the new object is not stored, but an entry already cached under that hash
                /// is still returned.
                /// </summary>
                private QuickAttrib getQuickAttrib(Attrib attrib, bool cached = true, AttribBase.FlagsEnum flags = 0)
                {
                    if (attrib == null)
                        return null;
                    long hash = attrib.HashByFlags(flags);
                    if (quickAttribCache.TryGetValue(hash, out var rv))
                        return rv;
                    rv = new QuickAttrib(this, attrib, cached);
                    if (cached)
                        quickAttribCache.Add(hash, rv);
                    return rv;
                }

                /// <summary>
                /// Builds a CachedAttrib from the first match that Search.getAttribs returns. The
                /// lookup runs inside try_transaction, so its transaction is rolled back
                /// afterwards. Returns null when nothing matches or the lookup fails.
                /// </summary>
                public CachedAttrib GetCachedAttrib(Attrib attrib, AttribBase.FlagsEnum flags = 0)
                {
                    CachedAttrib cached = null;
                    try_transaction((connection) =>
                    {
                        var list = Search.getAttribs(this, attrib, (int)flags);
                        if (list != null && list.Count > 0)
                        {
                            cached = new CachedAttrib(this, list[0], flags);
                        }

                        return ResultInfo.Ok;
                    });
                    return cached;
                }


                /// <summary>
                /// table_num 0 or full-table mode selects the shared "EntityAttribValue" table,
                /// holding many attributes. Otherwise the number is appended, so table_num 3 gives
                /// "EntityAttribValue3", and one_attrib_in_table is true only when the stored flag
                /// equals 1.
                /// </summary>
                public string entityAttribValueTableName(Attrib att, out bool one_attrib_in_table)
                {
                    if (this.useFullTableEntityAttribValue || att.table_num == 0)
                    {
                        one_attrib_in_table = false;
                        return "EntityAttribValue";
                    }
                    else
                    {
                        one_attrib_in_table = (att.one_attrib_in_table == 1);
                        return "EntityAttribValue" + att.table_num.ToString();
                    }

                }
                /// <summary>
                /// Also names the matching value table: "Value" for the shared table, or for
                /// example "Value3" for table_num 3.
                /// </summary>
                public string entityAttribValueTableName(Attrib att, out bool one_attrib_in_table, out string valueTableName)
                {
                    if (this.useFullTableEntityAttribValue || att.table_num == 0)
                    {
                        one_attrib_in_table = false;
                        valueTableName = "Value";
                        return "EntityAttribValue";
                    }
                    else
                    {
                        one_attrib_in_table = (att.one_attrib_in_table == 1);
                        valueTableName = "Value" + att.table_num.ToString();
                        return "EntityAttribValue" + att.table_num.ToString();
                    }
                }
                /// <summary>
                /// Unlike the two overloads above, this one looks only at table_num and not at
                /// useFullTableEntityAttribValue. It also returns an index name, for example
                /// "EAViEntityId3" for table_num 3, which the request builders below use in INDEXED
                /// BY.
                /// </summary>
                public string entityAttribValueTableName(Attrib att, out bool one_attrib_in_table, out string valueTableName, out string EAViEntityIdName)
                {
                    if (att.table_num == 0)
                    {
                        one_attrib_in_table = false;
                        valueTableName = "Value";
                        EAViEntityIdName = "EAViEntityIdName";
                        return "EntityAttribValue";
                    }
                    else
                    {
                        one_attrib_in_table = (att.one_attrib_in_table == 1);
                        valueTableName = "Value" + att.table_num.ToString();
                        EAViEntityIdName = "EAViEntityId" + att.table_num.ToString();
                        return "EntityAttribValue" + att.table_num.ToString();
                    }
                }

                /// <summary>
                /// Builds a one-entity query whose single ? parameter is the entity id. A
                /// one-attribute table needs no attrib_id filter; a shared table gets att.id
                /// written into the SQL text. INDEXED BY makes SQLite use the named index and fail
                /// to prepare the statement if that index does not exist.
                /// </summary>
                public string makeRequestValueBlob(Attrib att)
                {
                    string req_eav;
                    bool one_attrib_table;
                    string v_table, v_entity_id;
                    req_eav = entityAttribValueTableName(att, out one_attrib_table, out v_table, out v_entity_id);
                    if (one_attrib_table)
                        return "SELECT v.id AS id, v.value AS value FROM " + req_eav + " AS eav INDEXED BY " + v_entity_id + " INNER JOIN " + v_table + " v ON v.id == eav.value_id WHERE eav.entity_id == ?";
                    else
                        return string.Format("SELECT v.id AS id, v.value AS value FROM {0} AS eav INDEXED BY {1} INNER JOIN {2} v ON v.id == eav.value_id WHERE eav.attrib_id = {3} AND eav.entity_id == ?", req_eav, v_entity_id, v_table, att.id);
                }
                /// <summary>
                /// Returns value_id with no join to a Value table, for attributes whose value is
                /// stored directly in that column.
                /// </summary>
                private string makeRequestValueLong(Attrib att)
                {
                    string req_eav;
                    bool one_attrib_table;
                    string v_table, v_entity_id;
                    req_eav = entityAttribValueTableName(att, out one_attrib_table, out v_table, out v_entity_id);
                    if (one_attrib_table)
                        return "SELECT eav.value_id AS value_id FROM " + req_eav + " AS eav INDEXED BY " + v_entity_id + " WHERE eav.entity_id == ?";
                    else
                        return string.Format("SELECT eav.value_id AS value_id FROM {0} AS eav INDEXED BY {1} WHERE eav.attrib_id = {2} AND eav.entity_id == ?", req_eav, v_entity_id, att.id);
                }
                /// <summary>
                /// Lists entity id and value pairs for every entity holding att, with no entity
                /// parameter and no index hint.
                /// </summary>
                public string makeRequestValuesBlob(Attrib att)
                {
                    string req_eav;
                    bool one_attrib_table;
                    string v_table, v_entity_id;
                    req_eav = entityAttribValueTableName(att, out one_attrib_table, out v_table, out v_entity_id);
                    if (one_attrib_table)
                        return "SELECT eav.entity_id AS id, v.value AS value FROM " + req_eav + " AS eav INNER JOIN " + v_table + " v ON v.id == eav.value_id";
                    else
                        return string.Format("SELECT eav.entity_id AS id, v.value AS value FROM {0} AS eav INNER JOIN {1} v ON v.id == eav.value_id WHERE eav.attrib_id = {2}", req_eav, v_table, att.id);
                }
                /// <summary>
                /// Like makeRequestValuesBlob, but returns the stored value_id and does not join
                /// the value table.
                /// </summary>
                private string makeRequestValuesLong(Attrib att)
                {
                    string req_eav;
                    bool one_attrib_table;
                    string v_table, v_entity_id;
                    req_eav = entityAttribValueTableName(att, out one_attrib_table, out v_table, out v_entity_id);
                    if (one_attrib_table)
                        return "SELECT eav.entity_id AS entity_id, eav.value_id AS value_id FROM " + req_eav + " AS eav";
                    else
                        return string.Format("SELECT eav.entity_id AS entity_id, eav.value_id  FROM {0} AS eav WHERE eav.attrib_id = {1}", req_eav, att.id);
                }
                /// <summary>
                /// Reverse lookup: the ? parameter is a value_id, and the query returns each entity
                /// holding it for att.
                /// </summary>
                private string makeRequestIdByValueId(Attrib att)
                {
                    string req_eav;
                    bool one_attrib_table;
                    string v_table, v_entity_id;
                    req_eav = entityAttribValueTableName(att, out one_attrib_table, out v_table, out v_entity_id);
                    if (one_attrib_table)
                        return "SELECT eav.entity_id AS entity_id FROM " + req_eav + " AS eav WHERE eav.value_id == ?";
                    else
                        return string.Format("SELECT eav.entity_id AS entity_id FROM {0} AS eav WHERE eav.attrib_id = {1} AND eav.value_id == ?", req_eav, att.id);
                }
                /// <summary>
                /// Reverse lookup through the value table: the ? parameter is compared with
                /// v.value, so the match is on stored content and not on the value row's id.
                /// </summary>
                private string makeRequestIdByValue(Attrib att)
                {
                    string req_eav;
                    bool one_attrib_table;
                    string v_table, v_entity_id;
                    req_eav = entityAttribValueTableName(att, out one_attrib_table, out v_table, out v_entity_id);
                    if (one_attrib_table)
                        return "SELECT eav.entity_id AS entity_id FROM " + req_eav + " AS eav INNER JOIN " + v_table + " v ON v.id == eav.value_id WHERE v.value == ?";
                    else
                        return string.Format("SELECT eav.entity_id AS entity_id FROM {0} AS eav INNER JOIN {1} v ON v.id == eav.value_id  WHERE eav.attrib_id = {2} AND v.value == ?", req_eav, v_table, att.id);
                }

                /// <summary>
                /// Lazy iterator over all attribute values of one entity in the table set picked by
                /// tableNum; 0 uses the unnumbered tables. A cancel request ends the sequence
                /// quietly before the query or between rows. Rows whose Attrib is not found, value
                /// types not listed in the switch, and string or blob rows whose value row is
                /// missing yield nothing.
                /// </summary>
                private IEnumerable<AttribValue> GetAttribValuesByTableNum(SQLiteConnection dbc, int entity_id, int tableNum)
                {
                    var tableNumStr = (tableNum > 0 ? tableNum.ToString() : string.Empty);
                    var req_eav = string.Format(sqlRequestEntityAttribValue_ByTableNum, tableNumStr);
                    if (IsRequestInterrupt)
                        yield break;

                    foreach (var eav in sqlc.Query<EntityAttribValue>(
                        req_eav, entity_id))
                    {
                        if (IsRequestInterrupt) break;
                        var attrib = sqlc.Find<Attrib>(eav.attrib_id);
                        if (attrib == null)
                            continue;

                        if (IsRequestInterrupt) break;

                        switch (attrib.value_type_enum)
                        {
                            // These types keep their value directly in value_id, so no second
                            // query is made.
                            case AttribBase.ValueType.Int64:
                            case AttribBase.ValueType.Bool:
                            case AttribBase.ValueType.DateTime:
                                yield return new AttribValue(attrib, new Value(attrib.value_type_enum, eav.value_id));
                                break;

                            case AttribBase.ValueType.Double:
                            case AttribBase.ValueType.DoubleLength:
                            case AttribBase.ValueType.DoubleAngle:
                            case AttribBase.ValueType.DoubleArea:
                            case AttribBase.ValueType.DoubleVolume:
                                // Double types store a 64-bit pattern in value_id; the long is
                                // written to DoubleLongUnion's Long member and read back through
                                // its Double member.
                                var dlu = new DoubleLongUnion() { Long = eav.value_id };
                                yield return new AttribValue(attrib, new Value(attrib.value_type_enum, dlu.Double));
                                break;


                            case AttribBase.ValueType.IdentifierString:
                            case AttribBase.ValueType.DisplayString:
                                // String values are fetched from the value table with the same
                                // numeric suffix as the entity-attribute table the row came from.
                                var req_v = string.Format(sqlRequestValue, tableNumStr);
                                var valueString = sqlc.Query<ValueString>(req_v, eav.value_id)
                                    .FirstOrDefault();
                                if (valueString != null)
                                    yield return new AttribValue(attrib,
                                        new Value(attrib.value_type_enum, valueString.value));
                                break;

                            // Scene node data is read from the value table as a blob using the
                            // same request text as strings.
                            case AttribBase.ValueType.SceneNode:
                                var req_v_blob = string.Format(sqlRequestValue, tableNumStr);
                                var valueBlob = sqlc.Query<ValueBlob>(req_v_blob, eav.value_id)
                                    .FirstOrDefault();
                                if (valueBlob != null)
                                    yield return new AttribValue(attrib,
                                        new Value(attrib.value_type_enum, valueBlob.value));
                                break;
                        }
                    }
                }



                /// <summary>
                /// Pairs the local id with this connection's entities_factory_id before the lookup.
                /// </summary>
                public long GetEvvirelId(int entityId)
                    => GetEvvirelIdByEntityId(new EntityID(entities_factory_id, entityId));
                /// <summary>
                /// Groups user attribute values by evvirel id. For each cached user attribute, it
                /// reads the distinct ids in that attribute's table, then fetches one value per id.
                /// For example, attribute A with ids 10 and 11 and attribute B with id 10 give {10:
                /// [A, B], 11: [A]}. Attributes with an empty table name or a failed id query are
                /// skipped. The method returns null when the cache lookup fails or no values are
                /// found.
                /// </summary>
                public Dictionary<long, ICollection<AttribValue>> GetAllUserAttribValues()
                {
                    var result =
                        project.UserProps.GetCacheList(out var userAttribs);
                    if (!result.IsOk)
                        return null;
                    var res = new Dictionary<long, ICollection<AttribValue>>();
                    foreach (var userAttrib in userAttribs)
                    {
                        getTableName(userAttrib, out var rvTable, out _);
                        if (string.IsNullOrEmpty(rvTable))
                        {
                            continue;
                        }

                        var evvirelIds = new List<long>();
                        var rItemInfo = try_transaction((connection) =>
                        {
                            // DISTINCT keeps one id per table, but the same evvirel_id can
                            // collect values from several user attributes in the result.
                            var req = "SELECT DISTINCT rv.evvirel_id AS evvirel_id from " + rvTable + " rv";
                            // DeferredQuery is lazy, so AddRange has to enumerate it here, while
                            // the lambda is still inside try_transaction and before its rollback.
                            var qRs = connection.DeferredQuery<UserValue>(req)
                                .Select(uv => uv.evvirel_id);
                            evvirelIds.AddRange(qRs);

                            return ResultInfo.Ok;
                        });
                        if (!rItemInfo.IsOk)
                        {
                            continue;
                        }

                        foreach (long evvirelId in evvirelIds)
                        {
                            // The list is created the first time an id appears, and attributes
                            // processed later add to the same list.
                            if (!res.ContainsKey(evvirelId))
                                res[evvirelId] = new List<AttribValue>();
                            // Each value is fetched by a separate call outside the transaction
                            // above, once per id and attribute.
                            var value = GetValueByEvvirelId(evvirelId, userAttrib);
                            var attribValue = new AttribValue(userAttrib, value);
                            res[evvirelId].Add(attribValue);
                        }
                    }

                    // An empty result is returned as null, the same as a failed cache lookup, so
                    // callers check for null instead of an empty dictionary.
                    return res.Count > 0 ? res : null;
                }
            }
        }
    }
}
