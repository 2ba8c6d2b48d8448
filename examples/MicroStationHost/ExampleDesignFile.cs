using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace MicroStationHost
{
    /// <summary>The example model the examples and tests export: metres, 10000 units of resolution per metre.</summary>
    public static class ExampleDesignFile
    {
        public static DgnFile Build(string fileName)
        {
            var file = new DgnFile(fileName);
            var model = file.CreateModel("Default", DgnModelType.Normal);
            model.GetModelInfo().UorPerStorage = 10000;
            var slabs = file.Levels.CreateLevel("Slabs");
            var columns = file.Levels.CreateLevel("Columns");

            AddBox(model, slabs.LevelId, new DPoint3d(0, 0, 0), new DPoint3d(60000, 40000, 3000), "Slab", new DgnECInstance("Slab").Set("Volume", 7.2).Set("Mark", "S-1"));
            AddBox(model, columns.LevelId, new DPoint3d(0, 0, 3000), new DPoint3d(4000, 4000, 33000), "Column", new DgnECInstance("Column").Set("Mark", "C-1"));

            var sheet = file.CreateModel("Sheet 1", DgnModelType.Sheet);
            sheet.GetModelInfo().SheetDefinition = new SheetDefinition { FormName = "ANSI A", Width = 8.5 * 254, Height = 11 * 254 };
            file.AddViewGroup(new ViewGroup("Sheet 1", sheet));
            return file;
        }

        static void AddBox(DgnModel model, LevelId level, DPoint3d low, DPoint3d high, string name, DgnECInstance properties)
        {
            var outline = new List<DPoint3d> { low, new DPoint3d(high.X, low.Y, low.Z), new DPoint3d(high.X, high.Y, low.Z), new DPoint3d(low.X, high.Y, low.Z) };
            var solid = SolidPrimitive.CreateDgnExtrusion(new DgnExtrusionDetail(CurveVector.CreateLinear(outline, CurveVector.BoundaryType.Outer, true), new DVector3d(0, 0, high.Z - low.Z), true));
            var element = DraftingElementSchema.ToElement(model, solid, null);
            element.LevelId = level;
            element.Description = name;
            element.Properties.Add(properties);
            element.AddToModel();
        }
    }
}
