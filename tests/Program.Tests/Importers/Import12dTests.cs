// 12d XML: the 12d importer's export, as its rpcExport handler runs it (008 Importer.DoExport:
// Loader12d.Load12d with the ExportArgs the scheduler sent, then ProgressBar.End answers the request).
using System;
using System.IO;
using amazon.lib;
using Xunit;

namespace Program.Tests.Importers
{
    [Collection(ImportersCollection.Name)]
    public partial class Import12dTests
    {
        sealed class Holder : Evvirel.IProgressBarHolder
        {
            public Evvirel.ProgressBar exportProgress { get; set; }
            public bool? exited;
            public void ExitApp(bool isOk) => exited = isOk;
        }

        internal const string Model12d = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<xml12d xmlns=""http://www.12d.com/schema/xml12d-10.0"">
  <meta_data><units><metric/></units></meta_data>
  <models>
    <model>
      <name>Ground</name>
      <children>
        <primitive_3d>
          <name>pad</name>
          <trimesh_3d>
            <vertices><v>0 0 0</v><v>10 0 0</v><v>10 10 1</v><v>0 10 1</v></vertices>
            <faces><f>1 2 3</f><f>1 3 4</f></faces>
          </trimesh_3d>
        </primitive_3d>
      </children>
    </model>
  </models>
</xml12d>";

        static (ResultInfo result, vim.ExportArgs answer, Holder holder) Export(string file, ImporterProject prj)
        {
            var holder = new Holder();
            vim.ExportArgs answer = null;
            var pb = new Evvirel.ProgressBar(holder, bytes => answer = vim.ExportArgs.Deserialize(bytes), new ralveto.ProgressAsyncBase());
            holder.exportProgress = pb;
            var result = Import12d.Loader12d.Load12d(prj.ExportArgs(), file, pb);
            pb.End(result);
            return (result, answer, holder);
        }

        [Fact]
        public void MissingFileAnswersWithItsError()
        {
            var file = Path.Combine(Path.GetTempPath(), "missing_" + Guid.NewGuid().ToString("N") + ".12dxml");
            using var prj = new ImporterProject(file);
            var (result, answer, holder) = Export(file, prj);
            Assert.Equal(Result.InternalError, result.res);
            Assert.Equal((int)Result.InternalError, answer.res);
            Assert.Contains("doesn't exist", answer.error_message);
            Assert.False(holder.exited);
        }
        [Fact]
        public void FileThatIsNotXmlAnswersWithAnError()
        {
            var file = Path.Combine(Path.GetTempPath(), "bad_" + Guid.NewGuid().ToString("N") + ".12dxml");
            File.WriteAllText(file, "<xml12d><model>");
            try
            {
                using var prj = new ImporterProject(file);
                var (result, answer, holder) = Export(file, prj);
                Assert.False(result.IsSucceeded);
                Assert.NotEqual(0, answer.res);
                Assert.False(holder.exited);
            }
            finally { File.Delete(file); }
        }
    }

    [CollectionDefinition(Name, DisableParallelization = true)]
    public class ImportersCollection { public const string Name = "Importers"; }
}
