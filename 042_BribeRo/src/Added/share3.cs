// Written for 042 (declared nowhere in the tree): what App and the markers, night and scheduler popup windows ask
// of the master (the host's online session, the browser link verb, the log folder, a task's session logs, the popup
// with a countdown) and the taskbar progress of the markers window. Members are the ones those callers use.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SharedGui.Controls;
using SharedGui.CustomControls;
using vim.AppOp;
using vim.Rpc.ServiceDialogs;
using static ralveto.Utils;

namespace BribeRo
{
    public partial class AppShareGUIMaster
    {
        static string LogsFolder => Path.Combine(GlobalConfig.WorkingFolder, ".logs");

        /// <summary>
        /// Once the host is up (App.HostStartup, which starts the web check as the hub's mirror): sign-in and the
        /// online state go through the hub's share app, as the viewer's master has them on connecting.
        /// </summary>
        internal void OnHostInited()
        {
            webShareFullOnlineOnConnected();
            if (appShare != null)
                webShareOnlineRequestState(() => { });
        }

        /// <summary>
        /// The -browser_protocol verb: a deep link beldelin://viewer/&lt;project id&gt;/&lt;command&gt;/... (the form the
        /// viewer's DeepLinksManager reads) is handed to the viewer that has (or opens) the project whose bucket is
        /// that id. One link at a time; false when another is being handled or the link names no project.
        /// </summary>
        internal bool ExecuteBrowserProtocol(string url)
        {
            const string protocol = "beldelin://";
            var link = url.StartsWith(protocol, StringComparison.InvariantCultureIgnoreCase) ? url.Substring(protocol.Length) : url;
            var parts = link.Split('/');
            if (parts.Length < 3 || string.IsNullOrEmpty(parts[1]))
                return false;
            var mutex = new Mutex(false, "EvvirelBrowserProtocol");
            if (!mutex.WaitOne(0))
            {
                mutex.Dispose();
                return false;
            }
            // 042 holds no splash image among its resources: the splash is made (the manager closes it) but not shown
            var splashScreen = new System.Windows.SplashScreen(typeof(App).Assembly, "splash.png");
            var manager = new ViewerBrowserProtocolManager(url, parts[1], mutex, splashScreen);
            App.THIS.HostStartup("browser_protocol");
            webShareOnlineRequestState(manager.Start);
            return true;
        }

        /// <summary>Opens the working folder's log folder (the markers window's error page).</summary>
        internal void ShowFolderLogFiles() => Process.Start("explorer.exe", "\"" + LogsFolder + "\"");

        /// <summary>
        /// Copies the logs written between <paramref name="from"/> and <paramref name="to"/> (a night task's start and
        /// its import) into a new temporary folder and gives that folder; null when no log was written then.
        /// </summary>
        internal static string copySessionLogFilesToTmp(DateTime from, DateTime to)
        {
            if (!Directory.Exists(LogsFolder))
                return null;
            if (to < from)
                (from, to) = (to, from);
            var logs = new DirectoryInfo(LogsFolder).GetFiles().Where(f => f.LastWriteTime >= from && f.CreationTime <= to).ToList();
            if (logs.Count == 0)
                return null;
            string tmp = Path.Combine(Path.GetTempPath(), "evvirel_logs_" + from.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(tmp);
            foreach (var log in logs)
                log.CopyTo(Path.Combine(tmp, log.Name), true);
            return tmp;
        }

        /// <summary>
        /// The scheduler's popup: the request's message with its countdown and the Retry/Cancel buttons; gives what
        /// ended it (a button, the timeout, the caller's cancel) and closes the window.
        /// </summary>
        internal static async Task<PopupWithTimeoutStatus> showPopupWithTimeout(OpenPopupWithTimeoutArgs request, CancellationToken cancellationToken)
        {
            await AsyncUtil.SynchronizationContextUI;
            var control = new MessageWithTimeOutControl { Message = request.Message, ConfirmMessage = request.ConfirmMessage };
            var window = new ModalDialog
            {
                Title = request.Title,
                InnerContent = control,
                ButtonsType = ModalDialogButtons.NoButtons,
                Topmost = ralveto.Utils.Debug.Topmost,
                ShowInTaskbar = true,
            };
            window.Show();
            var status = await control.DelayAsync(TimeSpan.FromSeconds(request.TimeoutInSeconds), cancellationToken);
            await AsyncUtil.SynchronizationContextUI;
            window.Close();
            return status;
        }
    }
}

namespace BribeRo.Helpers
{
    /// <summary>The window's progress on its taskbar button (the shell's ITaskbarList3); there is none off Windows.</summary>
    public static class TaskbarProgress
    {
        public enum TaskbarStates { NoProgress = 0, Indeterminate = 0x1, Normal = 0x2, Error = 0x4, Paused = 0x8 }

        [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ITaskbarList3
        {
            void HrInit();
            void AddTab(IntPtr hwnd);
            void DeleteTab(IntPtr hwnd);
            void ActivateTab(IntPtr hwnd);
            void SetActiveAlt(IntPtr hwnd);
            void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
            void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
            void SetProgressState(IntPtr hwnd, TaskbarStates state);
        }

        [ComImport, Guid("56fdf344-fd6d-11d0-958a-006097c9a090"), ClassInterface(ClassInterfaceType.None)]
        class TaskbarInstance { }

        static readonly Lazy<ITaskbarList3> taskbar = new Lazy<ITaskbarList3>(() =>
            Environment.OSVersion.Platform == PlatformID.Win32NT ? (ITaskbarList3)new TaskbarInstance() : null);

        public static void SetState(IntPtr hwnd, TaskbarStates state) => taskbar.Value?.SetProgressState(hwnd, state);

        public static void SetValue(IntPtr hwnd, double value, double max) => taskbar.Value?.SetProgressValue(hwnd, (ulong)value, (ulong)max);
    }
}
