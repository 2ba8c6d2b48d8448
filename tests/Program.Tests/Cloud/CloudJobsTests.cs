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
    /// The cloud client jobs (issue 4) against the loopback server stand-in. The client finds the
    /// server through custom-regions.json in its working folder, the way a custom deployment is set.
    /// </summary>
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

        public void Dispose() => server.Dispose();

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
