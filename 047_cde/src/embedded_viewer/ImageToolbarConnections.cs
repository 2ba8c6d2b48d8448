/*
 * Optional button bindings for the regular and the 360 image toolbars; any field left unset stays
 * null.
 */
using aux;
namespace embedded_viewer
{
	public class ImageToolbarConnection
	{
		public IconButtonConnection? zoomIn, fitToScreen, zoomOut, viewAs360Image;
	}

	public class ImageToolbar360Connection
	{
		public IconButtonConnection? zoomIn, zoomOut, viewAsRegularImage;
		public IconToggleButtonConnection? gyroToggle;
	}
}
