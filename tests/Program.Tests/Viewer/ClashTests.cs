// Viewer clash detection: a test made as the clash screen's wizard makes it, with its sets A and B, run
// over a 002 project's 3D scene as ClashDetectionProcess runs each test (its rules, its ignore rules). Clash tests exported to a .vimctst file (ClashesAPI.Export, what the
// clash screen's export runs after its save dialog) and imported into another project (ClashesAPI.Import, what its
// import runs after the open dialog); a file of another format version is refused as Import checks it. The
// projects are cloud projects' local caches (ClouderProject.OpenOrCreate, as DocumentGalleryTests opens them); the
// clash licence and the rights the server syncs into a project are set on it as the sync leaves them (the test
// starts behind those checks); signed in, the viewer's requests go out through the core's web client (no hub here),
// to this test's own server (the viewer is the hub-run one while signed in: not consolidated). Each test leaves the
// flags, the sign-in and the clash store as it found them.
extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using Evvirel.Clashes;
using vim;
using Xunit;
using Api = viewer::Evvirel.Clashes.ClashesAPI;
using Ignore = viewer::ClashDetection.IgnoreClashes;
using SetRef = ralveto.Project.Props5.Search.SetRef;
using V = viewer::aux;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class ClashTests : IDisposable
    {
        const string User = "clash-user@example.com", Password = "secret";
        readonly CloudServer.CloudServer server = new CloudServer.CloudServer().Start();
        readonly string folder = Path.Combine(Path.GetTempPath(), "clash_" + Guid.NewGuid().ToString("N"));
        readonly List<ralveto.Project> projects = new List<ralveto.Project>();
        readonly List<string> files = new List<string>();
        readonly StartedViewer viewer;
        readonly bool consolidated = ralveto.Utils.GlobalConfig.IsBinaryConsolidated, viewerConsolidated = viewer::config.StartupSettings.IsBinaryConsolidated,
            readOnly = viewer::LoadedProject.LoadedProjectIsReadOnly, ssl = amazon.lib.WebStorage.Client.settings.UseSSL;
        readonly bool? connected = Web.IsConnected;
        const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

        /// <summary>Runs the viewer's frames (its main-thread actions) until the task ends.</summary>
        T Frames<T>(Task<T> task)
        {
            for (int i = 0; i < 3000 && !task.IsCompleted; i++, System.Threading.Thread.Sleep(5))
                viewer.Frames(1);
            Assert.True(task.IsCompleted, "the viewer did not finish the call");
            return task.Result;
        }

        public ClashTests(StartedViewer viewer)
        {
            this.viewer = viewer;
            Directory.CreateDirectory(folder);
            Connection(false, true);
            server.AddUser(User, Password, "Clash User");
            Directory.CreateDirectory(ralveto.Utils.GlobalConfig.WorkingFolder);
            server.WriteRegionsFile(ralveto.Utils.GlobalConfig.WorkingFolder);
        }

        /// <summary>
        /// Signed in as the viewer signs in. The viewer hands its web requests to the hub's uploader service (another
        /// app, WebWrap.Configure); with no hub here the core's own web client sends the same requests straight.
        /// </summary>
        void SignIn()
        {
            // the hub-run viewer: a consolidated one (as the project tests open projects) keeps the server it had
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = viewer::config.StartupSettings.IsBinaryConsolidated = false;
            var region = ServerNodes.FromJson(server.RegionsJson()).GetServerInfoById(CloudServer.CloudServer.RegionId);
            var (ok, _, _, _) = Frames(RevisionControl.LoginCommonAsync(new vim.AppOp.Context("ClashTests"), User, Password.ToCharArray(), region, false));
            Assert.True(ok.IsOk, ok.ToString());
            viewer::LoadedProject.LoadedProjectIsReadOnly = false;
        }

        public void Dispose()
        {
            ViewerProject.ClashSyncEnded(viewer);
            Api.Instance.CloseProject();
            projects.ForEach(p => p.Dispose());
            // signed out here, with the viewer's frames run, so no sign-out is left pending for a later test
            if (UserInfo.IsLogin)
                Frames(RevisionControl.RequestLogoutAsync(new vim.AppOp.Context("ClashTests")));
            server.Dispose();
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = consolidated;
            viewer::config.StartupSettings.IsBinaryConsolidated = viewerConsolidated;
            viewer::LoadedProject.LoadedProjectIsReadOnly = readOnly;
            Connection(ssl, connected);
            try { Directory.Delete(folder, true); } catch (IOException) { }
            foreach (var file in files)
                try { File.Delete(file); Directory.Delete(Path.ChangeExtension(file, null), true); } catch (IOException) { }
        }

        /// <summary>The web client's scheme (the stand-in serves plain http) and the connection state.</summary>
        static void Connection(bool ssl, bool? connected)
        {
            typeof(amazon.lib.WebStorage.Client.Settings).GetProperty("UseSSL", Flags).GetSetMethod(true).Invoke(amazon.lib.WebStorage.Client.settings, new object[] { ssl });
            typeof(Web).GetProperty("IsConnected", Flags).GetSetMethod(true).Invoke(null, new object[] { connected });
        }

        /// <summary>A cloud project's cache where the viewer keeps it: &lt;working folder&gt;/&lt;name&gt;.vimproj beside its folder.</summary>
        ralveto.Project CloudProject(string name)
        {
            var file = ralveto.ProjectReference.MakeFilePath(name + "_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.ChangeExtension(file, null));
            files.Add(file);
            var clouder = typeof(RevisionControl).Assembly.GetType("amazon.lib.ClouderProject");
            var open = clouder.GetMethod("OpenOrCreate", new[] { typeof(string), typeof(string) });
            var project = (ralveto.Project)open.Invoke(null, new object[] { file, null });
            Assert.NotNull(project);
            projects.Add(project);
            return project;
        }

        /// <summary>A cloud project's cache with the clash licence and the user's rights as the server syncs them.</summary>
        ralveto.Project OpenProject(string name)
        {
            var project = CloudProject(name);
            project.Params.clashAutomation = true;
            project.Params.Permissions = new SPermissions { ops = Enumerable.Range(0, 91).Select(_ => new SPermission { user = true }).ToList() };
            var res = Api.Instance.OpenProject(project);
            Assert.True(res.IsOk, res.ToString());
            return project;
        }

        [Fact]
        public void Exported_tests_import_into_another_project_with_their_rules()
        {
            SignIn();
            OpenProject("first");
            var manager = (viewer::ClashDetection.ClashTestsManager)V.SingletonShared<viewer::ClashDetection.IClashTestsManager>.Instance;
            var res = Api.Instance.CreateTest("Pipes vs walls", Api.TestTypeCategoryEnum.OldType, out var test);
            Assert.True(res.IsOk, res.ToString());
            var rule = manager.GetDefaultRule(TestTypeEnum.Clearance);
            rule.Tolerance = new vim.Vector3 { x = 0.05f, y = 0.1f, z = 0.05f };
            res = manager.SetClashTestClashingType(test, rule);
            Assert.True(res.IsOk, res.ToString());
            // the ignore window's apply: objects of one model and pairs within one search set are not clashes
            var set = new SetRef(new vim.SearchProto.SetRef { guid = Guid.NewGuid().ToString(), path = new List<string> { "public", "Walls" } });
            var ignore = new Ignore.IgnoreClashesData(test) { IgnoreBothObjectsInSameModel = true };
            ignore.Rules.Add(new Ignore.IgnoreClashesRuleData { Type = Ignore.eRuleType.SameSet, SearchSets = new[] { set } });
            res = manager.SetClashTestIgnoreClashesData(test, ignore);
            Assert.True(res.IsOk, res.ToString());
            var file = Path.Combine(folder, "tests.vimctst");
            res = Api.Instance.Export(file, new List<Api.IClashesTest> { test });
            Assert.True(res.IsOk, res.ToString());

            OpenProject("second");
            res = Api.Instance.Import(file, out var imported);
            Assert.True(res.IsOk, res.ToString());
            var copy = Assert.Single(imported);
            Assert.Equal("Pipes vs walls", copy.Name);
            Assert.NotEqual(test.GUID, copy.GUID);
            Assert.Equal((int)TestTypeEnum.Clearance, copy.Revision.Customization.Rule.TestType);
            Assert.Equal(0.1f, copy.Revision.Customization.Rule.Tolerance.y);
            Assert.Contains(Api.Instance.ClashesTests, t => t.GUID == copy.GUID);
            // its ignore rules as the ignore window reads them
            var copied = new Ignore.IgnoreClashesData(copy);
            Assert.True(copied.IgnoreBothObjectsInSameModel);
            Assert.False(copied.IgnoreRooms);
            var same = Assert.Single(copied.Rules);
            Assert.Equal(Ignore.eRuleType.SameSet, same.Type);
            Assert.Equal(set.GUID, Assert.Single(same.SearchSets).GUID);
            Assert.Equal(new[] { "public", "Walls" }, same.SearchSets[0].Path);

            // a file of an older format is refused whole
            var old = Path.Combine(folder, "old.vimctst");
            using (var stream = File.Create(old))
                SClashesTestsFile.Serialize(stream, new SClashesTestsFile { Ident = Api.FileIdend, VersionMajor = 0, VersionMinor = 9,
                    Tests = new List<SClashesTest>(), Revisions = new List<SClashesTestRevision>(), Customizations = new List<SClashesTestCustomization>() });
            res = Api.Instance.Import(old, out var none);
            Assert.False(res.IsOk);
            Assert.Contains("Unknown File Version: 0.9", res.ToString());
            Assert.Empty(none);
            Assert.Single(Api.Instance.ClashesTests);
        }

        [Fact]
        public void A_test_of_a_type_this_version_does_not_know_is_left_out_of_the_import_and_the_rest_come_in()
        {
            SignIn();
            OpenProject("types");
            Assert.True(Api.Instance.CreateTest("Walls vs slabs", Api.TestTypeCategoryEnum.OldType, out var known).IsOk);
            Assert.True(Api.Instance.CreateTest("From a newer viewer", Api.TestTypeCategoryEnum.OldType, out var unknown).IsOk);
            var file = Path.Combine(folder, "types.vimctst");
            Assert.True(Api.Instance.Export(file, new List<Api.IClashesTest> { known, unknown }).IsOk);
            // the second test's rule given a test type this version has no category for
            SClashesTestsFile tests;
            using (var stream = File.OpenRead(file))
                tests = SClashesTestsFile.Deserialize(stream);
            var at = tests.Customizations.FindIndex(c => c.GUID == tests.Revisions.Single(r => r.Test_GUID == unknown.GUID).Customization_GUID);
            var custom = tests.Customizations[at];
            custom.Rule.TestType = 99;
            tests.Customizations[at] = custom;
            using (var stream = File.Create(file))
                SClashesTestsFile.Serialize(stream, tests);

            OpenProject("types-into");
            var res = Api.Instance.Import(file, out var imported);
            Assert.True(res.IsOk, res.ToString());
            Assert.Equal("Walls vs slabs", Assert.Single(imported).Name);
            Assert.Equal(imported, Api.Instance.ClashesTests);
        }

        [Fact]
        public void A_loaded_test_runs_only_on_a_loaded_3d_scene_and_a_second_test_is_not_loaded_over_it()
        {
            SignIn();
            OpenProject("run");
            Assert.Null(viewer::SceneBuilder.Instance);
            Assert.True(Api.Instance.CreateTest("Walls vs slabs", Api.TestTypeCategoryEnum.OldType, out var test).IsOk);
            Assert.True(Api.Instance.CreateTest("Pipes vs slabs", Api.TestTypeCategoryEnum.OldType, out var other).IsOk);
            var (res, _) = Frames(Api.Instance.RunTestAsync(default, false));
            Assert.Contains("CurrentTest not open", res.ToString());

            res = Frames(Api.Instance.LoadTestAsync(default, test));
            Assert.True(res.IsOk, res.ToString());
            Assert.Same(test, Api.Instance.CurrentTest);
            Assert.Empty(test.Revision.Result.Clashes);
            Assert.Contains("is opened", Frames(Api.Instance.LoadTestAsync(default, other)).ToString());
            (res, _) = Frames(Api.Instance.RunTestAsync(default, false));
            Assert.Equal(Result.ClashAPINotOpen, res.res);
            Assert.Contains("Scene not loaded", res.ToString());
            Api.Instance.CloseTest();
            Assert.Null(Api.Instance.CurrentTest);
        }

        /// <summary>A set as the search set screen saves it: the objects named so.</summary>
        static MarkerSearchSet Named(string name, params string[] objects) =>
            SavedSearchSetsTests.Saved(name, Guid.Empty, objects.Select(o => (ralveto.Project.Props5.Search.Condition)SavedSearchSetsTests.NameIs(o)).ToArray());

        /// <summary>A test's detection as ClashDetectionProcess runs each test: within the run's undo step (CaptureResources holds
        /// one open, so the selection the detection changes is recorded once it has ended), the selection marked as changing,
        /// the test loaded, run (no issue sync), its clashes as the results screen lists them while it is loaded, closed.</summary>
        (ResultInfo res, List<Api.IClash> clashes) Detect(Api.IClashesTest test)
        {
            var undo = viewer::V50.UndoRedo3D.AccumulateChangesS();
            viewer::ClashHelper.SetIsChangingSelectionState(true);
            try
            {
                var res = ViewerProject.Run(viewer, () => Api.Instance.LoadTestAsync(default, test));
                Assert.True(res.IsOk, res.ToString());
                (res, _) = ViewerProject.Run(viewer, () => Api.Instance.RunTestAsync(default, false));
                return (res, Api.Instance.CurrentResult.Clashes.ToList());
            }
            finally
            {
                Api.Instance.CloseTest();
                viewer::ClashHelper.SetIsChangingSelectionState(false);
                undo.Dispose();
            }
        }

        List<Api.IClash> Run(Api.IClashesTest test)
        {
            var (res, clashes) = Detect(test);
            Assert.True(res.IsOk, res.ToString());
            return clashes;
        }

        /// <summary>The four objects' project opened with its 3D scene, its clash store open (a licensed cloud project's, signed
        /// in), a hard test made as the clash screen's wizard makes it; then the test, the store and the project closed.</summary>
        void WithHardTest(Action<Api.IClashesTest, SetRef[]> test)
        {
            using var prj = ViewerProject.WriteFour(new[] { Named("Walls", "Wall1", "Wall2"), Named("Pipes", "Pipe1", "Pipe2"),
                Named("Wall1 and Pipe1", "Wall1", "Pipe1") }, out var sets);
            try
            {
                var res = ViewerProject.OpenFully(viewer, prj.Project.GetProjectReference().FilePath);
                Assert.True(res.IsOk, res.ToString());
                SignIn();
                OpenProject("run-four");
                var created = new TaskCompletionSource<viewer::ClashDetection.TestPanel.ClashTestDataWrapper>();
                viewer::ClashDetection.ClashTestsManager.Instance.CreateClashTest("Walls vs pipes", TestTypeEnum.Hard, created.SetResult);
                test(ViewerProject.Run(viewer, () => created.Task).Data, sets);
            }
            finally
            {
                ViewerProject.ClashSyncEnded(viewer);
                Api.Instance.CloseProject();
                ViewerProject.CloseFully(viewer);
            }
        }

        [Fact]
        public void A_run_finds_the_overlapping_pair_only_and_an_ignore_rule_removes_its_clash() => WithHardTest((test, sets) =>
        {
            // the wizard's sets A and B
            var manager = viewer::ClashDetection.ClashTestsManager.Instance;
            var res = manager.SetClashTestCustomization(test, new viewer::ClashDetection.ClashTestCustomization(new List<SetRef> { sets[0] }, new List<SetRef> { sets[1] }));
            Assert.True(res.IsOk, res.ToString());

            var clash = Assert.Single(Run(test));
            // the overlapping pair, named by the clash name the run gives it; the apart pairs are none
            Assert.Equal("Wall1 vs Pipe1", clash.Name);

            // the ignore window's apply: pairs within one search set are not clashes
            var ignore = new Ignore.IgnoreClashesData(test);
            ignore.Rules.Add(new Ignore.IgnoreClashesRuleData { Type = Ignore.eRuleType.SameSet, SearchSets = new[] { sets[2] } });
            Assert.True(manager.SetClashTestIgnoreClashesData(test, ignore).IsOk);
            Assert.Empty(Run(test));
        });

        [Fact]
        public void A_test_without_sets_does_not_run_and_a_second_run_finds_the_same_clash_again_not_as_new() => WithHardTest((test, sets) =>
        {
            // a test the wizard has given no sets: its selection cannot be made, nothing is found
            var (res, none) = Detect(test);
            Assert.Equal(Result.UnexpectedError, res.res);
            Assert.Empty(none);

            Assert.True(viewer::ClashDetection.ClashTestsManager.Instance.SetClashTestCustomization(test,
                new viewer::ClashDetection.ClashTestCustomization(new List<SetRef> { sets[0] }, new List<SetRef> { sets[1] })).IsOk);
            // the stored clash is matched by its objects on the next run: the same clash, still clashing, no longer new
            var first = Assert.Single(Run(test));
            Assert.True(first.IsNew);
            var again = Assert.Single(Run(test));
            Assert.Equal(first.GUID, again.GUID);
            Assert.False(again.IsNew);
            Assert.True(again.IsClashing);
        });

        [Fact]
        public void A_clearance_test_also_finds_the_apart_pair_within_its_clearance() => WithHardTest((test, sets) =>
        {
            var manager = viewer::ClashDetection.ClashTestsManager.Instance;
            Assert.True(manager.SetClashTestCustomization(test,
                new viewer::ClashDetection.ClashTestCustomization(new List<SetRef> { sets[0] }, new List<SetRef> { sets[1] })).IsOk);
            // the clashing type popup's clearance: Wall2 and Pipe2 lie 1 apart, Pipe1 and Wall2 2.5
            var rule = manager.GetDefaultRule(TestTypeEnum.Clearance);
            rule.Tolerance = new vim.Vector3 { x = 1.5f, y = 1.5f, z = 1.5f };
            Assert.True(manager.SetClashTestClashingType(test, rule).IsOk);
            Assert.Equal(new[] { "Wall1 vs Pipe1", "Wall2 vs Pipe2" }, Run(test).Select(c => c.Name).OrderBy(n => n));
        });

        [Fact]
        public void Clash_tests_open_only_on_a_licensed_cloud_project_and_signed_out_no_clash_store_is_made()
        {
            var unlicensed = CloudProject("unlicensed");
            Assert.Equal(Result.ClashAPINoRights, Api.Instance.OpenProject(unlicensed).res);
            Assert.False(Api.Instance.IsOpen());

            // signed out, the clash store is read-only: one the project has never had is not made, nothing is open
            Assert.False(UserInfo.IsLogin);
            var project = CloudProject("signed-out");
            project.Params.clashAutomation = true;
            var res = Api.Instance.OpenProject(project);
            Assert.False(res.IsOk);
            Assert.Contains("clashes.db' not found", res.ToString());
            Assert.False(Api.Instance.IsOpen());
            Assert.Equal(Result.ClashAPINotOpen, Api.Instance.CreateTest("Pipes vs walls", Api.TestTypeCategoryEnum.OldType, out _).res);
        }
    }
}
