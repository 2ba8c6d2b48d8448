// The model list: the share GUI's master (042's App, its host started) asks a CAD on the hub that
// merges links for its models (GetMergeData: rpcRequestGetMergeData) and gets the CAD's list. The models window
// (ModelsWindow) that shows such a list doesn't load here (its XAML types are missing from Mono's WPF).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using DorviLin;
using Program.Tests.Hub;
using vim;
using Xunit;

namespace Program.Tests.Share
{
    public class ShareGuiModelsSession : ShareGuiListsSession
    {
        /// <summary>The models' names the master gets from the CAD, or how it ended.</summary>
        public string MergeData(int timeoutMs)
        {
            AppCadMirrorClient cad = null;
            for (int i = 0; i < 500 && (cad = ServiceClient.Singleton.FindApp<AppCadMirrorClient>(a => a.config.type == AppType.Navisworks)) == null; i++) Thread.Sleep(20);
            if (cad == null) return "no CAD";
            var done = new ManualResetEventSlim();
            string got = "no answer";
            StartHost();
            var getMergeData = typeof(BribeRo.AppShareGUIMaster).GetMethod("GetMergeData", BindingFlags.NonPublic | BindingFlags.Static);
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                getMergeData.Invoke(null, new object[] { cad, new Action<CadMergeData>(data =>
                {
                    got = data == null ? "null" : string.Join(", ", data.models.Select(m => m.name + " (" + m.sourceFileName + ")"));
                    done.Set();
                }) })));
            done.Wait(timeoutMs);
            return got;
        }
    }

    /// <summary>A Navisworks plug-in's merge data: the models of its document.</summary>
    public class ModelsCadMaster : TestMaster
    {
        public ModelsCadMaster(AppConfig config) : base(config) { }

        public void rpcRequestGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer) =>
            answer(CadMergeData.SerializeToBytes(new CadMergeData { models = new List<CadModelMergeData> {
                new CadModelMergeData { name = "Structure", sourceFileName = "structure.nwc", path = new List<string> { "Structure" } },
                new CadModelMergeData { name = "Ducts", sourceFileName = "ducts.nwc", path = new List<string> { "Ducts" } } } }));
    }

    public class ModelsCadSession : MarshalByRefObject
    {
        public bool Start()
        {
            ServiceClient.Singleton.Init(new ModelsCadMaster(new AppConfig("Navisworks") { type = AppType.Navisworks }));
            var done = new ManualResetEventSlim();
            bool ok = false;
            ServiceClient.Singleton.Begin(10, tryStartService: false, onConnectedCallback: r => { ok = r; done.Set(); });
            return done.Wait(15000) && ok;
        }

        public void Stop() => ServiceClient.Singleton.End();
    }

    [Collection("Hub")]
    public class ShareModelListTests
    {
        public ShareModelListTests(HubFixture hub) { }

        static T InDomain<T>(string name) where T : MarshalByRefObject
        {
            var domain = AppDomain.CreateDomain(name + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            return (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }

        [Fact]
        public void MasterGetsTheModelsOfTheCadsDocument()
        {
            var cad = InDomain<ModelsCadSession>("Navisworks");
            Assert.True(cad.Start());
            var gui = InDomain<ShareGuiModelsSession>("ShareGUI");
            try
            {
                Assert.Equal("connected", gui.Start());
                Assert.Equal("Structure (structure.nwc), Ducts (ducts.nwc)", gui.MergeData(60000));
            }
            finally
            {
                Assert.True(gui.Exit());
                cad.Stop();
            }
        }
    }
}
