/*
 * Groups a level's elevation with handles to its instance, related elements and placement.
 */
namespace ExportToIFC.IFC.Defs
{
    public struct IfcLevelDef
    {
        public double Elevation { get; set; }
        public nint LevelInstance;
        public nint RelatedElements;
        public nint Placement;
    }
}
