/*
 * Holds the change-tracked fields of a marker. Each public setter compares the new value with the
 * stored one and, only when they differ, stores it and stamps the matching t_ property with
 * ralveto.Utils.NowWithLocalClockOffset. The protected internal _set methods instead write a value
 * together with a timestamp the caller supplies. The legacy StatusEnum and the named custom status
 * share status, status_auto and customStatusName, and each setter resolves the other side through
 * api.Custom. Comments live in two lazy caches guarded by lock(this): the ordered list fetched
 * from the API, and a filtered, time-sorted view built from it, which the insert, add, remove and
 * reset methods invalidate.
 */
using System;
using System.Collections.Generic;

namespace vim
{
    public partial class Marker
    {
        /// <summary>
        /// Unlike the public setters, stores both values exactly as given, with no equality check
        /// and no clock read; the timestamp comes from the caller.
        /// </summary>
        protected internal void _setPhaseSelect(PhaseSelect sphase, DateTime st_phase)
        {
            _phaseSelect = sphase;
            t_phaseSelect = st_phase;
        }

        public int Version { get; private set; }

        public bool Unread { get; protected internal set; }

        public int UnreadComments { get; protected internal set; }

        /// <summary>
        /// Change-tracked: assigning a string equal to the current one leaves t_Reporter untouched,
        /// so the timestamp records the last real change rather than the last assignment.
        /// </summary>
        public string Reporter
        {
            get { return reporter; }
            set
            {
                if (!Equals(reporter, value))
                {
                    reporter = value;
                    t_Reporter = ralveto.Utils.NowWithLocalClockOffset;
                }
            }
        }

        /// <summary>
        /// Time of the last local change to Reporter, or whatever time was last passed to
        /// _setReporter.
        /// </summary>
        public DateTime t_Reporter { get; private set; }

        /// <summary>
        /// Bypasses both the equality check and the clock, so the value and its time are taken from
        /// the caller even when the value is unchanged.
        /// </summary>
        protected internal void _setReporter(string sreporter, DateTime st_reporter)
        {
            reporter = sreporter;
            t_Reporter = st_reporter;
        }

        /// <summary>
        /// The private setter is reached from updateMarkups. List does not override Equals, so the
        /// comparison is by reference and any different list instance counts as a change.
        /// </summary>
        public List<Markup> Markups
        {
            get { return markups; }
            private set
            {
                if (!Equals(markups, value))
                {
                    markups = value;
                    t_Markups = ralveto.Utils.NowWithLocalClockOffset;
                }
            }
        }

        public DateTime t_Markups { get; private set; }

        /// <summary>
        /// GUID of the markups comment whose markups were last applied. It is written by
        /// _setMarkups, updateMarkupsCommentGUID and updateMarkups, and not by setMarkups.
        /// </summary>
        public Guid MarkupsCommentGUID { get; private set; }

        protected internal void _setMarkups(List<Markup> smarkups, DateTime st_Markups, Guid sMarkupsCommentGUID)
        {
            markups = smarkups;
            t_Markups = st_Markups;
            MarkupsCommentGUID = sMarkupsCommentGUID;
        }

        /// <summary>
        /// Titles are capped at 254 characters before comparison. For example, a 300-character
        /// value is stored as its first 254 characters, and assigning the same 300-character string
        /// again compares equal to that stored prefix, so t_Title does not move. Null passes
        /// through without truncation.
        /// </summary>
        public string Title
        {
            get { return title; }
            set
            {
                string newTitle = value;
                if (newTitle != null)
                {
                    newTitle = newTitle.Length > 254 ? newTitle.Substring(0, 254) : newTitle;
                }
                if (!Equals(title, newTitle))
                {
                    title = newTitle;
                    t_Title = ralveto.Utils.NowWithLocalClockOffset;
                }
            }
        }

        public DateTime t_Title { get; private set; }

        /// <summary>
        /// Setting goes through StatusExtend with IsAuto false, so a status assigned this way is
        /// always marked manual.
        /// </summary>
        [Obsolete("Use CustomStatus")]
        public StatusEnum Status
        {
            get { return status; }
            set { StatusExtend = new StatusExt(value, false); }
        }

        [Obsolete("Use CustomStatusIsAuto")]
        public bool StatusIsAuto
        {
            get { return status_auto; }
        }

        [Obsolete("Use CustomStatusIsManus")]
        public bool StatusIsManual
        {
            get { return !status_auto; }
        }

