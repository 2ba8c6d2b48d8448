/*
 * Merges an imported revision (fromRevision) into the target revision (toRevision) within a single
 * SQLite transaction, then refreshes project caches and sends change notifications. Execute runs
 * the merge steps in a fixed order. The steps share state through the class fields: the changes
 * and removes dictionaries, move_contents, and the editorSettingsChanged and viewerSceneChanged
 * flags. The post-commit part of Execute reads these fields to decide which caches to reload and
 * which events to raise. SaveSchedulerSettings is a reduced variant that only moves document
 * contents, stores the persistent options and updates the import settings. The documents cache is
 * switched off while either transaction runs and is restored once the commit call returns.
 */
using amazon.lib;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using vim;
using vim.AppOp;
using ralveto.db;
using System.Security.Cryptography;
using Sentry;
using System.Net.Mail;
using Microsoft.Data.Sqlite;

namespace ralveto
{
    public partial class Project
    {
        protected partial class MoveImportToViewerLogic
        {
            /// <summary>
            /// Returns UserCancel as soon as a checkpoint reports cancellation, or any non-Ok
            /// result from the commit. Otherwise it returns Ok after the post-commit updates. The
            /// checkpoints pass fractions that grow from 0 to 0.9, and the final report sets
            /// progress to 1.
            /// </summary>
            private ResultInfo Execute()
            {
                bool last_cache_enabled = project.documents_cache_enabled;
                project.documents_cache_enabled = false;

                bool needUpdatePositioning = FromScheduler && IsCadCreatedInImportRevision();

                var result = project.try_transaction_commit((SQLiteConnection dbc) =>
                {
                    if (IsCancel(0f))
                        return ResultInfo.UserCancel;
                    // ProcessCad and ProcessContent run first, so CAD and view parts the user may
                    // not keep are deleted before later steps move anything into toRevision.
                    ProcessCad(dbc); 
                    if (IsCancel(0.05f))
                        return ResultInfo.UserCancel;
                    ProcessContent(dbc); 

                    if (IsCancel(0.1f))
                        return ResultInfo.UserCancel;
                    // Parts marked as deleted are handled before documents, because
                    // DocContentsRemove keeps a document while any DocumentPart still references
                    // it. Running this step first lets a document whose parts were all removed be
                    // deleted too.
                    DeleteNotUpdatedDocumentCadParts(dbc); 
                    if (IsCancel(0.15f))
                        return ResultInfo.UserCancel;
                    DocPartContentsRemove(dbc);

                    if (IsCancel(0.2f))
                        return ResultInfo.UserCancel;
                    DocContentsRemove(dbc); 
                    if (IsCancel(0.25f))
                        return ResultInfo.UserCancel;
                    // Duplicate sheet bodies are deleted here, before KeepCdeLinksInSheets and
                    // ProcessDocuments, so those steps never move the dropped rows into
                    // toRevision.
                    RemoveDuplicateSheetDocuments(dbc); // fix wrong sheets

                    if (IsCancel(0.3f))
                        return ResultInfo.UserCancel;
                    // Rewrites sheet body rows still tagged with fromRevision. This must happen
                    // before ProcessDocuments re-tags them to toRevision.
                    KeepCdeLinksInSheets(dbc);

                    if (IsCancel(0.4f))
                        return ResultInfo.UserCancel;
                    ProcessDocuments(dbc); 

                    if (IsCancel(0.5f))
                        return ResultInfo.UserCancel;
                    RemoveDuplicateDocumentParts(dbc);
                    if (IsCancel(0.6f))
                        return ResultInfo.UserCancel;
                    ProcessDocumentParts(dbc); 
                    if (IsCancel(0.7f))
                        return ResultInfo.UserCancel;
                    ProcessHomeViewpoint(dbc); 

                    if (IsCancel(0.8f))
                        return ResultInfo.UserCancel;
                    // The slice and the ProjectRev row are dropped only after every earlier step
                    // has moved or deleted the rows tagged with fromRevision.id.
                    project.revisionSliceDrop(dbc, fromRevision); 
                    dbc.Delete<ProjectRev>(fromRevision.id);

                    // Import settings are written only when an import location exists and a real
                    // CAD id is set. An imported_cad_id of 0 means no CAD was imported.
                    if (moveImportToViewerArgs.import_local != null && moveImportToViewerArgs.imported_cad_id != 0)
                    {
                        // Evaluated here, inside the transaction and before importLocalUpdate
                        // writes the new import settings.
                        if (!FromScheduler) needUpdatePositioning = NeedUpdatePositioningForRegularExport(dbc);

                        // The flag is cleared on the argument object, so the export parameters
                        // passed to importLocalUpdate carry it as false.
                        ResetResettableOptions(moveImportToViewerArgs.import_local.export_params);

                        Cad.importLocalUpdate(project, dbc, moveImportToViewerArgs.imported_cad_id, moveImportToViewerArgs.import_local);
                        Cad.importLocalClearTmp(dbc);
                    }

                    if (IsCancel(0.9f))
                        return ResultInfo.UserCancel;
                    return MoveContentFiles();
                });

                project.documents_cache_enabled = last_cache_enabled;

                // On failure or cancellation, none of the cache reloads, notifications or
                // positioning updates below are run.
                if (!result.IsOk)
                    return result;

                // The transform is applied after the commit. When the CAD cannot be found, the
                // null-conditional call skips it.
                if (needUpdatePositioning)
                {
                    Cad importedCad = project.Prj5_GetCadExcludeHierarchy(moveImportToViewerArgs.imported_cad_id);
                    Cad.TransformData data = Cad.TransformData.FromExportParams(moveImportToViewerArgs.import_local.export_params);
                    importedCad?.TryUpdateTransformData(data);
                }

                // A non-null changes dictionary is the only case in which documents are tracked,
                // because AddChangedDocument does nothing while it is null. Without tracking, only
                // the 3D scene state notification below is sent.
                if (changes != null)
                {
                    if (editorSettingsChanged)
                        project.opEditorSettingsChanged(true);
                    if (updateScene && viewerSceneChanged)
                        project.opViewerSceneChanged(false, true);
                    // Each entry holds a cached document that ProcessDocuments touched, recorded
                    // by AddChangedDocument.
                    foreach (var p in this.changes)
                    {
                        var document = p.Value;
                        document.UpdateAfterSynk();
                    }
                    // Entries whose value is null belong to uuids that were not in the cache when
                    // recorded, so there is nothing to evict for them.
                    foreach (var p in this.removes)
                    {
                        var uuid = p.Key;
                        var document = p.Value;
                        if (document != null)
                            project.documentsCacheRemove(uuid, document, false);
                    }
                    // The sheet and viewpoint caches are marked invalid before the reload calls so
                    // that GetListSheets and GetViewPoints rebuild them from the committed data.
                    project.documents_cache_sheets_valid = false;
                    project.documents_cache_viewpoints_valid = false;
                    project.GetFolders(true);
                    project.GetViewPoints(true);
                    project.GetListSheets(true);
                    project.GetTracks();
                    // The comparison is by reference, so the event fires only when a different
                    // HomeViewPoint object is now returned.
                    var homeViewPoint = project.HomeViewPoint;
                    if (!ReferenceEquals(homeViewPoint, prevHomeViewPoint))
                    {
                        project.opHomeViewPointChanged(true);
                    }
                }
                else
                {
                    if (updateScene && viewerSceneChanged)
                        project.opScene3dStateChange(toRevision);
                }
                pr?.Report(new ProgressReporterCmd().SetProgress(1));
                return ResultInfo.Ok;
            }

