/*
 * Stores and reads a Project's sheets and viewpoints as documents in an SQLite store. Each one is
 * a db.Document row linked to a path content (a serialized PathLocation with path items,
 * description and tags) and a body content holding the sheet or view location. Writers run inside
 * try_transaction_commit and readers inside try_transaction_rollback; readers join path and body
 * responses by document id, or by part id for viewpoint parts. A documents cache keyed by external
 * uuid serves current-revision reads, and the documents_cache_sheets_valid and
 * documents_cache_viewpoints_valid flags mark it as fully loaded. Stored sheet, thumbnail and meta
 * files are named after content hashes, and _sheetHash holds the last hashed sheet file.
 */
using amazon.lib;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ralveto.db;
using vim;

namespace ralveto
{

    public partial class Project
    {
        /// <summary>
        /// Resolves a sheet from one of its contents in three steps. The content row gives a
        /// document id, that document gives an external uuid, and GetSheet builds or fetches the
        /// sheet for that uuid. Returns null when either row is missing or GetSheet yields nothing.
        /// Runs under try_transaction_rollback because it only reads.
        /// </summary>
        public Sheet GetSheetByContent(SheetContent content)
        {
            Sheet sheet = null;
            try_transaction_rollback(dbc =>
            {
                DocumentContent content1 = dbc.Find<DocumentContent>(content.content_id);
                if (content1 != null)
                {
                    db.Document documentById = dbc.Find<db.Document>(content1.document_id);
                    if (documentById != null)
                        sheet = GetSheet(documentById.external_uuid);
                }
                // The lambda reports Ok even when nothing was found; the caller can tell a miss
                // only because sheet stays null.
                return new ResultInfo(Result.Ok);
            });
            return sheet;
        }
    }

    public partial class Project
    {
        /// <summary>
        /// Adds a sheet from local files. The steps are: validate, build the document, path and
        /// sheet location records, name the stored files by hash, build the body content, copy the
        /// files, and then insert the rows. File creation comes before TryAddSheetToDataBase, so a
        /// failed copy returns null before any insert made by this method.
        /// </summary>
        public Sheet AddSheet(List<string> path, string thumbPath, string sheetPath, string metaPath
            , DocumentContentSubType subType, int pageNumber, int rotation, string revision, bool useHashCache = false)
        {
            if (!AddSheetHelper.ValidateCommonArguments(this, path, subType))
                return null;

            // All three paths must be given, but the meta file may be absent on disk; its
            // existence only decides whether the third location item is filled.
            if (string.IsNullOrEmpty(thumbPath) || string.IsNullOrEmpty(sheetPath) || string.IsNullOrEmpty(metaPath))
                return null;

            bool hasMeta = File.Exists(metaPath);

            // The returned sheetLocation is indexed below as items[0] for the thumbnail, items[1]
            // for the sheet file and items[2] for the meta file. items[2] is written only when
            // hasMeta is true, the same flag handed to this helper.
            AddSheetHelper.GetDocumentPathContentAndSheetData(path, revision
                , pageNumber, rotation, currentProjectRev.id, hasMeta
                , out db.Document doc, out DocumentContent path_content, out byte[] path_content_location, out SheetLocation sheetLocation);

            sourceNameWriter.UpdateOnImportFromFile(sheetLocation?.sheet, sheetPath);

            ulong thumbHash = vim.Hash.file(thumbPath);
            // The stored thumbnail name is the decimal file hash plus ".png". For example, hash
            // 9876543210 gives "9876543210.png", so identical thumbnails get the same name.
            sheetLocation.items[0].file_name = thumbHash.ToString() + ".png";

            if (hasMeta)
            {
                ulong metaHash = vim.Hash.file(metaPath);
                sheetLocation.items[2].file_name = metaHash.ToString() + ".bin";
                sheetLocation.items[2].hash = metaHash;
            }

            // When useHashCache is set and sheetPath matches the previous call, the remembered
            // hash is reused and the file is not read again, e.g. when several pages of one file
            // are added in turn. Otherwise the file is hashed and becomes the new cached entry.
            // _sheetHash is also read and written by the import overload below.
            if (!useHashCache || _sheetHash.Key != sheetPath)
            {
                ulong hash = vim.Hash.file(sheetPath);
                _sheetHash = new KeyValuePair<string, ulong>(sheetPath, hash);
            }
            ulong sheetHash = _sheetHash.Value;
            // The sheet file keeps its extension in lower case: a hash of 42 for "Plan.PDF" yields
            // "42.pdf".
            sheetLocation.items[1].file_name = sheetHash.ToString() + Path.GetExtension(sheetPath).ToLower();
            sheetLocation.items[1].hash = sheetHash;

            AddSheetHelper.GetBodyContentAndLocation(currentProjectRev, subType
                , sheetLocation, out DocumentContent sheet_body_content, out byte[] sheet_body_content_location);

            // Copies the thumbnail, sheet and meta files into project storage; on failure, null is
            // returned before any rows are added.
            if (!AddSheetHelper.TryCreateThumbAndSheetFiles(this, currentProjectRev, subType, sheetLocation, thumbPath, sheetPath, metaPath))
                return null;

            // Inserts the document, path content and body content; the helper's result, possibly
            // null, is returned as is.
            return AddSheetHelper.TryAddSheetToDataBase(this, doc, path_content, path_content_location, sheet_body_content, sheet_body_content_location);
        }

