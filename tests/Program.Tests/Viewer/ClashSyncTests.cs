// Viewer clash detection, the sync with the issue tracker and the clash screen's run button: the four objects' project
// (ViewerProject.WriteFour) opened with its 3D scene as a cloud project's cache (the issue sync's notifier joins a
// room only for a cloud project), signed in, the clash licence and the user's rights set on it as the server's sync
// leaves them (the test starts behind those checks), its clash store opened by the clash screen's manager and a hard
// test of walls vs pipes made as its wizard makes it. The run button runs ClashTestsManager.RunClashTests; the run and
// sync button RunClashTestsAndSyncWithIT, whose clashes become issues of the viewer's issue tracker. Both check the tests
// first (CollectErrorsAndWarnings) and run none that is blocked.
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

        SetRef[] personal;

        /// <summary>The project opened, signed in, its clash store open on it with a test of walls vs pipes; then closed and
        /// signed out.</summary>
        void WithTest(Action<Wrapper> test)
        {
            using var prj = ViewerProject.WriteFour(new[] { Named("My walls", false, "Wall1", "Wall2") }, out personal);
            try
            {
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
                // signed in as the viewer signs in (no hub here: the core's web client sends)
                ralveto.Utils.GlobalConfig.IsBinaryConsolidated = viewer::config.StartupSettings.IsBinaryConsolidated = false;
                var region = ServerNodes.FromJson(server.RegionsJson()).GetServerInfoById(CloudServer.CloudServer.RegionId);
                var (ok, _, _, _) = ViewerProject.Run(viewer, () => RevisionControl.LoginCommonAsync(new vim.AppOp.Context("ClashSyncTests"), User, Password.ToCharArray(), region, false));
                Assert.True(ok.IsOk, ok.ToString());
                var project = viewer::LoadedProject.Instance;
                // its project on the server, made by the user, its id and storage (a local folder) as the server's sync
                // leaves them in the cache (as ClashResultsTests has them)
                var (made, data) = ViewerProject.Run(viewer, () => Web.RequestTryAsync(new vim.AppOp.Context("ClashSyncTests"), Web.Methods.projectCreate, "title", "Tower", "madeby", "0"));
                Assert.True(made.IsOk, made.ToString());
                using (data) project.Params.uuid = project.Params.bucketName = data.Data.GetProperty("uuid").GetString();
                // its issue workflows on the server: the standard ones (as IssueRfiTests has them)
                var standard = SMarker.SCustomStandard();
                server.SetIssueWorkflows(project.Params.uuid, SMarker.SerializeListJStatus(standard.statuses, false), SMarker.SerializeListJWorkflow(standard.workflows, false),
                    SMarker.SerializeListJType(standard.types, false));
                project.Params.cloudStorage = new ralveto.ProjectParams.CloudStorage { localDir = System.IO.Path.Combine(System.IO.Path.ChangeExtension(path, null), "storage") };
                viewer::LoadedProject.LoadedProjectIsReadOnly = false;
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
                ViewerProject.ClashSyncEnded(viewer);
                ViewerProject.CloseFully(viewer);
            }
        }

        /// <summary>The test's clashes as the results screen lists them while it is loaded.</summary>
        List<Api.IClash> Clashes(Api.IClashesTest test)
        {
            var res = ViewerProject.Run(viewer, () => Api.Instance.LoadTestAsync(default, test));
            Assert.True(res.IsOk, res.ToString());
            try { return Api.Instance.CurrentResult.Clashes.ToList(); }
            finally { Api.Instance.CloseTest(); }
        }

        /// <summary>The test's clash groups as the results screen lists them while it is loaded.</summary>
        List<Api.IClashGroup> Groups(Api.IClashesTest test)
        {
            var res = ViewerProject.Run(viewer, () => Api.Instance.LoadTestAsync(default, test));
            Assert.True(res.IsOk, res.ToString());
            try { return Api.Instance.CurrentResult.Groups.ToList(); }
            finally { Api.Instance.CloseTest(); }
        }

        /// <summary>The issues of the viewer's issue tracker made from a clash.</summary>
        static List<Marker> ClashIssues()
        {
            Marker.api.GetAllLoaded(out List<Marker> issues);
            return issues.Where(i => i.rclash != null).ToList();
        }

        /// <summary>A run of the clash screen's button to its end; its finish message shown and closed with its OK, as the
        /// user closes it.</summary>
        void RunAndClose(Func<Task> run)
        {
            ViewerProject.Run(viewer, () => run().ContinueWith(_ => 0));
            var features = viewer::application.logic.FeaturesController.Instance;
            Assert.Equal(viewer::application.logic.ScreensEnum.MEASSAGE_BOX, features.CurrentState);
            viewer::aux.SingletonShared<viewer::IMessageBoxPopup>.Instance.ApplyDecision(viewer::@async.UserDecisionEnum.USER_DECISION_1);
            Assert.NotEqual(viewer::application.logic.ScreensEnum.MEASSAGE_BOX, features.CurrentState);
        }

        [Fact]
        public void The_run_button_finds_the_overlapping_pair_and_makes_no_issue() => WithTest(test =>
        {
            RunAndClose(() => Manager.Instance.RunClashTests(new List<Api.IClashesTest> { test.Data }));
            Assert.Equal("Wall1 vs Pipe1", Assert.Single(Clashes(test.Data)).Name);
            Assert.Empty(ClashIssues());
        });

        [Fact]
        public void Run_and_sync_makes_the_clash_an_issue_and_a_second_sync_keeps_that_one() => WithTest(test =>
        {
            // the issue automation popup's "sync all clashes" (no preview to confirm)
            Assert.True(viewer::ClashDetection.IssueAutomation.IssueAutomationHelper.SetAutomationIsSyncAllClashes(test, true).IsOk);
            RunAndClose(() => Manager.Instance.RunClashTestsAndSyncWithIT(new List<Api.IClashesTest> { test.Data }));
            var issue = Assert.Single(ClashIssues());
            Assert.Equal("Walls vs pipes", issue.rclash.TestName);
            // the test's default grouping: the clash's group holds the issue
            var clash = Assert.Single(Clashes(test.Data));
            Assert.Equal(issue.GUID, Assert.Single(Groups(test.Data), g => g.GUID == clash.GroupGUID).IssueGUID);
            Assert.Contains(viewer::Markers2.Instance.issues, i => i.data.GUID == issue.GUID);

            RunAndClose(() => Manager.Instance.RunClashTestsAndSyncWithIT(new List<Api.IClashesTest> { test.Data }));
            Assert.Equal(issue.GUID, Assert.Single(ClashIssues()).GUID);
        });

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
