// Stand-in for the Revit API (RevitAPI.dll): the discipline namespaces' element kinds (rooms, spaces, structure, point clouds, IFC).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement
    {
        public Room(Document document) : base(document) { Category = document.Settings.Categories.Get(BuiltInCategory.OST_Rooms); }
        public double Volume { get; set; }
        public double UnboundedHeight { get; set; }
        public bool IsPointInRoom(XYZ p)
        {
            var b = get_BoundingBox(null);
            return b != null && p.X >= b.Min.X && p.X <= b.Max.X && p.Y >= b.Min.Y && p.Y <= b.Max.Y && p.Z >= b.Min.Z && p.Z <= b.Max.Z;
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Space : SpatialElement
    {
        public Space(Document document) : base(document) { Category = document.Settings.Categories.Get(BuiltInCategory.OST_MEPSpaces); }
        public double Volume { get; set; }
    }
}
