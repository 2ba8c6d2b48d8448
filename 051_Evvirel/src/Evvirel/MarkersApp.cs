using System.Windows;
using Rhino;
using Rhino.Commands;
using vimexp;

namespace Evvirel
{
	public class MarkersApp
	{
		public static ProgressBar exportProgress;

		public static RhinoToBeldelin Instance
		{
			// Forwards to the single instance of RhinoToBeldelin.
			get { return RhinoToBeldelin.Instance; }
		}
	}
}
