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

        [Fact]
        public void GroupWhoseMaterialComesBeforeItsFacesIsOneNode()
        {
            // a group after the cube's geometry, its faces after a material change, as exporters write it;
            // the same group without the material line gives the node count to match
            int Nodes(string obj)
            {
                var file = Path.Combine(Path.GetTempPath(), "groups_" + Guid.NewGuid().ToString("N") + ".obj");
                File.WriteAllText(file, obj);
                try
                {
                    using var prj = new ImporterProject(file);
                    var (result, _, _) = Export(file, prj);
                    Assert.True(result.IsOk, result.ToString());
                    var geometry = Directory.GetFiles(prj.Project.CurrentBranchFolderPath(), "*.vimexp", SearchOption.AllDirectories);
                    var props = Directory.GetFiles(Path.GetDirectoryName(geometry[0]), "*.db");
                    using var db = new SQLite.SQLiteConnection(props[0], SQLite.SQLiteOpenFlags.ReadOnly);
                    return db.ExecuteScalar<int>("select count(*) from Hierarhy");
                }
                finally { File.Delete(file); }
            }
            Assert.Equal(Nodes(Cube + "g Lid\nf 5 6 7\n"), Nodes(Cube + "g Lid\nusemtl default\nf 5 6 7\n"));
        }
    }
}
