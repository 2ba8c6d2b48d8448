// Rules of the MicroStation (007) and Tekla (012) plug-ins that run without the hub: the units a
// design file's storage unit gives the export, and how the Tekla export groups picked parts by assembly.
using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Xunit;

namespace Program.Tests.CadPlugins
{
    public class PluginRulesTests
    {
        static Evvirel.BentleyUnitInfo UnitsOf(StandardUnit storage)
        {
            var model = new DgnFile("units.dgn").CreateModel("Default", DgnModelType.Normal);
            model.GetModelInfo().StorageUnit = storage;
            model.GetModelInfo().UorPerStorage = 1000;
            return Evvirel.BentleyUnitInfo.Create(model);
        }

        [Fact]
        public void Bentley_StorageUnitPicksTheExportUnits_AndUnknownUnitsAreMetres()
        {
            Assert.Equal(vim.Units.Millimeters, UnitsOf(StandardUnit.MetricMillimeters).Units);
            Assert.Equal(vim.Units.Feet, UnitsOf(StandardUnit.EnglishFeet).Units);
            Assert.Equal(vim.Units.Inches, UnitsOf(StandardUnit.EnglishInches).Units);
            Assert.Equal(vim.Units.Meters, UnitsOf(StandardUnit.EnglishRods).Units);
            Assert.Equal(1000, UnitsOf(StandardUnit.MetricMeters).UorPerStorage);
        }

        static Beam Part(string name)
        {
            var b = new Beam(new Point(0, 0, 0), new Point(1000, 0, 0)) { Name = name };
            b.Insert();
            return b;
        }

        [Fact]
        public void Tekla_AnAssemblyTakesOnlyItsPartsThatWerePicked_AndTakesThemOutOfThePickedSet()
        {
            Model.Store = new ModelStore();
            Beam column = Part("COLUMN"), beam = Part("BEAM"), brace = Part("BRACE");
            var assembly = new Assembly { Name = "FRAME" };
            assembly.SetMainPart(column);
            assembly.Add(beam);
            assembly.Add(brace);
            var picked = new HashSet<int> { column.Identifier.ID, beam.Identifier.ID, 999 };

            var hierarchy = new Evvirel.HierarchyObj(assembly, picked);

            Assert.Equal(new ModelObject[] { column, beam }, hierarchy.GetAssemblies()[assembly]);
            Assert.Equal(new[] { 999 }, picked);
        }

        [Fact]
        public void Tekla_AnAssemblyWithNoPickedPart_IsLeftOut()
        {
            Model.Store = new ModelStore();
            var assembly = new Assembly { Name = "FRAME" };
            assembly.SetMainPart(Part("COLUMN"));

            var hierarchy = new Evvirel.HierarchyObj(assembly, new HashSet<int> { 999 });

            Assert.True(hierarchy.IsEmpty());
        }
    }
}
