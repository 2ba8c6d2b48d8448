/*
 * Implements the web-backed marker API. Each entry point first checks connection state, then sends
 * one or more requests through the shared Web helper and returns results through a caller-supplied
 * answer callback. Fetch codes need only the last known connection, while other codes also need
 * the local enable flag and a ready notifier client. Callback paths post answers through
 * MainThreadActions or resume on AsyncUtil.SynchronizationContextUI; gate failures call answer
 * directly on the calling thread. Paged reads issue page requests in parallel or in a chain and
 * merge them into the operation object, detach requests queue through one shared list, and storage
 * blobs pass through temporary files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


using LitJson;

using Newtonsoft.Json;


using Sentry;

using ralveto;

using vim;
using vim.AppOp;

using static vim.SMarkerOperation;
using AppOp = vim.AppOp;

namespace amazon.lib {
/// <summary>
/// Overrides the marker entry points of vim.MarkerAPI.Web. An instance holds only the enable flag
/// and the detach queue; every other value lives in the operation objects and closures of a single
/// call.
/// </summary>
public class MarkerWebAPI:vim.MarkerAPI.Web {
    /// <summary>
    /// Set through MarkerOperationEnable. When false, every code gated by MarkerOperationEnabled
    /// answers ERR_Connection_Failure, while fetch codes gated by MarkerWebOperationEnabled still
    /// run.
    /// </summary>
    private bool markerOperationEnable = true;

    public override void MarkerOperationEnable(bool enable) { this.markerOperationEnable = enable; }

    /// <summary>
    /// All four conditions must hold: the local flag, the last known connection state, an existing
    /// notifier client, and that client reporting ready. A null client short-circuits before
    /// IsReady is read.
    /// </summary>
    public override bool MarkerOperationEnabled() {
        return
            this.markerOperationEnable && Web.LastConnected &&
            Notifier.NetworkBaseClient.Instance != null && Notifier.NetworkBaseClient.Instance.IsReady;
    }

    /// <summary>
    /// Weaker gate used by fetch codes. Only the last known connection state matters, so these
    /// reads still run when the enable flag is off or the notifier is not ready.
    /// </summary>
    public override bool MarkerWebOperationEnabled() { return Web.LastConnected; }

    /// <summary>
    /// Requests the project's workflow settings and deserializes the payload into SCustom. On
    /// request failure the settings stay null and resInfo carries the failure. On a parse
    /// exception, the exception is logged and becomes the returned result. The response object is
    /// disposed by the using block whether parsing succeeds or throws.
    /// </summary>
    public override async Task<(ResultInfo, SCustom)> MarkerWorkflowSettingsAsync(Context ctx, string projectUuid) {
        (ResultInfo resInfo, Web.ResultJson data) = await Web.RequestTryAsync(ctx, Web.Methods.markerWorkflowSettings,
            Web.PROJECT_UUID_TAG, projectUuid).ConfigureAwait(false);

        SCustom customSettings = null;
        if (resInfo.IsOk) {
            try {
                using (data) {
                    customSettings = SMarker.DeserializeJCustom(data.Data);
                }
            }
            catch (Exception e) {
                Log.Write("markerWorkflowSettings.error: " + e);
                resInfo = ResultInfo.FromException(e);
            }
        }

        return (resInfo, customSettings);
    }

    /// <summary>
    /// Awaits the settings request with ConfigureAwait(false), so the work continues off the UI
    /// context. It then switches to the UI synchronization context before calling answer.
    /// </summary>
    private async Task doMarkerWorkflowSettingsAsync(Context ctx, string projectUuid,
        Action<(ResultInfo, SCustom)> answer) {
        (ResultInfo resInfo, SCustom customSettings) =
            await MarkerWorkflowSettingsAsync(ctx, projectUuid).ConfigureAwait(false);

        // Without this switch, answer would run on whichever thread completed the request.
        await AsyncUtil.SynchronizationContextUI;

        // answer is called without a null check, so MarkerWorkflowSettings must be given a
        // callback.
        answer((resInfo, customSettings));
    }

    /// <summary>
    /// Handles the four custom entity codes. The add cases send the whole input list in one request
    /// and expect a JSON array with one element per input, each element carrying result, message
    /// and data. Parsed outputs and per-item results are written to the op in input order. Any
    /// other code gets ERR_JsonParseResponse with an 'Unknown op.code' message. The answer, if
    /// given, runs on the UI context, and its exceptions are logged.
    /// </summary>
    private async Task doCustomAsync(Context ctx, SMarkerOperation op, Action<SMarkerOperation> answer) {
        switch (op.code) {
        // Example: three statuses sent and three elements returned, the second one failing, give
        // results [ok, error, ok] and out_statuses [parsed, empty CustomStatus, parsed]. Indexes
        // keep matching in_statuses.
        case Code.MARKER_CUSTOM_ADD_STATUS: 
        {
            (ResultInfo resInfo, Web.ResultJson data) = await Web.RequestTryAsync(ctx, Web.Methods.customAddStatus,
                Web.PROJECT_UUID_TAG, op.projectUuid, "entities",
                SMarker.SerializeListJStatus(op.in_statuses, op.isEnableRenameCustomGuids)).ConfigureAwait(false);

            if (resInfo.IsOk) {
                try {
                    using (data) {
                        var cnt = data.Data.GetArrayLength();
                        // On a length mismatch, only a log line is written. out_statuses and
                        // results are left unset, and op.result still carries the request's own
                        // result.
                        if (cnt == op.in_statuses.Count) {
                            op.out_statuses = new List<SMarker.CustomStatus>(cnt);
                            op.results = new List<SMarkerOperation.Result>(cnt);

                            for (var i = 0; i < cnt; i++) {
                                var el = data.Data[i];
                                // An element without an integer result counts as a parse failure
                                // for that slot only; the rest of the array is still processed.
                                if (el.TryGetValue("result", out int resCode)) {
                                    // Web.convertResult maps the server's integer code to a Result
                                    // value; the optional message travels with it in ResultInfo.
                                    var res = Web.convertResult(resCode);
                                    el.TryGetValue("message", out string message);
                                    var res_info = new ResultInfo(res, message);
                                    var dataEl = el.GetProperty("data");

                                    op.results.Add(new SMarkerOperation.Result(res_info));
                                    if (res_info.IsOk) {
                                        // Only elements with an OK result are deserialized into
                                        // statuses.
                                        op.out_statuses.Add(SMarker.DeserializeJStatus(dataEl));
                                    }
                                    else {
                                        Log.WriteOnce((int) Log.Code.WEB_Custom, $"error adding custom status: {res_info}");
                                        // A blank placeholder keeps out_statuses the same length
                                        // and order as in_statuses.
                                        op.out_statuses.Add(new SMarker.CustomStatus());
                                    }
                                }
                                else {
                                    op.results.Add(new SMarkerOperation.Result(new ResultInfo(Result.ERR_JsonParseResponse)));
                                    op.out_statuses.Add(new SMarker.CustomStatus());
                                }
                            }
                        }
                        else {
                            Log.Write($"AddStatuses: in/out count mismatch {op.in_statuses.Count}/{cnt}");
                        }
                    }
                }
                catch (Exception e) {
                    Log.Write(e.ToString());
                    // Any exception while walking the array replaces the request's OK with
                    // ERR_JsonParseResponse carrying the exception. Lists filled so far remain on
                    // op.
                    resInfo = new ResultInfo(Result.ERR_JsonParseResponse, null, e);
                }
            }

            // op.result is the outcome of the whole request; per-item outcomes live in op.results.
            op.result = new SMarkerOperation.Result(resInfo);

            break;
        }

        // Same shape as the status case, but for workflows. results and out_workflows stay aligned
        // with in_workflows, and failed items get an empty CustomWorkflow.
        case Code.MARKER_CUSTOM_ADD_WORKFLOW:
        {
            (ResultInfo resInfo, Web.ResultJson data) = await Web.RequestTryAsync(ctx, Web.Methods.customAddWorkflow,
                Web.PROJECT_UUID_TAG, op.projectUuid, "entities",
                SMarker.SerializeListJWorkflow(op.in_workflows, op.isEnableRenameCustomGuids)).ConfigureAwait(false);

            if (resInfo.IsOk) {
                try {
                    using (data) {
                        var cnt = data.Data.GetArrayLength();
                        if (cnt == op.in_workflows.Count) {
                            op.out_workflows = new List<SMarker.CustomWorkflow>(cnt);
                            op.results = new List<SMarkerOperation.Result>(cnt);

                            for (var i = 0; i < cnt; i++) {
                                var el = data.Data[i];
                                if (el.TryGetValue("result", out int resCode)) {
                                    var res = Web.convertResult(resCode);
                                    el.TryGetValue("message", out string message);
                                    var res_info = new ResultInfo(res, message);
                                    var dataEl = el.GetProperty("data");

                                    op.results.Add(new SMarkerOperation.Result(res_info));
                                    if (res_info.IsOk) {
                                        op.out_workflows.Add(SMarker.DeserializeJWorkflow(dataEl));
                                    }
                                    else {
                                        // The log line names the input workflow by index i and
                                        // includes the raw data element and the server message for
                                        // that failed item.
                                        Log.WriteOnce(
                                            $"workflow '{op.in_workflows[i].name}': data: '{dataEl}', message: '{message}'");
                                        op.out_workflows.Add(new SMarker.CustomWorkflow());
                                    }
                                }
                                else {
                                    op.results.Add(new SMarkerOperation.Result(new ResultInfo(Result.ERR_JsonParseResponse)));
                                    op.out_workflows.Add(new SMarker.CustomWorkflow());
                                }
                            }
                        }
                        else {
                            Log.Write($"AddWorkflow: in/out count mismatch {op.in_workflows.Count}/{cnt}");
                        }
                    }
                }
                catch (Exception e) {
                    Log.Write(e.ToString());
                    resInfo = new ResultInfo(Result.ERR_JsonParseResponse, null, e);
                }
            }

            op.result = new SMarkerOperation.Result(resInfo);

            break;
        }

        // Same shape again, this time for types. Failed items get empty CustomType placeholders,
        // so out_types keeps the indexes of in_types.
        case Code.MARKER_CUSTOM_ADD_TYPE: {
            (ResultInfo resInfo, Web.ResultJson data) = await Web.RequestTryAsync(ctx, Web.Methods.customAddType,
                Web.PROJECT_UUID_TAG, op.projectUuid, "entities",
                SMarker.SerializeListJType(op.in_types, op.isEnableRenameCustomGuids)).ConfigureAwait(false);

            if (resInfo.IsOk) {
                try {
                    using (data) {
                        var cnt = data.Data.GetArrayLength();
                        if (cnt == op.in_types.Count) {
                            op.out_types = new List<SMarker.CustomType>(cnt);
                            op.results = new List<SMarkerOperation.Result>(cnt);

                            for (var i = 0; i < cnt; i++) {
                                var el = data.Data[i];
                                if (el.TryGetValue("result", out int resCode)) {
                                    var res = Web.convertResult(resCode);
                                    el.TryGetValue("message", out string message);
                                    var res_info = new ResultInfo(res, message);
                                    var dataEl = el.GetProperty("data");

                                    op.results.Add(new SMarkerOperation.Result(res_info));
                                    if (res_info.IsOk) {
                                        op.out_types.Add(SMarker.DeserializeJType(dataEl));
                                    }
                                    else {
                                        // The failing input type's name comes from in_types at the
                                        // same index, which relies on the array order matching the
                                        // input order.
                                        Log.WriteOnce((int) Log.Code.WEB_Custom,
                                            $"error adding custom type '{op.in_types[i].name}': {res_info}");
                                        op.out_types.Add(new SMarker.CustomType());
                                    }
                                }
                                else {
                                    op.results.Add(new SMarkerOperation.Result(new ResultInfo(Result.ERR_JsonParseResponse)));
                                    op.out_types.Add(new SMarker.CustomType());
                                }
                            }
                        }
                        else {
                            Log.Write($"AddTypes: in/out count mismatch {op.in_types.Count}/{cnt}");
                        }
                    }
                }
                catch (Exception e) {
                    Log.Write(e.ToString());
                    resInfo = new ResultInfo(Result.ERR_JsonParseResponse, null, e);
                }
            }

            op.result = new SMarkerOperation.Result(resInfo);

            break;
        }

        // Sends one type identifier and its replacement identifier, with the status replacement
        // map as an empty JSON array. The response data is a single type object parsed into
        // out_type, not an array.
        case Code.MARKER_CUSTOM_DELETE_TYPE: {
            (ResultInfo resInfo, Web.ResultJson data) = await Web.RequestTryAsync(ctx, Web.Methods.customDeleteType,
                    Web.PROJECT_UUID_TAG, op.projectUuid, Web.PROJECT_ID_TAG, op.delete_type_uuid, "newStatusUuid",
                    op.replacement_type_uuid, "statusReplacementMap", "[]")
                .ConfigureAwait(false);

            if (resInfo.IsOk) {
                try {
                    using (data) {
                        op.out_type = SMarker.DeserializeJType(data.Data);
                    }
                }
                catch (Exception e) {
                    Log.Write(e.ToString());
                    resInfo = new ResultInfo(Result.ERR_JsonParseResponse, null, e);
                }
            }

            op.result = new SMarkerOperation.Result(resInfo);

            break;
        }

        default: {
            // Unrecognised codes still reach the answer below with this error.
            op.result = new SMarkerOperation.Result(new ResultInfo(Result.ERR_JsonParseResponse, "Unknown op.code"));

            break;
        }
        }

        // Exceptions thrown by answer are logged, so they do not fault this task, which
        // MarkerOperationExec starts without awaiting.
        if (answer != null) {
            await AsyncUtil.SynchronizationContextUI;

            try {
                answer(op);
            }
            catch (Exception e) {
                Log.Write(e.ToString());
            }
        }
    }

    /// <summary>
    /// Incremental marker sync since request_op.synchronized. It first lists changed marker ids and
    /// the server's new sync stamp, then lists deleted markers and reports them as tombstones. It
    /// then fetches the remaining changed markers in batches of 100 ids; each batch is paged and
    /// runs through a bounded queue. Each partial result goes out through progressAnswer as its own
    /// operation. The last answer carries the overall result, the new stamp, sync_complete and
    /// sync_progress 1; the early-failure answers carry sync_complete without a new stamp.
    /// </summary>
    private async Task doGetChangesAsync(Context ctx, SMarkerOperation request_op, Action<SMarkerOperation> answer) {
        // allPages and completePages are shared between progressAnswer and the batch tasks;
        // progress is completePages divided by allPages.
        int allPages = 0;
        int completePages = 0;
        // commonResult stays OK until the first batch failure is stored under the semaphore below.
        ResultInfo commonResult = ResultInfo.Ok;

        // Stamps each progress op with MARKER_GET_ALL_CHANGES and the request's project reference,
        // switches to the UI context and calls answer. When updateCompletePages is set and
        // allPages is known, one batch is counted as finished first, so with 3 batches the calls
        // report 0.33, 0.67 and 1.0. Exceptions from answer are logged.
        async Task progressAnswer(SMarkerOperation progress_op, bool updateCompletePages = false) {
            if (answer == null)
                return;

            await AsyncUtil.SynchronizationContextUI;

            try {
                progress_op.code = Code.MARKER_GET_ALL_CHANGES;
                progress_op.projectReference = request_op.projectReference;
                // allPages is still 0 while tombstones are reported, so those progress calls leave
                // sync_progress untouched.
                if (updateCompletePages && allPages != 0) {
                    completePages++;
                    progress_op.sync_progress = completePages / (float) allPages;
                }

                answer(progress_op);
            }
            catch (Exception e) {
                Log.Write(e.ToString());
            }
        }

        // Queue width for batch page requests: 4 during background sync, 10 otherwise.
        int PAGES_CONCURENT = request_op.sync_background ? 4 : 10;

        var synchronized = request_op.synchronized;
        // new_synchronized starts as the caller's stamp and is replaced once the first listing
        // answers.
        var new_synchronized = synchronized;

        var updatedIds = new List<int>();
        var deletedUuids = new List<string>();
        // deletedSet removes duplicate deleted ids and later keeps deleted ids out of the fetch
        // batches.
        var deletedSet = new HashSet<int>();

        allPages = completePages = 0;

        // An empty stamp, or one that does not parse with the invariant culture, is replaced by a
        // fixed early date string. The parsed value itself is unused; the parse only checks the
        // format.
        if (string.IsNullOrEmpty(synchronized)) {
            synchronized = "2000-01-01 00:00:00";
        }
        else {
            try {
                var dt = DateTime.Parse(synchronized, DateTimeFormatInfo.InvariantInfo);
            }
            catch {
                synchronized = "2000-01-01 00:00:00";
            }
        }

        (ResultInfo resInfo, JsonData data) = await Web.RequestTry(ctx, Web.Methods.markerFilterAll,
            Web.PROJECT_UUID_TAG, request_op.projectUuid,
            "synchronized", synchronized,
            "reportSort[0][field]", "unread",
            "reportSort[0][direction]", "asc",
            "reportSort[1][field]", "created",
            "reportSort[1][direction]", "desc",
            "reportSort[2][field]", "created",
            "reportSort[2][direction]", "desc").ConfigureAwait(false);
        // If the id listing fails, the sync ends with one answer that has the error and
        // sync_complete, with no new stamp and no markers.
        if (!resInfo.IsOk) {
            await progressAnswer(new SMarkerOperation {
                result = new SMarkerOperation.Result(resInfo),
                sync_complete = true
            });

            return;
        }

        // Without a server stamp, the stamp used for this query is returned, so the next sync
        // starts from the same point.
        if (!data.TryGetValue("synchronized", out new_synchronized)) new_synchronized = synchronized;

        JsonData entities = null;
        // Only ids are taken here; marker contents come from the batch requests below. A missing
        // or empty entities array leaves updatedIds empty and skips the fetch phase.
        if (data.TryGetValue("entities", out entities) && entities.IsArray && entities.Count > 0) {
            var len = entities.Count;
            for (var i = 0; i < len; i++) {
                var entity = entities[i];
                int id;
                if (entity.TryGetValue("id", out id)) updatedIds.Add(id);
            }
        }

        (resInfo, data) = await Web.RequestTry(ctx, Web.Methods.markerFilterAllDeleted,
            Web.PROJECT_UUID_TAG, request_op.projectUuid, "synchronized", synchronized).ConfigureAwait(false);
        // The deleted listing uses the same stamp; its failure ends the sync the same way as the
        // first one.
        if (!resInfo.IsOk) {
            await progressAnswer(new SMarkerOperation {
                result = new SMarkerOperation.Result(resInfo),
                sync_complete = true
            });

            return;
        }

        if (data.TryGetValue("entities", out entities) && entities.IsArray && entities.Count > 0) {
            var len = entities.Count;
            for (var i = 0; i < len; i++) {
                var entity = entities[i];
                string uuid;
                int id;
                // An entry needs both uuid and id. For a repeated id, the first uuid seen is kept
                // and later ones are ignored.
                if (entity.TryGetValue("uuid", out uuid) &&
                    entity.TryGetValue("id", out id)) {
                    if (!deletedSet.Contains(id)) {
                        deletedSet.Add(id);
                        deletedUuids.Add(uuid);
                    }
                }
            }
        }

        // Deleted markers are sent as bare SMarker objects with only guid and deleted_at set to
        // the current UTC time. After update_GUID, any entry whose GUID is still Guid.Empty is
        // dropped.
        if (deletedUuids.Count > 0) {
            var deleted_markers = new List<SMarker>(deletedUuids.Count);
            foreach (var deleted_uuid in deletedUuids) {
                var sm = new SMarker {
                    guid = deleted_uuid,
                    deleted_at = DateTime.UtcNow
                };
                sm.update_GUID();
                if (sm.GUID != Guid.Empty) {
                    deleted_markers.Add(sm);
                }
            }

            // Tombstones go out in one progress answer before any updated markers, and without
            // advancing the page counter.
            if (deleted_markers.Count > 0) {
                await progressAnswer(new SMarkerOperation {
                    result = new SMarkerOperation.Result(ResultInfo.Ok),
                    out_markers = deleted_markers
                });
            }
        }

        commonResult = ResultInfo.Ok;
        // Fetch phase, skipped entirely when the first listing returned no ids.
        if (updatedIds.Count > 0) {
            // The caller's token is kept because ctx.CancellationToken is replaced by a linked
            // token below. At the end it tells a caller cancel apart from a cancel caused by a
            // failed batch.
            var cancellationTokenOrigin = ctx.CancellationToken;
            // The semaphore guards the hand-off of the first error into commonResult; the linked
            // source lets one failing batch cancel all the others.
            using (var semaphore = new SemaphoreSlim(1))
            using (var cancellationTokenSource =
                   CancellationTokenSource.CreateLinkedTokenSource(ctx.CancellationToken)) {
                // Replacing the token on ctx makes every queue wait and request that uses ctx
                // observe both the batch cancel and the caller's cancel.
                ctx.CancellationToken = cancellationTokenSource.Token;

                // AppOpQueue caps how many page requests run at once across all batches, at
                // PAGES_CONCURENT.
                var queue = new AppOpQueue("MarkersGetChanges", PAGES_CONCURENT);
                var tasks = new List<Task>();

                var lists = new List<List<int>>();
                {
                    // Splits the surviving ids into lists of at most 100. For example, 250 ids
                    // with one of them deleted become lists of 100, 100 and 49.
                    var list = new List<int>();
                    foreach (var id in updatedIds) {
                        if (!deletedSet.Contains(id)) {
                            list.Add(id);
                            if (list.Count >= 100) {
                                lists.Add(list);
                                list = new List<int>();
                            }
                        }
                    }

                    if (list.Count > 0) lists.Add(list);
                }

                // Set before any task starts, so every progress fraction uses the final batch
                // count.
                allPages = lists.Count;

                foreach (var _pageIds in lists) {
                    var pageIds = _pageIds;
                    // Each batch runs on the thread pool and captures its own pageIds list.
                    tasks.Add(Task.Run(async () => {
                        // A batch started after a failure or a caller cancel exits before making
                        // any request.
                        if (ctx.CancellationToken.IsCancellationRequested)
                            return;

                        // The parameter layout is fixed. Index 5 holds the page number and is
                        // overwritten before each request; the id filter values follow from index
                        // 10 as indexed name/value pairs.
                        var prms = new List<string>
                        {
                            Web.PROJECT_UUID_TAG, request_op.projectUuid,
                            "synchronized", synchronized,
                            "page", "0",
                            "alwaysFiltersDTO[0][expr]", "1",
                            "alwaysFiltersDTO[0][type]", "id"
                        };
                        for (var i = 0; i < pageIds.Count; i++) {
                            prms.Add(String.Format("alwaysFiltersDTO[0][value][{0}]", i));
                            prms.Add(pageIds[i].ToString());
                        }

                        // A batch starts by assuming one page and adopts the server's pages count
                        // after each successful response.
                        var page = 0;
                        var pages = 1;
                        while (page < pages) {
                            // Each page waits for a queue slot; a null slot ends the batch without
                            // recording an error.
                            var queueSlot = await queue
                                .StartAsync(ctx.CancellationToken, ctx, true)
                                .ConfigureAwait(false);
                            if (queueSlot == null)
                                return;

                            // Disposing the slot frees it for the next page of any batch.
                            using (queueSlot) {

                                // Reuses the same list for every page, so only the page value
                                // changes between requests.
                                prms[5] = page.ToString();

                                (ResultInfo pageResInfo, JsonData pageData) = await Web.RequestTry(ctx, Web.Methods.markerFilter, prms.ToArray())
                                    .ConfigureAwait(false);

                                // page is advanced before the progress call, so page == pages
                                // marks the batch's last page and counts one batch as complete.
                                if (pageResInfo.IsOk) {
                                    page++;

                                    // A missing pages field keeps the previous count; with the
                                    // initial value of 1, the batch stops after one page.
                                    if (pageData.TryGetValue("pages", out int newPages)) {
                                        pages = newPages;
                                    }

                                    List<SMarker> out_markers;
                                    JsonData pageEntities;
                                    if (pageData.TryGetValue("data", out pageEntities) && pageEntities.IsArray &&
                                        pageEntities.Count > 0) {
                                        // A parse failure on a page becomes this batch's error and
                                        // takes the error path below.
                                        try {
                                            out_markers = SMarker.ListFromJson(pageEntities);
                                            await progressAnswer(
                                                new SMarkerOperation {
                                                    result = new SMarkerOperation.Result(ResultInfo.Ok),
                                                    out_markers = out_markers
                                                },
                                                page == pages);
                                        }
                                        catch (Exception e) {
                                            Log.Write(e.ToString());
                                            pageResInfo = new ResultInfo(Result.ERR_JsonParseResponse, ex: e);
                                        }
                                    }
                                }

                                // Error path: only the first failing batch stores its result in
                                // commonResult and cancels the linked source, which ends the queue
                                // waits and requests of the other batches. The check is repeated
                                // under the semaphore, so two batches failing together store a
                                // single result.
                                if (!pageResInfo.IsOk) {
                                    if (commonResult.IsOk) {
                                        try {
                                            // If the wait is cancelled because another batch
                                            // already failed, this batch just returns.
                                            await semaphore.WaitAsync(ctx.CancellationToken).ConfigureAwait(false);
                                        }
                                        catch {
                                            return;
                                        }

                                        try {
                                            if (commonResult.IsOk) {
                                                commonResult = pageResInfo;
                                                cancellationTokenSource.Cancel();
                                            }

                                            return;
                                        }
                                        finally {
                                            semaphore.Release();
                                        }
                                    }

                                    // Reached when commonResult already holds an error; this batch
                                    // stops without touching it.
                                    return;
                                }
                            }
                        }
                    }));
                }

                // Every batch ends by finishing its pages, returning on error, or returning on
                // cancel.
                await Task.WhenAll(tasks).ConfigureAwait(false);

                // A caller cancel with no batch error is reported as ERR_Cancel; a batch error
                // keeps its own result.
                if (commonResult.IsOk && cancellationTokenOrigin.IsCancellationRequested) {
                    commonResult = new ResultInfo(Result.ERR_Cancel);
                }
            }
        }

        // Final answer, sent on every path that reaches this point, including a caller cancel. It
        // carries the result, the new stamp, sync_complete and full progress.
        await progressAnswer(new SMarkerOperation {
            result = new SMarkerOperation.Result(commonResult),
            synchronized = new_synchronized,
            sync_complete = true,
            sync_progress = 1
        });
    }

    /// <summary>
    /// Fetches a marker's comments one page at a time. Each response appends its comments to
    /// op.out_comments and, if pages remain, sends the next request from inside the callback. The
    /// page count comes from the first response; when it is missing or zero, the first response
    /// ends the loop. Example: pages 3 gives requests for pages 0, 1 and 2, then a single answer.
    /// Every request sends the same offset, from_last_order_comments.
    /// </summary>
    private void doGetComments(
        Context ctx,
        SMarkerOperation op,
        Action<SMarkerOperation> answer) {
        var pages = 0;
        var page = 0;

        // Declared first because request and response call each other through these captured
        // variables.
        Action<ResultInfo, JsonData, bool> response = null;
        var request = new Action(() => {
            Web.RequestTry(ctx, Web.Methods.markerCommentList,
                response,
                Web.MARKER_ID_TAG, op.in_marker.guid,
                "project_id", op.projectReference.BucketName,
                "offset", op.from_last_order_comments.ToString(),
                "page", page.ToString());
        });

        response = (resInfo, jdata, CompletedSynchronously) => {
            // Cancel is checked only on successful pages; it stops the chain between pages and
            // answers with ERR_Cancel.
            if (resInfo.IsOk && ctx.CancellationToken.IsCancellationRequested) {
                resInfo = new ResultInfo(Result.ERR_Cancel);
            }

            // Any failure answers with what has been collected so far and stops the chain, so no
            // further page is requested.
            if (resInfo.res != Result.OK) {
                if (answer != null) {
                    op.result = new SMarkerOperation.Result(resInfo);
                    MainThreadActions.Add(() => { answer(op); });
                }

                return;
            }

            // Only page 0 sets the page count; later responses keep it.
            if (page == 0) {
                jdata.TryGetValue("pages", out pages);
            }

            JsonData data;
            if (jdata.TryGetValue("data", out data) && data.IsArray && data.Count > 0) {
                try {
                    var list = SMarker.CommentsFromJson(data);
                    // If out_comments is already set before the first page, that page's comments
                    // are appended to it as well.
                    if (op.out_comments == null) {
                        op.out_comments = list;
                    }
                    else {
                        foreach (var item in list)
                            op.out_comments.Add(item);
                    }
                }
                catch (Exception e) {
                    Log.Write(e.ToString());
                    if (answer != null) {
                        op.result = new SMarkerOperation.Result(new ResultInfo(Result.ERR_JsonParseResponse, e.Message));
                        MainThreadActions.Add(() => { answer(op); });
                    }

                    return;
                }
            }

            // page advances even when a page had no data array, so an empty page does not stall
            // the chain.
            page++;
            if (page >= pages) {
                if (answer != null) {
                    MainThreadActions.Add(() => { answer(op); });
                }
            }
            else {
                request();
            }
        };

        request();
    }

    /// <summary>
    /// A queued detach request and the callback that answers it.
    /// </summary>
    private struct ProcoreItem {
        public SMarkerOperation op;
        public Action<SMarkerOperation> answer;
    }

    /// <summary>
    /// FIFO of detach requests. The head is the one in flight and stays in the list until it
    /// completes; the list is accessed under its own lock.
    /// </summary>
    private LinkedList<ProcoreItem> procoreList = new LinkedList<ProcoreItem>();

    /// <summary>
    /// Called when the head finishes. Through MainThreadActions it drops the head and starts the
    /// next item, if there is one.
    /// </summary>
    private void procoreOpExecEned() {
        MainThreadActions.Add(1, () => {
            lock (procoreList) {
                procoreList.RemoveFirst();
                // The lock is released before procoreOpExec runs, which takes it again to read the
                // new head.
                if (procoreList.Count == 0) return;
            }

            procoreOpExec();
        });
    }

    /// <summary>
    /// Runs the current head. A marker with a procore value gets a markerDetachProcore request and
    /// answers with its result; any other marker completes at once and keeps the op.result it came
    /// with. Completion is signalled before the answer is posted, so the next item may start before
    /// this answer runs.
    /// </summary>
    private void procoreOpExec() {
        ProcoreItem pi = new ProcoreItem();
        lock (procoreList) {
            // Only reads the head; removal happens in procoreOpExecEned after the request
            // finishes.
            pi = procoreList.First.Value;
        }

        var op = pi.op;
        var answer = pi.answer;

        if (op.in_marker.procore != null) {
            Web.RequestTry(Web.Methods.markerDetachProcore, (resInfo, data, unused) => {
                    procoreOpExecEned();

                    if (answer != null) {
                        op.result = new SMarkerOperation.Result(resInfo);
                        MainThreadActions.Add(() => { answer(op); });
                    }
                }, Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                Web.MARKER_ID_TAG, op.in_marker.guid);
        }
        else {
            procoreOpExecEned();

            if (answer != null) {
                MainThreadActions.Add(() => { answer(op); });
            }
        }
    }

    /// <summary>
    /// Enqueues the op and starts it only if the queue was empty; otherwise the running item's
    /// completion reaches this one in turn. Example: three ops queued quickly run one after
    /// another, each started by the previous one's completion.
    /// </summary>
    private void procoreOpExec(SMarkerOperation op, Action<SMarkerOperation> answer) {
        ProcoreItem pi = new ProcoreItem {
            op = op,
            answer = answer
        };

        lock (procoreList) {
            procoreList.AddLast(pi);
            // More than one entry means a request is already in flight and will start this item
            // later.
            if (procoreList.Count > 1) return;
        }

        procoreOpExec();
    }

    /// <summary>
    /// Starts the settings fetch without awaiting it; the result arrives only through answer on the
    /// UI context.
    /// </summary>
    public override void MarkerWorkflowSettings(Context ctx, string projectUuid, Action<(ResultInfo, SCustom)> answer) {
        doMarkerWorkflowSettingsAsync(ctx: ctx, projectUuid: projectUuid, answer: answer);
    }

    /// <summary>
    /// Dispatches a marker operation by code. Fetch codes need only the connection state; every
    /// other code needs MarkerOperationEnabled. When the gate fails, answer is called at once on
    /// the calling thread with ERR_Connection_Failure. Otherwise the request is sent, and its
    /// callback posts answer through MainThreadActions. Exceptions thrown while building a request
    /// are caught at the end and answered the same way.
    /// </summary>
    public override void MarkerOperationExec(Context ctx, SMarkerOperation op, Action<SMarkerOperation> answer) {
        // opEnabled ends up true when the gate fails.
        bool opEnabled = false;
        switch (op.code) {
        case Code.MARKER_GET_ALL_CHANGES:
        case Code.MARKER_GET_COMMENTS:
        case Code.MARKER_GET: {
            opEnabled = !MarkerWebOperationEnabled();
            break;
        }

        default: {
            opEnabled = !MarkerOperationEnabled();
            break;
        }
        }

        if (opEnabled) {
            if (answer != null) {
                op.result = new SMarkerOperation.Result(new ResultInfo(Result.ERR_Connection_Failure));
                answer(op);
            }

            return;
        }

        // Reset before dispatch, so paths that answer without a request of their own report OK
        // unless they set something else.
        op.result = new SMarkerOperation.Result(ResultInfo.Ok);
        try {
            List<Web.MultipartFormDataItem> formDataItems = null;

            switch (op.code) {
            case Code.MARKER_CUSTOM_ADD_STATUS:
            case Code.MARKER_CUSTOM_ADD_WORKFLOW:
            case Code.MARKER_CUSTOM_ADD_TYPE:
            case Code.MARKER_CUSTOM_DELETE_TYPE: {
                // The custom codes run on a task that is not awaited. Their answer is
                // delivered from doCustomAsync on the UI context.
                _ = doCustomAsync(ctx, op, answer);
                break;
            }

            // Adds or replaces a marker in one multipart request. When the snapshot has an
            // original data path, that file is sent as the 'preview' part.
            case Code.MARKER_ADD: {
                if (op.in_marker.snapshot != null && !string.IsNullOrEmpty(op.in_marker.snapshot.data_path_original)) {
                    formDataItems = new List<Web.MultipartFormDataItem>();

                    var formDataItem = new Web.MultipartFormDataItem();
                    formDataItem.name = "preview";
                    formDataItem.filename = op.in_marker.snapshot.filename;
                    formDataItem.content_type = op.in_marker.snapshot.data_mime_type;
                    formDataItem.content_file_path = op.in_marker.snapshot.data_path_original;

                    formDataItems.Add(formDataItem);
                }

                // Parameters are alternating names and values; the request is built from this list
                // in order.
                var prmsList = new List<string> {
                    "project_id", op.projectReference.BucketName,
                    "uuid", op.in_marker.guid,
                    "id", op.in_marker.id.ToString()
                };
                // oldIssueAuthor is sent only for a marker that already has a nonzero id and a
                // non-empty author.
                if (op.in_marker.id != 0 && !string.IsNullOrEmpty(op.in_marker.author)) {
                    prmsList.Add("oldIssueAuthor");
                    prmsList.Add(op.in_marker.author);
                }

                // A clash reference adds its test GUID as clashTestUuid.
                if (op.in_marker.rclash != null) {
                    prmsList.Add("clashTestUuid");
                    prmsList.Add(op.in_marker.rclash.testGUID.ToString());
                }
                prmsList.Add("version");
                prmsList.Add(op.in_marker.version.ToString());
                prmsList.Add("fields");
                // The second argument to ToJson is true here and false in the sync case; the other
                // two come from the op.
                prmsList.Add(SMarker.ToJson(op.in_marker, true, op.isOnline, op.import));
                prmsList.Add("operationType");
                prmsList.Add(((int) op.origin_src).ToString());
                Web.RequestTry(ctx, Web.Methods.markerAdd,
                    formDataItems,
                    (resInfo, data, _) => {
                        // Success needs both an OK result and a body. A parse failure becomes a
                        // result through RevisionControl.ProcessAsyncExceptionInfo, and the answer
                        // is still posted.
                        if (resInfo.res == Result.OK && data != null) {
                            try {
                                op.out_marker = SMarker.FromJson(data);
                            }
                            catch (Exception e) {
                                resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                            }
                        }

                        if (answer != null) {
                            op.result = new SMarkerOperation.Result(resInfo);
                            MainThreadActions.Add(() => { answer(op); });
                        }
                    },
                    prmsList.ToArray());
                break;
            }

            case Code.MARKER_SYNC: {
                // With this bit of uploading_fields set, the sync becomes a queued detach step
                // instead of a markerSync request.
                if ((op.uploading_fields & 67108864UL) != 0) {
                    procoreOpExec(op, answer);
                }
                else {
                    // Otherwise the snapshot is attached the same way as for MARKER_ADD.
                    if (op.in_marker.snapshot != null &&
                        !string.IsNullOrEmpty(op.in_marker.snapshot.data_path_original)) {
                        formDataItems = new List<Web.MultipartFormDataItem>();

                        var formDataItem = new Web.MultipartFormDataItem();
                        formDataItem.name = "preview";
                        formDataItem.filename = op.in_marker.snapshot.filename;
                        formDataItem.content_type = op.in_marker.snapshot.data_mime_type;
                        formDataItem.content_file_path = op.in_marker.snapshot.data_path_original;

                        formDataItems.Add(formDataItem);
                    }

                    Web.RequestTry(ctx, Web.Methods.markerSync,
                        formDataItems,
                        (resInfo, data, _) => {
                            if (resInfo.res == Result.OK && data != null) {
                                try {
                                    op.out_marker = SMarker.FromJson(data);
                                    // The returned marker keeps the local version number, not the
                                    // one parsed from the response.
                                    if (op.in_marker != null) op.out_marker.version = op.in_marker.version;
                                }
                                catch (Exception e) {
                                    resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                                }
                            }

                            if (answer != null) {
                                op.result = new SMarkerOperation.Result(resInfo);
                                MainThreadActions.Add(() => { answer(op); });
                            }
                        },
                        Web.MARKER_ID_TAG, op.in_marker.guid,
                        "project_id", op.projectReference.BucketName,
                        "fields", SMarker.ToJson(op.in_marker, false, op.isOnline, op.import),
                        "clashSync", op.clash_sync ? "1" : "0",
                        "rClashSync", op.rclash_sync ? "1" : "0",
                        "operationType", ((int) op.origin_src).ToString());
                }

                break;
            }

            // Fetches one marker by uuid; the parsed marker lands in out_marker.
            case Code.MARKER_GET: {
                Web.RequestTry(ctx, Web.Methods.markerGet,
                    (resInfo, data, _) => {
                        if (resInfo.res == Result.OK && data != null) {
                            try {
                                op.out_marker = SMarker.FromJson(data);
                            }
                            catch (Exception e) {
                                resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                            }
                        }

                        if (answer != null) {
                            op.result = new SMarkerOperation.Result(resInfo);
                            MainThreadActions.Add(() => { answer(op); });
                        }
                    },
                    Web.MARKER_ID_TAG, op.in_marker.guid,
                    "project_id", op.projectReference.BucketName);
                break;
            }

            case Code.MARKER_DELETE: {
                // Only the result is passed back; the response body is ignored.
                Web.RequestTry(ctx, Web.Methods.markerDelete,
                    (resInfo, data, _) => {
                        if (answer != null) {
                            op.result = new SMarkerOperation.Result(resInfo);
                            MainThreadActions.Add(() => { answer(op); });
                        }
                    },
                    Web.MARKER_ID_TAG, op.in_marker.guid,
                    "project_id", op.projectReference.BucketName);
                break;
            }

            // Sends a batch of comments for one marker. Comments of type SNAPSHOT or FILE_DATA
            // each add a multipart file part named 'file_' followed by the comment guid.
            case Code.MARKER_ADD_COMMENT: {
                // has_clashes becomes true as soon as any comment carries a file; without one,
                // formDataItems stays null.
                var has_clashes = false;
                foreach (var item in op.in_comments) {
                    if (item.type == SMarker.Comment.CommentType.SNAPSHOT ||
                        item.type == SMarker.Comment.CommentType.FILE_DATA) {
                        has_clashes = true;
                        break;
                    }
                }

                if (has_clashes) {
                    formDataItems = new List<Web.MultipartFormDataItem>();
                    foreach (var item in op.in_comments) {
                        if (item.type == SMarker.Comment.CommentType.SNAPSHOT ||
                            item.type == SMarker.Comment.CommentType.FILE_DATA) {
                            var formDataItem = new Web.MultipartFormDataItem {
                                name = "file_" + item.guid,
                                filename = item.filename,
                                content_type = item.mime_type,
                                content_file_path = item.data_path_original
                            };

                            formDataItems.Add(formDataItem);
                        }
                    }
                }

                Web.RequestTry(ctx, Web.Methods.markerCommentAdd,
                    formDataItems,
                    (resInfo, data, _) => {
                        if (resInfo.res == Result.OK && data != null) {
                            try {
                                // Every input slot starts as ERR_JsonParseResponse, so inputs the
                                // server does not mention stay failed. A non-OK element overwrites
                                // every slot with its error; an element whose data matches an
                                // input GUID then sets that slot. Example: inputs A, B and C with
                                // OK elements for A and C leave B failed. Element order matters,
                                // because a failing element overwrites slots set by earlier ones.
                                if (data.IsArray && op.in_comments != null) {
                                    var cnt = op.in_comments.Count;
                                    var cnt_r = data.Count;
                                    op.out_comments = new List<SMarker.Comment>(cnt);
                                    op.results = new List<SMarkerOperation.Result>(cnt);

                                    for (var i = 0; i < cnt; i++) {
                                        op.results.Add(new SMarkerOperation.Result(new ResultInfo(Result.ERR_JsonParseResponse)));
                                    }

                                    for (var i = 0; i < cnt_r; i++) {
                                        var el = data[i];

                                        int res;
                                        if (el.TryGetValue("result", out res)) {
                                            var r = Web.convertResult(res);
                                            string message;
                                            el.TryGetValue("message", out message);
                                            var res_info = new ResultInfo(r, message);

                                            if (r != Result.OK) {
                                                for (var j = 0; j < cnt; j++) {
                                                    op.results[j] = new SMarkerOperation.Result(res_info);
                                                }
                                            }

                                            JsonData comment;
                                            if (el.TryGetValue("data", out comment)) {
                                                var add = SMarker.CommentFromJson(comment);
                                                for (var j = 0; j < cnt; j++) {
                                                    // Matches by GUID rather than by position, so the
                                                    // response array may come in any order.
                                                    if (op.in_comments[j].GUID == add.GUID) {
                                                        op.results[j] = new SMarkerOperation.Result(res_info);
                                                        if (res_info.IsOk) {
                                                            op.out_comments.Add(add);
                                                        }
                                                        else if (res_info.res == Result.ERR_EmptyVersionChange) {
                                                            if (op.out_empty_diffs == null) {
                                                                op.out_empty_diffs = new List<SMarker.Comment>();
                                                            }

                                                            op.out_empty_diffs.Add(add);
                                                        }
                                                        else {
                                                            Log.Write($"AddComment.ERROR: {JsonMapper.ToJson(comment)}");
                                                        }

                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception e) {
                                resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                            }
                        }

                        if (answer != null) {
                            op.result = new SMarkerOperation.Result(resInfo);
                            MainThreadActions.Add(() => { answer(op); });
                        }
                    },
                    "project_id", op.projectReference.BucketName,
                    "issue_uuid", op.in_marker.guid,
                    "comments", SMarker.ToJson(op.in_comments, op.isOnline, op.import),
                    "operationType", ((int) op.origin_src).ToString());
                break;
            }

            case Code.MARKER_READ: {
                // Marks the marker as read; only the result is passed back.
                Web.RequestTry(ctx, Web.Methods.markerRead,
                    (resInfo, data, _) => {
                        if (answer != null) {
                            op.result = new SMarkerOperation.Result(resInfo);
                            MainThreadActions.Add(() => { answer(op); });
                        }
                    },
                    Web.MARKER_ID_TAG, op.in_marker.guid,
                    "project_id", op.projectReference.BucketName);
                break;
            }

            case Code.MARKER_READ_COMMENTS: {
                // Sends the number of read comments taken from comments_readed.
                Web.RequestTry(ctx, Web.Methods.markerReadComments,
                    (resInfo, data, _) => {
                        if (answer != null) {
                            op.result = new SMarkerOperation.Result(resInfo);
                            MainThreadActions.Add(() => { answer(op); });
                        }
                    },
                    Web.MARKER_ID_TAG, op.in_marker.guid,
                    "project_id", op.projectReference.BucketName,
                    "count", op.comments_readed.ToString());
                break;
            }

            // Starts without awaiting; this code answers several times with progress ops before
            // the final one.
            case Code.MARKER_GET_ALL_CHANGES: {
                doGetChangesAsync(ctx, op, answer);
                break;
            }

            // A chained paged fetch that answers once.
            case Code.MARKER_GET_COMMENTS: {
                doGetComments(ctx, op, answer);
                break;
            }

            // All tags are sent as a single JSON array.
            case Code.PROJECT_ADD_MARKER_TAGS: {
                Web.RequestTry(ctx, Web.Methods.projectAddMarkerTags,
                    (resInfo, data, _) => {
                        if (answer != null) {
                            op.result = new SMarkerOperation.Result(resInfo);
                            MainThreadActions.Add(() => { answer(op); });
                        }
                    },
                    Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                    "tags", JsonMapper.ToJson(op.tags));
                break;
            }

            // Renames only the first entry of op.tags to new_tag.
            case Code.PROJECT_EDIT_MARKER_TAGS: {
                Web.RequestTry(ctx, Web.Methods.projectEditMarkerTags,
                    (resInfo, data, _) => {
                        if (answer != null) {
                            op.result = new SMarkerOperation.Result(resInfo);
                            MainThreadActions.Add(() => { answer(op); });
                        }
                    },
                    Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                    "old", op.tags[0],
                    "new", op.new_tag);
                break;
            }

            // Each tag becomes its own 'old[]' pair; new_tag, when set, is sent as 'new'.
            case Code.PROJECT_DEL_MARKER_TAGS: {
                var prms = new List<string> {
                    Web.PROJECT_ID_TAG, op.projectReference.BucketName
                };
                foreach (var tag in op.tags) {
                    prms.Add("old[]");
                    prms.Add(tag);
                }

                if (!String.IsNullOrEmpty(op.new_tag)) {
                    prms.Add("new");
                    prms.Add(op.new_tag);
                }

                Web.RequestTry(ctx, Web.Methods.projectDelMarkerTags,
                    (resInfo, data, _) => {
                        if (answer != null) {
                            op.result = new SMarkerOperation.Result(resInfo);
                            MainThreadActions.Add(() => { answer(op); });
                        }
                    },
                    prms.ToArray());

                break;
            }

            // Uploads a local file to project storage at 'markers/' followed by local_file_path,
            // using a presigned upload URL. Only a ClouderProject supports this; any other project
            // fails with the 'Project is local' message. Example: local_file_path 'a/b.png' gives
            // the cloud path 'markers/a/b.png'.
            case Code.LIB_SAVE_FILE: {
                var project = op.project as ClouderProject;
                if (project == null) {
                    op.result = new SMarkerOperation.Result(new ResultInfo(Result.ERR_JsonParseResponse, "Project is local"));
                    if (answer != null) {
                        MainThreadActions.Add(() => { answer(op); });
                    }

                    return;
                }

                var localFilePath = op.full_file_path;
                var cloudFilePath = "markers/" + op.local_file_path;
                var presignedUploadUrl = project.getPresignedUrl(true, cloudFilePath, 120);
                // An empty URL fails the op before any upload starts.
                if (String.IsNullOrEmpty(presignedUploadUrl)) {
                    op.result = new SMarkerOperation.Result(new ResultInfo(Result.ERR_JsonParseResponse, "Error get presigned url"));
                    if (answer != null) {
                        MainThreadActions.Add(() => { answer(op); });
                    }

                    return;
                }

                // The answer gets the upload result; the response headers are ignored.
                Web.UploadFileTry(presignedUploadUrl, localFilePath, -1,
                    (resUpload, headers, completedSynchronously) => {
                        if (answer != null) {
                            op.result = new SMarkerOperation.Result(resUpload);
                            MainThreadActions.Add(() => {
                                answer(op);
                            });
                        }
                    });

                break;
            }

            default: {
                break;
            }
            }
        }
        catch (Exception e) {
            op.result = new SMarkerOperation.Result(RevisionControl.ProcessAsyncExceptionInfo(e));
            if (answer != null) {
                MainThreadActions.Add(() => {
                    answer(op);
                });
            }
        }
    }

    /// <summary>
    /// Uses the same gate pattern as MarkerOperationExec, with GET_ALL as the only fetch code. One
    /// response handler serves all codes: GET_ALL reads the preset list and the base64 order, the
    /// edit codes read the returned preset list, and REORDER reads only the order. These requests
    /// are sent without ctx.
    /// </summary>
    public override void FilterPresetsOperationExec(MarkerFilterPresetOperation op,
        Action<ResultInfo, MarkerFilterPresetOperation> answer) {
        bool opEnabled = false;
        switch (op.code) {
        case MarkerFilterPresetOperation.Code.GET_ALL: {
            opEnabled = !MarkerWebOperationEnabled();
            break;
        }

        default: {
            opEnabled = !MarkerOperationEnabled();
            break;
        }
        }

        if (opEnabled) {
            if (answer != null) {
                // A gate failure answers synchronously, not through MainThreadActions.
                answer(new ResultInfo(Result.ERR_Connection_Failure), op);
            }

            return;
        }

        var response = new Action<ResultInfo, JsonData, bool>((resInfo, data, CompletedSynchronously) => {
            if (resInfo.res == Result.OK && data != null) {
                try {
                    JsonData jdata;
                    string case_order;

                    switch (op.code) {
                    case MarkerFilterPresetOperation.Code.GET_ALL: {
                        if (data.TryGetValue("entities", out jdata)) {
                            op.out_presets = MarkerFilterPreset.ListFromJson(jdata);
                        }

                        // The order arrives as a base64 string. A null decode leaves out_orders
                        // unchanged.
                        if (data.TryGetValue("order", out case_order)) {
                            var order = MarkerFilterPresetsOrder.FromBase64String(case_order);
                            if (order != null) {
                                op.out_orders = order.Items;
                            }
                        }

                        break;
                    }

                    case MarkerFilterPresetOperation.Code.ADD:
                    case MarkerFilterPresetOperation.Code.EDIT:
                    case MarkerFilterPresetOperation.Code.VISIBILITY:
                    case MarkerFilterPresetOperation.Code.DELETE: {
                        if (data.TryGetValue("entities", out jdata)) {
                            op.out_presets = MarkerFilterPreset.ListFromJson(jdata);
                        }

                        break;
                    }

                    case MarkerFilterPresetOperation.Code.REORDER: {
                        if (data.TryGetValue("order", out case_order)) {
                            var order = MarkerFilterPresetsOrder.FromBase64String(case_order);
                            if (order != null) {
                                op.out_orders = order.Items;
                            }
                        }

                        break;
                    }
                    }
                }
                catch (Exception e) {
                    // A parse exception becomes the result; answer still receives op with whatever
                    // was filled in.
                    resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                }
            }

            if (answer != null) {
                MainThreadActions.Add(() => { answer(resInfo, op); });
            }
        });

        try {
            switch (op.code) {
            case MarkerFilterPresetOperation.Code.GET_ALL: {
                Web.RequestTry(Web.Methods.markerFilterPresetGetAll, response,
                    Web.PROJECT_ID_TAG, op.projectReference.BucketName);
                break;
            }

            case MarkerFilterPresetOperation.Code.ADD:
                Web.RequestTry(Web.Methods.markerFilterPresetAdd, response,
                    Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                    "entities", MarkerFilterPreset.ListToJson(op.in_presets));
                break;

            case MarkerFilterPresetOperation.Code.EDIT:
                Web.RequestTry(Web.Methods.markerFilterPresetEdit, response,
                    Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                    "entities", MarkerFilterPreset.ListToJson(op.in_presets));
                break;

            case MarkerFilterPresetOperation.Code.VISIBILITY:
                Web.RequestTry(Web.Methods.markerFilterPresetVisibility, response,
                    Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                    "entities", MarkerFilterPreset.ListToJson(op.in_presets));
                break;

            case MarkerFilterPresetOperation.Code.DELETE:
                Web.RequestTry(Web.Methods.markerFilterPresetDelete, response,
                    Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                    "entities", MarkerFilterPreset.ListToJson(op.in_presets));
                break;

            case MarkerFilterPresetOperation.Code.REORDER: {
                // The new order is encoded the same way it is decoded when read back.
                var order = new MarkerFilterPresetsOrder { Items = op.in_orders };
                Web.RequestTry(Web.Methods.markerFilterPresetReorder, response,
                    Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                    "order", order.ToBase64String());
                break;
            }
            }
        }
        catch (Exception e) {
            // Only exceptions thrown while building the request reach here; request failures
            // arrive in response.
            var resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
            if (answer != null) {
                MainThreadActions.Add(() => { answer(resInfo, op); });
            }
        }
    }

    /// <summary>
    /// Fetches all marker presets in parallel pages. The page size is taken as the number of
    /// presets on page 0, so all_pages is count divided by that size, rounded up. Example: count 45
    /// with 20 presets on page 0 gives 45 / 20 = 2, remainder 5, so 3 pages, and pages 1 and 2 are
    /// requested together. Each later response answers with a step op holding the presets collected
    /// since the last step. The response that brings complete_pages up to all_pages gives the final
    /// answer with sync_complete set.
    /// </summary>
    private void doPresetsGetAll(Context ctx, MarkerPresetOperation op, Action<ResultInfo, MarkerPresetOperation> answer) {
        op.sync_complete = false;

        int all_pages = 0;
        int complete_pages = 0;
        var result = ResultInfo.Ok;

        // doAnswer(true) clears answer, so only one final answer is ever sent. doAnswer(false)
        // moves op.out_presets into a new step op and resets it, so each preset is delivered
        // exactly once.
        Action<bool> doAnswer = (complete) => {
            var ans = answer;
            if (complete) {
                answer = null;
                if (ans != null) {
                    op.sync_complete = true;
                    MainThreadActions.Add(() => { ans(result, op); });
                }
            }
            else if (ans != null) {
                var step_op = new MarkerPresetOperation
                {
                    code = op.code,
                    projectReference = op.projectReference,
                    out_presets = op.out_presets,
                    sync_complete = false
                };
                op.out_presets = null;
                
                MainThreadActions.Add(() => { ans(result, step_op); });
            }
        };

        Action<int, ResultInfo, JsonData, bool> response = null;
        // Each page request passes its page number to response, which is assigned below.
        var request = new Action<int>((int page) => {
            Web.RequestTry(ctx, Web.Methods.markerPresetGetAll,
                (resInfo, jdata, CompletedSynchronously) => {
                    response(page, resInfo, jdata, CompletedSynchronously);
                },
                Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                "page", page.ToString());
        });

        response = (page, resInfo, jdata, CompletedSynchronously) => {
            // The lock on op serializes the counters and the list merges across page responses.
            lock (op) {
                JsonData data;
                var complete = complete_pages++;
                // A failed page keeps the first error. If page 0 fails, or the last outstanding
                // page fails, the final answer is sent; otherwise handling continues with this
                // response.
                if (resInfo.res != Result.OK) {
                    if (result.IsOk) {
                        result = resInfo;
                    }

                    if (page == 0 || complete_pages == all_pages) {
                        doAnswer(true);
                        return;
                    }
                }

                List<MarkerPreset> out_presets = null;
                if (jdata.TryGetValue("entities", out data) && data.IsArray && data.Count > 0) {
                    try {
                        bool out_exist_errors;
                        out_presets = MarkerPreset.ListFromJson(data, out out_exist_errors);
                        if (op.out_presets == null) {
                            op.out_presets = out_presets;
                        }
                        else {
                            foreach (var item in out_presets) {
                                op.out_presets.Add(item);
                            }
                        }
                    }
                    catch (Exception e) {
                        Log.Write(e.ToString());
                        if (result.IsOk) {
                            result = new ResultInfo(Result.ERR_JsonParseResponse, ex: e);
                        }

                        if (page == 0 || complete_pages == all_pages) {
                            doAnswer(true);
                            return;
                        }
                    }
                }

                // On page 0, a missing count or no presets gives a single page. With more pages,
                // the remaining requests are sent and page 0 does not answer; its presets stay in
                // op.out_presets for the next answer.
                if (page == 0) {
                    int count = 0;
                    all_pages = 1;
                    if (jdata.TryGetValue("count", out count)) {
                        int all_count = out_presets == null ? 0 : out_presets.Count;
                        if (all_count > 0) {
                            all_pages = count / all_count;
                            if ((count % all_count) > 0) all_pages++;
                        }
                    }
                    if (all_pages > 1) {
                        for (var i = 1; i < all_pages; i++) {
                            request(i);
                        }

                        return;
                    }
                }

                // Intermediate pages send step answers; the page that completes the count sends
                // the final one.
                if (complete_pages >= all_pages) {
                    doAnswer(true);
                }
                else {
                    doAnswer(false);
                }
            }
        };

        request(0);
    }

    /// <summary>
    /// GET goes through the paged doPresetsGetAll. ADD, EDIT and DELETE parse the returned preset
    /// list along with its exist_errors flag. This variant passes ctx to its requests.
    /// </summary>
    public override void PresetsOperationExec(Context ctx, MarkerPresetOperation op,
        Action<ResultInfo, MarkerPresetOperation> answer) {
        bool opEnabled = false;
        switch (op.code) {
        case MarkerPresetOperation.Code.GET: {
            opEnabled = !MarkerWebOperationEnabled();
            break;
        }

        default: {
            opEnabled = !MarkerOperationEnabled();
            break;
        }
        }

        if (opEnabled) {
            if (answer != null) {
                answer(new ResultInfo(Result.ERR_Connection_Failure), op);
            }

            return;
        }

        var response = new Action<ResultInfo, JsonData, bool>((resInfo, data, CompletedSynchronously) => {
            if (resInfo.res == Result.OK && data != null) {
                try {
                    switch (op.code) {
                    case MarkerPresetOperation.Code.ADD:
                    case MarkerPresetOperation.Code.EDIT:
                    case MarkerPresetOperation.Code.DELETE: {
                        bool exist_errors;
                        op.out_presets = MarkerPreset.ListFromJson(data, out exist_errors);
                        op.exist_errors = exist_errors;
                        break;
                    }
                    }
                }
                catch (Exception e) {
                    resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                }
            }

            if (answer != null) {
                MainThreadActions.Add(() => { answer(resInfo, op); });
            }
        });

        try {
            switch (op.code) {
            case MarkerPresetOperation.Code.GET: {
                // The paged helper receives answer directly and never uses response.
                doPresetsGetAll(ctx, op, answer);
                break;
            }

            case MarkerPresetOperation.Code.ADD:
                Web.RequestTry(ctx, Web.Methods.markerPresetAdd, response,
                    Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                    "entities", MarkerPreset.ListToJson(op.in_presets));
                break;

            case MarkerPresetOperation.Code.EDIT:
                Web.RequestTry(ctx, Web.Methods.markerPresetEdit, response,
                    Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                    "entities", MarkerPreset.ListToJson(op.in_presets));
                break;

            case MarkerPresetOperation.Code.DELETE:
                Web.RequestTry(ctx, Web.Methods.markerPresetDelete, response,
                    Web.PROJECT_ID_TAG, op.projectReference.BucketName,
                    "entities", MarkerPreset.ListToJson(op.in_presets, true));
                break;
            }
        }
        catch (Exception e) {
            var resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
            if (answer != null) {
                MainThreadActions.Add(() => { answer(resInfo, op); });
            }
        }
    }

    /// <summary>
    /// Follows the paged pattern of doPresetsGetAll, but takes the page count from limit and total
    /// on page 0. Example: total 25 with limit 10 gives 25 / 10 = 2, remainder 5, so 3 pages;
    /// missing or non-positive values give one page. Requests are keyed by the project UUID and
    /// sent without ctx.
    /// </summary>
    private void doSearchSetsGetAll(MarkerSearchSetOperation op, Action<ResultInfo, MarkerSearchSetOperation> answer) {
        op.sync_complete = false;

        int all_pages = 0;
        int complete_pages = 0;
        var result = ResultInfo.Ok;

        Action<bool> doAnswer = (complete) => {
            var ans = answer;
            if (complete) {
                answer = null;
                if (ans != null) {
                    op.sync_complete = true;
                    MainThreadActions.Add(() => { ans(result, op); });
                }
            }
            else if (ans != null) {
                MarkerSearchSetOperation step_op = new MarkerSearchSetOperation
                {
                    code = op.code,
                    projectReference = op.projectReference,
                    projectUUID = op.projectUUID,
                    out_sets = op.out_sets,
                    sync_complete = false
                };
                // Clearing out_sets makes each set reach the caller in exactly one step or final
                // answer.
                op.out_sets = null;

                MainThreadActions.Add(() => { ans(result, step_op); });
            }
        };

        Action<int, ResultInfo, JsonData, bool> response = null;
        var request = new Action<int>((page) => {
            Web.RequestTry(Web.Methods.markerSearchSetGetAll,
                (resInfo, jdata, CompletedSynchronously) => {
                    response(page, resInfo, jdata, CompletedSynchronously);
                },
                Web.PROJECT_UUID_TAG, op.projectUUID,
                "page", page.ToString());
        });

        response = (page, resInfo, jdata, CompletedSynchronously) => {
            lock (op) {
                JsonData data;
                var complete = complete_pages++;
                if (resInfo.res != Result.OK) {
                    if (result.IsOk) {
                        result = resInfo;
                    }

                    // Before page 0 has answered, all_pages is 0, so only the page 0 check can end
                    // the fetch early.
                    if (page == 0 || complete_pages == all_pages) {
                        doAnswer(true);
                        return;
                    }
                }

                if (jdata.TryGetValue("entities", out data) && data.IsArray && data.Count > 0) {
                    try {
                        bool exist_errors;
                        List<MarkerSearchSet> out_sets = MarkerSearchSet.ListFromJson(data, out exist_errors);
                        if (op.out_sets == null) {
                            op.out_sets = out_sets;
                        }
                        else {
                            foreach (var item in out_sets) {
                                op.out_sets.Add(item);
                            }
                        }
                    }
                    catch (Exception e) {
                        Log.Write(e.ToString());
                        if (result.IsOk) {
                            result = new ResultInfo(Result.ERR_JsonParseResponse, ex: e);
                        }

                        if (page == 0 || complete_pages == all_pages) {
                            doAnswer(true);
                            return;
                        }
                    }
                }

                if (page == 0) {
                    int limit, total;
                    all_pages = 1;
                    if (jdata.TryGetValue("limit", out limit) && jdata.TryGetValue("total", out total) && limit > 0 && total > 0) {
                        all_pages = total / limit;
                        if ((total % limit) != 0) all_pages++;
                    }
                    if (all_pages > 1) {
                        for (var i = 1; i < all_pages; i++) {
                            request(i);
                        }

                        return;
                    }
                }

                if (complete_pages >= all_pages) {
                    doAnswer(true);
                }
                else {
                    doAnswer(false);
                }
            }
        };

        request(0);
    }

    /// <summary>
    /// GET uses the paged helper. EDIT also sends the first set's guid under MARKER_ID_TAG, and
    /// DELETE sends only the guids as a JSON array.
    /// </summary>
    public override void SearchSetsOperationExec(MarkerSearchSetOperation op,
        Action<ResultInfo, MarkerSearchSetOperation> answer) {
        bool opEnabled = false;
        switch (op.code) {
        case MarkerSearchSetOperation.Code.GET: {
            opEnabled = !MarkerWebOperationEnabled();
            break;
        }

        default: {
            opEnabled = !MarkerOperationEnabled();
            break;
        }
        }

        if (opEnabled) {
            if (answer != null) {
                answer(new ResultInfo(Result.ERR_Connection_Failure), op);
            }

            return;
        }

        var response = new Action<ResultInfo, JsonData, bool>((resInfo, data, CompletedSynchronously) => {
            if (resInfo.res == Result.OK && data != null) {
                try {
                    switch (op.code) {
                    case MarkerSearchSetOperation.Code.ADD:
                    case MarkerSearchSetOperation.Code.EDIT:
                    case MarkerSearchSetOperation.Code.DELETE: {
                        bool exist_errors;
                        // The returned list and its exist_errors flag replace out_sets for every
                        // edit code.
                        op.out_sets = MarkerSearchSet.ListFromJson(data, out exist_errors);
                        op.exist_errors = exist_errors;
                        break;
                    }
                    }
                }
                catch (Exception e) {
                    resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                }
            }

            if (answer != null) {
                MainThreadActions.Add(() => { answer(resInfo, op); });
            }
        });

        try {
            switch (op.code) {
            case MarkerSearchSetOperation.Code.GET: {
                doSearchSetsGetAll(op, answer);
                break;
            }

            case MarkerSearchSetOperation.Code.ADD:
                Web.RequestTry(Web.Methods.markerSearchSetAdd, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID, 
                    "entities", MarkerSearchSet.ListToJson(op.in_sets, false));
                break;

            case MarkerSearchSetOperation.Code.EDIT:
                Web.RequestTry(Web.Methods.markerSearchSetEdit, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID, Web.MARKER_ID_TAG, op.in_sets[0].guid,
                    "entities", MarkerSearchSet.ListToJson(op.in_sets, false));
                break;

            case MarkerSearchSetOperation.Code.DELETE:
                List<string> uuids = new List<string>();
                foreach (var item in op.in_sets) {
                    uuids.Add(item.guid);
                }
                Web.RequestTry(Web.Methods.markerSearchSetDelete, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID,
                    "uuids", JsonMapper.ToJson(uuids));
                break;
            }
        }
        catch (Exception e) {
            var resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
            if (answer != null) {
                MainThreadActions.Add(() => { answer(resInfo, op); });
            }
        }
    }

    /// <summary>
    /// Writes the bytes to a temporary file, uploads it with Web.UploadProjectStorageAsync, and
    /// deletes the file in finally, ignoring delete errors. The work runs inside Task.Run with
    /// CancellationToken.None, and any exception becomes the returned result.
    /// </summary>
    public override async Task<ResultInfo> UploadProjectStorageAsync(Project _project, string cloud_path,
        byte[] storage) {
        ResultInfo resInfo = await Task.Run(async () => {
            var resultInfo = ResultInfo.Ok;
            string file_name = null;

            try {
                file_name = ralveto.Utils.GetTempFileName();

                System.IO.File.WriteAllBytes(file_name, storage);
                ResultInfo upload_resInfo = await Web.UploadProjectStorageAsync(CancellationToken.None, _project,
                    file_name, cloud_path);
                resultInfo = upload_resInfo;
            }
            catch (Exception e) {
                resultInfo = ResultInfo.FromException(e);
                Log.Write(e.ToString());
            }
            finally {
                // The check skips deletion when the temp name was never created.
                if (!String.IsNullOrEmpty(file_name)) {
                    try {
                        System.IO.File.Delete(file_name);
                    }
                    catch { }
                }
            }

            return resultInfo;
        });

        return resInfo;
    }

    /// <summary>
    /// Mirror of the upload: downloads into a temporary file and reads it into storage only when
    /// the download succeeded. The file is always deleted afterwards, with delete errors ignored.
    /// On failure, storage stays unset and result carries the error.
    /// </summary>
    public override async Task<DownloadProjectStorageResult> DownloadProjectStorageAsync(
        Project _project, string cloud_path, CancellationToken cancellationToken) {
        DownloadProjectStorageResult task = await Task.Run(async () => {
            var result = new DownloadProjectStorageResult();

            string file_name = null;
            try {
                file_name = ralveto.Utils.GetTempFileName();

                ResultInfo download_resInfo = await Web.DownloadProjectStorageAsync(cancellationToken, _project,
                    cloud_path, file_name);
                result.result = download_resInfo;
                if (result.result.IsOk) {
                    result.storage = System.IO.File.ReadAllBytes(file_name);
                }
            }
            catch (Exception e) {
                result.result = ResultInfo.FromException(e);
                Log.Write(e.ToString());
            }
            finally {
                if (!String.IsNullOrEmpty(file_name)) {
                    try {
                        System.IO.File.Delete(file_name);
                    }
                    catch { }
                }
            }

            return result;
        });

        return task;
    }

    /// <summary>
    /// Same pattern as FilterPresetsOperationExec, keyed by project UUID. GET_ALL reads the
    /// favorites and the base64 order, the edit codes read the favorites list, REORDER reads the
    /// order, and DELETE sends only guids.
    /// </summary>
    public override void FavoriteAttribsOperationExec(FavoriteAttribOperation op,
        Action<ResultInfo, FavoriteAttribOperation> answer) {
        bool opEnabled = false;
        switch (op.code) {
        case FavoriteAttribOperation.Code.GET_ALL: {
            opEnabled = !MarkerWebOperationEnabled();
            break;
        }

        default: {
            opEnabled = !MarkerOperationEnabled();
            break;
        }
        }

        if (opEnabled) {
            if (answer != null) {
                answer(new ResultInfo(Result.ERR_Connection_Failure), op);
            }

            return;
        }

        var response = new Action<ResultInfo, JsonData, bool>((resInfo, data, CompletedSynchronously) => {
            if (resInfo.res == Result.OK && data != null) {
                try {
                    JsonData jdata;
                    string case_order;

                    switch (op.code) {
                    case FavoriteAttribOperation.Code.GET_ALL: {
                        if (data.TryGetValue("entities", out jdata)) {
                            op.out_favorites = FavoriteAttrib.ListFromJson(jdata);
                        }

                        if (data.TryGetValue("order", out case_order)) {
                            var order = FavoriteAttribOrder.FromBase64String(case_order);
                            if (order != null) {
                                op.out_orders = order.Items;
                            }
                        }

                        break;
                    }

                    case FavoriteAttribOperation.Code.ADD:
                    case FavoriteAttribOperation.Code.EDIT:
                    case FavoriteAttribOperation.Code.VISIBILITY:
                    case FavoriteAttribOperation.Code.DELETE: {
                        if (data.TryGetValue("entities", out jdata)) {
                            op.out_favorites = FavoriteAttrib.ListFromJson(jdata);
                        }

                        break;
                    }

                    case FavoriteAttribOperation.Code.REORDER: {
                        if (data.TryGetValue("order", out case_order)) {
                            var order = FavoriteAttribOrder.FromBase64String(case_order);
                            if (order != null) {
                                op.out_orders = order.Items;
                            }
                        }

                        break;
                    }
                    }
                }
                catch (Exception e) {
                    resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                }
            }

            if (answer != null) {
                MainThreadActions.Add(() => { answer(resInfo, op); });
            }
        });

        try {
            switch (op.code) {
            case FavoriteAttribOperation.Code.GET_ALL: {
                Web.RequestTry(Web.Methods.favoriteAttribsGetAll, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID);
                break;
            }

            case FavoriteAttribOperation.Code.ADD:
                Web.RequestTry(Web.Methods.favoriteAttribsAdd, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID,
                    "entities", FavoriteAttrib.ListToJson(op.in_favorites));
                break;

            case FavoriteAttribOperation.Code.EDIT:
                Web.RequestTry(Web.Methods.favoriteAttribsEdit, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID,
                    "entities", FavoriteAttrib.ListToJson(op.in_favorites));
                break;

            case FavoriteAttribOperation.Code.VISIBILITY:
                Web.RequestTry(Web.Methods.favoriteAttribsVisibility, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID,
                    "entities", FavoriteAttrib.ListToJson(op.in_favorites));
                break;

            case FavoriteAttribOperation.Code.DELETE:
                List<string> uuids = new List<string>();
                foreach (var item in op.in_favorites) {
                    uuids.Add(item.guid);
                }
                Web.RequestTry(Web.Methods.favoriteAttribsDelete, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID,
                    "uuids", JsonMapper.ToJson(uuids));
                break;

            case FavoriteAttribOperation.Code.REORDER: {
                var order = new FavoriteAttribOrder { Items = op.in_orders };
                Web.RequestTry(Web.Methods.favoriteAttribsReorder, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID,
                    "order", order.ToBase64String());
                break;
            }
            }
        }
        catch (Exception e) {
            var resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
            if (answer != null) {
                MainThreadActions.Add(() => { answer(resInfo, op); });
            }
        }
    }

    /// <summary>
    /// Same pattern again for link presets. There is no VISIBILITY code, and DELETE sends only the
    /// guids as a JSON array.
    /// </summary>
    public override void LinkPresetsOperationExec(LinkPresetOperation op, Action<ResultInfo, LinkPresetOperation> answer) {
        bool opEnabled = false;
        switch (op.code) {
        case LinkPresetOperation.Code.GET_ALL: {
            opEnabled = !MarkerWebOperationEnabled();
            break;
        }

        default: {
            opEnabled = !MarkerOperationEnabled();
            break;
        }
        }

        if (opEnabled) {
            if (answer != null) {
                answer(new ResultInfo(Result.ERR_Connection_Failure), op);
            }

            return;
        }

        var response = new Action<ResultInfo, JsonData, bool>((resInfo, data, CompletedSynchronously) => {
            if (resInfo.res == Result.OK && data != null) {
                try {
                    JsonData jdata;
                    string case_order;

                    switch (op.code) {
                    case LinkPresetOperation.Code.GET_ALL: {
                        if (data.TryGetValue("entities", out jdata)) {
                            op.out_presets = LinkPreset.ListFromJson(jdata);
                        }

                        if (data.TryGetValue("order", out case_order)) {
                            var order = LinkPresetOrder.FromBase64String(case_order);
                            if (order != null) {
                                op.out_orders = order.Items;
                            }
                        }

                        break;
                    }

                    case LinkPresetOperation.Code.ADD:
                    case LinkPresetOperation.Code.EDIT:
                    case LinkPresetOperation.Code.DELETE: {
                        if (data.TryGetValue("entities", out jdata)) {
                            op.out_presets = LinkPreset.ListFromJson(jdata);
                        }

                        break;
                    }

                    case LinkPresetOperation.Code.REORDER: {
                        if (data.TryGetValue("order", out case_order)) {
                            var order = LinkPresetOrder.FromBase64String(case_order);
                            if (order != null) {
                                op.out_orders = order.Items;
                            }
                        }

                        break;
                    }
                    }
                }
                catch (Exception e) {
                    resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                }
            }

            if (answer != null) {
                MainThreadActions.Add(() => { answer(resInfo, op); });
            }
        });

        try {
            switch (op.code) {
            case LinkPresetOperation.Code.GET_ALL: {
                Web.RequestTry(Web.Methods.linkPresetsGetAll, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID);
                break;
            }

            case LinkPresetOperation.Code.ADD:
                Web.RequestTry(Web.Methods.linkPresetsAdd, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID,
                    "entities", LinkPreset.ListToJson(op.in_presets));
                break;

            case LinkPresetOperation.Code.EDIT:
                Web.RequestTry(Web.Methods.linkPresetsEdit, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID,
                    "entities", LinkPreset.ListToJson(op.in_presets));
                break;

            case LinkPresetOperation.Code.DELETE:
                List<string> uuids = new List<string>();
                foreach (var item in op.in_presets) {
                    uuids.Add(item.guid);
                }
                Web.RequestTry(Web.Methods.linkPresetsDelete, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID,
                    "uuids", JsonMapper.ToJson(uuids));
                break;

            case LinkPresetOperation.Code.REORDER: {
                var order = new LinkPresetOrder { Items = op.in_orders };
                Web.RequestTry(Web.Methods.linkPresetsReorder, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID,
                    "order", order.ToBase64String());
                break;
            }
            }
        }
        catch (Exception e) {
            var resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
            if (answer != null) {
                MainThreadActions.Add(() => { answer(resInfo, op); });
            }
        }
    }

    /// <summary>
    /// Same paged pattern as the other fetches. Page 0 here also carries the base64 set order and
    /// the home set guid, and the page count comes directly from its pages field, defaulting to 1.
    /// exist_out_home_guid records that a home value was present.
    /// </summary>
    private void doAppearSetsGetAll(AppearSetOperation op, Action<ResultInfo, AppearSetOperation> answer) {

        op.sync_complete = false;

        int all_pages = 0;
        int complete_pages = 0;
        var result = ResultInfo.Ok;

        Action<bool> doAnswer = (complete) => {
            var ans = answer;
            if (complete) {
                answer = null;
                if (ans != null) {
                    op.sync_complete = true;
                    MainThreadActions.Add(() => { ans(result, op); });
                }
            }
            else if (ans != null) {
                AppearSetOperation step_op = new AppearSetOperation
                {
                    code = op.code,
                    projectReference = op.projectReference,
                    projectUUID = op.projectUUID,
                    out_sets = op.out_sets,
                    sync_complete = false
                };
                op.out_sets = null;

                MainThreadActions.Add(() => { ans(result, step_op); });
            }
        };

        Action<int, ResultInfo, JsonData, bool> response = null;
        var request = new Action<int>((page) => {
            Web.RequestTry(Web.Methods.appearSetGetAll,
                (resInfo, jdata, CompletedSynchronously) => {
                    response(page, resInfo, jdata, CompletedSynchronously);
                },
                Web.PROJECT_UUID_TAG, op.projectUUID,
                "page", page.ToString());
        });

        response = (page, resInfo, jdata, CompletedSynchronously) => {
            lock (op) {
                JsonData data;
                var complete = complete_pages++;
                if (resInfo.res != Result.OK) {
                    if (result.IsOk) {
                        result = resInfo;
                    }

                    if (page == 0 || complete_pages == all_pages) {
                        doAnswer(true);
                        return;
                    }
                }

                if (jdata.TryGetValue("entities", out data) && data.IsArray && data.Count > 0) {
                    try {
                        bool exist_errors;
                        List<AppearSet> out_sets = AppearSet.ListFromJson(data, out exist_errors);
                        if (op.out_sets == null) {
                            op.out_sets = out_sets;
                        }
                        else {
                            foreach (var item in out_sets) {
                                op.out_sets.Add(item);
                            }
                        }
                    }
                    catch (Exception e) {
                        Log.Write(e.ToString());
                        if (result.IsOk) {
                            result = new ResultInfo(Result.ERR_JsonParseResponse, ex: e);
                        }

                        if (page == 0 || complete_pages == all_pages) {
                            doAnswer(true);
                            return;
                        }
                    }
                }

                if (page == 0) {
                    string case_order;
                    if (jdata.TryGetValue("order", out case_order)) {
                        var order = AppearSetOrder.FromBase64String(case_order);
                        if (order != null) {
                            op.out_orders = order.Items;
                        }
                    }

                    string case_home;
                    if (jdata.TryGetValue("home", out case_home)) {
                        op.out_home_guid = case_home;
                        op.exist_out_home_guid = true;
                    }

                    // TryGetValue writes all_pages directly, so a missing field is reset to 1
                    // here.
                    if (!jdata.TryGetValue("pages", out all_pages))
                        all_pages = 1;
                    if (all_pages > 1) {
                        for (var i = 1; i < all_pages; i++) {
                            request(i);
                        }

                        return;
                    }
                }

                if (complete_pages >= all_pages) {
                    doAnswer(true);
                }
                else {
                    doAnswer(false);
                }
            }
        };

        request(0);
    }

    /// <summary>
    /// The edit codes parse the returned sets. When exist_errors is set, they log the request
    /// payload and the raw response. HOME reads homeUuid back, and a null in_home_guid is sent as
    /// an empty string. Any failed result is logged before answering.
    /// </summary>
    public override void AppearSetsOperationExec(AppearSetOperation op, Action<ResultInfo, AppearSetOperation> answer) {

        bool opEnabled = false;
        switch (op.code) {
        case AppearSetOperation.Code.GET: {
            opEnabled = !MarkerWebOperationEnabled();
            break;
        }

        default: {
            opEnabled = !MarkerOperationEnabled();
            break;
        }
        }

        if (opEnabled) {
            if (answer != null) {
                answer(new ResultInfo(Result.ERR_Connection_Failure), op);
            }

            return;
        }

        var response = new Action<ResultInfo, JsonData, bool>((resInfo, data, CompletedSynchronously) => {
            if (resInfo.res == Result.OK && data != null) {
                try {
                    switch (op.code) {
                    case AppearSetOperation.Code.ADD:
                    case AppearSetOperation.Code.EDIT:
                    case AppearSetOperation.Code.VISIBILITY:
                    case AppearSetOperation.Code.DELETE: {
                        bool exist_errors;
                        op.out_sets = AppearSet.ListFromJson(data, out exist_errors);
                        op.exist_errors = exist_errors;
                        // The logged payload is rebuilt from in_sets, since the original request
                        // string is not kept.
                        if (exist_errors) {
                            Log.Write($"AppearSetsOperationExec {op.code} exist errors");
                            if (op.code == AppearSetOperation.Code.DELETE) {
                                var uuids = new List<string>();
                                foreach (var item in op.in_sets) {
                                    uuids.Add(item.guid);
                                }
                                Log.Write("    uuids: " + JsonMapper.ToJson(uuids));
                            }
                            else {
                                Log.Write("    entities: " + AppearSet.ListToJson(op.in_sets));
                            }
                            Log.Write("    response: " + data.ToJson());
                        }
                        break;
                    }

                    case AppearSetOperation.Code.REORDER: {
                        string case_order;
                        if (data.TryGetValue("order", out case_order)) {
                            var order = AppearSetOrder.FromBase64String(case_order);
                            if (order != null) {
                                op.out_orders = order.Items;
                            }
                        }

                        break;
                    }

                    case AppearSetOperation.Code.HOME: {
                        string case_home;
                        if (data.TryGetValue("homeUuid", out case_home)) {
                            op.out_home_guid = case_home;
                            op.exist_out_home_guid = true;
                        }

                        break;
                    }
                    }
                }
                catch (Exception e) {
                    resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                }
            }

            if (!resInfo.IsOk) {
                Log.Write("AppearSetsOperationExec result: " + resInfo.ToString());
            }

            if (answer != null) {
                MainThreadActions.Add(() => { answer(resInfo, op); });
            }
        });

        try {
            switch (op.code) {
            case AppearSetOperation.Code.GET: {
                doAppearSetsGetAll(op, answer);
                break;
            }

            case AppearSetOperation.Code.ADD:
                Web.RequestTry(Web.Methods.appearSetAdd, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID,
                    "entities", AppearSet.ListToJson(op.in_sets));
                break;

            case AppearSetOperation.Code.EDIT:
                Web.RequestTry(Web.Methods.appearSetEdit, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID, Web.MARKER_ID_TAG, op.in_sets[0].guid,
                    "entities", AppearSet.ListToJson(op.in_sets));
                break;

            case AppearSetOperation.Code.VISIBILITY:
                Web.RequestTry(Web.Methods.appearSetVisibility, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID, Web.MARKER_ID_TAG, op.in_sets[0].guid,
                    "entities", AppearSet.ListToJson(op.in_sets));
                break;

            case AppearSetOperation.Code.DELETE:
                List<string> uuids = new List<string>();
                foreach (var item in op.in_sets) {
                    uuids.Add(item.guid);
                }
                Web.RequestTry(Web.Methods.appearSetDelete, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID,
                    "uuids", JsonMapper.ToJson(uuids));
                break;

            case AppearSetOperation.Code.REORDER: {
                var order = new AppearSetOrder { Items = op.in_orders };
                Web.RequestTry(Web.Methods.appearSetReorder, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID,
                    "order", order.ToBase64String());
                break;
            }

            case AppearSetOperation.Code.HOME: {
                Web.RequestTry(Web.Methods.appearSetHome, response,
                    Web.PROJECT_UUID_TAG, op.projectUUID,
                    "homeUuid", op.in_home_guid == null ? string.Empty : op.in_home_guid);
                break;
            }
            }
        }
        catch (Exception e) {
            var resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
            if (answer != null) {
                MainThreadActions.Add(() => { answer(resInfo, op); });
            }
        }
    }

    /// <summary>
    /// Once connected, passes straight to RevisionControl.Request_ProjectTeam; when offline it
    /// answers at once with an empty team list.
    /// </summary>
    public override void Request_ProjectTeam(ProjectReference projectReference,
        Action<ResultInfo, ProjectReference, List<Project.TeamUser>> answer) {
        if (!MarkerWebOperationEnabled()) {
            if (answer != null) {
                answer(new ResultInfo(Result.ERR_Connection_Failure), projectReference, new List<Project.TeamUser>());
            }

            return;
        }

        RevisionControl.Request_ProjectTeam(projectReference, false, answer);
    }

    /// <summary>
    /// Starts from SPermissions.Default with the current user's email, and PermissionsFromJson
    /// fills that object in place. On a failed request or parse, the caller still gets those
    /// defaults; when offline it gets null.
    /// </summary>
    public override void Request_ProjectPermissions(ProjectReference projectReference,
        Action<ResultInfo, ProjectReference, SPermissions> answer) {
        if (!MarkerWebOperationEnabled()) {
            if (answer != null) {
                answer(new ResultInfo(Result.ERR_Connection_Failure), projectReference, null);
            }

            return;
        }

        var permissions = SPermissions.Default;
        permissions.email = UserInfo.CurrentUserEMail;

        Web.RequestTry(Web.Methods.projectPermissions, (resInfo, data, CompletedSynchronously) => {
                if (resInfo.res == Result.OK && data != null) {
                    try {
                        SMarker.PermissionsFromJson(data, permissions);
                    }
                    catch (Exception e) {
                        resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                    }
                }

                if (answer != null) {
                    MainThreadActions.Add(() => { answer(resInfo, projectReference, permissions); });
                }
            },
            Web.PROJECT_ID_TAG, projectReference.BucketName);
    }

    public override void Request_ProjectTags(ProjectReference projectReference,
        Action<ResultInfo, ProjectReference, List<string>> answer) {
        if (!MarkerWebOperationEnabled()) {
            if (answer != null) {
                answer(new ResultInfo(Result.ERR_Connection_Failure), projectReference, null);
            }

            return;
        }

        // The LitJson response is serialized again and read back as a list of strings. On failure
        // the caller gets an empty list; when offline, null.
        Web.RequestTry(Web.Methods.projectListMarkerTags, (resInfo, data, CompletedSynchronously) => {
                var tags = new List<string>();

                if (resInfo.res == Result.OK && data != null) {
                    try {
                        tags = (List<string>) JsonMapper.ToObject<List<string>>(JsonMapper.ToJson(data));
                    }
                    catch (Exception e) {
                        resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                    }
                }

                if (answer != null) {
                    MainThreadActions.Add(() => { answer(resInfo, projectReference, tags); });
                }
            },
            Web.PROJECT_ID_TAG, projectReference.BucketName);
    }

    /// <summary>
    /// Downloads a URL to outputFileName. For a project not using local storage, a URL containing
    /// '/' plus bucketName plus '/' is treated as a stored object: the part after that segment
    /// becomes the cloud path, and the URL is replaced by a presigned download URL. Example: bucket
    /// 'b1' and '.../b1/markers/a.png' give the cloud path 'markers/a.png'. A URL without that
    /// segment, or ending right after it, is downloaded as given.
    /// </summary>
    public override async Task<ResultInfo> DownloadFileAsync(Context ctx, AppOp.IProgressReporter pr, Project _project,
        string url, string outputFileName) {
        if (!MarkerWebOperationEnabled()) {
            return new ResultInfo(Result.ERR_Connection_Failure);
        }

        if (string.IsNullOrEmpty(url)) {
            return new ResultInfo(Result.ERR_NotArgument);
        }

        var project = _project as ClouderProject;
        if (project == null) {
            return new ResultInfo(Result.ERR_JsonParseResponse, "Project is local");
        }

        if (!project.IsLocalStorage) {
            var marker = "/" + project.Params.bucketName + "/";
            var pos = url.IndexOf(marker);
            if (pos >= 0) {
                if ((pos + marker.Length) < url.Length) {
                    var filePath = url.Substring(pos + marker.Length);
                    var (presigned_resInfo, presigned_url) = await project
                        .getPresignedUrlAsync(ctx, false, filePath, 120).ConfigureAwait(false);
                    if (!presigned_resInfo.IsOk)
                        return presigned_resInfo;
                    url = presigned_url;
                }
            }
        }

        // The second value returned by the download is ignored; only its result is passed on.
        var (resDownload, _) = await Web.DownloadFileTryAsync(ctx, pr, url, outputFileName).ConfigureAwait(false);
        return resDownload;
    }

    /// <summary>
    /// Like DownloadFileAsync, but takes the cloud path directly, so a presigned URL is always
    /// requested. Both paths must be non-empty.
    /// </summary>
    public override async Task<ResultInfo> DownloadProjectFileAsync(Context ctx, AppOp.IProgressReporter pr,
        Project _project, string cloudFilePath, string outputFileName) {
        if (!MarkerWebOperationEnabled()) {
            return new ResultInfo(Result.ERR_Connection_Failure);
        }

        if (string.IsNullOrEmpty(cloudFilePath) || string.IsNullOrEmpty(outputFileName)) {
            return new ResultInfo(Result.ERR_NotArgument);
        }

        var project = _project as ClouderProject;
        if (project == null) {
            return new ResultInfo(Result.ERR_JsonParseResponse, "Project is local");
        }

        var (presigned_resInfo, presigned_url) = await project
            .getPresignedUrlAsync(ctx, false, cloudFilePath, 120).ConfigureAwait(false);

        if (!presigned_resInfo.IsOk)
            return presigned_resInfo;

        var (resDownload, _) = await Web.DownloadFileTryAsync(ctx, pr, presigned_url, outputFileName).ConfigureAwait(false);
        return resDownload;
    }

    /// <summary>
    /// Sends markerCreateProcore for the given marker guids; manager is included only when
    /// non-empty. The answer receives procoreLink from the response, read inside the
    /// MainThreadActions callback. The link is null on failure or when absent.
    /// </summary>
    public override void Request_ProcoreCreate(ProjectReference projectReference, string subject, string question,
        string manager,
        List<string> marker_guids, Action<ResultInfo, ProjectReference, string> answer) {
        bool opEnabled = !MarkerOperationEnabled();

        if (opEnabled) {
            if (answer != null) {
                answer(new ResultInfo(Result.ERR_Connection_Failure), projectReference, null);
            }

            return;
        }

        var doAnswer = new Action<ResultInfo, JsonData>((resInfo, data) => {
            if (answer != null) {
                MainThreadActions.Add(() => {
                    string procore_link = null;
                    if (resInfo.IsOk && data != null) {
                        data.TryGetValue("procoreLink", out procore_link);
                    }

                    answer(resInfo, projectReference, procore_link);
                });
            }
        });

        if (string.IsNullOrEmpty(manager)) {
            Web.RequestTry(Web.Methods.markerCreateProcore, (resInfo, data, _) => {
                doAnswer(resInfo, data);
            }, Web.PROJECT_ID_TAG, projectReference.BucketName,
                "subject", subject,
                "question", question,
                "issues", JsonMapper.ToJson(marker_guids));
        }
        else {
            Web.RequestTry(Web.Methods.markerCreateProcore, (resInfo, data, _) => {
                doAnswer(resInfo, data);
            }, Web.PROJECT_ID_TAG, projectReference.BucketName,
                "subject", subject,
                "question", question,
                "manager", manager,
                "issues", JsonMapper.ToJson(marker_guids));
        }
    }

    /// <summary>
    /// Attaches the given marker guids to an existing item by rfi_id. The answer receives
    /// procoreLink the same way as in Request_ProcoreCreate.
    /// </summary>
    public override void Request_ProcoreAttach(ProjectReference projectReference, string rfi_id,
        List<string> marker_guids,
        Action<ResultInfo, ProjectReference, string> answer) {
        bool opEnabled = !MarkerOperationEnabled();

        if (opEnabled) {
            if (answer != null) {
                answer(new ResultInfo(Result.ERR_Connection_Failure), projectReference, null);
            }

            return;
        }

        Web.RequestTry(Web.Methods.markerAttachProcore, (resInfo, data, _) => {
                if (answer != null) {
                    MainThreadActions.Add(() => {
                        string procore_link = null;
                        if (resInfo.IsOk && data != null) {
                            data.TryGetValue("procoreLink", out procore_link);
                        }

                        answer(resInfo, projectReference, procore_link);
                    });
                }
            }, Web.PROJECT_ID_TAG, projectReference.BucketName,
            "rfi", rfi_id,
            "issues", JsonMapper.ToJson(marker_guids));
    }

    /// <summary>
    /// Shapes that Newtonsoft.Json fills from the responses. Nullable ids accept a missing or null
    /// field.
    /// </summary>
    public class RfiManager {
        public long? id;
        public string login;
        public string name;
    }

    /// <summary>
    /// List element filled from the rfiListProcore response.
    /// </summary>
    public class Rfi {
        public long? id;
        public List<string> issueUuids;
        public List<string> attachmentUploadUuids;
        public string subject;
        public string question;
        public long? manager;
        public string number;
    }

    /// <summary>
    /// Flags filled from the getRfiPrmissionsProcore response.
    /// </summary>
    public class RfiPermissions {
        public bool add_response;
        public bool create_draft;
        public bool create_open;
    }

    /// <summary>
    /// Static, so it checks only Web.LastConnected and not the instance enable flag. A null project
    /// reference or an offline state answers synchronously. Otherwise the response is converted
    /// from LitJson text into RfiManager objects inside MainThreadActions. doAnswer logs any
    /// exception thrown by answer.
    /// </summary>
    public static void RequestProcoreManagers(ProjectReference projectReference,
        Action<ProjectReference, ResultInfo, List<RfiManager>> answer) {
        var doAnswer = new Action<ProjectReference, ResultInfo, List<RfiManager>>((prjRef, resInfo, list) => {
            if (answer != null) {
                try {
                    answer(prjRef, resInfo, list);
                }
                catch (Exception e) {
                    Log.Write(e.ToString());
                }
            }
        });

        if (projectReference == null) {
            doAnswer(projectReference, new ResultInfo(Result.ERR_InvalidArgument), null);
            return;
        }

        if (!Web.LastConnected) {
            doAnswer(projectReference, new ResultInfo(Result.ERR_Connection_Failure), null);
            return;
        }


        Web.RequestTry(Web.Methods.rfiManagersProcore, (resInfo, data, _) => {
            MainThreadActions.Add(() => {
                try {
                    if (resInfo.IsOk) {
                        // Serializing the LitJson data again lets Newtonsoft map fields by name
                        // onto the public classes above.
                        var out_data = JsonConvert.DeserializeObject<List<RfiManager>>(JsonMapper.ToJson(data));
                        doAnswer(projectReference, resInfo, out_data);
                    }
                    else {
                        doAnswer(projectReference, resInfo, null);
                    }
                }
                catch (Exception e) {
                    Log.Write(e.ToString());
                    doAnswer(projectReference, new ResultInfo(Result.ERR_JsonParseResponse, e.Message, e), null);
                }
            });
        }, Web.PROJECT_ID_TAG, projectReference.BucketName);
    }

    /// <summary>
    /// Same flow as RequestProcoreManagers, with the filter string passed to the server and a list
    /// of Rfi returned.
    /// </summary>
    public static void RequestProcoreRfiList(ProjectReference projectReference, string filter,
        Action<ProjectReference, ResultInfo, List<Rfi>> answer) {
        var doAnswer = new Action<ProjectReference, ResultInfo, List<Rfi>>((prjRef, resInfo, list) => {
            if (answer != null) {
                try {
                    answer(prjRef, resInfo, list);
                }
                catch (Exception e) {
                    Log.Write(e.ToString());
                }
            }
        });

        if (projectReference == null) {
            doAnswer(projectReference, new ResultInfo(Result.ERR_InvalidArgument), null);
            return;
        }

        if (!Web.LastConnected) {
            doAnswer(projectReference, new ResultInfo(Result.ERR_Connection_Failure), null);
            return;
        }

        Web.RequestTry(Web.Methods.rfiListProcore, (resInfo, data, _) => {
                MainThreadActions.Add(() => {
                    try {
                        if (resInfo.IsOk) {
                            var out_data = JsonConvert.DeserializeObject<List<Rfi>>(JsonMapper.ToJson(data));
                            doAnswer(projectReference, resInfo, out_data);
                        }
                        else {
                            doAnswer(projectReference, resInfo, null);
                        }
                    }
                    catch (Exception e) {
                        Log.Write(e.ToString());
                        doAnswer(projectReference, new ResultInfo(Result.ERR_JsonParseResponse, e.Message, e), null);
                    }
                });
            }, Web.PROJECT_ID_TAG, projectReference.BucketName,
            "filter", filter);
    }

    /// <summary>
    /// Same flow again, returning a single RfiPermissions object, or null on failure.
    /// </summary>
    public static void RequestProcoreRfiPermissions(ProjectReference projectReference,
        Action<ProjectReference, ResultInfo, RfiPermissions> answer) {
        var doAnswer = new Action<ProjectReference, ResultInfo, RfiPermissions>((prjRef, resInfo, permisisons) => {
            if (answer != null) {
                try {
                    answer(prjRef, resInfo, permisisons);
                }
                catch (Exception e) {
                    Log.Write(e.ToString());
                }
            }
        });

        if (projectReference == null) {
            doAnswer(projectReference, new ResultInfo(Result.ERR_InvalidArgument), null);
            return;
        }

        if (!Web.LastConnected) {
            doAnswer(projectReference, new ResultInfo(Result.ERR_Connection_Failure), null);
            return;
        }

        Web.RequestTry(Web.Methods.getRfiPrmissionsProcore, (resInfo, data, _) => {
                MainThreadActions.Add(() => {
                    try {
                        if (resInfo.IsOk) {
                            var out_data = JsonConvert.DeserializeObject<RfiPermissions>(JsonMapper.ToJson(data));
                            doAnswer(projectReference, resInfo, out_data);
                        }
                        else {
                            doAnswer(projectReference, resInfo, null);
                        }
                    }
                    catch (Exception e) {
                        Log.Write(e.ToString());
                        doAnswer(projectReference, new ResultInfo(Result.ERR_JsonParseResponse, e.Message, e), null);
                    }
                });
            }, Web.PROJECT_ID_TAG, projectReference.BucketName);
    }

    /// <summary>
    /// Passes the listener straight to Web.AddBackgroundListener.
    /// </summary>
    public override void AddWebBackgroundListener(Func<bool> listener) {
        Web.AddBackgroundListener(listener);
    }


    /// <summary>
    /// Reports the Web helper's upload size limit unchanged.
    /// </summary>
    public override int MAX_UPLOAD_SIZE() {
        return Web.MAX_UPLOAD_SIZE;
    }
}
}
