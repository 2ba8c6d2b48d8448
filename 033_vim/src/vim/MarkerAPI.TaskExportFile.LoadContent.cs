/*
 * Downloads the files a marker lacks (snapshots, visual operations, attachments, CDE links) and
 * syncs its comments, reporting each failed download to a host through channels. runOperation
 * stores the marker's context and its host and own channel pair in fields, then picks a step by
 * operation code. Each step downloads through api and hands its ResultInfo to
 * ProcessOperationResultAsync; on failure, that method posts a RequestSkip item to the host
 * channel and waits on the marker's own channel for the answer. ProcessPartOperation repeats a
 * step while the answer is Retry and checks for cancellation before each attempt. A cancel,
 * whether from the token or from the host's answer, ends with an End item on the host channel.
 */
using System;
using System.Threading.Tasks;
using amazon.lib;

namespace vim
{
public partial class MarkerAPI
    {
        public partial class TaskExportFile
        {
            /// <summary>
            /// Loads one marker's missing files on its own copy of this task: the Process steps keep
            /// the marker's ctx, m and queues in fields, and markers load in parallel.
            /// </summary>
            async Task LoadMarkerContentAsync(AppOp.Context cctx, System.Threading.Channels.Channel<QueueItem> hostQueue, Marker m)
            {
                // The copy takes over the two cache settings, because the CDE step reads its size
                // limit from loadFullCacheSettings.
                await new TaskExportFile(api) {loadFullCache = loadFullCache, loadFullCacheSettings = loadFullCacheSettings}.execute(cctx, m, hostQueue);
            }
            /// <summary>
            /// Entry point of the export and sync callers: markers null means all loaded markers;
            /// with a path the loaded markers are also exported to it (BCF when envBCF is set).
            /// </summary>
            public Task<(ResultInfo, System.Collections.Generic.List<Marker> next_error)> DoAsync(AppOp.Context ctx, AppOp.IProgressReporter progress = null,
                System.Collections.Generic.List<Marker> markers = null, IEnvBCF envBCF = null, bool asUpdateBCF = false, bool loadFullCache = false,
                string path = null, BcfVersionIndex bcfVersionIndex = default)
            {
                // Only forwards to Do, passing every argument through unchanged.
                return Do(ctx, progress, markers, envBCF, asUpdateBCF, loadFullCache, path, bcfVersionIndex);
            }
            /// <summary>
            /// These fields are written by runOperation and downloadCopyMarkedImages and read by
            /// every Process step, so a step must run after one of those two calls and see only
            /// that marker's state.
            /// </summary>
            AppOp.Context ctx;
            Marker m;
            /// <summary>
            /// hostQueue carries items to the host; queue is this marker's channel, sent as src so
            /// the host knows where to reply.
            /// </summary>
            System.Threading.Channels.Channel<QueueItem> hostQueue, queue;
            private async Task<AppOp.SkipEnum> ProcessSnapshotSmallAttachment(Marker.Comment c, Marker.BaseAttachmentComment ac)
            {

                // Only the download result is used; the second tuple value is discarded.
                var (resInfo, _) = await api
                    .AttachmentDownloadAsync(ctx, pr: null, m, attachment: ac,
                        small: true)
                    .ConfigureAwait(false);                 
                
                return await ProcessOperationResultAsync(Operation.Code.AttachmentSmall, comment: c, resInfo).ConfigureAwait(false);
            }
            private async Task<AppOp.SkipEnum> ProcessSnapshotAttachment(Marker.Comment c, Marker.BaseAttachmentComment ac)
            {
                var (resInfo, _) = await api
                    .AttachmentDownloadAsync(ctx, pr: null, m, attachment: ac,
                        small: false)
                    .ConfigureAwait(false);

                return await ProcessOperationResultAsync(Operation.Code.Attachment, comment: c, resInfo).ConfigureAwait(false);
            }
            private async Task<AppOp.SkipEnum> ProcessSnapshotCDE(Marker.CDELink item)
            {
                // The limit is sent in bytes, and the 1024L factors make the product a long: 50 MB
                // gives 50 × 1024 × 1024 = 52,428,800 bytes.
                var (resInfo, _, _)  = await api.CDELinkDownloadAsync(
                    ctx, pr: null, item, ralveto.Project.CDELink.FileDownloadSrc.Sync,
                    loadFullCacheSettings.cde.IssueMaxFileSizeMB * 1024L * 1024L
                ).ConfigureAwait(false);

                // The question names the CDE link rather than a comment, so the host can tell
                // which link failed.
                return await ProcessOperationResultAsync(Operation.Code.CDELink, comment: null, resInfo, cde_link: item).ConfigureAwait(false);
            }
            private async Task<AppOp.SkipEnum> ProcessSnapshotSmall(Marker.DiffComment dc, Marker.Comment c)
            {
                // Downloads the snapshot of the diff comment's previous state, not the marker's
                // current one.
                var (resInfo, _, _, _) = await api
                    .snapshotDownloadAsync(
                        ctx, pr: null, m, dc.Prev.snapshot, small: true)
                    .ConfigureAwait(false);

                return await ProcessOperationResultAsync(Operation.Code.SnapshotSmall, comment: c, resInfo).ConfigureAwait(false);
            }
            private async Task<AppOp.SkipEnum> ProcessSnapshot(Marker.DiffComment dc, Marker.Comment c)
            {

                var (resInfo, _, _, _) = await api
                    .snapshotDownloadAsync(
                        ctx, pr: null, m, dc.Prev.snapshot, small: false)
                    .ConfigureAwait(false);

                return await ProcessOperationResultAsync(Operation.Code.Snapshot, comment: c, resInfo).ConfigureAwait(false);
            }
            private async Task<AppOp.SkipEnum> ProcessVisOperations(Marker.DiffComment dc)
            {
                var (resInfo, _) = await api
                    .VisualOperationsDownloadAsync(
                        ctx, pr: null, m, vo: dc.Prev.visual_operations)
                    .ConfigureAwait(false);

                // Visual operations are reported without a comment, even when they came from a
                // diff comment.
                return await ProcessOperationResultAsync(Operation.Code.VisualOperations, comment: null, resInfo).ConfigureAwait(false);
            }

