/*
 * Reconciles this local marker with the server-side SMarker `s`, one field at a time, and builds
 * the partial record to send upstream. Before each field, CompareTimes (or CompareTimesOnly, which
 * is used where no value check follows) sets flags on a shared DiffContext. If `context.gt` or a
 * value difference opens the field and the cache permits its OP, the local value is written into
 * `s`, `sd` and both halves of `diff`. Otherwise, when either time flag is set, the local value is
 * rolled back from `s` and the field is added to `disableChanges`. `sd` is returned only if at
 * least one field was pushed.
 */
using System;
using System.Collections.Generic;

namespace vim
{
    public partial class Marker
    {
        
        /// <summary>
        /// `s` is changed in place to hold every local value that is accepted. `diff` collects the
        /// before and after values and a Field bitmask. `disableChanges` is passed by ref: this
        /// method only ORs bits into it and never clears any, so the caller sees every field that
        /// was rolled back. `isClashSync` and `isRClashSync` go to every `cache.IsEnable` call
        /// except the DeleteCDELink check.
        /// </summary>
        public SMarker diff(
            ralveto.ProjectReference projectReference,
            SMarkerOperation.Src src,
            MarkerAPI.Cache cache,
            SMarker s,
            SMarker.Comment diff,
            ref Field disableChanges,
            bool isClashSync,
            bool isRClashSync
        )
        {
            // The context bundles the cache, project reference, source and this marker for
            // CompareTimes, Differs and ResetChanges. It is passed by ref throughout, so flags set
            // by one comparison are still in place when the branches after it read them.
            var context = new DiffContext
            {
                cache = cache,
                projectReference = projectReference,
                src = src,
                marker = this
            };
            // `sd` starts with only the identity fields. Each pushed field is added below, so the
            // returned object holds the identity, the version and just the changed fields with
            // their timestamps.
            var sd = new SMarker();
            sd.db_id = s.db_id;
            sd.GUID = s.GUID;
            sd.guid = s.guid;
            // Every push branch sets this flag. It also decides the internal-properties outcome
            // further down, and only fields handled before that block can have set it by then.
            var isSomethingChanged = false;
            // The current time, with the local clock offset, is stored once before any comparison.
            // Every helper that receives the context during this pass therefore sees the same
            // value.
            context.t_cur = ralveto.Utils.NowWithLocalClockOffset;

            // This is the only place in this method where the three flags are cleared explicitly.
            context.gt = false;
            context.lt = false;
            context.eq = false;

            // Each comparison takes the local time first and the server time second. Every field
            // block below then reads `context.gt` to decide on a push, and `context.lt` or
            // `context.gt` to decide on a rollback.
            CompareTimes(t_Reporter, s.t_reporter, ref context);

            {
                // Either `context.gt` or the result of Differs (given whether the strings are
                // equal) opens the push, but EditReporter must also be permitted for `s`.
                // `string.Equals` counts two nulls as equal.
                if (
                    (context.gt || Differs(string.Equals(reporter, s.reporter), ref context)) &&
                    cache.IsEnable(s, Marker.OP.EditReporter, isClashSync, isRClashSync)
                )
                {
                    // The diff records the server value as prev before `s` is overwritten.
                    // Reordering these lines would make prev equal the local value.
                    diff.prev_marker.reporter = s.reporter;
                    diff.new_marker.reporter = reporter;
                    isSomethingChanged = true;

                    s.reporter = reporter;
                    s.t_reporter = t_Reporter;

                    // `sd` is filled from `s` after `s` has been updated, so the two carry the
                    // same value and time.
                    sd.reporter = s.reporter;
                    sd.t_reporter = s.t_reporter;
                    diff.differences |= Field.Reporter;
                }
                else if (context.lt || context.gt)
                {

                    // This branch runs when the server side is newer (`lt`), or when local is
                    // newer but the permission was refused (`gt` with IsEnable false). If neither
                    // flag is set, nothing happens, even when Differs reported a difference and
                    // the push was refused.
                    ResetChanges(Field.Reporter, ref context);
                    // The field is flagged for the caller, then the local value and its time are
                    // overwritten with the server's.
                    disableChanges |= Field.Reporter;

                    reporter = s.reporter;
                    t_Reporter = s.t_reporter;
                }
            }
            
            // Markups never call Differs, so only `context.gt` can push them. There is no rollback
            // branch: when the server is newer or EditMarkup is refused, the local markups are
            // left as they are.
            CompareTimesOnly(t_Markups, s.t_markups, ref context);

            if (context.gt && cache.IsEnable(s, OP.EditMarkup, isClashSync, isRClashSync))
            {
                isSomethingChanged = true;

                // `s` gets a new list of `markup.create()` results, sized to the local count. A
                // null local list leaves null on `s`, and an empty one gives an empty list.
                s.markups = markups != null ? new List<SMarker.Markup>(markups.Count) : null;
                if (markups != null)
                    foreach (var markup in markups)
                        s.markups.Add(markup.create());

                // `update_markup_guid` runs after `markups_comment_GUID` is set and before `sd` is
                // filled, and `sd` reads `s.markups_comment_guid` only after that call. Moving
                // these lines apart would give `sd` a value from before the update.
                s.markups_comment_GUID = MarkupsCommentGUID;
                s.update_markup_guid();
                s.t_markups = t_Markups;

                sd.markups = s.markups;
                sd.markups_comment_GUID = s.markups_comment_GUID;
                sd.markups_comment_guid = s.markups_comment_guid;
                sd.t_markups = s.t_markups;
                diff.differences |= Field.Markups;
            }

            {
                // Title follows the same push and rollback pattern as reporter, keyed on
                // EditTitle.
                CompareTimes(t_Title, s.t_title, ref context);

                {
                    if (
                        (context.gt || Differs(string.Equals(title, s.title), ref context)) &&
                        cache.IsEnable(s, Marker.OP.EditTitle, isClashSync, isRClashSync)
                    )
                    {
                        diff.prev_marker.title = s.title;
                        diff.new_marker.title = title;
                        isSomethingChanged = true;

                        s.title = title;
                        s.t_title = t_Title;

                        sd.title = s.title;
                        sd.t_title = s.t_title;
                        diff.differences |= Field.Title;
                    }
                    else if (context.lt || context.gt)
                    {
                        ResetChanges(Field.Title, ref context);
                        disableChanges |= Field.Title;

                        title = s.title;
                        t_Title = s.t_title;
                    }
                }

                // Only for `Src.Regular`, the local custom type and status are checked against
                // workflows before either is compared. The pair is rejected when the type's
                // WorkflowGUID has no entry in WorkflowByGuid, or when that workflow's
                // StatusesGUIDs does not contain the status GUID.
                if (src == SMarkerOperation.Src.Regular)
                {
                    CustomType customType = api.Custom.TypeByName[customTypeName];
                    CustomStatus customStatus = api.Custom.StatusByName[customStatusName];
                    if (
                        !api.Custom.WorkflowByGuid.TryGetValue(customType.WorkflowGUID, out var workflow) ||
                        !workflow.StatusesGUIDs.Contains(customStatus.GUID)
                    )
                    {
                        // `resetBinderFields` collects which of CustomType and CustomStatus differ
                        // from the server. `valueBeforeSetFromServer` is a `create()` snapshot
                        // taken before anything is overwritten, so ResetChanges receives the state
                        // from before the rollback.
                        Field resetBinderFields = Field.None;
                        var valueBeforeSetFromServer = create();

                        // Only the half that differs from `s` is restored. For example, a changed
                        // local type with the same status as the server restores just
                        // `customTypeName` and `t_CustomType`.
                        if (customType.GUID != s.custom_type_GUID)
                        {
                            resetBinderFields |= Field.CustomType;

                            disableChanges |= Field.CustomType;
                            // The server type GUID is turned back into a name, because the local
                            // side holds type names rather than GUIDs.
                            customTypeName = api.Custom.TypeByGuid[s.custom_type_GUID].Name;
                            t_CustomType = s.t_custom_type;
                        }

                        if (customStatus.GUID != s.custom_status_GUID)
                        {
                            resetBinderFields |= Field.CustomStatus;

                            disableChanges |= Field.CustomStatus;
                            // Restoring the custom status also restores the plain status enum and
                            // `t_Status`. Both statuses are driven by `t_Status` in the blocks
                            // below.
                            customStatusName = api.Custom.StatusByGuid[s.custom_status_GUID].Name;
                            status = (StatusEnum)s.status;
                            t_Status = s.t_status;
                        }
                        // ResetChanges is called once, with every collected bit and a
                        // WrongParameters result, and only if something was restored. A rejected
                        // pair that matches the server exactly resets nothing here.
                        if (resetBinderFields != Field.None)
                        {
                            ResetChanges(resetBinderFields, valueBeforeSetFromServer, new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters, null, null), ref context);
                        }
                    }
                }

                // Custom type is compared by name. `restoreDisable_c` is the server's type name,
                // looked up from its GUID.
                CompareTimes(t_CustomType, s.t_custom_type, ref context);
                var restoreDisable_c = api.Custom.TypeByGuid[s.custom_type_GUID].Name;
                {
                    if (
                        (context.gt || Differs(string.Equals(customTypeName, restoreDisable_c), ref context)) &&
                        cache.IsEnable(s, Marker.OP.EditCustomType, isClashSync, isRClashSync)
                    )
                    {
                        diff.prev_marker.custom_type_GUID = s.custom_type_GUID;
                        // The local name is mapped back to a GUID through TypeByName, so `s` and
                        // the diff store GUIDs and never names.
                        Guid newCustomGUID = api.Custom.TypeByName[customTypeName].GUID;
                        diff.new_marker.custom_type_GUID = newCustomGUID;
                        isSomethingChanged = true;

                        s.custom_type_GUID = newCustomGUID;
                        s.t_custom_type = t_CustomType;

                        sd.custom_type_GUID = s.custom_type_GUID;
                        sd.t_custom_type = s.t_custom_type;
                        diff.differences |= Field.CustomType;
                    }
                    else if (context.lt || context.gt)
                    {
                        ResetChanges(Field.CustomType, ref context);
                        disableChanges |= Field.CustomType;

                        // Rollback writes back the server type name computed above, not a GUID.
                        customTypeName = restoreDisable_c;
                        t_CustomType = s.t_custom_type;
                    }
                }

                // The custom status and the later plain status share `t_Status` and `s.t_status`.
                // `customStatus2` is looked up from the current local name, which the workflow
                // check above may already have replaced with the server's.
                CompareTimes(t_Status, s.t_status, ref context);
                var restoreDisable_c2 = api.Custom.StatusByGuid[s.custom_status_GUID].Name;
                var customStatus2 = api.Custom.StatusByName[customStatusName];
                {
                    // Besides EditStatus, moving to a status whose category is Completed also
                    // needs CloseIssue. For example, with EditStatus granted and CloseIssue
                    // refused, a move to a Completed status fails the push, and it is rolled back
                    // if a time flag is set.
                    if (
                        (context.gt || Differs(string.Equals(customStatusName, restoreDisable_c2), ref context)) &&
                        cache.IsEnable(s, Marker.OP.EditStatus, isClashSync, isRClashSync) &&
                        (
                            (customStatus2.Category != CustomStatus.CategoryEnum.Completed) ||
                            cache.IsEnable(s, Marker.OP.CloseIssue, isClashSync, isRClashSync)
                        )
                    )
                    {
                        diff.prev_marker.custom_status_GUID = s.custom_status_GUID;
                        // `status_auto` travels with the custom status in both diff halves, in `s`
                        // and in `sd`.
                        diff.prev_marker.status_auto = s.status_auto;
                        diff.new_marker.custom_status_GUID = customStatus2.GUID;
                        diff.new_marker.status_auto = status_auto;
                        isSomethingChanged = true;

                        s.custom_status_GUID = customStatus2.GUID;
                        s.status_auto = status_auto;
                        s.t_status = t_Status;

                        sd.custom_status_GUID = s.custom_status_GUID;
                        sd.status_auto = s.status_auto;
                        sd.t_status = s.t_status;
                        diff.differences |= Field.CustomStatus;
                    }
                    else if (context.lt || context.gt)
                    {
                        ResetChanges(Field.CustomStatus, ref context);
                        disableChanges |= Field.CustomStatus;

                        // Rollback restores the name, `status_auto` and `t_Status`. The plain
                        // status enum is left for the next block.
                        customStatusName = restoreDisable_c2;
                        status_auto = s.status_auto;
                        t_Status = s.t_status;
                    }
                }
            }

