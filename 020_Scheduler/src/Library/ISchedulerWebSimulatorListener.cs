/*
 * Counterpart RPC actor contract: a ping request answered with a string, plus one-way notices
 * about task definition events and cloud readiness.
 */
using DorviLin;
using Scheduler.Proto.Web;
using System.Threading.Tasks;
using vim.AppOp;

namespace Scheduler.Library;

[RpcActor]
public interface ISchedulerWebSimulatorListener
{
    Task<(RPC.Result result, string response)> RequestPingFromWeb(AppCommon from, AppCommon to, Context context, string message);
    Task ActionNotifyAboutTaskDefinitionEvents(AppCommon from, AppCommon to, Ping message);
    Task ActionNotifyAboutCloudReady(AppCommon from, AppCommon to, Scheduler.Proto.ReadyResponse message);
}
