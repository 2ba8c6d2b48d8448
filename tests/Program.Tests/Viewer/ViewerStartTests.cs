// The viewer's start. examples/ViewerHost does the engine's part (the build's resources, the scene's
// camera rig, the root with the startup settings manager, EntryPoint and Initializer, the frames); the options are read
// from its command line by EntryPoint.AnalizeSpecificStartupSettings. As the consolidated build its
// viewer.config makes it, the project kept beside it opens from that start (the example run from a copy of its build).
// In this process, StartedViewer runs the example's own start (ViewerHost.Program.Start) once for every
// test of the "Viewer" collection. The example's start on a project logs no exception of a scene part the
// scene holds awake (or hidden) but the stand-in's scene left asleep (or awake). The project with two issues
// in its store; the start's data holder has their priorities, so its issue list's rows are built. The window-size fixer
// applies a new size after its attempts at another are spent.
extern alias viewer;
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;
using V = viewer::aux;

namespace Program.Tests.Viewer
{
    /// <summary>The viewer started in this process by examples/ViewerHost's start (no options), once.</summary>
    public sealed class StartedViewer : IDisposable
    {
        static readonly Lazy<StartedViewer> started = new Lazy<StartedViewer>(() => new StartedViewer(0));
        /// <summary>The started viewer, for tests of other collections too.</summary>
        public static StartedViewer Instance => started.Value;

        public StartedViewer() => _ = Instance;

        /// <summary>Whether the start in this AppDomain reads the installer's viewer.config (Settings), as the hub tests'
        /// viewer does (HubViewer, whose AppDomain has the test hub to join). Else its streaming assets hold none: this
        /// process has no hub, and a start with the hub on stops at its hub check (its error box up, the app not
        /// initialized, no progress screen opening after it).</summary>
        public static bool Hub;

        /// <summary>The installer's startup settings (viewer.config): not a consolidated build, with the hub.</summary>
        public const string Settings = "<settings><parameter name=\"IsBinaryConsolidated\">false</parameter><parameter name=\"RunDorviLin\">true</parameter></settings>";

        /// <summary>After the viewer's tests, the core is the other apps' again: not the viewer's consolidated build
        /// (the viewer's tests open projects as it, ViewerProject).</summary>
        public void Dispose() => ralveto.Utils.GlobalConfig.IsBinaryConsolidated = false;

        StartedViewer(int _)
        {
            // one process holds every test: the core's HostApp is set once per app (other tests set theirs), and the
            // viewer's web requests go through the hub's uploader (ViewerMaster), which this process has no hub for:
            // the process keeps its own request factories, so the viewer reaches the cloud stand-in directly, and the
            // core's build flag (AppEntryPointBase hands it the viewer's)
            vim.HostApp.Restart();
            var consolidated = ralveto.Utils.GlobalConfig.IsBinaryConsolidated;
            var simple = ralveto.WebRequestSimpleFactory.External;
            var wrap = amazon.lib.WebRequestWrapFactory.External;
            var socket = amazon.lib.WebSocketWrap.WebSocketWrapFactory.External;
            // the example's own start (its engine part: resources, camera rig, root), over a copy of the streaming
            // assets its build ships (the spell checker's languages, the default stamps' templates), holding the
            // installer's viewer.config where the hub is and none elsewhere
            var assets = Path.Combine(Path.GetTempPath(), "viewer_assets_" + Guid.NewGuid().ToString("N"));
            ViewerStartTests.Copy(Path.Combine(Path.GetDirectoryName(ViewerStartTests.Host), "Beldelin_Data", "StreamingAssets"), assets);
            File.Delete(Path.Combine(assets, "viewer.config"));
            if (Hub)
                File.WriteAllText(Path.Combine(assets, "viewer.config"), Settings);
            System.Reflection.Assembly.LoadFrom(ViewerStartTests.Host).GetType("ViewerHost.Program").GetMethod("Start").Invoke(null, new object[] { assets });
            ralveto.WebRequestSimpleFactory.External = simple;
            amazon.lib.WebRequestWrapFactory.External = wrap;
            amazon.lib.WebSocketWrap.WebSocketWrapFactory.External = socket;
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = consolidated;
            Frames(30);
        }

