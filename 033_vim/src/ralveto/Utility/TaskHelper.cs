/*
 * Awaits a task and discards any exception it ends with, including cancellation.
 */
using System.Threading.Tasks;

namespace ralveto.Utility
{
    public static class TaskHelper
    {
        public static async Task SkipIfException(this Task task)
        {
            try
            {
                await task;
            }
            catch { }
        }
    }
}
