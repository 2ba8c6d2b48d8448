/*
 * Adds to the base project and drawing name the Added flag that is fixed at construction.
 */
namespace Autodesk.ProcessPower.ProjectManager
{
	public class DrawingEndAddEventArgs : ProjectDrawingEventArgs
	{
		private bool m_bSuccess;

		public bool Added => m_bSuccess;

		internal DrawingEndAddEventArgs(Project prj, string dwgname, bool bSuccess)
			: base(prj, dwgname) => m_bSuccess = bSuccess;
	}
}
