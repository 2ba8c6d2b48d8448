/*
 * Builds a CAD master client whose AppConfig is tagged as the Bentley type, version 5.0, from the
 * caller's custom id.
 */
using Bentley.MicroStation;
using Bentley.MicroStation.InteropServices;

namespace DorviLin
{
    class AppBentleyCADMaster : AppCadMasterClient
    {
        public AppBentleyCADMaster(string cad_custom_id) 
            : base(new AppConfig(cad_custom_id) { type = AppType.Bentley, major_version = 5, minor_version = 0 }, null)
        {
        }

    }

}
