// Inventor add-in (046, CyteTra.StandardAddInServer): Inventor loads the add-in (Activate) over the
// Inventor stand-in with a small assembly (one wall occurrence) and a drawing; the hub's export (OnExport, the model
// and a sheet), the sheet list and a switchback come as the hub sends them. Each Inventor runs in its own process
// (an AppDomain here) and links to the Hub fixture's hub at start-up.
extern alias inventor;
using System;
using System.IO;
using System.Linq;
using Inventor;
using Program.Tests.Hub;
using Program.Tests.Importers;
using Xunit;
using AddInServer = inventor::CyteTra.StandardAddInServer;
using Plugin = inventor::Evvirel.InventorPlugin;

namespace Program.Tests.Bridges
{
    [Collection("Hub")]
    public class InventorAddInTests : BridgeTests<InventorAddInTests.InventorHost>
    {
        public InventorAddInTests(HubFixture hub) : base(hub) { }

        public sealed class InventorHost : BridgeHost
        {
            static readonly byte[] WallKey = { 7, 1, 2, 3 };
            readonly ApplicationAddInSite site = new ApplicationAddInSite();
            readonly string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "inv_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            AssemblyDocument house;
            DrawingDocument plan;
            ComponentOccurrence wall;

            // A 4 m x 3 m wall part placed once in the House assembly, and a drawing of one sheet.
            void Start()
            {
                Directory.CreateDirectory(folder);
                var part = new PartDocument { FullFileName = System.IO.Path.Combine(folder, "Wall.ipt"), DisplayName = "Wall.ipt" };
                var body = new SurfaceBody { Name = "Wall", ComponentDefinition = part.ComponentDefinition };
                body.Faces.AddItem(new Face
                {
                    Coords = new double[] { 0, 0, 0, 400, 0, 0, 400, 0, 300, 0, 0, 300 },
                    Normals = new double[] { 0, -1, 0, 0, -1, 0, 0, -1, 0, 0, -1, 0 },
                    UVs = new double[] { 0, 0, 1, 0, 1, 1, 0, 1 },
                    Indices = new[] { 1, 2, 3, 1, 3, 4 },
                });
                part.ComponentDefinition.SurfaceBodies.AddItem(body);
                house = new AssemblyDocument { FullFileName = System.IO.Path.Combine(folder, "House.iam"), DisplayName = "House.iam" };
                wall = new ComponentOccurrence { Name = "Wall:1", Definition = part.ComponentDefinition, Key = WallKey };
                wall.SurfaceBodies.AddItem(body);
                house.ComponentDefinition.Occurrences.AddItem(wall);
                house.ReferenceKeyManager.Register(WallKey, wall);
                plan = new DrawingDocument { FullFileName = System.IO.Path.Combine(folder, "Plan.idw"), DisplayName = "Plan.idw" };
                plan.Sheets.AddItem(new Sheet { Name = "Sheet:1", Parent = plan, Key = new byte[] { 9, 9 } });
                site.Application.Documents.AddItem(part);
                site.Application.Documents.AddItem(house);
                site.Application.Documents.AddItem(plan);
                site.Application.ActiveDocument = house;
                new AddInServer().Activate(site, true);
            }

            vim.ExportArgs Export(ImporterProject prj, Action<vim.ExportParams> setup = null)
            {
                var args = prj.ExportArgs();
                setup?.Invoke(args.export_params);
                vim.ExportArgs answer = null;
                Plugin.Instance.OnExport(null, vim.ExportArgs.SerializeToBytes(args), b => answer = vim.ExportArgs.Deserialize(b), new ralveto.ProgressAsyncBase());
                Assert.True(PumpUntil(() => answer != null), "no answer to the export");
                return answer;
            }

            public void AssemblyIsExported()
            {
                Start();
                Assert.True(LinkedToHub(), "Inventor did not link to the hub");
                // the four ribbon buttons: export, issue tracker, new issue, link settings
                Assert.Equal(4, site.Application.CommandManager.ControlDefinitions.Cast<ControlDefinition>().Count(d => d.InternalName.StartsWith("Autodesk:CyteTra:")));
                using var prj = new ImporterProject(house.FullFileName);
                var answer = Export(prj);
                Assert.Equal(0, answer.res);
                ImporterProject.AssertSceneWritten(prj);
            }

