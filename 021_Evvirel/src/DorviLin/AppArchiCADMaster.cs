/*
 * Builds a master client from an app type and custom CAD id, with version 5.0 fixed in its
 * AppConfig and null as the second base argument.
 */
using System.Collections.Concurrent;
using System.Windows.Forms;
using SharedGui.Cads;

using System.Security.Cryptography;

namespace DorviLin

{
    class AppArchiCADMaster:AppCadMasterClient
    {
        public AppArchiCADMaster(AppType app_type, string cad_custom_id) :
            base(new AppConfig(cad_custom_id) { type = app_type, major_version = 5, minor_version = 0 }, null)
        { }
    }
}
