// Written for 042 (declared nowhere in the tree): the master's state for the helper modes the hub starts it in
// (preview renderer, uploader, import scheduler, script commands), the exit codes of those modes, and the small
// types AppShareGUIMaster.2.cs uses. Members are the ones the master's files use.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SharedGui.Windows;
using DorviLin;

namespace BribeRo
{
    public partial class App
    {
        /// <summary>Exit codes of the helper modes (App.OpAppExit): 0 when closed as asked, negative otherwise.</summary>
        public enum CloseAppResult { Nothing = 0, AfterException = -1, AfterDisconnectCad = -2, AfterDisconnectViewer = -3 }
    }

    public partial class AppShareGUIMaster
    {
        /// <summary>A request of a helper mode (export, preview, uploader, scheduler) is being served.</summary>
        internal bool active;

        /// <summary>The CAD the preview renderer serves; it ends with it.</summary>
        AppClient preview_cad_app;

        /// <summary>The viewer the uploader serves; it ends with it.</summary>
        AppCommon uploader_viewer_app;

        /// <summary>The viewer script commands go to.</summary>
        AppViewerMirrorClient viewerMirrorClient;

        internal ImportSheduler importSheduler;

        /// <summary>Answers the connected viewer that has the project open, null when none has.</summary>
        internal void requestFindViewer(ralveto.ProjectReference reference, Action<AppViewerMirrorClient> answer)
            => answer(ServiceClient.Singleton.FindApp<AppViewerMirrorClient>(viewer => viewer.projectRef != null
                && string.Equals(viewer.projectRef.filePath, reference.FilePath, StringComparison.OrdinalIgnoreCase)));

        /// <summary>Shows the markers window (made on first use) with the flow's title.</summary>
        internal void showMarkersWindow(string title = null)
        {
            if (App.THIS.markersWindow == null)
                App.THIS.markersWindow = new MarkersWindow();
            if (title != null)
                App.THIS.markersWindow.Title = title;
            App.THIS.markersWindow.Show();
        }

        internal struct ResultCreateProject
        {
            public App.ResultExt resExt;
            public bool back;
            public ralveto.Project project;
        }

        /// <summary>The new-project tab of the markers window, then the project made from its answer (back: its cancel button).</summary>
        internal Task<ResultCreateProject> CreateProjectAsync(CancellationToken cancellationToken, string title)
        {
            var tcs = new TaskCompletionSource<ResultCreateProject>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultCreateProject { resExt = App.ResultExt.UserCancel }));
            App.THIS.markersWindow.show_new(title, (prms, back) =>
            {
                if (prms == null)
                {
                    tcs.TrySetResult(new ResultCreateProject { resExt = new App.ResultExt(RPC.Result.Ok), back = back });
                    return;
                }
                amazon.lib.RevisionControl.RequestCreateProject(prms, (res, project) =>
                    tcs.TrySetResult(new ResultCreateProject { resExt = new App.ResultExt(res), project = project }), true);
            });
            return tcs.Task;
        }

        internal struct ResultSelectProject
        {
            public enum Answer { Ok, Back, Cancel }

            public App.ResultExt resExt;
            public Answer answer;
            public amazon.lib.RevisionControl.ProjectItem projectItem;
        }

        /// <summary>The projects window: a picked project, Back on its cancel button, Cancel when it is closed.</summary>
        internal Task<ResultSelectProject> SelectProjectAsync(CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<ResultSelectProject>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultSelectProject { resExt = App.ResultExt.UserCancel }));
            var projectsWindow = new ProjectsWindow();
            App.THIS.projectsWindow = projectsWindow;
            projectsWindow.Init(ProjectsWindow.ProjectFilterToApply.None, (item, ok) =>
            {
                App.THIS.projectsWindow = null;
                projectsWindow.Hide();
                projectsWindow.CloseWindow();
                var answer = ok == true ? ResultSelectProject.Answer.Ok : ok == false ? ResultSelectProject.Answer.Back : ResultSelectProject.Answer.Cancel;
                tcs.TrySetResult(new ResultSelectProject { resExt = new App.ResultExt(RPC.Result.Ok), answer = answer, projectItem = item });
            });
            projectsWindow.Show();
            return tcs.Task;
        }

        internal Task<AppViewerMirrorClient> requestFindViewerAsync(ralveto.ProjectReference reference)
        {
            var tcs = new TaskCompletionSource<AppViewerMirrorClient>();
            requestFindViewer(reference, viewer => tcs.TrySetResult(viewer));
            return tcs.Task;
        }

        internal partial class ExportRegularOrNight
        {
            /// <summary>The options step of the export type: the night settings for a night export, the export options otherwise.</summary>
            ResultExport OpenOptions(ExportType exportType, ref State state)
            {
                state = exportType == ExportType.Night ? State.NightSettings : State.ExportOptions;
                return new ResultExport(new App.ResultExt(RPC.Result.Ok));
            }
        }

        /// <summary>A download's own progress whose cancel follows the caller's (TryDownloadESettingsV4).</summary>
        class ProgressEncapsulator
        {
            public ralveto.ProgressAsync progressUpdate;

            public void cancel() => progressUpdate?.CancelRequest();
        }

        /// <summary>The DIB header the clipboard's "DeviceIndependentBitmap" starts with.</summary>
        [StructLayout(LayoutKind.Sequential)]
        struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }
    }
}

