// Viewer clash detection: a clash test run on the four-object project (ClashTests' run), its results
// regrouped (ClashTestsManager.RegroupClashTests) and committed as the clash screen's relinquish commits it; under its
// lock the results panel changes the clash's status and the test is committed again; its history
// (GetHistoryTestAsync, the history panel's request) lists both revisions and a revert (RevertRevision, the panel's
// revert) restores the status of the one before; a test another user holds is not reverted. The clash store is a cloud
// project's cache made on this test's server, whose storage is a local folder (the result files go there); the clash
// licence and the user's rights are set on it as the sync leaves them (the test starts behind those checks). Signed in
// as ClashTests signs in. Each test closes the clash store and the project and signs out.
extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using Evvirel.Clashes;
using vim;
using Xunit;
using Api = viewer::Evvirel.Clashes.ClashesAPI;
using Manager = viewer::ClashDetection.ClashTestsManager;
using Wrapper = viewer::ClashDetection.TestPanel.ClashTestDataWrapper;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class ClashResultsTests : IDisposable
    {
        const string User = "results-user@example.com", Other = "other-user@example.com", Password = "secret";
        readonly CloudServer.CloudServer server = new CloudServer.CloudServer().Start();
        readonly string folder = Path.Combine(Path.GetTempPath(), "clashresults_" + Guid.NewGuid().ToString("N"));
        readonly StartedViewer viewer;
        readonly bool consolidated = ralveto.Utils.GlobalConfig.IsBinaryConsolidated, viewerConsolidated = viewer::config.StartupSettings.IsBinaryConsolidated,
            readOnly = viewer::LoadedProject.LoadedProjectIsReadOnly, ssl = amazon.lib.WebStorage.Client.settings.UseSSL;
        readonly bool? connected = Web.IsConnected;
        ralveto.Project project;
        string file, uuid;
        const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

        public ClashResultsTests(StartedViewer viewer)
        {
            this.viewer = viewer;
            Directory.CreateDirectory(folder);
            Connection(false, true);
            server.AddUser(User, Password, "Results User");
            server.AddUser(Other, Password, "Other User");
            Directory.CreateDirectory(ralveto.Utils.GlobalConfig.WorkingFolder);
            server.WriteRegionsFile(ralveto.Utils.GlobalConfig.WorkingFolder);
        }

        public void Dispose()
        {
            ViewerProject.ClashSyncEnded(viewer);
            Api.Instance.CloseTest();
            Api.Instance.CloseProject();
            Run(async () => { await viewer::LoadedProject.ResetIfLoaded(); return true; });
            project?.Dispose();
            if (UserInfo.IsLogin)
                Run(() => RevisionControl.RequestLogoutAsync(new vim.AppOp.Context("ClashResultsTests")));
            server.Dispose();
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = consolidated;
            viewer::config.StartupSettings.IsBinaryConsolidated = viewerConsolidated;
            viewer::LoadedProject.LoadedProjectIsReadOnly = readOnly;
            Connection(ssl, connected);
            foreach (var path in new[] { folder, file == null ? null : Path.ChangeExtension(file, null) })
                try { if (path != null) Directory.Delete(path, true); } catch (IOException) { }
            try { if (file != null) File.Delete(file); } catch (IOException) { }
        }

        static void Connection(bool ssl, bool? connected)
        {
            typeof(amazon.lib.WebStorage.Client.Settings).GetProperty("UseSSL", Flags).GetSetMethod(true).Invoke(amazon.lib.WebStorage.Client.settings, new object[] { ssl });
            typeof(Web).GetProperty("IsConnected", Flags).GetSetMethod(true).Invoke(null, new object[] { connected });
        }

        T Run<T>(Func<Task<T>> operation) => ViewerProject.Run(viewer, operation);

        /// <summary>A manager call that answers through its callback, run to its answer.</summary>
        T Answer<T>(Action<Action<T>> call)
        {
            var answered = new TaskCompletionSource<T>();
            return Run(() => { call(answered.SetResult); return answered.Task; });
        }

        /// <summary>Signed in as the hub-run viewer (ClashTests.SignIn); a project made on the server by this user, its
        /// cache with the clash licence and the rights the sync leaves, its storage a local folder, loaded (unless a project
        /// is loaded already, whose scene the tests run on); the clash store open on it.</summary>
        void SignInAndOpen(bool load = true)
        {
            // signed in as the hub-run viewer: a consolidated one keeps the server it had
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = viewer::config.StartupSettings.IsBinaryConsolidated = false;
            var region = ServerNodes.FromJson(server.RegionsJson()).GetServerInfoById(CloudServer.CloudServer.RegionId);
            var (ok, _, _, _) = Run(() => RevisionControl.LoginCommonAsync(new vim.AppOp.Context("ClashResultsTests"), User, Password.ToCharArray(), region, false));
            Assert.True(ok.IsOk, ok.ToString());
            viewer::LoadedProject.LoadedProjectIsReadOnly = false;
            var (created, data) = Run(() => Web.RequestTryAsync(new vim.AppOp.Context("ClashResultsTests"), Web.Methods.projectCreate, "title", "Tower", "madeby", "0"));
            Assert.True(created.IsOk, created.ToString());
            using (data) uuid = data.Data.GetProperty("uuid").GetString();
            file = ralveto.ProjectReference.MakeFilePath("results_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.ChangeExtension(file, null));
            var clouder = typeof(RevisionControl).Assembly.GetType("amazon.lib.ClouderProject");
            project = (ralveto.Project)clouder.GetMethod("OpenOrCreate", new[] { typeof(string), typeof(string) }).Invoke(null, new object[] { file, uuid });
            var rev = project.initProjectV4("Tower", null, default);
            project.Prj4_SelectRevisonById(rev.id, false);
            project.GetRevisionParamsLocal(null);
            project.Params.uuid = uuid;
            project.Params.bucketName = uuid;
            project.Params.cloudStorage = new ralveto.ProjectParams.CloudStorage { localDir = folder };
            project.Params.clashAutomation = true;
            project.Params.Permissions = new SPermissions { ops = Enumerable.Range(0, 91).Select(_ => new SPermission { user = true }).ToList() };
            if (load)
                Load();
            // the clash store opened by the hub-run viewer (ClashTests): a consolidated one keeps it read-only
            var res = Api.Instance.OpenProject(project);
            Assert.True(res.IsOk, res.ToString());
        }

        void Load()
        {
            // loaded as the open leaves it, its issues open (the clash screen's operations run on the loaded project), as
            // ClashHubTests loads it, with no hub holding its databases (IssueRfiTests)
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = viewer::config.StartupSettings.IsBinaryConsolidated = true;
            var args = new MarkerAPI.OpenProjectArgs { project = project, enable_events = true };
            var opened = Marker.api.OpenProject(args);
            if (opened.res == Result.NeedsUpdate)
                opened = Run(() => Marker.api.UpdateAndOpenProject(new vim.AppOp.Context("UpdateAndOpenProject"), args));
            Assert.True(opened.IsOk, opened.ToString());
            viewer::LoadedProject.SetLoaded(project);
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = viewer::config.StartupSettings.IsBinaryConsolidated = false;
        }

        /// <summary>The test made as the clash screen's wizard makes it, then committed as its relinquish commits it.</summary>
        Wrapper CreateAndCommit(string name)
        {
            var manager = Manager.Instance;
            var test = Answer<Wrapper>(done => manager.CreateClashTest(name, TestTypeEnum.Hard, done));
            Assert.NotNull(test);
            var committed = Assert.Single(Answer<ResultInfo[]>(done => manager.RelinquishClashTests(new List<Wrapper> { test }, done)));
            Assert.True(committed.IsOk, committed.ToString());
            return manager.GetClashTest(test.GUID);
        }

        /// <summary>A test's detection as ClashDetectionProcess runs each test (ClashTests.Run): within the run's undo step,
        /// the selection marked as changing, the test loaded, run (no issue sync), closed.</summary>
        void Detect(Api.IClashesTest test)
        {
            var undo = viewer::V50.UndoRedo3D.AccumulateChangesS();
            viewer::ClashHelper.SetIsChangingSelectionState(true);
            try
            {
                var res = Run(() => Api.Instance.LoadTestAsync(default, test));
                Assert.True(res.IsOk, res.ToString());
                (res, _) = Run(() => Api.Instance.RunTestAsync(default, false));
                Assert.True(res.IsOk, res.ToString());
            }
            finally
            {
                Api.Instance.CloseTest();
                viewer::ClashHelper.SetIsChangingSelectionState(false);
                undo.Dispose();
            }
        }

        /// <summary>The test's results as the results panel lists them (the test loaded): the single clash's review status.</summary>
        viewer::eReviewStatus Shown(Wrapper test)
        {
            var manager = Manager.Instance;
            var res = Run(() => manager.RequestGetClashTestResults(CancellationToken.None, test));
            Assert.True(res.IsOk, res.ToString());
            return Assert.Single(manager.Clashes).ReviewStatus;
        }

        [Fact]
        public void Results_regrouped_a_status_change_is_in_the_history_and_a_revert_restores_it()
        {
            using var prj = ViewerProject.WriteFour(new[] { SavedSearchSetsTests.Saved("Walls", Guid.Empty, SavedSearchSetsTests.NameIs("Wall1"), SavedSearchSetsTests.NameIs("Wall2")),
                SavedSearchSetsTests.Saved("Pipes", Guid.Empty, SavedSearchSetsTests.NameIs("Pipe1"), SavedSearchSetsTests.NameIs("Pipe2")) }, out var sets);
            try
            {
                var opened = ViewerProject.OpenFully(viewer, prj.Project.GetProjectReference().FilePath);
                Assert.True(opened.IsOk, opened.ToString());
                SignInAndOpen(load: false);
                var manager = Manager.Instance;
                var test = Answer<Wrapper>(done => manager.CreateClashTest("Walls vs pipes", TestTypeEnum.Hard, done));
                Assert.True(manager.SetClashTestCustomization(test.Data, new viewer::ClashDetection.ClashTestCustomization(
                    new List<ralveto.Project.Props5.Search.SetRef> { sets[0] }, new List<ralveto.Project.Props5.Search.SetRef> { sets[1] })).IsOk);
                Detect(test.Data);
                Run(async () => { await manager.RegroupClashTests(new List<Api.IClashesTest> { test.Data }); return true; });
                Assert.Equal(viewer::eReviewStatus.NotReviewed, Shown(test));
                manager.CloseCurrentClashTest();
                var committed = Assert.Single(Answer<ResultInfo[]>(done => manager.RelinquishClashTests(new List<Wrapper> { test }, done)));
                Assert.True(committed.IsOk, committed.ToString());

                // the results panel's status change on the locked test, committed
                Assert.True(Run(() => Api.Instance.LockTestsAsync(default, new List<Api.IClashesTest> { test.Data })).IsOk);
                Shown(test);
                manager.Clashes[0].SetReviewStatus(viewer::eReviewStatus.Reviewed);
                manager.CurrentTest_FlushChanges();
                manager.CloseCurrentClashTest();
                committed = Assert.Single(Answer<ResultInfo[]>(done => manager.RelinquishClashTests(new List<Wrapper> { test }, done)));
                Assert.True(committed.IsOk, committed.ToString());
                Assert.Equal(viewer::eReviewStatus.Reviewed, Shown(test));
                manager.CloseCurrentClashTest();

                var history = Run(() => manager.GetHistoryTestAsync(CancellationToken.None, new List<Wrapper> { test }, ""));
                Assert.True(history.ResultInfo.IsOk, history.ResultInfo.ToString());
                Assert.Equal(new[] { 2, 1 }, history.ListOfRevisions.Select(r => r.Number));
                var reverted = Answer<ResultInfo>(done => manager.RevertRevision(test, history.ListOfRevisions[1], done));
                Assert.True(reverted.IsOk, reverted.ToString());
                Assert.Equal(viewer::eReviewStatus.NotReviewed, Shown(test));
            }
            finally
            {
                Manager.Instance.CloseCurrentClashTest();
                ViewerProject.ClashSyncEnded(viewer);
                Api.Instance.CloseProject();
                ViewerProject.CloseFully(viewer);
            }
        }

        [Fact]
        public void A_test_another_user_holds_is_not_reverted()
        {
            SignInAndOpen();
            var manager = Manager.Instance;
            var test = CreateAndCommit("Walls vs pipes");
            var history = Run(() => manager.GetHistoryTestAsync(CancellationToken.None, new List<Wrapper> { test }, ""));
            var first = Assert.Single(history.ListOfRevisions);
            server.LockClashTest(uuid, test.GUID.ToString(), Other);

            // the revert takes the test's lock first: the server refuses it, nothing is restored
            var reverted = Answer<ResultInfo>(done => manager.RevertRevision(test, first, done));
            Assert.Equal(Result.NotAllowed, reverted.res);
            Assert.False(test.Data.IsLockedByMe);
            var kept = Assert.Single(server.ClashTests(uuid));
            Assert.Equal(Other, (string)kept["lockedByUserEmail"]);
            Assert.Single((Newtonsoft.Json.Linq.JArray)kept["revisions"]);
        }

        [Fact]
        public void A_lock_that_breaks_on_any_error_fails_on_a_test_another_user_holds()
        {
            SignInAndOpen();
            var test = CreateAndCommit("Walls vs pipes");
            server.LockClashTest(uuid, test.GUID.ToString(), Other);

            // the clash automation's lock (ClashAutomationProcessBase.LockClashTests): the server refuses it
            var (res, _, _) = Run(() => Manager.Instance.RequestLockClashTests(CancellationToken.None, new List<Api.IClashesTest> { test.Data }, true));
            Assert.NotEqual(Result.OK, res);
            Assert.False(test.Data.IsLockedByMe);
        }

        [Fact]
        public void A_test_with_no_revision_yet_makes_a_row_with_no_clashes()
        {
            var row = new Wrapper(new Api.ClashesTest(new SClashesTest { GUID = Guid.NewGuid(), Name = "Walls vs pipes" }), default);
            Assert.Null(row.Data.Revision);
            Assert.Equal(0, row.Clashes);
        }
    }
}
