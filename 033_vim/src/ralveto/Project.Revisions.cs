/*
 * Part of the Project class that picks which project revision is current and reads document-part
 * content as seen from a given revision. The listing queries rebuild each part's state by taking,
 * per part and content type, the row from the newest revision visible from the target revision.
 * That target defaults to currentProjectRev, and reading it may itself run a selection. The
 * selection methods set _currentProjectRev inside a database transaction, make sure a revision
 * slice exists for it, and then copy its version and number into localParams. Project creation and
 * upload write the title, storage folder and licence flags as project parameters in one committed
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ralveto;
using ralveto.db;
using amazon;
using amazon.lib;
using SQLite;
using LitJson;

namespace ralveto
{
	public partial class Project : IDisposable
	{
        //------ Listing of objects ------

        private List<Responce> queryDocumentPartsContents(ProjectRev projectRev = null)
        {
            // Runs inside query_try; when no revision is given or current, the lambda returns
            // null. The maxres subquery finds, for each part and content type (markups excluded),
            // the largest number+branch_type among visible revisions: branch_type not above the
            // value query_branch_type returns, or the revision itself, and number not above the
            // target's. The outer query keeps only the slice rows that hit that maximum. Example:
            // part 7 has path rows in revisions whose sums are 3 and 5, and both are visible, so
            // only the row with sum 5 is returned.
            return query_try(dbc => {
                if (projectRev == null) projectRev = this.currentProjectRev;
                if (projectRev == null) return null;
                // The slice table name is concatenated into the SQL text rather than bound. The ?
                // parameters are bound in order, so the argument list repeats the branch type, id
                // and number once for the subquery and once for the outer WHERE.
                var dpc_slice_name = selectSliceDPCName(dbc, projectRev);
                var list = dbc.Query<Responce>("SELECT " + 
                    "(pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, " +
                    "d.id AS id, d.external_uuid AS external_uuid, dp.id AS part_id, dp.external_uuid as part_external_uuid, " +
                    "dp.created_project_revision_id AS created_project_revision_id, dpc.id AS content_id, dpc.loc_id AS loc_id, " +
                    "l.location AS location, dpc.type AS content_type, dpc.sub_type AS sub_type " +
                    "FROM " + dpc_slice_name + " dpc, (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id, "+
                        "Tdpc.type as dpc_type " +
                        "FROM " + dpc_slice_name + " Tdpc INNER JOIN DocumentPart Tdp ON " +
                        "Tdpc.document_part_id == Tdp.id INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
                        "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tdpc.type != "+((int)(DocumentContentType.markups))+" " +
                        "GROUP BY Tdp.id, Tdpc.type) maxres INNER JOIN DocumentPart dp ON " +
                    "dpc.document_part_id == dp.id INNER JOIN Document d ON dp.document_id == d.id INNER JOIN ProjectRev pr " +
                    "ON dpc.project_revision_id == pr.id INNER JOIN Location l ON dpc.loc_id == l.id " +
                    "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dpc.type != "+((int)(DocumentContentType.markups))+" " +
                    "AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id AND dpc.type == maxres.dpc_type",
                    query_branch_type(projectRev), projectRev.id, projectRev.number,
                    query_branch_type(projectRev), projectRev.id, projectRev.number);
                // Marks each returned row as a document-part row.
                if (list != null) foreach(var row in list) {
                    row.isPart = true;
                }
                return list;
            });
        }

        /// <summary>
        /// Same newest-visible-row selection as queryDocumentPartsContents, but both the subquery
        /// and the outer query are narrowed to one document. That is why doc_id appears twice in
        /// the bound arguments, at the end of each group of four.
        /// </summary>
        private List<Responce> queryDocumentPartsContentsByDocId(int doc_id, ProjectRev projectRev = null)
        {
            return query_try(dbc => {
                if (projectRev == null) projectRev = this.currentProjectRev;
                if (projectRev == null) return null;
                var dpc_slice_name = selectSliceDPCName(dbc, projectRev);
                var list = dbc.Query<Responce>("SELECT " + 
                    "(pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, " +
                    "d.id AS id, d.external_uuid AS external_uuid, dp.id AS part_id, dp.external_uuid as part_external_uuid, " +
                    "dp.created_project_revision_id AS created_project_revision_id, dpc.id AS content_id, dpc.loc_id AS loc_id, " +
                    "l.location AS location, dpc.type AS content_type, dpc.sub_type AS sub_type " +
                    "FROM " + dpc_slice_name + " dpc, (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id, "+
                        "Tdpc.type as dpc_type " +
                        "FROM " + dpc_slice_name + " Tdpc INNER JOIN DocumentPart Tdp ON " +
                        "Tdpc.document_part_id == Tdp.id INNER JOIN Document Td ON Tdp.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
                        "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.id == ? AND Tdpc.type != "+((int)(DocumentContentType.markups))+" " +
                        "GROUP BY Tdp.id, Tdpc.type) maxres INNER JOIN DocumentPart dp ON " +
                    "dpc.document_part_id == dp.id INNER JOIN Document d ON dp.document_id == d.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id INNER JOIN Location l ON dpc.loc_id == l.id " +
                    "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.id == ? AND dpc.type != "+((int)(DocumentContentType.markups))+" " +
                    "AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id AND dpc.type == maxres.dpc_type",
                    query_branch_type(projectRev), projectRev.id, projectRev.number, doc_id, query_branch_type(projectRev), projectRev.id, projectRev.number, doc_id);
                if (list != null) foreach(var row in list) {
                    row.isPart = true;
                }
                return list;
            });
        }

        /// <summary>
        /// Finds the newest visible path-type row for the part with this external uuid. The content
        /// type is fixed, so maxres groups by part only. A second ProjectRev join (prc) on
        /// created_project_revision_id supplies the author and creation time of the revision in
        /// which the part was created, not of the revision holding the content. The rows are
        /// reduced to one result by selectLastRevision.
        /// </summary>
        private Responce queryDocumentPartExistPathExternal(string part_external_uuid, ProjectRev projectRev = null)
        {
            return query_try(dbc => {
                if (projectRev == null) projectRev = this.currentProjectRev;
                if (projectRev == null) return null;
                var dpc_slice_name = selectSliceDPCName(dbc, projectRev);
                var list = dbc.Query<Responce>("SELECT " + 
                    "(pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, prc.author AS author, prc.created AS created, " +
                    "d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, dpc.id AS content_id, " +
                    "dpc.loc_id AS loc_id, l.location AS location, dpc.sub_type AS sub_type  " +
                    "FROM " + dpc_slice_name + " dpc, (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id " +
                        "FROM " + dpc_slice_name + " Tdpc INNER JOIN DocumentPart Tdp ON " +
                        "Tdpc.document_part_id == Tdp.id INNER JOIN Document Td ON Tdp.document_id == Td.id INNER JOIN ProjectRev Tpr " +
                        "ON Tdpc.project_revision_id == Tpr.id " +
                        "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tdp.external_uuid == ? AND Tdpc.type == ? " +
                        "GROUP BY Tdp.id) maxres INNER JOIN DocumentPart dp ON " +
                    "dpc.document_part_id == dp.id INNER JOIN Document d ON " +
                    "dp.document_id == d.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id INNER JOIN Location l ON dpc.loc_id == l.id " +
                    "INNER JOIN ProjectRev prc ON dp.created_project_revision_id == prc.id " +
                    "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dp.external_uuid == ? AND dpc.type == ? " +
                    "AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id",
                    query_branch_type(projectRev), projectRev.id, projectRev.number, part_external_uuid, DocumentContentType.path,
                    query_branch_type(projectRev), projectRev.id, projectRev.number, part_external_uuid, DocumentContentType.path);
                if (list != null) foreach(var row in list) {
                    row.isPart = true;
                }
                return selectLastRevision(list);
            });
        }

        /// <summary>
        /// Like queryDocumentPartExistPathExternal, but also restricted to one document and without
        /// the Location join. The first matching row is flagged as a part and passed with the
        /// connection to readLocation, whose result is returned; if no row matches, the result is
        /// null.
        /// </summary>
        private Responce queryDocumentPartPathExternal(int doc_id, string part_external_uuid, ProjectRev projectRev = null)
        {
            return query_try(dbc => {
                if (projectRev == null) projectRev = this.currentProjectRev;
                if (projectRev == null) return null;
                var dpc_slice_name = selectSliceDPCName(dbc, projectRev);
                var row = dbc.Query<Responce>("SELECT " + 
                    "(pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, prc.author AS author, prc.created AS created, " +
                    "d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, dpc.id AS content_id, " +
                    "dpc.loc_id AS loc_id, dpc.sub_type AS sub_type  " +
                    "FROM " + dpc_slice_name + " dpc, (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id " +
                        "FROM " + dpc_slice_name + " Tdpc INNER JOIN DocumentPart Tdp ON " +
                        "Tdpc.document_part_id == Tdp.id INNER JOIN Document Td ON Tdp.document_id == Td.id INNER JOIN ProjectRev Tpr " +
                        "ON Tdpc.project_revision_id == Tpr.id " +
                        "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.id == ? AND Tdp.external_uuid == ? AND Tdpc.type == ? " +
                        "GROUP BY Tdp.id) maxres INNER JOIN DocumentPart dp ON " +
                    "dpc.document_part_id == dp.id INNER JOIN Document d ON " +
                    "dp.document_id == d.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
                    "INNER JOIN ProjectRev prc ON dp.created_project_revision_id == prc.id " +
                    "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.id == ? AND dp.external_uuid == ? AND dpc.type == ? " +
                    "AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id",
                    query_branch_type(projectRev), projectRev.id, projectRev.number, doc_id, part_external_uuid, DocumentContentType.path,
                    query_branch_type(projectRev), projectRev.id, projectRev.number, doc_id, part_external_uuid, DocumentContentType.path).FirstOrDefault();
                if (row != null) {
                    row.isPart = true;
                    return readLocation(dbc, row);
                } else {
                    return null;
                }
            });
        }

        /// <summary>
        /// Unlike the listing queries above, this matches only rows stored in exactly the current
        /// revision (pr.id == current id) with the given type. Content inherited from earlier
        /// revisions is therefore not returned.
        /// </summary>
        private List<Responce> queryDocumentPartContent(int doc_part_id, DocumentContentType type)
        {
            return query_try(dbc => {
                var projectRev = this.currentProjectRev;
                var dpc_slice_name = selectSliceDPCName(dbc, projectRev);
                var list = dbc.Query<Responce>("SELECT " + 
                    "(pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, " +
                    "dpc.id AS content_id, dpc.loc_id as loc_id " +
                    "FROM " + dpc_slice_name + " dpc INNER JOIN DocumentPart dp ON " +
                    "dpc.document_part_id == dp.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
                    "WHERE dp.id == ? AND pr.id == ? AND dpc.type == ?",
                    doc_part_id, projectRev.id, type);
                return list;
            });
        }
        //------ Listing of objects ------

        public ProjectRev initProjectV4(string name, string cloud_storage_local_dir, vim.UserInfo.License license)
        {
            // Declared outside the lambda so the inserted revision can be returned after the
            // transaction. The new revision is a viewer branch numbered 0, with a new uuid in
            // 32-hex-digit "N" form, the current user's e-mail as author and the creation time in
            // UTC. It is returned only when the transaction result is Ok; otherwise the method
            // returns null.
            ProjectRev db_revision_viewer = null;
            if (try_transaction_commit(dbc => {
                db_revision_viewer = new ProjectRev() { uuid = Guid.NewGuid().ToString("N"), branch_type = ProjectBranchType.viewer, branch_folder = null,
                    author = vim.UserInfo.CurrentUserEMail, created = DateTime.Now.ToUniversalTime(), project_version = ProjectParams.ClassVersion, home_viewpoint_uuid = null, number = 0 };
                dbc.Insert(db_revision_viewer);
                // sqlite-net Update changes an existing row by primary key and does not insert
                // one, so these parameter rows are expected to exist already. UpdateTitleFile runs
                // inside the same lambda, just before the title parameter is written.
                dbc.Update(new ProjectParamAsBool() { id = ProjectParamType.project_created, value = true});
                UpdateTitleFile(name);
                dbc.Update(new ProjectParamAsString() { id = ProjectParamType.title, value = name});
                dbc.Update(new ProjectParamAsString() { id = ProjectParamType.cloud_storage_local_dir, value = cloud_storage_local_dir });
                dbc.Update(new ProjectParamAsBool() { id = ProjectParamType.clashAutomation, value = license.clashAutomation });
                dbc.Update(new ProjectParamAsBool() { id = ProjectParamType.allowClashBCFExport, value = license.allowClashBCFExport });
                dbc.Update(new ProjectParamAsBool() { id = ProjectParamType.isWorkflowEnabled, value = license.isWorkflowEnabled });
                dbc.Update(new ProjectParamAsBool() { id = ProjectParamType.isSeparatedProcoreStatuses, value = license.isSeparatedProcoreStatuses });
                return ResultInfo.Ok;
            }).IsOk) {
                return db_revision_viewer;
            }
            return null;
        }

        /// <summary>
        /// Writes the same title, storage folder and licence parameters as initProjectV4, but
        /// creates no revision and resets title_changed to false. The transaction's ResultInfo is
        /// returned as is.
        /// </summary>
        public ResultInfo updateProjectForUploadV4(string title, string cloud_storage_local_dir, vim.UserInfo.License license)
        {
            return try_transaction_commit(dbc => {
                UpdateTitleFile(title);
                dbc.Update(new ProjectParamAsString() { id = ProjectParamType.title, value = title});
                dbc.Update(new ProjectParamAsBool() { id = ProjectParamType.title_changed, value = false });
                dbc.Update(new ProjectParamAsString() { id = ProjectParamType.cloud_storage_local_dir, value = cloud_storage_local_dir });
                dbc.Update(new ProjectParamAsBool() { id = ProjectParamType.clashAutomation, value = license.clashAutomation });
                dbc.Update(new ProjectParamAsBool() { id = ProjectParamType.allowClashBCFExport, value = license.allowClashBCFExport });
                dbc.Update(new ProjectParamAsBool() { id = ProjectParamType.isWorkflowEnabled, value = license.isWorkflowEnabled });
                dbc.Update(new ProjectParamAsBool() { id = ProjectParamType.isSeparatedProcoreStatuses, value = license.isSeparatedProcoreStatuses });
                return ResultInfo.Ok;
            });
        }

        /// <summary>
        /// Reads the backing property directly, so unlike currentProjectRev it never triggers a
        /// revision selection.
        /// </summary>
        public bool Prj4_IsEmpty()
        {
            return _currentProjectRev == null;
        }

        /// <summary>
        /// The lazy getter. When nothing is selected it calls SelectRevisonByNumber(-1); the
        /// negative number skips the lookup by main-branch number and falls back to the
        /// last_revision_id parameter, then to the viewer revision. Reading this property can
        /// therefore run a committing transaction and create a revision slice.
        /// </summary>
        public ProjectRev currentProjectRev
        {
            get {
                if (_currentProjectRev == null)
                {
                    this.SelectRevisonByNumber(-1);
                }
                return _currentProjectRev;
            }
        }


        private ProjectRev _currentProjectRev
        {
            get {
                return __currentProjectRev;
            }
            set {
                if (__currentProjectRev!=value)
                {
                    __currentProjectRev = value;
                }
            }
        }

        /// <summary>
        /// Uses the backing property, so it returns false instead of selecting a revision when none
        /// is current.
        /// </summary>
        public bool CurrentProjectRevIsMain()
        {
            if (this._currentProjectRev == null) return false;
            return this._currentProjectRev.branch_type == ProjectBranchType.main;
        }

        /// <summary>
        /// Re-reads the revision row by id in a rolled-back, read-only transaction, so branch_type
        /// comes from the database rather than from the cached object. An unstable revision is
        /// logged as JSON. A missing row is logged and counts as not stable.
        /// </summary>
        public bool CurrentProjectRevIsStable()
        {
            ProjectRev rev;
            if (this._currentProjectRev == null) return false;

            rev = null;
            ResultInfo trb = try_transaction_rollback(dbc => {
                rev = dbc.Find<ProjectRev>(_currentProjectRev.id);
                return ResultInfo.Ok;
            });
            if (rev != null)
            {
                if (rev.branch_type == ProjectBranchType.unstable)
                    Log.Write("CurrentProjectRevIsStable: Current revision UNSTABLE: {0}", JsonMapper.ToJson(rev));
                return rev.branch_type != ProjectBranchType.unstable;
            } else
            {
                Log.Write("CurrentProjectRevIsStable: Current revision NOT found");
                return false;
            }
        }

        /// <summary>
        /// Defaults to currentProjectRev, which may trigger a selection. A null or empty
        /// branch_folder means the project folder itself; otherwise it is a subfolder. Example:
        /// branch_folder "b1" gives Path.Combine(Prj4_FolderPath(), "b1").
        /// </summary>
        public string CurrentBranchFolderPath(ProjectRev projectRev = null)
        {
            if (projectRev == null) projectRev = currentProjectRev;
            if (String.IsNullOrEmpty(projectRev.branch_folder)) return Prj4_FolderPath();
            return System.IO.Path.Combine(Prj4_FolderPath(), projectRev.branch_folder);
        }

        public string GetSheetFolderPath()
        {
            // The sheets folder lives under the current branch folder, so it moves when a revision
            // with another branch_folder is selected.
            return System.IO.Path.Combine(CurrentBranchFolderPath(), MakePath(FileType.Sheets, ""));
        }

        /// <summary>
        /// Copies the current revision's project_version and its number, as a string, into
        /// localParams when they exist. It dereferences _currentProjectRev, and the shown callers
        /// call it only after assigning it.
        /// </summary>
        private void updateLocalParams()
        {
            if (localParams != null)
            {
                localParams.version = _currentProjectRev.project_version;
                localParams.revision = _currentProjectRev.number.ToString();
            }
        }

        public int CurrentDocId {
            get => data.CurrentDocumentId;
            set => data.CurrentDocumentId = value;
        }

        /// <summary>
        /// Delegates to data; CurrentDocId above reads and writes the same store.
        /// </summary>
        public Project.Cad SetCurrentDoc(int docId) { return data.SetCurrentDocument(docId); }

        // Selection function set -----------------------------
        public int SelectRevisonById(int project_revision_id, bool fix_author = false)
        {
            // Fast path when the requested id is already current: nothing is reloaded, and the
            // number is returned. With fix_author, the author is rewritten to the current user
            // only if it differs and the branch is neither main nor cloud. updateRevisionFields
            // performs that rewrite on a fresh copy and makes it the current object.
            if (this._currentProjectRev != null)
            {
                if (this._currentProjectRev.id == project_revision_id)
                {
                    if (fix_author)
                    {
                        bool change_rev_author = !vim.UserInfo.IsUserEmailSameAsCurrent(this._currentProjectRev.author) && this._currentProjectRev.branch_type != ProjectBranchType.main && this._currentProjectRev.branch_type != ProjectBranchType.cloud;
                        if (change_rev_author)
                        {
                            try_transaction_commit(dbc => {
                                // Only author fix in common
                                updateRevisionFields(dbc, _currentProjectRev, (rev) => { rev.author = vim.UserInfo.CurrentUserEMail; });
                                return ResultInfo.Ok;
                            });
                        }
                    }
                    return this._currentProjectRev.number;
                }
            }
            // Slow path. The revision is loaded by id and becomes current, then the author is
            // fixed in place if needed, then a missing slice is created. rc records whether
            // anything was written, giving Ok or NoChanges as the transaction result. number is
            // captured for the return value, so it stays 0 if the lambda never reaches the
            // assignment.
            int number = 0;
            try_transaction_commit(dbc => {
                _currentProjectRev = dbc.Find<ProjectRev>(project_revision_id);
                bool rc = false;

                if (fix_author)
                {
                    rc = !vim.UserInfo.IsUserEmailSameAsCurrent(_currentProjectRev.author) && _currentProjectRev.branch_type != ProjectBranchType.main && _currentProjectRev.branch_type != ProjectBranchType.cloud;
                    if (rc)
                    {
                        // Only author fix in common
                        _currentProjectRev.author = vim.UserInfo.CurrentUserEMail;
                        dbc.Update(_currentProjectRev);
                    }
                }

                // The nested ifs set rc only when the slice was missing and revisionSliceCreate
                // reports true; an existing slice leaves rc as the author fix set it.
                if (!this.isRevisionSliceExist(dbc, _currentProjectRev))
                    if (this.revisionSliceCreate(dbc, _currentProjectRev))
                        rc = true;


                updateLocalParams();
                number = _currentProjectRev.number;
                return rc ? ResultInfo.Ok : new ResultInfo(Result.NoChanges);
            });
            return number;
        }

        /// <summary>
        /// Loads a fresh row by id, so the change is applied to the stored state rather than to a
        /// possibly stale object passed in. If that revision is current, the current object is
        /// replaced by the updated copy so both stay in step. Example: fixing the author of the
        /// current revision also updates _currentProjectRev.author.
        /// </summary>
        protected ProjectRev updateRevisionFields(SQLiteConnection dbc, ProjectRev rev, Action<ProjectRev> action)
        {
            var revUp = dbc.Find<ProjectRev>(rev.id);
            action.Invoke(revUp);
            dbc.Update(revUp);
            if (_currentProjectRev != null && _currentProjectRev.id == revUp.id)
            {
                _currentProjectRev = revUp;
            }
            return revUp;
        }

        /// <summary>
        /// Returns immediately only when the current revision is a main-branch revision with this
        /// same non-negative number. Example: current is main #3 and 3 is requested, so 3 is
        /// returned without touching the database; if current is viewer #3, the database path runs.
        /// </summary>
        public int SelectRevisonByNumber(int project_revision_num, bool createRevisionSlice = true)
        {
            if (_currentProjectRev != null 
                && project_revision_num >= 0 
                && _currentProjectRev.number == project_revision_num 
                && _currentProjectRev.branch_type == ProjectBranchType.main)
            {
                return project_revision_num;
            } else
            {
                try_transaction_commit(dbc => {
                    // Cleared first so the fallbacks below run when no main revision has this
                    // number, and always for a negative number. A last_revision_id of 0 is treated
                    // as unset.
                    _currentProjectRev = null;
                    if (project_revision_num >= 0)
                    {
                        _currentProjectRev = dbc.Table<ProjectRev>().FirstOrDefault(row=> row.number == project_revision_num && row.branch_type == ProjectBranchType.main);
                    }

                    if (_currentProjectRev == null)
                    {
                        var id = ParamAsInt(ProjectParamType.last_revision_id);
                        if (id!=0)
                            _currentProjectRev = dbc.Find<ProjectRev>(id);
                    }

                    bool rc = false;
                    // Slice creation can be suppressed with createRevisionSlice; otherwise a
                    // missing slice is created and the result becomes Ok.
                    if (createRevisionSlice && !this.isRevisionSliceExist(dbc, _currentProjectRev))
                    {
                        this.revisionSliceCreate(dbc, _currentProjectRev);
                        rc = true;
                    }
                    
                    return rc ? ResultInfo.Ok : new ResultInfo(Result.NoChanges);
                });
                // If neither the main-branch lookup nor last_revision_id produced a revision,
                // selection falls through to the viewer revision.
                if (_currentProjectRev != null)
                {
                    updateLocalParams();
                    return _currentProjectRev.number;
                } else return Prj4_selectViewerRevision();
            }
        }

        public int Prj4_selectViewerRevision()
        {
            // Keeps an already selected viewer revision; any other state, including nothing
            // selected, reloads it from the database.
            if (this._currentProjectRev?.branch_type==ProjectBranchType.viewer)
                return this._currentProjectRev.number;
            return Prj4_selectViewerRevisionReNew();
        }

        /// <summary>
        /// Takes the first viewer revision, falling back to the revision in last_revision_id.
        /// number is set only when a viewer revision is found, so in the fallback case the method
        /// returns 0 even though _currentProjectRev is set. If no revision is found at all, the
        /// lambda returns an SQLError result, which is logged, and 0 is returned.
        /// </summary>
        public int Prj4_selectViewerRevisionReNew()
        {
            var number = 0;
            if (!try_transaction_commit(dbc => {
                _currentProjectRev = dbc.Table<ProjectRev>().FirstOrDefault(row=> row.branch_type==ProjectBranchType.viewer);
                if (_currentProjectRev == null)
                {
                    var id = ParamAsInt(ProjectParamType.last_revision_id);
                    _currentProjectRev = dbc.Find<ProjectRev>(id);
                } else 
                {
                    number = _currentProjectRev.number;
                }
                if (_currentProjectRev == null)
                    return new ResultInfo(Result.SQLError, string.Format("Could not found viewer revision in project {0}", projectReference));
                // Because && short-circuits, revisionSliceCreate runs only when the slice is
                // missing, and rc is true only if it also reports success.
                bool rc = !this.isRevisionSliceExist(dbc, _currentProjectRev) && this.revisionSliceCreate(dbc, _currentProjectRev);
                updateLocalParams();
                return rc ? ResultInfo.Ok : new ResultInfo(Result.NoChanges);
            }).IsOkOrNoChanges)
            {
                Log.Write("Something was wrong when retrieving viewer revision");
            }
            return number;
        }


        /// <summary>
        /// For the main branch this returns the last_revision_id parameter instead of querying. For
        /// other branch types, it returns the id of the revision with the smallest number in that
        /// branch. Example: viewer revisions numbered 0 and 2 give the id of number 0. The result
        /// is 0 when none exists or the transaction fails.
        /// </summary>
        public int Prj4_QueryFirstRevision(ProjectBranchType branchType)
        {
            var id = 0;
            try_transaction_rollback(dbc => {
                if (branchType == ProjectBranchType.main)
                {
                    id = ParamAsInt(ProjectParamType.last_revision_id);
                }
                else
                {
					// assumes, already precached
					var list = dbc.Query<Responce>("SELECT pr.number AS number, pr.id AS id "+
						"FROM ProjectRev pr, (SELECT min(Tpr.number) AS number, Tpr.branch_type as pr_branch_type FROM ProjectRev Tpr "+
						"WHERE Tpr.branch_type == ? GROUP BY Tpr.branch_type) minres "+
						"WHERE pr.branch_type == ? AND pr.number = minres.number AND pr.branch_type = minres.pr_branch_type",
						branchType, branchType);
                    if (list != null && list.Count>0)
                        id = list[0].id;
                }

                return ResultInfo.Ok;
            });
            return id;
        }

        /// <summary>
        /// Mirror of Prj4_QueryFirstRevision using max instead of min. Main again comes from
        /// last_revision_id, and 0 means nothing found.
        /// </summary>
        public int Prj4_QueryLastRevision(ProjectBranchType branchType)
        {
            var id = 0;
            try_transaction_rollback(dbc => {
                if (branchType == ProjectBranchType.main)
                {
                    id = ParamAsInt(ProjectParamType.last_revision_id);
                }
                else
                {
					// assumes, already precached
					var list = dbc.Query<Responce>("SELECT pr.number AS number, pr.id AS id "+
						"FROM ProjectRev pr, (SELECT max(Tpr.number) AS number, Tpr.branch_type as pr_branch_type FROM ProjectRev Tpr "+
						"WHERE Tpr.branch_type == ? GROUP BY Tpr.branch_type) maxres "+
						"WHERE pr.branch_type == ? AND pr.number = maxres.number AND pr.branch_type = maxres.pr_branch_type",
						branchType, branchType);
                    if (list != null && list.Count>0)
                        id = list[0].id;
                }

                return ResultInfo.Ok;
            });
            return id;
        }

        /// <summary>
        /// Queries every branch type, main included, and returns the highest number. A result of 0
        /// means either no revision or a newest revision numbered 0.
        /// </summary>
        public int Prj4_QueryLastRevisionNumber(ProjectBranchType branchType)
        {
            var number = 0;
            try_transaction_rollback(dbc => {
				// assumes, already precached
				var list = dbc.Query<Responce>("SELECT pr.number AS number, pr.id AS id "+
					"FROM ProjectRev pr, (SELECT max(Tpr.number) AS number, Tpr.branch_type as pr_branch_type FROM ProjectRev Tpr "+
					"WHERE Tpr.branch_type == ? GROUP BY Tpr.branch_type) maxres "+
					"WHERE pr.branch_type == ? AND pr.number = maxres.number AND pr.branch_type = maxres.pr_branch_type",
					branchType, branchType);
                if (list != null && list.Count>0)
                    number = list[0].number;

                return ResultInfo.Ok;
            });
            return number;
        }


        /// <summary>
        /// Selects with the author fix enabled by default. On the first call for this Project it
        /// also calls vim.UserInfo.ProjectOpen, guarded by _currentProjectRev_isSelected. The
        /// notification happens whatever number the selection returned.
        /// </summary>
        public int Prj4_SelectRevisonById(int project_revision_id, bool fix_author = true)
        {
            var rc = this.SelectRevisonById(project_revision_id, fix_author);
            if (!_currentProjectRev_isSelected)
            {
                vim.UserInfo.ProjectOpen(this);
                _currentProjectRev_isSelected = true;
            }

            return rc;
        }

        /// <summary>
        /// The ProjectOpen notification and the flag are set only after CreateRevisionBranch
        /// succeeds; on failure the method returns false without them.
        /// </summary>
        public bool Prj4_CreateViewerRevision()
        {
            bool rc = CreateRevisionBranch(ProjectBranchType.viewer, true, true);
            if (!rc) return false;
            
            if (!_currentProjectRev_isSelected)
            {
                vim.UserInfo.ProjectOpen(this);
                _currentProjectRev_isSelected = true;
            }
            return true;
        }

        /// <summary>
        /// queryLastRevision supplies only an id, and the full row is loaded by Find. When it
        /// returns null the lambda reports SQLError and the method returns null.
        /// </summary>
        public ProjectRev Prj4_GetLastRevision()
        {
            ProjectRev rev = null;
            try_transaction_rollback(dbc => {
                var responce  = queryLastRevision();
                if (responce == null) {
                    return new ResultInfo(Result.SQLError); // no revisions??
                }
                rev = dbc.Find<ProjectRev>(responce.id);
                return ResultInfo.Ok;
            });
            return rev;
        }

        /// <summary>
        /// A project whose first revision has no description counts as new enough. Otherwise the
        /// description, with leading '*' characters trimmed, is read as RevisionDesc4 JSON. The
        /// productVersion text before '(' is parsed and compared. Example: "3.2.0(1234)" becomes
        /// 3.2.0, so minVersion 3.1 gives true. An unparsable version is logged and gives false.
        /// </summary>
        public bool IsCreatedInVersionOrLater(Version minVersion)
        {
            var firstRev = Prj4_GetFirstRevision();
            if (string.IsNullOrEmpty(firstRev?.description))
                return true;

            var desc = JsonSerializer.Deserialize<RevisionDesc4>(firstRev.description.TrimStart(new char[]{'*'}));
            var revisionString = desc.productVersion;
            var bracketPos = revisionString.IndexOf('(');
            revisionString = revisionString.Substring(0,bracketPos);
            Version version;
            if (!Version.TryParse(revisionString, out version))
            {
                Log.Write(string.Format("Cannot retrieve current project version from {0}", revisionString));
                return false;
            }

            return version >= minVersion;
        }

        /// <summary>
        /// Counterpart of Prj4_GetLastRevision using queryFirstRevision; null when there are no
        /// revisions.
        /// </summary>
        public ProjectRev Prj4_GetFirstRevision()
        {
            ProjectRev rev = null;
            try_transaction_rollback(dbc => {
                var responce  = queryFirstRevision();
                if (responce == null) {
                    return new ResultInfo(Result.SQLError); // no revisions??
                }
                rev = dbc.Find<ProjectRev>(responce.id);
                return ResultInfo.Ok;
            });
            return rev;
        }

        /// <summary>
        /// sqlite-net table queries are deferred, so the rows are copied into the list inside the
        /// transaction before it is rolled back. Only main-branch revisions are included, and the
        /// list is empty when none exist or the transaction fails.
        /// </summary>
        public List<ProjectRev> Prj4_GetListRevisions()
        {
            var list = new List<ProjectRev>();
            try_transaction_rollback(dbc => {
                var rows = dbc.Table<ProjectRev>().Where(row=> row.branch_type == ProjectBranchType.main);
                if (rows!=null)
                {
                    foreach (var row in rows)
                    {
                        list.Add(row);
                    }
                }
                return ResultInfo.Ok;
            });
            return list;
        }


        /// <summary>
        /// Looks a revision up by uuid across all branch types; null when no row matches.
        /// </summary>
        public ProjectRev Prj4_GetRevision(string uuid)
        {
            ProjectRev rev = null;
            try_transaction_rollback(dbc => {
                rev = dbc.Table<ProjectRev>().FirstOrDefault(row=>row.uuid == uuid);
                return ResultInfo.Ok;
            });
            return rev;
        }
    }

}
