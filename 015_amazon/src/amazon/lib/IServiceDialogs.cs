// Written from its callers: no file of the tree holds IServiceDialogs. The scheduler (020 ServiceDialogs) asks the
// scheduler GUI through it for a popup with a timeout and for a task's progress window; 042's
// ServiceDialogsImplementation serves it.
using System.Threading.Tasks;
using DorviLin;
using vim.AppOp;
using vim.Rpc.ServiceDialogs;
using Void = amazon.lib.Void;

namespace amazon.lib
{
    [RpcActor]
    public interface IServiceDialogs
    {
        Task<(RPC.Result, PopupWithTimeoutResponse)> RequestPopupWithTimeout(AppCommon from, AppCommon to, Context context, OpenPopupWithTimeoutArgs request);
        Task<(RPC.Result, Void)> RequestSchedulerTaskProgress(AppCommon from, AppCommon to, Context context, IProgressReporter progressReporter, TaskRunInfo taskRunInfo);
    }
}