namespace ScriptCommands
{
    /// <summary>A script command to the viewer (rpcScriptCommand): field 1 type (varint), field 2 overlaySheet (message).</summary>
    public class Command
    {
        public enum CommandType { OverlaySheet = 0 }

        public CommandType type { get; set; }
        public OverlaySheet overlaySheet { get; set; }

        public static byte[] SerializeToBytes(Command instance)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                stream.WriteByte(0x8);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
                if (instance.overlaySheet != null)
                {
                    stream.WriteByte(0x12);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, OverlaySheet.SerializeToBytes(instance.overlaySheet));
                }
                return stream.ToArray();
            }
        }
    }
}

namespace amazon.lib.WebSocketWrap
{
    /// <summary>
    /// Binary-message socket over websocket-sharp (the uploader's fallback, which can go through a proxy):
    /// OnOpen, OnMessage and OnClose are websocket-sharp's events; OnClose is raised once.
    /// </summary>
    public class WebSocketWrapSharp : IWebSocketWrap
    {
        readonly WebSocketSharp.WebSocket socket;
        int closeRaised;

        public WebSocketWrapSharp(string url)
        {
            socket = new WebSocketSharp.WebSocket(url);
            socket.OnOpen += (s, e) => OnOpen?.Invoke();
            socket.OnMessage += (s, e) => OnMessage?.Invoke(e.RawData);
            socket.OnError += (s, e) => { if (LogLevel <= WebSocketWrapLogLevel.Error) LogOutput?.Invoke("WebSocketWrapSharp: " + e.Message); };
            socket.OnClose += (s, e) => { if (System.Threading.Interlocked.Exchange(ref closeRaised, 1) == 0) OnClose?.Invoke(); };
        }

        public WebSocketWrapState ReadyState => (WebSocketWrapState)(int)socket.ReadyState;
        public WebSocketWrapLogLevel LogLevel { get; set; } = WebSocketWrapLogLevel.Warn;
        public TimeSpan WaitTime { get => socket.WaitTime; set => socket.WaitTime = value; }
        public object InternalImpl => socket;

        public event Action OnOpen;
        public event Action<byte[]> OnMessage;
        public event Action OnClose;
        public event Action<string> LogOutput;

        public void ConnectAsync() => socket.ConnectAsync();

        public void Send(byte[] data) => socket.Send(data);

        public void Close() => socket.CloseAsync();
    }
}
