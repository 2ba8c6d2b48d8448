/*
 * Uploads local files to Aliyun OSS as multipart uploads and issues presigned GET or PUT URLs, all
 * through one OssClient that the constructor builds from ClientConfig. UploadFileAsync wraps the
 * inner uploadFileAsync in a retry loop with growing delays, and OSS exceptions are turned into
 * WebStorageException. uploadFileAsync starts a multipart upload and splits the file into parts of
 * MinSizeBeforePartUpload bytes. Each part runs on its own task after waiting on the lazily
 * created request queue. The first failing part cancels the others and aborts the upload;
 * otherwise the part tags are sorted and the upload is completed.
 */
using Aliyun.OSS;
using Aliyun.OSS.Common;
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using vim.AppOp;

namespace amazon.lib.WebStorage
{
    internal class AliyunClient : Client
    {
        /// <summary>
        /// Built once in the constructor and shared by every request and part task afterwards.
        /// </summary>
        OssClient ossClient;
        AppOpQueue _requestsQueue;
        /// <summary>
        /// Created on first use with double-checked locking on this; its capacity is
        /// ConnectionLimit, or 1 when that is zero or negative, and every part task awaits
        /// StartAsync on it before opening the file.
        /// </summary>
        AppOpQueue requestsQueue
        {
            get
            {
                if (_requestsQueue == null)
                    lock (this)
                        if (_requestsQueue == null)
                            _requestsQueue = new AppOpQueue("WebStorage.AliyunClient", this.config.ConnectionLimit > 0 ? this.config.ConnectionLimit : 1);
                return _requestsQueue;
            }
        }

        public override Task<string> GetPreSignedUrl(bool upload, string Key, int lifeTimeMinutes)
        {
            var expires = DateTime.UtcNow.AddMinutes(lifeTimeMinutes);

            // LocalClockOffset is scaled by 10,000,000 ticks per second, so an offset of 2.5 moves
            // the expiry forward by 25,000,000 ticks, which is 2.5 seconds.
            if (ralveto.Utils.LocalClockOffset != 0)
            {
                expires = expires.Add(new TimeSpan((long)(ralveto.Utils.LocalClockOffset * 10000000)));
            }

            // The object key carries the BucketName prefix inside the ProjectsBucket bucket, with
            // backslashes made forward slashes: BucketName "a" and Key "x\y.bin" give "a/x/y.bin".
            var key = (config.BucketName + '/' + Key).Replace('\\', '/');

            try
            {
                var uri = ossClient.GeneratePresignedUri(config.ProjectsBucket, key, expires, upload ? SignHttpMethod.Put : SignHttpMethod.Get);
                return Task.FromResult(uri.OriginalString);
            }
            catch (Exception e)
            {
                // Only OssException is translated; any other exception is rethrown with the bare
                // throw, which keeps its stack.
                var e2 = translateException(e);
                if (e2 != null)
                    throw e2;
                else
                    throw;
            }

        }


