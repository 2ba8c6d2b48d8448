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
    }
}
