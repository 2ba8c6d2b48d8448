// The navigation-mode chooser on the started viewer, shown as the scene's load ends on the
// scene screen (Scene3DHelper.LoadTheSceneIfNotLoadedAsync: NavigationModeScreenController.ShowIfNeededAsync) while no
// mode has been chosen yet, and left by its keys as the engine reads them in its frames: Down picks the next mode (its
// buttons' order: hybrid, the default, then game), Return clicks its Next button, which saves the mode picked.
// In that mode, the keys move the camera through the start's camera rig.
extern alias viewer;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;
using V = viewer::aux;
using Screens = viewer::application.logic.FeaturesController;
using ScreensEnum = viewer::application.logic.ScreensEnum;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class NavigationModeTests
    {
        readonly StartedViewer viewer;
        public NavigationModeTests(StartedViewer viewer) => this.viewer = viewer;

        [Fact]
        public void On_a_fresh_start_the_chooser_shows_and_Down_then_Return_leave_it_with_the_mode_picked_saved()
        {
            var settings = viewer::SettingsServiceBase.Instance.CurrentSettings;
            var (mode, screen) = (settings.NavigationMode, Screens.Instance.CurrentState);
            var history = (Stack<ScreensEnum>)typeof(Screens).GetField("history", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Screens.Instance);
            var screens = history.ToArray();
            Assert.True(settings.ShowNavigationModeOn3D);
            try
            {
                Screens.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
                var left = ViewerProject.Run(viewer, async () =>
                {
                    using var cancel = new CancellationTokenSource();
                    var choosing = V.LSingleton<viewer::ViewerData.GUI_5.NavigationMode.NavigationModeScreenController>.Instance.ShowIfNeededAsync(cancel.Token);
                    try
                    {
                        Assert.Equal(ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN, Screens.Instance.CurrentState);
                        // each key pressed for one frame
                        Input.SetKey(KeyCode.DownArrow, true);
                        viewer.Frames(1);
                        Input.SetKey(KeyCode.DownArrow, false);
                        Input.SetKey(KeyCode.Return, true);
                        viewer.Frames(1);
                        Input.SetKey(KeyCode.Return, false);
                        for (int i = 0; i < 5 && !choosing.IsCompleted; i++)
                            await Task.Yield();
                        return choosing.IsCompleted;
                    }
                    finally
                    {
                        // a chooser left open is closed
                        cancel.Cancel();
                        await choosing;
                    }
                });
                Assert.True(left);
                Assert.Equal(ScreensEnum.SCENE_SCREEN, Screens.Instance.CurrentState);
                Assert.Equal(viewer::settings.NavigationModeEnum.Game, settings.NavigationMode);
                Assert.False(settings.ShowNavigationModeOn3D);
            }
            finally
            {
                settings.NavigationMode = mode;
                settings.ShowNavigationModeOn3D = true;
                // the screen the chooser was shown from (the progress screen the open leaves holds an operation) and the
                // screens to go back to, as they were
                if (screen == ScreensEnum.TASK_PROGRESS_SCREEN)
                    Assert.True(ViewerProject.Run(viewer, () => V.SingletonShared<viewer::IPlatformSpecific>.Instance.OpenProgressStateAsync("NavigationModeTests")));
                else
                    typeof(Screens).GetProperty("CurrentStateWithoutBackup", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Screens.Instance, screen);
                history.Clear();
                foreach (var s in Enumerable.Reverse(screens))
                    history.Push(s);
            }
        }

        /// <summary>With a project loaded, on the scene screen, in the mode the chooser's Down then
        /// Return pick (Game), W held over the 3D view moves the camera forward: the start's rig reads the key
        /// (InputmodeSelector's input system), NavigationManager gives the game sub-mode, KeyboardMouseInput hands the move
        /// to AdvancedCamera, which moves the rig; no exception logged.</summary>
        [Fact]
        public void In_the_game_mode_W_held_moves_the_camera_forward()
        {
            using var prj = ViewerProject.Write();
            var settings = viewer::SettingsServiceBase.Instance.CurrentSettings;
            var (mode, screen, pointer) = (settings.NavigationMode, Screens.Instance.CurrentState, Input.mousePosition);
            var history = (Stack<ScreensEnum>)typeof(Screens).GetField("history", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Screens.Instance);
            var screens = history.ToArray();
            var camera = Camera.main.transform;
            var rig = ViewerProject.CameraRig();
            var errors = new List<string>();
            Application.LogCallback log = (message, stack, type) => { if (type == LogType.Exception || message.Contains("Exception")) errors.Add(message); };
            try
            {
                var res = ViewerProject.OpenFully(viewer, prj.Project.GetProjectReference().FilePath);
                Assert.True(res.IsOk, res.ToString());
                Application.logMessageReceived += log;
                settings.NavigationMode = viewer::settings.NavigationModeEnum.Game;
                Screens.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
                Input.mousePosition = new Vector3(Screen.width / 2, Screen.height / 2);
                viewer.Frames(1);
                var (from, forward) = (camera.position, camera.forward);
                Input.SetKey(KeyCode.W, true);
                viewer.Frames(30);
                Input.SetKey(KeyCode.W, false);
                viewer.Frames(1);
                var moved = camera.position - from;
                Assert.True(Vector3.Dot(moved, forward) > 1, moved.ToString());
                Assert.True(Vector3.Cross(moved, forward).magnitude < 1e-3f, $"{moved} along {forward}");
                Assert.Empty(errors);
            }
            finally
            {
                Application.logMessageReceived -= log;
                Input.SetKey(KeyCode.W, false);
                settings.NavigationMode = mode;
                Input.mousePosition = pointer;
                rig();
                ViewerProject.CloseFully(viewer);
                if (screen == ScreensEnum.TASK_PROGRESS_SCREEN)
                    Assert.True(ViewerProject.Run(viewer, () => V.SingletonShared<viewer::IPlatformSpecific>.Instance.OpenProgressStateAsync("NavigationModeTests")));
                else
                    typeof(Screens).GetProperty("CurrentStateWithoutBackup", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Screens.Instance, screen);
                history.Clear();
                foreach (var s in Enumerable.Reverse(screens))
                    history.Push(s);
            }
        }
    }
}