            // This comparison runs after the custom-status block may already have copied
            // `t_Status` into `s.t_status`. Differs is told the values are equal only when both
            // the status and `status_auto` match. Moving to `StatusEnum.Closed` needs CloseIssue
            // in addition to EditStatus.
            CompareTimes(t_Status, s.t_status, ref context);
            {
                if (
                    (context.gt || Differs((int)s.status == (int)status && s.status_auto == status_auto, ref context)) &&
                    cache.IsEnable(s, Marker.OP.EditStatus, isClashSync, isRClashSync) &&
                    (
                        (status != StatusEnum.Closed) ||
                        cache.IsEnable(s, Marker.OP.CloseIssue, isClashSync, isRClashSync)
                    )
                )
                {
                    diff.prev_marker.status = s.status;
                    diff.prev_marker.status_auto = s.status_auto;
                    // Marker.StatusEnum and SMarker.StatusEnum are converted by cast and compared
                    // as ints, so both enums must keep the same numeric values for the same
                    // meaning.
                    diff.new_marker.status = (SMarker.StatusEnum)status;
                    diff.new_marker.status_auto = status_auto;
                    isSomethingChanged = true;

                    s.status = (SMarker.StatusEnum)status;
                    s.status_auto = status_auto;
                    s.t_status = t_Status;

                    sd.status = s.status;
                    sd.status_auto = s.status_auto;
                    sd.t_status = s.t_status;
                    diff.differences |= Field.Status;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.Status, ref context);
                    disableChanges |= Field.Status;

                    // Rollback restores the enum, `status_auto` and `t_Status` together, mirroring
                    // the three values pushed above.
                    status = (StatusEnum)s.status;
                    status_auto = s.status_auto;
                    t_Status = s.t_status;
                }
            }

