/*
 * Keeps a lazily created singleton holding the loaded project's team. It merges user lists from
 * the server and from Marker.api into Team, TeamMap and Owner, and passes them on to a
 * LicenseManager that it creates. Invite, remove, role-edit and owner-change requests go through
 * RevisionControl callbacks that complete an AsyncProcessRight, and most of them then refresh the
 * license users. Each callback compares the captured instance with _instance, so a disposed or
 * replaced manager ignores late replies. The manager disposes itself, clearing the singleton and
 * detaching its global handlers, when the project unloads or switches to a different project
 * reference.
 */
using amazon.lib;
using static amazon.lib.RevisionControl;
using async;
using aux;
using JetBrains.Annotations;
using services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ralveto;
using vim;
using Web = amazon.lib.Web;

namespace project.settings
{
	public class ProjectTeamManager : IProjectTeamManager, IChangeable, IDisposable
	{
		/// <summary>
		/// Null until CreateInstanceIfProjectIsOpen runs with a project loaded, and reset by
		/// Dispose.
		/// </summary>
		private static ProjectTeamManager _instance;
		/// <summary>
		/// These flags keep refreshes from overlapping: a project-users refresh is skipped while
		/// either flag is set, and a license-users refresh is skipped only while its own flag is
		/// set.
		/// </summary>
		private bool updatingProjectUsers = false;
		private bool updatingLicenseUsers = false;

		public event Action<Project.TeamUser> OnTeamUserChanged;
		public event Action OnTeamChanged;

		public Project.TeamUser Owner { get;private set; }
		public List<Project.TeamUser> Team { get;private set; }
		/// <summary>
		/// Null until the first team list is merged, because Team is only created in updateUsers.
		/// </summary>
		public IEnumerable<Project.TeamUser> ValidTeam => Team?.Where(x => x.IsValid());
		public Dictionary<string, Project.TeamUser> TeamMap { get;private set; }
		public ProjectReference ProjectReference { get; private set; }
		/// <summary>
		/// Returns 0 when no project is loaded, and RequestPermissions treats 0 as failure.
		/// </summary>
		public int License_id
		{
			get
			{
				if (LoadedProject.Instance == null) return 0;
				return LoadedProject.Instance.Params.license_id;
			}
		}
		public ILicenseManager LicenseManager { get; private set; }

