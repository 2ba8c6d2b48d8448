using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using vim;
using vim.AppOp;
using ralveto;
using ProjectRef = ralveto.ProjectReference;
using AppOp = vim.AppOp;

namespace amazon.lib
{
    public static partial class RevisionControl
    {

        public static ResultInfo RequestUpdateUserCapsInfo()
        {
            var mth = MethodBase.GetCurrentMethod();

            DateTime now = DateTime.Now;
            var state = new RequestCheckState(now, UserInfo.CurrentUser?.UserId);
            lock (requestUpdateUserCapsInfoLock)
            {
                // Throttle: while an earlier request started less than waitSecs ago, new calls
                // return TooSoon instead of issuing a second request.
                if (requestUpdateUserCapsInfoState is not null && requestUpdateUserCapsInfoState.time.AddSeconds(RequestCheckState.waitSecs) > now)
                {
                    ResultInfo info = new ResultInfo(Result.TooSoon, mth);
                    return info;
                }
                requestUpdateUserCapsInfoState = state;
            }

            _ = Task.Run(async () =>
            {
                var res = await Web.RequestTryAsync(ResourceGuard.App.NewContext(), Web.Methods.regionServices).ConfigureAwait(false);

                await AsyncUtil.UI;

                // Offline users skip both applying and retrying, so the state stays set and later
                // calls are throttled until waitSecs has passed.
                if (UserInfo.CurrentUser?.State != UserInfo.UserState.Offline)
                {
                    lock (requestUpdateUserCapsInfoLock)
                    {
                        // A newer request has replaced this state, so this result is stale and the
                        // newer call will apply its own.
                        if (requestUpdateUserCapsInfoState != state)
                        {
                            res.resJson?.Dispose();
                            return;
                        }
                        requestUpdateUserCapsInfoState = null;
                        // The user changed or logged out while the request was in flight; applying
                        // these capabilities would give them to the wrong account.
                        if (state.userId != UserInfo.CurrentUser?.UserId || UserInfo.CurrentUser is null)
                        {
                            res.resJson?.Dispose();
                            return;
                        }
                    }

                    if (res.res.IsOk && res.resJson is not null)
                    {
                        var data = res.resJson.Data;

                        UserInfo.CurrentUser.UpdateCaps_v4(data);

                        Log.Write("Services : {0}", data.ToString());

                        RevisionControl.InvokeOnCurrentUserReady();
                    }
                    else if (Web.LastConnected)
                    {
                        // Retry only when the last connection attempt succeeded; this reschedules
                        // through the public entry point, so the 10-second delay normally exceeds
                        // the throttle window only because the state was cleared above.
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(10 * 1000);
                            RequestUpdateUserCapsInfo();
                        });
                    }
                }
                // Every path that reaches here disposes the response once; the early returns
                // dispose it themselves.
                res.resJson?.Dispose();
            });

