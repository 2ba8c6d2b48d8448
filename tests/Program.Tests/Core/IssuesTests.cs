// Issues and markers, through 033's MarkerAPI the way the program joins it.
//
// Setup the program does first (026 BelteRel Program.ConnectToService + ProjectManager, 047 ProjectOpener,
// 044 IssuesExporter / IssuesImporterBCF, 015 RevisionControl.CreateProjectAsync):
//  - HostApp.set(runtime, HostApp.Id.Viewer) (one-time: a second call throws until HostApp.Restart(); 020's
//    ServiceWrapper also sets it). 026 passes HostApp.Runtime.Console, which 033's Runtime enum lacks; PC (the
//    default, 0) is used here, so FolderStorage.Create/OpenDB also run GlobalConfig.SQLite3SetJournalMode.
//  - AsyncUtil.SynchronizationContextUI stays null: the awaits on it then continue in place (no GUI).
//  - MarkerAPI.Cache.FolderStorage.SetWorkingFolder(...) - it uses GlobalConfig.GetWorkingFolder(), not its
//    argument; attachments go to <WorkingFolder>/.markers_cache. GlobalConfig.WorkingFolder is left as the
//    test run has it (VIM_WORKING_FOLDER or LocalApplicationData/vim), as the Cloud tests do.
//  - Sign-in: MarkerAPI.IsEnable() is UserInfo.IsLogin || GlobalConfig.IsBinaryConsolidated; OpenProject and
//    UpdateAndOpenProject answer AccessDenied without it. Until 015's RevisionControl is in the core (sign-in at
//    the CloudServer stand-in through RevisionControl.LoginCommonAsync, as tests/Program.Tests/Cloud do), these
//    tests run as the consolidated build does (GlobalConfig.IsBinaryConsolidated, the startup-settings parameter
//    the viewer reads): markers work with nobody signed in.
//  - Local project (RevisionControl.CreateProjectAsync, local branch): Project.OpenOrCreate(ProjectReference.
//    MakeFilePath(folder)) -> initProjectV4(name, null, default) -> SelectRevisonById(rev.id, false) ->
//    GetRevisionParamsLocal(null). The marker cache opens <WorkingFolder>/<folder>/markers.db
//    (ProjectReference.MakeProjectDir), so the project must live in the working folder.
//  - Open markers: Marker.api.OpenProject(new OpenProjectArgs { project }). A fresh cache has no workflow
//    (Custom) yet and answers NeedsUpdate; the program then calls UpdateAndOpenProject (local projects:
//    UpdateLocalCustom writes the standard workflow) which reopens it.
//  - Export: Marker.api.NewTaskExportFile().DoAsync(ctx, pr, markers, env ?? new EnvBCFEmpty(), false,
//    path:, bcfVersionIndex:) (EnvBCFEmpty when no 3D scene is loaded).
//  - Import: Marker.api.ImportFromBCFAsync(ctx, pr, env, mappingUi, path); the mapping GUI is asked only
//    when the project's workflow is enabled (never for a local project).
//
// Faults these tests found in 033 (mended in place): the marker cache's custom-workflow rows were swapped
// (MarkerAPI.Cache.dbParmId), and the BCF import never stored the topics it created (bcf_applyChangesAsync now
// runs MarkerAPI.Import). Marker.api and UserInfo.CurrentUser are process-wide: these tests run in the
// SignedInUser collection with parallelisation off.
//  - native e_sqlite3 under Mono: Directory.Build.targets copies libe_sqlite3.so next to the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using ralveto;
using vim;
using Xunit;
using Search = ralveto.Project.Props5.Search;

namespace Program.Tests.Core
{
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class SignedInUserCollection { public const string Name = "SignedInUser"; }

    [Collection(SignedInUserCollection.Name)]
    public class IssuesTests : IAsyncLifetime
    {
        readonly List<Project> projects = new List<Project>();
        readonly string tmp = Path.Combine(Path.GetTempPath(), "issues-" + Guid.NewGuid().ToString("N"));

