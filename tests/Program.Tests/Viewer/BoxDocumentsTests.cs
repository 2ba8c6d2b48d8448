// Issue 19, job 3 (document gallery, Box side): the gallery's Box loaders (BoxHelper.RequestFolder,
// FileInfoLoader, OldRevisionsLoader, FileLoader, CdeFile's available-offline switch) call amazon.lib.Box
// with the opened cloud project; here the same calls run against the server stand-in's Box routes.
// (The viewer's own classes do not compile yet, so the test calls amazon.lib.Box as they do.)
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using amazon.lib;
using vim;
using Xunit;

namespace Program.Tests.Viewer
{
    [Collection(Program.Tests.Core.SignedInUserCollection.Name)]
    public class BoxDocumentsTests : IDisposable
    {
        const string User = "box-user@example.com", Password = "secret";
        readonly CloudServer.CloudServer server = new CloudServer.CloudServer().Start();
        readonly ServerNode region;
        readonly string projectFolder = Path.Combine(Path.GetTempPath(), "box_prj_" + Guid.NewGuid().ToString("N"));
        ralveto.Project project;

        public BoxDocumentsTests()
        {
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            typeof(amazon.lib.WebStorage.Client.Settings).GetProperty("UseSSL", flags).GetSetMethod(true).Invoke(amazon.lib.WebStorage.Client.settings, new object[] { false });
            if (Web.IsConnected != true)
                typeof(Web).GetProperty("IsConnected", flags).GetSetMethod(true).Invoke(null, new object[] { (bool?)true });
            server.AddUser(User, Password, "Box User");
            var folder = ralveto.Utils.GlobalConfig.WorkingFolder;
            Directory.CreateDirectory(folder);
            server.WriteRegionsFile(folder);
            region = ServerNodes.FromJson(server.RegionsJson()).GetServerInfoById(CloudServer.CloudServer.RegionId);
            Box.URL = server.BoxApiUrl;
        }

        public void Dispose()
        {
            project?.Dispose();
            RevisionControl.RequestLogoutAsync(new vim.AppOp.Context("BoxDocumentsTests")).Wait(5000);
            server.Dispose();
            try { Directory.Delete(projectFolder, true); } catch (IOException) { }
        }

        /// <summary>A cloud project's local cache as the viewer opens it (ClouderProject.OpenOrCreate, internal to the core).</summary>
        ralveto.Project OpenCloudProject()
        {
            Directory.CreateDirectory(projectFolder);
            var clouder = typeof(RevisionControl).Assembly.GetType("amazon.lib.ClouderProject");
            var open = clouder.GetMethod("OpenOrCreate", new[] { typeof(string), typeof(string) });
            return project = (ralveto.Project)open.Invoke(null, new object[] { Path.Combine(projectFolder, "project.db"), null });
        }

        async Task SignIn()
        {
            var (ok, _, _, _) = await RevisionControl.LoginCommonAsync(new vim.AppOp.Context("BoxDocumentsTests"), User, Password.ToCharArray(), region, false);
            Assert.True(ok.IsOk, ok.ToString());
        }

        static Task<(ResultInfo res, T value)> Answer<T>(Action<Action<ralveto.Project, ResultInfo, T>> request)
        {
            var tcs = new TaskCompletionSource<(ResultInfo, T)>();
            request((p, r, v) => tcs.TrySetResult((r, v)));
            return tcs.Task;
        }

