/*
 * Derives an OSS region name from an endpoint URL, falling back to a default.
 */
using System;
using vim;

namespace amazon.lib.WebStorage
{
    public static class ClientUtils
    {
        internal const string DefaultOSSRegion = "cn-hangzhou";

        public static string DetermineOSSRegion(string url)
        {
            if (url == null)
                return DefaultOSSRegion;

            int aliPos = url.IndexOf(".aliyuncs.com", StringComparison.Ordinal);
            if (aliPos < 0)
                return DefaultOSSRegion;
            url = url.Substring(0, aliPos);

            int dashPos = url.LastIndexOf("oss-", StringComparison.Ordinal);
            if (dashPos == -1)
                return DefaultOSSRegion;

            return url.Substring(dashPos + 4);
        }
    }
}
