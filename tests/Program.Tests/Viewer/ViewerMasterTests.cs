// Viewer start, the hub link: the viewer's master (044's ViewerMaster) started as EntryPoint starts
// it (ViewerMaster.Initialize) joins the test hub, and the project lock it takes there is seen by a second viewer.
extern alias viewer;
using System;
using System.Linq;
using System.Threading;
using DorviLin;
using Program.Tests.Hub;
using Xunit;
using Master = viewer::DorviLin.ViewerMaster;

namespace Program.Tests.Viewer
{
    /// <summary>A viewer in its own AppDomain (its own ServiceClient.Singleton and ViewerMaster.Instance).</summary>
    public class ViewerApp : MarshalByRefObject
    {
        public bool Start()
        {
            Master.Initialize();
            for (int i = 0; i < 750 && !(ServiceClient.Singleton.IsConnected && Master.Instance.appShare != null); i++)
                Thread.Sleep(20);
            return Master.Instance.appShare != null;
        }

        public int PeerId => Master.Instance.PeerID;
        public bool Lock(string path) => Master.Instance.LoadedProjectLockAsync(new vim.AppOp.Context("Open"), new ralveto.ProjectReference(path)).Result;
        public bool Locked => Master.Instance.LoadedProjectIsLocked;
        public void Unlock() => Master.Instance.LoadedProjectUnLock();
        public bool OtherViewerActive(string path) => Master.Instance.IsOtherViewerActive(new ralveto.ProjectReference(path));
        public bool BlockerLaunched(string path) => Master.Instance.IsBlockerLaunched(new ralveto.ProjectReference(path));
        public bool EnableGC(string path) => Master.Instance.IsEnableGC(new ralveto.ProjectReference(path));
        public void Quit() => Master.OnAppQuit();

        /// <summary>The linked CAD as the viewer sees it, once it is the expected one (or after 10 s).</summary>
        public string LinkedCad(string expected)
        {
            string seen = null;
            for (int i = 0; i < 500 && seen != expected; i++, Thread.Sleep(20))
                seen = Master.Instance.HasLinkedCad()
                    ? $"{(Master.Instance.LinkedCadId == vim.HostApp.Id.Revit ? "Revit" : "another CAD")} {Master.Instance.LinkedCadActiveModel} {Master.Instance.LinkedCadSupportsSwitchback}" : "none";
            return seen;
        }

        /// <summary>A switchback from the 3D view as SwitchbackCads.From3dRaw sends it to the linked CAD.</summary>
        public string SwitchbackFrom3d(string guid)
        {
            var done = new ManualResetEventSlim();
            string got = "no answer";
            Master.Instance.RequestCad<vim.Switchback.From3d_Request, vim.Switchback.PlainResponse>("RpcRequest_Switchback_From3d",
                new vim.Switchback.From3d_Request { Guid = guid }, vim.Switchback.From3d_Request.SerializeToBytes, vim.Switchback.PlainResponse.Deserialize,
                response => { got = response == null ? "null" : (response.Result == vim.Switchback.Result.Ok ? "Ok " : "failed ") + response.ErrorMessage; done.Set(); }, false);
            done.Wait(15000);
            return got;

        }
    }

    /// <summary>A CAD plug-in's master with a document open; it answers a switchback with the request's guid.</summary>
    public class CadMaster : AppCadMasterClient
    {
        public CadMaster() : base(new AppConfig("Revit") { type = AppType.Revit }) { }

        public void RpcRequest_Switchback_From3d(AppCommon from, byte[] data, Action<byte[]> answer) =>
            answer(vim.Switchback.PlainResponse.SerializeToBytes(new vim.Switchback.PlainResponse
                { Result = vim.Switchback.Result.Ok, ErrorMessage = vim.Switchback.From3d_Request.Deserialize(data).Guid }));
    }

    public class CadApp : MarshalByRefObject
    {
        public bool Start(string document)
        {
            var master = new CadMaster();
            ServiceClient.Singleton.Init(master);
            var done = new ManualResetEventSlim();
            bool ok = false;
            ServiceClient.Singleton.Begin(10, tryStartService: false, onConnectedCallback: r => { ok = r; done.Set(); });
            if (!done.Wait(15000) || !ok) return false;
            master.PostAsBroadcast(new vim.SMarkerApi { code = vim.SMarkerApi.Code.OnDocumentOpened, file_name = document });
            return true;
        }

