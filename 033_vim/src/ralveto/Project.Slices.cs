/*
 * Extends Project with revision lookup, scene and export settings, per-revision slice tables,
 * thumbnails, tracks and user-attribute export. A slice is a pair of SQLite tables holding the
 * newest DocumentContent and DocumentPartContent rows visible from one revision. Triggers keep
 * each slice in step with later writes to that revision. selectSliceDCName and selectSliceDPCName
 * choose between a slice and the full base tables, and revisionSlicesGC drops every slice except
 * the first viewer revision's. Thumbnail and track writes first copy streams to local files, then
 * record rows in a commit transaction, and share currentProjectRev, storage and the documents
 * cache.
 */
using amazon.lib;
using Microsoft.IO;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using ralveto.db;
using vim;
using ralveto.viewer;

namespace ralveto
{
    public partial class Project : IDisposable
    {
        /// <summary>
        /// Finds the first ProjectRev with this number and branch type. It returns null when no row
        /// matches.
        /// </summary>
        public ralveto.db.ProjectRev GetRevision(ralveto.db.ProjectBranchType branchType, int number)
        {
            ralveto.db.ProjectRev res = null;
            // The ResultInfo returned by the transaction is discarded. The caller only sees the
            // revision captured in res.
            try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
            {
                res = dbc.Table<ralveto.db.ProjectRev>().FirstOrDefault(row => (row.number == number && row.branch_type == branchType));
                return ResultInfo.Ok;
            });
            return res;
        }
        #region Settings
        /// <summary>
        /// Returns the point-cloud spacing from the editor scene settings.
        /// </summary>
        public float GetPointCloudDistance()
        {
            var settings = Prj5_EditorSceneSettings();
            if (settings?.LmSettings != null)
            {
                // PotreeMinSpacing takes precedence over PointCloudDistance. When the settings,
                // their LmSettings, or both values are missing, the result is 0.02f.
                if (settings.LmSettings.PotreeMinSpacing.HasValue)
                    return settings.LmSettings.PotreeMinSpacing.Value;
                if (settings.LmSettings.PointCloudDistance.HasValue)
                    return settings.LmSettings.PointCloudDistance.Value;
            }
            return 0.02f;
        }
        #endregion
        #region prj5
        /// <summary>
        /// Returns the stored export options of a CAD document, or fresh defaults for this project.
        /// </summary>
        public vim.PersistentExportOptions Prj5_GetPersistentExportOptions(string cadExternalUUid)
        {
            // Defaults are returned for an empty or null uuid, for a uuid with no CAD document,
            // and for a CAD document with no stored options.
            if (string.IsNullOrEmpty(cadExternalUUid))
                return PersistentExportOptions.CreateDefault(this);

            var cad = Prj5_GetCadExcludeHierarchy(cadExternalUUid);
            if (cad == null)
                return PersistentExportOptions.CreateDefault(this);

            // Apply(this) is called on stored options before they are returned. Defaults come from
            // CreateDefault(this) and are not passed through Apply here.
            var optionsModel = cad.GetModelsPersistentDataImportOnly(false).PersistentExportOptions;
            optionsModel?.Apply(this);
            return optionsModel ?? PersistentExportOptions.CreateDefault(this);
        }
        #endregion

