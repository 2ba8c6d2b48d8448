/*
 * Retries an async operation after failures, logging each exception's message and waiting a fixed
 * delay between attempts. The two simpler overloads wrap their operation for the core loop, which
 * passes it a flag marking the first attempt.
 */
using System;
using System.Threading.Tasks;
using amazon.lib;

namespace ralveto.Utility
{
    public static class RetryHelper
    {
        private const int DefaultRetryLimit = 3;
        private const int DefaultDelayMilliseconds = 0; //we dont want delay while connection errors
        
        public static async Task RetryAsync(Func<Task> operation, int retryLimit = DefaultRetryLimit, int delayMilliseconds = DefaultDelayMilliseconds)
        {
            await RetryAsync<bool>(async (_) =>
                {   
                    await operation().ConfigureAwait(false);
                    return true;
                }, retryLimit, delayMilliseconds).ConfigureAwait(false);
        }

        public static async Task<TResult> RetryAsync<TResult>(Func<Task<TResult>> operation, int retryLimit = DefaultRetryLimit, int delayMilliseconds = DefaultDelayMilliseconds)
        {
            return await RetryAsync<TResult>(
                async (_) => await operation().ConfigureAwait(false),
                retryLimit, delayMilliseconds).ConfigureAwait(false);
        }
        
        public static async Task<TResult> RetryAsync<TResult>(Func<bool, Task<TResult>> operation, int retryLimit = DefaultRetryLimit, int delayMilliseconds = DefaultDelayMilliseconds)
        {
            int retries = 0;
            while (true)
            {
                try
                {
                    // The argument is true only on the first attempt, so the operation can tell a
                    // first try from a retry.
                    return await operation(retries == 0).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.Warning(e.Message);

                    // The check comes before the increment, so a limit of 3 allows five attempts.
                    // Failures at retries 0 to 3 continue, and the fifth failure, at retries 4, is
                    // rethrown with its original stack.
                    if (retries > retryLimit)
                        throw;

                    retries++;
                }

                // With the default delay of 0, the next attempt starts at once.
                await Task.Delay(delayMilliseconds).ConfigureAwait(false);
            }
        }
    }
}
