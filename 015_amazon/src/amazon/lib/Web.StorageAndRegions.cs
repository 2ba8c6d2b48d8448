/*
 * Resolves the server and region settings the web client talks to, and decides whether failed
 * downloads may be retried. Region lists come from a local custom-regions.json override when it
 * exists and parses; otherwise they are requested from the server. The nearest region, a user's
 * default region and the list of time zones are requested the same way. Each request goes through
 * SendRequestInvokeAsync, and a transport exception is turned into a ResultInfo by
 * RevisionControl.ProcessAsyncExceptionInfo. ChangeRegion and the ApiKey getter both call init,
 * which resets the state that ApiKey reads.
 */
using Sentry;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Sentry.Extensibility;
using ralveto;
using ralveto.JsonParser;
using vim;
using vim.AppOp;
using System.Runtime;
using File = System.IO.File;
using amazon.lib.WebStorage;
using Microsoft.IO;

namespace amazon.lib
{
    public partial class Web
    {
        /// <summary>
        /// Lazily initialised: reading it first runs init(null) if new_api is still null, then
        /// returns evvirelDomain1.
        /// </summary>
        static internal string ApiKey
        {
            get
            {
                if (new_api == null)
                    init(null);
                return evvirelDomain1;
            }
        }
        /// <summary>
        /// Any storage counts as the same when test mode is off. In test mode it matches only if it
        /// is null or its api equals the current ApiKey.
        /// </summary>
        static internal bool CheckSameCloudStorage(ralveto.ProjectParams.CloudStorage storage)
        {
            if (!WebStorage.Client.settings.UseTest)
                return true;

            return storage == null || storage.api == ApiKey;
        }

        /// <summary>
        /// Creates the storage object when null, so callers pass it by ref and always get back a
        /// non-null instance stamped with the current ApiKey.
        /// </summary>
        internal static void UpdateCloudStorageParam(ref ProjectParams.CloudStorage cloudStorage)
        {
            if (cloudStorage == null)
                cloudStorage = new ProjectParams.CloudStorage();

            cloudStorage.api = ApiKey;
        }

        /// <summary>
        /// Returns true in only two cases while retries &lt; maxRetries: an IOException that is not
        /// disk-full and has no ThreadAbortException in its chain, or a wrapper error of
        /// ConnectFailure or IOException. Every other path, including app cancellation, returns
        /// false.
        /// </summary>
        private static bool CanRetryDownloadException(Exception exception, int retries, int maxRetries)
        {
            if (ResourceGuard.App.Token.IsCancellationRequested)
                return false;

            bool canRetry = true;

            // The loop below leaves exception pointing at the innermost inner exception, so the
            // disk-full test, the wrapper cast and the later logs all use that innermost
            // exception.
            if (exception is IOException)
            {
                while (exception.InnerException != null)
                {
                    if (exception.InnerException is ThreadAbortException)
                    {
                        Log.Write("Encountered a IOException caused by a ThreadAbortException. {0}", exception);
                        return false;
                    }
                    exception = exception.InnerException;
                }

                if (ralveto.Utils.IsDiskFull(exception))
                {
                    canRetry = false;
                }
                else if (retries < maxRetries)
                {
                    Log.Write("Encountered an IOException. Retrying, retry {0} of {1}.", retries, maxRetries);
                    return true;
                }
                else
                {
                    canRetry = false;
                }
            }
            // Also reached after the IOException branch, where exception already holds the
            // innermost inner exception.
            WebRequestWrapException wex = exception as WebRequestWrapException;
            if (wex != null)
            {
                // User cancellations are not logged, here or in the final-retry log below.
                if (wex.Wrap.Error != WebRequestWrapErrorEnum.UserCancel)
                    Log.Write(String.Format("Encountered a WebRequestWrapException ({0}) {1}.", wex.Wrap.Error, wex.Wrap.ErrorMessage));

                if (wex.Wrap.Error == WebRequestWrapErrorEnum.ConnectFailure && retries < maxRetries)
                {
                    Log.Write(String.Format("Encountered a WebRequestWrapException ({0}). Retrying, retry {1} of {2}.", wex.Wrap.Error, retries, maxRetries));
                    return true;
                }
                if (wex.Wrap.Error == WebRequestWrapErrorEnum.IOException && retries < maxRetries)
                {
                    Log.Write(String.Format("Encountered an IOException. Retrying, retry {0} of {1}.", retries, maxRetries));
                    return true;
                }
                canRetry = false;
            }

            // Reached when a limit or disk-full case cleared canRetry. Exceptions that are neither
            // IO nor wrapper types keep canRetry true, skip this block and fall through to the
            // non-retryable log.
            if (!canRetry)
            {
                if (wex?.Wrap.Error != WebRequestWrapErrorEnum.UserCancel)
                    Log.Write(String.Format("Encountered a {0}. Reached maximum retries {1}, {2} of {3}.{4}", exception.GetType().Name, exception.GetType().Name, retries, maxRetries, exception));
                return false;
            }
            Log.Write(String.Format("Encountered a non retryable {0}, rethrowing exception.[{1}]", exception.GetType().Name, exception));
            return false;
        }

