// Example host for the viewer: Unity's part only. It creates the scene's main camera and the root GameObject with the
// viewer's startup settings manager, EntryPoint and Initializer (AddComponent runs Awake), then runs frames (Start, then
// Update and LateUpdate each frame). The viewer reads its options from this process's command line:
//   mono ViewerHost.exe fileToOpenUrl=/path/project navigationMode=Revit uiScale=2
using System;
using UnityEngine;

namespace ViewerHost
{
    public static class Program
    {
        const int Frames = 30;

        public static int Main(string[] args)
        {
            // the scene: its 3D camera, then the root holding the viewer's entry point
            var camera = new GameObject("MainCamera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            // the player's streaming assets beside it (its startup settings: StreamingAssets/viewer.config)
            Application.streamingAssetsPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StreamingAssets");
            var root = new GameObject("Root");
            root.AddComponent<config.StartupSettingsManager>();
            root.AddComponent<EntryPoint>();
            root.AddComponent<Initializer>();
            for (int i = 0; i < Frames; i++)
                EngineLoop.Tick(1f / 30);

            Console.WriteLine($"ProjectToOpen: {config.StartupSettings.ProjectToOpen}");
            Console.WriteLine($"NavigationMode: {config.StartupSettings.NavigationMode}");
            Console.WriteLine($"UIScale: {config.StartupSettings.UIScale}");
            return 0;
        }
    }
}