            /// <summary>
            /// Only force_export_ignore_skip_link is reset; every other export parameter is passed
            /// on unchanged.
            /// </summary>
            private void ResetResettableOptions(ExportParams exportParams)
            {
                exportParams.force_export_ignore_skip_link = false;
            }

            /// <summary>
            /// Unlike Execute, this runs no cancellation checks and does not call
            /// revisionSliceDrop. Inside its transaction it only moves document contents, deletes
            /// the revision row and updates the import settings. It returns Ok after any
            /// positioning update, or the commit result if that is not Ok.
            /// </summary>
            private ResultInfo SaveSchedulerSettings()
            {
                bool last_cache_enabled = project.documents_cache_enabled;
                project.documents_cache_enabled = false;

                bool needUpdatePositioning = false;

                // The persistent options are stored for toRevision before and outside the
                // transaction.
                project.StorePersistentOptions(moveImportToViewerArgs.import_local.export_params.persistent_options, toRevision);

                var result = project.try_transaction_commit((SQLiteConnection dbc) =>
                {
                    ProcessDocuments(dbc);
                    dbc.Delete<ProjectRev>(fromRevision.id);

                    if (moveImportToViewerArgs.import_local != null && moveImportToViewerArgs.imported_cad_id != 0)
                    {
                        needUpdatePositioning = NeedUpdatePositioningForRegularExport(dbc);
                        Cad.importLocalUpdate(project, dbc, moveImportToViewerArgs.imported_cad_id, moveImportToViewerArgs.import_local);
                        Cad.importLocalClearTmp(dbc);
                    }
                    // The lambda always returns Ok; the commit result is checked after the
                    // transaction.
                    return ResultInfo.Ok;

                });

                project.documents_cache_enabled = last_cache_enabled;

                if (!result.IsOk)
                    return result;

                // Only the positioning type and name are copied into the transform, unlike the
                // FromExportParams call used by Execute.
                if (needUpdatePositioning)
                {
                    Cad importedCad = project.Prj5_GetCadExcludeHierarchy(moveImportToViewerArgs.imported_cad_id);
                    Cad.TransformData data = new Cad.TransformData
                    {
                        PositioningType = moveImportToViewerArgs.import_local.export_params.positioning_type,
                        PositioningName = moveImportToViewerArgs.import_local.export_params.positioning_name
                    };
                    importedCad?.TryUpdateTransformData(data);
                }

                return ResultInfo.Ok;
            }

