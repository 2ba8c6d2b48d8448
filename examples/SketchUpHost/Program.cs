// Example host for the SketchUp add-in: SketchUp's extension part. It creates skAddin5 as the extension's
// COM client does, subscribes to its events (OnExport5Event, OnCancel5Event, OnIssue3dEvent), starts it,
// opens a model and, when asked to export, streams a component of two faces, a material and a scene through
// the dll_* calls, then dll_Finish. The hub's side: the export request (SketchUPClient5.OnExport) into a new
// local project, then a switchback.
//   mono SketchUpHost.exe [model.skp]
using System;
using System.Collections.Generic;
using System.IO;
using Beldelin;
using ralveto;
using ralveto.db;

namespace SketchUpHost
{
    public static class Program
    {
        static skAddin5 addin;

        public static int Main(string[] args)
        {
            string model = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "Example.skp");

            addin = new skAddin5();
            addin.OnExport5Event += code => StreamModel();
            addin.OnCancel5Event += code => Console.WriteLine("SketchUp: export cancelled");
            addin.OnIssue3dEvent += data => Console.WriteLine("SketchUp shows: " + data);
            addin.OnStartUp5("23.1.340");
            addin.OnOpen5(model);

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
            SketchUPClient5.Instance.OnExport(null, vim.ExportArgs.SerializeToBytes(exportArgs), bytes => answer = vim.ExportArgs.Deserialize(bytes), new ProgressAsyncBase());
            Console.WriteLine("Export answered: res=" + (answer?.res.ToString() ?? "none") + ", branch " + project.CurrentBranchFolderPath());
            foreach (var f in Directory.GetFiles(project.CurrentBranchFolderPath(), "*.vimexp", SearchOption.AllDirectories))
                Console.WriteLine("  wrote " + f + " (" + new FileInfo(f).Length + " bytes)");

            var response = SketchUPClient5.Instance.From3d(new vim.Switchback.From3d_Request
            {
                Guid = "example-issue",
                Selected = new List<vim.Switchback.Entity> { new vim.Switchback.Entity { AuthoringToolId = "7" } },
            });
            Console.WriteLine("Switchback: " + response.Result);
            addin.OnQuit5();
            project.Dispose();
            return answer != null && answer.res == 0 ? 0 : 1;
        }

        static void StreamModel()
        {
            Console.WriteLine("SketchUp asked to export");
            addin.ProgressBar("Export", 2, (int)vim.PB_command.START);
            addin.dll_AddMaterial(new object[] { "Brick", null, 200, 80, 60, 0, 0.0 });
            addin.dll_CreatePositionComponent(new object[] { 1.0, 0.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 0.0, 1.0 }, "Wall", 7);
            addin.dll_AddFace(2, new double[] { 0, 0, 0, 0, 0, 100, 0, 0, 1, 0, 100, 0, 80, 1, 1, 0, 0, 0, 0, 0, 100, 0, 80, 1, 1, 0, 0, 80, 0, 1 }, "def-wall");
            addin.dll_PopTransform(7);
            addin.dll_CreateViewpoints(new object[] { new object[] { "Scene 1", 0.0, -500.0, 60.0, 0.0, 1.0, 0.0, 0.0, 0.0, 1.0 } });
            addin.dll_Finish();
        }

        static Project NewLocalProject(string model, out Project.Cad cad)
        {
            var path = ProjectReference.MakeFilePath("SketchUpExample_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var project = Project.OpenOrCreate(path, null);
            var rev = project.initProjectV4("SketchUp example", null, default);
            project.SelectRevisonById(rev.id, false);
            project.GetRevisionParamsLocal(null);
            project.Prj4_selectViewerRevision();
            project.CreateRevisionBranch(ProjectBranchType.import, true, true);
            cad = project.Prj4_AddCad(new List<string> { Path.GetFileName(model) }, Path.GetFileName(model));
            return project;
        }
    }
}
