// FBX: the FBX importer's export, as its rpcExport handler runs it (025 Importer.DoExport:
// vizFBX_Loader.Load_FBX with the ExportArgs the scheduler sent, then ProgressBar.End answers the request).
// The FBX SDK wrapper is the stand-in in stubs/FbxWrapper, which reads ASCII FBX.
using System;
using System.IO;
using amazon.lib;
using Xunit;

namespace Program.Tests.Importers
{
    [Collection(ImportersCollection.Name)]
    public class ImportFbxTests
    {
        sealed class Holder : Evvirel.IProgressBarHolder
        {
            public Evvirel.ProgressBar exportProgress { get; set; }
            public bool? exited;
            public void ExitApp(bool isOk) => exited = isOk;
        }

        // a quad (two triangles' worth, one polygon) with a red material, in meters
        const string Quad = @"; FBX 7.4.0 project file
FBXHeaderExtension:  {
	FBXHeaderVersion: 1003
	FBXVersion: 7400
}
GlobalSettings:  {
	Version: 1000
	Properties70:  {
		P: ""UnitScaleFactor"", ""double"", ""Number"", """",100
	}
}
Objects:  {
	Geometry: 1001, ""Geometry::Plate"", ""Mesh"" {
		Vertices: *12 {
			a: 0,0,0,1,0,0,
			1,1,0,0,1,0
		}
		PolygonVertexIndex: *4 {
			a: 0,1,2,-4
		}
		LayerElementMaterial: 0 {
			MappingInformationType: ""AllSame""
			ReferenceInformationType: ""IndexToDirect""
			Materials: *1 {
				a: 0
			}
		}
	}
	Model: 2001, ""Model::Plate"", ""Mesh"" {
		Properties70:  {
			P: ""Lcl Translation"", ""Lcl Translation"", """", ""A"",5,0,0
		}
	}
	Material: 3001, ""Material::Red"", """" {
		Properties70:  {
			P: ""DiffuseColor"", ""Color"", """", ""A"",1,0,0
		}
	}
}
Connections:  {
	C: ""OO"",2001,0
	C: ""OO"",1001,2001
	C: ""OO"",3001,2001
}
";

        // the loader is internal to the importer (025 Importer.DoExport calls it)
        static readonly Type Loader = typeof(ImportFBX.FbxUnitInfo).Assembly.GetType("ImportFBX.vizFBX_Loader");

        static (ResultInfo result, vim.ExportArgs answer, Holder holder) Export(string file, ImporterProject prj)
        {
            var holder = new Holder();
            vim.ExportArgs answer = null;
            var pb = new Evvirel.ProgressBar(holder, bytes => answer = vim.ExportArgs.Deserialize(bytes), new ralveto.ProgressAsyncBase());
            holder.exportProgress = pb;
            var result = (ResultInfo)Loader.GetMethod("Load_FBX").Invoke(null, new object[] { prj.ExportArgs(), file, pb });
            pb.End(result);
            return (result, answer, holder);
        }

        [Fact]
        public void FbxQuadIsWrittenIntoTheProject()
        {
            var file = Path.Combine(Path.GetTempPath(), "plate_" + Guid.NewGuid().ToString("N") + ".fbx");
            File.WriteAllText(file, Quad);
            try
            {
                using var prj = new ImporterProject(file);
                var (result, answer, holder) = Export(file, prj);
                Assert.True(result.IsOk, result.ToString());
                Assert.Equal(0, answer.res);
                Assert.True(holder.exited);
                Assert.Equal(vim.Units.Meters, ImportFBX.FbxUnitInfo.GetUnits((FbxWrapper.Scene)Loader.GetField("m_model").GetValue(null)));
                ImporterProject.AssertSceneWritten(prj);
                var scene = (vimexp.Scene)Loader.GetField("m_scene").GetValue(null);
                Assert.Equal(1, scene.stats.meshes);
                Assert.Equal(2UL, scene.stats.geom.faces);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void MaterialWhoseDiffuseTextureIsMissingKeepsItsOwnColour()
        {
            // the quad's red material names a diffuse texture file that isn't there
            var textured = Quad
                .Replace("\tMaterial: 3001", "\tTexture: 4001, \"Texture::Bricks\", \"\" {\n\t\tRelativeFilename: \"bricks_missing.png\"\n\t}\n\tMaterial: 3001")
                .Replace("\tC: \"OO\",3001,2001", "\tC: \"OO\",3001,2001\n\tC: \"OP\",4001,3001, \"DiffuseColor\"");
            var file = Path.Combine(Path.GetTempPath(), "bricks_" + Guid.NewGuid().ToString("N") + ".fbx");
            File.WriteAllText(file, textured);
            try
            {
                using var prj = new ImporterProject(file);
                var (result, _, _) = Export(file, prj);
                Assert.True(result.IsOk, result.ToString());
                // the scene file: the last 8 bytes point at the header, then the version table and the scene definition
                var geometry = Directory.GetFiles(prj.Project.CurrentBranchFolderPath(), "*.vimexp", SearchOption.AllDirectories)[0];
                using var r = new BinaryReader(File.OpenRead(geometry));
                r.BaseStream.Seek(-8, SeekOrigin.End);
                r.BaseStream.Seek(r.ReadInt64(), SeekOrigin.Begin);
                Assert.Equal("VXP2", new string(r.ReadChars(4)));
                r.ReadInt32();
                r.BaseStream.Seek(r.ReadInt32() * 4, SeekOrigin.Current);
                var red = Assert.Single(vimexp.SceneDef.Deserialize(r.ReadBytes(r.ReadInt32())).materials, m => m.name == "Red");
                Assert.Equal((1f, 0f, 0f), (red.diffuse_color.x, red.diffuse_color.y, red.diffuse_color.z));
            }
            finally
            {
                File.Delete(file);
                // the loader keeps its closed scene and project in statics, which a later load that fails to parse closes again
                Loader.GetField("m_scene").SetValue(null, null);
                Loader.GetField("m_vib_project", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            }
        }

        [Fact]
        public void BinaryFbxAnswersWithTheParseError()
        {
            var file = Path.Combine(Path.GetTempPath(), "bin_" + Guid.NewGuid().ToString("N") + ".fbx");
            File.WriteAllText(file, "Kaydara FBX Binary  \0");
            try
            {
                using var prj = new ImporterProject(file);
                var (result, answer, holder) = Export(file, prj);
                Assert.False(result.IsSucceeded);
                Assert.Contains("Error parsing FBX file", answer.error_message);
                Assert.False(holder.exited);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void MissingFileAnswersWithItsError()
        {
            var file = Path.Combine(Path.GetTempPath(), "missing_" + Guid.NewGuid().ToString("N") + ".fbx");
            using var prj = new ImporterProject(file);
            var (result, answer, _) = Export(file, prj);
            Assert.False(result.IsSucceeded);
            Assert.Contains("doesn't exist", answer.error_message);
        }
    }
}