		public event Action OnWasChanged;
		void FireOnWasChanged()
		{
			if (OnWasChanged != null) OnWasChanged();
		}
		/// <summary>
		/// Nothing is ever held back as a local edit, so IsChanged always reports false and Revert
		/// has nothing to undo.
		/// </summary>
		public bool IsChanged { get { return false; } }
		public void Revert()
		{

		}
		/// <summary>
		/// Never creates a manager. When one exists, both flags pick the combined request; for
		/// example, (true, false) refreshes users only, and (false, false) does nothing.
		/// </summary>
		public static void RequestUpdateIfActive(bool updateUsers, bool updateRights)
		{
			if (!IsActive) return;
			if(updateUsers && updateRights)
			{
				Instance.requestUpdateProjectUsersAndRights();
			}
			else if(updateUsers)
			{
				Instance.requestUpdateProjectUsers();
			}
			else if(updateRights)
			{
				Instance.requestUpdateRights();
			}
		}
		/// <summary>
		/// Returns a process that is already completed with a failure result.
		/// </summary>
		public IAsyncProcess ApplyChanges()
		{
			return new AsyncProcessRight().setResult(new ResultInfo(Result.Fail), null);
		}
		public IAsyncProcess Invite(IList<string> invitees, IRightLevelDescriptor level)
		{
			// A manager that is no longer current answers with an already-failed process and sends
			// no request.
			if (!IsCurrentInstance) return new AsyncProcessRight().setResult(new ResultInfo(Result.Fail), null);

			// Logs a statistics event with the invitee count as text; for example, three addresses
			// give users_per_request = "3".
			var freqCounters = new Dictionary<string, string> {
				{ "users_per_request", invitees.Count.ToString() },
				{ "initiator", "type_emails" },
			};
			Statistics.AddStat(vim.StatActionType.ProjectInvite, freqCounters);

			AsyncProcessRight process = new AsyncProcessRight();
			// The callback checks this captured reference so a reply arriving after disposal or
			// replacement does nothing; in that case the returned process never completes.
			var inst = this;
			RevisionControl.Request_ProjectTeamRoleInvite(ProjectReference, invitees, level.Id, (res, result) =>
			{
				if (inst != _instance) return;
				process.setResult(res, result);
				// Only a successful invite refreshes the license users.
				if(res.IsOk) requestUpdateLicenseUsers();
			});
			return process;
		}
		public IAsyncProcess RemoveInvitee(Project.TeamUser user)
		{
			if (!IsCurrentInstance) return new AsyncProcessRight().setResult(new ResultInfo(Result.Fail), null);

			AsyncProcessRight process = new AsyncProcessRight();
			var inst = this;
			// The callback is async so that it can await the project reset.
			RevisionControl.Request_ProjectTeamRoleDelete(ProjectReference, user.MemberId.ToString(), async res =>
			{
				if (inst != _instance) return;
				process.setResult(res, null);
				if (res.IsOk)
				{
					// If the removed member is the signed-in user, the loaded project is reset;
					// any other removal refreshes the license users.
					if (AccountController.EmailsAreEqual(user.EMail, UserInfo.CurrentUserEMail))
						await LoadedProject.ResetIfLoaded();
					else
						requestUpdateLicenseUsers();
				}
			});
			return process;
		}
		public IAsyncProcess Change(Project.TeamUser user, IRightLevelDescriptor level)
		{
			if (!IsCurrentInstance) return new AsyncProcessRight().setResult(new ResultInfo(Result.Fail), null);

			AsyncProcessRight process = new AsyncProcessRight();
			var inst = this;
			RevisionControl.Request_ProjectTeamRoleEdit(ProjectReference,user.MemberId.ToString(),level.Id,(res) =>
			{
				if (inst != _instance) return;
				process.setResult(res, null);
				if (res.IsOk)
				{
					requestUpdateLicenseUsers();
					// If the signed-in user's own role changed, an open Marker.api is told to
					// refresh permissions.
					if (AccountController.EmailsAreEqual(user.EMail, UserInfo.CurrentUserEMail))
					{
						if (Marker.api.IsOpen())
							Marker.api.PermissionUpdate();
					}
				}
			});
			return process;
		}
		public IAsyncProcess ChangeOwner(Project.TeamUser user, IRightLevelDescriptor level)
		{
			if (!IsCurrentInstance) return new AsyncProcessRight().setResult(new ResultInfo(Result.Fail), null);

			AsyncProcessRight process = new AsyncProcessRight();
			var inst = this;
			RevisionControl.Request_ProjectChangeOwner(ProjectReference, user.MemberId.ToString(), level.Id, (res) =>
			{
				// Changing the owner completes the process without refreshing any list.
				if (inst != _instance) return;
				process.setResult(res, null);
			});
			return process;
		}




