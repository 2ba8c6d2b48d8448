/*
 * Loads the content of a list of markers and, if a file name is given, exports the loaded ones to
 * that file. For cloud projects with web marker operations enabled, it starts background loads up
 * to a concurrency limit and drives them from one loop that reads their messages from a shared
 * unbounded channel: finished loads, user cancellation, and requests to skip a failed operation.
 * The first failure or cancellation sets the result and cancels a linked token, so no new loads
 * start and the running ones wind down. Loaded markers collect in markers_ok and skipped ones in
 * errMap; the export then uses the rest of the progress range.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

using vim.AppOp;

using amazon.lib;

using ralveto;

namespace vim {
public partial class MarkerAPI {
	#region Load All Markers
	public partial class TaskExportFile {
		async Task<(ResultInfo, List<Marker> next_error)> Do(Context ctx, IProgressReporter pr, List<Marker> markers, IEnvBCF envBCF,
				bool asUpdateBCF, bool LoadFullCache, string file_name, BcfVersionIndex bcfVersionIndex) {
      loadFullCache = LoadFullCache;
			// pq is the share of progress given to loading: 0.75 when a file is exported
			// afterwards, leaving 0.25 for the export.
			var pq = 1f;

			if (!string.IsNullOrEmpty(file_name))
				pq = 0.75f;

			if (!api.IsEnable() || api.CurrentProjectReference() == null)
				return (new ResultInfo(Result.UnexpectedError, null, null), errMarkers());

			// The loop works on a copy of the given list; with null, every loaded marker is used.
			if (markers != null)
				markers = new List<Marker>(markers);
			else
				api.GetAllLoaded(out markers);

      if (markers.Count == 0)
      {
        pr?.Report(new ProgressReporterCmd().SetProgress(1f));
        return (ResultInfo.Ok, errMarkers());
      }


      if (loadFullCache && loadFullCacheSettings == null)
        loadFullCacheSettings = WorkingFolderDB.ReadLoadFullCahceAndGCSettings();

      //===============================================
      ResultInfo res = ResultInfo.Ok;
			if (api.CurrentProjectReference().IsCloudProject()
					&& api.GetWebAPI().MarkerWebOperationEnabled()) 
			{
				// Half the process-wide connection limit, at least 1; a limit of 10 allows 5
				// markers loading at once.
				int req_limit = ServicePointManager.DefaultConnectionLimit / 2;
				if (req_limit < 1)
					req_limit = 1;

				int execute_count = 0;
				int end_count = 0;
				int markers_index = 0;
				bool ending = false;
				Channel<QueueItem> hostQueue = null;
				// Linked to the caller's token, so queueEnd can stop the loads without cancelling
				// the caller's own token.
				var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ctx.CancellationToken);

				Action queueEnd = delegate {
					ending = true;
					cancellationTokenSource.Cancel();
				};

				try {
					Context cctx = ctx;
					cctx.CancellationToken = cancellationTokenSource.Token;
					hostQueue = Channel.CreateUnbounded<QueueItem>();
					// Caller cancellation becomes a UserCancel message, since the loop only wakes
					// on channel reads.
					var regToken = ctx.CancellationToken.Register(
						delegate {
							hostQueue.Writer.TryWrite(new QueueItem() { op = QueueItem.Op.UserCancel });
						}
					);
					try {
						while (true) {
							// Tops up running loads to req_limit; each End message frees one slot.
							// Once ending is set, no new load starts.
							for (; !ending && execute_count < req_limit && markers_index < markers.Count; markers_index++, execute_count++) {
								var m = markers[markers_index];
								Task.Run(() => LoadMarkerContentAsync(cctx, hostQueue, m));
							}

							// The loop leaves only when no started load is still running, so it
							// waits for every End even after a failure.
							if (execute_count == 0)
								break;

							var item_1 = await hostQueue.Reader.ReadAsync().ConfigureAwait(false);

							switch (item_1.op) {
								case QueueItem.Op.End: {
										--execute_count; end_count++;
										// Only the first failure is kept; later results are still
										// counted for progress.
										if (res.IsOk) {
											if (item_1.resInfo.IsOk == false) {
												res = item_1.resInfo;
												queueEnd();
											} else {
												markers_ok.Add(item_1.operation.marker);
											}
										}

										// With pq 0.75, 3 of 12 markers done reports 0.1875.
										pr?.Report(new ProgressReporterCmd().SetProgress(pq * end_count / markers.Count));
										break;
									}
								case QueueItem.Op.UserCancel: {
										if (res.IsOk) {
											res = ResultInfo.UserCancel;
											queueEnd();
										}
										break;
									}
								case QueueItem.Op.RequestSkip: {
										if (!res.IsOk) {
											// flush queue
											item_1.skip = SkipEnum.Cancel;
										} else {
											// An interactive reporter decides per operation;
											// otherwise the fixed rule below applies.
											if (pr is ISkipContentProgressReporter skipContextProgressReporter) {
												item_1.skip = await skipContextProgressReporter.RequestSkipContentAsync(api, item_1.operation, item_1.resInfo).ConfigureAwait(false);
											} else {
												switch (item_1.operation.code) {
													case Operation.Code.SyncComments:
													case Operation.Code.SnapshotSmall:
													case Operation.Code.Snapshot:
													case Operation.Code.VisualOperations:
													case Operation.Code.AttachmentSmall:
													case Operation.Code.Attachment:
													case Operation.Code.CDELink: {
                            // Optional content that is missing or forbidden is skipped; any other
                            // failure cancels the whole run.
                            if (item_1.resInfo.res == Result.MissingObject || item_1.resInfo.res == Result.Forbidden)
                              item_1.skip = SkipEnum.Skip;
                            else
                              item_1.skip = SkipEnum.Cancel;
														break;
													}
													default: {
														item_1.skip = SkipEnum.Cancel;
														break;
													}
												}
											}
											if (item_1.skip == SkipEnum.Skip) {
												// A skipped marker is recorded once per GUID.
												if (!errMap.ContainsKey(item_1.operation.marker.GUID))
													errMap.Add(item_1.operation.marker.GUID, item_1.operation.marker);
											}
											if (item_1.skip == SkipEnum.Cancel && res.IsOk) {
												res = ResultInfo.UserCancel;
												queueEnd();
											}
										}

										// The answer is written back to the channel the request
										// came from, in every branch.
										await item_1.src.Writer.WriteAsync(item_1).ConfigureAwait(false);
										break;
									}
								default: {
										break;
									}
							}
						}
					} finally {
						regToken.Dispose();
					}
				} finally {
					if (cancellationTokenSource != null)
						cancellationTokenSource.Dispose();
				}
			} else
				markers_ok = markers;

			// Export runs only if loading succeeded and at least one marker loaded.
			if (res.IsOk && !string.IsNullOrEmpty(file_name) && markers_ok.Count > 0) {
        ResultInfo res_export = ResultInfo.Ok;
        // With envBCF, a BCF export in the given version; otherwise the plain export.
        if (!string.IsNullOrEmpty(file_name))
          if (envBCF != null)
            res_export = await api.ExportToBCFAsync(ctx, pr?.CreateChild(1f - pq), envBCF, markers_ok, file_name, asUpdateBCF, bcfVersionIndex).ConfigureAwait(false);
          else
            res_export = api.Export(ctx, pr?.CreateChild(1f - pq), markers_ok, file_name);
				// An export failure replaces the Ok result from loading.
				if (res_export.IsOk==false)
          res = res_export;
			}

			pr?.Report(new ProgressReporterCmd().SetProgress(1f));
			return (res, errMarkers());
		}
	}
	#endregion
} // public class MarkerAPI
} // namespace vim
