// Issue 47, job 4: the started viewer's objects tree (V50's ObjectsTreeV50_UI) hooks its list's scrolls (its MyScroll
// columns' act and upd, its middle column's MyScrollbar, as the scene holds it): as the tree's scroll moves, its rows
// are rebuilt for what then shows, and its checkbox column follows.
extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Program.Tests.Importers;
using Xunit;
using Node = viewer::V50.ObjectsTreeNodeRegular;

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
            // twelve unit boxes in a new local project, written as ViewerProject writes its four
            var obj = Path.Combine(Path.GetTempPath(), "viewer_" + Guid.NewGuid().ToString("N") + ".obj");
            File.WriteAllText(obj, string.Concat(Enumerable.Range(0, 12).Select(i => Ifc.IfcProgramTests.Box("Box" + i, 8 * i, (-2.0 * i - 1, -1, 0), (-2.0 * i, 0, 1)))));
            using var prj = new ImporterProject(obj);
            Assert.True(ImportObjTests.Export(obj, prj).result.IsOk);
            File.Delete(obj);
            prj.ProcessAndMoveToViewer();
            ViewerProject.WithIssueStore(prj);
            var ui = UnityEngine.Object.FindObjectOfType<viewer::V50.ObjectsTreeV50_UI>(true);
            try
            {
                Assert.True(ViewerProject.OpenFully(viewer, prj.Project.GetProjectReference().FilePath).IsOk);
                // the selection tree's window, its folders opened by their rows' arrows: fourteen rows, seven shown at the top
                viewer::aux.LSingleton<viewer::Panels3D>.Instance.Open_SelectionTree();
                viewer.Frames(2);
                var tree = viewer::aux.LSingleton<viewer::V50.ObjectsTree>.Instance;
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
                Assert.Equal(14, rows.Count);
                Assert.Equal(7, rows.Count(r => r.IsViewExist));
                Assert.True(rows[0].IsViewExist && !rows.Last().IsViewExist);

                // scrolled to its end, as its scrollbar takes it
                var list = ui.listBuilder;
                list.scrollMiddle.verticalNormalizedPosition = 0;
                viewer.Frames(10);
                Assert.True(!rows[0].IsViewExist && rows.Last().IsViewExist);
                Assert.Equal(0, list.scrollLeft.verticalNormalizedPosition);
                Assert.Equal(list.scrollMiddle.content.anchoredPosition, list.scrollLeft.content.anchoredPosition);
            }
            finally
            {
                ui.layoutElement.closeButton.onClick.Invoke();
                ViewerProject.CloseFully(viewer);
            }
        }
    }
}