        /// <summary>
        /// Adds a sheet whose file lives in an external integration, identified by provider and
        /// file id. No sheet file is hashed or copied; only the optional thumbnail is stored
        /// locally. Otherwise it follows the same validate, build, create-files, insert sequence as
        /// the file-based overload.
        /// </summary>
        public Sheet AddSheet(List<string> path, string thumbPath
                , string cdeProvider, string cdeFileId
                , DocumentContentSubType subType, int pageNumber, int rotation, string revision)
        {
            if (!AddSheetHelper.ValidateCommonArguments(this, path, subType))
                return null;

            // hasMeta is passed as false because this kind of sheet carries no meta file, so
            // items[2] is never filled here.
            AddSheetHelper.GetDocumentPathContentAndSheetData(path, revision
                , pageNumber, rotation, currentProjectRev.id, false
                , out db.Document doc, out DocumentContent path_content, out byte[] path_content_location, out SheetLocation sheetLocation);

            var cdeLink = new CDELink(this, cdeProvider, cdeFileId);

            sourceNameWriter.UpdateOnConnectToIngegration(sheetLocation?.sheet, cdeLink, cde => GetCachedFilename(cde));

            // The thumbnail is optional here. Without one, the first location item gets an empty
            // file name, and TryCreateThumbAndSheetFiles receives the same empty or null path.
            if (!string.IsNullOrEmpty(thumbPath))
            {
                ulong thumbHash = vim.Hash.file(thumbPath);
                sheetLocation.items[0].file_name = thumbHash.ToString() + ".png";
            }
            else
            {
                sheetLocation.items[0].file_name = string.Empty;
            }

            // The sheet item's file name is the last path element; for example, path ["Floor
            // 1","A-101"] gives "A-101". The provider and file id stored beside it point at the
            // external file.
            sheetLocation.items[1].file_name = path[path.Count - 1];
            sheetLocation.items[1].cde_provider = cdeLink.Provider;
            sheetLocation.items[1].cde_file_id = cdeLink.FileId;

            AddSheetHelper.GetBodyContentAndLocation(currentProjectRev, subType
                , sheetLocation, out DocumentContent sheet_body_content, out byte[] sheet_body_content_location);

            if (!AddSheetHelper.TryCreateThumbAndSheetFiles(this, currentProjectRev, subType, sheetLocation, thumbPath, null, null))
                return null;

            return AddSheetHelper.TryAddSheetToDataBase(this, doc, path_content, path_content_location
                , sheet_body_content, sheet_body_content_location);
        }

