// Written from its callers: no file of the tree holds DorviLin.ISchedulerService. 019's
// SchedulerImplementation serves it (the method numbers below are the ones it registers); 015's
// SchedulerServiceAppStateProvider, 026, 030, 037 and 042 call it through RPC.GetClient.
using System.Text;
using System.Threading.Tasks;
using Example;
using Scheduler.Proto;
using vim.AppOp;

namespace DorviLin
{
    /// <summary>
    /// The scheduler service's requests (attach to / cancel the running task, stop the service) and the
    /// broadcasts the apps send it (task messages, partial failure, the GUI window).
    /// </summary>
    [RpcActor]
    public interface ISchedulerService
    {
        Task<(RPC.Result, string)> RequestAttachToTask(AppCommon from, AppCommon to, Context context, IProgressReporter progress, string request);
        Task<(RPC.Result, string)> RequestCancelTask(AppCommon from, AppCommon to, Context context, IProgressReporter progress, string request);
        Task<(RPC.Result, string)> RequestStopSchedulerService(AppCommon from, AppCommon to, Context context, IProgressReporter progress, string request);
        void ActionReportTaskMessage(AppCommon from, TaskRunMessage message);
        void ActionReportTaskPartialFailure(AppCommon from, string message);
        void ActionSetGuiHwnd(AppCommon from, Hwnd hwnd);
    }

    /// <summary>
    /// Sends the scheduler service's requests as typed RPC (UTF-8 strings both ways) and its broadcasts.
    /// </summary>
    public class SchedulerServiceClient : RpcClient, ISchedulerService
    {
        static async Task<(RPC.Result, string)> Request(ulong method, AppCommon from, AppCommon to, Context context, IProgressReporter progress, string request)
        {
            var (result, data) = await from.rpc.requestTAsync(method, to, context, progress, request != null ? Encoding.UTF8.GetBytes(request) : null).ConfigureAwait(false);
            return (result, data != null ? Encoding.UTF8.GetString(data) : null);
        }

        public Task<(RPC.Result, string)> RequestAttachToTask(AppCommon from, AppCommon to, Context context, IProgressReporter progress, string request)
            => Request(1290787968234055713ul, from, to, context, progress, request);

        public Task<(RPC.Result, string)> RequestCancelTask(AppCommon from, AppCommon to, Context context, IProgressReporter progress, string request)
            => Request(4504021260316193581ul, from, to, context, progress, request);

        public Task<(RPC.Result, string)> RequestStopSchedulerService(AppCommon from, AppCommon to, Context context, IProgressReporter progress, string request)
            => Request(5887792301936155453ul, from, to, context, progress, request);

        public void ActionReportTaskMessage(AppCommon from, TaskRunMessage message)
            => from.rpc.actionBroadcastT(16283918732042635649ul, TaskRunMessage.SerializeToBytes(message));

        public void ActionReportTaskPartialFailure(AppCommon from, string message)
            => from.rpc.actionBroadcastT(10330316221615550741ul, message != null ? Encoding.UTF8.GetBytes(message) : null);

        public void ActionSetGuiHwnd(AppCommon from, Hwnd hwnd)
            => from.rpc.actionBroadcastT(15610262724018948015ul, hwnd != null ? Hwnd.SerializeToBytes(hwnd) : null);
    }
}
