using amazon.lib;
using bcf30;
using Microsoft.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace vim
{
    /// <summary>
    /// Use MarkerAPI to wrap access to the database
    /// </summary>
    /// 
    // ATTENTION: Before modifying MarkerAPI.cs, please consider how these changes will affect those who upload their projects to plugin version 1.4.744.100 and above within one year. This date can be extended.
    public partial class MarkerAPI
    {
        public partial class vimmrk : IDisposable
        {
            ZipArchive zipArchive = null;

            HashSet<String> addedEntities = new HashSet<string>();

            private vimmrk()
            {
            }

            static readonly string markers_folder = ".markers3/";
            static readonly string custom_file_name = "custom";

            private List<String> getMarkerDirs()
            {
                List<String> list = new List<string>();
                HashSet<String> set = new HashSet<string>();
                // Directories are read from entry paths, such as ".markers3/<dir>/marker". The set
                // removes duplicates, and the list keeps the order in which directories first
                // appear in the archive.
                foreach (var e in zipArchive.Entries)
                {
                    string fullName = e.FullName;
                    if (fullName.StartsWith(markers_folder))
                    {
                        int index = fullName.IndexOf('/', markers_folder.Length);
                        // An entry that sits directly in the markers folder, with no further
                        // slash, is not a marker directory.
                        if (index > 0)
                        {
                            String dir = fullName.Substring(markers_folder.Length, index - markers_folder.Length);
                            if (!set.Contains(dir))
                            {
                                list.Add(dir);
                                set.Add(dir);
                            }
                        }
                    }
                }
                return list;
            }

            public List<SMarker> Load()
            {
                var list = new List<SMarker>();
                List<String> dirs = getMarkerDirs();
                if (dirs != null)
                {
                    foreach (var dir in dirs)
                    {
                        try
                        {
                            // This is called only for its exception: a directory whose name is not
                            // a GUID ends up in the catch and is logged instead of loaded.
                            new Guid(dir);
                            using (Stream stream = extractStream(dir + "/marker"))
                            {
                                if (stream != null)
                                {
                                    SMarker marker = SMarker.Deserialize(stream);
                                    // This undoes the storage form that Save applies with
                                    // toStorage before serializing.
                                    marker.fromStorage();
                                    list.Add(marker);
                                }
                                else Log.Write("Failed OpenEntry '{0}' : stream is null", dir + "/marker");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write("Failed open marker '{1}' [{0}]", ex.ToString(), dir);
                        }
                    }
                }

                return list;
            }

            public SCustom LoadCustom()
            {
                if (existEntry(custom_file_name))
                    using (Stream stream = extractStream(custom_file_name))
                    {
                        return SCustom.Deserialize(stream);
                    }
                return null;
            }

            public void AddAttachment(SMarker s, SMarker.Comment sc, bool disposeStream = false)
            {
                if (s == null || sc == null || String.IsNullOrEmpty(sc.filename))
                    return;

                // The original is stored under its own file name and the small copy under the
                // "small_" prefix, both inside the marker GUID / comment GUID directory.
                string attachment_path = String.Format(@"{0}/{1}/", s.guid, sc.guid);
                if (sc.data_original != null)
                {
                    addEntry(attachment_path + sc.filename, sc.data_original, disposeStream);
                    // The data field is cleared after it is handed to the archive, so adding the
                    // same comment again writes nothing.
                    sc.data_original = null;
                }
                if (sc.data_small != null)
                {
                    addEntry(attachment_path + "small_" + sc.filename, sc.data_small, disposeStream);
                    sc.data_small = null;
                }
            }

            public Stream ExtractAttachment(SMarker s, SMarker.Comment sc, bool small)
            {
                if (s == null || sc == null || String.IsNullOrEmpty(sc.filename))
                    return null;

                if (small && !sc.ExistSmall())
                    return null;

                string attachment_path = String.Format(@"{0}/{1}/{2}", s.guid, sc.guid, small ? "small_" : "") + sc.filename;
                // Fallback for attachments whose entry is not stored under the file name; the
                // short name from attachmentShortName is tried instead.
                if (!existEntry(attachment_path)) // NO SAVED FILENAME
                    attachment_path = String.Format(@"{0}/{1}/{2}", s.guid, sc.guid, sc.attachmentShortName(small));

                return extractStream(attachment_path);
            }

            public void AddSnapshot(SMarker s, bool disposeStream = false)
            {
                AddSnapshot(s, s.snapshot, disposeStream);
            }

            public void AddSnapshot(SMarker s, SMarker.Snapshot snapshot, bool disposeStream = false)
            {
                if (snapshot == null) return;

                if (snapshot.data_original != null)
                {
                    addEntry(String.Format(@"{0}/{1}", s.guid, snapshot.filename), snapshot.data_original, disposeStream);
                    snapshot.data_original = null;
                }

                if (snapshot.data_small != null)
                {
                    addEntry(String.Format(@"{0}/small_{1}", s.guid, snapshot.filename), snapshot.data_small, disposeStream);
                    snapshot.data_small = null;
                }
            }

            public Stream ExtractSnapshot(SMarker s, bool small)
            {
                return ExtractSnapshot(s, s?.snapshot, small);
            }

            public Stream ExtractSnapshot(SMarker s, SMarker.Snapshot snapshot, bool small)
            {
                if (s == null || snapshot == null) return null;
                return extractStream(String.Format(@"{0}/{1}{2}", s.guid, small ? "small_" : "", snapshot.filename));
            }

            void add(SMarker s, string local_file_name, Stream stream, bool disposeStream = false)
            {
                if (s == null || String.IsNullOrEmpty(local_file_name) || stream == null) return;
                addEntry(String.Format(@"{0}/{1}", s.guid, local_file_name), stream, disposeStream);
            }

            Stream extract(SMarker s, string local_file_path)
            {
                if (s == null || String.IsNullOrEmpty(local_file_path)) return null;
                return extractStream(String.Format(@"{0}/{1}", s.guid, local_file_path));
            }

            public void AddVO(SMarker s, SMarker.VisualOperations vo, Stream stream, bool disposeStream = false)
            {
                add(s, vo?.file_name, stream, disposeStream);
            }

            public Stream ExtractVO(SMarker s, SMarker.VisualOperations vo)
            {
                return extract(s, vo?.file_name);
            }

            public void Save(List<SMarker> markersList)
            {
                foreach (var m in markersList)
                {
                    SMarker marker = m;
                    // Serialization runs inside the entry writer's callback. Errors are logged, so
                    // one failing marker does not stop the rest.
                    addEntry(String.Format(@"{0}/marker", marker.guid), null, true, stream =>
                    {
                        try
                        {
                            marker.toStorage();
                            SMarker.Serialize(stream, marker);
                            // This restores the in-memory form that toStorage changed, because the
                            // same marker objects stay in use after saving.
                            marker.fromStorage(); // ORIGINAL STATE RETURN
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex.ToString());
                        }
                    });
                }
            }

            public void Save(SCustom custom)
            {
                addEntry(custom_file_name, null, true, stream =>
                {
                    SCustom.Serialize(stream, custom);
                });
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool disposing)
            {
                if (disposing && zipArchive != null)
                {
                    zipArchive.Dispose();
                    zipArchive = null;
                }
            }

            static public vimmrk Create(string filePath)
            {
                vimmrk db = new vimmrk();
                // Create mode only writes a new archive; Open is read-only, so the Add methods
                // need a Create instance and the Extract methods an Open one.
                db.zipArchive = ZipFile.Open(filePath, ZipArchiveMode.Create, Encoding.UTF8);
                return db;
            }

            static public vimmrk Open(string filePath)
            {
                vimmrk db = new vimmrk();
                db.zipArchive = ZipFile.OpenRead(filePath);
                return db;
            }
        }

        private async Task<ResultInfo> pushBCFViewPointAsync(IEnvBCF env, string viewpoint_guid, bcf.Folder folder, SMarker s, List<ViewPoint> viewpoints, SMarker state_s, SMarker.Snapshot state_snapshot, SMarker.Comment sc)
        {
            var bcf30_vp_filename = viewpoint_guid + ".bcfv";
            // A viewpoint GUID already present in the folder is not exported twice; the method
            // then returns Ok without adding to viewpoints.
            if (!folder.viewpoints.ContainsKey(bcf30_vp_filename))
            {
                var viewpoint = new ViewPoint { Guid = viewpoint_guid };

                string imagePath = null;
                // With a comment, its attachment is the image; otherwise the snapshot of state_s
                // is used.
                if (sc != null)
                    cache.GetAttachmentFile(s, sc, false, out imagePath);
                else
                    cache.GetSnapshotFile(s, state_s.snapshot, false, out imagePath);

                if (imagePath != null)
                {
                    // making snapshot, copying it from file system or extracing from archive if nessceary
                    // if error don't fail . only snapshot link

                    if (checkSnapshotOrAttachLength(imagePath, true, out var isPng).IsOk)
                    {
                        try
                        {
                            var snapshot = new bcf.SnapShot(bcf_loadSnapshot(imagePath));
                            var snapshotName = viewpoint_guid + (isPng ? ".png" : ".jpg");
                            folder.snapshots.Add(snapshotName, snapshot);
                            viewpoint.Snapshot = snapshotName;
                            snapshot = null;
                            snapshotName = null;
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex.ToString());
                        }
                    }
                }

                if (state_s.camera != null)
                {
                    // Writing viewpoint
                    // https://documentation.bsi.tools/BSIT03022/BCF_Version_3_Documentation/Format/bcf30.html?Highlight=type%20viewpoint

                    var (result, vi) = await getVisualizationInfoAsync(state_s, env);
                    if (result.IsOk)
                    {
                        vi.Guid = viewpoint_guid;
                        folder.viewpoints.Add(bcf30_vp_filename, vi);
                        viewpoint.Viewpoint = bcf30_vp_filename;
                    }
                    else
                    {
                        // A failed camera export stops the viewpoint. Any snapshot already added
                        // to the folder stays there.
                        return result;
                    }
                    vi = null;
                }

                {
                    // Index is the position in the viewpoints list, so indexes run 0, 1, 2 in the
                    // order the viewpoints are added.
                    viewpoint.Index = viewpoints.Count;
                    viewpoint.IndexSpecified = true;
                    viewpoints.Add(viewpoint);
                }
                viewpoint = null;
                imagePath = null;
            }
            return ResultInfo.Ok;
        }

#if false // repeats of MarkerAPI.SyncComments(ctx, marker, answer) and MarkerAPI.SyncMarkersComments (MarkerAPI.Sync.cs), written for an operation dispatcher with potential child issues that the tree does not hold
        /// <param name="onReady">def = true</param>
        public void SyncComments(AppOp.Context ctx, Marker marker, Action<ResultInfo, int, Marker> answer, bool onReady = true)
        {
            //for potential on topic order update
            if (!onReady && marker.isNew)
            {
                return;
            }
            // This returns at once if the caller wants no answer and this is not the ready call,
            // or if the order is up to date and no comments are missing. In that case the answer
            // gets 100 without a server round trip.
            if ((answer == null && !onReady) || (marker.LastRequestOrderComments >= marker.LastOrderComments && (answer == null || marker.cntComments <= 0 || marker.Comments.Count == marker.cntComments)))
            {
                answer?.Invoke(ResultInfo.Ok, 100, marker);
                return;
            }
            if (!marker.IsExecSyncComments)
            {
                marker.IsExecSyncComments = true;
                var operation = beginOperation(SMarkerOperation.Command.Comments, marker, ctx, op =>
                {
                    ResultInfo resInfo = op.ResInfo;
                    // The result is ignored if the project was switched while the operation was
                    // pending. In that case IsExecSyncComments stays set on this marker.
                    if (!object.Equals(projectReference, op.projectReference)) return;
                    marker.IsExecSyncComments = false;
                    List<Marker.Comment> added = null;
                    bool isCurrent = false;
                    if (resInfo.IsOk)
                    {
                        isCurrent = IsCurrentMarker(marker);
                        if (op.out_marker != null)
                        {
                            op.out_marker.db_id = marker.db_id;
                            marker.@from(op.out_marker, true, false, false, false, false, false);
                        }
                        bool allValid = true;
                        if (op.out_comments != null)
                        {
                            // Comments whose previous or new state has invalid custom GUIDs are
                            // removed in place, and i is stepped back so the next item is not
                            // skipped.
                            for (int i = 0; i < op.out_comments.Count; i++)
                            {
                                SMarker.Comment c = op.out_comments[i];
                                if (c.prev_marker?.IsValidCustomGuids() == false || (c.new_marker != null && !c.new_marker.IsValidCustomGuids()))
                                {
                                    allValid = false;
                                    op.out_comments.RemoveAt(i);
                                    i--;
                                }
                            }
                            added = marker.insertComments(op.out_comments, isCurrent);
                        }
                        // The order is marked as synced only when every comment was valid;
                        // otherwise the workflow properties are refreshed and a later sync will
                        // request again.
                        if (allValid)
                            marker.LastRequestOrderComments = marker.LastOrderComments;
                        else
                            RemoteUpdateWorkflowRelatedProps();
                        cache.OperationComplete(op);
                    }
                    answer?.Invoke(resInfo, 100, marker);
                    // Callers queued while this sync was running are answered with the same
                    // result. The list is detached first, so a request added during the callbacks
                    // starts a new list.
                    if (marker.requestsSyncComments != null)
                    {
                        List<Action<ResultInfo, int, Marker>> requests = marker.requestsSyncComments;
                        marker.requestsSyncComments = null;
                        foreach (var request in requests) request(resInfo, 100, marker);
                    }
                    if (added != null)
                    {
                        postOnMarkerAddedComments(marker);
                        if (isCurrent) postOnCurrentMarkerAddedComments(marker, added);
                    }
                    if (resInfo.IsOk && op.out_comments != null)
                    {
                        postOnMarkerChanged(marker, Marker.Field.Header);
                    }
                    // Operations held back during the sync are completed only when the order
                    // caught up. Otherwise they are dropped along with the list.
                    if (marker.LastRequestOrderComments == marker.LastOrderComments && marker.cacheCommentsInExecSyncComments != null)
                    {
                        foreach (SMarkerOperation cached in marker.cacheCommentsInExecSyncComments) endOperation(ResultInfo.Ok, cached);
                    }
                    marker.cacheCommentsInExecSyncComments = null;
                });
                var operations = opDispatcher.Add(operation);
                // With no dispatcher run in progress, each queued operation is handed to the
                // application's marker sync. During a run, this branch only requests the latest
                // order and queues comment syncs for the potential children that are not new.
                if (!opDispatcher.IsExecuting)
                {
                    foreach (var o in operations)
                    {
                        projectReference.Application.AddMarkerSync(e => endOperation(e, o));
                    }
                }
                else if (onReady)
                {
                    marker.RequestLastOrderComments();
                    if (trackPotentialChildren(operation))
                    {
                        foreach (var potCh in operation.potentialChildrenIssues)
                        {
                            if (potCh.isNew) continue;
                            var op_cm = beginOperation(SMarkerOperation.Command.Comments, potCh, ctx, null);
                            opDispatcher.Add(op_cm);
                        }
                    }
                }
            }
            else if (answer != null)
            {
                // A second call while a sync is running does not start another request; its answer
                // is called when the running sync completes.
                if (marker.requestsSyncComments == null)
                    marker.requestsSyncComments = new List<Action<ResultInfo, int, Marker>>();
                marker.requestsSyncComments.Add(answer);
            }
        }

        /// <summary>
        /// Calling the action once is guaranteed in case ResultInfo.IsOk is false AND marker.cntComments==0
        /// </summary>
        public void SyncComments(AppOp.Context ctx, Marker marker, int items, Action<ResultInfo, int> answer)
        {
            List<Marker> lst = new List<Marker>();
            if (marker.LastRequestOrderComments < marker.LastOrderComments)
            {
                lst.Add(marker);
            }
            foreach (Marker mk in marker.potentialChildrenIssues)
            {
                if (mk.LastRequestOrderComments < mk.LastOrderComments)
                {
                    lst.Add(mk);
                }
            }
            if (answer == null || lst.Count == 0)
            {
                answer?.Invoke(ResultInfo.Ok, 100);
                return;
            }
            // A non-positive limit means at most 3 sync requests run at once.
            if (items <= 0) items = 3;
            int maxItems = items;
            items = 0;
            int indx = 0;
            int pr = 0;
            var prjRef = projectReference;
            Action<ResultInfo, int> ans = answer;
            void ansProc(ResultInfo resInfo, int progress)
            {
                // After a final 100 has been delivered, or once the project reference has changed,
                // later callbacks are dropped, so the caller sees 100 at most once.
                if (ans == null || prjRef != projectReference) return;
                Action<ResultInfo, int> tmp = ans;
                if (progress == 100) ans = null;
                try
                {
                    answer(resInfo, progress);
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                }
            }
            void onReadyProc(ResultInfo resInfo, int progress, Marker m)
            {
                if (!resInfo.IsOk)
                {
                    // On the first failure, 100 is reported with the error; later results for the
                    // same call report nothing.
                    if (pr != 100)
                    {
                        pr = 100;
                        ansProc(resInfo, pr);
                    }
                    return;
                }
                if (progress != 100) return;
                // Each finished sync lowers the in-flight count, so indx minus items is the number
                // of markers done. With 4 markers, indx 3 and items 3 before the decrement, items
                // becomes 2 and progress is 100*(3-2)/4 = 25.
                int newPr = (int)((float)100 * (indx - --items) / lst.Count);
                // Only the branches below may report 100, so a computed value that reaches 100 is
                // held at 99 until the last sync is known to be finished.
                if (newPr >= 100) //lucky race protection
                {
                    newPr = 99;
                }
                if (pr != newPr)
                {
                    pr = newPr;
                    ansProc(ResultInfo.Ok, pr);
                }
                if (indx < lst.Count)
                {
                    pushMax();
                }
                else if (items == 0)
                {
                    pr = 100;
                    ansProc(ResultInfo.Ok, pr);
                }
            }
            void pushMax()
            {
                while (indx < lst.Count)
                {
                    if (items >= maxItems) return;
                    Marker m = lst[indx++];
                    // Markers that caught up since the list was built, or that have Id 0, are
                    // skipped without taking a slot.
                    if (m.LastRequestOrderComments >= m.LastOrderComments || m.Id == 0) continue;
                    items++;
                    // This calls the per-marker overload, which may finish synchronously;
                    // onReadyProc can then re-enter pushMax before this loop continues, so items
                    // and indx are shared state.
                    SyncComments(ctx, m, onReadyProc); //Next sync can occur before ready
                }
                // This is reached when nothing was started or everything was skipped, so the
                // caller still gets a final 100.
                if (items == 0)
                {
                    pr = 100;
                    ansProc(ResultInfo.Ok, pr);
                }
            }
            pushMax();
        }
#endif

        #region pullMarkers
        private (Guid, Guid) fin_LEGACY_GUID(CustomAPI inCustom, SMarker serializedIssue)
        {
            var LEGACY_GUID = Marker.CUSTOMTYPEGUID_CONSIDERASLEGACY;

            Guid typeGuid = serializedIssue.custom_type_GUID;
            Guid statusGuid = serializedIssue.custom_status_GUID;

            String LEGACY_NAME = inCustom.TypeByGuid[LEGACY_GUID].Name;

            HashSet<String> diffTypes = new HashSet<String>();
            HashSet<String> diffStatuses = new HashSet<String>();

            // Each call records the name of the type it sees, so diffTypes holds every type the
            // issue passed through. LEGACY_GUID is resolved to its own name because it is not
            // looked up as an ordinary type.
            Guid fin_typeGuid(SMarker.Diff diff)
            {
                Guid entry = diff.custom_type_GUID;
                diffTypes.Add(entry == LEGACY_GUID ? LEGACY_NAME : inCustom.TypeByGuid[entry].Name);
                return entry;
            }
            Guid fin_statusGuid(SMarker.Diff diff)
            {
                // A legacy status GUID is replaced by the standard custom status for the numeric
                // status stored in the diff.
                Guid entry = diff.custom_status_GUID != LEGACY_GUID ? diff.custom_status_GUID : CustomAPI.StandardCustomStatusGUID((Marker.StatusEnum)diff.status);
                diffStatuses.Add(inCustom.StatusByGuid[entry].Name);
                return entry;
            }

            // Differences comments are applied in list order, so the returned type and status come
            // from the last change of each.
            serializedIssue.comments?.ForEach(comment =>
            {
                if (comment.type != SMarker.Comment.CommentType.Differences)
                    return;
                // For underlying data in plugins this assumption is true:
                // EstimationHours < FakeEstimationHours < CustomType < CustomStatus < Status
                if (comment.differences.HasFlag(Marker.Field.CustomType))
                {
                    fin_typeGuid(comment.prev_marker);
                    typeGuid = fin_typeGuid(comment.new_marker);
                }
                if (comment.differences.HasFlag(Marker.Field.CustomStatus) || comment.differences.HasFlag(Marker.Field.Status))
                {
                    fin_statusGuid(comment.prev_marker);
                    statusGuid = fin_statusGuid(comment.new_marker);
                }
            });
            return (typeGuid, statusGuid);
        }

        private static Guid mapTypeGuid(CustomAPI inCustom, Guid typeGuid, ImportCustom mappedCustom = null)
        {
            // An unknown type becomes an empty name. If the mapped name is not found in the
            // current project, the original GUID is kept.
            string typeName = inCustom.TypeByGuid.TryGetValue(typeGuid, out Marker.CustomType type) ? type.Name : string.Empty;
            string mappedName = mappedCustom?.Translate(typeName) ?? typeName;
            return Marker.api.Custom.TypeByName.TryGetValue(mappedName, out Marker.CustomType mapped) ? mapped.GUID : typeGuid;
        }

        private static Guid mapStatusGuid(CustomAPI inCustom, Guid statusGuid, Guid? typeGuid = null, ImportCustom mappedCustom = null)
        {
            // An unknown status maps to Guid.Empty, not to the input GUID.
            if (!inCustom.StatusByGuid.TryGetValue(statusGuid, out Marker.CustomStatus status))
                return Guid.Empty;
            // A null type GUID is looked up as Guid.Empty, which gives an empty type name for
            // Translate.
            string typeName = inCustom.TypeByGuid.TryGetValue(typeGuid ?? Guid.Empty, out Marker.CustomType type) ? type.Name : string.Empty;
            string statusName = status.Name;
            string mappedName = mappedCustom?.Translate(typeName, statusName) ?? statusName;
            return Marker.api.Custom.StatusByName.TryGetValue(mappedName, out Marker.CustomStatus mapped) ? mapped.GUID : statusGuid;
        }
        #endregion
    }
}
