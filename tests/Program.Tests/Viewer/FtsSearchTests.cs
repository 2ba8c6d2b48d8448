// Full-text search. The 032 half: the FTS store finds a document by a word of its text
// (FtsConnectionFactory as FtsWrapper opens it). The viewer's half (FtsManagerSearchTests): FtsManager
// indexes the text of the loaded project's vector sheets (the page text stored as each sheet's meta by a CAD
// export through 002 or the viewer's sheet import) into that store, and the document gallery's content
// filter (FilterByContent) finds a sheet by a word on its page.
extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using FTS.Core;
using ralveto;
using Xunit;
using FilterByContent = viewer::documents.v2.filtering.FilterByContent;
using FtsManager = viewer::fts.FtsManager;
using LoadedProject = viewer::LoadedProject;

namespace Program.Tests.Viewer
{
    public class FtsSearchTests : IDisposable
    {
        private readonly string dbPath = Path.Combine(Path.GetTempPath(), "fts_" + Guid.NewGuid().ToString("N") + ".db");

        public void Dispose()
        {
            try { File.Delete(dbPath); } catch (IOException) { }
        }

        private static FtsDoc Doc(string key, string text, long fingerprint = 1) => new FtsDoc(key, Encoding.UTF8.GetBytes(text), fingerprint);

        [Fact]
        public async Task Search_finds_the_element_by_a_property_value()
        {
            var fts = FtsConnectionFactory.Create(dbPath);
            await fts.AddOrUpdateAsync(new IFtsDocument[] {
                Doc("wall-1", "Basic Wall Material Concrete C30 Level 1"),
                Doc("door-7", "Single Door Material Oak Level 2"),
            });

            Assert.Equal(new[] { "door-7" }, (await fts.GetKeysByContentAsync("Oak")).ToArray());
            Assert.Equal(new[] { "wall-1" }, (await fts.GetKeysByContentAsync("Concrete")).ToArray());
            Assert.Empty(await fts.GetKeysByContentAsync("Steel"));
        }

        [Fact]
        public async Task Removed_or_updated_element_is_found_by_its_new_text_only()
        {
            var fts = FtsConnectionFactory.Create(dbPath);
            await fts.AddOrUpdateAsync(Doc("wall-1", "Material Concrete"));
            await fts.AddOrUpdateAsync(Doc("door-7", "Material Oak"));

            await fts.AddOrUpdateAsync(Doc("wall-1", "Material Brick", 2));
            await fts.RemoveByKeyAsync("door-7");

            Assert.Empty(await fts.GetKeysByContentAsync("Concrete"));
            Assert.Empty(await fts.GetKeysByContentAsync("Oak"));
            Assert.Equal(new[] { "wall-1" }, (await fts.GetKeysByContentAsync("Brick")).ToArray());
            var fingerprint = (await fts.GetAllFingerprintsAsync()).Single();
            Assert.Equal(("wall-1", 2L), (fingerprint.Uuid, fingerprint.Fingerprint));
        }
    }

    /// <summary>
    /// A local project on its viewer revision (as ProjectOpener.selectRevison picks it) with PDF sheets (a CAD's,
    /// exported through 002, or imported in the viewer as SheetsImport imports them), opened in the viewer
    /// (LoadedProject.SetLoaded, where the open ends).
    /// </summary>
    [Collection("Viewer")]
    public class FtsManagerSearchTests : IDisposable
    {
        readonly string folder = "P_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        readonly string files = Path.Combine(Path.GetTempPath(), "fts_sheets_" + Guid.NewGuid().ToString("N"));
        Project project;
        readonly (vim.HostApp.Runtime runtime, vim.HostApp.Id id) host = (vim.HostApp.runtime, vim.HostApp.id);

