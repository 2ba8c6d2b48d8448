// Through the hub: the viewer started as ViewerHost starts it, in an AppDomain of its own (its own
// engine, singletons and ServiceClient), joined to the test hub as EntryPoint joins it with the hub on
// (ViewerMaster.Initialize, the connection check mirrored from the hub), signed in through the hub. Another app asks
// it over the hub's RPC as the scheduler asks it (020 ClashDetectionTaskRunner, 034's task editor: the viewer's
// ViewerRpcImplementation) and sends it clashes as the share GUI's clash import sends them (ClashImportState:
// ViewerMasterClashesImplementation). The project is a cloud project's cache with the clash licence and the user's
// rights as the server syncs them (the test starts behind those checks); its clash test is made as the clash
// screen's wizard makes it. A run loads the project's 3D scene first: on a cache that holds none it stops there; on the
// four objects' project (ViewerProject.WriteFour, a cache kept in a local folder) it runs the test and commits its results.
extern alias viewer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorviLin;
using Evvirel.Clashes;
using Program.Tests.Hub;
using Xunit;
using Master = viewer::DorviLin.ViewerMaster;

namespace Program.Tests.Viewer
{
    /// <summary>The viewer with the hub, in its own AppDomain.</summary>
    public class HubViewer : MarshalByRefObject
    {
        public override object InitializeLifetimeService() => null;
        StartedViewer viewer;
        string file;
        Program.Tests.Importers.ImporterProject four;
        readonly MainThread main = new MainThread();

