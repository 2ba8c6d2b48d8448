using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using amazon.lib;
using vim;
using Xunit;

namespace Program.Tests.Cloud
{
    /// <summary>
    /// The cloud client jobs against the loopback server stand-in. The client finds the
    /// server through custom-regions.json in its working folder, the way a custom deployment is set.
    /// </summary>
    [Collection(Program.Tests.Core.SignedInUserCollection.Name)]
    public class CloudJobsTests : IDisposable
    {
        const string User = "user@example.com", Password = "secret";
        readonly CloudServer.CloudServer server = new CloudServer.CloudServer().Start();
        readonly ServerNode region;

        public CloudJobsTests()
        {
            LocalDeployment();
            server.AddUser(User, Password, "Test User");
            var folder = ralveto.Utils.GlobalConfig.WorkingFolder;
            Directory.CreateDirectory(folder);
            server.WriteRegionsFile(folder);
            region = ServerNodes.FromJson(server.RegionsJson()).GetServerInfoById(CloudServer.CloudServer.RegionId);
        }

        public void Dispose()
        {
            // the session is process-wide: sign out so later tests (the hub's) start signed out
            // only a signed-in user: signed out, the request goes to the last server the core used (a dead one), and its
            // retries outlive the wait and sign out a later test's user
            if (UserInfo.IsLogin)
                RevisionControl.RequestLogoutAsync(NewContext()).Wait(5000);
            server.Dispose();
        }

        /// <summary>
        /// The state a plain-http local deployment leaves the client in: the storage/API scheme comes
        /// from WebStorage.Client.Settings.UseSSL (set from the storage endpoint's protocol), and the
        /// connection state from Web's ping of the fixed regions host (Web.EvvirelDomainPing), which no
        /// test reaches; both setters are private, so they are set as those paths would set them.
        /// </summary>
        static void LocalDeployment()
        {
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            typeof(amazon.lib.WebStorage.Client.Settings).GetProperty("UseSSL", flags).GetSetMethod(true).Invoke(amazon.lib.WebStorage.Client.settings, new object[] { false });
            if (Web.IsConnected != true)
                typeof(Web).GetProperty("IsConnected", flags).GetSetMethod(true).Invoke(null, new object[] { (bool?)true });
        }

        static vim.AppOp.Context NewContext() => new vim.AppOp.Context("CloudJobsTests");

        [Fact]
        public async Task LogIn_ThenListProjects()
        {
            var ctx = NewContext();
            var (ok, _, _, _) = await RevisionControl.LoginCommonAsync(ctx, User, Password.ToCharArray(), region, false);
            Assert.True(ok.IsOk, ok.ToString());

            var (created, data) = await Web.RequestTryAsync(ctx, Web.Methods.projectCreate, "title", "Tower A", "madeby", "0");
            data?.Dispose();
            Assert.True(created.IsOk, created.ToString());

            var (listed, projects, total) = await RevisionControl.RequestListProjectsAsync(ctx, 0, 100, false);
            Assert.True(listed.IsOk, listed.ToString());
            Assert.Equal(1, total);
            Assert.Contains(projects, p => p.name == "Tower A");
        }

        async Task<string> SignInWithProject(vim.AppOp.Context ctx, string title)
        {
            var (ok, _, _, _) = await RevisionControl.LoginCommonAsync(ctx, User, Password.ToCharArray(), region, false);
            Assert.True(ok.IsOk, ok.ToString());
            var (created, data) = await Web.RequestTryAsync(ctx, Web.Methods.projectCreate, "title", title, "madeby", "0");
            Assert.True(created.IsOk, created.ToString());
            using (data) return data.Data.GetProperty("uuid").GetString();
        }

