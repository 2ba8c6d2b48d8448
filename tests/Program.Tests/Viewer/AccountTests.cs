// Issue 19, job 7 (accounts): the viewer's login screen signs in through RevisionControl.LoginCommonAsync
// (plain sign-in stand-in); its device-limit screen lists the user's signed-in devices against the app's
// limit and signs one of them out (RevisionControl.CurrentSessions / RequestSessionDeleteAsync). The
// refused licence is Cloud/CloudJobsTests.LicenceRequestIsRefused. (The viewer's screen models do not compile yet, so the test makes
// the calls they make.)
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using vim;
using Xunit;

namespace Program.Tests.Viewer
{
    [Collection(Program.Tests.Core.SignedInUserCollection.Name)]
    public class AccountTests : IDisposable
    {
        const string User = "account-user@example.com", Password = "secret";
        readonly CloudServer.CloudServer server = new CloudServer.CloudServer().Start();
        readonly ServerNode region;

        public AccountTests()
        {
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            typeof(amazon.lib.WebStorage.Client.Settings).GetProperty("UseSSL", flags).GetSetMethod(true).Invoke(amazon.lib.WebStorage.Client.settings, new object[] { false });
            if (Web.IsConnected != true)
                typeof(Web).GetProperty("IsConnected", flags).GetSetMethod(true).Invoke(null, new object[] { (bool?)true });
            server.AddUser(User, Password, "Account User");
            var folder = ralveto.Utils.GlobalConfig.WorkingFolder;
            Directory.CreateDirectory(folder);
            server.WriteRegionsFile(folder);
            region = ServerNodes.FromJson(server.RegionsJson()).GetServerInfoById(CloudServer.CloudServer.RegionId);
        }

        public void Dispose()
        {
            RevisionControl.RequestLogoutAsync(Ctx()).Wait(5000);
            server.Dispose();
        }

        static vim.AppOp.Context Ctx() => new vim.AppOp.Context("AccountTests");

        async Task SignIn()
        {
            var (ok, _, _, _) = await RevisionControl.LoginCommonAsync(Ctx(), User, Password.ToCharArray(), region, false);
            Assert.True(ok.IsOk, ok.ToString());
            Assert.Equal(User, UserInfo.CurrentUserEMail);
        }

        [Fact]
        public async Task Device_limit_screen_lists_the_devices_and_signs_one_out()
        {
            server.SetDeviceLimit(User, 2);
            server.AddSession(User, "office-pc");
            await SignIn();

            var (listed, sessions) = await RevisionControl.CurrentSessions(Ctx());
            Assert.True(listed.IsOk, listed.ToString());
            Assert.Equal(2, sessions.AppLimit);
            Assert.Equal(2, sessions.Lst.Count);
            Assert.Contains(sessions.Lst, s => s.DeviceID == Web.DeviceId);

            var removed = await RevisionControl.RequestSessionDeleteAsync(Ctx(), "office-pc");
            Assert.True(removed.IsOk, removed.ToString());
            var (_, after) = await RevisionControl.CurrentSessions(Ctx());
            Assert.Equal(new[] { Web.DeviceId }, after.Lst.Select(s => s.DeviceID));
        }

        [Fact]
        public async Task Signing_out_an_unknown_device_is_refused()
        {
            await SignIn();
            var res = await RevisionControl.RequestSessionDeleteAsync(Ctx(), "no-such-device");
            Assert.False(res.IsOk);
        }

        [Fact]
        public async Task Signed_out_the_device_list_is_not_asked_for()
        {
            var (res, sessions) = await RevisionControl.CurrentSessions(Ctx());
            Assert.Equal(Result.NotLoggedIn, res.res);
            Assert.Empty(sessions.Lst);
            Assert.Equal(Result.NotFound, (await RevisionControl.RequestSessionDeleteAsync(Ctx(), "office-pc")).res);
        }
    }
}
