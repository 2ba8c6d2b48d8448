using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Visual;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace RevitHost
{
    /// <summary>A small model "on disk": two levels, walls with a material, a room, grids, 3D and plan views, two sheets.</summary>
    public static class SampleModel
    {
        public static Document Build(Application app)
        {
            var doc = new Document(app);
            doc.ProjectInformation.Number = "P-001";
            doc.ProjectInformation.Name = "Sample";
            var phase = new Phase(doc, "New Construction");
            var l1 = new Level(doc, "Level 1", 0);
            var l2 = new Level(doc, "Level 2", 10);
            new BasePoint(doc, false);
            new BasePoint(doc, true);
            doc.ActiveProjectLocation = new ProjectLocation(doc, "Internal");

            var asset = new Asset("Concrete", "Autodesk Material Library");
            asset.Add(new AssetPropertyDoubleArray4d("generic_diffuse", 0.6, 0.6, 0.6, 1));
            app.AddAsset(asset);
            var concrete = new Material(doc, "Concrete") { Color = new Color(160, 160, 160) };
            concrete.AppearanceAssetId = new AppearanceAssetElement(doc, "Concrete", asset).Id;
            var glass = new Material(doc, "Glass") { Color = new Color(120, 180, 220), Transparency = 60 };

            Wall(doc, l1, concrete, new XYZ(0, 0, 0), new XYZ(30, 0, 0), "Basic Wall 200");
            Wall(doc, l1, concrete, new XYZ(30, 0, 0), new XYZ(30, 20, 0), "Basic Wall 200");
            Wall(doc, l2, glass, new XYZ(0, 20, 10), new XYZ(30, 20, 10), "Curtain Wall");

            var room = new Room(doc) { Name = "Office", Number = "101", LevelId = l1.Id, Area = 600 };
            room.Geometry = new GeometryElement(new GeometryObject[] { Box(new XYZ(0, 0, 0), new XYZ(30, 20, 9), ElementId.InvalidElementId) });
            room.AddParameter("Name", "Office");
            room.AddParameter("Number", "101");

            new Grid(doc, "A", Line.CreateBound(new XYZ(0, -5, 0), new XYZ(0, 25, 0)));
            new Grid(doc, "1", Line.CreateBound(new XYZ(-5, 0, 0), new XYZ(35, 0, 0)));

            var view3d = new View3D(doc, "{3D}");
            new ViewFamilyType(doc, "3D View", ViewFamily.ThreeDimensional);
            new ViewFamilyType(doc, "Sheet", ViewFamily.Sheet);
            var plan1 = new ViewPlan(doc, "Level 1", l1) { Discipline = ViewDiscipline.Architectural };
            var plan2 = new ViewPlan(doc, "Level 2", l2) { Discipline = ViewDiscipline.Architectural };
            var s1 = new ViewSheet(doc, "A101", "Ground Floor");
            var s2 = new ViewSheet(doc, "A102", "First Floor");
            new Viewport(doc, s1.Id, plan1.Id, new XYZ(1, 1, 0));
            new Viewport(doc, s2.Id, plan2.Id, new XYZ(1, 1, 0));
            var titleBlocks = new Family(doc, "A1 metric") { FamilyCategory = doc.Settings.Categories.Get(BuiltInCategory.OST_TitleBlocks) };
            var a1 = new FamilySymbol(doc, titleBlocks, "A1");
            foreach (var sheet in new[] { s1, s2 })
            {
                var tb = new FamilyInstance(doc, a1) { OwnerViewId = sheet.Id, ViewSpecific = true };
                tb.AddParameter("Sheet Width", 841 / 304.8, BuiltInParameter.SHEET_WIDTH);
                tb.AddParameter("Sheet Height", 594 / 304.8, BuiltInParameter.SHEET_HEIGHT);
            }
            doc.ActiveView = view3d;
            return doc;
        }

        static void Wall(Document doc, Level level, Material material, XYZ a, XYZ b, string type)
        {
            var dir = (b - a).Normalize();
            var side = new XYZ(-dir.Y, dir.X, 0) * 0.33;
            var min = new XYZ(System.Math.Min(a.X, b.X + side.X), System.Math.Min(a.Y, b.Y + side.Y), a.Z);
            var max = new XYZ(System.Math.Max(a.X + side.X, b.X), System.Math.Max(a.Y + side.Y, b.Y), a.Z + 9);
            var wall = new Wall(doc) { Name = type, LevelId = level.Id, Location = new LocationCurve(Line.CreateBound(a, b)) };
            wall.Geometry = new GeometryElement(new GeometryObject[] { Box(min, max, material.Id) });
            wall.MaterialIds.Add(material.Id);
            wall.AddParameter("Type Name", type);
            wall.AddParameter("Unconnected Height", 9.0);
        }

        /// <summary>An axis-aligned box as a solid of six two-triangle faces.</summary>
        public static Solid Box(XYZ min, XYZ max, ElementId material)
        {
            XYZ P(int i) => new XYZ((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
            int[][] quads = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            var faces = new List<Face>();
            foreach (var q in quads)
                faces.Add(new PlanarFace(new Mesh(new List<XYZ> { P(q[0]), P(q[1]), P(q[2]), P(q[3]) }, new List<int> { 0, 1, 2, 0, 2, 3 })) { MaterialElementId = material });
            return new Solid(faces) { Volume = (max.X - min.X) * (max.Y - min.Y) * (max.Z - min.Z) };
        }
    }
}