		/// <summary>
		/// Merges a fresh list into Team and TeamMap, keyed by email through AccountController's
		/// comparer. Known users are overwritten in place with set, so references held elsewhere
		/// stay the same objects, and unknown users are added. Earlier members absent from lst are
		/// removed. Only entries with InProjectTeam join the team, but Owner is taken from any
		/// entry flagged IsOwner.
		/// </summary>
		void updateUsers(List<Project.TeamUser> lst)
		{
			if (TeamMap == null) TeamMap = new Dictionary<string, Project.TeamUser>(AccountController.EmailEqualityComparer);
			if (Team == null) Team = new List<Project.TeamUser>();

			// Starts as a copy of the current team; each matched member is struck off, so the
			// remaining entries are the members to drop.
			var oldTeam = new List<Project.TeamUser>(Team);
			var userChanged = new List<Project.TeamUser>();
			foreach (var x in lst)
			{
				// Owner becomes the last IsOwner entry unless it already equals it; it is not
				// cleared when no entry is flagged.
				if (x.IsOwner)
				{
					if (Owner == null) Owner = x;
					else if (!Owner.Equals(x)) Owner = x;
				}
				if (x.InProjectTeam)
				{
					if (TeamMap.ContainsKey(x.EMail))
					{
						var xX = TeamMap[x.EMail];
						// The difference is checked before set overwrites the stored user, so only
						// users whose data differed raise OnTeamUserChanged.
						if (!xX.Equals(x)) userChanged.Add(xX);
						xX.set(x);
						oldTeam.Remove(xX);
					}
					else
					{
						TeamMap.Add(x.EMail, x);
						Team.Add(x);
					}
				}
			}
			foreach (var x in oldTeam)
			{
				TeamMap.Remove(x.EMail);
				Team.Remove(x);
			}
			// Marker.api gets the team before listeners run; listener exceptions are logged, and a
			// failure for one changed user does not stop notifications for the others.
			Marker.api.SetTeam(Team);

			if (OnTeamChanged != null) 
				try { OnTeamChanged(); } catch (Exception e) { UnityEngine.Debug.LogException(e);}

			if (OnTeamUserChanged != null)
			{
				foreach (var x in userChanged)
				{
					try { OnTeamUserChanged(x); }
					catch (Exception xe) { UnityEngine.Debug.LogException(xe); }
				}
			}
		}
		/// <summary>
		/// Applies changed data to a user already in TeamMap; unknown emails are ignored.
		/// </summary>
		void updateUser(UserDataInfo userDataInfo)
		{
			if (TeamMap != null && TeamMap.TryGetValue(userDataInfo.email, out var user))
			{
				userDataInfo.Update(user);
				Marker.api.SetTeam(Team);
				if (OnTeamChanged != null) try { OnTeamChanged(); } catch (Exception ex) { UnityEngine.Debug.LogException(ex); }
				if (OnTeamUserChanged != null) try { OnTeamUserChanged(user); } catch (Exception ex) { UnityEngine.Debug.LogException(ex); }
			}
		}
		/// <summary>
		/// Also forwards the data to LicenseManager, which is cast to the concrete type to reach
		/// updateUser.
		/// </summary>
		void onCurrentUserDataChanged(UserDataInfo userDataInfo)
		{
			updateUser(userDataInfo);
			(LicenseManager as LicenseManager).updateUser(userDataInfo);
		}

