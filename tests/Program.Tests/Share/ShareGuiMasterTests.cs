// Issue 16 job 3 / issue 9 job 3: the share GUI (042's App started as OnStartup starts it, in its own AppDomain on a
// dispatcher thread) joins the hub; a plug-in's night-export request goes through the hub to its master's handler.
using System;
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
    }

    /// <summary>A CAD plug-in's side: joins the hub as SketchUp and asks the share GUI for an export (AppCadMasterClient's request).</summary>
    public class CadSession : MarshalByRefObject
    {
        public bool Start()
        {
            ServiceClient.Singleton.Init(new TestMaster(new AppConfig("SketchUp") { type = AppType.Sketchup }));
            var done = new ManualResetEventSlim();
            bool ok = false;
            ServiceClient.Singleton.Begin(10, tryStartService: false, onConnectedCallback: r => { ok = r; done.Set(); });
            return done.Wait(15000) && ok;
        }

        public string RequestExport(bool night, int timeoutMs)
        {
            var master = (AppMasterClient)ServiceClient.Singleton.appMaster;
            AppMirrorClient gui = null;
            for (int i = 0; i < 500 && (gui = ServiceClient.Singleton.FindApp<AppMirrorClient>(a => a.config.type == AppType.ShareGUI)) == null; i++) Thread.Sleep(20);
            var done = new ManualResetEventSlim();
            string got = "no answer";
            // as the hub's CAD mirror (AppCadMirrorServer.rpcRequestExport) hands it on: asInt is the asking CAD's peer id
            gui.rpc.request("rpcRequestExport", MsgArg.SerializeToBytes(new MsgArg { asUInt64 = new MsgArgUInt64(0), asBool = new MsgArgBool(night), asInt = new MsgArgInt(master.PeerID) }),
                (res, data) => { got = res + " " + (data == null ? "null" : data.Length.ToString()); done.Set(); });
            done.Wait(timeoutMs);
            return got;
        }
    }

    [Collection("Hub")]
    public class ShareGuiMasterTests : HubTestBase
    {
        static T InDomain<T>(string name) where T : MarshalByRefObject
        {
            var domain = AppDomain.CreateDomain(name + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            return (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }

        [Fact]
        public void NightExportRequestReachesTheMastersHandlerWhichAnswersAndEndsWithoutTheCad()
        {
            var gui = InDomain<ShareGuiSession>("ShareGUI");
            Assert.Equal("connected", gui.Start());
            var cad = InDomain<CadSession>("SketchUp");
            Assert.True(cad.Start());
            var answer = cad.RequestExport(true, 60000);
            // the handler (rpcRequestExport -> doExportRegularOrNight) finds no CAD mirror under the id: it answers
            // null and the GUI ends (App.OpAppExit: it leaves the hub)
            Assert.Equal("R_SUCCESS null", answer);
            for (int i = 0; i < 250 && gui.Connected; i++) Thread.Sleep(20);
            Assert.False(gui.Connected);
        }
    }
}