            #region Process Operation
            internal async ValueTask<bool> CheckHostQueueCancelOrCompleteAsync()
            {
                // Runs before every attempt, so a cancel stops the loop even after the host has
                // asked for a retry.
                if (ctx.CancellationToken.IsCancellationRequested)
                {
                    // The End item carries only the marker and UserCancel, so the host can close
                    // this marker's work.
                    await hostQueue.Writer.WriteAsync(new QueueItem()
                    {
                        op = QueueItem.Op.End,
                        operation = new Operation() { marker = m },
                        resInfo = new ResultInfo(Result.UserCancel),
                        src = this.queue
                    }).ConfigureAwait(false);
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Сформировываает операцию в очереди и ждет когда хост вычиcлит операцию по загрузке файлов
            /// </summary>
            internal async Task<AppOp.SkipEnum> ProcessOperationResultAsync(
                      Operation.Code code, Marker.Comment? comment, ResultInfo resInfo,  Marker.CDELink? cde_link = null)
            {
                // A cancel that the download itself reports is passed to the host the same way as
                // a token cancel.
                if (resInfo.IsUserCancel)
                {
                    await hostQueue.Writer.WriteAsync(new QueueItem()
                    {
                        op = QueueItem.Op.End,
                        operation = new Operation() { marker = m },
                        resInfo = new ResultInfo(Result.UserCancel),
                        src = this.queue
                    }).ConfigureAwait(false);
                    return AppOp.SkipEnum.Cancel;
                }
                // A failed download does not end the marker; the host decides whether to retry,
                // skip or cancel.
                if (!resInfo.IsOk)
                {
                    var question = new QueueItem()
                    {
                        op = QueueItem.Op.RequestSkip,
                        operation = new Operation() { code = code, marker = m, comment = comment, cde_link = cde_link },
                        resInfo = resInfo,
                        src = this.queue
                    };
                    await hostQueue.Writer.WriteAsync(question).ConfigureAwait(false);

                    // Waits for the host's single reply on this marker's channel; the reply's skip
                    // value is taken as the answer.
                    var answer = await queue.Reader.ReadAsync().ConfigureAwait(false);
                    if (answer.skip == AppOp.SkipEnum.Cancel)
                    {
                        // The same question object is sent again as End, so it still carries the
                        // operation and the failed result.
                        question.op = QueueItem.Op.End;
                        await hostQueue.Writer.WriteAsync(question).ConfigureAwait(false);
                        return AppOp.SkipEnum.Cancel;
                    }
                    return answer.skip;
                }
                // A successful step returns Skip, which ends the retry loop in
                // ProcessPartOperation as success.
                return AppOp.SkipEnum.Skip;
            }
            /// <summary>
            /// Returns true when the step succeeded or the host chose to skip it, and false when
            /// the export was cancelled.
            /// </summary>
            internal async Task<bool> ProcessPartOperation(Func<Task<AppOp.SkipEnum>> operation)
            {
                var skip = AppOp.SkipEnum.Retry;
                // For example, a failed first attempt answered with Retry runs the step again; if
                // the second attempt succeeds, Skip comes back and the method returns true.
                while (skip == AppOp.SkipEnum.Retry)
                {
                    if (await CheckHostQueueCancelOrCompleteAsync()) 
                        return false;

                    skip = await operation();

                    if (skip == AppOp.SkipEnum.Cancel) 
                        return false;
                }
                return true;
            }
            /// <summary>
            /// Points the Process steps at this marker's context and queues, then runs the step for
            /// the operation's code; a comment on a snapshot or markup step means the diff
            /// comment's previous state. Returns false when the export has to stop.
            /// </summary>
            Task<bool> runOperation(AppOp.Context ctx, System.Threading.Channels.Channel<QueueItem> hostQueue, System.Threading.Channels.Channel<QueueItem> queue, Operation operation)
            {
                // The fields are overwritten on each call, which is why markers load in parallel
                // on separate instances.
                this.ctx = ctx; this.hostQueue = hostQueue; this.queue = queue; m = operation.marker;
                var c = operation.comment;
                var dc = c as Marker.DiffComment;
                switch (operation.code)
                {
                    case Operation.Code.SyncComments: return ProcessPartOperation(ProcessCommentsSync);
                    // Without a diff comment, the parameterless overload downloads the marker's
                    // own snapshot.
                    case Operation.Code.SnapshotSmall: return ProcessPartOperation(dc != null ? () => ProcessSnapshotSmall(dc, c) : ProcessSnapshotSmall);
                    case Operation.Code.Snapshot: return ProcessPartOperation(dc != null ? () => ProcessSnapshot(dc, c) : ProcessSnapshot);
                    case Operation.Code.VisualOperations: return ProcessPartOperation(dc != null ? () => ProcessVisOperations(dc) : ProcessVisOperations);
                    // The comment must be an attachment comment; any other type makes the cast
                    // throw.
                    case Operation.Code.AttachmentSmall: return ProcessPartOperation(() => ProcessSnapshotSmallAttachment(c, (Marker.BaseAttachmentComment)c));
                    case Operation.Code.Attachment: return ProcessPartOperation(() => ProcessSnapshotAttachment(c, (Marker.BaseAttachmentComment)c));
                    case Operation.Code.CDELink: return ProcessPartOperation(() => ProcessSnapshotCDE(operation.cde_link));
                    // Codes without a step count as done, so processing goes on.
                    default: return Task.FromResult(true);
                }
            }
            /// <summary>
            /// Last step of a marker: nothing in this tree records copy-marked images, so only the
            /// cancel check is left. Returns true (End already written) when the export was cancelled.
            /// </summary>
            async Task<bool> downloadCopyMarkedImages(AppOp.Context ctx, System.Threading.Channels.Channel<QueueItem> hostQueue, System.Threading.Channels.Channel<QueueItem> queue, Marker m)
            {
                this.ctx = ctx; this.hostQueue = hostQueue; this.queue = queue; this.m = m;
                // True here means the End item has already been sent to the host.
                return await CheckHostQueueCancelOrCompleteAsync();
            }
            #endregion

            internal async Task<AppOp.SkipEnum> ProcessCommentsSync()
            {
                // Unlike the download steps, this step and its result report run without
                // ConfigureAwait(false).
                var res = await api.SyncCommentsAsync(ctx, m);
                return await ProcessOperationResultAsync(Operation.Code.SyncComments, comment: null, res);
            }
            internal async Task<AppOp.SkipEnum> ProcessSnapshotSmall()
            {
                // This overload downloads the marker's own snapshot, while the diff-comment
                // overloads pass dc.Prev.snapshot.
                var (res, _, _, _) = await api.SnapshotDownloadAsync(ctx, pr: null, m, small: true)
                    .ConfigureAwait(false);
                return await ProcessOperationResultAsync(Operation.Code.SnapshotSmall, comment: null, res).ConfigureAwait(false);
            }
            internal async Task<AppOp.SkipEnum> ProcessSnapshot()
            {
                var (res, _, _, _) = await api.SnapshotDownloadAsync(ctx, pr: null, m, small: false)
                    .ConfigureAwait(false);
                return await ProcessOperationResultAsync(Operation.Code.Snapshot, comment: null, res).ConfigureAwait(false);
            }
            internal async Task<AppOp.SkipEnum> ProcessVisOperations()
            {
                // Uses the marker's current visual operations, where the diff-comment overload
                // uses the previous state's.
                var (res, _) = await api.VisualOperationsDownloadAsync(ctx, pr: null, m, m.visual_operations).ConfigureAwait(false);
                return await ProcessOperationResultAsync(Operation.Code.VisualOperations, comment: null, res).ConfigureAwait(false);
            }
        }
    }
}
