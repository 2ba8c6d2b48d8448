// 3D tools, on a project opened and loaded in the started viewer (ViewerProject.OpenFully: Wall, a
// unit box at x 0..1, y 0..1, z 0..1, and Slab, the same at x 2..3). What the tools do is seen through
// the scene's pick (SceneBuilder.Raycast, as clicks, the ruler and the cut gizmos pick): a cut keeps what it keeps
// pickable and hides the rest.
//  - section box / plane: the 3D panel's section cut button (Panels3D's SwitchToSectionCut): with an object selected,
//    the box mode's cut around it; with none, the plane mode, whose cut (SectionPlaneModel.CutAt) is at a picked point
//    and its surface's normal; no exception in their frames.
//  - ruler: the 3D panel's ruler button opens the scene's ruler window, whose editor activates the standard ruler; a
//    double click of the mouse on the screen (RulerStrategyMotion) moves the end not moved last to the point picked,
//    and Escape leaves it.
//  - viewpoints: ViewpointsManager.CreateNewViewpointAsync (the current view into the project's store) and
//    ApplyViewPointAsync (the camera, the cut); RestoreView applies a view's cut by the same rules.
//  - minimap: the map screen entered by the 3D panel's map button (FeaturesController, MAP_SCREEN) and closed by its
//    hotkey (M); the start's MinimapController, on the camera rig, turns the rig to the map and back, and its
//    MapUserPositionRenderer, on the camera, draws the camera's marker each frame (what the frame drew: Graphics.Drawn);
//    after Ctrl+F, whose flight moves the rig.
//  - levels/grids: the project's levels applied (DBScenesManager); MapGrid3d puts the grids' planes each frame on the
//    levels above and below the camera.
//  - bottom toolbar: its hotkeys (Ctrl+P, the issue bubbles in 3D) act on the keys pressed, through the input's queue (Input2);
//    its issue cluster radius (ClusterRadiusLogic) bound to a new slider keeps the radius saved.
extern alias viewer;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using V = viewer::aux;
using Builder = viewer::SceneBuilder;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class ToolsTests : IDisposable
    {
        readonly StartedViewer viewer;
        readonly Program.Tests.Importers.ImporterProject prj;
        readonly Action cameraWas;

        public ToolsTests(StartedViewer viewer)
        {
            this.viewer = viewer;
            prj = ViewerProject.Write();
            var res = ViewerProject.OpenFully(viewer, prj.Project.GetProjectReference().FilePath);
            if (!res.IsOk)
            {
                ViewerProject.CloseFully(viewer);
                prj.Dispose();
                Assert.True(res.IsOk, res.ToString());
            }
            cameraWas = ViewerProject.CameraRig();
        }

        public void Dispose()
        {
            Builder.ClearSectionCut();
            cameraWas();
            ViewerProject.CloseFully(viewer);
            prj.Dispose();
        }

        /// <summary>The scene's pick along z through (x, 0.5): the point picked, null for none.</summary>
        static Vector3? Pick(float x)
        {
            var ray = new Ray(new Vector3(x, 0.5f, -10), Vector3.forward);
            return Builder.Instance.Raycast(ray, out var hit, 100, viewer::Clicks3DHelperShared.maskOnlyScene, false, true) ? hit.point : (Vector3?)null;
        }

        static void AssertNear(Vector3 expected, Vector3? actual)
        {
            Assert.True(actual.HasValue, "nothing picked");
            Assert.True(Vector3.Distance(expected, actual.Value) < 1e-3f, $"{expected} != {actual}");
        }

        static viewer::SectionBoxModel Box => V.Singleton<viewer::SectionBoxModel>.Instance;
        static viewer::SectionPlaneModel Plane => V.Singleton<viewer::SectionPlaneModel>.Instance;
        static void CutAroundWall() => Box.CutObjectsByBox(new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(1.5f, 1.5f, 0.5f));

        static UnityEngine.EventSystems.PointerEventData LeftClick => new UnityEngine.EventSystems.PointerEventData(null) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left };

        /// <summary>The job done from the scene screen with no exception logged in any of its frames; the screens left as
        /// they were (the progress screen the open leaves holds an operation).</summary>
        void FromTheSceneScreen(Action job)
        {
            var errors = new System.Collections.Generic.List<string>();
            Application.LogCallback log = (message, stack, type) => { if (type == LogType.Exception || message.Contains("Exception")) errors.Add(message); };
            var (screen, history) = (Screens.CurrentState, (System.Collections.Generic.Stack<viewer::application.logic.ScreensEnum>)typeof(viewer::application.logic.FeaturesController)
                .GetField("history", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Screens));
            var screens = history.ToArray();
            Application.logMessageReceived += log;
            try
            {
                Screens.CurrentState = viewer::application.logic.ScreensEnum.SCENE_SCREEN;
                job();
                Assert.Empty(errors);
            }
            finally
            {
                Application.logMessageReceived -= log;
                if (screen == viewer::application.logic.ScreensEnum.TASK_PROGRESS_SCREEN)
                    Assert.True(ViewerProject.Run(viewer, () => V.SingletonShared<viewer::IPlatformSpecific>.Instance.OpenProgressStateAsync("ToolsTests")));
                history.Clear();
                foreach (var s in Enumerable.Reverse(screens))
                    history.Push(s);
            }
        }

        /// <summary>The 3D camera 6 in front of Wall and Slab, looking at them.</summary>
        static Camera FacingTheBoxes()
        {
            ViewerProject.PlaceCamera(new Vector3(1.5f, 0.5f, -6), Vector3.forward, Vector3.up);
            return Camera.main;
        }

        /// <summary>The 3D panel's section cut button.</summary>
        void SectionCut()
        {
            V.Singleton<viewer::Panels3D_UI>.Instance.sectionCut.OnPointerClick(LeftClick);
            viewer.Frames(2);
            Assert.Equal(viewer::application.logic.ScreensEnum.SECTION_CUT, Screens.CurrentState);
        }

        [Fact]
        public void The_section_cut_button_cuts_a_box_around_the_selection_and_hides_the_rest() => FromTheSceneScreen(() =>
        {
            // Wall selected by a click where the screen shows it
            var camera = FacingTheBoxes();
            Press(KeyCode.Mouse0, 1, camera.WorldToScreenPoint(new Vector3(0.5f, 0.5f, 0)));
            Assert.Equal(1, ((Builder.ISceneProps)Builder.Instance.TreeModel).CountSelected);
            SectionCut();
            Assert.True(Builder.IsBoxCutPresentProp.Value);
            AssertNear(new Vector3(0.5f, 0.5f, 0), Pick(0.5f));
            Assert.Null(Pick(2.5f));
        });

        [Fact]
        public void The_section_cut_button_with_nothing_selected_gives_the_plane_cut_which_hides_the_side_its_normal_points_to() => FromTheSceneScreen(() =>
        {
            SectionCut();
            // the cut the plane mode places (at a point picked, facing along its surface's normal)
            Plane.CutAt(new Vector3(1.5f, 0.5f, 0), Vector3.right);
            viewer.Frames(2);
            Assert.True(Builder.IsPlaneCutPresentProp.Value);
            Assert.False(Builder.IsBoxCutPresentProp.Value);
            AssertNear(new Vector3(0.5f, 0.5f, 0), Pick(0.5f));
            Assert.Null(Pick(2.5f));
        });

        [Fact]
        public void The_section_cut_button_leaves_the_walk_mode_the_user_set() => FromTheSceneScreen(() =>
        {
            var fly = viewer::RuntimePropertiesShared.Instance.flyAndCollisions;
            var was = fly.FlyMode;
            try
            {
                fly.FlyMode = false;
                SectionCut();
                Assert.False(fly.FlyMode);
            }
            finally { fly.FlyMode = was; }
        });

        /// <summary>Presses of the key (or mouse button) at a point of the screen, as the engine's frames read them: each
        /// down for a frame, up in the next.</summary>
        void Press(KeyCode key, int times, Vector3 at = default)
        {
            Input.mousePosition = at;
            for (int i = 0; i < times; i++)
            {
                Input.SetKey(key, true);
                viewer.Frames(1);
                Input.SetKey(key, false);
                viewer.Frames(1);
            }
        }

        static T Serialized<T>(object owner, string field) => (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        [Fact]
        public void The_ruler_shows_the_distance_between_the_faces_double_clicked_on_the_screen_and_Escape_leaves_it() => FromTheSceneScreen(() =>
        {
            var camera = FacingTheBoxes();
            // the 3D panel's ruler button opens the scene's ruler window
            V.Singleton<viewer::Panels3D_UI>.Instance.rullerMode.OnPointerClick(LeftClick);
            viewer.Frames(2);
            Assert.Equal(viewer::application.logic.ScreensEnum.RULER_SCREEN, Screens.CurrentState);
            // a double click on Wall's face, then one on Slab's, where the screen shows them: the ruler's text between them
            // (a new ruler's ends are 2 apart)
            Press(KeyCode.Mouse0, 2, camera.WorldToScreenPoint(new Vector3(0.25f, 0.5f, 0)));
            Press(KeyCode.Mouse0, 2, camera.WorldToScreenPoint(new Vector3(2.75f, 0.5f, 0)));
            var editor = Serialized<viewer::RulerWindowData>(UnityEngine.Object.FindObjectOfType<viewer::RulerWindow>(), "_standardData").RulerEditor;
            var text = Serialized<UnityEngine.UI.Text>(Serialized<viewer::RulerSystem.RulerText>(editor, "rulerText"), "_text");
            Assert.True(text.enabled);
            Assert.Equal(viewer::UnitsConverter.FormatLengthToString(2.5, true), text.text);

            Press(KeyCode.Escape, 1);
            Assert.Equal(viewer::application.logic.ScreensEnum.SCENE_SCREEN, Screens.CurrentState);
            Assert.False(editor.gameObject.activeSelf);
        });

        [Fact]
        public void A_destroyed_units_selector_of_the_ruler_no_longer_follows_the_language()
        {
            var selector = new GameObject("UnitsSelector").AddComponent<viewer::RulerSystem.UnitsSelector>();
            viewer.Frames(1);
            UnityEngine.Object.Destroy(selector.gameObject);
            var languageChanged = (Action)typeof(viewer::Localization.LocalizationImpl).GetField("OnLanguageWasChanged", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(viewer::Localization.LocalizationImpl.Instance);
            Assert.DoesNotContain(languageChanged?.GetInvocationList() ?? new Delegate[0], d => ReferenceEquals(d.Target, selector));
        }

        [Fact]
        public void A_ruler_handle_switched_to_a_new_strategy_and_set_to_it_again_still_gives_it_to_its_view()
        {
            var first = new viewer::RulerSystem.RulerView.Handle.Strategy();
            var second = new viewer::RulerSystem.RulerView.Handle.Strategy();
            var handle = first.CreateHandle();
            Assert.True(handle.TryGetChangedStrategy(out _));
            handle.SetHandleStrategy(second);
            handle.SetHandleStrategy(second);
            Assert.True(handle.TryGetChangedStrategy(out var changed));
            Assert.Same(second, changed);
            Assert.False(handle.TryGetChangedStrategy(out _));
        }

        static viewer::documents.ViewpointsManager Viewpoints => viewer::Scene.vimRoot.ViewpointsManager;

        [Fact]
        public void A_viewpoint_made_of_the_current_view_gives_back_the_camera_and_the_cut()
        {
            var camera = Camera.main.transform;
            ViewerProject.PlaceCamera(new Vector3(1, 2, -5), Vector3.forward, Vector3.up);
            CutAroundWall();
            // the toolbar's new viewpoint with the viewpoint tree closed (DocumentHelper.CreateNewViewpoint): under the root
            var root = (viewer::documents.ViewpointCatalogNode)Viewpoints.Root;
            var made = ViewerProject.Run(viewer, () => Viewpoints.CreateNewViewpointAsync(new vim.AppOp.Context("ToolsTests"), root, root.ChildrenCount));
            Assert.True(made.resInfo.IsOk, made.resInfo.ToString());
            var node = Assert.IsType<viewer::documents.ViewpointNode>(made.document);
            Assert.Same(node, Viewpoints.AppliedViewPoint);

            ViewerProject.PlaceCamera(new Vector3(9, 9, 9), Vector3.down, Vector3.forward);
            Builder.ClearSectionCut();
            Assert.NotNull(Pick(2.5f));

            // applied from the store with its camera placed at once, before the rest of the view
            Vector3 placed = default, facing = default;
            var applied = ViewerProject.Run(viewer, () =>
            {
                var applying = Viewpoints.ApplyViewPointAsync(new vim.AppOp.Context("ToolsTests"), node, viewer::documents.ViewpointsManager.ApplyViewParams.ApplyAll(true));
                placed = camera.position;
                facing = camera.forward;
                return applying;
            });
            Assert.True(applied.IsOk, applied.ToString());
            AssertNear(new Vector3(1, 2, -5), placed);
            AssertNear(Vector3.forward, facing);
            Assert.True(Builder.IsBoxCutPresentProp.Value);
            AssertNear(new Vector3(0.5f, 0.5f, 0), Pick(0.5f));
            Assert.Null(Pick(2.5f));
        }

        [Fact]
        public void A_view_without_a_cut_clears_the_cut_and_one_whose_planes_make_no_box_sets_none()
        {
            var (_, view) = ViewerProject.Run(viewer, () => Viewpoints.SaveCurrentView(new vim.AppOp.Context("ToolsTests")));
            Assert.Null(view.sections);
            CutAroundWall();
            Assert.True(ViewerProject.Run(viewer, () => Viewpoints.RestoreView(new vim.AppOp.Context("ToolsTests"), view)).IsOk);
            Assert.False(Builder.IsBoxCutPresentProp.Value);
            Assert.NotNull(Pick(2.5f));

            // six planes, no two of them opposite: not a box
            CutAroundWall();
            var (_, boxed) = ViewerProject.Run(viewer, () => Viewpoints.SaveCurrentView(new vim.AppOp.Context("ToolsTests")));
            Builder.ClearSectionCut();
            const float d = 0.7071f;
            var normals = new[] { new vim.Vector3(1, 0, 0), new vim.Vector3(0, 1, 0), new vim.Vector3(0, 0, 1), new vim.Vector3(d, d, 0), new vim.Vector3(0, d, d), new vim.Vector3(d, 0, d) };
            for (int i = 0; i < 6; i++)
                boxed.sections[i] = new vim.SPlane5 { normal = normals[i], dist = boxed.sections[i].dist };
            Assert.True(ViewerProject.Run(viewer, () => Viewpoints.RestoreView(new vim.AppOp.Context("ToolsTests"), boxed)).IsOk);
            Assert.False(Builder.IsBoxCutPresentProp.Value);
            Assert.NotNull(Pick(2.5f));
        }

        static viewer::application.logic.FeaturesController Screens => viewer::application.logic.FeaturesController.Instance;

        /// <summary>Where the last frame drew the camera's marker on the map, seen straight down the map's view at the
        /// given height.</summary>
        static Vector3 MarkerAt(float height)
        {
            var camera = Camera.main;
            var marker = Assert.Single(Graphics.Drawn, d => d.camera == camera).matrix.MultiplyPoint(Vector3.zero);
            var forward = camera.transform.forward;
            return marker + (height - marker.y) / forward.y * forward;
        }

        /// <summary>The bottom toolbar's hotkey on the scene screen: Ctrl+P shows or hides the issue bubbles in 3D.</summary>
        [Fact]
        public void Ctrl_P_at_the_bottom_toolbar_toggles_the_issue_bubbles_in_3D()
        {
            var bubbles = viewer::SettingsServiceBase.Instance.CurrentSettings.ShowIssueBubblesIn3D;
            var shown = bubbles.Value;
            var screen = Screens.CurrentState;
            var history = (System.Collections.Generic.Stack<viewer::application.logic.ScreensEnum>)typeof(viewer::application.logic.FeaturesController)
                .GetField("history", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Screens);
            var screens = history.ToArray();
            try
            {
                Screens.CurrentState = viewer::application.logic.ScreensEnum.SCENE_SCREEN;
                viewer.Frames(1);
                // the keys pressed as the engine reads them in a frame: the input's queue hands them past the scene's
                // pop-ups (hidden) to the toolbar's hotkeys, which its Start registers
                Input.SetKey(KeyCode.LeftControl, true);
                Input.SetKey(KeyCode.P, true);
                viewer.Frames(1);
                Assert.Equal(!shown, bubbles.Value);
            }
            finally
            {
                Input.SetKey(KeyCode.P, false);
                Input.SetKey(KeyCode.LeftControl, false);
                bubbles.Value = shown;
                if (screen == viewer::application.logic.ScreensEnum.TASK_PROGRESS_SCREEN)
                    Assert.True(ViewerProject.Run(viewer, () => V.SingletonShared<viewer::IPlatformSpecific>.Instance.OpenProgressStateAsync("ToolsTests")));
                history.Clear();
                foreach (var s in Enumerable.Reverse(screens))
                    history.Push(s);
            }
        }

        /// <summary>The 3D view has the screen's room (the 3D panels' layout gives the camera its area): after Ctrl+F
        /// fits the view, a click where the screen shows Slab selects it (the mouse's clicks in 3D, MouseClicks3D).</summary>
        [Fact]
        public void After_Ctrl_F_a_click_on_a_box_on_the_screen_selects_that_box() => FromTheSceneScreen(() =>
        {
            var tree = Builder.Instance.TreeModel;
            var camera = V.UnityHelpersShared.Camera3d;
            var placeOnRig = (camera.transform.localPosition, camera.transform.localRotation);
            try
            {
                CtrlF();
                // The fit moved the camera's rig, not the camera on it; its area is the screen under the top bars
                Assert.True(Vector3.Distance(placeOnRig.localPosition, camera.transform.localPosition) < 1e-4f, camera.transform.localPosition.ToString());
                Assert.True(Quaternion.Angle(placeOnRig.localRotation, camera.transform.localRotation) < 0.01f);
                Assert.Equal(new Rect(0, 0, Screen.width, Screen.height - 81), camera.pixelRect);
                // a click on Slab (x 2..3) where the screen shows its middle
                Input.mousePosition = camera.WorldToScreenPoint(new Vector3(2.5f, 0.5f, 0.5f));
                Input.SetKey(KeyCode.Mouse0, true);
                viewer.Frames(1);
                Input.SetKey(KeyCode.Mouse0, false);
                viewer.Frames(2);
                Assert.Equal(1, ((Builder.ISceneProps)tree).CountSelected);
                Assert.True(tree.GetIsSelectedAABB(out var min, out var max));
                AssertNear(new Vector3(2, 0, 0), min);
            }
            finally
            {
                tree.UnSelectedAll();
            }
        });

        /// <summary>Ctrl+F pressed in a frame on the scene screen, the camera turned first to look along z, where the two
        /// boxes show side by side (the project's load turns the camera rig to look along x, Slab behind Wall): the view
        /// fitted (the camera flown to the objects).</summary>
        void CtrlF()
        {
            Camera.main.transform.parent.parent.rotation = Quaternion.identity;
            viewer.Frames(2);
            Input.SetKey(KeyCode.LeftControl, true);
            Input.SetKey(KeyCode.F, true);
            viewer.Frames(1);
            Input.SetKey(KeyCode.F, false);
            Input.SetKey(KeyCode.LeftControl, false);
            viewer.Frames(30);
        }

        [Fact]
        public void The_map_shows_the_camera_from_above_with_its_marker_under_it_and_gives_the_3D_view_back() => FromTheSceneScreen(() =>
        {
            var camera = Camera.main;
            var pivot = camera.transform.parent.parent;
            try
            {
                // The view fitted by Ctrl+F (a flight of the camera, which moves its rig)
                CtrlF();
                var (at, facing) = (camera.transform.position, camera.transform.rotation);
                // the 3D panel's map button: the start's map (on the camera rig) turns the rig to the plan
                V.Singleton<viewer::Panels3D_UI>.Instance.mapMode.OnPointerClick(LeftClick);
                Assert.Equal(viewer::application.logic.ScreensEnum.MAP_SCREEN, Screens.CurrentState);
                viewer.Frames(1);
                Assert.True(camera.orthographic);
                Assert.True(pivot.position.y > 700, pivot.position.ToString());
                // the plan is cut at the camera's eye (lifted by the map's 0.02); the marker stands where the camera stood
                Assert.Equal(at.y + 0.02f, Builder.Instance.MapClippingLevel, 3);
                AssertNear(at, MarkerAt(at.y));
                // a grids option picked at the bottom toolbar on the map leaves the 3D grids hidden (the map draws its own)
                var layout = typeof(viewer::BottomToolbar_ui7).GetField("container3DLayout", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(viewer::aux.Singleton<viewer::BottomToolbar_ui7>.Instance);
                layout.GetType().GetMethod("OnGridSelectedHandler", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(layout, new object[] { (viewer::settings.GridsIn3DMode?)viewer::settings.GridsIn3DMode.Above });
                Assert.Null(GameObject.Find("Grid container above"));

                // closed by its hotkey, M pressed in a frame: the 3D view again, at the eye height it had, facing as it
                // faced, over the map's centre (the code's projection of the screen's centre, not quite the 3D area's)
                Input.SetKey(KeyCode.M, true);
                viewer.Frames(1);
                Input.SetKey(KeyCode.M, false);
                Assert.Equal(viewer::application.logic.ScreensEnum.SCENE_SCREEN, Screens.CurrentState);
                viewer.Frames(1);
                Assert.False(camera.orthographic);
                var back = camera.transform.position;
                Assert.Equal(at.y, back.y, 3);
                Assert.True(Quaternion.Angle(facing, camera.transform.rotation) < 0.01f);
                Assert.True(Vector2.Distance(new Vector2(at.x, at.z), new Vector2(back.x, back.z)) < 9, $"{at} -> {back}");
                Assert.DoesNotContain(Graphics.Drawn, d => d.camera == camera);
            }
            finally
            {
                viewer::SettingsServiceBase.Instance.CurrentSettings.GridsIn3DMode.Value = viewer::settings.GridsIn3DMode.AboveBelow;
            }
        });

        /// <summary>The heights of the planes the 3D grids are drawn on (MapGrid3d's containers above and below the camera).</summary>
        static (float above, float below) GridPlanes() =>
            (GameObject.Find("Grid container above").transform.position.y, GameObject.Find("Grid container below").transform.position.y);

        [Fact]
        public void The_grids_planes_follow_the_camera_to_the_levels_above_and_below_it()
        {
            // the project's levels taken from its scene part, as the project's visual settings apply them (Level 2 at 3,
            // Level 1 at 0); the grids shown above and below the camera (the settings' default)
            var levels = viewer::Scene.vimRoot.DBScenesManager;
            levels.LevelsLinkedModelDescriptor = new ralveto.Project.Props5.EntityIdNamed(Assert.Single(Builder.Instance.LinkToLevelsMap.Keys), "Wall");
            Assert.Equal(new[] { "Level 2", "Level 1" }, levels.OrderedAppliedLevels.Select(l => l.name));
            Assert.True(viewer::SettingsServiceBase.Instance.CurrentSettings.ShowGridsIn3D.Value);
            Assert.Equal(viewer::settings.GridsIn3DMode.AboveBelow, viewer::SettingsServiceBase.Instance.CurrentSettings.GridsIn3DMode.Value);

            var pivot = Camera.main.transform.parent.parent;
            pivot.position = new Vector3(0.5f, 1.7f, 0.5f);
            viewer.Frames(2);
            Assert.Equal((3f, 0f), GridPlanes());
            // above both levels the nearer one is below
            pivot.position = new Vector3(0.5f, 4f, 0.5f);
            viewer.Frames(2);
            Assert.Equal(3f, GridPlanes().below);
            // under both the nearer one is above
            pivot.position = new Vector3(0.5f, -1f, 0.5f);
            viewer.Frames(2);
            Assert.Equal(0f, GridPlanes().above);
        }

        [Fact]
        public void The_saved_cluster_radius_is_kept_when_bound_to_a_new_slider()
        {
            const string key = "clusterRadiusKey";
            var had = PlayerPrefs.HasKey(key);
            var was = PlayerPrefs.GetFloat(key, 35f);
            PlayerPrefs.SetFloat(key, 50f);
            try
            {
                var logic = new viewer::ClusterRadiusLogic();
                var slider = new GameObject("cluster radius").AddComponent<UnityEngine.UI.Slider>();
                logic.SetSlider(slider);
                Assert.Equal(50f, logic.currentRadius);
                Assert.Equal(50f, slider.value);
                Assert.Equal(50f, PlayerPrefs.GetFloat(key, 0f));
            }
            finally
            {
                if (had) PlayerPrefs.SetFloat(key, was); else PlayerPrefs.DeleteKey(key);
            }
        }
    }
}
