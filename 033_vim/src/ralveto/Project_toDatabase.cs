/*
 * Turns a cloud-linked project database into a standalone local one, and builds, adds and restores
 * Cad documents from the same database. CloudToLocal first selects a revision. In one committed
 * transaction it then processes three content tables in turn: Content, DocumentContent and
 * DocumentPartContent. For each it keeps only the newest rows visible from that revision,
 * re-stamps them to it and deletes the rest, then removes every other revision and clears the
 * cloud parameters before a VACUUM. The Cad getters wrap query helpers in rollback transactions
 * and pass each path response to CreateCadCommon, which attaches body, property, user-property and
 * link responses. The Prj4 variants also load the scene hierarchy from the property file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using amazon;
using amazon.lib;
using ralveto.db;
using SQLite;
using Document = ralveto.db.Document;

namespace ralveto
{
    public partial class Project : IDisposable
    {
        /// <summary>
        /// Project instance must be initialised before calling this function!
        /// </summary>
        /// <param name="revision"> revision</param>
        public ResultInfo CloudToLocal(int revision)
        {
            // Starts from the viewer revision. A negative revision keeps it as is, while a
            // non-negative one that differs asks SelectRevisonByNumber to switch to that number.
            int currentRevision = Prj4_selectViewerRevision();
            if ((revision >= 0) && (currentRevision != revision))
                currentRevision = SelectRevisonByNumber(revision, true);
            // If switching did not land on the requested number, the method returns
            // WrongParameters before anything in the database is changed.
            if ((revision >= 0) && (currentRevision != revision))
                return new ResultInfo(Result.WrongParameters);

            // cur refers to the same object as _currentProjectRev, so setting cur.number to 0 near
            // the end also updates the in-memory current revision. Every SQL statement below
            // embeds cur.id and cur.number from this object.
            var cur = _currentProjectRev;
            //Delete all content what is not loaded
            var result = ResultInfo.Ok;
            // The whole conversion runs in a single try_transaction_commit call. VACUUM is
            // attempted only when that call reports success.
            result = try_transaction_commit(dbc =>
            {
                //content slices removal
                revisionSliceDrop(dbc, cur);

                //content revisions
                {
                    //removing uuid triggers
                    dbc.Execute("CREATE TRIGGER TDelUUID AFTER DELETE ON Content BEGIN DELETE FROM ContentUUID WHERE id==old.id; END");
                    // These temporary triggers make every deleted Content row also delete its
                    // ContentUUID row and, when loc_id is non-zero, its Location row. That way the
                    // bulk DELETEs below leave no orphaned UUID or Location rows.
                    dbc.Execute("CREATE TRIGGER TDelLocation AFTER DELETE ON Content WHEN old.loc_id != 0 BEGIN DELETE FROM Location WHERE id==old.loc_id; END");

                    //removing another types then vim.ContentDesc.TypeFBX_fbx, vim.ContentDesc.TypeSAT_sat, vim.ContentDesc.TypeJT_jt, vim.ContentDesc.TypeDGN_dgn, vim.ContentDesc.TypePrt_prt, vim.ContentDesc.TypeSkp_skp
                    string istr = string.Format("({0},{1},{2},{3},{4},{5})", vim.ContentDesc.TypeFBX_fbx, vim.ContentDesc.TypeSAT_sat, vim.ContentDesc.TypeJT_jt, vim.ContentDesc.TypeDGN_dgn, vim.ContentDesc.TypePrt_prt, vim.ContentDesc.TypeSkp_skp);
                    // istr becomes a parenthesised list of the six numeric content types. Content
                    // rows of any other type are deleted outright, and the triggers clean up their
                    // UUID and Location rows.
                    dbc.Execute("DELETE FROM Content WHERE content_type NOT IN " + istr);
                    
                    //leaving only required
                    dbc.Execute(
                        string.Format(@"UPDATE Content SET project_revision_id = {0} WHERE id IN ( ", cur.id) +
                        @"SELECT c.id " +
                        @"FROM Content c, " +
                        @"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Tc.content_type as c_content_type FROM Content Tc " +
                        @"INNER JOIN ProjectRev Tpr " +
                        @"ON Tc.project_revision_id == Tpr.id " +
                        string.Format(@"WHERE (Tpr.branch_type <= {0} OR Tpr.id == {1}) AND Tpr.number <= {2} ", (int)query_branch_type(cur), cur.id, cur.number) +
                        @"GROUP BY Tc.content_type) maxres " +
                        @"INNER JOIN ProjectRev pr " +
                        @"ON c.project_revision_id == pr.id " +
                        string.Format(@"WHERE (pr.branch_type <= {0} OR pr.id == {1}) AND pr.number <= {2} ", (int)query_branch_type(cur), cur.id, cur.number) +
                        @"AND  (pr.number + pr.branch_type) = maxres.number " +
                        @"AND c.content_type = maxres.c_content_type )");

                    // The UPDATE above ranks rows by number + branch_type. It looks only at
                    // revisions with branch_type up to that of cur, or cur itself, and with number
                    // up to cur.number. For each content_type it moves the rows from the
                    // best-scoring revision onto cur.id. Example: a type present in visible
                    // revisions (3,0) and (4,0) scores 3 and 4, so only the revision-4 row
                    // survives. Rows tied on score all survive. This DELETE then removes every row
                    // that was not moved.
                    dbc.Execute(string.Format("DELETE FROM Content WHERE project_revision_id != {0}", cur.id));

                    // Deferred iterates the surviving rows lazily. Each one is built into a
                    // content object with its location from ReadLocation and passed to
                    // ClearCloudFlag.
                    foreach (var row in dbc.Table<db.Content>().Deferred())
                    {
                        ClearCloudFlag(createContent(row, ReadLocation(dbc, row)));
                    }

                    // Both triggers must be dropped here because the next two blocks create
                    // triggers with the same names on other tables, and that creation would fail
                    // if these still existed.
                    dbc.Execute("DROP TRIGGER TDelUUID");
                    dbc.Execute("DROP TRIGGER TDelLocation");
                }

                //document content revisions
                {
                    //removing uuid triggers
                    dbc.Execute("CREATE TRIGGER TDelUUID AFTER DELETE ON DocumentContent BEGIN DELETE FROM DocumentContentUUID WHERE id==old.id; END");
                    // Same cascade as for Content, now for DocumentContent deletes: the UUID row
                    // always goes, and the Location row goes when loc_id is non-zero.
                    dbc.Execute("CREATE TRIGGER TDelLocation AFTER DELETE ON DocumentContent WHEN old.loc_id != 0 BEGIN DELETE FROM Location WHERE id==old.loc_id; END");

                    //leaving only required
                    dbc.Execute(
                        @"UPDATE Document SET created_project_revision_id = 0 WHERE id IN ( " +
                        @"SELECT dc.document_id " +
                        @"FROM DocumentContent dc, " +
                        @"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id FROM DocumentContent Tdc " +
                        @"INNER JOIN Document Td ON Tdc.document_id == Td.id " +
                        @"INNER JOIN ProjectRev Tpr " +
                        @"ON Tdc.project_revision_id == Tpr.id " +
                        string.Format(@"WHERE (Tpr.branch_type <= {0} OR Tpr.id == {1}) AND Tpr.number <= {2} AND Tdc.type == {3} ", (int)query_branch_type(cur), cur.id, cur.number, (int)DocumentContentType.body) +
                        @"GROUP BY Td.id) maxres " +
                        @"INNER JOIN Document d ON dc.document_id == d.id " +
                        @"INNER JOIN ProjectRev pr " +
                        @"ON dc.project_revision_id == pr.id " +
                        string.Format(@"WHERE (pr.branch_type <= {0} OR pr.id == {1}) AND pr.number <= {2} AND dc.type == {3} AND dc.loc_id == 0 ",(int) query_branch_type(cur), cur.id, cur.number, (int)DocumentContentType.body) +
                        @"AND (pr.number + pr.branch_type) = maxres.number " +
                        @"AND d.id = maxres.d_id )");

                    //remove documents witch not require
                    dbc.Execute(@"DELETE FROM DocumentContent WHERE document_id IN (SELECT id FROM Document WHERE created_project_revision_id == 0)");
                    // The UPDATE above marks a document with created_project_revision_id 0 when
                    // its best-scoring visible body row has loc_id 0. The marked documents have
                    // just lost their contents, and here their ImportLocal rows. The Document rows
                    // themselves are deleted only in the part block, because that block still uses
                    // the 0 marker to find their parts.
                    dbc.Execute(@"DELETE FROM ImportLocal WHERE document_id IN (SELECT id FROM Document WHERE created_project_revision_id == 0)");

                    // Same ranking as for Content, but grouped per document and per content type.
                    // Each document therefore keeps, for each type, the rows from its best-scoring
                    // visible revision, re-stamped to cur.id.
                    dbc.Execute(
                        string.Format(@"UPDATE DocumentContent SET project_revision_id = {0} WHERE id IN ( ", cur.id) +
                        @"SELECT dc.id " +
                        @"FROM DocumentContent dc, " +
                        @"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id, Tdc.type as dc_type FROM DocumentContent Tdc " +
                        @"INNER JOIN Document Td ON Tdc.document_id == Td.id " +
                        @"INNER JOIN ProjectRev Tpr " +
                        @"ON Tdc.project_revision_id == Tpr.id " +
                        string.Format(@"WHERE (Tpr.branch_type <= {0} OR Tpr.id == {1}) AND Tpr.number <= {2} ", (int)query_branch_type(cur), cur.id, cur.number) +
                        @"GROUP BY Td.id, Tdc.type) maxres " +
                        @"INNER JOIN Document d ON dc.document_id == d.id " +
                        @"INNER JOIN ProjectRev pr " +
                        @"ON dc.project_revision_id == pr.id " +
                        string.Format(@"WHERE (pr.branch_type <= {0} OR pr.id == {1}) AND pr.number <= {2} ",(int) query_branch_type(cur), cur.id, cur.number) +
                        @"AND (pr.number + pr.branch_type) = maxres.number " +
                        @"AND d.id = maxres.d_id AND dc.type == maxres.dc_type )");

                    // Removes every DocumentContent row that the re-stamp above did not reach.
                    dbc.Execute(string.Format("DELETE FROM DocumentContent WHERE project_revision_id != {0}", cur.id));

                    // The inner join with Location limits the list to rows whose loc_id is
                    // non-zero and still points at an existing Location row. Each one is rebuilt
                    // with cur.id and passed to ClearCloudFlag.
                    var lst = dbc.Query<db.Responce>("SELECT dc.id AS content_id, d.type AS document_type, dc.type AS content_type, dc.sub_type AS sub_type, loc.location AS location FROM DocumentContent dc INNER JOIN Document d ON dc.document_id == d.id INNER JOIN Location loc ON loc.id = dc.loc_id WHERE dc.loc_id != 0");
                    foreach (var item in lst)
                    {
                        ClearCloudFlag(createDocumentContent(item.content_id, item.document_type, item.content_type, item.sub_type, item.location, cur.id));
                    }

                    // Dropped for the same reason as before: the part block recreates both trigger
                    // names.
                    dbc.Execute("DROP TRIGGER TDelUUID");
                    dbc.Execute("DROP TRIGGER TDelLocation");
                }

                //document part content revisions
                {
                    //removing uuid triggers
                    dbc.Execute("CREATE TRIGGER TDelUUID AFTER DELETE ON DocumentPartContent BEGIN DELETE FROM DocumentPartContentUUID WHERE id==old.id; END");
                    // Cascade triggers for DocumentPartContent deletes, mirroring the two earlier
                    // blocks.
                    dbc.Execute("CREATE TRIGGER TDelLocation AFTER DELETE ON DocumentPartContent WHEN old.loc_id != 0 BEGIN DELETE FROM Location WHERE id==old.loc_id; END");

                    //remove documents witch not require
                    dbc.Execute(@"UPDATE DocumentPart SET created_project_revision_id = 0 WHERE document_id IN (SELECT id FROM Document WHERE created_project_revision_id == 0)");
                    // The order matters. Parts of marked documents are marked first, then their
                    // contents and the parts are deleted, and only then the documents. After that,
                    // every surviving document is stamped with cur.id.
                    dbc.Execute(@"DELETE FROM DocumentPartContent WHERE document_part_id IN (SELECT id FROM DocumentPart WHERE created_project_revision_id == 0)");
                    dbc.Execute(@"DELETE FROM DocumentPart WHERE created_project_revision_id == 0");
                    dbc.Execute(@"DELETE FROM Document WHERE created_project_revision_id == 0");
                    dbc.Execute(@"UPDATE Document SET created_project_revision_id = " + cur.id.ToString());

                    //leaving only required
                    dbc.Execute(
                        @"UPDATE DocumentPart SET created_project_revision_id = 0 WHERE id NOT IN ( " +
                        @"SELECT dp.id " +
                        @"FROM DocumentPartContent dpc, " +
                        @"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id FROM DocumentPartContent Tdpc " +
                        @"INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
                        @"INNER JOIN ProjectRev Tpr " +
                        @"ON Tdpc.project_revision_id == Tpr.id " +
                        string.Format(@"WHERE (Tpr.branch_type <= {0} OR Tpr.id == {1}) AND Tpr.number <= {2} AND Tdpc.type == {3} ", (int)query_branch_type(cur), cur.id, cur.number, (int)DocumentContentType.body) +
                        @"GROUP BY Tdp.id) maxres " +
                        @"INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +
                        @"INNER JOIN Document d ON dp.document_id == d.id " +
                        @"INNER JOIN ProjectRev pr " +
                        @"ON dpc.project_revision_id == pr.id " +
                        string.Format(@"WHERE (pr.branch_type <= {0} OR pr.id == {1}) AND pr.number <= {2} AND dpc.type == {3} ", (int)query_branch_type(cur), cur.id, cur.number, (int)DocumentContentType.body) +
                        @"AND EXISTS (select 1 from location l where l.id = dpc.loc_id LIMIT 1)" +
                        @"AND (pr.number + pr.branch_type) = maxres.number " +
                        @"AND dp.id = maxres.dp_id )");
                    // The UPDATE above zeroes created_project_revision_id on every part that is
                    // not in the set of parts whose best-scoring visible body content has an
                    // existing Location row. Because it uses NOT IN, parts with no body content at
                    // all are zeroed too. Their contents and then the parts are deleted here.
                    dbc.Execute(@"DELETE FROM DocumentPartContent WHERE document_part_id IN (SELECT id FROM DocumentPart WHERE created_project_revision_id == 0)");
                    dbc.Execute(@"DELETE FROM DocumentPart WHERE created_project_revision_id == 0");
                    // Every surviving part is stamped with cur.id, matching the stamp given to the
                    // documents.
                    dbc.Execute(@"UPDATE DocumentPart SET created_project_revision_id = " + cur.id.ToString());

                    // Per part and per content type, the best-scoring visible rows are moved to
                    // cur.id, as with document contents.
                    dbc.Execute(
                        string.Format(@"UPDATE DocumentPartContent SET project_revision_id = {0} WHERE id IN ( ", cur.id) +
                        @"SELECT dpc.id " +
                        @"FROM DocumentPartContent dpc, " +
                        @"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id, Tdpc.type as dpc_type " +
                        @" FROM DocumentPartContent Tdpc " +
                        @"INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
                        @"INNER JOIN ProjectRev Tpr " +
                        @"ON Tdpc.project_revision_id == Tpr.id " +
                        string.Format(@"WHERE (Tpr.branch_type <= {0} OR Tpr.id == {1}) AND Tpr.number <= {2} ", (int)query_branch_type(cur), cur.id, cur.number) +
                        @"GROUP BY Tdp.id, Tdpc.type) maxres " +
                        @"INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +
                        @"INNER JOIN Document d ON dp.document_id == d.id " +
                        @"INNER JOIN ProjectRev pr " +
                        @"ON dpc.project_revision_id == pr.id " +
                        string.Format(@"WHERE (pr.branch_type <= {0} OR pr.id == {1}) AND pr.number <= {2} ", (int)query_branch_type(cur), cur.id, cur.number) +
                        @"AND (pr.number + pr.branch_type) = maxres.number " +
                        @"AND dp.id = maxres.dp_id AND dpc.type == maxres.dpc_type )");

                    // Removes every part content row that was not re-stamped.
                    dbc.Execute(string.Format("DELETE FROM DocumentPartContent WHERE project_revision_id != {0}", cur.id));

                    // Only part contents with an existing Location row are rebuilt, each with
                    // cur.id, and passed to ClearCloudFlag.
                    var lst = dbc.Query<db.Responce>("SELECT dpc.id AS content_id, dp.type AS document_part_type, dpc.type AS content_type, dpc.sub_type AS sub_type, loc.location AS location FROM DocumentPartContent dpc INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN Location loc ON loc.id = dpc.loc_id WHERE dpc.loc_id != 0");
                    foreach (var item in lst)
                    {
                        ClearCloudFlag(createDocumentPartContent(item.content_id, item.document_part_type, item.content_type, item.sub_type, item.location, cur.id));
                    }

                    // Cleans up the last pair of temporary triggers so none remain after commit.
                    dbc.Execute("DROP TRIGGER TDelUUID");
                    dbc.Execute("DROP TRIGGER TDelLocation");
                }

                //remove cloud content info
                dbc.DropTable<db.CloudContent>();
                // Dropping and recreating CloudContent leaves it empty, with the schema taken from
                // the db.CloudContent mapping.
                dbc.CreateTable<db.CloudContent>();

                //remove unnecessary project rev
                dbc.Execute(string.Format("DELETE FROM ProjectRev WHERE id != {0}", cur.id));

                // The DELETE above leaves cur as the only ProjectRev row. Its number is then reset
                // to 0 both in the database and in memory.
                var rev = dbc.Find<ProjectRev>(cur.id);
                rev.number = 0;
                cur.number = 0;
                dbc.Update(rev);

                //project params
                {
                    //http url domain  and bucket name
                    dbc.Update(new ProjectParamAsString() { id = ProjectParamType.bucket_name, value = null });
                    // The cloud-related parameters are cleared, strings to null and integers to 0.
                    // Update only changes a parameter row that already exists with that id.
                    dbc.Update(new ProjectParamAsString() { id = ProjectParamType.uuid, value = null });
                    dbc.Update(new ProjectParamAsInt() { id = ProjectParamType.license_id, value = 0 });
                    dbc.Update(new ProjectParamAsString() { id = ProjectParamType.ownerFullName, value = null });
                    dbc.Update(new ProjectParamAsString() { id = ProjectParamType.region, value = null });
                    dbc.Update(new ProjectParamAsString() { id = ProjectParamType.cloud_storage_api, value = null });
                    dbc.Update(new ProjectParamAsString() { id = ProjectParamType.cloud_storage_local_dir, value = null });
                    dbc.Update(new ProjectParamAsString() { id = ProjectParamType.revisionBeforeDetaching, value = null });
                    dbc.Update(new ProjectParamAsString() { id = ProjectParamType.bucketNameBeforeDetaching, value = null });
                    dbc.Update(new ProjectParamAsInt() { id = ProjectParamType.last_revision_id, value = 0 });
                    dbc.Update(new ProjectParamAsInt() { id = ProjectParamType.last_update_revision_number, value = 0 });
                }

                return ResultInfo.Ok;
            });

            //database shrink
            if (result.IsOk)
            {
                try
                {
                    // VACUUM runs on the main connection after the transaction has committed,
                    // because SQLite refuses to vacuum inside a transaction. If it fails, the
                    // error is logged and returned even though the conversion itself is already
                    // committed.
                    sqliteConnection.Execute("VACUUM");
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    result = ResultInfo.FromException(e);
                }
            }

            return result; ;
        }

        /// <summary>
        /// Clear cloud contents flags: Content, DocumentContent, DocumentPartContent
        /// </summary>
        /// <returns></returns>
        public ResultInfo ClearCloudFlags()
        {
            // CreateTable adds any missing table or columns before each UPDATE, so location and
            // loc_id exist when they are blanked.
            return try_transaction_commit(dbc =>
            {
                dbc.CreateTable<db.Content>();
                dbc.Execute("UPDATE Content SET location = NULL, loc_id = 0");

                //document content
                {
                    dbc.CreateTable<db.DocumentContent>();
                    dbc.Execute("UPDATE DocumentContent SET location = NULL, loc_id = 0");
                    // Location is dropped and recreated empty only after Content and
                    // DocumentContent have their loc_id reset to 0, so those rows no longer point
                    // at it. The DocumentPartContent reset follows in the same transaction.
                    dbc.Execute("DROP TABLE Location");
                    dbc.CreateTable<db.Location>();
                }

                dbc.CreateTable<db.DocumentPartContent>();
                dbc.Execute("UPDATE DocumentPartContent SET location = NULL, loc_id = 0");
                return ResultInfo.Ok;
            });
        }

        public ResultInfo RenameGuids()
        {
            // Root of the per-user folders; entries of removeFolders are combined beneath it.
            string userPropsFolder = Path.Combine(Prj4_FolderPath(), ".user");
            var hashSetUserDirs = new HashSet<string>();
            var removeFolders = new List<string>();

            var rinfo = try_transaction_commit(dbc =>
            {
                // Query materialises every document first, and each one then gets a new hyphenated
                // GUID. Documents that share an external_uuid all receive the GUID generated for
                // the first of them, because later iterations find no row still holding the old
                // value. Rows whose external_uuid is null are never matched by "= ?", so they stay
                // unchanged.
                var rows = dbc.Query<ralveto.db.Responce>($"SELECT type as document_type, external_uuid FROM Document d");
                foreach (var row in rows)
                {
                    string newGuid = System.Guid.NewGuid().ToString("D");

                    string[] data = { newGuid, row.external_uuid };
                    dbc.Execute($"UPDATE Document SET external_uuid = ? WHERE external_uuid = ?", data);
                }

                return ResultInfo.Ok;
            });

            if (rinfo.IsOk)
            {
                // Folder deletion happens only after the rename committed. Each directory is
                // removed recursively, and any failure is swallowed so the remaining folders are
                // still tried.
                foreach (var folder in removeFolders)
                {
                    string path = Path.Combine(userPropsFolder, folder);
                    try
                    {
                        Directory.Delete(path, true);
                    }
                    catch{ }
                }
            }

            return rinfo;
        }

        //return true if any cad already downloaded
        public bool IsExistScene()
        {
            // Answers true when queryDocumentsExistPath returns at least one CAD path with a null
            // revision. A null result counts as false. The query runs inside
            // try_transaction_rollback.
            bool exist = false;

            try_transaction_rollback(dbc => {

                var paths = queryDocumentsExistPath(DocumentType.cad, null);
                exist = paths != null ? paths.Count() > 0 : false;
                

                return ResultInfo.Ok;
            });

            return exist;
        }

        /// <summary>
        /// Retrieves CAD info to remove while baking
        /// </summary>
        /// <returns></returns>
        [Obsolete]
        public List<Cad> Prj4_ListRemovingCadsForBake()
        {
            // Returns a new empty list on every call.
            List<Cad> cads = new List<Cad>();
            return cads;
        }

        /// <summary>
        /// DEPRECATED
        /// Create Cad instance from loaded from database path_responce
        /// </summary>
        /// <param name="path_responce"> Content.Type - vim.ContentDesc.TypePath_path; DocumentContent.Type - DocumentContentType.path</param>
        /// <returns></returns>
        Cad Prj4_CreateCad(Responce path_responce, ProjectRev projectRev = null)
        {
            // Builds the Cad with its content responses first. The hierarchy is loaded only when a
            // property response exists and the first local file for this branch folder is on disk.
            // A missing file yields a Cad without hierarchy, but a failed load makes the whole
            // result null.
            var cad = CreateCadCommon(path_responce, projectRev);
            if (cad != null)
            {
                if (cad.property!=null)
                {
                    string filepath = cad.property.FullLocalPathByIndex(0, CurrentBranchFolderPath(projectRev));
                    if (File.Exists(filepath))
                    {
                        if (!cad.LoadSceneHierarchy(filepath, Utils.GlobalConfig.WorkingFolder)) return null;
                    }
                }

                // When a link has a single root but an empty roots list, that root becomes the
                // only entry, so callers can always use roots.
                if (cad.link?.root != null && cad.link.roots.Count == 0)
                    cad.link.roots.Add(cad.link.root);
            }
            
            return cad;
        }

        /// <summary>
        /// Create Cad instance from loaded from database path_responce
        /// </summary>
        /// <param name="path_responce"> Content.Type - vim.ContentDesc.TypePath_path; DocumentContent.Type - DocumentContentType.path</param>
        /// <returns></returns>
        Cad Prj5_CreateCadExcludeHierarchy(Responce path_responce, ProjectRev projectRev = null, ProjectRev lastUpdateUserPropsRev = null)
        {
            // Same as Prj4_CreateCad, but without the hierarchy load and the root fix-up, and with
            // lastUpdateUserPropsRev passed on for user properties.
            var cad = CreateCadCommon(path_responce, projectRev, lastUpdateUserPropsRev);
            return cad;
        }

        Cad CreateCadCommon(Responce path_responce, ProjectRev projectRev = null, ProjectRev lastUpdateUserPropsRev = null)
        {
            // A response without a location cannot describe a path, so null is returned before any
            // transaction is opened.
            if (path_responce == null || path_responce.location == null) return null;

            Cad cad = null;
            var result = ResultInfo.Ok;

            // Every lookup runs in one try_transaction_rollback. The Cad is returned only when
            // that call reports success, otherwise the result is null.
            result = try_transaction_rollback(dbc =>
            {
                cad = new Cad(this, path_responce);

                //import local settings
                var importLocal = dbc.Table<db.ImportLocal>().FirstOrDefault(row => row.document_id == cad.id);
                // The first ImportLocal row for this document, if it has a location, is
                // deserialised and applied to the Cad with false as the second argument.
                if (importLocal?.location != null)
                    cad.ImportLocalUpdate(vim.ImportLocalLocation.Deserialize(importLocal.location), false);

                //body content
                {
                    //check body content
                    {
                        // Body, property and link are each looked up at projectRev. A missing
                        // content leaves the matching response field unset, without failing the
                        // Cad.
                        var responce = queryDocumentExistLocation(cad.id, DocumentContentType.body, projectRev);

                        if (responce != null)
                        {
                            cad.body_responce = responce;
                        }
                    }

                    //check property content
                    {
                        var responce = queryDocumentExistLocation(cad.id, DocumentContentType.property, projectRev);

                        if (responce != null)
                        {
                            cad.property_responce = responce;
                        }
                    }

                    //check user property content
                    if (IsLocal)
                    {
                        // read props from the current revision without fallback
                        var responce = queryDocumentExistLocation(cad.id, DocumentContentType.user_property, projectRev);
                        if (responce != null)
                        {
                            cad.user_property_responce = responce;
                        }
                    }
                    else
                    {
                        // Non-local projects read user properties through the main-branch query,
                        // using lastUpdateUserPropsRev when given and otherwise projectRev. The
                        // result is kept only when it carries a location, unlike the other content
                        // kinds, which accept any non-null response.
                        var responce = queryDocumentExistLocationFromMainBranch(cad.id, DocumentContentType.user_property, lastUpdateUserPropsRev ?? projectRev);
                        if (responce != null && responce.location != null)
                        {
                            cad.user_property_responce = responce;
                        }
                    }

                    //check link content
                    {
                        var responce = queryDocumentExistLocation(cad.id, DocumentContentType.link, projectRev);

                        if (responce != null)
                        {
                            cad.link_responce = responce;
                        }
                    }
                }

                return ResultInfo.Ok;
            });

            return result.IsOk ? cad : null;
        }

        /// <summary>
        /// DEPRECATED
        /// </summary>
        /// <param name="uuid"></param>
        /// <param name="projectRev"></param>
        /// <returns></returns>
        public Cad Prj4_GetCad(string uuid, ProjectRev projectRev = null)
        {
            Cad cad = null;
            var rinfo = try_transaction_rollback(dbc =>
            {
                // Looks up the path by external uuid and builds the Cad at the same projectRev. A
                // lookup miss gives null, through Prj4_CreateCad.
                var responce = queryDocumentExistPathExternal(uuid, projectRev);
                cad = Prj4_CreateCad(responce, projectRev);
                return ResultInfo.Ok;
            });

            return cad;
        }

        public Cad Prj5_GetCad(int docId, ProjectRev projectRev = null)
        {
            Cad cad = null;
            var rinfo = try_transaction_rollback(dbc =>
            {
                // The path is found at projectRev, but the Cad is built with a null revision. Its
                // contents and local folder therefore follow the helpers' null-revision handling,
                // not projectRev.
                var responce = queryDocumentExistPath(docId, projectRev);
                cad = Prj4_CreateCad(responce, projectRev: null);
                return ResultInfo.Ok;
            });

            return cad;
        }
        

        public Cad Prj5_GetCadExcludeHierarchy(int docId, ProjectRev projectRev = null)
        {
            Cad cad = null;
            var rinfo = try_transaction_rollback(dbc =>
            {
                // Same pattern as Prj5_GetCad: the lookup uses projectRev, while the Cad is built
                // with a null revision and without hierarchy.
                var responce = queryDocumentExistPath(docId, projectRev);
                cad = Prj5_CreateCadExcludeHierarchy(responce, projectRev: null);
                return ResultInfo.Ok;
            });

            return cad;
        }
        public Cad Prj5_GetCadExcludeHierarchy(string Uuid, ProjectRev projectRev = null)
        {
            Cad cad = null;
            var rinfo = try_transaction_rollback(dbc =>
            {
                // Lookup by external uuid instead of document id. Otherwise identical to the id
                // overload above.
                var responce = queryDocumentExistPathExternal(Uuid, projectRev);
                cad = Prj5_CreateCadExcludeHierarchy(responce, projectRev: null);
                return ResultInfo.Ok;
            });

            return cad;
        }

        public List<Cad> Prj4_GetCads(ProjectRev projectRev = null)
        {
            List<Cad> lst = new List<Cad>();

            var rc = try_transaction_rollback(dbc =>
            {
                // Each CAD path response is built with hierarchy. One that fails to build is
                // logged by external uuid and skipped, so the list may be partial or empty.
                var lstResponce = queryDocumentsExistPath(DocumentType.cad, projectRev);
                if (lstResponce != null)
                {
                    foreach (var responce in lstResponce)
                    {
                        Cad cad = Prj4_CreateCad(responce, projectRev);
                        if (cad == null)
                        {
                            Log.Write("Cad uuid: " + responce.external_uuid + " not loaded");
                            continue;
                        }
                        else
                        {
                            lst.Add(cad);
                        }
                    }
                }
                return ResultInfo.Ok;
            });
            

            return lst;
        }

        public List<Cad> Prj5_GetCadsExcludeHierarchy(ProjectRev projectRev = null, ProjectRev lastUpdateUserPropsRev = null)
        {
            List<Cad> lst = new List<Cad>();

            var rc = try_transaction_rollback(dbc =>
            {
                // Both revisions are passed to each build. Cads that fail to build are dropped
                // silently rather than logged.
                var lstResponce = queryDocumentsExistPath(DocumentType.cad, projectRev);
                if (lstResponce != null)
                {
                    foreach (var responce in lstResponce)
                    {
                        var cad = Prj5_CreateCadExcludeHierarchy(responce, projectRev, lastUpdateUserPropsRev);
                        if (cad != null)
                            lst.Add(cad);

                    }
                }
                return ResultInfo.Ok;
            });


            return lst;
        }

        public IEnumerable<Cad> Prj5_GetCadsExcludeHierarchyEnumerator(SQLiteConnection dbc, ProjectRev projectRev = null)
        {
            // This is an iterator, so nothing runs until enumeration starts. The document query
            // itself is not wrapped in a transaction here, while each Cad opens its own rollback
            // transaction in CreateCadCommon.
            var responces = queryDocumentsExistPath(DocumentType.cad, projectRev);
            if (responces != null)
            {
                foreach (var responce in responces)
                {
                    var cad = Prj5_CreateCadExcludeHierarchy(responce, projectRev);
                    if (cad != null) yield return cad;
                }
            }
        }

        public Cad Prj4_AddCad(List<string> path, string model_name=null, string desiredCadUuid = null)
        {
            // An empty or null path yields null. So does a main current revision, because CADs are
            // added only on a non-main revision.
            if (path == null || path.Count == 0) return null;
            if (CurrentProjectRevIsMain()) return null;

            if (desiredCadUuid != null)
            {
                // A malformed desired uuid throws. A well-formed one already used as some
                // document's external_uuid is logged and yields null, checked in a separate
                // rollback transaction.
                if (!ProjectGuid.TryParse(desiredCadUuid, out Guid _))
                    throw new ArgumentException("Parameter is not a properly formatted guid", nameof(desiredCadUuid));
                bool anyDocumentWithDesiredUuid = false;
                try_transaction_rollback(dbc =>
                {
                    anyDocumentWithDesiredUuid = AnyDocumentWithExternalUuid(desiredCadUuid);
                    return ResultInfo.Ok;
                });
                if (anyDocumentWithDesiredUuid)
                {
                    Log.Write($"{nameof(Prj4_AddCad)}: Document with external_uuid = {desiredCadUuid} already exists");
                    return null;
                }
            }

            // Internal uuid and generated external uuid use the "N" format of 32 hex digits. The
            // document is created on the current revision.
            db.Document doc = new db.Document() { uuid=System.Guid.NewGuid().ToString("N"), external_uuid=desiredCadUuid ?? System.Guid.NewGuid().ToString("N"), type = DocumentType.cad, created_project_revision_id = currentProjectRev.id };

            var path_location = new vim.PathLocation() { items = path };
            if (model_name != null)
                path_location.desc = new vim.ObjectDescripData { descriptions = new List<vim.EntryStringString> { new vim.EntryStringString { key = "Model Name", value = model_name } } };
            var path_content = new DocumentContent() { project_revision_id = currentProjectRev.id, type = DocumentContentType.path };
            var path_content_location = vim.PathLocation.SerializeToBytes(path_location);

            Cad cad = null;

            // The document is inserted first, so that doc.id is available for the path content
            // that follows. The returned Cad is built from the freshly stored path, and cad stays
            // null if the transaction fails before that point.
            var rinfo = try_transaction_commit(dbc =>
            {
                dbc.Insert(doc);

                path_content.document_id = doc.id;
                Insert(dbc, path_content, System.Guid.NewGuid().ToString("N"), path_content_location);

                var responce = queryDocumentExistPath(doc.id);
                cad = new Cad(this, responce);

                return ResultInfo.Ok;
            });

            return cad;
        }

        /// <summary>
        /// Tries to find Cad document with <see cref="Document.external_uuid"/> equal to specified and which is currently removed
        /// </summary>
        /// <param name="externalUuid">Specifies which document to find</param>
        /// <param name="docId">Id of removed document corresponding spceified external uuid</param>
        /// <param name="author">Author of the found document</param>
        /// <returns>If value is <see langword="true"/> then document was found and <paramref name="docId"/> is filled. 
        /// If value is <see langword="false"/> then document wasn't found and <paramref name="docId"/> is undefined</returns>
        public bool TryFindRemovedCad(string externalUuid, out int docId, out string author)
        {
            // A null uuid throws. A document that is not a Cad throws ArgumentException, while a
            // missing document simply returns false.
            if (externalUuid == null) throw new ArgumentNullException(nameof(externalUuid));

            Responce responce = null;
            try_transaction_rollback(dbc =>
            {
                responce = QueryDocumentAnyPathByExternalUuid(externalUuid);
                return ResultInfo.Ok;
            });

            // With no matching document, the out values are 0 and an empty author.
            if (responce == null)
            {
                docId = 0;
                author = string.Empty;
                return false;
            }

            if (responce.document_type == DocumentType.cad)
            {
                // A Cad counts as removed only when its path response has loc_id 0. Example:
                // loc_id 7 gives docId 0 and false, yet author is still filled in.
                docId = (responce.loc_id == 0) ? responce.id : 0;
            }
            else
            {
                throw new ArgumentException("Specified document is not a Cad document", nameof(externalUuid));
            }

            author = responce.author;
            return docId != 0;
        }

        /// <summary>
        /// Tries restore Cad document by its unique id
        /// </summary>
        /// <param name="externalUuid">Specifies which document to find</param>
        /// <param name="path">Path where cad located</param>
        /// <param name="modelName">model name</param>
        /// <param name="cad">Returns result if successed</param>
        /// <returns></returns>
        public bool TryRestoreCad(string externalUuid, List<string> path, string modelName, out Cad cad)
        {
            // Path must have at least one item, and the current revision must not be main. Each
            // violation throws instead of returning false.
            if (externalUuid == null) throw new ArgumentNullException(nameof(externalUuid));
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (path.Count == 0) throw new ArgumentException("Path should contain at least one item", nameof(path));
            if (CurrentProjectRevIsMain()) throw new InvalidOperationException("Current project revision should be \"viewer\" or \"import\"");
            
            cad = null;
            // Restoring applies only to a Cad that TryFindRemovedCad reports as removed. Otherwise
            // false is returned with cad null.
            if (!TryFindRemovedCad(externalUuid, out int docId, out _)) return false;

            var pathLocation = new vim.PathLocation() { items = path };
            if (modelName != null)
            {
                pathLocation.desc = new vim.ObjectDescripData { descriptions = new List<vim.EntryStringString> { new vim.EntryStringString { key = "Model Name", value = modelName } } };
            }

            // A new path content on the current revision is attached to the existing document id,
            // so the document keeps its identity and external uuid.
            var pathContent = new DocumentContent() { project_revision_id = currentProjectRev.id, type = DocumentContentType.path };
            var pathContentLocation = vim.PathLocation.SerializeToBytes(pathLocation);

            Responce responce = null;
            try_transaction_commit(dbc =>
            {
                pathContent.document_id = docId;
                Insert(dbc, pathContent, System.Guid.NewGuid().ToString("N"), pathContentLocation);

                responce = queryDocumentExistPath(docId);
                return ResultInfo.Ok;
            });

            // Success is judged by whether the stored path can be read back. A failed transaction
            // leaves responce null, so the result is false.
            cad = (responce != null) ? new Cad(this, responce) : null;
            return cad != null;
        }

        /// <summary>
        /// Cloud storage Content download cloud request
        /// </summary>
        /// <param name="link"></param>
        /// <param name="src"></param>
        /// <param name="timeout"></param>
        /// <param name="answer"></param>
        /// <param name="progress"></param>
        /// <param name="numAttemps"></param>
        public virtual void RequestContent(CDELink link, CDELink.FileDownloadSrc src, int timeout, Action<ResultInfo, string, CDEsCache.FileExt> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
        {
            // With no callback there is nothing to report. Otherwise the callback is invoked
            // synchronously with AccessDenied and null path and file data, and every other
            // argument is ignored. The method is virtual, so a derived type can supply a real
            // download.
            if (answer == null) return;
            answer.Invoke(new ResultInfo(Result.AccessDenied, "Not cloud project"), null, null);
        }

        /// <summary>
        /// Cloud storage Content download cloud request
        /// </summary>
        /// <param name="link"></param>
        /// <param name="src"></param>
        /// <param name="answer"></param>
        /// <param name="progress"></param>
        /// <param name="numAttemps"></param>
        public void RequestContent(CDELink link, CDELink.FileDownloadSrc src, Action<ResultInfo, string, CDEsCache.FileExt> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
        {
            // Forwards to the virtual overload with a timeout of 0.
            RequestContent(link, src, 0, answer, progress, numAttemps, priority, max_size);
        }
    }
}
