// The default stamps (manage stamps' "add default stamps", StampsHelper.ImportStampsIntoProject_
// WithMessageAsync) read from the template files the viewer's build ships (StreamingAssets/stamp_templates, one stamp
// each): the templates picked in the popup (SelectDefaultStampPopupView) are added to a project without stamps of its
// own; a project that holds stamps is refused as the code refuses it. The popup reads the signed-in user's server
// region: signed in on this test's own server as ClashTests signs in, a local project opened and loaded as
// IssueTrackerTests opens one. The test leaves the sign-in, flags and project as it found them.
extern alias viewer;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using amazon.lib;
using ralveto;
using vim;
using Xunit;
using V = viewer::aux;
using Web = amazon.lib.Web;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class DefaultStampsTests : IDisposable
    {
        const string User = "stamps-user@example.com", Password = "secret";
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        readonly CloudServer.CloudServer server = new CloudServer.CloudServer().Start();
        readonly StartedViewer viewer;
        readonly bool consolidated = ralveto.Utils.GlobalConfig.IsBinaryConsolidated, viewerConsolidated = viewer::config.StartupSettings.IsBinaryConsolidated,
            ssl = amazon.lib.WebStorage.Client.settings.UseSSL;
        readonly bool? connected = Web.IsConnected;
        readonly Project project;

        static vim.AppOp.Context Ctx() => new vim.AppOp.Context("DefaultStampsTests");

        public DefaultStampsTests(StartedViewer viewer)
        {
            this.viewer = viewer;
            Connection(false, true);
            server.AddUser(User, Password, "Stamps User");
            Directory.CreateDirectory(ralveto.Utils.GlobalConfig.WorkingFolder);
            server.WriteRegionsFile(ralveto.Utils.GlobalConfig.WorkingFolder);
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = viewer::config.StartupSettings.IsBinaryConsolidated = false;
            var region = ServerNodes.FromJson(server.RegionsJson()).GetServerInfoById(CloudServer.CloudServer.RegionId);
            var (ok, _, _, _) = ViewerProject.Run(viewer, () => RevisionControl.LoginCommonAsync(Ctx(), User, Password.ToCharArray(), region, false));
            Assert.True(ok.IsOk, ok.ToString());
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = true;
            project = Project.OpenOrCreate(ProjectReference.MakeFilePath("S_" + Guid.NewGuid().ToString("N").Substring(0, 12)), null);
            project.Prj4_SelectRevisonById(project.initProjectV4("Tower", null, default).id, false);
            project.GetRevisionParamsLocal(null);
            var args = new MarkerAPI.OpenProjectArgs { project = project, enable_events = true };
            var res = Marker.api.OpenProject(args);
            if (res.res == Result.NeedsUpdate)
                res = ViewerProject.Run(viewer, () => Marker.api.UpdateAndOpenProject(Ctx(), args));
            Assert.True(res.IsOk, res.ToString());
            viewer::LoadedProject.SetLoaded(project);
        }

        static void Connection(bool ssl, bool? connected)
        {
            typeof(amazon.lib.WebStorage.Client.Settings).GetProperty("UseSSL", Flags).GetSetMethod(true).Invoke(amazon.lib.WebStorage.Client.settings, new object[] { ssl });
            typeof(Web).GetProperty("IsConnected", Flags).GetSetMethod(true).Invoke(null, new object[] { connected });
        }

        public void Dispose()
        {
            ViewerProject.Run(viewer, async () => { await viewer::LoadedProject.ResetIfLoaded(); return true; });
            Marker.api.CloseProject();
            var dir = Path.ChangeExtension(project.ProjectPath, null);
            project.Dispose();
            if (UserInfo.IsLogin)
                ViewerProject.Run(viewer, () => RevisionControl.RequestLogoutAsync(Ctx()));
            server.Dispose();
            ralveto.Utils.GlobalConfig.IsBinaryConsolidated = consolidated;
            viewer::config.StartupSettings.IsBinaryConsolidated = viewerConsolidated;
            Connection(ssl, connected);
            try { File.Delete(project.ProjectPath); Directory.Delete(dir, true); } catch (IOException) { }
        }

        /// <summary>Manage stamps' "add default stamps": the popup's templates of these titles clicked, then its OK.</summary>
        void AddDefaultStamps(params string[] titles)
        {
            var popup = V.Singleton<viewer::SelectDefaultStampPopupView>.Instance;
            T part<T>(object owner, string name) => (T)owner.GetType().GetField(name, Flags).GetValue(owner);
            var shown = 0;
            void user()
            {
                var views = UnityEngine.Object.FindObjectsOfType<viewer::StampTemplateItemView>();
                // the popup's rows drawn (and started) before they are clicked
                if (!popup.IsVisible || views.Length == 0 || ++shown != 2)
                    return;
                foreach (var view in views.Where(v => titles.Contains(part<UnityEngine.UI.Text>(v, "titleLabel").text)))
                    part<viewer::ui6.ToggleButton6>(view, "toggleButton").OnClick.Invoke();
                var ok = part<UnityEngine.UI.Button>(popup, "okButton");
                Assert.True(ok.interactable);
                ok.onClick.Invoke();
            }
            Assert.Equal(Result.Ok, ViewerProject.Run(viewer, () => viewer::StampsHelper.ImportStampsIntoProject_WithMessageAsync(), 60, user));
            Assert.False(popup.IsVisible);
        }

        static string[] Stamps() => V.LSingleton<viewer::Stamps>.Instance.GetStamps().Select(s => s.vimStampData.Title + " " + s.vimStampData.StampAbbr).OrderBy(s => s).ToArray();

        [Fact]
        public void The_picked_default_stamps_are_added_to_a_project_without_stamps_and_a_project_with_stamps_is_refused()
        {
            AddDefaultStamps("StampTemplate.NA.Common", "StampTemplate.EMEA.UKDesign");
            var added = new[] { "NorthAmerica demo stamps NDS", "UK Design demo stamps UDDS" };
            Assert.Equal(added, Stamps());
            Marker.api.Presets.GetAllLoaded(out var stored);
            Assert.Equal(added, stored.Select(p => p.Title + " " + p.StampAbbr).OrderBy(s => s));

            // now that it holds stamps, another template is not added
            AddDefaultStamps("StampTemplate.APAC.Common");
            Assert.Equal(added, Stamps());
        }
    }
}