            // Priority follows the same pattern. It is compared as ints and cast between
            // Marker.PriorityEnum and SMarker.PriorityEnum.
            CompareTimes(t_Priority, s.t_priority, ref context);
            {
                if (
                    (context.gt || Differs((int)s.priority == (int)priority, ref context)) &&
                    cache.IsEnable(s, Marker.OP.EditPriority, isClashSync, isRClashSync)
                )
                {
                    diff.prev_marker.priority = s.priority;
                    diff.new_marker.priority = (SMarker.PriorityEnum)priority;
                    isSomethingChanged = true;

                    s.priority = (SMarker.PriorityEnum)priority;
                    s.t_priority = t_Priority;

                    sd.priority = s.priority;
                    sd.t_priority = s.t_priority;
                    diff.differences |= Field.Priority;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.Priority, ref context);
                    disableChanges |= Field.Priority;

                    priority = (Marker.PriorityEnum)s.priority;
                    t_Priority = s.t_priority;
                }
            }

            // Here the comparison only decides whether permission is evaluated. A push needs both
            // `context.gt` and `allowed`, and `allowed` starts false, so a differing list without
            // `gt` is never pushed.
            CompareTimes(t_Watchers, s.t_watchers, ref context);
            {
                bool allowed = false;
                if (
                    context.gt ||
                    Differs(IsEquals(watchers, s.watchers), ref context)
                )
                {
                    // EditWatchers allows any change. Without it, EditIAmWathcher allows only the
                    // narrow cases checked below.
                    if (cache.IsEnable(s, OP.EditWatchers, isClashSync, isRClashSync))
                    {
                        allowed = true;
                    }
                    else if (cache.IsEnable(s, OP.EditIAmWathcher, isClashSync, isRClashSync))
                    {
                        // When exactly one side is null, the other must be empty or hold a single
                        // entry equal to the current user's email. For example, server null and
                        // local ["me"] is allowed, but local ["x","me"] is not. When both sides
                        // are null, neither inner branch runs and `allowed` stays false.
                        if (watchers == null || s.watchers == null)
                        {
                            if (watchers != null)
                            {
                                if (watchers.Count == 0)
                                {
                                    allowed = true;
                                }
                                else if (watchers.Count == 1)
                                {
                                    allowed = UserInfo.IsUserEmailSameAsCurrent(watchers[0]);
                                }
                            }
                            else if (s.watchers != null)
                            {
                                if (s.watchers.Count == 0)
                                {
                                    allowed = true;
                                }
                                else if (s.watchers.Count == 1)
                                {
                                    allowed = UserInfo.IsUserEmailSameAsCurrent(s.watchers[0]);
                                }
                            }
                        }
                        else
                        {
                            // When both lists exist, their sizes must differ by exactly one.
                            // Otherwise `allowed` stays false.
                            if (Math.Abs(watchers.Count - s.watchers.Count) == 1)
                            {
                                //  Mayby we delete ourself, or unsubscribe ourself
                                if (watchers.Count > s.watchers.Count)
                                {
                                    // The local list is one longer. The current user must be in
                                    // `watchersSet`, and so must every server watcher. For
                                    // example, server [a,b] with local [a,b,me] passes, while
                                    // local [a,c,me] fails on b.
                                    if (UserInfo.IsUserEmailInSet(watchersSet)) // We delete ourself
                                    {
                                        allowed = true;
                                        foreach (var w in s.watchers)
                                        {
                                            if (!UserInfo.IsUserEmailInSet(watchersSet, w))
                                            {
                                                allowed = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // The local list is one shorter. The current user must be in
                                    // the server list, and every local watcher must be in it too.
                                    // For example, server [a,me] with local [a] passes.
                                    if (UserInfo.IsUserEmailInList(s.watchers))
                                    {
                                        allowed = true;
                                        foreach (var w in watchers)
                                        {
                                            if (!UserInfo.IsUserEmailInList(s.watchers, w))
                                            {
                                                allowed = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // A push requires the local time to be newer as well as `allowed`. `s` receives a
                // new list copied entry by entry, and null stays null.
                if (context.gt && allowed)
                {
                    diff.prev_marker.watchers = s.watchers;
                    diff.new_marker.watchers = watchers;
                    isSomethingChanged = true;

                    if (watchers != null)
                    {
                        s.watchers = new List<string>(watchers.Count);
                        foreach (var w in watchers)
                            s.watchers.Add(w);
                    }
                    else
                        s.watchers = null;

                    s.t_watchers = t_Watchers;

                    sd.watchers = s.watchers;
                    sd.t_watchers = s.t_watchers;
                    diff.differences |= Field.Watchers;
                }
                else if (context.lt || context.gt)
                {
                    // Rollback copies the server list into a new local list. It then calls
                    // `updateWatchersSet` so that `watchersSet` matches the restored list.
                    ResetChanges(Field.Watchers, ref context);
                    {
                        if (s.watchers != null)
                        {
                            watchers = new List<string>(s.watchers.Count);
                            foreach (var w in s.watchers)
                                watchers.Add(w);
                        }
                        else
                            watchers = null;

                        t_Watchers = s.t_watchers;
                        updateWatchersSet();
                    }
                    disableChanges |= Field.Watchers;
                }
            }

            // Visibility is compared as ints and cast between the two enum types, in the same way
            // as priority.
            CompareTimes(t_Visibility, s.t_visibility, ref context);
            {
                if (
                    (context.gt || Differs((int)s.visibility == (int)visibility, ref context)) &&
                    cache.IsEnable(s, Marker.OP.EditVisibility, isClashSync, isRClashSync)
                )
                {
                    diff.prev_marker.visibility = s.visibility;
                    diff.new_marker.visibility = (SMarker.VisibilityEnum)visibility;
                    isSomethingChanged = true;

                    s.visibility = (SMarker.VisibilityEnum)visibility;
                    s.t_visibility = t_Visibility;

                    sd.visibility = s.visibility;
                    sd.t_visibility = s.t_visibility;
                    diff.differences |= Field.Visibility;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.Visibility, ref context);
                    disableChanges |= Field.Visibility;

                    visibility = (Marker.VisibilityEnum)s.visibility;
                    t_Visibility = s.t_visibility;
                }
            }

            // Tags use the same list copying as watchers but a single EditTags permission, with no
            // per-user rules.
            CompareTimes(t_Tags, s.t_tags, ref context);
            {
                if (
                    (context.gt || Differs(IsEquals(tags, s.tags), ref context)) &&
                    cache.IsEnable(s, Marker.OP.EditTags, isClashSync, isRClashSync)
                )
                {
                    diff.prev_marker.tags = s.tags;
                    diff.new_marker.tags = tags;
                    isSomethingChanged = true;

                    // A new list is built for `s`; a null local list gives null.
                    if (tags != null)
                    {
                        s.tags = new List<string>(tags.Count);
                        foreach (var tag in tags)
                            s.tags.Add(tag);
                    }
                    else
                        s.tags = null;

                    s.t_tags = t_Tags;

                    sd.tags = s.tags;
                    sd.t_tags = s.t_tags;
                    diff.differences |= Field.Tags;
                }
                else if (context.lt || context.gt)
                {
                    // After the server tags are copied back, `updateTagsSet` refreshes the set
                    // kept alongside the list.
                    ResetChanges(Field.Tags, ref context);
                    {
                        if (s.tags != null)
                        {
                            tags = new List<string>(s.tags.Count);
                            foreach (var tag in s.tags)
                                tags.Add(tag);
                        }
                        else
                            tags = null;

                        t_Tags = s.t_tags;
                        updateTagsSet();
                    }
                    disableChanges |= Field.Tags;
                }
            }

            // Deadline equality uses `==` on the two values.
            CompareTimes(t_Deadline, s.t_deadline, ref context);
            {
                if (
                    (context.gt || Differs(deadline == s.deadline, ref context)) &&
                    cache.IsEnable(s, Marker.OP.EditDeadline, isClashSync, isRClashSync)
                )
                {
                    diff.prev_marker.deadline = s.deadline;
                    diff.new_marker.deadline = deadline;
                    isSomethingChanged = true;

                    s.deadline = deadline;
                    s.t_deadline = t_Deadline;

                    sd.deadline = s.deadline;
                    sd.t_deadline = s.t_deadline;
                    diff.differences |= Field.Deadline;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.Deadline, ref context);
                    disableChanges |= Field.Deadline;

                    deadline = s.deadline;
                    t_Deadline = s.t_deadline;
                }
            }

            // Assigned users are compared with `UserInfo.IsUserEmailSame` rather than plain string
            // equality.
            CompareTimes(t_Assigned, s.t_assigned, ref context);
            {
                if (
                    (context.gt || Differs(UserInfo.IsUserEmailSame(s.assigned, assigned), ref context)) &&
                    cache.IsEnable(s, Marker.OP.EditAssigned, isClashSync, isRClashSync)
                )
                {
                    diff.prev_marker.assigned = s.assigned;
                    diff.new_marker.assigned = assigned;
                    isSomethingChanged = true;

                    s.assigned = assigned;
                    s.t_assigned = t_Assigned;

                    sd.assigned = s.assigned;
                    sd.t_assigned = s.t_assigned;
                    diff.differences |= Field.Assigned;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.Assigned, ref context);
                    disableChanges |= Field.Assigned;

                    assigned = s.assigned;
                    t_Assigned = s.t_assigned;
                }
            }

            // The version is stamped on `sd` regardless of changes, but `sd` reaches the caller
            // only if something was pushed.
            sd.version = Version;

            // Both bind transforms are resolved before the Bind3d block can replace `s.bind3d` or
            // `_bind3d`. So `ret`/`set` describe the server bind and `ret2`/`set2` the local bind
            // as they stood on entry. `ret2`/`set2` build the camera, section cuts and sheet for
            // `s`; `ret`/`set` rebuild the local ones on rollback.
            bool ret = api.GetBindTransform(s.bind3d, out var set);
            bool ret2 = api.GetBindTransform(bind3d, out var set2);

            // Bind3d is gated by ChangeCamera, the same OP as the camera.
            CompareTimes(t_bind3d, s._t_bind3d, ref context);
            {
                if (
                    (context.gt || Differs(Bind3d.IsEquals(bind3d, s.bind3d), ref context)) &&
                    cache.IsEnable(s, Marker.OP.ChangeCamera, isClashSync, isRClashSync)
                )
                {
                    isSomethingChanged = true;

                    // `diff.new_marker.bind3d` is read from `s` after `create()`, so the diff and
                    // `s` hold the same new object.
                    diff.prev_marker.bind3d = s.bind3d;
                    if (bind3d != null)
                        s.bind3d = bind3d.create();
                    else
                        s.bind3d = null;
                    diff.new_marker.bind3d = s.bind3d;

                    s._t_bind3d = t_bind3d;

                    sd.bind3d = s.bind3d;
                    sd._t_bind3d = s._t_bind3d;
                    diff.differences |= Field.Bind3d;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.Bind3d, ref context);
                    disableChanges |= Field.Bind3d;

                    // Rollback rebuilds the backing field `_bind3d` from the server data, or sets
                    // it to null.
                    if (s.bind3d != null)
                        _bind3d = new Bind3d(s.bind3d);
                    else
                        _bind3d = null;
                    t_bind3d = s._t_bind3d;
                }
            }

            // Camera is compared on times only, so only `context.gt` can push it.
            CompareTimesOnly(t_Camera, s.t_camera, ref context);

            {
                if (
                    context.gt &&
                    cache.IsEnable(s, Marker.OP.ChangeCamera, isClashSync, isRClashSync)
                )
                {
                    isSomethingChanged = true;

                    // The server-side camera is built from the local Camera with the local bind
                    // transform captured on entry.
                    diff.prev_marker.camera = s.camera;
                    if (Camera != null)
                        s.camera = Camera.create(ret2, set2);
                    else
                        s.camera = null;
                    diff.new_marker.camera = s.camera;

                    s.t_camera = t_Camera;

                    sd.camera = s.camera;
                    sd.t_camera = s.t_camera;
                    diff.differences |= Field.Camera;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.Camera, ref context);
                    disableChanges |= Field.Camera;

                    // `_setCamera` receives the server bind transform together with the server
                    // camera and its time.
                    _setCamera(ret, set, s.camera, s.t_camera);
                }
            }

            // Snapshot is gated by EditMarkup, the same OP as markups, unlike the other visual
            // fields.
            CompareTimes(t_snapshot, s.t_snapshot, ref context);

            {
                if (
                    (context.gt || Differs(Snapshot.IsEquals(snapshot, s.snapshot, true), ref context)) &&
                    cache.IsEnable(s, Marker.OP.EditMarkup, isClashSync, isRClashSync)
                )
                {
                    isSomethingChanged = true;

                    diff.prev_marker.snapshot = s.snapshot;
                    if (snapshot != null)
                    {
                        s.snapshot = snapshot.create();
                        sd.snapshot = s.snapshot;
                    }
                    else
                    {
                        s.snapshot = null;
                        sd.snapshot = null;
                    }
                    diff.new_marker.snapshot = s.snapshot;

                    s.t_snapshot = t_snapshot;
                    sd.t_snapshot = s.t_snapshot;

                    diff.differences |= Field.Snapshot;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.Snapshot, ref context);
                    disableChanges |= Field.Snapshot;

                    // Rollback builds the local snapshot with `Snapshot.New` from the server value
                    // and copies the time.
                    _snapshot = Snapshot.New(s.snapshot);
                    t_snapshot = s.t_snapshot;
                }
            }

            // Selections, selection names and visual operations are all gated by ChangeSelection.
            // Selections are read through `getSelections` for `s` and restored through
            // `setSelections`.
            CompareTimes(t_Selections, s.t_selections, ref context);
            {
                if (
                    (context.gt || Differs(Selection.IsEquals(Selections, s.selections), ref context)) &&
                    cache.IsEnable(s, Marker.OP.ChangeSelection, isClashSync, isRClashSync)
                )
                {
                    isSomethingChanged = true;

                    diff.prev_marker.selections = s.selections;
                    // The diff's new value is read from `s` after assignment, so both refer to the
                    // same result of `getSelections`.
                    s.selections = getSelections();
                    diff.new_marker.selections = s.selections;

                    s.t_selections = t_Selections;

                    sd.selections = s.selections;
                    sd.t_selections = s.t_selections;
                    diff.differences |= Field.Selections;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.Selections, ref context);
                    disableChanges |= Field.Selections;

                    setSelections(s.selections);
                    t_Selections = s.t_selections;
                }
            }

            // Selection names are compared on times only. They are read with `getSelectionNames`
            // and restored with `setSelectionNames`.
            CompareTimesOnly(t_SelectionNames, s.t_selection_names, ref context);

            {
                if (
                    context.gt &&
                    cache.IsEnable(s, Marker.OP.ChangeSelection, isClashSync, isRClashSync)
                )
                {
                    isSomethingChanged = true;

                    diff.prev_marker.selection_names = s.selection_names;
                    s.selection_names = getSelectionNames();
                    diff.new_marker.selection_names = s.selection_names;

                    s.t_selection_names = t_SelectionNames;

                    sd.selection_names = s.selection_names;
                    sd.t_selection_names = s.t_selection_names;
                    diff.differences |= Field.SelectionNames;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.SelectionNames, ref context);
                    disableChanges |= Field.SelectionNames;

                    setSelectionNames(s.selection_names);
                    t_SelectionNames = s.t_selection_names;
                }
            }

            // Visual operations use Differs as well as the times. They are read with
            // `getVisualOperations` and restored with `setVisualOperations`.
            CompareTimes(t_visual_operations, s.t_visual_operations, ref context);
            {
                if (
                    (context.gt || Differs(SMarker.VisualOperations.IsEquals(visual_operations, s.visual_operations), ref context)) &&
                    cache.IsEnable(s, Marker.OP.ChangeSelection, isClashSync, isRClashSync)
                )
                {
                    isSomethingChanged = true;

                    diff.prev_marker.visual_operations = s.visual_operations;
                    s.visual_operations = getVisualOperations();
                    diff.new_marker.visual_operations = s.visual_operations;

                    s.t_visual_operations = t_visual_operations;

                    sd.visual_operations = s.visual_operations;
                    sd.t_visual_operations = s.t_visual_operations;
                    diff.differences |= Field.VisualOperations;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.VisualOperations, ref context);
                    disableChanges |= Field.VisualOperations;

                    setVisualOperations(s.visual_operations);
                    t_visual_operations = s.t_visual_operations;
                }
            }

            // Section cuts are compared on times only and gated by ChangeSectioncuts. The push
            // builds them with the local bind transform, and rollback uses the server transform.
            CompareTimesOnly(t_Sectioncuts, s.t_sectioncuts, ref context);

            {
                if (
                    context.gt &&
                    cache.IsEnable(s, Marker.OP.ChangeSectioncuts, isClashSync, isRClashSync)
                )
                {
                    isSomethingChanged = true;

                    diff.prev_marker.sectioncuts = s.sectioncuts;
                    s.sectioncuts = getSectioncuts(ret2, set2);
                    diff.new_marker.sectioncuts = s.sectioncuts;

                    s.t_sectioncuts = t_Sectioncuts;

                    sd.sectioncuts = s.sectioncuts;
                    sd.t_sectioncuts = s.t_sectioncuts;
                    diff.differences |= Field.Sectioncuts;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.Sectioncuts, ref context);
                    disableChanges |= Field.Sectioncuts;

                    // `updateBind3dSectioncuts` receives the server bind transform and the server
                    // section cuts.
                    updateBind3dSectioncuts(ret, set, s.sectioncuts);
                    t_Sectioncuts = s.t_sectioncuts;
                }
            }

            // Sheet is compared on times only and gated by ChangeSheet. The push uses the local
            // bind transform, and rollback passes the server transform to the Sheet constructor.
            CompareTimesOnly(t_sheet, s.t_sheet, ref context);

            {
                if (
                    context.gt &&
                    cache.IsEnable(s, Marker.OP.ChangeSheet, isClashSync, isRClashSync)
                )
                {
                    isSomethingChanged = true;

                    diff.prev_marker.sheet = s.sheet;
                    if (sheet != null)
                        s.sheet = sheet.create(ret2, set2);
                    else
                        s.sheet = null;
                    diff.new_marker.sheet = s.sheet;

                    s.t_sheet = t_sheet;

                    sd.sheet = s.sheet;
                    sd.t_sheet = s.t_sheet;
                    diff.differences |= Field.Sheet;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.Sheet, ref context);
                    disableChanges |= Field.Sheet;

                    if (s.sheet != null)
                        _sheet = new Sheet(ret, set, s.sheet);
                    else
                        _sheet = null;
                    t_sheet = s.t_sheet;
                }
            }
            // Compare sheet shares ChangeSheet but uses neither bind transform.
            CompareTimesOnly(t_compare_sheet, s.t_compare_sheet, ref context);

            {
                if (
                    context.gt &&
                    cache.IsEnable(s, Marker.OP.ChangeSheet, isClashSync, isRClashSync)
                )
                {
                    isSomethingChanged = true;

                    diff.prev_marker.compare_sheet = s.compare_sheet;
                    if (compare_sheet != null)
                        s.compare_sheet = compare_sheet.create();
                    else
                        s.compare_sheet = null;
                    diff.new_marker.compare_sheet = s.compare_sheet;

                    s.t_compare_sheet = t_compare_sheet;

                    sd.compare_sheet = s.compare_sheet;
                    sd.t_compare_sheet = s.t_compare_sheet;
                    diff.differences |= Field.CompareSheet;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.CompareSheet, ref context);
                    disableChanges |= Field.CompareSheet;

                    if (s.compare_sheet != null)
                        _compare_sheet = new CompareSheet(s.compare_sheet);
                    else
                        _compare_sheet = null;
                    t_compare_sheet = s.t_compare_sheet;
                }
            }
            // Clash and RClash are both gated by ChangeClash. Objects are copied with `create()`
            // on push and rebuilt with their constructors on rollback.
            CompareTimes(t_clash, s.t_clash, ref context);
            {
                if (
                    (context.gt || Differs(Clash.IsEquals(clash, s.clash, true), ref context)) &&
                    cache.IsEnable(s, Marker.OP.ChangeClash, isClashSync, isRClashSync)
                )
                {
                    isSomethingChanged = true;

                    diff.prev_marker.clash = s.clash;
                    if (clash != null)
                        s.clash = clash.create();
                    else
                        s.clash = null;
                    diff.new_marker.clash = s.clash;

                    s.t_clash = t_clash;

                    sd.clash = s.clash;
                    sd.t_clash = s.t_clash;
                    diff.differences |= Field.Clash;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.Clash, ref context);
                    disableChanges |= Field.Clash;

                    if (s.clash != null)
                        _clash = new Clash(s.clash);
                    else
                        _clash = null;
                    t_clash = s.t_clash;
                }
            }
            CompareTimes(t_rclash, s.t_rclash, ref context);
            {
                if (
                    (context.gt || Differs(RClash.IsEquals(rclash, s.rclash), ref context)) &&
                    cache.IsEnable(s, Marker.OP.ChangeClash, isClashSync, isRClashSync)
                )
                {
                    isSomethingChanged = true;

                    diff.prev_marker.rclash = s.rclash;
                    if (rclash != null)
                        s.rclash = rclash.create();
                    else
                        s.rclash = null;
                    diff.new_marker.rclash = s.rclash;

                    s.t_rclash = t_rclash;

                    sd.rclash = s.rclash;
                    sd.t_rclash = s.t_rclash;
                    diff.differences |= Field.RClash;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.RClash, ref context);
                    disableChanges |= Field.RClash;

                    if (s.rclash != null)
                        _rclash = new RClash(s.rclash);
                    else
                        _rclash = null;
                    t_rclash = s.t_rclash;
                }
            }

            // The visibility selection uses its own OP, ChangeVisibilitySelection, with the same
            // create-or-null copying.
            CompareTimes(t_visSelect, s.t_vis_select, ref context);
            {
                if (
                    (context.gt || Differs(VisSelect.IsEquals(visSelect, s.vis_select), ref context)) &&
                    cache.IsEnable(s, Marker.OP.ChangeVisibilitySelection, isClashSync, isRClashSync)
                )
                {
                    isSomethingChanged = true;
                    diff.prev_marker.vis_select = s.vis_select;
                    if (visSelect != null)
                        s.vis_select = visSelect.create();
                    else
                        s.vis_select = null;
                    diff.new_marker.vis_select = s.vis_select;

                    s.t_vis_select = t_visSelect;

                    sd.vis_select = s.vis_select;
                    sd.t_vis_select = s.t_vis_select;
                    diff.differences |= Field.VisSelect;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.VisSelect, ref context);
                    disableChanges |= Field.VisSelect;

                    if (s.vis_select != null)
                        _visSelect = new VisSelect(s.vis_select);
                    else
                        _visSelect = null;
                    t_visSelect = s.t_vis_select;
                }
            }

            // The color selection is gated by ChangeColorSelection and follows the same copy
            // pattern.
            CompareTimes(t_colorSelect, s.t_color_select, ref context);
            {
                if (
                    (context.gt || Differs(ColorSelect.IsEquals(colorSelect, s.color_select), ref context)) &&
                    cache.IsEnable(s, Marker.OP.ChangeColorSelection, isClashSync, isRClashSync)
                )
                {
                    isSomethingChanged = true;

                    diff.prev_marker.color_select = s.color_select;
                    if (colorSelect != null)
                        s.color_select = colorSelect.create();
                    else
                        s.color_select = null;
                    diff.new_marker.color_select = s.color_select;

                    s.t_color_select = t_colorSelect;

                    sd.color_select = s.color_select;
                    sd.t_color_select = s.t_color_select;
                    diff.differences |= Field.ColorSelect;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.ColorSelect, ref context);
                    disableChanges |= Field.ColorSelect;

                    if (s.color_select != null)
                        _colorSelect = new ColorSelect(s.color_select);
                    else
                        _colorSelect = null;
                    t_colorSelect = s.t_color_select;
                }
            }

            // The phase selection is gated by ChangePhaseSelection and follows the same copy
            // pattern.
            CompareTimes(t_phaseSelect, s.t_phase_select, ref context);
            {
                if (
                    (context.gt || Differs(PhaseSelect.IsEquals(phaseSelect, s.phase_select), ref context)) &&
                    cache.IsEnable(s, Marker.OP.ChangePhaseSelection, isClashSync, isRClashSync)
                )
                {
                    isSomethingChanged = true;
                    diff.prev_marker.phase_select = s.phase_select;
                    if (phaseSelect != null)
                        s.phase_select = phaseSelect.create();
                    else
                        s.phase_select = null;
                    diff.new_marker.phase_select = s.phase_select;

                    s.t_phase_select = t_phaseSelect;

                    sd.phase_select = s.phase_select;
                    sd.t_phase_select = s.t_phase_select;
                    diff.differences |= Field.PhaseSelect;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.PhaseSelect, ref context);
                    disableChanges |= Field.PhaseSelect;

                    if (s.phase_select != null)
                        _phaseSelect = new PhaseSelect(s.phase_select);
                    else
                        _phaseSelect = null;
                    t_phaseSelect = s.t_phase_select;
                }
            }

            // When the camera, section cuts or sheet were pushed but Bind3d was not, both diff
            // halves get the current server bind. The diff therefore carries `s.bind3d` whenever
            // any of these were pushed. When Bind3d itself was pushed, its own block has already
            // filled both halves.
            if (    // extra fix for new and old sync
                (diff.differences & (Field.Camera | Field.Sectioncuts | Field.Sheet)) != 0 &&
                (diff.differences & Field.Bind3d) == 0
            )
            {
                diff.prev_marker.bind3d = s.bind3d;
                diff.new_marker.bind3d = s.bind3d;
            }

            // Internal properties have no permission check in the opening condition and never call
            // ResetChanges. There are three outcomes: adopt the server value silently, push under
            // CreateComment, or roll back and disable.
            CompareTimes(t_internal_properties, s.t_internal_properties, ref context);
            {
                if (
                    context.gt ||
                    Differs(SMarker.InternalProperties.isEquals(internal_properties, s.internal_properties), ref context)
                )
                {
                    // `isSomethingChanged` here reflects only the fields handled above. Stamp,
                    // pin, CDE link, prop and default-sheet pushes below do not count. For
                    // example, a pass that pushes only the stamp color still takes this branch and
                    // replaces the local internal properties with the server's.
                    if (!isSomethingChanged)
                    {
                        // This branch adopts the server value without touching `disableChanges`,
                        // unlike the final branch.
                        if (s.internal_properties != null)
                            internal_properties = new SMarker.InternalProperties(s.internal_properties);
                        else
                            internal_properties = null;
                        t_internal_properties = s.t_internal_properties;
                    }
                    else if (cache.IsEnable(s, OP.CreateComment, isClashSync, isRClashSync))
                    {
                        // create comment with internal_properties
                        isSomethingChanged = true;

                        // This push runs only when another field is already being sent, and it
                        // needs CreateComment.
                        diff.prev_marker.internal_properties = s.internal_properties;
                        if (internal_properties != null)
                            s.internal_properties = new SMarker.InternalProperties(internal_properties);
                        else
                            s.internal_properties = null;
                        diff.new_marker.internal_properties = s.internal_properties;

                        s.t_internal_properties = t_internal_properties;

                        sd.internal_properties = s.internal_properties;
                        sd.t_internal_properties = s.t_internal_properties;
                        diff.differences |= Field.InternalProperties;
                    }
                    else
                    {
                        // When CreateComment is refused, the field is flagged and restored from
                        // the server, just as in the other rollbacks.
                        disableChanges |= Field.InternalProperties;

                        if (s.internal_properties != null)
                            internal_properties = new SMarker.InternalProperties(s.internal_properties);
                        else
                            internal_properties = null;
                        t_internal_properties = s.t_internal_properties;
                    }
                }
            }

            // Stamp color, abbreviation and scale are each compared with `==` and gated by their
            // own OP.
            CompareTimes(t_StampColor, s.t_stamp_color, ref context);
            {
                if (
                    (context.gt || Differs(stampColor == s.stamp_color, ref context)) &&
                    cache.IsEnable(s, Marker.OP.ChangeStampColor, isClashSync, isRClashSync)
                )
                {
                    diff.prev_marker.stamp_color = s.stamp_color;
                    diff.new_marker.stamp_color = stampColor;
                    isSomethingChanged = true;

                    s.stamp_color = stampColor;
                    s.t_stamp_color = t_StampColor;

                    sd.stamp_color = s.stamp_color;
                    sd.t_stamp_color = s.t_stamp_color;
                    diff.differences |= Field.StampColor;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.StampColor, ref context);
                    disableChanges |= Field.StampColor;

                    stampColor = s.stamp_color;
                    t_StampColor = s.t_stamp_color;
                }
            }

            CompareTimes(t_StampAbbr, s.t_stamp_abbr, ref context);
            {
                if (
                    (context.gt || Differs(stampAbbr == s.stamp_abbr, ref context)) &&
                    cache.IsEnable(s, Marker.OP.ChangeStampAbbr, isClashSync, isRClashSync)
                )
                {
                    diff.prev_marker.stamp_abbr = s.stamp_abbr;
                    diff.new_marker.stamp_abbr = stampAbbr;
                    isSomethingChanged = true;

                    s.stamp_abbr = stampAbbr;
                    s.t_stamp_abbr = t_StampAbbr;

                    sd.stamp_abbr = s.stamp_abbr;
                    sd.t_stamp_abbr = s.t_stamp_abbr;
                    diff.differences |= Field.StampAbbr;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.StampAbbr, ref context);
                    disableChanges |= Field.StampAbbr;

                    stampAbbr = s.stamp_abbr;
                    t_StampAbbr = s.t_stamp_abbr;
                }
            }

            CompareTimes(t_StampScale, s.t_stamp_scale, ref context);
            {
                if (
                    (context.gt || Differs(stampScale == s.stamp_scale, ref context)) &&
                    cache.IsEnable(s, Marker.OP.ChangeStampScale, isClashSync, isRClashSync)
                )
                {
                    diff.prev_marker.stamp_scale = s.stamp_scale;
                    diff.new_marker.stamp_scale = stampScale;
                    isSomethingChanged = true;

                    s.stamp_scale = stampScale;
                    s.t_stamp_scale = t_StampScale;

                    sd.stamp_scale = s.stamp_scale;
                    sd.t_stamp_scale = s.t_stamp_scale;
                    diff.differences |= Field.StampScale;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.StampScale, ref context);
                    disableChanges |= Field.StampScale;

                    stampScale = s.stamp_scale;
                    t_StampScale = s.t_stamp_scale;
                }
            }

            // Pin is compared on times only. `s.pin` and `diff.new_marker.pin` each get their own
            // `create()` result rather than sharing one object.
            CompareTimesOnly(t_pin, s.t_pin, ref context);

            {
                if (
                    context.gt &&
                    cache.IsEnable(s, Marker.OP.ChangePin, isClashSync, isRClashSync)
                )
                {
                    diff.prev_marker.pin = s.pin;
                    isSomethingChanged = true;

                    if (_pin != null)
                    {
                        diff.new_marker.pin = _pin.create();
                        s.pin = _pin.create();
                    }
                    else
                    {
                        diff.new_marker.pin = null;
                        s.pin = null;
                    }

                    s.t_pin = t_pin;

                    sd.pin = s.pin;
                    sd.t_pin = s.t_pin;
                    diff.differences |= Field.Pin;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.Pin, ref context);
                    disableChanges |= Field.Pin;

                    if (s.pin != null)
                        _pin = new Pin(s.pin);
                    else
                        _pin = null;
                    t_pin = s.t_pin;
                }
            }

            // Permission comes from `CDELinks.IsEnable`, which receives the server and local links
            // and two flags. The delete flag is evaluated with both clash flags false, and the
            // append flag with the real ones.
            CompareTimesOnly(t_cde_links, s.t_cde_links, ref context);

            {
                if (
                    context.gt &&
                    CDELinks.IsEnable(
                        s.cde_links, cde_links,
                        cache.IsEnable(s, OP.DeleteCDELink, false, false),
                        cache.IsEnable(s, OP.AppendCDELink, isClashSync, isRClashSync)
                    )
                )
                {
                    // A null local value is replaced with an empty CDELinks before the push. So
                    // `s.cde_links` comes from `create()` on this path, and `_cde_links` stays
                    // non-null afterwards.
                    if (_cde_links == null)
                        _cde_links = new CDELinks();

                    diff.prev_marker.cde_links = s.cde_links;
                    isSomethingChanged = true;

                    diff.new_marker.cde_links = _cde_links.create();
                    s.cde_links = _cde_links.create();

                    s.t_cde_links = t_cde_links;

                    sd.cde_links = s.cde_links;
                    sd.t_cde_links = s.t_cde_links;
                    diff.differences |= Field.CDELinks;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.CDELinks, ref context);
                    disableChanges |= Field.CDELinks;

                    if (s.cde_links != null)
                        _cde_links = new CDELinks(s.cde_links);
                    else
                        _cde_links = null;

                    t_cde_links = s.t_cde_links;
                }
            }

            // `s.prop` is set to `prop.internal_body` rather than a `create()` result. Rollback
            // wraps the server value in a new Prop.
            CompareTimes(t_prop, s.t_prop, ref context);
            {
                if (
                    (context.gt || Differs(Prop.IsEquals(prop, s.prop), ref context)) &&
                    cache.IsEnable(s, Marker.OP.EditIssuePositionProperties, isClashSync, isRClashSync)
                )
                {
                    isSomethingChanged = true;

                    diff.prev_marker.prop = s.prop;
                    if (prop != null)
                        s.prop = prop.internal_body;
                    else
                        s.prop = null;
                    diff.new_marker.prop = s.prop;

                    s.t_prop = t_prop;

                    sd.prop = s.prop;
                    sd.t_prop = s.t_prop;
                    diff.differences |= Field.Prop;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.Prop, ref context);
                    disableChanges |= Field.Prop;

                    if (s.prop != null)
                        _prop = new Prop(s.prop);
                    else
                        _prop = null;
                    t_prop = s.t_prop;
                }
            }

            // Only the Guid of the local default sheet is carried into the new
            // `SMarker.DefaultSheet`.
            CompareTimes(t_default_sheet, s.t_default_sheet, ref context);
            {
                if (
                    (context.gt || Differs(DefaultSheet.IsEquals(default_sheet, s.default_sheet), ref context)) &&
                    cache.IsEnable(s, Marker.OP.ChangeDefaultSheet, isClashSync, isRClashSync)
                )
                {
                    isSomethingChanged = true;

                    diff.prev_marker.default_sheet = s.default_sheet;
                    s.default_sheet = default_sheet == null
                                ? null
                                : new SMarker.DefaultSheet
                                {
                                    guid = default_sheet.Guid
                                };
                    diff.new_marker.default_sheet = s.default_sheet;

                    s.t_default_sheet = t_default_sheet;

                    sd.default_sheet = s.default_sheet;
                    sd.t_default_sheet = s.t_default_sheet;
                    diff.differences |= Field.DefaultSheet;
                }
                else if (context.lt || context.gt)
                {
                    ResetChanges(Field.DefaultSheet, ref context);
                    disableChanges |= Field.DefaultSheet;

                    if (s.default_sheet != null)
                        _default_sheet = new DefaultSheet(s.default_sheet);
                    else
                        _default_sheet = null;
                    t_default_sheet = s.t_default_sheet;
                }
            }

            // The method returns null when no field was pushed. Even then, local fields may have
            // been rolled back and `disableChanges` may hold bits.
            return isSomethingChanged ? sd : null;
        }
        
    }
}