        [Fact]
        public async Task Revisions_AddedAndCommitted_AreListed()
        {
            var ctx = NewContext();
            var project = await SignInWithProject(ctx, "Tower B");
            var rev = Guid.NewGuid().ToString();
            // ClouderProject's commit steps 4 and 6: add the revision, then commit it by its uuid
            var (added, r) = await Web.RequestTryAsync(ctx, Web.Methods.projectAddRevision, Web.PROJECT_ID_TAG, project,
                "uuid", rev, "notes", "first floor", "description", "", "project_version", "7");
            r?.Dispose();
            Assert.True(added.IsOk, added.ToString());
            var (committed, c) = await Web.RequestTryAsync(ctx, Web.Methods.projectCommitRevision, Web.PROJECT_ID_TAG, rev, "home_viewpoint_uuid", "");
            c?.Dispose();
            Assert.True(committed.IsOk, committed.ToString());

            var (listed, revisions) = await RevisionControl.GetListRevisionsAsync(ctx, null, project);
            Assert.True(listed.IsOk, listed.ToString());
            var only = Assert.Single(revisions);
            Assert.Equal(1, only.number);
            Assert.Equal("first floor", only.notes);
            Assert.Equal("Test User", only.author);
        }

        [Fact]
        public async Task ProjectInfo_OfAProjectWithoutTheUsersRole_IsRead()
        {
            var ctx = NewContext();
            var project = await SignInWithProject(ctx, "Tower F");
            var rev = Guid.NewGuid().ToString();
            var (added, r) = await Web.RequestTryAsync(ctx, Web.Methods.projectAddRevision, Web.PROJECT_ID_TAG, project,
                "uuid", rev, "notes", "", "description", "", "project_version", "7");
            r?.Dispose();
            Assert.True(added.IsOk, added.ToString());
            var (committed, c) = await Web.RequestTryAsync(ctx, Web.Methods.projectCommitRevision, Web.PROJECT_ID_TAG, rev, "home_viewpoint_uuid", "");
            c?.Dispose();
            Assert.True(committed.IsOk, committed.ToString());
            // the project's record as the server sends it for a user without a role of their own in it
            using (var web = new System.Net.WebClient())
            {
                web.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json";
                web.UploadString(server.BaseUrl + CloudServer.CloudServer.ApiPrefix + "project/" + project + "/edit", "{\"role\":null}");
            }

            var (read, info) = await RevisionControl.CloudProjectClient.GetProjectInfoAsync(ctx, new ralveto.ProjectReference(project, null), true);
            Assert.True(read.IsOk, read.ToString());
            Assert.Equal(("Tower F", 1), (info.Name, info.revision.number));
        }

        [Fact]
        public async Task RevisionFile_UploadedToStorage_DownloadsUnchanged()
        {
            var ctx = NewContext();
            var tmp = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            try
            {
                var source = Path.Combine(tmp, "model.vim");
                var bytes = new byte[300000];
                new Random(4).NextBytes(bytes);
                File.WriteAllBytes(source, bytes);
                // the local-folder storage client a project with a cloud local dir gets (ClientFactory.New)
                using (var client = new amazon.lib.WebStorage.LocalClient(new amazon.lib.WebStorage.ClientConfig { BucketName = "tower-c" }, Path.Combine(tmp, "storage")))
                {
                    var up = await client.UploadFileAsync(ctx, null, "revisions/1/model.vim", source);
                    Assert.True(up.IsOk, up.ToString());
                    var url = await client.GetPreSignedUrl(false, "revisions/1/model.vim", 60);
                    var back = Path.Combine(tmp, "back.vim");
                    // the file request answers on the main thread: the program's main loop runs WorkersQueue.update
                    var task = Web.DownloadFileTryAsync(ctx, null, url, back);
                    for (var until = DateTime.Now.AddSeconds(20); !task.IsCompleted && DateTime.Now < until; System.Threading.Thread.Sleep(10))
                        vim.WorkersQueue.update();
                    Assert.True(task.IsCompleted, "download did not finish");
                    var (down, _) = task.Result;
                    Assert.True(down.IsOk, down.ToString());
                    Assert.Equal(bytes, File.ReadAllBytes(back));
                }
            }
            finally { Directory.Delete(tmp, true); }
        }

