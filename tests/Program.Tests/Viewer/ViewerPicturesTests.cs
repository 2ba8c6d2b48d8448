// On the started viewer ("Viewer" collection), whose start (AppEntryPointBase) hands the core its PNG coder
// (TextureOperations over the StbImage library):
//  - the core's PNG workers: a BCF topic's JPEG snapshot imported (Marker.api.ImportFromBCFAsync, as the
//    viewer's IssuesImporterBCF runs it) gets its thumbnail at the asked size (CropAndResizePng, 231 x 174), and the
//    issue exported to BCF 2.1 (as IssuesExporter exports it) carries the snapshot as a PNG of the picture (ConvertToPng);
//  - an OBJ whose material's map is a PNG, imported by 048 as the hub asks it, processed by 040 and moved to the
//    viewer revision (ImporterProject), opens fully (ViewerProject.OpenFully) with the PNG loaded as its material's
//    texture (the scene's textures read by the renderer's texture calls, decoded as the engine decodes them) and the
//    file's texture points as its mesh's uv.
// (The create mode's attached pictures: IssueCreateModeTests.)
extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Program.Tests.Importers;
using Xunit;

namespace Program.Tests.Viewer
{
    [Collection("Viewer")]
    public class ViewerPicturesTests
    {
        readonly StartedViewer viewer;
        public ViewerPicturesTests(StartedViewer viewer) => this.viewer = viewer;

        /// <summary>A width x height picture written to path, PNG or JPEG by its extension (a colour gradient).</summary>
        internal static string Picture(string path, int width, int height)
        {
            var rgb = new byte[width * height * 3];
            for (int i = 0; i < width * height; i++)
            {
                rgb[i * 3] = (byte)(255 * (i % width) / width);
                rgb[i * 3 + 1] = (byte)(255 * (i / width) / height);
                rgb[i * 3 + 2] = 128;
            }
            using var file = File.Create(path);
            var writer = new StbImageWriteSharp.ImageWriter();
            if (path.EndsWith(".png"))
                writer.WritePng(rgb, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlue, file);
            else
                writer.WriteJpg(rgb, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlue, file, 90);
            return path;
        }

        /// <summary>The size of an image as the engine decodes it.</summary>
        internal static (int, int) Size(byte[] image)
        {
            var texture = new UnityEngine.Texture2D(2, 2);
            Assert.True(UnityEngine.ImageConversion.LoadImage(texture, image));
            return (texture.width, texture.height);
        }

        static bool IsPng(byte[] image) => image.Take(4).SequenceEqual(new byte[] { 137, 80, 78, 71 });

