// Issue 37, job 5: the Revit plug-in's plans export with its sheets as PDF via DWF (ExportParams.export_dwf_to_pdf), as
// the scheduler's export step sends it to the CAD through the hub: the Revit stand-in's DWF export writes each sheet's
// file (its text), the plug-in asks the hub for its PDF (ConvertDwfToPdf_Request: rpcRequestPreviewGenerator, then
// rpcConvertToPdfAndMakePreview to the share GUI the hub starts, 042's VectorSheetPreviewGenerator.AddToQueueConvertToPdf)
// and waits for it. The PDF renderer's stand-in reads PDF only: Lib_Parse_CStr gives -1, so the share GUI logs
// "Error -1 during load '<the .dwf>'" (on its console) and writes neither PDF nor thumbnail; the export goes on without
// those sheets.
using System;
using System.IO;
using System.Linq;
using DorviLin;
using Program.Tests.Hub;
using Xunit;

namespace Program.Tests.Revit
{
    [Collection("Hub")]
    public class DwfSheetTests : HubTestBase
    {
        [Fact]
        public void DWF_sheets_sent_to_the_share_GUI_for_their_PDF_get_none_from_its_reader_and_the_export_goes_on_without_them()
        {
            var model = Path.Combine(Path.GetTempPath(), "rvt_dwf_" + Guid.NewGuid().ToString("N") + ".rvt");
            var revit = NightExportTests.Start<RevitSession>(AppDomain.CreateDomain("Revit" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation));
            var schedulerDomain = AppDomain.CreateDomain("Scheduler" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            using (ShareGui.Installed())
                try
                {
                    Assert.True(revit.Start(model), "the plug-in did not connect to the hub");
                    var scheduler = NightExportTests.Start<Scheduler>(schedulerDomain);
                    Assert.True(scheduler.Start(), "the scheduler did not connect to the hub");
                    var target = RevitPluginTests.NewProject(model);
                    var before = ShareGui.Joined();

                    var args = new vim.ExportArgs
                    {
                        project_folder_name = target.folder, project_revision_id = target.revId, document_cad_id = target.docId,
                        export_params = new vim.ExportParams { sheets = true, all_sheets = true, export_dwf_to_pdf = true, int_sheets = new System.Collections.Generic.List<int>() },
                    };
                    var answer = scheduler.Export(vim.ExportArgs.SerializeToBytes(args), 180000, AppType.Revit);
                    Assert.NotNull(answer);
                    var result = vim.ExportArgs.Deserialize(new MemoryStream(answer));
                    Assert.True(result.res == 0, result.res + " " + result.error_message + " " + result.user_message);

                    // the hub started the share GUI as the plug-in's preview generator
                    Assert.NotEmpty(ShareGui.Joined().Except(before));
                    // each sheet's DWF was written, and no PDF (nor thumbnail) came of it: the project keeps none of them
                    string[] Files(string mask) => Directory.GetFiles(Path.GetDirectoryName(ralveto.ProjectReference.MakeFilePath(target.folder)), mask, SearchOption.AllDirectories)
                        .Where(f => f.Contains(target.folder)).ToArray();
                    Assert.Equal(2, Files("*.dwf").Length);
                    Assert.Empty(Files("*.pdf"));
                    Assert.Empty(Files("*.png"));
                }
                finally
                {
                    AppDomain.Unload(schedulerDomain);
                    revit.Stop(); // its domain stays (see NightExportTests)
                }
        }
    }
}