        [Obsolete("Use CustomStatusExtend")]
        public StatusExt StatusExtend
        {
            // A new StatusExt is built from the fields on every read, so changing the returned
            // value does not change the marker.
            get { return new StatusExt(status, status_auto); }
            set
            {
                // Nothing happens, and t_Status is not stamped, unless the status or its auto flag
                // actually differs.
                if (value.Status != status || value.IsAuto != status_auto)
                {
                    StatusEnum newStatus = value.Status;
                    // The workflow of the marker's current custom type decides how the legacy enum
                    // value maps to a named status, so CustomTypeName should be set before the
                    // status.
                    CustomType customType = api.Custom.TypeByName[CustomTypeName];
                    CustomWorkflow workflow = api.Custom.WorkflowByGuid[customType.WorkflowGUID];
                    // A standard workflow has a fixed custom status for each StatusEnum value,
                    // which is looked up by StandardCustomStatusGUID.
                    if (workflow.IsStandard)
                    {
                        customStatusName = api.Custom.StatusByGuid[MarkerAPI.CustomAPI.StandardCustomStatusGUID(newStatus)].Name;
                    }
                    else
                    {
                        CustomStatus.CategoryEnum category = CustomStatus.CategoryEnum.Tracking;
                        switch (newStatus)
                        {
                            case StatusEnum.Open:
                                category = CustomStatus.CategoryEnum.ToDo;
                                break;
                            case StatusEnum.Closed:
                                category = CustomStatus.CategoryEnum.Completed;
                                break;
                        }
                        string statusName = null;
                        // The first status of that category that is not deleted, in workflow
                        // order, wins. newStatus is then replaced by the enum value that this
                        // status maps back to, so status and customStatusName end up describing
                        // the same status.
                        foreach (Guid statusGuid in workflow.StatusesGUIDs)
                        {
                            CustomStatus customStatus = api.Custom.StatusByGuid[statusGuid];
                            if (!customStatus.IsDeleted && customStatus.Category == category)
                            {
                                statusName = customStatus.Name;
                                newStatus = api.Custom.Status(customStatus.GUID);
                                break;
                            }
                        }
                        if (statusName != null)
                        {
                            customStatusName = statusName;
                        }
                        else
                        {
                            // If the workflow has no live status in the wanted category, the whole
                            // assignment is dropped: status, status_auto and t_Status all keep
                            // their previous values.
                            return;
                        }
                    }
                    status = newStatus;
                    status_auto = value.IsAuto;
                    t_Status = ralveto.Utils.NowWithLocalClockOffset;
                }
            }
        }

        public DateTime t_Status { get; private set; }

        /// <summary>
        /// Setting goes through CustomStatusExtend with IsAuto false, so a name assigned here
        /// always marks the status manual.
        /// </summary>
        public string CustomStatusName
        {
            get { return customStatusName; }
            set { CustomStatusExtend = new CustomStatusExt(value, false); }
        }

        public bool CustomStatusIsAuto
        {
            get { return status_auto; }
        }

        public bool CustomStatusIsManual
        {
            get { return !status_auto; }
        }

        /// <summary>
        /// The mirror of StatusExtend. The name is stored as given, the legacy enum is derived from
        /// it through api.Custom.Status, and t_Status is stamped only when the name or the auto
        /// flag changed.
        /// </summary>
        public CustomStatusExt CustomStatusExtend
        {
            get { return new CustomStatusExt(customStatusName, status_auto); }
            set
            {
                if (value.Name != customStatusName || value.IsAuto != status_auto)
                {
                    customStatusName = value.Name;
                    status_auto = value.IsAuto;
                    status = api.Custom.Status(customStatusName);
                    t_Status = ralveto.Utils.NowWithLocalClockOffset;
                }
            }
        }

        /// <summary>
        /// Uses an ordinal comparison and leaves the status fields alone, so a later StatusExtend
        /// assignment resolves against the new type's workflow.
        /// </summary>
        public string CustomTypeName
        {
            get { return customTypeName; }
            set
            {
                if (!string.Equals(customTypeName, value))
                {
                    customTypeName = value;
                    t_CustomType = ralveto.Utils.NowWithLocalClockOffset;
                }
            }
        }

        public DateTime t_CustomType { get; private set; }

        public PriorityEnum Priority
        {
            get { return priority; }
            set
            {
                if (!Equals(priority, value))
                {
                    priority = value;
                    t_Priority = ralveto.Utils.NowWithLocalClockOffset;
                }
            }
        }

        public DateTime t_Priority { get; private set; }

        protected internal void _setPriority(PriorityEnum spriority, DateTime st_priority)
        {
            priority = spriority;
            t_Priority = st_priority;
        }

        /// <summary>
        /// Change-tracked like Reporter. fromWebDefaults also writes this field directly, using the
        /// server's timestamp.
        /// </summary>
        public string Assigned
        {
            get { return assigned; }
            set
            {
                if (!Equals(assigned, value))
                {
                    assigned = value;
                    t_Assigned = ralveto.Utils.NowWithLocalClockOffset;
                }
            }
        }

        public DateTime t_Assigned { get; private set; }

        /// <summary>
        /// Writes the assignee and its time as given, with no comparison and no clock read.
        /// </summary>
        protected internal void _setAssigned(string sassigned, DateTime st_assigned)
        {
            assigned = sassigned;
            t_Assigned = st_assigned;
        }

        /// <summary>
        /// IsEquals ignores order and letter case, so assigning the same names reordered or recased
        /// counts as no change and the old list stays in place. On a real change, watchersSet is
        /// rebuilt to match the new list.
        /// </summary>
        public List<string> Watchers
        {
            get { return watchers; }
            set
            {
                if (!IsEquals(watchers, value))
                {
                    watchers = value;
                    t_Watchers = ralveto.Utils.NowWithLocalClockOffset;
                    updateWatchersSet();
                }
            }
        }

        public DateTime t_Watchers { get; private set; }

        /// <summary>
        /// Mirrors Watchers into a case-insensitive HashSet for membership tests. The set is
        /// cleared first, so when Watchers is null it stays empty, or stays null if it was never
        /// built.
        /// </summary>
        public void updateWatchersSet()
        {
            if (watchersSet != null)
                watchersSet.Clear();
            if (Watchers != null)
            {
                if (watchersSet == null)
                    watchersSet = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                foreach (string watcher in Watchers)
                {
                    // Names that differ only in letter case collapse into one entry, because the
                    // set's comparer is InvariantCultureIgnoreCase.
                    if (!watchersSet.Contains(watcher))
                        watchersSet.Add(watcher);
                }
            }
        }

