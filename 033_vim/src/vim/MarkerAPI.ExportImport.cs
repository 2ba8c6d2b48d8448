/*
 * Finishes marker operations and moves markers in and out of files. endOperation takes a completed
 * SMarkerOperation and applies it to the loaded markers, which are kept in markersMap and
 * markersList. On success it adds, updates or removes markers and posts events. On failure of a
 * locally started operation it rolls the change back, either by completing a synthetic Delete
 * itself or by starting a fresh Get through beginOperation. Export writes markers, their cached
 * binary payloads and their comments to a vimmrk file in batches, and uses resetTimes to normalise
 * field timestamps on markers rebuilt from comment history. Import first builds an ImportCustom
 * mapping from the file's types and statuses, then runs import on a worker thread; generateChange
 * replays one Differences comment onto a marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using amazon;
using amazon.lib;
using Evvirel;
using ralveto;
using vim.AppOp;


namespace vim
{

    public partial class MarkerAPI
    {

        /// <summary>
        /// Results are applied only for this instance's project. The local Marker is found by GUID,
        /// and whether it exists decides between creating, updating and rolling back. A Change is
        /// also checked again after the switch: if it concerns a known marker that is no longer
        /// visible, the marker is dropped; if it concerns an unknown remote marker that now
        /// involves the current user, a full Get is requested. The method calls itself with
        /// ResultInfo.Ok for the synthetic Delete operations it builds.
        /// </summary>
        private void endOperation(SMarkerOperation op)
        {
            // The static Equals copes with either reference being null. An operation from another
            // project returns before cache.OperationComplete or disposeStreams, so those two steps
            // are not run for it here.
            if (!Equals(this.projectReference, op.projectReference))
            {
                return;
            }

            // resInfo is read once at the start, and every success or failure decision below uses
            // this value.
            var resInfo = op.ResInfo;

            // For every operation of this project, the cache is told the operation is complete and
            // its streams are released before any marker state changes, whether the result is a
            // success or a failure.
            cache.OperationComplete(op);
            disposeStreams(op);

            // in_marker stays null when the operation carries no input marker or when no loaded
            // marker has that GUID; that null is what sends Add and Get into the creation branch.
            Marker in_marker = null;

            if (op.in_marker != null)
            {
                // локальный маркер
                in_marker = GetLoaded(op.in_marker.GUID);
            }

            if (resInfo.IsOk)
            {
                // операция выполнена удачно
                List<Marker.Comment> inserted_comments_list = null;
                // Flags from both from() merges are OR-ed here, so the Get/Change path posts a
                // single change event listing every field that changed.
                Marker.Field all_changed_fields = Marker.Field.None;

                // Only Add and Get can introduce a marker that is not loaded yet. A successful
                // Change for an unknown marker skips this block and is handled later in the Change
                // follow-up.
                if (in_marker == null && (op.code == SMarkerOperation.Code.Add || op.code == SMarkerOperation.Code.Get))
                {
                    // создаем новый маркер
                    in_marker = new Marker(op.in_marker, true);
                    // The server reply is merged over the request data, so the reply's values are
                    // applied last.
                    if (op.out_marker != null) in_marker.from(op.out_marker, true);

                    // A marker the user may neither manage nor see is discarded here, before it
                    // reaches markersMap or markersList. The early return also skips the
                    // unread-comment refresh and the uploading check at the end of the method.
                    if (!IsEnable(in_marker, Marker.OP.ManageProjectRights)
                        && !in_marker.isAvailable(IsEnable(in_marker, Marker.OP.ViewPublicIssue), IsOwner))
                    {
                        // Nothing has been registered yet at this point, so returning leaves the
                        // collections unchanged.
                        return;
                    }

                    // актуальность маркеров в list сравнивается по email автора
                    if (UserInfo.IsUserEmailSameAsCurrent(
                            in_marker.Author))
                    {
                        // Это я создал - я по любому его прочитал
                    }
                    else
                    {
                        // A marker written by someone else starts out unread, and its unread
                        // comment count comes from the server reply, or 0 when there is no reply.
                        // A marker whose author matches the current user keeps its defaults.
                        in_marker.Unread = true;
                        in_marker.UnreadComments = op.out_marker != null ? op.out_marker.unread_comments : 0;
                    }

                    // The marker came back from a successful operation, so it counts as posted
                    // from the start.
                    in_marker.isPosted = true;

                    // markersMap and markersList must hold the same markers; the Delete case
                    // removes from both in the same way.
                    markersMap.Add(in_marker.GUID, in_marker);
                    markersList.Add(in_marker);

                    // A tags-changed event is posted only when addTags returns true.
                    if (addTags(in_marker.Tags)) postOnTagsChanged();

                    // Marker-added events need both the enable_events switch and at least one
                    // subscriber.
                    if (enable_events && OnMarkersAdded != null)
                    {
                        var list = new List<Marker>(1) { in_marker };
                        postOnMarkersAdded(list);
                    }

                    // addProps runs after the marker is in both collections and after the added
                    // event has been posted.
                    addProps(in_marker, true);
                }
                else if (in_marker != null)
                {
                    // маркер существует локально
                    switch (op.code)
                    {
                        // Success of an Add for a marker that is already loaded: the local marker
                        // was created before posting, and the server reply, if any, is merged into
                        // it.
                        case SMarkerOperation.Code.Add:
                            if (op.out_marker != null)
                            {
                                in_marker.from(op.out_marker, true);
                                in_marker.fromWebDefaults(op.out_marker);
                            }

                            // isPosted is true only when the cache has no logged change left for
                            // this GUID; a change that is still pending keeps it false.
                            in_marker.isPosted = !cache.existLogMarkerChange(in_marker.GUID);

                            if (addTags(in_marker.Tags)) postOnTagsChanged();

                            if (enable_events && OnMarkersAdded != null)
                            {
                                var list = new List<Marker>(1) { in_marker };
                                postOnMarkersAdded(list);
                            }

                            break;

                        // Get and Change share one path: remote property changes are applied
                        // first, then both snapshots are merged into the local marker.
                        case SMarkerOperation.Code.Get:
                        case SMarkerOperation.Code.Change:

                            // changeProps runs before the from() merges below, while in_marker
                            // still holds its earlier field values. It runs only for remote
                            // operations that carry a reply.
                            if (op.src == SMarkerOperation.Src.Remote && op.out_marker != null)
                            {
                                changeProps(in_marker, op.out_marker, true, enable_events);
                            }

                            // The request data is merged first and the reply second, so when both
                            // carry a field, the reply's value is applied last. The flags from
                            // both merges are collected.
                            all_changed_fields |= in_marker.from(op.in_marker, true);

                            if (op.out_marker != null)
                            {
                                all_changed_fields |= in_marker.from(op.out_marker, true);
                            }

                            in_marker.isPosted = !cache.existLogMarkerChange(in_marker.GUID);

                            if (addTags(in_marker.Tags)) postOnTagsChanged();

                            // No change event is posted when neither merge reported a changed
                            // field.
                            if (all_changed_fields != 0) postOnMarkerChanged(in_marker, all_changed_fields);

                            break;

                        // Delete removes the marker from both collections and its properties
                        // before the deletion event is posted; this is also the path taken by the
                        // synthetic Deletes built further down.
                        case SMarkerOperation.Code.Delete:

                            markersMap.Remove(in_marker.GUID);
                            markersList.Remove(in_marker);

                            delProps(in_marker, true);
                            postOnMarkerDeleted(in_marker);

                            break;

                        // Readed and ReadedComments change nothing here, but a remote one still
                        // reaches the unread-comment refresh after the switch.
                        case SMarkerOperation.Code.Readed:

                            break;

                        case SMarkerOperation.Code.AddComments:

                            // is_carrent is worked out only when comments came back. Otherwise it
                            // stays false, so the current-marker event cannot fire without
                            // inserted comments.
                            var is_carrent = false;
                            if (op.out_comments != null)
                            {
                                is_carrent = IsCurrentMarker(in_marker);
                                inserted_comments_list = in_marker.insertComments(op.out_comments, is_carrent);
                            }

                            // results is matched to in_comments by index and is used only when the
                            // two counts are equal. Example: three comments sent and results[1]
                            // not Ok, so only in_comments[1] is removed from the marker.
                            if (op.in_comments != null
                                && op.results != null
                                && op.in_comments.Count == op.results.Count)
                            {
                                for (int i = 0, iEnd = op.in_comments.Count; i < iEnd; i++)
                                {
                                    if (!op.results[i].ResInfo.IsOk)
                                    {
                                        in_marker.removeComment(op.in_comments[i]);
                                    }
                                }
                            }

                            // Only remote comments raise the unread count: null entries and
                            // comments by the current user are skipped. Example: three incoming
                            // comments, one null and one written by the current user, raise
                            // UnreadComments by 1.
                            if (op.src == SMarkerOperation.Src.Remote && op.out_comments != null)
                            {
                                int count = 0;
                                foreach (var sc in op.out_comments)
                                    if (sc == null)
                                    {
                                        continue;
                                    }
                                    else if (!UserInfo.IsUserEmailSameAsCurrent(sc.author))
                                    {
                                        count++;
                                    }

                                in_marker.UnreadComments += count;
                            }

                            // The comment events fire only when insertComments was called, that
                            // is, when out_comments was present.
                            if (inserted_comments_list != null)
                            {
                                postOnMarkerAddedComments(in_marker);
                                if (is_carrent) postOnCurrentMarkerAddedComments(in_marker, inserted_comments_list);
                            }

                            // For AddComments, a Header change is posted on every successful
                            // completion, whether or not any comments were inserted.
                            postOnMarkerChanged(in_marker, Marker.Field.Header);

                            break;

                        case SMarkerOperation.Code.ReadedComments:

                            break;
                    }
                }

                // Any remote operation that left a local marker in place triggers a recount of
                // unread comments.
                if (op.src == SMarkerOperation.Src.Remote && in_marker != null)
                {
                    updateMarkersUnreadedComments();
                }

                // The Change follow-up runs after the switch, so for a known marker it sees the
                // fields as they are after merging.
                if (op.code == SMarkerOperation.Code.Change)
                {
                    // Passing a null marker makes this a project-level permission check for
                    // viewing public issues.
                    var is_view_public_issue = IsEnable(null, Marker.OP.ViewPublicIssue);

                    if (in_marker != null)
                    {
                        // нам прислали обновления маркера

                        if (!IsEnable(in_marker, Marker.OP.ManageProjectRights)
                            && !in_marker.isAvailable(is_view_public_issue, IsOwner))
                        {
                            // Only db_id and GUID are copied, because the Delete path needs
                            // nothing more than the identity to find and remove the marker.
                            var markerWithGUID = new SMarker() { db_id = in_marker.db_id, GUID = in_marker.GUID };
                            markerWithGUID.update_guid();

                            var delete_op = new SMarkerOperation()
                            {
                                projectReference = this.projectReference,
                                code = SMarkerOperation.Code.Delete,
                                in_marker = markerWithGUID,
                                src = SMarkerOperation.Src.Remote,
                                delete_not_available = true,
                            };

                            // The Delete is completed at once through the success path, with
                            // delete_not_available set, instead of being sent to the server.
                            endOperation(ResultInfo.Ok, delete_op);
                        }
                    }
                    else
                    {
                        // An unknown marker from a locally started Change gets no follow-up here.
                        if (op.src == SMarkerOperation.Src.Remote)
                        {
                            // нам прислали чужой маркер
                            in_marker = new Marker(new Marker.NewArgs());
                            var changed_field = in_marker.from(op.in_marker, true);
                            if (op.out_marker != null)
                                changed_field |= in_marker.from(op.out_marker, true);

                            // если появилась видимость и есть право смотреть все проблемы по проекту
                            // и Видимость маркера - Public можно запросить get

                            var is_full_get = false;

                            // A full Get is requested when the change made the marker visible to
                            // All and the user may view public issues, when it assigned the marker
                            // to the current user, or when it added the current user to the
                            // watchers.
                            if ((changed_field & Marker.Field.Visibility) != 0 && is_view_public_issue)
                            {
                                if (in_marker.Visibility == Marker.VisibilityEnum.All) is_full_get = true;
                            }

                            // обноружение назначенного
                            if ((changed_field & Marker.Field.Assigned) != 0)
                            {
                                if (UserInfo.IsUserEmailSameAsCurrent(in_marker.Assigned))
                                {
                                    is_full_get = true;
                                }
                            }

                            // обноружение наблюдателя
                            if ((changed_field & Marker.Field.Watchers) != 0)
                                foreach (var s in in_marker.Watchers)
                                    if (UserInfo.IsUserEmailSameAsCurrent(
                                            s))
                                    {
                                        is_full_get = true;
                                        // One matching watcher is enough, so the loop stops at the
                                        // first match.
                                        break;
                                    }

                            if (is_full_get)
                            {
                                // When the Get completes it returns through endOperation, where a
                                // Get for an unknown marker creates it in the block near the top.
                                var markerWithGUID = new SMarker() { db_id = in_marker.db_id, GUID = in_marker.GUID };
                                markerWithGUID.update_guid();

                                var get_operation = new SMarkerOperation()
                                {
                                    projectReference = this.projectReference,
                                    code = SMarkerOperation.Code.Get,
                                    in_marker = markerWithGUID,
                                };

                                // Unlike the synthetic Deletes, this Get is started with
                                // beginOperation rather than completed inline.
                                beginOperation(get_operation);
                            }

                        }
                    }

                } // case Change
            }
            else
            {
                // операция выполнена не удачно

                if (in_marker != null && op.src != SMarkerOperation.Src.Remote)
                {
                    // на сервер отправлена операция, созданная локально

                    switch (op.code)
                    {
                        // A failed local Add is undone by completing a synthetic remote Delete,
                        // which removes the marker through the normal Delete path.
                        case SMarkerOperation.Code.Add:
                            var delete_marker = new SMarker() { db_id = in_marker.db_id, GUID = in_marker.GUID };
                            delete_marker.update_guid();

                            var delete_operation = new SMarkerOperation()
                            {
                                projectReference = this.projectReference,
                                code = SMarkerOperation.Code.Delete,
                                in_marker = delete_marker,
                                src = SMarkerOperation.Src.Remote,
                            };

                            endOperation(ResultInfo.Ok, delete_operation);

                            break;

                        // The existing comments explain why a failed Change is not patched from
                        // the data that was sent. The marker is fetched again instead, and
                        // isPosted is recomputed from the change log.
                        case SMarkerOperation.Code.Change:

                            // по высланным полям обновление сомнительно - мы не знаем какие были фактические
                            // при следующем синхронизации получим точные настоящие, время синхронизации внутри маркера будет неверным до перепривзяки

                            // запросить маркер заново
                            var markerWithGUID = new SMarker() { db_id = in_marker.db_id, GUID = in_marker.GUID };
                            markerWithGUID.update_guid();

                            var get_operation = new SMarkerOperation()
                            {
                                projectReference = this.projectReference,
                                code = SMarkerOperation.Code.Get,
                                in_marker = markerWithGUID,
                            };

                            beginOperation(get_operation);

                            // isPosted is set right after the Get is started, from whatever the
                            // change log holds at that moment.
                            in_marker.isPosted = !cache.existLogMarkerChange(in_marker.GUID);

                            break;

                        case SMarkerOperation.Code.AddComments:

                            if (op.in_comments != null)
                            {
                                // Every comment from the failed request is taken out again,
                                // because per-comment results are not used on this branch.
                                in_marker.removeComments(op.in_comments);

                                // поскольку мы не знаем к примеру, были ли сняты отметки о прочтении до или после сбоя, сгенерируем сообщение для обновления реузльтирующего маркера

                                if (enable_events && OnMarkerAddedComments != null)
                                {
                                    // An empty list lets current-marker listeners refresh without
                                    // reporting any new comments.
                                    var inserted_comments_list = new List<Marker.Comment>(0);

                                    postOnMarkerAddedComments(in_marker);
                                    if (IsCurrentMarker(in_marker))
                                        postOnCurrentMarkerAddedComments(in_marker, inserted_comments_list);
                                }
                            }

                            break;
                    }
                }
            }

            // check current

            if (op.src != SMarkerOperation.Src.Remote
                && op.code == SMarkerOperation.Code.Change
                && op.in_marker != null)
            {
                // Runs after any locally started Change, whether it succeeded or failed. The
                // marker is looked up again because the branches above may have removed it, and in
                // that case the update is skipped.
                var mark = GetLoaded(op.in_marker.GUID);
                if (mark != null)
                {
                    uploadingFieldsUpdate(mark);
                }
            }
        }

        /// <summary>
        /// Пустое поле -> время по умолчанию, поле не пустое и время не по умолчанию -> created
        /// </summary>
        public void resetTimes(SMarker sm)
        {
            // Each pair of lines first clears the timestamp when the field is empty, then replaces
            // any non-default timestamp with created. Example: reporter null and t_reporter set
            // gives MinValue; reporter set and t_reporter set gives created; reporter set and
            // t_reporter MinValue stays MinValue.
            if (sm.reporter == null) sm.t_reporter = DateTime.MinValue;
            if (sm.t_reporter != DateTime.MinValue) sm.t_reporter = sm.created;

            if (sm.title == null) sm.t_title = DateTime.MinValue;
            if (sm.t_title != DateTime.MinValue) sm.t_title = sm.created;

            // Status has no emptiness check, so any non-default t_status becomes created.
            if (sm.t_status != DateTime.MinValue) sm.t_status = sm.created;

            // For fields without a null state, "empty" means Guid.Empty, PriorityEnum.None,
            // default(DateTime) for deadline, and 0 for stamp_color and stamp_scale.
            if (sm.custom_type_GUID == Guid.Empty) sm.t_custom_type = DateTime.MinValue;
            if (sm.t_custom_type != DateTime.MinValue) sm.t_custom_type = sm.created;

            if (sm.priority == SMarker.PriorityEnum.None) sm.t_priority = DateTime.MinValue;
            if (sm.t_priority != DateTime.MinValue) sm.t_priority = sm.created;

            if (sm.watchers == null) sm.t_watchers = DateTime.MinValue;
            if (sm.t_watchers != DateTime.MinValue) sm.t_watchers = sm.created;

            if (sm.priority == SMarker.PriorityEnum.None) sm.t_priority = DateTime.MinValue;
            if (sm.t_visibility != DateTime.MinValue) sm.t_visibility = sm.created;

            if (sm.tags == null) sm.t_tags = DateTime.MinValue;
            if (sm.t_tags != DateTime.MinValue) sm.t_tags = sm.created;

            if (sm.deadline == default(DateTime)) sm.t_deadline = DateTime.MinValue;
            if (sm.t_deadline != DateTime.MinValue) sm.t_deadline = sm.created;

            if (sm.assigned == null) sm.t_assigned = DateTime.MinValue;
            if (sm.t_assigned != DateTime.MinValue) sm.t_assigned = sm.created;

            if (sm.camera == null) sm._t_camera = DateTime.MinValue;
            if (sm._t_camera != DateTime.MinValue) sm._t_camera = sm.created;

            if (sm.bind3d == null) sm._t_bind3d = DateTime.MinValue;
            if (sm._t_bind3d != DateTime.MinValue) sm._t_bind3d = sm.created;

            if (sm.snapshot == null) sm._t_snapshot = DateTime.MinValue;
            if (sm._t_snapshot != DateTime.MinValue) sm._t_snapshot = sm.created;

            if (sm.selections == null) sm._t_selections = DateTime.MinValue;
            if (sm._t_selections != DateTime.MinValue) sm._t_selections = sm.created;

            if (sm.selection_names == null) sm._t_selection_names = DateTime.MinValue;
            if (sm._t_selection_names != DateTime.MinValue) sm._t_selection_names = sm.created;

            if (sm.visual_operations == null) sm._t_visual_operations = DateTime.MinValue;
            if (sm._t_visual_operations != DateTime.MinValue) sm._t_visual_operations = sm.created;

            if (sm.sectioncuts == null) sm._t_sectioncuts = DateTime.MinValue;
            if (sm._t_sectioncuts != DateTime.MinValue) sm._t_sectioncuts = sm.created;

            if (sm.sheet == null) sm._t_sheet = DateTime.MinValue;
            if (sm._t_sheet != DateTime.MinValue) sm._t_sheet = sm.created;

            if (sm.compare_sheet == null) sm.t_compare_sheet = DateTime.MinValue;
            if (sm.t_compare_sheet != DateTime.MinValue) sm.t_compare_sheet = sm.created;

            if (sm.clash == null) sm._t_clash = DateTime.MinValue;
            if (sm._t_clash != DateTime.MinValue) sm._t_clash = sm.created;

            if (sm.markups == null) sm.t_markups = DateTime.MinValue;
            if (sm.t_markups != DateTime.MinValue) sm.t_markups = sm.created;

            if (sm.vis_select == null) sm._t_vis_select = DateTime.MinValue;
            if (sm._t_vis_select != DateTime.MinValue) sm._t_vis_select = sm.created;

            if (sm.color_select == null) sm._t_color_select = DateTime.MinValue;
            if (sm._t_color_select != DateTime.MinValue) sm._t_color_select = sm.created;

            if (sm.phase_select == null) sm._t_phase_select = DateTime.MinValue;
            if (sm._t_phase_select != DateTime.MinValue) sm._t_phase_select = sm.created;

            if (sm.internal_properties == null) sm.t_internal_properties = DateTime.MinValue;
            if (sm.t_internal_properties != DateTime.MinValue) sm.t_internal_properties = sm.created;

            if (sm.stamp_color == 0) sm.t_stamp_color = DateTime.MinValue;
            if (sm.t_stamp_color != DateTime.MinValue) sm.t_stamp_color = sm.created;

            if (sm.stamp_abbr == null) sm.t_stamp_abbr = DateTime.MinValue;
            if (sm.t_stamp_abbr != DateTime.MinValue) sm.t_stamp_abbr = sm.created;

            if (sm.stamp_scale == 0) sm.t_stamp_scale = DateTime.MinValue;
            if (sm.t_stamp_scale != DateTime.MinValue) sm.t_stamp_scale = sm.created;

            if (sm.pin == null) sm.t_pin = DateTime.MinValue;
            if (sm.t_pin != DateTime.MinValue) sm.t_pin = sm.created;

            if (sm.cde_links == null) sm.t_cde_links = DateTime.MinValue;
            if (sm.t_cde_links != DateTime.MinValue) sm.t_cde_links = sm.created;

            if (sm.rclash == null) sm._t_rclash = DateTime.MinValue;
            if (sm._t_rclash != DateTime.MinValue) sm._t_rclash = sm.created;

            if (sm.prop == null) sm._t_prop = DateTime.MinValue;
            if (sm._t_prop != DateTime.MinValue) sm._t_prop = sm.created;

            if (sm.default_sheet == null) sm._t_default_sheet = DateTime.MinValue;
            if (sm._t_default_sheet != DateTime.MinValue) sm._t_default_sheet = sm.created;
        }

        /// <summary>
        /// Writes the given markers, or every loaded marker when the list is null, to a new vimmrk
        /// file. The Custom data is saved first, then the marker batches. For each marker, the
        /// snapshot, visual-operation and attachment bytes are pulled from the cache and added to
        /// the file. Cancellation returns UserCancel; any exception is logged and returned as a
        /// ResultInfo.
        /// </summary>
        protected internal ResultInfo Export(Context ctx, IProgressReporter pr, List<Marker> markers,
            string file_name)
        {
            try
            {
                // A failed delete is ignored here; if the old file still blocks the path,
                // vimmrk.Create throws and the outer catch reports it.
                try
                {
                    if (File.Exists(file_name)) File.Delete(file_name);
                }
                catch
                {
                }

                // The using block closes the file on every exit, including the UserCancel return
                // inside the loop.
                using (var f = vimmrk.Create(file_name))
                {
                    f.Save(Custom.create());

                    var maskmarkers = new List<SMarker>();

                    // A null list exports every loaded marker.
                    if (markers == null) markers = markersList;

                    // Progress is reported before each marker is processed. Example: with four
                    // markers the reports are 0, 0.25, 0.5 and 0.75, followed by 1 after the loop.
                    // An empty list skips the loop, so no division by zero happens.
                    int markerCount = markers.Count;
                    int markerDone = 0;
                    // MemorySize counts the payload bytes added since the last batch save and is
                    // used only to decide when to flush.
                    long MemorySize = 0;

                    foreach (var m in markers)
                    {
                        // Cancelling leaves the batches already saved in the file, and it is not
                        // deleted.
                        if (ctx.CancellationToken.IsCancellationRequested) return ResultInfo.UserCancel;

                        pr?.Report(new ProgressReporterCmd().SetProgress((float)markerDone / markerCount));
                        markerDone++;

                        var masm = m.create();

                        #region snapshot

                        if (masm.snapshot != null)
                        {
                            // Both buffers are cleared first, so a failed extraction leaves null
                            // instead of whatever the SMarker already held. AddSnapshot is called
                            // after each successful extraction, once for the small image and once
                            // for the original.
                            masm.snapshot.data_small = masm.snapshot.data_original = null;

                            if (cache.ExtractSnapshot(masm, small: true,
                                    out masm.snapshot.data_small))
                            {
                                MemorySize += masm.snapshot.data_small.Length;
                                f.AddSnapshot(masm);
                            }

                            if (cache.ExtractSnapshot(masm, small: false,
                                    out masm.snapshot.data_original))
                            {
                                MemorySize += masm.snapshot.data_original.Length;
                                f.AddSnapshot(masm);
                            }
                        }

                        #endregion

                        #region VO

                        // Visual operations are exported only when they name a file; a null or
                        // empty file_name means there is nothing to extract.
                        if (masm.visual_operations != null && !string.IsNullOrEmpty(masm.visual_operations.file_name)
                           )
                        {
                            if (cache.ExtractVO(masm, masm.visual_operations, out var cut_data))
                            {
                                MemorySize += cut_data.Length;
                                f.AddVO(masm, masm.visual_operations, cut_data);
                            }
                        }

                        #endregion

                        #region comment

                        // In memory-only mode comments come from GetOrderComments on the loaded
                        // marker; otherwise they are read from the cache by GUID.
                        if (cache.OnlyMem)
                        {
                            var comments_for_load_from_files = GetOrderComments(m);
                            if (comments_for_load_from_files != null)
                                masm.comments = Marker.Comment.create(comments_for_load_from_files);
                        }
                        else
                        {
                            masm.comments = cache.GetComments(m.GUID);
                        }

                        // When there are comments, the exported marker is rebuilt with GetState
                        // from the comment history. The comments and the three markups fields are
                        // copied over from the first SMarker, and resetTimes then aligns its
                        // timestamps with created.
                        if (masm.comments?.Count > 0) // последние экспорт маркеров проихсодил без adjustComments
                        {
                            var prewComment = default(Marker.Comment);
                            var specifiedMarker = GetState(m, default, out prewComment,
                                masm.comments); //поскольку в файле бекапа был alien state
                            var newMasm = specifiedMarker.create();
                            newMasm.comments = masm.comments; //тогда как нарерху есть свойства о самих файлах
                            newMasm.markups = masm.markups;
                            newMasm.markups_comment_guid = masm.markups_comment_guid;
                            newMasm.markups_comment_GUID = masm.markups_comment_GUID;

                            masm = newMasm;
                            resetTimes(masm);
                        }

                        #endregion

                        // Links are cleared on the final SMarker, so the call also applies to a
                        // marker rebuilt just above.
                        masm.ClearLinks();
                        masm.ClearProcore();

                        #region comment_file
                        if (masm.comments != null)
                        {
                            foreach (var c in masm.comments)
                            {
                                // Attachment and markups comments carry two payloads; the small
                                // one is extracted only when ExistSmall reports it exists.
                                if (c.type == SMarker.Comment.CommentType.Attachment
                                    || c.type == SMarker.Comment.CommentType.Markups)
                                {
                                    c.data_small = c.data_original = null;
                                    if (c.ExistSmall() && cache.ExtractAttachment(masm, c, true, out c.data_small))
                                    {
                                        MemorySize += c.data_small.Length;
                                        f.AddAttachment(masm, c, true);
                                    }

                                    if (cache.ExtractAttachment(masm, c, false, out c.data_original))
                                    {
                                        MemorySize += c.data_original.Length;
                                        f.AddAttachment(masm, c, true);
                                    }
                                }
                                else if (c.type == SMarker.Comment.CommentType.Differences)
                                {
                                    if (c.prev_marker != null && c.prev_marker.snapshot != null)

                                    {
                                        c.prev_marker.snapshot.data_small =
                                            c.prev_marker.snapshot.data_original = null;

                                        if (cache.ExtractSnapshot(masm, c.prev_marker.snapshot, small: true,
                                                out c.prev_marker.snapshot.data_small))
                                        {
                                            MemorySize += c.prev_marker.snapshot.data_small.Length;
                                            f.AddSnapshot(masm, c.prev_marker.snapshot);
                                        }

                                        if (cache.ExtractSnapshot(masm, c.prev_marker.snapshot, small: false,
                                                out c.prev_marker.snapshot.data_original))
                                        {
                                            MemorySize += c.prev_marker.snapshot.data_original.Length;
                                            f.AddSnapshot(masm, c.prev_marker.snapshot);
                                        }
                                    }

                                    if (c.new_marker != null && c.new_marker.snapshot != null)

                                    {
                                        c.new_marker.snapshot.data_small = c.new_marker.snapshot.data_original = null;

                                        if (cache.ExtractSnapshot(masm, c.new_marker.snapshot, true,
                                                out c.new_marker.snapshot.data_small))
                                        {
                                            MemorySize += c.new_marker.snapshot.data_small.Length;
                                            f.AddSnapshot(masm, c.new_marker.snapshot);
                                        }

                                        if (cache.ExtractSnapshot(masm, c.new_marker.snapshot, false,
                                                out c.new_marker.snapshot.data_original))
                                        {
                                            MemorySize += c.new_marker.snapshot.data_original.Length;
                                            f.AddSnapshot(masm, c.new_marker.snapshot);
                                        }
                                    }

                                    if (c.prev_marker != null && c.prev_marker.visual_operations != null &&
                                        !string.IsNullOrEmpty(c.prev_marker.visual_operations.file_name)
                                       )
                                    {
                                        if (cache.ExtractVO(masm, c.prev_marker.visual_operations, out var cut_data))
                                        {
                                            MemorySize += cut_data.Length;
                                            f.AddVO(masm, c.prev_marker.visual_operations, cut_data);
                                        }
                                    }

                                    if (c.new_marker != null && c.new_marker.visual_operations != null &&
                                        !string.IsNullOrEmpty(c.new_marker.visual_operations.file_name)
                                       )
                                    {
                                        if (cache.ExtractVO(masm, c.new_marker.visual_operations, out var cut_data))
                                        {
                                            MemorySize += cut_data.Length;
                                            f.AddVO(masm, c.new_marker.visual_operations, cut_data);
                                        }
                                    }
                                }
                            }
                        }

                        #endregion comment_file

                        // Markers are kept in memory until a batch is flushed.
                        maskmarkers.Add(masm);

                        // A batch is flushed when it holds more than 100 markers or more than 100
                        // MiB (104,857,600 bytes) of payload. Example: adding the 101st marker
                        // triggers a save, after which the list and the byte counter both start
                        // from zero.
                        if (maskmarkers.Count > 100 || MemorySize > 100 * 1024 * 1024)
                        {
                            f.Save(maskmarkers);
                            maskmarkers.Clear();
                            MemorySize = 0;
                        }
                    }

                    // The last, partly filled batch is saved after the loop; an empty list results
                    // in no extra save call.
                    if (maskmarkers.Count > 0)
                    {
                        f.Save(maskmarkers);
                    }

                    pr?.Report(new ProgressReporterCmd().SetProgress(1F));
                }

                return ResultInfo.Ok;
            }
            catch (Exception ex)
            {
                // Every exception, including one raised by file creation, is logged and turned
                // into a ResultInfo instead of being thrown.
                Log.Write(ex.ToString());
                return ResultInfo.FromException(ex);
            }
        }

        /// <summary>
        /// Adds the local user as a watcher and sends the change, but only when the cache allows
        /// EditIAmWathcher and tryAddLocalUserAsWatcher returns true; the src and clash-sync flags
        /// are passed on to Change unchanged.
        /// </summary>
        private void checkIAmWathcher(Marker marker, SMarkerOperation.Src src, bool isClashSync, bool isRClashSync)
        {
            if (cache.IsEnableMarker(marker, Marker.OP.EditIAmWathcher))
            {
                if (tryAddLocalUserAsWatcher(marker))
                {
                    Change(marker, true, src, isClashSync, isRClashSync);
                }
            }
        }

        /// <summary>
        /// Imports markers from a vimmrk file in two steps: the type and status mapping is prepared
        /// first, which may involve importCustomGui, and then import runs on the thread pool with
        /// Src.Import.
        /// </summary>
        public async Task<ResultInfo> Import(
            Context ctx,
            IProgressReporter? pr,
            string file_name,
            ITypeAndStatusMappingUI? importCustomGui
        )
        {
            // Without a project reference there is nowhere to import into, so the method stops
            // before opening the file.
            if (projectReference == null)
            {
                return new ResultInfo(Result.UnexpectedError);
            }

            // must be taken before async call to avoid "cross thread" errors
            var isWorkflowEnabled = Marker.api.project.Params.isWorkflowEnabled;

            // The preparation step gets a child progress reporter weighted 0f. It returns both the
            // ResultInfo and the mapping, and the mapping is null whenever the result is not Ok.
            var prepareResult = await CreateAndFillImportCustomAsync(ctx, pr?.CreateChild(0f), file_name, isWorkflowEnabled, importCustomGui);
            var res = prepareResult.Item1;
            var importCustom = prepareResult.Item2;

            if (!res.IsOk) return res;

            // GUIDs are renamed only when the project reference has a non-empty BucketName.
            var renameGuids = !string.IsNullOrEmpty(projectReference.BucketName);

            // Task.Run moves the synchronous import off the calling thread; the prepared
            // importCustom is passed in together with the GUID-renaming flag.
            var result = await Task.Run(() => import(ctx,
                pr,
                file_name,
                renameGuids,
                importCustom,
                SMarkerOperation.Src.Import));

            return result;
        }

        /// <summary>
        /// Applies one Differences comment to the marker: a copy of the marker gets each flagged
        /// field from sc.new_marker, stamped with the comment's created time, and is merged back.
        /// Returns true only when that merge reports a changed field.
        /// </summary>
        public bool generateChange(Marker m, SMarker.Comment sc)
        {
            var different_fields = sc.differences;

            if (sc.type == SMarker.Comment.CommentType.Differences && different_fields != 0)
            {
                // newMarker простой маркер (без ссылок на объект) в котором исправляются те свойтва которые были различны

                var newMarker = m.create();

                // Bit test on the Field flags. Example: diff = Title|Status and field = Status
                // give a non-zero AND, so the result is true; field = Tags gives 0, so it is
                // false.
                Func<Marker.Field, Marker.Field, bool> diff = (Marker.Field diff, Marker.Field field) =>
                    (diff & field) != 0;

                if (diff(different_fields, Marker.Field.Reporter))
                {
                    newMarker.reporter = sc.new_marker.reporter;
                    newMarker.t_reporter = sc.created;
                }

                if (diff(different_fields, Marker.Field.Title))
                {
                    newMarker.title = sc.new_marker.title;
                    newMarker.t_title = sc.created;
                }

                // Status and CustomStatus both write status_auto and t_status, so when both flags
                // are set the CustomStatus block runs second and its values remain.
                if (diff(different_fields, Marker.Field.Status))
                {
                    newMarker.status = sc.new_marker.status;
                    newMarker.status_auto = sc.new_marker.status_auto;
                    newMarker.t_status = sc.created;
                }

                if (diff(different_fields, Marker.Field.CustomStatus))
                {
                    newMarker.custom_status_GUID = sc.new_marker.custom_status_GUID;
                    newMarker.status_auto = sc.new_marker.status_auto;
                    newMarker.t_status = sc.created;
                }

                if (diff(different_fields, Marker.Field.CustomType))
                {
                    newMarker.custom_type_GUID = sc.new_marker.custom_type_GUID;
                    newMarker.t_custom_type = sc.created;
                }

                if (diff(different_fields, Marker.Field.Priority))
                {
                    newMarker.priority = sc.new_marker.priority;
                    newMarker.t_priority = sc.created;
                }

                if (diff(different_fields, Marker.Field.Watchers))
                {
                    newMarker.watchers = sc.new_marker.watchers;
                    newMarker.t_watchers = sc.created;
                }

                if (diff(different_fields, Marker.Field.Visibility))
                {
                    newMarker.visibility = sc.new_marker.visibility;
                    newMarker.t_visibility = sc.created;
                }

                if (diff(different_fields, Marker.Field.Tags))
                {
                    newMarker.tags = sc.new_marker.tags;
                    newMarker.t_tags = sc.created;
                }

                if (diff(different_fields, Marker.Field.Deadline))
                {
                    newMarker.deadline = sc.new_marker.deadline;
                    newMarker.t_deadline = sc.created;
                }

                if (diff(different_fields, Marker.Field.Assigned))
                {
                    newMarker.assigned = sc.new_marker.assigned;
                    newMarker.t_assigned = sc.created;
                }

                if (diff(different_fields, Marker.Field.Camera))
                {
                    newMarker.camera = sc.new_marker.camera;
                    newMarker._t_camera = sc.created;
                }

                if (diff(different_fields, Marker.Field.Bind3d))
                {
                    newMarker.bind3d = sc.new_marker.bind3d;
                    newMarker._t_bind3d = sc.created;
                }

                if (diff(different_fields, Marker.Field.Selections))
                {
                    newMarker.selections = sc.new_marker.selections;
                    newMarker._t_selections = sc.created;
                }

                if (diff(different_fields, Marker.Field.SelectionNames))
                {
                    newMarker.selection_names = sc.new_marker.selection_names;
                    newMarker._t_selection_names = sc.created;
                }

                if (diff(different_fields, Marker.Field.VisualOperations))
                {
                    newMarker.visual_operations = sc.new_marker.visual_operations;
                    newMarker._t_visual_operations = sc.created;
                }

                if (diff(different_fields, Marker.Field.Sectioncuts))
                {
                    newMarker.sectioncuts = sc.new_marker.sectioncuts;
                    newMarker._t_sectioncuts = sc.created;
                }

                if (diff(different_fields, Marker.Field.Sheet))
                {
                    newMarker.sheet = sc.new_marker.sheet;
                    newMarker._t_sheet = sc.created;
                }

                if (diff(different_fields, Marker.Field.CompareSheet))
                {
                    newMarker.compare_sheet = sc.new_marker.compare_sheet;
                    newMarker.t_compare_sheet = sc.created;
                }

                if (diff(different_fields, Marker.Field.Clash))
                {
                    newMarker.clash = sc.new_marker.clash;
                    newMarker._t_clash = sc.created;
                }

                if (diff(different_fields, Marker.Field.RClash))
                {
                    newMarker.rclash = sc.new_marker.rclash;
                    newMarker._t_rclash = sc.created;
                }

                if (diff(different_fields, Marker.Field.VisSelect))
                {
                    newMarker.vis_select = sc.new_marker.vis_select;
                    newMarker._t_vis_select = sc.created;
                }

                if (diff(different_fields, Marker.Field.ColorSelect))
                {
                    newMarker.color_select = sc.new_marker.color_select;
                    newMarker._t_color_select = sc.created;
                }

                if (diff(different_fields, Marker.Field.PhaseSelect))
                {
                    newMarker.phase_select = sc.new_marker.phase_select;
                    newMarker._t_phase_select = sc.created;
                }

                if (diff(different_fields, Marker.Field.InternalProperties))
                {
                    newMarker.internal_properties = sc.new_marker.internal_properties;
                    newMarker.t_internal_properties = sc.created;
                }

                if (diff(different_fields, Marker.Field.StampColor))
                {
                    newMarker.stamp_color = sc.new_marker.stamp_color;
                    newMarker.t_stamp_color = sc.created;
                }

                if (diff(different_fields, Marker.Field.StampAbbr))
                {
                    newMarker.stamp_abbr = sc.new_marker.stamp_abbr;
                    newMarker.t_stamp_abbr = sc.created;
                }

                if (diff(different_fields, Marker.Field.StampScale))
                {
                    newMarker.stamp_scale = sc.new_marker.stamp_scale;
                    newMarker.t_stamp_scale = sc.created;
                }

                if (diff(different_fields, Marker.Field.Pin))
                {
                    newMarker.pin = sc.new_marker.pin;
                    newMarker.t_pin = sc.created;
                }

                if (diff(different_fields, Marker.Field.CDELinks))
                {
                    newMarker.cde_links = sc.new_marker.cde_links;
                    newMarker.t_cde_links = sc.created;
                }

                if (diff(different_fields, Marker.Field.Prop))
                {
                    newMarker.prop = sc.new_marker.prop;
                    newMarker.t_prop = sc.created;
                }

                if (diff(different_fields, Marker.Field.DefaultSheet))
                {
                    newMarker.default_sheet = sc.new_marker.default_sheet;
                    newMarker.t_default_sheet = sc.created;
                }


                // The merge into m reports which fields actually changed, so a Differences comment
                // whose values already match m returns false.
                var changed_field = m.from(newMarker, true);
                return changed_field != 0;
            }

            // A comment of any other type, or with no difference flags, leaves m untouched.
            return false;
        }

        /// <summary>
        /// Opens the file, gathers its custom data, types, statuses and the types and statuses that
        /// differ, then initializes an ImportCustom mapping from them. Any result other than Ok,
        /// and any exception, comes back with a null mapping.
        /// </summary>
        private async Task<(ResultInfo, ImportCustom)> CreateAndFillImportCustomAsync(
            Context ctx,
            IProgressReporter? pr,
            string file_name,
            bool isWorkflowEnabled,
            ITypeAndStatusMappingUI? importCustomGui)
        {
            try
            {
                // The await on InitializeAsync sits inside the using block, so the file stays open
                // until the mapping has been initialized.
                using (var importedRawData = vimmrk.Open(file_name))
                {
                    CustomAPI inCustom;
                    Dictionary<string, HashSet<string>> importedTypeAndStatuses;
                    HashSet<string> diffTypes;
                    HashSet<string> diffStatuses;
                    // The analysis gets a child reporter weighted 1f and is passed by ref to
                    // collectCustomWundB.
                    var analyze = new ContextAndProgress(ctx, pr?.CreateChild(1f));
                    ResultInfo analyzeResultInfo;
                    (analyzeResultInfo, inCustom, importedTypeAndStatuses, diffTypes, diffStatuses) = collectCustomWundB(
                        importedRawData,
                        ref analyze);

                    // UserCancel and every other non-Ok result return the analysis ResultInfo with
                    // no mapping; Import stops on these because it checks IsOk before using the
                    // mapping.
                    switch (analyzeResultInfo.res)
                    {
                        case Result.UserCancel: return (analyzeResultInfo, null);
                        case Result.Ok: break;
                        default: return (analyzeResultInfo, null);
                    }

                    var mappedCustom = new ImportCustom();

                    var prepareResultInfo = await mappedCustom.InitializeAsync(
                        ctx,
                        importCustomGui,
                        inCustom,
                        importedTypeAndStatuses,
                        diffTypes,
                        diffStatuses,
                        isWorkflowEnabled
                    );

                    return (prepareResultInfo, mappedCustom);
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and returned as a ResultInfo, so Import receives a failed
                // result instead of an exception.
                Log.Write(e.ToString());
                return (ResultInfo.FromException(e), null);
            }
        }
    }

}
