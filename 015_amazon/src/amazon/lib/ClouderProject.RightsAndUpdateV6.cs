/*
 * Checks whether the edits held in a local project revision stay within the current user's rights,
 * can undo the ones that do not, and brings new server revisions into the local SQLite store.
 * RightChangesCheck and RightChangesRollback walk the same right groups in the same order: title
 * and thumbnail, tracks, viewpoints, folders, sheets, CAD hierarchy, then public values. Each
 * group is entered only when IsEnable reports its operation as not allowed. The check reports the
 * first forbidden change, while the rollback deletes or detaches that change. updateV6Async
 * refreshes header data, then advances a revision range and hands the rest to updateStepsV6Async,
 * which clears info branches, runs six download steps in fixed order and writes the final
 * parameters and cover thumbnail. registerCloudContent records the cloud paths of one content in
 * the CloudContent table, keyed by a hash of each lower-cased path.
 */
using SQLite;
using System;
using System.Text.Json;
using vim;
using static vim.Marker;
using vim.AppOp;
using ralveto;
using static ralveto.db.ProjectRev;
using ralveto.db;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace amazon.lib
{
    internal partial class ClouderProject : Project
    {
        /// <summary>
        /// Returns true only when the current revision is on the local branch and no change in it
        /// needs a right that IsEnable denies. The first forbidden change found ends the check, so
        /// later groups are not inspected. A revision that appears in an item's content revision
        /// ids counts as having touched that item.
        /// </summary>
        internal bool RightChangesCheck()
        {
            // Any branch type other than local gives false at once, so callers cannot tell "not
            // local" apart from "forbidden change".
            if (currentProjectRev.branch_type != ProjectBranchType.PRB_LOCAL) return false;
            // Copied into a local so the database lambdas below compare against one fixed revision
            // id.
            var cur = currentProjectRev;

            // Without the SetTitle right, three things count as forbidden: a pending title change,
            // a pending home viewpoint change, and any project thumbnail content written in this
            // revision.
            if (!IsEnable(OP.SetTitle))
            {
                if (ParamAsBool(ProjectParamType.PPT_NeedSetTitle))
                {
                    Log.Write(String.Format("No Right '{0}', title", OP.SetTitle));
                    return false;
                }

                if (ParamAsBool(ProjectParamType.PPT_NeedSetHomeViewpoint))
                {
                    Log.Write(String.Format("No Right '{0}', Home Viewpoint", OP.SetTitle));
                    return false;
                }

                // The lambda sets ok to false when at least one CT_Project_Thumb row belongs to
                // this revision. It only reads, and it returns Ok in both branches, so the flag
                // carries the answer.
                var ok = true;
                var res = try_transaction_rollback(dbc =>
                {
                    var q = dbc.Table<ralveto.db.Content>().Where(row => row.project_revision_id == cur.id && row.content_type == ContentType.CT_Project_Thumb);
                    if (q != null && q.Count() > 0)
                    {
                        ok = false;
                        return ResultInfo.Ok;
                    }
                    return ResultInfo.Ok;
                });
                if (!ok)
                {
                    Log.Write(String.Format("No Right '{0}', Project Thumb", OP.SetTitle));
                    return false;
                }
            }

            // Without the TracksEditSettings right, any track touched by this revision fails the
            // check, and so does any removed track document, since a non-empty removed list is
            // enough.
            if (!IsEnable(OP.TracksEditSettings))
            {
                var arr = GetTracks();
                if (arr != null)
                {
                    foreach (var item in arr)
                    {
                        var list = item.GetContentRevisionIds();
                        if (list.Contains(cur.id))
                        {
                            return false;
                        }
                    }
                }
                var removed = getDocumentsRemoved(DocumentType.DocTrack);
                if (removed.Count > 0)
                {
                    Log.Write(String.Format("No Right '{0}'", OP.TracksEditSettings));
                    return false;
                }
            }

            // Viewpoints fail on three separate signs: a viewpoint whose contents include this
            // revision, a removed viewpoint document, or a removed viewpoint part.
            if (!IsEnable(OP.ViewpointEditSettings))
            {
                var arr = GetViewPoints(false);
                if (arr != null)
                {
                    foreach (var item in arr)
                    {
                        var list = item.GetContentRevisionIds();
                        if (list.Contains(cur.id))
                        {
                            Log.Write(String.Format("No Right '{0}'", OP.ViewpointEditSettings));
                            return false;
                        }
                    }
                }
                var removed = getDocumentsRemoved(DocumentType.DocViewpoint);
                if (removed.Count > 0)
                {
                    Log.Write(String.Format("No Right '{0}', removed", OP.ViewpointEditSettings));
                    return false;
                }
                var removed_part = getDocumentPartsRemoved(DocumentPartType.PartViewpoint);
                if (removed_part.Count > 0)
                {
                    Log.Write(String.Format("No Right '{0}', removed", OP.ViewpointEditSettings));
                    return false;
                }
            }

            // Folders are checked under the same ViewpointEditSettings right as viewpoints. A
            // folder touched by this revision, or any removed folder document, fails the check.
            if (!IsEnable(OP.ViewpointEditSettings))
            {
                // <project_revision_id, док с исправлением/добавлением папки>
                var arr = GetFolders(false);
                if (arr != null)
                {
                    foreach (var item in arr)
                    {
                        var list = item.GetContentRevisionIds();
                        if (list.Contains(cur.id))
                        {
                            Log.Write(String.Format("No Right EditFolders == '{0}'", OP.ViewpointEditSettings));
                            return false;
                        }
                    }
                }
                var removed = getDocumentsRemoved(DocumentType.DocFolder);
                if (removed.Count > 0)
                {
                    Log.Write(String.Format("No Right EditFolders == '{0}', removed", OP.ViewpointEditSettings));
                    return false;
                }
            }
            // Unlike tracks and viewpoints, a sheet touched by this revision fails only when
            // IsEnableEdit also refuses it, so a sheet the user may edit is still allowed without
            // the general SheetsModifySettings right.
            if (!IsEnable(OP.SheetsModifySettings))
            {
                var sheetsList = GetListSheets(false);
                if (sheetsList != null)
                {
                    foreach (var item in sheetsList)
                    {
                        var list = item.GetContentRevisionIds();
                        if (list.Contains(cur.id))
                        {
                            if (!IsEnableEdit(item))
                            {
                                Log.Write(String.Format("No Right '{0}' || '{1}'", OP.SheetsModifySettings, OP.SheetsEditView));
                                return false;
                            }
                        }
                    }
                }

                // Removed sheet documents and removed sheet parts are each passed through
                // IsEnableEdit as a Sheet. Any one that is refused fails the whole check.
                var removed = getDocumentsRemoved(DocumentType.DocSheet); // только док удален
                foreach (var item in removed)
                {
                    if (!IsEnableEdit(item as Sheet))
                    {
                        Log.Write(String.Format("No Right '{0}' || '{1}'", OP.SheetsModifySettings, OP.SheetsEditView));
                        return false;
                    }
                }

                var removed_part = getDocumentPartsRemoved(DocumentPartType.PartSheet); // только док удален
                foreach (var item in removed_part)
                {
                    if (!IsEnableEdit(item as Sheet))
                    {
                        Log.Write(String.Format("No Right '{0}' || '{1}'", OP.SheetsModifySettings, OP.SheetsEditView));
                        return false;
                    }
                }

            }

            // A CAD touched by this revision and refused by IsEnableEdit is still allowed only
            // when its document was created in this revision and none of its parts were. Example
            // with cur.id 7: a document created in revision 7 with no parts created in 7 passes.
            // The same document with one part created in 7 fails, and so does a document created
            // in revision 5.
            if(!IsEnable(OP.CloudExpertModifyHierarchy))
            {
                var cads = Prj5_GetCadsExcludeHierarchy(); // только док существует
                if (cads != null)
                {
                    foreach (var doc in cads)
                    {
                        var list = doc.GetContentRevisionIds();
                        if (list.Contains(cur.id))
                        {
                            if (!IsEnableEdit(doc))
                            {
                                var enable = false;
                                // The enable flag stays false on both early returns inside the
                                // lambda, so reaching the last assignment is the only way the CAD
                                // is accepted.
                                try_transaction_rollback(dbc =>
                                {
                                    var document = dbc.Find<ralveto.db.Document>(doc.id);
                                    if (document.created_project_revision_id != cur.id) return ResultInfo.Ok; // контент создан ранее не в этой ревизии

                                    var q = dbc.Table<ralveto.db.DocumentPart>().Where(row => row.created_project_revision_id == cur.id && row.document_id == doc.id);
                                    var isCreated = q != null && q.Count() > 0;

                                    if (isCreated) return ResultInfo.Ok; // part создано в данной ревизии

                                    enable = true;
                                    return ResultInfo.Ok;
                                });
                                if (!enable)
                                {
                                    Log.Write(String.Format("No Right '{0}' || '{1}'", OP.CloudExpertModifyHierarchy, OP.CloudWriteAccess));
                                    return false;
                                }
                            }
                        }
                    }
                }
                var removed = getDocumentsRemoved(DocumentType.DocCad); // только док удален
                foreach (var item in removed)
                {
                    if (!IsEnableEdit(item as Cad))
                    {
                        Log.Write(String.Format("No Right '{0}' || '{1}'", OP.CloudExpertModifyHierarchy, OP.CloudWriteAccess));
                        return false;
                    }
                }
            }
            
            // Changed attribute definitions need SetPublicValuesAttribChanged.
            if (!IsEnable(OP.SetPublicValuesAttribChanged) && UserProps.IsChangedAttribs)
            {
                Log.Write(String.Format("No Right '{0}'", OP.SetPublicValuesAttribChanged));
                return false;
            }
            // Changed values are allowed when either of the two public-values rights is held, so
            // the attribute right also covers value changes.
            if (!IsEnable(OP.SetPublicValuesAttribChanged) && !IsEnable(OP.SetPublicValuesValueChanged) && UserProps.IsChangedValues)
            {
                Log.Write(String.Format("No Right '{0}'", OP.SetPublicValuesValueChanged));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Undoes the changes in the current local revision that the user has no right to keep,
        /// group by group, in the same order as RightChangesCheck. header supplies the title to
        /// restore. The first failing step returns its error, and groups already handled by then
        /// stay undone.
        /// </summary>
        internal ResultInfo RightChangesRollback(ClouderProjectInfo header)
        {
            // Only a local revision can be rolled back; any other branch type yields
            // ErrNotSupported.
            if (currentProjectRev.branch_type != ProjectBranchType.PRB_LOCAL) return new ResultInfo(Result.ErrNotSupported);

            var res = ResultInfo.Ok;
            var cur = currentProjectRev;

            // Without SetTitle, the title comes back from header, the home viewpoint comes back
            // from the main revision with the same number, and thumbnails written in this revision
            // are deleted.
            if (!IsEnable(OP.SetTitle))
            {
                if (ParamAsBool(ProjectParamType.PPT_NeedSetTitle))
                {
                    // The pending flag is cleared last, after the title file and the stored actual
                    // title have both been set from header.Name.
                    UpdateTitleFile(header.Name);
                    ParamSet(ProjectParamType.PPT_ActualTitle, header.Name);
                    ParamSet(ProjectParamType.PPT_NeedSetTitle, false);
                }

                if (ParamAsBool(ProjectParamType.PPT_NeedSetHomeViewpoint))
                {
                    // Looks for the main-branch revision with the same number as cur. When one
                    // exists and its home viewpoint uuid differs ignoring case, that uuid is set
                    // and the change is signalled. When none exists, nothing changes, but the flag
                    // below is still cleared.
                    res = try_transaction_commit(dbc =>
                    {
                        var q = dbc.Table<ProjectRev>().Where(row => row.number == cur.number && row.branch_type == ProjectBranchType.PRB_MAIN).FirstOrDefault();
                        if (q != null)
                        {
                            if (!String.Equals(cur.home_viewpoint_uuid, q.home_viewpoint_uuid, StringComparison.InvariantCultureIgnoreCase))
                            {
                                HomeViewPointSet(q.home_viewpoint_uuid);
                                opHomeViewPointChanged(true);
                            }
                        }
                        return ResultInfo.Ok;
                    });
                    // A failed transaction returns before the flag is cleared, so the flag stays
                    // set for a later attempt.
                    if (!res.IsOk) return res;
                    ParamSet(ProjectParamType.PPT_NeedSetHomeViewpoint, false);
                }

                // ErrNoViewerRevision serves here only as a "no thumbnail was found" result. It is
                // filtered out below, so a revision without thumbnails does not count as an error.
                res = try_transaction_commit(dbc =>
                {
                    // если были вставлены thumb, то удалем
                    var removed = false;
                    var q = dbc.Table<ralveto.db.Content>().Where(row => row.project_revision_id == cur.id && row.content_type == ContentType.CT_Project_Thumb);
                    if (q != null && q.Count() > 0)
                    {
                        foreach (var row in q) Delete(dbc, row);
                        removed = true;
                    }
                    if (!removed) return new ResultInfo(Result.ErrNoViewerRevision);
                    return ResultInfo.Ok;
                });
                if (!res.IsOk && res.res != Result.ErrNoViewerRevision) return res;
            }

            // Tracks touched by this revision are removed outright with Remove, even if they also
            // hold content from other revisions. Removed track documents each go through
            // RemoveViewerRevision. Any false result stops the rollback with ErrDelete.
            if (!IsEnable(OP.TracksEditSettings))
            {
                var arr = GetTracks();
                if (arr != null)
                {
                    foreach (var item in arr)
                    {
                        var list = item.GetContentRevisionIds();
                        if ((list).Contains(cur.id))
                        {
                            if (!item.Remove())
                                return new ResultInfo(Result.ErrDelete);
                        }
                    }
                }
                var removed = getDocumentsRemoved(DocumentType.DocTrack);
                foreach (var item in removed)
                {
                    if (!item.RemoveViewerRevision())
                        return new ResultInfo(Result.ErrDelete);
                }
            }

            // A touched viewpoint that also holds content from other revisions loses only this
            // revision through RemoveViewerRevision. One whose only content id is cur.id is
            // removed completely. Example with cur.id 7: ids [3, 7] call RemoveViewerRevision,
            // while ids [7] call Remove.
            if (!IsEnable(OP.ViewpointEditSettings))
            {
                var arrD = GetViewPoints(false);
                if (arrD != null)
                {
                    foreach (var item in arrD)
                    {
                        var list = item.GetContentRevisionIds();
                        if (list.Contains(cur.id))
                        {
                            if (list.Exists(id => id != cur.id))
                            {
                                if (!item.RemoveViewerRevision())
                                    return new ResultInfo(Result.ErrDelete);
                                continue;
                            }
                            if (!item.Remove())
                                return new ResultInfo(Result.ErrDelete);
                        }
                    }
                }
                var removed = getDocumentsRemoved(DocumentType.DocViewpoint);
                foreach (var item in removed)
                {
                    if (!item.RemoveViewerRevision())
                        return new ResultInfo(Result.ErrDelete);
                }
                // Removed viewpoint parts are handled like removed viewpoint documents, and the
                // first failure stops with ErrDelete.
                var removed_part = getDocumentPartsRemoved(DocumentPartType.PartViewpoint);
                foreach (var item in removed_part)
                {
                    if (!item.RemoveViewerRevision())
                        return new ResultInfo(Result.ErrDelete);
                }
            }

            // Folders follow the viewpoint rule under the same right: detach this revision when
            // other revisions share the folder, otherwise remove it.
            if (!IsEnable(OP.ViewpointEditSettings))
            {
                var folders = GetFolders(false);
                if (folders != null)
                {
                    foreach (var item in folders)
                    {
                        var contents = item.GetContentRevisionIds();
                        if (contents.Contains(cur.id))
                        {
                            if (contents.Exists(id => id != cur.id))
                            {
                                if (!item.RemoveViewerRevision())
                                    return new ResultInfo(Result.ErrDelete);
                                continue;
                            }
                            if (!item.Remove())
                                return new ResultInfo(Result.ErrDelete);
                        }
                    }
                }
                var removed = getDocumentsRemoved(DocumentType.DocFolder);
                foreach (var item in removed)
                {
                    if (!item.RemoveViewerRevision())
                        return new ResultInfo(Result.ErrDelete);
                }
            }

            // Only sheets that IsEnableEdit refuses are touched; sheets the user may edit keep
            // this revision's changes. For touched ones, the same rule applies: detach when shared
            // with other revisions, remove when only in this revision.
            if (!IsEnable(OP.SheetsModifySettings))
            {
                var sheetList = GetListSheets(false);
                if (sheetList != null)
                {
                    foreach (var item in sheetList)
                    {
                        if (!IsEnableEdit(item)) // можно трогать
                        {
                            var contents = item.GetContentRevisionIds();
                            if (contents.Contains(cur.id))
                            {
                                if (contents.Exists(id => id != cur.id))
                                {
                                    if (!item.RemoveViewerRevision())
                                        return new ResultInfo(Result.ErrDelete);
                                    continue;
                                }
                                if (!item.Remove())
                                    return new ResultInfo(Result.ErrDelete);
                            }
                        }
                    }
                }
                var removed = getDocumentsRemoved(DocumentType.DocSheet); // док был удален
                foreach (var item in removed)
                {
                    // Because of the short-circuit &&, RemoveViewerRevision runs only for removed
                    // sheets that IsEnableEdit refuses. An editable removed sheet is skipped and
                    // never fails.
                    if (!IsEnableEdit(item as Sheet) && !item.RemoveViewerRevision())
                        return new ResultInfo(Result.ErrDelete);
                }
                var removed_part = getDocumentPartsRemoved(DocumentPartType.PartSheet); // док был удален
                foreach (var item in removed_part)
                {
                    if (!IsEnableEdit(item as Sheet) && !item.RemoveViewerRevision())
                        return new ResultInfo(Result.ErrDelete);
                }
            }

            // The final content cleanup below runs only when the CAD group runs and every CAD it
            // meets is refused by IsEnableEdit. Any editable CAD, existing or removed, sets the
            // flag back to true and keeps the rest of this revision's content.
            var dontRefreshViewer = true;
            if (!IsEnable(OP.CloudExpertModifyHierarchy))
            {
                dontRefreshViewer = false; // по умолчанию сцена меняется, удаляем
                var cads = Prj5_GetCadsExcludeHierarchy(); // только док существует
                if (cads != null)
                {
                    foreach (var doc in cads)
                    {
                        if (!IsEnableEdit(doc)) // только для тех cad, которые можем изменять
                        {
                            var contents = doc.GetContentRevisionIds();
                            if (!contents.Contains(cur.id)) continue;

                            var clean = true;
                            // clean turns false when the document itself was created in this
                            // revision. The transaction deletes every PartCad part-content row
                            // found for the current revision, then deletes the part rows created
                            // in this revision. It returns ErrEmpty when no such rows exist, and
                            // that code is ignored below.
                            res = try_transaction_commit(dbc =>
                            {
                                var document = dbc.Find<ralveto.db.Document>(doc.id);
                                if (document.created_project_revision_id == cur.id) clean = false; // если док с парт был создан в данной ревизии, то сразу удаляем

                                var res = queryDocumentPartsRevision(DocumentPartType.PartCad, currentProjectRev);
                                if (res != null && res.Count > 0)
                                {
                                    var partIdSet = new HashSet<int>();
                                    foreach (var row in res)
                                    {
                                        // The HashSet holds each part id once, even when several
                                        // content rows share a part, so each DocumentPart row is
                                        // deleted only once after the loop.
                                        if (row.created_project_revision_id == currentProjectRev.id && !partIdSet.Contains(row.part_id)) partIdSet.Add(row.part_id);
                                        Delete(dbc, dbc.Find<DocumentPartContent>(row.content_id));
                                    }

                                    foreach (var row in partIdSet) dbc.Delete<ralveto.db.DocumentPart>(row);
                                    return ResultInfo.Ok;
                                }
                                return new ResultInfo(Result.ErrEmpty);
                            });
                            if (!res.IsOk && res.res != Result.ErrEmpty) return res;

                            // A document created in this revision stops here, with only its part
                            // rows deleted above; neither Remove nor RemoveViewerRevision is
                            // called for it.
                            if (!clean) continue;

                            // For a document from an earlier revision, the usual rule applies.
                            // Example with cur.id 7: contents [5, 7] detach this revision, while
                            // contents [7] remove the document.
                            if (contents.Exists(id => id != cur.id))
                            {
                                if (!doc.RemoveViewerRevision())
                                    return new ResultInfo(Result.ErrDelete);
                                continue;
                            }
                            if (!doc.Remove())
                                return new ResultInfo(Result.ErrDelete);
                            continue;
                        }
                        dontRefreshViewer = true;
                    }
                }
                var removed = getDocumentsRemoved(DocumentType.DocCad); // док был удален
                foreach (var item in removed)
                {
                    if (!IsEnableEdit(item as Cad)) // только для тех cad, которые можем изменять
                    {
                        if (!item.RemoveViewerRevision())
                            return new ResultInfo(Result.ErrDelete);
                        continue;
                    }
                    dontRefreshViewer = true;
                }
            }

            // проверим осталось ли что то от текущей ревизии в других местах
            if (!dontRefreshViewer)
            {
                // Deletes every Content row of this revision except the project thumbnail, whose
                // handling belongs to the SetTitle group. The scene-changed notice fires only when
                // at least one row was deleted.
                var removedContent = false;
                res = try_transaction_commit(dbc =>
                {
                    var q = dbc.Table<ralveto.db.Content>().Where(row => row.project_revision_id == cur.id);
                    if (q != null && q.Count() > 0)
                    {
                        foreach (var row in q)
                        {
                            if (row.content_type != ContentType.CT_Project_Thumb)
                            {
                                Delete(dbc, row);
                                removedContent = true;
                            }
                        }
                    }
                    return ResultInfo.Ok;
                });
                if (!res.IsOk) return res;
                if (removedContent) opViewerSceneChanged(false, true);
            }

            // The attribute and value resets use the same right rules as the check, so a value
            // change survives whenever either right is held.
            if (!IsEnable(OP.SetPublicValuesAttribChanged) && UserProps.IsChangedAttribs) UserProps.ResetAttribs();
            if (!IsEnable(OP.SetPublicValuesAttribChanged) && !IsEnable(OP.SetPublicValuesValueChanged) && UserProps.IsChangedValues) UserProps.ResetValues();
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Stores the given path as the local storage parameter. A null or empty path is ignored,
        /// and an unchanged path causes no write.
        /// </summary>
        internal void tryUpdateLocalStoragePath(string path)
        {
            if (!String.IsNullOrEmpty(path))
            {
                var storagePath = ParamAsString(ProjectParamType.PPT_LocalStoragePath);
                if (!String.Equals(storagePath, path)) ParamSet(ProjectParamType.PPT_LocalStoragePath, path);
            }
        }

        /// <summary>
        /// Deletes every info-branch revision inside one commit transaction. The first branch that
        /// DeleteBranch cannot delete ends the loop with ErrDelete, and the method returns true
        /// only for an Ok result.
        /// </summary>
        internal bool update_rollback()
        {
            return try_transaction_commit((dbc) =>
            {
                var q = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.PRB_INFO);
                if (q != null)
                {
                    foreach (var row in q)
                    {
                        // информационные ветки информации о ревизиях
                        if (!DeleteBranch(row, true)) return new ResultInfo(Result.ErrDelete);
                    }
                }

                return ResultInfo.Ok;
            }).res == Result.Ok;
        }

        /// <summary>
        /// Brings the local store up to toRevisionNum, starting at fromRevisionNum. Title and small
        /// preview link are refreshed first from the server header. A loop then moves the range
        /// past revisions that are already stored, and updateStepsV6Async downloads the rest.
        /// </summary>
        internal async System.Threading.Tasks.Task<ResultInfo> updateV6Async(Context ctx, IProgressReporter pr, int fromRevisionNum, int toRevisionNum)
        {
            // обновим если есть отличия в загловке(название и изображение)
            if(!Prj4_IsEmpty() && !ParamAsBool(ProjectParamType.PPT_NeedSetTitle))
            {
                // The title is refreshed only for a non-empty project with no pending local title
                // change, and only when the server name differs from PPT_ActualTitle. A failed
                // header request is ignored.
                var (ri, result) = await GetHeaderAsync(ctx, GetProjectReference()).ConfigureAwait(false);
                if (ri.IsOk)
                {
                    var title = result.Name;
                    var title2 = ParamAsString(ProjectParamType.PPT_ActualTitle);
                    if (!String.Equals(title2, title))
                        Prj4_UpdateTitle(title, false);
                }
            }
            // обновим панель избранных
            {
                // The header is fetched again, and the small preview link is written only when it
                // differs from the stored value. A failed request leaves the stored link
                // unchanged.
                var (ri, result) = await GetHeaderAsync(ctx, GetProjectReference()).ConfigureAwait(false);
                if (ri.IsOk)
                {
                    var fav1 = result.SmallPreviewLink;
                    var fav2 = ParamAsString(ProjectParamType.PPT_PreviewSmallImageDataLink);
                    if (!String.Equals(fav2, fav1)) ParamSet(ProjectParamType.PPT_PreviewSmallImageDataLink, fav1);
                }
            }

            // Each pass reads the latest stored main revision. Example with from 3, to 9 and a
            // stored latest of 6: the first pass downloads 3 to 5 and sets from to 6. The next
            // pass matches 6, records parameters and moves to 7. If the latest stored revision is
            // still 6, the loop then breaks and the final call downloads 7 to 9.
            while (true)
            {
                ProjectRev lastMainRev = null;
                // The lambda only reads; it sets lastMainRev when a main revision exists. An id of
                // 0 leaves it null.
                try_transaction_rollback(dbc =>
                {
                    var lastMainRevId = Prj4_QueryLastRevision(ProjectBranchType.PRB_MAIN);
                    if (lastMainRevId != 0) lastMainRev = dbc.Find<ProjectRev>(lastMainRevId);
                    return ResultInfo.Ok;
                });
                // With no main revision, or one older than the requested start, the loop stops and
                // the whole range goes to the final download.
                if (lastMainRev == null || lastMainRev.number < fromRevisionNum) break; //проект устарел

                // When the start equals the latest stored main revision, its data is already
                // present, so only the revision-number parameters are written before moving one
                // revision forward.
                if (fromRevisionNum == lastMainRev.number)
                {
                    // мы уже получили последнюю ревизию, обновляем только параметры
                    var result = try_transaction_commit(dbc =>
                    {
                        var result = ParamSet(ProjectParamType.PPT_RevisionNumber, lastMainRev.number);
                        if (!result.IsOk) return result;

                        return updateProjectParamLastRevision();
                    });
                    if (!result.IsOk) return result;
                    ++fromRevisionNum;
                }
                else
                {
                    // A stored revision newer than the requested end stops the loop. The final
                    // call then runs with the range as it stands, which returns Ok at once when
                    // from is past to.
                    if (lastMainRev.number > toRevisionNum) // мы опередили, ждем
                        break;
                    // Downloads everything below the stored revision without a progress reporter,
                    // so that progress is reported only by the final call.
                    var to = lastMainRev.number - 1;
                    var result = await updateStepsV6Async(ctx, null, fromRevisionNum, to);
                    if (!result.IsOk) return result;
                    // Steps run in a fixed order: revisions, contents, documents, document
                    // contents, parts, part contents. Each step is awaited, and any failing
                    // step stops the chain.
                    fromRevisionNum = to + 1;
                }
            }

            // The final download is the only call given pr. It returns Ok without work when
            // fromRevisionNum exceeds toRevisionNum.
            return await updateStepsV6Async(ctx, pr, fromRevisionNum, toRevisionNum);
        }

        /// <summary>
        /// Runs six download steps for revisions from..to, each through updateStepV6Async, with its
        /// own callback that deserializes the response and writes rows in one commit transaction.
        /// The progress shares are 0.1, 0.1, 0.1, 0.3, 0.1 and 0.3, adding up to 1.0. A step that
        /// fails returns its error at once.
        /// </summary>
        private async System.Threading.Tasks.Task<ResultInfo> updateStepsV6Async(Context ctx, IProgressReporter pr, int from, int to)
        {
            ResultInfo res = ResultInfo.Ok;
            // An empty range, where from is greater than to, does nothing and returns Ok.
            if (from > to) return res;

            // очистить
            if (!update_rollback()) return new ResultInfo(Result.ErrDelete);

            // Info branches are cleared before the first step. Every revision row then must be on
            // the main branch; any other branch type aborts with ErrValue, and InsertOrReplace
            // must report exactly one written row.
            res = await updateStepV6Async(ctx, pr?.CreateChild(0.1f), Params.bucketName, Web.Methods.projectGetRevisions, from, to, root =>
                        {
                            var res = Prj5_DeserializeReleases(ctx, root);
                            if (!res.res.IsOk) return res.res;

                            var result = try_transaction_commit(dbc =>
                            {
                                foreach (var row in res.res_list)
                                {
                                    if (row.branch_type != ProjectBranchType.PRB_MAIN) return new ResultInfo(Result.ErrValue);

                                    var result = dbc.InsertOrReplace(row);
                                    if (result != 1) return new ResultInfo(Result.ErrInsert);
                                }
                                return ResultInfo.Ok;
                            });
                            if (!result.IsOk) return result;

                            return ResultInfo.Ok;
                        }, () => ResultInfo.Ok, 1000, 100).ConfigureAwait(false);
            if (!res.IsOk) return res;

            res = await updateStepV6Async(ctx, pr?.CreateChild(0.1f), Params.bucketName, Web.Methods.projectGetContents, from, to, root =>
                        {
                            var res = Prj5_DeserializeContent(ctx, root);
                            if (!res.result.IsOk) return res.result;

                            var result = try_transaction_commit(dbc =>
                            {
                                // последний пакет
                                foreach (var t in res.list.Split())
                                {
                                    if (t.Length < 1) continue;

                                    // Each chunk is expanded with duplicates before writing, so
                                    // the written count is checked against data.Count and not
                                    // against the chunk length t.Length.
                                    var data = Prj5_ContentsAddDuplicates(t);

                                    // A short count from InsertAll returns ErrInsert from inside
                                    // the transaction, which ends this step with that error.
                                    var result = dbc.InsertAll(data, "OR REPLACE", false);
                                    if (result != data.Count)
                                    {
                                        return new ResultInfo(Result.ErrInsert);
                                    }
                                }
                                return ResultInfo.Ok;
                            });
                            if (!result.IsOk) return result;

                            return ResultInfo.Ok;
                        }, () => ResultInfo.Ok, 1000, 100).ConfigureAwait(false);
            if (!res.IsOk) return res;

            res = await updateStepV6Async(ctx, pr?.CreateChild(0.1f), Params.bucketName, Web.Methods.projectGetDocuments, from, to, root =>
                        {
                            var res = Prj5_DeserializeDocuments(ctx, root);
                            if (!res.result.IsOk) return res.result;

                            var result = try_transaction_commit(dbc =>
                            {
                                foreach (var row in res.list)
                                {
                                    // Document rows are written one at a time, and each write must
                                    // report exactly one row.
                                    var result = dbc.InsertOrReplace(row);
                                    if (result != 1) return new ResultInfo(Result.ErrInsert);
                                }
                                return ResultInfo.Ok;
                            });
                            if (!result.IsOk) return result;

                            return ResultInfo.Ok;
                        }, () => ResultInfo.Ok, 1000, 1000).ConfigureAwait(false);
            if (!res.IsOk) return res;

            res = await updateStepV6Async(ctx, pr?.CreateChild(0.3f), Params.bucketName, Web.Methods.projectGetDocumentContents, from, to, root =>
                        {
                            var res = Prj5_DeserializeDocumentContents(ctx, root);
                            if (!res.result.IsOk) return res.result;

                            var result = try_transaction_commit(dbc =>
                            {
                                foreach (var t in res.list.Split())
                                {
                                    if (t.Length < 1) continue;

                                    // Document contents use the same chunk, expand and count-check
                                    // pattern as contents, again comparing against the expanded
                                    // list.
                                    var data = Prj5_DocumentContentsAddDuplicates(t);

                                    var result = dbc.InsertAll(data, "OR REPLACE", false);
                                    if (result != data.Count)
                                    {
                                        return new ResultInfo(Result.ErrInsert);
                                    }
                                }
                                return ResultInfo.Ok;
                            });
                            if (!result.IsOk) return result;

                            return ResultInfo.Ok;
                        }, () => ResultInfo.Ok, 1000, 1000).ConfigureAwait(false);
            if (!res.IsOk) return res;

            res = await updateStepV6Async(ctx, pr?.CreateChild(0.1f), Params.bucketName, Web.Methods.projectGetDocumentParts, from, to, root =>
                        {
                            var res = Prj5_DeserializeDocumentParts(ctx, root);
                            if (!res.result.IsOk) return res.result;

                            var result = try_transaction_commit(dbc =>
                            {
                                // Parts go in chunks of 1000 with no duplicate expansion, so the
                                // written count must equal the chunk size t.Length.
                                foreach (var t in res.list.Split(1000))
                                {
                                    if (t.Length < 1) continue;

                                    var result = dbc.InsertAll(t, "OR REPLACE", false);
                                    if (result != t.Length)
                                    {
                                        return new ResultInfo(Result.ErrInsert);
                                    }
                                }
                                return ResultInfo.Ok;
                            });
                            if (!result.IsOk) return result;

                            return ResultInfo.Ok;
                        }, () => ResultInfo.Ok, 1000, 1000).ConfigureAwait(false);
            if (!res.IsOk) return res;

            res = await updateStepV6Async(ctx, pr?.CreateChild(0.3f), Params.bucketName, Web.Methods.projectGetDocumentPartContents, from, to, root =>
                        {
                            var res = Prj5_DeserializeDocumentPartContents(ctx, root);
                            if (!res.result.IsOk) return res.result;

                            var result = try_transaction_commit(dbc =>
                            {
                                foreach (var t in res.list.Split(1000))
                                {
                                    if (t.Length < 1) continue;

                                    // Part contents are split into chunks of 1000 and expanded
                                    // with duplicates, so the count check uses data.Count.
                                    var data = Prj5_DocumentPartContentsAddDuplicates(t);

                                    var result = dbc.InsertAll(data, "OR REPLACE", false);
                                    if (result != data.Count)
                                    {
                                        return new ResultInfo(Result.ErrInsert);
                                    }
                                }
                                return ResultInfo.Ok;
                            });
                            if (!result.IsOk) return result;

                            return ResultInfo.Ok;
                        }, () => ResultInfo.Ok, 1000, 1000).ConfigureAwait(false);
            if (!res.IsOk) return res;

            // если все прошло
            res = try_transaction_commit(dbc =>
            {
                // This runs only after every download step returns successfully. Here the last
                // main revision number is recorded and the cover thumbnail is written.
                var result = updateProjectParamLastRevision();
                // A failure to record the last revision stops the transaction before the cover
                // thumbnail is written.
                if (!result.IsOk) return result;

                //если не было обновлений viewpoints(пример: просто упорядочили имена), то обновляем дату модификации каждого viewpoint
                if (currentProjectRev.vp_count == 0) Prj5_UpdateVPModifiedFromContent();
                // обложка
                {
                    // One thumbnail row per revision, keyed by the revision id and filled from the
                    // revision's large and small base64 images. InsertOrReplace overwrites an
                    // existing row, and its result is not checked.
                    var data = new ProjectThumb();
                    data.project_revision_id = currentProjectRev.id;
                    data.thumb = base64ContentToString(currentProjectRev.large_image_base64);
                    data.thumb_small = base64ContentToString(currentProjectRev.small_image_base64);

                    dbc.InsertOrReplace(data);
                }
                return ResultInfo.Ok;
            });

            // When the final transaction fails, the info branches are cleared again and the error
            // is returned.
            if (res.res != Result.Ok) // если все не прошло
            {
                update_rollback();
                return res;
            }
            // Progress reaches 1 only after every step and the final transaction have succeeded.
            pr?.Report(default(ProgressReporterCmd).SetProgress(1));
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Adds one CloudContent row for each path of the content that passes all filters. Skipped
        /// are CDE links, empty cloud paths, paths already registered, and locations without cloud
        /// flag bit 2. Rows go through the caller's connection dbc.
        /// </summary>
        private void registerCloudContent(SQLiteConnection dbc, IContent content)
        {
            // A null content registers nothing.
            if (content == null) return;
     
            var num_loc = content.Pathes();
            for (var i = 0; i < num_loc; ++i)
            {
                if (content.IsCDELinkByIndex(i)) continue;

                var path = content.CloudPathByIndex(i);
                if (String.IsNullOrEmpty(path)) continue;

                // The path is lower-cased before hashing, so "A/B.ifc" and "a/b.ifc" give the same
                // fingerprint, and only the first of them is registered.
                var path_lower = path.ToLowerInvariant();
                var cloud_fingerprint = (long)vim.Hash.Long(path_lower);
                // An existing row with the same fingerprint means the path is already known, so
                // duplicates across calls are skipped.
                var existed_content = dbc.Table<CloudContent>().Where(row => row.hash == cloud_fingerprint).FirstOrDefault();
                if (existed_content != null) continue;

                var loc = content.GetLocation(i);
                // The test uses bit value 2: flags 3 give 3 & 2 = 2 and pass, while flags 4 give 4
                // & 2 = 0 and are skipped.
                if ((loc.cloud_flags & 2) == 0) continue; // не статус:
                                                          // ItemLocation.CLOUD_LINK_LOCATION - прочитан из облака другого пользователя
                                                          // ItemLocation.CLOUD_LINK_SCENE   - прочитан из облака другого проекта
                                                          // ItemLocation.CLOUD_LINK_PROJECT - прочитан из облака другой ветки данного проекта

                // запишем в определенном формате
                var path_loc = new ItemLocation()
                {
                    file_name = path,
                    cloud_flags = loc.cloud_flags,
                    cloud_hash = loc.cloud_hash,
                    cloud_size = loc.cloud_size,
                    hash = loc.hash,
                    size = loc.size,
                };
                // The stored location copies the flags, hashes and sizes of the original location
                // but takes the cloud path as its file name. It is saved as serialized bytes
                // beside the fingerprint.
                var content_uri = new CloudContent()
                {
                    hash = cloud_fingerprint,
                    location = ItemLocation.SerializeToBytes(path_loc),
                };
                // A plain Insert is enough because the fingerprint lookup above has already
                // skipped known paths.
                dbc.Insert(content_uri);
            }
        }

    }

}