        #region slices
        /// <summary>
        /// Slice table names join a prefix and the revision id: revision 42 gets SliceDC42 and
        /// SliceDPC42. Trigger names and revisionSlicesGC rebuild and parse these same strings, so
        /// the formats must stay in step.
        /// </summary>
        private static string revisionSliceDCName(int id)
        {
            return string.Format("SliceDC{0}", id);
        }
        private static string revisionSliceDCName(ralveto.db.ProjectRev revision)
        {
            return revisionSliceDCName(revision.id);
        }
        private static string revisionSliceDPCName(int id)
        {
            return string.Format("SliceDPC{0}", id);
        }
        private static string revisionSliceDPCName(ralveto.db.ProjectRev revision)
        {
            return revisionSliceDPCName(revision.id);
        }
        #region revisionSlice Data import
        //return false if this is import
        protected bool revisionSliceCreate(SQLite.SQLiteConnection dbc, ralveto.db.ProjectRev revision)
        {
            // Any earlier slice for this revision is removed first, so a rebuild always starts
            // with no tables or triggers. The method returns false, leaving no slice, for a local
            // project or when no base revision exists, and returns true after both tables and all
            // eight triggers are built.
            revisionSliceDrop(dbc, revision); //on error

            if (IsLocal) //preview data import
                return false;

            using (new Utils.LogStopwatch(string.Format("revisionSliceCreate {0} {1}", revision.branch_type, revision.id), null, true, false, 10))
            {
                // A main revision is its own base. Any other branch looks for a revision with the
                // same number on a lower branch type.
                ralveto.db.ProjectRev base_revision = revision;
                if (revision.branch_type != ralveto.db.ProjectBranchType.main)
                {
                    base_revision = null;
                    int base_branch_type = (int)revision.branch_type;
                    // The search steps the branch type down one at a time and stops at the first
                    // match. Example: branch type 3, number 7 tries type 2 number 7, then type 1,
                    // then type 0.
                    while ((base_revision == null) && (base_branch_type > 0))
                    {
                        --base_branch_type;
                        base_revision = dbc.Table<ralveto.db.ProjectRev>().FirstOrDefault(
                            row =>
                            (int)row.branch_type == base_branch_type &&
                            row.number == revision.number
                            );
                    }
                }
                // When no base revision is found, the method ends after the drop above and no
                // slice exists.
                if (base_revision == null)
                    return false;

                // Both slice tables use the same six columns, in this order, as the rows copied
                // from DocumentContent and DocumentPartContent. The SELECT * copies further down
                // need the base tables to match this column count and order.
                dbc.Execute("CREATE TABLE " + revisionSliceDCName(revision) +
                    " ('id' integer primary key, 'document_id' integer, 'type' integer, 'sub_type' integer, 'project_revision_id' integer, 'loc_id' integer)");
                dbc.Execute("CREATE TABLE " + revisionSliceDPCName(revision) +
                    " ('id' integer primary key, 'document_part_id' integer, 'type' integer, 'sub_type' integer, 'project_revision_id' integer, 'loc_id' integer)");
                // On every branch except import, content rows whose loc_id is 0 are left out of
                // the slice. On the import branch they are kept.
                var notImport = revision.branch_type != ProjectBranchType.import ? "AND dc.loc_id != 0 " : "";

                // Subquery maxres scores each (document_id, type) by the highest number +
                // branch_type among its rows whose revision is visible from the base. A revision
                // is visible when its branch type is at most query_branch_type(base) or it is the
                // base itself, and its number is at most the base number. The outer query keeps
                // the rows whose revision reaches that score. Example: with base number 5, a
                // document type stored at numbers 3 and 5 on branch 0 scores 3 and 5, so only the
                // number-5 row is copied.
                dbc.Execute("INSERT INTO " + revisionSliceDCName(revision) +
                    " SELECT dc.id as id, dc.document_id as document_id, dc.type as type, dc.sub_type as sub_type," +
                    " dc.project_revision_id as project_revision_id, dc.loc_id as loc_id FROM DocumentContent dc," +
                    " (SELECT max(Tpr.number + Tpr.branch_type) as number, Tdc.document_id as dc_document_id, Tdc.type as dc_type FROM DocumentContent Tdc" +
                    " INNER JOIN Document Td ON Tdc.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id "
                    + string.Format("WHERE (Tpr.branch_type <= {0} OR Tpr.id == {1}) AND Tpr.number <= {2} ", (int)query_branch_type(base_revision), base_revision.id, base_revision.number)
                    + "GROUP BY Tdc.document_id, Tdc.type) maxres INNER JOIN Document d ON dc.document_id == d.id INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id "
                    + string.Format("WHERE (pr.branch_type <= {0} OR pr.id == {1}) AND pr.number <= {2} {3}", (int)query_branch_type(base_revision), base_revision.id, base_revision.number, notImport)
                    + "AND (pr.number + pr.branch_type) = maxres.number AND dc.document_id = maxres.dc_document_id AND dc.type = maxres.dc_type"
                    );

                // A non-main revision also gets every row written directly under its own id, on
                // top of the base view.
                if (revision.branch_type != ProjectBranchType.main) //last data
                    dbc.Execute(string.Format("INSERT INTO {0} SELECT * FROM DocumentContent dc WHERE dc.project_revision_id == {1}", revisionSliceDCName(revision), revision.id));


                notImport = revision.branch_type != ProjectBranchType.import ? "AND dpc.loc_id != 0 " : "";

                // Builds the same newest-per-key view for DocumentPartContent, keyed by
                // (document_part_id, type).
                dbc.Execute("INSERT INTO " + revisionSliceDPCName(revision) +
                    " SELECT dpc.id as id, dpc.document_part_id as document_part_id, dpc.type as type, dpc.sub_type as sub_type," +
                    " dpc.project_revision_id as project_revision_id, dpc.loc_id as loc_id FROM DocumentPartContent dpc," +
                    " (SELECT max(Tpr.number + Tpr.branch_type) as number, Tdpc.document_part_id as dpc_document_part_id, Tdpc.type as dpc_type FROM DocumentPartContent Tdpc" +
                    " INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id "
                    + string.Format("WHERE (Tpr.branch_type <= {0} OR Tpr.id == {1}) AND Tpr.number <= {2} ", (int)query_branch_type(base_revision), base_revision.id, base_revision.number)
                    + "GROUP BY Tdpc.document_part_id, Tdpc.type) maxres INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id "
                    + string.Format("WHERE (pr.branch_type <= {0} OR pr.id == {1}) AND pr.number <= {2} {3}", (int)query_branch_type(base_revision), base_revision.id, base_revision.number, notImport)
                    + "AND (pr.number + pr.branch_type) = maxres.number AND dpc.document_part_id = maxres.dpc_document_part_id AND dpc.type = maxres.dpc_type"
                    );

                // Copies the DocumentPartContent rows written under this revision's own id, for
                // non-main revisions only.
                if (revision.branch_type != ProjectBranchType.main) //last data
                    dbc.Execute(string.Format("INSERT INTO {0} SELECT * FROM DocumentPartContent dpc WHERE dpc.project_revision_id == {1}", revisionSliceDPCName(revision), revision.id));



                //triggers added after to prevent clean slice data
                dbc.Execute(string.Format("CREATE TRIGGER TIns{2} AFTER INSERT ON DocumentContent WHEN new.project_revision_id == {0} BEGIN INSERT INTO {2} (id, document_id," +
                    " type, sub_type, project_revision_id, loc_id) VALUES (new.id, new.document_id, new.type, new.sub_type, new.project_revision_id, new.loc_id); END", revision.id, revision.id, revisionSliceDCName(revision)));

                // Fires when an update moves a row into this revision, so the moved row is
                // inserted into the slice. Trigger names are the action prefix plus the slice
                // table name, for example TInsSliceDC42.
                dbc.Execute(string.Format("CREATE TRIGGER TUpIns{2} AFTER UPDATE ON DocumentContent WHEN old.project_revision_id != new.project_revision_id AND new.project_revision_id == {0} BEGIN INSERT INTO {2} (id, document_id," +
                    " type, sub_type, project_revision_id, loc_id) VALUES (new.id, new.document_id, new.type, new.sub_type, new.project_revision_id, new.loc_id); END", revision.id, revision.id, revisionSliceDCName(revision)));

                // Fires when an update leaves a row in this revision, and copies the new field
                // values onto the slice row with the same id.
                dbc.Execute(string.Format("CREATE TRIGGER TUp{2} AFTER UPDATE ON DocumentContent WHEN old.project_revision_id == new.project_revision_id AND new.project_revision_id == {0} BEGIN UPDATE {2} SET document_id=new.document_id," +
                    " type=new.type, sub_type=new.sub_type, project_revision_id=new.project_revision_id, loc_id=new.loc_id WHERE id==new.id; END", revision.id, revision.id, revisionSliceDCName(revision)));

                // Removes the slice row when a DocumentContent row of this revision is deleted.
                dbc.Execute(string.Format("CREATE TRIGGER TDel{2} AFTER DELETE ON DocumentContent WHEN old.project_revision_id == {0} BEGIN DELETE FROM {2} WHERE id==old.id; END", revision.id, revision.id, revisionSliceDCName(revision)));


                // Sets up the same four triggers on DocumentPartContent, feeding the SliceDPC
                // table.
                dbc.Execute(string.Format("CREATE TRIGGER TIns{2} AFTER INSERT ON DocumentPartContent WHEN new.project_revision_id == {0} BEGIN INSERT INTO {2} (id, document_part_id," +
                    " type, sub_type, project_revision_id, loc_id) VALUES (new.id, new.document_part_id, new.type, new.sub_type, new.project_revision_id, new.loc_id); END", revision.id, revision.id, revisionSliceDPCName(revision)));

                dbc.Execute(string.Format("CREATE TRIGGER TUpIns{2} AFTER UPDATE ON DocumentPartContent WHEN old.project_revision_id != new.project_revision_id AND new.project_revision_id == {0} BEGIN INSERT INTO {2} (id, document_part_id," +
                    " type, sub_type, project_revision_id, loc_id) VALUES (new.id, new.document_part_id, new.type, new.sub_type, new.project_revision_id, new.loc_id); END", revision.id, revision.id, revisionSliceDPCName(revision)));

                dbc.Execute(string.Format("CREATE TRIGGER TUp{2} AFTER UPDATE ON DocumentPartContent WHEN old.project_revision_id == new.project_revision_id AND new.project_revision_id == {0} BEGIN UPDATE {2} SET document_part_id=new.document_part_id," +
                    " type=new.type, sub_type=new.sub_type, project_revision_id=new.project_revision_id, loc_id=new.loc_id WHERE id==new.id; END", revision.id, revision.id, revisionSliceDPCName(revision)));

                dbc.Execute(string.Format("CREATE TRIGGER TDel{2} AFTER DELETE ON DocumentPartContent WHEN old.project_revision_id == {0} BEGIN DELETE FROM {2} WHERE id==old.id; END", revision.id, revision.id, revisionSliceDPCName(revision)));
            }
            return true;
        }
        /// <summary>
        /// Drops all eight triggers, then both tables. Every statement uses IF EXISTS, so a partly
        /// built or missing slice is fine. The triggers belong to DocumentContent and
        /// DocumentPartContent, so dropping the slice tables alone would leave them in place.
        /// </summary>
        private void revisionSliceDrop(SQLite.SQLiteConnection dbc, int revision_id)
        {
            dbc.Execute("DROP TRIGGER IF EXISTS TIns" + revisionSliceDCName(revision_id));
            dbc.Execute("DROP TRIGGER IF EXISTS TUpIns" + revisionSliceDCName(revision_id));
            dbc.Execute("DROP TRIGGER IF EXISTS TUp" + revisionSliceDCName(revision_id));
            dbc.Execute("DROP TRIGGER IF EXISTS TDel" + revisionSliceDCName(revision_id));

            dbc.Execute("DROP TRIGGER IF EXISTS TIns" + revisionSliceDPCName(revision_id));
            dbc.Execute("DROP TRIGGER IF EXISTS TUpIns" + revisionSliceDPCName(revision_id));
            dbc.Execute("DROP TRIGGER IF EXISTS TUp" + revisionSliceDPCName(revision_id));
            dbc.Execute("DROP TRIGGER IF EXISTS TDel" + revisionSliceDPCName(revision_id));

            dbc.Execute("DROP TABLE IF EXISTS " + revisionSliceDCName(revision_id));
            dbc.Execute("DROP TABLE IF EXISTS " + revisionSliceDPCName(revision_id));
        }
        /// <summary>
        /// Whether a slice exists is judged only by its SliceDC table. The drop is skipped when
        /// that table is absent.
        /// </summary>
        protected void revisionSliceDrop(SQLite.SQLiteConnection dbc, ralveto.db.ProjectRev revision)
        {
            if (!isRevisionSliceExist(dbc, revision))
                return;

            using (new Utils.LogStopwatch(string.Format("revisionSliceDrop {0} {1}", revision.branch_type, revision.id), null, true, false, 10))
                revisionSliceDrop(dbc, revision.id);
        }
        /// <summary>
        /// A null revision counts as having no slice. The query aliases the table name to author so
        /// the existing Responce type can carry it.
        /// </summary>
        private bool isRevisionSliceExist(SQLite.SQLiteConnection dbc, ralveto.db.ProjectRev revision)
        {
            if (revision == null)
                return false;
            var rExists = dbc.Query<Responce>("SELECT name AS author FROM sqlite_master WHERE type='table' AND name=?", revisionSliceDCName(revision));
            return rExists != null && rExists.Count > 0;
        }
        /// <summary>
        /// Picks the table to read document content from for a revision. Its own slice comes first.
        /// For a main revision with no slice, the slice of the viewer revision with the same number
        /// is tried. Otherwise the full DocumentContent table is returned.
        /// </summary>
        private string selectSliceDCName(SQLite.SQLiteConnection dbc, ralveto.db.ProjectRev revision)
        {
            var resName = revisionSliceDCName(revision);
            var rExists = dbc.Query<Responce>("SELECT name AS author FROM sqlite_master WHERE type='table' AND name=?", resName);
            if (rExists != null && rExists.Count > 0)
                return resName;
            if (revision.branch_type == ralveto.db.ProjectBranchType.main)
            {
                // The recursive call takes the viewer revision through the same check. If that
                // revision has no slice either, the result is again DocumentContent.
                var viewerRev = dbc.Table<ralveto.db.ProjectRev>().FirstOrDefault(row => row.branch_type == ralveto.db.ProjectBranchType.viewer && row.number == revision.number);
                if (viewerRev != null)
                    return selectSliceDCName(dbc, viewerRev);
            }
            return "DocumentContent";
        }
        /// <summary>
        /// Same selection as selectSliceDCName, for document parts. The fallback is the full
        /// DocumentPartContent table.
        /// </summary>
        private string selectSliceDPCName(SQLite.SQLiteConnection dbc, ralveto.db.ProjectRev revision)
        {
            var resName = revisionSliceDPCName(revision);
            var rExists = dbc.Query<Responce>("SELECT name AS author FROM sqlite_master WHERE type='table' AND name=?", resName);
            if (rExists != null && rExists.Count > 0)
                return resName;
            if (revision.branch_type == ralveto.db.ProjectBranchType.main)
            {
                var viewerRev = dbc.Table<ralveto.db.ProjectRev>().FirstOrDefault(row => row.branch_type == ralveto.db.ProjectBranchType.viewer && row.number == revision.number);
                if (viewerRev != null)
                    return selectSliceDPCName(dbc, viewerRev);
            }
            return "DocumentPartContent";
        }
        /// <summary>
        /// Drops every slice except the one belonging to the first viewer-branch revision found.
        /// When no viewer revision exists, curRevSlice stays empty and every slice is dropped.
        /// </summary>
        private void revisionSlicesGC(SQLite.SQLiteConnection dbc)
        {
            var curRev = dbc.Table<ralveto.db.ProjectRev>().FirstOrDefault(row => row.branch_type == ralveto.db.ProjectBranchType.viewer);
            var curRevSlice = "";
            if (curRev != null)
                curRevSlice = revisionSliceDCName(curRev);

            var rLst = dbc.Query<Responce>("SELECT name AS author FROM sqlite_master WHERE type='table'");
            foreach (var i in rLst)
            {
                // SliceDPC tables do not match the SliceDC prefix. They are removed through
                // revisionSliceDrop along with the SliceDC table of the same id.
                if (i.author.StartsWith("SliceDC") && i.author != curRevSlice)
                {
                    var revIdStr = i.author.Substring("SliceDC".Length);
                    int revId;
                    // A name whose suffix does not parse as an int, such as SliceDCx, is left
                    // alone.
                    if (Int32.TryParse(revIdStr, out revId))
                    {
                        using (new Utils.LogStopwatch(string.Format("revisionSliceDrop {0}", revId), null, true, false, 10))
                            revisionSliceDrop(dbc, revId);
                    }
                }
            }
        }
        #endregion
        #endregion
        #region thumb
        /// <summary>
        /// Returns null unless storage is a FolderStorage and a thumb content entry with a location
        /// exists.
        /// </summary>
        public Trumb Prj4_GetTrumb()
        {
            var fst = storage as FolderStorage;
            if (fst == null)
                return null;

            var response = queryContent(ContentType.thumb);
            if (response == null || response.location == null)
                return null; //return empty trumb;

            return new Trumb(this, response);
        }
        /// <summary>
        /// Stores a new thumbnail image. The stream is written to the local preview path first.
        /// Then, inside a commit transaction, the thumb content row of the current revision is
        /// updated or a new one is inserted.
        /// </summary>
        public ResultInfo Prj4_UpdateTrumb(Stream small_stream, string contentType, bool dispose_stream = true)
        {
            // A null stream is rejected before anything else. A main current revision is rejected
            // next with SQLError, before any file is written.
            if (small_stream == null)
                return new ResultInfo(Result.WrongParameters, null, null);

            if (CurrentProjectRevIsMain())
                return new ResultInfo(Result.SQLError);

            var content = new ralveto.db.Content()
            {
                project_revision_id = currentProjectRev.id,
                content_type = ralveto.db.ContentType.thumb
            };

            // The file name is 32 hex digits from a new Guid. Only the exact string image/jpeg
            // gets ScreenshotExtension; every other content type gets .png.
            var content_uuid = Guid.NewGuid().ToString("N");
            var content_file = String.Equals("image/jpeg", contentType) ?
                content_uuid + Project.ScreenshotExtension : content_uuid + ".png"; //.jpg/.png

            // The location holds exactly one item, whose file_name is the chosen file. The same
            // bytes are later stored in the database row.
            var content_location = vim.ItemsLocation.SerializeToBytes(new vim.ItemsLocation()
            {
                items = vim.ItemLocation.CreateEmptyList(1)
            }.Also(il => il.items[0].file_name = content_file));
            // This Responce is only built so Trumb can work out the local file path before any row
            // exists.
            var response = new ralveto.db.Responce()
            {
                location = content_location,
                branch_folder = currentProjectRev.branch_folder
            };
            var trumb = new Trumb(this, response);

            try
            {
                var cacheFile = trumb.FullLocalPath(ContentSubtype.Preview);
                // The size limit of 67108864 bytes (64 MiB) is checked before the file is created.
                // The stream is still disposed when dispose_stream is set.
                if (small_stream.Length > 67108864L)
                {
                    if (dispose_stream)
                        small_stream.Dispose();

                    return new ResultInfo(Result.WrongParameters, string.Format("Max upload size = {0}", 67108864), null);
                }

                Utils.EnsureDirectory(cacheFile);
                // Position is reset so the whole stream is copied even if the caller already read
                // from it. A stream that cannot seek throws here, which the catch turns into
                // UnexpectedError.
                small_stream.Position = 0;
                using (var file = File.Create(cacheFile))
                {
                    small_stream.CopyTo(file);
                }

                if (dispose_stream)
                    small_stream.Dispose();
            }
            catch (Exception exc)
            {
                Log.Write(exc.ToString());
                // Removes a partly written file. Any failure while deleting is ignored.
                try { File.Delete(trumb.FullLocalPath(ContentSubtype.Preview)); }
                catch { }
                return new ResultInfo(Result.UnexpectedError, exc.Message, null);
            }

            var dbok = this.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
            {
                // The counts cover DocumentContent rows of every revision. If any model or vimx
                // content exists, the transaction returns Ok without recording anything, and the
                // written file stays on disk.
                var countModels = dbc.ExecuteScalar<int>("SELECT count(*) FROM DocumentContent WHERE type = ?", (int)DocumentContentType.model);
                var countVimxs = dbc.ExecuteScalar<int>("SELECT count(*) FROM DocumentContent WHERE type = ?", (int)DocumentContentType.vimx);
                // if there is at least cad - we don't update trumb url
                if (countModels > 0 || countVimxs > 0)
                {
                    return ResultInfo.Ok;
                }
                amazon.lib.ResultInfo content_ok;
                var r = queryContent(ContentType.thumb);
                if (r != null && r.location != null)
                {
                    var c = dbc.Find<db.Content>(r.content_id);

                    // A thumb row that already belongs to the current revision gets its location
                    // updated in place. A row from another revision is left untouched, and a new
                    // row is inserted for the current revision.
                    if (c.project_revision_id == currentProjectRev.id)
                    {
                        Update(dbc, c, content_location); content_ok = ResultInfo.Ok;
                        return content_ok;
                    }
                }
                Insert(dbc, content, content_uuid, content_location); content_ok = ResultInfo.Ok;
                return content_ok;
            });

