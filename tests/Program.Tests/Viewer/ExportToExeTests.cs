// A project exported as a standalone viewer, on the started viewer ("Viewer" collection): the opened
// project (ViewerProject.Write: Wall and Slab) exported through the export's dialog (ProjectHelperShared.ShowExportToExeDialog:
// the folder the process is given, the title, ".zip"), as ProjectOpener.Dublicate runs it: a copy of the project, then
// RevisionControl.ExportToEXE over the viewer's build the registry names (Viewer Location: the example's build) and the
// service's LocationBin (the Visual C++ runtime's three files, which Mono's build does not load: empty files stand in).
// The zip, unpacked and run as the example is run (ViewerStartTests), opens the project kept in it.
extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class ExportToExeTests
    {
        const string ViewerKey = @"Software\Evvirel SA\Beldelin\Viewer", ServiceKey = @"Software\Evvirel SA\Beldelin\Service";
        readonly StartedViewer viewer;
        public ExportToExeTests(StartedViewer viewer) => this.viewer = viewer;

        [Fact]
        public void The_project_exported_as_a_standalone_viewer_opens_from_its_unpacked_zip()
        {
            var folder = Path.Combine(Path.GetTempPath(), "export_exe_" + Guid.NewGuid().ToString("N"));
            var bin = Path.Combine(folder, "bin");
            Directory.CreateDirectory(bin);
            foreach (var runtime in new[] { "msvcp140.dll", "vcruntime140.dll", "vcruntime140_1.dll" })
                File.WriteAllBytes(Path.Combine(bin, runtime), new byte[0]);
            var location = Registry.CurrentUser.CreateSubKey(ViewerKey).GetValue("Location");
            var locationBin = Registry.CurrentUser.CreateSubKey(ServiceKey).GetValue("LocationBin");
            using var prj = ViewerProject.Write();
            // the screen the test found, with the screens the viewer goes back through (the export ends on the project list)
            var features = viewer::application.logic.FeaturesController.Instance;
            var state = features.CurrentState;
            var history = typeof(viewer::application.logic.FeaturesController).GetField("history", BindingFlags.NonPublic | BindingFlags.Instance);
            var screens = ((Stack<viewer::application.logic.ScreensEnum>)history.GetValue(features)).Reverse().ToList();
            try
            {
                var opened = ViewerProject.OpenFully(viewer, prj.Project.GetProjectReference().FilePath);
                Assert.True(opened.IsOk, opened.ToString());
                using (var key = Registry.CurrentUser.CreateSubKey(ViewerKey)) key.SetValue("Location", ViewerStartTests.Host);
                using (var key = Registry.CurrentUser.CreateSubKey(ServiceKey)) key.SetValue("LocationBin", bin);
                Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_SAVE_FOLDER", folder);
                var zip = Path.Combine(folder, "Importers.zip");
                // the export copies the project (the loaded one is closed), writes the zip and leaves its progress screen
                // for the project list
                ViewerProject.Run(viewer, async () =>
                {
                    viewer::aux.ProjectHelperShared.ShowExportToExeDialog();
                    while (!Zipped(zip) || features.CurrentState == viewer::application.logic.ScreensEnum.TASK_PROGRESS_SCREEN)
                        await Task.Delay(100);
                    return true;
                }, 150);
                var build = Path.Combine(folder, "build");
                ZipFile.ExtractToDirectory(zip, build);
                Assert.True(File.Exists(Path.Combine(build, "vcruntime140.dll")));
                var output = ViewerStartTests.RunBuild(Path.Combine(build, "ViewerHost.exe"));
                Assert.Contains("Project: Importers (Loaded)", output);
                Assert.Contains("Objects: 2 (Wall, Slab)", output);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_SAVE_FOLDER", null);
                using (var key = Registry.CurrentUser.CreateSubKey(ViewerKey)) if (location == null) key.DeleteValue("Location", false); else key.SetValue("Location", location);
                using (var key = Registry.CurrentUser.CreateSubKey(ServiceKey)) if (locationBin == null) key.DeleteValue("LocationBin", false); else key.SetValue("LocationBin", locationBin);
                ViewerProject.CloseFully(viewer);
                if (state == viewer::application.logic.ScreensEnum.TASK_PROGRESS_SCREEN) // with its operation's presenter
                    ViewerProject.Run(viewer, () => viewer::aux.SingletonShared<viewer::IPlatformSpecific>.Instance.OpenProgressStateAsync("ExportToEXE"));
                typeof(viewer::application.logic.FeaturesController).GetProperty("CurrentStateWithoutBackup", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(features, state);
                history.SetValue(features, new Stack<viewer::application.logic.ScreensEnum>(screens));
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }

        static bool Zipped(string zip)
        {
            try { using (ZipFile.OpenRead(zip)) return true; }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException) { return false; }
        }
    }
}
