/*
 * Holds an optional mesh id, skin id and mesh count; each is null until assigned.
 */
using Autodesk.Revit.DB;
using amazon.lib;
using vimexp;

namespace GarveNia
{
    internal class MeshInfo
    {
        internal int? MeshId { get; set; }

        internal int? SkinId { get; set; }

        public int? MeshCount { get; set; }
    }
}
