/*
 * Factory for the misc project part: it builds a new project from settings or returns an
 * uninitialized MiscProject.
 */
namespace Autodesk.ProcessPower.ProjectManager
{
	using Autodesk.ProcessPower.PlantInstance;

	public class MiscPartFactory : PnPProjectPartFactory
	{
		public Project CreateProject(CreateProjectSettings settings) => MiscProject.CreateProject(settings);

		public Project CreateInstance() => new MiscProject();
	}
}
