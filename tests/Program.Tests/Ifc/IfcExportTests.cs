// The writing half: 018's IfcProject, as Exporter.ExportModel opens it for a model, makes
// the IFC file through the IFC engine (stand-in in stubs/IfcEngine) with the header, owner history, units
// and project of the context, and saves it as an IFC2x3 or IFC4 file.
// Exporting a whole local project needs the models the scene processor leaves in it (cad link roots and
// cad-part scene storage), which no part in the build writes yet.
using System;
using System.IO;
using ExportToIFC;
using ExportToIFC.Common;
using ExportToIFC.IFC;
using Xunit;

namespace Program.Tests.Ifc
{
    public class IfcExportTests
    {
        static string Write(vim.ArgsExportIFC.IFCType type)
        {
            var path = Path.Combine(Path.GetTempPath(), "ifc_" + Guid.NewGuid().ToString("N") + ".ifc");
            var context = new IfcContext(new IfcExportSettings(), "Tower", type,
                new vim.ArgsExportIFC.UserInfo { firstname = "Ann", lastname = "Lee", company = "ACME", department = "BIM" });
            try
            {
                using (var project = IfcProjectFactory.GetProject(path, context))
                    project.Save();
                return File.ReadAllText(path);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void ProjectIsWrittenAsIfc2x3AndAsIfc4()
        {
            var ifc2x3 = Write(vim.ArgsExportIFC.IFCType.IFC2x3);
            Assert.StartsWith("ISO-10303-21;", ifc2x3);
            Assert.Contains("FILE_SCHEMA(('IFC2X3'));", ifc2x3);
            Assert.Contains("FILE_NAME('ifc_", ifc2x3);
            Assert.Contains("('Ann Lee',''),('ACME')", ifc2x3);
            Assert.Matches(@"#\d+=IFCPROJECT\('[0-9A-Za-z_$]{22}',#\d+,'Tower','Tower'", ifc2x3);
            Assert.Contains("IFCPERSON(", ifc2x3);

            var ifc4 = Write(vim.ArgsExportIFC.IFCType.IFC4);
            Assert.Contains("FILE_SCHEMA(('IFC4'));", ifc4);
            Assert.Contains("IFCPROJECT(", ifc4);
            Assert.EndsWith("END-ISO-10303-21;\n", ifc4);
        }

        [Fact]
        public void EachUnitScalesToFeetAsTheCoreTableSays()
        {
            foreach (ralveto.Utility.GeometryHelper.MeasurementUnits unit in Enum.GetValues(typeof(ralveto.Utility.GeometryHelper.MeasurementUnits)))
            {
                var expected = ralveto.Utils.GetToFeetUnitsScale((vim.Units)Enum.Parse(typeof(vim.Units), unit.ToString()));
                Assert.InRange(ralveto.Utility.GeometryHelper.MeasurementUnitScaleFactor(unit) / expected, 0.999999, 1.000001);
            }
        }

        [Fact]
        public void UnsupportedIfcTypeIsRefused()
        {
            var context = new IfcContext(new IfcExportSettings(), "Tower", (vim.ArgsExportIFC.IFCType)7, new vim.ArgsExportIFC.UserInfo());
            Assert.Throws<ArgumentOutOfRangeException>(() => IfcProjectFactory.GetProject(Path.GetTempFileName(), context));
        }
    }
}
