// The share GUI (042's App started as OnStartup starts it, in its own AppDomain on a
// dispatcher thread) joins the hub; a plug-in's night-export request goes through the hub to its master's handler.
using System;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using DorviLin;
using Program.Tests.Hub;
using Program.Tests.Revit;
using Xunit;

namespace Program.Tests.Share
{
    public class ShareGuiSession : MarshalByRefObject
    {
        public string Start()
        {
            var started = new ManualResetEventSlim();
            string error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    dispatcher = Dispatcher.CurrentDispatcher;
                    SynchronizationContext.SetSynchronizationContext(new DispatcherContext(Dispatcher.CurrentDispatcher));
                    var app = new BribeRo.App();
                    typeof(BribeRo.App).GetMethod("OnStartup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .Invoke(app, new object[] { new System.Windows.StartupEventArgs() });
                }
                catch (Exception e) { error = e.ToString(); }
                started.Set();
                if (error == null) Dispatcher.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!started.Wait(15000)) return "not started";
            if (error != null) return error;
            for (int i = 0; i < 750 && !ServiceClient.Singleton.IsConnected; i++) Thread.Sleep(20);
            return ServiceClient.Singleton.IsConnected ? (BribeRo.App.THIS != null ? "connected" : "no App.THIS") : "not connected";
        }


        public bool Connected => ServiceClient.Singleton.IsConnected;

        private Dispatcher dispatcher;

