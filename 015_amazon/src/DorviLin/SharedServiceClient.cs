// Written from its callers: the client half of ISharedService, with the method numbers that 029's
// SharedServiceRpcImplementation registers.
using System.Threading.Tasks;
using vim.AppOp;

namespace DorviLin
{
    /// <summary>
    /// Sends the shared-service requests to the hub as typed RPC and decodes the answers.
    /// </summary>
    public class SharedServiceClient : RpcClient, ISharedService
    {
        public async Task<(RPC.Result, MsgArgInt)> LaunchCad(AppCommon from, AppCommon to, Context context, IProgressReporter progress, LaunchArgs launchArgs)
        {
            var (result, data) = await from.rpc.requestTAsync(16564826645381277467ul, to, context, progress, launchArgs != null ? LaunchArgs.SerializeToBytes(launchArgs) : null).ConfigureAwait(false);
            return (result, data != null ? MsgArgInt.Deserialize(data) : null);
        }

        public async Task<(RPC.Result, MsgArg)> RequestCloseApp(AppCommon from, AppCommon to, Context context, CloseAppArgs request)
        {
            var (result, data) = await from.rpc.requestTAsync(5195494794329162321ul, to, context, request != null ? CloseAppArgs.SerializeToBytes(request) : null).ConfigureAwait(false);
            return (result, data != null ? MsgArg.Deserialize(data) : null);
        }
    }
}