        [Fact]
        public async Task Issue_Posted_Listed_StatusChanged()
        {
            var ctx = NewContext();
            var project = await SignInWithProject(ctx, "Tower D");
            var guid = Guid.NewGuid().ToString();
            // the fields MarkerWebAPI sends for MARKER_ADD and MARKER_SYNC
            var (added, a) = await Web.RequestTryAsync(ctx, Web.Methods.markerAdd, "project_id", project, "uuid", guid, "id", "0",
                "version", "1", "fields", "{\"title\":\"Leak\",\"status\":\"Open\"}", "operationType", "0");
            a?.Dispose();
            Assert.True(added.IsOk, added.ToString());

            var (listed, l) = await Web.RequestTryAsync(ctx, Web.Methods.markerList, Web.PROJECT_ID_TAG, project);
            Assert.True(listed.IsOk, listed.ToString());
            using (l) Assert.Contains(l.Data.EnumerateArray(), i => i.GetProperty("uuid").GetString() == guid);

            var (synced, s) = await Web.RequestTryAsync(ctx, Web.Methods.markerSync, Web.MARKER_ID_TAG, guid, "project_id", project,
                "fields", "{\"title\":\"Leak\",\"status\":\"Closed\"}", "clashSync", "0", "rClashSync", "0", "operationType", "0");
            s?.Dispose();
            Assert.True(synced.IsOk, synced.ToString());

            var (got, g) = await Web.RequestTryAsync(ctx, Web.Methods.markerGet, Web.MARKER_ID_TAG, guid, "project_id", project);
            Assert.True(got.IsOk, got.ToString());
            using (g) Assert.Contains("Closed", g.Data.GetProperty("fields").GetString());
        }

        [Fact]
        public async Task Issue_UnknownProject_IsRefused()
        {
            var ctx = NewContext();
            await SignInWithProject(ctx, "Tower E");
            var (added, a) = await Web.RequestTryAsync(ctx, Web.Methods.markerAdd, "project_id", Guid.NewGuid().ToString(), "uuid", Guid.NewGuid().ToString(),
                "id", "0", "version", "1", "fields", "{}", "operationType", "0");
            a?.Dispose();
            Assert.False(added.IsOk);
        }

        [Fact]
        public async Task Notifier_MessageFromOneClientReachesAnother()
        {
            var got = new TaskCompletionSource<byte[]>();
            var open = new[] { new TaskCompletionSource<bool>(), new TaskCompletionSource<bool>() };
            var a = amazon.lib.WebSocketWrap.WebSocketWrapFactory.New(server.NotifierUrl);
            var b = amazon.lib.WebSocketWrap.WebSocketWrapFactory.New(server.NotifierUrl);
            try
            {
                a.OnOpen += () => open[0].TrySetResult(true);
                b.OnOpen += () => open[1].TrySetResult(true);
                b.OnMessage += data => got.TrySetResult(data);
                a.ConnectAsync();
                b.ConnectAsync();
                Assert.True(Task.WaitAll(new Task[] { open[0].Task, open[1].Task }, 10000), "notifier sockets did not open");
                await Task.Delay(200); // both registered at the server
                a.Send(System.Text.Encoding.UTF8.GetBytes("room/update"));
                Assert.Same(got.Task, await Task.WhenAny(got.Task, Task.Delay(10000)));
                Assert.Equal("room/update", System.Text.Encoding.UTF8.GetString(got.Task.Result));
            }
            finally
            {
                a.Close(); b.Close();
            }
        }

        [Fact]
        public void HardwareReport_WithoutWmi_FallsBack()
        {
            // 039's Win.Configure installs the WMI hardware report; under Mono WMI is absent and its own fallbacks answer
            Win.Configure();
            var info = ralveto.Utils.GetHardwareInfo();
            Assert.Equal("desktop", info.device_model);
            Assert.False(string.IsNullOrEmpty(info.system_memory));
        }

        [Fact]
        public async Task LogIn_WrongPasswordIsRefused()
        {
            var (ok, _, _, _) = await RevisionControl.LoginCommonAsync(NewContext(), User, "wrong".ToCharArray(), region, false);
            Assert.False(ok.IsOk);
            Assert.Null(UserInfo.CurrentUser);
        }

        [Fact]
        public async Task LicenceRequestIsRefused()
        {
            var ctx = NewContext();
            await RevisionControl.LoginCommonAsync(ctx, User, Password.ToCharArray(), region, false);
            var res = await RevisionControl.UpdateUserLicenses(ctx);
            Assert.False(res.IsOk);
        }

        [Fact]
        public void UsageEventsReachTheServer()
        {
            Web.init(region);
            var res = Web.Stats.TrackEvent(new JsonArray(new JsonObject { ["id"] = "Start Session", ["offset"] = "3" }));
            Assert.True(res.IsOk, res.ToString());
            Assert.Contains(server.Events, e => (string)e["event_type"] == "Start Session");
        }
    }
}
