// With the hub (HubFixture): the AutoCAD plug-in joins the hub through the core's ServiceClient as
// AutoCAD starts it (Initialize), in an AppDomain of its own (ServiceClient and HostApp are one per process);
// the commands that go to the hub (EvvirelExport5, NightSchedule5) get their answer, and the hub's export
// request (rpcExport, as the share app sends it to the CAD) writes the drawing through 002.
// With the sheets, each layout is plotted to PDF (041 SheetsExport.DWF_Plot, "DWG To PDF.pc3") at its plot
// paper's size; its preview comes from the share GUI the hub starts (Previews_Request, 042's AddToQueueMakePreview),
// so the export keeps it as the project's sheet, which the viewer opens on its sheet view at that size.
extern alias acad;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using DorviLin;
using Program.Tests.Hub;
using Program.Tests.Viewer;
using Xunit;
using AutocadToBeldelin = acad::Evvirel.AutocadToBeldelin;

namespace Program.Tests.Acad
{
    /// <summary>AutoCAD with the plug-in loaded, in its own AppDomain.</summary>
    public class AcadInDomain : MarshalByRefObject
    {
        public string Dwg => AcadSession.Dwg;

        public bool Start()
        {
            AcadSession.Start();
            // Initialize starts the connection (ServiceClient.Begin, 30 s).
            for (int i = 0; i < 1500 && !ServiceClient.Singleton.IsConnected; i++)
                Thread.Sleep(20);
            return ServiceClient.Singleton.IsConnected;
        }

        public void Run(string command) => AcadSession.OnUi(() => AcadSession.Host.Run(command));

        public bool CommandBusy => ((acad::DorviLin.AppCadMasterClient)AutocadToBeldelin.Instance.appMaster).isCmdBusy;

        /// <summary>The layout's paper picked as AutoCAD's page setup picks it (the device's media).</summary>
        public void SetPaper(string layout, string media) => AcadSession.OnUi(() =>
        {
            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            using var tr = db.TransactionManager.StartTransaction();
            var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            PlotSettingsValidator.Current.SetPlotConfigurationName((Layout)tr.GetObject(layouts.GetAt(layout), OpenMode.ForWrite), "DWG To PDF.pc3", media);
            tr.Commit();
        });

        public void Stop() => ServiceClient.Singleton.End();
    }

    [Collection("Hub")]
    public class AutoCADHubTests
    {
        readonly HubFixture hub;
        public AutoCADHubTests(HubFixture hub) => this.hub = hub;

        static AppServer[] AutoCADApps() => ServiceServer.Singleton.apps.ToArray().Where(a => a.config?.type == AppType.Autocad).ToArray();

        /// <summary>The AutoCAD that joined the hub after <paramref name="before"/> was taken (another test's, which
        /// has left, may still be listed while the hub has not yet seen it go).</summary>
        static AppServer WaitForAutoCAD(AppServer[] before)
        {
            for (int i = 0; i < 500; i++)
            {
                var app = AutoCADApps().FirstOrDefault(a => !before.Contains(a));
                if (app != null) return app;
                Thread.Sleep(20);
            }
            return null;
        }

        [Fact]
        public void ExportAndNightCommandsGoToTheHub_AndTheHubsExportWritesTheDrawing()
        {
            var domain = AppDomain.CreateDomain("AutoCAD" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var acadApp = (AcadInDomain)domain.CreateInstanceAndUnwrap(typeof(AcadInDomain).Assembly.FullName, typeof(AcadInDomain).FullName);
                var before = AutoCADApps();
                Assert.True(acadApp.Start(), "the plug-in did not join the hub");
                var cad = WaitForAutoCAD(before);
                Assert.NotNull(cad);

                foreach (var command in new[] { "EvvirelExport5", "NightSchedule5" })
                {
                    acadApp.Run(command);
                    // The command asks the hub for the share app's export dialog; the hub answers (here without a
                    // share GUI to start), and the plug-in takes commands again.
                    for (int i = 0; i < 1500 && acadApp.CommandBusy; i++)
                        Thread.Sleep(20);
                    Assert.False(acadApp.CommandBusy, command + " got no answer from the hub");
                }

                using var prj = new Program.Tests.Importers.ImporterProject(acadApp.Dwg);
                var reply = new TaskCompletionSourceLike();
                cad.rpc.task("rpcExport", vim.ExportArgs.SerializeToBytes(prj.ExportArgs()), (res, data) => reply.Set(res, data), new ralveto.ProgressAsyncBase());
                Assert.True(reply.Wait(90000), "no answer to the hub's export");
                Assert.Equal(RPC.Result.Ok, reply.Result);
                var args = vim.ExportArgs.Deserialize(reply.Data);
                Assert.True(args.res == 0, args.error_message);
                Program.Tests.Importers.ImporterProject.AssertSceneWritten(prj);
                acadApp.Stop();
            }
            finally
            {
                // The domain stays: the plug-in's error reporter (Sentry) starts in it once its log is set up, and
                // unloading a domain while it does crashed Mono (the whole test run aborted).
                GC.KeepAlive(domain);
            }
        }

