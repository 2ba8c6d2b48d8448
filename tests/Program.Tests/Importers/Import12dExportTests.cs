// 12d XML, the export itself: a trimesh in a 12d model is written into the import branch's scene
// (geometry and its property database). It needs 002's property database under the stock sqlite-net: the
// core's LevelGridData maps its [SerializedToBytes] collections to blob columns for that.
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
                ImporterProject.AssertSceneWritten(prj);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void PointDecimalVerticesKeepTheirValueUnderACommaDecimalCulture()
        {
            var file = Path.Combine(Path.GetTempPath(), "road_" + Guid.NewGuid().ToString("N") + ".12dxml");
            File.WriteAllText(file, Model12d.Replace("<v>10 10 1</v>", "<v>10.5 10 1</v>"));
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            var sceneOf = typeof(Import12d.Loader12d).Assembly.GetType("Import12d.Export").GetProperty("CurrentScenePart", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            try
            {
                vim.Vector3d MaxAfterExport(string cultureName)
                {
                    System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(cultureName);
                    using var prj = new ImporterProject(file);
                    var (result, _, _) = Export(file, prj);
                    Assert.True(result.IsOk, result.ToString());
                    return ((vimexp.Scene)sceneOf.GetValue(null)).bbox.maxPt;
                }
                var expected = MaxAfterExport("en-US");
                Assert.Equal(expected, MaxAfterExport("de-DE"));
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                sceneOf.SetValue(null, null); // the loader's scene is static; a later load must not find this one
                File.Delete(file);
            }
        }

    }
}