        public FtsManagerSearchTests(StartedViewer viewer)
        {
            // The viewer's runtime (AppEntryPointBase.Initialize).
            SetHost((viewer::aux.PlatformHelperShared.Runtime, vim.HostApp.Id.Viewer));
            using (var created = Project.OpenOrCreate(ProjectReference.MakeFilePath(folder), null))
            {
                var rev = created.initProjectV4("Sheets " + folder, null, default);
                created.SelectRevisonById(rev.id, false);
                created.GetRevisionParamsLocal(null);
                Assert.True(created.Prj4_CreateViewerRevision());
            }
            project = OpenOnViewerRevision();
            Directory.CreateDirectory(files);

            // the started viewer (StartedViewer) made the FTS manager; the project is the desktop build's own (no hub
            // keeps its branch in sync), as Core/IssuesTests runs it
            Assert.NotNull(FtsManager.Instance);
            viewer::config.StartupSettings.IsBinaryConsolidated = true;
        }

        public void Dispose()
        {
            var db = Path.Combine(viewer::AppEntryPointBase.Instance.CachePath, ".cache", vim.Hash.Long(project.Title) + ".db");
            if (LoadedProject.Instance != project)
                Close(project);
            LoadedProject.ResetIfLoaded().Wait(10000);
            var path = ProjectReference.MakeFilePath(folder);
            foreach (var dir in new[] { files, Path.Combine(Path.GetDirectoryName(path), folder) })
                try { Directory.Delete(dir, true); } catch (IOException) { }
            try { File.Delete(path); File.Delete(db); } catch (IOException) { }
            SetHost(host);
            viewer::config.StartupSettings.IsBinaryConsolidated = false;
        }

        static void SetHost((vim.HostApp.Runtime runtime, vim.HostApp.Id id) app)
        {
            vim.HostApp.Restart();
            vim.HostApp.set(app.runtime, app.id);
        }

        /// <summary>A project the viewer opened but never loaded is closed as LoadedProject.CloseIfErrOpenScene closes it.</summary>
        static void Close(Project opened)
        {
            opened.Prj4_DocumentCacheBeforeCloseProject();
            opened.Dispose();
        }

        /// <summary>The project opened on its viewer revision (ProjectOpener's local open and selectRevison).</summary>
        Project OpenOnViewerRevision()
        {
            var opened = amazon.lib.RevisionControl.OpenProject(new ProjectReference(ProjectReference.MakeFilePath(folder)));
            opened.Prj4_SelectRevisonById(opened.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.Viewer), true);
            return opened;
        }

        sealed class Plans : ralveto.PlansExporter
        {
            public Plans(vimexp.Project prj) : base(prj) { }
            public override string SheetCategoryName => "Sheets";
            public override string SheetExt { get; protected set; } = ".pdf";
        }

        /// <summary>A CAD's PDF sheets exported through 002, each with the thumbnail and page text the preview generator
        /// writes beside it (AppCadMasterClient's paths), then moved to the viewer revision as the share GUI moves an export.</summary>
        void ExportCadSheets(params (string number, string pageText)[] sheets)
        {
            Close(project);
            var viewerHost = (vim.HostApp.runtime, vim.HostApp.id);
            SetHost(host); // the plug-in's and the share GUI's process
            var path = ProjectReference.MakeFilePath(folder);
            int importRev, cadId;
            using (var p = Project.OpenOrCreate(path, null))
            {
                Assert.True(p.CreateRevisionBranch(ralveto.db.ProjectBranchType.import, true, true));
                (importRev, cadId) = (p.currentProjectRev.id, p.Prj4_AddCad(new List<string> { "plans.dwg" }, "plans").id);
            }
            var args = new vim.ExportArgs { project_folder_name = folder, project_revision_id = importRev, document_cad_id = cadId, export_params = new vim.ExportParams { sheets = true } };
            var export = vimexp.Project.OpenProject(new vimexp.Project.ExportContext { CadModelName = "plans", CadModelFilePath = "plans.dwg", AuthoringToolName = "test", ExportArgs = args }, null);
            var plans = new Plans(export);
            foreach (var (number, pageText) in sheets)
            {
                var sheet = new vim.SSheetImport { guid = Guid.NewGuid().ToString("N"), number = number, name = number };
                var name = Path.GetFileName(plans.MakeSheetFilePath(sheet));
                File.WriteAllText(sheet.TempFilePath, "%PDF-1.4\n1 0 obj << /Type /Page /MediaBox [0 0 842 595] >> endobj\n%%EOF\n" + number);
                File.WriteAllText(Path.Combine(plans.ImageOptionsFilePath, Project.SheetContent.GetThumbnailFileName(name)), number);
                vim.SheetText.StoreToFile(Path.Combine(plans.ImageOptionsFilePath, Project.SheetContent.GetMetaFileName(name)), Encoding.UTF8.GetBytes(pageText));
                plans.Add(sheet);
            }
            export.planesExp = plans;
            Assert.True(export.Close().IsOk);
            using (var p = Project.OpenOrCreate(path, null))
            {
                p.SelectRevisonById(importRev, false);
                var moved = p.MoveImportToViewer(new vim.MoveImportToViewerArgs { import_revision_id = importRev, imported_cad_id = cadId }, false);
                Assert.True(moved.IsOk, moved.ToString());
            }
            SetHost(viewerHost);
            project = OpenOnViewerRevision();
        }