        public void Frames(int count)
        {
            // the engine's frames run on its main thread, the one its UI context names (the thread that waits on the
            // main-thread queue moves it, WorkersQueueWorkerJoin): whichever thread this test runs on is that thread now
            if (vim.AppOp.AsyncUtil.SynchronizationContextManagedThreadId != System.Threading.Thread.CurrentThread.ManagedThreadId)
                vim.AppOp.AsyncUtil.SynchronizationContextUI = vim.AppOp.AsyncUtil.SynchronizationContextUI;
            for (int i = 0; i < count; i++)
                EngineLoop.Tick(1f / 30);
        }
    }

    // The "Viewer" collection's tests share this process and its started viewer. A test leaves what it changed as it
    // found it: the project it loaded closed (LoadedProject.ResetIfLoaded), the user signed out, the core's HostApp,
    // request factories and flags (GlobalConfig, StartupSettings) set back. The core's main-thread queue
    // (vim.WorkersQueue) is the viewer's frames' alone (EngineLoop.Tick, NetworkControl.Update): a test of any collection
    // that runs it on a thread of its own stops that thread before it ends, or the viewer's main-thread work
    // (connection checks, a project's document events) runs there, off the frames and amid a test.
    [CollectionDefinition("Viewer", DisableParallelization = true)]
    public class ViewerCollection : ICollectionFixture<StartedViewer> { }

    [Collection("Viewer")]
    public class ViewerStartTests
    {
        readonly StartedViewer viewer;
        public ViewerStartTests(StartedViewer viewer) => this.viewer = viewer;

        internal static readonly string Host = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../examples/ViewerHost/bin/Debug/net48/ViewerHost.exe"));

        static string RunHost(params string[] options) => RunBuild(Host, options);

        internal static string RunBuild(string exe, params string[] options)
        {
            Assert.True(File.Exists(exe), exe);
            var psi = new ProcessStartInfo("mono", $"\"{exe}\" {string.Join(" ", options)}")
            {
                WorkingDirectory = Path.GetDirectoryName(exe),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(180000));
            Assert.Equal(0, p.ExitCode);
            return output + err.Result;
        }

        [Fact]
        public void The_host_starts_the_viewer_with_its_options_in_the_startup_settings_and_a_missing_project_is_reported()
        {
            // the consolidated build takes its project from viewer.config, not the command line; the example's
            // StreamingAssets hold no project: the open reports it as the code does (its database is not found) and
            // the viewer goes on to the end of its frames
            var output = RunHost("fileToOpenUrl=/tmp/project.vim", "navigationMode=revit", "uiScale=2");
            Assert.Matches("ProjectToOpen: file://.*/StreamingAssets/Project\\.vimproj", output);
            Assert.Contains("NavigationMode: Revit", output);
            Assert.Contains("UIScale: 2", output);
            Assert.Contains("receive message for user: 'Error: NetError'", output);
            Assert.Contains("Project: none (NotLoaded)", output);
            // the spell checker's languages are shipped with it (StreamingAssets/spell.checker.config)
            Assert.DoesNotContain("spell.checker.config", output);
            // every call of the start into a native stand-in has its entry (the PDF renderer's fonts)
            Assert.DoesNotContain("EntryPointNotFoundException", output);
        }

