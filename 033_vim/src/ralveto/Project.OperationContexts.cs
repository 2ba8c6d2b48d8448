/*
 * Groups the database steps behind several project operations, each held by a small nested context
 * class: moving rows out of a legacy import table, applying a main-branch revision onto the
 * current branch, detaching the project into a single local revision, giving every row a fresh
 * uuid, storing a thumbnail, and preparing sheet-import path content. Every method takes an open
 * SQLiteConnection and reads its other inputs from the context's public fields, so those fields
 * must be set before the call. The work depends on the convention that content rows are tagged
 * with project_revision_id. Project's query helpers resolve which row is in force for a revision,
 * and new rows are written against the current revision.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using SQLite;

using amazon.lib;

namespace ralveto
{
    using db;

    public partial class Project : IDisposable
    {
        private sealed partial class StaticCallbacks
        {
            /// <summary>
            /// Moves each ImportLocalSave row into ImportLocal by resolving the saved document uuid
            /// to a Document id, then drops the legacy table. Returns Ok after migrating, or
            /// NoChanges when the table does not exist.
            /// </summary>
            internal ResultInfo MigrateImportLocalSave(SQLiteConnection dbc)
            {
                // Looks up the table in sqlite_master. The name column is aliased as author so the
                // row maps onto a Responce property. Only the row count matters here.
                List<db.Responce> res = dbc.Query<db.Responce>("SELECT name AS author FROM sqlite_master WHERE type='table' AND name='ImportLocalSave'");
                bool hasTableResult = res != null && res.Count > 0;
                if (hasTableResult)
                {
                    foreach (var import_save in dbc.Table<db.ImportLocalSave>())
                    {
                        // Saved rows are keyed by document uuid, but ImportLocal needs the integer
                        // id. Rows whose uuid matches no Document are skipped, and they are lost
                        // when the table is dropped below.
                        var document = dbc.Table<db.Document>().Where(row => row.uuid == import_save.document_uuid).FirstOrDefault();
                        if (document != null)
                        {
                            db.ImportLocal import = new db.ImportLocal();
                            import.document_id = document.id;
                            import.location = import_save.location;
                            dbc.Insert(import);
                        }
                    }
                    // Dropping the table after the loop makes a second call take the NoChanges
                    // branch, so running the migration again does nothing.
                    dbc.DropTable<db.ImportLocalSave>();
                    return ResultInfo.Ok;
                }
                else
                {
                    return new ResultInfo(Result.NoChanges);
                }
            }
            /// <summary>
            /// True when the key or value is longer than 64 characters, unless the key is exactly
            /// "SOURCE_FILE". A null key or value counts as not long, because a lifted comparison
            /// against null is false. Example: a 65-character value with key "a" gives true. The
            /// same value with key "SOURCE_FILE" gives false.
            /// </summary>
            internal bool IsLongEntry(vim.EntryStringString x)
            {
                return (x.value?.Length > 64 ||
                                     x.key?.Length > 64) &&
                                     x?.key != "SOURCE_FILE";
            }
        }
        /// <summary>
        /// Holds the inputs for applying a main-branch revision onto the current revision.
        /// ApplyMainBranch writes new rows tagged with cur.id wherever main's resolved content
        /// differs from what cur currently resolves to.
        /// </summary>
        private sealed class MainBranchApplyContext
        {
            /// <summary>
            /// Number of the main-branch ProjectRev to apply. It is matched together with
            /// branch_type == main.
            /// </summary>
            public int rev_number;
            public Project project;
            /// <summary>
            /// Current revision. All inserted rows are tagged with its id, and its
            /// home_viewpoint_uuid may be overwritten in memory.
            /// </summary>
            public ProjectRev cur;
            public MainBranchApplyContext() { }
            /// <summary>
            /// Runs in this order: find main, delete the current branch, sync the home viewpoint,
            /// then create a revision slice for main. After that it reconciles top-level content,
            /// documents and document parts, and finally drops the slice. Each copy is an insert
            /// for cur, never an update of main's rows.
            /// </summary>
            internal ResultInfo ApplyMainBranch(SQLiteConnection dbc)
            {
                // First is used rather than FirstOrDefault, so a missing main revision is not
                // turned into a ResultInfo here.
                var main = dbc.Table<ProjectRev>().Where(row => row.number == this.rev_number && row.branch_type == ProjectBranchType.main).First();

                // The branch is deleted before any comparison. Because of this, the later queries
                // with a null revision see the current state without that branch's rows.
                if (this.project.DeleteBranch(this.cur) == false)
                    return new ResultInfo(Result.SQLError);

                // The project's last_revision_id parameter must point at an existing ProjectRev,
                // otherwise the call ends with UnexpectedError.
                int last_revision_id = this.project.ParamAsInt(ProjectParamType.last_revision_id);
                var last = dbc.Find<ProjectRev>(last_revision_id);
                if (last == null) return new ResultInfo(Result.UnexpectedError);

                if (!String.Equals(this.cur.home_viewpoint_uuid, main.home_viewpoint_uuid))
                {
                    // Re-reads the row from the database so only home_viewpoint_uuid changes in
                    // the stored record, while the in-memory cur is kept in step with it.
                    var temp = dbc.Find<ProjectRev>(this.cur.id);
                    this.cur.home_viewpoint_uuid = main.home_viewpoint_uuid;
                    temp.home_viewpoint_uuid = main.home_viewpoint_uuid;
                    dbc.Update(temp);
                }

                // When main is already the last known revision, nothing needs copying. The branch
                // deletion and viewpoint sync above have still been applied.
                if (last.id == main.id) return new ResultInfo(Result.Ok);
                // Queries passing main depend on this slice. It is dropped at the end, and no
                // return sits between the two calls.
                this.project.revisionSliceCreate(dbc, main);

                {
                    //scene
                    db.Responce originalResponce = this.project.queryContent(db.ContentType.v_scene_definition, null);
                    // The scene definition decides which path is taken. With no scene in main,
                    // only a blanking entry may be written. With a scene, every content type from
                    // 0 to 6 is compared.
                    db.Responce mainResponce = this.project.queryContent(db.ContentType.v_scene_definition, main);
                    if (mainResponce == null || mainResponce.location == null)
                    {
                        //main - scene отсутствует
                        if (originalResponce != null && originalResponce.location != null)
                        {
                            //в текущем есть - обнулим
                            db.Content content = new db.Content();
                            content.project_revision_id = this.cur.id;
                            content.content_type = db.ContentType.v_scene_definition;
                            // Inserted without a location, so cur records the scene as empty
                            // rather than inheriting the older value.
                            Project.Insert(dbc, content, System.Guid.NewGuid().ToString("N"));
                        }
                    }
                    else
                    {
                        //main - scene есть, перезапишем если его нет или изменен
                        for (int index = 0; index < 7; index++)
                        {
                            // The loop casts indexes 0 to 6 straight to ContentType and reuses
                            // mainResponce and originalResponce as loop variables.
                            mainResponce = this.project.queryContent((db.ContentType)index, main);
                            if (mainResponce != null)
                            {
                                originalResponce = this.project.queryContent((db.ContentType)index, null);
                                // Rows count as equal when both sides resolve to the same
                                // revision's row. Example: main's content comes from revision 5.
                                // If cur also resolves to revision 5, nothing is written. If cur
                                // resolves to revision 7, a copy of main's location is inserted
                                // for cur.
                                if (originalResponce == null || mainResponce.project_revision_id != originalResponce.project_revision_id)
                                {
                                    db.Content content = new db.Content();
                                    content.project_revision_id = this.cur.id;
                                    content.content_type = (db.ContentType)index;
                                    Project.Insert(dbc, content, System.Guid.NewGuid().ToString("N"), mainResponce.location);
                                }
                            }
                        }
                    }
                }
                // Covers the contiguous ContentType range from v_scene_definition to
                // v_viewports_location with the same rule. Here a main row without a location is
                // treated the same as an absent one.
                for (int index = (int)ContentType.v_scene_definition; index <= (int)ContentType.v_viewports_location; index++)
                {
                    db.Responce originalResponce = this.project.queryContent((db.ContentType)index, null);
                    db.Responce mainResponce = this.project.queryContent((db.ContentType)index, main);

                    if (mainResponce == null || mainResponce.location == null)
                    {
                        //main - content отсутствует
                        if (originalResponce != null && originalResponce.location != null)
                        {
                            //в текущем есть - обнулим
                            db.Content content = new db.Content();
                            content.project_revision_id = this.cur.id;
                            content.content_type = (db.ContentType)index;
                            Project.Insert(dbc, content, System.Guid.NewGuid().ToString("N"));
                        }
                    }
                    else
                    {
                        //main - content есть, перезапишем если его нет или изменен
                        if (originalResponce == null || originalResponce.project_revision_id != mainResponce.project_revision_id)
                        {
                            // Copies main's location into a new row tagged with cur.id, under a
                            // freshly generated uuid.
                            db.Content content = new db.Content();
                            content.project_revision_id = this.cur.id;
                            content.content_type = (db.ContentType)index;
                            Project.Insert(dbc, content, System.Guid.NewGuid().ToString("N"), mainResponce.location);
                        }
                    }
                }
                // documents

                {
                    // Every Document in the table is checked. Path queries with a null revision
                    // give cur's view, and queries with main give main's view.
                    var documents = dbc.Table<db.Document>();

                    foreach (var document in documents)
                    {
                        db.Responce originalResponce = this.project.queryDocumentExistPath(document.id, null);
                        db.Responce mainResponce = this.project.queryDocumentExistPath(document.id, main);

                        // When main has no path for the document, only the path entry is blanked
                        // for cur. Its sub_type is kept from cur's own row.
                        if (mainResponce == null)
                        {
                            //main - document отсутствует
                            if (originalResponce != null)
                            {
                                //в текущем есть - создадим
                                DocumentContent content = new DocumentContent();
                                content.project_revision_id = this.cur.id;
                                content.document_id = document.id;
                                content.type = DocumentContentType.path;
                                content.sub_type = originalResponce.sub_type;
                                Project.Insert(dbc, content, System.Guid.NewGuid().ToString("N"));
                            }
                        }
                        else
                        {
                            //main - document частичный или полный возможно
                            for (int index = 0; index < (int)DocumentContentType.count; index++)
                            {
                                // Each DocumentContentType below count is compared on its own, so
                                // main can hold only some of a document's content types.
                                db.Responce originalResponceLocation = this.project.queryDocumentExistLocation(document.id, (DocumentContentType)index, null);
                                db.Responce mainResponceLocation = this.project.queryDocumentExistLocation(document.id, (DocumentContentType)index, main);
                                if (mainResponceLocation == null)
                                {
                                    //main - контент отсутствует
                                    if (originalResponceLocation != null)
                                    {
                                        DocumentContent content = new DocumentContent();
                                        content.project_revision_id = this.cur.id;
                                        content.document_id = document.id;
                                        content.type = (DocumentContentType)index;
                                        // The blanking row keeps cur's sub_type but has no
                                        // location.
                                        content.sub_type = originalResponceLocation.sub_type;
                                        Project.Insert(dbc, content, System.Guid.NewGuid().ToString("N"));
                                    }
                                }
                                else
                                {
                                    //main - контент есть, перезапишем если его нет или изменен
                                    if (originalResponceLocation == null || originalResponceLocation.project_revision_id != mainResponceLocation.project_revision_id)
                                    {
                                        DocumentContent content = new DocumentContent();
                                        content.project_revision_id = this.cur.id;
                                        content.document_id = document.id;
                                        content.type = (DocumentContentType)index;
                                        content.sub_type = mainResponceLocation.sub_type;
                                        // The copy takes main's sub_type and location together, so
                                        // a copied entry matches main exactly.
                                        Project.Insert(dbc, content, System.Guid.NewGuid().ToString("N"), mainResponceLocation.location);
                                    }
                                }
                            }
                        }
                    }
                }

                {
                    // Same reconciliation for DocumentPart rows, with two differences from
                    // documents. A main path with a null location counts as absent. A per-type
                    // blanking row is only written when cur's row has a location.
                    var parts = dbc.Table<db.DocumentPart>();
                    foreach (var part in parts)
                    {
                        db.Responce originalResponce = this.project.queryDocumentPartExistPath(part.id, null);
                        db.Responce mainResponce = this.project.queryDocumentPartExistPath(part.id, main);

                        if (mainResponce == null || mainResponce.location == null)
                        {
                            //main - document part отсутствует
                            if (originalResponce != null)
                            {
                                //в текущем есть - создадим
                                DocumentPartContent content = new DocumentPartContent();
                                content.project_revision_id = this.cur.id;
                                content.document_part_id = part.id;
                                content.type = DocumentContentType.path;
                                content.sub_type = originalResponce.sub_type;
                                Project.Insert(dbc, content, System.Guid.NewGuid().ToString("N"));
                            }
                        }
                        else
                        {
                            //main - document part частичный или полный возможно
                            for (int index = 0; index < (int)DocumentContentType.count; index++)
                            {
                                db.Responce originalResponceLocation = this.project.queryDocumentPartExistLocation(part.id, (DocumentContentType)index, null);
                                db.Responce mainResponceLocation = this.project.queryDocumentPartExistLocation(part.id, (DocumentContentType)index, main);
                                if (mainResponceLocation == null)
                                {
                                    //main - контент отсутствует
                                    if (originalResponceLocation != null && originalResponceLocation.location != null)
                                    {
                                        DocumentPartContent content = new DocumentPartContent();
                                        content.project_revision_id = this.cur.id;
                                        content.document_part_id = part.id;
                                        content.type = (DocumentContentType)index;
                                        content.sub_type = originalResponceLocation.sub_type;
                                        Project.Insert(dbc, content, System.Guid.NewGuid().ToString("N"));
                                    }
                                }
                                else
                                {
                                    //main - контент есть, перезапишем если его нет или изменен
                                    if (originalResponceLocation == null || originalResponceLocation.project_revision_id != mainResponceLocation.project_revision_id)
                                    {
                                        DocumentPartContent content = new DocumentPartContent();
                                        content.project_revision_id = this.cur.id;
                                        content.document_part_id = part.id;
                                        content.type = (DocumentContentType)index;
                                        content.sub_type = mainResponceLocation.sub_type;
                                        Project.Insert(dbc, content, System.Guid.NewGuid().ToString("N"), mainResponceLocation.location);
                                    }
                                }
                            }
                        }
                    }
                }

                // Ends the slice started for main before returning.
                this.project.revisionSliceDrop(dbc, main);

                return ResultInfo.Ok;
            }

        }
        /// <summary>
        /// Holds the inputs for collapsing the project's history into the single revision cur.
        /// Content resolved for cur is kept and renumbered to cur.id, everything else is deleted,
        /// and the cloud-related state is reset.
        /// </summary>
        private sealed class DetachContext
        {
            public Project project;
            public ProjectRev cur;
            public DetachContext() { }
            /// <summary>
            /// Works table by table: Content, DocumentContent, DocumentPartContent. For each table
            /// it installs delete triggers, moves the resolved rows onto cur.id, deletes the rest
            /// and clears cloud flags on the survivors. It then removes revisions and resets
            /// project parameters.
            /// </summary>
            internal ResultInfo Detach(SQLiteConnection dbc)
            {
                // Drops any slice for cur before the bulk SQL rewrites the content tables.
                this.project.revisionSliceDrop(dbc, this.cur);

                // While installed, these triggers delete the matching ContentUUID row with the
                // same id and the Location row referenced by loc_id when it is non-zero. This way
                // the bulk DELETE statements below leave no orphans.
                dbc.Execute("CREATE TRIGGER TDelUUID AFTER DELETE ON Content BEGIN DELETE FROM ContentUUID WHERE id==old.id; END");
                dbc.Execute("CREATE TRIGGER TDelLocation AFTER DELETE ON Content WHEN old.loc_id != 0 BEGIN DELETE FROM Location WHERE id==old.loc_id; END");

                // Only these six ContentType values survive. Every other Content row is deleted
                // first, and its uuid and location go with it through the triggers.
                string concatTypes = string.Format("({0},{1},{2},{3},{4},{5})", (int)ContentType.v_scene_definition, (int)ContentType.v_tile_zips_location, (int)ContentType.v_primary_queryable_attributes, (int)ContentType.v_item_attribs_location, (int)ContentType.v_headers_location, (int)ContentType.v_viewports_location);
                dbc.Execute("DELETE FROM Content WHERE content_type NOT IN " + concatTypes);

                // For each content_type, the row in force is the one whose revision has the
                // highest number + branch_type among revisions visible from cur. A revision is
                // visible when its branch_type is at most cur's or it is cur itself, and its
                // number is at most cur.number. Example: number 4 with branch_type cast to 1
                // scores 5, beating number 4 with 0. Rows tying at the maximum are all moved to
                // cur.id.
                dbc.Execute(
                    string.Format("UPDATE Content SET project_revision_id = {0} WHERE id IN ( ", this.cur.id) +
                    "SELECT c.id FROM Content c, " +
                    "(SELECT max(Tpr.number + Tpr.branch_type) AS number, Tc.content_type as c_content_type FROM Content Tc INNER JOIN ProjectRev Tpr ON Tc.project_revision_id == Tpr.id " +
                    string.Format("WHERE (Tpr.branch_type <= {0} OR Tpr.id == {1}) AND Tpr.number <= {2} ", (int)this.project.query_branch_type(this.cur), this.cur.id, this.cur.number) +
                    "GROUP BY Tc.content_type) maxres INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " +
                    string.Format("WHERE (pr.branch_type <= {0} OR pr.id == {1}) AND pr.number <= {2} ", (int)this.project.query_branch_type(this.cur), this.cur.id, this.cur.number) +
                    "AND  (pr.number + pr.branch_type) = maxres.number AND c.content_type = maxres.c_content_type )"
                );

                // Whatever was not moved onto cur above is older history and is removed, and the
                // triggers clean up its uuid and location rows.
                dbc.Execute(string.Format("DELETE FROM Content WHERE project_revision_id != {0}", this.cur.id));

                // Each remaining Content row is rebuilt through createContent with its stored
                // location, and its cloud flag is cleared.
                foreach (var content in dbc.Table<db.Content>().Deferred())
                {
                    Project.ClearCloudFlag(this.project.createContent(content, Project.ReadLocation(dbc, content)));
                }

                // The same trigger names are reused for the next table. They have to be dropped
                // first, because a second CREATE TRIGGER with an existing name would fail.
                dbc.Execute("DROP TRIGGER TDelUUID");
                dbc.Execute("DROP TRIGGER TDelLocation");

                dbc.Execute("CREATE TRIGGER TDelUUID AFTER DELETE ON DocumentContent BEGIN DELETE FROM DocumentContentUUID WHERE id==old.id; END");
                dbc.Execute("CREATE TRIGGER TDelLocation AFTER DELETE ON DocumentContent WHEN old.loc_id != 0 BEGIN DELETE FROM Location WHERE id==old.loc_id; END");

                // Marks a document for removal by setting created_project_revision_id to 0 when
                // its newest visible path content has loc_id 0, meaning the path was blanked. The
                // ranking matches the Content step.
                dbc.Execute
                (
                    "UPDATE Document SET created_project_revision_id = 0 WHERE id IN ( " +
                    "SELECT dc.document_id FROM DocumentContent dc, " +
                    "(SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id " +
                    "FROM DocumentContent Tdc INNER JOIN Document Td ON Tdc.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id " +
                    string.Format("WHERE (Tpr.branch_type <= {0} OR Tpr.id == {1}) AND Tpr.number <= {2} AND Tdc.type == {3} ", (int)this.project.query_branch_type(this.cur), this.cur.id, this.cur.number, (int)DocumentContentType.path) +
                    "GROUP BY Td.id) maxres " +
                    "INNER JOIN Document d ON dc.document_id == d.id INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +
                    string.Format("WHERE (pr.branch_type <= {0} OR pr.id == {1}) AND pr.number <= {2} AND dc.type == {3} AND dc.loc_id == 0 ", (int)this.project.query_branch_type(this.cur), this.cur.id, this.cur.number, (int)DocumentContentType.path) +
                    "AND (pr.number + pr.branch_type) = maxres.number AND d.id = maxres.d_id )"
                );

                // Contents and local-import records of marked documents go first. The Document
                // rows themselves stay until their parts are handled.
                dbc.Execute("DELETE FROM DocumentContent WHERE document_id IN (SELECT id FROM Document WHERE created_project_revision_id == 0)");
                dbc.Execute("DELETE FROM ImportLocal WHERE document_id IN (SELECT id FROM Document WHERE created_project_revision_id == 0)");
                dbc.Execute(
                    string.Format("UPDATE DocumentContent SET project_revision_id = {0} WHERE id IN ( ", this.cur.id) +
                    "SELECT dc.id FROM DocumentContent dc, " +
                    "(SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id, Tdc.type as dc_type " +
                    "FROM DocumentContent Tdc INNER JOIN Document Td ON Tdc.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id " +
                    string.Format("WHERE (Tpr.branch_type <= {0} OR Tpr.id == {1}) AND Tpr.number <= {2} ", (int)this.project.query_branch_type(this.cur), this.cur.id, this.cur.number) +
                    "GROUP BY Td.id, Tdc.type) maxres " +
                    "INNER JOIN Document d ON dc.document_id == d.id INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +
                    string.Format("WHERE (pr.branch_type <= {0} OR pr.id == {1}) AND pr.number <= {2} ", (int)this.project.query_branch_type(this.cur), this.cur.id, this.cur.number) +
                    "AND (pr.number + pr.branch_type) = maxres.number AND d.id = maxres.d_id AND dc.type == maxres.dc_type )"
                );

                // Keeps only the DocumentContent rows just moved onto cur, using the same
                // per-document, per-type ranking as Content.
                dbc.Execute(string.Format("DELETE FROM DocumentContent WHERE project_revision_id != {0}", this.cur.id));

                // The inner join on Location restricts this to rows that still have a location.
                var d_conts = dbc.Query<db.Responce>("SELECT dc.id AS content_id, d.type AS document_type, dc.type AS content_type, dc.sub_type AS sub_type, loc.location AS location FROM DocumentContent dc INNER JOIN Document d ON dc.document_id == d.id INNER JOIN Location loc ON loc.id = dc.loc_id WHERE dc.loc_id != 0");
                foreach (var d_cont in d_conts)
                {
                    Project.ClearCloudFlag(this.project.createDocumentContent(d_cont.content_id, d_cont.document_type, d_cont.content_type, d_cont.sub_type, d_cont.location, this.cur.id));
                }

                dbc.Execute("DROP TRIGGER TDelUUID");
                dbc.Execute("DROP TRIGGER TDelLocation");

                dbc.Execute("CREATE TRIGGER TDelUUID AFTER DELETE ON DocumentPartContent BEGIN DELETE FROM DocumentPartContentUUID WHERE id==old.id; END");
                dbc.Execute("CREATE TRIGGER TDelLocation AFTER DELETE ON DocumentPartContent WHEN old.loc_id != 0 BEGIN DELETE FROM Location WHERE id==old.loc_id; END");

                // Relies on the marked Document rows still existing, which is why Document
                // deletion waits until after this.
                dbc.Execute("UPDATE DocumentPart SET created_project_revision_id = 0 WHERE document_id IN (SELECT id FROM Document WHERE created_project_revision_id == 0)");
                dbc.Execute("DELETE FROM DocumentPartContent WHERE document_part_id IN (SELECT id FROM DocumentPart WHERE created_project_revision_id == 0)");
                dbc.Execute("DELETE FROM DocumentPart WHERE created_project_revision_id == 0");

                // Marked documents are removed only after their parts and contents are gone.
                dbc.Execute("DELETE FROM Document WHERE created_project_revision_id == 0");

                // All surviving documents now count as created in cur, the only revision left.
                dbc.Execute(string.Format("UPDATE Document SET created_project_revision_id = {0}", this.cur.id));

                // Uses NOT IN: a part is marked unless its newest visible path content has an
                // existing Location row. A part with no path content at all is marked too.
                dbc.Execute
                (
                    "UPDATE DocumentPart SET created_project_revision_id = 0 WHERE id NOT IN ( " +
                    "SELECT dp.id FROM DocumentPartContent dpc, " +
                    "(SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id " +
                    "FROM DocumentPartContent Tdpc INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
                    string.Format("WHERE (Tpr.branch_type <= {0} OR Tpr.id == {1}) AND Tpr.number <= {2} AND Tdpc.type == {3} ", (int)this.project.query_branch_type(this.cur), this.cur.id, this.cur.number, (int)DocumentContentType.path) +
                    "GROUP BY Tdp.id) maxres " +
                    "INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN Document d ON dp.document_id == d.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
                    string.Format("WHERE (pr.branch_type <= {0} OR pr.id == {1}) AND pr.number <= {2} AND dpc.type == {3} ", (int)this.project.query_branch_type(this.cur), this.cur.id, this.cur.number, (int)DocumentContentType.path) +
                    "AND EXISTS (select 1 from location l where l.id = dpc.loc_id LIMIT 1)" +
                    "AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id )"
                );

                // Removes the marked parts together with their contents. The triggers delete the
                // related uuid and location rows.
                dbc.Execute("DELETE FROM DocumentPartContent WHERE document_part_id IN (SELECT id FROM DocumentPart WHERE created_project_revision_id == 0)");
                dbc.Execute("DELETE FROM DocumentPart WHERE created_project_revision_id == 0");

                dbc.Execute(string.Format("UPDATE DocumentPart SET created_project_revision_id = {0}", this.cur.id));

                // Same per-part, per-type ranking as for documents, and again only the moved rows
                // remain after the next delete.
                dbc.Execute(
                    string.Format("UPDATE DocumentPartContent SET project_revision_id = {0} WHERE id IN ( ", this.cur.id) +
                    "SELECT dpc.id FROM DocumentPartContent dpc, " +
                    "(SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id, Tdpc.type as dpc_type " +
                    " FROM DocumentPartContent Tdpc INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
                    string.Format("WHERE (Tpr.branch_type <= {0} OR Tpr.id == {1}) AND Tpr.number <= {2} ", (int)this.project.query_branch_type(this.cur), this.cur.id, this.cur.number) +
                    "GROUP BY Tdp.id, Tdpc.type) maxres " +
                    "INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN Document d ON dp.document_id == d.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
                    string.Format("WHERE (pr.branch_type <= {0} OR pr.id == {1}) AND pr.number <= {2} ", (int)this.project.query_branch_type(this.cur), this.cur.id, this.cur.number) +
                    "AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id AND dpc.type == maxres.dpc_type )"
                );

                dbc.Execute(string.Format("DELETE FROM DocumentPartContent WHERE project_revision_id != {0}", this.cur.id));

                // Mirrors the DocumentContent pass, clearing the cloud flag only on part contents
                // that have a location.
                var dp_conts = dbc.Query<db.Responce>("SELECT dpc.id AS content_id, dp.type AS document_part_type, dpc.type AS content_type, dpc.sub_type AS sub_type, loc.location AS location FROM DocumentPartContent dpc INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN Location loc ON loc.id = dpc.loc_id WHERE dpc.loc_id != 0");
                foreach (var dp_cont in dp_conts)
                {
                    Project.ClearCloudFlag(this.project.createDocumentPartContent(dp_cont.content_id, dp_cont.document_part_type, dp_cont.content_type, dp_cont.sub_type, dp_cont.location, this.cur.id));
                }

                dbc.Execute("DROP TRIGGER TDelUUID");
                dbc.Execute("DROP TRIGGER TDelLocation");

                //clear cloud cache and history
                dbc.DropTable<db.CloudContent>();
                // Dropping and recreating the table empties the cloud cache in one step.
                dbc.CreateTable<db.CloudContent>();

                //project drop to head 0 revision
                dbc.Execute(string.Format("DELETE FROM ProjectRev WHERE id != {0}", this.cur.id));
                // cur becomes revision 0. The stored row and the in-memory object are both updated
                // so they agree.
                var current = dbc.Find<db.ProjectRev>(this.cur.id);
                current.number = 0;
                this.cur.number = 0;
                dbc.Update(current);

                // Clears the cloud binding, identity, licence and revision-tracking parameters, so
                // the project no longer refers to its former remote state.
                dbc.Update(new ProjectParamAsString() { id = ProjectParamType.bucket_name, value = null });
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

                return ResultInfo.Ok;
            }

        }
        /// <summary>
        /// Holds the inputs for giving every revision, document, part and uuid row a new uuid.
        /// Per-item folders under userPropsFolder are copied to the new names. The caller must
        /// supply non-null hashSetUserDirs and removeFolders, because the constructor does not
        /// create them.
        /// </summary>
        private sealed class UuidRenewContext
        {
            public HashSet<String> hashSetUserDirs;
            /// <summary>
            /// Old folder names whose contents were copied. This class only records them and never
            /// deletes anything.
            /// </summary>
            public List<string> removeFolders;
            public string userPropsFolder;
            public Project project;
            public UuidRenewContext() { }
            /// <summary>
            /// Copies userPropsFolder/from to userPropsFolder/to, but only when a folder named from
            /// was found by RenewUuids. Otherwise it returns Ok without touching the disk.
            /// </summary>
            internal ResultInfo CopyUserFolder(string from, string to)
            {
                if (this.hashSetUserDirs.Contains(from))
                {
                    this.removeFolders.Add(from);
                    return Utils.DirectoryCopy(Path.Combine(this.userPropsFolder, from), Path.Combine(this.userPropsFolder, to));
                }
                return ResultInfo.Ok;
            }
            /// <summary>
            /// Collects the existing folder names first, so CopyUserFolder can test membership
            /// without hitting the disk. Uuids are then regenerated table by table as 32-digit hex
            /// strings without hyphens.
            /// </summary>
            internal ResultInfo RenewUuids(SQLiteConnection dbc)
            {
                if (Directory.Exists(this.userPropsFolder))
                {
                    // Only direct subdirectory names are stored, which matches the way
                    // CopyUserFolder combines them with userPropsFolder.
                    var dirs = Directory.GetDirectories(this.userPropsFolder);

                    foreach (string item in dirs)
                    {
                        this.hashSetUserDirs.Add(new DirectoryInfo(item).Name);
                    }
                }

                // Each row is updated one at a time. A later early return leaves the tables
                // processed before it already renewed.
                foreach (var rev in dbc.Table<ProjectRev>())
                {
                    rev.uuid = Guid.NewGuid().ToString("N");
                    dbc.Update(rev);
                }

                foreach (var row in dbc.Table<ContentUUID>())
                {
                    row.uuid = Guid.NewGuid().ToString("N");
                    dbc.Update(row);
                }

                // The folder copy happens before the uuid is written, so if the copy fails this
                // document keeps its old uuid and the method returns that failure.
                foreach (var document in dbc.Table<db.Document>())
                {
                    string new_guid = Guid.NewGuid().ToString("N");
                    {
                        var ri = CopyUserFolder(document.uuid, new_guid);
                        if (!ri.IsOk) return ri;
                    }

                    document.uuid = new_guid;
                    dbc.Update(document);
                }

                foreach (var row in dbc.Table<DocumentContentUUID>())
                {
                    row.uuid = Guid.NewGuid().ToString("N");
                    dbc.Update(row);
                }

                foreach (var part in dbc.Table<db.DocumentPart>())
                {
                    string new_guid = Guid.NewGuid().ToString("N");
                    {
                        var ri = CopyUserFolder(part.uuid, new_guid);
                        if (!ri.IsOk) return ri;
                    }

                    part.uuid = new_guid;
                    dbc.Update(part);
                }

                foreach (var row in dbc.Table<DocumentPartContentUUID>())
                {
                    row.uuid = Guid.NewGuid().ToString("N");
                    dbc.Update(row);
                }

                // The cached current revision is reloaded because its uuid changed in the loop
                // above.
                if (this.project.__currentProjectRev != null)
                    this.project.__currentProjectRev = dbc.Find<ProjectRev>(this.project.__currentProjectRev.id);

                return new ResultInfo(Result.Ok);
            }

        }
        /// <summary>
        /// Holds a prepared thumbnail Content row, its uuid and its serialized location, so
        /// StoreThumbnail can write them.
        /// </summary>
        private sealed class ThumbnailStoreContext
        {
            public Project project;
            public byte[] content_location;
            public db.Content content;
            public string content_uuid;
            public ThumbnailStoreContext() { }
            /// <summary>
            /// Updates the current thumbnail in place when its row belongs to the current revision.
            /// Otherwise it inserts a new row for this revision, so repeated stores within one
            /// revision do not pile up rows.
            /// </summary>
            internal ResultInfo StoreThumbnail(SQLiteConnection dbc)
            {
                Responce tr = project.queryContent(ContentType.thumb, null);
                if (tr != null && tr.location != null)
                {
                    var tc = dbc.Find<db.Content>(tr.content_id);
                    // A thumbnail inherited from an earlier revision is left untouched, and a new
                    // row is inserted below instead.
                    if (tc.project_revision_id == project.currentProjectRev.id)
                    {
                        Project.Update(dbc, tc, this.content_location);
                        return ResultInfo.Ok;
                    }
                }
                Project.Insert(dbc, this.content, this.content_uuid, this.content_location);
                return ResultInfo.Ok;
            }
        }
        private sealed partial class SheetImportContext
        {
            public Project project;
            public vim.SSheetImport sSheetImport;
            public List<string> path;
            public string sourceFilePath;
            public string metaPath;
            public string thumbPath;
            public SheetImportContext() { }
            /// <summary>
            /// Returns the id of the Document whose external_uuid equals guid. If there is none, it
            /// inserts a new sheet Document created in the current revision, with a fresh internal
            /// uuid, and returns the id read back from the inserted object.
            /// </summary>
            internal int GetOrCreateDocument(SQLiteConnection dbc, string guid)
            {
                Responce dr = project.queryDocumentExistPathExternal(guid, null);
                if (dr != null) return dr.id;
                db.Document document = new db.Document() { uuid = Guid.NewGuid().ToString("N"), external_uuid = guid, type = db.DocumentType.sheet, created_project_revision_id = project.currentProjectRev.id };
                dbc.Insert(document);
                return document.id;
            }
            /// <summary>
            /// Builds the description for an imported sheet. Without an existing description, it
            /// creates one with descriptionTitle set to the import name. When the title key is
            /// missing, it adds one to the existing object, which changes existingSheet.desc
            /// itself. Otherwise it updates the title and the last path item only where they still
            /// match the old sheet.
            /// </summary>
            internal vim.ObjectDescripData BuildDescription(Sheet existingSheet)
            {
                int index = -1;
                vim.ObjectDescripData descData = null;

                // Each step uses null-conditional access, so a null sheet, desc or descriptions
                // list ends up in the new-description branch.
                if (existingSheet?.desc?.descriptions != null)
                {
                    index = existingSheet.desc.descriptions.FindIndex(d => d.key == "descriptionTitle");
                    descData = existingSheet.desc;
                }

                if (descData == null)
                {
                    descData = new vim.ObjectDescripData();
                    descData.SetDesc("descriptionTitle", this.sSheetImport.name);
                }
                else if (index == -1)
                {
                    descData.SetDesc("descriptionTitle", this.sSheetImport.name);
                }
                else
                {
                    // Only values that still equal the old sheet name or number are replaced.
                    // Example: old name "A", title "A", new name "B" gives title "B". A title the
                    // user changed to "Plan" stays "Plan".
                    if (existingSheet.sheet != null)
                    {
                        //changed name and number ->
                        if (descData.descriptions[index].value == existingSheet.sheet.name)
                            descData.descriptions[index].value = this.sSheetImport.name;

                        // Writes into this.path, so path must hold at least one item when this
                        // branch is reached. The change is also visible to the caller's list.
                        if (existingSheet.sheet.number == this.path[this.path.Count - 1])
                            this.path[this.path.Count - 1] = this.sSheetImport.number;
                        //changed name and number <-
                    }
                    else
                        Log.Write("existingSheet.sheet is null : [{0}]", existingSheet.ToString());
                }

                return descData;
            }
            /// <summary>
            /// The initializer assigns items first, but it holds the same list that
            /// BuildDescription then changes. So the returned items carry any renumbered last
            /// element.
            /// </summary>
            internal vim.PathLocation BuildPathLocation(Sheet existingSheet)
            {
                return new vim.PathLocation()
                {
                    items = this.path,
                    desc = BuildDescription(existingSheet),
                    tags = existingSheet?.tags
                };
            }
            /// <summary>
            /// Builds the path DocumentContent for the current revision and its serialized
            /// PathLocation bytes. It does not insert anything, so writing both to the database is
            /// left to the caller.
            /// </summary>
            internal void CreatePathContent(int documentId, Sheet sheet, out DocumentContent pathContent, out byte[] pathContentLocation)
            {
                pathContent = new DocumentContent()
                {
                    document_id = documentId,
                    project_revision_id = project.currentProjectRev.id,
                    type = DocumentContentType.path
                };

                var pathLocation = BuildPathLocation(sheet);

                pathContentLocation = vim.PathLocation.SerializeToBytes(pathLocation);
            }
        }
    }
}