        public async override Task<ResultInfo> UploadFileAsync(Context ctx, IProgressReporter pr, string keyOrPath, string inputFilePath)
        {
            // Uses the same key layout as GetPreSignedUrl, so a presigned URL for keyOrPath points
            // at the uploaded object.
            var key = (config.BucketName + '/' + keyOrPath).Replace('\\', '/');

            if (pr != null) pr.ComputeProgressFromComplete();

            int iRetryCounter = 0;
            while (true)
            {
                try
                {
                    await uploadFileAsync(ctx, pr, key, inputFilePath).ConfigureAwait(false);
                    return ResultInfo.Ok;
                }
                catch (Exception ex)
                {
                    // Cancellation is checked before the retry count, so a cancelled upload
                    // returns Abort and not RemoteError.
                    if (ctx.CancellationToken.IsCancellationRequested)
                        return new ResultInfo(Result.Abort);

                    iRetryCounter++;
                    // With MaxErrorRetry 3, failures one and two each wait and retry, and failure
                    // three returns the error, so there are three attempts in total; with 1 or
                    // less the first failure returns at once.
                    if (iRetryCounter >= this.config.MaxErrorRetry)
                    {
                        var e = translateException(ex);
                        if (e == null) e = ex;
                        return new ResultInfo((Result)CkavResult.RemoteError, e.Message, e);
                    }
                    try
                    {
                        // The delay observes the same token, so cancelling during the wait ends
                        // the loop through the catch below with Abort.
                        await Task.Delay(Web.GetRetryTimeout(iRetryCounter), ctx.CancellationToken).ConfigureAwait(false);
                    }
                    catch
                    {
                        return new ResultInfo(Result.Abort);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the part's FileStream so that Read and Seek throw MyCancelException once the token
        /// is cancelled, which stops the SDK's synchronous reads partway through a part; disposing
        /// it also disposes the wrapped stream.
        /// </summary>
        class CancelableStream : Stream
        {
            CancellationToken cancellationToken;
            Stream BaseStream;

            class AsyncResult : IAsyncResult
            {
                public object AsyncState
                {
                    get;
                    internal set;
                }

                public WaitHandle AsyncWaitHandle
                {
                    get;
                    internal set;
                }

                public bool CompletedSynchronously
                {
                    get;
                    internal set;
                }

                public bool IsCompleted
                {
                    get;
                    internal set;
                }

                internal object Return
                {
                    get;
                    set;
                }
            }

            public CancelableStream(CancellationToken cancellationToken, Stream baseStream)
                : base()
            {
                this.cancellationToken = cancellationToken;
                this.BaseStream = baseStream;
            }

            public override bool CanRead
            {
                get { return BaseStream.CanRead; }
            }

            public override bool CanSeek
            {
                get { return BaseStream.CanSeek; }
            }

            public override bool CanWrite
            {
                get { return BaseStream.CanWrite; }
            }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                this.BaseStream.Dispose();
            }

            public override long Length
            {
                get { return this.BaseStream.Length; }
            }

            public override long Position
            {
                get
                {
                    return this.BaseStream.Position;
                }
                set
                {
                    this.BaseStream.Position = value;
                }
            }

            public override int ReadTimeout
            {
                get
                {
                    return this.BaseStream.ReadTimeout;
                }
                set
                {
                    this.BaseStream.ReadTimeout = value;
                }
            }

            public override int WriteTimeout
            {
                get
                {
                    return this.BaseStream.WriteTimeout;
                }
                set
                {
                    this.BaseStream.WriteTimeout = value;
                }
            }

            public override void Flush()
            {
                this.BaseStream.Flush();
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (this.cancellationToken.IsCancellationRequested)
                {
                    throw new MyCancelException();
                }
                else
                {
                    return this.BaseStream.Read(buffer, offset, count);
                }
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                if (this.cancellationToken.IsCancellationRequested)
                {
                    throw new MyCancelException();
                }
                return BaseStream.Seek(offset, origin);
            }

            public override void SetLength(long value)
            {
                BaseStream.SetLength(value);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                this.BaseStream.Write(buffer, offset, count);
            }

            /// <summary>
            /// Runs the read synchronously on the calling thread, stores either the byte count or
            /// the thrown exception in Return, and calls the callback before returning, so the
            /// result is already complete.
            /// </summary>
            public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
            {
                AsyncResult asyncResult = new AsyncResult()
                {
                    AsyncState = state,
                    CompletedSynchronously = true,
                    IsCompleted = true,
                    AsyncWaitHandle = new ManualResetEvent(true)
                };

                try
                {
                    int result = this.Read(buffer, offset, count);
                    asyncResult.Return = result;
                }
                catch (Exception ex)
                {
                    asyncResult.Return = ex;
                }

                if (callback != null)
                {
                    callback(asyncResult);
                }
                return asyncResult;
            }

            /// <summary>
            /// Only accepts the AsyncResult made by BeginRead; a stored exception is rethrown here,
            /// which hands read failures and cancellations to the caller of EndRead.
            /// </summary>
            public override int EndRead(IAsyncResult asyncResult)
            {
                var thisAsyncResult = asyncResult as AsyncResult;
                if (thisAsyncResult == null)
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                        "Parameter {0} was not of type {1}",
                        "asyncResult", "amazon.lib.WebStorage.AliyunClient.CancelableStream.AsyncResult"), "asyncResult");
                }

                if (thisAsyncResult.Return is Exception)
                {
                    throw (Exception)thisAsyncResult.Return;
                }
                // Return holds a boxed int from Read when no exception was stored.
                return Convert.ToInt32(thisAsyncResult.Return, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Thrown to signal cancellation; the part tasks catch it like any other exception, so it
        /// can become firstException.
        /// </summary>
        class MyCancelException : Exception
        {
        }

        /// <summary>
        /// Adapts the library's CredentialsProvider to the OSS SDK interface; each GetCredentials
        /// call asks the wrapped provider afresh, and SetCredentials ignores what it is given.
        /// </summary>
        class CredentialsProviderWrap : Aliyun.OSS.Common.Authentication.ICredentialsProvider
        {
            CredentialsProvider provider;

            public void SetCredentials(Aliyun.OSS.Common.Authentication.ICredentials creds)
            {
            }

            public Aliyun.OSS.Common.Authentication.ICredentials GetCredentials()
            {
                var creds = provider.GetCredentials();
                return new Aliyun.OSS.Common.Authentication.DefaultCredentials(creds.AccessKeyId, creds.SecretAccessKey, creds.SessionToken);
            }


            public CredentialsProviderWrap(CredentialsProvider provider)
            {
                this.provider = provider;
            }
        }

        /// <summary>
        /// Parts are uploaded concurrently and their tags collected under mutex; the multipart
        /// upload is completed only if no part failed.
        /// </summary>
        async Task uploadFileAsync(Context ctx, IProgressReporter pr, string key,
                                   string inputFilePath)
        {
            var initRequest = new InitiateMultipartUploadRequest(config.ProjectsBucket, key);
            var initResult = ossClient.InitiateMultipartUpload(initRequest);

            var partFile = new System.IO.FileInfo(inputFilePath);
            var partSize = config.MinSizeBeforePartUpload;

            long contentLength = partFile.Length;
            // A 25 MB file with 10 MB parts gives 3 parts of 10, 10 and 5 MB.
            var partCount = CalculatePartCount(contentLength, partSize);

            var mutex = new object();
            List<PartETag> partETags = new List<PartETag>();
            Exception firstException = null;

            if (pr != null)
                pr.Report(new ProgressReporterCmd().SetTotal(partFile.Length));

            // The linked source lets one failing part cancel the others without cancelling the
            // caller's token.
            using (var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ctx.CancellationToken))
            {
                var tasks = new List<Task>();
                for (int i = 0; i < partCount; i++)
                {
                    // Copies the loop variable so each lambda captures its own part index.
                    int iPart = i;
                    tasks.Add(
                        Task.Run(async () =>
                        {
                            try
                            {
                                using (var obj = await requestsQueue.StartAsync(cancellationTokenSource.Token, ctx).ConfigureAwait(false))
                                {
                                    // A null from StartAsync is handled as a cancellation.
                                    if (obj == null)
                                        throw new MyCancelException();

                                    // Each part opens its own FileStream with FileShare.Read, so
                                    // concurrent parts seek and read the file independently.
                                    using (var stream = new CancelableStream(cancellationTokenSource.Token, new FileStream(inputFilePath, FileMode.Open, FileAccess.Read, FileShare.Read)))
                                    {
                                        var pos = partSize * iPart;
                                        stream.Position = pos;
                                        // The last part takes the remainder: for 25 MB with 10 MB
                                        // parts, part index 2 starts at 20 MB and sends 5 MB.
                                        var num = partSize < partFile.Length - pos ? partSize : partFile.Length - pos;
                                        var uploadPartRequest = new UploadPartRequest(config.ProjectsBucket, key, initResult.UploadId)
                                        {
                                            InputStream = stream,
                                            PartSize = num,
                                            PartNumber = iPart + 1,
                                            StreamTransferProgress = (sender, arg) =>
                                            {
                                                // IncrementTransferred is the change since the
                                                // previous callback, so the progress reports add up
                                                // to the file length set above.
                                                if (pr != null)
                                                    pr.Report(new ProgressReporterCmd().IncComplete(arg.IncrementTransferred));
                                            }
                                        };

                                        // Step 3: upload the parts
                                        var uploadResult = await ossClient.UploadPartAsync(uploadPartRequest).ConfigureAwait(false);
                                        // Step 3.1: cache the part tag.
                                        lock (mutex)
                                            partETags.Add(uploadResult.PartETag);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex.ToString());
                                // Only the first failure is kept and triggers cancellation; later
                                // failures, often the MyCancelException it causes, are only
                                // logged.
                                lock (mutex)
                                {
                                    if (firstException == null)
                                    {
                                        firstException = ex;
                                        cancellationTokenSource.Cancel();
                                    }
                                }
                            }
                        }));
                }
                // The part tasks catch their own exceptions, so WhenAll returns once every part
                // has finished or given up.
                await Task.WhenAll(tasks).ConfigureAwait(false);
                tasks.Clear();
            }

            if (firstException != null)
            {
                // Progress is reset to zero before the failure is rethrown.
                if (pr != null)
                    pr.Report(new ProgressReporterCmd().SetComplete(0).SetTotal(0));
                try
                {
                    // A failed abort is logged and does not replace the original part failure.
                    ossClient.AbortMultipartUpload(new AbortMultipartUploadRequest(config.ProjectsBucket, key, initResult.UploadId));
                }
                catch (Exception abortEx)
                {
                    Log.Write(abortEx.ToString());
                }
                throw firstException;
            }

            // Step 4: after transfer the parts, assemble the parts and complete the multipart uploadAsync.
            var completeMultipartUploadRequest = new CompleteMultipartUploadRequest(config.ProjectsBucket, key, initResult.UploadId);

            // Tasks finish in any order, so the tags are sorted by part number before completion.
            partETags.Sort((e1, e2) => e1.PartNumber - e2.PartNumber);
            foreach (var partETag in partETags)
            {
                completeMultipartUploadRequest.PartETags.Add(partETag);
            }
            ossClient.CompleteMultipartUpload(completeMultipartUploadRequest);
        }

        /// <summary>
        /// Ceiling division: 25 / 10 gives 2 with remainder 5, so 3 parts; an empty file gives 0
        /// parts, so no part task runs and completion is sent with an empty list. partSize must be
        /// non-zero.
        /// </summary>
        int CalculatePartCount(long totalSize, long partSize)
        {
            var val = (int)(totalSize / partSize);
            if ((totalSize % partSize) != 0) val++;
            return val;
        }

        /// <summary>
        /// Returns null for anything but OssException so that callers can choose to rethrow or keep
        /// the original exception.
        /// </summary>
        Exception translateException(Exception e)
        {
            if (e is Aliyun.OSS.Common.OssException)
                return new WebStorageException(e.Message, e.ToString());

            return null;
        }



        public AliyunClient(ClientConfig config, CredentialsProvider credentialsProvider)
        {
            this.config = config;

            ClientConfiguration clientConfiguration = new ClientConfiguration();
            if (config.Timeout.HasValue)
                clientConfiguration.ConnectionTimeout = (int)config.Timeout.Value.TotalMilliseconds;
            if (config.ClockOffset != TimeSpan.Zero)
            {
                var initialDate = new DateTime(1970, 1, 1);
                var now = DateTime.UtcNow;
                var diff = now.Subtract(initialDate);
                // Seconds since 1970 plus the clock offset, each cut to whole seconds: an offset
                // of 90.7 s adds 90.
                var epochTicks = (long)diff.TotalSeconds + (long)config.ClockOffset.TotalSeconds;
                clientConfiguration.SetCustomEpochTicks(epochTicks);
            }
            // The SDK also gets MaxErrorRetry, on top of the retry loop in UploadFileAsync.
            clientConfiguration.MaxErrorRetry = config.MaxErrorRetry;
            if (!string.IsNullOrWhiteSpace(config.ProxyHost))
            {
                clientConfiguration.ProxyHost = config.ProxyHost;
                clientConfiguration.ProxyPort = config.ProxyPort;
                // Proxy credentials are set only when a proxy host and a user name are both given.
                if (!string.IsNullOrEmpty(config.ProxyUserName))
                {
                    clientConfiguration.ProxyUserName = config.ProxyUserName;
                    clientConfiguration.ProxyPassword = config.ProxyPassword;
                }
            }
            clientConfiguration.UseNewServiceClient = false;
            // Assigned through the type, not the instance, so it is a static setting that applies
            // process-wide to every client.
            ClientConfiguration.ConnectionLimit = ServicePointManager.DefaultConnectionLimit;
            clientConfiguration.SignatureVersion = SignatureVersion.V2;
            ossClient = new OssClient(new Uri(config.ServiceURL),
                                                        new CredentialsProviderWrap(credentialsProvider),
                                                        clientConfiguration);
            // The region is derived from the same service URL the client connects to.
            ossClient.SetRegion(ClientUtils.DetermineOSSRegion(config.ServiceURL));
        }
    }


    internal static class AliyunClientExt
    {
        /// <summary>
        /// Turns the SDK's BeginUploadPart/EndUploadPart pair into a Task that uploadFileAsync can
        /// await.
        /// </summary>
        public static Task<UploadPartResult> UploadPartAsync(this OssClient client, UploadPartRequest uploadPartRequest)
        {
            return Task<UploadPartResult>.Factory.FromAsync(client.BeginUploadPart,
                                                            client.EndUploadPart, uploadPartRequest, null);
        }
    }


}
