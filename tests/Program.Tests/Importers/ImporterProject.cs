// Importers: the project an importer writes into, set up the way the scheduler does it before it
// sends rpcExport (020 Step10_CreateNewImportBranchStep, Step15_OpenSceneStep, Step35_DoExportStep): a local
// project, a new import branch, a cad document for the model, and the ExportArgs built from them; after the export,
// the scene processor's import and the move to the viewer revision (Step45, Step50).
using System;
using System.Collections.Generic;
using System.IO;
using ralveto;
using ralveto.db;

namespace Program.Tests.Importers
{
    sealed class ImporterProject : IDisposable
    {
        public readonly Project Project;
        public readonly Project.Cad Cad;
        readonly string path;

        public ImporterProject(string modelPath)
        {
            var folder = "I_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            path = ProjectReference.MakeFilePath(folder);
            Project = Project.OpenOrCreate(path, null);
            var rev = Project.initProjectV4("Importers", null, default);
            Project.SelectRevisonById(rev.id, false);
            Project.GetRevisionParamsLocal(null);
            Project.Prj4_selectViewerRevision();
            Project.DeleteBranches(ProjectBranchType.import);
            if (!Project.CreateRevisionBranch(ProjectBranchType.import, true, true))
                throw new InvalidOperationException("no import branch");
            Cad = Project.Prj4_AddCad(new List<string> { Path.GetFileName(modelPath) }, Path.GetFileName(modelPath));
        }

        public vim.ExportArgs ExportArgs() => new vim.ExportArgs
        {
            project_folder_name = Project.GetProjectReference().FolderName,
            project_revision_id = Project.currentProjectRev.id,
            document_cad_id = Cad.id,
            export_params = new vim.ExportParams { model3d = true, render_appearance = true },
            branch_folder = Project.CurrentBranchFolderPath(),
        };

        /// <summary>The scheduler's steps after the export: the scene processor's import (040's master answering the
        /// rpcImport that Step45_DoImportStep sends with the export's ExportArgs), then the import moved to the viewer
        /// revision (Step50_MoveImportToViewerStep's local move).</summary>
        public void ProcessAndMoveToViewer()
        {
            var answer = new AlvaTec.AppSPMaster(new string[0]).Import(ExportArgs());
            Xunit.Assert.True(answer.res == vim.ExportArgs.RES_OK, answer.error_message);
            // (no viewer to tell of its changed scene: a loaded viewer in this process is another test's)
            var moved = Project.MoveImportToViewerAsync(vim.AppOp.ResourceGuard.App.NewContext("MoveImportToViewer"), null,
                new vim.MoveImportToViewerArgs { import_revision_id = Project.currentProjectRev.id, imported_cad_id = Cad.id }, updateScene: false).Result;
            Xunit.Assert.True(moved.IsOk, moved.ToString());
        }

        /// <summary>The export wrote the scene's geometry (.vimexp) and its entities into the scene's property
        /// database (the scene folder's .db) in the import branch.</summary>
        public static void AssertSceneWritten(ImporterProject prj)
        {
            var branch = prj.Project.CurrentBranchFolderPath();
            var geometry = Directory.GetFiles(branch, "*.vimexp", SearchOption.AllDirectories);
            Xunit.Assert.NotEmpty(geometry);
            Xunit.Assert.True(new FileInfo(geometry[0]).Length > 0);
            var props = Directory.GetFiles(Path.GetDirectoryName(geometry[0]), "*.db");
            Xunit.Assert.NotEmpty(props);
            using var db = new SQLite.SQLiteConnection(props[0], SQLite.SQLiteOpenFlags.ReadOnly);
            Xunit.Assert.True(db.ExecuteScalar<int>("select count(*) from Hierarhy") > 0);
            Xunit.Assert.True(db.ExecuteScalar<int>("select count(*) from Attrib") > 0);
        }

        public void Dispose()
        {
            Project.Dispose();
            var dir = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); if (File.Exists(path)) File.Delete(path); } catch (IOException) { }
        }
    }
}
