// Written from its callers: no file of the tree holds DorviLin.ISharedService. 029's
// SharedServiceRpcImplementation serves it on the hub; 020 and 042 call it through RPC.GetClient.
using System.Threading.Tasks;
using vim.AppOp;

namespace DorviLin
{
    /// <summary>
    /// The hub's shared service: it starts an app process for the caller and closes an app.
    /// </summary>
    [RpcActor]
    public interface ISharedService
    {
        /// <summary>
        /// Starts the program of launchArgs; answers with the peer id of the app once it connects, -1 when it did not.
        /// </summary>
        Task<(RPC.Result, MsgArgInt)> LaunchCad(AppCommon from, AppCommon to, Context context, IProgressReporter progress, LaunchArgs launchArgs);

        Task<(RPC.Result, MsgArg)> RequestCloseApp(AppCommon from, AppCommon to, Context context, CloseAppArgs request);
    }
}
