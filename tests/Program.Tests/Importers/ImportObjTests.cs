// OBJ and point clouds (048): the import as its rpcExport handler runs it (048 App.DoExport:
// ImportOBJ.LoadOBJ with the ExportArgs the scheduler sent, then ProgressBar.End answers the request).
using System;
using System.IO;
using amazon.lib;
using Xunit;

namespace Program.Tests.Importers
{
    [Collection(ImportersCollection.Name)]
    public partial class ImportObjTests
    {
        internal sealed class Holder : Evvirel.IProgressBarHolder
        {
            public Evvirel.ProgressBar exportProgress { get; set; }
            public bool? exited;
            public void ExitApp(bool isOk) => exited = isOk;
        }

        internal const string Cube = "mtllib none.mtl\no Box\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nv 0 0 1\nv 1 0 1\nv 1 1 1\nv 0 1 1\n" +
            "f 1 2 3 4\nf 5 6 7 8\nf 1 2 6 5\nf 2 3 7 6\nf 3 4 8 7\nf 4 1 5 8\n";

        internal static (ResultInfo result, vim.ExportArgs answer, Holder holder) Export(string file, ImporterProject prj)
        {
            var holder = new Holder();
            vim.ExportArgs answer = null;
            var pb = new Evvirel.ProgressBar(holder, bytes => answer = vim.ExportArgs.Deserialize(bytes), new ralveto.ProgressAsyncBase());
            holder.exportProgress = pb;
            // ImportOBJ is internal to the MellaLor program; it is called the way its App.DoExport calls it.
            var loadObj = System.Reflection.Assembly.Load("MellaLor").GetType("MellaLor.ImportOBJ").GetMethod("LoadOBJ");
            var result = (ResultInfo)loadObj.Invoke(null, new object[] { prj.ExportArgs(), file, pb });
            pb.End(result);
            return (result, answer, holder);
        }

        [Fact]
        public void MissingObjAnswersWithItsError()
        {
            var file = Path.Combine(Path.GetTempPath(), "missing_" + Guid.NewGuid().ToString("N") + ".obj");
            using var prj = new ImporterProject(file);
            var (result, answer, holder) = Export(file, prj);
            Assert.Equal(Result.UnexpectedError, result.res);
            Assert.Equal((int)Result.UnexpectedError, answer.res);
            Assert.False(holder.exited);
        }

        [Theory]
        [InlineData(".rcp", 0)]
        [InlineData(".FLS", 1)]
        [InlineData(".las", 2)]
        [InlineData(".xyz", -1)]
        public void PointCloudExtensionPicksItsReader(string ext, int reader)
        {
            Assert.Equal(reader, ralveto.Utils.PointCloud.GetType(ext));
        }
    }
}
