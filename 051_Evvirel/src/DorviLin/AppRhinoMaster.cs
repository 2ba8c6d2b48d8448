/*
 * Creates the Rhino master client by giving its base a config with the given type and custom id,
 * version 5.0.
 */
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Commands;
using System.Windows;
using System.Security.Cryptography;

namespace DorviLin
{
    public class AppRhinoMaster : AppCadMasterClient
    {
        public AppRhinoMaster(AppType app_type, string cad_custom_id) : base(new AppConfig(cad_custom_id) { type = app_type, major_version = 5, minor_version = 0 }, null)
        {
        }

    }
}