            return ResultInfo.Ok;
        }

        /// <summary>
        /// The awaited form of RequestUpdateUserCapsInfo: fetches the region services now and applies
        /// them to the current user (on the UI thread) before returning; a request failure is returned.
        /// </summary>
        // the scheduler's (020) call, made from a worker thread that waits for the answer
        public static ResultInfo WaitUpdateUserCapsInfo() => WaitUpdateUserCapsInfoAsync(new Context("WaitUpdateUserCapsInfo")).GetAwaiter().GetResult();

        public static async Task<ResultInfo> WaitUpdateUserCapsInfoAsync(Context ctx)
        {
            string userId = UserInfo.CurrentUser?.UserId;
            var (res, json) = await Web.RequestTryAsync(ctx, Web.Methods.regionServices).ConfigureAwait(false);
            using (json)
            {
                if (!res.IsOk || json is null)
                    return res.IsOk ? new ResultInfo(Result.BadResponse, "no services data") : res;
                await AsyncUtil.UI;
                // Capabilities fetched for one account are never given to another.
                if (userId != UserInfo.CurrentUser?.UserId)
                    return new ResultInfo(Result.TASK_INTERRUPTED, UserInfo.IsLogin ? "User relogin" : "User logout");
                UserInfo.CurrentUser.UpdateCaps_v4(json.Data);
                RevisionControl.InvokeOnCurrentUserReady();
                return ResultInfo.Ok;
            }
        }

        public static ResultInfo RequestCheckTicket()
        {
            var mth = MethodBase.GetCurrentMethod();
            var now = DateTime.Now;
            var state = new RequestCheckState(now, UserInfo.CurrentUser?.UserId);
            lock (requestCheckTicketLock)
            {
                if (requestCheckTicketState is not null && requestCheckTicketState.time.AddSeconds(RequestCheckState.waitSecs) > now)
                {
                    return new ResultInfo(Result.TooSoon, mth);
                }
                requestCheckTicketState = state;
            }

            _ = Task.Run(async () =>
            {
                var rr = await Web.RequestTryAsync(ResourceGuard.App.NewContext(), Web.Methods.userAuthCheck).ConfigureAwait(false);
                // Only the result code is needed, so the response body is released before
                // switching to the UI thread.
                rr.resJson?.Dispose();
                var res = rr.res;

                await AsyncUtil.UI;

                lock (requestCheckTicketLock)
                {
                    // Same stale-result and user-change checks as the capabilities request, so an
                    // older ticket check never logs out a newer session.
                    if (requestCheckTicketState != state)
                    {
                        return;
                    }
                    requestCheckTicketState = null;
                    if (state.userId != UserInfo.CurrentUser?.UserId)
                    {
                        return;
                    }
                }

                switch (res.res)
                {
                    // The server rejected the ticket: clear the local session and raise logout,
                    // but only if someone is still logged in.
                    case Result.WebNotLogined:
                    {
                        if (UserInfo.IsLogin)
                        {
                            UserInfo.CurrentUser = null;
                            RevisionControl.InvokeOnCurrentUserLogout(true);
                        }
                        // The flag is set on both definite answers (rejected or accepted) and
                        // never on a network failure, which retries instead.
                        RevisionControl.TicketCheckedAfterStartup = true;
                    }
                    break;

                    case Result.Ok:
                    {
                        // A valid ticket triggers a capabilities refresh and an avatar fetch.
                        RevisionControl.RequestUpdateUserCapsInfo();
                        UserInfo user = UserInfo.CurrentUser;
                        _ = Task.Run(async () =>
                        {
                            // The captured user is compared before and after the avatar request so
                            // a logout or account switch in between drops the result.
                            if (user != UserInfo.CurrentUser)
                            {
                                return;
                            }

                            (ResultInfo avatarRes, string avatarUrl, string uuid) = await GetAvatarAsync(ResourceGuard.App.NewContext(), user.UserId).ConfigureAwait(false);

                            await AsyncUtil.UI;

                            if (user == UserInfo.CurrentUser && avatarRes.IsOk)
                            {
                                UserInfo.CurrentUser.UpdateAvatar(avatarUrl);
                                UserInfo.CurrentUser.UpdateUuid(uuid);
                                RevisionControl.InvokeOnCurrentUserAvatar();
                            }
                        });
                        RevisionControl.TicketCheckedAfterStartup = true;
                    }
                    break;

                    // Network-type failures keep the session and retry after 10 seconds while the
                    // connection was last known to work.
                    default: // e.g. no network connection
                    {
                        if (Web.LastConnected)
                        {
                            _ = Task.Run(async () =>
                            {
                                await Task.Delay(10 * 1000);
                                RequestCheckTicket();
                            });
                        }
                    }
                    break;
                }
            });

            return ResultInfo.Ok;
        }


        /// <summary>Reads the avatar link and uuid of a user from the server's user record (user?id=).</summary>
        static async Task<(ResultInfo, string avatarUrl, string uuid)> GetAvatarAsync(Context ctx, string userId)
        {
            var (res, json) = await Web.RequestTryAsync(ctx, Web.Methods.userGet, "id", userId).ConfigureAwait(false);
            using (json)
            {
                if (!res.IsOk)
                    return (res, null, null);
                try
                {
                    var user = new UserInfo(json.Data);
                    return (ResultInfo.Ok, user.AvatarUrl, user.Uuid);
                }
                catch (Exception e)
                {
                    return (ProcessAsyncExceptionInfo(e), null, null);
                }
            }
        }