            /// <summary>
            /// Sorts so that the highest number comes first. For example, with left=3 and right=7
            /// the result is 7-3=4, which is positive, so 3 is placed after 7.
            /// </summary>
            private int DescendingSortCompareResponceNumber(Responce left, Responce right)
            {
                return right.number - left.number;
            }

            /// <summary>
            /// Records the first cache entry seen for a uuid and ignores later calls for the same
            /// uuid. Uuids that are not in the documents cache are not recorded.
            /// </summary>
            private void AddChangedDocument(string uuid)
            {
                if (changes != null)
                {
                    if (!changes.ContainsKey(uuid))
                    {
                        if (project.documents_cache.TryGetValue(uuid, out IDocument document))
                            changes.Add(uuid, document);
                    }
                }
            }

            /// <summary>
            /// Unlike AddChangedDocument, this records the uuid even when it is not cached, storing
            /// a null value. Later calls for the same uuid are ignored.
            /// </summary>
            private void AddRemovedDocument(string uuid)
            {
                if (removes.ContainsKey(uuid))
                    return;
                IDocument document;
                project.documents_cache.TryGetValue(uuid, out document);
                removes.Add(uuid, document);
            }

            /// <summary>
            /// Does nothing when no CAD was imported (id 0). Otherwise it removes CAD contents the
            /// user may not add, then 2D-only data, then view parts when the import is 2D or the
            /// user may not edit viewpoints.
            /// </summary>
            private void ProcessCad(SQLiteConnection dbc)
            {
                if (moveImportToViewerArgs.imported_cad_id == 0)
                    return;

                // Without Edit3d, the import may not change other CAD documents. Their contents in
                // fromRevision are deleted unless the user has Append3d and the CAD was created in
                // a revision authored by the current user, which is the case of a newly appended
                // CAD.
                if (!project.IsEnable(Marker.OP.Edit3d, true))
                {
                    bool can_holder_append = project.IsEnable(Marker.OP.Append3d, true);
                    var deleted_revision_contents_cad = dbc.Table<DocumentContent>().Where(row => row.project_revision_id == fromRevision.id && row.document_id != moveImportToViewerArgs.imported_cad_id);
                    foreach (var deleted_revision_content_cad in deleted_revision_contents_cad)
                    {
                        var deleted_revision_cad_document = dbc.Find<db.Document>(deleted_revision_content_cad.document_id);
                        // This query covers every document other than the imported CAD, so non-CAD
                        // documents are skipped here.
                        if (deleted_revision_cad_document.type != DocumentType.cad)
                            continue;
                        if (!can_holder_append)
                        {
                            Delete(dbc, deleted_revision_content_cad);
                            continue;
                        }
                        var cad_creation_rev = dbc.Find<ProjectRev>(deleted_revision_cad_document.created_project_revision_id);
                        if (!AuthorIsCurrentUser(cad_creation_rev.author))
                            Delete(dbc, deleted_revision_content_cad);
                    }
                }

                ImportLocalLocation importLocalLocation = null;

                // The new scheduler takes the location from the arguments. Otherwise the
                // ImportLocal row for the imported CAD is used, falling back to the row whose
                // document_id is 0.
                bool useNewScheduler = Utils.UseNewScheduler();
                if (useNewScheduler)
                {
                    importLocalLocation = moveImportToViewerArgs.import_local;
                }
                else
                {
                    var import_local_row = dbc.Table<ImportLocal>().FirstOrDefault(row => row.document_id == moveImportToViewerArgs.imported_cad_id);
                    if (import_local_row == null)
                        import_local_row = dbc.Table<ImportLocal>().FirstOrDefault(row => row.document_id == 0);
                    if (import_local_row?.location != null)
                    {
                        importLocalLocation = ImportLocalLocation.Deserialize(import_local_row.location);
                    }
                }
                // This is true only when a location exists and model3d is explicitly false. With a
                // null location, the comparison of a null bool? with false yields false, so the
                // import is treated as 3D.
                bool isCad2d = importLocalLocation?.export_params.model3d == false;
                if (isCad2d)
                {
                    // A 2D import carries no 3D editor settings or scene description, so these
                    // rows are deleted from fromRevision.
                    var content = dbc.Table<db.Content>().FirstOrDefault(row => row.project_revision_id == fromRevision.id && row.content_type == ContentType.e_settings);
                    if (content != null)
                    {
                        Delete(dbc, content);
                    }

                    content = dbc.Table<db.Content>().FirstOrDefault(row => row.project_revision_id == fromRevision.id && row.content_type == ContentType.scene_desc);
                    if (content != null)
                    {
                        Delete(dbc, content);
                    }

                    // Only CAD parts created in fromRevision are deleted, contents first and then
                    // the parts. The HashSet deletes each part once, even if it has several
                    // contents.
                    var cadParts = project.queryDocumentPartsRevision(DocumentPartType.cad_part, fromRevision);
                    if (cadParts != null && cadParts.Count > 0)
                    {
                        HashSet<int> part_ids = new HashSet<int>();
                        foreach (var responce in cadParts)
                        {
                            if (responce.created_project_revision_id == fromRevision.id)
                            {
                                part_ids.Add(responce.part_id);
                                Delete(dbc, dbc.Find<DocumentPartContent>(responce.content_id));
                            }
                        }
                        foreach (var part_id in part_ids)
                        {
                            dbc.Delete<db.DocumentPart>(part_id);
                        }
                    }

                    var cadDoc = dbc.Find<db.Document>(moveImportToViewerArgs.imported_cad_id);
                    // Contents of the imported CAD in fromRevision are dropped only when the CAD
                    // existed before both revisions. A CAD created in either revision keeps them.
                    if (cadDoc.created_project_revision_id != fromRevision.id && cadDoc.created_project_revision_id != toRevision.id)
                    {
                        var cadContents = dbc.Table<DocumentContent>().Where(row => row.project_revision_id == fromRevision.id && row.document_id == cadDoc.id);
                        if (cadContents != null)
                        {
                            foreach (var item in cadContents)
                                Delete(dbc, item);
                        }
                    }
                    
                }

                // Every view part content returned for fromRevision is deleted, but a part row
                // itself is deleted only if it was created in fromRevision.
                if (isCad2d || !project.IsEnable(Marker.OP.EditViewpoints, true))
                {
                    var viewParts = project.queryDocumentPartsRevision(DocumentPartType.view, fromRevision);
                    if (viewParts != null && viewParts.Count > 0)
                    {
                        HashSet<int> part_ids = new HashSet<int>();
                        foreach (var responce in viewParts)
                        {
                            // Clears the home viewpoint on the in-memory fromRevision object when
                            // it points to a view part being removed.
                            if (fromRevision.home_viewpoint_uuid == responce.part_external_uuid)
                                fromRevision.home_viewpoint_uuid = null;
                            if (responce.created_project_revision_id == fromRevision.id)
                                part_ids.Add(responce.part_id);
                            Delete(dbc, dbc.Find<DocumentPartContent>(responce.content_id));
                        }
                        foreach (var part_id in part_ids)
                        {
                            dbc.Delete<db.DocumentPart>(part_id);
                        }
                    }
                }
    
            }

