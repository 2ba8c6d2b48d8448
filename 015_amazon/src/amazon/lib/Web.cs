/*
 * Describes web endpoints and fetches one page of revision-range data from a web bucket, handing
 * the "data" array to a caller's callback and reporting the page count.
 */
using System;
using System.Buffers;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.IO;
using Sentry.Protocol;
using System.Runtime.Serialization.Json;
using vim;
using System.Collections.Concurrent;

namespace amazon.lib
{
    public record WebMethod(string Endpoint, WebMethodType Type)
    {
        public const string GET = "GET";
        public const string POST = "POST";
    }

    internal class WebPaginatedRequestHandler : IPaginatedRequestHandler<JsonElement>
    {
        public async Task<(ResultInfo, int)> RequestSinglePageImpl(vim.AppOp.Context ctx, PageRequest request, Func<JsonElement, ResultInfo> callbackOnSuccess)
        {
            JsonElement customData = default;
            // Arguments after the bucket name alternate name and value, e.g. from=10, to=20,
            // page=1, limit=100.
            var (result, resultJson) = await Web.RequestTryAsync(ctx, request.Method, Web.PROJECT_ID_TAG, request.BucketName, "from", $"{request.RevisionStart}", "to", $"{request.RevisionEnd}",
                "page", $"{request.Page}", "limit", $"{request.DataLimit}").ConfigureAwait(false);

            // The using disposes the response after the page has been read, on both the callback
            // path and the return path.
            if (result.IsOk)
            using (var r = resultJson)
            {
                var data = r.Data;
                data.TryGetValue("pages", out int pages);
                if (data.TryGetValue("data", out customData)
                    && customData.ValueKind == JsonValueKind.Array)
                {
                    // Only an array under "data" reaches the callback, and its ResultInfo replaces
                    // the request result. Otherwise the request result is returned unchanged.
                    result = callbackOnSuccess(customData);
                }

                return (result, pages);
            }

            // A failed request reports zero pages.
            return (result, 0);
        }
    }
}