        /// <summary>
        /// Imports a sheet into the current import branch. Throws InvalidOperationException when
        /// data is null, no current document id is set, or the branch type is not import. If the
        /// import carries no stored sheet, the work is delegated to
        /// SheetImportContext.InsertSheetContents. Otherwise one commit transaction inserts a
        /// document row and a path content, copies the files, and inserts the body content.
        /// </summary>
        public ResultInfo AddSheet(SSheetImport sSheetImport, List<string> path, string sourceFilePath, string thumbPath, string metaPath)
        {
            if (data == null) throw new InvalidOperationException("Invalid data");
            if (data.CurrentDocumentId == 0) throw new InvalidOperationException("Invalid CurrentDocumentId");
            if (currentProjectRev.branch_type != ProjectBranchType.import) throw new InvalidOperationException("Invalid branch type");
            // A CAD's sheet as its exporter hands it in (no stored sheet behind it): imported where it lies, in the branch's sheets folder
            if (sSheetImport.sheet == null)
                return try_transaction_commit(new SheetImportContext { project = this, sSheetImport = sSheetImport, path = path, sourceFilePath = sourceFilePath, thumbPath = thumbPath, metaPath = metaPath }.InsertSheetContents);
            // Everything below runs in one commit transaction; an early non-Ok return skips the
            // body insert.
            ResultInfo res = try_transaction_commit(dbc =>
            {
                //Document
                db.Document doc = new db.Document() { uuid = Guid.NewGuid().ToString("N"), external_uuid = sSheetImport.sheet.uuid, type = DocumentType.sheet, created_project_revision_id = currentProjectRev.id };
                // The new row gets a fresh uuid (32 hex digits, no hyphens) while external_uuid
                // keeps the imported sheet's uuid, which is the value GetSheet looks up later.
                dbc.Insert(doc);

                //Path
                DocumentContent path_content = new DocumentContent() { document_id = sSheetImport.sheet.id, project_revision_id = currentProjectRev.id, type = DocumentContentType.path, according_document = false };
                PathLocation path_content_location = new PathLocation() { items = path, desc = sSheetImport.sheet.desc, tags = sSheetImport.sheet.tags };
                // The document_id first taken from the imported sheet is replaced here, after
                // dbc.Insert(doc), so the path content refers to the row just inserted.
                path_content.document_id = doc.id;
                Insert(dbc, path_content, Guid.NewGuid().ToString("N"), PathLocation.SerializeToBytes(path_content_location));

                //Sheet
                SheetLocation sheetLocation = sSheetImport.sheetLocation;

                sourceNameWriter.UpdateOnImportFromFile(sheetLocation?.sheet, sourceFilePath);

                ulong thumbHash = vim.Hash.file(thumbPath);
                sheetLocation.items[0].file_name = thumbHash.ToString() + ".png";

                // Unlike the file-based overload, metaPath is not checked for emptiness
                // beforehand; a missing file only leaves the third item unset.
                if (File.Exists(metaPath))
                {
                    ulong metaHash = vim.Hash.file(metaPath);
                    sheetLocation.items[2].file_name = metaHash.ToString() + ".bin";
                    sheetLocation.items[2].hash = metaHash;
                }

                // The hash cache is always consulted here, with no opt-in flag. A repeated
                // sSheetImport.sourceFilePath reuses the stored hash, and any other path is hashed
                // and remembered.
                if (_sheetHash.Key != sSheetImport.sourceFilePath)
                {
                    ulong hash = vim.Hash.file(sSheetImport.sourceFilePath);
                    _sheetHash = new KeyValuePair<string, ulong>(sSheetImport.sourceFilePath, hash);
                }

                ulong sheetHash = _sheetHash.Value;
                // Named like the file-based overload: hash plus lower-cased extension of
                // sSheetImport.sourceFilePath.
                sheetLocation.items[1].file_name = sheetHash.ToString() + Path.GetExtension(sSheetImport.sourceFilePath).ToLower();
                sheetLocation.items[1].hash = sheetHash;

                //Sheet body
                AddSheetHelper.GetBodyContentAndLocation(currentProjectRev, sSheetImport.BodyType, sheetLocation
                    , out DocumentContent sheet_body_content, out byte[] sheet_body_content_location);

                //Create thumb and sheet files
                if (!AddSheetHelper.TryCreateThumbAndSheetFiles(this, currentProjectRev, sSheetImport.BodyType, sheetLocation, thumbPath, sourceFilePath, metaPath))
                    return new ResultInfo(Result.UnexpectedError, "sheet file exists");

                // This line is reached only after file creation succeeded. A failed copy returns
                // UnexpectedError above, so no body content is inserted for it.
                sheet_body_content.document_id = doc.id;
                Insert(dbc, sheet_body_content, Guid.NewGuid().ToString("N"), sheet_body_content_location);

                return ResultInfo.Ok;
            });

            return res;
        }

        /// <summary>
        /// Copies an existing Sheet object into the current revision as a new document. The
        /// document gets a fresh row uuid and the same external uuid, the path content takes the
        /// sheet's path, description and tags, and the body is built from its stored location and
        /// body type. No files are created, and the transaction result is discarded because the
        /// method returns void.
        /// </summary>
        public void AddSheet(Sheet sheet)
        {
            if (sheet == null) throw new ArgumentNullException(nameof(sheet));
            try_transaction_commit(dbc =>
            {
                //Document
                db.Document doc = new db.Document() { uuid = Guid.NewGuid().ToString("N"), external_uuid = sheet.UUID, type = DocumentType.sheet, created_project_revision_id = currentProjectRev.id };
                dbc.Insert(doc);

                //Path
                DocumentContent path_content = new DocumentContent() { document_id = sheet.id, project_revision_id = currentProjectRev.id, type = DocumentContentType.path, according_document = false };
                PathLocation path_content_location = new PathLocation() { items = sheet.path, desc = sheet.desc, tags = sheet.tags };
                path_content.document_id = doc.id;
                Insert(dbc, path_content, Guid.NewGuid().ToString("N"), PathLocation.SerializeToBytes(path_content_location));

                // Sheet body
                AddSheetHelper.GetBodyContentAndLocation(currentProjectRev, (DocumentContentSubType)sheet.body.BodyType, sheet.body.location
                    , out DocumentContent sheet_body_content, out byte[] sheet_body_content_location);

                sheet_body_content.document_id = doc.id;
                Insert(dbc, sheet_body_content, Guid.NewGuid().ToString("N"), sheet_body_content_location);

                return ResultInfo.Ok;
            });
        }

        /// <summary>
        /// Get sheets views
        /// Set useCacheViewerOnly to use internal cache collection, no DB requests are executed
        /// </summary>
        public List<Sheet> GetListSheets(bool useCacheViewerOnly = true, Predicate<Responce> bodyPredicate = null)
        {
            // Returns a new list filled by the overload below; that overload's ResultInfo is
            // dropped.
            var lst = new List<Sheet>();
            GetListSheets(lst, useCacheViewerOnly, bodyPredicate);
            return lst;
        }

