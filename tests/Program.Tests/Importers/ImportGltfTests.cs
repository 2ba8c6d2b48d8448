// glTF: the glTF importer's export as its rpcExport handler runs it (049 AppImportGLTFMaster.rpcExport
// queues Program.OnExport: the Parser reads the model named on the command line and writes it into the project the
// ExportArgs name, then the answer carries the result code).
extern alias gltf;
using System;
using System.IO;
using System.Linq;
using System.Text;
using amazon.lib;
using Xunit;

namespace Program.Tests.Importers
{
    [Collection(ImportersCollection.Name)]
    public class ImportGltfTests
    {
        // the program class is internal to the importer
        static readonly Type ProgramType = typeof(gltf::ImportGLTF.Material).Assembly.GetType("ImportGLTF.Program");

        internal static readonly float[] Positions = { 0, 0, 0, 1, 0, 0, 0, 1, 0 };
        static readonly float[] Uvs = { 0, 0, 1, 0, 0, 1 };
        static readonly ushort[] Indices = { 0, 1, 2, 0 }; // padded to 4 bytes
        // a 1x1 PNG
        const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";

        internal static byte[] Buffer(byte[] image)
        {
            var b = new MemoryStream();
            foreach (var f in Positions) b.Write(BitConverter.GetBytes(f), 0, 4);
            foreach (var f in Uvs) b.Write(BitConverter.GetBytes(f), 0, 4);
            foreach (var i in Indices) b.Write(BitConverter.GetBytes(i), 0, 2);
            if (image != null) b.Write(image, 0, image.Length);
            return b.ToArray();
        }

