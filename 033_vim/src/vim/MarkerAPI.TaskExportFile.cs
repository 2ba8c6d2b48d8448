/*
 * Fetches into the cache, for one marker, every piece of content the cache lacks, sending one
 * request at a time to a host channel and waiting for the host's reply on a private channel before
 * the next. markerDownloadAsync handles comment sync, snapshots, visual operations, CDE links and
 * per-comment attachments in that order, skipping any item the cache already holds, and finishes
 * by writing an End item for the marker. A UserCancel reply stops the marker; a RequestSkip reply
 * is sent back marked Skip. Settings given through SetLoadFullCacheSettings decide whether content
 * of completed issues and CDE links are fetched.
 */
using System;

namespace vim
{
    public partial class MarkerAPI
    {
        
        public partial class TaskExportFile
        {
            /// <summary>
            /// Set by Do from its LoadFullCache argument (and copied to each marker's task); the CDE
            /// step below runs only when it is true.
            /// </summary>
            private bool loadFullCache = false;
            /// <summary>
            /// Null places no limits from settings: closed-issue content is loaded, and the CDE
            /// step is skipped because it requires settings.
            /// </summary>
            private LoadFullCahceAndGCSettings loadFullCacheSettings = null;
            public void SetLoadFullCacheSettings(LoadFullCahceAndGCSettings loadFullCacheSettings)
            {
                this.loadFullCacheSettings = loadFullCacheSettings;
            }

