/*
 * Performs a two-step second-factor sign-in. Login2faOneTime sends the lowercased login, password,
 * device id and source, then returns a key read from the reply. Login2fa sends that key with the
 * user's code and method, turns the reply into a ticket via parseAnswerAuthRequest, and then
 * raises login events on the UI synchronization context. Both methods call Start with the
 * lowercased name and a label before requesting, and Login2fa can instead hand the whole exchange
 * to sharedOnline2faDelegate.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using vim;
using vim.AppOp;
using static amazon.lib.Result;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>
        /// The key is null on an empty user name, a failed request, a reply that is not an object,
        /// or a reply without "key".
        /// </summary>
        public static async Task<(ResultInfo, string)> Login2faOneTime(string userName, Context ctx, char[] password, string source)
        {
            if (string.IsNullOrEmpty(userName))
            {
                Log.Write("ERROR at Login2faOneTime : userName is null");
                return (new ResultInfo(NOT_VALID_USERNAME), null);
            }
            // Lowercasing happens before Start and the request, so "User@X" and "user@x" send the
            // same login.
            userName = userName.ToLowerInvariant();
            Start(userName, "2faOneTime");

            var innerRequestArgs = new string[] {
                                "login", userName,
                                "password", new string(password),
                                "device_id", Web.DeviceId,
                                "source", source };

            var (res, resProjectJson) = await Web.RequestTryAsync(ctx, Web.Methods.userAuth2faOneTime, innerRequestArgs).ConfigureAwait(false);

            string key = null;
            if (res.IsOk && resProjectJson != null && resProjectJson.Data.ValueKind == JsonValueKind.Object)
                resProjectJson.Data.TryGetValue("key", out key);
            // The reply is disposed whatever the outcome, and the null-conditional call covers
            // requests that returned no reply.
            resProjectJson?.Dispose();
            return (res, key);
        }

        public static async Task<ResultInfo> Login2fa(string userName, vim.ServerNode region, bool rememberMy, string key, string code, string method, vim.AppOp.Context ctx)
        {
            if (string.IsNullOrEmpty(userName))
            {
                Log.Write("ERROR at Login : userName is null");
                return new ResultInfo(NOT_VALID_USERNAME);
            }

            // When the shared delegate is set and this is not the Evvirel service, the whole
            // exchange is handed to it. Nothing below runs, and the result is whatever the
            // delegate reports through its callback.
            if (Web.IsNotDorviLin && sharedOnline2faDelegate != null)
            {
                var tcs = new TaskCompletionSource<ResultInfo>();
                // The awaited task completes only when the delegate invokes the callback with its
                // result.
                sharedOnline2faDelegate(userName, region, rememberMy, key, code, method, (ResultInfo res) => { tcs.SetResult(res); });
                var res = await tcs.Task.ConfigureAwait(false);
                return res;
            }

            userName = userName.ToLowerInvariant();
            Start(userName, "2fa");
            ITicket tkt = null;

            var (resInfo, resProjectJson) = await Web.RequestTryAsync(ctx, Web.Methods.userAuth2fa, new string[] { "code", code, "key", key, "twoFactorMethod", method }).ConfigureAwait(false);

            // A temporary-block reply is still parsed, so the server's block answer can yield a
            // ticket just as a success does.
            if ((resInfo.IsOk || resInfo.res == TOO_MANY_FAILURES_TEMP_BLOCK) && resProjectJson != null)
            {
                var json = resProjectJson.Data;
                if (json.ValueKind == JsonValueKind.Object)
                    tkt = parseAnswerAuthRequest(resProjectJson.Data, region, ref resInfo);
            }

            // A reply that yields no ticket keeps the server's result code when it reports a
            // failure; otherwise it is reported as an internal error.
            if (tkt == null)
            {
                return resInfo.IsOk ? new ResultInfo(UNKNOWN_INTERNAL_ERROR) : resInfo;
            }

            // The rest runs on the UI context so that the login events are raised there.
            await AsyncUtil.SynchronizationContextUI;
            // A temporary block raises only the temporary-login event and skips the caps update
            // that a full login requests.
            if (resInfo.res == TOO_MANY_FAILURES_TEMP_BLOCK)
                InvokeOnCurrentUserLoginTemporary();
            else if (resInfo.IsOk)
            {
                InvokeOnCurrentUserLogin();
                RequestUpdateUserCapsInfo();
            }

            return resInfo;
        }
    }
}
