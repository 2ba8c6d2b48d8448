// Written for the build: Forge.requestApi sends its calls with request headers of its own (the service's
// bearer token, so the app's token is not kept) and wants the answer as a ResultInfo plus the response body;
// Web holds only the raw-request form. Headers go out as the request's metadata.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace amazon.lib
{
    public partial class Web
    {
        public partial struct SendRequestAsyncArgs
        {
            public Dictionary<string, object> headers;
            public bool keepToken;
        }

        // Forge's retry limits (its back-off grows 10 s per attempt up to MAX_RETRY_TIME ms).
        internal const int RETRY_NUMBERS = 5;
        internal const int RETRY_FAIL_INTERNET_NUMBERS = 3;
        internal const int MAX_RETRY_TIME = 60 * 1000;

        internal static void SendRequestAsync(SendRequestAsyncArgs args, Action<ResultInfo, string> answer, Func<Uri, SendRequestAsyncArgs> onRedirectArgs)
        {
            if (args.headers != null)
            {
                args.metadata = args.metadata ?? new NameValueCollection();
                foreach (var header in args.headers)
                    args.metadata[header.Key] = Convert.ToString(header.Value);
            }
            SendRequestAsync(args, (e, request, _) =>
            {
                if (e != null)
                    answer(RevisionControl.ProcessAsyncExceptionInfo(e, request), request?.Response ?? e.Message);
                else
                    answer(ResultInfo.Ok, request.Response);
            }, onRedirectArgs);
        }
    }
}
