// The local project model (ralveto.Project), through 033's own calls.
//
// Setup the program does (015 RevisionControl.CreateProjectAsync local branch, 026 ProjectManager.
// TryOpenLocalProject, 020 Step10_CreateNewImportBranchStep, 047 DataUtil / SceneBuilder for user properties):
//  - create: Project.OpenOrCreate(ProjectReference.MakeFilePath(folder)) -> initProjectV4(name, null, default)
//    -> SelectRevisonById(rev.id, false) -> GetRevisionParamsLocal(null). The database goes to
//    <WorkingFolder>/<folder>/ (FolderStorage); GlobalConfig.WorkingFolder is left as the test run has it.
//  - open again: Project.TryOpen(path) (null when there is no database); the current revision is picked lazily
//    (currentProjectRev -> SelectRevisonByNumber(-1) -> last main revision, else the viewer one).
//  - new revision: Prj4_selectViewerRevision(); DeleteBranches(import); CreateRevisionBranch(import, true, true)
//    - how the scheduler's export starts (020 writes ProjectBranchType.Import; the 033 enum has `import`).
//  - user properties: project.UserProps.Open(project, icu_init, update) - editable on the viewer revision
//    (<project folder>/.user/props.db); the viewer passes SQLiteIcu.ActionInit, 042 passes null. Then
//    Insert / Update a UserAttrib (047 DataUtil.TryCreateNewProperty) and search with getAttribs /
//    GetAttribsByNameContains (047 SceneBuilder).
//  - No sign-in or HostApp.set is needed: local projects skip the permission checks (project.IsLocal).
//
// Runtime gaps expected once the cluster compiles:
//  - UserProperties and Project.UserProperties.cs still call sqlite-net members 033 adds (4-arg SQLiteConnection, Find(table, id),
//    Insert with table name ...) - helper c1's SQLite additions.
//  - FolderStorage.Create / DB schema creation (Project+DB, ProjectSQLiteBase) have not run yet anywhere:
//    initProjectV4 does Update on ProjectParam rows, which must exist after FolderStorage.Create.
//  - FolderStorage.Create runs GlobalConfig.SQLite3SetJournalMode while HostApp.IsRuntimePcOrUnity (the default
//    runtime PC counts); initProjectV4 reads UserInfo.CurrentUserEMail ("" when nobody is signed in).
//  - Log.Write(...) from TryOpen on a missing database; check logging works without LogHelper.InitializeLog.
//  - Only user attributes (the project's property catalogue) are searched here: searching model attributes
//    (Project.Props5.Search.getAttribs on a document's props database) needs a model exported into the project.
//  - native e_sqlite3 under Mono: Directory.Build.targets copies libe_sqlite3.so next to the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using ralveto;
using ralveto.db;
using Xunit;

namespace Program.Tests.Core
{
    public class LocalProjectTests : IDisposable
    {
        readonly List<Project> projects = new List<Project>();
        readonly List<string> paths = new List<string>();

        Project NewLocalProject(string title)
        {
            var folder = "P_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            var path = ProjectReference.MakeFilePath(folder);
            paths.Add(path);
            var project = Keep(Project.OpenOrCreate(path, null));
            var rev = project.initProjectV4(title, null, default);
            Assert.NotNull(rev);
            project.SelectRevisonById(rev.id, false);
            project.GetRevisionParamsLocal(null);
            return project;
        }

        Project Keep(Project p) { if (p != null) projects.Add(p); return p; }

        public void Dispose()
        {
            foreach (var p in projects) p.Dispose();
            foreach (var path in paths)
            {
                var dir = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                if (File.Exists(path)) File.Delete(path);
            }
        }

        static UserAttrib NewProperty(string category, string categoryId, string name) => new UserAttrib
        {
            category_name = categoryId,
            category_display_name = category,
            name = Guid.NewGuid().ToString(),
            display_name = name,
            value_type = (int)AttribBase.ValueType.DisplayString,
        };

