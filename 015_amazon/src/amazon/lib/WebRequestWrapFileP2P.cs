/*
 * Moves files over an RPC connection. RequestAsync picks an upload when ContentFilePath is set,
 * otherwise a download when ResponseFilePath is set. Upload sends 4096-byte frames whenever the
 * peer asks for the next one, then sends the file hash as a Finger message. Download writes each
 * received frame, acknowledges it, and answers the peer's Finger with its own hash. The fileStream
 * field and the error properties are shared between the pipe callbacks and doAnswerThreadPool.
 * That answer delivers the caller's callback at most once, closes the stream and deletes
 * ResponseFilePath on error.
 */
using System;
using System.Threading;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Net;
using System.IO;
using QuavoBex;

namespace amazon.lib
{
    public class WebRequestWrapFileP2P : IWebRequestWrap
    {
        /// <summary>
        /// Supplied by the constructor; RequestAsync checks its connection on every request.
        /// </summary>
        private RPC rpc;
        /// <summary>
        /// Opened by upload or download and closed by the completion answer if still open.
        /// </summary>
        private FileStream fileStream;

        public string Url { get; set; }
        public string ContentString { get; set; }
        public string ContentType { get; set; }
        public List<Web.MultipartFormDataItem> ContentData { get; set; }
        public string ContentFilePath { get; set; }
        public int Timeout { get; set; }
        public string UserAgent { get; set; }
        public NameValueCollection Metadata { get; set; }
        public ralveto.ProgressAsyncInterface Progress { get; set; }
        public WebRequestWrapOptionsEnum Options { get; set; }
        public HttpStatusCode ResponseStatusCode { get; private set; }
        public string ResponseType { get; private set; }
        public Stream ResponseStream { get; set; }
        public string ResponseFilePath { get; set; }
        public string Response { get; private set; }
        public NameValueCollection ResponseMetadata { get; set; }
        public WebRequestWrapErrorEnum Error { get; private set; }
        public string ErrorMessage { get; private set; }
        public string ErrorInfo { get; private set; }
        public string CertificateFilePath { get; set; }
        public int RequestIndex { get; set; }
        /// <summary>
        /// Control codes carried in MsgArg.asInt.
        /// </summary>
        enum Cmd
        {
            NextFrame = 0,
            Finger = 1
        }

