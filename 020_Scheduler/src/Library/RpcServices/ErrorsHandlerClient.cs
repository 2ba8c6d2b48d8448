
/*
 * Serializes error arguments to proto bytes, with null passed on as null, and broadcasts them over
 * the app's RPC layer as Notify.
 */
namespace Scheduler.Library.RpcServices;

using Proto = Scheduler.Proto;

public class ErrorsHandlerClient : DorviLin.RpcClient, IErrorsHandler
{
    public void Notify(DorviLin.AppCommon app, Proto.ErrorsHandlerArgs arg)
    {
        var bytes = arg == null ? null : Proto.ErrorsHandlerArgs.SerializeToBytes(arg);
        app.rpc.actionBroadcastT(11755318547209324079, bytes, "Notify");
    }
}