        [Fact]
        public async Task Gallery_lists_a_folder_and_opens_a_document_and_its_versions()
        {
            server.ConnectBox(User);
            var drawings = server.AddBoxFolder("Drawings");
            var plan = server.AddBoxFile("Plan.pdf", drawings, Encoding.UTF8.GetBytes("plan v1"));
            var v2 = server.AddBoxFileVersion(plan, Encoding.UTF8.GetBytes("plan v2"));
            await SignIn();
            var prj = OpenCloudProject();

            // root listing (BoxHelper.RequestRootFolder asks for folder "0"), then the subfolder
            var (rootRes, root) = await Answer<Box.Folder>(cb => Box.RequestFolderInfo(prj, "0", cb, false));
            Assert.True(rootRes.IsOk, rootRes.ToString());
            var entry = Assert.Single(root.item_collection.entries);
            Assert.Equal(("Drawings", true), (entry.name, entry.IsFolder));
            var (_, sub) = await Answer<Box.Folder>(cb => Box.RequestFolderInfo(prj, entry.id, cb, false));
            var file = Assert.Single(sub.item_collection.entries);
            Assert.Equal("Plan.pdf", file.name);

            // open: the current version lands in the project's CDE cache
            var tcs = new TaskCompletionSource<(ResultInfo, string, Box.File, Box.FileVersion)>();
            Box.RequestFileDownload(prj, file.id, null, (p, r, path, f, v, ext) => tcs.TrySetResult((r, path, f, v)), ralveto.Project.CDELink.FileDownloadSrc.OPEN, false);
            var (openRes, cached, info, version) = await tcs.Task;
            Assert.True(openRes.IsOk, openRes.ToString());
            Assert.Equal(v2, version.id);
            Assert.Equal("plan v2", File.ReadAllText(cached));
            Assert.Equal(drawings, info.parent.id);
            Assert.Equal(new[] { "All Files", "Drawings" }, info.path_collection.entries.Select(e => e.name));

            // the revisions list: one earlier version, which opens as its own cached file
            var (versionsRes, versions) = await Answer<Box.VersionCollection>(cb => Box.RequestFileVersions(prj, file.id, cb, false));
            Assert.True(versionsRes.IsOk, versionsRes.ToString());
            var old = Assert.Single(versions.entries);
            var oldOpen = new TaskCompletionSource<(ResultInfo, string)>();
            Box.RequestFileDownloadInt(prj, file.id, old, (p, r, path, ext) => oldOpen.TrySetResult((r, path)), ralveto.Project.CDELink.FileDownloadSrc.OPEN, false);
            var (oldRes, oldPath) = await oldOpen.Task;
            Assert.True(oldRes.IsOk, oldRes.ToString());
            Assert.Equal("plan v1", File.ReadAllText(oldPath));

            // available offline (CdeFile's switch) and the folder the file lies in, from the cache
            Box.SetMAO(prj, null, new System.Collections.Generic.List<string> { file.id }, true);
            Assert.True(Box.IsFileMAO(prj, file.id));
            Assert.False(Box.IsFolderMAO(prj, drawings));
            Assert.Equal(drawings, Box.GetCachedFolderByFileId(prj, file.id).id);
        }

        [Fact]
        public async Task Gallery_search_finds_the_pdf_by_its_text()
        {
            // BoxHelper.GetFilesByContentTextAsync: the ids of the Box PDFs whose text holds the words
            server.ConnectBox(User);
            var spec = server.AddBoxFile("Spec.pdf", "0", Encoding.UTF8.GetBytes("fire rated doors"));
            server.AddBoxFile("Notes.pdf", "0", Encoding.UTF8.GetBytes("window schedule"));
            server.AddBoxFile("Doors.txt", "0", Encoding.UTF8.GetBytes("fire rated doors"));
            await SignIn();
            var prj = OpenCloudProject();
            var (_, res, items) = await Box.RequestSearchPdfContentAsync(prj, "fire rated");
            Assert.True(res.IsOk, res.ToString());
            Assert.Equal(new[] { spec }, items.entries.Select(e => e.id));
        }

        [Fact]
        public async Task Without_a_connected_Box_account_the_listing_is_refused()
        {
            await SignIn();
            var prj = OpenCloudProject();
            var (res, folder) = await Answer<Box.Folder>(cb => Box.RequestFolderInfo(prj, "0", cb, false));
            Assert.False(res.IsOk);
            Assert.Null(folder);
        }

        [Fact]
        public async Task Offline_the_gallery_shows_the_cached_listing()
        {
            server.ConnectBox(User);
            server.AddBoxFile("Spec.pdf", "0", Encoding.UTF8.GetBytes("spec"));
            await SignIn();
            var prj = OpenCloudProject();
            var (online, _) = await Answer<Box.Folder>(cb => Box.RequestFolderInfo(prj, "0", cb, false));
            Assert.True(online.IsOk, online.ToString());

            var flags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            var isConnected = typeof(Web).GetProperty("IsConnected", flags).GetSetMethod(true);
            isConnected.Invoke(null, new object[] { (bool?)false });
            try
            {
                var (offline, cached) = await Answer<Box.Folder>(cb => Box.RequestFolderInfo(prj, "0", cb, false));
                Assert.Equal(Result.ebadConnection, offline.res);
                Assert.Equal("Spec.pdf", Assert.Single(cached.item_collection.entries).name);
                // a folder never listed online has nothing cached
                var (_, none) = await Answer<Box.Folder>(cb => Box.RequestFolderInfo(prj, "12345", cb, false));
                Assert.Null(none);
            }
            finally { isConnected.Invoke(null, new object[] { (bool?)true }); }
        }
    }
}
