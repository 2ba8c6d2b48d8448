// LAS, ReCap and FARO point clouds: 048's export handler (Importer.DoExport -> ImportOBJ.LoadOBJ) on
// a .las, .rcp or .fls file: the cloud is read through AlvaTecCore's getLASProjectInfo, RCPReader's or FaroReader's
// getProjectInfo (stand-ins in stubs/PointCloudReaders) and written as point meshes under its scan nodes.
using System;
using System.IO;
using amazon.lib;
using Xunit;

namespace Program.Tests.Importers
{
    public partial class ImportObjTests
    {
        // a LAS 1.2 public header (227 bytes) for 3 points in the box (0,0,0)-(10,20,2)
        static byte[] LasHeader(uint points)
        {
            var h = new byte[227];
            void D(int at, double v) => BitConverter.GetBytes(v).CopyTo(h, at);
            "LASF"u8.ToArray().CopyTo(h, 0);
            h[24] = 1; h[25] = 2;
            BitConverter.GetBytes((ushort)227).CopyTo(h, 94);
            BitConverter.GetBytes(227u).CopyTo(h, 96);
            BitConverter.GetBytes(points).CopyTo(h, 107);
            D(131, 0.01); D(139, 0.01); D(147, 0.01);
            D(179, 10); D(187, 0); D(195, 20); D(203, 0); D(211, 2); D(219, 0);
            return h;
        }

        [Fact]
        public void LasCloudIsWrittenIntoTheProject()
        {
            var file = Path.Combine(Path.GetTempPath(), "scan_" + Guid.NewGuid().ToString("N") + ".las");
            File.WriteAllBytes(file, LasHeader(3));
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
        public void FileThatIsNotLasAnswersWithTheReadError()
        {
            var file = Path.Combine(Path.GetTempPath(), "bad_" + Guid.NewGuid().ToString("N") + ".las");
            File.WriteAllText(file, "not a point cloud");
            try
            {
                using var prj = new ImporterProject(file);
                var (result, answer, _) = Export(file, prj);
                Assert.Equal(Result.IOError, result.res);
                Assert.NotEqual(0, answer.res);
            }
            finally { File.Delete(file); }
        }

        [Theory]
        [InlineData(".rcp", "scan 150000 1 2 3\nscan 20000 3 2 1\n")]
        [InlineData(".fls", "scan 70000 1 2 3 0 0 1 0.5\nscan 1000 0 0 0 1 0 0 0\n")]
        public void ReCapAndFaroScansAreWrittenIntoTheProject(string ext, string scans)
        {
            var file = Path.Combine(Path.GetTempPath(), "scans_" + Guid.NewGuid().ToString("N") + ext);
            File.WriteAllText(file, "# two scans\n" + scans);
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

        [Theory]
        [InlineData(".rcp", Result.UnexpectedError)]
        [InlineData(".fls", Result.IOError)]
        public void ScanFileWithoutScansAnswersWithTheReadersError(string ext, Result error)
        {
            var file = Path.Combine(Path.GetTempPath(), "empty_" + Guid.NewGuid().ToString("N") + ext);
            File.WriteAllText(file, "no scans here\n");
            try
            {
                using var prj = new ImporterProject(file);
                var (result, answer, _) = Export(file, prj);
                Assert.Equal(error, result.res);
                Assert.NotEqual(0, answer.res);
            }
            finally { File.Delete(file); }
        }
    }
}
