/*
 * Sets SuppressTimestampChecks on one project, or on every part of a plant project, for the life
 * of the scope, and records each prior value. Dispose writes those values back. A null argument
 * yields a scope that restores nothing.
 */
namespace Autodesk.ProcessPower.ProjectManager
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;

	[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
	public class ProjectTimestampScope : IDisposable
	{
		private List<KeyValuePair<Project, bool>> m_timestampFlags = [];

		public ProjectTimestampScope(PlantProject plantProject)
		{
			if (plantProject == null)
				return;
			foreach (Project projectPart in plantProject.ProjectParts)
				SuppressTimestampChecks(projectPart);
		}

		public ProjectTimestampScope(Project project)
		{
			if (project == null)
				return;
			SuppressTimestampChecks(project);
		}

		public void Dispose()
		{
			foreach (KeyValuePair<Project, bool> timestampFlag in m_timestampFlags)
			{
				if (timestampFlag.Key != null)
					timestampFlag.Key.SuppressTimestampChecks = timestampFlag.Value;
			}
		}

		/// <summary>
		/// The prior value is recorded before it is set to true, so a part that was already
		/// suppressed stays suppressed after Dispose.
		/// </summary>
		private void SuppressTimestampChecks(Project project)
		{
			bool suppressTimestampChecks = project.SuppressTimestampChecks;
			m_timestampFlags.Add(new KeyValuePair<Project, bool>(project, suppressTimestampChecks));
			project.SuppressTimestampChecks = true;
		}
	}
}