#if PROJECT_REF_EXPORT_LAYER // out of the build: needs a project-reference export layer the tree does not hold (ProjectReferenceArgs, PointDbProject, IProgressFullClientConsole, IReportUi, Web.ClientInfo); nothing calls it
        /// <summary>
        /// Opens or clones the source project, generates an exported copy (with issues when
        /// requested) and returns its reference; the global progress reporter and sync meter scale
        /// are swapped for the duration and restored in finally blocks.
        /// </summary>
        public static async Task<(ResultInfo, ProjectRef)> ExportProjectRef(
                        Context ctx, ProjectRef srcRef, ITaskSheetsUnlinkFromCDE taskSheetsUnlinkFromCDE, bool exportIssues,
                        AppOp.IProgressReporter pr, int revision, string newTitle, CancellationToken t)
        {
            // An invalid source returns BadCaller before any global state is changed, so the
            // finally blocks have nothing to restore.
            if (!srcRef.IsValid)
            {
                return (ResultInfo.BadCaller, null);
            }

            IProgressReporter? oldPr = AppOp.progressReporter;
            AppOp.progressReporter = pr;

            try
            {

                using (ctx = ctx.Add(nameof(ExportProjectRef)))
                {
                    Web.ClientInfo? info = pr as Web.ClientInfo;
                    
                    // For now, this is a silly way to prepare ClientInfo to work with some limited ProgressConsole.
                    // Once clients are unified, it should be straighforward elsewhere:
                    IReportUi? fake_rpt_ui = pr as IReportUi;
                    if (fake_rpt_ui is not null  &&  info is null)
                    {
                        IProgressFullClientConsole prog = new IProgressFullClientConsole(fake_rpt_ui);
                        info = new Web.ClientInfo(prog, prog);
                        info.log.On_LogWeb_Response(new Web.ResultInfo(Result.Ok), prog);
                        AppOp.progressReporter = prog;
                    }
                    // The sync meter is halved while the export runs and restored even if it
                    // throws or is cancelled.
                    float oldSync = Web.syncMeterScale;
                    Web.syncMeterScale = 0.5f;
                    try
                    {
                        ClouderProject src = await RevisionControl.OpenOrCloneProjectRef(ctx, srcRef,
                              new vim.AppOp.ProjectReferenceArgs(0, 0).Configure(pr: pr), 
                              rep: pr as IProgress,
                              ct: t);

                        (ResultInfo res, ProjectRef dstProjRef) = await src.GenerateProjectCopyForExportWithConvertingAsync(ctx, 
                            (cr, ti) => taskSheetsUnlinkFromCDE(cr, ti, false),
                            (cr, ti) => taskSheetsUnlinkFromCDE(cr, ti, true),
                            exportIssues, info, revision, newTitle, t).ConfigureAwait(false);

                        if (!res.IsOk)
                        {
                            return (res, null);
                        }

                        // Closing the opened project happens only on success; a failed export
                        // returns with it still open.
                        await PointDbProject.OpenedProject.Close(ctx, false, true).ConfigureAwait(false);

                        return (ResultInfo.Ok, dstProjRef);
                    }
                    finally
                    {
                        Web.syncMeterScale = oldSync;
                    }
                }
            }
            finally
            {
                AppOp.progressReporter = oldPr;
            }
        }
#endif
    }
}
