// Issue 19, job 8 (export and media), on the started viewer ("Viewer" collection) with a local project loaded
// (LoadedLocalProject, SheetsTests.cs):
//  - screenshot: the issue screens' picture (ScreenBaker.CreateScreenShot, at the end of the frame) and the project's
//    preview from the 3D view (ScreenshotMaker.UpdatePreview, as the viewpoints tree's home view sets it), rendered
//    from the scene's main camera (the engine stand-in draws nothing: the pictures have the view's size).
extern alias viewer;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;
using V = viewer::aux;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class ExportMediaTests : IAsyncLifetime
    {
        readonly StartedViewer viewer;
        LoadedLocalProject opened;

        public ExportMediaTests(StartedViewer viewer) => this.viewer = viewer;

        public async Task InitializeAsync() => opened = await LoadedLocalProject.OpenAsync();

        public Task DisposeAsync() => opened.CloseAsync();

        Texture2D Shot(bool makeCameraFullscreen)
        {
            Texture2D shot = null;
            V.Singleton<viewer::ScreenBaker>.Instance.CreateScreenShot(makeCameraFullscreen, t => shot = t);
            for (int i = 0; i < 10 && shot == null; i++)
                viewer.Frames(1);
            Assert.NotNull(shot);
            return shot;
        }

        [Fact]
        public void A_screenshot_of_the_3D_view_is_taken_and_becomes_the_projects_preview()
        {
            var shot = Shot(true);
            Assert.Equal((Screen.width, Screen.height), (shot.width, shot.height));

            var project = opened.Project;
            Assert.True(string.IsNullOrEmpty(project.Prj4_GetTrumbUrlOrFilePath()));
            viewer::ScreenshotMaker.Instance.UpdatePreview();
            var preview = project.Prj4_GetTrumbUrlOrFilePath();
            Assert.True(File.Exists(preview), preview);
            Assert.Equal(shot.EncodeToJPG(), File.ReadAllBytes(preview));
        }

        [Fact]
        public void The_issue_picture_is_the_cameras_area_unless_made_fullscreen()
        {
            var camera = V.UnityHelpersShared.Camera3d;
            var rect = camera.rect;
            try
            {
                camera.rect = new Rect(0.5f, 0, 0.5f, 1); // the 3D view beside a side panel
                var area = Shot(false);
                Assert.Equal(((int)camera.pixelRect.width, (int)camera.pixelRect.height), (area.width, area.height));
                var full = Shot(true);
                Assert.Equal((Screen.width, Screen.height), (full.width, full.height));
                Assert.Equal(new Rect(0.5f, 0, 0.5f, 1), camera.rect);
            }
            finally { camera.rect = rect; }
        }
    }
}