            /// <summary>
            /// For each content row in fromRevision, the row is either dropped because it matches
            /// the latest content in toRevision or moved into toRevision. Any row it replaces there
            /// is deleted. Moved rows that have a local location are queued in move_contents.
            /// </summary>
            private void ProcessContent(SQLiteConnection dbc)
            {
                // Looked up once before the loop. Any existing thumbnail in toRevision causes
                // every incoming thumbnail to be dropped.
                Responce thumbContent = project.queryContent(ContentType.thumb, toRevision);
                var contents = dbc.Table<db.Content>().Where(row => row.project_revision_id == fromRevision.id);
                foreach (var content in contents)
                {
                    if (content.content_type == ContentType.thumb)
                    {
                        if (thumbContent != null || !project.IsEnable(Marker.OP.ChangeMetadata, true))
                        {
                            Delete(dbc, content);
                            continue;
                        }
                    }

                    var content_local = ReadLocation(dbc, content);
                    var last = project.queryContent(content.content_type, toRevision);
                    if (last != null)
                    {
                        // Two equality checks are used: the raw stored location, and the local
                        // data of a content object built from the new location.
                        if (Utils.IsEquals(last.location, content_local))
                        {
                            Delete(dbc, content);
                            continue;
                        }
                        if (content_local != null)
                        {
                            var content_new = project.createContent(content, content_local);
                            if (content_new != null)
                            {
                                if (content_new.IsLocalEquals(last.location))
                                {
                                    Delete(dbc, content);
                                    continue;
                                }
                            }
                        }
                        // An older content belonging to an earlier revision is kept as history.
                        // Only a row already tagged with toRevision is deleted, because the moved
                        // row replaces it.
                        if (last.project_revision_id == toRevision.id)
                        {
                            Delete(dbc, dbc.Find<db.Content>(last.content_id));
                        }
                    }
                    content.project_revision_id = toRevision.id;
                    dbc.Update(content);
                    if (content_local != null)
                    {
                        var content_new = project.createContent(content, content_local);
                        if (content_new != null)
                            move_contents.Add(content_new);
                    }
                    // Editor settings that reach toRevision set the flag used by Execute to raise
                    // opEditorSettingsChanged.
                    if (content.content_type == ContentType.e_settings)
                        editorSettingsChanged = true;
                }
            }
            /// <summary>
            /// A path row with loc_id 0 in fromRevision marks a document part as deleted. For each
            /// such row, the part's other contents in fromRevision and all of its contents in
            /// toRevision are deleted. If rows remain from other revisions, the marker is moved
            /// into toRevision; otherwise the part and the marker are deleted.
            /// </summary>
            private void DocPartContentsRemove(SQLiteConnection dbc)
            {
                var deleted_doc_part_path_contents = dbc.Table<DocumentPartContent>().Where(row => row.project_revision_id == fromRevision.id && row.type == DocumentContentType.path && row.loc_id == 0);
                foreach (var deleted_doc_part_path_content in deleted_doc_part_path_contents)
                {
                    var doc_part = dbc.Find<db.DocumentPart>(deleted_doc_part_path_content.document_part_id);
                    // The part's external_uuid is queued for eviction from the documents cache
                    // after the commit.
                    AddRemovedDocument(doc_part.external_uuid);
                    var deleted_doc_part_contents = dbc.Table<DocumentPartContent>().Where(row => row.project_revision_id == fromRevision.id && row.type != DocumentContentType.path && row.document_part_id == deleted_doc_part_path_content.document_part_id);
                    foreach (var deleted_doc_part_content in deleted_doc_part_contents)
                        Delete(dbc, deleted_doc_part_content);
                    deleted_doc_part_contents = dbc.Table<DocumentPartContent>().Where(row => row.project_revision_id == toRevision.id && row.document_part_id == deleted_doc_part_path_content.document_part_id);
                    foreach (var deleted_doc_part_content in deleted_doc_part_contents)
                        Delete(dbc, deleted_doc_part_content);
                    // This counts the part's remaining content rows other than the marker, which
                    // by now can only come from other revisions.
                    var doc_part_contents = dbc.Table<DocumentPartContent>().Where(row => row.id != deleted_doc_part_path_content.id && row.document_part_id == deleted_doc_part_path_content.document_part_id);
                    if (doc_part_contents.Any())
                    {
                        deleted_doc_part_path_content.project_revision_id = toRevision.id;
                        dbc.Update<DocumentPartContent>(deleted_doc_part_path_content);
                    }
                    else
                    {
                        dbc.Delete<db.DocumentPart>(deleted_doc_part_path_content.document_part_id);
                        Delete(dbc, deleted_doc_part_path_content);
                    }
                }
            }
            /// <summary>
            /// Applies the same deletion-marker handling as DocPartContentsRemove to documents. A
            /// document that has no remaining contents is still kept, with its marker moved into
            /// toRevision, while any DocumentPart references it.
            /// </summary>
            private void DocContentsRemove(SQLiteConnection dbc)
            {
                var do_path_list = dbc.Table<DocumentContent>().Where(row => row.project_revision_id == fromRevision.id && row.type == DocumentContentType.path && row.loc_id == 0);
                if (do_path_list == null)
                    return;
                foreach (var item in do_path_list)
                {
                    var DocumentContentTypes = dbc.Table<DocumentContent>().Where(row => row.project_revision_id == fromRevision.id && row.type != DocumentContentType.path && row.document_id == item.document_id);
                    foreach (var documentContentType in DocumentContentTypes)
                        Delete(dbc, documentContentType);
                    DocumentContentTypes = dbc.Table<DocumentContent>().Where(row => row.project_revision_id == toRevision.id && row.document_id == item.document_id);
                    foreach (var documentContentType in DocumentContentTypes)
                        Delete(dbc, documentContentType);
                    DocumentContentTypes = dbc.Table<DocumentContent>().Where(row => row.id != item.id && row.document_id == item.document_id);
                    if (DocumentContentTypes.Any())
                    {
                        item.project_revision_id = toRevision.id;
                        dbc.Update<DocumentContent>(item);
                    }
                    else
                    {
                        var DocumentParts = dbc.Table<db.DocumentPart>().Where(row => row.document_id == item.document_id);
                        if (DocumentParts.Any())
                        {
                            item.project_revision_id = toRevision.id;
                            dbc.Update<DocumentContent>(item);
                        }
                        else
                        {
                            dbc.Delete<db.Document>(item.document_id);
                            Delete(dbc, item);
                        }
                    }
                }
            }

