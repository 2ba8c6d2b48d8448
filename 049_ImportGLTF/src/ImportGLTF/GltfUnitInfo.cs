/*
 * Unit info for glTF scenes, fixed to meters as the base unit.
 */
using vim;
using vimexp;

namespace ImportGLTF
{
    public sealed class GltfUnitInfo : vimexp.UnitInfo
    {
        public GltfUnitInfo() : base(Units.Meters)
        {
        }
    }
}