        // the window-size fixer (ResolutionFixer): one windowed size asked until its attempts are spent, then a new size is applied
        [Fact]
        public void After_one_window_size_is_asked_until_its_attempts_are_spent_a_new_size_is_applied()
        {
            var go = new GameObject("ResolutionFixer");
            go.SetActive(false);
            var fixer = go.AddComponent<viewer::ResolutionFixer>();
            var change = typeof(viewer::ResolutionFixer).GetMethod("ChangeResolution", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                null, new[] { typeof(int), typeof(int), typeof(FullScreenMode) }, null);
            bool Change(int w, int h) => (bool)change.Invoke(fixer, new object[] { w, h, FullScreenMode.Windowed });
            var (width, height, mode) = (Screen.width, Screen.height, Screen.fullScreenMode);
            try
            {
                Assert.True(Change(1280, 960) && Change(1280, 960) && Change(1280, 960));
                Assert.False(Change(1280, 960));
                Assert.True(Change(1400, 1000));
                Assert.Equal((1400, 1000), (Screen.width, Screen.height));
            }
            finally
            {
                Screen.SetResolution(width, height, mode);
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        [Fact]
        public void A_bad_option_is_logged_and_the_others_still_apply()
        {
            // an unknown navigation mode is logged (Enum.Parse throws) and leaves the setting as it was; an
            // unparsable uiScale falls back to 1
            var output = RunHost("navigationMode=Sideways", "uiScale=big");
            Assert.Contains("Requested value 'Sideways' was not found", output);
            Assert.DoesNotContain("NavigationMode: Sideways", output);
            Assert.Contains("UIScale: 1", output);
        }

        [Fact]
        public void The_consolidated_builds_project_opens_from_the_start_its_objects_in_the_scene_and_a_ray_picks_one()
        {
            // the example's build with the project written through 002 (ViewerProject) kept beside it as the export
            // keeps it (Beldelin_Data/StreamingAssets/Project), its viewer.config naming ${CachePath}/Project.vimproj
            using var prj = ViewerProject.Write();
            // two issues kept in its store as the viewer stores a user's (Markers2: Marker.api.Add)
            ViewerProject.WithIssueStore(prj, () =>
            {
                foreach (var (title, priority) in new[] { ("Leak", vim.Marker.PriorityEnum.Major), ("Crack", vim.Marker.PriorityEnum.None) })
                    vim.Marker.api.Add(new vim.Marker(new vim.Marker.NewArgs { title = title, reporter = vim.UserInfo.CurrentUserEMail }) { Priority = priority });
            });
            var path = prj.Project.GetProjectReference().FilePath;
            var build = Path.Combine(Path.GetTempPath(), "viewer_build_" + Guid.NewGuid().ToString("N"));
            try
            {
                Copy(Path.GetDirectoryName(Host), build);
                Copy(Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path)), Path.Combine(build, "Beldelin_Data", "StreamingAssets", "Project"));
                var output = RunBuild(Path.Combine(build, "ViewerHost.exe"));
                // opened and its 3D scene loaded: its two objects, their bounds, and the Wall first along them
                Assert.Contains("Project: Importers (Loaded)", output);
                Assert.Contains("Objects: 2 (Wall, Slab)", output);
                Assert.Contains("Bounds: (0.00, 0.00, 0.00) - (3.00, 1.00, 1.00)", output);
                Assert.Contains("Picked from (-1.00, 0.50, 0.50) along x: Wall", output);
                // Its issue list's rows are built, each with its priority (the scene's data holder has them)
                Assert.Matches(@"Issues: (Leak \(Major\), Crack \(None\)|Crack \(None\), Leak \(Major\))\r?\n", output);
                // The start and the frames log no exception (only the threads the viewer leaves
                // running are aborted as the process ends, after them)
                Assert.DoesNotMatch("(?<!ThreadAbort)Exception", output);
            }
            finally { try { Directory.Delete(build, true); } catch (IOException) { } }
        }

