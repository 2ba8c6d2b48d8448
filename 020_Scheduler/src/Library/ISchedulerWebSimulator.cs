/*
 * RPC actor contract for a web simulator: a one-way alive ping, a request for task definition
 * events given a sync payload, and listener registration. Requests return the RPC result beside
 * the response.
 */
using DorviLin;
using Scheduler.Proto.Web;
using System.Threading.Tasks;
using vim.AppOp;
using amazon.lib;
using Void = amazon.lib.Void;

namespace Scheduler.Library;

[RpcActor]
public interface ISchedulerWebSimulator
{
    Task SayImAliveAction(AppCommon from, AppCommon to, Ping message);
    Task<(RPC.Result result, TaskDefinitionEventsResponse response)> GetTaskDefinitionEventsRequest(AppCommon from, AppCommon to, Context t, SyncPayload payload);
    Task<(RPC.Result result, SimpleResponse response)> RegisterListenerRequest(AppCommon from, AppCommon to, Context context, Void p3 = default);
}
