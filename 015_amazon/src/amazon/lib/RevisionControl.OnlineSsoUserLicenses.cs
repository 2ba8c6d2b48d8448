/*
 * Signs a user in with a single sign-on ticket, loads and caches that user's licenses, looks up
 * one license, edits the user's profile, and waits for the project list to download. OnlineSSO
 * either hands the whole login to a shared delegate, or switches region, sets UserInfo.CurrentUser
 * and raises the login events on the UI context. UpdateUserLicenses runs at most one userLicenses
 * request at a time. Callers arriving while it is in flight wait on a shared semaphore and receive
 * the same result. GetLicenseById reads the current user's cached licenses before asking the
 * server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using vim;
using AppOp = vim.AppOp;
using vim.AppOp;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        #region Login

        public static async Task<ResultInfo> OnlineSSO(ServerNode region, string email, ITicket ticket)
        {
            // When this branch is taken, the delegate does the whole login and reports through the
            // callback. The TaskCompletionSource turns that callback into the awaited result, and
            // none of the steps below run.
            if (Web.IsNotDorviLin && sharedOnlineSSODelegate != null)
            {
                var tcs = new TaskCompletionSource<ResultInfo>();
                sharedOnlineSSODelegate(region, email, ticket, res => tcs.SetResult(res));
                return await tcs.Task.ConfigureAwait(false);
            }

            Web.ChangeRegion(region);
            UserInfo.CurrentUser = new UserInfo(ticket, email, region);

            // Switches to the UI context so the login events below are raised there.
            await AppOp.AsyncUtil.SynchronizationContextUI;

            // A temporary ticket still becomes the current user, but only the temporary-login
            // event fires. The caller gets ERROR_WRONG_ANSWER and caps info is not requested.
            if (ticket.Temporary)
            {
                InvokeOnCurrentUserLoginTemporary();
                return new ResultInfo(Result.ERROR_WRONG_ANSWER, null);
            }
            InvokeOnCurrentUserLogin();
            RequestUpdateUserCapsInfo();

            return ResultInfo.Ok;
        }

        #endregion

        #region UserCaps/Licenses

        /// <summary>Call 'userLicenses' Request with syncronization</summary>
        [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
        public static async Task<ResultInfo> UpdateUserLicenses(AppOp.Context ctx)
        {
            if (UserInfo.IsLogin)
            {
                UpdateLicensesResult waitingRequests = null;

                // The lock picks a leader. The first caller creates the shared slot and sends the
                // request. Later callers take the slot and lazily create a semaphore with count 0,
                // so they block until the leader releases it.
                lock (waitingRequestsUpdateLicensesMutex)
                {
                    if (waitingRequestsUpdateLicenses == null)
                        waitingRequestsUpdateLicenses = new UpdateLicensesResult();
                    else
                    {
                        waitingRequests = waitingRequestsUpdateLicenses;
                        if (waitingRequests.semaphoreSlim == null)
                            waitingRequests.semaphoreSlim = new SemaphoreSlim(0);
                    }
                }

                if (waitingRequests != null)
                {
                    try
                    {
                        // Cancellation or any failure while waiting gives this caller
                        // ERROR_ENDED_HTTPREQUEST only; the leader's request keeps running.
                        await waitingRequests.semaphoreSlim.WaitAsync(ctx.CancellationToken).ConfigureAwait(false);
                        return waitingRequests.resultInfo;
                    }
                    catch
                    {
                        return new ResultInfo(Result.ERROR_ENDED_HTTPREQUEST);
                    }
                }

                // The user id is captured before the await so that a relogin or logout during the
                // request can be detected.
                var login = UserInfo.CurrentUser?.UserId;

                var (ret, json) = await Web.RequestTryAsync(ctx, Web.Methods.userLicenses).ConfigureAwait(false);
                try
                {
                    if (ret.IsOk)
                    {
                        // Licenses are stored only on the same user who was logged in when the
                        // request started. Otherwise the result becomes TASK_INTERRUPTED, naming
                        // relogin or logout.
                        if (UserInfo.CurrentUser?.UserId == login)
                            UserInfo.CurrentUser.SetLicenses(json.Data);
                        else
                            ret = new ResultInfo(Result.TASK_INTERRUPTED, UserInfo.IsLogin ? "User relogin" : "User logout");
                    }
                }
                catch (Exception ex)
                {
                    ret = ProcessAsyncExceptionInfo(ex);
                }
                json?.Dispose();

                // Clearing the slot under the lock lets the next caller start a fresh request. Any
                // caller that joined before this point receives this result.
                lock (waitingRequestsUpdateLicensesMutex)
                {
                    waitingRequests = waitingRequestsUpdateLicenses;
                    waitingRequestsUpdateLicenses = null;
                }
                if (waitingRequests != null)
                {
                    waitingRequests.resultInfo = ret;
                    // resultInfo is written before the release, so woken waiters read it.
                    // Release(int.MaxValue) wakes all of them at once. The semaphore is null when
                    // nobody waited.
                    waitingRequests.semaphoreSlim?.Release(int.MaxValue);
                }

                return ret;
            }
            else
                return new ResultInfo(Result.ERROR_BAD_LOGIN_PASSWORD);
        }

        [SuppressMessage("ReSharper", "AccessToDisposedClosure")]
        public static async ValueTask<(ResultInfo, UserInfo.License)> GetLicenseById(AppOp.Context ctx, int id)
        {
            var licenseObj = UserInfo.CurrentUser.GetLicenseById(id);
            if (licenseObj != null) return (ResultInfo.Ok, licenseObj.Value);

            // On a failed request or a null answer, the caller gets the error result with a
            // default License.
            var (ret, json) = await Web.RequestTryAsync(ctx, Web.Methods.licenseGet, new[] { Web.LICENSE_ID_TAG, id.ToString() }).ConfigureAwait(false);
            var lic = default(UserInfo.License);
            if (ret.IsOk && json != null) using (json) lic.Set(json.Data);

            return (ret, lic);
        }

        #endregion /Licenses

        #region /user

        /// <summary>The fields UserEdit sends; "errors" in a failed answer is read for these names.</summary>
        static readonly string[] userEditFields = { "email", "oldpassword", "newpassword", "firstname", "lastname", "receiveemails" };

        /// <summary>Name/value pairs without the pairs whose value is null (those fields are not sent).</summary>
        static string[] skipNullFields(string[] pairs)
        {
            var ret = new List<string>(pairs.Length);
            // The condition i + 1 < pairs.Length drops a trailing name that has no value. For
            // example, {"a","1","b",null} becomes {"a","1"}.
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                if (pairs[i + 1] != null)
                {
                    ret.Add(pairs[i]);
                    ret.Add(pairs[i + 1]);
                }
            return ret.ToArray();
        }

        public static async Task<(ResultInfo, Dictionary<string, string>)> UserEdit(AppOp.Context ctx, string email, string oldpassword, string newpassword, string firstName, string lastName, bool? receiveemails)
        {
            Dictionary<string, string> errors = null;
            // A null argument leaves that field out of the request. receiveemails is sent as the
            // lowercase string "true" or "false".
            var (ret, json) = await Web.RequestTryAsync(ctx, Web.Methods.userEdit, skipNullFields(new[]
            {
                "email", email, "oldpassword", oldpassword, "newpassword", newpassword,
                "firstname", firstName, "lastname", lastName, "receiveemails", receiveemails == null ? null : (receiveemails.Value ? "true" : "false"),
            })).ConfigureAwait(false);
            if (ret.IsOk)
                json?.Dispose();
            else if (json is {} p)
            {
                using (p)
                {
                    var errorsJson = default(JsonElement);
                    // errors stays null on success or when "errors" is missing or not a JSON
                    // object. Only keys listed in userEditFields are copied.
                    if (json.Data.TryGetValue("errors", ref errorsJson) && errorsJson.ValueKind == JsonValueKind.Object)
                    {
                        errors = new Dictionary<string, string>();
                        foreach (var key in userEditFields)
                        {
                            if (errorsJson.TryGetValue(key, out string vstr))
                                errors.Add(key, vstr);
                        }
                    }
                }
            }
            return (ret, errors);
        }

        #endregion

        #region Remote model

        static async Task<Void> Project_RequestDownloadIndexes(CancellationToken cancellationToken)
        {
            // The project list request is started on the UI context.
            await AppOp.AsyncUtil.SynchronizationContextUI;
            var tcs = new TaskCompletionSource<Void>();
            var worker = Request_GetProjectsList();
            // The task completes with Ok when the worker ends, or with TASK_INTERRUPTED when the
            // token is cancelled, whichever comes first. TrySetResult makes the later one a no-op.
            worker.OnEnded += _ => tcs.TrySetResult(new Void(ResultInfo.Ok));
            cancellationToken.Register(() => tcs.TrySetResult(new Void(new ResultInfo(Result.TASK_INTERRUPTED))));
            return await tcs.Task;
        }

        #endregion Remote model
    }
}
