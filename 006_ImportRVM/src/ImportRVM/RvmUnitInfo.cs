
/*
 * Unit information for RVM scenes, with the unit fixed to meters.
 */
namespace ImportRVM
{
    public sealed class RvmUnitInfo : vimexp.UnitInfo
    {
        public RvmUnitInfo()
            : base(vim.Units.Meters)
        {

        }
    }
}