        static vim.AppOp.Context Ctx() => new vim.AppOp.Context("IssuesTests");

        // The program's mapping dialog (044 CustomStatusImportConfigurator); nobody is here to answer it.
        sealed class NoMappingDialog : MarkerAPI.ITypeAndStatusMappingUI
        {
            public Task<(ResultInfo, Dictionary<string, Dictionary<string, MarkerAPI.TypeStatus>>)> MatchToCurrentWorkflowAsync(
                vim.AppOp.Context ctx, MarkerAPI.CustomAPI inCustom, Dictionary<string, HashSet<string>> typeStatuses)
                => Task.FromResult<(ResultInfo, Dictionary<string, Dictionary<string, MarkerAPI.TypeStatus>>)>((ResultInfo.UserCancel, null));
            public Task<(ResultInfo, Dictionary<string, Dictionary<string, MarkerAPI.TypeStatus>>)> MatchToCurrentWorkflowBcfAsync(
                vim.AppOp.Context ctx, Dictionary<string, HashSet<string>> typeStatuses)
                => Task.FromResult<(ResultInfo, Dictionary<string, Dictionary<string, MarkerAPI.TypeStatus>>)>((ResultInfo.UserCancel, null));
        }

        public async Task InitializeAsync()
        {
            HostApp.Restart(); // set() is one-time per process (it throws "Reinitialize HostApp" otherwise)
            HostApp.set(HostApp.Runtime.PC, HostApp.Id.Viewer);
            var folder = ralveto.Utils.GlobalConfig.GetWorkingFolder();
            MarkerAPI.Cache.FolderStorage.SetWorkingFolder(folder);
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = true;
            Directory.CreateDirectory(tmp);
            await Task.CompletedTask;
        }

        public async Task DisposeAsync()
        {
            Marker.api.CloseProject();
            foreach (var p in projects)
            {
                var dir = Path.Combine(Path.GetDirectoryName(p.ProjectPath), Path.GetFileNameWithoutExtension(p.ProjectPath));
                p.Dispose();
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                if (File.Exists(p.ProjectPath)) File.Delete(p.ProjectPath);
            }
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = false;
            Directory.Delete(tmp, true);
            HostApp.Restart(); // lets the next owner (e.g. 020's ServiceWrapper) set it again
        }

        Project NewLocalProject(string title)
        {
            var folder = "P_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            var project = Project.OpenOrCreate(ProjectReference.MakeFilePath(folder), null);
            projects.Add(project);
            var rev = project.initProjectV4(title, null, default);
            Assert.NotNull(rev);
            project.SelectRevisonById(rev.id, false);
            project.GetRevisionParamsLocal(null);
            return project;
        }

        static async Task OpenMarkers(Project project)
        {
            var args = new MarkerAPI.OpenProjectArgs { project = project };
            var res = Marker.api.OpenProject(args);
            if (res.res == Result.NeedsUpdate) // a fresh cache has no workflow yet
                res = await Marker.api.UpdateAndOpenProject(Ctx(), args);
            Assert.True(res.IsOk, res.ToString());
        }

        static Marker NewIssue(string title, Marker.PriorityEnum priority)
        {
            var m = new Marker(new Marker.NewArgs { title = title, reporter = UserInfo.CurrentUserEMail });
            m.Priority = priority;
            return m;
        }

        [Fact]
        public async Task IssuesAreKeptInTheLocalCacheAndReadBack()
        {
            var project = NewLocalProject("Tower A");
            await OpenMarkers(project);
            var leak = NewIssue("Leak at pipe 3", Marker.PriorityEnum.Major);
            Marker.api.Add(leak);
            Marker.api.Add(NewIssue(new string('x', 300), Marker.PriorityEnum.None));

            Marker.api.CloseProject();
            await OpenMarkers(project); // read back from markers.db

            Marker.api.GetAllLoaded(out var loaded);
            Assert.Equal(2, loaded.Count);
            var back = Marker.api.GetLoaded(leak.GUID);
            Assert.Equal("Leak at pipe 3", back.Title);
            Assert.Equal(Marker.PriorityEnum.Major, back.Priority);
            Assert.Equal(UserInfo.CurrentUserEMail, back.Assigned);
            Assert.Contains(loaded, m => m.Title == new string('x', 254)); // titles are cut to 254 characters
        }