            // Runs after the transaction, whether it committed, failed or skipped the row.
            this.do_viewer_branch_changed(true);
            return dbok;
        }
        /// <summary>
        /// Stores the URL as the thumb_url project parameter and returns the result of ParamSet.
        /// </summary>
        public ResultInfo Prj4_UpdateTrumbUrl(string url)
        {
            var info = ParamSet(ProjectParamType.thumb_url, url);
            return info;
        }
        /// <summary>
        /// Chooses a thumbnail source in this order: a local preview file owned by the current
        /// revision, then the stored URL, then a local file from another revision. Example: with an
        /// older revision's file on disk and a URL set, the URL is returned. Non-folder storage
        /// returns null.
        /// </summary>
        public string Prj4_GetTrumbUrlOrFilePath()
        {
            var fst = storage as FolderStorage;
            if (fst == null)
                return null;

            string filePath = null;
            var trumb = Prj4_GetTrumb();
            if (trumb != null &&
                trumb.IsLocalExist(ContentSubtype.Preview)
                )
            {
                filePath = trumb.FullLocalPath(ContentSubtype.Preview);
                if (trumb.revision_id == currentProjectRev.id)
                    return filePath;
            }
            var url = ParamAsString(ProjectParamType.thumb_url);
            if (!string.IsNullOrEmpty(url))
                return url;
            return filePath;
        }
        #endregion
        #region track
        /// <summary>
        /// Lists the track documents that have a path. A cached entry is reused. Otherwise a Track
        /// is built and kept, and cached, only when a body location exists; tracks without a body
        /// are left out.
        /// </summary>
        public List<Track> GetTracks()
        {
            List<Track> lst = new List<Track>();

            var res = try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
            {
                var trackInfos = queryDocumentsExistPath(DocumentType.track);
                if (trackInfos != null)
                {
                    foreach (var ti in trackInfos)
                    {
                        var cacheDoc = documentsCacheGet(ti.external_uuid);
                        if (cacheDoc != null)
                        {
                            lst.Add(cacheDoc as Track);
                            continue;
                        }
                        var track = new Track(this, ti);
                        var body = queryDocumentExistLocation(track.id, DocumentContentType.body);
                        if (body != null)
                        {
                            track.body_responce = body;
                            lst.Add(track);
                            documentsCacheAdd(ti.external_uuid, track, false);
                        }
                    }
                }
                return ResultInfo.Ok;
            });
            return lst;
        }
        /// <summary>
        /// With no revision given, the current revision is used and the documents cache is read and
        /// filled. An explicit revision skips the cache both ways, so tracks from other revisions
        /// are never cached.
        /// </summary>
        public Track Prj4_GetTrack(string external_uuid, ProjectRev revision = null)
        {
            var rev = currentProjectRev;

            if (revision == null)
            {
                var cacheDoc = documentsCacheGet(external_uuid);
                if (cacheDoc != null)
                {
                    return cacheDoc as Track;
                }
            }
            else
            {
                rev = revision;
            }

            Track track = null;
            var res = try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
            {
                var trackInfo = queryDocumentExistPathExternal(external_uuid, rev);
                if (trackInfo == null)
                    return ResultInfo.Ok;

                track = new Track(this, trackInfo);

                // A track whose document exists but has no body location is returned as null.
                var body = queryDocumentExistLocation(track.id, DocumentContentType.body, rev);
                if (body != null)
                {
                    track.body_responce = body;

                    if (revision == null)
                        documentsCacheAdd(external_uuid, track, false);
                }
                else
                {
                    track = null;
                }

                return ResultInfo.Ok;
            });
            return track;
        }
        /// <summary>
        /// Adds a track document. The streams are written to local files first, then the document,
        /// path and body rows are inserted in one commit. It returns false on invalid input, a main
        /// current revision, a file error or a failed commit.
        /// </summary>
        public bool Prj4_AddTrack(string title, MemoryStream stream, MemoryStream small_stream, MemoryStream sound_stream)
        {
            if (string.IsNullOrEmpty(title))
                return false;

            if (stream == null || small_stream == null)
                return false;

            string firstFrame;
            // The duration and first frame are read from the stream before the main-revision
            // check. The stream position is reset before it is copied.
            var duration_ms = tryGetTrackDuration(stream, out firstFrame);

            if (CurrentProjectRevIsMain())
                return false;

            // Two separate Guids are made. external_uuid is also the documents cache key used
            // after the commit.
            var doc = new ralveto.db.Document()
            {
                uuid = Guid.NewGuid().ToString("N"),
                external_uuid = Guid.NewGuid().ToString("N"),
                type = ralveto.db.DocumentType.track,
                created_project_revision_id = currentProjectRev.id
            };

            var path_content = new ralveto.db.DocumentContent()
            {
                project_revision_id = currentProjectRev.id,
                type = ralveto.db.DocumentContentType.path,
            };
            // The path content stores the title as its only item.
            var path_content_location = vim.PathLocation.SerializeToBytes(new vim.PathLocation()
            {
                items = new List<string>(1) { title },
            });

            var body_content = new ralveto.db.DocumentContent()
            {
                project_revision_id = currentProjectRev.id,
                type = ralveto.db.DocumentContentType.body,
            };

            // body_content_uuid is used both as the file name in the location and as the uuid of
            // the body row inserted later.
            var body_content_uuid = Guid.NewGuid().ToString("N");
            var body_content_location = vim.TrackLocation.SerializeToBytes(new vim.TrackLocation()
            {
                file_name = body_content_uuid,
                durationMS = duration_ms,
                firstFrame = firstFrame,
                items = vim.ItemLocation.CreateEmptyList(sound_stream == null ? 2 : 3)
            });
            var response = new ralveto.db.Responce()
            {
                location = body_content_location,
                branch_folder = currentProjectRev.branch_folder
            };
            // TrackContent only works out file paths from the Responce. All files are written
            // before any database row exists.
            var trackContent = new TrackContent(this, response);

            try
            {
                var file = trackContent.FullLocalPath(ContentSubtype.Track);
                Utils.EnsureDirectory(file);
                // Each stream is disposed by its using block, including on success. Callers cannot
                // reuse the streams after this call.
                using (stream)
                {
                    stream.Position = 0;
                    using (var f = File.Create(file))
                    {
                        stream.CopyTo(f);
                    }
                }

                //preview
                file = trackContent.FullLocalPath(ContentSubtype.Preview);
                Utils.EnsureDirectory(file);

                using (small_stream)
                {
                    small_stream.Position = 0;
                    using (var f = File.Create(file))
                    {
                        small_stream.CopyTo(f);
                    }
                }

                if (sound_stream != null)
                {
                    file = trackContent.FullLocalPath(ContentSubtype.Sound);
                    Utils.EnsureDirectory(file);
                    using (sound_stream)
                    {
                        sound_stream.Position = 0;
                        using (var f = File.Create(file))
                        {
                            sound_stream.CopyTo(f);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Write(exc.ToString());
                // Deletes every file that may have been written, ignoring errors, and returns
                // false without touching the database.
                try { File.Delete(trackContent.FullLocalPath(ContentSubtype.Track)); }
                catch { }
                try { File.Delete(trackContent.FullLocalPath(ContentSubtype.Preview)); }
                catch { }
                if (sound_stream != null)
                {
                    try { File.Delete(trackContent.FullLocalPath(ContentSubtype.Sound)); }
                    catch { }
                }
                return false;
            }

            Track track = null;

            var r = this.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
            {
                // The document row is inserted first because the content rows need the doc.id
                // assigned by that insert.
                dbc.Insert(doc);
                path_content.document_id = doc.id;
                Insert(dbc, path_content, Guid.NewGuid().ToString("N"), path_content_location);
                body_content.document_id = doc.id;
                Insert(dbc, body_content, body_content_uuid, body_content_location);

                // Reads the new rows back inside the same transaction to build the Track that is
                // then cached.
                var tInfo = queryDocumentExistPath(doc.id);
                track = new Track(this, tInfo);
                var body = queryDocumentExistLocation(track.id, DocumentContentType.body);
                track.body_responce = body;
                return ResultInfo.Ok;
            });
            // track stays null if the lambda did not reach the end, and then nothing is cached.
            if (track != null)
                documentsCacheAdd(doc.external_uuid, track, true);

            return r.IsOk;
        }
        #endregion

        /// <summary>
        /// Writes all user attribute values from dbConnection to filename as an
        /// ExportUserAttributesFile, version 1.0. A null value set returns DBError naming the
        /// document's external uuid. Any exception becomes a ResultInfo with a fixed message.
        /// </summary>
        public ResultInfo ExportUserPropertiesToLocalFiles(Document document, Props5.DBConnection dbConnection, string filename)
        {
            try
            {
                var dict = dbConnection.GetAllUserAttribValues();
                if (dict == null)
                {
                    var error = $"Unable to get user attribute values for document with UUID {document.external_uuid}";
                    return new ResultInfo(Result.DBError, error);
                }
                // When filename has no directory part, dir is empty, no directory is created and
                // the file is written relative to the working directory.
                var dir = Path.GetDirectoryName(filename);
                if (!String.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var data = new vim.ExportUserAttributesFile
                {
                    Ident = ExportFileIdent,
                    VersionMajor = 1,
                    VersionMinor = 0,
                    DocumentId = document.id,
                    DocumentUuid = document.external_uuid,
                    ProjectName = this.Name,
                    ProjectPath = this.ProjectPath,
                    Attribs = ExportUserAttributesFileExtensions.GetAttributesDto(dict).ToList(),
                    Values = ExportUserAttributesFileExtensions.GetValuesCollectionDTO(dict).ToList()
                };

                // FileMode.Create replaces any existing file at this path.
                using (var fs = File.Open(filename, FileMode.Create))
                {
                    vim.ExportUserAttributesFile.Serialize(fs, data);
                }
                return ResultInfo.Ok;
            }
            catch (Exception exc)
            {
                return ResultInfo.FromException(exc, "Something went wrong on properties exporting.");
            }
        }

    } //Project
} //vib