        /// <summary>
        /// Fills lst with the sheets of the current revision. With useCacheViewerOnly and the cache
        /// enabled, it reads from the documents cache or builds it. Otherwise it queries the
        /// database on every call and can filter body responses with bodyPredicate. Passing a
        /// predicate while using the cache throws.
        /// </summary>
        public ResultInfo GetListSheets(List<Sheet> lst, bool useCacheViewerOnly = true, Predicate<Responce> bodyPredicate = null)
        {
            if (useCacheViewerOnly && bodyPredicate != null) throw new InvalidOperationException("Cannot use bodyPredicate with useCacheViewerOnly");

            // A null list is a no-op that still reports Ok. A given list is cleared first, so none
            // of its earlier contents survive.
            if (lst == null)
            {
                return ResultInfo.Ok;
            }
            lst.Clear();

            return try_transaction_rollback(dbc =>
            {
                if (useCacheViewerOnly && isDocumentsCacheEnabled())
                {
                    // Once the cache is marked complete for sheets, every Sheet in documents_cache
                    // is returned without a database query.
                    if (documents_cache_sheets_valid)
                    {
                        foreach (var el in documents_cache.Values)
                        {
                            Sheet sheet = el as Sheet;
                            if (sheet != null)
                            {
                                lst.Add(sheet);
                            }
                        }
                    }
                    else
                    {
                        // First pass: documents of type sheet that have a path. Those already
                        // cached are taken as they are. The rest are keyed by document id, and
                        // only the first response is kept for a repeated id.
                        List<Responce> list = queryDocumentsExistPath(DocumentType.sheet);

                        if (list != null)
                        {
                            Dictionary<int, Responce> path_map = new Dictionary<int, Responce>();

                            foreach (Responce responce in list)
                            {
                                Sheet sheet = documentsCacheGet(responce.external_uuid) as Sheet;
                                if (sheet != null)
                                {
                                    lst.Add(sheet);
                                }
                                else
                                {
                                    if (!path_map.ContainsKey(responce.id))
                                        path_map.Add(responce.id, responce);
                                }
                            }

                            if (path_map.Count > 0)
                            {
                                // Second pass: joins body locations to the uncached paths by
                                // document id. Sheets are built in parallel, so each add to lst is
                                // locked and the list order does not follow the query order.
                                // Sheets that fail IsValid are dropped.
                                list = queryDocumentsExistLocation(DocumentType.sheet, DocumentContentType.body);

                                if (list != null)
                                {
                                    Parallel.ForEach(list, (responce) =>
                                    {
                                        if (path_map.TryGetValue(responce.id, out Responce resp_path))
                                        {
                                            Sheet sheet = new Sheet(this, resp_path, responce);

                                            if (sheet.IsValid())
                                            {
                                                sheet.UpdateTransform();
                                                lock (lst)
                                                {
                                                    lst.Add(sheet);
                                                }
                                            }
                                        }

                                    });

                                    // Every sheet now in lst is handed to documentsCacheAdd,
                                    // including those that came from the cache.
                                    foreach (Sheet sheet in lst)
                                    {
                                        documentsCacheAdd(sheet.external_uuid, sheet);
                                    }
                                }
                            }
                        }

                        // The flag is set even when a query returned null, so later calls take the
                        // cache-only branch above.
                        documents_cache_sheets_valid = true;
                    }

                }
                else
                {
                    // Uncached path: the same path-to-body join by document id, with no cache
                    // reads or writes.
                    List<Responce> list = queryDocumentsExistPath(DocumentType.sheet);

                    if (list != null)
                    {
                        Dictionary<int, Responce> path_map = new Dictionary<int, Responce>();
                        foreach (Responce responce in list)
                        {
                            if (!path_map.ContainsKey(responce.id))
                                path_map.Add(responce.id, responce);
                        }

                        if (path_map.Count > 0)
                        {
                            list = queryDocumentsExistLocation(DocumentType.sheet, DocumentContentType.body);
                            if (list != null)
                            {
                                // When bodyPredicate is given, it drops body responses before any
                                // Sheet is built from them.
                                var filteredList = bodyPredicate == null ? list : list.Where(resp => bodyPredicate(resp));
                                Parallel.ForEach(filteredList, responce =>
                                {

                                    if (path_map.TryGetValue(responce.id, out Responce resp_path))
                                    {
                                        Sheet sheet = new Sheet(this, resp_path, responce);
                                        if (sheet.IsValid())
                                        {
                                            sheet.UpdateTransform();
                                            lock (lst)
                                            {
                                                lst.Add(sheet);
                                            }
                                        }
                                    }

                                });
                            }
                        }
                    }
                }

                return ResultInfo.Ok;
            });
        }

        /// <summary>
        /// Refreshes the transform of each sheet that has a path in the current revision and is
        /// already in the documents cache. Sheets that are not cached are neither loaded nor
        /// changed.
        /// </summary>
        public void UpdateSheetsTransform()
        {
            try_transaction_rollback(dbc =>
            {
                var list = queryDocumentsExistPath(DocumentType.sheet);
                if (list != null)
                {
                    foreach (var responce in list)
                    {
                        var doc = documentsCacheGet(responce.external_uuid);
                        if (doc != null)
                        {
                            var sheet = doc as Sheet;
                            sheet.UpdateTransform();
                        }
                    }
                }

                return ResultInfo.Ok;
            });
        }

