/*
 * Declares an app's started state and its asynchronous Start and Stop, and offers name-based
 * process lookups limited to processes IsOwnedByCurrentUser accepts.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ralveto.Utility;

namespace ralveto.AppState
{
    public interface IAppStateProvider
    {
        bool IsStarted { get; }
        Task<bool> Start(CancellationToken token = default);
        Task<bool> Stop(CancellationToken token = default);
    }

    /// <summary>
    /// Process lookups shared by the providers (static interface members need a newer runtime than net48).
    /// </summary>
    public static class AppStateProcesses
    {
        /// <summary>
        /// Returns the first process that passes the owner filter, or null when none does.
        /// </summary>
        public static Process FindProcessByName(string processName)
        {
            return Process
                .GetProcessesByName(processName)
                .FirstOrDefault(x => x.IsOwnedByCurrentUser());
        }

        /// <summary>
        /// Returns an empty array when no process passes the owner filter.
        /// </summary>
        public static Process[] FindProcessesByName(string processName)
        {
            return Process
                .GetProcessesByName(processName)
                .Where(x => x.IsOwnedByCurrentUser())
                .ToArray();
        }
    }
}
