/*
 * Sends cache-client notifications to a target app. Each method serializes its argument to bytes
 * and passes it to app.rpc.actionT under a numeric id that CacheClientRpcImplementation registers
 * for the matching handler.
 */
using DorviLin;
using Scheduler.Proto;

namespace Scheduler.Library.RpcServices
{
    public class CacheClientClient : RpcClient, ICacheClient
    {
        public void ActionOnReadyAsync(AppCommon app, AppCommon target, ReadyResponse arg)
        {
            var bytes_arg = ReadyResponse.SerializeToBytes(arg);
            // This id must equal the one registered for Action8327960972072347815 on the receiving
            // side, or the call reaches no handler.
            app.rpc.actionT(8327960972072347815, bytes_arg, target, nameof(ICacheClient.ActionOnReadyAsync));
        }
        public void ActionOnTaskDefinitionEventAsync(AppCommon app, AppCommon target, TaskDefinitionEventArgs arg)
        {
            var bytes_arg = TaskDefinitionEventArgs.SerializeToBytes(arg);
            app.rpc.actionT(15609173382988508765, bytes_arg, target, nameof(ICacheClient.ActionOnTaskDefinitionEventAsync));
        }
        public void ActionOnTaskRunEventAsync(AppCommon app, AppCommon target, TaskRunEventArgs arg)
        {
            var bytes_arg = TaskRunEventArgs.SerializeToBytes(arg);
            app.rpc.actionT(3739064934163635349, bytes_arg, target, nameof(ICacheClient.ActionOnTaskRunEventAsync));
        }
    }
}
