/*
 * RPC actor contract receiving error notifications as ErrorsHandlerArgs from an app.
 */
using DorviLin;
using Scheduler.Proto;

namespace Scheduler.Library.RpcServices;

[RpcActor]
public interface IErrorsHandler
{
    void Notify(AppCommon from, ErrorsHandlerArgs args);
}
