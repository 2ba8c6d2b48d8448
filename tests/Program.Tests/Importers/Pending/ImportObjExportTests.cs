// Issue 9, job 2 (OBJ), the import itself: kept out of the test build like Import12dExportTests.cs, for the
// same reason (002's property database under the stock sqlite-net: Project.OpenProject gives null, and
// LoadOBJ answers Import_CantOpenTheProject).
using System;
using System.IO;
using amazon.lib;
using Xunit;

namespace Program.Tests.Importers
{
    public partial class ImportObjTests
    {
        [Fact]
        public void ObjCubeIsWrittenIntoTheProject()
        {
            var file = Path.Combine(Path.GetTempPath(), "cube_" + Guid.NewGuid().ToString("N") + ".obj");
            File.WriteAllText(file, Cube);
            try
            {
                using var prj = new ImporterProject(file);
                var (result, answer, holder) = Export(file, prj);
                Assert.True(result.IsOk, result.ToString());
                Assert.Equal(0, answer.res);
                Assert.True(holder.exited);
                Assert.NotEmpty(Directory.GetFiles(prj.Project.CurrentBranchFolderPath(), "*.db", SearchOption.AllDirectories));
            }
            finally { File.Delete(file); }
        }
    }
}