            /// <summary>
            /// Remove 'duplicate' of 'Sheet Document' from another new 'Project Revision'.
            /// 'Duplicate' document must satisfy the following conditions:
            ///     - sheets;
            ///     - a path to the crown was specified in the created 'Project Revision';
            ///     - there is an 'external_uuid', match older 'Sheet Document'.
            /// </summary>
            private void RemoveDuplicateSheetDocuments(SQLiteConnection dbc)
            {
                // Groups the sheet documents that have both a path and a body location in
                // fromRevision by external_uuid. Only groups with more than one entry are reduced.
                var documents = new Dictionary<string, List<Responce>>();
                var existPathDocs = project.queryDocumentsExistPath(
                        DocumentType.sheet, fromRevision);
                var countRemovedDocs = 0;

                if (existPathDocs != null)
                {
                    var uuidPathDoc = new Dictionary<int, Responce>();

                    // The dictionary is keyed by document id and keeps the first response seen for
                    // each id.
                    foreach (var d in existPathDocs)
                    {
                        if (!uuidPathDoc.ContainsKey(d.id))
                            uuidPathDoc.Add(d.id, d);
                    }

                    if (uuidPathDoc.Count > 0)
                    {
                        var existLocationDocs = project.queryDocumentsExistLocation(
                                DocumentType.sheet, DocumentContentType.body, fromRevision);

                        if (existLocationDocs != null)
                        {
                            foreach (var document in existLocationDocs)
                            {
                                if (uuidPathDoc.ContainsKey(document.id))
                                {
                                    string uuid = document.external_uuid;
                                    List<Responce> responces;

                                    if (!documents.TryGetValue(uuid, out responces))
                                    {
                                        responces = new List<Responce> { document };
                                        documents.Add(uuid, responces);
                                    }
                                    else
                                    {
                                        responces.Add(document);
                                    }
                                }
                            }
                        }
                    }
                }

                foreach (var pair in documents)
                {
                    var responceList = pair.Value;
                    if (responceList.Count <= 1)
                        continue;

                    // Entry 0, which has the highest number, is kept. For example, numbers 4, 9
                    // and 2 sort to 9, 4, 2, so the documents numbered 4 and 2 are removed and
                    // countRemovedDocs grows by 2.
                    responceList.Sort(DescendingSortCompareResponceNumber);

                    countRemovedDocs += (responceList.Count - 1);

                    for (var i = 1; i < responceList.Count; i++)
                    {
                        var responce_body = responceList[i];
                        bool removeDone = false;

                        // If the body is tagged with fromRevision, those body rows are deleted,
                        // and the document too when it was created in fromRevision.
                        if (responce_body.project_revision_id == fromRevision.id)
                        {
                            var deletedBodies = dbc.Table<DocumentContent>().Where(row => row.document_id == responce_body.id && row.project_revision_id == fromRevision.id);
                            foreach (var deleted_revision_body in deletedBodies)
                                Delete(dbc, deleted_revision_body);
                            if (responce_body.created_project_revision_id == fromRevision.id)
                            {
                                dbc.Delete<db.Document>(responce_body.id);
                                removeDone = true;
                            }
                        }

                        // Otherwise the toRevision bodies are deleted, and the document too when
                        // it was created in toRevision.
                        if (!removeDone)
                        {
                            var deletedBodies = dbc.Table<DocumentContent>().Where(row => row.document_id == responce_body.id && row.project_revision_id == toRevision.id);
                            foreach (var deleted_revision_body in deletedBodies)
                                Delete(dbc, deleted_revision_body);
                            if (responce_body.created_project_revision_id == toRevision.id)
                            {
                                dbc.Delete<db.Document>(responce_body.id);
                                removeDone = true;
                            }
                        }

                        // A document created earlier cannot be deleted, so a path-type content
                        // tagged with toRevision is inserted for it under a new GUID in
                        // 32-hex-digit form.
                        if (!removeDone)
                        {
                            var document_body = new DocumentContent
                            {
                                type = DocumentContentType.path,
                                sub_type = responce_body.sub_type,
                                document_id = responce_body.id,
                                project_revision_id = toRevision.id,
                            };
                            Insert(dbc, document_body, Guid.NewGuid().ToString("N"));
                        }
                    }

                    Log.Write("{0} dublicated for '{1}'", responceList.Count - 1, pair.Key);
                }

                Log.Write("moveImportToViewer: remove Sheet Document dublicates: {0} {1}", countRemovedDocs, DocumentType.sheet);
            }