            /// <summary>
            /// Used in both directions. Requests to the host carry an operation and src, the
            /// channel for the reply; replies carry op and resInfo; End items tell the host a
            /// marker is finished or cancelled.
            /// </summary>
            internal class QueueItem
            {
                public enum Op{End = 0, UserCancel, RequestSkip, AnswerSkip}
                public Op op;
                public Operation operation;
                public amazon.lib.ResultInfo resInfo;
                /// <summary>
                /// Defaults to Cancel; action sets Skip before echoing a RequestSkip item back to
                /// the host.
                /// </summary>
                public AppOp.SkipEnum skip = AppOp.SkipEnum.Cancel;
                public System.Threading.Channels.Channel<QueueItem> src;
            }
            /// <summary>
            /// Each request waits in action for the host's reply, so each marker has at most one
            /// request outstanding. Whenever action returns false, the method returns at once and
            /// the final Ok End item is not written.
            /// </summary>
            async System.Threading.Tasks.Task markerDownloadAsync(AppOp.Context ctx, Marker m, System.Threading.Channels.Channel<QueueItem> hostQueue)
            {
                // Reply channel for this marker alone; passed as src in every request so the host
                // answers here.
                var queue = System.Threading.Channels.Channel.CreateUnbounded<QueueItem>();

                {
                    // Comments are synced first when the last requested order is behind the last
                    // known order.
                    if(m.LastRequestOrderComments < m.LastOrderComments)
                    {

                        if(!await action(async () => await hostQueue.Writer.WriteAsync(new QueueItem {operation = new Operation {marker = m, code = Operation.Code.SyncComments}, src = queue})))
                        {
                            return;
                        }
                    }
                }
                bool skipContent = false;
                // With settings present and LoadClosedIssuesContent off, a marker whose status
                // category is Completed gets no content downloads; the comment sync above and the
                // End item still happen.
                if(loadFullCacheSettings != null && !loadFullCacheSettings.LoadClosedIssuesContent && Marker.api.Custom.IsCategoryDone(m))
                    skipContent = true;

                if(!skipContent)
                {
                    {
                        // A small snapshot is requested only when it has a small link and a file
                        // name and the cache lookup, with true as used for the Small link, finds
                        // no file.
                        if(m.snapshot != null && !string.IsNullOrEmpty(m.snapshot.Links.Small) && !string.IsNullOrEmpty(m.snapshot.Filename))
                        {
                            if(!api.getCache().GetSnapshotFile(m, true, out var _))
                            {
                                if(!await action(async () => await hostQueue.Writer.WriteAsync(new QueueItem {operation = new Operation {marker = m, code = Operation.Code.SnapshotSmall}, src = queue})))
                                {
                                    return;
                                }
                            }
                        }
                    }
                    {
                        // Same check for the full-size snapshot, using the Original link and
                        // false.
                        if(m.snapshot != null && !string.IsNullOrEmpty(m.snapshot.Links.Original) && !string.IsNullOrEmpty(m.snapshot.Filename))
                        {
                            if(!api.getCache().GetSnapshotFile(m, false, out var _))
                            {
                                if(!await action(async () => await hostQueue.Writer.WriteAsync(new QueueItem {operation = new Operation {marker = m, code = Operation.Code.Snapshot}, src = queue}))) 
                                {
                                    return;
                                }
                            }
                        }
                    }

                    {//VOs
                        // Visual operations are requested only when a file name is set and the
                        // cache has no such file.
                        if(m.visual_operations != null && !string.IsNullOrEmpty(m.visual_operations.file_name))
                        {
                            if(!api.getCache().GetVOFile(m, m.visual_operations, out var _))
                            {
                                if(!await action(async () => await hostQueue.Writer.WriteAsync(new QueueItem {operation = new Operation {marker = m, code = Operation.Code.VisualOperations}, src = queue})))
                                {
                                    return;
                                }
                            }
                        }
                    }

                    {//CDE  
                        // CDE links are downloaded only under full cache loading and a filter
                        // policy other than None. CurrentIssues excludes completed issues.
                        if(loadFullCache && loadFullCacheSettings != null && loadFullCacheSettings.cde.IssueFilter != (int)LoadFullCahceAndGCSettings.CDE.IssueFilterEnum.None)
                        {
                            bool download = true;
                            // CurrentIssues skips markers whose category is Completed; any other
                            // filter value except None downloads for every marker.
                            if(loadFullCacheSettings.cde.IssueFilter == (int)LoadFullCahceAndGCSettings.CDE.IssueFilterEnum.CurrentIssues)
                                download = !Marker.api.Custom.IsCategoryDone(m);
                            if(download)
                            {
                                // One request per returned link, each awaiting its reply before
                                // the next is sent.
                                var items = m.GetCDELinksForDownloadForField();
                                if(items != null)
                                {
                                    foreach(var item in items)
                                    {
                                        if(!await action(async () => await hostQueue.Writer.WriteAsync(new QueueItem {operation = new Operation {marker = m, code = Operation.Code.CDELink, cde_link = item}, src = queue})))
                                        {
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    {//AnswersSnapshot,DiffSnapshot,AnswersVO
                        var comments = api.GetOrderComments(m);
                        if(comments != null && comments.Count > 0)
                        {
                            // The loop runs over a copy, so changes made to the original list
                            // during the awaits don't affect the iteration.
                            comments = new System.Collections.Generic.List<Marker.Comment>(comments);
                            for(int iComments = 0;iComments < comments.Count;iComments++)
                            {
                                var c = comments[iComments];
                                if(c is Marker.BaseAttachmentComment ac)
                                {
                                    if(!string.IsNullOrEmpty(ac.Links.Small) && !string.IsNullOrEmpty(ac.Filename))
                                    {
                                        if(!api.getCache().GetAttachmentFile(m, ac, true, out var _))
                                        {
                                            // The attachment comment itself goes with the
                                            // operation.
                                            if(!await action(async () => await hostQueue.Writer.WriteAsync(new QueueItem
                                            {
                                                operation = new Operation
                                                {
                                                    marker = m,
                                                    comment = ac,
                                                    code = Operation.Code.AttachmentSmall
                                                },
                                                src = queue
                                            })))
                                            {
                                                return;
                                            }
                                        }
                                    }
                                    // The full-size attachment is checked separately, so a comment
                                    // can need both the small and the original file.
                                    if(!string.IsNullOrEmpty(ac.Links.Original) && !string.IsNullOrEmpty(ac.Filename))
                                    {
                                        if(!api.getCache().GetAttachmentFile(m, ac, false, out var _))
                                        {
                                            if(!await action(async () => await hostQueue.Writer.WriteAsync(new QueueItem
                                            {
                                                operation = new Operation
                                                {
                                                    marker = m,
                                                    comment = ac,
                                                    code = Operation.Code.Attachment
                                                },
                                                src = queue
                                            })))
                                            {
                                                return;
                                            }
                                        }
                                    }
                                }
                                else if(c is Marker.DiffComment dc)
                                {
                                    // For a diff comment, the previous state's snapshot is checked
                                    // in both sizes; unlike the marker's own snapshot requests,
                                    // these carry the comment.
                                    if(dc.Prev != null && dc.Prev.snapshot != null && !string.IsNullOrEmpty(dc.Prev.snapshot.Filename))
                                    {
                                        if(!api.getCache().GetSnapshotFile(m, dc.Prev.snapshot, true, out var _))
                                        {
                                            if(!await action(async () => await hostQueue.Writer.WriteAsync(new QueueItem {operation = new Operation {marker = m, comment = dc, code = Operation.Code.SnapshotSmall}, src = queue})))
                                            {
                                                return;
                                            }
                                        }

                                        if(!api.getCache().GetSnapshotFile(m, dc.Prev.snapshot, false, out var _))
                                        {
                                            if(!await action(async () => await hostQueue.Writer.WriteAsync(new QueueItem {operation = new Operation {marker = m, comment = dc, code = Operation.Code.Snapshot}, src = queue})))
                                            {
                                                return;
                                            }
                                        }
                                    }

                                    // The previous state's visual operations are checked the same
                                    // way and also carry the comment.
                                    if(dc.Prev != null && dc.Prev.visual_operations != null && !string.IsNullOrEmpty(dc.Prev.visual_operations.file_name))
                                    {
                                        if(!api.getCache().GetVOFile(m, dc.Prev.visual_operations, out var _))
                                        {
                                            if(!await action(async () => await hostQueue.Writer.WriteAsync(new QueueItem {operation = new Operation {marker = m, comment = dc, code = Operation.Code.VisualOperations}, src = queue})))
                                            {
                                                return;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Reached only when every request got a go-ahead; reports Ok for this marker.
                await (hostQueue.Writer.WriteAsync(new QueueItem {op = QueueItem.Op.End, operation = new Operation {marker = m}, resInfo = amazon.lib.ResultInfo.Ok}));
                
                // Sends one request, then waits on the marker's channel. UserCancel writes a
                // cancelling End item and returns false; RequestSkip is sent back marked Skip, and
                // the download continues only if its resInfo is Ok. Other replies are ignored and
                // waiting goes on; if the channel completes, the result is false.
                async System.Threading.Tasks.Task<bool> action(Func<System.Threading.Tasks.Task> func)
                {
                    await func();
                    while(await queue.Reader.WaitToReadAsync())
                    {
                        var rd = queue.Reader.ReadAsync();
                        // Only a read that has already completed is handled; otherwise the loop
                        // waits again.
                        if(rd.IsCompleted)
                        {
                            var res = rd.Result;
                            if(res.op == QueueItem.Op.UserCancel)
                            {
                                // This End item carries neither operation nor marker, only the
                                // cancel result.
                                await (hostQueue.Writer.WriteAsync(new QueueItem {op = QueueItem.Op.End, resInfo = amazon.lib.ResultInfo.UserCancel}));
                                return false;
                            }
                            else if(res.op == QueueItem.Op.RequestSkip)
                            {
                                res.skip = AppOp.SkipEnum.Skip;
                                await (hostQueue.Writer.WriteAsync(res));
                                return res.resInfo.IsOk;
                            }
                        }
                    }
                    return false;
                }
                
            }
            private System.Collections.Generic.List<Marker> markers_ok = new System.Collections.Generic.List<Marker>();
            private System.Collections.Generic.Dictionary<Guid, Marker> errMap = new System.Collections.Generic.Dictionary<Guid, Marker>();
            /// <summary>
            /// Returns a new list of the map's values, empty when there are none, so callers never
            /// hold the map itself.
            /// </summary>
            private System.Collections.Generic.List<Marker> errMarkers()
            {
                if(errMap.Count > 0)
                {
                    var val = new System.Collections.Generic.List<Marker>(errMap.Count);
                    foreach(var pair in errMap)
                        val.Add(pair.Value);
                    return val;
                }
                return new System.Collections.Generic.List<Marker>(0);
            }


            /// <summary>
            /// Source of the cache lookups and ordered comments used above.
            /// </summary>
            MarkerAPI api;
            internal TaskExportFile(MarkerAPI api)
            {
                this.api = api;
            }
        }
    }
}