		/// <summary>
		/// The flag is cleared at the start of the callback, even for stale or failed replies, so a
		/// later request can run.
		/// </summary>
		public void requestUpdateProjectUsers()
		{
			if (updatingProjectUsers || updatingLicenseUsers) return;
			updatingProjectUsers = true;
			var inst = this;
			RevisionControl.Request_ProjectTeam(ProjectReference, false, (res, answerProject, lst) =>
			{
				updatingProjectUsers = false;
				if (inst != _instance || !res.IsOk) return;
				updateUsers(lst);
				(LicenseManager as LicenseManager).updateProjectUsers(lst);
				FireOnWasChanged();
			});
		}
		/// <summary>
		/// Requests the team with the flag set to true and feeds the list to the license-user
		/// update instead of the project-user one.
		/// </summary>
		public void requestUpdateLicenseUsers()
		{
			if (updatingLicenseUsers) return;
			updatingLicenseUsers = true;
			var inst = this;
			RevisionControl.Request_ProjectTeam(ProjectReference, true, (res, answerProject, lst) =>
			{
				updatingLicenseUsers = false;
				if (inst != _instance || !res.IsOk) return;
				updateUsers(lst);
				(LicenseManager as LicenseManager).updateLicenseUsers(lst);
				FireOnWasChanged();
			});
		}
		/// <summary>
		/// Reads the team synchronously when Marker.api is open; otherwise state is left untouched.
		/// </summary>
		private void getProjectUsersFromMarkerApi()
		{
			if(Marker.api.IsOpen())
			{
				Marker.api.GetTeam(out var teamUsers);
				updateUsers(teamUsers);
				(LicenseManager as LicenseManager).updateLicenseUsers(teamUsers);
				FireOnWasChanged();
			}
		}
		public void requestUpdateRights()
		{
			(LicenseManager as LicenseManager).requestUpdateRights();
		}
		public void requestUpdateProjectUsersAndRights()
		{
			requestUpdateProjectUsers();
			requestUpdateRights();
		}
		public void requestUpdateLicenseUsersAndRights()
		{
			requestUpdateLicenseUsers();
			requestUpdateRights();
		}
		/// <summary>
		/// Private, so instances come only from CreateInstanceIfProjectIsOpen, which runs this only
		/// when LoadedProject.Instance is non-null, as GetProjectReference needs.
		/// </summary>
		ProjectTeamManager()
		{
			LoadedProject.OnProjectWillUnloaded += onProjectWillUnloaded;
			LoadedProject.OnProjectWasChanged += onProjectWasChanged;
			Web.OnNotifierRoomEstablished += requestUpdateProjectUsers;
			RevisionControl.OnCurrentUserDataChanged += onCurrentUserDataChanged;
			Marker.api.OnProjectAfterLoad += getProjectUsersFromMarkerApi;

			ProjectReference = LoadedProject.Instance.GetProjectReference();
			// Created before the first updates below, because both of them cast and call
			// LicenseManager.
			LicenseManager = new LicenseManager(this);

			getProjectUsersFromMarkerApi ();
			requestUpdateLicenseUsersAndRights ();
		}
		public void Dispose()
		{
			// Cleared only if it still points here, so disposing a stale manager leaves a newer
			// one in place.
			if (IsCurrentInstance) _instance = null;
			LoadedProject.OnProjectWillUnloaded -= onProjectWillUnloaded;
			LoadedProject.OnProjectWasChanged -= onProjectWasChanged;
			Web.OnNotifierRoomEstablished -= requestUpdateProjectUsers;
			RevisionControl.OnCurrentUserDataChanged -= onCurrentUserDataChanged;
			Marker.api.OnProjectAfterLoad -= getProjectUsersFromMarkerApi;

			OnTeamUserChanged = null;
			OnTeamChanged = null;
			OnWasChanged = null;
		}

		void onProjectWillUnloaded(Project prj, bool isQuit) { Dispose(); }
		void onProjectWasChanged(Project from, Project to)
		{
			// Disposes when the new project is null or has a different reference; switching to a
			// project with an equal reference keeps the manager.
			if (to == null || !to.GetProjectReference().Equals(ProjectReference)) Dispose();
		}



		public bool IsCurrentInstance { get { return this == _instance; } }
		public static bool IsActive { get { return _instance != null; } }
		/// <summary>
		/// Reading Instance can create the manager as a side effect when a project is open;
		/// IsActive never does.
		/// </summary>
		public static ProjectTeamManager Instance
		{
			get
			{
				CreateInstanceIfProjectIsOpen();
				return _instance;
			}
		}
		public static void CreateInstanceIfProjectIsOpen()
		{
			if (_instance == null && LoadedProject.Instance != null) _instance = new ProjectTeamManager();
		}

		[CanBeNull]
		public static ILicenseManager LicenseManagerInstance => Instance?.LicenseManager;

		// Team rights
		#region Team rights
		/// <summary>
		/// Role ID to Access Role permissions
		/// </summary>
		public IReadOnlyDictionary<int, EdAccessRole> TeamRightsMap { get; private set; }