            /// <summary>
            /// Handles each sheet body row in fromRevision whose document already has a path and a
            /// body location in toRevision. When the earlier location should win, the row is
            /// rewritten to the earlier location, carrying only the new sheet value and the earlier
            /// sub_type.
            /// </summary>
            private void KeepCdeLinksInSheets(SQLiteConnection dbc)
            {
                var sheetLinksInLastRevision = dbc.Table<DocumentContent>()
                        .Where(row => row.project_revision_id == fromRevision.id && row.type == DocumentContentType.body);

                if (sheetLinksInLastRevision == null)
                    return;

                foreach (var link in sheetLinksInLastRevision)
                {
                    var document = dbc.Find<db.Document>(link.document_id);
                    if (document.type != DocumentType.sheet)
                        continue;
                    var responseIndex = project.queryDocumentExistPath(link.document_id, toRevision);
                    if (responseIndex == null)
                    {
                        continue;
                    }
                    var responseLatest = project.queryDocumentExistLocation(link.document_id, link.type, toRevision);
                    if (responseLatest == null)
                    {
                        continue;
                    }
                    var latestSheetLocation = ReadLocation(dbc, link);
                    if (latestSheetLocation == null)
                    {
                        continue;
                    }
                    try
                    {
                        var prevSheetInfo = SheetLocation.Deserialize(responseLatest.location);
                        // The earlier location counts as a CDE link when entry 1 has both a
                        // provider and a file id.
                        bool prevIsValid = prevSheetInfo.items != null
                                && prevSheetInfo.items.Count > 1
                                && !string.IsNullOrEmpty(prevSheetInfo.items[1].cde_provider)
                                && !string.IsNullOrEmpty(prevSheetInfo.items[1].cde_file_id);
                        bool keepPrevSheetInfo = prevIsValid;
                        var schedulerSheetInfo = SheetLocation.Deserialize(latestSheetLocation);
                        if (!keepPrevSheetInfo)
                        {
                            // Without a CDE link, the earlier location is still kept when the new
                            // one has fewer than two items or an empty file name at entry 1. The
                            // || skips that check when items is null.
                            keepPrevSheetInfo = !(schedulerSheetInfo.items != null
                                    && schedulerSheetInfo.items.Count > 1)
                                    || string.IsNullOrEmpty(schedulerSheetInfo.items[1].file_name);
                        }

                        if (keepPrevSheetInfo)
                        {
                            prevSheetInfo.sheet = schedulerSheetInfo.sheet;
                            link.sub_type = responseLatest.sub_type;
                            Update(dbc, link, SheetLocation.SerializeToBytes(prevSheetInfo));
                        }
                    }
                    catch (Exception e)
                    {
                        // A location that fails to deserialize is logged, and that row stays
                        // unchanged.
                        Log.Write(e.ToString());
                    };
                }
            }

