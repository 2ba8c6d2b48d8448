// The started viewer's properties and viewpoints panels, each opened and closed by its 3D-panel
// button. On a project of twelve boxes opened fully, on the scene screen, a box clicked where the screen shows it: the
// properties panel's rows show the box's categories (the favourite one first) and its name. The viewpoints panel shows
// on its canvas. Nothing logs an exception.
extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Program.Tests.Importers;
using UnityEngine;
using Xunit;
using static Program.Tests.Viewer.IssueTrackerModesTests;
using EntityID = ralveto.Project.Props5.EntityID;
using Screens = viewer::application.logic.FeaturesController;
using ScreensEnum = viewer::application.logic.ScreensEnum;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class PropertiesPanelTests
    {
        readonly StartedViewer viewer;
        public PropertiesPanelTests(StartedViewer viewer) => this.viewer = viewer;

        static viewer::Panels3D_UI View => viewer::aux.Singleton<viewer::Panels3D_UI>.Instance;

        /// <summary>What the viewer logs as an exception from now until stopped.</summary>
        static List<string> Exceptions(out Action stop)
        {
            var errors = new List<string>();
            Application.LogCallback log = (message, stack, type) => { if (type == LogType.Exception || message.Contains("Exception")) errors.Add(message); };
            Application.logMessageReceived += log;
            stop = () => Application.logMessageReceived -= log;
            return errors;
        }

        [Fact]
        public void The_properties_of_a_selection()
        {
            var obj = Path.Combine(Path.GetTempPath(), "viewer_" + Guid.NewGuid().ToString("N") + ".obj");
            File.WriteAllText(obj, string.Concat(Enumerable.Range(0, 12).Select(i => Ifc.IfcProgramTests.Box("Box" + i, 8 * i, (-2.0 * i - 1, -1, 0), (-2.0 * i, 0, 1)))));
            using var prj = new ImporterProject(obj);
            Assert.True(ImportObjTests.Export(obj, prj).result.IsOk);
            File.Delete(obj);
            prj.ProcessAndMoveToViewer();
            ViewerProject.WithIssueStore(prj);
            // the camera rig, the pointer, the screen and the screens to go back to, left as they were
            var camera = Camera.main.transform;
            var rig = ViewerProject.CameraRig();
            var pointer = Input.mousePosition;
            var screen = Screens.Instance.CurrentState;
            var history = Part<Stack<ScreensEnum>>(Screens.Instance, "history");
            var screens = history.ToArray();
            var errors = Exceptions(out var stop);
            var panel = View.propertiesViewer;
            try
            {
                Assert.True(ViewerProject.OpenFully(viewer, prj.Project.GetProjectReference().FilePath).IsOk);
                Screens.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
                viewer.Frames(2);
                Click(View.propertiesToggleBtn);
                viewer.Frames(2);
                Assert.True(View.propertiesFacade.IsActive);

                // the view fitted (Ctrl+F), Box3 clicked where the screen shows its middle (the camera turned first to look
                // along z, where the boxes show side by side: the project's load turns the camera rig to look along x, the
                // boxes' row)
                camera.parent.parent.rotation = Quaternion.identity;
                Input.SetKey(KeyCode.LeftControl, true);
                Input.SetKey(KeyCode.F, true);
                viewer.Frames(1);
                Input.SetKey(KeyCode.F, false);
                Input.SetKey(KeyCode.LeftControl, false);
                viewer.Frames(30);
                var tree = viewer::SceneBuilder.Instance.TreeModel;
                tree.GetUnloadLoadHeads(out _, out _, out var heads);
                var boxes = new List<EntityID>();
                void walk(EntityID e) { if (viewer::SceneProps.Instance.GetEvvirelName(e) == "Box3") boxes.Add(e); viewer::SceneProps.Instance.GetChildren(e).ToList().ForEach(walk); }
                heads.ForEach(walk);
                var box = boxes.Distinct().Single();
                Assert.True(tree.GetAABB(box, out var min, out var max));
                Input.mousePosition = viewer::aux.UnityHelpersShared.Camera3d.WorldToScreenPoint((min + max) / 2);
                Input.SetKey(KeyCode.Mouse0, true);
                viewer.Frames(1);
                Input.SetKey(KeyCode.Mouse0, false);
                viewer.Frames(5);
                Assert.True(tree.GetIsSelected(box));

                // the panel's rows as shown, from its top: its categories' headers and its properties' values
                float top(Component view) => -Part<RectTransform>(view, "thisContainer").anchoredPosition.y;
                var categories = panel.GetComponentsInChildren<viewer::PropertiesElementCategory>().OrderBy(top)
                    .Select(c => Part<UnityEngine.UI.Text>(c, "categoryName").text);
                var values = panel.GetComponentsInChildren<viewer::PropertiesElementProps>().Select(r => r.Value.text);
                // the favourite category, then the box's own, as its properties hold them
                var own = ViewerProject.Run(viewer, () => tree.GetAllPropsAsync(box)).Props.Select(p => p.Attrib.CategoryAsNameType.Value).Distinct();
                Assert.Equal(new[] { viewer::aux.UserText.Properties_Favorite }.Concat(own), categories);
                Assert.Contains("Box3", values);
                Click(View.propertiesToggleBtn);
                viewer.Frames(1);
                Assert.False(View.propertiesFacade.IsActive);
                Assert.Empty(errors);
            }
            finally
            {
                stop();
                if (View.propertiesFacade.IsActive)
                    Click(View.propertiesToggleBtn);
                ViewerProject.CloseFully(viewer);
                rig();
                Input.mousePosition = pointer;
                if (screen == ScreensEnum.TASK_PROGRESS_SCREEN)
                    Assert.True(ViewerProject.Run(viewer, () => viewer::aux.SingletonShared<viewer::IPlatformSpecific>.Instance.OpenProgressStateAsync("PropertiesPanelTests")));
                else
                    Screens.Instance.CurrentState = screen;
                history.Clear();
                foreach (var s in Enumerable.Reverse(screens))
                    history.Push(s);
            }
        }

        [Fact]
        public void The_viewpoints_panel_opens()
        {
            var errors = Exceptions(out var stop);
            var panel = viewer::ViewpointTreeView.Instance;
            try
            {
                Click(View.viewPointTreeToggleBtn);
                viewer.Frames(2);
                Assert.True(panel.IsVisible && panel.GetComponent<Canvas>().enabled);
                Click(View.viewPointTreeToggleBtn);
                viewer.Frames(1);
                Assert.False(panel.IsVisible);
                Assert.Empty(errors);
            }
            finally
            {
                stop();
                if (panel.IsVisible)
                    Click(View.viewPointTreeToggleBtn);
            }
        }
    }
}
