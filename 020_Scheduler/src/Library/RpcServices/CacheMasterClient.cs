/*
 * Client-side stubs for the cache master RPC interface: each request method turns its argument
 * into bytes, sends them through the calling app's rpc object to a target app under a context, and
 * decodes the reply bytes into a typed value returned alongside the call's Result. The methods
 * share no state and read the transport from the app parameter, so each differs mainly in the
 * constant it sends and the types it encodes and decodes. Request methods await a reply, while
 * ActionNotifyTaskRunEnqueued broadcasts with no target or context and hands back the transport's
 * task unawaited.
 */
using System.Threading.Tasks;
using static DorviLin.RPC;
using Scheduler.Proto;
using amazon.lib;
using Result = DorviLin.RPC.Result;

namespace Scheduler.Library.RpcServices;

/// <summary>
/// Implements ICacheMaster on top of DorviLin.RpcClient; no method here reads or writes an instance
/// field, so one instance can serve any app.
/// </summary>
public class CacheMasterClient : DorviLin.RpcClient, ICacheMaster
{
    /// <summary>
    /// Sends a Void payload under this method's own constant; when the reply carries no bytes the
    /// second item is left at its default instead of being deserialized, so callers should check
    /// Result before using the ResultInfo.
    /// </summary>
    public async Task<(Result, ResultInfo)> RequestSubscribeClient(DorviLin.AppCommon app, DorviLin.AppCommon target, vim.AppOp.Context ctx, amazon.lib.Void arg)
    {
        var argData = amazon.lib.Void.SerializeToBytes(arg);
        // ConfigureAwait(false) lets the continuation, including the deserialization below, run
        // without returning to the caller's synchronization context.
        var (res1, res2) = await app.rpc.requestTAsync(6090049921384738557ul, target, ctx, argData).ConfigureAwait(false);
        var res3 = default(amazon.lib.ResultInfo);
        if (res2 != null) res3 = amazon.lib.ResultInfo.Deserialize(res2);
        return (res1, res3);
    }

    public async Task<(Result, ResultInfo)> RequestUnsubscribeClient(DorviLin.AppCommon app, DorviLin.AppCommon target, vim.AppOp.Context ctx, amazon.lib.Void arg)
    {
        var argData = amazon.lib.Void.SerializeToBytes(arg);
        var (res1, res2) = await app.rpc.requestTAsync(1720649401864683123ul, target, ctx, argData).ConfigureAwait(false);
        var res3 = default(amazon.lib.ResultInfo);
        if (res2 != null) res3 = amazon.lib.ResultInfo.Deserialize(res2);
        return (res1, res3);
    }

    /// <summary>
    /// Same flow as the subscribe calls, but the reply bytes are decoded as a ReadyResponse.
    /// </summary>
    public async Task<(Result, ReadyResponse)> RequestIsReadyAsync(DorviLin.AppCommon app, DorviLin.AppCommon target, vim.AppOp.Context ctx, amazon.lib.Void arg)
    {
        var argData = amazon.lib.Void.SerializeToBytes(arg);
        var (res1, res2) = await app.rpc.requestTAsync(3910886467041309505ul, target, ctx, argData).ConfigureAwait(false);
        var res3 = default(Scheduler.Proto.ReadyResponse);
        if (res2 != null) res3 = Scheduler.Proto.ReadyResponse.Deserialize(res2);
        return (res1, res3);
    }

    /// <summary>
    /// The event arguments go to SerializeToBytes with no null check, unlike the string and
    /// ClearHistoryArgs methods further down.
    /// </summary>
    public async Task<(Result, ResultInfo)> RequestApplyTaskDefinitionEventAsync(DorviLin.AppCommon app, DorviLin.AppCommon target, vim.AppOp.Context ctx, Scheduler.Proto.TaskDefinitionEventArgs arg)
    {
        var argData = Scheduler.Proto.TaskDefinitionEventArgs.SerializeToBytes(arg);
        var (res1, res2) = await app.rpc.requestTAsync(5515983975859993653ul, target, ctx, argData).ConfigureAwait(false);
        var res3 = default(amazon.lib.ResultInfo);
        if (res2 != null) res3 = amazon.lib.ResultInfo.Deserialize(res2);
        return (res1, res3);
    }

    public async Task<(Result, ResultInfo)> RequestApplyTaskRunEventAsync(DorviLin.AppCommon app, DorviLin.AppCommon target, vim.AppOp.Context ctx, Scheduler.Proto.TaskRunEventArgs arg)
    {
        var argData = Scheduler.Proto.TaskRunEventArgs.SerializeToBytes(arg);
        var (res1, res2) = await app.rpc.requestTAsync(6050150159239472487ul, target, ctx, argData).ConfigureAwait(false);
        var res3 = default(amazon.lib.ResultInfo);
        if (res2 != null) res3 = amazon.lib.ResultInfo.Deserialize(res2);
        return (res1, res3);
    }