        // positions at 0 (36 bytes), uvs at 36 (24), indices at 60 (6 of 8), image at 68
        internal static string Json(string bufferUri, int bufferLength, int imageLength) => @"{
  ""asset"": { ""version"": ""2.0"", ""generator"": ""test"" },
  ""scene"": 0,
  ""scenes"": [ { ""nodes"": [ 0 ] } ],
  ""nodes"": [ { ""name"": ""Triangle"", ""mesh"": 0 } ],
  ""meshes"": [ { ""name"": ""tri"", ""primitives"": [ { ""attributes"": { ""POSITION"": 0, ""TEXCOORD_0"": 1 }, ""indices"": 2, ""material"": 0 } ] } ],
  ""materials"": [ { ""name"": ""Red"", ""pbrMetallicRoughness"": { ""baseColorFactor"": [ 1, 0, 0, 1 ]" +
            (imageLength > 0 ? @", ""baseColorTexture"": { ""index"": 0 }" : "") + @" } } ],
  ""buffers"": [ { " + (bufferUri != null ? @"""uri"": """ + bufferUri + @""", " : "") + @"""byteLength"": " + bufferLength + @" } ],
  ""bufferViews"": [
    { ""buffer"": 0, ""byteOffset"": 0, ""byteLength"": 36 },
    { ""buffer"": 0, ""byteOffset"": 36, ""byteLength"": 24 },
    { ""buffer"": 0, ""byteOffset"": 60, ""byteLength"": 6 }" +
            (imageLength > 0 ? @",
    { ""buffer"": 0, ""byteOffset"": 68, ""byteLength"": " + imageLength + " }" : "") + @"
  ],
  ""accessors"": [
    { ""bufferView"": 0, ""componentType"": 5126, ""count"": 3, ""type"": ""VEC3"", ""min"": [ 0, 0, 0 ], ""max"": [ 1, 1, 0 ] },
    { ""bufferView"": 1, ""componentType"": 5126, ""count"": 3, ""type"": ""VEC2"" },
    { ""bufferView"": 2, ""componentType"": 5123, ""count"": 3, ""type"": ""SCALAR"" }
  ]" + (imageLength > 0 ? @",
  ""images"": [ { ""bufferView"": 3, ""mimeType"": ""image/png"" } ],
  ""textures"": [ { ""source"": 0 } ]" : "") + @"
}";

        // the scene the parser wrote (Parser is internal too)
        static vimexp.Scene.Stats SceneStats() => ((vimexp.Scene)ProgramType.Assembly.GetType("ImportGLTF.Parser").GetProperty("CurrentScenePart").GetValue(null)).stats;

        static vim.ExportArgs Export(string file, ImporterProject prj)
        {
            ProgramType.GetField("m_path").SetValue(null, file);
            vim.ExportArgs answer = null;
            ProgramType.GetMethod("OnExport").Invoke(null, new object[] {
                vim.ExportArgs.SerializeToBytes(prj.ExportArgs()), new Action<byte[]>(b => answer = vim.ExportArgs.Deserialize(b)), new ralveto.ProgressAsyncBase() });
            return answer;
        }

        static void Run(string file, byte[] content, Action<ImporterProject, vim.ExportArgs> check)
        {
            File.WriteAllBytes(file, content);
            try
            {
                using var prj = new ImporterProject(file);
                check(prj, Export(file, prj));
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void GltfTriangleWithItsMaterialIsWrittenIntoTheProject()
        {
            var buffer = Buffer(null);
            var json = Json("data:application/octet-stream;base64," + Convert.ToBase64String(buffer), buffer.Length, 0);
            Run(Path.Combine(Path.GetTempPath(), "tri_" + Guid.NewGuid().ToString("N") + ".gltf"), Encoding.UTF8.GetBytes(json), (prj, answer) =>
            {
                Assert.Equal((int)Result.Ok, answer.res);
                ImporterProject.AssertSceneWritten(prj);
                Assert.Equal(1, SceneStats().meshes);
                Assert.True(SceneStats().mats >= 1);
            });
        }

        [Fact]
        public void GlbWithAnEmbeddedTextureIsWrittenIntoTheProject()
        {
            var png = Convert.FromBase64String(Png);
            var bin = Buffer(png);
            var binPadded = bin.Concat(new byte[(4 - bin.Length % 4) % 4]).ToArray();
            var json = Encoding.UTF8.GetBytes(Json(null, bin.Length, png.Length));
            var jsonPadded = json.Concat(Enumerable.Repeat((byte)' ', (4 - json.Length % 4) % 4)).ToArray();
            var glb = new MemoryStream();
            void U(uint v) => glb.Write(BitConverter.GetBytes(v), 0, 4);
            U(0x46546C67); U(2); U((uint)(12 + 8 + jsonPadded.Length + 8 + binPadded.Length));
            U((uint)jsonPadded.Length); U(0x4E4F534A); glb.Write(jsonPadded, 0, jsonPadded.Length);
            U((uint)binPadded.Length); U(0x004E4942); glb.Write(binPadded, 0, binPadded.Length);
            var file = Path.Combine(Path.GetTempPath(), "tex_" + Guid.NewGuid().ToString("N") + ".glb");
            Run(file, glb.ToArray(), (prj, answer) =>
            {
                Assert.Equal((int)Result.Ok, answer.res);
                ImporterProject.AssertSceneWritten(prj);
                Assert.Equal(1, SceneStats().meshes);
                // the embedded image was written out for the material's texture
                var tex = Path.Combine(Path.GetTempPath(), file.GetHashCode() + ".png");
                Assert.Equal(png, File.ReadAllBytes(tex));
                File.Delete(tex);
            });
        }

        [Fact]
        public void PrimitiveWithoutIndicesOrMaterialDrawsItsPointsInOrderWithTheDefaultMaterial()
        {
            var buffer = Buffer(null);
            // a second primitive over the same points with neither indices nor a material, both optional in glTF
            var json = Json("data:application/octet-stream;base64," + Convert.ToBase64String(buffer), buffer.Length, 0)
                .Replace(@"""material"": 0 } ]", @"""material"": 0 }, { ""attributes"": { ""POSITION"": 0 } } ]");
            Run(Path.Combine(Path.GetTempPath(), "two_" + Guid.NewGuid().ToString("N") + ".gltf"), Encoding.UTF8.GetBytes(json), (prj, answer) =>
            {
                Assert.Equal((int)Result.Ok, answer.res);
                var scene = ProgramType.Assembly.GetType("ImportGLTF.Parser").GetProperty("CurrentScenePart").GetValue(null);
                var gnodes = (System.Collections.Generic.Dictionary<int, gltf::ImportGLTF.GNode>)scene.GetType().GetField("gnodes").GetValue(scene);
                Assert.Equal(new uint[] { 0, 1, 2, 3, 4, 5 }, gnodes[0].mesh.Indexes);
                // "Red" for the first primitive and the default material for the second
                Assert.Equal(2, SceneStats().mats);
            });
        }

        [Fact]
        public void MissingFileAnswersWithTheCodesError()
        {
            var file = Path.Combine(Path.GetTempPath(), "missing_" + Guid.NewGuid().ToString("N") + ".gltf");
            using var prj = new ImporterProject(file);
            var answer = Export(file, prj);
            Assert.Equal((int)Result.UnexpectedError, answer.res);
        }
    }
}
