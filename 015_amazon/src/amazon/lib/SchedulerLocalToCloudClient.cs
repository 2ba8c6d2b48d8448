/*
 * Serializes the local-to-cloud arguments, sends them to the target app under a fixed method id,
 * and deserializes any reply bytes into a ResultInfo returned alongside the RPC result.
 */
using System;
using System.Threading.Tasks;
using vim;
using vim.AppOp;

namespace amazon.lib
{
    public class SchedulerLocalToCloudClient : DorviLin.RpcClient, ISchedulerLocalToCloud
    {
        private const ulong LocalToCloudMethodId = 13887608300612252803ul;

        public async Task<(DorviLin.RPC.Result, ResultInfo )> RequestLocalToCloudAsync(DorviLin.AppCommon app, DorviLin.AppCommon target,  Context ctx, LocalToCloudArgs arg)
        {
            var data = LocalToCloudArgs.SerializeToBytes(arg);
            var job_result = await app.rpc.requestTAsync(LocalToCloudMethodId, target, ctx, data).ConfigureAwait(false);
            ResultInfo res = default;
            // With no reply payload, res stays default, so only the RPC result tells the caller
            // what happened.
            if(job_result.Item2!=null)
            {
                res = ResultInfo.Deserialize(job_result.Item2);
}
            return (job_result.Item1, res);
        }
    }
}
