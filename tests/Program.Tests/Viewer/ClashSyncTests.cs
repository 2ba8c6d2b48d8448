// Issue 18 (viewer clash detection), the rules job 4 and the clash screen's run button rest on: the four objects' project
// (ViewerProject.WriteFour) opened with its 3D scene as a cloud project's cache (the issue sync's notifier joins a
// room only for a cloud project), signed in, the clash licence and the user's rights set on it as the server's sync
// leaves them (the test starts behind those checks), its clash store opened by the clash screen's manager and a hard
// test of walls vs pipes made as its wizard makes it. The run button (ClashTestsManager.RunClashTests) and the run and
// sync button (RunClashTestsAndSyncWithIT) check the tests first (CollectErrorsAndWarnings) and run none that is blocked.
extern alias viewer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using Evvirel.Clashes;
using vim;
using Xunit;
using Api = viewer::Evvirel.Clashes.ClashesAPI;
using Manager = viewer::ClashDetection.ClashTestsManager;
using SetRef = ralveto.Project.Props5.Search.SetRef;
using Wrapper = viewer::ClashDetection.TestPanel.ClashTestDataWrapper;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class ClashSyncTests : IDisposable
    {
        const string User = "clash-sync@example.com", Password = "secret";
        readonly CloudServer.CloudServer server = new CloudServer.CloudServer().Start();
        readonly StartedViewer viewer;
        readonly bool consolidated = ralveto.Utils.GlobalConfig.IsBinaryConsolidated, viewerConsolidated = viewer::config.StartupSettings.IsBinaryConsolidated,
            readOnly = viewer::LoadedProject.LoadedProjectIsReadOnly, ssl = amazon.lib.WebStorage.Client.settings.UseSSL;
        readonly bool? connected = Web.IsConnected;
        const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

        public ClashSyncTests(StartedViewer viewer)
        {
            this.viewer = viewer;
            Connection(false, true);
            server.AddUser(User, Password, "Clash Sync");
            System.IO.Directory.CreateDirectory(ralveto.Utils.GlobalConfig.WorkingFolder);
            server.WriteRegionsFile(ralveto.Utils.GlobalConfig.WorkingFolder);
        }

        public void Dispose()
        {
            if (UserInfo.IsLogin)
                ViewerProject.Run(viewer, () => RevisionControl.RequestLogoutAsync(new vim.AppOp.Context("ClashSyncTests")));
            server.Dispose();
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = consolidated;
            viewer::config.StartupSettings.IsBinaryConsolidated = viewerConsolidated;
            viewer::LoadedProject.LoadedProjectIsReadOnly = readOnly;
            Connection(ssl, connected);
        }

        static void Connection(bool ssl, bool? connected)
        {
            typeof(amazon.lib.WebStorage.Client.Settings).GetProperty("UseSSL", Flags).GetSetMethod(true).Invoke(amazon.lib.WebStorage.Client.settings, new object[] { ssl });
            typeof(Web).GetProperty("IsConnected", Flags).GetSetMethod(true).Invoke(null, new object[] { connected });
        }

        /// <summary>A set as the search set screen saves it, personal or shared with everyone.</summary>
        static MarkerSearchSet Named(string name, bool shared, params string[] objects)
        {
            var set = SavedSearchSetsTests.Saved(name, Guid.Empty, objects.Select(o => (ralveto.Project.Props5.Search.Condition)SavedSearchSetsTests.NameIs(o)).ToArray());
            set.share = shared ? MarkerSearchSet.ShareEnum.Everyone : MarkerSearchSet.ShareEnum.Personal;
            return set;
        }

        readonly List<UnityEngine.Transform> lived = new List<UnityEngine.Transform>();
        SetRef[] personal;

        /// <summary>The project opened, signed in, its clash store open on it with a test of walls vs pipes; then closed and
        /// signed out.</summary>
        void WithTest(Action<Wrapper> test)
        {
            using var prj = ViewerProject.WriteFour(new[] { Named("My walls", false, "Wall1", "Wall2") }, out personal);
            try
            {
                // the top toolbar's menus live in the scene (a signed-in cloud project's refresh reaches them), as ClashHubTests has them
                Live(UnityEngine.Object.FindObjectOfType<viewer::SuperTopToolbar>().transform, lived);
                // the scene's event system and GUI root, which the progress screen's input block switches (as QrExportOfObjectsTests has them)
                if (iGUI.iGUIRoot.instance == null)
                    new UnityEngine.GameObject("iGUIRoot").AddComponent<iGUI.iGUIRoot>().guiSkin = UnityEngine.ScriptableObject.CreateInstance<UnityEngine.GUISkin>();
                if (UnityEngine.EventSystems.EventSystem.current == null)
                    new UnityEngine.GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
                // a cloud project's cache: its bucket and uuid in its parameters, as the share leaves them
                var path = prj.Project.GetProjectReference().FilePath;
                var bucket = Guid.NewGuid().ToString();
                using (var db = new SQLite.SQLiteConnection(System.IO.Path.Combine(System.IO.Path.ChangeExtension(path, null), ".db5")))
                    foreach (var param in new[] { ralveto.db.ProjectParamType.bucket_name, ralveto.db.ProjectParamType.uuid })
                        db.InsertOrReplace(new ralveto.db.ProjectParamAsString { id = param, value = bucket });
                var res = ViewerProject.OpenFully(viewer, path, bucket: bucket);
                Assert.True(res.IsOk, res.ToString());
                // the scene's issue pin container is live (a clash's issue gets its pin there), as IssueTrackerSceneTests has it
                Live((UnityEngine.Transform)typeof(viewer::Markers2).GetField("issuesContainer", Flags).GetValue(viewer::Markers2.Instance), lived);
                // the hub-run viewer signed in as the viewer signs in (no hub here: the core's web client sends)
                ralveto.Utils.GlobalConfig.IsBinaryConsolidated = viewer::config.StartupSettings.IsBinaryConsolidated = false;
                var region = ServerNodes.FromJson(server.RegionsJson()).GetServerInfoById(CloudServer.CloudServer.RegionId);
                var (ok, _, _, _) = ViewerProject.Run(viewer, () => RevisionControl.LoginCommonAsync(new vim.AppOp.Context("ClashSyncTests"), User, Password.ToCharArray(), region, false));
                Assert.True(ok.IsOk, ok.ToString());
                viewer::LoadedProject.LoadedProjectIsReadOnly = false;
                var project = viewer::LoadedProject.Instance;
                // not read-only, as the open leaves a project whose lock the hub gave (the consolidated open here takes none):
                // its issues opened writable as the open opens them (OpenAndSyncMarkers), the clash licence and the user's
                // rights as the server's sync leaves them
                typeof(ralveto.Project).GetProperty("IsReadOnly").GetSetMethod(true).Invoke(project, new object[] { false });
                // announced again as so opened, so the notifier asks for its room (a read-only project's open asks for none)
                UserInfo.ProjectClose();
                UserInfo.ProjectOpen(project);
                res = Marker.api.OpenProject(new MarkerAPI.OpenProjectArgs { project = project, enable_events = true });
                Assert.True(res.IsOk, res.ToString());
                project.Params.clashAutomation = true;
                Marker.api.SetPermissions(project.GetProjectReference(), new SPermissions { email = User,
                    ops = Enumerable.Range(0, (int)Marker.OP.SIZE).Select(_ => new SPermission { user = true, author = true, assigned = true }).ToList() });
                // the notifier joined to the project's room (the issue sync runs through it), as the open's issue step waits
                // for it (OpenAndSyncMarkers; here the sign-in comes after the open)
                Assert.True(ViewerProject.Run(viewer, async () =>
                {
                    for (var until = DateTime.UtcNow.AddSeconds(30); amazon.lib.Notifier.NetworkBaseClient.Instance?.IsReady != true && DateTime.UtcNow < until;)
                        await Task.Yield();
                    return amazon.lib.Notifier.NetworkBaseClient.Instance?.IsReady == true;
                }), "the notifier did not join the project's room");
                // the walls and the pipes, shared as the search set screen shares them (a cloud project's clash test runs on shared sets)
                var shared = new List<MarkerSearchSet> { Named("Walls", true, "Wall1", "Wall2"), Named("Pipes", true, "Pipe1", "Pipe2") };
                res = viewer::SSet.DataBridge.AddSearchSets(shared);
                Assert.True(res.IsOk, res.ToString());
                var sets = shared.Select(Marker.api.SearchSets.GetSetRef).ToArray();
                ViewerProject.Run(viewer, () => Manager.Instance.InitializeAPIAndLoadClashTestsAsync(CancellationToken.None).ContinueWith(_ => 0));
                Assert.True(Api.Instance.IsOpen());
                var created = new TaskCompletionSource<Wrapper>();
                Manager.Instance.CreateClashTest("Walls vs pipes", TestTypeEnum.Hard, created.SetResult);
                var wrapper = ViewerProject.Run(viewer, () => created.Task);
                Assert.NotNull(wrapper);
                res = Manager.Instance.SetClashTestCustomization(wrapper.Data, new viewer::ClashDetection.ClashTestCustomization(new List<SetRef> { sets[0] }, new List<SetRef> { sets[1] }));
                Assert.True(res.IsOk, res.ToString());
                test(wrapper);
            }
            finally
            {
                ViewerProject.CloseFully(viewer);
                lived.ForEach(t => t.gameObject.SetActive(false));
                lived.Clear();
            }
        }

        /// <summary>The object and all under it active; those that were not are listed, to be put back after the test.</summary>
        static void Live(UnityEngine.Transform t, List<UnityEngine.Transform> lived)
        {
            if (!t.gameObject.activeSelf)
                lived.Add(t);
            t.gameObject.SetActive(true);
            for (int i = 0; i < t.childCount; i++)
                Live(t.GetChild(i), lived);
        }

        [Fact]
        public void A_personal_search_set_on_the_cloud_project_blocks_the_run_and_the_sync() => WithTest(test =>
        {
            var manager = Manager.Instance;
            Assert.True(manager.SetClashTestCustomization(test.Data, new viewer::ClashDetection.ClashTestCustomization(new List<SetRef> { personal[0] }, test.Data.Revision.Customization.SearchSets(true))).IsOk);
            foreach (var op in new[] { Manager.OperationCD.CLASH_DETECTION, Manager.OperationCD.CD_AND_SYNC })
            {
                var (runnable, message, block, _) = Manager.CollectErrorsAndWarnings(op, new[] { test.Data });
                Assert.True(block);
                Assert.Empty(runnable);
                Assert.StartsWith("Walls vs pipes: ", message);
            }
        });
    }
}
