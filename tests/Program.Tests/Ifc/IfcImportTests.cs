// IFC (031): the import as its rpcExport handler runs it (Importer.DoExport: IfcLoader.LoadIfc
// with the ExportArgs the scheduler sent, then ProgressBar.End answers the request), through the IFC engine
// stand-in (stubs/IfcEngine) reading the file with the schema file next to the program.
using System;
using System.IO;
using System.Linq;
using amazon.lib;
using Program.Tests.Importers;
using Xunit;

namespace Program.Tests.Ifc
{
    [Collection(ImportersCollection.Name)]
    public class IfcImportTests
    {
        sealed class Holder : Evvirel.IProgressBarHolder
        {
            public Evvirel.ProgressBar exportProgress { get; set; }
            public bool? exited;
            public void ExitApp(bool isOk) => exited = isOk;
        }

        // A storey holding one wall: a triangulated box of 2 x 0.2 x 3 m with a property set.
        const string Wall = @"ISO-10303-21;
HEADER;
FILE_DESCRIPTION(('ViewDefinition [CoordinationView]'),'2;1');
FILE_NAME('wall.ifc','2026-01-01T00:00:00',('Ann Lee'),('ACME'),'Evvirel','ExportToIFC','');
FILE_SCHEMA(('IFC4'));
ENDSEC;
DATA;
#1=IFCPERSON($,'Lee','Ann',$,$,$,$,$);
#2=IFCORGANIZATION($,'ACME',$,$,$);
#3=IFCPERSONANDORGANIZATION(#1,#2,$);
#4=IFCAPPLICATION(#2,'1.0','Evvirel Application','ExportToIFC.exe');
#5=IFCOWNERHISTORY(#3,#4,$,.ADDED.,$,$,$,1700000000);
#6=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);
#7=IFCSIUNIT(*,.AREAUNIT.,$,.SQUARE_METRE.);
#8=IFCSIUNIT(*,.VOLUMEUNIT.,$,.CUBIC_METRE.);
#9=IFCUNITASSIGNMENT((#6,#7,#8));
#10=IFCCARTESIANPOINT((0.,0.,0.));
#11=IFCAXIS2PLACEMENT3D(#10,$,$);
#12=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#11,$);
#13=IFCPROJECT('0YvctVUKr0kugbFTf53O9L',#5,'Tower',$,$,$,$,(#12),#9);
#14=IFCLOCALPLACEMENT($,#11);
#15=IFCSITE('2FCZDorxHDT8NI01kdXi8P',#5,'Site',$,$,#14,$,$,.ELEMENT.,$,$,$,$,$);
#16=IFCLOCALPLACEMENT(#14,#11);
#17=IFCBUILDING('3y3BAj3cjhg4txBJC8jNv5',#5,'Building',$,$,#16,$,$,.ELEMENT.,$,$,$);
#18=IFCLOCALPLACEMENT(#16,#11);
#19=IFCBUILDINGSTOREY('0g4TfxHLH0RhOQS4gsw5Lm',#5,'Level 1',$,$,#18,$,$,.ELEMENT.,0.);
#20=IFCRELAGGREGATES('1KJPXBAv5DtxnrNRw8S0yD',#5,$,$,#13,(#15));
#21=IFCRELAGGREGATES('2KJPXBAv5DtxnrNRw8S0yD',#5,$,$,#15,(#17));
#22=IFCRELAGGREGATES('3KJPXBAv5DtxnrNRw8S0yD',#5,$,$,#17,(#19));
#23=IFCCARTESIANPOINTLIST3D(((0.,0.,0.),(2000.,0.,0.),(2000.,200.,0.),(0.,200.,0.),(0.,0.,3000.),(2000.,0.,3000.),(2000.,200.,3000.),(0.,200.,3000.)));
#24=IFCTRIANGULATEDFACESET(#23,$,.T.,((1,3,2),(1,4,3),(5,6,7),(5,7,8),(1,2,6),(1,6,5),(2,3,7),(2,7,6),(3,4,8),(3,8,7),(4,1,5),(4,5,8)),$);
#25=IFCSHAPEREPRESENTATION(#12,'Body','Tessellation',(#24));
#26=IFCPRODUCTDEFINITIONSHAPE($,$,(#25));
#27=IFCLOCALPLACEMENT(#18,#11);
#28=IFCWALL('1hOSvn6df7F8_7GcBWlRGQ',#5,'Wall A',$,$,#27,#26,$,.STANDARD.);
#29=IFCRELCONTAINEDINSPATIALSTRUCTURE('0XkYJqU4v0Xf8o1kPw_uYh',#5,$,$,(#28),#19);
#30=IFCPROPERTYSINGLEVALUE('FireRating',$,IFCLABEL('EI60'),$);
#31=IFCPROPERTYSINGLEVALUE('Width',$,IFCLENGTHMEASURE(200.),$);
#32=IFCPROPERTYSET('2a1b2c3d4e5f6g7h8i9j0k',#5,'Pset_WallCommon',$,(#30,#31));
#33=IFCRELDEFINESBYPROPERTIES('3a1b2c3d4e5f6g7h8i9j0k',#5,$,$,(#28),#32);
ENDSEC;
END-ISO-10303-21;
";

