using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using DorviLin;
using OfficeOpenXml;
using Program.Tests.Core;
using ralveto;
using vim;
using Xunit;
using Web = amazon.lib.Web;

namespace Program.Tests.Share
{
    // Issues: 042's uploader service (IUploader.ExportToExcelAsync, the request the viewer sends
    // it) writes the local project's issues into a workbook: a readable sheet, a raw-data sheet with a row per
    // issue, and the info sheet naming who exported it. Signed in at the cloud stand-in (the info sheet names
    // the user); the issues are made through Marker.api as in Core/IssuesTests.
    [Collection(SignedInUserCollection.Name)]
    public class IssueExcelExportTests : IAsyncLifetime
    {
        const string User = "issues@example.com", Password = "secret";
        readonly CloudServer.CloudServer server = new CloudServer.CloudServer().Start();
        readonly string xlsx = Path.Combine(Path.GetTempPath(), "share_issues_" + Guid.NewGuid().ToString("N") + ".xlsx");
        string folder;
        static vim.AppOp.Context Ctx() => new vim.AppOp.Context("IssueExcelExportTests");

        public async Task InitializeAsync()
        {
            HostApp.Restart();
            HostApp.set(HostApp.Runtime.PC, HostApp.Id.Viewer);
            var working = ralveto.Utils.GlobalConfig.GetWorkingFolder();
            MarkerAPI.Cache.FolderStorage.SetWorkingFolder(working);
            // a plain-http local deployment, as Cloud/CloudJobsTests sets it
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            typeof(amazon.lib.WebStorage.Client.Settings).GetProperty("UseSSL", flags).GetSetMethod(true).Invoke(amazon.lib.WebStorage.Client.settings, new object[] { false });
            if (Web.IsConnected != true)
                typeof(Web).GetProperty("IsConnected", flags).GetSetMethod(true).Invoke(null, new object[] { (bool?)true });
            server.AddUser(User, Password, "Issue Exporter");
            Directory.CreateDirectory(ralveto.Utils.GlobalConfig.WorkingFolder);
            server.WriteRegionsFile(ralveto.Utils.GlobalConfig.WorkingFolder);
            var region = ServerNodes.FromJson(server.RegionsJson()).GetServerInfoById(CloudServer.CloudServer.RegionId);
            var (ok, _, _, _) = await RevisionControl.LoginCommonAsync(Ctx(), User, Password.ToCharArray(), region, false);
            Assert.True(ok.IsOk, ok.ToString());

            folder = "X_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            using (var project = Project.OpenOrCreate(ProjectReference.MakeFilePath(folder), null))
            {
                var rev = project.initProjectV4("Tower A", null, default);
                project.SelectRevisonById(rev.id, false);
                project.GetRevisionParamsLocal(null);
                var args = new MarkerAPI.OpenProjectArgs { project = project };
                var res = Marker.api.OpenProject(args);
                if (res.res == Result.NeedsUpdate)
                    res = await Marker.api.UpdateAndOpenProject(Ctx(), args);
                Assert.True(res.IsOk, res.ToString());
                foreach (var title in new[] { "Leak at pipe 3", "Door clashes with duct" })
                    Marker.api.Add(new Marker(new Marker.NewArgs { title = title, reporter = UserInfo.CurrentUserEMail }));
                Marker.api.CloseProject();
            }
        }

        public async Task DisposeAsync()
        {
            await RevisionControl.RequestLogoutAsync(Ctx());
            server.Dispose();
            HostApp.Restart();
            var path = ProjectReference.MakeFilePath(folder);
            try { Directory.Delete(Path.ChangeExtension(path, null), true); File.Delete(path); File.Delete(xlsx); } catch (IOException) { }
        }

        [Fact]
        public async Task IssuesOfTheProjectAreWrittenAsRowsOfTheWorkbook()
        {
            var uploader = (IUploader)Activator.CreateInstance(typeof(BribeRo.UploaderService), true);
            var (rpc, res) = await uploader.ExportToExcelAsync(null, null, Ctx(), null,
                new ExportToExcelArgs { folder = folder, path = xlsx, title = "Tower A" });

            Assert.Equal(RPC.Result.Ok, rpc);
            Assert.True(res.IsOk, res.ToString());
            using var package = new ExcelPackage(new FileInfo(xlsx));
            var sheets = package.Workbook.Worksheets.ToList();
            Assert.Equal(3, sheets.Count); // readable, raw data, info
            var raw = sheets[1];
            Assert.Equal(3, raw.Dimension.End.Row); // header + 2 issues
            var titles = Enumerable.Range(2, 2).SelectMany(r => Enumerable.Range(1, raw.Dimension.End.Column).Select(c => raw.Cells[r, c].Text)).ToList();
            Assert.Contains("Leak at pipe 3", titles);
            Assert.Contains("Door clashes with duct", titles);
            Assert.Contains(User, sheets[2].Cells[3, 2].Text);
        }

        [Fact]
        public async Task UnknownIssueGuidIsLeftOutOfTheWorkbook()
        {
            var uploader = (IUploader)Activator.CreateInstance(typeof(BribeRo.UploaderService), true);
            var (_, res) = await uploader.ExportToExcelAsync(null, null, Ctx(), null, new ExportToExcelArgs
            {
                folder = folder, path = xlsx, title = "Tower A",
                marker_guids = new System.Collections.Generic.List<string> { Guid.NewGuid().ToString() },
            });
            Assert.True(res.IsOk, res.ToString());
            using var package = new ExcelPackage(new FileInfo(xlsx));
            Assert.Equal(1, package.Workbook.Worksheets.ToList()[1].Dimension.End.Row); // the raw-data sheet keeps its header only
        }
    }
}