        /// <summary>
        /// Loads a sheet by external uuid. With revision null, it uses the current revision, checks
        /// the cache first and caches the result. With a given revision, the cache is neither read
        /// nor written. A uuid with a suffix after its first underscore falls back to its short
        /// form: "abc_2" is tried as "abc_2" and then as "abc". Returns null when no path with a
        /// body matches or the built sheet is not valid.
        /// </summary>
        public Sheet GetSheet(string external_uuid, ProjectRev revision = null)
        {
            ProjectRev rev = currentProjectRev;
            if (revision == null)
            {
                IDocument doc = documentsCacheGet(external_uuid);
                if (doc != null) //search in cache
                    return doc as Sheet;
            }
            else
            {
                rev = revision;
            }

            string shortExternalUuid = getSheetShortUUID(external_uuid);

            string[] uuids = null;
            // Only a uuid that has a suffix gets a second candidate. The order in uuids lets the
            // full uuid win over its short form.
            if (!string.Equals(shortExternalUuid, external_uuid))
            {
                if (revision == null)
                {
                    IDocument doc1 = documentsCacheGet(shortExternalUuid);
                    if (doc1 != null) //search in cache
                        return doc1 as Sheet;
                }
                uuids = new string[] { external_uuid, shortExternalUuid };
            }
            else
                uuids = new string[] { external_uuid };

            Sheet sheet = null;
            try_transaction_rollback(dbc =>
            {
                // The exact external uuid is tried first. When it has a path but no body, no
                // fallback search is made and the result is null.
                Responce resp1 = queryDocumentExistPathExternal(external_uuid, rev);
                Responce resp2 = null;
                if (resp1 != null)
                {
                    resp2 = queryDocumentExistLocation(resp1.id, DocumentContentType.body, rev);
                }
                else
                {
                    // Fallback: fetch every path whose external uuid starts with the short uuid
                    // ("abc%" for "abc_2"). Then take the first response that exactly matches each
                    // candidate in turn, has a location, and has a body.
                    var uuidLike = shortExternalUuid + "%";
                    var list = queryDocumentsExistPathExternalLike(uuidLike, rev);
                    if (list != null && list.Count > 0)
                    {
                        foreach (var uuid in uuids)
                        {
                            foreach (var rs in list)
                            {
                                if (rs?.location != null && rs.external_uuid == uuid)
                                {
                                    resp2 = queryDocumentExistLocation(rs.id, DocumentContentType.body, rev);
                                    if (resp2 != null)
                                    {
                                        resp1 = rs;
                                        break;
                                    }
                                }
                            }
                            if (resp2 != null)
                                break;
                        }
                    }
                }

                if (resp2 != null)
                {
                    sheet = new Sheet(this, resp1, resp2);
                    if (sheet.IsValid())
                    {
                        sheet.UpdateTransform();
                        // The sheet is cached under the uuid that was requested, even when it was
                        // found through the short form.
                        if (revision == null)
                            documentsCacheAdd(external_uuid, sheet);
                    }
                    else
                        sheet = null;
                }
                return ResultInfo.Ok;
            });
            return sheet;
        }


        /// <summary>
        /// Joins uuid and suffix with an underscore: ("abc", "2") gives "abc_2", and a null suffix
        /// returns uuid unchanged. SplitSheetUuidEx reverses this when uuid itself contains no
        /// underscore.
        /// </summary>
        public static string makeSheetUUID(string uuid, string uuid_suffix)
        {
            return uuid_suffix != null ? uuid + "_" + uuid_suffix : uuid;
        }

        /// <summary>
        /// Returns the part of uuid before its first underscore. A uuid without an underscore comes
        /// back whole, and null or empty input comes back unchanged.
        /// </summary>
        private static string getSheetShortUUID(string uuid)
        {
            var id = SplitSheetUuidEx(uuid, out var suffix);
            return id == null ? null : id;
        }

        /// <summary>
        /// Splits at the first underscore only. "abc_2_x" gives "abc" with suffix "2_x", and "_x"
        /// gives "" with suffix "x". A uuid without an underscore, or a null or empty one, is
        /// returned with a null suffix.
        /// </summary>
        public static string SplitSheetUuidEx(string uuid, out string suffix)
        {
            suffix = null;
            if (string.IsNullOrEmpty(uuid))
                return uuid;
            int index = uuid.IndexOf('_');
            if (index < 0)
                return uuid;
            suffix = uuid.Substring(index + 1);
            return uuid.Substring(0, index);
        }

        /// <summary>
        /// Sheets description groups (Desc field)
        /// </summary>
        public IDictionary<string, HashSet<string>> GetSheetGroups()
        {
            var lst = GetListSheets(true);
            var groups = new SortedList<string, HashSet<string>>();
            foreach (var sh in lst)
            {
                var doc = sh.sheet;
                if (doc?.desc?.descriptions == null)
                {
                    continue;
                }

                var rep = doc.GetDesc();

                foreach (var item in rep)
                {
                    addSheetDesc(groups, item.Key, item.Value);
                }
            }
            return groups;
        }

