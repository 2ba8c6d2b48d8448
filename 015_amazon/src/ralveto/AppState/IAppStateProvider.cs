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
        
        /// <summary>
        /// Returns the first match owned by the current user, or null when none is.
        /// </summary>
        static Process FindProcessByName(string processName)
        {
            return Process
                .GetProcessesByName(processName)
                .FirstOrDefault(x => x.IsOwnedByCurrentUser());
        }

        /// <summary>
        /// Returns an empty array rather than null when nothing matches.
        /// </summary>
        static Process[] FindProcessesByName(string processName)
        {
            return Process
                .GetProcessesByName(processName)
                .Where(x => x.IsOwnedByCurrentUser())
                .ToArray();
        }
    }
}