        /// <summary>
        /// Supports exponential backoff with the given number of retries.
        /// </summary>
        public static TimeSpan GetRetryTimeout(int numRetries)
        {
            // Creates a new Random on every call.
            Random random = new Random();

            // Generate a random value that's somewhere between 0.5 and 1.5.
            double randomMultiplier = (random.NextDouble() * 1) + 0.5;
            // Exponentially back off the wait time. Wait time = multiplier * 2^n.
            var exponentialBackoffTerm = Math.Pow(2, numRetries - 1);
            // Equals 2^numRetries × multiplier, rounded up. For numRetries = 3 this is 4 × 2 = 8
            // seconds scaled into [4, 12), so 4 to 12 seconds. For numRetries = 0 it is 1 × [0.5,
            // 1.5), so 1 or 2 seconds.
            var waitTimeSeconds = Math.Ceiling(exponentialBackoffTerm * 2 * randomMultiplier);
            return TimeSpan.FromSeconds(waitTimeSeconds);
        }

        public static async Task<(ResultInfo, ServerNodes)> GetServersListAsync(Context ctx)
        {
            // The local override file wins over the network, so no request is sent when it reads
            // and parses.
            if (TryReadRegionsFromFile(out var serversListAsync))
            {
                return (ResultInfo.Ok, serversListAsync);
            }

            var args = new SendRequestAsyncArgs();
            args.metadata = new NameValueCollection();
            args.requestString = NodesUrl;

            var (exinfo, webReq) = await SendRequestInvokeAsync(ctx, null, args).ConfigureAwait(false);
            // A transport failure returns the converted result with a default (null) server list
            // and is logged with either its info text or its result code.
            if (exinfo != null)
            {
                ExceptionSubmit.AddBreadcumb("RequestServersListAsync", "Web");
                var res = RevisionControl.ProcessAsyncExceptionInfo(exinfo);
                Log.Write($"RequestServersListAsync : {args.requestString} {(string.IsNullOrEmpty(res.info) ? res.res.ToString() : res.info)}");
                return (res, default);
            }

            try
            {
                var regsl = ServerNodes.FromJson(webReq.Response);

                return (ResultInfo.Ok, regsl);
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                // When parsing fails, the raw response body is put into the error message to help
                // diagnosis.
                return (
                    new ResultInfo(Result.InvalidResponce,
                        "RequestServersList : error parsing responce : " + webReq.Response, ex), default);
            }
        }

        /// <summary>
        /// Looks for the override file in the global working folder. Any read or parse exception is
        /// swallowed and reported as false, so the caller quietly falls back to the network
        /// request.
        /// </summary>
        private static bool TryReadRegionsFromFile(out ServerNodes serversListAsync)
        {
            var filepath = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, "custom-regions.json");

            if (!File.Exists(filepath))
            {
                serversListAsync = null;
                return false;
            }

            try
            {
                Log.Write("Read regions from custom-regions.json");

                var content = File.ReadAllText(filepath).Trim();
                var json = ServerNodes.FromJson(content);
                serversListAsync = json;
                return true;
            }
            catch
            {
                serversListAsync = null;
                return false;
            }
        }

        [Obsolete("Use GetNearestRegionIdAsync(Context)")]
        public static void RequestNearestRegionId(Action<ResultInfo, string> answer)
        {
            // Runs without being awaited, so answer is called later on a thread-pool thread rather
            // than on the caller's thread.
            Task.Run(async () =>
            {
                var (res, strRegion) = await GetNearestRegionIdAsync(CancellationToken.None);
                answer(res, strRegion);
            });

        }
        [Obsolete("Use GetNearestRegionIdAsync(Context)")]
        public static Task<(ResultInfo, string)> GetNearestRegionIdAsync(CancellationToken cancellationToken)
        {
            // Wraps the token in a fresh app context so the context-based overload can be used.
            var ctx = ResourceGuard.App.NewContext("GetNearestRegionIdAsync");
            ctx.CancellationToken = cancellationToken;
            return GetNearestRegionIdAsync(ctx);
        }

