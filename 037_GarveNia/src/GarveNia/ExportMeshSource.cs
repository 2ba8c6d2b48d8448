/*
 * Pairs a polymesh topology node with the material id applied to it.
 */
using Autodesk.Revit.DB;
using vimexp;

namespace GarveNia;

internal class ExportMeshSource
{
    public PolymeshTopology Node { get; set; }
    public Guid CurrentMaterialId { get; set; }
}
