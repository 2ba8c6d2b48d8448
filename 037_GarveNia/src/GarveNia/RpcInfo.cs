/*
 * Adds a mesh height and a scale factor to MeshInfo.
 */
using System.Windows.Media.Media3D;
using vimexp;

namespace GarveNia
{
    class RpcInfo : MeshInfo
    {
        internal double mesh_height { get; set; }
        internal float Scale { get; set; }
    }
}
