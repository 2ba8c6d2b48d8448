/*
 * Exposes the InventorPlugin singleton under a second class name.
 */
using vim;

namespace Evvirel
{
	public class MarkersApp
	{
		public static InventorPlugin Instance { get { return InventorPlugin.Instance; } }
	}
}
