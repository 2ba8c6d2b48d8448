/*
 * Client stubs that turn typed upload, sync and export calls into byte-level requests through
 * app.rpc.requestTAsync and decode the reply bytes into typed results. Each method serializes its
 * argument (or sends null for a null argument) along with a fixed 64-bit constant, the target,
 * context and progress reporter. Only a non-null reply body is deserialized. The two
 * export-request methods also send an async sequence of data packs as a byte stream. The RPC
 * status is returned together with the decoded value.
 */
namespace DorviLin;

using System;
using System.Collections.Generic;
using Enumerable = System.Linq.Enumerable;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Data;
using ralveto;
using vim;
using amazon.lib;
using vim.AppOp;

public class UploaderClient : RpcClient, IUploader {
    public async Task<(RPC.Result, amazon.lib.ResultInfo)> UploadAsync(
        AppCommon app,
        AppCommon target,
        Context ctx,
        IProgressReporter pr,
        UploadArgs arg)
    {
        // A null argument skips serialization, so the request carries a null payload.
        var payload = arg == null ? null : UploadArgs.SerializeToBytes(arg);
        var output = await app.rpc.requestTAsync(16181557651412937169uL, target, ctx, pr, payload).ConfigureAwait(false);
        // This stays at its default when the reply has no body, so the caller gets the default
        // value next to whatever status Item1 holds.
        amazon.lib.ResultInfo resultValue = default;
        if (output.Item2 != null) {
            resultValue = amazon.lib.ResultInfo.Deserialize(output.Item2);
        }
        return (output.Item1, resultValue);
    }

    public async Task<(RPC.Result, SyncResult)> SyncAsync(
        AppCommon app,
        AppCommon target,
        Context ctx,
        IProgressReporter pr,
        SyncArgs arg)
    {
        var payload = arg == null ? null : SyncArgs.SerializeToBytes(arg);
        var output = await app.rpc.requestTAsync(4963731585534780829uL, target, ctx, pr, payload).ConfigureAwait(false);
        // Same pattern as UploadAsync: a missing reply body leaves the default SyncResult.
        SyncResult resultValue = default;
        if (output.Item2 != null) {
            resultValue = SyncResult.Deserialize(output.Item2);
        }
        return (output.Item1, resultValue);
    }

    public async Task<(RPC.Result, amazon.lib.ResultInfo)> ExportToExcelAsync(
        AppCommon app, 
        AppCommon target,
        Context ctx,
        IProgressReporter pr,
        ExportToExcelArgs arg)
    {
        var payload = arg == null ? null : ExportToExcelArgs.SerializeToBytes(arg);
        var output = await app.rpc.requestTAsync(13496985911625875919uL, target, ctx, pr, payload).ConfigureAwait(false);
        amazon.lib.ResultInfo resultValue = default;
        if (output.Item2 != null) {
            resultValue = amazon.lib.ResultInfo.Deserialize(output.Item2);
        }
        return (output.Item1, resultValue);
    }

    public async Task<(RPC.Result, amazon.lib.ResultInfo)> RequestExportModelsToExcelAsync(
        AppCommon app,
        AppCommon target,
        Context ctx,
        IProgressReporter pr,
        ExportModelsToExcelPayload arg, 
        IAsyncEnumerable<ExportModelsDataPack> enumerable)
    {
        var payload = arg == null ? null : ExportModelsToExcelPayload.SerializeToBytes(arg);
        // The async Select is lazy, so each pack is serialized only as the request enumerates the
        // stream. A null sequence is replaced by an empty one, so the streaming overload always
        // gets a non-null stream.
        var stream = enumerable != null
            ? enumerable.Select(i => ExportModelsDataPack.SerializeToBytes(i))
            : Enumerable.Empty<byte[]>().ToAsyncEnumerable();
        var output = await app.rpc.requestTAsync(15295421106869577883uL, target, ctx, pr, payload, stream).ConfigureAwait(false);
        amazon.lib.ResultInfo resultValue = default;
        if (output.Item2 != null) {
            resultValue = amazon.lib.ResultInfo.Deserialize(output.Item2);
        }
        return (output.Item1, resultValue);
    }

    public async Task<(RPC.Result, amazon.lib.ResultInfo)> RequestExportSheetsToExcelAsync(
        AppCommon app,
        AppCommon target,
        Context ctx,
        IProgressReporter pr,
        ExportSheetsToExcelPayload arg,
        IAsyncEnumerable<ExportSheetsDataPack> enumerable)
    {
        var payload = arg == null ? null : ExportSheetsToExcelPayload.SerializeToBytes(arg);
        // Same lazy mapping and empty-sequence fallback as the models export, applied to sheet
        // data packs.
        var stream = enumerable != null
            ? enumerable.Select(i => ExportSheetsDataPack.SerializeToBytes(i))
            : Enumerable.Empty<byte[]>().ToAsyncEnumerable();
        var output = await app.rpc.requestTAsync(3993290575837089975uL, target, ctx, pr, payload, stream).ConfigureAwait(false);
        amazon.lib.ResultInfo resultValue = default;
        // The body is decoded only when present, so a status-only reply returns the default
        // ResultInfo.
        if (output.Item2 != null) {
            resultValue = amazon.lib.ResultInfo.Deserialize(output.Item2);
        }
        return (output.Item1, resultValue);
    }
}
