/*
 * Keeps the current user's team roster and avatar in step with login, logout and project load or
 * unload, and turns emails into display names. Start wires the handlers: team changes and project
 * loads reload users through Marker.api.GetTeam, while an unload that is not part of quitting
 * clears them. Login and logout refresh the avatar and, when the ticket is null, reset the loaded
 * project and show the login screen. UpdateTeam rebuilds a case-insensitive email lookup from the
 * list and raises TeamChanged. GetUserInfoAsync serves user info from a static cache, the network
 * room or a remote request, with one remote request per id at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using config;
using licenses;
using Object = UnityEngine.Object;
using UnityEngine;
using ralveto;
using vim;
using vim.AppOp;

namespace services
{
	public sealed class AccountController : MonoBehaviour
	{
		#region Fields

		public static AccountController Initialize()
		{
			return Instance;
		}

		public static AccountController Instance => Singleton<AccountController>.Instance;

		/// <summary>
		/// Equality and ordering use ordinal comparison ignoring case, while EmailStringComparison
		/// uses the invariant culture ignoring case.
		/// </summary>
		public static readonly IEqualityComparer<string> EmailEqualityComparer = StringComparer.OrdinalIgnoreCase;
		public static readonly IComparer<string> EmailComparer = StringComparer.OrdinalIgnoreCase;
		public static readonly StringComparison EmailStringComparison = StringComparison.InvariantCultureIgnoreCase;

		private static string ValidateEmail(string email)
		{
			return string.IsNullOrEmpty(email) ? string.Empty : email.ToLowerInvariant();
		}

		#region Team

		private readonly EventedProperty<bool> _isTeamReady = new EventedProperty<bool>(false);

		public IGetEventedProperty<bool> IsTeamReady => _isTeamReady;

		/// <summary>
		/// Keys are lowercased emails under a case-insensitive comparer; if two users share an
		/// email, the one later in the list wins.
		/// </summary>
		private readonly Dictionary<string, Project.TeamUser> email2user = new Dictionary<string, Project.TeamUser>(EmailEqualityComparer);
		private List<Project.TeamUser> users = new List<Project.TeamUser>();
		#endregion

        #region Avatar
        [SerializeField] Texture defaultAvatar;
		private Texture _avatar;
        #endregion

        #endregion
        #region MonoBehaviour

        private void Start()
		{
			// Initialize has an empty body, so this line's only effect is resolving
			// LicensesHelper.Instance.
			LicensesHelper.Instance.Initialize();
			Marker.api.OnTeamChanged += UpdateUsers;
			Singleton<ProjectOpener>.Instance.AfterLoad += (project, _) => UpdateUsers();
			LoadedProject.OnProjectWillUnloaded += (_, onAppQuit) =>
			{
				// Unloading during quit leaves the roster as it is.
				if (!onAppQuit)
				{
					ClearUsers();
				}
			};
			RevisionControl.OnCurrentUserLogin += OnCurrentUserChanged;
			RevisionControl.OnCurrentUserLogout += _ => OnCurrentUserChanged();
			// Logout goes through both handlers; this one reports expired login information only
			// when error is true and the platform reports nothing in progress.
			RevisionControl.OnCurrentUserLogout += error =>
			{
				if (SingletonShared<IPlatformSpecific>.Instance.IsInProgress() == false)
				{
					if (error)
					{
						Trace.Error(UserText.loginInformationHasExpired);
					}
				}
			};
            UpdateAvatar();
		}

		private void OnCurrentUserChanged()
		{
			UpdateAvatar();
			TaskExtensions.HandleExceptions(ProcessInvalidatedTicketAsync(UserInfo.CurrentTicket));
		}

		private static async Task ProcessInvalidatedTicketAsync(ITicket ticket)
		{
			// Only a null ticket outside consolidated builds clears the saved token, resets any
			// loaded project and then shows login, unless app cancellation was requested during
			// the reset.
			if (StartupSettings.IsBinaryConsolidated || ticket != null)
			{
				return;
			}
            Debug.Log("<color=#98FC87>delete last login token</color>");
            LastLoginSaver.SaveLastToken(null, null);
			Debug.Log("Ticket is invalidated (null). User should be authorized.");
			await LoadedProject.ResetIfLoaded();

			if (ResourceGuard.App.Token.IsCancellationRequested)
			{
				return;
			}
			SingletonShared<IPlatformSpecific>.Instance.ShowLoginScreenIfWeAreNotInProgress();
		}

		private void OnDestroy()
		{
			// Assigning null through the property hands a non-default texture back to TextureCache
			// and raises AvatarWasChanged.
			Avatar = null;
		}

		#endregion

		#region User

		public static bool IsSelf(string email)
		{
			return UserInfo.IsLogin && EmailsAreEqual(email, UserInfo.CurrentUserEMail);
		}

		public static bool IsUserEmail(string email)
		{
			// Unlike IsSelf, this compares against UserEmail, which is an empty string when nobody
			// is logged in.
			return EmailsAreEqual(email, UserEmail);
		}

		public static string UserEmail => UserInfo.IsLogin ? UserInfo.CurrentUserEMail : string.Empty;
		public Project.TeamUser LocalUser => FindUser(UserEmail);

		public static bool EmailsAreEqual(string first, string second)
		{
			return EmailEqualityComparer.Equals(first, second);
		}

		public Project.TeamUser FindUser(string email)
		{
			if (string.IsNullOrEmpty(email))
			{
				return null;
			}

			// The lookup key is normalized the same way UpdateTeam builds keys.
			return email2user.TryGetValue(ValidateEmail(email), out var user) ? user : null;
		}

		public string GetUserName(string email)
		{
			TryResolveUserName(email, out var result);
			return result;
		}

		public string ResolveNotFoundUserName(string email)
		{
			TryResolveNotFoundUserName(email, out var result);
			return result;
		}

		/// <summary>
		/// Lookup order is team roster FullName, then the current user's own FullName, else the
		/// email itself with false; an unknown address "x@y" gives result "x@y" and false.
		/// </summary>
		public bool TryResolveUserName(string email, out string result)
		{
			if (string.IsNullOrEmpty(email))
			{
				result = string.Empty;
				return false;
			}

			var user = FindUser(email);
			if (user != null)
			{
				result = user.FullName;
				return true;
			}

			return TryResolveNotFoundUserName(email, out result);
		}

		public bool TryResolveNotFoundUserName(string email, out string result)
		{
			if (UserInfo.CurrentUser != null &&
				EmailsAreEqual(email, UserInfo.CurrentUser.EMail))
			{
				result = UserInfo.CurrentUser.FullName;
				return true;
			}

			result = email;
			return false;
		}

		public static bool IsUserMissing(string userEmail)
		{
			// Null or empty gives false; a non-empty email absent from the roster gives true.
			return !string.IsNullOrEmpty(userEmail) && Instance.FindUser(userEmail) == null;
		}
		#endregion

		#region Team

		public event Action<List<Project.TeamUser>> TeamChanged;
		public List<Project.TeamUser> Users => users;

		private void UpdateTeam()
		{
			email2user.Clear();
			// Invalid users are removed from the list itself, so Users no longer holds them after
			// any update.
			users.RemoveAll(x => x.IsValid() == false);
			foreach (var user in users)
			{
				email2user[ValidateEmail(user.EMail)] = user;
			}

			TeamChanged?.Invoke(Users);
		}

		private void UpdateUsers()
		{
			try
			{
				// GetTeam replaces the users reference through out; the finally block rebuilds the
				// lookup and marks the team ready even if the call throws.
				Marker.api.GetTeam(out users);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			finally
			{
				UpdateTeam();
				// Written only on the false-to-true step; ClearUsers sets it back to false, so the
				// next load marks it ready again.
				if (!_isTeamReady.Value)
				{
					_isTeamReady.Value = true;
				}
			}
		}

		private void ClearUsers()
		{
			users.Clear();
			UpdateTeam();
			_isTeamReady.Value = false;
		}
		#endregion
        #region Avatar
        public Texture Avatar
        {
            get
            {
                return _avatar;
            }
            private set
            {
                if (_avatar == value) return;

                // The default avatar is never released; any other old texture goes back through
                // TextureCache.UnUse before being replaced.
                if (_avatar != null && _avatar != defaultAvatar)
                {
                    TextureCache.UnUse(_avatar);
                }
                _avatar = value;
                AvatarWasChanged?.Invoke(_avatar);
            }
        }

        public event Action<Texture> AvatarWasChanged;

        public void UpdateAvatar()
        {
            var responsibleUser = UserInfo.CurrentUser;

			string url = responsibleUser != null ? responsibleUser.AvatarUrl : string.Empty;
            UpdateAvatar(url);
        }
        private void UpdateAvatar(string url)
        {
            // The default shows at once while the download runs, and stays when the URL is empty.
            Avatar = defaultAvatar;
            if (string.IsNullOrEmpty(url)) return;

            Action<Texture> actionResult = texture =>
            {
                if (texture == null) return;

                // A texture that arrives while this object is inactive is released and not
                // applied.
                if (!gameObject.activeSelf)
                {
                    TextureCache.UnUse(texture);
                    return;
                }
                Avatar = texture;
            };
            ProjectHelperShared.RequestToDownloadImage(url, true, FilterMode.Bilinear, actionResult);
        }
        #endregion

        /// <summary>
        /// Static, so cached info and in-flight ids are shared by every instance; userInfoRequests
        /// holds ids whose remote request has not finished.
        /// </summary>
        private static readonly IDictionary<string, UserInfo> userInfoCache = new Dictionary<string, UserInfo>();
        private static readonly HashSet<string> userInfoRequests = new HashSet<string>();
        private static readonly WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();

        public async Task<(Result, UserInfo)> GetUserInfoAsync(string userId)
        {
            // Forces the rest to continue asynchronously, even for a cache hit.
            await Task.Yield();

            if (string.IsNullOrEmpty(userId))
            {
                return (Result.InvalidArgument, null);
            }

            // A second caller for the same id yields until the first request finishes, then
            // usually finds its result in the cache.
            while (userInfoRequests.Contains(userId))
            {
                await Task.Yield();
            }


            if (userInfoCache.TryGetValue(userId, out var info))
            {
                return (Result.OK, info);
            }

            var networkUser = Singleton<NetworkControl>.Instance.Client.CurrentEvvirelRoom?.GetUser(userId);

            // A room user with an avatar URL is used and cached directly; without one the remote
            // request is made.
            if (networkUser?.AvatarUrl != null)
            {
                var newInfo = new UserInfo(userId, networkUser.FirstName, networkUser.LastName, networkUser.AvatarUrl, networkUser.EMail);
                userInfoCache[userId] = newInfo;

                return (Result.OK, newInfo);
            }
            userInfoRequests.Add(userId);
            // The exception path maps the error through ProcessAsyncExceptionInfo with default
            // user info, and Item2 unpacks the inner result tuple.
            var (res, newUserInfo) = (await Exec.AppForeground("GetUserInfo", ctx => AccountManager.RequestGetUserInfoAsync(ctx, userId), ex => (RevisionControl.ProcessAsyncExceptionInfo(ex), default))).Item2;

            // Only OK results with non-null info and no existing entry are cached, so a failure is
            // retried on the next call.
            if (res.res == Result.OK && !userInfoCache.ContainsKey(userId) && newUserInfo != null)
            {
                userInfoCache[userId] = newUserInfo;
            }

            // Removing the id lets waiting callers continue.
            userInfoRequests.Remove(userId);
            return (res.res, newUserInfo);
        }
    }

}
