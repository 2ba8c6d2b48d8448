// Example host for the Archicad bridge: the Archicad add-on's part. It creates BridgeVIM5 as the add-on's
// COM client does (OnStartUp, OnDocumentOpen, the sheet tree, ShowExportDialog with its callbacks) and,
// when the bridge asks for the model (the export callback), streams a one-storey model of two walls
// through the bridge's Export*/Create* calls. The hub's side: the export request (ICadExporter.OnExport,
// which runs ExportProcess) into a new local project, then a switchback to one wall.
//   mono ArchicadHost.exe [model.pln]
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Threading;
using Evvirel;
using ralveto;
using ralveto.db;

namespace ArchicadHost
{
    public static class Program
    {
        static BridgeVIM5 bridge;

        public static int Main(string[] args)
        {
            string model = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "Example.pln");

            bridge = new BridgeVIM5();
            bridge.OnStartUp("{\"releaseVersion\":4000,\"mainVersion\":27,\"language\":\"ENG\"}");
            bridge.OnDocumentOpen(model);
            bridge.CreateSheetsArray("{\"m_item_name\":\"root\",\"m_sheets\":[],\"m_child\":[{\"m_item_name\":\"Plans\"," +
                "\"m_sheets\":[{\"m_name\":\"Ground Floor\",\"m_guid\":\"SHEET-1\",\"m_number\":\"A01\"}],\"m_child\":[]}]}");
            bridge.ShowExportDialog(StreamModel, (json, show) => Console.WriteLine("Archicad shows: " + json),
                () => "{\"OFFSET_X\":0.0,\"OFFSET_Y\":0.0,\"X\":0.0,\"Y\":0.0,\"Z\":0.0,\"ANGLE\":0.0,\"USE_MATRIX\":false}", sheet => 0, sheet => 0, model);
            Console.WriteLine("Sheet SHEET-1 is in: " + string.Join("/", bridge.GetSheetDIR("SHEET-1", null)));

            // The hub: an export request into a new local project.
            var project = NewLocalProject(model, out var cad);
            var exportArgs = new vim.ExportArgs
            {
                project_folder_name = project.GetProjectReference().FolderName,
                project_revision_id = project.currentProjectRev.id,
                document_cad_id = cad.id,
                export_params = new vim.ExportParams { model3d = true, render_appearance = true },
                branch_folder = project.CurrentBranchFolderPath(),
            };
            // The request arrives on the hub link's thread (ICadExporter.OnExport runs ExportProcess on a worker);
            // the bridge calls the add-on back on its UI thread, so this thread keeps its dispatcher running
            // until the answer is in.
            vim.ExportArgs answer = null;
            var hostLoop = new DispatcherFrame();
            var ui = Dispatcher.CurrentDispatcher;
            bridge.OnExport(null, vim.ExportArgs.SerializeToBytes(exportArgs), bytes =>
            {
                answer = vim.ExportArgs.Deserialize(bytes);
                ui.BeginInvoke(DispatcherPriority.Normal, new Action(() => hostLoop.Continue = false));
            }, new ProgressAsyncBase());
            Dispatcher.PushFrame(hostLoop);
            Console.WriteLine("Export answered: res=" + (answer?.res.ToString() ?? "none") + ", branch " + project.CurrentBranchFolderPath());
            foreach (var f in Directory.GetFiles(project.CurrentBranchFolderPath(), "*.vimexp", SearchOption.AllDirectories))
                Console.WriteLine("  wrote " + f + " (" + new FileInfo(f).Length + " bytes)");

            // The hub: a switchback to the first wall.
            var response = bridge.From3d(new vim.Switchback.From3d_Request
            {
                Guid = "example-issue",
                Selected = new List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = "WALL-0001" } },
            });
            Console.WriteLine("Switchback: " + response.Result);
            bridge.OnShutdown();
            project.Dispose();
            return answer != null && answer.res == 0 ? 0 : 1;
        }

        // The add-on's export callback: the model, streamed through the bridge.
        static void StreamModel(string jArgs)
        {
            Console.WriteLine("Archicad asked for: " + jArgs);
            bridge.ExportMaterial("Concrete", new object[] { 0.6, 0.6, 0.6, 0.0, 0.0, 0.0, 0.0, 0.2, 0.5, 0.0, 1.0, 1.0, 0.0 }, 1);
            bridge.ExportLevels("{\"levels\":[{\"name\":\"Ground Floor\",\"elevation\":0.0}]}");
            for (int w = 0; w < 2; w++)
            {
                bridge.CreateMeshPos(new object[] { 1.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 1.0, 0.0, w * 5.0, 0.0 });
                var pos = new double[] { 0, 0, 0, 4, 0, 0, 4, 0, 3, 0, 0, 0, 4, 0, 3, 0, 0, 3 };
                var uv = new double[] { 0, 0, 1, 0, 1, 1, 0, 0, 1, 1, 0, 1 };
                bridge.CreateMesh(pos, uv, new int[] { 1, 0, 2 },
                    new string[] { "Id", "WALL-000" + (w + 1), "<IFC Attributes>Name", "Wall " + (w + 1), "Type", "Wall" },
                    0, 1000 + w, "Ground Floor");
            }
        }

        // A local project with an import branch and a document for the model, as the hub prepares it.
        static Project NewLocalProject(string model, out Project.Cad cad)
        {
            var path = ProjectReference.MakeFilePath("ArchicadExample_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var project = Project.OpenOrCreate(path, null);
            var rev = project.initProjectV4("Archicad example", null, default);
            project.SelectRevisonById(rev.id, false);
            project.GetRevisionParamsLocal(null);
            project.Prj4_selectViewerRevision();
            project.CreateRevisionBranch(ProjectBranchType.import, true, true);
            cad = project.Prj4_AddCad(new List<string> { Path.GetFileName(model) }, Path.GetFileName(model));
            return project;
        }
    }
}
