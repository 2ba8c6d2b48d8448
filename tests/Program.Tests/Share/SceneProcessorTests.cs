using System;
using System.Collections.Generic;
using amazon.lib;
using Program.Tests.Importers;
using ralveto;
using Xunit;

namespace Program.Tests.Share
{
    // Issue 16 job 6: 040's "-project <path> <task>" (App.OnStartup hands both to AppSP.dbgImport): the
    // scene processor opens the local project and imports the document numbered task; the scheduler's
    // "rpcImport" runs the same import with the export's ExportArgs.
    public class SceneProcessorTests
    {
        [Fact]
        public void ProjectArgumentImportsTheDocumentOfTheLocalProject()
        {
            var path = ProjectReference.MakeFilePath("SP_" + Guid.NewGuid().ToString("N").Substring(0, 12));
            int docId;
            using (var p = Project.OpenOrCreate(path, null))
            {
                var rev = p.initProjectV4("scene processor", null, default);
                p.SelectRevisonById(rev.id, false);
                docId = p.Prj4_AddCad(new List<string> { "model.ifc" }, "model").id;
            }
            var sp = new AlvaTec.AppSPMaster(new[] { "-project", path, docId.ToString() });

            var res = sp.dbgImport(path, docId);

            Assert.True(res.IsOk, res.ToString());
            Assert.True(sp.Active);
            Assert.Equal(Result.ItemNotFound, sp.dbgImport(path, docId + 100).res);
            try { System.IO.Directory.Delete(System.IO.Path.ChangeExtension(path, null), true); System.IO.File.Delete(path); } catch (System.IO.IOException) { }
        }

        [Fact]
        public void MissingProjectIsReportedNotImported()
        {
            var sp = new AlvaTec.AppSPMaster(new string[0]);
            var res = sp.dbgImport("NoSuchProject_" + Guid.NewGuid().ToString("N"), 1);
            Assert.Equal(Result.ProjectNotFound, res.res);
        }

        [Fact]
        public void RpcImportAnswersTheExportArgsWithTheResult()
        {
            using var prj = new ImporterProject("model.ifc");
            var sp = new AlvaTec.AppSPMaster(new string[0]);
            var answer = sp.Import(prj.ExportArgs());
            Assert.True(answer.res == vim.ExportArgs.RES_OK, answer.error_message);

            var args = prj.ExportArgs();
            args.document_cad_id = prj.Cad.id + 100; // no such document
            Assert.Equal((int)Result.ItemNotFound, sp.Import(args).res);
        }
    }
}