        public VisibilityEnum Visibility
        {
            get { return visibility; }
            set
            {
                if (!Equals(visibility, value))
                {
                    visibility = value;
                    t_Visibility = ralveto.Utils.NowWithLocalClockOffset;
                }
            }
        }

        public DateTime t_Visibility { get; private set; }

        /// <summary>
        /// Change detection is case-insensitive through IsEquals, while tagsSet compares tags
        /// case-sensitively.
        /// </summary>
        public List<string> Tags
        {
            get { return tags; }
            set
            {
                if (!IsEquals(tags, value))
                {
                    tags = value;
                    t_Tags = ralveto.Utils.NowWithLocalClockOffset;
                    updateTagsSet();
                }
            }
        }

        public DateTime t_Tags { get; private set; }

        /// <summary>
        /// Unlike watchersSet, this set uses the default string comparer, which is ordinal, so
        /// "Tag" and "tag" are separate entries.
        /// </summary>
        public void updateTagsSet()
        {
            tagsSet?.Clear();
            if (Tags != null)
            {
                if (tagsSet == null)
                    tagsSet = new HashSet<string>();
                foreach (string tag in Tags)
                    tagsSet.Add(tag);
            }
        }

        /// <summary>
        /// Appends each tag that is not already in tagsSet and returns whether any was added.
        /// t_Tags takes the caller's time only when something was added. Because the test is
        /// tagsSet?.Contains(tag) == false, nothing is added while tagsSet is still null. A tag
        /// repeated within stags is tested against the set as it stood before the loop, so each
        /// repeat is appended.
        /// </summary>
        protected internal bool _addTags(List<string> stags, DateTime st_tags)
        {
            bool added = false;
            foreach (string tag in stags)
            {
                if (tagsSet?.Contains(tag) == false)
                {
                    if (tags == null)
                        tags = new List<string>();
                    tags.Add(tag);
                    added = true;
                }
            }
            if (added)
            {
                t_Tags = st_tags;
                // Rebuilds the set from the longer list so that later calls see the new tags.
                updateTagsSet();
            }
            return added;
        }

        /// <summary>
        /// DateTime.Equals compares ticks, so assigning the same instant again does not stamp
        /// t_Deadline.
        /// </summary>
        public DateTime Deadline
        {
            get { return deadline; }
            set
            {
                if (!Equals(deadline, value))
                {
                    deadline = value;
                    t_Deadline = ralveto.Utils.NowWithLocalClockOffset;
                }
            }
        }

        public DateTime t_Deadline { get; private set; }

        protected internal void _setDeadline(DateTime sdeadline, DateTime st_deadline)
        {
            deadline = sdeadline;
            t_Deadline = st_deadline;
        }

        /// <summary>
        /// Advanced by addComments only while the marker's Id is 0.
        /// </summary>
        public int LastOrderComments { get; private set; }

        public int LastRequestOrderComments { get; protected internal set; }

        public bool IsExecSyncComments { get; protected internal set; }

        /// <summary>
        /// Clears both caches under the same lock the getters take, so the next Comments read
        /// fetches the ordered list from the API again.
        /// </summary>
        internal void resetCachedComments()
        {
            lock (this)
            {
                cachedComments = null;
                cachedOrderComments = null;
            }
        }

        /// <summary>
        /// Built lazily from orderComments and kept until insertComments, addComments,
        /// removeComments, removeComment or resetCachedComments clears it. Callers receive the
        /// cached instance itself.
        /// </summary>
        public List<Comment> Comments
        {
            get
            {
                lock (this)
                {
                    if (cachedComments == null)
                    {
                        cachedComments = new List<Comment>();
                        List<Comment> ordered = orderComments;
                        if (ordered.Count > 0)
                        {
                            for (int index = 0; index < ordered.Count; index++)
                            {
                                Comment comment = ordered[index];
                                // Each comment records its position in the ordered list. This is
                                // set even on diff comments that are filtered out, and the sort
                                // below uses it as a tiebreak.
                                comment.orderIndx = index;
                                DiffComment diff = comment as DiffComment;
                                // Diff comments that touch none of the listed fields are hidden
                                // from the view. A diff that only changes, for example, the camera
                                // or the section cuts does not appear.
                                if (diff != null && (diff.Fields & (Field.Reporter | Field.Title | Field.Assigned | Field.Watchers | Field.Visibility | Field.Tags | Field.Deadline | Field.Priority | Field.StampColor | Field.StampAbbr | Field.Procore | Field.CDELinks | Field.DefaultSheet | Field.CustomStatus | Field.CustomType | Field.DeletedAt)) == 0)
                                    continue;
                                cachedComments.Add(comment);
                            }
                            // Sorts by creation time, and on equal ticks by position in the
                            // ordered list, which keeps the order stable. For example, two
                            // comments at the same tick with orderIndx 3 and 1 come out 1 first.
                            // Returning -1 or 1 instead of the tick difference keeps a large long
                            // gap from overflowing the int result.
                            cachedComments.Sort((x, y) =>
                            {
                                long diffTicks = x.Created.Ticks - y.Created.Ticks;
                                if (diffTicks != 0L)
                                    return diffTicks < 0L ? -1 : 1;
                                return x.orderIndx - y.orderIndx;
                            });
                        }
                    }
                    return cachedComments;
                }
            }
        }

        /// <summary>
        /// Lets callers test whether the ordered list is loaded without triggering a fetch, which
        /// reading orderComments would do.
        /// </summary>
        internal bool HasCachedOrderComments
        {
            get { return cachedOrderComments != null; }
        }

