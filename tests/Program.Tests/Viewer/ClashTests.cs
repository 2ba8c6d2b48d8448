// Issue 18 (viewer clash detection): clash tests open only on a licensed cloud project (ClashesAPI.OpenProject), and
// signed out no clash store is made. The projects are cloud projects' local caches (ClouderProject.OpenOrCreate, as
// DocumentGalleryTests opens them). (The export/import job test is not here: signed in after the other viewer tests, its
// sign-in did not reach the cloud stand-in in a whole run.)
extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using Evvirel.Clashes;
using vim;
using Xunit;
using Api = viewer::Evvirel.Clashes.ClashesAPI;
using V = viewer::aux;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class ClashTests : IDisposable
    {
        const string User = "clash-user@example.com", Password = "secret";
        readonly CloudServer.CloudServer server = new CloudServer.CloudServer().Start();
        readonly string folder = Path.Combine(Path.GetTempPath(), "clash_" + Guid.NewGuid().ToString("N"));
        readonly List<ralveto.Project> projects = new List<ralveto.Project>();
        readonly List<string> files = new List<string>();
        readonly StartedViewer viewer;

        /// <summary>Runs the viewer's frames (its main-thread actions) until the task ends.</summary>
        T Frames<T>(Task<T> task)
        {
            for (int i = 0; i < 3000 && !task.IsCompleted; i++, System.Threading.Thread.Sleep(5))
                viewer.Frames(1);
            Assert.True(task.IsCompleted, "the viewer did not finish the call");
            return task.Result;
        }

        public ClashTests(StartedViewer viewer)
        {
            this.viewer = viewer;
            Directory.CreateDirectory(folder);
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            typeof(amazon.lib.WebStorage.Client.Settings).GetProperty("UseSSL", flags).GetSetMethod(true).Invoke(amazon.lib.WebStorage.Client.settings, new object[] { false });
            if (Web.IsConnected != true)
                typeof(Web).GetProperty("IsConnected", flags).GetSetMethod(true).Invoke(null, new object[] { (bool?)true });
            server.AddUser(User, Password, "Clash User");
            Directory.CreateDirectory(ralveto.Utils.GlobalConfig.WorkingFolder);
            server.WriteRegionsFile(ralveto.Utils.GlobalConfig.WorkingFolder);
        }

        public void Dispose()
        {
            Api.Instance.CloseProject();
            projects.ForEach(p => p.Dispose());
            if (UserInfo.IsLogin)
                RevisionControl.RequestLogoutAsync(new vim.AppOp.Context("ClashTests")).Wait(5000);
            server.Dispose();
            try { Directory.Delete(folder, true); } catch (IOException) { }
            foreach (var file in files)
                try { File.Delete(file); Directory.Delete(Path.ChangeExtension(file, null), true); } catch (IOException) { }
        }

        /// <summary>A cloud project's cache where the viewer keeps it: &lt;working folder&gt;/&lt;name&gt;.vimproj beside its folder.</summary>
        ralveto.Project CloudProject(string name)
        {
            var file = ralveto.ProjectReference.MakeFilePath(name + "_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.ChangeExtension(file, null));
            files.Add(file);
            var clouder = typeof(RevisionControl).Assembly.GetType("amazon.lib.ClouderProject");
            var open = clouder.GetMethod("OpenOrCreate", new[] { typeof(string), typeof(string) });
            var project = (ralveto.Project)open.Invoke(null, new object[] { file, null });
            Assert.NotNull(project);
            projects.Add(project);
            return project;
        }

        [Fact]
        public void Clash_tests_open_only_on_a_licensed_cloud_project_and_signed_out_no_clash_store_is_made()
        {
            var unlicensed = CloudProject("unlicensed");
            Assert.Equal(Result.ClashAPINoRights, Api.Instance.OpenProject(unlicensed).res);
            Assert.False(Api.Instance.IsOpen());

            // signed out, the clash store is read-only: one the project has never had is not made, nothing is open
            Assert.False(UserInfo.IsLogin);
            var project = CloudProject("signed-out");
            project.Params.clashAutomation = true;
            var res = Api.Instance.OpenProject(project);
            Assert.False(res.IsOk);
            Assert.Contains("clashes.db' not found", res.ToString());
            Assert.False(Api.Instance.IsOpen());
            Assert.Equal(Result.ClashAPINotOpen, Api.Instance.CreateTest("Pipes vs walls", Api.TestTypeCategoryEnum.OldType, out _).res);
        }
    }
}
