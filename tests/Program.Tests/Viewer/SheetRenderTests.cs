// Sheets, 2D, on the started viewer ("Viewer" collection): every call into the PDF renderer has its entry
// (the PDFRenderPlugin stand-in, which draws nothing). Two PDF sheets, A101 (842 x 595 points) and A102 (595 x 842), in
// a local project opened in the viewer, A101 loaded on the sheet view as SheetsTests loads it.
//  - markups: the markup editor opened on the sheet as the sheet's create-issue mode opens it (SheetCreateIssueMode);
//    a line, then a text, dragged out with its tools; the text written (as its text box's edit ends) and measured
//    natively, so its box grows to fit; the text put behind the line and the line deleted through the sheet layer's
//    markup manager (as the editor's order and delete commands do); Done: the kept text saved with the sheet's issue
//    as SheetFullscreenLogic.HandleIssueCreated saves it.
//  - export: both sheets, with the issues' markups, exported to one PDF as the viewer's export runs it
//    (SheetExport.Handler.Export, the native save dialog answered with a folder, the export run on the progress screen
//    to its message): a page per sheet, each of its size.
//  - stamp picture: the sheet stamps mode's screenshot of the sheet (StampsHelperShared.GetScreenshotParams, then
//    VectorDocumentProcessor.AsyncCreateScreenshot), a PNG of the size asked, with its preview.
extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ralveto;
using UnityEngine;
using vim;
using Xunit;
using Markers2 = viewer::Markers2;
using SheetsHelper = viewer::SheetsHelper;
using V = viewer::aux;
using Vector2 = UnityEngine.Vector2;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class SheetRenderTests : IAsyncLifetime
    {
        readonly StartedViewer viewer;
        readonly string files = Path.Combine(Path.GetTempPath(), "sheetrender_" + Guid.NewGuid().ToString("N"));
        readonly List<string> logged = new List<string>();
        LoadedLocalProject opened;
        Project.Sheet a101, a102;
        viewer::PDVFSheetView5 view;

        public SheetRenderTests(StartedViewer viewer) => this.viewer = viewer;

        Project.Sheet AddSheet(Project project, string name, int width, int height)
        {
            var pdf = Path.Combine(files, name + ".pdf");
            File.WriteAllText(pdf, $"%PDF-1.4\n1 0 obj << /Type /Page /MediaBox [0 0 {width} {height}] >> endobj\n%%EOF\n");
            var thumb = Path.Combine(files, name + ".png");
            File.WriteAllText(thumb, name);
            var sheet = project.AddSheet(new List<string> { "Plans", name }, thumb, pdf, Path.Combine(files, name + "M.tmp"), ralveto.db.DocumentContentSubType.sheet_pdf, 0, 0, null, false);
            Assert.NotNull(sheet);
            return sheet;
        }

        void Log(string condition, string stackTrace, LogType type)
        {
            lock (logged) logged.Add(condition + " @ " + stackTrace);
        }

        public async Task InitializeAsync()
        {
            Directory.CreateDirectory(files);
            opened = await LoadedLocalProject.OpenAsync(project =>
            {
                a101 = AddSheet(project, "A101", 842, 595);
                a102 = AddSheet(project, "A102", 595, 842);
            });
            Application.logMessageReceivedThreaded += Log;
            // A101 on the sheet view of the viewer's sheet screen
            var file = Load<viewer::loader.ICdeFileResult>(new viewer::loader.SheetDocFileLoader(a101));
            Assert.Equal(viewer::loader.CdeResult.SUCCESS, file.GetResult(out var loaded));
            view = ViewerProject.SheetView;
            var page = Load(new viewer::loader.PdfPageLoader(view, loaded.Value.path.nn, a101.UUID, 0, false, new viewer::Page(0), true, new Vector2(800, 600)));
            Assert.Equal(viewer::VectorDocumentProcessor.OpenResultCode.Success, page.res);
        }

        public async Task DisposeAsync()
        {
            Application.logMessageReceivedThreaded -= Log;
            view.Clear();
            await opened.CloseAsync();
            Directory.Delete(files, true);
        }

        /// <summary>Runs the viewer's frames until the loader answers.</summary>
        T Load<T>(viewer::loader.ILoader<T> loader)
        {
            var answer = new TaskCompletionSource<T>();
            loader.Load(r => answer.TrySetResult(r));
            Until(() => answer.Task.IsCompleted);
            return answer.Task.Result;
        }

        /// <summary>Runs the viewer's frames (its main-thread actions: the renderer's answers) until the condition holds.</summary>
        void Until(Func<bool> condition)
        {
            for (int i = 0; i < 500 && !condition(); i++)
            {
                viewer.Frames(1);
                Thread.Sleep(10);
            }
            Assert.True(condition(), "the viewer did not answer");
        }

        /// <summary>What the renderer's worker thread logged failing (VectorDocumentProcessor.threadStep's catch).</summary>
        string[] RendererFailures()
        {
            lock (logged) return logged.Where(l => l.StartsWith("VectorDocumentProcessor thread:")).ToArray();
        }

        static T Part<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(owner);

        /// <summary>An issue on the sheet's middle with the given markups, as SheetFullscreenLogic.HandleIssueCreated
        /// creates one from the editor's result.</summary>
        static async Task<Marker> CreateIssue(Project.Sheet sheet, viewer::markup.create.ReturnData returned)
        {
            viewer::aux.MarkupHelper.ExtractDataFor2DIssue(returned.markupsOverSheet, returned.markupsOverImage, out var vimMarkups, out var pinData);
            Assert.NotNull(pinData);
            var issueData = returned.createIssueTemplate;
            issueData.nn.SetPinData(pinData.GetApplyData());
            var (res, issue) = await Markers2.Instance.UserFinishedMarkerCreation(CancellationToken.None, new Markers2.IssueCreateData
            {
                templateDataNN = issueData,
                issueScreenshot = new V.SnapshotAndPreview(new V.LocalTexture(new Texture2D(64, 48))),
                applyIssueView = false,
                sheetData = SheetsHelper.GetSheetData(sheet, null, pinData.pos),
                markups = vimMarkups,
            });
            Assert.Equal(amazon.lib.Result.OK, res);
            return Marker.api.GetLoaded(issue.data.GUID);
        }

        [Fact]
        public async Task A_line_and_a_text_drawn_on_the_sheet_are_measured_reordered_and_deleted_and_the_kept_text_is_saved_with_its_issue()
        {
            var editor = V.LSingleton<viewer::MarkupEditor>.Instance;
            var gui = V.Singleton<viewer::GUICreateIssueMarkup>.Instance;
            // the UI's event system and iGUI root (as IssueCreateModeTests has them)
            if (UnityEngine.EventSystems.EventSystem.current == null)
                new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            if (iGUI.iGUIRoot.instance == null)
                new GameObject("iGUIRoot").AddComponent<iGUI.iGUIRoot>();
            viewer::markup.create.ReturnData returned = null;
            var open = new viewer::markup.create.OpenData(viewer::markup.create.OpenData.Mode.eCREATION, r => returned = r, () => { })
            {
                enterSetPositionMode = true,
                enabledPositioning = viewer::markup.create.OpenData.PositionMode.Mode2D,
            };
            open.SetSheetPart(view, a101, view, view, (List<viewer::markup.IRawData>)null);
            editor.Open(open);
            try
            {
                var layer = gui.markupsOnSheet;
                var drawing = (viewer::IGestureHandler2)editor;
                var rect = view.GetDocumentRect();
                void Drag(viewer::ui.common.ToggleButton2 tool, Vector2 from, Vector2 by)
                {
                    tool.FireOnClick();
                    Assert.True(drawing.DragStart(rect.position + from, new Vector2(5, 5)));
                    drawing.Drag(rect.position + from, by);
                    drawing.FinishDrag(false);
                    viewer.Frames(1);
                }
                // a line, then a text box too small for its text
                Drag(gui.toolbar.line, new Vector2(100, 100), new Vector2(200, 50));
                var line = layer.GetShape(layer.GetMarkupsCount() - 1);
                Drag(gui.toolbar.text, new Vector2(300, 300), new Vector2(150, 5));
                var text = (viewer::markup.create.MPRect)layer.GetShape(layer.GetMarkupsCount() - 1);
                var small = text.size;
                var edit = gui.guiEditText;
                Assert.True(edit.Visible);
                var field = Part<viewer::ui.text.MultilineField>(edit, "textField");
                foreach (var c in "Door 12 is missing its fire stop")
                    field.ProcessEvent(new viewer::ui.common.EventWrapper(new Event { type = EventType.KeyDown, character = c }));
                Part<viewer::ui.common.Element>(edit, "confirm").FireOnClick();
                Assert.Equal("Door 12 is missing its fire stop", text.text);
                // measured by the renderer, the box grows to the lines its text wraps into at its width
                Until(() => text.size.y > small.y);
                Assert.Equal(small.x, text.size.x);

                // the text behind the line, then the line deleted
                Assert.True(layer.ChangeOrder(viewer::markup.eDrawOrederOperation.SEND_TO_BACK, text, out _));
                Assert.True(layer.GetMarkupIndex(text) < layer.GetMarkupIndex(line));
                layer.RemoveMarkup(line);
                Assert.Equal(-1, layer.GetMarkupIndex(line));
                viewer.Frames(5);
                Until(() => !Part<bool>(viewer::MarkupsViewDecorator.Get(viewer::MarkupsViewDecorator.TextureType.SheetMarkupsRT).MarkupsView, "renderInvalidated"));
                viewer.Frames(5);
                Assert.Empty(RendererFailures());

                gui.doneCreatingMode.FireOnClick();
                Until(() => returned != null);
            }
            finally
            {
                editor.Close();
                // the text box's field left without the focus its typing took: the stand-in's scene holds it beside its
                // box, not in it, so the box hidden leaves the field shown and focused (it would take the next tests'
                // hotkeys)
                viewer::FocusManager.Instance.FocusedControl = null;
            }

            var stored = await CreateIssue(a101, returned);
            var markup = Assert.Single(stored.Markups);
            Assert.Equal(Marker.MarkupType.Text, markup.type);
            Assert.Equal("Door 12 is missing its fire stop", markup.text_data.text);
            Assert.Equal(a101.UUID, stored.sheet.UUID);
        }

        [Fact]
        public async Task Sheets_exported_to_PDF_with_their_issues_markups_get_a_page_each_of_their_size()
        {
            // an issue on each sheet with a rectangle drawn on it
            foreach (var sheet in new[] { a101, a102 })
            {
                var (res, _) = await Markers2.Instance.UserFinishedMarkerCreation(CancellationToken.None, new Markers2.IssueCreateData
                {
                    templateDataNN = viewer::GeneralHelper.CreateNN(new viewer::IssueTemplateData("Check " + sheet.Name)).Value,
                    issueScreenshot = new V.SnapshotAndPreview(new V.LocalTexture(new Texture2D(64, 48))),
                    sheetData = SheetsHelper.GetSheetData(sheet, null, new Vector2(0.5f, 0.5f)),
                    markups = viewer::aux.MarkupHelper.ConvertMarkupsForIssueSave(new List<viewer::markup.IRawData>
                        { new viewer::markup.RectMarkupData(viewer::markup.eRectType.RECT, new Vector2(0.3f, 0.2f), new Vector2(0.1f, 0.05f)).Convert2Raw() }),
                });
                Assert.Equal(amazon.lib.Result.OK, res);
            }
            var export = Path.Combine(files, "export");
            Directory.CreateDirectory(export);
            // the sheets list's export of both sheets into one file, its issues as markups; the save dialog answered with
            // the folder (its stand-in), the export run on the progress screen to its message
            Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_SAVE_FOLDER", export);
            try
            {
                new viewer::SheetExport.Handler().Export(new List<Project.Sheet> { a101, a102 }, new viewer::ExportToPdfOptions
                {
                    pdfFormat = viewer::ExportToPdfOptions.PDFFormat.MULTIPLE_PAGE,
                    issuesIncluded = viewer::ExportToPdfOptions.IssuesIncluded.ALL,
                    issuesFormat = viewer::ExportToPdfOptions.IssuesFormat.MARKUPS,
                });
                Until(() => { lock (logged) return logged.Any(l => l.StartsWith("Export to pdf:  success")); });
            }
            finally { Environment.SetEnvironmentVariable("PCNATIVEDIALOGS_SAVE_FOLDER", null); }

            Assert.True(Directory.GetFiles(export).Length == 1, string.Join("\n", logged));
            var pdf = File.ReadAllText(Assert.Single(Directory.GetFiles(export)), System.Text.Encoding.GetEncoding(28591));
            Assert.Contains("/Type /Pages /Count 2", pdf);
            var sizes = System.Text.RegularExpressions.Regex.Matches(pdf, @"/Type /Page /Parent 2 0 R /MediaBox \[0 0 (\d+) (\d+)\]")
                .Cast<System.Text.RegularExpressions.Match>().Select(m => (m.Groups[1].Value, m.Groups[2].Value)).ToArray();
            Assert.Equal(new[] { ("842", "595"), ("595", "842") }, sizes);
            Assert.Empty(RendererFailures());
        }

        [Fact]
        public void The_stamp_modes_picture_of_the_sheet_is_a_PNG_of_the_size_asked()
        {
            var stamp = new viewer::StampType(new MarkerPreset(MarkerPreset.NodeRole.Node, "Fire stop missing") { StampAbbr = "FS" },
                new viewer::StampCategoryVim(new MarkerPreset(MarkerPreset.NodeRole.Category, "Fire")));
            var sheetData = SheetsHelper.GetSheetData(a101, null, new Vector2(0.5f, 0.5f));
            var parameters = viewer::StampsHelperShared.GetScreenshotParams(sheetData, stamp, 1, true, view.SheetExtents);
            V.SnapshotAndPreview picture = null;
            viewer::VectorDocumentProcessor.Instance.AsyncCreateScreenshot(a101, view.SheetPath, parameters, p => picture = p);
            Until(() => picture != null);

            (int, int) Size(byte[] png)
            {
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, png.Take(8));
                int At(int i) => png[i] << 24 | png[i + 1] << 16 | png[i + 2] << 8 | png[i + 3];
                return (At(16), At(20));
            }
            Assert.Equal((parameters.ImageWidth, parameters.ImageHeight), Size(picture.Snapshot));
            Assert.Equal((600, 400), (parameters.ImageWidth, parameters.ImageHeight));
            Assert.Equal((parameters.SnapshotWidth, parameters.SnapshotHeight), Size(picture.Preview));
        }

        /// <summary>A sheet's preview asked as SheetsHelper's CDE convert asks it (VectorDocumentProcessor.AsyncGetSheetPreview),
        /// into a folder that is gone: the renderer cannot write it and answers false.</summary>
        [Fact]
        public void A_sheet_preview_that_cannot_be_written_is_answered_false()
        {
            bool? answer = null;
            viewer::VectorDocumentProcessor.Instance.AsyncGetSheetPreview(view.SheetPath, 0, 0, Path.Combine(files, "gone", "A101.png"), null,
                Path.Combine(files, "A101.meta"), () => true, r => answer = r);
            Until(() => answer != null);
            Assert.False(answer);
            Assert.Empty(RendererFailures());
        }
    }
}
