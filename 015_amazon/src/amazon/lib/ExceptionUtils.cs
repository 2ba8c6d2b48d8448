/*
 * Searches exception chains. One helper finds an HTTP status code, either from a WebException's
 * response or from a value stored in an HttpRequestException's Data, following InnerException
 * links. The other searches nested exceptions breadth-first for a given type, expanding every
 * child of an AggregateException.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace amazon.lib
{
    static class ExceptionUtils
    {
        /// <summary>
        /// Find the http response status code given its exception source.
        /// </summary>
        /// <param name="e">The original exception.</param>
        /// <returns>The http response status code if the exception contains one, otherwise null.</returns>
        internal static HttpStatusCode? DetermineHttpStatusCode(Exception e)
        {
            var webException = e as WebException;
            var httpResponse = webException?.Response as HttpWebResponse;
            if (httpResponse != null)
                return httpResponse.StatusCode;

            if (e is HttpRequestException httpRequestException)
            {
                // The Data entry keyed "StatusCode" must hold a value the cast to HttpStatusCode
                // accepts.
                if (httpRequestException.Data?.Contains(nameof(HttpWebResponse.StatusCode)) == true)
                    return (HttpStatusCode)httpRequestException.Data[nameof(HttpWebResponse.StatusCode)];
            }            


            // Follows only the single InnerException link, so for an AggregateException only its
            // first inner exception is searched.
            if (e?.InnerException != null)
            {
                return DetermineHttpStatusCode(e.InnerException);
            }

            return null;
        }

        internal static bool IsInnerException<T>(Exception exception) where T : Exception
        {
            return IsInnerException<T>(exception, out var _);
        }

        /// <summary>
        /// Tests only descendants, never the top exception itself; exception must be non-null. For
        /// example, an AggregateException holding an IOException and a wrapper around a
        /// TimeoutException finds the IOException before the TimeoutException.
        /// </summary>
        internal static bool IsInnerException<T>(Exception exception, out T inner) where T : Exception
        {
            inner = null;
            var innerExceptions = new Queue<Exception>();
            var item = exception;
            do
            {
                if (innerExceptions.Count > 0)
                {
                    item = innerExceptions.Dequeue();
                    inner = item as T;
                    if (inner != null)
                    {
                        return true;
                    }
                }

                if (item is AggregateException aggregateException)
                {
                    foreach (var ie in aggregateException.InnerExceptions)
                    {
                        innerExceptions.Enqueue(ie);
                    }
                }
                else if (item.InnerException != null)
                {
                    innerExceptions.Enqueue(item.InnerException);
                }
            }
            while (innerExceptions.Count > 0);

            return false;
        }
    }
}