        [Fact]
        public void A_BCF_snapshot_gets_its_thumbnail_at_the_asked_size_and_is_exported_as_a_PNG_of_the_picture()
        {
            var tmp = Path.Combine(Path.GetTempPath(), "bcf_pictures_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            var photo = File.ReadAllBytes(Picture(Path.Combine(tmp, "photo.jpg"), 640, 480));
            var topic = Guid.NewGuid();
            var bcf = Path.Combine(tmp, "in.bcfzip");
            using (var zip = ZipFile.Open(bcf, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(zip.CreateEntry(topic + "/markup.bcf").Open()))
                    w.Write($"<?xml version=\"1.0\" encoding=\"utf-8\"?><Markup><Topic Guid=\"{topic}\"><Title>Cracked tile</Title>" +
                        $"<CreationDate>2024-05-02T10:00:00Z</CreationDate><CreationAuthor>{vim.UserInfo.CurrentUserEMail}</CreationAuthor></Topic>" +
                        $"<Viewpoints Guid=\"{Guid.NewGuid()}\"><Viewpoint>viewpoint.bcfv</Viewpoint><Snapshot>snapshot.jpg</Snapshot></Viewpoints></Markup>");
                using (var w = new StreamWriter(zip.CreateEntry(topic + "/viewpoint.bcfv").Open()))
                    w.Write($"<?xml version=\"1.0\" encoding=\"utf-8\"?><VisualizationInfo Guid=\"{Guid.NewGuid()}\"><PerspectiveCamera>" +
                        "<CameraViewPoint><X>0</X><Y>-5</Y><Z>1</Z></CameraViewPoint><CameraDirection><X>0</X><Y>1</Y><Z>0</Z></CameraDirection>" +
                        "<CameraUpVector><X>0</X><Y>0</Y><Z>1</Z></CameraUpVector><FieldOfView>60</FieldOfView></PerspectiveCamera></VisualizationInfo>");
                using (var s = zip.CreateEntry(topic + "/snapshot.jpg").Open())
                    s.Write(photo, 0, photo.Length);
            }
            using var prj = new ImporterProject(Path.Combine(tmp, "model.obj"));
            try
            {
                ViewerProject.WithIssueStore(prj, () =>
                {
                    var ctx = new vim.AppOp.Context("ViewerPicturesTests");
                    var (imported, stats) = vim.Marker.api.ImportFromBCFAsync(ctx, null, new vim.MarkerAPI.EnvBCFEmpty(), new viewer::CustomStatusImportConfigurator(), bcf).Result;
                    Assert.True(imported.IsOk, imported.ToString());
                    Assert.Equal(1, stats.Created);
                    vim.Marker.api.GetAllLoaded(out var markers);
                    var issue = Assert.Single(markers);
                    Assert.NotNull(issue.snapshot);
                    var (got, small, _, _) = vim.Marker.api.SnapshotDownloadAsync(ctx, null, issue, true).Result;
                    Assert.True(got.IsOk, got.ToString());
                    var thumbnail = File.ReadAllBytes(small);
                    Assert.True(IsPng(thumbnail));
                    Assert.Equal((231, 174), Size(thumbnail));

                    var exported = Path.Combine(tmp, "out.bcfzip");
                    var (res, _) = vim.Marker.api.NewTaskExportFile().DoAsync(ctx, null, markers, new vim.MarkerAPI.EnvBCFEmpty(), false,
                        path: exported, bcfVersionIndex: vim.BcfVersionIndex.Bcf21).Result;
                    Assert.True(res.IsOk, res.ToString());
                    using var back = ZipFile.OpenRead(exported);
                    var snapshot = Assert.Single(back.Entries, e => e.Name.EndsWith(".png"));
                    var png = new MemoryStream();
                    using (var s = snapshot.Open())
                        s.CopyTo(png);
                    Assert.True(IsPng(png.ToArray()));
                    Assert.Equal((640, 480), Size(png.ToArray()));
                });
            }
            finally { Directory.Delete(tmp, true); }
        }

        [Fact]
        public void A_model_whose_material_maps_a_PNG_opens_in_the_viewer_with_the_PNG_as_its_materials_texture()
        {
            var tmp = Path.Combine(Path.GetTempPath(), "textured_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            var file = Path.Combine(tmp, "textured.obj");
            Picture(Path.Combine(tmp, "brick.png"), 48, 32);
            File.WriteAllText(Path.Combine(tmp, "textured.mtl"), "newmtl brick\nKd 1 1 1\nmap_Kd brick.png\n");
            // a texture point per corner of the box (048 gives a polygon's corner the vt of its v's number)
            var corners = new[] { (0, 0, 0), (1, 0, 0), (1, 1, 0), (0, 1, 0), (0, 0, 1), (1, 0, 1), (1, 1, 1), (0, 1, 1) };
            var vt = corners.Select((c, i) => new UnityEngine.Vector2(0.0625f + 0.125f * i, 1 - 0.125f * i)).ToArray();
            File.WriteAllText(file, "mtllib textured.mtl\nusemtl brick\n" + string.Concat(vt.Select(t => FormattableString.Invariant($"vt {t.x} {t.y}\n"))) +
                Program.Tests.Ifc.IfcProgramTests.Box("Wall", 0, (-1, -1, 0), (0, 0, 1)));
            var prj = new ImporterProject(file);
            try
            {
                var (result, _, _) = ImportObjTests.Export(file, prj);
                Assert.True(result.IsOk, result.ToString());
                prj.ProcessAndMoveToViewer();
                ViewerProject.WithIssueStore(prj);
                var res = ViewerProject.OpenFully(viewer, prj.Project.GetProjectReference().FilePath);
                try
                {
                    Assert.True(res.IsOk, res.ToString());
                    var cads = (List<viewer::SceneBuilder.Cad>)typeof(viewer::SceneBuilder).GetField("cads", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .GetValue(viewer::SceneBuilder.Instance);
                    var part = Assert.Single(cads.SelectMany(c => c.cadParts));
                    var texture = Assert.Single(part.textures);
                    Assert.True(texture.InstanceCreated);
                    Assert.Equal((48, 32), (texture.Instance.width, texture.Instance.height));
                    var material = Assert.Single(part.materials);
                    Assert.Same(texture.Instance, material.Instance(default).mainTexture);
                    // the wall's mesh (the viewer's axes: the model's x mirrored, z as y, y as -z) has each corner's vt as
                    // the file has it
                    var (mesh, _) = ProjectOpenTests.Drawn(viewer, new UnityEngine.Vector3(0.5f, 0.5f, 5), UnityEngine.Vector3.back, 8);
                    Assert.Equal(corners.Select((c, i) => (new UnityEngine.Vector3(1 - c.Item1, c.Item3, 1 - c.Item2), vt[i])).OrderBy(p => p.Item2.x),
                        mesh.vertices.Zip(mesh.uv, (p, t) => (p, t)).OrderBy(p => p.t.x));
                }
                finally { ViewerProject.CloseFully(viewer); }
            }
            finally
            {
                prj.Dispose();
                Directory.Delete(tmp, true);
            }
        }

        /// <summary>A picture cut off after its header (a broken download), made a texture as the viewer's texture cache
        /// makes one (TextureHelper.CreateFromBytes): no texture, and no exception.</summary>
        [Fact]
        public void A_picture_cut_off_after_its_header_gives_no_texture()
        {
            var png = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(new byte[16 * 16 * 3], 16, 16, StbImageWriteSharp.ColorComponents.RedGreenBlue, png);
            Assert.Null(viewer::aux.TextureHelper.CreateFromBytes(png.ToArray().Take(40).ToArray()));
        }

        /// <summary>A grey picture wider than the engine's 4096 (a scanned sheet) is downsized to 4096 with its grey in
        /// every pixel.</summary>
        [Fact]
        public void A_grey_picture_wider_than_4096_is_downsized_with_its_pixels()
        {
            var png = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(Enumerable.Repeat((byte)200, 8200 * 8).ToArray(), 8200, 8, StbImageWriteSharp.ColorComponents.Grey, png);
            var texture = viewer::aux.TextureHelper.CreateFromBytes(png.ToArray());
            try
            {
                Assert.Equal((4096, 4), (texture.width, texture.height));
                Assert.All(texture.GetPixels32(), p => Assert.Equal((200, 200, 200, 255), (p.r, p.g, p.b, p.a)));
            }
            finally { viewer::aux.TextureHelper.DestroyTexture(texture); }
        }
    }
}