        [Fact]
        public async Task SearchSetAndStampPresetAreSavedAndLoaded()
        {
            var project = NewLocalProject("Tower A");
            await OpenMarkers(project);

            var folder = new MarkerSearchSet(MarkerSearchSet.NodeRole.Folder, "Walls");
            var condition = new Search.PropertyCondition(Search.PropertyCondition.FlagsEnum.IgnoreStringValueCase,
                new Search.PropertyCondition.NameType("Element", "Element"), new Search.PropertyCondition.NameType("Category", "Category"),
                new Search.PropertyCondition.DataType(Search.PropertyCondition.DataType.TypeEnum.DisplayString,
                    new List<Project.Props5.Value> { new Project.Props5.Value(ralveto.db.AttribBase.ValueType.DisplayString, "Walls") }),
                Search.PropertyCondition.TestEnum.equals);
            var walls = new MarkerSearchSet(MarkerSearchSet.NodeRole.Node, "All walls")
            {
                proto_set = new Search.Set(false, Search.Set.ResolutionEnum.Any,
                    new List<Search.Set.Token> { new Search.Set.Token(Search.Set.TokenEnum.Condition, condition) }).create(true),
            };
            walls.ParentGUID = folder.GUID;
            Assert.True(Marker.api.SearchSets.Add(new List<MarkerSearchSet> { folder, walls }).IsOk);

            var stamp = new MarkerPreset(MarkerPreset.NodeRole.Node, "Fire stop missing") { StampAbbr = "FS" };
            Assert.True(Marker.api.Presets.Add(new List<MarkerPreset> { stamp }));

            Marker.api.CloseProject();
            await OpenMarkers(project);

            var set = Marker.api.SearchSets.GetLoaded(walls.GUID);
            Assert.Equal("All walls", set.Name);
            Assert.Equal(folder.GUID, set.ParentGUID);
            var search = await Marker.api.SearchSets.GetSetAsync(set, CancellationToken.None); // as 047's SSet.DataBridge loads it
            Assert.True(search.result.IsOk, search.result.ToString());
            var token = Assert.Single(search.set.Expression);
            Assert.Equal("Category", ((Search.PropertyCondition)token.condition).Property.Value);
            var preset = Marker.api.Presets.GetLoaded(stamp.GUID);
            Assert.Equal("Fire stop missing", preset.Title);
            Assert.Equal("FS", preset.StampAbbr);
        }

        [Fact]
        public async Task IncompleteSearchSetsAndStampsAreRefused()
        {
            await OpenMarkers(NewLocalProject("Tower A"));
            // a search-set node must carry its search
            var res = Marker.api.SearchSets.Add(new List<MarkerSearchSet> { new MarkerSearchSet(MarkerSearchSet.NodeRole.Node, "Empty") });
            Assert.Equal(Result.WrongParameters, res.res);
            // a stamp needs an abbreviation
            Assert.False(Marker.api.Presets.Add(new List<MarkerPreset> { new MarkerPreset(MarkerPreset.NodeRole.Node, "No abbreviation") }));
            Marker.api.Presets.GetAllLoaded(out var presets);
            Assert.Empty(presets);
        }

        async Task<string> ExportTwoIssues(BcfVersionIndex version, string[] titles)
        {
            await OpenMarkers(NewLocalProject("Source"));
            foreach (var t in titles) Marker.api.Add(NewIssue(t, Marker.PriorityEnum.Critical));
            Marker.api.GetAllLoaded(out var markers);
            var file = Path.Combine(tmp, "issues-" + version + ".bcf");
            var (exported, _) = await Marker.api.NewTaskExportFile().DoAsync(Ctx(), null, markers, new MarkerAPI.EnvBCFEmpty(), false,
                path: file, bcfVersionIndex: version);
            Assert.True(exported.IsOk, exported.ToString());
            Marker.api.CloseProject();
            return file;
        }

