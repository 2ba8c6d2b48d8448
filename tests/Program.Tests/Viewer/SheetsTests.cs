// Sheets, 2D, on the started viewer ("Viewer" collection): a local project on its viewer revision
// with a PDF sheet (842 x 595 points) whose plan viewport (as SheetsHelper.SetPortFromTransform cuts one) shows the
// scene at 0.01 m a point, opened in the viewer (LoadedProject.SetLoaded, its issues as IssueTrackerTests opens them).
//  - load: the sheet viewer's chain, SheetDocFileLoader (the sheet's file) then PdfPageLoader on the sheet screen's
//    view (its PDVFSheetView5, as the start's scene holds it), through VectorDocumentProcessor and the PDFRenderPlugin stand-in.
//  - calibrate and measure: the calibration mode's result applied to a whole-page viewport and saved with the sheet
//    (SheetMeasurement's save), the measure tool's calculator built as SheetMeasurement.SetupDistanceCalculator builds it.
//  - issue: SheetFullscreenLogic.HandleIssueCreated's data (SheetsHelper.GetSheetData) to Markers2.
//  - jump to 3D: SheetJump3DMode's point (SheetsHelper.TransformSheetPosition2Scene).
extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using ralveto;
using UnityEngine;
using vim;
using Xunit;
using Edge = viewer::markup.create.Edge;
using M2D = viewer::Measurements2D;
using Markers2 = viewer::Markers2;
using SheetsHelper = viewer::SheetsHelper;
using V = viewer::aux;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace Program.Tests.Viewer
{
    /// <summary>A new local project on its viewer revision opened in the viewer as ProjectControl opens it (its issues
    /// with events, LoadedProject.SetLoaded), as the desktop build's own (no hub keeps its branch in sync); closed and
    /// deleted again with the flags it set put back.</summary>
    sealed class LoadedLocalProject
    {
        public Project Project { get; private set; }
        bool consolidated, viewerConsolidated;

        /// <summary>openOrCreate: the project's kind (a local one unless told; ExportMediaTests opens a cloud project's cache).</summary>
        public static async Task<LoadedLocalProject> OpenAsync(Action<Project> beforeLoad = null, Func<string, Project> openOrCreate = null)
        {
            var opened = new LoadedLocalProject { consolidated = ralveto.Utils.GlobalConfig.IsBinaryConsolidated, viewerConsolidated = viewer::config.StartupSettings.IsBinaryConsolidated };
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = true;
            viewer::config.StartupSettings.IsBinaryConsolidated = true;
            var project = opened.Project = (openOrCreate ?? (path => Project.OpenOrCreate(path, null)))(ProjectReference.MakeFilePath("P_" + Guid.NewGuid().ToString("N").Substring(0, 12)));
            var rev = project.initProjectV4("Sheets", null, default);
            project.Prj4_SelectRevisonById(rev.id, false);
            project.GetRevisionParamsLocal(null);
            Assert.True(project.Prj4_CreateViewerRevision());
            project.Prj4_SelectRevisonById(project.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.Viewer), true);
            var args = new MarkerAPI.OpenProjectArgs { project = project, enable_events = true };
            var res = Marker.api.OpenProject(args);
            if (res.res == Result.NeedsUpdate)
                res = await Marker.api.UpdateAndOpenProject(new vim.AppOp.Context("LoadedLocalProject"), args);
            Assert.True(res.IsOk, res.ToString());
            beforeLoad?.Invoke(project);
            viewer::LoadedProject.SetLoaded(project);
            return opened;
        }

        public async Task CloseAsync()
        {
            await viewer::LoadedProject.ResetIfLoaded();
            Marker.api.CloseProject();
            var dir = Path.Combine(Path.GetDirectoryName(Project.ProjectPath), Path.GetFileNameWithoutExtension(Project.ProjectPath));
            Project.Dispose();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            if (File.Exists(Project.ProjectPath)) File.Delete(Project.ProjectPath);
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = consolidated;
            viewer::config.StartupSettings.IsBinaryConsolidated = viewerConsolidated;
        }

    }

    [Collection("Viewer")]
    public class SheetsTests : IAsyncLifetime
    {
        readonly StartedViewer viewer;
        readonly string files = Path.Combine(Path.GetTempPath(), "sheets_" + Guid.NewGuid().ToString("N"));
        LoadedLocalProject opened;
        Project.Sheet sheet;

        public SheetsTests(StartedViewer viewer) => this.viewer = viewer;

        public async Task InitializeAsync()
        {
            Directory.CreateDirectory(files);
            opened = await LoadedLocalProject.OpenAsync(project =>
            {
                var pdf = Path.Combine(files, "A101.pdf");
                File.WriteAllText(pdf, "%PDF-1.4\n1 0 obj << /Type /Page /MediaBox [0 0 842 595] >> endobj\n%%EOF\n");
                var thumb = Path.Combine(files, "A101.png");
                File.WriteAllText(thumb, "A101");
                sheet = project.AddSheet(new List<string> { "Plans", "A101" }, thumb, pdf, Path.Combine(files, "A101M.tmp"), ralveto.db.DocumentContentSubType.sheet_pdf, 0, 0, null, false);
                Assert.NotNull(sheet);
                // the plan's viewport: the sheet's left-bottom corner at the origin, x to the east, up the sheet to the north
                var body = SSheet.Create("A101", sheet.UUID);
                body.outline = new BoundingBox2 { minPt = new Vector2d { x = 0, y = 0 }, maxPt = new Vector2d { x = 842, y = 595 } };
                SheetsHelper.SetPortFromTransform(sheet, Vector3.zero, Vector3.right, Vector3.down, Vector3.forward, 0.01f, out var port,
                    new Rect(0, 0, 842, 595), new Rect(0, 0, 1, 1));
                body.viewPorts = new List<SViewPort> { port };
                Assert.True(sheet.UpdateSSheet(body, Project.SheetBodyChange.ChangeType.Viewport));
            });
        }

        public async Task DisposeAsync()
        {
            ViewerProject.SheetView.Clear();
            await opened.CloseAsync();
            Directory.Delete(files, true);
        }

        /// <summary>Runs the viewer's frames until the loader answers.</summary>
        T Load<T>(viewer::loader.ILoader<T> loader)
        {
            var answer = new TaskCompletionSource<T>();
            loader.Load(r => answer.TrySetResult(r));
            for (int i = 0; i < 300 && !answer.Task.IsCompleted; i++)
            {
                viewer.Frames(1);
                Thread.Sleep(10);
            }
            Assert.True(answer.Task.IsCompleted, "the loader did not answer");
            return answer.Task.Result;
        }

        /// <summary>The sheet view of the viewer's sheet screen (cleared after the test).</summary>
        static viewer::PDVFSheetView5 SheetView() => ViewerProject.SheetView;

        static Edge[] Line(params Vector2[] points) => points.Zip(points.Skip(1), (a, b) => new Edge(a, b)).ToArray();

        /// <summary>The measure tool's calculator over the sheet as saved (SheetMeasurement.Show).</summary>
        M2D.CommonSheetDistanceCalculator Calculator(Vector2 size)
        {
            var ports = (sheet.sheet.userViewports ?? new List<SUserViewPort>()).Select(p => new M2D.CustomViewport(p)).ToList();
            return new M2D.CommonSheetDistanceCalculator(sheet, null, new M2D.CustomViewportDistanceCalculator(size, ports), size);
        }

        [Fact]
        public async Task A_sheet_loads_is_calibrated_and_measured_gets_an_issue_and_jumps_to_3D()
        {
            // load
            var file = Load<viewer::loader.ICdeFileResult>(new viewer::loader.SheetDocFileLoader(sheet));
            Assert.Equal(viewer::loader.CdeResult.SUCCESS, file.GetResult(out var loaded));
            var view = SheetView();
            var page = Load(new viewer::loader.PdfPageLoader(view, loaded.Value.path.nn, sheet.UUID, 0, false, new viewer::Page(0), true, new Vector2(800, 600)));
            Assert.Equal(viewer::VectorDocumentProcessor.OpenResultCode.Success, page.res);
            Assert.Equal(0, page.page);
            Assert.Equal(new Vector2(842, 595), view.SheetExtents);

            // measured in the plan's viewport: 421 points across is 4.21 m
            Assert.True(Calculator(view.SheetExtents).TryCalculate(Line(new Vector2(0.25f, 0.5f), new Vector2(0.75f, 0.5f)), out var planDistances));
            Assert.Equal(4.21f, planDistances.Single(), 3);

            // calibrated: the whole page at 1 in = 1 ft (a paper foot is 12 ft); the calibration comes first
            var whole = new M2D.CustomViewport { Name = "Page", IsWholePage = true };
            whole.ApplyCalibrationData(new M2D.CalibrationData { Done = true, CustomScale = new M2D.CustomScale
                { PageValue = 1, PageUnits = viewer::ePageUnits.Inches, SceneValue = 1, SceneUnits = viewer::eSceneUnits.DecimalFeet } });
            var body = sheet.sheet;
            body.userViewports = new List<SUserViewPort> { whole.Convert2VimUserViewport() };
            Assert.True(sheet.UpdateSSheet(body, Project.SheetBodyChange.ChangeType.Meta));
            var calculator = Calculator(view.SheetExtents);
            // 72 points across is one inch of paper: 1 ft
            Assert.True(calculator.TryCalculate(Line(new Vector2(0, 0.5f), new Vector2(72f / 842, 0.5f)), out var distances));
            Assert.Equal(1f, distances.Single(), 3);
            // a square of 72 x 72 points: 1 sq ft
            Assert.True(calculator.TryGetArea(new[] { new Vector2(0.1f, 0.1f), new Vector2(0.1f + 72f / 842, 0.1f),
                new Vector2(0.1f + 72f / 842, 0.1f + 72f / 595), new Vector2(0.1f, 0.1f + 72f / 595) }, out var area));
            Assert.Equal(1f, area, 3);

            // an issue at the sheet's middle: pinned on the sheet, mapped into the plan
            var at = new Vector2(0.5f, 0.5f);
            var (res, issue) = await Markers2.Instance.UserFinishedMarkerCreation(CancellationToken.None, new Markers2.IssueCreateData
            {
                templateDataNN = viewer::GeneralHelper.CreateNN(new viewer::IssueTemplateData("Door missing")).Value,
                issueScreenshot = new V.SnapshotAndPreview(new V.LocalTexture(new Texture2D(64, 48))),
                sheetData = SheetsHelper.GetSheetData(sheet, SheetsHelper.GetRevisionVimData(viewer::SheetRevision.GenerateLastVersion(viewer::GeneralHelper.CreateNN(sheet).Value).nn), at),
            });
            Assert.Equal(Result.OK, res);
            Assert.True(viewer::MarkersHelperShared.IsMarkerCreatedOnSheet(issue.selectedData, sheet.UUID));
            var stored = Marker.api.GetLoaded(issue.data.GUID);
            Assert.Equal(sheet.UUID, stored.sheet.UUID);

            // jump to 3D from the same point: 4.21 m east, 2.975 m north of the origin
            Assert.True(SheetsHelper.TransformSheetPosition2Scene(sheet, at, out var jump));
            Assert.Equal(4.21f, jump.scenePos.x, 3);
            Assert.Equal(2.975f, jump.scenePos.z, 3);
            Assert.Equal(Vector3.down, jump.portNormal);
        }

        [Fact]
        public void The_sheets_revisions_show_loading_until_they_are_loaded()
        {
            // the revisions panel's holder (SheetViewer, the gallery's info panel): loading until it reports them all
            var revisions = new viewer::RevisionStory.SheetRevisionsHolder(sheet);
            var loaded = new TaskCompletionSource<bool>();
            revisions.OnChanged += done => { if (done) loaded.TrySetResult(revisions.IsLoading.Value); };
            revisions.LoadOnce();
            Assert.True(revisions.IsLoading.Value);
            for (int i = 0; i < 300 && !loaded.Task.IsCompleted; i++)
            {
                viewer.Frames(1);
                Thread.Sleep(10);
            }
            revisions.Deactivate();
            Assert.True(loaded.Task.IsCompleted, "the revisions were not loaded");
            Assert.False(loaded.Task.Result);
            Assert.NotEmpty(revisions.GetRevisions());
        }

        [Fact]
        public void A_stale_page_index_opens_the_first_page_and_a_file_that_is_no_PDF_is_refused_with_its_code()
        {
            var file = Load<viewer::loader.ICdeFileResult>(new viewer::loader.SheetDocFileLoader(sheet));
            Assert.Equal(viewer::loader.CdeResult.SUCCESS, file.GetResult(out var loaded));
            var view = SheetView();
            var size = new Vector2(800, 600);
            // the sheet's page 3 of a one-page file: asked for the count first, the loader falls back to page 0
            var page = Load(new viewer::loader.PdfPageLoader(view, loaded.Value.path.nn, sheet.UUID, 0, false, new viewer::Page(3), true, size));
            Assert.Equal((0, viewer::VectorDocumentProcessor.OpenResultCode.Success), (page.page.Value, page.res));
            // asked as it is, the page is out of range
            page = Load(new viewer::loader.PdfPageLoader(view, loaded.Value.path.nn, sheet.UUID, 0, false, new viewer::Page(3), false, size));
            Assert.Equal((null, viewer::VectorDocumentProcessor.OpenResultCode.PageIndexOutOfRange), (page.page, page.res));

            var text = Path.Combine(files, "notes.pdf");
            File.WriteAllText(text, "not a PDF");
            page = Load(new viewer::loader.PdfPageLoader(view, text, sheet.UUID, 0, false, new viewer::Page(0), false, size));
            Assert.Equal((null, viewer::VectorDocumentProcessor.OpenResultCode.UnknownFileType), (page.page, page.res));
            page = Load(new viewer::loader.PdfPageLoader(view, Path.Combine(files, "gone.pdf"), sheet.UUID, 0, false, new viewer::Page(0), false, size));
            Assert.Equal(viewer::VectorDocumentProcessor.OpenResultCode.ErrorWhileOpenFile, page.res);
        }

        [Fact]
        public void A_calibrated_viewport_is_measured_by_its_scale_and_the_plan_measures_the_rest()
        {
            var size = new Vector2(842, 595);
            // the left half calibrated at a preset scale
            var left = new M2D.CustomViewport { Name = "Left", UV = new Rect(0, 0, 0.5f, 1) };
            left.ApplyCalibrationData(new M2D.CalibrationData { Done = true, UsePreset = true, PresetScale = viewer::ePresetScale.OneTo10, CustomScale = new M2D.CustomScale() });
            var body = sheet.sheet;
            body.userViewports = new List<SUserViewPort> { left.Convert2VimUserViewport() };
            Assert.True(sheet.UpdateSSheet(body, Project.SheetBodyChange.ChangeType.Meta));
            var calculator = Calculator(size);

            var inLeft = Line(new Vector2(0.1f, 0.5f), new Vector2(0.1f + 72f / 842, 0.5f));
            Assert.True(calculator.TryCalculate(inLeft, out var scaled));
            Assert.Equal(M2D.CustomViewportExtensions.ScaleValue(viewer::ePresetScale.OneTo10, 1 / 12.0), scaled.Single(), 4); // an inch of paper, in feet, at the preset
            // a line crossing into the right half is the plan's: 0.01 m a point
            Assert.True(calculator.TryCalculate(Line(new Vector2(0.4f, 0.5f), new Vector2(0.6f, 0.5f)), out var plan));
            Assert.Equal(0.2f * 842 * 0.01f, plan.Single(), 3);
            // the plan's area of a 100 x 100 point square: 1 sq m
            Assert.True(calculator.TryGetArea(new[] { new Vector2(0.6f, 0.2f), new Vector2(0.6f + 100f / 842, 0.2f),
                new Vector2(0.6f + 100f / 842, 0.2f + 100f / 595), new Vector2(0.6f, 0.2f + 100f / 595) }, out var area));
            Assert.Equal(1f, area, 3);
        }

        [Fact]
        public void Off_the_plan_a_point_neither_jumps_to_3D_nor_is_measured_and_its_issue_stays_on_the_sheet()
        {
            var body = sheet.sheet;
            var port = body.viewPorts.Single();
            // the plan's viewport shrunk to the sheet's left half
            port.boxMax = new vim.Vector3 { x = 421, y = 595, z = 0 };
            Assert.True(sheet.UpdateSSheet(body, Project.SheetBodyChange.ChangeType.Viewport));
            var off = new Vector2(0.75f, 0.5f);

            Assert.False(SheetsHelper.TransformSheetPosition2Scene(sheet, off, out _));
            Assert.False(Calculator(new Vector2(842, 595)).TryCalculate(Line(off, new Vector2(0.9f, 0.5f)), out _));
            var data = SheetsHelper.GetSheetData(sheet, null, off);
            Assert.Null(data.mappingData);
            Assert.NotNull(SheetsHelper.GetSheetData(sheet, null, new Vector2(0.25f, 0.5f)).mappingData);
        }
    }
}
