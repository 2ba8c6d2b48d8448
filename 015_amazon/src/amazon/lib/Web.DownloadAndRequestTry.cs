/*
 * Downloads files and sends API requests with retries, over a lower-level request sender defined
 * elsewhere in this class. File downloads go through a table of active downloads keyed by the
 * lower-cased target path and a priority-ordered queue of waiting ones. Each download writes to a
 * temp file, retries on short or bad content, then moves the temp file to its target and notifies
 * every caller that asked for that path. A URL cache maps each URL to a file in a cache folder,
 * which must be set before the cache methods are used. API requests are built from a method enum
 * and parameters, parsed from the server reply, and retried only on NoConnections, either by
 * callbacks or by an async loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LitJson;
using Microsoft.IO;
using Sentry;
using ralveto;
using vim;
using vim.AppOp;
using amazon.lib.Notifier;
using amazon.lib.WebStorage;

namespace amazon.lib
{
    public partial class Web
    {
        /// <summary>
        /// Folder for URL-cached files, set by SetCachedDownloadFolder; the cache methods combine
        /// it with a file name, and Path.Combine throws ArgumentNullException while it is still
        /// null.
        /// </summary>
        private static string cachedDownloadPath;
        public const string NO_CONTENT = "NoContent";
        /// <summary>
        /// Limit on active downloads; once it is passed, new downloads wait in the delayed queue
        /// until a finished one frees a slot.
        /// </summary>
        private const int downloadFileRequestsMax = 50;
        public const string Domain = "evvirel.com";
        private static string evvirelDomain1;
        private static bool? new_api;
        private static string evvirelDomain;
        private static Func<ralveto.Utils.ProxySetting> readProxySettingFunc;
        private static Action<ralveto.Utils.ProxySetting> writeProxySettingFunc;
        private static string currentDomain;
        public const APIVer API_Ver = APIVer.v5;
        private const int NotInitialized = 0;
        private const int NotConnected = 1;
        private const int Connected = 2;
        public static SharedOnlineProxyDelegate sharedOnlineProxyDelegate;
        private const double ClockOffsetUpdatePeriodSec = 7200d;
        private static int _attemps;
        private static Uri proxyUri;
        private static bool? _IsConnected;
        private const double DefaultCheckConnectionTimeoutInSeconds = 15d;
        private static object checkConnectState;
        private static int checkConnectForceTick;
        public static CheckConnectUpdateDelegate checkConnectUpdateDelegate;
        public static SharedOnlineForceUpdateDelegate sharedOnlineForceUpdateDelegate;
        public static SharedOnlineForceCheckTicketDelegate sharedOnlineForceCheckTicketDelegate;
        private static bool checkConnectStarted;

        /// <summary>
        /// Sets the cache folder to a ".cache" subfolder of the given folder. If that subfolder
        /// cannot be created, the working folder itself is used instead, not a subfolder of it.
        /// </summary>
        public static void SetCachedDownloadFolder(string folder)
        {
            cachedDownloadPath = Path.Combine(folder, ".cache");
            if (!Directory.Exists(cachedDownloadPath))
			{
				try
				{
					Directory.CreateDirectory(cachedDownloadPath);
				}
				catch
				{
					cachedDownloadPath = ralveto.Utils.GlobalConfig.GetWorkingFolder();
				}
			}
		}

        /// <summary>
        /// Looks up a URL in the cache without downloading. Returns the cached path if the file
        /// exists, or null for an empty URL or a missing file. Unlike CachedDownloadAsync, it does
        /// not check whether a download to that path is still running.
        /// </summary>
        public static string CacheDowloadedUrl(string url, bool addExt = false)
        {
            if (String.IsNullOrEmpty(url))
                return null;
            // The cache file name is the number returned by vim.Hash.Long for the URL, so the same
            // URL always maps to the same file.
            string contentFilename = (vim.Hash.Long(url, 0ul)).ToString();
            string contentFilePath = Path.Combine(cachedDownloadPath, contentFilename);
            if (addExt)
                contentFilePath = contentFilePath.ChangeExtension(Path.GetExtension(url));
            if (File.Exists(contentFilePath))
                return contentFilePath;
            return null;
        }

        [Obsolete("Use CachedDownloadAsync")]
        public static void RequestCachedDowloadUrl(string url, Action<Result, string> answer, bool addExt = false, ProgressAsyncInterface progress = null)
        {
            if (answer == null)
                return;
            Task.Run(async () =>
            {
                // progress is cast with "as", so a progress object that does not implement
                // IProgressReporter is passed on as null.
                var (resInfo, resultString) = await CachedDownloadAsync(Context.Unsafe, progress as IProgressReporter, url, addExt);


                answer.Invoke(resInfo.res, resultString );
            });
        }

        /// <summary>
        /// Returns the cached file path for a URL, downloading it first when needed. An existing
        /// file is reused only when no download to that path is active. Without a connection it
        /// returns NoInternetConnection instead of downloading.
        /// </summary>
        public static async Task<(ResultInfo, string)> CachedDownloadAsync(Context ctx, IProgressReporter pr, string url, bool addExt = false)
        {
            if (String.IsNullOrEmpty(url))
                return (new ResultInfo(Result.NoConnections_AuthInvalidPassword), null);

            string contentFilename = (vim.Hash.Long(url, 0ul)).ToString();
            string contentFilePath = Path.Combine(cachedDownloadPath, contentFilename);
            if (addExt)
                contentFilePath = contentFilePath.ChangeExtension(Path.GetExtension(url));
            // DownloadFileIsTry stays true until the temp file has been moved into place, so a
            // file that is still being written is never returned as a cache hit.
            if (File.Exists(contentFilePath) && !DownloadFileIsTry(contentFilePath))
                return (ResultInfo.Ok, contentFilePath);

            if (!LastConnected)
                return (new ResultInfo(Result.NoInternetConnection), null);



            // 7200000 ms is a two-hour timeout. Concurrent calls for the same URL share one
            // download through the path-keyed table.
            var (resInfo, response) = await DownloadFileTryAsync(ctx, pr, url, contentFilePath, 7200000).ConfigureAwait(false);

            return (resInfo, resInfo.IsOk ? contentFilePath : null);
        }


        /// <summary>
        /// Checks a downloaded file against args.crc. It returns true when the output goes to a
        /// stream, there is no output file, no method is set, or no checksum is given. For Sha1 the
        /// file's hash is written as lower-case hex and compared case-sensitively with args.crc, so
        /// a checksum given in upper case fails. Read errors are logged and count as a failure.
        /// </summary>
        private static bool crcCheck(SendRequestAsyncArgs args)
        {
            if (args.outStream != null || String.IsNullOrEmpty(args.outFilePath) || args.crcMethod == SendRequestAsyncArgs.CrcEnum.None || String.IsNullOrEmpty(args.crc))
                return true;

            switch (args.crcMethod)
            {
                case SendRequestAsyncArgs.CrcEnum.Sha1:
                    {
                        try
                        {
                            var isOk = false;
                            using (var file = File.OpenRead(args.outFilePath))
                            {
                                using (var sha1 = SHA1.Create())
                                {
                                    var sha1Bytes = sha1.ComputeHash(file);
                                    var sb = new StringBuilder();
                                    for (int i = 0; i < sha1Bytes.Length; i++)
                                        sb.AppendFormat("{0:x2}", sha1Bytes[i]);

                                    var sha1String = sb.ToString();
                                    isOk = String.Equals(args.crc, sha1String);
                                }
                            }
                            return isOk;
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex.ToString());
                            return false;
                        }
                    }

                // Methods other than Sha1 are not checked and pass.
                default:
                    return true;
            }
        }

        /// <summary>
        /// Runs one file request with up to nAttemps attempts, each started right away with no
        /// delay. A failed attempt resets the output before the next one, so data from a partial
        /// attempt is never appended. answer receives the final result, the response and whether
        /// the request completed synchronously.
        /// </summary>
        private static void SendRequestFileTry(SendRequestAsyncArgs args, Action<ResultInfo, IWebRequestWrap, bool> answer, Func<Uri, SendRequestAsyncArgs> onRedirectArgs)
        {
            int nAttemps = args.numAttemps;
            // A negative numAttemps (the default -1) means the client-wide setting.
            if (nAttemps < 0)
                nAttemps = WebStorage.Client.settings.numAttemps;
            int attemp = 0;

            // The stream position at the start, kept so each retry can rewind and truncate to it,
            // leaving any data the caller wrote before that point in place.
            long outStreamStartPos = 0;
            if (args.outStream != null && args.outStream.CanSeek)
                outStreamStartPos = args.outStream.Position;

            Action sendRequest = null;
            // Declared first and assigned here so the completion callback can call the lambda
            // again to retry.
            sendRequest = () =>
            {
                attemp++;
                SendRequestAsync(args, (ex, r, CompletedSynchronously) =>
                {
                    if (args.outStream != null)
                        args.outStream.Flush();

                    // An attempt fails when the file is missing or an exception was raised. When
                    // contentLength is known, it also fails if the bytes read differ from it or
                    // the write position is not the start position plus the bytes read. For
                    // example, with start 100, read 500 and contentLength 500, offsetPos must be
                    // 600.
                    if (!File.Exists(args.outFilePath) || ex != null || (args.contentLength != 0 && (args.read != args.contentLength || args.offsetPos != outStreamStartPos + args.read)))
                    {
                        if (args.outStream != null)
                        {
                            Log.Write("SendRequestFileTry retry. outStreamStartPos={0} args.offsetPos={1}, args.read={2}, args.crc={3}, args.crcMethod={4}", outStreamStartPos, args.offsetPos, args.read, args.crc, args.crcMethod);
                            // Stream output is rewound and cut back to the start position; file
                            // output is deleted. Either way offset, byte count, expected checksum
                            // and response metadata are cleared, so a retry starts from zero and
                            // no longer checks the checksum.
                            args.outStream.Seek(outStreamStartPos, SeekOrigin.Begin);
                            args.offsetPos = outStreamStartPos;
                            args.read = 0L;
                            args.crc = null;
                            args.crcMethod = SendRequestAsyncArgs.CrcEnum.None;
                            args.outStream.SetLength(args.offsetPos);
                            args.response_metadata.Clear();
                        }
                        else
                        {
                            Log.Write("SendRequestFileTry retry. args.read={0}, args.crc={1}, args.crcMethod={2}", args.read, args.crc, args.crcMethod);
                            File.Delete(args.outFilePath);
                            Log.Write("Delete File={0}", args.outFilePath);
                            args.offsetPos = 0L;
                            args.read = 0L;
                            args.crc = null;
                            args.crcMethod = SendRequestAsyncArgs.CrcEnum.None;
                            args.response_metadata.Clear();
                        }

                        // Later attempts run with checkStatus off.
                        args.checkStatus = false;

                        if (ex != null)
                            Log.Write(ex.ToString());

                        if (attemp < nAttemps)
                        {
                            sendRequest.Invoke();
                            return;
                        }

                        // Once attempts are used up, the error is chosen in this order: the
                        // exception, an unwritable stream, a checksum mismatch, then a generic
                        // DownloadFailed.
                        if (ex != null)
                        {
                            answer.Invoke(RevisionControl.ProcessAsyncExceptionInfo(ex, r), r, CompletedSynchronously);
                        }
                        else if (args.outStream != null && !args.outStream.CanWrite)
                        {
                            answer.Invoke(new ResultInfo(Result.FileAccessDenied), r, CompletedSynchronously);
                        }
                        else if (!crcCheck(args))
                        {
                            answer.Invoke(new ResultInfo(Result.CrcCheckFailed), r, CompletedSynchronously);
                        }
                        else
                        {
                            Log.Write("Download Failed");
                            answer.Invoke(new ResultInfo(Result.DownloadFailed), r, CompletedSynchronously);
                        }
                        return;
                    }

                    // A complete download whose checksum does not match is retried with the same
                    // reset as above.
                    if (!crcCheck(args))
                    {

                        if (attemp < nAttemps)
                        {
                            if (args.outStream != null)
                            {
                                Log.Write("SendRequestFileTry retry. outStreamStartPos={0} args.offsetPos={1}, args.read={2}, args.crc={3}, args.crcMethod={4}", outStreamStartPos, args.offsetPos, args.read, args.crc, args.crcMethod);
                                args.outStream.Seek(outStreamStartPos, SeekOrigin.Begin);
                                args.offsetPos = outStreamStartPos;
                                args.read = 0L;
                                args.crc = null;
                                args.crcMethod = SendRequestAsyncArgs.CrcEnum.None;
                                args.outStream.SetLength(args.offsetPos);
                                args.response_metadata.Clear();
                            }
                            else
                            {
                                Log.Write("SendRequestFileTry retry. args.read={0}, args.crc={1}, args.crcMethod={2}", args.read, args.crc, args.crcMethod);
                                File.Delete(args.outFilePath);
                                Log.Write("Delete File={0}", args.outFilePath);
                                args.offsetPos = 0L;
                                args.read = 0L;
                                args.crc = null;
                                args.crcMethod = SendRequestAsyncArgs.CrcEnum.None;
                                args.response_metadata.Clear();
                            }
                            sendRequest.Invoke();
                            return;
                        }

                        // A final checksum failure with HTTP 403 is reported as a missing stored
                        // file; any other status gives DownloadFailed.
                        if (r != null && r.ResponseStatusCode == HttpStatusCode.Forbidden)
                            answer.Invoke(new ResultInfo(Result.ws_WEB_S3FileNotExists), r, CompletedSynchronously);
                        else
                            answer.Invoke(new ResultInfo(Result.DownloadFailed), r, CompletedSynchronously);
                        return;
                    }


                    answer.Invoke(ResultInfo.Ok, r, CompletedSynchronously);
                }, onRedirectArgs);
            };

            sendRequest.Invoke();
        }

        /// <summary>
        /// Finishes a download: places the file, notifies every waiting caller, then starts a
        /// queued download. retry counts attempts at the file move and starts at 0.
        /// </summary>
        private static void answerSendRequestFileTry(DownloadFileItem item, ResultInfo resInfo, IWebRequestWrap response, bool CompletedSynchronously, int retry)
        {
            if (resInfo.res == Result.Ok)
            {
                try
				{
                    // On success the temp file is moved to the target. If the target already
                    // exists, the temp file is deleted and the existing target is kept.
                    string tempPath = item.args.outFilePath;
                    if (File.Exists(item.filename))
                    {
                        File.Delete(tempPath);
                    }
                    else
                    {
                        string path = Path.GetDirectoryName(item.filename);
                        if (!Directory.Exists(path))
                            Directory.CreateDirectory(path);

                        File.Move(tempPath, item.filename);
                    }
				}
                catch(Exception ex)
				{
                    // Retryable IO errors are retried up to 10 times, with delays growing by 25 ms
                    // each time (25, 50, ... 250 ms). Returning here leaves the entry in the
                    // table, so callers are only notified by the last try.
                    if (retry < 10 && ex.WinIOExceptionCanRetry())
                    {
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(25 * (1 + retry));
                            answerSendRequestFileTry(item, resInfo, response, false, 1 + retry);
                        });
                        return;
                    }

                    // Once retries end, the move error becomes the result and both the temp file
                    // and the target are removed.
                    resInfo = RevisionControl.ProcessAsyncExceptionInfo(ex);

                    try
                    {
                        string tempPath = item.args.outFilePath;
                        File.Delete(tempPath);
                        File.Delete(item.filename);
                    }
                    catch { }
                }
            }
            else
            {
                // On failure an output stream is closed and the temp and target files are deleted,
                // so a failed download leaves no partial file at the target path.
                if(item.args.outStream != null)
                    item.args.outStream.Close();

                try
                {
                    string tempPath = item.args.outFilePath;
                    File.Delete(tempPath);
                    File.Delete(item.filename);
                }
                catch { }
            }

            string ikey = item.filename.ToLowerInvariant();
            List<Action<ResultInfo, NameValueCollection, bool>> list = null;
            // The entry is removed under the lock before callbacks run, so a callback that asks
            // for the same file again starts a new download instead of joining the finished one.
            lock (downloadFileRequests)
            {
                if (downloadFileRequests.ContainsKey(ikey))
                {
                    list = downloadFileRequests[ikey].list;
                    downloadFileRequests.Remove(ikey);
                }
            }
            if (list != null)
            {
                foreach (Action<ResultInfo, NameValueCollection, bool> a in list)
                {
                    if (a != null)
                    {
                        try
                        {
                            // Every waiter gets the same result and the same response metadata
                            // collection. Exceptions from one callback are logged and do not stop
                            // the others.
                            a.Invoke(resInfo, item.args.response_metadata, CompletedSynchronously );
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex.ToString());
                        }
                    }
                }
            }



            // Each finished download starts at most one queued download.
            tryDoDownloadFileTry();
        }

        /// <summary>
        /// Starts the request for an item that is already in the active table, with a temp output
        /// path.
        /// </summary>
        private static void doDownloadFileTry(DownloadFileItem item)
        {
            SendRequestFileTry(item.args, (resInfo, response, CompletedSynchronously) =>
            {
                answerSendRequestFileTry(item, resInfo, response, CompletedSynchronously, 0);
            }, item.onRedirectArgs);
        }

        /// <summary>
        /// Moves the last item of the delayed queue into the active table while fewer than the
        /// limit are active. The last item is the one with the highest priority value, given the
        /// queue's ascending order. A fresh temp path is assigned at that point.
        /// </summary>
        private static void tryDoDownloadFileTry()
        {
            string ikey = null;
            DownloadFileItem item;
            lock (downloadFileRequests)
            {
                if (downloadFileRequests.Count < downloadFileRequestsMax && downloadFileRequestsDelayedQueue.Count != 0)
                {
                    item = downloadFileRequestsDelayedQueue.Last.Value;
                    downloadFileRequestsDelayedQueue.RemoveLast();
                    ikey = item.key;
                    string tempFile = ralveto.Utils.GetTempFileName();
                    item.args.outFilePath = tempFile;
                    downloadFileRequests.Add(ikey, item);
                }
                else
                    item = default(DownloadFileItem);
            }
            // The request starts outside the lock, because its callback may run synchronously and
            // take the lock again.
            if (ikey != null)
                doDownloadFileTry(item);
        }

        /// <summary>
        /// True while a download to this path is active, from the moment it leaves the queue until
        /// its file is placed. The match ignores case. Queued items are not counted.
        /// </summary>
        public static bool DownloadFileIsTry(string filename)
        {
            string ikey = filename.ToLowerInvariant();
            lock (downloadFileRequests)
            {
                return downloadFileRequests.ContainsKey(ikey);
            }
        }

        /// <summary>
        /// Overload with no timeout, so the 600000 ms default applies.
        /// </summary>
        public static void DownloadFileTry(string url, string filename, Action<ResultInfo, NameValueCollection, bool> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            DownloadFileTry(url, filename, -1, answer, progress, numAttemps, priority);
        }

        public static void DownloadFileTry(string url, string filename, int timeoutMs, Action<ResultInfo, NameValueCollection, bool > answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            SendRequestAsyncArgs args = DownloadFileTryArgs();

            args.requestString = url;
            args.timeout = timeoutMs;
            args.progress = progress;
            args.numAttemps = numAttemps;
            args.priority = priority;
            DownloadFileTry(args, filename, answer);
        }

		/// <summary>
		/// Default args for a download: client-setting attempts, priority 1 and an empty metadata
		/// collection that collects response metadata for the callbacks.
		/// </summary>
		public static SendRequestAsyncArgs DownloadFileTryArgs()
        {
            SendRequestAsyncArgs args = new SendRequestAsyncArgs(true) { numAttemps = -1, priority = 1, response_metadata = new NameValueCollection() };
            return args;
        }

        /// <summary>
        /// Entry point for all file downloads. A request for a path that is already active or
        /// queued just adds its callback. Otherwise any existing target file is deleted, and the
        /// download either starts at once or is queued by priority. If setup throws, answer is
        /// called synchronously with the processed error.
        /// </summary>
        public static void DownloadFileTry(SendRequestAsyncArgs args, string filename, Action<ResultInfo, NameValueCollection, bool> answer, Func<Uri, SendRequestAsyncArgs> onRedirectArgs = null)
        {
            // A zero or negative timeout becomes 600000 ms, which is ten minutes.
            if (args.timeout <= 0)
                args.timeout = 600000;
            try
            {
                string path = Path.GetDirectoryName(filename);
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                string ikey = filename.ToLowerInvariant();
                // Paths are compared lower-cased, so requests that differ only in letter case
                // share one download.
                lock (downloadFileRequests)
                {
                    if (downloadFileRequests.ContainsKey(ikey))
                    {
                        downloadFileRequests[ikey].list.Add(answer);
                        return;
                    }
                    if (downloadFileRequestsDelayedQueue.Count > 0)
                    {
                        for (var it = downloadFileRequestsDelayedQueue.First; it != null; it = it.Next)
                            if (ikey == it.Value.key)
                            {
                                it.Value.list.Add(answer);
                                return;
                            }
                    }

                    // The existing target is deleted before downloading. Until the move, readers
                    // see no file rather than an old one.
                    if (File.Exists(filename))
                        File.Delete(filename);

                    

                    DownloadFileItem item = new DownloadFileItem() { key = ikey, filename = filename, args = args, list = new List<Action<ResultInfo, NameValueCollection, bool>>(), onRedirectArgs = onRedirectArgs };
                    item.list.Add(answer);

                    // A new item starts immediately unless more than the limit are already active.
                    // With exactly 50 active, a 51st still starts; after that, new items are
                    // queued.
                    bool delay = downloadFileRequests.Count > downloadFileRequestsMax;
                    if (delay)
                    {
                        if (downloadFileRequestsDelayedQueue.Count == 0)
                        {
                            downloadFileRequestsDelayedQueue.AddFirst(item);
                        }
                        else
                        {
                            // Keeps the queue in ascending priority order. The absolute value of
                            // the new priority is compared with the raw priority of each queued
                            // item. Ties go after equal items, or before them when the priority is
                            // negative. Example: queue [1,3] and priority 2 gives [1,2,3];
                            // priority -3 gives [1,-3,3]. Since items are taken from the end, the
                            // 3 runs first and the -3 after it.
                            int priority = item.args.priority;
                            bool reverce = item.args.priority < 0;
                            priority = Math.Abs(priority);
                            var it = downloadFileRequestsDelayedQueue.First;
                            while (true)
                            {
                                if (priority < it.Value.args.priority || priority == it.Value.args.priority & reverce)
                                {
                                    downloadFileRequestsDelayedQueue.AddBefore(it, item);
                                    break;
                                }
                                var itNext = it.Next;
                                if (itNext == null)
                                {
                                    downloadFileRequestsDelayedQueue.AddAfter(it, item);
                                    break;
                                }
                                it = itNext;
                            }
                        }
                    }
                    else
                    {
                        // The temp path is assigned only when the download starts, so queued items
                        // do not claim temp files.
                        string tempFile = ralveto.Utils.GetTempFileName();
                        item.args.outFilePath = tempFile;
                        downloadFileRequests.Add(ikey, item);
                        doDownloadFileTry(item);
                    }
                }
            }
            catch (Exception ex)
            {
                ResultInfo resultInfo = RevisionControl.ProcessAsyncExceptionInfo(ex);
                if (answer != null)
                    answer.Invoke(resultInfo, args.response_metadata, true);
            }
        }

        /// <summary>
        /// Awaitable download of a URL to a path. A timeout of -1 means the 600000 ms default.
        /// </summary>
        public static Task<(ResultInfo res, NameValueCollection)> DownloadFileTryAsync(Context ctx, IProgressReporter pr, string url, string contentFilePath, int timeoutMs = -1)
        {
            var args = DownloadFileTryArgs();
            args.requestString = url;
            args.timeout = timeoutMs;
            return DownloadFileTryAsync(ctx, pr, args, contentFilePath);
        }

        /// <summary>
        /// Wraps the callback download in a Task. The progress bridge ties ctx and pr to the
        /// request and is disposed before the result is set, so it cannot report after the await
        /// returns.
        /// </summary>
        public static Task<(ResultInfo res, NameValueCollection)> DownloadFileTryAsync(Context ctx, IProgressReporter pr, SendRequestAsyncArgs args, string contentFilePath)
        {
            var progress = new RevisionControl.ProgressAsyncBridge(ctx, pr);
            args.progress = progress;

            var tcs = new TaskCompletionSource<(ResultInfo, NameValueCollection)>();
            Web.DownloadFileTry(args, contentFilePath, (resInfo, responce, CompletedSynchronously) =>
            {
                progress.Dispose();
                tcs.SetResult((resInfo, responce));
            });
            return tcs.Task;
        }


        /// <summary>
        /// Records a Sentry breadcrumb naming the failed API method. If building the method string
        /// throws, the raw enum value is used instead.
        /// </summary>
        private static void AddExceptionBreadcumb(Methods method)
        {
            string message;
            try
            {
                message = MakeMethodString(method, true);
            }
            catch
            {
                message = string.Format("unknown method: {0}", method);
            }
            ExceptionSubmit.AddBreadcumb(message, "Web", null, null, BreadcrumbLevel.Info);
        }

        /// <summary>
        /// Sends a single API request with no retry and reports through answerCallback. Exceptions
        /// thrown by the callback are logged, not propagated.
        /// </summary>
        static void RequestAction(Methods method, SendRequestAsyncArgs args, Action<ResultInfo, JsonData, bool> answerCallback, params string[] prms)
        {
            var postAnswer = new Action<ResultInfo, JsonData, bool>((result, response, completedSynchroniosly) =>
            {
                if (answerCallback != null)
                {
                    try
                    {
                        answerCallback(result, response, completedSynchroniosly);
                    }
                    catch(Exception ex)
                    {
                        Log.Write(ex);
                    }
                }
            });

            try
            {

                // With checkConnect set and the last known state offline, it answers at once
                // without sending anything.
                if (args.checkConnect && !LastConnected)
                {
                    postAnswer(new ResultInfo(Result.NoInternetConnection, "Unable to connect to the Internet.\nCheck the network connection and try again."), null, true);
                    return;
                }

                string resultRequestType = GetMethodRequestType(method);

                // Metadata is rebuilt on each call, so a retry with the same args does not add
                // headers twice.
                args.metadata = new NameValueCollection();
                if (resultRequestType != null && resultRequestType.Equals("POST"))
                {
                    args.requestString = MakeRequestStringPOST(method, args.metadata, prms);

                    // For POST, the body is built from the parameters only when the caller has not
                    // supplied one.
                    if (args.contentString == null)
                        args.contentString = MakeContentString(method, prms);
                }
                else
                {
                    args.requestString = MakeRequestString(method, true, args.metadata, prms);
                }

                // The local user's ID is sent as a notifier-user-id header when one is known
                // (non-zero).
                if (NetworkBaseClient.Instance != null && NetworkBaseClient.Instance.LocalEvvirelPlayer != null && NetworkBaseClient.Instance.LocalEvvirelPlayer.ID != 0)
                {
                    args.metadata.Add("notifier-user-id", NetworkBaseClient.Instance.LocalEvvirelPlayer.ID.ToString());
                }
                SendRequestInvoke(args, (exception, response, CompletedSynchronously) =>
                {
                    if (exception != null)
                    {
                        AddExceptionBreadcumb(method);
                        ResultInfo resInfoEx = RevisionControl.ProcessAsyncExceptionInfo(exception);
                        postAnswer(resInfoEx, null, CompletedSynchronously);
                        return;
                    }
                    ResultInfo result;


                    JsonData j = ParseServerRespond(args.requestString, response.ResponseType, response.Response, out result, args.checkTicket, false);

                    // For the sign-in methods this result code is turned into a plain Failed.
                    if (result.res == Result.NoConnections_AuthInvalidPassword)
                    {
                        if (method == Methods.userAuth || method == Methods.userAuth2fa || method == Methods.userAuth2faOneTime)
                            result.res = Result.Failed;
                    }
                    postAnswer(result, j, CompletedSynchronously);
                });
            }
            catch (Exception ex)
            {
                AddExceptionBreadcumb(method);

                var resInfo = RevisionControl.ProcessAsyncExceptionInfo(ex);
                postAnswer(resInfo, null, true);
            }
        }

        /// <summary>
        /// Async single API request, honouring ctx cancellation. It returns Canceled when the token
        /// fires before sending. Any exception is turned into a result rather than thrown.
        /// </summary>
        internal static async Task<(ResultInfo, ResultJson)> RequestAsync(Context ctx, Methods method, SendRequestAsyncArgs args, params string[] prms)
        {
            try
            {
                if (args.checkConnect)
                {
                    // Unlike RequestAction, this checks the connection live instead of using the
                    // last known state; null counts as not connected.
                    bool? isConnected = await IsConnectedAsync(ctx.CancellationToken).ConfigureAwait(false);
                    if (ctx.CancellationToken.IsCancellationRequested)
                        return (new ResultInfo(Result.Canceled), null);

                    if (!isConnected.GetValueOrDefault())
                        return (new ResultInfo(Result.NoInternetConnection, "Unable to connect to the Internet.\nCheck the network connection and try again."), null);
                }

                if (ctx.CancellationToken.IsCancellationRequested)
                    return (new ResultInfo(Result.Canceled), null);

                string resultRequestType = GetMethodRequestType(method);

                args.metadata = new NameValueCollection();
                if (resultRequestType != null && resultRequestType.Equals("POST"))
                {
                    args.requestString = MakeRequestStringPOST(method, args.metadata, prms);

                    if (args.contentString == null)
                        args.contentString = MakeContentString(method, prms);
                }
                else
                {
                    args.requestString = MakeRequestString(method, true, args.metadata, prms);
                }

                if (NetworkBaseClient.Instance != null && NetworkBaseClient.Instance.LocalEvvirelPlayer != null && NetworkBaseClient.Instance.LocalEvvirelPlayer.ID != 0)
                {
                    args.metadata.Add("notifier-user-id", NetworkBaseClient.Instance.LocalEvvirelPlayer.ID.ToString());
                }

                // A new progress object per call gives the cancellation registration something to
                // cancel. The registration is disposed when the response arrives.
                args.progress = new ProgressAsync(null, false);
                var tokenRegistration = ctx.CancellationToken.Register(() =>
                {
                    args.progress.CancelRequest();
                });

                var tcs = new TaskCompletionSource<(ResultInfo, ResultJson)>();
                SendRequestInvoke(args, (exception, response, CompletedSynchronously) =>
                {
                    tokenRegistration.Dispose();
                    if (exception != null)
                    {
                        AddExceptionBreadcumb(method);
                        tcs.SetResult((RevisionControl.ProcessAsyncExceptionInfo(exception), null));
                        return;
                    }

                    var (result, resData) = ParseServerRespond(args.requestString, response.ResponseType, response.Response, args.checkTicket, true);

                    if (result.res == Result.NoConnections_AuthInvalidPassword)
                    {
                        if (method == Methods.userAuth || method == Methods.userAuth2fa || method == Methods.userAuth2faOneTime)
                            result.res = Result.Failed;
                    }

                    // AlreadyExists from projectCommitRevision counts as success, so committing
                    // the same revision again is not an error.
                    if (result.res == Result.AlreadyExists && method == Methods.projectCommitRevision)
                        result.res = Result.Ok;

                    tcs.SetResult((result, resData));
                });

                return await tcs.Task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AddExceptionBreadcumb(method);
                return (RevisionControl.ProcessAsyncExceptionInfo(ex), null);
            }
        }

        /// <summary>
        /// Callback request with retries, using a new application context and a progress bridge
        /// that is disposed before answerCallback runs.
        /// </summary>
        public static void RequestTry(Web.Methods method, Action<ResultInfo, JsonData, bool> answerCallback, params string[] prms)
        {
            var cx = ResourceGuard.App.NewContext("RequestTry");
            var progress = new RevisionControl.ProgressAsyncBridge(cx, null);
            var args = new SendRequestAsyncArgs(true) { progress = progress };

            RequestTry(method, args, (result, response, completedSynchroniosly) => 
            {
                progress.Dispose();
                answerCallback?.Invoke(result, response, completedSynchroniosly);
            }, prms);
        }


        #region Await

        /// <summary>
        /// Task wrapper: the task completes when the callback variant answers, with the result and
        /// parsed JSON.
        /// </summary>
        internal static Task<(ResultInfo, JsonData)> RequestTry(Context ctx, Methods method, params string[] prms)
        {
            var tcs = new TaskCompletionSource<(ResultInfo, JsonData)>();

            RequestTry(ctx, method, (result, response, _) =>
            {
                tcs.SetResult((result, response));
            }, prms);

            return tcs.Task;
            
        }

        internal static void RequestTry(Context ctx, Web.Methods method, Action<ResultInfo, JsonData, bool> answerCallback, params string[] prms)
        {
            var progress = new RevisionControl.ProgressAsyncBridge(ctx, null);
            var args = new SendRequestAsyncArgs(true) { progress = progress };

            RequestTry(method, args, (result, response, completedSynchroniosly) =>
            {
                progress.Dispose();
                answerCallback?.Invoke(result, response, completedSynchroniosly);
            }, prms);
        }

        /// <summary>
        /// Same as the overload above, but with multipart form data for the request body.
        /// </summary>
        internal static void RequestTry(Context ctx, Web.Methods method, List<MultipartFormDataItem> contentData, Action<ResultInfo, JsonData, bool> answerCallback, params string[] prms)
        {
            var progress = new RevisionControl.ProgressAsyncBridge(ctx, null);
            var args = new SendRequestAsyncArgs(true) { contentData = contentData, progress = progress };

            RequestTry(method, args, (result, response, completedSynchroniosly) =>
            {
                progress.Dispose();
                answerCallback?.Invoke(result, response, completedSynchroniosly);
            }, prms);
        }

        /// <summary>
        /// Trims response text for logging to the configured size; -1 means no limit. Example:
        /// limit 100 and 250 characters of text give the first 100 characters followed by "... (250
        /// chars)".
        /// </summary>
        static string LimitLogString(string text)
        {
            if (text == null)
                return null;
            int maxSize = Utils.GlobalConfig.SettingsInstance.LogWebResponseSize;
            if (maxSize == -1 || maxSize > text.Length)
                return text;
            return String.Format("{0} ... ({1} chars)", text.Substring(0, maxSize), text.Length);
        }

        /// <summary>
        /// Callback request that retries only on NoConnections, with up to nAttemps attempts. Other
        /// errors are logged and passed to answerCallback immediately, and callback exceptions are
        /// logged.
        /// </summary>
        public static void RequestTry(Methods method, SendRequestAsyncArgs args, Action<ResultInfo, JsonData, bool> answerCallback = null, params string[] prms)
        {
            Stopwatch sw;

            int nAttemps = args.numAttemps;
            if (nAttemps < 0)
                nAttemps = WebStorage.Client.settings.numAttemps;

            int attemp = 0;

            var postAnswer = new Action<ResultInfo, JsonData, bool>((result, response, completedSynchronously) =>
            {
                if (answerCallback != null)
                {
                    try
                    {
                        answerCallback(result, response, completedSynchronously);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }
            });

            Action sendRequest = null;
            sendRequest = () =>
            {
                attemp++;

                // The stopwatch restarts on each attempt, so the logged time covers only the last
                // attempt.
                sw = Stopwatch.StartNew();

                RequestAction(method, args, (result, response, completedSynchronously) =>
                {
                    long elapsedMs = sw.ElapsedMilliseconds;

                    if (result.IsOk)
                    {
                        postAnswer(result, response, completedSynchronously);
                        return;
                    }

                    if (attemp < nAttemps && result.res == Result.NoConnections)
                    {
                        // attemp has already been incremented here, so the first retry waits
                        // GetRetryTimeout(1). The retry is scheduled through MainThreadActions
                        // after that many seconds.
                        double timeout = GetRetryTimeout(attemp).TotalSeconds;
                        MainThreadActions.Add(timeout, () =>
                        {
                            Log.Write($"Answer {method} NoConnections, attempt {attemp}");
                            sendRequest();
                        });
                        return;
                    }

                    // muteErrorMessage only changes the log wording; the error is still logged and
                    // passed on.
                    if (!args.muteErrorMessage)
                    {
                        Log.Write(String.Format("Answer {0} Error: '{1}' {2}ms", method, result.ToLogString(), elapsedMs));
                    }
                    else
                    {
                        Log.Write(String.Format("Answer {0}: '{1}' {2}ms", method, result.ToLogString(), elapsedMs));
                    }

                    postAnswer(result, response, completedSynchronously);
                }, prms);
            };
            sendRequest();
        }



        /// <summary>
        /// Async request with retries and default args.
        /// </summary>
        public static Task<(ResultInfo res, ResultJson resJson)> RequestTryAsync(Context ctx, Methods method, params string[] prms)
        {
            var args = new SendRequestAsyncArgs(true);
            return RequestTryAsync(ctx, method, args, prms);
        }



        internal static Task<(ResultInfo res, ResultJson resJson)> RequestTryAsync(Context ctx, Methods method, List<MultipartFormDataItem> contentData, params string[] prms)
        {
            var args = new SendRequestAsyncArgs(true) 
            {
                contentData = contentData
            };
            return RequestTryAsync(ctx, method, args, prms);
        }


        /// <summary>
        /// Async retry loop: up to nAttemps calls to RequestAsync, retrying only on NoConnections,
        /// with a growing delay between tries. If nAttemps is 0, nothing is sent and Unknown is
        /// returned.
        /// </summary>
        public static async Task<(ResultInfo res, ResultJson resJson)> RequestTryAsync(Context ctx, Methods method, SendRequestAsyncArgs args, params string[] prms)
        {
            int nAttemps = args.numAttemps;

            if (nAttemps < 0)
                nAttemps = WebStorage.Client.settings.numAttemps;

            // One stopwatch covers every attempt, so the logged time includes the retry delays.
            var sw = Stopwatch.StartNew();
            ResultInfo resInfo = new ResultInfo(Result.Unknown);
            ResultJson resData = null;

            int attemp = 0;
            while (attemp < nAttemps)
            {
                (resInfo, resData) = await RequestAsync(ctx, method, args, prms).ConfigureAwait(false); 

                if (resInfo.IsOk)
                {
                    Log.Write($"Answer {method} done {sw.ElapsedMilliseconds}ms");
                    return (resInfo, resData);
                }

                // Stops after the last attempt or any error other than NoConnections. With
                // nAttemps 3, attempts 0, 1 and 2 run, and the loop breaks once attemp reaches 2.
                if (attemp >= nAttemps - 1 || resInfo.res != Result.NoConnections)
                    break;

                // The discarded reply is disposed before the next attempt replaces it.
                if (resData != null) 
                {
                    resData.Dispose();
                    resData = null;
                }

                try
                {
                    // A cancelled delay is swallowed. The next RequestAsync call then sees the
                    // cancelled token and returns Canceled, which ends the loop.
                    await Task.Delay(GetRetryTimeout(attemp + 1), ctx.CancellationToken).ConfigureAwait(false);
                    Log.Write($"Answer {method} NoConnections, attempt {attemp}");
                }
                catch
                {
                }

                attemp++;
            }

            // The reply from the last attempt is returned with its error, and any JSON is left for
            // the caller to dispose.
            Log.Write($"Answer {method} Error: {resInfo.ToLogString()} {sw.ElapsedMilliseconds}ms");

            return (resInfo, resData);
        }

        #endregion
    }
}
