/*
 * Base for drawing event data, holding the project and drawing name set by internal constructors
 * only.
 */
namespace Autodesk.ProcessPower.ProjectManager
{
	public abstract class ProjectDrawingEventArgs
	{
		private Project m_prj;

		private string m_dwgname;

		public Project Project => m_prj;

		public string DrawingName => m_dwgname;

		internal ProjectDrawingEventArgs(Project prj, string dwgname)
		{
			m_prj = prj;
			m_dwgname = dwgname;
		}
	}
}