        [Fact]
        public void LayoutsPlottedToPdfGetTheirPreviewsAndOpenInTheViewersSheetViewAtTheirPaperSize()
        {
            var domain = AppDomain.CreateDomain("AutoCAD" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            using (ShareGui.Installed())
            {
                var acadApp = (AcadInDomain)domain.CreateInstanceAndUnwrap(typeof(AcadInDomain).Assembly.FullName, typeof(AcadInDomain).FullName);
                var before = AutoCADApps();
                Assert.True(acadApp.Start(), "the plug-in did not join the hub");
                var cad = WaitForAutoCAD(before);
                Assert.NotNull(cad);
                // Sheet1 on A2 landscape; Layout1 keeps its ISO A3 (420 x 297 mm)
                acadApp.SetPaper("Sheet1", "ISO_full_bleed_A2_(594.00_x_420.00_MM)");

                using var prj = new Program.Tests.Importers.ImporterProject(acadApp.Dwg);
                var args = prj.ExportArgs();
                args.export_params.sheets = true;
                args.export_params.all_sheets = true;
                var reply = new TaskCompletionSourceLike();
                cad.rpc.task("rpcExport", vim.ExportArgs.SerializeToBytes(args), (res, data) => reply.Set(res, data), new ralveto.ProgressAsyncBase());
                Assert.True(reply.Wait(180000), "no answer to the hub's export");
                var answer = vim.ExportArgs.Deserialize(reply.Data);
                Assert.True(answer.res == 0, answer.error_message);
                acadApp.Stop();
                // each layout's PDF has the preview the share GUI made
                var pdfs = Directory.GetFiles(prj.Project.CurrentBranchFolderPath(), "*.pdf", SearchOption.AllDirectories);
                Assert.Equal(2, pdfs.Length);
                Assert.All(pdfs, pdf => Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(pdf), ".thumbnails", Path.GetFileNameWithoutExtension(pdf) + ".png")), "no preview of " + pdf));

                // the scheduler's steps after the export, then the viewer's open: each sheet at its paper's size
                prj.ProcessAndMoveToViewer();
                var viewer = (HubViewer)AppDomain.CreateDomain("Viewer" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation)
                    .CreateInstanceAndUnwrap(typeof(HubViewer).Assembly.FullName, typeof(HubViewer).FullName);
                Assert.True(viewer.Start(machineCache: true), "the viewer is not on line through the hub");
                try
                {
                    Assert.Equal(HubFixture.User, viewer.SignIn(HubFixture.User, HubFixture.Password, hub.Server.RegionsJson()));
                    Assert.Equal(new[] { "1190.55 x 841.89", "1683.78 x 1190.55" }, viewer.SheetSizes(prj.Project.GetProjectReference().FilePath).OrderBy(s => s));
                }
                finally
                {
                    viewer.Close();
                    viewer.Quit();
                }
            }
            // the domains stay (see ExportAndNightCommandsGoToTheHub_AndTheHubsExportWritesTheDrawing)
            GC.KeepAlive(domain);
        }

        sealed class TaskCompletionSourceLike
        {
            readonly ManualResetEventSlim done = new ManualResetEventSlim();
            public RPC.Result Result;
            public byte[] Data;
            public void Set(RPC.Result r, byte[] d) { Result = r; Data = d; done.Set(); }
            public bool Wait(int ms) => done.Wait(ms);
        }
    }
}
