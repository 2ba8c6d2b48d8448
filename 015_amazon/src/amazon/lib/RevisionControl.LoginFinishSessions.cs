/*
 * Runs the later steps of an online login: the credential step that may stop for a second factor,
 * finishing a login from a stored ticket, logging out, and listing the server's active sessions.
 * The first three check first for a shared online delegate. When one is set and Web.IsNotDorviLin
 * holds, they hand the work to it and turn its callback into an awaitable task. Otherwise they
 * call the web API, then resume on the UI synchronization context before raising login or logout
 * events. Session listing needs a current ticket and picks its request by whether that ticket is
 * temporary.
 */
using Microsoft.IO;
using Sentry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using vim;
using vim.AppOp;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary> Asynchronously performs multi-step authentication, see RevisionControl.Login(...) </summary>
        public static async Task<(ResultInfo ok, ServerNode region, string key2fa, string method2fa)>
            LoginCommonAsync(vim.AppOp.Context ctx, string userName, char[] password, ServerNode region, bool rememberMy)
        {
            // A null or empty user name returns NotLoggedIn at once, with the caller's region
            // echoed back and no second-factor key or method, before any delegate or network call.
            if (string.IsNullOrEmpty(userName))
            {
                Log.Write("ERROR at Login : userName is null");
                return (new ResultInfo(Result.NotLoggedIn), region, null, null);
            }

            if (Web.IsNotDorviLin && sharedOnlineLogin2faDelegate != null)
            {
                var tcs = new TaskCompletionSource<(ResultInfo ok, ServerNode region, string key2fa, string method2fa)>();
                // The returned task completes only when the delegate invokes this callback, which
                // passes the delegate's four results straight through.
                sharedOnlineLogin2faDelegate(userName, password, region, rememberMy, (ServerNode reg, string key2fa, string method2fa, ResultInfo resInfo) =>
                {
                    // On a failure other than NeedSetup2fa, a region reported by the delegate
                    // becomes the active Web region before the result is returned.
                    if ((!resInfo.IsOk) && (resInfo.res != Result.NeedSetup2fa) && (reg != null))
                    {
                        Web.ChangeRegion(reg);
                    }
                    tcs.SetResult((resInfo, reg, key2fa, method2fa));
                });
                return await tcs.Task.ConfigureAwait(false);
            }

            var (ok, ticket, usedRegion, ticket2faKey, sentTo2faMethod) = await GetAuth2faTicketAsync(ctx, userName, password, region).ConfigureAwait(false);

            // An Ok result without a ticket means the credentials passed but a second factor is
            // still outstanding, so the result is downgraded to Need2fa and no login event fires.
            if (ok.IsOk && ticket == null)
                ok = new ResultInfo(Result.Need2fa);

            // Code after this await runs on the UI context, so login event handlers run there and
            // not on the thread-pool thread left by ConfigureAwait(false).
            await AsyncUtil.SynchronizationContextUI;

            // NeedSetup2fa raises only the temporary-login event. Full success raises the login
            // event and starts a capability refresh whose task is discarded.
            if (ok.res == Result.NeedSetup2fa)
                InvokeOnCurrentUserLoginTemporary();
            else if (ok.IsOk)
            {
                InvokeOnCurrentUserLogin();
                _ = RequestUpdateUserCapsInfo();
            }
            return (ok, usedRegion, ticket2faKey, sentTo2faMethod);

        }

        public static async Task<ResultInfo> LoginFinishAsync(vim.AppOp.Context ctx)
        {
            if (Web.IsNotDorviLin && sharedOnlineLoginFinishDelegate != null)
            {
                var tcs = new TaskCompletionSource<ResultInfo>();
                sharedOnlineLoginFinishDelegate((ResultInfo res) =>
                {
                    tcs.SetResult(res);
                });
                return await tcs.Task.ConfigureAwait(false);
            }

            ResultInfo res = ResultInfo.Ok;
            // Finishing requires an existing ticket. The token taken from it is sent with the
            // device id to sessionsTicketAuth.
            if (vim.UserInfo.CurrentTicket != null)
            {
                Start(vim.UserInfo.CurrentUserEMail, "loginFinish");
                vim.ITicket userTicket = null;
                // The ticket value must split into user name, token and a third field, and only
                // the token is used. If it cannot be split, the result is BadTicket and no request
                // is made.
                if (ralveto.Utils.ExtractUserNameAndToken(vim.UserInfo.CurrentTicket.Value, out string _, out string token, out string _))
                {
                    Web.ResultJson resultJson;
                    (res, resultJson) = await Web.RequestTryAsync(ctx, Web.Methods.sessionsTicketAuth, new[]
                    {
                        "authTicket", token,
                        "deviceId", Web.DeviceId,
                    }).ConfigureAwait(false);
                    // NeedSetup2fa answers are parsed as well. The body must be a JSON object, and
                    // parseAnswerAuthRequest may overwrite res through its ref parameter. The
                    // using block disposes the response after parsing.
                    if ((res.IsOk || res.res == Result.NeedSetup2fa) && resultJson != null)
                        if (resultJson.Data.ValueKind == JsonValueKind.Object)
                        {
                            using (resultJson)
                                userTicket = RevisionControl.parseAnswerAuthRequest(resultJson.Data, vim.UserInfo.CurrentUser.ServerRegion, ref res);
                        }
                }
                else
                    res = new ResultInfo(Result.BadTicket);
            }
            else
                res = new ResultInfo(Result.NotLoggedIn);

            await AsyncUtil.SynchronizationContextUI;

            // Same event order as LoginCommonAsync, except that any other failure is logged here.
            if (res.res == Result.NeedSetup2fa)
                InvokeOnCurrentUserLoginTemporary();
            else if (res.IsOk)
            {
                InvokeOnCurrentUserLogin();
                _ = RequestUpdateUserCapsInfo();
            }
            else
            {
                Log.Write($"Error while LoginFinish. res={res}");
            }
            return res;
        }

        public static async Task<ResultInfo> LogoutAsync(vim.AppOp.Context ctx)
        {
            if (Web.IsNotDorviLin && sharedOnlineLogoutDelegate != null)
            {
                var tcs = new TaskCompletionSource<ResultInfo>();
                sharedOnlineLogoutDelegate((ResultInfo res) =>
                {
                    tcs.SetResult(res);
                });
                return await tcs.Task.ConfigureAwait(false);
            }

            ResultInfo res = ResultInfo.Ok;
            if (vim.UserInfo.CurrentUser != null)
            {
                Start(vim.UserInfo.CurrentUserEMail, "logout");
                // The server is told to log out only when the ticket is known to be non-temporary.
                // A null ticket compares as not equal to false, so it skips the request.
                if (vim.UserInfo.CurrentUser.Ticket?.Temporary == false)
                {
                    Web.ResultJson resultJson;
                    (res, resultJson) = await Web.RequestTryAsync(ctx, Web.Methods.userLogout).ConfigureAwait(false);
                    // Unauthorized is turned into Ok, so the caller sees success and no error is
                    // logged for that answer.
                    if (res.res == Result.Unauthorized)
                        res = ResultInfo.Ok;
                    resultJson?.Dispose();
                }
            }
            else
                res = new ResultInfo(Result.NotLoggedIn);

            await AsyncUtil.SynchronizationContextUI;

            // The local user is cleared and the logout event raised even when the server request
            // failed. This runs on the UI context.
            if (vim.UserInfo.CurrentUser != null)
            {
                vim.UserInfo.CurrentUser = null;
                InvokeOnCurrentUserLogout(false);
            }
            if (!res.IsOk)
            {
                Log.Write($"Error while Logout. res={res}");
            }
            return res;
        }
        /// <summary>
        /// Holds a session-list response. The constructor sets a zero limit and empty collections,
        /// so a failed request still yields non-null members.
        /// </summary>
        public class Sessions
        {
            public int AppLimit { get; set; }
            public string[] LogonHistory { get; set; }
            public List<Session> Lst { get; set; }

            public Sessions()
            {
                AppLimit = 0;
                LogonHistory = Array.Empty<string>();
                Lst = new List<Session>();
            }
        }

        public static async Task<(ResultInfo, Sessions)> CurrentSessions(vim.AppOp.Context ctx)
        {
            ResultInfo res = ResultInfo.Ok;
            var sessions = new Sessions();
            if (vim.UserInfo.CurrentTicket != null)
            {
                Start(vim.UserInfo.CurrentUserEMail, "Sessions");
                Web.ResultJson resultJson = null;
                // A temporary ticket queries sessionsTicketData with the token extracted from it,
                // while a permanent one calls sessionsData with no parameters.
                if (vim.UserInfo.CurrentTicket.Temporary)
                {
                    if (ralveto.Utils.ExtractUserNameAndToken(vim.UserInfo.CurrentTicket.Value, out string _, out string token, out string _))
                    {
                        (res, resultJson) = await Web.RequestTryAsync(ctx, Web.Methods.sessionsTicketData, new[]
                        {
                            "authTicket", token,
                        }).ConfigureAwait(false);
                    }
                    else
                        res = new ResultInfo(Result.BadTicket);
                }
                else
                    (res, resultJson) = await Web.RequestTryAsync(ctx, Web.Methods.sessionsData);
                // The body is read whenever one came back, regardless of res. A missing appLimit
                // leaves the limit at 0, and a missing or non-array currentSessions leaves the
                // list empty.
                if (resultJson != null)
                {
                    if (resultJson.Data.ValueKind == JsonValueKind.Object)
                    {
                        if (resultJson.Data.TryGetValue("appLimit", out int appLimit))
                            sessions.AppLimit = appLimit;
                        if (resultJson.Data.TryGetValue("currentSessions", out JsonElement prop) && prop.ValueKind == JsonValueKind.Array)
                        {
                            var length = prop.GetArrayLength();
                            // Each array element becomes one Session, in server order. For
                            // example, three elements give Lst.Count of 3.
                            for (int i = 0; i < length; ++i)
                            {
                                sessions.Lst.Add(new Session(prop[i]));
                            }
                        }
                    }
                }
                resultJson?.Dispose();
            }
            else
                res = new ResultInfo(Result.NotLoggedIn);
            // On any failure the empty Sessions object is still returned alongside the error
            // result.
            return (res, sessions);
        }
    }
}
