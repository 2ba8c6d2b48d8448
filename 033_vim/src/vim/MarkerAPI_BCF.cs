using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Ionic.Zip;
using System.Numerics;
using ralveto;
using vim.AppOp;
using System.IO;
using System.Xml.Serialization;
namespace vim {
    public partial class MarkerAPI {
        public const string BCF_TAG = "BCF";

        ProjectReference projectReference;
        Project project;

        bool syncList_executing;
        bool syncList_requestExecute;
        bool syncList_requestResync;
        bool syncList_requestUpdateWorkflowRelatedProps;
        List<SMarkerOperation> cacheOpInExecSyncList;
        bool uploading_WorkflowRelatedProps;

        bool uploading;
        bool uploading_disabled;
        private bool uploading_custom;
        private bool uploading_tags;
        private bool enable_events;
        
        private bool cacheComments;
        private Marker lastOrderCommentsMarker;
        private List<Marker.Comment> lastOrderComments;
        private List<string>[] propsLists;
        private Dictionary<string, int>[] propsCounts;

        private const string lastAccessFileName = "project_lastAccess";



        
        float Foot2M(float foot) {
            return foot * 0.3048f;
        }

        double Foot2M(double foot) {
            return foot * 0.3048;
        }

        float M2Foot(float m) {
            return m / 0.3048f;
        }

        double M2Foot(double m) {
            return m / 0.3048;
        }

        /// <summary>
        /// Derives a viewpoint id from a topic guid. The 16 guid bytes are hashed once and that
        /// hash fills the first 8 bytes of the result. The same bytes are then fed again and the
        /// running hash fills the last 8. Because the hash is reset with a fixed zero seed, the
        /// same topic guid always yields the same viewpoint id, so repeated exports give matching
        /// ids.
        /// </summary>
        Guid bcf_nextGuid(Guid initGuid) {
            byte[] b = initGuid.ToByteArray();
            var hash = Hash.Reset(0ul);
            hash.Update(b);
            var h0 = hash.Get();
            hash.Update(b);
            var h1 = hash.Get();
            byte[] b2 = new byte[16];
            byte[] h0b = BitConverter.GetBytes(h0);
            Array.Copy(h0b, b2, 8);
            byte[] h1b = BitConverter.GetBytes(h1);
            Array.Copy(h1b, 0, b2, 8, 8);
            return new Guid(b2);
        }

        protected internal async Task<ResultInfo> ExportToBCFAsync(Context ctx, IProgressReporter pr, IEnvBCF env, List<Marker> markers, string file_name, bool update, BcfVersionIndex bcfVersionIndex = BcfVersionIndex.Bcf30) {
            Log.Write("ExportToBCF as {0} : {1}", update ? "update" : "save", file_name);

            bcf21.BCFFile prev_bcf21 = null;
            bcf.BCFFile prev_bcf = null;
            if (update) {
                prev_bcf = new bcf.BCFFile();
                if ((!prev_bcf.Load(file_name, out int rejected)))
                    return new ResultInfo(Result.IOError);
                // When updating, the version of the existing file decides the output version and
                // overrides the bcfVersionIndex argument. A 2.1 file is loaded again with the 2.1
                // reader. Any other version below 3 is refused, and a missing version is reported
                // as "1.0".
                if (!prev_bcf.VersionIs3) {
                    if (string.Equals(prev_bcf.VersionId, "2.1")) {
                        bcfVersionIndex = BcfVersionIndex.Bcf21;
                        prev_bcf21 = new bcf21.BCFFile();
                        if ((!prev_bcf21.Load(file_name, out int rejected21)))
                            return new ResultInfo(Result.IOError);

                    }
                    else
                        return new ResultInfo(Result.WrongVersion, string.Format("Can\'t update bcf version {0}", prev_bcf.VersionId ?? "1.0"));
                }
                else
                    bcfVersionIndex = BcfVersionIndex.Bcf30;
            }

            // The 2.1 path builds its own file type. It writes a new file only when no previous
            // 2.1 file was loaded, and otherwise updates the existing one in place.
            if (bcfVersionIndex == BcfVersionIndex.Bcf21) {
                var bcf = new bcf21.BCFFile();
                ResultInfo res = await bcf21_exportAsync(ctx, pr, env, markers, Path.GetFileName(file_name), bcf, prev_bcf21);
                if (!res.IsOk) return res;
                if (prev_bcf21 == null) {
                    if (!bcf.Save(file_name)) res = new ResultInfo(Result.IOError);
                }
                else {
                    if (!bcf.Update(file_name)) res = new ResultInfo(Result.IOError);
                }
                return res;
            }

            {
                var bcfFile = new bcf.BCFFile();
                ResultInfo res = await bcf_exportAsync(ctx, pr, env, markers, Path.GetFileName(file_name), bcfFile, prev_bcf);
                // An export failure or cancellation returns before anything is written, so a
                // partly built file never reaches disk.
                if (!res.IsOk) return res;
                if (prev_bcf == null) {
                    if (!bcfFile.Save(file_name)) res = new ResultInfo(Result.IOError);
                }
                else {
                    if (!bcfFile.Update(file_name)) res = new ResultInfo(Result.IOError);
                }
                return res;
            }
        }