        static (ResultInfo result, vim.ExportArgs answer, Holder holder) Import(string file, ImporterProject prj)
        {
            var holder = new Holder();
            vim.ExportArgs answer = null;
            var pb = new Evvirel.ProgressBar(holder, bytes => answer = vim.ExportArgs.Deserialize(bytes), new ralveto.ProgressAsyncBase());
            holder.exportProgress = pb;
            var result = ImportIFC.IfcLoader.LoadIfc(prj.ExportArgs(), file, pb);
            pb.End(result);
            return (result, answer, holder);
        }

        [Fact]
        public void IfcWallIsWrittenIntoTheProject()
        {
            var file = Path.Combine(Path.GetTempPath(), "wall_" + Guid.NewGuid().ToString("N") + ".ifc");
            File.WriteAllText(file, Wall);
            try
            {
                using var prj = new ImporterProject(file);
                var (result, answer, holder) = Import(file, prj);
                Assert.True(result.IsOk, result.ToString());
                Assert.Equal(0, answer.res);
                Assert.True(holder.exited);
                ImporterProject.AssertSceneWritten(prj);
            }
            finally { File.Delete(file); }
        }

        // A file written by the IFC export (018's IfcProject) is opened by the import's model and its
        // project's units are read back: metres, square and cubic metres.
        [Fact]
        public void FileWrittenByTheExportIsReadBack()
        {
            var file = Path.Combine(Path.GetTempPath(), "exported_" + Guid.NewGuid().ToString("N") + ".ifc");
            var context = new ExportToIFC.Common.IfcContext(new ExportToIFC.IfcExportSettings(), "Tower", vim.ArgsExportIFC.IFCType.IFC2x3, new vim.ArgsExportIFC.UserInfo());
            try
            {
                using (var project = ExportToIFC.IFC.IfcProjectFactory.GetProject(file, context))
                    project.Save();
                var model = new ImportIFC.IfcModel(file);
                var (units, collection) = ImportIFC.IfcUnitInfo.GetUnits(model);
                Assert.Equal(ImportIFC.IfcVersion.Ifc2x3, model.Version);
                Assert.Equal(new vimexp.CustomUnits(vim.Units.Meters, vim.Units.Meters, vim.Units.Meters), units);
                Assert.Equal("SQUARE METRE", collection["AREAUNIT"].Name);
            }
            finally { File.Delete(file); }
        }

