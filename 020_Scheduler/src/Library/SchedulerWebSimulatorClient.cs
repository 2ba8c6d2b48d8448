/*
 * Client-side RPC stubs for the web simulator service. Each method serializes its argument to
 * bytes and hands it, with a fixed numeric method id and the target app, to app.rpc. The action
 * returns the send task. The requests await the reply and pair the RPC result with the
 * deserialized payload.
 */
namespace Scheduler.Library {

using DorviLin;
using RPC = DorviLin.RPC;

public class SchedulerWebSimulatorClient : RpcClient, ISchedulerWebSimulator {

    public System.Threading.Tasks.Task SayImAliveAction(AppCommon app, AppCommon target, Scheduler.Proto.Web.Ping arg) {
        // A null argument is sent as a null payload rather than serialized.
        byte[] argBytes = null;
        if (arg is not null) {
            argBytes = Scheduler.Proto.Web.Ping.SerializeToBytes(arg);
        }
        return app.rpc.actionT(7230901221584205571u, argBytes, target, "SayImAliveAction");
    }

    public async System.Threading.Tasks.Task<(RPC.Result, Scheduler.Proto.Web.TaskDefinitionEventsResponse)> GetTaskDefinitionEventsRequest(AppCommon app, AppCommon target, vim.AppOp.Context ctx, Scheduler.Proto.Web.SyncPayload arg) {
        byte[] argBytes = null;
        if (arg is not null) {
            argBytes = Scheduler.Proto.Web.SyncPayload.SerializeToBytes(arg);
        }
        var result = await app.rpc.requestTAsync(15546698366055276563u, target, ctx, argBytes).ConfigureAwait(false);
        // Stays null when the reply carries no payload; the result code is returned either way.
        Scheduler.Proto.Web.TaskDefinitionEventsResponse returnValue = null;
        if (result.Item2 is not null) {
            returnValue = Scheduler.Proto.Web.TaskDefinitionEventsResponse.Deserialize(result.Item2);
        }
        return (result.Item1, returnValue);
    }

    public async System.Threading.Tasks.Task<(RPC.Result, amazon.lib.SimpleResponse)> RegisterListenerRequest(AppCommon app, AppCommon target, vim.AppOp.Context ctx, amazon.lib.Void arg) {
        // Void is serialized unconditionally, unlike the other arguments.
        var argBytes = amazon.lib.Void.SerializeToBytes(arg);
        var result = await app.rpc.requestTAsync(8607112362799885697u, target, ctx, argBytes).ConfigureAwait(false);
        amazon.lib.SimpleResponse returnValue = default(amazon.lib.SimpleResponse);
        if (result.Item2 is not null) {
            returnValue = amazon.lib.SimpleResponse.Deserialize(result.Item2);
        }
        return (result.Item1, returnValue);
    }
}

} // namespace
