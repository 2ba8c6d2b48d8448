/*
 * RPC actor contract requesting a toast notification; the reply pairs the RPC result with a
 * boolean message.
 */
using System.Threading.Tasks;
using DorviLin;
using Scheduler.Proto;
using vim.AppOp;

namespace Scheduler.Library.Services;

[RpcActor]
public interface IToastNotificationService
{
    Task<(RPC.Result r, MsgArgBool res)> RequestNotifyAsync(AppCommon from, AppCommon to, Context context, ToastNotificationArgs args);
}