        // A file whose header names the preprocessor "Evvirel Hierarchic" is a re-import: its project, site and
        // building get no nodes. The next, ordinary file imported in the same process gets them again.
        [Fact]
        public void OrdinaryFileAfterAReImportKeepsItsSiteAndBuilding()
        {
            int Nodes(string text)
            {
                var file = Path.Combine(Path.GetTempPath(), "wall_" + Guid.NewGuid().ToString("N") + ".ifc");
                File.WriteAllText(file, text);
                try
                {
                    using var prj = new ImporterProject(file);
                    var (result, _, _) = Import(file, prj);
                    Assert.True(result.IsOk, result.ToString());
                    var geometry = Directory.GetFiles(prj.Project.CurrentBranchFolderPath(), "*.vimexp", SearchOption.AllDirectories);
                    var props = Directory.GetFiles(Path.GetDirectoryName(geometry[0]), "*.db");
                    using var db = new SQLite.SQLiteConnection(props[0], SQLite.SQLiteOpenFlags.ReadOnly);
                    return db.ExecuteScalar<int>("select count(*) from Hierarhy");
                }
                finally { File.Delete(file); }
            }

            var ordinary = Nodes(Wall);
            var reImport = Nodes(Wall.Replace("('ACME'),'Evvirel',", "('ACME'),'Evvirel Hierarchic',"));
            Assert.True(reImport < ordinary, $"re-import {reImport} nodes, ordinary {ordinary}");
            Assert.Equal(ordinary, Nodes(Wall));
        }

        // The engine hands quantities over as text with a dot; a machine whose culture writes a decimal comma
        // (German) reads them the same: the wall's 2000.5 mm length is 2.0005 m, its area 6.25 m².
        [Fact]
        public void QuantitiesAreReadTheSameUnderADecimalCommaCulture()
        {
            var file = Path.Combine(Path.GetTempPath(), "wall_" + Guid.NewGuid().ToString("N") + ".ifc");
            File.WriteAllText(file, Wall.Replace("ENDSEC;\nEND-ISO", @"#34=IFCQUANTITYLENGTH('Length',$,$,2000.5,$);
#35=IFCQUANTITYAREA('GrossSideArea',$,$,6.25,$);
#36=IFCELEMENTQUANTITY('4a1b2c3d4e5f6g7h8i9j0k',#5,'Qto_WallBaseQuantities',$,$,(#34,#35));
#37=IFCRELDEFINESBYPROPERTIES('5a1b2c3d4e5f6g7h8i9j0k',#5,$,$,(#28),#36);
ENDSEC;
END-ISO"));
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                using var prj = new ImporterProject(file);
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                var (result, _, _) = Import(file, prj);
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                Assert.True(result.IsOk, result.ToString());
                var geometry = Directory.GetFiles(prj.Project.CurrentBranchFolderPath(), "*.vimexp", SearchOption.AllDirectories);
                var props = Directory.GetFiles(Path.GetDirectoryName(geometry[0]), "*.db");
                using var db = new SQLite.SQLiteConnection(props[0], SQLite.SQLiteOpenFlags.ReadOnly);
                double Value(string name)
                {
                    var attrib = db.Table<ralveto.db.Attrib>().Single(a => a.display_name == name);
                    // A double is kept in value_id itself, its bits read as a long.
                    return BitConverter.Int64BitsToDouble(db.ExecuteScalar<long>(
                        $"SELECT value_id FROM EntityAttribValue{attrib.table_num} WHERE attrib_id = ?", attrib.id));
                }
                // (the database keeps lengths in feet)
                Assert.Equal(2.0005 / 0.3048, Value("Length"), 6);
                Assert.Equal(6.25 / (0.3048 * 0.3048), Value("GrossSideArea"), 6);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                File.Delete(file);
            }
        }

        [Fact]
        public void MissingIfcAnswersWithItsError()
        {
            var file = Path.Combine(Path.GetTempPath(), "missing_" + Guid.NewGuid().ToString("N") + ".ifc");
            using var prj = new ImporterProject(file);
            var (result, answer, holder) = Import(file, prj);
            Assert.Equal(Result.BadFileName, result.res);
            Assert.Equal((int)Result.BadFileName, answer.res);
        }

        [Fact]
        public void UnsupportedSchemaIsABadFile()
        {
            var file = Path.Combine(Path.GetTempPath(), "old_" + Guid.NewGuid().ToString("N") + ".ifc");
            File.WriteAllText(file, Wall.Replace("FILE_SCHEMA(('IFC4'))", "FILE_SCHEMA(('IFC1X0'))"));
            try
            {
                using var prj = new ImporterProject(file);
                Assert.Equal(Result.BadFileName, Import(file, prj).result.res);
            }
            finally { File.Delete(file); }
        }
    }
}