        internal static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from))
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        [Fact]
        public void The_start_creates_the_app_singletons()
        {
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<viewer::EntryPoint>());
            Assert.True(V.LSingleton<viewer::ui.screens.SceneScreenLogic>.IsInstantiated());
            Assert.True(V.LSingleton<viewer::input2.Input2>.IsInstantiated());
            Assert.True(V.LSingleton<viewer::section.SectionCutManager>.IsInstantiated());
            Assert.True(V.LSingleton<viewer::cde.Gallery>.IsInstantiated());
            Assert.True(V.LSingleton<viewer::embedded_viewer.Controller>.IsInstantiated());
            Assert.True(V.LSingleton<viewer::UserPropertiesManager>.IsInstantiated());
            Assert.True(V.LSingleton<viewer::Properties.PropertiesController>.IsInstantiated());
            Assert.True(V.LSingleton<viewer::V50.UndoRedo3D>.IsInstantiated());
            Assert.True(V.LSingleton<viewer::integration.IntegrationListScreenLogic>.IsInstantiated());
            Assert.True(V.LSingleton<viewer::ui.screens.LoginScreen.Controller>.IsInstantiated());
            Assert.True(V.LSingleton<viewer::login.DeviceLimitScreen.Controller>.IsInstantiated());
            Assert.True(V.LSingleton<viewer::ClashDetection.ClashDetectionWindowController>.IsInstantiated());
            Assert.True(V.Singleton<viewer::ApplicationQuitter>.IsInstantiated());
            // the last one Initializer.Start creates, and the shared singletons EntryPoint hands to the core
            Assert.True(V.LSingleton<viewer::ui.screens.SceneAndScheduler.LoadUnloadComponent>.IsInstantiated());
            Assert.NotNull(V.SingletonShared<viewer::IRuntimePropertiesShared>.Instance);
            Assert.NotNull(V.SingletonShared<viewer::IMessageBoxPopup>.Instance);
            Assert.NotNull(V.SingletonShared<viewer::ClashDetection.IClashTestsManager>.Instance);
            viewer.Frames(2);
        }

        /// <summary>An awaited message box (IMessageBoxAsync) that a newer message replaces answers cancelled,
        /// so its caller goes on; the newer one closes with its OK.</summary>
        [Fact]
        public void An_awaited_message_box_that_a_newer_message_replaces_answers_cancelled()
        {
            var box = V.SingletonShared<viewer::IMessageBoxPopup>.Instance;
            var features = viewer::application.logic.FeaturesController.Instance;
            var state = features.CurrentState;
            var first = ((viewer::IMessageBoxAsync)box).ShowInformation("First", "OK");
            for (int i = 0; i < 200 && features.CurrentState != viewer::application.logic.ScreensEnum.MEASSAGE_BOX; i++, System.Threading.Thread.Sleep(5))
                viewer.Frames(1);
            try
            {
                Assert.Equal(viewer::application.logic.ScreensEnum.MEASSAGE_BOX, features.CurrentState);
                box.ShowInformation("Second", "OK", (Action)null);
                for (int i = 0; i < 200 && !first.IsCompleted; i++, System.Threading.Thread.Sleep(5))
                    viewer.Frames(1);
                Assert.True(first.IsCompleted, "the replaced box's caller still waits");
                Assert.Equal(viewer::@async.UserDecisionEnum.USER_DECISION_CANCELED, first.Result);
            }
            finally
            {
                box.ApplyDecision(viewer::@async.UserDecisionEnum.USER_DECISION_1);
                viewer.Frames(2);
            }
            Assert.Equal(state, features.CurrentState);
        }

        /// <summary>A message box awaited as the isolate dialog awaits it (ShowMessageBoxStrategy) answers cancelled when
        /// the project closes under it; its button pressed after that closes it with no error.</summary>
        [Fact]
        public void A_button_of_an_awaited_message_box_the_projects_close_cancelled_closes_it_with_no_error()
        {
            var box = V.SingletonShared<viewer::IMessageBoxPopup>.Instance;
            using var prj = ViewerProject.Write();
            System.Threading.Tasks.Task<viewer::UserDialogResultEnum> shown;
            try
            {
                var res = ViewerProject.OpenFully(viewer, prj.Project.GetProjectReference().FilePath);
                Assert.True(res.IsOk, res.ToString());
                shown = new viewer::ShowMessageBoxStrategy(box).ShowDialog("Isolate",
                    new viewer::Styles.MessageBoxContext { Button1 = new viewer::Styles.MessageBoxButton("Combine") });
                Assert.False(shown.IsCompleted);
            }
            finally
            {
                ViewerProject.CloseFully(viewer);
            }
            for (int i = 0; i < 200 && !shown.IsCompleted; i++, System.Threading.Thread.Sleep(5))
                viewer.Frames(1);
            Assert.Equal(viewer::UserDialogResultEnum.Cancel, shown.Result);
            box.ApplyDecision(viewer::@async.UserDecisionEnum.USER_DECISION_1);
            viewer.Frames(2);
        }
    }
}