        /// <summary>A PDF page's files as the sheet import's preview leaves them: thumbnail, and page text stored as SheetText.</summary>
        (string thumb, string pdf, string meta) PageFiles(string name, string pageText)
        {
            var pdf = Path.Combine(files, name + ".pdf");
            File.WriteAllText(pdf, "%PDF-1.4\n1 0 obj << /Type /Page /MediaBox [0 0 842 595] >> endobj\n%%EOF\n" + name);
            var thumb = Path.Combine(files, name + ".png");
            File.WriteAllText(thumb, name);
            var meta = Path.Combine(files, name + "M.tmp");
            vim.SheetText.StoreToFile(meta, Encoding.UTF8.GetBytes(pageText));
            return (thumb, pdf, meta);
        }

        Project.Sheet Import(string number, string pageText)
        {
            var (thumb, pdf, meta) = PageFiles(number, pageText);
            var sheet = project.AddSheet(new List<string> { "Plans", number }, thumb, pdf, meta, ralveto.db.DocumentContentSubType.sheet_pdf, 0, 0, null, false);
            Assert.NotNull(sheet);
            return sheet;
        }

        /// <summary>The sheets the gallery's filter lets through for the typed text, content search on or off.</summary>
        static async Task<string[]> Filter(string typed, bool byContent, params Project.Sheet[] sheets)
        {
            var filter = new FilterByContent();
            filter.SetFilterByContentEnabled(byContent);
            var changed = new TaskCompletionSource<bool>();
            filter.OnFilterEventChanged += () => changed.TrySetResult(true);
            filter.StringRequest = typed;
            Assert.Same(changed.Task, await Task.WhenAny(changed.Task, Task.Delay(10000)));
            return sheets.Where(s => filter.PassFilter(s, null)).Select(s => s.Name()).ToArray();
        }

        /// <summary>Opens the project in the viewer and waits until its sheets' text answers a search.</summary>
        async Task Open(string indexedWord)
        {
            LoadedProject.SetLoaded(project);
            for (int i = 0; i < 200; i++, await Task.Delay(50))
                if (FtsManager.Instance.FtsWrapper != null && (await FtsManager.Instance.FtsWrapper.GetDocIdsByTextAsync(indexedWord)).Any())
                    return;
            Assert.Fail("the opened project's sheets were not indexed");
        }

        [Fact]
        public async Task Exported_sheet_is_found_by_a_word_on_its_page()
        {
            ExportCadSheets(("A101", "Door schedule Oak veneer"), ("A102", "Wall types Concrete C30"));
            await Open("Oak");
            var sheets = project.GetListSheets(true).ToArray();

            Assert.Equal(new[] { "A101" }, await Filter("oak veneer", true, sheets));
            Assert.Equal(new[] { "A102" }, await Filter("Concrete", true, sheets));
            // The typed text is searched as one phrase, not as separate words.
            Assert.Empty(await Filter("veneer oak", true, sheets));
        }

