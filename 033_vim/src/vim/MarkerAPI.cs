/*
 * Converts markers into BCF 2.1 topic folders and reads BCF files back in. bcf21_exportAsync walks
 * the markers and fetches each one's stored state from cache. It fills a Topic, then collects
 * viewpoints from the base state and from the Differences, Attachment and Markups comments. Each
 * viewpoint is built by bcf21_exportViewpointAsync, and its image is read through
 * bcf21_loadSnapshotAsPng. The newest viewpoint is renamed to fixed file names, and each folder is
 * merged with the same-named folder of a previous file when one is given. ImportFromBCFAsync loads
 * a file and hands the work to bcf_import_02Async, adding its rejected count to the returned
 * stats.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MindTouch.IO;
using amazon.lib;

namespace vim
{
    public partial class MarkerAPI
    {
        /// <summary>
        /// Appends one bcf21.Folder to bcfFile.folders for each marker that is exported, reporting
        /// progress and checking for cancellation. prev_bcfFile may be null. Returns Ok,
        /// UserCancel, the first failing viewpoint result, or UnexpectedError with the exception
        /// message when anything throws.
        /// </summary>
        async Task<ResultInfo> bcf21_exportAsync(AppOp.Context ctx, AppOp.IProgressReporter pr, MarkerAPI.IEnvBCF env, List<Marker> markers,  string file_name, bcf21.BCFFile bcfFile, bcf21.BCFFile prev_bcfFile)
        {
            try
            {
                // A null markers argument means the markersList member is exported instead.
                var markers_Converted = markers ?? markersList;
                if ((bcfFile.folders == null))
                    bcfFile.folders = new List<bcf21.Folder>();

                // Indexes the previous file's folders by Name for the merge at the end of each
                // iteration; on duplicate names the first folder wins.
                var prev_folders = new Dictionary<string, bcf21.Folder>();
                if ((prev_bcfFile != null) && (prev_bcfFile.folders != null))
                {
                    foreach (var folder in prev_bcfFile.folders)
                        if (!prev_folders.ContainsKey(folder.Name))
                            prev_folders.Add(folder.Name, folder);
                }

                // With this flag false, the conditions that decide on base and Differences
                // viewpoints skip a viewpoint whenever the following Markups comment will supply
                // one.
                bool export_sub_markups = false;
                int count = markers_Converted.Count;
                int iCur = 0;
                foreach (var m in markers_Converted)
                {
                    // Cancellation is checked once per marker, and the folders added before it
                    // stay in bcfFile.folders.
                    if (ctx.CancellationToken.IsCancellationRequested) return ResultInfo.UserCancel;

                    // Progress is reported before each marker. With 4 markers that gives 0, 0.25,
                    // 0.5 and 0.75, then 1 after the loop. An empty list never reaches this
                    // division and reports only 1.
                    pr?.Report(new AppOp.ProgressReporterCmd().SetProgress((float)iCur / (float)count));
                    iCur++;

                    // s is the cached state that holds the comment history and per-field
                    // timestamps used below.
                    var s = cache.Get(m.GUID, m.db_id);
                    // Markers whose state has rclash set are skipped unless env allows that
                    // export; a null env counts as not allowed.
                    if (s.rclash!=null)
                    {
                        if (!(env?.AllowRClashExport??false))
                        {
                            continue;
                        }
                    }
                    // The folder name also becomes the topic Guid. A BcfGuid internal property
                    // replaces the marker GUID, so such a marker is written under that stored
                    // GUID.
                    bcf21.Folder folder = new bcf21.Folder()
                    {
                        Name = m.GUID.ToString()
                    };
                    {
                        System.Guid bcfGuid;
                        if (m.InternalPropertyTryGet("BcfGuid", out bcfGuid)){
                            folder.Name = bcfGuid.ToString();
                        }
                    }
                    folder.markup = new bcf21.Markup();
                    // new DateTime(Ticks, Utc) relabels the value as UTC without shifting it, so
                    // the clock time is written unchanged. TopicStatus is replaced by the switch
                    // below for the four known statuses.
                    folder.markup.Topic = new bcf21.Topic()
                    {
                        Title = m.Title,
                        CreationDate = new DateTime(m.Created.Ticks, DateTimeKind.Utc),
                        AssignedTo = m.Assigned,
                        Guid = folder.Name,
                        TopicStatus = m.Status.ToString(),
                        Priority = m.Priority.ToString(),
                    };
                    // Splits a description that was folded into the title. For example, title
                    // "Wall: pipe too low" with desc "pipe too low" becomes title "Wall" and
                    // Description "pipe too low". If the title does not end with ": " plus the
                    // desc, both stay as they are and Description stays unset.
                    if (folder.markup.Topic.Title != null)
                    {
                        string description;
                        if (m.InternalPropertyTryGet("desc", out description))
                        {
                            string _description = ": " + description;
                            if (folder.markup.Topic.Title.EndsWith(_description)) {
                                folder.markup.Topic.Title = folder.markup.Topic.Title.Substring(0, folder.markup.Topic.Title.Length - _description.Length);
                                folder.markup.Topic.Description = description;
                            }
                        }
                    }
                    // Any status outside these four keeps the enum name written by ToString above.
                    switch (m.Status)
                    {
                        case Marker.StatusEnum.Open:
                            folder.markup.Topic.TopicStatus = "Open";
                            break;
                        case Marker.StatusEnum.InProgress:
                            folder.markup.Topic.TopicStatus = "Assigned";
                            break;
                        case Marker.StatusEnum.Solved:
                            folder.markup.Topic.TopicStatus = "Resolved";
                            break;
                        case Marker.StatusEnum.Closed:
                            folder.markup.Topic.TopicStatus = "Closed";
                            break;
                    }
                    {
                        // When Updated is the default value, the latest of the seven cached field
                        // timestamps is used. For example, if t_status is 10:00 and t_title is
                        // 11:00, ModifiedDate becomes 11:00.
                        var timestamp = m.Updated;
                        if (timestamp == default(DateTime))
                        {
                            if (timestamp < s.t_assigned) timestamp = s.t_assigned;
                            if (timestamp < s.t_deadline) timestamp = s.t_deadline;
                            if (timestamp < s.t_status) timestamp = s.t_status;
                            if (timestamp < s.t_tags) timestamp = s.t_tags;
                            if (timestamp < s.t_title) timestamp = s.t_title;
                            if (timestamp < s.t_visibility) timestamp = s.t_visibility;
                            if (timestamp < s.t_watchers) timestamp = s.t_watchers;
                        }
                        // If every timestamp is still the default, ModifiedDate stays unspecified.
                        if (timestamp != default(DateTime))
                        {
                            folder.markup.Topic.ModifiedDate = new DateTime(timestamp.Ticks, DateTimeKind.Utc);
                            folder.markup.Topic.ModifiedDateSpecified = true;
                        }
                    }
                    {
                        // A default Deadline means no due date is written.
                        if (m.Deadline != default(DateTime))
                        {
                            folder.markup.Topic.DueDate = new DateTime(m.Deadline.Ticks, DateTimeKind.Utc);
                            folder.markup.Topic.DueDateSpecified = true;
                        }
                    }
                    // Labels are set only when something remains after GetTags drops its excluded
                    // tags; otherwise they stay unset.
                    if (m.Tags?.Count > 0)
                    {
                        var tags = GetTags(m, file_name);
                        if (tags.Count > 0)
                        {
                            folder.markup.Topic.Labels = tags.ToArray();
                        }
                    }
                    // The earliest reporter found in the history becomes CreationAuthor, with
                    // m.Reporter as the fallback. For example, a first reporter change from "A" to
                    // "B" while m.Reporter is "B" gives CreationAuthor "A" and ModifiedAuthor "B".
                    // When both names match, ModifiedAuthor stays unset.
                    string author = GetAuthor(s);
                    string last_author = m.Reporter;
                    if (author == null) author = last_author;
                    if (!string.IsNullOrEmpty(author))
                    {
                        folder.markup.Topic.CreationAuthor = author;
                        if (!string.Equals(author, last_author)) folder.markup.Topic.ModifiedAuthor = last_author;
                    }

                    // Both dictionaries are keyed by file name. The viewpoints list keeps the
                    // markup entries in creation order, and each entry's Index equals its position
                    // in that list.
                    folder.viewpoints = new Dictionary<string, bcf21.VisualizationInfo>();
                    folder.snapshots  = new Dictionary<string, bcf.SnapShot>();

                    var viewpoints = new List<bcf21.ViewPoint>();
                    var comments   = new List<bcf21.Comment>();
                    // The base viewpoint is written unless the first comment is a Markups comment
                    // with at least one markup, because that comment then supplies the viewpoint
                    // through the Attachment/Markups branch below.
                    if (export_sub_markups || s.comments == null || s.comments.Count == 0 || !(s.comments[0].type == SMarker.Comment.CommentType.Markups && s.comments[0].markups != null) || s.comments[0].markups.Count == 0)
                    {
                        // Index -1 asks for the base state, whereas comments below pass their own
                        // index.
                        var state_s = s.GetState(-1);
                        if (state_s.camera != null)
                        {
                            // The viewpoint GUID is derived from the topic GUID by bcf_nextGuid,
                            // and a stored BcfViewGuid overrides it. Parsing folder.Name succeeds
                            // because it always comes from Guid.ToString.
                            string guid = bcf_nextGuid(new System.Guid(folder.Name)).ToString();
                            {
                                System.Guid bcfGuid;
                                if (state_s.InternalPropertyTryGet("BcfViewGuid", out bcfGuid)) {
                                    guid = bcfGuid.ToString();
                                }
                            }

                            bcf21.ViewPoint viewpoint = new bcf21.ViewPoint();
                            // With no snapshot file path, the viewpoint is exported without an
                            // image. If loading throws, the error is logged and the viewpoint
                            // still follows without an image, since the snapshot is added only
                            // after a successful load.
                            if (state_s.snapshot != null)
                            {
                                bcf.SnapShot snapshot = null;
                                string full_path = null;
                                cache.GetSnapshotFile(s, state_s.snapshot, false, out full_path);
                                if (!string.IsNullOrEmpty(full_path))
                                {
                                    snapshot = new bcf.SnapShot();
                                    snapshot.stream = new ChunkedMemoryStream();
                                    try
                                    {
                                        bcf21_loadSnapshotAsPng(full_path, snapshot.stream);
                                        {
                                            string name = guid + ".png";
                                            folder.snapshots.Add(name, snapshot);
                                            viewpoint.Snapshot = name;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        snapshot = null;
                                        amazon.lib.Log.Write("{0}", e.ToString());
                                    }
                                }
                            }
                            // A failing component export aborts the whole export with that result;
                            // folders already appended remain.
                            var (resExport, VisualizationInfo) = await bcf21_exportViewpointAsync(env, guid, state_s);
                            if (!resExport.IsOk) return resExport;
                            var view = VisualizationInfo;
                            {
                                string name = guid + ".bcfv";
                                folder.viewpoints.Add(name, view);
                                viewpoint.Viewpoint = name;
                            }
                            viewpoint.Guid = guid;

                            // The Index set here is the position that text comments refer to until
                            // they are resolved after the loop.
                            viewpoint.Index = viewpoints.Count;
                            viewpoint.IndexSpecified = true;
                            viewpoints.Add(viewpoint);
                        }
                    }

                    // Walks the comment history in order, so each text comment is linked to the
                    // latest viewpoint created before it.
                    if (s.comments != null && s.comments.Count > 0)
                    {
                        for (int n = s.comments.Count, i = 0; i < n; i++)
                        {
                            var sc = s.comments[i];
                            if (sc.type == SMarker.Comment.CommentType.Text)
                            {
                                // Viewpoint.Guid holds, for now, the index of the latest viewpoint
                                // as text. With two viewpoints so far it is "1"; with none it is
                                // "-1". The loop after the comments turns this into a real GUID or
                                // removes it.
                                var comment = new bcf21.Comment()
                                {
                                    Date = new DateTime(sc.created.Ticks, DateTimeKind.Utc),
                                    Author = sc.reporter,
                                    Comment1 = sc.text,
                                    Guid = sc.guid,
                                    Viewpoint = new bcf21.CommentViewpoint()
                                    {
                                        Guid = (viewpoints.Count - 1).ToString()
                                    }
                                };
                                {
                                    System.Guid bcfGuid;
                                    // Stored GUIDs override both values. A GUID string never
                                    // parses as an int, so the resolution loop leaves a stored
                                    // BcfViewGuid as it is.
                                    if (sc.InternalPropertyTryGet("BcfGuid", out bcfGuid)) {
                                        comment.Guid = bcfGuid.ToString();
                                    }
                                    if (sc.InternalPropertyTryGet("BcfViewGuid", out bcfGuid)) {
                                        comment.Viewpoint.Guid = bcfGuid.ToString();
                                    }
                                }
                                comments.Add(comment);
                            }
                            else if (sc.type == SMarker.Comment.CommentType.Differences)
                            {
                                // A Differences comment yields a viewpoint only when its new state
                                // carries a camera or a snapshot.
                                if (sc.new_marker.camera != null || sc.new_marker.snapshot != null)
                                {
                                    // It is skipped when the next comment is a Markups comment
                                    // with markups, because that comment's viewpoint covers the
                                    // same state.
                                    if (export_sub_markups || !(i < s.comments.Count - 1 && s.comments[i + 1].type == SMarker.Comment.CommentType.Markups && s.comments[i + 1].markups != null) || s.comments[i + 1].markups.Count == 0)
                                    {
                                        var state_s = s.GetState(i);
                                        if (state_s.camera != null)
                                        {
                                            // This viewpoint uses the comment GUID unless the
                                            // state carries a stored BcfViewGuid.
                                            string guid = sc.guid;
                                            {
                                                System.Guid bcfGuid;
                                                if (state_s.InternalPropertyTryGet("BcfViewGuid", out bcfGuid)) {
                                                    guid = bcfGuid.ToString();
                                                }
                                            }
                                            // A name already taken would make Dictionary.Add
                                            // throw, which the outer handler would turn into
                                            // UnexpectedError, so a duplicate GUID is skipped
                                            // here.
                                            if (!folder.viewpoints.ContainsKey(guid + ".bcfv") && !folder.snapshots.ContainsKey(guid + ".png"))
                                            {
                                                bcf21.ViewPoint viewpoint = new bcf21.ViewPoint();
                                                if (state_s.snapshot != null)
                                                {
                                                    bcf.SnapShot snapshot = null;
                                                    string full_path = null;
                                                    cache.GetSnapshotFile(s, state_s.snapshot, false, out full_path);
                                                    if (!string.IsNullOrEmpty(full_path))
                                                    {
                                                        snapshot = new bcf.SnapShot();
                                                        snapshot.stream = new ChunkedMemoryStream();
                                                        try
                                                        {
                                                            bcf21_loadSnapshotAsPng(full_path, snapshot.stream);
                                                            {
                                                                string name = guid + ".png";
                                                                folder.snapshots.Add(name, snapshot);
                                                                viewpoint.Snapshot = name;
                                                            }
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            snapshot = null;
                                                            amazon.lib.Log.Write("{0}", e.ToString());
                                                        }
                                                    }
                                                }
                                                var (resExport, VisualizationInfo) = await bcf21_exportViewpointAsync(env, guid, state_s);
                                                if (!resExport.IsOk) return resExport;
                                                var view = VisualizationInfo;
                                                {
                                                    string name = guid + ".bcfv";
                                                    folder.viewpoints.Add(name,view);
                                                    viewpoint.Viewpoint = name;
                                                }
                                                viewpoint.Guid = guid;
                                                viewpoint.Index = viewpoints.Count;
                                                viewpoint.IndexSpecified = true;
                                                viewpoints.Add(viewpoint);
                                            }
                                        }
                                    }
                                }
                            }
                            else if (sc.type == SMarker.Comment.CommentType.Attachment || sc.type == SMarker.Comment.CommentType.Markups)
                            {
                                // Qualifies when it is a Markups comment with at least one markup,
                                // or an Attachment comment for which ExistSmall returns true.
                                if ((sc.type == SMarker.Comment.CommentType.Markups && sc.markups?.Count>0)|| sc.type == SMarker.Comment.CommentType.Attachment && sc.ExistSmall())
                                {
                                    var state_s = s.GetState(i);
                                    if (state_s.camera != null)
                                    {
                                        string guid = sc.guid;
                                        string full_path = null;
                                        // The attachment file itself becomes the snapshot; if no
                                        // path is returned, no viewpoint is made for this comment.
                                        cache.GetAttachmentFile(s, sc, false, out full_path);
                                        if (!string.IsNullOrEmpty(full_path))
                                        {
                                            bcf21.ViewPoint viewpoint = new bcf21.ViewPoint();

                                            bcf.SnapShot snapshot = new bcf.SnapShot();
                                            snapshot.stream = new ChunkedMemoryStream();
                                            // The whole viewpoint sits inside the try, so a file
                                            // that cannot be loaded drops this viewpoint after
                                            // logging. A failed component export still returns its
                                            // result from the method.
                                            try
                                            {
                                                bcf21_loadSnapshotAsPng(full_path, snapshot.stream);
                                                {
                                                    string name = guid + ".png";
                                                    folder.snapshots.Add(name, snapshot);
                                                    viewpoint.Snapshot = name;
                                                }
                                                var (resExport, VisualizationInfo) = await bcf21_exportViewpointAsync(env, guid, state_s);
                                                if (!resExport.IsOk) return resExport;
                                                var view = VisualizationInfo;
                                                {
                                                    string name = guid + ".bcfv";
                                                    folder.viewpoints.Add(name,view);
                                                    viewpoint.Viewpoint = name;
                                                }
                                                viewpoint.Guid = guid;

                                                viewpoint.Index = viewpoints.Count;
                                                viewpoint.IndexSpecified = true;
                                                viewpoints.Add(viewpoint);
                                            }
                                            catch (Exception e)
                                            {
                                                amazon.lib.Log.Write("{0}", e.ToString());
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The newest viewpoint is moved to the fixed names viewpoint.bcfv and
                    // snapshot.png. For example, "abc.bcfv" and "abc.png" become those names. Guid
                    // is not changed, so comment references resolved by Guid below still match.
                    if (viewpoints.Count > 0)
                    {
                        bcf21.ViewPoint lastViewpoint = viewpoints[viewpoints.Count - 1];
                        if (lastViewpoint.Viewpoint != "viewpoint.bcfv")
                        {
                            folder.viewpoints["viewpoint.bcfv"] = folder.viewpoints[lastViewpoint.Viewpoint];
                            folder.viewpoints.Remove(lastViewpoint.Viewpoint);
                            lastViewpoint.Viewpoint = "viewpoint.bcfv";
                            if (!string.IsNullOrEmpty(lastViewpoint.Snapshot))
                            {
                                folder.snapshots["snapshot.png"] = folder.snapshots[lastViewpoint.Snapshot];
                                folder.snapshots.Remove(lastViewpoint.Snapshot);
                                lastViewpoint.Snapshot = "snapshot.png";
                            }
                        }
                        // Viewpoints stays unset when no viewpoint was produced.
                        folder.markup.Viewpoints = viewpoints.ToArray();
                    }
                    if(comments.Count>0)
                    {
                        // Turns the stored index into the GUID of that viewpoint.
                        foreach(var comment in comments)
                        {
                            int indx;
                            if (int.TryParse(comment.Viewpoint.Guid,out indx))
                            {
                                // An index outside the list, such as -1 for a comment that came
                                // before any viewpoint, leaves the comment with no viewpoint.
                                if (0 <= indx && indx < viewpoints.Count)
                                    comment.Viewpoint.Guid = viewpoints[indx].Guid;
                                else
                                    comment.Viewpoint = null;
                            }
                        }
                        folder.markup.Comment = comments.ToArray();
                    }
                    bcf21.Folder prev_folder;
                    // When the previous file has a folder with this name, its viewpoint files and
                    // topic fields are carried over.
                    if(prev_folders.TryGetValue(folder.Name,out prev_folder))
                    {
                        foreach (var viewpoint in viewpoints)
                        {
                            for (int i = 0; prev_folder.markup.Viewpoints != null && i < prev_folder.markup.Viewpoints.Length;i++)
                            {
                                var prev_viewpoint = prev_folder.markup.Viewpoints[i];
                                if (viewpoint.Guid == prev_viewpoint.Guid)
                                {
                                    // A matching GUID with the same file name drops the new
                                    // visualization from this folder.
                                    if (viewpoint.Viewpoint == prev_viewpoint.Viewpoint)
                                    {
                                        folder.viewpoints.Remove(viewpoint.Viewpoint);
                                    }
                                    else
                                    {
                                        // When only the previous entry used the default name, the
                                        // previous visualization is kept under the new name.
                                        if (prev_viewpoint.Viewpoint == "viewpoint.bcfv")
                                        {
                                            folder.viewpoints[viewpoint.Viewpoint] = prev_folder.viewpoints[prev_viewpoint.Viewpoint];
                                        }
                                    }
                                    // A snapshot with the same non-empty name is likewise dropped
                                    // from this folder.
                                    if (!String.IsNullOrEmpty(viewpoint.Snapshot) && viewpoint.Snapshot==prev_viewpoint.Snapshot)
                                    {
                                        folder.snapshots.Remove(viewpoint.Snapshot);
                                    }
                                    // Only the first previous viewpoint with a matching GUID is
                                    // considered.
                                    break;
                                }
                            }
                        }
                        // Header, TopicType and Index are taken from the previous file, since
                        // markers do not supply them here. Index is copied only when it was marked
                        // as specified.
                        folder.markup.Header = prev_folder.markup.Header;
                        folder.markup.Topic.TopicType = prev_folder.markup.Topic.TopicType;
                        if (prev_folder.markup.Topic.IndexSpecified)
                        {
                            folder.markup.Topic.Index = prev_folder.markup.Topic.Index;
                            folder.markup.Topic.IndexSpecified = true;
                        }
                    }
                    bcfFile.folders.Add(folder);
                }
                // Reached only when every marker was handled without cancellation or a failed
                // viewpoint.
                pr?.Report(new AppOp.ProgressReporterCmd().SetProgress(1f));
            }
            catch (Exception e)
            {
                // Any exception, including one raised while writing files or adding to the
                // dictionaries, ends the export here.
                amazon.lib.Log.Write(e.ToString());
                return new ResultInfo(Result.UnexpectedError, e.Message, e);
            }
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Returns the reporter from before the first reporter change in the history, falling back
        /// to that change's new reporter, or null when no Differences comment touches Reporter.
        /// </summary>
        string GetAuthor(SMarker s)
        {
            string author = null;
            if (s.comments != null && s.comments.Count > 0)
            {
                for (int n = s.comments.Count, i = 0; i < n; i++)
                {
                    var sc = s.comments[i];
                    if (sc.type == SMarker.Comment.CommentType.Differences)
                    {
                        // differences is a flag set; only comments whose changes include Reporter
                        // are considered.
                        if ((sc.differences & Marker.Field.Reporter)!=0)
                        {
                            author = sc.prev_marker.reporter;
                            if (string.IsNullOrEmpty(author)) author = sc.new_marker.reporter;
                            // The first non-empty name ends the scan; empty names let the search
                            // continue to later changes.
                            if (!string.IsNullOrEmpty(author)) break;
                        }
                    }
                }
            }
            return author;
        }
        /// <summary>
        /// Copies the marker tags except BCF_TAG and the given file name, in their original order.
        /// </summary>
        List<string> GetTags(Marker m, string file_name)
        {
            var tags = new List<string>();
            foreach (var tag in m.Tags)
            {
                if (tag != BCF_TAG && tag != file_name)
                {
                    tags.Add(tag);
                }
            }
            return tags;
        }
        /// <summary>
        /// Reads the whole file into a new ChunkedMemoryStream, which is returned without
        /// rewinding.
        /// </summary>
        ChunkedMemoryStream bcf_loadSnapshot(string full_path)
        {
            ChunkedMemoryStream stream = new ChunkedMemoryStream();
            using (FileStream r = new FileStream(full_path, FileMode.Open, FileAccess.Read))
            {
                r.CopyTo(stream);
            }
            return stream;
        }
        /// <summary>
        /// Writes the file into stream, copied as is when its first four bytes match the fixed
        /// signature and converted by ConvertToPng otherwise. The output is left rewound to
        /// position 0.
        /// </summary>
        void bcf21_loadSnapshotAsPng(string full_path, Stream stream)
        {
            using (FileStream r = new FileStream(full_path, FileMode.Open, FileAccess.Read))
            {                
                bool convert = true;
                // Files of four bytes or fewer are always sent to the converter.
                if (r.Length > 4)
                {
                    // The while acts as an if. Short-circuiting stops reading at the first byte
                    // that does not match.
                    while (r.ReadByte()==137 && r.ReadByte() == 80 && r.ReadByte() == 78 && r.ReadByte() == 71)
                    {
                        convert = false;
                        break;
                    }
                    // Rewinds so that either the copy or the conversion starts from the first
                    // byte.
                    r.Position = 0;
                }
                if (convert)
                {
                    ralveto.Utils.ConvertToPng(r, stream);
                }
                else
                {
                    r.CopyTo(stream);
                }
                // The caller then stores or reads the stream from its start.
                stream.Position = 0;
            }
        }
        /// <summary>
        /// Builds one bcf21.VisualizationInfo for a state: camera, components and clipping planes.
        /// On a failed component export it returns that result with a null visualization.
        /// </summary>
        async Task<(ResultInfo, bcf21.VisualizationInfo)> bcf21_exportViewpointAsync(IEnvBCF env, string guid, SMarker state_s)
        {
            // The state is wrapped in a Marker so that its camera and section cuts can be
            // expressed in world-bind coordinates.
            Marker state_m = new Marker(state_s, false, true);
            vim.MarkerAPI.BindTransform bind;
            // When no valid bind transform is found, isValidBind is false and is passed on to the
            // camera and section cut conversions.
            bool isValidBind = Marker.api.GetBindTransform(state_m.bind3d, out bind);

            SMarker.CameraTransform camera = state_m.Camera.createWorldBind(isValidBind, bind);

            List<Plane> sectioncuts = Marker.getSectioncutsWorldBind(state_m.Sectioncuts, isValidBind, bind);

            bcf21.VisualizationInfo viewpoint = new bcf21.VisualizationInfo();

            viewpoint.Guid = guid;
            // A null camera leaves both camera elements unset.
            if (camera != null)
            {
                if (camera.type == SMarker.CameraTransform.CameraType.Perspective)
                {
                    viewpoint.PerspectiveCamera = new bcf21.PerspectiveCamera();

                    // Axes are remapped as (x, y, z) to (-x, -z, +y). For example, bind (1, 2, 3)
                    // becomes (-1, -3, 2). The same mapping is used for position, forward and up.
                    Vector3d position = new Vector3d()
                    {
                        x = -camera.position_bind.x,
                        y = -camera.position_bind.z,
                        z = +camera.position_bind.y,
                    };
                    var forward = new Vector3()
                    {
                        x = -camera.forward_bind.x,
                        y = -camera.forward_bind.z,
                        z = +camera.forward_bind.y

                    };
                    var up = new Vector3()
                    {
                        x = -camera.up_bind.x,
                        y = -camera.up_bind.z,
                        z = +camera.up_bind.y
                    };

                    var bcfCamera = viewpoint.PerspectiveCamera;
                    bcfCamera.CameraViewPoint = new bcf21.Point()
                    {
                        X = Foot2M(position.x),
                        Y = Foot2M(position.y),
                        Z = Foot2M(position.z)
                    };
                    // Direction vectors are normalised but not scaled; only the position goes
                    // through Foot2M.
                    bcfCamera.CameraDirection = new bcf21.Direction()
                    {
                        X = forward.x,
                        Y = forward.y,
                        Z = forward.z
                    }.Normalise();
                    bcfCamera.CameraUpVector = new bcf21.Direction()
                    {
                        X = up.x,
                        Y = up.y,
                        Z = up.z
                    }.Normalise();
                    // The field of view is copied without conversion.
                    bcfCamera.FieldOfView = camera.fov;
                }
                else
                {
                    // Any camera type other than Perspective is written as orthogonal, using the
                    // same axis mapping.
                    viewpoint.OrthogonalCamera = new bcf21.OrthogonalCamera();

                    Vector3d position = new Vector3d()
                    {
                        x = -camera.position_bind.x,
                        y = -camera.position_bind.z,
                        z = +camera.position_bind.y,
                    };
                    var forward = new Vector3()
                    {
                        x = -camera.forward_bind.x,
                        y = -camera.forward_bind.z,
                        z = +camera.forward_bind.y

                    };
                    var up = new Vector3()
                    {
                        x = -camera.up_bind.x,
                        y = -camera.up_bind.z,
                        z = +camera.up_bind.y
                    };
                    var bcfCamera = viewpoint.OrthogonalCamera;
                    bcfCamera.CameraViewPoint = new bcf21.Point()
                    {
                        X = Foot2M(position.x),
                        Y = Foot2M(position.y),
                        Z = Foot2M(position.z)
                    };
                    bcfCamera.CameraDirection = new bcf21.Direction()
                    {
                        X = forward.x,
                        Y = forward.y,
                        Z = forward.z
                    }.Normalise();
                    bcfCamera.CameraUpVector = new bcf21.Direction()
                    {
                        X = up.x,
                        Y = up.y,
                        Z = up.z
                    }.Normalise();
                    // The view-to-world scale goes through Foot2M like the position.
                    bcfCamera.ViewToWorldScale = Foot2M(camera.viewToWorldScale);
                }
            }
            // With an environment, it supplies the components. A failed export returns its result
            // and a null visualization, which callers pass straight back.
            if (env != null)
            {
                EnvBCF21ExportResult res = await env.Export21VisualAsync(state_m);
                if (!res.Result.IsOk)
                {
                    return (res.Result, null);
                }
                viewpoint.Components = res.Components;
            }
            else
            {
                // Without an environment, fixed defaults are written: spaces shown, space
                // boundaries and openings hidden, everything visible with no exceptions, and empty
                // selection and coloring.
                viewpoint.Components = new bcf21.Components();
                {
                    viewpoint.Components.ViewSetupHints = new bcf21.ViewSetupHints()
                    {
                        SpacesVisible = true,
                        SpacesVisibleSpecified = true,
                        SpaceBoundariesVisible = false,
                        SpaceBoundariesVisibleSpecified = true,
                        OpeningsVisible = false,
                        OpeningsVisibleSpecified = true
                    };
                }
                viewpoint.Components.Selection = new bcf21.Component[0];
                {
                    viewpoint.Components.Visibility = new bcf21.ComponentVisibility()
                    {
                        DefaultVisibility = true,
                        DefaultVisibilitySpecified = true,
                        Exceptions = new bcf21.Component[0]
                    };
                }
                viewpoint.Components.Coloring = new bcf21.ComponentColoringColor[0];
            }
            if (sectioncuts != null && sectioncuts.Count > 0)
            {
                viewpoint.ClippingPlanes = new bcf21.ClippingPlane[sectioncuts.Count];
                for (int i=0;i<sectioncuts.Count;i++)
                {
                    // Negating both normal and distance twice leaves the values unchanged. The net
                    // result is a direction of (nx, nz, -ny), the negated camera mapping, and a
                    // location of that direction times dist.
                    Plane p = sectioncuts[i];
                    Plane plane;
                    {
                        var normal_bind = new Vector3()
                        {
                            x = -p.normal_bind.x,
                            y = -p.normal_bind.y,
                            z = -p.normal_bind.z,
                        };
                        var dist_bind = -p.dist_bind;
                        plane = new Plane()
                        {
                            normal_bind = normal_bind,
                            dist_bind = dist_bind
                        };
                    }
                    // For example, normal (0, 1, 0) with dist 5 gives direction (0, 0, -1).
                    var normal = new Vector3()
                    {
                        x = -plane.normal_bind.x,
                        y = -plane.normal_bind.z,
                        z = +plane.normal_bind.y
                    }.Normalise();
                    // Continuing the example, the location before Foot2M is (0, 0, -5).
                    var loc = new Vector3d()
                    {
                        x = -(plane.normal_bind.x * -plane.dist_bind),
                        y = -(plane.normal_bind.z * -plane.dist_bind),
                        z = plane.normal_bind.y * -plane.dist_bind,
                    };
                    // The direction is normalised again and the location goes through Foot2M, as
                    // the camera position does.
                    viewpoint.ClippingPlanes[i] = new bcf21.ClippingPlane()
                    {
                        Direction = new bcf21.Direction()
                        {
                            X = normal.x,
                            Y = normal.y,
                            Z = normal.z
                        }.Normalise(),
                        Location = new bcf21.Point()
                        {
                            X = Foot2M(loc.x),
                            Y = Foot2M(loc.y),
                            Z = Foot2M(loc.z)
                        }
                    };
                }
            }
            return (ResultInfo.Ok, viewpoint);
        }

        /// <summary>
        /// Loads a BCF file from disk and imports it with a fresh BCFImportCustom, returning the
        /// result and the created, updated and rejected counts.
        /// </summary>
        public async Task<(ResultInfo,ImportStats)> ImportFromBCFAsync(AppOp.Context ctx, AppOp.IProgressReporter pr, MarkerAPI.IEnvBCF env, MarkerAPI.ITypeAndStatusMappingUI importCustomGui, string file_name)
        {
            amazon.lib.Log.Write("ImportFromBCF {0}", file_name);
            var bcf = new bcf.BCFFile();
            // A load failure returns IOError with empty stats, without calling the importer.
            if(!bcf.Load(file_name,out int rejected))
            {
                return (new ResultInfo(Result.IOError, null, null),new ImportStats());
            }

            MarkerAPI.BCFImportCustom importCustom = new BCFImportCustom();

            // Only the file name without its directory is passed on.
            var (res,stats)= await bcf_import_02Async(ctx, pr, env, importCustom, importCustomGui, Path.GetFileName(file_name), bcf);
            // Items rejected while loading are added to those rejected during import.
            stats.Rejected += rejected;
            amazon.lib.Log.Write("ImportFromBCF {0}: created {1}, updated {2}, rejected {3}", file_name, stats.Created, stats.Updated, stats.Rejected);
            return (res, stats);
        }
    }
}