        [Theory]
        [InlineData(BcfVersionIndex.Bcf21)]
        [InlineData(BcfVersionIndex.Bcf30)]
        public async Task IssuesExportToBcfAndImportAgain(BcfVersionIndex version)
        {
            var titles = new[] { "Door clashes with duct", "Missing fire damper" };
            var file = await ExportTwoIssues(version, titles);

            await OpenMarkers(NewLocalProject("Target"));
            var (imported, stats) = await Marker.api.ImportFromBCFAsync(Ctx(), null, new MarkerAPI.EnvBCFEmpty(), new NoMappingDialog(), file);
            Assert.True(imported.IsOk, imported.ToString());
            Assert.Equal(2, stats.Created);
            Assert.Equal(0, stats.Rejected);
            Marker.api.GetAllLoaded(out var back);
            Assert.Equal(titles, back.Select(m => m.Title).OrderBy(t => t));
            Assert.All(back, m => Assert.Equal(Marker.PriorityEnum.Critical, m.Priority));
            Assert.All(back, m => Assert.Equal(UserInfo.CurrentUserEMail, m.Assigned));
        }

        [Fact]
        public async Task AFileThatIsNotBcfIsAnIOError()
        {
            await OpenMarkers(NewLocalProject("Target"));
            var file = Path.Combine(tmp, "broken.bcf");
            File.WriteAllText(file, "not a zip archive");
            var (res, stats) = await Marker.api.ImportFromBCFAsync(Ctx(), null, new MarkerAPI.EnvBCFEmpty(), new NoMappingDialog(), file);
            Assert.Equal(Result.IOError, res.res);
            Assert.Equal(0, stats.Created);
            Marker.api.GetAllLoaded(out var none);
            Assert.Empty(none);
        }

        [Fact]
        public async Task ATopicWithBrokenMarkupIsRejectedAndTheOthersImported()
        {
            var file = await ExportTwoIssues(BcfVersionIndex.Bcf21, new[] { "Door clashes with duct", "Missing fire damper" });
            using (var zip = new ZipArchive(File.Open(file, FileMode.Open), ZipArchiveMode.Update))
            using (var w = new StreamWriter(zip.CreateEntry(Guid.NewGuid() + "/markup.bcf").Open()))
                w.Write("<Markup><Topic Guid=");

            await OpenMarkers(NewLocalProject("Target"));
            var (res, stats) = await Marker.api.ImportFromBCFAsync(Ctx(), null, new MarkerAPI.EnvBCFEmpty(), new NoMappingDialog(), file);
            Assert.True(res.IsOk, res.ToString());
            Assert.Equal(2, stats.Created);
            Assert.Equal(1, stats.Rejected);
        }

        [Fact]
        public void CommentsWhoseStatusOrTypeIsSetForTheFirstTimeAreRead()
        {
            // the comment list MarkerWebAPI reads from the server: a status or type set for the first time has no old value
            var status = Guid.NewGuid();
            var type = Guid.NewGuid();
            var json = LitJson.JsonMapper.ToObject("[{\"type\":\"diff\",\"diff\":{\"customStatus\":{\"old\":\"\",\"new\":\"" + status + "\"}}}," +
                "{\"type\":\"diff\",\"diff\":{\"customType\":{\"old\":\"\",\"new\":\"" + type + "\"}}}]");
            var comments = SMarker.CommentsFromJson(json);
            Assert.Equal(2, comments.Count);
            Assert.Equal(status, comments[0].new_marker.custom_status_GUID);
            Assert.Equal(Guid.Empty, comments[0].prev_marker.custom_status_GUID);
            Assert.Equal(type, comments[1].new_marker.custom_type_GUID);
        }

