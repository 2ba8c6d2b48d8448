extern alias viewer;
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using Program.Tests.Importers;
using ralveto;
using Xunit;

namespace Program.Tests.Share
{
    // 040's "-project <path> <task>" (App.OnStartup hands both to AppSP.dbgImport): the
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
        public void QuotedParameterKeepsAClosingTokenThatStartsWithADash()
        {
            Assert.True(AlvaTec.App.getCmdLineParam(new[] { "-p", "\"a", "-b\"" }, "-p", out var value));
            Assert.Equal("a -b", value);
        }
    }

    // An OBJ of two boxes at known places, imported by 048 (ImportOBJ.LoadOBJ, as its rpcExport runs it),
    // processed by 040's master (rpcImport's Import, with the export's ExportArgs) and moved to the viewer revision as
    // the scheduler does: the IFC export (018's console) writes each box's corners, and the viewer that opens the project
    // bounds each object by them (its object box, SceneBuilder.TryGetObjAABB: the model's x mirrored, z up as y, y as
    // -z). A document the project does not hold is answered ItemNotFound.
    [Collection("Viewer")]
    public class SceneProcessorJobTests
    {
        readonly Viewer.StartedViewer viewer;
        public SceneProcessorJobTests(Viewer.StartedViewer viewer) { this.viewer = viewer; }

        static readonly ((double x, double y, double z) min, (double x, double y, double z) max)[] Boxes =
        {
            ((10, 1, 0), (12, 2.5, 3)),
            ((15, -4, 0.5), (16.5, -1, 3.2)),
        };

        static string Corners(double[] min, double[] max) => string.Join(" ", min.Concat(max).Select(v => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)));

        [Fact]
        public void TwoBoxesOfAnObjReachTheIfcExportAndTheViewerWhereTheyStand()
        {
            var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "boxes_" + Guid.NewGuid().ToString("N") + ".obj");
            var output = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ifc_boxes_" + Guid.NewGuid().ToString("N"));
            System.IO.File.WriteAllText(file, Ifc.IfcProgramTests.Box("Left", 0, Boxes[0].min, Boxes[0].max) + Ifc.IfcProgramTests.Box("Right", 8, Boxes[1].min, Boxes[1].max));
            try
            {
                using var prj = new ImporterProject(file);
                Assert.True(ImportObjTests.Export(file, prj).result.IsOk);
                var unknown = prj.ExportArgs();
                unknown.document_cad_id = prj.Cad.id + 100;
                Assert.Equal((int)Result.ItemNotFound, new AlvaTec.AppSPMaster(new string[0]).Import(unknown).res);
                prj.ProcessAndMoveToViewer();
                var path = prj.Project.GetProjectReference().FilePath;
                var expected = Boxes.Select(b => Corners(new[] { b.min.x, b.min.y, b.min.z }, new[] { b.max.x, b.max.y, b.max.z })).OrderBy(c => c, StringComparer.Ordinal).ToArray();

                var (code, text) = Ifc.IfcProgramTests.RunIn(null, "\"" + path + "\"", "\"" + output + "\"", "--ifc", "4");
                Assert.True(code == 0, code + ": " + text);
                var ifc = System.IO.File.ReadAllText(Assert.Single(System.IO.Directory.GetFiles(output, "*.ifc")));
                var written = System.Text.RegularExpressions.Regex.Matches(ifc, @"IFCCARTESIANPOINTLIST3D\(\((.*?)\)\);").Cast<System.Text.RegularExpressions.Match>().Select(m =>
                {
                    var points = System.Text.RegularExpressions.Regex.Matches(m.Groups[1].Value, @"\(([^()]*)\)").Cast<System.Text.RegularExpressions.Match>()
                        .Select(p => p.Groups[1].Value.Split(',').Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray()).ToList();
                    return Corners(Enumerable.Range(0, 3).Select(a => points.Min(p => p[a])).ToArray(), Enumerable.Range(0, 3).Select(a => points.Max(p => p[a])).ToArray());
                }).OrderBy(c => c, StringComparer.Ordinal).ToArray();
                Assert.Equal(expected, written);

                Viewer.ViewerProject.WithIssueStore(prj);
                var opened = Viewer.ViewerProject.OpenFully(viewer, path);
                try
                {
                    Assert.True(opened.IsOk, opened.ToString());
                    // the scene's one part (the first drawable instance part) and its two objects
                    bool Bounds(int part, int obj, out UnityEngine.Vector3 min, out UnityEngine.Vector3 max) =>
                        viewer::SceneBuilder.Instance.TryGetObjAABB(new viewer::SceneBuilder.ObjRender(new viewer::SceneBuilder.ObjID(part, obj)), out min, out max);
                    var first = Enumerable.Range(1, 8).First(p => Bounds(p, 0, out _, out _));
                    var bounds = Enumerable.Range(0, 2).Select(obj =>
                    {
                        Assert.True(Bounds(first, obj, out var min, out var max));
                        // the viewer's axes back to the model's, to the quantized box's precision
                        return Corners(new[] { -max.x, -max.z, min.y }.Select(v => Math.Round(v, 2)).ToArray(), new[] { -min.x, -min.z, max.y }.Select(v => Math.Round(v, 2)).ToArray());
                    });
                    Assert.Equal(expected, bounds.OrderBy(c => c, StringComparer.Ordinal).ToArray());
                }
                finally { Viewer.ViewerProject.CloseFully(viewer); }
            }
            finally
            {
                System.IO.File.Delete(file);
                if (System.IO.Directory.Exists(output)) System.IO.Directory.Delete(output, true);
            }
        }
    }
}
