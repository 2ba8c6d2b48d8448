// The document gallery for SharePoint, against the cloud server stand-in's SharePoint routes, on the
// started viewer ("Viewer" collection) with a cloud project's cache loaded that is linked to a SharePoint site (its
// libraries as shortcuts) and a user signed in to it (as AccountManager sets the login): the gallery lists the site's
// libraries, a library and a folder with its loader (SharepointItemsLoader, as MainGalleryMode loads its open data),
// opens a file through the item model's CDE file and its loader (as the loading popup loads it) and an earlier version
// through the item's revisions holder (as the revisions panel opens one), and makes a file available offline as the
// gallery's single-item toggle does (MAOStateChanger); off line the libraries listed before come
// from the project's CDE cache. The client reaches a site at https://<host>/...; the shared HTTP handler maps that host
// to the stand-in here.
extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using amazon.lib.CDE;
using vim;
using Xunit;
using Gallery = viewer::cde.maingallery;
using IItemModel = viewer::cde.maingallery.IMainGalleryItemModel;
using CdeResult = viewer::loader.CdeResult;
using LoadedProject = viewer::LoadedProject;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class SharePointGalleryTests : IDisposable
    {
        const string User = "sp-user@example.com", Password = "secret", Host = "gallery.sharepoint.com", Site = Host + "/sites/projects";
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        readonly CloudServer.CloudServer server = new CloudServer.CloudServer().Start();
        readonly StartedViewer viewer;
        readonly string file = ralveto.ProjectReference.MakeFilePath("spgallery_" + Guid.NewGuid().ToString("N"));
        readonly bool consolidated = viewer::config.StartupSettings.IsBinaryConsolidated, coreConsolidated = ralveto.Utils.GlobalConfig.IsBinaryConsolidated;
        ralveto.Project project;

        /// <summary>The site's host as the stand-in: its requests go to the stand-in's SharePoint routes.</summary>
        sealed class SiteHost : HttpClientHandler
        {
            readonly string target;
            public SiteHost(string target) => this.target = target;
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (request.RequestUri.Host == Host)
                    request.RequestUri = new Uri(target + Host + request.RequestUri.PathAndQuery);
                return base.SendAsync(request, cancellationToken);
            }
        }

        public SharePointGalleryTests(StartedViewer viewer)
        {
            this.viewer = viewer;
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = false;
            typeof(amazon.lib.WebStorage.Client.Settings).GetProperty("UseSSL", All).GetSetMethod(true).Invoke(amazon.lib.WebStorage.Client.settings, new object[] { false });
            if (Web.IsConnected != true)
                typeof(Web).GetProperty("IsConnected", All).GetSetMethod(true).Invoke(null, new object[] { (bool?)true });
            server.AddUser(User, Password, "SP User");
            Directory.CreateDirectory(ralveto.Utils.GlobalConfig.WorkingFolder);
            server.WriteRegionsFile(ralveto.Utils.GlobalConfig.WorkingFolder);
            ralveto.Web.SharedHttpClientHandler = new SiteHost(server.SharePointUrl);
        }

        public void Dispose()
        {
            Frames(LoadedProject.ResetIfLoaded().ContinueWith(_ => true));
            if (project != null && UserInfo.Project == project)
                UserInfo.ProjectClose();
            project?.Dispose();
            SetLogin(false);
            ralveto.Web.SharedHttpClientHandler = new HttpClientHandler();
            viewer::config.StartupSettings.IsBinaryConsolidated = consolidated;
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = coreConsolidated;
            if (UserInfo.IsLogin)
                RevisionControl.RequestLogoutAsync(new vim.AppOp.Context("SharePointGalleryTests")).Wait(5000);
            server.Dispose();
            try { File.Delete(file); Directory.Delete(Path.ChangeExtension(file, null), true); } catch (IOException) { }
        }

        T Frames<T>(Task<T> task)
        {
            for (int i = 0; i < 3000 && !task.IsCompleted; i++, Thread.Sleep(5))
                viewer.Frames(1);
            Assert.True(task.IsCompleted, "the viewer did not finish the call");
            return task.Result;
        }

        /// <summary>The SharePoint login at the site as AccountManager sets it from the server's list of the user's connections.</summary>
        static void SetLogin(bool on) => typeof(CDEBase).GetMethod("setLogged", All).Invoke(SharePoint.Instance, new object[] {
            on ? Notifier.protocol.ExternalServiceOperation.Status.ACTIVE : Notifier.protocol.ExternalServiceOperation.Status.DEACTIVATED, "SP User", User, Site, "Projects" });

        /// <summary>Signs in, opens a cloud project's cache linked to the site with the library as its shortcut.</summary>
        void SignInAndLoad(string library)
        {
            viewer::config.StartupSettings.IsBinaryConsolidated = true;
            var region = ServerNodes.FromJson(server.RegionsJson()).GetServerInfoById(CloudServer.CloudServer.RegionId);
            var (ok, _, _, _) = Frames(RevisionControl.LoginCommonAsync(new vim.AppOp.Context("SharePointGalleryTests"), User, Password.ToCharArray(), region, false));
            Assert.True(ok.IsOk, ok.ToString());
            Directory.CreateDirectory(Path.ChangeExtension(file, null));
            var open = typeof(RevisionControl).Assembly.GetType("amazon.lib.ClouderProject").GetMethod("OpenOrCreate", new[] { typeof(string), typeof(string) });
            project = (ralveto.Project)open.Invoke(null, new object[] { file, null });
            LoadedProject.SetLoaded(project);
            UserInfo.ProjectOpen(project); // as the viewer's open flow opens it
            project.onExternalLinksChanged(new ProjectExternalLinks { sharepoint = new ProjectExternalLinks.SharePoint {
                externalCompanyIdString = Site, relatedIdString = "https://" + Site, externalSiteName = "Projects",
                shortcuts = new List<ProjectExternalLinks.Shortcut> { new ProjectExternalLinks.Shortcut { path_id = library, name = "Documents" } } } });
        }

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

        (CdeResult result, string path) Open(viewer::ICdeFile cdeFile)
        {
            var answer = new TaskCompletionSource<viewer::loader.ICdeFileWithVersionResult>();
            cdeFile.GetNewLoader().Load(r => answer.TrySetResult(r));
            var result = Frames(answer.Task).GetResult(out var loaded);
            return (result, loaded?.path.nn);
        }

        [Fact]
        public void SharePoint_gallery_lists_the_site_libraries_and_a_folder_and_opens_a_file()
        {
            server.ConnectSharePoint(User, Host);
            var documents = server.AddSharePointLibrary("Documents");
            server.AddSharePointLibrary("Other library");
            var drawings = server.AddSharePointFolder("Drawings", documents);
            server.AddSharePointFile("Plan.pdf", drawings, Encoding.UTF8.GetBytes("plan v1"));
            server.AddSharePointFile("Plan.pdf", drawings, Encoding.UTF8.GetBytes("plan v2"));
            SignInAndLoad(documents);
            SetLogin(true);

            // the site's root: its libraries that are the project's shortcuts
            Assert.Equal("Documents", Assert.Single(List(new Gallery.SharepointItemsLoader(null, Gallery.SharepointOpenData.GetForShortcut()), out _)).Name);
            var folder = Assert.Single(List(new Gallery.SharepointItemsLoader(documents, Gallery.SharepointOpenData.GetForFolder(documents)), out _));
            Assert.Equal(("Drawings", true), (folder.Name, folder.IsFolder));
            var item = Assert.Single(List(new Gallery.SharepointItemsLoader(drawings, Gallery.SharepointOpenData.GetForFolder(drawings)), out _));
            Assert.Equal(("Plan.pdf", false), (item.Name, item.IsFolder));

            var (result, path) = Open(item.CreateCdeFile());
            Assert.Equal(CdeResult.SUCCESS, result);
            Assert.Equal("plan v2", File.ReadAllText(path));

            // the revisions panel: the current version first, then the earlier one, which opens as its own file
            var revisions = item.GetRevisionHolder();
            var loaded = new TaskCompletionSource<bool>();
            revisions.OnChanged += done => loaded.TrySetResult(done);
            revisions.LoadOnce();
            Frames(loaded.Task);
            Assert.Equal(new[] { "2.0", "1.0" }, revisions.GetRevisions().Select(r => r.GetData().versionLabel));
            var (oldResult, oldPath) = Open(revisions.GetRevisions().Last().GetRevisionItem().nn.TryCreateCdeFile());
            Assert.Equal(CdeResult.SUCCESS, oldResult);
            Assert.Equal("plan v1", File.ReadAllText(oldPath));

            // available offline, as the item's toggle sets it; the item's flags show it
            new viewer::cde.multioperations.MAOStateChanger(
                new HashSet<viewer::cde.multioperations.BaseMultiOperationItem> { item.Convert(new Gallery.MultiOperationItemConverter()) }, null, true).Apply();
            item.SetItemFlagsDirty();
            Assert.True(item.ItemFlags.HasFlag(viewer::cde.util.CDEItemFlags.AvailableOffline));
        }

        [Fact]
        public void A_library_past_the_first_page_of_the_site_lists_is_listed()
        {
            server.ConnectSharePoint(User, Host);
            string last = null;
            for (int i = 0; i <= 500; i++) // the client asks for 500 libraries a page
                last = server.AddSharePointLibrary("Library " + i.ToString("000"));
            SignInAndLoad(last);
            SetLogin(true);
            Assert.Equal("Library 500", Assert.Single(List(new Gallery.SharepointItemsLoader(null, Gallery.SharepointOpenData.GetForShortcut()), out _)).Name);
            Assert.Equal(2, server.Requests.Count(r => r.Route.EndsWith("/_api/web/lists")));
        }

        [Fact]
        public void Offline_the_SharePoint_gallery_lists_the_libraries_read_before_from_the_cache()
        {
            server.ConnectSharePoint(User, Host);
            var documents = server.AddSharePointLibrary("Documents");
            SignInAndLoad(documents);
            SetLogin(true);
            var root = Gallery.SharepointOpenData.GetForShortcut();
            Assert.Equal("Documents", Assert.Single(List(new Gallery.SharepointItemsLoader(null, root), out _)).Name);

            var isConnected = typeof(Web).GetProperty("IsConnected", All).GetSetMethod(true);
            isConnected.Invoke(null, new object[] { (bool?)false });
            try
            {
                var asked = server.Requests.Count;
                Assert.Equal("Documents", Assert.Single(List(new Gallery.SharepointItemsLoader(null, root), out _)).Name);
                Assert.Equal(asked, server.Requests.Count);
            }
            finally { isConnected.Invoke(null, new object[] { (bool?)true }); }
        }

        [Fact]
        public void A_missing_SharePoint_document_does_not_open_and_signed_out_the_listing_is_refused_without_asking_the_site()
        {
            server.ConnectSharePoint(User, Host);
            var documents = server.AddSharePointLibrary("Documents");
            SignInAndLoad(documents);

            // signed out of SharePoint: the loader answers the logged-out state with the SharePoint sign-in, the site is not asked
            Assert.Null(List(new Gallery.SharepointItemsLoader(documents, Gallery.SharepointOpenData.GetForFolder(documents)), out var error));
            Assert.IsType<Gallery.LoggedOutErrorContext>(error);
            Assert.DoesNotContain(server.Requests, r => r.Route.StartsWith(CloudServer.CloudServer.SharePointPrefix));

            SetLogin(true);
            Assert.Empty(List(new Gallery.SharepointItemsLoader(documents, Gallery.SharepointOpenData.GetForFolder(documents)), out _));
            var (result, path) = Open(viewer::SharepointHelper.CdeFile.TryCreate("Gone.pdf", Guid.NewGuid().ToString()));
            Assert.Equal(CdeResult.UNKNOWN_ERROR, result);
            Assert.Null(path);
        }
    }
}
