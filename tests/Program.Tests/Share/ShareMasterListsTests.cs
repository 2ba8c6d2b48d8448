// The login state and the markers list from the hub: the share GUI's master takes the hub's sign-in
// once its host starts, and loses it with the hub's sign-out; the master (042's App, started as in
// ShareGuiMasterTests, its host started as the markers and clashes flows start it) asks a CAD on the hub for its clash
// markers (OpClashesGetPreview: rpcRequestClashes); the CAD pushes a part ahead (rpcAnswerClashes) and replies with
// the rest, and the master hands on one list: the part first, then the reply's.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using DorviLin;
using Program.Tests.Hub;
using vim;
using Xunit;

namespace Program.Tests.Share
{
    public class ShareGuiListsSession : ShareGuiSession
    {
        /// <summary>The host started as the markers and clashes flows start it (InitializeServiceGUI), on the GUI's thread.</summary>
        public void StartHost() => System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => BribeRo.App.THIS.HostStartup("gui_markers")));

        public string UserEmail => UserInfo.IsLogin ? UserInfo.CurrentUserEMail : null;

        /// <summary>Ends the app as its flows end it, so it leaves the hub.</summary>
        public bool Exit()
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => BribeRo.App.OpAppExit(0)));
            for (int i = 0; i < 500 && Connected; i++) Thread.Sleep(20);
            return !Connected;
        }

        /// <summary>The tests' and markers' names the master hands on, or how it ended.</summary>
        public string ClashesPreview(int timeoutMs)
        {
            AppCadMirrorClient cad = null;
            for (int i = 0; i < 500 && (cad = ServiceClient.Singleton.FindApp<AppCadMirrorClient>(a => a.config.type == AppType.Navisworks)) == null; i++) Thread.Sleep(20);
            if (cad == null) return "no CAD";
            var done = new ManualResetEventSlim();
            string got = "no answer";
            StartHost();
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                BribeRo.App.ShareGUI.OpClashesGetPreview(cad, (ok, tests, markers) =>
                {
                    got = ok + ": " + string.Join(", ", tests?.Select(t => t.name) ?? new string[0]) + " / " + string.Join(", ", markers?.Select(m => m.title) ?? new string[0]);
                    done.Set();
                });
            }));
            done.Wait(timeoutMs);
            return got;
        }
    }

    /// <summary>A Navisworks plug-in's clash answer: one part pushed ahead, the rest in the reply.</summary>
    public class ClashesCadMaster : TestMaster
    {
        public ClashesCadMaster(AppConfig config) : base(config) { }

        public void rpcRequestClashes(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var part = new SMarkerApi { code = SMarkerApi.Code.ClashesGetPreview, clash_tests = new List<ClashTest> { new ClashTest { name = "Walls x Ducts", guid = "t1" } },
                markers = new List<SMarker> { new SMarker { guid = "m1", title = "Clash 1" } } };
            from.rpc.request("rpcAnswerClashes", SMarkerApi.SerializeToBytes(part), (res, _) =>
                answer(SMarkerApi.SerializeToBytes(new SMarkerApi { code = SMarkerApi.Code.ClashesGetPreview, result = SMarkerApi.RET_OK,
                    markers = new List<SMarker> { new SMarker { guid = "m2", title = "Clash 2" } } })));
        }
    }

    public class ClashesCadSession : MarshalByRefObject
    {
        public bool Start()
        {
            ServiceClient.Singleton.Init(new ClashesCadMaster(new AppConfig("Navisworks") { type = AppType.Navisworks }));
            var done = new ManualResetEventSlim();
            bool ok = false;
            ServiceClient.Singleton.Begin(10, tryStartService: false, onConnectedCallback: r => { ok = r; done.Set(); });
            return done.Wait(15000) && ok;
        }

        public void Stop() => ServiceClient.Singleton.End();
    }

    [Collection("Hub")]
    public class ShareMasterListsTests
    {
        readonly HubFixture hub;
        public ShareMasterListsTests(HubFixture hub) { this.hub = hub; }

        static T InDomain<T>(string name) where T : MarshalByRefObject
        {
            var domain = AppDomain.CreateDomain(name + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            return (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }

        [Fact]
        public void ClashMarkersFromTheCadAreThePushedPartThenTheReply()
        {
            var cad = InDomain<ClashesCadSession>("Navisworks");
            Assert.True(cad.Start());
            var gui = InDomain<ShareGuiListsSession>("ShareGUI");
            try
            {
                Assert.Equal("connected", gui.Start());
                Assert.Equal("True: Walls x Ducts / Clash 1, Clash 2", gui.ClashesPreview(60000));
            }
            finally
            {
                Assert.True(gui.Exit());
                cad.Stop();
            }
        }

        [Fact]
        public void MastersHostHoldsTheHubsSignInUntilItsSignOut()
        {
            var caller = InDomain<ImportScheduleCaller>("Hub side");
            Assert.True(caller.Start("Viewer", AppType.Editor, AppType.Unknown, online: true));
            Assert.Equal("Ok", caller.LogIn(HubFixture.User, HubFixture.Password, hub.Server.RegionsJson()));
            var gui = InDomain<ShareGuiListsSession>("ShareGUI");
            try
            {
                Assert.Equal("connected", gui.Start());
                gui.StartHost();
                for (int i = 0; i < 750 && gui.UserEmail == null; i++) Thread.Sleep(20);
                Assert.Equal(HubFixture.User, gui.UserEmail);

                Assert.Equal("Ok", caller.LogOut());
                for (int i = 0; i < 750 && gui.UserEmail != null; i++) Thread.Sleep(20);
                Assert.Null(gui.UserEmail);
            }
            finally
            {
                caller.LogOut();
                caller.Stop();
                Assert.True(gui.Exit());
            }
        }
    }
}
