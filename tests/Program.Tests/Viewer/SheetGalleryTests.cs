// The started viewer's sheets on a fully opened project of boxes with two PDF sheets, A101 (842 x 595
// points) and A102 (595 x 842), added as SheetRenderTests adds them: the top toolbar's 2D button shows the scene's sheet
// gallery; its Plans folder and then A101 clicked, A101 opens in the sheet screen's own view (its presenter's vector
// view) at its size; the screen's Next button goes to A102; its measure button opens the measure tool, whose toolbar
// shows its mode buttons (the default mode's on).
// The info panel's tag removal (CanRemoveTags) follows the tag rights it is given as they change.
extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;
using Screens = viewer::application.logic.ScreensEnum;
using Mode = viewer::eMeasurementsMode;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class SheetGalleryTests
    {
        readonly StartedViewer viewer;
        public SheetGalleryTests(StartedViewer viewer) => this.viewer = viewer;

        static T Part<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        /// <summary>Runs the viewer's frames (the renderer's answers come back in them) until the condition holds.</summary>
        void Until(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
            {
                viewer.Frames(1);
                Thread.Sleep(10);
            }
            Assert.True(condition(), "the viewer did not answer");
        }

        /// <summary>The rows the gallery's table shows.</summary>
        static viewer::documents.v2.DocumentNodeView[] Rows() => UnityEngine.Object.FindObjectsOfType<viewer::documents.v2.DocumentNodeView>();

        /// <summary>A row's title clicked, as the user opens a folder or a sheet.</summary>
        static void Open(string row) => Part<UnityEngine.UI.Button>(Rows().Single(r => r.NameField.Caption == row).NameField, "titleClickArea").onClick.Invoke();

        [Fact]
        public void Removing_tags_follows_the_tag_rights_given_and_taken_after_it_is_made()
        {
            var rights = new viewer::EventedProperty<bool>(false);
            var canRemove = new viewer::documents.v2.infoPanel.CanRemoveTags(rights, true);
            Assert.False(canRemove.Value);

            rights.Value = true;
            Assert.True(canRemove.Value);
            rights.Value = false;
            Assert.False(canRemove.Value);
        }

        [Fact]
        public void The_2D_button_shows_the_gallery_a_sheet_opens_from_it_in_the_sheet_screens_view_next_goes_to_the_other_and_the_measure_tool_shows_its_modes()
        {
            using var prj = ViewerProject.Write();
            var sheets = ViewerProject.AddSheets(prj.Project.GetProjectReference().FilePath, ("A101", 842, 595), ("A102", 595, 842));
            // a user who has chosen a navigation mode before (the chooser: NavigationModeTests)
            var settings = viewer::SettingsServiceBase.Instance.CurrentSettings;
            var chooser = settings.ShowNavigationModeOn3D;
            settings.ShowNavigationModeOn3D = false;
            // the screen and the screens to go back to, left as found
            var screens = viewer::application.logic.FeaturesController.Instance;
            var history = Part<Stack<Screens>>(screens, "history");
            var screensWas = (screens.CurrentState, history.ToArray());
            var errors = new List<string>();
            Application.LogCallback log = (message, stack, type) => { if (type == LogType.Exception || message.Contains("Exception")) errors.Add(message); };
            Application.logMessageReceived += log;
            try
            {
                Assert.True(ViewerProject.OpenFully(viewer, prj.Project.GetProjectReference().FilePath).IsOk);
                viewer.Frames(2);
                Part<viewer::ui.common.Element>(UnityEngine.Object.FindObjectOfType<viewer::SuperTopToolbar>(), "mode2d").FireOnClick();
                viewer.Frames(2);
                Assert.Equal(Screens.SHEETS_GALLERY_SCREEN, screens.CurrentState);
                Assert.True(UnityEngine.Object.FindObjectOfType<viewer::documents.v2.DocumentsGallery2>().IsVisible);
                Open("Plans");
                viewer.Frames(2);
                Assert.Equal(new[] { "A101", "A102" }, Rows().Select(r => r.NameField.Caption).OrderBy(n => n));

                // A101 in the sheet screen's own view, at its size; Next: A102
                Open("A101");
                var screen = viewer::aux.Singleton<viewer::SheetFullViewScreen>.Instance;
                var view = Part<viewer::AnySheetPresenterUI>(screen, "presenterView").pdvfView;
                Until(() => screen.IsLoaded);
                Assert.Equal(Screens.SHEET_FULLVIEW_SCREEN, screens.CurrentState);
                Assert.Same(view, screen.GetView());
                Assert.Equal(new Vector2(842, 595), view.SheetExtents);
                screen.ButtonNext.onClick.Invoke();
                Until(() => view.SheetExtents == new Vector2(595, 842));
                Assert.Equal(sheets["A102"], viewer::SheetFullscreenLogic.Instance.SheetDocument.UUID);

                // the measure tool: its toolbar's mode buttons, shown, the default mode's on
                screen.ButtonMeasurements2D.onClick.Invoke();
                viewer.Frames(2);
                Assert.True(screen.sheetMeasurement.IsActive);
                var buttons = Part<viewer::Measurements2D.ModesToolbar.ModeButton[]>(Part<viewer::Measurements2D.ModesToolbar>(screen.sheetMeasurement, "modesToolbar"), "buttons");
                Assert.Equal(new[] { Mode.DEFAULT, Mode.RULER, Mode.AREA, Mode.POLYLINE, Mode.ANGLE, Mode.CALIBRATION }, buttons.Select(b => b.Type).ToArray());
                Assert.All(buttons, b => Assert.True(b.Toggle.gameObject.activeInHierarchy));
                Assert.Equal(new[] { Mode.DEFAULT }, buttons.Where(b => b.Toggle.IsOn.Value).Select(b => b.Type).ToArray());
                Assert.Empty(errors);
            }
            finally
            {
                Application.logMessageReceived -= log;
                settings.ShowNavigationModeOn3D = chooser;
                ViewerProject.CloseFully(viewer);
                if (screensWas.Item1 == Screens.TASK_PROGRESS_SCREEN)
                    Assert.True(ViewerProject.Run(viewer, () => viewer::aux.SingletonShared<viewer::IPlatformSpecific>.Instance.OpenProgressStateAsync("SheetGalleryTests")));
                else
                    typeof(viewer::application.logic.FeaturesController).GetProperty("CurrentStateWithoutBackup", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(screens, screensWas.Item1);
                history.Clear();
                foreach (var s in Enumerable.Reverse(screensWas.Item2))
                    history.Push(s);
            }
        }
    }
}
