using System.Diagnostics;
using System.Linq;

namespace ralveto.Utility
{
	/// <summary>
	/// Helpers for finding other instances of this app and opening folders, scoped to the current
	/// login session.
	/// </summary>
	public static class ProcessHelper
	{
		private static int? _currentUserSessionId;
		
		private static int GetCurrentUserSessionId()
		{
			// GetCurrentProcess() is a very slow operation, we should cache its result
			_currentUserSessionId ??= Process.GetCurrentProcess().SessionId;
			return _currentUserSessionId.Value;
		}

		public static bool IsOwnedByCurrentUser(this Process process)
		{
			// Each user logs in their own "session," which is how the system can identify different users running on the same machine. 
			// We are checking if the process is from the same session
			return process.SessionId == GetCurrentUserSessionId();
		}

		public static void ShowExplorer(string path)
		{
			// The path is wrapped in quotes so a folder name containing spaces reaches explorer as
			// one argument.
			Process.Start(@"explorer.exe", $"\"{path}\"");
		}

		/// <summary>
		/// True only when another process with this name runs in the same session; the current
		/// process is excluded by id.
		/// </summary>
		public static bool IsProcessAlreadyRun(string processName)
		{
			// the app only allows one instance of running but there could be multiple process instances in the same name if debugging multiple instances 
			return Process.GetProcessesByName(processName)
				.Where(p => p.IsOwnedByCurrentUser())
				.Any(p => p.Id != Process.GetCurrentProcess().Id);
		}
	}
}