        /// <summary>
        /// Fetched once from api.GetLastOrderComments and kept until reset. Comments reads its
        /// Count without a null check.
        /// </summary>
        internal List<Comment> orderComments
        {
            get
            {
                lock (this)
                {
                    if (cachedOrderComments == null)
                        cachedOrderComments = api.GetLastOrderComments(this);
                    return cachedOrderComments;
                }
            }
        }

        /// <summary>
        /// Removes the comment at indx and reinserts it before the first entry with a larger Id or
        /// an Id of 0, or appends it if there is none. Example: [5, 9, 0, 7] with index 3 moved
        /// becomes [5, 7, 9, 0]. Unposted comments, which have Id 0, therefore stay behind the
        /// posted ones.
        /// </summary>
        private void reorderComment(List<Comment> ordComments, int indx)
        {
            Comment moved = ordComments[indx];
            ordComments.RemoveAt(indx);
            for (int n = 0; n < ordComments.Count; n++)
            {
                Comment current = ordComments[n];
                if (moved.Id < current.Id || current.Id == 0)
                {
                    ordComments.Insert(n, moved);
                    return;
                }
            }
            ordComments.Add(moved);
        }

        /// <summary>
        /// Only comments with a positive Id are checked, and only against one neighbour: the
        /// previous entry when there is one, otherwise the next. The comment is moved when that
        /// neighbour is unposted or out of ascending Id order.
        /// </summary>
        private void checkOrderComment(List<Comment> ordComments, int indx)
        {
            Comment comment = ordComments[indx];
            if (comment.Id <= 0)
                return;
            if (indx > 0)
            {
                Comment previous = ordComments[indx - 1];
                if (previous.Id == 0 || previous.Id > comment.Id)
                    reorderComment(ordComments, indx);
            }
            else if (indx < ordComments.Count - 1)
            {
                Comment next = ordComments[indx + 1];
                if (next.Id != 0 && next.Id < comment.Id)
                    reorderComment(ordComments, indx);
            }
        }

        internal List<Comment> insertComments(List<SMarker.Comment> scomments, bool fillResult)
        {
            List<Comment> result = new List<Comment>();
            List<Comment> ordered = cachedOrderComments;
            if (ordered != null)
            {
                foreach (SMarker.Comment scomment in scomments)
                {
                    if (scomment == null)
                        continue;
                    Comment found = null;
                    int index = 0;
                    // When no match is found the loop leaves index at ordered.Count, which is
                    // exactly where the new comment is appended. checkOrderComment therefore
                    // receives the right position in both branches.
                    for (; index < ordered.Count; index++)
                    {
                        Comment existing = ordered[index];
                        if (existing.GUID == scomment.GUID)
                        {
                            found = existing;
                            break;
                        }
                    }
                    if (found == null)
                    {
                        found = Comment.create(scomment);
                        ordered.Add(found);
                        if (fillResult)
                            result.Add(found);
                    }
                    else
                    {
                        found.@from(scomment);
                        if (fillResult)
                            result.Add(found);
                    }
                    found.isPosted = true;
                    checkOrderComment(ordered, index);
                }
            }
            else
            {
                foreach (SMarker.Comment scomment in scomments)
                {
                    if (scomment != null && fillResult)
                    {
                        Comment created = Comment.create(scomment);
                        created.isPosted = true;
                        result.Add(created);
                    }
                }
            }
            // The result is ordered by ascending Id whatever the input order was.
            result.Sort((x, y) => x.Id - y.Id);
            // Invalidates the filtered view so that the next Comments read includes the merged
            // entries.
            cachedComments = null;
            return result;
        }

        /// <summary>
        /// Adds locally created comments, each marked not yet posted, to the ordered list when it
        /// is cached. The counters, Commented and Updated are handled whether or not that list is
        /// loaded.
        /// </summary>
        internal void addComments(MarkerAPI api, List<Comment> comments)
        {
            int count = comments.Count;
            List<Comment> ordered = cachedOrderComments;
            if (ordered != null)
            {
                foreach (Comment comment in comments)
                {
                    comment.isPosted = false;
                    ordered.Add(comment);
                }
            }
            // While the marker itself is still unposted (Id 0), both comment counters are advanced
            // locally by the number added.
            if (Id == 0)
            {
                LastOrderComments += count;
                LastRequestOrderComments += count;
            }
            // Moves Commented and Updated forward from the new comments, then invalidates the
            // view.
            updateLocalCommentedUpdated(api, comments);
            cachedComments = null;
        }

        /// <summary>
        /// Removes the first cached comment matching each GUID. If the ordered list is not loaded
        /// nothing happens. If it is loaded, the view is cleared even when no GUID matched.
        /// </summary>
        internal void removeComments(List<SMarker.Comment> comments)
        {
            List<Comment> ordered = cachedOrderComments;
            if (ordered != null)
            {
                foreach (SMarker.Comment scomment in comments)
                {
                    Comment found = null;
                    foreach (Comment comment in ordered)
                    {
                        if (comment.GUID == scomment.GUID)
                        {
                            found = comment;
                            break;
                        }
                    }
                    if (found != null)
                        ordered.Remove(found);
                }
                cachedComments = null;
            }
        }

