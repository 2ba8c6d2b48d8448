// Issue 17 (viewer start, the hub link): the viewer's master (044's ViewerMaster) started as EntryPoint starts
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
    }
}