        /// <summary>
        /// Adds a value to the set for its key, creating the set on first use; a repeated value
        /// leaves the HashSet unchanged.
        /// </summary>
        private void addSheetDesc(IDictionary<string, HashSet<string>> groups, string desc_key, string desc_value)
        {
            if (!groups.TryGetValue(desc_key, out HashSet<string> hs))
            {
                hs = new HashSet<string>();
                groups.Add(desc_key, hs);
            }
            hs.Add(desc_value);
        }
    }

    /*
     * ViewPoint
     */
    public partial class Project
    {
        /// <summary>
        /// Get view points
        /// Set useCache to use internal cache collection, no DB requests are executed
        /// </summary>
        public List<ViewPoint> GetViewPoints(bool useCache = true)
        {
            List<ViewPoint> lst = new List<ViewPoint>();

            try_transaction_rollback(dbc =>
            {
                if (useCache && isDocumentsCacheEnabled())
                {
                    // After a full load, every ViewPoint held in documents_cache is returned.
                    if (documents_cache_viewpoints_valid)
                    {

                        foreach (var el in documents_cache.Values)
                        {
                            var viewpoint = el as ViewPoint;
                            if (viewpoint != null) lst.Add(viewpoint);
                        }

                    }
                    else
                    {
                        List<Responce> list = queryDocumentsExistPath(DocumentType.view);
                        if (list != null)
                        {

                            Dictionary<int, Responce> path_map = new Dictionary<int, Responce>();
                            foreach (var responce in list)
                            {
                                var viewpoint = documentsCacheGet(responce.external_uuid) as ViewPoint;
                                if (viewpoint != null)
                                {
                                    lst.Add(viewpoint);
                                }
                                else
                                {
                                    if (!path_map.ContainsKey(responce.id))
                                        path_map.Add(responce.id, responce);
                                }
                            }

                            if (path_map.Count > 0)
                            {
                                list = queryDocumentsExistLocation(DocumentType.view, DocumentContentType.body);
                                if (list != null)
                                {
                                    foreach (var responce in list)
                                    {
                                        if (path_map.TryGetValue(responce.id, out Responce path))
                                        {
                                            ViewPoint viewpoint = new ViewPoint(this, path, responce);
                                            lst.Add(viewpoint);
                                            documentsCacheAdd(path.external_uuid, viewpoint);
                                        }
                                    }
                                }
                            }
                        }

                        // Second source: viewpoints stored as parts of documents, keyed by part_id
                        // instead of document id.
                        list = queryDocumentPartsExistPath(DocumentPartType.view);
                        if (list != null)
                        {

                            Dictionary<int, Responce> path_map = new Dictionary<int, Responce>();
                            foreach (var responce in list)
                            {
                                var viewpoint = documentsCacheGet(responce.external_uuid) as ViewPoint;
                                if (viewpoint != null)
                                {
                                    lst.Add(viewpoint);
                                }
                                else
                                {
                                    if (!path_map.ContainsKey(responce.part_id))
                                        path_map.Add(responce.part_id, responce);
                                }
                            }

                            if (path_map.Count > 0)
                            {
                                list = queryDocumentPartsExistLocation(DocumentPartType.view, DocumentContentType.body);
                                if (list != null)
                                {
                                    foreach (var responce in list)
                                    {
                                        if (path_map.TryGetValue(responce.part_id, out Responce path))
                                        {
                                            ViewPoint viewpoint = new ViewPoint(this, path, responce);
                                            lst.Add(viewpoint);
                                            documentsCacheAdd(path.part_external_uuid, viewpoint);
                                        }
                                    }
                                }
                            }
                        }

                        // Set only after both sources have been read, even if a query returned
                        // null.
                        documents_cache_viewpoints_valid = true;
                    }


                }
                else
                {
                    // Uncached path: both joins run again with no cache reads or writes.
                    List<Responce> list = queryDocumentsExistPath(DocumentType.view);

                    if (list != null)
                    {
                        Dictionary<int, Responce> path_map = new Dictionary<int, Responce>();
                        foreach (var responce in list)
                        {
                            if (!path_map.ContainsKey(responce.id))
                                path_map.Add(responce.id, responce);
                        }

                        if (path_map.Count > 0)
                        {
                            list = queryDocumentsExistLocation(DocumentType.view, DocumentContentType.body);
                            if (list != null)
                            {
                                foreach (var responce in list)
                                {
                                    if (path_map.TryGetValue(responce.id, out Responce path))
                                    {
                                        ViewPoint viewpoint = new ViewPoint(this, path, responce);
                                        lst.Add(viewpoint);
                                    }
                                }

                            }
                        }
                    }

                    list = queryDocumentPartsExistPath(DocumentPartType.view);
                    if (list != null)
                    {

                        Dictionary<int, Responce> path_map = new Dictionary<int, Responce>();
                        foreach (var responce in list)
                        {
                            if (!path_map.ContainsKey(responce.part_id))
                            {
                                path_map.Add(responce.part_id, responce);
                            }
                        }

                        if (path_map.Count > 0)
                        {
                            list = queryDocumentPartsExistLocation(DocumentPartType.view, DocumentContentType.body);
                            if (list != null)
                            {
                                foreach (var responce in list)
                                {
                                    if (path_map.TryGetValue(responce.part_id, out Responce path))
                                    {
                                        ViewPoint viewpoint = new ViewPoint(this, path, responce);
                                        lst.Add(viewpoint);
                                    }
                                }

                            }
                        }
                    }
                }

                return ResultInfo.Ok;
            });

            return lst;
        }

