// The sheets listing: the plug-in's sheet provider (what OnSheets hands the sheets dialog) lists the
// document's sheets the way the dialog's view model asks it (InitCategory, then UpdateSheets).
extern alias revit;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.UI;
using Xunit;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace Program.Tests.Revit
{
    public class SheetsListingTests
    {
        static string[] Names(System.Collections.Generic.IEnumerable<SharedGui.Cads.Sheets.ViewModels.SheetNode> nodes) =>
            nodes.SelectMany(n => new[] { n.Text }.Concat(Names(n.Children))).ToArray();

        [Fact]
        public void Sheet_provider_lists_the_documents_sheets()
        {
            var model = Path.Combine(Path.GetTempPath(), "rvt_sheets_" + Guid.NewGuid().ToString("N") + ".rvt");
            var revit = new RevitApplication();
            var controlled = new UIControlledApplication(revit);
            var ui = new UIApplication(revit, controlled);
            RevitApplication.AddModelFile(model, RevitHost.SampleModel.Build);
            var app = new revit::Evvirel.MarkersApp();
            vim.HostApp.Restart();
            Assert.Equal(Result.Succeeded, app.OnStartup(controlled));
            ui.LoadedApplications.Add(app);
            var uiDoc = ui.OpenAndActivateDocument(model);
            ui.RaiseIdling();
            try
            {
                var sheets = new Autodesk.Revit.DB.FilteredElementCollector(uiDoc.Document).OfClass(typeof(Autodesk.Revit.DB.ViewSheet))
                    .Cast<Autodesk.Revit.DB.ViewSheet>().ToList();
                var provider = new revit::GarveNia.SheetsProvider(sheets, uiDoc, vim.ExportParams.Deserialize(new MemoryStream(vim.ExportParams.SerializeToBytes(new vim.ExportParams { sheets = true }))), vim.HostApp.id);
                var index = provider.InitCategory(new Progress<double>(), true, CancellationToken.None).Result;
                Assert.Equal(0, index);
                provider.UpdateSheets();
                var names = Names(provider.Sheets);
                Assert.Contains(names, n => n.Contains("A101"));
                Assert.Contains(names, n => n.Contains("A102"));
            }
            finally { app.OnShutdown(controlled); }
        }
    }
}
