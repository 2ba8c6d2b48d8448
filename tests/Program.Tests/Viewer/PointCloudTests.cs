// Point clouds, on the started viewer ("Viewer" collection): a LAS scan imported by 048 as the hub's
// export request runs it (ImportObjTests.Export), processed by the scene processor (040) and moved to the viewer revision
// (ImporterProject.ProcessAndMoveToViewer) opens fully, its point cloud part loaded (the tree, the fragments' points
// through StreamVIM), and a ray down onto the scan picks a point of the cloud.
extern alias viewer;
using System;
using System.IO;
using Program.Tests.Importers;
using UnityEngine;
using Xunit;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class PointCloudTests
    {
        readonly StartedViewer viewer;
        public PointCloudTests(StartedViewer viewer) => this.viewer = viewer;

        /// <summary>A LAS 1.2 file of point format 2 (RGB): a flat grid of n x n points 0.1 apart at height 2.</summary>
        static byte[] Las(int n)
        {
            const int header = 227, record = 26;
            var las = new byte[header + n * n * record];
            void D(int at, double v) => BitConverter.GetBytes(v).CopyTo(las, at);
            void I(int at, int v) => BitConverter.GetBytes(v).CopyTo(las, at);
            "LASF"u8.ToArray().CopyTo(las, 0);
            las[24] = 1; las[25] = 2;
            BitConverter.GetBytes((ushort)header).CopyTo(las, 94);
            I(96, header);
            las[104] = 2;
            BitConverter.GetBytes((ushort)record).CopyTo(las, 105);
            I(107, n * n);
            D(131, 0.01); D(139, 0.01); D(147, 0.01);
            D(179, (n - 1) * 0.1); D(187, 0); D(195, (n - 1) * 0.1); D(203, 0); D(211, 2); D(219, 2);
            for (int i = 0; i < n * n; i++)
            {
                var at = header + i * record;
                I(at, i % n * 10); I(at + 4, i / n * 10); I(at + 8, 200);
                BitConverter.GetBytes((ushort)0xff00).CopyTo(las, at + 20);
            }
            return las;
        }

        [Fact]
        public void A_LAS_scan_imported_processed_and_moved_opens_and_a_ray_picks_a_point_of_the_cloud()
        {
            var file = Path.Combine(Path.GetTempPath(), "scan_" + Guid.NewGuid().ToString("N") + ".las");
            File.WriteAllBytes(file, Las(21));
            try
            {
                using var prj = new ImporterProject(file);
                var (result, _, _) = ImportObjTests.Export(file, prj);
                Assert.True(result.IsOk, result.ToString());
                prj.ProcessAndMoveToViewer();
                ViewerProject.WithIssueStore(prj);
                var opened = ViewerProject.OpenFully(viewer, prj.Project.GetProjectReference().FilePath);
                try
                {
                    Assert.True(opened.IsOk, opened.ToString());
                    // the scan's 2 m square lies flat in the viewer's axes (y up)
                    Assert.True(viewer::SceneBuilder.Instance.TreeModel.GetNotHiddenAABB(out var min, out var max));
                    Assert.Equal(2, max.x - min.x, 2);
                    Assert.Equal(2, max.z - min.z, 2);
                    Assert.Equal(0, max.y - min.y, 2);
                    var middle = (min + max) / 2;
                    Assert.True(viewer::Clicks3DHelperShared.GetHitByRay(new Ray(new Vector3(middle.x, max.y + 1, middle.z), Vector3.down), out var hit));
                    // a point of the cloud, 1 m below
                    Assert.Equal(1, hit.distance, 2);
                    var tree = viewer::SceneBuilder.Instance.TreeModel;
                    var picked = tree.EntityIDbyObj((viewer::SceneBuilder.Obj)hit.sceneObj, viewer::SelectionResolver.SelectionResolutionType.LastObject);
                    Assert.Equal(Path.GetFileName(file), viewer::SceneProps.Instance.GetEvvirelName(picked));
                }
                finally { ViewerProject.CloseFully(viewer); }
            }
            finally { File.Delete(file); }
        }
    }
}
