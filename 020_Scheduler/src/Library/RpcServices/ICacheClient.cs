/*
 * RPC actor contract on the cache client side: one-way actions carrying ready state, task
 * definition events and task run events.
 */
using DorviLin;
using Scheduler.Proto;

namespace Scheduler.Library.RpcServices;

[RpcActor]
public interface ICacheClient
{
    void ActionOnReadyAsync(AppCommon app, AppCommon target, ReadyResponse ready);
    void ActionOnTaskDefinitionEventAsync(AppCommon app, AppCommon target, TaskDefinitionEventArgs taskDefinitionEventArgs);
    void ActionOnTaskRunEventAsync(AppCommon app, AppCommon target, TaskRunEventArgs taskRunEventArgs);
}
