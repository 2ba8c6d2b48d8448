// Issue 9, job 2 (12d XML), the export itself: kept out of the test build (tests/Program.Tests.csproj) until
// 002's property database can be created under the stock sqlite-net: vimexp.EntityStorage.CreateDB creates the
// LevelGridData table, whose grids/levels columns carry the core's [SerializedToBytes] attribute
// (033 src/SQLite/SQLiteAdded.cs declares it, but sqlite-net-pcl ignores it and throws "Don't know about
// vim.GridDefCollection"), so Project.OpenProject fails and Export.Init then meets a null project.
// Everything before that runs (local project, import branch, cad, ExportArgs, ProgressBar answer).
using System;
using System.IO;
using amazon.lib;
using Xunit;

namespace Program.Tests.Importers
{
    public partial class Import12dTests
    {
        [Fact]
        public void ExportWritesTheTrimeshIntoTheProject()
        {
            var file = Path.Combine(Path.GetTempPath(), "road_" + Guid.NewGuid().ToString("N") + ".12dxml");
            File.WriteAllText(file, Model12d);
            try
            {
                using var prj = new ImporterProject(file);
                var (result, answer, holder) = Export(file, prj);
                Assert.True(result.IsOk, result.ToString());
                Assert.Equal(0, answer.res);
                Assert.True(holder.exited);
                Assert.Null(holder.exportProgress);
                Assert.NotEmpty(Directory.GetFiles(prj.Project.CurrentBranchFolderPath(), "*.db", SearchOption.AllDirectories));
            }
            finally { File.Delete(file); }
        }

    }
}
