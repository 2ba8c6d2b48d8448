/*
 * Carries only the base project and drawing name; the type itself marks the event.
 */
namespace Autodesk.ProcessPower.ProjectManager
{
	public class DrawingBeginAddEventArgs : ProjectDrawingEventArgs
	{
		internal DrawingBeginAddEventArgs(Project prj, string dwgname)
			: base(prj, dwgname)
		{
		}
	}
}
