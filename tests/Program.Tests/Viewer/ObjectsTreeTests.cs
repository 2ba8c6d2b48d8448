// The started viewer's objects tree (V50's ObjectsTreeV50_UI) hooks its list's scrolls (its MyScroll
// columns' act and upd, its middle column's MyScrollbar, as the scene holds it): as the tree's scroll moves, its rows
// are rebuilt for what then shows, and its checkbox column follows. On the scene screen one click on the 3D
// panel's tree button opens the tree (its panels made once, each button toggling once), in the room the 3D panels'
// layout gives it; a click on a row selects that object.
extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Program.Tests.Importers;
using Xunit;
using EntityID = ralveto.Project.Props5.EntityID;
using SelectionCondition = ralveto.Project.Props5.Search.SelectionCondition;
using Node = viewer::V50.ObjectsTreeNodeRegular;
using Screens = viewer::application.logic.FeaturesController;
using ScreensEnum = viewer::application.logic.ScreensEnum;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class ObjectsTreeTests
    {
        readonly StartedViewer viewer;
        public ObjectsTreeTests(StartedViewer viewer) => this.viewer = viewer;

        [Fact]
        public void The_trees_rows_are_rebuilt_as_its_scroll_moves_and_its_checkbox_column_follows()
        {
            // sixty unit boxes (more rows than the screen shows) in a new local project, written as ViewerProject writes its four
            var obj = Path.Combine(Path.GetTempPath(), "viewer_" + Guid.NewGuid().ToString("N") + ".obj");
            File.WriteAllText(obj, string.Concat(Enumerable.Range(0, 60).Select(i => Ifc.IfcProgramTests.Box("Box" + i, 8 * i, (-2.0 * i - 1, -1, 0), (-2.0 * i, 0, 1)))));
            using var prj = new ImporterProject(obj);
            Assert.True(ImportObjTests.Export(obj, prj).result.IsOk);
            File.Delete(obj);
            prj.ProcessAndMoveToViewer();
            ViewerProject.WithIssueStore(prj);
            var ui = UnityEngine.Object.FindObjectOfType<viewer::V50.ObjectsTreeV50_UI>(true);
            var screen = Screens.Instance.CurrentState;
            var history = (Stack<ScreensEnum>)typeof(Screens).GetField("history", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Screens.Instance);
            var screens = history.ToArray();
            try
            {
                Assert.True(ViewerProject.OpenFully(viewer, prj.Project.GetProjectReference().FilePath).IsOk);
                Screens.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
                viewer.Frames(2);
                // the 3D panel's tree button, clicked once: the tree's window opens, its folders opened by their rows' arrows
                var tree = viewer::aux.LSingleton<viewer::V50.ObjectsTree>.Instance;
                IssueTrackerModesTests.Click(viewer::aux.Singleton<viewer::Panels3D_UI>.Instance.selectionTreeToggleBtn);
                viewer.Frames(2);
                Assert.Equal(viewer::ui6.windows.WindowState.VISIBLE_ACTIVE, tree.state);
                var rows = new List<Node>();
                void open(Node node)
                {
                    rows.Add(node);
                    if (node.IsFolder && !node.IsExpanded)
                    {
                        ((Node.IListener)tree).Node_OnToggleExpandClick(node);
                        viewer.Frames(2);
                    }
                    node.children?.ForEach(open);
                }
                ((Node)typeof(viewer::V50.ObjectsTree).GetField("root", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tree)).children.ForEach(open);
                viewer.Frames(5);
                Assert.Equal(62, rows.Count);
                Assert.True(rows[0].IsViewExist && !rows.Last().IsViewExist);

                // scrolled to its end, as its scrollbar takes it
                var list = ui.listBuilder;
                list.scrollMiddle.verticalNormalizedPosition = 0;
                viewer.Frames(10);
                Assert.True(!rows[0].IsViewExist && rows.Last().IsViewExist);
                Assert.Equal(0, list.scrollLeft.verticalNormalizedPosition);
                Assert.Equal(list.scrollMiddle.content.anchoredPosition, list.scrollLeft.content.anchoredPosition);

                // a click on the last row selects its object
                IssueTrackerModesTests.Part<UnityEngine.UI.Button>(IssueTrackerModesTests.Part<object>(rows.Last(), "ViewMain"), "areaButton").OnPointerClick(IssueTrackerModesTests.LeftClick);
                viewer.Frames(2);
                var model = viewer::SceneBuilder.Instance.TreeModel;
                Assert.Equal(1, ((viewer::SceneBuilder.ISceneProps)model).CountSelected);
                Assert.True(model.GetIsSelected(rows.Last().entityId));
            }
            finally
            {
                ui.layoutElement.closeButton.onClick.Invoke();
                ViewerProject.CloseFully(viewer);
                // the screen the tree was opened on (the progress screen the open leaves holds an operation) and the
                // screens to go back to, as they were
                if (screen == ScreensEnum.TASK_PROGRESS_SCREEN)
                    Assert.True(ViewerProject.Run(viewer, () => viewer::aux.SingletonShared<viewer::IPlatformSpecific>.Instance.OpenProgressStateAsync("ObjectsTreeTests")));
                else
                    Screens.Instance.CurrentState = screen;
                history.Clear();
                foreach (var s in Enumerable.Reverse(screens))
                    history.Push(s);
            }
        }

        [Fact]
        public void A_selected_child_is_among_its_models_children_that_are_selected_or_hold_a_selection()
        {
            using var prj = ViewerProject.Write();
            try
            {
                var res = ViewerProject.OpenFully(viewer, prj.Project.GetProjectReference().FilePath);
                Assert.True(res.IsOk, res.ToString());
                // the model's own row and its first child, selected as a click on its row selects it
                var model = viewer::SceneBuilder.Instance.TreeModel;
                var cad = model.GetChildren(EntityID.Empty).First();
                var child = model.GetChildren(cad).First();
                model.SetIsSelected(child, true);
                viewer.Frames(2);
                Assert.Contains(child, model.GetChildrenIsSelectedOrIsAnyChildsSelected(cad));
            }
            finally
            {
                ViewerProject.CloseFully(viewer);
            }
        }

        [Fact]
        public void An_object_an_earlier_selection_also_holds_is_unselected()
        {
            var rw = typeof(viewer::SceneBuilder).GetNestedType("SmartSelectionRW", BindingFlags.NonPublic);
            var selection = (viewer::SceneBuilder.SmartSelection)Activator.CreateInstance(rw);
            void Call(string name, int id) => rw.GetMethod(name, new[] { typeof(EntityID) }).Invoke(selection, new object[] { new EntityID(1, id) });
            // select 1, unselect 2, select 3 and 1 again: [Or{1}, Not{2}, Or{3, 1}]; then unselect 1
            Call("Select", 1); Call("Unselect", 2); Call("Select", 3); Call("Select", 1); Call("Unselect", 1);
            // read as the search reads it: each Or joined with OR, each Not with AND NOT, AND binding tighter
            bool selected = false, term = false;
            foreach (SelectionCondition c in selection.Items)
                if (c.Operation == SelectionCondition.OperationEnum.Add) { selected |= term; term = c.Contains(new EntityID(1, 1)); }
                else term &= !c.Contains(new EntityID(1, 1));
            Assert.False(selected | term);
        }
    }
}
