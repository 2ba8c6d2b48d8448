// Example host for the Vectorworks bridge: the Vectorworks plug-in's part. It creates VWBridge5 as the
// plug-in's COM client does (OnStartUp5, OnDocumentChanged, OnGetListOfViews, ShowExportDialog5 with its
// callbacks) and, when the bridge asks for the model (the export callback), streams one story and two walls
// as JSON (OnStories, OnMesh), then OnFinish. The hub's side: the export request (OnExport) into a new
// local project, then a switchback to one wall.
//   mono VectorworksHost.exe [model.vwx]
using System;
using System.Collections.Generic;
using System.IO;
using Evvirel;
using ralveto;
using ralveto.db;

namespace VectorworksHost
{
    public static class Program
    {
        static VWBridge5 bridge;

        public static int Main(string[] args)
        {
            string model = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "Example.vwx");

            bridge = new VWBridge5();
            bridge.OnStartUp5("Vectorworks Architect", "2024 SP2");
            bridge.OnDocumentChanged(model);
            bridge.OnGetListOfViews("{\"VIEW\":[\"Top/Plan\"],\"SHEETS\":[\"A-101\"],\"PLANS2D\":[]}");
            bridge.ShowExportDialog5(StreamModel, (json, show) => Console.WriteLine("Vectorworks shows: " + json),
                json => Console.WriteLine("Vectorworks shows on a sheet: " + json),
                (ref double left, ref double top, ref double bottom, ref double angle) => { }, false);

            var project = NewLocalProject(model, out var cad);
            var exportArgs = new vim.ExportArgs
            {
                project_folder_name = project.GetProjectReference().FolderName,
                project_revision_id = project.currentProjectRev.id,
                document_cad_id = cad.id,
                export_params = new vim.ExportParams { model3d = true, render_appearance = true },
                branch_folder = project.CurrentBranchFolderPath(),
            };
            vim.ExportArgs answer = null;
            bridge.OnExport(null, vim.ExportArgs.SerializeToBytes(exportArgs), bytes => answer = vim.ExportArgs.Deserialize(bytes), new ProgressAsyncBase());
            Console.WriteLine("Export answered: res=" + (answer?.res.ToString() ?? "none") + ", branch " + project.CurrentBranchFolderPath());
            foreach (var f in Directory.GetFiles(project.CurrentBranchFolderPath(), "*.vimexp", SearchOption.AllDirectories))
                Console.WriteLine("  wrote " + f + " (" + new FileInfo(f).Length + " bytes)");

            var response = bridge.From3d(new vim.Switchback.From3d_Request
            {
                Guid = "example-issue",
                Selected = new List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = "VW-WALL-1" } },
            });
            Console.WriteLine("Switchback: " + response.Result);
            bridge.OnShutdown();
            project.Dispose();
            return answer != null && answer.res == 0 ? 0 : 1;
        }

        static void StreamModel(string json)
        {
            Console.WriteLine("Vectorworks asked for: " + json);
            bridge.OnProgressBarInit(2);
            bridge.OnStories("{\"STORIES\":[{\"NAME\":\"Ground\",\"ELEVATION\":0.0}]}");
            for (int w = 1; w <= 2; w++)
            {
                double y = (w - 1) * 5000;
                bridge.OnMesh("{\"PROPS\":[{\"KEY\":\"name\",\"VAL\":\"Wall-" + w + "\"},{\"KEY\":\"LevelName\",\"VAL\":\"Ground\"},{\"KEY\":\"ID\",\"VAL\":\"VW-WALL-" + w + "\"}]," +
                    "\"VERTICES\":[0," + y + ",0,4000," + y + ",0,4000," + y + ",3000,0," + y + ",3000],\"TRIANGLES\":[0,1,2,0,2,3],\"MATERIAL\":\"Brick\",\"COLOR\":[200,80,60],\"TRANSPARENCY\":0}");
            }
            bridge.OnFinish(false);
        }

        static Project NewLocalProject(string model, out Project.Cad cad)
        {
            var path = ProjectReference.MakeFilePath("VectorworksExample_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var project = Project.OpenOrCreate(path, null);
            var rev = project.initProjectV4("Vectorworks example", null, default);
            project.SelectRevisonById(rev.id, false);
            project.GetRevisionParamsLocal(null);
            project.Prj4_selectViewerRevision();
            project.CreateRevisionBranch(ProjectBranchType.import, true, true);
            cad = project.Prj4_AddCad(new List<string> { Path.GetFileName(model) }, Path.GetFileName(model));
            return project;
        }
    }
}