        [Fact]
        public void AnIssueListWithAClearedStatusOrTypeIsReadWhole()
        {
            // the issue list MarkerWebAPI reads from the server: a status or type cleared comes as an empty value
            var status = Guid.NewGuid();
            var json = LitJson.JsonMapper.ToObject("[{\"title\":{\"value\":\"Leak\"},\"customStatus\":{\"value\":\"\"},\"customType\":{\"value\":\"\"}}," +
                "{\"title\":{\"value\":\"Crack\"},\"customStatus\":{\"value\":\"" + status + "\"}}]");
            var markers = SMarker.ListFromJson(json);
            Assert.Equal(new[] { "Leak", "Crack" }, markers.Select(m => m.title));
            Assert.Equal(Guid.Empty, markers[0].custom_status_GUID);
            Assert.Equal(Guid.Empty, markers[0].custom_type_GUID);
            Assert.Equal(status, markers[1].custom_status_GUID);
        }

        [Fact]
        public void AMarkersSnapshotLinksSurviveItsJson()
        {
            var m = new SMarker { title = "Leak", snapshot = new SMarker.Snapshot() };
            m.snapshot.links.original = "https://example.com/original.png";
            var first = SMarker.ToJson(m, true, true, false);
            var second = SMarker.ToJson(m, false, true, false); // the sync after the add writes the same marker again
            Assert.Contains("original.png", first);
            Assert.Contains("original.png", second);
            Assert.Equal("https://example.com/original.png", m.snapshot.links.original);
        }

        [Fact]
        public void ALinkPresetWithoutANameKeepsItsLinksThroughItsJson()
        {
            var preset = new LinkPreset(null) { storage = new byte[] { 1, 2, 3 } };
            var back = LinkPreset.FromJsonString(preset.ToJson());
            Assert.Null(back.Name);
            Assert.Equal(new byte[] { 1, 2, 3 }, back.storage);
        }

        [Fact]
        public void AClearedCustomStatusStaysClearedAfterReload()
        {
            var m = new SMarker { title = "Leak", custom_status_GUID = Guid.NewGuid(), custom_type_GUID = Guid.NewGuid() };
            var stored = SMarker.Deserialize(SMarker.SerializeToBytes(m));
            stored.custom_status_GUID = Guid.Empty; // as a merge from a marker without one leaves it
            stored.custom_type_GUID = Guid.Empty;
            var reloaded = SMarker.Deserialize(SMarker.SerializeToBytes(stored));
            Assert.Equal(Guid.Empty, reloaded.custom_status_GUID);
            Assert.Equal(Guid.Empty, reloaded.custom_type_GUID);
        }

        [Fact]
        public async Task AnIssueGivenAViewAfterItsBcf30ExportUpdatesThatFile()
        {
            await OpenMarkers(NewLocalProject("Source"));
            var issue = NewIssue("Door clashes with duct", Marker.PriorityEnum.Critical);
            Marker.api.Add(issue);
            Marker.api.GetAllLoaded(out var markers);
            var file = Path.Combine(tmp, "update.bcf");
            var (exported, _) = await Marker.api.NewTaskExportFile().DoAsync(Ctx(), null, markers, new MarkerAPI.EnvBCFEmpty(), false,
                path: file, bcfVersionIndex: BcfVersionIndex.Bcf30);
            Assert.True(exported.IsOk, exported.ToString());

            // the viewer's "update view" (047 Markers2) gives the issue a camera; the file exported before has no viewpoint for it
            issue.Set(null, new Marker.CameraTransform(new Vector3(1f, 2f, 3f), new Vector3(0f, 0f, 1f), new Vector3(0f, 1f, 0f), 60f), null, null);
            Marker.api.Change(issue);
            Marker.api.GetAllLoaded(out markers);
            var (updated, _) = await Marker.api.NewTaskExportFile().DoAsync(Ctx(), null, markers, new MarkerAPI.EnvBCFEmpty(), true,
                path: file, bcfVersionIndex: BcfVersionIndex.Bcf30);
            Assert.True(updated.IsOk, updated.ToString());
            using (var zip = new ZipArchive(File.OpenRead(file)))
                Assert.Contains(zip.Entries, e => e.Name.EndsWith(".bcfv"));
        }
    }
}