        /// <summary>
        /// A null argument is ignored. The view is cleared only when a comment was actually
        /// removed.
        /// </summary>
        internal void removeComment(SMarker.Comment cs)
        {
            if (cs == null)
                return;
            List<Comment> ordered = cachedOrderComments;
            if (ordered != null)
            {
                Comment found = null;
                foreach (Comment comment in ordered)
                {
                    if (comment.GUID == cs.GUID)
                    {
                        found = comment;
                        break;
                    }
                }
                if (found != null)
                {
                    ordered.Remove(found);
                    cachedComments = null;
                }
            }
        }

        /// <summary>
        /// Takes the creation time of the newest clash-sync diff comment, or the marker's Created
        /// when there is none. It then reports whether any other diff comment touching field was
        /// created after that time. Example: a clash sync at time 10 and a Title diff at time 15
        /// gives true for Field.Title, while the same diff at time 8 gives false. Both scans run
        /// from the last entry down to index 1.
        /// </summary>
        public bool IsFieldChangedAfterSyncClashes(Field @field)
        {
            List<Comment> ordered = orderComments;
            if (ordered != null)
            {
                DateTime lastSync = DateTime.MinValue;
                int count = ordered.Count;
                for (int n = count - 1; n > 0; n--)
                {
                    DiffComment diff = ordered[n] as DiffComment;
                    if (diff?.IsClashSync ?? false)
                    {
                        // Both branches simply keep the latest creation time seen.
                        if (lastSync == DateTime.MinValue)
                            lastSync = diff.Created;
                        else if (lastSync < diff.Created)
                            lastSync = diff.Created;
                    }
                }
                if (lastSync == DateTime.MinValue)
                    lastSync = Created;
                for (int n = count - 1; n > 0; n--)
                {
                    DiffComment diff = ordered[n] as DiffComment;
                    if (diff != null && !diff.IsClashSync && (diff.Fields & @field) != 0 && lastSync < diff.Created)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when there is no ordered list or no markups comment at all. Otherwise it
        /// returns whether the newest markups comment came from a clash sync, through either
        /// IsClashSync or IsRClashSync.
        /// </summary>
        public bool IsTryAddMarkupForUpdateClashes()
        {
            List<Comment> ordered = orderComments;
            if (ordered == null)
                return true;
            int count = ordered.Count;
            DateTime lastCreated = DateTime.MinValue;
            MarkupsComment lastMarkups = null;
            for (int n = count - 1; n > 0; n--)
            {
                MarkupsComment markupsComment = ordered[n] as MarkupsComment;
                if (markupsComment != null)
                {
                    // The scan runs backwards and replaces the candidate only on a strictly later
                    // time, so on equal times the entry later in the list wins.
                    if (lastCreated == DateTime.MinValue)
                    {
                        lastCreated = markupsComment.Created;
                        lastMarkups = markupsComment;
                    }
                    else if (lastCreated < markupsComment.Created)
                    {
                        lastCreated = markupsComment.Created;
                        lastMarkups = markupsComment;
                    }
                }
            }
            if (lastCreated == DateTime.MinValue)
                return true;
            return lastMarkups.IsClashSync || lastMarkups.IsRClashSync;
        }

        public bool isPosted { get; protected internal set; }

        /// <summary>
        /// True when an internal property named BcfGuid is present. The GUID's value is not used.
        /// </summary>
        public bool IsBCF
        {
            get
            {
                Guid bcfGuid;
                return InternalPropertyTryGet("BcfGuid", out bcfGuid);
            }
        }

        /// <summary>
        /// Change-tracked with a plain int comparison.
        /// </summary>
        public int StampColor
        {
            get { return stampColor; }
            set
            {
                if (stampColor != value)
                {
                    stampColor = value;
                    t_StampColor = ralveto.Utils.NowWithLocalClockOffset;
                }
            }
        }

        public DateTime t_StampColor { get; private set; }

        public string StampAbbr
        {
            get { return stampAbbr; }
            set
            {
                if (!string.Equals(stampAbbr, value))
                {
                    stampAbbr = value;
                    t_StampAbbr = ralveto.Utils.NowWithLocalClockOffset;
                }
            }
        }

        public DateTime t_StampAbbr { get; private set; }

        /// <summary>
        /// Uses exact float comparison, so any difference, however small, stamps t_StampScale.
        /// Assigning NaN always counts as a change, because NaN never equals itself.
        /// </summary>
        public float StampScale
        {
            get { return stampScale; }
            set
            {
                if (stampScale != value)
                {
                    stampScale = value;
                    t_StampScale = ralveto.Utils.NowWithLocalClockOffset;
                }
            }
        }

        public DateTime t_StampScale { get; private set; }

        /// <summary>
        /// Pin.IsEquals decides whether an assignment counts as a change.
        /// </summary>
        public Pin pin
        {
            get { return _pin; }
            set
            {
                if (!Pin.IsEquals(_pin, value))
                {
                    _pin = value;
                    t_pin = ralveto.Utils.NowWithLocalClockOffset;
                }
            }
        }

        public DateTime t_pin { get; private set; }

        /// <summary>
        /// There is no equality check here, so every assignment, even of the same object, moves
        /// t_cde_links.
        /// </summary>
        public CDELinks cde_links
        {
            get { return _cde_links; }
            set
            {
                _cde_links = value;
                t_cde_links = ralveto.Utils.NowWithLocalClockOffset;
            }
        }

        public DateTime t_cde_links { get; private set; }

        /// <summary>
        /// Read-only here. updateLocalCommentedUpdated only ever moves it forward.
        /// </summary>
        public DateTime Commented
        {
            get { return commented; }
        }

        public DateTime Updated
        {
            get { return updated; }
        }

        /// <summary>
        /// Runs unless the DontUpdateIssueLocalCommentedUpdated flag is set, and always runs for
        /// local projects. Diff comments advance updated, and other comments advance commented.
        /// Both candidates start at the marker's Created, so neither value can fall below it.
        /// </summary>
        private void updateLocalCommentedUpdated(MarkerAPI api, IReadOnlyList<Comment> list)
        {
            if (!ralveto.Utils.GlobalConfig.SettingsInstance.CD_Flags.HasFlag(ralveto.Utils.GlobalConfig.ConfigFile.ClashDetectFlags.DontUpdateIssueLocalCommentedUpdated) || api.CurrentProject().IsLocal)
            {
                MarkerAPI.Cache cache = api.getCache();
                bool hasMarkups = true;
                // hasMarkups records whether the marker already has a markups comment. It is
                // counted from Comments when the cache is memory-only, and otherwise asked from
                // the cache store by the marker's GUID.
                if (cache.OnlyMem)
                    hasMarkups = Comments.Exists(c => c is MarkupsComment);
                else
                    hasMarkups = cache.countMarkupComments(GUID.ToString()) > 0;

                DateTime lastCommented = Created;
                DateTime lastUpdated = Created;
                if (list != null)
                {
                    foreach (Comment comment in list)
                    {
                        if (comment is DiffComment)
                        {
                            if (lastUpdated < comment.Created)
                                lastUpdated = comment.Created;
                        }
                        else if (comment is MarkupsComment)
                        {
                            // A markups comment advances commented only when a markups comment
                            // already existed before it. The first markups comment on a marker
                            // that had none is skipped, but it sets hasMarkups so that later ones
                            // in the list count.
                            bool hadMarkups = hasMarkups;
                            hasMarkups = true;
                            if (hadMarkups && lastCommented < comment.Created)
                                lastCommented = comment.Created;
                        }
                        else
                        {
                            if (lastCommented < comment.Created)
                                lastCommented = comment.Created;
                        }
                    }
                }
                // Values only move forward, so an older batch of comments never rolls back a later
                // time.
                if (commented < lastCommented)
                    commented = lastCommented;
                if (updated < lastUpdated)
                    updated = lastUpdated;
            }
        }

        public Procore procore { get; private set; }

        public DateTime t_procore { get; private set; }

        public Prop prop
        {
            get { return _prop; }
            set
            {
                if (!Prop.IsEquals(_prop, value))
                {
                    _prop = value;
                    t_prop = ralveto.Utils.NowWithLocalClockOffset;
                }
            }
        }

        public DateTime t_prop { get; private set; }

        /// <summary>
        /// DefaultSheet.IsEquals decides equality. An equal value returns early and leaves
        /// t_default_sheet unchanged.
        /// </summary>
        public DefaultSheet default_sheet
        {
            get { return _default_sheet; }
            set
            {
                if (DefaultSheet.IsEquals(_default_sheet, value))
                    return;
                _default_sheet = value;
                t_default_sheet = ralveto.Utils.NowWithLocalClockOffset;
            }
        }

        public DateTime t_default_sheet { get; private set; }

        public DateTime DeletedAt { get; private set; }

        public Field UploadingFields { get; protected internal set; }

        /// <summary>
        /// Null and empty lists are treated as equal. Otherwise the lists must have the same count,
        /// and every item of l1 must be found in l0 ignoring letter case and order. Example: ["a",
        /// "B"] against ["b", "A"] is true, while ["a", "a"] against ["a", "b"] is false because
        /// "b" is missing.
        /// </summary>
        public static bool IsEquals(List<string> l0, List<string> l1)
        {
            if (ReferenceEquals(l0, l1))
                return true;
            if (l0 == null || l0.Count == 0)
                return l1 == null || l1.Count == 0;
            if (l1 == null || l1.Count == 0)
                return false;
            if (l0.Count != l1.Count)
                return false;
            HashSet<string> set = new HashSet<string>(l0, StringComparer.InvariantCultureIgnoreCase);
            foreach (string item in l1)
            {
                if (!set.Contains(item))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Checks in order: public visibility when public viewing is enabled, no author, or the
        /// current user as author, assignee or watcher. If all of these fail, the result is true
        /// unless owner is explicitly false, so a null owner grants access.
        /// </summary>
        public bool isAvailable(bool IsEnableViewPublic, bool? owner)
        {
            if (Visibility == VisibilityEnum.All && IsEnableViewPublic)
                return true;
            if (string.IsNullOrEmpty(Author))
                return true;
            if (UserInfo.IsUserEmailSameAsCurrent(Author))
                return true;
            if (UserInfo.IsUserEmailSameAsCurrent(Assigned))
                return true;
            if (Watchers != null)
            {
                foreach (string watcher in Watchers)
                {
                    if (UserInfo.IsUserEmailSameAsCurrent(watcher))
                        return true;
                }
            }
            return owner != false;
        }

        /// <summary>
        /// Takes only the assignee from the server copy, together with the server's timestamp, and
        /// reports Field.Assigned when it differed. Every other field is left as it is.
        /// </summary>
        public Field fromWebDefaults(SMarker s)
        {
            Field changed = Field.None;
            if (!string.Equals(assigned, s.assigned))
            {
                assigned = s.assigned;
                t_Assigned = s.t_assigned;
                changed |= Field.Assigned;
            }
            return changed;
        }

        /// <summary>
        /// Applies a view state. When no bind transform can be resolved, bind3d is cleared. Camera,
        /// section cuts and sheet are each copied, stripped of their existing bind when
        /// forceFloatCoordinates is true, rebound to bind, and stored only when they differ from
        /// the current value.
        /// </summary>
        public void Set(Bind3d bind3d, CameraTransform camera, List<Plane> sectioncuts, Sheet sheet, bool forceFloatCoordinates = true, Prop prop = null)
        {
            MarkerAPI.BindTransform bind;
            bool hasBind = api.GetBindTransform(bind3d, out bind);
            if (!hasBind)
                bind3d = null;
            if (!Bind3d.IsEquals(this.bind3d, bind3d))
                this.bind3d = bind3d;

            CameraTransform newCamera = null;
            if (camera != null)
            {
                newCamera = new CameraTransform(camera);
                if (forceFloatCoordinates)
                    newCamera.IsExistBind = false;
                newCamera.makeBind(bind);
            }
            if (!CameraTransform.IsEquals(Camera, newCamera))
                Camera = newCamera;

            // Section cuts are touched only when either side has any. A null incoming list leaves
            // the existing cuts in place, while an empty incoming list can replace them.
            if ((Sectioncuts != null && Sectioncuts.Count > 0) || (sectioncuts != null && sectioncuts.Count > 0))
            {
                List<Plane> newSectioncuts = null;
                if (sectioncuts != null)
                {
                    newSectioncuts = new List<Plane>(sectioncuts.Count);
                    foreach (Plane plane in sectioncuts)
                    {
                        Plane copy = new Plane(plane);
                        if (forceFloatCoordinates)
                            copy.ClearBind();
                        copy.makeBind(bind);
                        newSectioncuts.Add(copy);
                    }
                    if (!Plane.IsEquals(Sectioncuts, newSectioncuts))
                        Sectioncuts = newSectioncuts;
                }
            }

            // Unlike section cuts, passing a null sheet clears an existing one.
            if (this.sheet != null || sheet != null)
            {
                Sheet newSheet = null;
                if (sheet != null)
                {
                    newSheet = new Sheet(sheet);
                    if (forceFloatCoordinates)
                        newSheet.IsExistBind = false;
                    newSheet.makeBind(bind);
                }
                if (!Sheet.IsEquals(this.sheet, newSheet))
                    this.sheet = newSheet;
            }

            // prop is replaced only when one is given, and it goes through the prop setter, which
            // stamps t_prop on a change.
            if (prop != null)
                this.prop = prop;
        }

        /// <summary>
        /// Returns the Field flag for what changed so callers can OR several results together. It
        /// writes _Camera directly, without touching any timestamp.
        /// </summary>
        public Field updateBind3dCamera(bool isValidBind, MarkerAPI.BindTransform bind, SMarker.CameraTransform camera)
        {
            CameraTransform newCamera = camera != null ? new CameraTransform(isValidBind, bind, camera) : null;
            if (!CameraTransform.IsEquals(_Camera, newCamera))
            {
                _Camera = newCamera;
                return Field.Camera;
            }
            return Field.None;
        }

        /// <summary>
        /// Builds each plane from the server shape with the given bind, and returns
        /// Field.Sectioncuts only when the rebuilt list differs from the stored one.
        /// </summary>
        public Field updateBind3dSectioncuts(bool isValidBind, MarkerAPI.BindTransform bind, List<vim.Plane> sectioncuts)
        {
            List<Plane> newSectioncuts = null;
            if (sectioncuts != null)
            {
                newSectioncuts = new List<Plane>(sectioncuts.Count);
                foreach (vim.Plane plane in sectioncuts)
                    newSectioncuts.Add(new Plane(isValidBind, bind, plane));
            }
            if (!Plane.IsEquals(_Sectioncuts, newSectioncuts))
            {
                _Sectioncuts = newSectioncuts;
                return Field.Sectioncuts;
            }
            return Field.None;
        }

        /// <summary>
        /// Compares against the sheet property but writes the _sheet backing field, returning
        /// Field.Sheet only on a difference.
        /// </summary>
        public Field updateBind3dSheet(bool isValidBind, MarkerAPI.BindTransform bind, SMarker.Sheet sheet)
        {
            Sheet newSheet = sheet != null ? new Sheet(isValidBind, bind, sheet) : null;
            if (!Sheet.IsEquals(this.sheet, newSheet))
            {
                _sheet = newSheet;
                return Field.Sheet;
            }
            return Field.None;
        }

        /// <summary>
        /// Replaces the clash with a copy, or clears it on null. It always returns Field.None.
        /// </summary>
        public Field updateBind3dClash(SMarker.Clash clash)
        {
            if (clash != null)
                _clash = new Clash(clash);
            else
                _clash = null;
            return Field.None;
        }

        /// <summary>
        /// Returns true whenever a list is given, even one equal to the current selections, and
        /// also when it clears an existing value. It returns false only when both are null.
        /// </summary>
        public bool setSelections(List<SMarker.Selection> selections)
        {
            if (selections != null)
            {
                _Selections = new List<Selection>(selections.Count);
                foreach (SMarker.Selection selection in selections)
                    _Selections.Add(new Selection(selection));
                return true;
            }
            if (_Selections != null)
            {
                _Selections = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same contract as setSelections: the names are wrapped in a new SelectionNames, and the
        /// method reports true on any assignment or clear.
        /// </summary>
        public bool setSelectionNames(List<SMarker.SelectionName> selections)
        {
            if (selections != null)
            {
                List<SelectionName> names = new List<SelectionName>(selections.Count);
                foreach (SMarker.SelectionName selection in selections)
                    names.Add(new SelectionName(selection));
                _SelectionNames = new SelectionNames(names);
                return true;
            }
            if (_SelectionNames != null)
            {
                _SelectionNames = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stores a copy rather than the caller's object, and reports true on any assignment or
        /// clear.
        /// </summary>
        public bool setVisualOperations(SMarker.VisualOperations _visual_operations)
        {
            if (_visual_operations != null)
            {
                visual_operations = new SMarker.VisualOperations(_visual_operations);
                return true;
            }
            if (visual_operations != null)
            {
                visual_operations = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the markups backing field directly, so neither t_Markups nor MarkupsCommentGUID
        /// moves. Use _setMarkups or updateMarkups when those should follow.
        /// </summary>
        public bool setMarkups(List<SMarker.Markup> smarkups)
        {
            if (smarkups != null)
            {
                markups = new List<Markup>(smarkups.Count);
                foreach (SMarker.Markup smarkup in smarkups)
                    markups.Add(new Markup(smarkup));
                return true;
            }
            if (markups != null)
            {
                markups = null;
                return true;
            }
            return false;
        }

        protected internal void updateMarkupsCommentGUID(MarkupsComment markupsComment)
        {
            MarkupsCommentGUID = markupsComment.GUID;
        }

        /// <summary>
        /// Goes through the Markups setter, which stores the comment's own list instance rather
        /// than a copy. t_Markups moves unless that same instance is already held.
        /// </summary>
        protected internal void updateMarkups(MarkupsComment markupsComment)
        {
            Markups = markupsComment.Markups;
            MarkupsCommentGUID = markupsComment.GUID;
        }

        /// <summary>
        /// A VisSelect is kept only when it carries something: a nonzero scene visibility, a group,
        /// or a non-default discipline. Otherwise it is cleared.
        /// </summary>
        public void SetVisSelect(int sceneVisibility, VisGroup group, SViewPoint.ViewDiscipline discipline)
        {
            if (!(sceneVisibility == 0 && group == null) || discipline != default(SViewPoint.ViewDiscipline))
                visSelect = new VisSelect(sceneVisibility, group, discipline);
            else
                visSelect = null;
        }

        public void SetColorSelect(ColorGroup group)
        {
            if (group != null)
                colorSelect = new ColorSelect(group);
            else
                colorSelect = null;
        }

        /// <summary>
        /// A null activeName clears the phase selection, whatever the other arguments are.
        /// </summary>
        public void SetPhaseSelect(int sceneState, string activeName, int filter)
        {
            if (activeName != null)
                phaseSelect = new PhaseSelect(sceneState, activeName, filter);
            else
                phaseSelect = null;
        }

        /// <summary>
        /// Converts the markups back to the server shape. A null list stays null, and an empty list
        /// gives an empty result.
        /// </summary>
        public List<SMarker.Markup> getMarkups()
        {
            if (markups == null)
                return null;
            List<SMarker.Markup> result = new List<SMarker.Markup>(markups.Count);
            foreach (Markup markup in markups)
                result.Add(markup.create());
            return result;
        }

        public List<SMarker.Selection> getSelections()
        {
            if (Selections == null)
                return null;
            List<SMarker.Selection> result = new List<SMarker.Selection>(Selections.Count);
            foreach (Selection selection in Selections)
                result.Add(selection.create());
            return result;
        }

        public List<SMarker.SelectionName> getSelectionNames()
        {
            // Null is returned both when there are no selection names and when the wrapper holds
            // no item list.
            if (selectionNames == null || selectionNames.Items == null)
                return null;
            List<SMarker.SelectionName> result = new List<SMarker.SelectionName>(selectionNames.Items.Count);
            foreach (SelectionName name in selectionNames.Items)
                result.Add(name.create());
            return result;
        }

        public SMarker.VisualOperations getVisualOperations()
        {
            if (visual_operations != null)
                return new SMarker.VisualOperations(visual_operations);
            return null;
        }

        /// <summary>
        /// Returns new plane objects each time, so editing the result does not alter the stored
        /// section cuts.
        /// </summary>
        public List<vim.Plane> getSectioncuts()
        {
            if (Sectioncuts == null)
                return null;
            List<vim.Plane> result = new List<vim.Plane>(Sectioncuts.Count);
            foreach (Plane plane in Sectioncuts)
                result.Add(plane.createPlane());
            return result;
        }

        /// <summary>
        /// Same as the overload above, but each plane is produced through the given bind transform.
        /// </summary>
        public List<vim.Plane> getSectioncuts(bool isValidBind, MarkerAPI.BindTransform bind)
        {
            if (Sectioncuts == null)
                return null;
            List<vim.Plane> result = new List<vim.Plane>(Sectioncuts.Count);
            foreach (Plane plane in Sectioncuts)
                result.Add(plane.createPlane(isValidBind, bind));
            return result;
        }

        /// <summary>
        /// Static so it can convert any plane list, not only this marker's. Each plane is produced
        /// through createPlaneWorldBind.
        /// </summary>
        public static List<vim.Plane> getSectioncutsWorldBind(List<Plane> Sectioncuts, bool isValidBind, MarkerAPI.BindTransform bind)
        {
            if (Sectioncuts == null)
                return null;
            List<vim.Plane> result = new List<vim.Plane>(Sectioncuts.Count);
            foreach (Plane plane in Sectioncuts)
                result.Add(plane.createPlaneWorldBind(isValidBind, bind));
            return result;
        }
    }
}
