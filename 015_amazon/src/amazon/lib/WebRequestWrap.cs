/*
 * Runs a web request either blocking or with a callback. Each path gets a request object from
 * WebRequestWrapFactory.New, copies the caller's settings onto it and runs it, and a non-None
 * Error becomes a WebRequestWrapException. The blocking path runs the request inside a
 * BackgoundGuard scope and throws on error. The callback path keeps its guard alive until
 * completion, then passes the request and an exception, or null, to the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.IO;
using System.Collections.Specialized;

namespace amazon.lib
{
	internal static class WebRequestWrap
	{
		/// <summary>
		/// Forwards to the fuller overload with a null content type; this path never sets
		/// ContentFilePath or CertificateFilePath.
		/// </summary>
		internal static IWebRequestWrap Sync(string requestString, string contentString = null, List<Web.MultipartFormDataItem> contentData = null, Stream outStream = null, string outFilePath = null,
		                                          int timeout = 0, NameValueCollection metadata = null, ralveto.ProgressAsyncInterface progress = null, NameValueCollection response_metadata = null, WebRequestWrapOptionsEnum options = WebRequestWrapOptionsEnum.None)
		{
            return Sync(requestString, contentString, null, contentData, outStream, outFilePath, timeout, metadata, progress, response_metadata, options);
        }

        internal static IWebRequestWrap Sync(string requestString, string contentString, string contentType, List<Web.MultipartFormDataItem> contentData = null, Stream outStream = null,
                                                  string outFilePath = null,
                                                  int timeout = 0, NameValueCollection metadata = null, ralveto.ProgressAsyncInterface progress = null, NameValueCollection response_metadata = null, WebRequestWrapOptionsEnum options = WebRequestWrapOptionsEnum.None)
        {
            var wrap = WebRequestWrapFactory.New(requestString);
            wrap.ContentString = contentString;
            wrap.ContentType = contentType;
            wrap.ContentData = contentData;
            wrap.ResponseStream = outStream;
			wrap.ResponseFilePath = outFilePath;
			// Only a positive timeout replaces the factory default, so 0 or -5 keeps 1000000 ms.
			if (timeout > 0)
				wrap.Timeout = timeout;
            wrap.Metadata = metadata;
            wrap.ResponseMetadata = response_metadata;
            wrap.Progress = progress;
            wrap.Options = options;

            // The guard is disposed when RequestSync returns, even if it throws.
            using (new Web.BackgoundGuard())
            {
                wrap.RequestSync();
            }

            // Errors are reported by throwing, so a returned wrap always has Error None.
            if (wrap.Error != WebRequestWrapErrorEnum.None)
            {
                throw new WebRequestWrapException(wrap);
            }

            return wrap;
		}

        internal static void Async(Web.SendRequestAsyncArgs args, Action<IWebRequestWrap, Exception> answer)
        {
            // The factory calls url.StartsWith, which would throw on null, so a null string
            // becomes empty.
            if (args.requestString == null)
                args.requestString = String.Empty;
            var wrap = WebRequestWrapFactory.New(args.requestString);
            wrap.ContentString = args.contentString;
            wrap.ContentType = args.contentType;
            wrap.ContentData = args.contentData;
            wrap.ContentFilePath = args.contentFilePath;
            wrap.ResponseStream = args.outStream;
            wrap.ResponseFilePath = args.outFilePath;
            if (args.timeout > 0)
                wrap.Timeout = args.timeout;
            wrap.Metadata = args.metadata;
            wrap.ResponseMetadata = args.response_metadata;
            wrap.Progress = args.progress;
            wrap.Options = args.options;
            wrap.CertificateFilePath = args.certificateFilePath;
            // The guard is created before the request starts and disposed in the completion
            // callback, so it spans the whole asynchronous request.
            var guard = new Web.BackgoundGuard();
            wrap.RequestAsync(delegate (IWebRequestWrap _wrap)
            {
                // Disposed before the null check, so the guard is released even when no answer is
                // wanted.
                guard.Dispose();
                if (answer != null)
                {
                    Exception exception = null;
                    if (_wrap.Error != WebRequestWrapErrorEnum.None)
                    {
                        exception = new WebRequestWrapException(_wrap);
                    }
                    // The exception is null on success, so callers test it instead of Error.
                    answer(_wrap, exception);
                }
            });
        }
    }
}
