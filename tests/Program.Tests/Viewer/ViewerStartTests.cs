// Issue 17, job 1: the viewer's start. examples/ViewerHost does the engine's part (the scene's camera, the root
// with EntryPoint and Initializer, the frames); the options are read from its command line by
// EntryPoint.AnalizeSpecificStartupSettings. In this process, StartedViewer does the same engine part once for every
// test of the "Viewer" collection.
extern alias viewer;
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;
using V = viewer::aux;

namespace Program.Tests.Viewer
{
    /// <summary>The viewer started in this process as examples/ViewerHost starts it (no options), once.</summary>
    public sealed class StartedViewer : IDisposable
    {
        static readonly Lazy<StartedViewer> started = new Lazy<StartedViewer>(() => new StartedViewer(0));
        /// <summary>The started viewer, for tests of other collections too.</summary>
        public static StartedViewer Instance => started.Value;

        public StartedViewer() => _ = Instance;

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
            // the scene's camera rig: the navigation pivot, its head, the 3D camera under it
            var pivot = new GameObject("CameraPivot");
            var head = new GameObject("CameraHead");
            head.transform.SetParent(pivot.transform, false);
            var camera = new GameObject("MainCamera") { tag = "MainCamera" };
            camera.transform.SetParent(head.transform, false);
            camera.AddComponent<Camera>();
            // the build's resources: the sky's source faces
            var skybox = new Material(Shader.Find("Skybox/6 Sided"));
            foreach (var face in new[] { "_FrontTex", "_BackTex", "_LeftTex", "_RightTex", "_UpTex", "_DownTex" })
                skybox.SetTexture(face, new Texture2D(4, 4) { name = face });
            Resources.Register("InitialSkybox", skybox);
            var root = new GameObject("Root");
            root.AddComponent<viewer::EntryPoint>();
            root.AddComponent<viewer::Initializer>();
            pivot.AddComponent<viewer::AdvancedCamera>();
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

        static string RunHost(params string[] options)
        {
            var exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../examples/ViewerHost/bin/Debug/net48/ViewerHost.exe"));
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
        public void The_host_starts_the_viewer_with_its_options_in_the_startup_settings()
        {
            var output = RunHost("fileToOpenUrl=/tmp/project.vim", "navigationMode=revit", "uiScale=2");
            Assert.Contains("ProjectToOpen: /tmp/project.vim", output);
            Assert.Contains("NavigationMode: Revit", output);
            Assert.Contains("UIScale: 2", output);
        }

        [Fact]
        public void A_bad_option_is_logged_and_the_others_still_apply()
        {
            // an unknown navigation mode is logged (Enum.Parse throws) and leaves the setting as it was; an
            // unparsable uiScale falls back to 1
            var output = RunHost("navigationMode=Sideways", "uiScale=big", "fileToOpenUrl=/tmp/other.vim");
            Assert.Contains("Requested value 'Sideways' was not found", output);
            Assert.DoesNotContain("NavigationMode: Sideways", output);
            Assert.Contains("UIScale: 1", output);
            Assert.Contains("ProjectToOpen: /tmp/other.vim", output);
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
    }
}