        public static async Task<(ResultInfo, string)> GetNearestRegionIdAsync(Context ctx)
        {
            // Builds the URL from NearestNodeSite and API_VerStr, always over https.
            var requestServerString = $"https://{NearestNodeSite}/{API_VerStr}region/services";
            var args = new SendRequestAsyncArgs();
            args.metadata = new NameValueCollection();
            args.requestString = requestServerString;

            var (exinfo, webReq) = await SendRequestInvokeAsync(ctx, null, args).ConfigureAwait(false);
            if (exinfo != null)
            {
                ExceptionSubmit.AddBreadcumb("RequestNearestRegionIdAsync", "Web");
                var res = RevisionControl.ProcessAsyncExceptionInfo(exinfo);
                Log.Write("RequestNearestRegionIdAsync : " + args.requestString + " " + (string.IsNullOrEmpty(res.info) ? res.res.ToString() : res.info));
                return (res, null);
            }

            // Errors reported by the server come back in info, and json is null or must be
            // disposed.
            var (info, json) = ParseServerRespond(args.requestString, webReq.ResponseType, webReq.Response, false, true);
            if (info.IsOk && json != null)
            {
                string id;
                // A missing or empty "id" turns the result into InvalidResponce, but whatever id
                // holds is still returned alongside that error.
                if (!json.Data.TryGetValue("id", out id) || string.IsNullOrEmpty(id))
                {
                    info = new ResultInfo(Result.InvalidResponce, "RequestNearestRegionIdAsync : error parsing responce", null);
                    Log.Write("RequestNearestRegionIdAsync: " + args.requestString + " -> " + webReq.Response + " err: " + info);
                }
                // The parsed response is disposed on both return paths after the values have been
                // read.
                json?.Dispose();
                return (info, id);
            }
            Log.Write("RequestNearestRegionIdAsync: " + args.requestString + " -> " + webReq.Response + " err: " + info);
            json?.Dispose();
            return (info, null);
        }

        internal static ResultInfo ChangeRegion(ServerNode region)
        {
            // A null region is accepted and passed to init as null, the same call ApiKey makes. A
            // non-null region must have both urls and apiUrl.
            if (region != null && (region.urls == null || region.apiUrl == null))
                return new ResultInfo(Result.DataMisaligned, "Invalid region data", null);
            init(region);
            return ResultInfo.Ok;
        }

        internal static async Task<(ResultInfo, string)> GetDefaultUserRegionAsync(Context ctx, string url, string userName, char[] password)
        {
            // Flat list of alternating names and values that AppendParams writes into the request
            // body. The password char array is turned into a string here.
            List<string> eartree = new List<string>() { "login", userName, "password", new string(password), "device_id", DeviceId };

            var method = Methods.userRegion;
            var useSSL = WebStorage.Client.settings.UseSSL;

            // Adds a trailing slash so the API version path joins cleanly, e.g. host becomes host/
            // + API_VerStr + "user/region".
            if (!url.EndsWith("/"))
                url += "/";
            // The scheme follows the client's UseSSL setting, unlike the nearest-region request,
            // which always uses https.
            var requestString = (useSSL ? "https://" : "http://") + url + API_VerStr + "user/region";
            var sb = new StringBuilder();
            AppendParams(sb, method, true, "", eartree.ToArray());
            var contentString = sb.ToString();
            var args = new SendRequestAsyncArgs();
            args.requestString = requestString;
            args.contentString = contentString;

            var (exinfo, webReq) = await SendRequestInvokeAsync(ctx, null, args).ConfigureAwait(false);
            if (exinfo != null)
            {
                ExceptionSubmit.AddBreadcumb("RequestDefaultUserRegionAsync", "Web");
                var res = RevisionControl.ProcessAsyncExceptionInfo(exinfo);
                return (res, null);
            }

            // Parsed with the last flag false, unlike the nearest-region call. The region id is
            // the whole Data value converted to a string.
            var (info, json) = ParseServerRespond(args.requestString, webReq.ResponseType, webReq.Response, false, false);
            string regId = null;
            if (info.IsOk && json != null)
            {
                regId = json.Data.ToString();
            }
            json?.Dispose();
            return (info, regId);
        }

        public static async Task<(ResultInfo, List<string>)> GetWebTimeZoneIdsAsync(Context ctx)
        {
            // The parameter list is empty, so the URL carries only what MakeRequestString adds for
            // the method.
            List<string> eartree = new List<string>() { };

            var method = Methods.userTimeZones;
            var requestString = MakeRequestString(method, true, new NameValueCollection(), eartree.ToArray());
            var args = new SendRequestAsyncArgs();
            args.metadata = new NameValueCollection();
            args.requestString = requestString;

            var (exinfo, webReq) = await SendRequestInvokeAsync(ctx, null, args).ConfigureAwait(false);
            if (exinfo != null)
            {
                var res = RevisionControl.ProcessAsyncExceptionInfo(exinfo);
                return (res, null);
            }

            try
            {
                // Any exception from ParseWebTimeZoneIds becomes InvalidResponce with a null list
                // and the raw response in the message.
                var timeZones = WebResponseParser.ParseWebTimeZoneIds(webReq.Response);
                return (ResultInfo.Ok, timeZones);
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                return (
                    new ResultInfo(Result.InvalidResponce,
                        "RequestWebTimeZoneIdsAsync : error parsing response : " + webReq.Response, ex), default);
            }

        }
    }
}
