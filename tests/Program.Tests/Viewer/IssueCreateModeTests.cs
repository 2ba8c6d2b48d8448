// Issue tracker: an issue made through the scene screen's create mode, as the screen drives it
// (SceneScreenLogic.CreateNewIssue: ModeCreateIssue opens the markup editor in its 3D pin mode; the stamp picked in
// the editor's picker, the arrow tool's screenshot and drag, Done: the editor's result handed to CreateIssue_Done and
// stored by Markers2), on a project opened fully with its scene (ViewerProject.OpenFully, two boxes); and the list
// filtered by an issue's location field (the level its pin lies on, taken from the scene as it is stored), as the
// card's location link filters it; pictures attached in the create mode; multiple stamps cancelled midway. (The tracker's filter has
// no rule on user-defined custom fields: the core's five CUSTOM properties have no rule type; its custom type and
// status rules: IssueTrackerTests.)
extern alias viewer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using vim;
using Xunit;
using V = viewer::aux;
using Markers2 = viewer::Markers2;
using Screens = viewer::application.logic.FeaturesController;
using ScreensEnum = viewer::application.logic.ScreensEnum;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class IssueCreateModeTests : IDisposable
    {
        readonly StartedViewer viewer;
        readonly Program.Tests.Importers.ImporterProject prj;
        readonly UnityEngine.Transform[] containers;
        readonly Action cameraWas = ViewerProject.CameraRig();
        readonly (ScreensEnum, ScreensEnum[]) screensWas;
        readonly viewer::ui.screens.eToggleIssueMode toggleWas = viewer::ToggleIssueModes.Instance.current;
        readonly bool pinOnShotWas = viewer::SettingsServiceBase.Instance.CurrentSettings.IsRegularIssuePin3DVisibleOnScreenshot;
        readonly viewer::ui.screens.SceneScreenLogic screen = viewer::ui.screens.SceneScreenLogic.Instance;
        readonly viewer::MarkupEditor editor = V.LSingleton<viewer::MarkupEditor>.Instance;
        readonly viewer::GUICreateIssueMarkup gui = V.Singleton<viewer::GUICreateIssueMarkup>.Instance;

        static T Part<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        static Stack<ScreensEnum> History => Part<Stack<ScreensEnum>>(Screens.Instance, "history");

        public IssueCreateModeTests(StartedViewer viewer)
        {
            this.viewer = viewer;
            screensWas = (Screens.Instance.CurrentState, History.ToArray());
            prj = ViewerProject.Write();
            var res = ViewerProject.OpenFully(viewer, prj.Project.GetProjectReference().FilePath);
            if (!res.IsOk)
            {
                ViewerProject.CloseFully(viewer);
                prj.Dispose();
                Assert.True(res.IsOk, res.ToString());
            }
            Assert.True(Marker.api.Presets.Add(new List<MarkerPreset> { new MarkerPreset(MarkerPreset.NodeRole.Node, "Fire stop missing") { StampAbbr = "FS" } }));
            // the scene's pin containers (the issues' and the stamps'), as IssueTrackerSceneTests has them
            var stamps = Part<viewer::SceneStamps>(Markers2.Instance, "stampsContainer");
            containers = new[] { Part<UnityEngine.Transform>(Markers2.Instance, "issuesContainer"), stamps.transform, Part<UnityEngine.Transform>(stamps, "stampContainerTransform") }
                .Where(c => !c.gameObject.activeSelf).ToArray();
            foreach (var c in containers)
                c.gameObject.SetActive(true);
            // the markup editor's image sits in its container and is the one its gestures pan; the UI's event system and
            // iGUI root
            var image = Part<iGUI.iGUIImage>(gui, "guiImg");
            image.transform.SetParent(gui.container.transform, false);
            var gestures = Part<viewer::ImageGestureHandler>(gui, "imgGestures");
            gestures.GetType().GetField("image", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(gestures, image);
            if (UnityEngine.EventSystems.EventSystem.current == null)
                new UnityEngine.GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            if (iGUI.iGUIRoot.instance == null)
                new UnityEngine.GameObject("iGUIRoot").AddComponent<iGUI.iGUIRoot>();
            // the scene screen in 3D, as the loaded scene opens it, looking at the Wall
            ViewerProject.PlaceCamera(new UnityEngine.Vector3(0.5f, 0.5f, -5), UnityEngine.Vector3.forward, UnityEngine.Vector3.up);
            screen.Open3dIfLoaded_OrIssueTracker();
            viewer.Frames(1);
        }

        public void Dispose()
        {
            foreach (var c in containers)
                c.gameObject.SetActive(false);
            ViewerProject.CloseFully(viewer);
            prj.Dispose();
            cameraWas();
            viewer::ToggleIssueModes.Instance.ToggleOn(toggleWas);
            viewer::SettingsServiceBase.Instance.CurrentSettings.IsRegularIssuePin3DVisibleOnScreenshot = pinOnShotWas;
            // the screen the open left (its progress screen holds an operation) and the screens to go back to
            if (screensWas.Item1 == ScreensEnum.TASK_PROGRESS_SCREEN)
                Assert.True(ViewerProject.Run(viewer, () => V.SingletonShared<viewer::IPlatformSpecific>.Instance.OpenProgressStateAsync("IssueCreateModeTests")));
            History.Clear();
            foreach (var s in Enumerable.Reverse(screensWas.Item2))
                History.Push(s);
        }

        static object Mode(object owner) => Part<object>(owner, "currentMode");

        /// <summary>Runs the engine's frames (and the main thread's continuations) until the condition holds.</summary>
        void Until(Func<bool> condition) =>
            Assert.True(ViewerProject.Run(viewer, async () => { for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(25); return condition(); }));

        [Fact]
        public void An_issue_made_in_the_create_mode_at_a_clicked_object_is_stored_and_listed_with_its_stamp_markup_element_and_view()
        {
            var camera = UnityEngine.Camera.main.transform;
            var model = viewer::SceneBuilder.Instance.TreeModel;
            Assert.True(viewer::Clicks3DHelperShared.GetHitByRay(new UnityEngine.Ray(camera.position, camera.forward), out var hit));
            var wall = model.EntityIDbyObj((viewer::SceneBuilder.Obj)hit.sceneObj, viewer::SelectionResolver.SelectionResolutionType.LastObject);
            viewer::Clicks3DHelper.Click(hit);
            var before = Markers2.Instance.issues.ToList();

            // the 3D panel's new-issue button: the editor opens placing the pin where the view's centre meets the Wall
            screen.CreateNewIssue();
            Assert.True(editor.Visible);
            Assert.IsType<viewer::markup.create.Position3DIssueMode>(Mode(editor));
            // the pin's stamp picked in the editor's picker
            gui.changePinTypeClickArea.FireOnClick();
            viewer.Frames(1);
            var fs = Part<System.Collections.IList>(gui.selectStampUI, "presenters").Cast<viewer::StampSelectableToggleablePresenter>().Single(p => p.creationData.ABR == "FS");
            Part<UnityEngine.UI.Button>(fs.View, "btn").onClick.Invoke();
            Assert.Equal("Fire stop missing", gui.enterTitleContainer.GetTitle());
            // the arrow tool: the view's screenshot becomes the image the arrow is dragged on
            gui.toolbar.arrow.FireOnClick();
            var drawing = (viewer::IGestureHandler2)editor;
            var from = new UnityEngine.Vector2(400, 300);
            Assert.True(drawing.DragStart(from, new UnityEngine.Vector2(5, 5)));
            drawing.Drag(from, new UnityEngine.Vector2(120, 80));
            drawing.FinishDrag(false);
            // Done: the tracker stores it and opens the list on it
            gui.doneCreatingMode.FireOnClick();
            Until(() => Markers2.Instance.issues.Count > before.Count);

            var issue = Assert.Single(Markers2.Instance.issues.Except(before));
            Assert.False(editor.Visible);
            Assert.IsType<viewer::ui.screens.SceneIssueTrackerMode>(Mode(screen));
            Assert.True(issue.IsPassedFilter.Value);
            var stored = Marker.api.GetLoaded(issue.data.GUID);
            Assert.Equal("Fire stop missing", stored.Title);
            Assert.Equal("FS", stored.StampAbbr);
            Assert.Equal(vim.Marker.MarkupType.Arrow, Assert.Single(stored.Markups).type);
            var element = Assert.Single(stored.selectionNames.Items);
            Assert.Equal("Wall", element.Name);
            Assert.Equal(new[] { wall }, element.Entities);
            Assert.NotNull(stored.bind3d);
            // where the camera stood (to the float precision of the camera rig's turned pivot and head it is placed through)
            var at = new UnityEngine.Vector3(stored.Camera.Position.x, stored.Camera.Position.y, stored.Camera.Position.z);
            Assert.True(UnityEngine.Vector3.Distance(new UnityEngine.Vector3(0.5f, 0.5f, -5f), at) < 1e-4f, at.ToString());
            // its pin off the Wall's face towards the camera, where the view's centre met it
            var pin = issue.issuePos.Value;
            Assert.True(UnityEngine.Vector3.Distance(new UnityEngine.Vector3(0.5f, 0.5f, -0.7f), pin) < 1e-3f, pin.ToString());
        }

        static int Stored()
        {
            Marker.api.GetAllLoaded(out var all);
            return all.Count;
        }

        [Fact]
        public void Leaving_the_create_mode_asks_first_and_once_discarded_stores_nothing()
        {
            var before = Stored();
            screen.CreateNewIssue();
            gui.toolbar.arrow.FireOnClick();
            var drawing = (viewer::IGestureHandler2)editor;
            Assert.True(drawing.DragStart(new UnityEngine.Vector2(400, 300), new UnityEngine.Vector2(5, 5)));
            drawing.FinishDrag(false);
            var box = V.SingletonShared<viewer::IMessageBoxPopup>.Instance;

            // the editor's close button asks to discard; kept, the editor stays on its drawing
            gui.cancelEditMode.FireOnClick();
            Assert.Equal(ScreensEnum.MEASSAGE_BOX, Screens.Instance.CurrentState);
            box.ApplyDecision(viewer::@async.UserDecisionEnum.USER_DECISION_2);
            Assert.True(editor.Visible);
            Assert.IsType<viewer::ui.screens.ModeCreateIssue>(Mode(screen));
            // discarded: the scene's 3D again, and no issue
            gui.cancelEditMode.FireOnClick();
            box.ApplyDecision(viewer::@async.UserDecisionEnum.USER_DECISION_1);
            viewer.Frames(2);

            Assert.False(editor.Visible);
            Assert.IsType<viewer::ui.screens.ModePanels3D>(Mode(screen));
            Assert.Equal(before, Stored());
        }

        /// <summary>Pictures picked in the editor's attach dialog (the attach button's select-file dialog,
        /// whose file AttachPictureWindow hands to MarkupEditor.AddAttachment), each loaded (TextureOperations.LoadTexture), scaled to fit and shown as the issue's
        /// image; the one shown last is stored with the issue.</summary>
        [Fact]
        public void Pictures_attached_in_the_create_mode_are_scaled_to_fit_and_stored_and_a_file_that_is_no_picture_is_refused()
        {
            var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "attach_" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(tmp);
            try
            {
                var wide = ViewerPicturesTests.Picture(System.IO.Path.Combine(tmp, "wide.png"), 5000, 100);
                var photo = ViewerPicturesTests.Picture(System.IO.Path.Combine(tmp, "photo.jpg"), 640, 480);
                var notes = System.IO.Path.Combine(tmp, "notes.png");
                System.IO.File.WriteAllText(notes, "not a picture");
                var before = Markers2.Instance.issues.ToList();
                screen.CreateNewIssue();
                // the editor's attach button: AttachPictureWindow's select-file dialog answers with the file given
                void Attach(string file)
                {
                    Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_OPEN_FILES", file);
                    try { gui.attachButton.FireOnClick(); }
                    finally { Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_OPEN_FILES", null); }
                }
                (int, int) Shown()
                {
                    viewer.Frames(1);
                    var shown = gui.imageLayer.textureInfo.texture;
                    return (shown.width, shown.height);
                }

                // wider than a texture may be: brought to 4096 wide, its aspect kept
                Attach(wide);
                Assert.Equal((4096, 82), Shown());
                Attach(photo);
                Assert.Equal((640, 480), Shown());
                // not decoded: nothing attached, the photo stays
                Attach(notes);
                Assert.Equal((640, 480), Shown());
                gui.doneCreatingMode.FireOnClick();
                Until(() => Markers2.Instance.issues.Count > before.Count);

                var issue = Assert.Single(Markers2.Instance.issues.Except(before));
                var (res, stored, _, _) = Marker.api.SnapshotDownloadAsync(new vim.AppOp.Context("IssueCreateModeTests"), null, Marker.api.GetLoaded(issue.data.GUID), false).Result;
                Assert.True(res.IsOk, res.ToString());
                Assert.Equal((640, 480), ViewerPicturesTests.Size(System.IO.File.ReadAllBytes(stored)));
            }
            finally { System.IO.Directory.Delete(tmp, true); }
        }

        /// <summary>Multiple stamps (Multistamping.Process, as the selection inspector's button runs it) cancelled by the
        /// user while it waits for the scene's streaming: the display settings it overrode for its screenshots are the
        /// user's again.</summary>
        [Fact]
        public void Multiple_stamps_cancelled_while_waiting_for_the_scene_give_the_users_display_settings_back()
        {
            var camera = UnityEngine.Camera.main.transform;
            var model = viewer::SceneBuilder.Instance.TreeModel;
            Assert.True(viewer::Clicks3DHelperShared.GetHitByRay(new UnityEngine.Ray(camera.position, camera.forward), out var hit));
            var wall = model.EntityIDbyObj((viewer::SceneBuilder.Obj)hit.sceneObj, viewer::SelectionResolver.SelectionResolutionType.LastObject);
            var settings = viewer::SettingsServiceBase.Instance.CurrentSettings;
            var (bubblesWas, gridsWas) = (settings.ShowIssueBubblesIn3D.Value, settings.ShowGridsIn3D.Value);
            var area = viewer::CameraArea.Instance;
            var areaWas = Part<object>(area, "currentConnection");
            settings.ShowIssueBubblesIn3D.Value = true;
            settings.ShowGridsIn3D.Value = false;
            try
            {
                var stamp = V.LSingleton<viewer::Stamps>.Instance.GetStamps().Single(s => s.ABR == "FS");
                var cancelled = new vim.AppOp.Context("IssueCreateModeTests", new System.Threading.CancellationToken(true));
                var res = ViewerProject.Run(viewer, () => viewer::Multistamping.Process(new viewer::NN<viewer::StampType>(stamp),
                    new List<ralveto.Project.Props5.EntityID> { wall }, cancelled, null));
                Assert.True(res.IsUserCancel, res.ToString());
                Assert.True(settings.ShowIssueBubblesIn3D.Value);
                Assert.False(settings.ShowGridsIn3D.Value);
            }
            finally
            {
                settings.ShowIssueBubblesIn3D.Value = bubblesWas;
                settings.ShowGridsIn3D.Value = gridsWas;
                area.ConnectHandler((viewer::IGetEventedProperty<viewer::RectOffsetStruct>)areaWas);
            }
        }

        [Fact]
        public void The_list_is_filtered_by_the_level_an_issue_lies_on_as_its_cards_location_link_filters_it()
        {
            // the project's levels taken from its scene part, as the project's visual settings apply them (Level 1 at 0,
            // Level 2 at 3)
            var levels = viewer::Scene.vimRoot.DBScenesManager;
            var linkWas = levels.LevelsLinkedModelDescriptor;
            levels.LevelsLinkedModelDescriptor = new ralveto.Project.Props5.EntityIdNamed(Assert.Single(viewer::SceneBuilder.Instance.LinkToLevelsMap.Keys), "Wall");
            var low = ViewerProject.Run(viewer, () => IssueTrackerTests.Create(new viewer::IssueTemplateData("Low"), new UnityEngine.Vector3(0.5f, 0.5f, -0.7f))).Item2;
            var high = ViewerProject.Run(viewer, () => IssueTrackerTests.Create(new viewer::IssueTemplateData("High"), new UnityEngine.Vector3(0.5f, 4, -0.7f))).Item2;
            Assert.Equal("Level 1", Marker.api.GetLoaded(low.data.GUID).prop.Level);
            Assert.Equal("Level 2", Marker.api.GetLoaded(high.data.GUID).prop.Level);
            var host = viewer::issue.filter.IssueFilteringHost.Instance;
            try
            {
                host.SetFilterByIssueLocation(viewer::info.IssueLocationPropType.Level, "Level 2");
                Assert.Equal(new[] { high }, Markers2.Instance.issues.Where(i => i.IsPassedFilter.Value));
                host.SetFilterByIssueLocation(viewer::info.IssueLocationPropType.Level, "Level 1");
                Assert.Equal(new[] { low }, Markers2.Instance.issues.Where(i => i.IsPassedFilter.Value));
            }
            finally
            {
                host.ResetToALLIssues();
                levels.LevelsLinkedModelDescriptor = linkWas;
            }
        }
    }
}
