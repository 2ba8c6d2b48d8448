/*
 * Builds a CAD master client config from the app type and custom id, set to version 5.0.
 */
using Microsoft.VisualBasic.Logging;
using System.Collections.Concurrent;

namespace DorviLin
{
	public class AppInventorMaster : AppCadMasterClient
	{
		public AppInventorMaster(AppType app_type, string cad_custom_id) : base(
			new AppConfig(cad_custom_id) { type = app_type, major_version = 5, minor_version = 0 },
			null
		)
		{
		}
	}
} // DorviLin
