// The project list: the share GUI's projects window (034's ProjectsWindow.Init) loads the list
// from the cloud (RevisionControl.LoadProjectsListAsync, its OnProjectsListAdded items), keeps the v5 projects
// (IsV5Project) and shows each as a UiProjectItem with its kind. The window's type doesn't load here (its XAML
// types are missing from Mono's WPF), so its list step is taken as it takes it, with the list's own v5
// rule. The cloud stand-in holds a v5 project and an older one; the older one never reaches the list.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using Newtonsoft.Json.Linq;
using Program.Tests.Core;
using ralveto;
using vim;
using SharedGui.Windows;
using Xunit;
using Web = amazon.lib.Web;

namespace Program.Tests.Share
{
    [Collection(SignedInUserCollection.Name)]
    public class ShareProjectListTests : IAsyncLifetime
    {
        const string User = "lister@example.com", Password = "secret";
        readonly CloudServer.CloudServer server = new CloudServer.CloudServer().Start();
        static vim.AppOp.Context Ctx() => new vim.AppOp.Context("ShareProjectListTests");
        volatile bool ticking = true;
        Thread ticker;

        public Task InitializeAsync()
        {
            vim.HostApp.Restart();
            vim.HostApp.set(vim.HostApp.Runtime.PC, vim.HostApp.Id.Viewer);
            // a plain-http local deployment, as PublishUploadTests sets it
            var flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            typeof(amazon.lib.WebStorage.Client.Settings).GetProperty("UseSSL", flags).GetSetMethod(true).Invoke(amazon.lib.WebStorage.Client.settings, new object[] { false });
            if (Web.IsConnected != true)
                typeof(Web).GetProperty("IsConnected", flags).GetSetMethod(true).Invoke(null, new object[] { (bool?)true });
            server.AddUser(User, Password, "Project Lister");
            Directory.CreateDirectory(ralveto.Utils.GlobalConfig.WorkingFolder);
            server.WriteRegionsFile(ralveto.Utils.GlobalConfig.WorkingFolder);
            // as App.HostStartup sets it before any window opens
            RevisionControl.cloudProjectsPath = ralveto.Utils.GlobalConfig.GetWorkingFolder();
            // the list's loading works through the workers queue, which the host's tick runs (until the test ends: the
            // queue is the process's, and a later app's main thread is the one to run it)
            ticker = new Thread(() => { while (ticking) { vim.WorkersQueue.update(); Thread.Sleep(20); } }) { IsBackground = true };
            ticker.Start();
            return Task.CompletedTask;
        }

        public async Task DisposeAsync()
        {
            await RevisionControl.RequestLogoutAsync(Ctx());
            server.Dispose();
            ticking = false;
            ticker.Join();
            vim.HostApp.Restart();
        }

        /// <summary>A project on the stand-in with one committed revision of that project version.</summary>
        void AddProject(string title, string version)
        {
            using (var web = new WebClient())
            {
                JToken Post(string route, NameValueCollection form) =>
                    JObject.Parse(System.Text.Encoding.UTF8.GetString(web.UploadValues(server.BaseUrl + CloudServer.CloudServer.ApiPrefix + route, form)))["data"];
                var id = (string)Post("project/create", new NameValueCollection { ["title"] = title })["id"];
                Post("project/" + id + "/revision/add", new NameValueCollection { ["project_version"] = version });
                Post("project/revision/" + id + "/commit", new NameValueCollection());
            }
        }

        [Fact]
        public async Task ProjectsWindowListsTheCloudsV5ProjectsOnly()
        {
            // the projects stand on the cloud before the sign-in, so any list load after it sees them
            AddProject("Tower A", ProjectParams.ClassVersion);
            AddProject("Old Hall", "v4.10");
            var added = new List<RevisionControl.ProjectItem>();
            Action<List<RevisionControl.ProjectItem>> onAdded = list => { lock (added) added.AddRange(list); };
            RevisionControl.OnProjectsListAdded += onAdded;
            try
            {
                var region = ServerNodes.FromJson(server.RegionsJson()).GetServerInfoById(CloudServer.CloudServer.RegionId);
                var (ok, _, _, _) = await RevisionControl.LoginCommonAsync(Ctx(), User, Password.ToCharArray(), region, false);
                Assert.True(ok.IsOk, ok.ToString());
                // as the window: the list held now, then what the load adds until it ends
                Assert.True(RevisionControl.LoadProjectsListAsync(CancellationToken.None).Wait(60000));
                for (var i = 0; i < 600 && RevisionControl.IsLoadingProjectsList; i++) Thread.Sleep(100);
                lock (added) added.AddRange(RevisionControl.ProjectList);
            }
            finally { RevisionControl.OnProjectsListAdded -= onAdded; }

            List<RevisionControl.ProjectItem> ours;
            lock (added) ours = added.Where(i => i.Title == "Tower A" || i.Title == "Old Hall").GroupBy(i => i.Title).Select(g => g.First()).ToList();
            var rows = ours.Where(i => i.IsV5Project()).Select(i => new UiProjectItem(i)).Select(r => r.Title + ": " + r.Type);
            Assert.Equal(new[] { "Tower A: " + PellaTia.Resources.ProjectFilter_Cloud }, rows);
        }
    }
}