            /// <summary>
            /// Moves document contents from fromRevision into toRevision. A row is dropped when it
            /// has the same sub_type as the latest one and equals it; otherwise it replaces any row
            /// already in toRevision. Changed documents, queued files and the scene flag are
            /// recorded along the way.
            /// </summary>
            private void ProcessDocuments(SQLiteConnection dbc)
            {
                var doc_contents = dbc.Table<DocumentContent>().Where(row => row.project_revision_id == fromRevision.id);
                if (doc_contents != null)
                {
                    foreach (var doc_content in doc_contents)
                    {
                        var doc_content_local = ReadLocation(dbc, doc_content);
                        var last = project.queryDocumentExistLocation(doc_content.document_id, doc_content.type, toRevision);
                        if (last != null)
                        {
                            // When the sub_type differs, the row is never treated as equal, so it
                            // always moves in.
                            if (last.sub_type == doc_content.sub_type)
                            {
                                if (Utils.IsEquals(last.location, doc_content_local))
                                {
                                    Delete(dbc, doc_content);
                                    continue;
                                }
                                else if (doc_content_local != null)
                                {
                                    var doc = dbc.Find<db.Document>(doc_content.document_id);
                                    var doc_content_new = project.createDocumentContent(doc_content, doc.type, doc_content_local);
                                    if (doc_content_new != null)
                                    {
                                        if (doc_content_new.IsLocalEquals(last.location))
                                        {
                                            Delete(dbc, doc_content);
                                            continue;
                                        }
                                    }
                                }
                            }
                            if (last.project_revision_id == toRevision.id)
                            {
                                Delete(dbc, dbc.Find<DocumentContent>(last.content_id));
                            }
                        }

                        doc_content.project_revision_id = toRevision.id;
                        dbc.Update<DocumentContent>(doc_content);
                        var doc2 = dbc.Find<db.Document>(doc_content.document_id);
                        AddChangedDocument(doc2.external_uuid);
                        if (doc_content_local != null)
                        {
                            var doc_content_new = project.createDocumentContent(doc_content, doc2.type, doc_content_local);
                            if (doc_content_new != null)
                            {
                                // Files are queued only when the new content has no paths or entry
                                // 1 is not a CDE link. For a sheet, they are also skipped when the
                                // files match the latest content's files.
                                if (doc_content_new.Pathes() < 1 || !doc_content_new.IsCDELinkByIndex(1))
                                {
                                    if (last != null && doc2.type == DocumentType.sheet)
                                    {
                                        var doc_content_last_new = project.createDocumentContent(
                                                last.content_id, doc2.type, doc_content.type,
                                                last.sub_type, last.location, last.project_revision_id);
                                        if (doc_content_new is SheetContent doc_content_new_sheet
                                                && doc_content_last_new is SheetContent doc_content_last_sheet)
                                        {
                                            if (SheetLocation.IsFilesEquals(doc_content_new_sheet.location, doc_content_last_sheet.location))
                                                doc_content_new = null;
                                        }
                                    }
                                    if (doc_content_new != null)
                                        move_contents.Add(doc_content_new);
                                }
                            }
                        }
                        else
                        {
                            // A CAD path row without a local location has its ImportLocal row
                            // deleted.
                            if (doc2.type == DocumentType.cad && doc_content.type == DocumentContentType.path)
                            {
                                var import_local_row = dbc.Table<ImportLocal>().FirstOrDefault(row => row.document_id == doc_content.document_id);
                                if (import_local_row != null)
                                {
                                    dbc.Delete<ImportLocal>(import_local_row);
                                }
                            }
                        }
                        // Any CAD document content that moves in marks the viewer scene as changed
                        // for Execute.
                        if (doc2.type == DocumentType.cad)
                            viewerSceneChanged = true;
                    }
                }

                // Documents created in fromRevision are re-tagged with toRevision, because the
                // fromRevision row is deleted after this step.
                var docs = dbc.Table<db.Document>().Where(row => row.created_project_revision_id == fromRevision.id);
                if (docs != null)
                {
                    foreach (var doc in docs)
                    {
                        doc.created_project_revision_id = toRevision.id;
                        dbc.Update(doc);
                    }
                }
            }
        }
    }
}