        /// <summary>
        /// Loads one viewpoint by external uuid, trying it first as a whole document and then as a
        /// document part. With revision null, it uses the current revision and reads and writes the
        /// cache; a given revision bypasses the cache. Returns null when neither lookup yields a
        /// buildable viewpoint.
        /// </summary>
        public ViewPoint GetViewPoint(string external_uuid, ProjectRev revision = null)
        {
            ProjectRev rev = currentProjectRev;
            if (revision == null)
            {
                IDocument doc = documentsCacheGet(external_uuid);
                if (doc != null)
                {
                    return doc as ViewPoint;
                }
            }
            else
            {
                rev = revision;
            }

            ViewPoint result = null;
            try_transaction_rollback(dbc =>
            {
                Responce resp1 = queryDocumentExistPathExternal(external_uuid, rev);
                Responce resp2;
                if (resp1 != null)
                {
                    resp2 = queryDocumentExistLocation(resp1.id, DocumentContentType.body, rev);

                    // If the ViewPoint constructor throws, the error is logged and the part lookup
                    // below runs. A successful build returns here and skips the part lookup.
                    if (resp2 != null)
                    {
                        try
                        {
                            ViewPoint viewpoint = new ViewPoint(this, resp1, resp2);
                            result = viewpoint;
                            if (revision == null)
                                documentsCacheAdd(resp1.external_uuid, viewpoint);
                            return ResultInfo.Ok;
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex.ToString());
                        }
                    }
                }
                // The part lookup runs when the document lookup found no path, found no body, or
                // failed to build.
                resp1 = queryDocumentPartExistPathExternal(external_uuid, rev);
                if (resp1 != null)
                {
                    resp2 = queryDocumentPartExistLocation(resp1.part_id, DocumentContentType.body, rev);
                    if (resp2 != null)
                    {
                        try
                        {
                            ViewPoint viewpoint = new ViewPoint(this, resp1, resp2);
                            result = viewpoint;
                            if (revision == null)
                                documentsCacheAdd(resp1.part_external_uuid, viewpoint);
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex.ToString());
                        }
                    }
                }


                return ResultInfo.Ok;
            });

