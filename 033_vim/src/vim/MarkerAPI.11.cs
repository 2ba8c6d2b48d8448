using System;
using System.Threading.Tasks;
using amazon.lib;

namespace vim
{
public partial class MarkerAPI
    {
        public partial class TaskExportFile
        {
            async Task markerDownloadAsync(Marker m)
            {
                await api.markerDownloadAsync(cctx, m, hostQueue);
            }
            private async Task<AppOp.SkipEnum> ProcessSnapshotSmallAttachment(Marker.Comment c, Marker.BaseAttachmentComment ac)
            {

                // The second element of the tuple is not needed here; only the result info goes to
                // the host.
                var (resInfo, _) = await api
                    .AttachmentDownloadAsync(ctx, data_store: null, m, attach: ac,
                        use_small_attachment: true)
                    .ConfigureAwait(false);                 
                
                return await ProcessOperationResultAsync(Operation.Code.AttachmentSmall, comment: c, resInfo).ConfigureAwait(false);
            }
            private async Task<AppOp.SkipEnum> ProcessSnapshotAttachment(Marker.Comment c, Marker.BaseAttachmentComment ac)
            {
                var (resInfo, _) = await api
                    .AttachmentDownloadAsync(ctx, data_store: null, m, attach: ac,
                        use_small_attachment: false)
                    .ConfigureAwait(false);

                return await ProcessOperationResultAsync(Operation.Code.Attachment, comment: c, resInfo).ConfigureAwait(false);
            }
            private async Task<AppOp.SkipEnum> ProcessSnapshotCDE(Marker.CDELink item)
            {
                var (resInfo, _, _)  = await api.CDELinkDownloadAsync(
                    ctx, data_store: null, item, ralveto.Project.CDELink.FileDownloadSrc.Sync,
                    loadFullCacheSettings.cde.IssueMaxFileSizeMB * 1024L * 1024L
                ).ConfigureAwait(false);

                // CDE links are reported with no comment, and the link itself goes to the host
                // instead.
                return await ProcessOperationResultAsync(Operation.Code.CDELink, comment: null, resInfo, cde_link: item).ConfigureAwait(false);
            }
            private async Task<AppOp.SkipEnum> ProcessSnapshotSmall(Marker.DiffComment dc, Marker.Comment c)
            {
                var (resInfo, _, _, _) = await api
                    .snapshotDownloadAsync(
                        ctx, data_store: null, m, dc.Prev.snapshot, use_small_checkpoint: true)
                    .ConfigureAwait(false);

                return await ProcessOperationResultAsync(Operation.Code.SnapshotSmall, comment: c, resInfo).ConfigureAwait(false);
            }
            private async Task<AppOp.SkipEnum> ProcessSnapshot(Marker.DiffComment dc, Marker.Comment c)
            {

                var (resInfo, _, _, _) = await api
                    .snapshotDownloadAsync(
                        ctx, data_store: null, m, dc.Prev.snapshot, use_small_checkpoint: false)
                    .ConfigureAwait(false);

                return await ProcessOperationResultAsync(Operation.Code.Snapshot, comment: c, resInfo).ConfigureAwait(false);
            }
            private async Task<AppOp.SkipEnum> ProcessVisOperations(Marker.DiffComment dc)
            {
                var (resInfo, _) = await api
                    .VisualOperationsDownloadAsync(
                        ctx, data_store: null, m, visual_operations: dc.Prev.visual_operations)
                    .ConfigureAwait(false);

                return await ProcessOperationResultAsync(Operation.Code.VisualOperations, comment: null, resInfo).ConfigureAwait(false);
            }

            #region Process Operation
            /// <summary>
            /// When the token is cancelled, writes an End item with UserCancel to the host queue
            /// and returns true; the caller must stop after that. Returns false without writing
            /// anything when no cancel was requested.
            /// </summary>
            internal async ValueTask<bool> CheckHostQueueCancelOrCompleteAsync()
            {
                if (ctx.CancellationToken.IsCancellationRequested)
                {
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
                // A user cancel reported by the download itself is not put to the host as a
                // question; an End item with UserCancel is sent at once and Cancel is returned.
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
                // Any other failure is sent as a RequestSkip question, and the host's answer
                // decides between Retry, Skip and Cancel.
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

                    // Blocks until the host writes its answer to this task's own queue; the
                    // question carries src = this.queue so the host knows where to reply. Only one
                    // question is outstanding at a time, so the next item read is taken as this
                    // answer.
                    var answer = await queue.Reader.ReadAsync().ConfigureAwait(false);
                    if (answer.skip == AppOp.SkipEnum.Cancel)
                    {
                        // The same question item is reused with op changed to End, so the host
                        // sees the operation, code and result that led to the cancel.
                        question.op = QueueItem.Op.End;
                        await hostQueue.Writer.WriteAsync(question).ConfigureAwait(false);
                        return AppOp.SkipEnum.Cancel;
                    }
                    return answer.skip;
                }
                // A successful download also returns Skip, which ends the retry loop in
                // ProcessPartOperation just like a skipped failure.
                return AppOp.SkipEnum.Skip;
            }
            /// <summary>
            /// Runs one download step, repeating it for as long as the host answers Retry. Returns
            /// false when the export has to stop (cancelled token or a Cancel answer) and true when
            /// the step succeeded or was skipped.
            /// </summary>
            internal async Task<bool> ProcessPartOperation(Func<Task<AppOp.SkipEnum>> operation)
            {
                var skip = AppOp.SkipEnum.Retry;
                while (skip == AppOp.SkipEnum.Retry)
                {
                    // Checked before every attempt, retries included, so a cancel requested while
                    // the host was asking the user stops the loop before another download starts.
                    if (await CheckHostQueueCancelOrCompleteAsync()) 
                        return false;

                    skip = await operation();

                    if (skip == AppOp.SkipEnum.Cancel) 
                        return false;
                }
                return true;
            }
            #endregion

            internal async Task<AppOp.SkipEnum> ProcessCommentsSync()
            {
                // ConfigureAwait is not used here, unlike the other download steps, so this step
                // continues on the captured context.
                var res = await api.SyncCommentsAsync(ctx, m);
                return await ProcessOperationResultAsync(Operation.Code.SyncComments, comment: null, res);
            }
            internal async Task<AppOp.SkipEnum> ProcessSnapshotSmall()
            {
                var (res, _, _, _) = await api.SnapshotDownloadAsync(ctx, pr: null, m, use_small_checkpoint: true)
                    .ConfigureAwait(false);
                return await ProcessOperationResultAsync(Operation.Code.SnapshotSmall, comment: null, res).ConfigureAwait(false);
            }
            internal async Task<AppOp.SkipEnum> ProcessSnapshot()
            {
                var (res, _, _, _) = await api.SnapshotDownloadAsync(ctx, pr: null, m, use_small_checkpoint: false)
                    .ConfigureAwait(false);
                return await ProcessOperationResultAsync(Operation.Code.Snapshot, comment: null, res).ConfigureAwait(false);
            }
            internal async Task<AppOp.SkipEnum> ProcessVisOperations()
            {
                var (res, _) = await api.VisualOperationsDownloadAsync(ctx, data_store: null, m, m.visual_operations).ConfigureAwait(false);
                return await ProcessOperationResultAsync(Operation.Code.VisualOperations, comment: null, res).ConfigureAwait(false);
            }
        }
    }
}