        private async Task<ResultInfo> bcf_exportAsync(Context ctx, IProgressReporter pr, IEnvBCF env, List<Marker> markers, string file_name, bcf.BCFFile bcfFile, bcf.BCFFile prev_bcfFile) {
            try {
                // A null marker list means every marker in markersList is exported.
                List<Marker> from = markers ?? markersList;

                if (bcfFile.folders == null) bcfFile.folders = new List<bcf.Folder>();
                Dictionary<string, bcf.Folder> prev_folders = new Dictionary<string, bcf.Folder>();
                if (prev_bcfFile != null && prev_bcfFile.folders != null) {
                    foreach (bcf.Folder folder in prev_bcfFile.folders) {
                        // If the previous file holds two folders with the same name, only the
                        // first is used for merging.
                        if (!prev_folders.ContainsKey(folder.Name))
                            prev_folders.Add(folder.Name, folder);
                    }
                }

                int count = from.Count;
                int iCur = 0;
                foreach (Marker m in from) {
                    // Cancellation is checked once per marker, so a marker already being processed
                    // finishes its snapshot reads first.
                    if (ctx.CancellationToken.IsCancellationRequested) return ResultInfo.UserCancel;

                    // Progress is reported before the counter increments. With 10 markers this
                    // reports 0.0 through 0.9, and the 1.0 comes after the loop. With zero markers
                    // the loop never runs, so there is no division by zero.
                    pr?.Report(new ProgressReporterCmd().SetProgress((float)iCur / count));
                    iCur++;

                    SMarker s = cache.Get(m.GUID, m.db_id);
                    if (s.rclash != null) {
                        // Clash markers are skipped unless the environment allows them, and a null
                        // env also skips them.
                        if (env?.AllowRClashExport != true) {
                            continue;
                        }
                    }

                    bcf.Folder folder = new bcf.Folder();
                    Guid bcfGuid;
                    // A stored BcfGuid takes priority so that a topic imported from BCF keeps its
                    // original folder name and can be matched on update.
                    if (m.InternalPropertyTryGet("BcfGuid", out bcfGuid)) {
                        folder.Name = bcfGuid.ToString();
                    }
                    else {
                        folder.Name = m.GUID.ToString();
                    }
                    folder.markup = new bcf30.Markup();
                    folder.markup.Topic = new bcf30.Topic() {
                        Title = m.Title,
                        CreationDate = new DateTime(m.Created.Ticks, DateTimeKind.Utc),
                        AssignedTo = m.Assigned,
                        Guid = folder.Name,
                        TopicType = m.CustomTypeName,
                        TopicStatus = m.CustomStatusName,
                        Priority = m.Priority.ToString(),
                    };
                    // Splits a combined title back apart. With the title "Leak: pipe 3" and the
                    // stored desc "pipe 3", the result is the title "Leak" and the description
                    // "pipe 3". Nothing changes unless the ": desc" suffix matches exactly.
                    if (folder.markup.Topic.Title != null) {
                        string description;
                        if (m.InternalPropertyTryGet("desc", out description)) {
                            string _description = ": " + description;
                            if (folder.markup.Topic.Title.EndsWith(_description)) {
                                folder.markup.Topic.Title = folder.markup.Topic.Title.Substring(0, folder.markup.Topic.Title.Length - _description.Length);
                                folder.markup.Topic.Description = description;
                            }
                        }
                    }
                    DateTime max_updated_time = m.Updated;
                    // Only when the marker has no update time does the latest of the per-field
                    // change times stand in for it. If all of them are MinValue, ModifiedDate
                    // stays unspecified.
                    if (max_updated_time == DateTime.MinValue) {
                        if (max_updated_time < s.t_assigned) max_updated_time = s.t_assigned;
                        if (max_updated_time < s.t_deadline) max_updated_time = s.t_deadline;
                        if (max_updated_time < s.t_status) max_updated_time = s.t_status;
                        if (max_updated_time < s.t_custom_type) max_updated_time = s.t_custom_type;
                        if (max_updated_time < s.t_tags) max_updated_time = s.t_tags;
                        if (max_updated_time < s.t_title) max_updated_time = s.t_title;
                        if (max_updated_time < s.t_watchers) max_updated_time = s.t_watchers;
                    }
                    if (max_updated_time != DateTime.MinValue) {
                        // The ticks are re-tagged as UTC without conversion, so the stored times
                        // are taken to be UTC already.
                        folder.markup.Topic.ModifiedDate = new DateTime(max_updated_time.Ticks, DateTimeKind.Utc);
                        folder.markup.Topic.ModifiedDateSpecified = true;
                    }
                    if(m.Deadline != DateTime.MinValue) {
                        folder.markup.Topic.DueDate = new DateTime(m.Deadline.Ticks, DateTimeKind.Utc);
                        folder.markup.Topic.DueDateSpecified = true;
                    }
                    if (m.Tags?.Count > 0) {
                        List<string> tags = GetTags(m, file_name);
                        if (tags.Count > 0) {
                            folder.markup.Topic.Labels = tags.ToArray();
                        }
                    }
                    string author = GetAuthor(s);
                    string last_author = m.Reporter;
                    // The creation author falls back to the reporter. ModifiedAuthor is written
                    // only when it differs from the creation author.
                    if (author == null) author = last_author;
                    if(!string.IsNullOrEmpty(author)) {
                        folder.markup.Topic.CreationAuthor = author;
                        if (!string.Equals(author, last_author)) folder.markup.Topic.ModifiedAuthor = last_author;
                    }

                    folder.viewpoints = new Dictionary<string, bcf30.VisualizationInfo>();
                    folder.snapshots = new Dictionary<string, bcf.SnapShot>();

                    var viewpoints = new List<bcf30.ViewPoint>();
                    var comments = new List<bcf30.Comment>();

                    string viewpoint_guid = null;

                    // The current state gets its own viewpoint only when the first comment is not
                    // a non-empty markups comment, because that comment supplies the view itself.
                    if (!(s.comments != null && s.comments.Count > 0 && s.comments[0].type == SMarker.Comment.CommentType.Markups && s.comments[0].markups != null && s.comments[0].markups.Count > 0)) {
                        SMarker state_s = s.GetState(-1);
                        if (state_s.camera != null || state_s.snapshot != null) {
                            // This parses folder.Name as a Guid. A non-guid name throws here and
                            // is returned as UnexpectedError by the catch below.
                            viewpoint_guid = bcf_nextGuid(new Guid(folder.Name)).ToString();
                            if (state_s.InternalPropertyTryGet("BcfViewGuid", out bcfGuid)) {
                                viewpoint_guid = bcfGuid.ToString();
                            }
                            ResultInfo res = await pushBCFViewPointAsync(env, viewpoint_guid, folder, s, viewpoints, state_s, state_s.snapshot, null);
                            if (!res.IsOk) return res;
                        }
                    }

                    if (s.comments != null && s.comments.Count > 0) {
                        for (int n = s.comments.Count, i = 0; i < n; i++) {
                            SMarker.Comment sc = s.comments[i];
                            switch (sc.type) {
                                case SMarker.Comment.CommentType.Text: {
                                    var comment = new bcf30.Comment() {
                                        Date = new DateTime(sc.created.Ticks, DateTimeKind.Utc),
                                        Author = sc.reporter,
                                        Comment1 = sc.text,
                                        Guid = sc.guid,
                                    };
                                    // A text comment links to the most recent viewpoint produced
                                    // before it in comment order.
                                    if (viewpoint_guid != null) {
                                        comment.Viewpoint = new bcf30.CommentViewpoint() { Guid = viewpoint_guid };
                                    }
                                    if (sc.InternalPropertyTryGet("BcfGuid", out bcfGuid)) {
                                        comment.Guid = bcfGuid.ToString();
                                    }
                                    if (comment.Viewpoint != null && sc.InternalPropertyTryGet("BcfViewGuid", out bcfGuid)) {
                                        comment.Viewpoint.Guid = bcfGuid.ToString();
                                    }
                                    comments.Add(comment);
                                } break;

                                case SMarker.Comment.CommentType.Differences: {
                                    if ((sc.differences & (Marker.Field.Camera | Marker.Field.Snapshot)) != 0) {
                                        // A camera or snapshot change is skipped when the next
                                        // comment is a non-empty markups comment, since that
                                        // comment will export the same view with its drawing.
                                        if (!(i < s.comments.Count - 1 && s.comments[i + 1].type == SMarker.Comment.CommentType.Markups && s.comments[i + 1].markups != null && s.comments[i + 1].markups.Count > 0)) {
                                            SMarker state_s = s.GetState(i);
                                            if (state_s.camera != null || state_s.snapshot != null) {
                                                viewpoint_guid = sc.guid;
                                                if (state_s.InternalPropertyTryGet("BcfViewGuid", out bcfGuid)) {
                                                    viewpoint_guid = bcfGuid.ToString();
                                                }
                                                ResultInfo res = await pushBCFViewPointAsync(env, viewpoint_guid, folder, s, viewpoints, state_s, state_s.snapshot, null);
                                                if (!res.IsOk) return res;
                                            }
                                        }
                                    }
                                } break;

                                case SMarker.Comment.CommentType.Attachment: case SMarker.Comment.CommentType.Markups: {
                                    // Markups need at least one item, and attachments need an
                                    // existing small image. Other comments produce no viewpoint.
                                    if ((sc.type == SMarker.Comment.CommentType.Markups && sc.markups?.Count > 0) || (sc.type == SMarker.Comment.CommentType.Attachment && sc.ExistSmall())) {
                                        SMarker state_s = s.GetState(i);
                                        viewpoint_guid = sc.guid;
                                        ResultInfo res = await pushBCFViewPointAsync(env, viewpoint_guid, folder, s, viewpoints, state_s, null, sc);
                                        if (!res.IsOk) return res;
                                    }
                                } break;
                            }
                        }
                    }

                    if (viewpoints.Count > 0) {
                        folder.markup.Topic.Viewpoints = viewpoints.ToArray();
                    }

                    if (comments.Count > 0) {
                        folder.markup.Topic.Comments = comments.ToArray();
                    }

                    // When updating, a viewpoint whose guid and file name match the previous file
                    // has its new file dropped, so Update keeps the previous entry. The same
                    // applies to snapshots.
                    if (prev_folders.TryGetValue(folder.Name, out bcf.Folder prev_folder)) {
                        foreach (bcf30.ViewPoint viewpoint in viewpoints) {
                            for (int i = 0; i < (prev_folder.markup.Topic.Viewpoints?.Length ?? 0); i++) {
                                bcf30.ViewPoint prev_viewpoint = prev_folder.markup.Topic.Viewpoints[i];
                                if (viewpoint.Guid == prev_viewpoint.Guid) {
                                    if (!string.IsNullOrEmpty(viewpoint.Viewpoint) && viewpoint.Viewpoint == prev_viewpoint.Viewpoint) {
                                        folder.viewpoints.Remove(viewpoint.Viewpoint);
                                    }
                                    else if (prev_viewpoint.Viewpoint == "viewpoint.bcfv") {
                                        folder.viewpoints[viewpoint.Viewpoint] = prev_folder.viewpoints[prev_viewpoint.Viewpoint];
                                    }
                                    if (!string.IsNullOrEmpty(viewpoint.Snapshot) && viewpoint.Snapshot == prev_viewpoint.Snapshot) {
                                        folder.snapshots.Remove(viewpoint.Snapshot);
                                    }
                                    break;
                                }
                            }
                        }
                        // The header and topic index come from the previous file so that an update
                        // preserves them.
                        folder.markup.Header = prev_folder.markup.Header;
                        if (prev_folder.markup.Topic.IndexSpecified) {
                            folder.markup.Topic.Index = prev_folder.markup.Topic.Index;
                            folder.markup.Topic.IndexSpecified = true;
                        }
                    }
                    bcfFile.folders.Add(folder);
                    continue;

#if false // repeat of MarkerAPI.pushBCFViewPointAsync (MarkerAPI.Vimmrk.cs), which the calls above use
                    // This local function appends to the enclosing marker's viewpoints and folder
                    // and reads the current viewpoint_guid. That value must be set before the
                    // call.
                    async Task<ResultInfo> bcf30_proc(SMarker state_s, string snapshot_guid, SMarker.Comment sc) {
                        byte[] snapshot = null;
                        ResultInfo resSnapshot = await Rest.SnapshotReadAsync(state_s, snapshot_guid);
                        // A failed snapshot read is only logged, and the viewpoint is still
                        // written with null snapshot data.
                        if (!resSnapshot.IsOk) {
                            Log.Write("{0}{1}", resSnapshot, FormattableString.Invariant($" snapshot_guid={snapshot_guid}, id={s.id}"));
                        }
                        else
                            snapshot = resSnapshot.Value as byte[];

                        byte[] small = null;
                        ResultInfo resSmall = await Rest.SmallReadAsync(state_s, sc);
                        // A failed small-image read is also only logged, and the markup image is
                        // then left out.
                        if (!resSmall.IsOk) {
                            Log.Write("{0}{1}", resSmall, FormattableString.Invariant($" sc={sc?.guid}, id={s.id}"));
                        }
                        else
                            small = resSmall.Value as byte[];

                        bcf30.ViewPoint viewpoint = new bcf30.ViewPoint() {
                            Guid = viewpoint_guid,
                            Viewpoint = viewpoints.Count == 0 ? "viewpoint.bcfv" : viewpoint_guid + ".bcfv",
                            Snapshot = viewpoints.Count == 0 ? "snapshot.png" : viewpoint_guid + ".png",
                        };
                        viewpoints.Add(viewpoint);

                        folder.viewpoints.Add(viewpoint.Viewpoint, new bcf30.VisualizationInfo() {
                            Guid = viewpoint.Guid,
                            Components = bcf30_components(state_s.visibles, s.hides, s.selected),
                            OrthogonalCamera = bcf30_camera( state_s.camera),
                            ClippingPlanes = bcf30_clippings(state_s.clipping_planes),
                        });
                        folder.snapshots.Add(viewpoint.Snapshot, new bcf.SnapShot() {
                            extention = ".png",
                            data = snapshot,
                            isEmbeddedInZipsnapshot = true,
                        });

                        // The markup image is written straight into the zip under the folder name,
                        // and the markup is flagged as PNG.
                        if (small != null) {
                            bcf.Zip.AddBinary(string.Format(FormattableString.Invariant($@"{folder.Name}/markup.png")), small);
                            folder.markup.Markup2 = bcf30.Markup_Markup_markup.PNG;
                        }
                        return ResultInfo.Ok;
                    }
#endif

                }
                pr?.Report(new ProgressReporterCmd().SetProgress(1f));
            } catch (Exception e) {
                Log.Write(e.ToString());
                return new ResultInfo(Result.UnexpectedError, e.Message, e);
            }
            return ResultInfo.Ok;
        }
    }
}