        /// <summary>The engine's main thread context (Unity's): what is posted to it runs between frames.</summary>
        sealed class MainThread : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            /// <summary>What was posted before this frame (what it posts runs in the next one).</summary>
            public void RunPending()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
                    item.Item1(item.Item2);
            }
        }

        public void Frames(int count) => OnMain(() =>
        {
            for (int i = 0; i < count; i++)
            {
                main.RunPending();
                viewer.Frames(1);
            }
            return 0;
        });

        T Run<T>(Task<T> task)
        {
            for (int i = 0; i < 3000 && !task.IsCompleted; i++, Thread.Sleep(5))
                Frames(1);
            return task.IsCompleted ? task.Result : throw new TimeoutException();
        }

        /// <summary>Starts the viewer with the hub on; whether it is on line through the hub.</summary>
        /// <param name="machineCache">whether its cache is the machine's working folder, where the plug-ins' exports write
        /// their local projects, as the installed Windows viewer's is (AppEntryPointBase.InitializeCache; on Linux the
        /// engine's persistent data folder)</param>
        public bool Start(bool machineCache = false)
        {
            if (machineCache)
                UnityEngine.Application.persistentDataPath = ralveto.Utils.GlobalConfig.WindowsWorkingFolder();
            ralveto.Utils.GlobalConfig.SettingsMode = ralveto.Utils.GlobalConfig.Mode.Stage;
            // a build that is not consolidated, with the hub on (StartedViewer.Settings: the installer's viewer.config)
            StartedViewer.Hub = true;
            viewer = OnMain(() => StartedViewer.Instance);
            for (int i = 0; i < 1500 && amazon.lib.Web.IsConnected != true; i++, Thread.Sleep(10))
                Frames(1);
            return amazon.lib.Web.IsConnected == true;
        }

        /// <summary>Signs in through the hub; the signed-in user.</summary>
        public string SignIn(string user, string password, string regionsJson)
        {
            var region = vim.ServerNodes.FromJson(regionsJson).GetServerInfoById(CloudServer.CloudServer.RegionId);
            var (ok, _, _, _) = OnMain(() => Run(amazon.lib.RevisionControl.LoginCommonAsync(new vim.AppOp.Context("LogIn"), user, password.ToCharArray(), region, true)));
            return ok.IsOk ? vim.UserInfo.CurrentUserEMail : ok.ToString();
        }

        /// <summary>Closes the project and signs out through the hub (the hub's session is every app's).</summary>
        public void Close() => OnMain(() =>
        {
            Run(viewer::LoadedProject.ResetIfLoaded().ContinueWith(_ => 0));
            if (vim.UserInfo.IsLogin)
                Run(amazon.lib.RevisionControl.LogoutAsync(new vim.AppOp.Context("LogOut")));
            if (file != null)
                try { File.Delete(file); Directory.Delete(Path.ChangeExtension(file, null), true); } catch (IOException) { }
            four?.Dispose();
            four = null;
            return 0;
        });

        /// <summary>Leaves the hub as the viewer's quit does.</summary>
        public void Quit() => Master.OnAppQuit();

        /// <summary>A cloud project's cache loaded as the open leaves it (the clash licence and the user's rights as the
        /// server syncs them), with a clash test; the test's id.</summary>
        public string OpenProjectWithTest(string testName) => OnMain(() =>
        {
            file = ralveto.ProjectReference.MakeFilePath("hub_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.ChangeExtension(file, null));
            var clouder = typeof(amazon.lib.RevisionControl).Assembly.GetType("amazon.lib.ClouderProject");
            var project = (ralveto.Project)clouder.GetMethod("OpenOrCreate", new[] { typeof(string), typeof(string) }).Invoke(null, new object[] { file, null });
            var rev = project.initProjectV4("Tower", null, default);
            project.Prj4_SelectRevisonById(rev.id, false); // as the viewer's open selects it
            project.GetRevisionParamsLocal(null);
            project.Params.clashAutomation = true;
            project.Params.Permissions = new vim.SPermissions { ops = Enumerable.Range(0, 91).Select(_ => new vim.SPermission { user = true }).ToList() };
            // the open takes the project's lock at the hub and opens its issues (ProjectOpener)
            if (!Run(Master.Instance.LoadedProjectLockAsync(new vim.AppOp.Context("Open"), project.GetProjectReference())))
                return "not locked";
            var args = new vim.MarkerAPI.OpenProjectArgs { project = project, enable_events = true };
            var opened = vim.Marker.api.OpenProject(args);
            if (opened.res == amazon.lib.Result.NeedsUpdate)
                opened = Run(vim.Marker.api.UpdateAndOpenProject(new vim.AppOp.Context("UpdateAndOpenProject"), args));
            if (!opened.IsOk) return opened.ToString();
            viewer::LoadedProject.SetLoaded(project);
            viewer::LoadedProject.LoadedProjectIsReadOnly = false;
            Run(viewer::ClashDetection.ClashTestsManager.Instance.InitializeAPIAndLoadClashTestsAsync(CancellationToken.None).ContinueWith(_ => 0));
            // created as the clash screen's wizard creates it
            var created = new TaskCompletionSource<viewer::ClashDetection.TestPanel.ClashTestDataWrapper>();
            viewer::ClashDetection.ClashTestsManager.Instance.CreateClashTest(testName, TestTypeEnum.Hard, created.SetResult);
            return Run(created.Task)?.GUID.ToString() ?? "not created";
        });

        /// <summary>The four objects' project (ViewerProject.WriteFour) opened as a cloud project's cache by the hub-run
        /// viewer (its 3D scene left for the run to load), with the clash licence and the user's rights as the server
        /// syncs them, and a hard test of its walls against its pipes made as the clash screen's wizard makes it; the
        /// test's id.</summary>
        /// <param name="share">whether its sets are shared with the project's team (else they stay the user's own)</param>
        public string OpenFourWithTest(string testName, bool share = true) => OnMain(() =>
        {
            // WriteFour writes as the consolidated viewer: this one stays the hub-run one
            var consolidated = ralveto.Utils.GlobalConfig.IsBinaryConsolidated;
            four = ViewerProject.WriteFour(new[] { SavedSearchSetsTests.Saved("Walls", Guid.Empty, SavedSearchSetsTests.NameIs("Wall1"), SavedSearchSetsTests.NameIs("Wall2")),
                SavedSearchSetsTests.Saved("Pipes", Guid.Empty, SavedSearchSetsTests.NameIs("Pipe1"), SavedSearchSetsTests.NameIs("Pipe2")) }, out var sets);
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = viewer::config.StartupSettings.IsBinaryConsolidated = consolidated;
            var (made, data) = Run(amazon.lib.Web.RequestTryAsync(new vim.AppOp.Context("Create"), amazon.lib.Web.Methods.projectCreate, "title", "Tower", "madeby", "0"));
            if (!made.IsOk) return made.ToString();
            string uuid;
            using (data) uuid = data.Data.GetProperty("uuid").GetString();
            // the cache's params as the server's sync leaves them: its bucket and id, its storage (a project kept in a local
            // folder), the clash licence, the user's rights
            var folder = Path.ChangeExtension(four.Project.GetProjectReference().FilePath, null);
            using (var db = new SQLite.SQLiteConnection(Path.Combine(folder, ".db5")))
            {
                db.Update(new ralveto.db.ProjectParamAsString { id = ralveto.db.ProjectParamType.bucket_name, value = uuid });
                db.Update(new ralveto.db.ProjectParamAsString { id = ralveto.db.ProjectParamType.cloud_storage_local_dir, value = Path.Combine(folder, "storage") });
                db.Update(new ralveto.db.ProjectParamAsString { id = ralveto.db.ProjectParamType.uuid, value = uuid });
                db.Update(new ralveto.db.ProjectParamAsBool { id = ralveto.db.ProjectParamType.clashAutomation, value = true });
                db.Update(new ralveto.db.ProjectParamAsBlob { id = ralveto.db.ProjectParamType.permissions, value = vim.SPermissions.SerializeToBytes(
                    new vim.SPermissions { email = vim.UserInfo.CurrentUserEMail, ops = Enumerable.Range(0, 91).Select(_ => new vim.SPermission { user = true }).ToList() }) });
            }
            var manager = viewer::ClashDetection.ClashTestsManager.Instance;
            // opened, and its test made, on ViewerProject's main thread: the viewer's UI continuations go there meanwhile
            var ui = vim.AppOp.AsyncUtil.SynchronizationContextUI;
            vim.AppOp.AsyncUtil.SynchronizationContextUI = (SynchronizationContext)typeof(ViewerProject).GetField("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            viewer::ClashDetection.TestPanel.ClashTestDataWrapper test;
            try
            {
                var opened = ViewerProject.OpenFully(viewer, four.Project.GetProjectReference().FilePath, bucket: uuid, hubRun: true);
                if (!opened.IsOk) return opened.ToString();
                // online: the viewer's notifier has joined the project's room (the run syncs the project's issues first)
                for (int i = 0; i < 500 && amazon.lib.Notifier.NetworkBaseClient.Instance?.IsReady != true; i++)
                    ViewerProject.Run(viewer, () => Task.Delay(10).ContinueWith(_ => 0));
                // its sets shared with the project's team as the share popup shares them (a cloud project's run takes shared sets)
                vim.Marker.api.SearchSets.GetAllLoaded(out List<vim.MarkerSearchSet> loaded);
                if (share)
                {
                    loaded.ForEach(set => set.share = vim.MarkerSearchSet.ShareEnum.Shared);
                    var shared = viewer::SSet.DataBridge.UpdateSearchSets(loaded);
                    if (!shared.IsOk) return shared.ToString();
                }
                ViewerProject.Run(viewer, () => manager.InitializeAPIAndLoadClashTestsAsync(CancellationToken.None).ContinueWith(_ => 0));
                var created = new TaskCompletionSource<viewer::ClashDetection.TestPanel.ClashTestDataWrapper>();
                test = ViewerProject.Run(viewer, () =>
                {
                    manager.CreateClashTest(testName, TestTypeEnum.Hard, created.SetResult);
                    return created.Task;
                });
            }
            finally { vim.AppOp.AsyncUtil.SynchronizationContextUI = ui; }
            if (test == null) return "not created";
            var set = manager.SetClashTestCustomization(test.Data, new viewer::ClashDetection.ClashTestCustomization(
                new List<ralveto.Project.Props5.Search.SetRef> { sets[0] }, new List<ralveto.Project.Props5.Search.SetRef> { sets[1] }));
            return set.IsOk ? test.GUID.ToString() : set.ToString();
        });

        /// <summary>A local project (one of this machine's working folder, as a plug-in's export writes it) opened by the
        /// hub-run viewer (its 3D scene not loaded), each of its sheets loaded on the sheet view as SheetsTests loads one:
        /// their sizes in points (or why the open failed).</summary>
        public string[] SheetSizes(string path) => OnMain(() =>
        {
            // opened and read on ViewerProject's main thread, as OpenFourWithTest opens its project
            var ui = vim.AppOp.AsyncUtil.SynchronizationContextUI;
            vim.AppOp.AsyncUtil.SynchronizationContextUI = (SynchronizationContext)typeof(ViewerProject).GetField("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            try
            {
                var opened = ViewerProject.OpenFully(viewer, path, hubRun: true);
                if (!opened.IsOk) return new[] { opened.ToString() };
                T Load<T>(viewer::loader.ILoader<T> loader) => ViewerProject.Run(viewer, () =>
                {
                    var answer = new TaskCompletionSource<T>();
                    loader.Load(r => answer.TrySetResult(r));
                    return answer.Task;
                });
                var view = ViewerProject.SheetView;
                var sizes = viewer::LoadedProject.Instance.GetListSheets(true).Select(sheet =>
                {
                    var loaded = Load(new viewer::loader.SheetDocFileLoader(sheet)).GetResult(out var file);
                    if (loaded != viewer::loader.CdeResult.SUCCESS) return loaded.ToString();
                    var page = Load(new viewer::loader.PdfPageLoader(view, file.Value.path.nn, sheet.UUID, 0, false, new viewer::Page(0), true, new UnityEngine.Vector2(800, 600)));
                    return page.res != viewer::VectorDocumentProcessor.OpenResultCode.Success ? page.res.ToString() : $"{view.SheetExtents.x:0.##} x {view.SheetExtents.y:0.##}";
                }).ToArray();
                view.Clear();
                return sizes;
            }
            finally { vim.AppOp.AsyncUtil.SynchronizationContextUI = ui; }
        });

        /// <summary>The clashes of the test's last run, as its results list them.</summary>
        public string Clashes(string testGuid) => OnMain(() =>
        {
            var api = viewer::Evvirel.Clashes.ClashesAPI.Instance;
            var test = viewer::ClashDetection.ClashTestsManager.Instance.ClashTests.First(t => t.GUID.ToString() == testGuid);
            var loaded = Run(api.LoadTestAsync(default, test.Data));
            try { return loaded.IsOk ? string.Join(", ", api.CurrentResult.Clashes.Select(c => c.Name)) : loaded.ToString(); }
            finally { api.CloseTest(); }
        });

        /// <summary>The issue the viewer's issue tracker has under that title: its reporter and clash's test.</summary>
        public string Issue(string title) => OnMain(() =>
        {
            vim.Marker.api.GetAllLoaded(out List<vim.Marker> issues);
            var issue = issues.FirstOrDefault(m => m.Title == title);
            var listed = viewer::Markers2.Instance.issues.Any(i => i.data.GUID == issue?.GUID);
            return issue == null ? "none" : $"{issue.Reporter} {issue.rclash?.TestName} listed={listed}";
        });

        T OnMain<T>(Func<T> action)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(main);
            try { return action(); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }
    }

    /// <summary>Another app of the hub (the scheduler service's place) in its own AppDomain; it keeps the task
    /// messages the viewer reports to the scheduler.</summary>
    public class HubScheduler : MarshalByRefObject
    {
        public override object InitializeLifetimeService() => null;
        static readonly ConcurrentQueue<string> messages = new ConcurrentQueue<string>();
        Task<string> pending;

        public bool Start()
        {
            var master = new TestMaster(new AppConfig("Scheduler") { type = AppType.SchedulerService });
            ServiceClient.Singleton.Init(master);
            RPC.RegisterActionBroadcastService(16283918732042635649ul, (from, data) =>
            {
                var m = global::Scheduler.Proto.TaskRunMessage.Deserialize(data);
                messages.Enqueue($"{(m.Level == ralveto.MessageLevel.Error ? "Error" : m.Level.ToString())} {m.Message}");
            });
            var done = new ManualResetEventSlim();
            bool ok = false;
            ServiceClient.Singleton.Begin(10, tryStartService: false, onConnectedCallback: r => { ok = r; done.Set(); });
            return done.Wait(15000) && ok;
        }

        AppMirrorClient Viewer()
        {
            for (int i = 0; i < 500; i++, Thread.Sleep(20))
            {
                var app = ServiceClient.Singleton.FindApp<AppMirrorClient>(a => a.config.type == AppType.Viewer);
                if (app != null) return app;
            }
            return null;
        }

        public void ListTests() => pending = Task.Run(async () =>
        {
            var viewer = Viewer();
            var (res, tests) = await RPC.GetClient<amazon.lib.IViewer>().RequestClashDetectionTests(viewer, viewer, new vim.AppOp.Context("List"), new amazon.lib.Void());
            return Name(res) + ": " + string.Join(", ", tests?.Tests.Select(t => t.TestName) ?? new string[0]);
        });

        public void RunTests(ClashDetectionOperation operation, string testGuid) => pending = Task.Run(async () =>
        {
            var viewer = Viewer();
            var args = new ClashDetectionRunArgs
            {
                TaskRunUuid = "run-1",
                Settings = new ClashDetectionTaskSettings { OperationType = operation, Labels = new List<string>(),
                    Tests = new List<ShortClashTestDescription> { new ShortClashTestDescription { Guid = testGuid } } },
            };
            var (res, response) = await RPC.GetClient<amazon.lib.IViewer>().RequestRunClashDetection(viewer, viewer, new vim.AppOp.Context("Run"), new vim.AppOp.ProgressMiddleBase(null, false).CreateReporter(), args);
            return Name(res) + ": " + response?.Status + " " + response?.Message;
        });

        // RPC.Result has aliases (Ok/OK/R_SUCCESS), so Ok is named here rather than through ToString
        static string Name(RPC.Result res) => res == RPC.Result.Ok ? "Ok" : res.ToString();
        static string Info(amazon.lib.ResultInfo info) => info.IsOk ? "ok" : info.ToString();

        /// <summary>Sends a clash as an issue to the viewer's open project as the share GUI's clash import sends its
        /// operations (ClashImportState.SendClashesToViewerAsync), within the viewer's marker close lock.</summary>
        public void ImportClash(string title, string testName, string reporter, bool locked) => pending = Task.Run(async () =>
        {
            var viewer = Viewer();
            var client = RPC.GetClient<IViewerClashes>();
            var ctx = new vim.AppOp.Context("ImportClashes");
            var guid = Guid.NewGuid();
            var issue = new vim.SMarker { GUID = guid, guid = guid.ToString(), title = title, reporter = reporter, created = DateTime.UtcNow,
                // a clash's issue type and its workflow's first status, as a new clash issue has them (Marker's constructor)
                custom_type_GUID = vim.MarkerAPI.CustomAPI.TypeNavisworksClashGUID, custom_status_GUID = vim.MarkerAPI.CustomAPI.StatusStandardOpenGUID,
                rclash = new vim.SMarker.RClash { Name = title, test = testName, GUID = Guid.NewGuid(), testGUID = Guid.NewGuid(), items = new List<vim.SMarker.RClashItem>() } };
            var op = new vim.SMarkerOperation { code = vim.SMarkerOperation.Code.Add, in_marker = issue };
            var steps = new List<string>();
            if (locked)
            {
                var (r1, lockInfo) = await client.MarkerApiCloseLockAsync(viewer, viewer, ctx, null);
                steps.Add(Name(r1) + " " + Info(lockInfo));
                if (!lockInfo.IsOk) return string.Join(", ", steps);
            }
            var (r2, imported) = await client.ImportClashesAsync(viewer, viewer, ctx, new vim.SMarkerOperations { operations = new List<vim.SMarkerOperation> { op } });
            steps.Add(Name(r2) + " " + Info(imported));
            if (!locked) return string.Join(", ", steps);
            var (r3, unlocked) = await client.MarkerApiCloseUnLockAsync(viewer, viewer, ctx, null);
            steps.Add(Name(r3) + " " + Info(unlocked));
            return string.Join(", ", steps);
        });

        public string Answer => pending.IsCompleted ? pending.Result : null;
        public string[] Messages => messages.ToArray();
        public void ClearMessages() { while (messages.TryDequeue(out _)) { } }
        public void Stop() => ServiceClient.Singleton.End();
    }

    /// <summary>The viewer and the other app for the tests below, joined to the hub. The viewer's AppDomain stays loaded
    /// when they end (it leaves the hub): with a viewer's domain unloaded, the next viewer's in this process crashed
    /// Mono's collector.</summary>
    public sealed class HubApps : IDisposable
    {
        AppDomain schedulerDomain;
        public readonly HubViewer Viewer;
        public readonly HubScheduler Scheduler;

        static T In<T>(string name, out AppDomain domain) where T : MarshalByRefObject
        {
            domain = AppDomain.CreateDomain(name + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            return (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }

        public HubApps()
        {
            Viewer = In<HubViewer>("Viewer", out _);
            Assert.True(Viewer.Start(), "the viewer is not on line through the hub");
            Scheduler = In<HubScheduler>("Scheduler", out schedulerDomain);
            Assert.True(Scheduler.Start(), "the other app did not join the hub");
        }

        public void Dispose()
        {
            Viewer.Quit();
            Scheduler.Stop();
            AppDomain.Unload(schedulerDomain);
        }
    }

    [Collection("Hub")]
    public class ClashHubTests : IClassFixture<HubApps>
    {
        const string Test = "Pipes vs walls";
        readonly HubFixture hub;
        readonly HubViewer viewer;
        readonly HubScheduler scheduler;

        public ClashHubTests(HubFixture hub, HubApps apps)
        {
            this.hub = hub;
            viewer = apps.Viewer;
            scheduler = apps.Scheduler;
            scheduler.ClearMessages();
        }

        /// <summary>The test with the viewer signed in (when a user is given); then its project is closed and the
        /// user signed out.</summary>
        void As(string user, Action test)
        {
            try
            {
                if (user != null)
                {
                    var signedIn = viewer.SignIn(user, HubFixture.Password, hub.Server.RegionsJson());
                    Assert.True(signedIn == user, signedIn);
                }
                test();
            }
            finally { viewer.Close(); }
        }

        /// <summary>The other app's answer, the viewer's frames running meanwhile.</summary>
        string Answer()
        {
            for (int i = 0; i < 3000; i++)
            {
                var answer = scheduler.Answer;
                if (answer != null) return answer;
                viewer.Frames(1);
                Thread.Sleep(5);
            }
            return "no answer";
        }

        /// <summary>The task messages the other app has got once this one is among them (broadcasts, they may come
        /// after the answer).</summary>
        string[] MessagesWith(string message)
        {
            for (int i = 0; i < 500 && !scheduler.Messages.Contains(message); i++)
                Thread.Sleep(10);
            return scheduler.Messages;
        }

        [Fact]
        public void Another_app_lists_the_viewers_clash_tests_and_its_silent_run_is_answered_with_the_runs_report() => As(HubFixture.User, () =>
        {
            var guid = viewer.OpenProjectWithTest(Test);
            Assert.True(Guid.TryParse(guid, out _), guid);

            scheduler.ListTests();
            Assert.Equal("Ok: " + Test, Answer());

            // the run opens the test's project's 3D scene first: this cache has none, its load ends aborted, which the
            // run reports as cancelled; the scheduler gets the run's report as it goes
            scheduler.RunTests(ClashDetectionOperation.ClashDetection, guid);
            Assert.Equal("Ok: Cancelled ", Answer());
            var report = MessagesWith("Info Finish the scene loading");
            Assert.Equal("Info Loaded project", report.First());
            Assert.Equal("Info Finish the scene loading", report.Last());
        });

        [Fact]
        public void Another_apps_silent_run_on_the_viewers_open_project_finds_its_overlapping_pair_only_and_reports_its_success() => As(HubFixture.User, () =>
        {
            var guid = viewer.OpenFourWithTest(Test);
            Assert.True(Guid.TryParse(guid, out _), guid);

            scheduler.RunTests(ClashDetectionOperation.ClashDetection, guid);
            Assert.Equal("Ok: Success ", Answer());
            Assert.Contains("Info ClashDetection.Notification.Scheduler.SuccessReport.Title", MessagesWith("Info ClashDetection.Notification.Scheduler.SuccessReport.Title"));
            Assert.Equal("Wall1 vs Pipe1", viewer.Clashes(guid));
        });

        [Fact]
        public void A_silent_run_of_a_test_with_the_users_own_sets_on_a_cloud_project_is_refused_and_finds_nothing() => As(HubFixture.User, () =>
        {
            var guid = viewer.OpenFourWithTest(Test, share: false);
            Assert.True(Guid.TryParse(guid, out _), guid);

            // the team's run takes shared sets only: the test is left out with the sets problem, nothing runs
            scheduler.RunTests(ClashDetectionOperation.ClashDetection, guid);
            Assert.Equal("Ok: Failure ", Answer());
            Assert.Contains("Error ClashDetection.Notification.Scheduler.Errors.ErrorsAndWarnings.Title", MessagesWith("Error ClashDetection.Notification.Scheduler.FailedReport.Title"));
            Assert.Equal("", viewer.Clashes(guid));
        });

        [Fact]
        public void A_clash_sent_through_the_hub_becomes_an_issue_of_the_viewers_open_project_only_within_its_lock() => As(HubFixture.User, () =>
        {
            viewer.OpenProjectWithTest(Test);

            // without the viewer's marker close lock the clashes are refused
            scheduler.ImportClash("Duct A-12 vs beam B-3", Test, HubFixture.User, locked: false);
            Assert.Equal("Ok res=RPC_ERROR, msg='Viewer: MarkerApiClose not locked'", Answer());
            Assert.Equal("none", viewer.Issue("Duct A-12 vs beam B-3"));

            scheduler.ImportClash("Duct A-12 vs beam B-3", Test, HubFixture.User, locked: true);
            Assert.Equal("Ok ok, Ok ok, Ok ok", Answer());
            Assert.Equal(HubFixture.User + " " + Test + " listed=True", viewer.Issue("Duct A-12 vs beam B-3"));
        });

        [Fact]
        public void With_no_project_open_the_viewer_lists_no_tests_and_refuses_runs_and_clashes() => As(null, () =>
        {
            scheduler.ListTests();
            Assert.Equal("Ok: ", Answer());

            // an operation the viewer does not run is refused before anything loads
            scheduler.RunTests(ClashDetectionOperation.Regroup, Guid.NewGuid().ToString());
            Assert.Equal("Ok: Failure Unsupported CD Operation Type: Regroup", Answer());
            // a run with no project has no 3D scene to load: it fails, and the scheduler is told why
            scheduler.RunTests(ClashDetectionOperation.ClashDetection, Guid.NewGuid().ToString());
            Assert.Equal("Ok: Failure ", Answer());
            Assert.Contains("Error ClashDetection.Notification.Scheduler.Errors.CantLoad3dScene.Title", MessagesWith("Error ClashDetection.Notification.Scheduler.Errors.CantLoad3dScene.Title"));

            scheduler.ImportClash("Duct A-12 vs beam B-3", Test, HubFixture.User, locked: true);
            Assert.StartsWith("Ok res=RPC_ERROR, msg='Viewer: Project not opened'", Answer());
        });
    }
}