        [Fact]
        public void LocalProjectKeepsUserPropertiesAndTakesANewRevision()
        {
            var project = NewLocalProject("Tower B");
            Assert.Equal(ProjectBranchType.viewer, project.currentProjectRev.branch_type);

            // user properties: set on the viewer revision, searched by name and by category
            Assert.True(project.UserProps.Open(project, null, false).IsOk);
            var fireSafety = Guid.NewGuid().ToString();
            var rating = NewProperty("Fire safety", fireSafety, "Fire rating");
            Assert.True(project.UserProps.Insert(rating).IsOk);
            Assert.True(project.UserProps.Insert(NewProperty("Fire safety", fireSafety, "Sprinkler zone")).IsOk);
            Assert.True(project.UserProps.Insert(NewProperty("Acoustics", Guid.NewGuid().ToString(), "Sound rating")).IsOk);
            rating.display_name = "Fire rating (min)";
            Assert.True(project.UserProps.Update(rating).IsOk);

            Assert.True(project.UserProps.GetAttribsByNameContains("RATING", out var byName).IsOk);
            Assert.Equal(new[] { "Fire rating (min)", "Sound rating" }, byName.Select(a => a.display_name).OrderBy(n => n));
            var inCategory = project.UserProps.getAttribs("Fire safety", fireSafety, null, null,
                (int)(AttribBase.FlagsEnum.IgnorePropertyUserName | AttribBase.FlagsEnum.IgnorePropertyInternalName));
            Assert.Equal(2, inCategory.Count);

            // read back from disk after reopening
            var path = project.ProjectPath;
            project.Dispose();
            var reopened = Keep(Project.TryOpen(path));
            Assert.NotNull(reopened);
            Assert.Equal("Tower B", reopened.Title);
            Assert.True(reopened.UserProps.Open(reopened, null, false).IsOk);
            var stored = reopened.UserProps.GetAttribByHash(rating);
            Assert.Equal("Fire rating (min)", stored?.display_name);
            Assert.Equal(AttribBase.ValueType.DisplayString, stored.value_type_enum);

            // a new revision, as an export starts
            reopened.Prj4_selectViewerRevision();
            reopened.DeleteBranches(ProjectBranchType.import);
            Assert.True(reopened.CreateRevisionBranch(ProjectBranchType.import, true, true));
            var rev = reopened.currentProjectRev;
            Assert.Equal(ProjectBranchType.import, rev.branch_type);
            Assert.Equal(rev.id, reopened.Prj4_QueryLastRevision(ProjectBranchType.import));
            Assert.True(Directory.Exists(reopened.CurrentBranchFolderPath(rev)));
        }

        [Fact]
        public void UserPropertiesCannotBeOpenedOnAnImportRevision()
        {
            var project = NewLocalProject("Tower C");
            Assert.True(project.CreateRevisionBranch(ProjectBranchType.import, true, true));
            // only the viewer revision is editable; any other branch reads main content, and import is neither
            var res = project.UserProps.Open(project, null, false);
            Assert.False(res.IsOk);
            Assert.False(project.UserProps.IsOpen);
        }

        [Fact]
        public void TheBuiltInUnitsPropertyCannotBeEdited()
        {
            var project = NewLocalProject("Tower D");
            Assert.True(project.UserProps.Open(project, null, false).IsOk);
            var units = new UserAttrib(EntityAttributes.EvvirelUnitsAndTrasformAttrib) { id = EntityAttributes.EvvirelUnitsAndTrasformAttrib.id };
            units.display_name = "Renamed";
            Assert.Equal(Result.AccessDenied, project.UserProps.Update(units).res);
        }

        [Fact]
        public void SettingsSavedOnTheViewerRevisionAreSeenFromItsImportBranch()
        {
            var project = NewLocalProject("Tower E");
            Assert.True(project.Prj5_UpdateEditorSceneSettings(new ralveto.JsonSerializable.EditorSettings()));
            // an import branch made while the viewer revision stays current, then read as of that branch
            Assert.True(project.CreateRevisionBranch(ProjectBranchType.import, false, true));
            Assert.Equal(ProjectBranchType.viewer, project.currentProjectRev.branch_type);
            var import = project.GetRevision(ProjectBranchType.import, project.currentProjectRev.number);
            Assert.NotNull(import);
            Assert.NotNull(project.GetContent(ContentType.e_settings, import));
        }

