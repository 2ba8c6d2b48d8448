// Written from its callers: RevisionControl.CallbacksIfcExportStats's RequestUserData and 044's ProfileScreen
// (Exec.AppForeground("Get user data", RevisionControl.GetUserDataAsync, ...)). No file of the tree
// declares it. It reads the signed-in user's record through Web.Methods.userData ("user/data") and
// fills UserDataInfo with its set(JsonElement), as the notifier does for a user-data change.
using System;
using System.Threading.Tasks;
using vim.AppOp;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        public static async Task<(ResultInfo, UserDataInfo)> GetUserDataAsync(Context ctx)
        {
            var (res, json) = await Web.RequestTryAsync(ctx, Web.Methods.userData).ConfigureAwait(false);
            using (json)
            {
                if (!res.IsOk)
                    return (res, null);
                try
                {
                    var data = new UserDataInfo();
                    data.set(json.Data);
                    return (ResultInfo.Ok, data);
                }
                catch (Exception e)
                {
                    return (ProcessAsyncExceptionInfo(e), null);
                }
            }
        }
    }
}