        [Fact]
        public async Task Without_content_search_only_the_sheet_name_matches()
        {
            var doors = Import("A101", "Door schedule Oak veneer");
            var walls = Import("A102", "Wall types Concrete C30");
            await Open("Oak");

            Assert.Empty(await Filter("Oak", false, doors, walls));
            Assert.Equal(new[] { "A102" }, await Filter("A1*2", false, doors, walls));
        }

        [Fact]
        public void Before_anything_is_typed_every_sheet_and_folder_passes()
        {
            var doors = Import("A101", "Door schedule Oak veneer");
            var filter = new FilterByContent();

            Assert.True(filter.PassFilter(doors, null));
            Assert.True(filter.PassFilterByName("Plans", null)); // a folder, as the gallery matches one
        }

        [Fact]
        public async Task Sheets_imported_reimported_or_deleted_while_open_change_what_is_found()
        {
            var doors = Import("A101", "Door schedule Oak veneer");
            await Open("Oak");
            var updates = 0;
            FtsManager.Instance.FtsWrapper.FtsUpdated += () => updates++;

            // The project's document events reach the sheet events on the viewer's frames (NetworkControl.Update).
            var walls = Import("A102", "Wall types Concrete C30");
            for (int i = 0; i < 200 && updates == 0; i++, await Task.Delay(50)) vim.WorkersQueue.update();
            Assert.Equal(new[] { "A102" }, await Filter("Concrete", true, doors, walls));
            // The step the index takes first for a changed sheet: its meta is fetched (here it is already local).
            Assert.True((await amazon.lib.RevisionControl.RequestSheetsMetaAsync(new vim.AppOp.Context("FtsManagerSearchTests"), null, project, new[] { walls })).IsOk);

            // A new revision of the sheet's file replaces its text (SheetsImport's update of an existing sheet).
            var (thumb, pdf, meta) = PageFiles("A102-rev2", "Wall types Brick");
            Assert.True(walls.Update(thumb, pdf, meta, ralveto.db.DocumentContentSubType.sheet_pdf, 0, 0, walls.sheet, "2", false));
            for (int i = 0; i < 200 && updates < 2; i++, await Task.Delay(50)) vim.WorkersQueue.update();
            Assert.Equal(new[] { "A102" }, await Filter("Brick", true, doors, walls));
            Assert.Empty(await Filter("Concrete", true, doors, walls));

            Assert.True(doors.Remove());
            for (int i = 0; i < 200 && updates < 3; i++, await Task.Delay(50)) vim.WorkersQueue.update();
            Assert.Empty(await Filter("Oak", true, doors, walls));
        }

        [Fact]
        public async Task Reopened_project_forgets_the_text_of_a_sheet_deleted_meanwhile()
        {
            var doors = Import("A101", "Door schedule Oak veneer");
            Import("A102", "Wall types Concrete C30");
            await Open("Oak");
            await LoadedProject.ResetIfLoaded();

            // The project's store keeps its index between opens; the next open drops what no sheet holds any more (one
            // deleted while the viewer had the project closed).
            var closed = OpenOnViewerRevision();
            Assert.True(closed.GetListSheets(true).Single(s => s.UUID == doors.UUID).Remove());
            Close(closed);
            project = OpenOnViewerRevision();
            await Open("Concrete");
            var found = await FtsManager.Instance.FtsWrapper.GetDocIdsByTextAsync("Oak");
            for (int i = 0; i < 200 && found.Any(); i++, await Task.Delay(50))
                found = await FtsManager.Instance.FtsWrapper.GetDocIdsByTextAsync("Oak");
            Assert.Empty(found);
        }
    }
}
