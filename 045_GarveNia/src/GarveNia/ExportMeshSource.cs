/*
 * Pairs a polymesh topology with the material identifier it uses.
 */
using Autodesk.Revit.DB;
using vimexp;

namespace GarveNia
{
    class ExportMeshSource
    {
        public PolymeshTopology Node { get; set; }
        public Guid CurrentMaterialId { get; set; }
    }
}