        public void Quit() => ServiceClient.Singleton.End();
    }

    [Collection("Hub")]
    public class ViewerMasterTests
    {
        private static ViewerApp StartViewer(Action<AppDomain> keep)
        {
            var domain = AppDomain.CreateDomain("Viewer" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            keep(domain);
            var app = (ViewerApp)domain.CreateInstanceAndUnwrap(typeof(ViewerApp).Assembly.FullName, typeof(ViewerApp).FullName);
            Assert.True(app.Start(), "the viewer did not connect to the hub");
            return app;
        }

        private static T WaitFor<T>(Func<T> get) where T : class
        {
            for (int i = 0; i < 750; i++)
            {
                var v = get();
                if (v != null) return v;
                Thread.Sleep(20);
            }
            return null;
        }

        [Fact]
        public void ViewerMasterJoinsTheHubAsTheViewerAndTheSecondViewerWaitsForTheProjectLock()
        {
            var domains = new System.Collections.Generic.List<AppDomain>();
            try
            {
                var first = StartViewer(domains.Add);
                // The hub made the viewer's own mirror for it: it announced itself as the viewer.
                Assert.NotNull(WaitFor(() => ServiceServer.Singleton.apps.ToArray().OfType<AppViewerMirrorServer>().FirstOrDefault(a => a.PeerID == first.PeerId)));
                var second = StartViewer(domains.Add);
                const string path = "/projects/Tower/Tower.vim";

                Assert.True(first.Lock(path));
                Assert.True(first.Locked);
                // Its own lock is no other viewer.
                Assert.False(first.OtherViewerActive(path));
                Assert.Equal("seen", WaitFor(() => second.OtherViewerActive("/PROJECTS/tower/TOWER.vim") ? "seen" : null));
                Assert.True(second.BlockerLaunched(path));
                Assert.False(second.EnableGC(path));
                Assert.False(second.Lock(path));
                Assert.False(second.Locked);

                first.Unlock();
                Assert.Equal("free", WaitFor(() => second.OtherViewerActive(path) ? null : "free"));
                Assert.True(second.EnableGC(path));
                Assert.True(second.Lock(path));
                second.Quit();
                first.Quit();
            }
            finally
            {
                foreach (var d in domains)
                    AppDomain.Unload(d);
            }
        }

        [Fact]
        public void SwitchbackGoesToTheCadWithItsDocumentOpenAndItsAnswerComesBack()
        {
            var domains = new System.Collections.Generic.List<AppDomain>();
            try
            {
                var viewer = StartViewer(domains.Add);
                Assert.Equal("none", viewer.LinkedCad("none"));
                var domain = AppDomain.CreateDomain("Cad" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
                domains.Add(domain);
                var cad = (CadApp)domain.CreateInstanceAndUnwrap(typeof(CadApp).Assembly.FullName, typeof(CadApp).FullName);
                Assert.True(cad.Start("C:/models/Tower.rvt"));

                Assert.Equal("Revit Tower.rvt True", viewer.LinkedCad("Revit Tower.rvt True"));
                Assert.Equal("Ok 3f1c", viewer.SwitchbackFrom3d("3f1c"));

                cad.Quit();
                Assert.Equal("none", viewer.LinkedCad("none"));
                // without a linked CAD the answer is the empty one (the switchback's ERROR)
                Assert.Equal("null", viewer.SwitchbackFrom3d("3f1d"));
                viewer.Quit();
            }
            finally
            {
                foreach (var d in domains)
                    AppDomain.Unload(d);
            }
        }

        [Fact]
        public void SwitchbackFallbackKeepsASectionCutThroughItsPointsUnderAnUnevenScale()
        {
            var unitTransform = vim.UnitTransform.DefaultValue;
            unitTransform.scale = new vim.Vector3(1, 1, 3);
            var args = new vim.Switchback.CommonArgs { SectionCuts = new System.Collections.Generic.List<vim.SPlane5> { new vim.SPlane5(new vim.Vector3(0, 1, 1).Normalise(), 0) } };
            viewer::SwitchbackCommonArgsExtensions.ConvertPositioning(ref args, unitTransform);
            // (0, 1, -1) lies on the cut; converted, it must still lie on the converted cut
            var point = unitTransform.PointConvert(new vim.Vector3(0, 1, -1), true);
            Assert.Equal(0, args.SectionCuts[0].normal.Dot(point) + args.SectionCuts[0].dist, 4);
        }
    }
}
