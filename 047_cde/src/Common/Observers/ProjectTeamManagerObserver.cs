/*
 * Forwards team-user changes from ProjectTeamManager.Instance through its own TeamUserChanged
 * event, so listeners do not have to track project loading or the manager's lifetime. The
 * constructor hooks LoadedProject's change and unload events. Each project change subscribes to
 * the manager's OnTeamUserChanged, and each unload unsubscribes from it. Clear undoes all of these
 * subscriptions and is also called by the finalizer.
 */
using System;
using project.settings;
using project;
using ralveto;

namespace Common.Observers
{
	/// <summary>
	/// This class is simple observer of ProjectTeamManager
	/// Its function is getting 1 event ProjectTeamManagerObserver.OnTeamUserChanged without knoledges
	/// 1. about activation non active state of ProjectTeamManager
	/// 2. about changing loaded project
	/// </summary>
	public class ProjectTeamManagerObserver
	{
		public event Action<Project.TeamUser> TeamUserChanged;

		public ProjectTeamManagerObserver()
		{
			LoadedProject.OnProjectWasChanged += ProjectWasChangedHandler;
			LoadedProject.OnProjectWillUnloaded += ProjectWillUnloadedHandler;
		}

		~ProjectTeamManagerObserver()
		{
			Clear();
		}

		public void Clear()
		{
			LoadedProject.OnProjectWasChanged -= ProjectWasChangedHandler;
			LoadedProject.OnProjectWillUnloaded -= ProjectWillUnloadedHandler;
			UnsubscribeProjectTeamManagerEvents();
		}

		private void ProjectWasChangedHandler(Project previous, Project current)
		{
			// This is the only place the manager subscription is made, so nothing is forwarded
			// until the first project change after construction; a null manager instance is
			// skipped.
			SubscribeProjectTeamManagerEvents();
		}

		private void ProjectWillUnloadedHandler(Project current, bool isApplicationQuiting)
		{
			UnsubscribeProjectTeamManagerEvents();
		}

		private void SubscribeProjectTeamManagerEvents()
		{
			var projectTeamManager = ProjectTeamManager.Instance;
			if (projectTeamManager != null)
			{
				projectTeamManager.OnTeamUserChanged += TeamUserChangedHandler;
			}
		}

		private void UnsubscribeProjectTeamManagerEvents()
		{
			// The guard checks IsActive rather than null, so an inactive manager keeps whatever
			// handler it has.
			if (ProjectTeamManager.IsActive)
			{
				ProjectTeamManager.Instance.OnTeamUserChanged -= TeamUserChangedHandler;
			}
		}

		private void TeamUserChangedHandler(Project.TeamUser teamUser)
		{
			TeamUserChanged?.Invoke(teamUser);
		}
	}
}