        void upload(Action answer)
        {
            RPC.TaskPipeClient pipe = new RPC.TaskPipeClient();
            pipe.OnGetControl = delegate (byte[] msg)
            {
                try
                {
                    var arg = MsgArg.Deserialize(msg);
                    Cmd cmd = (Cmd)arg.asInt.val;
                    if(cmd == Cmd.NextFrame)
                    {
                        // A 10000-byte file is sent as 4096, 4096 and 1808 bytes, and the next
                        // NextFrame finds 0 remaining and sends Finger.
                        long remain = fileStream.Length - fileStream.Position;
                        if (remain == 0)
                        {
                            fileStream.Close();
                            fileStream = null;
                            // The hash is taken after closing, over the whole file.
                            var finger = vim.Hash.file(ContentFilePath);
                            pipe.PutControl(MsgArg.SerializeToBytes(
                            new MsgArg()
                            {
                                asInt = new MsgArgInt() { val = (int)Cmd.Finger },
                                asUInt64 = new MsgArgUInt64() { val = finger }
                            }));
                        }
                        else
                        {
                            if (remain > 4096)
                                remain = 4096;
                            byte[] buffer = new byte[(int)(remain)];
                            int size = fileStream.Read(buffer, 0, (int)(remain));
                            // A short read counts as an IO error. The answer is called and
                            // progress is cancelled to stop the transfer.
                            if (size == (int)(remain))
                                pipe.Put(buffer);
                            else
                            {
                                Error = WebRequestWrapErrorEnum.IOException;
                                answer();
                                // Progress may be null, since RequestAsync allows a transfer
                                // without a progress object.
                                if (Progress != null)
                                    Progress.CancelRequest();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure in the handler, such as a message whose asInt is null, is
                    // classified by doException.
                    doException(e, answer);
                }
            };
            try
            {
                // Opened before the task starts, because its length is sent with the request.
                fileStream = new FileStream(ContentFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception e)
            {
                doException(e, answer);
                return;
            }
            // The task result sets the final outcome. An Ok reply with asInt copies the peer's
            // error code and text. An Ok reply without asInt leaves Error unchanged. A non-Ok
            // result or null data means ServerDown. This path calls answer directly.
            rpc.task("rpcTaskUploadFile",
                MsgArg.SerializeToBytes(
                    new MsgArg()
                    {
                        asString = Url,
                        asUInt64 = new MsgArgUInt64() { val = (ulong)fileStream.Length }
                    }), delegate (RPC.Result rpcRes, byte[] data)
                    {
                        if (rpcRes == RPC.Result.Ok && data != null)
                        {
                            MsgArg arg = MsgArg.Deserialize(data);
                            if (arg.asInt != null)
                            {
                                // The integer is cast straight to the enum, so both sides must use
                                // the same numbering.
                                Error = (WebRequestWrapErrorEnum)(arg.asInt.val);
                                ErrorMessage = ErrorInfo = arg.asString;
                            }
                        }
                        else
                        {
                            Error = WebRequestWrapErrorEnum.ServerDown;
                            ErrorMessage = "Service Down";
                            ErrorInfo = string.Format("Service Down: {0}", rpcRes.ToString());
                        }
                        answer();
                    }, Progress, pipe);
        }
        void download(Action answer)
        {
            RPC.TaskPipeClient pipe = new RPC.TaskPipeClient();
            pipe.OnGet = delegate (byte[] msg)
            {
                try
                {
                    // The target is created only when the first frame arrives, with its directory
                    // ensured.
                    if (fileStream == null)
                    {
                        ralveto.Utils.EnsureDirectory(ResponseFilePath);
                        fileStream = File.Create(ResponseFilePath);
                    }
                    fileStream.Write(msg, 0, msg.Length);
                    // Each frame is acknowledged with NextFrame, which drives the peer to send the
                    // next one.
                    pipe.PutControl(MsgArg.SerializeToBytes(
                    new MsgArg()
                    {
                        asInt = new MsgArgInt() { val = (int)Cmd.NextFrame },
                    }));
                }
                catch (Exception e)
                {
                    doException(e, answer);
                }
            };
            pipe.OnGetControl = delegate (byte[] msg)
            {
                try
                {
                    var arg = MsgArg.Deserialize(msg);
                    Cmd cmd = (Cmd)arg.asInt.val;
                    if(cmd == Cmd.Finger)
                    {
                        if(fileStream != null)
                        {
                            fileStream.Close();
                            fileStream = null;
                        }
                        else
                        {
                            ralveto.Utils.EnsureDirectory(ResponseFilePath);
                            // A zero-byte transfer sends no frames, so an empty file is created
                            // here for hashing.
                            File.Create(ResponseFilePath).Close();
                        }
                        var finger = vim.Hash.file(ResponseFilePath);
                        pipe.PutControl(MsgArg.SerializeToBytes(
                        new MsgArg()
                        {
                            asInt = new MsgArgInt() { val = (int)Cmd.Finger },
                            asUInt64 = new MsgArgUInt64() { val = finger }
                        }));
                    }
                }
                catch (Exception e)
                {
                    doException(e, answer);
                }
            };

            rpc.task("rpcTaskDownloadFile",
                MsgArg.SerializeToBytes(
                    new MsgArg()
                    {
                        asString = Url
                    }), delegate (RPC.Result rpcRes, byte[] data)
                {
                    if (rpcRes == RPC.Result.Ok && data != null)
                    {
                        MsgArg arg = MsgArg.Deserialize(data);
                        if (arg.asInt != null)
                        {
                            Error = (WebRequestWrapErrorEnum)(arg.asInt.val);
                            ErrorMessage = ErrorInfo = arg.asString;
                        }
                    }
                    else
                    {
                        Error = WebRequestWrapErrorEnum.ServerDown;
                        ErrorMessage = "Service Down";
                        ErrorInfo = string.Format("Service Down: {0}", rpcRes.ToString());
                    }
                    // Download completion is queued to the thread pool, and anything the answer
                    // throws is logged.
                    ThreadPool.QueueUserWorkItem(delegate (object _state)
                        {
                            try
                            {
                                answer();
                            }
                            catch(Exception e)
                            {
                                Log.Write("{0}", e.ToString());
                            }
                        }
                    );
                }, Progress, pipe);
        }
        /// <summary>
        /// Logs the exception and sets Error: disk-full first, then IOException, otherwise
        /// Unexpected. Then it answers and cancels progress so the transfer stops.
        /// </summary>
        void doException(Exception e, Action answer)
        {
            Log.Write(e.ToString());
            if (ralveto.Utils.IsDiskFull(e))
            {
                Error = WebRequestWrapErrorEnum.DiskFull;
            }
            else
            {
                Error = e is IOException ? WebRequestWrapErrorEnum.IOException : WebRequestWrapErrorEnum.Unexpected;
            }
            ErrorMessage = e.Message;
            ErrorInfo = e.ToString();
            answer();
            if (Progress != null)
                Progress.CancelRequest();
        }

        /// <summary>
        /// True only while RequestSync is inside its RequestAsync call, so errors found there are
        /// answered at once.
        /// </summary>
        private bool syncRequest;

        // Synchronous request
        public IWebRequestWrap RequestSync()
        {
            var e = new AutoResetEvent(false);
            syncRequest = true;
            RequestAsync(delegate (IWebRequestWrap _this)
            {
                e.Set();
            });
            // Cleared before waiting; callbacks that arrive later do not read it.
            syncRequest = false;
            e.WaitOne();
            return this;
        }

        // Asynchronous request
        // answer callback can be called from any thread
        public void RequestAsync(Action<IWebRequestWrap> answer)
        {
            // Answer which calls in a thread pool
            Action doAnswerThreadPool = () =>
            {
                //We need to execute it only one time, cause the client can send double messages.
                Action<IWebRequestWrap> a = null;
                // The lock lets only the first completion take the answer; later ones see null.
                // Later completions still repeat the cleanup.
                lock (this)
                {
                    a = answer;
                    answer = null; // by design its guarantee that this function not throw exception. 
                }


                if (fileStream != null)
                {
                    try { fileStream.Close(); }
                    catch { }
                    fileStream = null;
                }
                // On error, a partial or unwanted ResponseFilePath is deleted.
                if (Error != WebRequestWrapErrorEnum.None && !string.IsNullOrEmpty(ResponseFilePath))
                {
                    try { File.Delete(ResponseFilePath); }
                    catch { }
                }
                if (a != null)
                    a(this);
            };

            // Answer which calls in the main thread
            Action doAnswerMainThread = () =>
            {
                // Early failures of asynchronous requests are answered through the main-thread
                // queue, so the answer is never called before RequestAsync returns. A synchronous
                // request is answered at once, since its caller may be the main thread.
                if (syncRequest)
                {
                    doAnswerThreadPool();
                    return;
                }
                vim.MainThreadActions.Add(new Action(delegate ()
                {
                    doAnswerThreadPool();
                }));
            };

            try
            {
                // Checks run in this order: connection first, then cancellation, then the choice
                // of operation.
                if (rpc == null || !rpc.IsConnected)
                {
                    Error = WebRequestWrapErrorEnum.ServerDown;
                    ErrorInfo = ErrorMessage = "Service Down";
                    doAnswerMainThread();
                    return;
                }

                if (Progress != null && Progress.isCancelRequest())
                {
                    Error = WebRequestWrapErrorEnum.UserCancel;
                    ErrorMessage = "User Cancel";
                    doAnswerMainThread();
                    return;
                }

                // Upload takes precedence when both paths are set.
                if (!String.IsNullOrEmpty(ContentFilePath))
                {
                    upload(doAnswerThreadPool);
                }
                else if (!string.IsNullOrEmpty(ResponseFilePath))
                {
                    download(doAnswerThreadPool);
                }
                else
                {
                    Error = WebRequestWrapErrorEnum.Unexpected;
                    ErrorInfo = ErrorMessage = "Unknown operation";
                    doAnswerMainThread();
                }
            }
            catch (Exception e)
            {
                // Exceptions thrown while starting the task, before any callback, are reported
                // through the main-thread answer.
                Log.Write(e.ToString());
                Error = WebRequestWrapErrorEnum.Unexpected;
                ErrorMessage = e.Message;
                ErrorInfo = e.ToString();
                doAnswerMainThread();
            }
        }


        public WebRequestWrapFileP2P(RPC rpc)
        {
            this.rpc = rpc;
        }
    }
}
