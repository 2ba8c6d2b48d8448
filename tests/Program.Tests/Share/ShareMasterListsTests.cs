// Issue 16 job 1 (the markers list filled from the hub): the share GUI's master (042's App, started as in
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
        /// <summary>The tests' and markers' names the master hands on, or how it ended.</summary>
        public string ClashesPreview(int timeoutMs)
        {
            AppCadMirrorClient cad = null;
            for (int i = 0; i < 500 && (cad = ServiceClient.Singleton.FindApp<AppCadMirrorClient>(a => a.config.type == AppType.Navisworks)) == null; i++) Thread.Sleep(20);
            if (cad == null) return "no CAD";
            var done = new ManualResetEventSlim();
            string got = "no answer";
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                BribeRo.App.THIS.HostStartup("gui_clashes");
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
            try
            {
                var gui = InDomain<ShareGuiListsSession>("ShareGUI");
                Assert.Equal("connected", gui.Start());
                Assert.Equal("True: Walls x Ducts / Clash 1, Clash 2", gui.ClashesPreview(60000));
            }
            finally
            {
                cad.Stop();
            }
        }
    }
}
