/*
 * Extends the scene's CAD statistics with Revit timings, instance and skip counters, and
 * cylindrical surface statistics.
 */
using vimexp;

namespace GarveNia
{
    class RevitStats : vimexp.Scene.CadStats
    {
        public long TmProcessGeom { get; set; }
        public long TmProcessLines { get; set; }
        public int ResolvedInstances { get; set; }
        public int SkippedNoGeometry { get; set; }
        public int CylindricalSurfaces { get; set; }
        public CylindricalStats CylindricalStats { get; } = new CylindricalStats();
    }
}
