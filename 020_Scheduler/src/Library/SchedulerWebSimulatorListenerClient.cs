/*
 * Client-side stubs for calls to the scheduler web simulator listener over the RPC layer. Each
 * method turns its argument into bytes, using UTF-8 for strings and the proto type's own
 * serializer otherwise. It then sends the bytes through app.rpc under a fixed method hash.
 * RequestPingFromWeb awaits a reply; the two Action methods send one-way actions labelled by
 * memberName.
 */
using amazon.lib;
using DorviLin;
using static DorviLin.RPC;
using System;
using System.Text;
using System.Threading.Tasks;
using vim.AppOp;
using Result = DorviLin.RPC.Result;

namespace Scheduler.Library
{
    public class SchedulerWebSimulatorListenerClient : RpcClient, ISchedulerWebSimulatorListener
    {

        /// <summary>
        /// The new modifier hides the inherited member of the same name. A null argument goes out
        /// as a null payload, and a null reply comes back as a null string.
        /// </summary>
        public new async Task<(Result, String)> RequestPingFromWeb(AppCommon app, AppCommon target, Context ctx, String arg)
        {
            byte[] arg_array = null;
            if (arg != null)
            {
                arg_array = Encoding.UTF8.GetBytes(arg);
            }
            // The continuation does not resume on the captured synchronization context.
            var _value = await app.rpc
                .requestTAsync(method_hash: 13247693143740043753, target: target, ctx: ctx, arg: arg_array)
                .ConfigureAwait(continueOnCapturedContext: false);
            String _value_2 = null;
            if (_value.Item2 != null)
            {
                _value_2 = Encoding.UTF8.GetString(_value.Item2);
            }
            return (_value.Item1, _value_2);
        }

        public Task ActionNotifyAboutTaskDefinitionEvents(AppCommon     app,
                                                          AppCommon     target,
                                                          Scheduler.Proto.Web.Ping arg)
        {
            byte[] arg_array = null;
            if (arg != null)
            {
                arg_array = Scheduler.Proto.Web.Ping.SerializeToBytes(arg);
            }
            return app.rpc.actionT(method_hash: 2570434569793086347,
                                 data: arg_array,
                                 to_app: target,
                                 memberName: "ActionNotifyAboutTaskDefinitionEvents");
        }

        public Task ActionNotifyAboutCloudReady(AppCommon     app,
                                                                AppCommon     target,
                                                                Scheduler.Proto.ReadyResponse arg)
        {
            byte[] arg_array = Scheduler.Proto.ReadyResponse.SerializeToBytes(arg);
            return app.rpc.actionT(method_hash: 5866051453294559743,
                                 data: arg_array,
                                 to_app: target,
                                 memberName: "ActionNotifyAboutCloudReady");
        }
    }
}
