using System;

namespace amazon.lib
{
    /// <summary>
    /// Picks the request type for a URL and sets the shared defaults on it.
    /// </summary>
    public static class WebRequestWrapFactory
	{
		/// <summary>
		/// Sets the timeout in milliseconds; 1,000,000 ms is about 11.6 days.
		/// </summary>
		public const int DefaultRequestTimeoutInMilliseconds = 1000000; //< 1 Megasecond ~ 11 days

		// External callback which called on new request and retrieves request instance according to url, returns null if a this url is unknown
		public static Func<string, IWebRequestWrap> External;

        public static IWebRequestWrap New(string url)
		{
			// The external hook is asked first; a null result falls back to the built-in types.
			var request = External != null ? External(url) : null;

			if (request == null)
			{
                if (!url.StartsWith("file://", StringComparison.InvariantCultureIgnoreCase))
                {
                    request = new WebRequestWrapSharp();
                }
                else
                {
                    request = new WebRequestWrapFile();
                }
            }
			// These defaults are applied to external requests as well, which replaces any values
			// they set themselves.
			request.Url = url;
			request.UserAgent = ralveto.Utils.UserAgent;
			request.Timeout = DefaultRequestTimeoutInMilliseconds;
			return request;
		}
	}
}
