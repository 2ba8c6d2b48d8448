/*
 * Runs two SSO handshakes and one project setting change through the Web request helpers. Each
 * init method sends an init request, stores the returned check path or check key in a shared
 * static field (ssoState or ssoLicenseState), and hands the login page path back to the caller.
 * The matching check method then polls with that stored state: it returns Connecting while the
 * server reports status 0, and it clears the state once the session finishes or fails. The init
 * call must therefore come before its check call. The last method toggles whether regular issues
 * can be created in a project, either locally or through a projectEdit request, and then notifies
 * property listeners.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Sentry;
using ralveto;
using vim;
using vim.AppOp;
namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>
        /// Polls the check path stored by RequestSsoInitAsync. A response carrying a token or
        /// authTicket becomes a ticket and completes login through SsoLogedinAsync. Status 0 yields
        /// Connecting so the caller polls again. Any other status clears ssoState, so a new init is
        /// needed before checking again.
        /// </summary>
        public static async Task<ResultInfo> RequestSsoCheckAsync(Context ctx)
        {
            if (UserInfo.IsLogin)
                return ResultInfo.Ok;

            // ssoState is set only by a successful RequestSsoInitAsync, so without it there is no
            // check path to query.
            if (ssoState == null)
            {
                var res = new ResultInfo(Result.SsoError, ("SSO session not inited"));
                Log.Write("RequestSsoCheck err: {0}", res.ToString());
                return res;
            }

            if (!Web.LastConnected)
            {
                var res = new ResultInfo(Result.NetworkConnectionFail);
                Log.Write("RequestSsoCheck err: {0}", res.ToString());
                return res;
            }

            Web.SendRequestAsyncArgs args = new Web.SendRequestAsyncArgs();
            args.metadata = new System.Collections.Specialized.NameValueCollection();
            args.requestString = ssoState.path_to_check + "?deviceId=" + Web.DeviceId;
            args.contentString = string.Empty;

            var (e, request) = await Web.SendRequestInvokeAsync(ctx, null, args).ConfigureAwait(false);
            // Resumes on the UI synchronization context before ssoState is read or changed below.
            // RequestSsoInitAsync does not do this.
            await AsyncUtil.SynchronizationContextUI;
            if (e != null)
            {
                ExceptionSubmit.AddBreadcumb("RequestSsoCheck", "Web");
                var res = ProcessAsyncExceptionInfo(e);
                Log.Write("RequestSsoCheck : {0} {1}", args.requestString, !string.IsNullOrEmpty(res.info) ? res.info : res.res.ToString());
                return res;
            }

            var parse = Web.ParseServerRespond(args.requestString, request.ResponseType, request.Response, args.checkTicket);
            var err = parse.resInfo;
            var response = parse.data;
            // SsoAlreadyLogedIn is handled like success here, because its payload can still carry
            // a ticket.
            if (err.IsOk || err.res == Result.SsoAlreadyLogedIn)
            {
                // The property pattern also rejects a null response. Null or non-object data falls
                // through to the parse-error log at the end.
                if (response is { Data.ValueKind: JsonValueKind.Object })
                {
                    using Web.ResultJson jsonResult = response;
                    JsonElement token = default, ticket = default;
                    // Either key only selects this branch. Utils.CreateTicket reads response.Data
                    // itself, so the token and ticket locals are not used afterwards.
                    if (response.Data.TryGetValue("token", ref token) ||
                        response.Data.TryGetValue("authTicket", ref ticket))
                    {
                        // Tells CreateTicket whether the server reported that the user was already
                        // logged in.
                        bool did = err.res == Result.SsoAlreadyLogedIn;
                        err = Utils.CreateTicket(response.Data, did, out ITicket tk, out string email);
                        if (!err.IsOk)
                        {
                            ssoState = null;
                            return err;
                        }
                        // The region is copied before ssoState is cleared, because clearing first
                        // would lose it. The session is closed before the awaited login.
                        var region = ssoState.region;                        
                        ssoState = null;
                        return await SsoLogedinAsync(region, email, tk).ConfigureAwait(false);
                    }
                    else
                    {
                        // The -1 default remains if "status" is absent, and that takes the error
                        // branch, which ends the session.
                        int status = -1;
                        response.Data.TryGetValue("status", out status);
                        if (status == 0)
                        {
                            err = new ResultInfo(Result.Connecting);
                        }
                        else
                        {
                            ssoState = null;
                            err = new ResultInfo(Result.SsoError, ("Error check sso"));
                            Log.Write("RequestSsoCheck status: {0}, err: {1}", status, err.ToString());
                        }
                        return err;
                    }
                }
            }

            Log.Write("RequestSsoCheck parse err: {0}", err.ToString());
            return err;
        }

        /// <summary>
        /// "path_to_login" Adress for redirect on login page (if available)
        /// "path_to_check" Adress for check logedin state, call it for check that logedin completed.
        /// </summary>
        public static async Task<(ResultInfo, string)> RequestSsoInitAsync(Context ctx, ServerNode region)
        {
            // Drops any previous session up front, so a failed init leaves no stale check path
            // behind.
            ssoState = null;
            // The null-conditional chain catches any missing link. The if-chain below names the
            // first missing one for the log; for example, a region with null services logs
            // "region.services is null".
            if (region?.services?.api?.host == null)
            {
                var res = new ResultInfo(Result.SsoNullRegion);
                var node = string.Empty;
                if (region == null)
                    node = "region";
                else if (region.services == null)
                    node = "region.services";
                else if (region.services.api == null)
                    node = "region.services.api";                        
                else
                    node = "region.services.api.host";
                
                Log.Write("RequestSsoInit " + node + " is null");
                return (res, null);
            }

            if (UserInfo.IsLogin)
            {
                var res = new ResultInfo(Result.SsoError, ("Already is logedin"));
                Log.Write("RequestSsoInit err: {0}", res.ToString());
                return (res, null);
            }

            if (!Web.LastConnected)
            {
                var res = new ResultInfo(Result.NetworkConnectionFail);
                Log.Write("RequestSsoInit err: {0}", res.ToString());
                return (res, null);
            }

            string url = "https://" + region.services.api.host + "/" + Web.API_VerStr + Web.MakeMethodString(Web.Methods.userSsoInit);
            Web.SendRequestAsyncArgs args = new Web.SendRequestAsyncArgs();
            args.metadata = new System.Collections.Specialized.NameValueCollection();
            args.requestString = url;
            args.contentString = string.Empty;

            var (e, request) = await Web.SendRequestInvokeAsync(ctx, null, args).ConfigureAwait(false);
            if (e != null)
            {
                ExceptionSubmit.AddBreadcumb("RequestSsoInitAsync", "Web");
                var err = ProcessAsyncExceptionInfo(e);
                Log.Write("RequestSsoInit : {0} {1}", args.requestString, !string.IsNullOrEmpty(err.info) ? err.info : err.res.ToString());
                return (err, null);
            }

            var parse = Web.ParseServerRespond(args.requestString, request.ResponseType, request.Response, args.checkTicket);
            var info = parse.resInfo;
            string path_to_login = null, path_to_check = null;
            var jsonResult = parse.data;
            // A failed request, null data or non-object data skips storing a session, logs the
            // result and returns a null login path.
            if (info.IsOk && jsonResult != null)
            {
                if (jsonResult.Data.ValueKind == JsonValueKind.Object)
                {
                    using (jsonResult)
                    {
                        var root = jsonResult.Data;
                        root.TryGetValue("path_to_login", out path_to_login);
                        root.TryGetValue("path_to_check", out path_to_check);

                        // ssoState is stored with whatever the path_to_check lookup produced, and
                        // RequestSsoCheckAsync builds its request URL from that value.
                        ssoState = new SsoState()
                        {
                            region = region,
                            path_to_check = path_to_check,
                        };
                    }

                    // The caller receives path_to_login to show the login page, then polls with
                    // RequestSsoCheckAsync.
                    return (info, path_to_login);
                }
            }

            Log.Write("RequestSsoInit err: {0}", info.ToString());
            return (info, path_to_login);
        }


        /// <summary>
        /// Polls the license SSO session using the check key saved by RequestSsoLicenseInitAsync.
        /// Status 0 returns Connecting and keeps the session. Status 1 clears it and leaves the
        /// request result unchanged. Any other status clears it and returns SsoError. Unlike
        /// RequestSsoCheckAsync, it does not complete a login.
        /// </summary>
        public static async Task<ResultInfo> RequestSsoLicenseCheckAsync(Context ctx)
        {
            if (ssoLicenseState == null)
            {
                var err = new ResultInfo(Result.SsoError, ("SSO session not inited"));
                Log.Write("RequestSsoLicenseCheck err: {0}", err.ToString());
                return err;
            }

            // Arguments after the method are passed as name and value pairs: the check key under
            // PROJECT_ID_TAG and the device id under "device_id".
            var (err2, json) = await Web.RequestTryAsync(ctx, Web.Methods.userSsoLicCheck, Web.PROJECT_ID_TAG, ssoLicenseState.check_key, "device_id", Web.DeviceId).ConfigureAwait(false);
            if (err2.IsOk && json != null)
            {
                if (json.Data.ValueKind == JsonValueKind.Object)
                {
                    // The -1 default remains when "status" is missing, so that case ends in the
                    // SsoError branch.
                    int status = -1;
                    using Web.ResultJson jsonResult = json;
                    json.Data.TryGetValue("status", out status);
                    if (status == 0)
                    {
                        err2 = new ResultInfo(Result.Connecting);
                    }
                    else if (status == 1)
                    {
                        ssoLicenseState = null;
                    }
                    else
                    {
                        ssoLicenseState = null;
                        err2 = new ResultInfo(Result.SsoError, ("Error check sso"));
                    }
                }
            }

            // Any non-Ok outcome is logged here, whether it came from the request itself or from
            // the status handling above.
            if (!err2.IsOk)
            {
                Log.Write("RequestSsoLicenseCheck err: {0}", err2.ToString());
            }

            return err2;
        }
        
        /// <summary>
        /// With a license, the init sends its uuid as "licenseUuid"; without one, the request
        /// carries no extra parameters. On an object response, it stores the license and "checkKey"
        /// for RequestSsoLicenseCheckAsync and returns the login path.
        /// </summary>
        public static async Task<(ResultInfo, string)> RequestSsoLicenseInitAsync(Context ctx, UserInfo.License? license)
        {
            ResultInfo res;
            Web.ResultJson responseJson;
            if (license.HasValue)
            {
                (res, responseJson) = await Web.RequestTryAsync(ctx, Web.Methods.userSsoLicInit, "licenseUuid", license.Value.uuid).ConfigureAwait(false);
            }
            else
            {
                (res, responseJson) = await Web.RequestTryAsync(ctx, Web.Methods.userSsoLicInit).ConfigureAwait(false);
            }
            
            string path_to_login = null;

            if (res.IsOk && responseJson != null)
            {
                if (responseJson.Data.ValueKind == JsonValueKind.Object)
                {
                    using Web.ResultJson jsonResult = responseJson;
                    responseJson.Data.TryGetValue("path_to_login", out path_to_login);
                    string checkKey;
                    responseJson.Data.TryGetValue("checkKey", out checkKey);

                    // Replaces any earlier license session. This method never clears
                    // ssoLicenseState on failure, so a previous session survives a failed init.
                    ssoLicenseState = new SsoLicenseState()
                    {
                        license = license,
                        check_key = checkKey
                    };

                    return (res, path_to_login);
                }
            }

            // This point is reached on a failed request or on null or non-object data.
            // path_to_login is then still null.
            Log.Write(string.Format("RequestSsoLicenseInit err: {0}", res));

            return (res, path_to_login);
        }

        /// <summary>
        /// Sets the project's RegularIssuesCreationDisabled flag and returns Ok at once if the
        /// value already matches. A local project is changed directly. An online project needs the
        /// operation to be enabled, and the new value is applied only after the server accepts the
        /// projectEdit request.
        /// </summary>
        public static async Task<ResultInfo> RequestProjectChangeRegularIssuesCreationDisabledAsync(Context ctx, Project project, bool RegularIssuesCreationDisabled)
        {
            if (project.Params.RegularIssuesCreationDisabled == RegularIssuesCreationDisabled)
                return ResultInfo.Ok;

            // local
            if (project.IsLocal)
            {
                // Local projects skip the server, so the value is set before the update call reads
                // it.
                project.Params.RegularIssuesCreationDisabled = RegularIssuesCreationDisabled;

                project.updateProjectRegularIssuesCreationDisabled();
                await AsyncUtil.SynchronizationContextUI;
                onProjectPropsChanged(project);
                return ResultInfo.Ok;
            }

            // online
            {
                // Returns Forbidden without sending any request when the project does not enable
                // this operation.
                if (!project.IsEnable(Marker.OP.ProjectChangeRegularIssuesCreationDisabled))
                    return new ResultInfo(Result.Forbidden);

                // The flag is sent as "1" or "0", keyed by the project's bucket name under
                // PROJECT_ID_TAG.
                var (err, json) = await Web.RequestTryAsync(ctx, Web.Methods.projectEdit,
                    Web.PROJECT_ID_TAG, project.GetProjectReference().BucketName,
                    "disableRegularIssueCreation", RegularIssuesCreationDisabled ? "1" : "0");

                // The project can be disposed while the request is awaited. In that case the
                // stored value is left alone.
                if (err.IsOk && !project.IsDisposed)
                {
                    project.Params.RegularIssuesCreationDisabled = RegularIssuesCreationDisabled;
                    project.updateProjectRegularIssuesCreationDisabled();
                }

                // Listeners are notified on the UI context even when the request failed, as long
                // as the project is still alive.
                if (!project.IsDisposed)
                {
                    await AsyncUtil.SynchronizationContextUI;
                    onProjectPropsChanged(project);
                }

                if (!err.IsOk)
                    return err;
            }

            return ResultInfo.Ok;
        }
    }
}
