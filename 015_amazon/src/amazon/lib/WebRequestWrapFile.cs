using System;
using System.Threading;
using System.Collections.Specialized;
using System.Collections.Generic;

namespace amazon.lib
{
    public class WebRequestWrapFile : IWebRequestWrap
    {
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
        public System.Net.HttpStatusCode ResponseStatusCode { get; private set; }
        public string ResponseType { get; private set; }
        public System.IO.Stream ResponseStream { get; set; }
        public string ResponseFilePath { get; set; }
        public string Response { get; private set; }
        public NameValueCollection ResponseMetadata { get; set; }
        public WebRequestWrapErrorEnum Error { get; private set; }
        public string ErrorMessage { get; private set; }
        public string ErrorInfo { get; private set; }
        public string CertificateFilePath { get; set; }
        public int RequestIndex { get; set; }

        // Synchronous request
        public IWebRequestWrap RequestSync()
        {
            // RequestSync returns only after the main-thread queue has run the callback.
            var e = new AutoResetEvent(false);
            RequestAsync(delegate (IWebRequestWrap _this)
            {
                e.Set();
            });
            e.WaitOne();
            return this;
        }

        // Asynchronous request
        // answer callback can be called from any thread
        public void RequestAsync(Action<IWebRequestWrap> answer)
        {
            // Answer which calls in the main thread
            var main_thread_answer = new Action<Exception>(e =>
            {
                // Error fields are filled in before queueing, so the callback sees them.
                if (e != null)
                {
                    parseException(e);
                }
                // With no answer nothing is queued, but the error fields are still set.
                if (answer != null)
                {
                    // The answer runs later on the main thread; anything it throws is logged, not
                    // propagated.
                    vim.MainThreadActions.Add(new Action(delegate ()
                    {
                        try
                        {
                            answer(this);
                        }
                        catch(Exception ex)
                        {
                            Log.Write("{0}", ex.ToString());
                        }
                    }));
                }
            });

            // Download file ops
            var downloadFile = new Func<System.IO.Stream, System.IO.Stream, long, Exception>((from, to, contentLength) =>
            {
                // Copies in 64 KiB chunks.
                byte[] buffer = new byte[65536];
                try
                {
                    // Progress starts at 0.01 before any bytes move, leaving 0.99 of the range for
                    // the copy.
                    if (Progress != null)
                    {
                        Progress.set(0.01f);
                        if (Progress.isCancelRequest())
                            return new OperationCanceledException();
                    }
                    while (true)
                    {
                        int read = from.Read(buffer, 0, buffer.Length);
                        if (read == 0)
                            break;
                        to.Write(buffer, 0, read);
                        // Progress moves only for a known positive length. For a 131072-byte file,
                        // each full 65536-byte read adds 0.99*65536/131072 = 0.495, so two reads
                        // bring it from 0.01 to 1.0.
                        if (Progress != null && contentLength > 0)
                        {
                            long done;
                            long total;
                            // The operation's done counter is raised by this chunk and stored with
                            // contentLength as the total; the total it returned is ignored.
                            int operation = Progress.GetOperation(out done, out total);
                            done += read;
                            Progress.setOperation(operation, done, contentLength);
                            Progress.inc(0.99f * read / contentLength);
                            // Cancellation is checked after each chunk. The exception is returned,
                            // not thrown, and parseException later maps it to UserCancel.
                            if (Progress.isCancelRequest())
                                return new OperationCanceledException();
                        }
                    }
                    if (Progress != null)
                    {
                        // Reached after a full copy, so even an empty file, whose first read is 0,
                        // ends at 1.0.
                        Progress.setOperation(0, contentLength, contentLength);
                        Progress.set(1.0f);
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    // Read and write failures are returned so that a single reporting path handles
                    // them.
                    return ex;
                }
            });

            try
            {
                // Reset at the start, so a second call on the same object does not keep an earlier
                // error.
                Error = WebRequestWrapErrorEnum.None;
                ResponseStatusCode = System.Net.HttpStatusCode.OK;
                if (Progress != null)
                {
                    if (Progress.Get() == 0.0f)
                        Progress.forceUpdate();
                    else
                        Progress.set(0.0f);
                    if (Progress.isCancelRequest())
                    {
                        main_thread_answer(new OperationCanceledException());
                        return;
                    }
                }
                var file = Url.Substring("file://".Length);
                Exception e = null;
                try
                {
                    // If neither ResponseStream nor ResponseFilePath is set, the source file is
                    // opened, nothing is copied, and success is reported.
                    if (String.IsNullOrEmpty(ContentFilePath))
                    {
                        using (var streamFrom = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                        {
                            if (ResponseStream != null)
                            {
                                // The caller's stream is written to but not closed or rewound
                                // here.
                                e = downloadFile(streamFrom, ResponseStream, streamFrom.Length);
                            }
                            else if (!string.IsNullOrEmpty(ResponseFilePath))
                            {
                                // File.Create truncates any existing target.
                                using (var streamTo = System.IO.File.Create(ResponseFilePath))
                                {
                                    e = downloadFile(streamFrom, streamTo, streamFrom.Length);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Copies the other way: ContentFilePath is written to the URL's path after
                        // its directory is ensured.
                        using (var streamFrom = new System.IO.FileStream(ContentFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                        {
                            ralveto.Utils.EnsureDirectory(file);
                            using (var streamTo = System.IO.File.Create(file))
                            {
                                e = downloadFile(streamFrom, streamTo, streamFrom.Length);
                            }
                        }
                    }
                }
                catch (Exception local_e)
                {
                    e = local_e;
                }
                if (e != null)
                {
                    main_thread_answer(e);
                }
                else
                {
                    main_thread_answer(null);
                }
            }
            catch (Exception e)
            {
                // The outer catch covers failures before the copy, such as the progress calls or
                // Substring on a URL shorter than the prefix.
                main_thread_answer(e);
            }
        }

        /// <summary>
        /// Disk-full is tested first, so it takes priority over the broader IOException category.
        /// </summary>
        void parseException(Exception e)
        {
            ErrorMessage = e.Message;
            ErrorInfo = e.ToString();
            if (ralveto.Utils.IsDiskFull(e))
            {
                Error = WebRequestWrapErrorEnum.DiskFull;
            }
            else if (e is System.IO.IOException)
            {
                Error = WebRequestWrapErrorEnum.IOException;
            }
            else if (e is OutOfMemoryException)
            {
                Error = WebRequestWrapErrorEnum.OutOfMemoryException;
            }
            else if (e is OperationCanceledException)
            {
                Error = WebRequestWrapErrorEnum.UserCancel;
            }
            else
            {
                Error = WebRequestWrapErrorEnum.Unexpected;
            }
        }
    }
}
