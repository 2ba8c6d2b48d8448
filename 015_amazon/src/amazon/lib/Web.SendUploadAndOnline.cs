/*
 * Runs a shared, prioritized queue for outgoing web requests that caps how many are in flight, and
 * builds on it helpers that upload or download files through presigned project storage URLs.
 * SendRequestInvoke inserts a request by priority and starts a background dispatcher; each
 * completed request frees a slot and pulls the next one. init sets the API domain and both
 * connection limits from the selected region and client settings. The same partial class maps
 * numeric API result codes to Result values and mirrors online, proxy and login state through
 * DorviLin.MsgOnline messages. It also keeps a local clock offset refreshed from SNTP and cached
 * in WorkingFolderDB.
 */
using amazon.lib.WebStorage;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace amazon.lib
{
    public partial class Web
    {

        /// <summary>
        /// Maximum number of queued requests allowed in flight at once. The setter takes the queue
        /// lock so the dispatcher never reads a half-updated limit while comparing it to the
        /// in-flight count. Raising the limit does not start the dispatcher by itself; the next
        /// enqueue or completion does.
        /// </summary>
        public static int SendRequestConnectionLimit
        {
            get => sendRequestConnectionLimit;
            set
            {
                lock (sendRequestInvokeQueue)
                {
                    sendRequestConnectionLimit = value;
                }
            }
        }


        /// <summary>
        /// Dispatch loop: under the lock it takes the last node (the highest-priority item) only
        /// while the queue is non-empty and the in-flight count is below the limit. The request
        /// runs outside the lock so its start-up cannot block other threads from enqueueing.
        /// </summary>
        static void sendRequestInvoke()
        {
            while (true)
            {
                Action request = null;
                lock (sendRequestInvokeQueue)
                {
                    if (sendRequestInvokeQueue.Count == 0 || sendRequestConnectionCount >= sendRequestConnectionLimit)
                        break;
                    request = sendRequestInvokeQueue.Last.Value.request;
                    sendRequestInvokeQueue.RemoveLast();
                    sendRequestConnectionCount++;
                }
                // The in-flight count was already incremented, and the request's completion
                // callback decrements it and re-enters this loop to fill the freed slot.
                request();
            }
        }

        /// <summary>
        /// Enqueues a request by priority and makes sure a dispatcher is running. The queue is kept
        /// in ascending priority order and dispatched from the end, so larger priorities run first.
        /// A negative priority uses its absolute value but is placed before existing equal
        /// priorities, so it runs after them; a non-negative one goes after them and runs before
        /// them. Example: queue [1a, 1b]; adding priority 1 places it last and it runs next, while
        /// adding -1 places it first and it runs after both.
        /// </summary>
        internal static void SendRequestInvoke(SendRequestAsyncArgs args, Action<Exception, IWebRequestWrap, bool> answer = null)
        {
            int priority = args.priority;
            bool priorityInvert = args.priority < 0;
            priority = Math.Abs(priority);

            SendRequestQueueItem item;
            item.priority = priority;
            item.request = () =>
            {
                // On completion the slot is released first, then the caller's answer runs with its
                // exceptions logged, so a throwing callback cannot stop the loop from refilling
                // the slot.
                WebRequestWrap.Async(args, (wrap, exception) =>
                {
                    lock (sendRequestInvokeQueue)
                        sendRequestConnectionCount--;
                    if (answer != null)
                    {
                        try
                        {
                            // The third argument is always false on this path.
                            answer.Invoke(exception, wrap, false);
                        }
                        catch (Exception ex)
                        {
                            Log.Write("{0}", ex.ToString());
                        }
                    }
                    sendRequestInvoke();
                });
            };

            lock (sendRequestInvokeQueue)
            {
                // Insertion walks from the head to the first node with a larger priority, or an
                // equal priority when inverted, and inserts before it; if none is found the item
                // goes at the tail.
                if (sendRequestInvokeQueue.Count == 0)
                    sendRequestInvokeQueue.AddFirst(item);
                else
                {
                    var next = sendRequestInvokeQueue.First;
                    while (true)
                    {
                        if (priority < next.Value.priority || (priority == next.Value.priority && priorityInvert))
                        {
                            sendRequestInvokeQueue.AddBefore(next, item);
                            break;
                        }
                        var next2 = next.Next;
                        if (next2 == null)
                        {
                            sendRequestInvokeQueue.AddAfter(next, item);
                            break;
                        }
                        next = next2;
                    }
                }
                // The worker flag allows at most one dispatcher Task started from here at a time;
                // completions call the loop directly without checking the flag.
                if (!sendRequestInvokeWorker)
                {
                    sendRequestInvokeWorker = true;
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            sendRequestInvoke();
                        }
                        finally
                        {

                            // After the flag is cleared, work may remain if a request was enqueued
                            // while the worker was finishing, so the queue is checked again and
                            // drained on this thread.
                            bool pending;
                            lock (sendRequestInvokeQueue)
                            {
                                sendRequestInvokeWorker = false;
                                pending = sendRequestInvokeQueue.Count > 0 && sendRequestConnectionCount < sendRequestConnectionLimit;
                            }
                            if (pending)
                                sendRequestInvoke();
                        }
                    });
                }
            }
        }


        /// <summary>
        /// Adapts the callback form to a Task by completing a TaskCompletionSource with the
        /// exception and wrapper; the bool from the callback is ignored.
        /// </summary>
        internal static System.Threading.Tasks.Task<(Exception, IWebRequestWrap)> SendRequestInvokeAsync(SendRequestAsyncArgs args)
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource<(Exception Value1, IWebRequestWrap Value2)>();

            SendRequestInvoke(args, (ex, wrap, _) => tcs.SetResult((ex, wrap)));

            return tcs.Task;

        }
        /// <summary>
        /// Same as the overload above but reports progress through a ProgressAsyncBridge, which is
        /// disposed before the task completes so progress reporting ends before the awaiting code
        /// continues.
        /// </summary>
        internal static System.Threading.Tasks.Task<(Exception, IWebRequestWrap)> SendRequestInvokeAsync(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr, SendRequestAsyncArgs args)
        {
            RevisionControl.ProgressAsyncBridge pb = new RevisionControl.ProgressAsyncBridge(ctx, pr);
            args.progress = pb;
            var tcs = new System.Threading.Tasks.TaskCompletionSource<(Exception Value1, IWebRequestWrap Value2)>();
            SendRequestInvoke(args, (ex, wrap, _) =>
            {
                pb.Dispose();
                tcs.SetResult((ex, wrap));
            });

            return tcs.Task;

        }



        /// <summary>
        /// Node discovery and nearest-node hosts switch between the stage and production hosts
        /// according to settings.useStage, read on every access.
        /// </summary>
        public static String NodesUrl => "https://" + NodesSite;
        public static String NodesSite => WebStorage.Client.settings.useStage ?
            @"regions.service-stage.example" :
            @"regions.service.example";
        public static String NearestNodeSite => WebStorage.Client.settings.useStage ?
            @"api.service-stage.example" :
            @"api.service.example";


        /// <summary>
        /// Ping endpoint built on the node discovery host.
        /// </summary>
        public static String EvvirelDomainPing => @"https://" + NodesSite + @"/pong/";


        /// <summary>
        /// Url адрес сервиса ревизто
        /// </summary>
        public static String EvvirelDomain
        {
            // Calls init without a region on first access, while new_api is still null.
            get
            {
                if (new_api == null) init();
                return evvirelDomain;
            }
        }

        /// <summary>
        /// Настройки прокси сервера
        /// </summary>

        #region
        public static ralveto.Utils.ProxySetting GetDefaultProxySetting() => default;



        /// <summary>
        /// Falls back to GetDefaultProxySetting, which returns default(ProxySetting), when no
        /// reader is assigned; assigning null restores that fallback.
        /// </summary>
        public static Func<ralveto.Utils.ProxySetting> ReadProxySettingFunc
        { 
            get => readProxySettingFunc ?? GetDefaultProxySetting;  
            set => readProxySettingFunc = value; 
        }

        /// <summary>
        /// No-op writer used when no WriteProxySettingFunc is assigned.
        /// </summary>
        static void writeProxySettingPlaceHolder(ralveto.Utils.ProxySetting id)   {       }


        /// <summary>
        /// Assigning null restores the no-op writer.
        /// </summary>
        public static Action<ralveto.Utils.ProxySetting> WriteProxySettingFunc
        {
            get => writeProxySettingFunc ?? writeProxySettingPlaceHolder;
            set => writeProxySettingFunc = value;
        }
        #endregion




        /// <summary>
        /// Certificate validation callback with the RemoteCertificateValidationCallback signature;
        /// it accepts the certificate only when there are no SSL policy errors.
        /// </summary>
        public static Boolean AcceptAllCertifications(System.Object sender,
        System.Security.Cryptography.X509Certificates.X509Certificate certification,
        System.Security.Cryptography.X509Certificates.X509Chain chain,
        System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
           return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }


        /// <summary>
        /// Инициализация WEB ApI
        /// </summary>
        public static void init(vim.ServerNode region = null)
        {

            // The whole initialization is skipped when GlobalConfig.IsBinaryConsolidated is set.
            if (ralveto.Utils.GlobalConfig.IsBinaryConsolidated) //в секретные либы даже не заходим
                return;

            // When a region with a host is given, a host equal to currentDomain makes the call a
            // no-op. Without a region, url stays null, currentDomain is left as it was and the
            // default hosts below are used.
            String url = region?.apiUrl.host;
            if (url != null)
            {
                if (currentDomain == url)
                {
                    Log.Write("Web.init : no changes '" + url + "'");
                    return;
                }
                currentDomain = url;
            }

            var reg = region?.id;
            Log.Write("Web.init : region: '" + reg + "', url: '" + url + "'");

            // The configured limit, clamped to at least 1, goes to ServicePointManager, and half
            // of it (at least 1) becomes the request queue limit. Examples: 5 gives 5 and 2; 1
            // gives 1 and 1; 0 is raised to 1 and gives 1 and 1.
            int connectionLimit = ralveto.Utils.GlobalConfig.GetConnectionLimit();
            if (connectionLimit < 1)
                connectionLimit = 1;
            System.Net.ServicePointManager.DefaultConnectionLimit = connectionLimit;
            connectionLimit = connectionLimit / 2;
            if (connectionLimit < 1)
                connectionLimit = 1;
            SendRequestConnectionLimit = connectionLimit;
            // Setting new_api makes EvvirelDomain stop calling init lazily. After that, only an
            // explicit init call can change the domain.
            new_api = true;


            // Only a region whose protocol is exactly "http" gets a plain http prefix; no region,
            // or any other protocol, gives https.
            String prefix = region?.apiUrl.protocol == "http" ? @"http://" : @"https://";


            // In test mode the default host depends on useStage; outside test mode UseSSL forces
            // https even for an "http" region, and the production host is the default. A region
            // host always overrides the default.
            if (WebStorage.Client.settings.UseTest)
            {
                if (WebStorage.Client.settings.useStage == false)
                {
                    evvirelDomain1 = url != null ? url : @"api.service.example";
                }
                else
                {
                    evvirelDomain1 = url != null ? url : @"api.frankfurt.service-stage.example";

                }
            }
            else
            {
                if (WebStorage.Client.settings.UseSSL)
                    prefix = @"https://";

                evvirelDomain1 = url != null ? url : @"api.service.example";
            }


            // Sets the public methodPrefix from API_VerStr on each full init.
            methodPrefix = API_VerStr;

            Log.Write(@"Initialized Web... server = '" + evvirelDomain1 + "'");

            // evvirelDomain always ends with "/", so request paths are appended to it without a
            // leading slash.
            evvirelDomain = prefix + evvirelDomain1 + @"/";
        }

        public static string methodPrefix { get; internal set; }


        /// <summary>
        /// Public form without a request string, so -7 always maps to NotFound and the
        /// wrong-signature flag is discarded.
        /// </summary>
        public static Result convertResult(int apiRes)
        {
            bool wrongSignature;
            return convertResult(apiRes, null, out wrongSignature);
        }

        /// <summary>
        /// Maps a numeric API result to Result. Several codes share one Result, and both 0 and 30
        /// count as success. Any code not listed is logged and becomes UnknownError.
        /// </summary>
        static Result convertResult(int apiRes, String requestString, out bool wrongSignature)
        {
            wrongSignature = false;
            switch (apiRes)
            {
                case 0:
                case 30:
                    return Result.Ok;
                case -1:
                case -2:
                case -30:
                case -1701:
                    return Result.ServerError;
                case -3:
                    return Result.InvalidRequest;
                case -4:
                    return Result.NotFound;
                case -7:
                    // -7 becomes ProjectNotFound only when the request string contains "project/";
                    // a null string gives NotFound.
                    return requestString?.Contains("project/") == true ? Result.ProjectNotFound : Result.NotFound;
                case -8:
                    return Result.UnknownError;
                case -10:
                case -14:
                case -15:
                case 1:
                    return Result.InvalidData;
                case -11:
                case -21:
                case -22:
                    return Result.AccessDenied;
                // -31 is the only code that sets wrongSignature, besides mapping to AccessDenied.
                case -31:
                    wrongSignature = true;
                    return Result.AccessDenied;
                case -12:
                    return Result.InvalidArgument;
                case -13:
                    return Result.Expired;
                case -19:
                    return Result.RateLimited;
                case -20:
                case -1702:
                    return Result.AlreadyExists;
                case -25:
                    return Result.VersionOutdated;
                case -27:
                    return Result.RegionMismatch;
                case -40:
                    return Result.LimitExceeded;
                case -50:
                    return Result.LicenseRequired;
                case -51:
                    return Result.LicenseExpired;
                case -52:
                    return Result.SubscriptionRequired;
                case -53:
                    return Result.SubscriptionExpired;
                case -54:
                    return Result.SeatsLimitReached;
                case -55:
                    return Result.UserBlocked;
                case -60:
                    return Result.ServiceUnavailable;
                case -1100:
                    return Result.QuotaExceeded;
                case -1101:
                    return Result.StorageLimitReached;
                case -1201:
                    return Result.InvitationRequired;
                case -1300:
                    return Result.WorkspaceNotFound;
                case -1301:
                    return Result.WorkspaceAccessDenied;
                case -1400:
                    return Result.TwoFactorRequired;
                case -1401:
                    return Result.TwoFactorInvalid;
                case -1402:
                    return Result.PasswordExpired;
                case -1403:
                    return Result.PasswordWeak;
                case -1601:
                    return Result.NotAllowed;
                case -1602:
                    return Result.ConflictDetected;
                case -2000:
                    return Result.MaintenanceMode;
                default:
                    Log.Write(String.Format("Error: Unknown WebAPIResult: {0}", apiRes));
                    return Result.UnknownError;
            }
        }


        [Obsolete("Use UploadProjectStorageAsync(Context)")]
        public static System.Threading.Tasks.Task<ResultInfo> UploadProjectStorageAsync(CancellationToken cancellationToken, ralveto.Project project, String local_path, String cloud_path)
        {
            return UploadProjectStorageAsync(new vim.AppOp.Context(nameof(UploadProjectStorageAsync)) { CancellationToken = cancellationToken }, null, project, local_path, cloud_path);
        }

        /// <summary>
        /// Works only with a ClouderProject; any other project returns UnknownError. It fetches a
        /// presigned URL, passing true here and false in the download counterpart, then uploads the
        /// local file with a 7,200,000 ms (two-hour) timeout. Errors from getting the URL are
        /// returned as they are, and the response metadata is dropped.
        /// </summary>
        public static async System.Threading.Tasks.Task<ResultInfo> UploadProjectStorageAsync(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr, ralveto.Project _project, String local_path, String cloud_path)
        {
            var project = _project as ClouderProject;
            if (project == null)
                return new ResultInfo(Result.UnknownError, "Project is local", null);
            if (ctx.CancellationToken.IsCancellationRequested)
                return new ResultInfo(Result.Canceled, null, null);

            var (res, url) = await project.getPresignedUrlAsync(ctx, true, cloud_path, 120).ConfigureAwait(false);
            if (!res.IsOk)
                return res;

            var (uploadRes, _) = await UploadFileTryAsync(ctx, pr, url, local_path, 7200000).ConfigureAwait(false);
            return uploadRes;
        }

        [Obsolete("Use DownloadProjectStorageAsync(Context)")]
        public static System.Threading.Tasks.Task<ResultInfo> DownloadProjectStorageAsync(CancellationToken cancellationToken, ralveto.Project project, String cloud_path, String local_path)
        {
            return DownloadProjectStorageAsync(new vim.AppOp.Context(nameof(DownloadProjectStorageAsync)) { CancellationToken = cancellationToken }, null, project, cloud_path, local_path);
        }

        /// <summary>
        /// Same flow as the upload, but removes any existing local file before downloading and
        /// removes the file again if the download fails. That way a failed call leaves no stale or
        /// partial file behind, although delete errors are ignored in both places.
        /// </summary>
        public static async System.Threading.Tasks.Task<ResultInfo> DownloadProjectStorageAsync(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr, ralveto.Project _project, String cloud_path, String local_path)
        {
            var project = _project as ClouderProject;
            if (project == null)
                return new ResultInfo(Result.UnknownError, "Project is local", null);
            if (ctx.CancellationToken.IsCancellationRequested)
                return new ResultInfo(Result.Canceled, null, null);

            var (res, url) = await project.getPresignedUrlAsync(ctx, false, cloud_path, 120).ConfigureAwait(false);
            if (!res.IsOk)
                return res;

            if (File.Exists(local_path))
            {
                try
                {
                    File.Delete(local_path);
                }
                catch
                {
                }
            }

            var (downloadRes, _) = await DownloadFileTryAsync(ctx, pr, url, local_path, 7200000).ConfigureAwait(false);
            if (!downloadRes.IsOk && File.Exists(local_path))
            {
                try
                {
                    File.Delete(local_path);
                }
                catch
                {
                }
            }
            return downloadRes;
        }


        /// <summary>
        /// Compares the response ETag with the MD5 of the uploaded or downloaded file, using
        /// ContentFilePath first, then ResponseFilePath. It counts as passed when there is no file
        /// path, no metadata, or an ETag of two characters or fewer. Surrounding quotes are
        /// stripped and the comparison ignores case against lowercase hex. Any exception while
        /// hashing, such as a missing file, counts as a mismatch.
        /// </summary>
        static bool ETagCheck(IWebRequestWrap resp)
        {
            if ((String.IsNullOrEmpty(resp.ContentFilePath) && String.IsNullOrEmpty(resp.ResponseFilePath)) || resp.ResponseMetadata == null)
                return true;

            String etag = resp.ResponseMetadata["ETag"];
            if (String.IsNullOrEmpty(etag) || etag.Length <= 2)
                return true;

            if (etag.StartsWith("\""))
                etag = etag.Substring(1);
            if (etag.EndsWith("\""))
                etag = etag.Substring(0, etag.Length - 1);

            try
            {
                String hash;
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    String path = resp.ContentFilePath;
                    if (String.IsNullOrEmpty(path))
                        path = resp.ResponseFilePath;
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                    {
                        var sb = new StringBuilder(64);
                        foreach (byte b in md5.ComputeHash(stream))
                            sb.Append(b.ToString("x2"));
                        hash = sb.ToString();
                    }
                }
                return String.Equals(etag, hash, StringComparison.InvariantCultureIgnoreCase);
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                return false;
            }
        }


        /// <summary>
        /// Callback form of an upload: a timeout of zero or less becomes 600,000 ms (ten minutes).
        /// numAttemps defaults to -1 and priority to 1, and only the response metadata is passed to
        /// the caller, whose exceptions are logged.
        /// </summary>
        public static void UploadFileTry(String url, String filename, int timeoutMs, Action<ResultInfo, NameValueCollection, bool> answer, ralveto.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            if (timeoutMs <= 0)
                timeoutMs = 600000;

            SendUploadFileTry(new SendRequestAsyncArgs
            {
                requestString = url,
                contentFilePath = filename,
                timeout = timeoutMs,
                progress = progress,
                numAttemps = numAttemps,
                priority = priority,
                response_metadata = new NameValueCollection(),
            }, (resInfo, responce, completedSynchronously) =>
            {
                if (answer != null)
                {
                    try
                    {
                        answer(resInfo, responce.ResponseMetadata, completedSynchronously);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                    }
                }
            });
        }

        /// <summary>
        /// Default upload arguments shared by the async overloads: numAttemps -1, priority 1 and a
        /// fresh metadata collection for response headers.
        /// </summary>
        public static SendRequestAsyncArgs UploadFileTryArgs()
        {
            return new SendRequestAsyncArgs(true)
            {
                numAttemps = -1,
                priority = 1,
                response_metadata = new NameValueCollection(),
            };
        }

        /// <summary>
        /// The default timeout of -1 is replaced by 600,000 ms in the overload it calls.
        /// </summary>
        public static System.Threading.Tasks.Task<(ResultInfo, NameValueCollection)> UploadFileTryAsync(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr, String url, String contentFilePath, int timeoutMs = -1)
        {
            var args = UploadFileTryArgs();
            args.timeout = timeoutMs;
            args.requestString = url;
            return UploadFileTryAsync(ctx, pr, args, contentFilePath);
        }

        /// <summary>
        /// Fills in the file path and default timeout, attaches a ProgressAsyncBridge and completes
        /// the task with the result and response metadata after disposing the bridge.
        /// </summary>
        public static System.Threading.Tasks.Task<(ResultInfo, NameValueCollection)> UploadFileTryAsync(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr, SendRequestAsyncArgs args, String contentFilePath)
        {
            args.contentFilePath = contentFilePath;
            if (args.timeout <= 0)
                args.timeout = 600000;

            var progress = new RevisionControl.ProgressAsyncBridge(ctx, pr);
            args.progress = progress;
            var tcs = new System.Threading.Tasks.TaskCompletionSource<(ResultInfo, NameValueCollection)>();
            SendUploadFileTry(args, (resInfo, responce, completedSynchronously) =>
            {
                progress.Dispose();
                tcs.SetResult((resInfo, responce.ResponseMetadata));
            });

            return tcs.Task;
        }


        /// <summary>
        /// Runs at most one background listener per call and only when no request is counted in
        /// request_counter; it always clears background_step_timeout first. Listeners are tried
        /// round-robin starting after the last one used, stopping at the first that returns true.
        /// Example: three listeners with current 1 try 2, 0, 1 in that order. If none returns true,
        /// current wraps back to 1.
        /// </summary>
        static void background_step()
        {
            lock (request_counter_lock)
            {
                background_step_timeout = false;
                if (request_counter != 0)
                {
                    return;
                }
            }

            // The list is read outside request_counter_lock.
            int n = background_tasks.Count;
            if (n == 0)
                return;


            for (int i = 0; i < n; i++)
            {
                background_task_current = (background_task_current + 1) % n;
                if (background_tasks[background_task_current]()) 
                    break;
            }
        }

        /// <summary>
        /// Appends to the list scanned by background_step; duplicates are kept and tried
        /// separately.
        /// </summary>
        public static void AddBackgroundListener(Func<bool> listener) => background_tasks.Add(listener);




        #region auth_online

        /// <summary>
        /// Null or false means this process is inside DorviLin and true means it is not, so
        /// IsInsideDorviLin and IsNotDorviLin are always opposite.
        /// </summary>
        public static Boolean? ShareOnlineMirror { get; private set; }
        public static Boolean IsInsideDorviLin { get { return !ShareOnlineMirror.GetValueOrDefault(); } }
        public static Boolean IsNotDorviLin { get { return ShareOnlineMirror.GetValueOrDefault(false); } }

        public static Boolean SharedOnlineStateUpdated { get; private set; }

        /// <summary>
        /// Applies an online state message from another process, but only when not inside DorviLin.
        /// Connection codes 1 and 2 mean offline and online and anything else means unknown,
        /// matching the encoding in ShareOnlineGetMsg. The proxy setting is copied and applied,
        /// then the login state is synced from the ticket. SharedOnlineStateUpdated is set at the
        /// end, even when syncing the login throws.
        /// </summary>
        public static void OnSharedOnlineState(DorviLin.MsgOnline msgOnline)
        {
            if (IsInsideDorviLin)
                return;
            IsConnected = msgOnline.connected switch
            {
                1 => false,
                2 => true,
                _ => (bool?)null,
            };
            var ps = msgOnline.proxy_setting;
            ProxySettings = new ralveto.Utils.ProxySetting
            {
                IsOn = ps.IsOn,
                host = ps.host,
                port = ps.port,
                BypassOnLocal = ps.BypassOnLocal,
                Password = ps.Password,
                UserName = ps.UserName,
            };
            setProxySettings();
            // An empty ticket logs out only if a ticket is currently held, passing on the sender's
            // error flag.
            if (String.IsNullOrEmpty(msgOnline.ticket))
            {
                if (vim.UserInfo.CurrentTicket != null)
                {
                    vim.UserInfo.CurrentUser = null;
                    RevisionControl.InvokeOnCurrentUserLogout(msgOnline.doesErrorHappenLogout);

                }
            }
            else
            {
                try
                {
                    // A ticket is recreated only when the value or temporary flag differs and, if
                    // the incoming ticket can be parsed, the user id, token or temporary flag
                    // actually changed. That avoids a new login when only the ticket string
                    // differs for the same user.
                    if (vim.UserInfo.CurrentTicket == null ||
                        vim.UserInfo.CurrentTicket.Value != msgOnline.ticket ||
                        vim.UserInfo.CurrentTicket.Temporary != msgOnline.ticket_temporary)
                    {
                        bool create_ticket = true;
                        if (vim.UserInfo.CurrentTicket != null &&
                            vim.UserInfo.ExtractUserNameAndToken(
                                msgOnline.ticket,
                                out _,
                                out String user_token,
                                out _,
                                out String user_id,
                                out _,
                                out _,
                                out _,
                                out _))
                        {
                            create_ticket = vim.UserInfo.CurrentUser.UserId != user_id ||
                                vim.UserInfo.CurrentUser.Token != user_token ||
                                vim.UserInfo.CurrentTicket.Temporary != msgOnline.ticket_temporary;
                        }
                        if (create_ticket)
                            RevisionControl.CreateTicket(msgOnline.ticket, msgOnline.ticket_temporary, msgOnline.email, LitJson.JsonMapper.ToObject<vim.ServerNode>(msgOnline.region), out _, false);
                    }


                    if (vim.UserInfo.IsLogin)
                    {
                        if (vim.UserInfo.CurrentUser.AvatarUrl != msgOnline.avatar)
                        {
                            vim.UserInfo.CurrentUser.UpdateAvatar(msgOnline.avatar);
                            RevisionControl.InvokeOnCurrentUserAvatar();
                        }

                        // Caps are applied only while the user is LoggedIn; the sending side
                        // includes caps only once its user is Ready.
                        if (!String.IsNullOrEmpty(msgOnline.caps) &&
                            vim.UserInfo.CurrentUser.State == vim.UserInfo.UserState.LoggedIn)
                        {
                            using var json = System.Text.Json.JsonDocument.Parse(msgOnline.caps);
                            vim.UserInfo.CurrentUser.UpdateCaps_v4(json.RootElement);
                            RevisionControl.InvokeOnCurrentUserReady();
                        }
                    }

                }
                catch (Exception doException)
                {
                    Log.WriteError(nameof(OnSharedOnlineState), doException);
                }
            }

            SharedOnlineStateUpdated = true;
        }


        /// <summary>
        /// Builds the message read by OnSharedOnlineState: connection as 0 for unknown, 1 for
        /// offline and 2 for online, plus a copy of the proxy settings. Without a current user it
        /// carries only the logout error flag. With a user it sends the ticket, email, region as
        /// JSON and avatar, plus caps only in the Ready state.
        /// </summary>
        public static DorviLin.MsgOnline ShareOnlineGetMsg(bool doesErrorHappen = false)
        {

            DorviLin.MsgOnline msgOnline;
            var ps = ProxySettings;
            msgOnline = new DorviLin.MsgOnline
            {
                connected = IsConnected != null ? (IsConnected.Value ? 2 : 1) : 0,
                proxy_setting = new DorviLin.MsgProxySetting
                {
                    IsOn = ps.IsOn,
                    host = ps.host,
                    port = ps.port,
                    BypassOnLocal = ps.BypassOnLocal,
                    Password = ps.Password,
                    UserName = ps.UserName,
                },
            };


            if (vim.UserInfo.CurrentUser == null)
            {
                msgOnline.doesErrorHappenLogout = doesErrorHappen;
            }
            else
            {
                msgOnline.ticket = vim.UserInfo.CurrentTicket.Value;
                msgOnline.ticket_temporary = vim.UserInfo.CurrentTicket.Temporary;
                msgOnline.email = vim.UserInfo.CurrentUserEMail;
                msgOnline.region = LitJson.JsonMapper.ToJson(vim.UserInfo.CurrentUser.ServerRegion);
                msgOnline.avatar = vim.UserInfo.CurrentUser.AvatarUrl;
                if (vim.UserInfo.CurrentUser.State == vim.UserInfo.UserState.Ready)
                {
                    msgOnline.caps = vim.UserInfo.CurrentUser.GetCaps_v4();
                }
            }
            return msgOnline;
        }


        #endregion






        public static event Action OnClockOffsetChanged;

        /// <summary>
        /// Refreshes the local clock offset from the user's NTP server, at most once per
        /// ClockOffsetUpdatePeriodSec unless a retry is pending (_attemps not zero). On the first
        /// call after start it tries the offset cached in WorkingFolderDB first. Every path that
        /// reaches SNTP schedules the next run on MainThreadActions, and a failed SNTP result
        /// schedules it without changing the offset.
        /// </summary>
        public static void TryUpdateClockOffset()
        {

            lock (clockOffsetAccess)
            {
                // Processes that are not inside DorviLin skip this; the process-server does the
                // pinging and cloud sync on its own side.
                if (IsNotDorviLin || //процесс-сервер занимается только пингом на своей стороне и синхронизацией с облаком
                    !vim.UserInfo.IsLogin || vim.UserInfo.CurrentUser.ServerNtp == null ||
                    string.IsNullOrEmpty(vim.UserInfo.CurrentUser.ServerNtp.host))
                    return;


                var now = DateTime.Now;
                if (_attemps == 0 && now - clockOffsetUpdated < TimeSpan.FromSeconds(ClockOffsetUpdatePeriodSec))
                    return;


                var (host, port) = SNTP.SNTPClient.GetSNTPInfo(false);


                // clockOffsetUpdated is MinValue only before the first refresh in this run. A
                // cached offset is used only if it came from the same NTP host and is under 120
                // seconds in size.
                if (clockOffsetUpdated == DateTime.MinValue)
                {
                    //первый раз после запуска приложения
                    if (ralveto.WorkingFolderDB.ReadProp(ralveto.WorkingFolderDB.StorageProperties.ClockOffset, out var bytes).IsOk &&
                        bytes != null)
                    {
                        try
                        {
                            var msg_clock_offset = DorviLin.MsgClockOffset.Deserialize(bytes);
                            Log.Write(String.Format("reading LocalClockOffset from DB: {0}", msg_clock_offset.offset));
                            if (msg_clock_offset.ntp_host == host)
                            {
                                if (Math.Abs(msg_clock_offset.offset) < 120.0)
                                {
                                    ralveto.Utils.LocalClockOffset = msg_clock_offset.offset;
                                    OnClockOffsetChanged?.Invoke();
                                    // A stored timestamp later than now is not adopted. If the
                                    // cache is recent enough, the next check waits for the rest of
                                    // the period plus 2 s plus up to 120 s of jitter. Example:
                                    // stored 1000 s ago gives a delay of the period minus 998 s
                                    // plus the jitter.
                                    if (now >= msg_clock_offset.updated) //в текущем сеансе уже обновляли?
                                    {
                                        clockOffsetUpdated = msg_clock_offset.updated;
                                        var ts = now - msg_clock_offset.updated;
                                        if (ts.TotalSeconds < ClockOffsetUpdatePeriodSec)
                                        {
                                            vim.MainThreadActions.Add(ClockOffsetUpdatePeriodSec - ts.TotalSeconds +
                                                    2.0 + new Random().NextDouble() * 120.0,
                                                    TryUpdateClockOffset);

                                            return;
                                        }
                                    }
                                }
                                else
                                {
                                    Log.Write(String.Format("LocalClockOffset from DB is too large {0}. Forcing update", msg_clock_offset.offset));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex.ToString());
                        }
                    }
                }
                // Marks the refresh time before the SNTP request, so calls made while it is
                // running are throttled.
                clockOffsetUpdated = now;

                SNTP.SNTPClient.UpdateClockOffset(async (bool res, double clockOffset) =>
                {
                    if (res)
                    {
                        bool validClockOffset = true;
                        // An offset of 120 s or more is treated as suspect. On the first attempt
                        // the ServerNow fallback is tried, and if it succeeds its offset is
                        // accepted. Otherwise retries are scheduled after 2, 4 and 8 seconds, and
                        // the fourth failure gives up for this period without changing the offset.
                        while (Math.Abs(clockOffset) >= 120.0)
                        {
                            if (_attemps == 0)
                            {
                                Log.Write(String.Format("LocalClockOffset from NTP is too large {0}. Try get by ServerNow", clockOffset));

                                (res, _, clockOffset) = await SNTP.SNTPClient.TryServerNowAsync();
                                if (res)
                                    break;
                            }

                            if (++_attemps > 3)
                            {
                                Log.Write(String.Format("Failed to get correct LocalClockOffset from NTP ({0}).", clockOffset));
                                validClockOffset = false;
                                break;
                            }

                            var i = (1 << _attemps);
                            Log.Write(String.Format("LocalClockOffset from NTP is too large {0}. Attemp: {1}", clockOffset, _attemps));
                            vim.MainThreadActions.Add(i, TryUpdateClockOffset);
                            return;
                        }

                        // Reached only on success or give-up, so the retry counter restarts and
                        // the normal period throttle applies again.
                        _attemps = 0;
                        if (validClockOffset)
                        {
                            ralveto.Utils.LocalClockOffset = clockOffset;
                            lock (clockOffsetAccess)
                            {
                                // Caches the offset with its refresh time and NTP host, so the
                                // next start can reuse it.
                                ralveto.WorkingFolderDB.WriteProp(ralveto.WorkingFolderDB.StorageProperties.ClockOffset,
                                    DorviLin.MsgClockOffset.SerializeToBytes(new DorviLin.MsgClockOffset
                                    {
                                        offset = clockOffset,
                                        updated = clockOffsetUpdated,
                                        ntp_host = host,
                                    }));
                            }
                            OnClockOffsetChanged?.Invoke();
                        }
                    }
                    // Reschedules the regular refresh with 2 s plus up to 120 s of jitter.
                    vim.MainThreadActions.Add(ClockOffsetUpdatePeriodSec + 2.0 + new Random().NextDouble() * 120.0,
                                     TryUpdateClockOffset);
                });
            }
        }



        /// <summary>
        /// Plain backing-field property; assigning it does not apply the proxy, so callers such as
        /// OnSharedOnlineState call setProxySettings afterwards.
        /// </summary>
        public static ralveto.Utils.ProxySetting ProxySettings { get
            {
                return proxySettings;
            }
            set
            {
                proxySettings = value;

            }
        }





    }
}
