using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using DorviLin;
using Program.Tests.Core;
using ralveto;
using vim;
using Xunit;
using Web = amazon.lib.Web;

namespace Program.Tests.Share
{
    // The uploader's half; the publish wizard in AppShareGUIMaster doesn't compile yet: 042's
    // uploader service (IUploader.UploadAsync, the request the viewer sends it) publishes a local project kept in a
    // shared location to the cloud under the chosen licence: the cloud stand-in gets the project (title, licence)
    // and its committed first revision, with no roll-back. Not signed in, the uploader refuses with its -9 code.
    [Collection(SignedInUserCollection.Name)]
    public class PublishUploadTests : IAsyncLifetime
    {
        const string User = "publisher@example.com", Password = "secret";
        readonly CloudServer.CloudServer server = new CloudServer.CloudServer().Start();
        string folder;
        readonly string storage = Path.Combine(Path.GetTempPath(), "share_publish_" + Guid.NewGuid().ToString("N"));
        static vim.AppOp.Context Ctx() => new vim.AppOp.Context("PublishUploadTests");
        static IUploader Uploader() => (IUploader)Activator.CreateInstance(typeof(BribeRo.UploaderService), true);

        public async Task InitializeAsync()
        {
            HostApp.Restart();
            HostApp.set(HostApp.Runtime.PC, HostApp.Id.Viewer);
            // a plain-http local deployment, as Cloud/CloudJobsTests sets it
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            typeof(amazon.lib.WebStorage.Client.Settings).GetProperty("UseSSL", flags).GetSetMethod(true).Invoke(amazon.lib.WebStorage.Client.settings, new object[] { false });
            if (Web.IsConnected != true)
                typeof(Web).GetProperty("IsConnected", flags).GetSetMethod(true).Invoke(null, new object[] { (bool?)true });
            server.AddUser(User, Password, "Model Publisher");
            Directory.CreateDirectory(ralveto.Utils.GlobalConfig.WorkingFolder);
            server.WriteRegionsFile(ralveto.Utils.GlobalConfig.WorkingFolder);

            folder = "P_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            using (var project = Project.OpenOrCreate(ProjectReference.MakeFilePath(folder), null))
            {
                var rev = project.initProjectV4("Tower B", storage, default); // a project kept in a shared location (its files go to that folder)
                project.SelectRevisonById(rev.id, false);
            }
            await Task.CompletedTask;
        }

        public async Task DisposeAsync()
        {
            await RevisionControl.RequestLogoutAsync(Ctx());
            server.Dispose();
            HostApp.Restart();
            var path = ProjectReference.MakeFilePath(folder);
            try { Directory.Delete(Path.ChangeExtension(path, null), true); File.Delete(path); if (Directory.Exists(storage)) Directory.Delete(storage, true); } catch (IOException) { }
        }

        async Task SignIn()
        {
            var region = ServerNodes.FromJson(server.RegionsJson()).GetServerInfoById(CloudServer.CloudServer.RegionId);
            var (ok, _, _, _) = await RevisionControl.LoginCommonAsync(Ctx(), User, Password.ToCharArray(), region, false);
            Assert.True(ok.IsOk, ok.ToString());
        }

        [Fact]
        public async Task LocalProjectIsPublishedToTheCloudUnderTheLicence()
        {
            await SignIn();
            var (rpc, res) = await Uploader().UploadAsync(null, null, Ctx(), null,
                new UploadArgs { folder = folder, name = "Tower B", lic_id = 1, lic_name = "owner", is_cloud = false, shared_location_path = storage });

            Assert.Equal(RPC.Result.Ok, rpc);
            Assert.True(res.IsOk, res.ToString());
            var created = Assert.Single(server.Requests, r => r.Route.EndsWith("project/create"));
            Assert.Equal("Tower B", created.Params["title"]);
            Assert.Equal("1", created.Params["license_id"]);
            Assert.Contains(server.Requests, r => r.Route.EndsWith("revision/add"));
            Assert.Contains(server.Requests, r => r.Route.EndsWith("/commit"));
            Assert.DoesNotContain(server.Requests, r => r.Route.EndsWith("/remove")); // not rolled back
        }

        [Fact]
        public async Task NotSignedInTheUploaderRefuses()
        {
            var (rpc, res) = await Uploader().UploadAsync(null, null, Ctx(), null,
                new UploadArgs { folder = folder, name = "Tower B", lic_id = 1, is_cloud = true });

            Assert.Equal(RPC.Result.Ok, rpc);
            Assert.Equal(-9, (int)res.res);
            Assert.DoesNotContain(server.Requests, r => r.Route.EndsWith("project/create"));
        }
    }
}
