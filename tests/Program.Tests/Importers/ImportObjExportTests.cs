// OBJ, the import itself: a cube OBJ is written into the import branch's scene.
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
                ImporterProject.AssertSceneWritten(prj);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void ObjWithUpperCaseExtensionIsWrittenIntoTheProject()
        {
            var file = Path.Combine(Path.GetTempPath(), "cube_" + Guid.NewGuid().ToString("N") + ".OBJ");
            File.WriteAllText(file, Cube);
            try
            {
                using var prj = new ImporterProject(file);
                var (result, answer, _) = Export(file, prj);
                Assert.True(result.IsOk, result.ToString());
                Assert.Equal(0, answer.res);
                ImporterProject.AssertSceneWritten(prj);
            }
            finally { File.Delete(file); }
        }
    }
}