        /// <summary>The user confirms the night settings the markers window shows (its night tab's OK), on the GUI's thread.</summary>
        public bool ConfirmNightSettings()
        {
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            var window = BribeRo.App.THIS.markersWindow;
            var tab = window == null ? null : typeof(BribeRo.MarkersWindow).GetField("NightTab", flags).GetValue(window);
            if (tab == null || typeof(BribeRo.Tabs.NightTab).GetField("Answer", flags).GetValue(tab) == null) return false;
            dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => typeof(BribeRo.Tabs.NightTab).GetMethod("night_ok_Click", flags).Invoke(tab, new object[] { null, null })));
            return true;
        }

    }

    /// <summary>A CAD plug-in's side: joins the hub as SketchUp and asks the share GUI for an export (AppCadMasterClient's request).</summary>
    public class CadSession : MarshalByRefObject
    {
        public bool Start(string name, AppType type, string document = null)
        {
            var cad = new CadMaster(new AppConfig(name) { type = type });
            ServiceClient.Singleton.Init(cad);
            var done = new ManualResetEventSlim();
            bool ok = false;
            ServiceClient.Singleton.Begin(10, tryStartService: false, onConnectedCallback: r => { ok = r; done.Set(); });
            if (!done.Wait(15000) || !ok) return false;
            // as the plug-ins tell the hub's apps their active document (Revit's ElveBex on DocumentOpened)
            if (document != null)
                cad.PostAsBroadcast(new vim.SMarkerApi { code = vim.SMarkerApi.Code.OnDocumentOpened, file_name = document, model_name = document });
            return true;
        }

        public string[] Asked => CadMaster.Asked.ToArray();

        private ManualResetEventSlim answered;
        private byte[] answer;

        /// <summary>The share GUI's answer to the export request: the viewer it opened (-1: none) and the cancel code.</summary>
        public string Answer(int timeoutMs)
        {
            if (!answered.Wait(timeoutMs)) return "no answer";
            if (answer == null) return "null";
            var arg = MsgArg.Deserialize(answer);
            return arg.asInt.val + " " + arg.asUInt64.val;
        }

        public string RequestExport(bool night, int timeoutMs, string projectPath = null)
        {
            var master = (AppMasterClient)ServiceClient.Singleton.appMaster;
            AppMirrorClient gui = null;
            for (int i = 0; i < 500 && (gui = ServiceClient.Singleton.FindApp<AppMirrorClient>(a => a.config.type == AppType.ShareGUI)) == null; i++) Thread.Sleep(20);
            var done = answered = new ManualResetEventSlim();
            string got = "no answer";
            // as the hub's CAD mirror (AppCadMirrorServer.rpcRequestExport) hands it on: asInt is the asking CAD's peer id
            gui.rpc.request("rpcRequestExport", MsgArg.SerializeToBytes(new MsgArg { asUInt64 = new MsgArgUInt64(0), asBool = new MsgArgBool(night), asInt = new MsgArgInt(master.PeerID),
                    asStrings = projectPath == null ? null : new MsgStrings { list = new System.Collections.Generic.List<string> { "", projectPath } } }),
                (res, data) => { got = res + " " + (data == null ? "null" : data.Length.ToString()); answer = data; done.Set(); });
            done.Wait(timeoutMs);
            return got;
        }
    }

    /// <summary>The CAD plug-in's master (the core's AppCadMasterClient): keeps the requests the share GUI asks it.</summary>
    public class CadMaster : AppCadMasterClient
    {
        public static readonly System.Collections.Concurrent.ConcurrentQueue<string> Asked = new System.Collections.Concurrent.ConcurrentQueue<string>();
        public CadMaster(AppConfig config) : base(config) { }
        public void rpcRequestGetViews(AppCommon from, byte[] data, Action<byte[]> answer) { Asked.Enqueue("rpcRequestGetViews"); answer(null); }
        public void rpcRequestGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer) { Asked.Enqueue("rpcRequestGetMergeData"); answer(null); }
        public void RpcRequest_Positionings_RpcGetCustomPositionings(AppCommon from, byte[] data, Action<byte[]> answer) { Asked.Enqueue("RpcGetCustomPositionings"); answer(null); }
    }

    [Collection("Hub")]
    public class ShareGuiMasterTests : HubTestBase, IDisposable
    {
        private readonly System.Collections.Generic.List<AppDomain> cads = new System.Collections.Generic.List<AppDomain>();

        // the CADs leave the hub with their domain, so the next tests on the hub see no open document
        public void Dispose()
        {
            foreach (var d in cads) AppDomain.Unload(d);
            StopApps();
        }

        T InDomain<T>(string name) where T : MarshalByRefObject
        {
            var domain = AppDomain.CreateDomain(name + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            if (typeof(T) == typeof(CadSession)) cads.Add(domain);
            return (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }

        [Fact]
        public void NightExportRequestReachesTheMastersHandlerWhichAnswersAndEndsWithoutTheCad()
        {
            var gui = InDomain<ShareGuiSession>("ShareGUI");
            Assert.Equal("connected", gui.Start());
            var cad = InDomain<CadSession>("SketchUp");
            Assert.True(cad.Start("SketchUp", AppType.Sketchup));
            var answer = cad.RequestExport(true, 60000);
            // the handler (rpcRequestExport -> doExportRegularOrNight) finds no CAD mirror under the id: it answers
            // null and the GUI ends (App.OpAppExit: it leaves the hub)
            Assert.Equal("R_SUCCESS null", answer);
            for (int i = 0; i < 250 && gui.Connected; i++) Thread.Sleep(20);
            Assert.False(gui.Connected);
        }

        [Fact]
        public void NightExportRequestFromArchicadOpensItsProjectAsksTheCadForItsViewsAndSavesTheNightSchedule()
        {
            var gui = InDomain<ShareGuiSession>("ShareGUI");
            Assert.Equal("connected", gui.Start());
            using var server = new CloudServer.CloudServer().Start();
            server.AddUser("night@example.com", "secret", "Night Exporter");
            System.IO.Directory.CreateDirectory(ralveto.Utils.GlobalConfig.WorkingFolder);
            server.WriteRegionsFile(ralveto.Utils.GlobalConfig.WorkingFolder);
            // the user signed in on another app (the viewer): the hub's share app keeps the session
            var viewer = StartApp("Viewer", AppType.Viewer, online: true);
            Assert.Equal("Ok", viewer.LogIn("night@example.com", "secret", server.RegionsJson()));
            try { NightExportFromArchicad(gui); }
            finally { viewer.LogOut(); } // the next tests on the hub start signed out
        }

        void NightExportFromArchicad(ShareGuiSession gui)
        {
            var cad = InDomain<CadSession>("Archicad");
            Assert.True(cad.Start("Archicad", AppType.Archicad, "/tmp/House.pln"));
            var path = ralveto.ProjectReference.MakeFilePath("P_" + Guid.NewGuid().ToString("N").Substring(0, 12));
            // a local project the model was published to before: its scene was imported from this CAD's document
            using (var project = ralveto.Project.OpenOrCreate(path, null))
            {
                project.SelectRevisonById(project.initProjectV4("Night", null, default).id, false);
                var scene = project.Prj4_AddCad(new System.Collections.Generic.List<string> { "House.pln" }, "House.pln");
                var local = scene.importLocalCreate((int)vim.HostApp.Id.Archicad, "Archicad", "/tmp/House.pln", "House.pln");
                local.export_params = vimexp.DefaultExportParams.Create(vim.HostApp.Id.Archicad, project, scene.external_uuid);
                local.export_params.persistent_options = vim.PersistentExportOptions.CreateDefault(project);
                scene.ImportLocalUpdate(local);
            }
            // CmdNight's request with the project (its bucket and path) as the hub hands it on; the master's export
            // signs in through the hub, opens the project, picks the scene imported from the document and asks the
            // CAD for its views to offer in the night settings
            cad.RequestExport(true, 0, path);
            for (int i = 0; i < 1500 && !cad.Asked.Contains("rpcRequestGetViews"); i++) Thread.Sleep(20);
            Assert.Equal(new[] { "rpcRequestGetViews" }, cad.Asked);
            // the user confirms them: the night schedule is saved with the scene and the CAD is answered (no viewer
            // opened: -1, not cancelled: 0); the GUI then ends
            bool shown = false;
            for (int i = 0; i < 500 && !(shown = gui.ConfirmNightSettings()); i++) Thread.Sleep(20);
            Assert.True(shown);
            Assert.Equal("-1 0", cad.Answer(30000));
            for (int i = 0; i < 250 && gui.Connected; i++) Thread.Sleep(20);
            Assert.False(gui.Connected);
            using (var project = ralveto.Project.TryOpen(path))
                Assert.Equal(128, Assert.Single(project.Prj5_GetCadsExcludeHierarchy()).import_local.days_of_week);
        }
    }
}
