// Screens the started viewer reaches by a screen state, each shown by its own behaviour, which the
// start's scene holds, on the 3D scene of a project opened on it: the preferences, from the top toolbar's preferences
// button (one page shown; Escape leaves them), and the track recorder, from Alt+T (its window shown and connected to the
// track's presenter, its record button refused in the consolidated build; its exit button leaves it). The project
// settings' optimization tab's model: an apply whose save fails is not reported done and its edits stay unapplied.
extern alias viewer;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Screens = viewer::application.logic.FeaturesController;
using ScreensEnum = viewer::application.logic.ScreensEnum;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class StateScreensTests
    {
        readonly StartedViewer viewer;
        public StateScreensTests(StartedViewer viewer) => this.viewer = viewer;

        static T Part<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);

        /// <summary>Each key held for one of the start's frames.</summary>
        void Press(params KeyCode[] keys)
        {
            foreach (var key in keys)
                Input.SetKey(key, true);
            viewer.Frames(1);
            foreach (var key in keys)
                Input.SetKey(key, false);
            viewer.Frames(1);
        }

        /// <summary>Runs the steps on the 3D scene of a project opened on the started viewer (a user who has chosen a navigation
        /// mode before); the exceptions they log (the open's are ProjectOpenTests'). The project closed, the screen and the screens to go back to set back as
        /// they were.</summary>
        List<string> OnTheScene(System.Action steps)
        {
            using var prj = ViewerProject.Write();
            var settings = viewer::SettingsServiceBase.Instance.CurrentSettings;
            var chooser = settings.ShowNavigationModeOn3D;
            settings.ShowNavigationModeOn3D = false;
            var screens = Screens.Instance;
            var history = Part<Stack<ScreensEnum>>(screens, "history");
            var was = (screens.CurrentState, history.ToArray());
            var errors = new List<string>();
            Application.LogCallback log = (message, stack, type) => { if (type == LogType.Exception || message.Contains("Exception")) errors.Add(message); };
            try
            {
                Assert.True(ViewerProject.OpenFully(viewer, prj.Project.GetProjectReference().FilePath).IsOk);
                screens.CurrentState = ScreensEnum.SCENE_SCREEN;
                viewer.Frames(2);
                Application.logMessageReceived += log;
                steps();
            }
            finally
            {
                Application.logMessageReceived -= log;
                settings.ShowNavigationModeOn3D = chooser;
                ViewerProject.CloseFully(viewer);
                if (was.Item1 == ScreensEnum.TASK_PROGRESS_SCREEN)
                    Assert.True(ViewerProject.Run(viewer, () => viewer::aux.SingletonShared<viewer::IPlatformSpecific>.Instance.OpenProgressStateAsync(nameof(StateScreensTests))));
                else
                    typeof(Screens).GetProperty("CurrentStateWithoutBackup", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(screens, was.Item1);
                history.Clear();
                foreach (var s in Enumerable.Reverse(was.Item2))
                    history.Push(s);
            }
            return errors;
        }

        [Fact]
        public void The_preferences_button_shows_the_preferences_with_a_page_and_Escape_leaves_them()
        {
            var errors = OnTheScene(() =>
            {
                var screens = Screens.Instance;
                Part<viewer::ui.common.Area>(Object.FindObjectOfType<viewer::SuperTopToolbar>(), "preferences").FireOnClick();
                viewer.Frames(2);
                var preferences = Object.FindObjectOfType<viewer::ui7.preferences.PreferencesController7>();
                Assert.Equal(ScreensEnum.SETTINGS_SCREEN, screens.CurrentState);
                Assert.True(Part<Canvas>(preferences, "canvas").enabled);
                // one tab on, its page shown
                Assert.Single(Part<viewer::ui7.preferences.PreferencesTabView7[]>(preferences, "tabs"), t => t.toggle.IsToggled);
                Assert.Contains(Object.FindObjectsOfType<viewer::ui7.preferences.PreferencesScreen7Base>(), page => page.IsVisible);
                Press(KeyCode.Escape);
                Assert.Equal(ScreensEnum.SCENE_SCREEN, screens.CurrentState);
                Assert.False(Part<Canvas>(preferences, "canvas").enabled);
            });
            Assert.Empty(errors);
        }

        [Fact]
        public void Alt_T_on_the_3D_scene_shows_the_track_recorder_with_recording_refused_and_its_exit_leaves_it()
        {
            var errors = OnTheScene(() =>
            {
                var screens = Screens.Instance;
                Press(KeyCode.LeftAlt, KeyCode.T);
                var recorder = viewer::aux.Singleton<viewer::TrackingViewRecorderImpl2>.Instance;
                Assert.Equal(ScreensEnum.TRACK_RECORDER_SCREEN, screens.CurrentState);
                Assert.True(recorder.Visible);
                Assert.True(recorder.GetComponent<iGUI.iGUIElement>().enabled);
                // the track's presenter records through it
                var presenter = viewer::aux.Singleton<viewer::TrackingPresenter>.Instance;
                Assert.Same(recorder, Part<object>(presenter, "recorder"));
                // recording a track is refused in the consolidated build
                Assert.False(Part<viewer::ui.common.ToggleButton>(recorder, "recordElement").Active);
                recorder.exitButton.FireOnClick();
                viewer.Frames(2);
                Assert.Equal(ScreensEnum.SCENE_SCREEN, screens.CurrentState);
                Assert.False(recorder.Visible);
                Assert.Null(Part<object>(presenter, "recorder"));
            });
            Assert.Empty(errors);
        }

        [Fact]
        public void An_optimization_apply_whose_save_fails_is_not_reported_done_and_keeps_its_edits()
        {
            OnTheScene(() =>
            {
                var project = viewer::LoadedProject.Instance;
                var model = viewer::project.settings.ProjectOptimizationModel.Instance;
                // stored settings whose texture section another writer left empty
                Assert.True(project.Prj5_UpdateEditorSceneSettings(new ralveto.JsonSerializable.EditorSettings()));
                System.IO.File.WriteAllText(project.GetContent(ralveto.db.ContentType.e_settings).FullLocalPathByIndex(0), "{\"lm_settings\":null}");
                model.ShouldTexturesArePurged = true;
                var applied = model.ApplyChanges();
                Assert.NotEqual(amazon.lib.Result.OK, applied.Result.res);
                Assert.True(model.IsChanged);
                model.Revert();
            });
        }
    }
}
