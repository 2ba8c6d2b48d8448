// Document gallery, against the cloud server stand-in's Box, Procore, Forge and Asite routes, on the started
// viewer ("Viewer" collection) with a cloud project's cache loaded (LoadedProject.SetLoaded): the gallery lists a
// folder with its items loader (BoxItemsLoader / ProcoreItemsLoader, as MainGalleryMode loads its open data), opens a
// file through the item model's CDE file and its loader (as the loading popup loads it), an earlier version through
// the item's revisions holder (as the revisions panel opens one), and makes a file available offline as the
// gallery's single-item toggle does (MAOStateChanger). Off line a folder listed before is listed from the project's
// CDE cache. The project's own documents (its sheets, in the start's sheet gallery DocumentsGallery2) are moved and
// tagged as its popups do it: the move popup's folder goes to the gallery's MoveNodesOperation, whose results popup is
// answered, then to the gallery's hierarchy (the sheets' paths saved); the tags popup's Apply adds and removes tags on
// the sheets.
extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using vim;
using Xunit;
using Gallery = viewer::cde.maingallery;
using IItemModel = viewer::cde.maingallery.IMainGalleryItemModel;
using ICdeFile = viewer::ICdeFile;
using CdeResult = viewer::loader.CdeResult;
using LoadedProject = viewer::LoadedProject;
using Gallery2 = viewer::documents.v2;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class DocumentGalleryTests : IDisposable
    {
        const string User = "gallery-user@example.com", Password = "secret";
        const long Company = 41, ProcoreProject = 77;
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        readonly CloudServer.CloudServer server = new CloudServer.CloudServer().Start();
        readonly ServerNode region;
        readonly StartedViewer viewer;
        readonly string file = ralveto.ProjectReference.MakeFilePath("gallery_" + Guid.NewGuid().ToString("N"));
        readonly string boxUrl = Box.URL;
        readonly FieldInfo procoreUrl = typeof(Procore).GetField("_URL", All);
        readonly object procoreUrlWas;
        readonly string forgeUrl = Forge.URL;
        readonly string asiteUrl = amazon.lib.CDE.Asite.URL;
        readonly bool consolidated = viewer::config.StartupSettings.IsBinaryConsolidated, coreConsolidated = ralveto.Utils.GlobalConfig.IsBinaryConsolidated;
        ralveto.Project project;

        public DocumentGalleryTests(StartedViewer viewer)
        {
            this.viewer = viewer;
            // the core reaches the cloud (an earlier viewer test may have left it the consolidated build's, which has no web)
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = false;
            typeof(amazon.lib.WebStorage.Client.Settings).GetProperty("UseSSL", All).GetSetMethod(true).Invoke(amazon.lib.WebStorage.Client.settings, new object[] { false });
            if (Web.IsConnected != true)
                typeof(Web).GetProperty("IsConnected", All).GetSetMethod(true).Invoke(null, new object[] { (bool?)true });
            server.AddUser(User, Password, "Gallery User");
            Directory.CreateDirectory(ralveto.Utils.GlobalConfig.WorkingFolder);
            server.WriteRegionsFile(ralveto.Utils.GlobalConfig.WorkingFolder);
            region = ServerNodes.FromJson(server.RegionsJson()).GetServerInfoById(CloudServer.CloudServer.RegionId);
            Box.URL = server.BoxApiUrl;
            procoreUrlWas = procoreUrl.GetValue(null);
            procoreUrl.SetValue(null, server.ProcoreUrl);
            Forge.URL = server.ForgeUrl;
            amazon.lib.CDE.Asite.URL = server.AsiteUrl;
        }

        public void Dispose()
        {
            Frames(LoadedProject.ResetIfLoaded().ContinueWith(_ => true));
            project?.Dispose();
            viewer::config.StartupSettings.IsBinaryConsolidated = consolidated;
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = coreConsolidated;
            SetProcoreLogin(false);
            SetForgeLogin(false);
            typeof(amazon.lib.CDE.CDEBase).GetMethod("ResetAllLogins", All).Invoke(amazon.lib.CDE.Asite.Instance, null);
            typeof(amazon.lib.CDE.Asite).GetMethod("ResetCache", All).Invoke(amazon.lib.CDE.Asite.Instance, null);
            if (UserInfo.IsLogin)
                RevisionControl.RequestLogoutAsync(new vim.AppOp.Context("DocumentGalleryTests")).Wait(5000);
            Box.URL = boxUrl;
            procoreUrl.SetValue(null, procoreUrlWas);
            Forge.URL = forgeUrl;
            amazon.lib.CDE.Asite.URL = asiteUrl;
            server.Dispose();
            try { File.Delete(file); Directory.Delete(Path.ChangeExtension(file, null), true); } catch (IOException) { }
        }

        /// <summary>Runs the viewer's frames (its main-thread actions) until the task ends.</summary>
        T Frames<T>(Task<T> task)
        {
            for (int i = 0; i < 3000 && !task.IsCompleted; i++, Thread.Sleep(5))
                viewer.Frames(1);
            Assert.True(task.IsCompleted, "the viewer did not finish the call");
            return task.Result;
        }

        /// <summary>Signs in and loads a cloud project's cache (ClouderProject.OpenOrCreate) in the viewer, as the desktop
        /// build without the hub (no update checks).</summary>
        ralveto.Project SignInAndLoad()
        {
            viewer::config.StartupSettings.IsBinaryConsolidated = true;
            var (ok, _, _, _) = Frames(RevisionControl.LoginCommonAsync(new vim.AppOp.Context("DocumentGalleryTests"), User, Password.ToCharArray(), region, false));
            Assert.True(ok.IsOk, ok.ToString());
            Directory.CreateDirectory(Path.ChangeExtension(file, null));
            var open = typeof(RevisionControl).Assembly.GetType("amazon.lib.ClouderProject").GetMethod("OpenOrCreate", new[] { typeof(string), typeof(string) });
            project = (ralveto.Project)open.Invoke(null, new object[] { file, null });
            LoadedProject.SetLoaded(project);
            return project;
        }

        /// <summary>The Procore login as AccountManager sets it from the server's list of the user's connections.</summary>
        static void SetProcoreLogin(bool on) =>
            typeof(Procore).GetMethod("setLogged", All).Invoke(null, new object[] { on, on ? "Gallery User" : null, on ? User : null });

        /// <summary>The Forge login as AccountManager sets it from the server's list of the user's connections.</summary>
        static void SetForgeLogin(bool on) =>
            typeof(Forge).GetMethod("setLogged", All).Invoke(null, new object[] { on, on ? "Gallery User" : null, on ? User : null });

        /// <summary>The Asite login at the region's host as AccountManager sets it from the server's list of the user's connections.</summary>
        static void SetAsiteLogin(string host) =>
            typeof(amazon.lib.CDE.CDEBase).GetMethod("setLogged", All).Invoke(amazon.lib.CDE.Asite.Instance,
                new object[] { Notifier.protocol.ExternalServiceOperation.Status.ACTIVE, "Gallery User", User, host, "Asite " + host });

        /// <summary>The gallery's listing of a folder: the items context its loader answers with, or its error context.</summary>
        List<IItemModel> List(Gallery.IItemsLoader loader, out object error)
        {
            var answer = new TaskCompletionSource<object>();
            loader.OnSuccess += c => answer.TrySetResult(c);
            loader.OnError += e => answer.TrySetResult(e);
            loader.Load();
            var context = Frames(answer.Task);
            error = context as Gallery.BaseErrorContext;
            if (error != null) return null;
            for (var t = context.GetType(); t != null; t = t.BaseType)
                if (t.GetField("items", All) is FieldInfo items)
                    return ((System.Collections.IEnumerable)items.GetValue(context)).Cast<IItemModel>().ToList();
            throw new InvalidOperationException("no items in " + context);
        }

        /// <summary>Loads a CDE file as the gallery's loading popup does; its result and local path.</summary>
        (CdeResult result, string path) Open(ICdeFile cdeFile)
        {
            var answer = new TaskCompletionSource<viewer::loader.ICdeFileWithVersionResult>();
            cdeFile.GetNewLoader().Load(r => answer.TrySetResult(r));
            var result = Frames(answer.Task).GetResult(out var loaded);
            return (result, loaded?.path.nn);
        }

        [Fact]
        public void Box_gallery_lists_a_folder_opens_a_file_and_its_earlier_version_and_keeps_it_offline()
        {
            server.ConnectBox(User);
            var drawings = server.AddBoxFolder("Drawings");
            var plan = server.AddBoxFile("Plan.pdf", drawings, Encoding.UTF8.GetBytes("plan v1"));
            server.AddBoxFileVersion(plan, Encoding.UTF8.GetBytes("plan v2"));
            SignInAndLoad();

            var root = List(new Gallery.BoxItemsLoader(null, Gallery.BoxOpenData.GetForFolder("0")), out _);
            var folder = Assert.Single(root);
            Assert.Equal(("Drawings", true), (folder.Name, folder.IsFolder));
            var item = Assert.Single(List(new Gallery.BoxItemsLoader(drawings, Gallery.BoxOpenData.GetForFolder(drawings)), out _));
            Assert.Equal(("Plan.pdf", "pdf"), (item.Name, item.FileExtension));

            var (result, path) = Open(item.CreateCdeFile());
            Assert.Equal(CdeResult.SUCCESS, result);
            Assert.Equal("plan v2", File.ReadAllText(path));

            // the revisions panel: the current version first, then the earlier one, which opens as its own file
            var revisions = item.GetRevisionHolder();
            var loaded = new TaskCompletionSource<bool>();
            revisions.OnChanged += done => loaded.TrySetResult(done);
            revisions.LoadOnce();
            Frames(loaded.Task);
            Assert.Equal(new[] { "2", "1" }, revisions.GetRevisions().Select(r => r.GetData().versionLabel));
            var (oldResult, oldPath) = Open(revisions.GetRevisions().Last().GetRevisionItem().nn.TryCreateCdeFile());
            Assert.Equal(CdeResult.SUCCESS, oldResult);
            Assert.Equal("plan v1", File.ReadAllText(oldPath));

            // available offline, as the item's toggle sets it; the item's flags show it
            var changed = new viewer::cde.multioperations.MAOStateChanger(
                new HashSet<viewer::cde.multioperations.BaseMultiOperationItem> { item.Convert(new Gallery.MultiOperationItemConverter()) }, null, true);
            changed.Apply();
            item.SetItemFlagsDirty();
            Assert.True(item.ItemFlags.HasFlag(viewer::cde.util.CDEItemFlags.AvailableOffline));
        }

        [Fact]
        public void Procore_gallery_lists_the_project_documents_and_opens_a_file()
        {
            var rootId = server.ConnectProcore(User, Company, ProcoreProject);
            var specs = server.AddProcoreFolder("Specifications", rootId);
            server.AddProcoreFile("Doors.pdf", specs, Encoding.UTF8.GetBytes("door spec"));
            var prj = SignInAndLoad();
            prj.onExternalLinksChanged(new ProjectExternalLinks { procore = new ProjectExternalLinks.Procore { externalCompanyId = Company, relatedId = ProcoreProject } });
            SetProcoreLogin(true);

            var root = List(new Gallery.ProcoreItemsLoader(null, Gallery.ProcoreOpenData.GetForFolder((long?)null)), out _);
            var folder = Assert.Single(root);
            Assert.Equal(("Specifications", true), (folder.Name, folder.IsFolder));
            var item = Assert.Single(List(new Gallery.ProcoreItemsLoader(specs, Gallery.ProcoreOpenData.GetForFolder((long?)specs)), out _));
            Assert.Equal("Doors.pdf", item.Name);

            var (result, path) = Open(item.CreateCdeFile());
            Assert.Equal(CdeResult.SUCCESS, result);
            Assert.Equal("door spec", File.ReadAllText(path));
        }

        [Fact]
        public void Procore_offline_download_of_a_project_not_linked_to_Procore_ends_Ok()
        {
            var prj = SignInAndLoad();
            var res = Frames(Procore.DownloadFilesMAOAsync(new vim.AppOp.Context("DocumentGalleryTests"), null, prj));
            Assert.True(res.IsOk, res.ToString());
        }

        [Fact]
        public void Forge_gallery_lists_the_project_top_folders_and_a_folder_and_opens_a_file()
        {
            var top = server.ConnectForge(User, "b.hub", "b.project");
            var models = server.AddForgeFolder("Models", top);
            server.AddForgeFile("Tower.nwd", models, Encoding.UTF8.GetBytes("tower v1"));
            server.AddForgeFile("Tower.nwd", models, Encoding.UTF8.GetBytes("tower v2"));
            var prj = SignInAndLoad();
            prj.onExternalLinksChanged(new ProjectExternalLinks { forge = new ProjectExternalLinks.Forge { externalCompanyIdString = "b.hub", relatedIdString = "b.project" } });
            SetForgeLogin(true);

            // the shortcut root lists the project's top folders, a folder its contents (as MainGalleryContextController loads them)
            var open = Gallery.ForgeOpenData.GetForShortcut();
            Assert.Equal("Project Files", Assert.Single(List(new Gallery.ForgeItemsLoader(open.FolderId, open.FolderTitle, open), out _)).Name);
            var folder = Assert.Single(List(new Gallery.ForgeItemsLoader(top, null, Gallery.ForgeOpenData.GetForFolder(top)), out _));
            Assert.Equal(("Models", true), (folder.Name, folder.IsFolder));
            var item = Assert.Single(List(new Gallery.ForgeItemsLoader(models, "Models", Gallery.ForgeOpenData.GetForFolder(models, "Models")), out _));
            Assert.Equal(("Tower.nwd", false), (item.Name, item.IsFolder));

            var (result, path) = Open(item.CreateCdeFile());
            Assert.Equal(CdeResult.SUCCESS, result);
            Assert.Equal("tower v2", File.ReadAllText(path));
        }

        [Fact]
        public void Forge_offline_download_that_fails_offers_the_skip_with_its_error_and_ends_with_it()
        {
            var top = server.ConnectForge(User, "b.hub", "b.project");
            var tower = server.AddForgeFile("Tower.nwd", top, Encoding.UTF8.GetBytes("tower"));
            var prj = SignInAndLoad();
            prj.onExternalLinksChanged(new ProjectExternalLinks { forge = new ProjectExternalLinks.Forge { externalCompanyIdString = "b.hub", relatedIdString = "b.project" } });
            SetForgeLogin(true);
            Forge.SetMAO(prj, null, new List<string> { tower }, true);
            Directory.CreateDirectory(prj.cdesCache.Folder);
            File.WriteAllText(Path.Combine(prj.cdesCache.Folder, Forge.ExternalServiceName), ""); // a file where the downloads' folder goes
            var asked = new List<Result>();
            var done = new TaskCompletionSource<ResultInfo>();
            Forge.RequestDownloadFilesMAO(prj, (p, r) => done.TrySetResult(r), (p, folder, file, item, version, r, answer) => { asked.Add(r.res); answer(false); });
            var res = Frames(done.Task);
            Assert.False(res.IsOk);
            Assert.NotEqual(Result.Cancelled, res.res);
            Assert.Equal(res.res, Assert.Single(asked));
        }

        [Fact]
        public void Forge_gallery_is_refused_without_the_project_link_or_the_Forge_login_and_asks_Forge_nothing()
        {
            server.ConnectForge(User, "b.hub", "b.project");
            var prj = SignInAndLoad();
            var open = Gallery.ForgeOpenData.GetForShortcut();
            // signed in to Forge, the project linked to no Forge project
            SetForgeLogin(true);
            Assert.Null(List(new Gallery.ForgeItemsLoader(open.FolderId, open.FolderTitle, open), out var error));
            Assert.NotNull(error);
            // linked, the user signed out of Forge
            prj.onExternalLinksChanged(new ProjectExternalLinks { forge = new ProjectExternalLinks.Forge { externalCompanyIdString = "b.hub", relatedIdString = "b.project" } });
            SetForgeLogin(false);
            Assert.Null(List(new Gallery.ForgeItemsLoader(open.FolderId, open.FolderTitle, open), out error));
            Assert.NotNull(error);
            Assert.DoesNotContain(server.Requests, r => r.Route.StartsWith(CloudServer.CloudServer.ForgePrefix));
        }

        [Fact]
        public void Asite_gallery_lists_the_workspace_folders_and_a_folder_opens_a_document_at_its_latest_revision_and_keeps_it_offline()
        {
            var workspace = server.ConnectAsite(User, "Tower");
            var drawings = server.AddAsiteFolder("Drawings");
            server.AddAsiteDocument("Plan.pdf", drawings, Encoding.UTF8.GetBytes("plan r1"));
            server.AddAsiteDocument("Plan.pdf", drawings, Encoding.UTF8.GetBytes("plan r2"));
            var prj = SignInAndLoad();
            prj.onExternalLinksChanged(new ProjectExternalLinks { asite = new ProjectExternalLinks.Asite { HostName = "ak", WorkspaceIdString = workspace } });
            SetAsiteLogin("ak");

            var folder = Assert.Single(List(new Gallery.AsiteItemsLoader(null, Gallery.AsiteOpenData.GetForShortcut()), out _));
            Assert.Equal(("Drawings", true), (folder.Name, folder.IsFolder));
            var id = new ralveto.CDE.Asite.Id(drawings);
            var item = Assert.Single(List(new Gallery.AsiteItemsLoader(id, Gallery.AsiteOpenData.GetForFolder(id)), out _));
            Assert.Equal(("Plan.pdf", false), (item.Name, item.IsFolder));

            var (result, path) = Open(item.CreateCdeFile());
            Assert.Equal(CdeResult.SUCCESS, result);
            Assert.Equal("plan r2", File.ReadAllText(path));

            // available offline, as the item's toggle sets it: the make-available-offline task downloads it again into the cache
            new viewer::cde.multioperations.MAOStateChanger(
                new HashSet<viewer::cde.multioperations.BaseMultiOperationItem> { item.Convert(new Gallery.MultiOperationItemConverter()) }, null, true).Apply();
            item.SetItemFlagsDirty();
            Assert.True(item.ItemFlags.HasFlag(viewer::cde.util.CDEItemFlags.AvailableOffline));
            File.Delete(path);
            var mao = Frames(amazon.lib.CDE.Asite.RequestDownloadFilesMAOAsync(prj));
            Assert.True(mao.resInfo.IsOk, mao.resInfo.ToString());
            Assert.Equal("plan r2", File.ReadAllText(path));
        }

        [Fact]
        public void Asite_cache_GC_removes_a_cached_revision_the_document_no_longer_has_and_keeps_its_current_one()
        {
            var workspace = server.ConnectAsite(User, "Tower");
            var drawings = server.AddAsiteFolder("Drawings");
            server.AddAsiteDocument("Plan.pdf", drawings, Encoding.UTF8.GetBytes("plan r1"));
            var doc = server.AddAsiteDocument("Plan.pdf", drawings, Encoding.UTF8.GetBytes("plan r2"));
            var prj = SignInAndLoad();
            prj.onExternalLinksChanged(new ProjectExternalLinks { asite = new ProjectExternalLinks.Asite { HostName = "ak", WorkspaceIdString = workspace } });
            SetAsiteLogin("ak");
            var id = new ralveto.CDE.Asite.Id(ralveto.CDE.Asite.ComposeFileIdStr(drawings, doc));
            var (result, path) = Open(viewer::AsiteHelper.CdeFile.TryCreate("Plan.pdf", id));
            Assert.Equal(CdeResult.SUCCESS, result);
            var outdated = amazon.lib.CDE.Asite.GetCachedFilePath(prj, id, "1");
            File.WriteAllText(outdated, "plan r1");

            var settings = new vim.LoadFullCahceAndGCSettings();
            settings.SetDefaults();
            settings.cde.EnableRemoveDocsByLastOpeningDate = settings.cde.EnableRemoveDocsByLastSyncDate = false; // the revision rule alone
            amazon.lib.CDE.Asite.GC(prj, null, settings, null);
            Assert.False(File.Exists(outdated));
            Assert.Equal("plan r2", File.ReadAllText(path));
        }

        [Fact]
        public void Asite_cached_folder_of_a_document_is_found_from_the_listed_workspace()
        {
            var workspace = server.ConnectAsite(User, "Tower");
            var drawings = server.AddAsiteFolder("Drawings");
            var prj = SignInAndLoad();
            prj.onExternalLinksChanged(new ProjectExternalLinks { asite = new ProjectExternalLinks.Asite { HostName = "ak", WorkspaceIdString = workspace } });
            SetAsiteLogin("ak");
            List(new Gallery.AsiteItemsLoader(null, Gallery.AsiteOpenData.GetForShortcut()), out _);
            var (folder, result) = amazon.lib.CDE.Asite.Instance.GetCachedFolderByFileId(prj, new ralveto.CDE.Asite.Id(ralveto.CDE.Asite.ComposeFileIdStr(drawings, "4242$$plan")));
            Assert.True(result.IsOk, result.ToString());
            Assert.Equal(drawings, folder?.FolderID);
        }

        [Fact]
        public void Asite_gallery_does_not_open_a_missing_document_and_without_the_Asite_login_asks_Asite_nothing()
        {
            var workspace = server.ConnectAsite(User, "Tower");
            var drawings = server.AddAsiteFolder("Drawings");
            var prj = SignInAndLoad();
            prj.onExternalLinksChanged(new ProjectExternalLinks { asite = new ProjectExternalLinks.Asite { HostName = "ak", WorkspaceIdString = workspace } });
            // signed out of Asite: the listing is refused before any request, with the Asite sign-in
            Assert.Null(List(new Gallery.AsiteItemsLoader(null, Gallery.AsiteOpenData.GetForShortcut()), out var error));
            Assert.IsType<Gallery.LoggedOutErrorContext>(error);
            Assert.DoesNotContain(server.Requests, r => r.Route.StartsWith(CloudServer.CloudServer.AsitePrefix));

            SetAsiteLogin("ak");
            Assert.Empty(List(new Gallery.AsiteItemsLoader(new ralveto.CDE.Asite.Id(drawings), Gallery.AsiteOpenData.GetForFolder(new ralveto.CDE.Asite.Id(drawings))), out _));
            var (result, path) = Open(viewer::AsiteHelper.CdeFile.TryCreate("Gone.pdf", new ralveto.CDE.Asite.Id(ralveto.CDE.Asite.ComposeFileIdStr(drawings, "4242$$gone"))));
            Assert.NotEqual(CdeResult.SUCCESS, result);
            Assert.Null(path);
        }

        [Fact]
        public void A_missing_document_does_not_open_and_without_a_connected_account_the_listing_is_refused()
        {
            SignInAndLoad();
            // Box: the user's Box account is not connected, so the server gives no Box token
            Assert.Null(List(new Gallery.BoxItemsLoader(null, Gallery.BoxOpenData.GetForFolder("0")), out var error));
            Assert.NotNull(error);
            server.ConnectBox(User);
            Assert.Empty(List(new Gallery.BoxItemsLoader(null, Gallery.BoxOpenData.GetForFolder("0")), out _));
            var (result, path) = Open(viewer::BoxHelper.CdeFile.TryCreate("Gone.pdf", "424242"));
            Assert.Equal(CdeResult.UNKNOWN_ERROR, result);
            Assert.Null(path);

            // Procore: the project is linked, the user signed out of Procore
            project.onExternalLinksChanged(new ProjectExternalLinks { procore = new ProjectExternalLinks.Procore { externalCompanyId = Company, relatedId = ProcoreProject } });
            Assert.Null(List(new Gallery.ProcoreItemsLoader(null, Gallery.ProcoreOpenData.GetForFolder((long?)null)), out error));
            Assert.NotNull(error);
            Assert.DoesNotContain(server.Requests, r => r.Route.StartsWith(CloudServer.CloudServer.ProcorePrefix));
        }

        [Fact]
        public void Offline_the_gallery_lists_a_folder_from_the_cache_and_not_one_never_listed()
        {
            server.ConnectBox(User);
            server.AddBoxFile("Spec.pdf", "0", Encoding.UTF8.GetBytes("spec"));
            var other = server.AddBoxFolder("Other");
            SignInAndLoad();
            Assert.Equal(new[] { "Other", "Spec.pdf" }, List(new Gallery.BoxItemsLoader(null, Gallery.BoxOpenData.GetForFolder("0")), out _).Select(i => i.Name));

            var isConnected = typeof(Web).GetProperty("IsConnected", All).GetSetMethod(true);
            isConnected.Invoke(null, new object[] { (bool?)false });
            try
            {
                Assert.Equal(new[] { "Other", "Spec.pdf" }, List(new Gallery.BoxItemsLoader(null, Gallery.BoxOpenData.GetForFolder("0")), out _).Select(i => i.Name));
                Assert.Null(List(new Gallery.BoxItemsLoader(other, Gallery.BoxOpenData.GetForFolder(other)), out var error));
                Assert.NotNull(error);
            }
            finally { isConnected.Invoke(null, new object[] { (bool?)true }); }
        }

        [Fact]
        public void The_cloud_libraries_results_become_the_gallery_states()
        {
            Assert.Equal(CdeResult.NO_ACCESS, viewer::loader.Helper.Convert2CdeResult(Result.Forbidden));
            Assert.Equal(CdeResult.NO_ACCESS, viewer::loader.Helper.Convert2CdeResult(Result.NotFound));
            Assert.Equal(CdeResult.OFFLINE, viewer::loader.Helper.Convert2CdeResult(Result.Offline));
            Assert.Equal(CdeResult.OFFLINE, viewer::loader.Helper.Convert2CdeResult(Result.NoConnections));
            Assert.Equal(CdeResult.SERVER_ERROR, viewer::loader.Helper.Convert2CdeResult(Result.ServerError));
            Assert.Equal(CdeResult.UNKNOWN_ERROR, viewer::loader.Helper.Convert2CdeResult(Result.Ok, false));
        }
    }

    [Collection("Viewer")]
    public class DocumentGalleryMoveAndTagTests : IAsyncLifetime
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        readonly StartedViewer viewer;
        readonly string files = Path.Combine(Path.GetTempPath(), "gallery_docs_" + Guid.NewGuid().ToString("N"));
        LoadedLocalProject opened;
        ralveto.Project.Sheet a101, a102;

        public DocumentGalleryMoveAndTagTests(StartedViewer viewer) => this.viewer = viewer;

        public Task InitializeAsync() => Task.CompletedTask;

        /// <summary>A project loaded with two sheets, in the folders Plans and Archive (a local one unless told; the user's
        /// rights in it as the project sync sets them).</summary>
        async Task Open(Func<string, ralveto.Project> openOrCreate = null, SPermissions rights = null)
        {
            Directory.CreateDirectory(files);
            ralveto.Project.Sheet Add(ralveto.Project project, string folder, string name)
            {
                var pdf = Path.Combine(files, name + ".pdf");
                File.WriteAllText(pdf, "%PDF-1.4\n1 0 obj << /Type /Page /MediaBox [0 0 842 595] >> endobj\n%%EOF\n");
                return project.AddSheet(new List<string> { folder, name }, pdf, pdf, Path.Combine(files, name + ".tmp"), ralveto.db.DocumentContentSubType.sheet_pdf, 0, 0, null, false);
            }
            opened = await LoadedLocalProject.OpenAsync(project =>
            {
                if (rights != null) project.Params.Permissions = rights;
                a101 = Add(project, "Plans", "A101");
                a102 = Add(project, "Archive", "A102");
            }, openOrCreate);
        }

        public async Task DisposeAsync()
        {
            if (opened != null) await opened.CloseAsync();
            if (Directory.Exists(files)) Directory.Delete(files, true);
        }

        /// <summary>The sheet as the project holds it now.</summary>
        ralveto.Project.Sheet Stored(ralveto.Project.Sheet sheet) => opened.Project.GetListSheets(false).Single(s => s.UUID == sheet.UUID);

        /// <summary>Pressing a popup's OK or Cancel button.</summary>
        static void Press(object popup, bool ok)
        {
            var view = (viewer::ClashDetection.GroupingPopupComponents.PopupBaseView)popup.GetType().GetProperty("baseView", All).GetValue(popup);
            (ok ? view.ButtonOk : view.ButtonCancel).onClick.Invoke();
        }

        /// <summary>The scene's sheet gallery (DocumentsGallery2, as the start holds it) and its view.</summary>
        static Gallery2.DocumentsGallery2 Gallery => UnityEngine.Object.FindObjectOfType<Gallery2.DocumentsGallery2>();
        static Gallery2.DocumentsGallery2View View => (Gallery2.DocumentsGallery2View)typeof(Gallery2.DocumentsGallery2).GetField("view", All).GetValue(Gallery);

        /// <summary>The gallery's hierarchy of the project's sheets (its HierarchyController), once it holds them.</summary>
        Gallery2.DocumentFolderNode Hierarchy()
        {
            var hierarchy = typeof(Gallery2.DocumentsGallery2).GetField("hierarchyController", All).GetValue(Gallery);
            var root = (Gallery2.DocumentFolderNode)hierarchy.GetType().GetProperty("RootFolder").GetValue(hierarchy);
            for (int i = 0; i < 100 && (root.Children?.Count ?? 0) < 2; i++)
                viewer.Frames(1);
            return root;
        }

        static Gallery2.DocumentNode Child(Gallery2.DocumentNode folder, string name) => folder.Children.Single(n => n.Name == name);

        /// <summary>The move popup's choice handed on as the gallery does (MoveNodesToFolder), its results popup answered;
        /// whether that popup offered to move.</summary>
        bool Move(Gallery2.DocumentNode node, Gallery2.DocumentFolderNode folder, bool apply)
        {
            var results = View.OperationResultsPopup;
            typeof(Gallery2.DocumentsGallery2).GetMethod("MoveNodesToFolder", All).Invoke(Gallery, new object[] { new[] { node }, folder,
                Gallery2.StatisticController.StatsMoveBuilder.CreateFromPopup(Gallery2.StatisticController.EnterPoint.Toolbar) });
            Assert.True(results.IsActive);
            var view = (viewer::ClashDetection.GroupingPopupComponents.PopupBaseView)results.GetType().GetProperty("baseView", All).GetValue(results);
            var offered = view.ButtonOk.gameObject.activeSelf;
            Press(results, apply);
            viewer.Frames(2);
            return offered;
        }

        [Fact]
        public async Task A_sheet_moved_to_another_folder_is_saved_there_and_its_tags_are_added_and_removed()
        {
            await Open();
            var root = Hierarchy();
            var archive = (Gallery2.DocumentFolderNode)Child(root, "Archive");
            Assert.True(Move(Child(Child(root, "Plans"), "A101"), archive, true));
            Assert.Equal(new[] { "Archive", "A101" }, Stored(a101).path);
            Assert.Equal(new[] { "A101", "A102" }, archive.Children.Select(n => n.Name).OrderBy(n => n));

            // the tags popup: "Issued" added to both sheets, then "Draft" removed from one
            var tags = View.EditTagsPopup;
            void Apply(List<ralveto.Project.Sheet> sheets, string field, string tag)
            {
                var done = new List<bool>();
                tags.Open(sheets, done.Add);
                ((List<string>)tags.GetType().GetField(field, All).GetValue(tags)).Add(tag); // as the tags dropdown hands its pick
                Press(tags, true);
                Assert.Equal(new[] { false, true }, done); // Apply closes (false), then answers changed (true)
            }
            Apply(new List<ralveto.Project.Sheet> { a101, a102 }, "tagsToAdd", "Draft");
            Apply(new List<ralveto.Project.Sheet> { a101, a102 }, "tagsToAdd", "Issued");
            Apply(new List<ralveto.Project.Sheet> { a102 }, "tagsToRemove", "Draft");
            Assert.Equal(new[] { "Draft", "Issued" }, Stored(a101).tags);
            Assert.Equal(new[] { "Issued" }, Stored(a102).tags);
        }

        [Fact]
        public async Task A_sheet_already_in_the_folder_or_a_cancelled_move_stays_where_it_was()
        {
            await Open();
            var root = Hierarchy();
            var plans = (Gallery2.DocumentFolderNode)Child(root, "Plans");
            // refused: already there (the results popup offers only OK, which cancels)
            Assert.False(Move(Child(plans, "A101"), plans, false));
            // cancelled in the results popup
            Assert.True(Move(Child(plans, "A101"), (Gallery2.DocumentFolderNode)Child(root, "Archive"), false));
            Assert.Equal(new[] { "Plans", "A101" }, Stored(a101).path);
            Assert.Equal("A101", Assert.Single(plans.Children).Name);
        }

        [Fact]
        public async Task A_sheet_import_that_changed_no_sheet_into_a_folder_no_longer_there_opens_nothing()
        {
            await Open();
            Hierarchy();
            var folder = Gallery.GetCurrentFolder();
            // the import's target folder (Gone/Sub) was removed meanwhile
            Gallery.HandleSheetsImport(new List<ralveto.Project.Sheet>(), new List<string> { "Gone", "Sub" });
            Assert.Same(folder, Gallery.GetCurrentFolder());
        }

        [Fact]
        public async Task On_a_cloud_project_without_the_right_to_edit_sheets_neither_a_sheet_nor_its_folder_is_offered_to_move()
        {
            var open = typeof(RevisionControl).Assembly.GetType("amazon.lib.ClouderProject").GetMethod("OpenOrCreate", new[] { typeof(string), typeof(string) });
            await Open(path => (ralveto.Project)open.Invoke(null, new object[] { path, null }), new SPermissions { ops = Enumerable.Range(0, 91)
                .Select(op => new SPermission { user = op != (int)Marker.OP.Edit2d && op != (int)Marker.OP.Append2d }).ToList() });
            var root = Hierarchy();
            var plans = (Gallery2.DocumentFolderNode)Child(root, "Plans");
            var archive = (Gallery2.DocumentFolderNode)Child(root, "Archive");
            Assert.False(Move(Child(plans, "A101"), archive, true));
            Assert.False(Move(plans, archive, true));
            Assert.Equal(new[] { "Plans", "A101" }, Stored(a101).path);
            Assert.Equal(new[] { "Archive", "Plans" }, root.Children.Select(n => n.Name).OrderBy(n => n));
        }
    }
}