            public void BodyAttributeIsExported()
            {
                Start();
                var fire = new AttributeSet { Name = "Fire" };
                fire.AddItem(new Inventor.Attribute { Name = "FireRating", Value = "2h", ValueType = ValueTypeEnum.kStringType });
                wall.SurfaceBodies[1].AttributeSets = new AttributeSets();
                wall.SurfaceBodies[1].AttributeSets.AddItem(fire);
                using var prj = new ImporterProject(house.FullFileName);
                Assert.Equal(0, Export(prj).res);
                var geometry = Directory.GetFiles(prj.Project.CurrentBranchFolderPath(), "*.vimexp", SearchOption.AllDirectories);
                using var db = new SQLite.SQLiteConnection(Directory.GetFiles(System.IO.Path.GetDirectoryName(geometry[0]), "*.db")[0], SQLite.SQLiteOpenFlags.ReadOnly);
                Assert.Equal(1, db.ExecuteScalar<int>("select count(*) from Attrib where display_name = 'FireRating'"));
            }

            public void SheetIsExported()
            {
                Start();
                Assert.True(LinkedToHub(), "Inventor did not link to the hub");
                using var prj = new ImporterProject(house.FullFileName);
                var answer = Export(prj, p =>
                {
                    p.model3d = false;
                    p.sheets = true;
                    p.string_sheets = new System.Collections.Generic.List<string> { plan.FullFileName + "|Sheet:1" };
                });
                Assert.Equal(0, answer.res);
                var pdfs = Directory.GetFiles(prj.Project.CurrentBranchFolderPath(), "*.pdf", SearchOption.AllDirectories);
                // the sheet printed by Inventor's PDF translator into the export's sheets folder
                Assert.Contains(pdfs, f => File.ReadAllText(f).Contains("Plan.idw"));
                // each printed sheet's thumbnail came from the preview generator the hub started, so the project kept it
                byte[] key = plan.Sheets[1].Key;
                ExportedProject.AssertSheetKept(prj, house.ReferenceKeyManager.KeyToString(ref key));
            }

            public void OpenDrawingStaysOpen()
            {
                Start();
                Assert.True(LinkedToHub(), "Inventor did not link to the hub");
                using var prj = new ImporterProject(house.FullFileName);
                var answer = Export(prj, p =>
                {
                    p.model3d = false;
                    p.sheets = true;
                    p.string_sheets = new System.Collections.Generic.List<string> { plan.FullFileName + "|Sheet:1" };
                });
                Assert.Equal(0, answer.res);
                // the drawing was open before the export, so the sheet export leaves it open
                Assert.False(plan.Closed);
            }

            public void SecondExportIsRefused()
            {
                Start();
                Plugin.Instance.exportProgress = new Evvirel.ProgressBar(Plugin.Instance, b => { }, new ralveto.ProgressAsyncBase());
                inventor::Evvirel.MarkersApp.Instance.exportProgress = Plugin.Instance.exportProgress;
                vim.ExportArgs answer = null;
                Plugin.Instance.OnExport(null, new byte[0], b => answer = vim.ExportArgs.Deserialize(b), new ralveto.ProgressAsyncBase());
                Assert.Equal(-3, answer.res);
                Assert.Equal("Protocol conflict", answer.error_message);
            }

            public void SwitchbackSelectsTheWall()
            {
                Start();
                byte[] key = WallKey;
                var response = Plugin.Instance.From3d(new vim.Switchback.From3d_Request
                {
                    Guid = "issue-1",
                    Selected = new System.Collections.Generic.List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = house.ReferenceKeyManager.KeyToString(ref key) } },
                    Isolated = new System.Collections.Generic.List<vim.Switchback.Entity>(),
                    CommonArgs = new vim.Switchback.CommonArgs(),
                });
                Assert.Equal(vim.Switchback.Result.Succeeded, response.Result);
                Assert.Same(wall, house.SelectSet.Items.Single());
            }
        }

        [Fact]
        public void AssemblyIsExportedAnsweringTheHubsOnExport() => InHost(nameof(InventorHost.AssemblyIsExported));

        [Fact]
        public void BodyAttributeIsExportedAsAProperty() => InHost(nameof(InventorHost.BodyAttributeIsExported));

        [Fact]
        public void DrawingSheetIsExportedAsPdfWithItsThumbnail()
        {
            using (ShareGui.Installed())
                InHost(nameof(InventorHost.SheetIsExported));
        }

        [Fact]
        public void ExportingASheetOfAnOpenDrawingLeavesItOpen()
        {
            using (ShareGui.Installed())
                InHost(nameof(InventorHost.OpenDrawingStaysOpen));
        }

        [Fact]
        public void SecondExportWhileOneRunsIsRefused() => InHost(nameof(InventorHost.SecondExportIsRefused));

        [Fact]
        public void SwitchbackSelectsTheNamedOccurrence() => InHost(nameof(InventorHost.SwitchbackSelectsTheWall));
    }
}
