/*
 * Hosts a RhinoBeldelinExportControl as a Rhino WPF panel; PanelId returns the Guid attribute of
 * this class, so the panel identity stays fixed.
 */
using System;
using RhinoWindows.Controls;

namespace Evvirel
{
	[System.Runtime.InteropServices.Guid("A291C550-2337-4E84-8357-3830CD50BD99")]
	public class BeldelinPanelHost : WpfElementHost
	{
		public BeldelinPanelHost()
			: base(new RhinoBeldelinExportControl(), null) { }
		/// <returns>Unique Identifier.</returns>
		public static System.Guid PanelId
		{
			get { return typeof(BeldelinPanelHost).GUID; }
		}
	}
}
