// The started viewer's issue tracker on a fully opened project with two issues, one with a camera: the top
// toolbar's issue tracker button opens it with an issue selected; on the issue with a camera, the modes toolbar's 3D
// toggle flies the camera to the issue's view in the 3D mode, and its image toggle gives the image mode back.
extern alias viewer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Mode = viewer::ui.screens.eToggleIssueMode;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class IssueTrackerModesTests
    {
        readonly StartedViewer viewer;
        public IssueTrackerModesTests(StartedViewer viewer) => this.viewer = viewer;

        internal static T Part<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        internal static UnityEngine.EventSystems.PointerEventData LeftClick => new UnityEngine.EventSystems.PointerEventData(null) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left };

        internal static void Click(Component toggle) => Part<UnityEngine.UI.Button>(toggle, "button").OnPointerClick(LeftClick);

        [Fact]
        public void The_toolbar_button_opens_the_tracker_and_its_3D_and_image_toggles_switch_an_issues_view()
        {
            using var prj = ViewerProject.Write();
            // two issues kept in its store as the viewer stores a user's: Leak with a camera 8 units in front of the model
            ViewerProject.WithIssueStore(prj, () =>
            {
                var camera = new vim.Marker.CameraTransform(vim.Marker.CameraTransform.CameraType.Perspective,
                    new vim.Vector3(0, 0, -8), new vim.Vector3(0, 0, 1), new vim.Vector3(0, 1, 0), 60, 3);
                vim.Marker.api.Add(new vim.Marker(new vim.Marker.NewArgs { title = "Leak", reporter = vim.UserInfo.CurrentUserEMail, camera = camera }));
                vim.Marker.api.Add(new vim.Marker(new vim.Marker.NewArgs { title = "Crack", reporter = vim.UserInfo.CurrentUserEMail }));
            });
            // a user who has chosen a navigation mode before (the chooser: NavigationModeTests)
            var settings = viewer::SettingsServiceBase.Instance.CurrentSettings;
            // what the test leaves as it found it: the camera on its rig (pivot, head), the screen and the screens to go back to
            var camera = Camera.main.transform;
            var (placeOnRig, cameraWas) = (camera.localPosition, ViewerProject.CameraRig());
            var screens = viewer::application.logic.FeaturesController.Instance;
            var history = Part<Stack<viewer::application.logic.ScreensEnum>>(screens, "history");
            var screensWas = (screens.CurrentState, history.ToArray());
            var chooser = settings.ShowNavigationModeOn3D;
            settings.ShowNavigationModeOn3D = false;
            var errors = new List<string>();
            Application.LogCallback log = (message, stack, type) => { if (type == LogType.Exception || message.Contains("Exception")) errors.Add(message); };
            Application.logMessageReceived += log;
            try
            {
                Assert.True(ViewerProject.OpenFully(viewer, prj.Project.GetProjectReference().FilePath).IsOk);
                viewer.Frames(2);
                var bar = UnityEngine.Object.FindObjectOfType<viewer::SuperTopToolbar>();
                Part<viewer::ui.common.Element>(bar, "modeIssueTracker").FireOnClick();
                viewer.Frames(2);
                var tracker = viewer::IssueTrackerScreen.Instance;
                var list = viewer::IssueTrackerScreen.markersList;
                Assert.True(tracker.Visible);
                Assert.NotNull(list.selectedIssue);

                // the issue with a camera clicked in the list; its 3D toggle, then its image toggle
                var modes = viewer::ToggleIssueModes.Instance;
                var leak = viewer::Markers2.Instance.issues.Single(i => i.data.Title == "Leak");
                var row = list.MarkersList.Single(e => e.markerComponent == leak);
                Part<viewer::DoubleClickButton>(Part<object>(row, "view"), "clickArea").OnPointerClick(LeftClick);
                viewer.Frames(2);
                Click(Part<viewer::ui6.ToggleButton6>(modes, "toggle3D"));
                viewer.Frames(30);
                Assert.Equal(Mode.Mode3D, modes.current);
                Assert.True(Vector3.Distance(new Vector3(0, 0, -8), camera.position) < 1e-3f, camera.position.ToString());
                Assert.True(Vector3.Angle(Vector3.forward, camera.forward) < 0.01f, camera.forward.ToString());
                // Flown on its rig, the camera's place under its head kept
                Assert.True(Vector3.Distance(placeOnRig, camera.localPosition) < 1e-4f, camera.localPosition.ToString());
                Click(Part<viewer::ui6.ToggleButton6>(modes, "toggleImg"));
                viewer.Frames(2);
                Assert.Equal(Mode.image, modes.current);
                Assert.Empty(errors);
            }
            finally
            {
                Application.logMessageReceived -= log;
                settings.ShowNavigationModeOn3D = chooser;
                // the tracker closed as its close button closes it
                viewer::IssueTrackerScreen.Instance.CallCloseOnHandler();
                viewer.Frames(1);
                ViewerProject.CloseFully(viewer);
                cameraWas();
                if (screensWas.Item1 == viewer::application.logic.ScreensEnum.TASK_PROGRESS_SCREEN)
                    Assert.True(ViewerProject.Run(viewer, () => viewer::aux.SingletonShared<viewer::IPlatformSpecific>.Instance.OpenProgressStateAsync("IssueTrackerModesTests")));
                else
                    typeof(viewer::application.logic.FeaturesController).GetProperty("CurrentStateWithoutBackup", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(screens, screensWas.Item1);
                history.Clear();
                foreach (var s in Enumerable.Reverse(screensWas.Item2))
                    history.Push(s);
            }
        }
    }
}