        [Fact]
        public void SettingsSavedOnABranchHaveNoBranchFolderInTheirCloudPath()
        {
            var project = NewLocalProject("Tower F");
            Assert.True(project.CreateRevisionBranch(ProjectBranchType.import, true, true));
            var import = project.currentProjectRev;
            Assert.False(string.IsNullOrEmpty(import.branch_folder));
            Assert.True(project.Prj5_UpdateEditorSceneSettings(new ralveto.JsonSerializable.EditorSettings()));
            // the file is kept in the branch folder, but its cloud path is the project-relative one
            var settings = project.GetContent(ContentType.e_settings);
            Assert.True(settings.IsLocalExistByIndex(0));
            var cloudPath = settings.CloudPathByIndex(0);
            Assert.StartsWith(".project/", cloudPath);
            Assert.DoesNotContain(import.branch_folder, cloudPath);
        }

        [Fact]
        public void ASharePointFilesVersionsAreFoundInTheCacheAsItsInfoIs()
        {
            using (var dbc = new SQLite.SQLiteConnection(":memory:"))
            {
                dbc.CreateTable<Project.CDEsCache.sharePointFileInfo>();
                dbc.CreateTable<Project.CDEsCache.sharePointFileVersions>();
                dbc.Insert(new Project.CDEsCache.sharePointFileInfo { file_id = "f1", host_name = "contoso.sharepoint.com", site = "/sites/projects" });
                dbc.Insert(new Project.CDEsCache.sharePointFileVersions { file_id = "f1", host_name = "contoso.sharepoint.com", site = "/sites/projects" });
                // signed in to the host, the site is not part of the match
                Assert.NotNull(Project.CDEsCache.SharepointGetFileInfo(dbc, "f1", "contoso.sharepoint.com", null));
                Assert.NotNull(Project.CDEsCache.SharepointGetFileVersions(dbc, "f1", "contoso.sharepoint.com", null));
            }
        }

        [Fact]
        public void SizesFormattedOnTwoThreadsAreEachTheirOwn()
        {
            var wrong = 0;
            System.Threading.Tasks.Parallel.For(0, 200000, i =>
            {
                long n = i % 2 == 0 ? 5L * 1024 * 1024 * 1024 : 20000;
                if (n.ToSizeString() != (i % 2 == 0 ? "5120 MB" : "19 KB"))
                    System.Threading.Interlocked.Increment(ref wrong);
            });
            Assert.Equal(0, wrong);
        }

        [Fact]
        public void UnsignedSizesFormattedOnTwoThreadsAreEachTheirOwn()
        {
            var wrong = 0;
            System.Threading.Tasks.Parallel.For(0, 200000, i =>
            {
                ulong n = i % 2 == 0 ? 5UL * 1024 * 1024 * 1024 : 20000;
                if (n.ToSizeString() != (i % 2 == 0 ? "5120 MB" : "19 KB"))
                    System.Threading.Interlocked.Increment(ref wrong);
            });
            Assert.Equal(0, wrong);
        }

        [Fact]
        public void AViewpointReadAsOfAnotherRevisionIsNotServedForTheCurrentOne()
        {
            var project = NewLocalProject("Tower G");
            var viewerRev = project.currentProjectRev;
            Assert.True(project.CreateRevisionBranch(ProjectBranchType.import, true, true));
            var import = project.currentProjectRev;
            Assert.True(project.AddUserViewPoint("vp-import", new List<string> { "Views", "North" }, 0, new vim.SViewPoint5(), out _).IsOk);
            project.SelectRevisonById(viewerRev.id, false);
            var host = (vim.HostApp.runtime, vim.HostApp.id);
            vim.HostApp.Restart();
            vim.HostApp.set(vim.HostApp.Runtime.Unity, vim.HostApp.Id.Viewer); // the viewer's runtime keeps the document cache
            try
            {
                Assert.NotNull(project.GetViewPoint("vp-import", import));
                Assert.Null(project.GetViewPoint("vp-import")); // the viewer revision has no such viewpoint
            }
            finally
            {
                vim.HostApp.Restart();
                vim.HostApp.set(host.runtime, host.id);
            }
        }

        [Fact]
        public void AMissingLocalProjectDoesNotOpen()
        {
            var path = ProjectReference.MakeFilePath("P_missing_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Assert.False(Project.CheckIfProjectPathExists(path));
            Assert.Null(Keep(Project.TryOpen(path)));
        }
    }
}
