// The Revit plug-in (037) as Revit joins it: the add-in's IExternalApplication.OnStartup on the RevitAPI
// stand-in, a document opened (examples/RevitHost's sample model), then the hub's requests called on the
// plug-in the way its AppCadMasterClient hands them over; external events run when Revit goes idle.
extern alias revit;
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Program.Tests.Revit
{
    public class RevitPluginTests
    {
        static (revit::Evvirel.MarkersApp app, UIApplication ui, UIControlledApplication controlled) Start(string model)
        {
            var revit = new RevitApplication();
            var controlled = new UIControlledApplication(revit);
            var ui = new UIApplication(revit, controlled);
            RevitApplication.AddModelFile(model, RevitHost.SampleModel.Build);
            var app = new revit::Evvirel.MarkersApp();
            vim.HostApp.Restart(); // each Revit session is its own process; OnStartup sets the host once

            Assert.Equal(Result.Succeeded, app.OnStartup(controlled));
            ui.LoadedApplications.Add(app);
            ui.OpenAndActivateDocument(model);
            ui.RaiseIdling();
            return (app, ui, controlled);
        }

        [Fact]
        public void GetViews_lists_the_documents_3d_views()
        {
            var model = Path.Combine(Path.GetTempPath(), "rvt_views_" + Guid.NewGuid().ToString("N") + ".rvt");
            var (app, ui, controlled) = Start(model);
            byte[] answer = null;
            app.OnGetViews(null, null, bytes => answer = bytes);
            ui.RaiseIdling();
            Assert.NotNull(answer);
            var views = vim.ExportNightViewsAndWorksets.Deserialize(new MemoryStream(answer)).views;
            Assert.Contains(views, v => v.name == "{3D}");
            Assert.Equal(Result.Succeeded, app.OnShutdown(controlled));
        }

        [Fact]
        public void Ribbon_has_the_plugins_commands()
        {
            var model = Path.Combine(Path.GetTempPath(), "rvt_ribbon_" + Guid.NewGuid().ToString("N") + ".rvt");
            var (app, _, controlled) = Start(model);
            var commands = controlled.RibbonPanels.SelectMany(p => p.GetItems()).OfType<PushButton>().Select(b => b.ClassName).ToList();
            Assert.Contains("Evvirel.NightCommand", commands);
            Assert.Contains("Evvirel.NewIssueCommand", commands);
            Assert.Equal(Result.Succeeded, app.OnShutdown(controlled));
        }

        [Fact]
        public void FromIssue_selects_the_element_the_request_names()
        {
            var model = Path.Combine(Path.GetTempPath(), "rvt_issue_" + Guid.NewGuid().ToString("N") + ".rvt");
            var (app, ui, controlled) = Start(model);
            var wall = new Autodesk.Revit.DB.FilteredElementCollector(ui.ActiveUIDocument.Document)
                .OfClass(typeof(Autodesk.Revit.DB.Wall)).First();
            var request = new vim.Switchback.From3d_Request
            {
                Selected = new System.Collections.Generic.List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = wall.Id.IntegerValue.ToString() } },
                VisualOperation = vim.Switchback.VisualOperation.Select,
                CommonArgs = new vim.Switchback.CommonArgs
                {
                    Camera = new vim.Switchback.CameraSwitchback
                    {
                        Position = new vim.Vector3d(60, 60, 40), Forward = new vim.Vector3(-0.6f, -0.6f, -0.5f), Up = new vim.Vector3(0, 0, 1),
                        Type = vim.CameraTransform5.CameraType.Orthogonal, ViewToWorldScale = 1,
                    },
                },
            };
            var answer = app.FromIssue(request);
            Assert.True(answer.Result == vim.Switchback.Result.Ok, answer.ErrorMessage);
            for (int i = 0; i < 3; i++) ui.RaiseIdling(); // the view switch, then the selection, run as external events
            Assert.Contains(wall.Id, ui.ActiveUIDocument.Selection.GetElementIds());
            Assert.Equal(Result.Succeeded, app.OnShutdown(controlled));
        }

        [Fact]
        public void FromIssue_without_an_open_document_is_refused()
        {
            var revit = new RevitApplication();
            var controlled = new UIControlledApplication(revit);
            var app = new revit::Evvirel.MarkersApp();
            vim.HostApp.Restart();
            Assert.Equal(Result.Succeeded, app.OnStartup(controlled));
            var answer = app.FromIssue(new vim.Switchback.From3d_Request());
            Assert.Equal(vim.Switchback.Result.Error, answer.Result);
            app.OnShutdown(controlled);
        }
        [Fact]
        public void Export_request_that_cannot_be_read_is_answered_with_an_error()
        {
            var model = Path.Combine(Path.GetTempPath(), "rvt_export_" + Guid.NewGuid().ToString("N") + ".rvt");
            var (app, ui, controlled) = Start(model);
            byte[] answer = null;
            app.OnExport(null, new byte[] { 0x0a, 0xff, 0xff }, bytes => answer = bytes, null);
            Assert.NotNull(answer);
            var args = vim.ExportArgs.Deserialize(new MemoryStream(answer));
            Assert.Equal(-3, args.res);
            Assert.False(string.IsNullOrEmpty(args.error_message));
            Assert.Equal(Result.Succeeded, app.OnShutdown(controlled));
        }
    }
}
