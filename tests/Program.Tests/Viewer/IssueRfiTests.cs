// The issue tracker's RFI, on a cloud project: the create-RFI dialog's model (CreateNewRFIModel, as CreateNewRFIPopup
// shows it for an issue) asks the Procore rights, then the RFI managers, then creates the RFI once the issue is
// uploaded (issue/add). The project is a cloud project's local cache (ClouderProject.OpenOrCreate) on this test's own
// server, connected to Procore there (or not); signed in as ClashTests signs in, its issue workflows synced from the
// server, the viewer's notifier joined to the project's room (online), an issue made in it as the create mode makes
// one. The comment sync over its issues (as the clash screen's sync runs it) ends once each is done. Each test leaves
// the sign-in, flags and project as it found them.
extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using ralveto;
using vim;
using Xunit;
using V = viewer::aux;
using Markers2 = viewer::Markers2;
using Web = amazon.lib.Web;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class IssueRfiTests : IDisposable
    {
        const string User = "rfi-user@example.com", Password = "secret", Other = "rfi-other@example.com";
        readonly CloudServer.CloudServer server = new CloudServer.CloudServer().Start();
        readonly StartedViewer viewer;
        readonly bool consolidated = ralveto.Utils.GlobalConfig.IsBinaryConsolidated, viewerConsolidated = viewer::config.StartupSettings.IsBinaryConsolidated,
            readOnly = viewer::LoadedProject.LoadedProjectIsReadOnly;
        readonly bool? connected = Web.IsConnected;
        Project project;
        string file;

        static vim.AppOp.Context Ctx() => new vim.AppOp.Context("IssueRfiTests");

        public IssueRfiTests(StartedViewer viewer)
        {
            this.viewer = viewer;
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            typeof(amazon.lib.WebStorage.Client.Settings).GetProperty("UseSSL", flags).GetSetMethod(true).Invoke(amazon.lib.WebStorage.Client.settings, new object[] { false });
            if (Web.IsConnected != true)
                typeof(Web).GetProperty("IsConnected", flags).GetSetMethod(true).Invoke(null, new object[] { (bool?)true });
            server.AddUser(User, Password, "Rfi User");
            server.AddUser(Other, Password, "Other User");
            Directory.CreateDirectory(ralveto.Utils.GlobalConfig.WorkingFolder);
            server.WriteRegionsFile(ralveto.Utils.GlobalConfig.WorkingFolder);
        }

        /// <summary>Runs the viewer's frames (its main-thread actions) until done.</summary>
        void Until(Func<bool> done, string what)
        {
            for (int i = 0; i < 600 && !done(); i++, Thread.Sleep(20))
                viewer.Frames(1);
            Assert.True(done(), what);
        }

        T Frames<T>(Task<T> task)
        {
            Until(() => task.IsCompleted, "the viewer did not finish the call");
            return task.Result;
        }

        /// <summary>Signed in as the hub-run viewer (ClashTests.SignIn); the project made on the server by this user and connected to Procore.</summary>
        string SignInWithProject(string user)
        {
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = viewer::config.StartupSettings.IsBinaryConsolidated = false;
            var region = ServerNodes.FromJson(server.RegionsJson()).GetServerInfoById(CloudServer.CloudServer.RegionId);
            var (ok, _, _, _) = Frames(RevisionControl.LoginCommonAsync(Ctx(), user, Password.ToCharArray(), region, false));
            Assert.True(ok.IsOk, ok.ToString());
            // signed in, the viewer runs as the consolidated build (no hub here holds its databases)
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = viewer::config.StartupSettings.IsBinaryConsolidated = true;
            viewer::LoadedProject.LoadedProjectIsReadOnly = false;
            var (created, data) = Frames(Web.RequestTryAsync(Ctx(), Web.Methods.projectCreate, "title", "Tower", "madeby", "0"));
            Assert.True(created.IsOk, created.ToString());
            string uuid;
            using (data) uuid = data.Data.GetProperty("uuid").GetString();
            // the project's issue workflows on the server: the standard ones
            var standard = SMarker.SCustomStandard();
            server.SetIssueWorkflows(uuid, SMarker.SerializeListJStatus(standard.statuses, false), SMarker.SerializeListJWorkflow(standard.workflows, false),
                SMarker.SerializeListJType(standard.types, false));
            return uuid;
        }

        /// <summary>The cloud project's cache opened as the viewer opens it, with the rights the server syncs into it; its issues open.</summary>
        void Open(string uuid)
        {
            file = ProjectReference.MakeFilePath("rfi_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.ChangeExtension(file, null));
            var clouder = typeof(RevisionControl).Assembly.GetType("amazon.lib.ClouderProject");
            project = (Project)clouder.GetMethod("OpenOrCreate", new[] { typeof(string), typeof(string) }).Invoke(null, new object[] { file, uuid });
            project.Params.uuid = uuid;
            project.Params.Permissions = new SPermissions { ops = Enumerable.Range(0, 91).Select(_ => new SPermission { user = true }).ToList() };
            var rev = project.initProjectV4("Tower", null, default);
            project.Prj4_SelectRevisonById(rev.id, false);
            var args = new MarkerAPI.OpenProjectArgs { project = project, enable_events = true };
            var res = Marker.api.OpenProject(args);
            if (res.res == Result.NeedsUpdate)
                res = Frames(Marker.api.UpdateAndOpenProject(Ctx(), args));
            Assert.True(res.IsOk, res.ToString());
            viewer::LoadedProject.SetLoaded(project);
            // online: the viewer's notifier has joined the project's room, so issues upload as they are made
            Until(() => amazon.lib.Notifier.NetworkBaseClient.Instance.IsReady, "the project's room was not joined");
        }

        public void Dispose()
        {
            if (project != null)
            {
                Frames(viewer::LoadedProject.ResetIfLoaded().ContinueWith(_ => true));
                Marker.api.CloseProject();
                project.Dispose();
            }
            if (UserInfo.IsLogin)
                Frames(RevisionControl.RequestLogoutAsync(Ctx()));
            server.Dispose();
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = consolidated;
            viewer::config.StartupSettings.IsBinaryConsolidated = viewerConsolidated;
            viewer::LoadedProject.LoadedProjectIsReadOnly = readOnly;
            if (file != null)
                try { File.Delete(file); Directory.Delete(Path.ChangeExtension(file, null), true); } catch (IOException) { }
        }

        vim.Marker CreateIssue(string title)
        {
            var camera = new vim.Marker.CameraTransform(vim.Marker.CameraTransform.CameraType.Perspective,
                new vim.Vector3(0, 0, -8), new vim.Vector3(0, 0, 1), new vim.Vector3(0, 1, 0), 60, 3);
            var (res, issue) = Frames(Markers2.Instance.UserFinishedMarkerCreation(CancellationToken.None, new Markers2.IssueCreateData
            {
                templateDataNN = viewer::GeneralHelper.CreateNN(new viewer::IssueTemplateData(title)).Value,
                issueScreenshot = new V.SnapshotAndPreview(new V.LocalTexture(new UnityEngine.Texture2D(64, 48))),
                issuePos = UnityEngine.Vector3.zero,
                markups = new List<vim.Marker.Markup>(),
                sceneCameraTransform = camera,
            }));
            Assert.Equal(Result.OK, res);
            return issue.data;
        }

        [Fact]
        public void An_issue_is_elevated_to_an_RFI_with_the_projects_default_manager_once_it_is_uploaded()
        {
            var uuid = SignInWithProject(User);
            server.ConnectProcore(uuid, true, User);
            Open(uuid);
            var issue = CreateIssue("Sleeve missing");
            var model = new viewer::CreateNewRFIModel(new List<vim.Marker> { issue });

            model.SendRightRequest();
            Until(() => model.Managers.Value != null, "the RFI managers were not loaded");

            Assert.True(model.IsAccessAllowed.Value);
            Assert.False(model.IsAnErrorOccured.Value);
            Assert.Equal("", model.Message.Value);
            Assert.Equal("Rfi User", Assert.Single(model.Managers.Value).name);
            Assert.Null(model.SelectedManager.Value); // the project's default manager unless one is picked

            var done = false;
            model.SendCreationRequest("Sleeve at riser 3", "Which sleeve size?", () => done = true);
            Until(() => done || model.IsAnErrorOccured.Value, "the RFI was not created");

            Assert.True(done, model.Message.Value);
            Assert.Contains(issue.GUID.ToString(), server.Issues(uuid));
            var rfi = Assert.Single(server.Rfis(uuid));
            Assert.Equal("Sleeve at riser 3", (string)rfi["subject"]);
            Assert.Equal(new[] { issue.GUID.ToString() }, rfi["issueUuids"].Select(t => (string)t));
        }

        [Fact]
        public void The_comment_sync_over_issues_with_no_new_comments_ends()
        {
            Open(SignInWithProject(User));
            var issues = new List<vim.Marker> { CreateIssue("Sleeve missing"), CreateIssue("Duct too low"), CreateIssue("Door blocked") };
            var limit = System.Net.ServicePointManager.DefaultConnectionLimit;
            System.Net.ServicePointManager.DefaultConnectionLimit = 2; // the framework's default: one comment request at a time
            try
            {
                Assert.True(Frames(vim.Marker.api.SyncMarkersCommentsAsync(Ctx(), issues)).IsOk);
                Assert.True(Frames(vim.Marker.api.SyncMarkersCommentsAsync(Ctx(), new List<vim.Marker>())).IsOk);
            }
            finally { System.Net.ServicePointManager.DefaultConnectionLimit = limit; }
        }

        [Fact]
        public void A_project_not_connected_to_Procore_gives_the_RFI_dialog_no_rights_and_no_managers()
        {
            Open(SignInWithProject(User));
            var model = new viewer::CreateNewRFIModel(new List<vim.Marker> { CreateIssue("Sleeve missing") });

            model.SendRightRequest();
            Until(() => !model.IsBackgroundProcessActive.Value, "the rights were not answered");

            Assert.False(model.IsAccessAllowed.Value);
            Assert.True(model.IsAnErrorOccured.Value);
            Assert.StartsWith("Failed to retreive Procore rights", model.Message.Value);
            Assert.Null(model.Managers.Value);
        }
    }
}
