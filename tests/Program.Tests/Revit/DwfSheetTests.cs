// The Revit plug-in's plans export of its sheets, as the scheduler's export step sends it
// to the CAD through the hub; the Revit stand-in's exports write each sheet (a page of its title block's A1 size,
// 841 x 594 mm, its number and name its text), which the share GUI the hub starts reads through the PDF renderer's
// stand-in.
//  - as PDF via DWF (ExportParams.export_dwf_to_pdf): each sheet's DWF, the plug-in asks the hub for its PDF
//    (ConvertDwfToPdf_Request: rpcRequestPreviewGenerator, then rpcConvertToPdfAndMakePreview to the share GUI, 042's
//    VectorSheetPreviewGenerator.AddToQueueConvertToPdf), which writes the PDF of the DWF's page, its thumbnail and its
//    text.
//  - as DWFx (the default): each sheet's DWFx, whose preview the plug-in asks for (Previews_Request: rpcMakePreview,
//    042's AddToQueueMakePreview).
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DorviLin;
using Program.Tests.Hub;
using Xunit;

namespace Program.Tests.Revit
{
    [Collection("Hub")]
    public class DwfSheetTests : HubTestBase
    {
        /// <summary>The plug-in's export of the model's two sheets with the given flags; the files the project then holds
        /// that match a mask.</summary>
        static Func<string, string[]> ExportSheets(bool viaDwf)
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
                        export_params = new vim.ExportParams { sheets = true, all_sheets = true, export_dwf_to_pdf = viaDwf, int_sheets = new System.Collections.Generic.List<int>() },
                    };
                    var answer = scheduler.Export(vim.ExportArgs.SerializeToBytes(args), 180000, AppType.Revit);
                    Assert.NotNull(answer);
                    var result = vim.ExportArgs.Deserialize(new MemoryStream(answer));
                    Assert.True(result.res == 0, result.res + " " + result.error_message + " " + result.user_message);

                    // the hub started the share GUI as the plug-in's preview generator
                    Assert.NotEmpty(ShareGui.Joined().Except(before));
                    return mask => Directory.GetFiles(Path.GetDirectoryName(ralveto.ProjectReference.MakeFilePath(target.folder)), mask, SearchOption.AllDirectories)
                        .Where(f => f.Contains(target.folder)).ToArray();
                }
                finally
                {
                    AppDomain.Unload(schedulerDomain);
                    revit.Stop(); // its domain stays (see NightExportTests)
                }
        }

        static string Thumbnail(string sheet) => Path.Combine(Path.GetDirectoryName(sheet), ".thumbnails", Path.GetFileNameWithoutExtension(sheet) + ".png");

        /// <summary>The sheet's text as the share GUI stored it (its meta file, as the viewer's search reads it).</summary>
        static string Text(string sheet)
        {
            vim.SheetText.LoadFromFile(Path.Combine(Path.GetDirectoryName(sheet), ".meta", Path.GetFileNameWithoutExtension(sheet) + ".bin"), out var text);
            return text == null ? null : System.Text.Encoding.UTF8.GetString(text).Trim();
        }

        [Fact]
        public void DWF_sheets_sent_to_the_share_GUI_get_a_PDF_of_their_size_and_a_thumbnail_each()
        {
            var files = ExportSheets(viaDwf: true);
            Assert.Equal(2, files("*.dwf").Length);
            var pdfs = files("*.pdf");
            Assert.Equal(files("*.dwf").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n), pdfs.Select(Path.GetFileNameWithoutExtension).OrderBy(n => n));
            // each a page of its sheet's size in points (the renderer's stand-in writes it uncompressed), with its thumbnail
            Assert.All(pdfs, pdf => Assert.Equal("[0 0 2383.94 1683.78]", Regex.Match(File.ReadAllText(pdf), @"/MediaBox (\[[^\]]*\])").Groups[1].Value));
            Assert.All(pdfs, pdf => Assert.True(File.Exists(Thumbnail(pdf)), "no thumbnail of " + pdf));
            // and the text read from its DWF: the sheet's number and name
            Assert.Equal(new[] { "A101 - Ground Floor", "A102 - First Floor" }, pdfs.Select(Text).OrderBy(t => t));
        }

        [Fact]
        public void DWFx_sheets_get_their_preview_from_the_share_GUI()
        {
            var files = ExportSheets(viaDwf: false);
            var dwfx = files("*.dwfx");
            Assert.Equal(2, dwfx.Length);
            Assert.All(dwfx, f => Assert.True(File.Exists(Thumbnail(f)), "no preview of " + f));
        }
    }
}