            return result;
        }
    }

    public partial class Project
    {
        #region HomeViewPoint

        /// <summary>
        /// The home viewpoint is recorded per revision, as a uuid on the current revision row.
        /// </summary>
        public string HomeViewPointUUID => currentProjectRev.home_viewpoint_uuid;

        /// <summary>
        /// Answers by loading the viewpoint, so a uuid whose viewpoint cannot be found counts as no
        /// home viewpoint.
        /// </summary>
        public bool HasHomeViewpoint => HomeViewPoint != null;

        public ViewPoint HomeViewPoint
        {
            get
            {
                // Returns null for an empty home uuid; otherwise returns GetViewPoint's result,
                // which can also be null.
                ProjectRev rev = currentProjectRev; ;
                return string.IsNullOrEmpty(rev.home_viewpoint_uuid) ? null : GetViewPoint(rev.home_viewpoint_uuid);

            }
            set
            {
                // Assigning null clears the home viewpoint. The project parameter and the change
                // notification follow only when HomeViewPointSet reports a stored change.
                if (HomeViewPointSet(value != null ? value.UUID : null))
                {
                    ParamSet(ProjectParamType.home_viewpoint_changed, true);
                    opHomeViewPointChanged(true);
                }
            }
        }

        /// <summary>
        /// Stores uuid as the current revision's home viewpoint and returns true only when it was
        /// written. Returns false without writing when the value is unchanged (null against an
        /// empty uuid, or an equal string, e.g. "v1" over "v1") or when the current revision is the
        /// main one.
        /// </summary>
        public bool HomeViewPointSet(string uuid)
        {
            ProjectRev cur = currentProjectRev;
            if (uuid == null)
            {
                if (string.IsNullOrEmpty(cur.home_viewpoint_uuid)) return false;
            }
            else
            {
                if (string.Equals(cur.home_viewpoint_uuid, uuid)) return false;
            }
            if (CurrentProjectRevIsMain())
            {
                return false;
            }

            var res = try_transaction_commit(dbc =>
            {
                updateRevisionFields(dbc, cur, rev =>
                {
                    rev.home_viewpoint_uuid = uuid;
                });
                return ResultInfo.Ok;
            });
            // A commit that does not end with Ok also gives false.
            return res.res == Result.Ok;
        }


        #endregion
        /*
         * Add CAD viewpoints
         */
        /// <summary>
        /// Add Cad viewpoints
        /// REMARKS:
        /// - changed doc guid (used doc.external_uuid)
        /// - used document_id (combined with viewpoint.file_name)                    
        /// </summary>
        /// <param name="viewPoints"></param>
        /// <param name="pathGenerator"></param>
        public void AddCadViewPoints5(List<SViewPoint5Import> viewPoints, PathGeneratorFunc pathGenerator)
        {
            if (data == null || data.CurrentDocumentId == 0)
                throw new InvalidOperationException("Invalid data or CurrentDocumentId");

            if (currentProjectRev.branch_type != ProjectBranchType.import) return;

            CadViewpointsAdder cadProcessor = new CadViewpointsAdder(this);
            foreach (var viewpoint in viewPoints)
            {
                List<string> path = pathGenerator(viewpoint);
                cadProcessor.Process(path, viewpoint);
            }
        }

        /// <summary>
        /// Add external ViewPoint
        /// </summary>
        /// <param name="guid">GUID of ViewPoint</param>
        /// <param name="path">Path</param>
        /// <param name="viewOrder">Display order</param>
        /// <param name="sViewPoint5">View position</param>
        /// <param name="newViewPoint">Output parameter with new ViewPoint</param>
        public ResultInfo AddUserViewPoint(string guid, List<string> path, int viewOrder, SViewPoint5 sViewPoint5, out ViewPoint newViewPoint)
        {
            newViewPoint = null;
            if (sViewPoint5 == null || string.IsNullOrEmpty(guid) || path == null || path.Count == 0 || CurrentProjectRevIsMain())
            {
                return new ResultInfo(Result.WrongParameters);
            }

            // Document
            db.Document doc = new db.Document() { uuid = Guid.NewGuid().ToString("N"), external_uuid = guid, type = DocumentType.view, created_project_revision_id = currentProjectRev.id };

            ObjectDescripData objectDescripData = new ObjectDescripData() { descriptions = new List<EntryStringString>() };
            // The display order is stored in the path description under key "ViewOrder" as decimal
            // text; for example, 3 becomes "3".
            objectDescripData.descriptions.Add(new EntryStringString { key = "ViewOrder", value = viewOrder.ToString() });

            // Path
            DocumentContent path_content = new DocumentContent() { project_revision_id = currentProjectRev.id, type = DocumentContentType.path, according_document = false };
            byte[] path_content_location = PathLocation.SerializeToBytes(new PathLocation() { items = path, desc = objectDescripData });

            // ViewPoint
            DocumentContent body_content = new DocumentContent() { project_revision_id = currentProjectRev.id, type = DocumentContentType.body, according_document = false };
            // The body wraps the serialized SViewPoint5 in a ViewPointLocation marked format 1.
            byte[] body_content_location = ViewPointLocation.SerializeToBytes(new ViewPointLocation()
            {
                format = 1,
                storage = SViewPoint5.SerializeToBytes(sViewPoint5)
            });

            // Runs outside the transaction below, and the bytes it returns are what gets inserted
            // as the body location.
            body_content_location = ViewPointContent.TrySaveToFile(this, body_content_location);

            // Process

            ViewPoint viewPoint = null;

            var result = try_transaction_commit(dbc =>
            {
                // check if already exist
                db.Document exist_doc = dbc.Table<db.Document>().Where(row => row.uuid == doc.uuid).FirstOrDefault();
                // If a row with the same uuid exists, the add stops: the message is logged and
                // UnexpectedError is returned, so viewPoint stays null.
                if (exist_doc != null)
                {
                    string msg = string.Format("ViewPoint NOT added - guid:{0} already exist", doc.uuid);
                    Log.Write(msg);
                    return new ResultInfo(Result.UnexpectedError, msg);
                }

                // Document
                dbc.Insert(doc);

                // Path
                path_content.document_id = doc.id;
                // Both contents are linked through doc.id, which is read only after
                // dbc.Insert(doc) on the row above.
                Insert(dbc, path_content, Guid.NewGuid().ToString("N"), path_content_location);

                // ViewPoint
                body_content.document_id = doc.id;
                Insert(dbc, body_content, Guid.NewGuid().ToString("N"), body_content_location);

                // ViewPoint object
                Responce responce = queryDocumentExistPath(doc.id);
                // The viewpoint is built from rows read back inside the same transaction, so it
                // reflects what was just inserted.
                Responce responce_body = queryDocumentExistLocation(doc.id, DocumentContentType.body);
                ViewPoint viewpoint = new ViewPoint(this, responce, responce_body);
                viewPoint = viewpoint;

                return ResultInfo.Ok;
            });

            // Only a committed viewpoint is cached, under the caller's guid.
            if (result.res == Result.Ok)
                documentsCacheAdd(doc.external_uuid, viewPoint, true);
            // set out param
            newViewPoint = viewPoint;

            return result;
        }
    }

}