    /// <summary>
    /// Broadcast with no reply: the string is sent as UTF-8 bytes, or as a null payload when arg is
    /// null, with the method's own name passed as the last argument; the returned task is the one
    /// actionBroadcastT produces.
    /// </summary>
    public Task ActionNotifyTaskRunEnqueued(DorviLin.AppCommon app, string arg)
    {
        byte[] argData = null;
        if (arg != null) argData = System.Text.Encoding.UTF8.GetBytes(arg);
        return app.rpc.actionBroadcastT(873132405372787619ul, argData, "ActionNotifyTaskRunEnqueued");
    }

    /// <summary>
    /// Both the argument and the reply are Void, so only the returned Result carries information.
    /// </summary>
    public async Task<(Result, amazon.lib.Void)> RequestMigrateOldToNewTasks(DorviLin.AppCommon app, DorviLin.AppCommon target, vim.AppOp.Context ctx, amazon.lib.Void arg)
    {
        var argData = amazon.lib.Void.SerializeToBytes(arg);
        var (res1, res2) = await app.rpc.requestTAsync(4138502689682323663ul, target, ctx, argData).ConfigureAwait(false);
        var res3 = default(amazon.lib.Void);
        if (res2 != null) res3 = amazon.lib.Void.Deserialize(res2);
        return (res1, res3);
    }

    /// <summary>
    /// A non-null string travels as UTF-8, while a null string sends a null payload rather than an
    /// empty array; res3 starts as explicit null, so a reply with no bytes yields a null
    /// RestoreTasksResponse.
    /// </summary>
    public async Task<(Result, RestoreTasksResponse)> RequestRestoreOldTasksFromBackup(DorviLin.AppCommon app, DorviLin.AppCommon target, vim.AppOp.Context ctx, string arg)
    {
        byte[] argData1 = null;
        if (arg != null) argData1 = System.Text.Encoding.UTF8.GetBytes(arg);
        var (res1, res2) = await app.rpc.requestTAsync(8702230771563137111ul, target, ctx, argData1).ConfigureAwait(false);
        Scheduler.Proto.RestoreTasksResponse res3 = null;
        if (res2 != null) res3 = Scheduler.Proto.RestoreTasksResponse.Deserialize(res2);
        return (res1, res3);
    }

    /// <summary>
    /// Same UTF-8 string encoding as RequestRestoreOldTasksFromBackup, but the reply is decoded as
    /// Void.
    /// </summary>
    public async Task<(Result, amazon.lib.Void)> RequestBackupOldTasks(DorviLin.AppCommon app, DorviLin.AppCommon target, vim.AppOp.Context ctx, string arg)
    {
        byte[] argData1 = null;
        if (arg != null) argData1 = System.Text.Encoding.UTF8.GetBytes(arg);
        var (res1, res2) = await app.rpc.requestTAsync(10898944099325972149ul, target, ctx, argData1).ConfigureAwait(false);
        var res3 = default(amazon.lib.Void);
        if (res2 != null) res3 = amazon.lib.Void.Deserialize(res2);
        return (res1, res3);
    }

    /// <summary>
    /// Identical in shape to RequestBackupOldTasks apart from the constant sent.
    /// </summary>
    public async Task<(Result, amazon.lib.Void)> RequestBackupNewTasks(DorviLin.AppCommon app, DorviLin.AppCommon target, vim.AppOp.Context ctx, string arg)
    {
        byte[] argData1 = null;
        if (arg != null) argData1 = System.Text.Encoding.UTF8.GetBytes(arg);
        var (res1, res2) = await app.rpc.requestTAsync(17444314544657499919ul, target, ctx, argData1).ConfigureAwait(false);
        var res3 = default(amazon.lib.Void);
        if (res2 != null) res3 = amazon.lib.Void.Deserialize(res2);
        return (res1, res3);
    }

    /// <summary>
    /// Void argument and Void reply, so success or failure is read from Result alone.
    /// </summary>
    public async Task<(Result, amazon.lib.Void)> RequestDeleteAllNewTasks(DorviLin.AppCommon app, DorviLin.AppCommon target, vim.AppOp.Context ctx, amazon.lib.Void arg)
    {
        var argData = amazon.lib.Void.SerializeToBytes(arg);
        var (res1, res2) = await app.rpc.requestTAsync(10715867414476310607ul, target, ctx, argData).ConfigureAwait(false);
        var res3 = default(amazon.lib.Void);
        if (res2 != null) res3 = amazon.lib.Void.Deserialize(res2);
        return (res1, res3);
    }

    /// <summary>
    /// ClearHistoryArgs is null-checked before serialization, so a null argument goes out as a null
    /// payload instead of being handed to SerializeToBytes.
    /// </summary>
    public async Task<(Result, amazon.lib.Void)> RequestClearHistoryAfterDate(DorviLin.AppCommon app, DorviLin.AppCommon target, vim.AppOp.Context ctx, Scheduler.Proto.ClearHistoryArgs arg)
    {
        byte[] argData1 = null;
        if (arg != null) argData1 = Scheduler.Proto.ClearHistoryArgs.SerializeToBytes(arg);
        var (res1, res2) = await app.rpc.requestTAsync(7119387651933563583ul, target, ctx, argData1).ConfigureAwait(false);
        var res3 = default(amazon.lib.Void);
        if (res2 != null) res3 = amazon.lib.Void.Deserialize(res2);
        return (res1, res3);
    }
}
