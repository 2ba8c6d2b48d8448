/*
 * Converts marker files into the current project's cache, runs the local-to-cloud conversion, and
 * provides helpers for clash-import operations, bind transforms, external RFI requests, error
 * notifications, cache-folder clearing, log counts and last-access lookup.
 * ConvertLocalToCloudAsync exports every loaded marker to a temporary file and deletes the
 * markers. It then resets the custom workflow, prepares an ImportCustom through convertPrepare or
 * CreateAndFillImportCustomAsync, and feeds the file back through import with new GUIDs, all
 * inside one cache transaction. import rewrites each marker's identity fields and commits each
 * marker in its own transaction. It shares uploading_disabled, ignoreEvents and projectReference
 * with the rest of the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using amazon;
using amazon.lib;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ralveto;
using vim.AppOp;
using System.Collections.Concurrent;
using ralveto.db;
using Utils = ralveto.Utils;
using System.Runtime.CompilerServices;
using SQLite;

namespace vim
{
    public partial class MarkerAPI
    {
        /// <summary>
        /// Opens the file only to read its custom workflow configuration and hand it to
        /// ImportCustom.PrepareConvert; no markers are read here. Any exception is logged and
        /// returned as a failed ResultInfo paired with a null ImportCustom, so callers must check
        /// the first item before using the second.
        /// </summary>
        private (ResultInfo, ImportCustom) convertPrepare(Context ctx, string file_name)
        {
            try
            {
                using (vimmrk from_cache = vimmrk.Open(file_name))
                {
                    SCustom inCustom_SCustom = from_cache.LoadCustom();

                    ImportCustom importCustom = new ImportCustom();
                    importCustom.PrepareConvert(inCustom_SCustom);

                    return (ResultInfo.Ok, importCustom);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                return (ResultInfo.FromException(ex), null);
            }
        }


        /// <summary>
        /// Inserts the file's markers into the cache, one transaction per marker, and returns the
        /// first failing result, UserCancel on cancellation, or Ok. With renameGuids each marker
        /// gets a new GUID, and a new markup comment GUID when it had one. src decides whether
        /// deleted workflows are dropped (Convert) and whether cloud notifications are refreshed at
        /// the end (Import).
        /// </summary>
        private ResultInfo import(Context ctx, IProgressReporter pr, string file_name, bool renameGuids, ImportCustom importCustom, SMarkerOperation.Src src)
        {
            // The workflow differences computed by ImportCustom are merged with
            // replacement_type_uuid before any marker is read; a failed merge returns at once,
            // before the file is opened or uploading is disabled.
            if (importCustom.diffCommentSCustom != null && !importCustom.diffCommentSCustom.IsEmpty)
            {
                if (src == SMarkerOperation.Src.Convert)
                {
                    // Only during conversion are workflows flagged as deleted removed from the
                    // differences before the merge; the removed count is only logged.
                    int removedWfCount = importCustom.diffCommentSCustom.RemoveDeletedWorkflows(null);
                    if (removedWfCount > 0)
                        Log.Write($"MarkerAPI.import: {removedWfCount} deleted workflows skipped");
                }

                ResultInfo customAfterMerge_res = cache.AddCustom(importCustom.diffCommentSCustom, importCustom.replacement_type_uuid);
                if (!customAfterMerge_res.IsOk)
                    return customAfterMerge_res;
            }

            // The reference is captured so the finally block can tell whether the project was
            // closed or switched during the import; if it was, tags, events and the upload flag
            // are left untouched and only ignoreEvents is cleared.
            ProjectReference prjRef = projectReference;
            // tagsSet_begin holds the tags already known before the import; tagsExists collects
            // only tags absent from it, so each new tag is created once, after the loop.
            HashSet<string> tagsSet_begin = new HashSet<string>();
            HashSet<string> tagsExists = new HashSet<string>();
            foreach (string tag in tagsList)
                if (!tagsSet_begin.Contains(tag))
                    tagsSet_begin.Add(tag);

            try
            {
                using (vimmrk from_cache = vimmrk.Open(file_name))
                {
                    List<SMarker> loadeds = from_cache.Load();
                    SCustom inCustom_SCustom = from_cache.LoadCustom();
                    // Falls back to the standard custom configuration when the file carries none;
                    // inCustom uploads, per marker, the custom records whose GUIDs the insert
                    // reports in u_guids.
                    CustomAPI inCustom = new CustomAPI(false, inCustom_SCustom ?? SMarker.SCustomStandard());

                    // Uploading stays blocked while markers are inserted; the finally block
                    // re-enables it only if the same project is still open.
                    uploading_disabled = true;

                    int cntStart = loadeds.Count, cntCurr = 0;

                    StringBuilder sb = new StringBuilder(1024);

                    foreach (SMarker sm0 in loadeds)
                    {
                        if (ctx.CancellationToken.IsCancellationRequested)
                            return ResultInfo.UserCancel;

                        // Progress is reported before the counter moves, so it runs from 0 up to
                        // (n-1)/n: with 4 markers it reports 0, 0.25, 0.5 and 0.75. An empty file
                        // never reaches the division.
                        pr?.Report(default(ProgressReporterCmd).SetProgress((float)cntCurr / (float)cntStart));
                        cntCurr++;

                        // Clash markers are skipped unless clashAutomation is true; a null project
                        // or Params counts as disabled. Skipped markers are gathered in sb and
                        // logged once after the loop.
                        if (sm0.rclash != null && project?.Params?.clashAutomation != true)
                        {
                            sb.AppendLine($"clash-issue: #{sm0.id} | \'{sm0.title}\', reason: no CD supported for this project");
                            continue;
                        }

                        //append tags if tag creation is enabled
                        if (cache.IsEnable(null, Marker.OP.CreateTag))
                        {
                            // New tags are collected only when tag creation is permitted; a marker
                            // without tags adds nothing.
                            if (sm0.tags != null)
                            {
                                foreach (string tag in sm0.tags)
                                {
                                    if (!tagsSet_begin.Contains(tag) && !tagsExists.Contains(tag))
                                        tagsExists.Add(tag);
                                }
                            }
                        }

                        // Server-side identity is cleared so the marker goes in as a new record:
                        // id 0, no author, no link data, and times reset by resetTimes.
                        sm0.id = 0;
                        sm0.author = null;
                        sm0.ClearLinks();
                        sm0.ClearProcore();
                        resetTimes(sm0);

                        // Backfills missing data: a null title whose t_title is set becomes an
                        // empty string, and unset t_status and t_custom_type take the creation
                        // time.
                        if (sm0.title == null && sm0.t_title != DateTime.MinValue) sm0.title = string.Empty;
                        if (sm0.t_status == DateTime.MinValue) sm0.t_status = sm0.created;
                        if (sm0.t_custom_type == DateTime.MinValue) sm0.t_custom_type = sm0.created;

                        // The old markup GUID and the original guid are kept because the
                        // extraction calls below look data up by the file's original guid, and the
                        // insert receives both the old and new markup GUIDs.
                        Guid markupPrevGuid = sm0.markups_comment_GUID; ;
                        Guid markupGuid = markupPrevGuid;
                        var guid_origin = sm0.guid;

                        // An empty markup GUID stays empty; only a set one is replaced.
                        // update_guid runs after GUID is assigned.
                        if (renameGuids)
                        {
                            if (markupPrevGuid != Guid.Empty)
                            {
                                markupGuid = Guid.NewGuid();
                                sm0.markups_comment_GUID = markupGuid;
                            }
                            sm0.GUID = Guid.NewGuid();

                            sm0.update_guid();
                        }

                        // The lookup uses the GUID after any renaming, and its result is passed
                        // unchanged to the insert.
                        Marker m = GetLoaded(sm0.GUID);

                        SMarker.Snapshot snapshot0 = sm0.snapshot;
                        // When a Differences comment carries a previous marker with a snapshot,
                        // the first such snapshot replaces the marker's own, and its time becomes
                        // the creation time.
                        if (snapshot0 != null)
                        {
                            if (sm0.comments != null && sm0.comments.Count > 0)
                            {
                                foreach (SMarker.Comment it in sm0.comments)
                                {
                                    if (it.type == SMarker.Comment.CommentType.Differences && it.prev_marker != null && it.prev_marker.snapshot != null)
                                    {
                                        sm0.snapshot = it.prev_marker.snapshot;
                                        sm0.t_snapshot = sm0.created;
                                        break;
                                    }
                                }
                            }

                            // guid is switched back to the original for the two extractions and
                            // restored afterwards. Without an original-size image the whole
                            // snapshot is dropped, disposing the small image and clearing
                            // t_snapshot.
                            var curr_guid0 = sm0.guid;
                            sm0.guid = guid_origin;
                            sm0.snapshot.data_small = from_cache.ExtractSnapshot(sm0, true);
                            sm0.snapshot.data_original = from_cache.ExtractSnapshot(sm0, false);
                            if (sm0.snapshot.data_original == null)
                            {
                                sm0.snapshot.data_small?.Dispose();
                                sm0.snapshot = null;
                                sm0.t_snapshot = DateTime.MinValue;
                                Log.Write("MarkerImport: skip Snapshot {0}", sm0.title);
                            }
                            sm0.guid = curr_guid0;
                        }

                        // Visual operations are extracted under the original guid and stored under
                        // the current guid; when nothing is extracted, no file is added and guid
                        // is still restored.
                        if (sm0.visual_operations != null && !string.IsNullOrEmpty(sm0.visual_operations.file_name))
                        {
                            var curr_guid = sm0.guid;
                            sm0.guid = guid_origin;
                            var stream = from_cache.ExtractVO(sm0, sm0.visual_operations);
                            if (stream != null)
                            {
                                sm0.guid = curr_guid;
                                cache.addVOFile(sm0, sm0.visual_operations, stream, true);
                            }
                            sm0.guid = curr_guid;
                        }

                        // Each marker's transaction inserts the marker, then uploads the custom
                        // records collected in u_guids, then updates tag containment; any failure
                        // returns that result and ends the whole import.
                        ResultInfo res = cache.try_transaction_commit((dbc) =>
                        {
                            var u_guids = new HashSet<Guid>();

                            ResultInfo tx_res = cache.insert_marker_from_full_cache(dbc, sm0, m, markupPrevGuid, markupGuid, u_guids);
                            if (!tx_res.IsOk)
                                return tx_res;

                            tx_res = inCustom.cache_UploadCustom(cache, dbc, u_guids, false, true, false);
                            if (!tx_res.IsOk)
                                return tx_res;

                            // A false return from the tag update is reported as UnexpectedError.
                            if (!cache.updateMarkerTagsContains(dbc, sm0.GUID, sm0.tags))
                                return ResultInfo.UnexpectedError;

                            return ResultInfo.Ok;
                        }, false);

                        if (!res.IsOk)
                            return res;
                    }
                    
                    if (sb.Length > 0)
                    {
                        Log.Write("Not imported issues:\n" + sb.ToString());
                    }

                    return ResultInfo.Ok;
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including those thrown while opening the file, are logged and
                // returned as a result; the finally block still runs.
                Log.Write(ex.ToString());
                return ResultInfo.FromException(ex);
            }
            finally
            {
                // Post-import work runs only if the same project is still open: new tags are
                // created in one call, queued events are posted, uploading is re-enabled and, for
                // a cloud project imported with Src.Import, notifications are refreshed on the
                // main thread.
                if (ReferenceEquals(prjRef, projectReference))
                {
                    if (cache.IsEnable(null, Marker.OP.CreateTag) && tagsExists.Count > 0)
                    {
                        List<string> tag_list = tagsExists.ToList();
                        AddTags(tag_list);
                    }

                    if (enable_events)
                    {
                        // Markers collected in ignoreEvents during the import are posted as one
                        // OnMarkersAdded batch; the map is emptied before posting.
                        List<Marker> ignoreEvents_values = ignoreEvents.Values.ToList();
                        ignoreEvents.Clear();
                        postOnMarkersAdded(ignoreEvents_values);
                    }

                    uploading_disabled = false;

                    if(src == SMarkerOperation.Src.Import)
                    {
                        if (projectReference.IsCloudProject())
                        {
                            MainThreadActions.Add(() =>
                            {
                                project.notifications.FireNotificationsChanged();
                            });
                        }
                    }
                    
                }
                // ignoreEvents is cleared in every case, so markers queued for a project that was
                // closed are dropped.
                ignoreEvents.Clear();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It reopens _project with a reference built only from its
        /// file path and round-trips every marker through a temporary export file. Steps 1 to 4
        /// share one cache transaction, and a failure there closes the project and returns that
        /// result. Otherwise views and presets are converted in a fixed order, stopping at the
        /// first failure, and the project is closed either way.
        /// </summary>
        public async Task<ResultInfo> ConvertLocalToCloudAsync(Context ctx, IProgressReporter pr, ralveto.Project _project)
        {
            return await Task.Run(() =>
            {
                using (new ralveto.Utils.LogStopwatch("markers.ConvertLocalToCloudAsync"))
                {
                    var res = Marker.api.OpenProject(new OpenProjectArgs
                    {
                        project = _project,
                        projectReference = new ProjectReference(null, _project.GetProjectReference().FilePath, null),
                    });

                    if (!res.IsOk)
                        return res;

                    // The change log is emptied before anything is exported, deleted or reset.
                    cache.LogClear();

                    GetAllLoaded(out List<Marker> markers);

                    // The temporary file carries the exported markers from step 1 to step 4 and is
                    // deleted after the transaction, whatever its result.
                    string tmpFileName = Utils.GetTempFileName();

                    res = cache.try_transaction_commit((dbc) =>
                    {
                        // 1. Export all issues
                        res = Export(ctx, pr?.CreateChild(0.45f), markers, tmpFileName);
                        if (!res.IsOk)
                            return res;

                        // 2. Unload
                        foreach (Marker m in markers)
                        {
                            // Every loaded marker is removed before the re-import, so from here on
                            // the exported file is the only source of the markers.
                            Delete(m);
                        }

                        // 3. Custom workflow reset standard configuration
                        res = cache.SaveCustom(SMarker.SCustomStandard());
                        if (!res.IsOk)
                            return res;

                        ResultInfo importCustom_res;
                        ImportCustom importCustom;

                        // Projects without workflows build the ImportCustom from the exported file
                        // with CreateAndFillImportCustomAsync, blocking on .Result with a
                        // zero-weight progress child; workflow-enabled projects use convertPrepare
                        // instead.
                        if(!_project.Params.isWorkflowEnabled)
                            (importCustom_res, importCustom) = CreateAndFillImportCustomAsync(ctx, pr?.CreateChild(0f), tmpFileName, false, null).Result;
                        else
                            (importCustom_res, importCustom) = convertPrepare(ctx, tmpFileName);
                        
                        res = importCustom_res;
                        if (!res.IsOk)
                            return res;

                        // 4. Import
                        cache.UseLog = true;
                        // renameGuids is true, so every marker gets a new GUID. Src.Convert drops
                        // deleted workflows and posts no notification refresh.
                        res = import(ctx, pr?.CreateChild(0.45f), tmpFileName, true, importCustom, SMarkerOperation.Src.Convert);
                        if (!res.IsOk)
                            return res;

                        // Tags added by the re-imported markers are saved inside the same
                        // transaction.
                        cache.saveAddedTagsFromTags(dbc);

                        return ResultInfo.Ok;
                    }, false);

                    Utils.TryDeleteFile(tmpFileName);

                    if (!res.IsOk)
                    {
                        // On failure the reopened project is closed before returning, so no
                        // half-converted project stays open.
                        CloseProject();
                        return res;
                    }


                    // 5. convert unsaved views and presets
                    res = cache.searchsets.ConvertLocalToCloud();

                    if (res.IsOk)
                        res = cache.favoriteattribs.ConvertLocalToCloud();

                    if (res.IsOk)
                        res = cache.filterPresets.ConvertLocalToCloud();

                    if (res.IsOk)
                        res = cache.presets.ConvertLocalToCloud();

                    if (res.IsOk)
                        res = cache.appearsets.ConvertLocalToCloud();

                    if (res.IsOk)
                        res = cache.linkpresets.ConvertLocalToCloud();


                    CloseProject();

                    // Progress is pinned to 1 at the end whether or not the view and preset
                    // conversions succeeded.
                    pr?.Report(default(ProgressReporterCmd).SetProgress(1f));

                    return res;
                }
            });
        }

        /// <summary>
        /// Applies a batch of clash-import operations inside one cache transaction; the
        /// transaction's result is discarded. Nothing happens when no project is open.
        /// </summary>
        public void addImportClashOps(IEnumerable<SMarkerOperation> ops)
        {
            if (projectReference == null)
                return;

            cache.try_transaction_commit((dbc) =>
            {
                foreach (var op in ops)
                {
                    addImportClashOp(op);
                }
                return ResultInfo.Ok;
            }, false);
        }

        /// <summary>
        /// Tags the operation as ClashImport and applies it by code. Add creates a marker from
        /// in_marker. Readed, Change, AddComments and ReadedComments act on the loaded marker with
        /// the same GUID and do nothing when it is not loaded or in_marker is null. Other codes are
        /// ignored.
        /// </summary>
        public void addImportClashOp(SMarkerOperation op)
        {
            if (projectReference == null)
                return;

            op.src = SMarkerOperation.Src.ClashImport;

            switch (op.code)
            {
                case SMarkerOperation.Code.Add:
                    if (op.in_marker != null)
                    {
                        Marker newMarker = new Marker(op.in_marker, false, false);
                        bool ok = Add(newMarker, op.src);
                        // The added event is posted only for a successful add with events enabled
                        // and at least one subscriber.
                        if (ok && enable_events && OnMarkersAdded != null)
                        {
                            List<Marker> list = new List<Marker>(1);
                            list.Add(newMarker);
                            postOnMarkersAdded(list);
                        }
                    }
                    break;

                case SMarkerOperation.Code.Readed:
                    if (op.in_marker != null)
                    {
                        Marker marker = GetLoaded(op.in_marker.GUID);
                        if (marker != null)
                            Readed(marker);
                    }
                    break;

                case SMarkerOperation.Code.Change:
                    if (op.in_marker != null)
                    {
                        Marker marker = GetLoaded(op.in_marker.GUID);
                        if (marker != null)
                        {
                            // The loaded marker is overwritten in place from the incoming data
                            // before Change records it.
                            marker.from(op.in_marker, true);
                            Change(marker, false, op.src);
                        }
                    }
                    break;

                case SMarkerOperation.Code.AddComments:
                    if (op.in_marker != null && op.in_comments != null)
                    {
                        Marker marker = GetLoaded(op.in_marker.GUID);
                        if (marker != null)
                        {
                            List<Marker.Comment> comments = new List<Marker.Comment>();
                            foreach (SMarker.Comment sm in op.in_comments)
                            {
                                Marker.Comment comment = Marker.Comment.create(sm);
                                comments.Add(comment);
                            }

                            // multi tells addCommentsSplit whether the marker already has
                            // comments. It is read from the in-memory order list when comments are
                            // cached, and otherwise from a database count by guid.
                            bool multi = false;
                            if (cacheComments)
                                multi = marker.orderComments != null && marker.orderComments.Count > 0;
                            else
                                multi = cache.countComments(op.in_marker.guid) > 0;

                            addCommentsSplit(marker, comments, false, op.src, multi);
                        }
                    }
                    break;

                case SMarkerOperation.Code.ReadedComments:
                    if (op.in_marker != null)
                    {
                        Marker marker = GetLoaded(op.in_marker.GUID);
                        if (marker != null)
                            ReadedComments(marker);
                    }
                    break;
            }
        }

        /// <summary>
        /// Resolves the transform of a bound CAD instance. An empty id succeeds with a null
        /// transform. It fails for a missing or disposed project, an id bind3D cannot find, or
        /// cad_id 0 with a host app id of 0, 9 or 10. Otherwise the result of bind3D.GetTransform
        /// is returned.
        /// </summary>
        private bool getBindTransform(ralveto.Project.PermanentInstanceCadPartId permanentId, out Transform_d transform)
        {
            transform = null;
            if (permanentId.IsEmpty())
                return true;

            if (project == null || project.IsDisposed)
                return false;

            if (project.bind3D.Find(permanentId, out var entiryID))
            {
                if (permanentId.cad_id == 0)
                {
                    var cadHostAppID = project.bind3D.GetCadHostAppId(entiryID);
                    if (cadHostAppID == 0 || cadHostAppID == 9 || cadHostAppID == 10)
                        return false;
                }
                return project.bind3D.GetTransform(entiryID, out transform, false);
            }
            return false;
        }
        /// <summary>
        /// Fills toWorld and, when a transform was found, computes toLocal as the stored offset
        /// made relative to it; a successful lookup with a null transform leaves toLocal as the
        /// constructor set it.
        /// </summary>
        private bool fillWorldAndLocal(ralveto.Project.PermanentInstanceCadPartId permanentId, ref BindTransform tr)
        {
            if (getBindTransform(permanentId, out tr.toWorld))
            {
                if (tr.toWorld != null)
                {
                    tr.toLocal = Transform_d.AbsToRel(tr.offset, tr.toWorld);
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a permanent id from the bind's scene, CAD and instance ids; a null bind returns
        /// true with a freshly constructed BindTransform.
        /// </summary>
        public bool GetBindTransform(Marker.Bind3d bind, out BindTransform tr)
        {
            tr = new BindTransform(project);
            if (bind == null)
                return true;
            var permanentId = new ralveto.Project.PermanentInstanceCadPartId
            {
                sceneBindUniqueId = (long)bind.SceneId,
                cad_id = bind.cad_id,
                instance_cad_part_id = bind.instance_cad_part_id,
            };

            return fillWorldAndLocal(permanentId, ref tr);
        }

        /// <summary>
        /// Same as the Marker.Bind3d overload, reading scene_id from the other bind type.
        /// </summary>
        public bool GetBindTransform(Bind3d bind, out BindTransform tr)
        {
            tr = new BindTransform(project);
            if (bind == null)
                return true;
            var permanentId = new ralveto.Project.PermanentInstanceCadPartId
            {
                sceneBindUniqueId = (long)bind.scene_id,
                cad_id = bind.cad_id,
                instance_cad_part_id = bind.instance_cad_part_id,
            };

            return fillWorldAndLocal(permanentId, ref tr);
        }

        /// <summary>
        /// Re-schedules itself through MainThreadActions with a 0.100 argument until
        /// cache.existLogMarkers reports no pending log entries for the markers, then calls answer
        /// once. A cancel request also calls answer at once, so answer must check cancellation
        /// itself.
        /// </summary>
        private void waitUploading(List<Marker> markers, ralveto.ProgressAsyncInterface progress, Action answer)
        {
            
            if (progress != null && progress.isCancelRequest())
            {
                answer();
                return;
            }

            bool wait = cache.existLogMarkers(markers);
            if(wait)
            {
                List<Marker> _markers = markers;
                ralveto.ProgressAsyncInterface _progress = progress;
                Action _answer = answer;
                MainThreadActions.Add(0.100F, () =>
                {
                    waitUploading(_markers, _progress, _answer);
                });
            }
            else
            {
                answer();
            }
        }

        /// <summary>
        /// Requests creation of an external RFI for the markers after their pending uploads finish.
        /// answer receives WrongParameters for a missing project, subject, question or markers, and
        /// AccessDenied without the attach permission. Otherwise it receives UserCancel if
        /// cancelled while waiting, or the web result and url. If the project changes while waiting
        /// or during the request, answer is never called.
        /// </summary>
        public void RequestProcoreCreate(string subject, string question, string manager, 
            List<Marker> markers, ralveto.ProgressAsyncInterface progress, 
            Action<ResultInfo, string> answer)
        {
            // Wraps answer so a null callback is allowed and any exception it throws is logged
            // instead of escaping into the caller or the main-thread queue.
            Action<ResultInfo, string> doAnswer = new Action<ResultInfo, string>((resInfo, url) =>
            {
                if(answer != null)
                {
                    try
                    {
                        answer(resInfo, url);
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                    }
                }
            });

            if (projectReference == null || string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(question)
                || markers == null || markers.Count == 0)
            {
                doAnswer(new ResultInfo(Result.WrongParameters), null);
                return;
            }

            // Markers are sent to the server as GUID strings, collected before the permission
            // check.
            List<string> guids = new List<string>(markers.Count);
            foreach (var it in markers)
            {
                guids.Add(it.GUID.ToString());
            }

            if (!cache.IsEnable(null, Marker.OP.AttachIssueToProcore))
            {
                doAnswer(new ResultInfo(Result.AccessDenied), null);
                return;
            }

            ProjectReference prjRef = projectReference;
            waitUploading(markers, progress, () =>
            {
                if(!ReferenceEquals(prjRef, projectReference))
                    return;

                if (progress != null && progress.isCancelRequest())
                {
                    doAnswer(new ResultInfo(Result.UserCancel), null);
                    return;
                }

                web.Request_ProcoreCreate(projectReference, subject, question, manager, guids,
                    (resInfo, _prjRef, url) =>
                    {
                        if(!ReferenceEquals(_prjRef, projectReference))
                            return;

                        doAnswer(resInfo, url);
                    }
                );
            });
            
        }

        /// <summary>
        /// Follows the same validation, permission, wait and project-check flow as
        /// RequestProcoreCreate, but attaches the markers to the existing item RfiId instead of
        /// creating one.
        /// </summary>
        public void RequestProcoreAttach(string RfiId, 
            List<Marker> markers, ralveto.ProgressAsyncInterface progress, 
            Action<ResultInfo, string> answer)
        {
            Action<ResultInfo, string> doAnswer = new Action<ResultInfo, string>((resInfo, url) =>
            {
                if (answer != null)
                {
                    try
                    {
                        answer(resInfo, url);
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                    }
                }
            });

            if (projectReference == null || string.IsNullOrEmpty(RfiId)
                || markers == null || markers.Count == 0)
            {
                doAnswer(new ResultInfo(Result.WrongParameters), null);
                return;
            }

            List<string> guids = new List<string>(markers.Count);
            foreach (var it in markers)
            {
                guids.Add(it.GUID.ToString());
            }

            if (!cache.IsEnable(null, Marker.OP.AttachIssueToProcore))
            {
                doAnswer(new ResultInfo(Result.AccessDenied), null);
                return;
            }

            ProjectReference prjRef = projectReference;
            waitUploading(markers, progress, () =>
            {
                if (!ReferenceEquals(prjRef, projectReference))
                    return;

                if (progress != null && progress.isCancelRequest())
                {
                    doAnswer(new ResultInfo(Result.UserCancel), null);
                    return;
                }

                web.Request_ProcoreAttach(projectReference, RfiId, guids,
                    (resInfo, _prjRef, url) =>
                    {
                        if (!ReferenceEquals(_prjRef, projectReference))
                            return;

                        doAnswer(resInfo, url);
                    }
                );
            });
        }

        /// <summary>
        /// FileUpload failures always return false. Any other operation returns true when res is
        /// one of the nine listed results or ProcoreAttachToClosedIssueException. For example,
        /// NoSuchMarker gives true and UserCancel gives false.
        /// </summary>
        public static bool ErrorSkip(SMarkerOperation op, ResultInfo res)
        {
            if (op.code == SMarkerOperation.Code.FileUpload)
                return false;

            return !(res.res != Result.WrongParameters &&
                res.res != Result.NoSuchMarker &&
                res.res != Result.AccessDenied &&
                res.res != Result.RequestEntityTooLarge &&
                res.res != Result.IssueStampABBRUniqueViolation &&
                res.res != Result.ExternalConnectionException &&
                res.res != Result.ExternalConnectionBadStatusException &&
                res.res != Result.ProcoreException &&
                res.res != Result.ProcoreCreationIssueException) ||
                res.res == Result.ProcoreAttachToClosedIssueException;
        }

        /// <summary>
        /// Builds a new list on every get from the project's MarkerError notifications; it is empty
        /// when there is no live project.
        /// </summary>
        public List<MarkerError> Errors
        {
            get
            {
                List<MarkerError> list = new List<MarkerError>();
                if (project != null && !project.IsDisposed)
                {
                    project.NotificationForeach(Notification.TypeEnum.MarkerError, (item) =>
                    {
                        list.Add(new MarkerError(project, item));
                    });
                }
                return list;
            }
        }

        /// <summary>
        /// Deletes every MarkerError notification; it does nothing without a live project.
        /// </summary>
        public void ErrorsClear()
        {
            if (project != null && !project.IsDisposed)
            {
                project.NotificationDeleteAll(Notification.TypeEnum.MarkerError);
            }
        }

        public void UnloadClosedIssuesContent()
        {
            if (projectReference == null)
                return;

            cache.unloadClosedIssuesContent(markersList);
        }

        /// <summary>
        /// Collects the sheet body of each compare-sheet revision whose cde_link is null and whose
        /// project revision and sheet both resolve. Markers in a done category are skipped unless
        /// includeClosed is true. Returns null rather than an empty list when nothing matches or no
        /// project is open.
        /// </summary>
        public List<ralveto.Project.IContent> GetAllCompareSheetsContent(bool includeClosed)
        {
            List<ralveto.Project.IContent> list = null;
            if(projectReference == null)
                return list;

            foreach (Marker m in markersList)
            {
                if (!includeClosed && Marker.api.Custom.IsCategoryDone(m))
                    continue;

                if(m.compare_sheet?.Revision != null && m.compare_sheet.Revision.cde_link == null)
                {
                    Marker.SheetRevision rev = m.compare_sheet.Revision;
                    var prjRev = project.Prj4_GetRevision(rev.project_revision_uuid);
                    if (prjRev != null)
                    {
                        ralveto.Project.Sheet sheet = project.GetSheet(rev.uuid, prjRev);
                        if (sheet != null)
                        {
                            if (list == null)
                                list = new List<ralveto.Project.IContent>();

                            list.Add(sheet.body);
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Clears the project's .markers folder under the working folder. With both flags it
        /// deletes the folder outright and then the project database. With one flag it walks the
        /// folder, and the outcome is reported through the matching out result. An exception
        /// outside the walk sets both results; neither flag returns at once with both Ok.
        /// </summary>
        public static void ClearCache(ProjectReference projectReference, bool isClearDb, bool isClearContent, out ResultInfo resClearDb, out ResultInfo resClearContent)
        {
            resClearDb = ResultInfo.Ok;
            resClearContent = ResultInfo.Ok;

            if(!isClearDb && !isClearContent)
                return;

            try
            {
                // A null or empty FolderName returns with both results Ok; a null projectReference
                // throws and is reported through the catch.
                if (string.IsNullOrEmpty(projectReference.FolderName))
                    return;

                string markersFolder = System.IO.Path.Combine(Utils.GlobalConfig.GetWorkingFolder(),
                    Cache.folderName(projectReference), ".markers");

                if (!System.IO.Directory.Exists(markersFolder))
                    return;

                Log.Write("MarkerAPI.ClearCache {0}/{1}: {2}", isClearDb, isClearContent, markersFolder);

                if (isClearDb && isClearContent)
                {
                    System.IO.Directory.Delete(markersFolder, true);

                    if (isClearDb)
                        Cache.DeleteProject(projectReference, true);
                    return;
                }

                HashSet<string> db_path_files = new HashSet<string>(System.StringComparer.InvariantCultureIgnoreCase);
                HashSet<string> db_name_files = new HashSet<string>(System.StringComparer.InvariantCultureIgnoreCase);

                ResultInfo _resClearDb = ResultInfo.Ok;
                ResultInfo _resClearContent = ResultInfo.Ok;

                Func<DirectoryInfo, bool> clear = null;
                
                // The database is deleted through Cache.DeleteProject before the file walk starts.
                if (isClearDb)
                    _resClearDb = Cache.DeleteProject(projectReference, false);

                // Recursive walk that returns true only when nothing was left behind, so a parent
                // deletes a subfolder only after it was emptied. Matching is case-insensitive:
                // paths are lower-cased and both sets ignore case.
                clear = (DirectoryInfo folder) =>
                {
                    bool isEmpty = true;

                    FileInfo[] files = folder.GetFiles();
                    if (files != null)
                    {
                        foreach (FileInfo fi in files)
                        {
                            string fi_name = fi.Name;

                            // Entries named . or .. are skipped.
                            if (".".Equals(fi_name) || "..".Equals(fi_name))
                            {
                                continue;
                            }

                            string path = System.IO.Path.GetFullPath(fi.FullName).ToLowerInvariant();

                            bool exist = db_path_files.Contains(path);
                            if (!exist)
                                exist = db_name_files.Contains(fi.Name.ToLowerInvariant());

                            // Files found in db_path_files or db_name_files count as database
                            // files. A content clear keeps them and deletes the rest, while a
                            // database-only clear deletes only them; a kept file marks the folder
                            // non-empty.
                            if(isClearContent)
                            {
                                if (exist)
                                {
                                    isEmpty = false;
                                    continue;
                                }
                            }
                            else if (isClearDb)
                            {
                                if (!exist)
                                {
                                    isEmpty = false;
                                    continue;
                                }
                            }

                            try
                            {
                                // Read-only files are made writable first, because FileInfo.Delete
                                // fails on them otherwise.
                                if (fi.IsReadOnly)
                                    fi.IsReadOnly = false;
                                fi.Delete();
                            }
                            catch (Exception ex)
                            {
                                // A failed delete is stored on the result for the mode being run
                                // and marks the folder non-empty, so its parent folder is kept;
                                // the walk goes on.
                                Log.Write(ex.ToString());
                                var res = ResultInfo.FromException(ex);
                                if (isClearContent)
                                    _resClearContent = res;
                                else
                                if (isClearDb)
                                    _resClearDb = res;
                                isEmpty = false;
                            }
                        }
                    }
                    
                    DirectoryInfo[] directories = folder.GetDirectories();
                    if(directories != null)
                    {
                        foreach (DirectoryInfo di in directories)
                        {
                            string di_name = di.Name;

                            if (".".Equals(di_name) || "..".Equals(di_name))
                            {
                                continue;
                            }

                            if (clear(di))
                            {
                                try
                                {
                                    di.Delete();
                                }
                                catch (Exception ex)
                                {
                                    Log.Write(ex.ToString());
                                    var res = ResultInfo.FromException(ex);
                                    if (isClearContent)
                                        _resClearContent = res;
                                    else
                                    if (isClearDb)
                                        _resClearDb = res;
                                    isEmpty = false;
                                }
                            }
                            else
                                isEmpty = false;
                        }
                    }
                    
                    return isEmpty;
                };
                
                
                // The root .markers folder itself is never deleted here; the walk's return value
                // is ignored.
                clear(new DirectoryInfo(markersFolder));

                resClearDb = _resClearDb;
                resClearContent = _resClearContent;
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                ResultInfo res = ResultInfo.FromException(ex);

                resClearDb = res;
                resClearContent = res;
            }
        }
        
        /// <summary>
        /// Sums the row counts of the seven log tables inside try_transaction_rollback; it returns
        /// 0 when no project is open.
        /// </summary>
        public int GetAllLogsCount()
        {
            if (projectReference == null)
                return 0;

            int log_count = 0;
            cache.try_transaction_rollback((dbc) =>
            {
                log_count += dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM MarkerLog");
                log_count += dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM AppearSetLog");
                log_count += dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM FavoriteAttribLog");
                log_count += dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM FilterPresetLog");
                log_count += dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM LinkPresetLog");
                log_count += dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM PresetLog");
                log_count += dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM SearchSetLog");

                return ResultInfo.Ok;
            }, false);
            return log_count;
        }

        public TaskExportFile NewTaskExportFile()
        {
            return new TaskExportFile(this);
        }

        /// <summary>
        /// Loads the last-access map lazily on the first call, while the update time is still
        /// MinValue; an unknown project returns DateTime.MinValue.
        /// </summary>
        public DateTime ProjectLastAccess(ralveto.ProjectReference prj)
        {
            if (lastAccessMap_updateTime == DateTime.MinValue)
                lastAccessLoad();

            if (lastAccessMap.TryGetValue(prj, out SProjectLastAccess item))
                return item.lastAccess;

            return DateTime.MinValue;
        }

        /// <summary>
        /// Reads the serialized last-access list from the working folder and keys each entry by a
        /// ProjectReference rebuilt from bucket name and file path, so later duplicates overwrite
        /// earlier ones. Errors are logged, and the update time is set even on failure or a missing
        /// file, so ProjectLastAccess never retries the load.
        /// </summary>
        private void lastAccessLoad()
        {
            string sfile = System.IO.Path.Combine(ralveto.Utils.GlobalConfig.GetWorkingFolder(), lastAccessFileName);
            try
            {
                if (System.IO.File.Exists(sfile))
                {
                    SProjectsLastAccess dbe = null;
                    using (var stream = System.IO.File.OpenRead(sfile))
                    {
                        dbe = SProjectsLastAccess.Deserialize(stream);
                    }
                    if (dbe != null && dbe.list != null)
                    {
                        foreach (SProjectLastAccess it in dbe.list)
                        {
                            ralveto.ProjectReference prj = new ralveto.ProjectReference(it.projectReference.bucketName, it.projectReference.filePath);
                            lastAccessMap[prj] = it;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Write("{0}", exc);
            }
            lastAccessMap_updateTime = DateTime.UtcNow;
        }
    }
}