		/// <summary>
		/// Looks up the role's descriptor in the license manager's RightDescriptorsMap, then
		/// fetches that license role. A zero license id, a missing map or an unknown role id
		/// returns (Fail, null) without sending a request.
		/// </summary>
		async private static Task<(Result, EdAccessRole)> RequestPermissions(int roleId)
		{
			if (ProjectTeamManager.Instance.License_id == 0)
				return (Result.Fail, null);

			var map = ProjectTeamManager.Instance.LicenseManager.RightDescriptorsMap;
			IRightLevelDescriptor rightDescriptor = null;
			var success = map?.TryGetValue(roleId, out rightDescriptor) == true;
			if (!success)
				return (Result.Fail, null);

			var ld = rightDescriptor as RightLevelDescriptor;

			var (result, role) = await amazon.lib.RevisionControl.GetLicenseRoleAsync(ProjectTeamManager.Instance.License_id, ld.ed);
			return (result.res, role);
		}

		/// <summary>
		/// Returns distinct role ids, so a role shared by many users is requested once.
		/// </summary>
		private static IReadOnlyCollection<int> GetTeamRoleIds(IEnumerable<Project.TeamUser> team)
		{
			if (team == null)
				return null;

			var ids = new HashSet<int>();
			foreach (var user in team)
			{
				ids.Add(user.AccessRoleId);
			}
			return ids;
		}

		private Task teamRightsRequests;

		/// <summary>
		/// True only while a task exists and has not finished; a null task counts as not in
		/// progress.
		/// </summary>
		public bool IsRightsRequestInProgress => teamRightsRequests?.IsCompleted == false;

		/// <summary>
		/// Result of the last team rights request.
		/// </summary>
		public Result? TeamRightsRequestResult { get; private set; }

		/// <summary>
		/// Being async void, this cannot be awaited; callers see the outcome through OnWasChanged,
		/// IsRightsRequestInProgress and TeamRightsRequestResult.
		/// </summary>
		public async void RequestTeamRightsAsync()
		{
			// Cleared first, so even a call that returns early drops the previous outcome.
			TeamRightsRequestResult = null;

			if (IsRightsRequestInProgress)
				return;

			// Nothing is requested without a team; when offline the result becomes UnknownError,
			// and when online it stays null.
			if (Team == null)
			{
				if (Web.IsConnected != true)
				{
					// If team is not loaded, but user is offline then requeust to check connection again
					TeamRightsRequestResult = Result.UnknownError;
				}
				return;
			}

			Action onCompleted = () =>
			{
				// Clearing the task lets the next call start a new round.
				teamRightsRequests = null;
			};

			// On success and on failure
			using (new ActionDisposer(onCompleted))
			{
				var roleIds = GetTeamRoleIds(Team);

				var tasks = new List<Task<(Result, EdAccessRole)>>(roleIds.Count);

				foreach (var roleId in roleIds)
				{
					var task = RequestPermissions(roleId);

					tasks.Add(task);
				}

				// Stored before awaiting, so calls made meanwhile see a request in progress and
				// return early.
				teamRightsRequests = Task.WhenAll(tasks);

				await teamRightsRequests;

				string logMessage = "RequestTeamRightsAsync results:";

				var map = new Dictionary<int, EdAccessRole>(tasks.Count);
				foreach (var task in tasks)
				{
					// Every task has finished at this point, so Result returns without waiting.
					var (result, role) = task.Result;

					logMessage = $"{logMessage}\n  {result}";

					if (TeamRightsRequestResult == null && result != Result.Ok)
					{
						// Remember the first failure
						TeamRightsRequestResult = result;
					}

					// Roles are keyed by the header id from the reply; failed lookups contribute
					// no entry.
					if (role != null)
						map.Add(role.header.Id, role);
				}

				UnityEngine.Debug.Log(logMessage);
				// Replace the map with a new one
				this.TeamRightsMap = map;
			}

			// Listeners are told only after the map has been replaced; if a request throws, the
			// await rethrows and this line is not reached.
			FireOnWasChanged();
		}
		#endregion
	}


}
