using System.Windows;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using vimexp;
using ralveto.db.mesher;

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
